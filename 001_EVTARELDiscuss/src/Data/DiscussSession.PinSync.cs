/*
 * Keeps each thread's pinned messages (at most three, oldest first) in sync with the server and
 * with pin and unpin system events in loaded message slices. Server pin lists and realtime pin
 * updates go through ApplyServerPinnedMessages, which also records a per-thread sync time. Once
 * that time is recorded, page loads stop rebuilding pins from system events. Without server data,
 * single events and whole slices go through ResolveSyncedPins and then
 * CommitResolvedPinsForThread. Every path updates the shared _pinnedMessages map, writes the list
 * to storage without awaiting it, and posts a pin-state refresh and PinnedMessageChanged to the
 * UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Rebuilds a thread's pin list by taking basePins as the starting state and replaying pin
    /// events found in messages in time order. HasEvent is false when no qualifying event exists,
    /// and the callers shown then discard the result. minEventTimestampExclusive set to 0 disables
    /// the timestamp filter.
    /// </summary>
    internal static SyncedPinsResolution ResolveSyncedPins(
        IReadOnlyList<DiscussMessageItem>? messages,
        IReadOnlyList<PinnedThreadMessageRecord>? basePins = null,
        long minEventTimestampExclusive = 0,
        string fallbackThreadId = "",
        Func<long, DiscussMessageItem?>? extraLookup = null)
    {
        // Ordered oldest pin first and newest last, so trimming to three always removes from the
        // front.
        var keep = new List<PinnedThreadMessageRecord>(3);
        // Preserve and reuse any full DiscussMessageItem previously attached to a pin so block/reconcile events
        // (which only carry MessageId) do not strip dbPath/file/waveform/viewerMediaKey and break View/Save.
        var deletedIds = new HashSet<long>();
        // Messages are indexed by both Id and CreatedAt, because pin records and event targets may
        // refer to a message by either value.
        var idToMessage = new Dictionary<long, DiscussMessageItem>();
        if (messages is not null)
        {
            for (var i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                if (m is null)
                    continue;
                if (m.IsDeleted)
                {
                    // Both keys of a deleted message go into deletedIds, so a pin that refers to
                    // it by Id or by CreatedAt is dropped.
                    if (m.Id > 0)
                        deletedIds.Add(m.Id);
                    if (m.CreatedAt > 0)
                        deletedIds.Add(m.CreatedAt);
                    continue;
                }

                // When a key repeats, the first message in the slice keeps it.
                if (m.Id > 0 && !idToMessage.ContainsKey(m.Id))
                    idToMessage[m.Id] = m;
                if (m.CreatedAt > 0 && !idToMessage.ContainsKey(m.CreatedAt))
                    idToMessage[m.CreatedAt] = m;
            }
        }

        if (basePins is not null)
        {
            for (var i = 0; i < basePins.Count; i++)
            {
                var rec = basePins[i];
                // Base pins whose target is deleted in this slice, or whose stored message is
                // already marked deleted, do not carry over.
                if (rec is null || rec.MessageId <= 0 || deletedIds.Contains(rec.MessageId))
                    continue;
                if (rec.Message?.IsDeleted == true)
                    continue;

                // Removing before adding removes duplicate MessageIds in basePins, and the last
                // occurrence takes the newest position.
                keep.RemoveAll(x => x.MessageId == rec.MessageId);
                // A copy from the current slice replaces the stored message, so the record carries
                // the freshest payload.
                DiscussMessageItem? full = idToMessage.TryGetValue(rec.MessageId, out var hydrated)
                    ? hydrated
                    : rec.Message;
                string threadId = !string.IsNullOrWhiteSpace(rec.ThreadId) ? rec.ThreadId : fallbackThreadId;
                keep.Add(new PinnedThreadMessageRecord(threadId, rec.MessageId, rec.PinnedAtMs, full));
            }

            // Keeps the last three base pins, for example [A,B,C,D] becomes [B,C,D].
            if (keep.Count > 3)
                keep.RemoveRange(0, keep.Count - 3);
        }

        // With no messages there are no events to replay, so only the cleaned base list is
        // returned.
        if (messages is null || messages.Count == 0)
            return new SyncedPinsResolution(false, keep);

        var pinEvents = new List<DiscussMessageItem>();
        for (var i = 0; i < messages.Count; i++)
        {
            var msg = messages[i];
            if (msg is null || msg.IsDeleted)
                continue;
            // Only non-deleted SYSTEM_EVENT messages whose quick tag passes
            // IsPinSystemEventQuickTag count as pin events.
            if (!string.Equals((msg.MessageType ?? string.Empty).Trim(), "SYSTEM_EVENT", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!IsPinSystemEventQuickTag(msg.QuickTag))
                continue;
            if (minEventTimestampExclusive > 0 && msg.CreatedAt <= minEventTimestampExclusive)
                continue;
            pinEvents.Add(msg);
        }

        if (pinEvents.Count == 0)
            return new SyncedPinsResolution(false, keep);

        // Events are replayed in chronological order, with Id breaking ties, so a later pin or
        // unpin overrides an earlier one for the same target.
        pinEvents.Sort((a, b) =>
        {
            var byTime = a.CreatedAt.CompareTo(b.CreatedAt);
            return byTime != 0 ? byTime : a.Id.CompareTo(b.Id);
        });

        for (var i = 0; i < pinEvents.Count; i++)
        {
            var ev = pinEvents[i];
            var quickTag = (ev.QuickTag ?? string.Empty).Trim();

            // A bare unpin tag without a target clears every pin in the thread.
            if (string.Equals(quickTag, UnpinQuickTag, StringComparison.OrdinalIgnoreCase))
            {
                keep.Clear();
                continue;
            }

            // A targeted unpin removes only that message id and leaves the other pins in place.
            if (TryParseUnpinnedTargetId(quickTag, out var unpinTargetId))
            {
                keep.RemoveAll(r => r.MessageId == unpinTargetId);
                continue;
            }

            if (!TryParsePinnedTargetId(quickTag, out var targetId))
                continue;
            // A pin event that points at a message deleted in this slice removes any existing pin
            // for it and does not add one.
            if (deletedIds.Contains(targetId))
            {
                keep.RemoveAll(r => r.MessageId == targetId);
                continue;
            }

            DiscussMessageItem? target = keep.FirstOrDefault(r => r.MessageId == targetId)?.Message;
            // The target is taken from the current slice first, then from the existing pin record,
            // and only then from extraLookup. The callers shown use extraLookup to search the
            // history cache.
            target = idToMessage.TryGetValue(targetId, out var hydrated) ? hydrated : target ?? extraLookup?.Invoke(targetId);
            // When the target cannot be found, the event is ignored and any existing pin stays. A
            // pin is removed only when the target is found and marked deleted.
            if (target is null || target.IsDeleted)
            {
                if (target is not null && target.IsDeleted)
                    keep.RemoveAll(r => r.MessageId == targetId);
                continue;
            }

            // Re-pinning moves the target to the newest position. For example, [A,B,C] plus a pin
            // of B gives [A,C,B]; plus a pin of D gives [A,B,C,D], which is trimmed to [B,C,D].
            keep.RemoveAll(r => r.MessageId == targetId);
            string threadId = !string.IsNullOrWhiteSpace(target.ThreadId)
                ? target.ThreadId!
                : !string.IsNullOrWhiteSpace(ev.ThreadId)
                    ? ev.ThreadId
                    : fallbackThreadId;
            // The event's own timestamp is used as the pin time, falling back to the current UTC
            // milliseconds when it is missing.
            long pinnedAt = ev.CreatedAt > 0 ? ev.CreatedAt : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            keep.Add(new PinnedThreadMessageRecord(threadId, targetId, pinnedAt, target));

            while (keep.Count > 3)
                keep.RemoveAt(0);
        }

        // HasEvent is true whenever at least one pin event qualified, even if the resulting list
        // is unchanged.
        return new SyncedPinsResolution(true, keep);
    }

    /// <summary>
    /// Detects unpin events by the exact unpin tag or the targeted unpin prefix, and falls back to
    /// the text check when neither matches.
    /// </summary>
    internal static bool IsUnpinSystemEvent(DiscussMessageItem? msg)
    {
        if (msg is null)
            return false;
        if (!string.Equals((msg.MessageType ?? string.Empty).Trim(), "SYSTEM_EVENT", StringComparison.OrdinalIgnoreCase))
            return false;
        var quickTag = (msg.QuickTag ?? string.Empty).Trim();
        if (string.Equals(quickTag, UnpinQuickTag, StringComparison.OrdinalIgnoreCase)
            || quickTag.StartsWith(UnpinQuickTagPrefix, StringComparison.OrdinalIgnoreCase))
            return true;
        return IsUnpinSystemEventText(msg.MessageType, msg.Content);
    }

    internal static bool IsUnpinSystemEventText(string? messageType, string? previewText)
    {
        if (!string.Equals((messageType ?? string.Empty).Trim(), "SYSTEM_EVENT", StringComparison.OrdinalIgnoreCase))
            return false;
        var text = (previewText ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(text))
            return false;
        return text.IndexOf(" unpinned", StringComparison.OrdinalIgnoreCase) >= 0
            || text.StartsWith("unpinned ", StringComparison.OrdinalIgnoreCase);
    }

    internal static string BuildPinSystemEventText(string? actor, DiscussMessageItem? target, bool isUnpin)
    {
        string who = (actor ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(who))
            who = "Member";

        string preview = target is not null ? TelegramMessageFormatter.ToPlainText(target.Content ?? string.Empty).Trim() : string.Empty;
        // Runs of whitespace, including newlines, collapse to single spaces before the
        // 48-character cut, so the preview stays on one line.
        preview = System.Text.RegularExpressions.Regex.Replace(preview, @"\s+", " ").Trim();
        const int max = 48;
        if (preview.Length > max)
            preview = preview[..max].TrimEnd();

        // A message with no text is labelled by its media kind, then by its file name. Unpin uses
        // a generic phrase when even that is empty, and pin falls back to "message".
        if (string.IsNullOrWhiteSpace(preview) && target is not null)
        {
            preview = target.IsImageMedia
                ? "Photo"
                : target.IsAudioMedia
                    ? "Voice message"
                    : target.IsVideoMedia
                        ? "Video"
                        : !string.IsNullOrWhiteSpace(target.FileName)
                            ? target.FileName.Trim()
                            : string.Empty;
        }

        if (isUnpin)
        {
            return string.IsNullOrWhiteSpace(preview)
                ? $"@{who} unpinned a message"
                : $"@{who} unpinned: {preview}";
        }

        string part = string.IsNullOrWhiteSpace(preview) ? "message" : preview;
        return $"@{who} pinned: {part}";
    }

    /// <summary>
    /// Looks up a message in the in-memory history cache under _historySync, matching either Id or
    /// CreatedAt. It returns null for a non-positive id or a thread that is not cached.
    /// </summary>
    private DiscussMessageItem? FindHistoryMessageById(string threadId, long messageId)
    {
        if (messageId <= 0 || string.IsNullOrWhiteSpace(threadId))
            return null;
        lock (_historySync)
        {
            if (_historyCache.TryGetValue(threadId, out var list))
                return list.FirstOrDefault(m => m is not null && (m.Id == messageId || m.CreatedAt == messageId));
        }
        return null;
    }

    /// <summary>
    /// Compares only MessageIds and their order, so changes in pin time or message payload count as
    /// no change. A null previous list never matches, even when the new list is empty.
    /// </summary>
    private static bool PinRecordsMatch(IReadOnlyList<PinnedThreadMessageRecord>? a, IReadOnlyList<PinnedThreadMessageRecord> b)
    {
        if (a is null || a.Count != b.Count)
            return false;
        for (var i = 0; i < b.Count; i++)
        {
            if (a[i].MessageId != b[i].MessageId)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Pin data sent with a page always wins. Without it, system events in the page rebuild pins
    /// only while the thread has no recorded server sync.
    /// </summary>
    private void SyncPinsFromMessagesPage(
        string threadId,
        DiscussMessagesPageResult page,
        IReadOnlyList<DiscussMessageItem>? messages)
    {
        if (string.IsNullOrWhiteSpace(threadId) || _disposed)
            return;

        if (page.PinnedMessages is not null || page.PinnedMessageIds is not null)
        {
            ApplyServerPinnedMessages(
                threadId,
                page.PinnedMessages,
                page.PinnedMessageIds,
                page.ServerSyncMs,
                messages);
            return;
        }

        var key = TdStorageEngine.BuildThreadKey(threadId);
        if (!_serverPinSyncTimeByThread.ContainsKey(key))
            ReconcileSyncedPinFromMessages(threadId, messages);
    }

    private void OnRealtimeThreadPinsUpdated(object? sender, RealtimeThreadPinsUpdatedEventArgs e)
    {
        // Realtime pin updates are dropped while disposed, after auth rejection, during a reauth
        // pause, or when no token is held.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
            return;

        var targets = new List<string>();
        // The single ThreadId and each entry of ThreadIds must pass the project and channel
        // authorization check. Ids are trimmed and de-duplicated case-insensitively before the
        // same pin list is applied to each.
        if (!string.IsNullOrWhiteSpace(e.ThreadId)
            && IsAuthorizedProjectOrChannelForThread(e.ThreadId!, e.ProjectFile!, e.Channel!, out _))
        {
            targets.Add(e.ThreadId.Trim());
        }

        if (e.ThreadIds is not null)
        {
            foreach (var tid in e.ThreadIds)
            {
                if (string.IsNullOrWhiteSpace(tid))
                    continue;
                if (!IsAuthorizedProjectOrChannelForThread(tid, e.ProjectFile!, e.Channel!, out _))
                    continue;
                if (!targets.Contains(tid.Trim(), StringComparer.OrdinalIgnoreCase))
                    targets.Add(tid.Trim());
            }
        }

        if (targets.Count == 0)
            return;

        foreach (var tid in targets)
        {
            // No history hint is passed here, so on-screen IsPinned flags change only through the
            // UI refresh inside ApplyServerPinnedMessages.
            ApplyServerPinnedMessages(
                tid,
                e.PinnedMessages,
                e.PinnedMessageIds,
                e.UpdatedAtMs);
        }
    }

    /// <summary>
    /// Replaces a thread's pins with the server's id list, filling in message payloads from local
    /// sources, then stores the result, persists it and always posts a UI refresh.
    /// </summary>
    private void ApplyServerPinnedMessages(
        string threadId,
        IReadOnlyList<DiscussMessageItem>? serverPinnedMessages,
        IReadOnlyList<long>? serverPinnedIds,
        long serverSyncMs,
        IReadOnlyList<DiscussMessageItem>? historyHint = null)
    {
        if (string.IsNullOrWhiteSpace(threadId) || _disposed)
            return;

        var tid = threadId.Trim();
        var key = TdStorageEngine.BuildThreadKey(tid);
        // Recording this sync time makes SyncPinsFromMessagesPage skip event-based reconciliation
        // for the thread from now on.
        var now = serverSyncMs > 0 ? serverSyncMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _serverPinSyncTimeByThread[key] = now;

        // Payload sources are added in priority order: server messages, then the history hint,
        // then payloads already held by previous records. The first source to supply an id keeps
        // it.
        var idToMessage = new Dictionary<long, DiscussMessageItem>();
        if (serverPinnedMessages is not null)
        {
            foreach (var m in serverPinnedMessages)
            {
                if (m is null || m.IsDeleted)
                    continue;
                var id = m.Id > 0 ? m.Id : m.CreatedAt;
                if (id <= 0 || idToMessage.ContainsKey(id))
                    continue;
                // Server messages without a thread id are changed in place to carry this thread's
                // id.
                if (string.IsNullOrWhiteSpace(m.ThreadId))
                    m.ThreadId = tid;
                idToMessage[id] = m;
            }
        }

        if (historyHint is not null)
        {
            foreach (var m in historyHint)
            {
                if (m is null || m.IsDeleted)
                    continue;
                var id = m.Id > 0 ? m.Id : m.CreatedAt;
                if (id <= 0 || idToMessage.ContainsKey(id))
                    continue;
                idToMessage[id] = m;
            }
        }

        _pinnedMessages.TryGetValue(key, out var previousList);
        if (previousList is not null)
        {
            foreach (var r in previousList)
            {
                if (r?.Message is not null && !r.Message.IsDeleted
                    && r.MessageId > 0 && !idToMessage.ContainsKey(r.MessageId))
                {
                    idToMessage[r.MessageId] = r.Message;
                }
            }
        }

        var pinIds = new List<long>(3);
        // An explicit id list defines the pin order. Only when it is null or empty are ids taken
        // from the server messages themselves, using Id or else CreatedAt.
        if (serverPinnedIds is not null && serverPinnedIds.Count > 0)
        {
            foreach (var id in serverPinnedIds)
            {
                if (id > 0 && !pinIds.Contains(id))
                    pinIds.Add(id);
            }
        }
        else if (serverPinnedMessages is not null && serverPinnedMessages.Count > 0)
        {
            if (serverPinnedIds is null || serverPinnedIds.Count == 0)
            {
                foreach (var m in serverPinnedMessages)
                {
                    if (m is null || m.IsDeleted)
                        continue;
                    var id = m.Id > 0 ? m.Id : m.CreatedAt;
                    if (id > 0 && !pinIds.Contains(id))
                        pinIds.Add(id);
                }
            }
        }

        // Keeps the last three ids. For example, ids [1,2,3,4] become [2,3,4].
        if (pinIds.Count > 3)
            pinIds.RemoveRange(0, pinIds.Count - 3);

        var nextRecords = new List<PinnedThreadMessageRecord>(pinIds.Count);
        long fallbackNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        for (int i = 0; i < pinIds.Count; i++)
        {
            var id = pinIds[i];
            DiscussMessageItem? msg = idToMessage.TryGetValue(id, out var hydrated)
                ? hydrated
                : FindHistoryMessageById(tid, id);
            // An id with no payload anywhere is still kept with a null Message. Only an id whose
            // known message is deleted is dropped.
            if (msg is not null && msg.IsDeleted)
                continue;
            if (msg is not null && msg.IsVisualMedia)
                HydrateThumbnailIfNeeded(msg);
            // An existing pin keeps its pin time. New pins get the current time plus their index,
            // so pins added together have distinct, increasing times, for example 1000 and 1001.
            long pinnedAt = previousList?.FirstOrDefault(r => r.MessageId == id)?.PinnedAtMs
                            ?? fallbackNow + i;
            nextRecords.Add(new PinnedThreadMessageRecord(tid, id, pinnedAt, msg));
        }

        var recordsChanged = !PinRecordsMatch(previousList, nextRecords);
        // An empty result removes the thread's entry instead of storing an empty list.
        if (nextRecords.Count == 0)
            _pinnedMessages.TryRemove(key, out _);
        else
            _pinnedMessages[key] = nextRecords;

        var idSet = new HashSet<long>(nextRecords.Select(r => r.MessageId));
        // Messages in the supplied slice get IsPinned set from the final id set, matching by Id or
        // else CreatedAt. Deleted messages are always unpinned.
        if (historyHint is not null)
        {
            foreach (var m in historyHint)
            {
                if (m is null)
                    continue;
                var mid = m.Id > 0 ? m.Id : m.CreatedAt;
                m.IsPinned = !m.IsDeleted && idSet.Contains(mid);
            }
        }

        // Persisting is fire-and-forget, and the returned task is not observed.
        if (recordsChanged)
            _ = _storage.SetThreadPinnedMessagesAsync(tid, nextRecords);
        else if ((previousList?.Any(x => x.Message is null) ?? false)
                 && nextRecords.Any(x => x.Message is not null))
        {
            // Fetch returned the same ids as bootstrap; still persist hydrated payloads so View/Save work offline.
            _ = _storage.SetThreadPinnedMessagesAsync(tid, nextRecords);
        }

        PostUi(delegate
        {
            ApplyPinStatesForThreadOnUi(tid, idSet,
                nextRecords.Where(r => r.Message is not null).Select(r => r.Message!).ToList());
            PinnedMessageChanged?.Invoke(this, tid);
        });
    }

    /// <summary>
    /// Replays a single live event against the current pins. Only that event is scanned for
    /// deletions, so other deleted messages are not detected here.
    /// </summary>
    private void ApplyIncrementalPinEvent(string threadId, DiscussMessageItem evMsg)
    {
        if (string.IsNullOrWhiteSpace(threadId) || evMsg is null || _disposed)
            return;

        var tid = threadId.Trim();
        var key = TdStorageEngine.BuildThreadKey(tid);
        _pinnedMessages.TryGetValue(key, out var previousList);
        var resolution = ResolveSyncedPins(
            new[] { evMsg },
            previousList,
            fallbackThreadId: tid,
            extraLookup: id => FindHistoryMessageById(tid, id));
        if (!resolution.HasEvent)
            return;

        CommitResolvedPinsForThread(tid, key, previousList, resolution.Pins, null);
    }

    /// <summary>
    /// Replays every pin event in a loaded slice against the current pins, and passes the slice on
    /// so its IsPinned flags can be updated.
    /// </summary>
    private void ReconcileSyncedPinFromMessages(string threadId, IReadOnlyList<DiscussMessageItem>? messages)
    {
        if (string.IsNullOrWhiteSpace(threadId) || messages is null || messages.Count == 0 || _disposed)
            return;

        var tid = threadId.Trim();
        var key = TdStorageEngine.BuildThreadKey(tid);
        _pinnedMessages.TryGetValue(key, out var previousList);
        var resolution = ResolveSyncedPins(
            messages,
            previousList,
            fallbackThreadId: tid,
            extraLookup: id => FindHistoryMessageById(tid, id));
        if (!resolution.HasEvent)
            return;

        CommitResolvedPinsForThread(tid, key, previousList, resolution.Pins, messages);
    }

    /// <summary>
    /// Stores the resolved pins and sets IsPinned flags on the slice. Thumbnails are prepared for
    /// every visual pin on each call, but persistence and UI notification happen only when the id
    /// order changed.
    /// </summary>
    private void CommitResolvedPinsForThread(
        string tid,
        string key,
        List<PinnedThreadMessageRecord>? previousList,
        List<PinnedThreadMessageRecord> resolvedPins,
        IReadOnlyList<DiscussMessageItem>? messagesInSlice)
    {
        var recordsChanged = !PinRecordsMatch(previousList, resolvedPins);
        if (resolvedPins.Count == 0)
            _pinnedMessages.TryRemove(key, out _);
        else
            _pinnedMessages[key] = resolvedPins;

        var idSet = new HashSet<long>(resolvedPins.Select(r => r.MessageId));
        if (messagesInSlice is not null)
        {
            foreach (var m in messagesInSlice)
            {
                if (m is null)
                    continue;
                var mid = m.Id > 0 ? m.Id : m.CreatedAt;
                m.IsPinned = !m.IsDeleted && idSet.Contains(mid);
            }
        }

        foreach (var pinned in resolvedPins)
        {
            if (pinned.Message is not null && pinned.Message.IsVisualMedia)
                HydrateThumbnailIfNeeded(pinned.Message);
        }

        if (recordsChanged)
        {
            _ = _storage.SetThreadPinnedMessagesAsync(tid, resolvedPins);
            var explicitTargets = resolvedPins
                .Where(r => r.Message is not null)
                .Select(r => r.Message!)
                .ToList();

            PostUi(delegate
            {
                ApplyPinStatesForThreadOnUi(tid, idSet, explicitTargets);
                PinnedMessageChanged?.Invoke(this, tid);
            });
        }
    }

    /// <summary>
    /// Removes pins whose MessageId is in deletedIds. When none match, it returns without
    /// persisting or notifying.
    /// </summary>
    private void ClearPinnedMessageIfMatchedIds(string threadId, IReadOnlyCollection<long> deletedIds)
    {
        if (string.IsNullOrWhiteSpace(threadId) || deletedIds.Count == 0)
            return;

        var key = TdStorageEngine.BuildThreadKey(threadId);
        if (!_pinnedMessages.TryGetValue(key, out var list) || list.Count == 0)
            return;

        var remaining = list.Where(r => !deletedIds.Contains(r.MessageId)).ToList();
        // An unchanged count means none of the deleted ids was pinned.
        if (remaining.Count == list.Count)
            return;

        if (remaining.Count == 0)
            _pinnedMessages.TryRemove(key, out _);
        else
            _pinnedMessages[key] = remaining;

        var idSet = new HashSet<long>(remaining.Select(r => r.MessageId));
        _ = _storage.SetThreadPinnedMessagesAsync(threadId, remaining);
        PostUi(delegate
        {
            ApplyPinStatesForThreadOnUi(threadId, idSet);
            PinnedMessageChanged?.Invoke(this, threadId);
        });
    }

    private void ClearPinnedMessageIfCleared(string threadId, long clearedAtMs)
    {
        if (string.IsNullOrWhiteSpace(threadId) || clearedAtMs <= 0)
            return;

        // The comparison uses the pinned message's CreatedAt, or the pin time when no payload is
        // held. For example, with clearedAtMs 5000, a message created at 5000 is removed and one
        // created at 5001 stays.
        var key = TdStorageEngine.BuildThreadKey(threadId);
        if (!_pinnedMessages.TryGetValue(key, out var list) || list.Count == 0)
            return;

        // A chat clear removes earlier history, so any pin message ON/BEFORE the boundary must go.
        var remaining = list.Where(r => (r.Message?.CreatedAt ?? r.PinnedAtMs) > clearedAtMs).ToList();
        if (remaining.Count == list.Count)
            return;

        // The same store, persist and UI refresh steps as for deletions follow, and the thread
        // entry is removed once no pin survives.
        if (remaining.Count == 0)
            _pinnedMessages.TryRemove(key, out _);
        else
            _pinnedMessages[key] = remaining;

        var idSet = new HashSet<long>(remaining.Select(r => r.MessageId));
        _ = _storage.SetThreadPinnedMessagesAsync(threadId, remaining);
        PostUi(delegate
        {
            ApplyPinStatesForThreadOnUi(threadId, idSet);
            PinnedMessageChanged?.Invoke(this, threadId);
        });
    }
}
