/*
 * Forwards chat messages into a target conversation and keeps one editable forward draft per
 * conversation, then updates local state with what the server created.
 * SwitchToOrCreateDialogForForwardTargetAsync finds or creates the target dialog, switching
 * project first when needed. StageForwardDraftAndOpenTargetAsync calls it and stores a draft under
 * the thread id that ends up selected; the update, remove and clear methods edit that draft, and
 * SendActiveForwardDraftAsync sends the selected dialog's draft through ForwardMessagesAsync.
 * ForwardMessagesAsync posts message ids in groups of 50 per target, then updates the dialog list,
 * the history cache, storage and, for the open thread, the timeline. Drafts are guarded by
 * _forwardDraftSync, dialogs by _collectionsSync and history by _historySync, and UI collections
 * change only inside PostUi callbacks.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Returns true only when a dialog ends up selected, and each path checks SelectedDialog after
    /// its open call. The search order is saved messages, then a known team member for a direct
    /// message, then an existing dialog by thread id, task id or peer, then a locally created
    /// dialog, and last a task activation.
    /// </summary>
    public async Task<bool> SwitchToOrCreateDialogForForwardTargetAsync(ForwardTargetOption target, CancellationToken ct = default)
    {
        // Returns false without side effects when there is no target, the session is disposed or
        // sign-in was rejected.
        if (target == null || _disposed || _authRejected)
            return false;

        // A target is treated as saved messages if it has the flag or if its thread key and task
        // id say so, so a target without the flag still opens the saved thread.
        if (target.IsSavedMessages || DiscussDialogItem.IsSavedMessagesThreadKey(target.ThreadId, target.TaskId))
        {
            await OpenSavedMessagesAsync().ConfigureAwait(false);
            return SelectedDialog != null;
        }

        // If the peer is found among known members, the direct-message path opens the
        // conversation. If the peer is unknown or nothing got selected, control falls through to
        // the generic thread lookup below.
        if (target.IsDirectMessage && !string.IsNullOrWhiteSpace(target.PeerUsername))
        {
            DiscussTeamMember? peer;
            lock (_collectionsSync)
            {
                // Usernames are compared trimmed and case-insensitive. The current user's own
                // entry is excluded, so a target naming oneself never matches here.
                peer = _allMembers.FirstOrDefault(m =>
                    !m.IsSelf &&
                    !string.IsNullOrWhiteSpace(m.Username) &&
                    string.Equals(m.Username.Trim(), target.PeerUsername.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            if (peer != null)
            {
                await OpenOrCreateDirectMessageAsync(peer).ConfigureAwait(false);
                if (SelectedDialog != null)
                    return true;
            }
        }

        // Direct messages always use the NON_PROJECT key. Other targets use their project file or
        // an empty string, and the empty string later means the task lookup does not filter by
        // project.
        string targetProjectFile = target.IsDirectMessage
            ? "NON_PROJECT"
            : string.IsNullOrWhiteSpace(target.ProjectFile) ? string.Empty : target.ProjectFile;

        // The resolved project may be null, and then no project switch happens.
        DiscussProjectItem? targetProject =
            ResolveOrCreateProjectForJumpLocked(targetProjectFile, target.IsDirectMessage);

        // The project is switched only when the scope differs, so a target in the current project
        // does not reload it. The state is checked again after the await because the session may
        // be disposed or rejected during the switch.
        if (targetProject != null && !IsSameProjectScope(SelectedProject, targetProject))
        {
            await SwitchProjectAsync(targetProject).ConfigureAwait(false);
            if (_disposed || _authRejected)
                return false;
        }

        string cleanThreadId = (target.ThreadId ?? string.Empty).Trim();
        DiscussDialogItem? dialog = null;

        // All the lookups and the possible insert run under one lock, so another thread cannot add
        // the same dialog between the search and the insert.
        lock (_collectionsSync)
        {
            if (!string.IsNullOrWhiteSpace(cleanThreadId))
                dialog = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, cleanThreadId, StringComparison.OrdinalIgnoreCase));

            // Task matching applies only to project targets. With an empty project file, a dialog
            // from any project matches: for example, task id T1 with no project file picks the
            // first non-direct dialog whose TaskId is T1.
            if (dialog == null && !string.IsNullOrWhiteSpace(target.TaskId) && !target.IsDirectMessage)
            {
                dialog = _allDialogs.FirstOrDefault(d =>
                    !d.EffectiveIsDirectMessage &&
                    string.Equals(d.TaskId, target.TaskId, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(targetProjectFile)
                     || string.Equals(d.ProjectFile, targetProjectFile, StringComparison.OrdinalIgnoreCase)));
            }

            // Direct messages fall back to matching by peer username, which finds a dialog whose
            // thread id differs from the target's.
            if (dialog == null && target.IsDirectMessage && !string.IsNullOrWhiteSpace(target.PeerUsername))
            {
                dialog = _allDialogs.FirstOrDefault(d =>
                    d.EffectiveIsDirectMessage &&
                    string.Equals(d.PeerUsername, target.PeerUsername, StringComparison.OrdinalIgnoreCase));
            }

            // A placeholder dialog is created only when a thread id is known. Its task id defaults
            // to DM or GENERAL, its project to NON_PROJECT, and its last-message time to now, and
            // it is inserted at the front of the list.
            if (dialog == null && !string.IsNullOrWhiteSpace(cleanThreadId))
            {
                dialog = new DiscussDialogItem
                {
                    ThreadId = cleanThreadId,
                    ProjectFile = string.IsNullOrWhiteSpace(targetProjectFile)
                        ? "NON_PROJECT"
                        : targetProjectFile,
                    TaskId = string.IsNullOrWhiteSpace(target.TaskId)
                        ? (target.IsDirectMessage ? "DM" : "GENERAL")
                        : target.TaskId,
                    TaskName = !string.IsNullOrWhiteSpace(target.TaskName) ? target.TaskName : target.DisplayTitle,
                    Wbs = target.Wbs ?? string.Empty,
                    IsDirectMessage = target.IsDirectMessage,
                    PeerUsername = target.PeerUsername ?? string.Empty,
                    PeerDisplayName = target.IsDirectMessage ? target.DisplayTitle : string.Empty,
                    IsPeerOnline = target.IsOnline,
                    LastMessageTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                // The placeholder gets the current user's identity, and any deleted markers for it
                // are cleared before it joins the list.
                dialog.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
                RemoveDeletedMarkersForDialog(dialog);
                _allDialogs.Insert(0, dialog);
            }
        }

        if (dialog != null)
        {
            // Deleted markers are also cleared for dialogs that were found rather than created.
            // The filtered collections are then rebuilt, so they include the dialog before it is
            // selected.
            RemoveDeletedMarkersForDialog(dialog);
            RebuildFilteredCollectionsOnUi();
            await SelectDialogAsync(dialog, true).ConfigureAwait(false);
            return SelectedDialog != null;
        }

        // When no dialog could be found or built, a task id or project file is enough to ask for
        // the task's conversation to be activated. A target with none of these returns false.
        if (!string.IsNullOrWhiteSpace(target.TaskId) || !string.IsNullOrWhiteSpace(targetProjectFile))
        {
            await ActivateOrSelectTaskAsync(
                targetProjectFile,
                target.TaskId ?? string.Empty,
                target.Wbs ?? string.Empty,
                target.TaskName ?? target.DisplayTitle).ConfigureAwait(false);

            return SelectedDialog != null;
        }

        return false;
    }

    /// <summary>
    /// Opens the target first and stores the draft under the thread id that is actually selected.
    /// It falls back to the target's own thread id only when opening failed and nothing is
    /// selected. A new draft replaces any earlier draft for that thread instead of merging with it.
    /// </summary>
    public async Task<bool> StageForwardDraftAndOpenTargetAsync(
        IReadOnlyList<DiscussMessageItem> sourceMessages,
        ForwardTargetOption target,
        bool dropAuthor = false,
        bool dropCaptions = false,
        string? pendingComment = null,
        string? previousTargetThreadId = null,
        CancellationToken ct = default)
    {
        if (sourceMessages == null || sourceMessages.Count == 0 || target == null)
            return false;

        bool opened = await SwitchToOrCreateDialogForForwardTargetAsync(target, ct).ConfigureAwait(false);
        string? threadId = SelectedDialog?.ThreadId;

        if (!opened && string.IsNullOrWhiteSpace(threadId) && !string.IsNullOrWhiteSpace(target.ThreadId))
            threadId = target.ThreadId.Trim();

        if (string.IsNullOrWhiteSpace(threadId))
            return false;

        threadId = threadId.Trim();

        // When a draft is moved to another conversation, the draft under the old thread id is
        // removed, so the same staged forward is not kept under two threads. If both ids match
        // after trimming, nothing is removed here and the new draft overwrites the old one below.
        if (!string.IsNullOrWhiteSpace(previousTargetThreadId)
            && !string.Equals(previousTargetThreadId.Trim(), threadId, StringComparison.OrdinalIgnoreCase))
        {
            lock (_forwardDraftSync)
                _forwardDrafts.Remove(previousTargetThreadId.Trim());
        }

        lock (_forwardDraftSync)
        {
            var draft = new DiscussForwardDraft
            {
                ThreadId = threadId,
                DropAuthor = dropAuthor,
                DropCaptions = dropCaptions,
                PendingComment = pendingComment ?? string.Empty
            };

            // Keeps only messages that are sent, not deleted and not calls, skips duplicate ids
            // and keeps the caller's order: for example, ids 7, 0, 7, 9 become 7, 9.
            foreach (DiscussMessageItem message in sourceMessages)
            {
                if (message != null
                    && message.Id > 0
                    && !message.IsDeleted
                    && !message.IsCallMessage
                    && draft.Messages.All(m => m.Id != message.Id))
                {
                    draft.Messages.Add(message);
                }
            }

            // If filtering leaves no messages, any existing draft for the thread is removed
            // instead of storing an empty one. The method still returns true because the target
            // was opened.
            if (draft.Messages.Count == 0)
                _forwardDrafts.Remove(threadId);
            else
                _forwardDrafts[threadId] = draft;
        }

        RaiseForwardDraftChanged();
        return true;
    }

    /// <summary>
    /// A null argument leaves that option unchanged. Returns false when no draft exists for the
    /// trimmed thread id.
    /// </summary>
    public bool UpdateForwardDraftOptions(string threadId, bool? dropAuthor = null, bool? dropCaptions = null, string? pendingComment = null)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return false;

        string key = threadId.Trim();
        lock (_forwardDraftSync)
        {
            if (!_forwardDrafts.TryGetValue(key, out DiscussForwardDraft? draft))
                return false;

            if (dropAuthor.HasValue)
                draft.DropAuthor = dropAuthor.Value;

            // Drop captions can only be turned on when the draft has media captions, so a request
            // to drop captions on messages without them stores false.
            if (dropCaptions.HasValue)
                draft.DropCaptions = dropCaptions.Value && draft.HasMediaCaptions;

            if (pendingComment != null)
                draft.PendingComment = pendingComment;
        }

        RaiseForwardDraftChanged();
        return true;
    }

    /// <summary>
    /// Returns false when there is no draft for the thread or the message id is not in it.
    /// </summary>
    public bool RemoveMessageFromForwardDraft(string threadId, long messageId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            return false;

        string key = threadId.Trim();
        lock (_forwardDraftSync)
        {
            if (!_forwardDrafts.TryGetValue(key, out DiscussForwardDraft? draft))
                return false;

            int removed = draft.Messages.RemoveAll(m => m.Id == messageId);
            if (removed == 0)
                return false;

            // Removing the last message deletes the whole draft. Otherwise, drop captions is reset
            // when no remaining message has a media caption, which is the same rule
            // UpdateForwardDraftOptions applies.
            if (draft.Messages.Count == 0)
                _forwardDrafts.Remove(key);
            else if (!draft.HasMediaCaptions)
                draft.DropCaptions = false;
        }

        RaiseForwardDraftChanged();
        return true;
    }

    /// <summary>
    /// With no thread id, this clears the selected thread's draft, or every draft when no thread is
    /// selected. The change event is raised only when something was actually removed.
    /// </summary>
    public bool ClearForwardDraft(string? threadId = null)
    {
        bool removed = false;
        lock (_forwardDraftSync)
        {
            if (string.IsNullOrWhiteSpace(threadId))
            {
                if (!string.IsNullOrWhiteSpace(_selectedThreadId))
                {
                    removed = _forwardDrafts.Remove(_selectedThreadId.Trim());
                }
                else if (_forwardDrafts.Count > 0)
                {
                    _forwardDrafts.Clear();
                    removed = true;
                }
            }
            else
            {
                removed = _forwardDrafts.Remove(threadId.Trim());
            }
        }

        if (removed)
            RaiseForwardDraftChanged();
        return removed;
    }

    /// <summary>
    /// Sends the draft staged for the selected dialog and returns 0 when nothing is selected or no
    /// draft exists. The draft is removed only after at least one target received messages, so an
    /// empty result or an exception from ForwardMessagesAsync leaves the draft in place for another
    /// attempt.
    /// </summary>
    public async Task<int> SendActiveForwardDraftAsync(string? comment = null, CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            throw new InvalidOperationException("Please sign in before sending forwarded messages.");

        DiscussDialogItem? dialog = SelectedDialog;
        string? key = dialog?.ThreadId;
        string normalizedKey = string.IsNullOrWhiteSpace(key) ? string.Empty : key.Trim();
        if (string.IsNullOrWhiteSpace(normalizedKey))
            return 0;

        DiscussForwardDraft? draft;
        lock (_forwardDraftSync)
        {
            if (!_forwardDrafts.TryGetValue(normalizedKey, out draft) || draft.Messages.Count == 0)
                return 0;
        }

        // The target and the author and caption options come from the draft, but the comment comes
        // from this call's argument, not from the draft's pending comment.
        int count = await ForwardMessagesAsync(
            draft.Messages,
            new[] { draft.ToTargetOption() },
            draft.DropAuthor,
            comment,
            ct,
            draft.DropCaptions).ConfigureAwait(false);

        if (count > 0)
        {
            lock (_forwardDraftSync)
                _forwardDrafts.Remove(normalizedKey);
            RaiseForwardDraftChanged();
        }

        return count;
    }

    /// <summary>
    /// Wrapper for a single message. A message without a positive id is treated as still uploading
    /// and is rejected before any request is made.
    /// </summary>
    public Task<int> ForwardMessageAsync(
        DiscussMessageItem sourceMessage,
        IReadOnlyList<ForwardTargetOption> targets,
        bool dropAuthor = false,
        string? comment = null,
        CancellationToken ct = default,
        bool dropCaptions = false)
    {
        if (sourceMessage == null || sourceMessage.Id <= 0)
            throw new InvalidOperationException("Please wait for this media to finish uploading before forwarding.");

        return ForwardMessagesAsync(
            new[] { sourceMessage },
            targets,
            dropAuthor,
            comment,
            ct,
            dropCaptions);
    }

    /// <summary>
    /// Overload that never drops captions.
    /// </summary>
    public Task<int> ForwardMessagesAsync(
        IReadOnlyList<DiscussMessageItem> sourceMessages,
        IReadOnlyList<ForwardTargetOption> targets,
        bool dropAuthor = false,
        string? comment = null,
        CancellationToken ct = default)
    {
        return ForwardMessagesAsync(sourceMessages, targets, dropAuthor, comment, ct, false);
    }

    /// <summary>
    /// Returns the number of targets that received at least one created message, not the number of
    /// messages. All API calls finish before any local state changes, so a failing batch throws
    /// before the dialog list, cache or timeline is touched for any target.
    /// </summary>
    public async Task<int> ForwardMessagesAsync(
        IReadOnlyList<DiscussMessageItem> sourceMessages,
        IReadOnlyList<ForwardTargetOption> targets,
        bool dropAuthor,
        string? comment,
        CancellationToken ct,
        bool dropCaptions)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            throw new InvalidOperationException("Please sign in before forwarding messages.");

        // Sources are filtered as drafts are, reduced to one per id, and ordered by creation time
        // with id breaking ties. The forwarded copies therefore keep the original order whatever
        // order the messages were selected in.
        List<DiscussMessageItem> validSources = (sourceMessages ?? Array.Empty<DiscussMessageItem>())
            .Where(m => m != null && m.Id > 0 && !m.IsDeleted && !m.IsCallMessage)
            .GroupBy(m => m.Id)
            .Select(g => g.First())
            .OrderBy(m => m.CreatedAt)
            .ThenBy(m => m.Id)
            .ToList();

        if (validSources.Count == 0)
            throw new InvalidOperationException("Please wait for this media to finish uploading before forwarding.");

        if (targets == null || targets.Count == 0)
            return 0;

        // The source thread comes from the first source that has one, or else from the selected
        // dialog. All ids are sent as coming from this single thread.
        string? sourceThreadId = validSources.Select(m => m.ThreadId).FirstOrDefault(tid => !string.IsNullOrWhiteSpace(tid))
            ?? SelectedDialog?.ThreadId ?? string.Empty;

        if (string.IsNullOrWhiteSpace(sourceThreadId))
            throw new InvalidOperationException("Source conversation could not be determined.");

        var validIds = validSources.Select(m => m.Id).ToList();
        int forwardedCount = 0;

        var createdBatches = new List<(ForwardTargetOption Target, List<DiscussMessageItem> Created)>();

        foreach (ForwardTargetOption target in targets)
        {
            var createdForTarget = new List<DiscussMessageItem>();
            // Ids are sent in slices of 50: for example, 120 ids make requests of 50, 50 and 20.
            // The comment is attached only to the first slice, so it is posted once per target.
            for (int offset = 0; offset < validIds.Count; offset += 50)
            {
                var batchIds = validIds.Skip(offset).Take(50).ToList();
                string? batchComment = (offset == 0) ? comment : null;

                List<DiscussMessageItem> created = await _api.ForwardMessagesAsync(
                    sourceThreadId!,
                    batchIds,
                    target,
                    dropAuthor,
                    dropCaptions,
                    batchComment,
                    ct);

                if (created.Count > 0)
                    createdForTarget.AddRange(created);
            }

            // A target counts only if its batches created something. Targets with no results get
            // no local update below.
            if (createdForTarget.Count > 0)
            {
                createdBatches.Add((target, createdForTarget));
                forwardedCount++;
            }
        }

        foreach (var batch in createdBatches)
        {
            ForwardTargetOption target = batch.Target;
            List<DiscussMessageItem> created = batch.Created;

            // The thread id of the last created message is preferred over the target's, so a
            // thread id returned by the server wins when it is present.
            string resolvedTid = created[^1].ThreadId;
            if (string.IsNullOrWhiteSpace(resolvedTid))
                resolvedTid = target.ThreadId;

            DiscussDialogItem? dlg = null;
            bool targetIsSaved = target.IsSavedMessages
                || DiscussDialogItem.IsSavedMessagesThreadKey(resolvedTid, target.TaskId);

            lock (_collectionsSync)
            {
                // A dialog matches if the target is saved and the dialog is the saved-messages
                // dialog, if either thread id matches, or if it is a direct message with the same
                // peer. FirstOrDefault returns the first dialog in list order that meets any of
                // these.
                dlg = _allDialogs.FirstOrDefault(d =>
                {
                    if (targetIsSaved && d.EffectiveIsSavedMessages)
                        return true;
                    if (string.Equals(d.ThreadId, resolvedTid, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(d.ThreadId, target.ThreadId, StringComparison.OrdinalIgnoreCase))
                        return true;
                    return target.IsDirectMessage && !targetIsSaved
                           && !string.IsNullOrWhiteSpace(target.PeerUsername)
                           && d.IsDirectMessage
                           && string.Equals(d.PeerUsername, target.PeerUsername, StringComparison.OrdinalIgnoreCase);
                });

                // A dialog that is missing locally is created from the target with the same
                // defaults as the switch method. The differences are that saved targets get a
                // fixed title and offline status, and the last-message time comes from the newest
                // created message.
                if (dlg == null)
                {
                    dlg = new DiscussDialogItem
                    {
                        ThreadId = resolvedTid,
                        ProjectFile = string.IsNullOrWhiteSpace(target.ProjectFile)
                            ? "NON_PROJECT"
                            : target.ProjectFile,
                        TaskId = string.IsNullOrWhiteSpace(target.TaskId)
                            ? (target.IsDirectMessage ? "DM" : "GENERAL")
                            : target.TaskId,
                        TaskName = targetIsSaved
                            ? "Saved Messages"
                            : string.IsNullOrWhiteSpace(target.TaskName) ? target.DisplayTitle : target.TaskName,
                        Wbs = target.Wbs,
                        IsDirectMessage = target.IsDirectMessage || targetIsSaved,
                        IsSavedMessages = targetIsSaved,
                        PeerUsername = target.PeerUsername,
                        PeerDisplayName = targetIsSaved ? "Saved Messages" : target.IsDirectMessage ? target.DisplayTitle : string.Empty,
                        IsPeerOnline = !targetIsSaved && target.IsOnline,
                        LastMessageTime = created[^1].CreatedAt
                    };
                    dlg.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
                    RemoveDeletedMarkersForDialog(dlg);
                    _allDialogs.Insert(0, dlg);
                }
            }

            // Only messages that are new to the cache are collected for persistence, so a message
            // that is already cached is neither duplicated nor written again.
            List<DiscussMessageItem> persistList = new(created.Count);
            lock (_historySync)
            {
                if (!_historyCache.TryGetValue(dlg.ThreadId, out List<DiscussMessageItem>? cache))
                {
                    cache = new List<DiscussMessageItem>();
                    _historyCache[dlg.ThreadId] = cache;
                }

                foreach (DiscussMessageItem item in created)
                {
                    // Messages without a positive id are always added, because they cannot be
                    // matched by id.
                    if (item.Id > 0 && cache.Any(m => m.Id == item.Id))
                        continue;

                    cache.Add(item);
                    persistList.Add(item);
                }

                // Sorted by time and then id, the same order used for the sources. The cache is
                // then trimmed and its recency updated while the lock is still held.
                cache.Sort((a, b) =>
                {
                    int cmp = a.CreatedAt.CompareTo(b.CreatedAt);
                    return cmp != 0 ? cmp : a.Id.CompareTo(b.Id);
                });
                TrimThreadMessagesLocked(cache);
                TouchHistoryLruLocked(dlg.ThreadId);
            }

            // The storage upsert merges read state and is not awaited before the UI update is
            // queued.
            if (persistList.Count > 0)
                _ = _storage.UpsertMessagesAsync(dlg.ThreadId, persistList);

            DiscussMessageItem latest = created[^1];
            // The UI update is queued to run later, and it checks disposal again because the
            // session can be torn down before it runs.
            PostUi(() =>
            {
                if (_disposed || _authRejected)
                    return;

                // The summary update first counts the new messages as unread. If this thread is
                // open, the count is reset to zero just after.
                ApplyMessageToDialogSummary(dlg, latest, true);
                PromoteDialogToTopOnUi(dlg);
                HydrateDialogThumbnailIfNeeded(dlg);

                if (string.Equals(_selectedThreadId, dlg.ThreadId, StringComparison.OrdinalIgnoreCase))
                {
                    if (dlg.UnreadCount > 0)
                        dlg.UnreadCount = 0;
                    DismissUnreadDividerForThread(dlg.ThreadId);

                    // Adds only messages not already on the timeline, then refreshes the timeline
                    // and asks for an instant scroll to the newest forwarded message.
                    foreach (DiscussMessageItem item in created)
                    {
                        if (item.Id > 0 && ActiveMessages.Any(m => m.Id == item.Id))
                            continue;

                        ActiveMessages.Add(item);
                        HydrateThumbnailIfNeeded(item);
                    }

                    RefreshActiveTimelinePresentationOnUi();
                    ScrollToBottomRequested?.Invoke(this, new DiscussScrollRequest(latest, ForceScroll: true));
                }
            });
        }

        return forwardedCount;
    }

    public bool CanCurrentUserRunProjectExportCommands =>
        DiscussSlashCommandService.CanUserRunExportCommands(_auth.Role, _auth.Username, ActiveWorkspaceRole);

    /// <summary>
    /// Returns a failed result instead of throwing when the session cannot send, when the dialog is
    /// not a project's general thread, or when the user's role is not permitted. The API is called
    /// only after both checks pass.
    /// </summary>
    public async Task<DiscussSlashCommandResult> RunProjectSlashCommandAsync(
        DiscussDialogItem dialog,
        DiscussSlashCommandInvocation invocation,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken || dialog == null || !dialog.IsGeneralThread || dialog.IsDirectMessage)
        {
            return new DiscussSlashCommandResult
            {
                Success = false,
                Command = invocation?.Command ?? string.Empty,
                ErrorMessage = "Run /excelscurve and /pdfprogress inside General Project Discussion."
            };
        }

        if (!CanCurrentUserRunProjectExportCommands)
        {
            return new DiscussSlashCommandResult
            {
                Success = false,
                Command = invocation?.Command ?? string.Empty,
                ErrorMessage = "Only Tenant Admins, Project Managers, and Planners can run this command."
            };
        }

        // The project file prefers the resolved project's effective key over the dialog's stored
        // value. The thread id falls back to a general key built from it: for example, project
        // file A.xml gives thread_A.xml_GENERAL.
        DiscussProjectItem? project = ResolveProjectForDialog(dialog);
        string projectFile = !string.IsNullOrWhiteSpace(project?.EffectiveFileKey)
            ? project!.EffectiveFileKey
            : (dialog.ProjectFile ?? string.Empty).Trim();
        string threadId = !string.IsNullOrWhiteSpace(dialog.ThreadId)
            ? dialog.ThreadId.Trim()
            : "thread_" + projectFile + "_GENERAL";

        DiscussSlashCommandResult result = await _api.RunDiscussionSlashCommandAsync(
            threadId,
            projectFile,
            "GENERAL",
            invocation.Command,
            invocation.RawArgs,
            ct).ConfigureAwait(false);

        // Only a successful result that carries a posted message is shown locally.
        if (result.Success && result.Message != null)
            InjectPostedGeneralMessage(dialog, projectFile, threadId, result.Message);

        return result;
    }

    /// <summary>
    /// Surfaces a posted General Project Discussion message in the local chat
    /// and scrolls to it when that thread is selected.
    /// </summary>
    internal void InjectPostedGeneralMessage(
        DiscussDialogItem dialog,
        string projectFile,
        string threadId,
        DiscussMessageItem postedMessage)
    {
        // Fills missing routing fields from the caller and then passes the message to the realtime
        // handler, so it goes through the same handling as an incoming realtime message.
        if (_disposed || postedMessage == null)
            return;

        if (string.IsNullOrWhiteSpace(postedMessage.ThreadId))
            postedMessage.ThreadId = threadId;
        if (string.IsNullOrWhiteSpace(postedMessage.ProjectFile))
            postedMessage.ProjectFile = projectFile;
        if (string.IsNullOrWhiteSpace(postedMessage.TaskId))
            postedMessage.TaskId = "GENERAL";

        OnRealtimeMessageReceived(this, new RealtimeMessageEventArgs
        {
            ThreadId = postedMessage.ThreadId,
            ProjectFile = postedMessage.ProjectFile,
            TaskId = postedMessage.TaskId,
            TaskName = dialog?.DisplayTitle ?? "General Project Discussion",
            Message = postedMessage
        });

        // The scroll is requested only when this thread is selected. The check is repeated inside
        // the queued callback because the selection or disposal may change before it runs.
        if (string.Equals(_selectedThreadId, postedMessage.ThreadId, StringComparison.OrdinalIgnoreCase))
        {
            PostUi(() =>
            {
                if (!_disposed && string.Equals(_selectedThreadId, postedMessage.ThreadId, StringComparison.OrdinalIgnoreCase))
                    ScrollToBottomRequested?.Invoke(this, new DiscussScrollRequest(postedMessage, ForceScroll: true));
            });
        }
    }
}
