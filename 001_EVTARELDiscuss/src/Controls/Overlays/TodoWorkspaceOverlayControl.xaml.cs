/*
 * Drives a to-do panel. The task list handed in by the host is kept in _allTodos, narrowed by
 * status tab, project, category and search text in ApplyFilters, and flattened into section-header
 * and card rows that LstTodos binds to through _visibleRows. Every filter change ends in
 * ApplyFilters, whether it comes from a tab click, a dropdown, the debounced search box, a
 * keyboard shortcut or a host call, and ApplyFilters swaps the bound rows only when they differ.
 * While code itself sets dropdown selections or search text, _suppressFilterEvents is raised so
 * the change handlers do not filter half-updated state. Other helpers keep the sliding tab pill,
 * the header's frosted backdrop and shadow, and the filter-row widths in step with layout and
 * scrolling, and all task changes go out to the host as events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class TodoWorkspaceOverlayControl : UserControl
    {
        /// <summary>
        /// None of these events touch _allTodos here, so the visible list changes only when the
        /// host passes fresh data to SetTodos.
        /// </summary>
        public event Action? CloseRequested;
        public event Action? SyncRequested;
        /// <summary>
        /// The argument is the active project filter id when it is positive, otherwise null, so All
        /// Projects and Personal Only both give null.
        /// </summary>
        public event Action<int?>? NewTodoRequested;
        public event Action<DiscussTodoItem>? ToggleCompleteRequested;
        public event Action<DiscussTodoItem>? EditRequested;
        /// <summary>
        /// When anything is subscribed to DeleteConfirmRequested, DeleteRequested is not raised at
        /// all (see RequestDeleteConfirmation).
        /// </summary>
        public event Action<DiscussTodoItem>? DeleteConfirmRequested;
        public event Action<DiscussTodoItem>? DeleteRequested;
        public event Action? ClearCompletedRequested;
        /// <summary>
        /// Raised only when the sort button is clicked, because SetSortMode fires it only when
        /// raiseChanged is true.
        /// </summary>
        public event Action<DiscussTodoSortMode>? SortModeChanged;

        internal DiscussTodoSortMode SelectedSortMode => _selectedSortMode;

        /// <summary>
        /// Flat rows bound to LstTodos: on the All tab, section headers come before their cards,
        /// and on other tabs there are cards only. ApplyFilters rebuilds it, and each row also
        /// carries its keyboard-selection flag.
        /// </summary>
        private readonly RangeObservableCollection<DiscussTodoDisplayRow> _visibleRows = new();

        /// <summary>
        /// Every task from the last SetTodos call, unfiltered. The counts and ApplyFilters are both
        /// computed from it.
        /// </summary>
        private List<DiscussTodoItem> _allTodos = new();

        private DiscussTodoFilterTab _selectedTab = DiscussTodoFilterTab.All;
        /// <summary>
        /// Null means no project filter, -1 means personal tasks (no project or an id of zero or
        /// less), and a positive value keeps only that project.
        /// </summary>
        private int? _selectedProjectFilterId;
        private DiscussTodoSortMode _selectedSortMode = DiscussTodoSortMode.Recent;
        /// <summary>
        /// Empty means no category filter. Otherwise it is trimmed and compared to each task's
        /// Category, ignoring case.
        /// </summary>
        private string _selectedCategory = string.Empty;
        private string _searchQuery = string.Empty;
        /// <summary>
        /// LocalId of the card picked with the arrow keys, compared ignoring case. BuildDisplayRows
        /// clears it when the card is filtered out of view.
        /// </summary>
        private string? _keyboardSelectedLocalId;
        /// <summary>
        /// Raised while code sets combo selections or search text itself, so the SelectionChanged
        /// and TextChanged handlers do not run ApplyFilters partway through an update.
        /// </summary>
        private bool _suppressFilterEvents = false;
        private bool _isSearchExpanded = false;
        private bool _isScrolledPastTop;
        /// <summary>
        /// The backdrop is paused while either this flag or _isInteractiveResizeActive is set (see
        /// UpdateTodoBackdropSuspendedState).
        /// </summary>
        private bool _isTodoBackdropScrollSuspended;
        private bool _isInteractiveResizeActive;
        private readonly SmoothScrollController _smoothScroller;
        /// <summary>
        /// One-shot timer that every scroll movement restarts, so the backdrop resumes 140 ms after
        /// the last movement.
        /// </summary>
        private readonly DispatcherTimer _todoBackdropScrollSettleTimer;
        /// <summary>
        /// One-shot timer that delays filtering until typing has paused for 110 ms.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Local date of the last SetTodos call. It starts at DateTime's default value, so the
        /// first call always counts as a day change.
        /// </summary>
        private DateTime _lastTodoRefreshDay;

        /// <summary>
        /// Cached ScrollViewer from the ListBox template, looked up on first need by
        /// EnsureTodosScrollViewer.
        /// </summary>
        private ScrollViewer? _todosScrollViewer;

        /// <summary>
        /// Guards against nested calls into SyncTodoTabIndicator.
        /// </summary>
        private bool _isSyncingTodoTabIndicator;
        /// <summary>
        /// True once the pill has been placed by measurement, and false after the unmeasured
        /// fallback path ran.
        /// </summary>
        private bool _lastTodoTabWasSlide;
        private Button? _lastActiveTodoTabButton;
        /// <summary>
        /// NaN means no pill position has been recorded, which forces the next measured sync to
        /// move the pill.
        /// </summary>
        private double _lastTodoTabX = double.NaN;
        private double _lastTodoTabW = double.NaN;

        internal int? SelectedProjectFilterIdForTests => _selectedProjectFilterId;
        internal DiscussTodoFilterTab SelectedTabForTests => _selectedTab;

        /// <summary>
        /// Index 0 has an empty Tag, which ApplyFilters treats as no category filter. The
        /// constructor and both resets select that entry.
        /// </summary>
        private static readonly IReadOnlyList<DiscussTodoCategoryOption> CategoryFilterOptions = new DiscussTodoCategoryOption[]
        {
            new DiscussTodoCategoryOption(string.Empty, "All Types"),
            new DiscussTodoCategoryOption("Site", "Site"),
            new DiscussTodoCategoryOption("Planning", "Planning"),
            new DiscussTodoCategoryOption("Inspection", "Inspection"),
            new DiscussTodoCategoryOption("Meeting", "Meeting"),
            new DiscussTodoCategoryOption("General", "General")
        };

        /// <summary>
        /// The SmoothScrollController, the two timers and the category combo are set up before the
        /// first tab and sort sync, because those syncs read the named parts created by
        /// InitializeComponent.
        /// </summary>
        public TodoWorkspaceOverlayControl()
        {
            InitializeComponent();
            // Bound once here; later updates replace the contents of this same collection, so the
            // binding is never reassigned.
            LstTodos.ItemsSource = _visibleRows;
            // The scroller gets the list, a lazy ScrollViewer lookup, a check that lets it act
            // only while the overlay is visible, and a callback that pauses the header backdrop
            // while it scrolls.
            _smoothScroller = new SmoothScrollController(
                LstTodos,
                EnsureTodosScrollViewer,
                () => TodoWorkspaceOverlay.Visibility == Visibility.Visible,
                SuspendTodoBackdropForScroll,
                28d,
                18d,
                false,
                false);
            _smoothScroller.Attach();

            _todoBackdropScrollSettleTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(140)
            };
            // Stopping inside Tick makes the timer fire once per Start.
            _todoBackdropScrollSettleTimer.Tick += (_, _) =>
            {
                _todoBackdropScrollSettleTimer.Stop();
                SetTodoBackdropScrollSuspended(false);
            };

            _searchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(110)
            };
            // Also one-shot: the pending search is applied once and the timer waits for the next
            // keystroke.
            _searchDebounceTimer.Tick += (_, _) =>
            {
                _searchDebounceTimer.Stop();
                ApplyFilters();
            };

            // Selecting index 0 fires CmbFilterCategory_SelectionChanged. Suppression keeps that
            // from filtering during construction, and _selectedCategory already starts empty,
            // which matches the first option.
            _suppressFilterEvents = true;
            _searchDebounceTimer.Stop();
            try
            {
                CmbFilterCategory.ItemsSource = CategoryFilterOptions;
                CmbFilterCategory.SelectedIndex = 0;
            }
            finally
            {
                _suppressFilterEvents = false;
            }
            SyncTodoTabIndicator(false);
            UpdateSortButtonUi();
        }

        /// <summary>
        /// Builds the project dropdown as All Projects and Personal Only followed by the given
        /// options whose id is positive. For input ids 5, 0, null and 7 the list is All, Personal,
        /// 5, 7. Selection uses preferredProjectId, or the current filter when that is null, and
        /// falls back to All Projects when no entry matches. So if the filter was 7 and 7 is no
        /// longer offered, the filter becomes null.
        /// </summary>
        internal void SetProjectOptions(IReadOnlyList<DiscussTodoProjectOption> options, int? preferredProjectId = null, bool applyFilters = true)
        {
            // Assigning ItemsSource and SelectedItem fires SelectionChanged. It is muted here, and
            // _selectedProjectFilterId is set directly from the chosen option below.
            _suppressFilterEvents = true;
            _searchDebounceTimer.Stop();
            try
            {
                var combined = new List<DiscussTodoProjectOption>
                {
                    new DiscussTodoProjectOption((int?)null, "All Projects"),
                    new DiscussTodoProjectOption(-1, "Personal Only")
                };
                // A null options list still yields the two fixed entries.
                if (options != null)
                {
                    foreach (var opt in options)
                    {
                        if (opt.ProjectId.HasValue && opt.ProjectId.Value > 0)
                        {
                            combined.Add(opt);
                        }
                    }
                }

                CmbFilterProject.ItemsSource = combined;

                // A preferred id of -1 selects Personal Only. A null preferred id cannot force All
                // Projects; it keeps the current filter instead.
                int? targetFilter = preferredProjectId ?? _selectedProjectFilterId;
                var selected = combined.FirstOrDefault(o => o.ProjectId == targetFilter) ?? combined[0];
                CmbFilterProject.SelectedItem = selected;
                _selectedProjectFilterId = selected.ProjectId;
            }
            finally
            {
                _suppressFilterEvents = false;
            }
            // Callers that will also call SetTodos can pass false to avoid a second filter pass.
            if (applyFilters)
            {
                ApplyFilters();
            }
        }

        /// <summary>
        /// Resets the tab, project, category and search filters but keeps the sort mode. The pill
        /// is moved without animation and the list is filtered once at the end.
        /// </summary>
        internal void ResetFiltersForWorkspaceSwitch()
        {
            _suppressFilterEvents = true;
            _searchDebounceTimer.Stop();
            try
            {
                _selectedProjectFilterId = null;
                _selectedTab = DiscussTodoFilterTab.All;
                _selectedCategory = string.Empty;
                _searchQuery = string.Empty;
                // ItemsSource is null until SetProjectOptions has run, in which case the project
                // combo is skipped. Otherwise its first entry is All Projects.
                if (CmbFilterProject?.ItemsSource is IEnumerable<DiscussTodoProjectOption> projects)
                {
                    DiscussTodoProjectOption? all = projects.FirstOrDefault();
                    if (all != null)
                    {
                        CmbFilterProject.SelectedItem = all;
                    }
                }

                if (CmbFilterCategory != null && CmbFilterCategory.Items.Count > 0)
                {
                    CmbFilterCategory.SelectedIndex = 0;
                }

                // Clearing the search text fires TextChanged, which updates _searchQuery but does
                // not filter while suppression is on.
                TryCollapseInlineSearch();
            }
            finally
            {
                _suppressFilterEvents = false;
            }

            SyncTodoTabIndicator(false);
            UpdateWorkspaceCountsAndClearButton();
            ApplyFilters();
        }

        /// <summary>
        /// Incoming items keep their order. An item whose LocalId matches an existing one with
        /// equal saved values reuses the existing object; a new or changed item is taken as given.
        /// For example, if A is unchanged and B's title changed, old A and new B end up in the
        /// list. Reuse matters because HasSameDisplayRows compares tasks by reference, so an
        /// unchanged list avoids replacing the rows.
        /// </summary>
        internal void SetTodos(IReadOnlyList<DiscussTodoItem> todos)
        {
            // Reuse existing item objects when their saved values are
            // unchanged; changed items are replaced by the incoming object.
            var existingById = new Dictionary<string, DiscussTodoItem>(_allTodos.Count, StringComparer.Ordinal);
            foreach (var existing in _allTodos)
            {
                // TryAdd keeps the first object when the current list holds duplicate LocalIds.
                existingById.TryAdd(existing.LocalId, existing);
            }

            // Reused items call RefreshTimeComputedProperties only when the local date has changed
            // since the last call. Incoming replacements always call it.
            DateTime todayLocal = DateTime.Today;
            bool dayChanged = todayLocal != _lastTodoRefreshDay;
            var next = new List<DiscussTodoItem>(todos?.Count ?? 0);
            foreach (DiscussTodoItem incoming in todos ?? Array.Empty<DiscussTodoItem>())
            {
                // Null entries are dropped, and a null list is treated as empty.
                if (incoming == null)
                {
                    continue;
                }

                if (existingById.TryGetValue(incoming.LocalId, out DiscussTodoItem? current) &&
                    current.HasSameSavedValues(incoming))
                {
                    if (dayChanged)
                    {
                        current.RefreshTimeComputedProperties();
                    }

                    next.Add(current);
                }
                else
                {
                    incoming.RefreshTimeComputedProperties();
                    next.Add(incoming);
                }
            }

            _lastTodoRefreshDay = todayLocal;
            _allTodos = next;
            // Counts come from all tasks, so they are updated before filtering and do not depend
            // on it.
            UpdateWorkspaceCountsAndClearButton();
            ApplyFilters();
        }

        /// <summary>
        /// The open, completed and overdue counts cover every task and ignore the active filters.
        /// The Clear button shows only on the Completed tab when at least one task is completed,
        /// and the red dot shows on the Overdue tab while any task is overdue.
        /// </summary>
        private void UpdateWorkspaceCountsAndClearButton()
        {
            int openCount = _allTodos.Count(t => !t.IsCompleted);
            int completedCount = _allTodos.Count(t => t.IsCompleted);
            int overdueCount = _allTodos.Count(t => t.IsOverdue);

            TxtTodoWorkspaceCount.Text = openCount == 1 ? "1 open" : $"{openCount} open";

            BtnClearCompleted.Visibility = _selectedTab == DiscussTodoFilterTab.Completed && completedCount > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Visibility is changed only when it differs, so the deferred pill re-sync below is
            // queued only when the dot actually appears or disappears.
            bool currentlyOverdueVis = EllOverdueTabDot.Visibility == Visibility.Visible;
            bool shouldBeOverdueVis = overdueCount > 0;
            if (currentlyOverdueVis != shouldBeOverdueVis)
            {
                EllOverdueTabDot.Visibility = shouldBeOverdueVis ? Visibility.Visible : Visibility.Collapsed;
                // Dot visibility changes the segment width. Re-measure and slide the
                // pill without animating once layout has run.
                _ = Dispatcher.InvokeAsync(() => SyncTodoTabIndicator(false), DispatcherPriority.Loaded);
            }

            // Showing or hiding the Clear button changes the width that UpdateFilterRowSizing can
            // hand out.
            UpdateFilterRowSizing();
        }

        /// <summary>
        /// Filters are applied in order (tab, project, category, search) as lazy LINQ stages that
        /// run once at ToList. The Today tab (OnTrack) keeps every open task that is not overdue,
        /// not only those due today. Urgent keeps open tasks whose Priority is URGENT or HIGH,
        /// ignoring case.
        /// </summary>
        private void ApplyFilters()
        {
            IEnumerable<DiscussTodoItem> candidates = _allTodos;

            // Status filter (tabs). All uses the sectioned layout; the other tabs use
            // the triage layout sorted into a single group.
            candidates = _selectedTab switch
            {
                DiscussTodoFilterTab.Overdue => candidates.Where(t => t.IsOverdue),
                DiscussTodoFilterTab.OnTrack => candidates.Where(t => !t.IsCompleted && !t.IsOverdue),
                DiscussTodoFilterTab.Urgent => candidates.Where(t =>
                    !t.IsCompleted && (
                        string.Equals(t.Priority, "URGENT", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(t.Priority, "HIGH", StringComparison.OrdinalIgnoreCase))),
                DiscussTodoFilterTab.Completed => candidates.Where(t => t.IsCompleted),
                _ => candidates,
            };

            // Project dropdown filter
            if (_selectedProjectFilterId == -1)
            {
                // A null filter, or one that is neither -1 nor positive, applies no project
                // filter.
                candidates = candidates.Where(t => !t.ProjectId.HasValue || t.ProjectId.Value <= 0);
            }
            else if (_selectedProjectFilterId.HasValue && _selectedProjectFilterId.Value > 0)
            {
                int targetPid = _selectedProjectFilterId.Value;
                candidates = candidates.Where(t => t.ProjectId == targetPid);
            }

            // Category dropdown filter
            if (!string.IsNullOrWhiteSpace(_selectedCategory))
            {
                string cat = _selectedCategory.Trim();
                candidates = candidates.Where(t => string.Equals(t.Category, cat, StringComparison.OrdinalIgnoreCase));
            }

            // Search query filter
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                // The query is trimmed, and a task matches when its title, description or project
                // name contains it, ignoring case.
                string q = _searchQuery.Trim();
                candidates = candidates.Where(t =>
                    t.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    t.Description.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    t.ProjectName.Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            // Materialized once so BuildDisplayRows can sort the list in place and the empty check
            // reads an exact count.
            var filtered = candidates.ToList();

            // Build the multi-layer group/section display row list
            var flatRows = BuildDisplayRows(filtered);
            // When the new rows equal the bound rows, nothing is replaced and the list keeps its
            // scroll position. Before a replacement, the running smooth scroll is stopped so it
            // does not continue over content that is about to change.
            if (!HasSameDisplayRows(flatRows))
            {
                StopSmoothScroll();
                _visibleRows.ReplaceRange(flatRows);
            }

            bool isEmpty = filtered.Count == 0;
            PnlTodosEmpty.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            LstTodos.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;

            if (isEmpty)
            {
                // An empty workspace invites creating a first task, while an empty filtered view
                // invites resetting filters. EmptyTodosCard_ActionClick picks its branch with the
                // same _allTodos.Count test.
                if (_allTodos.Count == 0)
                {
                    EmptyTodosCard.Title = "You're all caught up";
                    EmptyTodosCard.Subtitle =
                        "Click + New To-Do or right-click any chat message to turn it into a tracked To-Do synced across PC and Android.";
                    EmptyTodosCard.ActionText = "Create First To-Do";
                }
                else
                {
                    EmptyTodosCard.Title = _selectedTab switch
                    {
                        DiscussTodoFilterTab.Overdue => "No overdue tasks",
                        DiscussTodoFilterTab.Completed => "No completed tasks yet",
                        DiscussTodoFilterTab.Urgent => "No urgent tasks",
                        DiscussTodoFilterTab.OnTrack => "Nothing scheduled today",
                        _ => "No matching To-Dos",
                    };
                    EmptyTodosCard.Subtitle = "Adjust your active filter tabs, dropdowns, or search query to view other tasks.";
                    EmptyTodosCard.ActionText = "Reset Filters";
                }
            }
        }
        private bool HasSameDisplayRows(IReadOnlyList<DiscussTodoDisplayRow> rows)
        {
            if (rows.Count != _visibleRows.Count)
            {
                return false;
            }

            for (int index = 0; index < rows.Count; index++)
            {
                DiscussTodoDisplayRow existing = _visibleRows[index];
                DiscussTodoDisplayRow incoming = rows[index];
                if (!ReferenceEquals(existing.Todo, incoming.Todo) ||
                    existing.IsSectionHeader != incoming.IsSectionHeader ||
                    existing.SectionTitle != incoming.SectionTitle ||
                    existing.SectionCount != incoming.SectionCount ||
                    existing.IsOverdueSection != incoming.IsOverdueSection ||
                    existing.IsFirstSection != incoming.IsFirstSection ||
                    existing.IsKeyboardSelected != incoming.IsKeyboardSelected)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sorts the filtered list in place and returns the flat rows. The extra capacity of four
        /// covers up to four section headers.
        /// </summary>
        private List<DiscussTodoDisplayRow> BuildDisplayRows(List<DiscussTodoItem> filtered)
        {
            var rows = new List<DiscussTodoDisplayRow>(filtered.Count + 4);
            if (filtered.Count == 0)
            {
                return rows;
            }

            // Triage tabs are sorted with CompareForDisplay and produce cards only, with no
            // headers.
            if (_selectedTab != DiscussTodoFilterTab.All)
            {
                // Triage tabs (Overdue / Today / Urgent / Completed): display sort + single group.
                filtered.Sort((a, b) => DiscussTodoSortHelper.CompareForDisplay(a, b, _selectedSortMode));
                foreach (var todo in filtered)
                {
                    rows.Add(new DiscussTodoDisplayRow
                    {
                        IsSectionHeader = false,
                        Todo = todo
                    });
                }
            }
            else
            {
                // All: partition into Overdue / Today / Upcoming / Completed.
                var overdue = filtered.Where(t => t.IsOverdue).ToList();
                var todayGroup = filtered.Where(t => !t.IsCompleted && !t.IsOverdue && t.IsDueToday).ToList();
                var upcoming = filtered.Where(t => !t.IsCompleted && !t.IsOverdue && !t.IsDueToday).ToList();
                var completed = filtered.Where(t => t.IsCompleted).ToList();

                // Each section sorts with CompareForSection, which gets the section index 0 to 3
                // along with the sort mode.
                overdue.Sort((a, b) => DiscussTodoSortHelper.CompareForSection(0, a, b, _selectedSortMode));
                todayGroup.Sort((a, b) => DiscussTodoSortHelper.CompareForSection(1, a, b, _selectedSortMode));
                upcoming.Sort((a, b) => DiscussTodoSortHelper.CompareForSection(2, a, b, _selectedSortMode));
                completed.Sort((a, b) => DiscussTodoSortHelper.CompareForSection(3, a, b, _selectedSortMode));

                // Appends a header with the item count followed by one card row per item. For 2
                // overdue, 0 today and 3 upcoming tasks this gives Overdue(2), two cards,
                // Upcoming(3), three cards: 7 rows, with the Today header skipped.
                void AppendGroup(string title, List<DiscussTodoItem> items, bool isOverdue = false)
                {
                    if (items.Count == 0) return;
                    rows.Add(new DiscussTodoDisplayRow
                    {
                        IsSectionHeader = true,
                        IsFirstSection = rows.Count == 0,
                        SectionTitle = title,
                        SectionCount = items.Count,
                        IsOverdueSection = isOverdue
                    });

                    foreach (var t in items)
                    {
                        rows.Add(new DiscussTodoDisplayRow
                        {
                            IsSectionHeader = false,
                            Todo = t
                        });
                    }
                }

                // The call order fixes the section order: Overdue, Today, Upcoming, Completed.
                AppendGroup("Overdue", overdue, isOverdue: true);
                AppendGroup("Today", todayGroup);
                AppendGroup("Upcoming", upcoming);
                AppendGroup("Completed", completed);
            }

            // The first and last flags go to whichever rows sit at the ends, and either one may be
            // a header.
            if (rows.Count > 0)
            {
                rows[0].IsFirstRow = true;
                rows[^1].IsLastRow = true;
            }

            // New row objects start unselected, so the keyboard highlight is restored here before
            // HasSameDisplayRows compares IsKeyboardSelected. If the selected task is no longer
            // shown, the selection is dropped and the next arrow key starts again from an end.
            if (!string.IsNullOrEmpty(_keyboardSelectedLocalId))
            {
                DiscussTodoDisplayRow? match = rows.FirstOrDefault(r =>
                    !r.IsSectionHeader && string.Equals(r.Todo?.LocalId, _keyboardSelectedLocalId, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    match.IsKeyboardSelected = true;
                }
                else
                {
                    _keyboardSelectedLocalId = null;
                }
            }

            return rows;
        }

        /// <summary>
        /// Any tab value not listed maps to the All button.
        /// </summary>
        private Button ResolveTabButton(DiscussTodoFilterTab tab) => tab switch
        {
            DiscussTodoFilterTab.Overdue => BtnTodoTabOverdue,
            DiscussTodoFilterTab.OnTrack => BtnTodoTabOnTrack,
            DiscussTodoFilterTab.Urgent => BtnTodoTabUrgent,
            DiscussTodoFilterTab.Completed => BtnTodoTabCompleted,
            _ => BtnTodoTabAll,
        };

        /// <summary>
        /// A style resource that cannot be found arrives as null and leaves the button's style
        /// untouched. An equal style is not reassigned.
        /// </summary>
        private static void ApplySegmentButtonStyle(Button? btn, Style? style)
        {
            if (btn != null && style != null && btn.Style != style)
            {
                btn.Style = style;
            }
        }

        internal void SyncTodoTabIndicator(bool animate)
        {
            // Returns when the named tab buttons are not available.
            if (_isSyncingTodoTabIndicator ||
                BtnTodoTabAll == null ||
                BtnTodoTabOverdue == null ||
                BtnTodoTabOnTrack == null ||
                BtnTodoTabUrgent == null ||
                BtnTodoTabCompleted == null)
            {
                return;
            }

            _isSyncingTodoTabIndicator = true;
            try
            {
                Button activeButton = ResolveTabButton(_selectedTab);

                // Until the track and the active button have a measured size, the pill is hidden
                // and the active tab is marked with a fallback style instead. The recorded
                // position is cleared and slide mode is turned off, so the next measured call both
                // places the pill and reapplies the slide styles.
                if (TodoTabsTrack == null ||
                    TodoTabActiveIndicator == null ||
                    TodoTabActiveTransform == null ||
                    !TodoTabsTrack.IsLoaded ||
                    TodoTabsTrack.ActualWidth <= 0d ||
                    activeButton.ActualWidth <= 0d ||
                    activeButton.ActualHeight <= 0d)
                {
                    if (TodoTabActiveIndicator != null)
                    {
                        TodoTabActiveIndicator.Visibility = Visibility.Collapsed;
                    }

                    _lastTodoTabWasSlide = false;
                    _lastTodoTabX = double.NaN;
                    _lastTodoTabW = double.NaN;
                    _lastActiveTodoTabButton = activeButton;
                    var fallbackNormal = TryFindResource("TodoSegmentTextStyle") as Style;
                    var fallbackActive = TryFindResource("TodoSegmentActiveFallbackStyle") as Style;
                    ApplySegmentButtonStyle(BtnTodoTabAll, ReferenceEquals(activeButton, BtnTodoTabAll) ? fallbackActive : fallbackNormal);
                    ApplySegmentButtonStyle(BtnTodoTabOverdue, ReferenceEquals(activeButton, BtnTodoTabOverdue) ? fallbackActive : fallbackNormal);
                    ApplySegmentButtonStyle(BtnTodoTabOnTrack, ReferenceEquals(activeButton, BtnTodoTabOnTrack) ? fallbackActive : fallbackNormal);
                    ApplySegmentButtonStyle(BtnTodoTabUrgent, ReferenceEquals(activeButton, BtnTodoTabUrgent) ? fallbackActive : fallbackNormal);
                    ApplySegmentButtonStyle(BtnTodoTabCompleted, ReferenceEquals(activeButton, BtnTodoTabCompleted) ? fallbackActive : fallbackNormal);
                    return;
                }

                Point topLeft = activeButton.TranslatePoint(new Point(0, 0), TodoTabsTrack);
                // A non-animated call on the same, already slid button skips moving the pill when
                // both X and width are within 0.25 px. For example, a last X of 64.0 with 64.1 now
                // is skipped, while 64.3 moves it.
                bool pillUnchanged = !animate
                    && _lastTodoTabWasSlide
                    && ReferenceEquals(_lastActiveTodoTabButton, activeButton)
                    && !double.IsNaN(_lastTodoTabX)
                    && Math.Abs(_lastTodoTabX - topLeft.X) < 0.25
                    && Math.Abs(_lastTodoTabW - activeButton.ActualWidth) < 0.25;

                if (!pillUnchanged)
                {
                    DiscussMotionHelper.AnimateSlidingPill(
                        TodoTabActiveIndicator,
                        TodoTabActiveTransform,
                        topLeft.X,
                        topLeft.Y,
                        activeButton.ActualWidth,
                        activeButton.ActualHeight,
                        animate);
                    _lastTodoTabX = topLeft.X;
                    _lastTodoTabW = activeButton.ActualWidth;
                }

                // Styles are reapplied only when animating, after the fallback path, or when the
                // active button changed, so plain size changes do not restyle every tab.
                if (animate || !_lastTodoTabWasSlide || !ReferenceEquals(_lastActiveTodoTabButton, activeButton))
                {
                    var normalStyle = TryFindResource("TodoSegmentTextStyle") as Style;
                    var activeStyle = TryFindResource("TodoSegmentTextActiveStyle") as Style;
                    ApplySegmentButtonStyle(BtnTodoTabAll, ReferenceEquals(activeButton, BtnTodoTabAll) ? activeStyle : normalStyle);
                    ApplySegmentButtonStyle(BtnTodoTabOverdue, ReferenceEquals(activeButton, BtnTodoTabOverdue) ? activeStyle : normalStyle);
                    ApplySegmentButtonStyle(BtnTodoTabOnTrack, ReferenceEquals(activeButton, BtnTodoTabOnTrack) ? activeStyle : normalStyle);
                    ApplySegmentButtonStyle(BtnTodoTabUrgent, ReferenceEquals(activeButton, BtnTodoTabUrgent) ? activeStyle : normalStyle);
                    ApplySegmentButtonStyle(BtnTodoTabCompleted, ReferenceEquals(activeButton, BtnTodoTabCompleted) ? activeStyle : normalStyle);
                }

                _lastTodoTabWasSlide = true;
                _lastActiveTodoTabButton = activeButton;
            }
            finally
            {
                _isSyncingTodoTabIndicator = false;
            }
        }

        /// <summary>
        /// Loaded is the first point where the track has a size, so the pill is placed without
        /// animation.
        /// </summary>
        private void TodoTabsTrack_Loaded(object sender, RoutedEventArgs e)
        {
            SyncTodoTabIndicator(false);
        }

        private void TodoTabsTrack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SyncTodoTabIndicator(false);
        }

        /// <summary>
        /// Only a width change on the active tab moves the pill. The sort button UI refresh runs on
        /// every tab button resize.
        /// </summary>
        private void TodoTabButton_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged && ReferenceEquals(sender, ResolveTabButton(_selectedTab)))
            {
                SyncTodoTabIndicator(false);
            }

            UpdateSortButtonUi();
        }

        /// <summary>
        /// Passes the event's new width rather than reading ActualWidth.
        /// </summary>
        private void GridFilterControls_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateFilterRowSizing(e.NewSize.Width);
        }

        /// <summary>
        /// Picks control widths from the filter row width minus 56 when the Clear button is shown.
        /// At 680 or more the widths are 116/90/228 with a labelled sort button, at 560 or more
        /// they are 104/84/188, and below that 92/76/152 with a 28-wide, icon-only sort button. For
        /// example, a 700 row with Clear visible gives 644, which falls in the middle tier.
        /// </summary>
        private void UpdateFilterRowSizing(double? widthOverride = null)
        {
            if (GridFilterControls == null || CmbFilterProject == null || CmbFilterCategory == null || BdrTodoSearchInline == null)
            {
                return;
            }

            double width = widthOverride ?? GridFilterControls.ActualWidth;
            // A zero width before the first layout pass leaves the sizes alone.
            if (width <= 0)
            {
                return;
            }

            bool rightRailVisible = BtnClearCompleted != null && BtnClearCompleted.Visibility == Visibility.Visible;
            double usableWidth = width - (rightRailVisible ? 56d : 0d);

            CmbFilterProject.Width = usableWidth >= 680 ? 116d : (usableWidth >= 560 ? 104d : 92d);
            CmbFilterCategory.Width = usableWidth >= 680 ? 90d : (usableWidth >= 560 ? 84d : 76d);
            BdrTodoSearchInline.Width = usableWidth >= 680 ? 228d : (usableWidth >= 560 ? 188d : 152d);

            if (BtnToggleTodoSort != null && TxtTodoSortLabel != null)
            {
                if (usableWidth < 560)
                {
                    BtnToggleTodoSort.Width = 28d;
                    BtnToggleTodoSort.Padding = new Thickness(0);
                    TxtTodoSortLabel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // NaN returns the sort button to automatic width now that its label is shown
                    // again.
                    BtnToggleTodoSort.Width = double.NaN;
                    BtnToggleTodoSort.Padding = usableWidth >= 680 ? new Thickness(10, 0, 10, 0) : new Thickness(9, 0, 9, 0);
                    TxtTodoSortLabel.Visibility = Visibility.Visible;
                }
            }
        }

        internal void ApplyFilterRowSizingForTests(double width)
        {
            UpdateFilterRowSizing(width);
        }

        /// <summary>
        /// The mode is stored and the button updated before the event and filter pass, so both see
        /// the new mode. The defaults refilter without raising SortModeChanged, so a caller setting
        /// the mode is not sent its own change back.
        /// </summary>
        internal void SetSortMode(DiscussTodoSortMode mode, bool applyFilters = true, bool raiseChanged = false)
        {
            _selectedSortMode = mode;
            UpdateSortButtonUi();

            if (raiseChanged)
            {
                SortModeChanged?.Invoke(mode);
            }

            if (applyFilters)
            {
                ApplyFilters();
            }
        }

        /// <summary>
        /// Updates the sort button label, style, icon, tooltip and accessible name for the
        /// current sort mode.
        /// </summary>
        private void UpdateSortButtonUi()
        {
            // Returns when the named parts are not available.
            if (BtnToggleTodoSort == null || TxtTodoSortLabel == null)
            {
                return;
            }

            // Only TitleAsc counts as title sorting; every other mode shows the Recent label,
            // style and tooltip.
            bool isTitle = _selectedSortMode == DiscussTodoSortMode.TitleAsc;
            TxtTodoSortLabel.Text = isTitle ? "A–Z" : "Recent";

            string styleKey = isTitle ? "TodoSortPillActiveStyle" : "TodoSortPillStyle";
            if (TryFindResource(styleKey) is Style pillStyle && BtnToggleTodoSort.Style != pillStyle)
            {
                BtnToggleTodoSort.Style = pillStyle;
            }

            // SetResourceReference keeps the icon stroke tied to the resource key, so it follows
            // later changes to that resource.
            PathSortIcon?.SetResourceReference(Shape.StrokeProperty, isTitle ? "Evtarel.Soft.BlueFg" : "Evtarel.Text.Muted");
            BtnToggleTodoSort.ToolTip = isTitle
                ? "Sorted A–Z within each section (click for Recent)"
                : "Sorted Recent first within each section (click for A–Z)";
            // Gives the icon-only button a spoken name, which matters in the compact layout where
            // the label is hidden.
            AutomationProperties.SetName(BtnToggleTodoSort, isTitle ? "Sort To-Dos: A to Z" : "Sort To-Dos: Recent");
        }

        /// <summary>
        /// TitleAsc switches to Recent and any other mode switches to TitleAsc, and the change
        /// is announced to the host.
        /// </summary>
        private void BtnToggleTodoSort_Click(object sender, RoutedEventArgs e)
        {
            DiscussTodoSortMode next = _selectedSortMode == DiscussTodoSortMode.TitleAsc
                ? DiscussTodoSortMode.Recent
                : DiscussTodoSortMode.TitleAsc;
            SetSortMode(next, applyFilters: true, raiseChanged: true);
        }

        private void TodoFloatingHeaderHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TodoFloatingHeaderHost == null)
            {
                return;
            }

            double headerHeight = TodoFloatingHeaderHost.ActualHeight;
            // Heights of 4 or less, such as during collapse or before measurement, are ignored so
            // the inset is not shrunk to the minimum.
            if (headerHeight <= 4)
            {
                return;
            }

            const double minHeaderTint = 88d;
            double inset = Math.Max(
                minHeaderTint,
                Math.Ceiling(headerHeight + TodoFloatingHeaderHost.Margin.Top + 10));
            // Writes only on a change of at least half a pixel, so resizes below that do not
            // replace the resource value.
            if (!(Resources["Todo.TopInsetHeight"] is double currentInset) ||
                Math.Abs(currentInset - inset) >= 0.5)
            {
                Resources["Todo.TopInsetHeight"] = inset;
            }

            // With the minimum inset of 88 this gives 94, the top margin the empty panel has in
            // markup.
            double emptyTop = inset + 6;
            if (PnlTodosEmpty != null && Math.Abs(PnlTodosEmpty.Margin.Top - emptyTop) >= 0.5)
            {
                PnlTodosEmpty.Margin = new Thickness(24, emptyTop, 24, 24);
            }

            TodoHeaderBackdropLayer?.SyncBounds();
        }
        /// <summary>
        /// Test hooks that read or drive the smooth scroller and backdrop state.
        /// </summary>
        internal bool IsSmoothScrollActiveForTests => _smoothScroller.IsActive;
        internal double SmoothScrollTargetOffsetForTests => _smoothScroller.TargetOffset;
        internal bool IsTodoBackdropScrollSuspendedForTests => _isTodoBackdropScrollSuspended;
        internal FrostedBackdropLayer? TodoHeaderBackdropLayerForTests => TodoHeaderBackdropLayer;
        internal Border? TodoHeaderShadowBorderForTests => TodoHeaderShadowBorder;

        internal bool DispatchWheelDeltaForTests(int delta, bool ctrlPressed = false)
        {
            return _smoothScroller.HandleWheelDelta(delta, ctrlPressed);
        }

        internal void StepSmoothScrollForTests(double dtSeconds)
        {
            _smoothScroller.Step(dtSeconds);
        }

        /// <summary>
        /// Returns null until the ListBox template has produced a ScrollViewer. Since only a found
        /// viewer is cached, later calls search again.
        /// </summary>
        private ScrollViewer? EnsureTodosScrollViewer()
        {
            if (_todosScrollViewer != null)
            {
                return _todosScrollViewer;
            }

            _todosScrollViewer = FindVisualDescendant<ScrollViewer>(LstTodos);
            return _todosScrollViewer;
        }

        /// <summary>
        /// Depth-first search in child order that tests each child before its descendants and
        /// returns the first match.
        /// </summary>
        private static T? FindVisualDescendant<T>(DependencyObject? root)
            where T : DependencyObject
        {
            if (root == null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int index = 0; index < count; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                if (child is T typed)
                {
                    return typed;
                }

                T? nested = FindVisualDescendant<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private void StopSmoothScroll()
        {
            _smoothScroller.Stop();
        }

        /// <summary>
        /// Stopping before starting restarts the 140 ms countdown, so the backdrop stays paused
        /// until scrolling has been idle that long.
        /// </summary>
        private void SuspendTodoBackdropForScroll()
        {
            SetTodoBackdropScrollSuspended(true);
            _todoBackdropScrollSettleTimer.Stop();
            _todoBackdropScrollSettleTimer.Start();
        }

        /// <summary>
        /// Does nothing when the value is unchanged, so repeated scroll callbacks cost nothing once
        /// paused.
        /// </summary>
        internal void SetTodoBackdropScrollSuspended(bool suspended)
        {
            if (_isTodoBackdropScrollSuspended == suspended)
            {
                return;
            }

            _isTodoBackdropScrollSuspended = suspended;
            UpdateTodoBackdropSuspendedState();
        }

        /// <summary>
        /// Either flag keeps the backdrop paused, so clearing one does not resume it while the
        /// other is still set.
        /// </summary>
        private void UpdateTodoBackdropSuspendedState()
        {
            bool suspended = _isTodoBackdropScrollSuspended || _isInteractiveResizeActive;
            TodoHeaderBackdropLayer?.SetScrollSuspended(suspended);
        }

        /// <summary>
        /// During an interactive resize, the header shadow is hidden and the list uses low-quality
        /// bitmap scaling. When the resize ends, the normal state returns and the backdrop bounds
        /// are re-synced, but only while the control is visible and loaded.
        /// </summary>
        internal void SetInteractiveResizeMode(bool active)
        {
            if (_isInteractiveResizeActive == active)
            {
                return;
            }

            _isInteractiveResizeActive = active;
            if (TodoHeaderShadowBorder != null)
            {
                TodoHeaderShadowBorder.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            }

            if (LstTodos != null)
            {
                RenderOptions.SetBitmapScalingMode(LstTodos, active ? BitmapScalingMode.LowQuality : BitmapScalingMode.HighQuality);
            }

            UpdateTodoBackdropSuspendedState();
            if (!active && IsVisible && IsLoaded)
            {
                TodoHeaderBackdropLayer?.SyncBounds();
            }
        }

        private void LstTodos_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Ignores ScrollChanged bubbling from any other ScrollViewer inside the list, reacting
            // only to the list's own viewer.
            if (!ReferenceEquals(e.OriginalSource, EnsureTodosScrollViewer()))
            {
                return;
            }

            // The header depth flips only when the offset crosses 4 px in either direction, not on
            // every scroll step.
            bool scrolled = e.VerticalOffset > 4;
            if (scrolled != _isScrolledPastTop)
            {
                _isScrolledPastTop = scrolled;
                UpdateFloatingHeaderScrollDepth(scrolled);
            }

            // Extent or viewport changes that move the offset by less than half a pixel do not
            // pause the backdrop.
            if (Math.Abs(e.VerticalChange) >= 0.5)
            {
                SuspendTodoBackdropForScroll();
            }
        }

        /// <summary>
        /// Sets the header shadow to full opacity once the list has scrolled, and back to 0.6, its
        /// markup value, at the top. During a smooth scroll or when motion is disabled it snaps.
        /// The running animation is removed first, because a WPF animation would otherwise override
        /// the local value.
        /// </summary>
        private void UpdateFloatingHeaderScrollDepth(bool scrolled)
        {
            if (TodoHeaderShadowBorder == null)
            {
                return;
            }

            double target = scrolled ? 1.0 : 0.6;
            if (_smoothScroller.IsActive || !DiscussMotionHelper.ShouldAnimate())
            {
                TodoHeaderShadowBorder.BeginAnimation(OpacityProperty, null);
                TodoHeaderShadowBorder.Opacity = target;
                return;
            }

            // HoldEnd keeps the final opacity after the 160 ms animation finishes.
            var animation = new DoubleAnimation(target, TimeSpan.FromMilliseconds(160))
            {
                FillBehavior = FillBehavior.HoldEnd
            };
            TodoHeaderShadowBorder.BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>
        /// The pill and backdrop are refreshed at Loaded priority, after the reveal has let layout
        /// run, so they measure the shown overlay.
        /// </summary>
        internal void PlayOpenTransition()
        {
            DiscussMotionHelper.AnimateRevealDown(TodoWorkspaceOverlay, 8);
            _ = Dispatcher.InvokeAsync(() =>
            {
                SyncTodoTabIndicator(false);
                TodoHeaderBackdropLayer?.SyncBounds();
                TodoHeaderBackdropLayer?.InvalidateSnapshot();
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Stops the scroller and both timers and resumes the backdrop. Interactive resize mode is
        /// left as it is.
        /// </summary>
        internal void ResetMotionState()
        {
            StopSmoothScroll();
            _todoBackdropScrollSettleTimer.Stop();
            _searchDebounceTimer.Stop();
            SetTodoBackdropScrollSuspended(false);
            DiscussMotionHelper.ResetMotionState(TodoWorkspaceOverlay);
        }

        /// <summary>
        /// Swaps the dropdowns and search button for the inline search box, or back. A repeat call
        /// with the same state returns early unless focus is requested, so opening an already open
        /// box still refocuses it. Collapsing drops any pending debounced filter; the callers shown
        /// clear the text first, and clearing it filters at once.
        /// </summary>
        private void SetSearchExpanded(bool expanded, bool focusInput)
        {
            if (_isSearchExpanded == expanded && !focusInput)
            {
                return;
            }

            _isSearchExpanded = expanded;
            PnlFilterDropdowns.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            BtnToggleTodoSearch.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            BdrTodoSearchInline.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            UpdateFilterRowSizing();

            if (expanded)
            {
                DiscussMotionHelper.AnimateRevealDown(BdrTodoSearchInline, 0);
                if (focusInput)
                {
                    // Focus is deferred to Input priority because the box has just been made
                    // visible in this call.
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
                    {
                        TxtFilterSearch.Focus();
                        TxtFilterSearch.SelectAll();
                    }));
                }
            }
            else
            {
                _searchDebounceTimer.Stop();
            }
        }

        internal void FlushSearchDebounceForTests()
        {
            _searchDebounceTimer.Stop();
            ApplyFilters();
        }

        internal bool IsInlineSearchExpanded => _isSearchExpanded;

        internal void OpenInlineSearch()
        {
            SetSearchExpanded(true, focusInput: true);
        }

        /// <summary>
        /// Returns false when the box is already collapsed and empty. Otherwise it clears the text
        /// and collapses the box, then returns true.
        /// </summary>
        internal bool TryCollapseInlineSearch()
        {
            if (!_isSearchExpanded && string.IsNullOrEmpty(TxtFilterSearch.Text))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(TxtFilterSearch.Text))
            {
                TxtFilterSearch.Text = string.Empty;
            }

            SetSearchExpanded(false, focusInput: false);
            return true;
        }

        internal void SetSearchExpandedForTests(bool expanded)
        {
            SetSearchExpanded(expanded, focusInput: false);
        }

        /// <summary>
        /// Sets the keyboard selection directly on the current rows without rebuilding them.
        /// </summary>
        internal void SelectKeyboardTodoForTests(string? localId)
        {
            _keyboardSelectedLocalId = string.IsNullOrWhiteSpace(localId) ? null : localId.Trim();
            foreach (DiscussTodoDisplayRow row in _visibleRows)
            {
                row.IsKeyboardSelected = !row.IsSectionHeader &&
                    !string.IsNullOrEmpty(_keyboardSelectedLocalId) &&
                    string.Equals(row.Todo?.LocalId, _keyboardSelectedLocalId, StringComparison.OrdinalIgnoreCase);
            }
        }

        internal Func<ModifierKeys>? ModifiersProviderForTests { get; set; }

        /// <summary>
        /// Handles workspace shortcuts in priority order and returns whether the key was consumed.
        /// Nothing is handled when the event is already handled or the control or overlay is
        /// hidden. Ctrl+1 comes first so it works even while typing. The remaining shortcuts are
        /// skipped while a text field has focus or a dropdown is open, so typed letters and digits
        /// reach the field.
        /// </summary>
        internal bool HandleWorkspaceKeyDown(KeyEventArgs e)
        {
            if (e == null || e.Handled || Visibility != Visibility.Visible || TodoWorkspaceOverlay.Visibility != Visibility.Visible)
            {
                return false;
            }

            // Test override first, then the event's keyboard device, then the global keyboard
            // state.
            ModifierKeys modifiers = ModifiersProviderForTests?.Invoke() ?? e.KeyboardDevice?.Modifiers ?? Keyboard.Modifiers;
            // Ctrl must be the only modifier held, so Ctrl+Shift+1 does not open search.
            bool hasCtrl = (modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows)) == ModifierKeys.Control;
            bool hasNoModifiers = (modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows)) == ModifierKeys.None;

            // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
            Key keyToProcess = (e.Key == Key.System) ? e.SystemKey : e.Key;

            // 1. Ctrl+1 opens & focuses search textbox (highest priority, works anywhere)
            if (hasCtrl && keyToProcess == Key.D1)
            {
                OpenInlineSearch();
                e.Handled = true;
                return true;
            }

            // Bail if typing inside an editable field or open dropdown
            if (IsTypingOrDropdownOpenFocused())
            {
                return false;
            }

            // Both checks count only focus inside this control.
            bool isFocusedOnPrimary = IsFocusedInsideElementType<ButtonBase>();
            bool isFocusedInDropdown = IsFocusedInsideElementType<ComboBox>();

            // 2. '/' opens and focuses search textbox (launcher style)
            if (hasNoModifiers && (keyToProcess == Key.Divide || keyToProcess == Key.Oem2))
            {
                OpenInlineSearch();
                e.Handled = true;
                return true;
            }

            // 3. Arrow keys navigate focus (disabled if focused within a ComboBox dropdown)
            if (hasNoModifiers && (keyToProcess == Key.Down || keyToProcess == Key.Up))
            {
                // With a combo box focused, the arrow keys are left to the combo box.
                if (isFocusedInDropdown)
                {
                    return false;
                }

                StepKeyboardSelection(keyToProcess == Key.Down ? 1 : -1);
                e.Handled = true;
                return true;
            }

            // 4. Enter toggles complete (disabled if focused on a primary button to prevent double-firing)
            if (hasNoModifiers && (keyToProcess == Key.Enter || keyToProcess == Key.Return))
            {
                // A focused button would react to Enter itself, so the key is left to it and no
                // task is toggled twice.
                if (isFocusedOnPrimary || isFocusedInDropdown)
                {
                    return false;
                }

                // With no keyboard-selected card the key is not consumed.
                var selectedEnter = GetKeyboardSelectedTodo();
                if (selectedEnter != null)
                {
                    ToggleCompleteRequested?.Invoke(selectedEnter);
                    e.Handled = true;
                    return true;
                }
                return false;
            }

            // 5. 'E' opens edit dialog (disabled if focused on a primary button)
            if (hasNoModifiers && keyToProcess == Key.E)
            {
                if (isFocusedOnPrimary || isFocusedInDropdown)
                {
                    return false;
                }

                var selectedEdit = GetKeyboardSelectedTodo();
                if (selectedEdit != null)
                {
                    EditRequested?.Invoke(selectedEdit);
                    e.Handled = true;
                    return true;
                }
                return false;
            }

            // 6. Space/Delete triggers delete confirmation (disabled if focused on a primary button)
            if (hasNoModifiers && (keyToProcess == Key.Space || keyToProcess == Key.Delete))
            {
                if (isFocusedOnPrimary || isFocusedInDropdown)
                {
                    return false;
                }

                var selectedDelete = GetKeyboardSelectedTodo();
                if (selectedDelete != null)
                {
                    RequestDeleteConfirmation(selectedDelete);
                    e.Handled = true;
                    return true;
                }
                return false;
            }

            // 7. 'N' triggers new To-Do creation
            if (hasNoModifiers && keyToProcess == Key.N)
            {
                // Uses the same prefill rule as the New To-Do button, and N works even while a
                // button is focused.
                int? prefill = _selectedProjectFilterId is > 0 ? _selectedProjectFilterId : null;
                NewTodoRequested?.Invoke(prefill);
                e.Handled = true;
                return true;
            }

            // 8. Number keys 1-5 switch status filter tabs without modifiers
            if (hasNoModifiers && keyToProcess >= Key.D1 && keyToProcess <= Key.D5)
            {
                // With Ctrl, 1 was already taken by the search shortcut above, so here D1 always
                // means the All tab.
                DiscussTodoFilterTab newTab = keyToProcess switch
                {
                    Key.D1 => DiscussTodoFilterTab.All,
                    Key.D2 => DiscussTodoFilterTab.Overdue,
                    Key.D3 => DiscussTodoFilterTab.OnTrack,
                    Key.D4 => DiscussTodoFilterTab.Urgent,
                    Key.D5 => DiscussTodoFilterTab.Completed,
                    _ => DiscussTodoFilterTab.All
                };
                SelectTab(newTab, animate: true);
                e.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Test hook that replaces Keyboard.FocusedElement.
        /// </summary>
        internal Func<DependencyObject?>? FocusedElementProviderForTests { get; set; }

        private DependencyObject? GetCurrentFocusedElement()
        {
            return FocusedElementProviderForTests?.Invoke() ?? Keyboard.FocusedElement as DependencyObject;
        }

        /// <summary>
        /// VisualTreeHelper accepts only Visual and Visual3D nodes, so other elements go straight
        /// to their logical parent. Visual nodes also fall back to the logical parent where the
        /// visual chain ends, such as at a popup root.
        /// </summary>
        private static DependencyObject? GetSafeParent(DependencyObject node)
        {
            if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
            {
                return VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
            }

            return LogicalTreeHelper.GetParent(node);
        }

        /// <summary>
        /// Walks up from the focused element and returns true only when an element of type T lies
        /// on the path and the walk reaches this control. Focus outside this control returns false
        /// even if it sits in a T.
        /// </summary>
        private bool IsFocusedInsideElementType<T>() where T : DependencyObject
        {
            DependencyObject? focused = GetCurrentFocusedElement();
            if (focused == null) return false;

            DependencyObject? node = focused;
            bool found = false;

            while (node != null)
            {
                if (node is T)
                {
                    found = true;
                }
                if (ReferenceEquals(node, this))
                {
                    return found;
                }
                node = GetSafeParent(node);
            }

            return false;
        }

        /// <summary>
        /// An open project or category dropdown counts as typing from anywhere. Otherwise it
        /// returns true only for a focused text box, password box or open combo box inside this
        /// control.
        /// </summary>
        private bool IsTypingOrDropdownOpenFocused()
        {
            if (CmbFilterProject?.IsDropDownOpen == true || CmbFilterCategory?.IsDropDownOpen == true)
            {
                return true;
            }

            var focused = GetCurrentFocusedElement();
            if (focused == null) return false;

            DependencyObject? node = focused;
            bool insideWorkspace = false;
            bool isToggleableProxy = false;

            while (node != null)
            {
                if (node is TextBoxBase || node is PasswordBox)
                {
                    isToggleableProxy = true;
                }
                else if (node is ComboBox combo && combo.IsDropDownOpen)
                {
                    isToggleableProxy = true;
                }

                if (ReferenceEquals(node, this))
                {
                    insideWorkspace = true;
                    break;
                }
                node = GetSafeParent(node);
            }

            return insideWorkspace && isToggleableProxy;
        }

        /// <summary>
        /// Looks the selection up in the current rows, so it returns null when nothing is selected
        /// or the selected card is not shown.
        /// </summary>
        private DiscussTodoItem? GetKeyboardSelectedTodo()
        {
            if (string.IsNullOrEmpty(_keyboardSelectedLocalId))
            {
                return null;
            }

            DiscussTodoDisplayRow? matched = _visibleRows.FirstOrDefault(r =>
                !r.IsSectionHeader && r.Todo != null && string.Equals(r.Todo.LocalId, _keyboardSelectedLocalId, StringComparison.OrdinalIgnoreCase));
            return matched?.Todo;
        }

        /// <summary>
        /// Moves the highlight among card rows only, skipping headers. With no current selection,
        /// Down picks the first card and Up the last. Otherwise the index is clamped rather than
        /// wrapped, so Down on the last of 5 cards stays on index 4. The flags are rewritten on
        /// every row and the target is scrolled into view.
        /// </summary>
        private void StepKeyboardSelection(int step)
        {
            var selectableRows = _visibleRows.Where(r => !r.IsSectionHeader && r.Todo != null).ToList();
            if (selectableRows.Count == 0)
            {
                return;
            }

            int currentIndex = string.IsNullOrEmpty(_keyboardSelectedLocalId)
                ? -1
                : selectableRows.FindIndex(r => string.Equals(r.Todo!.LocalId, _keyboardSelectedLocalId, StringComparison.OrdinalIgnoreCase));

            int targetIndex;
            if (currentIndex < 0)
            {
                targetIndex = step > 0 ? 0 : selectableRows.Count - 1;
            }
            else
            {
                targetIndex = Math.Clamp(currentIndex + step, 0, selectableRows.Count - 1);
            }

            var targetRow = selectableRows[targetIndex];
            _keyboardSelectedLocalId = targetRow.Todo!.LocalId;

            foreach (var row in _visibleRows)
            {
                row.IsKeyboardSelected = ReferenceEquals(row, targetRow);
            }

            LstTodos.ScrollIntoView(targetRow);
        }

        /// <summary>
        /// The tab is stored before counts and filtering run, so the Clear button visibility and
        /// the rows both use the new tab.
        /// </summary>
        private void SelectTab(DiscussTodoFilterTab tab, bool animate)
        {
            _selectedTab = tab;
            SyncTodoTabIndicator(animate);
            UpdateWorkspaceCountsAndClearButton();
            ApplyFilters();
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so this sees keys before the focused child handles them, which
        /// is why HandleWorkspaceKeyDown checks for typing focus.
        /// </summary>
        private void TodoWorkspaceOverlayControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            HandleWorkspaceKeyDown(e);
        }

        /// <summary>
        /// Stops scrolling and both timers so nothing fires after unload, and leaves the backdrop
        /// unpaused.
        /// </summary>
        private void TodoWorkspaceOverlayControl_Unloaded(object sender, RoutedEventArgs e)
        {
            StopSmoothScroll();
            _todoBackdropScrollSettleTimer.Stop();
            _searchDebounceTimer.Stop();
            SetTodoBackdropScrollSuspended(false);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        private void BtnSyncTodos_Click(object sender, RoutedEventArgs e)
        {
            SyncRequested?.Invoke();
        }

        /// <summary>
        /// A positive project filter prefills the new task, while All Projects and Personal Only
        /// give null.
        /// </summary>
        private void BtnNewTodoModal_Click(object sender, RoutedEventArgs e)
        {
            int? prefill = _selectedProjectFilterId is > 0 ? _selectedProjectFilterId : null;
            NewTodoRequested?.Invoke(prefill);
        }

        private void BtnToggleTodoSearch_Click(object sender, RoutedEventArgs e)
        {
            SetSearchExpanded(true, focusInput: true);
        }

        private void BtnCloseTodoSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text filters at once through TextChanged before the box collapses.
            if (!string.IsNullOrEmpty(TxtFilterSearch.Text))
            {
                TxtFilterSearch.Text = string.Empty;
            }

            SetSearchExpanded(false, focusInput: false);
        }

        private void TxtFilterSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies a pending debounced search at once. With nothing pending it does
            // nothing, and the key is marked handled either way.
            if (e.Key == Key.Enter)
            {
                if (_searchDebounceTimer.IsEnabled)
                {
                    _searchDebounceTimer.Stop();
                    ApplyFilters();
                }

                e.Handled = true;
                return;
            }

            // Escape cancels the pending search, clears the text, which refilters at once, and
            // collapses the box.
            if (e.Key == Key.Escape)
            {
                _searchDebounceTimer.Stop();
                if (!string.IsNullOrEmpty(TxtFilterSearch.Text))
                {
                    TxtFilterSearch.Text = string.Empty;
                }

                SetSearchExpanded(false, focusInput: false);
                e.Handled = true;
            }
        }

        private void TxtFilterSearch_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // An empty or whitespace-only box collapses when focus leaves, except when focus moves
            // to the close button, whose click collapses it.
            if (string.IsNullOrWhiteSpace(TxtFilterSearch.Text) && !ReferenceEquals(e.NewFocus, BtnCloseTodoSearch))
            {
                SetSearchExpanded(false, focusInput: false);
            }
        }

        /// <summary>
        /// With no tasks at all it acts like the New To-Do button. Otherwise it resets the tab,
        /// project, category and search filters under suppression, then slides the pill back to All
        /// with animation and filters once.
        /// </summary>
        private void EmptyTodosCard_ActionClick(object sender, RoutedEventArgs e)
        {
            if (_allTodos.Count == 0)
            {
                BtnNewTodoModal_Click(sender, e);
            }
            else
            {
                _suppressFilterEvents = true;
                _searchDebounceTimer.Stop();
                try
                {
                    _selectedTab = DiscussTodoFilterTab.All;
                    _selectedCategory = string.Empty;
                    _selectedProjectFilterId = null;
                    _searchQuery = string.Empty;
                    TxtFilterSearch.Text = string.Empty;
                    TxtFilterSearchPlaceholder.Visibility = Visibility.Visible;

                    if (CmbFilterProject.Items.Count > 0) CmbFilterProject.SelectedIndex = 0;
                    if (CmbFilterCategory.Items.Count > 0) CmbFilterCategory.SelectedIndex = 0;

                    SetSearchExpanded(false, focusInput: false);
                }
                finally
                {
                    _suppressFilterEvents = false;
                }

                SyncTodoTabIndicator(true);
                UpdateWorkspaceCountsAndClearButton();
                ApplyFilters();
            }
        }

        private void TxtFilterSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // _searchQuery and the placeholder are updated even while suppressed, so code that
            // clears the text keeps them consistent without filtering.
            _searchQuery = TxtFilterSearch.Text ?? string.Empty;
            TxtFilterSearchPlaceholder.Visibility = string.IsNullOrEmpty(_searchQuery) ? Visibility.Visible : Visibility.Collapsed;
            if (_suppressFilterEvents)
            {
                return;
            }

            // An empty query restores the full list immediately instead of waiting
            // for the debounce timer.
            if (string.IsNullOrWhiteSpace(_searchQuery))
            {
                _searchDebounceTimer.Stop();
                ApplyFilters();
            }
            else
            {
                // Restarting the timer on each keystroke means filtering runs 110 ms after the
                // last one.
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Start();
            }
        }

        private void BtnStatusTab_Click(object sender, RoutedEventArgs e)
        {
            // Tags are parsed ignoring case, and a tag that matches no tab is ignored. The Today
            // button's tag is OnTrack.
            if (sender is FrameworkElement fe && fe.Tag is string tag && Enum.TryParse(tag, true, out DiscussTodoFilterTab tab))
            {
                SelectTab(tab, animate: true);
            }
        }

        private void CmbFilterCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            // A null selection or tag gives an empty category, which means no category filter.
            _selectedCategory = (CmbFilterCategory.SelectedItem as DiscussTodoCategoryOption)?.Tag ?? string.Empty;
            ApplyFilters();
        }

        private void CmbFilterProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            // A null selection gives a null filter, which means all projects.
            _selectedProjectFilterId = (CmbFilterProject.SelectedItem as DiscussTodoProjectOption)?.ProjectId;
            ApplyFilters();
        }

        private void BtnToggleCardComplete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is DiscussTodoItem todo)
            {
                // The pop plays on the clicked button before the host is asked to toggle the task.
                PlayCheckboxPopAnimation(fe);
                ToggleCompleteRequested?.Invoke(todo);
            }
        }

        /// <summary>
        /// Reuses the element's ScaleTransform unless it is missing or frozen, since a frozen
        /// transform cannot be animated. Both axes scale to 1.18 at 85 ms and back to 1.0 at 180
        /// ms, around the center set by RenderTransformOrigin in markup.
        /// </summary>
        private static void PlayCheckboxPopAnimation(UIElement? target)
        {
            if (target == null || !DiscussMotionHelper.ShouldAnimate())
            {
                return;
            }

            var scale = target.RenderTransform as ScaleTransform;
            if (scale == null || scale.IsFrozen)
            {
                scale = new ScaleTransform(1.0, 1.0);
                target.RenderTransform = scale;
            }

            var popup = new DoubleAnimationUsingKeyFrames();
            popup.KeyFrames.Add(new EasingDoubleKeyFrame(1.18, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(85))));
            popup.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, popup);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, popup);
        }

        private void CardSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks that land on a button inside the card are left to that button's own handler,
            // so they do not also open the editor.
            if (e.OriginalSource is DependencyObject source &&
                IsClickInsideChildButton(source, sender as DependencyObject))
            {
                return;
            }

            if (sender is FrameworkElement fe && fe.Tag is DiscussTodoItem todo)
            {
                e.Handled = true;
                EditRequested?.Invoke(todo);
            }
        }

        /// <summary>
        /// Walks visual parents from the click source up to the card border and returns true when a
        /// Button lies between them. Reaching the card, or the top of the tree, without one returns
        /// false.
        /// </summary>
        private static bool IsClickInsideChildButton(DependencyObject source, DependencyObject? cardRoot)
        {
            DependencyObject? node = source;
            while (node != null && !ReferenceEquals(node, cardRoot))
            {
                if (node is Button)
                {
                    return true;
                }
                node = VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        private void BtnEditCard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is DiscussTodoItem todo)
            {
                EditRequested?.Invoke(todo);
            }
        }

        private void BtnDeleteCard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is DiscussTodoItem todo)
            {
                RequestDeleteConfirmation(todo);
            }
        }

        /// <summary>
        /// A confirmation subscriber replaces the direct delete request, and only when none is
        /// attached is DeleteRequested raised straight away.
        /// </summary>
        private void RequestDeleteConfirmation(DiscussTodoItem item)
        {
            if (DeleteConfirmRequested != null)
            {
                DeleteConfirmRequested(item);
                return;
            }

            DeleteRequested?.Invoke(item);
        }

        private void BtnClearCompleted_Click(object sender, RoutedEventArgs e)
        {
            ClearCompletedRequested?.Invoke();
        }
    }
}
