/*
 * Shows one weekly progress snapshot as an S-curve inside a modal card and keeps the selection
 * state that decides which scope is drawn. SetSnapshot stores the snapshot and clamps the tab,
 * outline level and scope key to what the snapshot offers. It then calls BindSelectedScope, which
 * every tab, level, pill, mode and range click also ends in. That method rebuilds the scope list,
 * the KPI row, the completion card, the chart and the legend from the private fields. Share, copy
 * and save render the active scope to PNG with the same mode, range and label settings, and every
 * outward action leaves through an event for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>
    /// Full-screen S-Curve Studio: Overall + WBS / outline-level scope pills, chart mode and range
    /// segments, an estimated-completion card, and share / copy / save / export actions.
    /// Backdrop click or the close buttons close the overlay.
    /// </summary>
    public partial class WeeklyProgressSCurveOverlayControl : UserControl
    {
        /// <summary>
        /// Current snapshot; null until SetSnapshot runs and again after ResetState, and every
        /// handler returns early while it is null.
        /// </summary>
        private WeeklyProgressSnapshot _snapshot;
        /// <summary>
        /// ResolveAvailableScopes reads the tab and the outline level, so both must be final before
        /// the scope list is built. The scope key is always compared case-insensitively, and
        /// "OVERALL" is the key the code treats as the whole-project scope when labelling.
        /// </summary>
        private SCurveStudioScopeTab _scopeTab = SCurveStudioScopeTab.WorkPackages;
        private int _selectedOutlineLevel = 0;
        private string _selectedScopeKey = "OVERALL";
        private SCurveChartMode _chartMode = SCurveChartMode.Cumulative;
        private SCurveChartRange _chartRange = SCurveChartRange.FullProject;
        /// <summary>
        /// Controls both the visibility of the export buttons and whether their click handlers
        /// raise ExportCommandRequested.
        /// </summary>
        private bool _canExport;
        /// <summary>
        /// Set from outside through SetShareBusy; it is read when deciding whether Share is enabled
        /// and whether a share click proceeds.
        /// </summary>
        private bool _isShareBusy;
        private bool _isExpanded = false;
        private bool _showDataLabels = false;

        /// <summary>
        /// Outward actions; what closing, sharing, exporting and toasting actually do is left to
        /// whoever subscribes.
        /// </summary>
        public event Action CloseRequested;
        public event Action<string> HistoryDateSelected;
        /// <summary>
        /// Arguments are the PNG bytes, the scope title and the chat message text built in
        /// BtnShareChartToChat_Click.
        /// </summary>
        public event Action<byte[], string, string> ShareChartImageRequested;
        public event Action<string> ExportCommandRequested;
        /// <summary>
        /// The flag is true for failure messages and false for confirmations.
        /// </summary>
        public event Action<string, bool> ToastRequested;

        /// <summary>
        /// Expose the current selection; SetSnapshot accepts matching preferred values, so a
        /// selection read here can be handed back on the next load.
        /// </summary>
        internal SCurveStudioScopeTab ActiveScopeTab => _scopeTab;
        internal int SelectedOutlineLevel => _selectedOutlineLevel;
        internal string SelectedScopeKey => _selectedScopeKey;
        internal bool IsExpanded => _isExpanded;
        internal bool ShowDataLabels => _showDataLabels;

        public WeeklyProgressSCurveOverlayControl()
        {
            InitializeComponent();
            // Week points clicked on the chart are forwarded as HistoryDateSelected; blank date
            // strings from the chart are dropped.
            StudioSCurveChart.WeekPointClicked += isoDate =>
            {
                if (!string.IsNullOrWhiteSpace(isoDate))
                    HistoryDateSelected?.Invoke(isoDate);
            };
            // Paints the toggles from the field defaults (default size, Cumulative, Full Project,
            // labels off) before any snapshot arrives.
            ApplyExpandState();
            ApplySegmentStates();
            ApplyDataLabelsToggleState();
        }

        /// <summary>
        /// Loads a snapshot and restores a selection. Each preferred argument is only a hint: it is
        /// used when the new snapshot can show it, otherwise the current or default selection
        /// stands. A null snapshot throws ArgumentNullException before any field changes.
        /// </summary>
        public void SetSnapshot(
            WeeklyProgressSnapshot snapshot,
            bool canExport = false,
            SCurveStudioScopeTab? preferredScopeTab = null,
            int preferredOutlineLevel = 0,
            string preferredScopeKey = null)
        {
            _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _canExport = canExport;

            // The outline-level list decides whether the Outline Levels tab exists at all; a
            // snapshot without SCurve data yields an empty list, which hides and disables the tab.
            var outlineOptions = snapshot.SCurve?.GetAvailableSCurveOutlineLevels()
                                 ?? Array.Empty<WeeklyProgressOutlineLevelOption>();
            bool hasOutlineLevels = outlineOptions.Count > 0;
            BtnStudioTabOutline.Visibility = hasOutlineLevels ? Visibility.Visible : Visibility.Collapsed;
            BtnStudioTabOutline.IsEnabled = hasOutlineLevels;

            if (preferredScopeTab.HasValue)
                _scopeTab = preferredScopeTab.Value;
            // Clamp: if we were on the OutlineLevels tab but the new snapshot has no
            // outline-level data, fall back to the primary Packages tab so we never land
            // in an empty data state when re-opening from history without outline data.
            if (_scopeTab is SCurveStudioScopeTab.OutlineLevels && !hasOutlineLevels)
                _scopeTab = SCurveStudioScopeTab.WorkPackages;

            // The level is resolved before the scope list because ResolveAvailableScopes reads it.
            // A preferredOutlineLevel of 0 or less passes the previous level as the request, so an
            // earlier choice survives a reload when the new snapshot still offers it.
            _selectedOutlineLevel = ResolveEffectiveOutlineLevel(outlineOptions, snapshot.DefaultOutlineLevel,
                preferredOutlineLevel > 0 ? preferredOutlineLevel : _selectedOutlineLevel);

            var availableScopes = ResolveAvailableScopes(snapshot);

            // The preferred key may be a scope key, WBS code, name or pill label, compared
            // case-insensitively after trimming. The first scope matching any of them wins, and
            // its Key is stored; with no match the old key is kept and checked below.
            if (!string.IsNullOrWhiteSpace(preferredScopeKey))
            {
                string want = preferredScopeKey.Trim();
                var match = availableScopes.FirstOrDefault(s =>
                    string.Equals(s.Key, want, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(s.Wbs)
                        && string.Equals(s.Wbs, want, StringComparison.OrdinalIgnoreCase))
                    || string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.PillLabel, want, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    _selectedScopeKey = match.Key;
            }

            // A key missing from the new list is replaced: with the overall scope on Work
            // Packages, with the first listed scope on Outline Levels, and with "OVERALL" if the
            // list had no entries.
            if (!availableScopes.Any(s => string.Equals(s.Key, _selectedScopeKey, StringComparison.OrdinalIgnoreCase)))
                _selectedScopeKey = _scopeTab == SCurveStudioScopeTab.WorkPackages
                    ? "OVERALL"
                    : availableScopes.FirstOrDefault()?.Key ?? "OVERALL";

            // Blank revision shows "REV 0"; without a display form the raw StatusDate is used, and
            // with neither the subtitle is the project title alone.
            TxtStudioRevisionBadge.Text = string.IsNullOrWhiteSpace(snapshot.Revision) ? "REV 0" : snapshot.Revision;
            string statusDateText = string.IsNullOrWhiteSpace(snapshot.StatusDateDisplay) ? snapshot.StatusDate : snapshot.StatusDateDisplay;
            TxtStudioSubtitle.Text = !string.IsNullOrWhiteSpace(statusDateText)
                ? snapshot.DisplayProjectTitle + " · Status Date " + statusDateText
                : snapshot.DisplayProjectTitle;
            BdrStudioHistoricalPill.Visibility = snapshot.IsHistoricalView ? Visibility.Visible : Visibility.Collapsed;

            // Without export rights the buttons are hidden and disabled, and the click handlers
            // also check _canExport before raising anything.
            var exportVisibility = _canExport ? Visibility.Visible : Visibility.Collapsed;
            BtnStudioExportPdf.Visibility = exportVisibility;
            BtnStudioExportExcel.Visibility = exportVisibility;
            BtnStudioExportPdf.IsEnabled = _canExport;
            BtnStudioExportExcel.IsEnabled = _canExport;

            BindSelectedScope();
        }

        /// <summary>
        /// Called by the host around a share. While busy, the button reads "Sharing..." and stays
        /// disabled. When busy is cleared, the button is enabled only if a snapshot is loaded and
        /// the active scope has at least two points; the property pattern is false for a null
        /// scope.
        /// </summary>
        public void SetShareBusy(bool busy)
        {
            _isShareBusy = busy;
            TxtShareChartBtn.Text = busy ? "Sharing..." : "Share Chart to Chat";
            BtnShareChartToChat.IsEnabled = !busy && _snapshot != null && GetActiveScope() is { Points.Count: >= 2 };
        }

        /// <summary>
        /// Returns the overlay to its empty state. Chart mode and range are not touched, so they
        /// carry over into the next SetSnapshot.
        /// </summary>
        public void ResetState()
        {
            _snapshot = null;
            _isShareBusy = false;
            _scopeTab = SCurveStudioScopeTab.WorkPackages;
            _selectedOutlineLevel = 0;
            _selectedScopeKey = "OVERALL";
            _isExpanded = false;
            _showDataLabels = false;
            ApplyExpandState();
            ApplyDataLabelsToggleState();

            // The chart's label flag is cleared here directly because BindSelectedScope, which
            // normally pushes it, returns at once without a snapshot.
            StudioSCurveChart.ShowDataLabels = false;
            StudioSCurveChart.Clear();
            PnlStudioOutlineLevels.ItemsSource = null;
            PnlStudioOutlineLevels.Visibility = Visibility.Collapsed;
            PnlStudioScopePills.ItemsSource = null;
            BtnStudioScopePicker.Visibility = Visibility.Collapsed;
            GridStudioScopeStrip.Visibility = Visibility.Collapsed;
            TxtShareChartBtn.Text = "Share Chart to Chat";
            BtnShareChartToChat.IsEnabled = false;
            ApplySegmentStates();
        }

        /// <summary>
        /// Picks the outline level to show: the requested level if offered, else the snapshot
        /// default if offered, else the first offered level. Example: offered levels 2, 3 and 4
        /// with default 3 and request 5 give 3; with request 0 and default 0 they give 2. With no
        /// levels offered, the default is returned without any check.
        /// </summary>
        private static int ResolveEffectiveOutlineLevel(
            IReadOnlyList<WeeklyProgressOutlineLevelOption> available,
            int defaultLevel,
            int requestedLevel)
        {
            if (available.Count == 0)
                return defaultLevel;

            if (requestedLevel > 0 && available.Any(l => l.Level == requestedLevel))
                return requestedLevel;

            if (defaultLevel > 0 && available.Any(l => l.Level == defaultLevel))
                return defaultLevel;

            return available[0].Level;
        }

        /// <summary>
        /// Builds the scope list for the current tab and level. On Outline Levels it returns that
        /// level's scopes with at least two points, if there are any. Otherwise, including when the
        /// chosen level has none, it returns the overall scope followed by the WBS scopes with at
        /// least two points. The list therefore always holds at least one entry, which
        /// BindSelectedScope relies on when it indexes scopes[0].
        /// </summary>
        private List<WeeklyProgressSCurveScope> ResolveAvailableScopes(WeeklyProgressSnapshot snapshot)
        {
            if (_scopeTab == SCurveStudioScopeTab.OutlineLevels && snapshot.SCurve != null)
            {
                var levelScopes = snapshot.SCurve.GetOutlineScopes(_selectedOutlineLevel)
                    .Where(s => s != null && s.Points.Count >= 2)
                    .ToList();

                if (levelScopes.Count > 0)
                    return levelScopes;
            }

            // The overall scope is added without a point-count check, so it is listed even when it
            // cannot be charted; BindSelectedScope then shows the empty state for it.
            var all = new List<WeeklyProgressSCurveScope>
            {
                snapshot.BuildOverallScopeView()
            };

            var wbsSource = snapshot.SCurve?.Scopes;
            if (wbsSource != null && wbsSource.Count > 0)
            {
                foreach (var scope in wbsSource)
                {
                    if (scope != null && scope.Points.Count >= 2)
                        all.Add(scope);
                }
            }

            return all;
        }

        /// <summary>
        /// Rebuilds the list on each call and returns the scope with the selected key, or the first
        /// scope when the key no longer matches; it returns null only when there is no snapshot.
        /// </summary>
        private WeeklyProgressSCurveScope GetActiveScope()
        {
            if (_snapshot == null)
                return null;

            var available = ResolveAvailableScopes(_snapshot);
            return available.FirstOrDefault(s => string.Equals(s.Key, _selectedScopeKey, StringComparison.OrdinalIgnoreCase))
                   ?? available.FirstOrDefault();
        }

        /// <summary>
        /// Redraws everything from the current fields. It also normalises _selectedOutlineLevel and
        /// _selectedScopeKey to values the snapshot offers, so a handler only needs to set the
        /// field it changed and then call this method.
        /// </summary>
        private void BindSelectedScope()
        {
            if (_snapshot == null)
                return;

            var outlineOptions = _snapshot.SCurve?.GetAvailableSCurveOutlineLevels()
                                 ?? Array.Empty<WeeklyProgressOutlineLevelOption>();

            // The level strip shows only on the Outline Levels tab. New option objects are built
            // with IsSelected set, because the level button template highlights on that flag; the
            // snapshot's own options are left as they are.
            if (_scopeTab == SCurveStudioScopeTab.OutlineLevels && outlineOptions.Count > 0)
            {
                _selectedOutlineLevel = ResolveEffectiveOutlineLevel(outlineOptions, _snapshot.DefaultOutlineLevel,
                    _selectedOutlineLevel);
                PnlStudioOutlineLevels.ItemsSource = outlineOptions
                    .Select(o => new WeeklyProgressOutlineLevelOption
                    {
                        Level = o.Level,
                        ScopeCount = o.ScopeCount,
                        IsSelected = o.Level == _selectedOutlineLevel
                    })
                    .ToList();
                PnlStudioOutlineLevels.Visibility = Visibility.Visible;
            }
            else
            {
                PnlStudioOutlineLevels.ItemsSource = null;
                PnlStudioOutlineLevels.Visibility = Visibility.Collapsed;
            }

            // An unknown key falls back to the first scope, and the key is rewritten so that
            // GetActiveScope, the pills and the share title all agree with what is drawn.
            var scopes = ResolveAvailableScopes(_snapshot);
            var active = scopes.FirstOrDefault(s => string.Equals(s.Key, _selectedScopeKey, StringComparison.OrdinalIgnoreCase))
                       ?? scopes[0];
            _selectedScopeKey = active.Key;

            // Pill text is "Overall" for the overall scope, the pill label on Outline Levels and
            // the scope name on Work Packages. The pill template binds Tag to Key, which
            // BtnStudioScopePill_Click reads back. Tooltip numbers use invariant culture, so 62.5
            // shows as "62.5" in every locale.
            PnlStudioScopePills.ItemsSource = scopes.Select(s => new SCurveScopeChipOption
            {
                Key = s.Key,
                Label = string.Equals(s.Key, "OVERALL", StringComparison.OrdinalIgnoreCase)
                    ? "Overall"
                    : _scopeTab == SCurveStudioScopeTab.OutlineLevels ? s.PillLabel : s.Name,
                TooltipText = $"{s.PillLabel} · P {s.PlannedPct.ToString("0.0", CultureInfo.InvariantCulture)}% · A {s.ActualPct.ToString("0.0", CultureInfo.InvariantCulture)}%",
                IsSelected = string.Equals(s.Key, active.Key, StringComparison.OrdinalIgnoreCase)
            }).ToList();
            // A single scope needs no strip. More than four scopes also get the picker button, so
            // six scopes show "All (6) ▾".
            GridStudioScopeStrip.Visibility = scopes.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            if (scopes.Count > 4)
            {
                TxtStudioScopePickerLabel.Text = $"All ({scopes.Count.ToString(CultureInfo.InvariantCulture)}) ▾";
                BtnStudioScopePicker.Visibility = Visibility.Visible;
            }
            else
            {
                BtnStudioScopePicker.Visibility = Visibility.Collapsed;
            }

            // Any scope other than Overall uses its pill label in upper case as the eyebrow.
            TxtStudioScopeEyebrow.Text = string.Equals(active.Key, "OVERALL",
                StringComparison.OrdinalIgnoreCase)
                ? "OVERALL PROGRESS"
                : active.PillLabel.ToUpperInvariant();

            TxtStudioPlannedFinish.Text = !string.IsNullOrWhiteSpace(active.PlannedFinishDisplay)
                ? "Plan Finish " + active.PlannedFinishDisplay
                : string.Empty;

            // The bar widths are the percentages as a 0 to 1 scale factor, clamped so that
            // out-of-range data cannot overflow or flip the bar: 62.5 gives 0.625, 130 gives 1 and
            // -4 gives 0.
            TxtStudioActualPct.Text = active.ActualPct.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            TxtStudioPlannedPct.Text = active.PlannedPct.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            ScaleStudioPlanned.ScaleX = Math.Clamp(active.PlannedPct / 100.0, 0.0, 1.0);
            ScaleStudioActual.ScaleX = Math.Clamp(active.ActualPct / 100.0, 0.0, 1.0);

            // Brushes are set as resource references rather than copied brushes, so they follow
            // theme changes. The actual bar and its legend dot turn red while the scope is in
            // delay.
            BdrStudioActualBar.SetResourceReference(Border.BackgroundProperty,
                active.IsDelay ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green");
            DotStudioLegendActual.SetResourceReference(Shape.FillProperty,
                active.IsDelay ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green");

            TxtStudioVariance.Text = FormatScopeVarianceHeadline(active);
            BdrStudioVariancePill.ToolTip = WeeklyProgressDelayTooltip.Build(
                active.IsDelay,
                active.AheadDelayDays,
                active.CalendarAheadDelayDays,
                active.DaysPastPlannedFinish,
                active.PlannedFinishDisplay);
            // Delay is tested before ahead, so a scope flagged as both is shown red; with neither
            // flag the pill is blue.
            if (active.IsDelay)
            {
                BdrStudioVariancePill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.RedBg");
                BdrStudioVariancePill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.RedSoft");
                TxtStudioVariance.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.RedFg");
            }
            else if (active.IsAhead)
            {
                BdrStudioVariancePill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
                BdrStudioVariancePill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.GreenSoft");
                TxtStudioVariance.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.GreenFg");
            }
            else
            {
                BdrStudioVariancePill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.BlueBg");
                BdrStudioVariancePill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.BlueSoft");
                TxtStudioVariance.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.BlueFg");
            }

            // The weekly gain appears only from 0.005 upward, so zero or negative increments hide
            // it; a PeriodWeeks below 1 is raised to 1 before formatting.
            if (active.WeeklyIncrementPct >= 0.005)
            {
                int periodWeeks = Math.Max(1, _snapshot.IncrementBasis.PeriodWeeks);
                TxtStudioWeeklyGain.Text = WeeklyIncrementBasis.FormatDelta(active.WeeklyIncrementPct, periodWeeks, "wk");
                TxtStudioWeeklyGain.Visibility = Visibility.Visible;
            }
            else
            {
                TxtStudioWeeklyGain.Visibility = Visibility.Collapsed;
            }

            BindEcdCard(active);

            // Mode, range and label flag are pushed on every bind, in both the chart and the empty
            // case, so the chart always holds the current toolbar state whichever handler led
            // here.
            bool hasSeries = active.Points.Count >= 2;
            StudioSCurveChart.ChartMode = _chartMode;
            StudioSCurveChart.ChartRange = _chartRange;
            StudioSCurveChart.ShowDataLabels = _showDataLabels;

            // Fewer than two points cannot form a curve. In that case the chart is cleared and
            // hidden behind the empty-state card, and the span text is blanked.
            if (hasSeries)
            {
                StudioSCurveChart.Visibility = Visibility.Visible;
                EmptyStateStudioChart.Visibility = Visibility.Collapsed;
                StudioSCurveChart.SetSeries(
                    active.Points,
                    active.StatusWeekIndex,
                    active.SacWeekIndex,
                    active.EstimatedCompletion,
                    active.IsDelay,
                    _snapshot.SelectedAsOfDate);

                var first = active.Points[0];
                var last = active.Points[active.Points.Count - 1];
                // The span label prefers the chart's own text and falls back to the first and last
                // point labels with their dates.
                TxtStudioSpanMeta.Text = !string.IsNullOrWhiteSpace(StudioSCurveChart.ActiveSpanText)
                    ? StudioSCurveChart.ActiveSpanText
                    : $"{first.DisplayLabel} ({first.DateDisplay}) → {last.DisplayLabel} ({last.DateDisplay})";
            }
            else
            {
                StudioSCurveChart.Clear();
                StudioSCurveChart.Visibility = Visibility.Collapsed;
                EmptyStateStudioChart.Visibility = Visibility.Visible;
                TxtStudioSpanMeta.Text = string.Empty;
            }

            // The completion legend entry needs a dated forecast and is hidden in Weekly mode. The
            // bars entry is hidden only in Cumulative mode, so Combo shows both.
            PnlStudioLegendEcd.Visibility = (active.EstimatedCompletion != null
                                             && active.EstimatedCompletion.HasDate
                                             && _chartMode != SCurveChartMode.WeeklyBars)
                ? Visibility.Visible
                : Visibility.Collapsed;

            TxtStudioLegendBars.Visibility = _chartMode == SCurveChartMode.Cumulative
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Share follows the same two-point rule as the chart and stays off while a share is
            // running.
            BtnShareChartToChat.IsEnabled = !_isShareBusy && hasSeries;

            // Toggle visuals are repainted last so they match the fields after the normalisation
            // above.
            ApplySegmentStates();
            ApplyDataLabelsToggleState();
        }

        /// <summary>
        /// Fills the completion card in one of three states: a dated forecast, a completed scope,
        /// or a placeholder explaining why there is no forecast. Each branch sets every element it
        /// shows. The later branches collapse the delta, risk and probability parts that an earlier
        /// scope may have left visible.
        /// </summary>
        private void BindEcdCard(WeeklyProgressSCurveScope scope)
        {
            var ecd = scope.EstimatedCompletion;

            if (ecd != null && ecd.HasDate)
            {
                TxtStudioEcdEyebrow.Text = ecd.IsProbabilistic ? "EST. COMPLETION (P50)" : "EST. COMPLETION";
                TxtStudioEcdDate.Text = ecd.DisplayDateText;
                // Colour keys follow the forecast: green when ahead, blue when on track, amber
                // otherwise. In the amber case the delta border uses the subtle border.
                string dateFgRef = ecd.IsAhead ? "Evtarel.Soft.GreenFg" : ecd.IsOnTrack ? "Evtarel.Soft.BlueFg" : "Evtarel.Soft.AmberFg";
                string deltaBgRef = ecd.IsAhead ? "Evtarel.Soft.GreenBg" : ecd.IsOnTrack ? "Evtarel.Soft.BlueBg" : "Evtarel.Soft.AmberBg";
                string deltaBorderRef = ecd.IsAhead ? "Evtarel.Border.GreenSoft" : ecd.IsOnTrack ? "Evtarel.Border.BlueSoft" : "Evtarel.Border.Subtle";
                TxtStudioEcdDate.SetResourceReference(TextBlock.ForegroundProperty, dateFgRef);

                TxtStudioEcdDelta.Text = ecd.DayDeltaPillText;
                TxtStudioEcdDelta.SetResourceReference(TextBlock.ForegroundProperty, dateFgRef);
                BdrStudioEcdDelta.SetResourceReference(Border.BackgroundProperty, deltaBgRef);
                BdrStudioEcdDelta.SetResourceReference(Border.BorderBrushProperty, deltaBorderRef);
                BdrStudioEcdDelta.Visibility = Visibility.Visible;

                TxtStudioEcdSpi.Text = ecd.SpiSummaryText;
                BdrStudioEcdCard.ToolTip = string.IsNullOrWhiteSpace(ecd.DetailedTooltip) ? null : ecd.DetailedTooltip;

                // The risk level is matched case-insensitively. "Low", "Moderate" and "Critical"
                // get green, blue and red. Any other non-blank level, such as "High", gets amber
                // while its badge still reads "High Risk".
                if (!string.IsNullOrWhiteSpace(ecd.RiskLevel))
                {
                    (string riskBg, string riskBorder, string riskFg) = ecd.RiskLevel.ToLowerInvariant() switch
                    {
                        "low" => ("Evtarel.Soft.GreenBg", "Evtarel.Border.GreenSoft", "Evtarel.Soft.GreenFg"),
                        "moderate" => ("Evtarel.Soft.BlueBg", "Evtarel.Border.BlueSoft", "Evtarel.Soft.BlueFg"),
                        "critical" => ("Evtarel.Soft.RedBg", "Evtarel.Border.RedSoft", "Evtarel.Soft.RedFg"),
                        _ => ("Evtarel.Soft.AmberBg", "Evtarel.Border.Subtle", "Evtarel.Soft.AmberFg")
                    };
                    TxtStudioRiskBadge.Text = ecd.RiskLevel + " Risk";
                    TxtStudioRiskBadge.SetResourceReference(TextBlock.ForegroundProperty, riskFg);
                    BdrStudioRiskBadge.SetResourceReference(Border.BackgroundProperty, riskBg);
                    BdrStudioRiskBadge.SetResourceReference(Border.BorderBrushProperty, riskBorder);
                    BdrStudioRiskBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    BdrStudioRiskBadge.Visibility = Visibility.Collapsed;
                }

                // Probability colours: 50 and above is green, 20 to 49 is amber and below 20 is
                // red, so 35 gives amber. The bar width takes ProbabilityRatio directly, while the
                // colour and the text use the integer.
                if (ecd.HasProbability)
                {
                    int probInt = ecd.ProbabilityPctInt;
                    ScaleStudioProb.ScaleX = ecd.ProbabilityRatio;
                    TxtStudioProbPct.Text = probInt.ToString(CultureInfo.InvariantCulture) + "%";
                    BdrStudioProbFill.SetResourceReference(Border.BackgroundProperty,
                        probInt >= 50 ? "Evtarel.Accent.Green" : probInt >= 20 ? "Evtarel.Accent.Amber" : "Evtarel.Accent.Red");
                    GridStudioProbRow.Visibility = Visibility.Visible;
                }
                else
                {
                    GridStudioProbRow.Visibility = Visibility.Collapsed;
                }

                // Without a confidence band the line shows the planned finish instead, and
                // collapses when that is blank too.
                if (ecd.HasConfidenceBand)
                {
                    TxtStudioEcdPercentiles.Text = ecd.ConfidenceRangeText;
                    TxtStudioEcdPercentiles.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtStudioEcdPercentiles.Text = !string.IsNullOrWhiteSpace(ecd.PlannedFinishDisplay)
                        ? "Planned Finish " + ecd.PlannedFinishDisplay
                        : string.Empty;
                    TxtStudioEcdPercentiles.Visibility = string.IsNullOrWhiteSpace(TxtStudioEcdPercentiles.Text)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }

                // Returning here keeps the fallback branches below from overwriting the forecast.
                return;
            }

            // With no dated forecast, the forecast-only parts are hidden first so nothing from a
            // previously shown scope stays visible.
            BdrStudioEcdDelta.Visibility = Visibility.Collapsed;
            BdrStudioRiskBadge.Visibility = Visibility.Collapsed;
            GridStudioProbRow.Visibility = Visibility.Collapsed;
            BdrStudioEcdCard.ToolTip = null;

            // 100% complete WBS/milestone scopes need an explicit "done" state
            // instead of the generic "need more data" hint.
            if (scope.IsCompleted)
            {
                TxtStudioEcdEyebrow.Text = "COMPLETION STATUS";
                TxtStudioEcdDate.Text = "100% Completed";
                TxtStudioEcdDate.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.GreenFg");
                TxtStudioEcdSpi.Text = string.Empty;
                TxtStudioEcdPercentiles.Text = !string.IsNullOrWhiteSpace(scope.PlannedFinishDisplay)
                    ? "Baseline Finish " + scope.PlannedFinishDisplay
                    : string.Empty;
                TxtStudioEcdPercentiles.Visibility = string.IsNullOrWhiteSpace(TxtStudioEcdPercentiles.Text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                return;
            }

            // Placeholder state. Without SCurve data on the snapshot and with three or more
            // points, the server-update hint shows. In every other case the three-weeks hint
            // shows, including whenever SCurve data exists.
            TxtStudioEcdEyebrow.Text = "EST. COMPLETION";
            TxtStudioEcdDate.Text = "—";
            TxtStudioEcdDate.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Secondary");
            TxtStudioEcdSpi.Text = "SPI(t): —";
            bool hasMonteCarlo = _snapshot?.SCurve != null;
            TxtStudioEcdPercentiles.Text = (!hasMonteCarlo && scope.Points.Count >= 3)
                ? "Requires latest server update for completion forecast"
                : "Requires at least 3 weeks of progress data";
            TxtStudioEcdPercentiles.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds the variance text used on the pill and in the share message. With neither flag,
        /// no day offset and a variance under 0.05 in size, the result is "✓ On Track". Otherwise
        /// the percentage gets a "+" only above 0.05, a non-zero day offset is appended with its
        /// sign, and the arrow word comes from the flags, with ahead checked first. Examples: ahead
        /// with 2.0 and 5 days gives "▲ +2.0% · +5d Ahead"; delay with -4.1 and -9 days gives "▼
        /// -4.1% · -9d Delay".
        /// </summary>
        private static string FormatScopeVarianceHeadline(WeeklyProgressSCurveScope scope)
        {
            if (!scope.IsDelay && !scope.IsAhead && scope.AheadDelayDays.GetValueOrDefault() == 0 && Math.Abs(scope.VariancePct) < 0.05)
                return "✓ On Track";

            string pctPart = scope.VariancePct > 0.05
                ? "+" + scope.VariancePct.ToString("0.0", CultureInfo.InvariantCulture) + "%"
                : scope.VariancePct.ToString("0.0", CultureInfo.InvariantCulture) + "%";

            string dayPart = string.Empty;
            if (scope.AheadDelayDays.HasValue && scope.AheadDelayDays.Value != 0)
            {
                dayPart = scope.AheadDelayDays.Value > 0
                    ? " · +" + scope.AheadDelayDays.Value.ToString(CultureInfo.InvariantCulture) + "d"
                    : " · " + scope.AheadDelayDays.Value.ToString(CultureInfo.InvariantCulture) + "d";
            }

            if (scope.IsAhead) return "▲ " + pctPart + dayPart + " Ahead";
            if (scope.IsDelay) return "▼ " + pctPart + dayPart + " Delay";
            return pctPart + dayPart;
        }

        /// <summary>
        /// Repaints all eight segment buttons from the tab, mode and range fields. Each group
        /// compares one field against distinct values, so exactly one button per group is active.
        /// </summary>
        private void ApplySegmentStates()
        {
            SetSeg(BtnStudioTabPackages, _scopeTab == SCurveStudioScopeTab.WorkPackages);
            SetSeg(BtnStudioTabOutline, _scopeTab == SCurveStudioScopeTab.OutlineLevels);
            SetSeg(BtnModeCumulative, _chartMode == SCurveChartMode.Cumulative);
            SetSeg(BtnModeCombo, _chartMode == SCurveChartMode.Combo);
            SetSeg(BtnModeWeekly, _chartMode == SCurveChartMode.WeeklyBars);
            SetSeg(BtnRangeFull, _chartRange == SCurveChartRange.FullProject);
            SetSeg(BtnRangeToStatus, _chartRange == SCurveChartRange.ToStatusDate);
            SetSeg(BtnRangeLast16, _chartRange == SCurveChartRange.Last16Weeks);
        }

        /// <summary>
        /// Switches the card between full-window and default size. The default branch sets the same
        /// MaxWidth and Margin that the XAML declares, so toggling back restores the starting
        /// layout. The icon changes only if its geometry resource is found; otherwise the previous
        /// icon stays.
        /// </summary>
        private void ApplyExpandState()
        {
            if (_isExpanded)
            {
                // Fullest possible window — remove max-width cap and basically remove margins entirely
                SCurveCard.MaxWidth = double.PositiveInfinity;
                SCurveCard.Margin = new Thickness(8); // tiny border buffer
                
                var geo = TryFindResource("GeoCollapseFull") as Geometry;
                if (geo != null) IconStudioExpand.Data = geo;
                BtnToggleStudioExpand.ToolTip = "Restore default S-Curve Studio size";
            }
            else
            {
                // Default bounds
                SCurveCard.MaxWidth = 1480;
                SCurveCard.Margin = new Thickness(22, 16, 22, 16);
                
                var geo = TryFindResource("GeoExpandFull") as Geometry;
                if (geo != null) IconStudioExpand.Data = geo;
                BtnToggleStudioExpand.ToolTip = "Expand S-Curve Studio to full window";
            }
        }

        /// <summary>
        /// Paints the labels switch: a blue track with the knob on the right when on; when off,
        /// ClearValue returns the button to its default look and the knob moves left.
        /// </summary>
        private void ApplyDataLabelsToggleState()
        {
            if (_showDataLabels)
            {
                BtnToggleDataLabels.SetResourceReference(Control.BackgroundProperty, "Evtarel.Soft.BlueBg");
                BtnToggleDataLabels.SetResourceReference(Control.BorderBrushProperty, "Evtarel.Border.BlueSoft");
                BtnToggleDataLabels.SetResourceReference(Control.ForegroundProperty, "Evtarel.Soft.BlueFg");
                BtnToggleDataLabels.FontWeight = FontWeights.Bold;
                BtnToggleDataLabels.ToolTip = "Data labels: ON — Click to hide percentage values (also included when sharing PNG)";
                BdrLabelsSwitchTrack.SetResourceReference(Border.BackgroundProperty, "Evtarel.Accent.Blue");
                DotLabelsSwitchKnob.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else
            {
                BtnToggleDataLabels.ClearValue(Control.BackgroundProperty);
                BtnToggleDataLabels.ClearValue(Control.BorderBrushProperty);
                BtnToggleDataLabels.SetResourceReference(Control.ForegroundProperty, "Evtarel.Text.Secondary");
                BtnToggleDataLabels.FontWeight = FontWeights.SemiBold;
                BtnToggleDataLabels.ToolTip = "Data labels: OFF — Click to show percentage values on chart points & bars";
                BdrLabelsSwitchTrack.SetResourceReference(Border.BackgroundProperty, "Evtarel.Border.Strong");
                DotLabelsSwitchKnob.HorizontalAlignment = HorizontalAlignment.Left;
            }
        }

        /// <summary>
        /// Marks a segment button active or inactive. The inactive state uses ClearValue, so the
        /// button falls back to its style or XAML value instead of a fixed brush. A null button is
        /// ignored.
        /// </summary>
        private static void SetSeg(Button btn, bool active)
        {
            if (btn == null)
                return;
            if (active)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "Evtarel.Glass.PillActiveBrush");
                btn.SetResourceReference(Control.BorderBrushProperty, "Evtarel.Glass.RimAccentBrush");
                btn.SetResourceReference(Control.ForegroundProperty, "Evtarel.Glass.PillActiveFg");
                btn.FontWeight = FontWeights.Bold;
            }
            else
            {
                btn.ClearValue(Control.BackgroundProperty);
                btn.ClearValue(Control.BorderBrushProperty);
                btn.SetResourceReference(Control.ForegroundProperty, "Evtarel.Text.Secondary");
                btn.FontWeight = FontWeights.SemiBold;
            }
        }

        /// <summary>
        /// The click is marked handled so it does not route further. Only the card size changes
        /// here, so no rebind is needed.
        /// </summary>
        private void BtnToggleStudioExpand_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _isExpanded = !_isExpanded;
            ApplyExpandState();
        }

        /// <summary>
        /// Switching back to Work Packages always selects the overall scope and scrolls the pill
        /// strip to its start, because the old key came from the other tab's list.
        /// </summary>
        private void BtnStudioTabPackages_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_snapshot == null || _scopeTab is SCurveStudioScopeTab.WorkPackages)
                return;

            _scopeTab = SCurveStudioScopeTab.WorkPackages;
            _selectedScopeKey = "OVERALL";
            ScrollStudioScopePills.ScrollToHorizontalOffset(0);
            BindSelectedScope();
        }

        /// <summary>
        /// Switching to Outline Levels resolves a level and then selects the first scope in that
        /// level's list. If the level has no chartable scopes, the list falls back to Overall plus
        /// WBS scopes, and Overall is selected.
        /// </summary>
        private void BtnStudioTabOutline_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_snapshot == null || _scopeTab is SCurveStudioScopeTab.OutlineLevels)
                return;

            var outlineOptions = _snapshot.SCurve?.GetAvailableSCurveOutlineLevels()
                                 ?? Array.Empty<WeeklyProgressOutlineLevelOption>();
            if (outlineOptions.Count == 0)
                return;   // no level data — tab is hidden, but guard against keyboard/automation

            _scopeTab = SCurveStudioScopeTab.OutlineLevels;
            _selectedOutlineLevel = ResolveEffectiveOutlineLevel(outlineOptions, _snapshot.DefaultOutlineLevel,
                _selectedOutlineLevel);
            var scopes = ResolveAvailableScopes(_snapshot);
            _selectedScopeKey = scopes.FirstOrDefault()?.Key ?? "OVERALL";
            ScrollStudioScopePills.ScrollToHorizontalOffset(0);
            BindSelectedScope();
        }

        /// <summary>
        /// Level buttons carry their level number in Tag through the template binding. A Tag that
        /// is not an int, or a click on the current level, does nothing; a new level selects the
        /// first scope of its list.
        /// </summary>
        private void BtnStudioOutlineLevel_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_snapshot is null || sender is not Button { Tag: int level })
                return;

            if (_selectedOutlineLevel == level)
                return;

            _selectedOutlineLevel = level;
            var scopes = ResolveAvailableScopes(_snapshot);
            _selectedScopeKey = scopes.FirstOrDefault()?.Key ?? "OVERALL";
            ScrollStudioScopePills.ScrollToHorizontalOffset(0);
            BindSelectedScope();
        }

        /// <summary>
        /// Turns the vertical wheel into horizontal scrolling of the pills. One standard notch,
        /// Delta 120, moves 72 units, wheel-down moves right, and the offset is clamped to the
        /// scrollable width. When the pills fit, the event is left unhandled so it keeps routing
        /// normally.
        /// </summary>
        private void ScrollStudioScopePills_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (ScrollStudioScopePills.ScrollableWidth > 0)
            {
                double targetOffset = Math.Clamp(
                    ScrollStudioScopePills.HorizontalOffset - (e.Delta * 0.6),
                    0,
                    ScrollStudioScopePills.ScrollableWidth);
                ScrollStudioScopePills.ScrollToHorizontalOffset(targetOffset);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds a new context menu on every click. It lists each available scope with its actual
        /// and planned percentages and shows the active one in bold, with a check icon when the
        /// GeoCheck resource exists. Styles and render options are applied only if their resources
        /// are found.
        /// </summary>
        private void BtnStudioScopePicker_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_snapshot == null)
                return;

            var availableScopes = ResolveAvailableScopes(_snapshot);
            if (availableScopes.Count == 0)
                return;

            var menu = new ContextMenu
            {
                PlacementTarget = BtnStudioScopePicker,
                Placement = PlacementMode.Bottom,
                VerticalOffset = 4,
                MaxHeight = 360,
                HasDropShadow = false,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            ScrollViewer.SetVerticalScrollBarVisibility(menu, ScrollBarVisibility.Auto);

            var contextStyle = TryFindResource("ChatContextMenuStyle") as Style;
            if (contextStyle != null)
                menu.Style = contextStyle;

            TextOptions.SetTextFormattingMode(menu, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(menu, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(menu, ClearTypeHint.Enabled);
            RenderOptions.SetBitmapScalingMode(menu, BitmapScalingMode.HighQuality);

            var captionStyle = TryFindResource("ChatMenuItemStyle") as Style;

            foreach (var s in availableScopes)
            {
                // The key is copied into a local on each iteration so that every menu item's click
                // handler selects its own scope.
                string targetKey = s.Key;
                bool isActive = string.Equals(targetKey, _selectedScopeKey, StringComparison.OrdinalIgnoreCase);
                string title = string.Equals(s.Key, "OVERALL",
                    StringComparison.OrdinalIgnoreCase)
                    ? "Overall Project"
                    : s.PillLabel;

                var caption = new MenuItem
                {
                    Header = $"{title}  ·  A {s.ActualPct.ToString("0.0", CultureInfo.InvariantCulture)}% / P {s.PlannedPct.ToString("0.0", CultureInfo.InvariantCulture)}%",
                    FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal
                };
                if (captionStyle != null)
                    caption.Style = captionStyle;
                if (isActive)
                {
                    var checkData = TryFindResource("GeoCheck") as Geometry;
                    if (checkData != null)
                    {
                        var check = new System.Windows.Shapes.Path
                        {
                            Data = checkData,
                            StrokeThickness = 2.4
                        };
                        var verStroke = TryFindResource("VectorStrokeIcon") as Style;
                        if (verStroke != null)
                            check.Style = verStroke;
                        check.SetResourceReference(Shape.StrokeProperty, "Evtarel.Accent.Blue");
                        var checkCanvas = new Canvas { Width = 24, Height = 24 };
                        checkCanvas.Children.Add(check);
                        caption.Icon = new Viewbox { Width = 13, Height = 13, Child = checkCanvas };
                    }
                }
                // Picking the scope that is already selected does nothing; any other pick rebinds.
                caption.Click += (_, _) =>
                {
                    if (!string.Equals(_selectedScopeKey, targetKey, StringComparison.OrdinalIgnoreCase))
                    {
                        _selectedScopeKey = targetKey;
                        BindSelectedScope();
                    }
                };
                menu.Items.Add(caption);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Pill buttons carry their scope key in Tag; blank keys and the current scope are ignored.
        /// </summary>
        private void BtnStudioScopePill_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_snapshot == null || sender is not Button { Tag: string scopeKey } || string.IsNullOrWhiteSpace(scopeKey))
                return;

            if (string.Equals(_selectedScopeKey, scopeKey, StringComparison.OrdinalIgnoreCase))
                return;

            _selectedScopeKey = scopeKey;
            BindSelectedScope();
        }

        /// <summary>
        /// Mode and range buttons rebind only when the value actually changes, and the chart
        /// receives the new value inside BindSelectedScope.
        /// </summary>
        private void BtnModeCumulative_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_chartMode is SCurveChartMode.Cumulative)
                return;
            _chartMode = SCurveChartMode.Cumulative;
            BindSelectedScope();
        }

        private void BtnModeCombo_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_chartMode == SCurveChartMode.Combo)
                return;
            _chartMode = SCurveChartMode.Combo;
            BindSelectedScope();
        }

        private void BtnModeWeekly_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_chartMode == SCurveChartMode.WeeklyBars)
                return;
            _chartMode = SCurveChartMode.WeeklyBars;
            BindSelectedScope();
        }

        private void BtnRangeFull_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_chartRange is SCurveChartRange.FullProject)
                return;
            _chartRange = SCurveChartRange.FullProject;
            BindSelectedScope();
        }

        private void BtnRangeToStatus_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_chartRange == SCurveChartRange.ToStatusDate)
                return;
            _chartRange = SCurveChartRange.ToStatusDate;
            BindSelectedScope();
        }

        private void BtnRangeLast16_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_chartRange == SCurveChartRange.Last16Weeks)
                return;
            _chartRange = SCurveChartRange.Last16Weeks;
            BindSelectedScope();
        }

        /// <summary>
        /// Labels affect only the chart and the toggle look, so the chart flag is set directly
        /// without a full rebind. Later PNG renders also pick up the new value.
        /// </summary>
        private void BtnToggleDataLabels_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _showDataLabels = !_showDataLabels;
            StudioSCurveChart.ShowDataLabels = _showDataLabels;
            ApplyDataLabelsToggleState();
        }

        /// <summary>
        /// Renders the active scope as a PNG with the current mode, range and labels. It then
        /// raises ShareChartImageRequested with the picture, the scope title and a chat message.
        /// Nothing happens without a snapshot, while a share is running, or with fewer than two
        /// points.
        /// </summary>
        private void BtnShareChartToChat_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_snapshot == null || _isShareBusy)
                return;

            var scope = GetActiveScope();
            if (scope == null || scope.Points.Count < 2)
                return;

            byte[] chartPng = WeeklyProgressSCurveChartControl.RenderExecutiveCardToPngBytes(
                _snapshot,
                scope,
                _chartMode,
                _chartRange,
                _showDataLabels);

            string statusDateText = string.IsNullOrWhiteSpace(_snapshot.StatusDateDisplay)
                ? _snapshot.StatusDate
                : _snapshot.StatusDateDisplay;
            // The scope title follows the pill rules: "Overall", the pill label on Outline Levels,
            // or the name on Work Packages.
            string scopeTitle = string.Equals(scope.Key, "OVERALL",
                StringComparison.OrdinalIgnoreCase)
                ? "Overall"
                : _scopeTab == SCurveStudioScopeTab.OutlineLevels ? scope.PillLabel : scope.Name;

            // string.Create with InvariantCulture makes the interpolated 0.0 formats use a dot
            // decimal in every locale.
            string shareText = string.Create(CultureInfo.InvariantCulture,
                               $"📈 **S-Curve ({scopeTitle}) — {_snapshot.DisplayProjectTitle}** ({_snapshot.Revision} · {statusDateText})\n" +
                               $"Actual **{scope.ActualPct:0.0}%** | Planned **{scope.PlannedPct:0.0}%** ({FormatScopeVarianceHeadline(scope)})");
            var ecd = scope.EstimatedCompletion;
            // The forecast line is appended only for a dated forecast.
            if (ecd != null && ecd.HasDate)
            {
                shareText += $"\n🎯 Est. Completion: **{ecd.DisplayDateText}** ({ecd.DayDeltaPillText}) · {ecd.CompactSpiText}";
            }

            ShareChartImageRequested?.Invoke(chartPng, scopeTitle, shareText);
        }

        /// <summary>
        /// Shared by copy and save. It returns null silently without a snapshot, and with an error
        /// toast when the active scope has fewer than two points. Otherwise it returns the PNG
        /// bytes and the same scope title the share path uses.
        /// </summary>
        private (byte[] Png, string ScopeTitle)? RenderActiveScopePng()
        {
            if (_snapshot == null)
                return null;
            var scope = GetActiveScope();
            if (scope == null || scope.Points.Count < 2)
            {
                ToastRequested?.Invoke("At least 2 weekly points are required to export this S-Curve.", true);
                return null;
            }
            byte[] png = WeeklyProgressSCurveChartControl.RenderExecutiveCardToPngBytes(
                _snapshot,
                scope,
                _chartMode,
                _chartRange,
                _showDataLabels);
            string scopeTitle = string.Equals(scope.Key, "OVERALL",
                StringComparison.OrdinalIgnoreCase)
                ? "Overall"
                : _scopeTab == SCurveStudioScopeTab.OutlineLevels ? scope.PillLabel : scope.Name;
            return (png, scopeTitle);
        }

        private void BtnCopyChartImage_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var png = RenderActiveScopePng();
            if (png == null)
                return;

            try
            {
                // OnLoad makes the bitmap read the whole stream during EndInit, so the stream can
                // be disposed when the using block ends. Freezing makes the image immutable before
                // it is handed to the clipboard.
                using (var mem = new MemoryStream(png.Value.Png))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = mem;
                    bmp.EndInit();
                    if (bmp.CanFreeze)
                        bmp.Freeze();
                    System.Windows.Clipboard.SetImage(bmp);
                    ToastRequested?.Invoke("Copied " + png.Value.ScopeTitle + " S-Curve chart to clipboard", false);
                }
            }
            catch (Exception ex)
            {
                // Clipboard and decode failures surface as an error toast instead of escaping the
                // click handler.
                ToastRequested?.Invoke("Could not copy chart image: " + ex.Message, true);
            }
        }

        private void BtnSaveChartImage_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var png = RenderActiveScopePng();
            if (png == null || _snapshot == null)
                return;

            // Builds the file-name parts. Each run of characters other than letters, digits,
            // underscore and dash becomes one underscore, and edge underscores are trimmed, so
            // "Tower A / Phase 2" becomes "Tower_A_Phase_2". A title made only of symbols trims to
            // empty and falls back to Project or Overall.
            string safeProj = Regex.Replace(_snapshot.DisplayProjectTitle ?? "Project", "[^A-Za-z0-9_-]+", "_").Trim('_');
            string safeScope = Regex.Replace(png.Value.ScopeTitle ?? "Overall", "[^A-Za-z0-9_-]+", "_").Trim('_');
            // The stamp is StatusDate with its dashes removed, so a yyyy-MM-dd value becomes
            // yyyyMMdd. A blank status date uses today's date in the same form.
            string statusStamp = string.IsNullOrWhiteSpace(_snapshot.StatusDate)
                ? DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : _snapshot.StatusDate.Replace("-", string.Empty, StringComparison.Ordinal);
            var dlg = new SaveFileDialog
            {
                Title = "Save S-Curve Chart PNG",
                Filter = "PNG Image (*.png)|*.png",
                DefaultExt = ".png",
                FileName = $"{statusStamp}-{(string.IsNullOrEmpty(safeProj) ? "Project" : safeProj)}-SCurve-{(string.IsNullOrEmpty(safeScope) ? "Overall" : safeScope)}.png"
            };
            // Cancelling, or returning an empty file name, ends the handler without writing.
            if (dlg.ShowDialog() != true
                || string.IsNullOrWhiteSpace(dlg.FileName))
                return;

            try
            {
                // Write failures, such as a locked or read-only target, become an error toast.
                File.WriteAllBytes(dlg.FileName, png.Value.Png);
                ToastRequested?.Invoke("Saved " + System.IO.Path.GetFileName(dlg.FileName), false);
            }
            catch (Exception ex)
            {
                ToastRequested?.Invoke("Could not save chart image: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Export is handed to the host by command name. The _canExport check repeats the
        /// visibility rule for any click that arrives while exports are not allowed.
        /// </summary>
        private void BtnStudioExportPdf_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_canExport)
                ExportCommandRequested?.Invoke("pdfprogress");
        }

        private void BtnStudioExportExcel_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_canExport)
                ExportCommandRequested?.Invoke("excelscurve");
        }

        private void BtnCloseStudio_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Closes only when the press lands on the backdrop Border itself. Presses inside the card
        /// stop at Card_MouseDown, and presses on child elements carry a different OriginalSource.
        /// </summary>
        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ReferenceEquals(e.OriginalSource, SCurveOverlay))
            {
                e.Handled = true;
                CloseRequested?.Invoke();
            }
        }

        /// <summary>
        /// Marks every mouse press inside the card handled so it never bubbles up to the backdrop
        /// handler.
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
