/*
 * Keeps per-account client data in one SQLite database: muted threads, downloaded-file paths,
 * projects, dialogs, members, schedule tasks and message history. Every write, and every one-time
 * import of an old file, waits for _ioLock and reads _accountEpoch before waiting. It gives up if
 * the account changed or the engine was disposed in the meantime. Plain reads go through
 * ExecuteReadPooledAsync instead. Failures become empty collections on load and are swallowed on
 * save, so callers only ever see cancellation, and only from some loads. Rows hold JSON payloads
 * beside a sort_order column, and list loads return them in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class TdStorageEngine : IDisposable
    {
        /// <summary>
        /// Returns thread keys to mute-until timestamps. Missing value or 0 means "until reactivated".
        /// </summary>
        public async Task<Dictionary<string, long>> LoadMutedThreadDetailsAsync()
        {
            // This check runs before the lock, so when no old file exists the lock is never taken
            // and the pooled read below serves the request.
            if (File.Exists(LegacyMutedThreadsPath))
            {
                // The epoch is captured before waiting for the lock. If the account switches
                // during the wait, the mismatch shows up as OperationCanceledException instead of
                // a result read from the next account's database.
                long entryEpoch = Volatile.Read(ref _accountEpoch);
                await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
                try
                {
                    if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                        throw new OperationCanceledException("Account switched.");
                    var conn = EnsureConnectionUnsafe();
                    // The check is repeated now that the lock is held, because the file may have
                    // changed while this call waited behind another.
                    if (File.Exists(LegacyMutedThreadsPath))
                        MigrateMutedThreadsFileUnsafe(conn, LegacyMutedThreadsPath);
                    // The query runs under the same lock and connection as the import, so its
                    // result already includes whatever the import wrote.
                    return await QueryMutedThreadDetailsUnsafeAsync(conn).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Any other failure, in the import or in the query, yields an empty
                    // case-insensitive map, and the lock is still released in finally.
                    return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                }
                finally
                {
                    _ioLock.Release();
                }
            }
            try
            {
                // With no old file, the read takes the pooled path with no epoch check, and the
                // token passed to the lambda is ignored.
                return await ExecuteReadPooledAsync(
                    async (conn, _) => await QueryMutedThreadDetailsUnsafeAsync(conn).ConfigureAwait(false))
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Builds the map of active mutes. Rows with muted = 0 are filtered in SQL, and keys are
        /// normalized through BuildThreadKey, with empty results skipped. An end time of 0 means no
        /// end and is kept. Otherwise only future end times survive: with nowMs = 1000, until 0 is
        /// kept as 0, 2000 is kept and 500 is dropped. Keys that differ only in case collapse into
        /// one entry, and the row read last wins.
        /// </summary>
        private static async Task<Dictionary<string, long>> QueryMutedThreadDetailsUnsafeAsync(SqliteConnection conn)
        {
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Taken once, so every row is compared against the same instant.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT thread_id, muted, COALESCE(muted_until_ms, 0) FROM muted_threads WHERE muted != 0";
            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                string key = BuildThreadKey(r.GetString(0));
                if (string.IsNullOrEmpty(key)) continue;
                long mutedUntilMs = r.IsDBNull(2) ? 0 : r.GetInt64(2);
                if (mutedUntilMs == 0 || mutedUntilMs > nowMs)
                    result[key] = mutedUntilMs;
            }
            return result;
        }

        /// <param name="mutedUntilMs">Null or &lt;= 0 = forever until unmuted.</param>
        public async Task SetThreadMutedAsync(string threadId, bool muted, long? mutedUntilMs = null)
        {
            // Blank ids, and ids that BuildThreadKey reduces to empty, return without touching the
            // database or the lock.
            if (string.IsNullOrWhiteSpace(threadId)) return;
            string cleanKey = BuildThreadKey(threadId);
            if (string.IsNullOrEmpty(cleanKey)) return;

            // Same epoch guard as the loads, except that a switched account or a disposed engine
            // makes the call return silently instead of throwing.
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                using var cmd = conn.CreateCommand();
                if (muted)
                {
                    // A null, zero or negative end time is stored as 0, so -5 and null both mean
                    // muted until unmuted.
                    long untilVal = mutedUntilMs.HasValue && mutedUntilMs.Value > 0
                        ? mutedUntilMs.Value
                        : 0;
                    // Two statements run in one command. The first deletes rows whose lowercased
                    // id equals the key but whose stored spelling differs, so only the key's own
                    // spelling survives. The upsert then sets muted = 1 and replaces the end time.
                    // ON CONFLICT(thread_id) in SQLite requires a unique index or primary key on
                    // thread_id.
                    cmd.CommandText = """
                        DELETE FROM muted_threads WHERE LOWER(thread_id) = $tid AND thread_id != $tid;
                        INSERT INTO muted_threads(thread_id, muted, muted_until_ms) VALUES ($tid, 1, $until)
                        ON CONFLICT(thread_id) DO UPDATE SET muted = 1, muted_until_ms = excluded.muted_until_ms;
                        """;
                    cmd.Parameters.AddWithValue("$tid", cleanKey);
                    cmd.Parameters.AddWithValue("$until", untilVal);
                }
                else
                {
                    // Unmuting deletes the row instead of storing muted = 0. It removes every row
                    // whose lowercased id equals the key.
                    cmd.CommandText = "DELETE FROM muted_threads WHERE LOWER(thread_id) = $tid";
                    cmd.Parameters.AddWithValue("$tid", cleanKey);
                }
                // Any failure here ends in the empty catch, so the caller cannot tell whether the
                // write happened; finally releases the lock either way.
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>media key → local saved file path.</summary>
        public async Task<Dictionary<string, string>> LoadDownloadedFilesAsync()
        {
            // Same two-step pattern as the muted-thread load: check outside the lock, import under
            // it with a fresh check, then read on the same connection.
            if (File.Exists(LegacyDownloadedFilesPath))
            {
                long entryEpoch = Volatile.Read(ref _accountEpoch);
                await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
                try
                {
                    if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                        throw new OperationCanceledException("Account switched.");
                    var conn = EnsureConnectionUnsafe();
                    if (File.Exists(LegacyDownloadedFilesPath))
                        MigrateStringMapFileUnsafe(conn, LegacyDownloadedFilesPath);
                    return await QueryDownloadedFilesUnsafeAsync(conn).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                finally
                {
                    _ioLock.Release();
                }
            }
            try
            {
                return await ExecuteReadPooledAsync(
                    async (conn, _) => await QueryDownloadedFilesUnsafeAsync(conn).ConfigureAwait(false))
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns every stored path. Lookups ignore case, so if two rows differ only in key case,
        /// the row read last wins.
        /// </summary>
        private static async Task<Dictionary<string, string>> QueryDownloadedFilesUnsafeAsync(SqliteConnection conn)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT media_key, saved_path FROM downloaded_files";
            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
                result[r.GetString(0)] = r.GetString(1);
            return result;
        }

        public async Task SetDownloadedFilePathAsync(string normalizedMediaKey, string savedFilePath)
        {
            if (string.IsNullOrWhiteSpace(normalizedMediaKey)) return;
            // Only surrounding whitespace is removed; the insert stores the key in the caller's
            // case.
            string cleanKey = normalizedMediaKey.Trim();

            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                var conn = EnsureConnectionUnsafe();
                using var cmd = conn.CreateCommand();
                // A non-blank path upserts the entry, while a null or blank path deletes it.
                if (!string.IsNullOrWhiteSpace(savedFilePath))
                {
                    cmd.CommandText = """
                        INSERT INTO downloaded_files(media_key, saved_path) VALUES ($k, $p)
                        ON CONFLICT(media_key) DO UPDATE SET saved_path = excluded.saved_path
                        """;
                    cmd.Parameters.AddWithValue("$k", cleanKey);
                    cmd.Parameters.AddWithValue("$p", savedFilePath.Trim());
                }
                else
                {
                    // Both sides are lowercased, so the delete removes every case spelling of the
                    // key, not just the one given.
                    cmd.CommandText = "DELETE FROM downloaded_files WHERE LOWER(media_key) = LOWER($k)";
                    cmd.Parameters.AddWithValue("$k", cleanKey);
                }
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Unlike the muted and download loads, these catches take every exception. A switched
        /// account or disposed engine while waiting therefore yields an empty list instead of
        /// cancellation.
        /// </summary>
        public async Task<List<DiscussProjectItem>> LoadProjectsAsync()
        {
            if (File.Exists(LegacyProjectsPath))
            {
                long entryEpoch = Volatile.Read(ref _accountEpoch);
                await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
                try
                {
                    if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                        throw new OperationCanceledException("Account switched.");
                    var conn = EnsureConnectionUnsafe();
                    if (File.Exists(LegacyProjectsPath))
                        MigrateProjectsFileUnsafe(conn, LegacyProjectsPath);
                    // Projects are one unscoped list, returned in ascending sort_order.
                    return await QueryOrderedJsonListUnsafeAsync<DiscussProjectItem>(
                        conn,
                        "SELECT json_payload FROM projects ORDER BY sort_order ASC").ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return new List<DiscussProjectItem>();
                }
                finally
                {
                    _ioLock.Release();
                }
            }
            try
            {
                return await ExecuteReadPooledAsync(
                    (conn, _) => QueryOrderedJsonListUnsafeAsync<DiscussProjectItem>(
                        conn,
                        "SELECT json_payload FROM projects ORDER BY sort_order ASC")).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new List<DiscussProjectItem>();
            }
        }

        public async Task SaveProjectsAsync(IReadOnlyList<DiscussProjectItem> projects)
        {
            // A null list is ignored, but an empty list still reaches SaveProjectsUnsafe.
            if (projects == null) return;
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
            try
            {
                // If the account switched or the engine was disposed while waiting, the call
                // returns without saving, so projects never land in another account's database.
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                SaveProjectsUnsafe(EnsureConnectionUnsafe(), projects);
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        public async Task<List<DiscussDialogItem>> LoadDialogsAsync(string projectFile)
        {
            // Dialogs are scoped by HashKey(projectFile), so save and load must pass the same
            // projectFile string to hit the same scope_key rows.
            string scopeKey = HashKey(projectFile);
            try
            {
                // The pooled read has no epoch check, and the token it supplies is not used.
                return await ExecuteReadPooledAsync(async (conn, _) =>
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT json_payload FROM dialogs WHERE scope_key = $scope ORDER BY sort_order ASC";
                    cmd.Parameters.AddWithValue("$scope", scopeKey);
                    return await ReadJsonPayloadListAsync<DiscussDialogItem>(cmd).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new List<DiscussDialogItem>();
            }
        }

        public async Task SaveDialogsAsync(string projectFile, IReadOnlyList<DiscussDialogItem> dialogs)
        {
            if (dialogs == null) return;
            string scopeKey = HashKey(projectFile);
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                // The whole dialog list for this scope is handed to SaveDialogsUnsafe while the
                // lock is held.
                SaveDialogsUnsafe(EnsureConnectionUnsafe(), scopeKey, dialogs);
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Members are read only for the scope derived from projectFile, in ascending sort_order.
        /// </summary>
        public async Task<List<DiscussTeamMember>> LoadMembersAsync(string projectFile)
        {
            string scopeKey = HashKey(projectFile);
            try
            {
                return await ExecuteReadPooledAsync(async (conn, _) =>
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT json_payload FROM members WHERE scope_key = $scope ORDER BY sort_order ASC";
                    cmd.Parameters.AddWithValue("$scope", scopeKey);
                    return await ReadJsonPayloadListAsync<DiscussTeamMember>(cmd).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new List<DiscussTeamMember>();
            }
        }

        /// <summary>
        /// Scans every scope's member list, merges by id or username and prefers online+FullName.
        /// </summary>
        public async Task<List<DiscussTeamMember>> LoadAllCachedMembersAsync(CancellationToken ct = default)
        {
            try
            {
                // Reads members of every scope with no scope_key filter, so one person cached
                // under several projects appears several times before merging.
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    var mergedByKey = new Dictionary<string, DiscussTeamMember>(StringComparer.OrdinalIgnoreCase);
                    int corruptRows = 0;
                    Exception? firstCorruptEx = null;
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT json_payload FROM members ORDER BY sort_order ASC";
                    using var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                    {
                        // Checked between rows, so a long scan stops promptly once ct is
                        // cancelled.
                        token.ThrowIfCancellationRequested();
                        DiscussTeamMember? m = null;
                        try
                        {
                            m = JsonSerializer.Deserialize<DiscussTeamMember>(reader.GetString(0), JsonOpts);
                        }
                        catch (Exception dex)
                        {
                            // A row that fails to deserialize is counted and skipped. Only the
                            // first exception is kept, for the single summary logged after the
                            // loop.
                            corruptRows++;
                            if (firstCorruptEx == null) firstCorruptEx = dex;
                        }
                        // Entries without a username are dropped even when they carry an Id.
                        if (m == null || string.IsNullOrWhiteSpace(m.Username))
                            continue;
                        // A positive Id wins over the username: Id 7 gives "id:7", while Id 0 with
                        // Username " Ann " gives "u:ann". A member with an Id and one without stay
                        // separate even if their usernames match.
                        string key = m.Id > 0
                            ? $"id:{m.Id}"
                            : "u:" + m.Username.Trim().ToLowerInvariant();
                        if (!mergedByKey.TryGetValue(key, out var existing))
                        {
                            mergedByKey[key] = m;
                            continue;
                        }
                        // The incoming entry replaces the kept one only if it is online and the
                        // kept one is not, or if the kept one lacks a FullName that the incoming
                        // one has. Example: kept offline with no name, incoming offline named "Ann
                        // Lee", so the incoming one is kept. In every other case the first entry
                        // seen stays, which favours lower sort_order.
                        bool preferIncoming = (m.IsOnlineNow && !existing.IsOnlineNow)
                                              || (string.IsNullOrWhiteSpace(existing.FullName)
                                                  && !string.IsNullOrWhiteSpace(m.FullName));
                        if (preferIncoming)
                            mergedByKey[key] = m;
                    }
                    LogCorruptRowSummaryIfAny("member", corruptRows, firstCorruptEx);
                    return mergedByKey.Values.ToList();
                }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through ct is rethrown. Any other exception,
                // including a cancellation not caused by ct, falls through to the empty-list
                // return.
                throw;
            }
            catch (Exception)
            {
                return new List<DiscussTeamMember>();
            }
        }

        public async Task SaveMembersAsync(string projectFile, IReadOnlyList<DiscussTeamMember> members)
        {
            if (members == null) return;
            string scopeKey = HashKey(projectFile);
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                // Members go through the shared scoped writer, with the table and scope column
                // passed as names.
                SaveScopedOrderedJsonUnsafe(EnsureConnectionUnsafe(), "members", "scope_key", scopeKey, members);
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        public async Task<List<ScheduleTaskOption>> LoadScheduleTasksAsync(string projectFile)
        {
            // Schedule tasks use a project_key column but the same HashKey derivation as the other
            // scoped lists.
            string projKey = HashKey(projectFile);
            try
            {
                return await ExecuteReadPooledAsync(async (conn, _) =>
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT json_payload FROM schedule_tasks WHERE project_key = $proj ORDER BY sort_order ASC";
                    cmd.Parameters.AddWithValue("$proj", projKey);
                    return await ReadJsonPayloadListAsync<ScheduleTaskOption>(cmd).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new List<ScheduleTaskOption>();
            }
        }

        public async Task SaveScheduleTasksAsync(string projectFile, IReadOnlyList<ScheduleTaskOption> tasks)
        {
            if (tasks == null) return;
            string projKey = HashKey(projectFile);
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync(default).ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
                // Same scoped writer as members, pointed at schedule_tasks and project_key.
                SaveScopedOrderedJsonUnsafe(EnsureConnectionUnsafe(), "schedule_tasks", "project_key", projKey, tasks);
            }
            catch (Exception)
            {
            }
            finally { _ioLock.Release(); }
        }

        public async Task<List<DiscussMessageItem>> LoadHistoryAsync(string threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return new List<DiscussMessageItem>();

            // The id is trimmed, and the SQL compares it with COLLATE NOCASE, so " ABC " and "abc"
            // load the same thread.
            string cleanTid = threadId.Trim();
            try
            {
                return await ExecuteReadPooledAsync(async (conn, _) =>
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = """
                        SELECT json_payload
                        FROM messages
                        WHERE thread_id = $tid COLLATE NOCASE
                        ORDER BY sort_order ASC
                        """;
                    cmd.Parameters.AddWithValue("$tid", cleanTid);
                    // The full thread is loaded oldest first, with no limit.
                    return await ReadJsonPayloadListAsync<DiscussMessageItem>(cmd).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new List<DiscussMessageItem>();
            }
        }

        /// <summary>Newest rows first from SQLite, then restore chronological order for UI (lazy paging).</summary>
        public async Task<List<DiscussMessageItem>> LoadHistoryPageAsync(
            string threadId,
            int limit = 200,
            int? beforeSortOrder = null,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return new List<DiscussMessageItem>();

            string cleanTid = threadId.Trim();
            // The limit is clamped into 1 through MaxCachedTranslations: 0 or -10 become 1, and
            // anything larger than that bound is cut down to it.
            int safeLimit = Math.Clamp(limit, 1, MaxCachedTranslations);
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    using var cmd = conn.CreateCommand();
                    // Both variants fetch the newest rows first so that LIMIT keeps the most
                    // recent ones. The second variant starts strictly below beforeSortOrder, so
                    // the boundary row is not repeated. Example: beforeSortOrder 50 with limit 3
                    // reads 49, 48, 47.
                    cmd.CommandText = beforeSortOrder.HasValue
                        ? """
                        SELECT json_payload
                        FROM messages
                        WHERE thread_id = $tid COLLATE NOCASE
                          AND sort_order < $beforeOrder
                        ORDER BY sort_order DESC
                        LIMIT $lim
                        """
                        : """
                        SELECT json_payload
                        FROM messages
                        WHERE thread_id = $tid COLLATE NOCASE
                        ORDER BY sort_order DESC
                        LIMIT $lim
                        """;
                    cmd.Parameters.AddWithValue("$tid", cleanTid);
                    if (beforeSortOrder.HasValue)
                        cmd.Parameters.AddWithValue("$beforeOrder", beforeSortOrder.Value);
                    cmd.Parameters.AddWithValue("$lim", safeLimit);
                    var list = await ReadJsonPayloadListAsync<DiscussMessageItem>(cmd).ConfigureAwait(false);
                    // Cancellation is checked after the read and before the list is reordered.
                    token.ThrowIfCancellationRequested();
                    // Restores oldest-first order for display: 49, 48, 47 becomes 47, 48, 49,
                    // ready to be placed above messages already shown.
                    list.Reverse();
                    return list;
                }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // As with the member scan, only ct's own cancellation escapes; any other failure
                // returns an empty page.
                throw;
            }
            catch (Exception)
            {
                return new List<DiscussMessageItem>();
            }
        }
    }
}
