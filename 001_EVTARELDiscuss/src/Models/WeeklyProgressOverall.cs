/*
 * Carries the overall project's planned and actual percent, status, day offsets, weekly gain and
 * task counts for the dashboard header, and turns them into ready-made strings and bar fractions.
 * Status flags come from a case-insensitive comparison of Status, and the headline, pill and
 * summary texts read those flags together with the raw numbers. Increment formatting goes through
 * WeeklyIncrementBasis.FormatDelta and the delay tooltip through WeeklyProgressDelayTooltip.Build,
 * so the same wording rules apply across models.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Overall project weekly variance for the Weekly Progress dashboard header.
/// </summary>
public sealed class WeeklyProgressOverall
{
    public string Name { get; init; } = string.Empty;
    public string PlannedFinishDate { get; init; } = string.Empty;
    public string PlannedFinishDisplay { get; init; } = string.Empty;
    public double PlannedPct { get; init; }

    /// <summary>
    /// Display/implied percentage. Authoritative CLI/status value is ActualPctExact;
    /// when present the dashboard should show ActualPctExact instead of this rounded value.
    /// </summary>
    public double ActualPct { get; init; }

    /// <summary>Authoritative unrounded cumulative actual % for the selected week.</summary>
    public double? ActualPctExact { get; init; }

    /// <summary>Authoritative unrounded cumulative actual % for the previous status week.</summary>
    public double? PrevActualPctExact { get; init; }
    public double VariancePct { get; init; }

    /// <summary>
    /// Canonical status label: ahead | ontime | delay.
    /// Display text (e.g. "On Track") is derived in the frontend.
    /// </summary>
    public string Status { get; init; } = "ontime";

    public bool IsDelay => string.Equals(Status, "delay", StringComparison.OrdinalIgnoreCase);
    public bool IsAhead => string.Equals(Status, "ahead", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// On track is whatever is neither delay nor ahead, so an unrecognised or blank Status also
    /// counts as on track.
    /// </summary>
    public bool IsOnTrack => !IsDelay && !IsAhead;

    /// <summary>Weighted delay vs baseline; positive = late.</summary>
    public int? AheadDelayDays { get; init; }

    public int? CalendarAheadDelayDays { get; init; }
    public int DaysPastPlannedFinish { get; init; }

    /// <summary>Authoritative implied weekly % increment for cumulative ahead/behind calculations.</summary>
    public double WeeklyIncrementPct { get; init; }

    /// <summary>Authoritative cumulative-week span represented by WeeklyIncrementPct.</summary>
    public int IncrementPeriodWeeks { get; init; } = 1;

    /// <summary>Optional reconciliation text explaining why the displayed increment is not last-week Text4-only.</summary>
    public string IncrementBasisTooltip { get; init; } = string.Empty;

    /// <summary>True when this week gained ≥0.005% actual progress.</summary>
    public bool HasWeeklyIncrement => WeeklyIncrementPct >= WeeklyIncrementBasis.VisibleIncrementThreshold;

    /// <summary>
    /// Compact new-% pill: "+0.25% this wk" or "+0.25% / 2 wk". The period suffix distinguishes weekly
    /// increments from cumulative multi-week increments.
    /// </summary>
    public string WeeklyIncrementPillText
    {
        get
        {
            if (!HasWeeklyIncrement) return string.Empty;
            // Example: WeeklyIncrementPct 0.42 with IncrementPeriodWeeks 1 gives "+0.4% this wk".
            // With 2 weeks the suffix is replaced, giving "+0.4% / 2 wk".
            return WeeklyIncrementBasis.FormatDelta(WeeklyIncrementPct, IncrementPeriodWeeks, "this wk");
        }
    }

    /// <summary>
    /// Formats ActualPctExact when present, otherwise the rounded ActualPct, to one decimal.
    /// </summary>
    public string ActualPctText => (ActualPctExact ?? ActualPct).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    public string PlannedPctText => PlannedPct.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>Task counts rendered under the bars.</summary>
    public int IncrementTaskCount { get; init; }
    public int OverdueTaskCount { get; init; }
    public int DelayedTaskCount { get; init; }
    public int DurationDays { get; init; }

    /// <summary>e.g. "5 ↑ 2 wk · 3 overdue", or "30d total" when there is nothing else to report.</summary>
    public string ActivitySummaryText
    {
        get
        {
            var parts = new List<string>(2);
            if (IncrementTaskCount > 0)
            {
                parts.Add(IncrementPeriodWeeks <= 1
                    ? $"{IncrementTaskCount} ↑ wk"
                    : $"{IncrementTaskCount} ↑ {IncrementPeriodWeeks} wk");
            }
            // Overdue and delayed counts are summed and both reported under the word "overdue": 2
            // overdue plus 1 delayed shows "3 overdue".
            var trouble = OverdueTaskCount + DelayedTaskCount;
            if (trouble > 0)
                parts.Add($"{trouble} overdue");
            // The total duration is shown only when neither the increment count nor the trouble
            // count is present. With everything zero the result is an empty string.
            if (parts.Count == 0 && DurationDays > 0)
                parts.Add($"{DurationDays}d total");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Headline variance text. On track with no variance: "✓ On Track".
    /// Ahead/Delay: "▲ +3.0% Ahead" / "▼ 0.0% Delay".
    /// Embeds the calendar-delay badge (" · +2d") directly so one element carries the cue.
    /// </summary>
    public string VarianceHeadlineText
    {
        get
        {
            int days = AheadDelayDays ?? 0;
            // The plain on-track text needs all three conditions: no ahead/delay status, no day
            // offset (null counts as 0) and a variance within ±0.05%.
            if (IsOnTrack && days == 0 && Math.Abs(VariancePct) < 0.05)
                return "✓ On Track";

            // Only variances above 0.05% get an explicit "+" sign.
            string vp = VariancePct > 0.05
                ? "+" + VariancePct.ToString("0.0", CultureInfo.InvariantCulture) + "%"
                : VariancePct.ToString("0.0", CultureInfo.InvariantCulture) + "%";

            string extra = string.Empty;
            // A null or zero day offset adds nothing. Positive days get an explicit plus, and
            // negative days keep their own minus sign.
            if (AheadDelayDays.HasValue && AheadDelayDays.Value != 0)
                extra = AheadDelayDays.Value > 0
                    ? " · +" + AheadDelayDays.Value.ToString(CultureInfo.InvariantCulture) + "d"
                    : " · " + AheadDelayDays.Value.ToString(CultureInfo.InvariantCulture) + "d";

            // Example: Status "delay", VariancePct -1.23 and AheadDelayDays 4 give "▼ -1.2% · +4d
            // Delay". An unrecognised status with a variance returns just the number and badge,
            // with no arrow or word.
            if (IsAhead) return "▲ " + vp + extra + " Ahead";
            if (IsDelay) return "▼ " + vp + extra + " Delay";
            return vp + extra;
        }
    }

    public string DelayTooltip => WeeklyProgressDelayTooltip.Build(
        IsDelay, AheadDelayDays, CalendarAheadDelayDays, DaysPastPlannedFinish, PlannedFinishDisplay);

    /// <summary>Fill fraction for the planned bar (0–1).</summary>
    public double PlannedBarRatio => Math.Clamp(PlannedPct / 100.0, 0, 1);

    /// <summary>Fill fraction for the actual bar (0–1).</summary>
    public double ActualBarRatio => Math.Clamp(ActualPct / 100.0, 0, 1);
}
