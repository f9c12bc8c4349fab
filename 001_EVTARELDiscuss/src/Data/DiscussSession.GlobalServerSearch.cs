/*
 * Serves the global search for a chat session. SearchGlobalServerPageAsync takes results the
 * caller already built locally and adds one page of server search. It caches successful server
 * responses per session generation in a TTL cache with LRU eviction, and on the first Chats page
 * it loads non-project contacts. It drops hits the user may not see, deleted chats and cleared
 * history, then builds section items and a paging cursor. IsGlobalDialogOrHitAuthorized is the
 * shared visibility gate for search and for the recent-chats list. Every method copies the shared
 * collections under _collectionsSync before any awaited work, so that lock is never held across an
 * await.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Returns a copy of localItems whenever the server cannot be used, the response fails or a
    /// non-cancellation exception occurs, so callers always get at least their local results.
    /// </summary>
    public async Task<GlobalSearchPageResult> SearchGlobalServerPageAsync(
        string query,
        GlobalSearchTabKind tab,
        IReadOnlyList<GlobalSearchResultItem> localItems,
        string? projectFile = null,
        string? senderFilter = null,
        long? beforeMs = null,
        long? beforeId = null,
        int pageSize = 40,
        CancellationToken ct = default)
    {
        // A disposed session, rejected auth or missing token skips the network entirely.
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return new GlobalSearchPageResult
            {
                Items = localItems.ToList()
            };
        }

        string cleanQuery = query?.Trim() ?? string.Empty;
        string cleanProject = projectFile?.Trim() ?? string.Empty;
        string cleanSender = senderFilter?.Trim() ?? string.Empty;

        // A missing or non-positive beforeId means the first page: null, 0 and -5 all count as
        // initial, while 17 is a follow-up page.
        bool isInitialPage = !beforeId.HasValue || beforeId.Value <= 0;
        // A bare Chats tab with no query, no sender and no cursor has nothing to ask the server,
        // so local items are returned as they are.
        if (tab == GlobalSearchTabKind.Chats &&
            string.IsNullOrWhiteSpace(cleanQuery) &&
            string.IsNullOrWhiteSpace(cleanSender) &&
            !beforeMs.HasValue &&
            isInitialPage)
        {
            return new GlobalSearchPageResult { Items = localItems.ToList() };
        }

        bool contactsCacheWasEmpty;
        List<DiscussProjectItem> projectsSnap;
        List<DiscussDialogItem> liveDialogsSnap;
        string currentUserDisplayName;
        // Snapshots are taken under the lock so the rest of the method reads stable lists while
        // other threads change the live collections.
        lock (_collectionsSync)
        {
            projectsSnap = _cachedProjects.ToList();
            liveDialogsSnap = _allDialogs.ToList();
            contactsCacheWasEmpty = _globalContactsCache.Count == 0;
            currentUserDisplayName = ResolveCurrentUserDisplayNameLocked();
        }

        Dictionary<string, string> projectDisplayMap = BuildProjectDisplayNameMap(projectsSnap);

        int sessionGen = Volatile.Read(ref _sessionGeneration);
        // The key holds every input that shapes the server request, with the page size clamped
        // first. For example, pageSize 5 and pageSize 10 both clamp to 10 and share an entry. The
        // leading generation keeps a new session from reusing an old session's entries.
        string cacheKey =
            $"{sessionGen}|{tab}|{cleanProject}|{cleanSender}|{beforeMs ?? -1}|{beforeId ?? -1}|{Math.Clamp(pageSize, 10, 100)}|{cleanQuery}";
        DiscussSearchResponse? cachedRemote = null;
        lock (_globalSearchCacheLock)
        {
            // A hit is used only if it has the same generation and is younger than the TTL, and it
            // is then moved to the LRU tail. A stale or foreign hit is removed from both the map
            // and the LRU list so the two stay in step.
            if (_globalRemoteSearchCache.TryGetValue(cacheKey, out var hit))
            {
                if (hit.Gen == sessionGen &&
                    (Environment.TickCount64 - hit.Ts) < GlobalRemoteSearchTtlMs)
                {
                    cachedRemote = hit.Resp;
                    _globalRemoteSearchLru.Remove(cacheKey);
                    _globalRemoteSearchLru.AddLast(cacheKey);
                }
                else
                {
                    _globalRemoteSearchCache.Remove(cacheKey);
                    _globalRemoteSearchLru.Remove(cacheKey);
                }
            }
        }

        try
        {
            // The server is queried only on a cache miss; a null searchTask below always means
            // cachedRemote is set.
            Task<DiscussSearchResponse>? searchTask = cachedRemote is null
                ? _api.SearchDiscussionAsync(
                    cleanQuery,
                    null,
                    string.IsNullOrWhiteSpace(cleanProject) ? null : cleanProject,
                    MapGlobalTabToApiCategory(tab),
                    beforeMs,
                    null,
                    Math.Clamp(pageSize, 10, 100),
                    ct,
                    cleanSender,
                    beforeId)
                : null;
            // Contacts are requested only for the first Chats page and only while the contacts
            // cache is empty. The call is wrapped in SafeSyncStepAsync with an empty list as its
            // fallback value.
            Task<List<DiscussTeamMember>>? globalContactsTask =
                tab == GlobalSearchTabKind.Chats && isInitialPage && contactsCacheWasEmpty
                    ? SafeSyncStepAsync<List<DiscussTeamMember>>(
                        () => _api.GetProjectMembersAsync("NON_PROJECT", ct),
                        [])
                    : null;

            // When both tasks exist they run together, so the wait is the longer of the two, not
            // their sum.
            if (searchTask is not null && globalContactsTask is not null)
                await Task.WhenAll(searchTask, globalContactsTask).ConfigureAwait(false);
            else if (searchTask is not null)
                await searchTask.ConfigureAwait(false);
            else if (globalContactsTask is not null)
                await globalContactsTask.ConfigureAwait(false);

            // The null-forgiving operator holds because searchTask is created whenever
            // cachedRemote is null, and reading Result here does not block since the task was
            // already awaited.
            DiscussSearchResponse response = cachedRemote ?? searchTask!.Result;

            // Only fresh successful responses are stored, and only if the session generation did
            // not change during the await, so a response from an ended session is not cached.
            if (cachedRemote is null && response.Success &&
                sessionGen == Volatile.Read(ref _sessionGeneration))
            {
                lock (_globalSearchCacheLock)
                {
                    // The key is removed first so it can be appended once at the tail. Entries are
                    // then evicted from the LRU head until there is room for it.
                    _globalRemoteSearchLru.Remove(cacheKey);
                    while (_globalRemoteSearchCache.Count >= GlobalRemoteSearchCacheMax &&
                           _globalRemoteSearchLru.First is not null)
                    {
                        string evict = _globalRemoteSearchLru.First.Value;
                        _globalRemoteSearchLru.RemoveFirst();
                        _globalRemoteSearchCache.Remove(evict);
                    }
                    _globalRemoteSearchCache[cacheKey] = (Environment.TickCount64, sessionGen, response);
                    _globalRemoteSearchLru.AddLast(cacheKey);
                }
            }
            // Stays null when contacts were not requested.
            List<DiscussTeamMember>? liveContacts = globalContactsTask?.Result;

            // An empty contact list never overwrites the cache. Saving to storage is started
            // without being awaited, so its outcome does not affect this result.
            if (liveContacts is { Count: > 0 })
            {
                lock (_collectionsSync)
                {
                    _globalContactsCache.Clear();
                    _globalContactsCache.AddRange(liveContacts);
                }
                _ = _storage.SaveMembersAsync("NON_PROJECT", liveContacts);
            }

            // A failed server response still leaves any new contacts cached above, but the page
            // falls back to local items.
            if (!response.Success)
            {
                return new GlobalSearchPageResult
                {
                    Items = localItems.ToList()
                };
            }

            // Every dedup structure ignores case, so thread IDs and hit keys differing only in
            // letter case merge.
            var dedupDialogs = new Dictionary<string, DiscussDialogItem>(StringComparer.OrdinalIgnoreCase);
            var dedupPeople = new List<DiscussTeamMember>();
            var serverMessageHits = new List<DiscussSearchMessageHit>();
            var dedupMessageHitKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Local items are added before server data, so a local dialog or message wins over the
            // server copy with the same key.
            foreach (GlobalSearchResultItem item in localItems)
            {
                if (item.IsDialog && item.Dialog is not null && !string.IsNullOrWhiteSpace(item.Dialog.ThreadId))
                {
                    dedupDialogs[item.Dialog.ThreadId] = item.Dialog;
                    continue;
                }
                if (item.IsPerson && item.Member is not null)
                {
                    dedupPeople.Add(item.Member);
                    continue;
                }
                if (item.IsMessageHit && item.Message is not null)
                {
                    // Saved messages are keyed by server ID, and unsaved ones by temp ID plus
                    // creation time. For example, message 42 in thread T1 becomes "id:T1:42".
                    string hitKey = item.Message.Id > 0
                        ? $"id:{item.ThreadId}:{item.Message.Id}"
                        : $"tmp:{item.ThreadId}:{item.Message.LocalTempId}:{item.Message.CreatedAt}";
                    if (dedupMessageHitKeys.Add(hitKey))
                    {
                        serverMessageHits.Add(new DiscussSearchMessageHit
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

            // Dialogs and contacts belong only on the first Chats page; later pages and other tabs
            // carry only message hits.
            if (tab == GlobalSearchTabKind.Chats && isInitialPage)
            {
                if (liveContacts is { Count: > 0 })
                {
                    // Local people and fetched contacts are merged, then narrowed by
                    // FilterGlobalMembers using the current username and the query.
                    dedupPeople = FilterGlobalMembers(
                        MergeUniqueMembers([dedupPeople, liveContacts]),
                        _auth.Username,
                        cleanQuery);
                }

                foreach (DiscussDialogItem d in response.Threads)
                {
                    if (string.IsNullOrWhiteSpace(d.ThreadId))
                        continue;

                    // The current user's identity is applied before the checks below, so they see
                    // the adjusted dialog.
                    d.ApplyCurrentUserIdentity(_auth.Username, currentUserDisplayName);

                    if (!IsGlobalDialogOrHitAuthorized(d.ProjectFile, d.EffectiveIsDirectMessage, projectsSnap))
                        continue;

                    // The general thread bypasses the deleted-dialog check, so it is never hidden
                    // by it.
                    if (!string.Equals(d.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase))
                    {
                        if (ShouldSuppressDeletedDialog(d, out _))
                            continue;
                    }

                    // When a server thread is not already present, the live in-memory dialog with
                    // the same ID is preferred over the server's copy.
                    if (!dedupDialogs.ContainsKey(d.ThreadId))
                    {
                        var liveMatch = liveDialogsSnap.FirstOrDefault(live =>
                            string.Equals(live.ThreadId, d.ThreadId, StringComparison.OrdinalIgnoreCase));
                        dedupDialogs[d.ThreadId] = liveMatch ?? d;
                    }
                }
            }

            foreach (DiscussSearchMessageHit hit in response.Messages)
            {
                var msg = hit.Message;
                // Null messages, deleted messages and call messages never appear as search hits.
                if (msg is null || msg.IsDeleted || msg.IsCallMessage)
                    continue;
                
                // The hit's own project scope wins, and the message's project is the fallback.
                string projScope = string.IsNullOrWhiteSpace(hit.ProjectFile)
                    ? msg.ProjectFile ?? string.Empty
                    : hit.ProjectFile;
                // A hit counts as a direct message if the server flags it or if its thread ID is
                // recognised as a direct thread; direct messages always pass authorization.
                bool isDm = hit.IsDirectMessage || IsDirectThreadIdentifier(!string.IsNullOrWhiteSpace(msg.ThreadId) ? msg.ThreadId! : string.Empty);
                if (!IsGlobalDialogOrHitAuthorized(projScope, isDm, projectsSnap))
                    continue;

                string threadIdCheck = !string.IsNullOrWhiteSpace(msg.ThreadId) ? msg.ThreadId! : string.Empty;
                // Messages at or before the thread's cleared cutoff are hidden. With cutoff 1000,
                // a message at 1000 is dropped and one at 1001 is kept. A cutoff or creation time
                // of 0 disables the check.
                long hitClearedCutoff = GetClearedCutoff(threadIdCheck);
                if (hitClearedCutoff > 0 && msg.CreatedAt > 0 && msg.CreatedAt <= hitClearedCutoff)
                    continue;

                // Uses the same key format as local hits, so a server hit already shown locally is
                // dropped.
                string hitKey = msg.Id > 0
                    ? $"id:{threadIdCheck}:{msg.Id}"
                    : $"tmp:{threadIdCheck}:{msg.LocalTempId}:{msg.CreatedAt}";
                if (dedupMessageHitKeys.Add(hitKey))
                    serverMessageHits.Add(hit);
            }

            // First-page Chats dialogs go through DeduplicateDialogsForGlobalSearch and are sorted
            // newest first, and int.MaxValue applies no item limit.
            List<GlobalSearchResultItem> items = BuildGlobalSearchSectionItemsCore(
                tab == GlobalSearchTabKind.Chats && isInitialPage
                    ? DeduplicateDialogsForGlobalSearch(dedupDialogs.Values).OrderByDescending(d => d.LastMessageTime)
                        .ToList()
                    : [],
                isInitialPage
                    ? dedupPeople
                    : [],
                serverMessageHits,
                cleanQuery,
                tab,
                projectDisplayMap,
                int.MaxValue
            );

            bool hasMore = response.HasMore;
            long? nextMs = response.NextBeforeMs;
            long? nextId = response.NextBeforeId;

            // If the server says there is more but gives an incomplete cursor, the last raw server
            // message with a positive ID supplies both values. Because unfiltered messages are
            // used, paging continues past hits that were filtered out here.
            if (hasMore && (!nextMs.HasValue || !nextId.HasValue))
            {
                var lastHit = response.Messages.LastOrDefault(m => m.Message?.Id > 0)?.Message;
                if (lastHit is not null)
                {
                    nextMs = lastHit.CreatedAt;
                    nextId = lastHit.Id;
                }
            }

            return new GlobalSearchPageResult
            {
                Items = items,
                RawMessageHits = serverMessageHits,
                HasMore = hasMore,
                NextBeforeMs = nextMs,
                NextBeforeId = nextId,
                TotalEstimate = Math.Max(serverMessageHits.Count, response.TotalEstimate)
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of falling back to local results.
            throw;
        }
        catch (Exception)
        {
            return new GlobalSearchPageResult { Items = localItems.ToList() };
        }
    }

    /// <summary>
    /// Direct messages always pass, and a blank scope always fails. NON_PROJECT and INDIVIDUAL pass
    /// for everyone. Any other scope passes only if it matches a real project in the snapshot, so a
    /// null snapshot denies it.
    /// </summary>
    internal static bool IsGlobalDialogOrHitAuthorized(string? projectFile, bool isDirectMessage, IReadOnlyList<DiscussProjectItem>? projSnap)
    {
        if (isDirectMessage)
            return true;
        
        if (string.IsNullOrWhiteSpace(projectFile))
            return false;

        string clean = projectFile.Trim();
        if (string.Equals(clean, "NON_PROJECT", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(clean, "INDIVIDUAL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        
        return projSnap is not null && 
               projSnap.Any(p => p is not null && !p.IsNonProjectScope && DoesProjectItemMatchFileKey(p, clean));
    }

    /// <summary>
    /// Returns only locally built results, with no project, sender or cursor.
    /// </summary>
    public async Task<List<GlobalSearchResultItem>> BuildLocalGlobalSearchResultsAsync(
        string query,
        GlobalSearchTabKind tab,
        CancellationToken ct = default)
    {
        var page = await BuildLocalGlobalSearchPageAsync(
            query, tab, null, null, null, null, ct).ConfigureAwait(false);
        return page.Items;
    }

    /// <summary>
    /// Merges live and persisted dialogs, keeps the authorized ones that are not deleted, and
    /// returns the newest first.
    /// </summary>
    public async Task<List<DiscussDialogItem>> GetRecentChatDialogsAsync(int maxCount = 8, CancellationToken ct = default)
    {
        // Also returns nothing while reauthentication is paused.
        if (_disposed || _authRejected || IsReauthPaused)
            return [];

        List<DiscussDialogItem> liveSnap;
        List<DiscussProjectItem> projSnap;
        string currentUserDisplayName;
        lock (_collectionsSync)
        {
            liveSnap = _allDialogs.ToList();
            projSnap = _cachedProjects.ToList();
            currentUserDisplayName = ResolveCurrentUserDisplayNameLocked();
        }

        List<DiscussDialogItem> persistedSnap;
        try
        {
            // A storage failure falls back to live dialogs only.
            persistedSnap = await _storage.LoadAllCachedDialogsAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            persistedSnap = [];
        }

        Dictionary<string, DiscussDialogItem> mergedMap = MergeGlobalDialogsMap(liveSnap, persistedSnap, _auth.Username, currentUserDisplayName, true);
        var authorizedDialogs = new List<DiscussDialogItem>();

        foreach (DiscussDialogItem d in DeduplicateDialogsForGlobalSearch(mergedMap.Values))
        {
            if (d is null || string.IsNullOrWhiteSpace(d.ThreadId))
                continue;

            // enforce authorization: DM or authorized file scope
            if (!IsGlobalDialogOrHitAuthorized(d.ProjectFile, d.EffectiveIsDirectMessage || d.EffectiveIsSavedMessages, projSnap))
                continue;

            // As in search, the general thread skips the deleted-dialog check. Authorization here
            // also lets saved-messages dialogs through as direct.
            if (!string.Equals(d.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase) &&
                ShouldSuppressDeletedDialog(d, out _))
                continue;

            authorizedDialogs.Add(d);
        }

        // maxCount is raised to at least 1, so 0 or -3 still return up to one dialog.
        return authorizedDialogs
            .OrderByDescending(d => d.LastMessageTime)
            .Take(Math.Max(1, maxCount))
            .ToList();
    }

    /// <summary>
    /// The first two entries are fixed: an empty value means all projects and NON_PROJECT means
    /// direct messages. The cached projects follow in snapshot order.
    /// </summary>
    public List<(string Value, string Label)> GetGlobalProjectFilterOptions()
    {
        var options = new List<(string Value, string Label)>
        {
            (string.Empty, "All Projects"),
            ("NON_PROJECT", "Direct Messages")
        };

        List<DiscussProjectItem> projectsSnap;
        lock (_collectionsSync)
        {
            projectsSnap = _cachedProjects.ToList();
        }

        // Seeding the fixed values stops a project with a matching key from adding a second entry;
        // later projects with the same key are skipped too.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            string.Empty,
            "NON_PROJECT"
        };

        foreach (DiscussProjectItem project in projectsSnap)
        {
            if (project is null || project.IsNonProjectScope)
                continue;
            string fileKey = project.EffectiveFileKey;
            if (string.IsNullOrWhiteSpace(fileKey) || !seen.Add(fileKey))
                continue;
            // The label falls back from DisplayLabel to DisplayName and then to the file key
            // itself.
            string label = !string.IsNullOrWhiteSpace(project.DisplayLabel) ? project.DisplayLabel : project.DisplayName;
            if (string.IsNullOrWhiteSpace(label))
                label = fileKey;
            options.Add((fileKey, label));
        }

        return options;
    }

    /// <summary>
    /// Gathers distinct sender names from memory and storage and returns them sorted
    /// alphabetically.
    /// </summary>
    public async Task<List<string>> GetGlobalSenderFilterOptionsAsync(CancellationToken ct = default)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();

        // Trims each name, drops names shorter than 2 or longer than 64 characters, and ignores
        // case when removing duplicates while keeping the first spelling seen.
        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            string txt = value.Trim();
            if (txt.Length < 2 || txt.Length > 64)
                return;
            if (!set.Add(txt))
                return;
            list.Add(txt);
        }

        string currentDisplayName;
        List<DiscussTeamMember> allMembersSnap;
        List<DiscussTeamMember> cachedContactsSnap;
        List<DiscussProjectItem> projSnap;
        lock (_collectionsSync)
        {
            currentDisplayName = ResolveCurrentUserDisplayNameLocked();
            allMembersSnap = _allMembers.ToList();
            cachedContactsSnap = _globalContactsCache.ToList();
            projSnap = _cachedProjects.ToList();
        }

        // The current user is added by display name, or by username when no display name resolves.
        Add(!string.IsNullOrWhiteSpace(currentDisplayName) ? currentDisplayName : _auth.Username);
        // A member's full name is preferred over the username, and a null member adds nothing.
        foreach (DiscussTeamMember member in cachedContactsSnap.Concat(allMembersSnap))
            Add(string.IsNullOrWhiteSpace(member?.FullName) ? member?.Username : member.FullName);

        try
        {
            // Only real project scopes with a file key are passed to storage, so persisted names
            // come from authorized projects only.
            List<string> authorizedScopeKeys = projSnap
                .Where(p => p is not null && !p.IsNonProjectScope && !string.IsNullOrWhiteSpace(p.EffectiveFileKey))
                .Select(p => p.EffectiveFileKey!)
                .ToList();

            List<DiscussTeamMember> persistedSuggestions = await _storage
                .LoadMembersForAuthorizedScopesAsync(authorizedScopeKeys, ct)
                .ConfigureAwait(false);
            foreach (DiscussTeamMember member in persistedSuggestions)
                Add(string.IsNullOrWhiteSpace(member?.FullName) ? member?.Username : member.FullName);
        }
        catch (Exception ex)
        {
            // A storage failure is logged and the names already gathered from memory are still
            // returned.
            DiscussDiagnosticLogger.TraceSwallowed("session", "get_global_sender_filter_options_async", ex);
        }

        // Sorting runs last, so the current user's name loses its first place and takes its
        // alphabetical position.
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }
}
