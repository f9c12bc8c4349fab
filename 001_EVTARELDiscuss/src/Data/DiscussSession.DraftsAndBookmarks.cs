/*
 * Keeps per-thread message drafts and bookmarked messages in memory, in local storage and on the
 * server for the chat session. A typed draft updates the in-memory map at once and refreshes the
 * matching dialog through PostUi. It is then written to storage, either immediately or after a
 * short debounce, and a separate debounced upsert sends it to the server. Drafts also arrive from
 * a background pull and from realtime events, and the update timestamps decide which text wins.
 * Background steps capture the session generation and storage account key first, and drop their
 * work if either has changed by the time they run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

/// <summary>
/// Owns loading and state transitions for the chat UI.
/// </summary>
public sealed partial class DiscussSession : IDisposable
{
    public void SetThreadDraft(string? threadId, string? draftText, bool syncRemote = true, bool debounceLocalPersist = false)
    {
        // Blank thread ids are ignored, and so is every call after disposal, so nothing is
        // scheduled on a torn-down session.
        if (string.IsNullOrWhiteSpace(threadId) || _disposed)
        {
            return;
        }

        var cleanTid = threadId.Trim();
        var key = TdStorageEngine.BuildThreadKey(cleanTid);
        var cleanText = (draftText ?? string.Empty).Trim();

        // Unchanged text returns before any timer, storage write or server call, so retyping the
        // same draft costs nothing. Comparison is ordinal, after trimming.
        var existing = _threadDrafts.TryGetValue(key, out var current) ? current.Text : string.Empty;
        if (string.Equals(existing, cleanText, StringComparison.Ordinal))
        {
            return;
        }

        var updatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Whitespace-only text removes the entry, so the map never stores an empty draft. An empty
        // value means no draft.
        if (!string.IsNullOrWhiteSpace(cleanText))
        {
            _threadDrafts[key] = (cleanText, updatedAtMs);
        }
        else
        {
            _threadDrafts.TryRemove(key, out _);
        }

        // The dialog is looked up under _collectionsSync, and only the reference is carried into
        // the UI closure. The closure then never enumerates _allDialogs off the lock.
        DiscussDialogItem? matchedDialog = null;
        lock (_collectionsSync)
        {
            foreach (var dialog in _allDialogs)
            {
                if (string.Equals(dialog.ThreadId, cleanTid, StringComparison.OrdinalIgnoreCase))
                {
                    matchedDialog = dialog;
                    break;
                }
            }
        }

        // Prefers the dialog found in _allDialogs. Otherwise it sets the first FilteredDialogs
        // entry with the same thread id, case-insensitively.
        PostUi(() =>
        {
            if (matchedDialog is not null)
            {
                matchedDialog.DraftText = cleanText;
                return;
            }

            foreach (var dialog in FilteredDialogs)
            {
                if (string.Equals(dialog.ThreadId, cleanTid, StringComparison.OrdinalIgnoreCase))
                {
                    dialog.DraftText = cleanText;
                    return;
                }
            }
        });

        // Only non-empty text is debounced. A clear, or a call without debounce, first cancels any
        // pending timed write and then writes directly. Without the cancel, a write scheduled for
        // the older text could fire later and overwrite the clear.
        if (debounceLocalPersist && !string.IsNullOrEmpty(cleanText))
        {
            ScheduleLocalDraftPersist(cleanTid, cleanText, updatedAtMs);
        }
        else
        {
            CancelScheduledLocalDraftPersist(key);
            _ = _storage.SetThreadDraftAsync(cleanTid, cleanText, updatedAtMs);
        }

        if (syncRemote && _auth.HasAnyToken && !_authRejected)
        {
            // A thread with no known dialog is sent to the server as NON_PROJECT with an empty
            // task id.
            var projectFile = matchedDialog?.ProjectFile ?? "NON_PROJECT";
            var taskId = matchedDialog?.TaskId ?? string.Empty;
            ScheduleRemoteDraftUpsert(cleanTid, projectFile, taskId, cleanText, updatedAtMs);
        }
    }

    /// <summary>
    /// Removes the pending entry before cancelling it, so the timer task sees a missing entry and
    /// skips its write. Failures to cancel or dispose are logged and swallowed.
    /// </summary>
    private void CancelScheduledLocalDraftPersist(string key)
    {
        if (_draftLocalPersistDebounce.TryRemove(key, out var pending))
        {
            var (pendingCts, _, _, _) = pending;
            try
            {
                pendingCts.Cancel();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_scheduled_local_draft_persist", ex);
            }

            try
            {
                pendingCts.Dispose();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "cancel_scheduled_local_draft_persist_dispose", ex);
            }
        }
    }

    /// <summary>
    /// Each call replaces the previous pending write for the thread. For example, typing "a" at 0
    /// ms and "ab" at 100 ms cancels the first timer, so only "ab" is written, at about 480 ms.
    /// </summary>
    private void ScheduleLocalDraftPersist(string threadId, string draftText, long updatedAtMs)
    {
        var key = TdStorageEngine.BuildThreadKey(threadId);
        CancelScheduledLocalDraftPersist(key);

        var cts = new CancellationTokenSource();
        // The pending text is stored with its token source so the flush methods can write it even
        // if the timer never fires.
        _draftLocalPersistDebounce[key] = (cts, threadId, draftText, updatedAtMs);
        var ct = cts.Token;
        // Generation and account key are captured now. A logout or account switch during the delay
        // makes the write a no-op instead of writing into another account's storage.
        var gen = Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(380, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested || _disposed || gen != Volatile.Read(ref _sessionGeneration)
                    || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return;
                }

                if (_draftLocalPersistDebounce.TryGetValue(key, out var pending))
                {
                    var (pendingCts, pendingThreadId, pendingText, pendingAtMs) = pending;
                    // The ReferenceEquals check lets only the latest scheduled write commit. An
                    // older timer that wakes after being replaced finds a different token source
                    // and does nothing.
                    if (ReferenceEquals(pendingCts, cts)
                        && _draftLocalPersistDebounce.TryRemove(KeyValuePair.Create(key, pending)))
                    {
                        await _storage.SetThreadDraftAsync(pendingThreadId, pendingText, pendingAtMs).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_local_draft_persist", ex);
            }
            finally
            {
                // Removes the entry only if it is still this call's own. A newer schedule for the
                // same thread keeps its entry.
                if (_draftLocalPersistDebounce.TryGetValue(key, out var active))
                {
                    var (activeCts, _, _, _) = active;
                    if (ReferenceEquals(activeCts, cts))
                    {
                        _draftLocalPersistDebounce.TryRemove(key, out _);
                    }
                }

                try
                {
                    cts.Dispose();
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_local_draft_persist_dispose", ex);
                }
            }
        });
    }

    /// <summary>
    /// Keys are snapshotted with ToArray, and each entry is claimed with TryRemove. An entry that a
    /// timer or another flush removed first is skipped, so no draft is written twice. Each claimed
    /// timer is cancelled so that it cannot also write.
    /// </summary>
    private List<(string ThreadId, string DraftText, long UpdatedAtMs)> TakePendingLocalDrafts(string tracePrefix)
    {
        var pendingDrafts = new List<(string ThreadId, string DraftText, long UpdatedAtMs)>();
        foreach (var key in _draftLocalPersistDebounce.Keys.ToArray())
        {
            if (!_draftLocalPersistDebounce.TryRemove(key, out var pending))
            {
                continue;
            }

            var (pendingCts, pendingThreadId, pendingText, pendingAtMs) = pending;
            try
            {
                pendingCts.Cancel();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", tracePrefix + "_cancel", ex);
            }

            try
            {
                pendingCts.Dispose();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", tracePrefix + "_dispose", ex);
            }

            pendingDrafts.Add((pendingThreadId, pendingText, pendingAtMs));
        }

        return pendingDrafts;
    }

    /// <summary>
    /// Returns at once when nothing is pending. Otherwise it writes each taken draft in turn, and
    /// one failed write does not stop the others.
    /// </summary>
    internal async Task FlushPendingLocalDraftsAsync()
    {
        if (_draftLocalPersistDebounce.IsEmpty)
        {
            return;
        }

        foreach (var pending in TakePendingLocalDrafts("flush_pending_local_drafts_async"))
        {
            try
            {
                await _storage.SetThreadDraftAsync(pending.ThreadId, pending.DraftText, pending.UpdatedAtMs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "flush_pending_local_drafts_async", ex);
            }
        }
    }

    /// <summary>
    /// Blocking counterpart of FlushPendingLocalDraftsAsync for callers that cannot await. It waits
    /// on each storage write with GetAwaiter().GetResult().
    /// </summary>
    internal void FlushPendingLocalDraftsSync()
    {
        if (_draftLocalPersistDebounce.IsEmpty)
        {
            return;
        }

        foreach (var pending in TakePendingLocalDrafts("flush_pending_local_drafts_sync"))
        {
            try
            {
                _storage.SetThreadDraftAsync(pending.ThreadId, pending.DraftText, pending.UpdatedAtMs).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "flush_pending_local_drafts_sync", ex);
            }
        }
    }

    private void ScheduleRemoteDraftUpsert(string threadId, string projectFile, string taskId, string draftText, long updatedAtMs)
    {
        var key = TdStorageEngine.BuildThreadKey(threadId);
        // Any earlier timer for this thread is cancelled and disposed here. This also cancels an
        // upsert that is already in flight, because the same token is passed to the API call.
        if (_draftRemoteSyncDebounceCts.TryRemove(key, out var previous))
        {
            try
            {
                previous.Cancel();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_remote_draft_upsert_cancel", ex);
            }

            try
            {
                previous.Dispose();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_remote_draft_upsert_dispose", ex);
            }
        }

        // A cleared draft is sent only for threads recorded in _remoteDraftSyncedThreads. If the
        // server was never given text for the thread, there is nothing to clear remotely.
        if (string.IsNullOrEmpty(draftText) && !_remoteDraftSyncedThreads.ContainsKey(key))
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _draftRemoteSyncDebounceCts[key] = cts;
        var ct = cts.Token;
        var gen = Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        // Clears and edits use separate delays. A delay of zero or less skips waiting and sends at
        // once.
        var delayMs = string.IsNullOrEmpty(draftText) ? RemoteDraftSyncClearDelayMs : RemoteDraftSyncDebounceMs;
        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }
                if (ct.IsCancellationRequested || !IsSessionGenerationValid(gen)
                    || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    return;
                }

                var ok = await _api.UpsertDiscussionDraftAsync(threadId, projectFile, taskId, draftText, updatedAtMs, ct).ConfigureAwait(false);
                // Records a successful upsert only if the session and account still match. A
                // non-empty draft marks the thread as held by the server, and a clear unmarks it,
                // so the next clear is skipped.
                if (ok && IsSessionGenerationValid(gen)
                    && string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
                {
                    if (string.IsNullOrEmpty(draftText))
                    {
                        _remoteDraftSyncedThreads.TryRemove(key, out _);
                    }
                    else
                    {
                        _remoteDraftSyncedThreads[key] = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_remote_draft_upsert", ex);
            }
            finally
            {
                // Disposes only when this call's source is still registered. A replacement or
                // realtime confirmation that removed it has already disposed it.
                if (_draftRemoteSyncDebounceCts.TryGetValue(key, out var active) && ReferenceEquals(active, cts))
                {
                    _draftRemoteSyncDebounceCts.TryRemove(key, out _);
                    try
                    {
                        cts.Dispose();
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("session", "schedule_remote_draft_upsert_dispose_2", ex);
                    }
                }
            }
        });
    }

    private async Task SyncRemoteDraftsInBackgroundAsync(int gen)
    {
        if (!_auth.HasAnyToken || _disposed || _authRejected)
        {
            return;
        }

        try
        {
            var remoteDrafts = await _api.GetUserDraftsAsync().ConfigureAwait(false);
            // An empty result changes nothing. Local drafts absent from the server response are
            // kept.
            if (_disposed || _authRejected || gen != Volatile.Read(ref _sessionGeneration) || remoteDrafts.Count == 0)
            {
                return;
            }

            var dirty = false;
            foreach (var remoteEntry in remoteDrafts)
            {
                var key = TdStorageEngine.BuildThreadKey(remoteEntry.Key);
                var remoteText = (remoteEntry.Value.DraftText ?? string.Empty).Trim();
                // A server entry without a positive timestamp is stamped with the current time, so
                // it beats any local draft.
                var remoteAtMs = remoteEntry.Value.UpdatedAtMs > 0
                    ? remoteEntry.Value.UpdatedAtMs
                    : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                var hasLocal = _threadDrafts.TryGetValue(key, out var localEntry);
                // Uses last-writer-wins by timestamp, and equal timestamps go to the server. For
                // example, a local draft at 1000 ms loses to server text at 1000 ms, but beats
                // server text at 999 ms.
                if (!hasLocal || localEntry.UpdatedAtMs <= remoteAtMs)
                {
                    if (!string.IsNullOrWhiteSpace(remoteText))
                    {
                        _threadDrafts[key] = (remoteText, remoteAtMs);
                        _remoteDraftSyncedThreads[key] = 1;
                        _ = _storage.SetThreadDraftAsync(remoteEntry.Key, remoteText, remoteAtMs);
                        dirty = true;
                    }
                    else
                    {
                        _remoteDraftSyncedThreads.TryRemove(key, out _);
                        // Empty server text deletes the local draft and writes an empty draft to
                        // storage, but only when a local entry existed.
                        if (_threadDrafts.TryRemove(key, out _))
                        {
                            _ = _storage.SetThreadDraftAsync(remoteEntry.Key, string.Empty, remoteAtMs);
                            dirty = true;
                        }
                    }
                }
            }

            if (dirty)
            {
                // The UI refresh runs once after all entries are merged, and only if something
                // changed. The generation is checked again because the closure runs later.
                PostUi(() =>
                {
                    if (!_disposed && gen == Volatile.Read(ref _sessionGeneration))
                    {
                        ApplyDialogPinAndDraftStatesOnUi();
                    }
                });
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("session", "sync_remote_drafts_in_background_async", ex);
        }
    }

    /// <summary>
    /// Parses the canonical stable DM thread key <c>dm_{smallerId}_{largerId}</c> and extracts the peer user's ID
    /// if the current user is one of the two participants. Ignores legacy task/channel/group keys.
    /// </summary>
    private static bool TryParseCanonicalDmPeerId(string? rawKey, int currentUserId, out int peerId)
    {
        // Example: key "dm_7_12" with current user 12 yields peer 7, and "dm_12_7" yields the same
        // peer. Keys with any other number of underscore-separated parts fail.
        peerId = 0;
        if (currentUserId <= 0 || string.IsNullOrWhiteSpace(rawKey))
        {
            return false;
        }

        var key = rawKey.Trim();
        if (!key.StartsWith("dm_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var parts = key.Split('_');
        if (parts.Length != 3
            || !int.TryParse(parts[1], out var id1)
            || !int.TryParse(parts[2], out var id2))
        {
            return false;
        }

        // Both ids must parse as integers, and the peer id must be positive. A key that does not
        // contain the current user never matches.
        if (id1 == currentUserId && id2 > 0)
        {
            peerId = id2;
            return true;
        }
        if (id2 == currentUserId && id1 > 0)
        {
            peerId = id1;
            return true;
        }

        return false;
    }

    internal void OnRealtimeDraftSynced(object? sender, RealtimeDraftSyncEventArgs e)
    {
        // Events are ignored while re-authentication is paused or the session has no usable token.
        // Such state could belong to an account that is about to change.
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken || e is null)
        {
            return;
        }

        // Capture current session generation BEFORE acquiring the collection lock so we can
        // re-validate inside PostUi closures — a thread switch or login/logout between enqueue
        // and dequeue must not let a stale closure mutate the wrong account's dialog.
        var sessionGen = Volatile.Read(ref _sessionGeneration);

        var eTid = (e.ThreadId ?? string.Empty).Trim();
        var eKey = (e.ThreadKey ?? string.Empty).Trim();
        var eTaskId = (e.TaskId ?? string.Empty).Trim();
        var eProj = (e.ProjectFile ?? string.Empty).Trim();

        DiscussDialogItem? matchedDialog = null;
        lock (_collectionsSync)
        {
            // The dialog is matched in three steps, each tried only if the previous one fails. The
            // first compares the event's thread id or thread key with the dialog's thread id. The
            // second matches a DM key to the dialog's peer. The third matches by task id and
            // project file.
            if (!string.IsNullOrWhiteSpace(eTid) || !string.IsNullOrWhiteSpace(eKey))
            {
                matchedDialog = _allDialogs.FirstOrDefault(d =>
                    (!string.IsNullOrWhiteSpace(eTid) && string.Equals(d.ThreadId, eTid, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(eKey) && string.Equals(d.ThreadId, eKey, StringComparison.OrdinalIgnoreCase)));
            }

            // DM fallback: parse a dm_{idA}_{idB} key in either order and match by PeerId.
            if (matchedDialog is null)
            {
                var myId = _auth.UserId ?? 0;
                if (myId > 0)
                {
                    if (TryParseCanonicalDmPeerId(eKey, myId, out var dmPeerId) ||
                        TryParseCanonicalDmPeerId(eTid,  myId, out dmPeerId))
                    {
                        matchedDialog = _allDialogs.FirstOrDefault(d =>
                            d.EffectiveIsDirectMessage && d.PeerId == dmPeerId);
                    }
                }
            }

            // Non-DM fallback: matches by TaskId + ProjectFile (or IsDirectMessage if project is NON_PROJECT).
            if (matchedDialog is null && !string.IsNullOrWhiteSpace(eTaskId))
            {
                // Blank, NON_PROJECT and NON-PROJECT are all treated as no project. In that case
                // any direct-message dialog with the same task id matches.
                var projIsNonProject = string.IsNullOrWhiteSpace(eProj)
                    || string.Equals(eProj, "NON_PROJECT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(eProj, "NON-PROJECT", StringComparison.OrdinalIgnoreCase);
                matchedDialog = _allDialogs.FirstOrDefault(d =>
                    string.Equals(d.TaskId, eTaskId, StringComparison.OrdinalIgnoreCase) &&
                    ((!string.IsNullOrWhiteSpace(eProj) && string.Equals(d.ProjectFile, eProj, StringComparison.OrdinalIgnoreCase)) ||
                     (projIsNonProject && d.EffectiveIsDirectMessage)));
            }
        }

        // Prefer the matched dialog's canonical thread key so the draft is stored and shown
        // under the same key as the dialog.
        var resolvedTid = !string.IsNullOrWhiteSpace(matchedDialog?.ThreadId)
            ? matchedDialog!.ThreadId.Trim()
            : (!string.IsNullOrWhiteSpace(eTid) ? eTid : eKey);
        // An event that names no thread and matches no dialog is dropped.
        if (string.IsNullOrWhiteSpace(resolvedTid))
        {
            return;
        }

        var key = TdStorageEngine.BuildThreadKey(resolvedTid);
        var updatedAtMs = e.UpdatedAtMs > 0 ? e.UpdatedAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A realtime update older than the local draft is ignored. Equal timestamps are applied.
        if (_threadDrafts.TryGetValue(key, out var localEntry) && localEntry.UpdatedAtMs > updatedAtMs)
        {
            return;
        }

        // Server confirmed our draft: cancel any pending debounce-POST for this thread so the
        // debounce Task doesn't fire a redundant network call with stale data.
        if (_draftRemoteSyncDebounceCts.TryRemove(key, out var pendingCts))
        {
            try { pendingCts.Cancel(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "on_realtime_draft_synced_cancel", ex); }
            try { pendingCts.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("session", "on_realtime_draft_synced_dispose", ex); }
        }

        // Applies the same empty-means-none rule as SetThreadDraft. This also updates the
        // server-synced mark, so a later local clear knows the server holds text.
        var cleanText = (e.DraftText ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(cleanText))
        {
            _threadDrafts[key] = (cleanText, updatedAtMs);
            _remoteDraftSyncedThreads[key] = 1;
        }
        else
        {
            _threadDrafts.TryRemove(key, out _);
            _remoteDraftSyncedThreads.TryRemove(key, out _);
        }

        // Storage is written under the resolved id so it matches the dialog's thread key.
        _ = _storage.SetThreadDraftAsync(resolvedTid, cleanText, updatedAtMs);

        PostUi(() =>
        {
            // Bail if we logged out or switched threads between enqueue and UI dispatch.
            if (!IsSessionGenerationValid(sessionGen))
            {
                return;
            }

            if (matchedDialog is not null)
            {
                matchedDialog.DraftText = cleanText;
            }

            // Unlike SetThreadDraft, this sets every matching FilteredDialogs entry, and it does
            // so even after updating the matched dialog.
            foreach (var dialog in FilteredDialogs)
            {
                if (string.Equals(dialog.ThreadId, resolvedTid, StringComparison.OrdinalIgnoreCase))
                {
                    dialog.DraftText = cleanText;
                }
            }
        });

        // Re-raise the event under the canonical resolvedTid for outer subscribers.
        RemoteDraftSynced?.Invoke(this, new RealtimeDraftSyncEventArgs
        {
            ThreadId = resolvedTid,
            ThreadKey = eKey,
            TaskId = eTaskId,
            ProjectFile = eProj,
            DraftText = cleanText,
            ReplyToId = e.ReplyToId,
            ReplyToSender = e.ReplyToSender,
            ReplyToContent = e.ReplyToContent,
            UpdatedAtMs = updatedAtMs,
            ClientId = e.ClientId,
        });
    }

    private void ApplyBookmarkStateToMessage(DiscussMessageItem? msg)
    {
        if (msg is null)
        {
            return;
        }

        // A message without a server id falls back to its CreatedAt value. A locally created
        // message can then still be looked up, matching the key used by
        // ToggleMessageBookmarkAsync.
        var messageId = msg.Id > 0 ? msg.Id : msg.CreatedAt;
        if (messageId <= 0 || string.IsNullOrWhiteSpace(msg.ThreadId))
        {
            return;
        }

        // Sets the flag from the bookmark map either way, so a stale true is cleared as well as a
        // missing true set.
        var key = TdStorageEngine.BuildBookmarkKey(msg.ThreadId, messageId);
        msg.IsBookmarked = _bookmarkedMessages.ContainsKey(key);
    }

    public bool IsMessageBookmarked(string? threadId, long messageId)
    {
        // No CreatedAt fallback here, so the caller must pass the same id that was used when the
        // bookmark was stored.
        if (string.IsNullOrWhiteSpace(threadId) || messageId <= 0)
        {
            return false;
        }

        return _bookmarkedMessages.ContainsKey(TdStorageEngine.BuildBookmarkKey(threadId, messageId));
    }

    public async Task<bool> ToggleMessageBookmarkAsync(DiscussMessageItem? msg)
    {
        if (msg is null || msg.IsDeleted || _disposed)
        {
            return false;
        }

        // A message without a thread id is bookmarked under the currently selected thread.
        var tid = string.IsNullOrWhiteSpace(msg.ThreadId)
            ? _selectedThreadId ?? string.Empty
            : msg.ThreadId;
        var messageId = msg.Id > 0 ? msg.Id : msg.CreatedAt;
        if (string.IsNullOrWhiteSpace(tid) || messageId <= 0)
        {
            return false;
        }

        var key = TdStorageEngine.BuildBookmarkKey(tid, messageId);
        // The new state is derived from the message's own flag, not from the bookmark map.
        var nextState = !msg.IsBookmarked;
        var updatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        if (nextState)
        {
            // The in-memory map and UI change before the storage write. A failing storage call
            // leaves the map changed and propagates to the caller.
            _bookmarkedMessages[key] = updatedAtMs;
        }
        else
        {
            _bookmarkedMessages.TryRemove(key, out _);
        }

        PostUi(() => msg.IsBookmarked = nextState);
        await _storage.SetMessageBookmarkedAsync(tid, messageId, nextState, updatedAtMs).ConfigureAwait(false);

        List<DiscussMessageItem>? toPersist = null;
        // Cached history copies of the message, matched by server id or local temporary id, get
        // the same flag. Only the updated copies are persisted, and that write is fire-and-forget
        // and happens outside the lock.
        lock (_historySync)
        {
            if (_historyCache.TryGetValue(tid, out var cachedMessages))
            {
                foreach (var cached in cachedMessages)
                {
                    var sameId = msg.Id > 0 && cached.Id == msg.Id;
                    var sameTempId = !string.IsNullOrWhiteSpace(msg.LocalTempId)
                        && string.Equals(cached.LocalTempId, msg.LocalTempId, StringComparison.Ordinal);
                    if (!sameId && !sameTempId)
                    {
                        continue;
                    }

                    cached.IsBookmarked = nextState;
                    (toPersist ??= new List<DiscussMessageItem>()).Add(cached);
                }
            }
        }

        if (toPersist is { Count: > 0 })
        {
            _ = _storage.UpsertMessagesAsync(tid, toPersist);
        }

        // Returns the new state. A rejected call also returns false, so callers cannot tell
        // rejection from removing a bookmark.
        return nextState;
    }

    public async Task<List<DiscussSearchMessageHit>> SearchBookmarkedMessagesAsync(
        string? threadId = null,
        string? query = null,
        int limit = 100,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || IsReauthPaused)
        {
            return new List<DiscussSearchMessageHit>();
        }

        var sessionGen = Volatile.Read(ref _sessionGeneration);
        var acctKey = _storage.AccountKey;
        var hits = await _storage.SearchBookmarkedMessagesAsync(threadId, query, limit, ct).ConfigureAwait(false);
        // Validity is checked again after the storage query. A logout, re-auth pause or account
        // switch during the search returns an empty list instead of hits from the previous
        // account.
        if (_disposed || _authRejected || IsReauthPaused
            || sessionGen != Volatile.Read(ref _sessionGeneration)
            || !string.Equals(acctKey, _storage.AccountKey, StringComparison.Ordinal))
        {
            return new List<DiscussSearchMessageHit>();
        }

        var results = new List<DiscussSearchMessageHit>(hits.Count);
        Dictionary<string, DiscussDialogItem> dialogsByThread;
        List<DiscussProjectItem> cachedProjectsSnapshot;

        lock (_collectionsSync)
        {
            cachedProjectsSnapshot = _cachedProjects.ToList();
            // Dialogs are grouped by thread id case-insensitively, and the first one in each group
            // is kept. The lookup and the project list are snapshots taken under the lock, so the
            // filter loop runs unlocked.
            dialogsByThread = _allDialogs
                .Where(d => !string.IsNullOrWhiteSpace(d.ThreadId))
                .GroupBy(d => d.ThreadId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }

        foreach (var hit in hits)
        {
            var msg = hit.Message;
            if (msg is null || msg.IsDeleted)
            {
                continue;
            }

            var resolvedThreadId = !string.IsNullOrWhiteSpace(hit.ThreadId)
                ? hit.ThreadId
                : msg.ThreadId;
            dialogsByThread.TryGetValue(resolvedThreadId, out var dialog);
            // Skips the hit only when its dialog exists, is not the __GENERAL__ task, and
            // ShouldSuppressDeletedDialog returns true. Hits without a known dialog are kept.
            if (!(dialog is null
                || string.Equals(dialog.TaskId, "__GENERAL__", StringComparison.OrdinalIgnoreCase)
                || !ShouldSuppressDeletedDialog(dialog, out _)))
            {
                continue;
            }
            // The effective cutoff is the larger of the cleared-history cutoff and the
            // deleted-dialog floor. For example, with a cutoff of 5000, a message created at 4999
            // or 5000 is dropped and one at 5001 is kept. A message with no creation time is never
            // dropped.
            var clearedCutoff = GetClearedCutoff(resolvedThreadId);
            if (_deletedDialogs.TryGetValue(resolvedThreadId, out var threadFloor))
            {
                clearedCutoff = Math.Max(clearedCutoff, threadFloor);
            }
            if (clearedCutoff > 0 && msg.CreatedAt > 0 && msg.CreatedAt <= clearedCutoff)
            {
                continue;
            }

            var resolvedProjectFile = !string.IsNullOrWhiteSpace(msg.ProjectFile)
                ? msg.ProjectFile
                : dialog?.ProjectFile ?? "NON_PROJECT";
            var resolvedTaskId = !string.IsNullOrWhiteSpace(msg.TaskId)
                ? msg.TaskId
                : dialog?.TaskId ?? string.Empty;
            // The dialog's flag wins when a dialog is known. Otherwise a NON_PROJECT hit or a
            // direct thread identifier counts as a direct message.
            var isDirectMessage = dialog?.EffectiveIsDirectMessage
                ?? string.Equals(resolvedProjectFile, "NON_PROJECT", StringComparison.OrdinalIgnoreCase)
                || IsDirectThreadIdentifier(resolvedThreadId);

            // Hits from projects the session's cached project list does not authorize are left
            // out.
            if (!IsGlobalDialogOrHitAuthorized(resolvedProjectFile, isDirectMessage, cachedProjectsSnapshot))
            {
                continue;
            }

            // The flag is set on the returned message object. TaskName and PeerName both come from
            // the dialog's title when a dialog is known.
            msg.IsBookmarked = true;
            results.Add(new DiscussSearchMessageHit
            {
                Message = msg,
                ProjectFile = resolvedProjectFile,
                TaskId = resolvedTaskId,
                TaskName = dialog?.DisplayTitle ?? resolvedTaskId,
                Wbs = dialog?.Wbs ?? string.Empty,
                IsDirectMessage = isDirectMessage,
                PeerName = dialog?.DisplayTitle ?? string.Empty,
                MatchedTranslatedText = hit.MatchedTranslatedText,
            });
        }

        return results;
    }

    public bool CanEditMessage(DiscussMessageItem? msg)
    {
        if (msg is null || msg.IsDeleted || !msg.IsOwnMessage)
        {
            return false;
        }

        // An unsent message without a server id can be edited only while it is a pending scheduled
        // message.
        if (msg.Id <= 0 && !msg.IsScheduledPending)
        {
            return false;
        }

        // Audio, voice, call and system-event messages are never editable, whether detected by
        // flags or by message type text.
        if (msg.IsAudioMedia || msg.IsCallMessage
            || string.Equals(msg.MessageType, "AUDIO", StringComparison.OrdinalIgnoreCase)
            || string.Equals(msg.MessageType, "VOICE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(msg.MessageType, "SYSTEM_EVENT", StringComparison.OrdinalIgnoreCase)
            || string.Equals(msg.MessageType, "CALL", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>Newest-first scan for inline edit; only own, editable bubbles.</summary>
    public DiscussMessageItem? FindLastEditableOwnMessageInActiveThread()
    {
        // Returns null when ActiveMessages is empty or holds no message that CanEditMessage
        // accepts.
        for (var i = ActiveMessages.Count - 1; i >= 0; i--)
        {
            var m = ActiveMessages[i];
            if (CanEditMessage(m))
            {
                return m;
            }
        }

        return null;
    }
}
