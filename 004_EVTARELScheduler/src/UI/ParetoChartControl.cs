/*
 * Draws a Pareto chart of delay categories by hand in OnPaint, with no charting library. SetData
 * stores the category list and asks for a repaint. OnPaint then works in a fixed order: title,
 * percentage grid with the dashed 80% line, then either the empty notice or the bars. After the
 * bars come the cumulative curve and its dots. Bars follow list order, and the control never sorts
 * or totals anything: Count, IsVitalFew and CumulativePercentage are drawn exactly as supplied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// Lightweight custom WinForms charting control drawing a professional Pareto Bar + Line chart.
    /// </summary>
    public class ParetoChartControl : Control
    {
        /// <summary>
        /// Starts as an empty list rather than null, so a paint before SetData shows the empty
        /// notice instead of failing.
        /// </summary>
        private List<DelayParetoCategoryDto> _categories = new List<DelayParetoCategoryDto>();

        public ParetoChartControl()
        {
            this.DoubleBuffered = true;
            // These styles make the control paint everything itself inside WM_PAINT into an
            // off-screen buffer, which avoids flicker on resize and repaint.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void SetData(List<DelayParetoCategoryDto> categories)
        {
            // A null argument becomes an empty list so OnPaint never needs a null check. The
            // caller's list is kept by reference, so later changes to it show on the next repaint.
            _categories = categories ?? new List<DelayParetoCategoryDto>();
            // Only schedules a repaint; the drawing itself happens in OnPaint.
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            WinFormsDpiHelper.ConfigureHighQualityGraphics(g);

            // Every pixel size below passes through this factor, so padding, pens and offsets grow
            // with the display scale while font point sizes stay fixed.
            float scale = WinFormsDpiHelper.GetScaleFactor(this);
            int paddingLeft = WinFormsDpiHelper.Scale(scale, 45);
            int paddingRight = WinFormsDpiHelper.Scale(scale, 50);
            int paddingTop = WinFormsDpiHelper.Scale(scale, 35);
            int paddingBottom = WinFormsDpiHelper.Scale(scale, 65);

            int chartWidth = this.Width - paddingLeft - paddingRight;
            int chartHeight = this.Height - paddingTop - paddingBottom;

            // If the plot area after padding is 20 pixels or less in either direction, nothing is
            // drawn at all, not even the title.
            if (chartWidth <= 20 || chartHeight <= 20)
            {
                return;
            }

            // Header Title
            using (var titleFont = new Font("Segoe UI", 10f, FontStyle.Bold))
            {
                using (var titleBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
                {
                    // Falls back to the short title when the control is narrower than the scaled
                    // 385 pixels, so the long text is not clipped.
                    string titleText = (this.Width >= WinFormsDpiHelper.Scale(scale, 385))
                        ? "80/20 Pareto Curve (Task Count vs Cumulative %)"
                        : "80/20 Pareto Curve";
                    g.DrawString(titleText, titleFont, titleBrush, paddingLeft, WinFormsDpiHelper.ScaleF(scale, 10f));
                }
            }

            using (var gridPen = new Pen(Color.FromArgb(241, 245, 249), WinFormsDpiHelper.ScaleF(scale, 1f)))
            using (var dashedPen = new Pen(Color.FromArgb(239, 68, 68), WinFormsDpiHelper.ScaleF(scale, 1.5f)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            using (var labelFont = new Font("Segoe UI", 7.5f))
            using (var rightLabelBrush = new SolidBrush(Color.FromArgb(100, 116, 139)))
            using (var dangerBrush = new SolidBrush(Color.FromArgb(220, 38, 38)))
            {
                float xOffsetRight = WinFormsDpiHelper.ScaleF(scale, 6f);
                float xOffsetCutoff = WinFormsDpiHelper.ScaleF(scale, 14f);
                float yOffsetLabel = WinFormsDpiHelper.ScaleF(scale, 6f);

                // Draw horizontal grid lines (0%, 20%, 40%, 60%, 80%, 100%)
                for (int pct = 0; pct <= 100; pct += 20)
                {
                    // Maps a percentage to a pixel row with 0% at the bottom. For example, with
                    // paddingTop 35 and chartHeight 200, pct 80 gives 35 + (int)(200 × 0.2) = 75.
                    int y = paddingTop + (int)(chartHeight * (1.0 - pct / 100.0));
                    if (pct == 80)
                    {
                        g.DrawLine(dashedPen, paddingLeft, y, paddingLeft + chartWidth, y);
                        // The caption is drawn in red just above the dashed line, raised by
                        // xOffsetCutoff.
                        g.DrawString("80% Vital Few Cutoff", labelFont, dangerBrush, paddingLeft + xOffsetRight, y - xOffsetCutoff);
                    }
                    else
                    {
                        g.DrawLine(gridPen, paddingLeft, y, paddingLeft + chartWidth, y);
                    }
                    // Axis labels sit in the right padding, just past the plot edge, and are
                    // raised by yOffsetLabel so they line up with their grid line.
                    g.DrawString($"{pct}%", labelFont, rightLabelBrush, paddingLeft + chartWidth + xOffsetRight, y - yOffsetLabel);
                }
            }

            // The grid is drawn before this check, so an empty chart still shows the title, the
            // axes and the 80% line behind the notice.
            if (_categories.Count == 0)
            {
                using (var emptyFont = new Font("Segoe UI", 9.5f, FontStyle.Italic))
                using (var emptyBrush = new SolidBrush(Color.FromArgb(148, 163, 184)))
                {
                    g.DrawString(
                        "No delayed tasks recorded for this project.",
                        emptyFont,
                        emptyBrush,
                        paddingLeft + WinFormsDpiHelper.ScaleF(scale, 40f),
                        paddingTop + chartHeight / 2f - WinFormsDpiHelper.ScaleF(scale, 10f));
                }
                return;
            }

            // The list is known to be non-empty at this point; Enumerable.Max would throw on an
            // empty sequence.
            int maxCount = System.Linq.Enumerable.Max(_categories, c => c.Count);
            // If every Count is zero or negative, a floor of 1 makes the division below give
            // zero-height bars instead of a non-finite height.
            if (maxCount < 1)
            {
                maxCount = 1;
            }

            int barCount = _categories.Count;
            float barSpacing = (float)chartWidth / barCount;
            // Each bar takes 65% of its slot, but never less than 16 scaled pixels. For example,
            // chartWidth 300 with 4 categories gives a 75-pixel slot and a 48.75-pixel bar,
            // centred with 13.125 pixels on each side.
            float barWidth = Math.Max(WinFormsDpiHelper.ScaleF(scale, 16f), barSpacing * 0.65f);
            List<PointF> cumulativePoints = new List<PointF>();

            float textYOffset = WinFormsDpiHelper.ScaleF(scale, 14f);
            float textXOffset = WinFormsDpiHelper.ScaleF(scale, 6f);

            for (int i = 0; i < barCount; i++)
            {
                var item = _categories[i];

                // Calculate height of the bar relative to max task count
                float barHeight = ((float)item.Count / maxCount) * (chartHeight * 0.90f);
                float x = paddingLeft + (i * barSpacing) + (barSpacing - barWidth) / 2.0f;
                float y = paddingTop + chartHeight - barHeight;

                // Draw Delay Bar (Vital Few = Red, Trivial Many = Slate)
                bool isVital = item.IsVitalFew;
                var barColor = isVital ? Color.FromArgb(239, 68, 68) : Color.FromArgb(148, 163, 184);
                using (var barBrush = new SolidBrush(barColor))
                {
                    g.FillRectangle(barBrush, x, y, barWidth, barHeight);
                }

                // Total Count above top of bar
                using (var countFont = new Font("Segoe UI", 8, FontStyle.Bold))
                using (var countBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
                {
                    string countText = item.Count.ToString();
                    var size = g.MeasureString(countText, countFont);
                    g.DrawString(countText, countFont, countBrush, x + (barWidth - size.Width) / 2f, y - textYOffset);
                }

                // Category Label under X Axis
                using (var labelFont = new Font("Segoe UI", 7.5f))
                using (var labelBrush = new SolidBrush(Color.FromArgb(51, 65, 85)))
                {
                    string codeText = $"{item.Icon} {item.Code}";
                    var size = g.MeasureString(codeText, labelFont);
                    g.DrawString(codeText, labelFont, labelBrush, x + (barWidth - size.Width) / 2f, paddingTop + chartHeight + textXOffset);
                }

                // Cumulative Percentage Point
                float cumulativeY = paddingTop + (float)(chartHeight * (1.0 - item.CumulativePercentage / 100.0));
                float cumulativeX = x + barWidth / 2.0f;
                // Exactly one point is added per category, in order, so index i here matches
                // _categories[i] in the dot loop below.
                cumulativePoints.Add(new PointF(cumulativeX, cumulativeY));
            }

            // Draw cumulative percentage curve line (80/20 Pareto curve)
            if (cumulativePoints.Count > 1)
            {
                using (var linePen = new Pen(Color.FromArgb(2, 132, 199), WinFormsDpiHelper.ScaleF(scale, 2.5f)))
                {
                    g.DrawLines(linePen, cumulativePoints.ToArray());
                }
            }

            float pointSize = WinFormsDpiHelper.ScaleF(scale, 5f);
            float pointDiameter = pointSize * 2.0f;
            float whiteDotSize = WinFormsDpiHelper.ScaleF(scale, 2f);
            float whiteDotDiameter = whiteDotSize * 2.0f;
            float percentXOffset = WinFormsDpiHelper.ScaleF(scale, 10f);
            float percentYOffset = WinFormsDpiHelper.ScaleF(scale, 16f);

            // Draw points on the cumulative percentage line
            using (var pointBrush = new SolidBrush(Color.FromArgb(2, 132, 199)))
            using (var whiteBrush = new SolidBrush(Color.White))
            {
                using (var percentFont = new Font("Segoe UI", 7.5f, FontStyle.Bold))
                {
                    for (int i = 0; i < cumulativePoints.Count; i++)
                    {
                        var pt = cumulativePoints[i];
                        // A filled dot of radius pointSize is drawn first, then a smaller white
                        // dot on top of it, which makes a ring centred on the point.
                        g.FillEllipse(pointBrush, pt.X - pointSize, pt.Y - pointSize, pointDiameter, pointDiameter);
                        g.FillEllipse(whiteBrush, pt.X - whiteDotSize, pt.Y - whiteDotSize, whiteDotDiameter, whiteDotDiameter);

                        // Draw percentage text above point
                        var item = _categories[i];
                        // F0 rounds to whole percent, so 79.6 shows as "80%".
                        string percentText = $"{item.CumulativePercentage:F0}%";
                        g.DrawString(percentText, percentFont, pointBrush, pt.X - percentXOffset, pt.Y - percentYOffset);
                    }
                }
            }
        }
    }
}
