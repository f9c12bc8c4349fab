/*
 * Display models for the weekly progress views: a history point per weekly report, a schedule
 * revision entry, an outline-level choice and a scoped progress row. All are init-only objects
 * whose computed properties turn stored percentages, status strings and day offsets into pill
 * text, tooltips and bar fill ratios. History points and scope items follow the same variance,
 * delay and increment rules; delay tooltips come from WeeklyProgressDelayTooltip and delta text
 * from WeeklyIncrementBasis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// One point of the weekly S-curve history. Every property is init-only, so a change such as a new
/// selection needs a new instance.
/// </summary>
public sealed class WeeklyProgressHistoryPoint
{
    public int WeekNumber { get; init; }

    public string WeekLabel { get; init; } = string.Empty;

    public string Date { get; init; } = string.Empty;

    public string DateDisplay { get; init; } = string.Empty;

    /// <summary>Previous weekly report date (for weekly delta tooltip).</summary>
    public string PrevDateDisplay { get; init; } = string.Empty;

    /// <summary>How many most recent weekly reports this increment covers (1–4).</summary>
    public int IncrementPeriodWeeks { get; init; } = 1;

    public string PlannedFinishDate { get; init; } = string.Empty;

    public string PlannedFinishDisplay { get; init; } = string.Empty;

    /// <summary>
    /// Compared case-insensitively with delay and ahead; any other value, including the default,
    /// reads as on track.
    /// </summary>
    public string Status { get; init; } = "ontime";

    /// <summary>
    /// Only the value recorded, in any letter case, makes IsRecordedSnapshot true.
    /// </summary>
    public string Source { get; init; } = "schedule";

    public double PlannedPct { get; init; }

    public double ActualPct { get; init; }

    /// <summary>Unrounded S-curve actual used for overlap/bar segments.</summary>
    public double? ActualPctExact { get; init; }

    /// <summary>Previous point actual on S-curve (before this report) for weekly delta math.</summary>
    public double? PrevActualPctExact { get; init; }

    public double VariancePct { get; init; }

    /// <summary>
    /// Shown with a plus when positive and as-is when negative; the delay tooltip uses only its
    /// magnitude.
    /// </summary>
    public int? AheadDelayDays { get; init; }

    /// <summary>Days actual curve is short vs planned (calendar); null = same as steps delay.</summary>
    public int? CalendarAheadDelayDays { get; init; }

    /// <summary>
    /// Any positive value is enough to make the delay tooltip appear.
    /// </summary>
    public int DaysPastPlannedFinish { get; init; }

    public double WeeklyIncrementPct { get; init; }

    public bool IsSelected { get; init; }

    public bool IsDelay => string.Equals(Status, "delay", StringComparison.OrdinalIgnoreCase);

    public bool IsAhead => string.Equals(Status, "ahead", StringComparison.OrdinalIgnoreCase);

    public bool IsOnTrack => !IsDelay && !IsAhead;

    public bool IsRecordedSnapshot => string.Equals(Source, "recorded", StringComparison.OrdinalIgnoreCase);

    public string MetricsLineText =>
        string.Create(CultureInfo.InvariantCulture, $"P {PlannedPct:0.0}%  ·  A {ActualPct:0.0}%");

    public string VariancePillText
    {
        get
        {
            // On Track needs a status that is neither delay nor ahead, a zero or missing day
            // offset, and a variance under 0.05 in magnitude. Otherwise the variance prints with
            // one decimal and gets a plus only above 0.05, so 0.03 in delay status prints 0.0%.
            var planActual = IsOnTrack && AheadDelayDays.GetValueOrDefault() == 0 && Math.Abs(VariancePct) < 0.05
                ? "On Track"
                : VariancePct > 0.05
                    ? "+" + VariancePct.ToString("0.0", CultureInfo.InvariantCulture) + "%"
                    : VariancePct.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            // A nonzero day offset is appended to the pill: variance -2.5 with -4 days gives -2.5%
            // · -4d.
            if (AheadDelayDays.HasValue && AheadDelayDays.Value != 0)
            {
                var delayLabel = AheadDelayDays.Value > 0
                    ? "+" + AheadDelayDays.Value.ToString(CultureInfo.InvariantCulture) + "d"
                    : AheadDelayDays.Value.ToString(CultureInfo.InvariantCulture) + "d";
                return planActual + " · " + delayLabel;
            }

            return planActual;
        }
    }

    /// <summary>
    /// Increments under 0.005 would show as 0.00, so they count as no change; zero and negative
    /// increments also hide the delta text and the tooltip.
    /// </summary>
    public bool HasPositiveDelta => WeeklyIncrementPct >= WeeklyIncrementBasis.VisibleIncrementThreshold;

    public string? DelayTooltip => WeeklyProgressDelayTooltip.Build(
        IsDelay,
        AheadDelayDays,
        CalendarAheadDelayDays,
        DaysPastPlannedFinish,
        PlannedFinishDisplay);

    public string WeeklyDeltaText
    {
        get
        {
            if (!HasPositiveDelta)
            {
                return string.Empty;
            }

            return WeeklyIncrementBasis.FormatDelta(WeeklyIncrementPct, IncrementPeriodWeeks, "wk");
        }
    }

    public string IncrementTooltip
    {
        get
        {
            if (!HasPositiveDelta)
            {
                return string.Empty;
            }

            // The detailed form needs both exact actuals: 41.2 then 43.75 starts with 41.20% →
            // 43.75% and then the increment. Without them, the tooltip falls back to a plain
            // sentence, or to empty when no previous date is known.
            if (PrevActualPctExact.HasValue && ActualPctExact.HasValue)
            {
                var tip = new System.Text.StringBuilder(
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"{PrevActualPctExact.Value:0.00}% → {ActualPctExact.Value:0.00}% (+{WeeklyIncrementBasis.FormatSmartNumber(WeeklyIncrementPct)}%)"));
                if (!string.IsNullOrWhiteSpace(PrevDateDisplay))
                {
                    tip.Append($" · vs {PrevDateDisplay}");
                }

                // The period length is added only when the increment spans more than one report.
                if (IncrementPeriodWeeks > 1)
                {
                    tip.Append(string.Create(CultureInfo.InvariantCulture, $" ({IncrementPeriodWeeks} weeks)"));
                }

                return tip.ToString();
            }

            return string.IsNullOrWhiteSpace(PrevDateDisplay) ? string.Empty : $"Progress gained vs {PrevDateDisplay}";
        }
    }

    /// <summary>
    /// The ratio is clamped to 0–1, so values above 100 or below 0 cannot overflow or invert the
    /// bar: 120 gives 1.
    /// </summary>
    public double PlannedBarRatio => Math.Clamp(PlannedPct / 100d, 0d, 1d);

    public double ActualBarRatio => Math.Clamp(ActualPct / 100d, 0d, 1d);
}

/// <summary>
/// One schedule revision shown in a picker. PlannedPct is carried but never used in the label.
/// </summary>
public sealed class WeeklyProgressRevisionItem
{
    public int Id { get; init; }

    public int RevNumber { get; init; }

    public string RevCode { get; init; } = "REV 0";

    public string StatusDate { get; init; } = string.Empty;

    public string StatusDateDisplay { get; init; } = string.Empty;

    public double? PlannedPct { get; init; }

    public double? ActualPct { get; init; }

    public bool IsActive { get; init; }

    public bool IsBaseline { get; init; }

    public bool IsSelected { get; init; }

    /// <summary>
    /// Joins the code, date, actual and Active flag with dots, skipping a blank date and a missing
    /// actual: REV 2 · A 35.0% · Active.
    /// </summary>
    public string SummaryLabel
    {
        get
        {
            var parts = new List<string> { RevCode };
            if (!string.IsNullOrWhiteSpace(StatusDateDisplay))
            {
                parts.Add(StatusDateDisplay);
            }

            if (ActualPct.HasValue)
            {
                parts.Add(string.Create(CultureInfo.InvariantCulture, $"A {ActualPct.Value:0.0}%"));
            }

            if (IsActive)
            {
                parts.Add("Active");
            }

            return string.Join(" · ", parts);
        }
    }
}

public sealed class WeeklyProgressOutlineLevelOption
{
    public int Level { get; init; }

    public int ScopeCount { get; init; }

    public bool IsSelected { get; init; }

    /// <summary>
    /// Level 3 with 12 scopes gives L3 · 12.
    /// </summary>
    public string Label => $"L{Level} · {ScopeCount}";
}

/// <summary>
/// A progress row for one scoped task. Its status, variance pill, delay tooltip, delta and bar
/// rules match WeeklyProgressHistoryPoint exactly.
/// </summary>
public sealed class WeeklyProgressScopeItem
{
    public int TaskId { get; init; }

    public string Key { get; init; } = string.Empty;

    public string Wbs { get; init; } = string.Empty;

    public string OutlineNumber { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public int OutlineLevel { get; init; }

    public string PlannedFinishDate { get; init; } = string.Empty;

    public string PlannedFinishDisplay { get; init; } = string.Empty;

    public string Status { get; init; } = "ontime";

    public int IncrementPeriodWeeks { get; init; } = 1;

    /// <summary>
    /// Stored as given rather than derived; unlike history points, there is no tooltip computed
    /// here from the exact actuals.
    /// </summary>
    public string IncrementBasisTooltip { get; init; } = string.Empty;

    public double PlannedPct { get; init; }

    public double ActualPct { get; init; }

    /// <summary>Unrounded scoped S-curve actual (technical checks / bar fills).</summary>
    public double? ActualPctExact { get; init; }

    /// <summary>Previous point scoped actual on S-curve for weekly delta.</summary>
    public double? PrevActualPctExact { get; init; }

    public double VariancePct { get; init; }

    public int? AheadDelayDays { get; init; }

    /// <summary>Days scoped actual curve is short vs planned (calendar); null = same as steps delay.</summary>
    public int? CalendarAheadDelayDays { get; init; }

    public int DaysPastPlannedFinish { get; init; }

    public double WeeklyIncrementPct { get; init; }

    public int LeafCount { get; init; }

    public bool HasWbsBadge => !string.IsNullOrWhiteSpace(Wbs);

    /// <summary>
    /// Blank or whitespace WBS yields empty text; otherwise the value is trimmed.
    /// </summary>
    public string WbsBadgeText
    {
        get
        {
            if (!HasWbsBadge)
            {
                return string.Empty;
            }

            return Wbs.Trim();
        }
    }

    public string MetricsLineText =>
        string.Create(CultureInfo.InvariantCulture, $"P {PlannedPct:0.0}%  ·  A {ActualPct:0.0}%");

    public bool IsDelay => string.Equals(Status, "delay", StringComparison.OrdinalIgnoreCase);

    public bool IsAhead => string.Equals(Status, "ahead", StringComparison.OrdinalIgnoreCase);

    public bool IsOnTrack => !IsDelay && !IsAhead;

    public string VariancePillText
    {
        get
        {
            // Same thresholds as the history point: only a status that is neither delay nor ahead,
            // with no day offset and a variance under 0.05 in magnitude, reads On Track.
            var planActual = IsOnTrack && AheadDelayDays.GetValueOrDefault() == 0 && Math.Abs(VariancePct) < 0.05
                ? "On Track"
                : VariancePct > 0.05
                    ? "+" + VariancePct.ToString("0.0", CultureInfo.InvariantCulture) + "%"
                    : VariancePct.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            if (AheadDelayDays.HasValue && AheadDelayDays.Value != 0)
            {
                var delayLabel = AheadDelayDays.Value > 0
                    ? "+" + AheadDelayDays.Value.ToString(CultureInfo.InvariantCulture) + "d"
                    : AheadDelayDays.Value.ToString(CultureInfo.InvariantCulture) + "d";
                return planActual + " · " + delayLabel;
            }

            return planActual;
        }
    }

    public string? DelayTooltip => WeeklyProgressDelayTooltip.Build(
        IsDelay,
        AheadDelayDays,
        CalendarAheadDelayDays,
        DaysPastPlannedFinish,
        PlannedFinishDisplay);

    /// <summary>
    /// Same 0.005 cut-off as history points, so tiny or negative increments show no delta.
    /// </summary>
    public bool HasPositiveDelta => WeeklyIncrementPct >= WeeklyIncrementBasis.VisibleIncrementThreshold;

    public string WeeklyDeltaText
    {
        get
        {
            if (!HasPositiveDelta)
            {
                return string.Empty;
            }

            return WeeklyIncrementBasis.FormatDelta(WeeklyIncrementPct, IncrementPeriodWeeks, "wk");
        }
    }

    /// <summary>
    /// Clamped to 0–1 so the bars stay within their track.
    /// </summary>
    public double PlannedBarRatio => Math.Clamp(PlannedPct / 100d, 0d, 1d);

    public double ActualBarRatio => Math.Clamp(ActualPct / 100d, 0d, 1d);
}
