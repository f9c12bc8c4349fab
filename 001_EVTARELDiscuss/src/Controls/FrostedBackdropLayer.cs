/*
 * Paints a blurred image of another element behind this panel in one of two modes. In live mode, a
 * VisualBrush points at the source and a BlurEffect blurs it on every render. In static mode, a
 * small pre-blurred bitmap of the whole source is rendered once, and each panel shows an
 * ImageBrush slice of its own region. Load, visibility, parent and property changes all go through
 * RefreshAttachmentAndSync, which checks eligibility, hooks size events on the source and parent,
 * then calls SyncBounds to map the panel's rectangle into source coordinates. Static bitmaps sit
 * in a static weak table keyed by source, so panels over one source share one render, and a
 * debounced timer re-takes the snapshot after moves, resizes or theme changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls;

public sealed class FrostedBackdropLayer : Grid
{
    /// <summary>
    /// One pre-blurred bitmap of a whole source, stored with the source size and blur radius it was
    /// rendered at and its Environment.TickCount64 capture time. Readers compare these fields with
    /// the current source to decide whether the bitmap can still be sliced.
    /// </summary>
    private sealed record SharedSourceSnapshot(
        BitmapSource BlurredBitmap,
        double SourceWidth,
        double SourceHeight,
        double BlurRadius,
        long CapturedTickMs);

    /// <summary>
    /// Must share a visual tree with this panel and be neither this panel nor its ancestor or
    /// descendant, or IsEligibleForLiveBackdrop refuses it.
    /// </summary>
    public static readonly DependencyProperty BackdropSourceProperty =
        DependencyProperty.Register(
            nameof(BackdropSource), typeof(FrameworkElement), typeof(FrostedBackdropLayer),
            new PropertyMetadata(null, OnBackdropPropertyChanged));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(FrostedBackdropLayer),
            new PropertyMetadata(new CornerRadius(0), OnCornerRadiusChanged));

    /// <summary>
    /// Every use clamps the value to 0..48, and a value of 0.1 or less turns the backdrop off.
    /// </summary>
    public static readonly DependencyProperty BlurRadiusProperty =
        DependencyProperty.Register(
            nameof(BlurRadius), typeof(double), typeof(FrostedBackdropLayer),
            new PropertyMetadata(22.0, OnBlurRadiusChanged));

    public static readonly DependencyProperty IsBackdropActiveProperty =
        DependencyProperty.Register(
            nameof(IsBackdropActive), typeof(bool), typeof(FrostedBackdropLayer),
            new PropertyMetadata(true, OnBackdropPropertyChanged));

    /// <summary>
    /// While true, live mode detaches completely, but static mode keeps its current slice and only
    /// stops recapturing.
    /// </summary>
    public static readonly DependencyProperty IsScrollSuspendedProperty =
        DependencyProperty.Register(
            nameof(IsScrollSuspended), typeof(bool), typeof(FrostedBackdropLayer),
            new PropertyMetadata(false, OnBackdropPropertyChanged));

    public static readonly DependencyProperty UseStaticSnapshotProperty =
        DependencyProperty.Register(
            nameof(UseStaticSnapshot), typeof(bool), typeof(FrostedBackdropLayer),
            new PropertyMetadata(false, OnBackdropPropertyChanged));

    /// <summary>
    /// The only child. Its Fill is the live VisualBrush or a frozen snapshot slice, and its
    /// negative margin, equal to the blur pad, lets it overhang the panel so the blurred edges fall
    /// outside the area kept by ClipToBounds.
    /// </summary>
    private readonly Rectangle _blurRect;
    /// <summary>
    /// Created lazily and kept across detaches, so reattaching reuses the same brush and effect
    /// objects.
    /// </summary>
    private VisualBrush? _visualBrush;
    private BlurEffect? _blurEffect;
    private FrameworkElement? _hookedSource;
    private FrameworkElement? _hookedParent;
    /// <summary>
    /// A non-null value means static mode has a current slice; setting it to null is how callers
    /// force the next SyncBounds to capture again.
    /// </summary>
    private ImageBrush? _snapshotBrush;
    private DispatcherTimer? _snapshotRecaptureTimer;
    /// <summary>
    /// Guards the static ThemeChanged subscription against double subscribing, so it must be
    /// cleared wherever the handler is removed.
    /// </summary>
    private bool _themeHooked;
    private static readonly object SharedSnapshotLock = new();
    /// <summary>
    /// Holds source elements as weak keys, so an entry lives only as long as its source; every read
    /// and write here takes SharedSnapshotLock.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, SharedSourceSnapshot> SharedSourceSnapshots = new();

    /// <summary>
    /// The -1 sentinel can never equal a real pad, which is always 0 or more, so the first
    /// SyncBounds always sets the margin.
    /// </summary>
    private double _lastAppliedPad = -1;
    /// <summary>
    /// The last viewbox applied, in source coordinates; Rect.Empty forces the next sync to apply
    /// one again.
    /// </summary>
    private Rect _lastViewbox = Rect.Empty;
    /// <summary>
    /// The layer size at the last full capture; -1 means none yet, so reslicing is refused until
    /// one capture has happened.
    /// </summary>
    private double _lastCapturedWidth = -1;
    private double _lastCapturedHeight = -1;

    public FrostedBackdropLayer()
    {
        // Clicks and focus pass straight through, so the panel never takes input from the content
        // around it.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;

        // A dynamic resource reference, so the panel shows the themed surface whenever no blur
        // fill is attached or the fill is transparent.
        SetResourceReference(BackgroundProperty, "Evtarel.Surface.ChatCanvas");

        _blurRect = new Rectangle
        {
            IsHitTestVisible = false,
            Focusable = false,
            SnapsToDevicePixels = false
        };
        // The static bitmap is at most 112 pixels per side and is stretched up to the panel, and
        // the blur already hides the loss from low-quality scaling.
        RenderOptions.SetBitmapScalingMode(_blurRect, BitmapScalingMode.LowQuality);
        Children.Add(_blurRect);

        // Unloaded always does a full detach, including any static slice and the theme
        // subscription, while a hide may keep a static slice.
        Loaded += OnLoadedOrVisibilityChanged;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
        SizeChanged += OnSizeChanged;
    }

    /// <summary>
    /// The viewbox is assigned later by SyncBounds in absolute source units, and the viewport
    /// covers the whole rectangle, so the chosen source region is stretched onto it.
    /// AutoLayoutContent is off so the brush does not lay out the source itself.
    /// </summary>
    private VisualBrush EnsureLiveVisualBrush()
    {
        return _visualBrush ??= new VisualBrush
        {
            Stretch = Stretch.Fill,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            ViewboxUnits = BrushMappingMode.Absolute,
            ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewport = new Rect(0, 0, 1, 1),
            TileMode = TileMode.None,
            AutoLayoutContent = false
        };
    }

    /// <summary>
    /// Clamped here only at creation; OnBlurRadiusChanged keeps the radius current afterwards.
    /// </summary>
    private BlurEffect EnsureLiveBlurEffect()
    {
        return _blurEffect ??= new BlurEffect
        {
            Radius = Math.Clamp(BlurRadius, 0, 48),
            KernelType = KernelType.Gaussian,
            RenderingBias = RenderingBias.Performance
        };
    }

    public FrameworkElement? BackdropSource
    {
        get => (FrameworkElement?)GetValue(BackdropSourceProperty);
        set => SetValue(BackdropSourceProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public double BlurRadius
    {
        get => (double)GetValue(BlurRadiusProperty);
        set => SetValue(BlurRadiusProperty, value);
    }

    public bool IsBackdropActive
    {
        get => (bool)GetValue(IsBackdropActiveProperty);
        set => SetValue(IsBackdropActiveProperty, value);
    }

    public bool IsScrollSuspended
    {
        get => (bool)GetValue(IsScrollSuspendedProperty);
        set => SetValue(IsScrollSuspendedProperty, value);
    }

    public bool UseStaticSnapshot
    {
        get => (bool)GetValue(UseStaticSnapshotProperty);
        set => SetValue(UseStaticSnapshotProperty, value);
    }

    internal bool IsLiveVisualAttached => _visualBrush?.Visual != null;
    internal bool HasAllocatedLiveResourcesForTests => _visualBrush != null || _blurEffect != null;
    internal bool IsLayoutUpdatedHooked => false;
    internal Rect LastComputedViewbox => _lastViewbox;
    internal bool HasFrozenSnapshot => _snapshotBrush != null;
    internal int SnapshotCaptureCountForTests { get; private set; }

    /// <summary>
    /// Skips the write when the value already matches, so an unchanged call sets no local value and
    /// triggers no refresh.
    /// </summary>
    internal void SetScrollSuspended(bool suspended)
    {
        if (IsScrollSuspended != suspended)
        {
            IsScrollSuspended = suspended;
        }
    }

    /// <summary>
    /// Grows the panel's rectangle in source coordinates by the rounded-up blur radius on every
    /// side, matching the negative margin on _blurRect. Bounds (100, 50, 200, 80) with radius 22
    /// give pad 22 and the viewbox (78, 28, 244, 124), and a radius of 22.3 gives pad 23. Width and
    /// height never drop below 1.
    /// </summary>
    internal static Rect ComputeOverscanViewbox(Rect localBoundsInSource, double blurRadius)
    {
        var pad = Math.Ceiling(Math.Clamp(blurRadius, 0, 48));
        return new Rect(
            localBoundsInSource.X - pad, localBoundsInSource.Y - pad,
            Math.Max(1, localBoundsInSource.Width + 2 * pad),
            Math.Max(1, localBoundsInSource.Height + 2 * pad));
    }

    private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrostedBackdropLayer f && e.NewValue is CornerRadius cr)
        {
            // Only forwards the radius to BorderClip; no resync happens for a corner change.
            BorderClip.SetCornerRadius(f, cr);
        }
    }

    private static void OnBlurRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrostedBackdropLayer f)
        {
            return;
        }
        // NaN or infinity give the live effect radius 0, and other values are held to 0..48, so 60
        // becomes 48.
        var blur = e.NewValue is double v && !double.IsNaN(v) && !double.IsInfinity(v) ? Math.Clamp(v, 0, 48) : 0.0;
        if (f._blurEffect != null)
        {
            f._blurEffect.Radius = blur;
        }

        // Resetting both sentinels makes the next SyncBounds reapply the margin and viewbox for
        // the new pad even if the panel has not moved.
        f._lastAppliedPad = -1;
        f._lastViewbox = Rect.Empty;
        // Clearing the static slice makes that SyncBounds capture again instead of reslicing a
        // bitmap blurred at the old radius.
        f._snapshotBrush = null;
        f.RefreshAttachmentAndSync();
    }

    private static void OnBackdropPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrostedBackdropLayer f)
        {
            f.RefreshAttachmentAndSync();
        }
    }

    private void OnLoadedOrVisibilityChanged(object sender, RoutedEventArgs e)
    {
        RefreshAttachmentAndSync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachLiveVisual();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        RefreshAttachmentAndSync();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncBounds();
    }

    private void OnBackdropSourceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncBounds();
    }

    private void OnParentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncBounds();
    }

    /// <summary>
    /// Reparenting can change the common ancestor and the parent whose size is watched, so the
    /// hooks are rebuilt.
    /// </summary>
    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        RefreshAttachmentAndSync();
    }

    /// <summary>
    /// Scroll suspension disqualifies only live mode, because SyncBounds handles it for static mode
    /// by freezing the current slice. The ancestry checks reject a source that contains or is
    /// contained by this panel, since a brush of an ancestor would draw this panel inside its own
    /// fill. They also reject a source in another tree, which has no common ancestor for
    /// TransformToVisual.
    /// </summary>
    private bool IsEligibleForLiveBackdrop(out FrameworkElement? source)
    {
        source = BackdropSource;
        if (!IsBackdropActive || (!UseStaticSnapshot && IsScrollSuspended) ||
            !IsVisible || !IsLoaded ||
            SystemParameters.HighContrast ||
            source == null ||
            BlurRadius <= 0.1 ||
            source == this)
        {
            return false;
        }

        if (source.IsAncestorOf(this) ||
            IsAncestorOf(source) ||
            FindCommonVisualAncestor(source) == null)
        {
            return false;
        }

        return true;
    }

    private void RefreshAttachmentAndSync()
    {
        if (!IsEligibleForLiveBackdrop(out var source) || source == null)
        {
            // A static panel that is merely hidden keeps its slice so it can reappear without a
            // new capture; every other ineligible case detaches fully.
            if (ShouldPreserveStaticSnapshotOnTransientHide())
            {
                _snapshotRecaptureTimer?.Stop();
            }
            else
            {
                DetachLiveVisual();
            }
            return;
        }

        // Only static mode listens for theme changes, because the live brush already re-renders
        // the source while a baked bitmap keeps the old colours.
        if (UseStaticSnapshot && !_themeHooked)
        {
            ThemeManager.ThemeChanged += OnThemeChanged;
            _themeHooked = true;
        }
        else if (!UseStaticSnapshot && _themeHooked)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            _themeHooked = false;
        }

        // Hooking runs first because a new source empties _lastViewbox, which makes the SyncBounds
        // that follows apply a fresh viewbox.
        HookSourceAndParent(source);
        SyncBounds();
    }

    /// <summary>
    /// True only for a static panel that would qualify except that it is not visible; the ancestry
    /// and common-tree checks are not repeated here.
    /// </summary>
    private bool ShouldPreserveStaticSnapshotOnTransientHide()
    {
        return UseStaticSnapshot &&
               IsBackdropActive &&
               IsLoaded &&
               !SystemParameters.HighContrast &&
               !IsVisible &&
               BackdropSource != null &&
               BlurRadius > 0.1;
    }

    private void OnThemeChanged(object? sender, bool isDark)
    {
        if (!UseStaticSnapshot || !IsVisible || !IsLoaded)
        {
            return;
        }

        // The recapture is queued at Background priority, and visibility is checked again inside
        // because the panel may be hidden by the time the callback runs. Clearing _snapshotBrush
        // makes that SyncBounds capture again.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _snapshotBrush = null;
            if (IsVisible && IsLoaded)
            {
                SyncBounds();
            }
        });
    }

    private void HookSourceAndParent(FrameworkElement source)
    {
        // On a new source, the size subscription moves from the old source to the new one and the
        // remembered viewbox is dropped.
        if (!ReferenceEquals(_hookedSource, source))
        {
            if (_hookedSource != null)
            {
                _hookedSource.SizeChanged -= OnBackdropSourceSizeChanged;
            }

            _hookedSource = source;
            _hookedSource.SizeChanged += OnBackdropSourceSizeChanged;
            _lastViewbox = Rect.Empty;
        }

        // The parent is watched too, because its resizing can move the panel without the panel's
        // own size changing. It is skipped when it is the source, which is already hooked, or this
        // panel.
        var p = Parent as FrameworkElement;
        if (ReferenceEquals(p, source) || ReferenceEquals(p, this))
        {
            p = null;
        }

        if (!ReferenceEquals(_hookedParent, p))
        {
            if (_hookedParent != null)
            {
                _hookedParent.SizeChanged -= OnParentSizeChanged;
            }

            _hookedParent = p;
            if (_hookedParent != null)
            {
                _hookedParent.SizeChanged += OnParentSizeChanged;
            }
        }
    }

    /// <summary>
    /// Stops the timer, removes every event subscription, clears both fills and unpoints the live
    /// brush from the source. The brush and effect objects themselves are kept, and shared table
    /// entries stay, so other panels over the same source can still slice them.
    /// </summary>
    private void DetachLiveVisual()
    {
        _snapshotRecaptureTimer?.Stop();
        if (_themeHooked)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            _themeHooked = false;
        }

        if (_hookedParent != null)
        {
            _hookedParent.SizeChanged -= OnParentSizeChanged;
            _hookedParent = null;
        }

        if (_hookedSource != null)
        {
            _hookedSource.SizeChanged -= OnBackdropSourceSizeChanged;
            _hookedSource = null;
        }

        _snapshotBrush = null;
        if (_blurRect.Fill != null)
        {
            _blurRect.Fill = null;
        }

        if (_blurRect.Effect != null)
        {
            _blurRect.Effect = null;
        }

        if (_visualBrush?.Visual != null)
        {
            _visualBrush.Visual = null;
        }

        _lastViewbox = Rect.Empty;
    }

    /// <summary>
    /// Runs on every size change of the panel, its parent or the source, so cheap checks and
    /// tolerance comparisons come before any real work.
    /// </summary>
    public void SyncBounds()
    {
        if (!IsEligibleForLiveBackdrop(out var source) || source == null)
        {
            if (ShouldPreserveStaticSnapshotOnTransientHide())
            {
                _snapshotRecaptureTimer?.Stop();
            }
            else
            {
                DetachLiveVisual();
            }
            return;
        }

        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 1 || h <= 1 || source.ActualWidth <= 1 || source.ActualHeight <= 1)
        {
            // Layout has not produced real sizes yet, so it returns without detaching and a later
            // size change can finish the sync.
            return;
        }

        Rect onSource;
        try
        {
            onSource = TransformToVisual(source).TransformBounds(new Rect(0, 0, w, h));
        }
        catch
        {
            DetachLiveVisual();
            return;
        }

        if (onSource.IsEmpty || double.IsNaN(onSource.X) || double.IsNaN(onSource.Y) ||
            double.IsInfinity(onSource.Width) || double.IsInfinity(onSource.Height))
        {
            return;
        }

        var blur = BlurRadius;
        // Uses the same formula as ComputeOverscanViewbox, so the margin overhang and the viewbox
        // overscan stay equal.
        var pad = Math.Ceiling(Math.Clamp(blur, 0, 48));
        if (Math.Abs(_lastAppliedPad - pad) > 0.1)
        {
            _blurRect.Margin = new Thickness(-pad);
            _lastAppliedPad = pad;
        }

        var oOver = ComputeOverscanViewbox(onSource, blur);

        // Static mode unpoints the live brush and removes the effect, because the snapshot bitmap
        // is already blurred.
        if (UseStaticSnapshot)
        {
            if (_visualBrush?.Visual != null)
            {
                _visualBrush.Visual = null;
            }

            if (_blurRect.Effect != null)
            {
                _blurRect.Effect = null;
            }

            // During a scroll the current slice stays as it is and any pending recapture is
            // cancelled.
            if (IsScrollSuspended)
            {
                _snapshotRecaptureTimer?.Stop();
                return;
            }

            if (_snapshotBrush == null)
            {
                CaptureStaticSnapshot(source, oOver, w, h);
                return;
            }

            // Moves of up to 1.5 units keep the current slice. For a 1400-wide source, one pixel
            // of a 112-wide bitmap already spans 12.5 units.
            if (_lastViewbox.IsEmpty ||
                Math.Abs(_lastViewbox.X - oOver.X) > 1.5 ||
                Math.Abs(_lastViewbox.Y - oOver.Y) > 1.5 ||
                Math.Abs(_lastViewbox.Width - oOver.Width) > 1.5 ||
                Math.Abs(_lastViewbox.Height - oOver.Height) > 1.5)
            {
                // If the panel's size is within 4 units of the size at capture, it has only moved,
                // so a new slice of the shared bitmap is enough. A panel captured at 300x40 and
                // now 302x40 is resliced. Otherwise, or when the shared entry is missing or sized
                // differently, a debounced recapture is scheduled.
                if (_lastCapturedWidth > 0 && Math.Abs(_lastCapturedWidth - w) <= 4 && Math.Abs(_lastCapturedHeight - h) <= 4 &&
                    TryResliceFromSharedSnapshot(source, oOver))
                {
                    return;
                }

                ScheduleSnapshotRecapture();
            }

            return;
        }

        // Live mode drops any static slice and points the brush and effect at the source.
        _snapshotBrush = null;
        var visualBrush = EnsureLiveVisualBrush();
        var blurEffect = EnsureLiveBlurEffect();

        if (!ReferenceEquals(_blurRect.Fill, visualBrush))
        {
            _blurRect.Fill = visualBrush;
        }

        if (!ReferenceEquals(_blurRect.Effect, blurEffect))
        {
            _blurRect.Effect = blurEffect;
        }

        if (!ReferenceEquals(visualBrush.Visual, source))
        {
            visualBrush.Visual = source;
        }

        // Live mode uses a tighter 0.25 tolerance, so the viewbox is reassigned only for movement
        // larger than sub-pixel jitter.
        if (_lastViewbox.IsEmpty ||
            Math.Abs(_lastViewbox.X - oOver.X) > 0.25 ||
            Math.Abs(_lastViewbox.Y - oOver.Y) > 0.25 ||
            Math.Abs(_lastViewbox.Width - oOver.Width) > 0.25 ||
            Math.Abs(_lastViewbox.Height - oOver.Height) > 0.25)
        {
            visualBrush.Viewbox = oOver;
            _lastViewbox = oOver;
        }
    }

    internal bool HasLiveBlurEffectForTests => _blurRect.Effect != null;
    internal static int SharedSourceRenderCountForTests { get; private set; }

    /// <summary>
    /// Removes the shared bitmap for a source so the next capture by any panel over it renders
    /// afresh; this panel's current slice is not touched.
    /// </summary>
    internal static void InvalidateSharedSource(FrameworkElement? source)
    {
        if (source == null)
        {
            return;
        }

        lock (SharedSnapshotLock)
        {
            SharedSourceSnapshots.Remove(source);
        }
    }

    public void InvalidateSnapshot()
    {
        InvalidateSnapshot(preserveSharedSource: false);
    }

    /// <summary>
    /// Always drops this panel's slice. The shared bitmap is kept only when preserveSharedSource is
    /// true, which lets the recapture reuse it if it is recent enough.
    /// </summary>
    public void InvalidateSnapshot(bool preserveSharedSource)
    {
        _snapshotBrush = null;
        if (!preserveSharedSource && BackdropSource is { } source)
        {
            lock (SharedSnapshotLock)
            {
                SharedSourceSnapshots.Remove(source);
            }
        }

        if (UseStaticSnapshot && IsVisible && IsLoaded)
        {
            ScheduleSnapshotRecapture();
        }
    }

    private bool TryResliceFromSharedSnapshot(FrameworkElement source, Rect viewbox)
    {
        SharedSourceSnapshot? shared;
        lock (SharedSnapshotLock)
        {
            if (!SharedSourceSnapshots.TryGetValue(source, out shared) || shared == null)
            {
                return false;
            }
        }

        // A shared bitmap taken when the source differed by more than 2 units in either axis is
        // not sliced.
        if (Math.Abs(shared.SourceWidth - source.ActualWidth) > 2.0 ||
            Math.Abs(shared.SourceHeight - source.ActualHeight) > 2.0)
        {
            return false;
        }

        var brush = CreateSlicedBrush(shared.BlurredBitmap, shared.SourceWidth, shared.SourceHeight, viewbox);
        _snapshotBrush = brush;
        _blurRect.Fill = brush;
        if (_blurRect.Effect != null)
        {
            _blurRect.Effect = null;
        }

        _lastViewbox = viewbox;
        return true;
    }

    /// <summary>
    /// Maps the viewbox from source units into bitmap pixels. For an 80x24 bitmap of a 1000x300
    /// source, both scales are 0.08, so the viewbox (78, 28, 244, 124) becomes (6.24, 2.24, 19.52,
    /// 9.92). A negative origin clamps to 0, and the size is limited to what remains of the bitmap.
    /// </summary>
    private static ImageBrush CreateSlicedBrush(BitmapSource bmp, double sourceWidth, double sourceHeight, Rect viewbox)
    {
        var scaleX = bmp.PixelWidth / Math.Max(1.0, sourceWidth);
        var scaleY = bmp.PixelHeight / Math.Max(1.0, sourceHeight);
        var px = Math.Clamp(viewbox.X * scaleX, 0, Math.Max(0, bmp.PixelWidth - 1));
        var py = Math.Clamp(viewbox.Y * scaleY, 0, Math.Max(0, bmp.PixelHeight - 1));
        var pw = Math.Clamp(viewbox.Width * scaleX, 1, Math.Max(1, bmp.PixelWidth - px));
        var ph = Math.Clamp(viewbox.Height * scaleY, 1, Math.Max(1, bmp.PixelHeight - py));

        var brush = new ImageBrush(bmp)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(px, py, pw, ph)
        };
        RenderOptions.SetCachingHint(brush, System.Windows.Media.CachingHint.Cache);
        // Frozen because the brush never changes after creation.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Reuses the shared bitmap when it matches the source size within 2 units and the blur radius
    /// within 10, and was captured no more than 750 ms ago, so panels synced in one pass share one
    /// render. Otherwise it renders a new bitmap and publishes it.
    /// </summary>
    private void CaptureStaticSnapshot(FrameworkElement source, Rect viewbox, double layerWidth, double layerHeight)
    {
        var sourceWidth = Math.Max(1, source.ActualWidth);
        var sourceHeight = Math.Max(1, source.ActualHeight);
        var now = Environment.TickCount64;
        SharedSourceSnapshot? shared = null;
        lock (SharedSnapshotLock)
        {
            if (SharedSourceSnapshots.TryGetValue(source, out var existing) &&
                existing != null &&
                Math.Abs(existing.SourceWidth - sourceWidth) <= 2.0 &&
                Math.Abs(existing.SourceHeight - sourceHeight) <= 2.0 &&
                Math.Abs(existing.BlurRadius - BlurRadius) <= 10.0 &&
                (now - existing.CapturedTickMs) <= 750)
            {
                shared = existing;
            }
        }

        if (shared == null)
        {
            // When the source panel directly holds an ItemsControl, its content is not rendered;
            // the bitmap comes only from the panel's Background.
            if (source is Panel sourcePanel && HasDirectItemsControlChild(sourcePanel))
            {
                BitmapSource sparseBitmap;
                if (sourcePanel.Background is SolidColorBrush sparseSolidBackground)
                {
                    sparseBitmap = CreateSolidBackdropBitmap(sparseSolidBackground.Color);
                }
                else if (sourcePanel.Background != null)
                {
                    DrawingVisual sparseDrawingVisual = new();
                    using (var context = sparseDrawingVisual.RenderOpen())
                    {
                        // A non-solid background brush is drawn into a 16x16 bitmap, which slicing
                        // then stretches across the whole source.
                        context.DrawRectangle(sourcePanel.Background, null, new Rect(0, 0, 16, 16));
                    }

                    var sparseBackgroundBitmap = new RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
                    sparseBackgroundBitmap.Render(sparseDrawingVisual);
                    sparseBackgroundBitmap.Freeze();
                    sparseBitmap = sparseBackgroundBitmap;
                }
                else
                {
                    // With no background, the bitmap is transparent, so the panel's own themed
                    // Background shows through.
                    sparseBitmap = CreateSolidBackdropBitmap(System.Windows.Media.Colors.Transparent);
                }

                shared = new SharedSourceSnapshot(
                    sparseBitmap,
                    sourceWidth,
                    sourceHeight,
                    BlurRadius,
                    now);
                lock (SharedSnapshotLock)
                {
                    SharedSourceSnapshots.AddOrUpdate(source, shared);
                }

                SharedSourceRenderCountForTests++;
            }
            else
            {
                // The bitmap is 8% of the source in each axis, held to 24..112 pixels. A 1400x900
                // source gives 112x72 and a scale of 0.08, so a radius of 22 becomes 1.76 and is
                // raised to the minimum of 2.
                var snapshotWidth = Math.Clamp((int)Math.Ceiling(sourceWidth * 0.08), 24, 112);
                var snapshotHeight = Math.Clamp((int)Math.Ceiling(sourceHeight * 0.08), 24, 112);
                // The blur radius shrinks by the same factor as the bitmap, so the blur covers
                // about the same share of the source.
                var scale = Math.Min(snapshotWidth / sourceWidth, snapshotHeight / sourceHeight);

                var sourceBrush = new VisualBrush(source)
                {
                    Stretch = Stretch.Fill,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, sourceWidth, sourceHeight),
                    ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                    Viewport = new Rect(0, 0, 1, 1),
                    TileMode = TileMode.None,
                    AutoLayoutContent = false
                };

                try
                {
                    DrawingVisual visual = new();
                    using (var context = visual.RenderOpen())
                    {
                        context.DrawRectangle(sourceBrush, null, new Rect(0, 0, snapshotWidth, snapshotHeight));
                    }

                    // The effect is set on the DrawingVisual, so it is applied when
                    // RenderTargetBitmap renders that visual.
                    visual.Effect = new BlurEffect
                    {
                        Radius = Math.Max(2, BlurRadius * scale),
                        KernelType = KernelType.Gaussian,
                        RenderingBias = RenderingBias.Performance
                    };

                    var target = new RenderTargetBitmap(snapshotWidth, snapshotHeight, 96, 96, PixelFormats.Pbgra32);
                    target.Render(visual);
                    // Frozen so one bitmap can be shared by brushes on every panel over this
                    // source.
                    target.Freeze();
                    shared = new SharedSourceSnapshot(
                        target,
                        sourceWidth,
                        sourceHeight,
                        BlurRadius,
                        now);
                    lock (SharedSnapshotLock)
                    {
                        SharedSourceSnapshots.AddOrUpdate(source, shared);
                    }

                    SharedSourceRenderCountForTests++;
                }
                finally
                {
                    // Unpoints the temporary brush from the source whether or not the render
                    // succeeded.
                    sourceBrush.Visual = null;
                }
            }
        }

        // Slices whichever shared entry was found or made, so every path leaves this panel with a
        // fresh slice and remembered viewbox.
        var snapshotSlice = CreateSlicedBrush(shared.BlurredBitmap, shared.SourceWidth, shared.SourceHeight, viewbox);
        _snapshotBrush = snapshotSlice;
        _blurRect.Fill = snapshotSlice;

        if (_blurRect.Effect != null)
        {
            _blurRect.Effect = null;
        }

        _lastViewbox = viewbox;
        // These sizes are what the reslice test in SyncBounds compares against.
        _lastCapturedWidth = layerWidth;
        _lastCapturedHeight = layerHeight;
        SnapshotCaptureCountForTests++;
    }

    /// <summary>
    /// Pbgra32 stores premultiplied bytes in blue, green, red, alpha order, so each colour channel
    /// is scaled by alpha with rounding. Alpha 128 and red 200 give (200 * 128 + 127) / 255 = 100.
    /// The stride of 16 is four pixels of four bytes each.
    /// </summary>
    private static BitmapSource CreateSolidBackdropBitmap(Color color)
    {
        var a = color.A;
        var pixel1 = a == 255 ? color.B : (byte)((color.B * a + 127) / 255);
        var pixel2 = a == 255 ? color.G : (byte)((color.G * a + 127) / 255);
        var pixel3 = a == 255 ? color.R : (byte)((color.R * a + 127) / 255);
        var pixels = new byte[4 * 4 * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = pixel1;
            pixels[i + 1] = pixel2;
            pixels[i + 2] = pixel3;
            pixels[i + 3] = a;
        }

        var bitmap = BitmapSource.Create(4, 4, 96, 96, PixelFormats.Pbgra32, null, pixels, 16);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Checks direct children only; an ItemsControl nested deeper does not count.
    /// </summary>
    private static bool HasDirectItemsControlChild(Panel panel)
    {
        for (var i = 0; i < panel.Children.Count; i++)
        {
            if (panel.Children[i] is ItemsControl)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Restarting the timer on every call means a capture happens 180 ms after the last request.
    /// Removing the Tick handler before adding it keeps exactly one subscription, and ContextIdle
    /// priority lets layout and input run first.
    /// </summary>
    private void ScheduleSnapshotRecapture()
    {
        _snapshotRecaptureTimer ??= new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _snapshotRecaptureTimer.Tick -= OnSnapshotRecaptureTimerTick;
        _snapshotRecaptureTimer.Tick += OnSnapshotRecaptureTimerTick;
        _snapshotRecaptureTimer.Stop();
        _snapshotRecaptureTimer.Start();
    }

    /// <summary>
    /// Fires once per schedule, and state is checked again because it may have changed during the
    /// wait. Clearing the slice makes SyncBounds capture again, which may still reuse a recent
    /// shared bitmap.
    /// </summary>
    private void OnSnapshotRecaptureTimerTick(object? _, EventArgs __)
    {
        _snapshotRecaptureTimer?.Stop();
        if (!UseStaticSnapshot || IsScrollSuspended || !IsVisible || !IsLoaded)
        {
            return;
        }

        _snapshotBrush = null;
        SyncBounds();
    }
}
