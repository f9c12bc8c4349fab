/*
 * Handles the main window's context-menu and keyboard actions on message bubbles: delete or
 * cancel, copy as text, image or file, voice transcription, and forwarding. Copy and delete
 * handlers first resolve the target message from the menu item. When that message is part of the
 * session's multi-selection, the handler acts on the selection; otherwise it falls back through
 * explicit Tag payloads, media, then plain text. Slower work is passed to RunUiAsync together with
 * the caller's name. Right-click on message text records the link under the pointer and any
 * current selection in window fields, and opens the bubble menu itself. Forwarding opens an
 * overlay whose completion either stages a draft in the composer, shown by RefreshForwardBannerUi,
 * or shows a toast, and _clearSelectionOnForwardSuccess carries the caller's choice from opening
 * to completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Chooses one of three outcomes, in this order. A pending scheduled message is cancelled
        /// with no modal. A clicked message inside an active multi-selection opens the bulk modal
        /// for only the deletable selected messages. Otherwise the single message opens its own
        /// modal if the session allows deleting it.
        /// </summary>
        private void MsgCtxDelete_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg == null)
            {
                return;
            }

            // Checked first so a scheduled message never reaches either delete modal; the cancel
            // runs async and the toast appears only when the session reports success.
            if (msg.IsScheduledPending)
            {
                RunUiAsync(async () =>
                {
                    var ok = await _session.CancelScheduledMessageAsync(msg);
                    if (ok)
                    {
                        ShowChatToast("Scheduled message cancelled");
                    }
                }, nameof(MsgCtxDelete_Click));
                return;
            }

            // _contextMenuTargetIsGroupItem lets a right-click on a grouped item count as selected
            // through its group. Example: three messages selected, one not deletable, so the bulk
            // modal gets two; if none is deletable, control falls through to the single-message
            // checks.
            if (_session.IsMessageSelectionMode && _session.IsMessageOrGroupSelected(msg, _contextMenuTargetIsGroupItem))
            {
                var deletableSelected = _session.GetSelectedMessages()
                    .Where(m => _session.CanDeleteMessage(m))
                    .ToList();
                if (deletableSelected.Count > 0)
                {
                    OpenDeleteMessagesModal(deletableSelected);
                    return;
                }
            }

            // Also reached by a selection with nothing deletable, so an undeletable clicked
            // message opens nothing.
            if (!_session.CanDeleteMessage(msg))
            {
                return;
            }

            OpenDeleteMessageModal(msg);
        }

        // Email copy handler — consumes the string Tag set on the menu item.
        // The Tag value is the raw bare address; extraction is re-run before copying.
        private void MsgCtxCopyEmail_Click(object sender, RoutedEventArgs e)
        {
            // All three parts must hold: a MenuItem sender, a string Tag and a successful
            // extraction. Any miss returns silently and leaves the clipboard untouched.
            if (sender is MenuItem selfMi &&
                selfMi.Tag is string emailAddress &&
                TelegramMessageFormatter.TryExtractEmailAddressFromMailto(
                    "mailto:" + emailAddress, out var bareAddress))
            {
                try
                {
                    // The toast only follows a true result, so a failure reported by return value
                    // stays as silent as a thrown one.
                    if (DiscussClipboardHelper.SetPlainText(bareAddress))
                    {
                        ShowChatToast($"Copied email: {bareAddress}");
                    }
                }
                catch
                {
                    // non-fatal
                }
            }
        }

        /// <summary>
        /// Resolves what to copy in this order: a multi-selection copied as separate messages, then
        /// selected text carried in the menu item's Tag, then the message's own text or caption. A
        /// one-item selection replaces msg with that selected item, which can differ from the
        /// clicked one when a group item was right-clicked.
        /// </summary>
        private void MsgCtxCopyText_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg != null && _session.IsMessageSelectionMode && _session.IsMessageOrGroupSelected(msg, _contextMenuTargetIsGroupItem))
            {
                var selected = _session.GetSelectedMessages();
                // Two or more selected: hand off to the async bulk copy and skip both the Tag and
                // single-message paths.
                if (selected.Count > 1)
                {
                    RunUiAsync(() => CopySelectedMessagesAsync(selected, clearSelectionAfterCopy: true), nameof(MsgCtxCopyText_Click));
                    return;
                }

                if (selected.Count == 1)
                {
                    msg = selected[0];
                }
            }

            // Preferred path: the menu item carries the selected text in its Tag.
            if (sender is MenuItem miExplicit)
            {
                // A SelectedCopyPayload carries markdown and plain forms, so the clipboard gets
                // both formats; an empty PlainText skips this branch even when markdown is
                // present.
                if (miExplicit.Tag is SelectedCopyPayload payload &&
                    !string.IsNullOrEmpty(payload.PlainText))
                {
                    try
                    {
                        var dataObj = new DataObject();
                        DiscussClipboardHelper.PopulateDataObject(dataObj, payload.MarkdownText, payload.PlainText);
                        // Passing true keeps the data on the clipboard after the application
                        // exits.
                        Clipboard.SetDataObject(dataObj, true);
                        ShowChatToast("Selected text copied to clipboard");
                    }
                    catch
                    {
                        // non-fatal
                    }
                    return;
                }

                // A plain string Tag carries only one form of the text, so it goes through the
                // formatted-text helper.
                if (miExplicit.Tag is string explicitText &&
                    !string.IsNullOrEmpty(explicitText))
                {
                    try
                    {
                        DiscussClipboardHelper.SetFormattedText(explicitText);
                        ShowChatToast("Selected text copied to clipboard");
                    }
                    catch
                    {
                        // non-fatal
                    }
                    return;
                }
            }

            // msg is null when the menu item resolves to no message; deleted messages have nothing
            // to copy.
            if (msg == null || msg.IsDeleted)
            {
                return;
            }

            string textToCopy = ResolveCopyableText(msg, null);
            if (string.IsNullOrEmpty(textToCopy))
            {
                return;
            }

            try
            {
                DiscussClipboardHelper.SetFormattedText(textToCopy);
                // Only a selection of exactly one is cleared after the copy; larger selections
                // containing msg have already returned above.
                if (_session.IsMessageSelectionMode && _session.SelectedMessageCount == 1)
                {
                    _session.ClearMessageSelection();
                }
                // The toast says caption or text to match what was copied from a media message.
                ShowChatToast(msg.HasVisibleCaptionOnMedia ? "Caption copied to clipboard" : "Text copied to clipboard");
            }
            catch
            {
                // non-fatal
            }
        }

        /// <summary>
        /// Uses the same selection handling as the text-copy handler, but the single-message path
        /// can also copy media. It runs async because the full image may need loading; a null msg
        /// is passed on and ignored there.
        /// </summary>
        private void MsgCtxCopy_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);

            // If in selection mode with multiple messages, copy all selected text together
            if (msg != null && _session.IsMessageSelectionMode && _session.IsMessageOrGroupSelected(msg, _contextMenuTargetIsGroupItem))
            {
                var selected = _session.GetSelectedMessages();
                if (selected.Count > 1)
                {
                    RunUiAsync(() => CopySelectedMessagesAsync(selected, clearSelectionAfterCopy: true), nameof(MsgCtxCopy_Click));
                    return;
                }
                else if (selected.Count == 1)
                {
                    msg = selected[0];
                }
            }

            RunUiAsync(() => CopySingleMediaOrTextMessageAsync(msg), nameof(MsgCtxCopy_Click));
        }

        /// <summary>
        /// Sets the transcribe item's visibility, enabled state and header from the message's voice
        /// state. Header priority: in progress, then a visible transcript (offer hide), then an
        /// existing hidden transcript (offer show), then a new transcription. The item is disabled
        /// only while transcribing, so it cannot be clicked again until that finishes.
        /// </summary>
        private static void ConfigureTranscribeContextMenuItem(DiscussMessageItem msg, MenuItem miTranscribe)
        {
            if (miTranscribe == null)
            {
                return;
            }

            // Non-voice messages get the item hidden and disabled, with the header left unchanged.
            if (!msg.ShowVoiceTranscribeButton)
            {
                miTranscribe.Visibility = Visibility.Collapsed;
                miTranscribe.IsEnabled = false;
                return;
            }

            miTranscribe.Visibility = Visibility.Visible;
            miTranscribe.IsEnabled = !msg.IsTranscribing;
            if (msg.IsTranscribing)
            {
                miTranscribe.Header = "Transcribing...";
            }
            else if (msg.HasVisibleVoiceTranscription)
            {
                miTranscribe.Header = "Hide transcript";
            }
            else if (msg.HasTranscription)
            {
                miTranscribe.Header = "Show transcript";
            }
            else
            {
                miTranscribe.Header = "Transcribe voice (AI)";
            }
        }

        /// <summary>
        /// ShowVoiceTranscribeButton is checked again at click time because the message may have
        /// changed since the menu was configured. The same session call runs whatever header the
        /// menu showed.
        /// </summary>
        private void MsgCtxTranscribeVoice_Click(object sender, RoutedEventArgs e)
        {
            var msg = ResolveMessageFromContextMenuItem(sender);
            if (msg == null || !msg.ShowVoiceTranscribeButton)
            {
                return;
            }

            RunUiAsync(() => _session.TranscribeVoiceMessageAsync(msg), nameof(MsgCtxTranscribeVoice_Click));
        }

        /// <summary>
        /// Tries the richest clipboard form first and falls back: an image as a bitmap, then any
        /// media as a file drop of its local file, then the text or caption. Each step swallows its
        /// own errors and moves on, so an image whose bitmap and file copies both fail can still be
        /// copied as its caption.
        /// </summary>
        private async Task CopySingleMediaOrTextMessageAsync(DiscussMessageItem msg)
        {
            if (msg == null || msg.IsDeleted)
            {
                return;
            }

            if (msg.IsImageMedia)
            {
                try
                {
                    // The full image is preferred; if loading returns null the thumbnail is copied
                    // instead, so the copy can be lower resolution.
                    var full = await _session.Media
                        .GetOrLoadFullImageAsync(msg.MediaUrl, msg.LocalFilePath, msg.FileName, _session.Api, CancellationToken.None);
                    var source = full ?? msg.ThumbnailSource;
                    if (source != null)
                    {
                        Clipboard.SetImage(source);
                        ShowChatToast("Image copied to clipboard");
                        return;
                    }
                }
                catch
                {
                    // fall through to text only
                }
            }

            // Images reach this point only when the bitmap copy threw or had no source, and are
            // then offered as a file.
            if (msg.IsVideoMedia || msg.IsFileMedia || msg.IsAudioMedia || msg.IsImageMedia)
            {
                var resolvedPath = await ResolveFriendlyAttachmentPathForExternalUseAsync(msg);
                if (!string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath))
                {
                    try
                    {
                        // A file drop list lets apps that accept files paste the file itself; the
                        // path is checked to exist on disk first.
                        var drop = new StringCollection { resolvedPath };
                        Clipboard.SetFileDropList(drop);
                        // An image falls through to the last label, "Media copied to clipboard".
                        ShowChatToast(
                            msg.IsVideoMedia
                                ? "Video copied to clipboard"
                                : (msg.IsFileMedia
                                    ? "File copied to clipboard"
                                    : (msg.IsAudioMedia ? "Voice copied to clipboard" : "Media copied to clipboard")));
                        return;
                    }
                    catch
                    {
                        // fall through to text copy
                    }
                }
            }

            // EffectiveContent is used directly here, unlike ResolveCopyableText, which also
            // requires HasCopyableTextOrCaption.
            if (!string.IsNullOrWhiteSpace(msg.EffectiveContent))
            {
                try
                {
                    DiscussClipboardHelper.SetFormattedText(msg.EffectiveContent);
                    ShowChatToast("Text copied to clipboard");
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("MainWindow", nameof(CopySingleMediaOrTextMessageAsync), ex);
                    ShowChatToast("Could not copy to clipboard", isError: true);
                }
            }
        }

        /// <summary>Builds the list of visual media messages and the index of the target within it.</summary>
        private (List<DiscussMessageItem> list, int index) BuildVisualMediaGallery(
            DiscussMessageItem targetMsg,
            IReadOnlyList<DiscussMessageItem> sourceMessages = null)
        {
            // Defaults to the active chat's messages and keeps the source order.
            var sourceList = sourceMessages ?? _session.ActiveMessages;
            var list = new List<DiscussMessageItem>();
            foreach (var m in sourceList)
            {
                if (m != null && m.IsVisualMedia)
                    list.Add(m);
            }

            // If nothing qualifies, a one-item gallery holding the target is built, so a non-null
            // target always yields a non-empty list.
            if (list.Count == 0 && targetMsg != null)
            {
                list.Add(targetMsg);
            }

            var index = -1;
            if (targetMsg != null)
            {
                // A reference match comes first. The Id match covers a target that is a different
                // instance of the same message, for example a target with Id 42 matching the list
                // item at index 3. Ids of zero or below are never compared.
                index = list.IndexOf(targetMsg);
                if (index < 0 && targetMsg.Id > 0)
                {
                    index = list.FindIndex(m => m.Id == targetMsg.Id);
                }
            }

            // A null target or no match defaults to the first item; with an empty source and a
            // null target the list is empty but the index is still 0, so callers must check Count.
            if (index < 0)
            {
                index = 0;
            }

            return (list, index);
        }

        // Helper to check if a click originated inside a Button (walks the visual/logical parents)
        private static bool IsClickInsideButton(object originalSource)
        {
            var depObj = originalSource as DependencyObject;
            while (depObj != null)
            {
                if (depObj is System.Windows.Controls.Button)
                    return true;
                // Any Button at any depth up the tree gives true; a null or non-DependencyObject
                // source gives false.
                depObj = GetVisualOrLogicalParent(depObj);
            }
            return false;
        }

        /// <summary>
        /// Sets the same two fields as the right-click handler, and turns a null URL into empty the
        /// same way.
        /// </summary>
        internal void SetRightClickedLinkForTests(DiscussMessageItem msg, string linkUrl)
        {
            _lastRightClickedLinkMessage = msg;
            _lastRightClickedLinkUrl = linkUrl ?? string.Empty;
        }

        /// <summary>
        /// Selected text wins over the whole message. A message with no copyable text or caption
        /// yields empty, which the callers shown here treat as nothing to copy.
        /// </summary>
        private static string ResolveCopyableText(DiscussMessageItem msg, string selectedText)
        {
            if (!string.IsNullOrEmpty(selectedText))
            {
                return selectedText;
            }

            if (msg != null && msg.HasCopyableTextOrCaption)
            {
                return msg.EffectiveContent;
            }

            return string.Empty;
        }

        /// <summary>
        /// Search order: the sender itself, the menu's placement target, then a descendant of the
        /// placement target named TxtMessageBody. That descendant is found first by name lookup,
        /// then by scanning for the two known text control types. Returns null when none matches.
        /// </summary>
        private static ISelectableMessageText FindMessageSelectableText(object sender, ContextMenu menu)
        {
            if (sender is ISelectableMessageText s)
                return s;
            var placementTarget = menu?.PlacementTarget;
            if (placementTarget is ISelectableMessageText pt)
                return pt;
            if (placementTarget is DependencyObject dep)
            {
                var named = FindVisualChildByName<FrameworkElement>(dep, "TxtMessageBody");
                if (named is ISelectableMessageText found)
                    return found;
                // The property pattern rejects a found control unless its Name is TxtMessageBody.
                if (FindVisualChild<TelegramMessageTextView>(dep) is { Name: "TxtMessageBody" } tv)
                    return tv;
                if (FindVisualChild<ColorEmojiSelectableText>(dep) is { Name: "TxtMessageBody" } hc)
                    return hc;
            }
            return null;
        }

        /// <summary>
        /// Runs before default right-click handling. It always records the right-clicked link, or
        /// empty when there is none or no message. When text is selected outside selection mode, it
        /// saves the selection, opens the bubble menu itself and marks the event handled.
        /// </summary>
        internal void MessageSelectableText_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ISelectableMessageText selectText)
                return;

            if (sender is not FrameworkElement el)
                return;

            // Tag is checked before DataContext, so a message set in Tag wins over the bound one.
            var msg = el.Tag as DiscussMessageItem ?? el.DataContext as DiscussMessageItem;

            // Hit-test the clicked point against the rendered hyperlinks.
            // A non-null result is the link's URL.
            string? linkUrl = msg != null ? selectText.HitTestLinkUrlAt(e.GetPosition(el)) : null;

            _lastRightClickedLinkMessage = msg;
            _lastRightClickedLinkUrl = linkUrl ?? string.Empty;

            // Capture selected text on right mouse button down as a fallback.
            // Preserve emoji strikethrough formatting rather than just raw text.
            // But skip this when in selection mode — we want to copy the message, not the text.
            if (msg != null && selectText.HasSelection && !_session.IsMessageSelectionMode)
            {
                _lastSelectedTextMessage = msg;
                _lastSelectedMessageText = selectText.SelectedTextWithEmojis;
                _lastSelectedMessageMarkdown = selectText.SelectedMarkdownWithEmojis;

                // Focus the element first, then open its ContextMenu directly.
                if (!el.IsFocused)
                    el.Focus();
                // Marked handled so the event does not go on to default right-click handling; the
                // menu is opened by hand just below.
                e.Handled = true;
                if (el.ContextMenu != null)
                {
                    // Set before preparing so that anything that finds the element through
                    // menu.PlacementTarget, such as FindMessageSelectableText, gets this element.
                    el.ContextMenu.PlacementTarget = el;
                    PrepareMessageBubbleContextMenu(el, el.ContextMenu);
                    el.ContextMenu.IsOpen = true;
                }
            }
            else
            {
                // No selection - clear previous capture
                _lastSelectedTextMessage = null;
                _lastSelectedMessageText = string.Empty;
                _lastSelectedMessageMarkdown = string.Empty;
            }
        }

        internal void MessageSelectableText_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Forward wheel events from the message text widget to the chat ListBox so the user can scroll.
            if (!e.Handled)
            {
                e.Handled = true;
                // The bubbling MouseWheelEvent is used rather than the preview event, so raising
                // it on the parent carries it upward to the scrolling container. Device, timestamp
                // and delta are copied from the original.
                var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };

                // Raise on the sender's visual parent so the event propagates up to the ListBox or another parent ScrollViewer.
                if (sender is UIElement uiSender && VisualTreeHelper.GetParent(uiSender) is UIElement parent)
                {
                    parent.RaiseEvent(forwarded);
                }
                else
                {
                    // Used when the sender is not a UIElement or has no visual parent: the event
                    // is raised directly on the message list.
                    LstMessages.RaiseEvent(forwarded);
                }
            }
        }

        /// <summary>
        /// With a selection, copies its markdown and plain forms; with none, copies the whole
        /// message text. e.Handled is set only after a successful copy, so a failed copy lets the
        /// key continue to default handling.
        /// </summary>
        internal void MessageSelectableText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handle Ctrl+C on message text to copy selected text with format
            if (sender is not ISelectableMessageText selectText)
                return;

            if (sender is not FrameworkElement element)
                return;

            // Keyboard.Modifiers must equal Control exactly, so Ctrl+Shift+C is not handled here.
            if (e.Key != Key.C || Keyboard.Modifiers != ModifierKeys.Control)
                return;

            var msg = element.Tag as DiscussMessageItem ?? element.DataContext as DiscussMessageItem;

            if (selectText.HasSelection)
            {
                var selectedText = selectText.SelectedTextWithEmojis;
                var selectedMarkdown = selectText.SelectedMarkdownWithEmojis;
                if (!string.IsNullOrEmpty(selectedText))
                {
                    try
                    {
                        var dataObj = new DataObject();
                        DiscussClipboardHelper.PopulateDataObject(dataObj, selectedMarkdown, selectedText);
                        Clipboard.SetDataObject(dataObj, true);
                        ShowChatToast("Selected text copied!");
                        e.Handled = true;
                    }
                    catch
                    {
                        // Non-fatal
                    }
                }
                // A selection never falls back to the whole message, even if the selected text
                // came back empty.
                return;
            }

            // No text selection - copy the message text instead
            var textToCopy = ResolveCopyableText(msg, null);
            if (string.IsNullOrEmpty(textToCopy))
            {
                return;
            }

            try
            {
                DiscussClipboardHelper.SetFormattedText(textToCopy);
                ShowChatToast("Text copied!");
                e.Handled = true;
            }
            catch
            {
                // Non-fatal
            }
        }

        /// <summary>
        /// Empty or whitespace messages from the text view are dropped so no blank toast appears.
        /// </summary>
        internal void TxtMessageBody_StatusToastRequested(object? sender, string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                ShowChatToast(message);
            }
        }

        /// <summary>
        /// Applies the same filter as the bulk path before wrapping one message; a single forward
        /// never clears the selection on success.
        /// </summary>
        private void OpenForwardWindowForMessage(DiscussMessageItem msg)
        {
            if (msg == null || msg.IsDeleted || msg.IsCallMessage || msg.Id <= 0)
            {
                return;
            }

            OpenForwardWindowForMessages(new[] { msg }, false);
        }

        private void OpenForwardWindowForMessages(IReadOnlyList<DiscussMessageItem> messages, bool clearSelectionOnSuccess)
        {
            RunUiAsync(() => OpenForwardWindowForMessagesAsync(messages, clearSelectionOnSuccess), nameof(OpenForwardWindowForMessagesAsync));
        }

        /// <summary>
        /// Drops null, deleted, call and unsent (Id zero or below) messages. It then removes
        /// duplicate Ids, keeping the first, and sorts by creation time with Id as the tie-breaker.
        /// Example: Ids 7, 5, 7 where 5 is older give [5, 7].
        /// </summary>
        private Task OpenForwardWindowForMessagesAsync(IReadOnlyList<DiscussMessageItem> messages, bool clearSelectionOnSuccess)
        {
            var sourceMessages = (messages ?? Array.Empty<DiscussMessageItem>())
                .Where(m => m != null && !m.IsDeleted && !m.IsCallMessage && m.Id > 0)
                .GroupBy(m => m.Id)
                .Select(g => g.First())
                .OrderBy(m => m.CreatedAt)
                .ThenBy(m => m.Id)
                .ToList();
            if (sourceMessages.Count == 0)
            {
                ShowChatToast("Select at least one sent non-deleted message to forward.", isError: true);
                // Every path returns a completed task, because the overlay is opened
                // synchronously; the Task return lets this method be passed to RunUiAsync.
                return Task.CompletedTask;
            }

            // Stored on the window because the choice must last until
            // HandleForwardOverlayCompleted, which reads and resets it.
            _clearSelectionOnForwardSuccess = clearSelectionOnSuccess;
            EnsureForwardMessageOverlay().Open(
                _session,
                sourceMessages,
                isChangeRecipientMode: false,
                currentTargetThreadId: null,
                initialDropAuthor: false,
                initialDropCaptions: false,
                initialComment: null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads and resets the flag first, so the next opening starts from false whichever branch
        /// runs. Staging into the composer takes priority over the toast when the overlay asks for
        /// it and a primary target exists.
        /// </summary>
        private void HandleForwardOverlayCompleted(ForwardOverlayCompletedEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            var clearSelectionOnSuccess = _clearSelectionOnForwardSuccess;
            _clearSelectionOnForwardSuccess = false;

            if (clearSelectionOnSuccess)
            {
                _session.ClearMessageSelection();
            }

            if (args.ShouldStageInComposer && args.PrimaryTarget != null)
            {
                // A blank previous thread id is passed as null, so the session receives a single
                // form for no previous target.
                RunUiAsync(
                    () => StageForwardDraftTargetAsync(
                        args.SourceMessages,
                        args.PrimaryTarget,
                        args.DropAuthor,
                        args.DropCaptions,
                        args.ForwardComment,
                        string.IsNullOrWhiteSpace(args.PreviousTargetThreadId) ? null : args.PreviousTargetThreadId),
                    nameof(StageForwardDraftTargetAsync));
                return;
            }

            // A count of zero or one gives the single wording; 3 gives "Forwarded to 3 chats".
            ShowChatToast(args.ForwardedCount <= 1
                ? "Message forwarded"
                : $"Forwarded to {args.ForwardedCount} chats");
        }

        /// <summary>
        /// Brings the window forward, then asks the session to stage the draft and open the target
        /// chat. Only on success does it clear reply state, put the comment in the composer and
        /// show the banner. Any exception becomes an error toast.
        /// </summary>
        private async Task StageForwardDraftTargetAsync(
            IReadOnlyList<DiscussMessageItem> sourceMessages,
            ForwardTargetOption target,
            bool dropAuthor,
            bool dropCaptions,
            string comment,
            string previousTargetThreadId)
        {
            try
            {
                // An open media overlay is released and closed first; its errors are ignored and
                // the field is cleared either way.
                if (_activeMediaOverlay != null)
                {
                    try { _activeMediaOverlay.ReleaseAndClose(); } catch { }
                    _activeMediaOverlay = null;
                }

                // The window is shown, restored from minimized and activated so the destination
                // chat is in view.
                if (!IsVisible)
                {
                    Show();
                }

                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }

                Activate();

                if (PopupForwardOptions != null)
                {
                    PopupForwardOptions.IsOpen = false;
                }

                var opened = await _session.StageForwardDraftAndOpenTargetAsync(
                    sourceMessages,
                    target,
                    dropAuthor,
                    dropCaptions,
                    comment,
                    previousTargetThreadId);
                if (!opened)
                {
                    ShowChatToast("Unable to open the selected destination chat.", isError: true);
                    return;
                }

                // Reply state is cleared only after the chat opened, so a failed open keeps any
                // reply in progress.
                ClearReplyState(true);

                var normalizedComment = comment ?? string.Empty;
                // The flag marks the text change as programmatic for anything that reads
                // _suppressComposerDraftTyping; finally resets it even if setting Text throws.
                _suppressComposerDraftTyping = true;
                try
                {
                    TxtComposer.Text = normalizedComment;
                    TxtComposer.CaretIndex = normalizedComment.Length;
                }
                finally
                {
                    _suppressComposerDraftTyping = false;
                }

                RefreshForwardBannerUi();
                TxtComposer.Focus();

                // The "Moved" toast appears only when a previous target exists and differs from
                // the now-selected dialog, compared trimmed and case-insensitively.
                if (!string.IsNullOrWhiteSpace(previousTargetThreadId) &&
                    !string.Equals(previousTargetThreadId.Trim(), _session.SelectedDialog?.ThreadId, StringComparison.OrdinalIgnoreCase))
                {
                    ShowChatToast($"Moved forward to {target.DisplayTitle}");
                }
            }
            catch (Exception ex)
            {
                ShowChatToast(ex.Message, isError: true);
            }
        }

        /// <summary>
        /// Reopens the forward overlay in edit mode for the active draft, seeded with its target,
        /// options and the composer's current comment. That comment is saved into the draft before
        /// the overlay opens. The clear-selection flag is set false, so completing the edit never
        /// clears the message selection.
        /// </summary>
        private Task OpenChangeForwardRecipientModalAsync()
        {
            var draft = _session.ActiveForwardDraft;
            // No draft, or one with no messages, leaves nothing to edit.
            if (draft == null || draft.Messages.Count == 0)
            {
                return Task.CompletedTask;
            }

            if (PopupForwardOptions != null)
            {
                PopupForwardOptions.IsOpen = false;
            }

            var currentComment = TxtComposer.Text ?? draft.PendingComment ?? string.Empty;
            _session.UpdateForwardDraftOptions(draft.TargetThreadId, null, null, currentComment);
            _clearSelectionOnForwardSuccess = false;
            EnsureForwardMessageOverlay().Open(
                _session,
                draft.Messages.ToList(),
                isChangeRecipientMode: true,
                currentTargetThreadId: draft.TargetThreadId,
                initialDropAuthor: draft.DropAuthor,
                initialDropCaptions: draft.EffectiveDropCaptions,
                initialComment: currentComment);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Drops the forward draft for the current thread and restores that thread's normal
        /// composer text. The local draft cache is tried first, and the session's stored draft is
        /// used when the cache entry is missing or blank. With no thread id the composer is
        /// emptied.
        /// </summary>
        private void CancelActiveForwardDraftOnUi()
        {
            if (PopupForwardOptions != null)
            {
                PopupForwardOptions.IsOpen = false;
            }

            // _activeDraftThreadId is used when no dialog is selected.
            var activeThreadId = _session.SelectedDialog?.ThreadId ?? _activeDraftThreadId;
            _session.ClearForwardDraft(activeThreadId);

            var normalText = string.Empty;
            if (!string.IsNullOrWhiteSpace(activeThreadId))
            {
                if (!_composerDrafts.TryGetValue(activeThreadId, out normalText) || string.IsNullOrWhiteSpace(normalText))
                {
                    normalText = _session.GetThreadDraft(activeThreadId);
                }
            }

            _suppressComposerDraftTyping = true;
            try
            {
                TxtComposer.Text = normalText ?? string.Empty;
                TxtComposer.CaretIndex = (normalText ?? string.Empty).Length;
            }
            finally
            {
                _suppressComposerDraftTyping = false;
            }

            RefreshForwardBannerUi();
            TxtComposer.Focus();
        }

        /// <summary>
        /// Syncs the banner, thumbnail, composer placeholder and primary action with the active
        /// forward draft; staging and cancelling both call it after changing the draft. Returns
        /// early while the banner element or session is null.
        /// </summary>
        private void RefreshForwardBannerUi()
        {
            if (PnlForwardBanner == null || _session == null)
            {
                return;
            }

            var draft = _session.ActiveForwardDraft;
            // Without a draft the banner is hidden, the thumbnail cleared, an open options popup
            // closed and the normal placeholder restored.
            if (draft == null || draft.Messages.Count == 0)
            {
                PnlForwardBanner.Visibility = Visibility.Collapsed;
                ApplyForwardBannerMediaPreview(null);
                if (PopupForwardOptions != null && PopupForwardOptions.IsOpen)
                {
                    PopupForwardOptions.IsOpen = false;
                }
                if (TxtComposerPlaceholder != null)
                {
                    TxtComposerPlaceholder.Text = "Write a message, @mention, or paste image...";
                }
                UpdateComposerPrimaryActionUi();
                return;
            }

            TxtForwardBannerTitle.Text = draft.HeaderTitleText;
            TxtForwardBannerSubtitle.Text = draft.OptionsSubtitleText;
            ApplyForwardBannerMediaPreview(draft);
            PnlForwardBanner.Visibility = Visibility.Visible;
            if (TxtComposerPlaceholder != null)
            {
                TxtComposerPlaceholder.Text = "Add an optional comment...";
            }
            UpdateComposerPrimaryActionUi();
            UpdateForwardOptionsPopupVisuals(draft);
        }

        /// <summary>
        /// Shows a thumbnail of the first non-deleted draft message that has any visual source. A
        /// cached preview is shown at once, with the video badge for videos. Otherwise the panels
        /// are cleared and, if a media URL or file name is known, a load is started.
        /// </summary>
        private void ApplyForwardBannerMediaPreview(DiscussForwardDraft draft)
        {
            if (PnlForwardPreviewThumb == null || ImgForwardPreviewThumb == null || PnlForwardPreviewVideoBadge == null)
            {
                return;
            }

            if (draft == null || draft.Messages.Count == 0)
            {
                PnlForwardPreviewThumb.Visibility = Visibility.Collapsed;
                PnlForwardPreviewVideoBadge.Visibility = Visibility.Collapsed;
                ImgForwardPreviewThumb.Source = null;
                return;
            }

            DiscussMessageItem? firstVisual = null;
            DiscussVisualPreviewInfo preview = default;
            foreach (var candidate in draft.Messages)
            {
                if (candidate == null || candidate.IsDeleted)
                {
                    continue;
                }

                var candidatePreview = candidate.ResolveVisualPreviewInfo();
                if (!candidatePreview.HasAnySource)
                {
                    continue;
                }

                firstVisual = candidate;
                preview = candidatePreview;
                break;
            }

            if (firstVisual == null || !preview.HasAnySource)
            {
                PnlForwardPreviewThumb.Visibility = Visibility.Collapsed;
                PnlForwardPreviewVideoBadge.Visibility = Visibility.Collapsed;
                ImgForwardPreviewThumb.Source = null;
                return;
            }

            // The out values are used only on a cache miss, to decide whether there is anything to
            // load.
            var cached = TryResolveCachedBannerPreview(preview, out var cacheMediaUrl, out var cacheFileName, out var isVideoPreview);
            if (cached != null)
            {
                ImgForwardPreviewThumb.Source = cached;
                // The badge here follows preview.IsVideo, while the load below receives
                // isVideoPreview from the cache lookup.
                PnlForwardPreviewVideoBadge.Visibility = preview.IsVideo ? Visibility.Visible : Visibility.Collapsed;
                PnlForwardPreviewThumb.Visibility = Visibility.Visible;
                return;
            }

            // Cleared before the load starts, so no thumbnail from an earlier draft stays visible;
            // when neither a URL nor a file name is known, the preview simply stays hidden.
            PnlForwardPreviewThumb.Visibility = Visibility.Collapsed;
            PnlForwardPreviewVideoBadge.Visibility = Visibility.Collapsed;
            ImgForwardPreviewThumb.Source = null;
            if (string.IsNullOrWhiteSpace(cacheMediaUrl) && string.IsNullOrWhiteSpace(cacheFileName))
            {
                return;
            }

            LoadForwardBannerMediaPreviewAsync(draft, firstVisual, preview, cacheMediaUrl, cacheFileName, isVideoPreview);
        }
    }
}
