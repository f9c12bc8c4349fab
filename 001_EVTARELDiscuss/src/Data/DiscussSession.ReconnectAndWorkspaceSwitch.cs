/*
 * Keeps a chat session consistent across restarts, sign-outs, reconnects and workspace switches.
 * _sessionGeneration is the shared guard: each async path captures it at the start and stops once
 * it changes, so sign-out and workspace switches discard older work. Rejection either pauses the
 * session for re-authentication or wipes every cache and resets the UI through PostUi callbacks. A
 * workspace switch bumps the counters, clears state, rescopes storage and media, hydrates from
 * disk, restores the outbox, then restarts the worker and syncs. Realtime reconnects run a full
 * sync that can emit catch-up notifications built from the last recorded disconnect time.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>
        /// Merges stored outbox records into _outboxQueue, then puts each restored message into its
        /// thread history and, for the selected thread, into ActiveMessages. It releases
        /// _outboxSignal once per restored record. gen is the caller's captured session generation,
        /// and the method returns early once it no longer matches.
        /// </summary>
        private async Task RestorePendingOutboxAsync(int gen)
        {
            try
            {
                var pending = await _storage.LoadPendingOutboxAsync();
                if (pending.Count == 0) return;
                // Checked after the storage await, because a rejection or switch may have happened
                // while it was pending.
                if (_disposed || _authRejected || !_auth.HasAnyToken || gen != Volatile.Read(ref _sessionGeneration)) return;

                var restored = new List<OutboxWalRecord>();
                lock (_outboxSync)
                {
                    // Checked again under the lock, since the rejection path sets _authRejected
                    // and then clears _outboxQueue under this same lock.
                    if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration)) return;
                    // Seeded with the ids already queued in memory, so a record that is both
                    // queued and stored is not queued twice. Ordinal comparison treats ids that
                    // differ only in case as distinct.
                    var existing = new HashSet<string>(_outboxQueue.Select(r => r.LocalTempId), StringComparer.Ordinal);
                    foreach (var rec in pending)
                    {
                        // Records without a thread or temp id cannot be keyed in the queue or
                        // history, so they are skipped.
                        if (string.IsNullOrWhiteSpace(rec.ThreadId) || string.IsNullOrWhiteSpace(rec.LocalTempId)) continue;
                        // Attachment WALs must reference a trusted local file; drop otherwise to avoid stalled boot replays
                        // (text-only rows keep MediaUrl and remain valid).
                        if (!string.IsNullOrWhiteSpace(rec.LocalFilePath)
                            && string.IsNullOrWhiteSpace(rec.MediaUrl)
                            && (!_media.IsTrustedLocalMediaPath(rec.LocalFilePath)
                                || !VerifyTrustedOutboxFile(rec.LocalFilePath, rec.LocalFileSha256)))
                            continue;
                        // Failed sends stay visible for retry, but they must not block fresh sends for the same file path.
                        if (rec.State == MessageDeliveryState.Failed)
                        {
                            // A failed record is requeued only while RetryCount is below 3 and its
                            // failure counts as transient. For example, RetryCount 2 with a
                            // transient failure is reset to Sending, while RetryCount 3 is left
                            // out of the queue.
                            if (rec.RetryCount >= 3 || !IsTransientOutboxFailure(rec)) continue;
                            rec.State = MessageDeliveryState.Sending;
                            rec.LastError = string.Empty;
                            // Hands the reset record to AppendWalSafeAsync without awaiting it, so
                            // the lock is never held across an await.
                            AppendWalSafeAsync(rec);
                        }
                        // Add returns false for a repeated LocalTempId, so only the first record
                        // with that id reaches the queue and the restored list.
                        if (existing.Add(rec.LocalTempId))
                        {
                            _outboxQueue.Add(rec);
                            restored.Add(rec);
                        }
                    }
                }

                // History work runs outside _outboxSync because it awaits a disk load, and C# does
                // not allow await inside a lock statement.
                foreach (var rec in restored)
                {
                    if (gen != Volatile.Read(ref _sessionGeneration) || _disposed) return;
                    var msg = WalToMessageItem(rec);
                    List<DiscussMessageItem>? thrList;
                    // Uses the in-memory snapshot first and falls back to loading the thread from
                    // storage.
                    if (!TryGetHistorySnapshot(rec.ThreadId, out thrList) || thrList == null)
                        thrList = await _storage.LoadHistoryAsync(rec.ThreadId);

                    lock (_historySync)
                    {
                        List<DiscussMessageItem> thr;
                        // The cache is rechecked under _historySync because another path may have
                        // installed this thread during the await. The loaded list becomes the
                        // cache entry only if the thread is still missing.
                        if (!_historyCache.TryGetValue(rec.ThreadId, out thr!))
                        {
                            thr = thrList;
                            SetHistoryLocked(rec.ThreadId, thr);
                        }
                        // Matching on LocalTempId means a row already in history only gets its
                        // delivery fields overwritten, instead of appearing twice.
                        var existing = thr.FirstOrDefault(m => string.Equals(m.LocalTempId, msg.LocalTempId, StringComparison.Ordinal));
                        if (existing == null)
                            thr.Add(msg);
                        else
                        {
                            existing.DeliveryState = msg.DeliveryState;
                            existing.ErrorMessage = msg.ErrorMessage;
                            existing.IsSilent = msg.IsSilent;
                            existing.ScheduledAtMs = msg.ScheduledAtMs;
                            existing.SubmissionId = msg.SubmissionId;
                        }
                        TouchHistoryLruLocked(rec.ThreadId);
                    }

                    // Only the selected thread's visible list is touched, and only on the UI
                    // thread via PostUi.
                    if (string.Equals(_selectedThreadId, rec.ThreadId, StringComparison.OrdinalIgnoreCase))
                    {
                        PostUi(() =>
                        {
                            var ex = ActiveMessages.FirstOrDefault(m => string.Equals(m.LocalTempId, msg.LocalTempId, StringComparison.Ordinal));
                            // Timeline presentation is refreshed only when a row was added; an
                            // in-place update leaves the list shape unchanged.
                            if (ex == null) { ActiveMessages.Add(msg); RefreshActiveTimelinePresentationOnUi(); }
                            else
                            {
                                ex.DeliveryState = msg.DeliveryState;
                                ex.ErrorMessage = msg.ErrorMessage;
                                ex.IsSilent = msg.IsSilent;
                                ex.ScheduledAtMs = msg.ScheduledAtMs;
                                ex.SubmissionId = msg.SubmissionId;
                            }
                        });
                    }

                    // One release per restored record, so the outbox worker is woken once for each
                    // queued message.
                    _outboxSignal.Release();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs at most once while _authRejectionHandled stays 1, and does nothing when disposed or
        /// when no tokens exist. A soft rejection (isHardRevocation false) pauses the session and
        /// keeps cached data. A hard one wipes storage, memory and UI state, then rescopes media to
        /// "anon".
        /// </summary>
        private void HandleAuthenticationRejected(string detail, bool isHardRevocation = true)
        {
            if (_disposed || ((!_auth.HasAnyToken && !_auth.HasRefreshToken) || Interlocked.Exchange(ref _authRejectionHandled, 1) != 0))
                return;

            // Bumping the generation makes every in-flight path that captured the old value bail
            // out. rejectionGen lets the posted UI callbacks skip themselves if yet another bump
            // happens before they run.
            int rejectionGen = Interlocked.Increment(ref _sessionGeneration);
            Interlocked.Increment(ref _outboxGeneration);
            _authRejected = true;
            string rejectedUser = _auth.Username;
            StopOutboxWorker();
            StopPresenceClockLoop();
            _realtime.StopAll();

            // Soft path: stops calls and background jobs, pauses auth and completes the hydration
            // source so its awaiters are released, then returns without clearing any caches.
            if (!isHardRevocation)
            {
                IsReauthPaused = true;
                ReauthPausedReason = detail ?? string.Empty;
                ReauthPausedUsername = rejectedUser ?? string.Empty;
                _calls.TerminateForTeardown();
                CancelTransientBackgroundJobsForSessionPause();
                _auth.PauseForSoftReauth();
                Volatile.Read(ref _hydrationReadyTcs).TrySetResult(true);

                PostUi(() =>
                {
                    // The callback runs later on the UI thread, so it confirms the pause is still
                    // current before announcing it.
                    if (_disposed || !IsReauthPaused || Volatile.Read(ref _sessionGeneration) != rejectionGen)
                        return;
                    StatusChanged?.Invoke(this, "Session expired · Sign in to resume");
                    SoftReauthStateChanged?.Invoke(this, new SoftReauthState(true, ReauthPausedReason, ReauthPausedUsername));
                });
                return;
            }

            // Hard path: clears any earlier soft-pause fields so the signed-out state does not
            // report a paused session.
            IsReauthPaused = false;
            ReauthPausedReason = string.Empty;
            ReauthPausedUsername = string.Empty;

            // Tear down the WebRTC call BEFORE wiping storage so any
            // terminal-state ledger writes the controller still queues land
            // before the WAL is truncated. Best-effort; runs synchronously
            // on the current thread (rejection path) so the UI signed-out
            // state below sees the call as already gone.
            _calls.TerminateForTeardown();

            ClearStagedUploadsDirectory();

            try
            {
                DiscussNotificationService.DismissAllToasts();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "handle_authentication_rejected", ex);
            }

            // Storage is wiped synchronously, with MaxMessagesPerThreadInMemory passed through,
            // before the in-memory maps below are cleared.
            _storage.WipeSensitiveSessionCacheBlocking(MaxMessagesPerThreadInMemory);

            _auth.SuppressRejectedSession();
            CancelAllAttachmentDownloads();
            // Every per-account map is emptied so nothing from the rejected account survives into
            // the next sign-in.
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
            ResetUnreadDividerStateForThread(string.Empty, 0);
            _threadActivities.Clear();
            _presenceByUser.Clear();
            ClearScheduleTasksRamCache();
            _activeSendingCounts.Clear();
            _translationCache.Clear();
            _inFlightTranslations.Clear();
            _inFlightTranscriptions.Clear();
            _linkPreviewCache.Clear();
            _inFlightLinkPreviews.Clear();
            lock (_forwardDraftSync) { _forwardDrafts.Clear(); }
            // Cleared under _outboxSync. A concurrent RestorePendingOutboxAsync therefore either
            // finishes its merge first or sees _authRejected inside the lock and returns.
            lock (_outboxSync) { _outboxQueue.Clear(); }
            UpdatePendingFieldProgressCount(0);
            lock (_collectionsSync)
            {
                _cachedProjects.Clear();
                _allDialogs.Clear();
                _allMembers.Clear();
            }
            ClearSessionStateMapsForTeardown();
            PostUi(() => PinnedMessageChanged?.Invoke(this, null));
            _userDismissedActiveDialog = false;
            _selectedThreadId = string.Empty;
            SelectedDialog = null;
            SelectedProject = null;
            ActiveGroupCall = null;
            _activeProjectKey = string.Empty;
            // Completes the current hydration source so nothing waiting on it stays blocked after
            // sign-out.
            Volatile.Read(ref _hydrationReadyTcs).TrySetResult(true);
            // Without a WPF dispatcher, the media cache is reset inline here; otherwise the same
            // reset runs in the finally block of the posted callback below.
            if (Application.Current?.Dispatcher == null)
            {
                _media.ClearCurrentAccountCache();
                _media.SetAccountScope("anon", null);
            }
            PostUi(() =>
            {
                // Skipped when a newer generation has started, so a later sign-in's UI is not
                // cleared.
                if (_disposed || Volatile.Read(ref _sessionGeneration) != rejectionGen) return;
                Projects.Clear();
                FilteredDialogs.Clear();
                SidebarItems.Clear();
                TotalUnifiedUnreadCount = 0;
                ActiveMessages.Clear();
                ProjectMembers.Clear();
                ActiveGroupCallChanged?.Invoke(this, null);
                ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
                StatusChanged?.Invoke(this, "Session expired · Sign in");
                string message = string.IsNullOrWhiteSpace(rejectedUser)
                    ? $"Session rejected by server ({detail}). Please sign in."
                    : $"Saved session for '{rejectedUser}' was rejected ({detail}). Please sign in with an active EVTAREL account.";
                // The try/finally makes the media reset run even when a subscriber to these events
                // throws.
                try
                {
                    SoftReauthStateChanged?.Invoke(this, new SoftReauthState(false, string.Empty, string.Empty));
                    AuthenticationRequired?.Invoke(this, message);
                }
                finally
                {
                    // Mirror the no-Dispatcher path: without this, the prior account's
                    // avatars and media files would linger in the singleton
                    // MediaCacheManager until the next login. Wiped first, then
                    // re-pin to "anon" so a late UI render cannot lazily re-populate
                    // the previous account's bitmaps from disk.
                    try { _media.ClearCurrentAccountCache(); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "handle_authentication_rejected_dispatch", ex); }
                    _media.SetAccountScope("anon", null);
                }
            });
        }

        /// <summary>
        /// Resets realtime dedup under its own lock and zeroes the connection timestamps. A zero
        /// _lastDisconnectedUtcMs disables the disconnect time window in
        /// BuildReconnectCatchUpNotifications.
        /// </summary>
        private void ClearTransientStateMaps()
        {
            lock (_realtimeDedupSync)
            {
                _processedRealtimeMessageIds.Clear();
                _processedRealtimeMessageOrder.Clear();
            }

            _knownDialogStateByThread.Clear();
            _catchUpNotifiedLastTimeByThread.Clear();
            _crossScopeThreadMeta.Clear();
            Interlocked.Exchange(ref _wasRealtimeConnected, 0);
            Volatile.Write(ref _lastDisconnectedUtcMs, 0);
            Volatile.Write(ref _lastRealtimeSyncTriggerTickMs, 0);
            Volatile.Write(ref _lastReconnectCatchUpTickMs, 0);
        }

        /// <summary>
        /// Stores each dialog's last message time and unread count by ThreadId. A later dialog with
        /// the same ThreadId overwrites the earlier entry; null dialogs and blank ids are skipped.
        /// </summary>
        private void RecordKnownDialogState(IEnumerable<DiscussDialogItem> dialogs)
        {
            if (dialogs == null) return;
            foreach (var dialog in dialogs)
            {
                if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId)) continue;
                _knownDialogStateByThread[dialog.ThreadId] = (dialog.LastMessageTime, dialog.UnreadCount);
            }
        }

        /// <summary>
        /// The disconnect time is recorded only on a connected-to-disconnected transition, because
        /// Exchange returns the previous flag. For example, disconnecting at T1 and being told
        /// again at T2 keeps T1.
        /// </summary>
        private void OnRealtimeConnectionChanged(bool connected)
        {
            if (connected)
            {
                Interlocked.Exchange(ref _wasRealtimeConnected, 1);
                return;
            }

            if (Interlocked.Exchange(ref _wasRealtimeConnected, 0) == 1)
            {
                long disconnectedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Volatile.Write(ref _lastDisconnectedUtcMs, disconnectedAtMs);
            }
        }

        /// <summary>
        /// projectKey is not used; any rejection starts a full sync without awaiting it.
        /// </summary>
        private void OnRealtimeProjectAccessRejected(string projectKey)
        {
            if (_disposed || _authRejected) return;
            _ = SyncAllAsync();
        }

        /// <summary>
        /// Awaits the catch-up sync first, so the follow-up jobs, which are started without
        /// awaiting, see refreshed dialogs.
        /// </summary>
        private async Task HandleRealtimeReconnectedAsync()
        {
            try
            {
                long disconnectedAtMs = Volatile.Read(ref _lastDisconnectedUtcMs);
                await SyncAllAsync(emitReconnectCatchUpNotifications: true, catchUpDisconnectedAtMs: disconnectedAtMs);
                RetryFailedThumbnailsInActiveThread();
                // Field-mobile delta after hub + socket are current:
                RefreshProjectPreviewsAsync(forceRefresh: true);
                SyncRemindersFromCloudAsync(fullPull: false);
                SyncCloudMutesInBackgroundAsync(Volatile.Read(ref _sessionGeneration), force: true);
                RetryTransientFailedOutboxOnReconnectAsync();
                DrainFieldProgressOutboxAsync(forceImmediate: true);
            }
            catch (Exception)
            {
            }
        }

        private async Task HandleProjectRealtimeReconnectedAsync(string projectKey)
        {
            if (_disposed || _authRejected || !_auth.HasAnyToken) return;
            if (string.IsNullOrWhiteSpace(projectKey)
                || (!AreProjectKeysEquivalent(projectKey, _activeProjectKey)
                    && !AreProjectKeysEquivalent(projectKey, ResolveRealtimeProjectKey())))
            {
                return;
            }

            // Throttles to one run per 2000 ms on the monotonic tick count. With previous at
            // 10000, a call at 11500 returns, while one at 12500 passes. Two callers racing from
            // the same previous value both pass the time test, but only the one that wins the
            // CompareExchange proceeds.
            long now = Environment.TickCount64;
            long previous = Volatile.Read(ref _lastProjectReconnectDeltaTickMs);
            if (now - previous < 2000 || Interlocked.CompareExchange(ref _lastProjectReconnectDeltaTickMs, now, previous) != previous)
                return;

            try
            {
                var selected = SelectedDialog;
                // A non-direct selected thread gets its delta before the full sync.
                if (selected != null && !selected.EffectiveIsDirectMessage)
                    await SyncActiveThreadDeltaAsync(selected, updateReadState: false);

                long disconnectedAtMs = Volatile.Read(ref _lastDisconnectedUtcMs);
                await SyncAllAsync(emitReconnectCatchUpNotifications: true, catchUpDisconnectedAtMs: disconnectedAtMs);
                RetryFailedThumbnailsInActiveThread();
                // Keep this lightweight fallback: a live socket can still need a fresh preview
                // or overdue-reminder cloud pass after long background intervals or failed awaits.
                RefreshProjectPreviewsAsync(forceRefresh: true);
                SyncRemindersFromCloudAsync(fullPull: false);
                SyncCloudMutesInBackgroundAsync(Volatile.Read(ref _sessionGeneration), force: true);
                RetryTransientFailedOutboxOnReconnectAsync();
                DrainFieldProgressOutboxAsync(forceImmediate: true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns fresh dialogs into notification items for threads that gained unread messages
        /// while offline. Muted, suppressed and already-notified threads are skipped, as are unpin
        /// events and the user's own messages. More than three results collapse into one summary
        /// item.
        /// </summary>
        internal static List<DiscussMessageItem> BuildReconnectCatchUpNotifications(
            IEnumerable<DiscussDialogItem> freshDialogs,
            IReadOnlyDictionary<string, (long LastMsgTime, int UnreadCount)> previousState,
            IReadOnlyDictionary<string, long> alreadyCatchUpNotified,
            long disconnectedAtUtcMs,
            string selfUsername,
            Func<string, bool> isThreadMuted,
            Func<string, bool> shouldSuppressThread)
        {
            var notifications = new List<DiscussDialogItem>();
            if (freshDialogs == null) return new List<DiscussMessageItem>();
            var seenThreads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in freshDialogs)
            {
                // ThreadId is deduplicated case-insensitively, and the first occurrence wins.
                if (d == null || string.IsNullOrWhiteSpace(d.ThreadId) || !seenThreads.Add(d.ThreadId)) continue;
                if (d.UnreadCount <= 0 || d.LastMessageTime <= 0) continue;
                if (isThreadMuted(d.ThreadId) || shouldSuppressThread(d.ThreadId)) continue;
                if (IsUnpinSystemEventText(d.LastMessageType, d.LastMessagePreview)) continue;
                if (DiscussDialogItem.MatchesUserIdentity(d.LastMessageSender, selfUsername, null)) continue;

                // A thread is skipped when its last message is no newer than the time it was
                // already notified for.
                if (alreadyCatchUpNotified.TryGetValue(d.ThreadId, out var alreadyAt) && d.LastMessageTime <= alreadyAt) continue;

                // A known thread counts as changed if its last message is newer, or if its unread
                // count grew while the time did not go back. A thread missing from previousState
                // fails this test.
                bool hasChanged = previousState.TryGetValue(d.ThreadId, out var prev)
                                  && (d.LastMessageTime > prev.LastMsgTime
                                      || (d.UnreadCount > prev.UnreadCount && d.LastMessageTime >= prev.LastMsgTime));
                // A thread also counts if its last message is at most 5000 ms before the
                // disconnect, or any time after it. With a disconnect at 1,000,000, a message at
                // 996,000 qualifies and one at 994,000 does not.
                hasChanged = hasChanged || (disconnectedAtUtcMs > 0 && d.LastMessageTime >= disconnectedAtUtcMs - 5000);

                if (!hasChanged) continue;
                notifications.Add(d);
            }

            if (notifications.Count == 0) return new List<DiscussMessageItem>();

            // Sorted newest first, so the summary item takes its thread and time from the most
            // recent dialog.
            notifications.Sort((a, b) => b.LastMessageTime.CompareTo(a.LastMessageTime));

            // Four or more threads produce a single item, for example "4 unread conversations
            // while offline"; exactly three produce three items.
            if (notifications.Count > 3)
            {
                var newest = notifications[0];
                return new List<DiscussMessageItem>
                {
                    new DiscussMessageItem
                    {
                        ThreadId = newest.ThreadId,
                        ProjectFile = newest.EffectiveIsDirectMessage ? "NON_PROJECT" : newest.ProjectFile,
                        TaskId = newest.TaskId,
                        Sender = "EVTAREL Discuss",
                        MessageType = "TEXT",
                        Content = $"{notifications.Count} unread conversations while offline",
                        CreatedAt = newest.LastMessageTime,
                        IsOwnMessage = false
                    }
                };
            }

            // The sender falls back to DisplayTitle and the content falls back to a generic line
            // when the preview is blank.
            var list = new List<DiscussMessageItem>(notifications.Count);
            foreach (var d in notifications)
            {
                list.Add(new DiscussMessageItem
                {
                    ThreadId = d.ThreadId,
                    ProjectFile = d.EffectiveIsDirectMessage ? "NON_PROJECT" : d.ProjectFile,
                    TaskId = d.TaskId,
                    Sender = !string.IsNullOrWhiteSpace(d.LastMessageSender) ? d.LastMessageSender : d.DisplayTitle,
                    MessageType = "TEXT",
                    Content = !string.IsNullOrWhiteSpace(d.LastMessagePreview) ? d.LastMessagePreview : "New unread messages",
                    CreatedAt = d.LastMessageTime,
                    IsOwnMessage = false
                });
            }
            return list;
        }

        /// <summary>
        /// Plain full sync: no catch-up notifications, no skipping the active thread delta.
        /// </summary>
        public Task SyncAllAsync()
            => SyncAllAsync(false, 0, false);

        /// <summary>
        /// Clears in-memory workspace state, installs a new hydration TCS, and performs a full projects+dialogs sync.
        /// </summary>
        public async Task RefreshProjectsAndDialogsForWorkspaceSwitchAsync()
        {
            if (!_auth.HasAnyToken || _authRejected || _disposed)
                return;

            // Bumping all four counters invalidates work captured under the old workspace; gen is
            // kept to guard the steps below.
            int gen = Interlocked.Increment(ref _sessionGeneration);
            Interlocked.Increment(ref _outboxGeneration);
            Interlocked.Increment(ref _scopeSequence);
            Interlocked.Increment(ref _filterRebuildSequence);

            // RunContinuationsAsynchronously keeps awaiters' continuations from running inline on
            // the thread that completes the source. The swap makes later readers wait on the new
            // workspace's hydration.
            var freshTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Interlocked.Exchange(ref _hydrationReadyTcs, freshTcs);

            // The worker stays stopped while state is cleared, and restarts only after hydration
            // and outbox restore.
            StopOutboxWorker();
            _realtime.ResetForWorkspaceSwitch();
            ClearWorkspaceRamState();

            _userDismissedActiveDialog = false;
            _selectedThreadId = string.Empty;
            SelectedDialog = null;
            SelectedProject = null;
            ActiveGroupCall = null;
            _activeProjectKey = string.Empty;

            PostUi(() =>
            {
                Projects.Clear();
                FilteredDialogs.Clear();
                SidebarItems.Clear();
                TotalUnifiedUnreadCount = 0;
                ActiveMessages.Clear();
                ProjectMembers.Clear();
                ActiveGroupCallChanged?.Invoke(this, null);
                ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
                PinnedMessageChanged?.Invoke(this, null);
            });

            // Storage is scoped to the account and company before the media scope, which follows
            // storage's AccountKey.
            await _storage.ConfigureAccountAsync(
                _auth.ServerUrl,
                _auth.Username,
                _auth.GetActiveCompanyHeaderValue()).ConfigureAwait(false);
            _media.SetAccountScope(_storage.AccountKey, StagedUploadsDir);
            _media.ClearMemoryCache();

            // Order matters: the disk cache is hydrated before the outbox restore merges pending
            // messages into thread histories.
            await HydrateFromDiskCacheAsync(gen, freshTcs).ConfigureAwait(false);
            await RestorePendingOutboxAsync(gen).ConfigureAwait(false);
            await RefreshPendingFieldProgressCountAsync().ConfigureAwait(false);

            // Another switch or a rejection during the awaits above ends this one before it starts
            // a worker or a sync.
            if (_disposed || _authRejected || !_auth.HasAnyToken || gen != Volatile.Read(ref _sessionGeneration))
                return;

            StartOutboxWorker();
            await SyncAllAsync(false, 0, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Coalesces concurrent syncs. A call reuses the running task only if it is not a catch-up
        /// and matches its generation, scope sequence and both flags. catchUpDisconnectedAtMs and
        /// reuseRecentProjects are not part of the key, so a plain call during a plain run gets
        /// that run even if reuseRecentProjects differs.
        /// </summary>
        internal Task SyncAllAsync(bool emitReconnectCatchUpNotifications, long catchUpDisconnectedAtMs, bool skipActiveThreadDeltaIfSameThread = false, bool reuseRecentProjects = false)
        {
            if (!_auth.HasAnyToken || _authRejected || _disposed) return Task.CompletedTask;

            // Capturing gen and scope sequence here means a run started before a bump is never
            // reused after it.
            int gen = Volatile.Read(ref _sessionGeneration);
            long ss = Volatile.Read(ref _scopeSequence);
            var key = (gen, ss, emitReconnectCatchUpNotifications, skipActiveThreadDeltaIfSameThread);
            lock (_syncInFlightLock)
            {
                if (_inFlightSyncTask != null
                    && !_inFlightSyncTask.IsCompleted
                    && !emitReconnectCatchUpNotifications
                    && _inFlightSyncKey.Gen == key.gen
                    && _inFlightSyncKey.Scope == key.ss
                    && _inFlightSyncKey.Emit == key.emitReconnectCatchUpNotifications
                    && _inFlightSyncKey.SkipThread == key.skipActiveThreadDeltaIfSameThread)
                    return _inFlightSyncTask;

                // The task is started inside the lock, so two concurrent callers cannot both start
                // a run for the same key.
                var taskRef = ExecuteSyncAllCoreAsync(gen, ss, emitReconnectCatchUpNotifications, catchUpDisconnectedAtMs, skipActiveThreadDeltaIfSameThread, reuseRecentProjects);
                _inFlightSyncKey = key;
                _inFlightSyncTask = taskRef;
                return taskRef;
            }
        }
    }
}
