// Stand-in renderer for System.Windows.Forms.DataVisualization.Charting (not the framework's chart
// library): the chart elements, collections and enums the EVTAREL Scheduler's S-curve uses. Chart.cs
// draws them with GDI+.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum AntiAliasingStyles { None = 0, Text = 1, Graphics = 2, All = 3 }

    public enum TextAntiAliasingQuality { Normal, High }

    /// <summary>
    /// Only four dash styles exist here, numbered from zero with Dash first. The library's enum
    /// also has NotSet and DashDotDot and starts at NotSet, so integer casts give different
    /// members.
    /// </summary>
    public enum ChartDashStyle { Dash, DashDot, Dot, Solid }

    public enum ChartValueType { Auto, Double, DateTime }

    public enum Docking { Top }

    [Flags]
    public enum LabelAlignmentStyles { Top = 1, Bottom = 2, TopLeft = 16, TopRight = 32, BottomLeft = 64, BottomRight = 128 }

    public enum LabelMarkStyle { None }

    public enum MarkerStyle { None, Square, Circle, Diamond, Triangle }

    public enum SeriesChartType { Line, Spline }

    internal enum ChartElementType { Nothing, PlottingArea, DataPoint, LegendItem }

    /// <summary>A chart element with a name, found by FindByName in its collection.</summary>
    public abstract class ChartNamedElement
    {
        protected ChartNamedElement(string name)
        {
            Name = name ?? string.Empty;
        }

        public virtual string Name { get; set; }
    }

    public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        internal Chart Owner;

        public T FindByName(string name) => this.FirstOrDefault(e => e.Name == name);

        protected override void InsertItem(int index, T item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (FindByName(item.Name) != null) throw new ArgumentException("An element named " + item.Name + " is already in the collection.");
            base.InsertItem(index, item);
            if (item is ChartArea area) area.Chart = Owner;
            Owner?.Invalidate();
        }
    }

    public class ChartAreaCollection : ChartNamedElementCollection<ChartArea> { }

    public class SeriesCollection : ChartNamedElementCollection<Series> { }

    public class LegendCollection : ChartNamedElementCollection<Legend> { }

    /// <summary>A position in percent of the chart (or, for an inner plot, of its chart area).</summary>
    public class ElementPosition
    {
        public bool Auto { get; set; } = true;
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public class ChartArea : ChartNamedElement
    {
        public ChartArea(string name) : base(name)
        {
            AxisX = new Axis(this, true);
            AxisY = new Axis(this, false);
        }

        internal Chart Chart;

        public Color BackColor { get; set; } = Color.Transparent;
        public Axis AxisX { get; }
        public Axis AxisY { get; }
        public ElementPosition Position { get; } = new ElementPosition();

        /// <summary>The plot inside the area, in percent of the area; filled in by the last layout.</summary>
        public ElementPosition InnerPlotPosition { get; } = new ElementPosition();

        /// <summary>The plot rectangle in chart pixels from the last layout.</summary>
        internal RectangleF PlotRect;
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public Color LineColor { get; set; } = Color.Black;
    }

    public class TickMark : Grid { }

    public class LabelStyle
    {
        public int Angle { get; set; }
        public bool Enabled { get; set; } = true;
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
        public string Format { get; set; } = string.Empty;
        public bool IsEndLabelVisible { get; set; } = true;
    }

    public class StripLine
    {
        public double IntervalOffset { get; set; }
        public double StripWidth { get; set; }
        public Color BorderColor { get; set; } = Color.Empty;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public int BorderWidth { get; set; } = 1;
    }

    public class StripLinesCollection : Collection<StripLine> { }

    public class CustomLabel
    {
        public CustomLabel(double fromPosition, double toPosition, string text, int labelRow, LabelMarkStyle markStyle)
        {
            FromPosition = fromPosition;
            ToPosition = toPosition;
            Text = text;
            RowIndex = labelRow;
            LabelMark = markStyle;
        }

        /// <summary>
        /// These are internal and read-only here. The library's CustomLabel exposes FromPosition,
        /// ToPosition, Text, RowIndex and LabelMark as public settable properties.
        /// </summary>
        internal double FromPosition { get; }
        internal double ToPosition { get; }
        internal string Text { get; }
        internal int RowIndex { get; }
        internal LabelMarkStyle LabelMark { get; }
    }

    public class CustomLabelsCollection : Collection<CustomLabel> { }

    public class Axis
    {
        private readonly ChartArea _area;
        internal readonly bool IsX;

        internal Axis(ChartArea area, bool isX)
        {
            _area = area;
            IsX = isX;
        }

        public string Title { get; set; } = string.Empty;
        public Font TitleFont { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
        /// <summary>NaN means "from the data".</summary>
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        /// <summary>0 means "chosen from the range".</summary>
        public double Interval { get; set; }
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public bool IsLabelAutoFit { get; set; } = true;
        public bool IsMarginVisible { get; set; } = true;
        public Color LineColor { get; set; } = Color.Black;
        public Grid MajorGrid { get; } = new Grid { LineColor = Color.LightGray };
        public Grid MinorGrid { get; } = new Grid { Enabled = false };
        public TickMark MajorTickMark { get; } = new TickMark();
        public TickMark MinorTickMark { get; } = new TickMark { Enabled = false };
        public StripLinesCollection StripLines { get; } = new StripLinesCollection();
        public CustomLabelsCollection CustomLabels { get; } = new CustomLabelsCollection();

        /// <summary>The range in use at the last layout (the set one, or the data's).</summary>
        internal double ViewMin = 0, ViewMax = 1;

        /// <summary>The pixel (chart client coordinates) of an axis value, from the current layout.</summary>
        public double ValueToPixelPosition(double axisValue)
        {
            _area.Chart?.EnsureLayout();
            var r = _area.PlotRect;
            double span = ViewMax - ViewMin;
            if (span <= 0) span = 1;
            double f = (axisValue - ViewMin) / span;
            return IsX ? r.Left + f * r.Width : r.Bottom - f * r.Height;
        }

        internal string FormatValue(double v, ChartValueType type)
        {
            if (type == ChartValueType.DateTime)
            {
                var d = DateTime.FromOADate(v);
                return string.IsNullOrEmpty(LabelStyle.Format) ? d.ToShortDateString() : d.ToString(LabelStyle.Format);
            }
            return string.IsNullOrEmpty(LabelStyle.Format) ? v.ToString("G") : v.ToString(LabelStyle.Format);
        }
    }

    public class Legend : ChartNamedElement
    {
        public Legend(string name) : base(name) { }

        public StringAlignment Alignment { get; set; } = StringAlignment.Near;
        public Color BackColor { get; set; } = Color.Transparent;
        public Color BorderColor { get; set; } = Color.Transparent;
        /// <summary>
        /// Only Top exists in this stub's Docking enum. The library's Legend.Docking also offers
        /// Right, Bottom and Left, and defaults to Right.
        /// </summary>
        public Docking Docking { get; set; } = Docking.Top;
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
        public bool IsDockedInsideChartArea { get; set; } = true;
        public int ItemColumnSpacing { get; set; } = 50;
    }

    public class SmartLabelStyle
    {
        public bool Enabled { get; set; } = true;
        public LabelAlignmentStyles MovingDirection { get; set; } = LabelAlignmentStyles.Top | LabelAlignmentStyles.Bottom;
    }

    /// <summary>What a series and each of its points can set for itself; a point falls back to its series.</summary>
    public class DataPointCustomProperties : ChartNamedElement
    {
        private readonly Dictionary<string, string> _custom = new Dictionary<string, string>();
        internal DataPointCustomProperties Parent;
        private ChartDashStyle? _borderDashStyle;
        private int? _borderWidth;
        private Color? _color;
        private Font _font;
        private Color? _labelForeColor;
        private Color? _markerColor;
        private int? _markerSize;
        private MarkerStyle? _markerStyle;

        protected DataPointCustomProperties(string name) : base(name) { }

        public ChartDashStyle BorderDashStyle { get => _borderDashStyle ?? Parent?.BorderDashStyle ?? ChartDashStyle.Solid; set => _borderDashStyle = value; }
        public int BorderWidth { get => _borderWidth ?? Parent?.BorderWidth ?? 1; set => _borderWidth = value; }
        public Color Color { get => _color ?? Parent?.Color ?? Color.Empty; set => _color = value; }
        public Font Font { get => _font ?? Parent?.Font ?? new Font(FontFamily.GenericSansSerif, 8f); set => _font = value; }
        /// <summary>
        /// Label, LegendToolTip and ToolTip are plain per-object values here, so a point does not
        /// fall back to its series' Label as it does in the library.
        /// </summary>
        public string Label { get; set; } = string.Empty;
        public Color LabelForeColor { get => _labelForeColor ?? Parent?.LabelForeColor ?? Color.Black; set => _labelForeColor = value; }
        public string LegendToolTip { get; set; } = string.Empty;
        public Color MarkerColor { get => _markerColor ?? Parent?.MarkerColor ?? Color.Empty; set => _markerColor = value; }
        public int MarkerSize { get => _markerSize ?? Parent?.MarkerSize ?? 5; set => _markerSize = value; }
        public MarkerStyle MarkerStyle { get => _markerStyle ?? Parent?.MarkerStyle ?? MarkerStyle.None; set => _markerStyle = value; }
        public string ToolTip { get; set; } = string.Empty;

        /// <summary>Named custom properties such as "LineTension".</summary>
        public string this[string name]
        {
            get => _custom.TryGetValue(name, out var v) ? v : Parent?[name];
            set => _custom[name] = value;
        }
    }

    public class DataPoint : DataPointCustomProperties
    {
        internal DataPoint() : base(string.Empty) { }

        internal DataPoint(double xValue, double yValue) : base(string.Empty)
        {
            XValue = xValue;
            YValues = new[] { yValue };
        }

        /// <summary>
        /// The point constructors and XValue are internal here, while the library's DataPoint makes
        /// them public.
        /// </summary>
        internal double XValue { get; set; }
        public double[] YValues { get; set; } = { 0d };
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Series _series;

        internal DataPointCollection(Series series)
        {
            _series = series;
        }

        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue));
            return Count - 1;
        }

        /// <summary>Adds a point; DateTime values become OLE automation dates, as on a date axis.</summary>
        public int AddXY(object xValue, params object[] yValue)
        {
            var point = new DataPoint { XValue = ToDouble(xValue), YValues = (yValue ?? new object[0]).Select(ToDouble).DefaultIfEmpty(0d).ToArray() };
            Add(point);
            return Count - 1;
        }

        protected override void InsertItem(int index, DataPoint item)
        {
            item.Parent = _series;
            base.InsertItem(index, item);
        }

        private static double ToDouble(object value)
        {
            if (value is DateTime d) return d.ToOADate();
            return Convert.ToDouble(value, Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class Series : DataPointCustomProperties
    {
        public Series(string name) : base(name)
        {
            Points = new DataPointCollection(this);
        }

        public string ChartArea { get; set; } = string.Empty;
        /// <summary>
        /// A new Series defaults to Line here. In the library it starts as Column, and
        /// SeriesChartType numbers Line after Point, FastPoint and Bubble.
        /// </summary>
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Line;
        public string Legend { get; set; } = string.Empty;
        public DataPointCollection Points { get; }
        public SmartLabelStyle SmartLabelStyle { get; } = new SmartLabelStyle();
        public ChartValueType XValueType { get; set; } = ChartValueType.Auto;
        public ChartValueType YValueType { get; set; } = ChartValueType.Auto;
    }

    public class ChartPaintEventArgs : EventArgs
    {
        internal ChartPaintEventArgs(object element)
        {
            ChartElement = element;
        }

        public object ChartElement { get; }
    }

    /// <summary>What lies under the mouse (for tooltips).</summary>
    internal class HitTestResult
    {
        internal ChartElementType ChartElementType;
        internal Series Series;
        internal int PointIndex = -1;
    }
}
