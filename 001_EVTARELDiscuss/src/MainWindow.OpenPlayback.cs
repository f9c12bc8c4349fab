/*
 * Handles attachment and voice-message actions from the message list. Opening an attachment
 * resolves a readable local path, downloading first when none exists, then routes the file by
 * extension to a shell launch, a confirmation modal or an Explorer reveal. Saving copies the
 * cached download to a user-chosen or preference folder on a background thread and reports the
 * result through chat toasts. Voice controls forward to the player service, and when a call first
 * opens the player dock they re-scroll the list so the playing bubble stays visible. The dock's
 * SizeChanged handler, the voice handlers and the scroll-viewer lookups share
 * _messagesScrollViewer and the _isApplyingProgrammaticScroll flag, which suppresses reactions to
 * scrolls that code itself applies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using ListBox = System.Windows.Controls.ListBox;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens an attachment from a readable local path, downloading it first when no file exists
        /// on disk. Nothing happens while the attachment is still uploading or while the app lock
        /// or any lock or login overlay is up.
        /// </summary>
        private async Task OpenAttachmentMessageAsync(DiscussMessageItem msg)
        {
            if (msg.IsAttachmentUploading || _appLockService.IsLocked || IsAppLockOverlayOpen || IsLoginOverlayOpen)
                return;

            // The dialog and session generation are captured before the await, so a download that
            // finishes after the user switched chat, signed out or locked the app is dropped
            // instead of being opened over the new context.
            string? sourceThreadId = _session.SelectedDialog?.ThreadId;
            int sourceGeneration = _session.SessionGeneration;
            string? path = _session.ResolveReadableLocalPathForOpen(msg, out bool isExternalSaved);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                // The message's previous failure flag fills the second argument, the same slot the
                // save flow fills with forceDownload, so an attachment whose last download failed
                // is requested again with that flag set.
                string? downloaded = await _session.DownloadAttachmentAsync(msg, msg.IsAttachmentDownloadFailed);
                if (_allowClose || _appLockService.IsLocked || IsAppLockOverlayOpen || IsLoginOverlayOpen ||
                    sourceGeneration != _session.SessionGeneration ||
                    !string.Equals(sourceThreadId, _session.SelectedDialog?.ThreadId, StringComparison.OrdinalIgnoreCase))
                    return;

                // An empty result while the failure flag is still clear ends silently; only a
                // flagged failure shows a toast.
                if (string.IsNullOrWhiteSpace(downloaded))
                {
                    if (msg.IsAttachmentDownloadFailed)
                        ShowChatToast("Unable to download attachment");
                    return;
                }

                // Path resolution runs again after the download, so isExternalSaved describes the
                // file that now exists.
                path = _session.ResolveReadableLocalPathForOpen(msg, out isExternalSaved);
            }
            else
            {
                // The file is already on disk, so only the download-state indicators are
                // refreshed, with showCheck true.
                _session.RefreshAttachmentDownloadStates(new[] { msg });
            }

            // The path may still be empty after re-resolution; OpenLocalAttachmentPath returns
            // without action for an empty or missing path.
            OpenLocalAttachmentPath(path, isExternalSaved, msg.MediaUrl);
        }

        /// <summary>
        /// Copies an attachment into a user folder. With alwaysPromptSaveAs or the AskDownloadPath
        /// preference, a save dialog picks the destination. Otherwise the file goes to the
        /// preferred download directory under the suggested name. The source is always the local
        /// cache copy, downloaded first when needed, and the copy runs off the UI thread.
        /// </summary>
        private async Task DownloadAndSaveAttachmentToUserFolderAsync(DiscussMessageItem? msg, bool alwaysPromptSaveAs)
        {
            if (msg == null || msg.IsDeleted || string.IsNullOrWhiteSpace(msg.MediaUrl))
                return;

            // The background lambda below uses this local rather than reading msg.MediaUrl.
            var mediaUrl = msg.MediaUrl;
            string originalFileName = MediaCacheManager.ExtractOriginalFileName(msg.FileName, msg.MediaUrl);
            // Despite its name, suggestedName holds only an extension. It is the original file's
            // extension when IsAllowedSavedExtension accepts it, else a default per media type.
            // For example, a video named clip.exe falls back to .mp4 if '.exe' is rejected.
            string suggestedName = Path.GetExtension(originalFileName);
            if (string.IsNullOrWhiteSpace(suggestedName)
                || !MediaCacheManager.IsAllowedSavedExtension(suggestedName))
                suggestedName = msg.IsVideoMedia ? ".mp4" : msg.IsImageMedia ? ".png" : msg.IsAudioMedia ? ".m4a" : ".bin";

            // The prefix feeds the fallback name, which becomes the prefix plus a local
            // yyyyMMdd_HHmmss timestamp plus the extension; the base name is capped at 150
            // characters.
            string prefix = msg.IsVideoMedia ? "EVTAREL_Video" : msg.IsImageMedia ? "EVTAREL_Photo" : msg.IsAudioMedia ? "EVTAREL_Voice" : "EVTAREL_Attachment";
            string suggestedSaveFileName = MediaCacheManager.SanitizeDownloadFileName(
                originalFileName,
                suggestedName,
                $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}{suggestedName}",
                maxBaseNameExcludingExtension: 150);

            DiscussDownloadPreferences prefs = DiscussAuthService.LoadDownloadPreferences();
            bool promptUser = alwaysPromptSaveAs || prefs.AskDownloadPath;
            string? explicitChosenDestPath = null;

            if (promptUser)
            {
                // If the remembered directory cannot be created, the default download directory is
                // tried. A failure there is ignored, and the dialog still opens on that directory.
                string initialSaveDir = prefs.LastSaveDirectory;
                try
                {
                    Directory.CreateDirectory(initialSaveDir);
                }
                catch
                {
                    initialSaveDir = DiscussAuthService.GetDefaultDownloadDirectory();
                    try { Directory.CreateDirectory(initialSaveDir); } catch { }
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = alwaysPromptSaveAs ? "Save Attachment As" : "Choose Folder to Save Attachment",
                    InitialDirectory = initialSaveDir,
                    FileName = suggestedSaveFileName,
                    DefaultExt = suggestedName,
                    AddExtension = true,
                    OverwritePrompt = true,
                    Filter = msg.IsVideoMedia
                        ? "Video files (*.mp4;*.mov;*.webm)|*.mp4;*.mov;*.webm|All files (*.*)|*.*"
                        : msg.IsImageMedia
                            ? "Image files (*.png;*.jpg;*.webp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.gif|All files (*.*)|*.*"
                            : $"Matching files (*{suggestedName})|*{suggestedName}|All files (*.*)|*.*"
                };

                // Cancelling the dialog returns before any download starts.
                bool? ok = dlg.ShowDialog(this);
                if (ok != true)
                    return;

                explicitChosenDestPath = dlg.FileName;
                string chosenDir = Path.GetDirectoryName(explicitChosenDestPath)!;
                // Persisting the chosen folder is fire-and-forget on the thread pool; its outcome
                // is never awaited and does not affect this save.
                _ = Task.Run(() => DiscussAuthService.RememberLastSaveDirectory(chosenDir));
            }

            // A forced re-download is requested only outside Save As, and only after an earlier
            // failure.
            bool forceDownload = !alwaysPromptSaveAs && msg.IsAttachmentDownloadFailed;
            string? cachedPath;
            // The cached LocalFilePath is reused only when it passes IsTrustedLocalMediaPath and
            // exists; otherwise the attachment is downloaded.
            if (!string.IsNullOrWhiteSpace(msg.LocalFilePath)
                && _session.Media.IsTrustedLocalMediaPath(msg.LocalFilePath)
                && File.Exists(msg.LocalFilePath))
                cachedPath = msg.LocalFilePath;
            else
                cachedPath = await _session.DownloadAttachmentAsync(msg, forceDownload);
            // A downloaded path goes through the same IsTrustedLocalMediaPath and existence checks
            // before anything is copied.
            if (string.IsNullOrWhiteSpace(cachedPath)
                || !_session.Media.IsTrustedLocalMediaPath(cachedPath)
                || !File.Exists(cachedPath))
            {
                if (msg.IsAttachmentDownloadFailed)
                    ShowChatToast("Download failed — click ↻ to retry");
                return;
            }

            try
            {
                string prefDir = prefs.DownloadDirectory;
                // The tuple returns the saved path and the downgradedToBin flag reported by
                // SaveTrustedFileToUserPath.
                var (savedPath, downgraded) = await Task.Run(() =>
                {
                    bool downgradedToBin;
                    if (!string.IsNullOrWhiteSpace(explicitChosenDestPath))
                    {
                        // A dialog-chosen path is passed with createSiblingFolderOnCollision
                        // false; the dialog's OverwritePrompt has already asked the user about an
                        // existing file.
                        string chosenPath = _session.Media.SaveTrustedFileToUserPath(cachedPath!, explicitChosenDestPath!, mediaUrl, false, out downgradedToBin);
                        return (chosenPath, downgradedToBin);
                    }

                    string destDir = prefDir;
                    try
                    {
                        // Unlike the dialog setup, a failure to create the default directory here
                        // throws. The catch below reports it as a Save failed toast.
                        Directory.CreateDirectory(destDir);
                    }
                    catch
                    {
                        destDir = DiscussAuthService.GetDefaultDownloadDirectory();
                        Directory.CreateDirectory(destDir);
                    }

                    string destPath = Path.Combine(destDir, suggestedSaveFileName);
                    // In the automatic flow, name collisions are handled by
                    // SaveTrustedFileToUserPath with createSiblingFolderOnCollision true.
                    string defaultPath = _session.Media.SaveTrustedFileToUserPath(cachedPath!, destPath, mediaUrl, createSiblingFolderOnCollision: true, out downgradedToBin);
                    return (defaultPath, downgradedToBin);
                });

                // An empty result from the save call is reported as an error toast rather than as
                // an exception.
                if (string.IsNullOrWhiteSpace(savedPath))
                {
                    ShowChatToast("Could not save file to the selected folder", isError: true);
                    return;
                }

                // RecordSavedAttachmentPathAsync is awaited inside the try, so an exception from
                // it also ends in the Save failed toast, and no success toast appears.
                await _session.RecordSavedAttachmentPathAsync(msg, savedPath);

                var name = Path.GetFileName(savedPath);
                string targetFolderName = Path.GetFileName(Path.GetDirectoryName(savedPath) ?? string.Empty);
                // A downgraded save reports the final name. An automatic download names the parent
                // folder and the file, e.g. "Downloaded to Downloads\photo.png". A prompted save
                // names only the file.
                if (downgraded)
                    ShowChatToast($"Saved safely as {name}");
                else if (!string.IsNullOrWhiteSpace(targetFolderName))
                {
                    ShowChatToast(promptUser
                        ? $"Saved {name}"
                        : $"Downloaded to {targetFolderName}\\{name}");
                }
                else
                    ShowChatToast($"Saved {name}");
            }
            catch (Exception ex)
            {
                ShowChatToast($"Save failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// The Save As variant always shows the dialog and never forces a re-download.
        /// </summary>
        private Task SaveAttachmentAsAsync(DiscussMessageItem? msg)
            => DownloadAndSaveAttachmentToUserFolderAsync(msg, alwaysPromptSaveAs: true);

        /// <summary>
        /// Reveals the file in Explorer. When the resolved path is missing, the download state is
        /// refreshed with showCheck false so the UI can offer Download again.
        /// </summary>
        private void ShowAttachmentInFolder(DiscussMessageItem msg)
        {
            string? path = _session.ResolveLocalPathForShowInFolder(msg);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                _session.RefreshAttachmentDownloadStates(new[] { msg });
                ShowChatToast("File not found on disk — click Download");
                return;
            }

            if (!OpenAttachmentFolderAndSelect(path))
                ShowChatToast("Could not open folder in Explorer", isError: true);
        }

        /// <summary>
        /// Keeps the message list steady while the voice dock's height changes. When the list is
        /// pinned to the bottom, it re-pins. Otherwise a growing dock pushes the offset down by the
        /// same amount: a dock growing from 0 to 64 at offset 300 moves the offset to 364, clamped
        /// to ScrollableHeight. A shrinking dock leaves the offset alone.
        /// </summary>
        private void PnlVoicePlayerDock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.HeightChanged || PnlVoicePlayerDock == null)
                return;

            // A hidden dock counts as height 0, so showing or hiding it yields the full height as
            // the delta.
            double newHeight = PnlVoicePlayerDock.Visibility == Visibility.Visible ? e.NewSize.Height : 0;
            double delta = newHeight - _lastVoicePlayerDockHeight;
            // The height is stored before the early returns, so the next event measures from it
            // even when no scroll is applied.
            _lastVoicePlayerDockHeight = newHeight;

            // Changes under half a pixel are ignored, and an event raised while another
            // programmatic scroll is running returns here.
            if (Math.Abs(delta) < 0.5 || _messagesScrollViewer == null || _isApplyingProgrammaticScroll)
                return;

            var scroll = _messagesScrollViewer;
            // The flag marks this move as programmatic for OnLstMessagesRequestBringIntoView and
            // the other scroll handlers; finally clears it even if scrolling throws.
            _isApplyingProgrammaticScroll = true;
            try
            {
                if (_scrollTracker.IsPinnedToBottom)
                {
                    scroll.ScrollToBottom();
                    _scrollTracker.MarkScrolledToBottom();
                }
                else if (delta > 0)
                {
                    double target = Math.Clamp(scroll.VerticalOffset + delta, 0, scroll.ScrollableHeight);
                    scroll.ScrollToVerticalOffset(target);
                }
            }
            finally
            {
                _isApplyingProgrammaticScroll = false;
            }
        }

        /// <summary>
        /// When the dock opens, the viewport sits above the new overlay. Re-pin only if we were
        /// already at the bottom and this voice is still the newest message; otherwise just
        /// ensure the playing bubble is visible.
        /// </summary>
        private void EnsureActiveVoiceBubbleVisibleAfterDockOpen(DiscussMessageItem msg, bool wasPinnedToBottom)
        {
            // Queued at Loaded priority so the list has laid out with the new dock before it
            // scrolls; any exception while scrolling is swallowed.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (_messagesScrollViewer == null)
                    return;
                _isApplyingProgrammaticScroll = true;
                try
                {
                    // A message counts as newest when it is one of the last two items: with 10
                    // messages, indices 8 and 9 qualify. An empty list or a message that is not
                    // found gives idx -1.
                    int last = _session.ActiveMessages.Count - 1;
                    int idx = last >= 0 ? _session.ActiveMessages.IndexOf(msg) : -1;
                    bool isNewestBubble = idx >= 0 && last >= 0 && idx >= Math.Max(0, last - 1);
                    // Scrolling to the bottom needs both the pin test and the newest test, so a
                    // pinned list playing an older voice scrolls that bubble into view instead.
                    bool stayAtBottom = wasPinnedToBottom
                        || (_scrollTracker.IsPinnedToBottom && isNewestBubble);

                    if (stayAtBottom && isNewestBubble)
                    {
                        _messagesScrollViewer.ScrollToBottom();
                        _scrollTracker.MarkScrolledToBottom();
                    }
                    else
                    {
                        LstMessages?.ScrollIntoView(msg);
                    }
                }
                catch
                {
                }
                finally
                {
                    _isApplyingProgrammaticScroll = false;
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Starts or toggles playback for the bubble whose Tag holds the message. Pin state and
        /// whether the dock already had a track are captured before the await, because opening the
        /// dock changes both. The visibility fix runs only when this call opened the dock.
        /// </summary>
        internal void BtnVoicePlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: DiscussMessageItem msg })
                return;

            _ = RunUiAsync(async () =>
            {
                bool wasPinned = _scrollTracker.IsPinnedToBottom;
                bool hadDock = _voicePlayerService.HasActiveTrack;
                // Recorder preview playback is paused before the player starts.
                _voiceRecorderService.PausePreviewPlayback();
                _voicePlayerService.SetActiveThreadTitle(_session.SelectedDialog?.DisplayTitle);
                // ResolveAttachmentPathAsync is the resolver the player receives. It supplies a
                // local path, downloading when needed and producing a readable copy for
                // vault-encrypted files.
                await _voicePlayerService.PlayOrToggleAsync(msg, _session.ActiveMessages, ResolveAttachmentPathAsync);
                if (!hadDock && _voicePlayerService.HasActiveTrack)
                    EnsureActiveVoiceBubbleVisibleAfterDockOpen(msg, wasPinned);
            }, nameof(BtnVoicePlayPause_Click));
        }

        /// <summary>
        /// While the waveform is scrubbing, seeks are applied synchronously and only to the
        /// already-active track, so dragging over a bubble that is not playing does nothing. A
        /// plain click goes through SeekFromBubbleAsync with the same dock-open check as
        /// play/pause.
        /// </summary>
        internal void VoiceWaveform_SeekRequested(object sender, double fraction)
        {
            if (sender is not FrameworkElement { Tag: DiscussMessageItem msg })
                return;

            if (sender is Controls.VoiceWaveformControl wave && wave.IsScrubbing)
            {
                if (_voicePlayerService.IsActiveTrack(msg))
                    _voicePlayerService.SeekNormalized(fraction);
                return;
            }

            _ = RunUiAsync(async () =>
            {
                bool wasPinned = _scrollTracker.IsPinnedToBottom;
                bool hadDock = _voicePlayerService.HasActiveTrack;
                _voiceRecorderService.PausePreviewPlayback();
                _voicePlayerService.SetActiveThreadTitle(_session.SelectedDialog?.DisplayTitle);
                await _voicePlayerService.SeekFromBubbleAsync(msg, fraction, _session.ActiveMessages, ResolveAttachmentPathAsync);
                if (!hadDock && _voicePlayerService.HasActiveTrack)
                    EnsureActiveVoiceBubbleVisibleAfterDockOpen(msg, wasPinned);
            }, nameof(VoiceWaveform_SeekRequested));
        }

        /// <summary>
        /// The speed cycles first in every case. When the clicked bubble is not the active message,
        /// by reference or by matching positive Id, playback of that bubble also starts. An Id of 0
        /// or less is compared by reference only.
        /// </summary>
        internal void BtnBubbleVoiceSpeed_Click(object sender, RoutedEventArgs e)
        {
            _voicePlayerService.CycleSpeed();
            if (sender is FrameworkElement { Tag: DiscussMessageItem msg }
                && !ReferenceEquals(_voicePlayerService.ActiveMessage, msg)
                && !(_voicePlayerService.ActiveMessage != null && msg.Id > 0 && _voicePlayerService.ActiveMessage.Id == msg.Id))
            {
                _ = RunUiAsync(async () =>
                {
                    bool wasPinned = _scrollTracker.IsPinnedToBottom;
                    bool hadDock = _voicePlayerService.HasActiveTrack;
                    _voiceRecorderService.PausePreviewPlayback();
                    _voicePlayerService.SetActiveThreadTitle(_session.SelectedDialog?.DisplayTitle);
                    await _voicePlayerService.PlayOrToggleAsync(msg, _session.ActiveMessages, ResolveAttachmentPathAsync);
                    if (!hadDock && _voicePlayerService.HasActiveTrack)
                        EnsureActiveVoiceBubbleVisibleAfterDockOpen(msg, wasPinned);
                }, nameof(BtnBubbleVoiceSpeed_Click));
            }
        }

        internal void BtnDockPrevVoice_Click(object sender, RoutedEventArgs e)
        {
            // The recorder preview is paused synchronously, before the previous track is
            // requested.
            _voiceRecorderService.PausePreviewPlayback();
            _ = RunUiAsync(() => _voicePlayerService.PlayPreviousAsync(ResolveAttachmentPathAsync), nameof(BtnDockPrevVoice_Click));
        }

        internal void BtnVoiceTranscribe_Click(object sender, RoutedEventArgs e)
        {
            // Marking the event handled keeps the click from reaching routed handlers on the
            // enclosing bubble.
            e.Handled = true;
            if (sender is not FrameworkElement { Tag: DiscussMessageItem msg })
                return;

            _ = RunUiAsync(() => _session.TranscribeVoiceMessageAsync(msg), nameof(BtnVoiceTranscribe_Click));
        }

        internal void BtnVoiceTranscribeRetry_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement { Tag: DiscussMessageItem msg })
                return;

            // forceRetry true requests transcription again after an earlier attempt.
            _ = RunUiAsync(() => _session.TranscribeVoiceMessageAsync(msg, forceRetry: true), nameof(BtnVoiceTranscribeRetry_Click));
        }

        internal void BtnCopyVoiceTranscript_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement { Tag: DiscussMessageItem msg } || string.IsNullOrWhiteSpace(msg.Transcription))
                return;

            // The transcript is trimmed before copying, and the toast shows only when
            // TrySetClipboardTextSafely reports success.
            if (TrySetClipboardTextSafely(msg.Transcription.Trim()))
                ShowChatToast("Voice transcript copied");
        }

        internal void BtnTranslateVoiceTranscript_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Only messages with HasTranscription can be translated; the request uses the same
            // single-message toggle as text messages.
            if (sender is not FrameworkElement { Tag: DiscussMessageItem msg } || !msg.HasTranscription)
                return;

            _ = RunUiAsync(() => ToggleOrTranslateSingleMessageAsync(msg), nameof(BtnTranslateVoiceTranscript_Click));
        }

        internal void BtnHideVoiceTranscript_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement { Tag: DiscussMessageItem msg })
                return;

            // Only the message's transcript expansion changes; playback is untouched.
            msg.SetTranscriptionExpanded(false);
        }

        internal void BtnDockPlayPause_Click(object sender, RoutedEventArgs e)
        {
            _voiceRecorderService.PausePreviewPlayback();
            // The dock's toggle acts on whatever track is active, so it needs no message Tag.
            _voicePlayerService.TogglePlayPause();
        }

        internal void BtnDockNextVoice_Click(object sender, RoutedEventArgs e)
        {
            _ = RunUiAsync(() => _voicePlayerService.PlayNextAsync(ResolveAttachmentPathAsync), nameof(BtnDockNextVoice_Click));
        }

        internal void BtnDockSpeed1x_Click(object sender, RoutedEventArgs e) =>
            _voicePlayerService.SetPlaybackSpeed(1.0);
        internal void BtnDockSpeed15x_Click(object sender, RoutedEventArgs e) =>
            _voicePlayerService.SetPlaybackSpeed(1.5);
        internal void BtnDockSpeed2x_Click(object sender, RoutedEventArgs e) =>
            _voicePlayerService.SetPlaybackSpeed(2.0);

        internal void BtnDockClose_Click(object sender, RoutedEventArgs e) =>
            _voicePlayerService.Stop();

        /// <summary>
        /// Jumps to the playing voice message. It switches to the player's thread, re-syncs the
        /// player with the messages now shown, then scrolls to the message. A thread id alone still
        /// switches the dialog when there is no active message.
        /// </summary>
        internal void BtnDockJumpToVoice_Click(object sender, RoutedEventArgs e)
        {
            string? targetThreadId = _voicePlayerService.ActiveThreadId;
            var activeMsg = _voicePlayerService.ActiveMessage;
            if (string.IsNullOrWhiteSpace(targetThreadId) && activeMsg == null)
                return;

            _ = RunUiAsync(async () =>
            {
                await SwitchToDialogForJumpAsync(targetThreadId);
                // SyncVisibleMessages receives the list loaded by the switch, not the one that was
                // shown before it.
                _voicePlayerService.SyncVisibleMessages(_session.ActiveMessages);
                if (activeMsg == null)
                    return;
                await JumpToMessageAsync(activeMsg);
            }, nameof(BtnDockJumpToVoice_Click));
        }

        internal void SliderDockVoice_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            // The flag tells PreviewMouseUp that DragCompleted will commit this drag, so the scrub
            // is not ended twice.
            _isDockThumbDragging = true;
            _voicePlayerService.BeginScrub();
        }

        internal void SliderDockVoice_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isDockThumbDragging = false;
            // The value comes from the sender slider, then from the dock's slider, then from the
            // player's Progress when no slider is available.
            double value = sender is System.Windows.Controls.Slider s
                ? s.Value
                : _voicePlayerDockContentControl?.SliderDockVoice?.Value ?? _voicePlayerService.Progress;
            _voicePlayerService.EndScrub(value);
        }

        /// <summary>
        /// Let the slider track the drag (native Thumb). Only start scrub — do NOT EndScrub here.
        /// Release/seek is in DragCompleted or after the slider has moved on mouse-up.
        /// </summary>
        internal void SliderDockVoice_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // BeginScrub can also run here ahead of DragStarted when the thumb itself is pressed.
            _voicePlayerService.BeginScrub();
        }

        internal void SliderDockVoice_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Thumb drags are committed in DragCompleted, so this branch handles only presses that
            // never started a drag, such as a click on the track.
            if (!_isDockThumbDragging)
            {
                var slider = sender as System.Windows.Controls.Slider
                             ?? _voicePlayerDockContentControl?.SliderDockVoice;
                // Commit after WPF has applied Thumb.OnMouseLeftButtonUp → slider.Value is final.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    _voicePlayerService.EndScrub(slider?.Value ?? _voicePlayerService.Progress);
                }, System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Returns a playable path for the player. It uses the cached local file if that passes
        /// IsTrustedLocalMediaPath and exists, else a non-forced download. An empty or missing
        /// result is returned as is, and plain files are returned directly. Only files that
        /// IsEncryptedVaultFile recognises are turned into a readable copy on the thread pool,
        /// honouring the cancellation token.
        /// </summary>
        private async Task<string?> ResolveAttachmentPathAsync(DiscussMessageItem msg, System.Threading.CancellationToken ct = default)
        {
            string? rawPath;
            if (!string.IsNullOrWhiteSpace(msg.LocalFilePath)
                && _session.Media.IsTrustedLocalMediaPath(msg.LocalFilePath)
                && File.Exists(msg.LocalFilePath))
                rawPath = msg.LocalFilePath;
            else
                rawPath = await _session.DownloadAttachmentAsync(msg, false, ct);

            if (string.IsNullOrWhiteSpace(rawPath) || !File.Exists(rawPath))
                return rawPath;

            if (!MediaVaultCrypto.IsEncryptedVaultFile(rawPath))
                return rawPath;

            return await Task.Run(() =>
                _session.Media.MaterializeReadableOpenCopy(rawPath, msg.FileName, msg.MediaUrl), ct);
        }

        /// <summary>
        /// Plain-file resolve for external consumers: never calls MaterializeReadableOpenCopy.
        /// </summary>
        private async Task<string?> ResolveFriendlyAttachmentPathForExternalUseAsync(
            DiscussMessageItem msg,
            System.Threading.CancellationToken ct = default)
        {
            // The same ResolveReadableLocalPathForOpen rule used for opening decides the path both
            // before and after a download.
            string? path = _session.ResolveReadableLocalPathForOpen(msg, out _);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                return path;

            string? cached = await _session.DownloadAttachmentAsync(msg, false, ct);
            // A download that produces nothing returns null without resolving again.
            if (string.IsNullOrWhiteSpace(cached))
                return null;

            return _session.ResolveReadableLocalPathForOpen(msg, out _);
        }

        /// <summary>
        /// Routes a file by extension after checking where it came from. Saved files outside the
        /// cache must pass VerifyExternalSavedFileForOpen or have extTrusted set, and cache files
        /// must pass IsTrustedLocalMediaPath. With extTrusted, direct-open and confirm extensions
        /// both go to the confirmation modal. Otherwise direct-open extensions launch, confirm
        /// extensions get the modal, and everything else is only revealed in Explorer.
        /// </summary>
        private void OpenLocalAttachmentPath(string path, bool isExternalSavedFile, string? sourceMediaUrl = null)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            bool extTrusted = false;
            if (isExternalSavedFile)
            {
                // Opening stops only when verification fails and extTrusted is also false.
                if (!MediaCacheManager.VerifyExternalSavedFileForOpen(path, out extTrusted) && !extTrusted)
                    return;
            }
            else if (!_session.Media.IsTrustedLocalMediaPath(path))
            {
                return;
            }

            try
            {
                // Relative segments are resolved before the extension checks and the launch.
                // Exceptions here, such as GetFullPath rejecting an invalid path, are swallowed
                // without a toast.
                var fullPath = Path.GetFullPath(path);
                if (extTrusted && (MediaCacheManager.IsSafeDirectOpenExtension(fullPath) ||
                                   MediaCacheManager.RequiresConfirmBeforeDirectOpen(fullPath)))
                {
                    OpenRiskyFileOpenModal(fullPath, isExternalSavedFile, sourceMediaUrl);
                    return;
                }

                if (MediaCacheManager.IsSafeDirectOpenExtension(fullPath))
                    LaunchVerifiedAttachmentShell(fullPath, isExternalSavedFile, sourceMediaUrl);
                else if (MediaCacheManager.RequiresConfirmBeforeDirectOpen(fullPath))
                    OpenRiskyFileOpenModal(fullPath, isExternalSavedFile, sourceMediaUrl);
                else
                    OpenAttachmentFolderAndSelect(fullPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cache files get a Zone.Identifier mark of the web written for sourceMediaUrl, while
        /// externally saved files keep whatever mark they already have. A file without the mark is
        /// only revealed in Explorer, never launched. The launch uses the shell, so the file opens
        /// in its associated application.
        /// </summary>
        internal void LaunchVerifiedAttachmentShell(string fullPath, bool isExternalSavedFile, string? sourceMediaUrl)
        {
            try
            {
                if (!isExternalSavedFile)
                    MediaCacheManager.AttachZoneIdentifierMotw(fullPath, sourceMediaUrl);

                if (!MediaCacheManager.HasZoneIdentifierMotw(fullPath))
                {
                    OpenAttachmentFolderAndSelect(fullPath);
                    return;
                }

                Process.Start(new ProcessStartInfo { FileName = fullPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowChatToast($"Could not open file: {ex.Message}", isError: true);
            }
        }

        internal static bool OpenAttachmentFolderAndSelect(string fullPath)
            => ExplorerShellHelper.TryRevealFileInExplorer(fullPath);

        /// <summary>
        /// Stops the ListBox from scrolling a focused or selected item into view when the user has
        /// scrolled away from the bottom, which keeps the reading position. Programmatic scrolls
        /// and a pinned list are left alone, and requests from sources other than a ListBoxItem
        /// pass through.
        /// </summary>
        private void OnLstMessagesRequestBringIntoView(
            object? sender,
            System.Windows.RequestBringIntoViewEventArgs e)
        {
            if (_isApplyingProgrammaticScroll || _scrollTracker.IsPinnedToBottom)
                return;

            if (e.OriginalSource is System.Windows.Controls.ListBoxItem)
                e.Handled = true;
        }

        /// <summary>
        /// Breadth-first search for the list's own ScrollViewer. The shallowest match wins, and
        /// subtrees under ListBoxItem or ItemsPresenter are skipped. Null is returned when none
        /// exists, for example before the template is applied.
        /// </summary>
        private static ScrollViewer? FindDirectMessagesScrollViewer(ListBox? listBox)
        {
            if (listBox == null)
                return null;

            var queue = new System.Collections.Generic.Queue<DependencyObject>();
            queue.Enqueue(listBox);
            while (queue.Count > 0)
            {
                DependencyObject parent = queue.Dequeue();
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    if (child is ScrollViewer sv)
                        return sv;
                    if (child is ListBoxItem or ItemsPresenter)
                        continue; // child ScrollViewers live under these — never use as the main thread scroller
                    queue.Enqueue(child);
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up from candidate toward LstMessages. It returns true if the walk passes a
        /// ListBoxItem or ItemsPresenter first, and also true if it reaches the root without
        /// meeting LstMessages, as with a detached viewer. Only a viewer that reaches LstMessages
        /// directly returns false.
        /// </summary>
        private bool IsChildScrollViewerInsideMessageItem(DependencyObject candidate)
        {
            DependencyObject? node = candidate;
            while (node != null && node != LstMessages)
            {
                if (node is ListBoxItem or ItemsPresenter)
                    return true;
                node = VisualTreeHelper.GetParent(node);
            }

            return node != LstMessages;
        }

        /// <summary>
        /// The cached viewer is rechecked on every call. When it is rejected, a fresh search runs
        /// and the presenter and panel caches are cleared, since they were found under the old
        /// viewer.
        /// </summary>
        private ScrollViewer? EnsureMessagesScrollViewer()
        {
            if (_messagesScrollViewer != null && !IsChildScrollViewerInsideMessageItem(_messagesScrollViewer))
                return _messagesScrollViewer;

            _messagesScrollViewer = FindDirectMessagesScrollViewer(LstMessages);
            _messagesScrollContentPresenter = null;
            _messagesItemsPanel = null;
            return _messagesScrollViewer;
        }

        private ScrollContentPresenter? EnsureMessagesScrollContentPresenter(ScrollViewer sv)
        {
            // The cached presenter is reused only while it is still a descendant of sv; otherwise
            // it is searched for again under sv.
            if (_messagesScrollContentPresenter != null
                && _messagesScrollContentPresenter.IsDescendantOf(sv))
            {
                return _messagesScrollContentPresenter;
            }

            _messagesScrollContentPresenter = FindVisualChild<ScrollContentPresenter>(sv);
            return _messagesScrollContentPresenter;
        }

        private VirtualizingStackPanel? EnsureMessagesItemsPanel(ScrollViewer sv)
        {
            // The panel is found through the ItemsPresenter under the content presenter; sv is the
            // search root when no presenter is found, and the panel is searched for directly when
            // no ItemsPresenter exists. The result may be null, e.g. when the items host is not a
            // VirtualizingStackPanel.
            if (_messagesItemsPanel != null && _messagesItemsPanel.IsDescendantOf(sv))
                return _messagesItemsPanel;

            DependencyObject itemsHost = EnsureMessagesScrollContentPresenter(sv) as DependencyObject ?? sv;
            var itemsPresenter = FindVisualChild<ItemsPresenter>(itemsHost);
            _messagesItemsPanel = itemsPresenter != null
                ? FindVisualChild<VirtualizingStackPanel>(itemsPresenter)
                : FindVisualChild<VirtualizingStackPanel>(itemsHost);
            return _messagesItemsPanel;
        }
    }
}
