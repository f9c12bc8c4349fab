/*
 * Merges local global-search results with a server search, opens whichever result the user picks,
 * and loads a window of thread history around a message id or a timestamp. Search copies the
 * shared collections under _collectionsSync, queries the server, and on the All tab may refresh
 * the "NON_PROJECT" contacts cache at the same time; it then de-duplicates dialogs, people and
 * message hits before building sectioned result items. History loading runs one call at a time
 * through _loadOlderGate. After each await it checks the session generation and the selected
 * thread, updates the history cache and per-thread flags under _historySync, persists the slice
 * and posts the UI refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Returns a new list every time. It falls back to a copy of localItems when the session is
    /// disposed or rejected, when there is no token, when a blank query is searched on the All tab,
    /// when the server reports failure, or when any exception other than cancellation occurs.
    /// Cancellation propagates to the caller.
    /// </summary>
    public async Task<List<GlobalSearchResultItem>> SearchGlobalServerResultsAsync(
        string query,
        GlobalSearchTabKind tab,
        IReadOnlyList<GlobalSearchResultItem> localItems,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            return localItems.ToList();

        var cleanQuery = (query ?? string.Empty).Trim();
        // Only the All tab skips a blank query; the other tabs still send the empty string to the
        // server.
        if (tab == GlobalSearchTabKind.Chats && string.IsNullOrWhiteSpace(cleanQuery))
            return localItems.ToList();

        bool hasContactsCache;
        List<DiscussProjectItem> projectsSnap;
        List<DiscussDialogItem> liveDialogsSnap;
        string currentUserDisplayName;
        // Takes copies under the lock so that no lock is held across the awaits below.
        lock (_collectionsSync)
        {
            projectsSnap = _cachedProjects.ToList();
            liveDialogsSnap = _allDialogs.ToList();
            hasContactsCache = _globalContactsCache.Count > 0;
            currentUserDisplayName = ResolveCurrentUserDisplayNameLocked();
        }
        var projectDisplayMap = BuildProjectDisplayNameMap(projectsSnap);

        try
        {
            var searchTask = _api.SearchDiscussionAsync(
                cleanQuery,
                category: MapGlobalTabToApiCategory(tab),
                limit: 70,
                ct: ct);

            // Contacts are fetched only on the All tab and only when the cache is empty, wrapped
            // in SafeSyncStepAsync with an empty-list default.
            Task<List<DiscussTeamMember>>? globalContactsTask = tab == GlobalSearchTabKind.Chats && !hasContactsCache
                ? SafeSyncStepAsync(() => _api.GetProjectMembersAsync("NON_PROJECT", ct), new List<DiscussTeamMember>())
                : null;

            // Both tasks are awaited before .Result is read, so the reads below never block.
            if (globalContactsTask != null)
                await Task.WhenAll(searchTask, globalContactsTask).ConfigureAwait(false);
            else
                await searchTask.ConfigureAwait(false);

            var resp = searchTask.Result;
            var refreshedMembers = globalContactsTask?.Result;
            // Only a non-empty refresh replaces the cache, so an empty reply keeps the old
            // contacts. The storage save is not awaited. The refresh is applied even if the search
            // itself failed.
            if (refreshedMembers is { Count: > 0 })
            {
                lock (_collectionsSync)
                {
                    _globalContactsCache.Clear();
                    _globalContactsCache.AddRange(refreshedMembers);
                }
                _ = _storage.SaveMembersAsync("NON_PROJECT", refreshedMembers);
            }
            if (!resp.Success) return localItems.ToList();

            // Thread ids and message keys are compared case-insensitively throughout the merge.
            var dialogMap = new Dictionary<string, DiscussDialogItem>(StringComparer.OrdinalIgnoreCase);
            var peopleList = new List<DiscussTeamMember>();
            var messageList = new List<DiscussSearchMessageHit>();
            var seenMessageKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Local items seed the maps first, so a local dialog or message hit wins over a server
            // entry with the same thread id or key.
            foreach (var item in localItems)
            {
                if (item.IsDialog && item.Dialog != null && !string.IsNullOrWhiteSpace(item.Dialog.ThreadId))
                    dialogMap[item.Dialog.ThreadId] = item.Dialog;
                else if (item.IsPerson && item.Member != null)
                    peopleList.Add(item.Member);
                else if (item.IsMessageHit && item.Message != null)
                {
                    // A saved message 42 in thread T1 becomes "id:T1:42". An unsaved message (Id
                    // 0) is keyed by its temp id and CreatedAt instead.
                    var key = item.Message.Id > 0
                        ? $"id:{item.ThreadId}:{item.Message.Id}"
                        : $"tmp:{item.ThreadId}:{item.Message.LocalTempId}:{item.Message.CreatedAt}";
                    if (seenMessageKeys.Add(key))
                    {
                        messageList.Add(new DiscussSearchMessageHit
                        {
                            Message = item.Message,
                            ProjectFile = item.ProjectFile,
                            TaskId = item.TaskId,
                            TaskName = !string.IsNullOrWhiteSpace(item.TaskName) ? item.TaskName : item.TitleText,
                            Wbs = item.Wbs,
                            IsDirectMessage = item.IsDirectMessage,
                            PeerName = item.IsDirectMessage ? item.TitleText : string.Empty
                        });
                    }
                }
            }

            // Server threads and refreshed contacts are merged only on the All tab. Other tabs
            // keep only the local dialogs and people, plus the server message hits.
            if (tab == GlobalSearchTabKind.Chats)
            {
                if (refreshedMembers != null && refreshedMembers.Count > 0)
                {
                    // The merged people are filtered against the current username and the query
                    // only when a refresh actually returned members.
                    peopleList = FilterGlobalMembers(
                        MergeUniqueMembers(peopleList, refreshedMembers),
                        _auth.Username,
                        cleanQuery);
                }

                foreach (var d in resp.Threads)
                {
                    if (string.IsNullOrWhiteSpace(d.ThreadId)) continue;
                    // The identity is applied before the authorization and deletion checks, which
                    // may depend on it.
                    d.ApplyCurrentUserIdentity(_auth.Username, currentUserDisplayName);
                    if (!IsGlobalDialogOrHitAuthorized(d.ProjectFile, d.EffectiveIsDirectMessage, projectsSnap))
                        continue;
                    // The general thread is never dropped as deleted; any other thread is skipped
                    // when ShouldSuppressDeletedDialog says so.
                    if (!string.Equals(d.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase)
                        && ShouldSuppressDeletedDialog(d, out _))
                        continue;

                    if (!dialogMap.ContainsKey(d.ThreadId))
                    {
                        // prefer the live dialog item when one exists
                        var live = liveDialogsSnap.FirstOrDefault(x =>
                            string.Equals(x.ThreadId, d.ThreadId, StringComparison.OrdinalIgnoreCase));
                        dialogMap[d.ThreadId] = live ?? d;
                    }
                }
            }

            foreach (var hit in resp.Messages)
            {
                var msg = hit.Message;
                if (msg is null || msg.IsDeleted || msg.IsCallMessage) continue;
                // The hit's own project file is preferred, with the message's as the fallback. A
                // thread id shaped like a direct message also marks the hit as a DM.
                var pf = string.IsNullOrWhiteSpace(hit.ProjectFile) ? msg.ProjectFile ?? string.Empty : hit.ProjectFile;
                var isDm = hit.IsDirectMessage || IsDirectThreadIdentifier(
                    !string.IsNullOrWhiteSpace(msg.ThreadId) ? msg.ThreadId : string.Empty);
                if (!IsGlobalDialogOrHitAuthorized(pf, isDm, projectsSnap))
                    continue;
                var threadId = !string.IsNullOrWhiteSpace(msg.ThreadId) ? msg.ThreadId : string.Empty;
                var cutoff = GetClearedCutoff(threadId);
                // With a cleared cutoff of 1000, a message at 900 or 1000 is dropped while one at
                // 1001 is kept. Messages with CreatedAt 0 always pass.
                if (cutoff > 0 && msg.CreatedAt > 0 && msg.CreatedAt <= cutoff)
                    continue;
                // Uses the same key scheme as the local items, so server copies of local hits are
                // dropped.
                var key = msg.Id > 0 ? $"id:{threadId}:{msg.Id}" : $"tmp:{threadId}:{msg.LocalTempId}:{msg.CreatedAt}";
                if (seenMessageKeys.Add(key))
                    messageList.Add(hit);
            }

            // Dialogs are de-duplicated and then listed newest first by last message time.
            var mergedDialogs = DeduplicateDialogsForGlobalSearch(dialogMap.Values)
                .OrderByDescending(d => d.LastMessageTime)
                .ToList();
            return BuildGlobalSearchSectionItems(mergedDialogs, peopleList, messageList, cleanQuery, tab, projectDisplayMap);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            return localItems.ToList();
        }
    }

    /// <summary>
    /// Routes by result kind. A dialog is switched to from the server, a person opens or creates a
    /// DM, and a message hit navigates to its thread. Returns false for a suppressed dialog, for no
    /// DM dialog, or for an unknown kind.
    /// </summary>
    public async Task<bool> SwitchToOrCreateDialogForGlobalHitAsync(GlobalSearchResultItem item, CancellationToken ct = default)
    {
        if (item.IsDialog && item.Dialog != null)
        {
            // A deleted non-general task dialog is refused before any server call.
            if (!string.IsNullOrWhiteSpace(item.Dialog.TaskId)
                && ShouldSuppressDeletedDialog(item.Dialog, out _)
                && !string.Equals(item.Dialog.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase))
                return false;

            return await SwitchToRemoteSearchDialogFromServerAsync(item.Dialog, item.Dialog.ProjectFile, ct);
        }

        if (item.IsPerson && item.Member != null)
        {
            var dlg = GetOrCreateDirectMessageDialog(item.Member);
            if (dlg is null)
                return false;
            await SelectDialogAsync(dlg);
            return true;
        }

        if (item.IsMessageHit && item.Message != null)
        {
            // Rebuilds the hit exactly as the search merge does, so both paths navigate with the
            // same data.
            var hit = new DiscussSearchMessageHit
            {
                Message = item.Message,
                ProjectFile = item.ProjectFile,
                TaskId = item.TaskId,
                TaskName = !string.IsNullOrWhiteSpace(item.TaskName) ? item.TaskName : item.TitleText,
                Wbs = item.Wbs,
                IsDirectMessage = item.IsDirectMessage,
                PeerName = item.IsDirectMessage ? item.TitleText : string.Empty
            };
            return await SwitchToRemoteSearchDialogAsync(hit, ct);
        }

        return false;
    }

    /// <summary>
    /// Returns the id of the message to scroll to, or null when nothing usable was loaded, the
    /// context went stale, or the load failed. A timestamp-only load can apply a window yet still
    /// return null if the chosen message has no server id.
    /// </summary>
    public async Task<long?> LoadHistoryWindowAroundAsync(long? messageId, long? timestampMs, CancellationToken ct = default)
    {
        var dialog = SelectedDialog;
        if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId)
            || _disposed || _authRejected || !_auth.HasAnyToken)
        {
            return null;
        }

        if (messageId is null && timestampMs is null)
            return null;

        // Generation and thread id are captured before any await, so a session reset or a thread
        // switch during the request can be detected.
        var gen = Volatile.Read(ref _sessionGeneration);
        var tid = dialog.ThreadId;

        // Shares the gate with other history loads, so only one page request runs at a time. It is
        // released in the finally even on cancellation.
        await _loadOlderGate.WaitAsync(ct);
        try
        {
            try
            {
                var page = await _api.GetThreadMessagesPageAsync(
                    tid,
                    dialog.ProjectFile,
                    dialog.TaskId,
                    80,
                    aroundId: messageId,
                    aroundTimestamp: timestampMs,
                    ct: ct);

                // Discards the page if the session changed, auth was rejected, or the user moved
                // to another thread.
                if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected
                    || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (page.ClearedAtMs > 0)
                {
                    // The cutoff only grows: a stored 500 and an incoming 300 keep 500.
                    _clearedCutoffs.AddOrUpdate(tid, page.ClearedAtMs, (_, prev) => Math.Max(prev, page.ClearedAtMs));
                    _ = _storage.SaveClearedCutoffAsync(tid, page.ClearedAtMs);
                }

                var cutoff = GetClearedCutoff(tid);
                // Messages at or before the cutoff survive only if they are not Sent, which keeps
                // pending local messages. Ties on time are ordered by id.
                var windowMessages = page.Messages
                    .Where(m => m is not null && (m.CreatedAt > cutoff || m.DeliveryState != MessageDeliveryState.Sent))
                    .OrderBy(m => m.CreatedAt)
                    .ThenBy(m => m.Id)
                    .ToList();

                // An id anchor with an empty window gives up, while a timestamp-only request
                // continues with the empty window.
                if (windowMessages.Count == 0 && messageId.HasValue)
                    return null;

                long? resolvedAnchorId = null;
                // For a timestamp of 5000 and messages at 4000, 6000 and 7000, the 6000 message is
                // chosen. If all are earlier, the last non-deleted one is used, else the last
                // message. A chosen message without a positive id leaves the anchor null.
                if (messageId.HasValue && windowMessages.Any(m => m.Id == messageId.Value))
                    resolvedAnchorId = messageId.Value;
                else if (timestampMs.HasValue && windowMessages.Count > 0)
                {
                    var hit = windowMessages.FirstOrDefault(m => m.CreatedAt >= timestampMs.Value && !m.IsDeleted)
                              ?? windowMessages.LastOrDefault(m => !m.IsDeleted)
                              ?? windowMessages[^1];
                    if (hit.Id > 0)
                        resolvedAnchorId = hit.Id;
                }

                bool isDetached = false;
                bool hasMoreNewer = false;
                List<DiscussMessageItem> merged;

                lock (_historySync)
                {
                    _historyCache.TryGetValue(tid, out var existingCached);
                    var wasDetached = _isDetachedFromLatestByThread.TryGetValue(tid, out var d1) && d1;
                    var overlapsExisting = DoesHistoricalWindowOverlapCache(existingCached, windowMessages);

                    // When newer messages exist beyond the window and the window is already
                    // detached or does not touch the cache, the cache is replaced by the window
                    // alone, so non-adjacent ranges are not spliced into one list.
                    if (page.HasMoreNewer && (wasDetached || !overlapsExisting))
                    {
                        isDetached = true;
                        hasMoreNewer = true;
                        merged = windowMessages;
                        _historyCache[tid] = merged.ToList();
                        TouchHistoryLruLocked(tid);
                    }
                    else
                    {
                        merged = MergeHistoricalWindowWithCache(existingCached, windowMessages, cutoff, resolvedAnchorId);
                        SetHistoryLocked(tid, merged, page.HasMoreNewer);
                        isDetached = page.HasMoreNewer && !overlapsExisting;
                        hasMoreNewer = isDetached;
                    }

                    // The flags are written in the same lock as the cache, so readers see matching
                    // state.
                    _hasMoreOlderByThread[tid] = page.HasMoreOlder;
                    _hasMoreNewerByThread[tid] = hasMoreNewer;
                    _isDetachedFromLatestByThread[tid] = isDetached;
                }

                // Detached slices stay in memory only; just the merged, contiguous history is
                // written to storage.
                if (!isDetached)
                    await _storage.MergeHistorySliceAsync(tid, merged, cutoff);
                SyncPinsFromMessagesPage(tid, page, merged);

                // Rechecked because the storage await may have let the session or the selection
                // change.
                if (gen == Volatile.Read(ref _sessionGeneration) && !_disposed && !_authRejected
                    && string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    // Values are copied now so the posted callback uses this load's results.
                    var snapshot = merged.ToList();
                    var hasMore = page.HasMoreOlder;
                    var detFlag = isDetached;
                    var newerFlag = hasMoreNewer;
                    PostUi(() =>
                    {
                        // The user may switch threads again before the posted callback runs.
                        if (_disposed || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                            return;
                        // The flag marks the bulk replacement while the events fire and is cleared
                        // in the finally even if a handler throws.
                        _isBulkReplacingMessages = true;
                        try
                        {
                            SyncActiveMessagesInPlaceOnUi(snapshot, out _);
                            RefreshAttachmentDownloadStates(ActiveMessages);
                            RefreshActiveTimelinePresentationOnUi();
                            OlderMessagesAvailabilityChanged?.Invoke(this, hasMore);
                            NewerMessagesAvailabilityChanged?.Invoke(this, newerFlag);
                            HistoricalSliceDetachedChanged?.Invoke(this, detFlag);
                        }
                        finally
                        {
                            _isBulkReplacingMessages = false;
                        }
                    });
                }

                return resolvedAnchorId;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other failure returns null, and the gate is still released by the outer
                // finally.
                return null;
            }
        }
        finally
        {
            _loadOlderGate.Release();
        }
    }

    /// <summary>
    /// Reports overlap when the two lists share a positive message id, or otherwise when their time
    /// ranges intersect. A window spanning 100–200 against a cache spanning 150–300 overlaps, but
    /// 100–140 does not. Timestamps of 0 or less are ignored.
    /// </summary>
    internal static bool DoesHistoricalWindowOverlapCache(
        IReadOnlyList<DiscussMessageItem>? existingCached,
        IReadOnlyList<DiscussMessageItem> windowMessages)
    {
        if (existingCached == null || existingCached.Count == 0 || windowMessages.Count == 0)
            return false;

        var windowIds = new HashSet<long>(windowMessages.Where(m => m.Id > 0).Select(m => m.Id));
        if (windowIds.Count > 0 && existingCached.Any(e => e.Id > 0 && windowIds.Contains(e.Id)))
            return true;

        var curMin = windowMessages.Where(m => m.CreatedAt > 0).Select(m => m.CreatedAt).DefaultIfEmpty(0).Min();
        var curMax = windowMessages.Where(m => m.CreatedAt > 0).Select(m => m.CreatedAt).DefaultIfEmpty(0).Max();
        var prevMin = existingCached.Where(m => m.CreatedAt > 0).Select(m => m.CreatedAt).DefaultIfEmpty(long.MaxValue).Min();
        var prevMax = existingCached.Where(m => m.CreatedAt > 0).Select(m => m.CreatedAt).DefaultIfEmpty(0).Max();
        // Both lists need at least one positive timestamp; otherwise the sentinels make the result
        // false.
        return curMin > 0 && curMax > 0 && prevMin < long.MaxValue && curMax >= prevMin && curMin <= prevMax;
    }
}
