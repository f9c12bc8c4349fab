/*
 * Clips any FrameworkElement that has a CornerRadius attached to a rounded outline, and rebuilds
 * that clip when the element's size changes. Setting the radius hooks SizeChanged once per element
 * and builds the first clip. Later size changes rebuild the clip right away, unless an interactive
 * resize is active and a clip already exists. In that case the element is queued once and rebuilt
 * when the resize session ends. The queue is one static list of weak references guarded by a
 * single lock. UpdateClip skips work when the size and radius match the last clip it built.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Attached property that clips an element to a rounded-corner outline matching the given <see cref="CornerRadius"/>.
/// Clip updates are deferred while an interactive window resize is in progress.
/// </summary>
public static class BorderClip
{
    /// <summary>
    /// Public attached property; every change, including the first set, goes through
    /// OnCornerRadiusChanged.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(BorderClip),
            new PropertyMetadata(new CornerRadius(0), OnCornerRadiusChanged));

    /// <summary>
    /// Marks that OnElementSizeChanged is already subscribed, so repeated radius changes never add
    /// the handler twice.
    /// </summary>
    private static readonly DependencyProperty IsHookedProperty =
        DependencyProperty.RegisterAttached(
            "IsHooked",
            typeof(bool),
            typeof(BorderClip),
            new PropertyMetadata(false));

    /// <summary>
    /// True while the element waits in DeferredResizeElements, so it is queued at most once per
    /// resize session.
    /// </summary>
    private static readonly DependencyProperty PendingResizeRefreshProperty =
        DependencyProperty.RegisterAttached(
            "PendingResizeRefresh",
            typeof(bool),
            typeof(BorderClip),
            new PropertyMetadata(false));

    /// <summary>
    /// Size and radius the current clip was built for; it is cleared whenever the clip is removed,
    /// so the cache never outlives the clip.
    /// </summary>
    private static readonly DependencyProperty LastClipKeyProperty =
        DependencyProperty.RegisterAttached(
            "LastClipKey",
            typeof(ClipCacheKey?),
            typeof(BorderClip));

    /// <summary>
    /// Ensures ResizeEnded is subscribed at most once for the class; it is read and written only
    /// under DeferredLock.
    /// </summary>
    private static bool _resizeEndedHooked;
    private static readonly object DeferredLock = new();
    /// <summary>
    /// Weak references let an element that is dropped before the resize ends be collected; dead
    /// entries are skipped when the batch runs.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> DeferredResizeElements = new();

    public static CornerRadius GetCornerRadius(DependencyObject obj)
        => (CornerRadius)obj.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        => obj.SetValue(CornerRadiusProperty, value);

    private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;
        if (!(bool)el.GetValue(IsHookedProperty))
        {
            el.SetValue(IsHookedProperty, true);
            el.SizeChanged += OnElementSizeChanged;
        }
        UpdateClip(el);
    }

    private static void OnElementSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // Elements with no clip yet are built immediately, so an element first laid out during a
        // resize still gets its corners.
        if (InteractiveResizeSession.IsActive && el.Clip is not null)
        {
            // Defer rebuilding the clip until the interactive resize has ended.
            if (!(bool)el.GetValue(PendingResizeRefreshProperty))
            {
                el.SetValue(PendingResizeRefreshProperty, true);
                lock (DeferredLock)
                {
                    if (!_resizeEndedHooked)
                    {
                        _resizeEndedHooked = true;
                        InteractiveResizeSession.ResizeEnded += OnInteractiveResizeEnded;
                    }

                    DeferredResizeElements.Add(new WeakReference<FrameworkElement>(el));
                }
            }

            return;
        }

        UpdateClip(el);
    }

    private static void OnInteractiveResizeEnded(object? sender, EventArgs e)
    {
        List<WeakReference<FrameworkElement>> batch;
        lock (DeferredLock)
        {
            if (DeferredResizeElements.Count == 0) return;
            // The list is copied and cleared under the lock and processed outside it, so the lock
            // is not held while clips are rebuilt.
            batch = new List<WeakReference<FrameworkElement>>(DeferredResizeElements);
            DeferredResizeElements.Clear();
        }

        foreach (WeakReference<FrameworkElement> wr in batch)
        {
            if (!wr.TryGetTarget(out FrameworkElement? el)) continue;
            // The handler does not assume it runs on the element's thread; an element owned by
            // another dispatcher is rebuilt there, and its pending flag is cleared there too.
            if (el.Dispatcher.CheckAccess())
            {
                el.ClearValue(PendingResizeRefreshProperty);
                UpdateClip(el);
                continue;
            }

            el.Dispatcher.BeginInvoke(() =>
            {
                el.ClearValue(PendingResizeRefreshProperty);
                UpdateClip(el);
            });
        }
    }

    private static void UpdateClip(FrameworkElement element)
    {
        double w = element.ActualWidth, h = element.ActualHeight;
        CornerRadius r = GetCornerRadius(element);
        // Below 0.1 px in either dimension, or with no positive corner, no clip is needed;
        // clearing it also drops the cached key.
        if (w <= 0.1 || h <= 0.1
            || (r.TopLeft <= 0 && r.TopRight <= 0 && r.BottomRight <= 0 && r.BottomLeft <= 0))
        {
            element.Clip = null;
            element.ClearValue(LastClipKeyProperty);
            return;
        }

        // Skips the rebuild when the existing clip was made for nearly the same size (within 0.25
        // px) and exactly the same radius, e.g. 200.0×40.0 followed by 200.2×40.1.
        if (element.Clip is not null
            && element.GetValue(LastClipKeyProperty) is ClipCacheKey prev
            && Math.Abs(prev.W - w) < 0.25
            && Math.Abs(prev.H - h) < 0.25
            && prev.R == r)
            return;

        // Negative radii count as square corners.
        double tl = Math.Max(0, r.TopLeft);
        double tr = Math.Max(0, r.TopRight);
        double br = Math.Max(0, r.BottomRight);
        double bl = Math.Max(0, r.BottomLeft);

        // Two radii that share a side are scaled down together when they exceed it, keeping their
        // ratio: w = 100, tl = 80, tr = 40 gives topW = 120, s ≈ 0.833, tl ≈ 66.7, tr ≈ 33.3. Each
        // pass works on the results of the earlier ones.
        double topW = tl + tr;
        if (topW > w)
        {
            double s = w / topW;
            tl *= s;
            tr *= s;
        }

        double bottomW = bl + br;
        if (bottomW > w)
        {
            double s = w / bottomW;
            bl *= s;
            br *= s;
        }

        double leftH = tl + bl;
        if (leftH > h)
        {
            double s = h / leftH;
            tl *= s;
            bl *= s;
        }

        double rightH = tr + br;
        if (rightH > h)
        {
            double s = h / rightH;
            tr *= s;
            br *= s;
        }

        Geometry? geo;
        // When all four radii are equal within 0.01, a RectangleGeometry is enough; otherwise a
        // path is traced clockwise from the end of the top-left arc, and any arc with zero radius
        // is skipped.
        if (Math.Abs(tl - tr) < 0.01 && Math.Abs(tr - br) < 0.01 && Math.Abs(br - bl) < 0.01)
        {
            geo = new RectangleGeometry(new Rect(0, 0, w, h), tl, tl);
        }
        else
        {
            var sg = new StreamGeometry();
            using (StreamGeometryContext ctx = sg.Open())
            {
                ctx.BeginFigure(new Point(tl, 0), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(w - tr, 0), isStroked: true, isSmoothJoin: false);
                if (tr > 0)
                    ctx.ArcTo(new Point(w, tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(w, h - br), isStroked: true, isSmoothJoin: false);
                if (br > 0)
                    ctx.ArcTo(new Point(w - br, h), new Size(br, br), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(bl, h), isStroked: true, isSmoothJoin: false);
                if (bl > 0)
                    ctx.ArcTo(new Point(0, h - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(0, tl), isStroked: true, isSmoothJoin: false);
                if (tl > 0)
                    ctx.ArcTo(new Point(tl, 0), new Size(tl, tl), 0, false, SweepDirection.Clockwise, true, false);
            }

            geo = sg;
        }

        // Frozen so the geometry cannot change after it is assigned; the key is stored afterwards
        // so the next call can compare against it.
        geo.Freeze();
        element.Clip = geo;
        element.SetValue(LastClipKeyProperty, new ClipCacheKey(w, h, r));
    }

    private readonly record struct ClipCacheKey(double W, double H, CornerRadius R);
}
