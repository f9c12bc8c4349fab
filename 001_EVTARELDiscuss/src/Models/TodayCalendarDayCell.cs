/*
 * Describes one date cell of the Today calendar and turns its date and two task counts into
 * display strings and flags for binding. All stored values are init-only and the class raises no
 * change events, so a new cell must be built whenever the selection, today's date or the counts
 * change. The derived strings are recomputed on every read.
 */
using System;
using System.Globalization;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Pre-formatted snapshot of a calendar date cell with overdue-task counts.
/// Exposed as plain strings so XAML bindings stay simple.
/// </summary>
public sealed class TodayCalendarDayCell
{
    /// <summary>Midnight of the calendar day (local time).</summary>
    public DateTime Date { get; init; }

    /// <summary>True when this cell belongs to the displayed calendar month (vs padding from prev/next month).</summary>
    public bool IsCurrentMonth { get; init; } = true;

    /// <summary>True when this cell represents today's local date.</summary>
    public bool IsToday { get; init; }

    /// <summary>True when this cell is currently selected for the Today workspace.</summary>
    public bool IsSelected { get; init; }

    /// <summary>Count of overdue leaf tasks on this date.</summary>
    public int OverdueCount { get; init; }

    /// <summary>Count of non-overdue leaf tasks scheduled on this date.</summary>
    public int ActiveTodayCount { get; init; }

    /// <summary>Day of month in invariant culture, ready for direct display.</summary>
    public string DayNumberText => Date.Day.ToString(CultureInfo.InvariantCulture);

    /// <summary><c>ddd</c> (short weekday name) in invariant culture, ready for direct display.</summary>
    public string DayOfWeekShort => Date.ToString("ddd", CultureInfo.InvariantCulture);

    /// <summary>True when overdue leaf tasks exist on this date.</summary>
    public bool HasOverdue => OverdueCount > 0;

    /// <summary>True when non-overdue leaf tasks exist on this date.</summary>
    public bool HasActiveTasks => ActiveTodayCount > 0;

    /// <summary>True when this cell should render a status dot.</summary>
    public bool ShowDot => HasOverdue || HasActiveTasks;

    /// <summary>
    /// Human-readable summary for tooltips and accessibility, for example
    /// <c>"Mon, 20 Apr 2026 · 21 overdue, 2 active"</c>.
    /// </summary>
    public string TooltipText
    {
        get
        {
            // The invariant culture keeps weekday and month names in English whatever the user's
            // locale is, and the same fixed pattern is used in every case below.
            string dateLabel = Date.ToString("ddd, dd MMM yyyy", CultureInfo.InvariantCulture);
            // The cases go from both counts, to either one, to none; for example 3 overdue and 0
            // active yields the date label followed by "· 3 overdue".
            if (OverdueCount > 0 && ActiveTodayCount > 0)
            {
                return $"{dateLabel} · {OverdueCount} overdue, {ActiveTodayCount} active";
            }
            if (OverdueCount > 0)
            {
                return $"{dateLabel} · {OverdueCount} overdue";
            }
            if (ActiveTodayCount > 0)
            {
                return $"{dateLabel} · {ActiveTodayCount} active";
            }

            // Counts are not checked for sign, so zero and negative counts both end up here.
            return dateLabel + " · No scheduled leaf tasks";
        }
    }

    /// <summary>Short accessibility label exposed to screen readers on each date cell.</summary>
    public string AccessibleName => TooltipText;
}
