/*
 * What the S-curve export dialog (ExportOptionsForm) hands to the Excel and PowerPoint exports:
 * the period anchors, the outline deck choice, the delivery insights (look-ahead) filter, the
 * table columns and the cloud cut-offs to overlay.
 */
using System;
using System.Collections.Generic;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.Models
{
    public class ExportOptions
    {
        public SCurveFrequency Frequency { get; set; } = SCurveFrequency.Weekly;
        public DayOfWeek WeeklyAnchorDay { get; set; } = DayOfWeek.Thursday;
        public StartWeekOption WeekNumbering { get; set; } = StartWeekOption.W1;
        public int MonthlyAnchorDay { get; set; } = 1;
        public StartMonthOption MonthStart { get; set; } = StartMonthOption.First;
        public bool ExportOutlinePptx { get; set; }
        public List<WorkPackageScope> OutlineScopes { get; set; }
        public int OutlineExportLevel { get; set; } = 2;
        /// <summary>Adds the look-ahead (delivery insights) to the deck and workbook.</summary>
        public bool DeliveryInsights { get; set; }
        public LookAheadFilterOptions LookAheadFilter { get; set; } = new LookAheadFilterOptions();
        /// <summary>Period table columns: Planned, Actual, Variance, Days.</summary>
        public List<string> Columns { get; set; } = new List<string> { "Planned", "Actual", "Variance", "Days" };
        public List<CloudCutoffPointDto> CloudCutoffs { get; set; }
        public bool UseSharedScopeBoundaries { get; set; }
    }

    public class LookAheadFilterOptions
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>all, critical, starting, finishing or in progress.</summary>
        public string ActivityType { get; set; } = "all";
        public List<string> LookAheadTypes { get; set; } = new List<string>();
        public WorkPackageScope FilterAnchorScope { get; set; }
        public List<WorkPackageScope> WorkPackageScopes { get; set; } = new List<WorkPackageScope>();
    }
}
