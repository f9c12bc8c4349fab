/*
 * Reads and writes pinned messages, device-local pinned conversations, per-conversation draft text
 * and an outbox row count in SQLite. Every read runs inside ExecuteReadPooledAsync, which hands a
 * connection and a cancellation token to a lambda. Every write reads _accountEpoch before awaiting
 * AcquireIoLockOffUiAsync, checks the epoch and _disposed again once the lock is held, uses the
 * shared connection from EnsureConnectionUnsafe, and releases _ioLock in finally. Thread ids are
 * stored trimmed, and loaded dictionaries are keyed through BuildThreadKey with a case-insensitive
 * comparer. Reads turn failures into empty maps, null or zero, and writes swallow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class TdStorageEngine : IDisposable
    {
        /// <summary>Rows in <c>field_progress_outbox</c>.</summary>
        public async Task<int> CountPendingFieldProgressOutboxAsync()
        {
            // Only cancellation reaches the caller; any other failure reports zero pending rows.
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT COUNT(*) FROM field_progress_outbox";
                    var o = await cmd.ExecuteScalarAsync(token).ConfigureAwait(false);
                    // SQLite returns COUNT(*) as a long, so it is clamped to int.MaxValue before
                    // the cast to avoid overflow; any other type goes through Convert, and null
                    // becomes 0.
                    return o is long l ? (int)Math.Min(int.MaxValue, l) : Convert.ToInt32(o ?? 0);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Produces the dictionary key used by every loader: null becomes empty, and " AbC "
        /// becomes "abc". Lookups must normalize the same way, because the case-insensitive
        /// comparers do not ignore surrounding whitespace.
        /// </summary>
        public static string BuildThreadKey(string threadId)
            => (threadId ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Loads locally cached pinned messages per thread from the dedicated SQLite tables.
        /// Up to three messages per thread, ordered by pinned_at_ms ASC (oldest first).
        /// </summary>
        public async Task<Dictionary<string, List<PinnedThreadMessageRecord>>> LoadPinnedMessagesAsync()
        {
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    // The comparer ignores case and the keys are lower-cased as well, so ids that
                    // differ only in case or surrounding whitespace share one list.
                    var map = new Dictionary<string, List<PinnedThreadMessageRecord>>(StringComparer.OrdinalIgnoreCase);
                    using var cmd = conn.CreateCommand();
                    // LEFT JOIN to `messages`; the pinned_messages_v2.message_json copy is used
                    // when no cached message row exists or its json_payload is empty.
                    cmd.CommandText = """
SELECT p.thread_id,
       p.message_id,
       p.pinned_at_ms,
       COALESCE(NULLIF(m.json_payload, ''), p.message_json)
FROM pinned_messages_v2 p
LEFT JOIN messages m
  ON m.thread_id = p.thread_id COLLATE NOCASE
 AND m.message_id = p.message_id
ORDER BY p.pinned_at_ms ASC, p.message_id ASC
""";
                    // Rows come back oldest pin first, with message_id breaking ties, so each
                    // per-thread list is built in ascending pin order.
                    using var r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await r.ReadAsync(token).ConfigureAwait(false))
                    {
                        // NULL columns become empty or 0, so the check below drops those rows
                        // instead of letting them throw.
                        var threadId = r.IsDBNull(0) ? string.Empty : r.GetString(0) ?? string.Empty;
                        long messageId = r.IsDBNull(1) ? 0L : r.GetInt64(1);
                        long pinnedAt = r.IsDBNull(2) ? 0L : r.GetInt64(2);
                        var messageJson = r.IsDBNull(3) ? string.Empty : r.GetString(3) ?? string.Empty;

                        // Rows with a blank thread id or a non-positive message id are skipped.
                        if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0)
                            continue;

                        // msg stays null when the JSON is empty or fails to parse, and the pin is
                        // still returned with a null message.
                        DiscussMessageItem msg = null;
                        if (!string.IsNullOrWhiteSpace(messageJson))
                        {
                            try
                            {
                                msg = JsonSerializer.Deserialize<DiscussMessageItem>(messageJson, JsonOpts);
                            }
                            catch
                            {
                                msg = null;
                            }
                        }
                        // A payload without its own ThreadId takes the trimmed thread id from the
                        // row.
                        if (msg is not null && string.IsNullOrWhiteSpace(msg.ThreadId))
                            msg.ThreadId = threadId.Trim();
                        // Never surface a pin whose message is marked deleted.
                        if (msg is { IsDeleted: true })
                            continue;

                        // Threads that differ only in case or surrounding whitespace map to the
                        // same key and the same list.
                        var key = BuildThreadKey(threadId);
                        if (!map.TryGetValue(key, out var list))
                        {
                            list = new List<PinnedThreadMessageRecord>();
                            map[key] = list;
                        }
                        // De-dupe by MessageId — keep the row already appended (rows arrive in
                        // ascending pinned_at_ms, so the first match is the canonical pin slot).
                        if (list.Any(x => x.MessageId == messageId))
                            continue;

                        // The record keeps the trimmed, original-case thread id, while the map key
                        // is lower-cased. Because rows arrive oldest first, trimming from the
                        // front keeps the three newest pins: pins at 10, 20, 30 and 40 leave 20,
                        // 30 and 40.
                        list.Add(new PinnedThreadMessageRecord(threadId.Trim(), messageId, pinnedAt, msg));

                        // A thread is hard-capped at 3 distinct pins.
                        if (list.Count > 3)
                            list.RemoveRange(0, list.Count - 3);
                    }
                    return map;
                }).ConfigureAwait(false);
            }
            catch
            {
                // Any failure, including cancellation, yields an empty case-insensitive map.
                return new Dictionary<string, List<PinnedThreadMessageRecord>>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Single-pin convenience: replaces the thread's pin set with the supplied record
        /// (or clears it when the message is null/deleted). Callers that need to keep
        /// several pins should prefer <see cref="SetThreadPinnedMessagesAsync"/>.
        /// </summary>
        public Task SetThreadPinnedMessageAsync(string threadId, DiscussMessageItem message, long pinnedAtMs = 0L)
        {
            // A blank thread id does nothing at all; it does not clear pins.
            if (string.IsNullOrWhiteSpace(threadId))
                return Task.CompletedTask;

            var cleanTid = threadId.Trim();
            // A null or deleted message clears every pin of the thread by writing an empty set.
            if (message is null || message.IsDeleted)
                return SetThreadPinnedMessagesAsync(cleanTid, Array.Empty<PinnedThreadMessageRecord>());

            // Falls back to CreatedAt when Id is not positive. If both are non-positive, nothing
            // is written and the existing pins stay as they were.
            long msgId = message.Id > 0 ? message.Id : message.CreatedAt;
            if (msgId <= 0)
                return Task.CompletedTask;
            long ts = pinnedAtMs > 0 ? pinnedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Writes a set of exactly one record, so any other pins the thread had are removed.
            return SetThreadPinnedMessagesAsync(cleanTid, new PinnedThreadMessageRecord[]
            {
                new(cleanTid, msgId, ts, message)
            });
        }

        /// <summary>
        /// Replaces the thread's pinned-message set with up to three rows (oldest first).
        /// Callers supply <paramref name="records"/> already sorted; this method de-dupes,
        /// caps at three, and writes the set transactionally to BOTH
        /// <c>pinned_messages_v2</c> (canonical) and the legacy <c>pinned_messages</c> table
        /// (single-row mirror of the most recently pinned entry).
        /// Pass an empty enumerable to clear all pins for the thread.
        /// </summary>
        public async Task SetThreadPinnedMessagesAsync(string threadId, IReadOnlyList<PinnedThreadMessageRecord> records)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return;

            var cleanTid = threadId.Trim();
            var normalized = new List<PinnedThreadMessageRecord>(capacity: 3);
            if (records is not null)
            {
                // now is read once. A record without a timestamp gets now plus the current list
                // size, so three such records get now, now+1 and now+2.
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (var rec in records)
                {
                    if (rec is null || rec.MessageId <= 0)
                        continue;
                    if (rec.Message is { IsDeleted: true })
                        continue;
                    // A repeated id removes the earlier entry and re-appends at the end: ids 5, 7,
                    // 5 become 7, 5.
                    normalized.RemoveAll(x => x.MessageId == rec.MessageId);
                    long ts = rec.PinnedAtMs > 0 ? rec.PinnedAtMs : now + normalized.Count;
                    // The with-expression copies the record with the trimmed thread id and the
                    // resolved timestamp.
                    normalized.Add(rec with { ThreadId = cleanTid, PinnedAtMs = ts });
                }
                // Keeps the last three in input order, so with oldest-first input the three most
                // recent pins survive.
                if (normalized.Count > 3)
                    normalized.RemoveRange(0, normalized.Count - 3);
            }

            // The epoch is read before waiting for the lock. If the account epoch changes while
            // this call waits, the write is dropped.
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                    return;

                // EnsureConnectionUnsafe is called only while the IO lock is held.
                var conn = EnsureConnectionUnsafe();
                // One transaction covers both deletes and all inserts, so either the whole new set
                // is committed or the old rows remain.
                using var tx = conn.BeginTransaction();
                try
                {
                    // Both tables are cleared case-insensitively, which also removes rows stored
                    // under another casing of the id. An empty set therefore leaves the thread
                    // with no pins.
                    using (var del = conn.CreateCommand())
                    {
                        del.Transaction = tx;
                        del.CommandText = "DELETE FROM pinned_messages_v2 WHERE thread_id = $tid COLLATE NOCASE";
                        del.Parameters.AddWithValue("$tid", cleanTid);
                        await del.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                    using (var del = conn.CreateCommand())
                    {
                        del.Transaction = tx;
                        del.CommandText = "DELETE FROM pinned_messages WHERE thread_id = $tid COLLATE NOCASE";
                        del.Parameters.AddWithValue("$tid", cleanTid);
                        await del.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    for (int i = 0; i < normalized.Count; i++)
                    {
                        var rec = normalized[i];
                        // The stored JSON is empty when there is no message or serialization
                        // fails. LoadPinnedMessagesAsync prefers the cached messages row anyway
                        // and yields a null message if both are empty.
                        var json = string.Empty;
                        if (rec.Message is not null)
                        {
                            try { json = JsonSerializer.Serialize(rec.Message, JsonOpts); }
                            catch { json = string.Empty; }
                        }
                        using var ins = conn.CreateCommand();
                        ins.Transaction = tx;
                        ins.CommandText = """
INSERT INTO pinned_messages_v2(thread_id, message_id, pinned_at_ms, message_json)
VALUES ($tid, $mid, $ts, $json)
""";
                        ins.Parameters.AddWithValue("$tid", cleanTid);
                        ins.Parameters.AddWithValue("$mid", rec.MessageId);
                        ins.Parameters.AddWithValue("$ts", rec.PinnedAtMs);
                        ins.Parameters.AddWithValue("$json", json);
                        await ins.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    // The older pinned_messages table gets a single row for the last entry of the
                    // set, which with oldest-first input is the most recent pin.
                    if (normalized.Count > 0)
                    {
                        var head = normalized[^1];
                        var headJson = string.Empty;
                        if (head.Message is not null)
                        {
                            try { headJson = JsonSerializer.Serialize(head.Message, JsonOpts); }
                            catch { headJson = string.Empty; }
                        }
                        using var ins = conn.CreateCommand();
                        ins.Transaction = tx;
                        ins.CommandText = """
INSERT INTO pinned_messages(thread_id, message_id, pinned_at_ms, message_json)
VALUES ($tid, $mid, $ts, $json)
""";
                        ins.Parameters.AddWithValue("$tid", cleanTid);
                        ins.Parameters.AddWithValue("$mid", head.MessageId);
                        ins.Parameters.AddWithValue("$ts", head.PinnedAtMs);
                        ins.Parameters.AddWithValue("$json", headJson);
                        await ins.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    // Nothing becomes visible until Commit.
                    tx.Commit();
                }
                catch
                {
                    // A rollback failure is only logged; the original exception is rethrown and
                    // then swallowed by the outer catch.
                    try { tx.Rollback(); }
                    catch (Exception rollbackEx)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("storage", "set_thread_pinned_messages_async_sqlite", rollbackEx);
                    }
                    throw;
                }
            }
            catch
            {
                // swallow to preserve compatibility
                return;
            }
            finally
            {
                // Runs on every path after the lock was acquired, including the early return on an
                // epoch mismatch or disposal.
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Returns a cached message parsed from the local <c>messages</c> table for a given
        /// (threadId, messageId) pair, or null when no cached row exists.
        /// </summary>
        public async Task<DiscussMessageItem> LoadCachedMessageByIdAsync(string threadId, long messageId)
        {
            // Blank ids and non-positive message ids return null without touching the database.
            if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0)
                return null;
            var cleanTid = threadId.Trim();
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = """
SELECT json_payload
FROM messages
WHERE thread_id = $tid COLLATE NOCASE
  AND message_id = $mid
LIMIT 1
""";
                    cmd.Parameters.AddWithValue("$tid", cleanTid);
                    cmd.Parameters.AddWithValue("$mid", messageId);
                    // A missing row, a NULL column or a non-string value all become null through
                    // the as-cast.
                    var raw = await cmd.ExecuteScalarAsync(token).ConfigureAwait(false) as string;
                    if (string.IsNullOrWhiteSpace(raw))
                        return (DiscussMessageItem)null;
                    // A parse failure here is caught below and returns null.
                    var msg = JsonSerializer.Deserialize<DiscussMessageItem>(raw, JsonOpts);
                    if (msg is not null && string.IsNullOrWhiteSpace(msg.ThreadId))
                        msg.ThreadId = cleanTid;
                    return msg;
                }).ConfigureAwait(false);
            }
            catch
            {
                // Any failure, including cancellation, is reported as "not cached".
                return null;
            }
        }

        // ===== Device-local dialog pinning =====
        // Backed by pinned_dialogs.
        // Distinct from per-thread message pins (pinned_messages).

        public async Task<Dictionary<string, long>> LoadPinnedDialogsAsync()
        {
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT thread_id, pinned_at_ms FROM pinned_dialogs";
                    using var r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await r.ReadAsync(token).ConfigureAwait(false))
                    {
                        var tid = r.IsDBNull(0) ? string.Empty : r.GetString(0) ?? string.Empty;
                        long ts = r.IsDBNull(1) ? 0L : r.GetInt64(1);
                        // Rows with a blank id or a non-positive timestamp are skipped. Ids that
                        // differ only in case collapse to one key, and the last row read wins.
                        if (!string.IsNullOrWhiteSpace(tid) && ts > 0)
                            map[BuildThreadKey(tid)] = ts;
                    }
                    return map;
                }).ConfigureAwait(false);
            }
            catch
            {
                return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Pins or unpins one conversation on this device. The timestamp defaults to the current
        /// time when it is not positive.
        /// </summary>
        public async Task SetDialogPinnedAsync(string threadId, bool isPinned, long pinnedAtMs = 0L)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return;
            var cleanTid = threadId.Trim();
            long ts = pinnedAtMs > 0 ? pinnedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The epoch is read before awaiting the lock, as in the pinned-message writer, so a
            // call that spans an account change does nothing.
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                    return;
                var conn = EnsureConnectionUnsafe();
                using var cmd = conn.CreateCommand();
                if (isPinned)
                {
                    // Upsert: re-pinning an already pinned conversation only moves its
                    // pinned_at_ms, which changes the order derived from it.
                    cmd.CommandText = """
INSERT INTO pinned_dialogs(thread_id, pinned_at_ms)
VALUES ($tid, $ts)
ON CONFLICT(thread_id) DO UPDATE SET
    pinned_at_ms = excluded.pinned_at_ms
""";
                    cmd.Parameters.AddWithValue("$tid", cleanTid);
                    cmd.Parameters.AddWithValue("$ts", ts);
                }
                else
                {
                    // Unpinning deletes rows under any casing of the id; unpinning an unpinned
                    // conversation is a no-op.
                    cmd.CommandText = "DELETE FROM pinned_dialogs WHERE thread_id = $tid COLLATE NOCASE";
                    cmd.Parameters.AddWithValue("$tid", cleanTid);
                }
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch
            {
                // swallow to preserve compatibility
            }
            finally
            {
                // Released in finally so a failed statement cannot leave the lock held.
                _ioLock.Release();
            }
        }

        // ===== Per-thread draft text =====
        // Returns map: thread_id -> (draft_text, updated_at_ms).

        public async Task<Dictionary<string, (string DraftText, long UpdatedAtMs)>> LoadThreadDraftsAsync()
        {
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    var map = new Dictionary<string, (string DraftText, long UpdatedAtMs)>(StringComparer.OrdinalIgnoreCase);
                    using var cmd = conn.CreateCommand();
                    // Returned values pair the draft text with its updated_at_ms.
                    cmd.CommandText = "SELECT thread_id, draft_text, updated_at_ms FROM thread_drafts";
                    using var r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await r.ReadAsync(token).ConfigureAwait(false))
                    {
                        var tid = r.IsDBNull(0) ? string.Empty : r.GetString(0) ?? string.Empty;
                        var draft = r.IsDBNull(1) ? string.Empty : r.GetString(1) ?? string.Empty;
                        long updatedMs = r.IsDBNull(2) ? 0L : r.GetInt64(2);
                        // Rows with a blank id or whitespace-only text are left out, matching
                        // SetThreadDraftAsync, which never keeps such drafts.
                        if (!string.IsNullOrWhiteSpace(tid) && !string.IsNullOrWhiteSpace(draft))
                        {
                            map[BuildThreadKey(tid)] = (draft, updatedMs);
                        }
                    }
                    return map;
                }).ConfigureAwait(false);
            }
            catch
            {
                return new Dictionary<string, (string DraftText, long UpdatedAtMs)>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public async Task SetThreadDraftAsync(string threadId, string draftText, long updatedAtMs = 0L)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return;
            var cleanTid = threadId.Trim();
            // A null draft becomes empty, which takes the delete branch below.
            var cleanText = draftText ?? string.Empty;
            // The timestamp defaults to the current time when it is not positive.
            long ts = updatedAtMs > 0 ? updatedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                    return;
                var conn = EnsureConnectionUnsafe();
                using var cmd = conn.CreateCommand();
                // Text that is empty or only whitespace deletes the row instead of storing it, so
                // clearing the input box removes the draft. Non-blank text is stored untrimmed and
                // overwrites any earlier draft and timestamp.
                if (!string.IsNullOrWhiteSpace(cleanText))
                {
                    cmd.CommandText = """
INSERT INTO thread_drafts(thread_id, draft_text, updated_at_ms)
VALUES ($tid, $txt, $ts)
ON CONFLICT(thread_id) DO UPDATE SET
    draft_text = excluded.draft_text,
    updated_at_ms = excluded.updated_at_ms
""";
                    cmd.Parameters.AddWithValue("$tid", cleanTid);
                    cmd.Parameters.AddWithValue("$txt", cleanText);
                    cmd.Parameters.AddWithValue("$ts", ts);
                }
                else
                {
                    // Deletes case-insensitively, so a draft stored under another casing of the id
                    // is removed too.
                    cmd.CommandText = "DELETE FROM thread_drafts WHERE thread_id = $tid COLLATE NOCASE";
                    cmd.Parameters.AddWithValue("$tid", cleanTid);
                }
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch
            {
                // swallow to preserve compatibility
            }
            finally
            {
                // Paired with the acquire above, including the early return on an epoch mismatch.
                _ioLock.Release();
            }
        }
    }
}
