/*
 * Applies live server events about read state, reactions and drawing links to the session's
 * dialogs, cached message histories, the active timeline and the local store. Each handler first
 * drops events when the session is disposed, auth was rejected, re-auth is paused or no token is
 * held, then checks that the thread or project is authorized. Shared collections are read and
 * changed under _collectionsSync (dialogs, reaction tracking) or _historySync (history cache), and
 * visible objects are changed only inside callbacks queued with PostUi. Most handlers capture
 * _sessionGeneration first, so a queued callback does nothing if IsSessionGenerationValid rejects
 * that generation. Storage writes are started without being awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Clears unread and reaction badges after the user's own account reads all threads elsewhere;
    /// the scope picks which dialogs count: "NON_PROJECT" means direct messages only, otherwise a
    /// non-blank ProjectFile limits it to dialogs of that project, and a blank one takes every
    /// dialog.
    /// </summary>
    internal void OnRealtimeAllThreadsRead(object sender, RealtimeAllReadEventArgs e)
    {
        // Unlike the other handlers, this one also accepts a null event and drops it.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e == null) return;

        var sessionGen = Volatile.Read(ref _sessionGeneration);
        // An event carrying this client's own ClientId is an echo of a local action and is
        // ignored.
        if (!string.IsNullOrWhiteSpace(e.ClientId)
            && string.Equals(e.ClientId.Trim(), _api.ClientId, StringComparison.Ordinal))
        {
            return;
        }

        // Both names lose surrounding spaces and leading '@' before the case-insensitive match, so
        // "@Alex " equals "alex"; an empty name on either side drops the event.
        var ownUsername = (_auth.Username ?? string.Empty).Trim().TrimStart('@');
        var readBy = (e.ReadBy ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrEmpty(readBy)
            || string.IsNullOrEmpty(ownUsername)
            || !string.Equals(readBy, ownUsername, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var scope = (e.Scope ?? string.Empty).Trim();
        var targetProj = (e.ProjectFile ?? string.Empty).Trim();
        // A PROJECT-scoped read for a project this session may not see is ignored; with a blank
        // ProjectFile the check is skipped.
        if (string.Equals(scope, "PROJECT", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(targetProj)
            && !IsAuthorizedProject(targetProj))
        {
            return;
        }

        // Only dialogs that actually show an unread count or a reaction badge are collected, so
        // the queued callback touches nothing else.
        var affected = new List<DiscussDialogItem>();
        lock (_collectionsSync)
        {
            foreach (var dlg in _allDialogs)
            {
                if (dlg == null) continue;
                if (string.Equals(scope, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
                {
                    if (!dlg.EffectiveIsDirectMessage) continue;
                }
                else if (!string.IsNullOrWhiteSpace(targetProj)
                         && !AreProjectKeysEquivalent(dlg.ProjectFile, targetProj)) continue;
                if (dlg.UnreadCount > 0 || dlg.ShowUnreadReactionBadge) affected.Add(dlg);
            }
        }

        // Even with no badge to clear, a PROJECT or blank scope still marks the inbox read: the
        // project key for PROJECT, null for a blank scope.
        if (affected.Count == 0)
        {
            if (string.Equals(scope, "PROJECT", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(scope))
            {
                PostUi(() =>
                {
                    if (!IsSessionGenerationValid(sessionGen)) return;
                    MarkProjectReadInInboxOnUi(
                        string.Equals(scope, "PROJECT", StringComparison.OrdinalIgnoreCase)
                            ? targetProj
                            : null);
                });
            }
            return;
        }

        // The selected thread is captured now, so the later callback compares against the thread
        // that was active when the event arrived.
        var activeTid = _selectedThreadId;
        // Dropping the tracked reaction message ids makes the reaction handler start a fresh set
        // for these threads; otherwise the next reaction would bring back the old count.
        lock (_collectionsSync)
        {
            foreach (var dlg in affected)
            {
                if (!string.IsNullOrWhiteSpace(dlg.ThreadId))
                    _unreadReactionMsgIdsByThread.Remove(dlg.ThreadId.Trim());
            }
        }

        // All visible changes happen in one queued callback: reset counters, tidy the active
        // timeline if it was affected, update the inbox, then resync the project summary and raise
        // HeaderStatusChanged.
        PostUi(() =>
        {
            if (!IsSessionGenerationValid(sessionGen)) return;
            foreach (var dlg in affected)
            {
                if (dlg.UnreadCount > 0) dlg.UnreadCount = 0;
                if (dlg.ShowUnreadReactionBadge)
                {
                    dlg.HasUnreadReaction = false;
                    dlg.UnreadReactionCount = 0;
                    dlg.UnreadReactionMessageId = null;
                }
            }

            // The thread id match here is case-insensitive and untrimmed.
            if (!string.IsNullOrWhiteSpace(activeTid)
                && affected.Any(d => string.Equals(d.ThreadId, activeTid, StringComparison.OrdinalIgnoreCase)))
            {
                DismissUnreadDividerForThread(activeTid);
                ClearActiveThreadMentions();
                RefreshActiveTimelinePresentationOnUi();
            }

            if (string.Equals(scope, "PROJECT", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(scope))
            {
                MarkProjectReadInInboxOnUi(
                    string.Equals(scope, "PROJECT", StringComparison.OrdinalIgnoreCase)
                        ? targetProj
                        : null);
            }

            SyncActiveProjectSummaryFromDialogs();
            HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Handles a read receipt for one or more threads: a read by the user's own account marks
    /// incoming messages read, while a read by anyone else marks the user's outgoing messages as
    /// read by that person.
    /// </summary>
    internal void OnRealtimeThreadRead(object sender, RealtimeThreadReadEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken) return;

        // Without a reader name the event cannot be told apart as self or peer, so it is dropped.
        if (string.IsNullOrWhiteSpace(e.ReadBy))
        {
            return;
        }

        var sessionGen = Volatile.Read(ref _sessionGeneration);
        // ThreadId and ThreadIds are merged into one case-insensitive set of trimmed ids, keeping
        // only threads that pass the authorization check; duplicates collapse.
        var candidateThreadIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(e.ThreadId)
            && IsAuthorizedProjectOrChannelForThread(e.ThreadId, null, e.Channel, out _))
        {
            candidateThreadIds.Add(e.ThreadId.Trim());
        }

        if (e.ThreadIds != null)
        {
            foreach (var tid in e.ThreadIds)
            {
                if (!string.IsNullOrWhiteSpace(tid)
                    && IsAuthorizedProjectOrChannelForThread(tid, null, e.Channel, out _))
                {
                    candidateThreadIds.Add(tid.Trim());
                }
            }
        }

        if (candidateThreadIds.Count == 0)
        {
            return;
        }

        var readBy = e.ReadBy.Trim().TrimStart('@');
        var ownUsername = (_auth.Username ?? string.Empty).Trim().TrimStart('@');
        var isSelfRead = string.Equals(readBy, ownUsername, StringComparison.OrdinalIgnoreCase);
        // True when at least one candidate id passes IsDmThreadIdentifier; it gates the
        // direct-message fallback below.
        var allCandidateAreDm = candidateThreadIds.Any(IsDmThreadIdentifier);

        // The match set starts with every candidate, so cached histories for those ids are
        // processed even when no dialog object exists for them.
        var matchedThreadIds = new HashSet<string>(candidateThreadIds, StringComparer.OrdinalIgnoreCase);
        var matchedDialogs = new List<DiscussDialogItem>();

        lock (_collectionsSync)
        {
            foreach (var dlg in _allDialogs)
            {
                if (dlg == null || string.IsNullOrWhiteSpace(dlg.ThreadId)) continue;
                var tid = dlg.ThreadId.Trim();

                var directMatch = candidateThreadIds.Contains(tid);
                // When a peer reads a direct message under an id that no dialog holds, a
                // direct-message dialog whose PeerUsername equals the reader (after trim and '@'
                // removal) is still matched, and its own thread id joins the match set.
                var dmFallbackMatch = !directMatch
                    && !isSelfRead
                    && allCandidateAreDm
                    && dlg.IsDirectMessage
                    && !string.IsNullOrWhiteSpace(readBy)
                    && string.Equals(
                        (dlg.PeerUsername ?? string.Empty).Trim().TrimStart('@'),
                        readBy,
                        StringComparison.OrdinalIgnoreCase);

                if (directMatch || dmFallbackMatch)
                {
                    matchedDialogs.Add(dlg);
                    matchedThreadIds.Add(tid);
                }
            }
        }

        var activeTid = _selectedThreadId;
        if (!string.IsNullOrWhiteSpace(activeTid) && candidateThreadIds.Contains(activeTid.Trim()))
        {
            matchedThreadIds.Add(activeTid.Trim());
        }

        // The self-read path computes the newest known message time from the matched dialogs and
        // from the last item of each matched cached history.
        if (isSelfRead)
        {
            var maxKnownTime = 0L;
            foreach (var dlg in matchedDialogs)
            {
                if (dlg.LastMessageTime > maxKnownTime) maxKnownTime = dlg.LastMessageTime;
            }

            var incomingMsgs = new List<DiscussMessageItem>();
            var selfChangedByThread = new Dictionary<string, List<DiscussMessageItem>>(StringComparer.OrdinalIgnoreCase);
            lock (_historySync)
            {
                foreach (var kv in _historyCache)
                {
                    if (!matchedThreadIds.Contains(kv.Key.Trim())) continue;
                    var msgs = kv.Value;
                    if (msgs.Count == 0) continue;
                    // The last item of the list is taken as the newest; e.g. dialog time 900 and
                    // tail CreatedAt 950 give maxKnownTime 950.
                    var tailTime = msgs[^1].CreatedAt;
                    if (tailTime > maxKnownTime) maxKnownTime = tailTime;
                    // Incoming messages not yet marked read are gathered per thread, both to flag
                    // them in the callback and to persist them afterwards.
                    var directIncomingUnread = msgs
                        .Where(m => !m.IsOwnMessage && !m.IsIncomingRead)
                        .ToList();
                    if (directIncomingUnread.Count == 0) continue;

                    incomingMsgs.AddRange(directIncomingUnread);
                    TouchHistoryLruLocked(kv.Key);
                    selfChangedByThread[kv.Key] = directIncomingUnread;
                }
            }

            // The stored time per thread never goes back: with a previous 1000 and a new 950 the
            // entry stays 1000. If nothing is known (0), no entry is written.
            if (maxKnownTime > 0)
            {
                foreach (var ck in matchedThreadIds)
                {
                    _markedReadLastMsgTimeByThread.AddOrUpdate(
                        ck,
                        maxKnownTime,
                        (_, prev) => Math.Max(prev, maxKnownTime));
                }
            }

            PostUi(() =>
            {
                // This callback checks only _disposed and _authRejected, not the captured
                // generation.
                if (_disposed || _authRejected) return;
                foreach (var dlg in matchedDialogs)
                {
                    if (dlg.UnreadCount > 0) dlg.UnreadCount = 0;
                }
                SyncActiveProjectSummaryFromDialogs();

                var hitInActive = !string.IsNullOrWhiteSpace(_selectedThreadId)
                                  && matchedThreadIds.Contains(_selectedThreadId.Trim());

                // A HashSet of items removes doubles when the same object is both in the cache and
                // in the active list.
                var allTargets = new HashSet<DiscussMessageItem>(incomingMsgs);
                if (hitInActive)
                {
                    for (var i = 0; i < ActiveMessages.Count; i++)
                    {
                        var m = ActiveMessages[i];
                        if (!m.IsOwnMessage && !m.IsIncomingRead) allTargets.Add(m);
                        // Grouped media items hold their own read flags, so each one is checked
                        // apart from its parent.
                        if (m.GroupMediaItems.Count > 0)
                        {
                            for (var k = 0; k < m.GroupMediaItems.Count; k++)
                            {
                                var mm = m.GroupMediaItems[k];
                                if (!mm.IsOwnMessage && !mm.IsIncomingRead) allTargets.Add(mm);
                            }
                        }
                    }
                }

                foreach (var item in allTargets)
                {
                    item.DeliveryStatus = "READ";
                }
                foreach (var kv in selfChangedByThread)
                {
                    if (kv.Value.Count == 0) continue;
                    // Only threads whose cached messages changed are persisted; the returned task
                    // is discarded.
                    _ = _storage.UpdateMessagesReadStateAsync(kv.Key, kv.Value);
                }

                // Any matched thread where a local self-read was sent within the last 8000 ms
                // leaves the divider alone; e.g. sent at tick 100000 and checked at 106500 gives
                // 6500 ≤ 8000, so it is kept.
                var suppressByRecentLocalSend = matchedThreadIds.Any(key =>
                    _lastSelfReadSentTickByThread.TryGetValue(key, out var lastTick)
                    && Environment.TickCount64 - lastTick <= 8000L);

                if (!suppressByRecentLocalSend && hitInActive)
                {
                    DismissUnreadDividerForThread(_selectedThreadId);
                    RefreshActiveTimelinePresentationOnUi();
                    RemoteThreadReadDismissedDivider?.Invoke(this, _selectedThreadId);
                }
            });
            return;
        }

        // Peer path: collects the cached messages that IsPeerOutgoingReadTarget accepts for this
        // reader, grouped by history key for persistence.
        var cachedOwnMsgs = new List<DiscussMessageItem>();
        var peerChangedByThread = new Dictionary<string, List<DiscussMessageItem>>(StringComparer.OrdinalIgnoreCase);

        lock (_historySync)
        {
            foreach (var kv in _historyCache)
            {
                if (!matchedThreadIds.Contains(kv.Key.Trim())) continue;
                var ownMsgs = kv.Value
                    .Where(m => IsPeerOutgoingReadTarget(m, e.ReadBy))
                    .ToList();
                if (ownMsgs.Count == 0) continue;
                cachedOwnMsgs.AddRange(ownMsgs);
                TouchHistoryLruLocked(kv.Key);
                peerChangedByThread[kv.Key] = ownMsgs;
            }
        }

        var hitInActivePeer = !string.IsNullOrWhiteSpace(activeTid)
                              && matchedThreadIds.Contains(activeTid.Trim());

        // With nothing cached to change and the active thread not involved, no callback is queued.
        if (cachedOwnMsgs.Count == 0 && !hitInActivePeer)
        {
            return;
        }

        PostUi(() =>
        {
            if (!IsSessionGenerationValid(sessionGen)) return;
            // The active timeline is scanned again inside the callback because its items may
            // differ from the cached objects collected earlier.
            var targets = new HashSet<DiscussMessageItem>(cachedOwnMsgs);
            if (!string.IsNullOrWhiteSpace(_selectedThreadId)
                && matchedThreadIds.Contains(_selectedThreadId.Trim()))
            {
                for (var i = 0; i < ActiveMessages.Count; i++)
                {
                    var m = ActiveMessages[i];
                    if (IsPeerOutgoingReadTarget(m, e.ReadBy)) targets.Add(m);
                    if (m.GroupMediaItems.Count > 0)
                    {
                        for (var k = 0; k < m.GroupMediaItems.Count; k++)
                        {
                            var gm = m.GroupMediaItems[k];
                            if (IsPeerOutgoingReadTarget(gm, e.ReadBy)) targets.Add(gm);
                        }
                    }
                }
            }

            // With no target and nothing to persist, the callback stops before any write.
            if (targets.Count == 0 && peerChangedByThread.Count == 0) return;

            foreach (var item in targets)
            {
                item.DeliveryStatus = "READ";
                // ReadBy takes the event's value as sent, with no trimming or '@' removal.
                item.ReadBy = e.ReadBy;
            }
            foreach (var kv in peerChangedByThread)
            {
                if (kv.Value.Count == 0) continue;
                _ = _storage.UpdateMessagesReadStateAsync(kv.Key, kv.Value);
            }
        });
    }

    /// <summary>
    /// Applies a reaction change to the message, then either marks reactions read straight away
    /// (thread open and auto-read allowed) or updates the dialog's reaction badge.
    /// </summary>
    private void OnRealtimeMessageReactionUpdated(object sender, RealtimeMessageReactionEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken) return;
        if (e.MessageId <= 0)
        {
            return;
        }

        if (!IsAuthorizedProjectOrChannelForThread(e.ThreadId, null, e.Channel, out _))
        {
            return;
        }

        // The generation value read here is not kept.
        Volatile.Read(ref _sessionGeneration);
        // The reaction data is applied before any badge decision, so the message shows the new
        // reactions on both paths.
        ApplyMessageReactionUpdate(e.ThreadId, e.MessageId, e.Reactions);

        var selfUsername = (_auth.Username ?? string.Empty).Trim().TrimStart('@');
        var actorUsername = (e.ActorUsername ?? string.Empty).Trim().TrimStart('@');
        var messageSenderUsername = (e.MessageSenderUsername ?? string.Empty).Trim().TrimStart('@');

        // The actor counts as another user when the actor name is non-empty and either the own
        // name is unknown or the two differ ignoring case.
        var actorIsOther = !string.IsNullOrEmpty(actorUsername)
                           && (string.IsNullOrEmpty(selfUsername)
                               || !string.Equals(actorUsername, selfUsername, StringComparison.OrdinalIgnoreCase));

        // The sender name, when sent, decides ownership by comparing names; when it is blank the
        // cached history is asked instead, so a message missing from the cache counts as not mine.
        var messageIsMine = string.IsNullOrEmpty(messageSenderUsername)
            ? IsKnownOwnMessage(e.ThreadId, e.MessageId)
            : !string.IsNullOrEmpty(selfUsername)
              && string.Equals(messageSenderUsername, selfUsername, StringComparison.OrdinalIgnoreCase);

        // A reaction set with every list empty or null means the last reaction was removed; this
        // decides between adding and removing the message from tracking.
        var hasAnyReactionEntry = e.Reactions != null
            && e.Reactions.Values.Any(v => v != null && v.Count > 0);

        var threadIsActive = !string.IsNullOrWhiteSpace(_selectedThreadId)
                             && string.Equals(_selectedThreadId, e.ThreadId, StringComparison.OrdinalIgnoreCase);
        var canAutoMarkReactionsRead = false;
        if (threadIsActive)
        {
            try
            {
                // A null ShouldAutoMarkThreadRead delegate yields null, and null != false is true,
                // so auto-read is allowed; only an explicit false or a thrown exception blocks it.
                canAutoMarkReactionsRead = ShouldAutoMarkThreadRead?.Invoke(e.ThreadId) != false;
            }
            catch
            {
                canAutoMarkReactionsRead = false;
            }
        }

        // In the open thread the server is told only when another user reacted to the user's own
        // message and reactions remain; badges are cleared either way and badge tracking is
        // skipped.
        if (canAutoMarkReactionsRead)
        {
            if (actorIsOther && messageIsMine && hasAnyReactionEntry)
            {
                _ = _api.MarkThreadReactionsReadAsync(e.ThreadId, e.MessageId);
            }
            ClearDialogUnreadReactions(e.ThreadId);
            return;
        }

        // Badge tracking keeps, per trimmed thread id, the ids of own messages that have unread
        // reactions from others.
        if (!string.IsNullOrWhiteSpace(e.ThreadId) && actorIsOther && messageIsMine)
        {
            var cleanTid = e.ThreadId.Trim();
            int trackedCount;
            long? latestMsgId;
            DiscussDialogItem dlg;
            lock (_collectionsSync)
            {
                if (!_unreadReactionMsgIdsByThread.TryGetValue(cleanTid, out var trackedSet))
                {
                    trackedSet = new HashSet<long>();
                    _unreadReactionMsgIdsByThread[cleanTid] = trackedSet;
                }

                if (hasAnyReactionEntry) trackedSet.Add(e.MessageId);
                else trackedSet.Remove(e.MessageId);

                trackedCount = trackedSet.Count;
                // The badge points at the highest tracked id; e.g. the set {12, 40} gives count 2
                // and message 40, and an empty set gives null.
                latestMsgId = trackedCount > 0 ? trackedSet.Max() : null;
                dlg = _allDialogs.FirstOrDefault(d =>
                    string.Equals(d.ThreadId, cleanTid, StringComparison.OrdinalIgnoreCase));
            }

            // With no dialog for the thread the tracked set is still updated, but no badge change
            // is queued.
            if (dlg != null)
            {
                PostUi(() =>
                {
                    if (_disposed || _authRejected) return;
                    if (trackedCount > 0)
                    {
                        dlg.UnreadReactionMessageId = latestMsgId ?? e.MessageId;
                        dlg.UnreadReactionCount = trackedCount;
                        dlg.HasUnreadReaction = true;
                    }
                    else
                    {
                        dlg.HasUnreadReaction = false;
                        dlg.UnreadReactionCount = 0;
                        dlg.UnreadReactionMessageId = null;
                    }
                    HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
                });
            }
        }
    }

    /// <summary>
    /// Returns false when the message is not found in cached history.
    /// </summary>
    private bool IsKnownOwnMessage(string threadId, long messageId)
    {
        lock (_historySync)
        {
            var (_, _, item) = FindMessageInHistoryLocked(threadId, messageId);
            return item?.IsOwnMessage == true;
        }
    }

    /// <summary>
    /// Forwards a drawing-link event once both ids are positive and the thread passes
    /// authorization.
    /// </summary>
    private void OnRealtimeMessageDrawingLinked(object sender, RealtimeMessageDrawingLinkedEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken) return;
        if (e.MessageId <= 0 || e.LinkedDrawingId <= 0) return;
        if (!IsAuthorizedProjectOrChannelForThread(e.ThreadId, null, e.Channel, out _)) return;

        ApplyMessageDrawingLinkedUpdate(
            e.ThreadId,
            e.MessageId,
            e.LinkedDrawingId,
            e.LinkedDrawingCode,
            e.LinkedDrawingTitle,
            e.LinkedDrawingRevision,
            e.LinkedDrawingDiscipline);
    }

    /// <summary>
    /// Forwards a pinned-photo event under the same checks as the drawing-link handler.
    /// </summary>
    private void OnRealtimeMessagePhotoPinned(object sender, RealtimeMessagePhotoPinnedEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken) return;
        if (e.MessageId <= 0 || e.LinkedDrawingId <= 0) return;
        if (!IsAuthorizedProjectOrChannelForThread(e.ThreadId, null, e.Channel, out _)) return;

        ApplyMessagePhotoPinnedUpdate(
            e.ThreadId,
            e.MessageId,
            e.LinkedDrawingId,
            e.LinkedDrawingCode,
            e.LinkedDrawingTitle,
            e.LinkedDrawingRevision,
            e.LinkedDrawingDiscipline,
            e.PinnedDrawingPinId,
            e.PinnedDrawingPage,
            e.PinnedDrawingZone);
    }

    /// <summary>
    /// Writes the drawing link and pin placement onto the cached message quietly under the history
    /// lock, starts a store upsert, then in a queued callback refreshes that object and applies the
    /// pin to every active message or grouped media item with the same id.
    /// </summary>
    internal void ApplyMessagePhotoPinnedUpdate(
        string hintThreadId,
        long messageId,
        int drawingId,
        string drawingCode,
        string drawingTitle,
        string drawingRevision,
        string drawingDiscipline,
        int pinId,
        int page,
        string zone)
    {
        if (messageId <= 0 || drawingId <= 0) return;
        var sessionGen = Volatile.Read(ref _sessionGeneration);

        DiscussMessageItem targetItem = null;
        // The thread key returned by the lookup replaces the hint when the message is found;
        // otherwise nothing is changed or saved.
        var resolvedThreadId = hintThreadId ?? string.Empty;
        lock (_historySync)
        {
            var (tid, msgs, item) = FindMessageInHistoryLocked(hintThreadId, messageId);
            if (item != null && msgs != null)
            {
                resolvedThreadId = tid;
                targetItem = item;
                targetItem.SetLinkedDrawingFieldsWithoutNotify(drawingId, drawingCode, drawingTitle, drawingRevision, drawingDiscipline);
                // A pin id of zero or less is stored as null and the page is at least 1; e.g. page
                // 0 or -3 becomes 1.
                targetItem.PinnedDrawingPinId = pinId > 0 ? pinId : null;
                targetItem.PinnedDrawingPage = Math.Max(1, page);
                targetItem.PinnedDrawingZone = zone ?? string.Empty;
                TouchHistoryLruLocked(resolvedThreadId);
            }
        }

        // Only a message found in cache, with a non-blank thread key, is written to the store.
        if (targetItem != null && !string.IsNullOrWhiteSpace(resolvedThreadId))
        {
            _ = _storage.UpsertMessagesAsync(resolvedThreadId, new[] { targetItem });
        }

        var targetCopy = targetItem;
        PostUi(() =>
        {
            if (!IsSessionGenerationValid(sessionGen)) return;
            // The cached object was changed without change notification, so it is refreshed here
            // inside the callback.
            targetCopy?.RefreshLinkedDrawing();
            for (var i = 0; i < ActiveMessages.Count; i++)
            {
                var m = ActiveMessages[i];
                if (m.Id == messageId)
                {
                    // The active items receive the raw pinId, page and zone values from the event.
                    m.ApplyPinnedDrawingPhoto(drawingId, drawingCode, drawingTitle, drawingRevision, drawingDiscipline, pinId, page, zone);
                }
                if (m.GroupMediaItems.Count > 0)
                {
                    for (var k = 0; k < m.GroupMediaItems.Count; k++)
                    {
                        var gm = m.GroupMediaItems[k];
                        if (gm.Id == messageId)
                        {
                            gm.ApplyPinnedDrawingPhoto(drawingId, drawingCode, drawingTitle, drawingRevision, drawingDiscipline, pinId, page, zone);
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Accepts an unlink event when it names a message, a drawing or a list of unlinked messages;
    /// all three empty drops it.
    /// </summary>
    private void OnRealtimeMessageDrawingUnlinked(object sender, RealtimeMessageDrawingUnlinkedEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken) return;
        if (e.MessageId <= 0 && e.DrawingId <= 0 && e.UnlinkedMessages.Count == 0) return;

        // Authorization is checked only when a thread id is present; events without one pass
        // straight to the update.
        if (!string.IsNullOrWhiteSpace(e.ThreadId)
            && !IsAuthorizedProjectOrChannelForThread(e.ThreadId, null, e.Channel, out _))
        {
            return;
        }

        ApplyMessageDrawingUnlinkedUpdate(
            e.ThreadId,
            e.MessageId,
            e.DrawingId,
            e.DrawingDeleted,
            e.UnlinkedMessages);
    }

    /// <summary>
    /// Same flow as the pinned-photo update without the pin fields: quiet field update in cache,
    /// store upsert, then refresh or apply in a queued callback.
    /// </summary>
    internal void ApplyMessageDrawingLinkedUpdate(
        string hintThreadId,
        long messageId,
        int drawingId,
        string drawingCode,
        string drawingTitle,
        string drawingRevision,
        string drawingDiscipline)
    {
        if (messageId <= 0 || drawingId <= 0) return;
        var sessionGen = Volatile.Read(ref _sessionGeneration);

        DiscussMessageItem targetItem = null;
        var resolvedThreadId = hintThreadId ?? string.Empty;
        lock (_historySync)
        {
            var (tid, msgs, item) = FindMessageInHistoryLocked(hintThreadId, messageId);
            if (item != null && msgs != null)
            {
                resolvedThreadId = tid;
                targetItem = item;
                targetItem.SetLinkedDrawingFieldsWithoutNotify(drawingId, drawingCode, drawingTitle, drawingRevision, drawingDiscipline);
                TouchHistoryLruLocked(resolvedThreadId);
            }
        }

        if (targetItem != null && !string.IsNullOrWhiteSpace(resolvedThreadId))
        {
            _ = _storage.UpsertMessagesAsync(resolvedThreadId, new[] { targetItem });
        }

        var targetCopy = targetItem;
        PostUi(() =>
        {
            if (!IsSessionGenerationValid(sessionGen)) return;
            targetCopy?.RefreshLinkedDrawing();
            for (var i = 0; i < ActiveMessages.Count; i++)
            {
                var m = ActiveMessages[i];
                if (m.Id == messageId)
                {
                    // An active item that is the same object as the cached one already holds the
                    // new fields and only needs a refresh; a separate instance with the same id
                    // gets the fields applied directly.
                    if (ReferenceEquals(m, targetCopy))
                        m.RefreshLinkedDrawing();
                    else
                        m.ApplyLinkedDrawing(drawingId, drawingCode, drawingTitle, drawingRevision, drawingDiscipline);
                }
                if (m.GroupMediaItems.Count > 0)
                {
                    for (var k = 0; k < m.GroupMediaItems.Count; k++)
                    {
                        var gm = m.GroupMediaItems[k];
                        if (gm.Id == messageId)
                        {
                            if (ReferenceEquals(gm, targetCopy))
                                gm.RefreshLinkedDrawing();
                            else
                                gm.ApplyLinkedDrawing(drawingId, drawingCode, drawingTitle, drawingRevision, drawingDiscipline);
                        }
                    }
                }
            }
        });
    }
}
