/*
 * Drives the chat pane's pinned-message bar and the pin-limit dialog, and implements multi-select
 * of messages for copying, forwarding and deleting, plus the bookmark, save and who-reacted
 * context-menu actions. The pin bar is rebuilt by RefreshPinnedMessageBarUi from the session's
 * pinned list for the selected thread, and it remembers which pin is shown and how many pins there
 * were so a newly added pin gets focus. Selection clicks are split across a preview-down handler
 * that records the press and a preview-up handler that commits it only on the same row. Selection
 * state itself lives in the session, and UpdateMessageSelectionUi mirrors it into the selection
 * bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        private void OpenPinLimitModal(DiscussMessageItem candidate)
        {
            // The candidate is stored so the replace-oldest button can pin it after the dialog
            // closes.
            _pendingPinLimitCandidate = candidate;
            var overlay = EnsureConfirmationModalsOverlay();
            // The sender label is "You" for the user's own message, "Member" when the sender is
            // blank or whitespace, and otherwise the trimmed sender name.
            overlay.TxtPinLimitCandidateSender.Text = candidate.IsOwnMessage
                ? "You"
                : string.IsNullOrWhiteSpace(candidate.Sender) ? "Member" : candidate.Sender.Trim();
            var snippet = DiscussMessageItem.BuildReplyPreviewSnippet(candidate);
            // A blank snippet, for example from a message with no text, falls back to "[Message]"
            // so the preview line is never empty.
            overlay.TxtPinLimitCandidatePreview.Text = string.IsNullOrWhiteSpace(snippet)
                ? "[Message]"
                : snippet;
            overlay.PinLimitOverlay.Visibility = Visibility.Visible;
            DiscussMotionHelper.AnimateModalOpen(overlay.PinLimitCard, overlay.PinLimitOverlay, 8);
            // Called after the overlay becomes visible so the shared modal host reflects the newly
            // opened dialog.
            SyncConfirmationModalsHostVisibility();
        }

        private void ClosePinLimitModal()
        {
            // The candidate is cleared on every close path, so any handler that still needs it
            // must read it before calling this method.
            _pendingPinLimitCandidate = null;
            // The motion reset and collapse run only when the overlay exists and is not already
            // collapsed, so repeated closes are harmless; the host sync below always runs.
            if (_confirmationModalsOverlayControl is { } overlay &&
                overlay.PinLimitOverlay.Visibility != Visibility.Collapsed)
            {
                DiscussMotionHelper.ResetMotionState(overlay.PinLimitCard, overlay.PinLimitOverlay);
                overlay.PinLimitOverlay.Visibility = Visibility.Collapsed;
            }

            SyncConfirmationModalsHostVisibility();
        }

        internal void PinLimitBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left click closes the dialog, and clicks are ignored while a pin request is
            // in flight.
            if (e.ChangedButton != MouseButton.Left || _isPinActionBusy)
                return;
            ClosePinLimitModal();
            e.Handled = true;
        }

        /// <summary>
        /// Clicks inside the card are marked handled so they stop bubbling further and do not reach
        /// the backdrop's close handler.
        /// </summary>
        internal void PinLimitCard_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

        internal void BtnPinLimitManage_Click(object sender, RoutedEventArgs e)
        {
            // The pin-limit dialog is closed before the pinned list opens, so the two overlays are
            // never shown together.
            ClosePinLimitModal();
            OpenPinnedMessagesModal();
        }

        internal async void BtnPinLimitReplaceOldest_Click(object sender, RoutedEventArgs e)
        {
            // The busy flag blocks a second replace request while one is still awaiting the
            // session.
            if (_isPinActionBusy)
                return;

            // Read before ClosePinLimitModal, which nulls the pending candidate.
            var candidate = _pendingPinLimitCandidate;
            ClosePinLimitModal();

            // A candidate deleted while the dialog was open is dropped without contacting the
            // session.
            if (candidate == null || candidate.IsDeleted)
                return;

            _isPinActionBusy = true;
            try
            {
                // After the await, the bar is refreshed whatever the status, so it reflects the
                // session's pinned list even when the replace did not happen.
                var result = await _session.PinMessageWithResultAsync(candidate, replaceOldestIfAtLimit: true);
                RefreshPinnedMessageBarUi();

                // ReplacedOldest and Pinned get their own confirmation toasts; every other status
                // shows the session's error message, or a generic one when it is null.
                if (result.Status == DiscussSession.DiscussPinActionStatus.ReplacedOldest)
                    ShowChatToast("Replaced oldest pin");
                else if (result.Status == DiscussSession.DiscussPinActionStatus.Pinned)
                    ShowChatToast("Message pinned");
                else
                    ShowChatToast(result.ErrorMessage ?? "Could not replace oldest pin", isError: true);
            }
            catch (Exception ex)
            {
                // The exception is logged and its message shown as an error toast instead of
                // propagating out of the async void handler.
                DiscussDiagnosticLogger.TraceSwallowed(
                    nameof(MainWindow) + ".ContextMenuAndPins",
                    nameof(BtnPinLimitReplaceOldest_Click),
                    ex);
                ShowChatToast(ex.Message, isError: true);
            }
            finally
            {
                // Always cleared, so a failed request does not leave pin actions blocked.
                _isPinActionBusy = false;
            }
        }

        internal void BtnPinLimitCancel_Click(object sender, RoutedEventArgs e) => ClosePinLimitModal();

        /// <summary>
        /// Updates the pinned-bar segment indicator. Up to 3 segments are displayed;
        /// the active one uses the accent brush at full opacity, the others 0.65 opacity.
        /// </summary>
        private void UpdatePinnedSegmentsUi(int count, int activeIndex)
        {
            // Returns quietly if any segment element is missing, for example before the template
            // is loaded.
            if (RowPinSegTop == null || PinSegTop == null || PinSegMid == null || PinSegBot == null)
                return;

            // Brushes come from the resource tree with fixed fallbacks, so a missing theme key
            // still yields a visible colour.
            var blue = TryFindResource("Evtarel.Accent.Blue") as Brush ?? Brushes.DodgerBlue;
            var grey = TryFindResource("Evtarel.Border.Strong") as Brush ?? Brushes.SlateGray;

            // Zero or one pin: only the top row takes space, as a single full-height accent
            // segment.
            if (count <= 1)
            {
                RowPinSegTop.Height = new GridLength(1, GridUnitType.Star);
                RowPinSegTopGap.Height = new GridLength(0);
                RowPinSegMid.Height = new GridLength(0);
                RowPinSegBotGap.Height = new GridLength(0);
                RowPinSegBot.Height = new GridLength(0);
                PinSegTop.Visibility = Visibility.Visible;
                PinSegTop.Background = blue;
                PinSegTop.Opacity = 1;
                PinSegMid.Visibility = Visibility.Collapsed;
                PinSegBot.Visibility = Visibility.Collapsed;
                return;
            }
            // Two pins: top and bottom segments split the height with a 2-pixel gap; activeIndex 1
            // lights the top one and any other value lights the bottom one.
            if (count == 2)
            {
                bool firstActive = activeIndex == 1;
                RowPinSegTop.Height = new GridLength(1, GridUnitType.Star);
                RowPinSegTopGap.Height = new GridLength(2);
                RowPinSegMid.Height = new GridLength(0);
                RowPinSegBotGap.Height = new GridLength(0);
                RowPinSegBot.Height = new GridLength(1, GridUnitType.Star);
                PinSegTop.Visibility = Visibility.Visible;
                PinSegTop.Background = firstActive ? blue : grey;
                PinSegTop.Opacity = firstActive ? 1 : 0.65;
                PinSegMid.Visibility = Visibility.Collapsed;
                PinSegBot.Visibility = Visibility.Visible;
                PinSegBot.Background = !firstActive ? blue : grey;
                PinSegBot.Opacity = !firstActive ? 1 : 0.65;
                return;
            }
            // count >= 3 → three segments.
            RowPinSegTop.Height = new GridLength(1, GridUnitType.Star);
            RowPinSegTopGap.Height = new GridLength(2);
            RowPinSegMid.Height = new GridLength(1, GridUnitType.Star);
            RowPinSegBotGap.Height = new GridLength(2);
            RowPinSegBot.Height = new GridLength(1, GridUnitType.Star);
            PinSegTop.Visibility = Visibility.Visible;
            PinSegTop.Background = activeIndex == 2 ? blue : grey;
            PinSegTop.Opacity = activeIndex == 2 ? 1 : 0.65;
            PinSegMid.Visibility = Visibility.Visible;
            PinSegMid.Background = activeIndex == 1 ? blue : grey;
            PinSegMid.Opacity = activeIndex == 1 ? 1 : 0.65;
            PinSegBot.Visibility = Visibility.Visible;
            PinSegBot.Background = activeIndex == 0 ? blue : grey;
            PinSegBot.Opacity = activeIndex == 0 ? 1 : 0.65;
        }

        internal void RefreshPinnedMessageBarUi()
        {
            // Returns before touching any state if the bar's core elements are not available.
            if (PnlPinnedMessageBar == null || TxtPinnedPreview == null)
                return;

            var threadId = _session.SelectedDialog?.ThreadId ?? string.Empty;

            // On a thread switch (compared case-insensitively) the remembered pin and count are
            // reset, so the new thread's first refresh is treated as pins being added and focuses
            // the latest one.
            if (!string.Equals(_activePinnedBarThreadId, threadId, StringComparison.OrdinalIgnoreCase))
            {
                _activePinnedBarThreadId = threadId;
                _activePinnedBarMessageId = 0L;
                _previousPinnedBarCount = 0;
            }

            // No selected dialog yields an empty list, which takes the hide path below.
            var pinnedList = _session.SelectedDialog == null
                ? Array.Empty<DiscussMessageItem>()
                : _session.GetPinnedMessagesForSelectedThread();

            if (pinnedList.Count == 0)
            {
                // Unsubscribes from the tracked message so changes to a no-longer-shown pin stop
                // triggering refreshes.
                if (_pinnedBarTrackedMessage != null)
                {
                    _pinnedBarTrackedMessage.PropertyChanged -= PinnedBarTrackedMessage_PropertyChanged;
                    _pinnedBarTrackedMessage = null;
                }

                _activePinnedBarMessageId = 0L;
                _previousPinnedBarCount = 0;
                PnlPinnedMessageBar.Visibility = Visibility.Collapsed;
                TxtPinnedPreview.Text = string.Empty;
                if (TxtPinnedTitle != null)
                    TxtPinnedTitle.Text = "Pinned";
                if (BtnOpenPinnedList != null)
                    BtnOpenPinnedList.Visibility = Visibility.Collapsed;
                if (PnlPinnedMediaThumb != null)
                    PnlPinnedMediaThumb.Visibility = Visibility.Collapsed;
                if (PnlPinnedVideoBadge != null)
                    PnlPinnedVideoBadge.Visibility = Visibility.Collapsed;
                if (ImgPinnedThumb != null)
                    ImgPinnedThumb.Source = null;

                // With no pins left, an open pinned-messages list is closed as well.
                if (IsPinnedMessagesOverlayOpen)
                    ClosePinnedMessagesModal();

                return;
            }

            // When the count grows, for example from 2 to 3 after a new pin, the remembered id
            // moves to the last entry of the list before ResolveDisplayedPin is called.
            if (pinnedList.Count > _previousPinnedBarCount)
                _activePinnedBarMessageId = ResolvePinEffectiveId(pinnedList[pinnedList.Count - 1]);

            _previousPinnedBarCount = pinnedList.Count;

            var pinned = ResolveDisplayedPin(pinnedList, out var activeIndex);
            // A missing or deleted resolved pin returns here, leaving the bar's current content
            // and the stored count as they were.
            if (pinned == null || pinned.IsDeleted)
                return;

            // Remembers the id of the pin actually displayed, which replaces the id set on growth.
            _activePinnedBarMessageId = ResolvePinEffectiveId(pinned);

            // Exactly one message is subscribed at a time; the previous one is unhooked before the
            // new one is hooked, so handlers never pile up.
            if (!ReferenceEquals(_pinnedBarTrackedMessage, pinned))
            {
                if (_pinnedBarTrackedMessage != null)
                    _pinnedBarTrackedMessage.PropertyChanged -= PinnedBarTrackedMessage_PropertyChanged;

                _pinnedBarTrackedMessage = pinned;
                _pinnedBarTrackedMessage.PropertyChanged += PinnedBarTrackedMessage_PropertyChanged;
            }

            if (TxtPinnedTitle != null)
                TxtPinnedTitle.Text = pinnedList.Count == 1 ? "Pinned" : $"Pinned {activeIndex + 1}/{pinnedList.Count}";
            if (BtnOpenPinnedList != null)
                BtnOpenPinnedList.Visibility = pinnedList.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            UpdatePinnedSegmentsUi(pinnedList.Count, activeIndex);

            TxtPinnedPreview.Text = DiscussMessageItem.BuildReplyPreviewSnippet(pinned);
            UpdatePinnedBarMediaThumbUi(pinned);
            PnlPinnedMessageBar.Visibility = Visibility.Visible;

            // The open pinned-messages list is refreshed from the same list so it matches the bar.
            if (IsPinnedMessagesOverlayOpen)
                RefreshPinnedMessagesOverlayContent(pinnedList);
        }

        private void UpdatePinnedBarMediaThumbUi(DiscussMessageItem pinned)
        {
            if (PnlPinnedMediaThumb == null || ImgPinnedThumb == null || PnlPinnedVideoBadge == null)
                return;

            // A visual-media message represents itself; an album group uses its first non-null,
            // non-deleted visual item; anything else has no representative.
            DiscussMessageItem? mediaRepresentative = null;
            if (pinned.IsVisualMedia)
                mediaRepresentative = pinned;
            else if (pinned.IsImageAlbumGroup)
            {
                mediaRepresentative = pinned.GroupMediaItems.FirstOrDefault(g =>
                    g != null && !g.IsDeleted && g.IsVisualMedia);
            }

            // The thumbnail is shown only if the representative has a thumbnail source; the video
            // badge appears just for video media.
            if (mediaRepresentative?.ThumbnailSource is { } src)
            {
                ImgPinnedThumb.Source = src;
                PnlPinnedVideoBadge.Visibility = mediaRepresentative.IsVideoMedia
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                PnlPinnedMediaThumb.Visibility = Visibility.Visible;
            }
            else
            {
                // Without a thumbnail, both panels are hidden and the image source is cleared, so
                // no earlier pin's image lingers.
                PnlPinnedMediaThumb.Visibility = Visibility.Collapsed;
                PnlPinnedVideoBadge.Visibility = Visibility.Collapsed;
                ImgPinnedThumb.Source = null;
            }
        }

        private void PinnedBarTrackedMessage_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Events from a message that is no longer the tracked pin are ignored.
            if (sender is not DiscussMessageItem item || !ReferenceEquals(item, _pinnedBarTrackedMessage))
                return;
            // A null or empty property name means all properties changed, so it also triggers a
            // refresh; only thumbnail, content and deleted changes otherwise matter to the bar.
            if (!string.IsNullOrEmpty(e.PropertyName) &&
                e.PropertyName != nameof(DiscussMessageItem.ThumbnailSource) &&
                e.PropertyName != nameof(DiscussMessageItem.Content) &&
                e.PropertyName != nameof(DiscussMessageItem.IsDeleted))
                return;

            // The refresh is queued on the dispatcher rather than run inside the change
            // notification, and the returned operation is deliberately discarded.
            _ = Dispatcher.InvokeAsync(() => RefreshPinnedMessageBarUi());
        }

        private void MsgCtxBookmark_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            // Deleted and call messages can't be bookmarked; the toggle's returned flag picks the
            // toast.
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;
            RunUiAsync(async () =>
            {
                var on = await _session.ToggleMessageBookmarkAsync(msg);
                ShowChatToast(on ? "Message bookmarked" : "Bookmark removed");
            }, nameof(MsgCtxBookmark_Click));
        }

        private void MsgCtxSaveToSaved_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg == null || msg.IsDeleted || msg.IsCallMessage) return;
            RunUiAsync(async () =>
            {
                // The toast appears only when the session reports success; on false nothing is
                // shown.
                if (await _session.SaveMessageToSavedMessagesAsync(msg))
                    ShowChatToast("Saved to Saved Messages");
            }, nameof(MsgCtxSaveToSaved_Click));
        }

        private void MsgCtxSelect_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg == null) return;

            // The menu's placement target tells which element was right-clicked, which is needed
            // both for the group-item check and to find selectable text.
            var contextMenu = (sender as MenuItem)?.Parent as ContextMenu;
            var placementTarget = contextMenu?.PlacementTarget as FrameworkElement;
            // A group item is an album photo tile or a document-group card, identified by the flag
            // set when the menu opened or by the target's element name.
            bool isGroupItem = _contextMenuTargetIsGroupItem
                || (placementTarget != null && (
                    string.Equals(placementTarget.Name, "AlbumPhotoTile", StringComparison.Ordinal) ||
                    string.Equals(placementTarget.Name, "DocGroupItemCard", StringComparison.Ordinal)));

            var selectableText = FindMessageSelectableText(placementTarget, contextMenu);
            if (selectableText?.HasSelection == true)
            {
                // Any text highlight inside the message is cleared first, and a failure to clear
                // it is ignored so selection still proceeds.
                try { selectableText.ClearSelection(); } catch { }
            }

            // Choosing Select on an already selected message or group item deselects it; otherwise
            // it enters selection mode with that message. The single-item flag is the inverse of
            // isGroupItem.
            if (_session.IsMessageSelectionMode && _session.IsMessageOrGroupSelected(msg, isGroupItem))
            {
                _session.DeselectMessage(msg, !isGroupItem);
            }
            else
            {
                _session.EnterMessageSelectionMode(msg, !isGroupItem);
                // Focus is moved off a message text element onto the chat pane, but only when the
                // pane is visible.
                if (RightChatPane.IsVisible &&
                    Keyboard.FocusedElement is ISelectableMessageText)
                {
                    RightChatPane.Focus();
                }
            }
        }

        private void MsgCtxClearSelection_Click(object sender, RoutedEventArgs e) =>
            _session.ClearMessageSelection();

        private void BtnCancelMessageSelection_Click(object sender, RoutedEventArgs e) =>
            _session.ClearMessageSelection();

        private void MsgCtxViewReactions_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            // The overlay opens only for a live message that has reactions.
            if (msg == null || msg.IsDeleted || !msg.HasReactions)
                return;

            // Maps usernames to full names, case-insensitively, with surrounding whitespace and a
            // leading "@" removed, so "@Ann " and "ann" share one key. Members without a full name
            // are left out, and a later duplicate username overwrites an earlier one.
            var nameByUsername = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var teamMember in _session.ProjectMembers)
            {
                if (teamMember == null || string.IsNullOrWhiteSpace(teamMember.Username))
                    continue;
                string u = teamMember.Username.Trim().TrimStart('@');
                if (!string.IsNullOrWhiteSpace(teamMember.FullName))
                    nameByUsername[u] = teamMember.FullName.Trim();
            }

            EnsureWhoReactedOverlay().OpenReactions(msg.Reactions, nameByUsername);
        }

        private void BtnSelectionForward_Click(object sender, RoutedEventArgs e)
        {
            var msgs = _session.GetSelectedMessages();
            OpenForwardWindowForMessages(msgs, true);
        }

        private void BtnSelectionCopy_Click(object sender, RoutedEventArgs e)
        {
            var selected = _session.GetSelectedMessages();
            RunUiAsync(() => CopySelectedMessagesAsync(selected, true), nameof(BtnSelectionCopy_Click));
        }

        private void BtnSelectionDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only messages the session allows deleting are passed on, and the modal is skipped
            // when none remain.
            var list = _session.GetSelectedMessages()
                .Where(m => _session.CanDeleteMessage(m))
                .ToList();
            if (list.Count > 0)
                OpenDeleteMessagesModal(list);
        }

        private void UpdateMessageSelectionUi()
        {
            var selected = _session.GetSelectedMessages();
            // The selection bar shows only in selection mode, with at least one selected message
            // and a dialog open.
            bool show = _session.IsMessageSelectionMode && selected.Count > 0
                && _session.SelectedDialog != null;

            if (PnlMessageSelectionBar != null)
            {
                PnlMessageSelectionBar.Visibility = show
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            // The thread header is hidden while the selection bar is shown, and it is only touched
            // when a dialog is selected.
            if (PnlThreadHeader != null && _session.SelectedDialog != null)
            {
                PnlThreadHeader.Visibility = show
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            RefreshAutoTranslateBarUi(false);

            // When the bar is hidden, any half-finished press is forgotten so a later mouse-up
            // can't act on it.
            if (!show)
            {
                _pressedSelectionRowHost = null;
                _pressedSelectionTargetMsg = null;
                return;
            }

            int total = selected.Count;
            if (TxtSelectedMessageCount != null)
                TxtSelectedMessageCount.Text = total == 1 ? "1 selected" : $"{total} selected";

            // Forwardable messages exclude deleted ones, call messages and ones without a positive
            // id; the forward and delete labels add a count only when it exceeds one, e.g.
            // "Forward (3)".
            int forwardCount = selected.Count(m =>
                !m.IsDeleted && !m.IsCallMessage && m.Id > 0);
            int deleteCount = selected.Count(m => _session.CanDeleteMessage(m));
            bool canCopy = CanCopySelectedMessages(selected);

            if (BtnSelectionCopy != null)
                BtnSelectionCopy.IsEnabled = canCopy;
            if (BtnSelectionForward != null)
                BtnSelectionForward.IsEnabled = forwardCount > 0;
            if (TxtSelectionForwardLabel != null)
                TxtSelectionForwardLabel.Text = forwardCount > 1 ? $"Forward ({forwardCount})" : "Forward";
            if (BtnSelectionDelete != null)
                BtnSelectionDelete.IsEnabled = deleteCount > 0;
            if (TxtSelectionDeleteLabel != null)
                TxtSelectionDeleteLabel.Text = deleteCount > 1 ? $"Delete ({deleteCount})" : "Delete";
        }

        internal void MsgRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Outside selection mode the event passes through untouched, so normal clicks keep
            // working.
            if (!_session.IsMessageSelectionMode || sender is not FrameworkElement rowHost)
                return;

            if (rowHost.DataContext is not DiscussMessageItem rowMsg)
                return;

            var (targetMsg, isGroupItem) = ResolveSelectionClickTarget(
                e.OriginalSource as DependencyObject, rowHost, rowMsg);

            _pressedSelectionRowHost = rowHost;
            _pressedSelectionTargetMsg = targetMsg;
            _pressedSelectionTargetIsGroupItem = isGroupItem;
            _pressedSelectionDownPoint = e.GetPosition(rowHost);
            // In selection mode the press is recorded and marked handled so the row's controls
            // don't react; the selection change happens on mouse-up.
            e.Handled = true;
        }

        internal void MsgRow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Leaving selection mode between press and release discards the recorded press.
            if (!_session.IsMessageSelectionMode)
            {
                _pressedSelectionRowHost = null;
                _pressedSelectionTargetMsg = null;
                return;
            }

            if (sender is not FrameworkElement rowHost)
                return;

            e.Handled = true;

            var pressedRow = _pressedSelectionRowHost;
            var pressedMsg = _pressedSelectionTargetMsg;
            bool pressedGroupItem = _pressedSelectionTargetIsGroupItem;
            var downPoint = _pressedSelectionDownPoint;

            // The recorded press is consumed before any check, so each press can produce at most
            // one selection change.
            _pressedSelectionRowHost = null;
            _pressedSelectionTargetMsg = null;
            _pressedSelectionTargetIsGroupItem = false;

            // Only a release on the same row that was pressed counts as a click.
            if (!ReferenceEquals(pressedRow, rowHost) || pressedMsg == null)
                return;

            var upPoint = e.GetPosition(rowHost);
            // Movement over 16 units on either axis counts as a drag: a press at (10,10) released
            // at (30,12) moves 20 horizontally and is ignored.
            if (Math.Abs(upPoint.X - downPoint.X) > 16 || Math.Abs(upPoint.Y - downPoint.Y) > 16)
                return;

            // Shift extends the selection up to the pressed item; without Shift the item's
            // selection state is toggled.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                _session.SelectMessageRangeTo(pressedMsg, toggleWholeGroup: pressedGroupItem);
            else
                _session.ToggleMessageSelection(pressedMsg, toggleWholeGroup: pressedGroupItem);
        }

        private static (DiscussMessageItem Msg, bool IsGroupItem) ResolveSelectionClickTarget(
            DependencyObject? origin,
            FrameworkElement rowHost,
            DiscussMessageItem rowMsg)
        {
            // Walks up from the clicked element until reaching the row host; the first album tile
            // or document card found decides the target.
            for (var dep = origin; dep != null && !ReferenceEquals(dep, rowHost); dep = GetVisualOrLogicalParent(dep))
            {
                if (dep is not FrameworkElement fe)
                    continue;
                if (!string.Equals(fe.Name, "AlbumPhotoTile", StringComparison.Ordinal) &&
                    !string.Equals(fe.Name, "DocGroupItemCard", StringComparison.Ordinal))
                {
                    continue;
                }

                // The tile's Tag is preferred over its DataContext as the source of the group
                // item.
                if (fe.Tag is DiscussMessageItem tagged)
                    return (tagged, true);
                if (fe.DataContext is DiscussMessageItem fromDc)
                    return (fromDc, true);
            }

            // With no tile or card on the path, the click targets the whole row's message.
            return (rowMsg, false);
        }

        private static List<string> ExtractCopyableMessageTexts(IReadOnlyList<DiscussMessageItem> messages)
        {
            var list = new List<string>();
            foreach (var msg in messages)
            {
                // Deleted messages and ones without copyable text or caption are skipped, and text
                // that is empty after trimming is dropped.
                if (msg == null || msg.IsDeleted || !msg.HasCopyableTextOrCaption)
                    continue;
                var text = (msg.EffectiveContent ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(text))
                    list.Add(text);
            }

            return list;
        }

        private static bool CanCopySelectedMessages(IReadOnlyList<DiscussMessageItem>? selected)
        {
            if (selected == null || selected.Count == 0)
                return false;

            // Single-select: include media/file/audio messages.
            if (selected.Count == 1)
            {
                var msg = selected[0];
                return !msg.IsDeleted &&
                       (msg.HasCopyableTextOrCaption ||
                        msg.IsImageMedia ||
                        msg.IsVideoMedia ||
                        msg.IsFileMedia ||
                        msg.IsAudioMedia);
            }

            return ExtractCopyableMessageTexts(selected).Count > 0;
        }

        private async Task CopySelectedMessagesAsync(IReadOnlyList<DiscussMessageItem> selected, bool clearSelectionAfterCopy)
        {
            if (selected == null || selected.Count == 0)
                return;

            if (selected.Count == 1)
            {
                var message = selected[0];
                // A single message with text and no media is copied as formatted text; a media
                // message with a caption takes the media branch instead.
                if (message.HasCopyableTextOrCaption && !message.IsImageMedia && !message.IsVideoMedia && !message.IsFileMedia && !message.IsAudioMedia)
                {
                    try
                    {
                        DiscussClipboardHelper.SetFormattedText(message.EffectiveContent);
                        // The selection is cleared and the toast shown only if setting the
                        // clipboard did not throw; a failure is logged and shown as an error toast.
                        if (clearSelectionAfterCopy)
                            _session.ClearMessageSelection();
                        ShowChatToast("Text copied to clipboard");
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed(
                            nameof(MainWindow) + ".ContextMenuAndPins",
                            nameof(CopySelectedMessagesAsync),
                            ex);
                        ShowChatToast("Could not copy to clipboard", isError: true);
                    }
                    return;
                }

                if (message.IsImageMedia || message.IsVideoMedia || message.IsFileMedia || message.IsAudioMedia)
                {
                    await CopySingleMediaOrTextMessageAsync(message);
                    if (clearSelectionAfterCopy)
                        _session.ClearMessageSelection();
                    return;
                }
            }

            // Several messages, or a single one with neither text nor media, reach this path; the
            // latter finds no texts and gets the error toast.
            var texts = ExtractCopyableMessageTexts(selected);
            if (texts.Count == 0)
            {
                ShowChatToast("No copyable text in selected messages", isError: true);
                return;
            }

            try
            {
                // Texts are separated by a blank line, so "Hi" and "Done" become "Hi", an empty
                // line, then "Done".
                var bulk = string.Join(Environment.NewLine + Environment.NewLine, texts);
                DiscussClipboardHelper.SetFormattedText(bulk);
                if (clearSelectionAfterCopy)
                    _session.ClearMessageSelection();
                ShowChatToast(texts.Count == 1 ? "Message copied to clipboard" : $"Copied {texts.Count} messages to clipboard");
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(
                    nameof(MainWindow) + ".ContextMenuAndPins",
                    nameof(CopySelectedMessagesAsync),
                    ex);
                ShowChatToast("Could not copy to clipboard", isError: true);
            }
        }

        private void MsgCtxForward_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg == null) return;

            // If the right-clicked message belongs to the current selection, the whole selection
            // is forwarded; otherwise only that message is.
            if (_session.IsMessageSelectionMode && _session.IsMessageOrGroupSelected(msg, _contextMenuTargetIsGroupItem))
            {
                var selected = _session.GetSelectedMessages();
                if (selected.Count > 0)
                {
                    OpenForwardWindowForMessages(selected, true);
                    return;
                }
            }

            OpenForwardWindowForMessage(msg);
        }
    }
}
