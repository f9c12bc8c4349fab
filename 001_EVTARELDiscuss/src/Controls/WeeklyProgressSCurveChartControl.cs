/*
 * Draws a project progress S-curve into a WPF canvas and answers mouse hover and clicks over it.
 * Callers push data through SetSeries and the display properties. Each change runs RebuildVisuals,
 * which asks the static BuildPlotModel to clip and extend the weeks into a plot model. It then
 * redraws grid, axes, bars, lines, markers and collision-checked labels, and keeps the model and
 * plot rectangle in fields. The mouse handlers read those fields to map a pointer position to a
 * week, so they always match the last drawing. RenderExecutiveCardToPngBytes builds an offscreen
 * card around a light-palette instance of the same control and encodes it as PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Earned Schedule S-Curve chart: planned and actual cumulative progress, optional weekly bars,
/// Status Date marker, SAC marker and estimated completion line.
/// </summary>
public sealed class WeeklyProgressSCurveChartControl : UserControl
{
    /// <summary>
    /// Below these sizes the control is treated as not laid out yet, and RebuildVisuals substitutes
    /// a default size.
    /// </summary>
    private const double MinRenderWidth = 40.0;
    private const double MinRenderHeight = 40.0;

    /// <summary>
    /// All visuals are built once in the constructor. The chart canvas is cleared and refilled on
    /// every rebuild, while the hover line, dots and tooltip on the overlay canvas are reused and
    /// only moved or hidden.
    /// </summary>
    private readonly Grid _rootGrid;
    private readonly Canvas _chartCanvas;
    private readonly Canvas _overlayCanvas;
    private readonly Line _hoverLine;
    private readonly Ellipse _hoverPlannedDot;
    private readonly Ellipse _hoverActualDot;
    private readonly Border _tooltipBorder;
    private readonly TextBlock _ttHeader;
    private readonly TextBlock _ttPlanned;
    private readonly TextBlock _ttActual;
    private readonly TextBlock _ttDelta;
    private readonly TextBlock _ttEcd;
    private readonly Border _hitSurface;

    // Internal test hook
    internal Canvas ChartCanvasForTests => _chartCanvas;

    /// <summary>
    /// Raw weeks as given to SetSeries, never null. BuildPlotModel derives a clipped, possibly
    /// extended copy from it on each rebuild, so this list itself is not changed.
    /// </summary>
    private IReadOnlyList<WeeklyProgressSCurvePoint> _sourcePoints = System.Array.Empty<WeeklyProgressSCurvePoint>();
    /// <summary>
    /// Status week as an index into the raw list. BuildPlotModel may clamp it or replace it with
    /// the last week that has an actual value.
    /// </summary>
    private int _statusWeekIndex;
    /// <summary>
    /// Index of the planned completion week in the raw list. A value of zero or less means the last
    /// week is used.
    /// </summary>
    private int _sacWeekIndex;
    private WeeklyProgressEstimatedCompletion? _ecd;
    private bool _isDelayedOverall;
    private bool _isCompact;
    private SCurveChartMode _chartMode;
    private SCurveChartRange _chartRange;
    private bool _showDataLabels;
    private string _selectedAsOfDate = string.Empty;
    /// <summary>
    /// Set only by the PNG card renderer. It makes ResolveBrush and ResolveColor skip theme
    /// resources and use the light hex palette, and makes theme changes ignored.
    /// </summary>
    private bool _forceLightPalette;
    /// <summary>
    /// Guards against subscribing to the static theme event twice when Loaded fires more than once.
    /// </summary>
    private bool _themeSubscribed;

    /// <summary>
    /// Model from the last rebuild, or null after Clear. The mouse handlers return early when it is
    /// null or empty.
    /// </summary>
    private SCurvePlotModel? _activeModel;
    /// <summary>
    /// Week index under the pointer in plot coordinates, or -1 when none. The click handler reads
    /// it, so a click only acts after a mouse move has set it.
    /// </summary>
    private int _hoveredIndex = -1;
    /// <summary>
    /// Plot rectangle of the last rebuild. X, CumY, label placement and the hover mapping all
    /// derive positions from these four fields.
    /// </summary>
    private double _plotLeft;
    private double _plotTop;
    private double _plotWidth;
    private double _plotHeight;

    /// <summary>
    /// Raised with the point's Date string when the user clicks a week that has an actual value and
    /// a non-blank date.
    /// </summary>
    public event System.Action<string>? WeekPointClicked;

    /// <summary>
    /// Readable span of the drawn range, such as first label and date to last label and date. It is
    /// empty when the model is empty.
    /// </summary>
    public string ActiveSpanText { get; private set; } = string.Empty;

    /// <summary>
    /// Builds the three stacked layers: the chart canvas, the overlay canvas for hover visuals, and
    /// a transparent hit surface on top. Only the hit surface takes mouse input.
    /// </summary>
    public WeeklyProgressSCurveChartControl()
    {
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

        _rootGrid = new Grid
        {
            ClipToBounds = true
        };

        // Not hit-testable, so the many shapes added on each rebuild never intercept mouse events
        // meant for the hit surface.
        _chartCanvas = new Canvas 
        { 
            IsHitTestVisible = false
        };

        _overlayCanvas = new Canvas
        {
            IsHitTestVisible = false
        };

        // Dashed vertical line that follows the hovered week. Its stroke and position are set in
        // ShowHoverAtIndex.
        _hoverLine = new Line
        {
            StrokeThickness = 1.0,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Visibility = Visibility.Collapsed,
            SnapsToDevicePixels = true
        };

        _hoverPlannedDot = new Ellipse
        {
            Width = 7.5,
            Height = 7.5,
            StrokeThickness = 1.5,
            Visibility = Visibility.Collapsed
        };

        _hoverActualDot = new Ellipse
        {
            Width = 8.5,
            Height = 8.5,
            StrokeThickness = 1.5,
            Visibility = Visibility.Collapsed
        };

        var tooltipPanel = new StackPanel { Orientation = Orientation.Vertical };
        _ttHeader = new TextBlock
        {
            FontSize = 11.0,
            FontWeight = FontWeights.Bold
        };
        _ttPlanned = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0)
        };
        _ttActual = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 1, 0, 0)
        };
        _ttDelta = new TextBlock
        {
            FontSize = 10.0,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 1, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _ttEcd = new TextBlock
        {
            FontSize = 10.0,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0),
            Visibility = Visibility.Collapsed
        };

        TextOptions.SetTextFormattingMode(_ttHeader, TextFormattingMode.Ideal);

        // Tabular digit widths for readability
        Typography.SetNumeralAlignment(_ttPlanned, FontNumeralAlignment.Tabular);
        Typography.SetNumeralAlignment(_ttActual, FontNumeralAlignment.Tabular);
        Typography.SetNumeralAlignment(_ttDelta, FontNumeralAlignment.Tabular);

        tooltipPanel.Children.Add(_ttHeader);
        tooltipPanel.Children.Add(_ttPlanned);
        tooltipPanel.Children.Add(_ttActual);
        tooltipPanel.Children.Add(_ttDelta);
        tooltipPanel.Children.Add(_ttEcd);

        // The tooltip is measured and placed manually on the overlay canvas, not shown through the
        // WPF ToolTip service.
        _tooltipBorder = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(9, 6, 9, 6),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = tooltipPanel
        };

        _overlayCanvas.Children.Add(_hoverLine);
        _overlayCanvas.Children.Add(_hoverPlannedDot);
        _overlayCanvas.Children.Add(_hoverActualDot);
        _overlayCanvas.Children.Add(_tooltipBorder);

        // A transparent background, rather than a null one, makes the whole border area
        // hit-testable, so mouse moves register over empty plot space.
        _hitSurface = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        _hitSurface.MouseMove += HitSurface_MouseMove;
        _hitSurface.MouseLeave += HitSurface_MouseLeave;
        _hitSurface.MouseLeftButtonUp += HitSurface_MouseLeftButtonUp;

        // Child order sets z-order. The hit surface must be added last so it sits above both
        // canvases and receives the mouse events.
        _rootGrid.Children.Add(_chartCanvas);
        _rootGrid.Children.Add(_overlayCanvas);
        _rootGrid.Children.Add(_hitSurface);
        Content = _rootGrid;

        // Every size change redraws everything, because all coordinates are absolute pixels
        // computed from the current size.
        SizeChanged += (_, _) => RebuildVisuals();
        Loaded += Control_Loaded;
        Unloaded += Control_Unloaded;
    }

    /// <summary>
    /// Compact mode forces cumulative mode and the full project range. It uses smaller margins and
    /// drops axis labels, marker badges and data labels. The equality guard avoids a redraw when
    /// the value does not change.
    /// </summary>
    public bool IsCompact
    {
        get => _isCompact;
        set
        {
            if (_isCompact == value)
            {
                return;
            }

            _isCompact = value;
            RebuildVisuals();
        }
    }

    /// <summary>
    /// Chart mode decides whether cumulative lines, weekly bars or both are drawn. It is ignored
    /// while IsCompact is true.
    /// </summary>
    public SCurveChartMode ChartMode
    {
        get => _chartMode;
        set
        {
            if (_chartMode == value)
            {
                return;
            }
            _chartMode = value;
            RebuildVisuals();
        }
    }

    public SCurveChartRange ChartRange
    {
        get => _chartRange;
        set
        {
            if (_chartRange == value)
            {
                return;
            }
            _chartRange = value;
            RebuildVisuals();
        }
    }

    public bool ShowDataLabels
    {
        get => _showDataLabels;
        set
        {
            if (_showDataLabels == value)
            {
                return;
            }
            _showDataLabels = value;
            RebuildVisuals();
        }
    }

    /// <summary>
    /// Replaces all data in one call and redraws once. Null points become an empty list and a null
    /// date becomes empty. Any hover state is cleared first, because the old hovered index may not
    /// exist in the new data.
    /// </summary>
    public void SetSeries(
        IReadOnlyList<WeeklyProgressSCurvePoint> points,
        int statusWeekIndex,
        int sacWeekIndex,
        WeeklyProgressEstimatedCompletion? estimatedCompletion,
        bool isDelayedOverall,
        string selectedAsOfDate = "")
    {
        _sourcePoints = points ?? System.Array.Empty<WeeklyProgressSCurvePoint>();
        _statusWeekIndex = statusWeekIndex;
        _sacWeekIndex = sacWeekIndex;
        _ecd = estimatedCompletion;
        _isDelayedOverall = isDelayedOverall;
        _selectedAsOfDate = selectedAsOfDate ?? string.Empty;
        _hoveredIndex = -1;
        HideHover();
        RebuildVisuals();
    }

    /// <summary>
    /// Empties the chart without rebuilding. The model is set to null so the mouse handlers stop
    /// reacting until the next SetSeries or rebuild.
    /// </summary>
    public void Clear()
    {
        _sourcePoints = System.Array.Empty<WeeklyProgressSCurvePoint>();
        _ecd = null;
        _activeModel = null;
        _hoveredIndex = -1;
        ActiveSpanText = string.Empty;
        HideHover();
        _chartCanvas.Children.Clear();
    }

    /// <summary>
    /// Subscribes to the static theme event only while loaded, then redraws so resource lookups run
    /// with the control in the tree.
    /// </summary>
    private void Control_Loaded(object? sender, RoutedEventArgs e)
    {
        if (!_themeSubscribed)
        {
            ThemeManager.ThemeChanged += OnThemeChanged;
            _themeSubscribed = true;
        }

        RebuildVisuals();
    }

    /// <summary>
    /// Unsubscribing here keeps the static event from holding a reference to a control that is no
    /// longer shown.
    /// </summary>
    private void Control_Unloaded(object? sender, RoutedEventArgs e)
    {
        if (_themeSubscribed)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            _themeSubscribed = false;
        }
        HideHover();
    }

    /// <summary>
    /// Queues the rebuild on the control's dispatcher rather than running it inside the event
    /// handler. A forced light palette does not depend on the theme, so it skips the rebuild.
    /// </summary>
    private void OnThemeChanged(object? sender, bool isDark)
    {
        if (_forceLightPalette)
            return;

        Dispatcher.BeginInvoke(new System.Action(RebuildVisuals));
    }

    /// <summary>
    /// Turns raw weeks into what is drawn. It resolves the status and planned-completion indices
    /// and places the estimated completion on the week axis. In full range it may append forecast
    /// weeks, then cuts the range and re-bases every index to it. Fewer than two points in the
    /// result means empty, and indices outside the slice become -1 or null.
    /// </summary>
    internal static SCurvePlotModel BuildPlotModel(
        IReadOnlyList<WeeklyProgressSCurvePoint> points,
        int statusWeekIndex,
        int sacWeekIndex,
        WeeklyProgressEstimatedCompletion? ecd,
        SCurveChartMode mode,
        SCurveChartRange range,
        string selectedAsOfDate = "")
    {
        // A line needs at least two points, so shorter input produces an empty model and nothing
        // is drawn.
        if (points == null || points.Count < 2)
        {
            return new SCurvePlotModel { IsEmpty = true };
        }

        // The requested status index is kept only if it lies in range and that week has an actual
        // value. Otherwise the last week with an actual value is used. If no week has one, the
        // clamped request stands. Example: request 12 on 20 weeks with actuals only up to week 9
        // gives 9.
        int statusIdx = System.Math.Clamp(statusWeekIndex, 0, points.Count - 1);

        // Fall back to the most recent week that has an entered actual percent.
        for (int i = points.Count - 1; i >= 0; i--)
        {
            if (points[i].ActualPct.HasValue)
            {
                if (statusWeekIndex >= 0 && statusWeekIndex < points.Count && points[statusIdx].ActualPct.HasValue)
                {
                    break;
                }
                statusIdx = i;
                break;
            }
        }
        // A positive request is clamped to 1..Count-1. Zero or a negative value points at the last
        // week. Example: 0 on 20 weeks gives 19, and 25 gives 19.
        int sacIdx = sacWeekIndex > 0 ? System.Math.Clamp(sacWeekIndex, 1, points.Count - 1) : points.Count - 1;
        var allPoints = points.ToList();

        // Cumulative mode hides the bars and bars-only mode hides the lines. Any other mode value
        // shows both.
        bool showWeeklyBars = mode != SCurveChartMode.Cumulative;
        bool showCumulative = mode != SCurveChartMode.WeeklyBars;

        double? ecdWeek = null;
        if (ecd != null && ecd.HasDate)
        {
            ecdWeek = ResolveEcdWeekCoordinate(allPoints, ecd);
        }

        // Forecast extension: if range == FullProject & cumulative shown & ecdWeek exceeds schedule end
        if (range == SCurveChartRange.FullProject && showCumulative && ecdWeek.HasValue && ecdWeek.Value > (double)(allPoints.Count - 1))
        {
            // Forecast weeks are added only until the estimated completion is covered, capped at
            // 1.5 times the baseline end and at 52 extra weeks. Example: 21 weeks (end 20) and
            // completion at 27.3 give a target of min(30, 72) = 30, so weeks 21..28 are appended.
            int baselineEndWeek = System.Math.Max(sacIdx, allPoints.Count - 1);
            int maxLookahead = 52; // Up to 1 year extension limit
            int targetEnd = System.Math.Min((int)System.Math.Ceiling((double)baselineEndWeek * 1.5), baselineEndWeek + maxLookahead);
            int neededEnd = System.Math.Min((int)System.Math.Ceiling(ecdWeek.Value), targetEnd);

            var lastReal = allPoints[allPoints.Count - 1];
            // If the last date does not parse, the result stays default. The forecast weeks then
            // get an empty Date and show their week label instead.
            DateTime.TryParseExact(lastReal.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var lastRealDt);

            for (int i = allPoints.Count; i <= neededEnd; i++)
            {
                // Offset counts weeks past the last real point. Each forecast week advances the
                // week number by one and the date by seven days, and holds planned at 100% with no
                // actual value.
                int offset = i - (points.Count - 1);
                int projWeekNum = lastReal.WeekNumber + offset;
                string projDateIso = lastRealDt == default ? string.Empty : lastRealDt.AddDays(7.0 * offset).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                string projDateDisp = lastRealDt == default ? $"W{projWeekNum}" : lastRealDt.AddDays(7.0 * offset).ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

                allPoints.Add(new WeeklyProgressSCurvePoint
                {
                    WeekNumber = projWeekNum,
                    Label = "W" + projWeekNum,
                    Date = projDateIso,
                    DateDisplay = projDateDisp,
                    PlannedPct = 100.0,
                    ActualPct = null,
                    PlannedIncrementPct = 0.0,
                    ActualIncrementPct = null,
                    Source = "forecast"
                });
            }
        }

        // The full range keeps every point including forecasts. The status-date range ends at the
        // status week but never before index 1, so at least two points remain.
        int start = 0;
        int end = allPoints.Count - 1;
        if (range == SCurveChartRange.ToStatusDate)
        {
            end = System.Math.Max(1, statusIdx);
        }
        else if (range == SCurveChartRange.Last16Weeks)
        {
            // Shows 15 weeks before the status week through 3 after it. Example: status 30 of 40
            // gives 15..33. The two corrections widen a one-point window to two points when room
            // exists.
            start = System.Math.Max(0, statusIdx - 15);
            end = System.Math.Min(allPoints.Count - 1, statusIdx + 3);
            if (end - start < 1 && end < allPoints.Count - 1) end = System.Math.Min(allPoints.Count - 1, start + 1);
            if (end - start < 1 && start > 0) start = System.Math.Max(0, end - 1);
        }

        // From here on, every index refers to positions inside this slice, not the raw list.
        var filtered = allPoints.Skip(start).Take(end - start + 1).ToList();
        int newStatus = System.Math.Clamp(statusIdx - start, 0, filtered.Count - 1);
        int newSac = sacIdx - start;
        // A planned completion week outside the slice becomes -1, which the drawing code treats as
        // not shown.
        if (newSac < 0 || newSac >= filtered.Count) newSac = -1;

        // Sync chart selected active plot index
        int activeSelIdx = newStatus;
        // The selected date, compared case-insensitively with each Date, overrides the status week
        // as the focused point. When it is not found, the status week stays the focus.
        if (!string.IsNullOrWhiteSpace(selectedAsOfDate))
        {
            for (int i = 0; i < filtered.Count; i++)
            {
                if (string.Equals(filtered[i].Date, selectedAsOfDate, StringComparison.OrdinalIgnoreCase))
                {
                    activeSelIdx = i;
                    break;
                }
            }
        }

        // The estimated completion is re-based to the slice and kept only when it falls inside. In
        // full range, a date beyond the last week is pinned to the last index, so the marker sits
        // at the right edge.
        double? newEcd = null;
        if (showCumulative && ecdWeek.HasValue)
        {
            double adj = ecdWeek.Value - start;
            if (adj is >= 0.0 && adj <= (double)(filtered.Count - 1))
            {
                newEcd = adj;
            }
            else if (range == SCurveChartRange.FullProject && adj > (double)(filtered.Count - 1))
            {
                // Completion extends past current baseline schedule!
                newEcd = (double)(filtered.Count - 1);
            }
        }

        // The bar axis covers the largest planned or absolute actual weekly increment, with a
        // floor of 1%. It is then rounded up to a tidy maximum.
        double maxInc = 1.0;
        foreach (var p in filtered)
        {
            maxInc = System.Math.Max(maxInc, p.PlannedIncrementPct);
            if (p.ActualIncrementPct.HasValue)
            {
                maxInc = System.Math.Max(maxInc, System.Math.Abs((double)p.ActualIncrementPct));
            }
        }

        return new SCurvePlotModel
        {
            IsEmpty = filtered.Count < 2,
            PlotPoints = filtered,
            StatusPlotIndex = newStatus,
            SacPlotIndex = newSac,
            SelectedPlotIndex = activeSelIdx,
            EcdPlotIndex = newEcd,
            EstimatedCompletion = ecd,
            MaxCumulativeY = 100.0,
            MaxWeeklyBarY = RoundUpAxisMax(maxInc),
            ShowCumulative = showCumulative,
            ShowWeeklyBars = showWeeklyBars
        };
    }

    /// <summary>
    /// Converts the estimated completion date into a fractional week index by linear interpolation
    /// between weeks whose dates parse. Before the first dated week it snaps to that week. After
    /// the last it extrapolates at seven days per week. Without usable dates it falls back to
    /// TeacWeeks when positive, otherwise null.
    /// </summary>
    private static double? ResolveEcdWeekCoordinate(IReadOnlyList<WeeklyProgressSCurvePoint> points, WeeklyProgressEstimatedCompletion ecd)
    {
        if (points.Count < 2)
        {
            return null;
        }

        // Weeks whose Date does not parse are skipped, so interpolation runs between the nearest
        // dated neighbours.
        if (DateTime.TryParseExact(ecd.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var ecdDt))
        {
            var knownDates = new List<(int Index, DateTime Dt)>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                if (DateTime.TryParseExact(points[i].Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var dt))
                {
                    knownDates.Add((i, dt));
                }
            }

            if (knownDates.Count >= 2)
            {
                if (ecdDt <= knownDates[0].Dt)
                {
                    return knownDates[0].Index;
                }

                // Example: dated weeks 3 and 4 seven days apart and a completion three days after
                // week 3 give 3 + 3/7 ≈ 3.43. The span is at least one day, so two weeks with the
                // same date cannot divide by zero.
                for (int i = 0; i < knownDates.Count - 1; i++)
                {
                    var (leftIdx, leftDt) = knownDates[i];
                    var (rightIdx, rightDt) = knownDates[i + 1];
                    if (ecdDt >= leftDt && ecdDt <= rightDt)
                    {
                        double daySpan = System.Math.Max(1.0, (rightDt - leftDt).TotalDays);
                        return leftIdx + ((ecdDt - leftDt).TotalDays / daySpan * (rightIdx - leftIdx));
                    }
                }

                // Extrapolate beyond final baseline with 7-day weekly cadence.
                var (fallbackIndex, fallbackDt) = knownDates[knownDates.Count - 1];
                // Example: the last dated week is index 20 and the completion is 17.5 days later,
                // which gives 22.5.
                return fallbackIndex + ((ecdDt - fallbackDt).TotalDays / 7.0);
            }
        }

        // Used when the completion date or the week dates cannot be parsed into at least two known
        // dates.
        if (ecd.TeacWeeks > 0)
        {
            return ecd.TeacWeeks;
        }

        return null;
    }

    /// <summary>
    /// Adds 15% headroom, then rounds up to 2, 5, an even number up to 10, or a multiple of 5.
    /// Examples: 1 gives 2, 3 gives 3.45 and so 5, 7 gives 8.05 and so 10, and 12 gives 13.8 and so
    /// 15.
    /// </summary>
    private static double RoundUpAxisMax(double value)
    {
        var v = System.Math.Max(1.0, value * 1.15);
        if (v <= 2.0) return 2.0;
        if (v <= 5.0) return 5.0;
        if (v <= 10.0) return System.Math.Ceiling(v / 2.0) * 2.0;
        return System.Math.Ceiling(v / 5.0) * 5.0;
    }

    /// <summary>
    /// Looks up a theme resource first unless the light palette is forced. With an alpha override,
    /// only a solid resource brush can be recoloured. Any other brush type falls through to the
    /// palette hex. Brushes built here are frozen.
    /// </summary>
    private Brush ResolveBrush(string key, byte alphaOverride = 255)
    {
        if (!_forceLightPalette && TryFindResource(key) is Brush b)
        {
            if (alphaOverride == 255) return b;
            if (b is SolidColorBrush scb)
            {
                var col = scb.Color;
                var newBrush = new SolidColorBrush(Color.FromArgb(alphaOverride, col.R, col.G, col.B));
                newBrush.Freeze();
                return newBrush;
            }
        }

        // In forced light mode the light table is tried first and the general palette lookup is
        // the fallback.
        var hex = _forceLightPalette
            ? (ThemePalette.LightHex.TryGetValue(key, out var lh) ? lh : ThemePalette.GetHex(key))
            : ThemePalette.GetHex(key);
        var color = ThemePalette.ParseHexColor(hex);

        if (alphaOverride != 255) color = Color.FromArgb(alphaOverride, color.R, color.G, color.B);

        var solid = new SolidColorBrush(color);
        solid.Freeze();
        return solid;
    }

    /// <summary>
    /// Same lookup order as ResolveBrush but returns a Color, which the gradient and translucent
    /// fills need to rebuild with their own alpha.
    /// </summary>
    private Color ResolveColor(string key)
    {
        if (!_forceLightPalette && TryFindResource(key) is SolidColorBrush b)
        {
            return b.Color;
        }

        var hex = _forceLightPalette
            ? (ThemePalette.LightHex.TryGetValue(key, out var lh) ? lh : ThemePalette.GetHex(key))
            : ThemePalette.GetHex(key);
        return ThemePalette.ParseHexColor(hex);
    }

    /// <summary>
    /// Full redraw: clears the chart canvas and hides the hover, then builds a model from the
    /// current fields and draws. The order is grid and y labels, x labels, bars, area fills,
    /// planned line, forecast line, actual line, markers and badges, the focus dot, and last the
    /// data labels. Later children paint on top, and badges placed earlier claim space that data
    /// labels must avoid.
    /// </summary>
    internal void RebuildVisuals()
    {
        _chartCanvas.Children.Clear();
        HideHover();

        // Before layout ActualWidth is zero, so an explicit Width is used. If that is NaN or tiny
        // too, a default size is used so a first draw still produces geometry.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        if (!double.IsFinite(w) || w < MinRenderWidth) w = _isCompact ? 280.0 : 780.0;
        if (!double.IsFinite(h) || h < MinRenderHeight) h = _isCompact ? 112.0 : 300.0;

        // Compact rendering always uses cumulative mode and full range, whatever the properties
        // say.
        var activeMode = _isCompact ? SCurveChartMode.Cumulative : _chartMode;
        var activeRange = _isCompact ? SCurveChartRange.FullProject : _chartRange;
        var model = BuildPlotModel(_sourcePoints, _statusWeekIndex, _sacWeekIndex, _ecd, activeMode, activeRange, _selectedAsOfDate);
        _activeModel = model;

        if (model.IsEmpty)
        {
            ActiveSpanText = string.Empty;
            return;
        }

        var firstPt = model.PlotPoints[0];
        var lastPt = model.PlotPoints[^1];
        string firstDateDisp = string.IsNullOrWhiteSpace(firstPt.DateDisplay) ? firstPt.Date : firstPt.DateDisplay;
        string lastDateDisp = string.IsNullOrWhiteSpace(lastPt.DateDisplay) ? lastPt.Date : lastPt.DateDisplay;
        var ecdTextModel = model.EstimatedCompletion;
        // When the slice ends in appended forecast weeks, the right end of the span shows the
        // estimated completion date text rather than the forecast week's own date.
        if (ecdTextModel != null && ecdTextModel.HasDate && activeRange == SCurveChartRange.FullProject &&
            model.EcdPlotIndex.HasValue && string.Equals(lastPt.Source, "forecast", StringComparison.OrdinalIgnoreCase))
        {
            ActiveSpanText = $"{firstPt.DisplayLabel} ({firstDateDisp}) → Est. {lastPt.DisplayLabel} ({ecdTextModel.DisplayDateText})";
        }
        else
        {
            ActiveSpanText = $"{firstPt.DisplayLabel} ({firstDateDisp}) → {lastPt.DisplayLabel} ({lastDateDisp})";
        }

        // Margins leave room for the y labels on the left, x labels below and marker badges above.
        // Compact mode has none of these and uses thin margins.
        double left = _isCompact ? 6.0 : 40.0;
        double right = _isCompact ? 6.0 : 16.0;
        double top = _isCompact ? 14.0 : 26.0;
        double bottom = _isCompact ? 8.0 : 28.0;

        _plotLeft = left;
        _plotTop = top;
        _plotWidth = System.Math.Max(10.0, w - left - right);
        _plotHeight = System.Math.Max(10.0, h - top - bottom);

        // Spreads points evenly across the plot width by index. Fractional indices, such as the
        // estimated completion, fall between weeks. Example: 53 points on 900 px puts index 26 at
        // left + 450.
        double X(double idx)
        {
            int n = model.PlotPoints.Count;
            return n <= 1 ? _plotLeft : _plotLeft + idx * _plotWidth / (n - 1);
        }
        // Maps 0..100% to the bottom..top of the plot and clamps out-of-range values to the edges.
        double CumY(double pct)
        {
            double norm = System.Math.Clamp(pct / 100.0, 0.0, 1.0);
            return _plotTop + (1.0 - norm) * _plotHeight;
        }

        // Rectangles already taken by badges and labels. TryPlaceDataLabel checks new labels
        // against them and adds each label it places.
        var occupiedRects = new List<Rect>();
        // Records every drawn bar's centre, top and value, so bar data labels can be anchored
        // after the bars are drawn.
        var drawnBars = new List<(int Idx, double X, double TopY, double BarH, double IncPct, bool IsActual)>();

        var gridBrush = ResolveBrush("Evtarel.Border.Hairline", 255);
        var axisMuted = ResolveBrush("Evtarel.Text.Muted", 255);
        var blueBrush = ResolveBrush("Evtarel.Accent.Blue", 255);
        var actualBrush = ResolveBrush(_isDelayedOverall ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green", 255);
        var amberBrush = ResolveBrush("Evtarel.Accent.Amber", 255);
        var surfaceBrush = ResolveBrush("Evtarel.Surface.Elevated", 255);
        var blueColor = ResolveColor("Evtarel.Accent.Blue");
        var actualColor = ResolveColor(_isDelayedOverall ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green");

        // 1. Dotted axis grid
        double[] gridVals = _isCompact
            ? new[] { 0.25, 0.5, 0.75, 1.0 }
            : new[] { 0.0, 0.25, 0.5, 0.75, 1.0 };

        // With cumulative lines shown, the y labels describe the 0..100% line scale even though
        // bars share the plot. Only bars-only mode labels the bar scale.
        double yAxisMax = model.ShowCumulative ? model.MaxCumulativeY : model.MaxWeeklyBarY;
        foreach (var val in gridVals)
        {
            // Grid lines are placed at fractions of the plot height, so the same lines serve both
            // scales. The baseline is solid and the others dashed.
            double y = _plotTop + (1.0 - val) * _plotHeight;
            var gl = new Line
            {
                X1 = _plotLeft,
                X2 = _plotLeft + _plotWidth,
                Y1 = y,
                Y2 = y,
                Stroke = gridBrush,
                StrokeThickness = 1.0,
                Opacity = val == 0.0 ? 0.9 : 0.6,
                StrokeDashArray = val > 0.0 ? new DoubleCollection { 3, 3 } : null,
                SnapsToDevicePixels = true
            };
            _chartCanvas.Children.Add(gl);

            if (!_isCompact)
            {
                // Cumulative ticks show whole percents. Bar ticks keep one decimal, since their
                // maximum can be as small as 2.
                double tickVal = val * yAxisMax;
                string axisLabelStr = model.ShowCumulative
                    ? (tickVal).ToString("0", CultureInfo.InvariantCulture) + "%"
                    : (tickVal).ToString("0.#", CultureInfo.InvariantCulture) + "%";

                var axisText = new TextBlock
                {
                    Text = axisLabelStr,
                    FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = axisMuted
                };
                Typography.SetNumeralAlignment(axisText, FontNumeralAlignment.Tabular);
                TextOptions.SetTextFormattingMode(axisText, TextFormattingMode.Ideal);
                axisText.Measure(new Size(60, 20));
                Canvas.SetLeft(axisText, System.Math.Max(0, _plotLeft - axisText.DesiredSize.Width - 6.0));
                Canvas.SetTop(axisText, y - axisText.DesiredSize.Height / 2.0);
                _chartCanvas.Children.Add(axisText);
            }
        }

        // 2. X-axis labels with non-overlapping stride
        int n = model.PlotPoints.Count;
        if (!_isCompact && n >= 2)
        {
            // The last week's label is measured first, because its width sets both the spacing
            // budget and the right bound that interior labels must not cross.
            var endXLabelTb = MakeXLabel(model.PlotPoints[^1].DisplayLabel);
            double endXW = System.Math.Max(22.0, endXLabelTb.DesiredSize.Width);
            
            double minGap = 8.0;
            // Example: an end label 40 px wide needs 54 px per label. On a 900 px plot that allows
            // 16 labels, so 53 points give an ideal stride of 52/15 ≈ 3.47.
            double needSpacing = System.Math.Max(endXW + minGap + 6.0, 36.0);
            int maxLabels = System.Math.Max(2, (int)System.Math.Floor(_plotWidth / needSpacing));
            double ideal = (n - 1) / (double)System.Math.Max(1, maxLabels - 1);
            int[] clean = { 1, 2, 4, 5, 8, 10, 12, 15, 20, 25, 30, 40, 50, 60, 80, 100 };
            int stride = (int)System.Math.Ceiling(ideal);
            // Rounds the ideal stride up to the next value in the list of round numbers, such as
            // 3.47 to 4. Beyond the list it keeps the plain ceiling.
            foreach (var cand in clean)
            {
                if (cand >= ideal) { stride = cand; break; }
            }
            stride = System.Math.Max(1, stride);

            // Position the right end axis label first so the interior stride labels do not overlap it
            double endXWActual = endXLabelTb.DesiredSize.Width; 
            double endCenterX = X(n - 1);
            // Centres the end label on the last point, clamped so it stays fully inside the plot.
            double endLeft = System.Math.Clamp(endCenterX - endXWActual / 2.0, _plotLeft, System.Math.Max(_plotLeft, _plotLeft + _plotWidth - endXWActual));
            double endTop = _plotTop + _plotHeight + 6.0;

            // Reserved Right Bound
            double rightBound = endLeft;

            // Render strided interior x-axis labels with left-to-right strict non-overlap separation from right bound
            double lastLabelEndX = double.NegativeInfinity;
            // Labels run left to right. Each one is skipped when it would come within 8 px of the
            // previous label or of the end label, so the stride is a maximum density, not a
            // promise.
            for (int i = 0; i < (double)n - 1; i += stride)
            {
                var tb = MakeXLabel(model.PlotPoints[i].DisplayLabel);
                double thisW = tb.DesiredSize.Width;

                double labelLeft = System.Math.Clamp(X(i) - thisW / 2.0, _plotLeft, System.Math.Max(_plotLeft, _plotLeft + _plotWidth - thisW));
                
                // Skip placement if intersection with earlier rendered label or right label
                if (labelLeft >= lastLabelEndX + minGap && labelLeft + thisW + minGap <= rightBound)
                {
                    Canvas.SetLeft(tb, labelLeft);
                    Canvas.SetTop(tb, endTop);
                    _chartCanvas.Children.Add(tb);
                    lastLabelEndX = labelLeft + thisW;
                }
            }

            Canvas.SetLeft(endXLabelTb, endLeft);
            Canvas.SetTop(endXLabelTb, endTop);
            _chartCanvas.Children.Add(endXLabelTb);
        }

        // Creates and measures an axis label so its width is known before placement. Local
        // functions are in scope for the whole method, so it can be called above its declaration.
        TextBlock MakeXLabel(string raw)
        {
            var tb = new TextBlock
            {
                Text = raw,
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = axisMuted
            };
            Typography.SetNumeralAlignment(tb, FontNumeralAlignment.Tabular);
            TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Ideal);
            tb.Measure(new Size(100, 20));
            return tb;
        }

        // 3. Weekly Bars (drawn behind the cumulative lines, translucent)
        double barSlotW = _plotWidth / System.Math.Max(1, n);
        if (model.ShowWeeklyBars)
        {
            // With lines also shown, bars use only the bottom 34% of the plot so they stay below
            // most of the curve. Alone, they use 96%.
            double barAreaMax = model.ShowCumulative ? 0.34 : 0.96;
            double barsH = _plotHeight * barAreaMax;
            // Bar width scales with the per-week slot but stays between 2 and 12 px. The planned
            // bar sits just left of the week's x and the actual bar just right of it.
            double barW = System.Math.Clamp(barSlotW * 0.34, 2.0, 12.0);

            var plannedBarBrush = ResolveBrush("Evtarel.Accent.Blue", 75);
            var actualBarBrush = ResolveBrush(_isDelayedOverall ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green", 175);

            for (int i = 0; i < n; i++)
            {
                var pt = model.PlotPoints[i];
                double xPos = X(i);

                // Planned Weekly Bar
                if (pt.PlannedIncrementPct > 0.005)
                {
                    // Height is proportional to the bar axis maximum, with a 1.5 px minimum so
                    // tiny increments stay visible. Example: plot height 246 with lines shown
                    // gives 83.64 px for bars, so 3% against a maximum of 5 gives about 50 px.
                    double normalizedH = System.Math.Clamp((pt.PlannedIncrementPct / model.MaxWeeklyBarY) * barsH, 1.5, barsH);
                    // Clamped so a bar at the first or last week does not spill outside the plot.
                    double barLeft = System.Math.Clamp(xPos - barW - 0.5, _plotLeft, _plotLeft + _plotWidth - barW);
                    var rectBar = new Rectangle
                    {
                        Width = barW,
                        Height = normalizedH,
                        RadiusX = System.Math.Min(2.5, barW / 2.0),
                        RadiusY = System.Math.Min(2.5, barW / 2.0),
                        Fill = plannedBarBrush
                    };
                    Canvas.SetLeft(rectBar, barLeft);
                    Canvas.SetTop(rectBar, _plotTop + _plotHeight - normalizedH);
                    _chartCanvas.Children.Add(rectBar);
                    drawnBars.Add((i, barLeft + barW / 2.0, _plotTop + _plotHeight - normalizedH, normalizedH, pt.PlannedIncrementPct, false));
                }

                // Actual Weekly Bar
                if (pt.ActualIncrementPct.HasValue && (double)pt.ActualIncrementPct > 0.005)
                {
                    double normalizedH = System.Math.Clamp((double)pt.ActualIncrementPct / model.MaxWeeklyBarY * barsH, 1.5, barsH);
                    // Increments of 0.005 or less draw no bar. A negative actual increment is
                    // never drawn, though its magnitude still sized the axis.
                    double barLeft = System.Math.Clamp(xPos + 0.5, _plotLeft, _plotLeft + _plotWidth - barW);
                    var rectBar = new Rectangle
                    {
                        Width = barW,
                        Height = normalizedH,
                        RadiusX = System.Math.Min(2.5, barW / 2.0),
                        RadiusY = System.Math.Min(2.5, barW / 2.0),
                        Fill = actualBarBrush
                    };
                    Canvas.SetLeft(rectBar, barLeft);
                    Canvas.SetTop(rectBar, _plotTop + _plotHeight - normalizedH);
                    _chartCanvas.Children.Add(rectBar);
                    drawnBars.Add((i, barLeft + barW / 2.0, _plotTop + _plotHeight - normalizedH, normalizedH, (double)pt.ActualIncrementPct, true));
                }
            }
        }

        // 4. Cumulative lines & marker callouts
        int focusDotIdx = -1;
        if (model.ShowCumulative)
        {
            var plannedPts = new List<Point>(n);
            var actualPts = new List<Point>(n);

            // Every week gets a planned vertex, but only weeks with an actual value get an actual
            // vertex, so the actual list can be shorter than the planned list.
            for (int i = 0; i < n; i++)
            {
                var pt = model.PlotPoints[i];
                double xPos = X(i);
                double yPlannedCum = CumY(pt.PlannedPct);
                plannedPts.Add(new Point(xPos, yPlannedCum));

                if (pt.ActualPct.HasValue)
                {
                    double yActualCum = CumY((double)pt.ActualPct);
                    actualPts.Add(new Point(xPos, yActualCum));
                }
            }

            // Soft fill under the planned curve, fading from translucent blue at the top to fully
            // transparent at the bottom. Not drawn in compact mode.
            if (!_isCompact && plannedPts.Count >= 2)
            {
                var areaGeom = new StreamGeometry();
                using (var ctx = areaGeom.Open())
                {
                    ctx.BeginFigure(new Point(plannedPts[0].X, _plotTop + _plotHeight), true, true);
                    ctx.LineTo(plannedPts[0], isStroked: false, isSmoothJoin: false);
                    for (int i = 1; i < plannedPts.Count; i++)
                    {
                        ctx.LineTo(plannedPts[i], isStroked: false, isSmoothJoin: false);
                    }
                    ctx.LineTo(new Point(plannedPts[^1].X, _plotTop + _plotHeight), isStroked: false, isSmoothJoin: false);
                }
                areaGeom.Freeze();

                var areaGrad = new LinearGradientBrush(
                    Color.FromArgb(34, blueColor.R, blueColor.G, blueColor.B),
                    Color.FromArgb(0, blueColor.R, blueColor.G, blueColor.B),
                    new Point(0.0, 0.0),
                    new Point(0.0, 1.0));
                areaGrad.Freeze();
                _chartCanvas.Children.Add(new Path { Data = areaGeom, Fill = areaGrad });
            }

            // Fills the band between the planned and actual curves. It pairs the first k planned
            // vertices with the k actual vertices, so the band follows the weeks only while actual
            // values form a leading run of weeks.
            if (actualPts.Count >= 2)
            {
                var areaGeom = new StreamGeometry();
                using (var ctx = areaGeom.Open())
                {
                    ctx.BeginFigure(plannedPts[0], true, true);
                    for (int i = 1; i < actualPts.Count; i++)
                    {
                        ctx.LineTo(plannedPts[i], isStroked: false, isSmoothJoin: false);
                    }
                    for (int i = actualPts.Count - 1; i >= 0; i--)
                    {
                        ctx.LineTo(actualPts[i], isStroked: false, isSmoothJoin: false);
                    }
                }
                areaGeom.Freeze();

                var areaGradBrush = new SolidColorBrush(Color.FromArgb(20, actualColor.R, actualColor.G, actualColor.B));
                areaGradBrush.Freeze();
                _chartCanvas.Children.Add(new Path { Data = areaGeom, Fill = areaGradBrush });
            }

            if (plannedPts.Count >= 2)
            {
                var pathGeom = BuildPolylineGeometry(plannedPts);
                var plannedPath = new Path
                {
                    Data = pathGeom,
                    Stroke = blueBrush,
                    StrokeThickness = _isCompact ? 1.6 : 2.3,
                    Opacity = _isCompact ? 0.65 : 0.9,
                    StrokeDashArray = _isCompact ? new DoubleCollection { 3, 2 } : null,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                _chartCanvas.Children.Add(plannedPath);
            }

            // Forecast line from the status point to the estimated completion at 100%
            if (model.EcdPlotIndex.HasValue && model.StatusPlotIndex >= 0 && model.StatusPlotIndex < n && model.PlotPoints[model.StatusPlotIndex].ActualPct.HasValue)
            {
                // The forecast starts at the actual vertex at the status position. The guard above
                // requires an actual value at that week.
                var ecdPt = new Point(X(model.StatusPlotIndex), CumY(model.PlotPoints[model.StatusPlotIndex].ActualPct!.Value));
                double ecdX = X(model.EcdPlotIndex.Value);
                
                double targetTop = CumY(100.0);
                // Drawn only when the estimated completion lies at or after the status week, so
                // the amber segment never runs backward.
                if (ecdX >= ecdPt.X)
                {
                    var seg = new Line
                    {
                        X1 = ecdPt.X,
                        Y1 = ecdPt.Y,
                        X2 = ecdX,
                        Y2 = targetTop,
                        Stroke = amberBrush,
                        StrokeThickness = _isCompact ? 1.4 : 2.0,
                        Opacity = 0.85,
                        StrokeDashArray = new DoubleCollection { 4, 3 },
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round
                    };
                    _chartCanvas.Children.Add(seg);

                    var ecdDot = new Ellipse
                    {
                        Width = _isCompact ? 5.0 : 6.5,
                        Height = _isCompact ? 5.0 : 6.5,
                        Fill = amberBrush,
                        Stroke = surfaceBrush,
                        StrokeThickness = 1.2
                    };
                    Canvas.SetLeft(ecdDot, ecdX - ecdDot.Width / 2.0);
                    Canvas.SetTop(ecdDot, targetTop - ecdDot.Height / 2.0);
                    _chartCanvas.Children.Add(ecdDot);
                }
            }

            // The actual line is added after the amber forecast segment so it paints over the
            // segment's starting end.
            if (actualPts.Count >= 2)
            {
                var pathGeom = BuildPolylineGeometry(actualPts);
                var actualPath = new Path
                {
                    Data = pathGeom,
                    Stroke = actualBrush,
                    StrokeThickness = _isCompact ? 2.2 : 2.7,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                _chartCanvas.Children.Add(actualPath);
            }

            // SAC vertical marker line
            if ((double)model.SacPlotIndex > (double)model.StatusPlotIndex && (double)model.SacPlotIndex < (double)n - 1.0)
            {
                // The planned completion marker is drawn only when it falls after the status week
                // and before the last point. At the last point it would coincide with the plot
                // edge.
                double sacX = X((double)model.SacPlotIndex);
                var sacLine = new Line
                {
                    X1 = sacX,
                    X2 = sacX,
                    Y1 = _plotTop,
                    Y2 = _plotTop + _plotHeight,
                    Stroke = blueBrush,
                    StrokeThickness = 1.0,
                    Opacity = 0.35,
                    StrokeDashArray = new DoubleCollection { 2, 3 },
                    SnapsToDevicePixels = true
                };
                _chartCanvas.Children.Add(sacLine);
            }

            // Status-date vertical marker + badge
            Border? statusDateBadge = null;
            double statusBadgeW = 0.0;
            double statusBadgeH = 0.0;
            double statusBadgeLeft = _plotLeft;
            double statusBadgeTop = 0.0;
            if (model.StatusPlotIndex >= 0 && model.StatusPlotIndex < n)
            {
                // The status line is always drawn when the index is valid. Its badge and the
                // badge's position, which the overlap logic needs, exist only outside compact
                // mode.
                double statusX = X(model.StatusPlotIndex);
                var statusLine = new Line
                {
                    X1 = statusX,
                    X2 = statusX,
                    Y1 = _plotTop,
                    Y2 = _plotTop + _plotHeight,
                    Stroke = blueBrush,
                    StrokeThickness = 1.3,
                    Opacity = 0.72,
                    StrokeDashArray = new DoubleCollection { 3.5, 2.5 },
                    SnapsToDevicePixels = true
                };
                _chartCanvas.Children.Add(statusLine);

                if (!_isCompact)
                {
                    // The badge sits 21 px above the plot top, which lands inside the 26 px top
                    // margin.
                    var statusBadge = AddMarkerBadge(
                        model.PlotPoints[model.StatusPlotIndex].DisplayLabel,
                        statusX,
                        _plotTop - 21.0,
                        "Evtarel.Soft.BlueBg",
                        "Evtarel.Border.BlueSoft",
                        "Evtarel.Soft.BlueFg");
                    statusDateBadge = statusBadge.Badge;
                    statusBadgeLeft = statusBadge.X;
                    statusBadgeTop = statusBadge.Y;
                    statusBadgeW = statusBadge.Width;
                    statusBadgeH = statusBadge.Height;
                }
            }

            // ECD marker + badge
            Border? ecdMarkerBadge = null;
            double ecdBadgeW = 0.0;
            double ecdBadgeH = 0.0;
            double ecdBadgeLeft = _plotLeft;
            double ecdBadgeTop = 0.0;
            // Drawn at the fractional completion position, which may be pinned to the last week
            // when the date lies beyond the range.
            if (model.EcdPlotIndex.HasValue && model.EstimatedCompletion != null && model.EstimatedCompletion.HasDate)
            {
                double ecdX = X(model.EcdPlotIndex.Value);
                var ecdLine = new Line
                {
                    X1 = ecdX,
                    X2 = ecdX,
                    Y1 = _plotTop,
                    Y2 = _plotTop + _plotHeight,
                    Stroke = amberBrush,
                    StrokeThickness = _isCompact ? 1.2 : 1.5,
                    Opacity = 0.85,
                    StrokeDashArray = new DoubleCollection { 3.5, 2.5 },
                    SnapsToDevicePixels = true
                };
                _chartCanvas.Children.Add(ecdLine);

                if (!_isCompact)
                {
                    var ecd = model.EstimatedCompletion;
                    // Badge colours follow the completion state: green when ahead, blue when on
                    // track, amber otherwise.
                    string ecdBg = ecd.IsAhead ? "Evtarel.Soft.GreenBg" : (ecd.IsOnTrack ? "Evtarel.Soft.BlueBg" : "Evtarel.Soft.AmberBg");
                    string ecdBd = ecd.IsAhead ? "Evtarel.Border.GreenSoft" : (ecd.IsOnTrack ? "Evtarel.Border.BlueSoft" : "Evtarel.Border.Subtle");
                    string ecdFg = ecd.IsAhead ? "Evtarel.Soft.GreenFg" : (ecd.IsOnTrack ? "Evtarel.Soft.BlueFg" : "Evtarel.Soft.AmberFg");
                    string ecdShort = FormatShortTickDate(ecd.Date);
                    var ecdBadge = AddMarkerBadge(
                        string.IsNullOrEmpty(ecdShort) ? "ECD" : "ECD · " + ecdShort,
                        ecdX,
                        _plotTop - 21.0,
                        ecdBg,
                        ecdBd,
                        ecdFg);
                    ecdMarkerBadge = ecdBadge.Badge;
                    ecdBadgeLeft = ecdBadge.X;
                    ecdBadgeTop = ecdBadge.Y;
                    ecdBadgeW = ecdBadge.Width;
                    ecdBadgeH = ecdBadge.Height;

                    // If both badges would overlap, shift them apart horizontally.
                    if (statusDateBadge is not null)
                    {
                        // Overlap counts any two badges closer than 4 px horizontally. Both sit at
                        // the same height, so only horizontal position matters.
                        double statusRight = statusBadgeLeft + statusBadgeW;
                        double ecdRight = ecdBadgeLeft + ecdBadgeW;
                        double plotRight = _plotLeft + _plotWidth;
                        if (ecdBadgeLeft < statusRight + 4.0 && ecdRight > statusBadgeLeft - 4.0)
                        {
                            // ECD at or after status: put ECD right of the status badge, moving status left if needed.
                            if (model.EcdPlotIndex.Value >= model.StatusPlotIndex)
                            {
                                // Example: plot right 940, status badge at 860 and 60 wide (right
                                // edge 920), ECD badge 70 wide. The ECD would want 924 but is
                                // capped at 870, so the status shifts left by 54 to 806. Then 806
                                // + 60 + 4 = 870 fits, and the two sit side by side.
                                double desiredEcdLeft = System.Math.Min(plotRight - ecdBadgeW, statusRight + 4.0);
                                double needed = (statusRight + 4.0) - desiredEcdLeft;
                                double targetStatusLeft = needed > 0.0
                                    ? System.Math.Max(_plotLeft, statusBadgeLeft - needed)
                                    : statusBadgeLeft;
                                double maxEcdLeft = System.Math.Clamp(
                                    targetStatusLeft + statusBadgeW + 4.0,
                                    _plotLeft,
                                    System.Math.Max(_plotLeft, plotRight - ecdBadgeW));
                                if (targetStatusLeft + statusBadgeW + 4.0 <= maxEcdLeft)
                                {
                                    Canvas.SetLeft(statusDateBadge!, targetStatusLeft);
                                    Canvas.SetLeft(ecdMarkerBadge!, maxEcdLeft);
                                }
                                else
                                {
                                    // Not enough room — drop ECD badge slightly down under the status badge
                                    Canvas.SetTop(ecdMarkerBadge!, _plotTop + 3.0);
                                }
                            }
                            else
                            {
                                // ECD before status: put ECD left of the status badge, moving status right if needed.
                                double desiredEcdLeft = System.Math.Max(_plotLeft, statusBadgeLeft - ecdBadgeW - 4.0);
                                // Mirror case: the ECD goes left of the status badge, and the
                                // status is pushed right by any shortfall, but not past the plot's
                                // right edge. If they still cannot separate, the ECD badge drops
                                // just below the plot top instead.
                                double needed = (desiredEcdLeft + ecdBadgeW + 4.0) - statusBadgeLeft;
                                double targetStatusLeft = needed > 0.0
                                    ? System.Math.Min(plotRight - statusBadgeW, statusBadgeLeft + needed)
                                    : statusBadgeLeft;
                                double maxEcdLeft = System.Math.Max(_plotLeft, targetStatusLeft - ecdBadgeW - 4.0);
                                if (maxEcdLeft + ecdBadgeW + 4.0 <= targetStatusLeft)
                                {
                                    Canvas.SetLeft(ecdMarkerBadge!, maxEcdLeft);
                                    Canvas.SetLeft(statusDateBadge!, targetStatusLeft);
                                }
                                else
                                {
                                    // Not enough room — drop ECD badge slightly down under the status badge
                                    Canvas.SetTop(ecdMarkerBadge!, _plotTop + 3.0);
                                }
                            }
                        }
                    }
                }
            }

            // Track moved badge positions after overlap resolution.
            if (statusDateBadge is not null)
            {
                // Positions are read back from the canvas because the overlap step may have moved
                // either badge. Data labels then avoid their final places.
                var statusPos = new Rect(Canvas.GetLeft(statusDateBadge), Canvas.GetTop(statusDateBadge), statusBadgeW, statusBadgeH);
                occupiedRects.Add(statusPos);
            }
            if (ecdMarkerBadge is not null)
            {
                var ecdPos = new Rect(Canvas.GetLeft(ecdMarkerBadge), Canvas.GetTop(ecdMarkerBadge), ecdBadgeW, ecdBadgeH);
                occupiedRects.Add(ecdPos);
            }

            // Selected / status point marker
            int currentIdx = System.Math.Clamp(model.SelectedPlotIndex >= 0 ? model.SelectedPlotIndex : model.StatusPlotIndex, 0, n - 1);
            if (model.PlotPoints[currentIdx].ActualPct.HasValue)
            {
                // Recorded so TryAddLabel does not draw a second small vertex dot under an actual
                // label at this week.
                focusDotIdx = currentIdx;
                var curPt = new Point(X(currentIdx), CumY(model.PlotPoints[currentIdx].ActualPct!.Value));
                
                var curGlow = new Ellipse
                {
                    Width = _isCompact ? 9.0 : 11.0,
                    Height = _isCompact ? 9.0 : 11.0,
                    Fill = actualBrush,
                    Opacity = 0.25
                };
                Canvas.SetLeft(curGlow, curPt.X - curGlow.Width / 2.0);
                Canvas.SetTop(curGlow, curPt.Y - curGlow.Height / 2.0);
                _chartCanvas.Children.Add(curGlow);

                var curDot = new Ellipse
                {
                    Width = _isCompact ? 5.5 : 6.5,
                    Height = _isCompact ? 5.5 : 6.5,
                    Fill = actualBrush,
                    Stroke = surfaceBrush,
                    StrokeThickness = 1.4
                };
                Canvas.SetLeft(curDot, curPt.X - curDot.Width / 2.0);
                Canvas.SetTop(curDot, curPt.Y - curDot.Height / 2.0);
                _chartCanvas.Children.Add(curDot);
            }
        }

        // 5. Collision-protected data labels
        if (!_isCompact && _showDataLabels && n >= 2)
        {
            // Data labels come last so every badge already claims its space. They are skipped in
            // compact mode and when turned off.
            RenderDataLabels(model, occupiedRects, drawnBars, barSlotW, focusDotIdx, blueBrush, actualBrush, surfaceBrush, X, CumY);
        }
    }

    /// <summary>
    /// Places value labels in priority order against the shared occupied list, so earlier labels
    /// win any contest for space. With cumulative lines the order is: status week, selected week,
    /// planned completion at 100%, evenly strided weeks, then recent actual bar increments.
    /// Bars-only mode labels the status week's bars first, then the remaining bars from largest
    /// increment down.
    /// </summary>
    private void RenderDataLabels(
        SCurvePlotModel model,
        List<Rect> occupiedRects,
        List<(int Idx, double X, double TopY, double BarH, double IncPct, bool IsActual)> drawnBars,
        double barSlotW,
        int focusDotIdx,
        Brush blueBrush,
        Brush actualBrush,
        Brush surfaceBrush,
        Func<double, double> getX,
        Func<double, double> getCumY)
    {
        int n = model.PlotPoints.Count;
        string actualFgKey = _isDelayedOverall ? "Evtarel.Soft.RedFg" : "Evtarel.Soft.GreenFg";
        string actualBdKey = _isDelayedOverall ? "Evtarel.Border.RedSoft" : "Evtarel.Border.GreenSoft";

        double minLabelY = _plotTop;
        double maxLabelY = _plotTop + _plotHeight;
        int first100Idx = -1;

        // A 1 px inset keeps line labels off the plot's top and bottom borders.
        if (model.ShowCumulative)
        {
            minLabelY = _plotTop + 1.0;
            maxLabelY = _plotTop + _plotHeight - 1.0;

            // Finds the first real (not forecast) week whose plan reaches 100%. Planned labels
            // after it are suppressed, so a flat 100% plateau is labelled once.
            for (int i = 0; i < n; i++)
            {
                var pt = model.PlotPoints[i];
                if (!string.Equals(pt.Source, "forecast", StringComparison.OrdinalIgnoreCase) && pt.PlannedPct >= 99.95)
                {
                    first100Idx = i;
                    break;
                }
            }

            // Focus & Status-Date points get top-tier priority: draw first, side-fallback allowed!
            var criticalIndices = new HashSet<int>();
            // Critical points may use side positions when the spots above and below are taken, and
            // are recorded so the strided pass skips them.
            if (model.StatusPlotIndex >= 0 && model.StatusPlotIndex < n)
            {
                AttemptAddLabelPair(model.StatusPlotIndex, false);
                criticalIndices.Add(model.StatusPlotIndex);
            }
            if (model.SelectedPlotIndex >= 0 && model.SelectedPlotIndex < n && !criticalIndices.Contains(model.SelectedPlotIndex))
            {
                AttemptAddLabelPair(model.SelectedPlotIndex, false);
                criticalIndices.Add(model.SelectedPlotIndex);
            }
            // The planned completion week is labelled only when its plan is at least 99.5%, as an
            // emphasized planned label.
            if (model.SacPlotIndex >= 0 && model.SacPlotIndex < n)
            {
                var sacPt = model.PlotPoints[model.SacPlotIndex];
                if (sacPt.PlannedPct >= 99.5 && !criticalIndices.Contains(model.SacPlotIndex))
                {
                    TryAddLabel(model.SacPlotIndex, false, sacPt.PlannedPct, emphasize: true, allowSideFallback: true, preferAbove: false);
                    criticalIndices.Add(model.SacPlotIndex);
                }
            }

            // About one label per 46 px of width. Example: a 900 px plot allows 19, so 53 points
            // use a step of ceil(52/18) = 3.
            int stride = System.Math.Max(2, (int)System.Math.Floor(_plotWidth / 46.0));
            int secondaryStride = System.Math.Max(1, (int)System.Math.Ceiling((n - 1) / (double)System.Math.Max(1, stride - 1)));

            for (int i = 0; i < n; i += secondaryStride)
            {
                if (criticalIndices.Contains(i)) continue;

                var pt = model.PlotPoints[i];
                if (string.Equals(pt.Source, "forecast", StringComparison.OrdinalIgnoreCase)) continue;

                // A zero actual at the first week is not labelled, since it would sit in the
                // bottom-left corner where the curves start.
                if (pt.ActualPct.HasValue && !(i == 0 && (double)pt.ActualPct <= 0.04))
                {
                    // The actual label goes above when the actual leads the plan or sits below 6%,
                    // so it moves away from the planned curve or off the baseline. It goes below
                    // at 93% or more to keep clear of the top.
                    bool preferAbove = ((double)pt.ActualPct > pt.PlannedPct || (double)pt.ActualPct < 6.0) && (double)pt.ActualPct < 93.0;
                    TryAddLabel(i, true, pt.ActualPct.Value, emphasize: false, allowSideFallback: false, preferAbove);
                }

                if (!(i == 0 && pt.PlannedPct <= 0.04))
                {
                    // Forecast weeks were skipped above. This also drops 100% planned labels after
                    // the first plateau week.
                    if (first100Idx >= 0 && i > first100Idx && pt.PlannedPct >= 99.95)
                    {
                        continue;
                    }
                    bool preferAbove = (pt.ActualPct == null || pt.PlannedPct >= (double)pt.ActualPct || pt.PlannedPct < 6.0) && pt.PlannedPct < 93.0;
                    TryAddLabel(i, false, pt.PlannedPct, emphasize: false, allowSideFallback: false, preferAbove);
                }
            }

            // Increment labels on bars appear only when each week slot is at least 24 px. They
            // apply only to actual bars of at least 0.05% and 10 px height.
            if (model.ShowWeeklyBars && barSlotW >= 24.0)
            {
                // Walks the drawn bars from the end, so the most recent weeks claim space first.
                for (int i = drawnBars.Count - 1; i >= 0; i--)
                {
                    var bar = drawnBars[i];
                    if (!bar.IsActual || bar.IncPct < 0.05 || bar.BarH < 10.0) continue;

                    string text = FormatWeeklyBarDataLabel(bar.IncPct, true);

                    var (badge1, w1, h1) = CreateDataLabelBadge(text, actualFgKey, emphasize: false, borderKey: null);
                    TryPlaceDataLabel(badge1, w1, h1, bar.X, bar.TopY, preferAbove: true, allowSideFallback: false,
                        occupiedRects, minLabelY, maxLabelY);
                }
            }
        }
        else if (model.ShowWeeklyBars)
        {
            minLabelY = _plotTop;
            maxLabelY = _plotTop + _plotHeight - 2.0;

            // The status week's actual and planned bars are labelled first and emphasized.
            if (model.StatusPlotIndex >= 0 && model.StatusPlotIndex < n)
            {
                foreach (var b in drawnBars.Where(b => b.Idx == model.StatusPlotIndex && b.IsActual))
                {
                    AttemptAddBarLabel(b, emphasize: true);
                }
                foreach (var b in drawnBars.Where(b => b.Idx == model.StatusPlotIndex && !b.IsActual))
                {
                    AttemptAddBarLabel(b, emphasize: true);
                }
            }

            // Other actual bars follow, largest increment first and, on ties, latest week first.
            // Planned bars come after all actual bars.
            foreach (var b in drawnBars.Where(b => b.IsActual && b.Idx != model.StatusPlotIndex).OrderByDescending(b => b.IncPct).ThenByDescending(b => b.Idx))
            {
                AttemptAddBarLabel(b, emphasize: false);
            }
            foreach (var b in drawnBars.Where(b => !b.IsActual && b.Idx != model.StatusPlotIndex).OrderByDescending(b => b.IncPct).ThenByDescending(b => b.Idx))
            {
                AttemptAddBarLabel(b, emphasize: false);
            }
        }

        // Anchors a cumulative label at the point's vertex. It returns false when no free spot
        // exists. On success it adds a small vertex dot, except for an actual label at the focus
        // week, which already has a larger dot.
        bool TryAddLabel(
            int idx,
            bool isActual,
            double pct,
            bool emphasize,
            bool allowSideFallback,
            bool preferAbove = true)
        {
            double cx = getX(idx);
            double cy = getCumY(pct);
            string text = FormatCumulativeDataLabel(pct);
            string fgKey = isActual ? actualFgKey : "Evtarel.Soft.BlueFg";
            string? bdKey = emphasize ? (isActual ? actualBdKey : "Evtarel.Border.BlueSoft") : null;

            var (badge, w, h) = CreateDataLabelBadge(text, fgKey, emphasize, bdKey);
            if (!TryPlaceDataLabel(badge, w, h, cx, cy, preferAbove, allowSideFallback, occupiedRects, minLabelY, maxLabelY))
            {
                return false;
            }

            if (!(isActual && idx == focusDotIdx))
            {
                AddLabeledVertexDot(cx, cy, isActual ? actualBrush : blueBrush, surfaceBrush);
            }
            return true;
        }

        // Labels the actual and planned values of one week, both emphasized and allowed to fall
        // back to side positions. The planned label is skipped for a 100% plateau week after the
        // first, unless allowSac100 is set.
        void AttemptAddLabelPair(int idx, bool allowSac100)
        {
            if (idx < 0 || idx >= n) return;
            var pt = model.PlotPoints[idx];

            if (pt.ActualPct.HasValue)
            {
                bool preferAbove = ((double)pt.ActualPct > pt.PlannedPct || (double)pt.ActualPct < 6.0) && (double)pt.ActualPct < 93.0;
                TryAddLabel(idx, true, pt.ActualPct.Value, emphasize: true, allowSideFallback: true, preferAbove);
            }

            if (allowSac100 || first100Idx < 0 || idx <= first100Idx || pt.PlannedPct < 99.95)
            {
                bool preferAbove = (pt.ActualPct == null || pt.PlannedPct >= (double)pt.ActualPct || pt.PlannedPct < 6.0) && pt.PlannedPct < 93.0;
                TryAddLabel(idx, false, pt.PlannedPct, emphasize: true, allowSideFallback: true, preferAbove);
            }
        }

        // Bar labels are always tried above the bar top with no side fallback, and use the plain
        // format without a plus sign.
        bool AttemptAddBarLabel((int Idx, double X, double TopY, double BarH, double IncPct, bool IsActual) bar, bool emphasize)
        {
            string fgKey = bar.IsActual ? actualFgKey : "Evtarel.Soft.BlueFg";
            string? bdKey = emphasize ? (bar.IsActual ? actualBdKey : "Evtarel.Border.BlueSoft") : null;
            string text = FormatWeeklyBarDataLabel(bar.IncPct, false);
            var (badge, w, h) = CreateDataLabelBadge(text, fgKey, emphasize, bdKey);
            return TryPlaceDataLabel(badge, w, h, bar.X, bar.TopY, preferAbove: true, allowSideFallback: false,
                occupiedRects, minLabelY, maxLabelY);
        }
    }

    /// <summary>
    /// Snaps near-boundary values so that 99.96 shows as "100%" rather than "100.0%" and 0.03 as
    /// "0%". Other values get one decimal, such as "42.4%".
    /// </summary>
    private static string FormatCumulativeDataLabel(double pct)
    {
        if (pct >= 99.95) return "100%";
        if (pct <= 0.04) return "0%";
        return (pct).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// withPlus is true only for increment labels drawn over bars in combined mode, where the plus
    /// reads as growth on top of the curve.
    /// </summary>
    private static string FormatWeeklyBarDataLabel(double incPct, bool withPlus)
    {
        var normalized = WeeklyIncrementBasis.FormatSmartNumber(incPct);
        return withPlus ? $"+{normalized}%" : $"{normalized}%";
    }

    /// <summary>
    /// Builds a label badge and measures it so its size is known before placement. Emphasized
    /// badges are larger and bold, on a more opaque background, with an optional border. The
    /// returned width is rounded up plus 1 px.
    /// </summary>
    private (Border Badge, double Width, double Height) CreateDataLabelBadge(string text, string fgKey, bool emphasize, string? borderKey = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = emphasize ? 9.5 : 9.0,
            FontWeight = emphasize ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = ResolveBrush(fgKey)
        };
        TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Ideal);
        Typography.SetNumeralAlignment(tb, FontNumeralAlignment.Tabular);

        bool useBorder = !string.IsNullOrEmpty(borderKey);
        var badge = new Border
        {
            Tag = "DataLabel",
            CornerRadius = new CornerRadius(emphasize ? 5 : 4),
            Padding = emphasize ? new Thickness(4.5, 0.5, 4.5, 0.5) : new Thickness(3.0, 0.0, 3.0, 0.0),
            Background = ResolveBrush("Evtarel.Surface.Elevated", emphasize ? (byte)242 : (byte)224),
            BorderBrush = useBorder ? ResolveBrush(borderKey!) : Brushes.Transparent,
            BorderThickness = new Thickness(useBorder ? 1.0 : 0.0),
            IsHitTestVisible = false,
            Child = tb
        };

        // Measured against a fixed bound, not the plot, so the size does not depend on where the
        // badge will go.
        badge.Measure(new Size(120.0, 24.0));
        
        // Pad width slightly to avoid glyph feather clipping
        double paddedW = System.Math.Ceiling(badge.DesiredSize.Width) + 1.0;
        double h = System.Math.Ceiling(badge.DesiredSize.Height);
        
        return (badge, paddedW, h);
    }

    /// <summary>
    /// Tries up to five positions in order. First come the preferred side, the opposite side and a
    /// second row further out on the preferred side. With side fallback, left and right of the
    /// anchor at its height follow. It takes the first position that lies within the plot and the
    /// vertical limits and does not touch an occupied rectangle. The badge is added to the canvas
    /// only on success.
    /// </summary>
    private bool TryPlaceDataLabel(
        Border badge,
        double w,
        double h,
        double anchorX,
        double anchorY,
        bool preferAbove,
        bool allowSideFallback,
        List<Rect> occupied,
        double minY,
        double maxY)
    {
        // A label wider than the plot or taller than the allowed band can never fit, so it is
        // rejected at once.
        if (w <= 0.0 || h <= 0.0 || _plotWidth < w || maxY - minY < h)
        {
            return false;
        }

        double maxX = System.Math.Max(_plotLeft + 1.0, _plotLeft + _plotWidth - w - 1.0);
        // Horizontally centred on the anchor but clamped 1 px inside the plot, so labels at the
        // first and last week shift inward instead of being dropped.
        double x0 = System.Math.Clamp(anchorX - w / 2.0, _plotLeft + 1.0, maxX);

        double yAbove = anchorY - h - 5.5;
        double yBelow = anchorY + 5.5;
        double yAboveFurther = yAbove - h - 2.0;
        double yBelowFurther = yBelow + h + 2.0;

        // Example: an anchor at y=100 and a badge 14 px tall give 80.5 above, 105.5 below and 64.5
        // for the further spot above.
        var candidates = new List<(double X, double Y)>(6)
        {
            (x0, preferAbove ? yAbove : yBelow),
            (x0, preferAbove ? yBelow : yAbove),
            (x0, preferAbove ? yAboveFurther : yBelowFurther)
        };

        // Side positions are vertically centred on the anchor and clamped into the band, 6 px left
        // or right of the anchor.
        if (allowSideFallback)
        {
            double centeredY = System.Math.Clamp(anchorY - h / 2.0, minY, System.Math.Max(minY, maxY - h));
            candidates.Add((System.Math.Clamp(anchorX - w - 6.0, _plotLeft + 1.0, maxX), centeredY));
            candidates.Add((System.Math.Clamp(anchorX + 6.0, _plotLeft + 1.0, maxX), centeredY));
        }

        double plotRight = _plotLeft + _plotWidth;

        foreach (var (x, y) in candidates)
        {
            // Checks every candidate against the plot and the band, since the above and below
            // spots are not clamped.
            if (x < _plotLeft || x + w > plotRight || y < minY || y + h > maxY)
            {
                continue;
            }

            // The test rectangle is 2.5 px wider and 1.5 px taller on each side, which keeps a
            // small gap between neighbouring labels.
            var hitRect = new Rect(x - 2.5, y - 1.5, w + 5.0, h + 3.0);
            bool collides = false;
            for (int j = 0; j < occupied.Count; j++)
            {
                if (hitRect.IntersectsWith(occupied[j]))
                {
                    collides = true;
                    break;
                }
            }

            if (!collides)
            {
                // The stored rectangle is the badge's own size. The gap comes only from inflating
                // the rectangle being tested.
                occupied.Add(new Rect(x, y, w, h));
                Canvas.SetLeft(badge, x);
                Canvas.SetTop(badge, y);
                _chartCanvas.Children.Add(badge);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Small dot marking which vertex a data label belongs to. It is centred by offsetting half its
    /// 4.5 px size.
    /// </summary>
    private void AddLabeledVertexDot(double cx, double cy, Brush fill, Brush stroke)
    {
        var dot = new Ellipse
        {
            Width = 4.5,
            Height = 4.5,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = 1.1,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(dot, cx - 2.25);
        Canvas.SetTop(dot, cy - 2.25);
        _chartCanvas.Children.Add(dot);
    }

    /// <summary>
    /// Creates a marker badge centred over x, clamped inside the plot horizontally and kept at or
    /// below the canvas top. It returns the badge with its position and size so callers can resolve
    /// overlaps and reserve the space.
    /// </summary>
    private (Border Badge, double X, double Y, double Width, double Height) AddMarkerBadge(string text, double centerX, double topY, string bgKey, string borderKey, string fgKey)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 9.0,
            FontWeight = FontWeights.Bold,
            Foreground = ResolveBrush(fgKey)
        };
        TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Ideal);
        Typography.SetNumeralAlignment(tb, FontNumeralAlignment.Tabular);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(6.0, 1.5, 6.0, 1.5),
            Background = ResolveBrush(bgKey),
            BorderBrush = ResolveBrush(borderKey),
            BorderThickness = new Thickness(1.0),
            Child = tb
        };
        badge.Measure(new Size(180.0, 26.0));
        
        double paddedW = System.Math.Ceiling(badge.DesiredSize.Width) + 2.0;
        double h = System.Math.Ceiling(badge.DesiredSize.Height);
        
        // The upper bound never falls below the plot left, so a badge wider than the plot still
        // gets a valid clamp range.
        double bL = System.Math.Clamp(centerX - paddedW / 2.0, _plotLeft, System.Math.Max(_plotLeft, _plotLeft + _plotWidth - paddedW));
        double bT = System.Math.Max(0.0, topY);
        
        Canvas.SetLeft(badge, bL);
        Canvas.SetTop(badge, bT);
        _chartCanvas.Children.Add(badge);
        return (badge, bL, bT, paddedW, h);
    }

    /// <summary>
    /// Open polyline through the points with smooth joins. It reads points[0], so callers pass at
    /// least two points.
    /// </summary>
    private static StreamGeometry BuildPolylineGeometry(IReadOnlyList<Point> points)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(points[0], isFilled: false, isClosed: false);
            for (int i = 1; i < points.Count; i++)
            {
                ctx.LineTo(points[i], isStroked: true, isSmoothJoin: true);
            }
        }
        geom.Freeze();
        return geom;
    }

    /// <summary>
    /// Returns an empty string when the date does not parse, and the ECD badge then shows no date.
    /// </summary>
    private static string FormatShortTickDate(string iso)
    {
        if (DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            return dt.ToString("dd-MMM-yy", CultureInfo.InvariantCulture);
        }
        return string.Empty;
    }

    /// <summary>
    /// Maps the pointer's x to the nearest week by rounding its fraction across the plot. The
    /// tooltip is redrawn only when the week changes or the tooltip is hidden, such as right after
    /// a rebuild.
    /// </summary>
    private void HitSurface_MouseMove(object sender, MouseEventArgs e)
    {
        if (_activeModel == null || _activeModel.IsEmpty || _plotWidth <= 0) return;
        var pos = e.GetPosition(_hitSurface);
        int n = _activeModel.PlotPoints.Count;
        double normX = System.Math.Clamp((pos.X - _plotLeft) / System.Math.Max(1.0, _plotWidth), 0.0, 1.0);
        // Example: plot left 40, width 900, 53 points, pointer at x=400 gives 0.4 × 52 = 20.8, so
        // week 21. Pointers outside the plot clamp to the first or last week.
        int idx = System.Math.Clamp((int)System.Math.Round(normX * (double)(n - 1)), 0, n - 1);

        if (idx != _hoveredIndex || _tooltipBorder.Visibility != Visibility.Visible)
        {
            _hoveredIndex = idx;
            ShowHoverAtIndex(idx);
        }
    }

    private void HitSurface_MouseLeave(object sender, MouseEventArgs e)
    {
        _hoveredIndex = -1;
        HideHover();
    }

    /// <summary>
    /// Clicks on weeks without an actual value, including forecast weeks, do nothing. Only an
    /// acted-on click is marked handled.
    /// </summary>
    private void HitSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_activeModel == null || _activeModel.IsEmpty || _hoveredIndex < 0 || _hoveredIndex >= _activeModel.PlotPoints.Count)
            return;
        var pt = _activeModel.PlotPoints[_hoveredIndex];
        if (pt.ActualPct.HasValue && !string.IsNullOrWhiteSpace(pt.Date))
        {
            e.Handled = true;
            WeekPointClicked?.Invoke(pt.Date);
        }
    }

    /// <summary>
    /// Moves the reused hover line and dots to the week and rewrites the tooltip lines. Brushes are
    /// resolved on each call, so the tooltip follows the current theme. Dots appear only when lines
    /// are drawn, and the actual dot only when the week has an actual value.
    /// </summary>
    private void ShowHoverAtIndex(int idx)
    {
        if (_activeModel == null || idx < 0 || idx >= _activeModel.PlotPoints.Count) return;
        var pt = _activeModel.PlotPoints[idx];
        int n = _activeModel.PlotPoints.Count;

        // Uses the same spacing and percent mapping as X and CumY in RebuildVisuals, so the hover
        // lands exactly on the drawn vertices.
        double x = n <= 1 ? _plotLeft : _plotLeft + idx * _plotWidth / (n - 1);
        double yPlanned = _plotTop + (1.0 - System.Math.Clamp(pt.PlannedPct / 100.0, 0, 1)) * _plotHeight;

        var blueBrush = ResolveBrush("Evtarel.Accent.Blue", 255);
        var actBrush = ResolveBrush(_isDelayedOverall ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green", 255);
        var surfaceBrush = ResolveBrush("Evtarel.Surface.Elevated", 255);

        _hoverLine.Stroke = ResolveBrush("Evtarel.Border.Strong", 255);
        _hoverLine.X1 = x;
        _hoverLine.X2 = x;
        _hoverLine.Y1 = _plotTop;
        _hoverLine.Y2 = _plotTop + _plotHeight;
        _hoverLine.Visibility = Visibility.Visible;

        if (_activeModel.ShowCumulative)
        {
            _hoverPlannedDot.Fill = blueBrush;
            _hoverPlannedDot.Stroke = surfaceBrush;
            Canvas.SetLeft(_hoverPlannedDot, x - _hoverPlannedDot.Width / 2.0);
            Canvas.SetTop(_hoverPlannedDot, yPlanned - _hoverPlannedDot.Height / 2.0);
            _hoverPlannedDot.Visibility = Visibility.Visible;

            if (pt.ActualPct.HasValue)
            {
                double yActual = _plotTop + (1.0 - System.Math.Clamp((double)pt.ActualPct / 100.0, 0, 1)) * _plotHeight;
                _hoverActualDot.Fill = actBrush;
                _hoverActualDot.Stroke = surfaceBrush;
                Canvas.SetLeft(_hoverActualDot, x - _hoverActualDot.Width / 2.0);
                Canvas.SetTop(_hoverActualDot, yActual - _hoverActualDot.Height / 2.0);
                _hoverActualDot.Visibility = Visibility.Visible;
            }
            else
            {
                _hoverActualDot.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            _hoverPlannedDot.Visibility = Visibility.Collapsed;
            _hoverActualDot.Visibility = Visibility.Collapsed;
        }

        _ttHeader.Foreground = ResolveBrush("Evtarel.Text.Primary", 255);
        _ttHeader.Text = pt.DisplayLabel + " · " + (string.IsNullOrWhiteSpace(pt.DateDisplay) ? pt.Date : pt.DateDisplay);

        _ttPlanned.Foreground = ResolveBrush("Evtarel.Accent.Blue", 255);
        _ttPlanned.Text = pt.PlannedIncrementPct > 0.005 
            ? string.Create(CultureInfo.InvariantCulture, $"Planned: {pt.PlannedPct:0.0}% (+{pt.PlannedIncrementPct:0.00}% wk)") 
            : string.Create(CultureInfo.InvariantCulture, $"Planned: {pt.PlannedPct:0.0}%");

        if (pt.ActualPct.HasValue)
        {
            _ttActual.Foreground = ResolveBrush(_isDelayedOverall ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green", 255);
            if (pt.ActualIncrementPct.HasValue && pt.ActualIncrementPct.Value >= 0.005)
            {
                _ttActual.Text = string.Create(CultureInfo.InvariantCulture, $"Actual: {pt.ActualPct.Value:0.0}% (+{WeeklyIncrementBasis.FormatSmartNumber((double)pt.ActualIncrementPct)}% wk)");
            }
            else
            {
                _ttActual.Text = string.Create(CultureInfo.InvariantCulture, $"Actual: {pt.ActualPct.Value:0.0}%");
            }

            // The gap is rounded to one decimal first, so anything that rounds to 0.0 reads "On
            // Track". Example: actual 42.37 and plan 45 give -2.6, shown in red as "-2.6%". With
            // AheadDelayDays of -9 it becomes "-2.6% · -9d".
            double dVar = System.Math.Round((double)pt.ActualPct - pt.PlannedPct, 1);
            string deltaStr = System.Math.Abs(dVar) < 0.05 ? "On Track" : (dVar > 0 ? "+" : "") + dVar.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            if (pt.AheadDelayDays.HasValue && pt.AheadDelayDays.Value != 0)
            {
                deltaStr += " · " + (pt.AheadDelayDays.Value > 0 ? "+" : "") + (int)pt.AheadDelayDays.Value + "d";
            }
            _ttDelta.Foreground = ResolveBrush(dVar < -0.05 ? "Evtarel.Soft.RedFg" : (dVar > 0.05 ? "Evtarel.Soft.GreenFg" : "Evtarel.Soft.BlueFg"), 255);
            _ttDelta.Text = deltaStr;
            _ttDelta.Visibility = Visibility.Visible;
        }
        else
        {
            _ttActual.Foreground = ResolveBrush("Evtarel.Text.Muted", 255);
            _ttActual.Text = "Future planned horizon";
            _ttDelta.Visibility = Visibility.Collapsed;
        }

        var ecd = _activeModel.EstimatedCompletion;
        if (ecd != null && ecd.HasDate)
        {
            _ttEcd.Foreground = ResolveBrush(ecd.IsAhead ? "Evtarel.Soft.GreenFg" : (ecd.IsOnTrack ? "Evtarel.Soft.BlueFg" : "Evtarel.Soft.AmberFg"), 255);
            _ttEcd.Text = $"Est. Finish: {ecd.DisplayDateText} ({ecd.DayDeltaPillText})";
            _ttEcd.Visibility = Visibility.Visible;
        }
        else
        {
            _ttEcd.Visibility = Visibility.Collapsed;
        }

        _tooltipBorder.Background = surfaceBrush;
        _tooltipBorder.BorderBrush = ResolveBrush("Evtarel.Border.Subtle", 255);
        _tooltipBorder.Measure(new Size(260, 140));
        // Placed 12 px right of the hover line when it fits within the control's width less 4 px.
        // Otherwise it goes 12 px to the left, but not past the plot left.
        double overlayW = ActualWidth > 0 ? ActualWidth : _plotLeft + _plotWidth;
        double tw = _tooltipBorder.DesiredSize.Width;
        double tx = x + 12.0 + tw <= overlayW - 4.0 ? x + 12.0 : System.Math.Max(_plotLeft, x - tw - 12.0);
        double ty = _isCompact ? 4.0 : _plotTop + 4.0;

        Canvas.SetLeft(_tooltipBorder, tx);
        Canvas.SetTop(_tooltipBorder, ty);
        _tooltipBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only hides the hover visuals. The hovered index is reset by the callers that need it.
    /// </summary>
    private void HideHover()
    {
        _hoverLine.Visibility = Visibility.Collapsed;
        _hoverPlannedDot.Visibility = Visibility.Collapsed;
        _hoverActualDot.Visibility = Visibility.Collapsed;
        _tooltipBorder.Visibility = Visibility.Collapsed;
    }

    // ── Executive report card rendering ──

    internal static byte[] RenderExecutiveCardToPngBytes(
        WeeklyProgressSnapshot snapshot,
        WeeklyProgressSCurveScope scope,
        SCurveChartMode mode,
        SCurveChartRange range,
        bool showDataLabels = false)
    {
        // Fixed card layout rendered at 192 DPI, twice the 96 DPI layout unit, so the 1040×560
        // card becomes a 2080×1120 pixel PNG.
        const double cardW = 1040.0;
        const double cardH = 560.0;
        const double renderDpi = 192.0;
        const double renderScale = renderDpi / 96.0;

        var card = new Border
        {
            Width = cardW,
            Height = cardH,
            Background = BrushFromKey("Evtarel.Surface.ChatCanvas"),
            Padding = new Thickness(20)
        };
        TextOptions.SetTextFormattingMode(card, TextFormattingMode.Ideal);
        TextOptions.SetTextRenderingMode(card, TextRenderingMode.ClearType);

        var inner = new Border
        {
            Background = BrushFromKey("Evtarel.Surface.Elevated"),
            BorderBrush = BrushFromKey("Evtarel.Border.Subtle"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(22, 18, 22, 18)
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Header row: title left, legend right.
        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleSp = new StackPanel();
        titleSp.Children.Add(new TextBlock
        {
            Text = snapshot.DisplayProjectTitle + "  ·  " + scope.Name,
        FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = BrushFromKey("Evtarel.Text.Primary")
        });
        var statusDateDisp = string.IsNullOrWhiteSpace(snapshot.StatusDateDisplay) ? snapshot.StatusDate : snapshot.StatusDateDisplay;
        titleSp.Children.Add(new TextBlock
        {
            Text = snapshot.Revision + "  ·  Status Date: " + statusDateDisp + "  ·  S-Curve & Forecast",
        FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushFromKey("Evtarel.Text.Secondary"),
            Margin = new Thickness(0, 2, 0, 0)
        });
        headerGrid.Children.Add(titleSp);

        var legendStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        AddCardLegendPill(legendStack, "Planned", "Evtarel.Accent.Blue");
        // Legend colours match the chart: red for the actual series when the scope is delayed,
        // green otherwise. The completion entry appears only when a completion date exists.
        AddCardLegendPill(legendStack, "Actual", scope.IsDelay ? "Evtarel.Accent.Red" : "Evtarel.Accent.Green");
        if (scope.EstimatedCompletion != null && scope.EstimatedCompletion.HasDate)
        {
            AddCardLegendPill(legendStack, "Est. Completion", "Evtarel.Accent.Amber");
        }
        Grid.SetColumn(legendStack, 1);
        headerGrid.Children.Add(legendStack);
        Grid.SetRow(headerGrid, 0);
        grid.Children.Add(headerGrid);

        // KPI row.
        var kpiOuter = new Border
        {
            Background = BrushFromKey("Evtarel.Surface.Subtle"),
            BorderBrush = BrushFromKey("Evtarel.Border.Subtle"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 0, 0, 14)
        };
        var kpiGrid = new Grid();
        kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

        AddCardKpi(kpiGrid, 0, "ACTUAL PROGRESS", string.Create(CultureInfo.InvariantCulture, $"{scope.ActualPct:0.0}%"), "Evtarel.Text.Primary");
        AddCardKpi(kpiGrid, 1, "PLANNED", string.Create(CultureInfo.InvariantCulture, $"{scope.PlannedPct:0.0}%"), "Evtarel.Accent.Blue");
        // Only a positive variance above 0.05 gets an explicit plus. A negative value carries its
        // own minus from formatting. A non-zero day count is appended, such as " · +4d".
        string vSign = scope.VariancePct > 0.05 ? "+" : string.Empty;
        string vTail = scope.AheadDelayDays is null || scope.AheadDelayDays == 0
            ? string.Empty
            : $" · {(scope.AheadDelayDays > 0 ? "+" : "")}{(int)scope.AheadDelayDays}d";
        AddCardKpi(kpiGrid, 2,
            "VARIANCE",
            string.Create(CultureInfo.InvariantCulture, $"{vSign}{scope.VariancePct:0.0}%{vTail}"),
            scope.IsDelay ? "Evtarel.Soft.RedFg" : (scope.IsAhead ? "Evtarel.Soft.GreenFg" : "Evtarel.Soft.BlueFg"),
            string.IsNullOrWhiteSpace(scope.PlannedFinishDisplay) ? string.Empty : "Planned Finish: " + scope.PlannedFinishDisplay);

        var ecd = scope.EstimatedCompletion;
        if (ecd != null && ecd.HasDate)
        {
            // With a confidence band, the sub-line shows the compact SPI text and the range.
            // Otherwise it shows the SPI summary. A completed scope without a date shows a
            // completed status instead.
            string sub = ecd.HasConfidenceBand
                ? ecd.CompactSpiText + " · " + ecd.ConfidenceRangeText
                : ecd.SpiSummaryText;
            AddCardKpi(kpiGrid, 3,
                "ESTIMATED COMPLETION",
                ecd.DisplayDateText + " (" + ecd.DayDeltaPillText + ")",
                ecd.IsAhead ? "Evtarel.Soft.GreenFg" : (ecd.IsOnTrack ? "Evtarel.Soft.BlueFg" : "Evtarel.Soft.AmberFg"),
                sub);
        }
        else if (scope.IsCompleted)
        {
            AddCardKpi(kpiGrid, 3, "STATUS", "100% Completed", "Evtarel.Soft.GreenFg");
        }

        kpiOuter.Child = kpiGrid;
        Grid.SetRow(kpiOuter, 1);
        grid.Children.Add(kpiOuter);

        // The chart is created with the light palette forced, so the image does not depend on the
        // current theme or on resource lookup in a tree that is never shown. Each property setter
        // triggers a rebuild, which returns early while no series is set.
        var chart = new WeeklyProgressSCurveChartControl
        {
            _forceLightPalette = true,
            IsCompact = false,
            ChartMode = mode,
            ChartRange = range,
            ShowDataLabels = showDataLabels,
            Width = 954.0,
            Height = 310.0,
            IsHitTestVisible = false
        };
        // Passes the snapshot's selected date, so the exported chart focuses the same week as the
        // interactive one.
        chart.SetSeries(scope.Points, scope.StatusWeekIndex, scope.SacWeekIndex,
            scope.EstimatedCompletion, scope.IsDelay, snapshot.SelectedAsOfDate);

        Grid.SetRow(chart, 2);
        grid.Children.Add(chart);

        var footer = new TextBlock
        {
            Text = "EVTAREL Discuss · Earned Schedule S-Curve & Forecast Engine",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushFromKey("Evtarel.Text.Muted"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0)
        };
        Grid.SetRow(footer, 3);
        grid.Children.Add(footer);

        inner.Child = grid;
        card.Child = inner;

        // The card is never shown, so layout is forced by hand. Measure, arrange and update give
        // the chart its real size. The chart is then rebuilt at that size and laid out again
        // before rendering.
        card.Measure(new Size(cardW, cardH));
        card.Arrange(new Rect(0, 0, cardW, cardH));
        card.UpdateLayout();
        chart.RebuildVisuals();
        card.UpdateLayout();

        // Pbgra32 keeps the rounded card corners and translucent fills blended correctly in the
        // encoded image.
        var bitmap = new RenderTargetBitmap(
            (int)System.Math.Round(cardW * renderScale),
            (int)System.Math.Round(cardH * renderScale),
            renderDpi, renderDpi, PixelFormats.Pbgra32);
        bitmap.Render(card);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Always reads the light palette. A key missing from it falls back to one fixed hex colour
    /// rather than failing. Brushes are frozen before being returned.
    /// </summary>
    internal static Brush BrushFromKey(string key, byte alpha = 255)
    {
        var hex = ThemePalette.LightHex.TryGetValue(key, out var h) ? h : "#0F172A";
        var color = ThemePalette.ParseHexColor(hex);
        if (alpha != 255) color = Color.FromArgb(alpha, color.R, color.G, color.B);
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Adds a coloured dot and its caption as two siblings in the horizontal legend. The dot's left
    /// margin spaces entries apart.
    /// </summary>
    private static void AddCardLegendPill(StackPanel stack, string text, string colorKey)
    {
        var children = stack.Children;
        var acc = new Ellipse { Width = 8, Height = 8, Fill = BrushFromKey(colorKey), Margin = new Thickness(10, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
        children.Add(acc);
        stack.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrushFromKey("Evtarel.Text.Secondary"),
            VerticalAlignment = VerticalAlignment.Center
        });
    }

    /// <summary>
    /// Adds a KPI column holding a caption, a large coloured value and an optional sub-line that is
    /// omitted when blank. The right margin separates columns.
    /// </summary>
    private static void AddCardKpi(Grid kpiGrid, int col, string lbl, string valText, string valColorKey, string? sub = "")
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 28, 0) };
        sp.Children.Add(new TextBlock
        {
            Text = lbl,
            FontSize = 9.5,
            FontWeight = FontWeights.Bold,
            Foreground = BrushFromKey("Evtarel.Text.Muted")
        });
        sp.Children.Add(new TextBlock
        {
            Text = valText,
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = BrushFromKey(valColorKey),
            Margin = new Thickness(0, 1, 0, 0)
        });
        if (!string.IsNullOrWhiteSpace(sub))
        {
            sp.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrushFromKey("Evtarel.Text.Secondary")
            });
        }
        Grid.SetColumn(sp, col);
        kpiGrid.Children.Add(sp);
    }
}
