/*
 * Builds the two-line delay tooltip used by weekly history points and scope items, or returns null
 * when none is warranted. Null comes back for anything not in delay, and for a delay that is
 * neither past the planned finish nor carries a calendar slip larger than the step slip.
 */
namespace EVTAREL.Discuss.Models;

/// <summary>Two-line delay tooltip: steps past planned finish (-Nd) + calendar slip (-Md).</summary>
public static class WeeklyProgressDelayTooltip
{
    public static string? Build(
        bool isDelay,
        int? aheadDelayDays,
        int? calendarAheadDelayDays,
        int daysPastPlannedFinish,
        string plannedFinishDisplay)
    {
        if (!isDelay)
        {
            return null;
        }

        // Signs are dropped, so -3 and 3 both mean a 3-day slip; a missing value counts as 0, and
        // a missing calendar value copies the step slip.
        var actualSlipDays = aheadDelayDays.HasValue ? Math.Abs(aheadDelayDays.Value) : 0;
        var calendarSlipDays = calendarAheadDelayDays.HasValue
            ? Math.Abs(calendarAheadDelayDays.Value)
            : actualSlipDays;
        // Example: step slip 2, calendar slip 2 and nothing past the finish gives null, while a
        // calendar slip of 5 shows the tooltip.
        if (daysPastPlannedFinish <= 0 && (!calendarAheadDelayDays.HasValue || calendarSlipDays <= actualSlipDays))
        {
            return null;
        }

        var actualUnit = actualSlipDays == 1 ? "day" : "days";
        var calendarUnit = calendarSlipDays == 1 ? "day" : "days";
        // A zero step slip still gets a line, worded as under one day.
        var actualLine = actualSlipDays <= 0
            ? "Actual Delay: < 1 day (remaining planned work)"
            : string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Actual Delay: -{actualSlipDays} {actualUnit} (remaining planned work)");
        var plannedRef = string.IsNullOrWhiteSpace(plannedFinishDisplay)
            ? string.Empty
            : " " + plannedFinishDisplay.Trim();
        var calendarLine = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Calendar Delay: -{calendarSlipDays} {calendarUnit} (past completion date{plannedRef})");

        return actualLine + "\n" + calendarLine;
    }
}
