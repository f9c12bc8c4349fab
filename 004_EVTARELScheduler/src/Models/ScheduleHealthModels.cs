/*
 * The schedule health audit: the issues ScheduleHealthChecker finds, the report with its score and
 * grade, the auto-fix action keys, and the audit thresholds kept in the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVTAREL.Scheduler.Models
{
    /// <summary>
    /// Severities run Info, Warning, Error; the report keeps separate counts only for Error and
    /// Warning, so Info issues show up only in TotalIssuesCount.
    /// </summary>
    public enum IssueSeverity
    {
        Info,
        Warning,
        Error
    }

    public enum IssueCategory
    {
        /// <summary>
        /// HardConstraints, HighDuration and FloatIntegrity have their own counters on
        /// ScheduleHealthReport; LeadsAndLags is counted only where it carries the negative-lag
        /// key, and MissingLogic is split by description.
        /// </summary>
        MissingLogic,
        LeadsAndLags,
        RelationshipType,
        HardConstraints,
        HighDuration,
        FloatIntegrity,
        SummaryLogic,
        ProgressIntegrity,
        OutOfSequence,
        ForecastIntegrity,
        MilestoneIntegrity,
        NamingStandard
    }

    /// <summary>Keys an issue carries in AutoFixActionKey; ScheduleHealthAutoFixer acts on them.</summary>
    public static class IssueAutoFix
    {
        /// <summary>
        /// Each constant's value matches its own name, and ScheduleHealthReport compares keys with
        /// ==, so the match is ordinal and case-sensitive.
        /// </summary>
        public const string FixSummaryDependencyKey = "FixSummaryDependency";
        public const string FixNegativeLagKey = "FixNegativeLag";
        public const string FixHardConstraintKey = "FixHardConstraint";
        public const string FixEvtarelMilestoneDurationKey = "FixEvtarelMilestoneDuration";
        public const string FixEvtarelTaskNameKey = "FixEvtarelTaskName";
    }

    public class ScheduleIssue
    {
        public int TaskId { get; set; }
        public int TaskUid { get; set; }
        public string TaskName { get; set; } = string.Empty;
        public string Wbs { get; set; } = string.Empty;
        public IssueCategory Category { get; set; }
        public IssueSeverity Severity { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Recommendation { get; set; } = string.Empty;
        /// <summary>
        /// An empty key means the issue has no automatic fix; any non-empty value, even one not
        /// listed in IssueAutoFix, makes CanAutoFix true.
        /// </summary>
        public string AutoFixActionKey { get; set; } = string.Empty;
        public string SuggestedFixValue { get; set; } = string.Empty;
        public bool CanAutoFix => !string.IsNullOrEmpty(AutoFixActionKey);
    }

    public class ScheduleHealthReport
    {
        public string ProjectName { get; set; } = string.Empty;
        public DateTime AnalyzedAt { get; set; }
        public int TotalTasksCount { get; set; }
        public int NonSummaryTasksCount { get; set; }
        public double HealthScore { get; set; }
        public string HealthGrade { get; set; } = string.Empty;
        public string HealthStatus { get; set; } = string.Empty;
        public List<ScheduleIssue> Issues { get; set; } = new List<ScheduleIssue>();

        /// <summary>
        /// This counts every entry, null ones included, while the other counters skip nulls, so it
        /// can exceed their sum.
        /// </summary>
        public int TotalIssuesCount => Issues.Count;
        public int ErrorsCount => Issues.Count(i => i != null && i.Severity == IssueSeverity.Error);
        public int WarningsCount => Issues.Count(i => i != null && i.Severity == IssueSeverity.Warning);
        public int AutoFixableCount => Issues.Count(i => i != null && i.CanAutoFix);
        public int MissingPredecessorsCount => CountMissingLogic(true);
        public int MissingSuccessorsCount => CountMissingLogic(false);
        /// <summary>
        /// Only LeadsAndLags issues whose key is exactly FixNegativeLag are counted; a lead or lag
        /// issue with another key or none is left out.
        /// </summary>
        public int NegativeLagsCount => Count(IssueCategory.LeadsAndLags, IssueAutoFix.FixNegativeLagKey);
        /// <summary>
        /// A null key disables the key filter, so every issue in the category counts.
        /// </summary>
        public int HardConstraintsCount => Count(IssueCategory.HardConstraints, null);
        public int HighDurationCount => Count(IssueCategory.HighDuration, null);
        public int FloatIssuesCount => Count(IssueCategory.FloatIntegrity, null);

        private int Count(IssueCategory category, string autoFixKey)
        {
            // With autoFixKey null the second clause is always true and only the category decides.
            return Issues.Count(i => i != null && i.Category == category
                && (autoFixKey == null || i.AutoFixActionKey == autoFixKey));
        }

        // Missing-logic issues tell predecessor from successor only by their description.
        private int CountMissingLogic(bool predecessors)
        {
            // The match ignores case and is a substring search, so "No predecessors defined"
            // counts as a predecessor issue, and a description naming both words is counted in
            // both totals.
            return Issues.Count(i => i != null && i.Category == IssueCategory.MissingLogic
                && (i.Description ?? string.Empty).IndexOf(predecessors ? "Predecessor" : "Successor", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
