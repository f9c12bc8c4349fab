/*
 * Merges message lists into a per-conversation SQLite table, one transaction per call, keeping a
 * sort_order column for display order. Each public method captures the account epoch, waits for
 * the shared I/O lock, drops the write if the store was disposed or the epoch moved, then resolves
 * the stored spelling of the thread id before touching rows. The static helpers ending in Unsafe
 * take the caller's open connection and transaction and never lock on their own, so only lock
 * holders may call them. Pruning, deletes (which also clear the two full-text tables), reindexing
 * and the history cap are shared by the merge paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class TdStorageEngine : IDisposable
{
	/// <param name="clearedCutoffMs"> when &gt;0, rows with <see cref="DiscussMessageItem.CreatedAt"/> ≤ cutoff are removed and not written back (clear-server cache).</param>
	public async Task MergeHistorySliceAsync(
		string threadId,
		IReadOnlyList<DiscussMessageItem> messages,
		long clearedCutoffMs = 0,
		bool prependOlder = false)
	{
		// A blank thread id or a null list returns before the lock is taken, so nothing is
		// written.
		if (string.IsNullOrWhiteSpace(threadId) || messages == null)
			return;
		var cleanTid = threadId.Trim();
		// The epoch is read before waiting for the lock so that the check after the lock can spot
		// an account switch that happened while this call was queued, and drop writes meant for
		// the previous account.
		var entryEpoch = Interlocked.Read(ref _accountEpoch);
		await AcquireIoLockOffUiAsync().ConfigureAwait(false);
		try
		{
			// This return is inside the try, so the finally still releases the lock.
			if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
				return;
			var conn = EnsureConnectionUnsafe();
			using var tx = conn.BeginTransaction();
			// Rows may already exist under a differently cased id; reusing that exact spelling
			// keeps the later case-sensitive `thread_id = $tid` queries on the same rows. For
			// example, stored "AbC" and passed "abc" makes cleanTid "AbC".
			using (var cmdCanon = conn.CreateCommand())
			{
				cmdCanon.Transaction = tx;
				cmdCanon.CommandText = """
					SELECT thread_id FROM messages WHERE thread_id = $tid COLLATE NOCASE LIMIT 1
					""";
				cmdCanon.Parameters.AddWithValue("$tid", cleanTid);
				if (cmdCanon.ExecuteScalar() is string existingTid && !string.IsNullOrEmpty(existingTid))
					cleanTid = existingTid;
			}

			// Pruning runs before the stats query so that the minimum, maximum and count describe
			// only the rows that remain. The pruned count also keeps the commit path alive when
			// the incoming batch turns out empty.
			var prunedCount = clearedCutoffMs > 0
				? PruneHistoryUpToCutoffUnsafe(conn, tx, cleanTid, clearedCutoffMs, clearPendingOutbox: false)
				: 0;

			var orderMin = 0;
			var orderMax = -1;
			var existingCount = 0;
			long minCreatedAt = 0, maxCreatedAt = 0;
			using (var statsCmd = conn.CreateCommand())
			{
				statsCmd.Transaction = tx;
				// On an empty thread the COALESCE defaults give orderMin 0 and orderMax -1, so the
				// first ++orderMax yields 0. The minimum created_at ignores non-positive
				// timestamps, but the maximum does not.
				statsCmd.CommandText = """
					SELECT
					    COALESCE(MIN(sort_order), 0),
					    COALESCE(MAX(sort_order), -1),
					    COUNT(*),
					    COALESCE(MIN(CASE WHEN created_at > 0 THEN created_at END), 0),
					    COALESCE(MAX(created_at), 0)
					FROM messages
					WHERE thread_id = $tid
					""";
				statsCmd.Parameters.AddWithValue("$tid", cleanTid);
				using var statsReader = statsCmd.ExecuteReader();
				if (statsReader.Read())
				{
					orderMin = statsReader.GetInt32(0);
					orderMax = statsReader.GetInt32(1);
					existingCount = statsReader.GetInt32(2);
					minCreatedAt = statsReader.GetInt64(3);
					maxCreatedAt = statsReader.GetInt64(4);
				}
			}

			var batch = new List<(string Key, DiscussMessageItem Msg, string Json)>(messages.Count);
			// A duplicate key overwrites the earlier batch slot in place, so the first position is
			// kept with the last content. For example, keys A, B, A give a batch of [third item,
			// B].
			var keysInBatch = new Dictionary<string, int>(StringComparer.Ordinal);
			for (var i = 0; i < messages.Count; i++)
			{
				var m = messages[i];
				if (m == null)
					continue;
				// Confirmed messages at or before the cutoff are skipped so that history just
				// pruned is not written back; entries in any other delivery state pass through.
				if (clearedCutoffMs > 0 && m.CreatedAt > 0 && m.CreatedAt <= clearedCutoffMs && m.DeliveryState == MessageDeliveryState.Sent)
					continue;

				// The positional index passed is existingCount plus the message's place in the
				// list, the same scheme the upsert path uses.
				var key = BuildMessageKey(m, existingCount + i);
				var json = JsonSerializer.Serialize(m, JsonOpts);
				if (keysInBatch.TryGetValue(key, out var prevIdx))
					batch[prevIdx] = (key, m, json);
				else
				{
					keysInBatch[key] = batch.Count;
					batch.Add((key, m, json));
				}
			}

			// With nothing to write and nothing pruned, the empty transaction is committed and the
			// reindex and cap steps are skipped.
			if (batch.Count == 0 && prunedCount == 0)
			{
				tx.Commit();
				return;
			}

			var upsertBatch = new List<(string Key, int Order, DiscussMessageItem Msg, string Json, bool AppendAtTail, long SkipIfExistingRowid)>();
			var freshBatch = new List<(string Key, DiscussMessageItem Msg, string Json)>();
			var rowIdsToDelete = new List<long>();
			// Server ids of every row actually written are collected here and handed to the row
			// writer together with the batch.
			var settledNumericIds = new HashSet<long>();
			using (var existingCmd = conn.CreateCommand())
			{
				existingCmd.Transaction = tx;
				existingCmd.CommandText =
					"SELECT rowid, sort_order, json_payload FROM messages WHERE thread_id = $tid AND message_key = $k";
				var pTid = existingCmd.Parameters.Add("$tid", SqliteType.Text);
				var pKey = existingCmd.Parameters.Add("$k", SqliteType.Text);

				// Each entry ends one of three ways. If a row with its key exists, it is rewritten
				// at its current sort_order only when the JSON differs. Otherwise, if a matching
				// tmp row exists, the entry takes that row's position. Otherwise it is placed as
				// fresh below.
				foreach (var (key, m, json) in batch)
				{
					// Stale `tmp:` row for a message that already has a server id — delete (also match by LocalTempId + id).
					pTid.Value = cleanTid;
					pKey.Value = key;
					long existingNumericRowId = 0;
					int? havePos = null;
					string? existingJson = null;
					using (var er = existingCmd.ExecuteReader())
					{
						if (er.Read())
						{
							existingNumericRowId = er.GetInt64(0);
							havePos = er.GetInt32(1);
							existingJson = er.GetString(2);
						}
					}

					int? tmpRowPos = null;
					// A message that carries both a server id and a local temp id may still have
					// its placeholder row stored under "tmp:" plus the trimmed temp id. That row
					// is queued for deletion even when the keyed row already exists, so that
					// placeholder and confirmed copy never both remain.
					if (m.Id > 0 && !string.IsNullOrWhiteSpace(m.LocalTempId))
					{
						var tk = "tmp:" + m.LocalTempId.Trim();
						if (!string.Equals(tk, key, StringComparison.Ordinal))
						{
							pTid.Value = cleanTid;
							pKey.Value = tk;
							using var tr = existingCmd.ExecuteReader();
							if (tr.Read())
							{
								rowIdsToDelete.Add(tr.GetInt64(0));
								// The placeholder's sort_order is kept so that the confirmed
								// message appears exactly where the pending one was shown.
								tmpRowPos = tr.GetInt32(1);
							}
						}
					}

					if (havePos != null)
					{
						// Identical JSON means no write, and that id is not added to the settled
						// set.
						if (!string.Equals(existingJson, json, StringComparison.Ordinal))
						{
							upsertBatch.Add((key, havePos.Value, m, json, AppendAtTail: true, existingNumericRowId));
							if (m.Id > 0)
								settledNumericIds.Add(m.Id);
						}

						continue;
					}

					if (tmpRowPos != null)
					{
						upsertBatch.Add((key, tmpRowPos.Value, m, json, AppendAtTail: true, 0));
						if (m.Id > 0)
							settledNumericIds.Add(m.Id);

						continue;
					}

					freshBatch.Add((key, m, json));
				}

				// Placeholder rows are removed before the upsert so that each confirmed message
				// ends with a single row.
				if (rowIdsToDelete.Count > 0)
					DeleteMessagesByRowIdUnsafe(conn, tx, rowIdsToDelete);
			}

			var needsReindex = false;
			var appendCount = 0;
			if (freshBatch.Count > 0)
			{
				var allOlder = false;
				var allNewer = false;
				if (existingCount > 0)
				{
					if (prependOlder)
					{
						// For an older page, the batch counts as all older if the thread has no
						// positive timestamp or every fresh message is at or before the oldest
						// one; a non-positive timestamp never breaks the test. Newer pages use the
						// mirror test against the newest timestamp.
						allOlder = minCreatedAt == 0 ||
						           freshBatch.All(x => x.Msg.CreatedAt <= 0 || x.Msg.CreatedAt <= minCreatedAt);
					}
					else
					{
						allNewer = maxCreatedAt == 0 ||
						           freshBatch.All(x => x.Msg.CreatedAt <= 0 || x.Msg.CreatedAt >= maxCreatedAt);
					}
				}

				for (var i = 0; i < freshBatch.Count; i++)
				{
					var entry = freshBatch[i];
					int newSort;
					if (existingCount == 0)
					{
						// Brand-new thread cache: send list is already in display order (oldest → newest).
						newSort = i;
					}
					else if (allOlder)
					{
						// Fresh rows fill the slots just below orderMin and keep batch order, so
						// sort_order can go negative. For example, orderMin 0 and three fresh rows
						// give -3, -2 and -1.
						newSort = orderMin - freshBatch.Count + i;
					}
					else
					{
						// Anything else is appended after the current maximum. If the batch
						// interleaves with stored timestamps, including an older page that failed
						// the all-older test, a full reindex is flagged.
						newSort = ++orderMax;
						if (!allNewer)
							needsReindex = true;
					}

					upsertBatch.Add((entry.Key, newSort, entry.Msg, entry.Json, AppendAtTail: true, 0));
					appendCount++;
					if (entry.Msg.Id > 0)
						settledNumericIds.Add(entry.Msg.Id);
				}
			}

			UpsertMessageRowsUnsafe(conn, tx, cleanTid, upsertBatch, settledNumericIds);

			// The reindex runs after the upsert so that it sees the newly written rows.
			if (needsReindex)
				ReindexThreadSortOrderUnsafe(conn, tx, cleanTid);

			// existingCount is taken after pruning, and the cap helper recounts the rows itself,
			// so this test only decides whether the count is worth making.
			if (appendCount > 0 && existingCount + appendCount > MaxHistoryMessagesPerThread)
				EnforceMaxHistoryCapUnsafe(conn, tx, cleanTid, MaxHistoryMessagesPerThread);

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
	/// A blank id or a non-positive cutoff returns at once. Otherwise the call commits even when no
	/// row matched.
	/// </summary>
	public async Task PruneHistoryUpToCutoffAsync(string threadId, long clearedAtMs, bool clearPendingOutbox = false)
	{
		if (string.IsNullOrWhiteSpace(threadId) || clearedAtMs <= 0)
			return;
		var cleanTid = threadId.Trim();
		var entryEpoch = Interlocked.Read(ref _accountEpoch);
		await AcquireIoLockOffUiAsync().ConfigureAwait(false);
		try
		{
			if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
				return;
			var conn = EnsureConnectionUnsafe();
			using var tx = conn.BeginTransaction();
			using (var cmdCanon = conn.CreateCommand())
			{
				cmdCanon.Transaction = tx;
				cmdCanon.CommandText = """
					SELECT thread_id FROM messages WHERE thread_id = $tid COLLATE NOCASE LIMIT 1
					""";
				cmdCanon.Parameters.AddWithValue("$tid", cleanTid);
				if (cmdCanon.ExecuteScalar() is string existingTid && !string.IsNullOrEmpty(existingTid))
					cleanTid = existingTid;
			}

			PruneHistoryUpToCutoffUnsafe(conn, tx, cleanTid, clearedAtMs, clearPendingOutbox);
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

	/// <param name="clearPendingOutbox">When true, delete **`tmp:*`** rows whose **`CreatedAt`** is on or before cutoff (clear-server).</param>
	static int PruneHistoryUpToCutoffUnsafe(SqliteConnection conn, SqliteTransaction tx, string cleanTid, long clearedAtMs,
		bool clearPendingOutbox)
	{
		if (clearedAtMs <= 0)
			return 0;

		var rowIdsToDelete = new List<long>();
		using (var pruneCmd = conn.CreateCommand())
		{
			pruneCmd.Transaction = tx;
			// With clearPendingOutbox, any row at or before the cutoff goes, including rows
			// without a server id or with a non-positive timestamp. Without it, only rows with a
			// server id and a positive timestamp are matched.
			pruneCmd.CommandText = clearPendingOutbox
				? """
				  SELECT rowid
				  FROM messages
				  WHERE thread_id = $tid
				    AND created_at <= $cutoff
				  """
				: """
				  SELECT rowid
				  FROM messages
				  WHERE thread_id = $tid
				    AND message_id > 0
				    AND created_at > 0
				    AND created_at <= $cutoff
				  """;
			pruneCmd.Parameters.AddWithValue("$tid", cleanTid);
			pruneCmd.Parameters.AddWithValue("$cutoff", clearedAtMs);
			using var pruneReader = pruneCmd.ExecuteReader();
			while (pruneReader.Read())
				rowIdsToDelete.Add(pruneReader.GetInt64(0));
		}

		if (rowIdsToDelete.Count > 0)
			DeleteMessagesByRowIdUnsafe(conn, tx, rowIdsToDelete);
		// The returned count lets the merge path commit when pruning alone changed the thread.
		return rowIdsToDelete.Count;
	}

	static void DeleteMessagesByRowIdUnsafe(SqliteConnection conn, SqliteTransaction tx, IReadOnlyList<long> rowIds)
	{
		if (rowIds.Count == 0)
			return;
		// One prepared command per table is rebound for each rowid, removing the message and its
		// rows in both full-text tables under the same rowid so they stay aligned.
		using var deleteCmd = conn.CreateCommand();
		deleteCmd.Transaction = tx;
		deleteCmd.CommandText = "DELETE FROM messages WHERE rowid = $rid";
		var pRid = deleteCmd.Parameters.Add("$rid", SqliteType.Integer);
		using var deleteFtsCmd = conn.CreateCommand();
		deleteFtsCmd.Transaction = tx;
		deleteFtsCmd.CommandText = "DELETE FROM messages_fts WHERE rowid = $rid";
		var pFtsRid = deleteFtsCmd.Parameters.Add("$rid", SqliteType.Integer);
		using var deleteWordsCmd = conn.CreateCommand();
		deleteWordsCmd.Transaction = tx;
		deleteWordsCmd.CommandText = "DELETE FROM messages_fts_words WHERE rowid = $rid";
		var pWordsRid = deleteWordsCmd.Parameters.Add("$rid", SqliteType.Integer);
		foreach (var rid in rowIds)
		{
			pRid.Value = rid;
			deleteCmd.ExecuteNonQuery();
			pFtsRid.Value = rid;
			deleteFtsCmd.ExecuteNonQuery();
			pWordsRid.Value = rid;
			deleteWordsCmd.ExecuteNonQuery();
		}
	}

	static void ReindexThreadSortOrderUnsafe(SqliteConnection conn, SqliteTransaction tx, string cleanTid)
	{
		var toReindex = new List<(long Rowid, int OldOrder)>();
		using (var reindexRead = conn.CreateCommand())
		{
			reindexRead.Transaction = tx;
			// Chronological order with message_id and then rowid as tie-breakers, so rows with
			// equal timestamps still get a stable order.
			reindexRead.CommandText = """
			                          SELECT rowid, sort_order
			                          FROM messages
			                          WHERE thread_id = $tid
			                          ORDER BY created_at ASC, message_id ASC, rowid ASC
			                          """;
			reindexRead.Parameters.AddWithValue("$tid", cleanTid);
			using var ri = reindexRead.ExecuteReader();
			while (ri.Read())
				toReindex.Add((ri.GetInt64(0), ri.GetInt32(1)));
		}

		using var updOrder = conn.CreateCommand();
		updOrder.Transaction = tx;
		updOrder.CommandText = "UPDATE messages SET sort_order = $ord WHERE rowid = $rid";
		var pOrd = updOrder.Parameters.Add("$ord", SqliteType.Integer);
		var pRid2 = updOrder.Parameters.Add("$rid", SqliteType.Integer);
		for (var ri = 0; ri < toReindex.Count; ri++)
		{
			// Each row's new sort_order is its position in that order, and rows already in place
			// are not updated. For example, stored orders [0, 5, 1] in time order become [0, 1,
			// 2], with two updates.
			if (toReindex[ri].OldOrder == ri)
				continue;
			pOrd.Value = ri;
			pRid2.Value = toReindex[ri].Rowid;
			updOrder.ExecuteNonQuery();
		}
	}

	static void EnforceMaxHistoryCapUnsafe(SqliteConnection conn, SqliteTransaction tx, string cleanTid, int maxRows)
	{
		var totalRows = 0;
		using (var countCmd = conn.CreateCommand())
		{
			countCmd.Transaction = tx;
			countCmd.CommandText = "SELECT COUNT(*) FROM messages WHERE thread_id = $tid";
			countCmd.Parameters.AddWithValue("$tid", cleanTid);
			totalRows = Convert.ToInt32(countCmd.ExecuteScalar());
		}

		// For example, 1050 rows with a cap of 1000 give trimCount 50, and the 50 lowest
		// sort_order rows are deleted. A page just prepended into slots below the minimum is
		// therefore the first to be trimmed.
		var trimCount = totalRows - maxRows;
		if (trimCount <= 0)
			return;
		var oldRowIds = new List<long>(trimCount);
		using (var oldCmd = conn.CreateCommand())
		{
			oldCmd.Transaction = tx;
			oldCmd.CommandText = """
			                     SELECT rowid FROM messages WHERE thread_id = $tid ORDER BY sort_order ASC LIMIT $lim
			                     """;
			oldCmd.Parameters.AddWithValue("$tid", cleanTid);
			oldCmd.Parameters.AddWithValue("$lim", trimCount);
			using var oldR = oldCmd.ExecuteReader();
			while (oldR.Read())
				oldRowIds.Add(oldR.GetInt64(0));
		}

		if (oldRowIds.Count > 0)
			DeleteMessagesByRowIdUnsafe(conn, tx, oldRowIds);
	}

	public async Task UpsertMessagesAsync(string threadId, IReadOnlyList<DiscussMessageItem> changed, bool appendAtTail = true)
	{
		// An empty list also returns early here, unlike the merge path.
		if (string.IsNullOrWhiteSpace(threadId) || changed == null || changed.Count == 0)
			return;
		var cleanTid = threadId.Trim();
		var entryEpoch = Interlocked.Read(ref _accountEpoch);
		await AcquireIoLockOffUiAsync().ConfigureAwait(false);
		try
		{
			if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
				return;
			var conn = EnsureConnectionUnsafe();
			using var tx = conn.BeginTransaction();
			using (var cmdCanon = conn.CreateCommand())
			{
				cmdCanon.Transaction = tx;
				cmdCanon.CommandText = """
					SELECT thread_id FROM messages WHERE thread_id = $tid COLLATE NOCASE LIMIT 1
					""";
				cmdCanon.Parameters.AddWithValue("$tid", cleanTid);
				if (cmdCanon.ExecuteScalar() is string existingTid && !string.IsNullOrEmpty(existingTid))
					cleanTid = existingTid;
			}
			var orderMax = -1;
			var existingCount = 0;
			using (var maxCmd = conn.CreateCommand())
			{
				maxCmd.Transaction = tx;
				// Only the maximum order and the count are needed, since fresh rows here are
				// placed only after the tail.
				maxCmd.CommandText = "SELECT COALESCE(MAX(sort_order), -1), COUNT(*) FROM messages WHERE thread_id = $tid";
				maxCmd.Parameters.AddWithValue("$tid", cleanTid);
				using var maxR = maxCmd.ExecuteReader();
				if (maxR.Read())
				{
					orderMax = maxR.GetInt32(0);
					existingCount = maxR.GetInt32(1);
				}
			}

			var upsertBatch = new List<(string Key, int Order, DiscussMessageItem Msg, string Json, bool AppendAtTail, bool Fresh, long SkipIfExistingRowid)>();
			var rowIdsToDelete = new List<long>();
			var settledNumericIds = new HashSet<long>();
			var keysInBatch = new HashSet<string>(StringComparer.Ordinal);
			using (var existingCmd = conn.CreateCommand())
			{
				existingCmd.Transaction = tx;
				existingCmd.CommandText =
					"SELECT rowid, sort_order, json_payload FROM messages WHERE thread_id = $tid AND message_key = $k";
				var pTid = existingCmd.Parameters.Add("$tid", SqliteType.Text);
				var pKey = existingCmd.Parameters.Add("$k", SqliteType.Text);

				// The walk runs backward and the batch is reversed after it, so fresh rows take
				// sort_order in the order of changed[], which callers give oldest first.
				for (var i = changed.Count - 1; i >= 0; i--)
				{
					var m = changed[i];
					if (m == null)
						continue;
					var key = BuildMessageKey(m, existingCount + i);
					// During the backward walk the first copy of a key wins and later copies are
					// skipped before they are serialized, so the copy at the highest index is
					// kept.
					if (!keysInBatch.Add(key))
						continue;
					var json = JsonSerializer.Serialize(m, JsonOpts);
					pTid.Value = cleanTid;
					pKey.Value = key;
					long existingNumericRowId = 0;
					int? havePos = null;
					string? existingJson = null;
					using (var er = existingCmd.ExecuteReader())
					{
						if (er.Read())
						{
							existingNumericRowId = er.GetInt64(0);
							havePos = er.GetInt32(1);
							existingJson = er.GetString(2);
						}
					}

					// Stale `tmp:` row for a message that already has a server id (also match LocalTempId + numeric id).
					int? tmpRowPos = null;
					if (m.Id > 0 && !string.IsNullOrWhiteSpace(m.LocalTempId))
					{
						var tk = "tmp:" + m.LocalTempId.Trim();
						if (!string.Equals(tk, key, StringComparison.Ordinal))
						{
							pTid.Value = cleanTid;
							pKey.Value = tk;
							using var tr = existingCmd.ExecuteReader();
							if (tr.Read())
							{
								rowIdsToDelete.Add(tr.GetInt64(0));
								tmpRowPos = tr.GetInt32(1);
							}
						}
					}

					if (havePos != null)
					{
						if (!string.Equals(existingJson, json, StringComparison.Ordinal))
						{
							upsertBatch.Add((key, havePos.Value, m, json, AppendAtTail: true, Fresh: false, existingNumericRowId));
							if (m.Id > 0)
								settledNumericIds.Add(m.Id);
						}

						continue;
					}

					if (tmpRowPos != null)
					{
						upsertBatch.Add((key, tmpRowPos.Value, m, json, AppendAtTail: true, Fresh: false, 0));
						if (m.Id > 0)
							settledNumericIds.Add(m.Id);

						continue;
					}

					// Fresh entries carry a placeholder order of 0 until positions are assigned
					// after the walk.
					upsertBatch.Add((key, 0, m, json, AppendAtTail: true, Fresh: true, 0));
					if (m.Id > 0)
						settledNumericIds.Add(m.Id);
				}

				if (rowIdsToDelete.Count > 0)
				{
					// These are the same three deletes as the shared row-delete helper, run inline
					// inside the same transaction.
					using var deleteCmd = conn.CreateCommand();
					deleteCmd.Transaction = tx;
					deleteCmd.CommandText = "DELETE FROM messages WHERE rowid = $rid";
					var pRid = deleteCmd.Parameters.Add("$rid", SqliteType.Integer);
					using var deleteFtsCmd = conn.CreateCommand();
					deleteFtsCmd.Transaction = tx;
					deleteFtsCmd.CommandText = "DELETE FROM messages_fts WHERE rowid = $rid";
					var pFtsRid = deleteFtsCmd.Parameters.Add("$rid", SqliteType.Integer);
					using var deleteWordsCmd = conn.CreateCommand();
					deleteWordsCmd.Transaction = tx;
					deleteWordsCmd.CommandText = "DELETE FROM messages_fts_words WHERE rowid = $rid";
					var pWordsRid = deleteWordsCmd.Parameters.Add("$rid", SqliteType.Integer);
					foreach (var rid in rowIdsToDelete)
					{
						pRid.Value = rid;
						deleteCmd.ExecuteNonQuery();
						pFtsRid.Value = rid;
						deleteFtsCmd.ExecuteNonQuery();
						pWordsRid.Value = rid;
						deleteWordsCmd.ExecuteNonQuery();
					}
				}
			}

			upsertBatch.Reverse();
			var rows = new List<(string Key, int Order, DiscussMessageItem Msg, string Json, bool AppendAtTail, long SkipIfExistingRowid)>(upsertBatch.Count);
			// Entries that matched an existing or temporary row keep that row's position. Fresh
			// entries take consecutive values after orderMax, or keep the placeholder 0 when
			// appendAtTail is false.
			for (var i = 0; i < upsertBatch.Count; i++)
			{
				var entry = upsertBatch[i];
				int newSort;
				if (!entry.Fresh)
					newSort = entry.Order;
				else if (!appendAtTail)
					newSort = entry.Order;
				else
					newSort = ++orderMax;
				rows.Add((entry.Key, newSort, entry.Msg, entry.Json, entry.AppendAtTail, entry.SkipIfExistingRowid));
			}

			// This path applies no pruning, no reindex and no cap, and only the rows collected
			// above are written.
			UpsertMessageRowsUnsafe(conn, tx, cleanTid, rows, settledNumericIds);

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
}
