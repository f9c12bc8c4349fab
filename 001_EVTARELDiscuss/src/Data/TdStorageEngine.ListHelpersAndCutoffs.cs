/*
 * Keeps per-account data in SQLite. The save helpers replace a whole list inside one transaction:
 * they delete the old rows and reinsert each non-null item as JSON, with its list index as
 * sort_order. The read helpers rebuild lists from JSON payloads and log, rather than throw on,
 * rows that fail to parse. Cleared-history and deleted-dialog cutoffs are loaded by first
 * migrating any legacy file under _ioLock, and otherwise through ExecuteReadPooledAsync. Writes
 * take _ioLock and give up quietly if the account epoch changed or the engine was disposed while
 * they waited. Legacy files and WAL lines may be wrapped with ProtectedData and are unwrapped
 * before use.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

/// <summary>
/// Per-account storage (SQLite WAL at <c>discuss_store.db</c>) with legacy migration.
/// </summary>
public sealed partial class TdStorageEngine : IDisposable
{
    /// <summary>
    /// Replaces the whole projects table atomically, because the DELETE and every INSERT share one
    /// transaction. A throw before Commit disposes the transaction uncommitted, which leaves the
    /// previous rows in place. Null entries are skipped but still use up their index, so sort_order
    /// can have gaps: [A, null, B] stores orders 0 and 2.
    /// </summary>
    private static void SaveProjectsUnsafe(SqliteConnection conn, IReadOnlyList<DiscussProjectItem> projects)
    {
        using var txn = conn.BeginTransaction();
        using (var clear = conn.CreateCommand())
        {
            clear.Transaction = txn;
            clear.CommandText = "DELETE FROM projects";
            clear.ExecuteNonQuery();
        }

        // One command with reusable parameters runs once per item, and only the parameter values
        // change between runs.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = txn;
        cmd.CommandText = "INSERT INTO projects(sort_order, json_payload) VALUES ($ord, $json)";
        var ordP = cmd.Parameters.Add("$ord", SqliteType.Integer);
        var jsonP = cmd.Parameters.Add("$json", SqliteType.Text);
        for (var i = 0; i < projects.Count; i++)
        {
            if (projects[i] == null)
                continue;
            ordP.Value = i;
            jsonP.Value = JsonSerializer.Serialize(projects[i], JsonOpts);
            cmd.ExecuteNonQuery();
        }

        txn.Commit();
    }

    /// <summary>
    /// Replaces only the dialogs of one scope_key and leaves rows in other scopes untouched. Null
    /// dialogs and dialogs with a blank ThreadId are skipped, and their index still counts toward
    /// sort_order.
    /// </summary>
    private static void SaveDialogsUnsafe(SqliteConnection conn, string scopeKey, IReadOnlyList<DiscussDialogItem> dialogs)
    {
        using var txn = conn.BeginTransaction();
        using (var del = conn.CreateCommand())
        {
            del.Transaction = txn;
            del.CommandText = "DELETE FROM dialogs WHERE scope_key = $scope";
            del.Parameters.AddWithValue("$scope", scopeKey);
            del.ExecuteNonQuery();
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = txn;
        // The upsert handles a list that repeats a ThreadId. The scope was just cleared, so the
        // first occurrence inserts and later ones overwrite sort_order, time and payload. The last
        // duplicate wins: thread T at index 1 and index 4 leaves a single row with sort_order 4.
        cmd.CommandText = """
            INSERT INTO dialogs(scope_key, thread_id, sort_order, last_message_time, json_payload)
            VALUES ($scope, $tid, $ord, $lmt, $json)
            ON CONFLICT(scope_key, thread_id) DO UPDATE SET
                sort_order = excluded.sort_order,
                last_message_time = excluded.last_message_time,
                json_payload = excluded.json_payload
            """;
        var scopeP = cmd.Parameters.Add("$scope", SqliteType.Text);
        var tidP = cmd.Parameters.Add("$tid", SqliteType.Text);
        var ordP = cmd.Parameters.Add("$ord", SqliteType.Integer);
        var lmtP = cmd.Parameters.Add("$lmt", SqliteType.Integer);
        var jsonP = cmd.Parameters.Add("$json", SqliteType.Text);
        for (var i = 0; i < dialogs.Count; i++)
        {
            var d = dialogs[i];
            if (d == null || string.IsNullOrWhiteSpace(d.ThreadId))
                continue;
            scopeP.Value = scopeKey;
            tidP.Value = d.ThreadId;
            ordP.Value = i;
            lmtP.Value = d.LastMessageTime;
            jsonP.Value = JsonSerializer.Serialize(d, JsonOpts);
            cmd.ExecuteNonQuery();
        }

        txn.Commit();
    }

    /// <summary>
    /// Generic form of the same delete-then-insert pattern for any table keyed by one text column
    /// plus sort_order and json_payload. tableName and keyCol are pasted into the SQL text because
    /// identifiers cannot be bound as parameters, so they must be real table and column names. Only
    /// the key value and the row data are bound.
    /// </summary>
    private static void SaveScopedOrderedJsonUnsafe<T>(
        SqliteConnection conn,
        string tableName,
        string keyCol,
        string keyValue,
        IReadOnlyList<T> items)
    {
        using var txn = conn.BeginTransaction();
        using (var del = conn.CreateCommand())
        {
            del.Transaction = txn;
            del.CommandText = $"DELETE FROM {tableName} WHERE {keyCol} = $k";
            del.Parameters.AddWithValue("$k", keyValue);
            del.ExecuteNonQuery();
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = txn;
        cmd.CommandText = $"INSERT INTO {tableName}({keyCol}, sort_order, json_payload) VALUES ($k, $ord, $json)";
        var kP = cmd.Parameters.Add("$k", SqliteType.Text);
        var ordP = cmd.Parameters.Add("$ord", SqliteType.Integer);
        var jsonP = cmd.Parameters.Add("$json", SqliteType.Text);
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] == null)
                continue;
            kP.Value = keyValue;
            ordP.Value = i;
            jsonP.Value = JsonSerializer.Serialize(items[i], JsonOpts);
            cmd.ExecuteNonQuery();
        }

        txn.Commit();
    }

    /// <summary>
    /// Expects sql to return a text key in column 0 and an integer in column 1. The map ignores
    /// case, so keys that differ only by case collapse into one entry, and the row read last wins.
    /// </summary>
    private static Dictionary<string, long> QueryLongMapUnsafe(SqliteConnection conn, string sql)
    {
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            map[r.GetString(0)] = r.GetInt64(1);
        return map;
    }

    /// <summary>
    /// Rows are appended in reader order, so any ORDER BY has to be part of sql itself. The first
    /// column must hold the JSON payload.
    /// </summary>
    private static async Task<List<T>> QueryOrderedJsonListUnsafeAsync<T>(SqliteConnection conn, string sql)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return await ReadJsonPayloadListAsync<T>(cmd).ConfigureAwait(false);
    }

    /// <summary>
    /// Deserializes column 0 of each row into T. A row that throws is counted and skipped instead
    /// of ending the whole load. A payload that deserializes to null is dropped without being
    /// counted. Only the first exception is kept, so three bad rows produce one warning that names
    /// 3 rows and the first error.
    /// </summary>
    private static async Task<List<T>> ReadJsonPayloadListAsync<T>(SqliteCommand cmd)
    {
        var list = new List<T>();
        var corruptRows = 0;
        Exception? firstCorruptEx = null;
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            try
            {
                var item = JsonSerializer.Deserialize<T>(reader.GetString(0), JsonOpts);
                if (item != null)
                    list.Add(item);
            }
            catch (Exception ex)
            {
                corruptRows++;
                firstCorruptEx ??= ex;
            }
        }

        // Logged once after the loop rather than once per row, using the type name as the row
        // kind.
        LogCorruptRowSummaryIfAny(typeof(T).Name, corruptRows, firstCorruptEx);
        return list;
    }

    /// <summary>
    /// Does nothing for a zero or negative count. Otherwise it writes one warning under the storage
    /// category, adding the first exception's type and message when one is available.
    /// </summary>
    private static void LogCorruptRowSummaryIfAny(string rowKind, int corruptRows, Exception? firstEx)
    {
        if (corruptRows <= 0)
            return;
        DiscussDiagnosticLogger.Warn(
            "storage",
            firstEx != null
                ? $"Skipped {corruptRows} corrupt {rowKind} row(s): {firstEx.GetType().Name}: {firstEx.Message}"
                : $"Skipped {corruptRows} corrupt {rowKind} row(s)");
    }

    /// <summary>
    /// Takes the most specific identifier the message has: a positive Id, else the LocalTempId,
    /// else the creation time plus the list position. For example, Id 0 with a blank LocalTempId,
    /// CreatedAt 1700 and index 3 gives ord:1700:3. That last form changes if the message moves
    /// within the list.
    /// </summary>
    private static string BuildMessageKey(DiscussMessageItem msg, int index)
    {
        if (msg.Id > 0)
            return $"id:{msg.Id}";
        if (!string.IsNullOrWhiteSpace(msg.LocalTempId))
            return "tmp:" + msg.LocalTempId;
        return $"ord:{msg.CreatedAt}:{index}";
    }

    /// <summary>
    /// Starts from the plain text of the content. It appends the first URL when the text does not
    /// already contain it (case is ignored), then appends the trimmed transcription on a new line.
    /// Plain hello, URL u and transcription hi give hello u, a newline, then hi.
    /// </summary>
    private static string BuildIndexablePlainText(DiscussMessageItem msg)
    {
        var plain = TelegramMessageFormatter.ToPlainText(msg.Content);
        var firstUrl = DiscussSearchSnippetBuilder.ExtractFirstUrl(msg.Content);
        if (!string.IsNullOrWhiteSpace(firstUrl) &&
            !plain.Contains(firstUrl, StringComparison.OrdinalIgnoreCase))
        {
            plain = string.IsNullOrEmpty(plain) ? firstUrl : plain + " " + firstUrl;
        }

        if (!string.IsNullOrWhiteSpace(msg.Transcription))
        {
            var t = msg.Transcription.Trim();
            plain = string.IsNullOrEmpty(plain) ? t : plain + "\n" + t;
        }

        return plain;
    }

    /// <summary>
    /// The flags are checked in a fixed order: call, image, video, audio, file. A message flagged
    /// as both call and image is therefore CALL. A non-blank MessageType is used only when no flag
    /// is set, trimmed and upper-cased, so " sticker " becomes STICKER. TEXT is the last default.
    /// </summary>
    private static string ResolveSqlMessageCategory(DiscussMessageItem msg)
    {
        if (msg.IsCallMessage)
            return "CALL";
        if (msg.IsImageMedia)
            return "IMAGE";
        if (msg.IsVideoMedia)
            return "VIDEO";
        if (msg.IsAudioMedia)
            return "AUDIO";
        if (msg.IsFileMedia)
            return "FILE";
        if (!string.IsNullOrWhiteSpace(msg.MessageType))
            return msg.MessageType.Trim().ToUpperInvariant();
        return "TEXT";
    }

    /// <summary>
    /// Lazily splits the ids into arrays of at most chunkSize. Each full chunk is copied out before
    /// the buffer is cleared, so the yielded arrays never share storage. Seven ids with chunkSize 3
    /// give arrays of 3, 3 and 1, and an empty source yields nothing.
    /// </summary>
    private static IEnumerable<long[]> ChunkLongIds(IEnumerable<long> source, int chunkSize)
    {
        var buffer = new List<long>(chunkSize);
        foreach (var id in source)
        {
            buffer.Add(id);
            if (buffer.Count >= chunkSize)
            {
                yield return buffer.ToArray();
                buffer.Clear();
            }
        }

        if (buffer.Count > 0)
            yield return buffer.ToArray();
    }

    /// <summary>
    /// Returns the rest of the name after the prefix, which is matched ignoring case, or an empty
    /// string if the name lacks the prefix. For example, prefix store_ on Store_ab12 gives ab12.
    /// </summary>
    private static string ExtractHashSuffix(string fileNameNoExt, string prefix)
    {
        if (!fileNameNoExt.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        return fileNameNoExt.Substring(prefix.Length);
    }

    /// <summary>Legacy imports may remain DPAPI-wrapped.</summary>
    private static List<T> ReadLegacyProtectedListUnsafe<T>(string path)
    {
        // Any failure returns an empty list, whether it comes from the file check, the unwrap or
        // the JSON. Callers therefore cannot tell an unreadable file from an empty one.
        try
        {
            if (!File.Exists(path))
                return [];

            var json = ReadLegacyProtectedUtf8Unsafe(path);
            if (string.IsNullOrWhiteSpace(json))
                return [];

            return JsonSerializer.Deserialize<List<T>>(json, JsonOpts) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Follows the same fallback rules as the list reader. The result is always a new
    /// case-insensitive dictionary, because the deserializer builds one with the default comparer.
    /// If the JSON holds two keys that differ only by case, the copy constructor throws and the
    /// catch returns an empty dictionary.
    /// </summary>
    private static Dictionary<string, TValue> ReadLegacyProtectedDictionaryUnsafe<TValue>(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);

            var json = ReadLegacyProtectedUtf8Unsafe(path);
            if (string.IsNullOrWhiteSpace(json))
                return new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);

            var payload = JsonSerializer.Deserialize<Dictionary<string, TValue>>(json, JsonOpts);
            return payload != null
                ? new Dictionary<string, TValue>(payload, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reads the whole file. If it starts with DpapiBlobHeader, the bytes after the header are
    /// unwrapped with ProtectedData for the current Windows user and StorageEntropy. Otherwise the
    /// bytes are decoded directly as UTF-8. Unwrap errors propagate to the caller's catch.
    /// </summary>
    private static string ReadLegacyProtectedUtf8Unsafe(string path)
    {
        var raw = File.ReadAllBytes(path);
        if (raw.Length == 0)
            return string.Empty;

        // The length check keeps a file shorter than the header from being sliced out of range.
        if (raw.Length >= DpapiBlobHeader.Length &&
            raw.AsSpan(0, DpapiBlobHeader.Length).SequenceEqual(DpapiBlobHeader))
        {
            var plain = ProtectedData.Unprotect(
                raw.AsSpan(DpapiBlobHeader.Length).ToArray(),
                StorageEntropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        // Backward-compatible fallback for plain UTF-8 JSON storage.
        return Encoding.UTF8.GetString(raw);
    }

    /// <summary>
    /// A line that starts with WalEncryptedLinePrefix holds Base64 of a ProtectedData blob, which
    /// is decoded and unwrapped. Any other line is returned trimmed, as plain text. Bad Base64, or
    /// a blob that cannot be unwrapped for the current user, throws to the caller.
    /// </summary>
    private static string UnprotectWalLine(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith(WalEncryptedLinePrefix, StringComparison.Ordinal))
        {
            var base64 = trimmed.Substring(WalEncryptedLinePrefix.Length);
            var protectedBytes = Convert.FromBase64String(base64);
            var plain = ProtectedData.Unprotect(protectedBytes, StorageEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        return trimmed;
    }

    /// <summary>Total bytes for the active account store DB + WAL/SHM (excludes other accounts &amp; legacy).</summary>
    public long GetCurrentAccountDatabaseBytes()
    {
        // Returns 0 when no account directory is set or the directory no longer exists.
        var dir = _accountRootDir;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return 0L;

        long total = 0;
        // Adds up the main database file and its -wal and -shm companions. A missing file adds
        // nothing, and an error on one file is logged without losing the sizes already counted.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            try
            {
                var fi = new FileInfo(Path.Combine(dir, StoreDbFileName + suffix));
                // Reparse points such as symbolic links or junctions are skipped, so only ordinary
                // files in the directory add to the total.
                if (fi.Exists && (fi.Attributes & FileAttributes.ReparsePoint) == 0)
                    total += fi.Length;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("storage", "get_current_account_database_bytes", ex);
            }
        }

        return total;
    }

    /// <summary>
    /// Any error while deleting is logged and swallowed, so the caller never sees it.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("storage", "try_delete_file", ex);
        }
    }

    /// <summary>
    /// Tries up to five times, sleeping 50 ms after each of the first four failures. The exception
    /// filter stops matching on the fifth attempt, so that failure propagates. A directory that is
    /// already missing counts as success.
    /// </summary>
    private static void TryDeleteDirectoryWithRetries(string dir)
    {
        for (var i = 0; i < 5; i++)
        {
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
                break;
            }
            catch when (i < 4)
            {
                System.Threading.Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Trims and lower-cases the input, with null treated as default. Inputs that differ only by
    /// case or surrounding spaces therefore give the same key. The result is the first 24 hex
    /// digits of the SHA-256 hash, in lower case.
    /// </summary>
    private static string HashKey(string input)
    {
        var normalized = (input ?? "default").Trim().ToLowerInvariant();
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes)[..24].ToLowerInvariant();
    }

    // --- Cleared cutoffs / deleted dialogs (SQLite + legacy migration) ---

    public async Task<Dictionary<string, long>> LoadClearedCutoffsAsync()
    {
        // When a legacy file exists, migration and the read run together under _ioLock. Otherwise
        // the read goes through the pooled path without a migration step.
        if (File.Exists(LegacyClearedCutoffsPath))
        {
            // The epoch is read before waiting for the lock. If it differs afterwards, or the
            // engine was disposed, the account changed during the wait, and the load throws
            // cancellation instead of returning another account's data.
            var accountEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != accountEpoch)
                    throw new OperationCanceledException("Account switched.");
                var conn = EnsureConnectionUnsafe();
                // Checked again under the lock, since the file may have changed while this caller
                // waited.
                if (File.Exists(LegacyClearedCutoffsPath))
                    MigrateLongMapFileUnsafe(conn, LegacyClearedCutoffsPath, "cleared_cutoffs", "thread_id", "cleared_at_ms");
                return QueryLongMapUnsafe(conn, "SELECT thread_id, cleared_at_ms FROM cleared_cutoffs");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        try
        {
            // The static lambda captures nothing and runs the same query on the pooled connection.
            return await ExecuteReadPooledAsync(
                static (conn, _) => Task.FromResult(QueryLongMapUnsafe(conn, "SELECT thread_id, cleared_at_ms FROM cleared_cutoffs"))).ConfigureAwait(false);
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

    public async Task SaveClearedCutoffAsync(string threadId, long clearedAtMs)
    {
        // Blank thread ids and non-positive times are ignored. The thread id is trimmed before it
        // is stored.
        if (string.IsNullOrWhiteSpace(threadId) || clearedAtMs <= 0)
            return;
        var cleanTid = threadId.Trim();
        var accountEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            // Unlike the loads, a stale epoch or disposal turns the save into a silent no-op
            // rather than an exception.
            if (_disposed || Volatile.Read(ref _accountEpoch) != accountEpoch)
                return;
            var conn = EnsureConnectionUnsafe();
            await using var cmd = conn.CreateCommand();
            // MAX in the upsert means a cutoff can only move forward. Saving 500 over a stored 800
            // leaves 800, while saving 900 replaces it.
            cmd.CommandText = """
                INSERT INTO cleared_cutoffs(thread_id, cleared_at_ms)
                VALUES ($tid, $ts)
                ON CONFLICT(thread_id) DO UPDATE SET
                    cleared_at_ms = MAX(cleared_cutoffs.cleared_at_ms, excluded.cleared_at_ms)
                """;
            cmd.Parameters.AddWithValue("$tid", cleanTid);
            cmd.Parameters.AddWithValue("$ts", clearedAtMs);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("storage", $"Saving cleared cutoff failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _ioLock.Release();
        }
    }

    public async Task<Dictionary<string, long>> LoadDeletedDialogsAsync()
    {
        // Follows the same lock, epoch and migration steps as the cleared-cutoff load, but for
        // deleted dialogs keyed by dialog_key.
        if (File.Exists(LegacyDeletedDialogsPath))
        {
            var accountEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != accountEpoch)
                    throw new OperationCanceledException("Account switched.");
                var conn = EnsureConnectionUnsafe();
                if (File.Exists(LegacyDeletedDialogsPath))
                    MigrateLongMapFileUnsafe(conn, LegacyDeletedDialogsPath, "deleted_dialogs", "dialog_key", "deleted_at_ms");
                return QueryLongMapUnsafe(conn, "SELECT dialog_key, deleted_at_ms FROM deleted_dialogs");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        try
        {
            return await ExecuteReadPooledAsync(
                static (conn, _) => Task.FromResult(QueryLongMapUnsafe(conn, "SELECT dialog_key, deleted_at_ms FROM deleted_dialogs"))).ConfigureAwait(false);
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

    public async Task SaveDeletedDialogCutoffsAsync(IEnumerable<string> keys, long deletedAtMs)
    {
        // A null key list or a non-positive time does nothing.
        if (keys == null || deletedAtMs <= 0)
            return;
        // Keys are trimmed and de-duplicated ignoring case, so " A" and "a" are written once,
        // using the spelling seen first.
        var cleanKeys = keys.Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (cleanKeys.Count == 0)
            return;
        var accountEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            if (_disposed || Volatile.Read(ref _accountEpoch) != accountEpoch)
                return;
            var conn = EnsureConnectionUnsafe();
            // All keys are written in one transaction. If any insert throws, the transaction is
            // disposed uncommitted and none of the keys are stored.
            using var txn = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = txn;
            // The same MAX upsert applies here, so a key's deletion time never moves backward.
            cmd.CommandText = """
                INSERT INTO deleted_dialogs(dialog_key, deleted_at_ms)
                VALUES ($k, $ts)
                ON CONFLICT(dialog_key) DO UPDATE SET
                    deleted_at_ms = MAX(deleted_dialogs.deleted_at_ms, excluded.deleted_at_ms)
                """;
            var kP = cmd.Parameters.Add("$k", SqliteType.Text);
            var tsP = cmd.Parameters.Add("$ts", SqliteType.Integer);
            foreach (var k in cleanKeys)
            {
                kP.Value = k;
                tsP.Value = deletedAtMs;
                cmd.ExecuteNonQuery();
            }
            txn.Commit();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("storage", $"Saving deleted dialog cutoffs failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _ioLock.Release();
        }
    }

    public async Task RemoveDeletedDialogCutoffsAsync(IEnumerable<string> keys)
    {
        if (keys == null)
            return;
        // Keys are cleaned the same way as in the save, so blank entries are dropped and case
        // duplicates are removed once.
        var cleanKeys = keys
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (cleanKeys.Count == 0)
            return;
        var accountEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            if (_disposed || Volatile.Read(ref _accountEpoch) != accountEpoch)
                return;
            var conn = EnsureConnectionUnsafe();
            using var txn = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = txn;
            // LOWER on both sides deletes a stored key whatever its case, in line with the
            // case-insensitive maps built from this table.
            cmd.CommandText = "DELETE FROM deleted_dialogs WHERE LOWER(dialog_key) = LOWER($k)";
            var key = cmd.Parameters.Add("$k", SqliteType.Text);
            foreach (var k in cleanKeys)
            {
                key.Value = k;
                cmd.ExecuteNonQuery();
            }

            txn.Commit();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("storage", $"Removing deleted dialog cutoffs failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _ioLock.Release();
        }
    }

    public async Task<Dictionary<string, bool>> LoadMutedThreadsAsync()
    {
        // Turns the detailed mute entries into the set of threads muted right now. A value of 0
        // means muted with no end, and a value later than now means muted until that time. Past
        // values are left out: with now at 1000, values 0 and 1500 map to true and 800 is omitted.
        var detailed = await LoadMutedThreadDetailsAsync().ConfigureAwait(false);
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var kvp in detailed)
        {
            if (kvp.Value == 0 || kvp.Value > nowMs)
                map[kvp.Key] = true;
        }
        return map;
    }
}
