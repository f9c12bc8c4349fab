namespace EVTAREL.Discuss.Models;

/// <summary>One pinned message keyed by thread for the client notification banner.</summary>
public sealed record PinnedThreadMessageRecord(
    string ThreadId,
    long MessageId,
    long PinnedAtMs,
    DiscussMessageItem Message);
