/*
 * Stores and reads one account's encrypted SQLite data through two kinds of connection. The first
 * is a single read-write writer connection, opened lazily by EnsureConnectionUnsafe and used only
 * while _ioLock is held. The second is a pool of read-only connections, leased through
 * ExecuteReadPooledAsync for bookmark search and outbox loading. Each writer-side public method
 * captures _accountEpoch before waiting for the lock and returns early if the engine was disposed
 * or the epoch changed, so queued work never touches the next account's database. Opening the
 * writer stores the database key and a readiness flag for the read pool, and
 * DrainAndCloseReadPoolUnsafe clears them again.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

/// <summary>
/// Per-account SQLite persistence: schema, FTS/WAL, and message search.
/// Partial class; split into TdStorageEngine.*.cs by concern.
/// </summary>
public sealed partial class TdStorageEngine : IDisposable
{
    /// <summary>
    /// Search bookmarked messages across all threads, matching all
    /// space-separated query tokens against plaintext + attached translation.
    /// Queries read-pool connections only (WAL): cold <see cref="Task.Run"/> safe without <see cref="_ioLock"/>.
    /// </summary>
    public async Task<List<LocalFtsMessageHit>> SearchBookmarkedMessagesAsync(
        string? threadId = null,
        string? query = null,
        int limit = 100,
        CancellationToken ct = default)
    {
        // Filled inside the pooled query and returned both by the lambda and by this method, so
        // the caller gets the same list either way.
        var hits = new List<LocalFtsMessageHit>();
        // Out-of-range limits are pulled into range: 0 or -5 become 1, and anything above
        // MaxCachedLinkPreviews becomes that constant.
        var safeLimit = Math.Clamp(limit, 1, TdStorageEngine.MaxCachedLinkPreviews);
        var cleanTid = (threadId ?? string.Empty).Trim();
        var cleanQuery = (query ?? string.Empty).Trim();
        try
        {
            await ExecuteReadPooledAsync(async (conn, token) =>
            {
                await using var cmd = conn.CreateCommand();
                var ftsTokens = new List<string>();
                var ftsPhraseTokens = new List<string>();
                var otherTokens = new List<string>();
                // With a trigram full-text index, terms under three characters are routed
                // elsewhere; without it every term qualifies for full-text matching.
                var minFtsChars = _ftsUsesTrigram ? 3 : 1;
                if (!string.IsNullOrEmpty(cleanQuery))
                {
                    // An empty separator array splits on whitespace, and empty entries from
                    // repeated spaces are dropped. Example with the trigram index: "cat" has three
                    // runes and goes to ftsTokens; a two-character term goes to ftsPhraseTokens if
                    // IsAsciiAlphaNumericShortToken accepts it; anything else, such as a single
                    // non-ASCII character, becomes a LIKE substring term.
                    foreach (var raw in cleanQuery.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Runes are counted rather than chars, so a character stored as a
                        // surrogate pair counts once.
                        if (raw.EnumerateRunes().Count() >= minFtsChars)
                        {
                            ftsTokens.Add(raw);
                        }
                        else if (IsAsciiAlphaNumericShortToken(raw))
                        {
                            ftsPhraseTokens.Add(raw);
                        }
                        else
                        {
                            otherTokens.Add(raw);
                        }
                    }
                }

                var sb = new System.Text.StringBuilder();
                // Only bookmarked rows joined to existing messages are returned. Thread ids
                // compare case-insensitively, and the cutoff join is LEFT so threads that were
                // never cleared still match.
                sb.Append("""
                    SELECT m.thread_id, m.json_payload, COALESCE(f.translated_text, '')
                    FROM bookmarked_messages b
                    INNER JOIN messages m
                        ON m.thread_id = b.thread_id COLLATE NOCASE
                       AND m.message_id = b.message_id
                    LEFT JOIN cleared_cutoffs c
                        ON c.thread_id = m.thread_id COLLATE NOCASE
                    """);
                // The index join must be INNER when MATCH is used. Without full-text terms it is
                // LEFT, so messages lacking an index row still appear, with their translated text
                // read as empty.
                sb.Append(ftsTokens.Count > 0
                    ? " INNER JOIN messages_fts f ON f.rowid = m.rowid"
                    : " LEFT JOIN messages_fts f ON f.rowid = m.rowid");
                if (ftsPhraseTokens.Count > 0)
                {
                    // Short terms are matched against a separate word index, which is joined only
                    // when such terms exist.
                    sb.Append(" INNER JOIN messages_fts_words fw ON fw.rowid = m.rowid");
                }

                // Deleted rows are excluded, and a thread's cleared cutoff hides everything
                // created at or before that instant; a NULL cutoff hides nothing.
                sb.Append("""
                     WHERE m.is_deleted = 0
                       AND (c.cleared_at_ms IS NULL OR m.created_at > c.cleared_at_ms)
                    """);

                // A blank or whitespace thread id means every thread is searched.
                if (!string.IsNullOrEmpty(cleanTid))
                {
                    sb.Append(" AND m.thread_id = $tid COLLATE NOCASE");
                    cmd.Parameters.AddWithValue("$tid", cleanTid);
                }

                if (ftsTokens.Count > 0)
                {
                    // Each term is quoted and the terms are joined with AND, so every term must
                    // match, the same all-terms rule the LIKE terms below follow.
                    sb.Append(" AND messages_fts MATCH $bmFtsQuery");
                    cmd.Parameters.AddWithValue(
                        "$bmFtsQuery",
                        string.Join(" AND ", ftsTokens.Select(QuoteFtsToken)));
                }

                if (ftsPhraseTokens.Count > 0)
                {
                    sb.Append(" AND messages_fts_words MATCH $bmWordFtsQuery");
                    cmd.Parameters.AddWithValue(
                        "$bmWordFtsQuery",
                        string.Join(" AND ", ftsPhraseTokens.Select(QuoteFtsPrefixToken)));
                }

                // Each leftover term gets its own numbered parameter and must appear somewhere in
                // content, file name, sender or translation. The escaped pattern is wrapped in %
                // for a substring match, with backslash declared as the escape character.
                for (var i = 0; i < otherTokens.Count; i++)
                {
                    var p = $"$bmLike{i}";
                    var escapedPattern = EscapeSqlLikePattern(otherTokens[i]);
                    sb.Append($"""
                         AND (m.plain_content LIKE {p} ESCAPE '\'
                           OR m.file_name LIKE {p} ESCAPE '\'
                           OR m.sender LIKE {p} ESCAPE '\'
                           OR COALESCE(f.translated_text, '') LIKE {p} ESCAPE '\')
                        """);
                    cmd.Parameters.AddWithValue(p, $"%{escapedPattern}%");
                }

                // Newest bookmarks come first, with ties broken by newest message. The limit
                // applies to SQL rows, so skipped or duplicate rows can leave fewer hits than the
                // limit.
                sb.Append(" ORDER BY b.bookmarked_at_ms DESC, m.created_at DESC LIMIT $lim");
                cmd.Parameters.AddWithValue("$lim", safeLimit);

                cmd.CommandText = sb.ToString();

                // Case-insensitive to match the NOCASE thread joins. The first row for a key wins,
                // which under the ordering is the most recent bookmark.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var corruptRows = 0;
                Exception? firstCorruptEx = null;
                await using var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await reader.ReadAsync(token).ConfigureAwait(false))
                {
                    // Checked on every row, so a long result set stops promptly once cancelled.
                    token.ThrowIfCancellationRequested();
                    var rowThreadId = reader.GetString(0);
                    var rawJson = reader.GetString(1);
                    var translatedText = reader.GetString(2);

                    DiscussMessageItem? parsed = null;
                    try
                    {
                        parsed = JsonSerializer.Deserialize<DiscussMessageItem>(rawJson, JsonOpts);
                    }
                    catch (Exception ex)
                    {
                        // A payload that fails to deserialize is counted and skipped. Only the
                        // first exception is kept, so the summary logged after the loop stays a
                        // single entry.
                        corruptRows++;
                        firstCorruptEx ??= ex;
                    }

                    // Rows whose JSON says deleted are also dropped, even though the SQL already
                    // filtered on the column.
                    if (parsed is null || parsed.IsDeleted)
                    {
                        continue;
                    }

                    // Payloads without a thread id take the row's thread id, so the hit can be
                    // placed in its thread.
                    if (string.IsNullOrWhiteSpace(parsed.ThreadId))
                    {
                        parsed.ThreadId = rowThreadId;
                    }

                    // Rows reach this point only through the bookmark join, so the flag is set
                    // whatever the stored JSON says.
                    parsed.IsBookmarked = true;

                    var key = BuildBookmarkKey(rowThreadId, parsed.Id);
                    if (!seen.Add(key))
                    {
                        continue;
                    }

                    hits.Add(new LocalFtsMessageHit
                    {
                        ThreadId = rowThreadId,
                        Message = parsed,
                        MatchedTranslatedText = translatedText
                    });
                }

                LogCorruptRowSummaryIfAny("bookmarked_message", corruptRows, firstCorruptEx);
                return hits;
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested through the caller's token propagates; cancellation from any
            // other source, and every other error, is swallowed below.
            throw;
        }
        catch
        {
            // Non-critical: bookmarks browser may stay empty / disabled without DB.
        }

        // After a swallowed failure the caller still receives a list rather than an exception.
        return hits;
    }

    /// <summary>
        /// Delete a single outbox record from the WAL.
        /// </summary>
    public async Task DeleteOutboxRecordAsync(string localTempId)
    {
        // Blank ids are ignored without taking the lock.
        if (string.IsNullOrWhiteSpace(localTempId))
        {
            return;
        }

        // Capture epoch before awaiting lock so a concurrent account switch
        // cannot reopen the now-stale connection.
        var entryEpoch = Volatile.Read(ref _accountEpoch);
        // The lock is awaited before the try, so if acquiring it throws, the finally never
        // releases a lock that was not taken.
        await AcquireIoLockOffUiAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // While this call waited, the engine may have been disposed or switched to another
            // account; either way the delete is dropped.
            if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
            {
                return;
            }

            var conn = EnsureConnectionUnsafe();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM outbox_wal WHERE local_temp_id = $id";
            cmd.Parameters.AddWithValue("$id", localTempId.Trim());
            // Deleting an id that is not present affects no rows and raises no error.
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Released in finally, so every path after acquisition, including swallowed errors,
            // frees the lock for the next writer.
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Append a record to the WAL. Each record is a durable checkpoint.
    /// </summary>
    public async Task AppendWalRecordAsync(OutboxWalRecord record)
    {
        // Null records and blank ids are ignored before waiting for the lock.
        if (record is null || string.IsNullOrWhiteSpace(record.LocalTempId))
        {
            return;
        }

        var entryEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
            {
                return;
            }

            var conn = EnsureConnectionUnsafe();
            await using var cmd = conn.CreateCommand();
            // Upsert keyed by local_temp_id. Appending the same id again replaces its timestamp,
            // state and payload, so each id keeps one row holding its latest checkpoint.
            cmd.CommandText = """
                INSERT INTO outbox_wal(local_temp_id, created_at_utc, state, json_payload)
                VALUES ($id, $ts, $st, $json)
                ON CONFLICT(local_temp_id) DO UPDATE SET
                    created_at_utc = excluded.created_at_utc,
                    state = excluded.state,
                    json_payload = excluded.json_payload
                """;
            cmd.Parameters.AddWithValue("$id", record.LocalTempId);
            // Stored as UTC ticks, so ordering by created_at_utc sorts chronologically whatever
            // DateTimeKind the record carries.
            cmd.Parameters.AddWithValue("$ts", record.CreatedAtUtc.ToUniversalTime().Ticks);
            // The state column repeats the JSON state so that pending rows can be filtered in SQL.
            cmd.Parameters.AddWithValue("$st", (int)record.State);
            // The whole record is stored as JSON, and that JSON is what loading deserializes; the
            // other columns only serve filtering and ordering.
            cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(record, JsonOpts));
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("storage", "append_wal_record_async", ex);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
        /// Load non-Sent WAL records on cold boot. Records in "Sending" state
        /// indicate an interrupted dispatch and should be treated as Failed.
        /// </summary>
    public async Task<List<OutboxWalRecord>> LoadPendingOutboxAsync()
    {
        // Checked without the lock first, so the usual case with no legacy file never waits for
        // the writer.
        if (File.Exists(LegacyOutboxWalPath))
        {
            // First load on a build that still has the legacy outbox file: migrate under
            // the writer lock (rare path — at most once per account per upgrade).
            // Once the file is gone, loads go to the read pool below and never
            // touch the writer lock.
            var entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // Unlike the write methods, a disposed engine or an account switch throws
                // OperationCanceledException here, so the caller cannot mistake it for an empty
                // outbox.
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                {
                    throw new OperationCanceledException("Account switched.");
                }

                var conn = EnsureConnectionUnsafe();
                // Checked again under the lock, because a concurrent load may have migrated and
                // removed the file while this one waited.
                if (File.Exists(LegacyOutboxWalPath))
                {
                    MigrateOutboxWalFileUnsafe(conn, LegacyOutboxWalPath);
                }

                // Reads through the writer connection already held, so the migrated rows are
                // visible immediately.
                return await QueryPendingOutboxUnsafeAsync(conn).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other failure yields an empty outbox rather than an exception.
                return new List<OutboxWalRecord>();
            }
            finally
            {
                _ioLock.Release();
            }
        }

        try
        {
            // Runs on a pooled read-only connection without taking the writer lock.
            return await ExecuteReadPooledAsync((conn, _) => QueryPendingOutboxUnsafeAsync(conn))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return new List<OutboxWalRecord>();
        }
    }

    /// <summary>
    /// Static and independent of which connection it gets, so it serves both the writer path during
    /// migration and the read-pool path.
    /// </summary>
    private static async Task<List<OutboxWalRecord>> QueryPendingOutboxUnsafeAsync(SqliteConnection conn)
    {
        var pending = new List<OutboxWalRecord>();
        var corruptRows = 0;
        Exception? firstCorruptEx = null;
        await using var cmd = conn.CreateCommand();
        // Oldest first by creation ticks, so pending records come back in their original order.
        cmd.CommandText = """
            SELECT json_payload
            FROM outbox_wal
            WHERE state != $sentState
            ORDER BY created_at_utc ASC
            """;
        cmd.Parameters.AddWithValue("$sentState", (int)MessageDeliveryState.Sent);

        await using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await r.ReadAsync().ConfigureAwait(false))
        {
            try
            {
                var record = JsonSerializer.Deserialize<OutboxWalRecord>(r.GetString(0), JsonOpts);
                // The state is checked again on the deserialized record. A row is kept only when
                // both the column and the JSON say it is not Sent, and a record without a temp id
                // is dropped.
                if (record is not null
                    && !string.IsNullOrWhiteSpace(record.LocalTempId)
                    && record.State != MessageDeliveryState.Sent)
                {
                    pending.Add(record);
                }
            }
            catch (Exception ex)
            {
                // A corrupt row is skipped and counted rather than aborting the load; one summary
                // is logged after the loop.
                corruptRows++;
                firstCorruptEx ??= ex;
            }
        }

        LogCorruptRowSummaryIfAny("outbox_wal", corruptRows, firstCorruptEx);

        return pending;
    }

    /// <summary>
    /// Compact the WAL periodically: remove Sent records to prevent unbounded growth.
    /// </summary>
    public async Task CompactWalAsync(IReadOnlyList<OutboxWalRecord>? remainingRecords)
    {
        // remainingRecords is the complete set to keep, and every row not in it is removed.
        var entryEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
            {
                return;
            }

            var conn = EnsureConnectionUnsafe();
            // Delete and reinsert run in one transaction. A failure before Commit leaves the
            // previous contents in place, because disposing an uncommitted transaction rolls it
            // back.
            await using var tx = conn.BeginTransaction();

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Every row is removed first, so a null remainingRecords leaves the table empty.
                cmd.CommandText = "DELETE FROM outbox_wal";
                cmd.ExecuteNonQuery();
            }

            if (remainingRecords is not null)
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO outbox_wal(local_temp_id, created_at_utc, state, json_payload)
                    VALUES ($id, $ts, $st, $json)
                    ON CONFLICT(local_temp_id) DO UPDATE SET
                        created_at_utc = excluded.created_at_utc,
                        state = excluded.state,
                        json_payload = excluded.json_payload
                    """;
                // Parameters are created once with fixed types, and only their values change per
                // record, so one command serves every row.
                var idParam = cmd.Parameters.Add("$id", SqliteType.Text);
                var tsParam = cmd.Parameters.Add("$ts", SqliteType.Integer);
                var stParam = cmd.Parameters.Add("$st", SqliteType.Integer);
                var jsonParam = cmd.Parameters.Add("$json", SqliteType.Text);

                foreach (var record in remainingRecords)
                {
                    // Same filter as loading: null, blank-id and Sent records are not kept. A
                    // duplicate id is upserted, so the later entry in the list wins.
                    if (record is null || string.IsNullOrWhiteSpace(record.LocalTempId) || record.State == MessageDeliveryState.Sent)
                    {
                        continue;
                    }

                    idParam.Value = record.LocalTempId;
                    tsParam.Value = record.CreatedAtUtc.ToUniversalTime().Ticks;
                    stParam.Value = (int)record.State;
                    jsonParam.Value = JsonSerializer.Serialize(record, JsonOpts);
                    cmd.ExecuteNonQuery();
                }
            }

            tx.Commit();
        }
        catch (Exception)
        {
        }
        finally
        {
            _ioLock.Release();
        }
    }

    // Internal test hooks.
    internal int PeakConcurrentReadersForTests => Volatile.Read(ref _peakConcurrentReadersForTests);
    /// <summary>
    /// Counters are read with Volatile, so tests see values written by reader threads.
    /// </summary>
    internal int ReadPoolHitsForTests => Volatile.Read(ref _readPoolHitsForTests);
    internal int ReadPoolOpensForTests => Volatile.Read(ref _readPoolOpensForTests);
    internal int IdleReadPoolCountForTests
    {
        get
        {
            // The idle stack is guarded by _readPoolSync, so even this count is read under that
            // lock.
            lock (_readPoolSync)
            {
                return _idleReadConns.Count;
            }
        }
    }

    /// <summary>
    /// Closes idle read connections beyond <paramref name="keepMaxIdle"/>; returns how many were closed.
    /// </summary>
    public int ShrinkReadPoolForIdle(int keepMaxIdle = 0)
    {
        // Negative values are treated as 0. Example: with 5 idle connections and keepMaxIdle 2,
        // three are popped and 3 is returned.
        var keep = Math.Max(0, keepMaxIdle);
        List<SqliteConnection>? toClose = null;
        // Connections are removed from the stack under the lock, but closed only after it is
        // released, so slow handle teardown never holds _readPoolSync.
        lock (_readPoolSync)
        {
            while (_idleReadConns.Count > keep)
            {
                toClose ??= new List<SqliteConnection>();
                toClose.Add(_idleReadConns.Pop().Connection);
            }
        }

        // Null means nothing exceeded the limit, so no list was ever allocated.
        if (toClose is null)
        {
            return 0;
        }

        foreach (var c in toClose)
        {
            // Close and dispose errors are traced and ignored, so one bad handle does not stop the
            // others from closing.
            try { c.Close(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "shrink_read_pool_for_idle_close", ex); }
            try { c.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "shrink_read_pool_for_idle_dispose", ex); }
        }

        return toClose.Count;
    }

    /// <summary>
    /// Called by EnsureConnectionUnsafe once the writer has opened, set up and migrated the
    /// database. It lifts any drain, stores the key for the read pool and marks the pool ready,
    /// except on a disposed engine.
    /// </summary>
    private void MarkReadPoolReadyUnsafe(string keyHex)
    {
        lock (_readPoolSync)
        {
            if (_disposed)
            {
                return;
            }

            _readPoolDraining = false;
            _activeDbKeyHex = keyHex;
            _writerReadyForReadPool = true;
        }
    }

    /// <summary>
    /// Waits until no read-pool query is mid-flight before closing idle read connections.
    /// Any waiter during drain uses completion instead of busy-waiting. Caller must hold <see cref="_ioLock"/>.
    /// </summary>
    private void DrainAndCloseReadPoolUnsafe()
    {
        // Requires the caller to hold _ioLock.
        List<SqliteConnection>? idle = null;
        Task? drainTask = null;
        lock (_readPoolSync)
        {
            // Flags are changed and idle connections collected in one locked step.
            _readPoolDraining = true;
            _writerReadyForReadPool = false;
            _activeDbKeyHex = null;
            if (_idleReadConns.Count > 0)
            {
                idle = new List<SqliteConnection>(_idleReadConns.Count);
                while (_idleReadConns.Count > 0)
                {
                    idle.Add(_idleReadConns.Pop().Connection);
                }
            }

            if (_activeReadLeases > 0)
            {
                // Created only while reads are in flight, and reused if a drain is already
                // waiting. RunContinuationsAsynchronously keeps a reader's TrySetResult, which
                // runs while holding _readPoolSync, from running the waiter's continuation inline.
                _readDrainTcs ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                drainTask = _readDrainTcs.Task;
            }
        }

        if (idle is not null)
        {
            foreach (var c in idle)
            {
                try { c.Close(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "drain_and_close_read_pool_unsafe", ex); }
                try { c.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "drain_and_close_read_pool_unsafe_dispose", ex); }
            }
        }

        if (drainTask is not null)
        {
            try
            {
                // Blocks synchronously for up to five seconds. The wait ends when a reader's
                // finally signals the drain or when the timeout elapses, and a timeout is not
                // treated as an error.
                drainTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "drain_and_close_read_pool_unsafe_dispose_2", ex); }
        }
    }

    /// <summary>
    /// Opens one read-only, unpooled handle, so each lease owns its own SQLite connection.
    /// </summary>
    private static SqliteConnection OpenReadOnlyConnection(string dbPath, string keyHex)
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        var conn = new SqliteConnection(csb.ConnectionString);
        try
        {
            conn.Open();
            using (var key = conn.CreateCommand())
            {
                key.CommandText = "PRAGMA key = \"x'" + keyHex + "'\";";
                key.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                // journal_mode on read-only is set by the writer.
                cmd.CommandText = """
                PRAGMA query_only = ON;
                PRAGMA temp_store = MEMORY;
                PRAGMA cache_size = -8000;
                PRAGMA busy_timeout = 5000;
                """;
                cmd.ExecuteNonQuery();
            }

            return conn;
        }
        catch
        {
            // A connection that fails to open or apply its PRAGMAs must still
            // release its SQLite handle.
            try { conn.Close(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "open_read_only_connection_close", ex); }
            try { conn.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "open_read_only_connection_dispose", ex); }

            // The original error is rethrown after cleanup.
            throw;
        }
    }

    /// <summary>
    /// Bounded parallelism for high-level reads; each task opens its own read-only DB handle (WAL, no global I/O lock).
    /// Writes and DDL stay on <see cref="_ioLock"/> + <see cref="EnsureConnectionUnsafe"/> only.
    /// </summary>
    private Task<T> ExecuteReadPooledAsync<T>(
        Func<SqliteConnection, CancellationToken, Task<T>> query,
        CancellationToken ct = default)
    {

        // An already-cancelled token gets a cancelled task back, without any work scheduled or any
        // pool access.
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled<T>(ct);
        }

        // The epoch is captured on the caller's thread before queuing, and later passed with the
        // connection to ReturnReadConnectionToPool.
        var entryEpoch = Volatile.Read(ref _accountEpoch);
        return Task.Run(async () =>
        {
            SqliteConnection? conn = null;
            var pooled = false;
            try
            {
                // pooled tells the finally below whether the connection goes back to the pool or
                // is closed here.
                conn = TryAcquireIdleOrCreateReadConnection(out pooled);
                // The lease is counted only once a connection is held, and the new count feeds the
                // peak tracker.
                var peak = Interlocked.Increment(ref _activeReadLeases);
                UpdatePeakConcurrentReaders(peak);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    return await query(conn, ct).ConfigureAwait(false);
                }
                finally
                {
                    // Decremented before any drain signal, so a drain woken by the signal sees the
                    // lower count. The signal is sent under _readPoolSync, the lock
                    // DrainAndCloseReadPoolUnsafe uses to create the completion source.
                    Interlocked.Decrement(ref _activeReadLeases);
                    lock (_readPoolSync)
                    {
                        if (_readPoolDraining && Volatile.Read(ref _activeReadLeases) == 0)
                        {
                            _readDrainTcs?.TrySetResult();
                            _readDrainTcs = null;
                        }
                    }
                }
            }
            finally
            {
                if (conn is not null)
                {
                    // Connections that did not come from the pool are closed and disposed here
                    // after their single query.
                    if (!pooled)
                    {
                        try { conn.Close(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "execute_read_pooled_close", ex); }
                        try { conn.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "execute_read_pooled_dispose", ex); }
                    }
                    else
                    {
                        ReturnReadConnectionToPool(conn, entryEpoch);
                    }
                }
            }
        }, ct);
    }

    /// <summary>
    /// Lock-free maximum. Example: with peak 2, current 3 tries to swap in 3; if another reader
    /// stored 4 first, the exchange fails, the loop rereads 4 and returns because 3 ≤ 4.
    /// </summary>
    private void UpdatePeakConcurrentReaders(int current)
    {
        while (true)
        {
            var peak = Volatile.Read(ref _peakConcurrentReadersForTests);
            if (current <= peak)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _peakConcurrentReadersForTests, current, peak) == peak)
            {
                return;
            }
        }
    }

    public async Task RunMaintenanceOptimizeAsync(CancellationToken ct = default)
    {
        // Checked before waiting, so a disposed engine does not queue for the lock; checked again
        // after the lock is acquired.
        if (_disposed)
        {
            return;
        }

        var entryEpoch = Volatile.Read(ref _accountEpoch);
        // Unlike the write methods, the caller's token applies to the lock wait. It is awaited
        // before the try, so a cancelled wait never reaches the Release in finally.
        await AcquireIoLockOffUiAsync(ct).ConfigureAwait(false);
        try
        {
            if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
            {
                return;
            }

            var conn = EnsureConnectionUnsafe();
            await using var cmd = conn.CreateCommand();
            // Runs optimize, then a passive checkpoint, which copies WAL content into the main
            // file without waiting on readers or writers.
            cmd.CommandText = "PRAGMA optimize;\r\nPRAGMA wal_checkpoint(PASSIVE);";
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation escapes; every other failure is ignored.
            throw;
        }
        catch (Exception)
        {
        }
        finally
        {
            _ioLock.Release();
        }
    }

    private SqliteConnection EnsureConnectionUnsafe()
    {
        // Disposal is checked first, so no connection is ever opened for a disposed engine.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_conn is not null && _conn.State == System.Data.ConnectionState.Open)
        {
            // An already-open writer still gets the one-time legacy migration if it has not yet
            // run on that connection.
            if (!_legacyMigrationAttempted)
            {
                _legacyMigrationAttempted = true;
                MigrateAnyLegacyFilesUnsafe(_conn);
            }

            return _conn;
        }

        // Any closed or broken previous writer is released before a new one is opened.
        CloseConnectionUnsafe();
        Directory.CreateDirectory(_accountRootDir!);

        SqliteConnection conn;
        string dbKeyHex;
        try
        {
            // The normal open path, which is allowed to create the key.
            conn = OpenAndInitializeDatabaseUnsafe(allowKeyCreation: true, keyHex: out dbKeyHex);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 11 || ex.SqliteErrorCode == 26)
        {
            // For the two SQLite error codes filtered above, the database files are deleted and
            // the database is recreated with a forced new key, so everything stored in them is
            // lost. Other errors close the connection and are rethrown.
            CloseConnectionUnsafe();
            DeleteDatabaseFilesUnsafe();
            conn = OpenAndInitializeDatabaseUnsafe(allowKeyCreation: false, keyHex: out dbKeyHex, forceNewKey: true);
        }
        catch
        {
            CloseConnectionUnsafe();
            throw;
        }

        // The flag is set before migrating, so the reuse branch above never runs the migration
        // again on this connection.
        _conn = conn;
        _legacyMigrationAttempted = true;
        MigrateAnyLegacyFilesUnsafe(_conn);
        // The read pool is enabled only after schema setup and migration, and it receives the key
        // this open used.
        MarkReadPoolReadyUnsafe(dbKeyHex);
        return _conn;
    }

    private SqliteConnection OpenAndInitializeDatabaseUnsafe(bool allowKeyCreation, out string keyHex, bool forceNewKey = false)
    {
        // The key is loaded before opening, because every statement after Open needs it.
        keyHex = LoadOrCreateDbKeyHexUnsafe(allowKeyCreation, forceNewKey);

        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = StoreDatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        var conn = new SqliteConnection(csb.ConnectionString);
        try
        {
            conn.Open();
            using (var key = conn.CreateCommand())
            {
                // Applied immediately after Open, before anything reads the file.
                key.CommandText = $"PRAGMA key = \"x'{keyHex}'\";";
                key.ExecuteNonQuery();
            }

            using (var checkCmd = conn.CreateCommand())
            {
                checkCmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                checkCmd.ExecuteScalar();
            }

            using (var cmd = conn.CreateCommand())
            {
                // WAL lets the read-only pool read while this writer writes. synchronous NORMAL
                // syncs less often than FULL. The cache is about 16000 KiB, twice the readers'
                // size, and busy_timeout is 5000 ms.
                cmd.CommandText = """
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                PRAGMA temp_store = MEMORY;
                PRAGMA cache_size = -16000;
                PRAGMA busy_timeout = 5000;
                """;
                cmd.ExecuteNonQuery();
            }

            EnsureSchemaUnsafe(conn);
            return conn;
        }
        catch
        {
            // A connection that fails to open or apply its PRAGMAs must still
            // release its SQLite handle.
            try { conn.Close(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "open_and_initialize_database_unsafe_close", ex); }
            try { conn.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "open_and_initialize_database_unsafe_dispose", ex); }

            throw;
        }
    }
}
