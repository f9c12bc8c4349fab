/*
 * The read-pool core that ExecuteReadPooledAsync leases from, the scope prune that
 * PruneToAllowedScopesAsync runs per table (through RemoveOrphanRows), and the local-only mark of a
 * cloud reminder that realtime delivered.
 */
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class TdStorageEngine
{
    private struct AllowedScopeCleanupState
    {
        public HashSet<string> allowedScopeHashes;
    }

    private struct AllowedScopeTransactionState
    {
        public SqliteConnection conn;
        public SqliteTransaction tx;
    }

    /// <summary>Deletes rows of <paramref name="table"/> whose <paramref name="col"/> hash is not allowed. Caller holds <see cref="_ioLock"/>.</summary>
    private static void DeleteRowsByScopeHashesUnsafe(SqliteConnection conn, SqliteTransaction tx, string table, string col, HashSet<string> allowedScopeHashes)
    {
        var state = new AllowedScopeCleanupState { allowedScopeHashes = allowedScopeHashes };
        var txState = new AllowedScopeTransactionState { conn = conn, tx = tx };
        RemoveOrphanRows(table, col, ref state, ref txState);
    }

    /// <summary>
    /// Leases an idle read-only connection of the current account, or opens a new one. The writer is
    /// opened first when it has not yet stored the key. <paramref name="pooled"/> is false while the
    /// pool drains: such a connection is closed after its one query.
    /// </summary>
    private SqliteConnection TryAcquireIdleOrCreateReadConnection(out bool pooled)
    {
        if (!_writerReadyForReadPool)
        {
            _ioLock.Wait();
            try
            {
                if (!_writerReadyForReadPool) EnsureConnectionUnsafe();
            }
            finally
            {
                _ioLock.Release();
            }
        }

        var dbPath = StoreDatabasePath;
        var epoch = Volatile.Read(ref _accountEpoch);
        var stale = new List<SqliteConnection>();
        string? keyHex;
        lock (_readPoolSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            pooled = !_readPoolDraining;
            keyHex = _activeDbKeyHex;
            while (pooled && _idleReadConns.Count > 0)
            {
                var idle = _idleReadConns.Pop();
                if (idle.Epoch == epoch && string.Equals(idle.DatabasePath, dbPath, StringComparison.Ordinal))
                {
                    Interlocked.Increment(ref _readPoolHitsForTests);
                    CloseReadConnections(stale);
                    return idle.Connection;
                }
                stale.Add(idle.Connection);
            }
        }

        CloseReadConnections(stale);
        if (string.IsNullOrEmpty(keyHex)) throw new InvalidOperationException("Storage is not open.");
        var conn = OpenReadOnlyConnection(dbPath, keyHex);
        Interlocked.Increment(ref _readPoolOpensForTests);
        return conn;
    }

    /// <summary>
    /// Keeps the connection for the next lease when it belongs to the current account, the pool is
    /// not draining and holds fewer than <see cref="MaxReadPoolConnections"/>; otherwise closes it.
    /// </summary>
    private void ReturnReadConnectionToPool(SqliteConnection conn, long entryEpoch)
    {
        lock (_readPoolSync)
        {
            if (!_disposed && !_readPoolDraining && _writerReadyForReadPool
                && entryEpoch == Volatile.Read(ref _accountEpoch)
                && _idleReadConns.Count < MaxReadPoolConnections)
            {
                _idleReadConns.Push(new PooledReadConnection(conn, entryEpoch, StoreDatabasePath));
                return;
            }
        }

        CloseReadConnections(new List<SqliteConnection> { conn });
    }

    private static void CloseReadConnections(List<SqliteConnection> conns)
    {
        foreach (var c in conns)
        {
            try { c.Close(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "read_pool_close", ex); }
            try { c.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("storage", "read_pool_dispose", ex); }
        }
    }

    /// <summary>
    /// Stores a cloud reminder that fired and marks it notified, in this cache only (no server call).
    /// </summary>
    public async Task MarkCloudReminderProcessedLocalOnlyAsync(DiscussMessageReminder? reminder)
    {
        if (reminder == null || string.IsNullOrWhiteSpace(reminder.Id)) return;
        await UpsertMessageReminderAsync(reminder).ConfigureAwait(false);
        await MarkMessageReminderNotifiedAsync(reminder.Id).ConfigureAwait(false);
    }
}
