/*
 * Builds construction issue posts and site polls as markdown. Every text input first passes
 * through SanitizeSingleLine. The category is then matched case-insensitively against four fixed
 * labels, which choose the reference prefix, the default addressee, the due preset and the body
 * headings; any other category gets RFI behaviour but is printed as written.
 * InferDefaultDiscipline, GenerateDefaultRefNo and ComputeDueDateLabel produce default values that
 * can fill an RfiNcrDraft. FormatRfiMarkdown renders that draft and falls back to the five-field
 * overload when no optional value is set. FormatPollMarkdown is independent of the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EVTAREL.Discuss.Models
{
    /// <summary>
    /// Structured construction RFI, NCR, safety, QA/QC inspection and material approval draft.
    /// All fields except Category and Title may be blank; consumers must use the safe-blank
    /// formatter overload so blank labels are omitted by default.
    /// </summary>
    public sealed class RfiNcrDraft
    {
        /// <summary>
        /// The recognised values are "NCR", "Safety Observation", "QA/QC Inspection" and "Material
        /// Approval"; any other text keeps the RFI prefix and headings.
        /// </summary>
        public string Category { get; set; } = "RFI";
        public string RefNo { get; set; } = string.Empty;
        public string Discipline { get; set; } = string.Empty;
        /// <summary>
        /// "Urgent" shortens the default due preset to 24H; every other value is only printed.
        /// </summary>
        public string Priority { get; set; } = "Normal";
        public string Title { get; set; } = string.Empty;
        public string Zone { get; set; } = string.Empty;
        public string DrawingSpecRef { get; set; } = string.Empty;
        public string DirectedTo { get; set; } = string.Empty;
        /// <summary>
        /// Free text printed as given; ComputeDueDateLabel produces one suitable form of it.
        /// </summary>
        public string ResponseDueDate { get; set; } = string.Empty;
        public bool HasScheduleImpact { get; set; }
        public bool HasCostImpact { get; set; }
        public bool IsHoldPoint { get; set; }
        /// <summary>
        /// Ignored by the formatter unless Category is NCR.
        /// </summary>
        public string Disposition { get; set; } = string.Empty;
        /// <summary>
        /// Details and ProposedAction are only trimmed, so their line breaks survive; the other
        /// text fields are flattened to a single line.
        /// </summary>
        public string Details { get; set; } = string.Empty;
        public string ProposedAction { get; set; } = string.Empty;
    }

    /// <summary>
    /// Display/value pair for a discipline chip.
    /// </summary>
    public sealed record RfiDisciplineOption(string Code, string Label)
    {
        /// <summary>
        /// Lists show the Label text, while Code holds the same values that InferDefaultDiscipline
        /// returns.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Pure offline logic for the RFI/NCR composer and the poll composer.
    /// No network, COM, or WPF types are required for the core helpers.
    /// </summary>
    public static class RfiNcrComposerLogic
    {
        private static readonly Regex WhitespaceCollapseRegex =
            new(@"\s+", RegexOptions.Compiled);

        public static IReadOnlyList<RfiDisciplineOption> Disciplines { get; } = new List<RfiDisciplineOption>
        {
            new("STR", "STR — Structural"),
            new("ARCH", "ARCH — Architectural"),
            new("MEP", "MEP — M&E / Fire"),
            new("CIVIL", "CIVIL — Civil / Infra"),
            new("GEO", "GEO — Geotech / Piling"),
            new("HSE", "HSE — Safety / Env."),
            new("GEN", "GEN — General"),
        };

        /// <summary>
        /// GetDefaultDirectedTo returns three of these strings exactly, so a picker bound to this
        /// list can preselect its result.
        /// </summary>
        public static IReadOnlyList<string> DirectedToParties { get; } = new[]
        {
            "Consultant / RE",
            "Main Contractor",
            "Design Team",
            "Subcontractor",
            "Client / PM",
            "QA/QC / HSE Team",
        };

        public static IReadOnlyList<string> NcrDispositions { get; } = new[]
        {
            "Rework",
            "Repair",
            "Use-As-Is",
            "Reject",
        };

        // Keyword classifier.
        private static readonly Regex WbsUnsafeCharsRegex =
            new(@"[^A-Za-z0-9.\-]", RegexOptions.Compiled);
        /// <summary>
        /// Each pattern matches whole words between \b boundaries and ignores case, so "Slab pour"
        /// matches STR through "slab".
        /// </summary>
        private static readonly Regex StrKeywords =
            new(@"\b(rebar|concrete|beam|column|slab|formwork|steel|struct|footing|foundation|pour|stirrup|shear|truss|girder)\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MepKeywords =
            new(@"\b(mep|pipe|plumbing|hvac|electrical|cable|duct|fire|pump|panel|conduit|chiller|ahu|switchgear|transformer|sprinkler)\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ArchKeywords =
            new(@"\b(tile|plaster|paint|brick|block|wall|ceiling|door|window|facade|arch|finish|glass|gypsum|waterproof|joinery|cladding)\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex GeoKeywords =
            new(@"\b(pile|bored|excavat\w*|shoring|soil|geotech|dewater\w*|retaining|Sheetpile)\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex CivilKeywords =
            new(@"\b(road|drain|paving|earthwork|civil|asphalt|culvert|kerb|manhole|sewer|grading)\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex HseKeywords =
            new(@"\b(safety|hse|scaffold|ppe|guardrail|harness|hazard|permit|barricade)\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns empty for null or blank input, turns CR, LF and tab into spaces, collapses each
        /// run of whitespace to one space, then trims. For example, "  Level 3\r\n  slab " becomes
        /// "Level 3 slab".
        /// </summary>
        public static string SanitizeSingleLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var withoutNewlines = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return WhitespaceCollapseRegex.Replace(withoutNewlines, " ").Trim();
        }

        /// <summary>
        /// Maps a category to its ref-number prefix: RFI, NCR, HSE, QCR, MAR.
        /// </summary>
        public static string GetCategoryPrefix(string category)
        {
            // Comparison happens after sanitizing, so " ncr " still gives NCR; blank or unknown
            // categories give RFI.
            var normalized = SanitizeSingleLine(category);
            if (normalized.Equals("NCR", StringComparison.OrdinalIgnoreCase)) return "NCR";
            if (normalized.Equals("Safety Observation", StringComparison.OrdinalIgnoreCase)) return "HSE";
            if (normalized.Equals("QA/QC Inspection", StringComparison.OrdinalIgnoreCase)) return "QCR";
            if (normalized.Equals("Material Approval", StringComparison.OrdinalIgnoreCase)) return "MAR";
            return "RFI";
        }

        /// <summary>
        /// Infers the default discipline code for a task name.
        /// </summary>
        public static string InferDefaultDiscipline(string taskNameOrWbs)
        {
            var value = SanitizeSingleLine(taskNameOrWbs);
            // Blank input gives STR, the same result as text that matches no keyword.
            if (string.IsNullOrEmpty(value)) return "STR";

            // The first matching set wins, in the order HSE, GEO, MEP, ARCH, CIVIL, STR. For
            // example, "Fire pump room wall" matches both MEP ("fire") and ARCH ("wall") and
            // returns MEP, and "Scaffold at column" returns HSE.
            if (HseKeywords.IsMatch(value)) return "HSE";
            if (GeoKeywords.IsMatch(value)) return "GEO";
            if (MepKeywords.IsMatch(value)) return "MEP";
            if (ArchKeywords.IsMatch(value)) return "ARCH";
            if (CivilKeywords.IsMatch(value)) return "CIVIL";
            if (StrKeywords.IsMatch(value)) return "STR";

            return "STR";
        }

        /// <summary>
        /// Unknown or blank categories fall through to the consultant, like RFI.
        /// </summary>
        public static string GetDefaultDirectedTo(string category)
        {
            var normalized = SanitizeSingleLine(category);
            if (normalized.Equals("NCR", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Safety Observation", StringComparison.OrdinalIgnoreCase))
            {
                return "Main Contractor";
            }

            if (normalized.Equals("QA/QC Inspection", StringComparison.OrdinalIgnoreCase))
            {
                return "QA/QC / HSE Team";
            }

            // RFI and Material Approval default to the RE / Consultant.
            return "Consultant / RE";
        }

        public static string GetDefaultDuePreset(string category, string priority)
        {
            var normalizedCategory = SanitizeSingleLine(category);
            var normalizedPriority = SanitizeSingleLine(priority);

            // This check runs first, so an Urgent Material Approval gets 24H rather than 7D. The
            // returned tokens are the ones ComputeDueDateLabel understands.
            if (normalizedCategory.Equals("Safety Observation", StringComparison.OrdinalIgnoreCase)
                || normalizedPriority.Equals("Urgent", StringComparison.OrdinalIgnoreCase))
            {
                return "24H";
            }

            if (normalizedCategory.Equals("Material Approval", StringComparison.OrdinalIgnoreCase))
            {
                return "7D";
            }

            return "3D";
        }

        /// <summary>
        /// Converts a due-date preset token (<c>24H</c>, <c>3D</c>, <c>7D</c>) into a display date
        /// label formatted <c>dd MMM yyyy</c>.
        /// </summary>
        public static string ComputeDueDateLabel(string preset, DateTime? todayOverride = null)
        {
            // .Date drops any time of day, so an override that includes a time still moves the
            // result by whole calendar days.
            var today = (todayOverride ?? DateTime.Today).Date;
            // Any unrecognised token, including blank, counts as 3 days; "24H" means tomorrow's
            // date, not 24 hours from now.
            var offsetDays = SanitizeSingleLine(preset).ToUpperInvariant() switch
            {
                "24H" => 1,
                "7D" => 7,
                _ => 3,
            };

            var due = today.AddDays(offsetDays);
            // Invariant culture keeps the month abbreviation in English whatever the user's
            // locale.
            return due.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Auto-generates stable refs:
        /// <c>RFI-STR-1.1.2.4-01</c> or date fallback <c>RFI-STR-20260528-01</c>.
        /// </summary>
        public static string GenerateDefaultRefNo(string category, string disciplineCode, string wbs, DateTime? todayOverride = null)
        {
            var prefix = GetCategoryPrefix(category);
            // The discipline is upper-cased but not checked against Disciplines, so any code
            // passes through, and a blank one becomes STR.
            var discipline = SanitizeSingleLine(disciplineCode).ToUpperInvariant();
            if (string.IsNullOrEmpty(discipline)) discipline = "STR";

            var wbsValue = SanitizeSingleLine(wbs);
            // Strips a leading "WBS " label in any case, so "wbs 1.2" becomes "1.2"; "WBS" with no
            // following space stays as it is.
            if (wbsValue.StartsWith("WBS ", StringComparison.OrdinalIgnoreCase))
                wbsValue = wbsValue.Substring(4).Trim();

            // Project-wide / deliverable-level items have no single host task — skip the WBS path.
            if (!string.IsNullOrEmpty(wbsValue)
                && !wbsValue.Equals("0", StringComparison.Ordinal)
                && !wbsValue.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                && !wbsValue.Equals("DM", StringComparison.OrdinalIgnoreCase)
                && !wbsValue.Equals("GENERAL", StringComparison.OrdinalIgnoreCase))
            {
                var safeWbs = WbsUnsafeCharsRegex.Replace(wbsValue, string.Empty).Trim('.', '-');
                if (safeWbs.Length > 16) safeWbs = safeWbs.Substring(0, 16).TrimEnd('.', '-');
                if (!string.IsNullOrEmpty(safeWbs))
                    return $"{prefix}-{discipline}-{safeWbs}-01";
            }

            // Used when the WBS is blank, one of the reserved tokens, or sanitized down to
            // nothing. The suffix is always "-01" on both paths.
            var today = (todayOverride ?? DateTime.Today).Date;
            return $"{prefix}-{discipline}-{today:yyyyMMdd}-01";
        }

        /// <summary>
        /// Formats the minimal five-field markdown body.
        /// </summary>
        public static string FormatRfiMarkdown(string category, string priority, string title, string zone, string details)
        {
            // Category falls back to RFI, priority to Normal and zone to "Site General", but a
            // blank title stays blank; details keep their inner line breaks.
            var safeCategory = SanitizeSingleLine(category);
            if (string.IsNullOrEmpty(safeCategory)) safeCategory = "RFI";
            var safePriority = SanitizeSingleLine(priority);
            if (string.IsNullOrEmpty(safePriority)) safePriority = "Normal";
            var safeTitle = SanitizeSingleLine(title);
            var safeZone = SanitizeSingleLine(zone);
            if (string.IsNullOrEmpty(safeZone)) safeZone = "Site General";
            var safeDetails = (details ?? string.Empty).Trim();

            var builder = new StringBuilder();
            // Emits a bold header line, a zone and priority line, and the details on a new line
            // only when present; lines are joined with \n and there is no trailing newline.
            builder.Append($"📋 **{safeCategory}: {safeTitle}**\n");
            builder.Append($"Zone: {safeZone} | Priority: {safePriority}");
            if (!string.IsNullOrEmpty(safeDetails))
                builder.Append($"\n{safeDetails}");
            return builder.ToString();
        }

        /// <summary>
        /// Formats the full RFI/NCR/safety/QA-QC/material-approval markdown body. Blank optional
        /// fields are omitted by default; schedule/cost-impact and hold-point flags are appended
        /// only when true.
        /// </summary>
        public static string FormatRfiMarkdown(RfiNcrDraft draft)
        {
            // A null draft throws instead of producing an empty post.
            if (draft == null) throw new ArgumentNullException(nameof(draft));

            var safeCategory = SanitizeSingleLine(draft.Category);
            if (string.IsNullOrEmpty(safeCategory)) safeCategory = "RFI";
            var safePriority = SanitizeSingleLine(draft.Priority);
            if (string.IsNullOrEmpty(safePriority)) safePriority = "Normal";
            var safeTitle = SanitizeSingleLine(draft.Title);
            var safeZone = SanitizeSingleLine(draft.Zone);
            if (string.IsNullOrEmpty(safeZone)) safeZone = "Site General";
            var safeDetails = (draft.Details ?? string.Empty).Trim();

            var safeRef = SanitizeSingleLine(draft.RefNo);
            var safeDiscipline = SanitizeSingleLine(draft.Discipline).ToUpperInvariant();
            var safeDrawingSpecRef = SanitizeSingleLine(draft.DrawingSpecRef);
            var safeDirectedTo = SanitizeSingleLine(draft.DirectedTo);
            var safeResponseDueDate = SanitizeSingleLine(draft.ResponseDueDate);
            // A disposition on any category other than NCR is dropped here, so it neither prints
            // nor switches on the full layout.
            var safeDisposition = safeCategory.Equals("NCR", StringComparison.OrdinalIgnoreCase)
                ? SanitizeSingleLine(draft.Disposition)
                : string.Empty;
            var safeProposedAction = (draft.ProposedAction ?? string.Empty).Trim();

            // Any single optional text or any true flag is enough to use the full layout; a
            // Discipline on its own triggers it.
            bool hasOptionalHeader =
                !string.IsNullOrEmpty(safeRef)
                || !string.IsNullOrEmpty(safeDiscipline)
                || !string.IsNullOrEmpty(safeDrawingSpecRef)
                || !string.IsNullOrEmpty(safeDirectedTo)
                || !string.IsNullOrEmpty(safeResponseDueDate)
                || draft.HasScheduleImpact
                || draft.HasCostImpact
                || draft.IsHoldPoint
                || !string.IsNullOrEmpty(safeDisposition)
                || !string.IsNullOrEmpty(safeProposedAction);

            // Minimal input uses the five-field output.
            if (!hasOptionalHeader)
            {
                // The values are already sanitized and defaulted, and sanitizing again leaves them
                // unchanged, so this output equals a direct five-field call.
                return FormatRfiMarkdown(safeCategory, safePriority, safeTitle, safeZone, safeDetails);
            }

            var builder = new StringBuilder();
            builder.Append($"📋 **{safeCategory}: {safeTitle}**");

            // Identity line: Ref | Discipline | Priority
            var identityParts = new List<string>(3);
            if (!string.IsNullOrEmpty(safeRef)) identityParts.Add($"Ref: {safeRef}");
            if (!string.IsNullOrEmpty(safeDiscipline)) identityParts.Add($"Discipline: {safeDiscipline}");
            identityParts.Add($"Priority: {safePriority}");
            builder.Append('\n').Append(string.Join(" | ", identityParts));

            // Scope line: Zone | Drawing/Spec
            var scopeParts = new List<string> { $"Zone: {safeZone}" };
            // Zone is always present because blank zones were defaulted to "Site General", so the
            // scope line always appears.
            if (!string.IsNullOrEmpty(safeDrawingSpecRef)) scopeParts.Add($"Drawing/Spec: {safeDrawingSpecRef}");
            builder.Append('\n').Append(string.Join(" | ", scopeParts));

            // Ownership/impact line: To | Response Due | impact flags | disposition
            var ownershipParts = new List<string>(4);
            if (!string.IsNullOrEmpty(safeDirectedTo)) ownershipParts.Add($"To: {safeDirectedTo}");
            if (!string.IsNullOrEmpty(safeResponseDueDate)) ownershipParts.Add($"Response Due: {safeResponseDueDate}");

            var impactFlags = new List<string>(3);
            if (draft.HasScheduleImpact) impactFlags.Add("Schedule");
            if (draft.HasCostImpact) impactFlags.Add("Cost/VO");
            if (draft.IsHoldPoint) impactFlags.Add("Hold Point (Work Stopped)");
            // The flags merge into one entry; schedule plus hold point gives "Impact: Schedule,
            // Hold Point (Work Stopped)".
            if (impactFlags.Count > 0) ownershipParts.Add($"Impact: {string.Join(", ", impactFlags)}");

            if (!string.IsNullOrEmpty(safeDisposition)) ownershipParts.Add($"Disposition: {safeDisposition}");
            // The whole line is left out when none of its parts is set, for example when only a
            // Ref was given.
            if (ownershipParts.Count > 0) builder.Append('\n').Append(string.Join(" | ", ownershipParts));

            if (!string.IsNullOrEmpty(safeDetails))
            {
                // The heading follows the category; details may span several lines under it.
                string detailsHeading = GetDetailsHeading(safeCategory);
                builder.Append($"\n{detailsHeading}\n{safeDetails}");
            }

            if (!string.IsNullOrEmpty(safeProposedAction))
            {
                string proposedHeading = GetProposedHeading(safeCategory);
                builder.Append($"\n{proposedHeading}\n{safeProposedAction}");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Categories that match none of the four labels get the RFI heading.
        /// </summary>
        private static string GetDetailsHeading(string category)
        {
            if (category.Equals("NCR", StringComparison.OrdinalIgnoreCase)) return "**Non-Conformance:**";
            if (category.Equals("Safety Observation", StringComparison.OrdinalIgnoreCase)) return "**Hazard Observed:**";
            if (category.Equals("QA/QC Inspection", StringComparison.OrdinalIgnoreCase)) return "**Inspection Scope:**";
            if (category.Equals("Material Approval", StringComparison.OrdinalIgnoreCase)) return "**Material Spec & Sample:**";
            return "**Query / Details:**";
        }

        private static string GetProposedHeading(string category)
        {
            // NCR and Safety Observation share the root-cause heading; every other category uses
            // "Proposed Solution".
            if (category.Equals("NCR", StringComparison.OrdinalIgnoreCase)
                || category.Equals("Safety Observation", StringComparison.OrdinalIgnoreCase))
            {
                return "**Root Cause & Corrective Action:**";
            }
            return "**Proposed Solution:**";
        }

        /// <summary>
        /// Joins up to 4 choices with keycap emojis and emits the instruction footer
        /// "React with 1️⃣–4️⃣ to vote".
        /// </summary>
        public static string FormatPollMarkdown(string question, IReadOnlyList<string> options)
        {
            // There are only four keycap markers, which is why at most four options are kept.
            string[] emojis = new[] { "1️⃣", "2️⃣", "3️⃣", "4️⃣" };
            var normalized = new List<string>(4);

            if (options != null)
            {
                foreach (var option in options)
                {
                    // Blank options are skipped before counting, so ["A", "", "B"] renders as 1️⃣
                    // A and 2️⃣ B; every non-blank option after the fourth is dropped.
                    var text = SanitizeSingleLine(option);
                    if (string.IsNullOrEmpty(text)) continue;
                    if (normalized.Count >= 4) break;
                    normalized.Add(text);
                }
            }

            var builder = new StringBuilder();
            // The question has no default, so a blank one yields an empty bold header.
            builder.Append($"📊 **SITE POLL: {SanitizeSingleLine(question)}**");
            for (int i = 0; i < normalized.Count; i++)
            {
                builder.Append($"\n{emojis[i]} {normalized[i]}");
            }
            // The footer always names 1️⃣–4️⃣, even when fewer options or none were rendered.
            builder.Append("\n_React with 1️⃣–4️⃣ to vote_");

            return builder.ToString();
        }
    }
}
