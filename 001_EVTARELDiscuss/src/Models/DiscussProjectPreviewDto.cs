namespace EVTAREL.Discuss.Models;

/// <summary>Latest message preview for one project inside a department/team/client scope.</summary>
public sealed record DiscussProjectPreviewDto(
    string ThreadId,
    string TaskId,
    string TaskName,
    string Wbs,
    string Sender,
    string Content,
    string MessageType,
    long TimestampMs,
    bool IsSelf,
    int UnreadCount);
