/*
 * Holds one slash-command run for a thread: its start data and generation are fixed at creation,
 * while its phase, completion time and result or error text are changed later.
 */
using System;

namespace EVTAREL.Discuss.Services;

public sealed class SlashCommandRunState
{
    public required string ThreadId { get; init; }
    public required string Command { get; init; }
    public string CommandToken => "/" + Command;
    public SlashCommandRunPhase Phase { get; set; }
    public DateTime StartedUtc { get; init; }
    public DateTime? CompletedUtc { get; set; }
    public int Generation { get; init; }
    public string ResultFileName { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}
