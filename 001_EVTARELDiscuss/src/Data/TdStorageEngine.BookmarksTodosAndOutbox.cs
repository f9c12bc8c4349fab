/*
 * Persists three kinds of local data in one SQLite database: message bookmarks keyed by thread and
 * message, personal to-do rows with reminder bookkeeping, and an outbox of field progress records
 * kept as JSON. Reads go through ExecuteReadPooledAsync, which supplies a connection and a
 * cancellation token. Every write first records _accountEpoch, then takes the I/O lock via
 * AcquireIoLockOffUiAsync, then checks again for disposal and for a changed epoch before using
 * EnsureConnectionUnsafe, and always releases _ioLock in a finally block. Failures are swallowed:
 * loads return empty results or null, and writes do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    /// <summary>
    /// Single-file SQLite-backed local persistence for the Discuss engine.
    /// </summary>
    public sealed partial class TdStorageEngine : IDisposable
    {
        /// <summary>
        /// True when the bubble should offer Open/Pin. Never add separate <c>has_document</c> /
        /// <c>has_drawing_hint</c> columns - derive from metadata or enclosure extensions.
        /// </summary>
        internal static int ComputeHasLinkedDrawing(DiscussMessageItem? msg)
        {
            // Returns an int flag rather than a bool. A null message counts as having no drawing.
            if (msg is null) return 0;
            // An explicit drawing link or pin wins before the file name is checked. Zero, negative
            // and null ids count as absent.
            if ((msg.LinkedDrawingId.GetValueOrDefault() > 0) ||
                (msg.PinnedDrawingPinId.GetValueOrDefault() > 0))
                return 1;

            // Trimming first means a name such as "plan.DWG " still matches, because the
            // comparison ignores case. The flag becomes 1 for that name.
            var fn = (msg.FileName ?? string.Empty).Trim();
            if (fn.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ||
                fn.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
                return 1;

            // All other messages, including those with an empty file name, get 0.
            return 0;
        }

        /// <summary>Escape SQLite LIKE metacharacters for patterns bound with an explicit ESCAPE clause.</summary>
        internal static string EscapeSqlLikePattern(string raw) =>
            raw.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("%", "\\%", StringComparison.Ordinal)
                .Replace("_", "\\_", StringComparison.Ordinal);

        /// <summary>
        /// Builds the lookup key used by LoadBookmarkedMessageKeysAsync, trimming and lowercasing
        /// the thread id so case and padding don't split entries. For example, (" Abc ", 42) gives
        /// "abc|42", and a null thread id gives "|42".
        /// </summary>
        public static string BuildBookmarkKey(string? threadId, long messageId) =>
            $"{(threadId ?? string.Empty).Trim().ToLowerInvariant()}|{messageId}";

        /// <summary>
        /// Returns every stored bookmark as a map from BuildBookmarkKey to its bookmark time in
        /// Unix milliseconds. Any failure yields an empty map, and that includes cancellation,
        /// since this method has no separate cancellation catch.
        /// </summary>
        public async Task<Dictionary<string, long>> LoadBookmarkedMessageKeysAsync()
        {
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    // The comparer ignores case, on top of the lowercasing already done in
                    // BuildBookmarkKey.
                    var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"SELECT thread_id, message_id, bookmarked_at_ms FROM bookmarked_messages";
                    using var r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await r.ReadAsync(token).ConfigureAwait(false))
                    {
                        var tid = r.GetString(0);
                        var mid = r.GetInt64(1);
                        var ts = r.GetInt64(2);
                        // Rows with a blank thread id or a non-positive message id are skipped,
                        // matching the guard in SetMessageBookmarkedAsync. If two rows normalise
                        // to the same key, the later row overwrites the earlier one.
                        if (string.IsNullOrWhiteSpace(tid) || mid <= 0) continue;
                        result[BuildBookmarkKey(tid, mid)] = ts;
                    }

                    return result;
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A fresh empty map is returned, so callers never receive null.
                return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Adds or removes one bookmark under the shared I/O lock. A blank thread id or a
        /// non-positive message id makes the call do nothing.
        /// </summary>
        public async Task SetMessageBookmarkedAsync(string threadId, long messageId, bool isBookmarked, long bookmarkedAtMs = 0)
        {
            if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0)
                return;

            var cleanTid = threadId.Trim();
            // A non-positive bookmarkedAtMs means the current UTC time is stored instead.
            var ts = bookmarkedAtMs > 0 ? bookmarkedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The epoch is read before waiting for the lock. The check after the lock can then
            // drop a write that was queued before the epoch changed.
            var entryEpoch = Interlocked.Read(ref _accountEpoch);
            // The lock is acquired outside the try block. The finally block therefore releases
            // only a lock that this call actually holds.
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                // An early return here still passes through the finally block, so the lock is
                // always released.
                if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
                    return;

                var conn = EnsureConnectionUnsafe();
                using (var cmd = conn.CreateCommand())
                {
                    if (isBookmarked)
                    {
                        // Inserting an existing (thread, message) pair only refreshes its
                        // timestamp. Repeated bookmarking therefore keeps one row.
                        cmd.CommandText = @"INSERT INTO bookmarked_messages(thread_id, message_id, bookmarked_at_ms)
VALUES ($tid, $mid, $ts)
ON CONFLICT(thread_id, message_id) DO UPDATE SET
    bookmarked_at_ms = excluded.bookmarked_at_ms";
                        cmd.Parameters.AddWithValue("$tid", cleanTid);
                        cmd.Parameters.AddWithValue("$mid", messageId);
                        cmd.Parameters.AddWithValue("$ts", ts);
                    }
                    else
                    {
                        // The NOCASE collation matches the thread id regardless of case when a
                        // bookmark is removed.
                        cmd.CommandText = @"DELETE FROM bookmarked_messages
WHERE thread_id = $tid COLLATE NOCASE AND message_id = $mid";
                        cmd.Parameters.AddWithValue("$tid", cleanTid);
                        cmd.Parameters.AddWithValue("$mid", messageId);
                    }

                    // Writes run without a cancellation token. Once started, they complete or fail
                    // inside the try block.
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // Durable best-effort.
            }
            finally
            {
                // Pairs with AcquireIoLockOffUiAsync. This must run on every path after the lock
                // is taken, or later writers would wait forever.
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Loads to-do rows, leaving out rows marked for pending deletion unless
        /// includePendingDelete is set. Cancellation propagates to the caller, and any other error
        /// yields an empty list.
        /// </summary>
        public async Task<List<DiscussTodoItem>> LoadUserTodosAsync(bool includePendingDelete = false)
        {
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    var list = new List<DiscussTodoItem>();
                    using var cmd = conn.CreateCommand();
                    // Both queries sort open items before completed ones, then by due date with
                    // missing dates placed last through a far-future default, then newest first.
                    // The ordering relies on due_date being stored as sortable text.
                    cmd.CommandText = includePendingDelete
                        ? @"SELECT local_id, server_id, title, description, due_date, priority, category, recurrence,
       reminder_time_utc_ms, is_completed, project_id, project_name, is_synced, is_pending_delete,
       notified_reminder_utc_ms, created_at_utc_ms, updated_at_utc_ms
FROM user_todos
ORDER BY is_completed ASC, COALESCE(due_date, '9999-12-31') ASC, created_at_utc_ms DESC"
                        : @"SELECT local_id, server_id, title, description, due_date, priority, category, recurrence,
       reminder_time_utc_ms, is_completed, project_id, project_name, is_synced, is_pending_delete,
       notified_reminder_utc_ms, created_at_utc_ms, updated_at_utc_ms
FROM user_todos
WHERE is_pending_delete = 0
ORDER BY is_completed ASC, COALESCE(due_date, '9999-12-31') ASC, created_at_utc_ms DESC";
                    using var r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await r.ReadAsync(token).ConfigureAwait(false))
                        list.Add(ReadUserTodoRowUnsafe(r));
                    return list;
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return new List<DiscussTodoItem>();
            }
        }

        /// <summary>
        /// Fetches one to-do by its trimmed local id. It returns null for a blank id, a missing row
        /// or a non-cancellation error.
        /// </summary>
        public async Task<DiscussTodoItem?> GetUserTodoByLocalIdAsync(string localId)
        {
            if (string.IsNullOrWhiteSpace(localId))
                return null;

            var cleanId = localId.Trim();
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"SELECT local_id, server_id, title, description, due_date, priority, category, recurrence,
       reminder_time_utc_ms, is_completed, project_id, project_name, is_synced, is_pending_delete,
       notified_reminder_utc_ms, created_at_utc_ms, updated_at_utc_ms
FROM user_todos
WHERE local_id = $lid
LIMIT 1";
                    cmd.Parameters.AddWithValue("$lid", cleanId);
                    using var r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    // An empty result maps to null rather than throwing.
                    if (!await r.ReadAsync(token).ConfigureAwait(false)) return null;
                    return ReadUserTodoRowUnsafe(r);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts or fully rewrites a to-do keyed by local_id. Items without a local id or a title
        /// are ignored.
        /// </summary>
        public async Task UpsertUserTodoAsync(DiscussTodoItem item)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.LocalId) || string.IsNullOrWhiteSpace(item.Title))
                return;

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Zero or negative timestamps are filled with the current time. This changes the
            // caller's item before the lock is taken, even if the write is later dropped.
            if (item.CreatedAtUtcMs <= 0) item.CreatedAtUtcMs = now;
            if (item.UpdatedAtUtcMs <= 0) item.UpdatedAtUtcMs = now;

            var entryEpoch = Interlocked.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
                    return;

                var conn = EnsureConnectionUnsafe();
                using (var cmd = conn.CreateCommand())
                {
                    // On conflict every column except created_at_utc_ms is overwritten. An update
                    // therefore keeps the original creation time.
                    cmd.CommandText = @"INSERT INTO user_todos(
    local_id, server_id, title, description, due_date, priority, category, recurrence,
    reminder_time_utc_ms, is_completed, project_id, project_name, is_synced, is_pending_delete,
    notified_reminder_utc_ms, created_at_utc_ms, updated_at_utc_ms)
VALUES (
    $lid, $sid, $title, $desc, $due, $prio, $cat, $rec,
    $rem, $comp, $pid, $pname, $synced, $pdel,
    $notified, $created, $updated)
ON CONFLICT(local_id) DO UPDATE SET
    server_id = excluded.server_id,
    title = excluded.title,
    description = excluded.description,
    due_date = excluded.due_date,
    priority = excluded.priority,
    category = excluded.category,
    recurrence = excluded.recurrence,
    reminder_time_utc_ms = excluded.reminder_time_utc_ms,
    is_completed = excluded.is_completed,
    project_id = excluded.project_id,
    project_name = excluded.project_name,
    is_synced = excluded.is_synced,
    is_pending_delete = excluded.is_pending_delete,
    notified_reminder_utc_ms = excluded.notified_reminder_utc_ms,
    updated_at_utc_ms = excluded.updated_at_utc_ms";
                    cmd.Parameters.AddWithValue("$lid", item.LocalId.Trim());
                    // Non-positive or null server ids are stored as NULL. The same rule applies to
                    // the reminder time and the project id below.
                    cmd.Parameters.AddWithValue("$sid", item.ServerId is > 0 ? item.ServerId.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$title", item.Title.Trim());
                    cmd.Parameters.AddWithValue("$desc", item.Description ?? string.Empty);
                    cmd.Parameters.AddWithValue("$due", string.IsNullOrWhiteSpace(item.DueDate) ? DBNull.Value : item.DueDate!.Trim());
                    // Priority, category and recurrence go through the same
                    // DiscussTodoRecurrenceHelper normalisers that ReadUserTodoRowUnsafe applies
                    // on read, so stored and loaded values stay consistent.
                    cmd.Parameters.AddWithValue("$prio", DiscussTodoRecurrenceHelper.NormalizePriority(item.Priority));
                    cmd.Parameters.AddWithValue("$cat", DiscussTodoRecurrenceHelper.NormalizeCategory(item.Category));
                    cmd.Parameters.AddWithValue("$rec", DiscussTodoRecurrenceHelper.NormalizeRule(item.Recurrence));
                    cmd.Parameters.AddWithValue("$rem", item.ReminderTimeUtcMs is > 0 ? item.ReminderTimeUtcMs.Value : (object)DBNull.Value);
                    // Nullable flags count as true only when exactly true. A null flag is stored
                    // as 0.
                    cmd.Parameters.AddWithValue("$comp", item.IsCompleted == true ? 1 : 0);
                    cmd.Parameters.AddWithValue("$pid", item.ProjectId is > 0 ? item.ProjectId.Value : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("$pname", item.ProjectName ?? string.Empty);
                    cmd.Parameters.AddWithValue("$synced", item.IsSynced == true ? 1 : 0);
                    cmd.Parameters.AddWithValue("$pdel", item.IsPendingDelete == true ? 1 : 0);
                    cmd.Parameters.AddWithValue("$notified", item.NotifiedReminderUtcMs);
                    cmd.Parameters.AddWithValue("$created", item.CreatedAtUtcMs);
                    cmd.Parameters.AddWithValue("$updated", item.UpdatedAtUtcMs);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // best-effort
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Deletes the row outright, in contrast to the is_pending_delete flag that
        /// UpsertUserTodoAsync can set. A missing row is not an error.
        /// </summary>
        public async Task DeleteUserTodoByLocalIdAsync(string localId)
        {
            if (string.IsNullOrWhiteSpace(localId))
                return;

            var entryEpoch = Interlocked.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
                    return;

                var conn = EnsureConnectionUnsafe();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM user_todos WHERE local_id = $lid";
                    cmd.Parameters.AddWithValue("$lid", localId.Trim());
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // best-effort
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Records that a reminder fired. When a positive next reminder time is given, the same
        /// statement also moves the reminder forward and marks the row unsynced.
        /// </summary>
        public async Task MarkUserTodoReminderNotifiedAsync(string localId, long notifiedUtcMs, long? nextReminderUtcMs = null)
        {
            if (string.IsNullOrWhiteSpace(localId))
                return;

            var entryEpoch = Interlocked.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
                    return;

                var conn = EnsureConnectionUnsafe();
                using (var cmd = conn.CreateCommand())
                {
                    if (nextReminderUtcMs.HasValue && nextReminderUtcMs.Value > 0)
                    {
                        // The CASE keeps updated_at_utc_ms strictly increasing. For example, with
                        // notified 1000 and a stored value of 1500, the result is 1501. With
                        // notified 2000 it becomes 2000.
                        cmd.CommandText = @"UPDATE user_todos
SET notified_reminder_utc_ms = $notified,
    reminder_time_utc_ms = $nextRem,
    is_synced = 0,
    updated_at_utc_ms = CASE WHEN $notified > updated_at_utc_ms THEN $notified ELSE updated_at_utc_ms + 1 END
WHERE local_id = $lid";
                        cmd.Parameters.AddWithValue("$nextRem", nextReminderUtcMs.Value);
                    }
                    else
                    {
                        // Without a next reminder, only the notified timestamp changes. Sync state
                        // and the update time are left alone.
                        cmd.CommandText = @"UPDATE user_todos
SET notified_reminder_utc_ms = $notified
WHERE local_id = $lid";
                    }

                    // Parameters are bound by name, so adding $notified after $nextRem has no
                    // effect on the order of placeholders in the SQL.
                    cmd.Parameters.AddWithValue("$notified", notifiedUtcMs);
                    cmd.Parameters.AddWithValue("$lid", localId.Trim());
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // best-effort
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Maps one row in the column order shared by all the to-do SELECT statements. Changing a
        /// query's column list without changing these ordinals would misread fields.
        /// </summary>
        private static DiscussTodoItem ReadUserTodoRowUnsafe(SqliteDataReader r)
        {
            // A NULL local_id is replaced with a newly generated GUID string. Each read of such a
            // row therefore yields a different id.
            return new DiscussTodoItem
            {
                LocalId = r.IsDBNull(0) ? Guid.NewGuid().ToString("N") : r.GetString(0),
                ServerId = r.IsDBNull(1) ? (int?)null : r.GetInt32(1),
                Title = r.IsDBNull(2) ? string.Empty : r.GetString(2),
                Description = r.IsDBNull(3) ? string.Empty : r.GetString(3),
                DueDate = r.IsDBNull(4) ? null : r.GetString(4),
                Priority = DiscussTodoRecurrenceHelper.NormalizePriority(r.IsDBNull(5) ? "MEDIUM" : r.GetString(5)),
                Category = DiscussTodoRecurrenceHelper.NormalizeCategory(r.IsDBNull(6) ? "General" : r.GetString(6)),
                Recurrence = DiscussTodoRecurrenceHelper.NormalizeRule(r.IsDBNull(7) ? "NONE" : r.GetString(7)),
                ReminderTimeUtcMs = r.IsDBNull(8) ? (long?)null : r.GetInt64(8),
                IsCompleted = !r.IsDBNull(9) && r.GetInt32(9) != 0,
                ProjectId = r.IsDBNull(10) ? (int?)null : r.GetInt32(10),
                ProjectName = r.IsDBNull(11) ? string.Empty : r.GetString(11),
                IsSynced = !r.IsDBNull(12) && r.GetInt32(12) != 0,
                IsPendingDelete = !r.IsDBNull(13) && r.GetInt32(13) != 0,
                NotifiedReminderUtcMs = r.IsDBNull(14) ? 0 : r.GetInt64(14),
                CreatedAtUtcMs = r.IsDBNull(15) ? 0 : r.GetInt64(15),
                UpdatedAtUtcMs = r.IsDBNull(16) ? 0 : r.GetInt64(16)
            };
        }

        /// <summary>
        /// Inserts or rewrites one outbox record keyed by its trimmed id. Records without an id or
        /// a request are ignored.
        /// </summary>
        public async Task UpsertFieldProgressOutboxAsync(FieldProgressOutboxRecord record)
        {
            if (record is null || string.IsNullOrWhiteSpace(record.Id) || record.Request is null)
                return;

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var createdMs = record.CreatedUtcMs > 0 ? record.CreatedUtcMs : now;
            var updatedMs = record.UpdatedUtcMs > 0 ? record.UpdatedUtcMs : now;
            var cleanId = record.Id.Trim();
            // A blank status is stored as "queued", and any other status is stored trimmed and
            // lowercased. For example, " Failed " becomes "failed".
            var cleanStatus = string.IsNullOrWhiteSpace(record.Status)
                ? "queued"
                : record.Status.Trim().ToLowerInvariant();
            // The whole record is serialised before the lock is taken. The payload therefore
            // reflects the record as passed in, not the cleaned column values.
            var payloadJson = JsonSerializer.Serialize(record, JsonOpts);
            var entryEpoch = Interlocked.Read(ref _accountEpoch);

            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
                    return;

                var conn = EnsureConnectionUnsafe();
                using var cmd = conn.CreateCommand();
                // As with to-dos, created_utc_ms is left untouched on conflict, while every other
                // column is refreshed.
                cmd.CommandText = @"INSERT INTO field_progress_outbox(
    id, thread_id, project_file, task_id, status, retry_count,
    created_utc_ms, updated_utc_ms, next_retry_utc_ms, last_error, json_payload)
VALUES ($id, $tid, $proj, $taskId, $status, $retry, $created, $updated, $nextRetry, $err, $json)
ON CONFLICT(id) DO UPDATE SET
    thread_id = excluded.thread_id,
    project_file = excluded.project_file,
    task_id = excluded.task_id,
    status = excluded.status,
    retry_count = excluded.retry_count,
    updated_utc_ms = excluded.updated_utc_ms,
    next_retry_utc_ms = excluded.next_retry_utc_ms,
    last_error = excluded.last_error,
    json_payload = excluded.json_payload";
                cmd.Parameters.AddWithValue("$id", cleanId);
                cmd.Parameters.AddWithValue("$tid", record.ThreadId ?? string.Empty);
                cmd.Parameters.AddWithValue("$proj", record.Request.ProjectFile ?? string.Empty);
                cmd.Parameters.AddWithValue("$taskId", record.Request.TaskId ?? string.Empty);
                cmd.Parameters.AddWithValue("$status", cleanStatus);
                // Negative retry counts and retry times are clamped to 0 in the columns.
                cmd.Parameters.AddWithValue("$retry", Math.Max(0, record.RetryCount));
                cmd.Parameters.AddWithValue("$created", createdMs);
                cmd.Parameters.AddWithValue("$updated", updatedMs);
                cmd.Parameters.AddWithValue("$nextRetry", Math.Max(0, record.NextRetryUtcMs));
                cmd.Parameters.AddWithValue("$err", record.LastError ?? string.Empty);
                cmd.Parameters.AddWithValue("$json", payloadJson);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // best-effort
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Returns up to limit outbox records, oldest first by creation time, rebuilt from
        /// json_payload. Status is not filtered here. Cancellation propagates, and other errors
        /// give an empty list.
        /// </summary>
        public async Task<List<FieldProgressOutboxRecord>> LoadPendingFieldProgressOutboxAsync(int limit = 200)
        {
            // The limit is kept between 1 and 1000. For example, 0 becomes 1 and 5000 becomes
            // 1000.
            var effectiveLimit = Math.Clamp(limit, 1, 1000);
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    var items = new List<FieldProgressOutboxRecord>();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"SELECT json_payload
FROM field_progress_outbox
ORDER BY created_utc_ms ASC
LIMIT $lim";
                    cmd.Parameters.AddWithValue("$lim", effectiveLimit);
                    int corruptRows = 0;
                    Exception? firstCorruptEx = null;
                    using var r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await r.ReadAsync(token).ConfigureAwait(false))
                    {
                        // Each row is parsed on its own, so one unreadable payload is counted and
                        // skipped without losing the rest of the batch.
                        try
                        {
                            if (r.IsDBNull(0))
                                continue;
                            var rec = JsonSerializer.Deserialize<FieldProgressOutboxRecord>(r.GetString(0), JsonOpts);
                            // Payloads that deserialise to null or have a blank id are silently
                            // dropped and are not counted as corrupt.
                            if (rec is not null && !string.IsNullOrWhiteSpace(rec.Id))
                                items.Add(rec);
                        }
                        catch (Exception rowEx)
                        {
                            corruptRows++;
                            // Only the first exception is kept, to go with the count passed to
                            // LogCorruptRowSummaryIfAny.
                            firstCorruptEx ??= rowEx;
                        }
                    }

                    LogCorruptRowSummaryIfAny("field_progress_outbox", corruptRows, firstCorruptEx);
                    return items;
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return new List<FieldProgressOutboxRecord>();
            }
        }

        /// <summary>
        /// Removes an outbox entry by its trimmed id under the same lock-and-epoch pattern as the
        /// other writes. A missing row is not an error.
        /// </summary>
        public async Task DeleteFieldProgressOutboxAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return;
            var entryEpoch = Interlocked.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Interlocked.Read(ref _accountEpoch) != entryEpoch)
                    return;

                var conn = EnsureConnectionUnsafe();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM field_progress_outbox WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", id.Trim());
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // best-effort
            }
            finally
            {
                _ioLock.Release();
            }
        }
    }
}
