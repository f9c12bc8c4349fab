/*
 * Caches message translations and web link previews in the SQLite database, and removes rows whose
 * scope value is not in an allowed set. Each public write reads _accountEpoch before waiting on
 * _ioLock. After it gets the lock, it quits if the engine was disposed or the epoch changed, so
 * work queued for one account never lands in another account's database. A translation save or
 * prune runs the upsert, the size trim and the search-index rebuild in one transaction, so the
 * index rows for every touched message commit together with the translations. Link previews are
 * stored as JSON keyed by normalized URL and trimmed to the newest entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class TdStorageEngine
{
    /// <summary>
    /// Upserts a batch of translations, trims the table to MaxCachedTranslations and rebuilds the
    /// search-index rows of every affected message, all in one commit. If any step throws, the
    /// transaction is disposed without Commit, so none of the batch is kept.
    /// </summary>
    public async Task SaveTranslationsBatchAsync(IEnumerable<CachedChatTranslationRecord> records)
    {
        if (records == null) return;
        // Records that SanitizeTranslationRecord rejects (null result) are dropped here. An
        // all-rejected or empty batch returns before the lock is ever taken.
        var valid = new List<(string Key, CachedChatTranslationRecord Record)>();
        foreach (var r in records)
        {
            var t = SanitizeTranslationRecord(r);
            if (t != null) valid.Add(t.Value);
        }
        if (valid.Count == 0) return;

        // The epoch is captured before the possibly long wait for the lock. If an account switch
        // bumps it meanwhile, the check after the lock drops this batch instead of writing it into
        // the new account's database.
        var entryEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            if (Volatile.Read(ref _accountEpoch) != entryEpoch) return;

            var conn = EnsureConnectionUnsafe();
            using var tx = conn.BeginTransaction();
            // Collects every message_id whose translations changed or were pruned, because only
            // those messages need their index rows rebuilt.
            var touchedMessageIds = new HashSet<long>();

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO translations(cache_key, message_id, target_lang, source_text_hash, detected_lang, translated_text, updated_at_ms)
VALUES ($key, $mid, $lang, $hash, $det, $txt, $ts)
ON CONFLICT(cache_key) DO UPDATE SET
    message_id = excluded.message_id,
    target_lang = excluded.target_lang,
    source_text_hash = excluded.source_text_hash,
    detected_lang = excluded.detected_lang,
    translated_text = excluded.translated_text,
    updated_at_ms = excluded.updated_at_ms";

                // The parameters are created once and only their values change per row, so the
                // whole batch reuses one command. If two records share a key, the later one
                // overwrites the earlier through ON CONFLICT.
                var pKey = cmd.Parameters.Add("$key", SqliteType.Text);
                var pMid = cmd.Parameters.Add("$mid", SqliteType.Integer);
                var pLang = cmd.Parameters.Add("$lang", SqliteType.Text);
                var pHash = cmd.Parameters.Add("$hash", SqliteType.Text);
                var pDet = cmd.Parameters.Add("$det", SqliteType.Text);
                var pTxt = cmd.Parameters.Add("$txt", SqliteType.Text);
                var pTs = cmd.Parameters.Add("$ts", SqliteType.Integer);

                foreach (var (key, rec) in valid)
                {
                    pKey.Value = key;
                    pMid.Value = rec.MessageId;
                    pLang.Value = rec.TargetLang;
                    pHash.Value = rec.SourceTextHash;
                    pDet.Value = rec.DetectedLang;
                    pTxt.Value = rec.TranslatedText;
                    pTs.Value = rec.UpdatedAtMs;
                    cmd.ExecuteNonQuery();
                    touchedMessageIds.Add(rec.MessageId);
                }
            }

            // Trimming can delete translations of messages outside this batch, so their ids are
            // added too. Otherwise their index rows would keep text that no longer exists.
            foreach (var mid in PruneTranslationsUnsafe(conn, tx, MaxCachedTranslations))
                touchedMessageIds.Add(mid);
            // The index is rebuilt after the trim so it reflects the final state of the
            // translations table, not the state right after the upserts.
            SyncFtsTranslationsForMessageIdsUnsafe(conn, tx, touchedMessageIds);
            tx.Commit();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"TdStorageEngine SaveTranslations failed: {ex.Message}");
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Trims translations to maxEntries on its own, using the same lock, epoch check and single
    /// transaction as the batch save. Failures are only written to debug output.
    /// </summary>
    public async Task PruneTranslationsAsync(int maxEntries = MaxCachedTranslations)
    {
        var entryEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            if (Volatile.Read(ref _accountEpoch) != entryEpoch) return;

            var conn = EnsureConnectionUnsafe();
            using var tx = conn.BeginTransaction();
            var removed = PruneTranslationsUnsafe(conn, tx, maxEntries);
            // Only messages that lost a translation are reindexed; when nothing was over the cap
            // the index is left untouched.
            if (removed.Count > 0)
                SyncFtsTranslationsForMessageIdsUnsafe(conn, tx, removed);
            tx.Commit();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Prune translations: {ex.Message}");
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Deletes every translation beyond the newest maxEntries and returns the message_ids of the
    /// deleted rows. Callers in this file run it only while holding _ioLock and inside their open
    /// transaction.
    /// </summary>
    private static HashSet<long> PruneTranslationsUnsafe(
        SqliteConnection conn,
        SqliteTransaction tx,
        int maxEntries)
    {
        // A negative limit is treated as zero, which makes every row eligible for deletion.
        var cap = Math.Max(0, maxEntries);
        var touchedMessageIds = new HashSet<long>();
        var keysToDelete = new List<string>();
        using (var listCmd = conn.CreateCommand())
        {
            listCmd.Transaction = tx;
            // Rows are ranked newest first, and ties are broken by cache_key ignoring case, so the
            // cut is deterministic. LIMIT -1 means no limit in SQLite, so OFFSET $cap returns
            // exactly the rows past the cap: with 1,200 rows and a cap of 1,000, the 200 oldest
            // come back.
            listCmd.CommandText = @"SELECT cache_key, message_id
FROM translations
ORDER BY updated_at_ms DESC, cache_key COLLATE NOCASE ASC
LIMIT -1 OFFSET $cap";
            listCmd.Parameters.AddWithValue("$cap", cap);
            using var r = listCmd.ExecuteReader();
            while (r.Read())
            {
                keysToDelete.Add(r.GetString(0));
                touchedMessageIds.Add(r.GetInt64(1));
            }
        }

        // Nothing beyond the cap returns an empty set, which tells PruneTranslationsAsync to skip
        // reindexing.
        if (keysToDelete.Count == 0) return touchedMessageIds;
        using var delCmd = conn.CreateCommand();
        delCmd.Transaction = tx;
        delCmd.CommandText = "DELETE FROM translations WHERE cache_key = $k";
        var pK = delCmd.Parameters.Add("$k", SqliteType.Text);
        foreach (var k in keysToDelete)
        {
            pK.Value = k;
            delCmd.ExecuteNonQuery();
        }
        return touchedMessageIds;
    }

    /// <summary>
    /// Rebuilds the messages_fts and messages_fts_words rows for the given message ids. Each id
    /// gets its current plain content plus all of its remaining translations joined into one
    /// translated_text value.
    /// </summary>
    private static void SyncFtsTranslationsForMessageIdsUnsafe(
        SqliteConnection conn,
        SqliteTransaction tx,
        IEnumerable<long> messageIds)
    {
        // Ids of zero or less are ignored and duplicates are removed, so every message is read and
        // reindexed once.
        var ids = messageIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return;

        // Ids are processed 400 at a time to keep each IN list bounded. Each id falls in exactly
        // one chunk, so all of a message's translations are read by the same query.
        const int chunkSize = 400;
        var latestTranslated = new Dictionary<long, string>();
        var rows = new List<(long Rid, string ThreadId, string MessageKey, long MessageId,
            string PlainContent, string SenderToken, string FileNameToken, string ReplyText, int IsDeleted, int IsCall)>();

        foreach (var chunk in ChunkLongIds(ids, chunkSize))
        {
            // The list is built from long values only, so it holds nothing but digits, minus signs
            // and commas.
            var idList = string.Join(",", chunk);
            using (var tCmd = conn.CreateCommand())
            {
                tCmd.Transaction = tx;
                // Newest first matters for the join below. If message 7 has a translation saved at
                // 200 ms and another at 100 ms, its index text becomes the newer text, a newline,
                // then the older text.
                tCmd.CommandText = $"SELECT message_id, translated_text FROM translations WHERE message_id IN ({idList}) ORDER BY updated_at_ms DESC";
                using var tr = tCmd.ExecuteReader();
                while (tr.Read())
                {
                    var mid = tr.GetInt64(0);
                    var txt = tr.GetString(1);
                    if (string.IsNullOrWhiteSpace(txt)) continue;
                    // Blank translations are skipped, so a message whose only translations are
                    // blank gets an empty translated_text.
                    if (latestTranslated.TryGetValue(mid, out var prev))
                        latestTranslated[mid] = prev + "\n" + txt;
                    else
                        latestTranslated[mid] = txt;
                }
            }

            using (var mCmd = conn.CreateCommand())
            {
                mCmd.Transaction = tx;
                mCmd.CommandText = $@"SELECT rowid, thread_id, message_key, message_id, plain_content, sender, file_name, reply_text, is_deleted, is_call
FROM messages
WHERE message_id IN ({idList})";
                using var mr = mCmd.ExecuteReader();
                while (mr.Read())
                {
                    rows.Add((
                        mr.GetInt64(0),
                        mr.GetString(1),
                        mr.GetString(2),
                        mr.GetInt64(3),
                        mr.GetString(4),
                        mr.GetString(5),
                        mr.GetString(6),
                        mr.GetString(7),
                        mr.GetInt32(8),
                        mr.GetInt32(9)));
                }
            }
        }

        // Translations whose message_id matches no row in messages have nothing to index, so the
        // method ends here.
        if (rows.Count == 0) return;

        // Old index rows are deleted for every matching message, including deleted and call
        // messages. This means they also drop out of both indexes when they are not reinserted
        // below.
        using (var delFts = conn.CreateCommand())
        {
            delFts.Transaction = tx;
            delFts.CommandText = "DELETE FROM messages_fts WHERE rowid = $rid";
            var pR = delFts.Parameters.Add("$rid", SqliteType.Integer);
            foreach (var r in rows)
            {
                pR.Value = r.Rid;
                delFts.ExecuteNonQuery();
            }
        }

        using (var delWords = conn.CreateCommand())
        {
            delWords.Transaction = tx;
            delWords.CommandText = "DELETE FROM messages_fts_words WHERE rowid = $rid";
            var pR2 = delWords.Parameters.Add("$rid", SqliteType.Integer);
            foreach (var r in rows)
            {
                pR2.Value = r.Rid;
                delWords.ExecuteNonQuery();
            }
        }

        // Both index tables reuse the rowid of the messages row and receive identical values, so a
        // search hit in either table maps back to the same message.
        using var insFts = conn.CreateCommand();
        insFts.Transaction = tx;
        insFts.CommandText = @"INSERT INTO messages_fts(rowid, thread_id, message_key, message_id, plain_content, translated_text, sender, file_name, reply_text)
VALUES ($rid, $tid, $mkey, $mid, $plain, $trans, $sender, $fname, $reply)";
        var p1 = insFts.Parameters.Add("$rid", SqliteType.Integer);
        var p2 = insFts.Parameters.Add("$tid", SqliteType.Text);
        var p3 = insFts.Parameters.Add("$mkey", SqliteType.Text);
        var p4 = insFts.Parameters.Add("$mid", SqliteType.Integer);
        var p5 = insFts.Parameters.Add("$plain", SqliteType.Text);
        var p6 = insFts.Parameters.Add("$trans", SqliteType.Text);
        var p7 = insFts.Parameters.Add("$sender", SqliteType.Text);
        var p8 = insFts.Parameters.Add("$fname", SqliteType.Text);
        var p9 = insFts.Parameters.Add("$reply", SqliteType.Text);

        using var insWords = conn.CreateCommand();
        insWords.Transaction = tx;
        insWords.CommandText = @"INSERT INTO messages_fts_words(rowid, thread_id, message_key, message_id, plain_content, translated_text, sender, file_name, reply_text)
VALUES ($rid, $tid, $mkey, $mid, $plain, $trans, $sender, $fname, $reply)";
        var w1 = insWords.Parameters.Add("$rid", SqliteType.Integer);
        var w2 = insWords.Parameters.Add("$tid", SqliteType.Text);
        var w3 = insWords.Parameters.Add("$mkey", SqliteType.Text);
        var w4 = insWords.Parameters.Add("$mid", SqliteType.Integer);
        var w5 = insWords.Parameters.Add("$plain", SqliteType.Text);
        var w6 = insWords.Parameters.Add("$trans", SqliteType.Text);
        var w7 = insWords.Parameters.Add("$sender", SqliteType.Text);
        var w8 = insWords.Parameters.Add("$fname", SqliteType.Text);
        var w9 = insWords.Parameters.Add("$reply", SqliteType.Text);

        foreach (var row in rows)
        {
            // Deleted messages and calls stay out of the index; their old rows were already
            // removed above.
            if (row.IsDeleted != 0 || row.IsCall != 0) continue;
            // Every messages row that shares this message_id gets the same joined translation
            // text; a message with no remaining translation gets an empty string.
            var trans = latestTranslated.TryGetValue(row.MessageId, out var t) ? t : string.Empty;

            p1.Value = row.Rid;
            p2.Value = row.ThreadId;
            p3.Value = row.MessageKey;
            p4.Value = row.MessageId;
            p5.Value = row.PlainContent;
            p6.Value = trans;
            p7.Value = row.SenderToken;
            p8.Value = row.FileNameToken;
            p9.Value = row.ReplyText;
            insFts.ExecuteNonQuery();

            w1.Value = row.Rid;
            w2.Value = row.ThreadId;
            w3.Value = row.MessageKey;
            w4.Value = row.MessageId;
            w5.Value = row.PlainContent;
            w6.Value = trans;
            w7.Value = row.SenderToken;
            w8.Value = row.FileNameToken;
            w9.Value = row.ReplyText;
            insWords.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns all stored previews keyed by normalized URL, ignoring case. Account switch or
    /// disposal surfaces as OperationCanceledException; any other failure yields an empty
    /// dictionary.
    /// </summary>
    public async Task<Dictionary<string, DiscussLinkPreviewData>> LoadLinkPreviewsAsync()
    {
        // When the legacy previews file exists, loading takes the exclusive IO lock so the file
        // can be migrated into the table before reading. Otherwise the read goes through the
        // pooled read path.
        if (File.Exists(LegacyLinkPreviewsPath))
        {
            var entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed) throw new OperationCanceledException("Account switched.");
                // Unlike the save methods, which return quietly, a load interrupted by disposal or
                // an account switch throws. Callers can therefore tell a cancelled load from an
                // empty cache.
                if (Volatile.Read(ref _accountEpoch) != entryEpoch) throw new OperationCanceledException("Account switched.");

                var conn = EnsureConnectionUnsafe();
                // The file is checked again under the lock because another caller may have
                // migrated it while this one waited.
                if (File.Exists(LegacyLinkPreviewsPath))
                    MigrateLinkPreviewsFileUnsafe(conn, LegacyLinkPreviewsPath);

                // The query runs on the same connection and under the same lock as the migration,
                // so it already sees the migrated rows.
                return await QueryLinkPreviewsUnsafeAsync(conn).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"TdStorageEngine LoadLinkPreviews failed: {ex.Message}");
                return new Dictionary<string, DiscussLinkPreviewData>(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        try
        {
            // The common path reads on a pooled connection without taking _ioLock.
            return await ExecuteReadPooledAsync<Dictionary<string, DiscussLinkPreviewData>>((conn, cancellationToken) =>
                QueryLinkPreviewsUnsafeAsync(conn)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"TdStorageEngine LoadLinkPreviews failed: {ex.Message}");
            return new Dictionary<string, DiscussLinkPreviewData>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reads every row of link_previews and keeps only payloads that deserialize and have
    /// HasPreview set.
    /// </summary>
    private static async Task<Dictionary<string, DiscussLinkPreviewData>> QueryLinkPreviewsUnsafeAsync(SqliteConnection conn)
        {
            // Keys compare without regard to case, so URLs that differ only in case collapse to
            // whichever row is read last.
            var result = new Dictionary<string, DiscussLinkPreviewData>(StringComparer.OrdinalIgnoreCase);
            var corruptRows = 0;
            Exception firstCorruptEx = null;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT normalized_url, json_payload FROM link_previews";
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var key = reader.GetString(0);
                var json = reader.GetString(1);
                try
                {
                    // A row that fails to deserialize is counted and skipped rather than aborting
                    // the load, so one bad payload does not hide the others.
                    var rec = JsonSerializer.Deserialize<DiscussLinkPreviewData>(json, JsonOpts);
                    if (rec != null && rec.HasPreview)
                        result[key] = rec;
                }
                catch (Exception ex)
                {
                    corruptRows++;
                    firstCorruptEx ??= ex;
                }
            }

            // Corrupt rows are reported once as a count with the first exception, instead of one
            // log line per row.
            LogCorruptRowSummaryIfAny("link_preview", corruptRows, firstCorruptEx);
            return result;
        }

    /// <summary>
    /// Normalizes a batch of previews, upserts them as JSON keyed by normalized URL, then deletes
    /// all but the newest maxEntries rows in the same transaction.
    /// </summary>
    public async Task SaveLinkPreviewsBatchAsync(IEnumerable<DiscussLinkPreviewData> records, int maxEntries = 500)
    {
        if (records == null) return;
        var valid = new List<(string Key, DiscussLinkPreviewData Record)>();
        foreach (var rec in records)
        {
            if (rec == null || !rec.HasPreview || string.IsNullOrWhiteSpace(rec.Url)) continue;
            // A supplied NormalizedUrl is trusted as the key; otherwise the key is derived from
            // Url. Records that still end up with a blank key are skipped.
            var key = !string.IsNullOrWhiteSpace(rec.NormalizedUrl)
                ? rec.NormalizedUrl
                : LinkPreviewService.NormalizeUrlKey(rec.Url);
            if (string.IsNullOrWhiteSpace(key)) continue;
            // A missing or non-positive timestamp is replaced with the current time, so the prune
            // below treats the preview as fresh.
            var updated = rec.UpdatedAtMs > 0
                ? rec.UpdatedAtMs
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A new object is built rather than storing the caller's instance. Text fields become
            // non-null, Kind defaults to "web", Accent to "blue", CanonicalUrl to the trimmed Url,
            // and MetaChips keeps at most the first three non-blank chips.
            var sanitized = new DiscussLinkPreviewData
            {
                Url = rec.Url.Trim(),
                NormalizedUrl = key,
                CanonicalUrl = string.IsNullOrWhiteSpace(rec.CanonicalUrl) ? rec.Url.Trim() : rec.CanonicalUrl.Trim(),
                Kind = string.IsNullOrWhiteSpace(rec.Kind) ? "web" : rec.Kind.Trim(),
                SiteName = rec.SiteName ?? string.Empty,
                Badge = rec.Badge ?? string.Empty,
                Accent = string.IsNullOrWhiteSpace(rec.Accent) ? "blue" : rec.Accent.Trim(),
                Title = rec.Title ?? string.Empty,
                Description = rec.Description ?? string.Empty,
                ImageUrl = rec.ImageUrl ?? string.Empty,
                MetaChips = rec.MetaChips?.Where(c => !string.IsNullOrWhiteSpace(c)).Take(3).ToList() ?? new List<string>(),
                HasPreview = rec.HasPreview,
                UpdatedAtMs = updated
            };
            valid.Add((key, sanitized));
        }
        if (valid.Count == 0) return;

        // Same epoch and disposal guard as the translation save: a batch that outlived an account
        // switch is dropped.
        var entryEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            if (Volatile.Read(ref _accountEpoch) != entryEpoch) return;

            var conn = EnsureConnectionUnsafe();
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO link_previews(normalized_url, updated_at_ms, json_payload)
VALUES ($url, $ts, $json)
ON CONFLICT(normalized_url) DO UPDATE SET
    updated_at_ms = excluded.updated_at_ms,
    json_payload = excluded.json_payload";

                var pUrl = cmd.Parameters.Add("$url", SqliteType.Text);
                var pTs = cmd.Parameters.Add("$ts", SqliteType.Integer);
                var pJson = cmd.Parameters.Add("$json", SqliteType.Text);

                foreach (var (key, rec) in valid)
                {
                    pUrl.Value = key;
                    pTs.Value = rec.UpdatedAtMs;
                    pJson.Value = JsonSerializer.Serialize(rec, JsonOpts);
                    cmd.ExecuteNonQuery();
                }
            }

            // The trim covers the whole table, so a just-saved preview with an old UpdatedAtMs can
            // be removed in the same commit. A cap of zero makes the LIMIT 0 subquery empty and
            // deletes every row.
            var cap = Math.Max(0, maxEntries);
            using (var prune = conn.CreateCommand())
            {
                prune.Transaction = tx;
                // Keeps the cap newest rows, breaking timestamp ties by URL ignoring case. With
                // 520 rows and the default cap of 500, the 20 oldest are deleted.
                prune.CommandText = @"DELETE FROM link_previews
WHERE normalized_url NOT IN (
    SELECT normalized_url
    FROM link_previews
    ORDER BY updated_at_ms DESC, normalized_url COLLATE NOCASE ASC
    LIMIT $cap
)";
                prune.Parameters.AddWithValue("$cap", cap);
                prune.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"TdStorageEngine SavePreviews failed: {ex.Message}");
        }
        finally
        {
            _ioLock.Release();
        }
    }

    private readonly partial record struct PooledReadConnection(
        SqliteConnection Connection,
        long Epoch,
        string DatabasePath);

    /// <summary>
    /// Deletes every row of table whose col value is not in state.allowedScopeHashes. It runs on
    /// the connection and transaction carried in tx, so the deletions commit or roll back with the
    /// rest of that cleanup.
    /// </summary>
    private static void RemoveOrphanRows(
        string table,
        string col,
        ref AllowedScopeCleanupState state,
        ref AllowedScopeTransactionState tx)
    {
        // All distinct values are read, and the reader is closed, before any DELETE runs on the
        // same table.
        var keysInDb = new List<string>();
        using (var listCmd = tx.conn.CreateCommand())
        {
            listCmd.Transaction = tx.tx;
            listCmd.CommandText = $"SELECT DISTINCT {col} FROM {table}";
            using var r = listCmd.ExecuteReader();
            while (r.Read()) keysInDb.Add(r.GetString(0));
        }

        using var delCmd = tx.conn.CreateCommand();
        delCmd.Transaction = tx.tx;
        delCmd.CommandText = $"DELETE FROM {table} WHERE {col} = $k";
        var pK = delCmd.Parameters.Add("$k", SqliteType.Text);
        foreach (var k in keysInDb)
        {
            // Values found in the allowed set are left alone. Each disallowed value costs one
            // DELETE, which removes all rows carrying that value.
            if (!state.allowedScopeHashes.Contains(k))
            {
                pK.Value = k;
                delCmd.ExecuteNonQuery();
            }
        }
    }
}
