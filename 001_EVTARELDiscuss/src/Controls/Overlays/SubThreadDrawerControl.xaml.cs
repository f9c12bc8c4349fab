/*
 * Shows one root message above a list of its replies and a reply box, and reports each user action
 * upward through events instead of acting on it. The host calls OpenThreadLoading, then SetReplies
 * when the replies arrive, and passes each live message to AppendLiveReplyIfMatching. Sending
 * trims the typed text, clears the box and awaits the host's SendReplyRequested handler, putting
 * the text back if that handler throws. _rootMessage is the shared state: every handler checks it,
 * and CloseDrawer clears it together with the reply list and the input. Right-click handlers cache
 * the clicked body and link so the context menu can offer to copy an e-mail address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class SubThreadDrawerControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The ListBox's items source, set in the constructor. Only SetReplies,
        /// AppendLiveReplyIfMatching and CloseDrawer change it, and each stops the smooth scroller
        /// before doing so.
        /// </summary>
        private readonly RangeObservableCollection<DiscussMessageItem> _replies = new();
        /// <summary>
        /// Its isActive callback makes it respond only while the drawer root is visible.
        /// </summary>
        private readonly SmoothScrollController _repliesSmoothScroller;
        /// <summary>
        /// Null while the drawer is closed. TriggerSendAsync compares it by reference after its
        /// await to tell whether the drawer was closed or moved to another root in the meantime.
        /// </summary>
        private DiscussMessageItem? _rootMessage;
        private DiscussSendShortcutMode _sendShortcutMode;
        /// <summary>
        /// Blocks a second send while one is awaited and keeps the Send button disabled until that
        /// send ends.
        /// </summary>
        private bool _isSending;

        // Tracks which body was most recently right-clicked so the
        // ContextMenuOpening handler can find it.
        private TelegramMessageTextView? _lastRightClickedBody;
        /// <summary>
        /// Link under the pointer at the last right-click, or empty when there was none;
        /// SubThreadBubble_ContextMenuOpening reads it and then resets it.
        /// </summary>
        private string _lastRightClickedLinkUrl = string.Empty;

        public event System.Action? CloseRequested;
        public event System.Action<DiscussMessageItem>? JumpToMessageRequested;
        /// <summary>
        /// Returns a Task so the control can await the host's send and catch its failure; with no
        /// subscriber, TriggerSendAsync does nothing.
        /// </summary>
        public event Func<DiscussMessageItem, string, Task>? SendReplyRequested;
        public event System.Action<DiscussMessageItem, ReminderPreset>? RemindPresetRequested;
        public event System.Action<DiscussMessageItem>? RemindCustomRequested;
        public event System.Action<DiscussMessageItem>? LogFieldProgressRequested;
        public event System.Action<string>? StatusToastRequested;

        internal SmoothScrollController RepliesSmoothScrollerForTests => _repliesSmoothScroller;

        public DiscussMessageItem? ActiveRootMessage => _rootMessage;

        public SubThreadDrawerControl()
        {
            InitializeComponent();

            LstSubThreadReplies.ItemsSource = _replies;
            _repliesSmoothScroller = new SmoothScrollController(
                LstSubThreadReplies,
                isActiveGuard: () => SubThreadDrawerRoot.Visibility == Visibility.Visible,
                pixelsPerLine: 28,
                dampingRate: 18);
            _repliesSmoothScroller.Attach();

            // The input starts empty, so this shows the placeholder and disables Send.
            UpdateSendButtonState();
        }

        public void OpenThreadLoading(DiscussMessageItem rootMessage, IEnumerable<DiscussMessageItem>? initialLocalReplies = null)
        {
            // Read before the drawer is made visible, so the slide-in plays only when opening from
            // collapsed; opening another root while the drawer is already open just rebinds the
            // header and list.
            bool wasClosed = SubThreadDrawerRoot.Visibility != Visibility.Visible;
            _rootMessage = rootMessage;
            BindRootHeader(rootMessage);
            // With no local replies the loading shimmer shows. With, say, two local replies they
            // appear at once and the header shows the larger of 2 and the root's ReplyCount.
            SetReplies(initialLocalReplies, isLoading: true);
            SubThreadDrawerRoot.Visibility = Visibility.Visible;
            if (wasClosed)
                DiscussMotionHelper.AnimateSlideInFromRight(SubThreadDrawerPanel, 28, SubThreadDrawerScrim);
        }

        public void SetReplies(IEnumerable<DiscussMessageItem>? replies, bool isLoading = false)
        {
            // A null sequence counts as empty, and null or deleted replies are dropped.
            var filtered = (replies ?? Enumerable.Empty<DiscussMessageItem>())
                .Where(r => r != null && !r.IsDeleted)
                .ToList();

            // Replace the items only when the reply sequence actually changed.
            if (!AreReplySequencesEqual(_replies, filtered))
            {
                // An unchanged sequence skips the replacement and the scroll below, so a repeated
                // refresh with the same data leaves the scroll position alone.
                _repliesSmoothScroller.Stop();
                _replies.ReplaceRange(filtered);
                // After a replacement the view scrolls to the last, newest reply; an empty list
                // skips the scroll.
                if (_replies.Count > 0)
                    LstSubThreadReplies.ScrollIntoView(_replies[_replies.Count - 1]);
            }

            // Runs even when nothing changed, so a call with isLoading false still hides the
            // shimmer.
            RefreshSummaryAndEmptyState(isLoading);
        }

        /// <summary>
        /// Compares by position: the counts must match, and each pair must agree on Id,
        /// LocalTempId, Content and EditedAt. The same replies in another order count as changed,
        /// while a change only to another property, such as the sender, does not.
        /// </summary>
        private static bool AreReplySequencesEqual(IReadOnlyList<DiscussMessageItem> current, IReadOnlyList<DiscussMessageItem> next)
        {
            if (current.Count != next.Count)
                return false;

            for (int i = 0; i < current.Count; i++)
            {
                var left = current[i];
                var right = next[i];
                if (left.Id != right.Id ||
                    !string.Equals(left.LocalTempId, right.LocalTempId, StringComparison.Ordinal) ||
                    !string.Equals(left.Content, right.Content, StringComparison.Ordinal) ||
                    left.EditedAt != right.EditedAt)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts a candidate only if it is in the open thread (same non-blank ThreadId, ignoring
        /// case), is not the root itself, and replies to the root or to a shown reply with a
        /// positive Id. For example, with root Id 10, a candidate whose ReplyToId is 42 is added
        /// only if a reply with Id 42 is already listed.
        /// </summary>
        public void AppendLiveReplyIfMatching(DiscussMessageItem? candidate)
        {
            if (_rootMessage == null || candidate == null || candidate.IsDeleted)
                return;

            if (candidate.Id == _rootMessage.Id)
                return;

            if (string.IsNullOrWhiteSpace(candidate.ThreadId) ||
                !string.Equals(candidate.ThreadId, _rootMessage.ThreadId, StringComparison.OrdinalIgnoreCase))
                return;

            // A missing ReplyToId becomes 0 and is rejected along with negative ids.
            long parent = candidate.ReplyToId.GetValueOrDefault();
            if (parent <= 0)
                return;

            bool relevant = parent == _rootMessage.Id || _replies.Any(r => r.Id > 0 && r.Id == parent);
            if (!relevant)
                return;

            // Counts as a duplicate when a listed reply has the same positive Id or the same
            // non-blank LocalTempId, so one reply never appears twice under either key.
            bool exists = _replies.Any(r =>
                (candidate.Id > 0 && r.Id == candidate.Id) ||
                (!string.IsNullOrWhiteSpace(candidate.LocalTempId) &&
                 string.Equals(r.LocalTempId, candidate.LocalTempId, StringComparison.Ordinal)));

            if (!exists)
            {
                _repliesSmoothScroller.Stop();
                // Added at the end without re-sorting; the header count is then recomputed as not
                // loading.
                _replies.Add(candidate);
                RefreshSummaryAndEmptyState(false);
                LstSubThreadReplies.ScrollIntoView(candidate);
            }
        }

        /// <summary>
        /// Hides the drawer and clears the root message, the replies and the input.
        /// </summary>
        public void CloseDrawer()
        {
            // Stops scrolling and resets the slide animation before collapsing. Clearing
            // _rootMessage afterwards makes later handlers and any pending send see the drawer as
            // closed.
            _repliesSmoothScroller.Stop();
            DiscussMotionHelper.ResetMotionState(SubThreadDrawerPanel, SubThreadDrawerScrim);
            SubThreadDrawerRoot.Visibility = Visibility.Collapsed;
            _rootMessage = null;
            _replies.Clear();
            if (TxtSubThreadInput != null)
                TxtSubThreadInput.Text = string.Empty;
        }

        /// <summary>Alias for <see cref="CloseDrawer"/>.</summary>
        public void ResetAndClose() => CloseDrawer();

        public void FocusInput()
        {
            // Focus is deferred to Input priority on the dispatcher, so it runs after the current
            // event handling, for example after the finally block of TriggerSendAsync.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtSubThreadInput.Focus();
                Keyboard.Focus(TxtSubThreadInput);
            }), DispatcherPriority.Input);
        }

        private void BindRootHeader(DiscussMessageItem root)
        {
            TxtRootInitials.Text = root.SenderInitials;
            TxtRootSender.Text = root.Sender;
            TxtRootTime.Text = root.DisplayTimeText;

            // The header shows the reply preview snippet, or the full effective content when the
            // snippet is blank, or an empty string when that is null too.
            var summary = DiscussMessageItem.BuildReplyPreviewSnippet(root);
            TxtRootBody.TextContent = !string.IsNullOrWhiteSpace(summary)
                ? summary
                : (root.EffectiveContent ?? string.Empty);
        }

        private void SubThreadMessageBody_StatusToastRequested(object? sender, string message)
        {
            // Forward formatter status toasts up the chain.
            if (!string.IsNullOrWhiteSpace(message))
                StatusToastRequested?.Invoke(message);
        }

        private void RefreshSummaryAndEmptyState(bool isLoading)
        {
            // Takes the larger of the loaded count and the root's ReplyCount: with 3 replies
            // loaded and ReplyCount 5 the header reads "5 replies". The empty panel below depends
            // only on the loaded count.
            int count = Math.Max(_replies.Count, _rootMessage?.ReplyCount ?? 0);
            // The shimmer shows only while loading and before any reply is listed.
            bool showShimmer = isLoading && _replies.Count == 0;
            PnlSubThreadLoadingShimmer.Visibility = showShimmer ? Visibility.Visible : Visibility.Collapsed;

            if (showShimmer)
            {
                TxtSubThreadCount.Text = "Loading replies...";
            }
            else if (count <= 0)
            {
                TxtSubThreadCount.Text = "Start a focused sub-thread";
                EmptySubThreadCard.Motif = EvtarelEmptyMotif.Discussion;
                EmptySubThreadCard.Title = "No thread replies yet";
                EmptySubThreadCard.Subtitle = "Reply below to keep focused sub-discussion organized under this message.";
            }
            else
            {
                TxtSubThreadCount.Text = count == 1 ? "1 reply" : $"{count} replies";
            }

            PnlSubThreadEmpty.Visibility = (!showShimmer && _replies.Count == 0)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdateSendButtonState()
        {
            // Any text, even whitespace, hides the placeholder, but Send needs non-whitespace
            // text: "   " hides the placeholder and leaves Send disabled.
            bool hasText = !string.IsNullOrWhiteSpace(TxtSubThreadInput.Text);
            TxtSubThreadPlaceholder.Visibility = string.IsNullOrEmpty(TxtSubThreadInput.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnSendSubThreadReply.IsEnabled = !_isSending && hasText;
        }

        internal async Task TriggerSendAsync()
        {
            // Requires an open root, a subscriber and no send already running; otherwise the call
            // returns without touching the input.
            if (_isSending || _rootMessage == null || SendReplyRequested == null)
                return;

            string text = (TxtSubThreadInput.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return;

            // The flag is set before the input is cleared. Clearing raises TextChanged, which
            // calls UpdateSendButtonState, and that call must already see _isSending so Send stays
            // disabled.
            _isSending = true;
            UpdateSendButtonState();
            // Captured before the await so the checks after it can detect a close or a switch to
            // another root.
            var root = _rootMessage;
            TxtSubThreadInput.Text = string.Empty;

            try
            {
                // The handler gets the trimmed text and the captured root, not whatever is open
                // when it finishes.
                await SendReplyRequested(root, text);
            }
            catch (OperationCanceledException)
            {
                // Send canceled deliberately - no-op.
            }
            catch (Exception ex)
            {
                // Route sub-thread reply failures through the diagnostic log and
                // Sentinel exception capture.
                // Only restore the draft if the drawer still shows the same root
                // and the user hasn't started typing something new.
                try
                {
                    // Logging runs inside its own try with an empty catch, so a failure while
                    // logging cannot skip restoring the draft below.
                    DiscussDiagnosticLogger.Error("subthread", "Sub-thread reply send failed", ex);
                    DiscussSentinelService.Shared.CaptureException(
                        ex,
                        "subthread:send",
                        isFatal: false,
                        isCrash: false);
                }
                catch { }
                if (ReferenceEquals(_rootMessage, root) &&
                    SubThreadDrawerRoot.Visibility == Visibility.Visible &&
                    string.IsNullOrEmpty(TxtSubThreadInput.Text))
                {
                    TxtSubThreadInput.Text = text;
                }
            }
            finally
            {
                // Runs after success, cancellation or failure. A cancelled send does not restore
                // the draft, and focus returns only if the same root is still shown.
                _isSending = false;
                UpdateSendButtonState();
                if (SubThreadDrawerRoot.Visibility == Visibility.Visible && ReferenceEquals(_rootMessage, root))
                    FocusInput();
            }
        }

        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Closes only when the scrim is the original source of the click, not when the click
            // bubbled up from an element inside it.
            if (ReferenceEquals(e.OriginalSource, sender))
                CloseRequested?.Invoke();
        }

        /// <summary>
        /// The drawer does not hide itself here; it only raises CloseRequested for the host to
        /// handle.
        /// </summary>
        private void BtnCloseDrawer_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

        private void BtnJumpToRoot_Click(object sender, RoutedEventArgs e)
        {
            if (_rootMessage != null)
                JumpToMessageRequested?.Invoke(_rootMessage);
        }

        private void RootCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_rootMessage != null)
                JumpToMessageRequested?.Invoke(_rootMessage);
        }

        private void BtnJumpToReply_Click(object sender, RoutedEventArgs e)
        {
            // In the reply template the button's Tag is bound to the row's message item.
            if (sender is Button btn && btn.Tag is DiscussMessageItem reply)
                JumpToMessageRequested?.Invoke(reply);
        }

        /// <summary>
        /// The stored mode decides how keys are read in TxtSubThreadInput_PreviewKeyDown; the
        /// tooltip is updated only once the button exists.
        /// </summary>
        internal void ApplySendShortcutMode(DiscussSendShortcutMode mode)
        {
            _sendShortcutMode = mode;
            if (BtnSendSubThreadReply != null)
            {
                BtnSendSubThreadReply.ToolTip = DiscussSendShortcutHelper.GetSubThreadSendToolTip(mode);
            }
        }

        /// <summary>
        /// The returned task is discarded; send failures are caught inside TriggerSendAsync.
        /// </summary>
        private void BtnSendSubThreadReply_Click(object sender, RoutedEventArgs e) => _ = TriggerSendAsync();
        private void TxtSubThreadInput_TextChanged(object sender, TextChangedEventArgs e) => UpdateSendButtonState();

        private void TxtSubThreadInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase, so the text box never processes Escape; closing is
            // left to the host.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseRequested?.Invoke();
                return;
            }

            // The helper maps the key, modifiers and mode to an action. Send is marked handled so
            // the key does not reach the text box.
            var action = DiscussSendShortcutHelper.EvaluateKey(e.Key, Keyboard.Modifiers, _sendShortcutMode);
            if (action == SendKeyAction.Send)
            {
                e.Handled = true;
                _ = TriggerSendAsync();
                return;
            }

            // The XAML sets AcceptsReturn to False, so new lines come only from the helper, and
            // only with Ctrl held; the key counts as handled only when the insertion succeeds.
            if (action == SendKeyAction.InsertNewLine && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (sender is TextBox tb)
                    e.Handled = DiscussSendShortcutHelper.TryInsertNewLine(tb);
            }
        }

        /// <summary>
        /// Walks up the logical tree from the clicked menu item to its ContextMenu
        /// and returns the DataContext of the placement target (the clicked reply
        /// row). For the root card the cached root message is returned.
        /// </summary>
        private DiscussMessageItem? ResolveContextMessage(object sender)
        {
            // Walks logical parents, which also lets items in the nested Remind me submenu reach
            // the ContextMenu.
            DependencyObject? cur = sender as DependencyObject;
            while (cur != null)
            {
                if (cur is ContextMenu cm)
                {
                    // The root card does not carry the message as its DataContext, so the cached
                    // root is returned instead.
                    if (ReferenceEquals(cm.PlacementTarget, BdrSubThreadRootCard))
                        return _rootMessage;
                    return (cm.PlacementTarget as FrameworkElement)?.DataContext as DiscussMessageItem;
                }
                cur = LogicalTreeHelper.GetParent(cur);
            }
            return null;
        }

        private void SubThreadCtxJump_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveContextMessage(sender);
            // Deleted messages and call messages are ignored by every context-menu action.
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;
            JumpToMessageRequested?.Invoke(msg);
        }

        private void SubThreadCtxLogProgress_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveContextMessage(sender);
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;
            LogFieldProgressRequested?.Invoke(msg);
        }

        private void SubThreadCtxRemindPreset_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveContextMessage(sender);
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;
            // A missing Tag falls back to "2h", and an unknown Tag also maps to In2Hours.
            string tag = (sender as FrameworkElement)?.Tag as string ?? "2h";
            var preset = tag switch
            {
                "30m" => ReminderPreset.In30Minutes,
                "2h" => ReminderPreset.In2Hours,
                "tom8" => ReminderPreset.Tomorrow8Am,
                "thu16" => ReminderPreset.BeforeWeeklyCutoff,
                _ => ReminderPreset.In2Hours,
            };
            RemindPresetRequested?.Invoke(msg, preset);
        }

        private void SubThreadCtxRemindCustom_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveContextMessage(sender);
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;
            RemindCustomRequested?.Invoke(msg);
        }

        private void SubThreadMessageBody_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each right-click overwrites the cache; a sender that is not a message body clears
            // it.
            if (sender is TelegramMessageTextView tmTv)
            {
                _lastRightClickedBody = tmTv;
                _lastRightClickedLinkUrl = tmTv.HitTestLinkUrlAt(e.GetPosition(tmTv)) ?? string.Empty;
            }
            else
            {
                _lastRightClickedBody = null;
                _lastRightClickedLinkUrl = string.Empty;
            }
        }

        // The context menu is detached from the visual tree, so its items are found by Name.
        private void SubThreadBubble_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Also ignores elements with no context menu attached.
            if (sender is not FrameworkElement fe || fe.ContextMenu == null) return;

            // Prefer the body the user actually right-clicked most recently.
            TelegramMessageTextView? tmTv = _lastRightClickedBody != null
                && IsDescendantOf(_lastRightClickedBody, fe)
                ? _lastRightClickedBody
                : FindVisualChild<TelegramMessageTextView>(fe);
            // Uses the cached link when the chosen body is the cached one and a link was hit
            // there. Otherwise it hit-tests live, but only if the pointer is over the body; when
            // it is not, there is no URL and the e-mail items stay hidden.
            string? hitUrl = (tmTv == _lastRightClickedBody && !string.IsNullOrEmpty(_lastRightClickedLinkUrl))
                ? _lastRightClickedLinkUrl
                : (tmTv != null && tmTv.IsMouseOver
                    ? tmTv.HitTestLinkUrlAt(Mouse.GetPosition(tmTv))
                    : null);
            // Cleared at once, so a later menu opening cannot reuse a stale hit.
            _lastRightClickedBody = null;
            _lastRightClickedLinkUrl = string.Empty;

            // A null URL or one that is not mailto gives hasEmail false.
            bool hasEmail = TelegramMessageFormatter.TryExtractEmailAddressFromMailto(hitUrl, out string normalizedEmail);

            // Scans only top-level items and toggles the separator and the copy item together; the
            // item's Tag passes the normalized address to the click handler.
            foreach (var item in fe.ContextMenu.Items)
            {
                if (item is Separator sep && string.Equals(sep.Name, "CtxSubThreadCopyEmailSeparator", StringComparison.Ordinal))
                {
                    sep.Visibility = hasEmail ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (item is MenuItem mi && string.Equals(mi.Name, "CtxSubThreadCopyEmail", StringComparison.Ordinal))
                {
                    mi.Header = "Copy email address";
                    mi.Tag = hasEmail ? normalizedEmail : null;
                    mi.Visibility = hasEmail ? Visibility.Visible : Visibility.Collapsed;
                    mi.IsEnabled = hasEmail;
                }
            }
        }

        private void SubThreadCtxCopyEmail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi) return;
            string? email = mi.Tag as string;
            if (email == null) return;
            // The stored address is prefixed with mailto and normalized again, so only an address
            // the formatter accepts is copied.
            if (!TelegramMessageFormatter.TryExtractEmailAddressFromMailto("mailto:" + email, out string normalized))
                return;
            try
            {
                // The toast appears only when the clipboard helper reports success; an exception
                // is swallowed and shows no toast.
                if (DiscussClipboardHelper.SetPlainText(normalized))
                    StatusToastRequested?.Invoke("Copied email: " + normalized);
            }
            catch { }
        }

        /// <summary>
        /// At each step it uses the visual parent, or the logical parent when there is no visual
        /// one.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject? child, DependencyObject root)
        {
            var cur = child;
            while (cur != null)
            {
                if (ReferenceEquals(cur, root)) return true;
                cur = VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur);
            }
            return false;
        }

        /// <summary>
        /// Searches depth first in child order and returns the first match, or null when the
        /// subtree has none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed) return typed;
                var nested = FindVisualChild<T>(child);
                if (nested != null) return nested;
            }
            return null;
        }
    }
}
