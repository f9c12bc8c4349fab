/*
 * Pins a thread message, trying the server first when the message has a server id, a token exists
 * and the realtime client is online. A server success or limit result updates the shared
 * pinned-message map through the server-apply and refresh helpers, an error fails, and any other
 * status drops to a local pin. The local path rebuilds the thread's list under the three-pin cap,
 * posts a UI refresh, saves the list to storage and enqueues a system notice.
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession : IDisposable
{
    /// <summary>
    /// Pins the message in its thread: through the server when online, otherwise in the local cache,
    /// then refreshes the pinned list UI. At most three messages are pinned per thread.
    /// </summary>
    public async Task<DiscussPinActionResult> PinMessageWithResultAsync(DiscussMessageItem msg, bool replaceOldestIfAtLimit = false)
    {
        if (msg == null || msg.IsDeleted || msg.IsCallMessage || _disposed)
            return new DiscussPinActionResult(DiscussPinActionStatus.Failed, 0, null, "Message cannot be pinned.");

        // A message with no thread id is treated as belonging to the currently selected thread.
        var tid = string.IsNullOrWhiteSpace(msg.ThreadId) ? (_selectedThreadId ?? string.Empty) : msg.ThreadId.Trim();
        // Messages without a server id are keyed by CreatedAt, so a local message with Id 0 and
        // CreatedAt 5000 is tracked as 5000.
        var effectiveId = msg.Id > 0 ? msg.Id : msg.CreatedAt;
        if (string.IsNullOrWhiteSpace(tid) || effectiveId <= 0)
            return new DiscussPinActionResult(DiscussPinActionStatus.Failed, 0, null, "Invalid message id.");

        var ck = TdStorageEngine.BuildThreadKey(tid);
        _pinnedMessages.TryGetValue(ck, out var list);
        // Works on a filtered copy, so the list held in the map is not changed until the new list
        // replaces it.
        list = list?.Where(r => r != null && r.MessageId > 0 && r.Message?.IsDeleted != true).ToList() ?? new List<PinnedThreadMessageRecord>();

        var alreadyPinned = list.Any(r => r.MessageId == effectiveId);
        // Re-pinning a message that is already pinned passes at the cap, because it only moves the
        // existing entry.
        if (!alreadyPinned && list.Count >= 3 && !replaceOldestIfAtLimit)
            return new DiscussPinActionResult(DiscussPinActionStatus.LimitReached, list.Count, null, null);

        DiscussDialogItem? d;
        lock (_collectionsSync)
            d = _allDialogs.FirstOrDefault(x => string.Equals(x.ThreadId, tid, StringComparison.OrdinalIgnoreCase));

        // Messages with no server id always take the local path.
        if (msg.Id > 0 && _auth.HasAnyToken && !_realtime.IsClientOffline)
        {
            var apiRes = await _api.PinThreadMessageAsync(
                    tid,
                    string.IsNullOrWhiteSpace(msg.ProjectFile) ? d?.ProjectFile ?? string.Empty : msg.ProjectFile,
                    string.IsNullOrWhiteSpace(msg.TaskId) ? d?.TaskId ?? string.Empty : msg.TaskId,
                    msg.Id,
                    replaceOldest: replaceOldestIfAtLimit)
                .ConfigureAwait(false);
            if (apiRes.Status == DiscussPinApiStatus.Success)
            {
                UpsertSystemMessageIntoCacheAndUi(tid, apiRes.SystemMessage);
                // The replaced message is looked up in the current pin list first, then in thread
                // history.
                var replaced = apiRes.ReplacedMessageId == null
                    ? null
                    : (list.FirstOrDefault(r => r.MessageId == apiRes.ReplacedMessageId.Value)?.Message
                       ?? FindHistoryMessageById(tid, apiRes.ReplacedMessageId.Value));
                ApplyServerPinnedMessages(tid, apiRes.PinnedMessages, apiRes.PinnedMessageIds, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                var total = GetPinnedCountForThread(tid);
                return new DiscussPinActionResult(
                    apiRes.ReplacedMessageId != null ? DiscussPinActionStatus.ReplacedOldest : DiscussPinActionStatus.Pinned,
                    total,
                    replaced);
            }
            if (apiRes.Status == DiscussPinApiStatus.LimitReached)
            {
                await RefreshThreadPinsFromServerAsync(tid).ConfigureAwait(false);
                var total = GetPinnedCountForThread(tid);
                // If the refresh leaves no local pins, the count falls back to the server's id
                // list, then to the local count.
                return new DiscussPinActionResult(DiscussPinActionStatus.LimitReached, total <= 0 ? (apiRes.PinnedMessageIds?.Count ?? list.Count) : total, null, apiRes.ErrorMessage);
            }
            if (apiRes.Status == DiscussPinApiStatus.Error)
                return new DiscussPinActionResult(DiscussPinActionStatus.Failed, list.Count, null, apiRes.ErrorMessage);
            // Any other status: fall back to the local pin.
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        DiscussMessageItem? replacedMessage = null;
        var next = new List<PinnedThreadMessageRecord>(list);
        // Removing the existing entry first makes a re-pin move the message to the end instead of
        // duplicating it.
        next.RemoveAll(r => r.MessageId == effectiveId);
        // Records are appended, so index 0 is the oldest: with pins [A,B,C] and replaceOldest,
        // pinning D gives [B,C,D] and reports A as replaced.
        if (next.Count >= 3)
        {
            if (!replaceOldestIfAtLimit)
                return new DiscussPinActionResult(DiscussPinActionStatus.LimitReached, next.Count, null, null);
            replacedMessage = next[0].Message;
            next.RemoveAt(0);
        }
        next.Add(new PinnedThreadMessageRecord(tid, effectiveId, now, msg));
        _pinnedMessages[ck] = next;
        var idSet = new HashSet<long>(next.Select(r => r.MessageId));
        var explicitTargets = next.Where(r => r.Message != null).Select(r => r.Message!).ToList();
        PostUi(() =>
        {
            // The UI callback runs later and does nothing if the user has switched to another
            // thread.
            if (!string.Equals(
                    TdStorageEngine.BuildThreadKey(_selectedThreadId),
                    TdStorageEngine.BuildThreadKey(tid),
                    StringComparison.OrdinalIgnoreCase))
                return;
            ApplyPinStatesForThreadOnUi(tid, idSet, explicitTargets);
            PinnedMessageChanged?.Invoke(this, tid);
        });
        await _storage.SetThreadPinnedMessagesAsync(tid, next).ConfigureAwait(false);
        // The notice is sent only for newly pinned messages in a known dialog, and its quick tag
        // carries the effective id.
        if (d != null && !alreadyPinned)
        {
            var quoteText = BuildPinSystemEventText(_auth.Username, msg, isUnpin: false);
            var quickTag = $"{PinQuickTagPrefix}{effectiveId}";
            await EnqueueOptimisticMessageAsync(
                    d,
                    "SYSTEM_EVENT",
                    quoteText,
                    null,
                    null,
                    0,
                    quickTag: quickTag)
                .ConfigureAwait(false);
        }

        // The returned count includes the new pin, at most three.
        return new DiscussPinActionResult(replacedMessage != null ? DiscussPinActionStatus.ReplacedOldest : DiscussPinActionStatus.Pinned, next.Count, replacedMessage);
    }
}
