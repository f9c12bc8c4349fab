/*
 * Keeps the user's to-do items in local storage and mirrors them to the server through the API
 * client. Create, update, toggle, snooze, reminder firing and delete all write the local store
 * first and raise the UI change event before any network work. Create and delete then start their
 * own background task, while the other actions hand the item to QueueTodoCloudPushOrSync.
 * SyncTodosWithCloudAsync is the full reconciliation: pending deletes, then uploads of new items,
 * then pushes of edited items, then a pull-and-merge that also drops rows the server no longer
 * has. All server work is serialized on _todoSyncLock, and after each await the code rechecks the
 * session generation and account key captured at the start, so results for an earlier login never
 * land in the current account's store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession
    {
        /// <summary>
        /// 执行 TODO 后端首次加载。
        /// </summary>
        /// <param name="ct">取消令牌。</param>
        /// <returns>是否与后端批量同步成功完成（若跳过同步则返回 false）。</returns>
        public async Task<bool> SyncTodosWithCloudAsync(CancellationToken ct = default)
        {
            // Skips entirely when the session is disposed, auth was rejected, reauth is paused or
            // no token exists. A false here means no sync was attempted, not that one failed.
            if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
            {
                return false;
            }

            // Captured before waiting on the lock, so a session switch or account change during
            // the wait, or during any later await, is detected and the run abandoned.
            int sessionGen = Volatile.Read(ref _sessionGeneration);
            string acctKey = _storage.AccountKey;

            // The zero-timeout try takes the lock at once when it is free; otherwise the second
            // call waits for a create or delete background task, or another sync, to finish. A
            // cancellation thrown by either wait escapes before the try, so no Release is owed in
            // that case.
            if (!await _todoSyncLock.WaitAsync(0, ct).ConfigureAwait(false))
            {
                await _todoSyncLock.WaitAsync(ct).ConfigureAwait(false);
            }

            // From here on the lock is held, and every return passes through finally to release
            // it. The first check repeats the entry guard and adds the generation and account-key
            // comparison, because either may have changed while waiting.
            try
            {
                // 加锁后再次校验会话状态
                if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken ||
                    !IsSessionGenerationValid(sessionGen) ||
                    !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return false;
                }

                // This load must include rows flagged IsPendingDelete, because step 1 works only
                // on those.
                var locals = await _storage.LoadUserTodosAsync(true).ConfigureAwait(false);
                // Loading is awaited, so the session is checked again before any server call uses
                // this list.
                if (!IsSessionGenerationValid(sessionGen) ||
                    !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return false;
                }

                // 1. 先处理待删除待办
                foreach (var pendingDel in locals.Where(t => t.IsPendingDelete))
                {
                    // Cancellation inside the loop surfaces as OperationCanceledException and is
                    // turned into false by the catch below; deletes already done stay done.
                    ct.ThrowIfCancellationRequested();
                    // A positive ServerId means the item exists on the server and must be deleted
                    // there first. The local row is removed only when the API reports ok, so a
                    // failed delete leaves the soft-deleted row for the next sync to retry.
                    if (pendingDel.ServerId.HasValue && pendingDel.ServerId.Value > 0)
                    {
                        // 调用云端删除接口
                        var res = await _api.DeleteTodoAsync(pendingDel.ServerId.Value, ct).ConfigureAwait(false);
                        if (res.ok)
                        {
                            await _storage.DeleteUserTodoByLocalIdAsync(pendingDel.LocalId).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // 未同步过服务器，直接本地彻底清理
                        await _storage.DeleteUserTodoByLocalIdAsync(pendingDel.LocalId).ConfigureAwait(false);
                    }
                }

                // 2. 上传未被删除但未同步（无 ServerId，新待办）
                // 重新加载更新后的本地待办列表（确保包含刚才本地新建的待办）
                locals = await _storage.LoadUserTodosAsync(false).ConfigureAwait(false);
                // Only a null ServerId counts as new here, and soft-deleted rows are excluded
                // because step 1 already handled them.
                var unsyncedLocals = locals.Where(t => !t.ServerId.HasValue && !t.IsPendingDelete).ToList();
                if (unsyncedLocals.Count > 0)
                {
                    // Records each item's UpdatedAtUtcMs before the upload, so edits made while
                    // the request is in flight can be told apart afterwards. Lookups ignore case,
                    // and a duplicate LocalId makes ToDictionary throw, which the outer catch
                    // turns into false.
                    var snapshotUpdated = unsyncedLocals.ToDictionary(
                        t => t.LocalId,
                        t => t.UpdatedAtUtcMs,
                        StringComparer.OrdinalIgnoreCase);
                    // Uploads all new items in one call; the returned idMap pairs each local id
                    // with the server id assigned to it.
                    var batchRes = await _api.BatchSyncTodosAsync(unsyncedLocals, ct).ConfigureAwait(false);
                    if (!IsSessionGenerationValid(sessionGen) ||
                        !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    // If the batch fails or maps nothing, the items keep a null ServerId and are
                    // offered again on the next sync.
                    if (batchRes.ok && batchRes.idMap.Count > 0)
                    {
                        foreach (var kv in batchRes.idMap)
                        {
                            // Each entry is reread from storage rather than taken from
                            // unsyncedLocals, because the user may have edited or deleted it
                            // during the upload.
                            var local = await _storage.GetUserTodoByLocalIdAsync(kv.Key).ConfigureAwait(false);
                            if (local != null)
                            {
                                // A key missing from the snapshot yields 0, so any positive stored
                                // timestamp counts as changed and the item stays unsynced.
                                var snapshotUtc = snapshotUpdated.TryGetValue(kv.Key, out var su)
                                    ? su
                                    : 0L;
                                local.ServerId = kv.Value;
                                // Example: a snapshot of 1000 and a stored value of 1000 mean no
                                // edit happened during the upload, so the item is marked synced
                                // and UpdatedAtUtcMs is reset to 0. That reset lets the merge
                                // below accept the server copy, since any remote time of 0 or more
                                // passes its comparison. A stored value of 1500 means a mid-upload
                                // edit, so the item keeps its time and stays unsynced, and step 3
                                // pushes it under the new ServerId.
                                var unchangedSinceSnapshot = local.UpdatedAtUtcMs <= snapshotUtc;
                                local.IsSynced = unchangedSinceSnapshot;
                                if (unchangedSinceSnapshot)
                                {
                                    local.UpdatedAtUtcMs = 0L;
                                }

                                // Written even when still unsynced, so the newly assigned ServerId
                                // is not lost.
                                await _storage.UpsertUserTodoAsync(local).ConfigureAwait(false);
                            }
                        }
                    }
                }

                // 3. 更新云端已同步过但本地标记为 IsSynced = false 的有 ServerId 的待办
                locals = await _storage.LoadUserTodosAsync(false).ConfigureAwait(false);
                // Rows the server already knows whose local edits were never confirmed; each is
                // pushed with its own update call.
                var unsyncedWithServerId = locals.Where(t => t.ServerId.HasValue && t.ServerId.Value > 0 && !t.IsSynced).ToList();
                foreach (var pendingTodo in unsyncedWithServerId)
                {
                    ct.ThrowIfCancellationRequested();
                    // The null-forgiving ServerId is covered by the filter above.
                    var updRes = await _api.UpdateTodoAsync(pendingTodo.ServerId!.Value, pendingTodo, ct).ConfigureAwait(false);
                    if (!IsSessionGenerationValid(sessionGen) ||
                        !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    // On success the stored row is reread and marked synced only if it is not
                    // pending delete and its UpdatedAtUtcMs is not newer than the pushed copy;
                    // otherwise it stays unsynced for the next run. A 404 removes the local row
                    // because the server no longer has the item.
                    if (updRes.ok)
                    {
                        var latest = await _storage.GetUserTodoByLocalIdAsync(pendingTodo.LocalId).ConfigureAwait(false);
                        if (latest != null && !latest.IsPendingDelete &&
                            latest.UpdatedAtUtcMs <= pendingTodo.UpdatedAtUtcMs)
                        {
                            latest.IsSynced = true;
                            // Server values replace local ones only when present: a blank
                            // ProjectName or a non-positive timestamp keeps the local value.
                            if (updRes.serverTodo != null)
                            {
                                if (!string.IsNullOrWhiteSpace(updRes.serverTodo.ProjectName))
                                {
                                    latest.ProjectName = updRes.serverTodo.ProjectName;
                                }

                                if (updRes.serverTodo.UpdatedAtUtcMs > 0)
                                {
                                    latest.UpdatedAtUtcMs = updRes.serverTodo.UpdatedAtUtcMs;
                                }

                                if (updRes.serverTodo.CreatedAtUtcMs > 0)
                                {
                                    latest.CreatedAtUtcMs = updRes.serverTodo.CreatedAtUtcMs;
                                }
                            }

                            // The server's UpdatedAtUtcMs stored here becomes the baseline for the
                            // newer-or-equal check in the merge below.
                            await _storage.UpsertUserTodoAsync(latest).ConfigureAwait(false);
                        }
                    }
                    else if (updRes.statusCode == 404)
                    {
                        // 云端已不存在该条目 → 本地清除
                        await _storage.DeleteUserTodoByLocalIdAsync(pendingTodo.LocalId).ConfigureAwait(false);
                    }
                    else if (updRes.statusCode == 403)
                    {
                        // 目标项目无权跨账号寻址 → 降级退回个人清单
                        if (pendingTodo.ProjectId.HasValue)
                        {
                            // A 403 on an item linked to a project retries once as a personal
                            // item. The project link is cleared and saved locally before the
                            // second push, so the change persists even if that push fails. Items
                            // without a ProjectId are left unchanged for the next run.
                            pendingTodo.ProjectId = null;
                            pendingTodo.ProjectName = string.Empty;
                            await _storage.UpsertUserTodoAsync(pendingTodo).ConfigureAwait(false);
                            var secondUpd = await _api
                                .UpdateTodoAsync(pendingTodo.ServerId!.Value, pendingTodo, ct)
                                .ConfigureAwait(false);
                            if (!IsSessionGenerationValid(sessionGen) ||
                                !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                            {
                                return false;
                            }

                            // On success the in-memory pendingTodo is written back as it stands,
                            // without rereading storage first.
                            if (secondUpd.ok)
                            {
                                pendingTodo.IsSynced = true;
                                if (secondUpd.serverTodo != null)
                                {
                                    if (secondUpd.serverTodo.UpdatedAtUtcMs > 0)
                                    {
                                        pendingTodo.UpdatedAtUtcMs = secondUpd.serverTodo.UpdatedAtUtcMs;
                                    }

                                    if (secondUpd.serverTodo.CreatedAtUtcMs > 0)
                                    {
                                        pendingTodo.CreatedAtUtcMs = secondUpd.serverTodo.CreatedAtUtcMs;
                                    }
                                }
                                // Timestamps follow the same rule as above: only positive server
                                // values replace local ones.
                                await _storage.UpsertUserTodoAsync(pendingTodo).ConfigureAwait(false);
                            }
                        }
                    }
                }

                // 4. 拉取最新合并状态
                var pullRes = await _api.FetchTodosAsync(ct).ConfigureAwait(false);
                // A failed pull returns false, while the deletes, uploads and pushes already
                // applied remain in storage.
                if (!pullRes.Ok)
                {
                    return false;
                }

                if (!IsSessionGenerationValid(sessionGen) ||
                    !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return false;
                }

                // 重新抓取本地最新列表进行合并
                var latestLocals = await _storage.LoadUserTodosAsync(true).ConfigureAwait(false);
                // Indexes local rows by positive ServerId. If two rows share a ServerId, the first
                // loaded is kept and the other is never merged.
                var localByServerId = new Dictionary<int, DiscussTodoItem>();
                foreach (var lm in latestLocals)
                {
                    if (lm.ServerId is > 0 && !localByServerId.ContainsKey(lm.ServerId.Value))
                    {
                        localByServerId[lm.ServerId.Value] = lm;
                    }
                }

                // Collects every server id seen in the pull, so the removal pass below can find
                // local rows the server no longer has.
                var remoteIds = new HashSet<int>();
                foreach (var remoteTodo in pullRes.Todos)
                {
                    if (remoteTodo.ServerId is > 0)
                    {
                        int sid = remoteTodo.ServerId!.Value;
                        remoteIds.Add(sid);

                        // A local match is overwritten only when it is not pending delete, has no
                        // unsent edits, and the server copy is at least as new. Example: a synced
                        // local row at 1000 is replaced by a remote copy at 1000 or later but not
                        // at 900, and an unsynced local edit is never replaced here.
                        if (localByServerId.TryGetValue(sid, out var localMatch))
                        {
                            // 本地记录已同步，进行高版本覆盖
                            var freshMatch = await _storage.GetUserTodoByLocalIdAsync(localMatch.LocalId).ConfigureAwait(false);
                            if (freshMatch != null && !freshMatch.IsPendingDelete && freshMatch.IsSynced &&
                                remoteTodo.UpdatedAtUtcMs >= freshMatch.UpdatedAtUtcMs)
                            {
                                localMatch = freshMatch;
                                // The notified marker survives only when the reminder time is
                                // unchanged. For example, a local reminder of 5000 and a remote
                                // one of 8000 reset it to 0, so the moved reminder can fire again.
                                var preservedNotified = localMatch.ReminderTimeUtcMs == remoteTodo.ReminderTimeUtcMs
                                    ? localMatch.NotifiedReminderUtcMs
                                    : 0L;
                                localMatch.Title = remoteTodo.Title;
                                localMatch.Description = remoteTodo.Description;
                                localMatch.DueDate = remoteTodo.DueDate;
                                localMatch.Priority = remoteTodo.Priority;
                                localMatch.Category = remoteTodo.Category;
                                localMatch.Recurrence = remoteTodo.Recurrence;
                                localMatch.ReminderTimeUtcMs = remoteTodo.ReminderTimeUtcMs;
                                localMatch.IsCompleted = remoteTodo.IsCompleted;
                                localMatch.ProjectId = remoteTodo.ProjectId;
                                localMatch.ProjectName = remoteTodo.ProjectName;
                                localMatch.NotifiedReminderUtcMs = preservedNotified;
                                localMatch.CreatedAtUtcMs = remoteTodo.CreatedAtUtcMs;
                                localMatch.UpdatedAtUtcMs = remoteTodo.UpdatedAtUtcMs;
                                localMatch.IsSynced = true;
                                await _storage.UpsertUserTodoAsync(localMatch).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            // 本地无此项 → Upsert 写入
                            remoteTodo.IsSynced = true;
                            // Server items with no local row are stored as they arrive and marked
                            // synced, which brings in items created elsewhere.
                            await _storage.UpsertUserTodoAsync(remoteTodo).ConfigureAwait(false);
                        }
                    }
                }

                // 清除云端已删除的项（本地有 ServerId 且已同步过，但云端不再存在）
                foreach (var lm in latestLocals)
                {
                    // Removes only rows that are synced, not pending delete, and whose ServerId is
                    // absent from the pull. Unsynced rows survive, so local edits not yet pushed
                    // are not discarded.
                    if (lm.ServerId is > 0 && lm.IsSynced && !lm.IsPendingDelete && !remoteIds.Contains(lm.ServerId.Value))
                    {
                        await _storage.DeleteUserTodoByLocalIdAsync(lm.LocalId).ConfigureAwait(false);
                    }
                }

                // The UI event is raised only if the session is still the one this run started in.
                if (IsSessionGenerationValid(sessionGen))
                {
                    RaiseTodosChangedOnUi();
                }

                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation requested through ct becomes false; an OperationCanceledException
                // not tied to ct falls through to the general catch, which also returns false.
                return false;
            }
            catch (Exception)
            {
                // Any other failure, from the API or storage, is reported only as false, and
                // partial progress remains stored.
                return false;
            }
            finally
            {
                // Paired with the single successful wait above, and reached on every path through
                // the try, including early returns.
                _todoSyncLock.Release();
            }
        }

        /// <summary>
        /// 创建待办。
        /// </summary>
        public async Task<DiscussTodoItem?> CreateTodoAsync(DiscussTodoDraft draft)
        {
            // A missing draft or blank title rejects the request with null, and nothing is stored.
            if (draft == null || string.IsNullOrWhiteSpace(draft.Title))
            {
                return null;
            }

            // Captured now, so the background upload can tell whether the user switched sessions
            // or accounts before it ran.
            int sessionGen = Volatile.Read(ref _sessionGeneration);
            string acctKey = _storage.AccountKey;

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var normalizedRecurrence = DiscussTodoRecurrenceHelper.NormalizeRule(draft.Recurrence);
            // For a recurring rule with a reminder, the reminder goes through
            // ResolveSchedulableReminderUtcMs with the due date, and the draft's own time is used
            // when that returns null. Non-recurring items keep the draft reminder as given,
            // including null.
            long? normalizedReminderMs = draft.ReminderTimeUtcMs.HasValue
                && DiscussTodoRecurrenceHelper.IsRecurring(normalizedRecurrence)
                ? DiscussTodoRecurrenceHelper.ResolveSchedulableReminderUtcMs(
                    draft.ReminderTimeUtcMs,
                    normalizedRecurrence,
                    draft.DueDate) ?? draft.ReminderTimeUtcMs
                : draft.ReminderTimeUtcMs;
            // The item gets a new GUID in 32-hex-digit "N" form as LocalId and no ServerId. Both
            // created and updated times are nowMs, it stays unsynced until the server confirms it,
            // and a non-positive ProjectId becomes null.
            var newItem = new DiscussTodoItem
            {
                LocalId = Guid.NewGuid().ToString("N"),
                ServerId = null,
                Title = draft.Title.Trim(),
                Description = (draft.Description ?? string.Empty).Trim(),
                DueDate = string.IsNullOrWhiteSpace(draft.DueDate) ? null : draft.DueDate.Trim(),
                Priority = DiscussTodoRecurrenceHelper.NormalizePriority(draft.Priority),
                Category = DiscussTodoRecurrenceHelper.NormalizeCategory(draft.Category),
                Recurrence = normalizedRecurrence,
                // 提醒时间清洗：若已到期的重复，则推至下一次
                ReminderTimeUtcMs = normalizedReminderMs,
                IsCompleted = draft.IsCompleted,
                ProjectId = draft.ProjectId > 0 ? draft.ProjectId : null,
                ProjectName = (draft.ProjectName ?? string.Empty).Trim(),
                IsSynced = false,
                IsPendingDelete = false,
                NotifiedReminderUtcMs = 0,
                CreatedAtUtcMs = nowMs,
                UpdatedAtUtcMs = nowMs
            };

            // Saved and announced before any network work, so the UI shows the item at once even
            // when offline.
            await _storage.UpsertUserTodoAsync(newItem).ConfigureAwait(false);
            RaiseTodosChangedOnUi();

            // 后台异步触发云端同步（不阻塞主流程）
            if (!_disposed && !_authRejected && !IsReauthPaused && _auth.HasAnyToken)
            {
                // Fire-and-forget: the caller gets newItem without waiting. The task queues on the
                // same lock as the full sync, so an upload never overlaps one. Failures are only
                // logged, and the row then keeps no ServerId until SyncTodosWithCloudAsync uploads
                // it.
                _ = Task.Run(async () =>
                {
                    await _todoSyncLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // 会话切换则跳过云端同步
                        if (!IsSessionGenerationValid(sessionGen) ||
                            !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                        {
                            return;
                        }

                        // Works from a fresh read, because while this task waited for the lock the
                        // item may have been removed, soft-deleted or already uploaded by a sync.
                        var preLatest = await _storage.GetUserTodoByLocalIdAsync(newItem.LocalId).ConfigureAwait(false);
                        if (preLatest == null)
                        {
                            return;
                        }

                        // 清理已被标记删除的待办（尚未在云端创建）
                        if (preLatest.IsPendingDelete)
                        {
                            await _storage.DeleteUserTodoByLocalIdAsync(preLatest.LocalId).ConfigureAwait(false);
                            return;
                        }

                        // A ServerId here means a sync already uploaded the item, and creating it
                        // again would make a second server copy.
                        if (preLatest.ServerId.HasValue && preLatest.ServerId.Value > 0)
                        {
                            return;
                        }

                        var res = await _api.CreateTodoAsync(preLatest).ConfigureAwait(false);
                        if (res.ok && res.todo != null &&
                            IsSessionGenerationValid(sessionGen) &&
                            string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                        {
                            // Reread after the request, because the user may have edited or
                            // deleted the item while it was being created.
                            var latest = await _storage.GetUserTodoByLocalIdAsync(newItem.LocalId).ConfigureAwait(false);
                            // If the item was removed or marked deleted during the request, the
                            // server copy just created is deleted again. The local row is dropped
                            // only if it still exists and that delete succeeded; otherwise a
                            // pending-delete row remains for the next sync.
                            if (latest == null || latest.IsPendingDelete)
                            {
                                if (res.todo.ServerId.HasValue && res.todo.ServerId.Value > 0)
                                {
                                    if (latest != null)
                                    {
                                        latest.ServerId = res.todo.ServerId;
                                        await _storage.UpsertUserTodoAsync(latest).ConfigureAwait(false);
                                    }

                                    var del = await _api.DeleteTodoAsync(res.todo.ServerId.Value).ConfigureAwait(false);
                                    if (del.ok && latest != null)
                                    {
                                        await _storage.DeleteUserTodoByLocalIdAsync(latest.LocalId)
                                            .ConfigureAwait(false);
                                    }
                                }

                                return;
                            }

                            latest.ServerId = res.todo.ServerId;
                            // 回填服务端返回的规范 ProjectName
                            if (!string.IsNullOrWhiteSpace(res.todo.ProjectName))
                            {
                                latest.ProjectName = res.todo.ProjectName;
                            }

                            // Example: preLatest was read at 1000. If the row is still at 1000,
                            // the server's timestamps are adopted and it is marked synced. If an
                            // edit moved it to 1200, it keeps the new ServerId but stays unsynced,
                            // so the next sync pushes the edit.
                            if (latest.UpdatedAtUtcMs <= preLatest.UpdatedAtUtcMs)
                            {
                                latest.IsSynced = true;
                                if (res.todo.UpdatedAtUtcMs > 0)
                                {
                                    latest.UpdatedAtUtcMs = res.todo.UpdatedAtUtcMs;
                                }
                                if (res.todo.CreatedAtUtcMs > 0)
                                {
                                    latest.CreatedAtUtcMs = res.todo.CreatedAtUtcMs;
                                }
                            }
                            // Saved in both cases, so the ServerId and canonical ProjectName are
                            // kept even when the item stays unsynced.
                            await _storage.UpsertUserTodoAsync(latest).ConfigureAwait(false);
                            RaiseTodosChangedOnUi();
                        }
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "create_todo_async", ex);
                    }
                    finally
                    {
                        _todoSyncLock.Release();
                    }
                });
            }

            return newItem;
        }

        /// <summary>
        /// 更新待办。
        /// </summary>
        public async Task<DiscussTodoItem?> UpdateTodoAsync(string localId, DiscussTodoDraft draft)
        {
            // A blank local id, missing draft or blank title returns null without touching
            // storage.
            if (string.IsNullOrWhiteSpace(localId) || draft == null || string.IsNullOrWhiteSpace(draft.Title))
            {
                return null;
            }

            var existing = await _storage.GetUserTodoByLocalIdAsync(localId).ConfigureAwait(false);
            // Soft-deleted items cannot be edited; null tells the caller that nothing changed.
            if (existing == null || existing.IsPendingDelete)
            {
                return null;
            }

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // The old reminder is kept so it can be compared with the normalized new one.
            var previousReminderMs = existing.ReminderTimeUtcMs;
            var normalizedRecurrence = DiscussTodoRecurrenceHelper.NormalizeRule(draft.Recurrence);
            // Same normalization as in CreateTodoAsync, so an edit and a create with the same
            // draft store the same reminder.
            long? normalizedReminderMs = draft.ReminderTimeUtcMs.HasValue
                && DiscussTodoRecurrenceHelper.IsRecurring(normalizedRecurrence)
                ? DiscussTodoRecurrenceHelper.ResolveSchedulableReminderUtcMs(
                    draft.ReminderTimeUtcMs,
                    normalizedRecurrence,
                    draft.DueDate) ?? draft.ReminderTimeUtcMs
                : draft.ReminderTimeUtcMs;
            // Only a real change of reminder time clears NotifiedReminderUtcMs, so editing just
            // the title does not make a reminder that already fired fire again.
            bool reminderTimeChanged = previousReminderMs != normalizedReminderMs;

            existing.Title = draft.Title.Trim();
            existing.Description = (draft.Description ?? string.Empty).Trim();
            existing.DueDate = string.IsNullOrWhiteSpace(draft.DueDate) ? null : draft.DueDate.Trim();
            existing.Priority = DiscussTodoRecurrenceHelper.NormalizePriority(draft.Priority);
            existing.Category = DiscussTodoRecurrenceHelper.NormalizeCategory(draft.Category);
            existing.Recurrence = normalizedRecurrence;
            // 提醒时间清洗：若已到期的重复，则推至下一次
            existing.ReminderTimeUtcMs = normalizedReminderMs;
            existing.ProjectId = draft.ProjectId > 0 ? draft.ProjectId : null;
            existing.ProjectName = (draft.ProjectName ?? string.Empty).Trim();
            if (reminderTimeChanged)
            {
                existing.NotifiedReminderUtcMs = 0;
            }

            // Every edit marks the item unsynced with a fresh timestamp. This makes the full sync
            // push it, and makes any upload already in flight leave it unsynced.
            existing.IsSynced = false;
            existing.UpdatedAtUtcMs = nowMs;

            await _storage.UpsertUserTodoAsync(existing).ConfigureAwait(false);
            RaiseTodosChangedOnUi();

            // The push happens outside this call; the locally saved item is returned whether or
            // not it reaches the server.
            QueueTodoCloudPushOrSync(existing);

            return existing;
        }

        /// <summary>
        /// 切换完成状态。
        /// </summary>
        public async Task<DiscussTodoItem?> ToggleTodoCompletedAsync(string localId, bool? forceCompleted = null)
        {
            if (string.IsNullOrWhiteSpace(localId))
            {
                return null;
            }

            var existing = await _storage.GetUserTodoByLocalIdAsync(localId).ConfigureAwait(false);
            if (existing == null || existing.IsPendingDelete)
            {
                return null;
            }

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A null forceCompleted flips the state, while true or false set it directly.
            // Repeating a forced call still refreshes the timestamp and queues a push.
            bool nextState = forceCompleted ?? !existing.IsCompleted;
            existing.IsCompleted = nextState;

            // 如果用户将已完成的循环任务改回未完成，
            // 且原本的提醒点已经过去，则自动推算出下一次提醒时间。
            if (nextState == false && existing.ReminderTimeUtcMs.HasValue && DiscussTodoRecurrenceHelper.IsRecurring(existing.Recurrence))
            {
                // Reopening a recurring item reschedules its reminder through the helper, clearing
                // the notified marker. If the helper returns null, the old reminder and marker are
                // kept.
                var resolved = DiscussTodoRecurrenceHelper.ResolveSchedulableReminderUtcMs(
                    existing.ReminderTimeUtcMs,
                    existing.Recurrence,
                    existing.DueDate);
                if (resolved.HasValue)
                {
                    existing.ReminderTimeUtcMs = resolved.Value;
                    existing.NotifiedReminderUtcMs = 0;
                }
            }

            // Completing and reopening are both local edits that the next push or sync must send.
            existing.IsSynced = false;
            existing.UpdatedAtUtcMs = nowMs;

            await _storage.UpsertUserTodoAsync(existing).ConfigureAwait(false);
            RaiseTodosChangedOnUi();

            QueueTodoCloudPushOrSync(existing);

            return existing;
        }

        /// <summary>
        /// 稍后提醒。
        /// </summary>
        public async Task<DiscussTodoItem?> SnoozeTodoReminderAsync(string localId, int minutes = 60)
        {
            if (string.IsNullOrWhiteSpace(localId))
            {
                return null;
            }

            var existing = await _storage.GetUserTodoByLocalIdAsync(localId).ConfigureAwait(false);
            if (existing == null || existing.IsPendingDelete)
            {
                return null;
            }

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Minutes are clamped to 5–1440, so 0 snoozes for 5 minutes and 2000 for 24 hours. The
            // new time counts from now, not from the old reminder, and the notified marker is
            // cleared so the reminder fires again.
            long futureReminderMs = DateTimeOffset.UtcNow.AddMinutes(Math.Clamp(minutes, 5, 1440)).ToUnixTimeMilliseconds();

            existing.ReminderTimeUtcMs = futureReminderMs;
            existing.NotifiedReminderUtcMs = 0;
            existing.IsSynced = false;
            existing.UpdatedAtUtcMs = nowMs;

            await _storage.UpsertUserTodoAsync(existing).ConfigureAwait(false);
            RaiseTodosChangedOnUi();

            QueueTodoCloudPushOrSync(existing);

            return existing;
        }

        /// <summary>
        /// 从系统本地通知回调中收到提醒触发时调用。
        /// </summary>
        public async Task HandleDueTodoReminderFiredAsync(string localId, long firedTriggerUtcMs)
        {
            if (string.IsNullOrWhiteSpace(localId))
            {
                return;
            }

            var existing = await _storage.GetUserTodoByLocalIdAsync(localId).ConfigureAwait(false);
            // Missing, soft-deleted or completed items ignore the fired reminder.
            if (existing == null || existing.IsPendingDelete || existing.IsCompleted)
            {
                return;
            }

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // 若是重复任务，自动推算出下一次的提醒时间点
            if (DiscussTodoRecurrenceHelper.IsRecurring(existing.Recurrence))
            {
                // The next occurrence is based on the trigger that actually fired; a zero or
                // negative value falls back to the stored reminder, then to now. For example, a
                // fired value of 0 with a stored reminder of 5000 gives a base of 5000.
                long scheduledTriggerBase = firedTriggerUtcMs <= 0
                    ? (existing.ReminderTimeUtcMs ?? nowMs)
                    : firedTriggerUtcMs;
                long nextReminderMs = DiscussTodoRecurrenceHelper.CalculateNextRecurringTriggerAfterFireUtcMs(scheduledTriggerBase, existing.Recurrence, existing.DueDate);

                // One storage call records now as the notified time and stores the next reminder.
                // The row is then reread so that the pushed copy carries what storage actually
                // saved.
                await _storage.MarkUserTodoReminderNotifiedAsync(localId, nowMs, nextReminderMs).ConfigureAwait(false);
                var updated = await _storage.GetUserTodoByLocalIdAsync(localId).ConfigureAwait(false);
                RaiseTodosChangedOnUi();

                // 将调度后的新提醒时间推送到云端
                if (updated != null)
                {
                    QueueTodoCloudPushOrSync(updated);
                }
            }
            else
            {
                // Non-recurring items record the notification with no next reminder, and no push
                // is queued here.
                await _storage.MarkUserTodoReminderNotifiedAsync(localId, nowMs, nextReminderUtcMs: null).ConfigureAwait(false);
                RaiseTodosChangedOnUi();
            }
        }

        /// <summary>
        /// 删除待办。
        /// </summary>
        public async Task DeleteTodoAsync(string localId)
        {
            if (string.IsNullOrWhiteSpace(localId))
            {
                return;
            }

            var existing = await _storage.GetUserTodoByLocalIdAsync(localId).ConfigureAwait(false);
            // A missing item is a no-op; there is nothing to delete locally or remotely.
            if (existing == null)
            {
                return;
            }

            // Captured now, so the background delete is skipped if the user switches sessions or
            // accounts before it runs.
            int sessionGen = Volatile.Read(ref _sessionGeneration);
            string acctKey = _storage.AccountKey;

            // Evaluated once, and the same value decides both the offline hard delete and whether
            // background work starts.
            bool canSyncOnline = !_disposed && !_authRejected && !IsReauthPaused && _auth.HasAnyToken;
            // 未同步过服务器且无法在线同步：本地物理删除
            if (!existing.ServerId.HasValue || existing.ServerId.Value <= 0)
            {
                // A never-uploaded item is removed outright only when offline. When online it is
                // soft-deleted instead, so a create upload still waiting on the lock sees
                // IsPendingDelete and cleans up rather than uploading.
                if (!canSyncOnline)
                {
                    await _storage.DeleteUserTodoByLocalIdAsync(existing.LocalId).ConfigureAwait(false);
                    RaiseTodosChangedOnUi();
                    return;
                }
            }

            // 本地软删除
            existing.IsPendingDelete = true;
            // The soft-deleted row is refused by the other methods and is finished off either by
            // the background task here or by step 1 of the full sync.
            existing.IsSynced = false;
            existing.UpdatedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            await _storage.UpsertUserTodoAsync(existing).ConfigureAwait(false);
            RaiseTodosChangedOnUi();

            // 直接在后台异步清理云端对应待办记录
            if (canSyncOnline)
            {
                string deletingLocalId = existing.LocalId;

                // Runs under the sync lock. On a failed server delete or a changed session, the
                // row stays pending delete for the next full sync.
                _ = Task.Run(async () =>
                {
                    await _todoSyncLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (!IsSessionGenerationValid(sessionGen) ||
                            !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                        {
                            return;
                        }

                        var preLatest = await _storage.GetUserTodoByLocalIdAsync(deletingLocalId).ConfigureAwait(false);
                        if (preLatest == null)
                        {
                            return;
                        }

                        // Rereads the row, because a create upload may have given it a ServerId
                        // while this task waited; without one the item exists only locally and is
                        // removed directly.
                        if (preLatest.ServerId.HasValue && preLatest.ServerId.Value > 0)
                        {
                            var res = await _api.DeleteTodoAsync(preLatest.ServerId.Value).ConfigureAwait(false);
                            if (res.ok && IsSessionGenerationValid(sessionGen) &&
                                string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                            {
                                await _storage.DeleteUserTodoByLocalIdAsync(deletingLocalId).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            await _storage.DeleteUserTodoByLocalIdAsync(deletingLocalId).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "delete_todo_async", ex);
                    }
                    finally
                    {
                        _todoSyncLock.Release();
                    }
                });
            }
        }

        /// <summary>
        /// 清理已完成待办。
        /// </summary>
        public async Task ClearCompletedTodosAsync()
        {
            var all = await _storage.LoadUserTodosAsync(false).ConfigureAwait(false);
            // Null rows are skipped; any completed item, synced or not, is selected.
            var completed = all.Where(t => t != null && t.IsCompleted).ToList();
            if (completed.Count == 0)
            {
                return;
            }

            // Items are deleted one after another through DeleteTodoAsync, so each gets its own
            // soft delete, UI event and background task, and all those tasks queue on the sync
            // lock.
            foreach (var item in completed)
            {
                await DeleteTodoAsync(item.LocalId).ConfigureAwait(false);
            }
        }
    }
}
