/*
 * Working-time rules of one MS Project calendar: a rule per weekday with its shifts, and dated
 * exceptions that replace the weekday rule for the days they cover.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Models
{
    public class CalendarData
    {
        public string Name { get; set; } = string.Empty;
        public double MinutesPerDay { get; set; } = 480.0;
        public List<CalendarDayRule> Days { get; set; } = new List<CalendarDayRule>();
        public List<CalendarExceptionRange> Exceptions { get; set; } = new List<CalendarExceptionRange>();

        /// <summary>The rule for a weekday, or null when the calendar holds none for it.</summary>
        public CalendarDayRule GetRuleForDay(DayOfWeek day)
        {
            if (Days == null) return null;
            for (int i = 0; i < Days.Count; i++)
            {
                if (Days[i] != null && Days[i].DayOfWeek == day) return Days[i];
            }
            return null;
        }

        /// <summary>
        /// MS Project's Standard calendar: Monday to Friday 08:00-12:00 and 13:00-17:00, weekends
        /// off, 480 minutes a day.
        /// </summary>
        public static CalendarData CreateDefaultStandard()
        {
            var calendar = new CalendarData { Name = "Standard", MinutesPerDay = 480.0 };
            for (int d = 0; d < 7; d++)
            {
                var day = (DayOfWeek)d;
                var rule = new CalendarDayRule { DayOfWeek = day, IsWorking = day != DayOfWeek.Saturday && day != DayOfWeek.Sunday };
                if (rule.IsWorking)
                {
                    rule.WorkingTimes.Add(new WorkingTimeSpan(new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0)));
                    rule.WorkingTimes.Add(new WorkingTimeSpan(new TimeSpan(13, 0, 0), new TimeSpan(17, 0, 0)));
                }
                calendar.Days.Add(rule);
            }
            return calendar;
        }
    }

    public class CalendarDayRule
    {
        public DayOfWeek DayOfWeek { get; set; }
        public bool IsWorking { get; set; }
        public List<WorkingTimeSpan> WorkingTimes { get; set; } = new List<WorkingTimeSpan>();
    }

    /// <summary>One shift as times of day; Finish may be 24:00.</summary>
    public class WorkingTimeSpan
    {
        public WorkingTimeSpan() { }

        public WorkingTimeSpan(TimeSpan start, TimeSpan finish)
        {
            Start = start;
            Finish = finish;
        }

        public TimeSpan Start { get; set; }
        public TimeSpan Finish { get; set; }
    }

    /// <summary>A dated exception (whole days, Start..Finish inclusive); working when it has shifts.</summary>
    public class CalendarExceptionRange
    {
        public string Name { get; set; } = string.Empty;
        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }
        public bool IsWorking { get; set; }
        public List<WorkingTimeSpan> WorkingTimes { get; set; } = new List<WorkingTimeSpan>();
    }
}
