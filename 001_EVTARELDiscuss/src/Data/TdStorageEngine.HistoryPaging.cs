/*
 * Reads and writes the SQLite message and dialog cache. Each read runs through
 * ExecuteReadPooledAsync and deserializes each row's JSON payload. Rows that fail to parse are
 * counted and logged once as a summary. Any failure other than the caller's own cancellation
 * yields an empty result. The two paging reads query newest-first with a bounded LIMIT, then
 * reverse to oldest-first, and return the smallest sort_order seen plus a has-more flag. Saving
 * takes the shared I/O lock and drops the write if the account epoch moved while waiting. It then
 * diffs incoming messages against stored rows by message key inside one transaction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

public sealed partial class TdStorageEngine : IDisposable
{
    /// <summary>
    /// Newest-first page (bounded SQL), inverted to chronological order for TimelineStore / UI.
    /// Avoids materializing the entire thread history (100k+ rows) just for the first paint.
    /// </summary>
    public async Task<LocalHistoryPageResult> LoadHistoryPageWithCursorAsync(string threadId, int limit = 200, int? beforeSortOrder = null, CancellationToken ct = default) {
        // A blank or whitespace thread id never reaches the database; it gets an empty page with
        // no cursor and hasMore false.
        if (string.IsNullOrWhiteSpace(threadId)) return new LocalHistoryPageResult([], null, false);

        // EVTAREL binds history windows to tid only (COLLATE NOCASE) — not (tid, account id) pairs.
        string cleanTid = threadId.Trim();
        // The page size is forced into 1..MaxCachedTranslations, so zero or negative limits still
        // read one row.
        int safeLimit = Math.Clamp(limit, 1, MaxCachedTranslations);

        try {
            return await ExecuteReadPooledAsync<LocalHistoryPageResult>(async (conn, token) => {
                await using var cmd = conn.CreateCommand();
                // With a cursor, only rows strictly below beforeSortOrder are read, so passing
                // back the previous page's earliest sort_order never repeats its oldest row.
                cmd.CommandText = beforeSortOrder.HasValue
                    ? @"
SELECT sort_order, json_payload
FROM messages
WHERE thread_id = $tid COLLATE NOCASE
  AND sort_order < $beforeOrder
ORDER BY sort_order DESC
LIMIT $limPlusOne"
                    : @"
SELECT sort_order, json_payload
FROM messages
WHERE thread_id = $tid COLLATE NOCASE
ORDER BY sort_order DESC
LIMIT $limPlusOne";

                cmd.Parameters.AddWithValue("$tid", cleanTid);
                if (beforeSortOrder.HasValue)
                    cmd.Parameters.AddWithValue("$beforeOrder", beforeSortOrder.Value);
                // One extra row is requested only to detect whether more history exists. With
                // limit 200, up to 201 rows come back, and row 201 only sets hasMore.
                cmd.Parameters.AddWithValue("$limPlusOne", safeLimit + 1);

                var pageNewest = new List<DiscussMessageItem>(Math.Min(safeLimit, 256));
                int? earliestOrder = null;
                bool hasMore = false;
                int rowsRead = 0;
                var corruptRows = 0;
                Exception? firstCorruptEx = null;
                using var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await reader.ReadAsync(token).ConfigureAwait(false)) {
                    token.ThrowIfCancellationRequested();
                    rowsRead++;
                    // The probe row is counted but never deserialized or added to the page, and it
                    // does not move the cursor.
                    if (rowsRead > safeLimit) {
                        hasMore = true;
                        break;
                    }
                    int so = reader.GetInt32(0);
                    // The cursor is updated before deserialization. A row whose JSON fails still
                    // advances earliestOrder, so the next page skips past it instead of stalling
                    // on it.
                    earliestOrder = earliestOrder is null ? so : Math.Min(earliestOrder.Value, so);
                    string json = reader.GetString(1);
                    try {
                        var msg = JsonSerializer.Deserialize<DiscussMessageItem>(json, JsonOpts);
                        if (msg != null)
                            pageNewest.Add(msg);
                    } catch (Exception ex) {
                        corruptRows++;
                        if (firstCorruptEx == null) firstCorruptEx = ex;
                    }
                }
                // Parse failures are reported once per page rather than per row; the page still
                // returns whatever parsed.
                LogCorruptRowSummaryIfAny("DiscussMessageItem", corruptRows, firstCorruptEx);

                // Oldest → newest for MessagesList.AddRange / Apply path.
                pageNewest.Reverse();
                // pageNewest is now oldest-first, while earliestOrder is the value to pass as
                // beforeSortOrder for the next older page.
                return new LocalHistoryPageResult(pageNewest, earliestOrder, hasMore);
            }, ct).ConfigureAwait(false);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            // Only cancellation requested through the caller's token propagates. A cancellation or
            // error from any other source falls to the empty-page branch below.
            throw;
        } catch {
            // On failure, callers cannot tell an error from an empty thread; both yield no items
            // and hasMore false.
            return new LocalHistoryPageResult([], null, false);
        }
    }

    /// <summary>
    /// Older page by DB creation time, typically used when server history is exhausted
    /// but user continues scrolling into cached rows.
    /// </summary>
    public async Task<LocalHistoryPageResult> LoadOlderHistoryBeforeTimestampAsync(string threadId, long beforeCreatedAtMs, IReadOnlySet<long>? excludeIds = null, int limit = 100, CancellationToken ct = default) {
        // Non-positive timestamps are rejected, matching the query's own exclusion of rows with
        // created_at of zero or less.
        if (string.IsNullOrWhiteSpace(threadId) || beforeCreatedAtMs <= 0)
            return new LocalHistoryPageResult([], null, false);

        string cleanTid = threadId.Trim();
        int safeLimit = Math.Clamp(limit, 1, MaxCachedTranslations);
        // Excluded ids already shown by the caller are skipped without using a page slot. The scan
        // is therefore widened by their count, capped at MaxCachedLinkPreviews.
        int excludeCount = excludeIds == null ? 0 : Math.Min(excludeIds.Count, MaxCachedLinkPreviews);
        // For example, limit 100 with 30 excluded ids scans up to 131 rows, enough for 100 kept
        // rows plus one probe. The clamp keeps the scan at least limit+1 and at most the sum of
        // both caps.
        int scanLimit = Math.Clamp(safeLimit + excludeCount + 1, safeLimit + 1, MaxCachedTranslations + MaxCachedLinkPreviews);

        try {
            return await ExecuteReadPooledAsync<LocalHistoryPageResult>(async (conn, token) => {
                await using var cmd = conn.CreateCommand();
                // created_at <= $beforeTs is inclusive, so rows at exactly the boundary time come
                // back. message_id DESC orders rows that share a timestamp. Callers pass
                // excludeIds to drop boundary rows they already hold.
                cmd.CommandText = @"
SELECT sort_order, message_id, json_payload
FROM messages
WHERE thread_id = $tid COLLATE NOCASE
  AND created_at > 0
  AND created_at <= $beforeTs
ORDER BY created_at DESC, message_id DESC
LIMIT $scanLim";
                cmd.Parameters.AddWithValue("$tid", cleanTid);
                cmd.Parameters.AddWithValue("$beforeTs", beforeCreatedAtMs);
                cmd.Parameters.AddWithValue("$scanLim", scanLimit);

                var pageNewest = new List<DiscussMessageItem>(Math.Min(safeLimit, 128));
                int? earliestOrder = null;
                bool hasMore = false;
                var corruptRows = 0;
                Exception? firstCorruptEx = null;
                using var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await reader.ReadAsync(token).ConfigureAwait(false)) {
                    token.ThrowIfCancellationRequested();
                    long candidateId = reader.GetInt64(1);
                    // Exclusion is tested before the limit check. An excluded row after a full
                    // page therefore never sets hasMore, and ids of zero or below are never
                    // excluded.
                    if (candidateId > 0 && excludeIds != null && excludeIds.Contains(candidateId))
                        continue;
                    // The first non-excluded row after the page is full acts as the has-more probe
                    // and is not kept.
                    if (pageNewest.Count >= safeLimit) {
                        hasMore = true;
                        break;
                    }
                    int so = reader.GetInt32(0);
                    // Here earliestOrder is a sort_order even though paging is by created_at. It
                    // is tracked before parsing, so unparseable rows still count toward it.
                    earliestOrder = earliestOrder is null ? so : Math.Min(earliestOrder.Value, so);
                    try {
                        var msg = JsonSerializer.Deserialize<DiscussMessageItem>(reader.GetString(2), JsonOpts);
                        if (msg != null)
                            pageNewest.Add(msg);
                    } catch (Exception ex) {
                        corruptRows++;
                        if (firstCorruptEx == null) firstCorruptEx = ex;
                    }
                }
                LogCorruptRowSummaryIfAny("DiscussMessageItem", corruptRows, firstCorruptEx);
                // The page is flipped to oldest-first, the same order the cursor-based page
                // returns.
                pageNewest.Reverse();
                return new LocalHistoryPageResult(pageNewest, earliestOrder, hasMore);
            }, ct).ConfigureAwait(false);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        } catch {
            return new LocalHistoryPageResult([], null, false);
        }
    }

    /// <summary>
    /// Still used for small snapshots (e.g. tests or future features); full-thread scans must not
    /// use this for interactive paging — prefer LoadHistoryPageWithCursorAsync.
    /// </summary>
    public async Task<Dictionary<string, List<DiscussMessageItem>>> LoadAllCachedHistoriesAsync(CancellationToken ct = default) {
        try {
            return await ExecuteReadPooledAsync<Dictionary<string, List<DiscussMessageItem>>>(async (conn, token) => {
                // Threads are grouped case-insensitively, so rows stored under differently cased
                // thread_id values land in one list.
                var result = new Dictionary<string, List<DiscussMessageItem>>(StringComparer.OrdinalIgnoreCase);
                var corruptRows = 0;
                Exception? firstCorruptEx = null;
                await using var cmd = conn.CreateCommand();
                // Within a thread_id, rows arrive in ascending sort_order, so each list is built
                // in stored order without a later sort.
                cmd.CommandText = @"
SELECT thread_id, json_payload
FROM messages
ORDER BY thread_id ASC, sort_order ASC";
                using var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await reader.ReadAsync(token).ConfigureAwait(false)) {
                    token.ThrowIfCancellationRequested();
                    string tid = reader.GetString(0);
                    string json = reader.GetString(1);
                    DiscussMessageItem? msg = null;
                    try {
                        msg = JsonSerializer.Deserialize<DiscussMessageItem>(json, JsonOpts);
                    } catch (Exception ex) {
                        corruptRows++;
                        if (firstCorruptEx == null) firstCorruptEx = ex;
                    }
                    // Unparseable rows and rows deserializing to null are dropped here after being
                    // counted.
                    if (msg == null) continue;
                    // A payload lacking its own ThreadId takes the row's thread_id column value,
                    // so every returned message names its thread.
                    if (string.IsNullOrWhiteSpace(msg.ThreadId)) msg.ThreadId = tid;
                    if (!result.TryGetValue(tid, out var list)) {
                        list = [];
                        result[tid] = list;
                    }
                    list.Add(msg);
                }
                LogCorruptRowSummaryIfAny("cached_message", corruptRows, firstCorruptEx);
                return result;
            }, ct).ConfigureAwait(false);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
        } catch {
            // A failed read returns an empty dictionary with the same case-insensitive comparer as
            // a successful one.
            return new Dictionary<string, List<DiscussMessageItem>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Merges duplicate thread_id rows by taking the newest LastMessageTime.
    /// </summary>
    public async Task<List<DiscussDialogItem>> LoadAllCachedDialogsAsync(CancellationToken ct = default) {
        try {
            return await ExecuteReadPooledAsync<List<DiscussDialogItem>>(async (conn, token) => {
                // Dialogs are keyed case-insensitively by their deserialized ThreadId, not by any
                // column. Payloads without a ThreadId are skipped.
                var merged = new Dictionary<string, DiscussDialogItem>(StringComparer.OrdinalIgnoreCase);
                var corruptRows = 0;
                Exception? firstCorruptEx = null;
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT json_payload FROM dialogs ORDER BY last_message_time DESC, sort_order ASC";
                using var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await reader.ReadAsync(token).ConfigureAwait(false)) {
                    token.ThrowIfCancellationRequested();
                    DiscussDialogItem? d = null;
                    try {
                        d = JsonSerializer.Deserialize<DiscussDialogItem>(reader.GetString(0), JsonOpts);
                    } catch (Exception ex) {
                        corruptRows++;
                        if (firstCorruptEx == null) firstCorruptEx = ex;
                    }
                    if (d != null
                        && !string.IsNullOrWhiteSpace(d.ThreadId)) {
                        // On equal LastMessageTime the later-read row replaces the earlier one.
                        // Under this ORDER BY, that is the row with the larger sort_order.
                        if (!merged.TryGetValue(d.ThreadId, out var prev)
                            || d.LastMessageTime >= prev.LastMessageTime) {
                            merged[d.ThreadId] = d;
                        }
                    }
                }
                LogCorruptRowSummaryIfAny("dialog", corruptRows, firstCorruptEx);
                // One dialog per thread is returned. A failure yields an empty list rather than an
                // exception.
                return [.. merged.Values];
            }, ct).ConfigureAwait(false);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
        } catch {
            return [];
        }
    }

    /// <summary>
    /// Appends new rows and rewrites only drifted rows in the pre-existing window; stale rows are
    /// removed together with their `messages_fts` and `messages_fts_words` entries.
    /// </summary>
    public async Task SaveHistoryAsync(string threadId, IReadOnlyList<DiscussMessageItem> messages) {
        // A blank thread id or a null list is ignored silently. An empty list is still saved,
        // which deletes every stored row of the thread.
        if (string.IsNullOrWhiteSpace(threadId) || messages == null) return;

        string cleanTid = threadId.Trim();
        // Only the last MaxHistoryMessagesPerThread entries are kept. With the cap plus 5
        // messages, the first 5 are skipped.
        var trimmed = messages.Count <= MaxHistoryMessagesPerThread
            ? (IReadOnlyList<DiscussMessageItem>)messages
            : messages.Skip(messages.Count - MaxHistoryMessagesPerThread).ToList();

        // The epoch is captured before waiting for the lock. A save queued before an account
        // switch is discarded once the lock is obtained.
        long entryEpoch = Volatile.Read(ref _accountEpoch);

        // The lock is acquired outside the try, so the finally below releases it only after it was
        // actually taken.
        await AcquireIoLockOffUiAsync(CancellationToken.None).ConfigureAwait(false);
        try {
            // A disposed engine or a changed epoch skips the write; the early return still passes
            // through the finally and releases the lock.
            if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                return;

            var conn = EnsureConnectionUnsafe();
            SaveHistoryUnsafe(conn, cleanTid, trimmed);
        } catch {
            // Any failure, including a rolled-back transaction, is swallowed; callers get no
            // signal that the save did not happen.
            return;
        } finally {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Assumes _ioLock is already held by the caller.
    /// </summary>
    private void SaveHistoryUnsafe(SqliteConnection conn, string cleanTid, IReadOnlyList<DiscussMessageItem> trimmed) {
        // All writes for the thread go through a single transaction.
        using var tx = conn.BeginTransaction();

            // Reuse the stored casing of thread_id so rows stay under one key.
            using (var casingCmd = conn.CreateCommand()) {
                casingCmd.Transaction = tx;
                // The case-insensitive lookup finds the thread_id casing already in the table, so
                // the exact-match queries below see every stored row of the thread.
                casingCmd.CommandText = @"SELECT thread_id FROM messages WHERE thread_id = $tid COLLATE NOCASE LIMIT 1";
                casingCmd.Parameters.AddWithValue("$tid", cleanTid);
                // A non-string result, such as null when the thread has no rows yet, keeps the
                // trimmed id as given.
                var existingCasing = casingCmd.ExecuteScalar() as string;
                if (existingCasing is { Length: > 0 } ec && !string.IsNullOrEmpty(ec))
                    cleanTid = ec;
            }

            // Stored rows are indexed by message_key with ordinal comparison. Keys that differ
            // only in case count as different messages.
            var existing = new Dictionary<string, (long Rowid, int SortOrder, string Payload)>(StringComparer.Ordinal);
            using (var loadCmd = conn.CreateCommand()) {
                loadCmd.Transaction = tx;
                loadCmd.CommandText = @"
SELECT rowid, message_key, sort_order, json_payload
FROM messages
WHERE thread_id = $tid";
                // After adopting the stored casing, an exact match is enough to load the thread's
                // existing rows.
                loadCmd.Parameters.AddWithValue("$tid", cleanTid);
                using var reader = loadCmd.ExecuteReader();
                while (reader.Read()) {
                    existing[reader.GetString(1)] = (reader.GetInt64(0), reader.GetInt32(2), reader.GetString(3));
                }
            }
            // Sort order is the message's index within the trimmed list. Null entries are skipped
            // but still consume an index, leaving gaps.
            var incoming = new List<(string MessageKey, int SortOrder, DiscussMessageItem Msg, string JsonPayload)>(trimmed.Count);
            var incomingIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < trimmed.Count; i++) {
                var m = trimmed[i];
                if (m == null) continue;
                var key = BuildMessageKey(m, i);
                var json = JsonSerializer.Serialize(m, JsonOpts);
                // When BuildMessageKey yields a key already seen, the later message replaces the
                // earlier one in the same slot and takes the later index. Keys A at 0 and A at 3
                // leave one entry for A with sort order 3.
                if (incomingIndex.TryGetValue(key, out int existingIndex)) {
                    incoming[existingIndex] = (key, i, m, json);
                } else {
                    incomingIndex[key] = incoming.Count;
                    incoming.Add((key, i, m, json));
                }
            }

            // Any stored row whose key is absent from the incoming list is stale, because the
            // incoming list is treated as the thread's full history.
            var incomingKeys = new HashSet<string>(incoming.Select(x => x.MessageKey), StringComparer.Ordinal);
            var staleRowids = existing
                .Where(kv => !incomingKeys.Contains(kv.Key))
                .Select(kv => kv.Value.Rowid)
                .ToList();
            // Each stale rowid is removed from messages and from both search tables by the same
            // rowid, so search entries never point to deleted messages.
            if (staleRowids.Count > 0) {
                using var delMsgCmd = conn.CreateCommand();
                delMsgCmd.Transaction = tx;
                delMsgCmd.CommandText = @"DELETE FROM messages WHERE rowid = $rid";
                var delRowParam = delMsgCmd.Parameters.Add("$rid", SqliteType.Integer);
                using var delFtsCmd = conn.CreateCommand();
                delFtsCmd.Transaction = tx;
                delFtsCmd.CommandText = @"DELETE FROM messages_fts WHERE rowid = $rid";
                var delFtsParam = delFtsCmd.Parameters.Add("$rid", SqliteType.Integer);
                using var delWordsCmd = conn.CreateCommand();
                delWordsCmd.Transaction = tx;
                delWordsCmd.CommandText = @"DELETE FROM messages_fts_words WHERE rowid = $rid";
                var delWordsParam = delWordsCmd.Parameters.Add("$rid", SqliteType.Integer);
                // All three deletes run inside the thread's transaction, so a failure part way
                // leaves none of them applied.
                foreach (var oldRowid in staleRowids) {
                    delRowParam.Value = oldRowid;
                    delMsgCmd.ExecuteNonQuery();
                    delFtsParam.Value = oldRowid;
                    delFtsCmd.ExecuteNonQuery();
                    delWordsParam.Value = oldRowid;
                    delWordsCmd.ExecuteNonQuery();
                }
            }
            // toWrite carries the old rowid for rows already stored, and zero for rows not yet in
            // the table.
            var toWrite = new List<(string MessageKey, int SortOrder, DiscussMessageItem Msg, string JsonPayload, bool IsNew, long OldRowid)>();
            var previouslySeenIncomingIds = new HashSet<long>();
            foreach (var row in incoming) {
                // A stored row whose payload and sort order both match is skipped entirely, so
                // resaving an unchanged history writes nothing.
                if (existing.TryGetValue(row.MessageKey, out var oldRow)) {
                    bool unchanged = string.Equals(oldRow.Payload, row.JsonPayload, StringComparison.Ordinal);
                    // A row that only moved position is written with IsNew false; a changed
                    // payload is written with IsNew true.
                    if (!unchanged || oldRow.SortOrder != row.SortOrder) {
                        toWrite.Add((row.MessageKey, row.SortOrder, row.Msg, row.JsonPayload, IsNew: !unchanged, oldRow.Rowid));
                        // Only positive message ids of new or changed payloads are collected and
                        // passed to the upsert step.
                        if (!unchanged && row.Msg.Id > 0)
                            previouslySeenIncomingIds.Add(row.Msg.Id);
                    }
                } else {
                    toWrite.Add((row.MessageKey, row.SortOrder, row.Msg, row.JsonPayload, IsNew: true, 0));
                    if (row.Msg.Id > 0) previouslySeenIncomingIds.Add(row.Msg.Id);
                }
            }
            // UpsertMessageRowsUnsafe runs in the same transaction, after the stale deletes.
            UpsertMessageRowsUnsafe(conn, tx, cleanTid, toWrite, previouslySeenIncomingIds);
            // If any step above throws, the transaction is disposed without commit and rolled
            // back. The thread's stored rows then stay as they were.
            tx.Commit();
    }
}
