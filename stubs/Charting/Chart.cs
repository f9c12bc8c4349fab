// Stand-in renderer for System.Windows.Forms.DataVisualization.Charting (not the framework's chart
// library): a WinForms control that lays out its legend and chart areas and draws, with GDI+, the
// axes (titles, labels, custom labels, grid, strip lines) and line/spline series with markers and
// point labels. Point and legend tooltips show on hover.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Every legend is laid out as wrapping rows across the top of the control, whatever its
    /// settings. The library's Legend docks by its Docking property, which is Right by default.
    /// </summary>
    public class Chart : Control
    {
        private static readonly Color[] Palette =
        {
            Color.FromArgb(65, 140, 240), Color.FromArgb(252, 180, 65), Color.FromArgb(224, 64, 10),
            Color.FromArgb(5, 100, 146), Color.FromArgb(191, 191, 191), Color.FromArgb(26, 59, 105),
        };

        private readonly List<Tuple<RectangleF, Series>> _legendItems = new List<Tuple<RectangleF, Series>>();
        private readonly List<Tuple<PointF, Series, int>> _pointSpots = new List<Tuple<PointF, Series, int>>();
        private readonly ToolTip _toolTip = new ToolTip();
        private string _shownTip;
        private Size _layoutSize;
        private bool _inLayout;

        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            ChartAreas.Owner = this;
            Series.Owner = this;
            Legends.Owner = this;
            BackColor = Color.White;
        }

        public ChartAreaCollection ChartAreas { get; } = new ChartAreaCollection();
        public SeriesCollection Series { get; } = new SeriesCollection();
        public LegendCollection Legends { get; } = new LegendCollection();
        public AntiAliasingStyles AntiAliasing { get; set; } = AntiAliasingStyles.All;
        public TextAntiAliasingQuality TextAntiAliasingQuality { get; set; } = TextAntiAliasingQuality.High;

        /// <summary>Raised after each chart area is drawn (ChartElement is the area), then once for the chart.</summary>
        public event EventHandler<ChartPaintEventArgs> PostPaint;

        /// <summary>
        /// Only four results come back here: a legend item, a data point within the marker box (at
        /// least 5 pixels), the plotting area, or Nothing. The library's HitTest also reports axes,
        /// axis labels, gridlines and other elements, and it is public rather than internal.
        /// </summary>
        internal HitTestResult HitTest(int x, int y)
        {
            EnsureLayout();
            var p = new PointF(x, y);
            foreach (var item in _legendItems)
            {
                if (item.Item1.Contains(p)) return new HitTestResult { ChartElementType = ChartElementType.LegendItem, Series = item.Item2 };
            }
            foreach (var spot in _pointSpots)
            {
                float r = Math.Max(5, spot.Item2.Points[spot.Item3].MarkerSize);
                if (Math.Abs(spot.Item1.X - x) <= r && Math.Abs(spot.Item1.Y - y) <= r)
                    return new HitTestResult { ChartElementType = ChartElementType.DataPoint, Series = spot.Item2, PointIndex = spot.Item3 };
            }
            foreach (var area in ChartAreas)
            {
                if (area.PlotRect.Contains(p)) return new HitTestResult { ChartElementType = ChartElementType.PlottingArea };
            }
            return new HitTestResult { ChartElementType = ChartElementType.Nothing };
        }

        /// <summary>Lays out areas and legend for the current size when no paint has done it yet.</summary>
        internal void EnsureLayout()
        {
            if (_inLayout || (_layoutSize == ClientSize && ChartAreas.All(a => a.PlotRect.Width > 0))) return;
            using (var bmp = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height)))
            using (var g = Graphics.FromImage(bmp))
            {
                Render(g, false);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Render(e.Graphics, true);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var hit = HitTest(e.X, e.Y);
            string tip = hit.ChartElementType == ChartElementType.DataPoint ? hit.Series.Points[hit.PointIndex].ToolTip
                : hit.ChartElementType == ChartElementType.LegendItem ? hit.Series.LegendToolTip : null;
            if (string.IsNullOrEmpty(tip))
            {
                if (_shownTip != null) _toolTip.Hide(this);
                _shownTip = null;
            }
            else if (tip != _shownTip)
            {
                _shownTip = tip;
                _toolTip.Show(tip, this, e.X + 12, e.Y + 12);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _toolTip.Hide(this);
            _shownTip = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _toolTip.Dispose();
            base.Dispose(disposing);
        }

        private void Render(Graphics g, bool draw)
        {
            _inLayout = true;
            try
            {
                RenderAll(g, draw);
            }
            finally
            {
                _inLayout = false;
            }
        }

        private void RenderAll(Graphics g, bool draw)
        {
            _layoutSize = ClientSize;
            _legendItems.Clear();
            _pointSpots.Clear();
            var client = new RectangleF(0, 0, ClientSize.Width, ClientSize.Height);
            if (client.Width < 2 || client.Height < 2) return;
            if (draw)
            {
                g.SmoothingMode = (AntiAliasing & AntiAliasingStyles.Graphics) != 0 ? SmoothingMode.AntiAlias : SmoothingMode.None;
                g.TextRenderingHint = (AntiAliasing & AntiAliasingStyles.Text) != 0 && TextAntiAliasingQuality != TextAntiAliasingQuality.Normal
                    ? TextRenderingHint.AntiAlias : TextRenderingHint.SystemDefault;
                using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, client);
            }

            float legendHeight = 0;
            // Legends are stacked one under another from the top, and the chart areas share only
            // the height left below them.
            foreach (var legend in Legends)
            {
                legendHeight += LayoutLegend(g, legend, client.Width, legendHeight, draw);
            }

            int areaIndex = 0;
            foreach (var area in ChartAreas)
            {
                RectangleF areaRect;
                if (area.Position.Auto)
                {
                    float h = (client.Height - legendHeight) / Math.Max(1, ChartAreas.Count);
                    areaRect = new RectangleF(0, legendHeight + areaIndex * h, client.Width, h);
                }
                else
                {
                    areaRect = new RectangleF(client.Width * area.Position.X / 100f, client.Height * area.Position.Y / 100f,
                        client.Width * area.Position.Width / 100f, client.Height * area.Position.Height / 100f);
                }
                RenderArea(g, area, areaRect, draw);
                areaIndex++;
                if (draw) PostPaint?.Invoke(this, new ChartPaintEventArgs(area));
            }
            if (draw) PostPaint?.Invoke(this, new ChartPaintEventArgs(this));
        }

        private IEnumerable<Series> SeriesOf(ChartArea area)
        {
            return Series.Where(s => (s.ChartArea == area.Name || (string.IsNullOrEmpty(s.ChartArea) && ReferenceEquals(area, ChartAreas[0]))));
        }

        private Color ColorOf(Series s)
        {
            return s.Color.IsEmpty ? Palette[Math.Max(0, Series.IndexOf(s)) % Palette.Length] : s.Color;
        }

        /// <summary>One row (wrapping) of legend items along the top; returns the height used.</summary>
        private float LayoutLegend(Graphics g, Legend legend, float width, float top, bool draw)
        {
            var items = Series.Where(s => s.Legend == legend.Name || (string.IsNullOrEmpty(s.Legend) && ReferenceEquals(legend, Legends[0]))).ToList();
            if (items.Count == 0) return 0;
            const float sample = 28, gap = 4, pad = 6;
            float spacing = Math.Max(8, legend.ItemColumnSpacing / 2f);
            var sizes = items.Select(s => g.MeasureString(s.Name, legend.Font)).ToList();
            float rowHeight = Math.Max(14, sizes.Max(s => s.Height)) + 4;
            var rows = new List<List<int>> { new List<int>() };
            float x = 0;
            for (int i = 0; i < items.Count; i++)
            {
                float w = sample + gap + sizes[i].Width;
                if (x > 0 && x + w > width - 2 * pad) { rows.Add(new List<int>()); x = 0; }
                rows[rows.Count - 1].Add(i);
                x += w + spacing;
            }
            float y = top + pad;
            foreach (var row in rows)
            {
                float rowWidth = row.Sum(i => sample + gap + sizes[i].Width) + spacing * (row.Count - 1);
                float left = legend.Alignment == StringAlignment.Center ? (width - rowWidth) / 2f
                    : legend.Alignment == StringAlignment.Far ? width - pad - rowWidth : pad;
                foreach (int i in row)
                {
                    var s = items[i];
                    var rect = new RectangleF(left, y, sample + gap + sizes[i].Width, rowHeight);
                    _legendItems.Add(Tuple.Create(rect, s));
                    if (draw)
                    {
                        float cy = y + rowHeight / 2f;
                        using (var pen = MakePen(ColorOf(s), Math.Min(3, s.BorderWidth), s.BorderDashStyle))
                            g.DrawLine(pen, left, cy, left + sample, cy);
                        DrawMarker(g, s.MarkerStyle, s.MarkerColor.IsEmpty ? ColorOf(s) : s.MarkerColor, Math.Min(7, Math.Max(4, s.MarkerSize)), new PointF(left + sample / 2f, cy));
                        // Legend text is black or a fixed dark grey, depending only on whether
                        // ForeColor is empty. The library takes the colour from Legend.ForeColor.
                        using (var brush = new SolidBrush(ForeColor.IsEmpty ? Color.Black : Color.FromArgb(40, 40, 40)))
                            g.DrawString(s.Name, legend.Font, brush, left + sample + gap, y + (rowHeight - sizes[i].Height) / 2f);
                    }
                    left += rect.Width + spacing;
                }
                y += rowHeight;
            }
            return y - top + pad / 2f;
        }

        private void RenderArea(Graphics g, ChartArea area, RectangleF areaRect, bool draw)
        {
            var series = SeriesOf(area).ToList();
            var ax = area.AxisX;
            var ay = area.AxisY;

            // Ranges: the set minimum/maximum, else the data's.
            var xs = series.SelectMany(s => s.Points).Select(p => p.XValue).ToList();
            var ys = series.SelectMany(s => s.Points).Select(p => p.YValues.Length > 0 ? p.YValues[0] : 0).ToList();
            ax.ViewMin = !double.IsNaN(ax.Minimum) ? ax.Minimum : xs.Count > 0 ? xs.Min() : 0;
            ax.ViewMax = !double.IsNaN(ax.Maximum) ? ax.Maximum : xs.Count > 0 ? xs.Max() : 1;
            ay.ViewMin = !double.IsNaN(ay.Minimum) ? ay.Minimum : Math.Min(0, ys.Count > 0 ? ys.Min() : 0);
            ay.ViewMax = !double.IsNaN(ay.Maximum) ? ay.Maximum : ys.Count > 0 ? NiceCeiling(ys.Max()) : 1;
            if (ax.ViewMax <= ax.ViewMin) ax.ViewMax = ax.ViewMin + 1;
            if (ay.ViewMax <= ay.ViewMin) ay.ViewMax = ay.ViewMin + 1;
            var xType = series.Select(s => s.XValueType).FirstOrDefault();

            // Margins for the Y labels and title on the left, the X labels and title below.
            var yLabels = YLabelValues(ay).Select(v => ay.FormatValue(v, ChartValueType.Double)).ToList();
            float yLabelWidth = ay.LabelStyle.Enabled && yLabels.Count > 0 ? yLabels.Max(t => g.MeasureString(t, ay.LabelStyle.Font).Width) : 0;
            float yTitle = string.IsNullOrEmpty(ay.Title) ? 0 : g.MeasureString(ay.Title, ay.TitleFont).Height;
            var xLabels = XLabels(ax, xType);
            float xLabelExtent = 0;
            if (ax.LabelStyle.Enabled && xLabels.Count > 0)
            {
                var longest = xLabels.Select(l => g.MeasureString(l.Item2, ax.LabelStyle.Font)).OrderByDescending(s => s.Width).First();
                double rad = Math.Abs(ax.LabelStyle.Angle) * Math.PI / 180;
                xLabelExtent = (float)(longest.Width * Math.Sin(rad) + longest.Height * Math.Cos(rad));
            }
            float xTitle = string.IsNullOrEmpty(ax.Title) ? 0 : g.MeasureString(ax.Title, ax.TitleFont).Height;
            var plot = new RectangleF(
                areaRect.Left + 6 + yTitle + yLabelWidth + 4,
                areaRect.Top + 8,
                0, 0);
            plot.Width = Math.Max(10, areaRect.Right - 12 - plot.Left);
            plot.Height = Math.Max(10, areaRect.Bottom - 6 - xTitle - xLabelExtent - 6 - plot.Top);
            area.PlotRect = plot;
            area.InnerPlotPosition.X = areaRect.Width > 0 ? (plot.Left - areaRect.Left) * 100f / areaRect.Width : 0;
            area.InnerPlotPosition.Y = areaRect.Height > 0 ? (plot.Top - areaRect.Top) * 100f / areaRect.Height : 0;
            area.InnerPlotPosition.Width = areaRect.Width > 0 ? plot.Width * 100f / areaRect.Width : 0;
            area.InnerPlotPosition.Height = areaRect.Height > 0 ? plot.Height * 100f / areaRect.Height : 0;

            // Point positions (also kept for hit testing and tooltips).
            var positions = series.ToDictionary(s => s, s => s.Points.Select(p => new PointF(
                (float)ax.ValueToPixelPosition(p.XValue), (float)ay.ValueToPixelPosition(p.YValues.Length > 0 ? p.YValues[0] : 0))).ToList());
            foreach (var s in series)
            {
                for (int i = 0; i < s.Points.Count; i++) _pointSpots.Add(Tuple.Create(positions[s][i], s, i));
            }
            if (!draw) return;

            if (area.BackColor.A > 0)
                using (var b = new SolidBrush(area.BackColor)) g.FillRectangle(b, plot);

            // Y grid and labels.
            foreach (var v in YLabelValues(ay))
            {
                float y = (float)ay.ValueToPixelPosition(v);
                if (ay.MajorGrid.Enabled && ay.MajorGrid.LineColor.A > 0)
                    using (var pen = new Pen(ay.MajorGrid.LineColor)) g.DrawLine(pen, plot.Left, y, plot.Right, y);
                if (ay.LabelStyle.Enabled)
                {
                    string text = ay.FormatValue(v, ChartValueType.Double);
                    var size = g.MeasureString(text, ay.LabelStyle.Font);
                    // Y labels use a fixed dark grey here, unlike the library, which uses the axis
                    // LabelStyle.ForeColor.
                    using (var b = new SolidBrush(Color.FromArgb(60, 60, 60))) g.DrawString(text, ay.LabelStyle.Font, b, plot.Left - 4 - size.Width, y - size.Height / 2f);
                }
            }

            // X grid, labels and strip lines.
            foreach (var label in xLabels)
            {
                float x = (float)ax.ValueToPixelPosition(label.Item1);
                if (x < plot.Left - 1 || x > plot.Right + 1) continue;
                if (ax.MajorGrid.Enabled && ax.MajorGrid.LineColor.A > 0 && ax.CustomLabels.Count == 0)
                    using (var pen = new Pen(ax.MajorGrid.LineColor)) g.DrawLine(pen, x, plot.Top, x, plot.Bottom);
                if (ax.LabelStyle.Enabled && !string.IsNullOrEmpty(label.Item2))
                    DrawRotated(g, label.Item2, ax.LabelStyle.Font, x, plot.Bottom + 4, ax.LabelStyle.Angle);
            }
            // Each strip line is drawn once at IntervalOffset, and only when BorderColor is not
            // transparent. Its fill is BorderColor at alpha 40. The library repeats a strip by its
            // Interval and fills it with BackColor.
            foreach (var strip in ax.StripLines)
            {
                float x = (float)ax.ValueToPixelPosition(strip.IntervalOffset);
                if (x < plot.Left - 1 || x > plot.Right + 1 || strip.BorderColor.A == 0) continue;
                if (strip.StripWidth > 0)
                {
                    float x2 = (float)ax.ValueToPixelPosition(strip.IntervalOffset + strip.StripWidth);
                    using (var b = new SolidBrush(Color.FromArgb(40, strip.BorderColor))) g.FillRectangle(b, Math.Min(x, x2), plot.Top, Math.Abs(x2 - x), plot.Height);
                }
                using (var pen = MakePen(strip.BorderColor, strip.BorderWidth, strip.BorderDashStyle)) g.DrawLine(pen, x, plot.Top, x, plot.Bottom);
            }

            // Axis lines and titles.
            using (var pen = new Pen(ay.LineColor)) g.DrawLine(pen, plot.Left, plot.Top, plot.Left, plot.Bottom);
            using (var pen = new Pen(ax.LineColor)) g.DrawLine(pen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            using (var b = new SolidBrush(Color.FromArgb(60, 60, 60)))
            {
                if (xTitle > 0)
                {
                    var size = g.MeasureString(ax.Title, ax.TitleFont);
                    g.DrawString(ax.Title, ax.TitleFont, b, plot.Left + (plot.Width - size.Width) / 2f, areaRect.Bottom - 6 - size.Height);
                }
                if (yTitle > 0)
                {
                    var size = g.MeasureString(ay.Title, ay.TitleFont);
                    var state = g.Save();
                    g.TranslateTransform(areaRect.Left + 4, plot.Top + (plot.Height + size.Width) / 2f);
                    g.RotateTransform(-90);
                    g.DrawString(ay.Title, ay.TitleFont, b, 0, 0);
                    g.Restore(state);
                }
            }

            // Series: lines, markers, labels (clipped to the plot, labels may overhang a little).
            var clip = g.Clip;
            g.SetClip(RectangleF.Inflate(plot, 2, 2));
            foreach (var s in series)
            {
                var pts = positions[s];
                if (pts.Count > 1)
                {
                    using (var pen = MakePen(ColorOf(s), s.BorderWidth, s.BorderDashStyle))
                    {
                        float tension;
                        // Every chart type other than Spline is drawn here as a straight polyline,
                        // including types such as Column, Bar and Area, which the library draws as
                        // such. Column is the library's default ChartType.
                        if (s.ChartType == SeriesChartType.Spline && pts.Count > 2)
                            g.DrawCurve(pen, pts.ToArray(), float.TryParse(s["LineTension"], Globalization.NumberStyles.Float, Globalization.CultureInfo.InvariantCulture, out tension) ? tension : 0.5f);
                        else
                            g.DrawLines(pen, pts.ToArray());
                    }
                }
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = s.Points[i];
                    var color = !p.MarkerColor.IsEmpty ? p.MarkerColor : ColorOf(s);
                    DrawMarker(g, p.MarkerStyle, color, p.MarkerSize, pts[i]);
                }
            }
            g.SetClip(RectangleF.Inflate(areaRect, 0, 0));
            foreach (var s in series)
            {
                bool below = (s.SmartLabelStyle.MovingDirection & (LabelAlignmentStyles.Bottom | LabelAlignmentStyles.BottomLeft | LabelAlignmentStyles.BottomRight)) != 0
                    && (s.SmartLabelStyle.MovingDirection & (LabelAlignmentStyles.Top | LabelAlignmentStyles.TopLeft | LabelAlignmentStyles.TopRight)) == 0;
                for (int i = 0; i < s.Points.Count; i++)
                {
                    var p = s.Points[i];
                    if (string.IsNullOrEmpty(p.Label)) continue;
                    var size = g.MeasureString(p.Label, p.Font);
                    float off = Math.Max(3, p.MarkerSize / 2f + 2);
                    float y = below ? positions[s][i].Y + off : positions[s][i].Y - off - size.Height;
                    using (var b = new SolidBrush(p.LabelForeColor)) g.DrawString(p.Label, p.Font, b, positions[s][i].X - size.Width / 2f, y);
                }
            }
            g.Clip = clip;
        }

        private static IEnumerable<double> YLabelValues(Axis ay)
        {
            double span = ay.ViewMax - ay.ViewMin;
            double step = ay.Interval > 0 ? ay.Interval : NiceStep(span / 8);
            for (double v = ay.ViewMin; v <= ay.ViewMax + step * 1e-6; v += step)
            {
                if (!ay.LabelStyle.IsEndLabelVisible && v + step > ay.ViewMax + step * 1e-6) break;
                yield return Math.Round(v, 10);
            }
        }

        /// <summary>X labels: the custom labels at the middle of their range, else evenly spaced values.</summary>
        private static List<Tuple<double, string>> XLabels(Axis ax, ChartValueType type)
        {
            if (ax.CustomLabels.Count > 0)
                return ax.CustomLabels.Select(c => Tuple.Create((c.FromPosition + c.ToPosition) / 2d, c.Text ?? string.Empty)).ToList();
            var list = new List<Tuple<double, string>>();
            double span = ax.ViewMax - ax.ViewMin;
            double step = ax.Interval > 0 ? ax.Interval : type == ChartValueType.DateTime ? Math.Max(1, Math.Ceiling(span / 12)) : NiceStep(span / 10);
            for (double v = ax.ViewMin; v <= ax.ViewMax + step * 1e-6; v += step)
            {
                list.Add(Tuple.Create(v, ax.FormatValue(v, type)));
            }
            return list;
        }

        private static double NiceStep(double raw)
        {
            if (raw <= 0) return 1;
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double n = raw / mag;
            return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10) * mag;
        }

        private static double NiceCeiling(double v)
        {
            if (v <= 0) return 1;
            double step = NiceStep(v / 5);
            return Math.Ceiling(v / step) * step;
        }

        private static void DrawRotated(Graphics g, string text, Font font, float x, float top, int angle)
        {
            var size = g.MeasureString(text, font);
            using (var b = new SolidBrush(Color.FromArgb(60, 60, 60)))
            {
                if (angle == 0)
                {
                    g.DrawString(text, font, b, x - size.Width / 2f, top);
                    return;
                }
                var state = g.Save();
                g.TranslateTransform(x, top);
                g.RotateTransform(angle);
                // Negative angles read upward: the text ends at the axis, centred on its tick.
                g.DrawString(text, font, b, angle < 0 ? -size.Width : 0, -size.Height / 2f);
                g.Restore(state);
            }
        }

        private static Pen MakePen(Color color, int width, ChartDashStyle dash)
        {
            var pen = new Pen(color, Math.Max(1, width));
            switch (dash)
            {
                case ChartDashStyle.Dash: pen.DashStyle = DashStyle.Dash; break;
                case ChartDashStyle.DashDot: pen.DashStyle = DashStyle.DashDot; break;
                case ChartDashStyle.Dot: pen.DashStyle = DashStyle.Dot; break;
            }
            return pen;
        }

        private static void DrawMarker(Graphics g, MarkerStyle style, Color color, int size, PointF c)
        {
            if (style == MarkerStyle.None || size <= 0) return;
            float h = size / 2f;
            using (var b = new SolidBrush(color))
            {
                // Only Square, Circle, Diamond and Triangle are drawn, and other styles such as
                // Cross or the stars draw nothing. The library draws every MarkerStyle.
                switch (style)
                {
                    case MarkerStyle.Square: g.FillRectangle(b, c.X - h, c.Y - h, size, size); break;
                    case MarkerStyle.Circle: g.FillEllipse(b, c.X - h, c.Y - h, size, size); break;
                    case MarkerStyle.Diamond: g.FillPolygon(b, new[] { new PointF(c.X, c.Y - h - 1), new PointF(c.X + h + 1, c.Y), new PointF(c.X, c.Y + h + 1), new PointF(c.X - h - 1, c.Y) }); break;
                    case MarkerStyle.Triangle: g.FillPolygon(b, new[] { new PointF(c.X, c.Y - h - 1), new PointF(c.X + h + 1, c.Y + h), new PointF(c.X - h - 1, c.Y + h) }); break;
                }
            }
        }
    }
}
