/*
 * Runs the session's public surface: sign-out teardown, plan-tier refresh with a cooldown, a
 * single-flight projects fetch, a short-lived record of committed message ids, the selected-thread
 * state read by the UI, message snapshots, text sending and the titles and ids used for
 * notification toasts. The members share the session's fields. Plain fields and concurrent maps
 * are touched from any thread, `_collectionsSync` guards the dialog and project lists, and
 * `_projectsFetchLock` guards the in-flight projects task. UI-bound collections and events are
 * only changed or raised inside `PostUi` callbacks, and most of those callbacks check `_disposed`
 * again before raising.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession
    {
        public void Logout(bool clearSharedSchedulerLicense = true, bool notifyPeer = true, bool writeAuthState = true)
        {
            // The generation and sequence counters are bumped before anything is stopped or
            // cleared, so the new values are already in place while workers, realtime and caches
            // are torn down below.
            Interlocked.Increment(ref _sessionGeneration);
            Interlocked.Increment(ref _outboxGeneration);
            Interlocked.Increment(ref _scopeSequence);
            Interlocked.Increment(ref _filterRebuildSequence);
            _authRejected = false;
            IsReauthPaused = false;
            ReauthPausedReason = string.Empty;
            ReauthPausedUsername = string.Empty;
            Interlocked.Exchange(ref _authRejectionHandled, 0);
            _foregroundUiHydrated = false;
            // Tells the UI that soft re-auth is no longer paused, with the same empty reason and
            // user name the fields above were just reset to.
            PostUi(() => SoftReauthStateChanged?.Invoke(this, new SoftReauthState(false, string.Empty, string.Empty)));
            StopOutboxWorker();
            StopPresenceClockLoop();
            _calls.TerminateForTeardown();
            _realtime.StopAll();
            ClearStagedUploadsDirectory();
            // IMPORTANT ORDER: must run BEFORE _auth.Logout().
            _media.ClearCurrentAccountCache();
            // Toast dismissal failures are logged and swallowed so they cannot stop the rest of
            // the teardown.
            try { DiscussNotificationService.DismissAllToasts(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "logout_dispatch", ex); }
            // Wipes sensitive rows (message bodies, inbox cache, offline queue) before sign-out.
            _storage.WipeSensitiveSessionCacheBlocking(MaxMessagesPerThreadInMemory);
            // After the wipe, the media cache is scoped to the "anon" account with no second
            // value, and this happens before credentials are cleared and auth signs out.
            _media.SetAccountScope("anon", null);
            // IMPORTANT ORDER: must run BEFORE _auth.Logout().
            DiscussSentinelService.Shared.ClearSessionCredentials(clearActiveLicenseFile: true);
            // The three flags are passed through unchanged. All of them default to true, so a
            // plain `Logout()` clears the shared scheduler license, notifies the peer and writes
            // the auth state.
            _auth.Logout(clearSharedSchedulerLicense, notifyPeer, writeAuthState);
            CancelAllAttachmentDownloads();
            ClearHistoryCache();
            ClearTransientStateMaps();
            _clearedCutoffs.Clear();
            _deletedDialogs.Clear();
            _realtimeSynthesizedDialogSeq.Clear();
            _mutedThreads.Clear();
            _bookmarkedMessages.Clear();
            _pinnedMessages.Clear();
            _serverPinSyncTimeByThread.Clear();
            _pinnedDialogs.Clear();
            _threadDrafts.Clear();
            _inFlightReplyThumbnailKeys.Clear();
            _downloadedFiles.Clear();
            _hasMoreOlderByThread.Clear();
            _markedReadLastMsgTimeByThread.Clear();
            _lastSelfReadSentTickByThread.Clear();
            ResetUnreadDividerStateForThread(string.Empty);
            _threadActivities.Clear();
            _presenceByUser.Clear();
            ClearScheduleTasksRamCache();
            _activeSendingCounts.Clear();
            _translationCache.Clear();
            _inFlightTranslations.Clear();
            _inFlightTranscriptions.Clear();
            _linkPreviewCache.Clear();
            _inFlightLinkPreviews.Clear();
            // Forward drafts, the outbox queue and the shared dialog and project lists are cleared
            // under their own locks, the same locks other members take before reading them.
            lock (_forwardDraftSync) { _forwardDrafts.Clear(); }
            lock (_outboxSync) { _outboxQueue.Clear(); }
            // Resetting to 0 also posts `FieldProgressOutboxChanged` with 0 to the UI.
            UpdatePendingFieldProgressCount(0);
            lock (_collectionsSync)
            {
                _cachedProjects.Clear();
                _allDialogs.Clear();
                _allMembers.Clear();
                _globalContactsCache.Clear();
            }
            ClearSessionStateMapsForTeardown();
            // The last-synced ticks go back to 0, so the next account starts with no recorded sync
            // time.
            Volatile.Write(ref _lastProjectsSyncedTickMs, 0L);
            Volatile.Write(ref _lastInboxScopeSyncedTickMs, 0L);
            lock (_syncInFlightLock)
            {
                // Only the reference to the running sync is dropped; the task itself is not
                // cancelled here.
                _inFlightSyncTask = null;
            }

            lock (_projectsFetchLock)
            {
                // With the slot empty, the next `GetProjectsSingleFlightAsync` call starts a new
                // fetch instead of joining one from the signed-out session. The core method's
                // finally block only clears the slot when its generation still matches, so it
                // leaves any new task alone.
                _inFlightProjectsTask = null;
            }

            _userDismissedActiveDialog = false;
            _selectedThreadId = string.Empty;
            SelectedDialog = null;
            SelectedProject = null;
            ActiveGroupCall = null;
            _activeProjectKey = string.Empty;
            // Completes the hydration task with true so anything awaiting it does not wait forever
            // after sign-out. `TrySetResult` does nothing if the task was already completed.
            Volatile.Read(ref _hydrationReadyTcs).TrySetResult(true);
            // UI-bound collections are cleared and the change events raised on the UI thread. The
            // null arguments tell listeners there is no pinned message and no group call.
            PostUi(() =>
            {
                Projects.Clear();
                FilteredDialogs.Clear();
                SidebarItems.Clear();
                TotalUnifiedUnreadCount = 0;
                ActiveMessages.Clear();
                ProjectMembers.Clear();
                PinnedMessageChanged?.Invoke(this, null);
                ActiveGroupCallChanged?.Invoke(this, null);
                ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// The public overload always forces a refresh, skipping the 60-second cooldown.
        /// </summary>
        public Task<string> RefreshPlanTierAsync(System.Threading.CancellationToken ct = default)
            => RefreshPlanTierAsync(force: true, ct);

        /// <summary>
        /// Returns the cached tier without a network call when there is no token, auth was rejected
        /// or the session is disposed. Otherwise it fetches the entitlement and returns whatever
        /// tier auth holds after the update.
        /// </summary>
        internal async Task<string> RefreshPlanTierAsync(bool force, System.Threading.CancellationToken ct = default)
        {
            if (!_auth.HasAnyToken || _authRejected || _disposed)
            {
                return _auth.PlanTier;
            }

            // 60s cooldown.
            if (!force)
            {
                long now = Environment.TickCount64;
                long last = Volatile.Read(ref _lastPlanTierRefreshTickMs);
                // A stored tick of 0 means never refreshed, so the call proceeds. For example,
                // last = 1_000_000 and now = 1_030_000 gives 30_000 < 60_000, so the cached tier
                // is returned.
                if (last > 0 && now - last < 60_000L)
                {
                    return _auth.PlanTier;
                }
            }

            try
            {
                DiscussProfileEntitlement entitlement = await _api.GetProfileEntitlementAsync(ct).ConfigureAwait(false);
                if (entitlement != null && !_disposed)
                {
                    // The cooldown timestamp is only written after a non-null entitlement arrives.
                    // A failed or empty fetch therefore does not start the 60-second window.
                    Volatile.Write(ref _lastPlanTierRefreshTickMs, Environment.TickCount64);
                    _auth.UpdatePlanEntitlement(
                        entitlement.PlanTier,
                        entitlement.ChatTranslationAllowed,
                        entitlement.ChatTranslationTier,
                        entitlement.UserId);
                    // Saved-messages canonicalization only runs when the entitlement carries a
                    // positive user id.
                    if (entitlement.UserId.HasValue && entitlement.UserId.Value > 0)
                    {
                        CanonicalizeSavedMessagesDialogIfNeeded();
                    }

                    // The tier is read when the UI callback runs, not when it was posted. The
                    // event is skipped if the session was disposed in between.
                    PostUi(() =>
                    {
                        if (!_disposed)
                        {
                            PlanTierUpdated?.Invoke(this, _auth.PlanTier);
                        }
                    });
                }

                return _auth.PlanTier;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through `ct` is rethrown. An
                // `OperationCanceledException` from any other source falls to the catch below and
                // returns the last known tier.
                throw;
            }
            catch
            {
                // Silent — we keep the last known plan tier.
                return _auth.PlanTier;
            }
        }

        /// <summary>
        /// Runs one async step and returns `fallback` for any exception except
        /// `OperationCanceledException`. Unlike the plan-tier refresh, every cancellation is
        /// rethrown, whatever its token.
        /// </summary>
        private static async Task<T> SafeSyncStepAsync<T>(
            Func<Task<T>> action,
            T fallback)
        {
            try
            {
                return await action();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        public event EventHandler<RealtimeChecklistSyncEventArgs>? ChecklistSynced;

        private void OnRealtimeChecklistSynced(object? sender, RealtimeChecklistSyncEventArgs e)
        {
            // Subscriber exceptions are logged and swallowed so they do not propagate back to the
            // code that raised the realtime event.
            try { ChecklistSynced?.Invoke(this, e); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("checklists", "OnRealtimeChecklistSynced", ex); }
        }

        /// <summary>
        /// Reads four storage read-pool counters and returns them as one tuple.
        /// </summary>
        internal (int IdleConnections, int PeakConcurrentReaders, int SessionCacheHits, int SessionCacheOpens) GetReadPoolMetricsSnapshot()
        {
            return (
                _storage.IdleReadPoolCountForTests,
                _storage.PeakConcurrentReadersForTests,
                _storage.ReadPoolHitsForTests,
                _storage.ReadPoolOpensForTests);
        }

        /// <summary>
        /// Per-account partition key that the storage layer is scoped under.
        /// Exposed for cross-account isolation tests.
        /// </summary>
        internal string StorageAccountKeyForTests => _storage.AccountKey;

        /// <summary>
        /// Absolute path of the per-account storage directory.
        /// Exposed for cross-account isolation tests.
        /// </summary>
        internal string StorageAccountRootDirForTests => _storage.AccountRootDir;

        /// <summary>
        /// Current account's media cache directory.
        /// Exposed for cross-account isolation tests.
        /// </summary>
        internal string MediaAccountDiskDirForTests => _media.CurrentMediaDirectory;

        /// <summary>
        /// Callers that pass the same `gen` while a fetch is still running share one task. For
        /// example, two calls with gen 5 get the same fetch. A call with gen 6 replaces the slot
        /// and starts a new fetch, and the gen 5 fetch keeps running without being tracked.
        /// </summary>
        private Task<DiscussFetchResult<DiscussProjectItem>> GetProjectsSingleFlightAsync(int gen)
        {
            lock (_projectsFetchLock)
            {
                // A completed task left in the slot is never handed out again, because of the
                // `IsCompleted` check.
                if (_inFlightProjectsTask != null &&
                    !_inFlightProjectsTask.IsCompleted &&
                    _inFlightProjectsGen == gen)
                {
                    return _inFlightProjectsTask;
                }

                Task<DiscussFetchResult<DiscussProjectItem>> task = FetchProjectsSingleFlightCoreAsync(gen);
                _inFlightProjectsGen = gen;
                _inFlightProjectsTask = task;
                return task;
            }
        }

        /// <summary>
        /// The finally block clears the slot only when the stored generation is still this fetch's.
        /// A fetch from an older generation finishing late therefore cannot drop a newer
        /// generation's task.
        /// </summary>
        private async Task<DiscussFetchResult<DiscussProjectItem>> FetchProjectsSingleFlightCoreAsync(int gen)
        {
            try
            {
                return await _api.GetProjectsWithStatusAsync().ConfigureAwait(false);
            }
            finally
            {
                lock (_projectsFetchLock)
                {
                    if (_inFlightProjectsGen == gen)
                    {
                        _inFlightProjectsTask = null;
                    }
                }
            }
        }

        internal Task WaitForSecondaryHydrationForTestsAsync() => _secondaryHydrationTask;

        /// <summary>
        /// Ignores blank thread ids and non-positive message ids. Recording the same id again
        /// refreshes its timestamp. Entries are keyed by the trimmed thread id.
        /// </summary>
        internal void RecordRecentlyCommittedMessageId(string threadId, long messageId)
        {
            if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0L)
            {
                return;
            }

            string normalized = threadId.Trim();
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConcurrentDictionary<long, long> set =
                _recentlyCommittedIdsByThread.GetOrAdd(normalized, static _ => new ConcurrentDictionary<long, long>());
            set[messageId] = nowMs;

            // Pruning only runs once a thread holds more than 64 ids, and then removes only
            // entries older than 120 seconds. A set whose entries are all recent can therefore
            // stay above 64.
            if (set.Count > 64)
            {
                long cutoffMs = nowMs - 120_000L;
                // Removing entries while enumerating a `ConcurrentDictionary` is allowed and does
                // not throw.
                foreach (KeyValuePair<long, long> entry in set)
                {
                    if (entry.Value < cutoffMs)
                    {
                        set.TryRemove(entry.Key, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Returns ids recorded at or after `sinceMs` within the last 120 seconds, and prunes older
        /// entries along the way. It returns null rather than an empty set when nothing matches.
        /// </summary>
        internal HashSet<long>? GetRecentlyCommittedIdsSince(string threadId, long sinceMs)
        {
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return null;
            }

            string normalized = threadId.Trim();
            if (!_recentlyCommittedIdsByThread.TryGetValue(normalized, out ConcurrentDictionary<long, long>? set) ||
                set.IsEmpty)
            {
                return null;
            }

            HashSet<long>? result = null;
            // For example, with now = 200_000 the cutoff is 80_000. An entry at 70_000 is removed.
            // With `sinceMs` = 100_000, an entry at 150_000 is returned, while one at 90_000 is
            // kept but not returned.
            long cutoffMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 120_000L;
            foreach (KeyValuePair<long, long> entry in set)
            {
                if (entry.Value < cutoffMs)
                {
                    set.TryRemove(entry.Key, out _);
                    continue;
                }

                if (entry.Value >= sinceMs)
                {
                    result ??= new HashSet<long>();
                    result.Add(entry.Key);
                }
            }

            return result;
        }

        internal int SyncSelectionFastPathSkipsForTests => _syncSelectionFastPathSkipsForTests;

        /// <summary>
        /// Number of unread @-mentions in the currently active thread.
        /// </summary>
        public int ActiveThreadUnreadMentionCount => _activeThreadUnreadMentions.Count;

        public event EventHandler? UnreadMentionsChanged;
        public event EventHandler? RemindersChanged;
        public event EventHandler<DiscussMessageReminder>? CloudReminderDue;

        /// <summary>
        /// True while the active thread's messages are being loaded.
        /// </summary>
        public bool IsLoadingActiveThreadMessages => _isLoadingActiveThreadMessages;

        /// <summary>
        /// Raised on the UI dispatcher whenever
        /// <see cref="IsLoadingActiveThreadMessages"/> changes. The boolean arg is
        /// the new value. Suppressed when the value didn't actually change.
        /// </summary>
        public event EventHandler<bool>? ActiveThreadLoadingChanged;

        /// <summary>
        /// The field is written on the calling thread, and the event is posted only when the value
        /// actually changes. The value is captured, so the UI receives the value set by this call.
        /// </summary>
        private void SetActiveThreadLoadingState(bool isLoading)
        {
            if (_isLoadingActiveThreadMessages == isLoading)
            {
                return;
            }

            _isLoadingActiveThreadMessages = isLoading;
            PostUi(() =>
            {
                if (_disposed)
                {
                    return;
                }

                ActiveThreadLoadingChanged?.Invoke(this, isLoading);
            });
        }

        internal bool IsUserSelectionDismissed => _userDismissedActiveDialog;

        public bool DeferUiHydrationUntilShown { get; set; }

        public bool IsBulkReplacingMessages => _isBulkReplacingMessages;
        public bool IsMessageSelectionMode => _isMessageSelectionMode;
        public int SelectedMessageCount => _selectedMessageKeys.Count;

        /// <summary>
        /// The divider counts as active only when it belongs to the selected thread (compared
        /// case-insensitively), has an anchor key and a positive count. The four properties below
        /// return empty, 0 or false otherwise, so divider state left over from another thread is
        /// never exposed.
        /// </summary>
        public bool HasActiveUnreadDivider =>
            !string.IsNullOrWhiteSpace(_selectedThreadId) &&
            string.Equals(_unreadDividerThreadId, _selectedThreadId, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(_unreadDividerAnchorKey) &&
            _unreadDividerCount > 0;

        public string UnreadDividerAnchorKey => HasActiveUnreadDivider
            ? _unreadDividerAnchorKey
            : string.Empty;

        public int UnreadDividerCount => HasActiveUnreadDivider
            ? _unreadDividerCount
            : 0;

        public bool HasScrolledToUnreadDividerForThread =>
            HasActiveUnreadDivider &&
            _hasScrolledToUnreadDividerForThread;

        public bool IsUnreadDividerConsumedByActiveView =>
            HasActiveUnreadDivider &&
            _unreadDividerConsumedByActiveView;

        /// <summary>
        /// True while the unread divider of the active thread has not been consumed by
        /// the view and the thread is not auto-marked read.
        /// </summary>
        public bool ShouldSuppressAutoScrollToBottom =>
            HasActiveUnreadDivider &&
            !_unreadDividerConsumedByActiveView &&
            ShouldAutoMarkThreadRead?.Invoke(_selectedThreadId) == false;

        /// <summary>
        /// This and the next two properties return false when no thread is selected or the
        /// per-thread map has no entry for it.
        /// </summary>
        public bool HasMoreOlderForSelectedThread
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_selectedThreadId)
                    && _hasMoreOlderByThread.TryGetValue(_selectedThreadId, out bool value)
                    && value;
            }
        }

        public bool HasMoreNewerForSelectedThread
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_selectedThreadId)
                    && _hasMoreNewerByThread.TryGetValue(_selectedThreadId, out bool value)
                    && value;
            }
        }

        public bool IsSelectedThreadDetachedFromLatest
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_selectedThreadId)
                    && _isDetachedFromLatestByThread.TryGetValue(_selectedThreadId, out bool value)
                    && value;
            }
        }

        public DiscussProjectItem? SelectedProject { get; private set; }

        public DiscussDialogItem? SelectedDialog { get; internal set; }

        public ActiveGroupCallInfo? ActiveGroupCall { get; private set; }
        public DialogFilterKind ActiveFilter => _activeFilter;

        public string SearchQuery => _searchQuery;

        public DiscussAuthService Auth => _auth;

        public DiscussApiClient Api => _api;

        public MediaCacheManager Media => _media;

        public DiscussRealtimeService Realtime => _realtime;

        public DiscussCallController Calls => _calls;
        public bool IsPresenceOffline => _realtime.IsClientOffline;
        public bool IsRealtimeConnected => _realtime.IsConnected;

        /// <summary>
        /// Does nothing when disposed, after auth rejection or when no token is held.
        /// </summary>
        public void ForceReconnectRealtime(string reason)
        {
            if (_disposed || _authRejected || !_auth.HasAnyToken)
            {
                return;
            }

            _realtime.ForceReconnect(reason);
        }

        public void SetInitialPresenceOffline(bool offline)
        {
            _realtime.SetInitialOfflineState(offline);
        }

        /// <summary>
        /// Going online also wakes the presence clock loop. Going offline leaves the loop as it is.
        /// </summary>
        public async Task SetPresenceOfflineAsync(bool offline)
        {
            await _realtime.SetClientOfflineAsync(offline).ConfigureAwait(false);
            if (!offline)
            {
                WakePresenceClockLoop();
            }
        }

        /// <summary>
        /// Staging directory for outbound attachment copies,
        /// under the per-account storage root.
        /// </summary>
        private string StagedUploadsDir => Path.Combine(_storage.AccountRootDir, "StagedUploads");

        public event EventHandler? ActiveDialogChanged;

        public event EventHandler? FilteredDialogsUpdated;

        public event EventHandler? HeaderStatusChanged;

        public event EventHandler? ProjectsSynced;

        public event EventHandler<string?>? PinnedMessageChanged;

        public event EventHandler<bool>? OlderMessagesAvailabilityChanged;
        public event EventHandler<bool>? NewerMessagesAvailabilityChanged;
        public event EventHandler<bool>? HistoricalSliceDetachedChanged;

        public event EventHandler<ActiveGroupCallInfo?>? ActiveGroupCallChanged;

        public event EventHandler<string>? StatusChanged;

        public event EventHandler<string?>? AuthenticationRequired;

        public event EventHandler<SoftReauthState>? SoftReauthStateChanged;

        public bool IsReauthPaused { get; private set; }

        public event EventHandler<DiscussScrollRequest>? ScrollToBottomRequested;

        public event EventHandler<IReadOnlyList<long>>? ActiveThreadMessagesDeleted;

        public event EventHandler<DiscussMessageItem>? IncomingNotificationRequested;

        public event EventHandler<string>? RemoteThreadReadDismissedDivider;

        public event EventHandler? FloatingScrollBadgeRefreshRequested;

        public event EventHandler? ThreadMuteStateChanged;

        public event EventHandler<RealtimeDraftSyncEventArgs>? RemoteDraftSynced;

        public event EventHandler? MessageSelectionChanged;

        public event EventHandler? ForwardDraftChanged;

        public event EventHandler<string>? PlanTierUpdated;

        public event EventHandler<DiscussAutoTranslateStatusChangedEventArgs>? AutoTranslateStateChanged;
        public event EventHandler<int>? FieldProgressOutboxChanged;

        /// <summary>
        /// Fires on the UI thread whenever a single cached message of a thread is
        /// modified or deleted.
        /// </summary>
        public event EventHandler<ThreadMessageUpdatedEventArgs>? ThreadMessageUpdated;

        public event EventHandler<string>? ScheduleTasksRefreshed;

        /// <summary>
        /// Read with `Volatile` to pair with the `Interlocked.Exchange` that writes it.
        /// </summary>
        public int PendingFieldProgressCount => Volatile.Read(ref _pendingFieldProgressCount);

        public long GetDatabaseStorageBytes()
        {
            return _storage.GetCurrentAccountDatabaseBytes();
        }

        /// <summary>
        /// Marshals a <see cref="ThreadMessageUpdated"/> notification onto the
        /// UI thread. Silently drops while disposed.
        /// </summary>
        internal void NotifyThreadMessageUpdated(
            string threadId,
            DiscussMessageItem message,
            bool isDeleted = false)
        {
            // `_disposed` is checked now and again when the UI callback runs, because disposal can
            // happen in between. The thread id is trimmed before it is captured.
            if (_disposed) return;
            if (string.IsNullOrWhiteSpace(threadId) || message == null) return;

            string tid = threadId.Trim();
            PostUi(() =>
            {
                if (_disposed) return;
                ThreadMessageUpdated?.Invoke(this, new ThreadMessageUpdatedEventArgs(tid, message, isDeleted));
            });
        }

        /// <summary>
        /// Snapshot of the messages of a thread: the active messages when the thread is
        /// selected, else the in-memory history cache, else the stored history.
        /// Returns an empty array when nothing is found.
        /// </summary>
        public async Task<IReadOnlyList<DiscussMessageItem>> GetThreadMessagesSnapshotAsync(
            DiscussDialogItem dialog,
            System.Threading.CancellationToken ct = default)
        {
            // The sources are tried in order: active messages when this thread is selected
            // (case-insensitive match), then the in-memory history snapshot, then storage. A
            // source is only used if it is non-empty.
            if (_disposed || dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
            {
                return Array.Empty<DiscussMessageItem>();
            }

            string tid = dialog.ThreadId;

            if (string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase) &&
                ActiveMessages.Count > 0)
            {
                // `ToList` returns a new list, so later UI changes to `ActiveMessages` do not
                // alter the returned snapshot. The message objects themselves are shared.
                return ActiveMessages.ToList();
            }

            if (TryGetHistorySnapshot(tid, out List<DiscussMessageItem>? histSnap) &&
                histSnap != null &&
                histSnap.Count > 0)
            {
                return histSnap;
            }

            // Cold cache fallback: read from storage.
            try
            {
                // Storage errors are logged and swallowed, and the method then returns an empty
                // array.
                List<DiscussMessageItem> stored = await _storage.LoadHistoryAsync(tid).ConfigureAwait(false);
                if (stored != null && stored.Count > 0)
                {
                    return stored;
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "get_thread_messages_snapshot_async", ex);
            }

            return Array.Empty<DiscussMessageItem>();
        }

        /// <summary>
        /// Returns silently for a null dialog, blank content, a disposed session, rejected auth or
        /// no token. Otherwise it clears typing state first and enqueues a trimmed "TEXT" message
        /// with no attachment, optionally as a reply to `replyTo`.
        /// </summary>
        public async Task SendTextMessageToDialogAsync(DiscussDialogItem targetDialog, string content, DiscussMessageItem? replyTo = null)
        {
            if (targetDialog == null || string.IsNullOrWhiteSpace(content) || _disposed || _authRejected || !_auth.HasAnyToken)
            {
                return;
            }

            ClearTypingStateOnSend(targetDialog);

            await EnqueueOptimisticMessageAsync(
                targetDialog,
                "TEXT",
                content.Trim(),
                null,
                null,
                0L,
                replyTo);
        }

        private void UpdatePendingFieldProgressCount(int count)
        {
            // Negative counts are clamped, so -3 is stored and reported as 0.
            int normalized = Math.Max(0, count);
            Interlocked.Exchange(ref _pendingFieldProgressCount, normalized);
            PostUi(() =>
            {
                if (_disposed) return;
                FieldProgressOutboxChanged?.Invoke(this, normalized);
            });
        }

        public Func<string?, bool>? ShouldAutoMarkThreadRead { get; set; }
        /// <summary>
        /// UI callback confirming an explicit open of the currently selected thread.
        /// </summary>
        public Func<string?, bool>? CanMarkOpenedThreadRead { get; set; }

        public Func<string?, bool>? ShouldSuppressIncomingNotification { get; set; }

        internal void SetThreadDetachedForTest(string? threadId, bool detached)
        {
            if (!string.IsNullOrWhiteSpace(threadId))
            {
                _isDetachedFromLatestByThread[threadId] = detached;
            }
        }

        public string GetThreadChannelLabel(string? threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return string.Empty;

            // Linear, case-insensitive search of the dialog list under the collections lock. It
            // returns an empty string when no dialog matches or the dialog has no title.
            lock (_collectionsSync)
            {
                var dialog = _allDialogs.FirstOrDefault(
                    d => string.Equals(d.ThreadId, threadId, StringComparison.OrdinalIgnoreCase));
                return dialog?.DisplayTitle ?? string.Empty;
            }
        }

        /// <summary>
        /// The meta is resolved in order from the known dialog, then the cross-scope cache, then a
        /// meta built from `fallbackMsg`, and otherwise an empty meta with id 0.
        /// </summary>
        public DiscussThreadNotificationMeta GetThreadNotificationMeta(string? threadId, DiscussMessageItem? fallbackMsg = null)
        {
            if (string.IsNullOrWhiteSpace(threadId))
            {
                return new DiscussThreadNotificationMeta(string.Empty, 0L, string.Empty, false, false);
            }

            lock (_collectionsSync)
            {
                var dialog = _allDialogs.FirstOrDefault(
                    d => string.Equals(d.ThreadId, threadId, StringComparison.OrdinalIgnoreCase));
                if (dialog != null)
                {
                    long projectId = 0;
                    // For direct messages the id is the peer id, and for other threads it is a
                    // positive numeric `TaskId`. For example, a `TaskId` of "42" gives 42, while
                    // "abc" or "0" gives 0. The critical flag is only set for threads that are not
                    // direct messages.
                    if (dialog.EffectiveIsDirectMessage)
                    {
                        // For a null `PeerId` the comparison is false, so the id stays 0.
                        projectId = dialog.PeerId > 0 ? dialog.PeerId.Value : 0;
                    }
                    else
                    {
                        if (long.TryParse(dialog.TaskId, out long tid) && tid > 0)
                        {
                            projectId = tid;
                        }
                    }

                    return new DiscussThreadNotificationMeta(
                        dialog.DisplayTitle ?? string.Empty,
                        projectId,
                        dialog.AvatarInitials,
                        !dialog.EffectiveIsDirectMessage && dialog.IsCritical,
                        dialog.EffectiveIsDirectMessage);
                }

                if (_crossScopeThreadMeta.TryGetValue(threadId, out var cached))
                {
                    return cached;
                }

                if (fallbackMsg != null)
                {
                    return BuildFallbackNotificationMetaLocked(
                        threadId,
                        fallbackMsg.ProjectFile,
                        fallbackMsg.TaskId,
                        taskName: null,
                        isDirect: fallbackMsg.EffectiveIsDirectThread || IsDirectMessageThreadOrScope(threadId, fallbackMsg.ProjectFile, fallbackMsg.TaskId),
                        senderName: fallbackMsg.Sender);
                }

                return new DiscussThreadNotificationMeta(string.Empty, 0L, string.Empty, false, false);
            }
        }

        /// <summary>
        /// The name ends in "Locked" and it is called while `_collectionsSync` is held. A
        /// direct-message title is the trimmed sender name, or "Direct Chat" if there is none.
        /// </summary>
        private DiscussThreadNotificationMeta BuildFallbackNotificationMetaLocked(
            string threadId,
            string? projectFile,
            string? taskId,
            string? taskName,
            bool isDirect,
            string? senderName)
        {
            if (isDirect)
            {
                string title = !string.IsNullOrWhiteSpace(senderName)
                    ? senderName.Trim()
                    : "Direct Chat";

                long peerId = 0;
                // The peer id is taken from an id of the form "dm_<a>_<b>". For "dm_7_12", a user
                // id of 7 gives 12 and a user id of 12 gives 7. An unknown user id (0) or any
                // other value also gives the first number, 7.
                if (threadId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = threadId.Substring(3).Split('_');
                    if (parts.Length == 2 &&
                        long.TryParse(parts[0], out long id1) &&
                        long.TryParse(parts[1], out long id2))
                    {
                        long myId = _auth.UserId ?? 0;
                        if (myId > 0 && myId == id1)
                        {
                            peerId = id2;
                        }
                        else
                        {
                            peerId = id1;
                        }
                    }
                }

                return new DiscussThreadNotificationMeta(
                    title,
                    peerId,
                    TelegramToastCardItem.BuildInitials(title),
                    false,
                    true);
            }

            string normalizedProjectFile = (projectFile ?? string.Empty).Trim();
            DiscussProjectItem? matchedProject = FindAuthorizedProjectLocked(normalizedProjectFile);
            // Uses the authorized project's `DisplayName`, then its `Name`, and falls back to the
            // project file name without its extension.
            string projectName = matchedProject != null
                ? (!string.IsNullOrWhiteSpace(matchedProject.DisplayName) ? matchedProject.DisplayName : matchedProject.Name)
                : Path.GetFileNameWithoutExtension(normalizedProjectFile);

            string normalizedTaskId = (taskId ?? string.Empty).Trim();
            // An explicit task name wins. Otherwise a blank or general task id gives "General" and
            // any other id gives "Task <id>", for example "Task 15", which joins with a project
            // name as "Site A · Task 15".
            string bestTaskName = !string.IsNullOrWhiteSpace(taskName)
                ? taskName.Trim()
                : (string.IsNullOrWhiteSpace(normalizedTaskId) || DiscussDialogItem.IsGeneralTaskId(normalizedTaskId)
                    ? "General"
                    : "Task " + normalizedTaskId);

            string combinedTitle = !string.IsNullOrWhiteSpace(projectName) && !string.IsNullOrWhiteSpace(bestTaskName)
                ? projectName.Trim() + " · " + bestTaskName
                : !string.IsNullOrWhiteSpace(projectName)
                    ? projectName.Trim()
                    : bestTaskName;

            // If the task id is not numeric, `TryParse` leaves `parsedTaskId` at 0.
            long.TryParse(normalizedTaskId, out long parsedTaskId);

            return new DiscussThreadNotificationMeta(
                combinedTitle,
                parsedTaskId,
                TelegramToastCardItem.BuildInitials(projectName),
                false,
                false);
        }

        /// <summary>
        /// Zeroes the unread count and runs read bookkeeping for the selected dialog. Unlike
        /// `MarkDialogRead`, it does not dismiss the unread divider (nor the mentions after it) or
        /// refresh the timeline.
        /// </summary>
        public void MarkSelectedThreadRead()
        {
            var dialog = SelectedDialog;
            if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
            {
                return;
            }

            if (dialog.UnreadCount > 0)
            {
                dialog.UnreadCount = 0;
            }

            MarkThreadReadWithBookkeeping(dialog.ThreadId, dialog.LastMessageTime);
        }

        public void MarkDialogRead(DiscussDialogItem? dlg)
        {
            if (dlg == null || string.IsNullOrWhiteSpace(dlg.ThreadId))
                return;

            if (dlg.UnreadCount > 0)
                dlg.UnreadCount = 0;

            // Divider dismissal, mention clearing and the timeline refresh only apply when `dlg`
            // is the selected thread. Read bookkeeping runs either way.
            if (string.Equals(_selectedThreadId, dlg.ThreadId, StringComparison.OrdinalIgnoreCase))
            {
                DismissUnreadDividerForThread(dlg.ThreadId);
                ClearActiveThreadMentions();
                RefreshActiveTimelinePresentationOnUi();
            }

            MarkThreadReadWithBookkeeping(dlg.ThreadId, dlg.LastMessageTime);
        }
    }
}
