/*
 * Runs the client's send-side session logic. It sends typing, recording and idle activity events
 * with throttling, and puts outgoing messages on screen, in the thread history cache, in the
 * write-ahead outbox log and in the outbox queue. It also starts, restarts and stops the
 * background outbox worker, puts failed records back in the queue, and merges follow-up messages
 * produced by the server. `_outboxSync` guards the queue and `_outboxCts`, while `_historySync`
 * guards `_historyCache`. After each await, `_sessionGeneration` is read again so that work begun
 * in an older session is dropped. Each record is appended to the log before it goes into the
 * queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    /// <summary>
    /// Manages 2-way WebSockets for a logged-in Discuss session and coordinates reactive models.
    /// </summary>
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>
        /// While the text is non-blank, sends "typing" at most once every 2800 ms per thread;
        /// clearing the text sends one "idle". Example: keystrokes at 0, 1000 and 3000 ms send
        /// "typing" at 0 and 3000 only.
        /// </summary>
        public void NotifyComposerTextChanged(string text)
        {
            var dialog = SelectedDialog;
            // Leaves `_isCurrentlyTyping` as it is when it returns early, so a stale true can
            // outlast a logout.
            if (dialog == null || !_auth.HasAnyToken || _authRejected) return;

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bool hasText = !string.IsNullOrWhiteSpace(text);
            // Only direct messages name the peer; group threads send an empty peer.
            string peerUser = dialog.IsDirectMessage ? dialog.PeerUsername : string.Empty;

            if (hasText)
            {
                // Switching to another thread forces a fresh "typing" event even inside the 2800
                // ms window.
                bool threadChanged = !string.Equals(_lastActivityThreadId, dialog.ThreadId, StringComparison.OrdinalIgnoreCase);
                if (!_isCurrentlyTyping || threadChanged || (now - _lastTypingSentMs) >= 2800)
                {
                    _isCurrentlyTyping = true;
                    _lastActivityThreadId = dialog.ThreadId;
                    _lastTypingSentMs = now;
                    // Fire-and-forget: the task is discarded, so send failures never reach the
                    // caller.
                    _ = _realtime.SendDiscussionActivityAsync(dialog.ThreadId, dialog.ProjectFile, dialog.TaskId, "typing", peerUser);
                }
            }
            else
            {
                if (_isCurrentlyTyping)
                {
                    _isCurrentlyTyping = false;
                    // Sends "idle" if a typing event went out after the last idle, or if either
                    // 900 ms have passed since the last idle or 900 ms since the last typing event.
                    if (_lastTypingSentMs >= _lastIdleSentMs || (now - _lastIdleSentMs) >= 900 || (now - _lastTypingSentMs) >= 900)
                    {
                        _lastIdleSentMs = now;
                        _ = _realtime.SendDiscussionActivityAsync(dialog.ThreadId, dialog.ProjectFile, dialog.TaskId, "idle", peerUser);
                    }
                }
            }
        }

        /// <summary>
        /// Works like the composer path, but `targetDialog` lets a recording belong to a dialog
        /// other than the selected one.
        /// </summary>
        public void NotifyVoiceRecordingActivity(bool isRecording, DiscussDialogItem? targetDialog = null)
        {
            var dialog = targetDialog ?? SelectedDialog;
            // Unlike the typing path, this clears the recording flag on every early exit, so the
            // next recording start always sends an event.
            if (dialog == null || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                _isCurrentlyRecordingVoice = false;
                return;
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string peerUser = dialog.IsDirectMessage ? dialog.PeerUsername : string.Empty;

            if (isRecording)
            {
                bool threadChanged = !string.Equals(_lastRecordingThreadId, dialog.ThreadId, StringComparison.OrdinalIgnoreCase);
                if (!_isCurrentlyRecordingVoice || threadChanged || (now - _lastRecordingActivitySentMs) >= 2800)
                {
                    _isCurrentlyRecordingVoice = true;
                    _lastRecordingThreadId = dialog.ThreadId;
                    _lastRecordingActivitySentMs = now;
                    _ = _realtime.SendDiscussionActivityAsync(dialog.ThreadId, dialog.ProjectFile, dialog.TaskId, "recording", peerUser);
                }
            }
            else
            {
                if (_isCurrentlyRecordingVoice)
                {
                    _isCurrentlyRecordingVoice = false;
                    // Stopping a recording sends "idle" with no 900 ms throttle. It also stamps
                    // `_lastIdleSentMs`, which then throttles a typing-idle that follows soon
                    // after.
                    _lastIdleSentMs = now;
                    _ = _realtime.SendDiscussionActivityAsync(dialog.ThreadId, dialog.ProjectFile, dialog.TaskId, "idle", peerUser);
                }
            }
        }

        /// <summary>
        /// Decides whether a failed outbox record may be queued again; null records are never
        /// retried.
        /// </summary>
        internal static bool IsTransientOutboxFailure(OutboxWalRecord rec)
        {
            if (rec == null) return false;
            // Matches lower-cased substrings of `LastError`, so a null or empty error counts as
            // transient.
            string err = (rec.LastError ?? string.Empty).ToLowerInvariant();

            // Substring checks catch any text containing these words or codes. For example, any
            // error mentioning "missing" is treated as permanent.
            if (err.Contains("unauthorized") || err.Contains("forbidden") || err.Contains("401") || err.Contains("403") ||
                err.Contains("aborted") || err.Contains("missing") || err.Contains("untrusted"))
            {
                return false;
            }

            // An attachment that was never uploaded (no `MediaUrl`) and whose local file is gone
            // cannot be resent. Once `MediaUrl` is set, the local file no longer matters.
            if (!string.IsNullOrWhiteSpace(rec.LocalFilePath) && string.IsNullOrWhiteSpace(rec.MediaUrl) && !File.Exists(rec.LocalFilePath!))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// After a reconnect, moves stored Failed records that pass the checks below back into the
        /// queue as Sending.
        /// </summary>
        public async Task RetryTransientFailedOutboxOnReconnectAsync()
        {
            if (_disposed || _authRejected || !_auth.HasAnyToken) return;
            // Captures the session generation before the await. If it has changed after the load,
            // a logout or new session happened meanwhile and the loaded records are dropped.
            int gen = Volatile.Read(ref _sessionGeneration);
            try
            {
                var pending = await _storage.LoadPendingOutboxAsync();
                if (pending.Count == 0 || gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected) return;

                var promoted = new List<OutboxWalRecord>();
                lock (_outboxSync)
                {
                    // `HashSet.Add` returns false for an id already queued or already promoted
                    // here, so each LocalTempId goes into the queue at most once.
                    var inQueue = new HashSet<string>(_outboxQueue.Select(r => r.LocalTempId), StringComparer.Ordinal);
                    foreach (var p in pending)
                    {
                        // Only records with fewer than 3 retries qualify. `RetryCount` is not
                        // changed here.
                        if (p.State == MessageDeliveryState.Failed && p.RetryCount < 3 && IsTransientOutboxFailure(p) && inQueue.Add(p.LocalTempId))
                        {
                            p.State = MessageDeliveryState.Sending;
                            p.LastError = string.Empty;
                            _outboxQueue.Add(p);
                            promoted.Add(p);
                        }
                    }
                    if (promoted.Count > 0)
                    {
                        // Starts the worker while still holding `_outboxSync`, as
                        // `EnsureOutboxWorkerRunningLocked` requires.
                        EnsureOutboxWorkerRunningLocked();
                    }
                }

                if (promoted.Count == 0) return;

                // Cached items are found under `_historySync` but are only changed later on the UI
                // thread.
                var cachedItemsToReset = new List<DiscussMessageItem>();
                foreach (var rec in promoted)
                {
                    // The Sending state is written to the log before the worker is released, so a
                    // restart sees the record as sending, not failed.
                    await AppendWalSafeAsync(rec);
                    lock (_historySync)
                    {
                        if (_historyCache.TryGetValue(rec.ThreadId, out var list))
                        {
                            var ci = list.FirstOrDefault(m => string.Equals(m.LocalTempId, rec.LocalTempId, StringComparison.Ordinal));
                            if (ci != null)
                            {
                                cachedItemsToReset.Add(ci);
                            }
                        }
                    }
                    // Releases `_outboxSignal` once for each promoted record.
                    _outboxSignal.Release();
                }

                // Resets both the cached items and any matching rows in `ActiveMessages`; an
                // object present in both lists is simply set twice.
                PostUi(() =>
                {
                    foreach (var ci in cachedItemsToReset)
                    {
                        ci.DeliveryState = MessageDeliveryState.Sending;
                        ci.ErrorMessage = string.Empty;
                    }
                    foreach (var rec in promoted)
                    {
                        foreach (var msg in ActiveMessages)
                        {
                            if (string.Equals(msg.LocalTempId, rec.LocalTempId, StringComparison.Ordinal))
                            {
                                msg.DeliveryState = MessageDeliveryState.Sending;
                                msg.ErrorMessage = string.Empty;
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "retry_transient_failed_outbox_on_reconnect_async", ex);
            }
        }

        /// <summary>
        /// Manual retry of one Failed message. It only acts while a dialog is selected and the
        /// session is authenticated.
        /// </summary>
        public async Task RetryFailedMessageAsync(DiscussMessageItem msg)
        {
            if (msg == null || msg.DeliveryState != MessageDeliveryState.Failed || SelectedDialog == null || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                return;
            }
            int gen = Volatile.Read(ref _sessionGeneration);

            // For the self "saved messages" thread, a message stored under another thread id is
            // rebound to the selected thread, and to its task when one is set.
            if (SelectedDialog.EffectiveIsSavedMessages &&
                DiscussDialogItem.IsSelfDirectThreadId(SelectedDialog.ThreadId) &&
                !string.Equals(msg.ThreadId, SelectedDialog.ThreadId, StringComparison.OrdinalIgnoreCase))
            {
                msg.ThreadId = SelectedDialog.ThreadId;
                if (!string.IsNullOrWhiteSpace(SelectedDialog.TaskId))
                {
                    msg.TaskId = SelectedDialog.TaskId;
                }
            }

            // Clears any schedule so the retried message is sent at once.
            msg.ScheduledAtMs = 0;
            msg.DeliveryState = MessageDeliveryState.Sending;
            msg.ErrorMessage = string.Empty;

            var sha = msg.LocalFileSha256;
            if (string.IsNullOrWhiteSpace(sha) && !string.IsNullOrWhiteSpace(msg.LocalFilePath))
            {
                try
                {
                    var baseDir = Path.GetFullPath(StagedUploadsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string candidate = Path.GetFullPath(msg.LocalFilePath.Trim());
                    if (candidate.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        sha = ComputeFileSha256Hex(candidate);
                        msg.LocalFileSha256 = sha;
                    }
                }
                catch (Exception ex)
                {
                    // If hashing fails, the retry goes on with an empty hash.
                    DiscussDiagnosticLogger.TraceSwallowed("session", "retry_failed_message_async", ex);
                }
            }

            // Builds a new record with `TaskName` and `Wbs` taken from the selected dialog.
            // `CreatedAtMs` keeps the original send time, while `CreatedAtUtc` is now.
            var rec = new OutboxWalRecord
            {
                LocalTempId = msg.LocalTempId,
                ThreadId = msg.ThreadId,
                ProjectFile = msg.ProjectFile,
                TaskId = msg.TaskId,
                TaskName = SelectedDialog.TaskName,
                Wbs = SelectedDialog.Wbs,
                MessageType = msg.MessageType,
                Content = msg.Content,
                LocalFilePath = msg.LocalFilePath,
                LocalFileSha256 = sha ?? string.Empty,
                MediaUrl = msg.MediaUrl,
                FileName = msg.FileName,
                FileSizeBytes = msg.FileSizeBytes,
                AudioDurationSeconds = msg.AudioDurationSeconds,
                QuickTag = msg.QuickTag,
                CreatedAtUtc = DateTime.UtcNow,
                CreatedAtMs = msg.CreatedAt,
                State = MessageDeliveryState.Sending,
                ReplyToId = msg.ReplyToId,
                ReplyToSender = msg.ReplyToSender,
                ReplyToContent = msg.ReplyToContent,
                IsSilent = msg.IsSilent,
                ScheduledAtMs = 0,
                SubmissionId = msg.SubmissionId
            };
            // The record is written to the log before it goes into the queue, so a crash after
            // this point still leaves it in the outbox.
            await AppendWalSafeAsync(rec);
            if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
            {
                return;
            }

            lock (_outboxSync)
            {
                if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
                {
                    return;
                }
                // Skips adding a second queue entry with the same id, but still ensures the worker
                // runs and releases the signal.
                if (!_outboxQueue.Any(r => string.Equals(r.LocalTempId, rec.LocalTempId, StringComparison.Ordinal)))
                {
                    _outboxQueue.Add(rec);
                }
                EnsureOutboxWorkerRunningLocked();
            }
            _outboxSignal.Release();
        }

        /// <summary>
        /// Optimistic send: shows the message at once as Sending, caches it, logs it, and then
        /// queues it for the worker.
        /// </summary>
        private async Task EnqueueOptimisticMessageAsync(
            DiscussDialogItem dialog,
            string messageType,
            string content,
            string? localFilePath,
            string? fileName,
            long fileSize,
            DiscussMessageItem? replyTo = null,
            string? quickTag = null,
            string? localFileSha256 = null,
            int audioDurationSeconds = 0,
            double[]? recordedWaveformBars = null,
            bool isSilent = false,
            long scheduledAtMs = 0,
            int? submissionId = null,
            FieldProgressCardInfo? optimisticProgressCard = null)
        {
            if (_disposed || _authRejected || !_auth.HasAnyToken)
            {
                return;
            }

            int gen = Volatile.Read(ref _sessionGeneration);
            InvalidateThreadCalendarCache(dialog.ThreadId);

            // If the selected thread is showing older history, away from the latest messages, it
            // first jumps back so the new message joins the loaded timeline. The generation check
            // afterwards drops the send if the session changed during the jump.
            if (_isDetachedFromLatestByThread.TryGetValue(dialog.ThreadId, out bool isDetached) && isDetached && string.Equals(_selectedThreadId, dialog.ThreadId, StringComparison.OrdinalIgnoreCase))
            {
                await JumpBackToLatestAsync();
                if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected) return;
            }


            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Builds "tmp_" plus a 13-digit millisecond time plus "_" to make 18 characters;
            // cutting to 24 keeps only the first 6 hex digits of the GUID.
            var tempId = $"tmp_{nowMs}_{Guid.NewGuid():N}".Substring(0, 24);
            string senderName = string.IsNullOrWhiteSpace(_auth.Username) ? "Me" : _auth.Username!;
            // A reply is linked only when its target has a server id above 0. Otherwise the reply
            // sender and snippet are left blank.
            long? replyToId = (replyTo != null && replyTo.Id > 0) ? replyTo.Id : null;
            string replyToSender = replyTo != null && !string.IsNullOrWhiteSpace(replyTo.Sender) ? replyTo.Sender : string.Empty;
            string replyToSnippet = replyTo != null ? DiscussMessageItem.BuildReplyPreviewSnippet(replyTo) : string.Empty;

            var msg = new DiscussMessageItem
            {
                Id = 0,
                LocalTempId = tempId,
                ThreadId = dialog.ThreadId,
                ProjectFile = dialog.ProjectFile,
                TaskId = dialog.TaskId,
                Sender = senderName,
                SenderRole = _auth.Role,
                MessageType = messageType,
                Content = content,
                LocalFilePath = localFilePath ?? string.Empty,
                LocalFileSha256 = localFileSha256 ?? string.Empty,
                FileName = fileName ?? string.Empty,
                FileSizeBytes = fileSize,
                AudioDurationSeconds = audioDurationSeconds,
                QuickTag = quickTag ?? string.Empty,
                CreatedAt = nowMs,
                IsOwnMessage = true,
                IsSilent = isSilent,
                ScheduledAtMs = scheduledAtMs > nowMs ? scheduledAtMs : 0,
                DeliveryState = MessageDeliveryState.Sending,
                ReplyToId = replyToId,
                ReplyToSender = replyToId.HasValue ? replyToSender : string.Empty,
                ReplyToContent = replyToId.HasValue ? replyToSnippet : string.Empty,
                SubmissionId = submissionId,
                ProgressCard = optimisticProgressCard
            };
            if (CanCurrentUserApproveFieldProgress)
            {
                msg.SetProgressCardActionPermissions(true, true);
            }

            if (replyTo != null && replyToId.HasValue)
            {
                msg.ApplyReplyTargetMedia(replyTo);
            }

            if (recordedWaveformBars != null)
            {
                msg.SetRecordedWaveformBars(recordedWaveformBars);
            }

            // Adds the message to the thread's cached history, creating the list if needed, then
            // trims the list and marks the thread as recently used.
            lock (_historySync)
            {
                if (!_historyCache.TryGetValue(dialog.ThreadId, out var list))
                {
                    list = new List<DiscussMessageItem>();
                    _historyCache[dialog.ThreadId] = list;
                }
                list.Add(msg);
                TrimThreadMessagesLocked(list, false);
                TouchHistoryLruLocked(dialog.ThreadId);
            }

            // On the UI thread: for the open thread it clears unread and the divider, appends the
            // message, and asks to scroll to the bottom. Every dialog it touches moves to the top.
            PostUi(() =>
            {
                if (_disposed || _authRejected) return;
                ApplyMessageToDialogSummary(dialog, msg, true);
                if (string.Equals(_selectedThreadId, dialog.ThreadId, StringComparison.OrdinalIgnoreCase))
                {
                    if (dialog.UnreadCount > 0)
                    {
                        dialog.UnreadCount = 0;
                        MarkThreadReadWithBookkeeping(dialog.ThreadId, msg.CreatedAt);
                    }
                    DismissUnreadDividerForThread(dialog.ThreadId);
                    ActiveMessages.Add(msg);
                    HydrateThumbnailIfNeeded(msg, false, 720);
                    RefreshActiveTimelinePresentationOnUi(msg);
                    ScrollToBottomRequested?.Invoke(this, new DiscussScrollRequest(msg, true, DiscussScrollTargetKind.Bottom));
                }
                PromoteDialogToTopOnUi(dialog);
                HydrateDialogThumbnailIfNeeded(dialog);
            });

            NotifyThreadMessageUpdated(dialog.ThreadId, msg, false);

            var walRec = new OutboxWalRecord
            {
                LocalTempId = tempId,
                ThreadId = dialog.ThreadId,
                ProjectFile = dialog.ProjectFile,
                TaskId = dialog.TaskId,
                TaskName = dialog.TaskName,
                Wbs = dialog.Wbs,
                MessageType = messageType,
                Content = content,
                LocalFilePath = localFilePath ?? string.Empty,
                LocalFileSha256 = localFileSha256 ?? string.Empty,
                MediaUrl = string.Empty,
                FileName = fileName ?? string.Empty,
                FileSizeBytes = fileSize,
                AudioDurationSeconds = audioDurationSeconds,
                QuickTag = quickTag ?? string.Empty,
                CreatedAtUtc = DateTime.UtcNow,
                CreatedAtMs = nowMs,
                State = MessageDeliveryState.Sending,
                ReplyToId = replyToId,
                ReplyToSender = replyToId.HasValue ? replyToSender : string.Empty,
                ReplyToContent = replyToId.HasValue ? replyToSnippet : string.Empty,
                IsSilent = isSilent,
                ScheduledAtMs = scheduledAtMs > nowMs ? scheduledAtMs : 0,
                SubmissionId = submissionId
            };

            // The log is written after the UI is updated, so the message shows without waiting on
            // storage.
            await AppendWalSafeAsync(walRec);

            // The generation is checked both before and inside the lock, so a worker stop or a
            // session change that takes the lock between them cannot leave a stale record queued.
            if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
            {
                return;
            }

            lock (_outboxSync)
            {
                if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
                {
                    return;
                }
                _outboxQueue.Add(walRec);
                EnsureOutboxWorkerRunningLocked();
            }
            _outboxSignal.Release();
        }

        /// <summary>
        /// Caller must hold `_outboxSync`. It starts a worker only when `_outboxCts` is null, and
        /// passes the session and outbox generations so the worker can tell when it has been
        /// superseded.
        /// </summary>
        private void EnsureOutboxWorkerRunningLocked()
        {
            if (_disposed || _authRejected || _outboxCts != null) return;
            int sGen = Volatile.Read(ref _sessionGeneration);
            int oGen = Interlocked.Increment(ref _outboxGeneration);
            var cts = new CancellationTokenSource();
            _outboxCts = cts;
            var ct = cts.Token;
            // The same token is passed to `Task.Run`, so a cancel issued before the task starts
            // keeps it from running at all.
            _ = Task.Run(() => RunOutboxWorkerAsync(sGen, oGen, ct), ct);
        }

        /// <summary>
        /// Restarts the worker: stops any current one, then starts a fresh one under a single lock.
        /// </summary>
        private void StartOutboxWorker()
        {
            lock (_outboxSync)
            {
                StopOutboxWorkerLocked();
                EnsureOutboxWorkerRunningLocked();
            }
        }

        private void StopOutboxWorker()
        {
            lock (_outboxSync)
            {
                StopOutboxWorkerLocked();
            }
        }

        private void StopOutboxWorkerLocked()
        {
            // Bumping the generation first marks any running worker as superseded even before it
            // sees the cancel. Nulling `_outboxCts` lets `EnsureOutboxWorkerRunningLocked` start a
            // new one.
            Interlocked.Increment(ref _outboxGeneration);
            try { _outboxCts?.Cancel(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "stop_outbox_worker_locked_cancel", ex); }
            try { _outboxCts?.Dispose(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "stop_outbox_worker_locked_dispose", ex); }
            _outboxCts = null;
        }

        /// <summary>
        /// Merges a message produced by the server into the cache, the open timeline and storage,
        /// marked as Sent.
        /// </summary>
        private void IngestServerFollowUpMessage(string threadId, DiscussMessageItem followUp)
        {
            if (followUp == null || string.IsNullOrWhiteSpace(threadId) || _disposed || _authRejected) return;
            // The message's own thread id wins over the argument; the argument is only a fallback.
            var cleanTid = !string.IsNullOrWhiteSpace(followUp.ThreadId) ? followUp.ThreadId : threadId;
            followUp.ThreadId = cleanTid;
            followUp.DeliveryState = MessageDeliveryState.Sent;
            if (followUp.Id > 0)
            {
                // Only messages with a server id are recorded as committed.
                RecordRecentlyCommittedMessageId(cleanTid, followUp.Id);
            }

            bool added = false;
            lock (_historySync)
            {
                if (!_historyCache.TryGetValue(cleanTid, out var list))
                {
                    list = new List<DiscussMessageItem>();
                    _historyCache[cleanTid] = list;
                }
                // Skips the message if the cache already holds the same server id, or the same
                // non-blank LocalTempId.
                if (!list.Any(m => (followUp.Id > 0 && m.Id == followUp.Id) || (!string.IsNullOrWhiteSpace(followUp.LocalTempId) && string.Equals(m.LocalTempId, followUp.LocalTempId, StringComparison.Ordinal))))
                {
                    list.Add(followUp);
                    TrimThreadMessagesLocked(list, false);
                    TouchHistoryLruLocked(cleanTid);
                    added = true;
                }
            }

            // Duplicates stop here, so the UI and storage are touched only for new messages.
            if (!added) return;

            PostUi(() =>
            {
                if (_disposed || _authRejected) return;
                if (string.Equals(_selectedThreadId, cleanTid, StringComparison.OrdinalIgnoreCase))
                {
                    // Checks again for duplicates against `ActiveMessages`, which may already hold
                    // the message from another path.
                    if (!ActiveMessages.Any(m => (followUp.Id > 0 && m.Id == followUp.Id) || (!string.IsNullOrWhiteSpace(followUp.LocalTempId) && string.Equals(m.LocalTempId, followUp.LocalTempId, StringComparison.Ordinal))))
                    {
                        ActiveMessages.Add(followUp);
                        HydrateThumbnailIfNeeded(followUp, false, 720);
                        RefreshActiveTimelinePresentationOnUi(null);
                        ScrollToBottomRequested?.Invoke(this, new DiscussScrollRequest(followUp, false, DiscussScrollTargetKind.Bottom));
                    }
                }
            });

            // Storage write is fire-and-forget, and its outcome is not observed.
            _ = _storage.UpsertMessagesAsync(cleanTid, new[] { followUp }, true);
        }
    }
}
