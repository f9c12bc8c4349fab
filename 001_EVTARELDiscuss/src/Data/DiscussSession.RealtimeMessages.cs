/*
 * Processes each live chat message for the session. The handler filters the message by auth state,
 * thread scope and the thread's cleared-history cutoff, then drops repeats by server id. It either
 * merges the message into a matching item already in the per-thread history cache, or appends and
 * persists it. Next it lifts any deleted-conversation markers the new activity touches and updates
 * pin state. For messages not already delivered it finds or builds the conversation entry, saves
 * and refreshes the lists, and may start a throttled full sync. The other members decide
 * drawing-link rights and compute the deletion keys and cutoffs that hide or revive deleted
 * conversations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>
        /// Runs on the realtime callback and takes several locks in sequence, never nested:
        /// _realtimeDedupSync, then _historySync, then _collectionsSync. Changes to items the UI
        /// may be showing are queued through PostUi rather than applied inline.
        /// </summary>
        internal void OnRealtimeMessageReceived(object sender, RealtimeMessageEventArgs e)
        {
            // Returns silently while the session is disposed, rejected, paused for reauth or
            // without any token, or when the event carries no message, so nothing is cached or
            // persisted in those states.
            if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e?.Message == null)
                return;

            // The generation is captured at entry so that later storage writes can be skipped if
            // the session generation changes while this handler runs.
            var sessionGen = Volatile.Read(ref _sessionGeneration);

            var msg = e.Message;
            // The message's own thread id wins; the event envelope's id is only a fallback, and a
            // message with neither is dropped.
            var tid = !string.IsNullOrWhiteSpace(msg.ThreadId) ? msg.ThreadId : e.ThreadId;
            if (string.IsNullOrWhiteSpace(tid))
                return;

            // Missing project and task values are filled from the envelope before the scope checks
            // and dialog synthesis below read them.
            if (string.IsNullOrWhiteSpace(msg.ProjectFile) && !string.IsNullOrWhiteSpace(e.ProjectFile))
                msg.ProjectFile = e.ProjectFile;
            if (string.IsNullOrWhiteSpace(msg.TaskId) && !string.IsNullOrWhiteSpace(e.TaskId))
                msg.TaskId = e.TaskId;

            // A thread counts as direct if the message says so or if its id, project or task marks
            // a direct scope. A direct message whose IsDirectThread flag is false has its
            // ProjectFile forced to NON_PROJECT.
            var isExplicitDirect = msg.EffectiveIsDirectThread ||
                                   IsDirectMessageThreadOrScope(tid, msg.ProjectFile, msg.TaskId);
            if (isExplicitDirect && !msg.IsDirectThread)
                msg.ProjectFile = "NON_PROJECT";

            // Only non-direct threads go through the project or channel authorization check;
            // direct threads skip it.
            if (!isExplicitDirect &&
                !IsAuthorizedProjectOrChannelForThread(tid, msg.ProjectFile, e.Channel, out _))
            {
                return;
            }

            // Messages at or before the thread's cleared cutoff are dropped. Example: with a
            // cutoff of 1000, CreatedAt 1000 is dropped and 1001 is kept. A zero cutoff or a zero
            // CreatedAt never drops anything.
            var cutoff = GetClearedCutoff(tid);
            if (cutoff > 0 && msg.CreatedAt > 0 && msg.CreatedAt <= cutoff)
                return;

            // Deleted-conversation markers are cleared before the message is cached, so a
            // conversation the user deleted reappears once it has new activity.
            ClearDeletedMarkersForIncomingMessage(tid, msg);

            ClearActivityEntry(tid, msg.Sender);

            InvalidateThreadCalendarCache(tid);

            bool deliveredByOwnOptimisticSend = false;
            // Messages without a server id (0 or negative) skip id-based dedup and rely only on
            // the history match below.
            if (msg.Id > 0)
            {
                RecordRecentlyCommittedMessageId(tid, msg.Id);

                lock (_realtimeDedupSync)
                {
                    // A failed Add means this id was already recorded, so the message is treated
                    // as already delivered and the dialog-list work further down is skipped.
                    if (!_processedRealtimeMessageIds.Add(msg.Id))
                    {
                        deliveredByOwnOptimisticSend = true;
                    }
                    else
                    {
                        // The queue keeps insertion order, so the set is bounded at
                        // MaxProcessedRealtimeIds by evicting the oldest ids first. Adding one id
                        // past the limit removes exactly the earliest one.
                        _processedRealtimeMessageOrder.Enqueue(msg.Id);
                        while (_processedRealtimeMessageOrder.Count > MaxProcessedRealtimeIds &&
                               _processedRealtimeMessageOrder.TryDequeue(out var oldId))
                        {
                            _processedRealtimeMessageIds.Remove(oldId);
                        }
                    }
                }
            }

            // For a thread detached from its latest page, the message is kept out of the history
            // cache and out of storage, but listeners are still notified.
            var isDetached = _isDetachedFromLatestByThread.TryGetValue(tid, out var detachedFlag) && detachedFlag;

            var deliveredByOwnInFlightSend = false;
            DiscussMessageItem matched = null;
            if (!isDetached)
            {
                lock (_historySync)
                {
                    // A history list is created on demand, so the first live message for an
                    // uncached thread starts a one-item list.
                    if (!_historyCache.TryGetValue(tid, out var list))
                    {
                        list = new List<DiscussMessageItem>();
                        _historyCache[tid] = list;
                    }

                    // A match means this is the server echo of an item already in the list. The
                    // cached item is updated in place instead of adding a second copy.
                    matched = list.FirstOrDefault(m => MessagesMatchOptimisticOrCommitted(m, msg));
                    if (matched != null)
                    {
                        deliveredByOwnInFlightSend = true;
                    }
                    else
                    {
                        list.Add(msg);
                        // Trimming and the LRU touch run under _historySync because the list and
                        // the LRU order are shared with other history readers.
                        TrimThreadMessagesLocked(list);
                    }
                    TouchHistoryLruLocked(tid);
                }
            }

            // An id already recorded counts as delivered even when no cached item matched, for
            // example on a detached thread. The dialog list is then left untouched.
            if (deliveredByOwnOptimisticSend && matched == null)
                deliveredByOwnInFlightSend = true;

            if (matched != null)
            {
                // The matched item keeps its identity, so existing references see the server id,
                // delivery state and timestamp. Its text is replaced only when the incoming text
                // is non-blank.
                PostUi(() =>
                {
                    matched.Id = msg.Id;
                    if (!string.IsNullOrWhiteSpace(msg.Content))
                    {
                        matched.Content = msg.Content;
                    }
                    matched.DeliveryState = msg.DeliveryState;
                    if (msg.CreatedAt > 0)
                    {
                        matched.CreatedAt = msg.CreatedAt;
                    }
                });
            }
            else if (!isDetached && IsSessionGenerationValid(sessionGen))
            {
                // Only messages newly added to the cache are persisted, and only when the
                // generation captured at entry is still valid. The returned task is not awaited.
                _storage.UpsertMessagesAsync(tid, new[] { msg }, true);
            }

            // Listeners receive the cached instance when one matched, so they deal with the same
            // object the history list holds.
            if (matched != null)
                NotifyThreadMessageUpdated(tid, matched);
            else
                NotifyThreadMessageUpdated(tid, msg);

            // If the thread has a server pin sync time, only pin events newer than it are applied
            // incrementally. Without one, pin state is rebuilt from the cached history.
            if (IsPinSystemEventQuickTag(msg.QuickTag))
            {
                var pinThreadKey = TdStorageEngine.BuildThreadKey(tid);
                if (_serverPinSyncTimeByThread.TryGetValue(pinThreadKey, out var lastPinSyncAt))
                {
                    if (msg.CreatedAt > lastPinSyncAt)
                        ApplyIncrementalPinEvent(tid, msg);
                }
                else if (TryGetHistorySnapshot(tid, out var historySnapshot) && historySnapshot != null && historySnapshot.Count > 0)
                {
                    // On a detached thread the message was not added to the cache, so it is
                    // appended to the snapshot for reconciliation.
                    var pinMessages = !isDetached
                        ? historySnapshot
                        : historySnapshot.Concat(new[] { msg }).ToList();
                    ReconcileSyncedPinFromMessages(tid, pinMessages);
                }
                else
                {
                    ReconcileSyncedPinFromMessages(tid, new List<DiscussMessageItem> { msg });
                }
            }

            if (!deliveredByOwnInFlightSend)
            {
                DiscussDialogItem dlg;
                bool createdNewDlg = false;
                bool isSelected = string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase);
                List<DiscussDialogItem> dialogsSnapshot = null;
                // The persist key falls back to NON_PROJECT when no project is active. It is read
                // before the lock so the same key is used for the save below.
                var activeKeyForPersist = string.IsNullOrWhiteSpace(_activeProjectKey) ? "NON_PROJECT" : _activeProjectKey;

                lock (_collectionsSync)
                {
                    dlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
                    if (dlg == null)
                    {
                        var fallbackMeta = BuildFallbackNotificationMetaLocked(tid, msg.ProjectFile, msg.TaskId, e.TaskName, isExplicitDirect, msg.Sender);
                        // The cross-scope meta map is cleared wholesale once it exceeds 200
                        // entries, to keep its size bounded.
                        if (_crossScopeThreadMeta.Count > 200)
                            _crossScopeThreadMeta.Clear();
                        _crossScopeThreadMeta[tid] = fallbackMeta;

                        // Called only when no dialog with this thread id exists. It may still
                        // return an existing DM or General dialog, and in that case createdNewDlg
                        // stays false.
                        dlg = TrySynthesizeDialogForIncomingMessageLocked(tid, msg, e, isSelected, out createdNewDlg);
                        if (createdNewDlg && dlg != null)
                        {
                            _realtimeSynthesizedDialogSeq[dlg.ThreadId] = Interlocked.Increment(ref _realtimeDialogSynthesisSeq);
                            // The dialog list is snapshotted inside the lock so the save below
                            // writes a consistent copy without holding the lock.
                            dialogsSnapshot = _allDialogs.ToList();
                        }
                    }
                }

                if (msg.CreatedAt > 0)
                {
                    // Records the latest time and an unread flag of 0 or 1 for the thread. The
                    // flag is overwritten on each update, not incremented, and is 0 when the
                    // thread is selected or the message is the user's own.
                    _knownDialogStateByThread.AddOrUpdate(
                        tid,
                        (msg.CreatedAt, isSelected || msg.IsOwnMessage ? 0 : 1),
                        (_, prev) => (msg.CreatedAt, isSelected || msg.IsOwnMessage ? 0 : 1));
                }

                if (createdNewDlg && dlg != null && dialogsSnapshot != null && IsSessionGenerationValid(sessionGen))
                {
                    _storage.SaveDialogsAsync(activeKeyForPersist, dialogsSnapshot);
                }

                if (createdNewDlg && dlg != null)
                {
                    // Rebuilding the filtered collections and loading the thumbnail happen only
                    // for a newly built dialog. An existing dialog only gets the filter pass
                    // below.
                    RebuildFilteredCollectionsOnUi();
                    HydrateDialogThumbnailIfNeeded(dlg);
                }

                PostUi(() =>
                {
                    RebuildFilteredCollectionsOnUi();
                });

                // For direct messages the event counts as active only when the selected project is
                // the non-project scope; otherwise the message's project is compared with the
                // active one.
                var isActiveEvent = isExplicitDirect
                    ? SelectedProject?.IsNonProjectScope == true
                    : IsEventForActiveProject(msg.ProjectFile);

                // A full sync is considered only when the dialog could not be found or had to be
                // built here. It is throttled to one start per 3000 ms of TickCount64. Example:
                // last start at 10000 and now 12500 skips; at 13100 it starts. The
                // compare-exchange lets only one concurrent caller win.
                if (isActiveEvent && (dlg == null || createdNewDlg))
                {
                    var nowMs = Environment.TickCount64;
                    var lastTriggerMs = Volatile.Read(ref _lastRealtimeSyncTriggerTickMs);
                    if (nowMs - lastTriggerMs >= 3000 &&
                        Interlocked.CompareExchange(ref _lastRealtimeSyncTriggerTickMs, nowMs, lastTriggerMs) == lastTriggerMs)
                    {
                        SyncAllAsync();
                    }
                }
            }
        }

        private void OnRealtimeMessageEdited(object sender, RealtimeMessageEventArgs e)
        {
            // Edits are handled entirely by HandleRealtimeMessageEditedCore; this handler adds no
            // filtering of its own.
            HandleRealtimeMessageEditedCore(e);
        }

        internal static bool CanRoleLinkDiscussionDrawing(string role, string username = null)
        {
            var normalizedRole = (role ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalizedRole) && DiscussionDrawingLinkRoles.Contains(normalizedRole))
                return true;

            var cleanUsername = (username ?? string.Empty).Trim().TrimStart('@');
            return string.Equals(cleanUsername, "admin", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(cleanUsername, "ownerlead", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Linking is limited to real project task threads. The check fails for direct threads,
        /// blank or NON_PROJECT or DIRECT_CHAT projects, blank or general task ids (GENERAL,
        /// GENERAL_DISCUSSION, ALL), and task ids starting TOPIC_, DM_ or DM:. Example: task
        /// "TOPIC_7" fails, while task "1.2" in a named project passes.
        /// </summary>
        internal static bool IsProjectTaskScope(bool isDirectMessage, string projectFile, string taskId)
        {
            if (isDirectMessage)
                return false;

            var normalizedProjectFile = (projectFile ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedProjectFile) ||
                string.Equals(normalizedProjectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedProjectFile, "DIRECT_CHAT", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var normalizedTaskId = (taskId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedTaskId))
                return false;

            if (string.Equals(normalizedTaskId, "GENERAL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedTaskId, "GENERAL_DISCUSSION", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedTaskId, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (normalizedTaskId.StartsWith("TOPIC_", StringComparison.OrdinalIgnoreCase) ||
                normalizedTaskId.StartsWith("DM_", StringComparison.OrdinalIgnoreCase) ||
                normalizedTaskId.StartsWith("DM:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        public bool CanCurrentUserLinkDiscussionDrawing()
        {
            return CanRoleLinkDiscussionDrawing(_auth.Role, _auth.Username);
        }

        /// <summary>
        /// A message qualifies only if it is a sent, non-deleted PDF attachment with a server id.
        /// When a dialog is supplied, its scope fields decide instead of the message's own fields.
        /// </summary>
        public bool IsMessageEligibleForDrawingLink(DiscussMessageItem msg, DiscussDialogItem dialog)
        {
            if (msg == null || msg.IsDeleted || msg.Id <= 0 || msg.DeliveryState != MessageDeliveryState.Sent)
                return false;
            if (!msg.IsPdfAttachment)
                return false;

            if (dialog != null)
            {
                return IsProjectTaskScope(
                    dialog.EffectiveIsDirectMessage,
                    dialog.ProjectFile,
                    dialog.TaskId);
            }

            return IsProjectTaskScope(msg.IsDirectThread, msg.ProjectFile, msg.TaskId);
        }

        /// <summary>
        /// Revoking needs a linked drawing plus any one of three rights: the link right, the
        /// schedule-manager-or-admin check, or the right to delete the message for everyone.
        /// </summary>
        public bool CanCurrentUserRevokeDiscussionDrawing(DiscussMessageItem msg)
        {
            if (msg == null || !msg.HasLinkedDrawing)
                return false;

            return CanCurrentUserLinkDiscussionDrawing() ||
                   IsScheduleManagerRoleOrAdmin(_auth.Role, _auth.Username) ||
                   CanDeleteForEveryone(msg);
        }

        public string BuildOpenDrawingUrl(int drawingId, string taskWbs = null)
        {
            return _api.BuildOpenDrawingUrl(drawingId, taskWbs);
        }

        private static List<string> GetDialogDeletionKeys(DiscussDialogItem dialog, IEnumerable<string> extraThreadIds = null)
        {
            var keys = new List<string>();

            void AddDialogDeletionKey(string key)
            {
                if (string.IsNullOrWhiteSpace(key))
                    return;
                var normalizedKey = key.Trim();
                if (!keys.Contains(normalizedKey, StringComparer.OrdinalIgnoreCase))
                    keys.Add(normalizedKey);
            }

            if (dialog != null)
            {
                AddDialogDeletionKey(dialog.ThreadId);
                if (dialog.EffectiveIsDirectMessage)
                {
                    if (dialog.PeerId.HasValue && dialog.PeerId.Value > 0)
                        AddDialogDeletionKey($"peer_id:{dialog.PeerId.Value}");
                    if (!string.IsNullOrWhiteSpace(dialog.PeerUsername))
                        AddDialogDeletionKey($"peer_user:{dialog.PeerUsername.Trim().TrimStart('@').ToLowerInvariant()}");
                }
            }
            if (extraThreadIds != null)
            {
                foreach (var tid in extraThreadIds)
                    AddDialogDeletionKey(tid);
            }
            return keys;
        }

        /// <summary>
        /// Returns the largest stored cutoff across all of the dialog's deletion keys, or 0 when
        /// none is stored or the dialog is null.
        /// </summary>
        private long GetDeletedDialogCutoff(DiscussDialogItem dialog)
        {
            if (dialog == null)
                return 0;

            var cutoff = 0L;
            foreach (var key in GetDialogDeletionKeys(dialog))
            {
                if (_deletedDialogs.TryGetValue(key, out var value) && value > cutoff)
                    cutoff = value;
            }

            return cutoff;
        }

        /// <summary>
        /// The pinned General thread of the selected project is never hidden. The cutoff is the
        /// larger of the stored marker and the dialog's own DeletedAtMs.
        /// </summary>
        private bool ShouldSuppressDeletedDialog(DiscussDialogItem dialog, out List<string> revivedKeysToClear)
        {
            revivedKeysToClear = null;
            if (dialog == null || IsPinnedGeneralForSelectedProject(dialog))
                return false;

            var cutoff = System.Math.Max(GetDeletedDialogCutoff(dialog), dialog.DeletedAtMs);
            if (cutoff <= 0)
                return false;

            var hasPostDeleteActivity = !string.IsNullOrWhiteSpace(dialog.LastMessagePreview) ||
                                        !string.IsNullOrWhiteSpace(dialog.LastMessageMediaUrl) ||
                                        !string.IsNullOrWhiteSpace(dialog.LastMessageFileName) ||
                                        dialog.LastMessageIsDeleted;
            // The dialog revives only if it shows some last-message content and its last message
            // is strictly newer than the cutoff. Example: cutoff 5000 with LastMessageTime 6000
            // revives, while 5000 stays hidden. The keys to clear are returned to the caller, not
            // removed here.
            if (hasPostDeleteActivity && dialog.LastMessageTime > cutoff)
            {
                revivedKeysToClear = GetDialogDeletionKeys(dialog);
                return false;
            }

            return true;
        }

        private void ClearDeletedMarkersForIncomingMessage(string tid, DiscussMessageItem msg)
        {
            // Exits early when no markers exist, which skips the member lookup under
            // _collectionsSync.
            if (_deletedDialogs.IsEmpty)
                return;

            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(tid))
                keys.Add(tid.Trim());
            if (!string.IsNullOrWhiteSpace(msg.ThreadId))
                keys.Add(msg.ThreadId.Trim());

            var taskId = (msg.TaskId ?? string.Empty).Trim();
            // Backslashes become slashes and edge slashes are trimmed, so both key shapes match.
            // Example: project "Jobs\A\plan.xml" with task "12" adds thread_plan.xml_12 and
            // thread_Jobs/A/plan.xml_12.
            var projectFile = (msg.ProjectFile ?? string.Empty).Replace('\\', '/').Trim('/');
            if (!string.IsNullOrWhiteSpace(projectFile) &&
                !string.IsNullOrWhiteSpace(taskId) &&
                !projectFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            {
                var fileName = System.IO.Path.GetFileName(projectFile);
                keys.Add($"thread_{fileName}_{taskId}");
                keys.Add($"thread_{projectFile}_{taskId}");
            }

            var cleanSender = (msg.Sender ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(cleanSender))
                keys.Add($"peer_user:{cleanSender}");

            lock (_collectionsSync)
            {
                // The sender is matched to a non-self member by username or by full name. That
                // member's id and username add peer_id and peer_user keys.
                var member = !string.IsNullOrWhiteSpace(cleanSender)
                    ? _allMembers.FirstOrDefault(m =>
                        !m.IsSelf &&
                        (string.Equals(m.Username?.Trim().TrimStart('@'), cleanSender, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(m.FullName?.Trim(), msg.Sender?.Trim(), StringComparison.OrdinalIgnoreCase)))
                    : null;
                if (member != null)
                {
                    if (member.Id > 0)
                        keys.Add($"peer_id:{member.Id}");
                    if (!string.IsNullOrWhiteSpace(member.Username))
                        keys.Add($"peer_user:{member.Username.Trim().TrimStart('@').ToLowerInvariant()}");
                }
            }

            // Any other stored key that contains the sender name and either contains DM_ or starts
            // with dm_ is also cleared. This catches direct-thread markers stored under other id
            // formats.
            foreach (var existing in _deletedDialogs.Keys.ToList())
            {
                if (keys.Contains(existing))
                    continue;
                if (!string.IsNullOrWhiteSpace(cleanSender) &&
                    existing.Contains(cleanSender, StringComparison.OrdinalIgnoreCase) &&
                    (existing.Contains("DM_", StringComparison.OrdinalIgnoreCase) ||
                     existing.StartsWith("dm_", StringComparison.OrdinalIgnoreCase)))
                {
                    keys.Add(existing);
                }
            }

            var removed = new List<string>();
            foreach (var key in keys)
            {
                if (_deletedDialogs.TryRemove(key, out _))
                    removed.Add(key);
            }

            // Only the keys actually removed from memory are passed to storage.
            if (removed.Count > 0)
                _storage.RemoveDeletedDialogCutoffsAsync(removed);
        }

        /// <summary>
        /// The Locked suffix and the caller show it runs under _collectionsSync. It returns null
        /// without creating anything when no project is selected or the message's scope does not
        /// match the selected one.
        /// </summary>
        private DiscussDialogItem TrySynthesizeDialogForIncomingMessageLocked(string tid, DiscussMessageItem msg, RealtimeMessageEventArgs e, bool isSelected, out bool createdNew)
        {
            createdNew = false;
            var activeProj = SelectedProject;
            if (activeProj == null) return null;

            var msgFile = (!string.IsNullOrWhiteSpace(msg.ProjectFile) ? msg.ProjectFile : e.ProjectFile) ?? string.Empty;
            var msgTask = (!string.IsNullOrWhiteSpace(msg.TaskId) ? msg.TaskId : e.TaskId) ?? string.Empty;

            bool isDirectMessage = tid.StartsWith("dm_", StringComparison.OrdinalIgnoreCase) ||
                                   tid.StartsWith("thread_NON_PROJECT_", StringComparison.OrdinalIgnoreCase) ||
                                   tid.StartsWith("thread_INDIVIDUAL_", StringComparison.OrdinalIgnoreCase) ||
                                   tid.StartsWith("thread_NON-PROJECT_", StringComparison.OrdinalIgnoreCase) ||
                                   msgTask.StartsWith("DM_", StringComparison.OrdinalIgnoreCase) ||
                                   msgTask.StartsWith("DM:", StringComparison.OrdinalIgnoreCase) ||
                                   msgFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase) ||
                                   msgFile.Equals("NON-PROJECT", StringComparison.OrdinalIgnoreCase) ||
                                   msgFile.Equals("INDIVIDUAL", StringComparison.OrdinalIgnoreCase);

            if (isDirectMessage)
            {
                // Direct conversations are synthesized only while the non-project scope is
                // selected.
                if (!activeProj.IsNonProjectScope) return null;

                var senderClean = (msg.Sender ?? string.Empty).Trim().TrimStart('@');
                DiscussTeamMember peer = null;

                if (tid.StartsWith("dm_", StringComparison.OrdinalIgnoreCase))
                {
                    // A dm_{a}_{b} thread id gives the peer as the id that is not the user's own.
                    // Example: dm_4_9 with self id 4 gives peer 9. Failing that, the sender is
                    // matched by username among the two ids, and after that among all members.
                    var parts = tid.Substring(3).Split('_');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var u1) && int.TryParse(parts[1], out var u2))
                    {
                        var selfId = _allMembers.FirstOrDefault(m => m.IsSelf)?.Id ?? 0;
                        if (selfId > 0)
                        {
                            if (selfId == u1 || selfId == u2)
                            {
                                int peerUid = selfId == u1 ? u2 : u1;
                                peer = _allMembers.FirstOrDefault(m => m.Id == peerUid);
                            }
                        }

                        if (peer == null && !msg.IsOwnMessage && !string.IsNullOrWhiteSpace(senderClean))
                        {
                            peer = _allMembers.FirstOrDefault(m =>
                                !m.IsSelf &&
                                (m.Id == u1 || m.Id == u2) &&
                                string.Equals(m.Username?.Trim().TrimStart('@'), senderClean, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                }

                if (peer == null && !msg.IsOwnMessage && !string.IsNullOrWhiteSpace(senderClean))
                {
                    peer = _allMembers.FirstOrDefault(m =>
                        !m.IsSelf &&
                        string.Equals(m.Username?.Trim().TrimStart('@'), senderClean, StringComparison.OrdinalIgnoreCase));
                }

                if (peer != null)
                {
                    var existingDm = _allDialogs.FirstOrDefault(d => d.EffectiveIsDirectMessage &&
                        ((peer.Id > 0 && d.PeerId == peer.Id) ||
                         (!string.IsNullOrWhiteSpace(peer.Username) && string.Equals(d.PeerUsername, peer.Username, StringComparison.OrdinalIgnoreCase))));
                    // An existing direct dialog with the same peer id or username is reused, even
                    // under a different thread id, and createdNew stays false.
                    if (existingDm != null) return existingDm;
                }

                var resolvedPeerUsername = peer?.Username ?? (!msg.IsOwnMessage ? senderClean : string.Empty);
                var resolvedPeerName = !string.IsNullOrWhiteSpace(peer?.FullName) ? peer.FullName :
                                       (!string.IsNullOrWhiteSpace(resolvedPeerUsername) ? resolvedPeerUsername : "Direct Chat");

                var dmDlg = new DiscussDialogItem
                {
                    ThreadId = tid,
                    ProjectFile = "NON_PROJECT",
                    TaskId = peer?.Id > 0 ? peer.Id.ToString() : (string.IsNullOrWhiteSpace(msgTask) ? "DM" : msgTask),
                    TaskName = resolvedPeerName,
                    Wbs = "DM",
                    IsDirectMessage = true,
                    PeerId = peer?.Id > 0 ? peer.Id : (int?)null,
                    PeerUsername = resolvedPeerUsername,
                    PeerDisplayName = resolvedPeerName,
                    PeerAvatarUrl = !string.IsNullOrWhiteSpace(resolvedPeerUsername)
                        ? "/api/mobile/v1/profile/avatar?u=" + Uri.EscapeDataString(resolvedPeerUsername)
                        : string.Empty,
                    UnreadCount = isSelected || msg.IsOwnMessage ? 0 : 1,
                    IsMuted = IsThreadMuted(tid)
                };
                dmDlg.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
                ApplyMessageToDialogSummary(dmDlg, msg, forceOverwriteTime: true);
                _allDialogs.Add(dmDlg);
                EnrichDialogsFromMembersLocked();
                createdNew = true;
                return dmDlg;
            }
            else
            {
                if (activeProj.IsNonProjectScope) return null;

                var activeFile = !string.IsNullOrWhiteSpace(msgFile) ? msgFile : activeProj.EffectiveFileKey;
                if (!DoesProjectItemMatchFileKey(activeProj, activeFile))
                    return null;

                // A blank task id is treated as GENERAL. General messages reuse the project's
                // existing General dialog: its summary changes only if the message is not older
                // than its last one or it has none, and its unread count increases unless the
                // thread is selected or the message is the user's own.
                var taskId = string.IsNullOrWhiteSpace(msgTask) ? "GENERAL" : msgTask.Trim();
                if (DiscussDialogItem.IsGeneralTaskId(taskId))
                {
                    var existingGeneral = _allDialogs.FirstOrDefault(d => d != null && d.IsGeneralThread && DoesDialogBelongToProjectScope(d, activeProj));
                    if (existingGeneral != null)
                    {
                        if (msg.CreatedAt >= existingGeneral.LastMessageTime || existingGeneral.LastMessageTime <= 0)
                            ApplyMessageToDialogSummary(existingGeneral, msg, forceOverwriteTime: true);
                        if (!isSelected && !msg.IsOwnMessage)
                            existingGeneral.UnreadCount++;
                        return existingGeneral;
                    }
                }

                // Names come from the event when present; otherwise General gets a fixed title and
                // WBS ALL, and other tasks get "Task {id}" with an empty WBS.
                var taskName = !string.IsNullOrWhiteSpace(e.TaskName) ? e.TaskName.Trim() :
                               (DiscussDialogItem.IsGeneralTaskId(taskId) ? "General Project Discussion" : $"Task {taskId}");
                var wbs = !string.IsNullOrWhiteSpace(e.Wbs) ? e.Wbs.Trim() :
                          (DiscussDialogItem.IsGeneralTaskId(taskId) ? "ALL" : string.Empty);

                var newDlg = new DiscussDialogItem
                {
                    ThreadId = tid,
                    ProjectFile = activeFile,
                    TaskId = taskId,
                    TaskName = taskName,
                    Wbs = wbs,
                    IsDirectMessage = false,
                    UnreadCount = isSelected || msg.IsOwnMessage ? 0 : 1,
                    IsMuted = IsThreadMuted(tid)
                };
                newDlg.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
                ApplyMessageToDialogSummary(newDlg, msg, forceOverwriteTime: true);
                _allDialogs.Add(newDlg);
                createdNew = true;
                return newDlg;
            }
        }

        private void RemoveDeletedMarkersForDialog(DiscussDialogItem dialog)
        {
            if (dialog == null)
                return;

            var keys = GetDialogDeletionKeys(dialog);
            var removed = false;
            foreach (var key in keys)
            {
                if (_deletedDialogs.TryRemove(key, out _))
                    removed = true;
            }

            // When any key was removed, the full key list is sent to storage, including keys that
            // were not in memory.
            if (removed)
                _storage.RemoveDeletedDialogCutoffsAsync(keys);
        }

        /// <summary>
        /// Deleted messages and messages that are neither video nor image get no thumbnail.
        /// </summary>
        private static string ResolveDialogThumbnailUrl(DiscussMessageItem msg)
        {
            if (msg.IsDeleted)
                return string.Empty;
            if (msg.IsVideoMedia)
            {
                if (!string.IsNullOrWhiteSpace(msg.PosterUrl))
                    return msg.PosterUrl;
                // Without a poster URL, a video under /discussion/videos/ gets one derived from
                // its media path. Example: ".../videos/12/file" loses its five-character "/file"
                // and becomes ".../videos/12/poster"; a path without /file simply has /poster
                // appended.
                if (!string.IsNullOrWhiteSpace(msg.MediaUrl) &&
                    msg.MediaUrl.Contains("/discussion/videos/", StringComparison.OrdinalIgnoreCase))
                {
                    return msg.MediaUrl.EndsWith("/file", StringComparison.OrdinalIgnoreCase)
                        ? msg.MediaUrl[..^5] + "/poster"
                        : msg.MediaUrl + "/poster";
                }
                return string.Empty;
            }
            if (!msg.IsImageMedia)
                return string.Empty;
            return msg.MediaUrl ?? string.Empty;
        }
    }
}
