/*
 * Runs one full sync pass. It reuses or fetches the project list and re-resolves the selected
 * project and active scope key. It then fetches that scope's dialogs, members and active group
 * call in parallel, persists them, and can raise reconnect catch-up alerts. Finally it rebuilds
 * the in-memory dialog list while keeping decoded thumbnails, local read state, the open thread
 * and realtime-created threads. After every await the pass re-checks the session generation, the
 * scope sequence and the auth/disposal flags, and drops its results if a newer sync or scope
 * change has overtaken it. Shared lists change only under _collectionsSync, and bound collections
 * and events are touched only inside PostUi callbacks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

/// <summary>
/// Core session controller. Owns all state, API calls, realtime events, and background sync.
/// Designed so the WPF Shell (TaskbarHub) can delegate entirely to this class.
/// </summary>
public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// gen and scopeSeq are compared with _sessionGeneration and _scopeSequence after each await,
    /// and any mismatch abandons the pass. catchUpDisconnectedAtMs is only passed on to the
    /// catch-up builder. The skip flag avoids a second delta fetch of an unchanged open thread.
    /// reuseRecentProjects allows the cached project list inside the reuse window.
    /// </summary>
    private async Task ExecuteSyncAllCoreAsync(int gen, long scopeSeq, bool emitReconnectCatchUpNotifications, long catchUpDisconnectedAtMs, bool skipActiveThreadDeltaIfSameThread, bool reuseRecentProjects)
    {
        // Capture the active dialog before syncing so we can detect whether the dialog list changed it.
        var prevSelectedThreadIdBeforeSync = _selectedThreadId;
        // The known per-thread state is copied now because RecordKnownDialogState overwrites it
        // later in this pass, and catch-up needs the pre-sync values to compare against. The copy
        // keeps case-insensitive thread-id keys.
        IReadOnlyDictionary<string, (long, int)>? previousStateSnapshot = emitReconnectCatchUpNotifications
            ? new Dictionary<string, (long, int)>(_knownDialogStateByThread, StringComparer.OrdinalIgnoreCase)
            : null;

        // Not awaited, so the plan-tier refresh runs alongside the rest of the sync and its
        // outcome never blocks or aborts this pass.
        _ = RefreshPlanTierAsync();
        // Zeroing the inbox-synced tick makes the inbox read as not recently synced until a
        // successful non-project members fetch at the end of this pass writes a fresh tick.
        if (emitReconnectCatchUpNotifications)
            Volatile.Write(ref _lastInboxScopeSyncedTickMs, 0);

        try
        {

        List<DiscussProjectItem>? projects = null;
        // The cache is reused only inside the window. For example, with a 5000 ms window and a
        // last sync 3000 ms ago, the cache is used; a tick of 0 means the list was never synced
        // and forces a fetch.
        if (reuseRecentProjects && ProjectsReuseWindowMs > 0)
        {
            var lastProj = Volatile.Read(ref _lastProjectsSyncedTickMs);
            if (lastProj > 0 && Environment.TickCount64 - lastProj < ProjectsReuseWindowMs)
            {
                // The list is copied under the lock so later edits to _cachedProjects cannot
                // change the list this pass iterates.
                lock (_collectionsSync)
                {
                    // An empty cache leaves projects null, which falls through to the network
                    // fetch below.
                    if (_cachedProjects.Count > 0)
                        projects = _cachedProjects.ToList();
                }
            }
        }
        if (projects == null)
        {
            var projResult = await GetProjectsSingleFlightAsync(gen);
            // Stale-check after the await: auth rejection, paused reauth, no token, disposal, or a
            // bumped generation or scope sequence all discard the fetched list.
            if (_authRejected || IsReauthPaused || !_auth.HasAnyToken || _disposed ||
                gen != Volatile.Read(ref _sessionGeneration) ||
                scopeSeq != Volatile.Read(ref _scopeSequence))
                return;

            // On failure, nothing has been replaced yet, so the current dialogs stay on screen.
            // The status line shows the server's message, or the default paused text when the
            // message is blank.
            if (!projResult.Success)
            {
                var paused = string.IsNullOrWhiteSpace(projResult.ErrorMessage)
                    ? "Sync paused · Showing cached chats"
                    : projResult.ErrorMessage;
                PostUi(() => StatusChanged?.Invoke(this, paused));
                return;
            }

            // The reuse tick is written only after the authoritative list has been applied, so a
            // failed fetch never extends the reuse window.
            projects = await ApplyAuthoritativeProjectsAndPruneAsync(projResult.Items, gen, scopeSeq);
            Volatile.Write(ref _lastProjectsSyncedTickMs, Environment.TickCount64);
            if (gen != Volatile.Read(ref _sessionGeneration) ||
                scopeSeq != Volatile.Read(ref _scopeSequence) || _authRejected || IsReauthPaused || _disposed)
                return;
        }

        // The project is resolved in order: the non-project entry if that was the previous scope;
        // otherwise the same positive Id; otherwise key matching; otherwise the non-project
        // fallback.
        var prevProject = SelectedProject;
        var prevKey = prevProject?.EffectiveFileKey ?? _activeProjectKey;
        DiscussProjectItem? resolvedProject = null;
        if (prevProject?.IsNonProjectScope == true ||
            string.Equals(prevKey?.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
        {
            resolvedProject = projects.FirstOrDefault(p => p.IsNonProjectScope);
        }
        else if (prevProject != null && prevProject.Id > 0)
        {
            resolvedProject = projects.FirstOrDefault(p => !p.IsNonProjectScope && p.Id == prevProject.Id);
        }

        // Key matching runs only when the previous project had no positive Id. It tries the
        // effective file key, schedule file and name (all normalized), then any revision file,
        // then DoesProjectItemMatchFileKey on the raw key.
        if (resolvedProject == null && !(prevProject?.Id > 0) && !string.IsNullOrWhiteSpace(prevKey))
        {
            var prevNorm = NormalizeProjectScope(prevKey)!;
            resolvedProject = projects.FirstOrDefault(p => !p.IsNonProjectScope &&
                (string.Equals(NormalizeProjectScope(p.EffectiveFileKey), prevNorm, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(NormalizeProjectScope(p.ScheduleFile), prevNorm, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(NormalizeProjectScope(p.Name), prevNorm, StringComparison.OrdinalIgnoreCase)))
                ?? projects.FirstOrDefault(p => !p.IsNonProjectScope && p.RevisionFiles?.Any(f =>
                       string.Equals(NormalizeProjectScope(f), prevNorm, StringComparison.OrdinalIgnoreCase)) == true)
                ?? projects.FirstOrDefault(p => DoesProjectItemMatchFileKey(p, prevKey));
        }

        // When nothing matched, the non-project scope entry from the fetched list becomes the
        // resolved project.
        resolvedProject ??= projects.First(p => p.IsNonProjectScope);

        // Project switch OR durable row re-key — must re-resolve sidebar + fetch scope before realtime.
        var packageOrDurableSwitch = prevProject != null && !prevProject.IsNonProjectScope &&
            (resolvedProject == null || resolvedProject.IsNonProjectScope ||
             (prevProject.Id > 0 && resolvedProject.Id != prevProject.Id));

        // Having no selected project while a remembered active key matches no project also counts
        // as a switch, so the sidebar and fetch scope are re-resolved.
        if (prevProject == null &&
            !string.IsNullOrWhiteSpace(_activeProjectKey) &&
            !projects.Any(p => DoesProjectItemMatchFileKey(p, _activeProjectKey)))
        {
            packageOrDurableSwitch = true;
        }

        // The active key takes the resolved project's key in three cases: a real project, a
        // switch, or an empty key. A non-project fallback without a switch keeps the remembered
        // key.
        if (resolvedProject != null && (!resolvedProject.IsNonProjectScope || packageOrDurableSwitch
                || string.IsNullOrWhiteSpace(_activeProjectKey)))
        {
            _activeProjectKey = resolvedProject.EffectiveFileKey;
        }

        // SelectedProject is set here on the sync thread so the scope checks below see it. The UI
        // callback assigns it again alongside the Projects replacement.
        if (SelectedProject == null || packageOrDurableSwitch || resolvedProject == null
            || (prevProject != null && prevProject.Id > 0 && resolvedProject.Id == prevProject.Id)
            || DoesProjectItemMatchFileKey(resolvedProject, SelectedProject.EffectiveFileKey)
            || AreProjectKeysEquivalent(SelectedProject.EffectiveFileKey, resolvedProject.EffectiveFileKey))
        {
            SelectedProject = resolvedProject;
        }

        // The callback runs later on the UI thread, so it re-checks generation and scope before
        // replacing Projects and raising ProjectsSynced.
        PostUi(() =>
        {
            if (_disposed || gen != Volatile.Read(ref _sessionGeneration) ||
                scopeSeq != Volatile.Read(ref _scopeSequence))
                return;
            Projects.ReplaceRange(projects);
            SelectedProject = resolvedProject;
            // Outside a project scope the whole sidebar is rebuilt; inside one, only the unified
            // unread total is refreshed.
            if (!IsInProjectScope)
                RebuildSidebarItemsOnUi();
            else
                UpdateUnifiedUnreadTotalOnUi();
            ProjectsSynced?.Invoke(this, EventArgs.Empty);
        });

        if (string.IsNullOrWhiteSpace(_activeProjectKey) && resolvedProject != null)
            _activeProjectKey = resolvedProject.EffectiveFileKey;

        if (_authRejected || IsReauthPaused || !_auth.HasAnyToken || _disposed || gen != Volatile.Read(ref _sessionGeneration) ||
            scopeSeq != Volatile.Read(ref _scopeSequence))
            return;

        // scope is captured so that, after the parallel fetches, AreProjectKeysEquivalent can
        // detect whether the active key changed meanwhile.
        var scope = _activeProjectKey;
        // pm_file vs SQLite PROJECT key can differ; SignalR must use an alignedId that list_dialog/members accept.
        var realtimeScope = ResolveRealtimeProjectKey();
        _realtime.SetActiveProject(realtimeScope);
        // This sequence number marks the start of the pass. Dialogs whose synthesis sequence is
        // higher were created by realtime events during the sync and are re-inserted later.
        var syncStartRealtimeSeq = Volatile.Read(ref _realtimeDialogSynthesisSeq);

        // Fetch dialogs, members, and active call concurrently — they use independent API round-trips.
        var dialogsTask = SafeSyncStepAsync<DiscussFetchResult<DiscussDialogItem>>(() => _api.FetchThreadSummariesAsync(scope), new DiscussFetchResult<DiscussDialogItem> { Success = false, IsTransientError = true });
        var membersTask = SafeSyncStepAsync<DiscussFetchResult<DiscussTeamMember>>(() => _api.FetchContactsAsync(scope), new DiscussFetchResult<DiscussTeamMember> { Success = false, IsTransientError = true });
        // The group-call lookup uses the realtime-aligned key rather than scope, and its fallback
        // is null (no active call).
        var groupCallTask = SafeSyncStepAsync(() => _api.GetActiveGroupCallAsync(realtimeScope, CancellationToken.None), null as ActiveGroupCallInfo);
        await Task.WhenAll(dialogsTask, membersTask, groupCallTask);

        // Besides the usual stale-check, the pass stops if the active project key no longer
        // matches the scope the fetches were made for.
        if (_authRejected || IsReauthPaused || !_auth.HasAnyToken || _disposed || gen != Volatile.Read(ref _sessionGeneration) ||
            scopeSeq != Volatile.Read(ref _scopeSequence) || !AreProjectKeysEquivalent(scope, _activeProjectKey))
            return;

        // The project may have been replaced on the UI thread in the meantime, so the resolved
        // project serves only as a fallback.
        var activeProjSnapshot = SelectedProject ?? resolvedProject;
        var dialogsSucceeded = dialogsTask.Result.Success;
        var membersSucceeded = membersTask.Result.Success;
        // Filter out any non-project DMs the API may have returned for a project-scoped call.
        var fresh = dialogsSucceeded
            ? dialogsTask.Result.Items.Where(d => DoesDialogBelongToProjectScope(d, activeProjSnapshot)).ToList()
            : new List<DiscussDialogItem>();
        var freshMembers = membersSucceeded ? membersTask.Result.Items : new List<DiscussTeamMember>();
        // The group call is published even when dialogs fail. Its UI event checks only disposal
        // and the scope sequence.
        var groupCall = groupCallTask.Result;
        ActiveGroupCall = groupCall;
        PostUi(() =>
        {
            if (_disposed || scopeSeq != Volatile.Read(ref _scopeSequence))
                return;
            ActiveGroupCallChanged?.Invoke(this, ActiveGroupCall);
        });

        // When dialogs fail, the in-memory dialog list is left untouched, and only members are
        // saved and applied. The pass then ends before catch-up, thumbnail reconciliation and
        // selection restore.
        if (!dialogsSucceeded)
        {
            if (membersSucceeded)
            {
                // Members are cheap; keep project caches fresh even when dialog hydration is degraded.
                await _storage.SaveMembersAsync(string.IsNullOrWhiteSpace(scope) ? "NON_PROJECT" : scope, freshMembers);
                // Members are replaced under the lock, and RebuildFilteredCollectionsOnUi runs
                // only after the lock is released.
                lock (_collectionsSync)
                {
                    _allMembers.Clear();
                    _allMembers.AddRange(freshMembers);
                    // Same as the success path: inbox / @ search / @ quote all prefer `_globalContactsCache`, so a
                    // non-project fetch must refresh it (and only it). Hydrate the individual project cache too so
                    // project-scoped @-mentions never miss team members that are bot-only / human-client-only,
                    // which the server's project_member list omits.
                    if (string.IsNullOrWhiteSpace(scope) || string.Equals(scope, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
                    {
                        _globalContactsCache.Clear();
                        _globalContactsCache.AddRange(freshMembers);
                    }
                    else
                    {
                        CacheProjectMembersLocked(scope, freshMembers);
                    }
                }
                RebuildFilteredCollectionsOnUi();
            }

            return;
        }

        // Collects keys that ShouldSuppressDeletedDialog reports through its out hint, for removal
        // from the deleted-dialog cutoffs after the loop.
        var deletedKeysToPrune = new List<string>();
        var freshDialogs = new List<DiscussDialogItem>(fresh.Count);
        foreach (var d in fresh)
        {
            // A cleared cutoff only moves forward: with a stored 500 and a server value of 300,
            // the entry stays 500. The storage write is not awaited.
            if (d.ClearedAtMs > 0)
            {
                _clearedCutoffs.AddOrUpdate(d.ThreadId, d.ClearedAtMs,
                    (_, prev) => Math.Max(prev, d.ClearedAtMs));
                _ = _storage.SaveClearedCutoffAsync(d.ThreadId, d.ClearedAtMs);
            }
            // Suppressed deleted dialogs are left out of both the saved list and the in-memory
            // list.
            if (ShouldSuppressDeletedDialog(d, out var pruneHint))
                continue;

            if (pruneHint is { Count: > 0 })
                deletedKeysToPrune.AddRange(pruneHint);

            freshDialogs.Add(d);
        }

        // The collected keys leave the in-memory deleted map right away, while removal from
        // storage runs in the background.
        if (deletedKeysToPrune.Count > 0)
        {
            foreach (var k in deletedKeysToPrune)
                _deletedDialogs.TryRemove(k, out _);
            _ = _storage.RemoveDeletedDialogCutoffsAsync(deletedKeysToPrune);
        }

        // A blank scope is stored under "NON_PROJECT", the same key the member saves use.
        await _storage.SaveDialogsAsync(string.IsNullOrWhiteSpace(scope) ? "NON_PROJECT" : scope, freshDialogs);
        if (membersSucceeded)
        {
            await _storage.SaveMembersAsync(string.IsNullOrWhiteSpace(scope) ? "NON_PROJECT" : scope, freshMembers);
        }
        InvalidateGlobalSearchCaches();
        // This overwrites the known-state map, which is why the catch-up snapshot was taken at the
        // start of the pass.
        RecordKnownDialogState(freshDialogs);

        if (gen != Volatile.Read(ref _sessionGeneration) ||
            scopeSeq != Volatile.Read(ref _scopeSequence) || _authRejected || _disposed)
        {
            return;
        }

        if (emitReconnectCatchUpNotifications && previousStateSnapshot != null)
        {
            var nowCatchUpMs = Environment.TickCount64;
            var lastCatchUpMs = Volatile.Read(ref _lastReconnectCatchUpTickMs);
            // Catch-up alerts are throttled to one batch per 2000 ms. With a last tick of 10000, a
            // pass at 11500 is skipped. A pass at 12100 continues only if CompareExchange still
            // sees 10000, so one of two racing passes wins.
            if (nowCatchUpMs - lastCatchUpMs >= 2000L &&
                Interlocked.CompareExchange(ref _lastReconnectCatchUpTickMs, nowCatchUpMs, lastCatchUpMs) == lastCatchUpMs)
            {
                // Reconnect popups should include threads newly added while offline (including bots),
                // so include globally reachable dialogs in addition to the active project scope.
                var allCandidateDialogs = new List<DiscussDialogItem>(freshDialogs);
                // In a project scope, the global dialog list is fetched as well. Its fallback is
                // an empty list, so a failed fetch limits alerts to the project's dialogs.
                if (activeProjSnapshot == null || !activeProjSnapshot.IsNonProjectScope)
                {
                    var allDialogsResult = await SafeSyncStepAsync(() => _api.GetDialogsAsync("NON_PROJECT"), new List<DiscussDialogItem>());
                    if (_authRejected || IsReauthPaused || !_auth.HasAnyToken || _disposed || gen != Volatile.Read(ref _sessionGeneration) ||
                        scopeSeq != Volatile.Read(ref _scopeSequence) || !AreProjectKeysEquivalent(scope, _activeProjectKey))
                        return;
                    foreach (var d in allDialogsResult)
                    {
                        if (ShouldSuppressDeletedDialog(d, out _))
                            continue;
                        allCandidateDialogs.Add(d);
                    }
                }

                // Global dialogs are recorded too, so the next reconnect compares against them.
                RecordKnownDialogState(allCandidateDialogs);

                // The builder compares the candidates against the pre-sync snapshot and the
                // per-thread last-notified times. It also receives the disconnection time, the
                // current username, the mute check and the host suppression callback.
                var catchUpItems = BuildReconnectCatchUpNotifications(
                    allCandidateDialogs,
                    previousStateSnapshot,
                    _catchUpNotifiedLastTimeByThread,
                    catchUpDisconnectedAtMs,
                    _auth.Username,
                    IsThreadMuted,
                    tid =>
                    {
                        // An exception from the host suppression callback counts as not
                        // suppressed, so the alert is still shown.
                        try
                        {
                            return ShouldSuppressIncomingNotification?.Invoke(tid) == true;
                        }
                        catch
                        {
                            return false;
                        }
                    });

                if (catchUpItems.Count > 0)
                {
                    foreach (var d in allCandidateDialogs)
                    {
                        // Once any alert is produced, every unread dialog with an id and a message
                        // time is marked notified up to its last message. Max keeps that mark from
                        // moving backward, so the same messages are not alerted again.
                        if (string.IsNullOrWhiteSpace(d.ThreadId) || d.UnreadCount <= 0 || d.LastMessageTime <= 0)
                            continue;
                        _catchUpNotifiedLastTimeByThread.AddOrUpdate(d.ThreadId,
                            d.LastMessageTime,
                            (_, prevT) => Math.Max(prevT, d.LastMessageTime));
                    }

                    // Alerts are raised on the UI thread and dropped if the session was disposed
                    // or auth rejected before the callback ran.
                    PostUi(() =>
                    {
                        if (_disposed || _authRejected)
                            return;
                        foreach (var n in catchUpItems)
                            IncomingNotificationRequested?.Invoke(this, n);
                    });
                }
            }
        }

        // Lock protects _allDialogs / _allMembers / SelectedDialog from concurrent mutation while
        // we snapshot the thumbnail cache and bind/run the swap below.
        bool needsSelectAfterReconcile = false;
        lock (_collectionsSync)
        {
            // Snapshot existing thumbnails (by thread id) before replacing the list.
            var prevThumbs = new Dictionary<string, (string? thumbUrl, BitmapSource bitmap, string? localPath)>(StringComparer.OrdinalIgnoreCase);
            // Only entries with a decoded bitmap are kept. If thread ids repeat, the last entry
            // wins.
            foreach (var existing in _allDialogs)
            {
                if (string.IsNullOrWhiteSpace(existing.ThreadId)) continue;
                if (existing.LastMessageThumbnailSource is null) continue;
                prevThumbs[existing.ThreadId] = (
                    existing.EffectiveLastMessageThumbnailUrl,
                    existing.LastMessageThumbnailSource,
                    existing.LastMessageLocalFilePath);
            }

            var selectedCopy = SelectedDialog;
            var activeProj = SelectedProject ?? activeProjSnapshot;
            // The open dialog stays open only if it may remain in the active scope and is not a
            // suppressed deletion. Otherwise it is deselected here under the lock, and the message
            // pane is cleared on the UI thread.
            var selectedStillInScope = selectedCopy != null && CanKeepDialogOpenInScope(selectedCopy, activeProj) &&
                !ShouldSuppressDeletedDialog(selectedCopy, out _);
            if (selectedCopy != null && !selectedStillInScope)
            {
                _selectedThreadId = string.Empty;
                SelectedDialog = null;
                ResetUnreadDividerStateForThread(string.Empty);
                // This skips the selection restore below, so the cleared selection is not brought
                // back by a peer or general-thread match.
                needsSelectAfterReconcile = true;
                PostUi(() =>
                {
                    if (_disposed)
                        return;
                    ActiveMessages.Clear();
                    ApplyExclusiveSelectionOnUi(null);
                    ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
                    HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
                });
            }

            // Snapshot realtime-synthesized dialogs that arrived during this sync.
            // These are newly created threads / functions the server's list may not include yet.
            // Re-synthesized dialogs must remain visible while sync still reflects a stale list.
            var synthesizedDuringSync = _allDialogs
                .Where(existing => !string.IsNullOrWhiteSpace(existing.ThreadId) &&
                    _realtimeSynthesizedDialogSeq.TryGetValue(existing.ThreadId, out var seq) &&
                    seq > syncStartRealtimeSeq &&
                    DoesDialogBelongToProjectScope(existing, activeProj) &&
                    !ShouldSuppressDeletedDialog(existing, out _))
                .ToList();

            // From here, dialogs survive only if they are in the server response, are the kept
            // open dialog, or were synthesized during the sync.
            _allDialogs.Clear();
            foreach (var d in freshDialogs)
            {
                // Preserve the previously decoded thumbnail only when the server's signed URL
                // is unchanged. LINE/WhatsApp path rotates thumbs whenever content changes
                // (e.g., text → image preview), so a stale UI thumbnail would keep showing the
                // previous picture even though the underlying message is now text.
                if (!string.IsNullOrWhiteSpace(d.ThreadId) &&
                    prevThumbs.TryGetValue(d.ThreadId, out var pt) &&
                    pt.bitmap is not null &&
                    (string.Equals(pt.thumbUrl, d.EffectiveLastMessageThumbnailUrl, StringComparison.OrdinalIgnoreCase)
                     || (string.IsNullOrWhiteSpace(d.EffectiveLastMessageThumbnailUrl) && string.IsNullOrWhiteSpace(pt.thumbUrl))))
                {
                    // The bitmap is reused only when the thumbnail URL matches ignoring case, or
                    // both URLs are blank.
                    d.LastMessageThumbnailSource = pt.bitmap;
                    d.LastMessageLocalFilePath = pt.localPath;
                }

                // Preserve local mark-as-read intent for the currently selected thread when:
                // (a) server-side unread is still 0, or
                // (b) the server returns an older preview time than our local unified boundary.
                // For (b), keeping the server preview would regress reconnect/reopen back to "Replied ..."
                // and can resurface stale separator/highlight state.
                if (selectedCopy is { UnreadCount: 0 } &&
                    !string.IsNullOrWhiteSpace(_selectedThreadId) &&
                    string.Equals(d.ThreadId, _selectedThreadId, StringComparison.OrdinalIgnoreCase) &&
                    _markedReadLastMsgTimeByThread.TryGetValue(d.ThreadId, out var locallyReadAt) &&
                    (d.LastMessageTime == 0 ||
                     (locallyReadAt > 0 && locallyReadAt >= d.LastMessageTime)))
                {
                    // Example: the thread was read locally at 1000 and the server reports a
                    // LastMessageTime of 900 with 2 unread, so the unread count stays 0. If the
                    // server reports 1100 instead, its count is kept. This applies only when the
                    // open copy shows 0 unread.
                    d.UnreadCount = 0;
                    // Preserve reaction badge only while explicitly being shown;
                    // opening a thread always clears reaction indicators.
                    if (!selectedCopy.ShowUnreadReactionBadge)
                    {
                        d.HasUnreadReaction = false;
                        d.UnreadReactionCount = 0;
                        d.UnreadReactionMessageId = null;
                    }
                }

                // Mute state comes from the local mute check rather than the server row.
                d.IsMuted = IsThreadMuted(d.ThreadId);
                _allDialogs.Add(d);
            }

            // The open dialog is re-added at the top when the server omitted it. This is skipped
            // if a matching thread id or the same direct-message peer is present, or if it is a
            // general thread and the scope already has one.
            if (selectedStillInScope && selectedCopy != null && DoesDialogBelongToProjectScope(selectedCopy, activeProj))
            {
                var keepGeneral = selectedCopy.IsGeneralThread &&
                    _allDialogs.Any(d => d.IsGeneralThread && DoesDialogBelongToProjectScope(d, activeProj));
                if (!keepGeneral &&
                    !_allDialogs.Any(d => string.Equals(d.ThreadId, selectedCopy.ThreadId, StringComparison.OrdinalIgnoreCase) ||
                        AreSameDirectMessagePeer(d, selectedCopy)))
                {
                    _allDialogs.Insert(0, selectedCopy);
                }
            }

            // Re-insert realtime-synthesized dialogs that arrived during sync but weren't in the server response.
            foreach (var existing in synthesizedDuringSync)
            {
                // A synthesized general thread is dropped when the scope already has a general
                // thread at least as recent.
                if (existing.IsGeneralThread &&
                    _allDialogs.Any(d => d.IsGeneralThread &&
                        DoesDialogBelongToProjectScope(d, activeProj) &&
                        d.LastMessageTime >= existing.LastMessageTime))
                {
                    continue;
                }
                if (!_allDialogs.Any(d => string.Equals(d.ThreadId, existing.ThreadId, StringComparison.OrdinalIgnoreCase) ||
                    AreSameDirectMessagePeer(d, existing)))
                {
                    // Each insertion goes to index 0, so later entries in the snapshot end up
                    // above earlier ones.
                    _allDialogs.Insert(0, existing);
                }
            }

            // Members are applied inside the same lock as the dialog swap, so enrichment below
            // sees the fresh member list.
            if (membersSucceeded)
            {
                _allMembers.Clear();
                _allMembers.AddRange(freshMembers);
                // Refresh the right cache. Inbox / global @ search / global @ quote prefer `_globalContactsCache`,
                // and project-scoped @ pickers prefer `_projectMembersByKey[key]`. Without hydrating the project
                // entry, project chats fell back to `_allMembers` (project-scoped) which can omit on-project bot
                // members that don't have a `project_member` row server-side, so @ lists,
                // member avatars in the right pane, and dialog thumbnails stayed stuck on identicon. Cache both.
                if (string.IsNullOrWhiteSpace(scope) || string.Equals(scope, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
                {
                    _globalContactsCache.Clear();
                    _globalContactsCache.AddRange(freshMembers);
                }
                else
                {
                    CacheProjectMembersLocked(scope, freshMembers);
                }
            }

            // The general thread is ensured before enrichment and deduplication, so it goes
            // through both steps like the fetched dialogs.
            EnsureGeneralProjectThreadInList(_allDialogs, activeProj, _auth.Username, ResolveCurrentUserDisplayNameLocked());
            EnrichDialogsFromMembersLocked();
            var dedupedDialogs = DeduplicateDirectMessageDialogs(_allDialogs);
            // The list is replaced only when deduplication actually removed entries.
            if (dedupedDialogs.Count != _allDialogs.Count)
            {
                _allDialogs.Clear();
                _allDialogs.AddRange(dedupedDialogs);
            }

            // The selection is rebound to the new instances, tried in order: same thread id, then
            // same direct-message peer, then any in-scope general thread if the open dialog was a
            // general thread.
            if (!needsSelectAfterReconcile && !string.IsNullOrWhiteSpace(_selectedThreadId))
            {
                var stillSelected = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, _selectedThreadId, StringComparison.OrdinalIgnoreCase));
                if (stillSelected == null && selectedCopy != null)
                {
                    stillSelected = _allDialogs.FirstOrDefault(d => AreSameDirectMessagePeer(d, selectedCopy));
                }
                if (stillSelected == null && selectedCopy is { IsGeneralThread: true })
                {
                    stillSelected = _allDialogs.FirstOrDefault(d => d.IsGeneralThread &&
                        DoesDialogBelongToProjectScope(d, activeProj));
                }
                if (stillSelected != null)
                {
                    _selectedThreadId = stillSelected.ThreadId;
                    SelectedDialog = stillSelected;
                    // The fresh row carries the server's unread count, which the floating scroll
                    // badge shows.
                    FloatingScrollBadgeRefreshRequested?.Invoke(this, EventArgs.Empty);
                    // Raise the opening unread baseline when this fetch reports more unread messages than
                    // the dialog was opened with, so the "New Messages" divider can still be placed.
                    if (stillSelected.UnreadCount > _openingUnreadCount && !_didSyncFreshPageForActiveThread)
                    {
                        // Example: the thread was opened with 3 unread and this fetch reports 5,
                        // so the baseline becomes 5, unless a fresh page was already synced for
                        // the active thread.
                        _openingUnreadCount = stillSelected.UnreadCount;
                    }
                }
            }

            // Always sync the folder's badge fields to the freshly-built _allDialogs view. MarkAllRead /
            // background sync both depend on this matching exactly what the unified list shows.
            SyncActiveProjectSummaryFromDialogsLocked();
        }

        // Filtered collections are rebuilt after the lock is released.
        RebuildFilteredCollectionsOnUi();

        if (membersSucceeded &&
            (string.IsNullOrWhiteSpace(scope) ||
             string.Equals(scope, "NON_PROJECT", StringComparison.OrdinalIgnoreCase)) &&
            gen == Volatile.Read(ref _sessionGeneration) &&
            scopeSeq == Volatile.Read(ref _scopeSequence))
        {
            // The inbox tick is refreshed only for the non-project scope, only after members
            // succeeded, and only while the pass is still current.
            Volatile.Write(ref _lastInboxScopeSyncedTickMs, Environment.TickCount64);
        }

        // Kick a background hydrate of the new scope's schedule tasks (no-op when the folder isn't
        // schedule-enabled or the cache is still fresh). The user stays on chat and never sees a
        // second API hit; when the user later opens schedule we render from the warmed cache.
        _ = EnsureScheduleTasksHydratedForProjectAsync(SelectedProject ?? activeProjSnapshot);
        SyncCloudMutesInBackgroundAsync(gen);
        // With UI hydration deferred, the thumbnail hydration, default selection and active-thread
        // delta fetch below are skipped.
        if (DeferUiHydrationUntilShown)
            return;
        HydrateVisibleDialogThumbnails();
        DiscussDialogItem? prefSelect = null;
        // A default dialog is chosen only when nothing is selected and the user has not dismissed
        // the active dialog.
        if (string.IsNullOrWhiteSpace(_selectedThreadId) && !_userDismissedActiveDialog)
        {
            lock (_collectionsSync)
                prefSelect = SelectPreferredDefaultDialogLocked(_allDialogs, SelectedProject);
        }

        if (prefSelect != null)
        {
            // The pass returns after selecting, so the delta fetch below does not also run for
            // this dialog.
            await SelectDialogAsync(prefSelect, clearUnreadIfViewingBottom: true);
            return;
        }

        if (SelectedDialog != null)
        {
            // Avoid duplicate delta fetch if the same thread was already synced by the sync pass.
            var skipDelta = skipActiveThreadDeltaIfSameThread &&
                string.Equals(SelectedDialog.ThreadId, prevSelectedThreadIdBeforeSync, StringComparison.OrdinalIgnoreCase);
            if (!skipDelta)
                await SyncActiveThreadDeltaAsync(SelectedDialog, ignoreNotificationMute: false);
        }

        }
        catch (Exception ex)
        {
            // Any exception ends the pass and is only written to debug output. The state already
            // applied by earlier steps stays in place.
            Debug.WriteLine($"[DiscussSession] Sync{(emitReconnectCatchUpNotifications ? "/reconnect" : "")} exception: {ex.Message}");
        }
    }
}
