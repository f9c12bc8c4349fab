/*
 * A call ringing on this desktop that has not been answered yet: who calls, about which project
 * task, voice or video, one-to-one or a group call. DiscussCallController holds it as
 * PendingIncomingCall and raises IncomingCallChanged with it (null when it stops ringing).
 */
namespace EVTAREL.Discuss.Models;

public sealed class IncomingCallState
{
    public string CallId { get; init; } = string.Empty;
    public string CallerUsername { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public bool IsVideo { get; init; }
    public bool IsGroupCall { get; init; }
    public DateTime ReceivedAtUtc { get; init; } = DateTime.UtcNow;
}
