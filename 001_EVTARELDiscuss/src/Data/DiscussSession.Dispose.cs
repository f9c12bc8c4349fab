/*
 * Tears the session down exactly once; second and later calls return at the _disposed guard. It
 * marks the session disposed, increments both generation counters so background work started
 * earlier discards its results, and stops the attachment downloads, the save debounce, the outbox
 * and presence workers and calls. Next it detaches every event handler, flushes local drafts, and
 * disposes the services, storage, caches and synchronization primitives, in that order.
 */
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession
{
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so PostUi, the thumbnail tasks and every other _disposed check stop new work
        // while the rest of the teardown runs.
        _disposed = true;
        // Example: a thumbnail task that captured generation 5 reads 6 after this increment and
        // drops its result.
        Interlocked.Increment(ref _sessionGeneration);
        Interlocked.Increment(ref _outboxGeneration);
        CancelAllAttachmentDownloads();
        CancelDebouncedSaveProjectsPersist();
        StopOutboxWorker();
        StopPresenceClockLoop();
        _calls.TerminateForTeardown();
        // Handlers are detached before _api and _realtime are disposed below, so events they raise
        // while shutting down are not delivered to this half-torn-down session.
        _api.AuthenticationRejectedDetailed -= _apiAuthRejectedHandler;
        _realtime.AuthenticationRejectedDetailed -= _realtimeAuthRejectedHandler;
        _realtime.ProjectAccessRejected -= _realtimeProjectAccessRejectedHandler;
        _realtime.ConnectionChanged -= _realtimeConnectionChangedHandler;
        _realtime.MessageReceived -= OnRealtimeMessageReceived;
        _realtime.MessageEdited -= OnRealtimeMessageEdited;
        _realtime.MessagesDeleted -= OnRealtimeMessagesDeleted;
        _realtime.ThreadRead -= OnRealtimeThreadRead;
        _realtime.AllThreadsRead -= OnRealtimeAllThreadsRead;
        _realtime.MessageReactionUpdated -= OnRealtimeMessageReactionUpdated;
        _realtime.MessageListened -= OnRealtimeMessageListened;
        _realtime.ReactionsRead -= OnRealtimeReactionsRead;
        _realtime.HistoryCleared -= OnRealtimeHistoryCleared;
        _realtime.PresenceUpdated -= OnRealtimePresenceUpdated;
        _realtime.ThreadActivityReceived -= OnRealtimeThreadActivityReceived;
        _realtime.GroupCallStateReceived -= OnRealtimeGroupCallStateReceived;
        _realtime.MessageDrawingLinked -= OnRealtimeMessageDrawingLinked;
        _realtime.MessagePhotoPinned -= OnRealtimeMessagePhotoPinned;
        _realtime.MessageDrawingUnlinked -= OnRealtimeMessageDrawingUnlinked;
        _realtime.ThreadPinsUpdated -= OnRealtimeThreadPinsUpdated;
        _realtime.ReminderSynced -= OnRealtimeReminderSynced;
        _realtime.ReminderDue -= OnRealtimeReminderDue;
        _realtime.ThreadMuteSynced -= OnRealtimeThreadMuteSynced;
        _realtime.DraftSynced -= OnRealtimeDraftSynced;
        _realtime.TodoSynced -= OnRealtimeTodoSynced;
        _realtime.ChecklistSynced -= OnRealtimeChecklistSynced;
        _realtime.DailyPlanSynced -= OnRealtimeDailyPlanSynced;
        _realtime.ProgressCardUpdated -= OnRealtimeProgressCardUpdated;
        _realtime.ProgressBatchCardUpdated -= OnRealtimeProgressBatchCardUpdated;
        _realtime.ProjectInboxUpdated -= OnRealtimeProjectInboxUpdated;
        _realtime.Reconnected -= _realtimeReconnectedHandler;
        _realtime.ProjectReconnected -= _realtimeProjectReconnectedHandler;
        _realtime.StatusTextChanged -= _realtimeStatusHandler;
        // Placed ahead of the service and storage disposals, so the flush runs while those are
        // still open.
        FlushPendingLocalDraftsSync();
        _calls.Dispose();
        _realtime.Dispose();
        _api.Dispose();
        _storage.Dispose();
        ClearHistoryCache();
        ClearSessionStateMapsForTeardown();
        // Completes the current hydration waiter, so anything awaiting it is released instead of
        // waiting forever. TrySetResult does nothing if it has already completed.
        Volatile.Read(ref _hydrationReadyTcs).TrySetResult(true);
        _outboxSignal.Dispose();
        _walIoLock.Dispose();
        _loadOlderGate.Dispose();
        // Each of the last three disposals has its own try/catch, so an exception from one is
        // logged and the next still runs.
        try
        {
            _progressOutboxDrainGate.Dispose();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "dispose", ex);
        }

        try
        {
            _linkPreviewSemaphore.Dispose();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "dispose_2", ex);
        }

        try
        {
            _photoPreviewDownloadGate.Dispose();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "dispose_3", ex);
        }
    }
}
