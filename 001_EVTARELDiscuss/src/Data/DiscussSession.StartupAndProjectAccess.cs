/*
 * Runs startup for the signed-in account and answers the questions the rest of the session asks
 * about it: which projects the user may see, who can be invited to a group call, whether a
 * realtime event belongs to the active project, and where upload media is staged. InitializeAsync
 * bumps _sessionGeneration, swaps in a fresh hydration signal, configures account storage and then
 * hydrates from disk before starting realtime and the background loops. Every hydration stage
 * compares its captured generation and _scopeSequence with the current values and stops if either
 * moved. _cachedProjects, _allDialogs and _allMembers are shared and read or replaced only under
 * _collectionsSync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Async UI activation waits on this before running <see cref="HydrateVisibleDialogThumbnails"/> / dialog
    /// reselect so the first visible paint is not a cold blocking pass. Returns on timeout instead of throwing.
    /// </summary>
    public async Task WaitForInitialHydrationAsync(TimeSpan timeout)
    {
        // Read volatilely because InitializeAsync swaps this field; a waiter keeps whichever
        // signal was current when it started, and that signal is still completed by its own
        // hydration's finally block.
        var tcs = Volatile.Read(ref _hydrationReadyTcs);
        if (tcs.Task.IsCompleted) return;
        try
        {
            // On timeout WaitAsync throws TimeoutException, which is logged and swallowed;
            // hydration itself keeps running and is not cancelled.
            await tcs.Task.WaitAsync(timeout);
        }
        catch (TimeoutException ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "wait_for_initial_hydration_async", ex); }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "wait_for_initial_hydration_async_2", ex); }
    }

    /// <summary>
    /// Allocates a path under the account's staging root for media that is about to be uploaded.
    /// </summary>
    public string? CreateStagedUploadPath(string? extension)
    {
        // Returns null when the session is disposed, rejected or has no token, so callers must
        // handle null instead of a path.
        if (_disposed || _authRejected || !_auth.HasAnyToken) return null;
        var safeExtension = SanitizeStagedExtension(extension);
        var stageDir = StagedUploadsDir;
        // Creating the directory on every call is harmless when it already exists and covers the
        // case where it was removed since the last call.
        Directory.CreateDirectory(stageDir);
        // The Unix-millisecond stamp plus a 32-hex-digit GUID keeps two calls in the same
        // millisecond apart; for example extension "JPG" yields staged_<ms>_<guid>.jpg.
        return Path.Combine(
            stageDir,
            $"staged_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}{safeExtension}");
    }

    /// <summary>
    /// Null or blank becomes ".png"; otherwise the value is trimmed and all leading dots are
    /// removed, and an empty or over-10-character remainder becomes ".bin". For example " .JPEG "
    /// gives ".jpeg", "..." gives ".bin" and "tar.gz" gives ".bin" because its inner dot fails the
    /// character check.
    /// </summary>
    private static string SanitizeStagedExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext)) return ".png";
        var trimmed = ext.Trim().TrimStart('.');
        if (trimmed.Length == 0 || trimmed.Length > 10) return ".bin";
        foreach (var ch in trimmed)
        {
            // Explicit ASCII ranges reject non-ASCII letters such as 'é' that char.IsLetterOrDigit
            // would accept, so the extension only ever contains a-z and 0-9 after lowercasing.
            if (ch is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9')))
                return ".bin";
        }
        return "." + trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// True when <paramref name="projectFile"/> matches a project the signed-in user may access.
    /// Guards realtime events and member pickers so users do not see other people's projects.
    /// </summary>
    public bool IsAuthorizedProject(string? projectFile)
    {
        // Unlike the staging path check, a reauth pause also denies access here, so realtime
        // events and pickers go quiet while the user is being asked to sign in again.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken) return false;
        // The "NON_PROJECT" scope sentinel never counts as an authorized project, whatever its
        // casing or surrounding whitespace.
        if (string.IsNullOrWhiteSpace(projectFile) ||
            projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            return false;

        // The lock matters because hydration clears and refills _cachedProjects, and the lookup
        // must not see a half-filled list.
        lock (_collectionsSync)
        {
            return FindAuthorizedProjectLocked(projectFile) != null;
        }
    }

    /// <summary>
    /// Static and lock-free. Either side null or blank yields false, so two missing keys never
    /// count as equivalent.
    /// </summary>
    public static bool AreProjectKeysEquivalent(string? a, string? b)
    {
        var left = (a ?? string.Empty).Trim();
        var right = (b ?? string.Empty).Trim();
        if (left.Length == 0 || right.Length == 0) return false;

        // Backslashes become slashes and outer slashes are dropped, so "\Alpha\plan.xer" equals
        // "Alpha/plan.xer"; a key made only of slashes becomes empty and matches nothing.
        var normalizedLeft = left.Replace('\\', '/').Trim('/');
        var normalizedRight = right.Replace('\\', '/').Trim('/');
        if (normalizedLeft.Length == 0 || normalizedRight.Length == 0) return false;
        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
            return true;

        // Only allow filename-only equality when at least one side is a bare filename.
        // If both keys include folder separators, they must match as full paths (case-insensitive).
        var leftSlash = normalizedLeft.LastIndexOf('/');
        var rightSlash = normalizedRight.LastIndexOf('/');
        // Two keys that both carry folders never fall back to the file name, so "A/plan.xer" and
        // "B/plan.xer" are different projects.
        if (leftSlash >= 0 && rightSlash >= 0) return false;

        // With one bare side, "plan.xer" against "Alpha/plan.xer" compares "plan.xer" with
        // "plan.xer" and returns true.
        var leftName = leftSlash >= 0 ? normalizedLeft[(leftSlash + 1)..] : normalizedLeft;
        var rightName = rightSlash >= 0 ? normalizedRight[(rightSlash + 1)..] : normalizedRight;
        return leftName.Length > 0 && string.Equals(leftName, rightName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>User logins on the given project for the group-call picker (excludes self).</summary>
    public IReadOnlyList<string> GetGroupCallInvitees(string? projectFile)
    {
        // Keeps the ranking from GetSelectableGroupMembers and caps the list at 12 logins, trimmed
        // of whitespace.
        return GetSelectableGroupMembers(projectFile)
            .Select(m => m.Username.Trim())
            .Take(12)
            .ToList();
    }

    /// <summary>
    /// Team directory for the given project.
    /// Never uses the active chat mini-roster when the caller's project key differs, so
    /// other users' accounts cannot appear under the signed-in user's project.
    /// </summary>
    public IReadOnlyList<DiscussTeamMember> GetSelectableGroupMembers(string? projectFile)
    {
        // Any failed guard, including an unauthorized project key, gives an empty list instead of
        // throwing.
        if (_disposed || _authRejected || !_auth.HasAnyToken || !IsAuthorizedProject(projectFile))
            return Array.Empty<DiscussTeamMember>();

        lock (_collectionsSync)
        {
            // Only when the caller's key matches the active project is the live _allMembers roster
            // used, filtered against SelectedProject.
            if (AreProjectKeysEquivalent(_activeProjectKey, projectFile))
            {
                return BuildSelectableGroupMembers(_allMembers, _auth.Username, SelectedProject);
            }

            // For any other project the answer comes from the per-project member cache, read while
            // the lock is still held.
            if (!string.IsNullOrWhiteSpace(projectFile) && _projectMembersByKey.Count > 0)
            {
                return GetSelectableGroupMembersForUnifiedDialogLocked(projectFile);
            }

            // An empty per-project cache yields nothing rather than the active roster, so members
            // of the active project never leak into another project's picker.
            return Array.Empty<DiscussTeamMember>();
        }
    }

    /// <summary>
    /// Filters roster entries to those who are not the current user and, in a project scope,
    /// are assigned to the project or are admins, optionally matching a search query.
    /// </summary>
    internal static List<DiscussTeamMember> FilterVisibleProjectMembers(
        IEnumerable<DiscussTeamMember> members,
        DiscussProjectItem? activeProj,
        string? searchQuery = null)
    {
        // In the non-project scope, or with no project, assignment and admin status are not
        // required.
        var isProjectScope = activeProj != null && !activeProj.IsNonProjectScope;
        // A blank query applies no text filter; otherwise the trimmed query is matched as a
        // case-insensitive substring.
        var query = string.IsNullOrWhiteSpace(searchQuery) ? null : searchQuery.Trim();
        return members.Where(m =>
        {
            // The current user and entries with a blank username are always dropped.
            if (m.IsSelf || string.IsNullOrWhiteSpace(m.Username)) return false;
            if (isProjectScope && !m.IsAssigned && !m.IsAdmin) return false;
            // A member passes if either the display label or the username contains the query, so
            // "ann" matches a label "Joanna".
            if (query is not null &&
                !m.DisplayLabel.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                !m.Username.Contains(query, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }).ToList();
    }

    /// <summary>
    /// Seeding the set with the self username drops any entry whose trimmed username matches it
    /// case-insensitively, even when IsSelf is false. Because the de-duplication runs after
    /// sorting, the highest-ranked of duplicate usernames such as "bob" and "BOB " is the one kept.
    /// </summary>
    internal static IReadOnlyList<DiscussTeamMember> BuildSelectableGroupMembers(
        IEnumerable<DiscussTeamMember> members,
        string? selfUsername,
        DiscussProjectItem? activeProj = null)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(selfUsername))
            seen.Add(selfUsername.Trim());

        // Ranking is assigned-or-admin first, then online now, then display label alphabetically;
        // no search query is applied here.
        return FilterVisibleProjectMembers(members, activeProj)
            .OrderByDescending(m => m.IsAssigned || m.IsAdmin)
            .ThenByDescending(m => m.IsOnlineNow)
            .ThenBy(m => m.DisplayLabel, StringComparer.OrdinalIgnoreCase)
            .Where(m => seen.Add(m.Username.Trim()))
            .ToList();
    }

    private void OnRealtimeGroupCallStateReceived(object? sender, RealtimeCallEventArgs ev)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken) return;
        // Events whose call id fails DiscussCallController.IsSafeCallId are dropped before the id
        // is compared or stored.
        if (!DiscussCallController.IsSafeCallId(ev.CallId)) return;

        // Lowercasing makes the event-type comparisons below case-insensitive.
        var mtype = ev.Type.ToLowerInvariant();
        // An end event is handled before the authorization and active-project checks, so the
        // tracked call is always cleared when it ends, but only if its id matches after trimming
        // and ignoring case.
        if (mtype == "group_call_ended")
        {
            if (ActiveGroupCall is { } endedCall &&
                string.Equals(endedCall.CallId, ev.CallId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                ActiveGroupCall = null;
                // Listeners are notified through PostUi and receive null to signal that no group
                // call is active.
                PostUi(() => ActiveGroupCallChanged?.Invoke(this, null));
            }
            return;
        }

        // Every other event type must name an authorized project and match either the active
        // project or the current realtime project key.
        if (!IsAuthorizedProject(ev.ProjectFile))
            return;
        if (!IsEventForActiveProject(ev.ProjectFile) &&
            !AreProjectKeysEquivalent(ev.ProjectFile, ResolveRealtimeProjectKey()))
            return;

        if (mtype == "group_call_started")
        {
            // The host falls back from HostUsername to CallerUsername to FromUsername, taking the
            // first non-blank value.
            var host = !string.IsNullOrWhiteSpace(ev.HostUsername) ? ev.HostUsername
                : !string.IsNullOrWhiteSpace(ev.CallerUsername) ? ev.CallerUsername : ev.FromUsername;
            // TaskName falls back to the selected project's display name, then the project file;
            // Title falls back to "Project Group Call". ParticipantCount is at least 1 even with
            // an empty list, and the participants are copied with ToList.
            var info = new ActiveGroupCallInfo
            {
                CallId = ev.CallId.Trim(),
                ProjectFile = ev.ProjectFile,
                TaskId = ev.TaskId,
                TaskName = string.IsNullOrWhiteSpace(ev.TaskName) ? (SelectedProject?.DisplayName ?? ev.ProjectFile) : ev.TaskName,
                Wbs = ev.Wbs,
                HostUsername = host,
                Title = string.IsNullOrWhiteSpace(ev.TaskName) ? (SelectedProject?.DisplayName ?? "Project Group Call") : ev.TaskName,
                IsVideo = ev.IsVideo,
                ParticipantCount = Math.Max(1, ev.Participants.Count),
                Participants = ev.Participants.ToList()
            };
            // A start event replaces any tracked call unconditionally, even one with a different
            // id.
            ActiveGroupCall = info;
            PostUi(() => ActiveGroupCallChanged?.Invoke(this, info));
            return;
        }

        // Roster and join/leave updates are applied only to the currently tracked call; events for
        // other ids are ignored, and the count here is taken as is, so it can be 0.
        if (mtype == "group_call_roster" ||
            mtype == "group_call_participant_joined" ||
            mtype == "group_call_participant_left")
        {
            var cur = ActiveGroupCall;
            if (cur != null && string.Equals(cur.CallId, ev.CallId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The existing info object is changed in place and raised again, so anyone holding
                // that instance sees the new participants.
                cur.Participants = ev.Participants.ToList();
                cur.ParticipantCount = ev.Participants.Count;
                PostUi(() => ActiveGroupCallChanged?.Invoke(this, cur));
            }
        }
    }

    /// <summary>
    /// The caller must hold _collectionsSync. Matching runs in stages: exact key, schedule path or
    /// name; then any revision file; then the leading folder of a folder-relative key; then the
    /// bare file name. Non-project entries are always skipped and the first hit wins.
    /// </summary>
    private DiscussProjectItem? FindAuthorizedProjectLocked(string projectFile)
    {
        if (string.IsNullOrWhiteSpace(projectFile)) return null;
        // Only whitespace and backslashes are normalized; a leading slash stays, so "/Alpha/x" has
        // its first slash at 0 and skips the folder stage.
        var norm = projectFile.Trim().Replace('\\', '/');
        if (norm.Length == 0) return null;

        // Prefer exact server key or schedule path, then any mirrored revision path.
        var exact = _cachedProjects.FirstOrDefault(p =>
            !p.IsNonProjectScope &&
            (string.Equals((p.EffectiveFileKey ?? string.Empty).Replace('\\', '/').Trim(), norm, StringComparison.OrdinalIgnoreCase) ||
             string.Equals((p.ScheduleFile ?? string.Empty).Replace('\\', '/').Trim(), norm, StringComparison.OrdinalIgnoreCase) ||
             string.Equals((p.Name ?? string.Empty).Replace('\\', '/').Trim(), norm, StringComparison.OrdinalIgnoreCase)));
        if (exact is not null) return exact;

        var revisionMatch = _cachedProjects.FirstOrDefault(p =>
            !p.IsNonProjectScope &&
            p.RevisionFiles is not null &&
            p.RevisionFiles.Any(f => string.Equals(
                (f ?? string.Empty).Replace('\\', '/').Trim(),
                norm,
                StringComparison.OrdinalIgnoreCase)));
        if (revisionMatch is not null) return revisionMatch;

        // Folder-relative keys match by the leading folder name (case-insensitive).
        var slash = norm.IndexOf('/');
        // A key such as "Alpha/Rev3/plan.xer" with no exact match compares "Alpha" with a
        // project's name or with the first segment of its key or schedule path, and this branch
        // returns without ever trying the file-name stage.
        if (slash > 0)
        {
            var folder = norm[..slash].Trim();
            if (folder.Length == 0) return null;
            return _cachedProjects.FirstOrDefault(p =>
                !p.IsNonProjectScope &&
                (string.Equals((p.Name ?? string.Empty).Trim(), folder, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(((p.EffectiveFileKey ?? string.Empty).Replace('\\', '/').Trim().Trim('/').Split('/').FirstOrDefault()) ?? string.Empty, folder, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(((p.ScheduleFile ?? string.Empty).Replace('\\', '/').Trim().Trim('/').Split('/').FirstOrDefault()) ?? string.Empty, folder, StringComparison.OrdinalIgnoreCase)));
        }

        // Bare filename keys can only match when the catalog key is that same filename.
        var cleanName = Path.GetFileName(norm);
        // Reached only for keys with no slash after position 0, so "/plan.xer" is reduced to
        // "plan.xer" here.
        if (string.IsNullOrWhiteSpace(cleanName)) return null;
        // The file name is matched first against key and schedule paths and only then against
        // revision files, so a main file outranks a revision with the same name.
        return _cachedProjects.FirstOrDefault(p =>
                   !p.IsNonProjectScope &&
                   (string.Equals(Path.GetFileName((p.EffectiveFileKey ?? string.Empty).Replace('\\', '/').Trim()), cleanName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileName((p.ScheduleFile ?? string.Empty).Replace('\\', '/').Trim()), cleanName, StringComparison.OrdinalIgnoreCase))) ??
               _cachedProjects.FirstOrDefault(p =>
                   !p.IsNonProjectScope &&
                   p.RevisionFiles is not null &&
                   p.RevisionFiles.Any(f => string.Equals(Path.GetFileName((f ?? string.Empty).Replace('\\', '/').Trim()), cleanName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The cheap key comparison runs without the lock; otherwise the event key is resolved to a
    /// catalog project and that project's key is compared, so a revision or schedule path of the
    /// active project also counts.
    /// </summary>
    private bool IsEventForActiveProject(string? eventProjectFile)
    {
        if (AreProjectKeysEquivalent(eventProjectFile, _activeProjectKey)) return true;

        lock (_collectionsSync)
        {
            // Null becomes empty, which the lookup rejects, so a null event key is never treated
            // as the active project.
            var eventProject = FindAuthorizedProjectLocked(eventProjectFile ?? string.Empty);
            return eventProject is not null &&
                   AreProjectKeysEquivalent(eventProject.EffectiveFileKey, _activeProjectKey);
        }
    }

    public async Task InitializeAsync()
    {
        // Incrementing the generation makes every stage of an earlier, still-running
        // initialization stop at its next check.
        var gen = Interlocked.Increment(ref _sessionGeneration);
        // Asynchronous continuations keep awaiting callers from running inline inside the
        // hydration's finally block when the signal is completed.
        var freshTcs = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The signal is swapped before any await, so a waiter arriving after this point waits for
        // this run's hydration.
        Interlocked.Exchange(ref _hydrationReadyTcs, freshTcs);
        // With only a refresh token, one refresh attempt is made before deciding whether the
        // session can start.
        if (!_auth.HasAnyToken && _auth.HasRefreshToken && !_disposed)
        {
            await _auth.TryRefreshSessionAsync(CancellationToken.None);
        }

        // Without a token, waiters are released immediately because no hydration will ever
        // complete the signal.
        if (!_auth.HasAnyToken || _disposed)
        {
            freshTcs.TrySetResult(true);
            return;
        }

        IsReauthPaused = false;
        ReauthPausedReason = string.Empty;
        ReauthPausedUsername = string.Empty;
        _authRejected = false;
        // Resetting the flag to 0 lets a later auth rejection be handled again in this session.
        Interlocked.Exchange(ref _authRejectionHandled, 0);
        // Storage must be scoped to the server, user and company before any load, and the media
        // scope reads _storage.AccountKey, so it has to follow.
        await _storage.ConfigureAccountAsync(
            _auth.ServerUrl, _auth.Username, _auth.GetActiveCompanyHeaderValue());
        _media.SetAccountScope(_storage.AccountKey, StagedUploadsDir);

        // Hydration completes the signal itself, on success and on failure.
        await HydrateFromDiskCacheAsync(gen, freshTcs);
        await RestorePendingOutboxAsync(gen);
        await RefreshPendingFieldProgressCountAsync();
        // Re-checked after the awaits so realtime and the background loops never start for a
        // superseded or rejected session.
        if (_disposed || _authRejected || !_auth.HasAnyToken || gen != Volatile.Read(ref _sessionGeneration)) return;

        // While the UI is deferred, realtime starts marked offline until
        // EnsureForegroundUiHydratedAsync switches it back.
        if (DeferUiHydrationUntilShown)
            _realtime.SetInitialOfflineState(true);
        _realtime.Start();
        // The active project is pushed to realtime only when a key resolves.
        var realtimeProjectKey = ResolveRealtimeProjectKey();
        if (!string.IsNullOrWhiteSpace(realtimeProjectKey))
            _realtime.SetActiveProject(realtimeProjectKey);
        StartOutboxWorker();
        StartPresenceClockLoop();
        SchedulePeriodicCacheQuotaEnforcement();
        SyncAllAsync();
        _ = SyncRemindersFromCloudAsync(true);
        _ = DrainFieldProgressOutboxAsync(true);
    }

    private void ClearWorkspaceRamState()
    {
        // Both last-synced tick values are reset to 0 for the next workspace.
        Volatile.Write(ref _lastProjectsSyncedTickMs, 0L);
        Volatile.Write(ref _lastInboxScopeSyncedTickMs, 0L);
        // In-flight task references are dropped under their own locks; setting a field to null
        // does not cancel the task it held.
        lock (_syncInFlightLock)
        {
            _inFlightSyncTask = null;
        }
        lock (_projectsFetchLock)
        {
            _inFlightProjectsTask = null;
        }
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
        lock (_forwardDraftSync)
        {
            _forwardDrafts.Clear();
        }
        // The outbox queue and the shared collections are cleared under the same locks their
        // readers use.
        lock (_outboxSync)
        {
            _outboxQueue.Clear();
        }
        UpdatePendingFieldProgressCount(0);
        lock (_collectionsSync)
        {
            _cachedProjects.Clear();
            _allDialogs.Clear();
            _allMembers.Clear();
            _globalContactsCache.Clear();
        }
        ClearSessionStateMapsForTeardown();
    }

    private async Task HydrateFromDiskCacheAsync(
        int gen,
        TaskCompletionSource<bool> hydrationTcs)
    {
        // These values reach the finally block; launchSecondary is set only at the very end of the
        // try, so any early return or exception skips secondary hydration.
        DiscussProjectItem? phase2ScopeProject = null;
        var phase2Scope = "NON_PROJECT";
        // The scope sequence is captured once, so a scope change during any load stops the
        // remaining stages.
        var scopeSeq = Volatile.Read(ref _scopeSequence);
        var launchSecondary = false;
        try
        {
            // The local state loads run concurrently (WhenAll); each stage re-checks
            // _sessionGeneration + _scopeSequence before applying results.
            var cutoffsTask = _storage.LoadClearedCutoffsAsync();
            var deletedDialogsTask = _storage.LoadDeletedDialogsAsync();
            var mutedTask = _storage.LoadMutedThreadDetailsAsync();
            var pinnedDialogsTask = _storage.LoadPinnedDialogsAsync();
            var draftsTask = _storage.LoadThreadDraftsAsync();
            // If any load fails, WhenAll rethrows after all of them finish, and the finally block
            // still releases waiters.
            await Task.WhenAll(cutoffsTask, deletedDialogsTask, mutedTask, pinnedDialogsTask, draftsTask);
            var cutoffs = cutoffsTask.Result;
            var deletedDialogs = deletedDialogsTask.Result;
            var muted = mutedTask.Result;
            var pinnedDialogs = pinnedDialogsTask.Result;
            var drafts = draftsTask.Result;
            if (gen != Volatile.Read(ref _sessionGeneration) ||
                scopeSeq != Volatile.Read(ref _scopeSequence) || _disposed) return;

            foreach (var kvp in cutoffs) _clearedCutoffs[kvp.Key] = kvp.Value;
            foreach (var kvp in deletedDialogs) _deletedDialogs[kvp.Key] = kvp.Value;
            foreach (var kvp in muted) _mutedThreads[kvp.Key] = kvp.Value;
            // Pins with a value of 0 or less are not restored.
            foreach (var kvp in pinnedDialogs)
            {
                if (kvp.Value > 0) _pinnedDialogs[kvp.Key] = kvp.Value;
            }
            foreach (var kvp in drafts)
            {
                // Drafts with blank text are skipped; restored ones are marked as already synced
                // under their TdStorageEngine thread key.
                if (!string.IsNullOrWhiteSpace(kvp.Value.Item1))
                {
                    _threadDrafts[kvp.Key] = kvp.Value;
                    _remoteDraftSyncedThreads[TdStorageEngine.BuildThreadKey(kvp.Key)] = 1;
                }
            }

            // This UI step checks only the generation, not the scope sequence.
            PostUi(() =>
            {
                if (gen != Volatile.Read(ref _sessionGeneration) || _disposed) return;
                ApplyDialogPinAndDraftStatesOnUi();
            });

            // SQLite projects (offline UI), then dialogs + members for the active scope.
            var cachedProjects = await _storage.LoadProjectsAsync();
            if (gen != Volatile.Read(ref _sessionGeneration) ||
                scopeSeq != Volatile.Read(ref _scopeSequence) || _disposed) return;
            var cmList = BuildProjectListWithIndividual(cachedProjects);

            lock (_collectionsSync)
            {
                _cachedProjects.Clear();
                _cachedProjects.AddRange(cmList);
            }
            // Startup prefers the non-project scope entry and falls back to the first project;
            // SelectedProject is set here and again on the UI thread.
            var cmInitial = cmList.FirstOrDefault(p => p.IsNonProjectScope) ?? cmList[0];
            SelectedProject = cmInitial;
            _activeProjectKey = cmInitial.EffectiveFileKey;
            PostUi(() =>
            {
                if (_disposed || scopeSeq != Volatile.Read(ref _scopeSequence)) return;
                Projects.ReplaceRange(cmList);
                SelectedProject = cmInitial;
                ProjectsSynced?.Invoke(this, EventArgs.Empty);
            });

            // Dialogs filtered by scope.
            var hydrateScope = string.IsNullOrWhiteSpace(_activeProjectKey) ? "NON_PROJECT" : _activeProjectKey;
            var hydrateDialogs = await _storage.LoadDialogsAsync(hydrateScope);
            var hydrateMembers = await _storage.LoadMembersAsync(hydrateScope);
            if (gen != Volatile.Read(ref _sessionGeneration) ||
                scopeSeq != Volatile.Read(ref _scopeSequence) || _disposed) return;
            // Stored dialogs are filtered again by DoesDialogBelongToProjectScope before they
            // enter the shared list.
            var filteredHydrate = hydrateDialogs
                .Where(d => DoesDialogBelongToProjectScope(d, cmInitial))
                .ToList();

            RecordKnownDialogState(filteredHydrate);

            DiscussDialogItem? reselectDialog = null;
            lock (_collectionsSync)
            {
                _allDialogs.Clear();
                _allDialogs.AddRange(filteredHydrate);
                EnsureGeneralProjectThreadInList(
                    _allDialogs, cmInitial, _auth.Username, ResolveCurrentUserDisplayNameLocked());
                _allMembers.Clear();
                _allMembers.AddRange(hydrateMembers);
                // Non-project members fill the global contacts cache; project members go to the
                // per-project cache.
                if (string.IsNullOrWhiteSpace(hydrateScope) ||
                    string.Equals(hydrateScope, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
                {
                    _globalContactsCache.Clear();
                    _globalContactsCache.AddRange(hydrateMembers);
                }
                else
                {
                    CacheProjectMembersLocked(hydrateScope, hydrateMembers);
                }
                EnrichDialogsFromMembersLocked();

                // A default dialog is picked only when nothing is selected and the user has not
                // dismissed the active dialog.
                if (string.IsNullOrWhiteSpace(_selectedThreadId) && !_userDismissedActiveDialog)
                {
                    reselectDialog = SelectPreferredDefaultDialogLocked(_allDialogs, cmInitial);
                }
            }

            // The sorted-list rebuild and first thumbnail pass run as soon as SQLite rows exist.
            RebuildFilteredCollectionsOnUi();
            // With deferred UI, thumbnails and the reselect wait for
            // EnsureForegroundUiHydratedAsync.
            if (!DeferUiHydrationUntilShown)
            {
                HydrateVisibleDialogThumbnails();
                // Re-checked because selection or dismissal may have changed since the lock was
                // released.
                if (reselectDialog != null && string.IsNullOrWhiteSpace(_selectedThreadId) &&
                    !_userDismissedActiveDialog)
                {
                    // Auto-selection never marks the thread read; this path may also load beyond
                    // the local cache, unlike the foreground path.
                    await SelectDialogAsync(reselectDialog, loadCacheOnly: false, markThreadRead: false);
                }
            }

            phase2ScopeProject = cmInitial;
            phase2Scope = hydrateScope;
            launchSecondary = true;
        }
        finally
        {
            // Always release WaitForInitialHydrationAsync, even when SQLite fails to
            // open or the session is superseded.
            hydrationTcs.TrySetResult(true);
            // Secondary caches load only if this run is still current; the task is stored, not
            // awaited.
            if (launchSecondary && !_disposed &&
                gen == Volatile.Read(ref _sessionGeneration) &&
                scopeSeq == Volatile.Read(ref _scopeSequence))
            {
                _secondaryHydrationTask = HydrateSecondaryDiskCachesAsync(
                    gen, scopeSeq, phase2ScopeProject, phase2Scope);
            }
        }
    }

    /// <summary>
    /// Clearing the defer flag and marking realtime online happen on every call, even after
    /// hydration has already run.
    /// </summary>
    public async Task EnsureForegroundUiHydratedAsync()
    {
        DeferUiHydrationUntilShown = false;
        _ = _realtime.SetClientOfflineAsync(false);
        if (_foregroundUiHydrated || _disposed || _authRejected || !_auth.HasAnyToken)
            return;

        int dialogCount;
        DiscussDialogItem? reselect = null;
        lock (_collectionsSync)
        {
            dialogCount = _allDialogs.Count;
            if (dialogCount > 0 && string.IsNullOrWhiteSpace(_selectedThreadId) && !_userDismissedActiveDialog)
                reselect = SelectPreferredDefaultDialogLocked(_allDialogs, SelectedProject);
        }

        // With no dialogs yet, the hydrated flag stays false so a later call tries again.
        if (dialogCount == 0)
            return;

        // The flag is set before the awaits, so a call made while the selection below is running
        // returns early.
        _foregroundUiHydrated = true;
        HydrateVisibleDialogThumbnails();
        // Both branches load from the cache only; the else branch reloads the current dialog when
        // its message list is empty.
        if (reselect != null && string.IsNullOrWhiteSpace(_selectedThreadId) && !_userDismissedActiveDialog)
            await SelectDialogAsync(reselect, loadCacheOnly: true, markThreadRead: false);
        else if (SelectedDialog != null && ActiveMessages.Count == 0)
            await SelectDialogAsync(SelectedDialog, loadCacheOnly: true, markThreadRead: false);
    }
}
