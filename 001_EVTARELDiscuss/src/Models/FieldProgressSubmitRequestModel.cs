/*
 * Carries one field progress update for a schedule task. It holds the task's identifiers, a status
 * date as text, whole-number new, current and planned percents, delay details, an optional photo
 * reference and two switches for where the update goes.
 */
namespace EVTAREL.Discuss.Models;

public sealed class FieldProgressSubmitRequestModel
{
    public string ProjectFile { get; init; } = string.Empty;
    public string TaskId { get; init; } = string.Empty;
    public string RowTaskId { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string StatusDateIso { get; init; } = string.Empty;
    public int NewPercent { get; init; }
    public int CurrentPercent { get; init; }
    public int PlannedPercent { get; init; }
    public string Notes { get; init; } = string.Empty;
    /// <summary>The percent the card showed before (Today's tasks), the percent the edit started from, and who submits.</summary>
    public int PreviousPercent { get; init; }
    public int StartPct { get; init; }
    public string SubmittedBy { get; init; } = string.Empty;
    /// <summary>The task's planned dates (yyyy-MM-dd) and whether this is the automatic monthly update.</summary>
    public string PlannedStartDate { get; init; } = string.Empty;
    public string PlannedFinishDate { get; init; } = string.Empty;
    public bool IsAutomaticMonthlyUpdate { get; init; }
    public string DelayCategory { get; init; } = string.Empty;
    public string DelayReason { get; init; } = string.Empty;
    public string PhotoEvidenceUri { get; init; } = string.Empty;
    public bool ApplyToMsProject { get; init; }
    /// <summary>
    /// Defaults to true, so a request that leaves it unset asks for a chat summary, while
    /// ApplyToMsProject defaults to false.
    /// </summary>
    public bool PostSummaryToChat { get; init; } = true;
}
