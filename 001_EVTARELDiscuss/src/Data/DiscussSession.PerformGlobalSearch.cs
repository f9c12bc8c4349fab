/*
 * Runs one global search page: it snapshots the session's in-memory projects, dialogs, members and
 * contacts under a lock, then loads the on-disk dialog and member catalog (or reuses a copy cached
 * per session generation for a limited time) while a SQLite message search runs alongside. Dialogs
 * from memory and disk are merged into one map by thread id, and every later dialog, contact and
 * message hit passes the same authorization and project-scope check. Message hits come first from
 * the in-memory history cache and then from the storage search, sharing one de-duplication set,
 * and are finally grouped into section items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data
{
    /// <summary>
    /// DiscussSession 负责会话级数据协调，而不是单纯的 API/SQLite 转发层。
    /// 典型职责包括：
    /// 1. 启动时优先从本地 SQLite 恢复上次会话；
    /// 2. 在需要时通过 API 静默补数据、补图片缩略图；
    /// 3. 合并本地缓存与服务端增量，生成 UI 真正消费的数据结构；
    /// 4. 维护左侧对话列表、活动会话消息和未读数；
    /// 5. 在进入会话前批量补齐缩略图水位线，避免打开后再次闪红叉或空白。
    /// </summary>
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>
        /// 全局搜索：后台合并左侧会话（与 ProjectFilter 同一套过滤），避免 UI 遍历全量 History。
        /// </summary>
        /// <param name="projectFile">与 ProjectFilter 多选逗号合并键一致，不可传单 CurrentProjectFile。</param>
        /// <param name="beforeId">响应 ListBox 滚动拉取更旧消息，不传则执行首次 PageSize 窗口等价检索。</param>
        public async Task<GlobalSearchPageResult> PerformGlobalSearchAsync(
            string query,
            string? projectFile,
            GlobalSearchTabKind tab,
            long?
                beforeMs,
            string? senderFilter,
            long? beforeId,
            CancellationToken ct)
        {
            // A disposed session yields an empty page instead of throwing, so a search racing with
            // shutdown ends quietly.
            if (_disposed)
                return new GlobalSearchPageResult();

            // The generation is read before any await so that a catalog loaded during a session
            // switch can be recognised as stale and kept out of the cache.
            var gen = Volatile.Read(ref _sessionGeneration);
            var cleanQuery = (query ?? string.Empty).Trim();
            var cleanProject = (projectFile ?? string.Empty).Trim();
            var cleanSenderFilter = (senderFilter ?? string.Empty).Trim();
            // Only the first page (beforeId null, zero or negative) includes chats, contacts and
            // in-memory history; for example beforeId = 1234 turns those off, and the page comes
            // only from the storage search with a limit of 60.
            var includeChats = beforeId is null or <= 0;

            List<DiscussProjectItem> projectsSnap;
            List<DiscussDialogItem> dialogsSnap;
            List<DiscussTeamMember> membersSnap;
            List<DiscussTeamMember> globalContacts;
            string dispName;

            // Copies are taken under the lock so the filtering below, which spans an await, never
            // holds the lock or reads a collection that another thread is changing.
            lock (_collectionsSync)
            {
                projectsSnap = _cachedProjects.ToList();
                dialogsSnap = _allDialogs.ToList();
                membersSnap = _allMembers.ToList();
                globalContacts = _globalContactsCache.ToList();
                dispName = ResolveCurrentUserDisplayNameLocked();
            }

            // Messages are searched when the tab is not the enum's zero value or any query, sender
            // or time bound is given; the zero-value tab with everything empty returns no message
            // hits.
            var searchMessages = tab != default
                || !string.IsNullOrWhiteSpace(cleanQuery)
                || !string.IsNullOrWhiteSpace(cleanSenderFilter)
                || beforeMs.HasValue;
            var filterKind = MapGlobalTabToFilterKind(tab);
            var searchChats = tab == GlobalSearchTabKind.Chats && includeChats;

            List<DiscussDialogItem>? cachedGlobalDiskDialogs = null;
            List<DiscussTeamMember>? cachedGlobalDiskMembers = null;
            // TickCount64 counts monotonic milliseconds, so the cache age is not affected by
            // wall-clock changes.
            var catalogNow = Environment.TickCount64;
            lock (_globalSearchCacheLock)
            {
                // The cache is used only when it belongs to the current generation, has been
                // written at least once (tick above zero) and is younger than the TTL; members are
                // taken from it only when contacts will be listed, so otherwise their load never
                // starts.
                if (_cachedGlobalCatalogGen == gen
                    && _cachedGlobalCatalogTickMs > 0
                    && catalogNow - _cachedGlobalCatalogTickMs < GlobalSearchCatalogTtlMs)
                {
                    cachedGlobalDiskDialogs = _cachedGlobalDiskDialogs;
                    if (searchChats)
                    {
                        cachedGlobalDiskMembers = _cachedGlobalDiskMembers;
                    }
                }
            }

            // Each load starts only on a cache miss; if dialogs are cached but members were never
            // cached, only the members are read from disk.
            var catalogDialogsTask = cachedGlobalDiskDialogs == null
                ? _storage.LoadAllCachedDialogsAsync(ct)
                : null;

            var membersTask = searchChats && cachedGlobalDiskMembers == null
                ? _storage.LoadAllCachedMembersAsync(ct)
                : null;

            var matchedLocalFtsHitsTask = searchMessages
                ? _storage.SearchMessagesAsync(
                    cleanQuery,
                    filterKind,
                    null,
                    beforeMs,
                    includeChats ? 200 : 60,
                    ct,
                    cleanSenderFilter,
                    beforeId)
                : null;

            // Capacity three matches the most tasks that can be pending.
            var pendingTasks = new List<Task>(3);
            if (catalogDialogsTask != null)
            {
                pendingTasks.Add(catalogDialogsTask);
            }
            if (membersTask != null)
            {
                pendingTasks.Add(membersTask);
            }
            if (matchedLocalFtsHitsTask != null)
            {
                pendingTasks.Add(matchedLocalFtsHitsTask);
            }

            if (pendingTasks.Count > 0)
            {
                // Awaiting all tasks together lets the disk reads and the message search run
                // concurrently, and a fault in any of them propagates from here.
                await Task.WhenAll(pendingTasks).ConfigureAwait(false);
            }
            // Cancellation is checked again because the tasks may have finished without observing
            // the token.
            ct.ThrowIfCancellationRequested();

            // The task is non-null exactly when no cached dialogs were found, and Result does not
            // block because WhenAll has already completed.
            var diskDialogs = cachedGlobalDiskDialogs ?? catalogDialogsTask!.Result;
            var diskMembers = searchChats
                ? cachedGlobalDiskMembers ?? membersTask!.Result
                : null;

            // The catalog is written back only when something was actually loaded and the session
            // generation has not moved since the search began.
            if ((catalogDialogsTask != null || membersTask != null) &&
                gen == Volatile.Read(ref _sessionGeneration))
            {
                lock (_globalSearchCacheLock)
                {
                    // A generation change discards both lists first, so members from an older
                    // session are never paired with newer dialogs; the timestamp is reset on every
                    // write-back, including one that only adds members.
                    if (_cachedGlobalCatalogGen != gen)
                    {
                        _cachedGlobalCatalogGen = gen;
                        _cachedGlobalDiskDialogs = null;
                        _cachedGlobalDiskMembers = null;
                    }

                    _cachedGlobalDiskDialogs = diskDialogs;
                    if (diskMembers != null)
                    {
                        _cachedGlobalDiskMembers = diskMembers;
                    }
                    _cachedGlobalCatalogTickMs = Environment.TickCount64;
                }
            }

            var projectDisplayMap = BuildProjectDisplayNameMap(projectsSnap);
            // All scope, deletion and title lookups below go through this merged map keyed by
            // thread id.
            var dialogMerged =
                MergeGlobalDialogsMap(dialogsSnap, diskDialogs, _auth.Username, dispName, true);

            // Authorization always applies first. An empty scope accepts everything authorized;
            // NON_PROJECT accepts direct messages and items with no project or that literal key;
            // any other scope rejects direct messages and project-less items and matches on
            // trimmed key, equivalent keys or equal display label, so a pf of " a.prj " matches
            // scope "A.prj".
            bool IsInSearchScope(string? pf, bool isDm)
            {
                if (!IsGlobalDialogOrHitAuthorized(pf, isDm, projectsSnap))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(cleanProject))
                {
                    return true;
                }

                if (string.Equals(cleanProject, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
                {
                    return isDm
                        || string.IsNullOrWhiteSpace(pf)
                        || string.Equals(pf, "NON_PROJECT", StringComparison.OrdinalIgnoreCase);
                }

                if (isDm || string.IsNullOrWhiteSpace(pf))
                {
                    return false;
                }

                return string.Equals(pf.Trim(), cleanProject, StringComparison.OrdinalIgnoreCase)
                    || AreProjectKeysEquivalent(pf, cleanProject)
                    || string.Equals(
                        ResolveProjectLabel(pf, projectDisplayMap),
                        ResolveProjectLabel(cleanProject, projectDisplayMap),
                        StringComparison.OrdinalIgnoreCase);
            }

            Dictionary<string, List<DiscussMessageItem>> historySnap;
            // In-memory history is scanned only on the first page, because paging requests rely on
            // the storage search with its beforeId cursor.
            if (searchMessages && includeChats)
            {
                historySnap = new Dictionary<string, List<DiscussMessageItem>>(
                    StringComparer.OrdinalIgnoreCase);
                lock (_historySync)
                {
                    foreach (var kvp in _historyCache)
                    {
                        // Empty threads are skipped, which also lets the project fallback below
                        // read the first message without an index error.
                        if (kvp.Value == null || kvp.Value.Count == 0)
                            continue;
                        var tid = kvp.Key;
                        dialogMerged.TryGetValue(tid, out var dlg);
                        // The __GENERAL__ dialog is exempt from deleted-dialog suppression, so its
                        // history stays searchable.
                        if (dlg != null
                            && !string.Equals(dlg.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase)
                            && ShouldSuppressDeletedDialog(dlg, out _))
                        {
                            continue;
                        }

                        // Without a known dialog, the thread identifier alone decides whether it
                        // is a direct message.
                        var directMessage = dlg?.EffectiveIsDirectMessage
                            ?? IsDirectThreadIdentifier(tid);
                        var pfForHit = dlg?.ProjectFile ?? kvp.Value[0].ProjectFile ?? string.Empty;
                        if (!IsInSearchScope(pfForHit, directMessage))
                        {
                            continue;
                        }

                        // The message list is copied while the history lock is held so later
                        // filtering works on a stable list.
                        historySnap[tid] = kvp.Value.ToList();
                    }
                }
            }
            else
            {
                historySnap = new Dictionary<string, List<DiscussMessageItem>>(
                    StringComparer.OrdinalIgnoreCase);
            }

            var dialogs = new List<DiscussDialogItem>();
            var members = new List<DiscussTeamMember>();
            var rawSearchHits = new List<DiscussSearchMessageHit>();

            if (searchChats)
            {
                // Contacts come from the global contact cache, session members and disk members
                // combined.
                var mergedMembers = MergeUniqueMembers(
                    globalContacts,
                    membersSnap,
                    diskMembers ?? Enumerable.Empty<DiscussTeamMember>());

                var mergedFilteredDialogs = FilterGlobalDialogs(
                    dialogMerged.Values.Where(d => IsInSearchScope(
                        d.ProjectFile, d.EffectiveIsDirectMessage)),
                    cleanQuery,
                    projectDisplayMap);

                dialogs = mergedFilteredDialogs;

                // Contacts appear only for an unscoped or NON_PROJECT search; choosing a specific
                // project lists dialogs but no people.
                members = string.IsNullOrWhiteSpace(cleanProject)
                          || string.Equals(cleanProject, "NON_PROJECT", StringComparison.OrdinalIgnoreCase)
                    ? FilterGlobalMembers(mergedMembers, _auth.Username, cleanQuery)
                    : new List<DiscussTeamMember>();
            }

            if (searchMessages)
            {
                // One key set spans both passes, so a message found in memory and again by the
                // storage search is reported once, with the in-memory hit kept; thread T with
                // server id 42 gives the key "id:T:42", and unsaved messages fall back to temp id
                // plus timestamp.
                var seenId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var pair in historySnap)
                {
                    ct.ThrowIfCancellationRequested();
                    var tid = pair.Key;
                    dialogMerged.TryGetValue(tid, out var dlg);
                    if (dlg != null
                        && !string.Equals(dlg.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase)
                        && ShouldSuppressDeletedDialog(dlg, out _))
                    {
                        continue;
                    }

                    var isDirect = dlg?.EffectiveIsDirectMessage ?? IsDirectThreadIdentifier(tid);
                    // The scope uses the dialog's project, falling back to the first message's
                    // project when no dialog is known, as in the snapshot pass.
                    var projectFileForScope = dlg?.ProjectFile ?? pair.Value[0].ProjectFile ?? string.Empty;
                    if (!IsInSearchScope(projectFileForScope, isDirect))
                    {
                        continue;
                    }

                    // For a thread missing from the merged map, a deletion tombstone also acts as
                    // a cutoff, and the later of the two wins; with cutoff 1000 a message at 900
                    // is skipped while one with CreatedAt 0 is kept.
                    var clearedCutoff = GetClearedCutoff(tid);
                    if (dlg == null
                        && _deletedDialogs.TryGetValue(tid, out var tomb))
                    {
                        clearedCutoff = Math.Max(clearedCutoff, tomb);
                    }

                    var hits = FilterThreadMessages(
                        pair.Value, cleanQuery, filterKind, beforeMs, cleanSenderFilter);
                    foreach (var hit in hits)
                    {
                        if (clearedCutoff > 0
                            && hit.Message.CreatedAt > 0
                            && hit.Message.CreatedAt <= clearedCutoff)
                        {
                            continue;
                        }

                        var msgKey = hit.Message.Id > 0
                            ? $"id:{tid}:{hit.Message.Id}"
                            : $"tmp:{tid}:{hit.Message.LocalTempId}:{hit.Message.CreatedAt}";
                        if (!seenId.Add(msgKey))
                        {
                            continue;
                        }

                        // The title is the dialog's title, otherwise the message's task id,
                        // otherwise the thread id; the peer is the dialog title only for a
                        // direct-message dialog, else the sender.
                        rawSearchHits.Add(new DiscussSearchMessageHit
                        {
                            Message = hit.Message,
                            ProjectFile = dlg?.ProjectFile ?? hit.Message.ProjectFile ?? string.Empty,
                            TaskId = dlg?.TaskId ?? hit.Message.TaskId ?? string.Empty,
                            TaskName = dlg != null
                                ? dlg.DisplayTitle
                                : string.IsNullOrWhiteSpace(hit.Message.TaskId)
                                    ? tid
                                    : hit.Message.TaskId,
                            Wbs = dlg?.Wbs ?? string.Empty,
                            IsDirectMessage = isDirect,
                            PeerName = dlg?.EffectiveIsDirectMessage == true
                                ? dlg.DisplayTitle
                                : hit.Message.Sender ?? string.Empty
                        });
                    }
                }

                // Replay persisted local-message hits from SQLite / native FTS5.
                if (matchedLocalFtsHitsTask != null)
                {
                    // The task has already completed under WhenAll, so reading Result does not
                    // block.
                    var matchedLocalFtsHits = matchedLocalFtsHitsTask.Result;

                    foreach (var ftsHit in matchedLocalFtsHits)
                    {
                        ct.ThrowIfCancellationRequested();

                        // The hit's own thread id is preferred over the message's; hits with
                        // neither are dropped because they cannot be scoped or grouped.
                        var tid = !string.IsNullOrWhiteSpace(ftsHit.ThreadId)
                            ? ftsHit.ThreadId
                            : ftsHit.Message.ThreadId;
                        if (string.IsNullOrWhiteSpace(tid))
                        {
                            continue;
                        }

                        dialogMerged.TryGetValue(tid, out var dlg);
                        if (dlg != null
                            && !string.Equals(dlg.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase)
                            && ShouldSuppressDeletedDialog(dlg, out _))
                        {
                            continue;
                        }

                        var isDirect = dlg?.EffectiveIsDirectMessage ?? IsDirectThreadIdentifier(tid);
                        // Unlike the in-memory pass, the project falls back to the message's own
                        // project when no dialog is known.
                        var scopedProject = dlg?.ProjectFile ?? ftsHit.Message.ProjectFile ?? string.Empty;
                        if (!IsInSearchScope(scopedProject, isDirect))
                        {
                            continue;
                        }

                        var clearedCutoff = GetClearedCutoff(tid);
                        if (dlg == null
                            && _deletedDialogs.TryGetValue(tid, out var tomb))
                        {
                            clearedCutoff = Math.Max(clearedCutoff, tomb);
                        }

                        if (clearedCutoff > 0
                            && ftsHit.Message.CreatedAt > 0
                            && ftsHit.Message.CreatedAt <= clearedCutoff)
                        {
                            continue;
                        }

                        // The sender filter is applied again to storage hits, so both passes
                        // follow the same sender rule.
                        if (!MatchesSenderFilter(ftsHit.Message, cleanSenderFilter))
                        {
                            continue;
                        }

                        var msgKey = ftsHit.Message.Id > 0
                            ? $"id:{tid}:{ftsHit.Message.Id}"
                            : $"tmp:{tid}:{ftsHit.Message.LocalTempId}:{ftsHit.Message.CreatedAt}";
                        if (!seenId.Add(msgKey))
                        {
                            continue;
                        }

                        // Storage hits also carry the translated text that matched, if any,
                        // alongside the message.
                        rawSearchHits.Add(new DiscussSearchMessageHit
                        {
                            Message = ftsHit.Message,
                            ProjectFile = scopedProject,
                            TaskId = dlg?.TaskId ?? ftsHit.Message.TaskId ?? string.Empty,
                            TaskName = dlg != null
                                ? dlg.DisplayTitle
                                : string.IsNullOrWhiteSpace(ftsHit.Message.TaskId)
                                    ? tid
                                    : ftsHit.Message.TaskId,
                            Wbs = dlg?.Wbs ?? string.Empty,
                            IsDirectMessage = isDirect,
                            PeerName = dlg?.EffectiveIsDirectMessage == true
                                ? dlg.DisplayTitle
                                : ftsHit.Message.Sender ?? string.Empty,
                            MatchedTranslatedText = ftsHit.MatchedTranslatedText
                        });
                    }
                }
            }

            // No item cap is applied while building sections; all hits of this page are grouped.
            var sections = BuildGlobalSearchSectionItemsCore(
                dialogs,
                members,
                rawSearchHits,
                cleanQuery,
                tab,
                projectDisplayMap,
                maxMessages: int.MaxValue);

            // TotalEstimate counts only this page's hits after scope, cutoff and de-duplication,
            // not every match in storage.
            return new GlobalSearchPageResult
            {
                Items = sections,
                RawMessageHits = rawSearchHits,
                TotalEstimate = rawSearchHits.Count
            };
        }
    }
}
