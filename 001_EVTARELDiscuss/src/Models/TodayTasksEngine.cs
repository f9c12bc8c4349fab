/*
 * Turns a project's schedule tasks, an optional daily work plan and pending progress submissions
 * into sorted card items for one selected day, with counts per category. EvaluateForDate is the
 * main path: it indexes plan items by task id, walks the editable leaf tasks and keeps those that
 * are overdue, overlap the day or are planned, adds stub cards for plan items that matched no
 * task, sorts with CompareTodayCards and tallies the counts. FilterItems and
 * SelectSmartMorningPlanCandidates then narrow that card list, while BuildWeekStrip and
 * BuildMonthGrid count overdue and active tasks per calendar cell through BuildDayCellsForDates.
 * Every day boundary is a UTC midnight window from GetUtcDayWindow. The card path and the calendar
 * path repeat the same end-date fallback and the same 0.999 completion threshold, so they have to
 * change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Result of EvaluateForDate. AllCount always equals Items.Count, and the other counts come from
/// the same final list but overlap: one card can be both overdue and in progress, so they need not
/// add up to AllCount.
/// </summary>
public sealed record TodayTasksEvaluationResult(
    List<TodayTaskCardItem> Items,
    int AllCount,
    int OverdueCount,
    int TodayCount,
    int InProgressCount,
    int DoneCount,
    int PlannedCount = 0);

public static class TodayTasksEngine
{
    /// <summary>
    /// Serves both for building day windows and for turning fractional DurationDays into
    /// milliseconds.
    /// </summary>
    private const long DayMs = 86_400_000L; // 24 * 60 * 60 * 1000

    /// <summary>
    /// 判斷是否為可上報的實際工作葉節點（排除摘要、里程碑、Flag1 與非進行中）。
    /// </summary>
    public static bool IsEditableLeafTask(ScheduleTaskOption task)
    {
        if (task == null) return false;
        // The non-blank Id check matters downstream, because EvaluateForDate calls t.Id.Trim() and
        // uses it as a lookup key with no further null check.
        return task.IsActive
               && !task.IsSummary
               && !task.IsMilestone
               && !task.IsExcludedFlag1
               && !string.IsNullOrWhiteSpace(task.Id);
    }

    /// <summary>
    /// 目前是否整份 tasks 都還沒有有效日期（可用來觸發 file 的 hydrate）。
    /// 僅在 task 是 edit-leaf 且同時缺 Start/Finish 時才算要 hydrate，避免對正常 edit-leaf 一律放行。
    /// </summary>
    public static bool NeedsDateHydration(IReadOnlyList<ScheduleTaskOption> tasks)
    {
        if (tasks == null || tasks.Count == 0) return false;
        bool any = false;
        foreach (var t in tasks)
        {
            if (!IsEditableLeafTask(t)) continue;
            any = true;
            // One dated editable leaf is enough to treat the whole list as already hydrated, so
            // the loop stops at the first one it finds.
            if (t.StartUtcMs > 0L || t.EndUtcMs > 0L) return false;
        }
        // Stays false when the list has no editable leaves at all, so a list of only summaries or
        // milestones never asks for hydration.
        return any;
    }

    public static (long start, long end) GetUtcDayWindow(DateTime date)
    {
        // Only the calendar Year, Month and Day are used and the Kind is ignored, so the window
        // runs from UTC midnight of that date, not local midnight.
        var utcStart = new DateTimeOffset(date.Year, date.Month, date.Day, 0, 0, 0, TimeSpan.Zero);
        long start = utcStart.ToUnixTimeMilliseconds();
        // The end is inclusive, 86,399,999 ms after the start, so callers test ranges with <=
        // dayEnd and >= dayStart.
        long end = start + DayMs - 1L;
        return (start, end);
    }

    /// <summary>
    /// 產出指定日期的 TODAY 列表結果。
    /// 規則：
    ///  - 可編輯葉節點：IsActive、!IsSummary、!IsMilestone、!IsExcludedFlag1
    ///  - 逾期：End &lt; dayStart 且 Progress &lt; 0.999（避免完工但資料更新較慢者）
    ///  - 今日進行中：當次任務 [Start, End] 與 [dayStart, dayEnd] 交集；End==0 視為取 Start 那天起算
    /// </summary>
    public static TodayTasksEvaluationResult EvaluateForDate(
        IReadOnlyList<ScheduleTaskOption> tasks,
        DateTime selectedDate,
        string projectFile,
        string projectName,
        IReadOnlyDictionary<string, ScheduleProgressSubmissionSnapshot> submissionsByTaskId = null,
        bool canApprove = false,
        DateTime? referenceToday = null,
        DailyWorkPlanSnapshot dailyPlan = null,
        DailyPlanReportPhase reportPhase = DailyPlanReportPhase.Morning)
    {
        List<TodayTaskCardItem> result = new();
        // The dictionary is keyed by the trimmed TaskId and compared case-insensitively, so a plan
        // id can match a schedule Id or RowTaskId that differs only in case or surrounding spaces.
        var planByTask = new Dictionary<string, DailyWorkPlanItemSnapshot>(StringComparer.OrdinalIgnoreCase);

        if (dailyPlan?.Items != null)
        {
            foreach (var p in dailyPlan.Items)
            {
                // When several plan items share a task id, the first one wins. Items with blank
                // ids are dropped and never become cards.
                if (p != null && !string.IsNullOrWhiteSpace(p.TaskId) && !planByTask.ContainsKey(p.TaskId.Trim()))
                    planByTask[p.TaskId.Trim()] = p;
            }
        }

        // The empty result comes back only when there are no tasks and no plan items; a plan with
        // no tasks still produces stub cards below.
        if ((tasks == null || tasks.Count == 0) && planByTask.Count == 0)
            return new TodayTasksEvaluationResult(result, 0, 0, 0, 0, 0, 0);

        var (dayStart, dayEnd) = GetUtcDayWindow(selectedDate.Date);
        // referenceToday lets callers pin "today" for tests or other time zones. Without it the
        // local date is used, while the day window itself is UTC.
        DateTime todayRef = (referenceToday ?? DateTime.Today).Date;
        bool isSelectedToday = selectedDate.Date == todayRef;
        // Holds both the Id and the RowTaskId of every emitted task, so a plan item keyed by
        // either one is not added a second time as a stub.
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (tasks != null)
        {
            foreach (var t in tasks)
            {
                if (!IsEditableLeafTask(t)) continue;
                string tid = t.Id.Trim();
                // The plan is looked up by Id first and by RowTaskId only when that lookup fails.
                planByTask.TryGetValue(tid, out var plan);
                if (plan == null && !string.IsNullOrWhiteSpace(t.RowTaskId))
                    planByTask.TryGetValue(t.RowTaskId.Trim(), out plan);

                long start = t.StartUtcMs;
                // The end is EndUtcMs when it is positive and not before start; otherwise start
                // plus the duration; otherwise a positive EndUtcMs even if it lies before start;
                // otherwise start. Example: a start with no end and DurationDays 2.5 gives end =
                // start + 216,000,000 ms.
                long end = t.EndUtcMs >= start && t.EndUtcMs > 0
                    ? t.EndUtcMs
                    : (start > 0 && t.DurationDays > 0
                        ? start + (long)Math.Round(t.DurationDays * DayMs)
                        : (t.EndUtcMs > 0 ? t.EndUtcMs : start));
                double absoluteProgress = Math.Clamp(t.Progress, 0d, 1d);

                // The 0.999 threshold treats a task at 99.9% or more as complete, so it is never
                // overdue.
                bool isOverdue = end > 0 && end < dayStart && absoluteProgress < 0.999d;
                // A positive start is required, so a task that has only an end date can become
                // overdue but never "today".
                bool isToday = start > 0 && end >= start && start <= dayEnd && end >= dayStart;
                // A plan entry keeps the task on the list even when it is neither overdue nor
                // scheduled on the selected day.
                bool isPlannedOnly = plan != null;
                if (!isOverdue && !isToday && !isPlannedOnly) continue;

                // The gap is rounded up to whole days with a minimum of 1. An end 1 ms before
                // dayStart gives 1; an end 36 hours before gives ceil(1.5) = 2.
                int daysOverdue = isOverdue
                    ? (int)Math.Max(1, Math.Ceiling((dayStart - end) / (double)DayMs))
                    : 0;
                // The planned percent is chosen in this order: 100 for overdue tasks; the stored
                // PlannedProgress when the selected day is today and that value is positive;
                // linear elapsed time over the span; otherwise the stored value.
                int plannedPctForDay;
                if (isOverdue)
                    plannedPctForDay = 100;
                else if (isSelectedToday && t.PlannedProgress > 0d)
                    plannedPctForDay = (int)Math.Round(Math.Clamp(t.PlannedProgress, 0d, 1d) * 100d);
                else if (start > 0 && end > start)
                {
                    double total = (double)(end - start);
                    // Elapsed time is measured to the end of the selected day. Example: a 4-day
                    // span starting at UTC midnight, viewed on its third day, gives (3 days − 1
                    // ms) / 4 days, which rounds to 75. On the last day it reaches 100, and before
                    // the start it is 0.
                    double elapsed = dayEnd >= start ? (double)(dayEnd - start) : 0;
                    double ratio = Math.Clamp(elapsed / total, 0d, 1d);
                    plannedPctForDay = (int)Math.Round(ratio * 100d);
                }
                else
                    plannedPctForDay = (int)Math.Round(Math.Clamp(t.PlannedProgress, 0d, 1d) * 100d);

                int actualPctForDay = (int)Math.Round(absoluteProgress * 100d);
                // Only for past days, and only when the schedule still shows 0%, the evening
                // actual recorded in the plan replaces the schedule progress.
                if (plan != null && selectedDate.Date < todayRef && plan.EveningActualPct > 0 && actualPctForDay == 0)
                    actualPctForDay = Math.Clamp(plan.EveningActualPct, 0, 100);

                var submission = ResolveSubmission(submissionsByTaskId, t);
                string breadcrumb = CleanBreadcrumb(t.ParentSummaryName, projectName);
                string dateRange = FormatDateRange(start, end, t.DurationDays);

                // A pending submission's proposed percent pre-fills the draft; any other status,
                // or no submission, starts from the actual percent. The status is compared
                // case-insensitively.
                int draftPct = submission != null && string.Equals(submission.Status, "pending", StringComparison.OrdinalIgnoreCase)
                    ? submission.ProposedPercent
                    : actualPctForDay;

                // Cards that are on the list only because of a plan entry still get
                // HappeningToday, since TimingKind has just the two values used here.
                var item = new TodayTaskCardItem
                {
                    ProjectFile = projectFile ?? string.Empty,
                    ProjectName = projectName ?? string.Empty,
                    Task = t,
                    TimingKind = isOverdue ? TodayTaskTimingKind.Overdue : TodayTaskTimingKind.HappeningToday,
                    DaysOverdue = daysOverdue,
                    PlannedPct = plannedPctForDay,
                    ActualPct = actualPctForDay,
                    DateRangeText = dateRange,
                    SectionBreadcrumb = breadcrumb,
                    PendingSubmission = submission,
                    CanCurrentUserApprove = canApprove,
                    DraftPercent = draftPct,
                    IsPlannedForDay = plan != null,
                    PlanStartPct = plan?.StartPct ?? actualPctForDay,
                    PlanTargetPct = plan?.TargetPct ?? 100,
                    PlanNote = plan?.PlannedNote ?? string.Empty,
                    PlanEveningNote = plan?.EveningNote ?? string.Empty,
                    PlanVarianceReason = plan?.VarianceReason ?? string.Empty,
                    CarriedFromDateText = plan?.CarriedFromDate ?? string.Empty,
                    DraftPlanTargetPct = plan?.TargetPct ?? 100,
                    DraftPlanNote = plan?.PlannedNote ?? string.Empty,
                    DraftPlanEveningNote = plan?.EveningNote ?? string.Empty,
                    DraftPlanVarianceReason = plan?.VarianceReason ?? string.Empty,
                    PlanReportPhase = reportPhase
                };
                result.Add(item);
                emitted.Add(tid);
                if (!string.IsNullOrWhiteSpace(t.RowTaskId))
                    emitted.Add(t.RowTaskId.Trim());
            }
        }

        // What remains here are plan items that matched no emitted editable leaf, for example
        // tasks missing from the list or no longer active. Each becomes a card built from the plan
        // snapshot.
        foreach (var kv in planByTask)
        {
            if (emitted.Contains(kv.Key)) continue;
            var p = kv.Value;
            int actual = Math.Clamp(p.ActualPct, 0, 100);
            // The stub has no start or end date. Its Id is the untrimmed TaskId from the plan.
            var stub = new ScheduleTaskOption
            {
                Id = p.TaskId,
                RowTaskId = p.RowTaskId,
                Wbs = p.Wbs,
                Name = p.TaskName,
                ParentSummaryName = p.ParentSummaryName,
                IsActive = true,
                Progress = actual / 100d,
                PlannedProgress = p.SchedulePlannedPct / 100d
            };
            result.Add(new TodayTaskCardItem
            {
                ProjectFile = projectFile ?? string.Empty,
                ProjectName = projectName ?? string.Empty,
                Task = stub,
                TimingKind = p.IsOverdueAtPlan ? TodayTaskTimingKind.Overdue : TodayTaskTimingKind.HappeningToday,
                DaysOverdue = p.DaysOverdueAtPlan,
                PlannedPct = p.SchedulePlannedPct,
                ActualPct = actual,
                DateRangeText = selectedDate.ToString("dd-MMM", CultureInfo.InvariantCulture),
                SectionBreadcrumb = CleanBreadcrumb(p.ParentSummaryName, projectName),
                CanCurrentUserApprove = canApprove,
                DraftPercent = actual,
                IsPlannedForDay = true,
                PlanStartPct = p.StartPct,
                PlanTargetPct = p.TargetPct,
                PlanNote = p.PlannedNote,
                PlanEveningNote = p.EveningNote,
                PlanVarianceReason = p.VarianceReason,
                CarriedFromDateText = p.CarriedFromDate,
                DraftPlanTargetPct = p.TargetPct,
                DraftPlanNote = p.PlannedNote,
                DraftPlanEveningNote = p.EveningNote,
                DraftPlanVarianceReason = p.VarianceReason,
                PlanReportPhase = reportPhase
            });
        }

        // The sort comes before counting only for the returned order; the counts do not depend on
        // it.
        result.Sort(CompareTodayCards);

        int overdue = 0, today = 0, inProgress = 0, done = 0, planned = 0;
        foreach (var c in result)
        {
            if (c.IsOverdue) overdue++;
            if (c.TimingKind == TodayTaskTimingKind.HappeningToday) today++;
            if (c.IsInProgress) inProgress++;
            if (c.IsDone) done++;
            if (c.IsPlannedForDay) planned++;
        }

        return new TodayTasksEvaluationResult(result, result.Count, overdue, today, inProgress, done, planned);
    }

    /// <summary>
    /// 依搜尋關鍵字進行客戶端過濾（任務名稱 / WBS / TASK_UID / 脈絡）。大小寫不敏感。
    /// </summary>
    public static List<TodayTaskCardItem> FilterItems(
        IReadOnlyList<TodayTaskCardItem> items,
        TodayTaskFilterKind filter,
        string searchQuery)
    {
        List<TodayTaskCardItem> result = new();
        if (items == null || items.Count == 0) return result;

        // An empty or whitespace query skips text matching entirely, so only the category filter
        // applies.
        string q = (searchQuery ?? string.Empty).Trim();
        foreach (var c in items)
        {
            if (c == null) continue;
            // Any filter value not listed, such as an "all" option, lets every card through.
            bool matchFilter = filter switch
            {
                TodayTaskFilterKind.Overdue => c.IsOverdue,
                TodayTaskFilterKind.Today => c.TimingKind == TodayTaskTimingKind.HappeningToday,
                TodayTaskFilterKind.InProgress => c.IsInProgress,
                TodayTaskFilterKind.Done => c.IsDone,
                TodayTaskFilterKind.Planned => c.IsPlannedForDay,
                _ => true
            };
            if (!matchFilter) continue;

            if (q.Length > 0)
            {
                bool hit = false;
                var t = c.Task;
                // A case-insensitive substring match on any one of these fields keeps the card.
                // RowTaskId and the breadcrumb are checked only when present.
                if (t.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    t.Wbs.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    t.Id.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(t.RowTaskId) && t.RowTaskId.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(c.SectionBreadcrumb) && c.SectionBreadcrumb.Contains(q, StringComparison.OrdinalIgnoreCase)))
                {
                    hit = true;
                }
                if (!hit) continue;
            }

            // Cards that match keep their input order, so the sort order from EvaluateForDate is
            // preserved.
            result.Add(c);
        }
        return result;
    }

    /// <summary>
    /// 建立週起始（週日）帶註記的 7 格週曆。
    /// 註記規則：
    ///   - Overdue：任務結束早於該日，但尚未完工（End &lt; dayStart && Progress &lt; 0.999）。
    ///   - ActiveToday：該日在 [Start, End] 區間內且任務未完工。
    /// </summary>
    public static List<TodayCalendarDayCell> BuildWeekStrip(DateTime selectedDate, IReadOnlyList<ScheduleTaskOption> tasks, DateTime? referenceToday = null)
    {
        var anchor = selectedDate.Date;
        var today = (referenceToday ?? DateTime.Today).Date;
        // Sunday is 0 in DayOfWeek, so subtracting it lands on the Sunday of that week. A
        // Wednesday (3) steps back 3 days.
        int dow = (int)anchor.DayOfWeek;
        var start = anchor.AddDays(-dow);

        var dates = new DateTime[7];
        for (int i = 0; i < 7; i++) dates[i] = start.AddDays(i);
        // The selected date's month counts as the active month, so strip days that spill into the
        // next or previous month come out with IsCurrentMonth false.
        return BuildDayCellsForDates(dates, anchor, today, anchor.Month, tasks);
    }

    /// <summary>建立 6 週 x 7 天的月曆格子（週日起始，含月前/月後溢行）。</summary>
    public static List<TodayCalendarDayCell> BuildMonthGrid(DateTime displayMonth, DateTime selectedDate, IReadOnlyList<ScheduleTaskOption> tasks, DateTime? referenceToday = null)
    {
        var monthStart = new DateTime(displayMonth.Year, displayMonth.Month, 1);
        var selected = selectedDate.Date;
        var today = (referenceToday ?? DateTime.Today).Date;
        // 42 cells always cover a whole month: the worst case, a 31-day month starting on a
        // Saturday, needs 6 + 31 = 37.
        int dow = (int)monthStart.DayOfWeek;
        var gridStart = monthStart.AddDays(-dow);

        var dates = new DateTime[42];
        for (int i = 0; i < 42; i++) dates[i] = gridStart.AddDays(i);
        // The selected date can fall outside the grid or the displayed month, and then no cell is
        // marked selected.
        return BuildDayCellsForDates(dates, selected, today, monthStart.Month, tasks);
    }

    private static List<TodayCalendarDayCell> BuildDayCellsForDates(DateTime[] dates, DateTime selectedDate, DateTime today, int activeMonth, IReadOnlyList<ScheduleTaskOption> tasks)
    {
        int n = dates.Length;
        long[] dayStarts = new long[n];
        long[] dayEnds = new long[n];
        int[] overdue = new int[n];
        int[] active = new int[n];

        for (int i = 0; i < n; i++)
        {
            var window = GetUtcDayWindow(dates[i]);
            dayStarts[i] = window.start;
            dayEnds[i] = window.end;
        }

        // With no tasks, every cell still comes back with zero counts.
        if (tasks != null && tasks.Count > 0 && n > 0)
        {
            long firstDayStart = dayStarts[0];
            long lastDayEnd = dayEnds[n - 1];

            foreach (var t in tasks)
            {
                if (!IsEditableLeafTask(t)) continue;

                long start = t.StartUtcMs;
                long end = t.EndUtcMs >= start && t.EndUtcMs > 0
                    ? t.EndUtcMs
                    : (start > 0 && t.DurationDays > 0
                        ? start + (long)Math.Round(t.DurationDays * DayMs)
                        : (t.EndUtcMs > 0 ? t.EndUtcMs : start));
                // Tasks with neither a start nor an end are left out of every cell.
                if (start <= 0 && end <= 0) continue;
                // Tasks that start after the last day shown cannot be overdue or active in any
                // cell.
                if (start > lastDayEnd) continue;

                double absoluteProgress = Math.Clamp(t.Progress, 0d, 1d);
                // Tasks that were complete before the first cell cannot count in any cell, so they
                // are skipped before the per-day loop.
                if (end > 0 && end < firstDayStart && absoluteProgress >= 0.999d) continue;

                for (int i = 0; i < n; i++)
                {
                    // Overdue takes precedence, and each task counts at most once per cell.
                    // Example: a 50%-done task ending on cell 2 is active in cells up to 2 and
                    // overdue from cell 3 on. Active cells are counted whatever the progress.
                    if (end > 0 && end < dayStarts[i] && absoluteProgress < 0.999d)
                        overdue[i]++;
                    else if (start > 0 && end >= start && start <= dayEnds[i] && end >= dayStarts[i])
                        active[i]++;
                }
            }
        }

        var list = new List<TodayCalendarDayCell>(n);
        for (int i = 0; i < n; i++)
        {
            var d = dates[i];
            // IsToday and IsSelected are exact DateTime comparisons; they match because every date
            // passed in is a midnight value.
            list.Add(new TodayCalendarDayCell
            {
                Date = d,
                IsCurrentMonth = d.Month == activeMonth,
                IsToday = d == today,
                IsSelected = d == selectedDate,
                OverdueCount = overdue[i],
                ActiveTodayCount = active[i]
            });
        }
        return list;
    }

    private static ScheduleProgressSubmissionSnapshot ResolveSubmission(
        IReadOnlyDictionary<string, ScheduleProgressSubmissionSnapshot> map,
        ScheduleTaskOption task)
    {
        if (map == null || map.Count == 0) return null;
        // The schedule Id is tried before the RowTaskId, so a submission stored under the Id wins
        // when both keys exist.
        if (!string.IsNullOrWhiteSpace(task.Id) && map.TryGetValue(task.Id.Trim(), out var bySchedule)) return bySchedule;
        if (!string.IsNullOrWhiteSpace(task.RowTaskId) && map.TryGetValue(task.RowTaskId.Trim(), out var byRow)) return byRow;
        return null;
    }

    private static string CleanBreadcrumb(string parentSummaryName, string projectName)
    {
        string n = (parentSummaryName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(n)) return string.Empty;
        // A parent whose name equals the project name is the root summary, so it is hidden to
        // avoid repeating the project on every card.
        if (!string.IsNullOrWhiteSpace(projectName) &&
            string.Equals(n, projectName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }
        return n;
    }

    private static string FormatDateRange(long startMs, long endMs, double durationDays)
    {
        // The day is taken in UTC, the same as the evaluation windows. A missing start or end
        // shows as "-".
        string startStr = startMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(startMs).UtcDateTime.ToString("dd-MMM", CultureInfo.InvariantCulture) : "-";
        string endStr = endMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(endMs).UtcDateTime.ToString("dd-MMM", CultureInfo.InvariantCulture) : "-";
        // The duration is rounded with Math.Round's default to-even rule and shown as at least 1:
        // 0.4 gives "1d" and 2.5 gives "2d". With no positive duration the suffix is left off.
        string dur = durationDays > 0 ? $" · {Math.Max(1d, Math.Round(durationDays)):0}d" : string.Empty;
        return $"{startStr} – {endStr}{dur}";
    }

    /// <summary>當日優先：已排程 → 逾期 → 逾期天數 → 未完成 → 重要 → WBS。</summary>
    private static int CompareTodayCards(TodayTaskCardItem a, TodayTaskCardItem b)
    {
        // For bool, CompareTo puts true above false, so comparing b against a puts planned cards
        // first. The same pattern is used for overdue and critical.
        int cmp = b.IsPlannedForDay.CompareTo(a.IsPlannedForDay);
        if (cmp != 0) return cmp;

        cmp = b.IsOverdue.CompareTo(a.IsOverdue);
        if (cmp != 0) return cmp;

        // Days overdue break ties only when both cards are overdue; for others DaysOverdue is 0
        // anyway.
        if (a.IsOverdue && b.IsOverdue)
        {
            cmp = b.DaysOverdue.CompareTo(a.DaysOverdue);
            if (cmp != 0) return cmp;
        }

        // Comparing a against b here puts unfinished cards before done ones.
        cmp = a.IsDone.CompareTo(b.IsDone);
        if (cmp != 0) return cmp;

        cmp = b.Task.IsCritical.CompareTo(a.Task.IsCritical);
        if (cmp != 0) return cmp;

        return CompareWbsNatural(a.Task.Wbs, b.Task.Wbs, a.Task.Id, b.Task.Id);
    }

    private static int CompareWbsNatural(string wbsA, string wbsB, string idA, string idB)
    {
        // When the WBS is blank, the task Id is compared in its place, split on dots the same way.
        string A = !string.IsNullOrWhiteSpace(wbsA) ? wbsA.Trim() : (idA ?? string.Empty);
        string B = !string.IsNullOrWhiteSpace(wbsB) ? wbsB.Trim() : (idB ?? string.Empty);
        string[] aSegments = A.Split('.', StringSplitOptions.RemoveEmptyEntries);
        string[] bSegments = B.Split('.', StringSplitOptions.RemoveEmptyEntries);
        int max = Math.Min(aSegments.Length, bSegments.Length);
        for (int i = 0; i < max; i++)
        {
            bool aNum = int.TryParse(aSegments[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int aInt);
            bool bNum = int.TryParse(bSegments[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int bInt);
            // Segments that are numeric on both sides compare as integers, so "1.9" sorts before
            // "1.10". Any other pair compares as text, ignoring case.
            int cmp = aNum && bNum
                ? aInt.CompareTo(bInt)
                : string.Compare(aSegments[i], bSegments[i], StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
        }
        // When all shared segments are equal, the shorter code sorts first, so "1.2" comes before
        // "1.2.1".
        return aSegments.Length.CompareTo(bSegments.Length);
    }

    /// <summary>
    /// 晨報提案名單：未完成、尚未列入今日計畫之葉節點，依「重要且逾期 → 逾期 → 天數 → 重要 → 今日開工 → WBS」排序取前 N 筆（預設 5）。
    /// </summary>
    public static List<TodayTaskCardItem> SelectSmartMorningPlanCandidates(
        IReadOnlyList<TodayTaskCardItem> items,
        int maxCount = 5)
    {
        // A maxCount of zero or below, or no items, gives an empty list rather than an error.
        if (items == null || items.Count == 0 || maxCount <= 0)
            return new List<TodayTaskCardItem>();

        // LINQ ordering is stable, and each key is applied in turn; the descending bool keys put
        // true first. Planned cards are excluded, so the stub cards built from a plan never appear
        // here.
        return items
            .Where(c => c != null && !c.IsPlannedForDay && !c.IsDone && IsEditableLeafTask(c.Task))
            .OrderByDescending(c => c.Task.IsCritical && c.IsOverdue)
            .ThenByDescending(c => c.IsOverdue)
            .ThenByDescending(c => c.DaysOverdue)
            .ThenByDescending(c => c.Task.IsCritical)
            .ThenByDescending(c => c.TimingKind == TodayTaskTimingKind.HappeningToday)
            .ThenBy(c => c, Comparer<TodayTaskCardItem>.Create((a, b) =>
                CompareWbsNatural(a.Task.Wbs, b.Task.Wbs, a.Task.Id, b.Task.Id)))
            .Take(maxCount)
            .ToList();
    }

    /// <summary>日報風險／阻礙標準分類。</summary>
    public static readonly string[] BlockerCategories =
    {
        "Weather / Rain",
        "Material",
        "Manpower",
        "Drawing / RFI",
        "Equipment",
        "Access / Hold"
    };
}
