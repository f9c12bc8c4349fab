/*
 * Keeps session state in step when conversation history is cleared or drawings are unlinked from
 * messages, and resolves task context and launch links for dialogs. Realtime clear events are
 * filtered down to authorized threads and handed to ApplyHistoryClearedStateAsync. That method
 * records cutoffs, prunes the in-memory history cache under _historySync, starts storage writes,
 * and posts UI updates that are dropped if the session generation has changed in the meantime.
 * Drawing unlinks follow the same shape: change the cached items under the lock, persist them per
 * thread, then refresh the open timeline on the UI thread. Dialog lists are read and changed under
 * _collectionsSync, while the reply recount works only on the page passed to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>
        /// Clears the linked-drawing fields on every cached message named by id or, in fallback
        /// mode, carrying drawingId, then persists the changed messages per thread and refreshes
        /// the open timeline. Example: messageId 0 with an empty list and drawingId 7 not deleted
        /// leaves no ids, so every message linked to drawing 7 is cleared. With messageId 12 and
        /// drawingId 7 not deleted, only message 12 is cleared.
        /// </summary>
        internal void ApplyMessageDrawingUnlinkedUpdate(
            string hintThreadId,
            long messageId,
            int drawingId,
            bool drawingDeleted,
            IReadOnlyList<UnlinkedDrawingMessageRef> unlinkedMessages)
        {
            // A set is used so an id given both as messageId and in the ref list is matched once;
            // ids of zero or below are ignored.
            var targetMessageIds = new HashSet<long>();
            if (messageId > 0)
            {
                targetMessageIds.Add(messageId);
            }

            if (unlinkedMessages != null)
            {
                foreach (var refItem in unlinkedMessages)
                {
                    if (refItem.MessageId > 0)
                    {
                        targetMessageIds.Add(refItem.MessageId);
                    }
                }
            }

            // 空 unlinked 列表但 drawing 已删时，按 drawingId 全量兜底匹配
            var matchByDrawingId = drawingId > 0 && (drawingDeleted || targetMessageIds.Count == 0);
            // With no positive ids and no usable drawing id, for example all inputs zero, or
            // drawingId 0 with an empty list, there is nothing to match.
            if (targetMessageIds.Count == 0 && !matchByDrawingId)
            {
                return;
            }

            // Read before any work so the posted UI callback can tell whether the session was
            // replaced and skip stale updates.
            var sessionGen = Volatile.Read(ref _sessionGeneration);
            // Holds only items whose cached fields actually changed, so the UI pass can tell a
            // cache-backed item, which just needs a refresh, from an instance found only in the
            // view, which must be cleared.
            var mutatedHistoryItems = new HashSet<DiscussMessageItem>();
            // Filled inside the lock and written out after it, so the storage calls are never made
            // while _historySync is held.
            var persistQueue = new List<(string ThreadId, List<DiscussMessageItem> Messages)>();

            lock (_historySync)
            {
                foreach (var kv in _historyCache)
                {
                    var threadId = kv.Key;
                    var messages = kv.Value;
                    List<DiscussMessageItem> dirtyForThread = null;

                    for (var i = 0; i < messages.Count; i++)
                    {
                        var item = messages[i];
                        var shouldClear = targetMessageIds.Contains(item.Id)
                                          || (matchByDrawingId && item.LinkedDrawingId == drawingId);
                        if (!shouldClear)
                        {
                            continue;
                        }

                        // Only items for which the setter reports true are recorded for refresh
                        // and persistence. The setter used here is the notification-free one;
                        // RefreshLinkedDrawing is called later on the UI thread instead.
                        if (item.SetLinkedDrawingFieldsWithoutNotify(null, null, null, null, null))
                        {
                            mutatedHistoryItems.Add(item);
                            dirtyForThread ??= new List<DiscussMessageItem>();
                            dirtyForThread.Add(item);
                        }
                    }

                    if (dirtyForThread != null)
                    {
                        persistQueue.Add((threadId, dirtyForThread));
                    }
                }
            }

            foreach (var (threadId, dirty) in persistQueue)
            {
                // The write is started without being awaited, so this method returns before the
                // changes reach storage.
                _storage.UpsertMessagesAsync(threadId, dirty);
            }

            PostUi(() =>
            {
                // A generation change between the cache update and this callback means another
                // session owns the view, so nothing is touched.
                if (!IsSessionGenerationValid(sessionGen))
                {
                    return;
                }

                foreach (var item in mutatedHistoryItems)
                {
                    item.RefreshLinkedDrawing();
                }

                // The open timeline may hold instances that are not in the cache. Those hits are
                // cleared directly instead of refreshed, using the same id-or-drawing rule as the
                // cache pass.
                for (var i = 0; i < ActiveMessages.Count; i++)
                {
                    var item = ActiveMessages[i];
                    var hit = targetMessageIds.Contains(item.Id)
                              || (matchByDrawingId && item.LinkedDrawingId == drawingId);
                    if (hit)
                    {
                        if (mutatedHistoryItems.Contains(item))
                        {
                            item.RefreshLinkedDrawing();
                        }
                        else
                        {
                            item.ClearLinkedDrawing();
                        }
                    }

                    // Grouped media children are matched by their own ids and drawing ids, because
                    // a child can be linked even when its parent message is not.
                    if (item.GroupMediaItems.Count <= 0)
                    {
                        continue;
                    }

                    for (var j = 0; j < item.GroupMediaItems.Count; j++)
                    {
                        var sub = item.GroupMediaItems[j];
                        var subHit = targetMessageIds.Contains(sub.Id)
                                     || (matchByDrawingId && sub.LinkedDrawingId == drawingId);
                        if (!subHit)
                        {
                            continue;
                        }

                        if (mutatedHistoryItems.Contains(sub))
                        {
                            sub.RefreshLinkedDrawing();
                        }
                        else
                        {
                            sub.ClearLinkedDrawing();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Ignores the notice while the session is disposed, rejected, paused for reauth or without
        /// any token, and when the cleared timestamp is not positive.
        /// </summary>
        private void OnRealtimeHistoryCleared(object sender, RealtimeHistoryClearedEventArgs e)
        {
            if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
            {
                return;
            }

            if (e.ClearedAtMs <= 0)
            {
                return;
            }

            // Prefers the multi-thread list. When it is empty, it falls back to the single
            // ThreadId, which the filter below drops if it is blank.
            var raw = e.ThreadIds.Count > 0 ? e.ThreadIds : new List<string> { e.ThreadId };
            // Each thread must pass the project or channel authorization check for the event's
            // channel. Unauthorized ids are skipped, and if none remain nothing is applied.
            var authorized = raw
                .Where(t => !string.IsNullOrWhiteSpace(t)
                            && IsAuthorizedProjectOrChannelForThread(t, null, e.Channel, out _))
                .ToList();
            if (authorized.Count == 0)
            {
                return;
            }

            // Realtime clears never remove failed outbox entries. DeleteChat selects the mode that
            // also tombstones the dialog and removes it from the list.
            _ = ApplyHistoryClearedStateAsync(authorized, e.ClearedAtMs, clearFailedOutboxToo: false, CancellationToken.None, removeDialogFromList: e.DeleteChat);
        }

        /// <summary>
        /// Applies a clear at clearedAtMs to the given threads. It can drop failed outbox records,
        /// then records the cutoff and prunes the cache, storage, bookmarks and open view. When
        /// removeDialogFromList is set, it also tombstones and removes the dialogs. Messages with
        /// CreatedAt at or before the cutoff are cleared, and unsent messages survive unless
        /// clearFailedOutboxToo is true.
        /// </summary>
        private async Task ApplyHistoryClearedStateAsync(
            IEnumerable<string> threadsToClear,
            long clearedAtMs,
            bool clearFailedOutboxToo,
            CancellationToken ct,
            bool removeDialogFromList = false,
            DiscussDialogItem targetDialog = null)
        {
            if (clearedAtMs <= 0 || _disposed)
            {
                return;
            }

            // The account key is captured so the work can stop if the account switched during the
            // awaited WAL compaction below.
            var sessionGen = Volatile.Read(ref _sessionGeneration);
            var acctKey = _storage.AccountKey;

            // Ids are trimmed and deduplicated case-insensitively, so " A " and "a" count as one
            // thread; blank entries are dropped.
            var uniqueThreads = threadsToClear
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (uniqueThreads.Count == 0)
            {
                return;
            }

            if (clearFailedOutboxToo)
            {
                var threadSet = new HashSet<string>(uniqueThreads, StringComparer.OrdinalIgnoreCase);
                var toRemove = new List<OutboxWalRecord>();
                lock (_outboxSync)
                {
                    // Walks backwards so RemoveAt does not shift entries not yet visited. Only
                    // Failed records in a cleared thread created at or before the cutoff go: with
                    // cutoff 1000, a failed record at 999 is removed and one at 1001 stays.
                    for (var k = _outboxQueue.Count - 1; k >= 0; k--)
                    {
                        var x = _outboxQueue[k];
                        if (!threadSet.Contains(x.ThreadId) ||
                            x.State != MessageDeliveryState.Failed ||
                            x.CreatedAtMs > clearedAtMs)
                        {
                            continue;
                        }

                        toRemove.Add(x);
                        _outboxQueue.RemoveAt(k);
                    }
                }

                foreach (var removed in toRemove)
                {
                    // Local files are handled only after _outboxSync is released, so no file work
                    // runs under the lock.
                    TryDeleteIfStagedUploadFile(removed.LocalFilePath);
                }

                if (toRemove.Count > 0)
                {
                    try
                    {
                        // The WAL is compacted only when something was removed. A failure is
                        // logged and does not stop the rest of the clear.
                        await CompactWalSafeAsync(ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed(
                            "session",
                            "apply_history_cleared_state_async_delete_file",
                            ex);
                    }
                }
            }

            // Checked again after the await, because a dispose or account switch during compaction
            // must not let this clear reach another account's state.
            if (_disposed || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
            {
                return;
            }

            // Dialog objects touched by the clear. They are used later for tombstone keys and list
            // removal when removeDialogFromList is set.
            var dialogsUiForDeselect = new List<DiscussDialogItem>();
            if (targetDialog != null)
            {
                dialogsUiForDeselect.Add(targetDialog);
            }

            // Cutoff persistence is limited to the first 16 threads; every thread still gets the
            // in-memory cutoff.
            var cutoffPersistBudget = 0;
            foreach (var tid in uniqueThreads)
            {
                // Cutoffs only move forward. An existing 2000 stays 2000 when an older clear at
                // 1500 arrives.
                _clearedCutoffs.AddOrUpdate(tid, clearedAtMs, (_, prev) => Math.Max(prev, clearedAtMs));
                if (cutoffPersistBudget < 16)
                {
                    cutoffPersistBudget++;
                    _storage.SaveClearedCutoffAsync(tid, clearedAtMs);
                }

                ClearPinnedMessageIfCleared(tid, clearedAtMs);
                InvalidateThreadCalendarCache(tid);
                List<DiscussMessageItem> remainingAfterCutoffFilter = null;
                lock (_historySync)
                {
                    if (_historyCache.TryGetValue(tid, out var messages))
                    {
                        // 先移除被清空范围内消息的书签，再构造剩余消息列表
                        foreach (var removedMessage in messages)
                        {
                            // Bookmarks are dropped only for messages with a positive id created
                            // at or before the cutoff. Unsent local messages with no id are
                            // skipped.
                            if (removedMessage.Id <= 0 || removedMessage.CreatedAt > clearedAtMs)
                            {
                                continue;
                            }

                            _bookmarkedMessages.TryRemove(TdStorageEngine.BuildBookmarkKey(tid, removedMessage.Id), out _);
                        }

                        // A message survives if it is newer than the cutoff, or, when failed
                        // outbox entries are kept, if it is not yet Sent. With
                        // clearFailedOutboxToo true, only newer messages survive.
                        var remaining = messages
                            .Where(m => m.CreatedAt > clearedAtMs || (!clearFailedOutboxToo && m.DeliveryState != MessageDeliveryState.Sent))
                            .ToList();
                        SetHistoryLocked(tid, remaining);
                        // A separate copy is kept for the emptiness check that runs after the lock
                        // is released.
                        remainingAfterCutoffFilter = remaining.ToList();
                    }
                }

                // If a full clear leaves nothing in the cache, the stored history is overwritten
                // with an empty list; otherwise storage prunes rows up to the cutoff. A thread
                // missing from the cache always takes the prune path, because the copy stays null.
                _ = clearFailedOutboxToo && remainingAfterCutoffFilter is { Count: 0 }
                    ? _storage.SaveHistoryAsync(tid, Array.Empty<DiscussMessageItem>())
                    : _storage.PruneHistoryUpToCutoffAsync(tid, clearedAtMs, clearFailedOutboxToo);

                DiscussDialogItem dlg;
                lock (_collectionsSync)
                {
                    dlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
                }

                if (dlg != null && !dialogsUiForDeselect.Contains(dlg))
                {
                    dialogsUiForDeselect.Add(dlg);
                }

                // The unread count and summary are reset only when the dialog's last message is
                // not newer than the cutoff, so a message newer than the clear keeps its preview.
                if (dlg != null && dlg.LastMessageTime <= clearedAtMs)
                {
                    PostUi(() =>
                    {
                        if (!IsSessionGenerationValid(sessionGen))
                        {
                            return;
                        }

                        dlg.UnreadCount = 0;
                        ClearDialogSummary(dlg);
                    });
                }

                // 当前正在打开的会话被清空时，直接移除右侧已被清空的 ActiveMessages,
                // 让界面立刻反映清空结果。
                // 从会话列表移除模式不走此路径。
                if (removeDialogFromList)
                {
                    continue;
                }

                // Only the thread currently open on screen needs its visible messages trimmed
                // here.
                if (!string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                PostUi(() =>
                {
                    if (!IsSessionGenerationValid(sessionGen))
                    {
                        return;
                    }

                    ClearMessageSelection();
                    DismissUnreadDividerForThread(tid);
                    // Walks backwards so removals keep indexes valid. The keep-or-remove rule
                    // mirrors the cache filter above: Sent messages, or all messages on a full
                    // clear, at or before the cutoff are removed.
                    for (var i = ActiveMessages.Count - 1; i >= 0; i--)
                    {
                        var removed = ActiveMessages[i];
                        if ((clearFailedOutboxToo || removed.DeliveryState == MessageDeliveryState.Sent)
                            && removed.CreatedAt <= clearedAtMs)
                        {
                            ActiveMessages.RemoveAt(i);
                        }
                    }

                    RefreshActiveTimelinePresentationOnUi(null);
                    // Listeners are told there are no older pages left to load for the cleared
                    // thread.
                    OlderMessagesAvailabilityChanged?.Invoke(this, false);
                });
            }

            // One purge call covers all cleared threads after the per-thread loop, and it is not
            // awaited.
            _storage.PurgeThreadHistoryBelowCutoffAsync(uniqueThreads, clearedAtMs);

            if (!removeDialogFromList)
            {
                // 仅清空历史时保留会话本身。
                return;
            }

            // 以下为从会话列表中移除会话的模式。
            var threadKeys = new HashSet<string>(uniqueThreads.Take(16), StringComparer.OrdinalIgnoreCase);
            // Extends the tombstone set, which starts with the first 16 thread ids, with every
            // deletion key each affected dialog reports, so keys other than the thread id are
            // tombstoned too.
            foreach (var dialogToTombstone in dialogsUiForDeselect)
            {
                foreach (var key in GetDialogDeletionKeys(dialogToTombstone))
                {
                    threadKeys.Add(key);
                }
            }

            foreach (var key in threadKeys)
            {
                // Tombstone cutoffs only move forward, like the history cutoffs, and any
                // synthesized-dialog sequence kept for the key is dropped.
                _deletedDialogs.AddOrUpdate(key, clearedAtMs, (_, prev) => Math.Max(prev, clearedAtMs));
                _realtimeSynthesizedDialogSeq.TryRemove(key, out _);
            }

            _storage.SaveDeletedDialogCutoffsAsync(threadKeys, clearedAtMs);

            var deselectedActive = false;
            List<DiscussDialogItem> dialogsSnapshotForStore = null;
            // Dialogs are stored under the active project key, or under NON_PROJECT when no
            // project is active.
            var storeProjectForPersist = string.IsNullOrWhiteSpace(_activeProjectKey) ? "NON_PROJECT" : _activeProjectKey!;

            lock (_collectionsSync)
            {
                // A dialog is removed if it was collected above, belongs to a cleared thread, or
                // is now suppressed by a deletion cutoff. Walking backwards keeps indexes valid
                // during RemoveAt.
                for (var i = _allDialogs.Count - 1; i >= 0; i--)
                {
                    var dlgItem = _allDialogs[i];

                    if (!(dialogsUiForDeselect.Contains(dlgItem)
                         || uniqueThreads.Contains(dlgItem.ThreadId, StringComparer.OrdinalIgnoreCase)
                         || ShouldSuppressDeletedDialog(dlgItem, out _)))
                    {
                        continue;
                    }

                    // Pinned 置顶会话直接保留于左侧列表, 仅将摘要置空, 不遵循正常的"移除选中项"模式
                    if (IsPinnedGeneralForSelectedProject(dlgItem))
                    {
                        dlgItem.UnreadCount = 0;
                        ClearDialogSummary(dlgItem);
                        continue;
                    }

                    // Removing the dialog that is currently open means the selection must be
                    // dropped once the loop ends.
                    if (dlgItem == SelectedDialog || string.Equals(dlgItem.ThreadId, _selectedThreadId, StringComparison.OrdinalIgnoreCase))
                    {
                        deselectedActive = true;
                    }

                    _allDialogs.RemoveAt(i);
                }

                // Covers a selected cleared thread whose dialog was not found in the list. It
                // still counts as deselected, unless the selected dialog is the pinned general one
                // that stays in place.
                if (!deselectedActive && !string.IsNullOrWhiteSpace(_selectedThreadId)
                    && uniqueThreads.Contains(_selectedThreadId, StringComparer.OrdinalIgnoreCase))
                {
                    var sdCheck = SelectedDialog;
                    if (sdCheck == null || !IsPinnedGeneralForSelectedProject(sdCheck))
                    {
                        deselectedActive = true;
                    }
                }

                if (deselectedActive)
                {
                    // Records the dismissal, empties the selected thread id and selected dialog,
                    // and resets the unread divider state, all under the same lock as the removal.
                    _userDismissedActiveDialog = true;
                    _selectedThreadId = string.Empty;
                    SelectedDialog = null;
                    ResetUnreadDividerStateForThread(string.Empty);
                }

                // The snapshot is taken inside the lock, so the storage write sees the list
                // exactly as it was after removal.
                dialogsSnapshotForStore = _allDialogs.ToList();
            }

            if (dialogsSnapshotForStore is not null)
            {
                _storage.SaveDialogsAsync(storeProjectForPersist, dialogsSnapshotForStore);
            }

            RebuildFilteredCollectionsOnUi();

            var dialogsForUi = uniqueThreads.ToList();
            PostUi(() =>
            {
                if (_disposed || _authRejected || !IsSessionGenerationValid(sessionGen))
                {
                    return;
                }

                // When the open dialog was removed, the view is emptied and selection, header and
                // paging listeners are notified. Nothing else runs.
                if (deselectedActive)
                {
                    ActiveMessages.Clear();
                    ApplyExclusiveSelectionOnUi(null);
                    ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
                    HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
                    OlderMessagesAvailabilityChanged?.Invoke(this, false);
                    return;
                }

                // Otherwise, an open thread that was cleared but kept in the list also gets its
                // timeline emptied.
                if (string.IsNullOrWhiteSpace(_selectedThreadId) || !dialogsForUi.Contains(_selectedThreadId, StringComparer.OrdinalIgnoreCase))
                {
                    return;
                }

                DismissUnreadDividerForThread(_selectedThreadId);
                ActiveMessages.Clear();
                RefreshActiveTimelinePresentationOnUi(null);
                OlderMessagesAvailabilityChanged?.Invoke(this, false);
            });
        }

        /// <summary>解析会话关联的任务上下文：先查日程任务缓存（GetCachedScheduleTasksAsync），未命中时再从远端获取。
        /// 会话为私聊或保存消息、不属于具体项目或找不到匹配任务时返回 null。
        /// </summary>
        public async Task<TaskContextCardInfo> ResolveTaskContextForDialogAsync(DiscussDialogItem dialog, CancellationToken ct = default)
        {
            if (dialog == null || _disposed || _authRejected)
            {
                return null;
            }

            // 私聊与保存消息会话不关联任务
            if (dialog.EffectiveIsDirectMessage || dialog.EffectiveIsSavedMessages)
            {
                return null;
            }

            // Blank task codes, and GENERAL or GENERAL_DISCUSSION in any letter case, have no
            // schedule task behind them.
            var taskCode = (dialog.TaskId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(taskCode)
                || string.Equals(taskCode, "GENERAL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(taskCode, "GENERAL_DISCUSSION", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The dialog's own project file takes priority, with the selected project's file key
            // as the fallback. NON_PROJECT or blank means there is no project to search.
            var projectFile = !string.IsNullOrWhiteSpace(dialog.ProjectFile)
                ? dialog.ProjectFile.Trim()
                : (SelectedProject?.EffectiveFileKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(projectFile) || string.Equals(projectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // 解析项目 ID
            var projectId = 0;
            // Uses the selected project when it matches the file key, and otherwise searches the
            // cached project list. projectId stays 0 when nothing matches, and the task lookup
            // still goes ahead.
            var selectedProj = SelectedProject;
            if (selectedProj != null
                && !selectedProj.IsNonProjectScope
                && DoesProjectItemMatchFileKey(selectedProj, projectFile))
            {
                projectId = selectedProj.Id;
            }
            else
            {
                lock (_collectionsSync)
                {
                    var proj = _cachedProjects.FirstOrDefault(p =>
                        p != null && !p.IsNonProjectScope && DoesProjectItemMatchFileKey(p, projectFile));
                    if (proj != null)
                    {
                        projectId = proj.Id;
                    }
                }
            }

            var tasks = await GetCachedScheduleTasksAsync(projectFile).ConfigureAwait(false);
            var matchedTask = ScheduleTaskOption.FindMatchingTaskForDialog(dialog, tasks);

            // Fetches remotely only when the cache misses, a token exists and the caller has not
            // cancelled. A failed or empty fetch leaves the match null, so null is returned.
            if (matchedTask == null && _auth.HasAnyToken && !ct.IsCancellationRequested)
            {
                var remote = await FetchRemoteScheduleTasksAsync(projectFile, ct).ConfigureAwait(false);
                if (remote.Success && remote.Tasks.Count > 0)
                {
                    matchedTask = ScheduleTaskOption.FindMatchingTaskForDialog(dialog, remote.Tasks);
                }
            }

            if (matchedTask == null)
            {
                return null;
            }

            // 把任务进度回填到会话及同一线程的其他会话项
            var resolvedPct = Math.Clamp(matchedTask.Progress * 100d, 0d, 100d);
            // Progress is scaled by 100 and clamped to 0 to 100, so 0.42 gives 42 and 1.3 gives
            // 100. On the UI thread it is written to this dialog and to the first other dialog
            // that shares its thread id.
            PostUi(() =>
            {
                if (_disposed)
                {
                    return;
                }

                dialog.TaskProgressPercent = resolvedPct;
                DiscussDialogItem counterpart;
                lock (_collectionsSync)
                {
                    counterpart = _allDialogs.FirstOrDefault(d =>
                        d != null && !ReferenceEquals(d, dialog)
                                  && string.Equals(d.ThreadId, dialog.ThreadId, StringComparison.OrdinalIgnoreCase));
                }

                if (counterpart != null)
                {
                    counterpart.TaskProgressPercent = resolvedPct;
                }
            });

            // 提取最近一条关联图纸的信息
            int? initDrawingId = null;
            string initDrawingCode = null;
            int? initPinPinId = null, initPinPage = null;
            string initPinZone = null;
            try
            {
                // Copies the cached thread under the lock, then scans from the end of the list.
                // Drawing and pin fields are taken from the last message in cache order with a
                // positive linked drawing id.
                List<DiscussMessageItem> snapshot = null;
                lock (_historySync)
                {
                    if (_historyCache.TryGetValue(dialog.ThreadId, out var msgs))
                    {
                        snapshot = msgs.ToList();
                    }
                }

                if (snapshot != null)
                {
                    for (var i = snapshot.Count - 1; i >= 0; i--)
                    {
                        var m = snapshot[i];
                        if (m != null && m.HasLinkedDrawing && m.LinkedDrawingId.GetValueOrDefault() > 0)
                        {
                            initDrawingId = m.LinkedDrawingId;
                            initDrawingCode = m.LinkedDrawingCode;
                            initPinPinId = m.PinnedDrawingPinId;
                            initPinPage = m.PinnedDrawingPage;
                            initPinZone = m.PinnedDrawingZone;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the drawing fields is logged, and the card is still
                // built without them.
                DiscussDiagnosticLogger.TraceSwallowed("session", "resolve_task_context_for_dialog_async", ex);
            }

            // projectId can be 0 here when no project matched the file key, and the drawing
            // arguments stay null when no linked message was found.
            return TaskContextCardInfo.FromScheduleTask(dialog, matchedTask, projectId, initDrawingId, initDrawingCode, initPinPinId, initPinPage, initPinZone);
        }

        public string BuildProjectDrawingsUrl(DiscussDialogItem dialog, int? explicitProjectId = null)
        {
            // The project id is chosen in order: the explicit argument, the selected
            // non-project-scope-free project, then the dialog's resolved project. Values of zero
            // or below fall through, and 0 is passed on if every source fails.
            var projectId = explicitProjectId ?? 0;
            if (projectId <= 0
                && SelectedProject is { IsNonProjectScope: false } selectedProject)
            {
                projectId = selectedProject.Id;
            }

            if (projectId <= 0 && dialog != null)
            {
                projectId = ResolveProjectForDialog(dialog)?.Id ?? 0;
            }

            return _api.BuildProjectDrawingsUrl(projectId, dialog?.Wbs);
        }

        public bool IsTrustedLaunchUrl(Uri uri)
        {
            // A null uri returns false without calling the API client.
            return uri is not null && _api.IsTrustedUrl(uri);
        }

        /// <summary>
        /// 代理委派到 DiscussApiClient 的进度更新工作流单次交接。
        /// </summary>
        public Task<string> ResolveUpdateProgressLaunchUrlAsync(
            DiscussDialogItem dialog,
            string filter = "this-week",
            bool openApprovals = false,
            string batchKey = null,
            CancellationToken ct = default,
            string explicitProjectName = null)
        {
            // The project name is chosen in order: the explicit name, then the dialog's resolved
            // project name or its ProjectFile (skipped for direct and saved-messages dialogs),
            // then the selected project's name or file key.
            string projectName = null;
            if (!string.IsNullOrWhiteSpace(explicitProjectName))
            {
                projectName = explicitProjectName.Trim();
            }
            else if (dialog != null && !dialog.IsDirectMessage && !EVTAREL.Discuss.Models.DiscussDialogItem.IsSavedMessagesThreadKey(dialog.ThreadId, dialog.TaskId))
            {
                var project = ResolveProjectForDialog(dialog);
                projectName = !string.IsNullOrWhiteSpace(project?.Name) ? project.Name.Trim() : dialog.ProjectFile;
            }
            else if (SelectedProject != null && !SelectedProject.IsNonProjectScope)
            {
                projectName = !string.IsNullOrWhiteSpace(SelectedProject.Name) ? SelectedProject.Name.Trim() : SelectedProject.EffectiveFileKey;
            }

            if (!string.IsNullOrWhiteSpace(projectName))
            {
                // Reduces the name to one project segment. Backslashes become slashes and outer
                // slashes are trimmed, then the first segment is kept; a name with no slash that
                // ends in .mpp or .xml loses its extension. Example: "\Alpha\Plan.mpp" gives
                // "Alpha", and "Plan.xml" gives "Plan".
                var normalized = projectName.Replace('\\', '/').Trim('/');
                if (normalized.Contains('/', StringComparison.Ordinal))
                {
                    normalized = normalized.Split('/', StringSplitOptions.None)[0].Trim();
                }
                else if (normalized.EndsWith(".mpp", StringComparison.OrdinalIgnoreCase) ||
                         normalized.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = Path.GetFileNameWithoutExtension(normalized);
                }

                projectName = normalized;
            }

            // A null or blank project name is still passed on to the handoff request.
            return _api.RequestUpdateProgressHandoffUrlAsync(projectName, filter, openApprovals, batchKey, ct);
        }

        /// <summary>
        /// Recompute <see cref="DiscussMessageItem.ReplyCount"/> for a locally loaded page by comparing
        /// <see cref="DiscussMessageItem.ReplyToId"/> links against messages present in the same list.
        /// </summary>
        internal static void RecomputeLocalSubThreadCounts(IList<DiscussMessageItem> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            // The first pass indexes non-deleted messages with positive ids. Deleted messages get
            // their reply count and preview reset and are left out, so they can never count as
            // parents.
            var byId = new Dictionary<long, DiscussMessageItem>();
            foreach (var msg in messages)
            {
                if (msg is null)
                {
                    continue;
                }

                if (msg.IsDeleted)
                {
                    if (msg.ReplyCount != 0)
                    {
                        msg.ReplyCount = 0;
                    }

                    if (!string.IsNullOrEmpty(msg.ReplyPreviewSenders))
                    {
                        msg.ReplyPreviewSenders = string.Empty;
                    }

                    continue;
                }

                if (msg.Id <= 0)
                {
                    continue;
                }

                byId[msg.Id] = msg;
            }

            if (byId.Count == 0)
            {
                return;
            }

            // The second pass counts direct replies per parent within this page. Deleted and call
            // messages are skipped on both sides, as are self-replies and parents not in the page.
            var directChildCounts = new Dictionary<long, int>();
            var directChildPreviewSenders = new Dictionary<long, List<string>>();
            foreach (var msg in messages)
            {
                if (msg is null || msg.IsDeleted || msg.IsCallMessage)
                {
                    continue;
                }

                var parentId = msg.ReplyToId ?? 0;
                if (parentId <= 0 || parentId == msg.Id || !byId.TryGetValue(parentId, out var parent) || parent.IsDeleted || parent.IsCallMessage)
                {
                    continue;
                }

                directChildCounts[parentId] = directChildCounts.TryGetValue(parentId, out var count) ? count + 1 : 1;

                // Sender names lose leading @ and are kept unique case-insensitively, at most
                // three per parent, with the oldest dropped when a fourth appears. Example:
                // replies from a, b, c, d keep b, c, d.
                var senderName = (msg.Sender ?? string.Empty).Trim().TrimStart('@');
                if (!string.IsNullOrWhiteSpace(senderName))
                {
                    if (!directChildPreviewSenders.TryGetValue(parentId, out var names))
                    {
                        names = new List<string>();
                        directChildPreviewSenders[parentId] = names;
                    }

                    if (!names.Contains(senderName, StringComparer.OrdinalIgnoreCase))
                    {
                        names.Add(senderName);
                        if (names.Count > 3)
                        {
                            names.RemoveAt(0);
                        }
                    }
                }
            }

            foreach (var kv in byId)
            {
                var item = kv.Value;
                var localCount = directChildCounts.TryGetValue(kv.Key, out var lc) ? lc : 0;
                // Counts only grow. A stored count larger than the local one is kept, since a page
                // may hold only some of a message's replies. Example: stored 5 and local 2 stays
                // 5, stored 0 and local 2 becomes 2.
                var baseline = Math.Max(item.ReplyCount, localCount);
                if (item.ReplyCount != baseline)
                {
                    item.ReplyCount = baseline;
                }

                // Previews only fill empty values and list the newest sender first, so the kept
                // names b, c, d become "d, c, b".
                if (string.IsNullOrWhiteSpace(item.ReplyPreviewSenders) && directChildPreviewSenders.TryGetValue(kv.Key, out var preview) && preview.Count > 0)
                {
                    item.ReplyPreviewSenders = string.Join(", ", preview.AsEnumerable().Reverse());
                }
            }
        }
    }
}
