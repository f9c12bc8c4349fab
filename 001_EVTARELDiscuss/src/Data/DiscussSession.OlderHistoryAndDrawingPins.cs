/*
 * Loads and merges chat data for one session: older thread history comes from the local store
 * first and from the server only when the store adds nothing to show, with every merge
 * deduplicated by positive message id under `_historySync`. A generation number read before each
 * await is checked afterwards, so results that arrive after the session changes are dropped.
 * Static helpers decide whether a dialog is a direct message, collapse duplicate direct-message
 * rows and merge listener lists. The remaining public methods check that the session is ready
 * before calling `_api`. They update cached rows through UI posts, either optimistically before
 * the server call or after it succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>Load older history from local DB first, then network pagination.</summary>
    public async Task<int> LoadOlderMessagesAsync()
    {
        DiscussDialogItem? dialog = SelectedDialog;
        if (dialog is null || string.IsNullOrWhiteSpace(dialog.ThreadId) || _disposed || _authRejected)
            return 0;

        // A zero timeout makes an overlapping call return 0 at once instead of queueing. The wait
        // sits outside the try, so the finally releases the gate only when this call actually took
        // it.
        if (!await _loadOlderGate.WaitAsync(0)) return 0;

        // This snapshot is compared with the live generation after each await. A mismatch means
        // the session moved on, and the loaded rows are discarded.
        int gen = Volatile.Read(ref _sessionGeneration);
        try
        {
            string tid = dialog.ThreadId;
            List<DiscussMessageItem>? current;
            // With no snapshot or an empty snapshot there is nothing to page back from, so the
            // thread is marked as having no older history.
            if (!TryGetHistorySnapshot(tid, out current) || current is null || current.Count == 0)
            {
                _hasMoreOlderByThread[tid] = false;
                PostUi(() => OlderMessagesAvailabilityChanged?.Invoke(this, false));
                return 0;
            }

            // The anchor is the earliest positive timestamp. For CreatedAt values 0, 1700 and 1500
            // it is 1500. DefaultIfEmpty keeps Min from throwing when every timestamp is 0, and
            // that case stops paging below.
            long earliestTs = current.Where(m => m.CreatedAt > 0).Select(m => m.CreatedAt).DefaultIfEmpty(0L).Min();
            if (earliestTs <= 0)
            {
                _hasMoreOlderByThread[tid] = false;
                PostUi(() => OlderMessagesAvailabilityChanged?.Invoke(this, false));
                return 0;
            }

            // Rows at or before this cleared cutoff are hidden. A value of 0 or less means the
            // thread was never cleared.
            long cutoff = GetClearedCutoff(tid);
            var curExistingIds = new HashSet<long>(current.Where(m => m.Id > 0).Select(m => m.Id));

            // ── Phase 1: local DB (up to 100 messages earlier than earliestTs) ──
            LocalHistoryPageResult localPage = await _storage.LoadOlderHistoryBeforeTimestampAsync(
                tid, earliestTs, curExistingIds, 100);

            if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected)
                return 0;

            // The bound is inclusive, so rows sharing the anchor timestamp are allowed in, and Add
            // returning false drops ids already shown or repeated in the page. Rows with no
            // positive id are never deduplicated. Sorting oldest first lets the list be prepended
            // as one block.
            var localOlder = localPage.Messages
                .Where(m => (cutoff <= 0 || m.CreatedAt > cutoff) && m.CreatedAt <= earliestTs)
                .Where(m => m.Id <= 0
                    ? true
                    : curExistingIds.Add(m.Id))
                .OrderBy(m => m.CreatedAt)
                .ThenBy(m => m.Id)
                .ToList();

            if (localOlder.Count > 0)
            {
                // ── Phase 1b: merge & dedup — prevent concurrent timeline mutation and duplicate trimming ──
                bool localNextHasMore = localPage.HasMoreOlder || _auth.HasAnyToken;
                lock (_historySync)
                {
                    // The cache may have changed during the await, so the latest list is read
                    // again under the lock and the rows are deduplicated against it a second time.
                    // The snapshot taken earlier is only a fallback.
                    List<DiscussMessageItem> mem = _historyCache.TryGetValue(tid, out List<DiscussMessageItem>? m0)
                        ? m0
                        : current;
                    var latestIds = new HashSet<long>(mem.Where(m => m.Id > 0).Select(m => m.Id));
                    var deduped = localOlder.Where(m => m.Id <= 0 || latestIds.Add(m.Id)).ToList();
                    if (deduped.Count > 0)
                    {
                        var merged = new List<DiscussMessageItem>(deduped.Count + mem.Count);
                        merged.AddRange(deduped);
                        merged.AddRange(mem);
                        SetHistoryLocked(tid, merged);
                    }
                    // Only the rows that survived the second dedup are shown, so the UI matches
                    // what was merged.
                    localOlder = deduped;
                    _hasMoreOlderByThread[tid] = localNextHasMore;
                }

                // The method returns here only when rows were merged and the thread is still
                // selected. Otherwise it goes on to the network phase.
                if (localOlder.Count > 0 && gen == Volatile.Read(ref _sessionGeneration)
                    && !_disposed && !_authRejected
                    && string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    List<DiscussMessageItem> prependSnapshot = localOlder;
                    PostUi(() =>
                    {
                        // Selection can change between posting and running, so it is checked again
                        // on the UI thread before the timeline is touched.
                        if (_disposed || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                            return;
                        // The rows are ordered oldest first, so inserting them at index 0 keeps
                        // the timeline in ascending order.
                        ActiveMessages.InsertRange(0, prependSnapshot);
                        for (int si = 0; si < prependSnapshot.Count; si++)
                            HydrateThumbnailIfNeeded(prependSnapshot[si], maxDisplayWidth: 720);
                        RefreshActiveTimelinePresentationOnUi(null);
                        OlderMessagesAvailabilityChanged?.Invoke(this, localNextHasMore);
                    });
                    return localOlder.Count;
                }
            }

            // ── Phase 2: network — fetch only what's not in local DB ──
            if (!_auth.HasAnyToken)
            {
                _hasMoreOlderByThread[tid] = false;
                PostUi(() => OlderMessagesAvailabilityChanged?.Invoke(this, false));
                return 0;
            }

            // The server page uses the same anchor as the local query. This phase runs only when
            // the local rows were not shown.
            DiscussMessagesPageResult page = await _api
                .GetThreadMessagesPageAsync(tid, dialog.ProjectFile, dialog.TaskId, limit: 100, beforeTimestamp: earliestTs);

            if (gen != Volatile.Read(ref _sessionGeneration) || _disposed || _authRejected)
                return 0;

            if (page.ClearedAtMs > 0)
            {
                // The cleared cutoff only moves forward because the larger value is kept. Saving
                // it to storage is not awaited.
                _clearedCutoffs.AddOrUpdate(tid, page.ClearedAtMs, (_, prev) => Math.Max(prev, page.ClearedAtMs));
                _ = _storage.SaveClearedCutoffAsync(tid, page.ClearedAtMs);
            }

            cutoff = GetClearedCutoff(tid);
            List<DiscussMessageItem> olderToPrepend;
            List<DiscussMessageItem> diskSnapshot;
            bool hasMore;
            lock (_historySync)
            {
                List<DiscussMessageItem> mem = _historyCache.TryGetValue(tid, out List<DiscussMessageItem>? m0)
                    ? m0
                    : current;
                var existingIds = new HashSet<long>(mem.Where(m => m.Id > 0).Select(m => m.Id));
                // Unlike the local filter, this one has no guard for a cutoff of 0 or less. Rows
                // are deduplicated against the freshly read cache.
                olderToPrepend = page.Messages
                    .Where(m => m.CreatedAt > cutoff && m.CreatedAt <= earliestTs
                        && (m.Id <= 0 || existingIds.Add(m.Id)))
                    .OrderBy(m => m.CreatedAt)
                    .ThenBy(m => m.Id)
                    .ToList();

                // A page that adds nothing stops paging even when the server reports more.
                // Otherwise every later call would ask again with the same anchor and get the same
                // rows.
                hasMore = page.HasMoreOlder && olderToPrepend.Count > 0;
                _hasMoreOlderByThread[tid] = hasMore;
                if (olderToPrepend.Count > 0)
                {
                    var merged = new List<DiscussMessageItem>(olderToPrepend.Count + mem.Count);
                    merged.AddRange(olderToPrepend);
                    merged.AddRange(mem);
                    SetHistoryLocked(tid, merged);
                    // The list is copied under the lock, so the pin sync outside the lock sees a
                    // stable list.
                    diskSnapshot = merged.ToList();
                }
                else
                {
                    diskSnapshot = mem.ToList();
                }
            }

            if (olderToPrepend.Count > 0)
            {
                await _storage.MergeHistorySliceAsync(tid, olderToPrepend, cutoff, prependOlder: true);
                SyncPinsFromMessagesPage(tid, page, diskSnapshot);

                if (gen == Volatile.Read(ref _sessionGeneration)
                    && !_disposed && !_authRejected
                    && string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                {
                    List<DiscussMessageItem> prependSnapshot = olderToPrepend;
                    PostUi(() =>
                    {
                        if (_disposed || !string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase))
                            return;
                        ActiveMessages.InsertRange(0, prependSnapshot);
                        for (int si = 0; si < prependSnapshot.Count; si++)
                            HydrateThumbnailIfNeeded(prependSnapshot[si], maxDisplayWidth: 720);
                        RefreshActiveTimelinePresentationOnUi(null);
                        OlderMessagesAvailabilityChanged?.Invoke(this, hasMore);
                    });
                    return olderToPrepend.Count;
                }
            }

            // This branch covers a page that added nothing, or rows that were merged while the
            // thread was no longer selected. The count returned still includes rows merged into
            // the cache but not shown.
            PostUi(() => OlderMessagesAvailabilityChanged?.Invoke(this, hasMore));
            return olderToPrepend.Count;
        }
        catch (Exception)
        {
            // Any failure returns 0 without raising the availability event. The gate is still
            // released in the finally.
            return 0;
        }
        finally
        {
            _loadOlderGate.Release();
        }
    }

    internal static bool IsDirectMessageThreadOrScope(string? threadId, string? projectFile, string? taskId)
    {
        // The thread id is matched untrimmed, while the project file and task id are trimmed. A
        // task id of " DM:42 " therefore counts as a direct message.
        string tid = threadId ?? string.Empty;
        string pf = (projectFile ?? string.Empty).Trim();
        string tk = (taskId ?? string.Empty).Trim();
        return tid.StartsWith("dm_", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("thread_NON_PROJECT_", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("thread_INDIVIDUAL_", StringComparison.OrdinalIgnoreCase)
               || tid.StartsWith("thread_NON-PROJECT_", StringComparison.OrdinalIgnoreCase)
               || tk.StartsWith("DM_", StringComparison.OrdinalIgnoreCase)
               || tk.StartsWith("DM:", StringComparison.OrdinalIgnoreCase)
               || pf.Equals("NON_PROJECT", StringComparison.OrdinalIgnoreCase)
               || pf.Equals("NON-PROJECT", StringComparison.OrdinalIgnoreCase)
               || pf.Equals("INDIVIDUAL", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when two DM rows point at the same peer (or both are Saved Messages).
    /// Rows matched by peer id, username, task id or peer name are one chat.
    /// </summary>
    internal static bool AreSameDirectMessagePeer(DiscussDialogItem? a, DiscussDialogItem? b)
    {
        // Checks run from strongest to weakest, and the first check where both sides have a value
        // decides the result. For example, two positive PeerIds settle it even if the usernames
        // differ.
        if (a is null || b is null || !a.EffectiveIsDirectMessage || !b.EffectiveIsDirectMessage)
            return false;

        // A Saved Messages row only ever matches another Saved Messages row.
        if (a.EffectiveIsSavedMessages || b.EffectiveIsSavedMessages)
            return a.EffectiveIsSavedMessages && b.EffectiveIsSavedMessages;

        if (a.PeerId is > 0 && b.PeerId is > 0)
            return a.PeerId.Value == b.PeerId.Value;

        string ua = (a.PeerUsername ?? string.Empty).Trim().TrimStart('@');
        string ub = (b.PeerUsername ?? string.Empty).Trim().TrimStart('@');
        if (ua.Length > 0 && ub.Length > 0)
            return string.Equals(ua, ub, StringComparison.OrdinalIgnoreCase);

        // The task id is used as the peer id. For example, a.PeerId 42 and b.TaskId "42" with no
        // b.PeerId counts as the same peer. This point is reached only when at most one username
        // is present.
        if (a.PeerId is > 0
            && int.TryParse((b.TaskId ?? string.Empty).Trim(), out int taskAsPeerB)
            && taskAsPeerB == a.PeerId.Value)
        {
            return true;
        }

        if (b.PeerId is > 0
            && int.TryParse((a.TaskId ?? string.Empty).Trim(), out int taskAsPeerA)
            && taskAsPeerA == b.PeerId.Value)
        {
            return true;
        }

        // Peer name stored as TaskName vs username.
        string peerNameA = (a.TaskName ?? string.Empty).Trim();
        // The username has '@' stripped, but the TaskName is only trimmed.
        string peerNameB = (b.TaskName ?? string.Empty).Trim();
        if (ua.Length > 0 && peerNameB.Length > 0
            && string.Equals(ua, peerNameB, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (ub.Length > 0 && peerNameA.Length > 0
            && string.Equals(ub, peerNameA, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>Collapse duplicate rows for the same DM peer (e.g. NON_PROJECT + dm_* rows).</summary>
    internal static List<DiscussDialogItem> DeduplicateDirectMessageDialogs(IEnumerable<DiscussDialogItem> dialogs)
    {
        // The first occurrence keeps its position in the list. Later duplicates either replace it
        // at that index or merge into it. Rows that are not direct messages pass through
        // unchanged.
        var result = new List<DiscussDialogItem>();
        foreach (DiscussDialogItem? item in dialogs)
        {
            if (item is null)
                continue;

            if (!item.EffectiveIsDirectMessage)
            {
                result.Add(item);
                continue;
            }

            // A row is treated as the same chat if it has the same thread id, compared
            // case-insensitively, or the same peer.
            int existingIdx = result.FindIndex(existing =>
                string.Equals(existing.ThreadId, item.ThreadId, StringComparison.OrdinalIgnoreCase)
                || AreSameDirectMessagePeer(existing, item));
            if (existingIdx < 0)
            {
                result.Add(item);
                continue;
            }

            DiscussDialogItem existing = result[existingIdx];
            bool incomingIsDmRow = (item.ThreadId ?? string.Empty).StartsWith("dm_", StringComparison.OrdinalIgnoreCase);
            bool existingIsDmRow = (existing.ThreadId ?? string.Empty).StartsWith("dm_", StringComparison.OrdinalIgnoreCase);
            // The more recent row wins, and on a tie a "dm_" row beats any other row. Example: an
            // existing NON_PROJECT row with time 100 and 3 unread, plus an incoming dm_ row with
            // time 100 and 1 unread, keeps the dm_ row with 3 unread.
            bool pickIncoming = item.LastMessageTime > existing.LastMessageTime
                || (item.LastMessageTime == existing.LastMessageTime && incomingIsDmRow && !existingIsDmRow);

            DiscussDialogItem winner = pickIncoming ? item : existing;
            DiscussDialogItem loser = pickIncoming ? existing : item;

            // The winning object is changed in place, so the caller's instance carries the merged
            // counters.
            winner.UnreadCount = Math.Max(winner.UnreadCount, loser.UnreadCount);
            if (loser.HasUnreadReaction)
            {
                winner.HasUnreadReaction = true;
                winner.UnreadReactionCount = Math.Max(winner.UnreadReactionCount, loser.UnreadReactionCount);
                // The winner keeps its own reaction message id when it already has one.
                winner.UnreadReactionMessageId ??= loser.UnreadReactionMessageId;
            }

            result[existingIdx] = winner;
        }

        return result;
    }

    /// <summary>
    /// Forwards to the full overload without a page number.
    /// </summary>
    public Task<string> BuildAuthenticatedOpenDrawingUrlAsync(
        int drawingId,
        string? taskWbs = null,
        int? pinId = null,
        CancellationToken ct = default) =>
        BuildAuthenticatedOpenDrawingUrlAsync(drawingId, taskWbs, pinId, page: null, ct);

    public Task<string> BuildAuthenticatedOpenDrawingUrlAsync(
        int drawingId,
        string? taskWbs,
        int? pinId,
        int? page,
        CancellationToken ct = default)
    {
        // A cancelled token yields a cancelled task. A non-positive drawing id or an unready
        // session yields an empty string instead of throwing.
        if (ct.IsCancellationRequested)
            return Task.FromCanceled<string>(ct);
        if (drawingId <= 0 || _disposed || _authRejected || !_auth.HasAnyToken)
            return Task.FromResult(string.Empty);

        string url = _api.BuildOpenDrawingUrl(drawingId, taskWbs, null, pinId, page);
        return Task.FromResult(url);
    }

    internal static bool IsProjectChatScope(bool isDirectMessage, string? projectFile)
    {
        // A direct message is never project scope. A blank, NON_PROJECT or DIRECT_CHAT project
        // file is not project scope either.
        if (isDirectMessage)
            return false;

        string proj = (projectFile ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(proj)
            || string.Equals(proj, "NON_PROJECT", StringComparison.OrdinalIgnoreCase)
            || string.Equals(proj, "DIRECT_CHAT", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>Show Pin to Drawing for sent project chat photos.</summary>
    public bool IsMessageEligibleForDrawingPhotoPin(DiscussMessageItem? msg, DiscussDialogItem? dialog)
    {
        // Only sent, non-deleted image messages with a positive id qualify.
        if (msg is null || msg.IsDeleted || msg.Id <= 0 || msg.DeliveryState != MessageDeliveryState.Sent)
            return false;
        if (!msg.IsImageMedia)
            return false;

        // The dialog's scope takes precedence over the message's own fields when a dialog is
        // supplied.
        if (dialog is not null)
            return IsProjectChatScope(dialog.EffectiveIsDirectMessage, dialog.ProjectFile);

        return IsProjectChatScope(msg.IsDirectThread, msg.ProjectFile);
    }

    public Task<DiscussionProjectDrawingsResult> GetDiscussionProjectDrawingsAsync(
        string? projectFile = null,
        int? projectId = null,
        CancellationToken ct = default)
    {
        // Like the other wrappers below, this returns a failed result instead of throwing when the
        // session is disposed, auth was rejected or no token exists.
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return Task.FromResult(new DiscussionProjectDrawingsResult
            {
                Success = false,
                ErrorMessage = "Session is not ready.",
            });
        }

        return _api.FetchProjectDrawingsAsync(projectFile, projectId, ct);
    }

    public Task<byte[]?> FetchDrawingPageImageBytesAsync(
        int drawingId,
        int page = 1,
        int dpi = 120,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            return Task.FromResult<byte[]?>(null);

        return _api.FetchDrawingPageImageBytesAsync(drawingId, page, dpi, ct);
    }

    public async Task<PinPhotoToDrawingResult> PinDiscussionPhotoToDrawingAsync(
        long messageId,
        PinPhotoToDrawingRequest request,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return new PinPhotoToDrawingResult
            {
                Success = false,
                ErrorMessage = "Session is not ready.",
            };
        }

        // Because of ConfigureAwait(false), the pinned update below may run off the UI thread.
        PinPhotoToDrawingResult result = await _api.PinDiscussionPhotoToDrawingAsync(messageId, request, ct)
            .ConfigureAwait(false);

        if (result.Success && result.LinkedDrawingId > 0)
        {
            // The server's message id is used when it is positive, and the requested id otherwise.
            // The local message is updated only when the server reports success with a positive
            // drawing id.
            ApplyMessagePhotoPinnedUpdate(
                result.ThreadId,
                result.MessageId > 0 ? result.MessageId : messageId,
                result.LinkedDrawingId,
                result.LinkedDrawingCode,
                result.LinkedDrawingTitle,
                result.LinkedDrawingRevision,
                result.LinkedDrawingDiscipline,
                result.PinnedDrawingPinId,
                result.PinnedDrawingPage,
                result.PinnedDrawingZone);
        }

        return result;
    }

    public Task<DailySiteBriefPdfResult> DownloadDailySiteBriefPdfAsync(
        DailySiteBriefRequest request,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return Task.FromResult(new DailySiteBriefPdfResult
            {
                Success = false,
                ErrorMessage = "Session is not ready.",
            });
        }

        return _api.DownloadDailySiteBriefPdfAsync(request, ct);
    }

    public Task<DailySiteBriefPreviewResult> FetchDailySiteBriefPreviewAsync(
        DailySiteBriefRequest request,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return Task.FromResult(new DailySiteBriefPreviewResult
            {
                Success = false,
                ErrorMessage = "Session is not ready.",
            });
        }

        return _api.FetchDailySiteBriefPreviewAsync(request, ct);
    }

    public async Task<bool> MarkAllDiscussionsReadAsync(
        string? projectFile = null,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            return false;

        int sessionGen = Volatile.Read(ref _sessionGeneration);
        // A whitespace filter means all projects. Otherwise rows are matched by equivalent project
        // key.
        string? filterProj = string.IsNullOrWhiteSpace(projectFile) ? null : projectFile.Trim();

        // Optimistic UI: clear row + inbox + mention counters on the thread-list model immediately (before API).
        // Do not clear the open timeline until the server confirms — snapshot rows would race incoming rows.
        var updatedDialogs = new List<DiscussDialogItem>();
        lock (_collectionsSync)
        {
            foreach (DiscussDialogItem dialog in _allDialogs)
            {
                if (dialog is null)
                    continue;

                if (filterProj is not null
                    && !AreProjectKeysEquivalent(dialog.ProjectFile, filterProj))
                {
                    continue;
                }

                // Rows with no unread count and no reaction badge are skipped, so only rows with
                // something to clear are touched.
                if (dialog.UnreadCount <= 0 && dialog.ShowUnreadReactionBadge is false)
                    continue;

                updatedDialogs.Add(dialog);
            }
        }

        // The selected thread is captured now, so the posted UI work acts on the thread selected
        // at call time.
        string? activeTid = _selectedThreadId;
        lock (_collectionsSync)
        {
            foreach (DiscussDialogItem d in updatedDialogs)
            {
                if (!string.IsNullOrWhiteSpace(d.ThreadId))
                    _unreadReactionMsgIdsByThread.Remove(d.ThreadId.Trim());
            }
        }

        PostUi(() =>
        {
            // If the session generation changed before this runs, the queued UI work is dropped.
            if (!IsSessionGenerationValid(sessionGen))
                return;

            foreach (DiscussDialogItem d in updatedDialogs)
            {
                if (d.UnreadCount > 0)
                    d.UnreadCount = 0;
                if (d.ShowUnreadReactionBadge)
                {
                    d.HasUnreadReaction = false;
                    d.UnreadReactionCount = 0;
                    d.UnreadReactionMessageId = null;
                }
            }

            if (!string.IsNullOrWhiteSpace(activeTid))
            {
                DismissUnreadDividerForThread(activeTid);
                ClearActiveThreadMentions();
                RefreshActiveTimelinePresentationOnUi(null);
            }

            MarkProjectReadInInboxOnUi(filterProj);
            SyncActiveProjectSummaryFromDialogs();
            HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
        });

        // The result reflects only the server call. The counters cleared above stay cleared
        // whether it returns true or false.
        bool ok = await _api.MarkAllDiscussionsReadAsync(filterProj, ct).ConfigureAwait(false);
        return ok;
    }

    // ─── Voice listened-by ────────────────────────────────────────────────────

    internal static string MergeListenedBy(string? existing, string listener)
    {
        // Names are de-duplicated case-insensitively, keeping first spelling and order. For
        // existing "@ann, bob,Ann" and listener "bob", "@ann" gives ann, "bob" is added, "Ann" is
        // already seen, and bob is already seen, so the result is "ann,bob".
        string me = (listener ?? string.Empty).Trim().TrimStart('@');
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(existing))
        {
            foreach (string part in existing.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string name = part.Trim().TrimStart('@');
                if (name.Length > 0 && seen.Add(name))
                    names.Add(name);
            }
        }

        if (me.Length > 0 && seen.Add(me))
            names.Add(me);

        return string.Join(",", names);
    }

    /// <summary>Ack a received non-own voice note after playback; merges listener into message state.</summary>
    public async Task MarkVoiceMessageListenedAsync(DiscussMessageItem? msg, CancellationToken ct = default)
    {
        if (msg is null || msg.Id <= 0 || msg.IsDeleted || !msg.IsAudioMedia
            || _disposed || _authRejected || !_auth.HasAnyToken)
            return;

        // Own voice notes are not acknowledged, except in the Saved Messages thread.
        if (msg.IsOwnMessage
            && !DiscussDialogItem.IsSavedMessagesThreadKey(msg.ThreadId, msg.TaskId))
        {
            return;
        }

        string me = (_auth.Username ?? string.Empty).Trim().TrimStart('@');
        if (me.Length > 0)
        {
            string optimistic = MergeListenedBy(msg.ListenedBy, me);
            // The UI is posted only when merging would change the value. The post merges again
            // against the current value, since it may have changed while the post was queued.
            if (!string.Equals(msg.ListenedBy, optimistic, StringComparison.Ordinal))
            {
                PostUi(() =>
                {
                    if (!_disposed)
                        msg.ListenedBy = MergeListenedBy(msg.ListenedBy, me);
                });
            }
        }

        string serverState = await _api.MarkVoiceMessageListenedAsync(msg.Id, ct).ConfigureAwait(false);
        // An empty reply or "ignored" leaves the optimistic state as it is.
        if (string.IsNullOrWhiteSpace(serverState)
            || string.Equals(serverState, "ignored", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // "ok" or "success" means the current user. Any other reply is taken as the listener list
        // itself. When the username is empty, an "ok" reply results in no update.
        string finalState = string.Equals(serverState, "ok", StringComparison.OrdinalIgnoreCase)
            || string.Equals(serverState, "success", StringComparison.OrdinalIgnoreCase)
            ? me
            : serverState;

        if (!string.IsNullOrWhiteSpace(finalState))
            ApplyMessageListenedUpdate(msg.ThreadId, msg.Id, finalState, null);
    }

}
