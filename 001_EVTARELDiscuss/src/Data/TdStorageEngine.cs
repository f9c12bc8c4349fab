/*
 * Keeps a per-account SQLite cache of key-value settings and message reminders, with all writes
 * serialized through one I/O lock that is acquired off the calling thread. Callers enter through
 * AcquireIoLockOffUiAsync, which chains each request onto a FIFO task tail, and must release
 * _ioLock when done. Reads go through a pooled read path instead of that queue. An account epoch
 * counter is bumped on every account switch, and each writer compares it before touching the
 * database, so work queued for one account never lands in another account's store. Cloud reminders
 * are merged in one transaction where the newer updated timestamp wins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EVTAREL.Scheduler.Services;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data {
    public sealed partial class TdStorageEngine : IDisposable {
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        private static readonly byte[] StorageEntropy = Encoding.UTF8.GetBytes("EVTAREL.Discuss.CacheStore.v1");
        private static readonly byte[] DpapiBlobHeader = Encoding.ASCII.GetBytes("PMDDP1\0");
        private const string WalEncryptedLinePrefix = "PMDDP1:";
        public const string StoreDbFileName = "discuss_store.db";
        public const string StoreKeyFileName = "store.key.dpapi";
        public const int MaxCachedTranslations = 2000;
        public const int MaxCachedLinkPreviews = 500;
        public const int MaxHistoryMessagesPerThread = 25000;
        internal const int MaxReadPoolConnections = 4;

        /// <summary>
        /// Written by whichever pool thread last acquired the I/O lock, so tests can check that the
        /// acquisition ran on a thread-pool thread rather than the caller's thread.
        /// </summary>
        private int _lastDbWorkerThreadIdForTests;
        private bool _lastDbWorkerWasThreadPoolForTests;

        static TdStorageEngine()
        {
            // Initializes the SQLitePCLRaw provider once per process, before any connection in
            // this type is opened.
            SQLitePCL.Batteries_V2.Init();
        }

        /// <summary>
        /// Read with Volatile because ConfigureAccount and ConfigureAccountAsync increment it with
        /// Interlocked from other threads.
        /// </summary>
        internal long AccountEpoch => Volatile.Read(ref _accountEpoch);
        internal int LastDbWorkerThreadIdForTests => Volatile.Read(ref _lastDbWorkerThreadIdForTests);
        internal bool LastDbWorkerWasThreadPoolForTests => Volatile.Read(ref _lastDbWorkerWasThreadPoolForTests);

        /// <summary>
        /// Gives FIFO ordering: each request is appended as a continuation of _workerTail, so a
        /// step cannot start waiting on _ioLock until the previous step has already acquired it. On
        /// success the caller owns _ioLock and must release it. If the await throws, the lock was
        /// never taken and must not be released.
        /// </summary>
        private Task AcquireIoLockOffUiAsync(CancellationToken ct = default)
        {
            // An already cancelled token fails fast without joining the queue.
            if (ct.IsCancellationRequested)
            {
                return Task.FromCanceled(ct);
            }

            // RunContinuationsAsynchronously keeps the caller's code from running inline inside
            // TrySetResult. The queue step can then finish, and the next waiter can start its own
            // wait.
            TaskCompletionSource tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_workerQueueLock)
            {
                Task prior = _workerTail;
                // TaskScheduler.Default puts the acquisition on the thread pool even when called
                // from the UI thread. Unwrap makes the tail complete only when the async step has
                // finished, not when it has merely started.
                _workerTail = prior.ContinueWith(
                    _ => AcquireQueuedIoLockStepAsync(tcs, ct),
                    CancellationToken.None,
                    TaskContinuationOptions.RunContinuationsAsynchronously,
                    TaskScheduler.Default).Unwrap();
            }

            return tcs.Task;
        }

        /// <summary>
        /// Never throws, because every outcome is routed into tcs. The task chained on _workerTail
        /// therefore always completes normally, and ConfigureAccount's wait on the tail cannot fail
        /// because of an earlier waiter.
        /// </summary>
        private async Task AcquireQueuedIoLockStepAsync(TaskCompletionSource tcs, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                // A cancellation observed here skips the semaphore entirely. The queue moves on,
                // and the caller sees a cancelled task without owning the lock.
                tcs.TrySetCanceled(ct);
                return;
            }

            try
            {
                await _ioLock.WaitAsync(ct).ConfigureAwait(false);
                Volatile.Write(ref _lastDbWorkerThreadIdForTests, Environment.CurrentManagedThreadId);
                Volatile.Write(ref _lastDbWorkerWasThreadPoolForTests, Thread.CurrentThread.IsThreadPoolThread);
                tcs.TrySetResult();
            }
            catch (OperationCanceledException w)
            {
                // Prefers the token carried by the exception and falls back to ct when that token
                // cannot be cancelled.
                tcs.TrySetCanceled(w.CancellationToken.CanBeCanceled ? w.CancellationToken : ct);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }
        internal static string? BaseCacheDirOverrideForTests { get; set; }

        /// <summary>
        /// A non-blank test override is made absolute. Otherwise the cache lives under
        /// LocalApplicationData in EVTAREL.Scheduler\DiscussCache.
        /// </summary>
        internal static string DefaultBaseCacheDir =>
            string.IsNullOrWhiteSpace(BaseCacheDirOverrideForTests) ?
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EVTAREL.Scheduler",
                    "DiscussCache")
                : Path.GetFullPath(BaseCacheDirOverrideForTests);

        public TdStorageEngine(string serverUrl, string username)
            : this(serverUrl, username, DefaultBaseCacheDir, workspaceId: null) {
        }

        public TdStorageEngine(string serverUrl, string username, string baseCacheDir)
            : this(serverUrl, username, baseCacheDir, workspaceId: null) {
        }

        /// <summary>
        /// Single-holder write lock for _conn and the account fields. It is taken either through
        /// the FIFO queue or, in ConfigureAccount, directly with Wait.
        /// </summary>
        private readonly SemaphoreSlim _ioLock = new(1, 1);
        private readonly object _workerQueueLock = new();
        /// <summary>
        /// Tail of the FIFO acquisition chain. It is read and replaced only under _workerQueueLock.
        /// </summary>
        private Task _workerTail = Task.CompletedTask;
        private readonly string _baseCacheDir;
        private string _accountRootDir = string.Empty;
        private string _accountKey = "_default";
        /// <summary>Invalidates <see cref="AcquireIoLockOffUiAsync"/> completions so disposed or
        /// reconfigured connections cannot return a stale SQLite handle.</summary>
        private long _accountEpoch;
        private SqliteConnection? _conn;
        private bool _legacyMigrationAttempted;
        private volatile bool _disposed;
        private volatile bool _ftsUsesTrigram = true;

        // A small pool of read-only SQLite connections allows up to
        // MaxReadPoolConnections concurrent read operations without blocking
        // behind the write-lock holder.
        private readonly SemaphoreSlim _readPoolSlots = new(MaxReadPoolConnections, MaxReadPoolConnections);
        private readonly object _readPoolSync = new();
        private readonly Stack<PooledReadConnection> _idleReadConns = new();
        private int _activeReadLeases;
        private bool _readPoolDraining;
        private TaskCompletionSource? _readDrainTcs;
        private volatile bool _writerReadyForReadPool;
        private string? _activeDbKeyHex;
        private int _currentConcurrentReadersForTests;
        private int _peakConcurrentReadersForTests;
        private int _readPoolHitsForTests;
        private int _readPoolOpensForTests;

        public TdStorageEngine(string serverUrl, string username, string baseCacheDir, string? workspaceId) {
            // Normalized to a full path so the account root built from it compares consistently in
            // ConfigureAccount.
            _baseCacheDir = Path.GetFullPath(baseCacheDir);
            ConfigureAccount(serverUrl, username, workspaceId);
        }

        internal static TdStorageEngine CreateForDefaultCache(string serverUrl, string username, string? workspaceId)
            => new(serverUrl, username, DefaultBaseCacheDir, workspaceId);

        internal string BaseCacheDirectory => _baseCacheDir;

        public string AccountRootDir => _accountRootDir;
        public string AccountKey => _accountKey;
        public string StoreDatabasePath => Path.Combine(_accountRootDir, StoreDbFileName);
        public string StoreKeyPath => Path.Combine(_accountRootDir, StoreKeyFileName);

        /// <summary>
        /// Stable partition id for server + signed-in user. Changing either value switches the local store.
        /// <paramref name="workspaceId"/> (company workspace) further partitions blobs so personal and each
        /// company DB stay separate.
        /// </summary>
        public static string ComputeAccountKey(string serverUrl, string? username, string? workspaceId = null) {
            // Fallback server name used when serverUrl is blank or not an absolute URI.
            string serverName = "planningpmd";
            if (!string.IsNullOrWhiteSpace(serverUrl) && Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var uri))
            {
                serverName = uri.GetLeftPart(UriPartial.Authority).Trim().ToLowerInvariant();
                serverName = SuiteSessionVault.LocalAccountNamespace(serverName);
            }

            string user = string.IsNullOrWhiteSpace(username) ? "guest" : username.Trim().ToLowerInvariant();
            string ws = (workspaceId ?? string.Empty).Trim().ToLowerInvariant();
            // A "company:" prefix is stripped, so "Company: 42" and "42" both yield workspace
            // "42".
            if (ws.StartsWith("company:", StringComparison.Ordinal)) {
                ws = ws["company:".Length..].Trim();
            }

            // Empty, "personal", "0" and "none" all map to the two-part string. The personal store
            // therefore shares one key no matter which of these spellings the caller uses.
            string scoped = string.IsNullOrEmpty(ws) || ws == "personal" || ws == "0" || ws == "none"
                ? $"{serverName}\n{user}"
                : $"{serverName}\n{user}\nws:{ws}";
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(scoped));
            // Takes the first 32 hex characters (128 bits) of the SHA-256 digest, lowercased, as
            // the directory name under the base cache dir.
            return Convert.ToHexString(digest)[..32].ToLowerInvariant();
        }

        /// <summary>Switch to another server + signed-in user without replacing the object (keeps store handles alive).</summary>
        public void ConfigureAccount(string serverUrl, string? username, string? workspaceId = null) {
            if (_disposed)
                return;

            // Incremented before waiting, so any write that captured the old epoch and has not yet
            // taken the lock will see a mismatch and skip its work.
            Interlocked.Increment(ref _accountEpoch);

            string nextKey = ComputeAccountKey(serverUrl, username, workspaceId);
            string nextRoot = Path.Combine(_baseCacheDir, nextKey);
            Task pending;
            lock (_workerQueueLock) {
                pending = _workerTail;
            }

            try {
                // Waits at most 3 seconds for queued acquisitions ahead of it, then proceeds
                // anyway. A timeout simply returns false, and only exceptions are logged.
                if (!pending.IsCompleted)
                    pending.Wait(3000);
            }
            catch (Exception ex) {
                DiscussDiagnosticLogger.Warn("storage", $"Pending write queue drain failed on account switch: {ex.GetType().Name}: {ex.Message}");
            }

            bool entered = false;
            try {
                // Blocks the calling thread directly on the semaphore instead of joining the FIFO
                // queue.
                _ioLock.Wait();
                entered = true;
                // Checked again after taking the lock because disposal may have happened while
                // waiting.
                if (_disposed)
                    return;
                // Only a real change of root closes the open connection. It also clears the
                // legacy-migration flag so the new root gets its own attempt. Reconfiguring the
                // same account keeps the handle.
                if (!string.Equals(_accountRootDir, nextRoot, StringComparison.OrdinalIgnoreCase)) {
                    CloseConnectionUnsafe();
                    _legacyMigrationAttempted = false;
                }

                _accountKey = nextKey;
                _accountRootDir = nextRoot;
                // Creates the root eagerly, so later connection opens and file reads can assume it
                // exists.
                Directory.CreateDirectory(_accountRootDir);
            }
            finally {
                if (entered)
                    _ioLock.Release();
            }
        }

        public async Task ConfigureAccountAsync(string serverUrl, string? username, string? workspaceId = null)
        {
            if (_disposed)
            {
                return;
            }

            Interlocked.Increment(ref _accountEpoch);

            string nextKey = ComputeAccountKey(serverUrl, username, workspaceId);
            string nextRoot = Path.Combine(_baseCacheDir, nextKey);
            // Unlike the synchronous version, this goes through the FIFO queue with no timeout, so
            // it runs after every acquisition already queued.
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed)
                {
                    return;
                }

                if (!string.Equals(_accountRootDir, nextRoot, StringComparison.OrdinalIgnoreCase))
                {
                    CloseConnectionUnsafe();
                    _legacyMigrationAttempted = false;
                }

                _accountKey = nextKey;
                _accountRootDir = nextRoot;
                Directory.CreateDirectory(_accountRootDir);
            }
            finally
            {
                // Released unconditionally, because any failure to acquire throws from the await
                // before this try block is entered.
                _ioLock.Release();
            }
        }

        /// <summary>
        /// These legacy file paths are computed from the current _accountRootDir on each access, so
        /// they follow account switches.
        /// </summary>
        private string LegacyProjectsPath => Path.Combine(_accountRootDir, "projects.json");
        private string LegacyClearedCutoffsPath => Path.Combine(_accountRootDir, "cleared_cutoffs.json");
        private string LegacyDeletedDialogsPath => Path.Combine(_accountRootDir, "deleted_dialogs.json");
        private string LegacyMutedThreadsPath => Path.Combine(_accountRootDir, "muted_threads.json");
        private string LegacyDownloadedFilesPath => Path.Combine(_accountRootDir, "downloaded_files.json");
        private string LegacyTranslationsPath => Path.Combine(_accountRootDir, "translations.json");
        private string LegacyLinkPreviewsPath => Path.Combine(_accountRootDir, "link_previews.json");
        private string LegacyOutboxWalPath => Path.Combine(_accountRootDir, "outbox.wal.jsonl");
        private string LegacyHistoriesDir => Path.Combine(_accountRootDir, "histories");

        public static string BuildTranslationCacheKey(long messageId, string targetLang)
        {
            // When NormalizeLangTag returns null, the raw tag is trimmed and lowercased. For
            // example, message 42 with " FR " gives "42:fr".
            string canon = ChatTranslationService.NormalizeLangTag(targetLang)
                          ?? (targetLang ?? string.Empty).Trim().ToLowerInvariant();
            return $"{messageId}:{canon}";
        }

        public async Task<string?> GetMetaAsync(string key) {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            // Trimmed the same way SetMetaAsync trims, so padded keys still match.
            string cleanKey = key.Trim();
            try {
                // Runs on a pooled read connection rather than the FIFO write queue, so it does
                // not wait behind queued writers.
                return await ExecuteReadPooledAsync<string?>(async (conn, token) => {
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT value FROM kv_meta WHERE key = $k LIMIT 1";
                    cmd.Parameters.AddWithValue("$k", cleanKey);
                    // A non-text stored value yields null through the as-cast, the same as a
                    // missing key.
                    return await cmd.ExecuteScalarAsync(token).ConfigureAwait(false) as string;
                }).ConfigureAwait(false);
            }
            catch (Exception) {
                // Every failure, including cancellation, becomes null. Callers cannot tell an
                // error from an absent key.
                return null;
            }
        }

        public async Task SetMetaAsync(string key, string? value) {
            if (string.IsNullOrWhiteSpace(key))
                return;

            // Captured before queueing. If the account changes before the lock is granted, the
            // write is dropped rather than applied to the new account's store.
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                    return;
                SqliteConnection conn = EnsureConnectionUnsafe();
                using SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText =
                    """
                    INSERT INTO kv_meta(key, value)
                    VALUES ($k, $v)
                    ON CONFLICT(key) DO UPDATE SET value = excluded.value
                    """;
                cmd.Parameters.AddWithValue("$k", key.Trim());
                // A null value is stored as an empty string, so a later GetMetaAsync returns ""
                // rather than null.
                cmd.Parameters.AddWithValue("$v", value ?? string.Empty);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception ex) {
                DiscussDiagnosticLogger.TraceSwallowed("storage", "set_meta_async", ex);
            }
            finally {
                _ioLock.Release();
            }
        }

        public async Task UpsertMessageReminderAsync(DiscussMessageReminder? reminder)
        {
            if (reminder is null || string.IsNullOrWhiteSpace(reminder.Id)
                                 || string.IsNullOrWhiteSpace(reminder.ThreadId))
            {
                return;
            }

            // Zero or negative timestamps are replaced with the current time. A positive
            // UpdatedUtcMs from the caller is kept as is, so callers must advance it themselves
            // for the edit to win a later cloud reconcile.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long createdMs = reminder.CreatedUtcMs > 0 ? reminder.CreatedUtcMs : nowMs;
            long updatedMs = reminder.UpdatedUtcMs > 0 ? reminder.UpdatedUtcMs : nowMs;
            // Writes the effective timestamps back into the caller's object, so it matches the
            // stored row.
            reminder.CreatedUtcMs = createdMs;
            reminder.UpdatedUtcMs = updatedMs;
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                {
                    return;
                }

                SqliteConnection conn = EnsureConnectionUnsafe();
                using SqliteCommand cmd = conn.CreateCommand();
                // On conflict every column except created_utc_ms is overwritten, so the first
                // stored creation time survives later upserts.
                cmd.CommandText =
                    """
                    INSERT INTO message_reminders(
                        id, thread_id, message_id, project_file, task_id, wbs,
                        thread_title, sender_name, preview_text, note,
                        due_utc_ms, status, created_utc_ms, updated_utc_ms, notified_utc_ms)
                    VALUES (
                        $id, $tid, $mid, $proj, $taskId, $wbs,
                        $title, $sender, $preview, $note,
                        $due, $status, $created, $updated, $notified)
                    ON CONFLICT(id) DO UPDATE SET
                        thread_id = excluded.thread_id,
                        message_id = excluded.message_id,
                        project_file = excluded.project_file,
                        task_id = excluded.task_id,
                        wbs = excluded.wbs,
                        thread_title = excluded.thread_title,
                        sender_name = excluded.sender_name,
                        preview_text = excluded.preview_text,
                        note = excluded.note,
                        due_utc_ms = excluded.due_utc_ms,
                        status = excluded.status,
                        updated_utc_ms = excluded.updated_utc_ms,
                        notified_utc_ms = excluded.notified_utc_ms
                    """;
                cmd.Parameters.AddWithValue("$id", reminder.Id.Trim());
                cmd.Parameters.AddWithValue("$tid", reminder.ThreadId.Trim());
                cmd.Parameters.AddWithValue("$mid", reminder.MessageId);
                cmd.Parameters.AddWithValue("$proj", reminder.ProjectFile ?? string.Empty);
                cmd.Parameters.AddWithValue("$taskId", reminder.TaskId ?? string.Empty);
                cmd.Parameters.AddWithValue("$wbs", reminder.Wbs ?? string.Empty);
                cmd.Parameters.AddWithValue("$title", reminder.ThreadTitle ?? string.Empty);
                cmd.Parameters.AddWithValue("$sender", reminder.SenderName ?? string.Empty);
                cmd.Parameters.AddWithValue("$preview", reminder.PreviewText ?? string.Empty);
                cmd.Parameters.AddWithValue("$note", reminder.Note ?? string.Empty);
                cmd.Parameters.AddWithValue("$due", reminder.DueUtcMs);
                // Blank status defaults to "pending", and all statuses are lowercased so the IN
                // ('pending', 'snoozed') filter in LoadActiveMessageRemindersAsync matches them.
                cmd.Parameters.AddWithValue(
                    "$status",
                    string.IsNullOrWhiteSpace(reminder.Status) ? "pending" : reminder.Status.Trim().ToLowerInvariant());
                cmd.Parameters.AddWithValue("$created", createdMs);
                cmd.Parameters.AddWithValue("$updated", updatedMs);
                cmd.Parameters.AddWithValue("$notified", reminder.NotifiedUtcMs);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _ioLock.Release();
            }
        }

        public async Task<DiscussMessageReminder?> GetMessageReminderByIdAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            string cleanId = id.Trim();
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    using SqliteCommand cmd = conn.CreateCommand();
                    // Column order must match what ReadReminderRowUnsafe reads.
                    // LoadActiveMessageRemindersAsync selects the same list in the same order.
                    cmd.CommandText =
                        """
                        SELECT id, thread_id, message_id, project_file, task_id, wbs,
                               thread_title, sender_name, preview_text, note,
                               due_utc_ms, status, created_utc_ms, updated_utc_ms, notified_utc_ms
                        FROM message_reminders
                        WHERE id = $id
                        LIMIT 1
                        """;
                    cmd.Parameters.AddWithValue("$id", cleanId);
                    using SqliteDataReader r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    if (!await r.ReadAsync(token).ConfigureAwait(false))
                    {
                        return null;
                    }

                    return ReadReminderRowUnsafe(r);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller, while any other failure is reported as
                // "not found".
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<List<DiscussMessageReminder>> LoadActiveMessageRemindersAsync(int limit = 200)
        {
            // The limit is clamped to 1..MaxCachedLinkPreviews. For example, 0 becomes 1 and 10000
            // becomes 500.
            int effectiveLimit = Math.Clamp(limit, 1, MaxCachedLinkPreviews);
            try
            {
                return await ExecuteReadPooledAsync(async (conn, token) =>
                {
                    List<DiscussMessageReminder> items = new();
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText =
                        """
                        SELECT id, thread_id, message_id, project_file, task_id, wbs,
                               thread_title, sender_name, preview_text, note,
                               due_utc_ms, status, created_utc_ms, updated_utc_ms, notified_utc_ms
                        FROM message_reminders
                        WHERE status IN ('pending', 'snoozed')
                        ORDER BY due_utc_ms ASC
                        LIMIT $lim
                        """;
                    cmd.Parameters.AddWithValue("$lim", effectiveLimit);
                    using SqliteDataReader r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await r.ReadAsync(token).ConfigureAwait(false))
                    {
                        items.Add(ReadReminderRowUnsafe(r));
                    }

                    return items;
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return new List<DiscussMessageReminder>();
            }
        }

        public async Task<long> ReconcileCloudRemindersAsync(
            IReadOnlyList<DiscussMessageReminder>? remoteItems)
        {
            // A null or empty batch returns 0 without taking the lock.
            if (remoteItems is null || remoteItems.Count == 0)
            {
                return 0L;
            }

            long maxUpdatedMs = 0L;
            long entryEpoch = Volatile.Read(ref _accountEpoch);
            await AcquireIoLockOffUiAsync().ConfigureAwait(false);
            try
            {
                if (_disposed || Volatile.Read(ref _accountEpoch) != entryEpoch)
                {
                    return 0L;
                }

                SqliteConnection conn = EnsureConnectionUnsafe();
                using SqliteTransaction tx = conn.BeginTransaction();
                foreach (DiscussMessageReminder? remote in remoteItems)
                {
                    if (remote is null || string.IsNullOrWhiteSpace(remote.Id))
                    {
                        continue;
                    }

                    string rid = remote.Id.Trim();
                    // A missing updated time falls back to the created time.
                    long remoteUpdated = remote.UpdatedUtcMs > 0
                        ? remote.UpdatedUtcMs
                        : remote.CreatedUtcMs;
                    // The returned maximum counts every item with an Id, including ones later
                    // skipped as older, deleted, or lacking a ThreadId.
                    if (remoteUpdated > maxUpdatedMs)
                    {
                        maxUpdatedMs = remoteUpdated;
                    }

                    long localUpdated = 0L;
                    long localDue = 0L;
                    long localNotified = 0L;
                    bool exists = false;
                    using (SqliteCommand sel = conn.CreateCommand())
                    {
                        sel.Transaction = tx;
                        sel.CommandText =
                            "SELECT due_utc_ms, updated_utc_ms, notified_utc_ms " +
                            "FROM message_reminders WHERE id = $id LIMIT 1";
                        sel.Parameters.AddWithValue("$id", rid);
                        using SqliteDataReader sr = await sel.ExecuteReaderAsync().ConfigureAwait(false);
                        if (await sr.ReadAsync().ConfigureAwait(false))
                        {
                            exists = true;
                            localDue = sr.IsDBNull(0) ? 0L : sr.GetInt64(0);
                            localUpdated = sr.IsDBNull(1) ? 0L : sr.GetInt64(1);
                            localNotified = sr.IsDBNull(2) ? 0L : sr.GetInt64(2);
                        }
                    }

                    // Remote wins when there is no local row, when it is at least as new (ties go
                    // to remote), or when it carries no usable timestamp at all. For example,
                    // local 1000 against remote 900 keeps local, while local 1000 against remote 0
                    // takes remote.
                    bool applyRemote = !exists
                                       || localUpdated <= remoteUpdated
                                       || remoteUpdated <= 0L;
                    if (!applyRemote)
                    {
                        continue;
                    }

                    // A winning "deleted" status removes the local row instead of storing a
                    // tombstone. It only needs an Id, because this check runs before the ThreadId
                    // check.
                    if (string.Equals(
                            remote.Status,
                            "deleted",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        using SqliteCommand del = conn.CreateCommand();
                        del.Transaction = tx;
                        del.CommandText = "DELETE FROM message_reminders WHERE id = $id";
                        del.Parameters.AddWithValue("$id", rid);
                        await del.ExecuteNonQueryAsync().ConfigureAwait(false);
                        continue;
                    }

                    // A non-deleted item without a ThreadId is skipped, matching the rule
                    // UpsertMessageReminderAsync enforces for local writes.
                    if (string.IsNullOrWhiteSpace(remote.ThreadId))
                    {
                        continue;
                    }

                    long notifiedMs = remote.NotifiedUtcMs;
                    // Keeps the local notified time when the remote has none and its due time has
                    // not moved later. For example, local notified 5000 with due 8000 stays
                    // notified for a remote due of 8000, but a remote due of 9000 stores 0, so the
                    // reminder can fire again.
                    if (notifiedMs == 0 && exists && localNotified > 0 &&
                        remote.DueUtcMs <= localDue)
                    {
                        notifiedMs = localNotified;
                    }

                    using SqliteCommand up = conn.CreateCommand();
                    up.Transaction = tx;
                    up.CommandText =
                        """
                        INSERT INTO message_reminders(
                            id, thread_id, message_id, project_file, task_id, wbs,
                            thread_title, sender_name, preview_text, note,
                            due_utc_ms, status, created_utc_ms, updated_utc_ms, notified_utc_ms)
                        VALUES (
                            $id, $tid, $mid, $proj, $taskId, $wbs,
                            $title, $sender, $preview, $note,
                            $due, $status, $created, $updated, $notified)
                        ON CONFLICT(id) DO UPDATE SET
                            thread_id = excluded.thread_id,
                            message_id = excluded.message_id,
                            project_file = excluded.project_file,
                            task_id = excluded.task_id,
                            wbs = excluded.wbs,
                            thread_title = excluded.thread_title,
                            sender_name = excluded.sender_name,
                            preview_text = excluded.preview_text,
                            note = excluded.note,
                            due_utc_ms = excluded.due_utc_ms,
                            status = excluded.status,
                            updated_utc_ms = excluded.updated_utc_ms,
                            notified_utc_ms = excluded.notified_utc_ms
                        """;
                    up.Parameters.AddWithValue("$id", rid);
                    up.Parameters.AddWithValue("$tid", remote.ThreadId.Trim());
                    up.Parameters.AddWithValue("$mid", remote.MessageId);
                    up.Parameters.AddWithValue("$proj", remote.ProjectFile ?? string.Empty);
                    up.Parameters.AddWithValue("$taskId", remote.TaskId ?? string.Empty);
                    up.Parameters.AddWithValue("$wbs", remote.Wbs ?? string.Empty);
                    up.Parameters.AddWithValue("$title", remote.ThreadTitle ?? string.Empty);
                    up.Parameters.AddWithValue("$sender", remote.SenderName ?? string.Empty);
                    up.Parameters.AddWithValue("$preview", remote.PreviewText ?? string.Empty);
                    up.Parameters.AddWithValue("$note", remote.Note ?? string.Empty);
                    up.Parameters.AddWithValue("$due", remote.DueUtcMs);
                    up.Parameters.AddWithValue(
                        "$status",
                        string.IsNullOrWhiteSpace(remote.Status) ? "pending" : remote.Status.Trim().ToLowerInvariant());
                    // The created time applies only on insert, because the conflict clause leaves
                    // created_utc_ms untouched on existing rows.
                    up.Parameters.AddWithValue(
                        "$created",
                        remote.CreatedUtcMs > 0
                            ? remote.CreatedUtcMs
                            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    up.Parameters.AddWithValue("$updated", remoteUpdated);
                    up.Parameters.AddWithValue("$notified", notifiedMs);
                    await up.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                tx.Commit();
            }
            catch (Exception)
            {
                maxUpdatedMs = 0L;
            }
            finally
            {
                _ioLock.Release();
            }

            // When the merge fails this is 0, so the value only reflects items from a committed
            // merge.
            return maxUpdatedMs;
        }

    }
}
