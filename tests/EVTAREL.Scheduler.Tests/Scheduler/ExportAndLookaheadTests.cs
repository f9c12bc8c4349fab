/*
 * Exercises the schedule services without UI: Excel and PowerPoint exports, the lookahead
 * forecast, the variance mood planner, the progress merge guard, the AI action applier, custom
 * field formulas, revision diffs and history parsing. Most tests extract a snapshot from the
 * TwoPackages fixture and pass it to a service, then check the result. Some tests read the written
 * file back with ClosedXML or OpenXML; others check the project itself. The rest feed hand-built
 * rows, task items or JSON to static methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler
{
    public class ExportTests
    {
        [Fact]
        public void SCurveWorkbook_HoldsThePeriodTable()
        {
            var snapshot = new ProjectDataService().ExtractSnapshot(TestProjects.TwoPackages());
            // 23 January 2025 is a Thursday, matching the weekly period end day passed alongside
            // it.
            var result = new SCurveService().GenerateSCurve(snapshot, new DateTime(2025, 1, 23), SCurveFrequency.Weekly, DayOfWeek.Thursday, 1);
            string path = TestProjects.TempFile(".xlsx");
            new ExcelExportService().ExportSCurveWorkbook(snapshot, result, path, new ExportOptions(), null);

            using (var workbook = new XLWorkbook(path))
            {
                var sheet = workbook.Worksheet("S-Curve");
                // The table is located by its "Period" header in column 1, so rows above it can
                // change without breaking the test.
                var header = sheet.RangeUsed().Rows().First(r => r.Cell(1).GetString() == "Period");
                int row = header.RowNumber() + 1;
                // Each point takes one row in order: label in column 1, planned cumulative in 3
                // and actual cumulative in 4, compared at 2 decimals.
                foreach (var point in result.Points)
                {
                    Assert.Equal(point.PeriodLabel, sheet.Cell(row, 1).GetString());
                    Assert.Equal(Math.Round(point.PlannedCumulativePercent, 2), sheet.Cell(row, 3).GetDouble(), 2);
                    // Points without an actual value are not checked in column 4.
                    if (point.ActualCumulativePercent.HasValue)
                        Assert.Equal(Math.Round(point.ActualCumulativePercent.Value, 2), sheet.Cell(row, 4).GetDouble(), 2);
                    row++;
                }
                Assert.True(workbook.Worksheets.Contains("Overdue"));
            }
        }

        [Fact]
        public void HealthWorkbook_HoldsScoreAndEveryIssue()
        {
            var snapshot = new ProjectDataService().ExtractSnapshot(TestProjects.TwoPackages());
            var report = new ScheduleHealthService().RunHealthCheck(snapshot, new HealthAuditSettings());
            string path = TestProjects.TempFile(".xlsx");
            ExcelExportService.ExportScheduleHealthReport(report, path);
            using (var workbook = new XLWorkbook(path))
            {
                var summary = workbook.Worksheet("Health Summary");
                var scoreRow = summary.RowsUsed().First(r => r.Cell(1).GetString() == "Health score");
                Assert.Equal(report.HealthScore, scoreRow.Cell(2).GetDouble(), 1);
                // One row per issue plus the header row: 5 issues give 6 used rows.
                Assert.Equal(report.Issues.Count + 1, workbook.Worksheet("Issues").RowsUsed().Count());
            }
        }

        [Fact]
        public void PowerPointDeck_OpensWithTheStatusFiguresAndTheCurvePicture()
        {
            var snapshot = new ProjectDataService().ExtractSnapshot(TestProjects.TwoPackages());
            var result = new SCurveService().GenerateSCurve(snapshot, new DateTime(2025, 1, 23), SCurveFrequency.Weekly, DayOfWeek.Thursday, 1);
            // The lookahead window runs from the status date to 14 days after it.
            var lookahead = new LookaheadService().CalculateLookahead(snapshot, result.StatusDate, result.StatusDate.AddDays(14));
            string path = TestProjects.TempFile(".pptx");
            new PowerPointExportService().ExportSCurvePresentation(snapshot, result, path, new ExportOptions { DeliveryInsights = true }, lookahead);

            using (var deck = PresentationDocument.Open(path, false))
            {
                var slides = deck.PresentationPart.SlideParts.ToList();
                // The deck holds exactly three slides with delivery insights on.
                Assert.Equal(3, slides.Count);
                string text = string.Join("\n", slides.SelectMany(s => s.Slide.Descendants<DocumentFormat.OpenXml.Drawing.Text>()).Select(t => t.Text));
                // Formatted with the invariant culture so the expected text uses "." whatever the
                // machine's locale, e.g. "Actual: 42.5%".
                Assert.Contains("Actual: " + result.CurrentActualPercentAtStatus.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%", text);
                // At least one slide must embed a picture part, the S-curve image.
                Assert.Contains(slides, s => s.ImageParts.Any());
            }
        }
    }

    public class LookaheadTests
    {
        [Fact]
        public void Lookahead_ForecastsWrittenIntoTheProjectAndExported()
        {
            var project = TestProjects.TwoPackages();
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            var service = new LookaheadService();
            // A two-week window from the 23 January status date.
            var result = service.CalculateLookahead(snapshot, new DateTime(2025, 1, 23), new DateTime(2025, 2, 6));

            var pour = result.Items.Single(i => i.Name == "Pour footing");
            var pipes = result.Items.Single(i => i.Name == "Lay pipes");
            // Pour footing is half done now and expected to be fully done by the window's end.
            Assert.Equal(0.5, pour.ActualRatio, 2);
            Assert.Equal(1.0, pour.LookaheadRatio, 2);
            Assert.True(pipes.LookaheadRatio > pipes.ActualRatio);
            Assert.True(result.OverallLookaheadRatio > result.OverallActualRatio);

            // The return value is the number of tasks written to; this test only needs it to be
            // positive.
            int written = service.ApplyLookaheadToProject(project, result);
            Assert.True(written > 0);
            var task = project.Tasks.Cast<Microsoft.Office.Interop.MSProject.Task>().Single(t => t.Name == "Pour footing");
            // The forecast lands in the task's Text5 field.
            Assert.False(string.IsNullOrWhiteSpace((string)task.Text5));

            string path = TestProjects.TempFile(".xlsx");
            service.ExportToExcel(result, snapshot, path);
            using (var workbook = new XLWorkbook(path))
            {
                Assert.Contains(workbook.Worksheets.SelectMany(w => w.CellsUsed()), c => c.GetString() == "Pour footing");
            }
        }
    }

    public class PlannerAndGuardTests
    {
        [Fact]
        public void VarianceMood_ClassifiesBySignAndJoinsNeighbouringRows()
        {
            // The first two cases show a negative percentage giving Delay and a positive day value
            // giving Ahead.
            Assert.Equal(VarianceMoodKind.Delay, VarianceMoodBatchPlanner.ClassifyMood("-3.0%", ""));
            Assert.Equal(VarianceMoodKind.Ahead, VarianceMoodBatchPlanner.ClassifyMood("", "+2 d"));
            // "0.0%" with "-1" gives OnTrack, not Delay.
            Assert.Equal(VarianceMoodKind.OnTrack, VarianceMoodBatchPlanner.ClassifyMood("0.0%", "-1"));
            Assert.Equal(VarianceMoodKind.None, VarianceMoodBatchPlanner.ClassifyMood(" ", null));

            var rows = new List<VarianceMoodRow>
            {
                new VarianceMoodRow { TaskId = 1, Mood = VarianceMoodKind.Delay },
                new VarianceMoodRow { TaskId = 2, Mood = VarianceMoodKind.Delay, IsSummary = true },
                new VarianceMoodRow { TaskId = 3, Mood = VarianceMoodKind.OnTrack },
                new VarianceMoodRow { TaskId = 4, Mood = VarianceMoodKind.Ahead },
                new VarianceMoodRow { TaskId = 6, Mood = VarianceMoodKind.Ahead }
            };
            // Traced: tasks 1–2 are both Delay and adjacent, giving one run of length 2 that
            // contains a summary; task 3 (OnTrack) forms no run. Tasks 4 and 6 are Ahead but not
            // adjacent (5 is absent), so they form two runs; that makes 3 runs.
            var runs = VarianceMoodBatchPlanner.BuildContiguousRuns(rows);
            Assert.Equal(3, runs.Count);
            Assert.Equal(1, runs[0].StartTaskId);
            Assert.Equal(2, runs[0].Length);
            Assert.True(runs[0].ContainsSummary);
            Assert.Equal(4, runs[1].StartTaskId);
            Assert.Equal(6, runs[2].StartTaskId);
        }

        [Fact]
        public void MergeGuard_NeverSelectsARegressionOrAnUnmatchedRow()
        {
            Assert.True(FieldProgressMergeGuard.IsDownwardRegression(60, 55));
            // A rise of 0.0005 is not treated as a regression.
            Assert.False(FieldProgressMergeGuard.IsDownwardRegression(60, 60.0005));
            // With false as the first argument the row is not selected even when 10 → 50 rises.
            Assert.False(FieldProgressMergeGuard.ShouldAutoSelectRow(false, 10, 50, true));
            Assert.False(FieldProgressMergeGuard.ShouldAutoSelectRow(true, 60, 40, true));
            Assert.True(FieldProgressMergeGuard.ShouldAutoSelectRow(true, 40, 60, false));
            // Equal values, as in 40 and 40, are selected only when the last argument is true.
            Assert.False(FieldProgressMergeGuard.ShouldAutoSelectRow(true, 40, 40, false));
            Assert.True(FieldProgressMergeGuard.ShouldAutoSelectRow(true, 40, 40, true));
        }

        [Fact]
        public void ApprovedAiPlan_UpdatesTheTaskWithTheGivenUniqueId_WhenRowIdsDiffer()
        {
            // Unique ids and row order cross: uid 3 is row 2 and uid 2 is row 3.
            var project = TestProjects.Open(@"
    <Task uid=""1"" name=""Plan"" level=""1""/>
    <Task uid=""3"" name=""Dig"" level=""2"" duration=""5d""/>
    <Task uid=""2"" name=""Pour"" level=""2"" duration=""5d""/>");
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            AiScheduleActionApplier.BuildSnapshotInfos(snapshot, out var taskInfos, out var linkInfos);
            // The action names id 2 together with the WBS of row 3, the task whose unique id is 2.
            var plan = AiCopilotApiClient.ParseExecuteResponse("{\"success\":true,\"data\":{\"summary\":\"Rename\",\"actions\":["
                + "{\"action\":\"update_task\",\"data\":{\"id\":2,\"wbs\":\"" + project.Tasks[3].WBS + "\",\"name\":\"Pour slab\"}}]}}");
            var preview = AiScheduleActionApplier.BuildPreviewPlan(plan.Actions, taskInfos, linkInfos, snapshot.StatusDate);

            var result = AiScheduleActionApplier.ApplyApprovedActions(project, preview.Items, snapshot);
            Assert.Equal(1, result.AppliedCount);
            // Row 2 ("Dig"), whose row number is 2, is left alone; only the task with unique id 2
            // is renamed.
            Assert.Equal("Dig", (string)project.Tasks[2].Name);
            Assert.Equal("Pour slab", (string)project.Tasks[3].Name);
        }

        [Fact]
        public void CustomFieldFormulas_AreWrittenIntoTheProject()
        {
            var project = TestProjects.TwoPackages();
            var app = (Microsoft.Office.Interop.MSProject.Application)project.Application;
            var service = new CustomFieldFormulaService();
            // The fixture starts without the formulas, so the later check proves ApplyAllFormulas
            // wrote them.
            Assert.True(service.AreMissingFormulas(app));
            var applied = service.ApplyAllFormulas(app, true);
            Assert.True(applied.Success);
            Assert.False(service.AreMissingFormulas(app));
            foreach (var definition in CustomFieldFormulaService.StandardFormulas)
                Assert.True(CustomFieldFormulaService.AreFormulasEquivalent(definition.Formula, app.CustomFieldGetFormula(definition.FieldId)), definition.FieldCode);
        }
    }

    public class CloudParsingTests
    {
        /// <summary>
        /// Each item starts 5 days before its finish, has 2400 minutes (five 480-minute days) and
        /// WBS "1.&lt;uid&gt;".
        /// </summary>
        private static PublishedTaskSnapshotItem Item(int uid, string name, int pct, DateTime finish, bool milestone = false, bool critical = false) =>
            new PublishedTaskSnapshotItem { Uid = uid, Wbs = "1." + uid, Name = name, PercentComplete = pct, FinishUtcTicks = finish.Ticks, StartUtcTicks = finish.AddDays(-5).Ticks, IsMilestone = milestone, IsCritical = critical, DurationMinutes = 2400 };

        [Fact]
        public void RevisionDiff_CountsAddedRemovedProgressAndSlippedMilestones()
        {
            var before = ScheduleRevisionDiffService.FromTaskItems("Site", "REV 1", new DateTime(2025, 1, 16), new[]
            {
                Item(1, "Excavate", 50, new DateTime(2025, 1, 10)),
                Item(2, "Pour", 0, new DateTime(2025, 1, 17), critical: true),
                Item(3, "Handover", 0, new DateTime(2025, 2, 1), milestone: true)
            });
            var after = ScheduleRevisionDiffService.FromTaskItems("Site", "REV 2", new DateTime(2025, 1, 23), new[]
            {
                Item(1, "Excavate", 100, new DateTime(2025, 1, 10)),
                Item(3, "Handover", 0, new DateTime(2025, 2, 14), milestone: true),
                Item(4, "Cure", 0, new DateTime(2025, 1, 24))
            });
            // Traced: Cure (4) is added and Pour (2) removed, and Pour was critical. Excavate goes
            // from 50 to 100, one progress update. Handover, a milestone, moves from 1 to 14
            // February and so slips.
            var diff = ScheduleRevisionDiffService.ComputeDiff(before, after);
            Assert.True(diff.HasPreviousBaseline);
            Assert.Equal(1, diff.AddedCount);
            Assert.Equal(1, diff.RemovedCount);
            Assert.Equal(1, diff.ProgressUpdatedCount);
            Assert.Single(diff.SlippedMilestones);
            Assert.Equal(1, diff.CriticalPathRemovedCount);
        }

        [Fact]
        public void HistoryParser_ReadsRevisionsAndBackups()
        {
            // The JSON mixes snake_case and camelCase keys and gives one id as a string and one as
            // a number.
            var json = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(@"{
                ""project_code"": ""RPS"", ""display_name"": ""Riverside"",
                ""revisions"": [
                    { ""id"": ""12"", ""revision_code"": ""REV 2"", ""published_by"": ""ana"", ""is_active"": true, ""backup_filename"": ""rev2.mpp"", ""file_size_bytes"": 2048 },
                    { ""id"": 11, ""revisionCode"": ""REV 1"", ""publishedBy"": ""bo"" } ],
                ""backups"": [ { ""filename"": ""auto.mpp"" } ] }");
            var history = CloudHistoryParser.ParseHistory(json, "Riverside");
            Assert.Equal("RPS", history.ProjectCode);
            Assert.Equal(2, history.Revisions.Count);
            // The string id "12" is read as the number 12.
            Assert.Equal(12, history.Revisions[0].Id);
            Assert.Equal("REV 1", history.Revisions[1].RevisionCode);
            // The second revision is read from its camelCase keys.
            Assert.Equal("bo", history.Revisions[1].PublishedBy);
            Assert.Equal(2048, history.Revisions[0].FileSizeBytes);
        }
    }
}
