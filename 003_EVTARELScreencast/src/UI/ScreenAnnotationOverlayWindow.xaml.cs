/*
 * Lays a borderless, topmost, transparent window over a target, given either as explicit screen
 * bounds or as a window handle, and keeps it aligned by polling every 120 ms. Mouse input on the
 * canvas becomes normalized 0–1 coordinates that go to the shared ScreenAnnotationModel. The
 * model's Changed event drives click-through switching, the laser fade timer and a redraw. Strokes
 * are rebuilt on their own child canvas only when the model changed, the size moved or a cheap
 * fingerprint differs, while the laser trail is redrawn every frame. The window truly closes only
 * through AllowCloseAndClose; any other close just hides it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using EVTAREL.Screencast.Capture;
using EVTAREL.Screencast.Logging;

namespace EVTAREL.Screencast.UI;

public partial class ScreenAnnotationOverlayWindow : Window
{
    /// <summary>
    /// Extended style bit that stops the window from taking activation when clicked; it is set
    /// together with WS_EX_TRANSPARENT in click-through mode.
    /// </summary>
    private const long WS_EX_NOACTIVATE = 0x08000000;

    private readonly ScreenAnnotationModel _model;
    /// <summary>
    /// Re-reads the target's position every 120 ms so the overlay follows a target that moves or
    /// resizes.
    /// </summary>
    private readonly DispatcherTimer _boundsSyncTimer;
    /// <summary>
    /// Ticks at roughly 60 frames per second, and only while the model reports an active laser, so
    /// trail segments fade with age.
    /// </summary>
    private readonly DispatcherTimer _laserFadeTimer;

    // Render cache — avoids rebuilding the whole stroke layer when nothing has changed.
    private long _lastRenderedStrokesVersion = -1;
    /// <summary>
    /// Canvas size at the last stroke rebuild; -1 forces the first render to rebuild, since any
    /// real size differs from it by more than 0.5.
    /// </summary>
    private double _lastRenderedWidth = -1;
    private double _lastRenderedHeight = -1;

    /// <summary>
    /// Used only when _screenBounds is missing or empty; zero means there is no target window.
    /// </summary>
    private nint _targetHwnd;
    private System.Drawing.Rectangle? _screenBounds;
    /// <summary>
    /// Native handle of this overlay, zero until SourceInitialized; native style changes are
    /// skipped while it is zero.
    /// </summary>
    private nint _overlayHwnd;
    /// <summary>
    /// True from a left-button press with an active tool until release or until the pointer leaves
    /// the window, so each stroke is ended once.
    /// </summary>
    private bool _isDrawing;
    /// <summary>
    /// Lets Closing go ahead; only AllowCloseAndClose sets it.
    /// </summary>
    private bool _allowClose;

    public ScreenAnnotationOverlayWindow(ScreenAnnotationModel model, nint targetHwnd, System.Drawing.Rectangle? screenBounds)
    {
        InitializeComponent();

        _model = model ?? throw new ArgumentNullException(nameof(model));
        _targetHwnd = targetHwnd;
        _screenBounds = screenBounds;

        _boundsSyncTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        _boundsSyncTimer.Tick += (_, _) => SyncTargetBounds();

        _laserFadeTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _laserFadeTimer.Tick += (_, _) =>
        {
            // The timer stops once the laser has faded, but the render below still runs, so the
            // final state is drawn instead of leaving the previous frame on screen.
            if (!_model.HasActiveLaser())
            {
                _laserFadeTimer.Stop();
            }

            // false lets RenderAnnotations skip the stroke rebuild unless the fingerprint or the
            // size changed.
            RenderAnnotations(strokesMayHaveChanged: false);
        };

        SourceInitialized += OnSourceInitialized;
        Loaded += (_, _) =>
        {
            SyncTargetBounds();
            // With no tool selected the overlay starts in click-through mode, so the desktop
            // beneath stays usable.
            ApplyClickThroughMode(_model.ActiveTool == AnnotationTool.None);
            _boundsSyncTimer.Start();
            RenderAnnotations();
        };
        Closing += (_, e) =>
        {
            if (!_allowClose)
            {
                // Cancelling and hiding keeps the window object and its model subscription alive,
                // so Show can be called on it again.
                e.Cancel = true;
                Hide();
            }
        };
        Closed += (_, _) =>
        {
            _boundsSyncTimer.Stop();
            _laserFadeTimer.Stop();
            // Unsubscribing drops the model's reference to this window's handler once it is
            // closed.
            _model.Changed -= OnModelChanged;
        };

        // OnModelChanged routes its work through RunOnUi, so the handler works whichever thread
        // raises Changed.
        _model.Changed += OnModelChanged;

        // Handlers sit on AnnotationCanvas; both child canvases have hit testing off, so clicks on
        // drawn shapes still reach it.
        AnnotationCanvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
        AnnotationCanvas.MouseMove += Canvas_MouseMove;
        AnnotationCanvas.MouseLeftButtonUp += Canvas_MouseLeftButtonUp;
        // Leaving the window ends the stroke in progress, so the model is not left with an open
        // stroke when the button is released outside.
        MouseLeave += (_, _) =>
        {
            if (_isDrawing)
            {
                _isDrawing = false;
                AnnotationCanvas.ReleaseMouseCapture();
                _model.EndStroke();
            }
        };

        KeyDown += Overlay_KeyDown;
    }

    /// <summary>
    /// Can be called from any thread; the next 120 ms poll keeps following the new target.
    /// </summary>
    public void UpdateTarget(nint targetHwnd, System.Drawing.Rectangle? screenBounds)
    {
        RunOnUi(() =>
        {
            _targetHwnd = targetHwnd;
            _screenBounds = screenBounds;
            SyncTargetBounds();
        });
    }

    public void AllowCloseAndClose()
    {
        // Runs on the UI thread; the timers stop before Close so no tick runs against a closing
        // window.
        RunOnUi(() =>
        {
            _allowClose = true;
            _boundsSyncTimer.Stop();
            _laserFadeTimer.Stop();
            try
            {
                Close();
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Runs inline on the UI thread, otherwise queues asynchronously, so callers on other threads
    /// return before the action runs; once dispatcher shutdown has begun the action is dropped.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.BeginInvoke(action);
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The native handle exists only from SourceInitialized on, which is why capture exclusion
        // and the extended styles are set here.
        _overlayHwnd = new WindowInteropHelper(this).Handle;
        if (_overlayHwnd == IntPtr.Zero)
            return;

        try
        {
            // Capture-safe mode (WDA_EXCLUDEFROMCAPTURE): the overlay stays visible on screen
            // but never appears in the shared/captured display surface.
            Win32Interop.SetWindowDisplayAffinity(_overlayHwnd, Win32Interop.WDA_EXCLUDEFROMCAPTURE);
        }
        catch (Exception ex)
        {
            ScreencastLogger.Warn("[ScreenAnnotationOverlay] SetWindowDisplayAffinity warning: " + ex.Message);
        }

        ApplyClickThroughMode(_model.ActiveTool == AnnotationTool.None);
    }

    private void OnModelChanged()
    {
        RunOnUi(() =>
        {
            var tool = _model.ActiveTool;
            ApplyClickThroughMode(tool == AnnotationTool.None);

            // Starts the fade timer when a laser becomes active and stops it when none is active;
            // a timer already in the right state is left alone.
            if (_model.HasActiveLaser() && !_laserFadeTimer.IsEnabled)
            {
                _laserFadeTimer.Start();
            }
            else if (!_model.HasActiveLaser() && _laserFadeTimer.IsEnabled)
            {
                _laserFadeTimer.Stop();
            }

            // true forces a full stroke rebuild because the model reported a change, even if the
            // fingerprint would not notice it.
            RenderAnnotations(strokesMayHaveChanged: true);
        });
    }

    /// <summary>
    /// WS_EX_TOOLWINDOW is always added, which keeps the overlay out of the taskbar and the Alt+Tab
    /// list. Click-through adds WS_EX_TRANSPARENT and WS_EX_NOACTIVATE so mouse input goes to the
    /// windows below; edit mode clears both and keeps every other bit. Example: with clickThrough
    /// false, TOOLWINDOW|TRANSPARENT comes back as TOOLWINDOW alone.
    /// </summary>
    internal static long ComputeUpdatedExStyle(long currentExStyle, bool clickThrough)
    {
        var updated = currentExStyle | Win32Interop.WS_EX_TOOLWINDOW;

        if (clickThrough)
        {
            updated |= Win32Interop.WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
        }
        else
        {
            updated &= ~Win32Interop.WS_EX_TRANSPARENT;
            updated &= ~WS_EX_NOACTIVATE;
        }

        return updated;
    }

    private void ApplyClickThroughMode(bool clickThrough)
    {
        // Background and cursor are set even before the handle exists; the native part below waits
        // for SourceInitialized.
        OverlayRootBorder.Background = clickThrough ? Brushes.Transparent : CreateTransparentHitTestBrush();
        Cursor = clickThrough ? Cursors.Arrow : Cursors.Cross;

        if (_overlayHwnd == IntPtr.Zero)
            return;

        try
        {
            var ex = Win32Interop.GetWindowLong(_overlayHwnd, Win32Interop.GWL_EXSTYLE);
            var updated = ComputeUpdatedExStyle(ex, clickThrough);

            // Writes only when a bit actually changed, so a model change that keeps the same tool
            // costs a single read.
            if (updated != ex)
            {
                Win32Interop.SetWindowLong(_overlayHwnd, Win32Interop.GWL_EXSTYLE, updated);
            }
        }
        catch
        {
        }
    }

    private static SolidColorBrush CreateTransparentHitTestBrush()
    {
        // Alpha 1 keeps the overlay hit-testable yet visually transparent in edit mode.
        var brush = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        // Frozen, so the brush cannot be changed afterwards; a new one is made on each call.
        brush.Freeze();
        return brush;
    }

    private void SyncTargetBounds()
    {
        // While hidden, the overlay stays where it was; the timer keeps ticking but does nothing.
        if (!IsVisible)
            return;

        double x;
        double y;
        double w;
        double h;

        // Explicit bounds win over the window handle; a rectangle with zero or negative width or
        // height falls through to the handle.
        if (_screenBounds is { Width: > 0, Height: > 0 } bounds)
        {
            x = bounds.X;
            y = bounds.Y;
            w = bounds.Width;
            h = bounds.Height;
        }
        else if (_targetHwnd != IntPtr.Zero && Win32Interop.IsWindow(_targetHwnd))
        {
            // A minimized target leaves the overlay at its last position.
            if (Win32Interop.IsIconic(_targetHwnd))
                return;

            var rect = Win32Interop.GetAccurateWindowBounds(_targetHwnd);
            if (rect.Width <= 0 || rect.Height <= 0)
                return;

            x = rect.Left;
            y = rect.Top;
            w = rect.Width;
            h = rect.Height;
        }
        else
        {
            return;
        }

        // Screen coordinates are device pixels, while Left, Top, Width and Height are
        // device-independent units, so TransformFromDevice converts between them. Example at 150%
        // scaling: a 1920×1080 target at (0,0) becomes 1280×720 units. With no composition target
        // the identity is used.
        Matrix transform = Matrix.Identity;
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is not null)
        {
            transform = source.CompositionTarget.TransformFromDevice;
        }

        var topLeft = transform.Transform(new Point(x, y));
        var bottomRight = transform.Transform(new Point(x + w, y + h));

        // A floor of 40 units keeps the overlay usable over tiny targets.
        var width = Math.Max(40, bottomRight.X - topLeft.X);
        var height = Math.Max(40, bottomRight.Y - topLeft.Y);

        // A one-unit tolerance stops rounding noise from resetting position and size on every
        // tick.
        if (Math.Abs(Left - topLeft.X) > 1) Left = topLeft.X;
        if (Math.Abs(Top - topLeft.Y) > 1) Top = topLeft.Y;
        if (Math.Abs(Width - width) > 1) Width = width;
        if (Math.Abs(Height - height) > 1) Height = height;
    }

    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_model.ActiveTool == AnnotationTool.None)
            return;

        // Focus lets Escape and Ctrl+Z reach Overlay_KeyDown.
        Focus();

        // Max(1.0) keeps the division defined before the canvas has been laid out.
        var width = Math.Max(1.0, AnnotationCanvas.ActualWidth);
        var height = Math.Max(1.0, AnnotationCanvas.ActualHeight);
        var point = e.GetPosition(AnnotationCanvas);

        _isDrawing = true;
        AnnotationCanvas.CaptureMouse();
        // Coordinates are stored as fractions of the canvas, e.g. x 300 on a 1200-wide canvas
        // becomes 0.25, so strokes scale with the overlay when the target resizes. Mouse capture
        // keeps move and release events coming even if the pointer leaves the canvas.
        _model.BeginStroke(point.X / width, point.Y / height);
        e.Handled = true;
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        var tool = _model.ActiveTool;
        if (tool == AnnotationTool.None)
            return;

        var width = Math.Max(1.0, AnnotationCanvas.ActualWidth);
        var height = Math.Max(1.0, AnnotationCanvas.ActualHeight);
        var point = e.GetPosition(AnnotationCanvas);

        // Laser points are added on every move, whether or not a button is held, and never start a
        // stroke.
        if (tool == AnnotationTool.Laser)
        {
            _model.AddLaserPoint(point.X / width, point.Y / height);
            return;
        }

        // If no button is held, a stale _isDrawing is ignored.
        if (_isDrawing && e.LeftButton == MouseButtonState.Pressed)
        {
            _model.UpdateStroke(point.X / width, point.Y / height);
        }
    }

    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release with no stroke in progress passes through unhandled.
        if (!_isDrawing)
            return;

        _isDrawing = false;
        AnnotationCanvas.ReleaseMouseCapture();
        _model.EndStroke();
        e.Handled = true;
    }

    private void Overlay_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Dropping the tool raises Changed, which puts the overlay back in click-through mode.
            _model.SetTool(AnnotationTool.None);
            e.Handled = true;
            return;
        }

        // Ctrl must be held; other modifiers held alongside it still count.
        if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            _model.Undo();
            e.Handled = true;
        }
    }

    // Lightweight content-fingerprint: changes whenever stroke count or last-point position changes.
    // Used to skip the expensive full-canvas Children.Clear + rebuild when strokes are stable.
    private static long ComputeStrokeRenderVersion(IReadOnlyList<AnnotationStroke> strokes)
    {
        // unchecked makes overflow wrap instead of throwing in a checked build, and the
        // multiply-and-add hash relies on that.
        unchecked
        {
            long hash = 17L;
            hash = hash * 31 + strokes.Count;
            for (int i = 0; i < strokes.Count; i++)
            {
                var stroke = strokes[i];
                hash = hash * 31 + (int)stroke.Tool;
                hash = hash * 31 + stroke.ArgbColor;
                hash = hash * 31 + (stroke.Points?.Count ?? 0);
                if (stroke.Points is { Count: > 0 } pts)
                {
                    var last = pts[pts.Count - 1];
                    hash = hash * 31 + BitConverter.DoubleToInt64Bits(last.X);
                    hash = hash * 31 + BitConverter.DoubleToInt64Bits(last.Y);
                }
            }
            return hash;
        }
    }

    private void RenderAnnotations(bool strokesMayHaveChanged = true)
    {
        // Before layout ActualWidth is 0, so the window's Width is used; NaN (Width not set) or a
        // size of 1 or less skips rendering.
        var width = AnnotationCanvas.ActualWidth > 1 ? AnnotationCanvas.ActualWidth : Width;
        var height = AnnotationCanvas.ActualHeight > 1 ? AnnotationCanvas.ActualHeight : Height;

        if (width <= 1 || height <= 1 || double.IsNaN(width) || double.IsNaN(height))
            return;

        var snapshot = _model.GetRenderSnapshot();
        var strokesVersion = ComputeStrokeRenderVersion(snapshot.Strokes);
        // A half-unit tolerance treats small rounding as no change.
        var sizeChanged = Math.Abs(width - _lastRenderedWidth) > 0.5 || Math.Abs(height - _lastRenderedHeight) > 0.5;

        // Clearing and re-adding every shape is the expensive path; laser ticks pass false and
        // reach it only when the fingerprint or size changed.
        if (strokesMayHaveChanged || sizeChanged || strokesVersion != _lastRenderedStrokesVersion)
        {
            StrokesCanvas.Children.Clear();
            foreach (var stroke in snapshot.Strokes)
            {
                RenderStroke(stroke, width, height);
            }
            _lastRenderedStrokesVersion = strokesVersion;
            _lastRenderedWidth = width;
            _lastRenderedHeight = height;
        }

        // Laser trail animates every frame — re-render unconditionally.
        LaserCanvas.Children.Clear();
        if (snapshot.LaserPoints.Count > 0)
        {
            // SnapshotTickMs is the one clock each point's age is measured against, so all
            // segments of a frame fade consistently.
            RenderLaserTrail(snapshot.LaserPoints, width, height, snapshot.SnapshotTickMs);
        }
    }

    /// <summary>
    /// Unpacks a 0xAARRGGBB value, e.g. 0x80FF0000 gives alpha 128, red 255, green 0 and blue 0.
    /// </summary>
    private static Color MediaColorFromArgb(uint argb)
    {
        var a = (byte)((argb >> 24) & 0xFF);
        var r = (byte)((argb >> 16) & 0xFF);
        var g = (byte)((argb >> 8) & 0xFF);
        var b = (byte)(argb & 0xFF);
        return Color.FromArgb(a, r, g, b);
    }

    private void RenderStroke(AnnotationStroke stroke, double w, double h)
    {
        if (stroke.Points is not { Count: > 0 })
            return;

        var color = MediaColorFromArgb(stroke.ArgbColor);
        // Highlighter alpha is capped: any alpha above 130 becomes 115 (255 gives 115), while 120
        // stays 120, so what lies underneath shows through.
        if (stroke.Tool == AnnotationTool.Highlighter && color.A > 130)
        {
            color = Color.FromArgb(115, color.R, color.G, color.B);
        }

        var brush = new SolidColorBrush(color);
        brush.Freeze();

        // Rectangles and arrows use only the first and last points; with fewer than two points
        // they fall through to the polyline.
        if (stroke.Tool == AnnotationTool.Rectangle && stroke.Points.Count >= 2)
        {
            var p0 = new Point(stroke.Points[0].X * w, stroke.Points[0].Y * h);
            var p1 = new Point(stroke.Points[^1].X * w, stroke.Points[^1].Y * h);
            // The fill reuses the stroke colour at alpha 24 for a faint tint.
            var fill = new SolidColorBrush(Color.FromArgb(24, color.R, color.G, color.B));
            fill.Freeze();

            var rect = new Rectangle
            {
                Width = Math.Max(2, Math.Abs(p1.X - p0.X)),
                Height = Math.Max(2, Math.Abs(p1.Y - p0.Y)),
                Stroke = brush,
                StrokeThickness = stroke.StrokeThicknessPx,
                Fill = fill,
                RadiusX = 3,
                RadiusY = 3
            };

            // Taking the smaller corner coordinates gives the same rectangle whichever way the
            // drag went; width and height are at least 2.
            Canvas.SetLeft(rect, Math.Min(p0.X, p1.X));
            Canvas.SetTop(rect, Math.Min(p0.Y, p1.Y));
            StrokesCanvas.Children.Add(rect);
            return;
        }

        if (stroke.Tool == AnnotationTool.Arrow && stroke.Points.Count >= 2)
        {
            var start = new Point(stroke.Points[0].X * w, stroke.Points[0].Y * h);
            var end = new Point(stroke.Points[^1].X * w, stroke.Points[^1].Y * h);

            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            // An arrow shorter than 2 units draws nothing, which also avoids dividing by a zero
            // distance.
            if (distance < 2)
                return;

            // Head length is 28% of the arrow length clamped to 12–26, and head width is 48% of
            // that. Example: length 100 gives 26 and 12.48, and length 20 gives 12 and 5.76. The
            // shaft stops 0.72 head lengths short of the tip (18.72 in the first case), so its
            // round cap stays inside the head.
            var headLength = Math.Clamp(distance * 0.28, 12.0, 26.0);
            var headWidth = headLength * 0.48;
            var ux = dx / distance;
            var uy = dy / distance;

            var line = new Line
            {
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X - ux * (headLength * 0.72),
                Y2 = end.Y - uy * (headLength * 0.72),
                Stroke = brush,
                StrokeThickness = stroke.StrokeThicknessPx,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            StrokesCanvas.Children.Add(line);

            // (nx, ny) is the unit normal; the two base corners sit headWidth on each side of the
            // point headLength back from the tip.
            var nx = -uy;
            var ny = ux;

            var head = new Polygon
            {
                Fill = brush,
                Points =
                [
                    end,
                    new Point(end.X - ux * headLength + nx * headWidth, end.Y - uy * headLength + ny * headWidth),
                    new Point(end.X - ux * headLength - nx * headWidth, end.Y - uy * headLength - ny * headWidth)
                ]
            };
            StrokesCanvas.Children.Add(head);
            return;
        }

        // Pens, highlighters and any other tool draw as a round-jointed polyline through all their
        // points.
        var polyline = new Polyline
        {
            Stroke = brush,
            StrokeThickness = stroke.StrokeThicknessPx,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };

        for (var i = 0; i < stroke.Points.Count; i++)
        {
            polyline.Points.Add(new Point(stroke.Points[i].X * w, stroke.Points[i].Y * h));
        }

        StrokesCanvas.Children.Add(polyline);
    }

    private void RenderLaserTrail(IReadOnlyList<LaserTrailPoint> trail, double w, double h, long nowMs)
    {
        // Segments start from the second point, and each fades by the age of its newer point over
        // 900 ms. Example: at 450 ms the opacity is 0.5, alpha is Math.Round(107.5) = 108 and
        // thickness is 3.25; from about 882 ms the segment is skipped.
        for (var i = 1; i < trail.Count; i++)
        {
            var previous = trail[i - 1];
            var current = trail[i];
            var ageMs = Math.Max(0, nowMs - current.TickMs);
            var opacity = Math.Clamp(1.0 - (ageMs / 900.0), 0.0, 1.0);
            if (opacity <= 0.02)
                continue;

            var segmentBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(215 * opacity), 239, 68, 68));
            segmentBrush.Freeze();

            LaserCanvas.Children.Add(new Line
            {
                X1 = previous.X * w,
                Y1 = previous.Y * h,
                X2 = current.X * w,
                Y2 = current.Y * h,
                Stroke = segmentBrush,
                StrokeThickness = Math.Max(2f, 6.5f * opacity),
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }

        // The tip is the last point; the trail is never empty here because RenderAnnotations calls
        // this only when Count > 0. The tip disappears below 0.05 opacity, at about 855 ms.
        var tip = trail[^1];
        var tipAgeMs = Math.Max(0, nowMs - tip.TickMs);
        var tipOpacity = Math.Clamp(1.0 - (tipAgeMs / 900.0), 0.0, 1.0);
        if (tipOpacity <= 0.05)
            return;

        var center = new Point(tip.X * w, tip.Y * h);

        // A translucent 26-unit glow and an 11-unit white dot with a coloured ring are both
        // centred on the tip by offsetting each by half its size.
        var glowBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(95 * tipOpacity), 239, 68, 68));
        glowBrush.Freeze();
        var glow = new Ellipse
        {
            Width = 26,
            Height = 26,
            Fill = glowBrush
        };
        Canvas.SetLeft(glow, center.X - 13);
        Canvas.SetTop(glow, center.Y - 13);
        LaserCanvas.Children.Add(glow);

        var dotBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(245 * tipOpacity), 239, 68, 68));
        dotBrush.Freeze();
        var dot = new Ellipse
        {
            Width = 11,
            Height = 11,
            Fill = Brushes.White,
            Stroke = dotBrush,
            StrokeThickness = 2.4
        };
        Canvas.SetLeft(dot, center.X - 5.5);
        Canvas.SetTop(dot, center.Y - 5.5);
        LaserCanvas.Children.Add(dot);
    }
}
