/*
 * Where the message list is scrolled, as the window's scroll decisions need it: whether the view is
 * pinned to the newest message, whether the user scrolled up into history by hand, whether a
 * detached historical slice is shown, which thread it follows, and which incoming messages arrived
 * while the user was reading history (they are not scrolled to; the floating button counts them).
 */
namespace EVTAREL.Discuss.Models;

public sealed class ChatScrollTracker
{
    /// <summary>Closer than this to the bottom still counts as at the bottom.</summary>
    public const double PinnedThresholdPx = 24;

    private readonly HashSet<long> _unseenIncomingIds = new();

    public string? ActiveThreadId { get; private set; }
    public bool IsPinnedToBottom { get; private set; } = true;
    public bool HasManualHistoryScroll { get; private set; }
    public bool IsViewingHistoricalSlice { get; set; }
    public int UnseenIncomingCount => _unseenIncomingIds.Count;

    /// <summary>A new thread starts at its bottom with nothing unseen.</summary>
    public void ResetForThread(string? threadId)
    {
        ActiveThreadId = threadId;
        IsPinnedToBottom = true;
        HasManualHistoryScroll = false;
        IsViewingHistoricalSlice = false;
        _unseenIncomingIds.Clear();
    }

    /// <summary>
    /// After a scroll: pinnedHint 1 or -1 says it outright; 0 means work it out from the distance to
    /// the bottom, where content growing under a pinned view keeps it pinned.
    /// </summary>
    public void UpdateViewportMetrics(double scrollableHeight, double verticalOffset, double extentHeightChange, int pinnedHint)
    {
        bool pinned = pinnedHint switch
        {
            > 0 => true,
            < 0 => false,
            _ => scrollableHeight - verticalOffset <= PinnedThresholdPx || (IsPinnedToBottom && extentHeightChange > 0 && !HasManualHistoryScroll)
        };
        if (pinned) MarkScrolledToBottom();
        else IsPinnedToBottom = false;
    }

    /// <summary>The user (or a jump) moved up into history: new messages no longer pull the view down.</summary>
    public void MarkUnpinnedForHistoryNavigation(double distanceFromBottom = double.NaN)
    {
        if (!double.IsNaN(distanceFromBottom) && distanceFromBottom <= PinnedThresholdPx) return;
        IsPinnedToBottom = false;
        HasManualHistoryScroll = true;
    }

    /// <summary>At the newest message: everything is seen.</summary>
    public void MarkScrolledToBottom()
    {
        IsPinnedToBottom = true;
        HasManualHistoryScroll = false;
        _unseenIncomingIds.Clear();
    }

    /// <summary>
    /// New rows at the bottom: true when the view should follow them (an own message, or the view is
    /// pinned and not held); otherwise the others' messages are counted as unseen.
    /// </summary>
    public bool OnIncomingMessages(IReadOnlyList<DiscussMessageItem> additions, bool suppressAutoScroll)
    {
        if (additions == null || additions.Count == 0) return false;
        if (!suppressAutoScroll && (additions.Any(m => m.IsOwnMessage) || (IsPinnedToBottom && !HasManualHistoryScroll && !IsViewingHistoricalSlice)))
            return true;
        foreach (var m in additions.Where(m => !m.IsOwnMessage && m.Id > 0)) _unseenIncomingIds.Add(m.Id);
        return false;
    }

    /// <summary>Deleted messages no longer count as unseen.</summary>
    public void RemoveDeletedMessageIds(IEnumerable<long> ids)
    {
        foreach (var id in ids ?? Enumerable.Empty<long>()) _unseenIncomingIds.Remove(id);
    }
}
