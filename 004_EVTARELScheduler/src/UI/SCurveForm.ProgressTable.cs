/*
 * Fills the progress table beneath the S-curve chart and keeps the summary banner in step with the
 * current result. PopulateMultiScopeProgressGrid adds a date row and a period row, then a plan and
 * an actual row per scope, then optional baseline and archived cutoff rows, and finally runs
 * SetGridToolTips, DPI scaling and status column selection. SetGridToolTips relies on that order,
 * since it treats rows 0 and 1 as the date and period rows. The static formatters and style
 * helpers are shared by these builders. UpdateProgressGridHeight sizes the table's layout row from
 * the rows left visible, and UpdateSummaryBanner classifies the status-date variance as on track,
 * ahead or delayed.
 */
namespace EVTAREL.Scheduler.UI
{
    partial class SCurveForm
    {
        /// <summary>
        /// Builds every row from the shared timeline in points: each row gets exactly points.Count
        /// values, so the grid must already have one column per point. Scope rows come from
        /// multiScopeResult, which is dereferenced without a null check. Rows are only appended, so
        /// callers clear the grid first if a rebuild is wanted.
        /// </summary>
        private void PopulateMultiScopeProgressGrid(
            System.Windows.Forms.DataGridView grid,
            System.Collections.Generic.List<EVTAREL.Scheduler.Models.SCurvePoint> points)
        {
            System.Collections.Generic.List<object> row1Values = new System.Collections.Generic.List<object>(points.Count);
            System.Collections.Generic.List<object> row2Values = new System.Collections.Generic.List<object>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                EVTAREL.Scheduler.Models.SCurvePoint point = points[i];
                row1Values.Add(point.Date.ToString("dd MMM"));
                // A point without its own period label repeats its short date, so the period row
                // never has an empty cell.
                string pLabel = System.String.IsNullOrEmpty(point.PeriodLabel) ? point.Date.ToString("dd MMM") : point.PeriodLabel;
                row2Values.Add(pLabel);
            }

            grid.Rows.Add(row1Values.ToArray());
            grid.Rows.Add(row2Values.ToArray());

            // The icon shows the current expand state and the header tooltip offers the opposite
            // action, so both must be rebuilt whenever isTableExpanded changes.
            string expandIcon = this.isTableExpanded ? "\u25b2" : "\u25bc";
            SetRowHeader(grid.Rows[0], expandIcon + " Date", "Click to " + (this.isTableExpanded ? "collapse" : "expand") + " all work package breakdown rows");
            SetRowHeader(grid.Rows[1], "   Period", "Period Number");

            // Add plan and actual rows for each scope
            int idx = 0;
            // idx advances only for scopes that pass the null check below, so the primary scope
            // and the alternating shade follow the rows actually added, not the dictionary
            // position.
            foreach (System.Collections.Generic.KeyValuePair<EVTAREL.Scheduler.Models.WorkPackageScope, EVTAREL.Scheduler.Models.SCurveResult> kvp in this.multiScopeResult.ScopeResults)
            {
                EVTAREL.Scheduler.Models.WorkPackageScope scope = kvp.Key;
                EVTAREL.Scheduler.Models.SCurveResult res = kvp.Value;
                if (scope == null || res == null || res.Points == null)
                {
                    continue;
                }

                System.Drawing.Color scopeColor = GetScopeColor(scope, idx);
                // Both rows of one scope share a shade and the shade alternates per scope, so each
                // plan/actual pair reads as one band.
                System.Drawing.Color alterShade = (idx % 2 == 0) ? System.Drawing.Color.FromArgb(249, 250, 252) : System.Drawing.Color.White;

                // Add Planned Cumulative row
                System.Collections.Generic.List<object> planValues = new System.Collections.Generic.List<object>(points.Count);
                for (int i = 0; i < points.Count; i++)
                {
                    // Scope points are matched to timeline columns by position, not by date; a
                    // scope with fewer points than the timeline falls into the else branch for its
                    // trailing columns.
                    EVTAREL.Scheduler.Models.SCurvePoint point = i < res.Points.Count ? res.Points[i] : null;
                    if (point != null)
                    {
                        planValues.Add(FormatPercent(point.PlannedCumulativePercent));
                    }
                    else
                    {
                        // Trailing columns repeat the scope's end state: if its last point reached
                        // 99.99% planned, the gap shows 100.0%, otherwise 0.0%. For example, a
                        // scope with 8 points ending at 100% on a 12-column timeline shows 100.0%
                        // in columns 8 to 11.
                        EVTAREL.Scheduler.Models.SCurvePoint lastPoint = res.Points.Count > 0 ? res.Points[res.Points.Count - 1] : null;
                        bool lastComplete = lastPoint != null && lastPoint.PlannedCumulativePercent >= 99.99;
                        planValues.Add(lastComplete ? "100.0%" : "0.0%");
                    }
                }

                int planRowIndex = grid.Rows.Add(planValues.ToArray());
                System.Windows.Forms.DataGridViewRow planRow = grid.Rows[planRowIndex];
                bool isPrimary = (idx == 0);
                // Outline scopes with a WBS code are labelled by code plus name; other scopes use
                // their emoji icon when one is set, else the bare name.
                string displayPrefix = scope.IsOutlineScope && !string.IsNullOrWhiteSpace(scope.WbsCode)
                    ? scope.WbsCode + " " + scope.CleanName
                    : (!string.IsNullOrWhiteSpace(scope.IconEmoji) ? scope.IconEmoji + " " + scope.CleanName : scope.CleanName);
                string scopePlanRowName = isPrimary ? (displayPrefix + " (Plan)") : ("   " + displayPrefix + " (Plan)");
                string detailedTooltip = scope.DisplayName + " Planned Cumulative %";
                SetRowHeader(planRow, scopePlanRowName, detailedTooltip);
                planRow.DefaultCellStyle.BackColor = alterShade;
                planRow.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
                planRow.HeaderCell.Style.BackColor = alterShade;
                planRow.HeaderCell.Style.ForeColor = scopeColor;

                // Only the first scope's rows stay visible while collapsed; the rest are indented
                // by three spaces and follow isTableExpanded.
                if (!isPrimary)
                {
                    planRow.Visible = this.isTableExpanded;
                }

                // Add Actual Cumulative row
                System.Collections.Generic.List<object> actualValues = new System.Collections.Generic.List<object>(points.Count);
                for (int i = 0; i < points.Count; i++)
                {
                    EVTAREL.Scheduler.Models.SCurvePoint point = i < res.Points.Count ? res.Points[i] : null;
                    // Any column without an actual value, inside or beyond the scope's points,
                    // shows 100.0% when the scope's last point reached 99.99% actual, and N/A
                    // otherwise.
                    if (point != null && point.ActualCumulativePercent.HasValue)
                    {
                        actualValues.Add(FormatPercent(point.ActualCumulativePercent.Value));
                    }
                    else
                    {
                        EVTAREL.Scheduler.Models.SCurvePoint lastPoint = res.Points.Count > 0 ? res.Points[res.Points.Count - 1] : null;
                        bool isComplete = lastPoint != null && lastPoint.ActualCumulativePercent.HasValue && lastPoint.ActualCumulativePercent.Value >= 99.99;
                        actualValues.Add(isComplete ? "100.0%" : "N/A");
                    }
                }

                int actRowIndex = grid.Rows.Add(actualValues.ToArray());
                System.Windows.Forms.DataGridViewRow actRow = grid.Rows[actRowIndex];
                string scopeActRowName = isPrimary ? (displayPrefix + " (Act)") : ("   " + displayPrefix + " (Act)");
                SetRowHeader(actRow, scopeActRowName, scope.DisplayName + " Actual Cumulative %");
                actRow.DefaultCellStyle.BackColor = alterShade;
                actRow.DefaultCellStyle.ForeColor = scopeColor;
                // The actual row uses the scope colour and a bold font for its cells, while the
                // plan row keeps dark grey text, so the two read apart.
                actRow.DefaultCellStyle.Font = FontUi8Bold;
                actRow.HeaderCell.Style.BackColor = alterShade;
                actRow.HeaderCell.Style.ForeColor = scopeColor;

                if (!isPrimary)
                {
                    actRow.Visible = this.isTableExpanded;
                }

                idx++;
            }

            // Append Overlay Rows: Overall Baseline Cumulative (%)
            if (this.showBaselineCurve && this.baselineCurveResult != null && this.baselineCurveResult.HasBaselineData && this.baselineCurveResult.Points != null && this.baselineCurveResult.Points.Count > 0)
            {
                // The baseline row is positional like the scope rows: timeline columns past the
                // end of the baseline points, or with a null point, show a dash.
                System.Collections.Generic.List<object> baselineRowValues = new System.Collections.Generic.List<object>(points.Count);
                for (int i = 0; i < points.Count; i++)
                {
                    if (i < this.baselineCurveResult.Points.Count && this.baselineCurveResult.Points[i] != null)
                    {
                        baselineRowValues.Add(FormatPercent(this.baselineCurveResult.Points[i].BaselineCumulativePercent));
                    }
                    else
                    {
                        baselineRowValues.Add("-");
                    }
                }

                int rowIdx = grid.Rows.Add(baselineRowValues.ToArray());
                System.Windows.Forms.DataGridViewRow row = grid.Rows[rowIdx];
                // The tag marks this row as an overlay rather than a scope row, so code that reads
                // the tag can tell the two kinds apart.
                row.Tag = "OVERLAY_ROW";
                SetRowHeader(row, "Baseline Cum.", "MS Project Saved Baseline Cumulative Progress (%)");
                // ApplyRowStyle gives the header the same colours as the cells, and the following
                // lines then override the header with its own shade and bold font.
                ApplyRowStyle(row, System.Drawing.Color.FromArgb(240, 249, 255), System.Drawing.Color.FromArgb(3, 105, 161));
                row.DefaultCellStyle.Font = FontUi8Bold;
                row.HeaderCell.Style.BackColor = System.Drawing.Color.FromArgb(224, 242, 254);
                row.HeaderCell.Style.ForeColor = System.Drawing.Color.FromArgb(2, 132, 199);
                row.HeaderCell.Style.Font = FontUi8Bold;
            }

            // Append Overlay Rows: Cloud Archival Cutoffs (%)
            if (this.showCloudCutoffs && this._cloudCutoffs != null && this._cloudCutoffs.Count > 0)
            {
                System.Collections.Generic.List<object> cloudRowValues = new System.Collections.Generic.List<object>(points.Count);
                for (int i = 0; i < points.Count; i++)
                {
                    EVTAREL.Scheduler.Models.SCurvePoint pt = points[i];
                    // Unlike the other rows, cutoffs are matched by date through
                    // FindMatchingCutoff using result.Frequency, so a cutoff lands in the column
                    // whose period it falls in, not by position.
                    EVTAREL.Scheduler.Services.CloudCutoffPointDto match = FindMatchingCutoff(pt.Date, result.Frequency);
                    if (match != null && match.ActualPercent.HasValue)
                    {
                        // Uses the same one-decimal format as FormatPercent; a missing match or a
                        // cutoff without an actual value shows a dash.
                        cloudRowValues.Add(match.ActualPercent.Value.ToString("0.0") + "%");
                    }
                    else
                    {
                        cloudRowValues.Add("-");
                    }
                }

                int rowIdx = grid.Rows.Add(cloudRowValues.ToArray());
                System.Windows.Forms.DataGridViewRow row = grid.Rows[rowIdx];
                row.Tag = "OVERLAY_ROW";
                SetRowHeader(row, "☁ Cloud Cutoffs", "Historical as-recorded progress cutoffs from Planning Cloud Database");
                ApplyRowStyle(row, System.Drawing.Color.FromArgb(254, 243, 199), System.Drawing.Color.FromArgb(146, 64, 14));
                row.DefaultCellStyle.Font = FontUi8Bold;
                row.HeaderCell.Style.BackColor = System.Drawing.Color.FromArgb(254, 243, 199);
                row.HeaderCell.Style.ForeColor = System.Drawing.Color.FromArgb(180, 83, 9);
                row.HeaderCell.Style.Font = FontUi8Bold;
            }

            // Tooltips are set only after every row exists, because SetGridToolTips copies each
            // cell's text into its tooltip for all rows from index 2 down.
            SetGridToolTips(grid, points, 3);

            // DPI scaling runs only once the grid has a window handle; before that this step is
            // skipped.
            if (grid.IsHandleCreated)
            {
                WinFormsDpiHelper.ScaleDataGridView(grid);
            }

            // Selecting the status column comes last, after all rows and scaling are in place.
            SelectStatusDateColumn(grid);
        }

        /// <summary>
        /// Sets tooltips per column for every row, and marks overdue periods in the period row with
        /// red bold text. It assumes rows 0 and 1 exist whenever points is non-empty, as
        /// PopulateMultiScopeProgressGrid guarantees. Only delayRowIndex can get the two-line
        /// delay tooltip: the Ahead/Delay row of the single-scope grid, or the first scope's actual
        /// row of the multi-scope grid.
        /// </summary>
        private void SetGridToolTips(
            System.Windows.Forms.DataGridView grid,
            System.Collections.Generic.List<EVTAREL.Scheduler.Models.SCurvePoint> points,
            int delayRowIndex)
        {
            if (grid == null || points == null)
            {
                return;
            }

            int statusIdx = FindStatusDateColumnIndex();
            // The loop is bounded by both the point count and the column count, so a grid with
            // fewer columns than points is not overrun.
            for (int index = 0; index < points.Count && index < grid.Columns.Count; index++)
            {
                EVTAREL.Scheduler.Models.SCurvePoint point = points[index];
                string extra = index == statusIdx ? " (Status Date Period)" : System.String.Empty;
                string ctxSuffix = System.String.Empty;
                // A period is overdue when its date falls after the planned finish date; times of
                // day are dropped on both sides before comparing.
                bool isOverdue = this.result != null
                                 && this.result.PlannedFinishDate.HasValue
                                 && point.Date.Date > this.result.PlannedFinishDate.Value.Date;

                if (isOverdue)
                {
                    // Example: a period dated 10 March against a planned finish of 1 March gives
                    // +9d in the suffix added to both header-row tooltips.
                    int overdueDays = (int)(point.Date.Date - this.result.PlannedFinishDate.Value.Date).TotalDays;
                    ctxSuffix = System.String.Format(" [Overdue Period: +{0}d past finish {1:dd/MM/yyyy}]", overdueDays, this.result.PlannedFinishDate.Value);
                    if (grid.Rows.Count > 1)
                    {
                        grid.Rows[1].Cells[index].Style.ForeColor = System.Drawing.Color.FromArgb(185, 28, 28);
                        grid.Rows[1].Cells[index].Style.Font = FontUi9Bold;
                    }
                }

                grid.Rows[0].Cells[index].ToolTipText = point.Date.ToString("yyyy-MM-dd") + extra + ctxSuffix;
                grid.Rows[1].Cells[index].ToolTipText = (System.String.IsNullOrEmpty(point.PeriodLabel) ? point.Date.ToString("yyyy-MM-dd") : point.PeriodLabel) + extra + ctxSuffix;

                // Rows from index 2 on start with their displayed cell text as the tooltip, so
                // percent cells repeat their value.
                for (int r = 2; r < grid.Rows.Count; r++)
                {
                    string baseTooltip = System.Convert.ToString(grid.Rows[r].Cells[index].Value);
                    // The delay tooltip reads values from the shared timeline point, not from any
                    // scope's own points.
                    if (r == delayRowIndex && !"OVERLAY_ROW".Equals(grid.Rows[r].Tag))
                    {
                        if (point.ActualCumulativePercent.HasValue)
                        {
                            double actDouble = System.Math.Round(point.ActualCumulativePercent.Value, 1);
                            double planDouble = System.Math.Round(point.PlannedCumulativePercent, 1);
                            double varianceDouble = System.Math.Round(actDouble - planDouble, 1);
                            // Both delay counts are rounded to whole days and made positive; a
                            // missing calendar delay falls back to the actual delay.
                            int daysDelay = point.AheadDelayDays.HasValue ? (int)System.Math.Abs(System.Math.Round(point.AheadDelayDays.Value, 0)) : 0;
                            int calDelay = point.CalendarAheadDelayDays.HasValue ? (int)System.Math.Abs(System.Math.Round(point.CalendarAheadDelayDays.Value, 0)) : daysDelay;

                            // The expanded tooltip appears only when actual is behind plan after
                            // rounding to one decimal, and either the period is overdue or a
                            // calendar delay exists and exceeds the actual delay. Example: actual
                            // delay -4.2 gives 4, calendar -11.6 gives 12, and 12 > 4, so the cell
                            // shows Actual Delay: -4 days on one line and Calendar Delay: -12 days
                            // on the next.
                            if (varianceDouble < -0.05 && (isOverdue || (point.CalendarAheadDelayDays.HasValue && calDelay > daysDelay)))
                            {
                                string actPlural = daysDelay == 1 ? "day" : "days";
                                string calPlural = calDelay == 1 ? "day" : "days";
                                string finishSuffix = this.result != null && this.result.PlannedFinishDate.HasValue
                                    ? System.String.Format(" {0:dd/MM/yyyy}", this.result.PlannedFinishDate.Value)
                                    : System.String.Empty;
                                string actPart = daysDelay > 0
                                    ? System.String.Format("Actual Delay: -{0} {1} (remaining planned work)", daysDelay, actPlural)
                                    : "Actual Delay: < 1 day (remaining planned work)";
                                string calPart = System.String.Format("Calendar Delay: -{0} {1} (past completion date{2})", calDelay, calPlural, finishSuffix);
                                baseTooltip = System.String.Format("{0}\n{1}", actPart, calPart);
                            }
                        }
                    }
                    grid.Rows[r].Cells[index].ToolTipText = baseTooltip;
                }
            }
        }
        /// <summary>
        /// Resizes the grid's row in chartContainer (RowStyles[1]) to fit the visible rows, so
        /// collapsing or expanding scope rows must be followed by a call here.
        /// </summary>
        private void UpdateProgressGridHeight()
        {
            if (this.chartContainer == null || this.progressGrid == null || this.chartContainer.RowStyles.Count < 2)
            {
                return;
            }

            // Calculate exact height to display all rows without vertical scroll
            int totalRowsHeight = 0;
            int visibleRowCount = 0;
            foreach (System.Windows.Forms.DataGridViewRow r in this.progressGrid.Rows)
            {
                if (r.Visible)
                {
                    // Each row counts at least the template height, so rows not yet laid out still
                    // reserve a full row.
                    totalRowsHeight += System.Math.Max(r.Height, this.progressGrid.RowTemplate.Height);
                    visibleRowCount++;
                }
            }

            // With no visible rows the grid still reserves room for four template-height rows
            // instead of collapsing to nothing.
            if (visibleRowCount == 0)
            {
                totalRowsHeight = this.progressGrid.RowTemplate.Height * 4;
                visibleRowCount = 4;
            }

            int hScrollHeight = System.Windows.Forms.SystemInformation.HorizontalScrollBarHeight;
            // Example: six visible rows of 22 px give 132; with a 17 px scroll bar, border size 1
            // and a scaled margin of 18, exactHeight is 132 + 17 + 4 + 18 = 171.
            int borders = (System.Windows.Forms.SystemInformation.BorderSize.Height * 4) + WinFormsDpiHelper.Scale(this.progressGrid, 18);
            int exactHeight = totalRowsHeight + hScrollHeight + borders;

            // Compact mode caps the grid at 30% of the container, so an 800 px container never
            // gives it more than 240 px.
            if (this.compactToolbar && this.chartContainer.Height > 0)
            {
                this.chartContainer.RowStyles[1].Height = System.Math.Min((float)exactHeight, this.chartContainer.Height * 0.30f);
            }
            else if (visibleRowCount <= 10)
            {
                // Up to ten visible rows are shown in full without vertical scrolling.
                this.chartContainer.RowStyles[1].Height = exactHeight;
            }
            else
            {
                // Past ten rows the cap is the larger of half the exact height and 60% of the
                // container, or 450 px before the container has a height. Example: exactHeight
                // 1100 in an 800 px container gives max(550, 480) = 550.
                int maxH = this.chartContainer.Height > 0 ? System.Math.Max(exactHeight / 2, (int)(this.chartContainer.Height * 0.6)) : 450;
                this.chartContainer.RowStyles[1].Height = System.Math.Min(exactHeight, maxH);
            }
        }
/// <summary>
/// Rounds to whole days before choosing the sign, using to-even midpoint rounding: 2.6 gives +3 d,
/// 2.5 gives +2 d, and -0.4 rounds to zero and gives 0 d.
/// </summary>
private static string FormatAheadDelay(double days)
        {
            double rounded = System.Math.Round(days, 0);
            int daysAbs = (int)System.Math.Abs(rounded);
            if (rounded > 0.1)
            {
                return System.String.Format("+{0} d", daysAbs);
            }

            if (rounded < -0.1)
            {
                return System.String.Format("-{0} d", daysAbs);
            }

            return "0 d";
        }

        /// <summary>
        /// Replaces every cell's style with a new object, discarding any earlier per-cell style.
        /// Cells past the end of aheadDelays or with no value get a white background and muted grey
        /// text.
        /// </summary>
        private static void ApplyAheadDelayStyle(System.Windows.Forms.DataGridViewRow row, System.Nullable<double>[] aheadDelays)
        {
            row.HeaderCell.Style.BackColor = System.Drawing.Color.FromArgb(242, 242, 242);
            row.HeaderCell.Style.ForeColor = System.Drawing.Color.FromArgb(32, 32, 32);
            for (int index = 0; index < row.Cells.Count; index++)
            {
                System.Windows.Forms.DataGridViewCellStyle style = new System.Windows.Forms.DataGridViewCellStyle
                {
                    Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter,
                    Font = FontUi9Bold
                };
                if (aheadDelays != null && index < aheadDelays.Length && aheadDelays[index].HasValue)
                {
                    // Colours follow the rounded value, matching FormatAheadDelay: -0.6 rounds to
                    // -1 and is styled as delay, while 0.4 rounds to 0 and gets the neutral style.
                    double val = System.Math.Round(aheadDelays[index].Value, 0);
                    if (val > 0.1)
                    {
                        style.BackColor = System.Drawing.Color.FromArgb(220, 252, 231);
                        style.ForeColor = System.Drawing.Color.FromArgb(22, 101, 52);
                    }
                    else if (val < -0.1)
                    {
                        style.BackColor = System.Drawing.Color.FromArgb(254, 226, 226);
                        style.ForeColor = System.Drawing.Color.FromArgb(153, 27, 27);
                    }
                    else
                    {
                        style.BackColor = System.Drawing.Color.FromArgb(236, 253, 245);
                        style.ForeColor = System.Drawing.Color.FromArgb(6, 95, 70);
                    }
                }
                else
                {
                    style.BackColor = System.Drawing.Color.White;
                    style.ForeColor = System.Drawing.Color.FromArgb(148, 163, 184);
                }

                row.Cells[index].Style = style;
            }
        }

        /// <summary>
        /// Uses the current culture's decimal separator; 12.345 becomes 12.3%.
        /// </summary>
        private static string FormatPercent(double value)
        {
            return value.ToString("0.0") + "%";
        }

        /// <summary>
        /// The plus sign is decided from the unrounded value, so 0.04 becomes +0.0% while -3
        /// becomes -3.0%.
        /// </summary>
        private static string FormatVariance(double value)
        {
            return (value > 0 ? "+" : System.String.Empty) + value.ToString("0.0") + "%";
        }

        /// <summary>
        /// A null or empty tooltip leaves any earlier header tooltip in place rather than clearing
        /// it.
        /// </summary>
        private static void SetRowHeader(System.Windows.Forms.DataGridViewRow row, string text, string toolTip = null)
        {
            row.HeaderCell.Value = text;
            if (!System.String.IsNullOrEmpty(toolTip))
            {
                row.HeaderCell.ToolTipText = toolTip;
            }
        }

        /// <summary>
        /// Sets cells and header alike; callers that want a distinct header colour set it after
        /// this call.
        /// </summary>
        private static void ApplyRowStyle(
            System.Windows.Forms.DataGridViewRow row,
            System.Drawing.Color backColor,
            System.Drawing.Color foreColor)
        {
            row.DefaultCellStyle.BackColor = backColor;
            row.DefaultCellStyle.ForeColor = foreColor;
            row.HeaderCell.Style.BackColor = backColor;
            row.HeaderCell.Style.ForeColor = foreColor;
        }

        /// <summary>
        /// Unlike ApplyAheadDelayStyle, colours follow the exact sign with no rounding, and
        /// variances needs an entry for every cell in the row. Exactly zero gets its own amber
        /// style.
        /// </summary>
        private static void ApplyVarianceStyle(
            System.Windows.Forms.DataGridViewRow row,
            System.Nullable<double>[] variances)
        {
            row.HeaderCell.Style.BackColor = System.Drawing.Color.FromArgb(242, 242, 242);
            row.HeaderCell.Style.ForeColor = System.Drawing.Color.FromArgb(32, 32, 32);
            for (int index = 0; index < row.Cells.Count; index++)
            {
                System.Windows.Forms.DataGridViewCellStyle style = new System.Windows.Forms.DataGridViewCellStyle
                {
                    Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter,
                    Font = FontUi9Bold
                };
                if (variances[index].HasValue)
                {
                    double value = variances[index].Value;
                    if (value > 0)
                    {
                        style.BackColor = System.Drawing.Color.FromArgb(220, 245, 220);
                        style.ForeColor = System.Drawing.Color.FromArgb(0, 110, 0);
                    }
                    else if (value < 0)
                    {
                        style.BackColor = System.Drawing.Color.FromArgb(255, 225, 225);
                        style.ForeColor = System.Drawing.Color.FromArgb(170, 0, 0);
                    }
                    else
                    {
                        style.BackColor = System.Drawing.Color.FromArgb(255, 248, 210);
                        style.ForeColor = System.Drawing.Color.FromArgb(100, 80, 0);
                    }
                }
                else
                {
                    style.BackColor = System.Drawing.Color.FromArgb(242, 242, 242);
                    style.ForeColor = System.Drawing.Color.Gray;
                }

                // Selection keeps the cell's own text colour over a fixed light blue, so a
                // selected cell still shows whether it is ahead or behind.
                style.SelectionBackColor = System.Drawing.Color.FromArgb(196, 224, 252);
                style.SelectionForeColor = style.ForeColor;
                row.Cells[index].Style = style;
            }
        }

        /// <summary>
        /// Rewrites the title, project, status-date, weighting and progress labels from result, and
        /// only the title label and result are checked before the rest are written.
        /// </summary>
        private void UpdateSummaryBanner()
        {
            if (this.summaryTitleLabel == null || this.result == null)
            {
                return;
            }

            if (this.isAllScopesMode)
            {
                // The scope count falls back to 0 when there is no multi-scope result or it has no
                // scope map.
                int effScopeCount = this.multiScopeResult?.ScopeResults?.Count ?? 0;
                if (this.currentScopeViewMode == EVTAREL.Scheduler.Models.WorkPackageViewMode.Outline)
                {
                    string truncatedSuffix = (this.multiScopeResult != null && this.multiScopeResult.IsTruncated)
                        ? System.String.Format(" (showing {0} of {1})", effScopeCount, this.multiScopeResult.TotalAvailableScopeCount + 1)
                        : System.String.Empty;
                    this.summaryTitleLabel.Text = System.String.Format("S-Curve Outline Level {0} Overview ({1} Scopes){2}", this.currentOutlineLevel, effScopeCount, truncatedSuffix);
                }
                else
                {
                    this.summaryTitleLabel.Text = System.String.Format("S-Curve Multi-Scope Overview ({0} In-Scope Packages)", effScopeCount);
                }
                this.projectNameLabel.Text = "Project Name: " + (result.ProjectName ?? System.String.Empty);
                this.statusDateLabel.Text = "Status Date: " + result.StatusDate.ToString("yyyy-MM-dd");
                this.weightingLabel.Text = "Weighting Method: Duration-weighted (All Packages)";
            }
            else
            {
                // The scope name is appended only for a scope with a non-zero SummaryTaskId;
                // otherwise the title stays generic.
                string scopeSuffix = this.result.Scope != null && this.result.Scope.SummaryTaskId != 0
                    ? " — " + this.result.Scope.DisplayName
                    : System.String.Empty;
                this.summaryTitleLabel.Text = "S-Curve Progress" + scopeSuffix;
                this.projectNameLabel.Text = "Project Name: " + (result.ProjectName ?? System.String.Empty);
                this.statusDateLabel.Text = "Status Date: " + result.StatusDate.ToString("yyyy-MM-dd");
                this.weightingLabel.Text = "Weighting Method: " + (result.WeightingMethod ?? System.String.Empty);
            }

            // The baseline figure is formatted with the invariant culture, so it always uses a
            // period as decimal separator, unlike the other percentages on the banner.
            if (this.showBaselineCurve && this.baselineCurveResult != null && this.baselineCurveResult.HasBaselineData)
            {
                this.weightingLabel.Text += "  •  Baseline at Status: " + this.baselineCurveResult.CurrentBaselinePercentAtStatus.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
            }

            // Without an actual value the banner shows N/A and keeps the neutral grey colour with
            // no status suffix.
            string actualStr = result.CurrentActualPercentAtStatus.HasValue
                ? result.CurrentActualPercentAtStatus.Value.ToString("0.0") + "%"
                : "N/A";
            string progressText = "Current Progress: Planned " + result.CurrentPlannedPercentAtStatus.ToString("0.0") + "% vs Actual " + actualStr;
            System.Drawing.Color sumColor = System.Drawing.Color.FromArgb(64, 64, 64);
            string delayTooltip = System.String.Empty;

            if (result.CurrentActualPercentAtStatus.HasValue)
            {
                // Both figures are rounded to one decimal before subtracting, so the banner agrees
                // with the displayed percentages.
                double actualDouble = System.Math.Round(result.CurrentActualPercentAtStatus.Value, 1);
                double plannedDouble = System.Math.Round(result.CurrentPlannedPercentAtStatus, 1);
                double varianceDouble = System.Math.Round(actualDouble - plannedDouble, 1);
                double daysDelay = result.CurrentAheadDelayDays.HasValue ? System.Math.Round(result.CurrentAheadDelayDays.Value, 0) : 0;
                int daysAbs = (int)System.Math.Abs(daysDelay);
                string plural = daysAbs == 1 ? "day" : "days";

                // On track is tested first and wins even when the day count is non-zero. Example:
                // actual 45.26 and planned 47.84 round to 45.3 and 47.8, giving a variance of
                // -2.5; with a day count of -3.4, which rounds to -3, the banner reads Delay: -3
                // days in red.
                if (System.Math.Abs(varianceDouble) < 0.05)
                {
                    progressText += "  •  ✓ On Track (0 days)";
                    sumColor = System.Drawing.Color.FromArgb(6, 95, 70); // Emerald Green
                }
                else if ((varianceDouble > 0) || (daysDelay > 0.1))
                {
                    // Ahead is chosen when the variance is positive or the rounded day count is
                    // above zero, so a positive variance shows as ahead even with a negative day
                    // count.
                    progressText += daysAbs > 0 ? System.String.Format("  •  ▲ Ahead: +{0} {1}", daysAbs, plural) : "  •  ▲ Ahead of Plan";
                    sumColor = System.Drawing.Color.FromArgb(22, 101, 52); // Dark Green
                }
                else
                {
                    progressText += daysAbs > 0 ? System.String.Format("  •  ▼ Delay: -{0} {1}", daysAbs, plural) : "  •  ▼ Delay (Behind Plan)";
                    sumColor = System.Drawing.Color.FromArgb(153, 27, 27); // Red

                    // Calendar delay tooltip disclosure when past finish
                    double? calDelay = result.CurrentCalendarAheadDelayDays;
                    // A missing calendar delay falls back to the actual delay count, which on its
                    // own never passes the greater-than test below.
                    int calDelayAbs = calDelay.HasValue ? (int)System.Math.Abs(System.Math.Round(calDelay.Value, 0)) : daysAbs;
                    // The two-line delay tooltip is built only when the project is past its
                    // planned finish or the calendar delay exceeds the actual delay; in every
                    // other case delayTooltip stays empty.
                    if (result.IsPastPlannedFinish || (calDelay.HasValue && calDelayAbs > daysAbs))
                    {
                        string calPlural = calDelayAbs == 1 ? "day" : "days";
                        string finishSuffix = result.PlannedFinishDate.HasValue
                            ? System.String.Format(" {0:dd/MM/yyyy}", result.PlannedFinishDate.Value)
                            : System.String.Empty;
                        string actPart = daysAbs > 0
                            ? System.String.Format("Actual Delay: -{0} {1} (remaining planned work)", daysAbs, plural)
                            : "Actual Delay: < 1 day (remaining planned work)";
                        string calPart = System.String.Format("Calendar Delay: -{0} {1} (past completion date{2})", calDelayAbs, calPlural, finishSuffix);
                        delayTooltip = System.String.Format("{0}\n{1}", actPart, calPart);
                    }
                }
            }

            this.progressSummaryLabel.Text = progressText;
            this.progressSummaryLabel.ForeColor = sumColor;
            // The tooltip is always reset, so an empty string replaces any delay text left from an
            // earlier delayed state.
            if (this.controlToolTip != null)
            {
                this.controlToolTip.SetToolTip(this.progressSummaryLabel, delayTooltip);
            }
        }
    }
}
