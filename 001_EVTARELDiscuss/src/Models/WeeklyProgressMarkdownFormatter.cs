/*
 * Builds a shareable markdown summary of a snapshot. It writes a header with title, revision, an
 * optional historical badge and the status date, then the overall actual, planned and variance
 * line with an optional increment. An estimated completion line follows if the server curve
 * carries a dated one. In History mode it then lists at most 8 weeks and returns early. Otherwise
 * it lists at most 15 work packages or outline scopes, and either list ends with a note counting
 * the rows left out. Numbers use invariant culture, and the result has its trailing whitespace
 * trimmed.
 */
using System;
using System.Globalization;
using System.Text;

namespace EVTAREL.Discuss.Models
{
    /// <summary>
    /// Formats Weekly Progress data as markdown for sharing.
    /// </summary>
    public static class WeeklyProgressMarkdownFormatter
    {
        private const int MaxSharedBreakdownRows = 15;
        private const int MaxSharedHistoryRows = 8;

        /// <summary>
        /// Formats the full weekly progress snapshot as shareable markdown.
        /// </summary>
        public static string FormatShareMarkdown(WeeklyProgressSnapshot snapshot, WeeklyProgressViewMode activeMode, int selectedOutlineLevel)
        {
            // A null snapshot gives an empty string rather than an exception.
            if (snapshot == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // A blank revision becomes "REV 0", the same default the snapshot uses.
            var revision = string.IsNullOrWhiteSpace(snapshot.Revision) ? "REV 0" : snapshot.Revision.Trim();
            var projectTitle = snapshot.DisplayProjectTitle;
            var statusDate = string.IsNullOrWhiteSpace(snapshot.StatusDateDisplay)
                ? snapshot.StatusDate
                : snapshot.StatusDateDisplay;
            // The historical badge needs both a historical view and a status date, so a blank date
            // never gives a dangling separator.
            var histBadge = snapshot.IsHistoricalView && !string.IsNullOrWhiteSpace(statusDate)
                ? " · Historical " + statusDate
                : string.Empty;

            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "📊 **Weekly Progress — {0}** ({1}{2})", projectTitle, revision, histBadge));
            // With no active tasks and no status date, the status date line is left out entirely.
            if (snapshot.ActiveTaskCount > 0)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "📅 Status Date: {0} · {1} active tasks", statusDate, snapshot.ActiveTaskCount));
            }
            else if (!string.IsNullOrWhiteSpace(statusDate))
            {
                sb.AppendLine($"📅 Status Date: {statusDate}");
            }

            sb.AppendLine();

            var overall = snapshot.Overall;
            var overallLine = string.Format(
                CultureInfo.InvariantCulture,
                "**Overall:** Actual **{0:0.0}%** | Planned **{1:0.0}%** · **{2}**",
                overall.ActualPct,
                overall.PlannedPct,
                overall.VarianceHeadlineText);

            if (overall.HasWeeklyIncrement)
            {
                // One week or less reads "This week"; otherwise the count is used, so 3 gives
                // "Last 3 weeks".
                var incrementLabel = overall.IncrementPeriodWeeks <= 1
                    ? "This week"
                    : string.Format(CultureInfo.InvariantCulture, "Last {0} weeks", overall.IncrementPeriodWeeks);
                var incrementValue = WeeklyIncrementBasis.FormatSmartNumber(overall.WeeklyIncrementPct);
                overallLine += overall.IncrementTaskCount > 0
                    ? string.Format(
                        CultureInfo.InvariantCulture,
                        " · {0}: **+{1}%** ({2} tasks)",
                        incrementLabel,
                        incrementValue,
                        overall.IncrementTaskCount)
                    : string.Format(
                        CultureInfo.InvariantCulture,
                        " · {0}: **+{1}%**",
                        incrementLabel,
                        incrementValue);
            }

            sb.AppendLine(overallLine);

            // Reads the estimate from SCurve only, so an estimate built by GetEffectiveSCurve from
            // history is not shared.
            var estCompletion = snapshot.SCurve?.EstimatedCompletion;
            if (estCompletion != null && estCompletion.HasDate)
            {
                var estLine = $"🎯 **Est. Completion:** **{estCompletion.DisplayDateText}** ({estCompletion.DayDeltaPillText})";
                if (!string.IsNullOrWhiteSpace(estCompletion.CompactSpiText))
                {
                    estLine += " · " + estCompletion.CompactSpiText;
                }
                sb.AppendLine(estLine);
            }

            if (activeMode == WeeklyProgressViewMode.History && snapshot.WeeklyHistory.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("**Weekly Progress History:**");
                // History rows are taken from the start of the list, which holds the newest weeks,
                // so the footer counts the earlier ones left out.
                var rowCount = Math.Min(MaxSharedHistoryRows, snapshot.WeeklyHistory.Count);
                for (var i = 0; i < rowCount; i++)
                {
                    var row = snapshot.WeeklyHistory[i];
                    // Falls back to the raw date when there is no display date.
                    var dateText = string.IsNullOrWhiteSpace(row.DateDisplay) ? row.Date : row.DateDisplay;
                    var line = string.Format(
                        CultureInfo.InvariantCulture,
                        "• **{0} · {1}** — A {2:0.0}% / P {3:0.0}% ({4})",
                        row.WeekLabel,
                        dateText,
                        row.ActualPct,
                        row.PlannedPct,
                        row.VariancePillText);
                    if (row.HasPositiveDelta)
                    {
                        line += " · " + row.WeeklyDeltaText;
                    }

                    sb.AppendLine(line);
                }

                if (snapshot.WeeklyHistory.Count > rowCount)
                {
                    sb.AppendLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "_+{0} earlier weeks in Weekly Progress drawer_",
                        snapshot.WeeklyHistory.Count - rowCount));
                }

                return sb.ToString().TrimEnd();
            }

            string sectionLabel;
            System.Collections.Generic.IReadOnlyList<WeeklyProgressScopeItem> scopes;

            // A non-positive selected level falls back to the default level. If that level has no
            // items but work packages exist, the section shows work packages under their own
            // label.
            if (activeMode == WeeklyProgressViewMode.OutlineLevels)
            {
                var level = selectedOutlineLevel > 0 ? selectedOutlineLevel : snapshot.DefaultOutlineLevel;
                scopes = snapshot.GetOutlineItems(level);
                if (scopes.Count == 0 && snapshot.WorkPackages.Count > 0)
                {
                    scopes = snapshot.WorkPackages;
                    sectionLabel = "**Work Packages:**";
                }
                else
                {
                    sectionLabel = string.Format(CultureInfo.InvariantCulture, "**Outline Level {0} Progress:**", level);
                }
            }
            else
            {
                // Work packages are the default breakdown. The default outline level is used only
                // when there are no work packages and that level is positive.
                scopes = snapshot.WorkPackages;
                if (scopes.Count == 0 && snapshot.DefaultOutlineLevel > 0)
                {
                    scopes = snapshot.GetOutlineItems(snapshot.DefaultOutlineLevel);
                    sectionLabel = string.Format(CultureInfo.InvariantCulture, "**Outline Level {0} Progress:**", snapshot.DefaultOutlineLevel);
                }
                else
                {
                    sectionLabel = "**Work Packages:**";
                }
            }

            // With no scopes at all, the section and its heading are left out.
            if (scopes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(sectionLabel);

                var rowCount = Math.Min(MaxSharedBreakdownRows, scopes.Count);
                for (var i = 0; i < rowCount; i++)
                {
                    var scope = scopes[i];
                    // A WBS badge is shown in front of the name only in outline mode.
                    var displayName = activeMode == WeeklyProgressViewMode.OutlineLevels && scope.HasWbsBadge
                        ? scope.WbsBadgeText + " " + scope.Name
                        : scope.Name;

                    var line = string.Format(
                        CultureInfo.InvariantCulture,
                        "• **{0}** — A {1:0.0}% / P {2:0.0}% ({3})",
                        displayName,
                        scope.ActualPct,
                        scope.PlannedPct,
                        scope.VariancePillText);
                    if (scope.HasPositiveDelta)
                    {
                        line += " · " + scope.WeeklyDeltaText;
                    }

                    sb.AppendLine(line);
                }

                if (scopes.Count > rowCount)
                {
                    sb.AppendLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "_+{0} more scopes in Weekly Progress drawer_",
                        scopes.Count - rowCount));
                }
            }

            return sb.ToString().TrimEnd();
        }
    }
}
