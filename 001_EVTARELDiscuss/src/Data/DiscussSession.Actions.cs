/*
 * DiscussSession members that the other partial files and the window call and no file held, beside
 * the navigation core: the multi-message selection state of the rows, progress-card routing and live
 * card updates, upload checkpoints, link-preview images, the command palette snapshot, the presence
 * tick, and the message actions the window offers (edit, transcribe, catch-up, scheduled messages,
 * save to Saved Messages, annotated photo as a document, progress reviews).
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _stagedCompressedUploads = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every row (and grouped media tile) shows whether selection mode is on and whether it is selected.</summary>
    private void SyncMessageSelectionStatesOnUi()
    {
        bool mode = _isMessageSelectionMode;
        foreach (var m in ActiveMessages)
        {
            if (m is null) continue;
            m.IsSelectionModeActive = mode;
            m.IsMultiSelected = mode && IsItemInSelectionState(m);
            foreach (var tile in m.GroupMediaItems)
            {
                tile.IsSelectionModeActive = mode;
                tile.IsMultiSelected = mode && IsItemInSelectionState(tile);
            }
        }
        _hasAnyActiveSelectionVisuals = mode;
    }

    /// <summary>Leaves selection mode with nothing selected.</summary>
    public void ClearMessageSelection()
    {
        bool had = _isMessageSelectionMode || _hasAnyActiveSelectionVisuals;
        _selectedMessageKeys.Clear();
        _selectedMessageRefs.Clear();
        _selectionAnchorMessage = null;
        _isMessageSelectionMode = false;
        if (!had) return;
        PostUi(SyncMessageSelectionStatesOnUi);
        MessageSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Deleted rows leave the selection.</summary>
    private void RemoveMessageIdsFromSelectionOnUi(IEnumerable<long> ids)
    {
        var set = new HashSet<long>(ids);
        foreach (var m in _selectedMessageRefs.Where(m => set.Contains(m.Id)).ToList()) RemoveItemFromSelectionState(m);
        _selectedMessageKeys.RemoveAll(k => set.Any(id => string.Equals(k, id.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)));
        _isMessageSelectionMode = _selectedMessageKeys.Count > 0 || _selectedMessageRefs.Count > 0;
        SyncMessageSelectionStatesOnUi();
        MessageSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A project topic (not a direct chat or saved messages) of an authorized project can carry progress cards.</summary>
    private bool IsScheduleDialogForCardRouting(DiscussDialogItem? dialog)
        => dialog != null && !dialog.EffectiveIsDirectMessage && !dialog.EffectiveIsSavedMessages && IsAuthorizedProject(dialog.ProjectFile);

    private static bool IsProgressCardMessageMatch(DiscussMessageItem m, long messageId, int submissionId)
        => m != null && ((messageId > 0 && m.Id == messageId)
            || (submissionId > 0 && (m.SubmissionId == submissionId || m.ProgressCard?.SubmissionId == submissionId)));

    private static bool IsProgressBatchMessageMatch(DiscussMessageItem m, long messageId, string batchId)
        => m != null && ((messageId > 0 && m.Id == messageId)
            || (!string.IsNullOrWhiteSpace(batchId) && (string.Equals(m.ProgressBatchId, batchId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.ProgressBatchCard?.BatchId, batchId, StringComparison.OrdinalIgnoreCase))));

    /// <summary>The live rows (open view and cached threads) of one submission show the updated card.</summary>
    private void BroadcastProgressCardUpdate(FieldProgressCardInfo card, string? expectedProjectFile, bool canApprove)
    {
        foreach (var m in LiveRows(expectedProjectFile).Where(m => IsProgressCardMessageMatch(m, 0, card.SubmissionId)))
        {
            m.SetProgressCardActionPermissions(canApprove, canApprove);
            m.ApplyProgressCardUpdate(card);
        }
    }

    private void BroadcastProgressBatchCardUpdate(ProgressBatchCardInfo card, string? updatedContent, string? expectedProjectFile, bool canApprove)
    {
        foreach (var m in LiveRows(expectedProjectFile).Where(m => IsProgressBatchMessageMatch(m, 0, card.BatchId)))
        {
            m.SetProgressCardActionPermissions(canApprove, canApprove);
            m.ApplyProgressBatchCardUpdate(card, updatedContent);
        }
    }

    private List<DiscussMessageItem> LiveRows(string? projectFile)
    {
        var rows = new HashSet<DiscussMessageItem>(ActiveMessages.Where(m => m is not null));
        lock (_historySync)
            foreach (var list in _historyCache.Values) rows.UnionWith(list);
        return rows.Where(m => string.IsNullOrWhiteSpace(projectFile) || AreProjectKeysEquivalent(m.ProjectFile, projectFile)).ToList();
    }

    /// <summary>The same message as an optimistic row and its server copy: by server id, else by the local temp id.</summary>
    private static bool MessagesMatchOptimisticOrCommitted(DiscussMessageItem a, DiscussMessageItem b)
        => a != null && b != null && ((a.Id > 0 && a.Id == b.Id)
            || (!string.IsNullOrWhiteSpace(a.LocalTempId) && string.Equals(a.LocalTempId, b.LocalTempId, StringComparison.Ordinal)));

    /// <summary>The local part of global search (chats, people, stored messages) as one page.</summary>
    public Task<GlobalSearchPageResult> BuildLocalGlobalSearchPageAsync(string query, GlobalSearchTabKind tab, string? projectFile,
        string? senderFilter, long? beforeMs, long? beforeId, CancellationToken ct = default)
        => PerformGlobalSearchAsync(query, projectFile, tab, beforeMs, senderFilter, beforeId, ct);

    /// <summary>The selectable members of another project, from its cached roster. Caller holds <c>_collectionsSync</c>.</summary>
    private IReadOnlyList<DiscussTeamMember> GetSelectableGroupMembersForUnifiedDialogLocked(string? projectFile)
    {
        var key = NormalizeProjectScope(projectFile);
        if (key == null) return Array.Empty<DiscussTeamMember>();
        var list = _projectMembersByKey.FirstOrDefault(kv => AreProjectKeysEquivalent(kv.Key, key)).Value;
        return list == null ? Array.Empty<DiscussTeamMember>() : BuildSelectableGroupMembers(list, _auth.Username, FindAuthorizedProjectLocked(projectFile!));
    }

    /// <summary>The uploaded parts of a resumable upload are written to the outbox log, so a restart resumes there.</summary>
    private void PersistOutboxUploadCheckpointBestEffort(string threadId, string localTempId, string lastError, int retryCount, Dictionary<int, string> partTokens)
    {
        OutboxWalRecord? rec;
        lock (_outboxSync)
            rec = _outboxQueue.FirstOrDefault(r => string.Equals(r.LocalTempId, localTempId, StringComparison.Ordinal));
        if (rec == null) return;
        rec.UploadedPartETags = new Dictionary<int, string>(partTokens);
        rec.LastError = lastError ?? string.Empty;
        rec.RetryCount = retryCount;
        _ = AppendWalSafeAsync(rec);
    }

    /// <summary>Loads a link preview's image and shows it on the open thread's rows with that link.</summary>
    private async Task LoadAndApplyLinkPreviewThumbnailAsync(string normKey, string imageUrl, string threadId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(imageUrl) || ct.IsCancellationRequested) return;
        int gen = Volatile.Read(ref _sessionGeneration);
        var thumb = await _media.GetOrLoadExternalPreviewThumbnailAsync(imageUrl, _api, ct).ConfigureAwait(false);
        if (thumb == null || ct.IsCancellationRequested || !_linkPreviewCache.TryGetValue(normKey, out var data)) return;
        PostUi(() =>
        {
            if (IsSessionGenerationValid(gen) && string.Equals(_selectedThreadId, threadId, StringComparison.OrdinalIgnoreCase))
                ApplyLinkPreviewToActiveMessages(normKey, data, threadId);
        });
    }

    /// <summary>Replies quoting this message pick up its (now known) image in their quote.</summary>
    private void PropagateTargetMediaToRepliesOnUi(DiscussMessageItem target)
    {
        if (target == null || target.Id <= 0) return;
        foreach (var reply in ActiveMessages.Where(m => m is not null && m.ReplyToId == target.Id))
            HydrateReplyThumbnailIfNeeded(reply);
    }

    /// <summary>With automatic translation on for the open thread, its loaded rows are translated.</summary>
    private Task OnSelectedThreadAutoTranslateAsync()
    {
        var tid = _selectedThreadId;
        if (string.IsNullOrWhiteSpace(tid) || !IsThreadAutoTranslateEnabled(tid)) return Task.CompletedTask;
        return AutoTranslateMessagesBatchAsync(tid, ActiveMessages.Where(m => m is not null).ToList());
    }

    /// <summary>The dialogs, projects and people the command palette searches, taken once per opening.</summary>
    public async Task<CommandPaletteSnapshot> BuildCommandPaletteSnapshotAsync(CancellationToken ct = default)
    {
        int gen = Volatile.Read(ref _sessionGeneration);
        List<DiscussDialogItem> live;
        List<DiscussProjectItem> projects;
        List<DiscussTeamMember> people;
        string displayName;
        lock (_collectionsSync)
        {
            live = _allDialogs.ToList();
            projects = _cachedProjects.ToList();
            people = MergeUniqueMembers(_allMembers, _globalContactsCache);
            displayName = ResolveCurrentUserDisplayNameLocked();
        }
        List<DiscussDialogItem> disk;
        try { disk = await _storage.LoadAllCachedDialogsAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { disk = new List<DiscussDialogItem>(); }
        var dialogs = DeduplicateDialogsForGlobalSearch(MergeGlobalDialogsMap(live, disk, _auth.Username, displayName).Values)
            .Where(d => d != null && !string.IsNullOrWhiteSpace(d.ThreadId)
                && IsGlobalDialogOrHitAuthorized(d.ProjectFile, d.EffectiveIsDirectMessage || d.EffectiveIsSavedMessages, projects))
            .ToList();
        return new CommandPaletteSnapshot
        {
            SessionGeneration = gen,
            AccountKey = _storage.AccountKey,
            AuthorizedDialogs = dialogs,
            ProjectDisplayMap = BuildProjectDisplayNameMap(projects),
            Projects = projects,
            UniquePeople = people.Where(m => !m.IsSelf).ToList()
        };
    }

    /// <summary>The presence clock: expired typing/recording entries are dropped, the direct peer's presence is refreshed, the header re-read.</summary>
    private async Task MaintainPresenceTickAsync(CancellationToken ct)
    {
        if (_disposed || _authRejected || ct.IsCancellationRequested) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var (tid, entries) in _threadActivities)
            foreach (var e in entries.Where(e => e.Value.ExpiresAtMs <= now).ToList())
                entries.TryRemove(e.Key, out _);
        var dialog = SelectedDialog;
        if (dialog is { IsDirectMessage: true }) await RefreshPeerPresenceAsync(dialog).ConfigureAwait(false);
        PostUi(() => HeaderStatusChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>The members an @mention in the open chat can name: the project's roster, or the peer of a direct chat.</summary>
    public IReadOnlyList<DiscussTeamMember> GetMentionMembersForActiveDialog()
    {
        var dialog = SelectedDialog;
        if (dialog == null) return Array.Empty<DiscussTeamMember>();
        lock (_collectionsSync)
        {
            if (dialog.EffectiveIsDirectMessage)
                return _allMembers.Where(m => string.Equals(m.Username, dialog.PeerUsername, StringComparison.OrdinalIgnoreCase)).ToList();
            var roster = AreProjectKeysEquivalent(_activeProjectKey, dialog.ProjectFile) ? _allMembers.ToList()
                : (_projectMembersByKey.FirstOrDefault(kv => AreProjectKeysEquivalent(kv.Key, dialog.ProjectFile)).Value ?? new List<DiscussTeamMember>());
            return roster.Where(m => !m.IsSelf).ToList();
        }
    }

    /// <summary>What a call with a person is filed under: no thread yet, the "DM_user" task, the person's name.</summary>
    public static (string ThreadId, string DmTaskId, string DisplayName) ResolveDirectCallTarget(DiscussTeamMember member)
        => (string.Empty, "DM_" + (member?.Username ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant(), member?.DisplayLabel ?? string.Empty);

    /// <summary>Edits an own message on the server and shows the server's copy; (false, reason) when refused.</summary>
    public async Task<(bool Ok, string Error)> EditMessageAsync(DiscussMessageItem msg, string newContent)
    {
        if (msg == null || msg.Id <= 0 || string.IsNullOrWhiteSpace(newContent)) return (false, "Nothing to edit.");
        if (!CanEditMessage(msg)) return (false, "This message can no longer be edited.");
        try
        {
            var updated = await _api.EditMessageAsync(msg.Id, newContent.Trim(), msg.ThreadId, msg.ProjectFile, msg.TaskId).ConfigureAwait(false);
            HandleRealtimeMessageEditedCore(new RealtimeMessageEventArgs
            {
                ThreadId = msg.ThreadId, ProjectFile = msg.ProjectFile, TaskId = msg.TaskId, Message = updated
            });
            return (true, string.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException or TaskCanceledException or ArgumentException)
        {
            return (false, DiscussSentinelService.SanitizeText(ex.Message));
        }
    }

    /// <summary>Transcribes a voice message on the server and shows the text under it (one request per message at a time).</summary>
    public async Task TranscribeVoiceMessageAsync(DiscussMessageItem msg, bool forceRetry = false)
    {
        if (msg == null || msg.Id <= 0 || (!forceRetry && msg.HasTranscription)) return;
        if (!_inFlightTranscriptions.TryAdd(msg.Id, 0)) return;
        try
        {
            PostUi(() => msg.SetTranscribingState(true));
            var res = await _api.TranscribeVoiceMessageAsync(msg.Id).ConfigureAwait(false);
            PostUi(() =>
            {
                if (res.Success && !string.IsNullOrWhiteSpace(res.Transcription))
                    msg.ApplyTranscriptionResult(res.Transcription, res.DetectedLanguages);
                else
                    msg.SetTranscriptionError(res.IsRateLimited ? "Too many transcriptions — try again shortly." : string.IsNullOrWhiteSpace(res.ErrorMessage) ? "Transcription failed." : res.ErrorMessage);
            });
        }
        finally
        {
            _inFlightTranscriptions.TryRemove(msg.Id, out _);
        }
    }

    /// <summary>The AI catch-up summary of a thread.</summary>
    public Task<DiscussCatchUpResponse> RequestThreadCatchUpAsync(DiscussCatchUpRequest req, CancellationToken ct = default)
        => _api.RequestThreadCatchUpAsync(req, ct);

    /// <summary>A message waiting for its scheduled time is dropped instead.</summary>
    public async Task<bool> CancelScheduledMessageAsync(DiscussMessageItem msg)
    {
        if (msg == null || !msg.IsScheduledPending) return false;
        await DeleteLocalUnsentMessageAsync(msg).ConfigureAwait(false);
        return true;
    }

    /// <summary>A message waiting for its scheduled time goes out now.</summary>
    public async Task<bool> SendScheduledMessageNowAsync(DiscussMessageItem msg)
    {
        if (msg == null || !msg.IsScheduledPending) return false;
        OutboxWalRecord? rec;
        lock (_outboxSync)
            rec = _outboxQueue.FirstOrDefault(r => string.Equals(r.LocalTempId, msg.LocalTempId, StringComparison.Ordinal));
        if (rec == null) return false;
        rec.ScheduledAtMs = 0;
        PostUi(() => msg.ScheduledAtMs = 0);
        await AppendWalSafeAsync(rec).ConfigureAwait(false);
        _outboxSignal.Release();
        return true;
    }

    /// <summary>Forwards one message into the user's Saved Messages.</summary>
    public async Task<bool> SaveMessageToSavedMessagesAsync(DiscussMessageItem msg)
    {
        if (msg == null || msg.IsDeleted) return false;
        DiscussDialogItem? saved;
        lock (_collectionsSync) saved = _allDialogs.FirstOrDefault(d => d.EffectiveIsSavedMessages);
        var sent = await ForwardMessageAsync(msg, new[] { BuildSavedMessagesForwardTarget(saved) }).ConfigureAwait(false);
        return sent > 0;
    }

    /// <summary>An annotated photo (PNG) goes to the chat of the source message as a document; false without a chat or session.</summary>
    public bool TrySendPhotoAsDocument(DiscussMessageItem? source, string pngPath, string fileName, long sizeBytes)
    {
        var dialog = SelectedDialog;
        if (dialog == null || _disposed || _authRejected || !_auth.HasAnyToken || !File.Exists(pngPath) || sizeBytes <= 0) return false;
        _ = SendFileMessageAsync(pngPath, "FILE");
        return true;
    }

    /// <summary>The staged PNG of a sent annotated photo is deleted once the upload is done (or at sign-out).</summary>
    public void TrackStagedCompressedUploadForCleanup(DiscussMessageItem? source, string stagedPath)
    {
        if (!string.IsNullOrWhiteSpace(stagedPath)) _stagedCompressedUploads[stagedPath] = source?.LocalTempId ?? string.Empty;
    }

    /// <summary>Submits a progress report and answers the whole outcome (sent, queued offline, or the failure).</summary>
    public Task<FieldProgressSubmitOutcome> SubmitFieldProgressWithOutcomeAsync(FieldProgressSubmitRequestModel req, CancellationToken ct = default)
        => SubmitFieldProgressFromDiscussAsync(req, ct);

    /// <summary>Approves or rejects a submission of a project (Today's tasks drawer).</summary>
    public async Task<(bool Ok, string Message)> ReviewProgressSubmissionByProjectFileAsync(string projectFile, int submissionId,
        bool is_approved, string? review_notes = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(projectFile) || submissionId <= 0 || !IsAuthorizedProject(projectFile)) return (false, "Unknown submission.");
        if (!CanCurrentUserApproveFieldProgress) return (false, "Only a schedule manager can review progress.");
        var rid = Guid.NewGuid().ToString("N");
        var (ok, error) = is_approved
            ? await _api.ApproveFieldProgressAsync(projectFile, null, submissionId, review_notes, rid, ct).ConfigureAwait(false)
            : await _api.RejectFieldProgressAsync(projectFile, null, submissionId, review_notes, rid, ct).ConfigureAwait(false);
        if (ok) _ = RefreshPendingFieldProgressCountAsync();
        return (ok, error);
    }
}
