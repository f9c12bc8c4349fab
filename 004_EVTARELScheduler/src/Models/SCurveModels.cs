/*
 * Results of the S-curve calculation: cumulative planned and actual percent per period boundary,
 * the figures at the status date, and the work-package scopes a curve can be narrowed to.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Models
{
    public enum SCurveFrequency
    {
        Weekly,
        Monthly
    }

    public class SCurvePoint
    {
        public DateTime Date { get; set; }
        public string PeriodLabel { get; set; } = string.Empty;
        public double PlannedCumulativePercent { get; set; }
        /// <summary>Null after the status date.</summary>
        public double? ActualCumulativePercent { get; set; }
        /// <summary>Earned-schedule days ahead (+) or behind (-), in working days.</summary>
        public double? AheadDelayDays { get; set; }
        /// <summary>The same in calendar days.</summary>
        public double? CalendarAheadDelayDays { get; set; }
    }

    public class SCurveResult
    {
        public string ProjectName { get; set; } = string.Empty;
        public DateTime StatusDate { get; set; }
        public string WeightingMethod { get; set; } = string.Empty;
        public SCurveFrequency Frequency { get; set; }
        public DayOfWeek WeeklyAnchorDay { get; set; } = DayOfWeek.Thursday;
        public int MonthlyAnchorDay { get; set; } = 1;
        public WorkPackageScope Scope { get; set; }
        public List<SCurvePoint> Points { get; set; } = new List<SCurvePoint>();
        public double CurrentPlannedPercentAtStatus { get; set; }
        public double? CurrentActualPercentAtStatus { get; set; }
        public double? CurrentAheadDelayDays { get; set; }
        public double? CurrentCalendarAheadDelayDays { get; set; }
        public double TotalDurationDays { get; set; }
        public DateTime PlannedStartDate { get; set; }
        public DateTime? PlannedFinishDate { get; set; }

        /// <summary>True when the status date lies after the planned finish.</summary>
        public bool IsPastPlannedFinish =>
            PlannedFinishDate.HasValue && StatusDate.Date > PlannedFinishDate.Value.Date;

        /// <summary>Calendar days from the planned finish to the status date; 0 when not past it.</summary>
        public int DaysPastPlannedFinish =>
            IsPastPlannedFinish ? (int)(StatusDate.Date - PlannedFinishDate.Value.Date).TotalDays : 0;
    }

    /// <summary>
    /// A work package an S-curve can be limited to: a trade group, an outline summary task or the
    /// whole project, with the progress figures the calculation writes back.
    /// </summary>
    public class WorkPackageScope
    {
        public int SummaryTaskId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string RawTaskName { get; set; } = string.Empty;
        public string CleanName { get; set; } = string.Empty;
        public string TradeKey { get; set; } = string.Empty;
        public string IconEmoji { get; set; } = string.Empty;
        public string OutlineNumber { get; set; } = string.Empty;
        public string WbsCode { get; set; } = string.Empty;
        public bool IsOutlineScope { get; set; }
        public bool IsInScope { get; set; }
        public int OutlineLevel { get; set; }
        public List<int> DescendantTaskIds { get; set; } = new List<int>();
        public double PlannedPercent { get; set; }
        public double ActualPercent { get; set; }
        public double? AheadDelayDays { get; set; }
        public double? CalendarAheadDelayDays { get; set; }
        public double DurationDays { get; set; }
        public DateTime? PlannedFinishDate { get; set; }
        public bool IsPastPlannedFinish { get; set; }
        public int DaysPastPlannedFinish { get; set; }

        public override string ToString() => DisplayName;
    }

    public class BaselineCurvePoint
    {
        public DateTime Date { get; set; }
        public string PeriodLabel { get; set; } = string.Empty;
        public double BaselineCumulativePercent { get; set; }
    }

    /// <summary>The baseline (Baseline Start/Finish) curve on the same boundaries as the live curve.</summary>
    public class BaselineCurveResult
    {
        public List<BaselineCurvePoint> Points { get; set; } = new List<BaselineCurvePoint>();
        public bool HasBaselineData { get; set; }
        public DateTime? BaselineFinishDate { get; set; }
        public double CurrentBaselinePercentAtStatus { get; set; }
        public int BaselineTaskCount { get; set; }
    }
}
