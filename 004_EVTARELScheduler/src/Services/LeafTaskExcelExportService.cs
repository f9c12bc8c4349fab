/*
 * Builds a one-sheet workbook for a single schedule task and saves it, optionally adding a line
 * chart afterwards. It first resolves the quantity, the dates and the working-day counts, and for
 * a summary task it builds one AssignmentRowInfo per descendant sub-task. It then writes a header
 * block and a grid with one column per calendar day. Daily increments are computed in C# and
 * written as values. Cumulative totals, ratios and deviation texts are Excel formulas that chain
 * off those increments and off the final planned total in the last column. After SaveAs, the saved
 * package is reopened as a ZIP and a drawing, its relationships and a chart part pointing at the
 * ratio rows are written into it, so embedding the chart must follow saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Export an individual leaf task (or summary task that looks like a leaf task) to Excel.
    /// </summary>
    public class LeafTaskExcelExportService
    {
        /// <summary>
        /// Shared by every read and write of package parts during chart embedding, so rewritten XML
        /// parts begin directly with their XML declaration and carry no byte-order mark.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

        // Running total of an increment row up to the current column; blank when the increment is blank
        private const string CumulativeFormula = "IF({0}{1}=\"\",\"\",SUM($B${2}:{3}{4}))";

        // Cumulative value divided by the final planned total in the last column
        private const string ProgressRatioFormula = "IF(OR({0}{1}=\"\",${2}${3}=0),\"\",{4}{5}/${6}${7})";

        /// <summary>
        /// Placeholders form one column range, {0}{1}:{2}{3}. It is used for the parent plan
        /// increment as the sum of the child plan increment block, e.g. SUM(C24:C25) for the second
        /// day when there are two sub-tasks.
        /// </summary>
        private const string SumFormula = "SUM({0}{1}:{2}{3})";

        /// <summary>
        /// {0}{1}:{2}{3} is the range counted and {4}{5}:{6}{7} is the range summed, both the same
        /// child block. When every child cell in the column is blank (days after the status date),
        /// COUNT gives 0 and the parent stays blank instead of showing 0. That blank keeps the
        /// parent cumulative, ratio and deviation cells blank too.
        /// </summary>
        private const string ActualSumFormula = "IF(COUNT({0}{1}:{2}{3})=0,\"\",SUM({4}{5}:{6}{7}))";

        /// <summary>
        /// The sub-task variant goes blank when either the actual or the plan ratio is blank.
        /// Because a child plan ratio is left empty after that child's finish date, the child
        /// deviation is blank from then on. Example: actual 0.30 and plan 0.25 give "advanced by
        /// 5.00%".
        /// </summary>
        private const string AssignmentDeviationFormula = "IF(OR({0}{1}=\"\",{2}{3}=\"\"),\"\",IF({4}{5}>{6}{7},\"advanced by \"&TEXT({4}{5}-{6}{7},\"0.00%\"),IF({4}{5}<{6}{7},\"delay by \"&TEXT({6}{7}-{4}{5},\"0.00%\"),\"on track\")))";

        /// <summary>
        /// Arguments are the actual ratio cell (blank check), then the actual and plan ratio cells.
        /// Example with C13 = 0.40 and C16 = 0.50: C13 &lt; C16, so the text is "delay by 10.00%".
        /// Equal values give "on track".
        /// </summary>
        private const string DeviationFormula = "IF({0}{1}=\"\",\"\",IF({2}{3}>{4}{5},\"advanced by \"&TEXT({2}{3}-{4}{5},\"0.00%\"),IF({2}{3}<{4}{5},\"delay by \"&TEXT({4}{5}-{2}{3},\"0.00%\"),\"on track\")))";

        /// <summary>
        /// Both placeholders take the same row number. The column part of B${0} stays relative, so
        /// when the rule is applied to a range starting at column B, each cell tests its own
        /// column. SEARCH ignores case and matches the "advanced by" text written by the deviation
        /// formulas.
        /// </summary>
        private const string AdvancedRuleFormula = "AND(B${0}<>\"\",ISNUMBER(SEARCH(\"advanced\",B${1})))";

        /// <summary>
        /// Counterpart of the advanced rule that matches "delay by". "on track" matches neither
        /// rule and keeps the cell's own styling.
        /// </summary>
        private const string DelayRuleFormula = "AND(B${0}<>\"\",ISNUMBER(SEARCH(\"delay\",B${1})))";

        /// <summary>
        /// A null snapshot or task raises ArgumentNullException and a blank path raises
        /// ArgumentException before any work is done. The method derives dates, quantities and
        /// working-day counts, lays out the rows, writes every cell and saves to filePath. When
        /// embedChart is true it then reopens the saved file to add the chart. That step needs the
        /// finished file on disk, so it runs only after the workbook's using block has disposed the
        /// workbook.
        /// </summary>
        public void ExportLeafTask(ProjectSnapshot snapshot, TaskData task, string filePath, bool embedChart = true)
        {
            if (snapshot == null)
                throw new ArgumentNullException("snapshot");
            if (task == null)
                throw new ArgumentNullException("task");
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path is empty.", "filePath");

            // Used only for the PROJECT cell in the header block; see GetProjectName for the order
            // in which names are tried.
            string projectName = GetProjectName(snapshot);
            // Precedence is Wbs, then OutlineNumber, then "-", each trimmed. A code made only of
            // whitespace counts as missing.
            string taskCode = !string.IsNullOrWhiteSpace(task.Wbs) ? task.Wbs.Trim() : (!string.IsNullOrWhiteSpace(task.OutlineNumber) ? task.OutlineNumber.Trim() : "-");
            string assignedQtyUnit;
            // The out unit string is the text shown in the UNIT header cell. The returned number
            // is the total quantity that plan increments add up to and that actual quantities are
            // scaled against.
            double assignedQty = ResolveAssignedQty(snapshot, task, out assignedQtyUnit);
            // The same string is given to Worksheets.Add and is later used to find the sheet's
            // part inside the ZIP and inside the chart series formulas, so all three places must
            // receive this exact value.
            string sheetName = GetSheetName(task.Name);
            // With no StatusDate the snapshot's CurrentDate is used. The time part is kept here,
            // and most comparisons below use .Date explicitly.
            DateTime statusDate = snapshot.StatusDate ?? snapshot.CurrentDate;
            DateTime taskStart = task.Start.HasValue ? task.Start.Value.Date : statusDate.Date;
            // Without a finish date, the duration is counted in 480-minute days. Example: 2400
            // minutes gives 5, minus 1 is 4, so finish = start + 4 and the task covers 5 calendar
            // days. 480 minutes gives 1 - 1 = 0, which Math.Max raises to 1, giving 2 days.
            DateTime taskFinish = task.Finish.HasValue ? task.Finish.Value.Date : taskStart.AddDays(Math.Max(1, Math.Round(task.DurationMinutes / 480.0) - 1));
            // Keeps the range non-negative so durationDays below is at least 1.
            if (taskFinish < taskStart) taskFinish = taskStart;

            // Inclusive count of calendar days. A task from the 1st to the 10th gives 10 columns
            // of days, non-working days included.
            int durationDays = (int)(taskFinish - taskStart).TotalDays + 1;
            if (durationDays <= 0) durationDays = 1;
            // Column A holds row labels and day i sits in column i + 2, so the last day column is
            // durationDays + 1. Example: 10 days gives lastCol 11 (K).
            int lastCol = durationDays + 1;
            // The letter is used for absolute references to the last-day totals ($K$14 style) and
            // for the chart's data ranges.
            string lastColLetter = XLHelper.GetColumnLetterFromNumber(lastCol);
            // Whole quantities get an integer format and fractional ones get two decimals. The
            // same format is applied to every parent quantity cell.
            string qtyFormat = GetQtyDisplayFormat(assignedQty);

            // Calendar holidays
            CalendarData calendar = snapshot.Calendar ?? CalendarData.CreateDefaultStandard();
            // This calendar decides every working-day test for the parent rows, the date header
            // shading and the status-column highlight. Sub-tasks resolve their own calendars
            // below.
            CalendarData taskCal = SCurveCalculator.GetTaskCalendar(task, calendar, snapshot.Calendars);

            // E: workingDaysCount (Planned)
            int workingDaysCount = 0;
            // Counts the working days in the whole task span. This count is the divisor for the
            // daily planned quantity and the day on which plan progress reaches 100%.
            for (int j = 0; j < durationDays; j++)
            {
                DateTime ts = taskStart.AddDays(j);
                if (!IsNonWorkingDay(ts, taskCal))
                {
                    workingDaysCount++;
                }
            }
            // If the calendar marks every day as non-working, every calendar day counts instead,
            // so the divisions below never divide by zero.
            if (workingDaysCount <= 0) workingDaysCount = durationDays;

            // H: workingDaysToStatusDate
            int workingDaysToStatus = 0;
            // Counts the working days from the start through the status date. Actual quantities
            // are interpolated linearly over this count.
            for (int j = 0; j < durationDays; j++)
            {
                DateTime ts = taskStart.AddDays(j);
                if (ts.Date > statusDate.Date) break;
                if (!IsNonWorkingDay(ts, taskCal))
                {
                    workingDaysToStatus++;
                }
            }
            // A status date before the start gives 0 here. It is raised to 1 because the value is
            // used as a divisor in the interpolation.
            if (workingDaysToStatus <= 0) workingDaysToStatus = 1;

            // I: Actual ratio 0 to 1
            double actualRatio = Math.Min(1.0, Math.Max(0.0, task.PercentComplete / 100.0));
            // PercentComplete is clamped to 0..1 on the line above, so 120 gives the full quantity
            // and -5 gives 0. Example: 40% of 250 gives an actualQty of 100.
            double actualQty = actualRatio * assignedQty;

            // Sub-task rows of a summary task
            List<TaskData> relevantAssignments = new List<TaskData>();
            // Only summary tasks get sub-task rows. A leaf task, or a summary without an
            // OutlineNumber, leaves the list empty and uses the single-row layout.
            if (task.IsSummary)
            {
                if (snapshot != null && snapshot.Tasks != null && !string.IsNullOrWhiteSpace(task.OutlineNumber))
                {
                    string prefix = task.OutlineNumber + ".";
                    relevantAssignments = snapshot.Tasks
                        .Where(t => !t.IsSummary && !string.IsNullOrWhiteSpace(t.OutlineNumber) && t.OutlineNumber.StartsWith(prefix))
                        .OrderBy(t => t.Id)
                        .ToList();
                }
            }

            bool hasRelevantAssignments = relevantAssignments.Count > 0;
            // One entry per sub-task, in the same order. Each entry carries the fixed inputs
            // computed here, and later its row numbers and the running totals changed during the
            // day loop.
            List<AssignmentRowInfo> assignmentInfos = new List<AssignmentRowInfo>();
            if (hasRelevantAssignments)
            {
                // Distribute respecting individual resource quantities
                bool hasIndividualQty = relevantAssignments.Any(t => !string.IsNullOrWhiteSpace(t.Text7));
                // Each duration counts as at least 480 minutes, so a zero-length sub-task still
                // receives a share.
                double totalPlannedDuration = relevantAssignments.Sum(t => Math.Max(480.0, (double)t.DurationMinutes));
                foreach (var task_a in relevantAssignments)
                {
                    // A sub-task missing a start or finish date falls back to the parent's date,
                    // so its range stays inside the parent's columns.
                    DateTime taskStart_a = task_a.Start.HasValue ? task_a.Start.Value.Date : taskStart.Date;
                    DateTime taskFinish_a = task_a.Finish.HasValue ? task_a.Finish.Value.Date : taskFinish.Date;
                    if (taskFinish_a < taskStart_a) taskFinish_a = taskStart_a;

                    double assignedQty_a = 0.0;
                    // The choice is all-or-nothing. If any sub-task has Text7, each sub-task takes
                    // its own parsed Text7 and blanks get 0. The parent assignedQty is then not
                    // split, so the children's totals can differ from it.
                    if (hasIndividualQty)
                    {
                        assignedQty_a = !string.IsNullOrWhiteSpace(task_a.Text7) ? ParseQuantityValue(task_a.Text7) : 0.0;
                    }
                    else
                    {
                        double plannedDur_a = Math.Max(480.0, (double)task_a.DurationMinutes);
                        // Proportional split by duration. Example: assignedQty 100 with durations
                        // 960 and 2880 minutes (sum 3840) gives 25 and 75.
                        assignedQty_a = totalPlannedDuration > 0 ? assignedQty * (plannedDur_a / totalPlannedDuration) : assignedQty / relevantAssignments.Count;
                    }

                    // Each sub-task's working days come from its own calendar, so parent and child
                    // rows can disagree on which columns are working days.
                    CalendarData taskCal_a = SCurveCalculator.GetTaskCalendar(task_a, calendar, snapshot.Calendars);
                    int workingDaysCount_a = 0;
                    // Inclusive calendar-day span of the sub-task, counted the same way as the
                    // parent's durationDays.
                    int durationDays_a = (int)(taskFinish_a - taskStart_a).TotalDays + 1;
                    for (int j = 0; j < durationDays_a; j++)
                    {
                        DateTime ts = taskStart_a.AddDays(j);
                        if (!IsNonWorkingDay(ts, taskCal_a))
                        {
                            workingDaysCount_a++;
                        }
                    }
                    // Falls back to the calendar-day span and never below 1, because
                    // DailyPlannedQty divides by this count.
                    if (workingDaysCount_a <= 0) workingDaysCount_a = Math.Max(1, durationDays_a);

                    // Counts the sub-task's working days up to the status date. It is the divisor
                    // for its actual interpolation and is raised to at least 1 below.
                    int workingDaysToStatus_a = 0;
                    for (int j = 0; j < durationDays_a; j++)
                    {
                        DateTime ts = taskStart_a.AddDays(j);
                        if (ts.Date > statusDate.Date) break;
                        if (!IsNonWorkingDay(ts, taskCal_a))
                        {
                            workingDaysToStatus_a++;
                        }
                    }
                    if (workingDaysToStatus_a <= 0) workingDaysToStatus_a = 1;

                    double actualRatio_a = Math.Min(1.0, Math.Max(0.0, task_a.PercentComplete / 100.0));
                    double actualQty_a = actualRatio_a * assignedQty_a;
                    // Example: 10 units over 4 working days gives 2.5 per day. The day loop caps
                    // the running total and forces it to exactly AssignedQty on the last working
                    // day.
                    double dailyPlannedQty_a = assignedQty_a / workingDaysCount_a;

                    // Row numbers and running totals are left at their defaults here. The layout
                    // step assigns the rows and the day loop fills the totals.
                    assignmentInfos.Add(new AssignmentRowInfo
                    {
                        Task = task_a,
                        Start = taskStart_a,
                        Finish = taskFinish_a,
                        AssignedQty = assignedQty_a,
                        QtyFormat = GetQtyDisplayFormat(assignedQty_a),
                        Calendar = taskCal_a,
                        WorkingDaysCount = workingDaysCount_a,
                        WorkingDaysToStatus = workingDaysToStatus_a,
                        ActualRatio = actualRatio_a,
                        ActualQty = actualQty_a,
                        DailyPlannedQty = dailyPlannedQty_a
                    });
                }
            }

            // Everything until SaveAs happens inside this block. The chart post-processing needs
            // the saved file and runs after the workbook has been disposed.
            using (var wb = new XLWorkbook())
            {
                // The sheet name is already sanitized and cut to 30 characters by GetSheetName.
                var ws = wb.Worksheets.Add(sheetName);

                // Default Font in sheet
                ws.Style.Font.FontName = "Calibri";
                ws.Style.Font.FontSize = 9.5;
                ws.Style.Font.FontColor = XLColor.FromHtml("#374151");
                ws.ShowGridLines = true;

                // === Title row ===
                ws.Range(1, 1, 1, Math.Max(lastCol, 9)).Merge();
                // The merge on the line above spans at least 9 columns, so the title covers the
                // header block (columns A to I) even for tasks shorter than 8 days.
                var titleCell = ws.Cell(1, 1);
                titleCell.Value = "TASK: " + (task.Name ?? string.Empty).ToUpperInvariant();
                titleCell.Style.Font.FontName = "Times New Roman";
                titleCell.Style.Font.FontSize = 16;
                titleCell.Style.Font.Bold = true;
                titleCell.Style.Font.FontColor = XLColor.Black;
                titleCell.Style.Fill.BackgroundColor = XLColor.NoColor;
                titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                titleCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                // Row 2 and row 8 are thin spacer rows that separate the title, the header block
                // and the grid.
                ws.Row(1).Height = 32;
                ws.Row(2).Height = 7;

                XLColor headerBg = XLColor.FromHtml("#1E3A8A");
                XLColor headerFg = XLColor.FromHtml("#FFFFFF");

                // Rows 3-7: Task label info
                for (int r = 3; r <= 7; r++) ws.Row(r).Height = 16;

                // The header block puts labels in column A with values merged over B to D, and a
                // second label/value pair in F–G and H–I. Rows 3 to 7 are filled in this pattern.
                SetCell(ws.Cell(3, 1), "PROJECT", headerBg, headerFg);
                ws.Range(3, 2, 3, 4).Merge();
                var projVal = ws.Cell(3, 2);
                projVal.Value = projectName;
                projVal.Style.Font.Bold = true;
                projVal.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                ws.Range(3, 6, 3, 7).Merge();
                SetCell(ws.Cell(3, 6), "CODE", headerBg, headerFg);
                ws.Range(3, 8, 3, 9).Merge();
                var codeVal = ws.Cell(3, 8);
                codeVal.Value = taskCode;
                codeVal.Style.Font.Bold = true;
                codeVal.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                SetCell(ws.Cell(4, 1), "TASK", headerBg, headerFg);
                ws.Range(4, 2, 4, 4).Merge();
                var taskVal = ws.Cell(4, 2);
                taskVal.Value = task.Name;
                taskVal.Style.Font.Bold = true;
                taskVal.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                ws.Range(4, 6, 4, 7).Merge();
                SetCell(ws.Cell(4, 6), "UNIT", headerBg, headerFg);
                ws.Range(4, 8, 4, 9).Merge();
                var unitVal = ws.Cell(4, 8);
                unitVal.Value = assignedQtyUnit;
                unitVal.Style.Font.Bold = true;
                unitVal.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                SetCell(ws.Cell(5, 1), "START", headerBg, headerFg);
                var sVal = ws.Range(5, 2, 5, 4);
                sVal.Merge();
                sVal.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                var startDt = ws.Cell(5, 2);
                // Stored as a real date with a display format rather than as text, so Excel can
                // still calculate with it.
                startDt.Value = taskStart.Date;
                startDt.Style.DateFormat.Format = "dd/MM/yyyy";
                startDt.Style.Font.Bold = true;
                startDt.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                startDt.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                ws.Range(5, 6, 5, 7).Merge();
                SetCell(ws.Cell(5, 6), "STATUS DATE", headerBg, headerFg);
                var sStatus = ws.Range(5, 8, 5, 9);
                sStatus.Merge();
                sStatus.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                var statusDt = ws.Cell(5, 8);
                statusDt.Value = statusDate.Date;
                statusDt.Style.DateFormat.Format = "dd/MM/yyyy";
                statusDt.Style.Font.Bold = true;
                statusDt.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                statusDt.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                SetCell(ws.Cell(6, 1), "FINISH", headerBg, headerFg);
                var fVal = ws.Range(6, 2, 6, 4);
                fVal.Merge();
                fVal.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                var finDt = ws.Cell(6, 2);
                finDt.Value = taskFinish.Date;
                finDt.Style.DateFormat.Format = "dd/MM/yyyy";
                finDt.Style.Font.Bold = true;
                finDt.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                finDt.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                ws.Range(6, 6, 6, 7).Merge();
                SetCell(ws.Cell(6, 6), "EFFECTIVELY", headerBg, headerFg);
                ws.Range(6, 8, 6, 9).Merge();
                var werkCell = ws.Cell(6, 8);
                // Elapsed share of the calendar span at the status date, used only for the
                // EFFECTIVELY cell. Example: start on the 1st, 10 days, status on the 5th gives (5
                // - 1) / 10 = 0.4.
                double pctDiff1;
                // The full statusDate, including any time of day, is compared here. A status at or
                // after the finish counts as fully elapsed and one at or before the start as not
                // started.
                if (statusDate >= taskFinish)
                {
                    pctDiff1 = 1.0;
                }
                else if (statusDate <= taskStart)
                {
                    pctDiff1 = 0.0;
                }
                else
                {
                    pctDiff1 = Math.Min(1.0, (statusDate - taskStart).TotalDays / durationDays);
                }
                // Actual ratio minus elapsed ratio. A gap within ±0.005 counts as on track.
                // Example: actual 0.6 with elapsed 0.4 gives 0.2, so the cell says ahead.
                double helperCheck = actualRatio - pctDiff1;
                if (helperCheck > 0.005)
                {
                    // Converts the gap into whole days of the calendar span. Example: 0.2 × 10
                    // days gives +2d. A gap of 0.03 on a 10-day task rounds to 0 and shows the ON
                    // TRACK text, with the same styling as the ahead case.
                    int aheadDays = (int)Math.Round(helperCheck * durationDays);
                    werkCell.Value = aheadDays > 0 ? "\U0001F680 AHEAD +" + aheadDays + "d" : "\U0001F680 ON TRACK";
                    ws.Range(6, 8, 6, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#DCFCE7");
                    ws.Range(6, 8, 6, 9).Style.Font.FontColor = XLColor.FromHtml("#166534");
                }
                else if (helperCheck < -0.005)
                {
                    // Mirror of the ahead case. Example: actual 0.1 against elapsed 0.4 on a
                    // 10-day task gives round(3.0) = 3, shown as DELAY -3d.
                    int behindDays = (int)Math.Round(Math.Abs(helperCheck) * durationDays);
                    werkCell.Value = behindDays > 0 ? "\U0001F534 DELAY -" + behindDays + "d" : "\U0001F534 DELAY";
                    ws.Range(6, 8, 6, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEE2E2");
                    ws.Range(6, 8, 6, 9).Style.Font.FontColor = XLColor.FromHtml("#991B1B");
                }
                else
                {
                    // Inside the ±0.005 band the cell gets the same fill and font colors as the
                    // header labels.
                    werkCell.Value = "\U0001F7E2 ON TRACK";
                    ws.Range(6, 8, 6, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#1E3A8A");
                    ws.Range(6, 8, 6, 9).Style.Font.FontColor = XLColor.FromHtml("#FFFFFF");
                }
                werkCell.Style.Font.Bold = true;
                werkCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                werkCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                SetCell(ws.Cell(7, 1), "DAYS", headerBg, headerFg);
                ws.Range(7, 2, 7, 4).Merge();
                var durCell = ws.Cell(7, 2);
                durCell.Value = durationDays;
                durCell.Style.NumberFormat.Format = "#,##0";
                durCell.Style.Font.Bold = true;
                durCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                durCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                // Labels borders
                var labelsRange = ws.Range(3, 1, 7, 4);
                // Only the left block (A3:D7) includes row 7. The right block below stops at row 6
                // because it has no seventh pair.
                labelsRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                labelsRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);
                labelsRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#9CA3AF");
                labelsRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#D1D5DB");

                // Second block right border
                var rightBlockRange = ws.Range(3, 6, 6, 9);
                rightBlockRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                rightBlockRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);
                rightBlockRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#9CA3AF");
                rightBlockRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#D1D5DB");

                ws.Row(8).Height = 7;

                // Color palette
                XLColor hdrBg = XLColor.FromHtml("#E5E7EB");
                XLColor actBg = XLColor.FromHtml("#DCFCE7");
                XLColor planBg = XLColor.FromHtml("#DBEAFE");
                XLColor planChildBg = XLColor.FromHtml("#EFF6FF");

                // Row indices: each parent row is followed by one row per sub-task
                int multRowsStart = hasRelevantAssignments ? assignmentInfos.Count : 0;
                // Each parent row is followed by its child block of n rows (n = sub-task count).
                // With n = 2 the result is: actual cum 11, children 12–13, actual inc 14, 15–16,
                // actual pct 17, 18–19, plan cum 20, 21–22, plan inc 23, 24–25, plan pct 26,
                // 27–28, deviation 29, 30–31, last grid row 31. With n = 0 the parent rows are 11
                // to 17.
                int actCumRow = 11;
                int childActCumStart = 12;
                int actIncRow = hasRelevantAssignments ? 12 + multRowsStart : 12;
                int childActIncStart = 13 + multRowsStart;
                int actPctRow = hasRelevantAssignments ? 13 + multRowsStart * 2 : 13;
                int childActPctStart = 14 + multRowsStart * 2;
                int planCumRow = hasRelevantAssignments ? 14 + multRowsStart * 3 : 14;
                int childPlanCumStart = 15 + multRowsStart * 3;
                int planIncRow = hasRelevantAssignments ? 15 + multRowsStart * 4 : 15;
                int childPlanIncStart = 16 + multRowsStart * 4;
                // Last row of the child plan-increment block, used as the end of the parent's SUM
                // range. With n = 2 it is 15 + 10 = 25.
                int childPlanIncEnd = 15 + multRowsStart * 5;
                int planPctRow = hasRelevantAssignments ? 16 + multRowsStart * 5 : 16;
                int childPlanPctStart = 17 + multRowsStart * 5;
                int devRow = hasRelevantAssignments ? 17 + multRowsStart * 6 : 17;
                int childDevStart = 18 + multRowsStart * 6;
                int lastGridRow = hasRelevantAssignments ? 17 + multRowsStart * 7 : 17;
                // Last row of the child actual-increment block, used by the parent
                // ActualSumFormula. With n = 2 it is 12 + 4 = 16.
                int childActIncEnd = 12 + multRowsStart * 2;

                // Assign distinct row indices to assignment info objects
                if (hasRelevantAssignments)
                {
                    // Sub-task i takes offset i inside every block, so its seven rows sit at the
                    // same position in each block. The chart and the formulas read these stored
                    // numbers instead of recomputing them.
                    for (int i = 0; i < multRowsStart; i++)
                    {
                        assignmentInfos[i].ActRow = childActCumStart + i;
                        assignmentInfos[i].ActProgRow = childActIncStart + i;
                        assignmentInfos[i].ActPctRow = childActPctStart + i;
                        assignmentInfos[i].PlanRow = childPlanCumStart + i;
                        assignmentInfos[i].PlanProgRow = childPlanIncStart + i;
                        assignmentInfos[i].PlanPctRow = childPlanPctStart + i;
                        assignmentInfos[i].DevRow = childDevStart + i;
                    }
                }

                // Labels
                var pLab = ws.Cell(9, 1);
                pLab.Value = "Date log progress";
                pLab.Style.Fill.BackgroundColor = headerBg;
                pLab.Style.Font.Bold = true;
                pLab.Style.Font.FontColor = headerFg;
                pLab.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                pLab.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                // The tall row leaves room for the dates, which are rotated 90 degrees in the day
                // loop.
                ws.Row(9).Height = 60;

                var dLab = ws.Cell(10, 1);
                dLab.Value = "Number of days";
                dLab.Style.Fill.BackgroundColor = headerBg;
                dLab.Style.Font.Bold = true;
                dLab.Style.Font.FontColor = headerFg;
                dLab.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                dLab.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                ws.Row(10).Height = 18;

                // Actual rows labels
                SetLabel(ws.Cell(actCumRow, 1), "Actual progress", hdrBg, true);
                ws.Row(actCumRow).Height = 18;

                // Each child block repeats the sub-task names in list order, indented by two
                // spaces so they read as children of the row above.
                if (hasRelevantAssignments)
                {
                    for (int i = 0; i < multRowsStart; i++)
                    {
                        SetLabel(ws.Cell(childActCumStart + i, 1), "  " + assignmentInfos[i].Task.Name, actBg, false);
                        ws.Row(childActCumStart + i).Height = 18;
                    }
                }

                SetLabel(ws.Cell(actIncRow, 1), "Actual increment", hdrBg, false);
                ws.Row(actIncRow).Height = 18;

                if (hasRelevantAssignments)
                {
                    for (int i = 0; i < multRowsStart; i++)
                    {
                        SetLabel(ws.Cell(childActIncStart + i, 1), "  " + assignmentInfos[i].Task.Name, actBg, false);
                        ws.Row(childActIncStart + i).Height = 18;
                    }
                }

                SetLabel(ws.Cell(actPctRow, 1), "Actual progress (%)", hdrBg, false);
                ws.Row(actPctRow).Height = 18;

                if (hasRelevantAssignments)
                {
                    for (int i = 0; i < multRowsStart; i++)
                    {
                        SetLabel(ws.Cell(childActPctStart + i, 1), "  " + assignmentInfos[i].Task.Name, actBg, false);
                        ws.Row(childActPctStart + i).Height = 18;
                    }
                }

                // Plan rows labels
                SetLabel(ws.Cell(planCumRow, 1), "Plan progress", planBg, true);
                ws.Row(planCumRow).Height = 18;

                if (hasRelevantAssignments)
                {
                    for (int i = 0; i < multRowsStart; i++)
                    {
                        SetLabel(ws.Cell(childPlanCumStart + i, 1), "  " + assignmentInfos[i].Task.Name, planChildBg, false);
                        ws.Row(childPlanCumStart + i).Height = 18;
                    }
                }

                SetLabel(ws.Cell(planIncRow, 1), "Plan increment", planBg, false);
                ws.Row(planIncRow).Height = 18;

                if (hasRelevantAssignments)
                {
                    for (int i = 0; i < multRowsStart; i++)
                    {
                        SetLabel(ws.Cell(childPlanIncStart + i, 1), "  " + assignmentInfos[i].Task.Name, planChildBg, false);
                        ws.Row(childPlanIncStart + i).Height = 18;
                    }
                }

                SetLabel(ws.Cell(planPctRow, 1), "Plan progress (%)", planBg, false);
                ws.Row(planPctRow).Height = 18;

                if (hasRelevantAssignments)
                {
                    for (int i = 0; i < multRowsStart; i++)
                    {
                        SetLabel(ws.Cell(childPlanPctStart + i, 1), "  " + assignmentInfos[i].Task.Name, planChildBg, false);
                        ws.Row(childPlanPctStart + i).Height = 18;
                    }
                }

                // The deviation label and its child labels use the header colors rather than the
                // actual or plan colors.
                SetLabel(ws.Cell(devRow, 1), "Deviation rate (%)", headerBg, true, headerFg);
                ws.Row(devRow).Height = 18;

                if (hasRelevantAssignments)
                {
                    for (int i = 0; i < multRowsStart; i++)
                    {
                        SetLabel(ws.Cell(childDevStart + i, 1), "  " + assignmentInfos[i].Task.Name, headerBg, false, headerFg);
                        ws.Row(childDevStart + i).Height = 18;
                    }
                }

                // Group each block of sub-task rows under its parent row and show them collapsed
                if (hasRelevantAssignments)
                {
                    // Puts the outline summary above the grouped rows, so each parent row directly
                    // above a child block acts as that block's heading.
                    ws.Outline.SummaryVLocation = XLOutlineSummaryVLocation.Top;

                    int[] childBlockStarts = { childActCumStart, childActIncStart, childActPctStart, childPlanCumStart, childPlanIncStart, childPlanPctStart, childDevStart };
                    foreach (int blockStart in childBlockStarts)
                    {
                        // One outline group per block. All seven blocks are the same height
                        // because each holds one row per sub-task.
                        ws.Rows(blockStart, blockStart + multRowsStart - 1).Group();
                    }
                    foreach (int blockStart in childBlockStarts)
                    {
                        // Every child row is collapsed and hidden, so the sheet opens showing only
                        // the parent rows until a group is expanded.
                        for (int r = blockStart; r <= blockStart + multRowsStart - 1; r++)
                        {
                            ws.Row(r).Collapse();
                            ws.Row(r).Hide();
                        }
                    }
                }

                // Calculation variables
                int startScheduleCol = -1;
                // Running state for the single-task branch. Each value carries the previous
                // column's cumulative total, so the loop must visit days in column order.
                double prevCumPlanned = 0.0;
                double cumPlanned = 0.0;
                double plannedRatio = 0.0;
                double prevCumActual = 0.0;

                // Working days seen so far in the whole span and up to the status date. They drive
                // the plan step and the actual interpolation of the single-task branch.
                int totalWorkingDaysAll = 0;
                int currentWorkingDaysToStatus = 0;
                // Example: 100 units over 4 working days gives 25 per day and a time share of 0.25
                // per day.
                double defaultDailyPlannedQty = assignedQty / workingDaysCount;
                double defaultDailyTimePct = 1.0 / workingDaysCount;

                // One column per calendar day. Non-working days get a column too, but they add
                // nothing to plan or actual quantities.
                for (int i = 0; i < durationDays; i++)
                {
                    int c = i + 2;
                    DateTime ds = taskStart.AddDays(i);
                    bool isNonWorking = IsNonWorkingDay(ds, taskCal);

                    // Records the column of the status date, if it falls inside the span. The
                    // column is highlighted after the loop. It stays -1 when the status date lies
                    // outside the task span.
                    if (ds.Date == statusDate.Date)
                    {
                        startScheduleCol = c;
                    }

                    if (!isNonWorking)
                    {
                        totalWorkingDaysAll++;
                        if (ds.Date <= statusDate.Date) currentWorkingDaysToStatus++;
                    }

                    var dateHeader = ws.Cell(9, c);
                    // Only the first date is a value. Every later header is the previous one plus
                    // 1, so changing the first date in Excel shifts the whole header row. Row 9 is
                    // also the chart's category range.
                    if (i == 0)
                    {
                        dateHeader.Value = ds.Date;
                    }
                    else
                    {
                        var prevColLetter = XLHelper.GetColumnLetterFromNumber(c - 1);
                        dateHeader.FormulaA1 = prevColLetter + "9+1";
                    }
                    dateHeader.Style.Alignment.TextRotation = 90;
                    dateHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    dateHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    dateHeader.Style.DateFormat.Format = "dd/MM/yyyy";

                    var dycell = ws.Cell(10, c);
                    // Plain 1-based day counter that includes non-working days.
                    dycell.Value = i + 1;
                    dycell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    dycell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                    // Non-working days are shaded in both header rows with the same pair of colors
                    // used for delays.
                    if (isNonWorking)
                    {
                        dateHeader.Style.Fill.BackgroundColor = XLColor.FromHtml("#FEE2E2");
                        dateHeader.Style.Font.FontColor = XLColor.FromHtml("#991B1B");
                        dateHeader.Style.Font.Bold = true;

                        dycell.Style.Fill.BackgroundColor = XLColor.FromHtml("#FEE2E2");
                        dycell.Style.Font.FontColor = XLColor.FromHtml("#991B1B");
                        dycell.Style.Font.Bold = true;
                    }

                    string colLetterStr = XLHelper.GetColumnLetterFromNumber(c);

                    // Sub-task mode writes each child's seven rows as values and formulas, then
                    // writes parent formulas that aggregate the children. Otherwise the
                    // single-task branch computes the parent rows directly.
                    if (hasRelevantAssignments)
                    {
                        // Write values and formulas per sub-task row
                        foreach (var info in assignmentInfos)
                        {
                            // A day counts for a sub-task only when it is inside that sub-task's
                            // dates and is a working day in its own calendar. Other columns get a
                            // plan increment of 0.
                            bool isWorkingRange = (ds >= info.Start && ds <= info.Finish);
                            bool isNonWorkingE = IsNonWorkingDay(ds, info.Calendar);

                            double pInc_a = 0.0;
                            if (isWorkingRange && !isNonWorkingE)
                            {
                                info.WorkingDaysEncountered++;
                                // On the sub-task's last working day the running total is set to
                                // exactly AssignedQty. Example: 10 units over 4 days gives 2.5, 5,
                                // 7.5, then 10.
                                if (info.WorkingDaysEncountered >= info.WorkingDaysCount)
                                {
                                    info.RunningPlannedQty = info.AssignedQty;
                                }
                                else
                                {
                                    info.RunningPlannedQty = Math.Min(info.AssignedQty, info.WorkingDaysEncountered * info.DailyPlannedQty);
                                }
                                // Increment is the step since the previous working day.
                                // PrevPlannedQty keeps its value across non-working and
                                // out-of-range columns, so the step is measured from the last
                                // working day.
                                pInc_a = Math.Max(0.0, info.RunningPlannedQty - info.PrevPlannedQty);
                                info.PrevPlannedQty = info.RunningPlannedQty;
                            }

                            // 1. Sub-task plan increment
                            var planAssignIncCell = ws.Cell(info.PlanProgRow, c);
                            planAssignIncCell.Style.NumberFormat.Format = info.QtyFormat;
                            planAssignIncCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            planAssignIncCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            planAssignIncCell.Style.Fill.BackgroundColor = planChildBg;
                            // Every column gets a value, 0 included, so the child's cumulative
                            // formula is never blank and its plan total in the last column is the
                            // sum of these rounded increments.
                            planAssignIncCell.Value = Math.Round(pInc_a, 2);

                            // 2. Sub-task plan progress (cumulative)
                            var planAssignCumCell = ws.Cell(info.PlanRow, c);
                            planAssignCumCell.Style.NumberFormat.Format = info.QtyFormat;
                            planAssignCumCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            planAssignCumCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            planAssignCumCell.Style.Fill.BackgroundColor = planChildBg;
                            // With PlanProgRow 24 in column C the result is
                            // IF(C24="","",SUM($B$24:C24)), a running total from the first day
                            // column.
                            planAssignCumCell.FormulaA1 = string.Format(CumulativeFormula, colLetterStr, info.PlanProgRow, info.PlanProgRow, colLetterStr, info.PlanProgRow);

                            // 3. Sub-task plan progress ratio, blank after the sub-task finishes
                            var planAssignPctCell = ws.Cell(info.PlanPctRow, c);
                            planAssignPctCell.Style.NumberFormat.Format = "0.00%";
                            planAssignPctCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            planAssignPctCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            planAssignPctCell.Style.Fill.BackgroundColor = planChildBg;
                            // After the sub-task's finish date the plan ratio cell is left empty,
                            // which also blanks that column's child deviation.
                            if (ds.Date <= info.Finish.Date)
                            {
                                // The denominator is this child's own cumulative plan in the last
                                // column, so the ratio reaches 100% on its last working day.
                                planAssignPctCell.FormulaA1 = string.Format(ProgressRatioFormula, colLetterStr, info.PlanRow, lastColLetter, info.PlanRow, colLetterStr, info.PlanRow, lastColLetter, info.PlanRow);
                            }

                            // 4. Sub-task actual increment, filled up to the status date
                            var actAssignIncCell = ws.Cell(info.ActProgRow, c);
                            actAssignIncCell.Style.NumberFormat.Format = info.QtyFormat;
                            actAssignIncCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            actAssignIncCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            actAssignIncCell.Style.Fill.BackgroundColor = actBg;
                            // Actual cells are written only up to the status date. Later columns
                            // stay blank, and the blank carries through the cumulative, ratio and
                            // deviation formulas.
                            if (ds.Date <= statusDate.Date)
                            {
                                double aInc_a = 0.0;
                                if (isWorkingRange)
                                {
                                    if (!isNonWorkingE)
                                    {
                                        info.WorkingDaysEncounteredToCur++;
                                    }
                                    // Zero progress writes 0 increments up to the status date.
                                    if (info.ActualRatio <= 0.0)
                                    {
                                        aInc_a = 0.0;
                                    }
                                    else if (statusDate >= info.Finish || ds.Date == statusDate.Date)
                                    {
                                        // When the status date is at or after the sub-task's
                                        // finish, or on the status-date column itself, the
                                        // cumulative total jumps to the full ActualQty. For a
                                        // sub-task already past its finish this puts the whole
                                        // actual quantity on its first in-range day and 0
                                        // afterwards.
                                        double cumFinal_a = Math.Round(info.ActualQty, 2);
                                        aInc_a = Math.Max(0.0, cumFinal_a - info.PrevInterpQty);
                                        info.PrevInterpQty = cumFinal_a;
                                    }
                                    else
                                    {
                                        // Linear spread of the reported progress over the working
                                        // days up to the status date. Example: ratio 0.5, 100
                                        // units, 4 working days gives cumulative 12.5, 25, 37.5,
                                        // then 50 on the status date.
                                        double cumInterp_a = Math.Round(Math.Min(info.ActualRatio, info.ActualRatio * ((double)info.WorkingDaysEncounteredToCur / info.WorkingDaysToStatus)) * info.AssignedQty, 2);
                                        aInc_a = Math.Max(0.0, cumInterp_a - info.PrevInterpQty);
                                        info.PrevInterpQty = cumInterp_a;
                                    }
                                }
                                // Columns up to the status date but outside the sub-task's range
                                // get an explicit 0 rather than a blank, so the parent's COUNT
                                // sees them as filled.
                                actAssignIncCell.Value = Math.Round(aInc_a, 2);
                            }

                            // 5. Sub-task actual progress (cumulative)
                            var actAssignCumCell = ws.Cell(info.ActRow, c);
                            actAssignCumCell.Style.NumberFormat.Format = info.QtyFormat;
                            actAssignCumCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            actAssignCumCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            actAssignCumCell.Style.Fill.BackgroundColor = actBg;
                            actAssignCumCell.FormulaA1 = string.Format(CumulativeFormula, colLetterStr, info.ActProgRow, info.ActProgRow, colLetterStr, info.ActProgRow);

                            // 6. Sub-task actual progress ratio
                            var actAssignPctCell = ws.Cell(info.ActPctRow, c);
                            actAssignPctCell.Style.NumberFormat.Format = "0.00%";
                            actAssignPctCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            actAssignPctCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                            actAssignPctCell.Style.Fill.BackgroundColor = actBg;
                            // Actual cumulative divided by the child's final planned cumulative in
                            // the last column, so both ratios use the same denominator.
                            actAssignPctCell.FormulaA1 = string.Format(ProgressRatioFormula, colLetterStr, info.ActRow, lastColLetter, info.PlanRow, colLetterStr, info.ActRow, lastColLetter, info.PlanRow);

                            // 7. Sub-task deviation
                            var devAssignCell = ws.Cell(info.DevRow, c);
                            devAssignCell.FormulaA1 = string.Format(AssignmentDeviationFormula, colLetterStr, info.ActPctRow, colLetterStr, info.PlanPctRow, colLetterStr, info.ActPctRow, colLetterStr, info.PlanPctRow);
                            // Text format for a cell that shows the text produced by the deviation
                            // formula.
                            devAssignCell.Style.NumberFormat.Format = "@";
                            devAssignCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            devAssignCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        }

                        // Parent plan increment = SUM of sub-tasks
                        var planIncCell = ws.Cell(planIncRow, c);
                        planIncCell.Style.NumberFormat.Format = qtyFormat;
                        planIncCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        planIncCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        planIncCell.Style.Fill.BackgroundColor = planBg;
                        // Parent plan increment is the sum of the child increments for the column.
                        // Its cumulative and ratio then follow the same chain as in the
                        // single-task layout.
                        planIncCell.FormulaA1 = string.Format(SumFormula, colLetterStr, childPlanIncStart, colLetterStr, childPlanIncEnd);

                        // Parent plan progress (cumulative)
                        var planCumCell = ws.Cell(planCumRow, c);
                        planCumCell.Style.NumberFormat.Format = qtyFormat;
                        planCumCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        planCumCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        planCumCell.Style.Fill.BackgroundColor = planBg;
                        planCumCell.Style.Font.Bold = true;
                        planCumCell.FormulaA1 = string.Format(CumulativeFormula, colLetterStr, planIncRow, planIncRow, colLetterStr, planIncRow);

                        // Parent plan progress ratio
                        var planPctCell = ws.Cell(planPctRow, c);
                        planPctCell.Style.NumberFormat.Format = "0.00%";
                        planPctCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        planPctCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        planPctCell.Style.Fill.BackgroundColor = planBg;
                        planPctCell.FormulaA1 = string.Format(ProgressRatioFormula, colLetterStr, planCumRow, lastColLetter, planCumRow, colLetterStr, planCumRow, lastColLetter, planCumRow);

                        // Parent actual increment = SUM of sub-tasks, blank when none is filled
                        var actIncCell = ws.Cell(actIncRow, c);
                        actIncCell.Style.NumberFormat.Format = qtyFormat;
                        actIncCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        actIncCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        actIncCell.Style.Fill.BackgroundColor = hdrBg;
                        // Parent actual increment sums the child increments but stays blank after
                        // the status date. See the ActualSumFormula placeholder order.
                        actIncCell.FormulaA1 = string.Format(ActualSumFormula, colLetterStr, childActIncStart, colLetterStr, childActIncEnd, colLetterStr, childActIncStart, colLetterStr, childActIncEnd);

                        // Parent actual progress (cumulative)
                        var actCumCell = ws.Cell(actCumRow, c);
                        actCumCell.Style.NumberFormat.Format = qtyFormat;
                        actCumCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        actCumCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        actCumCell.Style.Fill.BackgroundColor = hdrBg;
                        actCumCell.Style.Font.Bold = true;
                        actCumCell.FormulaA1 = string.Format(CumulativeFormula, colLetterStr, actIncRow, actIncRow, colLetterStr, actIncRow);

                        // Parent actual progress ratio
                        var actPctCell = ws.Cell(actPctRow, c);
                        actPctCell.Style.NumberFormat.Format = "0.00%";
                        actPctCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        actPctCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        actPctCell.Style.Fill.BackgroundColor = hdrBg;
                        // The actual ratio divides by the parent plan total in the last column.
                        // Example: actual cumulative 40 with a final plan of 100 gives 40%.
                        actPctCell.FormulaA1 = string.Format(ProgressRatioFormula, colLetterStr, actCumRow, lastColLetter, planCumRow, colLetterStr, actCumRow, lastColLetter, planCumRow);

                        // Parent deviation rate
                        var devCell = ws.Cell(devRow, c);
                        devCell.FormulaA1 = string.Format(DeviationFormula, colLetterStr, actPctRow, colLetterStr, actPctRow, colLetterStr, planPctRow);
                        devCell.Style.NumberFormat.Format = "@";
                        devCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        devCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    }
                    else
                    {
                        // Standard non-assignment calculation
                        double pInc = 0.0;
                        // The plan only advances on working days. On a non-working day pInc stays
                        // 0 and plannedRatio keeps its previous value.
                        if (!isNonWorking)
                        {
                            // The last working day sets the cumulative to exactly assignedQty and
                            // the ratio to 1.
                            if (totalWorkingDaysAll >= workingDaysCount)
                            {
                                cumPlanned = assignedQty;
                                plannedRatio = 1.0;
                            }
                            else
                            {
                                // Example: 100 units over 3 working days gives 33.33 on the first
                                // working day and 66.67 on the second, each capped at assignedQty.
                                cumPlanned = Math.Min(assignedQty, totalWorkingDaysAll * defaultDailyPlannedQty);
                                plannedRatio = Math.Min(1.0, totalWorkingDaysAll * defaultDailyTimePct);
                            }
                            pInc = Math.Max(0.0, cumPlanned - prevCumPlanned);
                            prevCumPlanned = cumPlanned;
                        }

                        bool showActual = false;
                        double val = 0.0;
                        double currCumFinal = 0.0;
                        // Columns after the status date get no actual value at all.
                        if (ds.Date <= statusDate.Date)
                        {
                            showActual = true;
                            if (actualRatio <= 0.0)
                            {
                                currCumFinal = 0.0;
                                val = 0.0;
                            }
                            else if (statusDate >= taskFinish || ds.Date == statusDate.Date)
                            {
                                // At or past the finish, or on the status-date column, the
                                // cumulative becomes the full reported quantity. A task already
                                // finished therefore takes its whole actual quantity on day 1 and
                                // 0 on later days.
                                currCumFinal = Math.Round(actualQty, 2);
                                val = Math.Max(0.0, currCumFinal - prevCumActual);
                                prevCumActual = currCumFinal;
                            }
                            else
                            {
                                // Example: actual ratio 0.5, 100 units, 4 working days to status.
                                // After the second working day the value is 0.5 × 2/4 × 100 = 25.
                                // Non-working days repeat the same count, so their increment is 0.
                                currCumFinal = Math.Round(Math.Min(actualRatio, actualRatio * ((double)currentWorkingDaysToStatus / workingDaysToStatus)) * assignedQty, 2);
                                val = Math.Max(0.0, currCumFinal - prevCumActual);
                                prevCumActual = currCumFinal;
                            }
                        }

                        var cum = ws.Cell(actCumRow, c);
                        cum.Style.NumberFormat.Format = qtyFormat;
                        cum.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        cum.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        cum.Style.Fill.BackgroundColor = hdrBg;
                        cum.Style.Font.Bold = true;
                        cum.FormulaA1 = string.Format(CumulativeFormula, colLetterStr, actIncRow, actIncRow, colLetterStr, actIncRow);

                        var inc = ws.Cell(actIncRow, c);
                        inc.Style.NumberFormat.Format = qtyFormat;
                        inc.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        inc.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        inc.Style.Fill.BackgroundColor = hdrBg;
                        // Leaving the increment blank after the status date makes the cumulative
                        // formula above return "", which in turn blanks the ratio and deviation
                        // for that column.
                        if (showActual) inc.Value = Math.Round(val, 2);

                        var pct = ws.Cell(actPctRow, c);
                        pct.Style.NumberFormat.Format = "0.00%";
                        pct.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        pct.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        pct.Style.Fill.BackgroundColor = hdrBg;
                        pct.FormulaA1 = string.Format(ProgressRatioFormula, colLetterStr, actCumRow, lastColLetter, planCumRow, colLetterStr, actCumRow, lastColLetter, planCumRow);

                        var cum2 = ws.Cell(planCumRow, c);
                        cum2.Style.NumberFormat.Format = qtyFormat;
                        cum2.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        cum2.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        cum2.Style.Fill.BackgroundColor = planBg;
                        cum2.Style.Font.Bold = true;
                        cum2.FormulaA1 = string.Format(CumulativeFormula, colLetterStr, planIncRow, planIncRow, colLetterStr, planIncRow);

                        var inc2 = ws.Cell(planIncRow, c);
                        inc2.Style.NumberFormat.Format = qtyFormat;
                        inc2.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        inc2.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        inc2.Style.Fill.BackgroundColor = planBg;
                        // Plan increments are written for every column, including 0 on non-working
                        // days, so the plan cumulative covers the whole span.
                        inc2.Value = Math.Round(pInc, 2);

                        var pct2 = ws.Cell(planPctRow, c);
                        pct2.Style.NumberFormat.Format = "0.00%";
                        pct2.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        pct2.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        pct2.Style.Fill.BackgroundColor = planBg;
                        pct2.FormulaA1 = string.Format(ProgressRatioFormula, colLetterStr, planCumRow, lastColLetter, planCumRow, colLetterStr, planCumRow, lastColLetter, planCumRow);

                        // Deviation rate formula row
                        var devRate = ws.Cell(devRow, c);
                        devRate.FormulaA1 = string.Format(DeviationFormula, colLetterStr, actPctRow, colLetterStr, actPctRow, colLetterStr, planPctRow);
                        devRate.Style.NumberFormat.Format = "@";
                        devRate.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        devRate.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                        // Static coloring based on the C# values, applied next to the conditional
                        // formats added later. The threshold here is ±0.0005, tighter than the
                        // ±0.005 band used for the EFFECTIVELY cell.
                        if (showActual && assignedQty > 0)
                        {
                            // Example: a cumulative of 30 on 100 units with a planned ratio of
                            // 0.25 gives a gap of 0.05, so the cell gets the advanced colors.
                            double progressGap = currCumFinal / assignedQty - plannedRatio;
                            if (progressGap > 0.0005)
                            {
                                devRate.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCFCE7");
                                devRate.Style.Font.FontColor = XLColor.FromHtml("#166534");
                                devRate.Style.Font.Bold = true;
                            }
                            else if (progressGap < -0.0005)
                            {
                                devRate.Style.Fill.BackgroundColor = XLColor.FromHtml("#FEE2E2");
                                devRate.Style.Font.FontColor = XLColor.FromHtml("#991B1B");
                                devRate.Style.Font.Bold = true;
                            }
                        }
                        else if (isNonWorking)
                        {
                            // Non-working days after the status date, or with a zero quantity, get
                            // a plain neutral fill in the deviation row.
                            ws.Cell(devRow, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F4F6");
                        }
                    }
                }

                // Grid borders
                var gridRange = ws.Range(9, 1, lastGridRow, lastCol);
                // One border set covers the date headers, the day numbers and every parent and
                // child row, up to lastGridRow.
                gridRange.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                gridRange.Style.Border.SetInsideBorder(XLBorderStyleValues.Thin);
                gridRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#9CA3AF");
                gridRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#D1D5DB");

                // Conditional formats
                var statusRange = ws.Range(devRow, 2, devRow, lastCol);
                // Colors the parent deviation row from the text it shows, so the coloring follows
                // recalculation after the actual values are edited in Excel.
                statusRange.AddConditionalFormat()
                    .WhenIsTrue(string.Format(AdvancedRuleFormula, devRow, devRow))
                    .Fill.SetBackgroundColor(XLColor.FromHtml("#DCFCE7"))
                    .Font.SetFontColor(XLColor.FromHtml("#166534"))
                    .Font.SetBold();
                statusRange.AddConditionalFormat()
                    .WhenIsTrue(string.Format(DelayRuleFormula, devRow, devRow))
                    .Fill.SetBackgroundColor(XLColor.FromHtml("#FEE2E2"))
                    .Font.SetFontColor(XLColor.FromHtml("#991B1B"))
                    .Font.SetBold();

                // Sets the font color equal to the row's fill, so any error value in the actual
                // ratio row blends into the background.
                ws.Range(actPctRow, 2, actPctRow, lastCol).AddConditionalFormat().WhenIsError().Font.SetFontColor(hdrBg);

                // Conditional formats for sub-task rows
                if (hasRelevantAssignments)
                {
                    foreach (var info in assignmentInfos)
                    {
                        var iStatusRange = ws.Range(info.DevRow, 2, info.DevRow, lastCol);
                        iStatusRange.AddConditionalFormat()
                            .WhenIsTrue(string.Format(AdvancedRuleFormula, info.DevRow, info.DevRow))
                            .Fill.SetBackgroundColor(XLColor.FromHtml("#DCFCE7"))
                            .Font.SetFontColor(XLColor.FromHtml("#166534"));
                        iStatusRange.AddConditionalFormat()
                            .WhenIsTrue(string.Format(DelayRuleFormula, info.DevRow, info.DevRow))
                            .Fill.SetBackgroundColor(XLColor.FromHtml("#FEE2E2"))
                            .Font.SetFontColor(XLColor.FromHtml("#991B1B"));

                        // Same error masking for each child ratio row, using the child actual
                        // fill. The child status rules above leave out the bold used on the parent
                        // row.
                        ws.Range(info.ActPctRow, 2, info.ActPctRow, lastCol).AddConditionalFormat().WhenIsError().Font.SetFontColor(actBg);
                    }
                }

                // Highlight the status date column when it is a working day
                if (startScheduleCol != -1 && !IsNonWorkingDay(taskStart.AddDays(startScheduleCol - 2), taskCal))
                {
                    // Both header cells of the status-date column are marked, but only when that
                    // day is a working day in the parent calendar.
                    ws.Cell(9, startScheduleCol).Style.Fill.BackgroundColor = XLColor.FromHtml("#9CA3AF");
                    ws.Cell(10, startScheduleCol).Style.Fill.BackgroundColor = XLColor.FromHtml("#9CA3AF");
                    ws.Cell(9, startScheduleCol).Style.Font.Bold = true;
                    ws.Cell(10, startScheduleCol).Style.Font.Bold = true;
                }

                // One short spacer row below the grid. The chart anchor below is computed from the
                // same position.
                int legendRow = lastGridRow + 1;
                ws.Row(legendRow).Height = 10;

                // A wider label column makes room for the indented sub-task names.
                ws.Column(1).Width = hasRelevantAssignments ? 26 : 18;

                double dateWidth = 7.5;
                if (durationDays <= 12)
                {
                    // Short tasks get wider day columns. Example: 10 days gives 85 / 10 = 8.5, 5
                    // days gives 17 and is capped at 13, 12 days gives 7.08 and is raised to 7.5.
                    dateWidth = Math.Max(7.5, Math.Min(13.0, 85.0 / durationDays));
                }
                int lastStyledCol = Math.Max(lastCol, 9);
                for (int c = 2; c <= lastStyledCol; c++)
                {
                    ws.Column(c).Width = dateWidth;
                }

                // Printing Setup
                ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
                ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
                // One page wide, with the page count in height left to Excel, so long tasks shrink
                // to fit the width.
                ws.PageSetup.FitToPages(1, 0);
                ws.PageSetup.CenterHorizontally = true;

                ws.PageSetup.Margins.Left = 0.35;
                ws.PageSetup.Margins.Right = 0.35;
                ws.PageSetup.Margins.Top = 0.40;
                ws.PageSetup.Margins.Bottom = 0.45;
                ws.PageSetup.Margins.Header = 0.18;
                ws.PageSetup.Margins.Footer = 0.22;

                ws.PageSetup.Footer.Left.Clear();
                ws.PageSetup.Footer.Center.Clear();
                ws.PageSetup.Footer.Right.Clear();
                // All three footer sections are cleared first, then fixed text is added on the
                // right of every page.
                ws.PageSetup.Footer.Right.AddText("V1", XLHFOccurrence.AllPages);

                // The file must be complete on disk before the chart step, which opens it as a ZIP
                // archive.
                wb.SaveAs(filePath);
            }

            // Row numbers are recomputed here from the sub-task count with the same formulas as
            // the layout, because the layout variables were scoped to the workbook block.
            if (embedChart)
            {
                // The chart is anchored below the grid, on the legend row
                int chartAnchorRow = (hasRelevantAssignments ? 17 + 7 * assignmentInfos.Count : 17) + 1;
                // The chart anchor spans 22 rows below its starting row.
                int chartEndRow = chartAnchorRow + 22;
                int actPctChartRow = hasRelevantAssignments ? 13 + 2 * assignmentInfos.Count : 13;
                int planPctChartRow = hasRelevantAssignments ? 16 + 5 * assignmentInfos.Count : 16;

                // Stays null without sub-tasks, and BuildChartXml then writes only the two parent
                // series.
                List<ChildSeriesData> childSeriesList = null;
                if (hasRelevantAssignments)
                {
                    childSeriesList = new List<ChildSeriesData>();
                    for (int i = 0; i < assignmentInfos.Count; i++)
                    {
                        // Colors cycle through the eight entries by index, so the ninth sub-task
                        // reuses the first color. Markers cycle separately every six series in
                        // BuildChartXml.
                        childSeriesList.Add(new ChildSeriesData
                        {
                            Name = assignmentInfos[i].Task.Name,
                            ActPctRow = assignmentInfos[i].ActPctRow,
                            PlanPctRow = assignmentInfos[i].PlanPctRow,
                            ColorHex = ChildSeriesColors[i % ChildSeriesColors.Length]
                        });
                    }
                }

                // Post-process: inject a native Excel line chart part
                EmbedNativeExcelChart(
                    filePath,
                    sheetName,
                    lastCol,
                    lastColLetter,
                    task.Name,
                    chartAnchorRow,
                    chartEndRow,
                    actPctChartRow,
                    planPctChartRow,
                    childSeriesList);
            }
        }

        /// <summary>
        /// Styles header-block label cells. Unlike SetLabel it sets no horizontal alignment, so
        /// merged label cells keep Excel's default alignment.
        /// </summary>
        private static void SetCell(IXLCell c, string t, XLColor bg, XLColor fg)
        {
            c.Value = t;
            c.Style.Fill.BackgroundColor = bg;
            c.Style.Font.Bold = true;
            c.Style.Font.FontColor = fg;
            c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        /// <summary>
        /// Produces the worksheet name from the task name. Example: "Task:  Foundation   slab."
        /// becomes "Foundation slab". A blank name gives "Task".
        /// </summary>
        private static string GetSheetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Task";

            // Removes a leading "task", with optional spaces followed by a colon or hyphen, in any
            // letter case.
            string cleaned = System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"^task\s*[:\-]\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Collapses runs of whitespace and trims spaces, hyphens, underscores, colons and dots
            // from both ends.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ").Trim(' ', '-', '_', ':', '.');
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                // If cleaning removed everything (for example a name that was only "Task:"), the
                // trimmed raw name is used instead, and TrimSheetName then sanitizes it.
                cleaned = name.Trim();
            }
            return TrimSheetName(cleaned);
        }

        private static string TrimSheetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Task";

            // Replaces [ ] * ? / \ and : with underscores, since ClosedXML rejects these
            // characters in worksheet names.
            string sanitized = System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"[\[\]\*\?/\\:]", "_");
            // Names are cut to 30 characters. Two tasks whose names differ only after that point
            // get the same sheet name.
            if (sanitized.Length > 30)
            {
                sanitized = sanitized.Substring(0, 30);
            }
            return sanitized;
        }

        /// <summary>
        /// Precedence: a positive Number5, then the task's own Text7, then for a summary the sum of
        /// its descendants' Text7 quantities, otherwise 100. The out unit is the display text for
        /// the UNIT cell, either Text7 as written or the number formatted with at most two decimals
        /// and an m3 suffix.
        /// </summary>
        internal static double ResolveAssignedQty(ProjectSnapshot snapshot, TaskData task, out string qtyUnit)
        {
            // Number5 wins over Text7 for the value, while Text7, if present, is still shown as
            // the unit text.
            if (task != null && task.Number5 > 0)
            {
                qtyUnit = !string.IsNullOrWhiteSpace(task.Text7) ? task.Text7.Trim() : string.Format("{0:0.##} m3", task.Number5);
                return task.Number5;
            }

            if (!string.IsNullOrWhiteSpace(task?.Text7))
            {
                qtyUnit = task.Text7.Trim();
                // Text7 is shown unchanged as the unit, and its numeric part becomes the quantity.
                return ParseQuantityValue(qtyUnit);
            }

            if (task != null && task.IsSummary && snapshot != null && snapshot.Tasks != null && !string.IsNullOrWhiteSpace(task.OutlineNumber))
            {
                string prefix = task.OutlineNumber + ".";
                double sum = 0.0;
                bool found = false;
                foreach (var subTask in snapshot.Tasks)
                {
                    // Only non-summary descendants with a non-blank Text7 are summed. Example:
                    // children with "20 m3" and "12,5 m3" give 32.5 and a unit of "32.5 m3".
                    if (!subTask.IsSummary && !string.IsNullOrWhiteSpace(subTask.Text7) && subTask.OutlineNumber != null && subTask.OutlineNumber.StartsWith(prefix))
                    {
                        double q = ParseQuantityValue(subTask.Text7);
                        if (q > 0)
                        {
                            sum += q;
                            found = true;
                        }
                    }
                }
                if (found)
                {
                    qtyUnit = string.Format("{0:0.##} m3", sum);
                    return sum;
                }
            }

            // Fallback when nothing yields a quantity.
            qtyUnit = "100 m3";
            return 100.0;
        }

        /// <summary>
        /// Extracts one positive number from free text and returns 100 when none is found, so the
        /// result is always greater than 0.
        /// </summary>
        internal static double ParseQuantityValue(string inputText)
        {
            if (!string.IsNullOrWhiteSpace(inputText))
            {
                // With a slash, the first number after the first slash is preferred. Example: "12
                // pcs / 45,5 m3" gives 45.5.
                if (inputText.Contains("/"))
                {
                    string[] parts = inputText.Split('/');
                    if (parts.Length > 1)
                    {
                        var matchAfter = System.Text.RegularExpressions.Regex.Match(parts[1].Trim(), @"[0-9]+(?:[.,][0-9]+)?");
                        if (matchAfter.Success)
                        {
                            double val;
                            // A comma is read as a decimal point and parsing uses the invariant
                            // culture, so the result does not depend on the machine's locale.
                            if (double.TryParse(matchAfter.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out val) && val > 0)
                            {
                                return val;
                            }
                        }
                    }
                }

                // Without a usable number after a slash, the first number anywhere in the text is
                // taken. Example: "Concrete 30 m3" gives 30.
                var match = System.Text.RegularExpressions.Regex.Match(inputText.Trim(), @"[0-9]+(?:[.,][0-9]+)?");
                double val2;
                if (match.Success && double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out val2) && val2 > 0)
                {
                    return val2;
                }
            }
            return 100.0;
        }

        /// <summary>
        /// Whole quantities display without decimals and fractional ones with two. Example: 12
        /// gives "#,##0" and 12.5 gives "#,##0.00".
        /// </summary>
        private static string GetQtyDisplayFormat(double qty)
        {
            if (qty % 1.0 != 0.0)
            {
                return "#,##0.00";
            }
            return "#,##0";
        }

        /// <summary>
        /// Styles grid row labels. The font color changes only when c_fg is given, so the other
        /// labels keep the sheet's default font color.
        /// </summary>
        private static void SetLabel(IXLCell c, string t, XLColor bg, bool bold, XLColor c_fg = null)
        {
            c.Value = t;
            c.Style.Fill.BackgroundColor = bg;
            c.Style.Font.Bold = bold;
            if (c_fg != null)
            {
                c.Style.Font.FontColor = c_fg;
            }
            c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        /// <summary>
        /// Order: the name of the task with Id 1, then the first task's name, then the snapshot
        /// name with ".mpp" removed in any case. Example: "Site A.MPP" becomes "Site A". A null
        /// snapshot gives "PROJECT".
        /// </summary>
        private static string GetProjectName(ProjectSnapshot snapshot)
        {
            if (snapshot == null)
                return "PROJECT";

            if (snapshot.Tasks != null && snapshot.Tasks.Count > 0)
            {
                // Prefer the task with ID 1 (project root)
                TaskData rootTask = snapshot.Tasks.FirstOrDefault(t => t.Id == 1);
                if (rootTask != null && !string.IsNullOrWhiteSpace(rootTask.Name))
                    return rootTask.Name.Trim();

                // Fallback to first task in snapshot
                if (!string.IsNullOrWhiteSpace(snapshot.Tasks[0].Name))
                    return snapshot.Tasks[0].Name.Trim();
            }

            string raw = !string.IsNullOrWhiteSpace(snapshot.Name) ? snapshot.Name.Trim() : "PROJECT";
            // Removes ".mpp" wherever it ends a word, not only at the end of the name.
            string sanitized = System.Text.RegularExpressions.Regex.Replace(raw, @"(?i)\.mpp\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return sanitized.Trim();
        }

        /// <summary>
        /// Decides whether a date is a working day. A null calendar treats only Sundays as
        /// non-working. Otherwise exceptions are checked first, then the first weekday rule
        /// matching the date. With no matching rule it falls back to Sunday.
        /// </summary>
        private static bool IsNonWorkingDay(DateTime date, CalendarData calendar)
        {
            if (calendar == null)
                return date.DayOfWeek == DayOfWeek.Sunday;

            if (calendar.Exceptions != null)
            {
                for (int i = 0; i < calendar.Exceptions.Count; i++)
                {
                    CalendarExceptionRange ex = calendar.Exceptions[i];
                    if (date.Date >= ex.Start.Date && date.Date <= ex.Finish.Date)
                    {
                        // An exception covering the date marks it non-working if it is not working
                        // or has no working times. An exception marked working with times does not
                        // decide the day, and the weekday rules below still apply.
                        if (!ex.IsWorking || ex.WorkingTimes == null || ex.WorkingTimes.Count == 0)
                        {
                            return true;
                        }
                    }
                }
            }

            if (calendar.Days != null)
            {
                for (int i = 0; i < calendar.Days.Count; i++)
                {
                    CalendarDayRule d = calendar.Days[i];
                    if (d.DayOfWeek == date.DayOfWeek)
                    {
                        // The first rule for the weekday decides. A working rule with no working
                        // times counts as non-working.
                        if (!d.IsWorking || d.WorkingTimes == null || d.WorkingTimes.Count == 0)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }

            return date.DayOfWeek == DayOfWeek.Sunday;
        }

        /// <summary>
        /// Escapes text placed inside chart XML (the title and series names).
        /// </summary>
        private static string EscapeXml(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // "&" is replaced first so the entities produced by the later replacements are not
            // escaped a second time.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        // Distinct series colors for sub-task series
        private static readonly string[] ChildSeriesColors = new string[]
        {
            "B45309", "D97706", "7C3AED", "A78BFA", "0891B2", "22D3EE", "DB2777", "F472B6"
        };

        // Distinct line markers for sub-task series
        private static readonly string[] ChildMarkerSymbols = new string[]
        {
            "triangle", "square", "diamond", "star", "x", "plus"
        };

        /// <summary>
        /// Per-sub-task data. Fixed inputs are set when the object is built and row numbers at
        /// layout time. The Encountered and Prev values are running state changed once per column
        /// in the day loop, so each instance belongs to a single export.
        /// </summary>
        private class AssignmentRowInfo
        {
            public TaskData Task { get; set; }
            public DateTime Start { get; set; }
            public DateTime Finish { get; set; }
            public double AssignedQty { get; set; }
            public string QtyFormat { get; set; }
            public CalendarData Calendar { get; set; }
            /// <summary>
            /// Working days in the sub-task's own range and calendar, at least 1. The running plan
            /// total reaches AssignedQty when WorkingDaysEncountered reaches this value.
            /// </summary>
            public int WorkingDaysCount { get; set; }
            public int WorkingDaysToStatus { get; set; }
            public double ActualRatio { get; set; }
            public double ActualQty { get; set; }
            public double DailyPlannedQty { get; set; }
            /// <summary>
            /// Counts working days inside the range as columns pass. It drives the plan steps.
            /// </summary>
            public int WorkingDaysEncountered { get; set; }
            /// <summary>
            /// Counts in-range working days up to the status date. It is the numerator of the
            /// actual interpolation.
            /// </summary>
            public int WorkingDaysEncounteredToCur { get; set; }
            /// <summary>
            /// Plan cumulative after the last working day, used to turn the running total into a
            /// per-column increment.
            /// </summary>
            public double PrevPlannedQty { get; set; }
            public double RunningPlannedQty { get; set; }
            /// <summary>
            /// Rounded actual cumulative written so far. Each actual increment is the new
            /// cumulative minus this value.
            /// </summary>
            public double PrevInterpQty { get; set; }
            /// <summary>
            /// Row numbers of this sub-task in the seven child blocks, set at layout time and
            /// reused by the chart series.
            /// </summary>
            public int ActRow { get; set; }
            public int ActProgRow { get; set; }
            public int ActPctRow { get; set; }
            public int PlanRow { get; set; }
            public int PlanProgRow { get; set; }
            public int PlanPctRow { get; set; }
            public int DevRow { get; set; }
        }

        /// <summary>
        /// Input to BuildChartXml for one sub-task: its ratio rows, the series name and a six-digit
        /// hex color without '#'.
        /// </summary>
        private class ChildSeriesData
        {
            public string Name { get; set; }
            public int ActPctRow { get; set; }
            public int PlanPctRow { get; set; }
            public string ColorHex { get; set; }
        }

        /// <summary>
        /// Adds a chart to the saved file by editing its package parts: content types, sheet
        /// relationships and drawing element, the drawing part with its relationships, and the
        /// chart part. Any exception stops the embedding and the method returns normally, so a
        /// chart failure never fails the export.
        /// </summary>
        private static void EmbedNativeExcelChart(
            string filePath,
            string sheetName,
            int lastCol,
            string lastColLetter,
            string taskDisplayName,
            int anchorFromRow,
            int anchorToRow,
            int actPctRow,
            int planPctRow,
            List<ChildSeriesData> childSeriesList = null)
        {
            try
            {
                // Update mode allows reading, deleting and creating entries in place within the
                // one open file.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite))
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Update))
                {
                    // 1. Update [Content_Types].xml
                    ZipArchiveEntry contentTypesEntry = archive.GetEntry("[Content_Types].xml");
                    // Without a content types part, no overrides are added, but the remaining
                    // steps still run.
                    if (contentTypesEntry != null)
                    {
                        string contentTypesXml;
                        using (StreamReader sr = new StreamReader(contentTypesEntry.Open(), Utf8NoBom))
                        {
                            contentTypesXml = sr.ReadToEnd();
                        }

                        bool modified = false;
                        // The override paths use index 1, matching the drawingIndex and chartIndex
                        // of 1 passed below. Changing those indices requires changing these
                        // strings as well.
                        if (!contentTypesXml.Contains("/xl/drawings/drawing1.xml"))
                        {
                            contentTypesXml = contentTypesXml.Replace("</Types>", "<Override PartName=\"/xl/drawings/drawing1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\" /></Types>");
                            modified = true;
                        }
                        if (!contentTypesXml.Contains("/xl/charts/chart1.xml"))
                        {
                            contentTypesXml = contentTypesXml.Replace("</Types>", "<Override PartName=\"/xl/charts/chart1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawingml.chart+xml\" /></Types>");
                            modified = true;
                        }

                        if (modified)
                        {
                            // The entry is deleted and created again, so the part is written from
                            // scratch with no leftover bytes from the old content.
                            contentTypesEntry.Delete();
                            using (StreamWriter sw = new StreamWriter(archive.CreateEntry("[Content_Types].xml", CompressionLevel.Optimal).Open(), Utf8NoBom))
                            {
                                sw.Write(contentTypesXml);
                            }
                        }
                    }

                    // Discover target sheet path from workbook files
                    string targetSheetPath = GetSheetTargetPath(archive, sheetName) ?? "xl/worksheets/sheet1.xml";

                    // Same minimum of 9 columns as the title and the column widths, so the chart
                    // is at least as wide as the header block.
                    int anchorLastCol = Math.Max(lastCol, 9);

                    // 2. Add the sheet relationship, the drawing element and the drawing part
                    UpdateSheetRelationships(archive, targetSheetPath, 1, anchorLastCol, anchorFromRow, anchorToRow);

                    // 3. Add the native Excel line chart part (chart1.xml)
                    string chartTitle = taskDisplayName.ToUpperInvariant();
                    // The chart part is written after the drawing that refers to it. Both use
                    // index 1 and the drawing's relationship maps rId1 to chart1.xml.
                    InjectNativeLineChartPart(
                        archive,
                        1,
                        chartTitle,
                        sheetName,
                        lastColLetter,
                        actPctRow,
                        planPctRow,
                        childSeriesList);
                }
            }
            catch
            {
                // Graceful fallback: keep the workbook without a chart if ZIP manipulation fails
            }
        }

        /// <summary>
        /// Finds the ZIP path of the named sheet. The sheet's r:id is looked up in workbook.xml and
        /// then its Target in the workbook relationships. Any missing part, failed match or
        /// exception returns null, and the caller then uses sheet1.xml.
        /// </summary>
        private static string GetSheetTargetPath(ZipArchive archive, string sheetName)
        {
            try
            {
                ZipArchiveEntry workbookEntry = archive.GetEntry("xl/workbook.xml");
                ZipArchiveEntry workbookRelsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");
                if (workbookEntry == null || workbookRelsEntry == null)
                    return null;

                string workbookXml;
                using (StreamReader wbReader = new StreamReader(workbookEntry.Open(), Utf8NoBom))
                {
                    workbookXml = wbReader.ReadToEnd();
                }

                string rId = null;
                // Matches a sheet element whose name attribute comes first and equals the name
                // exactly, then captures the first r:id after it.
                var sheetMatch = System.Text.RegularExpressions.Regex.Match(workbookXml, @"<sheet\s+name=""" + System.Text.RegularExpressions.Regex.Escape(sheetName) + @""".*?r:id=""(?<rId>[^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (sheetMatch.Success)
                {
                    rId = sheetMatch.Groups["rId"].Value;
                }

                if (string.IsNullOrEmpty(rId))
                    return null;

                string relsXml;
                using (StreamReader relsReader = new StreamReader(workbookRelsEntry.Open(), Utf8NoBom))
                {
                    relsXml = relsReader.ReadToEnd();
                }

                var targetMatch = System.Text.RegularExpressions.Regex.Match(relsXml, @"Id=""" + System.Text.RegularExpressions.Regex.Escape(rId) + @""".*?Target=""(?<target>[^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (targetMatch.Success)
                {
                    // Normalizes the target to a path inside the archive. Example:
                    // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
                    // "/xl/worksheets/sheet1.xml" loses its leading slash.
                    string target = targetMatch.Groups["target"].Value.Replace('\\', '/').TrimStart('/');
                    if (!target.StartsWith("xl/"))
                    {
                        target = "xl/" + target;
                    }
                    return target;
                }
            }
            catch
            {
                // fallback
            }
            return null;
        }

        /// <summary>
        /// Relationship parts live in a _rels folder next to their part. Example:
        /// "xl/worksheets/sheet1.xml" gives "xl/worksheets/_rels/sheet1.xml.rels", and a path
        /// without a slash gives "_rels/&lt;name&gt;.rels".
        /// </summary>
        private static string GetRelsPath(string sheetPath)
        {
            sheetPath = sheetPath.Replace('\\', '/');
            int lastSlash = sheetPath.LastIndexOf('/');
            if (lastSlash >= 0)
            {
                string dir = sheetPath.Substring(0, lastSlash);
                string name = sheetPath.Substring(lastSlash + 1);
                return dir + "/_rels/" + name + ".rels";
            }
            return "_rels/" + sheetPath + ".rels";
        }

        /// <summary>
        /// Links the sheet to drawing{drawingIndex}. It creates or extends the sheet's
        /// relationships, adds a drawing element to the sheet when the sheet has none, then writes
        /// the drawing part and the drawing's own relationships, replacing any existing copies. A
        /// missing sheet entry skips everything.
        /// </summary>
        private static void UpdateSheetRelationships(ZipArchive archive, string sheetPath, int drawingIndex, int lastCol, int fromRow, int toRow)
        {
            ZipArchiveEntry sheetEntry = archive.GetEntry(sheetPath);
            if (sheetEntry == null) return;

            string sheetXml;
            using (StreamReader sr = new StreamReader(sheetEntry.Open(), Utf8NoBom))
            {
                sheetXml = sr.ReadToEnd();
            }

            string relsPath = GetRelsPath(sheetPath);
            ZipArchiveEntry relsEntry = archive.GetEntry(relsPath);
            string relsXml = "";
            if (relsEntry != null)
            {
                using (StreamReader rr = new StreamReader(relsEntry.Open(), Utf8NoBom))
                {
                    relsXml = rr.ReadToEnd();
                }
            }

            string drawingTarget = string.Format("../drawings/drawing{0}.xml", drawingIndex);
            // Used as the relationship id when a new relationships part is created, and replaced
            // below when an existing part already has relationships.
            string relationshipId = "OverlayChartRId1";
            // No relationships part, or an empty one, gets a new part holding only the drawing
            // relationship.
            if (string.IsNullOrEmpty(relsXml))
            {
                relsXml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"" + drawingTarget + "\" Id=\"" + relationshipId + "\" /></Relationships>";

                if (relsEntry != null) relsEntry.Delete();
                relsEntry = archive.CreateEntry(relsPath, CompressionLevel.Optimal);
                using (StreamWriter rw = new StreamWriter(relsEntry.Open(), Utf8NoBom))
                {
                    rw.Write(relsXml);
                }
            }
            else if (!relsXml.Contains(drawingTarget) && !relsXml.Contains(string.Format("/xl/drawings/drawing{0}.xml", drawingIndex)))
            {
                // Picks the smallest unused rIdN. Example: with rId1 and rId2 present, the new id
                // is rId3.
                int nextId = 1;
                while (relsXml.Contains(string.Format("Id=\"rId{0}\"", nextId)))
                {
                    nextId++;
                }
                relationshipId = string.Format("rId{0}", nextId);

                relsXml = relsXml.Replace("</Relationships>", "<Relationship Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"" + drawingTarget + "\" Id=\"" + relationshipId + "\" /></Relationships>");

                relsEntry.Delete();
                relsEntry = archive.CreateEntry(relsPath, CompressionLevel.Optimal);
                using (StreamWriter rw = new StreamWriter(relsEntry.Open(), Utf8NoBom))
                {
                    rw.Write(relsXml);
                }
            }
            else
            {
                // The drawing is already referenced, so the regex reuses its existing Id. The Id
                // attribute may come before or after Target.
                var ridMatch = System.Text.RegularExpressions.Regex.Match(
                    relsXml,
                    @"<Relationship\b[^>]*Id=""(?<rId>[^""]+)""[^>]*Target=""[^""]*drawing" + drawingIndex.ToString() + @"\.xml""|<Relationship\b[^>]*Target=""[^""]*drawing" + drawingIndex.ToString() + @"\.xml""[^>]*Id=""(?<rId>[^""]+)""",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (ridMatch.Success)
                {
                    relationshipId = ridMatch.Groups["rId"].Value;
                }
            }

            // Reference the drawing from the sheet when it has none yet
            if (!sheetXml.Contains("<drawing ") && !sheetXml.Contains("<x:drawing "))
            {
                // Uses the same namespace prefix as the worksheet root, so the new element is in
                // the same namespace.
                string prefix = sheetXml.Contains("<x:worksheet") ? "x:" : "";
                string drawingElement = "<" + prefix + "drawing r:id=\"" + relationshipId + "\"/>";
                // The worksheet schema requires the drawing element before legacyDrawing and
                // extLst, so it is inserted in front of whichever of them appears first.
                int insertAt = sheetXml.IndexOf("<" + prefix + "legacyDrawing");
                if (insertAt == -1)
                {
                    insertAt = sheetXml.IndexOf("<legacyDrawing");
                }
                if (insertAt == -1)
                {
                    insertAt = sheetXml.IndexOf("<" + prefix + "extLst");
                }
                if (insertAt == -1)
                {
                    insertAt = sheetXml.IndexOf("<extLst");
                }

                if (insertAt != -1)
                {
                    sheetXml = sheetXml.Insert(insertAt, drawingElement);
                }
                else
                {
                    // With neither element present, it goes right before the last closing tag,
                    // which is the worksheet's own end tag.
                    int closeAt = sheetXml.LastIndexOf("</");
                    if (closeAt != -1)
                    {
                        sheetXml = sheetXml.Insert(closeAt, drawingElement);
                    }
                }

                sheetEntry.Delete();
                using (StreamWriter sw = new StreamWriter(archive.CreateEntry(sheetPath, CompressionLevel.Optimal).Open(), Utf8NoBom))
                {
                    sw.Write(sheetXml);
                }
            }

            // Rewritten on every export. rId1 inside the drawing points at
            // chart{drawingIndex}.xml.
            string drawingRelsPath = string.Format("xl/drawings/_rels/drawing{0}.xml.rels", drawingIndex);
            ZipArchiveEntry drawingRelsEntry = archive.GetEntry(drawingRelsPath);
            if (drawingRelsEntry != null)
            {
                drawingRelsEntry.Delete();
            }
            drawingRelsEntry = archive.CreateEntry(drawingRelsPath, CompressionLevel.Optimal);
            using (StreamWriter sw = new StreamWriter(drawingRelsEntry.Open(), Utf8NoBom))
            {
                sw.Write(string.Format(GetDrawingRelsXml(), drawingIndex));
            }

            string drawingPath = string.Format("xl/drawings/drawing{0}.xml", drawingIndex);
            var drawingEntry = archive.GetEntry(drawingPath);
            if (drawingEntry != null)
            {
                drawingEntry.Delete();
            }
            drawingEntry = archive.CreateEntry(drawingPath, CompressionLevel.Optimal);
            using (StreamWriter sw = new StreamWriter(drawingEntry.Open(), Utf8NoBom))
            {
                // Arguments: {0} start row, {1} end column, {2} end row, {3} shape id, {4} chart
                // number in the shape name.
                sw.Write(string.Format(GetDrawingXml(), fromRow, lastCol, toRow, drawingIndex, drawingIndex));
            }
        }

        /// <summary>
        /// Replaces any existing chart{chartIndex}.xml with freshly built XML. The part name must
        /// match the drawing's relationship target and the content type override.
        /// </summary>
        private static void InjectNativeLineChartPart(
            ZipArchive archive,
            int chartIndex,
            string chartTitle,
            string sheetName,
            string lastColLetter,
            int actPctRow,
            int planPctRow,
            List<ChildSeriesData> childSeriesList)
        {
            string chartPath = string.Format("xl/charts/chart{0}.xml", chartIndex);
            ZipArchiveEntry chartEntry = archive.GetEntry(chartPath);
            if (chartEntry != null)
            {
                chartEntry.Delete();
            }

            chartEntry = archive.CreateEntry(chartPath, CompressionLevel.Optimal);
            using (StreamWriter sw = new StreamWriter(chartEntry.Open(), Utf8NoBom))
            {
                string xml = BuildChartXml(chartTitle, sheetName, lastColLetter, actPctRow, planPctRow, childSeriesList);
                sw.Write(xml);
            }
        }

        /// <summary>
        /// Builds the chart XML. Two parent series (actual and plan ratio) come first, then a plan
        /// and an actual series per sub-task. Every series uses row 9 of columns B to the last day
        /// column as categories, and one ratio row over the same columns as values.
        /// </summary>
        private static string BuildChartXml(string chartTitle, string sheetName, string lastColLetter, int actPctRow, int planPctRow, List<ChildSeriesData> childSeriesList)
        {
            // The sheet name is wrapped in single quotes so names with spaces work in the
            // reference.
            sheetName = EscapeXml(sheetName.Replace("'", "''"));
            string catRef = "<c:cat><c:strRef><c:f>'" + sheetName + "'!$B$9:$" + lastColLetter + "$9</c:f></c:strRef></c:cat>";
            // Example for sheet "Slab", row 13, last column K: 'Slab'!$B$13:$K$13.
            string valRefFormat = "<c:val><c:numRef><c:f>'{0}'!$B${1}:${2}${3}</c:f></c:numRef></c:val>";
            string seriesEnd = "<c:smooth val=\"0\"/></c:ser>";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (childSeriesList != null && childSeriesList.Count > 0)
            {
                // Indexes 0 and 1 belong to the parent series, so sub-task series start at 2. Each
                // sub-task takes two consecutive indexes, plan then actual.
                int idx = 2;
                for (int si = 0; si < childSeriesList.Count; si++)
                {
                    ChildSeriesData cs = childSeriesList[si];
                    string colorHex = cs.ColorHex;
                    // Markers cycle every six sub-tasks. The plan series of a sub-task has no
                    // marker and its actual series has one, in the same color.
                    string marker = ChildMarkerSymbols[si % ChildMarkerSymbols.Length];
                    // The name is escaped once and used for both of the sub-task's series, so the
                    // legend shows the name twice with different line styles.
                    string safeName = EscapeXml(cs.Name);

                    // Sub-task plan series without markers
                    sb.Append(
                        "<c:ser>" + string.Format("<c:idx val=\"{0}\"/>", idx) + string.Format("<c:order val=\"{0}\"/>", idx) +
                        "<c:tx><c:v>" + safeName + "</c:v></c:tx>" +
                        "<c:spPr><a:ln w=\"19050\"><a:solidFill><a:srgbClr val=\"" + colorHex + "\"/></a:solidFill></a:ln></c:spPr>" +
                        "<c:marker><c:symbol val=\"none\"/></c:marker>" +
                        catRef +
                        string.Format(valRefFormat, sheetName, cs.PlanPctRow, lastColLetter, cs.PlanPctRow) +
                        seriesEnd);
                    idx++;

                    // Sub-task actual series with markers
                    sb.Append(
                        "<c:ser>" + string.Format("<c:idx val=\"{0}\"/>", idx) + string.Format("<c:order val=\"{0}\"/>", idx) +
                        "<c:tx><c:v>" + safeName + "</c:v></c:tx>" +
                        "<c:spPr><a:ln w=\"19050\"><a:solidFill><a:srgbClr val=\"" + colorHex + "\"/></a:solidFill></a:ln></c:spPr>" +
                        "<c:marker><c:symbol val=\"" + marker + "\"/><c:size val=\"5\"/>" +
                        "<c:spPr><a:solidFill><a:srgbClr val=\"" + colorHex + "\"/></a:solidFill><a:ln><a:solidFill><a:srgbClr val=\"" + colorHex + "\"/></a:solidFill></a:ln></c:spPr></c:marker>" +
                        catRef +
                        string.Format(valRefFormat, sheetName, cs.ActPctRow, lastColLetter, cs.ActPctRow) +
                        seriesEnd);
                    idx++;
                }
            }

            // The category and value axes reference each other through the two matching axId
            // values, which also appear in the lineChart. The value axis is fixed from 0 to 1.05,
            // leaving room above the 100% level.
            return
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" xmlns:o=\"urn:schemas-microsoft-com:office:office\">" +
                "<c:chart>" +
                "<c:title><c:tx><c:rich><a:bodyPr rot=\"0\" spcFirstLastPara=\"1\" vertOverflow=\"ellipsis\" vert=\"horz\" wrap=\"square\" anchor=\"ctr\" anchorCtr=\"1\"/><a:lstStyle/><a:p><a:pPr><a:defRPr sz=\"1200\" b=\"0\" i=\"0\" u=\"none\" strike=\"noStrike\" kern=\"1200\" baseline=\"0\"><a:solidFill><a:srgbClr val=\"111827\"/></a:solidFill><a:latin typeface=\"Montserrat\" pitchFamily=\"34\" charset=\"0\"/></a:defRPr></a:pPr><a:r><a:t>" +
                EscapeXml(chartTitle) +
                "</a:t></a:r></a:p></c:rich></c:tx><c:overlay val=\"0\"/><c:spPr><a:noFill/></c:spPr></c:title>" +
                "<c:autoTitleDeleted val=\"0\"/>" +
                "<c:plotArea><c:layout/>" +
                "<c:lineChart><c:grouping val=\"standard\"/><c:varyColors val=\"0\"/>" +
                // Series 1: Actual line (Orange #EA580C)
                "<c:ser><c:idx val=\"0\"/><c:order val=\"0\"/>" +
                "<c:tx><c:v>Actual Takt Rate</c:v></c:tx>" +
                "<c:spPr><a:ln w=\"31750\" cap=\"rnd\"><a:solidFill><a:srgbClr val=\"EA580C\"/></a:solidFill><a:round/></a:ln><a:effectLst/></c:spPr>" +
                "<c:marker><c:symbol val=\"triangle\"/><c:size val=\"6\"/>" +
                "<c:spPr><a:solidFill><a:srgbClr val=\"EA580C\"/></a:solidFill><a:ln><a:solidFill><a:srgbClr val=\"EA580C\"/></a:solidFill></a:ln></c:spPr></c:marker>" +
                catRef +
                string.Format(valRefFormat, sheetName, actPctRow, lastColLetter, actPctRow) +
                seriesEnd +
                // Series 2: Plan line (Blue #2563EB)
                "<c:ser><c:idx val=\"1\"/><c:order val=\"1\"/>" +
                "<c:tx><c:v>Plan Takt Rate</c:v></c:tx>" +
                "<c:spPr><a:ln w=\"31750\" cap=\"rnd\"><a:solidFill><a:srgbClr val=\"2563EB\"/></a:solidFill><a:round/></a:ln><a:effectLst/></c:spPr>" +
                "<c:marker><c:symbol val=\"square\"/><c:size val=\"6\"/>" +
                "<c:spPr><a:solidFill><a:srgbClr val=\"2563EB\"/></a:solidFill><a:ln><a:solidFill><a:srgbClr val=\"2563EB\"/></a:solidFill></a:ln></c:spPr></c:marker>" +
                catRef +
                string.Format(valRefFormat, sheetName, planPctRow, lastColLetter, planPctRow) +
                seriesEnd +
                // Sub-task series (if applicable)
                sb.ToString() +
                "<c:dLbls><c:spPr><a:noFill/></c:spPr><c:txPr><a:bodyPr/><a:lstStyle/><a:p><a:pPr><a:defRPr sz=\"900\" b=\"1\"><a:solidFill><a:srgbClr val=\"475569\"/></a:solidFill></a:defRPr></a:pPr><a:endParaRPr lang=\"en-US\"/></a:p></c:txPr><c:showLegendKey val=\"0\"/><c:showVal val=\"0\"/><c:showCatName val=\"0\"/><c:showSerName val=\"0\"/><c:showPercent val=\"0\"/><c:showBubbleSize val=\"0\"/></c:dLbls>" +
                "<c:marker val=\"0\"/>" +
                "<c:axId val=\"100100001\"/><c:axId val=\"100100002\"/>" +
                "</c:lineChart>" +
                "<c:catAx>" +
                "<c:axId val=\"100100001\"/><c:scaling><c:orientation val=\"minMax\"/></c:scaling><c:delete val=\"0\"/><c:axPos val=\"b\"/>" +
                "<c:majorGridlines><c:spPr><a:ln w=\"12700\"><a:solidFill><a:srgbClr val=\"F1F5F9\"/></a:solidFill></a:ln></c:spPr></c:majorGridlines>" +
                "<c:tickLblPos val=\"nextTo\"/>" +
                "<c:spPr><a:noFill/><a:ln w=\"12700\" cap=\"rnd\"><a:solidFill><a:srgbClr val=\"E2E8F0\"/></a:solidFill><a:round/></a:ln><a:effectLst/></c:spPr>" +
                "<c:txPr><a:bodyPr rot=\"-45\" spcFirstLastPara=\"1\" vertOverflow=\"ellipsis\" vert=\"horz\" wrap=\"square\" anchor=\"ctr\" anchorCtr=\"1\"/><a:lstStyle/><a:p><a:pPr><a:defRPr sz=\"750\" b=\"0\" i=\"0\" u=\"none\" strike=\"noStrike\" kern=\"1200\" baseline=\"0\"><a:solidFill><a:srgbClr val=\"475569\"/></a:solidFill><a:latin typeface=\"Calibri\" pitchFamily=\"34\" charset=\"0\"/></a:defRPr></a:pPr><a:endParaRPr lang=\"en-US\"/></a:p></c:txPr>" +
                "<c:crossAx val=\"100100002\"/><c:auto val=\"1\"/><c:lblAlgn val=\"ctr\"/><c:lblOffset val=\"100\"/><c:noMultiLvlLbl val=\"0\"/>" +
                "</c:catAx>" +
                "<c:valAx>" +
                "<c:axId val=\"100100002\"/><c:scaling><c:orientation val=\"minMax\"/><c:max val=\"1.05\"/><c:min val=\"0\"/></c:scaling><c:delete val=\"0\"/><c:axPos val=\"l\"/>" +
                "<c:majorGridlines><c:spPr><a:ln w=\"12700\"><a:solidFill><a:srgbClr val=\"F1F5F9\"/></a:solidFill></a:ln></c:spPr></c:majorGridlines>" +
                "<c:numFmt formatCode=\"0%\" sourceLinked=\"0\"/>" +
                "<c:tickLblPos val=\"nextTo\"/>" +
                "<c:spPr><a:noFill/><a:ln><a:noFill/></a:ln><a:effectLst/></c:spPr>" +
                "<c:txPr><a:bodyPr rot=\"-60000000\" spcFirstLastPara=\"1\" vertOverflow=\"ellipsis\" vert=\"horz\" wrap=\"square\" anchor=\"ctr\" anchorCtr=\"1\"/><a:lstStyle/><a:p><a:pPr><a:defRPr sz=\"900\" b=\"1\" i=\"0\" u=\"none\" strike=\"noStrike\" kern=\"1200\" baseline=\"0\"><a:solidFill><a:srgbClr val=\"475569\"/></a:solidFill><a:latin typeface=\"Montserrat\" pitchFamily=\"34\" charset=\"0\"/></a:defRPr></a:pPr><a:endParaRPr lang=\"en-US\"/></a:p></c:txPr>" +
                "<c:crossAx val=\"100100001\"/><c:crosses val=\"autoZero\"/><c:crossBetween val=\"between\"/>" +
                "</c:valAx>" +
                "<c:spPr><a:solidFill><a:srgbClr val=\"FFFFFF\"/></a:solidFill><a:ln><a:noFill/></a:ln><a:effectLst/></c:spPr>" +
                "</c:plotArea>" +
                "<c:legend><c:legendPos val=\"b\"/><c:overlay val=\"0\"/><c:spPr><a:noFill/><a:ln><a:noFill/></a:ln><a:effectLst/></c:spPr><c:txPr><a:bodyPr rot=\"0\" spcFirstLastPara=\"1\" vertOverflow=\"ellipsis\" vert=\"horz\" wrap=\"square\" anchor=\"ctr\" anchorCtr=\"1\"/><a:lstStyle/><a:p><a:pPr><a:defRPr sz=\"900\" b=\"1\" i=\"0\" u=\"none\" strike=\"noStrike\" kern=\"1200\" baseline=\"0\"><a:solidFill><a:srgbClr val=\"475569\"/></a:solidFill><a:latin typeface=\"Montserrat\" pitchFamily=\"34\" charset=\"0\"/></a:defRPr></a:pPr><a:endParaRPr lang=\"en-US\"/></a:p></c:txPr></c:legend>" +
                "<c:plotVisOnly val=\"1\"/>" +
                "</c:chart>" +
                "<c:spPr><a:solidFill><a:srgbClr val=\"FFFFFF\"/></a:solidFill><a:ln><a:noFill/></a:ln><a:effectLst/></c:spPr>" +
                "</c:chartSpace>";
        }

        /// <summary>
        /// Template for the drawing part, filled by string.Format. Any literal brace added to this
        /// XML must be doubled. Column indices in the anchor markers are zero-based, so from column
        /// 2 is sheet column C.
        /// </summary>
        private static string GetDrawingXml()
        {
            string[] lines = {
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>",
                "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">",
                "<xdr:twoCellAnchor>",
                "<xdr:from><xdr:col>2</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>{0}</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>",
                "<xdr:to><xdr:col>{1}</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>{2}</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>",
                "<xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr><xdr:cNvPr id=\"{3}\" name=\"Chart {4}\"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>",
                "<xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr:xfrm>",
                "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"><c:chart xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:id=\"rId1\" /></a:graphicData></a:graphic>",
                "</xdr:graphicFrame>",
                "<xdr:clientData/>",
                "</xdr:twoCellAnchor>",
                "</xdr:wsDr>"
            };
            // Lines are joined with CRLF. The separators only affect layout inside the XML part.
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Template for the drawing's relationships. {0} picks the chart number, and rId1 here must
        /// match the r:id in the drawing's chart element.
        /// </summary>
        private static string GetDrawingRelsXml()
        {
            string[] lines = {
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">",
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/chart\" Target=\"../charts/chart{0}.xml\" />",
                "</Relationships>"
            };
            return string.Join("\r\n", lines);
        }
    }
}
