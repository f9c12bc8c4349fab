/*
 * Carries the chosen calendar date with its day summary.
 */
using System;
using EVTAREL.Discuss.Models;


namespace EVTAREL.Discuss.Controls.Overlays;


public sealed record CalendarDatePickedEventArgs(
    DateTime SelectedDate,
    DiscussCalendarDaySummary DaySummary);
