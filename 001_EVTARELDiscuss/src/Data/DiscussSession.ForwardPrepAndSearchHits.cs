/*
 * Prepares forward drafts and resolves global search hits into an open conversation, both working
 * through the session's shared selected dialog. Forwarding filters and orders the chosen messages,
 * opens the target conversation, then stores one draft per target thread under a lock. Search
 * resolution may first switch project scope. It then matches the hit to a known dialog, adds a
 * placeholder dialog if needed, and either selects it or falls back to the task. Both methods stop
 * early once the session is disposed or authentication was rejected.
 */
using System.Net.Http;
using System.Net.WebSockets;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    public enum DiscussPinActionStatus
    {
        Pinned,
        ReplacedOldest,
        LimitReached,
        Unpinned,
        Failed
    }

    /// <summary>
    /// Returns false without storing anything when the target is missing or cannot be opened, or
    /// when no usable message or target thread id remains; previousTargetThreadId lets an existing
    /// draft move from an earlier target.
    /// </summary>
    private async Task<bool> TryPrepareForwardDraftAsync(ForwardTargetOption? target, bool dropAuthor, bool dropCaptions, string pendingComment, IReadOnlyList<DiscussMessageItem>? sourceMessages, string? previousTargetThreadId, CancellationToken ct)
    {
        if (target == null || _disposed || _authRejected)
            return false;

        // Drops deleted messages, call messages and messages with non-positive ids, keeps the
        // first copy of each id, and sorts by creation time then id, so ids 7, 3, 7 become 3 and 7
        // in creation order.
        var selectedForwardMessages = (sourceMessages ?? Array.Empty<DiscussMessageItem>())
            .Where(m => m != null && m.Id > 0 && !m.IsDeleted && !m.IsCallMessage)
            .GroupBy(m => m.Id)
            .Select(g => g.First())
            .OrderBy(m => m.CreatedAt)
            .ThenBy(m => m.Id)
            .ToList();
        if (selectedForwardMessages.Count == 0)
            return false;

        // The source thread is the first non-blank thread id among the messages, then the
        // currently selected dialog's, else empty.
        string sourceThreadId = selectedForwardMessages
            .Select(m => m.ThreadId)
            .FirstOrDefault(tid => !string.IsNullOrWhiteSpace(tid))
            ?? SelectedDialog?.ThreadId
            ?? string.Empty;

        // Opening the target changes SelectedDialog, so the target dialog must be read only after
        // this await.
        bool opened = await SwitchToOrCreateDialogForForwardTargetAsync(target, ct).ConfigureAwait(false);

        var targetDialog = SelectedDialog;
        // Prefers the thread id of the dialog actually opened over the one the option carried.
        string resolvedTargetThreadId = !string.IsNullOrWhiteSpace(targetDialog?.ThreadId)
            ? targetDialog!.ThreadId
            : (target.ThreadId ?? string.Empty).Trim();

        if (!opened || string.IsNullOrWhiteSpace(resolvedTargetThreadId))
            return false;

        // Merges the opened dialog with the picked option: dialog values win for ids, titles,
        // initials and peer, while subtitle, badge, avatar colours and online state always come
        // from the option.
        var resolvedTarget = targetDialog == null
            ? target
            : new ForwardTargetOption
            {
                Key = resolvedTargetThreadId,
                ThreadId = resolvedTargetThreadId,
                ProjectFile = string.IsNullOrWhiteSpace(targetDialog.ProjectFile) ? target.ProjectFile : targetDialog.ProjectFile,
                TaskId = !string.IsNullOrWhiteSpace(targetDialog.TaskId) ? targetDialog.TaskId : target.TaskId,
                TaskName = !string.IsNullOrWhiteSpace(targetDialog.TaskName) ? targetDialog.TaskName : target.TaskName,
                Wbs = targetDialog.Wbs ?? target.Wbs,
                DisplayTitle = !string.IsNullOrWhiteSpace(targetDialog.DisplayTitle) ? targetDialog.DisplayTitle : target.DisplayTitle,
                Subtitle = target.Subtitle,
                BadgeText = target.BadgeText,
                AvatarInitials = targetDialog.AvatarInitials,
                AvatarBgHex = target.AvatarBgHex,
                AvatarFgHex = target.AvatarFgHex,
                IsDirectMessage = targetDialog.EffectiveIsDirectMessage || target.IsDirectMessage,
                IsSavedMessages = targetDialog.EffectiveIsSavedMessages || target.IsSavedMessages,
                IsOnline = target.IsOnline,
                PeerUsername = !string.IsNullOrWhiteSpace(targetDialog.PeerUsername) ? targetDialog.PeerUsername : target.PeerUsername,
                LastMessageTime = targetDialog.LastMessageTime
            };

        // The drop-captions flag is kept only when it was asked for and at least one media message
        // actually has caption text.
        bool includeCaptions = dropCaptions && selectedForwardMessages.Any(m => DiscussForwardDraft.IsMediaMessage(m) && !string.IsNullOrWhiteSpace(m.Content));
        var draft = new DiscussForwardDraft
        {
            SourceThreadId = sourceThreadId,
            TargetThreadId = resolvedTargetThreadId,
            Target = resolvedTarget,
            Messages = selectedForwardMessages,
            DropAuthor = dropAuthor,
            DropCaptions = includeCaptions,
            PendingComment = pendingComment ?? string.Empty
        };

        // A draft re-targeted to a different thread (compared trimmed and case-insensitively)
        // loses its old entry, and the new draft replaces any already stored for this target.
        lock (_forwardDraftSync)
        {
            if (!string.IsNullOrWhiteSpace(previousTargetThreadId)
                && !string.Equals(previousTargetThreadId.Trim(), resolvedTargetThreadId, StringComparison.OrdinalIgnoreCase))
            {
                _forwardDrafts.Remove(previousTargetThreadId.Trim());
            }

            _forwardDrafts[resolvedTargetThreadId] = draft;
        }

        RaiseForwardDraftChanged();
        return true;
    }

    /// <summary>
    /// Opens what a search hit points to and returns whether a dialog ended up selected; any
    /// project switch made here is followed by a forced full sync that is started without being
    /// awaited.
    /// </summary>
    private async Task<bool> ResolveGlobalSearchHitAsync(GlobalSearchResultItem item, CancellationToken ct)
    {
        if (item == null || _disposed || _authRejected || ct.IsCancellationRequested)
            return false;

        if (item.IsPerson && item.Member != null)
        {
            // Success is judged only by whether some dialog is selected afterwards.
            await OpenOrCreateDirectMessageAsync(item.Member);
            return SelectedDialog != null;
        }

        // Direct messages always use the NON_PROJECT scope; otherwise the hit's own project file
        // is used, falling back to its dialog's.
        string jumpProjectFile = !item.IsDirectMessage ? (string.IsNullOrWhiteSpace(item.ProjectFile) ? item.Dialog?.ProjectFile ?? string.Empty : item.ProjectFile) : "NON_PROJECT";
        bool projectSwitchedThisCall = false;
        DiscussProjectItem? jumpTargetProject = ResolveOrCreateProjectForJumpLocked(jumpProjectFile, item.IsDirectMessage);
        if (jumpTargetProject != null && !IsSameProjectScope(SelectedProject, jumpTargetProject))
        {
            // The session may be disposed, rejected or cancelled while switching, so state is
            // checked again before touching dialogs.
            await SwitchProjectAsync(jumpTargetProject, forceRefresh: false, preserveSelection: true, isSwitchingScope: true);
            projectSwitchedThisCall = true;
            if (_disposed || _authRejected || ct.IsCancellationRequested)
                return false;
        }

        string cleanThreadId = string.IsNullOrWhiteSpace(item.ThreadId) ? (item.Dialog?.ThreadId ?? string.Empty) : item.ThreadId;
        DiscussDialogItem? targetDlg = null;
        // Matching runs on thread id first, then task id, then a direct message with the same peer
        // username; a placeholder dialog is built only when a thread id is known.
        lock (_collectionsSync)
        {
            if (!string.IsNullOrWhiteSpace(cleanThreadId))
                targetDlg = _allDialogs.FirstOrDefault(d => string.Equals(d.ThreadId, cleanThreadId, StringComparison.OrdinalIgnoreCase));
            // нҠёлҰ¬ н–үм—җм„ң threadIdк°Җ л№„м–ҙ мһҲмқ„ мҲҳ мһҲмңјлҜҖлЎң task_id кі мһҗлЎң л§Өм№ӯн•ҳм—¬ нҒҙлҰӯ нҸҙл°ұмқ„ мғқмЎҙмӢңнӮЁлӢӨ
            if (targetDlg == null && !string.IsNullOrWhiteSpace(item.TaskId))
                targetDlg = _allDialogs.FirstOrDefault(d => string.Equals(d.TaskId, item.TaskId, StringComparison.OrdinalIgnoreCase));
            // DM нҸҙл°ұ: threadIdк°Җ м—ҶмңјлӮҳ н”јм–ҙ мӮ¬мҡ©мһҗлӘ…мқҙ л§Өм№ӯлҗҳлҠ” DMмқ„ м„ нғқ
            if (targetDlg == null && item.IsDirectMessage && !string.IsNullOrWhiteSpace(item.PeerUsername))
                targetDlg = _allDialogs.FirstOrDefault(d =>
                    d.EffectiveIsDirectMessage
                    && string.Equals(d.PeerUsername, item.PeerUsername, StringComparison.OrdinalIgnoreCase));
            if (targetDlg == null && !string.IsNullOrWhiteSpace(cleanThreadId))
            {
                // The hit's own dialog is reused if present; a new one falls back to NON_PROJECT
                // scope and takes the hit message's time, or the current Unix time in
                // milliseconds.
                targetDlg = item.Dialog ?? new DiscussDialogItem
                {
                    ThreadId = cleanThreadId,
                    ProjectFile = string.IsNullOrWhiteSpace(jumpProjectFile) ? "NON_PROJECT" : jumpProjectFile,
                    TaskId = item.TaskId,
                    TaskName = !string.IsNullOrWhiteSpace(item.TaskName) ? item.TaskName : item.TitleText,
                    Wbs = item.Wbs,
                    IsDirectMessage = item.IsDirectMessage,
                    PeerUsername = item.PeerUsername,
                    PeerDisplayName = item.IsDirectMessage ? item.TitleText : string.Empty,
                    LastMessageTime = item.Message?.CreatedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                targetDlg.ApplyCurrentUserIdentity(_auth.Username, ResolveCurrentUserDisplayNameLocked());
                RemoveDeletedMarkersForDialog(targetDlg);
                _allDialogs.Insert(0, targetDlg);
            }
        }

        if (targetDlg != null)
        {
            // Only message hits with a positive id target a specific message; otherwise 0 means no
            // target.
            bool hasMsgId = item.IsMessageHit && item.Message != null && item.Message.Id > 0;
            long targetMsgId = hasMsgId ? item.Message!.Id : 0;
            RebuildFilteredCollectionsOnUi();

            // If this dialog is already selected with messages loaded, it is not reselected and
            // the call succeeds at once.
            if (hasMsgId && SelectedDialog != null && string.Equals(_selectedThreadId, targetDlg.ThreadId, StringComparison.OrdinalIgnoreCase) && ActiveMessages.Count > 0)
            {
                if (projectSwitchedThisCall)
                    _ = SyncAllAsync();
                return true;
            }

            // Older history is allowed and forced only when a specific message is targeted.
            await SelectDialogAsync(targetDlg, forceScroll: true, allowOlderHistory: hasMsgId, forceOlderHistory: hasMsgId);
            if (ct.IsCancellationRequested || _disposed || _authRejected)
                return false;

            if (hasMsgId)
            {
                bool hasTargetWindow;
                // When the cached history for the thread already contains the target message, a
                // delta sync replacing the window from id zero is started without being awaited.
                lock (_historySync)
                    hasTargetWindow = _historyCache.TryGetValue(targetDlg.ThreadId, out var cached)
                                      && cached != null
                                      && cached.Any(m => m.Id == targetMsgId);
                if (hasTargetWindow)
                    _ = SyncActiveThreadDeltaAsync(targetDlg, replaceWindowFromIdZero: true);
            }

            if (projectSwitchedThisCall)
                _ = SyncAllAsync();

            return SelectedDialog != null;
        }

        // No dialog matched and no thread id was known, so the hit falls back to activating its
        // task or project scope.
        if (!string.IsNullOrWhiteSpace(item.TaskId) || !string.IsNullOrWhiteSpace(jumpProjectFile))
        {
            await ActivateOrSelectTaskAsync(jumpProjectFile, item.TaskId, item.Wbs, item.TaskName, null, true);
            if (projectSwitchedThisCall)
                _ = SyncAllAsync();
            return SelectedDialog != null;
        }

        if (projectSwitchedThisCall)
            _ = SyncAllAsync();

        return false;
    }
}
