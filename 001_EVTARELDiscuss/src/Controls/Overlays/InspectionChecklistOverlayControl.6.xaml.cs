/*
 * Drives an inspection overlay that switches between a roster of the room's checklists, a creator
 * pane for new checklists and a detail surface for one checklist. ShowOverlayAsync stores the room
 * and token, hands navigation to RunOverlayAsync, then queues a background attempt to start live
 * sync. Live sync either opens its loop or falls back to a one-off roster reload. Roster rendering
 * reads _checklists and _switchSummaryMode, and the creator handlers share _creatorSearch,
 * _creatorTradeFilter and _selectedTemplateId. Checkpoint handlers pass each edit to the row view
 * model found in the button or text box Tag. Marking a whole section as pass changes local state
 * first and sends the server calls afterwards, undoing the local change if any call throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class InspectionChecklistOverlayControl : UserControl
    {
        #region Collections + selection state

        /// <summary>
        /// Owned by whoever swaps it out; DisconnectInspectionLive takes it with an atomic
        /// exchange, so only one caller cancels and disposes a given source.
        /// </summary>
        private CancellationTokenSource? _liveCts;

        /// <summary>
        /// Room identity. ShowOverlayAsync trims these, falls back to "global" and "general" when
        /// they are null, and compares them ignoring case to decide whether the room changed.
        /// </summary>
        private string _project = "";
        private string _division = "";
        private string _token = "";

        private List<InspectionTemplateDto> _templates = new();
        /// <summary>
        /// Roster source that RenderSwitcherBar filters and counts; BtnGenerateChecklist_Click
        /// inserts a new checklist at index 0.
        /// </summary>
        private List<InspectionChecklistSummaryDto> _checklists = new();
        /// <summary>
        /// Checklist open in the detail surface, or null when none is. It is cleared on a room
        /// change and when the detail closes, and Custom Task mode sets it to an unsaved checklist
        /// with id -1.
        /// </summary>
        private InspectionChecklistDetailDto? _activeChecklist;
        /// <summary>
        /// True shows the card grid; false shows the loading panel in its place (see
        /// RenderSwitcherBar).
        /// </summary>
        private bool _switchSummaryMode;

        /// <summary>
        /// Filter and tab values come from pill button Tags. Any filter other than "all" makes a
        /// section pass re-render the detail view, because the marked items may leave or enter the
        /// filtered set.
        /// </summary>
        private string _detailFilter = "all";
        private string _detailTab = "checkpoints";

        private bool _isLoading;
        private bool _isCreatingMode;
        private bool _isDetailMode;

        /// <summary>
        /// Read by SetTaskPaneHeaderContext: 0 navigate, 1 details, 2 field, 3 create. Any other
        /// value falls through to the plain "ITP" subtitle.
        /// </summary>
        private int _viewMode;

        /// <summary>
        /// Server template catalog. MergedTemplateRefBadges prefers it when it is present;
        /// BuildCreatorCheckpointDefinitions (when stale) and closing the detail view set it back to null.
        /// </summary>
        private ChecklistBootstrapDto? _serverBootstrap;
        /// <summary>
        /// Checkpoint rows being authored in the creator. Custom Task mode converts them into
        /// pending items, and a null collection yields an empty list.
        /// </summary>
        private ObservableCollection<InspectionCheckpointDefinition>? _creatorCheckpointDefinitionsLive;

        /// <summary>
        /// Creator search text and trade pill; opening the creator resets them to empty and "all".
        /// </summary>
        private string _creatorSearch = "";
        private string _creatorTradeFilter = "all";
        /// <summary>Sentinel Tag on the synthetic "Custom Task" card prepended to the creator grid outside MyTemplates mode.
        /// <see cref="CreatorTemplateCard_MouseLeftButtonUp"/> routes this Tag to
        /// <see cref="ShowCustomTaskModeInCreatorPane"/> instead of loading a numeric template id.</summary>
        private const string CustomTaskCardTag = "__custom_task__";
        /// <summary>
        /// Template card chosen in the creator, or -1 for none. Cards only set ids of zero or more,
        /// and the value goes as-is to GenerateChecklistAsync.
        /// </summary>
        private int _selectedTemplateId = -1;

        #endregion

        public InspectionChecklistOverlayControl()
        {
            InitializeComponent();
        }

        #region Lifecycle

        private void InspectionChecklistOverlayControl_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape is marked handled so it is consumed here, then the host is asked to close
            // through CloseRequested.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseRequested?.Invoke();
            }
        }

        public async Task ShowOverlayAsync(string project, string division, string token)
        {
            // Null room parts fall back to "global" and "general"; a non-null value is only
            // trimmed, so an empty string stays empty.
            project = (project ?? "global").Trim();
            division = (division ?? "general").Trim();

            // The compare ignores case, so reopening "Alpha"/"East" after "alpha"/"east" counts as
            // the same room and keeps the open checklist.
            var roomChanged =
                !string.Equals(_project, project, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_division, division, StringComparison.OrdinalIgnoreCase);

            _project = project;
            _division = division;
            _token = token;

            // The header text is refreshed before navigation, so the subtitle shows the new
            // project and division at once.
            SetTaskPaneHeaderContext();

            // Only a real room change drops the open checklist; reopening the same room leaves it
            // for EnterNavigationModeAsync.
            if (roomChanged)
                _activeChecklist = null;

            // Not awaited here; RunOverlayAsync receives the navigation work together with a
            // label.
            RunOverlayAsync(() => EnterNavigationModeAsync(roomChanged), "ShowOverlayAsync");

            // Queued at Background priority, so the live connect attempt runs after pending
            // higher-priority dispatcher work such as input and rendering.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () => _ = TryConnectInspectionLiveAsync("overlay"));
        }

        private void BtnCloseChecklistOverlay_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        public void DisconnectInspectionLive()
        {
            // Swapping in null first means a second concurrent call sees null and does nothing,
            // and the field is already clear before the old source is cancelled.
            var c = Interlocked.Exchange(ref _liveCts, null);
            try
            {
                // The finally block disposes the source even when Cancel throws from a registered
                // callback.
                c?.Cancel();
            }
            finally
            {
                c?.Dispose();
            }
        }

        #endregion

        #region Sidebar navigation

        /// <summary>
        /// Live checklists sync: POST trigger first, then background trigger.
        /// </summary>
        private async Task TryConnectInspectionLiveAsync(string reason)
        {
            // Every failure is swallowed, so callers can fire and forget this task without it ever
            // surfacing an error.
            try
            {
                // Returns when the app is shutting down, the CRX link is offline, no root is set,
                // or _live is already non-null, so a call while _live is set does nothing.
                if (Application.Current == null ||
                    Application.Current.Dispatcher.HasShutdownStarted ||
                    !MainWindow._crxOnline ||
                    string.IsNullOrWhiteSpace(_crxRootTrim) ||
                    _live != null)
                    return;

                // A room switch in progress also stops the attempt;
                // OnNavigationOverlayCrxOnlineAsync checks the same flag.
                if (MainWindow._isCrxRoomSwitching)
                    return;

                var (cookie, uname) = ResolveSessionCredentials();
                // At least a cookie or a user name is needed; with both blank there is nothing to
                // send.
                if (string.IsNullOrWhiteSpace(cookie) && string.IsNullOrWhiteSpace(uname))
                    return;

                // When the HTTP trigger is skipped, the roster is still reloaded once with a plain
                // list fetch so it does not go stale.
                if (InspectionLiveChecklistUts.ShouldSkipHttpTrigger())
                {
                    WorkspaceInspectionLiveLog.Info(
                        $"{reason}: skipping HTTP trigger (recent UpdateInspectionChecklists or still in backoff). ws={LiveWebSocketStateLabel} tutc={InspectionLiveChecklistUts.EffectiveFloorUnixSeconds():F6}");
                    _ = RefreshChecklistRosterOnceAsync();
                    return;
                }

                // Holds at most one entry, the current room with its floor timestamp. It stays
                // empty when the room is unset or the floor is not above 1e-9, so a zero floor
                // sends no room.
                var admitted = new List<(string W, string D, double Uts)>();
                if (!string.IsNullOrWhiteSpace(_project) && !string.IsNullOrWhiteSpace(_division))
                {
                    var uts = InspectionLiveChecklistUts.EffectiveFloorUnixSeconds();
                    if (uts > 1e-9)
                        admitted.Add((_project.Trim(), _division.Trim(), uts));
                }

                // ConfigureAwait(true) resumes on the UI thread, which the shutdown check and the
                // UI work that follow rely on.
                var (trigger, fatalAuth, fatalMsg) = await TryTriggerInspectionLiveAdmittedAsync(cookie, uname, admitted).ConfigureAwait(true);
                // The app may have started shutting down while the trigger was awaited.
                if (Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted)
                    return;

                // A fatal auth result only logs and stops; no roster fallback is attempted.
                if (fatalAuth)
                {
                    CrxRelayDebugLog.Log($"CRX INSPECTION LIVE {trigger}: HTTP reason={reason}");
                    return;
                }

                if (trigger)
                {
                    // The live loop gets the floor timestamp read again at this point, which may
                    // differ from the one sent with the trigger.
                    await TryConnectInspectionLiveLoopAsync(cookie ?? "", uname, InspectionLiveChecklistUts.EffectiveFloorUnixSeconds()).ConfigureAwait(true);
                }
                else
                {
                    // Trigger refused: log it and fall back to a single roster reload.
                    CrxRelayDebugLog.Log($"CRX INSPECTION LIVE {trigger}: HTTP reason={reason}");
                    _ = RefreshChecklistRosterOnceAsync();
                }
            }
            catch
            {
                /* ignore */
            }
        }

        private async Task OnNavigationOverlayCrxOnlineAsync(bool online)
        {
            // Runs when the CRX online state changes. Going offline does nothing here; going
            // online re-runs TryConnectInspectionLiveAsync only when a room and a root are set and
            // no room switch is under way.
            if (Application.Current?.Dispatcher.HasShutdownStarted == true)
                return;

            if (!online || MainWindow._isCrxRoomSwitching)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_project) || string.IsNullOrWhiteSpace(_division))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_crxRootTrim))
            {
                return;
            }

            // The inner task is discarded, so this await ends once the connect attempt has
            // started, not when it finishes.
            await Dispatcher.InvokeAsync(() =>
                _ = TryConnectInspectionLiveAsync("OnNavigationOverlayCrxOnlineAsync"));
        }

        #endregion

        #region Roster view

        /// <summary>Shows or hides the switcher grid rows and rebinds card visibility per <see cref="_switchSummaryMode"/>.</summary>
        private void UpdateChecklistSwitcherLayout()
        {
            if (PnlChecklistSwitcher == null)
                return;

            var vis = _switchSummaryMode ? Visibility.Visible : Visibility.Collapsed;
            var host = WorkspaceChecklistHost;
            if (host != null)
            {
                // Only the four known panes are touched and other host children keep their
                // visibility. The switcher takes the summary-mode state, while the loading,
                // creator and detail panes are collapsed.
                foreach (var fe in host.Children)
                {
                    if (fe is not FrameworkElement child)
                        continue;
                    if (!ReferenceEquals(child, SvChecklistSwitcher) &&
                        !ReferenceEquals(child, PnlLoadingState) &&
                        !ReferenceEquals(child, PnlCreatorMode) &&
                        !ReferenceEquals(child, PnlDetailMode))
                        continue;
                    child.Visibility = ReferenceEquals(child, SvChecklistSwitcher) ? vis : Visibility.Collapsed;
                }
            }
        }

        /// <summary>Populate the scrollable card grid with current <see cref="_checklists"/> (already ordered New→In progress→Submitted; signed-off appended after detector pass).</summary>
        private void RenderSwitcherBar()
        {
            // Layout comes first, then the card panel is emptied, so every call rebuilds all cards
            // from scratch.
            UpdateChecklistSwitcherLayout();
            PnlChecklistSwitcher.Children.Clear();

            var ws = WorkspaceListingMemory.Instance.Load();
            // The room key is the stored workspace's ProjectCode, or _project when that is null;
            // it selects which room's ITP scope flag applies.
            var roomKey = ws.ProjectCode ?? _project;
            var nav = WorkspaceListingMemory.Instance.GetRoomInspectionNav(roomKey);
            var inItpScopeSwitcher = nav.InItpScopeMode;

            if (_switchSummaryMode)
            {
                SvChecklistSwitcher.Visibility = Visibility.Visible;
                PnlLoadingState.Visibility = Visibility.Collapsed;

                // Counts use the ITP-filtered list, so the subtitle matches the cards shown. For 5
                // filtered checklists of which 2 are "signed_off", it reads "3 open, 2 complete".
                var filtered = FilterSwitcherChecklistsByItp(_checklists);
                var openN = filtered.Count(c => !string.Equals(Normalize(c.Status), "signed_off", StringComparison.OrdinalIgnoreCase));
                var doneN = filtered.Count(c => string.Equals(Normalize(c.Status), "signed_off", StringComparison.OrdinalIgnoreCase));
                TxtChecklistTaskSubtitle.Text = inItpScopeSwitcher
                    ? $"ITP scope — {openN} open, {doneN} complete"
                    : $"{openN} open, {doneN} complete";

                // An empty filtered list shows one empty-state element and no cards.
                if (!filtered.Any())
                {
                    PnlChecklistSwitcher.Children.Add(BuildChecklistEmptyState());
                    return;
                }

                foreach (var chk in filtered)
                    PnlChecklistSwitcher.Children.Add(BuildChecklistSummaryCard(chk));
            }
            else
            {
                // Outside summary mode the grid is hidden and the loading panel takes its place.
                SvChecklistSwitcher.Visibility = Visibility.Collapsed;
                PnlLoadingState.Visibility = Visibility.Visible;
                TxtChecklistTaskSubtitle.Text = inItpScopeSwitcher
                    ? "ITP scope — loading…"
                    : "Loading...";
            }
        }

        private void SwitcherChecklistCard_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be a boxed int; any other Tag, such as a string id, is ignored.
            if (sender is not Button { Tag: int checklistId })
                return;
            RunOverlayAsync(() => LoadChecklistDetailAsync(checklistId, null), "SwitchChecklist");
        }

        private void BtnRefreshChecklists_Click(object sender, RoutedEventArgs e)
        {
            // Refresh returns to the switcher and restores the session. Templates are fetched from
            // the server only when ShouldRefreshServerTemplates says so.
            RunOverlayAsync(() => LoadChecklistsAsync(resumeSwitcherAfter: true,
                                                      restoreSession: true,
                                                      refreshServer: ShouldRefreshServerTemplates()), "RefreshChecklists");
        }

        /// <summary>Used when WebSocket sync needs only GET /api/inspection/checklists (no template bootstrap).</summary>
        private async Task RefreshChecklistRosterOnceAsync()
        {
            // Errors are swallowed because this runs fire-and-forget from live sync, where nothing
            // awaits it.
            try
            {
                if (Application.Current?.Dispatcher.HasShutdownStarted == true)
                    return;
                UiReadyGate.Track("bootstrap.checklist_roster");
                // refreshServer is false, so only the checklist list is reloaded and the template
                // bootstrap is left alone.
                await LoadChecklistsAsync(resumeSwitcherAfter: true, restoreSession: true, refreshServer: false).ConfigureAwait(true);
            }
            catch
            {
                /* shutdown / busy */
            }
        }

        private void BtnShowTemplateCreator_Click(object sender, RoutedEventArgs e)
        {
            // Dispatched so the async body runs on the UI thread; the returned operation is not
            // awaited.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                // Opening the creator always drops any ITP scope and refreshes the scope banner.
                ItpScopeSession.ClearScope();
                UpdateItpScopeBanner();
                ShowCreatorPendingChanges();

                // No server refresh needed: reset the search and trade pill and rebuild the
                // creator straight away.
                if (!ShouldRefreshServerTemplates())
                {
                    _creatorSearch = "";
                    _creatorTradeFilter = "all";
                    TxtTemplateSearch.Text = "";
                    BuildCreatorCheckpointDefinitions();
                    RenderCreatorTradeFilterPills();
                    PresetCreatorWmsSourceCount(_creatorWmsSources.Count);
                    RenderCreatorTemplates();
                    return;
                }

                // Starts the load without awaiting it, then waits for the bootstrap through
                // WaitForServerBootstrapAsync(4) and checks again.
                RunOverlayAsync(() => LoadChecklistsAsync(resumeSwitcherAfter: false,
                                                          restoreSession: true,
                                                          refreshServer: true), "OpenCreatorLoadChecklists");
                await WaitForServerBootstrapAsync(4);

                // Same reset as above, reached when the bootstrap arrived during the wait.
                if (!ShouldRefreshServerTemplates())
                {
                    _creatorSearch = "";
                    _creatorTradeFilter = "all";
                    TxtTemplateSearch.Text = "";
                    BuildCreatorCheckpointDefinitions();
                    RenderCreatorTradeFilterPills();
                    PresetCreatorWmsSourceCount(_creatorWmsSources.Count);
                    RenderCreatorTemplates();
                    return;
                }

                // Still not loaded after the wait, so the creator is not rebuilt and the user is
                // asked to retry.
                MessageBox.Show(
                    "Inspection library data has not finished loading from the server yet. Wait a moment and try again.\n\nIf this persists, open Refresh checklists on the roster first.",
                    "Template source",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            });
        }

        #endregion

        #region Creator modes, templates, folders

        private void BtnCreateModeLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Creator modes are refused while a snapshot preview is active.
            if (_isSnapshotPreview)
            {
                ToastRequested?.Invoke("Snapshot preview is active. Choose a specific checklist first.", true);
                return;
            }
            // Library mode. This handler and the WMS handler set the same panes and differ only in
            // _creatorMode and in which button gets the active style.
            _creatorMode = CreatorMode.MyTemplates;
            WorkspaceChecklistHost.Visibility = Visibility.Visible;
            _currentMode = InspectionViewMode.Creator;
            PnlCreatorMode.Visibility = Visibility.Visible;
            PnlCreatorSearchRow.Visibility = Visibility.Visible;
            PnlCreatorTradeFiltersSlot.Visibility = Visibility.Visible;
            LstCreatorSources.Visibility = Visibility.Collapsed;
            LstCreatorTemplates.Visibility = Visibility.Visible;
            BtnCreateModeLibrary.Style = (Style)FindResource("CreatorModeLibraryActiveBtn");
            BtnCreateModeWms.Style = (Style)FindResource("CreatorModeWmsBtn");
            RenderCreatorTemplates();
        }

        private void BtnCreateModeWms_Click(object sender, RoutedEventArgs e)
        {
            if (_isSnapshotPreview)
            {
                ToastRequested?.Invoke("Snapshot preview is active. Choose a specific checklist first.", true);
                return;
            }
            // WMS mode also starts on the templates list; DisplayWmsSchedulerUi switches to the
            // sources list once a file is loaded.
            _creatorMode = CreatorMode.WmsSchedule;
            WorkspaceChecklistHost.Visibility = Visibility.Visible;
            _currentMode = InspectionViewMode.Creator;
            PnlCreatorMode.Visibility = Visibility.Visible;
            PnlCreatorSearchRow.Visibility = Visibility.Visible;
            PnlCreatorTradeFiltersSlot.Visibility = Visibility.Visible;
            LstCreatorSources.Visibility = Visibility.Collapsed;
            LstCreatorTemplates.Visibility = Visibility.Visible;
            BtnCreateModeLibrary.Style = (Style)FindResource("CreatorModeLibraryBtn");
            BtnCreateModeWms.Style = (Style)FindResource("CreatorModeWmsActiveBtn");
            RenderCreatorTemplates();
        }

        private void CreatorTradeFilterPill_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the trade token. Pills are re-rendered so the active one is marked,
            // then the card grid is filtered.
            if (sender is not Button { Tag: string trade })
                return;
            _creatorTradeFilter = trade;
            RenderCreatorTradeFilterPills();
            RenderCreatorTemplates();
        }

        private void TxtTemplateSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke re-renders the card grid; a null Text counts as empty.
            _creatorSearch = TxtTemplateSearch.Text ?? "";
            RenderCreatorTemplates();
        }

        private void LstCreatorTemplates_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The scope control is placed relative to the templates list, so it is repositioned
            // whenever the list resizes.
            PositionChecklistScopeControlOnBanner();
        }

        /// <summary>Adjust WMS source card looks and switch to the file-upload state.</summary>
        private void DisplayWmsSchedulerUi(string? excelFileName)
        {
            // Switches from the templates list to the sources list and hides the trade pills.
            LstCreatorSources.Visibility = Visibility.Visible;
            LstCreatorTemplates.Visibility = Visibility.Collapsed;
            SvCreatorWmsSources.Visibility = Visibility.Visible;
            PnlCreatorTradeFiltersSlot.Visibility = Visibility.Collapsed;

            if (!string.IsNullOrWhiteSpace(excelFileName))
            {
                // Shows the file as "name - Loaded"; the summary counts the sources list items as
                // they are at this moment.
                TxtWmsUploadedFileName.Text = (excelFileName ?? "").Trim() + " - Loaded";
                TxtTemplateSelectionSummary.Text = $"{LstCreatorSources.Items.Count} WMS schedule row(s) from Excel";

                // When _true_mep is 1, rows whose Sheet is 2 or more are removed. Iterating a
                // ToList copy lets the loop remove items from _creatorWmsSources.
                if (_true_mep == 1)
                    foreach (var item in _creatorWmsSources.ToList())
                    {
                        if (item.Sheet >= 2)
                            _creatorWmsSources.Remove(item);
                    }
                PresetCreatorWmsSourceCount(_creatorWmsSources.Count);
            }
            else
            {
                // No file: show placeholder text, and reset the selected schedules to an empty
                // list.
                TxtWmsUploadedFileName.Text = "Import Excel schedule to activate";
                TxtTemplateSelectionSummary.Text = "Export MS Excel sheet from Primavera P6 and click Browse to import the elements";
                PresetCreatorWmsSourceCount(0);
            }
        }

        /// <summary>Keep totalTemplates consistent (catalog counts all use the same field).</summary>
        private void PresetCreatorWmsSourceCount(int rowCount)
        {
            // A count of zero replaces _selectedSchedules with a new empty list. Any other count
            // keeps the current list instance unchanged, so the number itself is never stored.
            _selectedSchedules = rowCount == 0 ? new List<WmsScheduleRowDto>() : _selectedSchedules;
        }

        #endregion

        #region Creator checkpoint rows and Custom Task mode

        /// <summary>Route from the synthetic "Custom Task" card (only shown in MyTemplates mode when the trade pill is "All Tasks").
        /// Hides the templates list + trade pills, shows the Custom Task authoring grid, updates footer copy.</summary>
        private void ShowCustomTaskModeInCreatorPane()
        {
            // Shows the sources pane in place of the templates list and hides the trade pills.
            LstCreatorSources.Visibility = Visibility.Visible;
            LstCreatorTemplates.Visibility = Visibility.Collapsed;
            PnlCreatorTradeFiltersSlot.Visibility = Visibility.Collapsed;

            // The template id is cleared before re-rendering, so no library template stays chosen.
            _selectedTemplateId = -1;

            RenderCreatorTemplates();

            // Each authored definition becomes an item with result "pending" and no measurement,
            // inspector or photos. Tolerance, spec reference, sampling and acceptance fields are
            // carried across, and IsHoldPoint is always false.
            var converted = _creatorCheckpointDefinitionsLive?
                .Select(d => new InspectionChecklistItemDto(Id: d.Id, Section: d.Section, Text: d.Text,
                    Result: "pending", Remark: null, PhotoPath: null,
                    Photos: new List<string>(),
                    CreatedAt: null, UpdatedAt: null,
                    Tolerance: d.Tolerance,
                    SpecReference: d.SpecReference,
                    NumberOfSamples: d.NumberOfSamples,
                    SamplingFrequency: d.SamplingFrequency,
                    AcceptanceCriteria: d.AcceptanceCriteria,
                    MeasuredValue: null,
                    InspectedBy: null,
                    InspectedAt: null,
                    IsHoldPoint: false))
                .ToList() ?? new List<InspectionChecklistItemDto>();

            // The unsaved checklist uses id -1, and both item-count slots take the converted
            // count, so 4 definitions give 4 in each.
            _activeChecklist = new InspectionChecklistDetailDto(-1, "Custom Task (unsaved)", null,
                _project ?? "", _division ?? "", "", "in_progress", 0, 0, 0,
                converted.Count, converted.Count, DateTime.Now, DateTime.Now, converted, null);

            PnlLoadingState.Visibility = Visibility.Collapsed;
            SvChecklistSwitcher.Visibility = Visibility.Collapsed;
            // Summary reads, for example, "4 task(s) - New", or uses 0 when the definitions
            // collection is null.
            TxtTemplateSelectionSummary.Text = $"{_creatorCheckpointDefinitionsLive?.Count ?? 0} task(s) - New";
        }

        /// <summary>Force the creator pane back to trade-camp mode: shows the Library/WMS mode switch buttons and the
        /// search box again, hides the Custom Task authoring grid and the trade pills. Called only after a successful
        /// POST so the user can immediately start exploring the camps for their next task.</summary>
        private void RestoreCreatorTradeCampMode()
        {
            // Each pane is null-checked before it is made visible.
            if (PnlCreatorMode != null)
            {
                PnlCreatorMode.Visibility = Visibility.Visible;
            }

            if (PnlCreatorSearchRow != null)
            {
                PnlCreatorSearchRow.Visibility = Visibility.Visible;
            }

            if (PnlCreatorTradeFiltersSlot != null)
            {
                PnlCreatorTradeFiltersSlot.Visibility = Visibility.Visible;
            }
        }

        #endregion

        #region Checklist detail surface

        /// <summary>Ref badges from bootstrap template catalog, or local <see cref="_templates"/>, unioned in display order.</summary>
        private List<string> MergedTemplateRefBadges()
        {
            // The server catalog wins only when a bootstrap exists, came from the server and has
            // at least one template; its badges are trimmed and de-duplicated ignoring case, with
            // blanks kept. The local fallback also drops blanks. In either path, "A1", " a1 " and
            // "B" give "A1" and "B".
            if (_serverBootstrap != null && _serverBootstrap.FromEvtarelServer != null && _serverBootstrap.Templates.Count > 0)
                return _serverBootstrap.Templates.Select(t => (t.RefBadge ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return _templates.Select(t => (t.RefBadge ?? "").Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private async void CheckpointMeasuredBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                var tb = sender as TextBox;
                // The row view model travels in the text box Tag; without it nothing is saved.
                if (tb?.Tag is not ChecklistCheckpointRowVm vm)
                    return;
                // Any failure while saving becomes a toast instead of escaping this async void
                // handler.
                await vm.PersistMeasuredAfterEditorCommitAsync().ConfigureAwait(true);
            }
            catch
            {
                ToastRequested?.Invoke("Could not save measurement", true);
            }
        }

        private async void CheckpointMeasuredBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            // Only Shift+Enter commits; plain Enter is left to the text box.
            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                return;
            // The key is consumed and keyboard focus cleared before the save starts.
            e.Handled = true;
            Keyboard.ClearFocus();
            try
            {
                var tb = sender as TextBox;
                if (tb?.Tag is ChecklistCheckpointRowVm vm)
                    await vm.PersistMeasuredAfterEditorCommitAsync().ConfigureAwait(true);
            }
            catch
            {
                ToastRequested?.Invoke("Could not save measurement", true);
            }
        }

        private async void CheckpointRemarkBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                var tb = sender as TextBox;
                if (tb?.Tag is not ChecklistCheckpointRowVm vm)
                    return;
                await vm.PersistRemarkAfterEditorCommitAsync();
            }
            catch
            {
                ToastRequested?.Invoke("Could not save note", true);
            }
        }

        private async void CheckpointRemarkBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                return;
            e.Handled = true;
            Keyboard.ClearFocus();
            try
            {
                var tb = sender as TextBox;
                if (tb?.Tag is ChecklistCheckpointRowVm vm)
                    await vm.PersistRemarkAfterEditorCommitAsync();
            }
            catch
            {
                ToastRequested?.Invoke("Could not save note", true);
            }
        }

        private async void BtnPassSectionHeader_Click(object sender, RoutedEventArgs e)
        {
            // Interactive checkbox click: don't bubble up to the outer card's hit-area handler
            // (which would try to toggle the section collapse while we're marking all as pass).
            e.Handled = true;
            // The section view model comes from the button Tag; with no open checklist there is
            // nothing to mark.
            if (sender is not Button { Tag: ChecklistSectionHeaderVm sectionVm })
                return;
            if (_activeChecklist == null)
                return;

            // Checked before any local change, so a click while offline leaves the section
            // untouched.
            if (!CrxRelayService.IsCrxReachable())
            {
                ToastRequested?.Invoke("CRX offline - cannot reach EVTAREL.Live server.", true);
                return;
            }

            var (ck, un) = ResolveSessionCredentials();
            var sectionName = sectionVm.SectionName;
            // Captured so later steps, including the background task, work on this checklist even
            // if _activeChecklist changes meanwhile.
            var chk = _activeChecklist;

            // Gather the items still awaiting a decision in this section. Anything already pass/fail
            // is preserved - avoids clobbering earlier inspector work just because the user re-ticked.
            var changedItems = (chk.Items ?? new List<InspectionChecklistItemDto>())
                .Where(i => string.Equals(i.Section, sectionName, StringComparison.OrdinalIgnoreCase)
                         && (string.IsNullOrWhiteSpace(i.Result) ||
                             string.Equals(i.Result, "pending", StringComparison.OrdinalIgnoreCase)))
                .ToList();

            if (changedItems.Count == 0)
            {
                // Still refresh counters - covers the "all items already pass, tick is redundant" case.
                sectionVm.Recalculate();
                return;
            }

            // Optimistic local update so the UI snaps to the filled state immediately.
            var syntheticUts = ChecklistBackend.DateTimeToWireUts(DateTime.Now).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Each data item, and its row view model when _checkpointVmsById has one, is switched
            // to pass.
            foreach (var item in changedItems)
            {
                item.Result = "pass";
                item.UpdatedAt = syntheticUts;
                if (_checkpointVmsById.TryGetValue(item.Id, out var itemVm))
                    itemVm.ApplyResult("pass");
            }

            sectionVm.Recalculate();
            // Stats are recomputed from all items, then status from the stats and the previous
            // status, before the badge, header and switcher show them.
            chk.Stats = InspectionChecklistLogic.ComputeStats(chk.Items);
            chk.Status = InspectionChecklistLogic.ComputeStatus(chk.Stats, chk.Status);
            SyncSummaryBadgeInList(chk);
            UpdateDetailHeaderStats();
            if (!string.Equals(_detailFilter, "all", StringComparison.OrdinalIgnoreCase))
                RenderDetailView();
            if (PnlDetailMode.Visibility != Visibility.Visible)
                RenderSwitcherBar();

            // Fire-and-forget server update; on failure the section is put back to pending.
            _ = Task.Run(async () =>
            {
                try
                {
                    foreach (var item in changedItems)
                    {
                        await _api.UpdateChecklistItemResultAsync(chk.Id, item.Id, "pass", null, ck, un, default);
                    }
                }
                catch
                {
                    // UI state is only changed back on the dispatcher.
                    _ = Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (var item in changedItems)
                        {
                            item.Result = "pending";
                            if (_checkpointVmsById.TryGetValue(item.Id, out var itemVm))
                                itemVm.ApplyResult("pending");
                        }

                        // Every header whose section name matches, ignoring case, is recalculated.
                        foreach (var header in _sectionHeaderVms)
                        {
                            if (string.Equals(header.SectionName, sectionName, StringComparison.OrdinalIgnoreCase))
                                header.Recalculate();
                        }

                        chk.Stats = InspectionChecklistLogic.ComputeStats(chk.Items);
                        chk.Status = InspectionChecklistLogic.ComputeStatus(chk.Stats, chk.Status);
                        SyncSummaryBadgeInList(chk);
                        UpdateDetailHeaderStats();
                        if (!string.Equals(_detailFilter, "all", StringComparison.OrdinalIgnoreCase))
                            RenderDetailView();
                        if (PnlDetailMode.Visibility != Visibility.Visible)
                            RenderSwitcherBar();

                        ToastRequested?.Invoke("Some server updates failed - pull to refresh to resync.", true);
                    }));
                }
            });
        }

        private async void BtnCheckpointNcr_Click(object sender, RoutedEventArgs e)
        {
            // The event is marked handled first so the enclosing card does not also react; as with
            // the other checkpoint buttons, the row view model must be in the Tag.
            e.Handled = true;

            if (sender is not Button { Tag: ChecklistCheckpointRowVm vm })
                return;

            await vm.OpenNcrForCheckpointAsync().ConfigureAwait(true);
        }

        private async void BtnCheckpointPass_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (sender is not Button { Tag: ChecklistCheckpointRowVm vm })
                return;

            // The result strings sent by these buttons are "pass", "fail" and "na".
            await vm.ApplyResultAsync("pass").ConfigureAwait(true);
        }

        private async void BtnCheckpointFail_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button { Tag: ChecklistCheckpointRowVm vm })
                return;
            await vm.ApplyResultAsync("fail").ConfigureAwait(true);
        }

        private async void BtnCheckpointNa_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button { Tag: ChecklistCheckpointRowVm vm })
                return;
            await vm.ApplyResultAsync("na").ConfigureAwait(true);
        }

        private async void BtnCheckpointPhoto_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button { Tag: ChecklistCheckpointRowVm vm })
                return;
            await vm.AttachPhotoForCheckpointAsync().ConfigureAwait(true);
        }

        private async void BtnCheckpointNote_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button { Tag: ChecklistCheckpointRowVm vm })
                return;
            await vm.AddNoteForCheckpointAsync().ConfigureAwait(true);
        }

        #endregion

        #region Dossier detail view

        private void CreatorTemplateCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border b || b.Tag == null)
                return;
            // The Tag is read as a string, so both the sentinel and numeric ids can be handled.
            var raw = Convert.ToString(b.Tag);

            if (string.Equals(raw, CustomTaskCardTag, StringComparison.Ordinal))
            {
                ShowCustomTaskModeInCreatorPane();
                return;
            }

            // Non-numeric or negative tags are ignored.
            if (!int.TryParse(raw, out var id) || id < 0)
                return;
            _selectedTemplateId = id;

            RenderCreatorTemplates();

            // Each factory row for the template goes through Clone before it replaces the creator
            // definitions.
            ReplaceCreatorCheckpointDefinitions(
                GetCheckpointFactoryRowsForTemplate(id).Select(c => c.Clone()).ToList());
            // Choosing a library template clears the selected WMS schedules.
            PresetCreatorWmsSourceCount(0);
            UpdateItpScopeBanner();
        }

        #endregion

        #region Detail sub pills

        private void DetailFilterPill_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string filter })
                return;
            // The filter value from the pill Tag triggers a full detail re-render, as does the tab
            // value below.
            _detailFilter = filter;
            RenderDetailView();
        }

        private void DetailSubTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string tab })
                return;
            _detailTab = tab;
            RenderDetailView();
        }

        private void BuildCreatorCheckpointDefinitions()
        {
            // Drops a stale server bootstrap and catalog and clears the definitions and WMS rows
            // before the creator is rendered.
            if (ShouldRefreshServerTemplates())
            {
                _serverBootstrap = null;
                _catalogTemplates = new();
                _schedulePrefixes = new();
            }
            ReplaceCreatorCheckpointDefinitions(new List<InspectionCheckpointDefinition>());
            _rawPrimaryRows = new List<WmsScheduleRowDto>();
            _selectedSchedules = new List<WmsScheduleRowDto>();
            PresetCreatorWmsSourceCount(0);
            TxtTemplateSelectionSummary.Text = "Templates are loaded from the Master library (checklists must include roomCode). If empty, import Excel under WMS import or check network.";
            RenderCreatorTemplates();
        }

        private void ToggleOverlayFieldAlwaysExpanded()
        {
            ChecklistShellPresenter.PresentVisibility(chassis: InspectionWorkspaceChrome.Field);
            SetTaskPaneHeaderContext();
        }

        private void SetTaskPaneHeaderContext()
        {
            // The add-in name and version feed the second subtitle row in every mode.
            var (addin, version) = ChecklistBootstrapService.ResolveAddinDisplayMeta();
            if (string.Equals(_viewMode switch
                { 0 => "navigate", 1 => "details", 2 => "field", 3 => "create", _ => "" },
                "details", StringComparison.OrdinalIgnoreCase))
            {
                // _viewMode 1 shows "Details — project", adding "/division" unless the division is
                // empty or "general". Project "P1" with division "east" gives "Details — P1/east".
                TxtTaskPaneSubtitle.Text =
                    $"Details \u2014 {_project}" + (string.IsNullOrEmpty(_division) || string.Equals(_division, "general", StringComparison.OrdinalIgnoreCase) ? "" : $"/{_division}");
            }
            else if (string.Equals(_viewMode switch
                     { 0 => "navigate", 1 => "details", 2 => "field", 3 => "create", _ => "" },
                     "create", StringComparison.OrdinalIgnoreCase))
            {
                // _viewMode 3 shows the add-in name and version; 0, 2 and any other value show
                // "ITP".
                TxtTaskPaneSubtitle.Text = $"Add-in {addin} ({version})";
            }
            else
            {
                TxtTaskPaneSubtitle.Text = "ITP";
            }
            TxtTaskPaneSubtitleRow2.Text =
                $"Add-in {addin} ({version})";
        }

        #endregion
    }
}
