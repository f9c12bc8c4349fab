/*
 * Plain data shapes for the daily work plan. A day snapshot bundles aggregate metrics, a short PPC
 * trend, an optional top blocker and one item per planned task. An upsert request carries one
 * task's plan edits, and an export result describes a produced report file. Every property is
 * init-only, so instances are built whole and not changed afterwards, and string and list members
 * start as empty values rather than null.
 */
using System.Collections.Generic;

namespace EVTAREL.Discuss.Models;

/// <summary>Per-task daily work plan row with plan/actual outcome for PPC.</summary>
public sealed class DailyWorkPlanItemSnapshot
{
    public int Id { get; init; }
    public string TaskId { get; init; } = string.Empty;
    public string RowTaskId { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string ParentSummaryName { get; init; } = string.Empty;

    public int StartPct { get; init; }
    /// <summary>
    /// Defaults to 100, so an item built without a target is read as planned to finish; the task
    /// card model uses the same default for its plan target.
    /// </summary>
    public int TargetPct { get; init; } = 100;
    public int SchedulePlannedPct { get; init; }
    public int ActualPct { get; init; }
    public int EveningActualPct { get; init; }
    public int PlannedGainPct { get; init; }
    public int ActualGainPct { get; init; }
    public int VarianceVsTargetPct { get; init; }

    /// <summary>
    /// Outcome: <c>hit</c>, <c>partial</c>, <c>missed</c>, or <c>pending</c>.
    /// </summary>
    public string Outcome { get; init; } = "missed";

    /// <summary>
    /// The defaults pair a missed outcome with a Pending label, which is the same pairing the task
    /// card chip shows for a missed outcome before the evening phase.
    /// </summary>
    public string OutcomeLabel { get; init; } = "Pending";
    public bool IsOverdueAtPlan { get; init; }
    public int DaysOverdueAtPlan { get; init; }
    public string PlannedNote { get; init; } = string.Empty;
    public string EveningNote { get; init; } = string.Empty;
    public string VarianceReason { get; init; } = string.Empty;
    public string CarriedFromDate { get; init; } = string.Empty;
    public int SortOrder { get; init; }
    public string PlannedBy { get; init; } = string.Empty;
    public string UpdatedBy { get; init; } = string.Empty;
}

/// <summary>Aggregated Plan/Act metrics for one day.</summary>
public sealed class DailyWorkPlanMetrics
{
    public int PlannedCount { get; init; }

    public int HitCount { get; init; }
    public int PartialCount { get; init; }
    public int MissedCount { get; init; }

    /// <summary>Percent plan complete (PPC).</summary>
    public double PpcPct { get; init; }

    public double AvgPlannedGainPct { get; init; }
    public double AvgActualGainPct { get; init; }
    public int OverdueCount { get; init; }
    public int CarriedCount { get; init; }
}

/// <summary>
/// One day's point in the recent PPC trend, carrying the raw planned and hit counts alongside the
/// percentage so both can be shown.
/// </summary>
public sealed class DailyPpcTrendPoint
{
    public string PlanDate { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int PlannedCount { get; init; }
    public int HitCount { get; init; }
    public double PpcPct { get; init; }
}

/// <summary>
/// A variance reason and a count; the day snapshot holds this as a nullable property, so having no
/// blocker is null rather than an empty reason.
/// </summary>
public sealed class DailyTopBlocker
{
    public string Reason { get; init; } = string.Empty;
    public int Count { get; init; }
}

public sealed class DailyWorkPlanSnapshot
{
    /// <summary>
    /// Id and ProjectId are nullable, so a snapshot can exist and be passed around without either
    /// value.
    /// </summary>
    public int? Id { get; init; }
    public int? ProjectId { get; init; }
    public string ProjectName { get; init; } = string.Empty;
    public string ProjectScopeKey { get; init; } = string.Empty;
    public string ScheduleFile { get; init; } = string.Empty;
    public string PlanDate { get; init; } = string.Empty;
    public string PlanDateDisplay { get; init; } = string.Empty;
    /// <summary>morning | evening</summary>
    public string Phase { get; init; } = "morning";
    public string SummaryNotes { get; init; } = string.Empty;
    public string YesterdayPlanDate { get; init; } = string.Empty;
    public int YesterdayCarryoverCount { get; init; }
    /// <summary>
    /// Metrics, trend and items start as empty instances rather than null, so readers can take
    /// counts and iterate without null checks unless a caller explicitly sets null.
    /// </summary>
    public DailyWorkPlanMetrics Metrics { get; init; } = new();
    public List<DailyPpcTrendPoint> RecentPpcTrend { get; init; } = [];
    public DailyTopBlocker? TopBlocker { get; init; }
    public List<DailyWorkPlanItemSnapshot> Items { get; init; } = [];
}

/// <summary>
/// One task's plan edits. The nullable percentages and notes let a request leave a value unset,
/// which is distinct from sending zero or an empty note; the non-null strings identify and label
/// the task.
/// </summary>
public sealed class DailyPlanUpsertItemRequest
{
    public string TaskId { get; init; } = string.Empty;
    public string RowTaskId { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    public string ParentSummaryName { get; init; } = string.Empty;
    public string DateRange { get; init; } = string.Empty;
    public int? StartPct { get; init; }
    public int? TargetPct { get; init; }
    public int? SchedulePlannedPct { get; init; }
    public int? CurrentActualPct { get; init; }
    public bool IsOverdue { get; init; }
    public int DaysOverdue { get; init; }
    public string? PlannedNote { get; init; }
    public string? EveningNote { get; init; }
    public string? VarianceReason { get; init; }
    public bool PreserveStartPct { get; init; } = true;
}

/// <summary>
/// Format, FileName and FileSizeBytes describe the produced file, ErrorMessage carries text for a
/// failed export, and Message and Plan are optional and may be null.
/// </summary>
public sealed class DailyPlanExportResult
{
    public bool Success { get; init; }
    public string Format { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public DiscussMessageItem? Message { get; init; }
    public DailyWorkPlanSnapshot? Plan { get; init; }
}
