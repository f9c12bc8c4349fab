/*
 * Turns site-notice or poll input into a markdown message and hands it to the host through events;
 * it never posts or hides itself. The host calls OpenForContext for each opening, which resets all
 * state, infers a discipline, and takes the recipient, due preset and reference number from
 * RfiNcrComposerLogic before refreshing headings, chips, badge and placeholders. Chip clicks
 * change private fields and rerun those refreshes, while the _userEdited flags keep later changes
 * from overwriting values the user chose. _suppressUiEvents marks programmatic changes so handlers
 * don't treat them as user edits. Send and Ctrl+Enter share one validation path.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>
/// Site-communications composer overlay with two tabs:
/// Site Notice (RFI / NCR / Safety / QA-QC / Material Approval) and Site Poll.
/// </summary>
public partial class RfiPollComposerOverlayControl : UserControl
{
    /// <summary>
    /// Raised by the close button, Cancel and a click on the bare backdrop; the host decides how to
    /// hide the overlay.
    /// </summary>
    public event Action? CloseRequested;
    /// <summary>
    /// Raised only with non-blank markdown that passed validation; the inputs are kept afterwards,
    /// so the next OpenForContext call is what clears them.
    /// </summary>
    public event Action<string>? SubmitMarkdownRequested;

    /// <summary>
    /// Picks the visible form and the validation path; notice fields keep their values while the
    /// poll tab is shown and vice versa.
    /// </summary>
    private bool _isPollMode;
    /// <summary>
    /// Holds a category chip Tag value such as "Safety Observation"; checks against it are
    /// case-insensitive, and a value matched by no branch in RefreshModeAndCategoryChrome gets the
    /// RFI heading and labels.
    /// </summary>
    private string _category = "RFI";
    private string _priority = "Normal";
    /// <summary>
    /// Compared case-sensitively with the due chip Tags "24H", "3D" and "7D"; the badge label shown
    /// and submitted is computed from it.
    /// </summary>
    private string _duePreset = "3D";
    /// <summary>
    /// Kept across category changes but copied into the draft only when the category is NCR.
    /// </summary>
    private string _disposition = "Rework";
    private bool _hasScheduleImpact;
    private bool _hasCostImpact;
    private bool _isHoldPoint;
    /// <summary>
    /// Trimmed WBS from the last OpenForContext call, used in every generated reference number.
    /// </summary>
    private string _activeWbs = string.Empty;

    /// <summary>
    /// True once the user typed a non-blank reference; while true, category and discipline changes
    /// don't regenerate it. Clearing the box sets it back to false.
    /// </summary>
    private bool _userEditedRefNo;
    /// <summary>
    /// Set by any user pick in the recipient box and not cleared until the next OpenForContext, so
    /// later category changes keep the chosen party.
    /// </summary>
    private bool _userEditedDirectedTo;
    /// <summary>
    /// Set by clicking a due chip; after that neither category nor priority changes recompute the
    /// due preset.
    /// </summary>
    private bool _userEditedDue;
    /// <summary>
    /// True while code assigns control values, so the SelectionChanged and TextChanged handlers
    /// don't mark user edits or regenerate the reference; each setter resets it in a finally block
    /// so an exception cannot leave the handlers muted.
    /// </summary>
    private bool _suppressUiEvents;

    public RfiPollComposerOverlayControl()
    {
        InitializeComponent();

        // Filling the combo boxes fires SelectionChanged; without suppression the recipient would
        // be flagged as user-edited and the discipline handler would build a reference before any
        // WBS is known.
        _suppressUiEvents = true;
        try
        {
            CmbRfiDiscipline.ItemsSource = RfiNcrComposerLogic.Disciplines;
            CmbRfiDiscipline.SelectedIndex = 0;

            CmbRfiDirectedTo.ItemsSource = RfiNcrComposerLogic.DirectedToParties;
            CmbRfiDirectedTo.SelectedIndex = 0;
        }
        finally
        {
            _suppressUiEvents = false;
        }

        // Shows a badge for the field initializer's "3D" preset even before OpenForContext runs.
        UpdateDueBadge();
        SyncAllPlaceholders();
    }

    /// <summary>
    /// Resets every field for a new posting context; startInPollMode opens the poll tab, otherwise
    /// the notice tab opens with category RFI and priority Normal.
    /// </summary>
    internal void OpenForContext(
        string defaultZone,
        string wbs,
        string taskTitle,
        string projectName,
        bool startInPollMode = false)
    {
        _suppressUiEvents = true;
        try
        {
            _isPollMode = startInPollMode;
            _category = "RFI";
            _priority = "Normal";
            _duePreset = RfiNcrComposerLogic.GetDefaultDuePreset(_category, _priority);
            _disposition = "Rework";
            _activeWbs = (wbs ?? string.Empty).Trim();
            _hasScheduleImpact = false;
            _hasCostImpact = false;
            _isHoldPoint = false;
            _userEditedRefNo = false;
            _userEditedDirectedTo = false;
            _userEditedDue = false;

            // Task title and zone are joined with a space so both feed one inference; if no
            // discipline has that code (case-insensitive), the first discipline is selected.
            string inferredDisc = RfiNcrComposerLogic.InferDefaultDiscipline(taskTitle + " " + defaultZone);
            CmbRfiDiscipline.SelectedItem = RfiNcrComposerLogic.Disciplines
                .FirstOrDefault(d =>
                    string.Equals(d.Code, inferredDisc, StringComparison.OrdinalIgnoreCase))
                ?? RfiNcrComposerLogic.Disciplines[0];

            // Selects the RFI default party, falling back to the first party when the default is
            // not in the list.
            CmbRfiDirectedTo.SelectedItem = RfiNcrComposerLogic.DirectedToParties
                .FirstOrDefault(p =>
                    string.Equals(p, RfiNcrComposerLogic.GetDefaultDirectedTo(_category), StringComparison.OrdinalIgnoreCase))
                ?? RfiNcrComposerLogic.DirectedToParties[0];

            TxtRfiTitle.Text = string.Empty;
            TxtRfiZone.Text = !string.IsNullOrWhiteSpace(defaultZone) ? defaultZone.Trim() : string.Empty;
            TxtRfiDrawingRef.Text = string.Empty;
            TxtRfiDetails.Text = string.Empty;
            TxtRfiProposedAction.Text = string.Empty;
            // Built from the inferred code and the trimmed WBS; since this runs under suppression,
            // _userEditedRefNo stays false and later category or discipline changes may regenerate
            // it.
            TxtRfiRefNo.Text = RfiNcrComposerLogic.GenerateDefaultRefNo(_category, inferredDisc, _activeWbs);

            TxtPollQuestion.Text = string.Empty;
            TxtPollOpt1.Text = string.Empty;
            TxtPollOpt2.Text = string.Empty;
            TxtPollOpt3.Text = string.Empty;
            TxtPollOpt4.Text = string.Empty;

            TxtRfiModalSubtitle.Text = BuildContextualSubtitle(_activeWbs, taskTitle, projectName);

            BdrValidationError.Visibility = Visibility.Collapsed;
            TxtValidationError.Text = string.Empty;
        }
        finally
        {
            _suppressUiEvents = false;
        }

        // These run after suppression ends and read the fields just reset, so headings, chips and
        // badge match the new context.
        RefreshModeAndCategoryChrome();
        RefreshChipStyles();
        UpdateDueBadge();
        SyncAllPlaceholders();

        // Focus is queued at Input priority so it runs after higher-priority dispatcher work such
        // as layout of the panel just made visible; a collapsed box cannot take focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isPollMode)
            {
                TxtPollQuestion.Focus();
            }
            else
            {
                TxtRfiTitle.Focus();
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    internal void PlayOpenTransition()
    {
        DiscussMotionHelper.AnimateModalOpen(RfiPollCard, RfiPollOverlay, 8d);
    }

    internal void ResetMotionState()
    {
        DiscussMotionHelper.ResetMotionState(RfiPollCard, RfiPollOverlay);
    }

    /// <summary>
    /// Takes the same path as a category chip click, including sanitising and the recomputed
    /// defaults.
    /// </summary>
    internal void SelectCategoryForTests(string category)
    {
        ApplyCategorySelection(category);
    }

    /// <summary>
    /// Same steps as the tab handlers except for moving focus.
    /// </summary>
    internal void SwitchModeForTests(bool pollMode)
    {
        _isPollMode = pollMode;
        BdrValidationError.Visibility = Visibility.Collapsed;
        RefreshModeAndCategoryChrome();
        RefreshChipStyles();
    }

    /// <summary>
    /// Validates without moving focus; returns null on failure, and the error banner is still
    /// shown.
    /// </summary>
    internal string? TryBuildSubmittedMarkdownForTests()
    {
        return TryValidateAndBuildMarkdown(focusOnError: false);
    }

    /// <summary>
    /// Uses the most specific context available: task with WBS, then task alone, then project, then
    /// fixed text. A cleaned WBS of "0", "ALL", "DM" or "GENERAL" counts as no WBS, so WBS "ALL"
    /// with task "Slab pour" yields "Posting to Slab pour · FIDIC / MLMUPC Standard", while WBS
    /// "2.1" yields "Posting to [2.1] Slab pour · FIDIC / MLMUPC Standard".
    /// </summary>
    private static string BuildContextualSubtitle(string wbs, string taskTitle, string projectName)
    {
        string cleanTask = RfiNcrComposerLogic.SanitizeSingleLine(taskTitle);
        string cleanWbs = RfiNcrComposerLogic.SanitizeSingleLine(wbs);
        string cleanProject = RfiNcrComposerLogic.SanitizeSingleLine(projectName);

        // "0" is matched exactly; the other excluded values ignore case.
        bool hasWbsContext = !string.IsNullOrEmpty(cleanWbs)
                             && !cleanWbs.Equals("0", StringComparison.Ordinal)
                             && !cleanWbs.Equals("ALL", StringComparison.OrdinalIgnoreCase)
                             && !cleanWbs.Equals("DM", StringComparison.OrdinalIgnoreCase)
                             && !cleanWbs.Equals("GENERAL", StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrEmpty(cleanTask) && hasWbsContext)
        {
            return $"Posting to [{cleanWbs}] {cleanTask} · FIDIC / MLMUPC Standard";
        }

        if (!string.IsNullOrEmpty(cleanTask))
        {
            return $"Posting to {cleanTask} · FIDIC / MLMUPC Standard";
        }

        if (!string.IsNullOrEmpty(cleanProject))
        {
            return $"Posting to {cleanProject} · FIDIC / MLMUPC Standard";
        }

        return "FIDIC / MLMUPC Cambodia Construction Standard";
    }

    /// <summary>
    /// Falls back to "STR" when nothing is selected or the item is not an RfiDisciplineOption.
    /// </summary>
    private string SelectedDisciplineCode =>
        (CmbRfiDiscipline.SelectedItem as RfiDisciplineOption)?.Code ?? "STR";

    /// <summary>
    /// Central path for category changes. A value that is blank after sanitising becomes "RFI".
    /// Reference, recipient and due preset are each recomputed only while their _userEdited flag is
    /// false, then all visual state is refreshed.
    /// </summary>
    private void ApplyCategorySelection(string category)
    {
        string c = RfiNcrComposerLogic.SanitizeSingleLine(category);
        if (string.IsNullOrEmpty(c))
        {
            c = "RFI";
        }

        _category = c;

        _suppressUiEvents = true;
        try
        {
            if (!_userEditedRefNo)
            {
                // Example: after the user types "A-1" the flag is true and switching to NCR keeps
                // "A-1"; if the box is cleared first, the flag drops back to false and the NCR
                // default is generated here.
                TxtRfiRefNo.Text = RfiNcrComposerLogic.GenerateDefaultRefNo(_category, SelectedDisciplineCode, _activeWbs);
            }

            if (!_userEditedDirectedTo)
            {
                string defaultParty = RfiNcrComposerLogic.GetDefaultDirectedTo(_category);
                CmbRfiDirectedTo.SelectedItem = RfiNcrComposerLogic.DirectedToParties
                    .FirstOrDefault(p =>
                        string.Equals(p, defaultParty, StringComparison.OrdinalIgnoreCase))
                    ?? RfiNcrComposerLogic.DirectedToParties[0];
            }

            if (!_userEditedDue)
            {
                // Uses the current priority, so switching category after choosing Urgent keeps the
                // urgency in the default.
                _duePreset = RfiNcrComposerLogic.GetDefaultDuePreset(_category, _priority);
            }

            if (_category.Equals("NCR", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(_disposition))
            {
                _disposition = "Rework";
            }
        }
        finally
        {
            _suppressUiEvents = false;
        }

        RefreshModeAndCategoryChrome();
        RefreshChipStyles();
        UpdateDueBadge();
        SyncAllPlaceholders();
    }

    /// <summary>
    /// Shows one form and restyles the tabs, but only when both tab styles resolve. In poll mode it
    /// returns before touching the notice labels and the disposition panel, which sit inside the
    /// collapsed notice form; they are set again when the notice tab returns.
    /// </summary>
    private void RefreshModeAndCategoryChrome()
    {
        PnlRfiForm.Visibility = _isPollMode ? Visibility.Collapsed : Visibility.Visible;
        PnlPollForm.Visibility = _isPollMode ? Visibility.Visible : Visibility.Collapsed;

        if (TryFindResource("RfiSegmentTabStyle") is Style tabBase &&
            TryFindResource("RfiSegmentTabActiveStyle") is Style tabActive)
        {
            BtnTabRfi.Style = !_isPollMode ? tabActive : tabBase;
            BtnTabPoll.Style = _isPollMode ? tabActive : tabBase;
        }

        if (_isPollMode)
        {
            TxtRfiModalHeading.Text = "Quick Site Poll";
            TxtBtnSendLabel.Text = "Send Poll";
            ApplyMedallionTheme("Evtarel.Soft.BlueBg", "Evtarel.Border.BlueSoft", "Evtarel.Accent.Blue", "GeoPollBar");
            return;
        }

        // Disposition chips appear only for NCR, matching the draft, which carries a disposition
        // only for NCR.
        PnlNcrDisposition.Visibility = _category.Equals("NCR", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (_category.Equals("NCR", StringComparison.OrdinalIgnoreCase))
        {
            TxtRfiModalHeading.Text = "Non-Conformance Report (NCR)";
            TxtBtnSendLabel.Text = "Send NCR";
            TxtRfiTitlePlaceholder.Text = "e.g., Honeycombing observed at Column C4 base above 25mm";
            TxtRfiDetailsLabel.Text = "NON-CONFORMANCE DESCRIPTION *";
            TxtRfiDetailsPlaceholder.Text = "Describe deviation from IFC drawing / specification, extent, and site location...";
            TxtRfiProposedLabel.Text = "ROOT CAUSE & CORRECTIVE ACTION";
            TxtRfiProposedPlaceholder.Text = "e.g., Chip loose concrete to sound aggregate, apply Sikagrout 214 repair";
            ApplyMedallionTheme("Evtarel.Soft.RedBg", "Evtarel.Soft.RedBorder", "Evtarel.Soft.RedFg", "GeoSiteRfiNcr");
        }
        else if (_category.Equals("Safety Observation", StringComparison.OrdinalIgnoreCase))
        {
            TxtRfiModalHeading.Text = "HSE Safety Observation";
            TxtBtnSendLabel.Text = "Send Safety Notice";
            TxtRfiTitlePlaceholder.Text = "e.g., Missing edge protection guardrail at Level 3 slab edge";
            TxtRfiDetailsLabel.Text = "HAZARD OBSERVED";
            TxtRfiDetailsPlaceholder.Text = "Describe unsafe condition / act, exposure risk, and affected trade crew...";
            TxtRfiProposedLabel.Text = "IMMEDIATE MITIGATION";
            TxtRfiProposedPlaceholder.Text = "e.g., Barricade zone immediately and install twin-rail toe-board before resume";
            ApplyMedallionTheme("Evtarel.Soft.AmberBg", "Evtarel.Accent.Amber", "Evtarel.Soft.AmberFg", "GeoAlert");
        }
        else if (_category.Equals("QA/QC Inspection", StringComparison.OrdinalIgnoreCase))
        {
            TxtRfiModalHeading.Text = "QA/QC Inspection Notice";
            TxtBtnSendLabel.Text = "Send QA/QC Notice";
            TxtRfiTitlePlaceholder.Text = "e.g., Pre-pour rebar & formwork sign-off request for GF Zone B";
            TxtRfiDetailsLabel.Text = "INSPECTION SCOPE & WITNESS TEST";
            TxtRfiDetailsPlaceholder.Text = "State hold/witness points, slump/cube criteria, or ITP reference...";
            TxtRfiProposedLabel.Text = "REQUIRED PREPARATIONS (OPTIONAL)";
            TxtRfiProposedPlaceholder.Text = "e.g., Cover blocks verified at 40mm, vibrator standby confirmed";
            ApplyMedallionTheme("Evtarel.Soft.GreenBg", "Evtarel.Border.GreenSoft", "Evtarel.Accent.GreenText", "GeoInspectionChecklist");
        }
        else if (_category.Equals("Material Approval", StringComparison.OrdinalIgnoreCase))
        {
            TxtRfiModalHeading.Text = "Material Approval Request (MAR)";
            TxtBtnSendLabel.Text = "Send MAR";
            TxtRfiTitlePlaceholder.Text = "e.g., Deformed rebar SD400 Grade BS 4449 mill certificate & sample";
            TxtRfiDetailsLabel.Text = "MATERIAL SPECIFICATION & SUPPLIER";
            TxtRfiDetailsPlaceholder.Text = "State brand, origin, test report ref, and compliance with project specs...";
            TxtRfiProposedLabel.Text = "INSTALLATION TARGET & NOTES (OPTIONAL)";
            TxtRfiProposedPlaceholder.Text = "e.g., Required on site by 12 Dec to hold L2 beam pour milestone";
            ApplyMedallionTheme("Evtarel.Soft.BlueBg", "Evtarel.Border.BlueSoft", "Evtarel.Accent.Blue", "GeoFileText");
        }
        else
        {
            // Any category not matched above, "RFI" included, gets the RFI wording and the blue
            // medallion.
            TxtRfiModalHeading.Text = "Site RFI Notice";
            TxtBtnSendLabel.Text = "Send RFI";
            TxtRfiTitlePlaceholder.Text = "e.g., Column C4 rebar lapping detail conflict at Grid B-4";
            TxtRfiDetailsLabel.Text = "QUERY / TECHNICAL DETAILS";
            TxtRfiDetailsPlaceholder.Text = "State technical ambiguity, drawing clash, or site condition requiring clarification...";
            TxtRfiProposedLabel.Text = "PROPOSED SOLUTION (OPTIONAL)";
            TxtRfiProposedPlaceholder.Text = "e.g., Offset starter bars by 25mm per attached sketch and confirm";
            ApplyMedallionTheme("Evtarel.Soft.BlueBg", "Evtarel.Border.BlueSoft", "Evtarel.Accent.Blue", "GeoSiteRfiNcr");
        }
    }

    /// <summary>
    /// With an Application, brushes are set as dynamic resource references so they follow later
    /// resource changes; without one, ThemePalette builds brushes from the same keys. The icon
    /// geometry is replaced only when its key resolves, otherwise the previous icon stays.
    /// </summary>
    private void ApplyMedallionTheme(string bgKey, string borderKey, string strokeKey, string geoResourceKey)
    {
        if (Application.Current != null)
        {
            BdrRfiHeaderMedallion.SetResourceReference(Border.BackgroundProperty, bgKey);
            BdrRfiHeaderMedallion.SetResourceReference(Border.BorderBrushProperty, borderKey);
            PathRfiHeaderIcon.SetResourceReference(Shape.StrokeProperty, strokeKey);
        }
        else
        {
            BdrRfiHeaderMedallion.Background = ThemePalette.CreateBrush(bgKey);
            BdrRfiHeaderMedallion.BorderBrush = ThemePalette.CreateBrush(borderKey);
            PathRfiHeaderIcon.Stroke = ThemePalette.CreateBrush(strokeKey);
        }

        if (TryFindResource(geoResourceKey) is Geometry geo)
        {
            PathRfiHeaderIcon.Data = geo;
        }
    }

    /// <summary>
    /// Marks the active chip in each group. If the base or blue style is missing nothing changes;
    /// each missing accent style falls back to blue. Impact chips are independent toggles, while
    /// every other group shows one active chip.
    /// </summary>
    private void RefreshChipStyles()
    {
        if (TryFindResource("RfiChipStyle") is not Style chipBase ||
            TryFindResource("RfiChipActiveBlueStyle") is not Style chipBlue)
        {
            return;
        }

        Style? chipRed = TryFindResource("RfiChipActiveRedStyle") as Style;
        Style? chipAmber = TryFindResource("RfiChipActiveAmberStyle") as Style;
        Style? chipGreen = TryFindResource("RfiChipActiveGreenStyle") as Style;
        Style? chipNeutral = TryFindResource("RfiChipActiveNeutralStyle") as Style;

        BtnCatRfi.Style = _category.Equals("RFI", StringComparison.OrdinalIgnoreCase) ? chipBlue : chipBase;
        BtnCatNcr.Style = _category.Equals("NCR", StringComparison.OrdinalIgnoreCase)
            ? chipRed ?? chipBlue
            : chipBase;
        BtnCatSafety.Style = _category.Equals("Safety Observation", StringComparison.OrdinalIgnoreCase)
            ? chipAmber ?? chipBlue
            : chipBase;
        BtnCatQaQc.Style = _category.Equals("QA/QC Inspection", StringComparison.OrdinalIgnoreCase)
            ? chipGreen ?? chipBlue
            : chipBase;
        BtnCatMaterial.Style = _category.Equals("Material Approval", StringComparison.OrdinalIgnoreCase)
            ? chipBlue
            : chipBase;

        // Exact string comparison, unlike the case-insensitive checks in the other groups.
        BtnDue24h.Style = _duePreset == "24H" ? chipBlue : chipBase;
        BtnDue3d.Style = _duePreset == "3D" ? chipBlue : chipBase;
        BtnDue7d.Style = _duePreset == "7D" ? chipBlue : chipBase;

        BtnPrioNormal.Style = _priority.Equals("Normal", StringComparison.OrdinalIgnoreCase)
            ? chipNeutral ?? chipBlue
            : chipBase;
        BtnPrioHigh.Style = _priority.Equals("High", StringComparison.OrdinalIgnoreCase)
            ? chipAmber ?? chipBlue
            : chipBase;
        BtnPrioUrgent.Style = _priority.Equals("Urgent", StringComparison.OrdinalIgnoreCase)
            ? chipRed ?? chipBlue
            : chipBase;

        BtnImpactSchedule.Style = _hasScheduleImpact ? chipBlue : chipBase;
        BtnImpactCost.Style = _hasCostImpact
            ? chipAmber ?? chipBlue
            : chipBase;
        BtnImpactHold.Style = _isHoldPoint
            ? chipRed ?? chipBlue
            : chipBase;

        BtnDispRework.Style = _disposition.Equals("Rework", StringComparison.OrdinalIgnoreCase)
            ? chipRed ?? chipBlue
            : chipBase;
        BtnDispRepair.Style = _disposition.Equals("Repair", StringComparison.OrdinalIgnoreCase)
            ? chipAmber ?? chipBlue
            : chipBase;
        BtnDispUseAsIs.Style = _disposition.Equals("Use-As-Is", StringComparison.OrdinalIgnoreCase)
            ? chipBlue
            : chipBase;
        BtnDispReject.Style = _disposition.Equals("Reject", StringComparison.OrdinalIgnoreCase)
            ? chipRed ?? chipBlue
            : chipBase;
    }

    /// <summary>
    /// The badge text is what the draft submits as ResponseDueDate, so it must be refreshed
    /// whenever _duePreset changes.
    /// </summary>
    private void UpdateDueBadge()
    {
        TxtRfiDueDateBadge.Text = RfiNcrComposerLogic.ComputeDueDateLabel(_duePreset);
    }

    /// <summary>
    /// Each placeholder shows only when its box is exactly empty; a box holding only spaces hides
    /// it.
    /// </summary>
    private void SyncAllPlaceholders()
    {
        TxtRfiRefNoPlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiRefNo.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtRfiTitlePlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiTitle.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtRfiZonePlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiZone.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtRfiDrawingPlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiDrawingRef.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtRfiDetailsPlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiDetails.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtRfiProposedPlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiProposedAction.Text) ? Visibility.Visible : Visibility.Collapsed;

        TxtPollQuestionPlaceholder.Visibility = string.IsNullOrEmpty(TxtPollQuestion.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtPollOpt1Placeholder.Visibility = string.IsNullOrEmpty(TxtPollOpt1.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtPollOpt2Placeholder.Visibility = string.IsNullOrEmpty(TxtPollOpt2.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtPollOpt3Placeholder.Visibility = string.IsNullOrEmpty(TxtPollOpt3.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtPollOpt4Placeholder.Visibility = string.IsNullOrEmpty(TxtPollOpt4.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns markdown or null. It clears the banner, then checks only the active tab: the notice
    /// title always and details only for NCR, or the poll question plus at least two non-blank
    /// options. The first failed check shows its message and, if focusOnError is set, focuses the
    /// field to fix.
    /// </summary>
    private string? TryValidateAndBuildMarkdown(bool focusOnError)
    {
        BdrValidationError.Visibility = Visibility.Collapsed;
        TxtValidationError.Text = string.Empty;

        if (!_isPollMode)
        {
            string title = (TxtRfiTitle.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                ShowValidationError("Please enter a subject / title for this site notice.");
                if (focusOnError)
                {
                    TxtRfiTitle.Focus();
                }

                return null;
            }

            // Checks the untrimmed text, but whitespace-only details still fail.
            if (_category.Equals("NCR", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(TxtRfiDetails.Text))
            {
                ShowValidationError("Please describe the non-conformance details before issuing an NCR.");
                if (focusOnError)
                {
                    TxtRfiDetails.Focus();
                }

                return null;
            }

            // Fields other than the title go in untrimmed, leaving formatting to
            // FormatRfiMarkdown. DirectedTo falls back to the category default when nothing is
            // selected, and ResponseDueDate is the badge label rather than the preset code.
            var draft = new RfiNcrDraft
            {
                Category = _category,
                RefNo = TxtRfiRefNo.Text ?? string.Empty,
                Discipline = SelectedDisciplineCode,
                Priority = _priority,
                Title = title,
                Zone = TxtRfiZone.Text ?? string.Empty,
                DrawingSpecRef = TxtRfiDrawingRef.Text ?? string.Empty,
                DirectedTo = CmbRfiDirectedTo.SelectedItem as string ?? RfiNcrComposerLogic.GetDefaultDirectedTo(_category),
                ResponseDueDate = TxtRfiDueDateBadge.Text ?? string.Empty,
                HasScheduleImpact = _hasScheduleImpact,
                HasCostImpact = _hasCostImpact,
                IsHoldPoint = _isHoldPoint,
                Disposition = _category.Equals("NCR", StringComparison.OrdinalIgnoreCase) ? _disposition : string.Empty,
                Details = TxtRfiDetails.Text ?? string.Empty,
                ProposedAction = TxtRfiProposedAction.Text ?? string.Empty
            };

            return RfiNcrComposerLogic.FormatRfiMarkdown(draft);
        }

        string question = (TxtPollQuestion.Text ?? string.Empty).Trim();
        // All four options go in order, blanks included, so FormatPollMarkdown sees the same slots
        // the user filled.
        string[] options =
        {
            TxtPollOpt1.Text ?? string.Empty,
            TxtPollOpt2.Text ?? string.Empty,
            TxtPollOpt3.Text ?? string.Empty,
            TxtPollOpt4.Text ?? string.Empty
        };

        // Example: "Mon", "", "Tue", " " gives 2 valid options, which passes.
        int validOpts = options.Count(o => !string.IsNullOrWhiteSpace(o));
        if (string.IsNullOrWhiteSpace(question) || validOpts < 2)
        {
            ShowValidationError("Please enter a poll question and at least 2 options.");
            if (focusOnError)
            {
                // Focus goes to the first place to fill: the question, else option 1 if blank,
                // else option 2. With only option 1 filled, focus lands on option 2.
                if (string.IsNullOrWhiteSpace(question))
                {
                    TxtPollQuestion.Focus();
                }
                else if (string.IsNullOrWhiteSpace(TxtPollOpt1.Text))
                {
                    TxtPollOpt1.Focus();
                }
                else
                {
                    TxtPollOpt2.Focus();
                }
            }

            return null;
        }

        return RfiNcrComposerLogic.FormatPollMarkdown(question, options);
    }

    private void ShowValidationError(string message)
    {
        TxtValidationError.Text = message;
        BdrValidationError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hides any banner from the other tab's validation; field values are kept.
    /// </summary>
    private void BtnTabRfi_Click(object sender, RoutedEventArgs e)
    {
        _isPollMode = false;
        BdrValidationError.Visibility = Visibility.Collapsed;
        RefreshModeAndCategoryChrome();
        RefreshChipStyles();
        TxtRfiTitle.Focus();
    }

    private void BtnTabPoll_Click(object sender, RoutedEventArgs e)
    {
        _isPollMode = true;
        BdrValidationError.Visibility = Visibility.Collapsed;
        RefreshModeAndCategoryChrome();
        RefreshChipStyles();
        TxtPollQuestion.Focus();
    }

    private void BtnCategory_Click(object sender, RoutedEventArgs e)
    {
        // The category comes from the chip's Tag, so the "Safety" chip sends "Safety Observation".
        if (sender is FrameworkElement fe && fe.Tag is string cat)
        {
            ApplyCategorySelection(cat);
        }
    }

    /// <summary>
    /// Rebuilds the reference for the new discipline unless the change came from code or the user
    /// owns the reference. The rebuild is suppressed so TxtRfiRefNo_TextChanged doesn't take the
    /// generated value as a user edit.
    /// </summary>
    private void CmbRfiDiscipline_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUiEvents || _userEditedRefNo)
        {
            return;
        }

        _suppressUiEvents = true;
        try
        {
            TxtRfiRefNo.Text = RfiNcrComposerLogic.GenerateDefaultRefNo(_category, SelectedDisciplineCode, _activeWbs);
        }
        finally
        {
            _suppressUiEvents = false;
        }

        SyncAllPlaceholders();
    }

    /// <summary>
    /// Any user pick, even reselecting the default, fixes the recipient against later category
    /// changes.
    /// </summary>
    private void CmbRfiDirectedTo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppressUiEvents)
        {
            _userEditedDirectedTo = true;
        }
    }

    private void BtnDuePreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string preset)
        {
            _duePreset = preset;
            _userEditedDue = true;
            RefreshChipStyles();
            UpdateDueBadge();
        }
    }

    /// <summary>
    /// Example: with no due chip clicked, choosing High recomputes the preset for the current
    /// category and priority; after the user clicked "7 days", priority changes leave 7 days in
    /// place.
    /// </summary>
    private void BtnPriority_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string prio)
        {
            _priority = prio;
            if (!_userEditedDue)
            {
                _duePreset = RfiNcrComposerLogic.GetDefaultDuePreset(_category, _priority);
                UpdateDueBadge();
            }

            RefreshChipStyles();
        }
    }

    /// <summary>
    /// A Tag matching none of the three leaves every flag unchanged but still refreshes styles.
    /// </summary>
    private void BtnImpactToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string tag)
        {
            if (tag == "SCHEDULE")
            {
                _hasScheduleImpact = !_hasScheduleImpact;
            }
            else if (tag == "COST")
            {
                _hasCostImpact = !_hasCostImpact;
            }
            else if (tag == "HOLD")
            {
                _isHoldPoint = !_isHoldPoint;
            }

            RefreshChipStyles();
        }
    }

    /// <summary>
    /// Reachable only while NCR is active, since the panel is hidden otherwise; the value survives
    /// category switches.
    /// </summary>
    private void BtnDisposition_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string disp)
        {
            _disposition = disp;
            RefreshChipStyles();
        }
    }

    /// <summary>
    /// Programmatic fills leave the flag alone; a user edit sets it when the box holds non-blank
    /// text and clears it when blanked, which hands the reference back to automatic generation.
    /// </summary>
    private void TxtRfiRefNo_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_suppressUiEvents)
        {
            _userEditedRefNo = !string.IsNullOrWhiteSpace(TxtRfiRefNo.Text);
        }

        TxtRfiRefNoPlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiRefNo.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A non-blank title hides the banner but leaves its text; the next validation clears and
    /// resets it.
    /// </summary>
    private void TxtRfiTitle_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TxtRfiTitle.Text))
        {
            BdrValidationError.Visibility = Visibility.Collapsed;
        }

        TxtRfiTitlePlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiTitle.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TxtRfiZone_TextChanged(object sender, TextChangedEventArgs e)
    {
        TxtRfiZonePlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiZone.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TxtRfiDrawingRef_TextChanged(object sender, TextChangedEventArgs e)
    {
        TxtRfiDrawingPlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiDrawingRef.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only NCR requires details, so only then does typing here dismiss the banner.
    /// </summary>
    private void TxtRfiDetails_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TxtRfiDetails.Text) &&
            _category.Equals("NCR", StringComparison.OrdinalIgnoreCase))
        {
            BdrValidationError.Visibility = Visibility.Collapsed;
        }

        TxtRfiDetailsPlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiDetails.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TxtRfiProposedAction_TextChanged(object sender, TextChangedEventArgs e)
    {
        TxtRfiProposedPlaceholder.Visibility = string.IsNullOrEmpty(TxtRfiProposedAction.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TxtPollQuestion_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TxtPollQuestion.Text))
        {
            BdrValidationError.Visibility = Visibility.Collapsed;
        }

        TxtPollQuestionPlaceholder.Visibility = string.IsNullOrEmpty(TxtPollQuestion.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shared by all four option boxes, so it refreshes every option placeholder instead of
    /// checking the sender. Any edit dismisses the banner, even while fewer than two options are
    /// filled.
    /// </summary>
    private void TxtPollOpt_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (BdrValidationError.Visibility == Visibility.Visible)
        {
            BdrValidationError.Visibility = Visibility.Collapsed;
            TxtValidationError.Text = string.Empty;
        }

        TxtPollOpt1Placeholder.Visibility = string.IsNullOrEmpty(TxtPollOpt1.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtPollOpt2Placeholder.Visibility = string.IsNullOrEmpty(TxtPollOpt2.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtPollOpt3Placeholder.Visibility = string.IsNullOrEmpty(TxtPollOpt3.Text) ? Visibility.Visible : Visibility.Collapsed;
        TxtPollOpt4Placeholder.Visibility = string.IsNullOrEmpty(TxtPollOpt4.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// OriginalSource is the border only when the click lands on the dim backdrop itself; clicks
    /// inside the card are also stopped by Card_MouseDown.
    /// </summary>
    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource == RfiPollOverlay)
        {
            CloseRequested?.Invoke();
        }
    }

    /// <summary>
    /// Marking the event handled keeps clicks inside the card from bubbling to Backdrop_MouseDown
    /// and closing the overlay.
    /// </summary>
    private void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Validation focuses the failing field, and nothing is raised on failure or on blank output.
    /// </summary>
    private void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        string? markdown = TryValidateAndBuildMarkdown(focusOnError: true);
        if (!string.IsNullOrWhiteSpace(markdown))
        {
            SubmitMarkdownRequested?.Invoke(markdown);
        }
    }

    /// <summary>
    /// PreviewKeyDown tunnels from the root, so Ctrl+Enter is caught before the multi-line boxes,
    /// which accept Return, can insert a newline; marking it handled stops that insertion. Plain
    /// Enter is left alone, and keys are ignored when the overlay border is not visible or another
    /// handler already handled them.
    /// </summary>
    private void RfiPollComposerOverlayControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e == null || e.Handled || RfiPollOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
            BtnSend.IsEnabled)
        {
            e.Handled = true;
            BtnSend_Click(BtnSend, new RoutedEventArgs());
        }
    }
}
