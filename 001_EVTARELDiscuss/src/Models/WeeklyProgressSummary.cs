/*
 * Holds the read-only data for S-curve charts. Each WeeklyProgressSCurveScope carries one
 * roll-up's planned, actual and variance figures, its status, an ordered list of
 * WeeklyProgressSCurvePoint checkpoints and an optional WeeklyProgressEstimatedCompletion
 * forecast. Values are set once through init accessors, and the computed properties only turn them
 * into display text or status flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EVTAREL.Discuss.Models;

/// <summary>One weekly status checkpoint on the planned vs actual S-curve.</summary>
public sealed class WeeklyProgressSCurvePoint
{
    /// <summary>Macro week index from schedule start (CLI weekOf(anchor=schedStart)).</summary>
    public int WeekNumber { get; init; }

    public string Label { get; init; } = string.Empty;
    public string Date { get; init; } = string.Empty;
    public string DateDisplay { get; init; } = string.Empty;

    /// <summary>Cumulative planned % complete at this checkpoint.</summary>
    public double PlannedPct { get; init; }

    /// <summary>Cumulative actual % complete — <c>null</c> for unstarted planned checkpoints.</summary>
    public double? ActualPct { get; init; }

    /// <summary>Planned % added during the preceding status week.</summary>
    public double PlannedIncrementPct { get; init; }

    /// <summary>Actual % added during the preceding status week — <c>null</c> before this checkpoint has work.</summary>
    public double? ActualIncrementPct { get; init; }

    /// <summary>Weighted lag in calendar days vs the plan at this checkpoint.</summary>
    public int? AheadDelayDays { get; init; }

    /// <summary>
    /// Falls back to a week tag when no label was supplied. The tag is built with invariant culture
    /// so its digits never localize: an empty Label with WeekNumber 7 shows "W7".
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Label) ? string.Create(CultureInfo.InvariantCulture, $"W{WeekNumber}") : Label;

    public string Source { get; init; } = "schedule";
}

/// <summary>Summary-task roll-up curve for action-page charts (CLI OUTLINE scopes).</summary>
public sealed class WeeklyProgressSCurveScope
{
    /// <summary>
    /// With these defaults, a scope created without a Key or Name reads as the overall project.
    /// </summary>
    public string Key { get; init; } = "OVERALL";
    public string Name { get; init; } = "Overall Project";
    public string Wbs { get; init; } = string.Empty;
    public int OutlineLevel { get; init; }
    public double PlannedPct { get; init; }
    public double ActualPct { get; init; }
    public double VariancePct { get; init; }
    public string Status { get; init; } = "ontime";
    public int? AheadDelayDays { get; init; }
    public int? CalendarAheadDelayDays { get; init; }
    public int DaysPastPlannedFinish { get; init; }
    public double WeeklyIncrementPct { get; init; }
    public int StatusWeekIndex { get; init; }
    public int SacWeekIndex { get; init; }
    public bool IsCompleted { get; init; }
    public string PlannedStartDate { get; init; } = string.Empty;
    public string PlannedStartDisplay { get; init; } = string.Empty;
    public string PlannedFinishDate { get; init; } = string.Empty;
    public string PlannedFinishDisplay { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty array rather than null, so callers can enumerate Points without a null
    /// check when no checkpoints were set.
    /// </summary>
    public IReadOnlyList<WeeklyProgressSCurvePoint> Points { get; init; } = Array.Empty<WeeklyProgressSCurvePoint>();
    public WeeklyProgressEstimatedCompletion? EstimatedCompletion { get; init; }

    /// <summary>
    /// Status is compared case-insensitively. Any value other than "delay" or "ahead", including
    /// the "ontime" default, leaves both flags false.
    /// </summary>
    public bool IsDelay => string.Equals(Status, "delay", StringComparison.OrdinalIgnoreCase);
    public bool IsAhead => string.Equals(Status, "ahead", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefixes the WBS code only when one exists: Wbs "1.2" with Name "Design" gives "1.2 Design",
    /// while a blank Wbs gives just "Design".
    /// </summary>
    public string PillLabel => string.IsNullOrWhiteSpace(Wbs) ? Name : $"{Wbs} {Name}";
}
