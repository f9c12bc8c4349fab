/*
 * Audits each task of a project snapshot against fixed scheduling rules and returns a report with
 * a list of issues, a 0–100 score and a letter grade. Analyze first indexes tasks by Id and works
 * out the project start, finish and working minutes per day. It then runs every rule on each
 * non-summary task, appending issues through AddIssue, and adds one project-wide issue for the
 * share of non-FS relations. FinalizeScoreAndGrade runs last and turns the severities in
 * report.Issues into the score. PopulateSuccessorsFromPredecessors and NormalizeEvtarelTaskName
 * are public static helpers that share the predecessor token and naming patterns with Analyze.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Calculations
{
    /// <summary>
    /// Holds no instance state: all patterns are static and read-only, so one instance can analyze
    /// any number of snapshots.
    /// </summary>
    public class ScheduleHealthChecker
    {
        /// <summary>
        /// Matches a minus sign followed by a number with an optional decimal point or comma and
        /// optional short unit letters, such as "5FS-2d" or "3SS-1.5w", or a negative count of
        /// hours, such as "- 4 hour".
        /// </summary>
        private static readonly Regex NegativeLagPattern = new Regex(@"-\s*(\d+(?:[\.,]\d+)?)\s*[mw]?[w]?d?\b|-\s*(\d+(?:[\.,]\d+)?)\s*hour", RegexOptions.Compiled);
        /// <summary>
        /// Captures a lag amount (group 1) and its unit word (group 2), such as "16 hours" giving
        /// 16 and "hour"; the sign is not captured.
        /// </summary>
        private static readonly Regex PositiveLagPattern = new Regex(@"(\d+(?:[\.,]\d+)?)\s*(day|hour|hr|week|month|วัน|ชั่วโมง|สัปดาห์|เดือน)", RegexOptions.Compiled);
        /// <summary>
        /// Matches a word made of optional digits, optional lowercase letters and then uppercase
        /// "SS", such as "12SS" in "12SS+2d"; an "SS" inside a longer word does not match because
        /// of the word boundaries.
        /// </summary>
        private static readonly Regex StartToStartPattern = new Regex(@"\b\d*[a-z]*SS\b", RegexOptions.Compiled);
        /// <summary>
        /// Parses one predecessor token into a task Id (group 1), an optional two-letter uppercase
        /// type (group 2) and an optional signed lag with a unit (group 3), such as "7FS+2 days";
        /// the token must contain nothing else apart from surrounding whitespace.
        /// </summary>
        private static readonly Regex PredecessorTokenPattern = new Regex(@"^\s*(\d+)\s*([A-Z]{2})?\s*([+\-]\s*\d+(?:[\.,]\d+)?\s*[a-zA-Zวันชั่วโมงสัปดาห์เดือน]*)?\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Lists the exact Thai terms whose misspelt 'เมซ' NormalizeEvtarelTaskName replaces;
        /// matching ignores case for the Latin parts such as "Open Air" and "premium".
        /// </summary>
        private static readonly Regex MezWrongPattern = new Regex(@"เมซเมอะอาคาร|เมซช่องบันได|เมซซอย|เมซOpen\s*Air|เมซpremium|เมซหน้ากาก|เมซใต้สะพาน", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches "LV" directly followed by digits, ignoring case and one leading zero, so "Lv01"
        /// and "lv1" capture "1".
        /// </summary>
        private static readonly Regex LevelPattern = new Regex(@"\bLV0?(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches any run of whitespace, which NormalizeEvtarelTaskName collapses to a single
        /// space.
        /// </summary>
        private static readonly Regex DoubleSpacePattern = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Runs every per-task rule in a single pass, adds the project-wide relation metric and
        /// then scores the report; a null settings argument falls back to a default
        /// HealthAuditSettings.
        /// </summary>
        public ScheduleHealthReport Analyze(ProjectSnapshot snapshot, HealthAuditSettings settings = null)
        {
            settings = settings ?? new HealthAuditSettings();
            var report = new ScheduleHealthReport { AnalyzedAt = DateTime.Now };
            // A null snapshot gives a report with only AnalyzedAt set, and scoring is never run
            // for it.
            if (snapshot == null)
                return report;

            var tasks = snapshot.Tasks ?? new List<TaskData>();
            report.ProjectName = snapshot.Name ?? string.Empty;
            report.TotalTasksCount = tasks.Count;
            int nonSummaryTotal = 0;
            // Lookup of predecessor Ids for the out-of-sequence check; the first task with a given
            // positive Id is kept and later duplicates are ignored.
            var taskDict = new Dictionary<int, TaskData>(tasks.Count);
            for (int i = 0; i < tasks.Count; i++)
            {
                var t = tasks[i];
                if (t == null) continue;
                if (t.Id > 0 && !taskDict.ContainsKey(t.Id)) taskDict[t.Id] = t;
                // The count covers every non-null task that is not a summary, and it becomes the
                // denominator of the score.
                if (!t.IsSummary) nonSummaryTotal++;
            }
            report.NonSummaryTasksCount = nonSummaryTotal;
            // Both bounds are date-only values; they exempt tasks that start or finish on the
            // project's own start or finish day from the missing-logic rules.
            var projectStart = GetProjectStart(snapshot, tasks);
            var projectFinish = GetProjectFinish(snapshot, tasks);
            var statusDate = snapshot.StatusDate;
            // Falls back to 480 minutes (8 hours) when there is no calendar or its minutes per day
            // is not positive; every minute-to-day conversion below uses this value.
            double minutesPerDay = (snapshot.Calendar != null && snapshot.Calendar.MinutesPerDay > 0) ? snapshot.Calendar.MinutesPerDay : 480.0;
            double hoursPerDay = minutesPerDay / 60.0;

            // Count of every parsed predecessor relation, and count of those whose type is not FS;
            // both feed the project-wide ratio issue after the loop.
            int predecessorEvtarelCount = 0;
            int predecessorEvtarelMismatchCount = 0;
            foreach (TaskData current in tasks)
            {
                if (current == null) continue;

                string predText = current.Predecessors ?? string.Empty;
                string succText = current.Successors ?? string.Empty;

                // A summary task is only checked for having predecessor text; its successor text
                // is not examined.
                if (current.IsSummary)
                {
                    if (!string.IsNullOrWhiteSpace(predText))
                    {
                        AddIssue(
                            report,
                            current,
                            IssueCategory.SummaryLogic,
                            IssueSeverity.Warning,
                            "Summary หรือ WBS group task ไม่ควรใส่ Dependency เพราะอาจทำให้เกิดการคำนวณพร้อม/ความขัดแย้งในระดับ Subtask และ Summary",
                            "ลบ Dependency และ Successor ออก แล้วย้าย Logic ไปไว้ใน Sub-task ทั้งหมด",
                            IssueAutoFix.FixSummaryDependencyKey);
                    }
                    // Summary tasks skip every rule below, so they never produce logic, float,
                    // progress or naming issues.
                    continue;
                }

                // เช็คการไม่มี Predecessors ยกเว้น Milestone ที่เริ่มพร้อมวันเริ่มโครงการ
                if (string.IsNullOrWhiteSpace(predText))
                {
                    // Only a milestone that starts on the project start day is exempt; a task with
                    // no predecessor is an Error, but a milestone is only a Warning.
                    if (!current.IsMilestone || !IsProjectStartTask(current, projectStart))
                    {
                        AddIssue(
                            report,
                            current,
                            IssueCategory.MissingLogic,
                            current.IsMilestone ? IssueSeverity.Warning : IssueSeverity.Error,
                            "ไม่มี Predecessor ทำให้ Network Logic ขาด อาจทำให้ CPM คำนวณผิดและ Gantt ไม่ถูกต้อง",
                            "เลือก Predecessor ให้ถูกต้องตาม Methodology");
                    }
                }

                // Any task that finishes on the project finish day is exempt, not only milestones,
                // because IsProjectFinishTask compares only the dates.
                if (string.IsNullOrWhiteSpace(succText) && !IsProjectFinishTask(current, projectFinish))
                {
                    AddIssue(
                        report,
                        current,
                        IssueCategory.MissingLogic,
                        current.IsMilestone ? IssueSeverity.Warning : IssueSeverity.Error,
                        "ไม่มี Successor ทำให้ Network Logic จบไม่สมบูรณ์",
                        "เลือก Successor ให้ถูกต้อง");
                }

                if (NegativeLagPattern.IsMatch(predText))
                {
                    AddIssue(
                        report,
                        current,
                        IssueCategory.LeadsAndLags,
                        IssueSeverity.Warning,
                        "พบ Negative Lag (Lead) ซึ่งจะทำให้ Logic ซ้อนทับกันผิดตำแหน่ง",
                        "แทนการใส่ Negative Lag ด้วยการลด Duration หรือแบ่งงาน",
                        IssueAutoFix.FixNegativeLagKey);
                }

                // Starts at -1 so that a value above zero means at least one lag exceeded the
                // limit; only the largest such lag is reported, so several long lags give a single
                // issue.
                double maxPositiveLagDays = -1;
                foreach (Match match in PositiveLagPattern.Matches(predText))
                {
                    if (predText.Substring(0, match.Index).TrimEnd().EndsWith("-", StringComparison.Ordinal)) continue;
                    if (!double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double lag))
                        continue;
                    // Weeks count as 5 days, months as 20 days, and hours are divided by
                    // hoursPerDay, so "16 hours" on a 480-minute day gives 16 / 8 = 2 days; a unit
                    // that contains none of these substrings or their Thai words is taken as
                    // days.
                    var unitStr = match.Groups[2].Value.ToLowerInvariant();
                    double lagInDays = lag;
                    if (unitStr.Contains("week") || unitStr.Contains("สัปดาห์")) lagInDays *= 5.0;
                    else if ((unitStr.Contains("month") && !unitStr.Contains("min")) || unitStr.Contains("เดือน")) lagInDays *= 20.0;
                    else if (unitStr.Contains("min")) lagInDays /= minutesPerDay;
                    else if (unitStr.Contains("h") || unitStr.Contains("ชั่วโมง")) lagInDays /= hoursPerDay;

                    // With MaxLagDays of 10, lags of 12 and 15 days give 15, while lags of 8 days
                    // are never recorded; when EnableMaxLagCheck is off, nothing is recorded.
                    if (settings.EnableMaxLagCheck && lagInDays > settings.MaxLagDays && lagInDays > maxPositiveLagDays)
                        maxPositiveLagDays = lagInDays;
                }

                if (maxPositiveLagDays > 0)
                {
                    AddIssue(
                        report,
                        current,
                        IssueCategory.LeadsAndLags,
                        IssueSeverity.Warning,
                        string.Format("พบ Positive Lag มาก ({0:0.0} วัน > {1} วัน) ซึ่งอาจบ่งชี้รอคอยไม่ได้", maxPositiveLagDays, settings.MaxLagDays),
                        "แบ่งงาน หรือแยก Activity ให้ Logic ชัดเจน");
                }

                // Flags any predecessor text that contains an SS relation token, whatever the
                // task's progress.
                if (StartToStartPattern.IsMatch(predText))
                {
                    AddIssue(
                        report,
                        current,
                        IssueCategory.RelationshipType,
                        IssueSeverity.Warning,
                        "พบการใช้ Relationship แปลก เช่น SS หรือ s s ให้ตรวจสอบความจำเป็น",
                        "ใช้ SS เฉพาะกรณีที่ตั้งใจจริง");
                }

                // ConstraintType is passed through as text, and IsHardConstraint accepts either a
                // numeric code or a name.
                if (IsHardConstraint(current.ConstraintType))
                {
                    AddIssue(
                        report,
                        current,
                        IssueCategory.HardConstraints,
                        IssueSeverity.Warning,
                        "พบ Constraint แบบ " + current.ConstraintType + " ที่อาจทำให้ Logic Network ไม่ยืดหยุน",
                        "ใช้ Constraint เฉพาะงานที่ต้องการบังคับจริง",
                        IssueAutoFix.FixHardConstraintKey);
                }

                // The limit is in working days, scaled by minutesPerDay: with HighDurationDays of
                // 20 and 480 minutes per day, a task of 10,560 minutes (22.0 days) is flagged.
                // Milestones are skipped here and checked separately below.
                if (settings.EnableHighDurationCheck && !current.IsMilestone && current.DurationMinutes > (settings.HighDurationDays * minutesPerDay))
                {
                    double durationDays = Math.Round(current.DurationMinutes / minutesPerDay, 1);
                    AddIssue(
                        report,
                        current,
                        IssueCategory.HighDuration,
                        IssueSeverity.Warning,
                        string.Format("Task Duration นาน ({0:0.0} วัน > {1} วัน) ยากต่อการควบคุม", durationDays, settings.HighDurationDays),
                        "พิจารณา decompose ออกเป็น task เล็ก ๆ");
                }

                // Only negative float beyond one hour counts, so small rounding-level negatives
                // are ignored; -960 minutes on a 480-minute day reports -2.0 days.
                if (current.TotalSlackMinutes < -60.0)
                {
                    double slackDays = Math.Round(current.TotalSlackMinutes / minutesPerDay, 1);
                    AddIssue(
                        report,
                        current,
                        IssueCategory.FloatIntegrity,
                        IssueSeverity.Error,
                        string.Format("พบ Negative Float วิกฤต ({0:0.0} วัน) จาก Constraint หรือ Date conflict ที่รุนแรง", slackDays),
                        "ตรวจสอบเรื่อง Constraint ที่แรงเกินไป (Must Finish / SNET) หรือแก้ Dependency");
                }

                // Tasks at 100% are skipped, since float on finished work no longer matters for
                // this rule.
                if (settings.EnableHighFloatCheck && current.PercentComplete < 100 && current.TotalSlackMinutes > (settings.HighFloatDays * minutesPerDay))
                {
                    double floatDays = Math.Round(current.TotalSlackMinutes / minutesPerDay, 1);
                    AddIssue(
                        report,
                        current,
                        IssueCategory.FloatIntegrity,
                        IssueSeverity.Warning,
                        string.Format("พบ Float สูง ({0:0.0} วัน > {1} วัน) บ่งชี้ Activity หลุดจาก Logic Network", floatDays, settings.HighFloatDays),
                        "เชื่อมต่อ Predecessor และ Successor ให้ครบตามตรรกะการก่อสร้าง");
                }

                // Both progress rules need a status date and compare date parts only, so times of
                // day never trigger them.
                if (statusDate.HasValue)
                {
                    DateTime sd = statusDate.Value.Date;
                    // An actual start or finish later than the status day is an Error; a date on
                    // the status day itself is allowed.
                    if ((current.ActualStart.HasValue && current.ActualStart.Value.Date > sd) ||
                        (current.ActualFinish.HasValue && current.ActualFinish.Value.Date > sd))
                    {
                        AddIssue(
                            report,
                            current,
                            IssueCategory.ProgressIntegrity,
                            IssueSeverity.Error,
                            "พบความผิดพลาดทาง Logic: อัปเดต Actual Start/Finish ล่วงหน้าไปเลยวันที่ Status Date",
                            "ตรวจสอบเรื่อง SNET และการอัปเดตป Actual Start 'นอก Status Week'");
                    }

                    // An unfinished task is flagged when its planned finish is before the status
                    // day, or when it has not started at all and its planned start is before the
                    // status day.
                    if (current.PercentComplete < 100 &&
                        ((current.Finish.HasValue && current.Finish.Value.Date < sd) ||
                         (current.PercentComplete == 0 && current.Start.HasValue && current.Start.Value.Date < sd)))
                    {
                        AddIssue(
                            report,
                            current,
                            IssueCategory.ForecastIntegrity,
                            IssueSeverity.Warning,
                            "ไม่ได้ทำ Forecast: แผนเหลือเวลาเหลือล้าหลัง Status Date หลุดจาก Logic Network ของ IMS",
                            "เช็คเรื่อง CPLI และคิดเวลางานรด Activity ในอนาคต");
                    }
                }

                // EVTAREL MS Project Guideline: relationship types of predecessors and out-of-sequence progress
                if (!string.IsNullOrWhiteSpace(predText))
                {
                    bool loggedEvtarelMismatch = false;
                    // Tokens are split on commas and semicolons; a token that does not fit
                    // PredecessorTokenPattern, or whose Id does not parse, is skipped and not
                    // counted.
                    string[] preds = predText.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int p = 0; p < preds.Length; p++)
                    {
                        Match pIdMatch = PredecessorTokenPattern.Match(preds[p]);
                        if (!pIdMatch.Success) continue;
                        string idStr = pIdMatch.Groups[1].Value;
                        if (!int.TryParse(idStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pId)) continue;

                        // A token without a type, such as "12" or "12+2d", is treated as FS, as is
                        // usual in predecessor text.
                        string pType = string.IsNullOrWhiteSpace(pIdMatch.Groups[2].Value) ? "FS" : pIdMatch.Groups[2].Value.Trim().ToUpperInvariant();

                        // Every parsed relation is counted, even after this task has already
                        // logged its out-of-sequence issue, so the project-wide ratio stays
                        // complete.
                        predecessorEvtarelCount++;
                        if (!string.Equals(pType, "FS", StringComparison.Ordinal))
                        {
                            predecessorEvtarelMismatchCount++;
                        }

                        // Only the first out-of-sequence predecessor per task is reported; the
                        // following tokens are still counted but not checked.
                        if (loggedEvtarelMismatch) continue;

                        // In-progress task whose FS predecessor is unfinished or whose SS predecessor has not started
                        if (current.PercentComplete > 0 && taskDict.TryGetValue(pId, out TaskData predTask))
                        {
                            // An in-progress task is out of sequence when an FS predecessor is
                            // below 100% or an SS predecessor is at 0%; other types and
                            // predecessors missing from taskDict are never flagged.
                            if ((string.Equals(pType, "FS", StringComparison.Ordinal) && predTask.PercentComplete < 100) ||
                                (string.Equals(pType, "SS", StringComparison.Ordinal) && predTask.PercentComplete == 0))
                            {
                                loggedEvtarelMismatch = true;
                                AddIssue(
                                    report,
                                    current,
                                    IssueCategory.OutOfSequence,
                                    IssueSeverity.Warning,
                                    string.Format("พบการประเมินงานรันแบบ Out-of-Sequence รุนแรง: งาน In-Progress {0}% แต่ Predecessor (ID {1}) เป็น {2} ไม่ใช่ SS", current.PercentComplete, pId, pType),
                                    "กรุณาแก้ไขประเภทความสัมพันธ์ ให้ตรงตาม EVTAREL.Metho: ถ้าส่ง Predecessor เป็น SS ให้ใช้ SS เท่านั้น / ถ้า FS ให้ใช้ FS เท่านั้น");
                            }
                        }
                    }
                }

                // EVTAREL MS Project Guideline: Mandatory Milestone Integrity (Zero duration)
                if (current.IsMilestone && current.DurationMinutes > 0.01)
                {
                    // Any duration above 0.01 minutes on a milestone is an Error; the issue
                    // carries "0" as the suggested duration for the auto-fix.
                    double actualDays = Math.Round(current.DurationMinutes / minutesPerDay, 1);
                    AddIssue(
                        report,
                        current,
                        IssueCategory.MilestoneIntegrity,
                        IssueSeverity.Error,
                        string.Format("Milestone Task มีค่าระยะเวลา (Duration) เท่ากับ {0:0.0} วัน ไม่ใช่ 0 วัน ซึ่งไม่ถูกต้องตามหลัก EVTAREL", actualDays),
                        "กรุณาเปลี่ยน Checkbox 'Mark task as Milestone' ให้เปิดติ๊กถูก หรือบังคับให้ระยะ Duration เป็น 0 วัน",
                        IssueAutoFix.FixEvtarelMilestoneDurationKey,
                        "0");
                }

                // EVTAREL MS Project Guideline: Systematic Task Naming (Dictionary)
                string normalizedName = NormalizeEvtarelTaskName(current.Name);
                // An empty normalized name (a null or blank task name) produces no naming issue.
                if (!string.IsNullOrEmpty(normalizedName))
                {
                    // The comparison is ordinal, so differences in spacing or in letter case of
                    // "LV" are enough to raise the Info issue with the normalized name as the
                    // suggested fix.
                    bool nameDiffers = !string.Equals(current.Name ?? string.Empty, normalizedName, StringComparison.Ordinal);
                    if (nameDiffers)
                    {
                        AddIssue(
                            report,
                            current,
                            IssueCategory.NamingStandard,
                            IssueSeverity.Info,
                            "การตั้งชื่อ Activity ไม่ได้ตาม EVTAREL Naming Standards ควรเป็น '" + normalizedName + "' (เช็คตัวบุพบท ชSe 'เมอะ' เป็น 'เมศ' หรือความเด้นอีสา)",
                            "แจ้งงานงานให้ใส่คำว่า 'LV 0x' แทนชื่อำป่า และใช้คำว่า 'เมศ' แทน 'เมอะ'",
                            IssueAutoFix.FixEvtarelTaskNameKey,
                            normalizedName);
                    }
                }
            }

            // Metric สำหรับโปรเจกต์ที่มีความสัมพันธ์ตั้งแต่ 10 รายการขึ้นไป
            if (predecessorEvtarelCount >= 10 && ((double)predecessorEvtarelMismatchCount / predecessorEvtarelCount) <= 0.10)
            {
                // The issue needs at least 10 parsed relations and at most 10% of them non-FS: 3
                // non-FS out of 30 is exactly 10% and is reported, while 4 out of 30 is 13.3% and
                // is not.
                double pct = Math.Round((double)predecessorEvtarelMismatchCount / predecessorEvtarelCount * 100.0, 1);
                // Added directly, not through AddIssue, because it belongs to no task: TaskId and
                // TaskUid are 0 and the project name stands as the task name. Info severity keeps
                // it out of the score.
                report.Issues.Add(
                    new ScheduleIssue
                    {
                        TaskId = 0,
                        TaskUid = 0,
                        TaskName = report.ProjectName,
                        Wbs = "EVTAREL",
                        Category = IssueCategory.RelationshipType,
                        Severity = IssueSeverity.Info,
                        Description = string.Format("พบโปรเจกต์มากกว่า 10 งาน: ใหัใช้ ความสัมพันธ์_[SS] แค่ {0}% ({1} จาก {2} relations) ซึ่งต่ำกว่ามาตรฐาน EVTAREL SS > 10%", pct, predecessorEvtarelMismatchCount, predecessorEvtarelCount),
                        Recommendation = "จัดเรียงความสัมพันธ์ Dependencies ของงาน Semi-auto หรือ Interface ให้เป็น SS เพื่อ Out-Of-Sequence Tracking"
                    }
                );
            }

            // Must run after every issue has been added, since the score is built only from
            // report.Issues.
            FinalizeScoreAndGrade(report);
            return report;
        }

        /// <summary>
        /// Dictionary-based pass that fills empty Successors from the Predecessors of other tasks.
        /// </summary>
        public static void PopulateSuccessorsFromPredecessors(IList<TaskData> tasks)
        {
            // Fills blank Successors text in place from the other tasks' predecessor lists;
            // Analyze does not call it, so its successor checks see whatever text is present when
            // Analyze runs.
            if (tasks == null || tasks.Count == 0) return;

            // Both maps are keyed by predecessor Id: the list keeps successor Ids in the order
            // they were first seen, and the set stops the same successor from being added twice.
            var missingSuccs = new Dictionary<int, List<int>>();
            var existingMap = new Dictionary<int, HashSet<int>>();

            for (int i = 0; i < tasks.Count; i++)
            {
                var t = tasks[i];
                if (t == null || t.Id <= 0 || string.IsNullOrWhiteSpace(t.Predecessors)) continue;

                string[] tokens = t.Predecessors.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int k = 0; k < tokens.Length; k++)
                {
                    var m = PredecessorTokenPattern.Match(tokens[k]);
                    if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int predId) && predId > 0)
                    {
                        if (!existingMap.TryGetValue(predId, out HashSet<int> set))
                        {
                            set = new HashSet<int>();
                            existingMap[predId] = set;
                            missingSuccs[predId] = new List<int>();
                        }
                        // If task 5 lists "2,2SS", task 2 gets 5 only once.
                        if (set.Add(t.Id))
                        {
                            missingSuccs[predId].Add(t.Id);
                        }
                    }
                }
            }

            // Nothing to fill when no token parsed to a positive Id.
            if (missingSuccs.Count == 0) return;

            for (int i = 0; i < tasks.Count; i++)
            {
                var t = tasks[i];
                // Tasks that already have successor text are left untouched, even when their text
                // omits successors that were found here.
                if (t != null && t.Id > 0 && string.IsNullOrWhiteSpace(t.Successors))
                {
                    if (missingSuccs.TryGetValue(t.Id, out List<int> succIds) && succIds.Count > 0)
                    {
                        // If tasks 5 and 7 both list predecessor 2 and task 2 has blank
                        // successors, it becomes "5,7"; the joined Ids carry no relation type or
                        // lag.
                        t.Successors = string.Join(",", succIds);
                    }
                }
            }
        }

        /// <summary>
        /// Score counts tasks, not issues: a task with many Errors costs the same as a task with
        /// one.
        /// </summary>
        private static void FinalizeScoreAndGrade(ScheduleHealthReport report)
        {
            // At least 1 to avoid division by zero when there are no non-summary tasks.
            int analyzableTasks = Math.Max(1, report.NonSummaryTasksCount);
            var criticalTaskIds = new HashSet<int>();
            var warningTaskIds = new HashSet<int>();
            // Info issues are ignored; Error and Warning issues are grouped by TaskId, so the
            // project-wide issue with TaskId 0 never counts.
            foreach (var issue in report.Issues)
            {
                if (issue == null) continue;

                if (issue.Severity == IssueSeverity.Error)
                {
                    criticalTaskIds.Add(issue.TaskId);
                }
                else if (issue.Severity == IssueSeverity.Warning)
                {
                    warningTaskIds.Add(issue.TaskId);
                }
            }
            // A task with both an Error and a Warning counts only as critical.
            foreach (int id in criticalTaskIds)
            {
                warningTaskIds.Remove(id);
            }

            double criticalPercentage = (double)criticalTaskIds.Count / analyzableTasks;
            double warningPercentage = (double)warningTaskIds.Count / analyzableTasks;

            // With 50 tasks, 5 with Errors and 10 with only Warnings: 0.1 × 70 + 0.2 × 30 = 13, so
            // the score is 87 and the grade is B.
            double penalty = (criticalPercentage * 70.0) + (warningPercentage * 30.0);
            double finalScore = 100.0 - penalty;
            // Rounded to one decimal and clamped to 0–100, since summary-task warnings are counted
            // against a denominator that excludes summaries and the penalty can exceed 100.
            finalScore = Math.Max(0.0, Math.Min(100.0, Math.Round(finalScore, 1)));
            report.HealthScore = finalScore;

            // Each grade band is 10 points wide from 90 down to 60; anything below 60 is F.
            if (finalScore >= 90)
            {
                report.HealthGrade = "A";
                report.HealthStatus = "Excellent Status / สภาพแขงแกรง";
            }
            else if (finalScore >= 80)
            {
                report.HealthGrade = "B";
                report.HealthStatus = "Good / สภาพพอใช้";
            }
            else if (finalScore >= 70)
            {
                report.HealthGrade = "C";
                report.HealthStatus = "Fair / ต้องติดตาม";
            }
            else if (finalScore >= 60)
            {
                report.HealthGrade = "D";
                report.HealthStatus = "Poor / ต้องแก้ไข";
            }
            else
            {
                report.HealthGrade = "F";
                report.HealthStatus = "Failing / วิกฤต";
            }
        }

        /// <summary>
        /// Uses the snapshot start date when set; otherwise the earliest start date among
        /// non-summary tasks, or null when none has a start.
        /// </summary>
        private static DateTime? GetProjectStart(ProjectSnapshot snapshot, List<TaskData> tasks)
        {
            if (snapshot.StartDate.HasValue) return snapshot.StartDate.Value.Date;
            DateTime? minSt = null;
            foreach (var t in tasks)
            {
                if (t != null && !t.IsSummary && t.Start.HasValue)
                {
                    DateTime ts = t.Start.Value.Date;
                    if (!minSt.HasValue || ts < minSt.Value) minSt = ts;
                }
            }
            return minSt;
        }

        /// <summary>
        /// Uses the snapshot finish date when set; otherwise the latest finish date among
        /// non-summary tasks, or null when none has a finish.
        /// </summary>
        private static DateTime? GetProjectFinish(ProjectSnapshot snapshot, List<TaskData> tasks)
        {
            if (snapshot.FinishDate.HasValue) return snapshot.FinishDate.Value.Date;
            DateTime? maxFn = null;
            foreach (var t in tasks)
            {
                if (t != null && !t.IsSummary && t.Finish.HasValue)
                {
                    DateTime tf = t.Finish.Value.Date;
                    if (!maxFn.HasValue || tf > maxFn.Value) maxFn = tf;
                }
            }
            return maxFn;
        }

        /// <summary>
        /// False whenever either date is missing; only the date parts are compared.
        /// </summary>
        private static bool IsProjectStartTask(TaskData t, DateTime? projectStart)
        {
            return projectStart.HasValue && t.Start.HasValue && t.Start.Value.Date == projectStart.Value.Date;
        }

        /// <summary>
        /// False whenever either date is missing; only the date parts are compared.
        /// </summary>
        private static bool IsProjectFinishTask(TaskData t, DateTime? projectFinish)
        {
            return projectFinish.HasValue && t.Finish.HasValue && t.Finish.Value.Date == projectFinish.Value.Date;
        }

        /// <summary>
        /// Accepts either a numeric code or a constraint name in any spacing or case.
        /// </summary>
        private static bool IsHardConstraint(string typeStr)
        {
            if (string.IsNullOrWhiteSpace(typeStr)) return false;
            // รองรับรูปแบบ Numeric ID (2-7) และ Legacy String
            if (int.TryParse(typeStr.Trim(), out int typeCode))
            {
                // Codes 2 through 7 inclusive count as hard; 0, 1 and any other number do not.
                return typeCode >= 2 && typeCode <= 7;
            }

            // Removes all whitespace and lowercases the text, so "Start No Earlier Than" becomes
            // "startnoearlierthan" before the substring checks.
            string type = Regex.Replace(typeStr, @"\s+", string.Empty).ToLowerInvariant();
            if (type.Contains("muston") || type.Contains("muststarton") || type.Contains("mustfinishon")) return true;
            if (type.Contains("snlt") || type.Contains("startnolaterthan")) return true;
            if (type.Contains("fnlt") || type.Contains("finishnolaterthan")) return true;
            if (type.Contains("snet") || type.Contains("startnoearlierthan")) return true;
            if (type.Contains("fnet") || type.Contains("finishnoearlierthan")) return true;
            if (type.Contains("mfon") || type.Contains("mf")) return true;
            return false;
        }

        /// <summary>
        /// Collapses whitespace, corrects the listed terms, rewrites levels as "LV n" and then
        /// collapses spaces again; null or blank input gives an empty string.
        /// </summary>
        public static string NormalizeEvtarelTaskName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return string.Empty;
            // "  Pour  Lv02 slab " becomes "Pour LV 2 slab", while "LV 2" is already in standard
            // form and stays the same.
            string normalized = rawName.Trim();

            // 1. Spacing / Double space collapse
            normalized = DoubleSpacePattern.Replace(normalized, " ");
            // 2. Misspelled 'เมซ...' terms get 'เมศ' in place of 'เมซ', keeping the word after it
            normalized = MezWrongPattern.Replace(normalized, m => "เมศ" + m.Value.Substring("เมซ".Length));
            // 3. Normalize level standards 'Lv01 / LV1' to 'LV n'
            normalized = LevelPattern.Replace(normalized, "LV $1");
            // 4. Remove redundant double-spaces
            normalized = DoubleSpacePattern.Replace(normalized, " ").Trim();

            return normalized;
        }

        /// <summary>
        /// Copies the task's Id, Uid, name and WBS into a new issue, turning a null name, WBS, fix
        /// key or fix value into an empty string; every caller passes a non-null task.
        /// </summary>
        private static void AddIssue(ScheduleHealthReport report, TaskData t, IssueCategory cat, IssueSeverity sev, string desc, string reco, string autoFixKey = "", string fixValue = "")
        {
            report.Issues.Add(
                new ScheduleIssue
                {
                    TaskId = t.Id,
                    TaskUid = t.Uid,
                    TaskName = t.Name ?? string.Empty,
                    Wbs = t.Wbs ?? string.Empty,
                    Category = cat,
                    Severity = sev,
                    Description = desc,
                    Recommendation = reco,
                    AutoFixActionKey = autoFixKey ?? string.Empty,
                    SuggestedFixValue = fixValue ?? string.Empty
                }
            );
        }
    }
}
