/*
 * Keeps message reminders in step between local storage and the cloud, and builds the list of
 * places a message can be forwarded to. Each reminder change is written locally and raised to the
 * UI first, then pushed to the cloud in a fire-and-forget task whose answer is merged back through
 * ReconcileCloudRemindersAsync. Cloud work is dropped when the session generation or account key
 * read at the start no longer matches, so a sign-out or account switch cannot write into the wrong
 * store. Forward targets are built from snapshots taken under _collectionsSync, always listing
 * Saved Messages first, then dialogs, then teammates, with thread and peer sets removing repeats.
 * Forward drafts are held per target thread under _forwardDraftSync.
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using System.IO;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Runs at most one reminder sync at a time. An incremental pull asks only for changes since
    /// the stored high-water mark. A full pull also pushes local reminders that the cloud does not
    /// have. Failures are swallowed so a background sync never throws to its caller.
    /// </summary>
    public async Task SyncRemindersFromCloudAsync(bool fullPull = false, CancellationToken ct = default)
    {
        // No cloud call is made while disposed, rejected, paused for re-auth or without any token.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken) return;

        // The generation and account key are read before any await, so every later step can tell
        // whether the session changed while a call was in flight.
        var sessionGen = Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        // Acts as a single-flight gate: a second caller finds the flag at 1 and returns at once
        // without queuing. The flag is only reset in the finally block below, which also runs on
        // every early return inside the try.
        if (Interlocked.CompareExchange(ref _syncingRemindersFlag, 1, 0) != 0) return;

        try
        {
            // Zero means everything. A missing, unparsable or non-positive meta value leaves it at
            // zero, so the incremental branch then asks for the whole set.
            var sinceMs = 0L;
            if (!fullPull)
            {
                var meta = await _storage.GetMetaAsync(RemindersLastSyncMetaKey).ConfigureAwait(false);
                if (long.TryParse(meta, out var m) && m > 0) sinceMs = m;
            }

            if (fullPull)
            {
                // The local set is read before the remote fetch, so only reminders that existed
                // locally before this pull count as candidates to push.
                var localBefore = await _storage.LoadActiveMessageRemindersAsync(200).ConfigureAwait(false);
                var remoteSnapshot = await _api.FetchMessageRemindersAsync(0L, true, 200, ct).ConfigureAwait(false);
                // A result fetched for a previous session or another account is thrown away, not
                // merged.
                if (!IsSessionGenerationValid(sessionGen) || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                    return;

                if (remoteSnapshot.Count > 0)
                {
                    // The reconcile returns the newest updated time it saw, and that value becomes
                    // the next incremental starting point. For example, if the newest merged
                    // reminder has UpdatedUtcMs 1700000000500, the next incremental call asks from
                    // that value.
                    var maxUpdated = await _storage.ReconcileCloudRemindersAsync(remoteSnapshot).ConfigureAwait(false);
                    if (maxUpdated > 0 && IsSessionGenerationValid(sessionGen))
                        await _storage.SetMetaAsync(RemindersLastSyncMetaKey, maxUpdated.ToString()).ConfigureAwait(false);
                }

                // Ids are compared ignoring case, so a local "AB1" and a remote "ab1" count as the
                // same reminder and are not pushed again.
                var remoteIds = new HashSet<string>(remoteSnapshot.Select(r => r.Id), StringComparer.OrdinalIgnoreCase);
                foreach (var local in localBefore)
                {
                    if (!IsSessionGenerationValid(sessionGen)) return;
                    if (remoteIds.Contains(local.Id)) continue;
                    // Each missing reminder is pushed one at a time. When a push returns null,
                    // that reminder is skipped and the loop goes on with the rest.
                    var pushed = await _api.UpsertReminderAsync(local, ct).ConfigureAwait(false);
                    if (pushed is null || !IsSessionGenerationValid(sessionGen) || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                        continue;
                    // The server's copy of a pushed reminder is merged back so local rows take on
                    // the server's fields.
                    await _storage.ReconcileCloudRemindersAsync(new[] { pushed }).ConfigureAwait(false);
                }
            }
            else
            {
                var remote = await _api.FetchMessageRemindersAsync(sinceMs, true, 200, ct).ConfigureAwait(false);
                if (!IsSessionGenerationValid(sessionGen) || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                    return;

                if (remote.Count > 0)
                {
                    var maxUpdated = await _storage.ReconcileCloudRemindersAsync(remote).ConfigureAwait(false);
                    if (maxUpdated > 0 && IsSessionGenerationValid(sessionGen))
                        await _storage.SetMetaAsync(RemindersLastSyncMetaKey, maxUpdated.ToString()).ConfigureAwait(false);
                }
            }

            // The UI hears about the change only if the session is still the one that started the
            // sync. Otherwise it stays silent.
            if (IsSessionGenerationValid(sessionGen))
                RaiseRemindersChangedOnUi();
        }
        catch (Exception)
        {
        }
        finally
        {
            Interlocked.Exchange(ref _syncingRemindersFlag, 0);
        }
    }

    /// <summary>
    /// Saves a reminder locally straight away and raises the change, then sends it to the cloud in
    /// the background. A reminder without an Id or ThreadId is ignored entirely.
    /// </summary>
    public async Task UpsertReminderAsync(DiscussMessageReminder reminder)
    {
        if (reminder is null || string.IsNullOrWhiteSpace(reminder.Id) || string.IsNullOrWhiteSpace(reminder.ThreadId))
            return;

        var sessionGen = Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A missing creation time is filled with now. The update time is never moved backwards, so
        // a stamp that is already in the future is kept.
        if (reminder.CreatedUtcMs <= 0) reminder.CreatedUtcMs = nowMs;
        reminder.UpdatedUtcMs = Math.Max(nowMs, reminder.UpdatedUtcMs);

        await _storage.UpsertMessageReminderAsync(reminder).ConfigureAwait(false);
        RaiseRemindersChangedOnUi();

        // Signed-out or paused sessions keep the local change only and skip the background push.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken) return;

        _ = Task.Run(async () =>
        {
            try
            {
                if (!IsSessionGenerationValid(sessionGen)) return;
                var canonical = await _api.UpsertReminderAsync(reminder).ConfigureAwait(false);
                // The cloud's canonical copy is dropped if it is null, or if the session or
                // account changed while the call was in flight.
                if (canonical is null
                    || !IsSessionGenerationValid(sessionGen)
                    || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                    return;
                await _storage.ReconcileCloudRemindersAsync(new[] { canonical }).ConfigureAwait(false);
                RaiseRemindersChangedOnUi();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "upsert_reminder_async", ex);
            }
        });
    }

    public Task<List<DiscussMessageReminder>> LoadActiveRemindersAsync(int limit = 200)
        => _storage.LoadActiveMessageRemindersAsync(limit);

    /// <summary>
    /// Records when a reminder fired, using the given time if it is positive and the current UTC
    /// time otherwise. This path does not raise a reminders-changed event.
    /// </summary>
    public async Task MarkReminderNotifiedAsync(string id, long notifiedUtcMs = 0)
    {
        var sessionGen = Volatile.Read(ref _sessionGeneration);
        var ts = notifiedUtcMs > 0 ? notifiedUtcMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The local mark is written before the id and generation checks, which only decide whether
        // the cloud patch is sent.
        await _storage.MarkMessageReminderNotifiedAsync(id, ts).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(id) || !IsSessionGenerationValid(sessionGen)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The generation is checked again inside the task because the task may start after
                // a session switch.
                if (!IsSessionGenerationValid(sessionGen)) return;
                await _api.PatchReminderAsync(id, notifiedAtMs: ts).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "mark_reminder_notified_async", ex);
            }
        });
    }

    /// <summary>
    /// Moves a reminder's due time locally first, then patches the cloud with status "snoozed", the
    /// new due time and 0 as the last-notified time. It merges the returned copy only when one
    /// comes back.
    /// </summary>
    public async Task SnoozeReminderAsync(string id, long newDueUtcMs)
    {
        await _storage.SnoozeMessageReminderAsync(id, newDueUtcMs).ConfigureAwait(false);
        RaiseRemindersChangedOnUi();
        if (string.IsNullOrWhiteSpace(id) || _disposed || _authRejected || !_auth.HasAnyToken) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var canonical = await _api.PatchReminderAsync(id, status: "snoozed", dueAtMs: newDueUtcMs, notifiedAtMs: 0).ConfigureAwait(false);
                if (canonical is not null)
                {
                    await _storage.ReconcileCloudRemindersAsync(new[] { canonical }).ConfigureAwait(false);
                    RaiseRemindersChangedOnUi();
                }
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "snooze_reminder_async", ex); }
        });
    }

    /// <summary>
    /// Marks a reminder "done" locally and raises the change, then sends the same status to the
    /// cloud and merges any returned copy.
    /// </summary>
    public async Task CompleteReminderAsync(string id)
    {
        await _storage.UpdateMessageReminderStatusAsync(id, "done").ConfigureAwait(false);
        RaiseRemindersChangedOnUi();
        if (string.IsNullOrWhiteSpace(id) || _disposed || _authRejected || !_auth.HasAnyToken) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var canonical = await _api.PatchReminderAsync(id, status: "done").ConfigureAwait(false);
                if (canonical is not null)
                {
                    await _storage.ReconcileCloudRemindersAsync(new[] { canonical }).ConfigureAwait(false);
                    RaiseRemindersChangedOnUi();
                }
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "complete_reminder_async", ex); }
        });
    }

    /// <summary>
    /// Deletes the reminder locally and raises the change, then asks the cloud to delete it. No
    /// result is merged back.
    /// </summary>
    public async Task DeleteReminderAsync(string id)
    {
        await _storage.DeleteMessageReminderAsync(id).ConfigureAwait(false);
        RaiseRemindersChangedOnUi();
        if (string.IsNullOrWhiteSpace(id) || _disposed || _authRejected || !_auth.HasAnyToken) return;
        _ = Task.Run(async () =>
        {
            try { await _api.DeleteReminderAsync(id).ConfigureAwait(false); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "delete_reminder_async", ex); }
        });
    }

    /// <summary>
    /// Turns a dialog into a forward target. A Saved Messages dialog gets fixed labels and the
    /// accent avatar. Any other dialog gets a project-based subtitle and a badge chosen from its
    /// direct-message and task-id state.
    /// </summary>
    private static ForwardTargetOption BuildForwardTargetFromDialog(
        DiscussDialogItem d,
        IReadOnlyDictionary<string, string>? projectDisplayMap = null)
    {
        if (d.EffectiveIsSavedMessages)
        {
            // TaskId falls back to "SAVED_MESSAGES" when the dialog has none, so the target always
            // carries a non-blank task id.
            return new ForwardTargetOption
            {
                Key = d.ThreadId,
                ThreadId = d.ThreadId,
                ProjectFile = "NON_PROJECT",
                TaskId = !string.IsNullOrWhiteSpace(d.TaskId) ? d.TaskId : "SAVED_MESSAGES",
                TaskName = "Saved Messages",
                Wbs = d.Wbs ?? string.Empty,
                DisplayTitle = "Saved Messages",
                Subtitle = "Personal cloud notes & bookmarks",
                BadgeText = "Saved",
                AvatarInitials = "SM",
                AvatarBgHex = ThemePalette.GetHex("Evtarel.Accent.Blue"),
                AvatarFgHex = ThemePalette.GetHex("Evtarel.Text.OnAccent"),
                IsDirectMessage = true,
                IsSavedMessages = true,
                IsOnline = false,
                PeerUsername = d.PeerUsername ?? string.Empty,
                LastMessageTime = d.LastMessageTime
            };
        }

        // A blank or NON_PROJECT file gives no label. Otherwise the label comes from the display
        // map if one was passed, or from the file name without its extension. For example,
        // "Plant.mpp" with no map gives "Plant".
        var projectLabel = string.IsNullOrWhiteSpace(d.ProjectFile) || d.ProjectFile.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : projectDisplayMap != null
                ? ResolveProjectLabel(d.ProjectFile, projectDisplayMap)
                : Path.GetFileNameWithoutExtension(d.ProjectFile);
        // A direct message always reads "Direct Message". Without a project label, the dialog's
        // own subtitle is used. Otherwise the label is joined to the WBS, or to "Task" if the WBS
        // is blank. For example, "Plant" with Wbs "1.2" gives "Plant · 1.2".
        var subtitle = d.IsDirectMessage
            ? "Direct Message"
            : string.IsNullOrWhiteSpace(projectLabel)
                ? d.SubtitleText
                : $"{projectLabel} · {(string.IsNullOrWhiteSpace(d.Wbs) ? "Task" : d.Wbs)}";

        return new ForwardTargetOption
        {
            Key = d.ThreadId,
            ThreadId = d.ThreadId,
            ProjectFile = string.IsNullOrWhiteSpace(d.ProjectFile) ? "NON_PROJECT" : d.ProjectFile,
            TaskId = d.TaskId ?? string.Empty,
            TaskName = string.IsNullOrWhiteSpace(d.TaskName) ? d.DisplayTitle : d.TaskName,
            Wbs = d.Wbs ?? string.Empty,
            // Keep the original name/title (e.g. "Task A"); no project prefix on the title.
            DisplayTitle = d.DisplayTitle,
            Subtitle = subtitle,
            BadgeText = d.IsDirectMessage ? "Direct" : string.Equals(d.TaskId, "GENERAL", StringComparison.OrdinalIgnoreCase) ? "General" : "Task",
            AvatarInitials = d.AvatarInitials,
            AvatarBgHex = ThemePalette.GetHex(d.IsDirectMessage ? "Evtarel.Avatar.PlaceholderBg" : "Evtarel.Surface.Muted"),
            AvatarFgHex = d.IsDirectMessage ? d.AvatarBrushHex : ThemePalette.GetHex("Evtarel.Avatar.PlaceholderFg"),
            IsDirectMessage = d.IsDirectMessage,
            IsSavedMessages = false,
            IsOnline = d.IsDirectMessage && d.IsPeerOnlineNow,
            PeerUsername = d.PeerUsername ?? string.Empty,
            LastMessageTime = d.LastMessageTime
        };
    }

    /// <summary>
    /// Gives the Saved Messages target, built from the live dialog when one exists. Otherwise it
    /// makes one up from the current user's id, so the target is listed even before any saved
    /// dialog has been loaded.
    /// </summary>
    private ForwardTargetOption BuildSavedMessagesForwardTarget(
        DiscussDialogItem? existingSaved,
        IReadOnlyDictionary<string, string>? projectDisplayMap = null)
    {
        if (existingSaved != null)
            return BuildForwardTargetFromDialog(existingSaved, projectDisplayMap);

        var currentUser = (_auth.Username ?? string.Empty).Trim();
        long selfUserId;
        // The user-id lookup runs under _collectionsSync, as its Locked suffix requires.
        lock (_collectionsSync)
            selfUserId = ResolveCurrentUserIdLocked(currentUser);
        // A self-chat thread id pairs the user with themself. For example, user id 42 gives
        // "dm_42_42" with task id "42". With no resolvable id, it falls back to "saved_messages".
        var threadId = selfUserId > 0
            ? $"dm_{selfUserId}_{selfUserId}"
            : "saved_messages";
        var taskId = selfUserId > 0 ? selfUserId.ToString() : "SAVED_MESSAGES";

        return new ForwardTargetOption
        {
            Key = threadId,
            ThreadId = threadId,
            ProjectFile = "NON_PROJECT",
            TaskId = taskId,
            TaskName = "Saved Messages",
            Wbs = "SAVED",
            DisplayTitle = "Saved Messages",
            Subtitle = "Personal cloud notes & bookmarks",
            BadgeText = "Saved",
            AvatarInitials = "SM",
            AvatarBgHex = ThemePalette.GetHex("Evtarel.Accent.Blue"),
            AvatarFgHex = ThemePalette.GetHex("Evtarel.Text.OnAccent"),
            IsDirectMessage = true,
            IsSavedMessages = true,
            IsOnline = false,
            PeerUsername = currentUser,
            LastMessageTime = 0L
        };
    }

    /// <summary>
    /// Builds a direct-message target for a teammate who may have no dialog yet. Username must be
    /// non-null because Trim is called on it. Both callers filter out blank usernames first.
    /// </summary>
    private static ForwardTargetOption BuildForwardTargetFromMember(DiscussTeamMember m)
    {
        var pu = m.Username.Trim();
        // A positive member id becomes the thread id. Otherwise a name-based id is formed. For
        // example, user "kim" with id 0 gives thread "thread_NON_PROJECT_DM_kim" and task
        // "DM_kim".
        var threadId = m.Id > 0 ? m.Id.ToString() : "thread_NON_PROJECT_DM_" + pu;

        return new ForwardTargetOption
        {
            Key = threadId,
            ThreadId = threadId,
            ProjectFile = "NON_PROJECT",
            TaskId = m.Id > 0 ? m.Id.ToString() : "DM_" + pu,
            TaskName = m.DisplayLabel,
            Wbs = string.Empty,
            DisplayTitle = m.DisplayLabel,
            Subtitle = m.SubtitleText,
            BadgeText = "Contact",
            AvatarInitials = m.Initials,
            AvatarBgHex = ThemePalette.GetHex("Evtarel.Avatar.PlaceholderBg"),
            AvatarFgHex = m.AvatarBrushHex,
            IsDirectMessage = true,
            IsOnline = m.IsOnlineNow,
            PeerUsername = pu,
            LastMessageTime = 0
        };
    }

    /// <summary>
    /// Builds forward targets from in-memory state only. It lists Saved Messages first, then live
    /// dialogs newest first, then teammates who do not yet have a direct-message dialog.
    /// </summary>
    public List<ForwardTargetOption> GetForwardTargets()
    {
        var list = new List<ForwardTargetOption>();
        var seenThreads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenPeers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<DiscussDialogItem> liveDialogs;
        List<DiscussTeamMember> memberSnap;
        List<DiscussProjectItem> projSnap;
        // The collections are copied under the lock, so the rest of the work runs on snapshots
        // without holding it.
        lock (_collectionsSync)
        {
            liveDialogs = _allDialogs.OrderByDescending(d => d.LastMessageTime).ToList();
            memberSnap = ProjectMembers.ToList();
            projSnap = _cachedProjects.ToList();
        }
        var projectDisplayMap = BuildProjectDisplayNameMap(projSnap);

        // Saved Messages is offered whenever there is any sign of a signed-in user: a token, a
        // username or a positive user id.
        if (_auth.HasAnyToken || !string.IsNullOrWhiteSpace(_auth.Username) || _auth.UserId > 0)
        {
            var liveSaved = liveDialogs.FirstOrDefault(d => d.EffectiveIsSavedMessages);
            var savedTarget = BuildSavedMessagesForwardTarget(liveSaved, projectDisplayMap);
            list.Add(savedTarget);
            if (!string.IsNullOrWhiteSpace(savedTarget.ThreadId))
                seenThreads.Add(savedTarget.ThreadId);
            // "saved_messages" is always marked as seen, so a dialog using the fallback id cannot
            // show up as a second Saved Messages entry even when the real id is "dm_N_N".
            seenThreads.Add("saved_messages");
        }

        foreach (var d in liveDialogs)
        {
            if (d.EffectiveIsSavedMessages) continue;
            if (string.IsNullOrWhiteSpace(d.ThreadId)) continue;
            // The thread is marked as seen before the authorization check, so a later entry with
            // the same thread id is skipped even when this one is rejected.
            if (!seenThreads.Add(d.ThreadId)) continue;
            if (!IsGlobalDialogOrHitAuthorized(d.ProjectFile, d.EffectiveIsDirectMessage, projSnap)) continue;
            // The peers of listed direct messages are recorded so the member loop does not add a
            // second target for the same person.
            if (d.EffectiveIsDirectMessage && !string.IsNullOrWhiteSpace(d.PeerUsername))
                seenPeers.Add(d.PeerUsername.Trim());
            list.Add(BuildForwardTargetFromDialog(d, projectDisplayMap));
        }

        foreach (var m in memberSnap)
        {
            if (m.IsSelf) continue;
            if (string.IsNullOrWhiteSpace(m.Username)) continue;
            var peer = m.Username.Trim();
            // A member is skipped if a dialog or an earlier member already covers the same
            // username, ignoring case. It is also skipped if its built thread id is already
            // listed.
            if (!seenPeers.Add(peer)) continue;
            var built = BuildForwardTargetFromMember(m);
            if (!seenThreads.Add(built.ThreadId)) continue;
            list.Add(built);
        }

        return list;
    }

    /// <summary>
    /// Like GetForwardTargets, but it also merges dialogs cached in storage with the live ones, so
    /// older conversations that are not loaded in memory can be chosen too.
    /// </summary>
    public async Task<List<ForwardTargetOption>> GetAllForwardTargetsAsync(CancellationToken ct = default)
    {
        List<DiscussDialogItem> liveDialogs;
        List<DiscussTeamMember> memberSnap;
        List<DiscussProjectItem> projSnap;
        string currentDisplayName;
        lock (_collectionsSync)
        {
            liveDialogs = _allDialogs.ToList();
            memberSnap = _allMembers.ToList();
            // The full member list is preferred. The project member list is used only when the
            // full list is empty.
            if (memberSnap.Count == 0)
                memberSnap = ProjectMembers.ToList();
            projSnap = _cachedProjects.ToList();
            currentDisplayName = ResolveCurrentUserDisplayNameLocked();
        }

        var cached = await _storage.LoadAllCachedDialogsAsync(ct).ConfigureAwait(false);
        // The cancellation token is checked once after the storage load, so a cancelled request
        // stops before any merging or list building.
        ct.ThrowIfCancellationRequested();

        var globals = MergeGlobalDialogsMap(liveDialogs, cached, _auth.Username, currentDisplayName, true);
        var projectDisplayMap = BuildProjectDisplayNameMap(projSnap);

        var list = new List<ForwardTargetOption>();
        var seenThreads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenPeers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (_auth.HasAnyToken || !string.IsNullOrWhiteSpace(_auth.Username) || _auth.UserId > 0)
        {
            // A Saved Messages dialog marked as deleted is not used as the source. In that case
            // the target is made up from the user id instead.
            var savedSrc = globals.Values.FirstOrDefault(x => x.EffectiveIsSavedMessages && !ShouldSuppressDeletedDialog(x, out _));
            var savedTarget = BuildSavedMessagesForwardTarget(savedSrc, projectDisplayMap);
            list.Add(savedTarget);
            if (!string.IsNullOrWhiteSpace(savedTarget.ThreadId))
                seenThreads.Add(savedTarget.ThreadId);
            seenThreads.Add("saved_messages");
        }

        // Dialogs first (cached history wins over plain member rows for the same thread).
        foreach (var d in globals.Values.OrderByDescending(x => x.LastMessageTime))
        {
            if (d.EffectiveIsSavedMessages) continue;
            if (string.IsNullOrWhiteSpace(d.ThreadId)) continue;
            if (!IsGlobalDialogOrHitAuthorized(d.ProjectFile, d.EffectiveIsDirectMessage, projSnap)) continue;
            // General threads with TaskId "__GENERAL__" are never hidden by the deleted-dialog
            // check. Every other dialog is.
            if (!string.Equals(d.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase)
                && ShouldSuppressDeletedDialog(d, out _))
                continue;
            // Unlike the in-memory version, a second direct-message dialog with an already-listed
            // peer is skipped here. Only the newest dialog for each person is kept, because the
            // loop runs newest first.
            if (d.EffectiveIsDirectMessage && !string.IsNullOrWhiteSpace(d.PeerUsername)
                && !seenPeers.Add(d.PeerUsername.Trim()))
                continue;
            if (!seenThreads.Add(d.ThreadId)) continue;
            list.Add(BuildForwardTargetFromDialog(d, projectDisplayMap));
        }

        foreach (var m in memberSnap)
        {
            if (m.IsSelf) continue;
            if (string.IsNullOrWhiteSpace(m.Username)) continue;
            var peer = m.Username.Trim();
            if (!seenPeers.Add(peer)) continue;
            var built = BuildForwardTargetFromMember(m);
            if (!seenThreads.Add(built.ThreadId)) continue;
            list.Add(built);
        }

        return list;
    }
    /// <summary>
    /// The draft staged for the currently selected dialog, or null when nothing is selected or no
    /// draft is staged for it.
    /// </summary>
    public DiscussForwardDraft? ActiveForwardDraft
    {
        get
        {
            var id = SelectedDialog?.ThreadId;
            return GetForwardDraft(id);
        }
    }

    /// <summary>
    /// Looks up a draft by trimmed thread id, matching the trimmed key used when staging. A blank
    /// id returns null.
    /// </summary>
    public DiscussForwardDraft? GetForwardDraft(string? threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId)) return null;
        var key = threadId.Trim();
        lock (_forwardDraftSync)
            return _forwardDrafts.TryGetValue(key, out var draft) ? draft : null;
    }

    public bool HasForwardDraft(string? threadId) => GetForwardDraft(threadId) != null;

    /// <summary>
    /// The event is posted to the UI thread. Disposal is checked again when the post runs, because
    /// the session may be disposed between posting and running.
    /// </summary>
    private void RaiseForwardDraftChanged()
    {
        PostUi(() =>
        {
            if (_disposed) return;
            ForwardDraftChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Stores a pending forward for its target thread and replaces any earlier draft for that
    /// thread, so each conversation holds at most one. A draft with no target or no messages is
    /// ignored.
    /// </summary>
    public void StageForwardDraft(DiscussForwardDraft draft)
    {
        if (draft == null || string.IsNullOrWhiteSpace(draft.TargetThreadId) || draft.Messages == null || draft.Messages.Count == 0)
            return;
        var key = draft.TargetThreadId.Trim();
        draft.TargetThreadId = key;
        // Dropping captions only applies when there are media captions, so the flag is cleared
        // otherwise.
        if (!draft.HasMediaCaptions)
            draft.DropCaptions = false;
        lock (_forwardDraftSync)
            _forwardDrafts[key] = draft;
        // The change event is raised after the lock is released, so handlers that read drafts do
        // not run while the lock is held.
        RaiseForwardDraftChanged();
    }
}
