/*
 * The preview plan of AI schedule actions, the outcome of applying it, and the task and link
 * snapshots AiScheduleActionApplier builds the plan from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVTAREL.Scheduler.Services
{
    public class AiActionPreviewPlan
    {
        public List<AiActionPreviewItem> Items { get; set; } = new List<AiActionPreviewItem>();
        public List<string> GuardNotes { get; set; } = new List<string>();

        public int ApplicableCount => Items.Count(i => i != null && i.CanApply);
        public int BlockedCount => Items.Count(i => i != null && i.RiskLevel == AiActionRiskLevel.Blocked);
        public int HighRiskCount => Items.Count(i => i != null && i.RiskLevel == AiActionRiskLevel.High);
        public int NoOpCount => Items.Count(i => i != null && (i.IsNoOp || i.RiskLevel == AiActionRiskLevel.NoOp));
        public bool HasActionableOrBlockedItems => ApplicableCount > 0 || BlockedCount > 0;
    }

    public class AiActionPreviewItem
    {
        public int Index { get; set; }
        public string ActionType { get; set; }
        public string ActionLabel { get; set; }
        public int? TargetUid { get; set; }
        public string ExpectedWbs { get; set; }
        /// <summary>The id an added task carries in the AI's plan, so later actions can refer to it.</summary>
        public string PlaceholderId { get; set; }
        public string TaskDisplayName { get; set; }
        public string BeforeSummary { get; set; }
        public string AfterSummary { get; set; }
        public AiActionRiskLevel RiskLevel { get; set; }
        public bool CanApply { get; set; }
        public bool IsSelected { get; set; }
        public bool IsNoOp { get; set; }
        public string StatusNote { get; set; }
        public Dictionary<string, object> SanitizedFields { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public AiScheduleActionDto OriginalAction { get; set; }

        /// <summary>The target as the preview lists it: WBS and Unique ID, or the new task's placeholder.</summary>
        public string TargetKeyDisplay
        {
            get
            {
                string key = TargetUid.HasValue ? "UID " + TargetUid.Value : (string.IsNullOrWhiteSpace(PlaceholderId) ? "—" : PlaceholderId);
                return string.IsNullOrWhiteSpace(ExpectedWbs) ? key : ExpectedWbs + " · " + key;
            }
        }
    }

    public class AiApplyExecutionResult
    {
        public int AppliedCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        public List<string> AppliedSummaries { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
        /// <summary>Placeholder id of each added task to the Unique ID MS Project gave it.</summary>
        public Dictionary<string, int> CreatedUidMap { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    public class AiTaskSnapshotInfo
    {
        public int Uid { get; set; }
        public int Id { get; set; }
        public string Wbs { get; set; }
        public string OutlineNumber { get; set; }
        public int OutlineLevel { get; set; }
        public string Name { get; set; }
        public bool IsSummary { get; set; }
        public bool IsMilestone { get; set; }
        public bool IsActive { get; set; }
        public bool Flag1 { get; set; }
        public double DurationMinutes { get; set; }
        public double MinutesPerDay { get; set; } = 480.0;
        public DateTime? Start { get; set; }
        public DateTime? Finish { get; set; }
        public int PercentComplete { get; set; }
        public string ResourceNames { get; set; }
        public string Predecessors { get; set; }
        public string CalendarName { get; set; }
        public string ConstraintType { get; set; }
        public Dictionary<string, string> CustomFields { get; set; }

        /// <summary>Duration in working days of the task's calendar, to two decimals.</summary>
        public double DurationDays => Math.Round(DurationMinutes / (MinutesPerDay > 0 ? MinutesPerDay : 480.0), 2);

        /// <summary>The WBS code, or the outline number when the task has none.</summary>
        public string EffectiveWbs => !string.IsNullOrWhiteSpace(Wbs) ? Wbs : (OutlineNumber ?? string.Empty);
    }

    public class AiLinkSnapshotInfo
    {
        public int SourceUid { get; set; }
        public int TargetUid { get; set; }
        /// <summary>FS, SS, FF or SF.</summary>
        public string LinkType { get; set; }
        public double LagDays { get; set; }
    }
}
