/*
 * Keeps cached, stored and on-screen message state in line after reactions change, a conversation
 * is cleared or deleted, an unsent outgoing message is dropped, or the server reports deleted
 * messages. Each operation changes the in-memory history buckets under _historySync and fires the
 * storage write without awaiting it. It then posts a UI callback that first checks the session
 * generation captured at the start, so work queued before a session reset never touches the new
 * session's collections. The dialog summary is rebuilt from the new last message of the cache
 * bucket, or from the open timeline when the cache held nothing. Realtime deletions are soft
 * tombstones in normal chats when deleted for everyone, and full row removals otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession
    {
        /// <summary>
        /// Callers must already hold _historySync, because this enumerates and returns live buckets
        /// of _historyCache. The hint thread's bucket is searched first, and every bucket is
        /// scanned only when the hint misses. The first match in enumeration order wins. The
        /// returned bucket is the live list, not a copy.
        /// </summary>
        private (string ResolvedThreadId, List<DiscussMessageItem>? Bucket, DiscussMessageItem? Msg) FindMessageInHistoryLocked(string? hintThreadId,
            long messageId)
        {
            // A blank hint or a hint with no cached bucket skips straight to the full scan. A
            // message that is not in the hinted bucket also falls through to the full scan.
            if (!string.IsNullOrWhiteSpace(hintThreadId) &&
                _historyCache.TryGetValue(hintThreadId, out List<DiscussMessageItem>? hintBucket))
            {
                DiscussMessageItem? hintHit = hintBucket.FirstOrDefault(m => m.Id == messageId);
                if (hintHit != null)
                {
                    return (hintThreadId, hintBucket, hintHit);
                }
            }

            // The full scan finds a message whose hint thread was wrong or missing. It returns the
            // real owning thread key, which callers then use for persistence.
            foreach (KeyValuePair<string, List<DiscussMessageItem>> kvp in _historyCache)
            {
                DiscussMessageItem? hit = kvp.Value.FirstOrDefault(m => m.Id == messageId);
                if (hit != null)
                {
                    return (kvp.Key, kvp.Value, hit);
                }
            }

            // On a miss the thread id is the hint, or an empty string when the hint is null, so
            // callers never see a null id. Bucket and message are both null.
            return (hintThreadId ?? string.Empty, null, null);
        }

        /// <summary>
        /// Ids of zero or below are ignored outright. The cached instance is changed without change
        /// notification under the lock and persisted. The UI pass then raises notifications and
        /// updates any other timeline instances or grouped-media children that carry the same id.
        /// </summary>
        internal void ApplyMessageReactionUpdate(string? hintThreadId, long messageId, Dictionary<string, List<string>>? reactions)
        {
            if (messageId <= 0)
            {
                return;
            }

            int sessionGen = Volatile.Read(ref _sessionGeneration);
            // The incoming reactions are cloned once, so later changes by the caller cannot reach
            // the cached message.
            Dictionary<string, List<string>> cloned = DiscussMessageItem.CloneReactions(reactions);
            string viewer = _auth.Username ?? string.Empty;
            DiscussMessageItem? found = null;
            string resolvedThreadId = hintThreadId ?? string.Empty;

            // The mutation is silent because this may run off the UI thread. The bound UI sees the
            // change later, through RefreshReactions inside PostUi.
            lock (_historySync)
            {
                (string ResolvedThreadId, List<DiscussMessageItem>? Bucket, DiscussMessageItem? Msg) hit =
                    FindMessageInHistoryLocked(hintThreadId, messageId);
                if (hit.Msg != null && hit.Bucket != null)
                {
                    resolvedThreadId = hit.ResolvedThreadId;
                    found = hit.Msg;
                    found.ApplyReactionsWithoutNotify(cloned, viewer);
                }
            }

            // Storage is written only for a message actually found under a non-blank thread key.
            // The upsert task is discarded, so its failure is not observed here.
            if (found != null && !string.IsNullOrWhiteSpace(resolvedThreadId))
            {
                _ = _storage.UpsertMessagesAsync(resolvedThreadId, new[] { found }, appendAtTail: false);
            }

            DiscussMessageItem? targetCopy = found;
            PostUi(() =>
            {
                if (!IsSessionGenerationValid(sessionGen))
                {
                    return;
                }

                targetCopy?.RefreshReactions();
                // A top-level row with the matching id that is a different instance from the
                // cached one gets its own clone of the reactions. The cached instance itself was
                // already updated and refreshed just above.
                for (int i = 0; i < ActiveMessages.Count; i++)
                {
                    DiscussMessageItem row = ActiveMessages[i];
                    if (row.Id == messageId)
                    {
                        if (!ReferenceEquals(row, targetCopy))
                        {
                            // Keep projections in sync.
                            row.SetReactionViewerUsername(viewer);
                            row.Reactions = DiscussMessageItem.CloneReactions(cloned);
                        }

                        // A matched top-level row is never searched as a group leader.
                        continue;
                    }

                    // Only group leaders holding two or more media children are searched for a
                    // child with this id.
                    if (!row.IsGroupedMediaLeader || row.GroupMediaItems.Count <= 1)
                    {
                        continue;
                    }

                    for (int j = 0; j < row.GroupMediaItems.Count; j++)
                    {
                        DiscussMessageItem child = row.GroupMediaItems[j];
                        if (child.Id != messageId)
                        {
                            continue;
                        }

                        child.SetReactionViewerUsername(viewer);
                        // A child whose reactions differ gets a fresh clone and the loop stops.
                        // When they are already equivalent, only the leader's RefreshReactions
                        // runs, so its grouped view is re-evaluated.
                        if (!DiscussMessageItem.AreReactionsEquivalent(child.Reactions, cloned))
                        {
                            child.Reactions = DiscussMessageItem.CloneReactions(cloned);
                            break;
                        }

                        row.RefreshReactions();
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Clears the messages but keeps the conversation. It shares the whole flow with
        /// DeleteThreadChatAsync and differs only in deleteChat.
        /// </summary>
        public Task<(bool Success, string ErrorMessage)> ClearThreadHistoryAsync(DiscussDialogItem dialog,
            bool forEveryone, CancellationToken ct = default)
        {
            return ClearOrDeleteThreadCoreAsync(dialog, forEveryone, deleteChat: false, ct);
        }

        /// <summary>
        /// Deletes the conversation itself. The flow is the same as ClearThreadHistoryAsync, with
        /// deleteChat set to true.
        /// </summary>
        public Task<(bool Success, string ErrorMessage)> DeleteThreadChatAsync(DiscussDialogItem dialog,
            bool forEveryone, CancellationToken ct = default)
        {
            return ClearOrDeleteThreadCoreAsync(dialog, forEveryone, deleteChat: true, ct);
        }

        /// <summary>
        /// Validates the session and dialog, then calls the server. It then collects every thread
        /// id the server reports as affected, invalidates each thread's calendar cache and applies
        /// the cleared state locally. Only the server call is guarded by try/catch.
        /// </summary>
        private async Task<(bool Success, string ErrorMessage)> ClearOrDeleteThreadCoreAsync(DiscussDialogItem dialog,
            bool forEveryone, bool deleteChat, CancellationToken ct)
        {
            // Guard failures all return the same selection prompt, including when the session is
            // disposed, the auth was rejected or there is no token.
            if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId) || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                return (false, "Select a conversation first.");
            }

            // A request to clear for everyone is silently downgraded to a local-only clear when
            // the dialog does not allow it, instead of failing.
            if (forEveryone && !CanClearHistoryForEveryone(dialog))
            {
                forEveryone = false;
            }

            DiscussClearHistoryResult result;
            try
            {
                result = await _api.ClearThreadHistoryAsync(dialog.ThreadId, forEveryone, ct, deleteChat)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a user-facing message and is not rethrown.
                return (false, deleteChat ? "Delete chat cancelled." : "Clear history cancelled.");
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failed result carrying the exception's message
                // text.
                return (false, ex.Message);
            }

            if (!result.Success)
            {
                // One server failure still counts as success: deleting a chat whose
                // LastMessagePreview is blank, when the error text contains "not found" in any
                // case. Local state is then still cleaned up. Every other failure returns early.
                if (!(deleteChat &&
                      string.IsNullOrWhiteSpace(dialog.LastMessagePreview) &&
                      !string.IsNullOrWhiteSpace(result.ErrorMessage) &&
                      result.ErrorMessage.Contains("not found", StringComparison.OrdinalIgnoreCase)))
                {
                    string fallback = deleteChat ? "Failed to delete chat." : "Failed to clear chat history.";
                    // An empty server error is replaced by a fixed message for the operation.
                    return (false, string.IsNullOrWhiteSpace(result.ErrorMessage) ? fallback : result.ErrorMessage);
                }
            }

            // The dialog's thread comes first, then the primary thread from the result, then every
            // extra thread the server listed. Each is added at most once.
            var threadsToClear = new List<string>();
            AddTid(dialog.ThreadId);
            AddTid(result.ThreadId);
            foreach (string apiTid in result.ThreadIds)
            {
                AddTid(apiTid);
            }

            // A ClearedAtMs of zero or below is replaced by the local UTC clock in Unix
            // milliseconds.
            long clearedAt = result.ClearedAtMs > 0 ? result.ClearedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (string tid in threadsToClear)
            {
                InvalidateThreadCalendarCache(tid);
            }

            // The cleared timestamp, the deleteChat flag and the dialog are passed on so local
            // cleanup matches the server's view.
            await ApplyHistoryClearedStateAsync(threadsToClear, clearedAt, true, ct, deleteChat, dialog)
                .ConfigureAwait(false);
            return (true, string.Empty);

            // Skips blank ids and ids already in the list, compared ignoring case, so "T1" and
            // "t1" become one entry.
            void AddTid(string? candidate)
            {
                if (!string.IsNullOrWhiteSpace(candidate) &&
                    !threadsToClear.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                {
                    threadsToClear.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Removes a not-yet-synced outgoing row from WAL, cache, SQLite, and the open timeline (no server round-trip).
        /// </summary>
        private async Task DeleteLocalUnsentMessageAsync(DiscussMessageItem msg)
        {
            // A message with no ThreadId falls back to the currently selected thread, which may
            // itself be null.
            string? tid = !string.IsNullOrWhiteSpace(msg.ThreadId) ? msg.ThreadId! : _selectedThreadId;
            string tempId = (msg.LocalTempId ?? string.Empty).Trim();
            // Captured before any await, so the UI callback can tell that the session was reset in
            // between.
            int sessionGen = Volatile.Read(ref _sessionGeneration);

            var walToDelete = new List<OutboxWalRecord>();
            lock (_outboxSync)
            {
                // Walks backwards so RemoveAt never shifts an index that is still to be visited.
                for (int i = _outboxQueue.Count - 1; i >= 0; i--)
                {
                    OutboxWalRecord rec = _outboxQueue[i];
                    // A non-blank temp id matches records by exact ordinal temp id. When the
                    // message has no temp id, matchLooseAttachment instead needs the same thread,
                    // ignoring case, and an identical CreatedAtMs, for example 1700 equal to 1700.
                    bool matchTemp = !string.IsNullOrWhiteSpace(tempId) &&
                                     string.Equals(rec.LocalTempId, tempId, StringComparison.Ordinal);
                    bool matchLooseAttachment = string.IsNullOrWhiteSpace(tempId) &&
                                                string.Equals(rec.ThreadId, tid, StringComparison.OrdinalIgnoreCase) &&
                                                rec.CreatedAtMs == msg.CreatedAt;
                    if (!matchTemp && !matchLooseAttachment)
                    {
                        continue;
                    }

                    // Matched records are collected so their file and store cleanup can run after
                    // the lock is released, since awaits cannot sit inside a lock.
                    walToDelete.Add(rec);
                    _outboxQueue.RemoveAt(i);
                }
            }

            foreach (OutboxWalRecord rec in walToDelete)
            {
                // Each removed record's staged upload file is handed to the delete helper before
                // its stored record is removed.
                TryDeleteIfStagedUploadFile(rec.LocalFilePath);
                // Failures are logged and swallowed, so one bad record does not stop the cleanup
                // of the rest.
                if (!string.IsNullOrWhiteSpace(rec.LocalTempId))
                {
                    try
                    {
                        await DeleteOutboxRecordSafeAsync(rec.LocalTempId!, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "delete_local_unsent_message_async_delete_file", ex);
                    }
                }
            }

            // The message's own temp id is deleted from the outbox store even when no queued
            // record matched it.
            if (!string.IsNullOrWhiteSpace(tempId))
            {
                try
                {
                    await DeleteOutboxRecordSafeAsync(tempId, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("session", "delete_local_unsent_message_async", ex);
                }
            }

            DiscussMessageItem? nextTail = null;
            bool removedFromCache = false;
            // Cache and storage are touched only when a thread key could be resolved.
            if (!string.IsNullOrWhiteSpace(tid))
            {
                lock (_historySync)
                {
                    // Rows match by reference or by ordinal temp id. On a removal the bucket is
                    // marked recently used, and its new last row, or null when it is empty, is
                    // captured for the dialog summary.
                    if (_historyCache.TryGetValue(tid, out List<DiscussMessageItem>? bucket) &&
                        bucket.RemoveAll(m =>
                            ReferenceEquals(m, msg) ||
                            (!string.IsNullOrWhiteSpace(tempId) &&
                             string.Equals(m.LocalTempId, tempId, StringComparison.Ordinal))) >
                        0)
                    {
                        TouchHistoryLruLocked(tid);
                        nextTail = bucket.Count > 0 ? bucket[bucket.Count - 1] : null;
                        removedFromCache = true;
                    }
                }

                if (removedFromCache)
                {
                    // Storage deletion runs only when the cache actually held the row. The server
                    // id is passed only when positive and the temp id only when non-blank, with
                    // null otherwise. The task is not awaited.
                    _ = _storage.DeleteMessagesAsync(tid, msg.Id > 0 ? new[] { msg.Id } : null,
                        !string.IsNullOrWhiteSpace(tempId) ? new[] { tempId } : null);
                }
            }

            DiscussDialogItem? dlg = null;
            if (!string.IsNullOrWhiteSpace(tid))
            {
                // The dialog list is shared state and is read only under _collectionsSync.
                lock (_collectionsSync)
                {
                    dlg = _allDialogs.FirstOrDefault(d =>
                        string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
                }
            }

            PostUi(() =>
            {
                if (!IsSessionGenerationValid(sessionGen))
                {
                    return;
                }

                // When the cache changed, the summary follows the cache's new tail, or is cleared
                // when the bucket emptied.
                if (dlg != null && removedFromCache)
                {
                    if (nextTail != null)
                    {
                        ApplyMessageToDialogSummary(dlg, nextTail, true);
                        HydrateDialogThumbnailIfNeeded(dlg);
                    }
                    else
                    {
                        ClearDialogSummary(dlg);
                    }
                }

                // Timeline and selection edits apply only when the affected thread is the one on
                // screen.
                if (!string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                bool selectionChanged = false;
                // Reverse removal keeps indices valid. Each removed row is also taken out of the
                // selection so that no selected key points at a missing row.
                for (int i = ActiveMessages.Count - 1; i >= 0; i--)
                {
                    DiscussMessageItem row = ActiveMessages[i];
                    bool match = ReferenceEquals(row, msg) ||
                                 (!string.IsNullOrWhiteSpace(tempId) &&
                                  string.Equals(row.LocalTempId, tempId, StringComparison.Ordinal));
                    if (!match)
                    {
                        continue;
                    }

                    if (IsItemInSelectionState(row))
                    {
                        RemoveItemFromSelectionState(row);
                        selectionChanged = true;
                    }

                    ActiveMessages.RemoveAt(i);
                }

                // The message instance itself may still be selected even when it was not in
                // ActiveMessages.
                if (IsItemInSelectionState(msg))
                {
                    RemoveItemFromSelectionState(msg);
                    selectionChanged = true;
                }

                if (selectionChanged)
                {
                    // Selection mode stays on while either the key set or the reference set is
                    // non-empty. The range anchor is dropped once nothing is selected.
                    _isMessageSelectionMode = _selectedMessageKeys.Count > 0 || _selectedMessageRefs.Count > 0;
                    if (!_isMessageSelectionMode)
                    {
                        _selectionAnchorMessage = null;
                    }

                    MessageSelectionChanged?.Invoke(this, EventArgs.Empty);
                }

                // When the cache did not hold the row, the summary is rebuilt from the timeline's
                // last row instead.
                if (dlg != null && !removedFromCache)
                {
                    DiscussMessageItem? tailRow = ActiveMessages.Count > 0
                        ? ActiveMessages[ActiveMessages.Count - 1]
                        : null;
                    if (tailRow != null)
                    {
                        ApplyMessageToDialogSummary(dlg, tailRow, true);
                        HydrateDialogThumbnailIfNeeded(dlg);
                    }
                    else
                    {
                        ClearDialogSummary(dlg);
                    }
                }

                RefreshActiveTimelinePresentationOnUi();
                // An empty id array is raised because an unsent row has no server id to report.
                ActiveThreadMessagesDeleted?.Invoke(this, Array.Empty<long>());
            });
        }

        /// <summary>
        /// Ignores events while the session is disposed, rejected, paused for re-auth or without a
        /// token, and events that carry no ids.
        /// </summary>
        internal void OnRealtimeMessagesDeleted(object? sender, RealtimeMessagesDeletedEventArgs e)
        {
            if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e.MessageIds.Count == 0)
            {
                return;
            }

            // The ThreadIds list is used when the event has one; otherwise the single ThreadId is
            // wrapped in a one-item list.
            var targets = e.ThreadIds.Count > 0
                ? e.ThreadIds
                : new List<string>(1) { e.ThreadId };

            // Only non-blank threads the session is authorized for, under the event's channel, are
            // kept.
            List<string> threadsToScan = targets
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Where(t => IsAuthorizedProjectOrChannelForThread(t, null, e.Channel, out _))
                .ToList();
            if (threadsToScan.Count == 0)
            {
                return;
            }

            ApplyMessagesDeletedState(threadsToScan, e.MessageIds, e.DeleteForAll, e.DeletedBy, e.DeletedAtMs);
        }

        /// <summary>
        /// Normalizes ids and thread keys, then removes per-thread pins and bookmarks and
        /// invalidates the calendar. Each thread then gets either a soft tombstone or a full row
        /// removal, and finally the whole batch is marked deleted in storage.
        /// </summary>
        private void ApplyMessagesDeletedState(IEnumerable<string> threadsToScan, IReadOnlyCollection<long> messageIds,
            bool deleteForAll, string deletedBy, long deletedAtMs)
        {
            // Ids of zero or below are dropped and duplicates merge, so {0, 5, 5} becomes {5}. An
            // empty result ends the call without side effects.
            var ids = new HashSet<long>(messageIds.Where(id => id > 0));
            if (ids.Count == 0)
            {
                return;
            }

            int sessionGen = Volatile.Read(ref _sessionGeneration);

            // Thread keys are trimmed and de-duplicated ignoring case, so " T1" and "t1" are
            // processed once.
            List<string> threads = threadsToScan
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (threads.Count == 0)
            {
                return;
            }

            foreach (string tid in threads)
            {
                // Pins and bookmarks are cleared before the branch split, so they go in both the
                // soft and the hard path.
                ClearPinnedMessageIfMatchedIds(tid, ids);

                foreach (long deletedId in ids)
                {
                    _bookmarkedMessages.TryRemove(TdStorageEngine.BuildBookmarkKey(tid, deletedId), out _);
                }

                InvalidateThreadCalendarCache(tid);
                DiscussDialogItem? dlg;
                lock (_collectionsSync)
                {
                    dlg = _allDialogs.FirstOrDefault(d =>
                        string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
                }

                // Saved Messages: always full row removal (mandatory local delete).
                // Normal chats: soft delete_for_all uses server tombstones (placeholder text), not local row removal.
                bool mandatoryRowRemoval = DiscussDialogItem.IsSavedMessagesThreadKey(tid, dlg?.TaskId) ||
                                           (dlg?.EffectiveIsSavedMessages ?? false);
                if (deleteForAll && !mandatoryRowRemoval)
                {
                    List<DiscussMessageItem>? capturedTargets = null;
                    bool touchesTail = false;
                    DiscussMessageItem? tailMsg = null;
                    lock (_historySync)
                    {
                        if (_historyCache.TryGetValue(tid, out List<DiscussMessageItem>? bucket))
                        {
                            // The matching cached instances and the current tail are captured
                            // under the lock. touchesTail is true only when the last cached row is
                            // one of the deleted ids.
                            capturedTargets = bucket.Where(m => ids.Contains(m.Id)).ToList();
                            if (capturedTargets.Count > 0)
                            {
                                touchesTail = bucket.Count > 0 && ids.Contains(bucket[bucket.Count - 1].Id);
                                tailMsg = bucket.Count > 0 ? bucket[bucket.Count - 1] : null;
                                TouchHistoryLruLocked(tid);
                            }
                        }
                    }

                    // A UI pass is posted only when the cache held targets or the thread is open
                    // on screen.
                    if ((capturedTargets != null && capturedTargets.Count > 0) ||
                        string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                    {
                        var tombstoneCaptured = capturedTargets ?? new List<DiscussMessageItem>();
                        PostUi(() =>
                        {
                            if (!IsSessionGenerationValid(sessionGen))
                            {
                                return;
                            }

                            // A set joins the cached instances with open timeline rows of those
                            // ids, so an instance held in both places is marked once.
                            var toMark = new HashSet<DiscussMessageItem>(tombstoneCaptured);
                            if (string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (DiscussMessageItem row in ActiveMessages)
                                {
                                    if (ids.Contains(row.Id))
                                    {
                                        toMark.Add(row);
                                    }
                                }
                            }

                            // A tombstone keeps the row but empties its text, media, duration,
                            // thumbnail, drawing and reactions, and records who deleted it and
                            // when.
                            foreach (DiscussMessageItem item in toMark)
                            {
                                item.IsDeleted = true;
                                item.DeletedByUsername = deletedBy;
                                item.DeletedAt = deletedAtMs;
                                item.Content = string.Empty;
                                item.MediaUrl = string.Empty;
                                item.PosterUrl = string.Empty;
                                item.FileName = string.Empty;
                                item.AudioDurationSeconds = 0;
                                item.ThumbnailSource = null;
                                item.ClearLinkedDrawing();
                                item.Reactions = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                            }

                            // The dialog summary is refreshed only when the deleted set included
                            // the tail, and it is passed the tombstoned tail itself.
                            if (touchesTail && dlg != null && tailMsg != null)
                            {
                                ApplyMessageToDialogSummary(dlg, tailMsg, false);
                            }

                            if (string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                            {
                                RemoveMessageIdsFromSelectionOnUi(ids);
                                RefreshActiveTimelinePresentationOnUi();
                                ActiveThreadMessagesDeleted?.Invoke(this, ids.ToList());
                            }
                        });
                    }

                    // A soft delete never falls through to the hard-removal path below.
                    continue;
                }

                int removed = 0;
                DiscussMessageItem? nextTail = null;
                lock (_historySync)
                {
                    if (_historyCache.TryGetValue(tid, out List<DiscussMessageItem>? bucket))
                    {
                        // In the hard path the rows leave the bucket, and the new tail is captured
                        // for the summary.
                        removed = bucket.RemoveAll(m => ids.Contains(m.Id));
                        if (removed > 0)
                        {
                            TouchHistoryLruLocked(tid);
                            nextTail = bucket.Count > 0 ? bucket[bucket.Count - 1] : null;
                        }
                    }
                }

                bool matchesSelected = string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase);
                if (removed > 0)
                {
                    // Storage rows are deleted by id only when the cache actually removed
                    // something, and the task is not awaited.
                    _ = _storage.DeleteMessagesAsync(tid, ids, null);
                }

                // Nothing needs the UI when the cache held none of the ids and the thread is not
                // on screen.
                if (removed <= 0 && !matchesSelected)
                {
                    continue;
                }

                PostUi(() =>
                {
                    if (!IsSessionGenerationValid(sessionGen))
                    {
                        return;
                    }

                    if (dlg != null && removed > 0)
                    {
                        if (nextTail != null)
                        {
                            ApplyMessageToDialogSummary(dlg, nextTail, true);
                            HydrateDialogThumbnailIfNeeded(dlg);
                        }
                        else
                        {
                            ClearDialogSummary(dlg);
                        }
                    }

                    if (matchesSelected)
                    {
                        for (int i = ActiveMessages.Count - 1; i >= 0; i--)
                        {
                            if (ids.Contains(ActiveMessages[i].Id))
                            {
                                ActiveMessages.RemoveAt(i);
                            }
                        }

                        // When the cache had none of the ids, the summary is rebuilt from the
                        // timeline tail left after removal, or cleared when the timeline is empty.
                        if (dlg != null && removed == 0)
                        {
                            DiscussMessageItem? tail = ActiveMessages.Count > 0
                                ? ActiveMessages[ActiveMessages.Count - 1]
                                : null;
                            if (tail != null)
                            {
                                ApplyMessageToDialogSummary(dlg, tail, true);
                                HydrateDialogThumbnailIfNeeded(dlg);
                            }
                            else
                            {
                                ClearDialogSummary(dlg);
                            }
                        }

                        RemoveMessageIdsFromSelectionOnUi(ids);
                        RefreshActiveTimelinePresentationOnUi();
                        ActiveThreadMessagesDeleted?.Invoke(this, ids.ToList());
                    }
                });
            }

            // Runs for every normalized thread in both paths, after the per-thread loop. The
            // returned task is not awaited.
            _storage.MarkMessagesDeletedLocalAsync(threads, ids, deletedBy, deletedAtMs);
        }


        /// <summary>
        /// Blank or whitespace input is false. Otherwise the trimmed id matches a known prefix, or
        /// contains "DM_" or "DM:" ignoring case. So "project_dm_x" matches through the contains
        /// check, and "general" does not.
        /// </summary>
        private static bool IsDmThreadIdentifier(string? tid)
        {
            string t = (tid ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return false;
            }

            return t.StartsWith("dm_", StringComparison.OrdinalIgnoreCase) ||
                   t.StartsWith("thread_non_project_dm", StringComparison.OrdinalIgnoreCase) ||
                   t.StartsWith("saved_messages", StringComparison.OrdinalIgnoreCase) ||
                   t.Contains("DM_", StringComparison.OrdinalIgnoreCase) ||
                   t.Contains("DM:", StringComparison.OrdinalIgnoreCase);
        }
    }
}
