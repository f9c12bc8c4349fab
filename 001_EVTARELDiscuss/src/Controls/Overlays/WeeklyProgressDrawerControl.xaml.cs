/*
 * Renders a weekly progress snapshot that the host supplies, and turns user clicks into events
 * that the host handles. The control never loads data itself. The host drives it through
 * SetLoading, SetSnapshot, SetError, ResetState and SetShareBusy. The control keeps the current
 * snapshot, active tab, selected outline level, export permission and share-busy flag in fields.
 * RefreshBreakdownView re-renders the lower area from those fields whenever SetSnapshot runs or
 * the user changes tab or outline level. The embedded mini S-curve chart forwards week clicks as
 * HistoryDateSelected, the same event a history card raises.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays;

/// <summary>
/// Weekly progress analytics drawer:
///   • Segmented tabs: Packages ▸ Outline ▸ History (mutually exclusive).
///   • Outline-level pill chips switch the active scope grouping.
///   • History tab lists weekly checkpoints below a mini S-Curve chart.
/// The control only emits intent events; the host decides what to do with each one.
/// </summary>
public partial class WeeklyProgressDrawerControl : UserControl
{
    /// <summary>
    /// The snapshot on screen. It is null before the first SetSnapshot and after SetError or
    /// ResetState. Most click handlers return early while it is null, so share, scope clicks, the
    /// revision menu and the S-curve studio do nothing until data arrives.
    /// </summary>
    private WeeklyProgressSnapshot? _snapshot;
    /// <summary>
    /// The tab shown below the hero card. It persists across SetSnapshot calls unless the host
    /// passes preferredMode, or the snapshot has no work packages but does have outline levels.
    /// Only ResetState puts it back to WorkPackages.
    /// </summary>
    private WeeklyProgressViewMode _activeMode = WeeklyProgressViewMode.WorkPackages;
    /// <summary>
    /// Zero means no level chosen yet. SetSnapshot and the Outline tab click run it through
    /// ResolveEffectiveOutlineLevel, so it ends up as a level the snapshot lists, or the snapshot's
    /// default when the snapshot lists none.
    /// </summary>
    private int _selectedOutlineLevel;
    /// <summary>
    /// Gates both the visibility of the export buttons and their click handlers. Only SetSnapshot
    /// and SetError assign it, from their canExport argument.
    /// </summary>
    private bool _canExport;
    /// <summary>
    /// Owned by the host through SetShareBusy, and cleared by ResetState. While true, the share
    /// button is disabled and its click handler also refuses to raise ShareToChatRequested.
    /// </summary>
    private bool _isShareBusy;

    public event Action? CloseRequested;
    public event Action? RefreshRequested;
    /// <summary>
    /// Carries the snapshot plus the active tab and selected outline level, so the host can
    /// reproduce exactly what the user is looking at.
    /// </summary>
    public event Action<WeeklyProgressSnapshot, WeeklyProgressViewMode, int>? ShareToChatRequested;

    /// <summary>
    /// Fires when the user clicks a quick-access export button (PDF or Excel),
    /// carrying the export command name.
    /// </summary>
    public event Action<string>? ExportCommandRequested;

    /// <summary>
    /// Fires when the user picks a different revision in the header dropdown.
    /// </summary>
    public event Action<int>? RevisionSelected;

    /// <summary>
    /// Fires when the user clicks a history checkpoint card or a week point on the
    /// mini S-Curve chart.
    /// </summary>
    public event Action<string>? HistoryDateSelected;

    /// <summary>
    /// Fires when the user clicks the back-to-latest button on the historical banner.
    /// </summary>
    public event Action? ResetToLatestRequested;

    /// <summary>
    /// Fires when the user clicks the S-Curve studio button or the sparkline expand button.
    /// </summary>
    public event Action? ExpandSCurveRequested;

    /// <summary>
    /// Fires when the user clicks a scope card to open the S-Curve focused
    /// on that specific trade / outline item.
    /// </summary>
    public event Action<WeeklyProgressScopeItem>? ScopeSCurveRequested;

    /// <summary>
    /// Fires when the user clicks the overdue jump button on the hero card.
    /// </summary>
    public event Action? OpenTodayOverdueRequested;

    public WeeklyProgressDrawerControl()
    {
        InitializeComponent();
        // Paints the default Packages tab as active before any snapshot exists, because
        // RefreshBreakdownView has not run yet.
        ApplySegmentedTabVisuals();
        // Week points on the chart are forwarded as HistoryDateSelected. Blank or whitespace dates
        // are dropped, so the host never receives an empty date.
        MiniSCurveChart.WeekPointClicked += isoDate =>
        {
            if (string.IsNullOrWhiteSpace(isoDate))
            {
                return;
            }
            HistoryDateSelected?.Invoke(isoDate);
        };
    }

    /// <summary>
    /// Switch to the loading state. Used while the snapshot is being prepared so
    /// the drawer opens immediately with a progress bar. The actual data arrives via
    /// <see cref="SetSnapshot"/>.
    /// </summary>
    public void SetLoading(string? projectName, string? revisionHint)
    {
        // The progress bar stays visible until SetSnapshot or SetError collapses it. Blank
        // arguments leave the existing subtitle and revision badge untouched rather than clearing
        // them.
        PrgProgressLoading.Visibility = Visibility.Visible;
        if (!string.IsNullOrWhiteSpace(projectName))
        {
            TxtProjectSubtitle.Text = projectName;
        }
        if (!string.IsNullOrWhiteSpace(revisionHint))
        {
            TxtRevisionBadge.Text = revisionHint;
        }

        // When a snapshot is already shown (a refresh or revision switch), everything stays as it
        // is and only the progress bar appears on top. The block below runs only when nothing has
        // been loaded.
        if (_snapshot is null)
        {
            // First load: hide the secondary surfaces so the loading bar has the stage.
            HeroOverallBox.Visibility = Visibility.Visible;
            BdrProgressSegmentTabs.Visibility = Visibility.Visible;
            BdrHistoricalBanner.Visibility = Visibility.Collapsed;
            BdrHistorySparklineCard.Visibility = Visibility.Collapsed;
            LstProgressHistory.Visibility = Visibility.Collapsed;
            PnlEmptyOrErrorState.Visibility = Visibility.Collapsed;
            BtnRetryWeeklyProgress.Visibility = Visibility.Collapsed;
            // Share and S-curve studio stay disabled and the revision chip is not clickable until
            // SetSnapshot re-enables them for the new data.
            BtnShareProgressToChat.IsEnabled = false;
            BtnOpenSCurveStudio.IsEnabled = false;
            IconRevisionChevron.Visibility = Visibility.Collapsed;
            BtnRevisionPicker.IsHitTestVisible = false;
        }
    }

    /// <summary>
    /// Toggle the share button's busy state. Distinct from <see cref="SetLoading"/>
    /// because share is a side action — we keep the displayed snapshot intact and
    /// just disable the button while the share is in progress.
    /// </summary>
    public void SetShareBusy(bool busy)
    {
        _isShareBusy = busy;
        TxtShareProgressBtn.Text = busy ? "Sharing..." : "Share to Chat";
        // Even when not busy, the button is enabled only while a snapshot is loaded. This keeps
        // share unavailable in the loading-first, error and reset states.
        BtnShareProgressToChat.IsEnabled = !busy && _snapshot is not null;
    }

    /// <summary>
    /// Exposed with SelectedOutlineLevel so the host can read the current view, for example to pass
    /// it back as preferredMode and preferredOutlineLevel on the next SetSnapshot.
    /// </summary>
    public WeeklyProgressViewMode ActiveMode => _activeMode;

    public int SelectedOutlineLevel => _selectedOutlineLevel;

    /// <summary>
    /// The order of steps matters. The tab and outline level are settled first, then the header and
    /// hero are bound, and RefreshBreakdownView runs last so it sees the final mode, level and
    /// snapshot.
    /// </summary>
    public void SetSnapshot(
        WeeklyProgressSnapshot snapshot,
        WeeklyProgressViewMode? preferredMode = null,
        int preferredOutlineLevel = 0,
        bool canExport = false)
    {
        // A null snapshot throws before any field or visual changes, so the previous display
        // survives a bad call.
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _canExport = canExport;
        PrgProgressLoading.Visibility = Visibility.Collapsed;
        BtnRetryWeeklyProgress.Visibility = Visibility.Collapsed;
        HeroOverallBox.Visibility = Visibility.Visible;
        BdrProgressSegmentTabs.Visibility = Visibility.Visible;

        // A null preferredMode keeps the tab the user last chose.
        if (preferredMode is { } mode)
        {
            _activeMode = mode;
        }

        // Example: with preferredOutlineLevel 0 and a current level of 3, level 3 is requested. If
        // the new snapshot lists levels 1 and 2 and defaults to 2, the level becomes 2.
        var effectiveLevel = preferredOutlineLevel > 0 ? preferredOutlineLevel : _selectedOutlineLevel;
        _selectedOutlineLevel = ResolveEffectiveOutlineLevel(snapshot, effectiveLevel);

        // If the snapshot has no work-package rows, force outline mode so scopes still render.
        if (_activeMode == WeeklyProgressViewMode.WorkPackages && snapshot.WorkPackages.Count == 0 &&
            snapshot.AvailableOutlineLevels.Count > 0)
        {
            // Only switches when outline levels exist. With neither packages nor levels, the
            // Packages tab stays active and shows its empty state.
            _activeMode = WeeklyProgressViewMode.OutlineLevels;
        }

        TxtProjectSubtitle.Text = snapshot.DisplayProjectTitle;
        // A blank revision shows as REV 0 so the badge is never empty.
        TxtRevisionBadge.Text = string.IsNullOrWhiteSpace(snapshot.Revision) ? "REV 0" : snapshot.Revision;

        // Revision chip + dropdown: visible (and tappable) only when there is more than one
        // revision for this project to pick between.
        var hasMultipleRevisions = snapshot.Revisions.Count > 1;
        // With a single revision the chevron is hidden and the chip ignores clicks.
        // BtnRevisionPicker_Click checks the count again as well.
        IconRevisionChevron.Visibility = hasMultipleRevisions ? Visibility.Visible : Visibility.Collapsed;
        BtnRevisionPicker.IsHitTestVisible = hasMultipleRevisions;
        BtnRevisionPicker.Cursor = hasMultipleRevisions ? Cursors.Hand : Cursors.Arrow;
        // Example: a StatusDateDisplay of "12 Mar" shows as "Status 12 Mar". When the display text
        // is blank, the raw StatusDate is shown without the prefix.
        TxtStatusDate.Text = string.IsNullOrWhiteSpace(snapshot.StatusDateDisplay)
            ? snapshot.StatusDate
            : $"Status {snapshot.StatusDateDisplay}";

        if (snapshot.IsHistoricalView)
        {
            // Historical mode: surface a single-line banner with the locked date so the
            // reader knows they're not seeing live data.
            var displayDate = string.IsNullOrWhiteSpace(snapshot.StatusDateDisplay)
                ? snapshot.StatusDate
                : snapshot.StatusDateDisplay;
            // The banner shows the revision and the same status date chosen above, and its button
            // raises ResetToLatestRequested.
            TxtHistoricalBannerText.Text = $"Historical · {snapshot.Revision} · {displayDate}";
            BdrHistoricalBanner.Visibility = Visibility.Visible;
        }
        else
        {
            BdrHistoricalBanner.Visibility = Visibility.Collapsed;
        }

        // The hero estimated-completion strip and the studio button both depend on the effective
        // S-curve. When it is null the strip falls back to "S-Curve Ready" and the studio button
        // is disabled.
        BindHeroOverall(snapshot.Overall, snapshot.GetEffectiveSCurve());
        BtnOpenSCurveStudio.IsEnabled = snapshot.GetEffectiveSCurve() is not null;
        // Tab captions include counts formatted with the invariant culture. For example, 7
        // packages gives "Packages · 7", while a count of 0 shows the bare caption.
        BtnTabWorkPackages.Content = snapshot.WorkPackages!.Count > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Packages · {snapshot.WorkPackages.Count}")
            : "Packages";
        BtnTabOutlineLevels.Content = "Outline";
        BtnTabHistory.Content = snapshot.WeeklyHistory!.Count > 0
            ? string.Create(CultureInfo.InvariantCulture, $"History · {snapshot.WeeklyHistory.Count}")
            : "History";
        // Export buttons appear only when the host allowed export for this snapshot, and are
        // enabled to match.
        var exportVisibility = _canExport ? Visibility.Visible : Visibility.Collapsed;
        BtnQuickExportPdf.Visibility = exportVisibility;
        BtnQuickExportExcel.Visibility = exportVisibility;
        BtnQuickExportPdf.IsEnabled = _canExport;
        BtnQuickExportExcel.IsEnabled = _canExport;
        // A snapshot now exists, so share depends only on the busy flag.
        BtnShareProgressToChat.IsEnabled = !_isShareBusy;

        RefreshBreakdownView();
    }

    /// <summary>
    /// Clears the snapshot so every snapshot-dependent handler becomes a no-op. The active tab and
    /// outline level are kept, so a later SetSnapshot restores the same view.
    /// </summary>
    public void SetError(string title, string subtitle, bool showRetry = true, bool canExport = false)
    {
        _snapshot = null;
        _canExport = canExport;
        PrgProgressLoading.Visibility = Visibility.Collapsed;
        HeroOverallBox.Visibility = Visibility.Collapsed;
        BdrHistoricalBanner.Visibility = Visibility.Collapsed;
        BdrProgressSegmentTabs.Visibility = Visibility.Collapsed;
        PnlOutlineLevelPills.Visibility = Visibility.Collapsed;
        BdrHistorySparklineCard.Visibility = Visibility.Collapsed;
        LstProgressScopes.ItemsSource = null;
        LstProgressScopes.Visibility = Visibility.Collapsed;
        LstProgressHistory.ItemsSource = null;
        LstProgressHistory.Visibility = Visibility.Collapsed;
        IconRevisionChevron.Visibility = Visibility.Collapsed;
        BtnRevisionPicker.IsHitTestVisible = false;

        // Blank title or subtitle arguments fall back to fixed default wording. The retry button
        // raises RefreshRequested through the same handler as the header refresh button.
        EmptyStateWeeklyProgress.Title = string.IsNullOrWhiteSpace(title)
            ? "Weekly progress unavailable"
            : title;
        EmptyStateWeeklyProgress.Subtitle = string.IsNullOrWhiteSpace(subtitle)
            ? "Publish a project schedule from EVTAREL.Scheduler first."
            : subtitle;
        BtnRetryWeeklyProgress.Visibility = showRetry ? Visibility.Visible : Visibility.Collapsed;
        PnlEmptyOrErrorState.Visibility = Visibility.Visible;
        BtnShareProgressToChat.IsEnabled = false;
        BtnOpenSCurveStudio.IsEnabled = false;
        BdrHeroEcdDeltaPill.Visibility = Visibility.Collapsed;
        BdrHeroEcdStrip.ToolTip = null;
        // Clearing the chart drops the series, so a stale curve cannot reappear when the history
        // card is shown again.
        MiniSCurveChart.Clear();
        // Export toolbar buttons stay visible on the error surface so a user can still
        // download a (potentially empty) PDF/Excel when the live pipeline is broken.
        BtnQuickExportPdf.Visibility = _canExport ? Visibility.Visible : Visibility.Collapsed;
        BtnQuickExportExcel.Visibility = _canExport ? Visibility.Visible : Visibility.Collapsed;
        BtnQuickExportPdf.IsEnabled = _canExport;
        BtnQuickExportExcel.IsEnabled = _canExport;
    }

    /// <summary>Reset to empty-state skeleton (no project loaded yet).</summary>
    public void ResetState()
    {
        // Unlike SetError, this also resets the tab to Packages, the outline level to 0 and the
        // share-busy flag. Export buttons are hidden, but the stored export flag is left as it
        // was.
        _snapshot = null;
        _isShareBusy = false;
        _activeMode = WeeklyProgressViewMode.WorkPackages;
        _selectedOutlineLevel = 0;
        PrgProgressLoading.Visibility = Visibility.Collapsed;
        HeroOverallBox.Visibility = Visibility.Visible;
        BdrProgressSegmentTabs.Visibility = Visibility.Visible;
        BdrHistoricalBanner.Visibility = Visibility.Collapsed;
        BdrHistorySparklineCard.Visibility = Visibility.Collapsed;
        PnlSparklineEcdLegend.Visibility = Visibility.Collapsed;
        BdrHeroEcdDeltaPill.Visibility = Visibility.Collapsed;
        BdrHeroEcdStrip.ToolTip = null;
        TxtHeroEcdPrefix.Text = "Est.";
        TxtHeroEcdDate.Text = "S-Curve";
        // Restores the primary text colour because BindHeroEcdStrip may have tinted this text
        // green, blue, amber or secondary.
        TxtHeroEcdDate.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Primary");
        BtnOpenSCurveStudio.IsEnabled = false;
        LstProgressScopes.ItemsSource = null;
        LstProgressScopes.Visibility = Visibility.Visible;
        LstProgressHistory.ItemsSource = null;
        LstProgressHistory.Visibility = Visibility.Collapsed;
        PnlEmptyOrErrorState.Visibility = Visibility.Collapsed;
        BtnRetryWeeklyProgress.Visibility = Visibility.Collapsed;
        PnlOutlineLevelPills.Visibility = Visibility.Collapsed;
        IconRevisionChevron.Visibility = Visibility.Collapsed;
        BtnRevisionPicker.IsHitTestVisible = false;
        TxtShareProgressBtn.Text = "Share to Chat";
        BtnShareProgressToChat.IsEnabled = false;
        BtnHeroOverdueJump.Visibility = Visibility.Collapsed;
        BtnQuickExportPdf.Visibility = Visibility.Collapsed;
        BtnQuickExportExcel.Visibility = Visibility.Collapsed;
        MiniSCurveChart.Clear();
    }

    private void BindHeroOverall(WeeklyProgressOverall overall, WeeklyProgressSCurveData? scurve)
    {
        TxtHeroActualPct.Text = overall.ActualPctText;
        TxtHeroPlannedPct.Text = overall.PlannedPctText;
        // Both bars scale from their left edge, so a ratio of 0.5 fills half the track. The actual
        // bar is drawn on top of the planned one.
        ScaleHeroPlanned.ScaleX = overall.PlannedBarRatio;
        ScaleHeroActual.ScaleX = overall.ActualBarRatio;
        // Overdue and delayed tasks are added together. Example: 2 overdue plus 1 delayed gives a
        // button labelled "3 overdue ↗", and the meta line switches to the increment summary.
        var attentionTask = overall.OverdueTaskCount + overall.DelayedTaskCount;
        if (attentionTask > 0)
        {
            // Example: 5 tasks over a 1-week period gives "5 ↑ wk", and over 2 weeks gives "5 ↑ 2
            // wk". A count of 0 leaves the line empty.
            TxtHeroActivityMeta.Text = overall.IncrementTaskCount > 0
                ? overall.IncrementPeriodWeeks <= 1
                    ? string.Create(CultureInfo.InvariantCulture, $"{overall.IncrementTaskCount} ↑ wk")
                    : string.Create(CultureInfo.InvariantCulture, $"{overall.IncrementTaskCount} ↑ {overall.IncrementPeriodWeeks} wk")
                : string.Empty;
            BtnHeroOverdueJump.Content = string.Create(CultureInfo.InvariantCulture, $"{attentionTask} overdue ↗");
            BtnHeroOverdueJump.Visibility = Visibility.Visible;
        }
        else
        {
            TxtHeroActivityMeta.Text = overall.ActivitySummaryText;
            BtnHeroOverdueJump.Visibility = Visibility.Collapsed;
        }
        // The weekly delta pill appears only when the snapshot reports an increment. A blank basis
        // tooltip becomes null, so no empty tooltip pops up.
        if (overall.HasWeeklyIncrement)
        {
            TxtHeroWeeklyDelta.Text = overall.WeeklyIncrementPillText;
            BdrHeroWeeklyDelta.ToolTip = string.IsNullOrWhiteSpace(overall.IncrementBasisTooltip)
                ? null
                : overall.IncrementBasisTooltip;
            BdrHeroWeeklyDelta.Visibility = Visibility.Visible;
        }
        else
        {
            BdrHeroWeeklyDelta.Visibility = Visibility.Collapsed;
        }
        // The actual bar and the sparkline's Actual legend dot share one colour: red when delayed,
        // green otherwise.
        BdrHeroActualBar.SetResourceReference(
            Border.BackgroundProperty,
            overall.IsDelay ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green");
        DotSparklineActual.SetResourceReference(
            Shape.FillProperty,
            overall.IsDelay ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green");
        TxtHeroVariance.Text = overall.VarianceHeadlineText;
        BdrHeroVariancePill.ToolTip = overall.DelayTooltip;

        // Delay takes priority over ahead. When neither flag is set, the pill uses the neutral
        // blue tone.
        if (overall.IsDelay)
        {
            BdrHeroVariancePill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.RedBg");
            BdrHeroVariancePill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.RedSoft");
            TxtHeroVariance.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.RedFg");
        }
        else if (overall.IsAhead)
        {
            BdrHeroVariancePill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
            BdrHeroVariancePill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.GreenSoft");
            TxtHeroVariance.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.GreenFg");
        }
        else
        {
            BdrHeroVariancePill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.BlueBg");
            BdrHeroVariancePill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.BlueSoft");
            TxtHeroVariance.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.BlueFg");
        }

        BindHeroEcdStrip(scurve);
    }

    /// <summary>
    /// Chooses one of three strip states in priority order: a dated estimate, a finished schedule,
    /// or a forecast placeholder. Each branch sets the prefix, date text, colour, delta pill and
    /// tooltip so that no state leaks into the next.
    /// </summary>
    private void BindHeroEcdStrip(WeeklyProgressSCurveData? scurve)
    {
        var ecd = scurve?.EstimatedCompletion;
        if (ecd is not null && ecd.HasDate)
        {
            TxtHeroEcdPrefix.Text = "Est.";
            TxtHeroEcdDate.Text = ecd.DisplayDateText;
            // Ahead maps to green, on track to blue, anything else to amber. The amber case
            // borders the pill with the subtle border instead of a matching amber one.
            var tone = ecd.IsAhead
                ? "Evtarel.Soft.GreenFg"
                : ecd.IsOnTrack
                    ? "Evtarel.Soft.BlueFg"
                    : "Evtarel.Soft.AmberFg";
            var toneBg = ecd.IsAhead
                ? "Evtarel.Soft.GreenBg"
                : ecd.IsOnTrack
                    ? "Evtarel.Soft.BlueBg"
                    : "Evtarel.Soft.AmberBg";
            var toneBorder = ecd.IsAhead
                ? "Evtarel.Border.GreenSoft"
                : ecd.IsOnTrack
                    ? "Evtarel.Border.BlueSoft"
                    : "Evtarel.Border.Subtle";
            TxtHeroEcdDate.SetResourceReference(TextBlock.ForegroundProperty, tone);
            TxtHeroEcdDelta.Text = ecd.DayDeltaPillText;
            TxtHeroEcdDelta.SetResourceReference(TextBlock.ForegroundProperty, tone);
            BdrHeroEcdDeltaPill.SetResourceReference(Border.BackgroundProperty, toneBg);
            BdrHeroEcdDeltaPill.SetResourceReference(Border.BorderBrushProperty, toneBorder);
            BdrHeroEcdDeltaPill.Visibility = Visibility.Visible;
            BdrHeroEcdStrip.ToolTip = string.IsNullOrWhiteSpace(ecd.DetailedTooltip)
                ? null
                : ecd.DetailedTooltip;
            return;
        }

        // Reached only when no dated estimate exists. A completed curve shows a green finish label
        // with no delta pill.
        if (scurve?.IsCompleted == true)
        {
            TxtHeroEcdPrefix.Text = "Finish";
            TxtHeroEcdDate.Text = "100% Completed";
            TxtHeroEcdDate.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.GreenFg");
            BdrHeroEcdDeltaPill.Visibility = Visibility.Collapsed;
            BdrHeroEcdStrip.ToolTip = "All active schedule work is 100% complete.";
            return;
        }

        // Shows the planned finish when the curve has one, otherwise a generic ready label. This
        // also covers a null curve.
        TxtHeroEcdPrefix.Text = "Forecast";
        TxtHeroEcdDate.Text = !string.IsNullOrWhiteSpace(scurve?.PlannedFinishDisplay)
            ? "Plan " + scurve!.PlannedFinishDisplay
            : "S-Curve Ready";
        TxtHeroEcdDate.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Secondary");
        BdrHeroEcdDeltaPill.Visibility = Visibility.Collapsed;
        BdrHeroEcdStrip.ToolTip = "Estimated completion unlocks after at least 3 weekly checkpoints.";
    }

    /// <summary>
    /// Picks the outline level to show. The requested level wins if the snapshot lists it;
    /// otherwise the snapshot default wins if listed; otherwise the first listed level. Example:
    /// requesting 4 when levels 1–3 exist and the default is 0 returns 1. With no listed levels,
    /// the default is returned as is, even 0.
    /// </summary>
    private static int ResolveEffectiveOutlineLevel(WeeklyProgressSnapshot snapshot, int requestedLevel)
    {
        if (snapshot.AvailableOutlineLevels.Count == 0)
        {
            return snapshot.DefaultOutlineLevel;
        }
        if (requestedLevel > 0 && snapshot.AvailableOutlineLevels.Any(l => l.Level == requestedLevel))
        {
            return requestedLevel;
        }
        if (snapshot.DefaultOutlineLevel > 0 &&
            snapshot.AvailableOutlineLevels.Any(l => l.Level == snapshot.DefaultOutlineLevel))
        {
            return snapshot.DefaultOutlineLevel;
        }
        return snapshot.AvailableOutlineLevels[0].Level;
    }

    private void RefreshBreakdownView()
    {
        // Tab visuals are applied before the null check, so the tab highlight follows _activeMode
        // even when no snapshot is loaded.
        ApplySegmentedTabVisuals();
        if (_snapshot is null)
        {
            return;
        }

        // History tab: mini S-Curve chart + checkpoint list.
        // Clicking a checkpoint emits HistoryDateSelected.
        if (_activeMode == WeeklyProgressViewMode.History)
        {
            PnlOutlineLevelPills.Visibility = Visibility.Collapsed;
            LstProgressScopes.ItemsSource = null;
            LstProgressScopes.Visibility = Visibility.Collapsed;

            // The history list binds the snapshot's list in its own order; nothing is sorted here.
            var ordered = _snapshot.WeeklyHistory;
            if (ordered.Count > 0)
            {
                LstProgressHistory.ItemsSource = ordered;
                LstProgressHistory.Visibility = Visibility.Visible;
                PnlEmptyOrErrorState.Visibility = Visibility.Collapsed;

                var scurve = _snapshot.GetEffectiveSCurve();
                // The span label and chart need at least two points. With fewer, the card is
                // hidden even though the checkpoint list still shows.
                if (scurve is not null && scurve.Points.Count >= 2)
                {
                    var first = scurve.Points[0];
                    var last = scurve.Points[^1];
                    // Example: "W1" and "W12" give "W1 → W12". Labels equal apart from letter case
                    // collapse to the last one.
                    TxtSparklineSpan.Text = string.Equals(
                        first.DisplayLabel,
                        last.DisplayLabel,
                        StringComparison.OrdinalIgnoreCase)
                        ? last.DisplayLabel
                        : first.DisplayLabel + " → " + last.DisplayLabel;
                    // The estimated-completion legend appears only when the curve has a dated
                    // estimate, matching the condition BindHeroEcdStrip uses.
                    PnlSparklineEcdLegend.Visibility = scurve.EstimatedCompletion is { HasDate: true }
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    BdrHistorySparklineCard.Visibility = Visibility.Visible;
                    // Passes the status and SAC week indexes, the estimate, the delay flag and the
                    // selected as-of date, so the chart can mark the current week and colour the
                    // actual line.
                    MiniSCurveChart.SetSeries(
                        scurve.Points,
                        scurve.StatusWeekIndex,
                        scurve.SacWeekIndex,
                        scurve.EstimatedCompletion,
                        _snapshot.Overall.IsDelay,
                        _snapshot.SelectedAsOfDate);
                }
                else
                {
                    BdrHistorySparklineCard.Visibility = Visibility.Collapsed;
                    PnlSparklineEcdLegend.Visibility = Visibility.Collapsed;
                    MiniSCurveChart.Clear();
                }
            }
            else
            {
                BdrHistorySparklineCard.Visibility = Visibility.Collapsed;
                PnlSparklineEcdLegend.Visibility = Visibility.Collapsed;
                MiniSCurveChart.Clear();
                LstProgressHistory.ItemsSource = null;
                LstProgressHistory.Visibility = Visibility.Collapsed;
                // This empty card is shared with SetError and the other tabs, so each path
                // overwrites its title and subtitle and hides retry explicitly.
                EmptyStateWeeklyProgress.Title = "No weekly history yet";
                EmptyStateWeeklyProgress.Subtitle = "Historical S-Curve checkpoints appear once schedule dates or weekly updates are published.";
                BtnRetryWeeklyProgress.Visibility = Visibility.Collapsed;
                PnlEmptyOrErrorState.Visibility = Visibility.Visible;
            }
            return;
        }

        // Packages or Outline tabs: hide the history sparkline + checkpoint list, show scopes.
        BdrHistorySparklineCard.Visibility = Visibility.Collapsed;
        // Leaving History clears the chart and detaches the history list, so only one list is ever
        // bound at a time.
        PnlSparklineEcdLegend.Visibility = Visibility.Collapsed;
        MiniSCurveChart.Clear();
        LstProgressHistory.ItemsSource = null;
        LstProgressHistory.Visibility = Visibility.Collapsed;

        if (_activeMode == WeeklyProgressViewMode.OutlineLevels)
        {
            // Fresh option objects are built on every refresh, with IsSelected set from the
            // current level. The pill template's bold trigger therefore follows the selection
            // without changing the snapshot's own options.
            var levelItems = _snapshot.AvailableOutlineLevels
                .Select(opt => new WeeklyProgressOutlineLevelOption
                {
                    Level = opt.Level,
                    ScopeCount = opt.ScopeCount,
                    IsSelected = opt.Level == _selectedOutlineLevel
                })
                .ToList();
            PnlOutlineLevelPills.ItemsSource = levelItems;
            PnlOutlineLevelPills.Visibility = levelItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Items come from the snapshot for the resolved level. An empty result shows the
            // outline empty state while keeping the pills visible, so the user can pick another
            // level.
            var items = _snapshot.GetOutlineItems(_selectedOutlineLevel);
            if (items.Count > 0)
            {
                LstProgressScopes.ItemsSource = items;
                LstProgressScopes.Visibility = Visibility.Visible;
                PnlEmptyOrErrorState.Visibility = Visibility.Collapsed;
                return;
            }
            LstProgressScopes.ItemsSource = null;
            LstProgressScopes.Visibility = Visibility.Collapsed;
            EmptyStateWeeklyProgress.Title = "No outline scopes available";
            EmptyStateWeeklyProgress.Subtitle = "Try selecting another outline level or publishing summary tasks.";
            BtnRetryWeeklyProgress.Visibility = Visibility.Collapsed;
            PnlEmptyOrErrorState.Visibility = Visibility.Visible;
            return;
        }

        // The Packages tab never shows level pills.
        PnlOutlineLevelPills.Visibility = Visibility.Collapsed;
        var packages = _snapshot.WorkPackages;
        if (packages.Count > 0)
        {
            LstProgressScopes.ItemsSource = packages;
            LstProgressScopes.Visibility = Visibility.Visible;
            PnlEmptyOrErrorState.Visibility = Visibility.Collapsed;
            return;
        }
        LstProgressScopes.ItemsSource = null;
        LstProgressScopes.Visibility = Visibility.Collapsed;
        EmptyStateWeeklyProgress.Title = "No standard trades detected";
        EmptyStateWeeklyProgress.Subtitle = "Switch to Outline or History to inspect this schedule's native WBS and weekly trend.";
        BtnRetryWeeklyProgress.Visibility = Visibility.Collapsed;
        PnlEmptyOrErrorState.Visibility = Visibility.Visible;
    }

    private void ApplySegmentedTabVisuals()
    {
        ApplySegmentState(BtnTabWorkPackages, _activeMode == WeeklyProgressViewMode.WorkPackages);
        ApplySegmentState(BtnTabOutlineLevels, _activeMode == WeeklyProgressViewMode.OutlineLevels);
        ApplySegmentState(BtnTabHistory, _activeMode == WeeklyProgressViewMode.History);
    }

    /// <summary>
    /// A null button is ignored, which lets this run safely before or without a given tab.
    /// </summary>
    private static void ApplySegmentState(Button? btn, bool active)
    {
        if (btn is null)
        {
            return;
        }
        if (active)
        {
            btn.SetResourceReference(Control.BackgroundProperty, "Evtarel.Glass.PillActiveBrush");
            btn.SetResourceReference(Control.BorderBrushProperty, "Evtarel.Glass.RimAccentBrush");
            btn.SetResourceReference(Control.ForegroundProperty, "Evtarel.Glass.PillActiveFg");
            btn.FontWeight = FontWeights.Bold;
        }
        else
        {
            // Clearing returns background and border to whatever the button's style or markup
            // supplies. Foreground is reset to secondary text so an earlier active colour cannot
            // stick.
            btn.ClearValue(Control.BackgroundProperty);
            btn.ClearValue(Control.BorderBrushProperty);
            btn.SetResourceReference(Control.ForegroundProperty, "Evtarel.Text.Secondary");
            btn.FontWeight = FontWeights.SemiBold;
        }
    }

    private void BtnCloseWeeklyProgress_Click(object sender, RoutedEventArgs e)
    {
        // Marking the event handled keeps the click from bubbling to outer handlers, the same
        // pattern every handler here follows.
        e.Handled = true;
        CloseRequested?.Invoke();
    }

    private void BtnRefreshProgress_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RefreshRequested?.Invoke();
    }

    private void BtnTabWorkPackages_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Clicking the already active tab does nothing, avoiding a needless re-render.
        if (_activeMode == WeeklyProgressViewMode.WorkPackages)
        {
            return;
        }
        _activeMode = WeeklyProgressViewMode.WorkPackages;
        RefreshBreakdownView();
    }

    private void BtnTabOutlineLevels_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_activeMode == WeeklyProgressViewMode.OutlineLevels)
        {
            return;
        }
        _activeMode = WeeklyProgressViewMode.OutlineLevels;
        // Entering Outline with no level chosen resolves one first, so the pills and items have a
        // valid selection.
        if (_snapshot is not null && _selectedOutlineLevel <= 0)
        {
            _selectedOutlineLevel = ResolveEffectiveOutlineLevel(_snapshot, 0);
        }
        RefreshBreakdownView();
    }

    private void BtnTabHistory_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_activeMode == WeeklyProgressViewMode.History)
        {
            return;
        }
        _activeMode = WeeklyProgressViewMode.History;
        RefreshBreakdownView();
    }

    private void BtnOutlineLevelPill_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The pill's Tag is bound to its level, so a non-integer Tag or a missing snapshot ignores
        // the click. Re-clicking the current level does not re-render.
        if (_snapshot is null || sender is not Button btn ||
            btn.Tag is not int level)
        {
            return;
        }
        if (_selectedOutlineLevel == level)
        {
            return;
        }
        _selectedOutlineLevel = level;
        RefreshBreakdownView();
    }

    /// <summary>
    /// Open the revision dropdown as a WPF <see cref="ContextMenu"/> anchored below the
    /// chip header. Each <see cref="MenuItem"/> shows the revision's summary label, with a
    /// check glyph on the active revision. Picking one fires <see cref="RevisionSelected"/>.
    /// </summary>
    private void BtnRevisionPicker_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Guards again even though the chip is made non-clickable with one revision, since the
        // handler could still be reached while the header state is being switched.
        if (_snapshot is null || _snapshot.Revisions.Count <= 1)
        {
            return;
        }

        // A new menu is built on every click from the current snapshot's revisions, so it always
        // reflects the latest list. It opens 4 pixels below the chip.
        var menu = new ContextMenu
        {
            PlacementTarget = BtnRevisionPicker,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 4,
            HasDropShadow = false
        };
        menu.UseLayoutRounding = true;
        menu.SnapsToDevicePixels = true;
        // Shared menu and item styles are applied only when the resources resolve. Otherwise the
        // default WPF look is used.
        if (TryFindResource("ChatContextMenuStyle") is Style menuStyle)
        {
            menu.Style = menuStyle;
        }
        TextOptions.SetTextFormattingMode(menu, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(menu, TextRenderingMode.ClearType);
        RenderOptions.SetClearTypeHint(menu, ClearTypeHint.Enabled);
        RenderOptions.SetBitmapScalingMode(menu, BitmapScalingMode.HighQuality);

        var menuItemStyle = TryFindResource("ChatMenuItemStyle") as Style;
        foreach (var revision in _snapshot.Revisions)
        {
            // The id is copied into a loop-local variable so each click lambda raises its own
            // revision's id.
            var targetRevId = revision.Id;
            var item = new MenuItem
            {
                Header = revision.SummaryLabel,
                FontWeight = revision.IsSelected ? FontWeights.Bold : FontWeights.Normal
            };
            if (menuItemStyle is not null)
            {
                item.Style = menuItemStyle;
            }
            // The check icon is drawn only for the selected revision and only when the geometry
            // resource exists. It is scaled from a 24-unit canvas down to 13 pixels.
            if (revision.IsSelected && TryFindResource("GeoCheck") is Geometry checkIcon)
            {
                var path = new Path
                {
                    Data = checkIcon,
                    StrokeThickness = 2.4
                };
                if (TryFindResource("VectorStrokeIcon") is Style iconStyle)
                {
                    path.Style = iconStyle;
                }
                path.SetResourceReference(Shape.StrokeProperty, "Evtarel.Accent.Blue");
                var canvas = new Canvas { Width = 24, Height = 24 };
                canvas.Children.Add(path);
                item.Icon = new Viewbox { Width = 13, Height = 13, Child = canvas };
            }
            // Picking a revision only raises the event. The displayed data changes only when the
            // host later calls SetSnapshot.
            item.Click += (_, _) => RevisionSelected?.Invoke(targetRevId);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private void HistoryItemCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The card's Tag is the bound history point. A blank date leaves the click unhandled and
        // raises nothing.
        if (sender is not FrameworkElement el
            || el.Tag is not WeeklyProgressHistoryPoint date
            || string.IsNullOrWhiteSpace(date.Date))
        {
            return;
        }
        e.Handled = true;
        HistoryDateSelected?.Invoke(date.Date!);
    }

    private void BtnBackToLatest_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ResetToLatestRequested?.Invoke();
    }

    /// <summary>
    /// S-Curve studio button / sparkline expand click — raises <see cref="ExpandSCurveRequested"/>
    /// when a snapshot is loaded.
    /// </summary>
    private void BtnOpenSCurveStudio_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Shared by the studio button and the sparkline expand button. It does nothing without a
        // snapshot.
        if (_snapshot is null)
        {
            return;
        }
        ExpandSCurveRequested?.Invoke();
    }

    private void ScopeItemCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The scope card's Tag is the bound scope item. The click is marked handled only when an
        // event is actually raised.
        if (_snapshot is null)
        {
            return;
        }
        if (sender is not FrameworkElement el ||
            el.Tag is not WeeklyProgressScopeItem scope)
        {
            return;
        }

        e.Handled = true;
        ScopeSCurveRequested?.Invoke(scope);
    }

    private void BtnHeroOverdueJump_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OpenTodayOverdueRequested?.Invoke();
    }

    private void BtnShareProgressToChat_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The busy check duplicates the button's disabled state, so a click already in flight
        // cannot start a second share.
        if (_snapshot is null || _isShareBusy)
        {
            return;
        }
        ShareToChatRequested?.Invoke(_snapshot, _activeMode, _selectedOutlineLevel);
    }

    private void BtnQuickExportPdf_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Each export button raises a fixed command name for the host to run. The handler
        // re-checks the export flag in addition to the button's visibility.
        if (_canExport)
        {
            ExportCommandRequested?.Invoke("pdfprogress");
        }
    }

    private void BtnQuickExportExcel_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_canExport)
        {
            ExportCommandRequested?.Invoke("excelscurve");
        }
    }

    private void DrawerCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Stop clicks inside the card from bubbling up to outer MouseDown handlers.
        e.Handled = true;
    }

    private void WeeklyProgressDrawerControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Detaches both lists and clears the chart on unload. They stay empty until SetSnapshot,
        // or a tab or level change, renders them again.
        LstProgressScopes.ItemsSource = null;
        LstProgressHistory.ItemsSource = null;
        MiniSCurveChart.Clear();
    }
}
