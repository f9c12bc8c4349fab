/*
 * The comparison of two cloud revisions of a schedule (CloudRevisionCompareDialog): a summary of
 * each side, the variance KPIs and one row per task that differs. Filled by JavaScriptSerializer
 * from the analytics answer (keys matched without regard to case).
 */
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    public class CloudRevisionCompareDto
    {
        public string LabelA { get; set; }
        public string LabelB { get; set; }
        public RevisionSideSummaryDto RevA { get; set; }
        public RevisionSideSummaryDto RevB { get; set; }
        public RevisionCompareVarianceDto Variance { get; set; }
        public List<RevisionTaskDiffDto> TasksDiff { get; set; } = new List<RevisionTaskDiffDto>();
    }

    public class RevisionSideSummaryDto
    {
        public string Label { get; set; }
        public int TaskCount { get; set; }
        /// <summary>Project finish as yyyy-MM-dd.</summary>
        public string Finish { get; set; }
    }

    public class RevisionCompareVarianceDto
    {
        public int? FinishDateDeltaDays { get; set; }
        public int TasksAddedCount { get; set; }
        public int TasksDeletedCount { get; set; }
        public int TasksModifiedCount { get; set; }
        public int DelayedTasksCount { get; set; }
        public int AheadTasksCount { get; set; }
        public int CriticalAddedCount { get; set; }
        public int CriticalRemovedCount { get; set; }
        public int CriticalDelayedCount { get; set; }
        public double ChurnRatePct { get; set; }
        public int MilestonesCount { get; set; }
        public int MilestonesDelayedCount { get; set; }
        public int TotalChangedTasks { get; set; }
        /// <summary>IMPROVED, STABLE, SLIPPING or CRITICAL.</summary>
        public string OverallStatus { get; set; }
        public string ExecutiveSummary { get; set; }
    }

    public class RevisionTaskDiffDto
    {
        public string Wbs { get; set; }
        public string Name { get; set; }
        public bool Milestone { get; set; }
        public bool IsSummary { get; set; }
        /// <summary>ADDED, DELETED, MODIFIED or UNCHANGED.</summary>
        public string DiffType { get; set; }
        /// <summary>RENAMED when the name changed.</summary>
        public string NameChangeType { get; set; }
        /// <summary>DELAYED, AHEAD or NO_CHANGE.</summary>
        public string StatusImpact { get; set; }
        public int? DeltaStartDays { get; set; }
        public int? DeltaFinishDays { get; set; }
        public double? DeltaActualPercent { get; set; }
        public RevisionTaskSideDto TaskA { get; set; }
        public RevisionTaskSideDto TaskB { get; set; }
    }

    /// <summary>A task as it stands in one of the two revisions.</summary>
    public class RevisionTaskSideDto
    {
        public string Name { get; set; }
        public string Start { get; set; }
        public string Finish { get; set; }
        public double ActualPercent { get; set; }
        public bool Critical { get; set; }
    }
}
