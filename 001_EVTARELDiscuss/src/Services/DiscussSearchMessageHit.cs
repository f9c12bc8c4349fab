using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

/// <summary>One message found by search, with the thread context needed to open it.</summary>
public sealed class DiscussSearchMessageHit
{
    public DiscussMessageItem Message { get; set; } = new();
    public string ProjectFile { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string Wbs { get; set; } = string.Empty;
    public string PeerName { get; set; } = string.Empty;
    public bool IsDirectMessage { get; set; }
    public string MatchedTranslatedText { get; set; } = string.Empty;
}
