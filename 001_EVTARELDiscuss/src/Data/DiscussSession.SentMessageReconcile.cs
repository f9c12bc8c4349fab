/*
 * Keeps the client's chat state in step with the server after sends, uploads and sync. A sent
 * message is matched to its optimistic copy by its local temp id, and its thread, outbox records,
 * dialog and selection move to the server's thread id when that differs. Pending attachment
 * uploads can be cancelled in memory, in storage and on the server. Thumbnails for quoted replies
 * are loaded once per key in the background, and pin system events are turned into a single pin
 * decision. The history cache is guarded by _historySync, the outbox by _outboxSync and the dialog
 * list by _collectionsSync. Bound UI objects are changed only inside PostUi, and storage writes
 * are fire-and-forget.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Data;
using WpfThickness = System.Windows.Thickness;
using WpfPoint = System.Windows.Point;
using WpfBinding = System.Windows.Data.Binding;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfToolTip = System.Windows.Controls.ToolTip;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

#nullable disable

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    // ==================================================================
    //  Shared Helpers
    // ==================================================================

    private void ReconcileSentMessage(string originalThreadId, string localTempId, DiscussMessageItem serverMsg)
    {
        // The server's thread id wins whenever it is non-blank. For example, original "tmp-1" and
        // server "42" give canonical "42"; a blank server id keeps "tmp-1".
        var canonicalTid = !string.IsNullOrWhiteSpace(serverMsg.ThreadId) ? serverMsg.ThreadId! : originalThreadId;
        // Counts as a move only when the ids differ ignoring case, so "AbC" against "abc" is not a
        // move and nothing is re-keyed.
        var threadMoved = !string.IsNullOrWhiteSpace(canonicalTid)
            && !string.Equals(canonicalTid, originalThreadId, StringComparison.OrdinalIgnoreCase);
        // Only positive ids are recorded, and under the canonical thread id so the record follows
        // a moved thread.
        if (serverMsg.Id > 0L)
        {
            RecordRecentlyCommittedMessageId(canonicalTid, serverMsg.Id);
        }

        DiscussMessageItem target;
        lock (_historySync)
        {
            // Guarantees a bucket exists under the original id, so the lookup and the move below
            // always have a list. A newly created bucket yields a null target.
            if (!_historyCache.TryGetValue(originalThreadId, out var history))
            {
                history = new List<DiscussMessageItem>();
                _historyCache[originalThreadId] = history;
            }

            // Matches the optimistic item by exact, case-sensitive temp id; the first match wins,
            // and null means no bubble gets updated.
            target = history.FirstOrDefault(m => string.Equals(m.LocalTempId, localTempId, StringComparison.Ordinal))!;

            // Every item in the old bucket is re-tagged with the canonical id, not only the
            // confirmed message.
            if (threadMoved)
            {
                foreach (var item in history)
                {
                    item.ThreadId = canonicalTid;
                }

                // If another list already sits under the canonical id, the old items are merged
                // into it. Otherwise the old list itself is registered under the new key.
                if (_historyCache.TryGetValue(canonicalTid, out var targetBucket)
                    && !ReferenceEquals(targetBucket, history))
                {
                    foreach (var item in history)
                    {
                        // An item is skipped when the target bucket already holds the same
                        // positive Id or the same non-blank temp id. For example, an item with Id
                        // 0 and temp "t1" is dropped if the bucket has an entry with temp "t1".
                        var duplicate = targetBucket.Any(x =>
                            (item.Id > 0 && x.Id == item.Id)
                            || (!string.IsNullOrWhiteSpace(item.LocalTempId)
                                && string.Equals(x.LocalTempId, item.LocalTempId, StringComparison.Ordinal)));
                        if (!duplicate)
                        {
                            targetBucket.Add(item);
                        }
                    }

                    // The merge can grow the bucket, so it is trimmed while _historySync is still
                    // held.
                    TrimThreadMessagesLocked(targetBucket, false);
                    history = targetBucket;
                }
                else
                {
                    _historyCache[canonicalTid] = history;
                }

                // Runs for both branches, so after a move the list lives only under the canonical
                // key.
                _historyCache.Remove(originalThreadId);
            }

            // Marks the canonical thread as recently used whether or not it moved.
            TouchHistoryLruLocked(canonicalTid);
            _ = history.ToList();
        }

        // Outbox records of the old thread are re-pointed under _outboxSync. Their write-ahead log
        // entries are appended after the lock is released, so no I/O runs while it is held.
        if (threadMoved)
        {
            List<OutboxWalRecord>? movedRecords = null;
            lock (_outboxSync)
            {
                foreach (var record in _outboxQueue)
                {
                    if (string.Equals(record.ThreadId, originalThreadId, StringComparison.OrdinalIgnoreCase))
                    {
                        record.ThreadId = canonicalTid;
                        (movedRecords ??= new List<OutboxWalRecord>()).Add(record);
                    }
                }
            }

            if (movedRecords != null)
            {
                foreach (var record in movedRecords)
                {
                    _ = AppendWalSafeAsync(record);
                }
            }
        }

        // Update the optimistic bubble on the UI thread in a single dispatch.
        if (target != null)
        {
            // The target was captured under the lock but is only mutated on the UI thread. Server
            // values overwrite it only when meaningful: non-blank strings, positive numbers and
            // non-null objects. An empty server field therefore never erases local data.
            PostUi(() =>
            {
                target.Id = serverMsg.Id;
                if (!string.IsNullOrWhiteSpace(serverMsg.FileName)) target.FileName = serverMsg.FileName;
                if (serverMsg.FileSizeBytes > 0) target.FileSizeBytes = serverMsg.FileSizeBytes;
                if (serverMsg.AudioDurationSeconds > 0) target.AudioDurationSeconds = serverMsg.AudioDurationSeconds;
                // The server's type is applied unless the local bubble is a PROGRESS_CARD, the
                // server says TEXT, and the bubble has a positive SubmissionId or a ProgressCard.
                // For example, SubmissionId 12 keeps PROGRESS_CARD, while a null SubmissionId with
                // no card switches it to TEXT.
                if (!string.IsNullOrWhiteSpace(serverMsg.MessageType)
                    && (!string.Equals(target.MessageType, "PROGRESS_CARD", StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(serverMsg.MessageType, "TEXT", StringComparison.OrdinalIgnoreCase)
                        || ((target.SubmissionId ?? 0L) <= 0 && target.ProgressCard == null)))
                {
                    target.MessageType = serverMsg.MessageType;
                }
                // Unlike the other strings, a non-null empty server content does replace the local
                // text.
                if (serverMsg.Content != null && !string.Equals(target.Content, serverMsg.Content, StringComparison.Ordinal))
                    target.Content = serverMsg.Content;
                if (!string.IsNullOrWhiteSpace(serverMsg.MediaUrl)) target.MediaUrl = serverMsg.MediaUrl;
                if (!string.IsNullOrWhiteSpace(serverMsg.PosterUrl)) target.PosterUrl = serverMsg.PosterUrl;
                if (!string.IsNullOrWhiteSpace(serverMsg.ImageThumbUrl)) target.ImageThumbUrl = serverMsg.ImageThumbUrl;
                if (!string.IsNullOrWhiteSpace(serverMsg.BlurThumbB64)) target.BlurThumbB64 = serverMsg.BlurThumbB64;
                if (serverMsg.MediaWidth > 0) target.MediaWidth = serverMsg.MediaWidth;
                if (serverMsg.MediaHeight > 0) target.MediaHeight = serverMsg.MediaHeight;
                if (serverMsg.VideoDurationMs > 0) target.VideoDurationMs = serverMsg.VideoDurationMs;
                if (serverMsg.VideoWidth > 0) target.VideoWidth = serverMsg.VideoWidth;
                if (serverMsg.VideoHeight > 0) target.VideoHeight = serverMsg.VideoHeight;
                // Reply sender and content are only taken together with a positive reply id.
                if (serverMsg.ReplyToId is > 0L)
                {
                    target.ReplyToId = serverMsg.ReplyToId;
                    if (!string.IsNullOrWhiteSpace(serverMsg.ReplyToSender)) target.ReplyToSender = serverMsg.ReplyToSender;
                    if (!string.IsNullOrWhiteSpace(serverMsg.ReplyToContent)) target.ReplyToContent = serverMsg.ReplyToContent;
                }
                if (!string.IsNullOrWhiteSpace(serverMsg.ForwardedFromUsername)) target.ForwardedFromUsername = serverMsg.ForwardedFromUsername;
                if (serverMsg.ForwardedFromDate != null) target.ForwardedFromDate = serverMsg.ForwardedFromDate;
                if (!string.IsNullOrWhiteSpace(serverMsg.QuickTag)) target.QuickTag = serverMsg.QuickTag;
                if (!string.IsNullOrWhiteSpace(canonicalTid)) target.ThreadId = canonicalTid;
                if (!string.IsNullOrWhiteSpace(serverMsg.DeliveryStatus)) target.DeliveryStatus = serverMsg.DeliveryStatus;
                if (!string.IsNullOrWhiteSpace(serverMsg.ReadBy)) target.ReadBy = serverMsg.ReadBy;
                if (serverMsg.SubmissionId is > 0) target.SubmissionId = serverMsg.SubmissionId;
                if (serverMsg.ProgressCard != null)
                {
                    // Permissions are set before the card update is applied, with the same flag
                    // for both arguments.
                    target.SetProgressCardActionPermissions(
                        CanCurrentUserApproveFieldProgress,
                        CanCurrentUserApproveFieldProgress);
                    target.ApplyProgressCardUpdate(serverMsg.ProgressCard);
                }
                // Server-confirmed row replaces optimistic queue metadata (incl. admission scheduled time).
                target.ScheduledAtMs = 0L;
                target.DeliveryState = MessageDeliveryState.Sent;
                HydrateThumbnailIfNeeded(target, false, 720);
                RefreshAttachmentDownloadStates(new[] { target }, true);
                // True only when at least two messages are shown and the target is the last one;
                // only then is the target passed on to the timeline refresh.
                var reconcileNearBottom = ActiveMessages.Count >= 2 && ReferenceEquals(ActiveMessages[^1], target);
                RefreshActiveTimelinePresentationOnUi(reconcileNearBottom ? target : null);
                // Listeners are notified under the canonical thread id.
                NotifyThreadMessageUpdated(canonicalTid, target, false);
            });
        }

        DiscussDialogItem dlg;
        lock (_collectionsSync)
        {
            // Matches the dialog by the original id or by the server's id (only when that is
            // non-blank), first match wins, under _collectionsSync.
            dlg = _allDialogs.FirstOrDefault(d =>
                string.Equals(d.ThreadId, originalThreadId, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(serverMsg.ThreadId) && string.Equals(d.ThreadId, serverMsg.ThreadId, StringComparison.OrdinalIgnoreCase)))!;
        }

        // Keeps the selection on the moved thread. A selected dialog object still holding the
        // original id is re-keyed separately, and a bare _selectedThreadId equal to the original
        // id is also advanced.
        if (threadMoved)
        {
            if (dlg != null)
            {
                dlg.ThreadId = canonicalTid;
                if (ReferenceEquals(SelectedDialog, dlg))
                {
                    _selectedThreadId = canonicalTid;
                }
            }
            if (SelectedDialog != null && string.Equals(SelectedDialog.ThreadId, originalThreadId, StringComparison.OrdinalIgnoreCase))
            {
                SelectedDialog.ThreadId = canonicalTid;
                _selectedThreadId = canonicalTid;
            }
            else if (string.Equals(_selectedThreadId, originalThreadId, StringComparison.OrdinalIgnoreCase))
            {
                _selectedThreadId = canonicalTid;
            }
        }

        if (dlg != null)
        {
            // Prefers the updated bubble over the raw server row. The summary changes only if the
            // message is not older than the dialog's last message, or the dialog has none. For
            // example, LastMessageTime 1000 and CreatedAt 900 leave the summary untouched.
            var effectiveMsg = target ?? serverMsg;
            PostUi(() =>
            {
                if (effectiveMsg.CreatedAt >= dlg.LastMessageTime || dlg.LastMessageTime <= 0)
                {
                    ApplyMessageToDialogSummary(dlg, effectiveMsg, false);
                    HydrateDialogThumbnailIfNeeded(dlg);
                }
            });
        }

        // Background persistence
        var toSave = target ?? serverMsg;
        // The message is persisted under the canonical id, preferring the local bubble; the task
        // is not awaited.
        _ = _storage.UpsertMessagesAsync(canonicalTid, new[] { toSave }, true);
        // If the thread moved, retire the old key.
        if (threadMoved) _ = _storage.SaveHistoryAsync(originalThreadId, Array.Empty<DiscussMessageItem>());
    }

    /// <summary>
    /// Posts progress to the UI thread. It looks up the bubble by temp id, first in HistoryMessages
    /// and then in the cached bucket of the thread, and silently drops the update when neither has
    /// it.
    /// </summary>
    private void ReportUploadProgressOnUi(string threadId, string localTempId, long bytesSent, long totalBytes)
    {
        // Does nothing after disposal or without a temp id, since the temp id is the only lookup
        // key.
        if (_disposed || string.IsNullOrWhiteSpace(localTempId))
        {
            return;
        }

        PostUi(() =>
        {
            // An empty thread id falls back to the selected thread as it is when the posted action
            // runs, not when progress was reported.
            var tid = string.IsNullOrWhiteSpace(threadId) ? (_selectedThreadId ?? string.Empty) : threadId;

            // Prefer the in-memory target; avoid LINQ on the hot path.
            DiscussMessageItem? target = null;
            // Searched from the front; the first match gets the update and ends the lookup.
            var hist = HistoryMessages;
            for (var i = 0; i < hist.Count; i++)
            {
                var item = hist[i];
                if (item != null && string.Equals(item.LocalTempId, localTempId, StringComparison.Ordinal))
                {
                    target = item;
                    break;
                }
            }

            if (target is not null)
            {
                target.UpdateAttachmentUploadProgress(bytesSent, totalBytes);
                return;
            }

            // Fall back to the cached history bucket of the thread.
            lock (_historySync)
            {
                // The cache bucket is scanned from the end, so the last matching entry receives
                // the progress.
                if (_historyCache.TryGetValue(tid, out var bucket) && bucket is not null)
                {
                    DiscussMessageItem? fromCache = null;
                    for (var j = bucket.Count - 1; j >= 0; j--)
                    {
                        var b = bucket[j];
                        if (b != null && string.Equals(b.LocalTempId, localTempId, StringComparison.Ordinal))
                        {
                            fromCache = b;
                            break;
                        }
                    }

                    if (fromCache != null)
                    {
                        fromCache.UpdateAttachmentUploadProgress(bytesSent, totalBytes);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Cancels an attachment send in order. It records the temp id as canceled, stops any running
    /// upload, and drops the outbox record with its server intent and staged file. It then deletes
    /// the stored outbox row and removes the bubble from history, storage and the visible timeline.
    /// </summary>
    public void CancelPendingAttachmentUpload(DiscussMessageItem? msg)
    {
        // Without a temp id there is no key to cancel by, so null or blank ids are a no-op.
        if (msg == null || string.IsNullOrWhiteSpace(msg.LocalTempId))
            return;

        var tempId = msg.LocalTempId;

        // Canceled composer drafts must never resurrect after process/session restart.
        _canceledUploadTempIds[tempId] = 1;

        // 1) cancel in-flight upload (if currently uploading)
        if (_activeUploadCts.TryRemove(tempId, out var cts))
        {
            // A failing Cancel is logged and swallowed so the remaining cleanup still runs.
            try { cts.Cancel(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_pending_attachment_upload", ex); }
        }

        OutboxWalRecord? removed = null;

        // 2) remove from outbox queue (prevents future send attempts)
        lock (_outboxSync)
        {
            // Only the first record with this temp id is taken out of the queue.
            removed = _outboxQueue.FirstOrDefault(r =>
                string.Equals(r.LocalTempId, tempId, StringComparison.Ordinal));
            if (removed != null)
            {
                _outboxQueue.Remove(removed);
            }
        }

        // The server-side intent is cancelled on the thread pool without awaiting, and only when
        // the removed record carries an intent id.
        if (removed != null && !string.IsNullOrWhiteSpace(removed.UploadIntentId))
        {
            _ = Task.Run(() => _api.CancelAttachmentUploadIntentAsync(removed.UploadIntentId));
        }

        if (removed != null)
        {
            // Staged file cleanup happens only when the record was still in the in-memory queue.
            TryDeleteIfStagedUploadFile(removed.LocalFilePath);
        }

        // 3) remove from persistent outbox table (so it won't be re-loaded)
        _ = _storage.DeleteOutboxRecordAsync(tempId);

        // 4) remove from UI/history
        var tid = string.IsNullOrWhiteSpace(msg.ThreadId) ? (_selectedThreadId ?? string.Empty) : msg.ThreadId ?? string.Empty;

        // Every history entry with this temp id is removed under the lock; stored messages are
        // deleted only if something was actually removed.
        bool removedFromHistory = false;
        lock (_historySync)
        {
            if (!string.IsNullOrWhiteSpace(tid) && _historyCache.TryGetValue(tid, out var hist))
            {
                removedFromHistory = hist.RemoveAll(m =>
                    string.Equals(m.LocalTempId, tempId, StringComparison.Ordinal)) > 0;
            }
        }

        if (removedFromHistory && !string.IsNullOrWhiteSpace(tid))
        {
            // Deletes stored rows by temp id alone, passing null for the other argument.
            _ = _storage.DeleteMessagesAsync(tid, null, new[] { tempId });
        }

        PostUi(() =>
        {
            // Walks backwards so RemoveAt does not shift unvisited items, removing every match.
            for (int i = ActiveMessages.Count - 1; i >= 0; i--)
            {
                if (string.Equals(ActiveMessages[i].LocalTempId, tempId, StringComparison.Ordinal))
                {
                    ActiveMessages.RemoveAt(i);
                }
            }

            RefreshActiveTimelinePresentationOnUi(null);
        });
    }

    /// <summary>
    /// Looks the message up by temp id in the cached bucket of the thread. With no bucket or no
    /// match nothing is changed or persisted.
    /// </summary>
    private void MarkMessageFailed(string threadId, string localTempId, string error)
    {
        DiscussMessageItem? target = null;
        lock (_historySync)
        {
            if (_historyCache.TryGetValue(threadId, out var hist))
                target = hist.FirstOrDefault(m => string.Equals(m.LocalTempId, localTempId, StringComparison.Ordinal))!;
        }

        if (target != null)
        {
            // The failure state, the error text and the storage write are all applied together on
            // the UI thread.
            PostUi(() =>
            {
                target.DeliveryState = MessageDeliveryState.Failed;
                target.ErrorMessage = error;
                _ = _storage.UpsertMessagesAsync(threadId, new[] { target }, false); // MUST update the bucket immediately
            });
        }
    }

    /// <summary>
    /// Resolves a thumbnail for a quoted reply in steps: guards, then the quoted message from the
    /// timeline or cache, then in-memory link previews, then the media memory cache. Only then does
    /// it start one deduplicated background load that can also use storage and disk previews. The
    /// result is posted back only if the session generation is unchanged.
    /// </summary>
    private void HydrateReplyThumbnailIfNeeded(DiscussMessageItem? msg)
    {
        // Any existing thumbnail ends the work, so repeated calls are cheap; disposal or rejected
        // authentication also stop it.
        if (msg == null || msg.IsDeleted || !msg.HasReplyQuote || msg.ReplyToThumbnailSource != null
            || _disposed || _authRejected)
        {
            return;
        }

        // A null or non-positive reply id has nothing to resolve.
        var replyId = msg.ReplyToId ?? 0L;
        if (replyId <= 0L)
        {
            return;
        }

        // The thread id is trimmed, falling back to the selected thread when blank.
        var tid = string.IsNullOrWhiteSpace(msg.ThreadId) ? (_selectedThreadId ?? string.Empty) : msg.ThreadId!.Trim();
        DiscussMessageItem? localTarget = null;

        // Never call LINQ HistoryMessages.FirstOrDefault here
        if (SynchronizationContext.Current == _uiCtx
            && string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
        {
            // ActiveMessages is read only on the UI context and only for the selected thread; the
            // first live message with the reply id is used.
            foreach (var m in ActiveMessages)
            {
                if (m != null && m.Id == replyId && !m.IsDeleted)
                {
                    localTarget = m;
                    break;
                }
            }
        }

        // Otherwise the cached bucket is scanned from the newest end under _historySync.
        if (localTarget == null && !string.IsNullOrWhiteSpace(tid))
        {
            lock (_historySync)
            {
                if (_historyCache.TryGetValue(tid, out var bucket))
                {
                    for (var i = bucket.Count - 1; i >= 0; i--)
                    {
                        var item = bucket[i];
                        if (item != null && item.Id == replyId && !item.IsDeleted)
                        {
                            localTarget = item;
                            break;
                        }
                    }
                }
            }
        }

        if (localTarget != null)
        {
            // Copying the target's media may already produce a thumbnail, which ends the work.
            msg.ApplyReplyTargetMedia(localTarget);
            if (msg.ReplyToThumbnailSource != null)
            {
                return;
            }

            // A text target may still show a cached link preview image.
            if (!localTarget.ResolveVisualPreviewInfo().HasAnySource
                && string.IsNullOrWhiteSpace(msg.ReplyToVisualUrl))
            {
                // A text target with no media of its own can still show a link preview. Only the
                // in-memory preview cache is checked here, and it needs HasPreview and a non-blank
                // image url.
                var target_url = LinkPreviewService.ExtractPreviewableUrl(localTarget);
                if (!string.IsNullOrWhiteSpace(target_url))
                {
                    var target_key = LinkPreviewService.NormalizeUrlKey(target_url);
                    if (_linkPreviewCache.TryGetValue(target_key, out var target_cached)
                        && target_cached != null
                        && target_cached.HasPreview
                        && !string.IsNullOrWhiteSpace(target_cached.ImageUrl))
                    {
                        msg.ReplyToIsExternalPreview = true;
                        msg.ReplyToIsVideo = LinkPreviewService.IsVideoPreviewUrl(
                            target_url,
                            target_cached.SiteName);
                        msg.ReplyToVisualUrl = target_cached.ImageUrl.Trim();
                    }
                }
            }

            // A known quoted message with nothing to show ends here without starting a background
            // load.
            if (string.IsNullOrWhiteSpace(msg.ReplyToVisualUrl) && string.IsNullOrWhiteSpace(msg.ReplyToVisualLocalPath))
            {
                return;
            }
        }

        var knownUrl = msg.ReplyToVisualUrl;
        // Video and external previews load by url only, so their local path is ignored.
        var knownLocal = (msg.ReplyToIsVideo || msg.ReplyToIsExternalPreview)
            ? null
            : msg.ReplyToVisualLocalPath;
        if (!string.IsNullOrWhiteSpace(knownUrl) || !string.IsNullOrWhiteSpace(knownLocal))
        {
            // Probes the memory caches with the same size, 64, as the background load, so a hit
            // avoids any task.
            var inMemory = msg.ReplyToIsExternalPreview
                ? _media.TryGetMemoryCachedExternalPreviewThumbnail(knownUrl)
                : _media.TryGetMemoryCachedThumbnail(knownUrl, knownLocal, _api, 64);
            if (inMemory != null)
            {
                msg.ReplyToThumbnailSource = inMemory;
                return;
            }
        }

        // One load per message and quoted id. For example, message Id 0, temp "t7" and reply 55
        // give "…|0:t7:55". A second call while that key is in flight returns; the key is released
        // in finally so later calls can retry.
        var dedupKey = $"{TdStorageEngine.BuildThreadKey(tid)}|{msg.Id}:{msg.LocalTempId}:{replyId}";
        if (!_inFlightReplyThumbnailKeys.TryAdd(dedupKey, 0))
        {
            return;
        }

        // A snapshot of the generation. If _sessionGeneration differs after any await, the result
        // is dropped.
        var gen = Volatile.Read(ref _sessionGeneration);
        _ = Task.Run(async () =>
        {
            try
            {
                // Fall back to the persisted copy of the quoted message.
                var resolvedTarget = localTarget;
                // Storage is read only when no local target was found and nothing is known to
                // load.
                if (resolvedTarget == null && !string.IsNullOrWhiteSpace(tid)
                    && string.IsNullOrWhiteSpace(knownUrl) && string.IsNullOrWhiteSpace(knownLocal))
                {
                    resolvedTarget = await _storage.LoadCachedMessageByIdAsync(tid, replyId).ConfigureAwait(false);
                }

                // Rechecked after the await, because the session may have changed meanwhile.
                if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected)
                {
                    return;
                }

                var urlToLoad = knownUrl;
                var localToLoad = knownLocal;
                var isVideo = msg.ReplyToIsVideo;
                var isExternalPreview = msg.ReplyToIsExternalPreview;

                // A resolved live target overrides the known url, path, video flag and preview
                // kind with its own preview info.
                if (resolvedTarget != null && !resolvedTarget.IsDeleted)
                {
                    var info = resolvedTarget.ResolveVisualPreviewInfo();
                    if (!info.HasAnySource)
                    {
                        // Match what the renderer draws: text message with cached link preview.
                        var targetUrl = LinkPreviewService.ExtractPreviewableUrl(resolvedTarget);
                        if (!string.IsNullOrWhiteSpace(targetUrl))
                        {
                            var targetKey = LinkPreviewService.NormalizeUrlKey(targetUrl);
                            // On a cache miss, all stored link previews are loaded. Those with
                            // HasPreview are added to memory without replacing existing entries,
                            // and the target key is then read from the disk set directly.
                            if (!_linkPreviewCache.TryGetValue(targetKey, out var cachedPreview)
                                || cachedPreview == null)
                            {
                                var fromDisk = await _storage.LoadLinkPreviewsAsync().ConfigureAwait(false);
                                foreach (var kv in fromDisk)
                                {
                                    if (kv.Value != null && kv.Value.HasPreview)
                                    {
                                        _linkPreviewCache.TryAdd(kv.Key, kv.Value);
                                    }
                                }

                                fromDisk.TryGetValue(targetKey, out cachedPreview);
                            }

                            if (cachedPreview != null
                                && cachedPreview.HasPreview
                                && !string.IsNullOrWhiteSpace(cachedPreview.ImageUrl))
                            {
                                info = new DiscussVisualPreviewInfo(
                                    null,
                                    LinkPreviewService.IsVideoPreviewUrl(targetUrl, cachedPreview.SiteName),
                                    cachedPreview.ImageUrl!.Trim(),
                                    null,
                                    IsExternalPreview: true);
                            }
                        }
                    }

                    // A target with no media and no usable link preview yields no thumbnail.
                    if (!info.HasAnySource)
                    {
                        return;
                    }

                    isVideo = info.IsVideo;
                    urlToLoad = info.Url;
                    localToLoad = info.LocalPath;
                    isExternalPreview = info.IsExternalPreview;
                }

                if (string.IsNullOrWhiteSpace(urlToLoad) && string.IsNullOrWhiteSpace(localToLoad))
                {
                    return;
                }

                BitmapSource? bmp;
                // External link previews use their own loader and never take the media fallback
                // below.
                if (isExternalPreview)
                {
                    bmp = await _media
                        .GetOrLoadExternalPreviewThumbnailAsync(urlToLoad, _api)
                        .ConfigureAwait(false);
                }
                else
                {
                    bmp = await _media
                        .GetOrLoadThumbnailAsync(urlToLoad, localToLoad, _api, default, null, 64)
                        .ConfigureAwait(false);

                    // Server keeps a distinct thumb for image rows; quote snapshot may still carry original url.
                    if (bmp == null && !isExternalPreview
                        && resolvedTarget is { IsVideoMedia: false }
                        && !string.IsNullOrWhiteSpace(resolvedTarget.ImageThumbUrl)
                        && !string.IsNullOrWhiteSpace(resolvedTarget.MediaUrl)
                        && !string.Equals(urlToLoad, resolvedTarget.MediaUrl, StringComparison.Ordinal))
                    {
                        // The single retry uses the target's MediaUrl, keeping the same local path
                        // and size.
                        bmp = await _media
                            .GetOrLoadThumbnailAsync(resolvedTarget.MediaUrl, localToLoad, _api, default, null, 64)
                            .ConfigureAwait(false);
                    }
                }

                // Checked both before posting and again on the UI thread, since disposal, auth or
                // generation can change in between.
                if (bmp != null && gen == Volatile.Read(ref _sessionGeneration) && !_disposed && !_authRejected)
                {
                    PostUi(() =>
                    {
                        if (gen == Volatile.Read(ref _sessionGeneration) && !_disposed && !_authRejected
                            && !msg.IsDeleted)
                        {
                            msg.ReplyToIsExternalPreview = isExternalPreview;
                            msg.ReplyToIsVideo = isVideo;
                            msg.ReplyToThumbnailSource = bmp;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed; the finally still releases the dedup key.
                DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_reply_thumbnail_if_needed", ex);
            }
            finally
            {
                _inFlightReplyThumbnailKeys.TryRemove(dedupKey, out _);
            }
        });
    }

    /// <summary>
    /// Handled says whether a pin event decided the outcome, and ClearPinned says whether the pin
    /// is removed. PinnedMessageId is the referenced id, or 0 for a full unpin, and the target is
    /// set only when found in the given list.
    /// </summary>
    internal readonly record struct SyncedPinResolution(
        bool Handled,
        bool ClearPinned,
        long PinnedMessageId,
        EVTAREL.Discuss.Models.DiscussMessageItem? TargetMessageOrNull);

    /// <summary>
    /// Trims and ignores case, accepting the exact unpin tag or a tag starting with either the
    /// unpin or the pin prefix.
    /// </summary>
    internal static bool IsPinSystemEventQuickTag(string? quickTag)
    {
        var q = (quickTag ?? string.Empty).Trim();
        return string.Equals(q, UnpinQuickTag, StringComparison.OrdinalIgnoreCase)
               || q.StartsWith(UnpinQuickTagPrefix, StringComparison.OrdinalIgnoreCase)
               || q.StartsWith(PinQuickTagPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses the text after the pin prefix, trimmed, with invariant culture, and requires a
    /// positive result. For example, the prefix followed by " 42 " gives 42, and "0" fails.
    /// </summary>
    internal static bool TryParsePinnedTargetId(string? quickTag, out long targetId)
    {
        targetId = 0;
        var q = (quickTag ?? string.Empty).Trim();
        if (!q.StartsWith(PinQuickTagPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        return long.TryParse(
                   q[PinQuickTagPrefix.Length..].Trim(),
                   NumberStyles.Integer,
                   CultureInfo.InvariantCulture,
                   out targetId)
               && targetId > 0;
    }

    /// <summary>
    /// The same parse rules apply to the unpin prefix; a non-positive id returns false.
    /// </summary>
    internal static bool TryParseUnpinnedTargetId(string? quickTag, out long targetId)
    {
        targetId = 0;
        var q = (quickTag ?? string.Empty).Trim();
        if (!q.StartsWith(UnpinQuickTagPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        return long.TryParse(
                   q[UnpinQuickTagPrefix.Length..].Trim(),
                   NumberStyles.Integer,
                   CultureInfo.InvariantCulture,
                   out targetId)
               && targetId > 0;
    }

    /// <summary>
    /// Resolves the pin system-event representation to a client decision.
    /// Only the newest pin marker counts: a full unpin clears the pin, an
    /// <c>unpin:{id}</c> marker clears that message, and a <c>pin:{id}</c> marker
    /// pins the referenced id. The matching target is returned only when it is
    /// present in the given list; the id stays authoritative otherwise.
    /// </summary>
    internal static SyncedPinResolution ResolveSyncedPinDecision(
        IReadOnlyList<EVTAREL.Discuss.Models.DiscussMessageItem>? messages)
    {
        // A null or empty list is reported as unhandled.
        if (messages is null || messages.Count == 0)
            return new SyncedPinResolution(false, false, 0, null);

        EVTAREL.Discuss.Models.DiscussMessageItem? latestPinEvent = null;
        // Keeps the newest non-deleted SYSTEM_EVENT with a pin tag, breaking CreatedAt ties by the
        // larger Id. For example, two events at 500 with Ids 10 and 12 pick 12.
        for (int i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            if (m is null || m.IsDeleted) continue;
            if (!string.Equals((m.MessageType ?? string.Empty).Trim(),
                               "SYSTEM_EVENT",
                               StringComparison.OrdinalIgnoreCase)) continue;
            if (!IsPinSystemEventQuickTag(m.QuickTag)) continue;
            if (latestPinEvent is null
                || m.CreatedAt > latestPinEvent.CreatedAt
                || (m.CreatedAt == latestPinEvent.CreatedAt && m.Id > latestPinEvent.Id))
            {
                latestPinEvent = m;
            }
        }
        if (latestPinEvent is null)
            return new SyncedPinResolution(false, false, 0, null);

        var quickTag = (latestPinEvent.QuickTag ?? string.Empty).Trim();
        // Checked in order: exact unpin, then unpin with id, then pin with id.
        if (string.Equals(quickTag, UnpinQuickTag, StringComparison.OrdinalIgnoreCase))
            return new SyncedPinResolution(true, true, 0, null);

        // An unpin with an id clears the pin and reports that id.
        if (TryParseUnpinnedTargetId(quickTag, out var unpinnedId))
            return new SyncedPinResolution(true, true, unpinnedId, null);

        // If the newest pin event's id does not parse, the result is unhandled; older events are
        // not consulted.
        if (!TryParsePinnedTargetId(quickTag, out var referencedId))
            return new SyncedPinResolution(false, false, 0, null);

        // The first non-deleted message with that id becomes the target, else the first whose
        // CreatedAt matches, since a message without a server id is pinned by its CreatedAt;
        // without one the target is null and the id still stands.
        EVTAREL.Discuss.Models.DiscussMessageItem? target = null;
        for (int i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            if (m is null || m.IsDeleted) continue;
            if (m.Id == referencedId)
            {
                target = m;
                break;
            }
            if (m.CreatedAt == referencedId) target ??= m;
        }

        return new SyncedPinResolution(
            Handled: true,
            ClearPinned: false,
            PinnedMessageId: referencedId,
            TargetMessageOrNull: target);
    }
}
