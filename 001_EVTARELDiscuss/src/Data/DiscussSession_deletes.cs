/*
 * Decides which messages a user may delete or clear, and runs the delete and reaction-toggle
 * flows. The permission checks build on each other: IsSavedMessagesMessage feeds
 * CanDeleteForEveryone, which both delete methods consult before contacting the server. Unsent or
 * id-less messages are removed locally through DeleteLocalUnsentMessageAsync with no API call.
 * Server deletions end with ApplyMessagesDeletedState over every thread that may show the
 * messages. Reaction toggles are applied optimistically, then replaced by the server's reactions
 * or rolled back, and API exceptions become (false, message) results rather than being thrown.
 */
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

/// <summary>
///     Delete-for-me / delete-for-all flows, reaction mutations, and schedule-gate predicates.
/// </summary>
public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// A role passes if ScheduleManagerRoles contains it. Otherwise only two fixed account names
    /// pass, compared case-insensitively after trimming and dropping a leading @.
    /// </summary>
    internal static bool IsScheduleManagerRoleOrAdmin(string? role, string? username)
    {
        string useRole = (role ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(useRole) && ScheduleManagerRoles.Contains(useRole))
            return true;

        string useUsername = (username ?? string.Empty).Trim().TrimStart('@');
        return string.Equals(useUsername, "admin", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(useUsername, "operator01", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsOwnMessageAuthor(
        DiscussMessageItem? msg,
        string? username,
        string? displayName)
    {
        if (msg == null)
            return false;

        // IsOwnMessage decides first. Otherwise the sender is matched against the current username
        // or display name.
        if (msg.IsOwnMessage)
            return true;

        return DiscussDialogItem.MatchesUserIdentity(msg.Sender, username, displayName);
    }

    public bool CanDeleteMessage(DiscussMessageItem? msg)
    {
        if (msg == null)
            return false;
        // Only a message marked Sent without a positive server id is refused. Unsent drafts with
        // id 0 and every message with a positive id pass.
        if (msg.Id <= 0 && msg.DeliveryState == MessageDeliveryState.Sent)
            return false;

        return true;
    }

    public bool IsSavedMessagesMessage(DiscussMessageItem? msg)
    {
        if (msg == null)
            return false;

        if (DiscussDialogItem.IsSavedMessagesThreadKey(msg.ThreadId, msg.TaskId))
            return true;

        // SelectedDialog and _allDialogs are read under _collectionsSync so the dialog list cannot
        // change during the lookup.
        lock (_collectionsSync)
        {
            // A message with no thread id is treated as belonging to the selected dialog, so it
            // counts as saved whenever that dialog is the saved-messages dialog.
            if (SelectedDialog != null
                && SelectedDialog.EffectiveIsSavedMessages
                && (string.IsNullOrWhiteSpace(msg.ThreadId)
                    || string.Equals(SelectedDialog.ThreadId, msg.ThreadId, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(msg.ThreadId))
            {
                DiscussDialogItem? dialog = _allDialogs.FirstOrDefault(d =>
                    string.Equals(d.ThreadId, msg.ThreadId, StringComparison.OrdinalIgnoreCase));
                if (dialog?.EffectiveIsSavedMessages == true)
                    return true;
            }
        }

        return false;
    }

    public bool IsSavedMessagesSelection(IReadOnlyList<DiscussMessageItem>? messages)
    {
        // An empty or null selection returns false rather than the true that All gives on an empty
        // list.
        if (messages == null || messages.Count == 0)
            return false;

        return messages.All(IsSavedMessagesMessage);
    }

    public bool CanDeleteForEveryone(DiscussMessageItem? msg)
    {
        // Delete-for-everyone needs a positive server id, a live non-call message outside saved
        // messages, and authorship by the current user.
        if (msg == null || msg.Id <= 0 || msg.IsDeleted || msg.IsCallMessage)
            return false;

        if (IsSavedMessagesMessage(msg))
            return false;

        string? displayName;
        lock (_collectionsSync)
            displayName = ResolveCurrentUserDisplayNameLocked();

        return IsOwnMessageAuthor(msg, _auth.Username, displayName);
    }

    public bool CanDeleteAllForEveryone(IReadOnlyList<DiscussMessageItem>? messages)
    {
        if (messages == null || messages.Count == 0)
            return false;

        return messages.All(CanDeleteForEveryone);
    }

    public bool CanClearHistoryForEveryone(DiscussDialogItem? dialog)
    {
        if (dialog == null)
            return false;

        if (dialog.EffectiveIsSavedMessages)
            return false;

        // In a direct message any participant may clear history for everyone. Other non-saved
        // dialogs require a schedule-manager role or one of the fixed accounts.
        if (dialog.IsDirectMessage)
            return true;

        return IsScheduleManagerRoleOrAdmin(_auth.Role, _auth.Username);
    }

    public async Task<(bool Success, string? Error)> DeleteMessageAsync(
        DiscussMessageItem msg,
        bool deleteForAll,
        CancellationToken ct = default)
    {
        if (msg == null || _disposed || _authRejected || !_auth.HasAnyToken)
            return (false, "Session is not ready.");

        // An id of zero or less, or any state other than Sent, is deleted locally only and
        // reported as success with an empty error. The server is never contacted.
        if (msg.Id <= 0 || msg.DeliveryState != MessageDeliveryState.Sent)
        {
            await DeleteLocalUnsentMessageAsync(msg).ConfigureAwait(false);
            return (true, string.Empty);
        }

        // In saved messages a delete-for-all request quietly becomes delete-for-me instead of
        // failing.
        if (IsSavedMessagesMessage(msg))
            deleteForAll = false;

        if (deleteForAll && !CanDeleteForEveryone(msg))
            return (false, "You can only delete your own messages for everyone.");

        DiscussDeleteMessageResult result;
        try
        {
            result = await _api.DeleteMessageAsync(msg.Id, deleteForAll, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return (false, "Delete cancelled.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }

        if (!result.Success)
        {
            return (false,
                string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Failed to delete message."
                    : result.ErrorMessage);
        }

        // Threads are gathered from the server list, then the server ThreadId, then the message's
        // thread, then the selected thread, with case-insensitive deduplication. For example,
        // ["A"], "a", "B" and "C" give [A, B, C].
        var affectedThreadIds = new List<string>();
        if (result.ThreadIds.Count > 0)
            affectedThreadIds.AddRange(result.ThreadIds);
        if (!string.IsNullOrWhiteSpace(result.ThreadId)
            && !affectedThreadIds.Contains(result.ThreadId!, StringComparer.OrdinalIgnoreCase))
            affectedThreadIds.Add(result.ThreadId!);
        if (!string.IsNullOrWhiteSpace(msg.ThreadId)
            && !affectedThreadIds.Contains(msg.ThreadId, StringComparer.OrdinalIgnoreCase))
            affectedThreadIds.Add(msg.ThreadId);
        if (!string.IsNullOrWhiteSpace(_selectedThreadId)
            && !affectedThreadIds.Contains(_selectedThreadId, StringComparer.OrdinalIgnoreCase))
            affectedThreadIds.Add(_selectedThreadId!);

        // Falls back to the message's own id and the current time when the server omits ids or
        // gives a non-positive timestamp.
        List<long> messageIds = result.MessageIds.Count > 0
            ? result.MessageIds
            : [msg.Id];
        long deletedAtMs = result.DeletedAtMs > 0
            ? result.DeletedAtMs
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The server's DeleteForAll value is applied, which may differ from the flag that was
        // requested.
        ApplyMessagesDeletedState(
            affectedThreadIds,
            messageIds,
            result.DeleteForAll,
            _auth.Username,
            deletedAtMs);

        return (true, string.Empty);
    }

    public async Task<(bool Success, int DeletedCount, string? Error)> DeleteMessagesAsync(
        IReadOnlyList<DiscussMessageItem>? messages,
        bool deleteForAll,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            return (false, 0, "Session is not ready.");

        // Entries refused by CanDeleteMessage are dropped and repeated items removed before the
        // selection is split.
        List<DiscussMessageItem> distinct = (messages ?? Array.Empty<DiscussMessageItem>())
            .Where(CanDeleteMessage)
            .Distinct()
            .ToList();

        if (distinct.Count == 0)
            return (false, 0, "No messages selected.");

        var unsent = distinct
            .Where(m => m.Id <= 0 || m.DeliveryState != MessageDeliveryState.Sent)
            .ToList();
        // Grouping by Id keeps one item per server id, so no id is sent twice.
        var serverMessages = distinct
            .Where(m => m.Id > 0 && m.DeliveryState == MessageDeliveryState.Sent)
            .GroupBy(m => m.Id)
            .Select(g => g.First())
            .ToList();

        // The flag is downgraded only when every server message is in saved messages. A mixed
        // selection keeps the request and is then judged by the permission check.
        if (IsSavedMessagesSelection(serverMessages))
            deleteForAll = false;

        // Permission is checked for all server messages before anything is deleted, local drafts
        // included, so a refusal deletes nothing.
        if (deleteForAll && serverMessages.Any(m => !CanDeleteForEveryone(m)))
            return (false, 0, "You can only delete your own messages for everyone.");

        int deletedCount = 0;
        // Local drafts are removed before any server call, so they stay counted in DeletedCount
        // even if a server request later fails.
        foreach (DiscussMessageItem local in unsent)
        {
            await DeleteLocalUnsentMessageAsync(local).ConfigureAwait(false);
            deletedCount++;
        }

        // A single server message goes through DeleteMessageAsync, which repeats the session,
        // saved-messages and permission checks.
        if (serverMessages.Count == 1)
        {
            (bool ok, string? err) = await DeleteMessageAsync(serverMessages[0], deleteForAll, ct).ConfigureAwait(false);
            if (!ok)
                return (false, deletedCount, err);
            deletedCount++;
            return (true, deletedCount, string.Empty);
        }

        if (serverMessages.Count > 0)
        {
            // Ids are sent in chunks of 200, so 450 ids make requests of 200, 200 and 50. Each
            // chunk is applied locally before the next is sent, so a failure in the third chunk
            // returns a count that includes the first 400.
            int offset = 0;
            while (offset < serverMessages.Count)
            {
                List<DiscussMessageItem> chunkMsgs = serverMessages.Skip(offset).Take(200).ToList();
                List<long> chunkIds = chunkMsgs.Select(m => m.Id).ToList();
                DiscussDeleteMessageResult batchResult;
                try
                {
                    batchResult = await _api.BatchDeleteMessagesAsync(chunkIds, deleteForAll, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return (false, deletedCount, "Delete cancelled.");
                }
                catch (Exception ex)
                {
                    return (false, deletedCount, ex.Message);
                }

                if (!batchResult.Success)
                {
                    return (false,
                        deletedCount,
                        string.IsNullOrWhiteSpace(batchResult.ErrorMessage)
                            ? "Failed to delete messages."
                            : batchResult.ErrorMessage);
                }

                // Affected threads are merged as in the single-delete path, adding each chunk
                // message's own thread as well.
                var affectedThreadIds = new List<string>();
                foreach (string? tid in batchResult.ThreadIds)
                {
                    if (!string.IsNullOrWhiteSpace(tid)
                        && !affectedThreadIds.Contains(tid, StringComparer.OrdinalIgnoreCase))
                        affectedThreadIds.Add(tid!);
                }

                if (!string.IsNullOrWhiteSpace(batchResult.ThreadId)
                    && !affectedThreadIds.Contains(batchResult.ThreadId!, StringComparer.OrdinalIgnoreCase))
                    affectedThreadIds.Add(batchResult.ThreadId!);

                foreach (DiscussMessageItem m in chunkMsgs)
                {
                    if (!string.IsNullOrWhiteSpace(m.ThreadId)
                        && !affectedThreadIds.Contains(m.ThreadId!, StringComparer.OrdinalIgnoreCase))
                        affectedThreadIds.Add(m.ThreadId!);
                }

                if (!string.IsNullOrWhiteSpace(_selectedThreadId)
                    && !affectedThreadIds.Contains(_selectedThreadId!, StringComparer.OrdinalIgnoreCase))
                    affectedThreadIds.Add(_selectedThreadId!);

                List<long> messageIds = batchResult.MessageIds.Count > 0
                    ? batchResult.MessageIds
                    : chunkIds;
                long deletedAtMs = batchResult.DeletedAtMs > 0
                    ? batchResult.DeletedAtMs
                    : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                ApplyMessagesDeletedState(
                    affectedThreadIds,
                    messageIds,
                    batchResult.DeleteForAll,
                    _auth.Username,
                    deletedAtMs);

                // The count uses the server's id list when it returns one, so it can differ from
                // the chunk size.
                deletedCount += messageIds.Count;
                offset += 200;
            }
        }

        return (true, deletedCount, string.Empty);
    }

    public async Task<(bool Success, string? Error)> ToggleReactionAsync(
        DiscussMessageItem msg,
        string emoji,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            return (false, "Session is not ready.");

        if (msg == null || msg.Id <= 0 || msg.DeliveryState != MessageDeliveryState.Sent
            || msg.IsDeleted || msg.IsCallMessage || !msg.CanReactToMessage)
        {
            return (false, "Cannot react to this message.");
        }

        // Surrounding whitespace is trimmed, and an empty result is rejected before any state
        // changes.
        string normalizedEmoji = (emoji ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(normalizedEmoji))
            return (false, "Invalid reaction emoji.");

        // The previous reactions are cloned so the optimistic set is built from a copy and the
        // original stays available for rollback.
        Dictionary<string, List<string>> previous =
            DiscussMessageItem.CloneReactions(msg.Reactions);
        Dictionary<string, List<string>> optimistic = DiscussMessageItem.ToggleReactionLocally(
            previous,
            _auth.Username,
            normalizedEmoji);

        // The message's own thread is preferred, and the selected thread is used when it is blank.
        string? hintThreadId = !string.IsNullOrWhiteSpace(msg.ThreadId)
            ? msg.ThreadId
            : _selectedThreadId;

        // The optimistic reactions appear before the server round trip.
        ApplyMessageReactionUpdate(hintThreadId, msg.Id, optimistic);

        DiscussReactionToggleResult serverResult;
        try
        {
            serverResult = await _api.ToggleReactionAsync(msg.Id, normalizedEmoji, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            RevertOptimisticReactionIfUnchanged(hintThreadId, msg.Id, optimistic, previous);
            return (false, "Reaction cancelled.");
        }
        catch (Exception ex)
        {
            RevertOptimisticReactionIfUnchanged(hintThreadId, msg.Id, optimistic, previous);
            return (false, ex.Message);
        }

        if (!serverResult.Success)
        {
            RevertOptimisticReactionIfUnchanged(hintThreadId, msg.Id, optimistic, previous);
            return (false,
                string.IsNullOrWhiteSpace(serverResult.ErrorMessage)
                    ? "Failed to update reaction."
                    : serverResult.ErrorMessage);
        }

        // The server's thread id is preferred for the final update, falling back to the hint.
        string? affectedThreadId = !string.IsNullOrWhiteSpace(serverResult.ThreadId)
            ? serverResult.ThreadId
            : hintThreadId;

        // The server's reaction set replaces the optimistic one, even when the two already match.
        ApplyMessageReactionUpdate(
            affectedThreadId,
            msg.Id,
            serverResult.Reactions);
        return (true, string.Empty);
    }

    /// <summary>
    /// Rolls back only when history still holds exactly the optimistic reactions, or when the
    /// message is no longer found there. If another update changed the reactions in the meantime,
    /// that newer state is kept. The snapshot is cloned under _historySync, then compared and
    /// applied outside the lock.
    /// </summary>
    private void RevertOptimisticReactionIfUnchanged(
        string? hintThreadId,
        long messageId,
        Dictionary<string, List<string>> expectedOptimistic,
        Dictionary<string, List<string>> previousReactions)
    {
        Dictionary<string, List<string>>? current = null;
        lock (_historySync)
        {
            var (_, _, existing) = FindMessageInHistoryLocked(hintThreadId, messageId);
            if (existing != null)
                current = DiscussMessageItem.CloneReactions(existing.Reactions);
        }

        if (current == null
            || DiscussMessageItem.AreReactionsEquivalent(current, expectedOptimistic))
        {
            ApplyMessageReactionUpdate(hintThreadId, messageId, previousReactions);
        }
    }
}
