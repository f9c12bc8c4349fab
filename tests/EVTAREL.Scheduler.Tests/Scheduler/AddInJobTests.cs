/*
 * One test a job of the Scheduler add-in, through the add-in as the host joins it:
 * ThisAddIn started over the MS Project stand-in (AddInBed), a project opened in the host, then the
 * ribbon button or pane control, then what the job leaves behind. Jobs closed by the licence check
 * start just behind it. Needs an X display (xvfb-run).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using EVTAREL.Scheduler.Utilities;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler
{
    /// <summary>
    /// Joins the "Add-in" collection, so xUnit builds one AddInBed for all of these tests and the
    /// rule tests below and runs them one at a time. The host, the add-in, its pane and its
    /// settings carry over from test to test, which is why each test opens its own file and
    /// settings are restored at the end.
    /// </summary>
    [Collection("Add-in")]
    public class AddInJobTests
    {
        /// <summary>
        /// Every test body goes through _bed.Run, so it executes on the UI thread that owns the
        /// host and the add-in's forms.
        /// </summary>
        private readonly AddInBed _bed;

        /// <summary>
        /// xUnit passes in the collection's single fixture; the constructor only stores it.
        /// </summary>
        public AddInJobTests(AddInBed bed)
        {
            _bed = bed;
        }

        /// <summary>
        /// Looked up again on each use, so it always reads the pane control the add-in holds at
        /// that moment.
        /// </summary>
        private EVTARELTaskPaneControl Pane => _bed.AddIn.TaskPaneForm.TaskPaneControl;

        [Fact]
        public void StartupShowsTheRibbonAndThePaneOnTheOpenProject()
        {
            // Opens no project of its own and only reads what the add-in's startup left behind.
            _bed.Run(() =>
            {
                // Tabs, groups and items are flattened in order, so the expected array fixes both
                // the labels and the order in which the buttons appear.
                var labels = _bed.AddIn.Ribbon.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Items).Select(b => b.Label).ToList();
                Assert.Equal(new[] { "Task Pane", "Health Audit", "S-Curve", "Look-ahead", "Task Workbook", "Variance Colours", "Standard Gantt",
                    "Publish", "Pull Updates", "History", "Settings" }, labels);
                Assert.True(_bed.AddIn.IsTaskPaneVisible);
                // Same instance: the static Globals.ThisAddIn is the add-in the bed started.
                Assert.Same(Pane, Globals.ThisAddIn.TaskPaneForm.TaskPaneControl);
            });
        }

        [Fact]
        public void PaneRefreshShowsHealthProgressAndPackagesOfTheProject()
        {
            _bed.Run(() =>
            {
                // The opened file becomes the host's active project, and the pane is expected to
                // switch to it.
                var project = _bed.Open("dashboard.xml");
                // The expected figures are computed here with the same services, so the assertions
                // compare the pane with them rather than with fixed numbers.
                var snapshot = new ProjectDataService().ExtractSnapshot(project);
                var report = new ScheduleHealthService().RunHealthCheck(snapshot, new HealthAuditSettings());
                // The configured week anchor is passed, so the points match the ones the pane
                // displays.
                var curve = new SCurveService().GenerateSCurve(snapshot, SCurveFrequency.Weekly, SettingsService.Instance.Current.General.DefaultWeekAnchor);
                // The last point on or before the status date gives the planned and actual
                // percentages shown in the headers.
                var point = curve.Points.Last(p => p.Date.Date <= curve.StatusDate.Date);
                // Reads the pane's private list by reflection. A null list becomes empty, so the
                // wait below can poll before the pane has loaded without throwing.
                Func<IEnumerable<string>> shownPackages = () => Ui.Field<List<WorkPackageScope>>(Pane, "_currentPackages")?.Select(p => p.CleanName) ?? new string[0];

                _bed.Click("Task Pane");
                // The refresh finishes asynchronously, so this pumps messages until the pane's
                // snapshot carries the project's name. If that takes longer than the wait's
                // timeout, the test fails.
                Ui.WaitFor(() => Ui.Field<ProjectSnapshot>(Pane, "_sCurveSnapshot")?.Name == project.Name, "the dashboard of dashboard.xml");
                Assert.Equal("dashboard.xml", Ui.Field<Label>(Pane, "lblProjectName").Text);
                Assert.Equal(new[] { "Entire Project", "Services" }, shownPackages());
                Assert.Equal(report.HealthGrade, Ui.Field<Label>(Pane, "lblGradeLetter").Text);
                // Example: a score of 87.6 is shown as "88 / 100".
                Assert.Equal($"{report.HealthScore:F0} / 100", Ui.Field<Label>(Pane, "lblHealthScore").Text);
                Assert.Equal($"Planned: {point.PlannedCumulativePercent:F1}%", Ui.Field<Label>(Pane, "lblPlannedHeader").Text);
                // A point with no actual percentage is shown as 0.0%.
                Assert.Equal($"Actual: {point.ActualCumulativePercent ?? 0:F1}%", Ui.Field<Label>(Pane, "lblActualHeader").Text);

                // The switch to outline packages also loads asynchronously, hence the wait that
                // reports the shown names on timeout.
                Ui.Field<PillButton>(Pane, "btnWorkPackageModeOutline").PerformClick();
                Ui.WaitFor(() => shownPackages().SequenceEqual(new[] { "Project Plan", "Civil", "Services" }), "the outline packages of level 2",
                    () => string.Join(",", shownPackages()));
                // Puts the pane back in trades mode, because later tests share the same pane.
                Ui.Field<PillButton>(Pane, "btnWorkPackageModeTrades").PerformClick();
            });
        }

        [Fact]
        public void CopyOverallProgressPutsTheRowOnTheClipboard()
        {
            _bed.Run(() =>
            {
                var project = _bed.Open("copy.xml");
                _bed.Click("Task Pane");
                // The private percentages are read only after the pane shows this project, since
                // before that they belong to whatever it showed last.
                Ui.WaitFor(() => Ui.Field<ProjectSnapshot>(Pane, "_sCurveSnapshot")?.Name == project.Name, "the progress row of copy.xml");
                double planned = Ui.Field<double>(Pane, "_plannedPercent"), actual = Ui.Field<double>(Pane, "_actualPercent");

                Ui.Field<CopyIconButton>(Pane, "btnCopyOverallProgress").PerformClick();
                string row = Clipboard.GetText();
                // The expected text is built by the same helper from the pane's own fields,
                // including its ahead/delay days.
                Assert.Equal(ProgressRowClipboardHelper.BuildPayload(planned, actual, Ui.Field<double?>(Pane, "_aheadDelayDays")).TsvText, row);
                // Also pins the format: one decimal in invariant culture, then "%" and a tab, e.g.
                // 42.3 gives "42.3%\t".
                Assert.StartsWith(planned.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%\t", row);
            });
        }

        /// <summary>
        /// Appends one more task to the two-package tasks; the test asserts that the audit finds
        /// errors in this project.
        /// </summary>
        private const string LooseEndTasks = TestProjects.TwoPackagesTasks + @"
    <Task uid=""8"" name=""Loose end"" level=""3"" duration=""3d""/>";

        [Fact]
        public void HealthAuditFromTheRibbonFiltersJumpsToTheTaskAndExports()
        {
            _bed.Run(() =>
            {
                var project = _bed.Open("audit.xml", LooseEndTasks);
                var report = new ScheduleHealthService().RunHealthCheck(new ProjectDataService().ExtractSnapshot(project), new HealthAuditSettings());
                Assert.True(report.ErrorsCount > 0);

                _bed.Click("Health Audit");
                // The audit window is found among the open forms. If it is missing, the finally
                // block's null check still lets the form cleanup run.
                var form = Ui.OpenForm<ScheduleHealthForm>();
                try
                {
                    // The list is fetched once; the count asserted after the filter change only
                    // holds because the form refills this same list instance.
                    var shown = Ui.Field<List<ScheduleIssue>>(form, "filteredIssues");
                    Assert.Equal(report.TotalIssuesCount, shown.Count);
                    // Index 1 of the severity box keeps errors only, as the next two asserts
                    // confirm.
                    Ui.Field<ComboBox>(form, "cboSeverity").SelectedIndex = 1;
                    Assert.Equal(report.ErrorsCount, shown.Count);
                    Assert.All(shown, i => Assert.Equal(IssueSeverity.Error, i.Severity));

                    var grid = Ui.Field<DataGridView>(form, "issueGrid");
                    // The first shown issue tied to a task is used, so the jump has a task to
                    // select.
                    int row = shown.FindIndex(i => i.TaskId > 0);
                    grid.ClearSelection();
                    grid.Rows[row].Selected = true;
                    Ui.Field<PillButton>(form, "jumpButton").PerformClick();
                    // The host's Tasks collection is 1-based, so [1] is the first selected task.
                    Assert.Equal(shown[row].TaskId, (int)_bed.App.ActiveSelection.Tasks[1].ID);

                    string path = TestProjects.TempFile(".xlsx");
                    // Answers two modal dialogs in order: the save dialog gets the path, then the
                    // follow-up question gets No.
                    Ui.Answering(() => Ui.Field<PillButton>(form, "exportButton").PerformClick(), Ui.FileName(path), Ui.Press("No"));
                    // One header row plus one row per issue.
                    using (var workbook = new ClosedXML.Excel.XLWorkbook(path))
                        Assert.Equal(report.TotalIssuesCount + 1, workbook.Worksheet("Issues").RowsUsed().Count());
                }
                finally
                {
                    // Closed in finally so a failed assertion does not leave the window open for
                    // later tests.
                    form?.Close();
                }
            });
        }

        [Fact]
        public void LookaheadFromTheRibbonWritesTheForecastIntoTheProjectAndSavesTheReport()
        {
            _bed.Run(() =>
            {
                var project = _bed.Open("lookahead.xml");
                var snapshot = new ProjectDataService().ExtractSnapshot(project);
                // The expected look-ahead uses fixed dates that the ribbon job is expected to use
                // too.
                var expected = new LookaheadService().CalculateLookahead(snapshot, new DateTime(2025, 1, 23), new DateTime(2025, 2, 6));
                // offered receives the file name the dialog suggested before the path is typed
                // over it.
                string path = TestProjects.TempFile(".xlsx"), offered = null;

                Ui.Answering(() => _bed.Click("Look-ahead"), Ui.FileName(path, name => offered = name));

                Assert.Equal(LookaheadService.BuildDefaultExportFileName("lookahead.xml", new DateTime(2025, 1, 23)), offered);
                var pipes = project.Tasks.Cast<Microsoft.Office.Interop.MSProject.Task>().Single(t => t.Name == "Lay pipes");
                // Text5 must contain the ratio as a whole percentage, e.g. 0.456 gives "46";
                // Contains allows other text around it.
                Assert.Contains(Math.Round(expected.Items.Single(x => x.Name == "Lay pipes").LookaheadRatio * 100).ToString(System.Globalization.CultureInfo.InvariantCulture), (string)pipes.Text5);
                // Each figure stands under its header, the delta being look-ahead minus current.
                var pour = expected.Items.Single(x => x.Name == "Pour footing");
                using (var workbook = new ClosedXML.Excel.XLWorkbook(path))
                {
                    var sheet = workbook.Worksheet("Schedule Lookahead");
                    // The task's row is found by its name anywhere on the sheet.
                    int row = sheet.CellsUsed().Single(c => c.GetString() == "Pour footing").Address.RowNumber;
                    // Columns are resolved by their header text in row 4, so the checks hold even
                    // if the column order changes.
                    Func<string, ClosedXML.Excel.IXLCell> under = header => sheet.Cell(row, sheet.Row(4).CellsUsed().Single(c => c.GetString() == header).Address.ColumnNumber);
                    Assert.Equal("Pour footing", under("TASK Name").GetString());
                    Assert.Equal(pour.Finish.Value.Date, under("FINISH").GetDateTime());
                    // Ratios are compared to four decimal places.
                    Assert.Equal(pour.ActualRatio, under("Baseline Ratio%").GetDouble(), 4);
                    Assert.Equal(pour.LookaheadRatio, under("Look Ahead Ratio%").GetDouble(), 4);
                    Assert.Equal(pour.LookaheadRatio - pour.ActualRatio, under("Ratio Delta%").GetDouble(), 4);
                }
            });
        }

        [Fact]
        public void TaskWorkbookOfTheSelectedTaskHasOneColumnADayAndItsChart()
        {
            _bed.Run(() =>
            {
                _bed.Open("workbook.xml");
                // Selects the task whose workbook is exported; the sheet name checked below shows
                // which task it is.
                _bed.App.SelectRow(4, false);
                string path = TestProjects.TempFile(".xlsx");

                Ui.Answering(() => _bed.Click("Task Workbook"), Ui.FileName(path));

                using (var workbook = new ClosedXML.Excel.XLWorkbook(path))
                {
                    // 13..20 Jan: five working days around the holiday on the 15th and a weekend.
                    var sheet = workbook.Worksheet("Pour footing");
                    Assert.Equal("Pour footing", sheet.Cell(4, 2).GetString());
                    Assert.Equal(8, sheet.Cell(7, 2).GetDouble());
                    // Row 15, columns 2 to 9, holds eight daily planned increments: five of 20 add
                    // up to 100, and the non-working days get 0.
                    var planIncrements = Enumerable.Range(2, 8).Select(c => sheet.Cell(15, c).GetDouble()).ToList();
                    Assert.Equal(new double[] { 20, 20, 0, 20, 20, 0, 0, 20 }, planIncrements);
                }
                // An .xlsx file is a zip package, so an entry under xl/charts/ shows that a chart
                // was written.
                using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
                    Assert.Contains(zip.Entries, e => e.FullName.StartsWith("xl/charts/", StringComparison.Ordinal));
            });
        }

        /// <summary>
        /// The S-curve form as the ribbon's S-Curve button (and the pane's) builds it once the licence
        /// check lets it through; the form's own licence check runs when it loads, so it is not shown.
        /// </summary>
        private static SCurveForm SCurveFormBehindTheLicenceCheck(ProjectSnapshot snapshot) =>
            new SCurveForm(snapshot, new SCurveService().GenerateSCurve(snapshot));

        /// <summary>
        /// Returns null when the chart has no series of that name, which the baseline test relies
        /// on; otherwise it returns the first Y value of each point.
        /// </summary>
        private static double[] Plotted(SCurveForm form, string series) =>
            Ui.Field<System.Windows.Forms.DataVisualization.Charting.Chart>(form, "chart").Series.FindByName(series)?.Points.Select(p => p.YValues[0]).ToArray();

        [Fact]
        public void SCurveFormPlotsTheProjectMonthlyAndWithItsBaseline()
        {
            _bed.Run(() =>
            {
                var snapshot = new ProjectDataService().ExtractSnapshot(_bed.Open("scurve.xml"));
                using (var form = SCurveFormBehindTheLicenceCheck(snapshot))
                {
                    // The default curve the form builds on construction.
                    var weekly = Ui.Field<SCurveResult>(form, "result");
                    Assert.Equal(weekly.Points.Select(p => p.PlannedCumulativePercent), Plotted(form, "Planned"));

                    // The form recomputes as soon as the selection changes, so the new result is
                    // read right away.
                    Ui.Field<ComboBox>(form, "frequencyComboBox").SelectedItem = SCurveFrequency.Monthly;
                    var monthly = Ui.Field<SCurveResult>(form, "result");
                    // Rebuilt with the weekly result's status date and week anchor plus the form's
                    // monthly anchor, so it matches the curve the form should now show.
                    var expected = new SCurveService().GenerateSCurve(snapshot, weekly.StatusDate, SCurveFrequency.Monthly, weekly.WeeklyAnchorDay,
                        (int)Ui.Field<NumericUpDown>(form, "monthlyAnchorNumericUpDown").Value);
                    Assert.Equal(SCurveFrequency.Monthly, monthly.Frequency);
                    Assert.Equal(expected.Points.Select(p => p.PlannedCumulativePercent), Plotted(form, "Planned"));
                    // Only points that have an actual percentage are plotted on the Actual series.
                    Assert.Equal(expected.Points.Where(p => p.ActualCumulativePercent.HasValue).Select(p => p.ActualCumulativePercent.Value), Plotted(form, "Actual"));
                    // The grid has one column per curve point.
                    Assert.Equal(monthly.Points.Count, Ui.Field<DataGridView>(form, "progressGrid").Columns.Count);

                    Assert.Null(Plotted(form, "Baseline"));
                    // Calls the private click handler with a null sender, as the form's button
                    // would.
                    Ui.Invoke(form, "ToggleBaselineButton_Click", null, EventArgs.Empty);
                    var baseline = Ui.Field<BaselineCurveResult>(form, "baselineCurveResult");
                    Assert.True(baseline.HasBaselineData);
                    Assert.Equal(baseline.Points.Select(p => p.BaselineCumulativePercent), Plotted(form, "Baseline"));
                }
            });
        }

        [Fact]
        public void SCurveExportsSaveTheWorkbookAndTheLocalDeck()
        {
            _bed.Run(() =>
            {
                var snapshot = new ProjectDataService().ExtractSnapshot(_bed.Open("exports.xml"));
                using (var form = SCurveFormBehindTheLicenceCheck(snapshot))
                {
                    var result = Ui.Field<SCurveResult>(form, "result");
                    string workbookPath = TestProjects.TempFile(".xlsx"), deckPath = TestProjects.TempFile(".pptx");

                    // Answers three dialogs in order: the export options, the save path, then No
                    // to the follow-up question.
                    Ui.Answering(() => Ui.Invoke(form, "ExportExcelButton_Click", null, EventArgs.Empty),
                        Ui.Press("Export"), Ui.FileName(workbookPath), Ui.Press("No"));
                    using (var workbook = new ClosedXML.Excel.XLWorkbook(workbookPath))
                        Assert.Contains(workbook.Worksheet("S-Curve").CellsUsed(), c => c.GetString() == result.Points.Last().PeriodLabel);

                    Ui.Answering(() => Ui.Invoke(form, "ExportPptxButton_Click", null, EventArgs.Empty), Ui.Press("Export"), Ui.FileName(deckPath));
                    // The deck is written after the handler returns, so this waits until the
                    // form's flag clears and the file exists.
                    Ui.WaitFor(() => !Ui.Field<bool>(form, "_isExportingExcel") && System.IO.File.Exists(deckPath), "the deck");
                    using (var deck = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(deckPath, false))
                        Assert.Contains(deck.PresentationPart.SlideParts, slide => slide.ImageParts.Any());
                }
            });
        }

        [Fact]
        public void RiskForecastShowsTheP50ToP90FinishesOfTheOpenWork()
        {
            _bed.Run(() =>
            {
                var snapshot = new ProjectDataService().ExtractSnapshot(_bed.Open("forecast.xml"));
                using (var form = SCurveFormBehindTheLicenceCheck(snapshot))
                {
                    var result = Ui.Field<SCurveResult>(form, "result");
                    // Computed with fixed arguments, including the seed 12345; the date
                    // comparisons below hold only if the dialog's own run produces the same dates.
                    var forecast = MonteCarloForecastDialog.RunForecast(snapshot, null, result.StatusDate, result.PlannedFinishDate, 2000, 12345);
                    string shown = null;

                    // Read collects every label's text before pressing Close.
                    Ui.Answering(() => Ui.Invoke(form, "ForecastRiskButton_Click", null, EventArgs.Empty),
                        Ui.Read(dialog => shown = string.Join("\n", Ui.All(dialog).OfType<Label>().Select(l => l.Text)), "Close"));

                    Assert.Equal(3, forecast.TaskCount);
                    // The percentiles must be ordered, and the median finish must fall after the
                    // status date.
                    Assert.True(forecast.P50 <= forecast.P80 && forecast.P80 <= forecast.P90 && forecast.P50 > result.StatusDate);
                    Assert.Contains("P50 finish: " + forecast.P50.ToString("dd MMM yyyy"), shown);
                    Assert.Contains("P90: " + forecast.P90.ToString("dd MMM yyyy"), shown);
                }
            });
        }

        /// <summary>Opens Settings from the ribbon, does what the steps do in it, then presses the closing button.</summary>
        private void InSettings(string close, params Action<Form>[] steps)
        {
            // The settings window is one modal dialog answered by one function. If the closing
            // button is not found, the answer stays queued and its steps run again on the next
            // timer tick.
            Ui.Answering(() => _bed.Click("Settings"), settings =>
            {
                foreach (var step in steps) step(settings);
                return Ui.Press(close)(settings);
            });
        }

        /// <summary>
        /// Unlike Ui.Press, this fails the test at once when the button is missing.
        /// </summary>
        private static Action<Form> Press(string text) => form => Assert.True(Ui.Press(text)(form), "no button " + text);

        [Fact]
        public void SetupFormulasFromSettingsConfigureTheActiveProject()
        {
            _bed.Run(() =>
            {
                _bed.Open("formulas.xml");
                var service = new CustomFieldFormulaService();
                // The formulas must be missing beforehand so that the state afterwards proves the
                // button set them up.
                Assert.True(service.AreMissingFormulas(_bed.App));

                // Cancel closes Settings without saving; the setup has already been applied to the
                // project.
                InSettings("Cancel", Press("Custom Fields"), Press("Run Setup Formulas on Active Project"));

                Assert.False(service.AreMissingFormulas(_bed.App));
                // The setup also renames Flag3.
                Assert.Equal("Auto Planned", _bed.App.CustomFieldGetName(Microsoft.Office.Interop.MSProject.PjCustomField.pjCustomTaskFlag3));
            });
        }

        [Fact]
        public void ProgressViewVarianceColoursAndResetToTheStandardGantt()
        {
            _bed.Run(() =>
            {
                // The template's aliases, as on the sample: the variance in Text9, the expected dates the colours go on.
                var project = _bed.Open("views.xml", TestProjects.TwoPackagesTasks.Replace(@"text4=""Concrete""", @"text4=""Concrete"" text9=""-2d""")
                    .Replace(@"text4=""Water Works""", @"text4=""Water Works"" text9=""+1d"""), @"  <CustomFields>
    <Field id=""Text9"" alias=""Variance Days""/><Field id=""Text12"" alias=""Expected Start""/><Field id=""Text13"" alias=""Expected Finish""/>
  </CustomFields>
");

                // The view and table names are checked against the service's constants.
                InSettings("Cancel", Press("Automation & View"), Press("Apply EVTAREL Progress Gantt"));
                Assert.Equal(CustomViewService.ProgressViewName, project.CurrentView);
                Assert.Equal(CustomViewService.ProgressTableName, project.CurrentTable);

                // Reads the host's private cell-format dictionary, which is cleared so that only
                // formats set by the following click are found.
                var formats = (System.Collections.IDictionary)typeof(Microsoft.Office.Interop.MSProject.Project)
                    .GetField("CellFormats", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(project);
                formats.Clear();
                _bed.Click("Variance Colours");
                // Keys are (task uid, field) pairs; this takes the colour of the first format
                // stored for the uid and returns null when there is none.
                Func<int, int?> colourOf = uid => formats.Keys.Cast<Tuple<int, string>>().Where(k => k.Item1 == uid)
                    .Select(k => (int?)formats[k].GetType().GetField("Color", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(formats[k])).FirstOrDefault();
                // The two tasks given variances must carry these two colours, compared as OLE
                // colour values.
                Assert.Equal(System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(185, 28, 28)), colourOf(4));
                Assert.Equal(System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(21, 128, 61)), colourOf(6));

                _bed.Click("Standard Gantt");
                // The reset goes back to the standard Gantt Chart view with the Entry table.
                Assert.Equal("Gantt Chart", project.CurrentView);
                Assert.Equal("Entry", project.CurrentTable);
            });
        }

        [Fact]
        public void SettingsAreSavedExportedResetAndImported()
        {
            _bed.Run(() =>
            {
                string profile = TestProjects.TempFile(".xml");
                Action<Form> monday = form => Ui.Field<ComboBox>(form, "cboWeekAnchor").SelectedItem = DayOfWeek.Monday;
                try
                {
                    InSettings("Save & Apply", monday);
                    Assert.Equal(DayOfWeek.Monday, SettingsService.Instance.Current.General.DefaultWeekAnchor);
                    // A fresh service instance sees Monday too, so the save reached storage and
                    // not only the shared instance.
                    Assert.Equal(DayOfWeek.Monday, new SettingsService().Current.General.DefaultWeekAnchor);

                    // The profile is exported with an edit not yet saved.
                    InSettings("Save & Apply", form => Ui.Field<ComboBox>(form, "cboWeekAnchor").SelectedItem = DayOfWeek.Friday, Press("About & Backup"),
                        form => Ui.Answering(() => Press("Export Settings...")(form), Ui.FileName(profile)),
                        form => Ui.Answering(() => Press("Reset All Settings to Factory Defaults")(form), Ui.Press("Yes")));
                    // After the reset, the anchor equals the default of a new AppSettings.
                    Assert.Equal(new AppSettings().General.DefaultWeekAnchor, SettingsService.Instance.Current.General.DefaultWeekAnchor);

                    // Cancel closes the window after the import, so the import takes effect
                    // without the window's save.
                    InSettings("Cancel", Press("About & Backup"), form => Ui.Answering(() => Press("Import Settings...")(form), Ui.FileName(profile)));
                    // Friday comes back even though it was never saved, proving the export took
                    // the unsaved edit.
                    Assert.Equal(DayOfWeek.Friday, SettingsService.Instance.Current.General.DefaultWeekAnchor);
                }
                finally
                {
                    // Restores defaults even on failure, because the shared instance outlives this
                    // test.
                    SettingsService.Instance.ResetToDefaults();
                }
            });
        }

        [Fact]
        public void HostSavePassesTheAddInsBeforeSaveCheckAndWritesTheFile()
        {
            _bed.Run(() =>
            {
                // The checks themselves wait for a signed-in desktop licence; without one the save goes on unasked.
                var project = _bed.Open("save.xml");
                // Tasks is 1-based; the edit leaves the project unsaved so that the save has
                // something to write.
                project.Tasks[4].PercentComplete = 80;
                // No answers are given, so any dialog the save raises fails the test instead of
                // hanging it.
                Ui.Answering(() => Assert.True(_bed.App.FileSave()));
                Assert.True(project.Saved);
                Assert.Contains(@"percentComplete=""80""", System.IO.File.ReadAllText(project.FullName));
            });
        }
    }

    /// <summary>Rules the jobs rest on: the add-in's snapshot cache, the copied progress row, the workbook of a summary.</summary>
    [Collection("Add-in")]
    public class AddInRuleTests
    {
        private readonly AddInBed _bed;

        public AddInRuleTests(AddInBed bed)
        {
            _bed = bed;
        }

        [Fact]
        public void SnapshotCache_ServesTheSavedFileUntilItChangesOrIsEdited()
        {
            _bed.Run(() =>
            {
                // .mpp marks a saved project file (the stand-in reads its XML under any name).
                var project = _bed.Open("cache.mpp");
                // Ui.Await pumps messages, because the snapshot task completes on this same UI
                // thread.
                Func<bool, ProjectSnapshot> snapshot = force => Ui.Await(_bed.AddIn.GetProjectSnapshotAsync(project, force, null));
                var first = snapshot(false);
                // An unchanged project is served from the cache as the same object.
                Assert.Same(first, snapshot(false));
                var forced = snapshot(true);
                // force bypasses the cache and builds a new snapshot.
                Assert.NotSame(first, forced);

                project.Tasks[4].PercentComplete = 70;
                // An edit in the host invalidates the cache, and the new snapshot shows the edited
                // value.
                var edited = snapshot(false);
                Assert.NotSame(forced, edited);
                Assert.Equal(70, edited.Tasks.Single(t => t.Name == "Pour footing").PercentComplete);

                System.Threading.Thread.Sleep(20);
                _bed.App.FileSave();
                var saved = snapshot(false);
                Assert.NotSame(edited, saved);
                // After the save, the snapshot is cached again until the next change.
                Assert.Same(saved, snapshot(false));
            });
        }

        [Fact]
        public void ProgressRow_RoundsEachFigureBeforeTheVarianceAndNamesTheDays()
        {
            // Example: 10.04 and 10.06 round to 10.0 and 10.1, and the variance is taken from
            // those, giving +0.1 (the raw difference 0.02 would give 0.0); 2.5 days becomes +3.
            Assert.Equal("10.0%\t10.1%\t+0.1%\t+3 dagar", ProgressRowClipboardHelper.BuildPayload(10.04, 10.06, 2.5).TsvText);
            // 15.1 − 12.3 = 2.8; −1.4 days becomes −1.
            Assert.Equal("12.3%\t15.1%\t+2.8%\t-1 dag", ProgressRowClipboardHelper.BuildPayload(12.34, 15.06, -1.4).TsvText);
            // 50.02 rounds to 50.0, so the variance is 0.0, and the day column holds a label
            // instead of a count even though 4 days were given.
            Assert.Equal("50.0%\t50.0%\t0.0%\tpa ratt atg", ProgressRowClipboardHelper.BuildPayload(50, 50.02, 4).TsvText);
            // A null day value is shown as n/a.
            Assert.Equal("40.0%\t30.0%\t-10.0%\tn/a", ProgressRowClipboardHelper.BuildPayload(40, 30, null).TsvText);
        }

        [Fact]
        public void TaskWorkbook_OfASummaryGetsARowBlockPerSubTask()
        {
            _bed.Run(() =>
            {
                _bed.Open("summary-workbook.xml");
                // Selects a summary task; its sheet is named Civil below.
                _bed.App.SelectRow(2, false);
                string path = TestProjects.TempFile(".xlsx");

                Ui.Answering(() => _bed.Click("Task Workbook"), Ui.FileName(path));

                using (var workbook = new ClosedXML.Excel.XLWorkbook(path))
                {
                    // Labels in column 1 are trimmed before comparison, and each sub-task's name
                    // must appear among them.
                    var labels = workbook.Worksheet("Civil").Column(1).CellsUsed().Select(c => c.GetString().Trim()).ToList();
                    Assert.Contains("Excavate", labels);
                    Assert.Contains("Pour footing", labels);
                }
            });
        }
    }
}
