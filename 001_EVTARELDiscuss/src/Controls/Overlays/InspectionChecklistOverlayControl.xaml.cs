/*
 * Drives the inspection checklist panel for one task. LoadForTaskAsync stores the task's project,
 * task and thread identifiers, clears per-task state and hands off to RefreshAllAsync.
 * RefreshAllAsync fetches templates and the task's checklists in parallel, then loads one
 * checklist's detail or falls back to the creator. A shared _loadGeneration counter is bumped by
 * every load, switch and close, and each awaited call drops its reply if the counter moved on, so
 * a slow response never overwrites newer state. The creator offers a trade-filtered template
 * library or a method statement source, and ResetTransientCachesOnClose releases thumbnails, row
 * view models and grids when the control unloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class InspectionChecklistOverlayControl : UserControl
    {
        /// <summary>Soft cap to avoid unbounded RAM growth when revisiting many checklists.</summary>
        private const int MaxCachedPhotoThumbnails = 48;

        /// <summary>
        /// Set once in the constructor, which throws ArgumentNullException on null, so every load
        /// calls it without further checks.
        /// </summary>
        private readonly DiscussApiClient _api;
        /// <summary>
        /// Null is passed straight through, together with the project file, to the checklist and
        /// source queries.
        /// </summary>
        private int? _projectId;
        /// <summary>
        /// Reset to false whenever a new task is loaded.
        /// </summary>
        private bool _forceConcreteTab;

        public event Action? CloseRequested;

        /// <summary>
        /// Returns 0 when no checklist detail is loaded, so 0 means no active checklist.
        /// </summary>
        public int ActiveChecklistId => _activeChecklist?.Id ?? 0;
        public string ActiveChecklistExportFileName(string format)
        {
            if (_activeChecklist == null)
            {
                // With nothing loaded the name is generic: "docx" in any letter case gives
                // "Checklist.docx", and any other value, including null or "xlsx", gives
                // "Checklist.pdf".
                return "Checklist." + (string.Equals(format, "docx", StringComparison.OrdinalIgnoreCase) ? "docx" : "pdf");
            }

            return BuildSafeExportFilename(_activeChecklist, format);
        }
        public event Action<string>? PostSummaryRequested;
        public event Func<int, string, string, Task<bool>>? PublishDocumentToChatRequested;
        public event Action<string, bool>? ToastRequested;
        /// <summary>
        /// Raised from RefreshAllAsync with the fetched list, only after a list call succeeds and
        /// is still the current generation.
        /// </summary>
        public event Action<List<InspectionChecklistSummaryDto>>? ChecklistsUpdated;

        // Metadata binding parameters
        private string _projectFile = string.Empty;
        /// <summary>
        /// Every metadata field is normalised to an empty string on load and never holds null, so
        /// the subtitle and the blank checks in RefreshAllAsync need no null tests.
        /// </summary>
        private string _projectName = string.Empty;
        private string _taskId = string.Empty;
        private string _taskWbs = string.Empty;
        private string _taskName = string.Empty;
        private string _threadId = string.Empty;

        /// <summary>
        /// Replaced only when the template call succeeds; a failed call keeps the previous list,
        /// which the creator still renders.
        /// </summary>
        private List<InspectionTemplateDto> _templates = new();
        /// <summary>
        /// PrepareCreatorDefaults clears this and refills it with up to three recommended template
        /// ids.
        /// </summary>
        private readonly HashSet<int> _selectedTemplateIds = new();
        /// <summary>
        /// Last successful list result; its first entry is the fallback when no preferred checklist
        /// is found.
        /// </summary>
        private List<InspectionChecklistSummaryDto> _taskChecklists = new();
        /// <summary>
        /// Set only after a detail call for the current generation returns an item, and cleared
        /// when the task has no checklists.
        /// </summary>
        private InspectionChecklistDetailDto? _activeChecklist;

        // Creator selector state
        private string _creatorTradeFilter = "all";
        /// <summary>
        /// Any value other than "wms" is treated as library mode by ApplyCreatorModeVisibility.
        /// </summary>
        private string _creatorMode = "library"; // "library" or "wms"
        private List<WmsSourceItemDto> _wmsSources = new();
        private WmsSourceItemDto? _selectedWmsSource;
        /// <summary>
        /// The upload handler clears _selectedWmsSource whenever a file is chosen, and in the
        /// footer an uploaded path takes precedence over a selected source.
        /// </summary>
        private string _uploadedWmsFilePath = string.Empty;

        // Detail tab state
        private string _detailFilter = "all";
        /// <summary>
        /// Both detail settings return to "all" and "checkpoints" on every task load.
        /// </summary>
        private string _detailTab = "checkpoints";

        // Tracks which checkpoints have a remark expanded. Session-only — cleared
        // when a new task is loaded.
        private readonly HashSet<int> _expandedRemarkItemIds = new();

        /// <summary>
        /// Bound once as ItemsSource in the constructor; these collections are cleared and refilled
        /// but never replaced, so the bindings stay attached.
        /// </summary>
        private readonly RangeObservableCollection<ChecklistTemplateRowGroup> _creatorTemplateRows = new();
        private readonly RangeObservableCollection<object> _checkpointStreamItems = new();
        private readonly RangeObservableCollection<ChecklistPhotoRowGroup> _dossierPhotoRows = new();
        /// <summary>
        /// Lookups over the checkpoint stream rows; cleared together with the stream when the
        /// control closes.
        /// </summary>
        private readonly Dictionary<int, ChecklistCheckpointRowVm> _checkpointVmsById = new();
        private readonly List<ChecklistSectionHeaderVm> _sectionHeaderVms = new();
        /// <summary>
        /// Decoded thumbnails keyed by id, with _photoThumbLru holding their use order; the two are
        /// always cleared together on task load and on close.
        /// </summary>
        private readonly Dictionary<int, BitmapSource> _photoThumbCache = new();
        private readonly LinkedList<int> _photoThumbLru = new();
        /// <summary>
        /// Initial and maximum count are both 4, so at most four holders pass at once.
        /// </summary>
        private readonly SemaphoreSlim _photoDecodeGate = new(4, 4);
        /// <summary>
        /// Swapped out atomically by CancelPhotosLoadCts, so a pending photo load is cancelled and
        /// disposed once.
        /// </summary>
        private CancellationTokenSource? _photosLoadCts;
        /// <summary>
        /// Fires at background priority 120 ms after starting; its tick stops the timer before
        /// re-rendering, so each start yields a single render.
        /// </summary>
        private readonly DispatcherTimer _templateSearchDebounceTimer;
        /// <summary>
        /// Both column counts start at two, matching the wide layout chosen by
        /// ResolveDossierGridColumns.
        /// </summary>
        private int _creatorColumns = 2;
        private int _photoColumns = 2;
        private bool _isSavingTemplate;   // debounce guard: prevents double-tap on Save Template
        private bool _isPublishingChecklist; // debounce guard: prevents double-click on Publish Live
        /// <summary>
        /// Captured by async work before awaiting and compared afterwards; any mismatch means a
        /// newer load or a close happened, and the stale reply is discarded.
        /// </summary>
        private int _loadGeneration;
        // Session-only (never persisted); cleared when a new task is loaded or the overlay closes.
        private readonly HashSet<string> _passingSections = new(StringComparer.OrdinalIgnoreCase);
        // Responsive dossier grids; their column count is updated when the detail body resizes.
        private readonly List<UniformGrid> _responsiveDossierGrids = new();

        /// <summary>
        /// True when a checklist's status (case-insensitive) means it is read-only. The
        /// backend canonical state is "signed_off".
        /// Extracted as a pure predicate so it is unit-testable.
        /// </summary>
        internal static bool IsStatusSignedOff(string? status) =>
            string.Equals(status, "signed_off", StringComparison.OrdinalIgnoreCase);

        // Read-only latch for the loaded checklist.
        private bool IsActiveChecklistSignedOff => _activeChecklist is not null && IsStatusSignedOff(_activeChecklist.Status);

        /// <summary>
        /// Wraps fire-and-forget handlers: any exception is logged through the diagnostic logger
        /// and shown as an error toast instead of being lost in the discarded task.
        /// </summary>
        private async Task RunOverlayAsync(Func<Task> action, string context)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", context, ex, null);
                // The true flag marks the toast as an error, as in every failure toast in this
                // control.
                ToastRequested?.Invoke(ex.Message, true);
            }
        }

        /// <summary>
        /// Like RunOverlayAsync, but disables the trigger while the action runs; a click on an
        /// already disabled trigger returns at once, so an action never starts twice in parallel.
        /// </summary>
        private async Task RunChecklistActionAsync(UIElement? trigger, Func<Task> action, string context)
        {
            if (trigger != null && !trigger.IsEnabled)
            {
                return;
            }

            if (trigger != null)
            {
                trigger.IsEnabled = false;
            }

            try
            {
                await action();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("checklists", context, ex, null);
                ToastRequested?.Invoke(ex.Message, true);
            }
            finally
            {
                if (trigger != null)
                {
                    // Re-enabled in finally so the control becomes usable again after success or
                    // failure.
                    trigger.IsEnabled = true;
                }
            }
        }

        internal static string BuildSafeNcrFilename(string? ncrCode, int ncrId)
        {
            // Slashes and ".." become underscores first, e.g. "ncr/01..A" turns into "ncr_01_A".
            string name = (ncrCode ?? string.Empty).Replace('/', '_').Replace('\\', '_').Replace("..", "_");
            // Every character that Path.GetInvalidFileNameChars reports is also replaced with an
            // underscore.
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }

            // Leading and trailing spaces, dots and underscores are removed; "../" becomes ".._",
            // then "__", then an empty string.
            name = name.Trim(' ', '.', '_');
            // An empty result falls back to the id, so the code "../" with id 7 yields
            // "NCR_7.pdf".
            if (string.IsNullOrWhiteSpace(name))
            {
                name = $"NCR_{ncrId}";
            }

            return name + ".pdf";
        }

        private int ResolveDossierGridColumns()
        {
            // Prefers the scroll viewer's viewport width, then its actual width, then the
            // control's own width.
            double width = SvDetailBody != null && SvDetailBody.ViewportWidth > 0
                ? SvDetailBody.ViewportWidth
                : (SvDetailBody != null && SvDetailBody.ActualWidth > 0 ? SvDetailBody.ActualWidth : ActualWidth);

            // Below 520 gives one column; a width of 0, before layout, gives two. Example: a
            // viewport of 480 yields 1 and a viewport of 700 yields 2.
            return width > 0 && width < 520 ? 1 : 2;
        }

        private void SvDetailBody_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Applies the same 520 threshold to the new outer size of the detail body.
            int columns = e.NewSize.Width < 520 ? 1 : 2;
            foreach (var grid in _responsiveDossierGrids)
            {
                // Only grids whose count differs are updated, which avoids needless re-layout.
                if (grid.Columns != columns)
                {
                    grid.Columns = columns;
                }
            }
        }

        /// <summary>
        /// Binds the three lists to their long-lived collections before anything fills them, then
        /// sets up the search debounce and the unload cleanup.
        /// </summary>
        public InspectionChecklistOverlayControl(DiscussApiClient api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            InitializeComponent();
            LstCreatorTemplates.ItemsSource = _creatorTemplateRows;
            LstCheckpoints.ItemsSource = _checkpointStreamItems;
            LstDossierPhotos.ItemsSource = _dossierPhotoRows;

            _templateSearchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(120),
            };
            _templateSearchDebounceTimer.Tick += (_, _) =>
            {
                _templateSearchDebounceTimer.Stop();
                RenderCreatorTemplates();
            };

            // Unloading runs the close cleanup, which also bumps the generation, so any load still
            // in flight discards its reply.
            Unloaded += (_, _) => ResetTransientCachesOnClose();
            // The field-tests card asks for the concrete log through TabRequested; that forces concrete mode.
            TabRequested += key => { if (key == "concrete") _forceConcreteTab = true; _detailTab = key; RenderDetailView(); };
            // Rendered at construction so the trade chips exist before any task is loaded.
            RenderCreatorTradeFilterPills();
        }

        /// <summary>
        /// Releases per-open state. Called on close so the control does not keep decoded bitmaps
        /// or dossier row VMs alive while hidden (many thumbnails across revisit visits otherwise).
        /// </summary>
        internal void ResetTransientCachesOnClose()
        {
            // Bumped first, so async loads still running when the control unloads see a stale
            // generation and stop.
            _loadGeneration++;
            _passingSections.Clear();
            _templateSearchDebounceTimer.Stop();
            CancelPhotosLoadCts();
            _photoThumbCache.Clear();
            _photoThumbLru.Clear();
            _dossierPhotoRows.Clear();
            _checkpointStreamItems.Clear();
            _checkpointVmsById.Clear();
            _sectionHeaderVms.Clear();
            _creatorTemplateRows.Clear();
            if (PnlDossierTabHost != null)
                PnlDossierTabHost.Children.Clear();
            _responsiveDossierGrids.Clear();
        }

        private void CancelPhotosLoadCts()
        {
            // Takes the source and nulls the field in one step, so two callers cannot cancel and
            // dispose the same instance.
            var old = Interlocked.Exchange(ref _photosLoadCts, null);
            if (old == null)
                return;
            // Exceptions from cancelling or disposing are swallowed so the cleanup always runs to
            // the end.
            try { old.Cancel(); } catch { /* ignore */ }
            try { old.Dispose(); } catch { /* ignore */ }
        }

        // ==========================================
        // API load routines and refresh state handlers
        // ==========================================

        public Task LoadForTaskAsync(int? projectId, string projectFile, string projectName, string taskId, string taskWbs, string taskName, string? threadId)
        {
            // Bumped before any field changes, which invalidates replies still pending for the
            // previous task.
            _loadGeneration++;
            _passingSections.Clear();
            _projectId = projectId;
            _projectFile = projectFile ?? string.Empty;
            _projectName = projectName ?? string.Empty;
            _taskId = taskId ?? string.Empty;
            _taskWbs = taskWbs ?? string.Empty;
            _taskName = taskName ?? string.Empty;
            _threadId = threadId ?? string.Empty;

            _detailFilter = "all";
            _detailTab = "checkpoints";
            _forceConcreteTab = false;
            // Remark expansions, passing sections and photo caches belong to the previous task and
            // are dropped here.
            _expandedRemarkItemIds.Clear();
            CancelPhotosLoadCts();
            _photoThumbCache.Clear();
            _photoThumbLru.Clear();
            _dossierPhotoRows.Clear();

            // Example: project "Tower A", WBS "1.2" and task "Slab" give "Tower A · [1.2] Slab";
            // with an empty project, the leading " · " is trimmed, leaving "[1.2] Slab".
            string wbsPrefix = string.IsNullOrWhiteSpace(_taskWbs) ? string.Empty : $"[{_taskWbs}] ";
            TxtChecklistTaskSubtitle.Text = $"{_projectName} · {wbsPrefix}{_taskName}".Trim(' ', '·');

            // The active checklist is not cleared here, so RefreshAllAsync first tries its id and
            // discards it if the new task's list lacks it.
            return RefreshAllAsync(null, true);
        }

        public async Task RefreshAllAsync(int? preferChecklistId = null, bool showSpinner = true)
        {
            // The fresh generation is passed into LoadChecklistDetailAsync, so the detail load
            // belongs to this refresh and does not bump the counter again.
            int gen = ++_loadGeneration;
            if (showSpinner)
            {
                SetViewMode(true, false, false);
            }

            // Fire the two independent calls in parallel.
            var templateTask = _api.GetInspectionTemplatesAsync(taskName: _taskName, taskWbs: _taskWbs);
            var listTask = _api.GetTaskChecklistsAsync(
                projectId: _projectId,
                projectFile: _projectFile,
                taskId: string.IsNullOrWhiteSpace(_taskId) ? null : _taskId,
                threadId: string.IsNullOrWhiteSpace(_threadId) ? null : _threadId);

            // WhenAll waits for both calls, and an exception from either one propagates to the
            // caller.
            await Task.WhenAll(templateTask, listTask);

            if (gen != _loadGeneration)
            {
                return;
            }

            // Reading Result does not block, because both tasks have already completed.
            var templatesResult = templateTask.Result;
            if (templatesResult.Ok)
            {
                _templates = templatesResult.Templates;
            }

            var listResult = listTask.Result;
            // A failed list shows the creator with whatever templates are loaded, without
            // resetting the creator defaults.
            if (!listResult.Ok)
            {
                ToastRequested?.Invoke(listResult.Error, true);
                SetViewMode(false, true, false);
                RenderCreatorTemplates();
                return;
            }

            _taskChecklists = listResult.Checklists;
            ChecklistsUpdated?.Invoke(_taskChecklists);
            RenderSwitcherBar();

            // Example: a preferred id of 12 missing from list [5, 9] falls back to 5; no preferred
            // id with active checklist 9 keeps 9; an empty list leaves null and opens the creator.
            int? targetId = preferChecklistId ?? _activeChecklist?.Id;
            if (targetId.HasValue && _taskChecklists.All(c => c.Id != targetId.Value))
            {
                targetId = null;
            }

            if (targetId == null && _taskChecklists.Count > 0)
            {
                targetId = _taskChecklists[0].Id;
            }

            if (targetId != null)
            {
                await LoadChecklistDetailAsync(targetId.Value, gen);
            }
            else
            {
                // Clearing the active checklist first makes PrepareCreatorDefaults hide the cancel
                // button, because there is nothing to go back to.
                _activeChecklist = null;
                PrepareCreatorDefaults();
                SetViewMode(false, true, false);
            }
        }

        private async Task LoadChecklistDetailAsync(int checklistId, int? expectedGen = null)
        {
            // Without an expected generation (a user switch), a new one is taken, and every
            // earlier pending load becomes stale.
            int gen = expectedGen ?? ++_loadGeneration;
            var result = await _api.GetChecklistDetailAsync(checklistId);
            if (gen != _loadGeneration)
            {
                return;
            }

            // On failure the creator opens, but the previous active checklist is kept, so the
            // cancel button stays available.
            if (!result.Ok || result.Checklist == null)
            {
                ToastRequested?.Invoke(result.Error, true);
                PrepareCreatorDefaults();
                SetViewMode(false, true, false);
                return;
            }

            _activeChecklist = result.Checklist;
            // The switcher is re-rendered after the active checklist is set, so the highlight
            // moves to the new pill.
            RenderSwitcherBar();
            RenderDetailView();
            SetViewMode(false, false, true);
        }

        private void SetViewMode(bool loading, bool creator, bool detail)
        {
            PnlLoadingState.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            PnlCreatorMode.Visibility = creator ? Visibility.Visible : Visibility.Collapsed;
            PnlDetailMode.Visibility = detail ? Visibility.Visible : Visibility.Collapsed;

            // The show-creator button is hidden only while the creator itself is visible.
            BtnShowTemplateCreator.Visibility = creator ? Visibility.Collapsed : Visibility.Visible;

            if (creator)
            {
                // Only creator mode sets the badge here; other modes leave its text and colours
                // unchanged.
                TxtActiveStatusBadge.Text = _templates.Count > 0 ? $"{_templates.Count} TRADES" : "31 TRADES";
                // SetResourceReference keeps the brushes bound to their resource keys, so a change
                // to those resources updates the pill.
                BdrActiveStatusPill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.BlueBg");
                BdrActiveStatusPill.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.BlueSoft");
                TxtActiveStatusBadge.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.BlueFg");
            }
        }

        // ==========================================
        // Switcher tabs bar
        // ==========================================

        private void RenderSwitcherBar()
        {
            // The bar is rebuilt from scratch on each call, so stale buttons and their handlers
            // are dropped.
            PnlChecklistSwitcher.Children.Clear();
            // Shown only when there are two or more checklists.
            SvChecklistSwitcher.Visibility = _taskChecklists.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var cl in _taskChecklists)
            {
                bool isActive = _activeChecklist != null && _activeChecklist.Id == cl.Id;
                var btn = new Button
                {
                    Height = 26,
                    Padding = new Thickness(11, 0, 11, 0),
                    Margin = new Thickness(0, 0, 6, 0),
                    Style = (Style)FindResource(isActive ? "BluePillButtonStyle" : "PillButtonStyle"),
                    Tag = cl.Id,
                    Content = $"{cl.RefCode} ({cl.Stats.Passed}/{cl.Stats.Total})"
                };
                // The id is read back from Tag; the switch runs through RunOverlayAsync, so
                // failures become toasts, and it takes a new generation.
                btn.Click += (s, args) =>
                {
                    if (s is Button b && b.Tag is int cid)
                    {
                        _ = RunOverlayAsync(() => LoadChecklistDetailAsync(cid), "SwitchChecklist");
                    }
                };
                PnlChecklistSwitcher.Children.Add(btn);
            }
        }

        // ==========================================
        // Creator Selector Implementation
        // ==========================================

        private void PrepareCreatorDefaults()
        {
            // Resets every creator choice, so reopening the creator always starts in library mode
            // with all trades shown.
            _creatorTradeFilter = "all";
            _creatorMode = "library";
            _selectedWmsSource = null;
            _uploadedWmsFilePath = string.Empty;
            
            if (TxtWmsUploadedFileName != null)
                TxtWmsUploadedFileName.Text = "Extracts steps, tolerances & specs into Checklist + Companion Landscape ITP";

            ApplyCreatorModeVisibility();

            TxtTemplateSearch.Text = string.Empty;
            _selectedTemplateIds.Clear();
            // Pre-select first 3 recommended items if available
            foreach (var t in _templates.Where(t => t.Recommended).Take(3))
            {
                _selectedTemplateIds.Add(t.Id);
            }

            // Cancel is offered only when a loaded checklist exists to return to.
            BtnCancelCreator.Visibility = _activeChecklist != null ? Visibility.Visible : Visibility.Collapsed;

            RenderCreatorTradeFilterPills();
            RenderCreatorTemplates();
        }

        private void ApplyCreatorModeVisibility()
        {
            bool isWms = _creatorMode == "wms";

            if (BtnCreateModeLibrary != null)
                BtnCreateModeLibrary.Style = (Style)FindResource(isWms ? "ChecklistFilterChipStyle" : "ChecklistFilterChipActiveStyle");
                
            if (BtnCreateModeWms != null)
                BtnCreateModeWms.Style = (Style)FindResource(isWms ? "ChecklistFilterChipActiveStyle" : "ChecklistFilterChipStyle");

            if (PnlCreatorLibControls != null)
                PnlCreatorLibControls.Visibility = isWms ? Visibility.Collapsed : Visibility.Visible;
                
            if (LstCreatorTemplates != null)
                LstCreatorTemplates.Visibility = isWms ? Visibility.Collapsed : Visibility.Visible;
                
            if (SvCreatorWmsSources != null)
                SvCreatorWmsSources.Visibility = isWms ? Visibility.Visible : Visibility.Collapsed;

            // Dynamic footer label text
            if (isWms)
            {
                // Footer precedence is the uploaded file name, then the selected source title,
                // then a prompt. Library mode leaves the footer and the button label unchanged
                // here.
                string baseText = !string.IsNullOrWhiteSpace(_uploadedWmsFilePath) 
                    ? "Uploaded WMS: " + Path.GetFileName(_uploadedWmsFilePath) 
                    : (_selectedWmsSource != null ? "WMS Source: " + _selectedWmsSource.DisplayTitle : "Choose a WMS file or approved document");
                TxtCreatorFooterSummary.Text = baseText;
                TxtGenerateChecklistLabel.Text = "Generate from WMS";
            }
        }

        private void RenderCreatorTradeFilterPills()
        {
            if (PnlCreatorTradeFilters == null)
            {
                return;
            }

            PnlCreatorTradeFilters.Children.Clear();
            // "all" is the sentinel for no filter and is compared case-insensitively with the
            // current filter.
            var trades = new[] { "all", "Site & Civil", "Substructure", "Structural", "Architectural", "MEP", "Safety", "Testing & Commissioning", "Handover & Occupancy" };
            
            foreach (var trade in trades)
            {
                bool isActive = string.Equals(_creatorTradeFilter, trade, StringComparison.OrdinalIgnoreCase);
                // Long trade names get short chip labels, e.g. "Testing & Commissioning" shows as
                // "T&C", while the full name stays in the tooltip and the Tag.
                string displayLabel = trade switch 
                { 
                    "all" => "All Trades", 
                    "Testing & Commissioning" => "T&C", 
                    "Handover & Occupancy" => "Handover", 
                    _ => trade 
                };
                var btn = new Button
                {
                    Content = displayLabel,
                    ToolTip = trade == "all" ? "Show all 31 lifecycle trades" : trade,
                    Style = (Style)FindResource(isActive ? "ChecklistFilterChipActiveStyle" : "ChecklistFilterChipStyle"),
                    Tag = trade
                };
                // A click stores the trade from Tag, then redraws the chips so the active style
                // moves, then refilters the templates.
                btn.Click += (s, args) =>
                {
                    if (s is Button b && b.Tag is string t)
                    {
                        _creatorTradeFilter = t;
                        RenderCreatorTradeFilterPills();
                        RenderCreatorTemplates();
                    }
                };
                PnlCreatorTradeFilters.Children.Add(btn);
            }
        }

        private void BtnCreateModeLibrary_Click(object sender, RoutedEventArgs e)
        {
            _creatorMode = "library";
            ApplyCreatorModeVisibility();
            // Re-renders so the template list reflects the current search and trade filter after
            // returning from WMS mode.
            RenderCreatorTemplates();
        }

        private void BtnCreateModeWms_Click(object sender, RoutedEventArgs e)
        {
            _creatorMode = "wms";
            ApplyCreatorModeVisibility();
            // Visibility flips first, so the sources area appears at once while the list loads in
            // the background.
            _ = RunOverlayAsync(LoadAndRenderWmsSourcesAsync, nameof(BtnCreateModeWms_Click));
        }

        private void BtnUploadWmsFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Approved Method Statement (.pdf or .docx)",
                Filter = "Method Statement Documents (*.pdf;*.docx)|*.pdf;*.docx"
            };

            // ShowDialog returns a nullable bool; only an explicit true with a file name counts,
            // so cancelling keeps the previous selection.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                _uploadedWmsFilePath = dlg.FileName;
                // An upload replaces any server source selection, so only one source is active at
                // a time.
                _selectedWmsSource = null;
                if (TxtWmsUploadedFileName != null)
                    TxtWmsUploadedFileName.Text = "Selected: " + Path.GetFileName(_uploadedWmsFilePath);
                    
                ApplyCreatorModeVisibility();
                RenderWmsSourceCards();
            }
        }

        private async Task LoadAndRenderWmsSourcesAsync()
        {
            if (PnlWmsSourcesHost == null)
            {
                return;
            }

            // Reads the generation without bumping it, so opening this list does not cancel a
            // running checklist load, but a task change or a close during the call discards the
            // reply.
            int gen = _loadGeneration;
            PnlWmsSourcesHost.Children.Clear();
            var loading = new TextBlock { Text = "Loading approved WMS documents & templates...", FontSize = 11.5 };
            loading.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Text.Muted");
            PnlWmsSourcesHost.Children.Add(loading);

            var res = await _api.GetWmsSourcesAsync(projectId: _projectId, projectFile: _projectFile);
            if (gen != _loadGeneration)
            {
                return;
            }

            // On failure the host is emptied and the previously loaded _wmsSources is kept
            // unchanged.
            if (!res.Ok)
            {
                ToastRequested?.Invoke(res.Error, true);
                PnlWmsSourcesHost.Children.Clear();
                return;
            }

            // Stored before rendering, so the cards are built from the latest successful reply.
            _wmsSources = res.Rows;
            RenderWmsSourceCards();
        }
    }
}
