/*
 * Excel workbooks of the S-curve and of the health audit (ClosedXML). The S-curve workbook holds
 * the period table (planned, actual, variance, ahead/delay days, cloud cut-offs), and by the
 * export settings the period increments, the overdue tasks, next month's tasks and the look-ahead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// The S-curve export is an instance method and the health export is static. Both read the
    /// Excel settings from SettingsService at export time, so a settings change applies to the next
    /// export without a new instance.
    /// </summary>
    public class ExcelExportService
    {
        /// <summary>
        /// This is the blue fill shared by every header row that WriteHeader writes.
        /// </summary>
        private static readonly XLColor HeaderFill = XLColor.FromHtml("#2563EB");

        /// <summary>
        /// result and filePath are required. snapshot, options and lookahead may each be null, and
        /// the matching parts are then skipped or filled with defaults.
        /// </summary>
        public void ExportSCurveWorkbook(ProjectSnapshot snapshot, SCurveResult result, string filePath, ExportOptions options, LookaheadCalculationResult lookahead)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("No file path.", nameof(filePath));
            // When no settings are loaded, a default ExcelExportSettings is used, and its flags
            // decide which extra sheets appear.
            var settings = SettingsService.Instance.Current?.ExcelExport ?? new ExcelExportSettings();
            options = options ?? new ExportOptions();

            using (var workbook = new XLWorkbook())
            {
                var ws = workbook.Worksheets.Add("S-Curve");
                // The title falls back from the result's project name to the snapshot's name, then
                // to "Project". The invariant culture keeps month abbreviations in English
                // whatever the machine locale.
                int row = WriteTitle(ws, settings, (result.ProjectName ?? snapshot?.Name ?? "Project") + " — S-Curve",
                    "Status date " + result.StatusDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) + " · " + result.Frequency + " · " + result.WeightingMethod);

                // The "Cloud Actual %" column, column 7, exists only when at least one cut-off was
                // passed in.
                bool hasCutoffs = options.CloudCutoffs != null && options.CloudCutoffs.Count > 0;
                var headers = new List<string> { "Period", "Date", "Planned %", "Actual %", "Variance %", "Ahead/Delay (days)" };
                if (hasCutoffs) headers.Add("Cloud Actual %");
                WriteHeader(ws, row, headers);
                // first remembers the first data row so that the number format below covers
                // exactly the data rows.
                int first = row + 1;
                foreach (var point in result.Points)
                {
                    row++;
                    ws.Cell(row, 1).Value = point.PeriodLabel;
                    ws.Cell(row, 2).Value = point.Date;
                    ws.Cell(row, 2).Style.DateFormat.Format = "dd-MMM-yyyy";
                    ws.Cell(row, 3).Value = Math.Round(point.PlannedCumulativePercent, 2);
                    if (point.ActualCumulativePercent.HasValue)
                    {
                        ws.Cell(row, 4).Value = Math.Round(point.ActualCumulativePercent.Value, 2);
                        // The variance is a formula rather than a value, so it follows edits to
                        // columns C and D. In row 7 it reads "D7-C7". It is written only when an
                        // actual exists and uses the rounded cell values.
                        ws.Cell(row, 5).FormulaA1 = string.Format(CultureInfo.InvariantCulture, "D{0}-C{0}", row);
                    }
                    if (point.AheadDelayDays.HasValue) ws.Cell(row, 6).Value = Math.Round(point.AheadDelayDays.Value, 1);
                    if (hasCutoffs)
                    {
                        // For each point, this picks the latest dated cut-off on or before the
                        // point's day. With cut-offs on the 10th and 20th, a point on the 15th
                        // gets the 10th's value. A cut-off whose ActualPercent is null leaves the
                        // cell blank even when an older one has a value.
                        var cutoff = options.CloudCutoffs.Where(c => c != null && c.Date.HasValue && c.Date.Value.Date <= point.Date.Date)
                            .OrderByDescending(c => c.Date.Value).FirstOrDefault();
                        if (cutoff?.ActualPercent != null) ws.Cell(row, 7).Value = Math.Round(cutoff.ActualPercent.Value, 2);
                    }
                }
                // The check skips formatting when there are no points. The format covers columns C
                // to E only, so column 7 keeps its default format.
                if (row >= first) ws.Range(first, 3, row, 5).Style.NumberFormat.Format = "0.00";

                // One blank row separates the table from the four status rows, whose values sit in
                // column 3.
                row += 2;
                ws.Cell(row, 1).Value = "Planned at status";
                ws.Cell(row, 3).Value = Math.Round(result.CurrentPlannedPercentAtStatus, 2);
                ws.Cell(row + 1, 1).Value = "Actual at status";
                if (result.CurrentActualPercentAtStatus.HasValue) ws.Cell(row + 1, 3).Value = Math.Round(result.CurrentActualPercentAtStatus.Value, 2);
                ws.Cell(row + 2, 1).Value = "Ahead/Delay (days)";
                if (result.CurrentAheadDelayDays.HasValue) ws.Cell(row + 2, 3).Value = Math.Round(result.CurrentAheadDelayDays.Value, 1);
                ws.Cell(row + 3, 1).Value = "Planned finish";
                if (result.PlannedFinishDate.HasValue) ws.Cell(row + 3, 3).Value = result.PlannedFinishDate.Value;
                // The date format is applied even when there is no planned finish, so a later
                // typed date is still shown the same way.
                ws.Cell(row + 3, 3).Style.DateFormat.Format = "dd-MMM-yyyy";
                ws.Columns().AdjustToContents();

                if (settings.IncludeIncrementSheet) AddIncrementSheet(workbook, result);
                // Tasks are filtered once to non-null, non-summary, active ones, and this list is
                // shared by both task sheets.
                var tasks = (snapshot?.Tasks ?? new List<TaskData>()).Where(t => t != null && !t.IsSummary && t.IsActive).ToList();
                if (settings.IncludeOverdueSheet)
                {
                    // A task counts as overdue when its finish day is before the status day and it
                    // is under 100%. Tasks without a finish are left out.
                    AddTaskSheet(workbook, "Overdue", "Tasks past their finish and not complete",
                        tasks.Where(t => t.Finish.HasValue && t.Finish.Value.Date < result.StatusDate.Date && t.PercentComplete < 100));
                }
                if (settings.IncludeNextMonthlySheet)
                {
                    // This is the first day of the month after the status month. A status date in
                    // December gives 1 January of the next year, and the filter keeps starts from
                    // then up to, but not including, 1 February.
                    var monthStart = new DateTime(result.StatusDate.Year, result.StatusDate.Month, 1).AddMonths(1);
                    AddTaskSheet(workbook, "Next Month", "Tasks starting " + monthStart.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                        tasks.Where(t => t.Start.HasValue && t.Start.Value >= monthStart && t.Start.Value < monthStart.AddMonths(1)));
                }
                if (lookahead != null) AddLookaheadSheet(workbook, lookahead);
                // The S-Curve sheet is hidden only when another sheet exists, because a workbook
                // needs one visible sheet. The second sheet, whichever extra sheet was added
                // first, is made active first so that the active tab is not the hidden one.
                if (settings.AutoHideSCurveSheet && workbook.Worksheets.Count > 1)
                {
                    workbook.Worksheet(2).SetTabActive();
                    ws.Hide();
                }
                workbook.SaveAs(filePath);
            }
        }

        /// <summary>The health audit: score, grade and counts, then every issue.</summary>
        public static void ExportScheduleHealthReport(ScheduleHealthReport report, string filePath)
        {
            // Unlike the S-curve export, filePath is not checked here, so a blank path fails only
            // at SaveAs.
            if (report == null) throw new ArgumentNullException(nameof(report));
            // The settings are used only for the title block on this sheet.
            var settings = SettingsService.Instance.Current?.ExcelExport ?? new ExcelExportSettings();
            using (var workbook = new XLWorkbook())
            {
                var summary = workbook.Worksheets.Add("Health Summary");
                int row = WriteTitle(summary, settings, (report.ProjectName ?? "Project") + " — Schedule Health",
                    "Analysed " + report.AnalyzedAt.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture));
                // The list fixes the row order. Its object values let integers and text such as
                // the grade share one loop, and XLCellValue.FromObject picks each cell's type.
                var figures = new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("Health score", report.HealthScore),
                    new KeyValuePair<string, object>("Grade", report.HealthGrade),
                    new KeyValuePair<string, object>("Status", report.HealthStatus),
                    new KeyValuePair<string, object>("Tasks", report.TotalTasksCount),
                    new KeyValuePair<string, object>("Non-summary tasks", report.NonSummaryTasksCount),
                    new KeyValuePair<string, object>("Issues", report.TotalIssuesCount),
                    new KeyValuePair<string, object>("Errors", report.ErrorsCount),
                    new KeyValuePair<string, object>("Warnings", report.WarningsCount),
                    new KeyValuePair<string, object>("Missing predecessors", report.MissingPredecessorsCount),
                    new KeyValuePair<string, object>("Missing successors", report.MissingSuccessorsCount),
                    new KeyValuePair<string, object>("Negative lags", report.NegativeLagsCount),
                    new KeyValuePair<string, object>("Hard constraints", report.HardConstraintsCount),
                    new KeyValuePair<string, object>("High duration", report.HighDurationCount),
                    new KeyValuePair<string, object>("Float issues", report.FloatIssuesCount),
                    new KeyValuePair<string, object>("Auto-fixable", report.AutoFixableCount)
                };
                foreach (var figure in figures)
                {
                    row++;
                    summary.Cell(row, 1).Value = figure.Key;
                    summary.Cell(row, 2).Value = XLCellValue.FromObject(figure.Value);
                }
                summary.Columns().AdjustToContents();

                var issues = workbook.Worksheets.Add("Issues");
                // The Issues sheet has no title block: the header is in row 1 and issues start in
                // row 2.
                WriteHeader(issues, 1, new List<string> { "Task ID", "WBS", "Task", "Category", "Severity", "Description", "Recommendation" });
                int r = 1;
                foreach (var issue in report.Issues.Where(i => i != null))
                {
                    r++;
                    issues.Cell(r, 1).Value = issue.TaskId;
                    issues.Cell(r, 2).Value = issue.Wbs;
                    issues.Cell(r, 3).Value = issue.TaskName;
                    // Category and severity are written as their enum names.
                    issues.Cell(r, 4).Value = issue.Category.ToString();
                    issues.Cell(r, 5).Value = issue.Severity.ToString();
                    issues.Cell(r, 6).Value = issue.Description;
                    issues.Cell(r, 7).Value = issue.Recommendation;
                }
                // Only the short columns are auto-fitted. Description and recommendation get fixed
                // widths so that long text does not stretch them.
                issues.Columns(1, 5).AdjustToContents();
                issues.Column(6).Width = 60;
                issues.Column(7).Width = 50;
                workbook.SaveAs(filePath);
            }
        }

        /// <summary>
        /// The function writes an optional company line, a bold 14-point title, and a subtitle
        /// prefixed by the configured subtitle. It returns the row after one blank row: 5 when the
        /// company line is present, 4 when it is not.
        /// </summary>
        private static int WriteTitle(IXLWorksheet ws, ExcelExportSettings settings, string title, string subtitle)
        {
            int row = 1;
            if (!string.IsNullOrWhiteSpace(settings.CompanyHeader)) ws.Cell(row++, 1).Value = settings.CompanyHeader;
            ws.Cell(row, 1).Value = title;
            // The style goes on the title's cell, and the post-increment then moves on to the
            // subtitle row.
            ws.Cell(row++, 1).Style.Font.SetBold().Font.SetFontSize(14);
            ws.Cell(row++, 1).Value = string.IsNullOrWhiteSpace(settings.ReportSubtitle) ? subtitle : settings.ReportSubtitle + " · " + subtitle;
            return row + 1;
        }

        /// <summary>
        /// Headers fill columns 1 to headers.Count of the given row, bold and white on HeaderFill.
        /// </summary>
        private static void WriteHeader(IXLWorksheet ws, int row, List<string> headers)
        {
            for (int i = 0; i < headers.Count; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.SetBold().Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(HeaderFill);
            }
        }

        /// <summary>
        /// Each increment is a point's cumulative value minus the previous one, starting from 0.
        /// Planned values of 10 and 25 give 10 and 15. prevActual moves only when an actual exists,
        /// so after a gap the next increment is measured from the last known actual.
        /// </summary>
        private static void AddIncrementSheet(XLWorkbook workbook, SCurveResult result)
        {
            var ws = workbook.Worksheets.Add("Increments");
            WriteHeader(ws, 1, new List<string> { "Period", "Date", "Planned increment %", "Actual increment %" });
            int row = 1;
            double prevPlanned = 0, prevActual = 0;
            foreach (var point in result.Points)
            {
                row++;
                ws.Cell(row, 1).Value = point.PeriodLabel;
                ws.Cell(row, 2).Value = point.Date;
                ws.Cell(row, 2).Style.DateFormat.Format = "dd-MMM-yyyy";
                ws.Cell(row, 3).Value = Math.Round(point.PlannedCumulativePercent - prevPlanned, 2);
                prevPlanned = point.PlannedCumulativePercent;
                if (point.ActualCumulativePercent.HasValue)
                {
                    ws.Cell(row, 4).Value = Math.Round(point.ActualCumulativePercent.Value - prevActual, 2);
                    prevActual = point.ActualCumulativePercent.Value;
                }
            }
            ws.Columns().AdjustToContents();
        }

        private static void AddTaskSheet(XLWorkbook workbook, string name, string caption, IEnumerable<TaskData> tasks)
        {
            var ws = workbook.Worksheets.Add(name);
            ws.Cell(1, 1).Value = caption;
            ws.Cell(1, 1).Style.Font.SetBold();
            // The caption is in row 1 and the header in row 3, so task rows start at row 4.
            WriteHeader(ws, 3, new List<string> { "ID", "WBS", "Task", "Start", "Finish", "% Complete", "Resources" });
            int row = 3;
            foreach (var t in tasks)
            {
                row++;
                ws.Cell(row, 1).Value = t.Id;
                ws.Cell(row, 2).Value = t.Wbs;
                ws.Cell(row, 3).Value = t.Name;
                if (t.Start.HasValue) ws.Cell(row, 4).Value = t.Start.Value;
                if (t.Finish.HasValue) ws.Cell(row, 5).Value = t.Finish.Value;
                ws.Cell(row, 6).Value = t.PercentComplete;
                ws.Cell(row, 7).Value = t.ResourceNames;
            }
            // Math.Max keeps the range valid when no task was written, in which case only row 4 is
            // formatted. Columns 4 and 5 hold the start and finish dates.
            ws.Range(4, 4, Math.Max(4, row), 5).Style.DateFormat.Format = "dd-MMM-yyyy";
            ws.Columns().AdjustToContents();
        }

        private static void AddLookaheadSheet(XLWorkbook workbook, LookaheadCalculationResult lookahead)
        {
            var ws = workbook.Worksheets.Add("Look-ahead");
            ws.Cell(1, 1).Value = "Look-ahead " + lookahead.StatusDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
                + " to " + lookahead.LookaheadFinishDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            ws.Cell(1, 1).Style.Font.SetBold();
            WriteHeader(ws, 3, new List<string> { "ID", "WBS", "Task", "Actual %", "Look-ahead %", "Increment %" });
            int row = 3;
            // Only non-null items inside the look-ahead scope are listed.
            foreach (var item in lookahead.Items.Where(i => i != null && i.IsInLookaheadScope))
            {
                row++;
                ws.Cell(row, 1).Value = item.Id;
                ws.Cell(row, 2).Value = item.Wbs;
                ws.Cell(row, 3).Value = item.Name;
                // Ratios are stored as fractions and shown as percentages to one decimal, so 0.456
                // becomes 45.6.
                ws.Cell(row, 4).Value = Math.Round(item.ActualRatio * 100, 1);
                ws.Cell(row, 5).Value = Math.Round(item.LookaheadRatio * 100, 1);
                ws.Cell(row, 6).Value = Math.Round(item.IncrementRatio * 100, 1);
            }
            ws.Columns().AdjustToContents();
        }
    }
}
