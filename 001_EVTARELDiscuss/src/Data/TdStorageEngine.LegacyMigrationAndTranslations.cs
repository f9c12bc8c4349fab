/*
 * Moves each kind of older per-file data into SQLite tables and deletes the old files, and reads
 * cached translations back from the database. MigrateAnyLegacyFilesUnsafe checks fixed legacy
 * paths and file-name patterns and hands each match to a migrator. Every migrator reads its file,
 * upserts the entries that pass its filters inside one transaction, and then deletes the file even
 * when nothing was saved. LoadTranslationsAsync and the test helpers take _ioLock before using the
 * connection and release it in finally. DeleteDatabaseFilesUnsafe removes the database, its side
 * files and the key file.
 */
using System.Data;

using System.IO;

using System.Security.Cryptography;

using System.Text;

using System.Text.Json;

using System.Threading.Channels;


using Microsoft.Data.Sqlite;

using EVTAREL.Discuss.Models;

using EVTAREL.Discuss.Services;



namespace EVTAREL.Discuss.Data;



public sealed partial class TdStorageEngine : IDisposable

{

    /// <summary>
    /// Removes the database file, then the -wal, -shm and -journal side files SQLite may leave
    /// beside it, then the key file. For a store path store.db the candidates are store.db,
    /// store.db-wal, store.db-shm and store.db-journal.
    /// </summary>
    private void DeleteDatabaseFilesUnsafe()
    {
        string[] suffixes = { "", "-wal", "-shm", "-journal" };
        foreach (string suffix in suffixes)
        {
            string candidate = StoreDatabasePath + suffix;
            // Each delete has its own try, so a file that cannot be removed is logged and the loop
            // still goes on to the remaining suffixes.
            try
            {
                if (File.Exists(candidate))
                {
                    File.Delete(candidate);
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(
                    "storage",
                    "delete_database_files_unsafe_delete_file",
                    ex);
            }
        }
        // The key file gets a separate try after the database files, so a failure on either side
        // cannot stop the other from being deleted.
        try
        {
            if (File.Exists(StoreKeyPath))
            {
                File.Delete(StoreKeyPath);
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed(
                "storage",
                "delete_database_files_unsafe_delete_file_2",
                ex);
        }
    }

    /// <summary>
    /// Runs each migrator whose legacy file or directory exists. An exception from any step is
    /// swallowed by the single outer catch, so every later step is skipped in this pass. Each
    /// migrator deletes its file after use, so a later call finds only the files still present.
    /// </summary>
    private void MigrateAnyLegacyFilesUnsafe(SqliteConnection conn)
    {
        try
        {
            if (File.Exists(LegacyProjectsPath))
            {
                MigrateProjectsFileUnsafe(conn, LegacyProjectsPath);
            }



            if (File.Exists(LegacyTranslationsPath))
            {
                MigrateTranslationsFileUnsafe(conn, LegacyTranslationsPath);
            }



            if (File.Exists(LegacyLinkPreviewsPath))
            {
                MigrateLinkPreviewsFileUnsafe(conn, LegacyLinkPreviewsPath);
            }



            if (File.Exists(LegacyClearedCutoffsPath))
            {
                // One long-map migrator serves two tables. The table and column names are spliced
                // into its SQL text, so only these fixed literals are passed in.
                MigrateLongMapFileUnsafe(conn, LegacyClearedCutoffsPath, "cleared_cutoffs", "thread_id", "cleared_at_ms");
            }



            if (File.Exists(LegacyDeletedDialogsPath))
            {
                MigrateLongMapFileUnsafe(conn, LegacyDeletedDialogsPath, "deleted_dialogs", "dialog_key", "deleted_at_ms");
            }



            if (File.Exists(LegacyMutedThreadsPath))
            {
                MigrateMutedThreadsFileUnsafe(conn, LegacyMutedThreadsPath);
            }



            if (File.Exists(LegacyDownloadedFilesPath))
            {
                MigrateStringMapFileUnsafe(conn, LegacyDownloadedFilesPath);
            }



            if (File.Exists(LegacyOutboxWalPath))
            {
                MigrateOutboxWalFileUnsafe(conn, LegacyOutboxWalPath);
            }



            // Per-scope files are matched by name pattern in the account root. Each file holds one
            // scope's list, and the scope is taken from the file name.
            if (Directory.Exists(_accountRootDir))
            {
                foreach (string path in Directory.GetFiles(_accountRootDir, "dialogs_*.json"))
                {
                    MigrateDialogsFileUnsafe(conn, path);
                }



                foreach (string path in Directory.GetFiles(_accountRootDir, "members_*.json"))
                {
                    MigrateScopedListFileUnsafe<DiscussTeamMember>(conn, path, "members_", "members", "scope_key");
                }



                foreach (string path in Directory.GetFiles(_accountRootDir, "schedule_tasks_*.json"))
                {
                    MigrateScopedListFileUnsafe<ScheduleTaskOption>(conn, path, "schedule_tasks_", "schedule_tasks", "project_key");
                }
            }



            // The history directory is removed only once nothing is left in it. Files that failed
            // to migrate or to delete keep it in place.
            if (Directory.Exists(LegacyHistoriesDir))
            {
                foreach (string path in Directory.GetFiles(LegacyHistoriesDir, "hist_*.json"))
                {
                    MigrateHistoryFileUnsafe(conn, path);
                }



                try
                {
                    // Emptiness is checked first because Directory.Delete without the recursive
                    // flag throws on a non-empty directory. A file appearing between the check and
                    // the delete lands in the catch below.
                    if (!Directory.EnumerateFileSystemEntries(LegacyHistoriesDir).Any())
                    {
                        Directory.Delete(LegacyHistoriesDir);
                    }
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed(
                        "storage",
                        "migrate_any_legacy_files_unsafe_delete_dir",
                        ex);
                }
            }
        }
        catch (Exception ex)
        {
            /* Swallow discovery-time migration errors */
            DiscussDiagnosticLogger.TraceSwallowed(
                "storage",
                "migrate_any_legacy_files_unsafe",
                ex);
        }
    }



    /// <summary>
    /// Reads the whole projects list and saves it through SaveProjectsUnsafe. An empty list writes
    /// nothing, but the file is still deleted, so it is not read again on the next pass.
    /// </summary>
    private void MigrateProjectsFileUnsafe(SqliteConnection conn, string path)
    {
        List<DiscussProjectItem> list = ReadLegacyProtectedListUnsafe<DiscussProjectItem>(path);
        if (list.Count > 0)
        {
            SaveProjectsUnsafe(conn, list);
        }
        TryDeleteFile(path);
    }



    /// <summary>
    /// The dialog scope is derived by ExtractHashSuffix from the file name without extension and
    /// the dialogs_ prefix. A blank scope or an empty list drops the data, and the file is deleted
    /// either way.
    /// </summary>
    private void MigrateDialogsFileUnsafe(SqliteConnection conn, string path)
    {
        string? hash = ExtractHashSuffix(Path.GetFileNameWithoutExtension(path), "dialogs_");
        List<DiscussDialogItem> list = ReadLegacyProtectedListUnsafe<DiscussDialogItem>(path);
        if (list.Count > 0 && !string.IsNullOrWhiteSpace(hash))
        {
            SaveDialogsUnsafe(conn, hash, list);
        }
        TryDeleteFile(path);
    }



    /// <summary>
    /// Generic form of the dialogs migrator, used for members and schedule tasks. filePrefix
    /// selects the scope from the file name, and tableName with keyCol tell
    /// SaveScopedOrderedJsonUnsafe where to store the ordered list.
    /// </summary>
    private void MigrateScopedListFileUnsafe<T>(SqliteConnection conn, string path, string filePrefix, string tableName, string keyCol)
    {
        string? hash = ExtractHashSuffix(Path.GetFileNameWithoutExtension(path), filePrefix);
        List<T> list = ReadLegacyProtectedListUnsafe<T>(path);
        if (list.Count > 0 && !string.IsNullOrWhiteSpace(hash))
        {
            SaveScopedOrderedJsonUnsafe(conn, tableName, keyCol, hash, list);
        }
        TryDeleteFile(path);
    }



    /// <summary>
    /// The thread id comes from the first message whose ThreadId is not blank, and it is trimmed.
    /// For messages with ThreadId null, " t1 " and "t2", the whole list is saved under t1. If no
    /// message has an id, the list is dropped and the file is still deleted.
    /// </summary>
    private void MigrateHistoryFileUnsafe(SqliteConnection conn, string path)
    {
        List<DiscussMessageItem> list = ReadLegacyProtectedListUnsafe<DiscussMessageItem>(path);
        if (list.Count > 0)
        {
            string? threadId = list.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.ThreadId))?.ThreadId;
            if (!string.IsNullOrWhiteSpace(threadId))
            {
                SaveHistoryUnsafe(conn, threadId.Trim(), list);
            }
        }
        TryDeleteFile(path);
    }



    /// <summary>
    /// Upserts every valid record in one transaction, then syncs the FTS rows for the touched
    /// message ids inside that same transaction, so both commit together. If anything throws before
    /// Commit, disposing the transaction rolls both back. The exception then leaves this method
    /// before the file is deleted.
    /// </summary>
    private void MigrateTranslationsFileUnsafe(SqliteConnection conn, string path)
    {
        Dictionary<string, CachedChatTranslationRecord> map = ReadLegacyProtectedDictionaryUnsafe<CachedChatTranslationRecord>(path);
        if (map.Count > 0)
        {
            using SqliteTransaction tx = conn.BeginTransaction();
            HashSet<long> touchedIds = new();
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // ON CONFLICT on cache_key means a record already stored under the same key is
                // overwritten with the file's values rather than duplicated, so running this twice
                // gives the same rows.
                cmd.CommandText = """
                                  INSERT INTO translations(cache_key, message_id, target_lang, source_text_hash, detected_lang, translated_text, updated_at_ms)
                                  VALUES ($key, $mid, $lang, $hash, $det, $txt, $ts)
                                  ON CONFLICT(cache_key) DO UPDATE SET
                                      message_id = excluded.message_id,
                                      target_lang = excluded.target_lang,
                                      source_text_hash = excluded.source_text_hash,
                                      detected_lang = excluded.detected_lang,
                                      translated_text = excluded.translated_text,
                                      updated_at_ms = excluded.updated_at_ms
                                  """;
                // Parameters are created once and only their values change per row, so one command
                // is reused for every record.
                SqliteParameter pKey = cmd.Parameters.Add("$key", SqliteType.Text);
                SqliteParameter pMid = cmd.Parameters.Add("$mid", SqliteType.Integer);
                SqliteParameter pLang = cmd.Parameters.Add("$lang", SqliteType.Text);
                SqliteParameter pHash = cmd.Parameters.Add("$hash", SqliteType.Text);
                SqliteParameter pDet = cmd.Parameters.Add("$det", SqliteType.Text);
                SqliteParameter pTxt = cmd.Parameters.Add("$txt", SqliteType.Text);
                SqliteParameter pTs = cmd.Parameters.Add("$ts", SqliteType.Integer);

                foreach (KeyValuePair<string, CachedChatTranslationRecord> kv in map)
                {
                    (string key, CachedChatTranslationRecord rec)? sanitized = SanitizeTranslationRecord(kv.Value);
                    if (!sanitized.HasValue)
                    {
                        continue;
                    }
                    (string key, CachedChatTranslationRecord rec) = sanitized.Value;
                    pKey.Value = key;
                    pMid.Value = rec.MessageId;
                    pLang.Value = rec.TargetLang;
                    pHash.Value = rec.SourceTextHash;
                    pDet.Value = rec.DetectedLang;
                    pTxt.Value = rec.TranslatedText;
                    pTs.Value = rec.UpdatedAtMs;
                    cmd.ExecuteNonQuery();
                    // Only rows actually written are collected. The set also collapses duplicates:
                    // translations of message 42 into two languages yield one id to sync.
                    touchedIds.Add(rec.MessageId);
                }
            }
            SyncFtsTranslationsForMessageIdsUnsafe(conn, tx, touchedIds);
            tx.Commit();
        }
        TryDeleteFile(path);
    }



    private void MigrateLinkPreviewsFileUnsafe(SqliteConnection conn, string path)
    {
        // Null values in the file are skipped. Each remaining preview is keyed by the URL exactly
        // as it appears in the file, without trimming.
        Dictionary<string, DiscussLinkPreviewData?> map = ReadLegacyProtectedDictionaryUnsafe<DiscussLinkPreviewData?>(path);
        if (map.Count > 0)
        {
            using SqliteTransaction tx = conn.BeginTransaction();
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                                  INSERT INTO link_previews(normalized_url, updated_at_ms, json_payload)
                                  VALUES ($url, $ts, $json)
                                  ON CONFLICT(normalized_url) DO UPDATE SET
                                      updated_at_ms = excluded.updated_at_ms,
                                      json_payload = excluded.json_payload
                                  """;
                SqliteParameter pUrl = cmd.Parameters.Add("$url", SqliteType.Text);
                SqliteParameter pTs = cmd.Parameters.Add("$ts", SqliteType.Integer);
                SqliteParameter pJson = cmd.Parameters.Add("$json", SqliteType.Text);

                foreach (KeyValuePair<string, DiscussLinkPreviewData?> kv in map)
                {
                    if (kv.Value == null)
                    {
                        continue;
                    }
                    pUrl.Value = kv.Key;
                    pTs.Value = kv.Value.UpdatedAtMs;
                    // The whole preview object goes into json_payload. updated_at_ms repeats its
                    // timestamp as a separate column.
                    pJson.Value = JsonSerializer.Serialize(kv.Value, JsonOpts);
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
        TryDeleteFile(path);
    }



    /// <summary>
    /// tableName, keyCol and valCol are spliced into the SQL text because identifiers cannot be
    /// bound as parameters; only the key and the value are bound.
    /// </summary>
    private void MigrateLongMapFileUnsafe(SqliteConnection conn, string path, string tableName, string keyCol, string valCol)
    {
        Dictionary<string, long> map = ReadLegacyProtectedDictionaryUnsafe<long>(path);
        if (map.Count > 0)
        {
            using SqliteTransaction tx = conn.BeginTransaction();
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // On conflict the larger value wins. If the table holds 500 for a key and the file
                // holds 300, the row keeps 500, while a file value of 900 replaces it. Migrating
                // old data therefore never lowers a stored timestamp.
                cmd.CommandText = $"""
                                   INSERT INTO {tableName}({keyCol}, {valCol})
                                   VALUES ($k, $v)
                                   ON CONFLICT({keyCol}) DO UPDATE SET {valCol} = MAX({tableName}.{valCol}, excluded.{valCol})
                                   """;
                SqliteParameter pK = cmd.Parameters.Add("$k", SqliteType.Text);
                SqliteParameter pV = cmd.Parameters.Add("$v", SqliteType.Integer);

                foreach (KeyValuePair<string, long> kv in map)
                {
                    // Blank keys are skipped and the rest are trimmed. " a " and "a" therefore
                    // upsert the same row, which keeps the larger of their two values through MAX.
                    if (string.IsNullOrWhiteSpace(kv.Key))
                    {
                        continue;
                    }
                    pK.Value = kv.Key.Trim();
                    pV.Value = kv.Value;
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
        TryDeleteFile(path);
    }



    /// <summary>
    /// Entries with blank keys or false values are skipped, so only muted threads produce rows,
    /// each stored with muted = 1.
    /// </summary>
    private void MigrateMutedThreadsFileUnsafe(SqliteConnection conn, string path)
    {
        Dictionary<string, bool> map = ReadLegacyProtectedDictionaryUnsafe<bool>(path);
        if (map.Count > 0)
        {
            using SqliteTransaction tx = conn.BeginTransaction();
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                                  INSERT INTO muted_threads(thread_id, muted) VALUES ($k, $v)
                                  ON CONFLICT(thread_id) DO UPDATE SET muted = excluded.muted
                                  """;
                SqliteParameter pK = cmd.Parameters.Add("$k", SqliteType.Text);
                SqliteParameter pV = cmd.Parameters.Add("$v", SqliteType.Integer);

                foreach (KeyValuePair<string, bool> kv in map)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || !kv.Value)
                    {
                        continue;
                    }
                    // Keys are normalized by BuildThreadKey before storing. If that yields an
                    // empty string, the entry is dropped.
                    string normalized = BuildThreadKey(kv.Key);
                    if (string.IsNullOrEmpty(normalized))
                    {
                        continue;
                    }
                    pK.Value = normalized;
                    pV.Value = 1;
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
        TryDeleteFile(path);
    }



    /// <summary>
    /// Maps media keys to saved file paths. Both sides are trimmed, and a pair with either side
    /// blank is skipped, so " m1 " → " f.txt " is stored as m1 → f.txt.
    /// </summary>
    private void MigrateStringMapFileUnsafe(SqliteConnection conn, string path)
    {
        Dictionary<string, string> map = ReadLegacyProtectedDictionaryUnsafe<string>(path);
        if (map.Count > 0)
        {
            using SqliteTransaction tx = conn.BeginTransaction();
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                                  INSERT INTO downloaded_files(media_key, saved_path) VALUES ($k, $v)
                                  ON CONFLICT(media_key) DO UPDATE SET saved_path = excluded.saved_path
                                  """;
                SqliteParameter pK = cmd.Parameters.Add("$k", SqliteType.Text);
                SqliteParameter pV = cmd.Parameters.Add("$v", SqliteType.Text);

                foreach (KeyValuePair<string, string> kv in map)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                    {
                        continue;
                    }
                    pK.Value = kv.Key.Trim();
                    pV.Value = kv.Value.Trim();
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
        TryDeleteFile(path);
    }



    /// <summary>
    /// The legacy outbox holds one record per line. Each line is passed through UnprotectWalLine
    /// and parsed as an OutboxWalRecord. A later line for the same LocalTempId replaces an earlier
    /// one, so only the latest state of each send is kept.
    /// </summary>
    private void MigrateOutboxWalFileUnsafe(SqliteConnection conn, string path)
    {
        try
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            // Ordinal comparison keeps ids that differ only in case as separate sends.
            Dictionary<string, OutboxWalRecord> newest = new(StringComparer.Ordinal);
            int corrupt = 0;
            Exception? sample = null;
            foreach (string rawLine in lines)
            {
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    continue;
                }

                // A bad line is counted and the first exception kept as a sample, then the loop
                // continues. One corrupt line costs only its own record, and everything is
                // reported once through LogCorruptRowSummaryIfAny after the loop.
                try
                {
                    string plain = UnprotectWalLine(rawLine);
                    if (string.IsNullOrWhiteSpace(plain))
                    {
                        continue;
                    }

                    OutboxWalRecord? record = JsonSerializer.Deserialize<OutboxWalRecord>(plain, JsonOpts);
                    if (record == null || string.IsNullOrWhiteSpace(record.LocalTempId))
                    {
                        continue;
                    }

                    // For lines A (pending), B (pending), A (Sent), the map ends with A as Sent
                    // and B as pending.
                    newest[record.LocalTempId] = record;
                }
                catch (Exception ex)
                {
                    corrupt++;
                    sample ??= ex;
                }
            }

            LogCorruptRowSummaryIfAny("legacy_outbox_wal", corrupt, sample);

            // No transaction is opened when no usable record was read.
            if (newest.Count > 0)
            {
                using SqliteTransaction tx = conn.BeginTransaction();
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = """
                                      INSERT INTO outbox_wal(local_temp_id, created_at_utc, state, json_payload)
                                      VALUES ($id, $ts, $st, $json)
                                      ON CONFLICT(local_temp_id) DO UPDATE SET
                                          created_at_utc = excluded.created_at_utc,
                                          state = excluded.state,
                                          json_payload = excluded.json_payload
                                      """;
                    SqliteParameter pId = cmd.Parameters.Add("$id", SqliteType.Text);
                    SqliteParameter pTs = cmd.Parameters.Add("$ts", SqliteType.Integer);
                    SqliteParameter pSt = cmd.Parameters.Add("$st", SqliteType.Integer);
                    SqliteParameter pJson = cmd.Parameters.Add("$json", SqliteType.Text);

                    foreach (OutboxWalRecord r in newest.Values)
                    {
                        // Sent records are not written. Because the map holds each id's latest
                        // line, an id whose last line is Sent leaves no row, even if its earlier
                        // lines were pending.
                        if (r.State == MessageDeliveryState.Sent)
                        {
                            continue;
                        }
                        pId.Value = r.LocalTempId;
                        // Stored as UTC ticks so every row uses the same reference. A Local value
                        // is converted first, and ToUniversalTime treats an Unspecified value as
                        // local.
                        pTs.Value = r.CreatedAtUtc.ToUniversalTime().Ticks;
                        pSt.Value = (int)r.State;
                        pJson.Value = JsonSerializer.Serialize(r, JsonOpts);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            // Reached only when reading and committing succeeded, so a logged failure keeps the
            // file for a later pass.
            TryDeleteFile(path);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Error("storage", "Legacy outbox WAL migration commit failed", ex);
        }
    }


    /// <summary>
    /// Test helper that runs the given SQL under _ioLock and returns one string per row. It reads
    /// column 3 when the result has at least four columns, otherwise column 0, and NULL becomes an
    /// empty string. A six-column row yields its fourth value; a one-column row yields its only
    /// value.
    /// </summary>
    internal async Task<List<string>> QueryDiagnosticsColumnForTestsAsync(string sql)
    {
        await AcquireIoLockOffUiAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureConnectionUnsafe();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            List<string> results = new();
            using SqliteDataReader reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                int col = reader.FieldCount >= 4 ? 3 : 0;
                results.Add(reader.IsDBNull(col) ? string.Empty : Convert.ToString(reader.GetValue(col)) ?? string.Empty);
            }
            return results;
        }
        finally
        {
            _ioLock.Release();
        }
    }


    /// <summary>
    /// Test helper that executes the given SQL as-is under _ioLock, the lock LoadTranslationsAsync
    /// also takes, so the two are serialized.
    /// </summary>
    internal async Task ExecuteRawSqlForTestsAsync(string sql)
    {
        await AcquireIoLockOffUiAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureConnectionUnsafe();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    // ----- Translations -----



    public async Task<Dictionary<string, CachedChatTranslationRecord>> LoadTranslationsAsync()
    {
        // While a legacy translations file remains, the read takes the lock so the migration and
        // the query that follows run as one step. Otherwise the pooled read path below is used.
        if (File.Exists(LegacyTranslationsPath))
        {
            // The account epoch is sampled before waiting for the lock. If the engine was disposed
            // or the epoch changed while waiting, the call throws OperationCanceledException
            // instead of continuing.
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                {
                    throw new OperationCanceledException("Account switched.");
                }
                SqliteConnection conn = EnsureConnectionUnsafe();
                // Checked again under the lock because another caller may have migrated and
                // deleted the file between the first check and acquiring the lock.
                if (File.Exists(LegacyTranslationsPath))
                {
                    MigrateTranslationsFileUnsafe(conn, LegacyTranslationsPath);
                }
                return await QueryTranslationsUnsafeAsync(conn).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return new Dictionary<string, CachedChatTranslationRecord>(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        // With no legacy file there is nothing to migrate, so the query runs through
        // ExecuteReadPooledAsync with the same error handling.
        try
        {
            return await ExecuteReadPooledAsync(
                (conn, _) => QueryTranslationsUnsafeAsync(conn),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return new Dictionary<string, CachedChatTranslationRecord>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Loads every translation row into a map keyed by cache_key with case-insensitive comparison.
    /// If two stored keys differ only in case, the row read later overwrites the earlier one.
    /// </summary>
    private static async Task<Dictionary<string, CachedChatTranslationRecord>> QueryTranslationsUnsafeAsync(SqliteConnection conn)
    {
        Dictionary<string, CachedChatTranslationRecord> result = new(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = """
                          SELECT cache_key, message_id, target_lang, source_text_hash, detected_lang, translated_text, updated_at_ms
                          FROM translations
                          """;
        using SqliteDataReader reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            string ck = reader.GetString(0);
            result[ck] = new CachedChatTranslationRecord
            {
                MessageId = reader.GetInt64(1),
                TargetLang = reader.GetString(2),
                SourceTextHash = reader.GetString(3),
                DetectedLang = reader.GetString(4),
                TranslatedText = reader.GetString(5),
                UpdatedAtMs = reader.GetInt64(6),
            };
        }
        return result;
    }

    /// <summary>
    /// Returns null for a record that cannot be cached: a null record, a non-positive MessageId,
    /// blank TranslatedText, or a language that ends up blank. The language is NormalizeLangTag's
    /// result; when that is null, it is the trimmed lowercase input, so " PT " becomes "pt".
    /// </summary>
    private static (string key, CachedChatTranslationRecord rec)? SanitizeTranslationRecord(CachedChatTranslationRecord? record)
    {
        if (record == null || record.MessageId <= 0 || string.IsNullOrWhiteSpace(record.TranslatedText))
        {
            return null;
        }
        string lang = ChatTranslationService.NormalizeLangTag(record.TargetLang) ?? (record.TargetLang ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(lang))
        {
            return null;
        }
        string key = BuildTranslationCacheKey(record.MessageId, lang);
        // A non-positive timestamp is replaced with the current time, so a record with UpdatedAtMs
        // 0 is stored as updated now rather than at zero.
        long ts = record.UpdatedAtMs > 0 ? record.UpdatedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A new record is built instead of changing the input. Null hash and detected language
        // become empty strings, so this path never writes NULL into columns that
        // QueryTranslationsUnsafeAsync reads with GetString.
        CachedChatTranslationRecord rec = new()
        {
            MessageId = record.MessageId,
            TargetLang = lang,
            SourceTextHash = record.SourceTextHash ?? string.Empty,
            DetectedLang = record.DetectedLang ?? string.Empty,
            TranslatedText = record.TranslatedText,
            UpdatedAtMs = ts,
        };
        return (key, rec);
    }

    /// <summary>
    /// A null record is ignored; otherwise the record goes through the batch save as a one-element
    /// array.
    /// </summary>
    public Task SaveTranslationAsync(CachedChatTranslationRecord record)
    {
        return record == null ? Task.CompletedTask : SaveTranslationsBatchAsync(new[] { record });
    }
}
