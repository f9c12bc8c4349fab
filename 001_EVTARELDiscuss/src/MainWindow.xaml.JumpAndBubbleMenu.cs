/*
 * Handles jumping to a message by id and rebuilding a message's right-click menu each time it
 * opens. A jump switches to the dialog, searches the loaded messages, asks the session for a
 * history window around the id, then pulls up to three older pages before it scrolls and
 * highlights the message or shows a toast. The menu path resolves the clicked message, picks
 * single or multi-selection mode, sets each named item, hands media items to helpers, then tidies
 * separators and caps the height. Cached selection and link state is used once per menu open, and
 * window activation rescans attachment download states at most every two seconds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>
    /// Message whose text selection was cached before the menu opened.
    /// PrepareMessageBubbleContextMenu reads it only if the same object is right-clicked, and then
    /// always clears it, so the cache lasts one menu open.
    /// </summary>
    private DiscussMessageItem? _lastSelectedTextMessage;
    /// <summary>
    /// Plain text of that cached selection. It is used only when non-empty and only for the
    /// matching message.
    /// </summary>
    private string _lastSelectedMessageText = string.Empty;
    /// <summary>
    /// Markdown form of the cached selection. It is cleared together with the plain text.
    /// </summary>
    private string _lastSelectedMessageMarkdown = string.Empty;
    /// <summary>
    /// Message whose link was last right-clicked. It is matched by reference and then cleared on
    /// every menu open, like the text cache.
    /// </summary>
    private DiscussMessageItem? _lastRightClickedLinkMessage;
    /// <summary>
    /// URL paired with the message above. If it is empty, the menu falls back to hit-testing the
    /// text under the mouse.
    /// </summary>
    private string _lastRightClickedLinkUrl = string.Empty;
    private readonly DiscussSession _session;
    /// <summary>
    /// Environment.TickCount64 value of the last attachment-state rescan. It is only updated when a
    /// rescan actually runs.
    /// </summary>
    private long _lastAttachmentStateRefreshTickMs;
    /// <summary>Reply (or similar) navigation: load older pages until target id or history end.</summary>
    private bool _isLoadingMoreForJump;
    /// <summary>
    /// Count of jump-driven history loads in flight. Each nested jump adds one, and the flag above
    /// stays true until the last of them finishes.
    /// </summary>
    private int _jumpHistoryLoadCount;
    /// <summary>
    /// Nesting depth of running jumps. It rises on entry and falls in a finally block, clamped so
    /// it never goes below zero.
    /// </summary>
    private int _activeMessageJumpDepth;
    /// <summary>
    /// Read fresh on each pass of the jump's older-page loop, so the loop stops as soon as it is
    /// false.
    /// </summary>
    private bool _hasMoreOlderMessages;
    /// <summary>Unified viewport anchor truth (pinned vs unpinned).</summary>
    private readonly ChatScrollTracker _scrollTracker = new();
    /// <summary>
    /// Animated scroller for the message list. It may be null, and a jump stops it before
    /// navigating.
    /// </summary>
    private SmoothScrollController? _messagesSmoothScroller;
    /// <summary>
    /// Incremented by each jump, so scroll work tagged with an older version number no longer
    /// matches.
    /// </summary>
    private int _programmaticScrollVersion;
    /// <summary>Follow-up jump-bottom after initial paint/measure (no wall-clock delays).</summary>
    private int _pendingScrollToBottomVersion;
    /// <summary>
    /// Bottom-chase counter. A jump zeroes it together with the pending version.
    /// </summary>
    private int _pendingScrollToBottomChaseCount;
    /// <summary>
    /// Set on every menu open to true when the menu belongs to an album tile or document group
    /// card. Otherwise it is false.
    /// </summary>
    private bool _contextMenuTargetIsGroupItem;
    /// <summary>
    /// When non-null and not a summary, this makes the field-progress menu item available.
    /// </summary>
    private TaskContextCardInfo? _activeTaskContext;

    /// <summary>
    /// Every await below is followed by a cancellation check that returns early. The finally blocks
    /// still undo the depth and load counters, and no toast is shown on those early returns. Ids of
    /// zero or below are ignored.
    /// </summary>
    private async Task JumpToMessageByIdAsync(
        long messageId,
        string? threadId = null,
        long? timestampHintMs = null,
        CancellationToken ct = default)
    {
        if (messageId <= 0 || ct.IsCancellationRequested)
            return;
        _activeMessageJumpDepth++;
        try
        {
            // This reset runs before the dialog switch. Stopping animation, bumping the version
            // and zeroing the pending scroll-to-bottom state keeps an earlier follow-up scroll
            // from pulling the view back to the bottom.
            _messagesSmoothScroller?.Stop();
            _programmaticScrollVersion++;
            _pendingScrollToBottomVersion = 0;
            _pendingScrollToBottomChaseCount = 0;
            _scrollTracker.MarkUnpinnedForHistoryNavigation(180);
            CloseChatInfoOverlay();
            // The window is restored and brought forward first, so the jump also works when it
            // starts while the window is hidden or minimized.
            if (!IsVisible)
                Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
            await SwitchToDialogForJumpAsync(threadId);
            if (ct.IsCancellationRequested)
                return;

            // The target is first looked for in messages already loaded for the dialog. No network
            // or history call is made if it is already there.
            var target = _session.ActiveMessages.FirstOrDefault(m => m.Id == messageId);
            if (target == null)
            {
                // Awaiting an empty Render-priority dispatcher call lets queued dispatcher work of
                // higher priority run. Any messages it adds are then included in the second
                // search.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                if (ct.IsCancellationRequested)
                    return;
                target = _session.ActiveMessages.FirstOrDefault(m => m.Id == messageId);
            }
            if (target == null)
            {
                // The counter is raised before the flag is set, so overlapping jumps keep the flag
                // true until every one of them has passed its finally block.
                _jumpHistoryLoadCount++;
                _isLoadingMoreForJump = true;
                try
                {
                    // The timestamp hint is passed through as given and may be null. The session
                    // decides how to use it to centre the loaded window.
                    await _session.LoadHistoryWindowAroundAsync(messageId, timestampHintMs, ct);
                    if (ct.IsCancellationRequested)
                        return;
                    target = _session.ActiveMessages.FirstOrDefault(m => m.Id == messageId);
                    if (target == null)
                    {
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                        if (ct.IsCancellationRequested)
                            return;
                        target = _session.ActiveMessages.FirstOrDefault(m => m.Id == messageId);
                    }

                    if (target == null)
                    {
                        // At most three older pages are loaded, and the loop stops early once the
                        // target is found, no older history remains, or cancellation is requested.
                        // Example: if the first page adds 50 messages without the target and the
                        // second adds none, the loop breaks after the second page.
                        for (int page = 0; page < 3 && target == null && _hasMoreOlderMessages && !ct.IsCancellationRequested; page++)
                        {
                            int beforeCount = _session.ActiveMessages.Count;
                            await _session.LoadOlderMessagesAsync();
                            if (ct.IsCancellationRequested)
                                return;
                            target = _session.ActiveMessages.FirstOrDefault(m => m.Id == messageId);
                            // A page that leaves the count unchanged means history returned
                            // nothing new, so further pages would repeat the same empty result.
                            if (_session.ActiveMessages.Count <= beforeCount && target == null)
                                break;
                        }
                    }
                }
                finally
                {
                    if (_jumpHistoryLoadCount > 0)
                        _jumpHistoryLoadCount--;
                    _isLoadingMoreForJump = _jumpHistoryLoadCount > 0;
                }
            }

            if (ct.IsCancellationRequested)
                return;

            // When every stage misses, the user gets a toast instead of a scroll.
            if (target != null)
                await ScrollMessageIntoViewAndHighlightAsync(target, false);
            else
                ShowChatToast("Message is outside loaded history", true);
        }
        finally
        {
            if (_activeMessageJumpDepth > 0)
                _activeMessageJumpDepth--;
        }
    }

    internal void ReplyQuoteBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled before any check, so even ignored clicks, such as those in
        // selection mode, do not reach handlers further up the tree.
        e.Handled = true;
        if (_session.IsMessageSelectionMode)
            return;
        if (sender is not FrameworkElement fe || fe.Tag is not DiscussMessageItem msg)
            return;
        // A null reply id becomes zero and is rejected by the check below. Only positive ids start
        // a jump, and the jump uses the quoting message's thread.
        var parentId = msg.ReplyToId.GetValueOrDefault();
        if (parentId <= 0)
            return;
        RunUiAsync(() => JumpToMessageByIdAsync(parentId, msg.ThreadId), nameof(ReplyQuoteBlock_MouseLeftButtonUp));
    }

    internal void MessageBubble_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.ContextMenu == null)
            return;
        // If some element between the click origin and this bubble has its own context menu, that
        // nearer menu is left to handle the event and this one is not prepared.
        if (HasCloserContextMenuElement(e.OriginalSource as DependencyObject, fe))
            return;

        fe.ContextMenu.PlacementTarget = fe;
        // The menu is anchored at the mouse pointer with no vertical shift, and the bubble is made
        // its placement target before items are prepared.
        fe.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        fe.ContextMenu.VerticalOffset = 0;
        PrepareMessageBubbleContextMenu(fe, fe.ContextMenu);
    }

    /// <summary>
    /// Walks up from the clicked element through visual or logical parents until it reaches the
    /// bubble. It returns true as soon as an element in between owns a ContextMenu.
    /// </summary>
    private static bool HasCloserContextMenuElement(DependencyObject? origin, FrameworkElement current)
    {
        DependencyObject? node = origin;
        while (node != null && !ReferenceEquals(node, current))
        {
            if (node is FrameworkElement element && element.ContextMenu != null)
                return true;

            node = GetVisualOrLogicalParent(node);
        }

        return false;
    }

    internal void PrepareMessageBubbleContextMenu(FrameworkElement fe, ContextMenu menu)
    {
        if (menu == null) return;
        // The message is resolved in order from the element's Tag, then its DataContext, then the
        // placement target's Tag and DataContext. If none of them holds a message, the menu is
        // left as it is.
        var msg = fe?.Tag as DiscussMessageItem
            ?? (fe?.DataContext as DiscussMessageItem)
            ?? (menu.PlacementTarget as FrameworkElement)?.Tag as DiscussMessageItem
            ?? (menu.PlacementTarget as FrameworkElement)?.DataContext as DiscussMessageItem;
        if (msg == null)
            return;

        var menuName = fe?.Name ?? (menu.PlacementTarget as FrameworkElement)?.Name ?? string.Empty;
        // Item names decide group mode. Only "AlbumPhotoTile" and "DocGroupItemCard" menus ask the
        // session about selection of the group member rather than the whole message.
        var isPhotoGridGroupItemMenu =
            string.Equals(menuName, "AlbumPhotoTile", StringComparison.Ordinal)
            || string.Equals(menuName, "DocGroupItemCard", StringComparison.Ordinal);
        _contextMenuTargetIsGroupItem = isPhotoGridGroupItemMenu;
        var hasMessageSelection = _session.IsMessageSelectionMode && _session.SelectedMessageCount > 0;
        var isCurrentTargetSelected = hasMessageSelection && _session.IsMessageOrGroupSelected(msg, isPhotoGridGroupItemMenu);
        // Multi mode applies only when the right-clicked message is itself selected.
        // Right-clicking an unselected message while others are selected still gives the
        // single-message menu for that message.
        var selectedMessagesForAction = isCurrentTargetSelected
            ? _session.GetSelectedMessages()
            : System.Array.Empty<DiscussMessageItem>();
        bool useMultiForMenu = isCurrentTargetSelected && selectedMessagesForAction.Count > 0;
        // In multi mode the quick reaction bar gets no message.
        PopulateQuickReactionBar(menu, useMultiForMenu ? null : msg);

        var selectableText = FindMessageSelectableText(fe, menu);
        string selectedText = string.Empty;
        string selectedMarkdown = string.Empty;
        // A live selection in the text control wins over the cached one. In multi mode neither is
        // used, so selectedText stays empty.
        if (!useMultiForMenu)
        {
            if (selectableText != null && selectableText.HasSelection)
            {
                selectedText = selectableText.SelectedTextWithEmojis;
                selectedMarkdown = selectableText.SelectedMarkdownWithEmojis;
            }
            else if (ReferenceEquals(_lastSelectedTextMessage, msg) && !string.IsNullOrEmpty(_lastSelectedMessageText))
            {
                selectedText = _lastSelectedMessageText;
                selectedMarkdown = _lastSelectedMessageMarkdown;
            }
        }
        _lastSelectedTextMessage = null;
        _lastSelectedMessageText = string.Empty;
        _lastSelectedMessageMarkdown = string.Empty;

        // The link comes from the cached right-click when it belongs to this message. Otherwise,
        // if the pointer is over the text control, the URL is hit-tested at the current mouse
        // position.
        string? linkUrl = ReferenceEquals(_lastRightClickedLinkMessage, msg) ? _lastRightClickedLinkUrl : null;
        if (string.IsNullOrEmpty(linkUrl) && selectableText is UIElement te && te.IsMouseOver)
            linkUrl = selectableText.HitTestLinkUrlAt(Mouse.GetPosition(te));
        _lastRightClickedLinkMessage = null;
        _lastRightClickedLinkUrl = string.Empty;

        // When exactly one message is selected, media and pin actions act on that selected
        // message. Otherwise they act on the right-clicked message.
        var mediaActionTarget = useMultiForMenu && selectedMessagesForAction.Count == 1 ? selectedMessagesForAction[0] : msg;
        // True only when more than one message is selected. With a single selected message, the
        // media helpers below still run for it.
        var forwardMessagesMulti = useMultiForMenu && selectedMessagesForAction.Count > 1;
        // This flag is computed from the right-clicked message. It gates reply, pin, bookmark,
        // save, reminder and thread items, so deleted and call messages lose all of them.
        var copyTextAllowedMessage = !msg.IsDeleted && !msg.IsCallMessage;
        var hasRepliedPreview = !useMultiForMenu && msg.HasReplyQuote && msg.ReplyToId.GetValueOrDefault() > 0;
        // Counts only non-deleted, non-call messages with a positive id. Example: three selected
        // messages, one of them deleted, gives "Forward selected (2)".
        var forwardableCountForLabel = useMultiForMenu
            ? selectedMessagesForAction.Count(m => !m.IsDeleted && !m.IsCallMessage && m.Id > 0)
            : (copyTextAllowedMessage && msg.Id > 0 ? 1 : 0);
        var pinActionTarget = useMultiForMenu && selectedMessagesForAction.Count == 1
            ? selectedMessagesForAction[0]
            : msg;
        // A message counts if the session allows deleting it or it is a pending scheduled message.
        // The count drives both the delete label and its visibility.
        var deleteForwardableCountForLabel = useMultiForMenu
            ? selectedMessagesForAction.Count(m => _session.CanDeleteMessage(m) || m.IsScheduledPending)
            : ((_session.CanDeleteMessage(msg) || msg.IsScheduledPending) ? 1 : 0);

        MenuItem? downloadActionItem = null;
        MenuItem? saveAsItem = null;
        MenuItem? showInFolderItem = null;
        MenuItem? drawingLinkItem = null;
        MenuItem? drawingRevokeItem = null;
        MenuItem? photoPinDrawingItem = null;
        MenuItem? openPinnedDrawingItem = null;
        MenuItem? transcribeVoiceItem = null;
        MenuItem? translateItem = null;
        MenuItem? copyTranslateItem = null;
        MenuItem? deleteMenuItem = null;
        Separator? deleteSeparator = null;
        // Items are matched by Name. Unnamed or unknown items keep their XAML state. Media,
        // translation and drawing items are only collected here and configured after the loop,
        // because they depend on whether multi mode applies.
        foreach (var rawItem in menu.Items)
        {
            if (rawItem is Separator itemSeparator
                && string.Equals(itemSeparator.Name, "CtxMenuDeleteSeparator", StringComparison.Ordinal))
            {
                deleteSeparator = itemSeparator;
                continue;
            }
            if (rawItem is not MenuItem item)
                continue;
            switch (item.Name)
            {
                case "CtxMenuGoToReplied":
                    // A message that is deleted but quotes a reply still shows this item,
                    // disabled.
                    item.Visibility = !useMultiForMenu && hasRepliedPreview
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    item.IsEnabled = !useMultiForMenu && !msg.IsDeleted && hasRepliedPreview;
                    break;
                case "CtxMenuSendScheduledNow":
                    item.Visibility = !useMultiForMenu && mediaActionTarget.IsScheduledPending
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    item.IsEnabled = !useMultiForMenu && mediaActionTarget.IsScheduledPending;
                    break;
                case "CtxMenuReply":
                    item.Visibility = useMultiForMenu ? Visibility.Collapsed : Visibility.Visible;
                    item.IsEnabled = !useMultiForMenu && copyTextAllowedMessage;
                    break;
                case "CtxMenuViewThread":
                    item.Visibility = !useMultiForMenu && copyTextAllowedMessage && msg.Id > 0
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    item.IsEnabled = !useMultiForMenu && copyTextAllowedMessage && msg.Id > 0;
                    item.Header = msg.SubThreadContextMenuLabel;
                    break;
                case "CtxMenuEdit":
                    bool canEdit = !useMultiForMenu && _session.CanEditMessage(mediaActionTarget);
                    item.Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed;
                    item.IsEnabled = canEdit;
                    break;
                case "CtxMenuPin":
                    // An empty thread id on the message falls back to the selected dialog's
                    // thread, or to an empty string if there is none. Messages without a positive
                    // id are looked up by CreatedAt instead.
                    var threadId = string.IsNullOrWhiteSpace(pinActionTarget.ThreadId) ? _session.SelectedDialog?.ThreadId ?? string.Empty : pinActionTarget.ThreadId;
                    var messageId = pinActionTarget.Id > 0 ? pinActionTarget.Id : pinActionTarget.CreatedAt;
                    var isPinned = _session.IsMessagePinned(threadId, messageId);
                    // The limit of three only changes the header. Example: three pins already in
                    // the thread and this message unpinned gives "Pin message (3/3)", and the item
                    // is still enabled.
                    var pinLimitReached = !isPinned && _session.GetPinnedCountForThread(threadId) >= 3;
                    item.Visibility = !useMultiForMenu && copyTextAllowedMessage ? Visibility.Visible : Visibility.Collapsed;
                    item.Header = isPinned
                        ? "Unpin message"
                        : pinLimitReached
                            ? $"Pin message ({3}/{3})"
                            : "Pin message";
                    item.IsEnabled = !useMultiForMenu && copyTextAllowedMessage;
                    break;
                case "CtxMenuBookmark":
                    item.Visibility = !useMultiForMenu && copyTextAllowedMessage ? Visibility.Visible : Visibility.Collapsed;
                    item.Header = mediaActionTarget.IsBookmarked ? "Remove bookmark" : "Bookmark";
                    item.IsEnabled = !useMultiForMenu && copyTextAllowedMessage;
                    break;
                case "CtxMenuSaveToSaved":
                    // This item is hidden while the open dialog is itself the saved-messages
                    // dialog.
                    bool isCurrentSaved = _session.SelectedDialog?.EffectiveIsSavedMessages ?? false;
                    item.Visibility = !useMultiForMenu && copyTextAllowedMessage && !isCurrentSaved ? Visibility.Visible : Visibility.Collapsed;
                    item.IsEnabled = !useMultiForMenu && copyTextAllowedMessage && !isCurrentSaved;
                    break;
                case "CtxMenuLogFieldProgress":
                    var fieldTaskVisible = !useMultiForMenu && copyTextAllowedMessage && _activeTaskContext != null && !_activeTaskContext.IsSummary;
                    item.Visibility = fieldTaskVisible ? Visibility.Visible : Visibility.Collapsed;
                    item.IsEnabled = fieldTaskVisible;
                    break;
                case "CtxMenuCreateTodo":
                    bool canTodo = !useMultiForMenu && copyTextAllowedMessage && !mediaActionTarget.IsDeleted && !mediaActionTarget.IsCallMessage;
                    item.Visibility = canTodo ? Visibility.Visible : Visibility.Collapsed;
                    item.IsEnabled = canTodo;
                    break;
                case "CtxMenuRemindMe":
                    item.Visibility = !useMultiForMenu && copyTextAllowedMessage ? Visibility.Visible : Visibility.Collapsed;
                    item.IsEnabled = !useMultiForMenu && copyTextAllowedMessage;
                    break;
                case "CtxMenuForward":
                    item.Visibility = Visibility.Visible;
                    item.Header = forwardMessagesMulti && forwardableCountForLabel > 1
                        ? $"Forward selected ({forwardableCountForLabel})"
                        : (useMultiForMenu ? "Forward selected" : "Forward");
                    item.IsEnabled = forwardableCountForLabel > 0;
                    break;
                case "CtxMenuViewReactions":
                    {
                        bool canVwReac = !useMultiForMenu && !mediaActionTarget.IsDeleted && mediaActionTarget.HasReactions;
                        item.Visibility = canVwReac ? Visibility.Visible : Visibility.Collapsed;
                        item.IsEnabled = canVwReac;
                    }
                    break;
                case "CtxMenuCopyEmail":
                    // Shown only when the link is a mailto address. The extracted address is
                    // stored in Tag for the click handler, and Tag is cleared otherwise so an old
                    // address is not kept.
                    if (!useMultiForMenu && !mediaActionTarget.IsDeleted && TelegramMessageFormatter.TryExtractEmailAddressFromMailto(linkUrl, out var emailForMenu))
                    {
                        item.Header = "Copy email address";
                        item.Tag = emailForMenu;
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = true;
                    }
                    else
                    {
                        item.Tag = null;
                        item.Visibility = Visibility.Collapsed;
                        item.IsEnabled = false;
                    }
                    break;
                case "CtxMenuCopyText":
                    // Order of precedence: several selected messages with copyable text, then a
                    // text selection, then a media caption, then plain text or caption, else
                    // hidden. Multi and caption cases put null or the message in Tag, and a
                    // selection puts a payload there.
                    if (forwardMessagesMulti)
                    {
                        var copyTexts = ExtractCopyableMessageTexts(selectedMessagesForAction);
                        if (copyTexts.Count > 0)
                        {
                            item.Header = copyTexts.Count > 1 ? $"Copy selected ({copyTexts.Count})" : "Copy selected text";
                            item.Tag = null;
                            item.Visibility = Visibility.Visible;
                            item.IsEnabled = true;
                        }
                        else
                        {
                            item.Tag = null;
                            item.Visibility = Visibility.Collapsed;
                            item.IsEnabled = false;
                        }
                    }
                    else if (!mediaActionTarget.IsDeleted && !string.IsNullOrEmpty(selectedText))
                    {
                        item.Header = "Copy selected text";
                        var plain = selectedText;
                        // When the selection has no markdown form, the plain text is used for both
                        // parts of the payload.
                        var md = string.IsNullOrEmpty(selectedMarkdown) ? selectedText : selectedMarkdown;
                        item.Tag = new SelectedCopyPayload(plain, md);
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = true;
                    }
                    else if (mediaActionTarget.HasVisibleCaptionOnMedia)
                    {
                        item.Header = "Copy caption";
                        item.Tag = mediaActionTarget;
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = true;
                    }
                    else if (mediaActionTarget.HasCopyableTextOrCaption)
                    {
                        item.Header = "Copy text";
                        item.Tag = mediaActionTarget;
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = true;
                    }
                    else
                    {
                        item.Tag = null;
                        item.Visibility = Visibility.Collapsed;
                        item.IsEnabled = false;
                    }
                    break;
                case "CtxMenuCopy":
                    if (forwardMessagesMulti)
                    {
                        // Image/attachment copy IDs are ambiguous for multi-select; keep copy to text-only payloads.
                        item.Visibility = Visibility.Collapsed;
                        item.IsEnabled = false;
                    }
                    else if (mediaActionTarget.IsImageMedia)
                    {
                        item.Header = "Copy image";
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = !mediaActionTarget.IsDeleted;
                    }
                    else if (mediaActionTarget.IsVideoMedia)
                    {
                        item.Header = "Copy video";
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = !mediaActionTarget.IsDeleted;
                    }
                    else if (mediaActionTarget.IsFileMedia)
                    {
                        item.Header = "Copy file";
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = !mediaActionTarget.IsDeleted;
                    }
                    else if (mediaActionTarget.IsAudioMedia)
                    {
                        item.Header = "Copy voice";
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = !mediaActionTarget.IsDeleted;
                    }
                    else if (!mediaActionTarget.IsDeleted && !string.IsNullOrEmpty(selectedText))
                    {
                        item.Header = "Copy full message";
                        item.Visibility = Visibility.Visible;
                        item.IsEnabled = true;
                    }
                    else
                    {
                        item.Visibility = Visibility.Collapsed;
                        item.IsEnabled = false;
                    }
                    break;
                case "CtxMenuTranscribeVoice":
                    transcribeVoiceItem = item;
                    break;
                case "CtxMenuTranslate":
                    translateItem = item;
                    break;
                case "CtxMenuCopyTranslation":
                    copyTranslateItem = item;
                    break;
                case "CtxMenuDownloadAction":
                    downloadActionItem = item;
                    break;
                case "CtxMenuSaveAs":
                    saveAsItem = item;
                    break;
                case "CtxMenuShowInFolder":
                    showInFolderItem = item;
                    break;
                case "CtxMenuDrawingLinkAction":
                    drawingLinkItem = item;
                    break;
                case "CtxMenuDrawingRevoke":
                    drawingRevokeItem = item;
                    break;
                case "CtxMenuPinPhotoToDrawing":
                    photoPinDrawingItem = item;
                    break;
                case "CtxMenuOpenPinnedDrawing":
                    openPinnedDrawingItem = item;
                    break;
                case "CtxMenuSelect":
                    item.Visibility = Visibility.Visible;
                    item.IsEnabled = true;
                    // The header becomes "Deselect" only when the right-clicked message is already
                    // part of the selection.
                    item.Header = isCurrentTargetSelected ? "Deselect" : "Select";
                    break;
                case "CtxMenuClearSelection":
                    item.Visibility = hasMessageSelection ? Visibility.Visible : Visibility.Collapsed;
                    item.IsEnabled = hasMessageSelection;
                    break;
                case "CtxMenuDelete":
                    deleteMenuItem = item;
                    break;
            }
        }

        if (forwardMessagesMulti)
        {
            // With several messages selected, every media, translation and drawing item is hidden
            // and disabled, whatever the individual messages contain.
            if (transcribeVoiceItem != null) { transcribeVoiceItem.Visibility = Visibility.Collapsed; transcribeVoiceItem.IsEnabled = false; }
            if (translateItem != null) { translateItem.Visibility = Visibility.Collapsed; translateItem.IsEnabled = false; }
            if (copyTranslateItem != null) { copyTranslateItem.Visibility = Visibility.Collapsed; copyTranslateItem.IsEnabled = false; }
            if (downloadActionItem != null) { downloadActionItem.Visibility = Visibility.Collapsed; downloadActionItem.IsEnabled = false; }
            if (saveAsItem != null) { saveAsItem.Visibility = Visibility.Collapsed; saveAsItem.IsEnabled = false; }
            if (showInFolderItem != null) { showInFolderItem.Visibility = Visibility.Collapsed; showInFolderItem.IsEnabled = false; }
            if (drawingLinkItem != null) { drawingLinkItem.Visibility = Visibility.Collapsed; drawingLinkItem.IsEnabled = false; }
            if (drawingRevokeItem != null) { drawingRevokeItem.Visibility = Visibility.Collapsed; drawingRevokeItem.IsEnabled = false; }
            if (photoPinDrawingItem != null) { photoPinDrawingItem.Visibility = Visibility.Collapsed; photoPinDrawingItem.IsEnabled = false; }
            if (openPinnedDrawingItem != null) { openPinnedDrawingItem.Visibility = Visibility.Collapsed; openPinnedDrawingItem.IsEnabled = false; }
        }
        else
        {
            // For a single message, or a single selected message, each helper gets the collected
            // items and the action target. Any item may be null if it is not in the menu.
            ConfigureTranscribeContextMenuItem(mediaActionTarget, transcribeVoiceItem);
            ConfigureTranslateContextMenuItems(mediaActionTarget, translateItem, copyTranslateItem);
            ConfigureAttachmentContextMenuItems(mediaActionTarget, downloadActionItem, saveAsItem, showInFolderItem);
            ConfigureDrawingContextMenuItems(mediaActionTarget, drawingLinkItem, drawingRevokeItem);
            ConfigurePhotoDrawingPinContextMenuItems(mediaActionTarget, photoPinDrawingItem, openPinnedDrawingItem);
        }

        var canDeleteAny = deleteForwardableCountForLabel > 0;
        // The delete separator follows the delete item's visibility, so it is never left dangling
        // above a hidden delete entry.
        if (deleteSeparator != null)
            deleteSeparator.Visibility = canDeleteAny ? Visibility.Visible : Visibility.Collapsed;
        if (deleteMenuItem != null)
        {
            deleteMenuItem.Visibility = canDeleteAny ? Visibility.Visible : Visibility.Collapsed;
            deleteMenuItem.IsEnabled = canDeleteAny;
            deleteMenuItem.Header = forwardMessagesMulti && deleteForwardableCountForLabel > 1
                ? $"Delete selected ({deleteForwardableCountForLabel})"
                : (useMultiForMenu ? "Delete selected" : "Delete");
        }

        // This must run after every visibility change above, because it judges separators by the
        // final visibility of their neighbours.
        CollapseRedundantContextMenuSeparators(menu);

        // Bound menu height to screen work area and scroll internally.
        menu.ApplyTemplate();
        // Example: a work area of 1040 gives 900, which is clamped to 560. A height of 350 gives
        // 210, which is raised to 260. A non-positive height falls back to 520, and the list is
        // scrolled back to the top for each open.
        if (menu.Template?.FindName("PART_MenuScrollViewer", menu) is ScrollViewer scroller)
        {
            var workArea = SystemParameters.WorkArea;
            scroller.MaxHeight = workArea.Height > 0
                ? Math.Clamp(workArea.Height - 140, 260, 560)
                : 520;
            scroller.ScrollToTop();
        }
    }

    /// <summary>Hides separators with nothing visible before the next separator or menu end.</summary>
    private static void CollapseRedundantContextMenuSeparators(ContextMenu menu)
    {
        // Only UIElement items are considered. A separator is kept only if a visible item appeared
        // since the last kept separator and a visible item follows later, looking past further
        // separators. Example: A, sep1, hidden B, sep2, C keeps sep1 and collapses sep2.
        var items = menu.Items.OfType<UIElement>().ToList();
        var hadVisibleItemBefore = false;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] is Separator sep)
            {
                var hasVisibleItemAfter = false;
                for (var j = i + 1; j < items.Count; j++)
                {
                    if (items[j] is Separator)
                        continue;
                    if (items[j].Visibility == Visibility.Visible)
                    {
                        hasVisibleItemAfter = true;
                        break;
                    }
                }

                var keepSeparator = hadVisibleItemBefore && hasVisibleItemAfter;
                sep.Visibility = keepSeparator ? Visibility.Visible : Visibility.Collapsed;
                if (keepSeparator)
                    hadVisibleItemBefore = false;

                continue;
            }

            if (items[i].Visibility == Visibility.Visible)
                hadVisibleItemBefore = true;
        }
    }

    private void MainWindow_Activated(object? sender, EventArgs e)
    {
        RefreshWindowForegroundActiveFlag();

        // Re-check files removed outside the app; throttled so focus ping-pong does not spam disk I/O.
        var now = Environment.TickCount64;
        if (now - _lastAttachmentStateRefreshTickMs < 2000)
            return;
        _lastAttachmentStateRefreshTickMs = now;
        // The rescan covers only the messages loaded for the active dialog, and only when the
        // session's row-management mode is active.
        _session.RefreshAttachmentDownloadStates(_session.ActiveMessages);
    }

    private static void ConfigureAttachmentContextMenuItems(
        DiscussMessageItem msg,
        MenuItem? downloadAction,
        MenuItem? saveAs,
        MenuItem? showInFolder)
    {
        // Deleted, call and still-uploading messages, and messages without media, hide all three
        // items.
        var mediaContextVisible = !msg.IsDeleted && msg.HasMedia && !msg.IsCallMessage && !msg.IsAttachmentUploading;

        if (downloadAction != null)
        {
            var showDl = mediaContextVisible && msg.IsFileMedia;
            downloadAction.Visibility = showDl ? Visibility.Visible : Visibility.Collapsed;
            // Header precedence: an active download offers cancel, then a finished one offers
            // open, then a failed one offers retry, else plain download. The item appears only for
            // file media.
            downloadAction.Header = msg.IsAttachmentDownloading
                ? "Cancel download"
                : msg.IsAttachmentDownloaded
                    ? "Open file"
                    : msg.IsAttachmentDownloadFailed
                        ? "Retry download"
                        : "Download";
            downloadAction.IsEnabled = showDl;
        }

        if (saveAs != null)
        {
            saveAs.Visibility = mediaContextVisible ? Visibility.Visible : Visibility.Collapsed;
            // Save As is visible for any media, but is enabled only when a media URL is present.
            saveAs.IsEnabled = mediaContextVisible && !string.IsNullOrWhiteSpace(msg.MediaUrl);
        }

        if (showInFolder != null)
        {
            // Show in folder requires a downloaded file attachment.
            var showReveal = mediaContextVisible && msg.IsFileMedia && msg.IsAttachmentDownloaded;
            showInFolder.Visibility = showReveal ? Visibility.Visible : Visibility.Collapsed;
            showInFolder.IsEnabled = showReveal;
        }
    }

    private void MsgCtxDownloadAction_Click(object sender, RoutedEventArgs e)
    {
        // If the menu item cannot be traced back to a message, the click does nothing. Otherwise
        // the primary attachment action runs through RunUiAsync under this handler's name.
        var msg = ResolveMessageFromContextMenuItem(sender);
        if (msg != null)
            RunUiAsync(() => ExecuteAttachmentPrimaryActionAsync(msg), nameof(MsgCtxDownloadAction_Click));
    }
}
