/*
 * Sends queued outbox records one at a time and forwards a pending forward draft to the
 * conversation being viewed. A background worker waits on a signal and picks the first due Queued
 * record from the shared queue under _outboxSync. It hands that record to the dispatcher, which
 * uploads any staged attachment with throttled progress, sends the message, reconciles the server
 * reply and deletes the record. After each await the code compares the session and outbox
 * generation counters, so a worker from a replaced session or outbox stops without changing state.
 * Failures and timeouts mark the record Failed, remove it from the queue and append it to the
 * write-ahead log.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    private async Task RunOutboxWorkerAsync(int sessionGen, int outboxGen, CancellationToken ct)
    {
        try
        {
        // A waitMs of -1 means wait for a signal with no timeout, and a positive value means also
        // wake when the earliest scheduled record falls due.
        var waitMs = -1;
        while (!ct.IsCancellationRequested && !_disposed && !_authRejected
            && sessionGen == Volatile.Read(ref _sessionGeneration)
            && outboxGen == Volatile.Read(ref _outboxGeneration))
        {
            try
            {
                if (waitMs < 0)
                    await _outboxSignal.WaitAsync(ct);
                else
                    await _outboxSignal.WaitAsync(waitMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Reset, so the next wait is signal-only unless the scan below finds a record
            // scheduled in the future.
            waitMs = -1;
            // Drains every due record before sleeping again, because each dispatch normally takes
            // its record out of the queue, whether it succeeds or fails.
            while (!ct.IsCancellationRequested && !_disposed && !_authRejected
                && sessionGen == Volatile.Read(ref _sessionGeneration)
                && outboxGen == Volatile.Read(ref _outboxGeneration))
            {
                OutboxWalRecord? next;
                var earliestFutureDue = 0L;
                // Picks the first Sending (not yet sent) record, in queue order, that has no schedule (zero or
                // less) or whose time has passed. For example, with nowMs 10,000, a record
                // scheduled at 12,000 is skipped and earliestFutureDue becomes 12,000.
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                lock (_outboxSync)
                {
                    next = null;
                    foreach (var rec in _outboxQueue)
                    {
                        if (rec.State != MessageDeliveryState.Sending)
                            continue;
                        if (rec.ScheduledAtMs <= 0 || rec.ScheduledAtMs <= nowMs)
                        {
                            next = rec;
                            break;
                        }

                        if (earliestFutureDue <= 0 || rec.ScheduledAtMs < earliestFutureDue)
                            earliestFutureDue = rec.ScheduledAtMs;
                    }
                }

                if (next == null)
                {
                    // Future records are always later than nowMs, so this only breaks when no
                    // Queued record exists at all (earliestFutureDue is still 0). The worker then
                    // waits for a signal only.
                    if (earliestFutureDue <= nowMs)
                        break;

                    // For example, with earliest 12,000 and now 10,000 the wait is 2,000 ms. The
                    // clamp keeps it at 50 ms or more, and at GlobalSearchCatalogTtlMs or less.
                    waitMs = (int)Math.Clamp(earliestFutureDue - nowMs, 50L, GlobalSearchCatalogTtlMs);
                    break;
                }

                await DispatchOutboxRecordAsync(next, sessionGen, outboxGen, ct);
            }
        }
        }
        finally
        {
            lock (_outboxSync)
            {
                // Only the worker of the current outbox generation disposes and clears _outboxCts,
                // so a worker that has been replaced does not dispose the newer generation's
                // source.
                if (outboxGen == Volatile.Read(ref _outboxGeneration))
                {
                    try { _outboxCts?.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "run_outbox_worker_async_dispose", ex); }
                    _outboxCts = null;
                }
            }
        }
    }

    private async Task DispatchOutboxRecordAsync(
        OutboxWalRecord record,
        int sessionGen,
        int outboxGen,
        CancellationToken ct)
    {
        // Paired with DecrementSendingCount in the finally block, so the thread's sending count is
        // restored on every exit path.
        IncrementSendingCount(record.ThreadId);
        try
        {
            // An attachment that is not uploaded yet must pass the media path check and the
            // hash/metadata check before any network call. If it fails, the throw lands in the
            // general catch, which marks the record Failed.
            if (!string.IsNullOrWhiteSpace(record.LocalFilePath) && string.IsNullOrWhiteSpace(record.MediaUrl))
            {
                if (!_media.IsTrustedLocalMediaPath(record.LocalFilePath)
                    || !VerifyTrustedOutboxFileMetadataOnly(
                        record.LocalFilePath,
                        record.LocalFileSha256))
                {
                    throw new InvalidOperationException("Upload aborted: staged attachment missing, untrusted, or modified on disk.");
                }
            }

            DiscussMessageItem? response = null;
            var sentAsVideo = false;
            // A video that has a staged file on disk goes through a single video call. sentAsVideo
            // then skips the separate SendMessageAsync below.
            if (string.Equals(record.MessageType, "VIDEO", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(record.LocalFilePath)
                && File.Exists(record.LocalFilePath)
                && string.IsNullOrWhiteSpace(record.MediaUrl))
            {
                response = await _api.SendPrivateVideoAsync(record, ct);
                sentAsVideo = true;
            }
            else if (!string.IsNullOrWhiteSpace(record.LocalFilePath) && string.IsNullOrWhiteSpace(record.MediaUrl))
            {
                CancellationTokenSource? uploadCts = null;
                try
                {
                    // The linked source is stored under LocalTempId, so this one upload can be
                    // canceled on its own while still following the worker's token. The finally
                    // block removes and disposes it.
                    uploadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    _activeUploadCts[record.LocalTempId] = uploadCts;

                    var lastUiProgressTick = 0L;
                    var progress = new Progress<(long bytesRead, long totalBytes)>(p =>
                    {
                        // Drops any report that arrives within 50 ms of the last applied one. For
                        // example, reports at ticks 1000, 1030 and 1060 apply 1000 and 1060.
                        var tick = Environment.TickCount64;
                        if (tick - lastUiProgressTick < 50)
                            return;

                        lastUiProgressTick = tick;
                        void Dispatch() => ReportUploadProgressOnUi(
                            record.ThreadId,
                            record.LocalTempId,
                            p.bytesRead,
                            p.totalBytes);

                        // Runs the update through the WPF dispatcher when called off the UI
                        // thread. It runs inline when there is no application or the call is
                        // already on the UI thread.
                        if (Application.Current?.Dispatcher != null
                            && !Application.Current.Dispatcher.CheckAccess())
                            Application.Current.Dispatcher.BeginInvoke(Dispatch);
                        else
                            Dispatch();
                    });

                    // The checkpoint callback copies the per-destination progress tokens and
                    // persists the last error and retry count. Its exceptions are logged and
                    // swallowed, so a failed checkpoint never aborts the upload.
                    var uploadResult = await _api.UploadAttachmentViaIntentAsync(
                        record,
                        progress,
                        (lastError, retryCount, progressTokenByDest) =>
                        {
                            try
                            {
                                var walTokens = new Dictionary<int, string>();
                                if (progressTokenByDest != null)
                                {
                                    foreach (var kv in progressTokenByDest)
                                        walTokens[kv.Key] = kv.Value;
                                }

                                PersistOutboxUploadCheckpointBestEffort(
                                    record.ThreadId,
                                    record.LocalTempId,
                                    lastError,
                                    retryCount,
                                    walTokens);
                            }
                            catch (Exception ex)
                            {
                                DiscussDiagnosticLogger.TraceSwallowed(
                                    "session",
                                    "upload_checkpoint_persist_best_effort",
                                    ex);
                            }
                        },
                        uploadCts.Token);

                    if (!uploadResult.Success)
                        throw new InvalidOperationException(uploadResult.ErrorMessage);

                    // The uploaded URL is stored on the record so that SendMessageAsync sends a
                    // reference and not the file. The file name is filled only when blank, and the
                    // size only when the server reports a positive value.
                    record.MediaUrl = uploadResult.MediaUrl;
                    if (string.IsNullOrWhiteSpace(record.FileName) && !string.IsNullOrWhiteSpace(uploadResult.FileName))
                        record.FileName = uploadResult.FileName;
                    if (uploadResult.FileSizeBytes > 0)
                        record.FileSizeBytes = uploadResult.FileSizeBytes;
                }
                finally
                {
                    _activeUploadCts.TryRemove(record.LocalTempId, out _);
                    uploadCts?.Dispose();
                }
            }

            if (!sentAsVideo)
            {
                // Checked again after the long upload. A stopped or replaced worker returns
                // without marking the record Sent or Failed.
                if (ct.IsCancellationRequested || _disposed || _authRejected
                    || sessionGen != Volatile.Read(ref _sessionGeneration)
                    || outboxGen != Volatile.Read(ref _outboxGeneration))
                    return;

                response = await _api.SendMessageAsync(record, ct);
            }

            // If the session or outbox was replaced during the send, the server reply is not
            // applied here.
            if (sessionGen != Volatile.Read(ref _sessionGeneration)
                || outboxGen != Volatile.Read(ref _outboxGeneration))
                return;

            record.State = MessageDeliveryState.Sent;
            lock (_outboxSync)
            {
                _outboxQueue.Remove(record);
            }

            // Prefers the server's URL and name, falling back to the record's. The cache is then
            // seeded from the local file, so the sent attachment can be served from cache.
            var stagedForListCache = !string.IsNullOrWhiteSpace(response?.MediaUrl)
                ? response.MediaUrl
                : record.MediaUrl;
            var stagedNameForListCache = !string.IsNullOrWhiteSpace(response?.FileName)
                ? response.FileName
                : record.FileName;
            if (!string.IsNullOrWhiteSpace(stagedForListCache)
                && !string.IsNullOrWhiteSpace(record.LocalFilePath))
            {
                _media.SeedCachedFileFromLocal(
                    stagedForListCache,
                    stagedNameForListCache,
                    record.LocalFilePath,
                    _api);
            }

            if (response != null)
            {
                // Replaces the local temporary message with the server's version. Any follow-up
                // reply goes to the reply's thread, or to the record's thread when the reply has
                // none.
                ReconcileSentMessage(record.ThreadId, record.LocalTempId, response);

                if (response.UnfurlFollowUpReply != null)
                {
                    var fuThread = !string.IsNullOrWhiteSpace(response.ThreadId)
                        ? response.ThreadId
                        : record.ThreadId;
                    IngestServerFollowUpMessage(fuThread, response.UnfurlFollowUpReply);
                }
            }

            // The staged file and the outbox record are deleted only after a successful send.
            TryDeleteIfStagedUploadFile(record.LocalFilePath);
            await DeleteOutboxRecordSafeAsync(record.LocalTempId, ct);
        }
        catch (OperationCanceledException)
        {
            // When the upload was canceled by LocalTempId, the marker is consumed here and the
            // record is left unchanged, not marked Failed.
            if (_canceledUploadTempIds.TryRemove(record.LocalTempId, out _))
                return;

            // Cancellation of the whole worker, disposal, auth rejection or a replaced generation
            // are not delivery failures, so nothing is recorded.
            if (ct.IsCancellationRequested || _disposed || _authRejected
                || sessionGen != Volatile.Read(ref _sessionGeneration)
                || outboxGen != Volatile.Read(ref _outboxGeneration))
                return;

            // Any other cancellation is treated as a timeout. The record leaves the queue, so it
            // is not picked again automatically.
            record.State = MessageDeliveryState.Failed;
            record.RetryCount++;
            record.LastError = "Request timed out — tap Retry to send again.";
            lock (_outboxSync)
            {
                _outboxQueue.Remove(record);
            }

            // Persisting the Failed state with its retry count and error means it can be restored
            // from the log; the UI is then marked to show the error.
            await AppendWalSafeAsync(record);
            MarkMessageFailed(
                record.ThreadId,
                record.LocalTempId,
                record.LastError);
        }
        catch (Exception ex)
        {
            // This branch has no token check, because non-cancellation errors are recorded even
            // while shutdown is being requested, unless the session is disposed, rejected or
            // replaced.
            if (_disposed || _authRejected
                || sessionGen != Volatile.Read(ref _sessionGeneration)
                || outboxGen != Volatile.Read(ref _outboxGeneration))
                return;

            record.State = MessageDeliveryState.Failed;
            record.RetryCount++;
            record.LastError = ex.Message;
            lock (_outboxSync)
            {
                _outboxQueue.Remove(record);
            }

            await AppendWalSafeAsync(record);
            MarkMessageFailed(record.ThreadId, record.LocalTempId, ex.Message);
        }
        finally
        {
            DecrementSendingCount(record.ThreadId);
        }
    }

    /// <summary>
    /// Returns the count from ForwardMessagesAsync, or 0 when there is no active draft.
    /// </summary>
    public async Task<int> ForwardActiveDraftAsync(
        string? comment = null,
        CancellationToken ct = default)
    {
        var draft = ActiveForwardDraft;
        if (draft == null)
            return 0;

        // An explicit comment wins over the draft's saved comment. Whitespace-only text counts as
        // none, and the chosen text is trimmed.
        var pending = !string.IsNullOrWhiteSpace(comment) ? comment.Trim()
            : !string.IsNullOrWhiteSpace(draft.PendingComment) ? draft.PendingComment.Trim()
            : null;

        var selected = SelectedDialog;
        // When the open dialog is the draft's target (thread ids compared case-insensitively), the
        // target is rebuilt from the live dialog, and blank fields are filled from the draft
        // target. Otherwise the draft's stored target is used as is.
        var primary = selected != null
            && string.Equals(selected.ThreadId, draft.TargetThreadId, StringComparison.OrdinalIgnoreCase)
            ? new ForwardTargetOption
            {
                Key = selected.ThreadId,
                ThreadId = selected.ThreadId,
                ProjectFile = string.IsNullOrWhiteSpace(selected.ProjectFile) ? draft.Target.ProjectFile : selected.ProjectFile,
                TaskId = string.IsNullOrWhiteSpace(selected.TaskId) ? draft.Target.TaskId : selected.TaskId,
                TaskName = string.IsNullOrWhiteSpace(selected.TaskName) ? draft.Target.TaskName : selected.TaskName,
                Wbs = selected.Wbs ?? draft.Target.Wbs,
                DisplayTitle = selected.DisplayTitle,
                IsDirectMessage = selected.EffectiveIsDirectMessage,
                IsSavedMessages = selected.EffectiveIsSavedMessages || draft.Target.IsSavedMessages,
                PeerUsername = selected.PeerUsername ?? "",
            }
            : draft.Target;

        var primaryResult = await ForwardMessagesAsync(
            draft.Messages,
            new[] { primary },
            draft.DropAuthor,
            pending,
            ct,
            draft.EffectiveDropCaptions).ConfigureAwait(false);
        // The draft is removed only after a positive result, so a forward that sends nothing keeps
        // the draft for another attempt.
        if (primaryResult > 0)
        {
            lock (_forwardDraftSync)
                _forwardDrafts.Remove(draft.TargetThreadId);
            RaiseForwardDraftChanged();
        }

        return primaryResult;
    }
}
