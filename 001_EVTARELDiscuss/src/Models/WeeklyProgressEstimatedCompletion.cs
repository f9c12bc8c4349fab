/*
 * Holds one finish forecast and turns it into the pills, summary lines and tooltip of the
 * Estimated Completion card. The date, day-delta and status fields serve both forecast modes. The
 * P10–P90 dates and on-time probability are read only when present, each gated by its own Has…
 * check, so heuristic results render without them. SPI(t) text depends on CompositeSpiT being
 * positive and on Trend, and DetailedTooltip stitches the other display properties together in a
 * fixed order.
 */
using System;
using System.Globalization;
using System.Text;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Estimated Completion KPI. When <see cref="IsProbabilistic"/> is set, dates and the
/// day delay come from the probabilistic engine (P10/P50/P80/P90 band and
/// on-time probability); otherwise the heuristic SPI(t) model is used. The composite
/// SPI(t) and RiskLevel are shown in both modes.
/// </summary>
public sealed class WeeklyProgressEstimatedCompletion
{
    /// <summary>Calendar-day delay vs original planned finish (+ late / - early).</summary>
    public int DelayDays { get; init; }

    /// <summary>ISO date the CLI reports as the estimated finish (yyyy-MM-dd).</summary>
    public string Date { get; init; } = string.Empty;

    /// <summary>Pretty printed estimated finish (e.g. "June 10, 2026").</summary>
    public string DateDisplay { get; init; } = string.Empty;

    /// <summary>ISO forecast finish (calendarized), used for chart overlays.</summary>
    public string ForecastFinishDate { get; init; } = string.Empty;

    public string PlannedFinishDate { get; init; } = string.Empty;
    public string PlannedFinishDisplay { get; init; } = string.Empty;

    /// <summary>Canonical status: delay | ontrack | ahead.</summary>
    public string Status { get; init; } = "ontrack";

    /// <summary>Composite SPI(t) across completed weeks.</summary>
    public double CompositeSpiT { get; init; }

    /// <summary>SPI(t) for the most recent completed week.</summary>
    public double LatestSpiT { get; init; }

    public double TeacWeeks { get; init; }

    /// <summary>EMA smoothing (α) used for Latest/Trend; defaults to 0.3.</summary>
    public double AlphaUsed { get; init; } = 0.3;

    /// <summary>
    /// improving | declining | stable — derived from latest vs previous SPI(t) weeks.
    /// </summary>
    public string Trend { get; init; } = "stable";

    /// <summary>Weeks of history that fed the composite.</summary>
    public int WeeksAnalysed { get; init; }

    // ------------------------------------------------------------------
    // Probabilistic engine. Populated only when IsProbabilistic; the dashboard shows the
    // confidence band + on-time probability.
    // ------------------------------------------------------------------

    /// <summary>True when the estimate came from the probabilistic engine (vs heuristic fallback).</summary>
    public bool IsProbabilistic { get; init; }

    /// <summary>
    /// Probability (0–1) the schedule finishes on or before the original planned finish.
    /// Null when not probabilistic or not computed.
    /// </summary>
    public double? ProbabilityOnTime { get; init; }

    /// <summary>Optimistic finish — 10th-percentile forecast.</summary>
    public string P10Date { get; init; } = string.Empty;
    public string P10Display { get; init; } = string.Empty;

    /// <summary>Median finish — 50th percentile.</summary>
    public string P50Date { get; init; } = string.Empty;
    public string P50Display { get; init; } = string.Empty;

    /// <summary>Planning finish — 80th percentile.</summary>
    public string P80Date { get; init; } = string.Empty;
    public string P80Display { get; init; } = string.Empty;

    /// <summary>Pessimistic finish — 90th percentile forecast.</summary>
    public string P90Date { get; init; } = string.Empty;
    public string P90Display { get; init; } = string.Empty;

    /// <summary>Textual risk label from the engine (e.g. "Low", "Medium", "High") — informational only.</summary>
    public string RiskLevel { get; init; } = string.Empty;

    /// <summary>
    /// Only Date is checked, so a forecast that has a DateDisplay but no ISO Date reports no date.
    /// </summary>
    public bool HasDate => !string.IsNullOrWhiteSpace(Date);
    public bool IsDelay => string.Equals(Status, "delay", StringComparison.OrdinalIgnoreCase);
    public bool IsAhead => string.Equals(Status, "ahead", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Status defaults to "ontrack" here, while the other models use "ontime". Because IsOnTrack is
    /// only the negation of the other two flags, either spelling reads as on track.
    /// </summary>
    public bool IsOnTrack => !IsDelay && !IsAhead;

    /// <summary>Prefer CLI pretty date; fall back to ISO.</summary>
    public string DisplayDateText => string.IsNullOrWhiteSpace(DateDisplay) ? Date : DateDisplay;

    /// <summary>"On Time" | "+Nd" | "Nd".</summary>
    public string DayDeltaPillText
    {
        get
        {
            // The sign of DelayDays picks the text: 5 gives "+5d", -3 gives "-3d" (the minus comes
            // from the number itself) and 0 gives "On Time".
            if (DelayDays > 0)
                return "+" + DelayDays.ToString(CultureInfo.InvariantCulture) + "d";
            if (DelayDays < 0)
                return DelayDays.ToString(CultureInfo.InvariantCulture) + "d";
            return "On Time";
        }
    }

    /// <summary>
    /// Trend is lowercased before matching, so "Improving" and "improving" both get the arrow. Any
    /// other value, including the "stable" default, yields no arrow.
    /// </summary>
    public string TrendArrow => Trend.ToLowerInvariant() switch
    {
        "improving" => " ↑",
        "declining" => " ↓",
        _ => string.Empty
    };

    public string TrendLabel => Trend.ToLowerInvariant() switch
    {
        "improving" => "Improving ↑",
        "declining" => "Declining ↓",
        _ => "Stable"
    };

    /// <summary>Summary line: "SPI(t): 1.001 ↑ (3wk avg)".</summary>
    public string SpiSummaryText
    {
        get
        {
            // A composite SPI(t) of zero or below is taken as not computed and hides the line.
            // Example: 1.0012 with Trend "improving" and WeeksAnalysed 3 gives "SPI(t): 1.001 ↑
            // (3wk avg)".
            if (CompositeSpiT <= 0) return string.Empty;

            return $"SPI(t): {CompositeSpiT.ToString("0.000", CultureInfo.InvariantCulture)}{TrendArrow} ({WeeksAnalysed}wk avg)";
        }
    }

    /// <summary>Compact SPI text for the Estimated Completion pill row.</summary>
    public string CompactSpiText
    {
        get
        {
            if (CompositeSpiT <= 0) return string.Empty;

            // Follows the same rule as SpiSummaryText but with two decimals and no week count:
            // 0.947 with Trend "declining" gives "SPI(t) 0.95 ↓".
            return $"SPI(t) {CompositeSpiT.ToString("0.00", CultureInfo.InvariantCulture)}{TrendArrow}";
        }
    }

    /// <summary>True when a finite probabilistic on-time probability is available (band rendered).</summary>
    public bool HasProbability => ProbabilityOnTime.HasValue && double.IsFinite(ProbabilityOnTime.Value);

    /// <summary>
    /// On-time probability as a whole percent 0–100.
    /// </summary>
    public int ProbabilityPctInt => HasProbability ? (int)Math.Round(Math.Clamp(ProbabilityOnTime!.Value, 0, 1) * 100) : 0;

    /// <summary>
    /// On-time probability as a 0–1 fill fraction for the bar; higher is better.
    /// </summary>
    public double ProbabilityRatio => HasProbability ? Math.Clamp(ProbabilityOnTime!.Value, 0, 1) : 0;

    /// <summary>True when P10/P80/P90 bands are present (probabilistic engine).</summary>
    public bool HasConfidenceBand =>
        !string.IsNullOrWhiteSpace(P10Display) &&
        !string.IsNullOrWhiteSpace(P80Display) &&
        !string.IsNullOrWhiteSpace(P90Display);

    /// <summary>Compact range text e.g. "P10 Jan 01, 2026 · P80 May 25, 2026 · P90 Jun 20, 2026".</summary>
    public string ConfidenceRangeText
    {
        get
        {
            // The band needs all three of the P10, P80 and P90 display strings. P50 is absent from
            // this text; in probabilistic mode the tooltip labels the main estimate as P50
            // instead.
            if (!HasConfidenceBand) return string.Empty;
            return $"P10 {P10Display} · P80 {P80Display} · P90 {P90Display}";
        }
    }

    /// <summary>Tooltip lines: planned finish, estimate, SPI(t), confidence band and on-time probability.</summary>
    public string DetailedTooltip
    {
        get
        {
            var sb = new StringBuilder();
            // Each tooltip line is added only when its source is present, so a forecast with no
            // data yields an empty string rather than blank lines.
            if (!string.IsNullOrWhiteSpace(PlannedFinishDisplay))
                sb.AppendLine($"Planned Finish: {PlannedFinishDisplay}");
            // DisplayDateText falls back from DateDisplay to Date. The " (P50)" marker is added
            // only when IsProbabilistic, and the day-delta pill text follows in parentheses.
            if (!string.IsNullOrWhiteSpace(DisplayDateText))
                sb.AppendLine($"Est. Completion{(IsProbabilistic ? " (P50)" : "")}: {DisplayDateText} ({DayDeltaPillText})");
            if (CompositeSpiT > 0)
            {
                // The latest SPI(t) is shown next to the composite whenever the composite is
                // positive, even if LatestSpiT itself is zero.
                sb.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "Composite SPI(t): {0} · Latest: {1} · {2}",
                    CompositeSpiT.ToString("0.000", CultureInfo.InvariantCulture),
                    LatestSpiT.ToString("0.000", CultureInfo.InvariantCulture),
                    TrendLabel));
            }
            if (HasConfidenceBand)
                sb.AppendLine(ConfidenceRangeText);
            if (HasProbability)
            {
                // The probability is clamped to 0–1 and then rounded to a whole percent. For
                // example, 0.734 with RiskLevel "High" gives "On-Time Probability: 73% · High
                // Risk"; a blank RiskLevel drops the risk suffix.
                var risk = !string.IsNullOrWhiteSpace(RiskLevel) ? " · " + RiskLevel + " Risk" : string.Empty;
                sb.Append("On-Time Probability: " + ProbabilityPctInt.ToString(CultureInfo.InvariantCulture) + "%" + risk);
            }
            // The probability line uses Append, and TrimEnd strips the trailing newline that
            // AppendLine leaves when an earlier line ends the text.
            return sb.ToString().TrimEnd();
        }
    }
}
