/*
 * Keeps pin state for messages inside threads (_pinnedMessages) and for whole dialogs
 * (_pinnedDialogs, holding a pinned-at time in milliseconds), both keyed by
 * TdStorageEngine.BuildThreadKey, and copies that state onto the message and dialog items the
 * views bind to. The unpin paths call the server first when a token exists and the client is
 * online. An Ok reply merges the returned system message into cache and view and applies the
 * server's pin list. An Error reply returns false. Any other status, or being offline, falls
 * through to a local update: rewrite the dictionary, repaint through PostUi, persist to storage,
 * then enqueue an optimistic SYSTEM_EVENT notice. Throughout, a message's identity is its Id when
 * positive, else its CreatedAt.
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession
{
    /// <summary>
    /// Sets IsPinned on one message from the shared _pinnedMessages dictionary. A null message, or
    /// one with no usable id or no thread id, is left untouched rather than being set to false.
    /// </summary>
    private void ApplyPinStateToMessage(DiscussMessageItem msg)
    {
        if (msg == null)
        {
            return;
        }

        // Falls back to CreatedAt so a message that has no positive Id can still match a pin
        // record; for example, Id 0 with CreatedAt 5000 is looked up as 5000.
        var effectiveId = msg.Id > 0
            ? msg.Id
            : msg.CreatedAt;
        if (effectiveId <= 0 || string.IsNullOrWhiteSpace(msg.ThreadId))
        {
            return;
        }

        var key = TdStorageEngine.BuildThreadKey(msg.ThreadId);
        // A deleted message never shows as pinned, even if a pin record for it still exists.
        msg.IsPinned = !msg.IsDeleted &&
            _pinnedMessages.TryGetValue(key, out var messages) &&
            messages.Any(r => r.MessageId == effectiveId);
    }

    /// <summary>
    /// Recomputes IsPinned for every active message against the dictionary; unlike the per-thread
    /// variant below, it takes no caller snapshot.
    /// </summary>
    private void ApplyPinStatesOnUi()
    {
        foreach (var msg in ActiveMessages)
        {
            ApplyPinStateToMessage(msg);
        }
    }

    /// <summary>
    /// Applies a caller-supplied pin id set instead of reading _pinnedMessages, so the repaint
    /// matches the snapshot taken when the callback was posted. It updates three groups: the
    /// explicit targets (pin record messages that may not be on screen), the active messages, and
    /// the cached history for the thread.
    /// </summary>
    private void ApplyPinStatesForThreadOnUi(
        string threadId,
        IReadOnlySet<long> pinnedIds,
        IReadOnlyList<DiscussMessageItem> explicitTargets = null)
    {
        if (explicitTargets != null)
        {
            foreach (var msg in explicitTargets)
            {
                if (msg == null)
                {
                    continue;
                }

                var effectiveId = msg.Id > 0 ? msg.Id : msg.CreatedAt;
                msg.IsPinned = !msg.IsDeleted && pinnedIds.Contains(effectiveId);
            }
        }

        foreach (var msg in ActiveMessages)
        {
            if (msg == null)
            {
                continue;
            }

            // When the selected thread is threadId, every active message is updated whatever its
            // own ThreadId, so items with an empty or differently cased thread id are covered too.
            var matchesThread = string.Equals(msg.ThreadId, threadId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(_selectedThreadId, threadId, StringComparison.OrdinalIgnoreCase);
            if (!matchesThread)
            {
                continue;
            }

            var effectiveId = msg.Id > 0 ? msg.Id : msg.CreatedAt;
            msg.IsPinned = !msg.IsDeleted && pinnedIds.Contains(effectiveId);
        }

        // The history cache is read under _historySync, the same lock used everywhere else in this
        // file for _historyCache. It is keyed by the plain thread id, not the built key.
        lock (_historySync)
        {
            if (_historyCache.TryGetValue(threadId, out var cached))
            {
                foreach (var msg in cached)
                {
                    if (msg == null)
                    {
                        continue;
                    }

                    var effectiveId = msg.Id > 0 ? msg.Id : msg.CreatedAt;
                    msg.IsPinned = !msg.IsDeleted && pinnedIds.Contains(effectiveId);
                }
            }
        }
    }

    /// <summary>
    /// Compares messageId directly with no CreatedAt fallback, so callers must already pass the
    /// effective id; non-positive ids and blank threads yield false.
    /// </summary>
    public bool IsMessagePinned(string threadId, long messageId)
    {
        if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0)
        {
            return false;
        }

        var key = TdStorageEngine.BuildThreadKey(threadId);
        return _pinnedMessages.TryGetValue(key, out var messages) &&
            messages.Any(r => r.MessageId == messageId);
    }

    public int GetPinnedCountForThread(string threadId)
    {
        return GetPinnedMessagesForThread(threadId).Count;
    }

    /// <summary>
    /// Returns the pinned messages in record order. For each record it prefers the live item (from
    /// ActiveMessages, then the history cache) over the record's stored copy, so edits and
    /// reactions show. Deleted or missing items are dropped, so the result can be shorter than the
    /// record list.
    /// </summary>
    public IReadOnlyList<DiscussMessageItem> GetPinnedMessagesForThread(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return [];
        }

        var tid = threadId.Trim();
        var key = TdStorageEngine.BuildThreadKey(tid);
        if (!_pinnedMessages.TryGetValue(key, out var messages) || messages.Count == 0)
        {
            return [];
        }

        var result = new List<DiscussMessageItem>(messages.Count);
        // ActiveMessages is searched only when the call runs on the captured UI context and this
        // thread is selected; off that context only the locked history cache is used.
        var onUi = SynchronizationContext.Current == _uiCtx;
        var selected = onUi && string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase);
        foreach (var record in messages)
        {
            if (record?.MessageId is not > 0)
            {
                continue;
            }

            var targetId = record.MessageId;
            DiscussMessageItem live = null;
            if (selected)
            {
                live = ActiveMessages.FirstOrDefault(m => m != null && (m.Id > 0 ? m.Id : m.CreatedAt) == targetId);
            }

            if (live == null)
            {
                lock (_historySync)
                {
                    if (_historyCache.TryGetValue(tid, out var cached))
                    {
                        live = cached.FirstOrDefault(m => m != null && (m.Id > 0 ? m.Id : m.CreatedAt) == targetId);
                    }
                }
            }

            var item = live ?? record.Message;
            if (item == null || item.IsDeleted)
            {
                continue;
            }

            // Visual media lacking a thumbnail is sent to HydrateThumbnailIfNeeded before being
            // returned.
            if (item.IsVisualMedia && item.ThumbnailSource == null)
            {
                HydrateThumbnailIfNeeded(item);
            }
            result.Add(item);
        }

        return result;
    }

    public IReadOnlyList<DiscussMessageItem> GetPinnedMessagesForSelectedThread()
        => GetPinnedMessagesForThread(_selectedThreadId);

    /// <summary>
    /// Takes the last surviving item. For records A, B, C where B is deleted, the list is A, C and
    /// C is returned; an empty list gives null.
    /// </summary>
    public DiscussMessageItem GetPinnedMessageForThread(string threadId)
    {
        var messages = GetPinnedMessagesForThread(threadId);
        return messages.Count > 0 ? messages[^1] : null;
    }

    public DiscussMessageItem GetPinnedMessageForSelectedThread()
        => GetPinnedMessageForThread(_selectedThreadId);

    /// <summary>
    /// Merges a server-sent system notice into the thread. It does nothing unless the notice has a
    /// positive Id and the session is not disposed, and a missing ThreadId is filled with tid.
    /// </summary>
    private void UpsertSystemMessageIntoCacheAndUi(string tid, DiscussMessageItem sysMsg)
    {
        if (sysMsg == null || sysMsg.Id <= 0 || string.IsNullOrWhiteSpace(tid) || _disposed)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(sysMsg.ThreadId))
        {
            sysMsg.ThreadId = tid;
        }

        sysMsg.DeliveryState = MessageDeliveryState.Sent;
        sysMsg.SetReactionViewerUsername(_auth.Username ?? string.Empty);

        var needInsert = false;
        lock (_historySync)
        {
            // Inserts only when the thread's history is already cached and holds no item with the
            // same Id. An uncached thread is skipped here and not written to storage either.
            if (_historyCache.TryGetValue(tid, out var list)
                && !list.Any(m => m != null && m.Id == sysMsg.Id))
            {
                list.Add(sysMsg);
                // Keeps the cache ordered by CreatedAt, then Id as tiebreak; two items at
                // CreatedAt 10 with Ids 7 and 5 end up as 5, then 7.
                list.Sort(static (a, b) =>
                {
                    var c = a.CreatedAt.CompareTo(b.CreatedAt);
                    return c != 0 ? c : a.Id.CompareTo(b.Id);
                });
                SetHistoryLocked(tid, list);
                needInsert = true;
            }
        }

        if (needInsert)
        {
            // Fire-and-forget: the storage task is discarded, so the method neither waits for it
            // nor sees a failure from it.
            _ = _storage.UpsertMessagesAsync(tid, [sysMsg]);
        }

        DiscussDialogItem dlg;
        lock (_collectionsSync)
        {
            // The dialog is looked up under _collectionsSync before posting, so the UI callback
            // uses this captured reference.
            dlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
        }

        PostUi(() =>
        {
            if (_disposed || _authRejected)
            {
                return;
            }

            // The dialog summary changes only if the notice is not older than the dialog's last
            // message time, so a late older notice cannot replace a newer preview.
            if (dlg != null && sysMsg.CreatedAt >= dlg.LastMessageTime)
            {
                ApplyMessageToDialogSummary(dlg, sysMsg, false);
            }

            // The notice is appended to the view only for the selected thread and only if no item
            // with its Id is present; this check does not depend on whether the cache insert
            // happened.
            if (string.Equals(_selectedThreadId, tid, StringComparison.OrdinalIgnoreCase)
                && !ActiveMessages.Any(m => m != null && m.Id == sysMsg.Id))
            {
                ActiveMessages.Add(sysMsg);
                RefreshActiveTimelinePresentationOnUi(null);
            }
        });
    }

    /// <summary>
    /// Returns silently when offline, without a token, or on a non-Ok reply, leaving local pins
    /// unchanged. ProjectFile and TaskId become empty strings when the dialog is not in the list.
    /// </summary>
    public async Task RefreshThreadPinsFromServerAsync(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId) || _disposed || !_auth.HasAnyToken || _realtime.IsClientOffline)
        {
            return;
        }

        var tid = threadId.Trim();
        DiscussDialogItem dlg;
        lock (_collectionsSync)
        {
            dlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
        }

        var result = await _api.GetThreadPinsAsync(tid, dlg?.ProjectFile ?? string.Empty, dlg?.TaskId ?? string.Empty).ConfigureAwait(false);
        if (result.Status != DiscussPinApiStatus.Success)
        {
            return;
        }

        ApplyServerPinnedMessages(tid, result.PinnedMessages, result.PinnedMessageIds, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Counts both Pinned and ReplacedOldest as success.
    /// </summary>
    public async Task<bool> PinMessageAsync(DiscussMessageItem msg)
    {
        var result = await PinMessageWithResultAsync(msg).ConfigureAwait(false);
        return result.Status is DiscussPinActionStatus.Pinned or DiscussPinActionStatus.ReplacedOldest;
    }

    /// <summary>
    /// Returns true on a server Ok and false on a server Error. Otherwise it returns hadPin, which
    /// is captured before any state changes.
    /// </summary>
    public async Task<bool> UnpinMessageByIdAsync(string threadId, long messageId)
    {
        if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0 || _disposed)
        {
            return false;
        }

        var tid = threadId.Trim();
        var key = TdStorageEngine.BuildThreadKey(tid);
        _pinnedMessages.TryGetValue(key, out var existingList);
        var hadPin = existingList != null && existingList.Any(r => r.MessageId == messageId);

        DiscussDialogItem dlg;
        lock (_collectionsSync)
        {
            dlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
        }

        if (_auth.HasAnyToken && !_realtime.IsClientOffline)
        {
            var api = await _api.UnpinThreadMessageAsync(tid, dlg?.ProjectFile ?? string.Empty, dlg?.TaskId ?? string.Empty, messageId).ConfigureAwait(false);
            if (api.Status == DiscussPinApiStatus.Success)
            {
                UpsertSystemMessageIntoCacheAndUi(tid, api.SystemMessage);
                ApplyServerPinnedMessages(tid, api.PinnedMessages, api.PinnedMessageIds, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                return true;
            }

            if (api.Status == DiscussPinApiStatus.Error)
            {
                return false;
            }
        }

        // The unpinned message is resolved, first from the record and then from history, before
        // the record is removed, so the notice text can describe it.
        var unpinnedTarget = existingList?.FirstOrDefault(r => r.MessageId == messageId)?.Message;
        unpinnedTarget ??= FindHistoryMessageById(tid, messageId);
        // The existing list is not mutated; a filtered copy replaces it. Records 5 and 9 minus 9
        // leave 5; removing 5 too deletes the key, so lookups fail instead of finding an empty
        // list.
        List<PinnedThreadMessageRecord> updated = existingList?.Where(r => r.MessageId != messageId).ToList() ?? [];
        if (updated.Count == 0)
        {
            _pinnedMessages.TryRemove(key, out List<PinnedThreadMessageRecord> _);
        }
        else
        {
            _pinnedMessages[key] = updated;
        }

        // The id set and target list are built now because the posted callback runs later.
        var idSet = new HashSet<long>(updated.Select(r => r.MessageId));
        var explicitTargets = updated.Where(r => r.Message != null).Select(r => r.Message).ToList();
        PostUi(() =>
        {
            ApplyPinStatesForThreadOnUi(tid, idSet, explicitTargets);
            PinnedMessageChanged?.Invoke(this, tid);
        });

        // Storage is awaited after the UI post, so the view can repaint before persistence
        // completes.
        await _storage.SetThreadPinnedMessagesAsync(tid, updated).ConfigureAwait(false);

        // A notice is enqueued only if a pin existed locally and the dialog is known. Its quick
        // tag is UnpinQuickTagPrefix followed by the id, so id 42 gives the prefix plus "42".
        if (hadPin && dlg != null)
        {
            var qtag = $"{UnpinQuickTagPrefix}{messageId}";
            var eventText = BuildPinSystemEventText(_auth.Username, unpinnedTarget, isUnpin: true);
            await EnqueueOptimisticMessageAsync(
                dlg,
                "SYSTEM_EVENT",
                eventText,
                null,
                null,
                0,
                quickTag: qtag).ConfigureAwait(false);
        }

        return hadPin;
    }

    /// <summary>
    /// Same flow as the single unpin, for the whole thread. hadPin is true only when a non-empty
    /// list existed, and it is the return value on the offline path.
    /// </summary>
    public async Task<bool> UnpinAllMessagesAsync(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId) || _disposed)
        {
            return false;
        }

        var tid = threadId.Trim();
        var key = TdStorageEngine.BuildThreadKey(tid);
        var hadPin = _pinnedMessages.TryGetValue(key, out var existingList) && existingList.Count > 0;

        DiscussDialogItem dlg;
        lock (_collectionsSync)
        {
            dlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, tid, StringComparison.OrdinalIgnoreCase));
        }

        if (_auth.HasAnyToken && !_realtime.IsClientOffline)
        {
            var api = await _api.UnpinAllThreadMessagesAsync(tid, dlg?.ProjectFile ?? string.Empty, dlg?.TaskId ?? string.Empty).ConfigureAwait(false);
            if (api.Status == DiscussPinApiStatus.Success)
            {
                UpsertSystemMessageIntoCacheAndUi(tid, api.SystemMessage);
                // Null lists from the server are replaced with empty ones before applying, so an
                // Ok reply with no lists clears the pins.
                ApplyServerPinnedMessages(
                    tid,
                    api.PinnedMessages ?? new List<DiscussMessageItem>(),
                    api.PinnedMessageIds ?? new List<long>(),
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                return true;
            }

            if (api.Status == DiscussPinApiStatus.Error)
            {
                return false;
            }
        }

        // Removes the key rather than storing an empty list, while storage below receives an empty
        // list.
        _pinnedMessages.TryRemove(key, out List<PinnedThreadMessageRecord> _);
        var emptyIds = new HashSet<long>();
        PostUi(() =>
        {
            ApplyPinStatesForThreadOnUi(tid, emptyIds);
            PinnedMessageChanged?.Invoke(this, tid);
        });

        await _storage.SetThreadPinnedMessagesAsync(tid, []).ConfigureAwait(false);

        if (hadPin && dlg != null)
        {
            // With no target message, the notice text is built with a null pinnedMessage, and the
            // fixed UnpinQuickTag is used instead of a per-id tag.
            var eventText = BuildPinSystemEventText(_auth.Username, target: null, isUnpin: true);
            await EnqueueOptimisticMessageAsync(
                dlg,
                "SYSTEM_EVENT",
                eventText,
                null,
                null,
                0,
                quickTag: UnpinQuickTag).ConfigureAwait(false);
        }

        return hadPin;
    }

    /// <summary>
    /// Despite its single-message name, this clears every pin in the thread.
    /// </summary>
    public Task<bool> UnpinMessageAsync(string threadId) => UnpinAllMessagesAsync(threadId);

    /// <summary>
    /// Deleted and call messages cannot be toggled. A message without a thread id is handled in the
    /// selected thread.
    /// </summary>
    public async Task<DiscussPinActionResult> TogglePinMessageWithResultAsync(DiscussMessageItem msg)
    {
        if (msg == null || msg.IsDeleted || msg.IsCallMessage || _disposed)
        {
            return new DiscussPinActionResult(DiscussPinActionStatus.Failed, 0);
        }

        var tid = string.IsNullOrWhiteSpace(msg.ThreadId)
            ? (_selectedThreadId ?? string.Empty)
            : msg.ThreadId.Trim();
        var msgId = msg.Id > 0 ? msg.Id : msg.CreatedAt;
        if (string.IsNullOrWhiteSpace(tid) || msgId <= 0)
        {
            return new DiscussPinActionResult(DiscussPinActionStatus.Failed, 0);
        }

        // The pinned check uses the effective id, so a message with no positive Id is matched by
        // its CreatedAt. After an unpin, the result carries the thread's remaining visible pin
        // count.
        if (IsMessagePinned(tid, msgId))
        {
            var unpinned = await UnpinMessageByIdAsync(tid, msgId).ConfigureAwait(false);
            return new DiscussPinActionResult(
                unpinned ? DiscussPinActionStatus.Unpinned : DiscussPinActionStatus.Failed,
                GetPinnedCountForThread(tid));
        }

        return await PinMessageWithResultAsync(msg).ConfigureAwait(false);
    }

    public async Task<bool> TogglePinMessageAsync(DiscussMessageItem msg)
    {
        var result = await TogglePinMessageWithResultAsync(msg).ConfigureAwait(false);
        return result.Status is DiscussPinActionStatus.Pinned or DiscussPinActionStatus.ReplacedOldest;
    }

    /// <summary>
    /// A dialog shows as pinned only with a positive timestamp. Its draft comes from the text part
    /// of the _threadDrafts entry, or is empty.
    /// </summary>
    private void ApplyPinAndDraftStateToDialog(DiscussDialogItem dialog)
    {
        if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
        {
            return;
        }

        var key = TdStorageEngine.BuildThreadKey(dialog.ThreadId);
        dialog.IsPinnedDialog = _pinnedDialogs.TryGetValue(key, out var ts) && ts > 0;
        dialog.DraftText = _threadDrafts.TryGetValue(key, out var d) ? d.Text : string.Empty;
    }

    /// <summary>
    /// Snapshots _allDialogs under the lock, then also walks FilteredDialogs; an item in both is
    /// simply set twice to the same values.
    /// </summary>
    private void ApplyDialogPinAndDraftStatesOnUi()
    {
        List<DiscussDialogItem> snapshot;
        lock (_collectionsSync)
        {
            snapshot = _allDialogs.ToList();
        }

        foreach (var d in snapshot)
        {
            ApplyPinAndDraftStateToDialog(d);
        }

        foreach (var d in FilteredDialogs)
        {
            ApplyPinAndDraftStateToDialog(d);
        }
    }

    public bool IsDialogUserPinned(DiscussDialogItem dialog)
    {
        if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
        {
            return false;
        }

        var key = TdStorageEngine.BuildThreadKey(dialog.ThreadId);
        return _pinnedDialogs.TryGetValue(key, out var ts) && ts > 0;
    }

    public bool IsThreadDialogPinned(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return false;
        }

        var key = TdStorageEngine.BuildThreadKey(threadId);
        return _pinnedDialogs.TryGetValue(key, out var at) && at > 0;
    }

    /// <summary>
    /// Returns the stored pinned-at milliseconds, or 0 for unpinned dialogs or ones without a
    /// thread id.
    /// </summary>
    internal long GetDialogPinnedAtMs(DiscussDialogItem dialog)
    {
        if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId))
        {
            return 0;
        }

        var key = TdStorageEngine.BuildThreadKey(dialog.ThreadId);
        return _pinnedDialogs.TryGetValue(key, out var at) ? at : 0;
    }

    /// <summary>
    /// General threads are never pinnable. The return value equals isPinned, so a completed unpin
    /// also yields false.
    /// </summary>
    public async Task<bool> SetDialogPinnedAsync(DiscussDialogItem dialog, bool isPinned)
    {
        if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId) || dialog.IsGeneralThread || _disposed)
        {
            return false;
        }

        var tid = dialog.ThreadId.Trim();
        var key = TdStorageEngine.BuildThreadKey(tid);
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (isPinned)
        {
            // Pinning an already pinned dialog overwrites its timestamp with the current time.
            _pinnedDialogs[key] = nowMs;
        }
        else
        {
            _pinnedDialogs.TryRemove(key, out _);
        }

        PostUi(() =>
        {
            dialog.IsPinnedDialog = isPinned;
            ApplyDialogPinAndDraftStatesOnUi();
        });
        RebuildFilteredCollectionsOnUi();
        // The same timestamp is passed to storage even when unpinning.
        await _storage.SetDialogPinnedAsync(tid, isPinned, nowMs).ConfigureAwait(false);
        return isPinned;
    }

    /// <summary>
    /// Flips the current in-memory pin state and rejects the same inputs as SetDialogPinnedAsync.
    /// </summary>
    public Task<bool> ToggleDialogPinnedAsync(DiscussDialogItem dialog)
    {
        if (dialog == null || string.IsNullOrWhiteSpace(dialog.ThreadId) || dialog.IsGeneralThread || _disposed)
        {
            return Task.FromResult(false);
        }

        var next = !IsDialogUserPinned(dialog);
        return SetDialogPinnedAsync(dialog, next);
    }

    /// <summary>
    /// Reads the draft text from _threadDrafts under the built thread key, giving an empty string
    /// for a blank id or no entry.
    /// </summary>
    public string GetThreadDraft(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return string.Empty;
        }

        var key = TdStorageEngine.BuildThreadKey(threadId);
        return _threadDrafts.TryGetValue(key, out var d) ? d.Text : string.Empty;
    }
}
