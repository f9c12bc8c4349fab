/*
 * Carries the output of a look-ahead calculation: one item per task with its actual and look-ahead
 * progress ratios and flags, and a result object that holds those items with overall ratios. Every
 * count on the result is recomputed from Items on each read, so it follows later changes to the
 * list or its flags. Each count applies the same filter: a non-blank name, and either no linked
 * task or an active task with Flag1 off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// 룩어헤드 계산 결과의 Task 단위 항목입니다.
    /// </summary>
    public class LookaheadTaskItem
    {
        public TaskData Task { get; set; }

        public int Id { get; set; }

        public int Uid { get; set; }

        public string Wbs { get; set; }

        public string Name { get; set; }

        public int OutlineLevel { get; set; }

        public bool IsSummary { get; set; }

        public double DurationDays { get; set; }

        public DateTime? Start { get; set; }

        public DateTime? Finish { get; set; }

        public DateTime? EffectiveStart { get; set; }

        public double ActualRatio { get; set; }

        public double LookaheadRatio { get; set; }

        /// <summary>
        /// Clamped at zero, so an item whose look-ahead ratio trails its actual ratio adds no
        /// increment; for example 0.4 look-ahead against 0.6 actual gives 0, not -0.2.
        /// </summary>
        public double IncrementRatio => Math.Max(0, LookaheadRatio - ActualRatio);

        public bool IsInLookaheadScope { get; set; }

        public bool IsDirectlyVisible { get; set; }

        public bool IsVisible { get; set; }

        public bool StartsWithin3Days { get; set; }

        public bool IsCapacityCapped { get; set; }
    }

    /// <summary>
    /// 룩어헤드 계산 결과 전체를 표현합니다.
    /// </summary>
    public class LookaheadCalculationResult
    {
        public DateTime StatusDate { get; set; }

        public DateTime LookaheadFinishDate { get; set; }

        public string ProjectName { get; set; }

        public double OverallActualRatio { get; set; }

        public double OverallLookaheadRatio { get; set; }

        public double OverallIncrementRatio => Math.Max(0, OverallLookaheadRatio - OverallActualRatio);

        /// <summary>
        /// 공정률을 기본값은 1로 사용합니다.
        /// 1.0 = 100%, 0.5 = 50%, 1.5 = 150% 입니다.
        /// </summary>
        public double EfficiencyRate { get; set; } = 1.0;

        /// <summary>
        /// Starts as an empty list, so every count below returns 0 on a new result instead of
        /// throwing.
        /// </summary>
        public List<LookaheadTaskItem> Items { get; set; } = new List<LookaheadTaskItem>();

        /// <summary>
        /// Unlike the counts below, this one keeps summary items.
        /// </summary>
        public int TotalTasks => Items.Count(i =>
            !string.IsNullOrWhiteSpace(i.Name) &&
            (i.Task == null || (i.Task.IsActive && !i.Task.Flag1)));

        public int LookaheadTaskCount => Items.Count(i =>
            !i.IsSummary &&
            !string.IsNullOrWhiteSpace(i.Name) &&
            (i.Task == null || (i.Task.IsActive && !i.Task.Flag1)) &&
            i.IsInLookaheadScope);

        public int StartingSoonCount => Items.Count(i =>
            !i.IsSummary &&
            !string.IsNullOrWhiteSpace(i.Name) &&
            (i.Task == null || (i.Task.IsActive && !i.Task.Flag1)) &&
            i.StartsWithin3Days);

        public int CapacityCappedCount => Items.Count(i =>
            !i.IsSummary &&
            !string.IsNullOrWhiteSpace(i.Name) &&
            (i.Task == null || (i.Task.IsActive && !i.Task.Flag1)) &&
            i.IsCapacityCapped);

        /// <summary>
        /// An item counts as done when its ratio is within 0.0005 of 1, so 0.9996 counts, or when
        /// its linked task reports at least 100 percent.
        /// </summary>
        public int CompletedCount => Items.Count(i =>
            !i.IsSummary &&
            !string.IsNullOrWhiteSpace(i.Name) &&
            (i.Task == null || (i.Task.IsActive && !i.Task.Flag1)) &&
            (i.ActualRatio >= 0.9995 || (i.Task != null && i.Task.PercentComplete >= 100)));
    }
}
