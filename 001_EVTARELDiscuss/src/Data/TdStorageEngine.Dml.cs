/*
 * Rewrites, deletes and upserts message rows in the local SQLite store, and keeps the full-text
 * tables messages_fts and messages_fts_words in line with messages by sharing its rowid. The
 * public async methods read _accountEpoch, wait for _ioLock through AcquireIoLockOffUiAsync, and
 * then drop the work if the engine was disposed or the epoch changed while they waited. Each write
 * runs in one transaction and first looks up how the thread id is spelled in the table, so that
 * later exact-match queries find its rows. Exceptions are caught and discarded, so callers see a
 * completed task either way. UpsertMessageRowsUnsafe runs on a connection and transaction that the
 * caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

public sealed partial class TdStorageEngine
{
    /// <summary>
    /// Changes only json_payload on rows that already exist. A message whose key matches no row
    /// changes nothing, because UPDATE never inserts. Null or empty input returns before the lock
    /// is taken.
    /// </summary>
    public async Task UpdateMessagesReadStateAsync(string threadId, IReadOnlyList<DiscussMessageItem> updated)
    {
        if (string.IsNullOrWhiteSpace(threadId) || updated == null || updated.Count == 0)
            return;

        var cleanTid = threadId.Trim();
        // The epoch is read before awaiting the lock, so a change of _accountEpoch during the wait
        // is caught after acquisition and the write is dropped.
        var entryEpoch = Volatile.Read(ref _accountEpoch);

        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            // Returning inside the try still runs the finally block, so the lock taken above is
            // always released.
            if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;

            var conn = EnsureConnectionUnsafe();
            // If a statement throws, the transaction is disposed without Commit, so SQLite rolls
            // it back and none of the payload updates are kept.
            using var tx = conn.BeginTransaction();

            using (var cmd0 = conn.CreateCommand())
            {
                cmd0.Transaction = tx;
                // The case-insensitive match recovers the stored spelling. For example, an input
                // of "Abc" with rows stored under "abc" makes cleanTid "abc". If no row matches,
                // the trimmed input is kept.
                cmd0.CommandText = "SELECT thread_id FROM messages WHERE thread_id = $tid COLLATE NOCASE LIMIT 1";
                cmd0.Parameters.AddWithValue("$tid", cleanTid);
                if (cmd0.ExecuteScalar() is string c && !string.IsNullOrEmpty(c))
                    cleanTid = c;
            }

            // Maps message_id to the key the row was first stored under, so updates reach that
            // row. Ids of zero or below are left out, and if an id appears twice the last row read
            // wins.
            var existingKeyMap = new Dictionary<long, string>();
            using (var keyCmd = conn.CreateCommand())
            {
                keyCmd.Transaction = tx;
                keyCmd.CommandText = "SELECT message_id, message_key FROM messages WHERE thread_id = $tid AND message_id > 0";
                keyCmd.Parameters.AddWithValue("$tid", cleanTid);
                using var rd = keyCmd.ExecuteReader();
                while (rd.Read()) existingKeyMap[rd.GetInt64(0)] = rd.GetString(1);
            }

            using var u1 = conn.CreateCommand();
            u1.Transaction = tx;
            u1.CommandText = "UPDATE messages SET json_payload = $json WHERE thread_id = $tid AND message_key = $k";
            // The parameters are created once and reassigned for each message, so one command
            // serves the whole loop.
            var pJ = u1.Parameters.Add("$json", SqliteType.Text);
            var pT = u1.Parameters.Add("$tid", SqliteType.Text);
            var pK = u1.Parameters.Add("$k", SqliteType.Text);

            for (int i = 0; i < updated.Count; i++)
            {
                var msg = updated[i];
                // Null entries are skipped but i still advances, so keys built for later items use
                // their original positions in the list.
                if (msg == null) continue;
                // A positive id with a known stored key reuses that key. Otherwise the key comes
                // from BuildMessageKey with the message and its index.
                string key = (msg.Id > 0 && existingKeyMap.TryGetValue(msg.Id, out var k)) ? k : BuildMessageKey(msg, i);
                pJ.Value = JsonSerializer.Serialize(msg, JsonOpts);
                pT.Value = cleanTid;
                pK.Value = key;
                u1.ExecuteNonQuery();
            }

            // Commit is reached only when every update ran. Any exception goes to the empty
            // handler, and disposing the transaction undoes all partial work.
            tx.Commit();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs on every path after acquisition, including the early returns.
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Both lists are optional, but at least one of them must yield a usable key, or the method
    /// returns without touching the store.
    /// </summary>
    public async Task DeleteMessagesAsync(string threadId, IEnumerable<long>? messageIds = null, IEnumerable<string>? localTempIds = null)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return;

        // The ordinal set removes duplicates. For example, ids {42, 42, 0} and temp id " x " give
        // {"id:42", "tmp:x"}.
        var targetKeys = new HashSet<string>(StringComparer.Ordinal); 

        if (messageIds != null)
        {
            foreach (var id in messageIds)
            {
                // Ids of zero or below never produce a key.
                if (id > 0) targetKeys.Add($"id:{id}");
            }
        }

        if (localTempIds != null)
        {
            foreach (var tmp in localTempIds)
            {
                if (!string.IsNullOrWhiteSpace(tmp)) targetKeys.Add("tmp:" + tmp.Trim());
            }
        }

        // With nothing to match, the method returns before waiting on the lock.
        if (targetKeys.Count == 0)
            return;

        var cleanTid = threadId.Trim();
        // Same epoch snapshot as in the update path, rechecked once the lock is held.
        var entryEpoch = Volatile.Read(ref _accountEpoch);

        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;

            var conn = EnsureConnectionUnsafe();
            using var tx = conn.BeginTransaction();

            using (var cmd0 = conn.CreateCommand())
            {
                cmd0.Transaction = tx;
                cmd0.CommandText = "SELECT thread_id FROM messages WHERE thread_id = $tid COLLATE NOCASE LIMIT 1";
                cmd0.Parameters.AddWithValue("$tid", cleanTid);
                if (cmd0.ExecuteScalar() is string c && !string.IsNullOrEmpty(c))
                    cleanTid = c;
            }

            // Rowids are collected before any delete runs, so the selects never read a table that
            // is changing under them.
            var rowIdsToDelete = new List<long>();
            using (var selCmd = conn.CreateCommand())
            {
                selCmd.Transaction = tx;
                selCmd.CommandText = "SELECT rowid FROM messages WHERE thread_id = $tid AND message_key = $k";
                var pT = selCmd.Parameters.Add("$tid", SqliteType.Text);
                var pK = selCmd.Parameters.Add("$k", SqliteType.Text);
                pT.Value = cleanTid;

                // One key may match several rows, and every matching rowid is kept.
                foreach (var key in targetKeys)
                {
                    pK.Value = key;
                    // The using declaration disposes each reader at the end of its iteration,
                    // before the command runs again with the next key.
                    using var rd = selCmd.ExecuteReader();
                    while (rd.Read()) rowIdsToDelete.Add(rd.GetInt64(0));
                }
            }

            // When no rows match, the empty transaction is still committed.
            if (rowIdsToDelete.Count > 0)
            {
                using var delMainCmd = conn.CreateCommand();
                delMainCmd.Transaction = tx;
                delMainCmd.CommandText = "DELETE FROM messages WHERE rowid = $rid";
                var pRid = delMainCmd.Parameters.Add("$rid", SqliteType.Integer);

                // The FTS tables share rowids with messages, so deleting the same rowid removes
                // that message's index entries.
                using var delFtsCmd = conn.CreateCommand();
                delFtsCmd.Transaction = tx;
                delFtsCmd.CommandText = "DELETE FROM messages_fts WHERE rowid = $rid";
                var pFtsRid = delFtsCmd.Parameters.Add("$rid", SqliteType.Integer);

                using var delFtsWordsCmd = conn.CreateCommand();
                delFtsWordsCmd.Transaction = tx;
                delFtsWordsCmd.CommandText = "DELETE FROM messages_fts_words WHERE rowid = $rid";
                var pFtsWordsRid = delFtsWordsCmd.Parameters.Add("$rid", SqliteType.Integer);

                // All three deletes for each rowid share one transaction, so a failure leaves the
                // messages and both indexes unchanged.
                foreach (var rid in rowIdsToDelete)
                {
                    pRid.Value = rid;
                    delMainCmd.ExecuteNonQuery();

                    pFtsRid.Value = rid;
                    delFtsCmd.ExecuteNonQuery();

                    pFtsWordsRid.Value = rid;
                    delFtsWordsCmd.ExecuteNonQuery();
                }
            }

            // Reached only if every delete succeeded. Errors are discarded by the empty handler,
            // and the uncommitted transaction rolls back.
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

    /// <summary>
    /// Asks SQLite to release memory the connection can free. It changes no data and uses no
    /// transaction.
    /// </summary>
    public async Task ShrinkMemoryAsync()
    {
        // Checking before the lock avoids waiting when the engine is already disposed. The check
        // is repeated once the lock is held.
        if (_disposed) return;
        var entryEpoch = Volatile.Read(ref _accountEpoch);
        await AcquireIoLockOffUiAsync().ConfigureAwait(false);
        try
        {
            if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch) return;
            // Uses only a connection that is already open. Unlike the other methods, it never
            // opens one.
            if (_conn == null || _conn.State != System.Data.ConnectionState.Open) return;
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "PRAGMA shrink_memory;";
            cmd.ExecuteNonQuery();
        }
        catch
        {
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock and never commits, so its writes become visible only when the caller commits
    /// tx. Every write runs under that transaction.
    /// </summary>
    private static void UpsertMessageRowsUnsafe(
        SqliteConnection conn,
        SqliteTransaction tx,
        string cleanTid,
        List<(string Key, int SortOrd, DiscussMessageItem Snap, string Json, bool NeedsFtsIndex, long MessageId)> toUpsert,
        HashSet<long> neededTranslationIds)
    {
        // Holds, for each message_id, all its non-blank translations joined with newlines.
        var translationByMessageId = new Dictionary<long, string>();
        if (neededTranslationIds.Count > 0)
        {
            // Ids are queried in chunks produced by ChunkLongIds, one IN query per chunk. Because
            // the ids are longs, their text form is placed straight into the SQL.
            foreach (var idChunk in ChunkLongIds(neededTranslationIds, MaxCachedLinkPreviews))
            {
                var idList = string.Join(",", idChunk);
                using var transCmd = conn.CreateCommand();
                transCmd.Transaction = tx;
                transCmd.CommandText =
                    "SELECT message_id, translated_text FROM translations WHERE message_id IN (" + idList +
                    ") ORDER BY updated_at_ms DESC";
                using var transReader = transCmd.ExecuteReader();
                while (transReader.Read())
                {
                    var mid = transReader.GetInt64(0);
                    var tr = transReader.GetString(1);
                    if (string.IsNullOrWhiteSpace(tr)) continue;
                    // Rows arrive newest first within each query. For example, "hola" updated
                    // after "salut" gives "hola\nsalut".
                    if (translationByMessageId.TryGetValue(mid, out var existing))
                        translationByMessageId[mid] = existing + "\n" + tr;
                    else
                        translationByMessageId[mid] = tr;
                }
            }
        }

        // The translation lookup runs even when there is nothing to upsert. This return skips
        // preparing the commands below.
        if (toUpsert.Count == 0)
            return;

        // 一条 prepared INSERT / FTS，避免 1000 进 1000 出时反复 Prepare 单条巨大 exec 串。
        using var ins = conn.CreateCommand();
        ins.Transaction = tx;
        // On a conflict over (thread_id, message_key), the existing row keeps its rowid and all
        // listed columns are replaced. A new key inserts a new row.
        ins.CommandText =
            @"INSERT INTO messages(
    thread_id, message_key, message_id, created_at, sort_order,
    sender, message_type, is_deleted, is_call, has_url, has_linked_drawing,
    file_name, plain_content, reply_text, json_payload)
VALUES (
    $tid, $mkey, $mid, $cat, $ord,
    $sender, $mtype, $del, $call, $hasurl, $hasdrw,
    $fname, $plain, $reply, $json)
ON CONFLICT(thread_id, message_key) DO UPDATE SET
    message_id = excluded.message_id,
    created_at = excluded.created_at,
    sort_order = excluded.sort_order,
    sender = excluded.sender,
    message_type = excluded.message_type,
    is_deleted = excluded.is_deleted,
    is_call = excluded.is_call,
    has_url = excluded.has_url,
    has_linked_drawing = excluded.has_linked_drawing,
    file_name = excluded.file_name,
    plain_content = excluded.plain_content,
    reply_text = excluded.reply_text,
    json_payload = excluded.json_payload";

        var pTid = ins.Parameters.Add("$tid", SqliteType.Text);
        var pMKey = ins.Parameters.Add("$mkey", SqliteType.Text);
        var pMId = ins.Parameters.Add("$mid", SqliteType.Integer);
        var pCat = ins.Parameters.Add("$cat", SqliteType.Integer);
        var pOrd = ins.Parameters.Add("$ord", SqliteType.Integer);
        var pSender = ins.Parameters.Add("$sender", SqliteType.Text);
        var pMType = ins.Parameters.Add("$mtype", SqliteType.Text);
        var pDel = ins.Parameters.Add("$del", SqliteType.Integer);
        var pCall = ins.Parameters.Add("$call", SqliteType.Integer);
        var pHasUrl = ins.Parameters.Add("$hasurl", SqliteType.Integer);
        var pHasDrw = ins.Parameters.Add("$hasdrw", SqliteType.Integer);
        var pFname = ins.Parameters.Add("$fname", SqliteType.Text);
        var pPlain = ins.Parameters.Add("$plain", SqliteType.Text);
        var pReply = ins.Parameters.Add("$reply", SqliteType.Text);
        var pJson = ins.Parameters.Add("$json", SqliteType.Text);

        // Gives the rowid of the row stored under the thread and key, whether it was just
        // inserted or updated.
        using var rowidCmd = conn.CreateCommand();
        rowidCmd.Transaction = tx;
        rowidCmd.CommandText = "SELECT rowid FROM messages WHERE thread_id = $tid AND message_key = $mkey";
        var pRidTid = rowidCmd.Parameters.Add("$tid", SqliteType.Text);
        var pRidMKey = rowidCmd.Parameters.Add("$mkey", SqliteType.Text);

        using var updOrd = conn.CreateCommand();
        updOrd.Transaction = tx;
        updOrd.CommandText = "UPDATE messages SET sort_order = $ord WHERE thread_id = $tid AND message_key = $mkey";
        var pUOrd = updOrd.Parameters.Add("$ord", SqliteType.Integer);
        var pUTid = updOrd.Parameters.Add("$tid", SqliteType.Text);
        var pUMKey = updOrd.Parameters.Add("$mkey", SqliteType.Text);

        using var delFts = conn.CreateCommand();
        delFts.Transaction = tx;
        delFts.CommandText = "DELETE FROM messages_fts WHERE rowid = $rid";
        var pDelFtsRid = delFts.Parameters.Add("$rid", SqliteType.Integer);

        using var delFtsWords = conn.CreateCommand();
        delFtsWords.Transaction = tx;
        delFtsWords.CommandText = "DELETE FROM messages_fts_words WHERE rowid = $rid";
        var pDelFtsWordsRid = delFtsWords.Parameters.Add("$rid", SqliteType.Integer);

        using var insFts = conn.CreateCommand();
        insFts.Transaction = tx;
        insFts.CommandText = @"INSERT INTO messages_fts(rowid, thread_id, message_key, message_id, plain_content, translated_text, sender, file_name, reply_text)
VALUES ($rid, $tid, $mkey, $mid, $plain, $trans, $sender, $fname, $reply)";
        var pFtsRid = insFts.Parameters.Add("$rid", SqliteType.Integer);
        var pFtsTid = insFts.Parameters.Add("$tid", SqliteType.Text);
        var pFtsMKey = insFts.Parameters.Add("$mkey", SqliteType.Text);
        var pFtsMid = insFts.Parameters.Add("$mid", SqliteType.Integer);
        var pFtsPlain = insFts.Parameters.Add("$plain", SqliteType.Text);
        var pFtsTrans = insFts.Parameters.Add("$trans", SqliteType.Text);
        var pFtsSender = insFts.Parameters.Add("$sender", SqliteType.Text);
        var pFtsFname = insFts.Parameters.Add("$fname", SqliteType.Text);
        var pFtsReply = insFts.Parameters.Add("$reply", SqliteType.Text);

        using var insFtsWords = conn.CreateCommand();
        insFtsWords.Transaction = tx;
        insFtsWords.CommandText = @"INSERT INTO messages_fts_words(rowid, thread_id, message_key, message_id, plain_content, translated_text, sender, file_name, reply_text)
VALUES ($rid, $tid, $mkey, $mid, $plain, $trans, $sender, $fname, $reply)";
        var pFwRid = insFtsWords.Parameters.Add("$rid", SqliteType.Integer);
        var pFwTid = insFtsWords.Parameters.Add("$tid", SqliteType.Text);
        var pFwMKey = insFtsWords.Parameters.Add("$mkey", SqliteType.Text);
        var pFwMid = insFtsWords.Parameters.Add("$mid", SqliteType.Integer);
        var pFwPlain = insFtsWords.Parameters.Add("$plain", SqliteType.Text);
        var pFwTrans = insFtsWords.Parameters.Add("$trans", SqliteType.Text);
        var pFwSender = insFtsWords.Parameters.Add("$sender", SqliteType.Text);
        var pFwFname = insFtsWords.Parameters.Add("$fname", SqliteType.Text);
        var pFwReply = insFtsWords.Parameters.Add("$reply", SqliteType.Text);

        foreach (var row in toUpsert)
        {
            // For a row that needs no reindexing and has a positive MessageId, only sort_order
            // changes, on the row stored under its thread and key. Its other columns and its FTS
            // entries stay as they are.
            if (!row.NeedsFtsIndex && row.MessageId > 0)
            {
                pUOrd.Value = row.SortOrd;
                pUTid.Value = cleanTid;
                pUMKey.Value = row.Key;
                updOrd.ExecuteNonQuery();
                continue;
            }

            var msg = row.Snap;
            var ftsPlain = BuildIndexablePlainText(msg);
            var ftsReply = TelegramMessageFormatter.ToPlainText(msg.ReplyToContent);
            var category = ResolveSqlMessageCategory(msg);
            // Any IsDeleted value other than false stores 1, and the same rule applies to
            // IsCallMessage.
            var del = msg.IsDeleted != false ? 1 : 0;
            var call = msg.IsCallMessage != false ? 1 : 0;
            // URL detection checks both the message content and the quoted reply content.
            var hasUrl = DiscussSearchSnippetBuilder.ContainsUrl(msg.Content) || DiscussSearchSnippetBuilder.ContainsUrl(msg.ReplyToContent) ? 1 : 0;
            var hasDrw = ComputeHasLinkedDrawing(msg);
            // Null sender and file name become empty strings, so messages and both FTS tables hold
            // the same values.
            var senderSafe = msg.Sender ?? string.Empty;
            var fileSafe = msg.FileName ?? string.Empty;

            pTid.Value = cleanTid;
            pMKey.Value = row.Key;
            pMId.Value = msg.Id;
            pCat.Value = msg.CreatedAt;
            pOrd.Value = row.SortOrd;
            pSender.Value = senderSafe;
            pMType.Value = category;
            pDel.Value = del;
            pCall.Value = call;
            pHasUrl.Value = hasUrl;
            pHasDrw.Value = hasDrw;
            pFname.Value = fileSafe;
            pPlain.Value = ftsPlain;
            pReply.Value = ftsReply;
            pJson.Value = row.Json;

            ins.ExecuteNonQuery();

            // The rowid for the FTS writes is looked up by thread and key, so it is the row just
            // inserted or updated.
            pRidTid.Value = cleanTid;
            pRidMKey.Value = row.Key;
            long rid = Convert.ToInt64(rowidCmd.ExecuteScalar());

            if (row.NeedsFtsIndex)
            {
                // Old entries are removed before inserting, so each rowid keeps at most one entry
                // in each FTS table.
                if (rid > 0)
                {
                    pDelFtsRid.Value = rid;
                    delFts.ExecuteNonQuery();
                    pDelFtsWordsRid.Value = rid;
                    delFtsWords.ExecuteNonQuery();
                }

                // Deleted and call messages get no index entry. Together with the delete above,
                // any earlier entry for them is also gone.
                if (del == 0 && call == 0)
                {
                    // A translation from the translations table wins. Next comes
                    // msg.TranslatedText when it is not blank, and otherwise an empty string.
                    var ftsTranslated = msg.Id > 0 && translationByMessageId.TryGetValue(msg.Id, out var joinedTr)
                        ? joinedTr
                        : (!string.IsNullOrWhiteSpace(msg.TranslatedText) ? msg.TranslatedText : string.Empty);

                    pFtsRid.Value = rid;
                    pFtsTid.Value = cleanTid;
                    pFtsMKey.Value = row.Key;
                    pFtsMid.Value = msg.Id;
                    pFtsPlain.Value = ftsPlain;
                    pFtsTrans.Value = ftsTranslated;
                    pFtsSender.Value = senderSafe;
                    pFtsFname.Value = fileSafe;
                    pFtsReply.Value = ftsReply;
                    insFts.ExecuteNonQuery();

                    // The second FTS table receives the same rowid and values, so both indexes
                    // stay matched row for row.
                    pFwRid.Value = rid;
                    pFwTid.Value = cleanTid;
                    pFwMKey.Value = row.Key;
                    pFwMid.Value = msg.Id;
                    pFwPlain.Value = ftsPlain;
                    pFwTrans.Value = ftsTranslated;
                    pFwSender.Value = senderSafe;
                    pFwFname.Value = fileSafe;
                    pFwReply.Value = ftsReply;
                    insFtsWords.ExecuteNonQuery();
                }
            }
        }
    }
}
