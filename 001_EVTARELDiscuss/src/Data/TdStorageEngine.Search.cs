/*
 * Runs local searches and summaries over a SQLite message store, and keeps a small per-scope list
 * of recent search presets. SearchMessagesAsync splits a free-text query into full-text MATCH
 * clauses and LIKE clauses, adds thread, sender, paging and type filters, then deserializes each
 * row's JSON payload into a hit. The recent-search methods all take the shared _ioLock before
 * touching the connection and release it in finally, and saving runs dedupe, insert and prune
 * inside one transaction. GetThreadCalendarMonthLocalAsync reads the thread's time bounds, probes
 * which months of the year hold messages, and folds the rows of a six-week grid into per-day
 * summaries. Every public method swallows errors except cancellation requested through the
 * caller's token, and returns whatever it had gathered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class TdStorageEngine
{
    /// <summary>
    /// Returns non-deleted, non-call messages, newest first by created_at then message_id. To page,
    /// pass the last hit's created_at and message_id as beforeMs and beforeMessageId. Any failure
    /// other than caller cancellation yields the hits collected before it.
    /// </summary>
    public async Task<List<LocalFtsMessageHit>> SearchMessagesAsync(
        string query,
        ThreadMessageFilterKind filterKind,
        string? threadId = null,
        long? beforeMs = null,
        int limit = 150,
        CancellationToken ct = default,
        string? senderFilter = null,
        long? beforeMessageId = null)
    {
        var hits = new List<LocalFtsMessageHit>();
        // A null or blank query gives no tokens, so no joins or text conditions are added and only
        // the filters apply.
        var cleanQuery = (query ?? string.Empty).Trim();
        // Leading '@' characters are dropped, so "@name" and "name" filter the same way.
        var cleanSender = (senderFilter ?? string.Empty).Trim().TrimStart('@');
        // The row limit is forced into 1..MaxCachedLinkPreviews, so a zero or negative limit still
        // returns up to one row.
        var effectiveLimit = Math.Clamp(limit, 1, MaxCachedLinkPreviews);

        try
        {
            // hits is filled inside the callback and returned after it, so rows added before a
            // swallowed error still reach the caller.
            await ExecuteReadPooledAsync(async (conn, token) =>
            {
                // An empty separator array splits on any whitespace, and RemoveEmptyEntries drops
                // the gaps left by runs of spaces.
                var searchTokens = cleanQuery.Length > 0
                    ? cleanQuery.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)
                    : Array.Empty<string>();
                var ftsTokens = new List<string>();
                var ftsWordTokens = new List<string>();
                var likeTokens = new List<string>();
                // Tokens of at least this many runes go to messages_fts. With a trigram index,
                // shorter all-ASCII letter/digit tokens go to the word index as prefixes, and
                // everything else falls back to LIKE. Without trigram the minimum is 1, so every
                // token lands in ftsTokens.
                var indexedMinLen = _ftsUsesTrigram ? 3 : 1;
                foreach (var searchToken in searchTokens)
                {
                    // Counting runes makes a surrogate pair count as one character. Example with
                    // trigram: "report" (6 runes) goes to messages_fts, "ab" goes to
                    // messages_fts_words, and a two-rune non-ASCII token goes to LIKE.
                    if (searchToken.EnumerateRunes().Count() >= indexedMinLen)
                        ftsTokens.Add(searchToken);
                    else if (IsAsciiAlphaNumericShortToken(searchToken))
                        ftsWordTokens.Add(searchToken);
                    else
                        likeTokens.Add(searchToken);
                }

                // Base conditions kept by every search; all entries are later joined with AND.
                var where = new List<string>
                {
                    "m.is_deleted = 0",
                    "m.is_call = 0"
                };
                var joins = new List<string>();
                using var cmd = conn.CreateCommand();

                // The rowid join ties each full-text row to its message. Tokens are joined with
                // AND, so every one must match, and each is quoted as a literal phrase.
                if (ftsTokens.Count > 0)
                {
                    joins.Add("INNER JOIN messages_fts f ON f.rowid = m.rowid");
                    var ftsQuery = string.Join(" AND ", ftsTokens.Select(QuoteFtsToken));
                    where.Add("messages_fts MATCH $ftsQuery");
                    cmd.Parameters.AddWithValue("$ftsQuery", ftsQuery);
                }

                // Short ASCII tokens match as word prefixes, so "ab" becomes "ab"* and finds any
                // word starting with ab.
                if (ftsWordTokens.Count > 0)
                {
                    joins.Add("INNER JOIN messages_fts_words fw ON fw.rowid = m.rowid");
                    var wordFtsQuery = string.Join(" AND ", ftsWordTokens.Select(QuoteFtsPrefixToken));
                    where.Add("messages_fts_words MATCH $wordFtsQuery");
                    cmd.Parameters.AddWithValue("$wordFtsQuery", wordFtsQuery);
                }

                // The joins must come before WHERE, so they are collected now and placed into the
                // command text later.
                var joinPrefix = string.Join(" ", joins);

                // Each LIKE token gets its own parameter ($like0, $like1, …) and its own AND
                // clause. Every token must match, but each may match a different column or a
                // translation, and translations are checked only for positive message ids.
                for (int i = 0; i < likeTokens.Count; i++)
                {
                    var pName = $"$like{i}";
                    var escaped = EscapeSqlLikePattern(likeTokens[i]);
                    // Wrapping the pattern in % makes it a substring match. ESCAPE '\' makes a
                    // backslash in the pattern turn the next % or _ into a literal character.
                    cmd.Parameters.AddWithValue(pName, "%" + escaped + "%");
                    where.Add($"""
                        (m.plain_content LIKE {pName} ESCAPE '\'
                         OR m.sender LIKE {pName} ESCAPE '\'
                         OR m.file_name LIKE {pName} ESCAPE '\'
                         OR m.reply_text LIKE {pName} ESCAPE '\'
                         OR EXISTS (
                             SELECT 1 FROM translations t
                             WHERE t.message_id = m.message_id AND m.message_id > 0
                               AND t.translated_text LIKE {pName} ESCAPE '\'
                         ))
                        """);
                }

                // A null or whitespace threadId searches all threads; otherwise the id is trimmed
                // and compared case-insensitively.
                if (!string.IsNullOrWhiteSpace(threadId))
                {
                    where.Add("m.thread_id = $tid COLLATE NOCASE");
                    cmd.Parameters.AddWithValue("$tid", threadId.Trim());
                }

                if (!string.IsNullOrWhiteSpace(cleanSender))
                {
                    // Case-insensitive substring match on msg.sender.
                    var escaped = EscapeSqlLikePattern(cleanSender.ToLowerInvariant());
                    where.Add("LOWER(m.sender) LIKE $senderLike ESCAPE '\\'");
                    cmd.Parameters.AddWithValue("$senderLike", $"%{escaped}%");
                }

                // Paging applies only when beforeMs is positive, so a beforeMessageId given
                // without it is ignored.
                if (beforeMs is > 0)
                {
                    if (beforeMessageId is > 0)
                    {
                        // Stable composite (created_at, message_id) boundary so rows at the exact
                        // same ms timestamp are not skipped or duplicated across pages.
                        where.Add("(m.created_at < $beforeMs OR (m.created_at = $beforeMs AND m.message_id < $beforeId))");
                        // Example: beforeMs 5000 and beforeId 42 keep rows at 4999, and rows at
                        // exactly 5000 only when their id is below 42, matching the ORDER BY
                        // below.
                        cmd.Parameters.AddWithValue("$beforeMs", beforeMs.Value);
                        cmd.Parameters.AddWithValue("$beforeId", beforeMessageId.Value);
                    }
                    else
                    {
                        // created_at <= cutoff (inclusive).
                        where.Add("(m.created_at <= 0 OR m.created_at <= $beforeMs)");
                        // Rows with a zero or negative created_at always pass this cutoff.
                        cmd.Parameters.AddWithValue("$beforeMs", beforeMs.Value);
                    }
                }

                // Each listed kind adds one condition, and kinds not listed add none. For Text, a
                // row whose message_type is NULL is also dropped, because NOT IN against NULL is
                // never true.
                switch (filterKind)
                {
                    case ThreadMessageFilterKind.Media:
                        where.Add("m.message_type IN ('IMAGE','VIDEO')");
                        break;
                    case ThreadMessageFilterKind.Files:
                        where.Add("m.message_type IN ('FILE','DOCUMENT')");
                        break;
                    case ThreadMessageFilterKind.Drawings:
                        where.Add("m.has_linked_drawing = 1");
                        break;
                    case ThreadMessageFilterKind.Voice:
                        where.Add("m.message_type IN ('AUDIO','VOICE')");
                        break;
                    case ThreadMessageFilterKind.Links:
                        where.Add("m.has_url = 1");
                        break;
                    case ThreadMessageFilterKind.Text:
                        where.Add("m.message_type NOT IN ('IMAGE','VIDEO','AUDIO','VOICE','FILE','DOCUMENT')");
                        break;
                }

                // trans_text joins every translation of the message with newlines, not just the
                // one that matched. The ORDER BY uses the same two keys as the paging boundary.
                cmd.CommandText = $"""
SELECT m.thread_id,
       m.json_payload,
       COALESCE((
           SELECT GROUP_CONCAT(t.translated_text, char(10))
           FROM translations t
           WHERE t.message_id = m.message_id AND m.message_id > 0
       ), '') AS trans_text
FROM messages m
{joinPrefix}
WHERE {string.Join(" AND ", where)}
ORDER BY m.created_at DESC, m.message_id DESC
LIMIT $lim
""";
                // $lim is bound after the other parameters; SQLite binds parameters by name, so
                // their order does not matter.
                cmd.Parameters.AddWithValue("$lim", effectiveLimit);

                // Rows whose payload throws while deserializing are skipped and counted. A payload
                // that deserializes to null is skipped without being counted.
                var corruptRows = 0;
                Exception? firstCorruptEx = null;
                await using var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await reader.ReadAsync(token).ConfigureAwait(false))
                {
                    // Checked on every row, so cancellation stops a long read between rows.
                    token.ThrowIfCancellationRequested();
                    var tid = reader.GetString(0);
                    var json = reader.GetString(1);
                    var matchedTranslation = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                    DiscussMessageItem? msg = null;
                    try
                    {
                        msg = JsonSerializer.Deserialize<DiscussMessageItem>(json, JsonOpts);
                    }
                    catch (Exception ex)
                    {
                        // Counted; the first exception is logged once below.
                        corruptRows++;
                        firstCorruptEx ??= ex;
                    }

                    if (msg is null)
                        continue;

                    // When the payload lacks a thread id, the row's thread_id column fills it in.
                    if (string.IsNullOrWhiteSpace(msg.ThreadId))
                        msg.ThreadId = tid;

                    hits.Add(new LocalFtsMessageHit
                    {
                        ThreadId = tid,
                        Message = msg,
                        MatchedTranslatedText = matchedTranslation
                    });
                }

                // Logs at most once per search, with the corrupt-row count and the first
                // exception.
                LogCorruptRowSummaryIfAny("search_message", corruptRows, firstCorruptEx);
                return hits;
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Best-effort.
        }

        return hits;
    }

    // Link hub "Recent" chips: per-scope FIFO (max 20) of search presets. Stored newest-first by
    // updated_at so re-running the same preset just bumps its timestamp (dedupes).
    public async Task<List<RecentSearchEntry>> LoadRecentSearchesAsync(string scope, int limit = 10, CancellationToken ct = default)
    {
        var results = new List<RecentSearchEntry>();
        // A blank scope means "global". Scopes are compared with LOWER, so matching ignores case,
        // and Save and Clear normalize the scope the same way so all three address the same rows.
        var cleanScope = string.IsNullOrWhiteSpace(scope) ? "global" : scope.Trim();
        // The limit is capped at 20, the number of rows Save keeps per scope.
        var boundedLimit = Math.Clamp(limit, 1, 20);
        // The lock is taken before the try, so finally releases only a lock that was actually
        // acquired, and a cancelled wait throws straight to the caller. The connection is fetched
        // only while the lock is held.
        await AcquireIoLockOffUiAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureConnectionUnsafe();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
SELECT id, scope, query_text, sender_filter, project_filter, category, updated_at
FROM recent_searches
WHERE LOWER(scope) = LOWER($scope)
ORDER BY updated_at DESC, id DESC
LIMIT $lim
""";
            cmd.Parameters.AddWithValue("$scope", cleanScope);
            cmd.Parameters.AddWithValue("$lim", boundedLimit);
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Save stores trimmed, non-null strings in every text column, so GetString fits
                // the rows it wrote.
                results.Add(new RecentSearchEntry
                {
                    Id = reader.GetInt64(0),
                    Scope = reader.GetString(1),
                    QueryText = reader.GetString(2),
                    SenderFilter = reader.GetString(3),
                    ProjectFilter = reader.GetString(4),
                    Category = reader.GetString(5),
                    UpdatedAt = reader.GetInt64(6)
                });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Best-effort: recents are non-critical; return whatever we have.
        }
        finally
        {
            _ioLock.Release();
        }

        return results;
    }

    /// <summary>
    /// Records a preset as the newest in its scope. Saving the same preset again replaces its old
    /// row, which moves it back to the front.
    /// </summary>
    public async Task SaveRecentSearchAsync(
        string scope,
        string queryText,
        string? senderFilter = null,
        string? projectFilter = null,
        string category = "all",
        CancellationToken ct = default)
    {
        var cleanScope = string.IsNullOrWhiteSpace(scope) ? "global" : scope.Trim();
        var cleanQuery = (queryText ?? string.Empty).Trim();
        var cleanSender = (senderFilter ?? string.Empty).Trim();
        var cleanProject = (projectFilter ?? string.Empty).Trim();
        // Only the category is lowercased, and a blank category becomes "all". The other fields
        // keep their case but are compared case-insensitively below.
        var cleanCat = string.IsNullOrWhiteSpace(category) ? "all" : category.Trim().ToLowerInvariant();

        // Skip empty presets — nothing worth persisting.
        if (cleanQuery.Length == 0 && cleanSender.Length == 0 && cleanProject.Length == 0)
            return;

        // The timestamp is taken before waiting for the lock. Ordering by updated_at and then id
        // keeps equal timestamps in insertion order.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await AcquireIoLockOffUiAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureConnectionUnsafe();
            // The three commands share this transaction. If any one throws, the transaction is
            // disposed without Commit, so none of the changes are kept.
            await using var tx = conn.BeginTransaction();

            // De-dupe: remove any existing identical preset in this scope.
            await using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                // All five fields are compared case-insensitively, so "Report" and "report" count
                // as the same preset. The row inserted next gets a new id and a fresh updated_at.
                del.CommandText = """
DELETE FROM recent_searches
WHERE LOWER(scope) = LOWER($scope)
  AND LOWER(query_text) = LOWER($q)
  AND LOWER(sender_filter) = LOWER($s)
  AND LOWER(project_filter) = LOWER($p)
  AND LOWER(category) = LOWER($c)
""";
                del.Parameters.AddWithValue("$scope", cleanScope);
                del.Parameters.AddWithValue("$q", cleanQuery);
                del.Parameters.AddWithValue("$s", cleanSender);
                del.Parameters.AddWithValue("$p", cleanProject);
                del.Parameters.AddWithValue("$c", cleanCat);
                del.ExecuteNonQuery();
            }

            await using (var ins = conn.CreateCommand())
            {
                ins.Transaction = tx;
                ins.CommandText = """
INSERT INTO recent_searches(scope, query_text, sender_filter, project_filter, category, updated_at)
VALUES ($scope, $q, $s, $p, $c, $ts)
""";
                ins.Parameters.AddWithValue("$scope", cleanScope);
                ins.Parameters.AddWithValue("$q", cleanQuery);
                ins.Parameters.AddWithValue("$s", cleanSender);
                ins.Parameters.AddWithValue("$p", cleanProject);
                ins.Parameters.AddWithValue("$c", cleanCat);
                ins.Parameters.AddWithValue("$ts", nowMs);
                ins.ExecuteNonQuery();
            }

            // FIFO trim: keep only the 20 most-recent per scope.
            await using (var prune = conn.CreateCommand())
            {
                prune.Transaction = tx;
                // Example: a scope holding 20 rows gets a 21st. The subquery keeps the 20 newest
                // by updated_at, with ties broken by the higher id, so the single oldest row is
                // deleted.
                prune.CommandText = """
DELETE FROM recent_searches
WHERE LOWER(scope) = LOWER($scope)
  AND id NOT IN (
      SELECT id FROM recent_searches
      WHERE LOWER(scope) = LOWER($scope)
      ORDER BY updated_at DESC, id DESC
      LIMIT 20
  )
""";
                prune.Parameters.AddWithValue("$scope", cleanScope);
                prune.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Best-effort.
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Removes one preset by id, whatever its scope. Non-positive ids return before the lock is
    /// taken.
    /// </summary>
    public async Task DeleteRecentSearchAsync(long id, CancellationToken ct = default)
    {
        if (id <= 0)
            return;
        await AcquireIoLockOffUiAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureConnectionUnsafe();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM recent_searches WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Best-effort.
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Removes every preset in the scope, using the same blank-to-"global" and case-insensitive
    /// scope rules as load and save.
    /// </summary>
    public async Task ClearRecentSearchesAsync(string scope, CancellationToken ct = default)
    {
        var cleanScope = string.IsNullOrWhiteSpace(scope) ? "global" : scope.Trim();
        await AcquireIoLockOffUiAsync(ct).ConfigureAwait(false);
        try
        {
            var conn = EnsureConnectionUnsafe();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM recent_searches WHERE LOWER(scope) = LOWER($scope)";
            cmd.Parameters.AddWithValue("$scope", cleanScope);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Best-effort.
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Builds one month's calendar view for a thread. Local time is UTC plus tzOffsetMinutes, and
    /// only messages created strictly after clearedCutoffMs are counted. The month's grid and the
    /// year's active months are computed in local time.
    /// </summary>
    public async Task<DiscussCalendarMonthResult> GetThreadCalendarMonthLocalAsync(
        string threadId,
        int year,
        int month,
        int tzOffsetMinutes,
        long clearedCutoffMs,
        CancellationToken ct = default)
    {
        // Invalid input gets back a result that echoes the inputs, without running any query.
        if (string.IsNullOrWhiteSpace(threadId) || year < 1970 || year > 2100 || month < 1 || month > 12)
        {
            return new DiscussCalendarMonthResult
            {
                ThreadId = threadId ?? string.Empty,
                Year = year,
                Month = month,
                TimezoneOffsetMinutes = tzOffsetMinutes,
                HasServerCoverage = false
            };
        }

        var cleanTid = threadId.Trim();
        // Example: an offset of +120 minutes gives 7,200,000 ms.
        var tzDeltaMs = (long)tzOffsetMinutes * 60_000L;

        // Local grid window in UTC ms (prev-month trailing days through next-month leading days),
        // minus the tz shift for the SQL boundary.
        var gridFirst = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        // DayOfWeek numbers Sunday as 0, so the grid starts on the Sunday on or before day 1. A
        // month whose 1st falls on a Wednesday (3) starts its grid three days earlier.
        var leadDows = (int)gridFirst.DayOfWeek;
        var gridStart = gridFirst.AddDays(-leadDows);
        var gridEnd = gridStart.AddDays(42); // 6-week grid exclusive end
        // Subtracting the offset turns local midnight into UTC ms. With +120, local midnight is
        // 22:00 UTC on the previous day.
        var gridStartUtcMs = new DateTimeOffset(gridStart, TimeSpan.Zero).ToUnixTimeMilliseconds() - tzDeltaMs;
        var gridEndUtcMs = new DateTimeOffset(gridEnd, TimeSpan.Zero).ToUnixTimeMilliseconds() - tzDeltaMs;

        var days = new Dictionary<string, DiscussCalendarDaySummary>(StringComparer.Ordinal);
        var activeMonths = new HashSet<string>(StringComparer.Ordinal);
        // Both stay 0 when the thread has no qualifying messages, and a zero minimum also skips
        // the month probes.
        long minCreatedAt = 0, maxCreatedAt = 0;

        try
        {
            // The bool result is unused; the results come out through the captured locals.
            await ExecuteReadPooledAsync<bool>(async (conn, token) =>
            {
                // Thread span bounds (cutoff + call filters — same semantics as list loads).
                await using var boundsCmd = conn.CreateCommand();
                boundsCmd.CommandText = """
SELECT COALESCE(MIN(created_at), 0), COALESCE(MAX(created_at), 0)
FROM messages
WHERE thread_id = $tid COLLATE NOCASE
  AND is_deleted = 0
  AND is_call = 0
  AND created_at > $cutoff
""";
                boundsCmd.Parameters.AddWithValue("$tid", cleanTid);
                // A negative cutoff is raised to 0, so created_at must always be positive to
                // count.
                boundsCmd.Parameters.AddWithValue("$cutoff", Math.Max(0L, clearedCutoffMs));
                await using (var boundsReader = await boundsCmd.ExecuteReaderAsync(token).ConfigureAwait(false))
                {
                    if (await boundsReader.ReadAsync(token).ConfigureAwait(false))
                    {
                        minCreatedAt = boundsReader.IsDBNull(0) ? 0 : boundsReader.GetInt64(0);
                        maxCreatedAt = boundsReader.IsDBNull(1) ? 0 : boundsReader.GetInt64(1);
                    }
                }

                // Per month of the year, probe whether any message exists within
                // [month start, next month start) in local time. Months outside the thread span are skipped.
                if (minCreatedAt > 0 && maxCreatedAt >= minCreatedAt)
                {
                    for (var mNum = 1; mNum <= 12; mNum++)
                    {
                        var mStart = new DateTime(year, mNum, 1, 0, 0, 0, DateTimeKind.Utc);
                        var mEnd = mNum == 12
                            ? new DateTime(year + 1, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                            : new DateTime(year, mNum + 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        var ms = new DateTimeOffset(mStart, TimeSpan.Zero).ToUnixTimeMilliseconds() - tzDeltaMs;
                        var me = new DateTimeOffset(mEnd, TimeSpan.Zero).ToUnixTimeMilliseconds() - tzDeltaMs;
                        // A month is skipped when its window ends at or before the first message
                        // or starts after the last. Each remaining month costs one LIMIT 1 query.
                        if (me <= minCreatedAt || ms > maxCreatedAt)
                            continue;
                        await using var probe = conn.CreateCommand();
                        probe.CommandText = """
SELECT 1
FROM messages
WHERE thread_id = $tid COLLATE NOCASE
  AND is_deleted = 0
  AND is_call = 0
  AND created_at > $cutoff
  AND created_at >= $ms AND created_at < $me
LIMIT 1
""";
                        probe.Parameters.AddWithValue("$tid", cleanTid);
                        probe.Parameters.AddWithValue("$cutoff", Math.Max(0L, clearedCutoffMs));
                        probe.Parameters.AddWithValue("$ms", ms);
                        probe.Parameters.AddWithValue("$me", me);
                        var hit = await probe.ExecuteScalarAsync(token).ConfigureAwait(false);
                        // The key is the four-digit year, a dash, then the two-digit month.
                        if (hit is not null and not DBNull)
                            activeMonths.Add($"{year:0000}-{mNum:00}");
                    }
                }

                // Per-day message rows in visible grid window only (bounded payload).
                var builders = new Dictionary<string, (DateTime Date, int Count, int Media, long FirstId, long FirstMs, long LastId, long LastMs, string UrlPreview, string TypePreview, string LocalPreview)>(StringComparer.Ordinal);

                // Rows come in ascending order, so a day's first row is its earliest message; the
                // first-id and preview rules below depend on this.
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = """
SELECT message_id, created_at, message_type, json_payload
FROM messages
WHERE thread_id = $tid COLLATE NOCASE
  AND is_deleted = 0
  AND is_call = 0
  AND created_at > $cutoff
  AND created_at >= $gs AND created_at < $ge
ORDER BY created_at ASC, message_id ASC
""";
                cmd.Parameters.AddWithValue("$tid", cleanTid);
                cmd.Parameters.AddWithValue("$cutoff", Math.Max(0L, clearedCutoffMs));
                cmd.Parameters.AddWithValue("$gs", gridStartUtcMs);
                cmd.Parameters.AddWithValue("$ge", gridEndUtcMs);

                await using var br = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await br.ReadAsync(token).ConfigureAwait(false))
                {
                    token.ThrowIfCancellationRequested();
                    var msgId = br.IsDBNull(0) ? 0L : br.GetInt64(0);
                    var created = br.IsDBNull(1) ? 0L : br.GetInt64(1);
                    // Rows with no positive timestamp are left out of the day summaries.
                    if (created <= 0L) continue;

                    // A NULL type is treated as TEXT.
                    var typeStr = br.IsDBNull(2) ? "TEXT" : br.GetString(2) ?? "TEXT";
                    string localDateKey;
                    DateTime localDate;
                    try
                    {
                        // Adding the offset moves the UTC time onto its local calendar day. The
                        // catch skips timestamps outside DateTimeOffset's range.
                        localDate = DateTimeOffset.FromUnixTimeMilliseconds(created + tzDeltaMs).UtcDateTime.Date;
                        localDateKey = localDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        continue;
                    }

                    // Only IMAGE, PHOTO and VIDEO rows have their payload deserialized; other
                    // types are counted without a preview.
                    var isVisual =
                        string.Equals(typeStr, "IMAGE", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(typeStr, "PHOTO", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(typeStr, "VIDEO", StringComparison.OrdinalIgnoreCase);

                    var urlPreview = string.Empty;
                    var localPreview = string.Empty;
                    var typePreview = string.Empty;
                    if (isVisual && !br.IsDBNull(3))
                    {
                        try
                        {
                            // Previews are set only when the payload deserializes, is not deleted
                            // and IsVisualMedia holds. Videos use PosterUrl, images use
                            // ImageThumbUrl or else MediaUrl, and only images get a local cached
                            // path.
                            var msg = System.Text.Json.JsonSerializer.Deserialize<EVTAREL.Discuss.Models.DiscussMessageItem>(br.GetString(3), JsonOpts);
                            if (msg is not null && !msg.IsDeleted && msg.IsVisualMedia)
                            {
                                typePreview = msg.IsVideoMedia ? "VIDEO" : "IMAGE";
                                urlPreview = msg.IsVideoMedia
                                    ? (msg.PosterUrl ?? string.Empty).Trim()
                                    : (!string.IsNullOrWhiteSpace(msg.ImageThumbUrl)
                                        ? msg.ImageThumbUrl.Trim()
                                        : (msg.MediaUrl ?? string.Empty).Trim());
                                localPreview = msg.IsImageMedia
                                    && !string.IsNullOrWhiteSpace(msg.CachedAttachmentPath)
                                        ? msg.CachedAttachmentPath.Trim()
                                        : string.Empty;
                            }
                        }
                        catch (Exception ex)
                        {
                            DiscussDiagnosticLogger.TraceSwallowed("storage", "get_thread_calendar_month_local_async", ex);
                        }
                    }

                    // Media is counted only when a preview type was set, so a visual-typed row
                    // whose payload fails still counts as a message but not as media.
                    var mediaIncrement = !string.IsNullOrEmpty(typePreview) ? 1 : 0;

                    // A day's first row seeds its entry, acting as both the first and the last
                    // message.
                    if (!builders.TryGetValue(localDateKey, out var cur))
                    {
                        builders[localDateKey] = (localDate, 1, mediaIncrement, msgId, created, msgId, created, urlPreview, typePreview, localPreview);
                        continue;
                    }

                    // Each preview field keeps its first non-blank value on its own, so the URL
                    // and the local path can come from different messages of the same day.
                    var prefUrl = !string.IsNullOrWhiteSpace(cur.UrlPreview) ? cur.UrlPreview : urlPreview;
                    var prefLocal = !string.IsNullOrWhiteSpace(cur.LocalPreview) ? cur.LocalPreview : localPreview;
                    var prefType = !string.IsNullOrEmpty(cur.TypePreview) ? cur.TypePreview : typePreview;
                    // Example: rows (id 0, t 100) then (id 7, t 200) give FirstId 7, FirstMs 100,
                    // LastId 7 and LastMs 200. FirstId takes the first positive id seen, and
                    // LastId moves to each later positive id.
                    builders[localDateKey] = (
                        cur.Date,
                        cur.Count + 1,
                        cur.Media + mediaIncrement,
                        cur.FirstId > 0 ? cur.FirstId : msgId,
                        cur.FirstMs > 0 ? Math.Min(cur.FirstMs, created) : created,
                        msgId > 0 ? msgId : cur.LastId,
                        Math.Max(cur.LastMs, created),
                        prefUrl,
                        prefType,
                        prefLocal);
                }

                // Days are filled only here, after every row has been read. An error mid-read
                // therefore leaves days empty, while the bounds and active months may already be
                // set.
                foreach (var kv in builders)
                {
                    var b = kv.Value;
                    days[kv.Key] = new DiscussCalendarDaySummary
                    {
                        Date = b.Date.Date,
                        DateKey = kv.Key,
                        MessageCount = b.Count,
                        MediaCount = b.Media,
                        FirstMessageId = b.FirstId,
                        FirstCreatedAtMs = b.FirstMs,
                        LastMessageId = b.LastId,
                        LastCreatedAtMs = b.LastMs,
                        PreviewMediaUrl = b.UrlPreview,
                        PreviewMediaType = b.TypePreview,
                        PreviewLocalPath = b.LocalPreview
                    };
                }
                return true;
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Best-effort read.
        }

        // HasServerCoverage is always false from this local read, and on a swallowed error the
        // collections hold whatever was gathered before it.
        return new DiscussCalendarMonthResult
        {
            ThreadId = cleanTid,
            Year = year,
            Month = month,
            TimezoneOffsetMinutes = tzOffsetMinutes,
            HasServerCoverage = false,
            MinCreatedAtMs = minCreatedAt,
            MaxCreatedAtMs = maxCreatedAt,
            ActiveMonths = activeMonths,
            Days = days
        };
    }

    /// <summary>
    /// Wraps the token in double quotes and doubles any embedded quote, so full-text syntax such as
    /// AND, NEAR or * is read as plain text. Example: say"hi becomes "say""hi".
    /// </summary>
    internal static string QuoteFtsToken(string token)
    {
        return "\"" + token.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// The trailing * turns the quoted phrase into a prefix match.
    /// </summary>
    internal static string QuoteFtsPrefixToken(string token)
    {
        return QuoteFtsToken(token) + "*";
    }

    /// <summary>
    /// Checks only the characters; the caller reaches this only for tokens below the indexed
    /// minimum length. An empty token or any punctuation or non-ASCII character returns false,
    /// sending the token to LIKE.
    /// </summary>
    internal static bool IsAsciiAlphaNumericShortToken(string token)
    {
        if (string.IsNullOrEmpty(token))
            return false;
        for (var i = 0; i < token.Length; i++)
        {
            if (!char.IsAsciiLetterOrDigit(token[i]))
                return false;
        }

        return true;
    }
}
