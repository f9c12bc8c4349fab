/*
 * Keeps the per-account SQLite cache consistent across reminder edits, member loads, scope
 * pruning, message tombstoning, history purges and sign-out wipes. Every write method follows one
 * pattern. It snapshots _accountEpoch, takes the I/O lock through AcquireIoLockOffUiAsync, and
 * re-checks _disposed and the epoch. It then opens the connection with EnsureConnectionUnsafe,
 * runs parameterized SQL and releases _ioLock in finally. The wipe methods increment _accountEpoch
 * before waiting for the lock, so any write that read the old value and is still queued returns
 * instead of landing in the fresh store. Multi-table edits run inside one transaction, and write
 * errors end the call without an exception reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class TdStorageEngine : IDisposable
    {
        /// <summary>
        /// Maps one message_reminders row to a DiscussMessageReminder by column position, so the
        /// caller's SELECT must list the fifteen columns in exactly this order, from id at 0 to
        /// notified_utc_ms at 14. Every NULL becomes an empty string or 0, except status, which
        /// falls back to "pending". A row with a NULL status therefore reads as pending rather than
        /// as an empty state.
        /// </summary>
        private static DiscussMessageReminder ReadReminderRowUnsafe(SqliteDataReader r)
        {
            return new DiscussMessageReminder
            {
                Id = r.IsDBNull(0) ? string.Empty : r.GetString(0),
                ThreadId = r.IsDBNull(1) ? string.Empty : r.GetString(1),
                MessageId = r.IsDBNull(2) ? 0 : r.GetInt64(2),
                ProjectFile = r.IsDBNull(3) ? string.Empty : r.GetString(3),
                TaskId = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                Wbs = r.IsDBNull(5) ? string.Empty : r.GetString(5),
                ThreadTitle = r.IsDBNull(6) ? string.Empty : r.GetString(6),
                SenderName = r.IsDBNull(7) ? string.Empty : r.GetString(7),
                PreviewText = r.IsDBNull(8) ? string.Empty : r.GetString(8),
                Note = r.IsDBNull(9) ? string.Empty : r.GetString(9),
                DueUtcMs = r.IsDBNull(10) ? 0 : r.GetInt64(10),
                Status = r.IsDBNull(11) ? "pending" : r.GetString(11),
                CreatedUtcMs = r.IsDBNull(12) ? 0 : r.GetInt64(12),
                UpdatedUtcMs = r.IsDBNull(13) ? 0 : r.GetInt64(13),
                NotifiedUtcMs = r.IsDBNull(14) ? 0 : r.GetInt64(14)
            };
        }

        /// <summary>
        /// Records when a reminder fired. A blank id returns early, and an unknown id matches no
        /// row, so neither changes anything.
        /// </summary>
        public async Task MarkMessageReminderNotifiedAsync(string id, long notifiedUtcMs = 0)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            // A caller-supplied time wins only when it is positive. The default 0, or any negative
            // value, falls back to the current UTC clock in Unix milliseconds.
            long ts = notifiedUtcMs > 0 ? notifiedUtcMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The epoch is read before waiting for the lock. If a session wipe increments
            // _accountEpoch while this call is queued, the check after the lock sees a different
            // value and the update is dropped. A reminder change from the signed-out account is
            // therefore never written into the new store.
            long entryEpoch = Volatile.Read(ref _accountEpoch);

            // The finally below releases _ioLock, so this call must have acquired it. Every
            // statement between here and the release runs with exclusive use of the connection.
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                using (var cmd = conn.CreateCommand())
                {
                    // updated_utc_ms only moves forward: with a stored 5000 and ts 4000 it stays
                    // 5000, and with ts 6000 it becomes 6000. notified_utc_ms is set to ts in both
                    // cases.
                    cmd.CommandText =
                        "UPDATE message_reminders SET notified_utc_ms = $ts, updated_utc_ms = CASE WHEN $ts > updated_utc_ms THEN $ts ELSE updated_utc_ms END WHERE id = $id";
                    cmd.Parameters.AddWithValue("$ts", ts);
                    // Ids are trimmed before matching, so " r1 " and "r1" address the same row.
                    cmd.Parameters.AddWithValue("$id", id.Trim());
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        public async Task SnoozeMessageReminderAsync(string id, long newDueUtcMs)
        {
            // A blank id does nothing. newDueUtcMs is stored exactly as given.
            if (string.IsNullOrWhiteSpace(id)) return;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long entryEpoch = Volatile.Read(ref _accountEpoch);

            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                using (var cmd = conn.CreateCommand())
                {
                    // Snoozing moves the due time, sets status to snoozed and resets
                    // notified_utc_ms to 0, so the reminder reads as not yet notified for its new
                    // due time. Unlike the notify update, the ELSE branch adds 1. With a stored
                    // 5000 and a clock reading 4000 the row becomes 5001, so every snooze strictly
                    // increases updated_utc_ms even when the local clock runs behind.
                    cmd.CommandText =
                        @"UPDATE message_reminders
SET due_utc_ms = $due,
    status = 'snoozed',
    notified_utc_ms = 0,
    updated_utc_ms = CASE WHEN $now > updated_utc_ms THEN $now ELSE updated_utc_ms + 1 END
WHERE id = $id";
                    cmd.Parameters.AddWithValue("$due", newDueUtcMs);
                    cmd.Parameters.AddWithValue("$now", nowMs);
                    cmd.Parameters.AddWithValue("$id", id.Trim());
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        public async Task UpdateMessageReminderStatusAsync(string id, string status)
        {
            // Both id and status must be non-blank, otherwise the call returns without touching
            // the store.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(status)) return;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long entryEpoch = Volatile.Read(ref _accountEpoch);

            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                using (var cmd = conn.CreateCommand())
                {
                    // Uses the same strictly increasing updated_utc_ms rule as the snooze update.
                    cmd.CommandText =
                        "UPDATE message_reminders SET status = $status, updated_utc_ms = CASE WHEN $now > updated_utc_ms THEN $now ELSE updated_utc_ms + 1 END WHERE id = $id";
                    // Status is stored trimmed and lower-cased, so " Done " is saved as "done".
                    // This matches the lower-case literals "pending" and "snoozed" used elsewhere
                    // in this class.
                    cmd.Parameters.AddWithValue("$status", status.Trim().ToLowerInvariant());
                    cmd.Parameters.AddWithValue("$now", nowMs);
                    cmd.Parameters.AddWithValue("$id", id.Trim());
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        public async Task DeleteMessageReminderAsync(string id)
        {
            // Removes the reminder row outright. Deleting an id that no longer exists matches
            // nothing and is not reported.
            if (string.IsNullOrWhiteSpace(id)) return;
            long entryEpoch = Volatile.Read(ref _accountEpoch);

            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM message_reminders WHERE id = $id";
                    cmd.Parameters.AddWithValue("$id", id.Trim());
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        public async Task WipeSensitiveSessionCacheAsync()
        {
            // Incrementing before waiting on the lock invalidates every operation that has already
            // read the epoch, including ones queued ahead of this wipe. None of them can write
            // once they reach their post-lock check.
            Interlocked.Increment(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                // Runs under the lock just acquired, as WipeAccountStoreUnsafe requires.
                WipeAccountStoreUnsafe();
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Best-effort synchronous fallback for sign-out and process shutdown, used where the
        /// asynchronous wipe cannot be awaited and the gate may already be busy.
        /// </summary>
        public bool WipeSensitiveSessionCacheBlocking(int timeoutMs = 5000)
        {
            // Returns false without wiping once the engine is disposed. Otherwise it returns true
            // only if the lock was taken and the wipe finished without throwing.
            if (_disposed) return false;
            Interlocked.Increment(ref _accountEpoch);
            Task tailSnap;
            // _workerTail is read under _workerQueueLock so the snapshot is one consistent task
            // reference. Work queued after this point is not waited for.
            lock (_workerQueueLock)
            {
                tailSnap = _workerTail;
            }

            try
            {
                // Gives pending queued work half the budget, clamped to 250–2500 ms: the default
                // 5000 gives 2500 ms, and 100 gives 250 ms. Running out of time does not stop the
                // wipe; the method simply moves on to the lock wait.
                if (!tailSnap.IsCompleted)
                    tailSnap.Wait(Math.Clamp(timeoutMs / 2, 250, 2500));
            }
            catch (Exception ex)
            {
                // A faulted queue is only logged, because the wipe must still go ahead.
                EVTAREL.Discuss.Services.DiscussDiagnosticLogger.Warn("storage", "Pending write queue drain failed on session wipe: " + ex.GetType().Name + ": " + ex.Message);
            }
            bool entered = false;
            try
            {
                 // The lock wait gets the full budget clamped to 500–10000 ms: 5000 by default, or
                 // 500 for an input of 100. This is independent of the time already spent on the
                 // queue.
                 entered = _ioLock.Wait(Math.Clamp(timeoutMs, 500, 10000));
                // If the lock stays busy, the files are left in place and the caller learns this
                // from the false result.
                if (!entered) return false;
                WipeAccountStoreUnsafe();
            return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Releases only when this method actually entered, so a timed-out wait never
                // releases a lock held by another caller.
                if (entered)
                {
                    try
                    {
                        _ioLock.Release();
                    }
                    catch(Exception ex)
                    {
                            // A failing release is traced rather than thrown, so the finally block
                            // cannot replace the method's return value with an exception.
                            EVTAREL.Discuss.Services.DiscussDiagnosticLogger.TraceSwallowed("storage", "wipe_sensitive_session_cache_blocking_release_ga", ex);
                    }
                }
            }
        }

        // These paths intentionally require _ioLock to already be held by the caller
        // no nested lock attempts, no fire-and-forget ownership handoff.
        private void WipeAccountStoreUnsafe()
        {
            // The connection is closed first so the database files are no longer held open when
            // they are deleted.
            CloseConnectionUnsafe();
            // Resets the flag so it reads as not attempted for the store that follows the wipe.
            _legacyMigrationAttempted = false;
            DeleteDatabaseFilesUnsafe();
            string dir = _accountRootDir;
            // A blank root path or a missing folder skips this step. Otherwise the folder is
            // removed with all its content and recreated empty, so later code finds it present.
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                TryDeleteDirectoryWithRetries(dir);
                Directory.CreateDirectory(dir);
            }
        }

        #region READ ENGINES

        /// <summary>
        /// Returns members from the non-project scope plus each authorized project, merged so each
        /// person appears once. A null or empty list still yields the non-project members.
        /// </summary>
        public async Task<List<DiscussTeamMember>> LoadMembersForAuthorizedScopesAsync(
            IEnumerable<string> authorizedProjectFiles,
            CancellationToken ct = default)
        {
            // Rows are matched by comparing scope_key against HashKey values, not raw file names.
            // The NON_PROJECT hash is always in the set.
            var scopeHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                HashKey("NON_PROJECT")
            };
            if (authorizedProjectFiles != null)
            {
                foreach (var f in authorizedProjectFiles)
                {
                    if (!string.IsNullOrWhiteSpace(f))
                        scopeHashes.Add(HashKey(f));
                }
            }

            var mergedByKey = new Dictionary<string, DiscussTeamMember>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The whole table is read in sort_order and filtered in memory against
                // scopeHashes, so the first copy of each member kept below follows that order.
                await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    int corruptRows = 0;
                    Exception firstCorruptEx = null;

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT scope_key, json_payload FROM members ORDER BY sort_order ASC";
                        using (var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false))
                        { 
                            while (await reader.ReadAsync(token).ConfigureAwait(false))
                            {
                                token.ThrowIfCancellationRequested();

                                string scopeKey = reader.GetString(0);
                                if (!scopeHashes.Contains(scopeKey)) continue;

                                DiscussTeamMember member = null;
                                // A row whose JSON cannot be parsed is counted and skipped rather
                                // than ending the load. Only the count and the first exception are
                                // logged, after the loop.
                                try
                                {
                                    string json = reader.GetString(1);
                                    member = JsonSerializer.Deserialize<DiscussTeamMember>(json, JsonOpts);
                                }
                                catch (Exception ex)
                                {
                                    corruptRows++;
                                    if (firstCorruptEx == null) firstCorruptEx = ex;
                                }

                                // Members without a username are dropped even when their JSON
                                // parsed.
                                if (member != null && !string.IsNullOrWhiteSpace(member.Username))
                                {
                                    // Identity prefers the numeric id: id 42 gives "id:42" in
                                    // every project. An id of 0 or below falls back to the
                                    // trimmed, lower-cased username, so "Ann " and "ann" in two
                                    // scopes merge under "u:ann".
                                    string memberKey = member.Id > 0
                                        ? "id:" + member.Id
                                        : "u:" + member.Username.Trim().ToLowerInvariant();
                                    if (!mergedByKey.TryGetValue(memberKey, out var existing))
                                    {
                                        mergedByKey[memberKey] = member;
                                        continue;
                                    }

                                    // A later duplicate replaces the kept copy when it is online
                                    // and the kept one is not, or when the kept one has no full
                                    // name and the new one does. Example: project A lists user 42
                                    // offline with a name and project B lists 42 online, so B's
                                    // copy is kept. In every other case the earlier copy stays.
                                    bool preferNew = (member.IsOnlineNow && !existing.IsOnlineNow);
                                    bool fillMissingName = string.IsNullOrWhiteSpace(existing.FullName) &&
                                                           !string.IsNullOrWhiteSpace(member.FullName);
                                    if (preferNew || fillMissingName)
                                        mergedByKey[memberKey] = member;
                                }
                            }

                            LogCorruptRowSummaryIfAny("scoped_member", corruptRows, firstCorruptEx);
                            return true;
                        }
                    }
                }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation is rethrown only when the caller's own token asked for it. Any
                // other failure ends the read and returns whatever members were merged before it,
                // which may be an empty list.
                throw;
            }
            catch (Exception)
            {
            }

            return mergedByKey.Values.ToList();
        }
        #endregion

        #region WRITE ENGINES (Strict Serialization)
        /// <summary>
        /// Removes cached data for projects not in authorizedProjectKeys. Data in the NON_PROJECT
        /// scope is always kept.
        /// </summary>
        public async Task PruneUnauthorizedProjectScopesAsync(IReadOnlyCollection<string> authorizedProjectKeys)
        {
            var allowedScopeHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                HashKey("NON_PROJECT")
            };

            var allowedProjectKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (authorizedProjectKeys != null)
            {
                foreach (var key in authorizedProjectKeys)
                {
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    string normalized = key.Trim();
                    allowedProjectKeys.Add(normalized);
                    allowedScopeHashes.Add(HashKey(normalized));

                    // Each key is allowed both whole and by its file name, after backslashes
                    // become slashes. An entry "C:\Plans\Tower.mpp" therefore allows the hashes of
                    // that full string and of "Tower.mpp".
                    string leaf = Path.GetFileName(normalized.Replace('\\', '/'));
                    if (!string.IsNullOrWhiteSpace(leaf))
                    {
                        allowedProjectKeys.Add(leaf);
                        allowedScopeHashes.Add(HashKey(leaf));
                    }
                }
            }

            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                // All deletions share one transaction. If any statement throws, Commit is never
                // reached and disposing the transaction rolls the partial prune back.
                using (var tx = conn.BeginTransaction())
                {
                    // The same allowed-hash set is passed for each table together with the column
                    // holding its hash. schedule_tasks is keyed on project_key instead of
                    // scope_key.
                    DeleteRowsByScopeHashesUnsafe(conn, tx, "dialogs", "scope_key", allowedScopeHashes);
                    DeleteRowsByScopeHashesUnsafe(conn, tx, "members", "scope_key", allowedScopeHashes);
                    DeleteRowsByScopeHashesUnsafe(conn, tx, "schedule_tasks", "project_key", allowedScopeHashes);

                    // Threads are read from dialogs after the prune, so threads whose dialog rows
                    // were just removed no longer count as live.
                    var liveThreads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var cmdLive = conn.CreateCommand())
                    {
                        cmdLive.Transaction = tx;
                        cmdLive.CommandText = "SELECT thread_id FROM dialogs";
                        using (var r = cmdLive.ExecuteReader())
                        {
                            while (r.Read())
                                liveThreads.Add(r.GetString(0));
                        }
                    }

                    var staleThreads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var cmdMsg = conn.CreateCommand())
                    {
                        cmdMsg.Transaction = tx;
                        cmdMsg.CommandText = "SELECT DISTINCT thread_id FROM messages";
                        using (var r = cmdMsg.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                string tid = r.GetString(0);
                                if (string.IsNullOrWhiteSpace(tid)) continue;
                                // Threads with these prefixes are always kept, whether or not
                                // dialogs lists them.
                                if (tid.StartsWith("dm_", StringComparison.OrdinalIgnoreCase) ||
                                    tid.StartsWith("thread_non_project_", StringComparison.OrdinalIgnoreCase) ||
                                    tid.StartsWith("saved_messages", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                if (liveThreads.Contains(tid)) continue;
                                staleThreads.Add(tid);
                            }
                        }
                    }

                    foreach (var tid in staleThreads)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            // Search index rows go first because they are located through messages
                            // rowids. Once the messages rows are deleted, this subquery would find
                            // nothing and the index entries would stay.
                            cmd.CommandText = @"DELETE FROM messages_fts
                                WHERE rowid IN (SELECT rowid FROM messages WHERE thread_id = $tid COLLATE NOCASE);
                                DELETE FROM messages_fts_words
                                WHERE rowid IN (SELECT rowid FROM messages WHERE thread_id = $tid COLLATE NOCASE);";
                            cmd.Parameters.AddWithValue("$tid", tid);
                            cmd.ExecuteNonQuery();
                        }
                        // Table names come only from this fixed list. Each table is cleared for
                        // the thread with a case-insensitive match, so "ABC" and "abc" are treated
                        // as one thread.
                        foreach (var table in new[] { "messages", "bookmarked_messages", "pinned_messages", "pinned_messages_v2", "cleared_cutoffs" })
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = "DELETE FROM " + table + " WHERE thread_id = $tid COLLATE NOCASE";
                                cmd.Parameters.AddWithValue("$tid", tid);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    tx.Commit();
                }
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }


        /// <summary>Mark message(s) deleted locally so deletes show tombstones on reload.</summary>
        public async Task MarkMessagesDeletedLocalAsync(
            IEnumerable<string> threadIds,
            IReadOnlyCollection<long> messageIds,
            string deletedBy = null,
            long deletedAtMs = 0)
        {
            // Null inputs or an empty id collection return at once.
            if (threadIds == null || messageIds == null || messageIds.Count == 0)
                return;

            var cleanTids = threadIds.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Ids of zero or below are dropped and duplicates removed. Thread ids are trimmed and
            // deduplicated case-insensitively.
            var cleanIds = messageIds.Where(id => id > 0).Distinct().ToList();
            if (cleanTids.Count == 0 || cleanIds.Count == 0)
            {
                return;
            }

            // A positive deletedAtMs is used as given; 0 or below stamps the current UTC time.
            long ts = deletedAtMs > 0 ? deletedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                using (var tx = conn.BeginTransaction())
                {
                    // Every thread is paired with every id. Two threads and three ids give six
                    // passes, and each pass touches only rows matching both values.
                    foreach (var tid in cleanTids)
                    {
                        foreach (long mid in cleanIds)
                        {
                            // The search index entries go first so the message is no longer found
                            // by search. The messages row itself stays as a tombstone.
                            using (var cmdFts = conn.CreateCommand())
                            {
                                cmdFts.Transaction = tx;
                                cmdFts.CommandText = @"DELETE FROM messages_fts
                                    WHERE rowid IN (SELECT rowid FROM messages WHERE thread_id = $tid COLLATE NOCASE AND message_id = $mid);
                                    DELETE FROM messages_fts_words
                                    WHERE rowid IN (SELECT rowid FROM messages WHERE thread_id = $tid COLLATE NOCASE AND message_id = $mid);";
                                cmdFts.Parameters.AddWithValue("$tid", tid);
                                cmdFts.Parameters.AddWithValue("$mid", mid);
                                cmdFts.ExecuteNonQuery();
                            }

                            // Matching rows are collected first, and the reader is closed before
                            // any row is rewritten, so the table is not changed while it is being
                            // read.
                            var updates = new List<(string key, string json)>();
                            using (var cmdSel = conn.CreateCommand())
                            {
                                cmdSel.Transaction = tx;
                                cmdSel.CommandText = "SELECT message_key, json_payload FROM messages WHERE thread_id = $tid COLLATE NOCASE AND message_id = $mid";
                                cmdSel.Parameters.AddWithValue("$tid", tid);
                                cmdSel.Parameters.AddWithValue("$mid", mid);
                                using (var r = cmdSel.ExecuteReader())
                                {
                                    int corrupt = 0;
                                    Exception firstEx = null;
                                    while (r.Read())
                                    {
                                        string key = r.GetString(0);
                                        string json = r.GetString(1);
                                        try
                                        {
                                            var msg = JsonSerializer.Deserialize<DiscussMessageItem>(json, JsonOpts);
                                            if (msg != null)
                                            {
                                                // The payload keeps the message but marks it deleted
                                                // and empties its content. DeletedByUsername changes
                                                // only when deletedBy is given; otherwise any stored
                                                // value stays.
                                                msg.IsDeleted = true;
                                                msg.DeletedAt = ts;
                                                if (!string.IsNullOrWhiteSpace(deletedBy))
                                                    msg.DeletedByUsername = deletedBy.Trim();
                                                msg.Content = string.Empty;
                                                updates.Add((key, JsonSerializer.Serialize(msg, JsonOpts)));
                                            }
                                        }
                                        catch (Exception jex)
                                        {
                                            // A payload that fails to parse is counted, and its
                                            // row is not rewritten.
                                            corrupt++;
                                            if (firstEx == null) firstEx = jex;
                                        }
                                    }

                                    LogCorruptRowSummaryIfAny("deleted_message_rewrite", corrupt, firstEx);
                                }
                            }

                            foreach (var (key, json) in updates)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = tx;
                                    // The column values are cleared alongside the JSON, so
                                    // is_deleted, has_linked_drawing and the text columns agree
                                    // with the rewritten payload.
                                    cmd.CommandText = @"UPDATE messages
                                        SET is_deleted = 1,
                                            has_linked_drawing = 0,
                                            plain_content = '',
                                            reply_text = '',
                                            file_name = '',
                                            json_payload = $json
                                        WHERE thread_id = $tid COLLATE NOCASE AND message_key = $mkey";
                                    cmd.Parameters.AddWithValue("$json", json);
                                    cmd.Parameters.AddWithValue("$tid", tid);
                                    cmd.Parameters.AddWithValue("$mkey", key);
                                    cmd.ExecuteNonQuery();
                                }
                            }

                            // Bookmark and pin entries for the message are removed in the same
                            // transaction, so none of them point at a tombstone after commit.
                            foreach (var cacheTable in new[] { "bookmarked_messages", "pinned_messages", "pinned_messages_v2" })
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = tx;
                                    cmd.CommandText = "DELETE FROM " + cacheTable + " WHERE thread_id = $tid COLLATE NOCASE AND message_id = $mid";
                                    cmd.Parameters.AddWithValue("$tid", tid);
                                    cmd.Parameters.AddWithValue("$mid", mid);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    // Committed once, after all pairs. Any exception before this line leaves every
                    // change uncommitted.
                    tx.Commit();
                }
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }
        /// <summary>Purge cached history at/before Clear Chat cutoff (strict SQL, user-driven only).</summary>
        public async Task PurgeThreadHistoryBelowCutoffAsync(IEnumerable<string> threadIds, long clearedAtMs)
        {
            // A null list or a cutoff of 0 or less does nothing. The cutoff is inclusive, so a
            // message whose created_at equals clearedAtMs is purged.
            if (threadIds == null || clearedAtMs <= 0) return;
            var cleanTids = threadIds.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (cleanTids.Count == 0) return;

            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                using (var tx = conn.BeginTransaction())
                {
                    foreach (var tid in cleanTids)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            // Bookmarks are deleted first because the EXISTS test reads created_at
                            // from the messages rows that the last statement removes. Run later,
                            // it would match nothing.
                            cmd.CommandText = @"DELETE FROM bookmarked_messages
                                WHERE thread_id = $tid COLLATE NOCASE
                                  AND EXISTS (
                                      SELECT 1 FROM messages m
                                      WHERE m.thread_id = bookmarked_messages.thread_id COLLATE NOCASE
                                        AND m.message_id = bookmarked_messages.message_id
                                        AND m.created_at <= $cutoff
                                  )";
                            cmd.Parameters.AddWithValue("$tid", tid);
                            cmd.Parameters.AddWithValue("$cutoff", clearedAtMs);
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            // Index entries are found through messages rowids, so they must be
                            // removed before the messages rows.
                            cmd.CommandText = @"DELETE FROM messages_fts
                                WHERE rowid IN (SELECT rowid FROM messages WHERE thread_id = $tid COLLATE NOCASE AND created_at <= $cutoff);
                                DELETE FROM messages_fts_words
                                WHERE rowid IN (SELECT rowid FROM messages WHERE thread_id = $tid COLLATE NOCASE AND created_at <= $cutoff);";
                            cmd.Parameters.AddWithValue("$tid", tid);
                            cmd.Parameters.AddWithValue("$cutoff", clearedAtMs);
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            // Only rows at or before the cutoff go, and later messages in the same
                            // thread stay. Example: cutoff 1000 removes created_at 999 and 1000
                            // but keeps 1001.
                            cmd.CommandText = "DELETE FROM messages WHERE thread_id = $tid COLLATE NOCASE AND created_at <= $cutoff";
                            cmd.Parameters.AddWithValue("$tid", tid);
                            cmd.Parameters.AddWithValue("$cutoff", clearedAtMs);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        #endregion

        #region DISPOSE

        /// <summary>
        /// Marks the engine disposed (for <c>using</c> in callers).
        /// </summary>
        public void Dispose()
        {
            // A second call returns at once.
            if (_disposed) return;
            // The flag is set before waiting, so any write that takes the lock afterwards sees
            // _disposed and returns without touching the connection.
            _disposed = true;

            bool lockHeld = false;
            try
            {
                // Waits at most two seconds. If the lock is still busy, the connection is left
                // open and the method returns normally.
                lockHeld = _ioLock.Wait(2000);
                if (lockHeld)
                    CloseConnectionUnsafe();
            }
            catch (Exception ex)
            {
                // A failed close is logged and not rethrown, so Dispose never throws from here.
                EVTAREL.Discuss.Services.DiscussDiagnosticLogger.Warn("storage", "Storage dispose close failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally { if (lockHeld) { try { _ioLock.Release(); } catch(Exception ex) { EVTAREL.Discuss.Services.DiscussDiagnosticLogger.TraceSwallowed("storage", "dispose_release_gate", ex); } } }
        }
        #endregion
    }
}
