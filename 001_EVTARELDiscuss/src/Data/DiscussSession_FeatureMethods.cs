/*
 * Handles realtime "listened" and "reactions read" events, creates custom topics, and clears
 * unread-reaction badges for the session. Both event handlers drop the event when the session is
 * disposed, auth was rejected, reauth is paused or no token exists. They then check that the
 * thread is authorized for the event's channel before changing any state. Listened events go on to
 * ApplyMessageListenedUpdate. Reactions-read events and ClearAndMarkThreadReactionsReadAsync both
 * go through ClearDialogUnreadReactions, which edits the unread map under _collectionsSync and
 * then resets dialog badges on the UI thread. The session generation is captured before posting,
 * so UI work queued by an older session is skipped.
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    private void OnRealtimeMessageListened(object? sender, RealtimeVoiceListenedEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
            return;

        // Ids of zero or less cannot match a stored message, so the event is dropped.
        if (e.MessageId <= 0)
            return;

        if (!IsAuthorizedProjectOrChannelForThread(e.ThreadId, null, e.Channel, out _))
            return;

        ApplyMessageListenedUpdate(e.ThreadId, e.MessageId, e.Listener, e.ListenedByAll);
    }

    private void OnRealtimeReactionsRead(object? sender, RealtimeReactionsReadEventArgs e)
    {
        if (_disposed || _authRejected || IsReauthPaused || !_auth.HasAnyToken)
            return;

        int sessionGen = Volatile.Read(ref _sessionGeneration);
        // Both names are trimmed and stripped of a leading @, then compared case-insensitively, so
        // "@Alice" matches "alice". Only reads by the current user clear local badges, and a blank
        // reader is ignored.
        var readerNorm = (e.ReaderUsername ?? string.Empty).Trim().TrimStart('@');
        var myNorm = (_auth.Username ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrEmpty(readerNorm)
            || !string.Equals(readerNorm, myNorm, StringComparison.OrdinalIgnoreCase))
            return;

        if (!IsAuthorizedProjectOrChannelForThread(e.ThreadId, null, e.Channel, out _))
            return;

        ClearDialogUnreadReactions(e.ThreadId);
        // The header refresh is posted with the generation captured above, so a refresh queued
        // before a session switch does nothing.
        PostUi(() =>
        {
            if (!IsSessionGenerationValid(sessionGen))
                return;
            HeaderStatusChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    public async Task CreateCustomTopicAsync(
        DiscussProjectItem project,
        string? emoji,
        string title,
        CancellationToken ct = default)
    {
        if (project == null || project.IsNonProjectScope || string.IsNullOrWhiteSpace(title)
            || _disposed || _authRejected)
            return;

        string projFile = project.EffectiveFileKey;
        // A blank emoji falls back to a default pin. For example, a null emoji and the title "
        // Drainage " give the task name "📌 Drainage".
        string emojiPart = string.IsNullOrWhiteSpace(emoji) ? "📌" : emoji.Trim();
        string fullTaskName = emojiPart + " " + title.Trim();
        string topicTaskId = CreateTopicOverlayControl.BuildCanonicalTopicTaskId(title);
        string me = !string.IsNullOrWhiteSpace(_auth.Username) ? _auth.Username.Trim().TrimStart('@') : "User";

        // The task is activated first so that SelectedDialog can be read afterwards. When no
        // dialog is selected, the thread id falls back to the project file key and the topic id
        // joined by "::".
        await ActivateOrSelectTaskAsync(projFile, topicTaskId, "ALL", fullTaskName, null, true)
            .ConfigureAwait(false);

        string threadId = SelectedDialog?.ThreadId
            ?? projFile.Trim() + "::" + topicTaskId;

        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // "topic_" (6 chars), a 13-digit millisecond stamp and "_" fill 20 characters, so the
        // 24-character cut keeps 4 hex digits of the GUID. The record is sent as a SYSTEM_EVENT
        // under WBS "ALL".
        var outbox = new OutboxWalRecord
        {
            LocalTempId = $"topic_{nowMs}_{Guid.NewGuid():N}".Substring(0, 24),
            ThreadId = threadId,
            ProjectFile = projFile,
            TaskId = topicTaskId,
            TaskName = fullTaskName,
            Wbs = "ALL",
            MessageType = "SYSTEM_EVENT",
            Content = $"📌 Topic created by {me}: {fullTaskName}",
            CreatedAtMs = nowMs
        };

        await _api.SendMessageAsync(outbox, ct).ConfigureAwait(false);
    }

    public async Task ClearAndMarkThreadReactionsReadAsync(
        string? threadId,
        long? messageId = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(threadId) || _disposed || _authRejected || !_auth.HasAnyToken)
            return;

        // Local badges are cleared and the header is refreshed before the server call. The UI
        // therefore updates even if the request later fails or is cancelled.
        ClearDialogUnreadReactions(threadId);
        PostUi(() => HeaderStatusChanged?.Invoke(this, EventArgs.Empty));
        await _api.MarkThreadReactionsReadAsync(threadId, messageId, ct).ConfigureAwait(false);
    }

    internal void ClearDialogUnreadReactions(string? threadId)
    {
        // Captured before any work so the posted badge reset can be discarded if the session
        // changes in between.
        int sessionGen = Volatile.Read(ref _sessionGeneration);
        var beforeClear = new List<DiscussDialogItem>();
        lock (_collectionsSync)
        {
            // A null or blank thread id clears unread reactions for every thread and every badged
            // dialog. Otherwise only the trimmed id is removed.
            if (string.IsNullOrWhiteSpace(threadId))
                _unreadReactionMsgIdsByThread.Clear();
            else
                _unreadReactionMsgIdsByThread.Remove(threadId.Trim());

            // Matching dialogs are only collected while the lock is held. Their badge properties
            // are changed later, inside PostUi.
            foreach (DiscussDialogItem dialog in _allDialogs)
            {
                if (dialog == null || !dialog.ShowUnreadReactionBadge)
                    continue;
                if (string.IsNullOrWhiteSpace(threadId) ||
                    string.Equals(dialog.ThreadId, threadId.Trim(), StringComparison.OrdinalIgnoreCase))
                    beforeClear.Add(dialog);
            }
        }

        // When no dialog showed a badge, nothing is posted to the UI.
        if (beforeClear.Count == 0)
            return;

        PostUi(() =>
        {
            if (!IsSessionGenerationValid(sessionGen))
                return;
            foreach (DiscussDialogItem dialog in beforeClear)
            {
                dialog.HasUnreadReaction = false;
                dialog.UnreadReactionCount = 0;
                dialog.UnreadReactionMessageId = null;
            }
        });
    }
}
