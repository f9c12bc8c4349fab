/*
 * Handles the chat window's right-click message actions and the pinned-message bar and list for
 * the selected conversation. Each menu handler first resolves the message behind the clicked item
 * and re-checks eligibility and permissions through _session. It then acts directly, opens an
 * overlay, or launches a drawing URL in the browser. Every drawing open goes through
 * OpenDrawingTargetInBrowserAsync, which builds an authenticated URL and tries an unelevated
 * launch before a shell launch. Pin handlers share the _isPinActionBusy flag so only one pin
 * change runs at a time, and _activePinnedBarMessageId decides which pin the bar shows; after each
 * change the bar is redrawn with RefreshPinnedMessageBarUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    // DISCUSS_SECTION: Message Context Menu Actions

    // BLOCK: Message Context Menu Actions / COM: Copy, reply, edit.
    private void MsgCtxSaveAs_Click(object sender, RoutedEventArgs e)
        {
            // Save-as is asynchronous, so it runs through RunUiAsync with the handler name; a
            // click whose message cannot be resolved does nothing.
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg is not null)
            {
                RunUiAsync(() => SaveAttachmentAsAsync(msg), nameof(MsgCtxSaveAs_Click));
            }
        }

        private void MsgCtxShowInFolder_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg is not null)
            {
                ShowAttachmentInFolder(msg);
            }
        }

        /// <summary>
        /// Shows or hides drawing link context items and sets enabled state per permissions.
        /// </summary>
        private void ConfigureDrawingContextMenuItems(DiscussMessageItem msg, MenuItem? drawingLinkAction, MenuItem? drawingRevoke)
        {
            // There are three states: not eligible (both items hidden), already linked (an opener
            // plus a permission-gated revoke), and not linked (a permission-gated link). Either
            // item may be null, and every branch sets Visibility and IsEnabled together so a
            // collapsed item is also disabled.
            if (!_session.IsMessageEligibleForDrawingLink(msg, _session.SelectedDialog))
            {
                if (drawingLinkAction is not null)
                {
                    drawingLinkAction.Visibility = Visibility.Collapsed;
                    drawingLinkAction.IsEnabled = false;
                }

                if (drawingRevoke is not null)
                {
                    drawingRevoke.Visibility = Visibility.Collapsed;
                    drawingRevoke.IsEnabled = false;
                }

                return;
            }

            // For a linked message the same item becomes the opener, so its header is rewritten
            // here and set back to the link wording in the unlinked branch below.
            if (msg.HasLinkedDrawing)
            {
                if (drawingLinkAction is not null)
                {
                    drawingLinkAction.Header = "Open in Drawings";
                    drawingLinkAction.Visibility = Visibility.Visible;
                    drawingLinkAction.IsEnabled = true;
                }

                var canRevoke = _session.CanCurrentUserRevokeDiscussionDrawing(msg);
                if (drawingRevoke is not null)
                {
                    drawingRevoke.Visibility = canRevoke ? Visibility.Visible : Visibility.Collapsed;
                    drawingRevoke.IsEnabled = canRevoke;
                }

                return;
            }

            var canLink = _session.CanCurrentUserLinkDiscussionDrawing();
            if (drawingLinkAction is not null)
            {
                drawingLinkAction.Header = "Link to Drawings";
                drawingLinkAction.Visibility = canLink ? Visibility.Visible : Visibility.Collapsed;
                drawingLinkAction.IsEnabled = canLink;
            }

            if (drawingRevoke is not null)
            {
                drawingRevoke.Visibility = Visibility.Collapsed;
                drawingRevoke.IsEnabled = false;
            }
        }

        internal async void BtnOpenLinkedDrawingBadge_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled first so the badge click is not processed further up the tree, for
            // example by the message row. In selection mode the click is swallowed without opening
            // anything.
            e.Handled = true;
            if (_session.IsMessageSelectionMode)
            {
                return;
            }

            // The badge carries its message in Tag rather than in DataContext.
            if (sender is not FrameworkElement fe ||
                fe.Tag is not DiscussMessageItem msg)
            {
                return;
            }

            try
            {
                // An image with a server id may be pinned to several drawings, so its pins are
                // fetched. Other messages open their single linked drawing.
                if (msg.IsImageMedia && msg.Id > 0)
                {
                    await OpenDrawingPinsOrSingleAsync(msg, fe);
                    return;
                }

                await OpenLinkedDrawingInBrowserAsync(msg);
            }
            catch (Exception ex)
            {
                // Exceptions are caught here because this is an async void handler. An exception
                // escaping it would go to the dispatcher instead of to a caller.
                ShowTransientStatusOrError($"Could not open drawing in browser: {ex.Message}");
            }
        }

        private async Task OpenDrawingPinsOrSingleAsync(DiscussMessageItem msg, FrameworkElement? anchor)
        {
            // Fetches the message's current pins on every call instead of relying on
            // msg.DrawingPins, and stores the result back on the message when there are any.
            var pinsResult = await _session.Api.GetMessageDrawingPinsAsync(msg.Id);
            if (pinsResult.Success && pinsResult.Pins.Count > 0)
            {
                msg.DrawingPins = pinsResult.Pins;
                // A single pin opens straight away. A PinId of 0 or less becomes null, so the
                // drawing opens without a pin target; for example DrawingId 12, PinId 0,
                // PageNumber 3 opens drawing 12 at page 3 with no pin.
                if (pinsResult.Pins.Count == 1)
                {
                    var only = pinsResult.Pins[0];
                    await OpenDrawingTargetInBrowserAsync(
                        only.DrawingId,
                        only.PinId > 0 ? only.PinId : null,
                        only.PageNumber);
                    return;
                }

                // Several pins show a chooser menu under the anchor, one item per pin labelled by
                // DisplayLabel. With no anchor, a failed fetch or an empty pin list, control falls
                // through to the message's single linked drawing.
                if (anchor is not null)
                {
                    var menu = new ContextMenu();
                    // A missing style resource yields null, which leaves the menu with its default
                    // style.
                    menu.Style = TryFindResource("ChatContextMenuStyle") as System.Windows.Style;
                    foreach (var pin in pinsResult.Pins)
                    {
                        var capturedPin = pin;
                        var item = new MenuItem
                        {
                            Header = capturedPin.DisplayLabel,
                            Style = TryFindResource("ChatMenuItemStyle") as System.Windows.Style
                        };
                        // Each item opens its own pin through RunUiAsync, because a Click handler
                        // cannot await.
                        item.Click += (_, _) => RunUiAsync(() => OpenDrawingTargetInBrowserAsync(capturedPin.DrawingId, capturedPin.PinId > 0 ? capturedPin.PinId : null, capturedPin.PageNumber), nameof(OpenDrawingPinsOrSingleAsync));
                        menu.Items.Add(item);
                    }

                    menu.PlacementTarget = anchor;
                    menu.Placement = PlacementMode.Bottom;
                    menu.IsOpen = true;
                    return;
                }
            }

            await OpenLinkedDrawingInBrowserAsync(msg);
        }

        private async Task OpenDrawingTargetInBrowserAsync(int drawingId, int? pinId, int? page)
        {
            // A drawing id of 0 or less stops here with a status message and no URL is built. This
            // includes a message whose LinkedDrawingId is null.
            if (drawingId <= 0)
            {
                ShowTransientStatusOrError("Drawing reference is not available.");
                return;
            }

            // The workspace task reference prefers the dialog's Wbs and falls back to its TaskId
            // when Wbs is blank. Both are null when no dialog is selected.
            var workspaceTaskId = _session.SelectedDialog?.Wbs;
            if (string.IsNullOrWhiteSpace(workspaceTaskId))
            {
                workspaceTaskId = _session.SelectedDialog?.TaskId;
            }
            var url = await _session.BuildAuthenticatedOpenDrawingUrlAsync(
                drawingId,
                workspaceTaskId,
                pinId,
                page);
            // An empty or whitespace URL from the session means no link is opened at all.
            if (string.IsNullOrWhiteSpace(url))
            {
                ShowTransientStatusOrError("Unable to open drawing link safely.");
                return;
            }

            // The unelevated launcher is tried first, and success returns before any fallback
            // runs.
            if (UnelevatedShellLauncher.TryOpenUrl(url))
            {
                return;
            }

            // Non-blocking open: never use a modal MessageBox for drawing viewer launch failures.
            if (UnelevatedShellLauncher.IsCurrentProcessElevated())
            {
                // An elevated process stops here with a status message, so the shell launch below
                // only ever runs from a non-elevated process.
                ShowTransientStatusOrError("Could not open drawing safely without elevated privileges.");
                return;
            }

            try
            {
                // UseShellExecute hands the URL to the shell, so the default browser handles it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The failure message shows the URL after DiscussApiClient.SanitizeUrlForLog
                // rather than the full authenticated URL.
                ShowTransientStatusOrError(
                    $"Could not open drawing in browser ({DiscussApiClient.SanitizeUrlForLog(url)}): {ex.Message}");
            }
        }

        private Task OpenLinkedDrawingInBrowserAsync(DiscussMessageItem msg)
        {
            // A null LinkedDrawingId becomes 0, which OpenDrawingTargetInBrowserAsync reports as
            // an unavailable reference. The pin id and page pass through unchanged and may be
            // null.
            return OpenDrawingTargetInBrowserAsync(
                msg.LinkedDrawingId.GetValueOrDefault(),
                msg.PinnedDrawingPinId,
                msg.PinnedDrawingPage);
        }

        private async void MsgCtxDrawingLinkAction_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg is null)
            {
                return;
            }

            // Eligibility is checked again at click time rather than relying on how the menu was
            // set up when it opened.
            if (!_session.IsMessageEligibleForDrawingLink(msg, _session.SelectedDialog))
            {
                return;
            }

            // For an already linked message this item acts as the opener, matching the header set
            // in ConfigureDrawingContextMenuItems.
            if (msg.HasLinkedDrawing)
            {
                try
                {
                    await OpenLinkedDrawingInBrowserAsync(msg);
                }
                catch (Exception ex)
                {
                    ShowTransientStatusOrError($"Could not open drawing in browser: {ex.Message}");
                }

                return;
            }

            // A missing linking permission is reported with a status message, unlike the earlier
            // checks, which end silently.
            if (!_session.CanCurrentUserLinkDiscussionDrawing())
            {
                ShowTransientStatusOrError("Only Admin, PM, DM, or Planner can link discussion PDFs to Drawings.");
                return;
            }

            // The overlay receives the session, the message and the selected dialog, and does the
            // linking itself.
            EnsureLinkToDrawingOverlay().OpenForMessage(_session, msg, _session.SelectedDialog);
        }

        private void MsgCtxDrawingRevoke_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            // Revoking needs an existing link, an eligible message and revoke permission for this
            // particular message. Any failed check ends the click silently.
            if (msg is null || !msg.HasLinkedDrawing)
            {
                return;
            }

            if (!_session.IsMessageEligibleForDrawingLink(msg, _session.SelectedDialog) ||
                !_session.CanCurrentUserRevokeDiscussionDrawing(msg))
            {
                return;
            }

            EnsureRevokeDrawingOverlay().OpenForMessage(_session, msg, _session.SelectedDialog);
        }

        /// <summary>
        /// Shows or hides photo/drawing pin context items (including re-pin when already in Drawings).
        /// </summary>
        private void ConfigurePhotoDrawingPinContextMenuItems(DiscussMessageItem msg, MenuItem? pinPhotoItem, MenuItem? openPinnedItem)
        {
            // Uses the photo-pin eligibility check, which is separate from the PDF link check in
            // ConfigureDrawingContextMenuItems. An ineligible message gets both items hidden and
            // disabled.
            if (!_session.IsMessageEligibleForDrawingPhotoPin(msg, _session.SelectedDialog))
            {
                if (pinPhotoItem is not null)
                {
                    pinPhotoItem.Visibility = Visibility.Collapsed;
                    pinPhotoItem.IsEnabled = false;
                }

                if (openPinnedItem is not null)
                {
                    openPinnedItem.Visibility = Visibility.Collapsed;
                    openPinnedItem.IsEnabled = false;
                }

                return;
            }

            if (pinPhotoItem is not null)
            {
                // Pinning stays available after a link exists, with the header changed to offer a
                // re-pin. The open item appears only once a drawing is linked.
                pinPhotoItem.Header = msg.HasLinkedDrawing ? "Re-Pin Photo to Drawing" : "Pin Photo to Drawing";
                pinPhotoItem.Visibility = Visibility.Visible;
                pinPhotoItem.IsEnabled = true;
            }

            if (openPinnedItem is not null)
            {
                openPinnedItem.Visibility = msg.HasLinkedDrawing ? Visibility.Visible : Visibility.Collapsed;
                openPinnedItem.IsEnabled = msg.HasLinkedDrawing;
            }
        }

        private void MsgCtxPinPhotoToDrawing_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            // Eligibility is checked again at click time, and the overlay does the pinning.
            if (msg is null || !_session.IsMessageEligibleForDrawingPhotoPin(msg, _session.SelectedDialog))
            {
                return;
            }

            EnsurePinPhotoToDrawingOverlay().OpenForMessage(_session, msg, _session.SelectedDialog);
        }

        private async void MsgCtxOpenPinnedDrawing_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            // Accepts a message that is linked or has a pin count above 0, so a photo known only
            // by its pin count can still be opened.
            if (msg is null || (!msg.HasLinkedDrawing && msg.DrawingPinCount <= 0))
            {
                return;
            }

            // The chooser menu is anchored to the element the context menu opened on, or to the
            // window itself when that cannot be found. This way OpenDrawingPinsOrSingleAsync
            // always has an anchor and can show the chooser.
            var anchor = (sender as MenuItem)?.Parent is ContextMenu menu ? menu.PlacementTarget as FrameworkElement : null;
            try
            {
                if (msg.IsImageMedia && msg.Id > 0)
                {
                    await OpenDrawingPinsOrSingleAsync(msg, anchor ?? this);
                    return;
                }

                await OpenLinkedDrawingInBrowserAsync(msg);
            }
            catch (Exception ex)
            {
                ShowTransientStatusOrError($"Could not open pinned drawing: {ex.Message}");
            }
        }

        // DISCUSS_SECTION: Go To Replied Message
        // BLOCK: Reply Scroll Bridge / COM: Traverses visual tree to scroll a specific message item into view

        private void MsgCtxGoToReplied_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg is null)
            {
                return;
            }

            // A null ReplyToId becomes 0, and any id of 0 or less means there is nothing to jump
            // to.
            var parentId = msg.ReplyToId.GetValueOrDefault();
            if (parentId <= 0)
            {
                return;
            }

            // The jump passes the reply's ThreadId along with the parent id.
            RunUiAsync(() => JumpToMessageByIdAsync(parentId, msg.ThreadId), nameof(MsgCtxGoToReplied_Click));
        }

        /// <summary>
        /// Resolves the chat row bound to a context-menu item via the menu's placement target,
        /// falling back to the sender's own data context.
        /// </summary>
        private static DiscussMessageItem? ResolveMessageFromContextMenuItem(object sender)
        {
            // A context menu item reaches its row through the menu's PlacementTarget, whose
            // DataContext is the message of the row the menu opened on.
            if (sender is MenuItem menuItem &&
                menuItem.Parent is ContextMenu contextMenu &&
                contextMenu.PlacementTarget is FrameworkElement placementTarget &&
                placementTarget.DataContext is DiscussMessageItem placementMsg)
            {
                return placementMsg;
            }

            // Falls back to a sender whose own DataContext is the message. When neither path
            // yields one it returns null, and every caller treats null as doing nothing.
            return (sender as FrameworkElement)?.DataContext as DiscussMessageItem;
        }

        // BLOCK: Message Context Menu Actions / COM: Copy, reply, edit.
        private void MsgCtxReply_Click(object sender, RoutedEventArgs e)
        {
            if (ResolveMessageFromContextMenuItem(sender) is { } msg)
            {
                StartReplyToMessage(msg);
            }
        }

        private void MsgCtxSendScheduledNow_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            // Only messages whose scheduled send is still pending qualify.
            if (msg is null || !msg.IsScheduledPending)
            {
                return;
            }

            RunUiAsync(async () =>
            {
                // The toast appears only when the session reports the send started; a false result
                // shows nothing here.
                if (await _session.SendScheduledMessageNowAsync(msg))
                {
                    ShowChatToast("Sending scheduled message now...", false);
                }
            }, nameof(MsgCtxSendScheduledNow_Click));
        }

        private void MsgCtxEdit_Click(object sender, RoutedEventArgs e)
        {
            // Editing starts only when _session.CanEditMessage allows it for this message.
            if (ResolveMessageFromContextMenuItem(sender) is { } msg &&
                _session.CanEditMessage(msg))
            {
                StartEditMessage(msg);
            }
        }

        // BLOCK: Message Context Menu Actions / COM: Pin.
        private async void MsgCtxPin_Click(object sender, RoutedEventArgs e)
        {
            // This guard is shared with the unpin handlers. While any pin change is awaiting,
            // further pin clicks are dropped rather than queued.
            if (_isPinActionBusy)
            {
                return;
            }

            var msg = ResolveMessageFromContextMenuItem(sender);
            // Deleted messages and call messages are never toggled.
            if (msg is null || msg.IsDeleted || msg.IsCallMessage)
            {
                return;
            }

            _isPinActionBusy = true;
            try
            {
                // The toggle pins or unpins depending on the message's current state. The bar is
                // refreshed before the outcome is shown, whatever the status.
                var result = await _session.TogglePinMessageWithResultAsync(msg);
                RefreshPinnedMessageBarUi();

                switch (result.Status)
                {
                    case DiscussSession.DiscussPinActionStatus.LimitReached:
                        // Reaching the limit opens the pin-limit modal for this message instead of
                        // a toast.
                        OpenPinLimitModal(msg);
                        break;
                    case DiscussSession.DiscussPinActionStatus.Pinned:
                        ShowChatToast("Message pinned", false);
                        break;
                    case DiscussSession.DiscussPinActionStatus.ReplacedOldest:
                        ShowChatToast("Replaced oldest pin", false);
                        break;
                    case DiscussSession.DiscussPinActionStatus.Unpinned:
                        ShowChatToast("Message unpinned", false);
                        break;
                    case DiscussSession.DiscussPinActionStatus.Failed:
                        // A failed result shows the session's error text, or a generic message
                        // when it has none.
                        ShowChatToast(result.ErrorMessage ?? "Could not update pin", true);
                        break;
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.ContextMenuAndPins", nameof(MsgCtxPin_Click), ex);
                ShowChatToast(ex.Message, true);
            }
            finally
            {
                // Cleared in finally so an exception cannot leave pin actions blocked.
                _isPinActionBusy = false;
            }
        }

        private static long ResolvePinEffectiveId(DiscussMessageItem msg)
        {
            // A message without a server id is keyed by CreatedAt, so a pin can be tracked before
            // it has an Id. For example, Id 0 with CreatedAt 1234 gives 1234, while Id 57 gives 57
            // whatever CreatedAt is.
            return msg.Id > 0 ? msg.Id : msg.CreatedAt;
        }

        private DiscussMessageItem? ResolveDisplayedPin(IReadOnlyList<DiscussMessageItem> pins, out int activeIndex)
        {
            // For an empty list the result is null and activeIndex stays -1.
            activeIndex = -1;
            if (pins.Count == 0)
            {
                return null;
            }

            // An active id of 0 or less, or one no longer among the pins, falls through to the
            // default newest pin.
            if (_activePinnedBarMessageId > 0)
            {
                for (var i = 0; i < pins.Count; i++)
                {
                    if (ResolvePinEffectiveId(pins[i]) == _activePinnedBarMessageId)
                    {
                        activeIndex = i;
                        return pins[i];
                    }
                }
            }

            // Default: newest pin (latest in ASC list), matching pre-multi-pin behavior.
            activeIndex = pins.Count - 1;
            return pins[activeIndex];
        }

        private void BtnPinnedJumpArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // No selected dialog is treated like an empty pin list.
            var pins = _session.SelectedDialog is null
                ? Array.Empty<DiscussMessageItem>()
                : _session.GetPinnedMessagesForSelectedThread();
            if (pins.Count == 0)
            {
                return;
            }

            var current = ResolveDisplayedPin(pins, out var idx);
            // A deleted displayed pin is not jumped to, and the click is left unhandled.
            if (current is null || current.IsDeleted)
            {
                return;
            }

            e.Handled = true;

            // When several messages are pinned, each click jumps to the displayed pin and
            // advances the bar to the next older pin (wrapping from the oldest back to the newest).
            if (pins.Count > 1)
            {
                // Example with three pins and the newest (index 2) shown: the next index is (2 - 1
                // + 3) % 3 = 1. From index 0 it is (0 - 1 + 3) % 3 = 2, wrapping back to the
                // newest. Adding pins.Count keeps the dividend non-negative.
                var nextIndex = (idx - 1 + pins.Count) % pins.Count;
                _activePinnedBarMessageId = ResolvePinEffectiveId(pins[nextIndex]);
                RefreshPinnedMessageBarUi();
            }

            // The jump uses the pin captured before the bar advanced, so it goes to the pin the
            // user saw, not the one now displayed.
            RunUiAsync(() => JumpToMessageAsync(current), nameof(BtnPinnedJumpArea_MouseLeftButtonUp));
        }

        private async void BtnUnpinMessage_Click(object sender, RoutedEventArgs e)
        {
            if (_isPinActionBusy)
            {
                return;
            }

            // The same thread id serves both the pin lookup and the unpin call.
            var threadId = _session.SelectedDialog?.ThreadId;
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return;
            }

            var pinned = _session.GetPinnedMessagesForThread(threadId);
            var current = ResolveDisplayedPin(pinned, out _);
            // With no pins left, the active bar id is the fallback, and an id of 0 or less means
            // there is nothing to unpin.
            var id = current is not null
                ? ResolvePinEffectiveId(current)
                : _activePinnedBarMessageId;
            if (id <= 0)
            {
                return;
            }

            _isPinActionBusy = true;
            try
            {
                // The bar is refreshed whether or not the unpin succeeded, and only success shows
                // a toast.
                var ok = await _session.UnpinMessageByIdAsync(threadId, id);
                RefreshPinnedMessageBarUi();
                if (ok)
                {
                    ShowChatToast("Message unpinned", false);
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.ContextMenuAndPins", nameof(BtnUnpinMessage_Click), ex);
                ShowChatToast(ex.Message, true);
            }
            finally
            {
                _isPinActionBusy = false;
            }
        }

        private void BtnOpenPinnedList_Click(object sender, RoutedEventArgs e)
        {
            OpenPinnedMessagesModal();
        }

        internal void OpenPinnedMessagesModal()
        {
            // Nothing opens when there is no dialog or no pins.
            var pins = _session.SelectedDialog is null
                ? Array.Empty<DiscussMessageItem>()
                : _session.GetPinnedMessagesForSelectedThread();
            if (pins.Count == 0)
            {
                return;
            }

            var overlay = EnsureConfirmationModalsOverlay();
            // The list fetched above is passed in so the rows match the count just checked.
            // RefreshPinnedMessagesOverlayContent returns early while
            // _confirmationModalsOverlayControl is null, so the overlay is ensured first.
            RefreshPinnedMessagesOverlayContent(pins);
            overlay.PinnedMessagesOverlay.Visibility = Visibility.Visible;
            // The overlay is made visible before the open animation starts, and the shared host
            // visibility is synced afterwards.
            DiscussMotionHelper.AnimateModalOpen(overlay.PinnedMessagesCard, overlay.PinnedMessagesOverlay, 8);
            SyncConfirmationModalsHostVisibility();
        }

        private void RefreshPinnedMessagesOverlayContent(IReadOnlyList<DiscussMessageItem>? pinsOverride = null)
        {
            // Does nothing before the modal overlay exists, so callers can refresh it without
            // checking first.
            var overlay = _confirmationModalsOverlayControl;
            if (overlay is null)
            {
                return;
            }

            var pins = pinsOverride ?? (_session.SelectedDialog is null
                ? Array.Empty<DiscussMessageItem>()
                : _session.GetPinnedMessagesForSelectedThread());

            // The badge shows the count over a fixed 3, for example "2 / 3". The unpin-all button
            // shows only for two or more pins.
            overlay.TxtPinnedListCountBadge.Text = $"{pins.Count} / {3}";
            overlay.BtnUnpinAllPinnedModal.Visibility = pins.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            var rows = new List<PinnedMessageOverlayItem>(pins.Count);
            // Walks the list backwards so the newest pin is the first row. Null or deleted pins
            // are skipped but keep their slot in the numbering.
            for (var i = pins.Count - 1; i >= 0; i--)
            {
                var pin = pins[i];
                if (pin is null || pin.IsDeleted)
                {
                    continue;
                }

                // Standalone image → its thumb; album pins embed media under GroupMediaItems.
                var mediaSample = pin.IsVisualMedia
                    ? pin
                    : (pin.IsImageAlbumGroup
                        ? pin.GroupMediaItems.FirstOrDefault(m => m is not null && !m.IsDeleted && m.IsVisualMedia)
                        : null);

                // Example: pins A, B, C in ascending order produce rows C (#3), B (#2), A (#1). A
                // row without its own thread id takes the selected dialog's, or empty when there
                // is none. CreatedAt is read as Unix milliseconds in local time, and the timestamp
                // is blank when it is 0 or less.
                rows.Add(new PinnedMessageOverlayItem
                {
                    Message = pin,
                    MessageId = ResolvePinEffectiveId(pin),
                    ThreadId = string.IsNullOrWhiteSpace(pin.ThreadId)
                        ? _session.SelectedDialog?.ThreadId ?? string.Empty
                        : pin.ThreadId,
                    // Numbered by pin sequence (#1 is the oldest pin).
                    PinNumberLabel = $"#{i + 1}",
                    Sender = pin.IsOwnMessage
                        ? "You"
                        : string.IsNullOrWhiteSpace(pin.Sender)
                            ? "Member"
                            : pin.Sender.Trim(),
                    Preview = DiscussMessageItem.BuildReplyPreviewSnippet(pin),
                    TimestampText = pin.CreatedAt <= 0
                        ? string.Empty
                        : DateTimeOffset.FromUnixTimeMilliseconds(pin.CreatedAt)
                            .ToLocalTime()
                            .ToString("dd MMM, HH:mm"),
                    ThumbnailSource = mediaSample?.ThumbnailSource,
                    IsVideoMedia = mediaSample?.IsVideoMedia ?? false
                });
            }

            // A new list is assigned on each call, replacing the earlier rows.
            overlay.LstPinnedMessagesModal.ItemsSource = rows;
        }

        private void ClosePinnedMessagesModal()
        {
            var overlay = _confirmationModalsOverlayControl;
            // Motion state is reset only while the modal is showing, but host visibility is synced
            // on every call.
            if (overlay is not null && overlay.PinnedMessagesOverlay.Visibility != Visibility.Collapsed)
            {
                DiscussMotionHelper.ResetMotionState(overlay.PinnedMessagesCard, overlay.PinnedMessagesOverlay);
                overlay.PinnedMessagesOverlay.Visibility = Visibility.Collapsed;
            }

            SyncConfirmationModalsHostVisibility();
        }

        internal void PinnedMessagesBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press on the backdrop closes the modal.
            if (e.ChangedButton == MouseButton.Left)
            {
                ClosePinnedMessagesModal();
                e.Handled = true;
            }
        }

        internal void PinnedMessagesCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so a press inside the card stops bubbling here and does not reach a
            // backdrop handler that closes the modal.
            e.Handled = true;
        }

        internal void BtnClosePinnedListModal_Click(object sender, RoutedEventArgs e)
        {
            ClosePinnedMessagesModal();
        }

        internal void PinnedOverlayRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: PinnedMessageOverlayItem row })
            {
                return;
            }

            // The modal closes before the jump, and the chosen pin then becomes the bar's active
            // pin.
            e.Handled = true;
            ClosePinnedMessagesModal();

            // Show the chosen pinned message in the pin bar.
            _activePinnedBarMessageId = row.MessageId;
            RefreshPinnedMessageBarUi();

            RunUiAsync(async () =>
            {
                // A saved message is reached by its id within the row's thread. An unsaved one is
                // jumped to through the item itself.
                if (row.Message.Id > 0)
                {
                    await JumpToMessageByIdAsync(row.Message.Id, row.ThreadId);
                }
                else
                {
                    await JumpToMessageAsync(row.Message);
                }
            }, nameof(PinnedOverlayRow_MouseLeftButtonUp));
        }

        internal async void BtnUnpinPinnedOverlayRow_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled before any check, so the unpin button's click is not processed
            // further up the tree, such as by the row's jump handler.
            e.Handled = true;
            if (_isPinActionBusy)
            {
                return;
            }

            if (sender is not FrameworkElement { Tag: PinnedMessageOverlayItem row })
            {
                return;
            }

            // Uses the same thread fallback as the row itself.
            var threadId = string.IsNullOrWhiteSpace(row.ThreadId)
                ? _session.SelectedDialog?.ThreadId ?? string.Empty
                : row.ThreadId;
            // MessageId is the effective id, so an unsaved pin keyed by CreatedAt can still be
            // unpinned here.
            if (string.IsNullOrWhiteSpace(threadId) || row.MessageId <= 0)
            {
                return;
            }

            _isPinActionBusy = true;
            try
            {
                // The bar is refreshed either way, and only success shows a toast.
                var ok = await _session.UnpinMessageByIdAsync(threadId, row.MessageId);
                RefreshPinnedMessageBarUi();
                if (ok)
                {
                    ShowChatToast("Message unpinned", false);
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.ContextMenuAndPins", nameof(BtnUnpinPinnedOverlayRow_Click), ex);
                ShowChatToast(ex.Message, true);
            }
            finally
            {
                _isPinActionBusy = false;
            }
        }

        internal async void BtnUnpinAllPinnedModal_Click(object sender, RoutedEventArgs e)
        {
            if (_isPinActionBusy)
            {
                return;
            }

            var threadId = _session.SelectedDialog?.ThreadId;
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return;
            }

            _isPinActionBusy = true;
            try
            {
                // The modal closes and the bar refreshes whatever the outcome, and only success
                // shows a toast.
                var ok = await _session.UnpinAllMessagesAsync(threadId);
                ClosePinnedMessagesModal();
                RefreshPinnedMessageBarUi();
                if (ok)
                {
                    ShowChatToast("All messages unpinned", false);
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MainWindow.ContextMenuAndPins", nameof(BtnUnpinAllPinnedModal_Click), ex);
                ShowChatToast(ex.Message, true);
            }
            finally
            {
                _isPinActionBusy = false;
            }
        }
    }
