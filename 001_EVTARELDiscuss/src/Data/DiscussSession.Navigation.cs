/*
 * The navigation core of DiscussSession that the other partial files and the window call: opening a
 * conversation (cached rows at once, then the server's newest page), switching the sidebar between
 * the root list (projects and direct chats) and one project's topics, direct and saved-messages
 * chats, the task topics of a schedule task, unread navigation, the unread divider of the open
 * thread, read bookkeeping, the project inbox rows (previews, unread totals, quiet projects) and the
 * realtime project key.
 */
using System.Text.RegularExpressions;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession
{
    /// <summary>A project without unread messages and no message for this long sits under "quiet projects".</summary>
    private static readonly long QuietProjectAgeMs = (long)TimeSpan.FromDays(14).TotalMilliseconds;

    /// <summary>Builds the session with the default services on the calling thread's context (the window's).</summary>
    public DiscussSession() : this(SynchronizationContext.Current ?? new SynchronizationContext(), null!, null!, null!)
    {
    }

    /// <summary>The project context was switched (raised on the UI thread).</summary>
    public event EventHandler? RedmineContextChanged;

    /// <summary>Inside a project's topics (false at the root list of projects and direct chats).</summary>
    public bool IsInProjectScope => SelectedProject is { IsNonProjectScope: false };

    /// <summary>Unread messages over every project and direct chat (the window title shows it).</summary>
    public int TotalUnifiedUnreadCount { get; private set; }

    /// <summary>TotalUnifiedUnreadCount was recomputed to a new value (raised on the UI thread).</summary>
    public event EventHandler? InboxBadgeTotalsChanged;

    /// <summary>The open thread's loaded rows.</summary>
    private IList<DiscussMessageItem> HistoryMessages => ActiveMessages;

    /// <summary>The project a dialog belongs to: the "Individual" scope for direct chats, else its (authorized) project.</summary>
    public DiscussProjectItem ResolveProjectForDialog(DiscussDialogItem? dialog)
    {
        if (dialog == null) return SelectedProject!;
        bool direct = dialog.EffectiveIsDirectMessage || dialog.EffectiveIsSavedMessages;
        return ResolveOrCreateProjectForJumpLocked(direct ? "NON_PROJECT" : dialog.ProjectFile, direct);
    }

    /// <summary>A dialog stays open after a scope change when it belongs to the new scope (saved messages always do).</summary>
    public bool CanKeepDialogOpenInScope(DiscussDialogItem? dialog, DiscussProjectItem? project)
        => dialog != null && (project == null || dialog.EffectiveIsSavedMessages || DoesDialogBelongToProjectScope(dialog, project));

    /// <summary>The key the realtime project channel and the member/dialog lists use for the current scope.</summary>
    private string ResolveRealtimeProjectKey()
    {
        var p = SelectedProject;
        if (p == null) return string.IsNullOrWhiteSpace(_activeProjectKey) ? "NON_PROJECT" : _activeProjectKey;
        return p.IsNonProjectScope ? "NON_PROJECT" : p.EffectiveFileKey;
    }

    /// <summary>
    /// Shows a project's topics (or, for the "Individual" scope, the root list): the scope moves on,
    /// the open dialog stays only with preserveSelection and when it belongs there, and the dialogs
    /// and members of the scope are synced unless refreshList is false.
    /// </summary>
    public async Task SwitchProjectAsync(DiscussProjectItem? project, bool forceRefresh = false, bool refreshList = true,
        bool keepStatus = false, bool preserveSelection = false, bool isSwitchingScope = true)
    {
        if (project == null || _disposed || _authRejected) return;
        var keep = preserveSelection && CanKeepDialogOpenInScope(SelectedDialog, project) ? SelectedDialog : null;
        if (isSwitchingScope) Interlocked.Increment(ref _scopeSequence);
        SelectedProject = project;
        _activeProjectKey = project.EffectiveFileKey;
        _realtime.SetActiveProject(ResolveRealtimeProjectKey());
        if (keep == null && SelectedDialog != null && !CanKeepDialogOpenInScope(SelectedDialog, project))
            ClearSelectedDialog();
        if (!keepStatus) StatusChanged?.Invoke(this, project.IsNonProjectScope ? "Chats" : project.DisplayTitle);
        RebuildFilteredCollectionsOnUi();
        PostUi(() =>
        {
            SyncActiveProjectCardHighlightOnUi();
            HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
            RedmineContextChanged?.Invoke(this, EventArgs.Empty);
        });
        if (refreshList)
            await SyncAllAsync(false, 0, skipActiveThreadDeltaIfSameThread: keep != null, reuseRecentProjects: !forceRefresh).ConfigureAwait(false);
    }

    /// <summary>Back from a project's topics to the root list.</summary>
    public Task ExitProjectScopeAsync() => SwitchProjectAsync(ResolveOrCreateProjectForJumpLocked("NON_PROJECT", true));

    /// <summary>Closes the open conversation (the sidebar keeps its scope).</summary>
    public void ClearSelectedDialog()
    {
        _userDismissedActiveDialog = true;
        _selectedThreadId = string.Empty;
        SelectedDialog = null;
        ResetUnreadDividerStateForThread(string.Empty);
        ClearMessageSelection();
        PostUi(() =>
        {
            ActiveMessages.Clear();
            ApplyExclusiveSelectionOnUi();
            ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
            HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Opens a conversation: the scope follows the dialog, its cached rows show at once (memory, then
    /// the local store), the unread divider is placed before the first unread row, and then (unless
    /// loadCacheOnly) the newest server page is merged in. Reopening the open thread only reloads with
    /// forceReload. markThreadRead marks it read on the server.
    /// </summary>
    public async Task SelectDialogAsync(DiscussDialogItem? dialog, bool forceReload = false, bool loadCacheOnly = false,
        bool markThreadRead = true, bool forceScroll = false, bool allowOlderHistory = false, bool forceOlderHistory = false,
        bool clearUnreadIfViewingBottom = false)
    {
        var tid = dialog?.ThreadId?.Trim() ?? string.Empty;
        if (dialog == null || tid.Length == 0 || _disposed || _authRejected) return;
        bool same = string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase) && ReferenceEquals(SelectedDialog, dialog);
        if (same && !forceReload && !loadCacheOnly && ActiveMessages.Count > 0)
        {
            if (markThreadRead) MarkSelectedThreadRead();
            return;
        }
        int gen = Volatile.Read(ref _sessionGeneration);
        var project = ResolveProjectForDialog(dialog);
        if (project != null && !CanKeepDialogOpenInScope(dialog, SelectedProject))
            await SwitchProjectAsync(project, refreshList: false, keepStatus: true).ConfigureAwait(false);

        _userDismissedActiveDialog = false;
        _selectedThreadId = tid;
        SelectedDialog = dialog;
        _didSyncFreshPageForActiveThread = false;
        if (!same)
        {
            _openingUnreadCount = dialog.UnreadCount;
            ResetUnreadDividerStateForThread(string.Empty);
            ClearMessageSelection();
            ClearActiveThreadMentions();
        }

        List<DiscussMessageItem> rows;
        bool hasOlder;
        if (!TryGetHistorySnapshot(tid, out var cached) || cached == null || cached.Count == 0 || forceReload)
        {
            var local = await _storage.LoadHistoryPageWithCursorAsync(tid, 200).ConfigureAwait(false);
            rows = FilterClearedMessages(tid, local.Messages);
            hasOlder = local.HasMoreOlder;
            if (rows.Count > 0)
                lock (_historySync) SetHistoryLocked(tid, rows);
        }
        else
        {
            rows = cached;
            hasOlder = _hasMoreOlderByThread.TryGetValue(tid, out var o) && o;
        }
        if (gen != Volatile.Read(ref _sessionGeneration) || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase)) return;

        var snapshot = rows.ToList();
        int openingUnread = _openingUnreadCount;
        PostUi(() =>
        {
            if (_disposed || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase)) return;
            _isBulkReplacingMessages = true;
            try
            {
                ActiveMessages.Clear();
                SyncActiveMessagesInPlaceOnUi(snapshot, out _);
                PlaceUnreadDividerOnOpen(tid, openingUnread);
                RefreshAttachmentDownloadStates(ActiveMessages, true);
                RefreshActiveTimelinePresentationOnUi();
                ApplyExclusiveSelectionOnUi();
                ActiveDialogChanged?.Invoke(this, EventArgs.Empty);
                HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
                PinnedMessageChanged?.Invoke(this, tid);
                OlderMessagesAvailabilityChanged?.Invoke(this, hasOlder || allowOlderHistory || forceOlderHistory);
                NewerMessagesAvailabilityChanged?.Invoke(this, false);
                HistoricalSliceDetachedChanged?.Invoke(this, false);
            }
            finally
            {
                _isBulkReplacingMessages = false;
            }
        });

        if (!loadCacheOnly)
            await SyncActiveThreadDeltaAsync(dialog, updateReadState: markThreadRead).ConfigureAwait(false);
        else if (markThreadRead)
            MarkSelectedThreadRead();
        if (clearUnreadIfViewingBottom && dialog.UnreadCount > 0 && !HasActiveUnreadDivider)
            MarkSelectedThreadRead();
    }

    /// <summary>Puts the unread divider before the first of the last <paramref name="unread"/> incoming rows.</summary>
    private void PlaceUnreadDividerOnOpen(string tid, int unread)
    {
        if (unread <= 0 || _hasEvaluatedUnreadDivider) return;
        var incoming = ActiveMessages.Where(m => m is not null && m.IsEligibleForUnreadAnchor).ToList();
        if (incoming.Count == 0) return;
        var anchor = incoming[Math.Max(0, incoming.Count - unread)];
        _unreadDividerThreadId = tid;
        _unreadDividerAnchorKey = anchor.GetStableTimelineKey();
        _unreadDividerCount = Math.Min(unread, incoming.Count);
        _hasEvaluatedUnreadDivider = true;
        _hasScrolledToUnreadDividerForThread = false;
        _unreadDividerConsumedByActiveView = false;
    }

    /// <summary>
    /// Merges the server's newest page of a thread into its history (and the open view when it is
    /// the selected thread); with updateReadState the open thread is then marked read.
    /// </summary>
    private async Task SyncActiveThreadDeltaAsync(DiscussDialogItem? dialog, bool updateReadState = false, bool replaceWindowFromIdZero = false,
        bool ignoreNotificationMute = true, bool force = false)
    {
        var tid = dialog?.ThreadId?.Trim() ?? string.Empty;
        if (dialog == null || tid.Length == 0 || _disposed || _authRejected || !_auth.HasAnyToken) return;
        int gen = Volatile.Read(ref _sessionGeneration);
        try
        {
            var page = await _api.GetThreadMessagesPageAsync(tid, dialog.ProjectFile, dialog.TaskId, limit: 100).ConfigureAwait(false);
            if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected) return;
            if (page.ClearedAtMs > 0)
            {
                _clearedCutoffs.AddOrUpdate(tid, page.ClearedAtMs, (_, prev) => Math.Max(prev, page.ClearedAtMs));
                _ = _storage.SaveClearedCutoffAsync(tid, page.ClearedAtMs);
            }
            var cutoff = GetClearedCutoff(tid);
            List<DiscussMessageItem> merged;
            lock (_historySync)
            {
                var cached = !replaceWindowFromIdZero && _historyCache.TryGetValue(tid, out var c) ? c.ToList() : new List<DiscussMessageItem>();
                merged = MergeLatestPageWithCache(cached, page.Messages, cutoff);
                SetHistoryLocked(tid, merged);
                _hasMoreOlderByThread[tid] = page.HasMoreOlder || (_hasMoreOlderByThread.TryGetValue(tid, out var o) && o);
            }
            await _storage.MergeHistorySliceAsync(tid, merged, cutoff).ConfigureAwait(false);
            SyncPinsFromMessagesPage(tid, page, merged);
            if (!string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase)) return;
            _didSyncFreshPageForActiveThread = true;
            var snapshot = merged.ToList();
            PostUi(() =>
            {
                if (_disposed || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase)) return;
                SyncActiveMessagesInPlaceOnUi(snapshot, out _);
                PlaceUnreadDividerOnOpen(tid, _openingUnreadCount);
                RefreshAttachmentDownloadStates(ActiveMessages, true);
                RefreshActiveTimelinePresentationOnUi();
                HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
                if (updateReadState) MarkSelectedThreadRead();
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or System.Text.Json.JsonException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "sync_active_thread_delta", ex);
        }
    }

    /// <summary>The direct chat with a person (an existing one, or a new one that the first message creates), opened.</summary>
    public async Task OpenOrCreateDirectMessageAsync(DiscussTeamMember? member)
    {
        if (member == null || string.IsNullOrWhiteSpace(member.Username) || _disposed || _authRejected) return;
        if (member.IsSelf)
        {
            await OpenSavedMessagesAsync().ConfigureAwait(false);
            return;
        }
        var dialog = GetOrCreateDirectMessageDialog(member);
        RemoveDeletedMarkersForDialog(dialog);
        RebuildFilteredCollectionsOnUi();
        await SelectDialogAsync(dialog).ConfigureAwait(false);
    }

    /// <summary>The direct-chat dialog of a person: found by peer id or username, else a new "dm_low_high" dialog at the top.</summary>
    private DiscussDialogItem GetOrCreateDirectMessageDialog(DiscussTeamMember member)
    {
        lock (_collectionsSync)
        {
            var peer = member.Username.Trim().TrimStart('@');
            var existing = _allDialogs.FirstOrDefault(d => d.EffectiveIsDirectMessage && !d.EffectiveIsSavedMessages
                && ((member.Id > 0 && d.PeerId == member.Id) || string.Equals(d.PeerUsername?.Trim().TrimStart('@'), peer, StringComparison.OrdinalIgnoreCase)));
            if (existing != null) return existing;
            long me = ResolveCurrentUserIdLocked(_auth.Username);
            string tid = me > 0 && member.Id > 0
                ? $"dm_{Math.Min(me, member.Id)}_{Math.Max(me, member.Id)}"
                : "dm_" + string.Join("_", new[] { (_auth.Username ?? string.Empty).Trim().ToLowerInvariant(), peer.ToLowerInvariant() }.OrderBy(s => s, StringComparer.Ordinal));
            var dialog = new DiscussDialogItem
            {
                ThreadId = tid,
                ProjectFile = "NON_PROJECT",
                TaskId = "DM",
                TaskName = member.DisplayLabel,
                Wbs = "DM",
                IsDirectMessage = true,
                PeerUsername = peer,
                PeerDisplayName = member.DisplayLabel,
                PeerId = member.Id,
                IsPeerOnline = member.IsOnlineNow,
                LastMessageTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            dialog.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
            _allDialogs.Insert(0, dialog);
            return dialog;
        }
    }

    /// <summary>The user's own saved-messages chat ("dm_me_me"), created when it doesn't exist yet, opened.</summary>
    public async Task OpenSavedMessagesAsync()
    {
        if (_disposed || _authRejected) return;
        DiscussDialogItem dialog;
        lock (_collectionsSync)
        {
            var saved = _allDialogs.FirstOrDefault(d => d.EffectiveIsSavedMessages);
            if (saved == null)
            {
                var t = BuildSavedMessagesForwardTarget(null);
                saved = new DiscussDialogItem
                {
                    ThreadId = t.ThreadId, ProjectFile = "NON_PROJECT", TaskId = t.TaskId, TaskName = t.TaskName, Wbs = t.Wbs,
                    IsDirectMessage = true, IsSavedMessages = true, PeerUsername = _auth.Username ?? string.Empty,
                    LastMessageTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                saved.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
                _allDialogs.Insert(0, saved);
            }
            dialog = saved;
        }
        RemoveDeletedMarkersForDialog(dialog);
        RebuildFilteredCollectionsOnUi();
        await SelectDialogAsync(dialog).ConfigureAwait(false);
    }

    /// <summary>A saved-messages dialog still under the "saved_messages" stand-in id takes the canonical "dm_me_me" once the user id is known.</summary>
    private void CanonicalizeSavedMessagesDialogIfNeeded()
    {
        bool changed = false;
        lock (_collectionsSync)
        {
            long me = ResolveCurrentUserIdLocked(_auth.Username);
            if (me <= 0) return;
            var canonical = $"dm_{me}_{me}";
            foreach (var d in _allDialogs.Where(d => string.Equals(d.ThreadId, "saved_messages", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (_allDialogs.Any(x => string.Equals(x.ThreadId, canonical, StringComparison.OrdinalIgnoreCase))) _allDialogs.Remove(d);
                else { d.ThreadId = canonical; d.TaskId = me.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                changed = true;
            }
        }
        if (changed) RebuildFilteredCollectionsOnUi();
    }

    /// <summary>The user's id: from the signed-in session, else from the member list. Caller holds <c>_collectionsSync</c>.</summary>
    private long ResolveCurrentUserIdLocked(string? username)
    {
        if (_auth.UserId is > 0) return _auth.UserId.Value;
        var me = (username ?? string.Empty).Trim().TrimStart('@');
        var self = _allMembers.FirstOrDefault(m => m.IsSelf || string.Equals(m.Username?.Trim().TrimStart('@'), me, StringComparison.OrdinalIgnoreCase));
        return self?.Id ?? 0;
    }

    /// <summary>
    /// Opens the topic of a schedule task in its project: the existing dialog of the task, else a new
    /// topic dialog for it (the first message creates it on the server).
    /// </summary>
    public async Task ActivateOrSelectTaskAsync(string? projectFile, string? taskId, string? wbs, string? taskName, string? threadId = null, bool activateWhenRunning = false)
    {
        if (_disposed || _authRejected || string.IsNullOrWhiteSpace(projectFile)) return;
        var project = ResolveOrCreateProjectForJumpLocked(projectFile.Trim(), false);
        if (project == null || !IsAuthorizedProject(projectFile)) return;
        if (!IsSameProjectScope(SelectedProject!, project))
            await SwitchProjectAsync(project, refreshList: false, keepStatus: true).ConfigureAwait(false);
        var cleanTask = string.IsNullOrWhiteSpace(taskId) ? "GENERAL" : taskId.Trim();
        DiscussDialogItem? dialog;
        lock (_collectionsSync)
        {
            dialog = (!string.IsNullOrWhiteSpace(threadId) ? _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, threadId.Trim(), StringComparison.OrdinalIgnoreCase)) : null)
                ?? _allDialogs.FirstOrDefault(d => !d.EffectiveIsDirectMessage && DoesDialogMatchProjectKeys(d, projectFile)
                    && string.Equals(d.TaskId, cleanTask, StringComparison.OrdinalIgnoreCase));
            if (dialog == null && cleanTask.Equals("GENERAL", StringComparison.OrdinalIgnoreCase))
                dialog = ResolveGeneralDialogForProject(project);
            if (dialog == null)
            {
                dialog = new DiscussDialogItem
                {
                    ThreadId = !string.IsNullOrWhiteSpace(threadId) ? threadId.Trim() : $"thread_{project.EffectiveFileKey}_{cleanTask}",
                    ProjectFile = project.EffectiveFileKey,
                    TaskId = cleanTask,
                    TaskName = string.IsNullOrWhiteSpace(taskName) ? cleanTask : taskName.Trim(),
                    Wbs = wbs?.Trim() ?? string.Empty,
                    LastMessageTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                dialog.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
                _allDialogs.Insert(0, dialog);
            }
        }
        RemoveDeletedMarkersForDialog(dialog);
        RebuildFilteredCollectionsOnUi();
        await SelectDialogAsync(dialog).ConfigureAwait(false);
        if (activateWhenRunning && !string.IsNullOrWhiteSpace(taskId) && MsProjectProcessInspector.IsMsProjectRunningInCurrentSession())
            _ = SchedulerFocusIpcClient.FocusTaskAsync(project.EffectiveFileKey, taskId, wbs);
    }

    /// <summary>A chat found by global search opens through the search-hit router (scope switch, placeholder when unknown).</summary>
    private Task<bool> SwitchToRemoteSearchDialogFromServerAsync(DiscussDialogItem dialog, string? projectFile, CancellationToken ct)
        => ResolveGlobalSearchHitAsync(new GlobalSearchResultItem
        {
            Kind = GlobalSearchResultItemKind.Dialog, Dialog = dialog, ThreadId = dialog.ThreadId, ProjectFile = projectFile ?? dialog.ProjectFile,
            TaskId = dialog.TaskId, TaskName = dialog.TaskName, Wbs = dialog.Wbs, IsDirectMessage = dialog.EffectiveIsDirectMessage,
            PeerUsername = dialog.PeerUsername, TitleText = dialog.DisplayTitle
        }, ct);

    /// <summary>A message found by global search opens its thread around that message.</summary>
    private Task<bool> SwitchToRemoteSearchDialogAsync(DiscussSearchMessageHit hit, CancellationToken ct)
        => ResolveGlobalSearchHitAsync(new GlobalSearchResultItem
        {
            Kind = GlobalSearchResultItemKind.Message, Message = hit.Message, ThreadId = hit.Message?.ThreadId ?? string.Empty,
            ProjectFile = hit.ProjectFile, TaskId = hit.TaskId, TaskName = hit.TaskName, Wbs = hit.Wbs, IsDirectMessage = hit.IsDirectMessage,
            PeerUsername = hit.IsDirectMessage ? hit.PeerName : string.Empty, TitleText = hit.IsDirectMessage ? hit.PeerName : hit.TaskName
        }, ct);

    /// <summary>Opens the next (direction 1) or previous (-1) dialog of the list that has unread messages; null when none.</summary>
    public async Task<DiscussDialogItem?> SelectStrictNextUnreadDialogAsync(int direction)
    {
        var list = FilteredDialogs.ToList();
        int at = SelectedDialog == null ? -1 : list.IndexOf(SelectedDialog);
        for (int step = 1; step <= list.Count; step++)
        {
            int i = ((at + direction * step) % list.Count + list.Count) % list.Count;
            if (list[i].UnreadCount > 0 && !ReferenceEquals(list[i], SelectedDialog))
            {
                await SelectDialogAsync(list[i]).ConfigureAwait(false);
                return list[i];
            }
        }
        return null;
    }

    /// <summary>The next unread dialog, else simply the neighbouring one.</summary>
    public async Task SelectNextUnreadOrAdjacentDialogAsync(int direction)
    {
        if (await SelectStrictNextUnreadDialogAsync(direction).ConfigureAwait(false) != null) return;
        var list = FilteredDialogs.ToList();
        if (list.Count == 0) return;
        int at = SelectedDialog == null ? -1 : list.IndexOf(SelectedDialog);
        int next = Math.Clamp(at + direction, 0, list.Count - 1);
        if (next != at) await SelectDialogAsync(list[next]).ConfigureAwait(false);
    }

    /// <summary>The dialog a notification names: by thread id, else by project and task.</summary>
    private DiscussDialogItem? ResolveDialogForNotificationTarget(string? projectFile, string? taskId, string? threadId)
    {
        lock (_collectionsSync)
        {
            if (!string.IsNullOrWhiteSpace(threadId))
            {
                var byThread = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, threadId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (byThread != null) return byThread;
            }
            if (string.IsNullOrWhiteSpace(taskId)) return null;
            return _allDialogs.FirstOrDefault(d => string.Equals(d.TaskId, taskId.Trim(), StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(projectFile) || DoesDialogMatchProjectKeys(d, projectFile)
                    || (d.EffectiveIsDirectMessage && string.Equals(projectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))));
        }
    }

    /// <summary>"Mark as read" on a notification: the dialog's badge goes and the server is told, without opening it.</summary>
    public void MarkThreadReadFromNotification(string? projectFile, string? taskId, string? threadId)
    {
        var dialog = ResolveDialogForNotificationTarget(projectFile, taskId, threadId);
        if (dialog == null) return;
        PostUi(() =>
        {
            if (dialog.UnreadCount > 0) dialog.UnreadCount = 0;
            SyncActiveProjectSummaryFromDialogs();
            UpdateUnifiedUnreadTotalOnUi();
        });
        MarkThreadReadWithBookkeeping(dialog.ThreadId, dialog.LastMessageTime);
    }

    /// <summary>
    /// Remembers up to which message the thread was read locally and tells the server (at most once
    /// every 1.5 s per thread unless a newer message was read meanwhile).
    /// </summary>
    private void MarkThreadReadWithBookkeeping(string? threadId, long lastMessageTime)
    {
        var tid = threadId?.Trim() ?? string.Empty;
        if (tid.Length == 0 || _disposed || _authRejected || !_auth.HasAnyToken) return;
        long prev = _markedReadLastMsgTimeByThread.TryGetValue(tid, out var p) ? p : 0;
        if (lastMessageTime > 0) _markedReadLastMsgTimeByThread[tid] = Math.Max(prev, lastMessageTime);
        long now = Environment.TickCount64;
        if (lastMessageTime <= prev && _lastSelfReadSentTickByThread.TryGetValue(tid, out var last) && now - last < 1500) return;
        _lastSelfReadSentTickByThread[tid] = now;
        _ = _api.MarkThreadReadAsync(tid);
    }

    /// <summary>Drops the open thread's @mention jump list (its mentions were seen).</summary>
    private void ClearActiveThreadMentions()
    {
        bool had;
        lock (_collectionsSync)
        {
            had = _activeThreadUnreadMentions.Count > 0;
            _activeThreadUnreadMentions.Clear();
            _visitedMentionKeys.Clear();
        }
        if (had) UnreadMentionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The open thread's @mention jump list: its unread rows (from the unread divider on) that
    /// mention the signed-in user and were not jumped to yet.
    /// </summary>
    private void RefreshActiveThreadMentionsOnUi()
    {
        var me = (_auth.Username ?? string.Empty).Trim().TrimStart('@');
        var anchor = GetActiveUnreadAnchorMessage();
        var mention = new Regex(@"(?<!\w)@" + Regex.Escape(me) + @"(?!\w)", RegexOptions.IgnoreCase);
        lock (_collectionsSync)
        {
            var found = anchor == null || me.Length == 0 ? new List<DiscussMessageItem>()
                : ActiveMessages.Skip(ActiveMessages.IndexOf(anchor)).Where(m => m is not null && m.IsEligibleForUnreadAnchor
                    && !_visitedMentionKeys.Contains(m.GetStableTimelineKey()) && mention.IsMatch(m.Content ?? string.Empty)).ToList();
            if (_activeThreadUnreadMentions.SequenceEqual(found)) return;
            _activeThreadUnreadMentions.Clear();
            _activeThreadUnreadMentions.AddRange(found);
        }
        UnreadMentionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The open thread's next unread @mention, taken off the jump list; null when none is left.</summary>
    public DiscussMessageItem? TakeNextUnreadMention()
    {
        DiscussMessageItem next;
        lock (_collectionsSync)
        {
            if (_activeThreadUnreadMentions.Count == 0) return null;
            next = _activeThreadUnreadMentions[0];
            _activeThreadUnreadMentions.RemoveAt(0);
            _visitedMentionKeys.Add(next.GetStableTimelineKey());
        }
        UnreadMentionsChanged?.Invoke(this, EventArgs.Empty);
        return next;
    }

    /// <summary>The unread divider of the thread goes away (read elsewhere, or all marked read).</summary>
    private void DismissUnreadDividerForThread(string? threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId) || !string.Equals(_unreadDividerThreadId, threadId.Trim(), StringComparison.OrdinalIgnoreCase)) return;
        ResetUnreadDividerStateForThread(string.Empty);
    }

    /// <summary>Sets (or, with an empty key, clears) the divider anchor of the open thread.</summary>
    private void ResetUnreadDividerStateForThread(string anchorKey, int count = 0)
    {
        _unreadDividerThreadId = string.IsNullOrEmpty(anchorKey) ? string.Empty : _selectedThreadId;
        _unreadDividerAnchorKey = anchorKey ?? string.Empty;
        _unreadDividerCount = string.IsNullOrEmpty(anchorKey) ? 0 : Math.Max(0, count);
        _hasEvaluatedUnreadDivider = !string.IsNullOrEmpty(anchorKey);
        _hasScrolledToUnreadDividerForThread = false;
        _unreadDividerConsumedByActiveView = false;
    }

    /// <summary>The view has shown the divider's rows to the user.</summary>
    public void MarkActiveUnreadDividerConsumedByActiveView()
    {
        if (HasActiveUnreadDivider) _unreadDividerConsumedByActiveView = true;
    }

    /// <summary>The view scrolled the divider into place once.</summary>
    public void MarkUnreadDividerScrolledTo()
    {
        if (HasActiveUnreadDivider) _hasScrolledToUnreadDividerForThread = true;
    }

    /// <summary>Once the view has shown the unread rows, the divider goes and the thread is read.</summary>
    public void DismissUnreadDividerIfConsumed()
    {
        if (!IsUnreadDividerConsumedByActiveView) return;
        DismissUnreadDividerForThread(_selectedThreadId);
        RefreshActiveTimelinePresentationOnUi();
        MarkSelectedThreadRead();
    }

    /// <summary>The row the unread divider stands before, or null.</summary>
    public DiscussMessageItem? GetActiveUnreadAnchorMessage()
    {
        if (!HasActiveUnreadDivider) return null;
        var key = _unreadDividerAnchorKey;
        return ActiveMessages.FirstOrDefault(m => m is not null && string.Equals(m.GetStableTimelineKey(), key, StringComparison.Ordinal));
    }

    /// <summary>Sum of the unread badges of the projects and the direct chats, published on the UI thread.</summary>
    private void UpdateUnifiedUnreadTotalOnUi()
    {
        int total;
        lock (_collectionsSync)
        {
            total = _cachedProjects.Where(p => !p.IsNonProjectScope).Sum(p => Math.Max(0, p.UnreadCount))
                    + _allDialogs.Where(d => d.EffectiveIsDirectMessage && !d.EffectiveIsSavedMessages).Sum(d => Math.Max(0, d.UnreadCount));
        }
        if (total == TotalUnifiedUnreadCount) return;
        TotalUnifiedUnreadCount = total;
        InboxBadgeTotalsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The selected project's row shows the unread total and the newest message of its topics.</summary>
    private void SyncActiveProjectSummaryFromDialogs()
    {
        lock (_collectionsSync) SyncActiveProjectSummaryFromDialogsLocked();
        UpdateUnifiedUnreadTotalOnUi();
    }

    /// <summary>Caller holds <c>_collectionsSync</c>.</summary>
    private void SyncActiveProjectSummaryFromDialogsLocked()
    {
        var proj = SelectedProject;
        if (proj == null || proj.IsNonProjectScope) return;
        var topics = _allDialogs.Where(d => !d.EffectiveIsDirectMessage && DoesDialogBelongToProjectScope(d, proj)).ToList();
        if (topics.Count == 0) return;
        proj.UnreadCount = topics.Sum(d => Math.Max(0, d.UnreadCount));
        var latest = topics.OrderByDescending(d => d.LastMessageTime).First();
        if (latest.LastMessageTime > proj.LastMessageTime)
            proj.ApplyPreviewSnapshot(latest.ThreadId, latest.TaskId, latest.TaskName, latest.Wbs, latest.LastMessageSender,
                latest.LastMessagePreview, latest.LastMessageType, latest.LastMessageTime, false, null);
    }

    /// <summary>The projects' unread badges go to zero (one project, or all with a null key).</summary>
    private void MarkProjectReadInInboxOnUi(string? projectKey)
    {
        lock (_collectionsSync)
        {
            foreach (var p in _cachedProjects)
                if (projectKey == null || AreProjectKeysEquivalent(p.EffectiveFileKey, projectKey) || DoesProjectItemMatchFileKey(p, projectKey))
                    p.UnreadCount = 0;
        }
        UpdateUnifiedUnreadTotalOnUi();
    }

    /// <summary>Only the selected project's row is highlighted.</summary>
    private void SyncActiveProjectCardHighlightOnUi()
    {
        var selected = SelectedProject;
        foreach (var p in Projects)
            p.IsSelected = selected != null && !selected.IsNonProjectScope && IsSameProjectScope(p, selected);
    }

    /// <summary>
    /// The sidebar rows: inside a project its topics; at the root the active projects, then the
    /// "quiet projects" toggle (and those projects when expanded), then the direct chats. At the
    /// root the Direct pill leaves out the projects and the Unread pill those without unread messages.
    /// </summary>
    private void RebuildSidebarItemsOnUi()
    {
        var rows = new List<object>();
        if (IsInProjectScope)
        {
            rows.AddRange(FilteredDialogs);
        }
        else
        {
            long quietBefore = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - QuietProjectAgeMs;
            var projects = Projects.Where(p => !p.IsNonProjectScope && _activeFilter != DialogFilterKind.Direct
                    && (_activeFilter != DialogFilterKind.Unread || p.UnreadCount > 0))
                .OrderByDescending(p => p.LastMessageTime).ToList();
            var quiet = projects.Where(p => p.UnreadCount <= 0 && p.LastMessageTime < quietBefore).ToList();
            rows.AddRange(projects.Except(quiet));
            if (quiet.Count > 0)
            {
                rows.Add(new DiscussQuietProjectsToggleItem(quiet.Count, _isQuietProjectsExpanded));
                if (_isQuietProjectsExpanded) rows.AddRange(quiet.Select(p => new DiscussQuietProjectItem(p)));
            }
            rows.AddRange(FilteredDialogs.Where(d => d.EffectiveIsDirectMessage));
        }
        if (!SidebarItems.SequenceEqual(rows)) SidebarItems.ReplaceRange(rows);
        SyncActiveProjectCardHighlightOnUi();
        UpdateUnifiedUnreadTotalOnUi();
    }

    /// <summary>Shows or hides the quiet projects at the root list.</summary>
    public void ToggleQuietProjectsExpanded()
    {
        _isQuietProjectsExpanded = !_isQuietProjectsExpanded;
        PostUi(RebuildSidebarItemsOnUi);
    }

    /// <summary>A refreshed project list keeps the last-message preview the old rows had when the new ones come without one.</summary>
    private void PreserveProjectPreviewMetadataLocked(List<DiscussProjectItem> projects)
    {
        foreach (var p in projects)
        {
            if (p.LastMessageTime > 0) continue;
            var old = _cachedProjects.FirstOrDefault(o => string.Equals(o.EffectiveFileKey, p.EffectiveFileKey, StringComparison.OrdinalIgnoreCase));
            if (old == null || old.LastMessageTime <= 0) continue;
            p.ApplyPreviewSnapshot(old.LastThreadId, old.LastTaskId, old.LastTaskName, old.LastWbs, old.LastMessageSender,
                old.LastMessagePreview, old.LastMessageType, old.LastMessageTime, old.LastMessageIsSelf, old.UnreadCount);
        }
    }

    /// <summary>Refreshes every project row's newest message and unread count (at most every 10 s unless forced).</summary>
    private async Task RefreshProjectPreviewsAsync(bool forceRefresh = false)
    {
        long now = Environment.TickCount64;
        long last = Volatile.Read(ref _lastPreviewRefreshTickMs);
        if (!forceRefresh && last > 0 && now - last < 10_000) return;
        Volatile.Write(ref _lastPreviewRefreshTickMs, now);
        int gen = Volatile.Read(ref _sessionGeneration);
        var map = await _api.GetProjectPreviewsAsync().ConfigureAwait(false);
        if (map.Count == 0 || gen != Volatile.Read(ref _sessionGeneration) || _disposed) return;
        PostUi(() =>
        {
            lock (_collectionsSync)
            {
                foreach (var p in _cachedProjects.Where(p => !p.IsNonProjectScope))
                {
                    var key = (p.ScheduleFile ?? string.Empty).Replace('\\', '/').Trim('/');
                    if (!map.TryGetValue(key, out var v) && !map.TryGetValue("id:" + p.Id, out v)) continue;
                    if (v.Last is { } l)
                        p.ApplyPreviewSnapshot(l.ThreadId, l.TaskId, l.TaskName, l.Wbs, l.Sender, l.Content, l.MessageType, l.TimestampMs, l.IsSelf, v.UnreadCount);
                    else
                        p.UnreadCount = v.UnreadCount;
                }
            }
            if (!IsInProjectScope) RebuildSidebarItemsOnUi();
            else UpdateUnifiedUnreadTotalOnUi();
        });
    }

    /// <summary>A message in another project updates that project's row (newest message, unread count).</summary>
    private void OnRealtimeProjectInboxUpdated(object? sender, RealtimeProjectInboxUpdateEventArgs e)
    {
        if (_disposed || _authRejected || e == null || string.IsNullOrWhiteSpace(e.ProjectFile) || !IsAuthorizedProject(e.ProjectFile)) return;
        bool isSelf = string.Equals(e.Sender?.Trim().TrimStart('@'), (_auth.Username ?? string.Empty).Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase);
        int gen = Volatile.Read(ref _sessionGeneration);
        PostUi(() =>
        {
            if (!IsSessionGenerationValid(gen)) return;
            DiscussProjectItem? proj;
            lock (_collectionsSync) proj = FindAuthorizedProjectLocked(e.ProjectFile);
            if (proj == null || proj.IsNonProjectScope) return;
            bool openHere = string.Equals(_selectedThreadId, e.ThreadId, StringComparison.OrdinalIgnoreCase);
            proj.ApplyPreviewSnapshot(e.ThreadId, e.TaskId, e.TaskName, e.Wbs, e.Sender, e.Content, e.MessageType, e.TimestampMs, isSelf,
                isSelf || openHere ? null : proj.UnreadCount + 1);
            if (!IsInProjectScope) RebuildSidebarItemsOnUi();
            else UpdateUnifiedUnreadTotalOnUi();
        });
    }

    /// <summary>Stops a pending delayed save of the project list.</summary>
    private void CancelDebouncedSaveProjectsPersist()
    {
        var cts = Interlocked.Exchange(ref _projectsPersistDebounceCts, null);
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        cts?.Dispose();
    }
}
