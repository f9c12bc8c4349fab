/*
 * Tests the S-curve and schedule health services on small projects that TestProjects opens and
 * ProjectDataService turns into snapshots. The S-curve tests build weekly, monthly, outline-scoped
 * and baseline curves from the two-package project. They check the cumulative percentages against
 * working-day weights worked out by hand. The health tests open tailored task lists, run
 * RunHealthCheck with default HealthAuditSettings, and check the issues found, the auto-fix key,
 * and how score and grade follow from the number of affected tasks. Each test builds its own
 * snapshot, so no state passes between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler
{
    public class SCurveTests
    {
        /// <summary>
        /// Each call writes and opens the project from a new temp folder, so a test can change its
        /// snapshot without touching the snapshots of other tests.
        /// </summary>
        private static ProjectSnapshot Snapshot() => new ProjectDataService().ExtractSnapshot(TestProjects.TwoPackages());

        [Fact]
        public void WeeklyCurve_RisesToHundredAndWeighsProgressAtTheStatusDate()
        {
            var snapshot = Snapshot();
            // The arguments are the status date, the frequency and the anchor weekday. The
            // trailing number sets the day of month for monthly curves, as the monthly test shows.
            var result = new SCurveService().GenerateSCurve(snapshot, new DateTime(2025, 1, 23), SCurveFrequency.Weekly, DayOfWeek.Thursday, 1);

            // The chained tasks take 5 + 5 + 10 working days, which spans several weeks, so a
            // weekly curve needs at least four points.
            Assert.True(result.Points.Count >= 4);
            // Point 0 is skipped because it is the curve's starting point at 0 % planned, and it
            // need not fall on the anchor weekday.
            Assert.All(result.Points.Skip(1), p => Assert.Equal(DayOfWeek.Thursday, p.Date.DayOfWeek));
            Assert.Equal(0, result.Points[0].PlannedCumulativePercent, 3);
            Assert.Equal(100, result.Points.Last().PlannedCumulativePercent, 1);
            // Planned never falls, and actual stops after the status date.
            for (int i = 1; i < result.Points.Count; i++)
                Assert.True(result.Points[i].PlannedCumulativePercent >= result.Points[i - 1].PlannedCumulativePercent - 1e-9);
            // Points after the status date carry no actual value at all, null rather than zero.
            Assert.All(result.Points.Where(p => p.Date > result.StatusDate), p => Assert.Null(p.ActualCumulativePercent));
            // Weights are 5, 5 and 10 working days done 100 %, 50 % and 0 %: (5 + 2.5) / 20.
            Assert.Equal(37.5, result.CurrentActualPercentAtStatus.Value, 1);
            // By the status date the plan already expects part of the pipe laying, so planned is
            // ahead of the 37.5 % actual.
            Assert.True(result.CurrentPlannedPercentAtStatus > result.CurrentActualPercentAtStatus.Value);
            // A negative ahead/delay figure is what the service reports when actual progress
            // trails the plan.
            Assert.True(result.CurrentAheadDelayDays < 0);
        }

        [Fact]
        public void MonthlyCurve_UsesTheMonthlyAnchorAndTheStatusDateMovesToItsThursday()
        {
            var snapshot = Snapshot();
            var monthly = new SCurveService().GenerateSCurve(snapshot, new DateTime(2025, 1, 21), SCurveFrequency.Monthly, DayOfWeek.Thursday, 15);
            // The given status date is a Tuesday, and the curve moves it forward two days to the
            // Thursday anchor.
            Assert.Equal(new DateTime(2025, 1, 23), monthly.StatusDate.Date);
            // Only the inner points must fall on the 15th; the first and last points are the
            // curve's ends and may fall on other days.
            Assert.All(monthly.Points.Skip(1).Take(monthly.Points.Count - 2), p => Assert.Equal(15, p.Date.Day));
            Assert.Equal(SCurveFrequency.Monthly, monthly.Frequency);
        }

        [Fact]
        public void OutlineScopes_AndTradePackages_CarryTheirOwnProgress()
        {
            var snapshot = Snapshot();
            var service = new SCurveService();
            var levels = service.GetAvailableOutlineLevels(snapshot);
            // Outline level 2 holds the two packages, Civil and Services.
            Assert.Contains(levels, l => l.Level == 2 && l.ScopeCount == 2);

            var outline = service.CalculateOutlineWorkPackageProgress(snapshot, 2);
            var civil = outline.Single(s => s.CleanName == "Civil");
            var services = outline.Single(s => s.CleanName == "Services");
            // Civil weighs Excavate (5 days, 100 %) and Pour footing (5 days, 50 %): (5 + 2.5) /
            // 10 = 75 %. Services holds only unstarted pipe laying and a zero-length milestone, so
            // it stays at 0 %.
            Assert.Equal(75, civil.ActualPercent, 1);
            Assert.Equal(0, services.ActualPercent, 1);
            // The two descendants are Excavate and Pour footing; the summary row itself is not
            // counted.
            Assert.Equal(2, civil.DescendantTaskIds.Count);

            var trades = service.CalculateAllWorkPackageProgress(snapshot);
            // Only checks that some package is in scope and owns tasks; the exact grouping is not
            // pinned down here.
            Assert.Contains(trades, s => s.IsInScope && s.DescendantTaskIds.Count > 0);

            // A scoped curve only counts its own tasks.
            var scoped = service.GenerateSCurveForScope(snapshot, civil, new DateTime(2025, 1, 23), SCurveFrequency.Weekly, DayOfWeek.Thursday, 1);
            // The scoped curve reports Civil's own 75 %, not the 37.5 % of the whole project.
            Assert.Equal(75, scoped.CurrentActualPercentAtStatus.Value, 1);
        }

        [Fact]
        public void BaselineCurve_FollowsTheBaselineDates()
        {
            var snapshot = Snapshot();
            var result = new SCurveService().GenerateSCurve(snapshot, new DateTime(2025, 1, 23), SCurveFrequency.Weekly, DayOfWeek.Thursday, 1);
            // The baseline is computed on the live curve's own dates, status date and labels, so
            // the two curves line up point for point.
            var baseline = ScheduleAnalyticsApiClient.ComputeBaselineSCurve(snapshot, null, result.Points.Select(p => p.Date).ToList(), result.StatusDate, result.Points.Select(p => p.PeriodLabel).ToList());
            Assert.True(baseline.HasBaselineData);
            // Three tasks have baseline dates; the Handover milestone has none.
            Assert.Equal(3, baseline.BaselineTaskCount);
            // The baseline finish is the pipe laying baseline finish at 17:00.
            Assert.Equal(new DateTime(2025, 1, 31, 17, 0, 0), baseline.BaselineFinishDate);
            Assert.Equal(100, baseline.Points.Last().BaselineCumulativePercent, 1);
            // By 23 Jan: 5 + 4 days (15 Jan is a holiday) and 4 of 10 days of pipe laying, of 19 days.
            Assert.Equal(100.0 * 13 / 19, baseline.CurrentBaselinePercentAtStatus, 1);
        }
    }

    public class HealthTests
    {
        [Fact]
        public void Checker_FindsLogicLagAndMilestoneIssues_AndScoresTasksNotIssues()
        {
            // Task 4 has no links at all, task 3 starts with a 2-day lead on task 2, and the chain
            // ends in a zero-duration milestone.
            var project = TestProjects.Open(@"
    <Task uid=""1"" name=""Plan"" level=""1""/>
    <Task uid=""2"" name=""Start works"" level=""2"" duration=""5d""/>
    <Task uid=""3"" name=""Second works"" level=""2"" duration=""5d"" predecessors=""2FS-2d""/>
    <Task uid=""4"" name=""Orphan works"" level=""2"" duration=""5d""/>
    <Task uid=""5"" name=""Final works"" level=""2"" duration=""3d"" predecessors=""3""/>
    <Task uid=""6"" name=""Done"" level=""2"" duration=""0d"" milestone=""true"" predecessors=""5""/>");
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            var report = new ScheduleHealthService().RunHealthCheck(snapshot, new HealthAuditSettings());

            // Plan sits at level 1 above the others, so it is a summary; that leaves five
            // non-summary tasks.
            Assert.Equal(5, report.NonSummaryTasksCount);
            Assert.Contains(report.Issues, i => i.TaskName == "Orphan works" && i.Category == IssueCategory.MissingLogic && i.Severity == IssueSeverity.Error);
            // Assert.Single also proves the lead raises exactly one LeadsAndLags issue.
            var lag = Assert.Single(report.Issues, i => i.Category == IssueCategory.LeadsAndLags && i.TaskName == "Second works");
            Assert.Equal(IssueAutoFix.FixNegativeLagKey, lag.AutoFixActionKey);
            Assert.Equal(1, report.NegativeLagsCount);
            Assert.True(report.MissingPredecessorsCount >= 1 && report.MissingSuccessorsCount >= 1);

            // Score = 100 - 70 x (tasks with errors / tasks) - 30 x (tasks with only warnings / tasks).
            int errorTasks = report.Issues.Where(i => i.Severity == IssueSeverity.Error).Select(i => i.TaskId).Distinct().Count();
            // Except drops tasks already counted as error tasks, so a task with both severities is
            // scored only as an error.
            int warningTasks = report.Issues.Where(i => i.Severity == IssueSeverity.Warning).Select(i => i.TaskId).Distinct()
                .Except(report.Issues.Where(i => i.Severity == IssueSeverity.Error).Select(i => i.TaskId)).Count();
            // Example: one error task and one warning-only task out of 5 give 100 - 14 - 6 = 80,
            // grade B. Math.Max keeps the score from going below zero.
            double expected = Math.Max(0, Math.Round(100 - 70.0 * errorTasks / 5 - 30.0 * warningTasks / 5, 1));
            Assert.Equal(expected, report.HealthScore, 1);
            Assert.Equal(expected >= 90 ? "A" : expected >= 80 ? "B" : expected >= 70 ? "C" : expected >= 60 ? "D" : "F", report.HealthGrade);
        }

        [Fact]
        public void Lead_IsOneNegativeLagIssue_NotAlsoALongPositiveLag()
        {
            var project = TestProjects.Open(@"
    <Task uid=""1"" name=""Plan"" level=""1""/>
    <Task uid=""2"" name=""Start works"" level=""2"" duration=""5d""/>
    <Task uid=""3"" name=""Second works"" level=""2"" duration=""30d"" predecessors=""2""/>");
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            // The predecessor text is overwritten after extraction, so the checker sees a 15-day
            // lead written as "-15 days" on a 30-day task.
            snapshot.Tasks.Single(t => t.Name == "Second works").Predecessors = "2FS-15 days";
            var report = new ScheduleHealthService().RunHealthCheck(snapshot, new HealthAuditSettings());

            // The lead must not also be reported as a long positive lag, so only one lead/lag
            // issue may appear.
            var lag = Assert.Single(report.Issues, i => i.Category == IssueCategory.LeadsAndLags);
            Assert.Equal(IssueAutoFix.FixNegativeLagKey, lag.AutoFixActionKey);
        }

        [Fact]
        public void NamingIssue_SuggestsTheCorrectedSpelling_KeepingTheLocationWord()
        {
            var project = TestProjects.Open(@"
    <Task uid=""1"" name=""Plan"" level=""1""/>
    <Task uid=""2"" name=""ทาสีเมซช่องบันได Lv02"" level=""2"" duration=""5d""/>");
            var report = new ScheduleHealthService().RunHealthCheck(new ProjectDataService().ExtractSnapshot(project), new HealthAuditSettings());

            var naming = Assert.Single(report.Issues, i => i.Category == IssueCategory.NamingStandard);
            // The suggestion changes one letter of the name and rewrites the trailing "Lv02" as
            // "LV 2", dropping the leading zero.
            Assert.Equal("ทาสีเมศช่องบันได LV 2", naming.SuggestedFixValue);
        }

        [Fact]
        public void CleanSchedule_GetsGradeA()
        {
            // Every task is linked and a milestone sits at each end. The status date lies before
            // the project start, so nothing is yet due at status.
            var project = TestProjects.Open(@"
    <Task uid=""1"" name=""Plan"" level=""1""/>
    <Task uid=""2"" name=""Kick-off"" level=""2"" duration=""0d"" milestone=""true""/>
    <Task uid=""3"" name=""Build"" level=""2"" duration=""5d"" predecessors=""2""/>
    <Task uid=""4"" name=""Handover"" level=""2"" duration=""0d"" milestone=""true"" predecessors=""3""/>", statusDate: "2025-01-03");
            var report = new ScheduleHealthService().RunHealthCheck(new ProjectDataService().ExtractSnapshot(project), new HealthAuditSettings());
            Assert.Equal("A", report.HealthGrade);
            // No issues at all gives the full 100 points.
            Assert.Equal(100, report.HealthScore, 1);
            Assert.Equal(0, report.ErrorsCount);
        }
    }
}
