/*
 * Builds and keeps up to date the S-curve chart for a scheduling result. CreateChart reads the
 * shared fields result, multiScopeResult and isAllScopesMode, plus the two label flags. From these
 * it builds either one Planned/Actual pair of spline series or a Plan/Actual pair for each work
 * scope, and gives every point a tooltip. ConfigureTimeAxis pins the date axis to the first and
 * last point, and AddAnchorAxisMarks puts period labels and vertical marks at weekly or monthly
 * anchor points. SynchronizeProgressGridColumns resizes the progress grid so each column sits
 * under its point on the drawn axis; it does nothing until the chart has a size and a plot area.
 * The label toggle flips showPlannedLabels and showActualLabels, then UpdateSeriesLabels rewrites
 * every point label and UpdateToggleLabelsButtonState restyles the button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// UI Controller: S-Shaped Curve Visualizer (7.10)
    /// </summary>
    public partial class SCurveForm : Form
    {
        /// <summary>
        /// Builds a new chart from the current result. In all-scopes mode with at least one scope,
        /// it returns from the multi-scope branch. Otherwise it builds the single Planned/Actual
        /// view. Both paths add the baseline and cutoff series, wire Chart_MouseDown, and may add a
        /// dashed status-date line.
        /// </summary>
        private Chart CreateChart()
        {
            Chart mChart = new Chart
            {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(10, 10),
                BackColor = Color.White,
                AccessibleName = "S-Curve progress chart",
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High
            };

            ChartArea chartArea = new ChartArea("SCurveArea")
            {
                BackColor = Color.White
            };
            // With automatic positioning off, X and Width are percentages of the chart, so the
            // plot spans from 1% to 99.2% of its width. The vertical placement is left to
            // UpdateChartAreaVerticalPosition, which is hooked below to run again on every resize.
            chartArea.Position.Auto = false;
            chartArea.Position.X = 1f;
            chartArea.Position.Width = 98.2f;

            mChart.Resize += (s, e) => UpdateChartAreaVerticalPosition(mChart, null);
            mChart.PostPaint += Chart_PostPaint;

            chartArea.AxisX.Title = "Date";
            chartArea.AxisX.TitleFont = new Font("Segoe UI", 9, FontStyle.Regular);
            // ConfigureTimeAxis clears the X axis strip lines and custom labels. It must therefore
            // run before the status-date strip line is added further down, or it would remove that
            // line.
            ConfigureTimeAxis(chartArea);

            chartArea.AxisY.Title = "Cumulative Progress (%)";
            chartArea.AxisY.TitleFont = new Font("Segoe UI", 9, FontStyle.Regular);
            // A range of 0 to 105 stepped by 10 puts gridlines at 0, 10 … 100 and leaves headroom
            // above 100%, so markers and labels at full completion stay inside the plot.
            chartArea.AxisY.Minimum = 0;
            chartArea.AxisY.Maximum = 105;
            chartArea.AxisY.Interval = 10;
            chartArea.AxisY.LabelStyle.Enabled = true;
            chartArea.AxisY.LabelStyle.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            chartArea.AxisY.LabelStyle.IsEndLabelVisible = true;
            chartArea.AxisY.LineColor = Color.FromArgb(80, 80, 80);
            chartArea.AxisY.MajorGrid.LineColor = Color.LightGray;
            UpdateChartAreaVerticalPosition(mChart, chartArea);
            mChart.ChartAreas.Add(chartArea);

            // The multi-scope branch runs only when all-scopes mode is on and at least one scope
            // result exists. A null or empty multi-scope result falls through to the single view
            // built from result.
            if (isAllScopesMode && multiScopeResult != null && multiScopeResult.ScopeResults.Count > 0)
            {
                var legend = new Legend("MultiScopeLegend")
                {
                    Docking = Docking.Top,
                    Alignment = StringAlignment.Center,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                    BackColor = Color.Transparent,
                    BorderColor = Color.Transparent,
                    IsDockedInsideChartArea = false,
                    ItemColumnSpacing = 20
                };
                mChart.Legends.Add(legend);

                // Holds every series name given out in this loop, compared case-insensitively, so
                // labels that differ only in letter case still count as a clash.
                var usedLegendNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int colorIndex = 0;

                foreach (var kvp in multiScopeResult.ScopeResults)
                {
                    WorkPackageScope scope = kvp.Key;
                    SCurveResult scopeResult = kvp.Value;

                    // A skipped scope uses no colour, because colorIndex only advances after this
                    // check.
                    if (scope == null || scopeResult == null || scopeResult.Points == null)
                        continue;

                    Color scopeColor = GetScopeColor(scope, colorIndex++);
                    // The scope whose TradeKey is "OVERALL" is drawn heavier: a plan width of 4
                    // instead of 2, an actual width of 3 instead of 2, larger markers, and circles
                    // and squares in place of diamonds and triangles.
                    bool isOverall = scope.TradeKey == "OVERALL";

                    // Scope label for chart legends
                    string scopeLabel = scope.IsOutlineScope && !string.IsNullOrWhiteSpace(scope.WbsCode)
                        ? scope.WbsCode + " " + scope.CleanName
                        : scope.CleanName;

                    // Ensure chart series names are unique so legend data-binding does not merge rows.
                    string plannedSeriesName = scopeLabel + " (Plan)";
                    // When a name is already taken, the scope's SummaryTaskId is inserted. For
                    // example, a second scope labelled "Civil" with SummaryTaskId 42 becomes
                    // "Civil #42 (Plan)". The fallback name is added without being checked again.
                    if (!usedLegendNames.Add(plannedSeriesName))
                    {
                        plannedSeriesName = scopeLabel + " #" + scope.SummaryTaskId + " (Plan)";
                        usedLegendNames.Add(plannedSeriesName);
                    }

                    string actualSeriesName = scopeLabel + " (Actual)";
                    if (!usedLegendNames.Add(actualSeriesName))
                    {
                        actualSeriesName = scopeLabel + " #" + scope.SummaryTaskId + " (Actual)";
                        usedLegendNames.Add(actualSeriesName);
                    }

                    Series planSeries = new Series(plannedSeriesName)
                    {
                        ChartArea = chartArea.Name,
                        ChartType = SeriesChartType.Spline,
                        Color = scopeColor,
                        BorderWidth = isOverall ? 4 : 2,
                        MarkerStyle = isOverall ? MarkerStyle.Circle : MarkerStyle.Diamond,
                        MarkerSize = isOverall ? 6 : 4,
                        XValueType = ChartValueType.DateTime,
                        YValueType = ChartValueType.Double,
                        Legend = legend.Name,
                        LegendToolTip = "Click to toggle " + scopeLabel + " (Plan) line"
                    };
                    // LineTension is a spline custom property. Every series in this file uses 0.5,
                    // so all curves are smoothed the same way.
                    planSeries["LineTension"] = "0.5";

                    Series scopeActualSeries = new Series(actualSeriesName)
                    {
                        ChartArea = chartArea.Name,
                        ChartType = SeriesChartType.Spline,
                        Color = scopeColor,
                        BorderDashStyle = ChartDashStyle.Dash,
                        BorderWidth = isOverall ? 3 : 2,
                        MarkerStyle = isOverall ? MarkerStyle.Square : MarkerStyle.Triangle,
                        MarkerSize = isOverall ? 6 : 4,
                        XValueType = ChartValueType.DateTime,
                        YValueType = ChartValueType.Double,
                        Legend = legend.Name,
                        LegendToolTip = "Click to toggle " + scopeLabel + " (Actual) line"
                    };
                    scopeActualSeries["LineTension"] = "0.5";

                    foreach (var point in scopeResult.Points)
                    {
                        if (point == null)
                            continue;

                        // AddXY returns the index of the new point, which is then used to style
                        // that same point. Font and colour are set even while labels are hidden,
                        // so only the Label text decides whether a label shows.
                        int planIndex = planSeries.Points.AddXY(point.Date, point.PlannedCumulativePercent);
                        DataPoint planDataPoint = planSeries.Points[planIndex];
                        planDataPoint.Font = FontUi75Bold;
                        planDataPoint.LabelForeColor = scopeColor;
                        if (showPlannedLabels)
                        {
                            planDataPoint.Label = point.PlannedCumulativePercent.ToString("0.0") + "%";
                        }
                        // Multi-scope tooltips are formatted inline and carry only the
                        // percentages, date and period label. Variance and ahead/behind status
                        // come only from BuildPointToolTip in the single view.
                        planDataPoint.ToolTip = string.Format(
                            "{0}\nPlanned: {1:0.0}%\nDate: {2:yyyy-MM-dd} ({3})",
                            scope.DisplayName,
                            point.PlannedCumulativePercent,
                            point.Date,
                            point.PeriodLabel);

                        // Actual points exist only where an actual percentage is recorded. The
                        // dashed actual line therefore stops at the last measured period, and its
                        // point indices need not match the plan series.
                        if (point.ActualCumulativePercent.HasValue)
                        {
                            int actualIndex = scopeActualSeries.Points.AddXY(point.Date, point.ActualCumulativePercent.Value);
                            DataPoint actualDataPoint = scopeActualSeries.Points[actualIndex];
                            actualDataPoint.Font = FontUi75Bold;
                            actualDataPoint.LabelForeColor = scopeColor;
                            if (showActualLabels)
                            {
                                actualDataPoint.Label = point.ActualCumulativePercent.Value.ToString("0.0") + "%";
                            }
                            actualDataPoint.ToolTip = string.Format(
                                "{0}\nActual: {1:0.0}%\nPlanned: {2:0.0}%\nDate: {3:yyyy-MM-dd} ({4})",
                                scope.DisplayName,
                                point.ActualCumulativePercent.Value,
                                point.PlannedCumulativePercent,
                                point.Date,
                                point.PeriodLabel);
                        }
                    }

                    mChart.Series.Add(planSeries);
                    mChart.Series.Add(scopeActualSeries);
                }

                // The baseline and cutoff series are attached to the same scope legend.
                // UpdateSeriesLabels later finds them by the names "Baseline" and "Cloud Cutoffs".
                AddBaselineSeriesToChart(mChart, chartArea, legend != null ? legend.Name : null);
                AddCloudCutoffsSeriesToChart(mChart, chartArea, legend != null ? legend.Name : null);

                // Wire up mouse events after series are added
                mChart.MouseDown += Chart_MouseDown;

                // Add Vertical Strip Line for Current Status Date
                StripLine statusDateStripLine = new StripLine
                {
                    IntervalOffset = result.StatusDate.ToOADate(),
                    StripWidth = 0,
                    BorderColor = Color.DarkGray,
                    BorderDashStyle = ChartDashStyle.Dash,
                    BorderWidth = 2
                };
                // A zero-width strip with a border draws a single vertical line at IntervalOffset,
                // which is the status date as an OLE Automation date. In this branch the line is
                // always added and uses result.StatusDate for every scope.
                chartArea.AxisX.StripLines.Add(statusDateStripLine);

                return mChart;
            }

            // The fixed names "Planned" and "Actual" are what UpdateSeriesLabels looks up with
            // FindByName. Renaming these series would stop the label toggle from reaching them.
            Series plannedSeries = new Series("Planned")
            {
                ChartArea = chartArea.Name,
                ChartType = SeriesChartType.Spline,
                Color = Color.FromArgb(0, 51, 102),
                BorderWidth = 3,
                MarkerStyle = MarkerStyle.Circle,
                MarkerSize = 6,
                XValueType = ChartValueType.DateTime,
                YValueType = ChartValueType.Double,
                LegendToolTip = "Click to toggle Planned data labels"
            };
            plannedSeries["LineTension"] = "0.5";
            plannedSeries.SmartLabelStyle.Enabled = true;
            // Smart labels may move planned labels only upward and actual labels (set below) only
            // downward. Where the two curves run close, their labels separate instead of
            // overlapping.
            plannedSeries.SmartLabelStyle.MovingDirection = LabelAlignmentStyles.Top | LabelAlignmentStyles.TopLeft | LabelAlignmentStyles.TopRight;

            Series actualSeries = new Series("Actual")
            {
                ChartArea = chartArea.Name,
                ChartType = SeriesChartType.Spline,
                Color = Color.FromArgb(226, 104, 56),
                BorderWidth = 3,
                MarkerStyle = MarkerStyle.Square,
                MarkerSize = 6,
                XValueType = ChartValueType.DateTime,
                YValueType = ChartValueType.Double,
                LegendToolTip = "Click to toggle Actual data labels"
            };
            actualSeries["LineTension"] = "0.5";
            actualSeries.SmartLabelStyle.Enabled = true;
            actualSeries.SmartLabelStyle.MovingDirection = LabelAlignmentStyles.Bottom | LabelAlignmentStyles.BottomLeft | LabelAlignmentStyles.BottomRight;

            // A null point list leaves both series empty, and null entries are skipped one by one.
            if (result.Points != null)
            {
                foreach (var point in result.Points)
                {
                    if (point == null) continue;
                    int plannedIndex = plannedSeries.Points.AddXY(point.Date, point.PlannedCumulativePercent);
                    DataPoint plannedDataPoint = plannedSeries.Points[plannedIndex];
                    plannedDataPoint.Font = FontUi8Bold;
                    plannedDataPoint.LabelForeColor = Color.FromArgb(0, 51, 102);
                    if (showPlannedLabels)
                    {
                        plannedDataPoint.Label = point.PlannedCumulativePercent.ToString("0.0") + "%";
                    }
                    // The planned finish date is passed so the tooltip can report a calendar delay
                    // for periods that fall after it.
                    plannedDataPoint.ToolTip = BuildPointToolTip(point, "Planned", point.PlannedCumulativePercent, point.ActualCumulativePercent, result.PlannedFinishDate);

                    if (point.ActualCumulativePercent.HasValue)
                    {
                        int actualIndex = actualSeries.Points.AddXY(point.Date, point.ActualCumulativePercent.Value);
                        DataPoint actualDataPoint = actualSeries.Points[actualIndex];
                        actualDataPoint.Font = FontUi8Bold;
                        actualDataPoint.LabelForeColor = Color.FromArgb(226, 104, 56);
                        if (showActualLabels)
                        {
                            actualDataPoint.Label = point.ActualCumulativePercent.Value.ToString("0.0") + "%";
                        }
                        actualDataPoint.ToolTip = BuildPointToolTip(point, "Actual", point.PlannedCumulativePercent, point.ActualCumulativePercent, result.PlannedFinishDate);
                    }
                }
            }

            mChart.Series.Add(plannedSeries);
            mChart.Series.Add(actualSeries);

            mChart.MouseDown += Chart_MouseDown;

            var chartLegend = new Legend("SCurveLegend")
            {
                Docking = Docking.Top,
                Alignment = StringAlignment.Center,
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                BackColor = Color.Transparent,
                BorderColor = Color.Transparent,
                IsDockedInsideChartArea = false
            };
            mChart.Legends.Add(chartLegend);
            // Both series are bound to the legend by name once it exists. The legend docks above
            // the chart area, outside the plot.
            plannedSeries.Legend = chartLegend.Name;
            actualSeries.Legend = chartLegend.Name;

            AddBaselineSeriesToChart(mChart, chartArea, chartLegend.Name);
            AddCloudCutoffsSeriesToChart(mChart, chartArea, chartLegend.Name);

            // The status-date line is drawn only when points exist and the status date is not
            // after the last point. The axis maximum is that last date.
            if (result.Points != null && result.Points.Count > 0 && result.StatusDate <= result.Points[result.Points.Count - 1].Date)
            {
                StripLine statusDateStripLine = new StripLine
                {
                    IntervalOffset = result.StatusDate.ToOADate(),
                    StripWidth = 0,
                    BorderColor = Color.DarkGray,
                    BorderDashStyle = ChartDashStyle.Dash,
                    BorderWidth = 2
                };
                chartArea.AxisX.StripLines.Add(statusDateStripLine);
            }

            return mChart;
        }

        /// <summary>
        /// Builds the multi-line tooltip for one point of the single view, headed by
        /// highlightedSeries and the period label, or "Period" when that label is empty. Variance
        /// and status lines are added only when an actual value exists; otherwise Actual reads N/A.
        /// </summary>
        private static string BuildPointToolTip(SCurvePoint point, string highlightedSeries, double plannedPercent, double? actualPercent, DateTime? plannedFinishDate = null)
        {
            string actualText = actualPercent.HasValue ? actualPercent.Value.ToString("0.0") + "%" : "N/A";
            string tooltip = string.Format(
                "{0} ({1})\nDate: {2:yyyy-MM-dd}\nPlanned: {3:0.0}%\nActual: {4}",
                highlightedSeries,
                string.IsNullOrEmpty(point.PeriodLabel) ? "Period" : point.PeriodLabel,
                point.Date,
                plannedPercent,
                actualText);

            if (actualPercent.HasValue)
            {
                // Both values are rounded to one decimal before subtracting, so the variance
                // matches the shown figures. For example, actual 42.34 and planned 45.06 display
                // as 42.3 and 45.1, giving a variance of -2.8 rather than -2.72.
                double roundedAct = Math.Round(actualPercent.Value, 1);
                double roundedPlan = Math.Round(plannedPercent, 1);
                double variance = Math.Round(roundedAct - roundedPlan, 1);

                // The three-part format covers positive, negative and zero values. A variance of
                // 2.8 shows as "+2.8", -2.8 as "-2.8", and zero as "0.0" with no sign.
                tooltip += string.Format("\nVariance: {0:+0.0;-0.0;0.0}%", variance);

                // The day figure is rounded to whole days with Math.Round's default to-even rule,
                // so 2.5 becomes 2 and 3.5 becomes 4. A missing value counts as 0.
                double slopeDelayDays = point.AheadDelayDays.HasValue ? Math.Round(point.AheadDelayDays.Value, 0) : 0d;
                int absSlopeDays = (int)Math.Abs(slopeDelayDays);
                string absDelayText = absSlopeDays == 1 ? "day" : "days";

                // Because the variance is already rounded to tenths, this branch is taken only for
                // a zero variance, whatever the day figure says.
                if (Math.Abs(variance) < 0.05)
                {
                    tooltip += "\nStatus: ✓ On Track (0 days)";
                }
                else if (variance > 0 || slopeDelayDays > 0.1)
                {
                    if (absSlopeDays > 0)
                    {
                        tooltip += string.Format("\nStatus: ▲ Ahead +{0} {1}", absSlopeDays, absDelayText);
                    }
                    else
                    {
                        tooltip += "\nStatus: ▲ Ahead of Plan";
                    }
                }
                else
                {
                    // For example, a variance of -2.8 with AheadDelayDays -3.4 rounds to -3 and
                    // gives "Actual Delay: -3 days". A day figure that rounds to 0 gives "< 1 day"
                    // instead.
                    if (absSlopeDays > 0)
                    {
                        tooltip += string.Format("\nActual Delay: -{0} {1}", absSlopeDays, absDelayText);
                    }
                    else
                    {
                        tooltip += "\nActual Delay: < 1 day";
                    }

                    // Without a calendar figure, the slope delay is reused, so the comparison
                    // below can only be triggered by pastFinish.
                    int calendarDelayDays = point.CalendarAheadDelayDays.HasValue ? (int)Math.Abs(Math.Round(point.CalendarAheadDelayDays.Value, 0)) : absSlopeDays;
                    bool pastFinish = plannedFinishDate.HasValue && point.Date.Date > plannedFinishDate.Value.Date;

                    // For example, a slope delay of 3 days with CalendarAheadDelayDays -7.6 rounds
                    // to 8 days and adds a Calendar Delay line. The finish date uses dd/MM/yyyy,
                    // whose slashes follow the current culture's date separator, unlike the
                    // yyyy-MM-dd Date line.
                    if (pastFinish || (point.CalendarAheadDelayDays.HasValue && calendarDelayDays > absSlopeDays))
                    {
                        string calendarDelayText = calendarDelayDays == 1 ? "day" : "days";
                        string finishDateSuffix = plannedFinishDate.HasValue ? string.Format(" {0:dd/MM/yyyy}", plannedFinishDate.Value) : string.Empty;
                        tooltip += string.Format("\nCalendar Delay: -{0} {1} (past completion date{2})", calendarDelayDays, calendarDelayText, finishDateSuffix);
                    }
                }
            }

            return tooltip;
        }

        /// <summary>
        /// Labels are rotated -90 degrees and auto-fit is off, so the font and angle stay fixed.
        /// With margins off, the first and last dates sit on the plot edges. The limits take the
        /// first and last entries of result.Points, so the list is expected in date order. With no
        /// points, NaN lets the chart choose its own range.
        /// </summary>
        private void ConfigureTimeAxis(ChartArea chartArea)
        {
            Axis axis = chartArea.AxisX;
            axis.LabelStyle.Format = "dd-MMM";
            axis.LabelStyle.Enabled = true;
            axis.LabelStyle.Font = new Font("Segoe UI", 8, FontStyle.Regular);
            axis.LabelStyle.Angle = -90;
            axis.LabelStyle.IsEndLabelVisible = true;
            axis.IsLabelAutoFit = false;
            axis.IsMarginVisible = false;

            axis.Minimum = result.Points != null && result.Points.Count > 0 ? result.Points[0].Date.ToOADate() : double.NaN;
            axis.Maximum = result.Points != null && result.Points.Count > 0 ? result.Points[result.Points.Count - 1].Date.ToOADate() : double.NaN;

            // Clearing first leaves only the anchor marks added below. Grid lines and tick marks
            // are made invisible, so the anchor strip lines take their place.
            axis.CustomLabels.Clear();
            axis.StripLines.Clear();
            axis.MajorGrid.LineColor = Color.Transparent;
            axis.MinorGrid.LineColor = Color.Transparent;
            axis.MajorTickMark.Enabled = false;
            axis.MinorTickMark.Enabled = false;
            axis.MinorGrid.Enabled = false;

            AddAnchorAxisMarks(axis);
        }

        /// <summary>
        /// Anchors are points whose period label is "W" or "M" plus an integer, matching the
        /// result's frequency. A weekly "W3" counts, but "M3" or "W3a" do not. Because int.TryParse
        /// accepts a sign, "W-1" is also an anchor; it gets a dotted line but never a label.
        /// </summary>
        private void AddAnchorAxisMarks(Axis axis)
        {
            if (result.Points == null || result.Points.Count == 0)
            {
                return;
            }

            List<SCurvePoint> anchors = new List<SCurvePoint>();
            foreach (SCurvePoint point in result.Points)
            {
                if (point == null || string.IsNullOrEmpty(point.PeriodLabel))
                {
                    continue;
                }

                bool isWeeklyAnchor = result.Frequency == SCurveFrequency.Weekly
                    && point.PeriodLabel.StartsWith("W", StringComparison.Ordinal)
                    && IsNumber(point.PeriodLabel.Substring(1));
                bool isMonthlyAnchor = result.Frequency == SCurveFrequency.Monthly
                    && point.PeriodLabel.StartsWith("M", StringComparison.Ordinal)
                    && IsNumber(point.PeriodLabel.Substring(1));

                if (isWeeklyAnchor || isMonthlyAnchor)
                {
                    anchors.Add(point);
                }
            }

            if (anchors.Count == 0)
            {
                return;
            }

            double minX = axis.Minimum;
            double maxX = axis.Maximum;
            // The step only affects the monthly branch; the weekly branch always labels every
            // other week.
            int labelStep = GetAnchorLabelStep(anchors.Count);

            for (int i = 0; i < anchors.Count; i++)
            {
                SCurvePoint point = anchors[i];
                double anchorX = point.Date.ToOADate();
                // Each label covers from halfway to the previous anchor to halfway to the next,
                // and the first and last reach the axis limits. For anchors at 100, 107 and 114
                // with the axis 100 to 114, the ranges are 100–103.5, 103.5–110.5 and 110.5–114.
                double from = i == 0 ? minX : (anchors[i - 1].Date.ToOADate() + anchorX) / 2d;
                double to = i == anchors.Count - 1 ? maxX : (anchorX + anchors[i + 1].Date.ToOADate()) / 2d;
                // Two anchors on the same date, or an anchor at or beyond an axis limit, can give
                // an empty or reversed range. This forces a tiny positive span instead.
                if (to <= from)
                {
                    to = from + 0.001;
                }

                bool showLabel;
                // Weeks 1, 3, 5 and so on get a date label. W0 fails the check for 1 or more, so
                // it is never labelled.
                if (result.Frequency == SCurveFrequency.Weekly)
                {
                    int weekNumber;
                    showLabel = point.PeriodLabel.StartsWith("W", StringComparison.Ordinal)
                        && int.TryParse(point.PeriodLabel.Substring(1), out weekNumber)
                        && weekNumber >= 1
                        && (weekNumber - 1) % 2 == 0;
                }
                else
                {
                    // For example, 30 monthly anchors give a step of 3, labelling M1, M4, M7 and
                    // so on. Twelve or fewer anchors label every month.
                    int monthNumber;
                    showLabel = point.PeriodLabel.StartsWith("M", StringComparison.Ordinal)
                        && int.TryParse(point.PeriodLabel.Substring(1), out monthNumber)
                        && monthNumber >= 1
                        && (monthNumber - 1) % labelStep == 0;
                }

                // Once the axis has custom labels, it shows only those. An empty text keeps its
                // slot blank. The invariant culture makes the month abbreviations English on any
                // system locale.
                CustomLabel customLabel = new CustomLabel(
                    from,
                    to,
                    showLabel ? point.Date.ToString("dd-MMM", System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    0,
                    LabelMarkStyle.None);
                axis.CustomLabels.Add(customLabel);

                // W0 and M0 get a solid dark 2-pixel line marking the start; every other anchor
                // gets a faint dotted 1-pixel line.
                axis.StripLines.Add(new StripLine
                {
                    IntervalOffset = anchorX,
                    StripWidth = 0,
                    BorderColor = point.PeriodLabel == "W0" || point.PeriodLabel == "M0" ? Color.DarkGray : Color.FromArgb(210, 210, 210),
                    BorderDashStyle = point.PeriodLabel == "W0" || point.PeriodLabel == "M0" ? ChartDashStyle.Solid : ChartDashStyle.Dot,
                    BorderWidth = point.PeriodLabel == "W0" || point.PeriodLabel == "M0" ? 2 : 1
                });
            }
        }

        /// <summary>
        /// Returns the smallest step that keeps the labelled count at or under 18 (weekly) or 12
        /// (monthly), and never less than 1. For example, 40 anchors with a target of 18 give
        /// ceil(2.22) = 3.
        /// </summary>
        private int GetAnchorLabelStep(int anchorCount)
        {
            const int targetLabels = 18;
            const int targetMonthLabels = 12;
            int target = result.Frequency == SCurveFrequency.Monthly ? targetMonthLabels : targetLabels;
            return Math.Max(1, (int)Math.Ceiling(anchorCount / (double)target));
        }

        /// <summary>
        /// Accepts whatever int.TryParse accepts for the current culture, including a leading sign
        /// or surrounding whitespace. Returns false for an empty string.
        /// </summary>
        private static bool IsNumber(string value)
        {
            int parsed;
            return int.TryParse(value, out parsed);
        }

        /// <summary>
        /// Lines the progress grid up under the chart. It needs exactly one grid column per
        /// non-null point, in the same order. Any mismatch, or a chart without size, plot area or
        /// valid axis range, makes it return without changes.
        /// </summary>
        private void SynchronizeProgressGridColumns()
        {
            if (chart == null || progressGrid == null || result.Points == null || result.Points.Count == 0 || chart.ChartAreas.Count == 0 || chart.Width <= 0 || chart.Height <= 0)
            {
                return;
            }

            ChartArea mChart = chart.ChartAreas[0];
            if (mChart.InnerPlotPosition.Width <= 0 || mChart.AxisX.Maximum <= mChart.AxisX.Minimum)
            {
                return;
            }

            List<SCurvePoint> pointColumns = new List<SCurvePoint>();
            foreach (SCurvePoint point in result.Points)
            {
                if (point != null)
                {
                    pointColumns.Add(point);
                }
            }

            if (pointColumns.Count == 0 || progressGrid.Columns.Count != pointColumns.Count)
            {
                return;
            }

            // ValueToPixelPosition is relative to the chart control. Adding the chart's screen
            // origin here, and later subtracting the grid's, converts chart pixels into grid
            // pixels.
            float chartOriginX = chart.PointToScreen(Point.Empty).X;
            float axisLeft = chartOriginX + (float)mChart.AxisX.ValueToPixelPosition(mChart.AxisX.Minimum);
            float axisRight = chartOriginX + (float)mChart.AxisX.ValueToPixelPosition(mChart.AxisX.Maximum);
            if (axisRight <= axisLeft)
            {
                return;
            }

            float[] anchorPositions = new float[pointColumns.Count];
            for (int i = 0; i < pointColumns.Count; i++)
            {
                anchorPositions[i] = chartOriginX + (float)mChart.AxisX.ValueToPixelPosition(pointColumns[i].Date.ToOADate());
            }

            // Column edges lie halfway between neighbouring points, with the outer edges at the
            // axis limits. For point pixels 200, 240 and 280 on an axis from 200 to 280, the edges
            // are 200, 220, 260 and 280, giving widths of 20, 40 and 20.
            float[] boundaries = new float[pointColumns.Count + 1];
            boundaries[0] = axisLeft;
            boundaries[boundaries.Length - 1] = axisRight;
            for (int i = 1; i < boundaries.Length - 1; i++)
            {
                boundaries[i] = (anchorPositions[i - 1] + anchorPositions[i]) / 2f;
            }

            float gridOriginX = progressGrid.PointToScreen(Point.Empty).X;
            int[] localBoundaries = new int[boundaries.Length];
            for (int i = 0; i < boundaries.Length; i++)
            {
                localBoundaries[i] = (int)Math.Round((double)(boundaries[i] - gridOriginX));
            }

            // Suspending layout lets the row header and all column widths change before the grid
            // lays itself out again. The finally block resumes layout even if a width assignment
            // throws.
            progressGrid.SuspendLayout();
            try
            {
                // The row header absorbs the distance from the grid's left edge to the axis start,
                // so the first column begins under the axis minimum. It is kept at 1 or more.
                progressGrid.RowHeadersWidth = Math.Max(1, localBoundaries[0]);
                int minimumColumnWidth = WinFormsDpiHelper.Scale(progressGrid, ProgressGridMinimumColumnWidth);
                for (int i = 0; i < progressGrid.Columns.Count; i++)
                {
                    // When a period is narrower than the DPI-scaled minimum, the minimum wins.
                    // Later columns then shift right of their chart points.
                    int width = Math.Max(minimumColumnWidth, localBoundaries[i + 1] - localBoundaries[i]);
                    progressGrid.Columns[i].Width = width;
                }
            }
            finally
            {
                progressGrid.ResumeLayout();
            }

            // After resizing, the status-date column is scrolled into view, but only when
            // FindStatusDateColumnIndex returns a column that exists.
            int statusDateColumnIndex = FindStatusDateColumnIndex();
            if (statusDateColumnIndex >= 0 && statusDateColumnIndex < progressGrid.Columns.Count)
            {
                EnsureColumnVisible(statusDateColumnIndex, progressGrid);
            }
        }

        /// <summary>
        /// Makes a filling, single-line summary label that truncates long text with an ellipsis. It
        /// uses dark grey when no colour is given and switches between bold and regular by the
        /// flag.
        /// </summary>
        private static Label CreateSummaryLabel(string text, Color? foreColor = null, bool bold = false)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = foreColor ?? Color.FromArgb(64, 64, 64),
                Padding = new Padding(6, 2, 6, 2),
                TextAlign = ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = false
            };
        }

        private void ToggleLabelsButton_Click(object sender, EventArgs e)
        {
            // When both label sets are showing, they are all hidden. Any other state, partial or
            // none, shows both.
            bool newState = !(showPlannedLabels && showActualLabels);
            showPlannedLabels = newState;
            showActualLabels = newState;

            UpdateSeriesLabels();
            UpdateToggleLabelsButtonState();
        }

        /// <summary>
        /// Styles the button for three states: both label sets on, one on, or none on. It returns
        /// quietly when the button has not been created.
        /// </summary>
        private void UpdateToggleLabelsButtonState()
        {
            if (toggleLabelsButton == null)
                return;

            bool bothVisible = showPlannedLabels && showActualLabels;
            bool anyVisible = showPlannedLabels || showActualLabels;

            if (bothVisible)
            {
                toggleLabelsButton.Text = "Label: On";
                toggleLabelsButton.NormalBackColor = Color.FromArgb(254, 215, 170); // Saturated soft orange
                toggleLabelsButton.HoverBackColor = Color.FromArgb(253, 186, 116);  // More saturated orange
                toggleLabelsButton.PressedBackColor = Color.FromArgb(251, 146, 60);
                toggleLabelsButton.BorderColor = Color.FromArgb(234, 88, 12);       // Deep orange border
                toggleLabelsButton.ForeColor = Color.FromArgb(124, 45, 18);         // Dark orange text for high contrast
                toggleLabelsButton.Font = FontUi9Bold;

                if (controlToolTip != null)
                {
                    controlToolTip.SetToolTip(toggleLabelsButton, "Data labels are visible for Planned and Actual. Click to hide (or right-click for options).");
                }
            }
            else if (anyVisible)
            {
                // The partial state only comes from flags set elsewhere. The click handler above
                // always sets both flags to the same value.
                toggleLabelsButton.Text = showPlannedLabels ? "Label: Plan" : "Label: Act";
                toggleLabelsButton.NormalBackColor = Color.FromArgb(254, 230, 200); // Saturated light orange
                toggleLabelsButton.HoverBackColor = Color.FromArgb(254, 215, 170);
                toggleLabelsButton.PressedBackColor = Color.FromArgb(253, 186, 116);
                toggleLabelsButton.BorderColor = Color.FromArgb(249, 115, 22);      // Darker, more saturated orange
                toggleLabelsButton.ForeColor = Color.FromArgb(154, 52, 18);         // Strong dark orange text
                toggleLabelsButton.Font = FontUi9Bold;

                if (controlToolTip != null)
                {
                    controlToolTip.SetToolTip(toggleLabelsButton, "Data labels are partially visible. Click to show both (or right-click for options).");
                }
            }
            else
            {
                toggleLabelsButton.Text = "Label";
                toggleLabelsButton.NormalBackColor = Color.FromArgb(255, 237, 213); // Solid peach background
                toggleLabelsButton.HoverBackColor = Color.FromArgb(254, 215, 170);
                toggleLabelsButton.PressedBackColor = Color.FromArgb(253, 186, 116);
                toggleLabelsButton.BorderColor = Color.FromArgb(251, 146, 60);      // Solid orange border
                toggleLabelsButton.ForeColor = Color.FromArgb(194, 65, 12);         // Solid bold dark orange text
                toggleLabelsButton.Font = FontUi9Bold;

                if (controlToolTip != null)
                {
                    controlToolTip.SetToolTip(toggleLabelsButton, "Click to show data labels for Planned and Actual curves (or right-click for options).");
                }
            }
        }

        /// <summary>
        /// Rewrites the text of every point label from its own Y value in the same "0.0%" form used
        /// at creation, then repaints. Hiding a label clears its text but keeps its style.
        /// </summary>
        private void UpdateSeriesLabels()
        {
            // Fewer than two series means the chart has not been built yet, so there is nothing to
            // relabel.
            if (chart == null || chart.Series.Count < 2) return;

            if (isAllScopesMode && chart.Series.FindByName("Planned") == null)
            {
                foreach (Series s in chart.Series)
                {
                    // In all-scopes mode, series are classed by name: "(Plan)" suffixes and
                    // "Baseline" follow the planned flag, while "(Actual)" suffixes and "Cloud
                    // Cutoffs" follow the actual flag. These rely on the naming in CreateChart.
                    bool isPlanScope = s.Name.EndsWith("(Plan)") || s.Name == "Baseline";
                    bool isActualScope = s.Name.EndsWith("(Actual)");
                    bool isCutoffScope = s.Name == "Cloud Cutoffs";

                    bool show = (isPlanScope && showPlannedLabels) || ((isActualScope || isCutoffScope) && showActualLabels);
                    for (int i = 0; i < s.Points.Count; i++)
                    {
                        DataPoint p = s.Points[i];
                        if (show)
                        {
                            p.Label = p.YValues[0].ToString("0.0") + "%";
                            p.Font = FontUi75Bold;
                            // Cutoff labels keep a fixed amber-brown colour; every other label
                            // takes its series colour, which matches the scope colour set at
                            // creation.
                            p.LabelForeColor = isCutoffScope ? Color.FromArgb(180, 83, 9) : s.Color;
                        }
                        else
                        {
                            p.Label = string.Empty;
                        }
                    }
                }
                chart.Invalidate();
                return;
            }

            // FindByName returns null for a missing series, so each block below runs only if its
            // series exists.
            Series planSeries = chart.Series.FindByName("Planned");
            Series actSeries = chart.Series.FindByName("Actual");
            Series baselineSeries = chart.Series.FindByName("Baseline");
            Series cutoffSeries = chart.Series.FindByName("Cloud Cutoffs");

            // Baseline labels follow the planned flag and use the smaller 7.5 font, unlike the
            // planned and actual series.
            if (baselineSeries != null)
            {
                for (int i = 0; i < baselineSeries.Points.Count; i++)
                {
                    DataPoint p = baselineSeries.Points[i];
                    if (showPlannedLabels)
                    {
                        p.Label = p.YValues[0].ToString("0.0") + "%";
                        p.Font = FontUi75Bold;
                        p.LabelForeColor = EvtarelDesignTokens.BlueHover;
                    }
                    else
                    {
                        p.Label = string.Empty;
                    }
                }
            }

            if (planSeries != null)
            {
                for (int i = 0; i < planSeries.Points.Count; i++)
                {
                    DataPoint p = planSeries.Points[i];
                    if (showPlannedLabels)
                    {
                        p.Label = p.YValues[0].ToString("0.0") + "%";
                        p.Font = FontUi8Bold;
                        p.LabelForeColor = Color.FromArgb(0, 51, 102);
                    }
                    else
                    {
                        p.Label = string.Empty;
                    }
                }
            }

            if (actSeries != null)
            {
                for (int i = 0; i < actSeries.Points.Count; i++)
                {
                    DataPoint p = actSeries.Points[i];
                    if (showActualLabels)
                    {
                        p.Label = p.YValues[0].ToString("0.0") + "%";
                        p.Font = FontUi8Bold;
                        p.LabelForeColor = Color.FromArgb(226, 104, 56);
                    }
                    else
                    {
                        p.Label = string.Empty;
                    }
                }
            }

            // Cutoff labels follow the actual flag, matching the all-scopes rule above.
            if (cutoffSeries != null)
            {
                for (int i = 0; i < cutoffSeries.Points.Count; i++)
                {
                    DataPoint p = cutoffSeries.Points[i];
                    if (showActualLabels)
                    {
                        p.Label = p.YValues[0].ToString("0.0") + "%";
                        p.Font = FontUi8Bold;
                        p.LabelForeColor = Color.FromArgb(180, 83, 9);
                    }
                    else
                    {
                        p.Label = string.Empty;
                    }
                }
            }

            // Invalidate queues a repaint so the changed labels appear.
            chart.Invalidate();
        }
    }
}
