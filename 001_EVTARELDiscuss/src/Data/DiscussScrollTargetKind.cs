/*
 * The two places a discussion view can scroll to: the bottom or the unread divider.
 */
namespace EVTAREL.Discuss.Data;

public enum DiscussScrollTargetKind
{
    Bottom,
    UnreadDivider
}
