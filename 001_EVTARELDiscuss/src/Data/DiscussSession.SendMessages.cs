/*
 * Sends chat content into discussion threads, reaches a project's General Project Discussion, and
 * asks for its weekly progress snapshot. Every send method first drops out when the session is
 * disposed, auth was rejected or no token is held. Each then clears the local typing state and
 * hands the content to EnqueueOptimisticMessageAsync. File, voice and batch sends first do disk
 * checks and staging inside Task.Run and report failures through LastAttachmentStagingError.
 * Dialog lookups read _allDialogs under _collectionsSync, and FilteredDialogs is read without that
 * lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    /// <summary>
    /// Coordination layer — wires auth, API client, and real-time service together.
    /// </summary>
    public sealed partial class DiscussSession : IDisposable
    {
        // ==================== Cross-Project Navigation Utilities ====================

        internal DiscussDialogItem ResolveGeneralDialogForProject(DiscussProjectItem preferredProject = null, DiscussDialogItem contextDialog = null)
        {
            // If contextDialog is already a non-DM, non-SavedMessages General Thread, return it directly.
            if (contextDialog != null
                && contextDialog.IsGeneralThread
                && !contextDialog.EffectiveIsDirectMessage
                && !DiscussDialogItem.IsSavedMessagesThreadKey(contextDialog.ThreadId, contextDialog.TaskId))
            {
                return contextDialog;
            }

            // Each fallback step runs only while the candidate is still null or non-project scope,
            // so a valid preferredProject is never overridden.
            DiscussProjectItem targetProj = preferredProject;
            if (targetProj == null || targetProj.IsNonProjectScope)
            {
                if (contextDialog != null && !contextDialog.EffectiveIsDirectMessage)
                {
                    targetProj = ResolveProjectForDialog(contextDialog);
                }
            }
            if (targetProj == null || targetProj.IsNonProjectScope)
            {
                if (SelectedProject != null && !SelectedProject.IsNonProjectScope)
                {
                    targetProj = SelectedProject;
                }
            }

            if (targetProj == null || targetProj.IsNonProjectScope || string.IsNullOrWhiteSpace(targetProj.EffectiveFileKey))
                return null;

            // The key is trimmed so that the synthesized thread id and ProjectFile below carry no
            // stray whitespace.
            string targetKey = targetProj.EffectiveFileKey.Trim();

            lock (_collectionsSync)
            {
                // A dialog matches either through the project item's own key matching or through
                // plain key equivalence, so a dialog stored under another form of the same key is
                // still found.
                var found = _allDialogs.FirstOrDefault(d =>
                    d != null &&
                    d.IsGeneralThread &&
                    !d.EffectiveIsDirectMessage &&
                    (DoesProjectItemMatchFileKey(targetProj, d.ProjectFile) || AreProjectKeysEquivalent(d.ProjectFile, targetKey)));

                if (found != null)
                {
                    return found;
                }
            }

            // When the master list has no match, the visible filtered list is searched as a second
            // chance.
            var visibleFound = FilteredDialogs.FirstOrDefault(d =>
                d != null &&
                d.IsGeneralThread &&
                !d.EffectiveIsDirectMessage &&
                (DoesProjectItemMatchFileKey(targetProj, d.ProjectFile) || AreProjectKeysEquivalent(d.ProjectFile, targetKey)));

            if (visibleFound != null)
            {
                return visibleFound;
            }

            // When no loaded dialog exists, a detached item is built and is not added to any
            // collection here. For key "ABC" it gets ThreadId "thread_ABC_GENERAL" with TaskId
            // "GENERAL", the same id shape FetchWeeklyProgressAsync builds.
            return new DiscussDialogItem
            {
                ThreadId = $"thread_{targetKey}_GENERAL",
                ProjectFile = targetKey,
                TaskId = "GENERAL",
                TaskName = "General Project Discussion",
                Wbs = string.Empty
            };
        }

        /// <summary>
        /// Opens a General thread, switching project first when needed, and returns the dialog that
        /// was selected. It returns null when the target is not a non-DM, non-saved-messages
        /// General thread, or when the session is disposed or rejected during the switch.
        /// </summary>
        internal async Task<DiscussDialogItem> NavigateToGeneralProjectDialogAsync(DiscussDialogItem targetDialog)
        {
            if (_disposed || _authRejected || targetDialog == null || !targetDialog.IsGeneralThread ||
                targetDialog.EffectiveIsDirectMessage || DiscussDialogItem.IsSavedMessagesThreadKey(targetDialog.ThreadId, targetDialog.TaskId))
            {
                return null;
            }

            DiscussProjectItem targetProj = ResolveProjectForDialog(targetDialog);
            var switchedProject = false;
            if (targetProj != null
                && !targetProj.IsNonProjectScope
                && !IsSameProjectScope(SelectedProject, targetProj))
            {
                // The project list is not refreshed during the switch, and a full sync is started
                // at the end only after the dialog is selected.
                await SwitchProjectAsync(targetProj, refreshList: false, keepStatus: true);
                switchedProject = true;
                // The session state is checked again after the await because disposal or auth
                // rejection can happen while the switch runs.
                if (_disposed || _authRejected)
                {
                    return null;
                }
            }

            DiscussDialogItem liveDialog;
            var insertedIntoAllDialogs = false;
            lock (_collectionsSync)
            {
                // A loaded dialog with the same thread id (case-insensitive) wins. Failing that,
                // one whose project key matches is used, so the already-loaded instance is
                // selected instead of the caller's copy.
                liveDialog = _allDialogs.FirstOrDefault(d =>
                    d != null &&
                    d.IsGeneralThread &&
                    !d.EffectiveIsDirectMessage &&
                    ((!string.IsNullOrWhiteSpace(targetDialog.ThreadId) && string.Equals(d.ThreadId, targetDialog.ThreadId, StringComparison.OrdinalIgnoreCase)) ||
                     (targetProj != null ? DoesProjectItemMatchFileKey(targetProj, d.ProjectFile) : AreProjectKeysEquivalent(d.ProjectFile, targetDialog.ProjectFile))));

                if (liveDialog == null)
                {
                    liveDialog = targetDialog;
                    // The caller's dialog is put at the front of the master list only if it
                    // belongs to the now-selected project, so a thread from another scope does not
                    // leak into the list.
                    if (DoesDialogBelongToProjectScope(liveDialog, SelectedProject))
                    {
                        _allDialogs.Insert(0, liveDialog);
                        insertedIntoAllDialogs = true;
                    }
                }
            }

            if (liveDialog == null)
            {
                liveDialog = ResolveGeneralDialogForProject(targetProj, targetDialog) ?? targetDialog;
            }

            if (insertedIntoAllDialogs)
            {
                // The filtered views are rebuilt outside the lock so the new first entry can
                // appear before visibility is checked.
                RebuildFilteredCollectionsOnUi();
            }

            var visibleAfterNavigation = FilteredDialogs.Any(d =>
                string.Equals(d.ThreadId, liveDialog.ThreadId, StringComparison.OrdinalIgnoreCase));

            // If the active filter hides the dialog, the filter is reset to All with an empty
            // search so the selection is visible.
            if (!visibleAfterNavigation)
            {
                SetFilter(DialogFilterKind.All, string.Empty);
            }

            if (SelectedDialog == null
                || !string.Equals(SelectedDialog.ThreadId, liveDialog.ThreadId, StringComparison.OrdinalIgnoreCase))
            {
                // The dialog is selected only when it is not already the selected one, which
                // avoids a reselect and repeated mark-read.
                await SelectDialogAsync(liveDialog, markThreadRead: true);
            }
            if (switchedProject && !_disposed && !_authRejected)
            {
                // The sync is started without being awaited, so the method returns as soon as the
                // dialog is selected.
                _ = SyncAllAsync();
            }

            return liveDialog;
        }

        /// <summary>
        /// Requests the weekly progress snapshot for a General thread. Invalid input gives a
        /// completed failure result without any API call, and a valid request returns the API task
        /// directly.
        /// </summary>
        public Task<WeeklyProgressFetchResult> FetchWeeklyProgressAsync(
            DiscussDialogItem dialog,
            bool forceRefresh = false,
            CancellationToken ct = default,
            int? revId = null,
            string? asOfDate = null)
        {
            if (_disposed || _authRejected || !_auth.HasAnyToken || dialog == null || !dialog.IsGeneralThread ||
                dialog.EffectiveIsDirectMessage || DiscussDialogItem.IsSavedMessagesThreadKey(dialog.ThreadId, dialog.TaskId))
            {
                return Task.FromResult(new WeeklyProgressFetchResult
                {
                    Success = false,
                    ErrorMessage = "Run /progress inside a project's General Project Discussion."
                });
            }

            // The resolved project's effective key is preferred, and the dialog's own ProjectFile
            // (trimmed) is used only when no project key is available.
            DiscussProjectItem project = ResolveProjectForDialog(dialog);
            var projectFile = project?.EffectiveFileKey;
            if (string.IsNullOrWhiteSpace(projectFile))
            {
                projectFile = (dialog.ProjectFile ?? string.Empty).Trim();
            }

            // A missing thread id is rebuilt in the same "thread_{key}_GENERAL" shape used for
            // synthesized General dialogs.
            var threadId = string.IsNullOrWhiteSpace(dialog.ThreadId)
                ? "thread_" + projectFile + "_GENERAL"
                : dialog.ThreadId.Trim();

            return _api.GetWeeklyProgressResultAsync(threadId, projectFile ?? string.Empty, "GENERAL", forceRefresh, revId, asOfDate, ct);
        }

        /// <summary>
        /// Sends text to the selected dialog. Null, empty or whitespace-only content is silently
        /// dropped, and surrounding whitespace is trimmed before queueing.
        /// </summary>
        public async Task SendTextMessageAsync(string content, DiscussMessageItem? replyTo = null, bool isSilent = false, long scheduledAtMs = 0)
        {
            if (SelectedDialog == null || string.IsNullOrWhiteSpace(content) || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                return;
            }
            ClearTypingStateOnSend(SelectedDialog);
            await EnqueueOptimisticMessageAsync(SelectedDialog, "TEXT", content.Trim(), null, null, 0, replyTo, null, null, 0, null, isSilent, scheduledAtMs);
        }

        /// <summary>
        /// Sends a progress card to whichever dialog is selected at call time.
        /// </summary>
        public Task SendProgressCardMessageAsync(
            string fallbackContent,
            int submissionId,
            FieldProgressCardInfo? optimisticCard = null)
            => SendProgressCardMessageToDialogAsync(SelectedDialog, fallbackContent, submissionId, optimisticCard);

        /// <summary>
        /// Queues a PROGRESS_CARD message. A submissionId of zero or less is ignored, the fallback
        /// text is trimmed with null treated as empty, and the optional card is passed along for
        /// immediate display.
        /// </summary>
        internal async Task SendProgressCardMessageToDialogAsync(
            DiscussDialogItem targetDialog,
            string fallbackContent,
            int submissionId,
            FieldProgressCardInfo? optimisticCard = null)
        {
            if (targetDialog == null || submissionId <= 0 || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                return;
            }

            ClearTypingStateOnSend(targetDialog);
            await EnqueueOptimisticMessageAsync(
                targetDialog,
                "PROGRESS_CARD",
                (fallbackContent ?? string.Empty).Trim(),
                null,
                null,
                0,
                null,
                null,
                null,
                0,
                null,
                false,
                0,
                submissionId,
                optimisticCard);
        }

        /// <summary>
        /// Sends a reply straight from a notification to the thread it names, without needing that
        /// thread to be selected. It returns false for blank content, an inactive session, an
        /// unresolved thread or any exception while queueing.
        /// </summary>
        public async Task<bool> SendQuickReplyToNotificationTargetAsync(string? projectFile, string? taskId, string? threadId, string content)
        {
            if (string.IsNullOrWhiteSpace(content) || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                return false;
            }

            var targetDialog = ResolveDialogForNotificationTarget(projectFile, taskId, threadId);
            if (targetDialog == null || string.IsNullOrWhiteSpace(targetDialog.ThreadId))
            {
                return false;
            }

            try
            {
                // The thread is marked read before the reply is queued.
                MarkThreadReadFromNotification(projectFile, taskId, targetDialog.ThreadId);
                await EnqueueOptimisticMessageAsync(targetDialog, "TEXT", content.Trim(), null, null, 0).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one file to the target dialog, or to the selected dialog when none is given.
        /// Failures are reported only through LastAttachmentStagingError, which is cleared on
        /// success.
        /// </summary>
        public async Task SendFileMessageAsync(
            string filePath,
            string? caption = null,
            DiscussMessageItem? replyTo = null,
            string? explicitMessageType = null,
            string? quickTag = null,
            DiscussDialogItem? targetDialog = null)
        {
            var dialog = targetDialog ?? SelectedDialog;
            if (dialog == null || string.IsNullOrWhiteSpace(filePath) || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                return;
            }

            var trimmedPath = filePath.Trim();
            // UNC and network paths are refused before any disk access.
            if (IsUncOrNetworkPath(trimmedPath))
            {
                LastAttachmentStagingError = "Network share (UNC) paths are not supported directly — copy the file locally first.";
                return;
            }

            ClearTypingStateOnSend(dialog);

            // File checks run on a pool thread and return a tuple of the staged result, message
            // type, original name and error text, where a null staged value means failure.
            var local = await Task.Run<((string OutboxFilePath, string OriginalFileName, long FileSize)?, string, string, string?)>(() =>
            {
                var resolved = Path.GetFullPath(trimmedPath);
                var fi = new FileInfo(resolved);
                if (!fi.Exists || fi.Length <= 0 || DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(resolved))
                    return (null, string.Empty, string.Empty, "Selected file is missing, empty, or an untrusted symbolic link.");

                // The extension comes from the path as given, not from the resolved full path.
                var ext = Path.GetExtension(trimmedPath).ToLowerInvariant();
                if (!DiscussAttachmentPolicy.IsAllowedUploadExtension(ext))
                    return (null, string.Empty, fi.Name, "File type '" + ext + "' is blocked by security policy.");

                // An explicit type overrides detection and is upper-cased. Otherwise known image
                // and video extensions pick IMAGE or VIDEO, and everything else is DOCUMENT.
                var msgType = !string.IsNullOrWhiteSpace(explicitMessageType)
                    ? explicitMessageType.Trim().ToUpperInvariant()
                    : ext switch
                    {
                        ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".jfif" or ".webp" => "IMAGE",
                        ".mp4" or ".mov" or ".m4v" or ".mkv" or ".avi" or ".webm" => "VIDEO",
                        _ => "DOCUMENT"
                    };

                const long videoUploadMax = 128L * 1024 * 1024;
                const long standardUploadMax = 500L * 1024 * 1024;
                // Videos are capped at 128 MiB and all other types at 500 MiB. The error text
                // divides by 1048576, so the standard cap reads as "500 MB".
                var maxBytes = msgType == "VIDEO" ? videoUploadMax : standardUploadMax;
                if (fi.Length > maxBytes)
                    return (null, msgType, fi.Name, $"'{fi.Name}' exceeds the {(maxBytes / 1048576)} MB upload limit.");

                // Staging copies the file into the outbox with the same size cap, and the staged
                // copy, not the source path, is what gets queued.
                var staged = StageLocalFileForOutbox(fi.FullName, maxBytes, out var stageReason);
                if (!staged.HasValue)
                    return (null, msgType, fi.Name, stageReason ?? "Could not stage '" + fi.Name + "' for upload.");

                return (staged, msgType, fi.Name, null);
            });

            var staged = local.Item1;
            var msgType = local.Item2;
            var originalName = local.Item3;
            var stageError = local.Item4;
            if (!staged.HasValue)
            {
                LastAttachmentStagingError = stageError ?? "Could not stage attachment.";
                return;
            }
            LastAttachmentStagingError = string.Empty;

            // The caption is trimmed and a null caption becomes empty. The displayed name is the
            // source file name, and the outbox's own original name is passed separately.
            await EnqueueOptimisticMessageAsync(
                dialog,
                msgType,
                caption?.Trim() ?? string.Empty,
                staged.Value.OutboxFilePath,
                originalName,
                staged.Value.FileSize,
                replyTo,
                quickTag,
                staged.Value.OriginalFileName);
        }

        /// <summary>
        /// Sends a recorded voice file as an AUDIO message. It returns false on any rejection,
        /// without setting LastAttachmentStagingError.
        /// </summary>
        public async Task<bool> SendVoiceMessageAsync(
            string filePath,
            int durationSeconds,
            DiscussMessageItem? replyTo = null,
            double[]? recordedWaveformBars = null,
            DiscussDialogItem? targetDialog = null)
        {
            var dlg = targetDialog ?? SelectedDialog;
            if (dlg == null || string.IsNullOrWhiteSpace(filePath) || _disposed || _authRejected || !_auth.HasAnyToken)
                return false;

            var trimmedPath = filePath.Trim();
            if (IsUncOrNetworkPath(trimmedPath))
                return false;

            ClearTypingStateOnSend(dlg);
            // The voice-recording indicator is turned off for the dialog before staging starts,
            // even if staging then fails.
            NotifyVoiceRecordingActivity(false, dlg);

            // Voice files are capped at 25 MiB, both in the size check and when staging.
            const long voiceMaxBytes = 25L * 1024 * 1024;
            var local = await Task.Run<((string OutboxFilePath, string OriginalFileName, long FileSize)?, string)>(() =>
            {
                var fi = new FileInfo(trimmedPath);
                if (!fi.Exists || fi.Length <= 0 || DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(fi.FullName))
                    return (null, string.Empty);
                if (fi.Length > voiceMaxBytes)
                    return (null, fi.Name);
                return (StageLocalFileForOutbox(fi.FullName, voiceMaxBytes), fi.Name);
            });

            var staged = local.Item1;
            var originalName = local.Item2;

            if (!staged.HasValue) return false;

            // Durations below one second are shown as 1s. For example, 0 gives the caption "🎙️
            // Voice memo (1s)".
            var durSec = Math.Max(1, durationSeconds);
            var voiceCaption = $"🎙️ Voice memo ({durSec}s)";

            await EnqueueOptimisticMessageAsync(
                dlg,
                "AUDIO",
                voiceCaption,
                staged.Value.OutboxFilePath,
                originalName,
                staged.Value.FileSize,
                replyTo,
                null,
                staged.Value.OriginalFileName,
                durSec,
                recordedWaveformBars);

            return true;
        }

        /// <summary>
        /// Sends every staged attachment in state to the selected dialog and returns how many were
        /// queued. Items that fail are skipped, so the count can be less than the number of items.
        /// </summary>
        public async Task<int> SendStagedBatchAsync(SendFilesBoxState state, DiscussMessageItem? replyTo = null)
        {
            if (state == null || state.Items.Count == 0 || SelectedDialog == null || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                return 0;
            }

            var dialog = SelectedDialog;
            // If the send box was opened for a different thread than the one now selected, nothing
            // is sent. This keeps files from going to the wrong chat.
            if (!string.IsNullOrWhiteSpace(state.TargetThreadId) &&
                !string.Equals(dialog.ThreadId, state.TargetThreadId, StringComparison.Ordinal))
            {
                LastAttachmentStagingError = "Active chat changed before sending staged files.";
                return 0;
            }

            ClearTypingStateOnSend(dialog);
            // One 12-hex-character token is shared by all items of this batch and passed to
            // ResolveItemQuickTag for each item.
            var batchToken = Guid.NewGuid().ToString("N")[..12];
            var trimmedCaption = state.Caption?.Trim() ?? string.Empty;
            // The item list is copied so that later changes to state.Items do not affect this
            // loop.
            var itemsSnapshot = state.Items.ToList();
            var compressImages = state.CompressImages;
            var sentCount = 0;
            // The error is cleared once here and then overwritten by each failing item, so after
            // the loop it holds the last failure only.
            LastAttachmentStagingError = string.Empty;

            for (var i = 0; i < itemsSnapshot.Count; i++)
            {
                var item = itemsSnapshot[i];
                if (item == null || string.IsNullOrWhiteSpace(item.SourceFilePath))
                {
                    continue;
                }

                // An item whose temp copy is still being written is awaited first. A failure there
                // is only logged, and the file-existence check below then decides the outcome.
                if (item.PendingTempWriteTask != null)
                {
                    try { await item.PendingTempWriteTask; } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "send_staged_batch_async", ex); }
                }

                var msgType = state.ResolveEffectiveMessageType(item);
                var quickTag = state.ResolveItemQuickTag(item, batchToken);

                var local = await Task.Run<((string OutboxFilePath, string OriginalFileName, long FileSize)?, string, string?)>(() =>
                {
                    if (!File.Exists(item.SourceFilePath))
                    {
                        return (null, item.FileName, "'" + item.FileName + "' could not be read from disk.");
                    }

                    var uploadSourcePath = item.SourceFilePath;
                    var uploadOriginalFileName = !string.IsNullOrWhiteSpace(item.FileName)
                        ? item.FileName
                        : Path.GetFileName(item.SourceFilePath);

                    // Compression is tried only for IMAGE items that can be compressed and only
                    // when the batch asks for it. On success the upload path and name switch to
                    // the returned ones, which may be the unchanged source.
                    if (msgType == "IMAGE" && compressImages && item.IsCompressibleImage)
                    {
                        var (compressedPath, compressedName, compressionError) =
                            TryPrepareCompressedPhotoUpload(item, uploadOriginalFileName);
                        if (!string.IsNullOrWhiteSpace(compressionError))
                        {
                            return (null, compressedName, compressionError);
                        }

                        uploadSourcePath = compressedPath;
                        uploadOriginalFileName = compressedName;
                    }

                    if (string.IsNullOrWhiteSpace(uploadSourcePath) || IsUncOrNetworkPath(uploadSourcePath))
                    {
                        return (null, uploadOriginalFileName, "Network share (UNC) paths are not supported directly — copy the file locally first.");
                    }

                    var resolved = Path.GetFullPath(uploadSourcePath.Trim());
                    var fi = new FileInfo(resolved);
                    if (!fi.Exists || fi.Length <= 0 || DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(resolved))
                        return (null, uploadOriginalFileName, "File is missing, empty, or an untrusted symbolic link.");
                    // Both the file on disk and the display name must have an allowed extension.
                    // After compression both end in .jpg.
                    if (!DiscussAttachmentPolicy.IsAllowedUploadExtension(fi.Extension) ||
                        !DiscussAttachmentPolicy.IsAllowedUploadExtension(Path.GetExtension(uploadOriginalFileName)))
                        return (null, uploadOriginalFileName, "File type '" + fi.Extension + "' is blocked by security policy.");

                    const long videoUploadMax = 128L * 1024 * 1024;
                    const long standardUploadMax = 500L * 1024 * 1024;
                    var maxBytes = msgType == "VIDEO" ? videoUploadMax : standardUploadMax;
                    if (fi.Length > maxBytes)
                        return (null, uploadOriginalFileName, $"'{uploadOriginalFileName}' exceeds the {(maxBytes / 1048576)} MB upload limit.");

                    var staged = StageLocalFileForOutbox(fi.FullName, maxBytes, out var stageReason);
                    if (!staged.HasValue)
                        return (null, uploadOriginalFileName, stageReason ?? "Could not stage '" + uploadOriginalFileName + "' for upload.");

                    return (staged, uploadOriginalFileName, null);
                });

                var staged = local.Item1;
                var originalName = local.Item2;
                var stageError = local.Item3;

                if (!staged.HasValue)
                {
                    if (!string.IsNullOrWhiteSpace(stageError))
                    {
                        LastAttachmentStagingError = stageError;
                    }

                    continue;
                }

                // The caption and reply target go with the first item that is queued only, so a
                // multi-file batch shows them once rather than on every file.
                var messageCaption = sentCount == 0 ? trimmedCaption : string.Empty;
                var messageReplyTo = sentCount == 0 ? replyTo : null;
                await EnqueueOptimisticMessageAsync(
                    dialog,
                    msgType,
                    messageCaption,
                    staged.Value.OutboxFilePath,
                    originalName,
                    staged.Value.FileSize,
                    messageReplyTo,
                    quickTag,
                    staged.Value.OriginalFileName);
                sentCount++;
            }

            return sentCount;
        }

        /// <summary>
        /// Decides whether a staged photo needs re-encoding and, if it does, writes a JPEG copy
        /// into a new staged upload path. It returns the path and name to upload, or empty path,
        /// original name and an error text. A null error means success, and any exception becomes a
        /// generic failure.
        /// </summary>
        internal (string FilePath, string FileName, string Error) TryPrepareCompressedPhotoUpload(
            DiscussStagedAttachmentItem item,
            string originalDisplayName)
        {
            try
            {
                if (IsUncOrNetworkPath(item.SourceFilePath))
                    return (string.Empty, originalDisplayName, "Network share (UNC) paths are not supported directly — copy the file locally first.");

                var sourcePath = Path.GetFullPath(item.SourceFilePath.Trim());
                var sourceFile = new FileInfo(sourcePath);
                if (!sourceFile.Exists)
                {
                    return (string.Empty, originalDisplayName, "'" + originalDisplayName + "' could not be read from disk.");
                }

                if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(sourcePath))
                    return (string.Empty, originalDisplayName, "File is missing, empty, or an untrusted symbolic link.");

                var ext = Path.GetExtension(sourceFile.FullName).ToLowerInvariant();

                string compressedPath;
                FileInfo compressedFile;
                string fileNameForUpload;

                using (var sourceStream = new FileStream(sourceFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The symlink check is repeated now that the source is open.
                    if (DiscussAttachmentPolicy.IsBlockedSymlinkOrJunction(sourcePath))
                        return (string.Empty, originalDisplayName, "File is missing, empty, or an untrusted symbolic link.");
                    int sourcePixelWidth = item.PixelWidth;
                    int sourcePixelHeight = item.PixelHeight;
                    int exifOrientation = 1;

                    try
                    {
                        // DelayCreation reads only the header and metadata. The true pixel size
                        // replaces the item's stored size when positive, and the EXIF orientation
                        // is read from the first frame.
                        var decoder = BitmapDecoder.Create(sourceStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                        if (decoder.Frames.Count > 0)
                        {
                            var frame = decoder.Frames[0];
                            if (frame.PixelWidth > 0 && frame.PixelHeight > 0)
                            {
                                sourcePixelWidth = frame.PixelWidth;
                                sourcePixelHeight = frame.PixelHeight;
                            }

                            exifOrientation = MediaOrientationHelper.ReadExifOrientation(frame.Metadata as BitmapMetadata);
                        }
                    }
                    catch
                    {
                        return (string.Empty, originalDisplayName, "'" + originalDisplayName + "' is not a valid readable image.");
                    }

                    // Each side is limited to 16384 pixels and the area to 64,000,000. For
                    // example, 10000×7000 is 70,000,000 pixels and is rejected even though both
                    // sides are within range.
                    if (sourcePixelWidth <= 0 || sourcePixelHeight <= 0 ||
                        sourcePixelWidth > 16384 || sourcePixelHeight > 16384 ||
                        (long)sourcePixelWidth * sourcePixelHeight > 64000000L)
                    {
                        return (string.Empty, originalDisplayName, "'" + originalDisplayName + "' image dimensions exceed safe upload limits.");
                    }

                    // Re-encoding is forced for .bmp and .jfif, for any side over 1920, for any
                    // EXIF orientation other than normal (1), and for PNGs over 512 KiB. A
                    // 1200×800 JPEG with orientation 1 is uploaded unchanged.
                    var shouldCompress = string.Equals(ext, ".bmp", StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(ext, ".jfif", StringComparison.OrdinalIgnoreCase)
                                         || sourcePixelWidth > 1920 || sourcePixelHeight > 1920 || exifOrientation > 1
                                         || (string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase)
                                             && sourceStream.Length > 512L * 1024);
                    if (!shouldCompress)
                    {
                        return (sourceFile.FullName, originalDisplayName, null);
                    }

                    compressedPath = CreateStagedUploadPath(".jpg");
                    if (string.IsNullOrWhiteSpace(compressedPath))
                    {
                        return (string.Empty, originalDisplayName, "Could not prepare temporary upload file for '" + originalDisplayName + "'.");
                    }

                    // The stream is rewound because the header decoder above has already read from
                    // it.
                    sourceStream.Position = 0;

                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes everything before the stream is closed at the end of the
                    // using block.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

                    // Only the longer side is set, so the decoder keeps the aspect ratio. For
                    // example, 4000×3000 decodes to 1920×1440, 1000×3000 decodes to 640×1920, and
                    // a square 2000×2000 uses the width branch and becomes 1920×1920.
                    if (sourcePixelWidth >= sourcePixelHeight && sourcePixelWidth > 1920)
                    {
                        bitmap.DecodePixelWidth = 1920;
                    }
                    else if (sourcePixelHeight > sourcePixelWidth && sourcePixelHeight > 1920)
                    {
                        bitmap.DecodePixelHeight = 1920;
                    }

                    bitmap.StreamSource = sourceStream;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    // Orientation is applied to the pixels so the JPEG, which carries no metadata
                    // from this encoder, displays upright.
                    var displaySource = MediaOrientationHelper.ApplyExifOrientation(bitmap, exifOrientation);
                    if (!displaySource.IsFrozen && displaySource.CanFreeze)
                    {
                        displaySource.Freeze();
                    }

                    using (var outputStream = new FileStream(compressedPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // The image is re-encoded as a single JPEG frame at quality 85.
                        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                        encoder.Frames.Add(BitmapFrame.Create(displaySource));
                        encoder.Save(outputStream);
                    }
                }

                compressedFile = new FileInfo(compressedPath);
                if (!compressedFile.Exists || compressedFile.Length <= 0)
                {
                    return (string.Empty, originalDisplayName, "Could not encode compressed image for '" + originalDisplayName + "'.");
                }

                // A temporary staged source is deleted once the compressed copy exists, because
                // the upload now uses the copy. A failed delete is logged and ignored.
                if (item.IsTemporaryStagedFile)
                {
                    try
                    {
                        File.Delete(sourceFile.FullName);
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "internal_delete_file", ex);
                    }
                }

                var sourceNameNoExt = Path.GetFileNameWithoutExtension(originalDisplayName);
                // The upload name keeps the original base name with a .jpg extension, for example
                // "scan.bmp" becomes "scan.jpg". A name with no base becomes "photo.jpg".
                fileNameForUpload = string.IsNullOrWhiteSpace(sourceNameNoExt) ? "photo.jpg" : sourceNameNoExt + ".jpg";

                return (compressedPath, fileNameForUpload, null);
            }
            catch
            {
                return (string.Empty, originalDisplayName, "Could not process image '" + originalDisplayName + "' for upload.");
            }
        }

        /// <summary>
        /// When the user was marked as typing, the flag is cleared, the idle time is recorded and
        /// an "idle" activity is sent for the thread. The peer username is included only for direct
        /// messages. The activity send is not awaited, so the message send does not wait on it.
        /// </summary>
        private void ClearTypingStateOnSend(DiscussDialogItem dlg)
        {
            if (_isCurrentlyTyping)
            {
                _isCurrentlyTyping = false;
                _lastIdleSentMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _realtime.SendDiscussionActivityAsync(dlg.ThreadId, dlg.ProjectFile, dlg.TaskId, "idle", dlg.IsDirectMessage ? dlg.PeerUsername : string.Empty);
            }
        }
    }
}
