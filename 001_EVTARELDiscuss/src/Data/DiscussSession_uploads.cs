/*
 * Applies listened-by updates to cached history, storage and the visible message list, and wraps
 * the drawing scan, link, delete-impact and unlink API calls. When the session is disposed,
 * rejected or has no token, each public call returns a failed result saying "Session is not
 * ready." and never calls the API. Successful link and unlink results are pushed into local
 * message state through ApplyMessageDrawingLinkedUpdate and ApplyMessageDrawingUnlinkedUpdate.
 * These use the server's message id when it is positive and the caller's id otherwise.
 */
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Data;

/// <summary>
///     Drawing link/unlink flows and listened-by message updates.
/// </summary>
public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// A non-blank listenedByAll replaces ListenedBy outright. Otherwise the single listener is
    /// merged into the existing value through MergeListenedBy, for both the history copy and each
    /// visible copy.
    /// </summary>
    internal void ApplyMessageListenedUpdate(
        string? hintThreadId,
        long messageId,
        string listener,
        string? listenedByAll)
    {
        if (messageId <= 0)
            return;

        int sessionGen = Volatile.Read(ref _sessionGeneration);
        string? resolvedListened = !string.IsNullOrWhiteSpace(listenedByAll)
            ? listenedByAll!.Trim()
            : null;
        // Starts as the hint but is replaced by the owning thread that the lookup returns, so the
        // storage write uses that thread's key.
        string threadKey = hintThreadId ?? string.Empty;
        DiscussMessageItem? matchedHistory = null;

        lock (_historySync)
        {
            var (ownerThread, history, message) = FindMessageInHistoryLocked(hintThreadId, messageId);
            if (message != null && history != null)
            {
                threadKey = ownerThread;
                message.ListenedBy = resolvedListened ?? MergeListenedBy(message.ListenedBy, listener);
                // Marks the owning thread's history as recently used while still under
                // _historySync.
                TouchHistoryLruLocked(threadKey);
                matchedHistory = message;
            }
        }

        // The storage write is started without awaiting and only when the message was found in
        // history under a non-empty key. The UI pass below runs either way, so visible messages
        // update even when the message is not cached.
        if (matchedHistory != null && !string.IsNullOrWhiteSpace(threadKey))
            _storage.UpsertMessagesAsync(threadKey, new[] { matchedHistory }, false);

        PostUi(() =>
        {
            if (!IsSessionGenerationValid(sessionGen))
                return;

            // Every active message with this id is updated, not just the first, and each merges
            // the listener into its own current value.
            for (int i = 0; i < ActiveMessages.Count; i++)
            {
                DiscussMessageItem item = ActiveMessages[i];
                if (item.Id != messageId)
                    continue;

                item.ListenedBy = resolvedListened ?? MergeListenedBy(item.ListenedBy, listener);
            }
        });
    }

    public async Task<DrawingTitleBlockScanResult> PreviewDrawingScanAsync(
        long messageId,
        int page = 1,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
            return new DrawingTitleBlockScanResult { Success = false, ErrorMessage = "Session is not ready." };

        return await _api.PreviewDrawingScanAsync(messageId, page, ct).ConfigureAwait(false);
    }

    public async Task<LinkDrawingResult> LinkMessageToDrawingAsync(
        long messageId,
        LinkDrawingRequestPayload payload,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return new LinkDrawingResult
            {
                Success = false,
                ErrorMessage = "Session is not ready.",
                MessageId = messageId
            };
        }

        LinkDrawingResult result = await _api.LinkMessageToDrawingAsync(messageId, payload, ct).ConfigureAwait(false);
        // Local state changes only when the server reports success and a positive drawing id.
        // Otherwise the result is returned untouched.
        if (result.Success && result.LinkedDrawingId > 0)
        {
            ApplyMessageDrawingLinkedUpdate(
                result.ThreadId,
                result.MessageId > 0 ? result.MessageId : messageId,
                result.LinkedDrawingId,
                result.LinkedDrawingCode,
                result.LinkedDrawingTitle,
                result.LinkedDrawingRevision,
                result.LinkedDrawingDiscipline);
        }

        return result;
    }

    public async Task<DrawingDeleteImpactResult> GetDrawingDeleteImpactAsync(
        int drawingId,
        string? taskWbs = null,
        long? messageId = null,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return new DrawingDeleteImpactResult
            {
                Success = false,
                ErrorMessage = "Session is not ready.",
                DrawingId = drawingId
            };
        }

        return await _api.GetDrawingDeleteImpactAsync(drawingId, taskWbs, messageId, ct).ConfigureAwait(false);
    }

    public async Task<UnlinkDrawingResult> UnlinkMessageFromDrawingAsync(
        long messageId,
        bool removeIfOrphan,
        CancellationToken ct = default)
    {
        if (_disposed || _authRejected || !_auth.HasAnyToken)
        {
            return new UnlinkDrawingResult
            {
                Success = false,
                ErrorMessage = "Session is not ready.",
                MessageId = messageId
            };
        }

        UnlinkDrawingResult result = await _api.UnlinkMessageFromDrawingAsync(messageId, removeIfOrphan, ct)
            .ConfigureAwait(false);
        // Unlink applies on any success, passing along whether the drawing was deleted and which
        // other messages were unlinked with it.
        if (result.Success)
        {
            ApplyMessageDrawingUnlinkedUpdate(
                result.ThreadId,
                result.MessageId > 0 ? result.MessageId : messageId,
                result.DrawingId,
                result.DrawingDeleted,
                result.UnlinkedMessages);
        }

        return result;
    }
}
