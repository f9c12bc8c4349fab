/*
 * Describes where the weekly progress gain was measured from and formats it as text. The static
 * helpers format a percent gain and are shared with other models. BuildReconciliationTooltip and
 * TooltipText map Source, BaselineDateDisplay, PeriodWeeks and UnknownTaskCount to wording, and
 * the reconciliation tooltip falls back to TooltipText when the exact before/after values are
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Which copy supplied the authoritative weekly/cumulative calculation basis.
/// </summary>
public sealed class WeeklyIncrementBasis
{
    /// <summary>Smallest increment (in %) that is shown on the dashboard.</summary>
    public const double VisibleIncrementThreshold = 0.005;

    /// <summary>
    /// Matched case-sensitively against "server", "mixed" and "text4". Any other value, including
    /// the "schedule" default, gets the S-Curve wording.
    /// </summary>
    public string Source { get; init; } = "schedule";
    public string BaselineDate { get; init; } = string.Empty;
    public string BaselineDateDisplay { get; init; } = string.Empty;

    public int ServerTaskCount { get; init; }

    public int Text4TaskCount { get; init; }
    public int UnknownTaskCount { get; init; }

    /// <summary>Selected status-week span (1 = normal week-over-week, 2 = cumulative 2-week, etc.).</summary>
    public int PeriodWeeks { get; init; } = 1;

    public static string FormatSmartNumber(double pct)
    {
        var abs = Math.Abs(pct);
        // Values under 0.095 in magnitude would round to "0.0" or "0.1" at one decimal, so they
        // keep two: 0.042 gives "0.04", while 0.42 gives "0.4".
        return abs >= 0.095
            ? pct.ToString("0.0", CultureInfo.InvariantCulture)
            : pct.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static string FormatDelta(double pct, int periodWeeks, string singleSuffix)
    {
        string n = FormatSmartNumber(pct);
        // The singleSuffix is used only for one-week periods: FormatDelta(1.26, 3, ...) gives
        // "+1.3% / 3 wk".
        return periodWeeks <= 1
            ? string.Create(CultureInfo.InvariantCulture, $"+{n}% {singleSuffix}")
            : string.Create(CultureInfo.InvariantCulture, $"+{n}% / {periodWeeks} wk");
    }

    /// <summary>
    /// Headline pct arithmetic: previous actual % → new actual %.
    /// <paramref name="incrementTaskCount"/> is the number of updated tasks.
    /// </summary>
    public string BuildReconciliationTooltip(
        double? prevActualPctExact,
        double? actualPctExact,
        double incrementPct,
        int incrementTaskCount = 0)
    {
        if (prevActualPctExact is null || actualPctExact is null)
            return TooltipText;

        // Example: prev 41.234, actual 42.1 and increment 0.866 give "41.23% → 42.10% (+0.9%)".
        // The two endpoints always keep two decimals.
        var parts = new List<string>(4)
        {
            string.Create(CultureInfo.InvariantCulture, $"{prevActualPctExact.Value:0.00}% → {actualPctExact.Value:0.00}% (+{FormatSmartNumber(incrementPct)}%)")
        };

        if (incrementTaskCount > 0)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{incrementTaskCount} {(incrementTaskCount == 1 ? "task" : "tasks")} updated"));

        // The guarded arms that name the snapshot date must stay ahead of the unguarded "server"
        // and "mixed" arms, which would otherwise match first.
        string basis = Source switch
        {
            // Name the server snapshot date whenever it is known.
            "server" when !string.IsNullOrWhiteSpace(BaselineDateDisplay)
                => "vs server snapshot of " + BaselineDateDisplay,
            "mixed" when !string.IsNullOrWhiteSpace(BaselineDateDisplay)
                => "vs server snapshot of " + BaselineDateDisplay + " + Text4",
            "server" => "vs saved server snapshot",
            "mixed" => "vs saved server snapshot + Text4",
            "text4" => "vs MS Project Text4",
            _ => "vs last week's S-Curve"
        };

        if (PeriodWeeks > 1)
            basis += string.Create(CultureInfo.InvariantCulture, $" ({PeriodWeeks} weeks)");

        parts.Add(basis);

        if (UnknownTaskCount > 0)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{UnknownTaskCount} task(s) without last-week data excluded"));

        // Parts are joined with " · ", e.g. "41.23% → 42.10% (+0.9%) · 3 tasks updated · vs saved
        // server snapshot (2 weeks)".
        return string.Join(" · ", parts);
    }

    /// <summary>Overall pill tooltip describing the comparison basis.</summary>
    public string TooltipText
    {
        get
        {
            string basis = Source switch
            {
                "server" when !string.IsNullOrWhiteSpace(BaselineDateDisplay)
                    => "Progress gained vs server snapshot of " + BaselineDateDisplay,
                "mixed" when !string.IsNullOrWhiteSpace(BaselineDateDisplay)
                    => "Progress gained vs server snapshot of " + BaselineDateDisplay + " + MS Project Text4",
                "server" => "Progress gained vs the last saved server snapshot",
                "mixed" => "Progress gained vs server snapshot + MS Project Text4",
                "text4" => "Progress gained vs MS Project Text4 (Last Week)",
                _ => "Progress gained vs last week's S-Curve point"
            };
            if (PeriodWeeks > 1)
                basis += string.Create(CultureInfo.InvariantCulture, $" ({PeriodWeeks} weeks)");
            // Uses the same period and excluded-task suffixes as BuildReconciliationTooltip, so
            // the fallback text stays consistent with it.
            if (UnknownTaskCount > 0)
                basis += string.Create(CultureInfo.InvariantCulture, $" · {UnknownTaskCount} task(s) without last-week data excluded");
            return basis;
        }
    }
}
