using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json.Serialization;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Automation;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class TdStorageEngine : IDisposable
{
    /// <summary>
    /// Brings an open connection's schema up to date; every step checks before it acts, so it can
    /// run on each open of a new or an old file. The order matters: kv_meta and the base tables
    /// must exist before the flag reads and column probes, and the probed columns must exist before
    /// the partial index that uses one of them.
    /// </summary>
    void EnsureSchemaUnsafe(SqliteConnection conn)
    {
        using (var command = conn.CreateCommand())
        {
            // Every statement uses IF NOT EXISTS or INSERT OR IGNORE, so rerunning on an existing
            // file changes nothing. CREATE TABLE IF NOT EXISTS leaves an older table as it was,
            // which is why missing columns are added separately below. The copy into
            // pinned_messages_v2 runs only while v2 has no rows at all and skips message_id 0 or
            // below; v2 keys on (thread_id, message_id), so one thread can hold several pins,
            // where pinned_messages held one per thread. The unique index on recent_searches
            // lowercases its text fields, so entries that differ only in case collide.
            command.CommandText = """
CREATE TABLE IF NOT EXISTS kv_meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS projects (
    sort_order INTEGER PRIMARY KEY,
    json_payload TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS dialogs (
    scope_key TEXT NOT NULL,
    thread_id TEXT NOT NULL,
    sort_order INTEGER NOT NULL,
    last_message_time INTEGER NOT NULL,
    json_payload TEXT NOT NULL,
    PRIMARY KEY (scope_key, thread_id)
);
CREATE INDEX IF NOT EXISTS idx_dialogs_thread ON dialogs(thread_id, last_message_time DESC);

CREATE TABLE IF NOT EXISTS members (
    scope_key TEXT NOT NULL,
    sort_order INTEGER NOT NULL,
    json_payload TEXT NOT NULL,
    PRIMARY KEY (scope_key, sort_order)
);

CREATE TABLE IF NOT EXISTS schedule_tasks (
    project_key TEXT NOT NULL,
    sort_order INTEGER NOT NULL,
    json_payload TEXT NOT NULL,
    PRIMARY KEY (project_key, sort_order)
);

CREATE TABLE IF NOT EXISTS messages (
    thread_id TEXT NOT NULL,
    message_key TEXT NOT NULL,
    message_id INTEGER NOT NULL,
    created_at INTEGER NOT NULL,
    sort_order INTEGER NOT NULL,
    sender TEXT NOT NULL,
    message_type TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    is_call INTEGER NOT NULL DEFAULT 0,
    has_url INTEGER NOT NULL DEFAULT 0,
    has_linked_drawing INTEGER NOT NULL DEFAULT 0,
    file_name TEXT NOT NULL DEFAULT '',
    plain_content TEXT NOT NULL DEFAULT '',
    reply_text TEXT NOT NULL DEFAULT '',
    json_payload TEXT NOT NULL,
    PRIMARY KEY (thread_id, message_key)
);
CREATE INDEX IF NOT EXISTS idx_messages_thread_order ON messages(thread_id, sort_order ASC);
CREATE INDEX IF NOT EXISTS idx_messages_id ON messages(message_id);
CREATE INDEX IF NOT EXISTS idx_messages_created_desc ON messages(created_at DESC, message_id DESC);
CREATE INDEX IF NOT EXISTS idx_messages_type_created ON messages(message_type, created_at DESC);
CREATE INDEX IF NOT EXISTS idx_messages_thread_nocase_order ON messages(thread_id COLLATE NOCASE, sort_order DESC);
CREATE INDEX IF NOT EXISTS idx_messages_thread_nocase_created ON messages(thread_id COLLATE NOCASE, created_at DESC, message_id DESC);

CREATE TABLE IF NOT EXISTS translations (
    cache_key TEXT PRIMARY KEY,
    message_id INTEGER NOT NULL,
    target_lang TEXT NOT NULL,
    source_text_hash TEXT NOT NULL,
    detected_lang TEXT NOT NULL,
    translated_text TEXT NOT NULL,
    updated_at_ms INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_translations_mid ON translations(message_id);
CREATE INDEX IF NOT EXISTS idx_translations_updated ON translations(updated_at_ms DESC);

CREATE TABLE IF NOT EXISTS link_previews (
    normalized_url TEXT PRIMARY KEY,
    updated_at_ms INTEGER NOT NULL,
    json_payload TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_link_previews_updated ON link_previews(updated_at_ms DESC);

CREATE TABLE IF NOT EXISTS cleared_cutoffs (
    thread_id TEXT PRIMARY KEY,
    cleared_at_ms INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS deleted_dialogs (
    dialog_key TEXT PRIMARY KEY,
    deleted_at_ms INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS muted_threads (
    thread_id TEXT PRIMARY KEY,
    muted INTEGER NOT NULL,
    muted_until_ms INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS downloaded_files (
    media_key TEXT PRIMARY KEY,
    saved_path TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS outbox_wal (
    local_temp_id TEXT PRIMARY KEY,
    created_at_utc INTEGER NOT NULL,
    state INTEGER NOT NULL,
    json_payload TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS bookmarked_messages (
    thread_id TEXT NOT NULL COLLATE NOCASE,
    message_id INTEGER NOT NULL,
    bookmarked_at_ms INTEGER NOT NULL,
    PRIMARY KEY (thread_id, message_id)
);
CREATE INDEX IF NOT EXISTS idx_bookmarked_messages_time ON bookmarked_messages(bookmarked_at_ms DESC);

CREATE TABLE IF NOT EXISTS pinned_messages (
    thread_id TEXT PRIMARY KEY COLLATE NOCASE,
    message_id INTEGER NOT NULL,
    pinned_at_ms INTEGER NOT NULL,
    message_json TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS idx_pinned_messages_time ON pinned_messages(pinned_at_ms DESC);

CREATE TABLE IF NOT EXISTS pinned_messages_v2 (
    thread_id TEXT NOT NULL COLLATE NOCASE,
    message_id INTEGER NOT NULL,
    pinned_at_ms INTEGER NOT NULL,
    message_json TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (thread_id, message_id)
);
CREATE INDEX IF NOT EXISTS idx_pinned_messages_v2_time ON pinned_messages_v2(pinned_at_ms ASC);

INSERT OR IGNORE INTO pinned_messages_v2(thread_id, message_id, pinned_at_ms, message_json)
SELECT thread_id, message_id, pinned_at_ms, message_json
FROM pinned_messages
WHERE message_id > 0
  AND NOT EXISTS (SELECT 1 FROM pinned_messages_v2 LIMIT 1);

CREATE TABLE IF NOT EXISTS pinned_dialogs (
    thread_id TEXT PRIMARY KEY COLLATE NOCASE,
    pinned_at_ms INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_pinned_dialogs_time ON pinned_dialogs(pinned_at_ms DESC);

CREATE TABLE IF NOT EXISTS thread_drafts (
    thread_id TEXT PRIMARY KEY COLLATE NOCASE,
    draft_text TEXT NOT NULL,
    updated_at_ms INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_thread_drafts_time ON thread_drafts(updated_at_ms DESC);

CREATE TABLE IF NOT EXISTS message_reminders (
    id TEXT PRIMARY KEY,
    thread_id TEXT NOT NULL,
    message_id INTEGER NOT NULL DEFAULT 0,
    project_file TEXT NOT NULL DEFAULT '',
    task_id TEXT NOT NULL DEFAULT '',
    wbs TEXT NOT NULL DEFAULT '',
    thread_title TEXT NOT NULL DEFAULT '',
    sender_name TEXT NOT NULL DEFAULT '',
    preview_text TEXT NOT NULL DEFAULT '',
    note TEXT NOT NULL DEFAULT '',
    due_utc_ms INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'pending',
    created_utc_ms INTEGER NOT NULL,
    updated_utc_ms INTEGER NOT NULL DEFAULT 0,
    notified_utc_ms INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_message_reminders_status_due
    ON message_reminders (status, due_utc_ms ASC);

CREATE TABLE IF NOT EXISTS field_progress_outbox (
    id TEXT PRIMARY KEY,
    thread_id TEXT NOT NULL DEFAULT '',
    project_file TEXT NOT NULL DEFAULT '',
    task_id TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL DEFAULT 'queued',
    retry_count INTEGER NOT NULL DEFAULT 0,
    created_utc_ms INTEGER NOT NULL,
    updated_utc_ms INTEGER NOT NULL,
    next_retry_utc_ms INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NOT NULL DEFAULT '',
    json_payload TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_field_progress_outbox_status_created
    ON field_progress_outbox (status, created_utc_ms ASC);

CREATE TABLE IF NOT EXISTS recent_searches (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    scope TEXT NOT NULL,
    query_text TEXT NOT NULL,
    sender_filter TEXT NOT NULL DEFAULT '',
    project_filter TEXT NOT NULL DEFAULT '',
    category TEXT NOT NULL DEFAULT 'all',
    updated_at INTEGER NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_recent_searches_dedup
    ON recent_searches (scope, LOWER(query_text), LOWER(sender_filter), LOWER(project_filter), LOWER(category));

CREATE TABLE IF NOT EXISTS user_todos (
    local_id TEXT PRIMARY KEY,
    server_id INTEGER NULL,
    title TEXT NOT NULL,
    description TEXT NOT NULL DEFAULT '',
    due_date TEXT NULL,
    priority TEXT NOT NULL DEFAULT 'MEDIUM',
    category TEXT NOT NULL DEFAULT 'General',
    recurrence TEXT NOT NULL DEFAULT 'NONE',
    reminder_time_utc_ms INTEGER NULL,
    is_completed INTEGER NOT NULL DEFAULT 0,
    project_id INTEGER NULL,
    project_name TEXT NOT NULL DEFAULT '',
    is_synced INTEGER NOT NULL DEFAULT 0,
    is_pending_delete INTEGER NOT NULL DEFAULT 0,
    notified_reminder_utc_ms INTEGER NOT NULL DEFAULT 0,
    created_at_utc_ms INTEGER NOT NULL DEFAULT 0,
    updated_at_utc_ms INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_user_todos_server_id ON user_todos(server_id);
""";
            command.ExecuteNonQuery();
        }

        // A migration counts as done only when its kv_meta row holds exactly "1"; a missing row
        // (ExecuteScalar gives null) or any other value runs it again. Each migration writes its
        // flag inside the same transaction as its work, so either both persist or neither does.
        var cleanupApplied = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT value FROM kv_meta WHERE key = 'messages_index_cleanup_v1' LIMIT 1";
            var sv = cmd.ExecuteScalar() as string;
            cleanupApplied = sv != null && string.Equals(sv, "1", StringComparison.Ordinal);
        }
        if (!cleanupApplied)
        {
            // Drops three message indexes that the script above never creates; IF EXISTS makes
            // this harmless on files that never had them.
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
DROP INDEX IF EXISTS idx_messages_thread_sender_created;
DROP INDEX IF EXISTS idx_messages_lower_thread_order;
DROP INDEX IF EXISTS idx_messages_lower_thread_created;
INSERT OR REPLACE INTO kv_meta(key, value) VALUES ('messages_index_cleanup_v1', '1');
""";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        var hasUpdatedUtc = false;
        using (var chkU = conn.CreateCommand())
        {
            chkU.CommandText = "PRAGMA table_info(message_reminders)";
            using var rU = chkU.ExecuteReader();
            while (rU.Read())
            {
                if (!rU.IsDBNull(1) && string.Equals(rU.GetString(1), "updated_utc_ms", StringComparison.OrdinalIgnoreCase))
                {
                    hasUpdatedUtc = true;
                    break;
                }
            }
        }
        if (!hasUpdatedUtc)
        {
            using var altU = conn.CreateCommand();
            // ADD COLUMN with NOT NULL requires a non-null default; with 0, existing reminder rows
            // read as 0 for updated_utc_ms.
            altU.CommandText = "ALTER TABLE message_reminders ADD COLUMN updated_utc_ms INTEGER NOT NULL DEFAULT 0";
            altU.ExecuteNonQuery();
        }

        // Same probe and ALTER for muted_threads.muted_until_ms; older rows get 0.
        var hasMutedUntilMs = false;
        using (var chkMu = conn.CreateCommand())
        {
            chkMu.CommandText = "PRAGMA table_info(muted_threads)";
            using var rMu = chkMu.ExecuteReader();
            while (rMu.Read())
            {
                if (!rMu.IsDBNull(1) && string.Equals(rMu.GetString(1), "muted_until_ms", StringComparison.OrdinalIgnoreCase))
                {
                    hasMutedUntilMs = true;
                    break;
                }
            }
        }
        if (!hasMutedUntilMs)
        {
            using var altMu = conn.CreateCommand();
            altMu.CommandText = "ALTER TABLE muted_threads ADD COLUMN muted_until_ms INTEGER NOT NULL DEFAULT 0";
            altMu.ExecuteNonQuery();
        }

        // has_linked_drawing must be present before the partial index below, which names it.
        var hasLinkedDrawing = false;
        using (var chk = conn.CreateCommand())
        {
            chk.CommandText = "PRAGMA table_info(messages)";
            using var r = chk.ExecuteReader();
            while (r.Read())
            {
                if (!r.IsDBNull(1) && string.Equals(r.GetString(1), "has_linked_drawing", StringComparison.OrdinalIgnoreCase))
                {
                    hasLinkedDrawing = true;
                    break;
                }
            }
        }
        if (!hasLinkedDrawing)
        {
            using var alt = conn.CreateCommand();
            alt.CommandText = "ALTER TABLE messages ADD COLUMN has_linked_drawing INTEGER NOT NULL DEFAULT 0";
            alt.ExecuteNonQuery();
        }
        // Partial index holding only rows flagged 1, ordered newest first by created_at then
        // message_id. It lives here, not in the main script, because on an older messages table
        // the column exists only after the ALTER above.
        using (var idx = conn.CreateCommand())
        {
            idx.CommandText = """
CREATE INDEX IF NOT EXISTS idx_messages_drawing_created
    ON messages (has_linked_drawing, created_at DESC, message_id DESC)
    WHERE has_linked_drawing = 1;
""";
            idx.ExecuteNonQuery();
        }

        // Flags existing live messages whose stored JSON text has a linked_drawing_id or
        // pinned_drawing_pin_id key with a value not starting with 0 or null, or whose file name
        // ends in .dwg or .dxf in any case. For example, "linked_drawing_id":42 matches, while
        // "linked_drawing_id":null does not. The test is on raw JSON text, so it relies on no
        // space between the key's colon and its value.
        var linkedDrawingBackfillApplied = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT value FROM kv_meta WHERE key = 'has_linked_drawing_backfill_v1' LIMIT 1";
            var sv = cmd.ExecuteScalar() as string;
            linkedDrawingBackfillApplied = sv != null && string.Equals(sv, "1", StringComparison.Ordinal);
        }
        if (!linkedDrawingBackfillApplied)
        {
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
UPDATE messages
SET has_linked_drawing = 1
WHERE is_deleted = 0
  AND has_linked_drawing = 0
  AND ((json_payload LIKE '%"linked_drawing_id":%'
        AND json_payload NOT LIKE '%"linked_drawing_id":0%'
        AND json_payload NOT LIKE '%"linked_drawing_id":null%')
    OR (json_payload LIKE '%"pinned_drawing_pin_id":%'
        AND json_payload NOT LIKE '%"pinned_drawing_pin_id":0%'
        AND json_payload NOT LIKE '%"pinned_drawing_pin_id":null%')
    OR LOWER(file_name) LIKE '%.dwg'
    OR LOWER(file_name) LIKE '%.dxf');
INSERT OR REPLACE INTO kv_meta(key, value) VALUES ('has_linked_drawing_backfill_v1', '1');
""";
            cmd.ExecuteNonQuery();
            tx.Commit();
        }

        // Lowercases and trims reminder status; for example ' Pending ' becomes 'pending'. Rows
        // already in that form are not rewritten.
        var statusNormApplied = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT value FROM kv_meta WHERE key = 'message_reminders_status_norm_v1' LIMIT 1";
            var sv = cmd.ExecuteScalar() as string;
            statusNormApplied = sv != null && string.Equals(sv, "1", StringComparison.Ordinal);
        }
        if (!statusNormApplied)
        {
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
UPDATE message_reminders SET status = LOWER(TRIM(status)) WHERE status != LOWER(TRIM(status));
INSERT OR REPLACE INTO kv_meta(key, value) VALUES ('message_reminders_status_norm_v1', '1');
""";
            cmd.ExecuteNonQuery();
            tx.Commit();
        }

        // Word-tokenized full-text table, created on every run. unicode61 with remove_diacritics 2
        // splits on word boundaries and folds accents, so a search for cafe finds café. The
        // UNINDEXED columns are stored with each row but are not searchable. Its columns match
        // messages_fts, so one insert shape fills both.
        using (var ftsWords = conn.CreateCommand())
        {
            ftsWords.CommandText = """
CREATE VIRTUAL TABLE IF NOT EXISTS messages_fts_words USING fts5(
    thread_id UNINDEXED,
    message_key UNINDEXED,
    message_id UNINDEXED,
    plain_content,
    translated_text,
    sender,
    file_name,
    reply_text,
    tokenize='unicode61 remove_diacritics 2'
);
""";
            ftsWords.ExecuteNonQuery();
        }

        // sqlite_master holds the CREATE text of an existing messages_fts. Its tokenizer is read
        // back from that text, not assumed, because the table may have been built either way and
        // CREATE ... IF NOT EXISTS would leave it as it is. The early return still runs the rowid
        // alignment.
        string? existingFtsSql = null;
        using (var chk = conn.CreateCommand())
        {
            chk.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'messages_fts'";
            existingFtsSql = chk.ExecuteScalar() as string;
        }

        if (!string.IsNullOrWhiteSpace(existingFtsSql))
        {
            _ftsUsesTrigram = existingFtsSql.Contains("trigram", StringComparison.OrdinalIgnoreCase);
            EnsureFtsRowIdAlignedUnsafe(conn);
            return;
        }

        // Tries the trigram tokenizer first, which matches any substring of three or more
        // characters. If that CREATE throws for any reason, the catch builds the same table with
        // unicode61, so search still has an index. _ftsUsesTrigram records which one was created.
        try
        {
            using var fts = conn.CreateCommand();
            fts.CommandText = """
CREATE VIRTUAL TABLE IF NOT EXISTS messages_fts USING fts5(
    thread_id UNINDEXED,
    message_key UNINDEXED,
    message_id UNINDEXED,
    plain_content,
    translated_text,
    sender,
    file_name,
    reply_text,
    tokenize='trigram'
);
""";
            fts.ExecuteNonQuery();
            _ftsUsesTrigram = true;
        }
        catch
        {
            using var fts = conn.CreateCommand();
            fts.CommandText = """
CREATE VIRTUAL TABLE IF NOT EXISTS messages_fts USING fts5(
    thread_id UNINDEXED,
    message_key UNINDEXED,
    message_id UNINDEXED,
    plain_content,
    translated_text,
    sender,
    file_name,
    reply_text,
    tokenize='unicode61 remove_diacritics 2'
);
""";
            fts.ExecuteNonQuery();
            _ftsUsesTrigram = false;
        }

        // Runs after both the trigram and the fallback paths, so a newly created messages_fts is
        // filled from the messages already stored.
        EnsureFtsRowIdAlignedUnsafe(conn);
    }

    /// <summary>
    /// Fills messages_fts and messages_fts_words once each from messages and gives every FTS row
    /// the rowid of its messages row, so a message and its index entries share one rowid. Each
    /// rebuild has its own kv_meta flag, so one table can be rebuilt without the other.
    /// </summary>
    static void EnsureFtsRowIdAlignedUnsafe(SqliteConnection conn)
    {
        // Check if full rebuild has already been applied (one-time migration)
        bool applied = false;
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT value FROM kv_meta WHERE key = 'fts_rowid_aligned_v1' LIMIT 1";
            var sv = check.ExecuteScalar() as string;
            applied = sv != null && string.Equals(sv, "1", StringComparison.Ordinal);
        }

        if (!applied)
        {
            // Empties the table, then reinserts every message that is neither deleted nor a call;
            // rows with is_deleted or is_call set get no index entry. translated_text joins all
            // cached translations of the message with newline separators, so two translations give
            // "A\nB". A message with message_id 0 or below gets '' because the subquery's
            // condition excludes it. The delete, the insert and the flag commit together.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
DELETE FROM messages_fts;
INSERT INTO messages_fts(rowid, thread_id, message_key, message_id, plain_content, translated_text, sender, file_name, reply_text)
SELECT m.rowid,
       m.thread_id,
       m.message_key,
       m.message_id,
       m.plain_content,
       COALESCE((
           SELECT GROUP_CONCAT(t.translated_text, char(10))
           FROM translations t
           WHERE t.message_id = m.message_id AND m.message_id > 0
       ), ''),
       m.sender,
       m.file_name,
       m.reply_text
FROM messages m
WHERE m.is_deleted = 0 AND m.is_call = 0;
INSERT OR REPLACE INTO kv_meta(key, value) VALUES ('fts_rowid_aligned_v1', '1');
""";
            cmd.ExecuteNonQuery();
            tx.Commit();
        }

        // One-time migration for messages_fts_words table
        bool ftsWordsApplied = false;
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT value FROM kv_meta WHERE key = 'fts_words_aligned_v1' LIMIT 1";
            var sv = check.ExecuteScalar() as string;
            ftsWordsApplied = sv != null && string.Equals(sv, "1", StringComparison.Ordinal);
        }

        if (!ftsWordsApplied)
        {
            // The same rebuild for the word-tokenized table, so both FTS tables hold the same rows
            // under the same rowids.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
DELETE FROM messages_fts_words;
INSERT INTO messages_fts_words(rowid, thread_id, message_key, message_id, plain_content, translated_text, sender, file_name, reply_text)
SELECT m.rowid,
       m.thread_id,
       m.message_key,
       m.message_id,
       m.plain_content,
       COALESCE((
           SELECT GROUP_CONCAT(t.translated_text, char(10))
           FROM translations t
           WHERE t.message_id = m.message_id AND m.message_id > 0
       ), ''),
       m.sender,
       m.file_name,
       m.reply_text
FROM messages m
WHERE m.is_deleted = 0 AND m.is_call = 0;
INSERT OR REPLACE INTO kv_meta(key, value) VALUES ('fts_words_aligned_v1', '1');
""";
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns the database key as 64 lowercase hex characters. With allowExisting set and forceNew
    /// clear, it first tries the key file. The file must begin with DpapiBlobHeader and hold more
    /// bytes after it; those bytes are unsealed with StorageEntropy for the current Windows user,
    /// and the key is reused only if exactly 32 bytes come out. IOException and
    /// UnauthorizedAccessException propagate to the caller. Any other failure, such as a
    /// CryptographicException from Unprotect, or a header or length mismatch, falls through and
    /// generates a new key that replaces the stored one.
    /// </summary>
    string LoadOrCreateDbKeyHexUnsafe(bool allowExisting, bool forceNew)
    {
        if (allowExisting && !forceNew && File.Exists(StoreKeyPath))
        {
            try
            {
                var blob = File.ReadAllBytes(StoreKeyPath);
                if (blob.Length > DpapiBlobHeader.Length &&
                    blob.AsSpan(0, DpapiBlobHeader.Length).SequenceEqual(DpapiBlobHeader))
                {
                    var sealed1 = blob.AsSpan(DpapiBlobHeader.Length).ToArray();
                    var nSealed = ProtectedData.Unprotect(sealed1, StorageEntropy, DataProtectionScope.CurrentUser);
                    if (nSealed.Length == 32)
                        return Convert.ToHexString(nSealed).ToLowerInvariant();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception)
            {
            }
        }

        // A new key is 32 random bytes. The file holds DpapiBlobHeader followed by the sealed
        // bytes, the layout the read path checks.
        var raw = RandomNumberGenerator.GetBytes(32);
        var protectedBlob = ProtectedData.Protect(raw, StorageEntropy, DataProtectionScope.CurrentUser);
        var stored = new byte[DpapiBlobHeader.Length + protectedBlob.Length];
        Buffer.BlockCopy(DpapiBlobHeader, 0, stored, 0, DpapiBlobHeader.Length);
        Buffer.BlockCopy(protectedBlob, 0, stored, DpapiBlobHeader.Length, protectedBlob.Length);

        // Writes to a uniquely named temp file beside the key file, then moves it over
        // StoreKeyPath, so the key file is never seen half written. The finally deletes the temp
        // file if the move did not happen and only logs a failed delete.
        var tmp = StoreKeyPath + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            Directory.CreateDirectory(_accountRootDir);
            File.WriteAllBytes(tmp, stored);
            File.Move(tmp, StoreKeyPath, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("storage", "load_or_create_db_key_hex_unsafe_delete_file", ex);
            }
        }

        // Returns the raw key, not the sealed blob. If the write or move throws, the exception
        // leaves before this line, so no key is returned unless it was stored.
        return Convert.ToHexString(raw).ToLowerInvariant();
    }
    /// <summary>
    /// Shuts storage down in order: DrainAndCloseReadPoolUnsafe, then the main connection, then all
    /// pooled connections. Each step after the first catches and logs its own exceptions, so one
    /// failure does not stop the steps after it.
    /// </summary>
    void CloseConnectionUnsafe()
    {
        DrainAndCloseReadPoolUnsafe();

        if (_conn != null)
        {
            try
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    using (var optCmd = _conn.CreateCommand())
                    {
                        optCmd.CommandText = "PRAGMA optimize;";
                        optCmd.ExecuteNonQuery();
                    }
                    using var checkpoint = _conn.CreateCommand();
                    checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    checkpoint.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.Warn("storage", $"SQLite WAL checkpoint/optimize failed on close: {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                _conn.Close();
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "close_connection_unsafe", ex); }

            try
            {
                _conn.Dispose();
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "close_connection_unsafe_dispose", ex); }

            // Cleared even when Close or Dispose threw, so the field never keeps a disposed
            // connection.
            _conn = null;
        }

        try
        {
            // Microsoft.Data.Sqlite keeps closed connections in a pool; ClearAllPools releases
            // them so no pooled handle stays open on the database file.
            SqliteConnection.ClearAllPools();
        }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "close_connection_unsafe_dispose_2", ex); }
    }
}
