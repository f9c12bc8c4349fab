/*
 * Keeps one session's view of chat data consistent with the projects its account may see. A
 * thread's project is resolved from the dialog list, then the history cache, then its id prefix or
 * channel, and the result decides whether incoming edits are applied at all. When an authoritative
 * project list arrives, cached schedule tasks, dialogs, history threads and on-disk scopes that
 * fall outside it are dropped. Edits are written to a cloned cache entry under the history lock,
 * and the bound UI objects are changed later on the UI thread, where a session generation check
 * discards stale work. Disk caches load concurrently and are applied only if generation, scope and
 * disposal state are unchanged. Schedule tasks live in a small LRU that never evicts the active
 * project while another entry remains.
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
        // ==================================================================
        // Authorization helpers
        // ==================================================================

        /// <summary>
        /// Resolves the owning project scope for a thread and authorizes it against this session's
        /// project list.
        /// </summary>
        private bool IsAuthorizedProjectOrChannelForThread(string threadId, string projectFile, string channel, out string resolvedProjectFile)
        {
            resolvedProjectFile = (projectFile ?? string.Empty).Trim();
            string cleanTid = (threadId ?? string.Empty).Trim();
            string ch = (channel ?? string.Empty).Trim();
            // An empty channel and the GLOBAL_CALLS channel both count as global, so they never
            // narrow the check to a single project.
            bool isGlobalChannel = string.IsNullOrWhiteSpace(ch) || string.Equals(ch, "GLOBAL_CALLS", StringComparison.Ordinal);

            // Resolution is tried first against the dialog list; direct messages and Saved
            // Messages return at once, and only on a global channel, with the resolved scope set
            // to NON_PROJECT.
            if (string.IsNullOrWhiteSpace(resolvedProjectFile) && !string.IsNullOrWhiteSpace(cleanTid))
            {
                lock (_collectionsSync)
                {
                    var dlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, cleanTid, StringComparison.OrdinalIgnoreCase));
                    if (dlg != null)
                    {
                        if (dlg.EffectiveIsDirectMessage || dlg.EffectiveIsSavedMessages)
                        {
                            resolvedProjectFile = "NON_PROJECT";
                            return isGlobalChannel;
                        }
                        resolvedProjectFile = dlg.ProjectFile ?? string.Empty;
                    }
                }
            }

            // The fallback takes the project from the first cached history message; threads with
            // no cached messages stay unresolved here.
            if (string.IsNullOrWhiteSpace(resolvedProjectFile) && !string.IsNullOrWhiteSpace(cleanTid))
            {
                lock (_historySync)
                {
                    if (_historyCache.TryGetValue(cleanTid, out var cached) && cached.Count > 0)
                        resolvedProjectFile = (cached[0].ProjectFile ?? string.Empty).Trim();
                }
            }

            // Non-project scopes (DMs, non-project threads, Saved Messages).
            if (string.Equals(resolvedProjectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(resolvedProjectFile, "INDIVIDUAL", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(cleanTid) && (
                    cleanTid.StartsWith("dm_",               StringComparison.OrdinalIgnoreCase) ||
                    cleanTid.StartsWith("thread_non_project_", StringComparison.OrdinalIgnoreCase) ||
                    cleanTid.StartsWith("saved_messages",    StringComparison.OrdinalIgnoreCase))))
            {
                // Non-project threads are recognised by resolved scope or by id prefix and are
                // allowed only on a global channel. For example, thread "dm_42" on channel "ProjA"
                // returns false even when ProjA is authorized.
                return isGlobalChannel;
            }

            // With no project found, a non-global channel is used as the project key itself:
            // thread unknown, channel "ProjA" authorized, gives resolvedProjectFile "ProjA" and
            // true.
            if (string.IsNullOrWhiteSpace(resolvedProjectFile))
            {
                if (!isGlobalChannel && IsAuthorizedProject(ch))
                {
                    resolvedProjectFile = ch;
                    return true;
                }
                return false;
            }

            if (!IsAuthorizedProject(resolvedProjectFile))
                return false;

            // A channel that names a project must be equivalent to the thread's project, so a
            // ProjA thread arriving on channel "ProjB" is rejected even when both are authorized.
            if (!isGlobalChannel)
                return AreProjectKeysEquivalent(ch, resolvedProjectFile);

            return true;
        }

        /// <summary>Applies a confirmed remote project list and prunes unauthorized local data.</summary>
        private async Task<List<DiscussProjectItem>> ApplyAuthoritativeProjectsAndPruneAsync(
            List<DiscussProjectItem> remoteProjects,
            int gen,
            long scopeSeq)
        {
            // The gen and scopeSeq arguments are not read here; the list built from the remote
            // projects replaces _cachedProjects wholesale.
            var projects = BuildProjectListWithIndividual(remoteProjects);

            // Every identifier a project can be stored under (file key, name, schedule file,
            // revision files) goes into this case-insensitive set, which is later handed to
            // storage to decide which on-disk scopes survive.
            var authorizedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_collectionsSync)
            {
                // Preview metadata is carried over from the old list into the new items before the
                // old list is cleared.
                PreserveProjectPreviewMetadataLocked(projects);
                _cachedProjects.Clear();
                _cachedProjects.AddRange(projects);

                foreach (var p in projects)
                {
                    // Non-project scopes contribute no keys, so storage pruning judges them by its
                    // own rules.
                    if (p == null || p.IsNonProjectScope) continue;

                    if (!string.IsNullOrWhiteSpace(p.EffectiveFileKey))
                        authorizedKeys.Add(p.EffectiveFileKey);
                    if (!string.IsNullOrWhiteSpace(p.Name))
                        authorizedKeys.Add(p.Name);
                    if (!string.IsNullOrWhiteSpace(p.ScheduleFile))
                        authorizedKeys.Add(p.ScheduleFile);

                    if (p.RevisionFiles != null)
                    {
                        foreach (var f in p.RevisionFiles)
                        {
                            if (!string.IsNullOrWhiteSpace(f))
                                authorizedKeys.Add(f);
                        }
                    }
                }
            }

            // The key list is copied with ToList so entries can be removed while iterating; the
            // remote-hydration tick for a key is dropped together with its task list.
            foreach (var pKey in _scheduleTasksCache.Keys.ToList())
            {
                if (!IsAuthorizedProject(pKey))
                {
                    _scheduleTasksCache.TryRemove(pKey, out _);
                    _scheduleTasksLastRemoteHydratedTick.TryRemove(pKey, out _);
                }
            }

            lock (_collectionsSync)
            {
                // Direct messages and Saved Messages are always kept, and null entries are kept
                // too, because the predicate requires a non-null dialog.
                _allDialogs.RemoveAll(d => d != null &&
                    !d.EffectiveIsDirectMessage &&
                    !d.EffectiveIsSavedMessages &&
                    !IsAuthorizedProject(d.ProjectFile));
            }

            lock (_historySync)
            {
                // A history thread is judged by the project on its first message. Threads with a
                // non-project prefix, an empty list, a blank project or NON_PROJECT are left in
                // place.
                foreach (var k in _historyCache.Keys.ToList())
                {
                    if (k.StartsWith("dm_",                StringComparison.OrdinalIgnoreCase)) continue;
                    if (k.StartsWith("thread_non_project_", StringComparison.OrdinalIgnoreCase)) continue;
                    if (k.StartsWith("saved_messages",     StringComparison.OrdinalIgnoreCase)) continue;

                    if (_historyCache.TryGetValue(k, out var cached) && cached.Count > 0)
                    {
                        var pFile = cached[0].ProjectFile;
                        if (!string.IsNullOrWhiteSpace(pFile) &&
                            !string.Equals(pFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase) &&
                            !IsAuthorizedProject(pFile))
                        {
                            _historyCache.Remove(k);
                        }
                    }
                }
            }

            // The readiness source is read with Volatile because it may be swapped elsewhere;
            // TrySetResult does nothing if it has already completed.
            Volatile.Read(ref _hydrationReadyTcs).TrySetResult(true);

            // Search caches are cleared because pruned threads must stop showing up in results;
            // the project list is saved before disk scopes are pruned against the key set.
            InvalidateGlobalSearchCaches();
            await _storage.SaveProjectsAsync(projects).ConfigureAwait(false);
            await _storage.PruneUnauthorizedProjectScopesAsync(authorizedKeys).ConfigureAwait(false);

            return projects;
        }

        // ==================================================================
        // Realtime message edit.
        // ==================================================================

        /// <summary>
        /// Applies a remote message edit into the in-memory cache and persistence.
        /// </summary>
        private void HandleRealtimeMessageEditedCore(RealtimeMessageEventArgs e)
        {
            // Edits are ignored after disposal, while authentication is rejected or paused, when
            // no token is present, or when the event carries no message.
            if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e?.Message == null) return;
            // The generation is captured now, so work posted to the UI or run in the background
            // can detect that the session changed in between and stop.
            int sessionGen = Volatile.Read(ref _sessionGeneration);

            var updated = e.Message;
            // The message's own thread id is preferred over the event's, and messages without a
            // positive id are dropped.
            var tid = !string.IsNullOrWhiteSpace(updated.ThreadId) ? updated.ThreadId : e.ThreadId;
            if (string.IsNullOrWhiteSpace(tid) || updated.Id <= 0) return;

            // A remote edit modifies the global search text for this thread.
            InvalidateGlobalSearchCaches();

            // The event's project wins over the message's, and an unauthorized result stops the
            // edit before it reaches any cache.
            var scopeProject = !string.IsNullOrWhiteSpace(e.ProjectFile)
                ? e.ProjectFile
                : updated.ProjectFile;

            if (!IsAuthorizedProjectOrChannelForThread(tid, scopeProject, e.Channel, out var resolvedProjectFile))
                return;

            DiscussMessageItem target = null;
            DiscussMessageItem replacement = null;
            bool updateSummary = false;

            lock (_historySync)
            {
                if (_historyCache.TryGetValue(tid, out var cached))
                {
                    // An edit is applied only to a live message, and only when it is not older
                    // than what is cached. A missing timestamp on either side always applies; an
                    // incoming time earlier than the cached EditedAt is skipped as stale.
                    target = cached.FirstOrDefault(m => m.Id == updated.Id);
                    if (target != null && !target.IsDeleted &&
                        (!updated.EditedAt.HasValue || !target.EditedAt.HasValue || updated.EditedAt.Value >= target.EditedAt.Value))
                    {
                        // The dialog summary shows the thread's last message, so it needs
                        // refreshing only when the edited message is the final cache entry.
                        updateSummary = ReferenceEquals(target, cached[cached.Count - 1]);
                        TouchHistoryLruLocked(tid);

                        DiscussMessageItem cloned = null;
                        try
                        {
                            // A JSON round trip gives the cache a separate object, leaving target
                            // for the UI thread to mutate later; if serialization throws, the
                            // incoming message object is used in its place.
                            cloned = System.Text.Json.JsonSerializer.Deserialize<DiscussMessageItem>(
                                System.Text.Json.JsonSerializer.Serialize(target));
                        }
                        catch (Exception jsonEx)
                        {
                            DiscussDiagnosticLogger.TraceSwallowed("session", "handle_realtime_message_edited_core_json", jsonEx);
                        }

                        if (cloned == null)
                            cloned = updated;

                        cloned.ThreadId = tid;
                        // A blank project on the copy is filled from the cached original so the
                        // thread keeps its scope.
                        if (string.IsNullOrWhiteSpace(cloned.ProjectFile))
                            cloned.ProjectFile = target.ProjectFile;

                        cloned.Content = updated.Content;
                        // Content is assigned before the clear calls, so the translation and link
                        // preview are compared against the new text.
                        cloned.ClearTranslationIfSourceChanged();
                        cloned.ClearLinkPreviewIfUrlChanged();
                        cloned.IsEdited = true;
                        cloned.EditedAt = updated.EditedAt;

                        replacement = cloned;
                        var idx = cached.IndexOf(target);
                        // The cache slot is replaced in place, keeping the message's position in
                        // the thread.
                        if (idx >= 0) cached[idx] = cloned;
                    }
                }
            }

            // When the message was cached but was deleted or the edit was stale, replacement stays
            // null and neither branch runs.
            if (target != null && replacement != null)
            {
                DiscussDialogItem dlg = null;
                if (updateSummary)
                {
                    lock (_collectionsSync)
                    {
                        // The dialog is looked up under the collections lock, outside the history
                        // lock, and is touched only later on the UI thread.
                        dlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
                    }
                }

                var targetCopy = target;
                // The original target is updated on the UI thread, which is why the cache holds a
                // clone; any other ActiveMessages instance with the same id gets the same changes.
                PostUi(() =>
                {
                    if (!IsSessionGenerationValid(sessionGen)) return;
                    targetCopy.Content = updated.Content;
                    targetCopy.ClearTranslationIfSourceChanged();
                    targetCopy.ClearLinkPreviewIfUrlChanged();
                    targetCopy.IsEdited = true;
                    targetCopy.EditedAt = updated.EditedAt;

                    foreach (var msg in ActiveMessages)
                    {
                        if (msg.Id == updated.Id && !ReferenceEquals(msg, targetCopy))
                        {
                            msg.Content = updated.Content;
                            msg.ClearTranslationIfSourceChanged();
                            msg.ClearLinkPreviewIfUrlChanged();
                            msg.IsEdited = true;
                            msg.EditedAt = updated.EditedAt;
                        }
                    }

                    if (dlg != null)
                        ApplyMessageToDialogSummary(dlg, targetCopy, false);

                    // Translation state and link previews are refreshed only for the selected
                    // thread, and a preview fetch starts only when the edited, undeleted text
                    // contains a previewable URL.
                    if (string.Equals(tid, _selectedThreadId, StringComparison.OrdinalIgnoreCase))
                    {
                        RaiseAutoTranslateStateChanged(tid, false, "");
                        if (!targetCopy.IsDeleted && LinkPreviewService.ExtractPreviewableUrl(targetCopy) != null)
                            EnsureLinkPreviewsForMessagesAsync(tid, new[] { targetCopy });
                    }
                });

                // Persists the cloned copy with editOnly set.
                _storage.UpsertMessagesAsync(tid, new[] { replacement }, appendAtTail: false);
            }
            else if (target == null)
            {
                // A message that is not in memory is patched on disk instead. The same staleness
                // and deletion rules apply, and the generation is checked both before and after
                // the load.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (!IsSessionGenerationValid(sessionGen)) return;
                        var cachedMsg = await _storage.LoadCachedMessageByIdAsync(tid, updated.Id).ConfigureAwait(false);
                        if (cachedMsg != null && !cachedMsg.IsDeleted &&
                            (!updated.EditedAt.HasValue || !cachedMsg.EditedAt.HasValue || updated.EditedAt.Value >= cachedMsg.EditedAt.Value))
                        {
                            if (IsSessionGenerationValid(sessionGen))
                            {
                                cachedMsg.Content = updated.Content;
                                cachedMsg.ClearTranslationIfSourceChanged();
                                cachedMsg.ClearLinkPreviewIfUrlChanged();
                                cachedMsg.IsEdited = true;
                                cachedMsg.EditedAt = updated.EditedAt;
                                await _storage.UpsertMessagesAsync(tid, new[] { cachedMsg }, appendAtTail: false).ConfigureAwait(false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "handle_realtime_message_edited_core", ex);
                    }
                });
            }
        }

        // ==================================================================
        // HydrateSecondaryDiskCachesAsync
        // ==================================================================

        private async Task HydrateSecondaryDiskCachesAsync(int gen, long scopeSeq, DiscussProjectItem initialProject, string scope)
        {
            bool syncsStarted = false;
            try
            {
                // All five stores start loading before any await, so they run concurrently.
                var bookmarksTask = _storage.LoadBookmarkedMessageKeysAsync();
                var pinnedTask = _storage.LoadPinnedMessagesAsync();
                var downloadedTask = _storage.LoadDownloadedFilesAsync();
                var translationsTask = _storage.LoadTranslationsAsync();
                var linkPreviewsTask = _storage.LoadLinkPreviewsAsync();
                // Schedule tasks load only for a real project scope; otherwise the task stays null
                // and is skipped.
                Task<List<ScheduleTaskOption>> tasksTask = (initialProject != null && !initialProject.IsNonProjectScope) ?
                    _storage.LoadScheduleTasksAsync(scope) : null;

                await Task.WhenAll(bookmarksTask, pinnedTask, downloadedTask, translationsTask, linkPreviewsTask).ConfigureAwait(false);
                var tasksRes = tasksTask != null ? await tasksTask.ConfigureAwait(false) : null;

                // Results are thrown away if the session generation or the scope sequence moved
                // while loading, or the session was disposed, so an old scope never fills the new
                // caches.
                if (gen != Volatile.Read(ref _sessionGeneration) || scopeSeq != Volatile.Read(ref _scopeSequence) || _disposed) return;

                // Result does not block here because WhenAll has already completed these tasks.
                var bookmarksRes = bookmarksTask.Result;
                var pinnedRes = pinnedTask.Result;
                var downloadedRes = downloadedTask.Result;
                var translationsRes = translationsTask.Result;
                var linkPreviewsRes = linkPreviewsTask.Result;

                foreach (var kv in bookmarksRes)
                    _bookmarkedMessages[kv.Key] = kv.Value;

                var selectedTid = _selectedThreadId;
                foreach (var kv in pinnedRes)
                {
                    var cleaned = new List<PinnedThreadMessageRecord>(3);
                    // Thumbnails are requested only for pins in the currently selected thread, at
                    // 720 pixels wide.
                    bool isVisible = !string.IsNullOrWhiteSpace(selectedTid) &&
                                     string.Equals(kv.Key, selectedTid, StringComparison.OrdinalIgnoreCase);
                    foreach (var rec in kv.Value)
                    {
                        // Records with no positive id, deleted messages and repeated ids are
                        // skipped, and the first occurrence of each id is kept.
                        if (rec == null || rec.MessageId <= 0) continue;
                        if (rec.Message?.IsDeleted == true) continue;
                        if (cleaned.Any(x => x.MessageId == rec.MessageId)) continue;
                        cleaned.Add(rec);

                        if (isVisible && rec.Message != null && rec.Message.IsVisualMedia)
                            HydrateThumbnailIfNeeded(rec.Message, forceRestart: false, maxDisplayWidth: 720);
                    }

                    // At most three pins are kept, and the earliest are dropped. Five valid
                    // records lose the first two and keep the last three.
                    if (cleaned.Count > 3)
                        cleaned.RemoveRange(0, cleaned.Count - 3);

                    if (cleaned.Count > 0)
                        _pinnedMessages[kv.Key] = cleaned;
                }

                foreach (var kv in downloadedRes)
                {
                    // Downloads with a blank path, translations without text and link previews
                    // without a URL are not loaded into memory.
                    if (!string.IsNullOrWhiteSpace(kv.Value))
                        _downloadedFiles[kv.Key] = kv.Value;
                }

                foreach (var kv in translationsRes)
                {
                    if (kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.TranslatedText))
                        _translationCache[kv.Key] = kv.Value;
                }

                foreach (var kv in linkPreviewsRes)
                {
                    if (kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.Url))
                        _linkPreviewCache[kv.Key] = kv.Value;
                }

                if (tasksRes != null && tasksRes.Count > 0)
                    CacheScheduleTasks(scope, tasksRes);

                // Bookmark flags are applied to every cached history message under the history
                // lock, then to the visible messages on the UI thread.
                if (bookmarksRes.Count > 0)
                {
                    lock (_historySync)
                    {
                        foreach (var thread in _historyCache.Values)
                        {
                            foreach (var m in thread)
                                ApplyBookmarkStateToMessage(m);
                        }
                    }
                }

                PostUi(() =>
                {
                    // The UI callback checks the generation and disposal again, because the
                    // session may change before the dispatcher runs it.
                    if (gen != Volatile.Read(ref _sessionGeneration) || _disposed) return;

                    if (bookmarksRes.Count > 0)
                    {
                        foreach (var msg in ActiveMessages)
                            ApplyBookmarkStateToMessage(msg);
                    }

                    ApplyPinStatesOnUi();
                    PinnedMessageChanged?.Invoke(this, null);

                    // Attachment download states are refreshed with force only when some
                    // downloaded files are known.
                    if (_downloadedFiles.Count > 0)
                        RefreshAttachmentDownloadStates(ActiveMessages);
                });

                // Draft and mute syncs start after the disk caches have been applied, or after a
                // failed load.
                syncsStarted = true;
                SyncRemoteDraftsInBackgroundAsync(gen);
                SyncCloudMutesInBackgroundAsync(gen, false);
            }
            catch (OperationCanceledException cancelEx)
            {
                // Cancellation is traced; any other failure is traced too, the session keeps
                // whatever was already cached and the background syncs still start.
                DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_secondary_disk_caches_async_dispatch", cancelEx);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "hydrate_secondary_disk_caches_async", ex);
                if (!syncsStarted && gen == Volatile.Read(ref _sessionGeneration) && scopeSeq == Volatile.Read(ref _scopeSequence) && !_disposed)
                {
                    SyncRemoteDraftsInBackgroundAsync(gen);
                    SyncCloudMutesInBackgroundAsync(gen, false);
                }
            }
        }

        // ==================================================================
        // LRU helpers for _scheduleTasksCache.
        // ==================================================================

        internal void CacheScheduleTasks(string projectKey, List<ScheduleTaskOption> tasks)
        {
            if (string.IsNullOrWhiteSpace(projectKey) || tasks == null)
                return;

            // Keys are stored trimmed, so " ProjA " and "ProjA" share one cache entry.
            var normalized = projectKey.Trim();

            // The dictionary is written outside the LRU lock; the list order is maintained under
            // the lock.
            _scheduleTasksCache[normalized] = tasks;

            lock (_scheduleTasksLruLock)
            {
                // Every node matching the key case-insensitively is removed before the key is
                // appended, so the tail always holds the most recently used project.
                var node = _scheduleTasksLru.First;
                while (node != null)
                {
                    var next = node.Next;
                    if (string.Equals(node.Value, normalized, StringComparison.OrdinalIgnoreCase))
                        _scheduleTasksLru.Remove(node);

                    node = next;
                }

                _scheduleTasksLru.AddLast(normalized);

                var activeProject = _activeProjectKey ?? string.Empty;
                // Eviction runs while more than eight lists are cached and starts from the head,
                // the least recently used entry.
                while (_scheduleTasksCache.Count > 8 && _scheduleTasksLru.Count > 0)
                {
                    var evictionCandidate = _scheduleTasksLru.First;
                    // The active project is skipped unless it is the last node left. With nine
                    // entries and the active project at the head, the second node is evicted.
                    while (evictionCandidate != null &&
                            _scheduleTasksLru.Count > 1 &&
                            !string.IsNullOrWhiteSpace(activeProject) &&
                            AreProjectKeysEquivalent(evictionCandidate.Value, activeProject))
                    {
                        evictionCandidate = evictionCandidate.Next;
                    }

                    // If every remaining candidate matches the active project, eviction stops and
                    // the cache may stay above eight.
                    if (evictionCandidate == null)
                        break;

                    var victim = evictionCandidate.Value;
                    _scheduleTasksLru.Remove(evictionCandidate);
                    _scheduleTasksCache.TryRemove(victim, out _);
                    _scheduleTasksLastRemoteHydratedTick.TryRemove(victim, out _);
                }
            }
        }

        /// <summary>
        /// Tests use this to check whether a key is still present after eviction or pruning.
        /// </summary>
        internal bool HasCachedScheduleTasksForTests(string projectKey)
            => _scheduleTasksCache.ContainsKey(projectKey);

        private bool TryGetCachedScheduleTasks(string projectKey, out List<ScheduleTaskOption> tasks)
        {
            // A missing key and a stored null list both count as a miss and leave the LRU order
            // untouched.
            if (!_scheduleTasksCache.TryGetValue(projectKey, out tasks) || tasks == null)
                return false;

            lock (_scheduleTasksLruLock)
            {
                var node = _scheduleTasksLru.First;
                while (node != null)
                {
                    // A hit moves the matching node to the tail, marking it most recently used;
                    // the key is matched as given, without trimming.
                    if (string.Equals(node.Value, projectKey, StringComparison.OrdinalIgnoreCase))
                    {
                        _scheduleTasksLru.Remove(node);
                        _scheduleTasksLru.AddLast(node);
                        break;
                    }

                    node = node.Next;
                }
            }

            return true;
        }

        private void ClearScheduleTasksRamCache()
        {
            // Clears cached lists, hydration ticks, in-flight fetches and the LRU list together,
            // so that no order or fetch entry outlives its cached data.
            _scheduleTasksCache.Clear();
            _scheduleTasksLastRemoteHydratedTick.Clear();
            _scheduleTasksInFlightFetches.Clear();
            lock (_scheduleTasksLruLock)
            {
                _scheduleTasksLru.Clear();
            }
        }
    }
}
