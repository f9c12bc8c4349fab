/*
 * Shows one selected date's evaluated task cards in a filtered, searchable list and a calendar
 * header, and raises events for every action instead of saving anything itself. The host pushes
 * data in through SetProjects, SetDateState, ApplyEvaluatedTasks, SetDailyPlanState and
 * SetExportBusy. Each of those updates shared fields (_lastEval, _allEvaluatedItems, _dailyPlan,
 * _reportPhase, _isExportBusy), then calls the Update* methods that restate counts, the plan
 * summary, the share label and which buttons are enabled. As the list scrolls, the calendar header
 * slides up and fades while the filter tabs stay pinned. A resource spacer pushes the first card
 * below this overlay, and a compact date chip can bring the header back as a temporary peek over a
 * scrim. Card editors keep their drafts on the card items, and Cancel or Escape copies the saved
 * values back into them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class TodayTasksDrawerControl : UserControl
    {
        /// <summary>
        /// Bound as the list's ItemsSource in the constructor and refilled only by
        /// ApplyFilterAndSearch, so it always holds the filtered subset of _allEvaluatedItems.
        /// </summary>
        private readonly RangeObservableCollection<TodayTaskCardItem> _visibleItems = new();
        /// <summary>
        /// Every card from the last evaluation, taken from _lastEval.Items; phase changes, editor
        /// dismissal, quick-plan menus, PPC hit counts and undo all look here, so cards hidden by
        /// the filter or search are included.
        /// </summary>
        private List<TodayTaskCardItem> _allEvaluatedItems = new();
        /// <summary>
        /// Starts as a result with an empty list and zero counts, so count and PlannedCount reads
        /// work before the first ApplyEvaluatedTasks call.
        /// </summary>
        private TodayTasksEvaluationResult _lastEval = new(new List<TodayTaskCardItem>(), 0, 0, 0, 0, 0, 0);
        /// <summary>
        /// Passed to the week-strip and month-grid builders on every calendar rebuild; never null,
        /// an empty array stands in for no tasks.
        /// </summary>
        private IReadOnlyList<ScheduleTaskOption> _rawProjectTasks = Array.Empty<ScheduleTaskOption>();
        /// <summary>
        /// Null until SetDailyPlanState is called; every read goes through ?. so a missing plan
        /// reads as no carry-over, no trend and an empty briefing.
        /// </summary>
        private DailyWorkPlanSnapshot _dailyPlan;
        private DateTime _selectedDate = DateTime.Today;
        /// <summary>
        /// First day of the month shown in the expanded month grid; paging months moves only this,
        /// so it can differ from _selectedDate's month.
        /// </summary>
        private DateTime _displayMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        private TodayTaskFilterKind _activeFilter = TodayTaskFilterKind.All;
        /// <summary>
        /// Picks the phase from the local clock at construction: 12:59 gives Morning and 13:00
        /// gives Evening. SetDailyPlanState and the phase buttons overwrite it later.
        /// </summary>
        private DailyPlanReportPhase _reportPhase = DateTime.Now.Hour < 13 ? DailyPlanReportPhase.Morning : DailyPlanReportPhase.Evening;
        private bool _isMonthExpanded = false;
        /// <summary>
        /// True only while SetProjects refills the combo, so the resulting SelectionChanged does
        /// not raise ProjectChanged or reset the scroll.
        /// </summary>
        private bool _suppressProjectSelectionEvent;
        /// <summary>
        /// Set through SetExportBusy; while true, share, export, carry-over, quick-plan and
        /// briefing save do nothing, and the share label is not rewritten.
        /// </summary>
        private bool _isExportBusy;

        /// <summary>
        /// The ScrollViewer inside the list's template, found lazily and cached; Unloaded clears it
        /// so it is looked up again after a reload.
        /// </summary>
        private ScrollViewer _listScrollViewer;
        /// <summary>
        /// Fallback header heights used until SizeChanged measures real ones; they feed the spacer
        /// sum (8 + 212 + 34 + 8 = 262 with these defaults).
        /// </summary>
        private double _collapsibleHeight = 212.0;
        private double _stickyTabsHeight = 34.0;
        /// <summary>
        /// Starts equal to the XAML spacer resource top value (256), so SyncHeaderTopSpacer writes
        /// the resource only once a computed value differs from it by a pixel or more.
        /// </summary>
        private double _lastAppliedTopSpacer = 256.0;
        private double _currentScrollOffset;
        private bool _isCalendarPeekOpen;
        /// <summary>
        /// Scroll offset captured when the calendar peek opened; ScrollChanged compares against it
        /// to decide whether a small scroll may leave the peek open.
        /// </summary>
        private double _peekOpenedAtScrollOffset;

        /// <summary>
        /// Host-supplied empty-state text; a non-blank reason outranks the search, planned and
        /// all-clear messages in ApplyFilterAndSearch.
        /// </summary>
        private string _emptyBaseReason = string.Empty;
        private string _emptyBaseTitle = string.Empty;

        /// <summary>
        /// Undo state for the single most recent completion. _undoTaskId is null whenever the
        /// banner is hidden, which turns a later Undo click into a no-op.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _undoHideTimer;
        private string _undoTaskId;
        private int _undoPreviousPct;
        private string _undoPreviousNote;

        /// <summary>
        /// One shared ease-out curve for every peek slide and fade animation in every instance.
        /// </summary>
        private static readonly CubicEase PeekCubicEaseOut = CreateFrozenPeekEase();

        /// <summary>
        /// Frozen so the static instance is read-only and can be shared across animations without
        /// per-use copies.
        /// </summary>
        private static CubicEase CreateFrozenPeekEase()
        {
            var e = new CubicEase { EasingMode = EasingMode.EaseOut };
            if (e.CanFreeze)
            {
                e.Freeze();
            }

            return e;
        }

        /// <summary>
        /// Paints filter-tab, phase and calendar visuals before any data arrives; with no project
        /// selected, UpdateExportDockState leaves share and export disabled.
        /// </summary>
        public TodayTasksDrawerControl()
        {
            InitializeComponent();
            LstTodayTasks.ItemsSource = _visibleItems;
            UpdateFilterButtonVisuals();
            UpdatePhaseToggleVisuals();
            UpdateCalendarHeaderAndGrid();
            UpdateExportDockState();
        }

        /// <summary>
        /// True only while the project combo's drop-down list is open; a null combo also gives
        /// false.
        /// </summary>
        public bool IsAnyComboDropDownOpen => CmbTodayProject?.IsDropDownOpen == true;

        public DateTime SelectedDate => _selectedDate;

        public bool PostSummaryToChat => ChkPostSummaryToChat?.IsChecked == true;

        public DailyPlanReportPhase ActiveReportPhase => _reportPhase;

        public TodayTaskFilterKind ActiveFilter => _activeFilter;

        public bool IsCalendarPeekOpen => _isCalendarPeekOpen;

        /// <summary>
        /// Returns whether anything closed; an open peek is closed with animation, and a closed one
        /// leaves the header untouched.
        /// </summary>
        public bool DismissTransientPeekIfOpen()
        {
            if (!_isCalendarPeekOpen)
            {
                return false;
            }

            SetCalendarPeekOpen(false, animate: true);
            return true;
        }

        /// <summary>
        /// Both getters return new lists, so a later ReplaceRange or evaluation does not change
        /// what a caller already holds.
        /// </summary>
        public IReadOnlyList<TodayTaskCardItem> GetVisibleItems() => _visibleItems.ToList();

        public IReadOnlyList<TodayTaskCardItem> GetAllEvaluatedItems() => _allEvaluatedItems.ToList();

        /// <summary>
        /// Raised with ?. so an action with no subscriber does nothing; the drawer itself persists
        /// no state for any of these.
        /// </summary>
        public event Action CloseRequested;
        public event Action RefreshRequested;
        public event Action<DiscussProjectItem> ProjectChanged;
        public event Action<DateTime> DateChanged;
        
        public event Action<DiscussProjectItem> OpenWeeklySheetRequested;
        public event Action<DiscussProjectItem> OpenWeeklyBrowserSheetRequested;
        public event Action<TodayTaskCardItem> OpenTaskThreadRequested;
        public event Action<TodayTaskCardItem, DateTime> OpenFullFieldProgressRequested;
        public event Action<TodayTaskCardItem> FocusTaskInMsProjectRequested;
        /// <summary>
        /// Arguments are card, percent (clamped 0–100 by callers), note (null when blank), the
        /// selected date and the post-to-chat flag.
        /// </summary>
        public event Action<TodayTaskCardItem, int, string, DateTime, bool> QuickProgressSubmitRequested;
        public event Action<TodayTaskCardItem> QuickApproveRequested;
        public event Action<TodayTaskCardItem> ToggleTaskPlanRequested;
        /// <summary>
        /// Arguments are card, target percent, morning note, evening note and variance reason, in
        /// the order SubmitPlanEditor passes them.
        /// </summary>
        public event Action<TodayTaskCardItem, int, string, string, string> SaveTaskPlanDetailsRequested;
        /// <summary>
        /// Carries the card list chosen from the quick-plan menu and a label naming which menu
        /// entry produced it.
        /// </summary>
        public event Action<IReadOnlyList<TodayTaskCardItem>, string> BatchPlanTasksRequested;
        public event Action<string> SaveBriefingNotesRequested;
        public event Action CarryOverYesterdayRequested;
        public event Action<DailyPlanReportPhase> ReportPhaseChanged;
        public event Action<DailyPlanReportPhase> ShareDailyPlanToChatRequested;
        /// <summary>
        /// The format string is "pdf" or "excel", matching the activeFormat values SetExportBusy
        /// recognises.
        /// </summary>
        public event Action<string, DailyPlanReportPhase> ExportDailyPlanRequested;

        public void SetLoading(bool isLoading)
        {
            PrgTodayLoading.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps only non-null items that are not non-project scope and have a non-blank
        /// ScheduleFile, then selects the match for the given file. A blank file or no match clears
        /// the selection. The try/finally releases the suppression flag even if binding throws, so
        /// later user picks still raise ProjectChanged.
        /// </summary>
        public void SetProjects(IReadOnlyList<DiscussProjectItem> projects, string selectedScheduleFile)
        {
            _suppressProjectSelectionEvent = true;
            try
            {
                var filtered = (projects ?? Array.Empty<DiscussProjectItem>())
                    .Where(p => p != null && !p.IsNonProjectScope && !string.IsNullOrWhiteSpace(p.ScheduleFile))
                    .ToList();
                CmbTodayProject.ItemsSource = filtered;

                DiscussProjectItem sel = null;
                if (!string.IsNullOrWhiteSpace(selectedScheduleFile))
                {
                    // Comparison trims the argument and ignores case, so " Tower A " selects an
                    // item whose ScheduleFile is "tower a".
                    sel = filtered.FirstOrDefault(p => string.Equals(p.ScheduleFile, selectedScheduleFile.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                // SelectionChanged fires here but returns early because of the flag; the explicit
                // visual-state call below keeps buttons right even when the selection did not
                // change.
                CmbTodayProject.SelectedItem = sel;
                UpdateProjectSelectionVisualState(sel != null);
            }
            finally
            {
                _suppressProjectSelectionEvent = false;
            }
        }

        /// <summary>
        /// Weekly sheet and refresh need a project; the export dock is re-checked because it also
        /// requires one.
        /// </summary>
        private void UpdateProjectSelectionVisualState(bool hasProject)
        {
            if (BtnOpenWeeklySheet != null)
            {
                BtnOpenWeeklySheet.IsEnabled = hasProject;
            }
            if (BtnTodayRefresh != null)
            {
                BtnTodayRefresh.IsEnabled = hasProject;
            }
            UpdateExportDockState();
        }

        /// <summary>
        /// Busy labels are "Generating PDF..." for "pdf", "Generating Excel..." for "excel", and
        /// "Sharing..." for anything else, including null. The field is set before
        /// UpdatePhaseToggleVisuals runs, because that method rewrites the label only when not
        /// busy; reversing the order would leave the busy text in place.
        /// </summary>
        public void SetExportBusy(bool isBusy, string activeFormat = null)
        {
            _isExportBusy = isBusy;
            if (TxtTodayShareBtn != null)
            {
                if (isBusy)
                {
                    TxtTodayShareBtn.Text = activeFormat == "pdf" ? "Generating PDF..."
                        : activeFormat == "excel" ? "Generating Excel..."
                        : "Sharing...";
                }
                else
                {
                    UpdatePhaseToggleVisuals(); // Restore natural Share/Export state
                }
            }

            UpdateDailyPlanSummaryStrip();
            UpdateExportDockState();
        }

        /// <summary>
        /// Collapses the briefing editor and any expanded card editors, discarding their drafts.
        /// Returns true when anything was collapsed.
        /// </summary>
        public bool TryDismissExpandedInlineEditor()
        {
            var any = false;
            if (PnlDailyBriefingEditor != null && PnlDailyBriefingEditor.Visibility == Visibility.Visible)
            {
                PnlDailyBriefingEditor.Visibility = Visibility.Collapsed;
                UpdateDailyPlanSummaryStrip();
                any = true;
            }
            foreach (var card in _allEvaluatedItems)
            {
                // Null entries are skipped so one bad card cannot stop the remaining editors from
                // collapsing.
                if (card == null)
                {
                    continue;
                }
                if (card.IsEditorExpanded)
                {
                    // The progress draft goes back to the saved percent and the draft note is
                    // emptied, matching the Cancel and Escape paths of the progress editor.
                    card.DraftPercent = card.ActualPct;
                    card.DraftNote = string.Empty;
                    card.IsEditorExpanded = false;
                    any = true;
                }
                if (card.IsPlanEditorExpanded)
                {
                    card.DraftPlanTargetPct = card.PlanTargetPct;
                    card.DraftPlanNote = card.PlanNote;
                    card.DraftPlanEveningNote = card.PlanEveningNote;
                    card.DraftPlanVarianceReason = card.PlanVarianceReason;
                    card.IsPlanEditorExpanded = false;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Same effect as clicking a filter tab, but callable by the host with an enum value
        /// instead of a button Tag.
        /// </summary>
        public void ApplyActiveFilter(TodayTaskFilterKind filter)
        {
            _activeFilter = filter;
            ApplyFilterAndSearch();
            ResetHeaderScrollToTop();
        }

        /// <summary>
        /// Unlike the search toggle, this only opens and focuses; it never hides the panel or
        /// clears existing text.
        /// </summary>
        public void OpenInlineSearchFocus()
        {
            if (PnlTodaySearch == null || TxtTodaySearch == null)
            {
                return;
            }

            if (PnlTodaySearch.Visibility != Visibility.Visible)
            {
                PnlTodaySearch.Visibility = Visibility.Visible;
                PathTodaySearchIcon?.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Accent.Blue");
            }

            TxtTodaySearch.Focus();
        }

        /// <summary>
        /// A blank task id does nothing. Showing a new banner replaces any earlier undo target, so
        /// only the latest completion can be undone.
        /// </summary>
        public void ShowUndoCompletionBanner(string taskId, string taskName, int previousPct, string previousNote = null)
        {
            if (string.IsNullOrWhiteSpace(taskId) || BdrTodayUndoBanner == null || TxtTodayUndoMessage == null)
            {
                return;
            }

            _undoTaskId = taskId.Trim();
            // Restored percent is kept below completion: 100 is stored as 99 and -5 as 0.
            _undoPreviousPct = Math.Clamp(previousPct, 0, 99);
            _undoPreviousNote = previousNote;

            TxtTodayUndoMessage.Text = $"Marked \"{taskName.Trim()}\" 100%";
            BdrTodayUndoBanner.Visibility = Visibility.Visible;

            // The timer is created on first use and reused; its Tick hides the banner after 6
            // seconds.
            if (_undoHideTimer == null)
            {
                _undoHideTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(6)
                };
                _undoHideTimer.Tick += (_, _) =>
                {
                    HideUndoCompletionBanner();
                };
            }

            // Stop then Start restarts the countdown, so a second completion gets a full 6 seconds
            // rather than what was left of the first.
            _undoHideTimer.Stop();
            _undoHideTimer.Start();
        }

        /// <summary>
        /// Clearing _undoTaskId here is what makes a late Undo click do nothing.
        /// </summary>
        public void HideUndoCompletionBanner()
        {
            _undoHideTimer?.Stop();
            _undoTaskId = null;
            if (BdrTodayUndoBanner != null)
            {
                BdrTodayUndoBanner.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Applies the host's plan and phase, copying the phase onto every card, including ones
        /// hidden by the filter. An open briefing editor is collapsed, which drops unsaved text
        /// because OpenBriefingNoteEditor reloads the saved notes.
        /// </summary>
        public void SetDailyPlanState(DailyWorkPlanSnapshot plan, DailyPlanReportPhase phase)
        {
            _dailyPlan = plan;
            _reportPhase = phase;
            foreach (var card in _allEvaluatedItems)
            {
                card.PlanReportPhase = phase;
            }

            // Refresh header summary strip + carryover/quick plan visibility
            if (PnlDailyBriefingEditor != null && PnlDailyBriefingEditor.Visibility == Visibility.Visible)
            {
                // Keep editor collapsed during external updates
                PnlDailyBriefingEditor.Visibility = Visibility.Collapsed;
            }
            UpdateDailyPlanSummaryStrip();
            UpdatePhaseToggleVisuals();
            UpdateExportDockState();
        }

        /// <summary>
        /// Planned count comes from _lastEval, while carry-over, trend, blocker and briefing come
        /// from _dailyPlan. The carry-over button, quick-plan button and trend pill all require a
        /// selected project.
        /// </summary>
        private void UpdateDailyPlanSummaryStrip()
        {
            var planned = _lastEval.PlannedCount;
            var carryCount = _dailyPlan?.YesterdayCarryoverCount ?? 0;

            // Carry-over visibility
            if (BtnCarryOverYesterday != null)
            {
                if (carryCount > 0 && GetSelectedProject() is not null)
                {
                    BtnCarryOverYesterday.Content = $"↺ Carry Over · {carryCount}";
                    BtnCarryOverYesterday.Visibility = Visibility.Visible;
                }
                else
                {
                    BtnCarryOverYesterday.Visibility = Visibility.Collapsed;
                }
            }

            if (BtnQuickPlanMenu != null)
            {
                // Quick plan is also disabled while busy, matching the guard inside
                // BtnQuickPlanMenu_Click.
                BtnQuickPlanMenu.IsEnabled = GetSelectedProject() != null && !_isExportBusy;
            }

            // Rolling PPC Trend Pill & Smart Blocker Tooltip
            if (BdrDailyPpcTrendPill != null && TxtDailyPpcTrend != null)
            {
                var trends = _dailyPlan?.RecentPpcTrend;
                // The trend pill needs at least two entries; with one or none it is collapsed.
                if (trends != null && trends.Count >= 2 && GetSelectedProject() != null)
                {
                    // Math.Round rounds halves to even: trends of 50 and 75 average 62.5 and show
                    // "2d 62%", while 60, 75 and 90 show "3d 75%".
                    var avg = Math.Round(trends.Average(t => t.PpcPct), 0);
                    TxtDailyPpcTrend.Text = $"{trends.Count}d {avg:0}%";
                    
                    // Each entry becomes "Label: pct% (hits/planned)", joined with "  |  "; the
                    // top blocker is appended on a new line only when its reason is non-blank.
                    var details = string.Join("  |  ", trends.Select(t => $"{t.Label}: {t.PpcPct:0}% ({t.HitCount}/{t.PlannedCount})"));
                    var topBlocker = _dailyPlan?.TopBlocker;
                    if (topBlocker != null && !string.IsNullOrWhiteSpace(topBlocker.Reason))
                    {
                        details += $"\nTop Blocker: {topBlocker.Reason} ({topBlocker.Count})";
                    }
                    
                    BdrDailyPpcTrendPill.ToolTip = details;
                    BdrDailyPpcTrendPill.Visibility = Visibility.Visible;
                }
                else
                {
                    BdrDailyPpcTrendPill.Visibility = Visibility.Collapsed;
                }
            }

            // Briefing preview
            var note = (_dailyPlan?.SummaryNotes ?? string.Empty).Trim();
            // The preview is hidden while the editor is open, so the note never shows twice; a
            // blank note also hides it.
            var editorOpen = PnlDailyBriefingEditor != null && PnlDailyBriefingEditor.Visibility == Visibility.Visible;
            if (BdrDailyBriefingPreview != null && TxtDailyBriefingPreview != null)
            {
                if (!editorOpen && !string.IsNullOrWhiteSpace(note))
                {
                    TxtDailyBriefingPreview.Text = $"📝 {note}";
                    BdrDailyBriefingPreview.Visibility = Visibility.Visible;
                }
                else
                {
                    BdrDailyBriefingPreview.Visibility = Visibility.Collapsed;
                }
            }

            if (TxtDailyPlanSummary == null)
            {
                return;
            }

            // With no planned tasks a hint is shown and returns before the PPC division, so a zero
            // divisor is never reached.
            if (planned <= 0)
            {
                TxtDailyPlanSummary.Text = "Pin + Plan or use + Quick";
                TxtDailyPlanSummary.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Evtarel.Text.Secondary");
                return;
            }

            // Hits are planned cards whose PlanOutcome is exactly "hit" (ordinal, case-sensitive),
            // counted across all cards, not just visible ones. Example: 3 hits of 4 planned gives
            // 75 (blue), 4 of 5 gives 80 (green) and 2 of 5 gives 40 (amber).
            var hits = _allEvaluatedItems.Count(c => c.IsPlannedForDay && string.Equals(c.PlanOutcome, "hit", StringComparison.Ordinal));
            var ppc = Math.Round(hits * 100.0 / planned, 0);

            if (_reportPhase == DailyPlanReportPhase.Evening)
            {
                TxtDailyPlanSummary.Text = $"Plan: {planned} · PPC {ppc:0}% ({hits}/{planned} hit)";
                TxtDailyPlanSummary.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
                    ppc >= 80 ? "Evtarel.Soft.GreenFg" : (ppc >= 50 ? "Evtarel.Soft.BlueFg" : "Evtarel.Soft.AmberFg"));
            }
            else
            {
                // Singular for exactly one: "1 task pinned", "3 tasks pinned".
                TxtDailyPlanSummary.Text = $"Morning Plan: {planned} task{(planned == 1 ? "" : "s")} pinned";
                TxtDailyPlanSummary.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Evtarel.Soft.BlueFg");
            }
        }

        /// <summary>
        /// The active phase button takes the accent colours (blue for Morning, green for Evening)
        /// and the other takes the neutral glass look.
        /// </summary>
        private void UpdatePhaseToggleVisuals()
        {
            var isMorning = _reportPhase == DailyPlanReportPhase.Morning;
            if (BtnPhaseMorning != null)
            {
                BtnPhaseMorning.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, isMorning ? "Evtarel.Accent.BlueButton" : "Evtarel.Glass.ControlBrush");
                BtnPhaseMorning.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, isMorning ? "Evtarel.Accent.BlueButton" : "Evtarel.Glass.RimBrush");
                BtnPhaseMorning.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, isMorning ? "Evtarel.Text.OnAccent" : "Evtarel.Text.Secondary");
            }
            if (BtnPhaseEvening != null)
            {
                BtnPhaseEvening.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, !isMorning ? "Evtarel.Accent.GreenButton" : "Evtarel.Glass.ControlBrush");
                BtnPhaseEvening.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, !isMorning ? "Evtarel.Accent.GreenButton" : "Evtarel.Glass.RimBrush");
                BtnPhaseEvening.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, !isMorning ? "Evtarel.Text.OnAccent" : "Evtarel.Text.Secondary");
            }

            // While busy the label is left alone so the "Generating..." or "Sharing..." text is
            // not overwritten; with no planned tasks the label stays generic.
            if (!_isExportBusy && TxtTodayShareBtn != null)
            {
                var planned = _lastEval.PlannedCount > 0;
                TxtTodayShareBtn.Text = planned
                    ? (isMorning ? "Share Morning Plan" : "Share Evening Close-Out")
                    : "Share to Chat";
            }
        }

        /// <summary>
        /// Share and both exports need a selected project, at least one visible card or planned
        /// task, and no busy operation. A search showing zero cards still leaves them enabled when
        /// 2 tasks are planned.
        /// </summary>
        private void UpdateExportDockState()
        {
            var hasProject = CmbTodayProject?.SelectedItem is DiscussProjectItem;
            var hasTasksOrPlan = _visibleItems.Count > 0 || _lastEval.PlannedCount > 0;
            var canAct = hasProject && hasTasksOrPlan && !_isExportBusy;

            if (BtnTodayShareToChat != null)
            {
                BtnTodayShareToChat.IsEnabled = canAct;
            }
            if (BtnTodayExportPdf != null)
            {
                BtnTodayExportPdf.IsEnabled = canAct;
            }
            if (BtnTodayExportExcel != null)
            {
                BtnTodayExportExcel.IsEnabled = canAct;
            }
        }

        /// <summary>
        /// Null when nothing is selected; callers check this before raising project-scoped events.
        /// </summary>
        public DiscussProjectItem GetSelectedProject() => CmbTodayProject.SelectedItem as DiscussProjectItem;

        /// <summary>
        /// Host-side date change: the time part is dropped, the month grid re-anchors to that
        /// month, and DateChanged is not raised.
        /// </summary>
        public void SetDateState(DateTime selectedDate)
        {
            _selectedDate = selectedDate.Date;
            _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
            UpdateCalendarHeaderAndGrid();
        }

        /// <summary>
        /// A null eval becomes an empty result with zero counts, and null text arguments become
        /// empty strings. The calendar is rebuilt with the new raw tasks, then the list, counts and
        /// empty state are recomputed.
        /// </summary>
        public void ApplyEvaluatedTasks(TodayTasksEvaluationResult eval, IReadOnlyList<ScheduleTaskOption> rawTasks, string emptyReason = "", string emptyTitle = "")
        {
            _lastEval = eval ?? new TodayTasksEvaluationResult(new List<TodayTaskCardItem>(), 0, 0, 0, 0, 0, 0);
            _allEvaluatedItems = _lastEval.Items;
            _rawProjectTasks = rawTasks ?? Array.Empty<ScheduleTaskOption>();
            _emptyBaseReason = emptyReason ?? string.Empty;
            _emptyBaseTitle = emptyTitle ?? string.Empty;

            UpdateCalendarHeaderAndGrid();
            ApplyFilterAndSearch();
        }

        /// <summary>
        /// Rebuilds only the week strip or month grid; the task list and counts are left as they
        /// are.
        /// </summary>
        public void RefreshCalendarCellsOnly()
        {
            UpdateCalendarHeaderAndGrid();
        }

        /// <summary>
        /// The label follows _displayMonth only while the month grid is expanded, otherwise the
        /// selected date's month. Invariant culture gives English month and day names whatever the
        /// user's culture. Only the visible calendar form is rebuilt.
        /// </summary>
        private void UpdateCalendarHeaderAndGrid()
        {
            var isToday = _selectedDate.Date == DateTime.Today;
            var monthAnchor = _isMonthExpanded ? _displayMonth : _selectedDate;
            TxtCalendarMonthLabel.Text = monthAnchor.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
            TxtMonthDisclosure.Text = _isMonthExpanded ? "▾" : "▸";
            
            // The Today shortcut is hidden when the selected date already is today.
            BtnJumpToday.Visibility = isToday ? Visibility.Collapsed : Visibility.Visible;

            // Status date line
            var statusDisplayDate = isToday ? $"Status Date: Today ({_selectedDate:dd-MMM-yyyy})" : $"Status Date: {_selectedDate:dd-MMM-yyyy}";
            TxtSelectedStatusDate.Text = statusDisplayDate;

            // Keep the compact persistent date chip in the collapsible header in sync.
            if (TxtCompactDateChipLabel != null)
            {
                // The compact chip shows the abbreviated weekday and day number; its colours
                // follow the peek state.
                TxtCompactDateChipLabel.Text = _selectedDate.ToString("ddd d", System.Globalization.CultureInfo.InvariantCulture);
            }
            UpdateCompactDateChipVisuals();

            if (_isMonthExpanded)
            {
                IcWeekStrip.Visibility = Visibility.Collapsed;
                PnlMonthGrid.Visibility = Visibility.Visible;
                IcMonthGrid.ItemsSource = TodayTasksEngine.BuildMonthGrid(_displayMonth, _selectedDate, _rawProjectTasks);
            }
            else
            {
                PnlMonthGrid.Visibility = Visibility.Collapsed;
                IcWeekStrip.Visibility = Visibility.Visible;
                IcWeekStrip.ItemsSource = TodayTasksEngine.BuildWeekStrip(_selectedDate, _rawProjectTasks);
            }
        }

        private void ApplyFilterAndSearch()
        {
            // A null search box reads as an empty query, which FilterItems receives as no search
            // term.
            var query = TxtTodaySearch?.Text ?? string.Empty;
            BtnClearTodaySearch.Visibility = string.IsNullOrEmpty(query) ? Visibility.Collapsed : Visibility.Visible;

            var filtered = TodayTasksEngine.FilterItems(_allEvaluatedItems, _activeFilter, query);
            // The flag is cleared on every card, hidden ones included, before the new first item
            // is marked. A card that was first and is now filtered out or moved therefore does not
            // keep the spacer margin the XAML trigger gives IsFirstInList.
            foreach (var item in _allEvaluatedItems)
            {
                item.IsFirstInList = false;
            }
            for (var i = 0; i < filtered.Count; i++)
            {
                filtered[i].IsFirstInList = i == 0;
            }
            // Swaps the whole bound contents for the filtered list.
            _visibleItems.ReplaceRange(filtered);

            // Header and tab counts come from _lastEval, so they show evaluation totals and do not
            // shrink with the search query.
            TxtTodayHeaderCount.Text = _lastEval.AllCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            BtnFilterAll.Content = $"All · {_lastEval.AllCount}";
            if (BtnFilterPlanned != null)
            {
                BtnFilterPlanned.Content = $"Planned · {_lastEval.PlannedCount}";
            }
            BtnFilterOverdue.Content = $"Overdue · {_lastEval.OverdueCount}";
            BtnFilterToday.Content = $"Today · {_lastEval.TodayCount}";
            BtnFilterInProgress.Content = $"In Progress · {_lastEval.InProgressCount}";
            BtnFilterDone.Content = $"Done · {_lastEval.DoneCount}";
            
            UpdateFilterButtonVisuals();
            UpdateDailyPlanSummaryStrip();
            UpdatePhaseToggleVisuals();
            UpdateExportDockState();

            // Empty-state priority: host reason first, then no search matches, then an empty
            // Planned tab, then an all-clear message.
            if (_visibleItems.Count == 0)
            {
                EmptyStateTodayTasks.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(_emptyBaseReason))
                {
                    EmptyStateTodayTasks.Motif = EvtarelEmptyMotif.Schedule;
                    // A host reason with no title falls back to "No schedule loaded".
                    EmptyStateTodayTasks.Title = string.IsNullOrWhiteSpace(_emptyBaseTitle) ? "No schedule loaded" : _emptyBaseTitle;
                    EmptyStateTodayTasks.Subtitle = _emptyBaseReason;
                }
                else if (!string.IsNullOrWhiteSpace(query))
                {
                    EmptyStateTodayTasks.Motif = EvtarelEmptyMotif.Search;
                    EmptyStateTodayTasks.Title = "No matching tasks";
                    EmptyStateTodayTasks.Subtitle = $"No tasks match \"{query.Trim()}\".";
                }
                else if (_activeFilter == TodayTaskFilterKind.Planned)
                {
                    EmptyStateTodayTasks.Motif = EvtarelEmptyMotif.Schedule;
                    EmptyStateTodayTasks.Title = "No morning plan pinned yet";
                    EmptyStateTodayTasks.Subtitle = "Tap '+ Plan' on any task in All / Today / Overdue, or Carry Over unfinished tasks from yesterday.";
                }
                else
                {
                    EmptyStateTodayTasks.Motif = EvtarelEmptyMotif.AllClear;
                    // The Overdue tab gets its own title; only the All tab names the selected date
                    // in the subtitle.
                    EmptyStateTodayTasks.Title = _activeFilter == TodayTaskFilterKind.Overdue ? "No overdue tasks" : "All caught up";
                    EmptyStateTodayTasks.Subtitle = _activeFilter == TodayTaskFilterKind.All
                        ? $"No overdue or active schedule tasks on {_selectedDate:dd-MMM-yyyy}."
                        : "Try switching filter tabs or picking another date.";
                }
            }
            else
            {
                EmptyStateTodayTasks.Visibility = Visibility.Collapsed;
            }

            // Footer summary label
            var plannedSuffix = _lastEval.PlannedCount > 0 ? $" · {_lastEval.PlannedCount} planned" : string.Empty;
            TxtTodayFooterSummary.Text = $"{_visibleItems.Count} shown{plannedSuffix} · {_lastEval.OverdueCount} overdue · {_lastEval.TodayCount} today";
        }

        /// <summary>
        /// Each tab takes its own active colour set only when it matches _activeFilter; all the
        /// others get the neutral look.
        /// </summary>
        private void UpdateFilterButtonVisuals()
        {
            ApplyFilterStyle(BtnFilterAll, TodayTaskFilterKind.All, "Evtarel.Soft.BlueBg", "Evtarel.Border.BlueSoft", "Evtarel.Soft.BlueFg");
            if (BtnFilterPlanned != null)
            {
                ApplyFilterStyle(BtnFilterPlanned, TodayTaskFilterKind.Planned, "Evtarel.Soft.GreenBg", "Evtarel.Border.GreenSoft", "Evtarel.Soft.GreenFg");
            }
            ApplyFilterStyle(BtnFilterOverdue, TodayTaskFilterKind.Overdue, "Evtarel.Soft.RedBg", "Evtarel.Soft.RedBorder", "Evtarel.Soft.RedFg");
            ApplyFilterStyle(BtnFilterToday, TodayTaskFilterKind.Today, "Evtarel.Soft.BlueBg", "Evtarel.Border.BlueSoft", "Evtarel.Soft.BlueFg");
            ApplyFilterStyle(BtnFilterInProgress, TodayTaskFilterKind.InProgress, "Evtarel.Soft.BlueBg", "Evtarel.Border.BlueSoft", "Evtarel.Soft.BlueFg");
            ApplyFilterStyle(BtnFilterDone, TodayTaskFilterKind.Done, "Evtarel.Soft.GreenBg", "Evtarel.Border.GreenSoft", "Evtarel.Soft.GreenFg");
        }

        /// <summary>
        /// SetResourceReference keeps the brushes as resource references, so a theme change
        /// recolours the tabs without re-running this.
        /// </summary>
        private void ApplyFilterStyle(Button btn, TodayTaskFilterKind kind, string activeBgKey, string activeBorderKey, string activeFgKey)
        {
            if (btn == null)
            {
                return;
            }
            var isActive = _activeFilter == kind;
            btn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, isActive ? activeBgKey : "Evtarel.Glass.ControlBrush");
            btn.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, isActive ? activeBorderKey : "Evtarel.Glass.RimBrush");
            btn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, isActive ? activeFgKey : "Evtarel.Text.Secondary");
        }

        /// <summary>
        /// Marking the routed event handled stops the press from bubbling to ancestors of the
        /// drawer.
        /// </summary>
        private void DrawerCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Prevent background click closure
            e.Handled = true;
        }

        private void BtnCloseTodayTasks_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        private void BtnTodayRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshRequested?.Invoke();
        }

        /// <summary>
        /// Hiding the panel clears the text first; TextChanged then re-runs the filter, so a hidden
        /// search box never keeps filtering the list.
        /// </summary>
        private void BtnTodaySearchToggle_Click(object sender, RoutedEventArgs e)
        {
            var isVisible = PnlTodaySearch.Visibility == Visibility.Visible;
            if (!isVisible)
            {
                PnlTodaySearch.Visibility = Visibility.Visible;
                PathTodaySearchIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Accent.Blue");
                TxtTodaySearch.Focus();
            }
            else
            {
                TxtTodaySearch.Text = string.Empty;
                PnlTodaySearch.Visibility = Visibility.Collapsed;
                PathTodaySearchIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Text.Secondary");
            }
        }

        private void TxtTodaySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilterAndSearch();
        }

        private void BtnClearTodaySearch_Click(object sender, RoutedEventArgs e)
        {
            // Emptying the text raises TextChanged, which re-filters and hides this clear button.
            TxtTodaySearch.Text = string.Empty;
            TxtTodaySearch.Focus();
        }

        /// <summary>
        /// Button state follows the combo even during SetProjects. Only a user pick resets the
        /// scroll and raises ProjectChanged, and clearing the selection raises nothing.
        /// </summary>
        private void CmbTodayProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateProjectSelectionVisualState(CmbTodayProject.SelectedItem is DiscussProjectItem);

            if (_suppressProjectSelectionEvent)
            {
                return;
            }
            ResetHeaderScrollToTop();

            if (CmbTodayProject.SelectedItem is DiscussProjectItem proj)
            {
                ProjectChanged?.Invoke(proj);
            }
        }

        /// <summary>
        /// Both weekly-sheet actions do nothing when no project is selected.
        /// </summary>
        private void BtnOpenWeeklySheet_Click(object sender, RoutedEventArgs e)
        {
            if (CmbTodayProject.SelectedItem is DiscussProjectItem proj)
            {
                OpenWeeklySheetRequested?.Invoke(proj);
            }
        }

        private void MenuOpenWeeklyInBrowser_Click(object sender, RoutedEventArgs e)
        {
            if (CmbTodayProject.SelectedItem is DiscussProjectItem proj)
            {
                OpenWeeklyBrowserSheetRequested?.Invoke(proj);
            }
        }

        /// <summary>
        /// Opening the grid re-anchors it to the selected date's month. Closing leaves
        /// _displayMonth alone, and the label then follows the selected date again.
        /// </summary>
        private void BtnToggleMonthGrid_Click(object sender, RoutedEventArgs e)
        {
            _isMonthExpanded = !_isMonthExpanded;
            if (_isMonthExpanded)
            {
                _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
            }
            UpdateCalendarHeaderAndGrid();
        }

        /// <summary>
        /// Also re-anchors the month grid and resets the header scroll before raising DateChanged.
        /// </summary>
        private void BtnJumpToday_Click(object sender, RoutedEventArgs e)
        {
            _selectedDate = DateTime.Today;
            _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
            UpdateCalendarHeaderAndGrid();
            ResetHeaderScrollToTop();
            DateChanged?.Invoke(_selectedDate);
        }

        /// <summary>
        /// In month view this only pages the grid, with no date change and no event. In week view
        /// the selected date moves back 7 days (a Wednesday becomes the previous Wednesday) and
        /// DateChanged is raised without resetting the scroll.
        /// </summary>
        private void BtnPrevPeriod_Click(object sender, RoutedEventArgs e)
        {
            if (_isMonthExpanded)
            {
                _displayMonth = _displayMonth.AddMonths(-1);
                UpdateCalendarHeaderAndGrid();
            }
            else
            {
                _selectedDate = _selectedDate.AddDays(-7);
                _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
                UpdateCalendarHeaderAndGrid();
                DateChanged?.Invoke(_selectedDate);
            }
        }

        private void BtnNextPeriod_Click(object sender, RoutedEventArgs e)
        {
            if (_isMonthExpanded)
            {
                _displayMonth = _displayMonth.AddMonths(1);
                UpdateCalendarHeaderAndGrid();
            }
            else
            {
                _selectedDate = _selectedDate.AddDays(7);
                _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
                UpdateCalendarHeaderAndGrid();
                DateChanged?.Invoke(_selectedDate);
            }
        }

        /// <summary>
        /// The cell templates put their TodayCalendarDayCell in Tag; the time part is dropped
        /// before it becomes the selected date.
        /// </summary>
        private void BtnCalendarDay_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayCalendarDayCell cell)
            {
                _selectedDate = cell.Date.Date;
                _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
                UpdateCalendarHeaderAndGrid();
                ResetHeaderScrollToTop();
                DateChanged?.Invoke(_selectedDate);
            }
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
            {
                // Tags come from the XAML filter buttons; "All" and any unrecognised tag select
                // All.
                _activeFilter = tag switch
                {
                    "Planned" => TodayTaskFilterKind.Planned,
                    "Overdue" => TodayTaskFilterKind.Overdue,
                    "Today" => TodayTaskFilterKind.Today,
                    "InProgress" => TodayTaskFilterKind.InProgress,
                    "Done" => TodayTaskFilterKind.Done,
                    _ => TodayTaskFilterKind.All
                };
                ApplyFilterAndSearch();
                ResetHeaderScrollToTop();
            }
        }

        /// <summary>
        /// Both phase buttons set the phase on every card, refresh the summary strip and share
        /// label, and raise ReportPhaseChanged; nothing is persisted here.
        /// </summary>
        private void BtnPhaseMorning_Click(object sender, RoutedEventArgs e)
        {
            _reportPhase = DailyPlanReportPhase.Morning;
            foreach (var c in _allEvaluatedItems)
            {
                c.PlanReportPhase = _reportPhase;
            }
            UpdateDailyPlanSummaryStrip();
            UpdatePhaseToggleVisuals();
            ReportPhaseChanged?.Invoke(_reportPhase);
        }

        private void BtnPhaseEvening_Click(object sender, RoutedEventArgs e)
        {
            _reportPhase = DailyPlanReportPhase.Evening;
            foreach (var c in _allEvaluatedItems)
            {
                c.PlanReportPhase = _reportPhase;
            }
            UpdateDailyPlanSummaryStrip();
            UpdatePhaseToggleVisuals();
            ReportPhaseChanged?.Invoke(_reportPhase);
        }

        private void BtnCarryOverYesterday_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while an export or share is busy.
            if (_isExportBusy) return;
            CarryOverYesterdayRequested?.Invoke();
        }

        private void BtnQuickPlanMenu_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled before the guards, so the click stops routing even when no menu
            // opens.
            e.Handled = true;
            if (_isExportBusy || GetSelectedProject() == null || BtnQuickPlanMenu == null)
            {
                return;
            }

            // The menu is rebuilt on every click from the current cards; smart suggestions are
            // capped at 5 by the engine call.
            var smartCandidates = TodayTasksEngine.SelectSmartMorningPlanCandidates(_allEvaluatedItems, 5);

            // Today and Overdue lists take only unplanned, unfinished, editable leaf tasks, and
            // each is capped at 25 cards.
            var todayUnplanned = _allEvaluatedItems
                .Where(c => !c.IsPlannedForDay && !c.IsDone && c.TimingKind == TodayTaskTimingKind.HappeningToday && TodayTasksEngine.IsEditableLeafTask(c.Task))
                .Take(25)
                .ToList();

            var overdueUnplanned = _allEvaluatedItems
                .Where(c => !c.IsPlannedForDay && !c.IsDone && c.IsOverdue && TodayTasksEngine.IsEditableLeafTask(c.Task))
                .Take(25)
                .ToList();

            // Placed under the button with a 4-pixel gap; shared menu and item styles are applied
            // only when found in resources.
            var menu = new ContextMenu
            {
                PlacementTarget = BtnQuickPlanMenu,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                VerticalOffset = 4,
                HasDropShadow = false
            };
            menu.UseLayoutRounding = true;
            menu.SnapsToDevicePixels = true;

            if (TryFindResource("ChatContextMenuStyle") is Style menuStyle)
            {
                menu.Style = menuStyle;
            }
            TextOptions.SetTextFormattingMode(menu, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(menu, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(menu, ClearTypeHint.Enabled);
            RenderOptions.SetBitmapScalingMode(menu, BitmapScalingMode.HighQuality);

            var itemStyle = TryFindResource("ChatMenuItemStyle") as Style;

            // Disabled entries stay visible but cannot be clicked. Each click handler captures the
            // list built when the menu opened, so a later click plans that snapshot.
            void AddMenuItem(string header, bool isEnabled, Action onClick)
            {
                var mi = new MenuItem { Header = header, IsEnabled = isEnabled };
                if (itemStyle != null)
                {
                    mi.Style = itemStyle;
                }
                mi.Click += (_, _) => onClick();
                menu.Items.Add(mi);
            }

            // Math.Max keeps the header number at least 1: 0 candidates gives "Smart Suggest Top 1
            // (0 ready)" and the entry is disabled, while 3 gives "Top 3 (3 ready)".
            AddMenuItem($"Smart Suggest Top {Math.Max(1, smartCandidates.Count)} ({smartCandidates.Count} ready)", smartCandidates.Count > 0, () =>
            {
                BatchPlanTasksRequested?.Invoke(smartCandidates, "Smart Suggest");
            });

            AddMenuItem($"Plan All Today's Active ({todayUnplanned.Count})", todayUnplanned.Count > 0, () =>
            {
                BatchPlanTasksRequested?.Invoke(todayUnplanned, "Today's Active");
            });

            AddMenuItem($"Plan All Overdue ({overdueUnplanned.Count})", overdueUnplanned.Count > 0, () =>
            {
                BatchPlanTasksRequested?.Invoke(overdueUnplanned, "Overdue");
            });

            menu.Items.Add(new Separator());

            // Always enabled; the label says Add when the saved notes are blank and Edit
            // otherwise.
            AddMenuItem(string.IsNullOrWhiteSpace(_dailyPlan?.SummaryNotes) ? "Add Site Briefing / Weather Note..." : "Edit Site Briefing / Weather Note...", true, () =>
            {
                OpenBriefingNoteEditor();
            });

            menu.IsOpen = true;
        }

        private void BdrDailyBriefingPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OpenBriefingNoteEditor();
        }

        /// <summary>
        /// Reloads the saved notes every time, so text from a cancelled edit is lost. The preview
        /// is hidden while editing, and the caret is placed after the loaded text.
        /// </summary>
        private void OpenBriefingNoteEditor()
        {
            if (PnlDailyBriefingEditor == null || TxtDailyBriefingNote == null)
            {
                return;
            }
            TxtDailyBriefingNote.Text = _dailyPlan?.SummaryNotes ?? string.Empty;
            PnlDailyBriefingEditor.Visibility = Visibility.Visible;
            if (BdrDailyBriefingPreview != null)
            {
                BdrDailyBriefingPreview.Visibility = Visibility.Collapsed;
            }
            TxtDailyBriefingNote.Focus();
            TxtDailyBriefingNote.CaretIndex = TxtDailyBriefingNote.Text.Length;
        }

        private void BtnCancelBriefingNote_Click(object sender, RoutedEventArgs e)
        {
            if (PnlDailyBriefingEditor != null)
            {
                PnlDailyBriefingEditor.Visibility = Visibility.Collapsed;
            }
            // Re-running the summary strip brings the preview back if saved notes exist.
            UpdateDailyPlanSummaryStrip();
        }

        /// <summary>
        /// Raises the trimmed text but leaves the editor open; SetDailyPlanState collapses it when
        /// the host applies the saved plan.
        /// </summary>
        private void BtnSaveBriefingNote_Click(object sender, RoutedEventArgs e)
        {
            if (_isExportBusy || TxtDailyBriefingNote == null)
            {
                return;
            }
            SaveBriefingNotesRequested?.Invoke((TxtDailyBriefingNote.Text ?? string.Empty).Trim());
        }

        private void TxtDailyBriefingNote_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves, so pressing Enter cannot insert a line break in the note; Escape
            // cancels.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BtnSaveBriefingNote_Click(sender, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                BtnCancelBriefingNote_Click(sender, new RoutedEventArgs());
            }
        }

        private void BtnCardTogglePlan_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while the card is busy, so repeated clicks cannot queue toggles.
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item && !item.IsBusy)
            {
                ToggleTaskPlanRequested?.Invoke(item);
            }
        }

        private void BtnCardTogglePlanEditor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                // Drafts are copied from saved values only when opening; closing with this button
                // leaves them on the card until the next open overwrites them.
                if (!item.IsPlanEditorExpanded)
                {
                    item.DraftPlanTargetPct = item.PlanTargetPct;
                    item.DraftPlanNote = item.PlanNote;
                    item.DraftPlanEveningNote = item.PlanEveningNote;
                    item.DraftPlanVarianceReason = item.PlanVarianceReason;
                }
                item.IsPlanEditorExpanded = !item.IsPlanEditorExpanded;
            }
        }

        private void BtnCardPlanDeltaPreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item
                && int.TryParse(Convert.ToString(btn.CommandParameter, System.Globalization.CultureInfo.InvariantCulture), out var delta))
            {
                // The delta counts from PlanStartPct, not the current draft, so repeat clicks give
                // the same value: start 40 with +25 gives 65, and start 90 with +25 gives 100.
                item.DraftPlanTargetPct = Math.Clamp(item.PlanStartPct + delta, item.PlanStartPct, 100);
            }
        }

        private void BtnCardPlanTarget100_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                item.DraftPlanTargetPct = 100;
            }
        }

        private void BtnCardPlanBlockerChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                var chip = (Convert.ToString(btn.CommandParameter, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(chip)) return;
                // One blocker at a time: clicking the selected chip again (any case) clears it,
                // and clicking another chip replaces it.
                item.DraftPlanVarianceReason = string.Equals(item.DraftPlanVarianceReason, chip, StringComparison.OrdinalIgnoreCase) ? string.Empty : chip;
            }
        }

        private void PlanEditorInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The draft text boxes update their source on every keystroke, so the drafts are
            // current when Enter submits.
            if (sender is FrameworkElement fe && fe.Tag is TodayTaskCardItem item)
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    SubmitPlanEditor(item);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    CancelPlanEditor(item);
                }
            }
        }

        private void BtnCardCancelPlanEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                CancelPlanEditor(item);
            }
        }

        /// <summary>
        /// Discards drafts by copying every saved plan value back, then collapses the plan editor.
        /// </summary>
        private static void CancelPlanEditor(TodayTaskCardItem item)
        {
            item.DraftPlanTargetPct = item.PlanTargetPct;
            item.DraftPlanNote = item.PlanNote;
            item.DraftPlanEveningNote = item.PlanEveningNote;
            item.DraftPlanVarianceReason = item.PlanVarianceReason;
            item.IsPlanEditorExpanded = false;
        }

        private void BtnCardSavePlanDetails_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item && !item.IsBusy)
            {
                SubmitPlanEditor(item);
            }
        }

        /// <summary>
        /// Busy cards are ignored. The target is clamped to PlanStartPct..100, so with start 30 a
        /// draft of 10 becomes 30 and 150 becomes 100. Blank notes become null and a blank variance
        /// becomes an empty string. The editor is not collapsed here.
        /// </summary>
        private void SubmitPlanEditor(TodayTaskCardItem item)
        {
            if (item.IsBusy) return;
            var pct = Math.Clamp(item.DraftPlanTargetPct, item.PlanStartPct, 100);
            var note = string.IsNullOrWhiteSpace(item.DraftPlanNote) ? null : item.DraftPlanNote.Trim();
            var evening = string.IsNullOrWhiteSpace(item.DraftPlanEveningNote) ? null : item.DraftPlanEveningNote.Trim();
            var variance = string.IsNullOrWhiteSpace(item.DraftPlanVarianceReason) ? string.Empty : item.DraftPlanVarianceReason.Trim();
            SaveTaskPlanDetailsRequested?.Invoke(item, pct, note, evening, variance);
        }

        private void BtnTodayShareToChat_Click(object sender, RoutedEventArgs e)
        {
            // All three dock actions do nothing while busy and pass the current phase.
            if (_isExportBusy)
            {
                return;
            }
            ShareDailyPlanToChatRequested?.Invoke(_reportPhase);
        }

        private void BtnTodayExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_isExportBusy)
            {
                return;
            }
            ExportDailyPlanRequested?.Invoke("pdf", _reportPhase);
        }

        private void BtnTodayExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_isExportBusy)
            {
                return;
            }
            ExportDailyPlanRequested?.Invoke("excel", _reportPhase);
        }

        private void BtnCardOpenThread_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                OpenTaskThreadRequested?.Invoke(item);
            }
        }

        private void BtnCardOpenFullModal_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                // The selected date goes with the card so the full editor opens for the same day.
                OpenFullFieldProgressRequested?.Invoke(item, _selectedDate);
            }
        }

        private void BtnCardFocusMsProject_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                FocusTaskInMsProjectRequested?.Invoke(item);
            }
        }

        private void BtnCardQuickDone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item && !item.IsBusy)
            {
                // A done card opens or closes its progress editor, prefilled with the saved
                // percent, instead of resubmitting. Any other card is submitted at 100 with no
                // note, using the chat checkbox.
                if (item.IsDone)
                {
                    item.DraftPercent = item.ActualPct;
                    item.IsEditorExpanded = !item.IsEditorExpanded;
                }
                else
                {
                    QuickProgressSubmitRequested?.Invoke(item, 100, null, _selectedDate, PostSummaryToChat);
                }
            }
        }

        private void BtnTodayUndo_Click(object sender, RoutedEventArgs e)
        {
            // State is copied before HideUndoCompletionBanner because that call clears
            // _undoTaskId.
            var targetTid = _undoTaskId;
            var undoPct = _undoPreviousPct;
            var undoNote = _undoPreviousNote;
            HideUndoCompletionBanner();

            if (string.IsNullOrWhiteSpace(targetTid))
            {
                return;
            }

            // The card is found among all cards by case-insensitive id. If the list was reloaded
            // without it, or it is busy, nothing is sent. The undo is never posted to chat.
            var card = _allEvaluatedItems.FirstOrDefault(c => c != null && string.Equals(c.Task.Id, targetTid, StringComparison.OrdinalIgnoreCase));
            if (card != null && !card.IsBusy)
            {
                QuickProgressSubmitRequested?.Invoke(card, undoPct, undoNote, _selectedDate, false);
            }
        }

        private void ProgressEditorInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is TodayTaskCardItem item)
            {
                // Enter submits the clamped 0–100 draft with a trimmed note (null when blank);
                // Escape discards both drafts and closes the editor.
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    if (!item.IsBusy)
                    {
                        var pct = Math.Clamp(item.DraftPercent, 0, 100);
                        var note = string.IsNullOrWhiteSpace(item.DraftNote) ? null : item.DraftNote.Trim();
                        QuickProgressSubmitRequested?.Invoke(item, pct, note, _selectedDate, PostSummaryToChat);
                    }
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    item.DraftPercent = item.ActualPct;
                    item.DraftNote = string.Empty;
                    item.IsEditorExpanded = false;
                }
            }
        }

        private void BtnCardToggleProgress_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                // Only the percent is reset when opening; a draft note left from before is kept.
                if (!item.IsEditorExpanded)
                {
                    item.DraftPercent = item.ActualPct;
                }
                item.IsEditorExpanded = !item.IsEditorExpanded;
            }
        }

        private void BtnCardQuickApprove_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item && !item.IsBusy)
            {
                QuickApproveRequested?.Invoke(item);
            }
        }

        private void BtnCardPresetPct_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                // Presets set an exact value from CommandParameter; a value that does not parse
                // leaves the draft unchanged.
                if (int.TryParse(Convert.ToString(btn.CommandParameter, System.Globalization.CultureInfo.InvariantCulture), out var pct))
                {
                    item.DraftPercent = pct;
                }
            }
        }

        private void BtnCardStepMinus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                // Steps are 5 points, bounded at the ends: 3 minus 5 gives 0, and 98 plus 5 gives
                // 100.
                item.DraftPercent = Math.Max(0, item.DraftPercent - 5);
            }
        }

        private void BtnCardStepPlus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                item.DraftPercent = Math.Min(100, item.DraftPercent + 5);
            }
        }

        private void BtnCardCancelEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item)
            {
                item.DraftPercent = item.ActualPct;
                item.DraftNote = string.Empty;
                item.IsEditorExpanded = false;
            }
        }

        private void BtnCardSaveProgress_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TodayTaskCardItem item && !item.IsBusy)
            {
                var pct = Math.Clamp(item.DraftPercent, 0, 100);
                var note = string.IsNullOrWhiteSpace(item.DraftNote) ? null : item.DraftNote.Trim();
                QuickProgressSubmitRequested?.Invoke(item, pct, note, _selectedDate, PostSummaryToChat);
            }
        }

        private void BtnCompactDateChip_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the peek with animation.
            SetCalendarPeekOpen(!_isCalendarPeekOpen, animate: true);
        }

        private void BdrCalendarPeekScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handled so the press on the scrim does not reach the drawer's own MouseDown handler.
            SetCalendarPeekOpen(false, animate: true);
            e.Handled = true;
        }

        private void BdrCalendarPeekScrim_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Closes at once and still scrolls the list, so the wheel turn that dismisses the peek
            // is not lost.
            SetCalendarPeekOpen(false, animate: false);
            ForwardWheelToTaskList(e);
        }

        private void HeaderOverlay_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel is left to the combo's drop-down and the open peek; otherwise it is
            // forwarded so scrolling over the header still moves the list.
            if (CmbTodayProject?.IsDropDownOpen == true || _isCalendarPeekOpen)
            {
                return;
            }
            ForwardWheelToTaskList(e);
        }

        private void ForwardWheelToTaskList(MouseWheelEventArgs e)
        {
            // No-op when the list cannot scroll (0.5 px or less of range), leaving the event
            // unhandled.
            var sv = ResolveTaskListScrollViewer();
            if (sv == null || sv.ScrollableHeight <= 0.5)
            {
                return;
            }
            // Delta is scaled by 0.55, so one 120 notch moves 66 px; a downward turn gives a
            // negative Delta and a larger offset, clamped to the scroll range.
            var next = Math.Clamp(sv.VerticalOffset - e.Delta * 0.55, 0, sv.ScrollableHeight);
            sv.ScrollToVerticalOffset(next);
            e.Handled = true;
        }

        private ScrollViewer ResolveTaskListScrollViewer()
        {
            if (_listScrollViewer != null)
            {
                return _listScrollViewer;
            }
            if (LstTodayTasks == null)
            {
                return null;
            }
            // Searches only on a cache miss; a null result is retried on the next call.
            _listScrollViewer = FindVisualDescendant<ScrollViewer>(LstTodayTasks);
            return _listScrollViewer;
        }

        /// <summary>
        /// Depth-first search in child order that returns the first T below root; root itself is
        /// never tested.
        /// </summary>
        private static T FindVisualDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
            {
                return null;
            }
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed)
                {
                    return typed;
                }
                var nested = FindVisualDescendant<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        private void TodayHeaderOverlayStack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Three elements share this handler. Heights of 1 px or less (collapsed or not yet
            // measured) are ignored so the last good value stays.
            var collapsibleH = PnlCollapsibleHeaderHost?.ActualHeight ?? 0;
            var stickyH = PnlFloatingTabsHost?.ActualHeight ?? 0;
            if (collapsibleH > 1)
            {
                _collapsibleHeight = collapsibleH;
            }
            if (stickyH > 1)
            {
                _stickyTabsHeight = stickyH;
            }
            // While the peek is open the spacer and transforms are left alone; closing the peek
            // re-syncs them.
            if (!_isCalendarPeekOpen)
            {
                SyncHeaderTopSpacer();
                UpdateFloatingHeaderForScrollOffset(_currentScrollOffset);
            }
        }

        private void SyncHeaderTopSpacer()
        {
            const double spacerTop = 8;
            const double spacerBottom = 8;
            // Header height plus 8 px above and below, rounded up: 212.4 and 34 give 8 + 212.4 +
            // 34 + 8 = 262.4, which becomes 263.
            var next = Math.Ceiling(spacerTop + _collapsibleHeight + _stickyTabsHeight + spacerBottom);
            // Writing only on a change of at least 1 px avoids replacing the resource, which
            // re-applies the margin of the first card and the empty-state host, on every tiny size
            // change.
            if (Math.Abs(next - _lastAppliedTopSpacer) >= 1)
            {
                _lastAppliedTopSpacer = next;
                // Replacing the resource updates every DynamicResource user of
                // TodayHeaderTopSpacer.
                Resources["TodayHeaderTopSpacer"] = new Thickness(0, next, 0, 0);
            }
        }

        private void LstTodayTasks_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged bubbles up from any ScrollViewer inside the list, including those in
            // card text boxes, so only the list's own viewer is accepted.
            var sv = e.OriginalSource as ScrollViewer;
            if (sv == null)
            {
                return;
            }
            if (_listScrollViewer == null)
            {
                var resolved = ResolveTaskListScrollViewer();
                if (resolved != null && !ReferenceEquals(sv, resolved))
                {
                    return;
                }

                _listScrollViewer = sv;
            }
            else if (!ReferenceEquals(sv, _listScrollViewer))
            {
                return;
            }
            _currentScrollOffset = Math.Max(0, e.VerticalOffset);
            if (_isCalendarPeekOpen)
            {
                // A small scroll keeps the peek: opened at 300, an offset of 310 keeps it and 320
                // closes it. Offsets under 8 always close it, without animation.
                if (Math.Abs(_currentScrollOffset - _peekOpenedAtScrollOffset) <= 14 && _currentScrollOffset >= 8)
                {
                    return;
                }
                SetCalendarPeekOpen(false, animate: false);
            }
            UpdateFloatingHeaderForScrollOffset(_currentScrollOffset);
        }

        /// <summary>
        /// Sets header heights directly instead of measuring them (negative inputs become 0), then
        /// applies the spacer and header position for the current offset.
        /// </summary>
        internal void SetMeasuredHeaderHeightsForTests(double collapsibleHeight, double stickyTabsHeight)
        {
            _collapsibleHeight = Math.Max(0, collapsibleHeight);
            _stickyTabsHeight = Math.Max(0, stickyTabsHeight);
            SyncHeaderTopSpacer();
            UpdateFloatingHeaderForScrollOffset(_currentScrollOffset);
        }

        internal void UpdateFloatingHeaderForScrollOffset(double verticalOffset)
        {
            _currentScrollOffset = Math.Max(0, verticalOffset);
            // Running animations hold values above the local ones, so they are cleared before the
            // local translate and opacity are written.
            ClearHeaderAnimations();

            var collapsibleDist = Math.Max(0, _collapsibleHeight);
            // Both parts move up by at most the header height, so once the header is gone the tabs
            // stay pinned at the top.
            var collapsedAmount = Math.Clamp(_currentScrollOffset, 0, collapsibleDist);
            // With a 212 px header an offset of 106 gives T = 0.5; a header of 1 px or less gives
            // T = 0 so the header never collapses.
            var collapseT = collapsibleDist > 1 ? collapsedAmount / collapsibleDist : 0d;

            if (CollapsibleHeaderTranslate != null)
            {
                CollapsibleHeaderTranslate.Y = -collapsedAmount;
            }
            if (FloatingTabsTranslate != null)
            {
                FloatingTabsTranslate.Y = -collapsedAmount;
            }
            if (PnlCollapsibleHeaderHost != null)
            {
                // The header fades faster than it slides and reaches 0 at T ≈ 0.85. At T = 0.5 the
                // opacity is 0.41, and from T = 0.92 it no longer takes clicks.
                PnlCollapsibleHeaderHost.Opacity = Math.Clamp(1.0 - collapseT * 1.18, 0, 1);
                PnlCollapsibleHeaderHost.IsHitTestVisible = collapseT < 0.92;
            }
            if (BdrFloatingTabsShadow != null)
            {
                // The tab backing layers fade in as the header collapses, up to full at T = 1; the
                // top fade stops at 0.88.
                BdrFloatingTabsShadow.Opacity = collapseT;
            }
            if (BdrFloatingTabsSurface != null)
            {
                BdrFloatingTabsSurface.Opacity = collapseT;
            }
            if (BdrFloatingTabsSpecular != null)
            {
                BdrFloatingTabsSpecular.Opacity = collapseT;
            }
            if (BdrTopScrollFade != null)
            {
                BdrTopScrollFade.Opacity = collapseT * 0.88;
            }
            if (BdrCollapsiblePeekShadow != null)
            {
                // Peek layers are always hidden by scroll updates; only SetCalendarPeekOpen(true)
                // shows them.
                BdrCollapsiblePeekShadow.Opacity = 0;
            }
            if (BdrCollapsiblePeekSurface != null)
            {
                BdrCollapsiblePeekSurface.Opacity = 0;
            }
            if (BdrCollapsiblePeekSpecular != null)
            {
                BdrCollapsiblePeekSpecular.Opacity = 0;
            }
            if (BtnCompactDateChip != null)
            {
                // The date chip appears from T = 0.55 (about 117 px of a 212 px header) and always
                // while the peek is open.
                BtnCompactDateChip.Visibility = collapseT >= 0.55 || _isCalendarPeekOpen
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            UpdateCompactDateChipVisuals();
        }

        internal void SetCalendarPeekOpen(bool open, bool animate)
        {
            if (open)
            {
                // The current position is captured first so the slide starts from where the header
                // was, not from the fully shown values set below.
                var fromY = CollapsibleHeaderTranslate?.Y ?? 0;
                var fromOpacity = PnlCollapsibleHeaderHost?.Opacity ?? 1;

                _isCalendarPeekOpen = true;
                // Opening records the offset used by ScrollChanged's tolerance check and shows the
                // scrim, which covers the list until the peek closes.
                _peekOpenedAtScrollOffset = _currentScrollOffset;
                if (BdrCalendarPeekScrim != null)
                {
                    BdrCalendarPeekScrim.Visibility = Visibility.Visible;
                }
                if (PnlCollapsibleHeaderHost != null)
                {
                    PnlCollapsibleHeaderHost.IsHitTestVisible = true;
                }
                if (BdrCollapsiblePeekShadow != null)
                {
                    BdrCollapsiblePeekShadow.Opacity = 1;
                }
                if (BdrCollapsiblePeekSurface != null)
                {
                    BdrCollapsiblePeekSurface.Opacity = 1;
                }
                if (BdrCollapsiblePeekSpecular != null)
                {
                    BdrCollapsiblePeekSpecular.Opacity = 1;
                }
                if (BtnCompactDateChip != null)
                {
                    BtnCompactDateChip.Visibility = Visibility.Visible;
                }
                UpdateCompactDateChipVisuals();
                // Local values jump straight to the fully shown header; the optional animation
                // below only plays the path from the captured values to them.
                ClearHeaderAnimations();
                if (CollapsibleHeaderTranslate != null)
                {
                    CollapsibleHeaderTranslate.Y = 0;
                }
                if (FloatingTabsTranslate != null)
                {
                    FloatingTabsTranslate.Y = 0;
                }
                if (PnlCollapsibleHeaderHost != null)
                {
                    PnlCollapsibleHeaderHost.Opacity = 1;
                }

                // Without animation, or when DiscussMotionHelper.ShouldAnimate returns false, the
                // header simply appears fully shown.
                if (animate && DiscussMotionHelper.ShouldAnimate())
                {
                    StartHeaderSlideAnimation(fromY, 0, fromOpacity, 1);
                }
                return;
            }

            // Closing captures the peek position before UpdateFloatingHeaderForScrollOffset clears
            // animations and writes the resting values for the current scroll.
            var closeFromY = CollapsibleHeaderTranslate?.Y ?? 0;
            var closeFromOpacity = PnlCollapsibleHeaderHost?.Opacity ?? 1;

            _isCalendarPeekOpen = false;
            if (BdrCalendarPeekScrim != null)
            {
                BdrCalendarPeekScrim.Visibility = Visibility.Collapsed;
            }
            SyncHeaderTopSpacer();
            UpdateFloatingHeaderForScrollOffset(_currentScrollOffset);

            if (animate && DiscussMotionHelper.ShouldAnimate())
            {
                // The resting values just written become the animation's target.
                var stickyY = CollapsibleHeaderTranslate?.Y ?? 0;
                var stickyOpacity = PnlCollapsibleHeaderHost?.Opacity ?? 1;
                StartHeaderSlideAnimation(closeFromY, stickyY, closeFromOpacity, stickyOpacity);
            }
        }

        /// <summary>
        /// Removing animations lets the local values written right after take effect.
        /// </summary>
        private void ClearHeaderAnimations()
        {
            CollapsibleHeaderTranslate?.BeginAnimation(TranslateTransform.YProperty, null);
            FloatingTabsTranslate?.BeginAnimation(TranslateTransform.YProperty, null);
            PnlCollapsibleHeaderHost?.BeginAnimation(UIElement.OpacityProperty, null);
        }

        /// <summary>
        /// Runs for 160 ms and skips a slide of 0.5 px or less and a fade of 0.02 or less. One
        /// slide animation drives both transforms so header and tabs move together.
        /// FillBehavior.Stop hands each property back to its already-set local target when done.
        /// </summary>
        private void StartHeaderSlideAnimation(double fromY, double toY, double fromOpacity, double toOpacity)
        {
            var duration = TimeSpan.FromMilliseconds(160);
            if (Math.Abs(fromY - toY) > 0.5)
            {
                var slide = new DoubleAnimation(fromY, toY, duration) { EasingFunction = PeekCubicEaseOut, FillBehavior = FillBehavior.Stop };
                CollapsibleHeaderTranslate?.BeginAnimation(TranslateTransform.YProperty, slide);
                FloatingTabsTranslate?.BeginAnimation(TranslateTransform.YProperty, slide);
            }
            if (Math.Abs(fromOpacity - toOpacity) > 0.02 && PnlCollapsibleHeaderHost != null)
            {
                var fade = new DoubleAnimation(fromOpacity, toOpacity, duration) { EasingFunction = PeekCubicEaseOut, FillBehavior = FillBehavior.Stop };
                PnlCollapsibleHeaderHost.BeginAnimation(UIElement.OpacityProperty, fade);
            }
        }

        private void UpdateCompactDateChipVisuals()
        {
            if (BtnCompactDateChip == null)
            {
                return;
            }
            if (TxtCompactDateChipChevron != null)
            {
                // The chevron points up while the peek is open; the chip also takes the soft blue
                // colours then.
                TxtCompactDateChipChevron.Text = _isCalendarPeekOpen ? "▴" : "▾";
            }

            BtnCompactDateChip.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                _isCalendarPeekOpen ? "Evtarel.Soft.BlueBg" : "Evtarel.Glass.ControlBrush");
            BtnCompactDateChip.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
                _isCalendarPeekOpen ? "Evtarel.Border.BlueSoft" : "Evtarel.Glass.RimBrush");
            BtnCompactDateChip.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
                _isCalendarPeekOpen ? "Evtarel.Soft.BlueFg" : "Evtarel.Text.Primary");
        }

        /// <summary>
        /// Closes the peek at once without the animated path. It scrolls the cached viewer to the
        /// top, which does nothing before the viewer has been found, and sets the offset to 0
        /// directly instead of waiting for ScrollChanged.
        /// </summary>
        public void ResetHeaderScrollToTop()
        {
            _isCalendarPeekOpen = false;
            if (BdrCalendarPeekScrim != null)
            {
                BdrCalendarPeekScrim.Visibility = Visibility.Collapsed;
            }
            _listScrollViewer?.ScrollToVerticalOffset(0);
            _currentScrollOffset = 0;
            SyncHeaderTopSpacer();
            UpdateFloatingHeaderForScrollOffset(0);
        }

        /// <summary>
        /// Stops the undo timer, drops running animations, closes the peek and returns to the top,
        /// then forgets the cached viewer because a reload may build a new one.
        /// </summary>
        private void TodayTasksDrawerControl_Unloaded(object sender, RoutedEventArgs e)
        {
            HideUndoCompletionBanner();
            ClearHeaderAnimations();
            ResetHeaderScrollToTop();
            _listScrollViewer = null;
            DiscussMotionHelper.ResetMotionState(TodayTasksDrawerRoot);
        }
    }
}
