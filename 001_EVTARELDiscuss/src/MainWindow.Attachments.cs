/*
 * Handles composer features other than typing: attaching files through a file dialog, the RFI/Poll
 * composer overlay for project chats, the shared reply and edit banner, and jumping to a quoted
 * message. The RFI/Poll overlay stores its target dialog and thread when it opens, and submit
 * refuses to send if the selected chat changed meanwhile. Starting an edit saves the current
 * draft, and ClearReplyState puts it back when the edit ends. Reply banner thumbnails come from
 * memory caches first. Otherwise they load asynchronously and are applied only if the same message
 * is still the reply target.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    // --- UI Interactions ---

    private void BtnAttachFile_Click(object sender, RoutedEventArgs e)
    {
        // Attaching needs a selected dialog; chosen files go to the staging modal rather than
        // being sent at once.
        if (_session.SelectedDialog == null)
        {
            return;
        }

        OpenFileDialog dlg = new OpenFileDialog
        {
            Title = "Select Photos, Videos, or Documents to Send",
            Multiselect = true,
            Filter = AttachmentDialogFilter
        };

        if (dlg.ShowDialog(this) == true && dlg.FileNames.Length > 0)
        {
            StageCandidateFilesIntoModal(dlg.FileNames);
        }
    }

    internal static bool CanUseRfiPollComposer(DiscussDialogItem? dialog)
    {
        // Project chats only: direct messages and saved messages are excluded, and the session
        // decides project scope from the DM flag and project file.
        return dialog != null
            && !dialog.EffectiveIsDirectMessage
            && !dialog.EffectiveIsSavedMessages
            && DiscussSession.IsProjectChatScope(dialog.EffectiveIsDirectMessage, dialog.ProjectFile);
    }

    internal static string? ResolveDefaultRfiZone(DiscussDialogItem? dialog)
    {
        // Chats that cannot use the composer get no default zone.
        if (!CanUseRfiPollComposer(dialog) || dialog == null)
        {
            return null;
        }

        // A real WBS wins, e.g. " 3.2 " becomes "WBS 3.2". The placeholders DM and GENERAL in any
        // case, and 0, fall through.
        string wbs = (dialog.Wbs ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(wbs)
            && !String.Equals(wbs, "DM", StringComparison.OrdinalIgnoreCase)
            && !String.Equals(wbs, "0", StringComparison.Ordinal)
            && !String.Equals(wbs, "GENERAL", StringComparison.OrdinalIgnoreCase))
        {
            return "WBS " + wbs;
        }

        // General threads without a real WBS get no zone. Otherwise the trimmed task name is used,
        // unless it is empty or reads General Discussion or General.
        if (dialog.IsGeneralThread)
        {
            return null;
        }

        string taskName = (dialog.TaskName ?? string.Empty).Trim();
        return !String.IsNullOrEmpty(taskName)
               && !String.Equals(taskName, "General Discussion", StringComparison.OrdinalIgnoreCase)
               && !String.Equals(taskName, "General", StringComparison.OrdinalIgnoreCase)
            ? taskName
            : null;
    }

    private void UpdateComposerRfiPollButtonVisibility()
    {
        if (BtnComposerRfiPoll == null)
        {
            return;
        }

        // The button is hidden and disabled together, so it cannot be invoked while collapsed.
        bool visible = CanUseRfiPollComposer(_session.SelectedDialog);
        BtnComposerRfiPoll.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        BtnComposerRfiPoll.IsEnabled = visible;
    }

    private void BtnComposerRfiPoll_Click(object sender, RoutedEventArgs e)
    {
        OpenRfiPollComposerModal(startInPollMode: false);
    }

    internal void OpenRfiPollComposerModal(bool startInPollMode = false)
    {
        DiscussDialogItem? dialog = _session.SelectedDialog;
        // Nothing opens outside project chats or while the login overlay is shown.
        if (!CanUseRfiPollComposer(dialog) || IsLoginOverlayOpen)
        {
            return;
        }
        // The target dialog and thread are stored so submit can check that the chat did not change
        // while the modal was open.
        _rfiPollTargetDialog = dialog;
        _rfiPollTargetThreadId = dialog?.ThreadId ?? string.Empty;

        string? defaultZone = ResolveDefaultRfiZone(dialog);
        // The active task context, when present, overrides the dialog's WBS and project file. The
        // task name falls back to the dialog's only when the context's name is blank.
        string selectedWbs = _activeTaskContext?.Wbs ?? dialog?.Wbs ?? string.Empty;
        string selectedTaskName = string.IsNullOrWhiteSpace(_activeTaskContext?.TaskName)
            ? dialog?.TaskName ?? string.Empty
            : _activeTaskContext.TaskName;
        // The path is normalized to forward slashes with outer slashes trimmed, and only its first
        // segment is passed, e.g. \Alpha\Site\plan becomes Alpha/Site/plan and then Alpha.
        string normalized = (_activeTaskContext?.ProjectFile ?? dialog?.ProjectFile ?? string.Empty)
            .Replace('\\', '/')
            .Trim('/');
        string firstSegment = normalized.Contains('/') ? normalized.Split('/')[0] : normalized;

        // The overlay is created on demand; both its inner panel and the host must be visible
        // before the open transition plays.
        RfiPollComposerOverlayControl overlay = EnsureRfiPollOverlay();
        overlay.OpenForContext(defaultZone, selectedWbs, selectedTaskName, firstSegment, startInPollMode);
        overlay.RfiPollOverlay.Visibility = Visibility.Visible;
        HostRfiPollOverlay.Visibility = Visibility.Visible;
        overlay.PlayOpenTransition();
    }

    internal void CloseRfiPollComposerModal(bool restoreFocus = true)
    {
        // Works even if the overlay was never created; only the host is hidden then.
        RfiPollComposerOverlayControl? overlay = _rfiPollOverlayControl;
        if (overlay != null)
        {
            overlay.ResetMotionState();
            overlay.RfiPollOverlay.Visibility = Visibility.Collapsed;
        }

        if (HostRfiPollOverlay != null)
        {
            HostRfiPollOverlay.Visibility = Visibility.Collapsed;
        }

        // The target is cleared on every close, so a submit without reopening finds no target.
        _rfiPollTargetDialog = null;
        _rfiPollTargetThreadId = string.Empty;
        if (restoreFocus && _session.SelectedDialog != null && HasNoComposerBlockingOverlay())
        {
            // Focus is queued at Input priority and only when a dialog is selected and no other
            // overlay blocks the composer.
            _ = Dispatcher.InvokeAsync(() => TxtComposer?.Focus(), DispatcherPriority.Input);
        }
    }

    private void RfiPollOverlay_SubmitMarkdownRequested(string markdown)
    {
        // The target is read before closing because closing clears it.
        DiscussDialogItem? target = _rfiPollTargetDialog;
        string targetThread = _rfiPollTargetThreadId;
        CloseRfiPollComposerModal(restoreFocus: true);
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return;
        }

        // Sends only if the chat selected now has the thread captured at open (ids compared
        // ignoring case) and still qualifies; otherwise the user is told to reopen.
        if (target == null
            || string.IsNullOrWhiteSpace(targetThread)
            || !String.Equals(_session.SelectedDialog?.ThreadId, targetThread, StringComparison.OrdinalIgnoreCase)
            || !CanUseRfiPollComposer(_session.SelectedDialog))
        {
            ShowChatToast("Active chat changed before RFI/Poll was sent. Re-open in the target chat.", true);
            return;
        }

        // The markdown goes out as an ordinary text message that is not a reply.
        RunUiAsync(
            () => _session.SendTextMessageAsync(markdown, replyTo: null),
            nameof(RfiPollOverlay_SubmitMarkdownRequested));
    }

    // --- Reply & Edit Handling ---

    private void StartReplyToMessage(DiscussMessageItem msg)
    {
        // Deleted and call messages cannot be replied to.
        if (msg == null || msg.IsDeleted || msg.IsCallMessage)
        {
            return;
        }

        // A reply can start while the window is hidden or minimized, so it is shown, restored and
        // activated first.
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();

        // Starting a reply during an edit ends the edit and restores the draft saved before it.
        if (_editingMessage != null)
        {
            ClearReplyState(restorePreEditDraft: true);
        }

        _replyToMessage = msg;
        // The banner controls are assumed to exist here; a blank sender shows as Message.
        TxtReplySender!.Text = "Replying to " + (string.IsNullOrWhiteSpace(msg.Sender) ? "Message" : msg.Sender);
        TxtReplyPreview!.Text = DiscussMessageItem.BuildReplyPreviewSnippet(msg);
        ApplyReplyBannerMediaPreview(msg);
        PnlReplyBanner!.Visibility = Visibility.Visible;
        UpdateComposerAiButtonVisibility();
        TxtComposer!.Focus();
    }

    internal void StartEditMessage(DiscussMessageItem msg)
    {
        // The session checks edit permission before any UI change.
        if (msg == null || !_session.CanEditMessage(msg))
        {
            return;
        }

        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();

        // The draft is saved only when no edit is active, so moving from one edit to another keeps
        // the original draft rather than the previous message's text.
        if (_editingMessage == null)
        {
            _preEditComposerDraft = TxtComposer?.Text ?? string.Empty;
        }

        _replyToMessage = null;
        _editingMessage = msg;

        TxtReplySender!.Text = "Edit Message";
        TxtReplyPreview!.Text = DiscussMessageItem.BuildReplyPreviewSnippet(msg);
        // Edit banners never show a media thumbnail.
        ApplyReplyBannerMediaPreview(null);
        PnlReplyBanner!.Visibility = Visibility.Visible;

        if (TxtComposer != null)
        {
            // The suppress flag is raised around the programmatic text change and always lowered
            // in finally, even if setting text throws.
            _suppressComposerDraftTyping = true;
            try
            {
                TxtComposer.Text = msg.Content ?? string.Empty;
                TxtComposer.CaretIndex = TxtComposer.Text.Length;
            }
            finally
            {
                _suppressComposerDraftTyping = false;
            }

            UpdateComposerPrimaryActionUi();
            TxtComposer.Focus();
        }
    }

    private void ClearReplyState(bool restorePreEditDraft = true)
    {
        // The edit state and saved draft are captured before the fields are cleared, since the
        // restore below needs them.
        bool wasEditing = _editingMessage != null;
        string preEditDraft = _preEditComposerDraft;
        _replyToMessage = null;
        _editingMessage = null;
        _preEditComposerDraft = string.Empty;

        ApplyReplyBannerMediaPreview(null);

        if (PnlReplyBanner != null)
        {
            PnlReplyBanner.Visibility = Visibility.Collapsed;
        }

        if (TxtReplySender != null)
        {
            TxtReplySender.Text = string.Empty;
        }

        if (TxtReplyPreview != null)
        {
            TxtReplyPreview.Text = string.Empty;
        }

        // Only an edit restores text; clearing a reply leaves the composer text as typed.
        if (wasEditing && restorePreEditDraft && TxtComposer != null)
        {
            _suppressComposerDraftTyping = true;
            try
            {
                TxtComposer.Text = preEditDraft;
                TxtComposer.CaretIndex = TxtComposer.Text.Length;
            }
            finally
            {
                _suppressComposerDraftTyping = false;
            }

            UpdateComposerPrimaryActionUi();
        }

        UpdateComposerAiButtonVisibility();
    }

    private void ApplyReplyBannerMediaPreview(DiscussMessageItem? msg)
    {
        if (PnlReplyPreviewThumb == null || ImgReplyPreviewThumb == null || PnlReplyPreviewVideoBadge == null)
        {
            return;
        }

        // Every path that hides the thumbnail also clears the image source and the video badge.
        if (msg == null || msg.IsDeleted)
        {
            PnlReplyPreviewThumb.Visibility = Visibility.Collapsed;
            PnlReplyPreviewVideoBadge.Visibility = Visibility.Collapsed;
            ImgReplyPreviewThumb.Source = null;
            return;
        }

        DiscussVisualPreviewInfo info = msg.ResolveVisualPreviewInfo();
        if (!info.HasAnySource)
        {
            PnlReplyPreviewThumb.Visibility = Visibility.Collapsed;
            PnlReplyPreviewVideoBadge.Visibility = Visibility.Collapsed;
            ImgReplyPreviewThumb.Source = null;
            return;
        }

        // A memory-cached bitmap is shown at once. Otherwise the thumbnail is hidden and a load
        // starts, or nothing happens when there is neither URL nor local path.
        BitmapSource? cached = TryResolveCachedBannerPreview(info, out string? urlToLoad, out string? localToLoad, out bool isExternal);
        if (cached != null)
        {
            ImgReplyPreviewThumb.Source = cached;
            PnlReplyPreviewVideoBadge.Visibility = info.IsVideo ? Visibility.Visible : Visibility.Collapsed;
            PnlReplyPreviewThumb.Visibility = Visibility.Visible;
            return;
        }

        PnlReplyPreviewThumb.Visibility = Visibility.Collapsed;
        PnlReplyPreviewVideoBadge.Visibility = Visibility.Collapsed;
        ImgReplyPreviewThumb.Source = null;

        if (string.IsNullOrWhiteSpace(urlToLoad) && string.IsNullOrWhiteSpace(localToLoad))
        {
            return;
        }

        // Not awaited; LoadReplyBannerMediaPreviewAsync catches and logs its own errors.
        _ = LoadReplyBannerMediaPreviewAsync(msg, info, urlToLoad, localToLoad, isExternal);
    }

    private async Task LoadReplyBannerMediaPreviewAsync(
        DiscussMessageItem msg,
        DiscussVisualPreviewInfo info,
        string? urlToLoad,
        string? localToLoad,
        bool isExternal)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where the control updates below must
            // run.
            BitmapSource? bmp = await LoadBannerPreviewBitmapAsync(urlToLoad, localToLoad, isExternal).ConfigureAwait(true);
            if (bmp != null)
            {
                // The bitmap is applied only if this message is still the reply target by id. A
                // newer reply, an edit or a cleared banner leaves it unused.
                long? currentReply = _replyToMessage?.Id;
                if (currentReply == msg.Id && !msg.IsDeleted)
                {
                    // An external link thumbnail is also stored on the message when it had none.
                    if (isExternal && msg.LinkPreviewThumbnail == null)
                    {
                        msg.SetLinkPreviewThumbnail(bmp);
                    }

                    ImgReplyPreviewThumb.Source = bmp;
                    PnlReplyPreviewVideoBadge.Visibility = info.IsVideo ? Visibility.Visible : Visibility.Collapsed;
                    PnlReplyPreviewThumb.Visibility = Visibility.Visible;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are logged with type and message, and the banner stays without a
            // thumbnail.
            DiscussDiagnosticLogger.Warn("media_preview", "Reply banner preview load failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private BitmapSource? TryResolveCachedBannerPreview(
        DiscussVisualPreviewInfo info,
        out string? urlToLoad,
        out string? localToLoad,
        out bool isExternal)
    {
        urlToLoad = info.Url;
        // Local paths are used only for non-video, non-external previews; videos and link previews
        // load from the URL.
        localToLoad = info.IsVideo || info.IsExternalPreview ? null : info.LocalPath;
        isExternal = info.IsExternalPreview;

        // A bitmap already on the preview info wins over every cache.
        if (info.CachedBitmap != null)
        {
            return info.CachedBitmap;
        }

        if (_session == null)
        {
            return null;
        }

        if (isExternal)
        {
            if (string.IsNullOrWhiteSpace(urlToLoad))
            {
                return null;
            }

            return _session.Media.TryGetMemoryCachedExternalPreviewThumbnail(urlToLoad);
        }

        // Non-external previews query the memory cache with the same 720 that the async loader
        // passes.
        return _session.Media.TryGetMemoryCachedThumbnail(urlToLoad, localToLoad, _session.Api, 720);
    }

    private Task<BitmapSource?> LoadBannerPreviewBitmapAsync(string? urlToLoad, string? localToLoad, bool isExternal)
    {
        if (_session == null)
        {
            return Task.FromResult<BitmapSource?>(null);
        }

        if (!isExternal)
        {
            // Loads use CancellationToken.None, so a started load runs to the end; stale results
            // are dropped by the id check in the caller.
            return _session.Media.GetOrLoadThumbnailAsync(urlToLoad, localToLoad, _session.Api, CancellationToken.None, null, 720);
        }

        return _session.Media.GetOrLoadExternalPreviewThumbnailAsync(urlToLoad, _session.Api, CancellationToken.None);
    }

    private void BtnCancelReply_Click(object sender, RoutedEventArgs e)
    {
        ClearReplyState();
        TxtComposer!.Focus();
    }

    private async Task JumpToMessageAsync(DiscussMessageItem? msg)
    {
        if (msg == null)
        {
            return;
        }

        // A counter rather than a flag, so overlapping jumps keep it raised until all finish;
        // finally decrements it but never below zero.
        _activeMessageJumpDepth++;
        try
        {
            // Any smooth scroll stops, the programmatic scroll version advances and pending
            // scroll-to-bottom state is reset before navigating.
            _messagesSmoothScroller?.Stop();
            _programmaticScrollVersion++;
            _pendingScrollToBottomVersion = 0;
            _pendingScrollToBottomChaseCount = 0;
            // Jump-to-message is a history navigation: detach from stream-bottom pinning so the smooth scroll
            // is not cancelled on the next message-collection change.
            _scrollTracker.MarkUnpinnedForHistoryNavigation(180d);
            CloseChatInfoOverlay();

            // Restore or raise window
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();

            // The dialog switch is awaited before searching, so ActiveMessages holds the target
            // thread's messages.
            await SwitchToDialogForJumpAsync(msg.ThreadId);

            // A match is the same object, the same positive server id, or the same local temp id.
            DiscussMessageItem? local = _session.ActiveMessages.FirstOrDefault(m =>
                ReferenceEquals(m, msg)
                || (msg.Id > 0 && m.Id == msg.Id)
                || (!String.IsNullOrWhiteSpace(msg.LocalTempId) && m.LocalTempId == msg.LocalTempId));
            // A message not loaded locally but with a server id is handed to the id-based jump,
            // with its creation time when known. With no id and no local match, nothing scrolls.
            if (local == null && msg.Id > 0)
            {
                await JumpToMessageByIdAsync(msg.Id, msg.ThreadId, msg.CreatedAt > 0 ? msg.CreatedAt : null, CancellationToken.None);
                return;
            }

            if (local != null)
            {
                await ScrollMessageIntoViewAndHighlightAsync(local, false);
            }
        }
        finally
        {
            if (_activeMessageJumpDepth > 0)
            {
                _activeMessageJumpDepth--;
            }
        }
    }
}
