/*
 * Tracks live presence and per-thread activity for a chat session and turns them into the status
 * line shown under the selected thread's header. Realtime presence and activity events, plus
 * on-demand presence lookups, write into shared concurrent caches such as _presenceByUser,
 * _threadActivities and _activeSendingCounts. They then apply changes to the member and dialog
 * objects on the UI thread under _collectionsSync and raise HeaderStatusChanged when the selected
 * thread is affected. GetSelectedThreadHeaderStatus reads those caches to choose one status line,
 * falling back to a project subtitle built from the file name, revision and member counts.
 * Background work captures _sessionGeneration first and drops its results if the session has
 * changed by the time they reach the UI thread. Theme refresh and cold-thread trimming of history
 * and decoded bitmaps complete the session's upkeep.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Data
{
    /// <summary>
    /// Session coordinator combining the local cache, real-time events and the API client:
    ///   • Presence and thread-activity (typing/recording/sending) tracking per thread.
    ///   • Header status text for the selected thread.
    ///   • Cold-thread trimming of cached history (max 300 messages) and decoded bitmaps.
    /// </summary>
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>
        /// Applies cached presence to team members and merges member data into DM peer bindings.
        /// </summary>
        private void EnrichDialogsFromMembersLocked()
        {
            // Apply cached presence snapshots to the member list
            foreach (var m in _allMembers)
            {
                // Cached presence is keyed by username, so members without a username keep
                // whatever presence they already had.
                if (!string.IsNullOrWhiteSpace(m.Username) && _presenceByUser.TryGetValue(m.Username, out var cachedPresence))
                {
                    m.IsOnline = cachedPresence.Online;
                    m.PresenceExpiresAtMs = cachedPresence.ExpiresAtMs;
                    // Last-seen fields are overwritten only by a non-zero time or non-blank text,
                    // so a snapshot that lacks them does not erase a value already known.
                    if (cachedPresence.LastSeenAtMs > 0)
                        m.LastSeenAtMs = cachedPresence.LastSeenAtMs;
                    if (!string.IsNullOrWhiteSpace(cachedPresence.LastSeenAtIso))
                        m.LastSeenAtIso = cachedPresence.LastSeenAtIso;
                }
            }

            // The current user's display name is resolved once and applied to every dialog,
            // including group threads, before the direct-message filter below.
            var me = ResolveCurrentUserDisplayNameLocked();
            foreach (var d in _allDialogs)
            {
                d.ApplyCurrentUserIdentity(_auth.Username, me);
                ApplyPinAndDraftStateToDialog(d);
                // Group threads and the saved-messages thread have no peer, so only real direct
                // messages receive peer data.
                if (!d.IsDirectMessage || d.EffectiveIsSavedMessages)
                    continue;
                // The first member matching either the positive peer id or the peer username
                // (case-insensitive) is used.
                var member = _allMembers.FirstOrDefault(m =>
                    (d.PeerId.HasValue && m.Id > 0 && m.Id == d.PeerId.Value)
                    || (!string.IsNullOrWhiteSpace(d.PeerUsername)
                        && string.Equals(m.Username, d.PeerUsername, StringComparison.OrdinalIgnoreCase)));
                if (member != null)
                {
                    // Roster data is applied first; the cached presence snapshot below then
                    // overrides online state and expiry, so the snapshot wins when both exist.
                    d.IsPeerOnline = member.IsOnline;
                    d.PresenceExpiresAtMs = member.PresenceExpiresAtMs;
                    if (member.LastSeenAtMs > 0)
                        d.LastSeenAtMs = member.LastSeenAtMs;
                    if (!string.IsNullOrWhiteSpace(member.LastSeenAtIso))
                        d.LastSeenAtIso = member.LastSeenAtIso;
                    if (!string.IsNullOrWhiteSpace(member.FullName))
                        d.PeerDisplayName = member.FullName;
                    // Discipline is filled only when the dialog has none, whereas the display name
                    // is replaced whenever the member has a full name.
                    if (string.IsNullOrWhiteSpace(d.PeerDiscipline) && !string.IsNullOrWhiteSpace(member.Discipline))
                        d.PeerDiscipline = member.Discipline;
                }
                if (!string.IsNullOrWhiteSpace(d.PeerUsername)
                    && _presenceByUser.TryGetValue(d.PeerUsername, out var presence))
                {
                    d.IsPeerOnline = presence.Online;
                    d.PresenceExpiresAtMs = presence.ExpiresAtMs;
                    if (presence.LastSeenAtMs > 0)
                        d.LastSeenAtMs = presence.LastSeenAtMs;
                    if (!string.IsNullOrWhiteSpace(presence.LastSeenAtIso))
                        d.LastSeenAtIso = presence.LastSeenAtIso;
                }
            }
        }

        // ── Theme Binding Propagation ──
        public void RefreshThemeBindings()
        {
            List<DiscussDialogItem> dialogs;
            List<DiscussTeamMember> members;
            // Lists are copied under the lock and notified outside it, so change handlers never
            // run while _collectionsSync is held.
            lock (_collectionsSync)
            {
                dialogs = _allDialogs.ToList();
                members = ProjectMembers.ToList();
            }
            // Reference equality keeps a dialog present in both _allDialogs and FilteredDialogs
            // from being notified twice.
            var seenDialogs = new HashSet<DiscussDialogItem>(dialogs.Count, ReferenceEqualityComparer.Instance);
            foreach (var d in dialogs)
            {
                seenDialogs.Add(d);
                d.NotifyThemeChanged();
            }
            foreach (var d in FilteredDialogs)
            {
                // Add returns false for dialogs already notified, so only filtered items missing
                // from the snapshot get a second pass.
                if (seenDialogs.Add(d))
                    d.NotifyThemeChanged();
            }
            foreach (var m in members)
                m.NotifyThemeChanged();
            // Project entries may be null, hence the conditional call.
            foreach (var p in Projects)
                p?.NotifyThemeChanged();
            foreach (var msg in ActiveMessages)
                msg.NotifyThemeChanged();
        }

        /// <summary>
        /// Checks run in priority order: no selection, pending sends, live activity, saved
        /// messages, direct-message presence, and finally the project subtitle; the first match
        /// returns.
        /// </summary>
        public (string Text, string BrushKey, bool IsActivity, bool IsOnline, bool IsTyping) GetSelectedThreadHeaderStatus()
        {
            var selected = SelectedDialog;
            // With nothing selected, a fixed tagline in the muted brush is shown and all flags are
            // false.
            if (selected is null)
            {
                return (
                    "Telegram-grade local-first messenger",
                    ThemePalette.GetHex("Evtarel.Text.Muted"),
                    false, false, false);
            }

            // Any positive pending-send count for the thread wins over every other status and
            // reports IsActivity and IsOnline as true.
            if (_activeSendingCounts.TryGetValue(selected.ThreadId, out var sendingCount) && sendingCount > 0)
            {
                return ("Sending...", ThemePalette.GetHex("Evtarel.Accent.Blue"), true, true, false);
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (_threadActivities.TryGetValue(selected.ThreadId, out var threadActs) && !threadActs.IsEmpty)
            {
                var activeList = new List<(string DisplayName, string Activity)>();
                foreach (var kvp in threadActs)
                {
                    // Expired entries are skipped here but not removed; removal happens only
                    // through ClearActivityEntry.
                    if (now < kvp.Value.ExpiresAtMs)
                    {
                        var displayName = string.IsNullOrWhiteSpace(kvp.Value.SenderDisplayName)
                            ? kvp.Value.SenderUsername
                            : kvp.Value.SenderDisplayName;
                        activeList.Add((displayName, kvp.Value.Activity));
                    }
                }

                if (activeList.Count > 0)
                {
                    var (isActive, text, brush, isTyping) =
                        DiscussPresenceFormatter.ResolveActivityHeaderDisplay(activeList, selected.IsDirectMessage);
                    // The formatter may decline the list, in which case the code falls through to
                    // the non-activity statuses.
                    if (isActive)
                        return (text, brush, true, true, isTyping);
                }
            }

            if (selected.EffectiveIsSavedMessages)
            {
                return (
                    "Personal cloud notes & bookmarks",
                    ThemePalette.GetHex("Evtarel.Text.Muted"),
                    false, false, false);
            }
            if (selected.IsDirectMessage)
            {
                // Direct messages get the peer's online or last-seen text, judged against the
                // current time in milliseconds.
                var (online, text, brush) = DiscussPresenceFormatter.FormatDirectPeerStatus(
                    selected.IsPeerOnline,
                    selected.PresenceExpiresAtMs,
                    selected.LastSeenAtMs,
                    selected.LastSeenAtIso,
                    now);
                return (text, brush, false, online, false);
            }

            var activeProject = SelectedProject;
            var threadProject = ResolveProjectForDialog(selected);

            int totalMemberCount = 0;
            int onlineCount = 0;
            // Live roster counts are used only when the sidebar's active project is the thread's
            // own project file; otherwise the counts come from the per-project member cache.
            if (activeProject is not null && !activeProject.IsNonProjectScope
                && DoesProjectItemMatchFileKey(activeProject, selected.ProjectFile))
            {
                List<DiscussTeamMember> membersSnap;
                lock (_collectionsSync)
                    membersSnap = _allMembers.ToList();

                var visibleMembers = FilterVisibleProjectMembers(membersSnap, activeProject, null);
                totalMemberCount = visibleMembers.Count;
                onlineCount = visibleMembers.Count(m => m.IsOnlineNow);
            }
            else if (threadProject is not null)
            {
                var membersSnap = GetCachedProjectMembers(threadProject.EffectiveFileKey);
                // An empty cache leaves both counts at zero, which makes the subtitle omit member
                // text entirely.
                if (membersSnap.Count > 0)
                {
                    var visibleMembers = FilterVisibleProjectMembers(membersSnap, threadProject, null);
                    totalMemberCount = visibleMembers.Count;
                    onlineCount = visibleMembers.Count(m => m.IsOnlineNow);
                }
            }

            string sub;
            if (activeProject is not null && !activeProject.IsNonProjectScope
                && DoesProjectItemMatchFileKey(activeProject, selected.ProjectFile))
            {
                // When the active project matches, its name and revision code take precedence over
                // the project resolved from the thread.
                threadProject = activeProject;
            }

            sub = FormatProjectScheduleSubtitle(
                selected.ProjectFile,
                threadProject?.DisplayName,
                threadProject?.RevCode,
                totalMemberCount,
                onlineCount);

            return (sub, ThemePalette.GetHex("Evtarel.Text.Muted"), false, false, false);
        }

        /// <summary>
        /// Worked example: file "Bridge_Works-rev3a.mpp", no display name or revision code, 5
        /// members with 2 online: stem "Bridge_Works-rev3a", revision "Rev 3a" taken from the stem,
        /// title "Bridge Works", result "Bridge Works · Rev 3a · 5 members (2 online)".
        /// </summary>
        internal static string FormatProjectScheduleSubtitle(
            string? projectFile,
            string? projectDisplayName,
            string? revCode,
            int memberCount,
            int onlineCount)
        {
            // Strip the file extension from the project file to get its stem.
            var fileStem = string.IsNullOrWhiteSpace(projectFile) || projectFile.Trim().Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : Path.GetFileNameWithoutExtension(projectFile.Trim());

            // An explicit revision code wins; "rev_B" normalises to "Rev B", and "B" becomes "Rev
            // B".
            string rev = string.Empty;
            var rc = (revCode ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(rc))
            {
                rev = rc.StartsWith("Rev", StringComparison.OrdinalIgnoreCase) ? Regex.Replace(rc, @"(?i)^rev[\s_-]*", "Rev ") : "Rev " + rc;
            }
            else if (!string.IsNullOrEmpty(fileStem))
            {
                // Without a code, a "rev" token is taken from the stem only when it sits at the
                // start or after a separator and ends the stem or precedes one, so "Preview2" does
                // not match.
                var revMatch = Regex.Match(fileStem, @"(?i)(?:^|[-_\s])rev[\s._-]*([0-9]+[a-z]?)(?=$|[-_\s.])");
                if (revMatch.Success)
                    rev = "Rev " + revMatch.Groups[1].Value;
            }

            var dispName = (projectDisplayName ?? string.Empty).Trim();
            // The NON_PROJECT marker is never shown as a title.
            if (dispName.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            {
                dispName = string.Empty;
            }

            // Only .mpp and .xml extensions are stripped from a display name; other dotted names
            // stay unchanged.
            if (dispName.EndsWith(".mpp", StringComparison.OrdinalIgnoreCase)
                || dispName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                dispName = Path.GetFileNameWithoutExtension(dispName);
            }

            var primaryTitle = dispName;
            if (string.IsNullOrWhiteSpace(primaryTitle) && !string.IsNullOrWhiteSpace(fileStem))
            {
                // The stem is cleaned inside out: a leading eight-digit or NNNN-NN-NN prefix with
                // its separator is dropped, then a trailing revision token, then dash and
                // underscore runs become spaces and repeated spaces collapse.
                primaryTitle = Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                                Regex.Replace(fileStem, @"^(?:\d{8}|\d{4}-\d{2}-\d{2})[-_\s]+", string.Empty),
                                @"(?i)[-_.\s]*rev[\s._-]*[0-9]+[a-z]?[-_.\s]*$", string.Empty),
                        @"[-_]+", " "),
                    @"\s{2,}", " ")
                    .Trim(' ', '-', '_');
            }

            var parts = new List<string>();
            // A blank title falls back to "Project Schedule".
            parts.Add(string.IsNullOrWhiteSpace(primaryTitle) ? "Project Schedule" : primaryTitle);

            // The revision is skipped when the title already contains it as a whole word, spaced
            // or not, so "Bridge Rev3a" with revision "Rev 3a" stays "Bridge Rev3a".
            if (!string.IsNullOrWhiteSpace(rev) && !Regex.IsMatch(parts[0], @"(?i)\b" + Regex.Escape(rev) + @"\b") && !Regex.IsMatch(parts[0], @"(?i)\b" + Regex.Escape(rev.Replace(" ", string.Empty)) + @"\b"))
                parts.Add(rev);

            // Zero members omits the count, and the online part appears only when at least one
            // member is online.
            if (memberCount > 0)
            {
                var memberText = $"{memberCount} {(memberCount == 1 ? "member" : "members")}";
                if (onlineCount > 0) memberText += $" ({onlineCount} online)";
                parts.Add(memberText);
            }

            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Pairs with DecrementSendingCount; while the count stays above zero the header shows
        /// "Sending...".
        /// </summary>
        private void IncrementSendingCount(string threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return;
            // AddOrUpdate increments atomically, so concurrent sends on one thread each count.
            _activeSendingCounts.AddOrUpdate(threadId, 1, (_, c) => c + 1);
            if (string.Equals(_selectedThreadId, threadId, StringComparison.OrdinalIgnoreCase))
            {
                // Only a change to the selected thread needs the header refreshed, and the event
                // is raised on the UI thread.
                PostUi(() => HeaderStatusChanged?.Invoke(this, EventArgs.Empty));
            }
        }

        private void DecrementSendingCount(string threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
                return;
            // The count is floored at zero, and decrementing an unknown thread records zero rather
            // than a negative value.
            _activeSendingCounts.AddOrUpdate(threadId, 0, (_, c) => Math.Max(0, c - 1));
            if (string.Equals(_selectedThreadId, threadId, StringComparison.OrdinalIgnoreCase))
            {
                PostUi(() => HeaderStatusChanged?.Invoke(this, EventArgs.Empty));
            }
        }

        private void OnRealtimePresenceUpdated(object? sender, RealtimePresenceEventArgs e)
        {
            if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
                return;
            // An event needs either a username or a positive user id to match anything.
            if (string.IsNullOrWhiteSpace(e.Username) && e.UserId <= 0)
                return;

            // The generation is captured before posting so the UI callback can discard updates
            // that arrive after the session has changed.
            var sessionGen = Volatile.Read(ref _sessionGeneration);
            var incoming = new DiscussPresenceSnapshot
            {
                UserId = e.UserId,
                Username = e.Username,
                Online = e.Online,
                ExpiresAtMs = e.ExpiresAtMs,
                LastSeenAtMs = e.LastSeenAtMs,
                LastSeenAtIso = e.LastSeenAtIso
            };
            // Only username-bearing events reach the cache, so an id-only update changes live
            // objects but is not reapplied later by EnrichDialogsFromMembersLocked.
            if (!string.IsNullOrWhiteSpace(e.Username))
            {
                _presenceByUser[e.Username] = incoming;
            }

            PostUi(() =>
            {
                if (!IsSessionGenerationValid(sessionGen))
                    return;

                bool updatedSelectedDialog = false;

                // Members and dialogs are mutated on the UI thread under the same lock the
                // snapshot readers use.
                lock (_collectionsSync)
                {
                    foreach (var m in _allMembers)
                    {
                        if ((e.UserId > 0 && m.Id == e.UserId)
                            || (!string.IsNullOrWhiteSpace(e.Username)
                                && string.Equals(m.Username, e.Username, StringComparison.OrdinalIgnoreCase)))
                        {
                            m.IsOnline = e.Online;
                            m.PresenceExpiresAtMs = e.ExpiresAtMs;
                            if (e.LastSeenAtMs > 0)
                                m.LastSeenAtMs = e.LastSeenAtMs;
                            if (!string.IsNullOrWhiteSpace(e.LastSeenAtIso))
                                m.LastSeenAtIso = e.LastSeenAtIso;
                        }
                    }

                    foreach (var d in _allDialogs)
                    {
                        if (!d.IsDirectMessage || d.EffectiveIsSavedMessages)
                            continue;
                        // Dialogs match on a positive peer id or a case-insensitive username, the
                        // same rule as the member loop.
                        var matchesPeerId = e.UserId > 0 && d.PeerId == e.UserId;
                        var matchesPeerUsername = !string.IsNullOrWhiteSpace(e.Username)
                            && string.Equals(d.PeerUsername, e.Username, StringComparison.OrdinalIgnoreCase);
                        if (!matchesPeerId && !matchesPeerUsername)
                            continue;

                        d.IsPeerOnline = e.Online;
                        d.PresenceExpiresAtMs = e.ExpiresAtMs;
                        if (e.LastSeenAtMs > 0)
                            d.LastSeenAtMs = e.LastSeenAtMs;
                        if (!string.IsNullOrWhiteSpace(e.LastSeenAtIso))
                            d.LastSeenAtIso = e.LastSeenAtIso;

                        if (string.Equals(d.ThreadId, _selectedThreadId, StringComparison.OrdinalIgnoreCase))
                            updatedSelectedDialog = true;
                    }
                }

                // The header event fires outside the lock and only when the selected direct
                // message was touched.
                if (updatedSelectedDialog)
                {
                    HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        private void OnRealtimeThreadActivityReceived(object? sender, RealtimeThreadActivityEventArgs e)
        {
            if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
                return;
            var sessionGen = Volatile.Read(ref _sessionGeneration);

            if (string.IsNullOrWhiteSpace(e.SenderUsername))
                return;

            // Drop self-echoes so a user does not see their own activity in their own chat window.
            if (!string.IsNullOrWhiteSpace(_auth.Username)
                && string.Equals(e.SenderUsername.Trim(), _auth.Username.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var threadKey = ResolveActivityThreadKey(e);
            if (string.IsNullOrWhiteSpace(threadKey))
                return;

            // Activity for a thread, project or channel that fails the authorization check is
            // dropped before any state changes.
            if (!IsAuthorizedProjectOrChannelForThread(threadKey, e.ProjectFile, e.Channel, out _))
                return;

            // Input is trimmed and lowercased, so "Typing " counts as "typing"; "idle" or a blank
            // value acts as a stop signal.
            var activityRaw = (e.Activity ?? string.Empty).Trim().ToLowerInvariant();
            if (activityRaw == "idle" || string.IsNullOrWhiteSpace(activityRaw))
            {
                ClearActivityEntry(threadKey, e.SenderUsername);
                return;
            }
            // Any other activity word is ignored and leaves existing entries in place.
            if (activityRaw != "typing" && activityRaw != "recording" && activityRaw != "sending")
                return;

            string displayName = ResolveMemberDisplayName(e.SenderUsername, e.SenderDisplayName);
            // Each event sets an expiry 4800 ms after receipt; the header ignores entries past it,
            // so a sender must keep sending events to stay shown.
            long expiresAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 4800L;

            // One inner map per thread, keyed case-insensitively by sender, so a newer activity
            // from the same sender replaces the older one.
            var threadMap = _threadActivities.GetOrAdd(threadKey,
                static _ => new ConcurrentDictionary<string, ThreadActivityEntry>(StringComparer.OrdinalIgnoreCase));
            threadMap[e.SenderUsername] =
                new ThreadActivityEntry(e.SenderUsername, displayName, activityRaw, expiresAtMs);

            // The presence clock loop is signalled after each new entry.
            WakePresenceClockLoop();

            if (string.Equals(_selectedThreadId, threadKey, StringComparison.OrdinalIgnoreCase))
            {
                PostUi(() =>
                {
                    if (!IsSessionGenerationValid(sessionGen))
                        return;
                    HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
                });
            }
        }

        private void ClearActivityEntry(string threadId, string senderUsername)
        {
            if (string.IsNullOrWhiteSpace(threadId) || string.IsNullOrWhiteSpace(senderUsername))
                return;

            if (_threadActivities.TryGetValue(threadId, out var threadMap))
            {
                // Notification happens only if an entry was actually removed, so repeated idle
                // events do not refresh the header.
                if (threadMap.TryRemove(senderUsername, out _))
                {
                    // An emptied inner map is removed so the outer dictionary holds only threads
                    // with activity.
                    if (threadMap.IsEmpty)
                    {
                        _threadActivities.TryRemove(threadId, out _);
                    }

                    if (string.Equals(_selectedThreadId, threadId, StringComparison.OrdinalIgnoreCase))
                    {
                        PostUi(() => HeaderStatusChanged?.Invoke(this, EventArgs.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// Preference order is the roster's display label, then the event's own name, then the raw
        /// username.
        /// </summary>
        private string ResolveMemberDisplayName(string username, string fallback)
        {
            DiscussTeamMember? rosterMatch;
            lock (_collectionsSync)
            {
                rosterMatch = _allMembers.FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
                if (rosterMatch != null && !string.IsNullOrWhiteSpace(rosterMatch.DisplayLabel))
                    return rosterMatch.DisplayLabel;
            }
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback;
            return username;
        }

        /// <summary>Resolves activity keys (thread id, DM keys, task id) to known room thread ids.</summary>
        private string ResolveActivityThreadKey(RealtimeThreadActivityEventArgs e)
        {
            // Lookups run under _collectionsSync because realtime events arrive off the UI thread
            // while the lists change there.
            lock (_collectionsSync)
            {
                if (!string.IsNullOrWhiteSpace(e.ThreadId))
                {
                    var byTid = _allDialogs.FirstOrDefault(d =>
                        string.Equals(d.ThreadId, e.ThreadId, StringComparison.OrdinalIgnoreCase));
                    if (byTid != null)
                        return byTid.ThreadId;
                }

                // For direct-message style ids, the sender is the peer, so the DM whose peer
                // username equals the sender is chosen; for example an unknown "dm_x" from sender
                // "alice" resolves to the DM with peer "alice".
                if ((!string.IsNullOrWhiteSpace(e.ThreadId)
                        && (e.ThreadId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase)
                            || e.ThreadId.StartsWith("thread_non_project_dm", StringComparison.OrdinalIgnoreCase)))
                    || (!string.IsNullOrWhiteSpace(e.TaskId)
                        && e.TaskId.StartsWith("DM_", StringComparison.OrdinalIgnoreCase)))
                {
                    var dm = _allDialogs.FirstOrDefault(d => d.IsDirectMessage
                        && string.Equals(d.PeerUsername, e.SenderUsername, StringComparison.OrdinalIgnoreCase));
                    if (dm != null)
                        return dm.ThreadId;
                }

                if (!string.IsNullOrWhiteSpace(e.TaskId))
                {
                    // Task-id matching considers group threads only, and it also requires the
                    // project file to match when the event carries one.
                    var byTask = _allDialogs.FirstOrDefault(d =>
                        !d.IsDirectMessage
                        && string.Equals(d.TaskId, e.TaskId, StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrWhiteSpace(e.ProjectFile)
                            || string.Equals(d.ProjectFile, e.ProjectFile, StringComparison.OrdinalIgnoreCase)));
                    if (byTask != null)
                        return byTask.ThreadId;
                }
            }

            // Unresolved events fall back to the raw thread id, which may be blank, and the caller
            // then drops them.
            return e.ThreadId;
        }

        private async Task RefreshPeerPresenceAsync(DiscussDialogItem? dm)
        {
            if (dm is null || !dm.IsDirectMessage || _authRejected || !_auth.HasAnyToken || _disposed)
                return;
            var gen = Volatile.Read(ref _sessionGeneration);
            // The username is preferred; otherwise a positive peer id is sent as text, and a
            // dialog with neither is skipped.
            var subject = string.IsNullOrWhiteSpace(dm.PeerUsername)
                ? (dm.PeerId.HasValue && dm.PeerId.Value > 0 ? dm.PeerId.Value.ToString() : string.Empty)
                : dm.PeerUsername;
            if (string.IsNullOrWhiteSpace(subject))
                return;

            var snap = await _api.GetUserPresenceAsync(subject);
            // Results are discarded if the session was disposed, rejected, or replaced while the
            // request was in flight.
            if (snap == null || _disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
                return;

            // The cache key prefers the server's username, falling back to the dialog's peer
            // username.
            var peerUser = !string.IsNullOrWhiteSpace(snap.Username) ? snap.Username : dm.PeerUsername;
            if (!string.IsNullOrWhiteSpace(peerUser))
            {
                _presenceByUser[peerUser] = snap;
            }

            PostUi(() =>
            {
                // Session state is checked again on the UI thread because it may have changed
                // after the post.
                if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration))
                    return;
                dm.IsPeerOnline = snap.Online;
                dm.PresenceExpiresAtMs = snap.ExpiresAtMs;
                if (snap.LastSeenAtMs > 0)
                    dm.LastSeenAtMs = snap.LastSeenAtMs;
                if (!string.IsNullOrWhiteSpace(snap.LastSeenAtIso))
                    dm.LastSeenAtIso = snap.LastSeenAtIso;
                dm.RefreshPresenceBindings();
                // The header is refreshed only if this dialog is still the selected one.
                if (ReferenceEquals(SelectedDialog, dm))
                    HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        // Release decoded bitmaps on inactive cached threads, except the active and previous ones.
        private void ReleaseColdThreadBitmapsExcept(
            string? activeTid,
            string? keepPreviousTid,
            bool includeBlur = false)
        {
            List<EVTAREL.Discuss.Models.DiscussMessageItem>? toTrim = null;
            lock (_historySync)
            {
                // The active and previous threads are kept whole; every other cached thread is
                // treated as cold.
                foreach (var p in _historyCache)
                {
                    if (!string.IsNullOrWhiteSpace(activeTid) && string.Equals(p.Key, activeTid, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.IsNullOrWhiteSpace(keepPreviousTid)
                        && string.Equals(p.Key, keepPreviousTid, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Cap cold thread history at MaxColdThreadMessagesInMemory, dropping the oldest.
                    // Skip if thread is detached from the latest messages.
                    if (activeTid is not null && p.Value.Count > MaxColdThreadMessagesInMemory
                        && !(_isDetachedFromLatestByThread.GetValueOrDefault(p.Key)))
                    {
                        var itemsToTrim = p.Value.Count - MaxColdThreadMessagesInMemory;
                        p.Value.RemoveRange(0, itemsToTrim);
                        // Marking older history as available lets the dropped rows be loaded again
                        // later.
                        _hasMoreOlderByThread[p.Key] = true;
                    }

                    foreach (var row in p.Value)
                    {
                        // Rows are only collected under _historySync; releasing their bitmaps is
                        // posted to the UI thread.
                        if (row is not null && row.HasAnyDecodedBitmap(includeBlur))
                        {
                            (toTrim ??= new List<EVTAREL.Discuss.Models.DiscussMessageItem>()).Add(row);
                        }
                    }
                }
            }

            if (toTrim is null || toTrim.Count == 0)
                return;
            PostUi(() =>
            {
                if (_disposed)
                    return;
                for (var r = 0; r < toTrim.Count; r++)
                {
                    var row = toTrim[r];
                    // Selection may have changed since collection, so rows of the now-selected
                    // thread are spared when an active thread was given.
                    if (activeTid is not null && !string.IsNullOrWhiteSpace(_selectedThreadId)
                        && string.Equals(row.ThreadId, _selectedThreadId, StringComparison.OrdinalIgnoreCase))
                        continue;
                    row.ReleaseDecodedBitmaps(includeBlur);
                }
            });
        }

        private void WakePresenceClockLoop()
        {
            try
            {
                var gate = _presenceLoopWake;
                // A release happens only when the gate has no count, so many wake calls before the
                // loop runs collapse into one wake-up.
                if (gate != null && gate.CurrentCount == 0)
                    gate.Release();
            }
            catch (Exception ex)
            {
                // Failures from Release, such as a disposed gate, are logged and swallowed so a
                // wake attempt never throws to the caller.
                DiscussDiagnosticLogger.TraceSwallowed("session", "wake_presence_clock_loop_release_gate", ex, null);
            }
        }
    }
}
