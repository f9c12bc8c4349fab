/*
 * Code-behind for the chat details side panel: it fits the media grid and the header chrome to the
 * panel width and forwards every other user action to Host. Width readings from the Loaded handler
 * and two SizeChanged handlers all go to ApplyResponsiveLayoutIfChanged. That method either
 * stashes the width during an interactive drag or passes it to ApplyResponsiveLayout, which
 * derives a layout with ComputeResponsiveLayout. SetMediaGroups keeps the month groups and
 * flattens them into header rows and fixed-width item rows. A layout pass rebuilds those rows only
 * when the column count changes. A debounce timer asks Host to load visible media once scrolling
 * pauses.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class ChatInfoOverlayControl : UserControl
    {
        /// <summary>
        /// Defaults to 3, the same value _lastMediaRowColumns starts with, so the first layout pass
        /// only rebuilds rows if the measured width calls for a different column count.
        /// </summary>
        public static readonly DependencyProperty MediaGridColumnsProperty =
            DependencyProperty.Register(
                nameof(MediaGridColumns),
                typeof(int),
                typeof(ChatInfoOverlayControl),
                new PropertyMetadata(3));

        /// <summary>
        /// Defaults to 100, the same fallback BuildVirtualizedMediaRows uses when it gets no valid
        /// tile height.
        /// </summary>
        public static readonly DependencyProperty MediaTileSizeProperty =
            DependencyProperty.Register(
                nameof(MediaTileSize),
                typeof(double),
                typeof(ChatInfoOverlayControl),
                new PropertyMetadata(100d));

        /// <summary>
        /// Every tab button, so ApplyBreakpointChrome can give them the same padding, font size and
        /// margin in one loop.
        /// </summary>
        private readonly Button[] _tabButtons;
        /// <summary>
        /// Groups last passed to SetMediaGroups. They are kept so a later column change can rebuild
        /// the rows. While this is null, layout passes never build rows.
        /// </summary>
        private IReadOnlyList<SharedMediaMonthGroup>? _sourceMediaGroups;
        /// <summary>
        /// Flattened header and item rows that back LstChatInfoMediaGroups. Rows are swapped in as
        /// a whole through ReplaceRange, never edited one by one.
        /// </summary>
        private readonly RangeObservableCollection<ChatInfoMediaVirtualRow> _mediaRows = new();
        /// <summary>
        /// NaN until a finite positive width has been applied. It is only ever set to such a width,
        /// and it drives the 0.5 px "no change" checks.
        /// </summary>
        private double _lastAppliedResponsiveWidth = double.NaN;
        /// <summary>
        /// Starts at -1 because buckets range from 0 to 2, so the first layout pass always applies
        /// the breakpoint chrome.
        /// </summary>
        private int _lastAppliedBreakpointBucket = -1;
        /// <summary>
        /// Column count the current rows in _mediaRows were built with. Comparing against it avoids
        /// rebuilding rows when only the tile size changes.
        /// </summary>
        private int _lastMediaRowColumns = 3;
        /// <summary>
        /// Set by SetInteractiveResizeMode. While it is true, widths are stashed instead of fully
        /// applied.
        /// </summary>
        private bool _isInteractiveResizing;
        /// <summary>
        /// Latest width seen during an interactive resize. NaN means nothing is pending.
        /// </summary>
        private double _pendingResizeViewportWidth = double.NaN;
        /// <summary>
        /// One-shot debounce. Each scroll event restarts it, so Host hydrates media only after 120
        /// ms with no scrolling.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _mediaScrollHydrateTimer;

        public int MediaGridColumns
        {
            get => (int)GetValue(MediaGridColumnsProperty);
            set => SetValue(MediaGridColumnsProperty, value);
        }

        public double MediaTileSize
        {
            get => (double)GetValue(MediaTileSizeProperty);
            set => SetValue(MediaTileSizeProperty, value);
        }

        /// <summary>
        /// Receives every forwarded action and the hydrate request. While it is null, those
        /// handlers and the timer tick do nothing.
        /// </summary>
        internal MainWindow? Host { get; set; }

        public ChatInfoOverlayControl()
        {
            InitializeComponent();

            // Background priority lets the tick wait behind input and rendering work on this
            // control's dispatcher.
            _mediaScrollHydrateTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background,
                Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(120),
            };
            // Stopping first makes the timer fire once per pause instead of repeating. Hydration
            // is skipped while the panel is hidden.
            _mediaScrollHydrateTimer.Tick += (_, _) =>
            {
                _mediaScrollHydrateTimer.Stop();
                if (IsVisible)
                {
                    Host?.HydrateVisibleChatInfoMedia(LstChatInfoMediaGroups);
                }
            };
            // Stops a pending tick so Host is not asked to hydrate a list that has left the tree.
            Unloaded += (_, _) =>
            {
                _mediaScrollHydrateTimer.Stop();
            };
            // Hiding the panel also cancels a pending hydrate. Showing it again does not restart
            // the timer; only the next scroll does.
            IsVisibleChanged += (_, _) =>
            {
                if (!IsVisible)
                {
                    _mediaScrollHydrateTimer.Stop();
                }
            };
            _tabButtons = new[]
            {
                BtnChatInfoTabMedia,
                BtnChatInfoTabFiles,
                BtnChatInfoTabDrawings,
                BtnChatInfoTabVoice,
                BtnChatInfoTabLinks,
                BtnChatInfoTabMembers
            };

            // The first measurement happens here because the SizeChanged handlers may have fired
            // before Host or the media groups were set.
            Loaded += (_, _) =>
            {
                var stackW = ChatInfoUnifiedStack.ActualWidth;
                var margin = ChatInfoUnifiedStack.Margin.Left + ChatInfoUnifiedStack.Margin.Right;
                // The stack's width plus its horizontal margins (10 + 10 in the markup) matches
                // the body host width, e.g. 300 + 20 = 320. If the stack is unmeasured, the body
                // host width is used, then the control's own width.
                var totalWidth = stackW > 0 ? stackW + margin : ChatInfoBodyHost.ActualWidth > 0 ? ChatInfoBodyHost.ActualWidth : ActualWidth;
                // Goes through the guarded path, so a zero or NaN width at load is ignored rather
                // than falling back to 320.
                ApplyResponsiveLayoutIfChanged(totalWidth);
            };
        }

        /// <summary>
        /// Chat-info body width buckets (viewport width minus 20, at least 180):
        /// <b>&lt;290</b> → 2 media columns, 2×2 actions, 48 px action tiles;
        /// <b>290–429</b> → 3 columns, 56 px; <b>≥430</b> → 4 columns, 58 px (max 4 columns).
        /// </summary>
        public static ChatInfoResponsiveLayout ComputeResponsiveLayout(double viewportWidth)
        {
            // An unusable width falls back to 320, giving a body width of 300 and the 3-column
            // layout.
            if (double.IsNaN(viewportWidth) || double.IsInfinity(viewportWidth) || viewportWidth <= 0)
            {
                viewportWidth = 320;
            }

            // Subtracts 20 for the body's side margins and never goes below 180. For example,
            // viewport 150 gives body 180, which yields 2 columns.
            var bodyWidth = Math.Max(180, viewportWidth - 20);
            int columns;
            bool useTwoByTwoActions;
            double actionTileHeight;
            Thickness tabPadding;
            double tabFontSize;
            Thickness tabMargin;

            if (bodyWidth < 290)
            {
                columns = 2;
                useTwoByTwoActions = true;
                actionTileHeight = 48;
                tabPadding = new Thickness(6, 0, 6, 0);
                tabFontSize = 11;
                tabMargin = new Thickness(0, 0, 2, 0);
            }
            else if (bodyWidth < 430)
            {
                columns = 3;
                useTwoByTwoActions = false;
                actionTileHeight = 56;
                tabPadding = new Thickness(9, 0, 9, 0);
                tabFontSize = 11.5;
                tabMargin = new Thickness(0, 0, 4, 0);
            }
            else
            {
                columns = 4;
                useTwoByTwoActions = false;
                actionTileHeight = 58;
                tabPadding = new Thickness(12, 0, 12, 0);
                tabFontSize = 12;
                tabMargin = new Thickness(0, 0, 6, 0);
            }

            // Reserves 4 px per column for tile margins, e.g. body 300 with 3 columns leaves 300 −
            // 12 = 288, and floor(288 / 3) gives 96 px tiles.
            var spacing = 4.0;
            var gridInsetWidth = Math.Max(0, bodyWidth);
            var totalSpacing = columns * spacing;
            var availableWidth = Math.Max(0, gridInsetWidth - totalSpacing);
            // Tile size from column count only; floor so strips smaller than width×height stay fully visible.
            var mediaTileSize = Math.Clamp(Math.Floor(availableWidth / columns), 76, 168);
            return new ChatInfoResponsiveLayout(columns, mediaTileSize, useTwoByTwoActions, actionTileHeight, tabPadding, tabFontSize, tabMargin);
        }

        private static int ResolveBreakpointBucket(int mediaColumns) => mediaColumns switch
        {
            <= 2 => 0,
            3 => 1,
            _ => 2
        };

        /// <summary>
        /// Toggles interactive resizing: hides the shadow and lowers bitmap scaling quality while
        /// active, and applies the last stashed width once it ends.
        /// </summary>
        internal void SetInteractiveResizeMode(bool active)
        {
            // Read by ApplyResponsiveLayoutIfChanged to pick between the stash path and the full
            // path.
            _isInteractiveResizing = active;
            if (ChatInfoShadowBorder != null)
            {
                // Hidden rather than Collapsed, so the shadow keeps its space and the panel does
                // not re-measure when the drag starts or ends.
                ChatInfoShadowBorder.Visibility = active ? Visibility.Hidden : Visibility.Visible;
            }

            if (LstChatInfoMediaGroups != null)
            {
                RenderOptions.SetBitmapScalingMode(LstChatInfoMediaGroups, active
                    ? BitmapScalingMode.LowQuality
                    : BitmapScalingMode.HighQuality);
            }

            // When the drag ends, the stashed width is applied once, without the 0.5 px check, so
            // any column change deferred during the drag finally rebuilds the rows.
            if (!active && !double.IsNaN(_pendingResizeViewportWidth) && _pendingResizeViewportWidth > 0)
            {
                var pending = _pendingResizeViewportWidth;
                // Cleared before applying so the same width is not reapplied when the mode is
                // toggled off again.
                _pendingResizeViewportWidth = double.NaN;
                ApplyResponsiveLayout(pending);
            }
        }

        /// <summary>
        /// Always runs a full pass. An invalid width still lays out with the 320 fallback but
        /// leaves _lastAppliedResponsiveWidth unchanged.
        /// </summary>
        internal void ApplyResponsiveLayout(double viewportWidth)
        {
            if (!double.IsNaN(viewportWidth) && !double.IsInfinity(viewportWidth) && viewportWidth > 0)
            {
                _lastAppliedResponsiveWidth = viewportWidth;
            }
            var layout = ComputeResponsiveLayout(viewportWidth);
            // Each property is set only on a real change, so bindings are not notified on every
            // resize tick. Tile size uses a 0.5 px tolerance.
            if (MediaGridColumns != layout.MediaColumns)
            {
                MediaGridColumns = layout.MediaColumns;
            }
            if (Math.Abs(MediaTileSize - layout.MediaTileSize) >= 0.5)
            {
                MediaTileSize = layout.MediaTileSize;
            }
            // Rows are rebuilt only when groups exist and the column count differs from what the
            // current rows were built with. ItemsSource is reattached in case something else
            // replaced it.
            if (_sourceMediaGroups != null && _lastMediaRowColumns != layout.MediaColumns)
            {
                _lastMediaRowColumns = layout.MediaColumns;
                if (!ReferenceEquals(LstChatInfoMediaGroups.ItemsSource, _mediaRows))
                {
                    LstChatInfoMediaGroups.ItemsSource = _mediaRows;
                }
                _mediaRows.ReplaceRange(BuildVirtualizedMediaRows(_sourceMediaGroups, layout.MediaColumns, layout.MediaTileSize));
            }
            else if (_mediaRows.Count > 0)
            {
                // With the same column count, only item rows get the new height. Header rows keep
                // the height they were built with, which their template does not use.
                for (var i = 0; i < _mediaRows.Count; i++)
                {
                    if (_mediaRows[i].IsHeader)
                    {
                        continue;
                    }
                    _mediaRows[i].TileHeight = layout.MediaTileSize;
                }
            }
            // Action grid and tab styling change only when crossing a breakpoint, not on every
            // pixel of resize.
            var bucket = ResolveBreakpointBucket(layout.MediaColumns);
            if (bucket != _lastAppliedBreakpointBucket)
            {
                _lastAppliedBreakpointBucket = bucket;
                ApplyBreakpointChrome(layout);
            }
            // Tab padding and widths may have changed, so the arrow buttons are re-evaluated every
            // pass.
            UpdateTabScrollHints();
        }

        /// <summary>
        /// Always rebuilds from scratch using the current MediaGridColumns (at least 1) and
        /// MediaTileSize. Recording the column count means the next layout pass rebuilds only if
        /// the columns really change.
        /// </summary>
        internal void SetMediaGroups(IReadOnlyList<SharedMediaMonthGroup> groups)
        {
            _sourceMediaGroups = groups;
            var columns = Math.Max(1, MediaGridColumns);
            _lastMediaRowColumns = columns;
            if (!ReferenceEquals(LstChatInfoMediaGroups.ItemsSource, _mediaRows))
            {
                LstChatInfoMediaGroups.ItemsSource = _mediaRows;
            }
            _mediaRows.ReplaceRange(BuildVirtualizedMediaRows(groups, columns, MediaTileSize));
        }

        /// <summary>
        /// Scrolls the active media/files tab list back to the first row. Per-tab list instances
        /// keep each tab's scroll independent without extra state bookkeeping.
        /// </summary>
        internal void ScrollActiveTabToTop()
        {
            // Uses the first visible tab panel in a fixed order: media, files, drawings, voice,
            // links, members. If none is visible, nothing scrolls.
            ListBox? list = null;
            if (PnlChatInfoMediaTab.Visibility == Visibility.Visible)
            {
                list = LstChatInfoMediaGroups;
            }
            else if (PnlChatInfoFilesTab.Visibility == Visibility.Visible)
            {
                list = LstChatInfoFiles;
            }
            else if (PnlChatInfoDrawingsTab.Visibility == Visibility.Visible)
            {
                list = LstChatInfoDrawings;
            }
            else if (PnlChatInfoVoiceTab.Visibility == Visibility.Visible)
            {
                list = LstChatInfoVoice;
            }
            else if (PnlChatInfoLinksTab.Visibility == Visibility.Visible)
            {
                list = LstChatInfoLinks;
            }
            else if (PnlChatInfoMembersTab.Visibility == Visibility.Visible)
            {
                list = LstChatInfoMembers;
            }

            if (list == null)
            {
                return;
            }

            // The ScrollViewer lives inside the ListBox template. If that template has not been
            // applied yet, none is found and the call does nothing.
            var scrollViewer = FindDescendantScrollViewer(list);
            scrollViewer?.ScrollToTop();
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the root itself when it is a ScrollViewer,
        /// otherwise the first one found among its descendants.
        /// </summary>
        private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer sv)
            {
                return sv;
            }

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var found = FindDescendantScrollViewer(child);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Each non-empty month becomes one header row followed by ceil(count / columns) item rows,
        /// the last possibly short. For example, 7 items in 3 columns give a header plus rows of 3,
        /// 3 and 1. Null or empty months add nothing, not even a header.
        /// </summary>
        public static List<ChatInfoMediaVirtualRow> BuildVirtualizedMediaRows(
            IReadOnlyList<SharedMediaMonthGroup>? groups,
            int columns,
            double tileHeight = 100)
        {
            var rows = new List<ChatInfoMediaVirtualRow>();
            if (groups == null || groups.Count == 0)
            {
                return rows;
            }

            // Columns below 1 become 1, and a non-positive or NaN height becomes 100, so the loop
            // step and bound tile height stay usable.
            var safeColumns = Math.Max(1, columns);
            var safeTileHeight = tileHeight > 0 ? tileHeight : 100;
            for (var g = 0; g < groups.Count; g++)
            {
                var monthGroup = groups[g];
                if (monthGroup == null || monthGroup.Items.Count == 0)
                {
                    continue;
                }

                rows.Add(new ChatInfoMediaVirtualRow
                {
                    IsHeader = true,
                    MonthTitle = monthGroup.MonthTitle,
                    Columns = safeColumns,
                    TileHeight = safeTileHeight
                });

                var sourceItems = monthGroup.Items;
                for (var i = 0; i < sourceItems.Count; i += safeColumns)
                {
                    // Only the last row of a month can be shorter. With 7 items and 3 columns, i =
                    // 6 gives take = 1.
                    var take = Math.Min(safeColumns, sourceItems.Count - i);
                    var rowItems = new SharedMediaGridItem[take];
                    for (var c = 0; c < take; c++)
                    {
                        rowItems[c] = sourceItems[i + c];
                    }

                    rows.Add(new ChatInfoMediaVirtualRow
                    {
                        IsHeader = false,
                        RowItems = rowItems,
                        Columns = safeColumns,
                        TileHeight = safeTileHeight
                    });
                }
            }

            return rows;
        }

        private void ApplyBreakpointChrome(ChatInfoResponsiveLayout layout)
        {
            // With Rows 0 and Columns 2, the UniformGrid derives the row count itself, so the four
            // action buttons form a 2×2 block. Otherwise Columns 0 and Rows 1 put all four in a
            // single row.
            if (layout.UseTwoByTwoActions)
            {
                GridChatInfoActions.Rows = 0;
                GridChatInfoActions.Columns = 2;
            }
            else
            {
                GridChatInfoActions.Columns = 0;
                GridChatInfoActions.Rows = 1;
            }

            // All four action buttons get the breakpoint height together so the row or block stays
            // even.
            BtnChatInfoActionMessage.Height = layout.ActionTileHeight;
            BtnChatInfoActionMute.Height = layout.ActionTileHeight;
            BtnChatInfoActionCall.Height = layout.ActionTileHeight;
            BtnChatInfoActionVideo.Height = layout.ActionTileHeight;

            foreach (var tabButton in _tabButtons)
            {
                tabButton.Padding = layout.TabPadding;
                tabButton.FontSize = layout.TabFontSize;
                tabButton.Margin = layout.TabMargin;
            }
        }

        /// <summary>
        /// Named elements are checked for null because size and scroll events may arrive before
        /// they are all connected.
        /// </summary>
        private void UpdateTabScrollHints()
        {
            if (ChatInfoTabsScroll == null || BtnChatInfoTabsLeft == null || BtnChatInfoTabsRight == null)
            {
                return;
            }

            var scrollable = ChatInfoTabsScroll.ScrollableWidth;
            var offset = ChatInfoTabsScroll.HorizontalOffset;
            // Small tolerances hide arrows for sub-pixel overflow. With 100 px scrollable: offset
            // 0 shows only the right arrow, offset 50 shows both, and offset 99.5 shows only the
            // left.
            BtnChatInfoTabsLeft.Visibility = scrollable > 2 && offset > 1 ? Visibility.Visible : Visibility.Collapsed;
            BtnChatInfoTabsRight.Visibility = scrollable > 2 && offset < scrollable - 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Normal path: apply precise layout only when the effective viewport width actually changes.
        /// Interactive path (during drag): update the tile size live only while the column count is
        /// unchanged, refresh the breakpoint chrome, and stash the final width so it is applied
        /// when interactive resizing ends.
        /// </summary>
        private void ApplyResponsiveLayoutIfChanged(double viewportWidth)
        {
            // Unusable widths are dropped entirely here, unlike ApplyResponsiveLayout, which falls
            // back to 320.
            if (double.IsNaN(viewportWidth) || double.IsInfinity(viewportWidth) || viewportWidth <= 0)
            {
                return;
            }

            if (_isInteractiveResizing)
            {
                // Only the latest width is kept. SetInteractiveResizeMode(false) applies it.
                _pendingResizeViewportWidth = viewportWidth;
                var interactiveLayout = ComputeResponsiveLayout(viewportWidth);
                // During a drag, rows are never rebuilt. The tile size follows only within the
                // same column count and in steps of at least 8 px, e.g. 96 to 100 is skipped while
                // 96 to 104 is applied.
                if (interactiveLayout.MediaColumns == _lastMediaRowColumns
                    && Math.Abs(MediaTileSize - interactiveLayout.MediaTileSize) >= 8)
                {
                    MediaTileSize = interactiveLayout.MediaTileSize;
                }

                // Chrome still switches live at breakpoints, even though the media columns wait
                // for the drag to end.
                var bucket = ResolveBreakpointBucket(interactiveLayout.MediaColumns);
                if (bucket != _lastAppliedBreakpointBucket)
                {
                    _lastAppliedBreakpointBucket = bucket;
                    ApplyBreakpointChrome(interactiveLayout);
                }

                return;
            }

            // Widths within 0.5 px of the last applied width are ignored, which absorbs the
            // repeated readings from both SizeChanged handlers.
            if (!double.IsNaN(_lastAppliedResponsiveWidth)
                && Math.Abs(viewportWidth - _lastAppliedResponsiveWidth) < 0.5)
            {
                return;
            }

            ApplyResponsiveLayout(viewportWidth);
        }

        private void ChatInfoBodyHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The body host's width is the viewport width that ComputeResponsiveLayout expects.
            ApplyResponsiveLayoutIfChanged(e.NewSize.Width);
        }

        /// <summary>
        /// Restarting on every scroll event keeps pushing the tick back until scrolling has been
        /// idle for the full interval.
        /// </summary>
        private void LstChatInfoMediaGroups_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Restart the idle debounce; visible media is hydrated once scrolling pauses.
            _mediaScrollHydrateTimer.Stop();
            _mediaScrollHydrateTimer.Start();
        }

        private void ChatInfoUnifiedStack_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Differences under 2 px between the stack-derived width and the body host width count
            // as the same size.
            const double sliverResize = 2.0;
            var stackMargin = ChatInfoUnifiedStack.Margin.Left + ChatInfoUnifiedStack.Margin.Right;
            // Adds the stack's margins back so the value is comparable with the body host width,
            // e.g. 300 + 20 = 320.
            var newWidthWithMargin = e.NewSize.Width + stackMargin;
            // Skip when the stack already matches the body host width that was last applied.
            if (ChatInfoBodyHost.ActualWidth > 0
                && Math.Abs(newWidthWithMargin - ChatInfoBodyHost.ActualWidth) < sliverResize
                && !double.IsNaN(_lastAppliedResponsiveWidth)
                && Math.Abs(_lastAppliedResponsiveWidth - ChatInfoBodyHost.ActualWidth) < 1.0)
            {
                return;
            }

            ApplyResponsiveLayoutIfChanged(newWidthWithMargin);
        }

        private void ChatInfoTabsScroll_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // When the tabs barely overflow, the event is left unhandled so normal wheel scrolling
            // continues.
            if (ChatInfoTabsScroll == null || ChatInfoTabsScroll.ScrollableWidth <= 1)
            {
                return;
            }

            // Converts vertical wheel motion to horizontal scrolling at 0.6 px per delta unit. One
            // notch up (+120) moves 72 px toward the start, clamped to the scrollable range.
            var target = Math.Clamp(ChatInfoTabsScroll.HorizontalOffset - e.Delta * 0.6, 0, ChatInfoTabsScroll.ScrollableWidth);
            ChatInfoTabsScroll.ScrollToHorizontalOffset(target);
            UpdateTabScrollHints();
            // Marking the event handled stops the same wheel notch from also scrolling the panel
            // vertically.
            e.Handled = true;
        }

        private void ChatInfoTabsScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateTabScrollHints();
        }

        private void ChatInfoTabsScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateTabScrollHints();
        }

        private void BtnChatInfoTabsLeft_Click(object sender, RoutedEventArgs e)
        {
            if (ChatInfoTabsScroll == null)
            {
                return;
            }

            // Steps 110 px toward the start, never past 0, then refreshes which arrows show.
            ChatInfoTabsScroll.ScrollToHorizontalOffset(Math.Max(0, ChatInfoTabsScroll.HorizontalOffset - 110));
            UpdateTabScrollHints();
        }

        private void BtnChatInfoTabsRight_Click(object sender, RoutedEventArgs e)
        {
            if (ChatInfoTabsScroll == null)
            {
                return;
            }

            // Steps 110 px toward the end, never past the scrollable width.
            ChatInfoTabsScroll.ScrollToHorizontalOffset(Math.Min(ChatInfoTabsScroll.ScrollableWidth, ChatInfoTabsScroll.HorizontalOffset + 110));
            UpdateTabScrollHints();
        }

        /// <summary>
        /// These handlers only forward the markup's events to Host with the same sender and
        /// arguments. All behaviour lives there.
        /// </summary>
        private void BtnAttachmentAction_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnAttachmentAction_Click(sender, e);
        private void BtnChatInfoActionCall_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnChatInfoActionCall_Click(sender, e);
        private void BtnChatInfoActionMessage_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnChatInfoActionMessage_Click(sender, e);
        private void BtnChatInfoActionMute_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnChatInfoActionMute_Click(sender, e);
        private void BtnChatInfoActionVideo_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnChatInfoActionVideo_Click(sender, e);
        private void BtnChatInfoCopyHandle_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnChatInfoCopyHandle_Click(sender, e);
        private void BtnChatInfoGroupCall_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnChatInfoGroupCall_Click(sender, e);
        private void BtnChatInfoLoadOlder_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnChatInfoLoadOlder_Click(sender, e);
        private void BtnChatInfoSearch_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnChatInfoSearch_Click(sender, e);
        /// <summary>
        /// Tab handlers first scroll the clicked tab fully into the tab strip's view, then let Host
        /// switch the tab.
        /// </summary>
        private void BtnChatInfoTabDrawings_Click(object sender, System.Windows.RoutedEventArgs e) { (sender as FrameworkElement)?.BringIntoView(); Host?.BtnChatInfoTabDrawings_Click(sender, e); }
        private void BtnChatInfoTabFiles_Click(object sender, System.Windows.RoutedEventArgs e) { (sender as FrameworkElement)?.BringIntoView(); Host?.BtnChatInfoTabFiles_Click(sender, e); }
        private void BtnChatInfoTabLinks_Click(object sender, System.Windows.RoutedEventArgs e) { (sender as FrameworkElement)?.BringIntoView(); Host?.BtnChatInfoTabLinks_Click(sender, e); }
        private void BtnChatInfoTabMedia_Click(object sender, System.Windows.RoutedEventArgs e) { (sender as FrameworkElement)?.BringIntoView(); Host?.BtnChatInfoTabMedia_Click(sender, e); }
        private void BtnChatInfoTabMembers_Click(object sender, System.Windows.RoutedEventArgs e) { (sender as FrameworkElement)?.BringIntoView(); Host?.BtnChatInfoTabMembers_Click(sender, e); }
        private void BtnChatInfoTabVoice_Click(object sender, System.Windows.RoutedEventArgs e) { (sender as FrameworkElement)?.BringIntoView(); Host?.BtnChatInfoTabVoice_Click(sender, e); }
        private void BtnCloseChatInfo_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnCloseChatInfo_Click(sender, e);
        private void BtnShowAttachmentInFolder_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnShowAttachmentInFolder_Click(sender, e);
        private void ChatInfoBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => Host?.ChatInfoBackdrop_MouseDown(sender, e);
        private void ChatInfoCard_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => Host?.ChatInfoCard_MouseDown(sender, e);
        private void ChatInfoCopyLink_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoCopyLink_Click(sender, e);
        private void ChatInfoCtxDownloadAction_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoCtxDownloadAction_Click(sender, e);
        private void ChatInfoCtxGoToMessage_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoCtxGoToMessage_Click(sender, e);
        private void ChatInfoCtxSaveAs_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoCtxSaveAs_Click(sender, e);
        private void ChatInfoCtxShowInFolder_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoCtxShowInFolder_Click(sender, e);
        private void ChatInfoFileCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => Host?.ChatInfoFileCard_MouseLeftButtonUp(sender, e);
        private void ChatInfoItemContextMenu_Opened(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoItemContextMenu_Opened(sender, e);
        private void ChatInfoJumpToMessage_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoJumpToMessage_Click(sender, e);
        private void ChatInfoLinkCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => Host?.ChatInfoLinkCard_MouseLeftButtonUp(sender, e);
        private void ChatInfoMediaTile_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => Host?.ChatInfoMediaTile_MouseLeftButtonUp(sender, e);
        private void ChatInfoMemberCall_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoMemberCall_Click(sender, e);
        private void ChatInfoMemberMessage_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoMemberMessage_Click(sender, e);
        private void ChatInfoMemberRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => Host?.ChatInfoMemberRow_MouseLeftButtonUp(sender, e);
        private void ChatInfoOpenDrawing_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoOpenDrawing_Click(sender, e);
        private void ChatInfoVoicePlay_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.ChatInfoVoicePlay_Click(sender, e);
        private void TxtChatInfoTabFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Host?.TxtChatInfoTabFilter_TextChanged(sender, e);
        private void BtnClearChatInfoTabFilter_Click(object sender, System.Windows.RoutedEventArgs e) => Host?.BtnClearChatInfoTabFilter_Click(sender, e);
    }
}
