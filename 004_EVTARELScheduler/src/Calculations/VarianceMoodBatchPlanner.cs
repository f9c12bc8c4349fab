/*
 * Classifies schedule rows by the sign of their variance text and merges neighbouring rows of the
 * same trend into blocks for colour marking. ClassifyMood gives each row a mood, and
 * BuildContiguousRuns takes rows in the order shown and returns one VarianceMoodRun per block.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Calculations
{
    public sealed class VarianceMoodRow
    {
        public int TaskId { get; set; }
        public bool IsSummary { get; set; }
        public VarianceMoodKind Mood { get; set; }
    }

    /// <summary>
    /// A block of consecutive TaskIds: StartTaskId 5 with Length 3 covers tasks 5, 6 and 7, and
    /// ContainsSummary is true if any of them is a summary.
    /// </summary>
    public sealed class VarianceMoodRun
    {
        public int StartTaskId { get; set; }
        public int Length { get; set; }
        public VarianceMoodKind Mood { get; set; }
        public bool ContainsSummary { get; set; }
    }

    /// <summary>
    /// VarianceMoodBatchPlanner：Variance 列表情绪色块的排期。
    ///
    /// 1) ClassifyMood 根据 Variance 文本（为空时改看天数文本）的正负号判定情绪。
    /// 2) BuildContiguousRuns 把情绪相同、TaskId 连续的可见行合并为色块段；
    ///    无情绪的行（以及可选地按计划的行）会打断当前段。
    /// </summary>
    public static class VarianceMoodBatchPlanner
    {
        /// <summary>
        /// Only the leading character decides. ASCII '-' or the Unicode minus means Delay, ASCII or
        /// full-width '+' means Ahead, and other non-blank text such as "0d" or an unsigned "3d"
        /// means OnTrack. Days text is read only when the variance text is blank, and both blank
        /// gives None.
        /// </summary>
        public static VarianceMoodKind ClassifyMood(string varianceText, string daysText)
        {
            string variance = varianceText == null ? string.Empty : varianceText.Trim();
            if (variance.Length > 0)
            {
                if (variance.StartsWith("-") || variance.StartsWith("−")) return VarianceMoodKind.Delay;
                if (variance.StartsWith("+") || variance.StartsWith("＋")) return VarianceMoodKind.Ahead;
                return VarianceMoodKind.OnTrack;
            }

            string days = daysText == null ? string.Empty : daysText.Trim();
            if (days.Length > 0)
            {
                if (days.StartsWith("-") || days.StartsWith("−")) return VarianceMoodKind.Delay;
                if (days.StartsWith("+") || days.StartsWith("＋")) return VarianceMoodKind.Ahead;
                return VarianceMoodKind.OnTrack;
            }

            return VarianceMoodKind.None;
        }

        public static List<VarianceMoodRun> BuildContiguousRuns(IList<VarianceMoodRow> visibleRows, bool excludeOnTrackBaseline = true)
        {
            List<VarianceMoodRun> runs = new List<VarianceMoodRun>();
            if (visibleRows == null || visibleRows.Count == 0)
            {
                return runs;
            }

            VarianceMoodRun current = null;
            int pendingTaskId = -1;

            for (int i = 0; i < visibleRows.Count; i++)
            {
                VarianceMoodRow row = visibleRows[i];
                // Null rows, TaskIds of 0 or below and rows without a mood end the current run
                // instead of being skipped, so runs never bridge them.
                if (row == null || row.TaskId <= 0 || row.Mood == VarianceMoodKind.None)
                {
                    current = null;
                    pendingTaskId = -1;
                    continue;
                }

                // With the default true, OnTrack rows also end runs and are never painted; with
                // false they form runs like any other mood.
                if (excludeOnTrackBaseline && row.Mood == VarianceMoodKind.OnTrack)
                {
                    current = null;
                    pendingTaskId = -1;
                    continue;
                }

                // A row extends the run only with the same mood and a TaskId exactly one above the
                // previous row's. For example, TaskIds 5, 6, 7 and 9, all Delay, give runs (5,
                // length 3) and (9, length 1).
                if (current != null
                    && row.Mood == current.Mood
                    && row.TaskId == pendingTaskId + 1)
                {
                    current.Length += 1;
                    if (row.IsSummary)
                    {
                        current.ContainsSummary = true;
                    }
                    pendingTaskId = row.TaskId;
                    continue;
                }

                current = new VarianceMoodRun
                {
                    StartTaskId = row.TaskId,
                    Length = 1,
                    Mood = row.Mood,
                    ContainsSummary = row.IsSummary
                };
                runs.Add(current);
                pendingTaskId = row.TaskId;
            }

            return runs;
        }
    }
}
