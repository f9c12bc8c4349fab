/*
 * Holds one progress submission for a schedule task, storing the submitted progress as a fraction
 * next to current and planned progress and a status string, and turns that fraction into a whole
 * percent for display.
 */
using System;

namespace EVTAREL.Discuss.Models;

/// <summary>Progress submission for a schedule task.</summary>
public sealed class ScheduleProgressSubmissionSnapshot
{
    public int Id { get; init; }
    public string TaskId { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public string StatusDate { get; init; } = string.Empty;
    /// <summary>Fractional progress (0–1).</summary>
    public double Progress { get; init; }
    public double CurrentProgress { get; init; }
    public double PlannedProgress { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string SubmittedBy { get; init; } = string.Empty;

    /// <summary>
    /// Clamps to 0–1 before scaling, so out-of-range values show as 0 or 100; Math.Round rounds
    /// halves to even, so 0.375 gives 37.5 → 38 but 0.125 gives 12.5 → 12.
    /// </summary>
    public int ProposedPercent => (int)Math.Round(Math.Clamp(Progress, 0, 1) * 100d);
}
