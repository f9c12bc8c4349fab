/*
 * Keeps a chat session's shown conversation in line with server data and resets its state on pause
 * or teardown. One static routine merges a fresh server page with the cached page for the thread,
 * keeping optimistic sends, rows below the page's oldest timestamp and recently committed ids.
 * Another routine reconciles the bound ActiveMessages collection against a server-ordered
 * snapshot, matching rows by identity key and copying fields onto the existing instances. The
 * pause and teardown helpers cancel and dispose the cancellation tokens held in per-thread maps
 * and then empty those maps. A background presence loop runs a tick every 75 seconds or earlier
 * when woken, until its token is cancelled.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Windows;
using System.Linq;
using EVTAREL.Discuss;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Calls the pause cleanup first, so translation, link-preview and schedule work is stopped,
    /// and then resets the state that a pause keeps: uploads, drafts, selection, task indexes and
    /// throttle stamps. Each token is cancelled before it is disposed so that code still waiting on
    /// it sees the cancellation. Every entry sits in its own try block, so one failing token is
    /// logged and the rest are still released.
    /// </summary>
    private void ClearSessionStateMapsForTeardown()
    {
        // Releases non-disposable session state maps during app teardown to prevent memory leaks.
        CancelTransientBackgroundJobsForSessionPause();

        _hasMoreNewerByThread.Clear();
        _isDetachedFromLatestByThread.Clear();
        _calendarMonthCache.Clear();
        InvalidateGlobalSearchCaches();
        _inFlightDialogThumbnailKeys.Clear();

        // Upload tokens are cancelled and disposed one by one, and the map is emptied only after
        // the whole loop has walked it.
        foreach (var kv in _activeUploadCts)
        {
            try { kv.Value.Cancel(); kv.Value.Dispose(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "clear_session_state_maps_for_teardown_dispose", ex); }
        }
        _activeUploadCts.Clear();
        // The canceled-upload temp ids are emptied together with the upload tokens they were
        // tracked beside.
        _canceledUploadTempIds.Clear();

        // Draft remote-sync debounce tokens follow the same cancel, dispose, then clear pattern.
        foreach (var kv in _draftRemoteSyncDebounceCts)
        {
            try
            {
                kv.Value.Cancel();
                kv.Value.Dispose();
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "clear_session_state_maps_for_teardown_dispose_2", ex); }
        }

        _draftRemoteSyncDebounceCts.Clear();
        _remoteDraftSyncedThreads.Clear();

        // Entries in the local-persist debounce map keep their token in a Cts member rather than
        // as the value itself.
        foreach (var kv in _draftLocalPersistDebounce)
        {
            try
            {
                kv.Value.Cts.Cancel();
                kv.Value.Cts.Dispose();
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "clear_session_state_maps_for_teardown_dispose_3", ex); }
        }

        _draftLocalPersistDebounce.Clear();

        // These fields are reset under _collectionsSync, so code that reads them under the same
        // lock never sees a half-reset task index. All five task lookups and the project key are
        // cleared together.
        lock (_collectionsSync)
        {
            _unreadReactionMsgIdsByThread.Clear();
            _globalContactsCache.Clear();
            _projectMembersByKey.Clear();
            _cachedTaskIndexProjKey        = string.Empty;
            _cachedTaskIndexListRef        = null;
            _cachedTaskByUniqueId          = null;
            _cachedTaskByRowId             = null;
            _cachedTaskByWbs               = null;
            _cachedTaskByUniqueName        = null;
        }

        // Leaves selection fully off: no keys, no refs, no anchor, not in selection mode and no
        // active selection visuals.
        _selectedMessageKeys.Clear();
        _selectedMessageRefs.Clear();
        _selectionAnchorMessage = null;
        _isMessageSelectionMode = false;
        _hasAnyActiveSelectionVisuals = false;

        _highlightedDialogs.Clear();

        // The last-tick stamps are zeroed with Volatile.Write so that other threads see the reset.
        Volatile.Write(ref _lastProjectReconnectDeltaTickMs, 0L);
        Volatile.Write(ref _lastPlanTierRefreshTickMs, 0L);
        Volatile.Write(ref _lastCloudMutesSyncTickMs, 0L);
    }

    /// <summary>
    /// Stops any earlier loop first, so only one presence loop runs at a time. The new token and
    /// the wake semaphore (initial count 0, maximum 1) are kept in fields so StopPresenceClockLoop
    /// can reach them. Because the maximum count is 1, at most one pending wake is stored between
    /// ticks.
    /// </summary>
    private void StartPresenceClockLoop()
    {
        StopPresenceClockLoop();
        var cts = new CancellationTokenSource();
        var wake = new SemaphoreSlim(0, 1);
        _presenceClockCts = cts;
        _presenceLoopWake = wake;
        // The loop captures the token and the semaphore as locals, so it keeps its own pair even
        // after a later Start puts new ones in the fields.
        var ct = cts.Token;
        // Fire-and-forget. Passing ct to Task.Run means the delegate never starts if the token is
        // already cancelled.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // WaitAsync returns false on the 75-second timeout and true when woken. The
                    // result is ignored, so both cases lead to a tick. Only cancellation, thrown
                    // as OperationCanceledException, leaves the loop here.
                    await wake.WaitAsync(TimeSpan.FromSeconds(75), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // A failing tick is logged and the loop continues. A cancellation thrown inside
                // the tick is also logged here, and then the while condition ends the loop.
                try
                {
                    await MaintainPresenceTickAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("session", "MaintainPresenceTick", ex);
                }
            }
        }, ct);
    }

    /// <summary>
    /// Cancels first so that the loop's WaitAsync ends, then disposes the semaphore and the token,
    /// each in its own try block. The fields are set to null afterwards, so calling this again, or
    /// before any start, does nothing.
    /// </summary>
    private void StopPresenceClockLoop()
    {
        try { _presenceClockCts?.Cancel(); }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "stop_presence_clock_loop_cancel", ex); }
        try { _presenceLoopWake?.Dispose(); }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "stop_presence_clock_loop_dispose", ex); }
        try { _presenceClockCts?.Dispose(); }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "stop_presence_clock_loop_dispose_2", ex); }
        _presenceLoopWake = null;
        _presenceClockCts = null;
    }
    /// <summary>
    /// A blank thread id and a thread with no entry both give 0, which the callers treat as no
    /// clear cutoff.
    /// </summary>
    private long GetClearedCutoff(string threadId)
    {
        return string.IsNullOrWhiteSpace(threadId)
            ? 0L
            : (_clearedCutoffs.TryGetValue(threadId, out var cutoff) ? cutoff : 0L);
    }

    /// <summary>
    /// With no cutoff the same list instance is returned, not a copy. Otherwise a new filtered list
    /// is built. Example with cutoff 1000: a Sent row at 900 is dropped, a Sent row at 1000 is
    /// dropped (the comparison is strict), a Sent row at 1001 is kept, and a Pending row at 900 is
    /// kept.
    /// </summary>
    private List<DiscussMessageItem> FilterClearedMessages(string threadId, List<DiscussMessageItem> list)
    {
        var cutoff = GetClearedCutoff(threadId);
        if (cutoff <= 0)
            return list;

        // Preserve optimistic / still-queued sends even if their local timestamp is still
        // older than the clear cutoff. Hiding a row the user just sent produces a confusing
        // "I waited and it vanished" experience while delivery is still pending.
        return list.Where(m => m.CreatedAt > cutoff || m.DeliveryState != MessageDeliveryState.Sent).ToList();
    }

    /// <summary>
    /// Stable identity for syncing server-ordered snapshots with <see cref="ActiveMessages"/>.
    /// Prefer server <c>Id</c> for every canonical row; keep <c>tmp:</c> keys only for optimistic
    /// (Pending / not-yet-acknowledged) rows without a server id.
    /// </summary>
    private static string GetMessageSyncIdentityKey(DiscussMessageItem m)
    {
        // Example keys: Id 42 gives "id:42"; Id 0 with LocalTempId "abc" gives "tmp:abc"; Id 0
        // with no temp id gives "ts:" plus CreatedAt, Sender and the item's hash code. A row's key
        // changes from tmp to id once it has a server id, so the same message matches differently
        // before and after acknowledgement.
        if (m.Id <= 0)
        {
            return string.IsNullOrWhiteSpace(m.LocalTempId)
                ? $"ts:{m.CreatedAt}:{m.Sender}:{m.GetHashCode()}"
                : "tmp:" + m.LocalTempId;
        }

        return $"id:{m.Id}";
    }

    /// <summary>
    /// LiveCharts-aligned merge: keep existing <see cref="DiscussMessageItem"/> instances in place and
    /// refresh mutable fields, so only changed rows re-render (ListBox + image semantic indices).
    /// </summary>
    private void SyncMessageItemPropertiesInPlace(DiscussMessageItem cur, DiscussMessageItem src)
    {
        // When both arguments are the same object there is nothing to copy, so only the viewer,
        // bookmark, pin and thumbnail state is refreshed.
        if (ReferenceEquals(cur, src))
        {
            cur.SetReactionViewerUsername(_auth.Username);
            ApplyBookmarkStateToMessage(cur);
            ApplyPinStateToMessage(cur);
            HydrateThumbnailIfNeeded(cur);
            return;
        }

        // Only a positive source id is adopted, so a source without an id never clears the id the
        // row already has.
        if (src.Id > 0 && cur.Id != src.Id)
            cur.Id = src.Id;

        if (cur.DeliveryState != src.DeliveryState)
            cur.DeliveryState = src.DeliveryState;

        if (cur.IsDeleted != src.IsDeleted)
            cur.IsDeleted = src.IsDeleted;
        // From here on, most fields are copied only when the source carries a value (not blank,
        // above zero or not null), so a slim echo leaves the existing value in place.
        if (src.DeletedAt is { } delAt && cur.DeletedAt != delAt)
            cur.DeletedAt = src.DeletedAt;
        if (!string.IsNullOrWhiteSpace(src.DeletedByUsername) &&
            !string.Equals(cur.DeletedByUsername, src.DeletedByUsername, StringComparison.Ordinal))
        {
            cur.DeletedByUsername = src.DeletedByUsername;
        }

        // Timestamp / state-only server echoes can carry an empty body for message types whose
        // UI does not depend on Content. Never let that wipe the rendered text row.
        if (!string.IsNullOrWhiteSpace(src.Content)
            && !string.Equals(cur.Content, src.Content, StringComparison.Ordinal))
        {
            // A changed body also clears any translation or link preview tied to the old text.
            cur.Content = src.Content;
            cur.ClearTranslationIfSourceChanged();
            cur.ClearLinkPreviewIfUrlChanged();
        }

        if (cur.IsEdited != src.IsEdited)
            cur.IsEdited = src.IsEdited;
        // EditedAt only moves forward. An older edit stamp from a stale source is ignored.
        if (src.EditedAt is { } edAt && (cur.EditedAt is null || edAt >= cur.EditedAt))
            cur.EditedAt = src.EditedAt;

        if (!string.IsNullOrWhiteSpace(src.QuickTag) && !string.Equals(cur.QuickTag, src.QuickTag, StringComparison.Ordinal))
            cur.QuickTag = src.QuickTag;
        if (!string.IsNullOrWhiteSpace(src.FileName) && !string.Equals(cur.FileName, src.FileName, StringComparison.Ordinal))
            cur.FileName = src.FileName;
        if (src.AudioDurationSeconds > 0 && cur.AudioDurationSeconds != src.AudioDurationSeconds)
            cur.AudioDurationSeconds = src.AudioDurationSeconds;
        if (!string.IsNullOrWhiteSpace(src.ListenedBy) && !string.Equals(cur.ListenedBy, src.ListenedBy, StringComparison.Ordinal))
            cur.ListenedBy = src.ListenedBy;
        if (!string.IsNullOrWhiteSpace(src.MediaUrl) && !string.Equals(cur.MediaUrl, src.MediaUrl, StringComparison.Ordinal))
            cur.MediaUrl = src.MediaUrl;
        if (!string.IsNullOrWhiteSpace(src.PosterUrl) && !string.Equals(cur.PosterUrl, src.PosterUrl, StringComparison.Ordinal))
            cur.PosterUrl = src.PosterUrl;
        if (src.VideoDurationMs > 0 && cur.VideoDurationMs != src.VideoDurationMs)
            cur.VideoDurationMs = src.VideoDurationMs;
        if (src.VideoWidth > 0 && cur.VideoWidth != src.VideoWidth)
            cur.VideoWidth = src.VideoWidth;
        if (src.VideoHeight > 0 && cur.VideoHeight != src.VideoHeight)
            cur.VideoHeight = src.VideoHeight;

        // Never downgrade an already-READ UI row to plain SENT just because a broadcast/history row
        // arrived with an empty stamp; the popup may be re-opening immediately after that echo.
        var curAlreadyRead = string.Equals(cur.DeliveryStatus, "READ", StringComparison.OrdinalIgnoreCase)
                          || !string.IsNullOrWhiteSpace(cur.ReadBy);
        // The status pair is copied when the source shows a read, or when the current row is not
        // read yet. Example: current READ with source SENT and empty ReadBy keeps READ; current
        // SENT takes whatever the source has, including an empty ReadBy.
        if (string.Equals(src.DeliveryStatus, "READ", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(src.ReadBy)
            || !curAlreadyRead)
        {
            cur.DeliveryStatus = src.DeliveryStatus;
            cur.ReadBy = src.ReadBy;
        }
        // Reactions are replaced with a clone only when they differ, so the row never shares the
        // source's reaction collection.
        cur.SetReactionViewerUsername(_auth.Username);
        if (!DiscussMessageItem.AreReactionsEquivalent(cur.Reactions, src.Reactions))
            cur.Reactions = DiscussMessageItem.CloneReactions(src.Reactions);

        // The reply link is adopted only when the source has one. A source without a reply never
        // removes an existing link.
        if (src.ReplyToId is > 0)
        {
            cur.ReplyToId = src.ReplyToId;
            if (!string.IsNullOrWhiteSpace(src.ReplyToSender)) cur.ReplyToSender = src.ReplyToSender;
            if (!string.IsNullOrWhiteSpace(src.ReplyToContent)) cur.ReplyToContent = src.ReplyToContent;
        }

        // Deleted rows lose their reply counters. Otherwise the count only grows: current 5 with
        // source 3 stays 5, while source 7 gives 7.
        if (cur.IsDeleted)
        {
            cur.ReplyCount          = 0;
            cur.ReplyPreviewSenders = string.Empty;
        }
        else
        {
            var nextReplyCount = Math.Max(cur.ReplyCount, src.ReplyCount);
            if (cur.ReplyCount != nextReplyCount)
                cur.ReplyCount = nextReplyCount;
            if (!string.IsNullOrWhiteSpace(src.ReplyPreviewSenders) &&
                !string.Equals(cur.ReplyPreviewSenders, src.ReplyPreviewSenders, StringComparison.Ordinal))
            {
                cur.ReplyPreviewSenders = src.ReplyPreviewSenders;
            }
        }

        // The forwarded-from fields follow the set-only-when-present rule.
        if (!string.IsNullOrWhiteSpace(src.ForwardedFromUsername))
            cur.ForwardedFromUsername = src.ForwardedFromUsername;
        if (src.ForwardedFromDate is not null)
            cur.ForwardedFromDate = src.ForwardedFromDate;
        // Apply drawing-pin fields whenever the payload carries a pin (linked card or quiet photo attach).
        if (src.PinnedDrawingPinId is > 0 && src.LinkedDrawingId is > 0)
        {
            // A missing or non-positive pin page falls back to page 1.
            cur.ApplyPinnedDrawingPhoto(
                src.LinkedDrawingId,
                src.LinkedDrawingCode,
                src.LinkedDrawingTitle,
                src.LinkedDrawingRevision,
                src.LinkedDrawingDiscipline,
                src.PinnedDrawingPinId,
                src.PinnedDrawingPage is > 0 ? src.PinnedDrawingPage.Value : 1,
                src.PinnedDrawingZone);
        }
        else
        {
            // Without a pin, the linked-drawing fields are passed on every sync, whatever values
            // they hold.
            cur.ApplyLinkedDrawing(
                src.LinkedDrawingId,
                src.LinkedDrawingCode,
                src.LinkedDrawingTitle,
                src.LinkedDrawingRevision,
                src.LinkedDrawingDiscipline);
        }

        if (src.ProgressCard != null)
        {
            // Permissions are set before the card update is applied, and both are given the same
            // approve right.
            var canApprove = CanCurrentUserApproveFieldProgress;
            cur.SetProgressCardActionPermissions(canApprove, canApprove);
            cur.ApplyProgressCardUpdate(src.ProgressCard);
        }

        if (src.ProgressBatchCard != null)
        {
            var canApprove = CanCurrentUserApproveFieldProgress;
            cur.SetProgressCardActionPermissions(canApprove, canApprove);
            cur.ApplyProgressBatchCardUpdate(src.ProgressBatchCard, src.Content);
        }

        // A transcription is copied only onto a live row that has none yet, so it never replaces
        // an existing one.
        if (!cur.IsDeleted && src.HasTranscription && !cur.HasTranscription)
            cur.CopyTranscriptionStateFrom(src);

        // Preserve local-only image state through identity-preserving sync
        if (cur.ThumbnailSource is null && src.ThumbnailSource is not null)
            cur.ThumbnailSource = src.ThumbnailSource;
        // The cached attachment path, like the thumbnail, is filled only when the current row has
        // none.
        if (string.IsNullOrWhiteSpace(cur.CachedAttachmentPath) && !string.IsNullOrWhiteSpace(src.CachedAttachmentPath))
            cur.CachedAttachmentPath = src.CachedAttachmentPath;
        // Both paths end by reapplying bookmark, pin and thumbnail state, so local state is
        // current after every sync.
        ApplyBookmarkStateToMessage(cur);
        ApplyPinStateToMessage(cur);
        HydrateThumbnailIfNeeded(cur);
    }

    /// <summary>
    /// Does nothing while selection mode is on. Otherwise it clears the selection flags on each row
    /// and on each of its grouped media tiles, skipping null entries. A grouped media leader is
    /// also told to refresh its selection presentation.
    /// </summary>
    private void ClearStaleSelectionVisualsIfInactive(IReadOnlyList<DiscussMessageItem> items)
    {
        if (_isMessageSelectionMode)
            return;

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item is null)
                continue;

            if (item.IsSelectionModeActive || item.IsMultiSelected)
            {
                item.IsSelectionModeActive = false;
                item.IsMultiSelected = false;
                if (item.IsGroupedMediaLeader)
                    item.NotifySelectionPresentationChanged();
            }

            if (item.GroupMediaItems.Count == 0)
                continue;

            for (var j = 0; j < item.GroupMediaItems.Count; j++)
            {
                var tile = item.GroupMediaItems[j];
                if (tile is null)
                    continue;
                if (tile.IsSelectionModeActive || tile.IsMultiSelected)
                {
                    tile.IsSelectionModeActive = false;
                    tile.IsMultiSelected = false;
                }
            }
        }
    }

    /// <summary>
    /// Reconciles <see cref="ActiveMessages"/> with a server-ordered snapshot in place, keeping the
    /// existing item instances. When the current rows and the snapshot share no identity, the
    /// collection is replaced wholesale. Newly inserted rows newer than the previous tail are
    /// reported through <paramref name="addedTailMessages"/>.
    /// </summary>
    private void SyncActiveMessagesInPlaceOnUi(
        IReadOnlyList<DiscussMessageItem> uiSnapshot,
        out List<DiscussMessageItem>? addedTailMessages)
    {
        addedTailMessages = null;
        // An empty snapshot empties the collection and reports no tail rows.
        if (uiSnapshot.Count == 0)
        {
            ActiveMessages.Clear();
            return;
        }

        // With nothing shown yet, the snapshot is bound as is. No tail rows are reported even
        // though every row is new.
        if (ActiveMessages.Count == 0)
        {
            ClearStaleSelectionVisualsIfInactive(uiSnapshot);
            ActiveMessages.ReplaceRange(uiSnapshot);
            foreach (var msg in uiSnapshot)
                HydrateThumbnailIfNeeded(msg);
            RecomputeLocalSubThreadCounts(ActiveMessages);
            return;
        }

        // Detect rare wholesale page jumps (e.g. a server search-landing page that shares no ids
        // with today's window, or an open landed ~2 weeks back): if target and current share
        // nothing, a surgical zip would attempt ``Insert(index, ...)`` on a misaligned grid and
        // scatter rows across the window, even though the set is utterly different. Those cases
        // genuinely need a full replace so the user sees a coherent window at that point.
        long currentMaxTs = 0, currentMaxId = 0;
        // Maps every current row by identity key (the last duplicate wins) and records the largest
        // CreatedAt and Id in the window. These pre-merge maximums decide later which inserted
        // rows count as tail additions.
        var currentByKey = new Dictionary<string, DiscussMessageItem>(StringComparer.Ordinal);
        foreach (var cur in ActiveMessages)
        {
            if (cur.CreatedAt > currentMaxTs) currentMaxTs = cur.CreatedAt;
            if (cur.Id > currentMaxId) currentMaxId = cur.Id;
            currentByKey[GetMessageSyncIdentityKey(cur)] = cur;
        }

        var targetKeys = new HashSet<string>(
            uiSnapshot.Select(GetMessageSyncIdentityKey),
            StringComparer.Ordinal);

        // Quick disjoint check: if current/server identity sets do not overlap (wholesale jump),
        // full replace is simpler and avoids O(n²) index math on pathological merges.
        var intersectsCurrentIdentity = currentByKey.Keys.Any(targetKeys.Contains);
        // A wholesale replace reports no tail rows, the same as the first-bind path.
        if (!intersectsCurrentIdentity)
        {
            ClearStaleSelectionVisualsIfInactive(uiSnapshot);
            ActiveMessages.ReplaceRange(uiSnapshot);
            foreach (var msg in uiSnapshot)
                HydrateThumbnailIfNeeded(msg);
            RecomputeLocalSubThreadCounts(ActiveMessages);
            return;
        }

        // Stable windows receive the server-authoritative page in-place while retaining local
        // presentation state.
        for (int i = ActiveMessages.Count - 1; i >= 0; i--)
        {
            // Step 1 removes rows whose key is not in the snapshot. It walks backwards so that
            // RemoveAt does not shift indices still to be visited. Removed rows stay in
            // currentByKey, but no target key can match them.
            var key = GetMessageSyncIdentityKey(ActiveMessages[i]);
            if (!targetKeys.Contains(key))
                ActiveMessages.RemoveAt(i);
        }

        // Merge target page entries into ActiveMessages at target positions
        for (var targetIndex = 0; targetIndex < uiSnapshot.Count; targetIndex++)
        {
            // Step 2 walks the snapshot in order, so that once index i is processed,
            // ActiveMessages[i] holds the target's row.
            var targetItem = uiSnapshot[targetIndex];
            var targetKey = GetMessageSyncIdentityKey(targetItem);
            // Fast path: the row at this position already has the target's key and only needs its
            // fields refreshed.
            if (targetIndex < ActiveMessages.Count &&
                string.Equals(GetMessageSyncIdentityKey(ActiveMessages[targetIndex]), targetKey, StringComparison.Ordinal))
            {
                SyncMessageItemPropertiesInPlace(ActiveMessages[targetIndex], targetItem);
            }
            else
            {
                // The existing instance is kept and moved instead of being replaced with the
                // snapshot's object, so its bindings and local state survive. The move destination
                // is clamped to the last valid index.
                if (currentByKey.TryGetValue(targetKey, out var existing))
                {
                    SyncMessageItemPropertiesInPlace(existing, targetItem);
                    var existingIndex = ActiveMessages.IndexOf(existing);
                    if (existingIndex >= 0 && existingIndex != targetIndex)
                    {
                        ActiveMessages.Move(existingIndex, Math.Min(targetIndex, ActiveMessages.Count - 1));
                    }
                    else if (existingIndex < 0)
                    {
                        ActiveMessages.Insert(Math.Min(targetIndex, ActiveMessages.Count), existing);
                    }
                }
                else
                {
                    // A new row is inserted at its target position, clamped to the current count,
                    // and recorded in currentByKey so a later duplicate key matches this instance.
                    ActiveMessages.Insert(Math.Min(targetIndex, ActiveMessages.Count), targetItem);
                    HydrateThumbnailIfNeeded(targetItem);
                    currentByKey[targetKey] = targetItem;
                    // Tail rule against the pre-merge maximums: with max CreatedAt 5000 and max Id
                    // 80, a new row at 5000 with Id 81 is reported, while a new row at 4990 is
                    // treated as backfill and not reported.
                    if (targetItem.CreatedAt > currentMaxTs ||
                        (targetItem.CreatedAt == currentMaxTs && targetItem.Id > currentMaxId))
                    {
                        (addedTailMessages ??= new List<DiscussMessageItem>()).Add(targetItem);
                    }
                }
            }
        }

        // Sub-thread counts are recomputed once, after every insert, move and removal has been
        // made.
        RecomputeLocalSubThreadCounts(ActiveMessages);
    }

    /// <summary>
    /// Merges a freshly-fetched server page (latest-mode) with the previously cached page for the
    /// same thread. Server rows are authoritative and overlay the cached rows while carrying over
    /// local-only state. Cached rows older than the oldest row of <paramref name="serverPage"/>,
    /// optimistic sends the server has not acknowledged yet, and recently committed ids missing
    /// from the page are kept. The result is ordered by (CreatedAt, Id) ascending.
    /// </summary>
    /// <param name="existingCached">Cached page for the same thread (may be empty/null on first open).</param>
    /// <param name="serverPage">Fresh page from the server, same fetch parameters as the cache.</param>
    /// <param name="clearedCutoffMs">
    /// Per-thread <c>Clear History</c> cutoff (0 = disabled). Sent cached rows and server rows at or
    /// before this value are dropped from the merged result, mirroring <see cref="FilterClearedMessages"/>.
    /// </param>
    internal static List<DiscussMessageItem> MergeLatestPageWithCache(
        IReadOnlyList<DiscussMessageItem>? existingCached,
        IReadOnlyList<DiscussMessageItem> serverPage,
        long clearedCutoffMs,
        // Ids the preview already committed via a live SignalR ReceivedMessage whose own SQLite
        // persistence has not landed yet and which are therefore missing from this server page.
        // Lets the apex-scoped eviction keep them instead of causing a visible flicker.
        IReadOnlySet<long>? recentlyCommittedIds = null)
    {
        // The byKey keys use the id:, tmp: and ts: formats of the sync identity key. apexMs
        // ignores rows with CreatedAt 0 or less. An empty page, or one with no positive
        // timestamps, gives long.MaxValue, which turns off the below-floor branch further down.
        var byKey = new Dictionary<string, DiscussMessageItem>(StringComparer.Ordinal);
        // Apex = oldest createdAt in the server's latest page. Rows below this floor are
        // kept by the below-floor preservation branch further down.
        var apexMs = serverPage.Count > 0
            ? serverPage.Where(m => m.CreatedAt > 0).Select(m => m.CreatedAt).DefaultIfEmpty(long.MaxValue).Min()
            : long.MaxValue;

        // Server-assigned ids on this page. Only used to scope server-authoritative eviction
        // to ids the server actually claims ownership of in the current window.
        var serverIds = new HashSet<long>(
            serverPage.Where(m => m.Id > 0).Select(m => m.Id));

        // Sent cached rows by id, used to carry local-only state onto the server's copy of the row.
        var cachedById = new Dictionary<long, DiscussMessageItem>();

        // A null cache skips straight to the server overlay, so the result is then just the
        // filtered, sorted server page.
        if (existingCached != null)
        {
            foreach (var cached in existingCached)
            {
                // Sent cached rows at or before the cutoff are dropped. Example with cutoff 1000:
                // a Sent row at 1000 is dropped, while a Pending row at 1000 is kept.
                if (clearedCutoffMs > 0 && cached.CreatedAt > 0 && cached.CreatedAt <= clearedCutoffMs
                    && cached.DeliveryState == MessageDeliveryState.Sent)
                    continue;
                // An unsent cached row is dropped when the server page already carries its
                // LocalTempId, because the server copy replaces it. Otherwise it is kept under its
                // tmp key, or under its id key when it has no temp id.
                if (cached.DeliveryState != MessageDeliveryState.Sent)
                {
                    if (!string.IsNullOrWhiteSpace(cached.LocalTempId) &&
                        serverPage.Any(s => string.Equals(s.LocalTempId, cached.LocalTempId, StringComparison.Ordinal)))
                    {
                        continue;
                    }
                    var optKey = !string.IsNullOrWhiteSpace(cached.LocalTempId)
                        ? "tmp:" + cached.LocalTempId
                        : $"id:{cached.Id}";
                    byKey[optKey] = cached;
                    continue;
                }

                // Only Sent cached rows with a server id can pass local state onto the server's
                // copy of the row.
                if (cached.Id > 0) cachedById[cached.Id] = cached;

                // Both branches below synthesise an ``id:{Id}`` key, so they only make sense for
                // rows that already have a server-assigned Id.
                if (cached.Id > 0
                    && !serverIds.Contains(cached.Id)
                    && recentlyCommittedIds is not null
                    && recentlyCommittedIds.Contains(cached.Id))
                {
                    // A recently committed id that is missing from the page is kept whatever its
                    // timestamp, ahead of the below-floor check.
                    byKey[$"id:{cached.Id}"] = cached;
                    continue;
                }
                // Below-floor retention: rows older than the oldest apex message, or at the apex
                // but absent from this server page, stay so users keep continuity while scrolled.
                if (apexMs < long.MaxValue && cached.CreatedAt > 0 && cached.Id > 0)
                {
                    // Example with apex 2000: cached id 10 at 1500 is kept; cached id 11 at 2000
                    // and not on the page is kept; cached id 12 at 2500 and not on the page is
                    // dropped unless it was recently committed. A cached row that is on the page
                    // is not added here, because the server copy replaces it below.
                    if (cached.CreatedAt < apexMs
                        || (cached.CreatedAt == apexMs && !serverIds.Contains(cached.Id)))
                    {
                        byKey[$"id:{cached.Id}"] = cached;
                        continue;
                    }
                }
            }
        }

        // The server is authoritative for every row in its returned page. Overlay those
        // rows over the cached merge below so SignalR edit/status packets cannot overwrite
        // fresh HTTP page data with an older in-memory object.
        foreach (var srv in serverPage)
        {
            // Server rows at or before the cutoff are dropped whatever their delivery state.
            if (clearedCutoffMs > 0 && srv.CreatedAt > 0 && srv.CreatedAt <= clearedCutoffMs)
                continue;

            // The server row object is changed in place to carry the cached local state, so the
            // caller's page items are modified.
            if (srv.Id > 0 && cachedById.TryGetValue(srv.Id, out var cached))
            {
                // Keep the cached reply link when a non-deleted server row arrives without one.
                if (!srv.IsDeleted)
                {
                    // A server row without a reply link takes the cached link, and fills in only
                    // those reply fields it leaves blank.
                    if (srv.ReplyToId is not > 0)
                    {
                        if (cached.ReplyToId is > 0)
                        {
                            srv.ReplyToId = cached.ReplyToId;
                            if (string.IsNullOrWhiteSpace(srv.ReplyToSender))
                                srv.ReplyToSender = cached.ReplyToSender;
                            if (string.IsNullOrWhiteSpace(srv.ReplyToContent))
                                srv.ReplyToContent = cached.ReplyToContent;
                        }
                    }
                }

                // Preserve any READ status the local socket has already observed.
                // Do not overwrite a cached Read with server's null/empty unread value;
                // stale page fetches can race late read status updates.
                var curAlreadyRead =
                    string.Equals(cached.DeliveryStatus, "READ", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(cached.ReadBy);
                var srvAlreadyRead =
                    string.Equals(srv.DeliveryStatus, "READ", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(srv.ReadBy);
                // Example: cached READ with server SENT and empty ReadBy gives READ, with the
                // cached ReadBy. If the server already shows a read, its values are left as they
                // are.
                if (curAlreadyRead && !srvAlreadyRead)
                {
                    srv.DeliveryStatus = "READ";
                    if (string.IsNullOrWhiteSpace(srv.ReadBy) && !string.IsNullOrWhiteSpace(cached.ReadBy))
                        srv.ReadBy = cached.ReadBy;
                }

                // Image bits are local-only state and must carry from the cached item.
                if (srv.ThumbnailSource is null && cached.ThumbnailSource is not null)
                    srv.ThumbnailSource = cached.ThumbnailSource;
                if (string.IsNullOrWhiteSpace(srv.CachedAttachmentPath) && !string.IsNullOrWhiteSpace(cached.CachedAttachmentPath))
                    srv.CachedAttachmentPath = cached.CachedAttachmentPath;

                // Preserve richer local translation state when the server row is only a
                // timestamp/status refresh without a translated payload. Keeping the existing
                // translation payload across other server refreshes avoids silently dropping
                // translations that landed between polls. Deleted rows however are
                // authoritative and do not inherit the cached state.
                if (!srv.IsDeleted && cached.ShowTranslationSection)
                    srv.CopyTranslationStateFrom(cached);

                // Preserve transcript state across slim timestamp/status refreshes just like
                // translation: the server may omit transcript HTML on a page fetch that only
                // carries delivery metadata or reactions, and losing that cached value causes
                // the popup/pill to vanish until the next full metadata payload returns.
                if (!srv.IsDeleted && cached.IsAudioMedia)
                    srv.CopyTranscriptionStateFrom(cached);

                // Link preview: merge page echoes behind the same guardrails as translations —
                // slim timestamp/status payloads omit `linkPreview`, and wiping the cached value
                // makes the card vanish until another SignalR/reload round trip arrives.
                if (!srv.IsDeleted && cached.ShowLinkPreview)
                    srv.CopyLinkPreviewStateFrom(cached);

                // For rows that are not deleted, the reply count only grows (cached 4 with server
                // 2 gives 4), and the preview senders are filled only when the server's are blank.
                if (!srv.IsDeleted)
                {
                    // Preserve richer local reply stats when a refresh arrives with stale
                    // server metadata. Deleted rows, however, are authoritative — once the
                    // server marks a thread deleted, its reply counters must drop immediately.
                    if (cached.ReplyCount > srv.ReplyCount)
                        srv.ReplyCount = cached.ReplyCount;
                    if (string.IsNullOrWhiteSpace(srv.ReplyPreviewSenders) && !string.IsNullOrWhiteSpace(cached.ReplyPreviewSenders))
                        srv.ReplyPreviewSenders = cached.ReplyPreviewSenders;
                }

                // Everything else (Content, MediaUrl, FileName, QuickTag, EditedAt, Reactions, …)
                // the server's version is authoritative — don't override.
            }

            // Any matching tmp or id key from the cache is overwritten, so the server row wins.
            // The ts key has no hash term here, so two server rows with no id, no temp id and the
            // same CreatedAt and Sender collapse into the later one.
            var srvKey = srv.Id > 0 ? $"id:{srv.Id}" : !string.IsNullOrWhiteSpace(srv.LocalTempId) ? "tmp:" + srv.LocalTempId : $"ts:{srv.CreatedAt}:{srv.Sender}";
            byKey[srvKey] = srv;
        }

        // Dictionary order carries no meaning, so the sort is what gives the result its order.
        // Equal timestamps are ordered by Id, so id 0 sorts before id 5 at the same CreatedAt.
        var merged = byKey.Values.ToList();
        merged.Sort((a, b) =>
        {
            var cmp = a.CreatedAt.CompareTo(b.CreatedAt);
            return cmp != 0 ? cmp : a.Id.CompareTo(b.Id);
        });
        return merged;
    }

    /// <summary>
    /// Returns true when a background fetch or hub callback that began under <paramref name="expectedGen"/>
    /// is still allowed to touch the message collection. Any pause/resume increments
    /// <see cref="_sessionGeneration"/>, so stale continuations must drop their result instead of
    /// racing the torn-down/rebuilt UI.
    /// </summary>
    private bool IsSessionGenerationValid(int expectedGen) =>
        !_disposed
        && !_authRejected
        && !IsReauthPaused
        // After ClearAuthForRelogin the same monotonic generation value can coincide
        // with a stale capture from the previous session. Tokens must be present.
        && _auth.HasAnyToken
        && expectedGen == Volatile.Read(ref _sessionGeneration);

    /// <summary>
    /// Cancels and disposes the per-thread auto-translate tokens and the link-preview token, then
    /// empties the translation, link-preview, transcription and schedule-fetch bookkeeping, so no
    /// entry from before the pause remains.
    /// </summary>
    private void CancelTransientBackgroundJobsForSessionPause()
    {
        // Only cancels timer-style / transient work that is safe to abandon across a pause.
        // User-driven uploads, drafts, threadlists are intentionally NOT cancelled, because
        // the same in-memory state needs to survive the pause.

        foreach (var kv in _autoTranslateCtsByThread)
        {
            // Each token is handled in its own try block, so one failure is logged without
            // skipping the remaining threads.
            try { kv.Value.Cancel(); kv.Value.Dispose(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_transient_background_jobs_for_session_pau", ex); }
        }
        _autoTranslateCtsByThread.Clear();
        _autoTranslatingThreads.Clear();
        _autoTranslatePauseByThread.Clear();
        _autoAttemptedHashesByThreadLang.Clear();
        _manuallyHiddenTranslationsByThread.Clear();
        _autoInFlightMessageIds.Clear();

        // The link-preview token and its thread id are reset together under _linkPreviewCtsLock,
        // so a reader holding the lock never sees one without the other.
        lock (_linkPreviewCtsLock)
        {
            try { _linkPreviewCts?.Cancel(); _linkPreviewCts?.Dispose(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_transient_background_jobs_for_session_pau_2", ex); }
            _linkPreviewCts = null;
            _linkPreviewCtsThreadId = string.Empty;
        }

        // Once emptied, these in-flight maps no longer track any job that is still finishing after
        // the pause.
        _inFlightTranslations.Clear();
        _inFlightTranscriptions.Clear();
        _inFlightLinkPreviews.Clear();

        _scheduleTasksInFlightFetches.Clear();
    }
}
