/*
 * Shows one chat message as a row by pushing values from a DiscussMessageItem straight onto named
 * child elements, instead of through per-element bindings. The row finds its child elements once,
 * on the first Loaded or measure pass, and caches them in fields. After a rebind, the next measure
 * pass writes every value through ApplyAll. After that, the item's PropertyChanged events update
 * only the elements that depend on the property that changed. _needsFullSync connects the two
 * paths, and _isSubscribed keeps exactly one handler attached to the current item. Every write
 * first compares against the current value, so repeated notifications cause no layout or render
 * work.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Controls
{
    /// <summary>
    /// <see cref="Grid"/> host for a single message row. It resolves the named child elements
    /// once, on first layout, and applies <see cref="DiscussMessageItem"/> changes through
    /// <see cref="DiscussMessageItem.PropertyChanged"/>. Property writes are guarded with
    /// <see cref="object.ReferenceEquals(object, object)"/> / <see cref="string.Equals(string, string)"/>
    /// checks, so only values that actually changed reach the WPF framework.
    /// </summary>
    public sealed class MessageBubbleRowHost : Grid
    {
        /// <summary>
        /// Attached property set on an ancestor, such as the list that hosts the rows. The row
        /// reads it by walking up the visual tree and calls it during a full sync for media or
        /// reply messages that still lack thumbnails.
        /// </summary>
        public static readonly DependencyProperty MemoryThumbnailHydratorProperty =
            DependencyProperty.RegisterAttached(
                "MemoryThumbnailHydrator",
                typeof(Action<DiscussMessageItem>),
                typeof(MessageBubbleRowHost),
                new PropertyMetadata(null));

        /// <summary>
        /// Attached property set on an ancestor to give every row the same bubble context menu. It
        /// is read once, when the row's refs are resolved, and takes precedence over the
        /// MessageBubbleContextMenu resource.
        /// </summary>
        public static readonly DependencyProperty BubbleContextMenuProperty =
            DependencyProperty.RegisterAttached(
                "BubbleContextMenu",
                typeof(ContextMenu),
                typeof(MessageBubbleRowHost),
                new PropertyMetadata(null));

        /// <summary>Intern cache — avoids per-row-per-update ColorConverter + Freeze allocations.</summary>
        private static readonly ConcurrentDictionary<string, SolidColorBrush> HexBrushCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The message this row currently shows. It is replaced only in OnRowDataContextChanged,
        /// after the old item has been unsubscribed. It stays set while the row is unloaded, so the
        /// next sync can subscribe to it again.
        /// </summary>
        private DiscussMessageItem? _boundItem;
        /// <summary>
        /// Hydrator found on the nearest ancestor that has the attached property, captured once
        /// when the refs are resolved. It stays null when no ancestor sets it, and then no
        /// thumbnail hydration happens.
        /// </summary>
        private Action<DiscussMessageItem>? _memoryThumbHydrator;
        /// <summary>
        /// True while OnItemPropertyChanged is attached to _boundItem. Subscribe and Unsubscribe
        /// check it, so repeated calls from DataContextChanged, Loaded and MeasureOverride never
        /// attach a handler twice.
        /// </summary>
        private bool _isSubscribed;

        /// <summary>True once the named elements have been successfully resolved
        /// from the visual tree.</summary>
        private bool _refsResolved;

        /// <summary>Deferred-sync flag — lets the first layout pass run <see cref="ApplyAll"/>; subsequent
        /// property notifications push incrementally via <see cref="OnItemPropertyChanged"/>.</summary>
        private bool _needsFullSync = true;

        /// <summary>Last <see cref="DiscussMessageItem.IsOwnMessage"/> used to pick the timestamp foreground.</summary>
        private bool? _lastTimeIsOwn;

        // ── Named refs resolved from template tree on first layout ──
        private LazyTemplateSlot? _slotJumpSpotlight;
        /// <summary>
        /// All of these fields stay null until ResolveRefsIfNeeded succeeds. Any of them can stay
        /// null for good if the tree lacks that name or the element has a different type, which is
        /// why every use checks for null.
        /// </summary>
        private StackPanel? _msgRowStack;
        private LazyTemplateSlot? _slotDateSeparator;
        private LazyTemplateSlot? _slotUnreadDivider;
        private Grid? _msgRowHoverHost;
        private Border? _bdrMultiSelectWash;
        private LazyTemplateSlot? _slotRowSelectCheckbox;
        private LazyTemplateSlot? _slotPeerGroupAvatar;
        private BubbleHoverRowPanel? _bubbleHoverRow;
        private LazyTemplateSlot? _slotBubbleJumpGlow;
        private Border? _msgBubbleRoot;
        private LazyTemplateSlot? _slotTopHeader;
        private LazyPayloadSlot? _slotPayload;
        private TelegramBubbleFooterPanel? _pnlBubbleFooter;
        private LazyTemplateSlot? _slotDeletedTombstone;
        private TelegramMessageTextView? _txtMessageBody;
        private LazyTemplateSlot? _slotTranslation;
        private LazyTemplateSlot? _slotLinkPreview;
        private LazyTemplateSlot? _slotReactions;
        private StackPanel? _pnlBubbleMeta;
        private System.Windows.Shapes.Path? _iconBookmarkBadge;
        private TextBlock? _txtDisplayTime;
        private TextBlock? _txtDeliveryStatus;
        private LazyTemplateSlot? _slotRetryButton;
        private LazyTemplateSlot? _slotBubbleJumpOutline;
        private LazyTemplateSlot? _slotSubThreadBadge;

        /// <summary>
        /// Standard attached-property accessor pair. The row calls only the getter, on each
        /// ancestor in turn, while it looks for the nearest hydrator.
        /// </summary>
        public static Action<DiscussMessageItem>? GetMemoryThumbnailHydrator(DependencyObject obj)
            => (Action<DiscussMessageItem>?)obj.GetValue(MemoryThumbnailHydratorProperty);

        public static void SetMemoryThumbnailHydrator(DependencyObject obj, Action<DiscussMessageItem>? value)
            => obj.SetValue(MemoryThumbnailHydratorProperty, value);

        public static ContextMenu? GetBubbleContextMenu(DependencyObject obj)
            => (ContextMenu?)obj.GetValue(BubbleContextMenuProperty);

        public static void SetBubbleContextMenu(DependencyObject obj, ContextMenu? value)
            => obj.SetValue(BubbleContextMenuProperty, value);

        /// <summary>
        /// Setup happens through events because a recycled container can receive a new DataContext
        /// before its children exist, before Loaded, or without a new Loaded at all.
        /// </summary>
        public MessageBubbleRowHost()
        {
            // Fires on every rebind, including when a recycled container moves to another message.
            // It unsubscribes from the old item and schedules a full sync for the new one.
            DataContextChanged += OnRowDataContextChanged;

            // Primary subscription path: subscribe to the DiscussMessageItem at Loaded
            // rather than relying on the order in which the child tree and the
            // DataContext become available.
            Loaded += OnRowLoaded;
            // Detaches from the item so a row that has left the tree does not react to its
            // changes. MeasureOverride or the next Loaded subscribes again.
            Unloaded += OnRowUnloaded;
        }

        /// <summary>
        /// Returns a frozen brush that is shared by every row for a given hex string. Callers can
        /// then skip writes with a ReferenceEquals check, because equal hex strings resolve to the
        /// same instance.
        /// </summary>
        private static SolidColorBrush ResolveHexBrush(string? hex)
        {
            // A null, empty or whitespace colour maps to the shared transparent brush, so the
            // element is not painted instead of throwing.
            if (string.IsNullOrWhiteSpace(hex))
                return Brushes.Transparent;

            // The cache compares keys case-insensitively, so "#FFAABB" and "#ffaabb" return the
            // same brush. Lookup succeeds without locking on this common path.
            if (HexBrushCache.TryGetValue(hex, out var cached))
                return cached;

            // Cap the unique-hex working set; if it is ever crossed, clear and rebuild.
            if (HexBrushCache.Count >= 512)
                HexBrushCache.Clear();

            // Once the cache holds 512 strings it is cleared completely. A hex seen again after
            // that gets a new instance, so each row that still holds the old brush fails the
            // reference check and writes the property once more.
            return HexBrushCache.GetOrAdd(hex, static h =>
            {
                try
                {
                    // ColorConverter accepts the colour formats WPF supports, including #RGB,
                    // #ARGB, #RRGGBB, #AARRGGBB and named colours. An unparsable string throws and
                    // is caught below.
                    var brush = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(h));
                    // A frozen brush cannot be changed and can be used from any thread. That lets
                    // one instance serve every row that uses the same colour.
                    brush.Freeze();
                    return brush;
                }
                catch
                {
                    // The fallback is stored under the bad key too, so an unparsable string is
                    // parsed only once until the next clear and always yields transparent.
                    return Brushes.Transparent;
                }
            });
        }

        // When the message binding changes, fully sync + keep subscription current.
        private void OnRowDataContextChanged(object? sender,
            DependencyPropertyChangedEventArgs e)
        {
            // This must run before _boundItem is reassigned. Unsubscribe removes the handler from
            // whatever _boundItem holds, so reversing the order would leave the old item raising
            // events into this row.
            Unsubscribe();
            _boundItem = e.NewValue as DiscussMessageItem;
            _needsFullSync = true;
            // Refresh Visibility and the payload slot ahead of layout, so a recycled
            // container that flips between hidden and visible does not show a stale row.
            if (_refsResolved)
            {
                // Clearing the payload for a hidden or missing message releases the old message's
                // content right away. A null item clears the payload but leaves the row's
                // Visibility unchanged.
                if (_boundItem == null || _boundItem.IsHiddenFromTimeline)
                    _slotPayload?.SetMessage(null);
                if (_boundItem != null)
                    SetVisibilityIfChanged(this, !_boundItem.IsHiddenFromTimeline);
            }

            // Resolved refs mean the row has already been laid out, which covers recycled
            // containers that never see Loaded again. For a row that is neither, Loaded or
            // MeasureOverride subscribes later through EnsureSynced.
            if (_boundItem != null && (IsLoaded || _refsResolved))
                Subscribe(); // defer subscribe until Loaded if nothing is visible yet

            // Forces a measure pass, where EnsureSynced runs ApplyAll for the new item because
            // _needsFullSync is now true.
            InvalidateMeasure();
        }

        private void OnRowLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded is the first point where the children are sure to exist. Resolving here also
            // finds the ancestor hydrator and context menu, which requires the row to be in the
            // visual tree.
            ResolveRefsIfNeeded();

            // Subscribe fresh — handles the case where DataContext was set before Loaded.
            Subscribe();

            // Apply the current state now so the row renders correctly regardless of
            // whether the named elements were resolved before or after this event.
            EnsureSynced();
        }

        private void OnRowUnloaded(object sender, RoutedEventArgs e)
        {
            // _boundItem is kept on purpose. When the same container is loaded again or measured,
            // EnsureSynced reattaches to the same item without a DataContext change.
            Unsubscribe();
        }

        private void Subscribe()
        {
            // Both guards matter: a null item has nothing to subscribe to, and an existing
            // subscription is never doubled. For example, DataContextChanged followed by Loaded
            // attaches only once.
            if (!_isSubscribed && _boundItem != null)
            {
                _boundItem.PropertyChanged += OnItemPropertyChanged;
                _isSubscribed = true;
            }
        }

        private void Unsubscribe()
        {
            // Clears the flag only when a handler was really removed, which keeps the flag and the
            // actual subscription state in step.
            if (_isSubscribed && _boundItem != null)
            {
                _boundItem.PropertyChanged -= OnItemPropertyChanged;
                _isSubscribed = false;
            }
        }

        /// <summary>
        /// Recycled containers may skip a full <see cref="FrameworkElement.IsLoaded"/> cycle;
        /// MeasureOverride still runs and picks up refs + one <see cref="ApplyAll"/>.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            // Syncing before base.MeasureOverride lets the children measure with the message's
            // visibility, margins and content already applied. Otherwise the row would be measured
            // with stale values and need a second pass.
            EnsureSynced();
            return base.MeasureOverride(constraint);
        }

        private void EnsureSynced()
        {
            // This is a cheap no-op once _refsResolved is set. Before that, every measure pass
            // tries again until the bubble root can be found.
            ResolveRefsIfNeeded();

            // Reattaches after an Unloaded on a recycled row that is measured again without a new
            // Loaded.
            if (_boundItem != null && !_isSubscribed)
                Subscribe();

            // All three conditions are needed. ApplyAll clears _needsFullSync, so later measure
            // passes skip the full write until a rebind or a hidden-flag change sets the flag
            // again.
            if (_needsFullSync && _refsResolved && _boundItem != null)
                ApplyAll(_boundItem);
        }

        // ── Template ref resolution ──────────────────────────────────────────

        /// <summary>
        /// Resolves the named elements of the row's visual tree, by name scope when
        /// available and otherwise by walking the tree.
        /// </summary>
        private void ResolveRefsIfNeeded()
        {
            // Resolution succeeds at most once per row. The context menu and hydrator found here
            // stay in place for the row's lifetime, and so do the tooltip handlers hooked here.
            if (_refsResolved)
                return;

            // FindName finds these names only when they are registered in a name scope visible
            // from this row. When it cannot find the bubble root that way, the method walks the
            // visual tree and matches names directly.
            if (FindName("MsgBubbleRoot") is not Border)
            {
                IndexRefsFromTree(this);
            }
            else
            {
                _slotJumpSpotlight = FindName("SlotJumpSpotlight") as LazyTemplateSlot;
                _msgRowStack = FindName("MsgRowStack") as StackPanel;
                _slotDateSeparator = FindName("SlotDateSeparator") as LazyTemplateSlot;
                _slotUnreadDivider = FindName("SlotUnreadDivider") as LazyTemplateSlot;
                _msgRowHoverHost = FindName("MsgRowHoverHost") as Grid;
                _bdrMultiSelectWash = FindName("BdrMultiSelectWash") as Border;
                _slotRowSelectCheckbox = FindName("SlotRowSelectCheckbox") as LazyTemplateSlot;
                _slotPeerGroupAvatar = FindName("SlotPeerGroupAvatar") as LazyTemplateSlot;
                _bubbleHoverRow = FindName("BubbleHoverRow") as BubbleHoverRowPanel;
                _slotBubbleJumpGlow = FindName("SlotBubbleJumpGlow") as LazyTemplateSlot;
                _msgBubbleRoot = FindName("MsgBubbleRoot") as Border;
                _slotTopHeader = FindName("SlotTopHeader") as LazyTemplateSlot;
                _slotPayload = FindName("SlotPayload") as LazyPayloadSlot;
                _pnlBubbleFooter = FindName("PnlBubbleFooter") as TelegramBubbleFooterPanel;
                _slotDeletedTombstone = FindName("SlotDeletedTombstone") as LazyTemplateSlot;
                _txtMessageBody = FindName("TxtMessageBody") as TelegramMessageTextView;
                _slotTranslation = FindName("SlotTranslation") as LazyTemplateSlot;
                _slotLinkPreview = FindName("SlotLinkPreview") as LazyTemplateSlot;
                _slotReactions = FindName("SlotReactions") as LazyTemplateSlot;
                _pnlBubbleMeta = FindName("PnlBubbleMeta") as StackPanel;
                _iconBookmarkBadge = FindName("IconBookmarkBadge") as System.Windows.Shapes.Path;
                _txtDisplayTime = FindName("TxtDisplayTime") as TextBlock;
                _txtDeliveryStatus = FindName("TxtDeliveryStatus") as TextBlock;
                _slotRetryButton = FindName("SlotRetryButton") as LazyTemplateSlot;
                _slotBubbleJumpOutline = FindName("SlotBubbleJumpOutline") as LazyTemplateSlot;
                _slotSubThreadBadge = FindName("SlotSubThreadBadge") as LazyTemplateSlot;
            }

            // Without the bubble root the row counts as not built yet. _refsResolved stays false,
            // OnItemPropertyChanged only flags a full sync, and the lookup or walk runs again on
            // the next measure or Loaded. Fields found by a partial walk are simply overwritten
            // then.
            if (_msgBubbleRoot == null)
                return; // not yet instantiated — will retry next layout cycle

            // Placeholder tooltips so ToolTipOpening fires; the real text is filled in on open.
            if (_pnlBubbleMeta != null)
            {
                // An empty string gives WPF a non-null ToolTip, and only then does it raise
                // ToolTipOpening. The text itself is read from the item only when the tooltip
                // opens, so timestamp changes never need a tooltip write.
                _pnlBubbleMeta.ToolTip = string.Empty;
                _pnlBubbleMeta.ToolTipOpening += OnBubbleMetaToolTipOpening;
            }

            if (_txtDeliveryStatus != null)
            {
                _txtDeliveryStatus.ToolTip = string.Empty;
                _txtDeliveryStatus.ToolTipOpening += OnDeliveryStatusToolTipOpening;
            }

            // Walks ancestors starting from the parent, and the nearest one that sets the attached
            // property wins.
            _memoryThumbHydrator = ResolveMemoryThumbnailHydrator(this);

            // The attached menu from an ancestor is preferred. Otherwise resource lookup searches
            // this element, its ancestors and then the application resources for the keyed menu.
            // If neither exists, no menu is assigned.
            var bubbleMenu = ResolveBubbleContextMenu(this)
                ?? TryFindResource("MessageBubbleContextMenu") as ContextMenu;
            if (bubbleMenu != null)
            {
                // A menu already set on the element, for example in markup, is kept. The shared
                // menu only fills empty ContextMenu properties, and the hover host and the message
                // body share the same instance.
                if (_msgRowHoverHost != null && _msgRowHoverHost.ContextMenu == null)
                    _msgRowHoverHost.ContextMenu = bubbleMenu;
                if (_txtMessageBody != null && _txtMessageBody.ContextMenu == null)
                    _txtMessageBody.ContextMenu = bubbleMenu;
            }
            _refsResolved = true;
        }

        private static ContextMenu? ResolveBubbleContextMenu(DependencyObject start)
        {
            // Starts from the parent, so a value set on the row itself is ignored, and returns the
            // first non-null value going up. If no ancestor sets it, the loop reaches the root and
            // returns null.
            for (DependencyObject? current = VisualTreeHelper.GetParent(start); current != null;
                 current = VisualTreeHelper.GetParent(current))
            {
                var menu = GetBubbleContextMenu(current);
                if (menu != null) return menu;
            }
            return null;
        }

        private static Action<DiscussMessageItem>? ResolveMemoryThumbnailHydrator(DependencyObject start)
        {
            for (DependencyObject? current = VisualTreeHelper.GetParent(start); current != null;
                 current = VisualTreeHelper.GetParent(current))
            {
                var hydrator = GetMemoryThumbnailHydrator(current);
                if (hydrator != null) return hydrator;
            }
            return null;
        }

        /// <summary>One-time recursive walk over the visual tree that picks up the named elements.</summary>
        private void IndexRefsFromTree(DependencyObject root)
        {
            // A depth-first walk that recurses into every child, including named ones. If a name
            // occurs twice, the element visited last wins. A name whose element has a different
            // type leaves its field null because of the as cast.
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // Unnamed elements, or elements that are not FrameworkElements, are skipped for
                // matching but still searched for named descendants.
                if (child is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
                {
                    switch (fe.Name)
                    {
                        case "SlotJumpSpotlight": _slotJumpSpotlight = fe as LazyTemplateSlot; break;
                        case "MsgRowStack": _msgRowStack = fe as StackPanel; break;
                        case "SlotDateSeparator": _slotDateSeparator = fe as LazyTemplateSlot; break;
                        case "SlotUnreadDivider": _slotUnreadDivider = fe as LazyTemplateSlot; break;
                        case "MsgRowHoverHost": _msgRowHoverHost = fe as Grid; break;
                        case "BdrMultiSelectWash": _bdrMultiSelectWash = fe as Border; break;
                        case "SlotRowSelectCheckbox": _slotRowSelectCheckbox = fe as LazyTemplateSlot; break;
                        case "SlotPeerGroupAvatar": _slotPeerGroupAvatar = fe as LazyTemplateSlot; break;
                        case "BubbleHoverRow": _bubbleHoverRow = fe as BubbleHoverRowPanel; break;
                        case "SlotBubbleJumpGlow": _slotBubbleJumpGlow = fe as LazyTemplateSlot; break;
                        case "MsgBubbleRoot": _msgBubbleRoot = fe as Border; break;
                        case "SlotTopHeader": _slotTopHeader = fe as LazyTemplateSlot; break;
                        case "SlotPayload": _slotPayload = fe as LazyPayloadSlot; break;
                        case "PnlBubbleFooter": _pnlBubbleFooter = fe as TelegramBubbleFooterPanel; break;
                        case "SlotDeletedTombstone": _slotDeletedTombstone = fe as LazyTemplateSlot; break;
                        case "TxtMessageBody": _txtMessageBody = fe as TelegramMessageTextView; break;
                        case "SlotTranslation": _slotTranslation = fe as LazyTemplateSlot; break;
                        case "SlotLinkPreview": _slotLinkPreview = fe as LazyTemplateSlot; break;
                        case "SlotReactions": _slotReactions = fe as LazyTemplateSlot; break;
                        case "PnlBubbleMeta": _pnlBubbleMeta = fe as StackPanel; break;
                        case "IconBookmarkBadge": _iconBookmarkBadge = fe as System.Windows.Shapes.Path; break;
                        case "TxtDisplayTime": _txtDisplayTime = fe as TextBlock; break;
                        case "TxtDeliveryStatus": _txtDeliveryStatus = fe as TextBlock; break;
                        case "SlotRetryButton": _slotRetryButton = fe as LazyTemplateSlot; break;
                        case "SlotBubbleJumpOutline": _slotBubbleJumpOutline = fe as LazyTemplateSlot; break;
                        case "SlotSubThreadBadge": _slotSubThreadBadge = fe as LazyTemplateSlot; break;
                    }
                }
                // Recursion also descends into templated content that has already been applied.
                // Elements whose templates have not been applied yet are missed, and the
                // bubble-root check then triggers a retry.
                IndexRefsFromTree(child);
            }
        }

        private void OnBubbleMetaToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (_pnlBubbleMeta == null)
                return;
            // With no bound item, the text is empty and the tooltip is suppressed.
            string full = _boundItem?.FullTimestampTooltip ?? string.Empty;
            if (string.IsNullOrEmpty(full))
            {
                // No text: suppress the tooltip.
                e.Handled = true;
                return;
            }
            // Replaces the placeholder just before WPF shows it, so the tooltip always shows the
            // item's current text.
            _pnlBubbleMeta.ToolTip = full;
        }

        private void OnDeliveryStatusToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (_txtDeliveryStatus == null)
                return;
            // Same pattern as the timestamp tooltip: the read-by text is fetched on open, and an
            // empty value cancels the tooltip.
            string readBy = _boundItem?.ReadByTooltip ?? string.Empty;
            if (string.IsNullOrEmpty(readBy))
            {
                e.Handled = true;
                return;
            }
            _txtDeliveryStatus.ToolTip = readBy;
        }

        /// <summary>
        /// Mutates <see cref="UIElement.Visibility"/> only when the value differs.
        /// </summary>
        private static void SetVisibilityIfChanged(UIElement? el, bool visible)
        {
            if (el == null) return;
            // False maps to Collapsed rather than Hidden, so hidden parts take no layout space. A
            // hidden delivery status, for example, no longer reserves its width next to the time.
            Visibility v = visible ? Visibility.Visible : Visibility.Collapsed;
            if (el.Visibility != v) el.Visibility = v;
        }

        /// <summary>Writes <c>IsActive</c> only when the value differs.</summary>
        private static void SetSlotActiveIfChanged(LazyTemplateSlot? slot, bool active)
        {
            // Used for every LazyTemplateSlot toggle, both in ApplyAll and in the incremental
            // handler, so turning a slot off and on again is a no-op when nothing changed.
            if (slot != null && slot.IsActive != active)
                slot.IsActive = active;
        }

        // ── Full sync (template ready) ─────────────────────────────────────────

        private void ApplyAll(DiscussMessageItem msg)
        {
            // Cleared first so that property notifications raised while the values below are
            // applied go through the incremental path instead of being dropped.
            _needsFullSync = false;

            // Visibility is the only write a hidden row gets. Its other parts stay as they were
            // until the hidden flag clears, which sets _needsFullSync and triggers another
            // ApplyAll.
            SetVisibilityIfChanged(this, !msg.IsHiddenFromTimeline);

            // Early return for hidden rows.
            if (msg.IsHiddenFromTimeline)
            {
                // Releases the payload content while the row is collapsed.
                _slotPayload?.SetMessage(null);
                return;
            }

            // One flag drives the spotlight, glow and outline slots together. The incremental
            // handler updates the same three slots, so they never get out of step.
            bool spot = msg.ShowRowJumpHighlight;
            SetSlotActiveIfChanged(_slotJumpSpotlight, spot);
            SetSlotActiveIfChanged(_slotBubbleJumpGlow, spot);
            SetSlotActiveIfChanged(_slotBubbleJumpOutline, spot);

            // Thickness equality compares all four sides, so a margin that is rebuilt with the
            // same values does not cause a new layout.
            if (_msgRowStack != null && _msgRowStack.Margin != msg.BubbleItemMargin)
                _msgRowStack.Margin = msg.BubbleItemMargin;

            SetSlotActiveIfChanged(_slotDateSeparator, msg.ShowDateSeparator);
            SetSlotActiveIfChanged(_slotUnreadDivider, msg.ShowUnreadDivider);

            if (_msgRowHoverHost != null)
            {
                // The Tag passes the bound message to this element. The reference check skips the
                // write when the row is synced again for the same item.
                if (!ReferenceEquals(_msgRowHoverHost.Tag, msg))
                    _msgRowHoverHost.Tag = msg;
                bool selectionMode = msg.IsSelectionModeActive;
                // In selection mode the hover host forces a hand cursor over all of its children.
                // Outside it, a null cursor with ForceCursor false lets each child show its own
                // cursor.
                Cursor? hostCursor = selectionMode ? Cursors.Hand : null;
                if (!Equals(_msgRowHoverHost.Cursor, hostCursor))
                    _msgRowHoverHost.Cursor = hostCursor;
                if (_msgRowHoverHost.ForceCursor != selectionMode)
                    _msgRowHoverHost.ForceCursor = selectionMode;
            }

            SetVisibilityIfChanged(_bdrMultiSelectWash, msg.IsRowAnySelected);
            SetSlotActiveIfChanged(_slotRowSelectCheckbox, msg.IsSelectionModeActive);
            SetSlotActiveIfChanged(_slotPeerGroupAvatar, msg.ReserveGroupSenderAvatarGutter);

            if (_bubbleHoverRow != null)
            {
                if (!ReferenceEquals(_bubbleHoverRow.Tag, msg))
                    _bubbleHoverRow.Tag = msg;
                if (_bubbleHoverRow.IsOwnMessage != msg.IsOwnMessage)
                    _bubbleHoverRow.IsOwnMessage = msg.IsOwnMessage;
                // Only the row that is last visible in the timeline prefers upward overflow, which
                // keeps the hover row's overflow inside the list.
                bool imageSheetPlacement = msg.IsLastVisibleInTimeline;
                if (_bubbleHoverRow.PreferUpwardOverflow != imageSheetPlacement)
                    _bubbleHoverRow.PreferUpwardOverflow = imageSheetPlacement;
            }

            if (_msgBubbleRoot != null)
            {
                if (!ReferenceEquals(_msgBubbleRoot.Tag, msg))
                    _msgBubbleRoot.Tag = msg;

                // MaxWidth starts at double.PositiveInfinity, and Infinity minus a finite width
                // exceeds the tolerance, so the first sync always writes.
                double maxWidth = msg.BubbleMaxWidth;
                // The 0.01 tolerance absorbs rounding. A width of 420.004 against a current 420 is
                // skipped, while 421 is written.
                if (Math.Abs(_msgBubbleRoot.MaxWidth - maxWidth) > 0.01)
                    _msgBubbleRoot.MaxWidth = maxWidth;

                // Because ResolveHexBrush returns cached instances, an unchanged hex gives the
                // same brush and the reference check skips the write. Null, empty or invalid hex
                // resolves to transparent.
                var bg = ResolveHexBrush(msg.BubbleBackgroundHex);
                if (!ReferenceEquals(_msgBubbleRoot.Background, bg))
                    _msgBubbleRoot.Background = bg;

                var border = ResolveHexBrush(msg.BubbleBorderHex);
                if (!ReferenceEquals(_msgBubbleRoot.BorderBrush, border))
                    _msgBubbleRoot.BorderBrush = border;

                // CornerRadius and Thickness are value types with component-wise equality, so
                // these checks compare values, not references.
                var corner = msg.BubbleCornerRadius;
                if (_msgBubbleRoot.CornerRadius != corner)
                    _msgBubbleRoot.CornerRadius = corner;

                var padding = msg.BubblePadding;
                if (_msgBubbleRoot.Padding != padding)
                    _msgBubbleRoot.Padding = padding;
            }

            // Hydration runs only during a full sync, and only for media or reply messages that
            // lack some thumbnail or are album groups. For example, a media message with its own
            // thumbnail but no reply thumbnail still makes the call, and album groups always do.
            if (_memoryThumbHydrator != null && (msg.IsVisualMedia || msg.HasReplyQuote)
                && (msg.ThumbnailSource == null || msg.IsImageAlbumGroup
                    || msg.ReplyToThumbnailSource == null))
            {
                // Called synchronously on the UI thread during ApplyAll, often inside a measure
                // pass.
                _memoryThumbHydrator(msg);
            }

            SetSlotActiveIfChanged(_slotTopHeader, msg.ShowBubbleTopHeader);

            // Set the payload before the footer — SlotPayload sits between header and
            // footer in the tree (header → content → footer).
            _slotPayload?.SetMessage(msg);

            // The footer's visibility and margin are written only when the footer element exists.
            // The incremental handler instead lets SetVisibilityIfChanged absorb a null footer.
            if (_pnlBubbleFooter != null)
            {
                SetVisibilityIfChanged(_pnlBubbleFooter, msg.ShowBottomFooterRow);
                var footerMargin = msg.BottomFooterMargin;
                if (_pnlBubbleFooter.Margin != footerMargin)
                    _pnlBubbleFooter.Margin = footerMargin;
            }

            SetSlotActiveIfChanged(_slotDeletedTombstone, msg.IsDeleted);

            if (_txtMessageBody != null)
            {
                if (!ReferenceEquals(_txtMessageBody.Tag, msg))
                    _txtMessageBody.Tag = msg;
                // The body collapses whenever the item reports its text as not selectable, for
                // example when a tombstone replaces a deleted message.
                SetVisibilityIfChanged(_txtMessageBody, msg.IsTextSelectable);
                // Ordinal comparison means only an exact character change rewrites TextContent, so
                // re-syncing a row with the same text is free.
                string content = msg.EffectiveContent;
                if (!string.Equals(_txtMessageBody.TextContent, content, StringComparison.Ordinal))
                    _txtMessageBody.TextContent = content;
                var fg = ResolveHexBrush(msg.ContentForegroundHex);
                if (!ReferenceEquals(_txtMessageBody.Foreground, fg))
                    _txtMessageBody.Foreground = fg;
            }

            SetSlotActiveIfChanged(_slotTranslation, msg.ShowTranslationSection);
            SetSlotActiveIfChanged(_slotLinkPreview, msg.ShowLinkPreview);
            SetSlotActiveIfChanged(_slotReactions, msg.ShowGroupFooterReactionChips);

            SetVisibilityIfChanged(_iconBookmarkBadge, msg.ShowBookmarkBadge);

            if (_txtDisplayTime != null)
            {
                string tt = msg.DisplayTimeText;
                if (!string.Equals(_txtDisplayTime.Text, tt, StringComparison.Ordinal))
                    _txtDisplayTime.Text = tt;

                bool own = msg.IsOwnMessage;
                // _lastTimeIsOwn starts as null, so the first sync always sets the reference.
                // After that, the reference is set again only when ownership flips.
                if (_lastTimeIsOwn != own)
                {
                    _lastTimeIsOwn = own;
                    // SetResourceReference keeps a dynamic resource link, so theme changes update
                    // the time colour without a new write. Comparing the stored flag avoids
                    // recreating the link, because the resolved Foreground brush would not show
                    // which key it came from.
                    _txtDisplayTime.SetResourceReference(TextBlock.ForegroundProperty,
                        own ? "Evtarel.Bubble.Out.Time" : "Evtarel.Text.Subtle");
                }
            }

            if (_txtDeliveryStatus != null)
            {
                // The icon text controls both the content and the visibility: an empty string
                // collapses the status, so rows without a status take no width.
                string status = msg.DeliveryStatusIcon;
                if (!string.Equals(_txtDeliveryStatus.Text, status, StringComparison.Ordinal))
                    _txtDeliveryStatus.Text = status;
                // Visibility is based on the item value, not on Text, so a null icon also
                // collapses the element.
                SetVisibilityIfChanged(_txtDeliveryStatus, !string.IsNullOrEmpty(status));
                var deliveryFg = ResolveHexBrush(msg.DeliveryStatusColorHex);
                if (!ReferenceEquals(_txtDeliveryStatus.Foreground, deliveryFg))
                    _txtDeliveryStatus.Foreground = deliveryFg;
            }

            SetSlotActiveIfChanged(_slotRetryButton, msg.IsFailed);

            if (_slotSubThreadBadge != null)
            {
                // The sub-thread badge is aligned like the bubble, so it stays next to the bubble
                // whether the bubble sits left or right.
                SetSlotActiveIfChanged(_slotSubThreadBadge, msg.HasSubThreadReplies);
                var hAlign = msg.BubbleHorizontalAlignment;
                if (_slotSubThreadBadge.HorizontalAlignment != hAlign)
                    _slotSubThreadBadge.HorizontalAlignment = hAlign;
            }
        }

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // PropertyChanged can be raised off the UI thread. The handler then posts itself to
            // the dispatcher and returns without waiting, so the caller is never blocked and the
            // UI elements are touched only on their own thread.
            if (!Dispatcher.CheckAccess())
            {
                // A posted call can run after the row has been rebound. The sender check below
                // then drops it because the sender is no longer _boundItem.
                _ = Dispatcher.BeginInvoke(new Action(() => OnItemPropertyChanged(sender, e)));
                return;
            }

            // Ignores events from any item other than the current one, such as stale notifications
            // queued before a recycle.
            if (sender is not DiscussMessageItem msg || !ReferenceEquals(msg, _boundItem))
                return;

            // Before the refs exist there is nowhere to write. Flagging a full sync makes the
            // first successful EnsureSynced apply every value, including this change.
            if (!_refsResolved)
            {
                _needsFullSync = true;
                return;
            }

            var prop = e.PropertyName;

            // The hidden flag is handled before the full-sync check so that a row still waiting
            // for its first sync can collapse immediately. Showing the row again always goes
            // through a complete ApplyAll.
            if (prop == nameof(DiscussMessageItem.IsHiddenFromTimeline))
            {
                SetVisibilityIfChanged(this, !msg.IsHiddenFromTimeline);
                if (msg.IsHiddenFromTimeline)
                    _slotPayload?.SetMessage(null);
                // The hidden path in ApplyAll skipped every other write, so showing the row again
                // needs a full rewrite. InvalidateMeasure makes MeasureOverride perform it.
                _needsFullSync = true;
                InvalidateMeasure();
                return;
            }

            // While a full sync is pending, single writes are pointless because ApplyAll will
            // write everything. A hidden row keeps all updates until it becomes visible.
            if (_needsFullSync || msg.IsHiddenFromTimeline)
                return;

            // By INotifyPropertyChanged convention, a null or empty name means every property may
            // have changed, so the row is rewritten in full at once, without waiting for a measure
            // pass.
            if (string.IsNullOrEmpty(prop))
            {
                ApplyAll(msg);
                return;
            }

            // Each case writes only the elements derived from that property, using the same
            // compare-before-write rules as ApplyAll. Names with no case here change nothing on
            // screen.
            switch (prop)
            {
                // These three slots stay tied to one flag, matching ApplyAll.
                case nameof(DiscussMessageItem.ShowRowJumpHighlight):
                    bool sp = msg.ShowRowJumpHighlight;
                    SetSlotActiveIfChanged(_slotJumpSpotlight, sp);
                    SetSlotActiveIfChanged(_slotBubbleJumpGlow, sp);
                    SetSlotActiveIfChanged(_slotBubbleJumpOutline, sp);
                    break;
                case nameof(DiscussMessageItem.BubbleItemMargin):
                    if (_msgRowStack != null)
                    {
                        var m = msg.BubbleItemMargin;
                        if (_msgRowStack.Margin != m) _msgRowStack.Margin = m;
                    }
                    break;
                case nameof(DiscussMessageItem.ShowDateSeparator):
                    SetSlotActiveIfChanged(_slotDateSeparator, msg.ShowDateSeparator);
                    break;
                case nameof(DiscussMessageItem.ShowUnreadDivider):
                    SetSlotActiveIfChanged(_slotUnreadDivider, msg.ShowUnreadDivider);
                    break;
                case nameof(DiscussMessageItem.IsSelectionModeActive):
                    bool selMode = msg.IsSelectionModeActive;
                    if (_msgRowHoverHost != null)
                    {
                        Cursor? c = selMode ? Cursors.Hand : null;
                        if (!Equals(_msgRowHoverHost.Cursor, c))
                            _msgRowHoverHost.Cursor = c;
                        if (_msgRowHoverHost.ForceCursor != selMode)
                            _msgRowHoverHost.ForceCursor = selMode;
                    }
                    SetSlotActiveIfChanged(_slotRowSelectCheckbox, selMode);
                    break;
                case nameof(DiscussMessageItem.IsRowAnySelected):
                    SetVisibilityIfChanged(_bdrMultiSelectWash, msg.IsRowAnySelected);
                    break;
                case nameof(DiscussMessageItem.ReserveGroupSenderAvatarGutter):
                    SetSlotActiveIfChanged(_slotPeerGroupAvatar, msg.ReserveGroupSenderAvatarGutter);
                    break;
                // Ownership feeds two places: the hover row's own/peer flag and the time
                // foreground key. Both use the same guards as ApplyAll, so _lastTimeIsOwn stays
                // accurate.
                case nameof(DiscussMessageItem.IsOwnMessage):
                    bool isOwn = msg.IsOwnMessage;
                    if (_bubbleHoverRow != null && _bubbleHoverRow.IsOwnMessage != isOwn)
                        _bubbleHoverRow.IsOwnMessage = isOwn;
                    // Own-message rows use the bubble-out time foreground, others the subtle text one.
                    if (_txtDisplayTime != null && _lastTimeIsOwn != isOwn)
                    {
                        _lastTimeIsOwn = isOwn;
                        _txtDisplayTime.SetResourceReference(TextBlock.ForegroundProperty,
                            isOwn ? "Evtarel.Bubble.Out.Time" : "Evtarel.Text.Subtle");
                    }
                    break;
                // Moves the upward-overflow preference when another row becomes the last visible
                // one.
                case nameof(DiscussMessageItem.IsLastVisibleInTimeline):
                    if (_bubbleHoverRow != null)
                    {
                        bool imageSheetPlacement = msg.IsLastVisibleInTimeline;
                        if (_bubbleHoverRow.PreferUpwardOverflow != imageSheetPlacement)
                            _bubbleHoverRow.PreferUpwardOverflow = imageSheetPlacement;
                    }
                    break;
                case nameof(DiscussMessageItem.BubbleMaxWidth):
                    if (_msgBubbleRoot != null)
                    {
                        double mw = msg.BubbleMaxWidth;
                        if (Math.Abs(_msgBubbleRoot.MaxWidth - mw) > 0.01)
                            _msgBubbleRoot.MaxWidth = mw;
                    }
                    break;
                case nameof(DiscussMessageItem.BubbleBackgroundHex):
                    if (_msgBubbleRoot != null)
                    {
                        var bg = ResolveHexBrush(msg.BubbleBackgroundHex);
                        if (!ReferenceEquals(_msgBubbleRoot.Background, bg))
                            _msgBubbleRoot.Background = bg;
                    }
                    break;
                case nameof(DiscussMessageItem.BubbleBorderHex):
                    if (_msgBubbleRoot != null)
                    {
                        var border = ResolveHexBrush(msg.BubbleBorderHex);
                        if (!ReferenceEquals(_msgBubbleRoot.BorderBrush, border))
                            _msgBubbleRoot.BorderBrush = border;
                    }
                    break;
                case nameof(DiscussMessageItem.BubbleCornerRadius):
                    if (_msgBubbleRoot != null)
                    {
                        var corner = msg.BubbleCornerRadius;
                        if (_msgBubbleRoot.CornerRadius != corner)
                            _msgBubbleRoot.CornerRadius = corner;
                    }
                    break;
                case nameof(DiscussMessageItem.BubblePadding):
                    if (_msgBubbleRoot != null)
                    {
                        var padding = msg.BubblePadding;
                        if (_msgBubbleRoot.Padding != padding)
                            _msgBubbleRoot.Padding = padding;
                    }
                    break;
                case nameof(DiscussMessageItem.ShowBubbleTopHeader):
                    SetSlotActiveIfChanged(_slotTopHeader, msg.ShowBubbleTopHeader);
                    break;
                // A change of payload kind passes the same message to the payload slot again, so
                // it can rebuild its content for the new kind.
                case nameof(DiscussMessageItem.PayloadKind):
                    _slotPayload?.SetMessage(msg);
                    break;
                case nameof(DiscussMessageItem.ShowBottomFooterRow):
                    SetVisibilityIfChanged(_pnlBubbleFooter, msg.ShowBottomFooterRow);
                    break;
                case nameof(DiscussMessageItem.BottomFooterMargin):
                    if (_pnlBubbleFooter != null)
                    {
                        var footerMargin = msg.BottomFooterMargin;
                        if (_pnlBubbleFooter.Margin != footerMargin)
                            _pnlBubbleFooter.Margin = footerMargin;
                    }
                    break;
                // A deletion affects several displays at once, so this case refreshes the
                // tombstone, body visibility and text, footer, time and payload together instead
                // of waiting for separate notifications.
                case nameof(DiscussMessageItem.IsDeleted):
                    SetSlotActiveIfChanged(_slotDeletedTombstone, msg.IsDeleted);
                    SetVisibilityIfChanged(_txtMessageBody, msg.IsTextSelectable);
                    SetVisibilityIfChanged(_pnlBubbleFooter, msg.ShowBottomFooterRow);
                    if (_txtMessageBody != null)
                    {
                        string txt = msg.EffectiveContent;
                        if (!string.Equals(_txtMessageBody.TextContent, txt, StringComparison.Ordinal))
                            _txtMessageBody.TextContent = txt;
                    }
                    if (_txtDisplayTime != null)
                    {
                        string tdt = msg.DisplayTimeText;
                        if (!string.Equals(_txtDisplayTime.Text, tdt, StringComparison.Ordinal))
                            _txtDisplayTime.Text = tdt;
                    }
                    _slotPayload?.SetMessage(msg);
                    break;
                case nameof(DiscussMessageItem.IsTextSelectable):
                    SetVisibilityIfChanged(_txtMessageBody, msg.IsTextSelectable);
                    break;
                // Unlike ApplyAll, this path changes only the text. Body visibility and foreground
                // follow their own notifications.
                case nameof(DiscussMessageItem.EffectiveContent):
                    if (_txtMessageBody != null)
                    {
                        string content = msg.EffectiveContent;
                        if (!string.Equals(_txtMessageBody.TextContent, content, StringComparison.Ordinal))
                            _txtMessageBody.TextContent = content;
                    }
                    break;
                case nameof(DiscussMessageItem.ContentForegroundHex):
                    if (_txtMessageBody != null)
                    {
                        var fg = ResolveHexBrush(msg.ContentForegroundHex);
                        if (!ReferenceEquals(_txtMessageBody.Foreground, fg))
                            _txtMessageBody.Foreground = fg;
                    }
                    break;
                case nameof(DiscussMessageItem.ShowTranslationSection):
                    SetSlotActiveIfChanged(_slotTranslation, msg.ShowTranslationSection);
                    break;
                case nameof(DiscussMessageItem.ShowLinkPreview):
                    SetSlotActiveIfChanged(_slotLinkPreview, msg.ShowLinkPreview);
                    break;
                case nameof(DiscussMessageItem.ShowGroupFooterReactionChips):
                    SetSlotActiveIfChanged(_slotReactions, msg.ShowGroupFooterReactionChips);
                    break;
                case nameof(DiscussMessageItem.ShowBookmarkBadge):
                    SetVisibilityIfChanged(_iconBookmarkBadge, msg.ShowBookmarkBadge);
                    break;
                case nameof(DiscussMessageItem.DisplayTimeText):
                    if (_txtDisplayTime != null)
                    {
                        string tt = msg.DisplayTimeText;
                        if (!string.Equals(_txtDisplayTime.Text, tt, StringComparison.Ordinal))
                            _txtDisplayTime.Text = tt;
                    }
                    break;
                // The text and visibility of the delivery status change together, so an icon that
                // becomes empty hides the element in the same pass.
                case nameof(DiscussMessageItem.DeliveryStatusIcon):
                    if (_txtDeliveryStatus != null)
                    {
                        string status = msg.DeliveryStatusIcon;
                        if (!string.Equals(_txtDeliveryStatus.Text, status, StringComparison.Ordinal))
                            _txtDeliveryStatus.Text = status;
                        SetVisibilityIfChanged(_txtDeliveryStatus, !string.IsNullOrEmpty(status));
                    }
                    break;
                case nameof(DiscussMessageItem.DeliveryStatusColorHex):
                    if (_txtDeliveryStatus != null)
                    {
                        var cfg = ResolveHexBrush(msg.DeliveryStatusColorHex);
                        if (!ReferenceEquals(_txtDeliveryStatus.Foreground, cfg))
                            _txtDeliveryStatus.Foreground = cfg;
                    }
                    break;
                case nameof(DiscussMessageItem.IsFailed):
                    SetSlotActiveIfChanged(_slotRetryButton, msg.IsFailed);
                    break;
                case nameof(DiscussMessageItem.HasSubThreadReplies):
                    SetSlotActiveIfChanged(_slotSubThreadBadge, msg.HasSubThreadReplies);
                    break;
                // Only the badge's alignment follows the bubble here. The bubble's own placement
                // is not set by this row.
                case nameof(DiscussMessageItem.BubbleHorizontalAlignment):
                    if (_slotSubThreadBadge != null)
                    {
                        var ha = msg.BubbleHorizontalAlignment;
                        if (_slotSubThreadBadge.HorizontalAlignment != ha)
                            _slotSubThreadBadge.HorizontalAlignment = ha;
                    }
                    break;
            }
        }
    }
}
