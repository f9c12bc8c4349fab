/*
 * Animates vertical scrolling of a ScrollViewer, which is either the host element itself, the
 * first one found below it, or one supplied by a resolver. Full wheel notches add to a committed
 * target offset, and each notch starts an eased curve from the current position to that target.
 * CompositionTarget.Rendering advances the curve every frame, and an optional 17 ms timer steps it
 * when no frame has arrived for 48 ms. Sub-notch deltas and disabled motion scroll directly. Any
 * scroll the controller did not cause cancels the animation, while a layout change shifts every
 * offset by the same amount. Attach must run before wheel input is handled, and Dispose unhooks
 * everything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls;

internal sealed class SmoothScrollController : IDisposable
{
    /// <summary>
    /// Marks the host and its resolved viewer as owned by a controller; Attach and
    /// ResolveScrollViewer set it, and Dispose clears it.
    /// </summary>
    internal static readonly DependencyProperty HasControllerProperty =
        DependencyProperty.RegisterAttached(
            "HasController",
            typeof(bool),
            typeof(SmoothScrollController),
            new PropertyMetadata(false));

    internal static bool GetHasController(DependencyObject obj) => (bool)obj.GetValue(HasControllerProperty);
    internal static void SetHasController(DependencyObject obj, bool value) => obj.SetValue(HasControllerProperty, value);

    private readonly FrameworkElement _host;
    /// <summary>
    /// When present, this is invoked on every resolve and takes precedence over both the cache and
    /// the visual-tree search.
    /// </summary>
    private readonly Func<ScrollViewer?>? _scrollViewerResolver;
    /// <summary>
    /// Checked on every animation step; returning false stops the animation.
    /// </summary>
    private readonly Func<bool>? _isActiveGuard;
    private readonly Action? _onScrollActivity;
    /// <summary>
    /// When true, a wheel notch that starts at the top or bottom edge while at rest is left
    /// unhandled so an outer element can receive it.
    /// </summary>
    private readonly bool _allowBoundaryBubble;
    /// <summary>
    /// Exists only when useLateFrameFallback is set, and its presence also switches Step and
    /// OnRendering to unclamped elapsed time.
    /// </summary>
    private readonly DispatcherTimer? _lateFrameTimer;
    private readonly double _pixelsPerLine;
    private readonly double _dampingRate;
    /// <summary>
    /// Kept in a field so RemoveHandler receives the same delegate instance that AddHandler
    /// registered.
    /// </summary>
    private readonly ScrollChangedEventHandler _scrollChangedHandler;

    private ScrollViewer? _cachedScrollViewer;
    private bool _isAttached;
    private bool _isDisposed;
    private bool _isActive;
    /// <summary>
    /// True only during ApplyOffset's ScrollToVerticalOffset call, so OnHostScrollChanged can
    /// ignore scroll changes the controller causes itself.
    /// </summary>
    private bool _isApplyingOffset;
    /// <summary>
    /// _currentOffset is the animated position, _targetOffset is the committed sum of all notches,
    /// and _velocity is the curve's speed in pixels per second.
    /// </summary>
    private double _currentOffset;
    private double _targetOffset;
    private double _velocity;

    /// <summary>
    /// The current curve segment: its start and end offsets, elapsed time and duration in seconds,
    /// and its starting slope in normalized units.
    /// </summary>
    private double _segStartOffset;
    private double _segTargetOffset;
    private double _segElapsed;
    private double _segDuration;
    private double _segSlope;

    /// <summary>
    /// Timestamps and direction of recent notches, used to amplify quick same-direction wheel
    /// streaks.
    /// </summary>
    private long _lastWheelTick;
    private int _lastWheelDir;
    private int _rapidWheelStreak;
    /// <summary>
    /// _lastTick is the Stopwatch time of the last step, and _lastAdvanceTick is what the
    /// late-frame timer compares against its threshold.
    /// </summary>
    private long _lastTick;
    private long _lastAdvanceTick;

    /// <summary>
    /// State for tracing the animated path (first-frame latency and frame gaps) and the direct path
    /// (gaps between direct scrolls and pixels travelled).
    /// </summary>
    private string? _traceSurfaceName;
    private bool _traceScrollActive;
    private long _traceScrollStartTick;
    private long _traceLastFrameTick;
    private double _traceFirstFrameMs;
    private double _traceStartOffset;
    private System.Collections.Generic.List<double>? _traceFrameDeltasMs;

    private long _traceDirectLastTick;
    private double _traceDirectTravelPx;
    private System.Collections.Generic.List<double>? _traceDirectDeltasMs;

    /// <summary>
    /// The last two offsets the controller applied, used to recognise echo ScrollChanged events;
    /// NaN means nothing has been applied since the last Stop.
    /// </summary>
    private double _lastAppliedOffset = double.NaN;
    private double _prevAppliedOffset = double.NaN;
    /// <summary>
    /// The last offset the controller scrolled to by any path, kept across Stop so a deferred
    /// ScrollChanged event arriving while idle is not counted again; NaN when none is pending.
    /// </summary>
    private double _lastControllerOffset = double.NaN;
    /// <summary>
    /// MinValue means no rendering frame has been seen yet in the current animation.
    /// </summary>
    private TimeSpan _lastRenderingTime = TimeSpan.MinValue;

    /// <summary>
    /// The fallback timer steps only when no advance has happened for longer than this.
    /// </summary>
    private static readonly TimeSpan LateFrameThreshold = TimeSpan.FromMilliseconds(48);

    public SmoothScrollController(
        FrameworkElement hostElement,
        Func<ScrollViewer?>? scrollViewerResolver = null,
        Func<bool>? isActiveGuard = null,
        Action? onScrollActivity = null,
        double pixelsPerLine = 28,
        double dampingRate = 18,
        bool allowBoundaryBubble = false,
        bool useLateFrameFallback = false)
    {
        _host = hostElement ?? throw new ArgumentNullException(nameof(hostElement));
        _scrollViewerResolver = scrollViewerResolver;
        _isActiveGuard = isActiveGuard;
        _onScrollActivity = onScrollActivity;
        _allowBoundaryBubble = allowBoundaryBubble;

        if (useLateFrameFallback)
        {
            // The timer runs at Normal dispatcher priority every 17 ms, but OnLateFrameTick skips
            // every tick that comes within 48 ms of the last advance.
            _lateFrameTimer = new DispatcherTimer(DispatcherPriority.Normal, _host.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(17)
            };
            _lateFrameTimer.Tick += OnLateFrameTick;
        }

        // Zero or negative arguments fall back to 28 and 18.
        _pixelsPerLine = pixelsPerLine > 0 ? pixelsPerLine : 28.0;
        _dampingRate = dampingRate > 0 ? dampingRate : 18.0;

        _scrollChangedHandler = OnHostScrollChanged;
    }

    internal bool IsActive => _isActive;
    internal double TargetOffset => _targetOffset;
    internal double CurrentOffset => _currentOffset;
    internal double Velocity => _velocity;
    internal bool IsApplyingOffset => _isApplyingOffset;

    /// <summary>
    /// Does nothing if already attached or after Dispose, so it is safe to call more than once.
    /// </summary>
    public void Attach()
    {
        if (_isAttached || _isDisposed)
            return;

        _isAttached = true;
        SetHasController(_host, true);
        _host.PreviewMouseWheel += OnHostPreviewMouseWheel;
        // Registering for the routed ScrollChanged event on the host also catches events that
        // bubble up from descendant viewers; OnHostScrollChanged filters them.
        _host.AddHandler(ScrollViewer.ScrollChangedEvent, _scrollChangedHandler);
        _host.Unloaded += OnHostUnloaded;
        _host.IsVisibleChanged += OnHostIsVisibleChanged;

        var initialScrollViewer = ResolveScrollViewer();
        // When the host is itself the viewer it was already flagged just above.
        if (initialScrollViewer != null && !ReferenceEquals(initialScrollViewer, _host))
        {
            SetHasController(initialScrollViewer, true);
            SmoothScrollBehavior.DetachIfManaged(initialScrollViewer);
        }
    }

    /// <summary>
    /// Closes any animated-path trace session (flag false) and resets curve, streak and echo state
    /// even when idle. Only the teardown of Rendering and the timer depends on _isActive. The
    /// current and target offsets are not reset here; they are seeded again from the viewer when
    /// the next notch arrives at rest.
    /// </summary>
    public void Stop()
    {
        if (_traceScrollActive)
        {
            _traceScrollActive = false;
            if (DiscussPerfTracer.IsEnabled && _traceFrameDeltasMs != null)
                DiscussPerfTracer.RecordScrollSession(ResolveTraceSurfaceName(), _traceFirstFrameMs, _traceFrameDeltasMs, Math.Abs(_currentOffset - _traceStartOffset), false);
            _traceFrameDeltasMs?.Clear();
        }

        _velocity = 0;
        _segElapsed = 0;
        _segDuration = 0;
        _segSlope = 0;
        _rapidWheelStreak = 0;
        _lastWheelDir = 0;
        _lastAppliedOffset = double.NaN;
        _prevAppliedOffset = double.NaN;
        _lastRenderingTime = TimeSpan.MinValue;

        if (!_isActive)
            return;

        _isActive = false;
        _lateFrameTimer?.Stop();
        CompositionTarget.Rendering -= OnRendering;
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;

        // Flush the aggregated direct-path scroll-trace window while the
        // viewer reference is still resolvable — the wheel-streak gaps that
        // end a window are often followed by the surface going away
        // (unloaded / hidden / sidebar switch). Without this final flush the
        // last direct-ratio window of a session is lost entirely.
        FlushDirectScrollTrace();

        // Stop runs after the flush and before the handlers are removed, so the animation is
        // unhooked first.
        Stop();

        if (_isAttached)
        {
            _isAttached = false;
            SetHasController(_host, false);

            if (_cachedScrollViewer != null && !ReferenceEquals(_cachedScrollViewer, _host))
                SetHasController(_cachedScrollViewer, false);

            _host.PreviewMouseWheel -= OnHostPreviewMouseWheel;
            _host.RemoveHandler(ScrollViewer.ScrollChangedEvent, _scrollChangedHandler);
            _host.Unloaded -= OnHostUnloaded;
            _host.IsVisibleChanged -= OnHostIsVisibleChanged;
        }

        _cachedScrollViewer = null;
    }

    /// <summary>
    /// With a resolver, its result is returned as is, including null, and each non-null result
    /// replaces the cache. Without one, the host or its first descendant viewer is cached and
    /// reused until Dispose. Either way, the result is flagged as owned while attached.
    /// </summary>
    private ScrollViewer? ResolveScrollViewer()
    {
        if (_scrollViewerResolver != null)
        {
            var resolved = _scrollViewerResolver.Invoke();
            if (resolved != null)
            {
                _cachedScrollViewer = resolved;
                if (_isAttached
                    && !ReferenceEquals(resolved, _host)
                    && !GetHasController(resolved))
                {
                    SetHasController(resolved, true);
                }
            }
            return resolved;
        }

        var scrollViewer = _cachedScrollViewer ?? (_cachedScrollViewer = (_host as ScrollViewer) ?? FindVisualDescendant<ScrollViewer>(_host));
        if (scrollViewer != null && _isAttached
            && !ReferenceEquals(scrollViewer, _host)
            && !GetHasController(scrollViewer))
        {
            SetHasController(scrollViewer, true);
        }
        return scrollViewer;
    }

    /// <summary>
    /// Depth-first preorder search: each child is tested and then fully searched before its next
    /// sibling, and the first match is returned.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root == null)
            return null;

        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                return match;

            var descendant = FindVisualDescendant<T>(child);
            if (descendant != null)
                return descendant;
        }

        return null;
    }

    /// <summary>
    /// Events already handled are ignored; with Ctrl held, HandleWheelDelta returns false so the
    /// event continues unhandled.
    /// </summary>
    private void OnHostPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled)
            return;

        var ctrlPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (HandleWheelDelta(e.Delta, ctrlPressed))
            e.Handled = true;
    }

    /// <summary>
    /// Returns true when the delta was consumed, which also happens when the target did not move
    /// because it was already at a boundary. It returns false when disposed, when Ctrl is held,
    /// when the delta is zero, or when there is no more than half a pixel to scroll.
    /// </summary>
    public bool HandleWheelDelta(int delta, bool ctrlPressed)
    {
        if (_isDisposed || ctrlPressed || delta == 0)
            return false;

        var scrollViewer = ResolveScrollViewer();
        if (scrollViewer == null || scrollViewer.ScrollableHeight <= 0.5)
            return false;

        // The bubbling check applies only at rest; once animating, every notch is consumed even at
        // the edges.
        if (_allowBoundaryBubble && !_isActive)
        {
            if (delta > 0 && scrollViewer.VerticalOffset <= 0.5)
                return false;
            if (delta < 0 && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 0.5)
                return false;
        }

        // Example: 3 wheel lines times 28 px gives 84 px per notch; line counts outside 1 to 8 are
        // clamped into that range.
        var stepPx = Math.Clamp(SystemParameters.WheelScrollLines, 1, 8) * _pixelsPerLine;
        // A positive delta (wheel up) gives a negative raw delta, so delta 120 moves the offset by
        // -84 px and delta -120 moves it by +84 px.
        var rawDelta = -((double)delta / 120.0) * stepPx;

        // Deltas below one standard wheel notch (trackpad pixel deltas) and
        // reduced-motion settings snap directly so the surface tracks the
        // finger one-to-one; full mouse notches take the animated path.
        if (Math.Abs(delta) < 120 || !DiscussMotionHelper.ShouldAnimate())
        {
            // Any running animation is cancelled first so the direct jump starts from the viewer's
            // real offset.
            Stop();
            var directOffsetBefore = scrollViewer.VerticalOffset;
            var directTarget = Math.Clamp(directOffsetBefore + rawDelta, 0, scrollViewer.ScrollableHeight);
            scrollViewer.ScrollToVerticalOffset(directTarget);
            _lastControllerOffset = directTarget;
            if (DiscussPerfTracer.IsEnabled)
                RecordDirectScrollSample(Math.Abs(directTarget - directOffsetBefore));
            _onScrollActivity?.Invoke();
            return true;
        }

        // Timestamps are in Stopwatch ticks and are converted to milliseconds with
        // Stopwatch.Frequency.
        var nowTick = System.Diagnostics.Stopwatch.GetTimestamp();
        var direction = rawDelta >= 0 ? 1 : -1;
        var amplificationFactor = 1.0;

        if (!_isActive)
        {
            // Starting from rest, all state is seeded from the viewer's actual offset, so a change
            // made elsewhere is picked up.
            _currentOffset = scrollViewer.VerticalOffset;
            _targetOffset = scrollViewer.VerticalOffset;
            _segStartOffset = _currentOffset;
            _segTargetOffset = _currentOffset;
            _segElapsed = 0;
            _segDuration = 0;
            _segSlope = 0;
            _velocity = 0;
            _rapidWheelStreak = 0;
            _lastWheelDir = direction;
            _lastAppliedOffset = double.NaN;
            _prevAppliedOffset = double.NaN;
            _lastRenderingTime = TimeSpan.MinValue;
            _lastTick = nowTick;
            _lastAdvanceTick = nowTick;
        }
        else if ((rawDelta > 0 && _targetOffset < _currentOffset) ||
                 (rawDelta < 0 && _targetOffset > _currentOffset))
        {
            // A notch against the direction of travel drops the old target and restarts from the
            // current position with zero speed, so the reversal takes effect at once.
            _targetOffset = _currentOffset;
            _velocity = 0;
            _rapidWheelStreak = 0;
            _lastWheelDir = direction;
        }
        else if (_lastWheelDir == direction)
        {
            // With no earlier notch recorded, the gap counts as 1000 ms, so it cannot start a
            // streak.
            var dtMs = _lastWheelTick > 0
                ? (nowTick - _lastWheelTick) * 1000.0 / System.Diagnostics.Stopwatch.Frequency
                : 1000.0;
            if (dtMs <= 140)
            {
                // Each quick notch (140 ms or less) adds 0.18, capped at 5 notches; the second
                // quick notch gives 1.36, turning 84 px into 114.24 px, and the cap gives 1.9.
                _rapidWheelStreak = Math.Min(_rapidWheelStreak + 1, 5);
                amplificationFactor = 1.0 + _rapidWheelStreak * 0.18;
            }
            else
            {
                _rapidWheelStreak = 0;
            }
        }
        else
        {
            // A change of direction while the target still lies ahead ends the streak and records
            // the new direction.
            _rapidWheelStreak = 0;
            _lastWheelDir = direction;
        }
        _lastWheelTick = nowTick;
        var newDelta = rawDelta * amplificationFactor;

        // Apply the impulse to the committed target immediately. Animation is
        // allowed to trail behind this value, but repeated wheel notches must
        // accumulate from the latest committed position.
        _targetOffset = Math.Clamp(_targetOffset + newDelta, 0, scrollViewer.ScrollableHeight);
        var totalDelta = _targetOffset - _currentOffset;

        // At rest, when clamping leaves at most 0.4 px to go (for example at a boundary), the
        // notch is consumed without starting an animation.
        if (!_isActive && Math.Abs(totalDelta) <= 0.4)
        {
            _onScrollActivity?.Invoke();
            return true;
        }

        // While animating, a remaining distance of 0.25 px or less is applied at once and the
        // animation stops.
        if (Math.Abs(totalDelta) <= 0.25)
        {
            ApplyOffset(scrollViewer, _targetOffset);
            Stop();
            _onScrollActivity?.Invoke();
            return true;
        }

        // Each notch starts a new segment from the current position to the updated target;
        // fromRest selects the start-up profile.
        BeginImpulseSegment(totalDelta, fromRest: !_isActive);

        // Resets the baseline for the unclamped elapsed time used by the fallback path.
        if (_lateFrameTimer != null)
            _lastTick = nowTick;

        // The first notch of an animation subscribes to Rendering, starts the fallback timer, and
        // opens a trace session when tracing is enabled.
        if (!_isActive)
        {
            _isActive = true;
            if (DiscussPerfTracer.IsEnabled)
            {
                _traceScrollActive = true;
                _traceScrollStartTick = nowTick;
                _traceLastFrameTick = 0;
                _traceFirstFrameMs = 0;
                _traceStartOffset = scrollViewer.VerticalOffset;
                (_traceFrameDeltasMs ??= new System.Collections.Generic.List<double>(64)).Clear();
            }
            CompositionTarget.Rendering += OnRendering;
            _lateFrameTimer?.Start();
        }

        _onScrollActivity?.Invoke();
        return true;
    }

    /// <summary>
    /// Sets the segment duration and starting slope; the initial velocity is slope times distance
    /// over duration, which is the curve's speed at t = 0.
    /// </summary>
    private void BeginImpulseSegment(double newDelta, bool fromRest)
    {
        var absDelta = Math.Abs(newDelta);
        _segStartOffset = _currentOffset;
        _segTargetOffset = _targetOffset;
        _segElapsed = 0;

        if (fromRest)
        {
            // From rest, longer moves take slightly longer: 84 px gives 0.215 + 0.01512 = 0.2301
            // s, and with slope 2.85 the start speed is about 1040 px/s.
            _segDuration = Math.Clamp(0.215 + 0.00018 * absDelta, 0.21, 0.27);
            _segSlope = 2.85;
            _velocity = (newDelta / _segDuration) * _segSlope;
            return;
        }

        var incomingDir = Math.Sign(newDelta);
        // Current speed is carried over only when the new segment goes the same way as the motion.
        var carrier = incomingDir == Math.Sign(_velocity) ? Math.Abs(_velocity) : 0.0;
        // While moving, longer moves get shorter segments: 200 px gives 0.275 - 0.014 = 0.261 s,
        // and the result stays within 0.19 to 0.275 s.
        var baseDuration = Math.Clamp(0.275 - 0.00007 * absDelta, 0.19, 0.275);
        // Above 40 px/s of carried speed, the duration can shrink toward 2.5 times the time the
        // current speed needs to cover the distance, but never below 0.18 s.
        var duration = carrier > 40
            ? Math.Clamp(Math.Min(baseDuration, Math.Max(0.18, (absDelta / carrier) * 2.5)), 0.18, 0.275)
            : baseDuration;
        // The slope is chosen so the curve starts at the carried speed, clamped to 2.35 to 3; for
        // 200 px at 1000 px/s over 0.261 s the raw value 1.305 is raised to 2.35.
        var slope = carrier > 1
            ? Math.Clamp((carrier * duration) / absDelta, 2.35, 3.0)
            : 2.85;

        _segDuration = duration;
        _segSlope = slope;
        _velocity = (newDelta / duration) * slope;
    }

    /// <summary>
    /// Stops when CanAdvanceAnimation fails, then derives the time step, records trace timings and
    /// advances the curve.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (!CanAdvanceAnimation())
        {
            Stop();
            return;
        }

        double dtSeconds;
        var now = System.Diagnostics.Stopwatch.GetTimestamp();

        if (e is RenderingEventArgs renderingEventArgs)
        {
            // Rendering can fire more than once with the same RenderingTime; repeats are skipped
            // so a frame is never stepped twice.
            if (renderingEventArgs.RenderingTime == _lastRenderingTime)
                return;
            if (_traceScrollActive && DiscussPerfTracer.IsEnabled)
            {
                if (_traceLastFrameTick == 0)
                    _traceFirstFrameMs = (now - _traceScrollStartTick) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                else
                    _traceFrameDeltasMs?.Add((now - _traceLastFrameTick) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                _traceLastFrameTick = now;
            }

            if (_lastRenderingTime != TimeSpan.MinValue)
            {
                // Between frames, the step is the frame-time difference, clamped to 2 to 34 ms.
                dtSeconds = Math.Clamp((renderingEventArgs.RenderingTime - _lastRenderingTime).TotalSeconds, 0.002, 0.034);
            }
            else
            {
                // On the first frame, the time since the notch is used, clamped to 4 to 17 ms,
                // with 16 ms if no tick was recorded.
                dtSeconds = Math.Clamp(
                    _lastTick == 0
                        ? 0.016
                        : (now - _lastTick) / (double)System.Diagnostics.Stopwatch.Frequency,
                    0.004,
                    0.017);
            }

            _lastRenderingTime = renderingEventArgs.RenderingTime;
        }
        else
        {
            if (_traceScrollActive && DiscussPerfTracer.IsEnabled)
            {
                if (_traceLastFrameTick == 0)
                    _traceFirstFrameMs = (now - _traceScrollStartTick) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                else
                    _traceFrameDeltasMs?.Add((now - _traceLastFrameTick) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                _traceLastFrameTick = now;
            }
            // Without RenderingEventArgs, Stopwatch time since the last step is used, clamped to 2
            // to 34 ms, or 16 ms if no tick was recorded.
            dtSeconds = _lastTick == 0
                ? 0.016
                : Math.Clamp((now - _lastTick) / (double)System.Diagnostics.Stopwatch.Frequency, 0.002, 0.034);
        }

        // With the late-frame fallback, advance by the true time since the last step.
        if (_lateFrameTimer != null)
            dtSeconds = System.Diagnostics.Stopwatch.GetElapsedTime(_lastTick, now).TotalSeconds;

        // Both ticks are updated before Step so the fallback timer measures from this advance.
        _lastAdvanceTick = now;
        _lastTick = now;
        Step(dtSeconds);
    }

    /// <summary>
    /// Steps only when nothing has advanced for 48 ms, and then by the whole unclamped time since
    /// the last step.
    /// </summary>
    private void OnLateFrameTick(object? sender, EventArgs e)
    {
        if (!CanAdvanceAnimation())
        {
            Stop();
            return;
        }

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (System.Diagnostics.Stopwatch.GetElapsedTime(_lastAdvanceTick, now) < LateFrameThreshold)
            return;

        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_lastTick, now);
        _lastAdvanceTick = now;
        _lastTick = now;
        Step(elapsed.TotalSeconds);
    }

    /// <summary>
    /// An animation advances only while active, not disposed, while the host is visible, and while
    /// the optional guard returns true.
    /// </summary>
    private bool CanAdvanceAnimation() =>
        _isActive && !_isDisposed && _host.IsVisible && (_isActiveGuard == null || _isActiveGuard());

    /// <summary>
    /// Mirrors the Rendering path using a supplied frame time instead of the Stopwatch; the first
    /// call steps by 16 ms.
    /// </summary>
    internal void StepWithRenderingTimeForTests(TimeSpan renderingTime)
    {
        if (!_isActive || _isDisposed)
            return;
        if (renderingTime == _lastRenderingTime)
            return;
        var dtSeconds = _lastRenderingTime != TimeSpan.MinValue
            ? Math.Clamp((renderingTime - _lastRenderingTime).TotalSeconds, 0.002, 0.034)
            : 0.016;
        _lastRenderingTime = renderingTime;
        Step(dtSeconds);
    }

    /// <summary>
    /// Moves the position along the current segment by dtSeconds and stops once the segment ends or
    /// has nothing left to cover.
    /// </summary>
    public void Step(double dtSeconds)
    {
        if (!_isActive || _isDisposed)
            return;

        var scrollViewer = ResolveScrollViewer();
        if (scrollViewer == null || scrollViewer.ScrollableHeight <= 0.5)
        {
            Stop();
            return;
        }

        // The late-frame timer is only a foreground fallback when CompositionTarget has been starved.
        // Preserve true elapsed time there; clamping belongs to the CompositionTarget/normal-frame path.
        var dt = _lateFrameTimer != null
            ? Math.Max(1.0 / 1000.0, dtSeconds)
            : Math.Clamp(dtSeconds, 1.0 / 1000.0, 0.034);

        // Offsets are clamped again because the scrollable height can shrink while an animation
        // runs.
        var maximumOffset = scrollViewer.ScrollableHeight;
        _targetOffset = Math.Clamp(_targetOffset, 0, maximumOffset);
        _segTargetOffset = Math.Clamp(_segTargetOffset, 0, maximumOffset);
        _segStartOffset = Math.Clamp(_segStartOffset, 0, maximumOffset);

        var totalDelta = _segTargetOffset - _segStartOffset;
        // A segment with no length or no duration snaps to the committed target and stops.
        if (_segDuration <= 0.001 || Math.Abs(totalDelta) <= 0.25)
        {
            _currentOffset = _targetOffset;
            _velocity = 0;
            ApplyOffset(scrollViewer, _currentOffset);
            Stop();
            return;
        }

        _segElapsed = Math.Min(_segDuration, _segElapsed + dt);
        var t = Math.Clamp(_segElapsed / _segDuration, 0, 1);

        // Hermite smoothstep.
        var slope = Math.Clamp(_segSlope, 0, 3);
        var t2 = t * t;
        var t3 = t2 * t;
        // Cubic with h(0) = 0, h(1) = 1, a starting slope s and an ending slope of 0. For s up to
        // 3 its derivative stays at or above zero, so it never overshoots. With s = 2.85 and t =
        // 0.5, h is about 0.856, so about 86% of the distance is covered at half time.
        var h = (slope - 2) * t3 + (3 - 2 * slope) * t2 + slope * t;
        var dh = (1 - t) * (slope + (6 - 3 * slope) * t);
        var newOffset = Math.Clamp(_segStartOffset + totalDelta * h, 0, maximumOffset);

        // Velocity in pixels per second is the distance over the duration times the curve's
        // derivative, which reaches 0 at the end.
        _velocity = (totalDelta / _segDuration) * dh;
        _currentOffset = newOffset;

        ApplyOffset(scrollViewer, _currentOffset);

        // Near the end, or within 0.25 px, the position snaps exactly onto the segment target and
        // the animation stops.
        if (t >= 0.999 || Math.Abs(_segTargetOffset - _currentOffset) <= 0.25)
        {
            _currentOffset = _segTargetOffset;
            _velocity = 0;
            ApplyOffset(scrollViewer, _segTargetOffset);
            Stop();
        }
    }

    /// <summary>
    /// Records the offset before and after each move so OnHostScrollChanged can tell its own
    /// changes from outside ones. The ScrollChanged event for a move can arrive after layout,
    /// outside the _isApplyingOffset window, so both checks are needed.
    /// </summary>
    private void ApplyOffset(ScrollViewer sv, double offset)
    {
        _prevAppliedOffset = double.IsNaN(_lastAppliedOffset) ? sv.VerticalOffset : _lastAppliedOffset;
        _lastAppliedOffset = offset;
        _lastControllerOffset = offset;
        _isApplyingOffset = true;
        try
        {
            sv.ScrollToVerticalOffset(offset);
        }
        finally
        {
            _isApplyingOffset = false;
        }
    }

    /// <summary>
    /// Handles only events whose source is the resolved viewer; events from nested viewers are
    /// ignored.
    /// </summary>
    private void OnHostScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.OriginalSource is not ScrollViewer changedScrollViewer)
            return;

        var resolvedScrollViewer = ResolveScrollViewer();
        if (resolvedScrollViewer == null || !ReferenceEquals(changedScrollViewer, resolvedScrollViewer))
            return;

        // While idle, scroll changes not made by the controller are counted as direct-path samples
        // when tracing is enabled.
        if (!_isActive || _isApplyingOffset)
        {
            var isOwnEcho = Math.Abs(e.VerticalOffset - _lastControllerOffset) <= 0.5;
            if (!_isActive && !_isApplyingOffset && !isOwnEcho && Math.Abs(e.VerticalChange) > 0.5 && DiscussPerfTracer.IsEnabled)
                RecordDirectScrollSample(Math.Abs(e.VerticalChange));
            if (!_isApplyingOffset)
                _lastControllerOffset = double.NaN;
            return;
        }
        // A change in content or viewport size shifts the segment and the target by the same
        // amount the layout moved the content, so the animation continues relative to the content.
        // For example, if the last applied offset is 500 and layout reports 540, a target of 700
        // becomes 740.
        if (Math.Abs(e.ExtentHeightChange) > 0.5 || Math.Abs(e.ViewportHeightChange) > 0.5)
        {
            var maximumOffset = resolvedScrollViewer.ScrollableHeight;
            var previousPhysicalOffset = double.IsNaN(_lastAppliedOffset) ? _currentOffset : _lastAppliedOffset;
            var layoutDelta = e.VerticalOffset - previousPhysicalOffset;
            _currentOffset = Math.Clamp(e.VerticalOffset, 0, maximumOffset);
            _segStartOffset = Math.Clamp(_segStartOffset + layoutDelta, 0, maximumOffset);
            _segTargetOffset = Math.Clamp(_segTargetOffset + layoutDelta, 0, maximumOffset);
            _targetOffset = Math.Clamp(_targetOffset + layoutDelta, 0, maximumOffset);
            _lastAppliedOffset = _currentOffset;
            _prevAppliedOffset = _currentOffset;
            return;
        }

        // An echo is an event within 2.5 px of the last applied offset, or within the range
        // between the last two applied offsets widened by 2.5 px.
        var isProgrammaticEcho =
            !double.IsNaN(_lastAppliedOffset) &&
            (Math.Abs(e.VerticalOffset - _lastAppliedOffset) <= 2.5 ||
             (!double.IsNaN(_prevAppliedOffset) &&
              e.VerticalOffset >= Math.Min(_prevAppliedOffset, _lastAppliedOffset) - 2.5 &&
              e.VerticalOffset <= Math.Max(_prevAppliedOffset, _lastAppliedOffset) + 2.5));

        // Any scroll of more than half a pixel that is not an echo came from somewhere else, so
        // the animation yields to it.
        if (!isProgrammaticEcho && Math.Abs(e.VerticalChange) > 0.5)
            Stop();
    }

    private void OnHostUnloaded(object sender, RoutedEventArgs e)
    {
        FlushDirectScrollTrace();
        Stop();
    }

    private void OnHostIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!_host.IsVisible)
        {
            // Surface is going away (sidebar switch, hidden tab); close out the
            // aggregated wheel-trace window so direct deltas don't linger.
            FlushDirectScrollTrace();
            Stop();
        }
    }

    /// <summary>
    /// The name is cached after the first call; the order of preference is the host's name, its
    /// templated parent's name, the nearest of up to four named visual parents, and then the host's
    /// type name.
    /// </summary>
    private string ResolveTraceSurfaceName()
    {
        if (!string.IsNullOrEmpty(_traceSurfaceName))
            return _traceSurfaceName!;
        // Prefer the host's own identity so each surface's wheel ratios are
        // attributed to its own bucket rather than to a shared parent.
        if (!string.IsNullOrWhiteSpace(_host.Name))
            return _traceSurfaceName = _host.Name;
        // Anonymous dedicated host owned by a template — prefer the templated
        // parent's name (the DataTemplate's root container, e.g. the project
        // card border, sidebar item, search hit) over walking deeper up the
        // visual tree, since the outer visual parent can be the shared
        // ListView chrome whose name would bleed this surface's deltas into
        // that bucket.
        if (_host.TemplatedParent is FrameworkElement templatedParent && !string.IsNullOrWhiteSpace(templatedParent.Name))
            return _traceSurfaceName = templatedParent.Name!;
        // Anonymous host: surface name fallback.
        DependencyObject? current = _host;
        for (var depth = 0; depth < 4 && current != null; depth++)
        {
            current = VisualTreeHelper.GetParent(current);
            if (current is FrameworkElement element && !string.IsNullOrWhiteSpace(element.Name))
                return _traceSurfaceName = element.Name!;
        }
        return _traceSurfaceName = _host.GetType().Name;
    }

    /// <summary>
    /// A gap of more than 250 ms closes the current window, and that sample starts the next one.
    /// Otherwise the gap is added, so a window holds gaps only between its own samples.
    /// </summary>
    private void RecordDirectScrollSample(double deltaPx)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (_traceDirectLastTick != 0)
        {
            var gapMs = (now - _traceDirectLastTick) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (gapMs > 250)
                FlushDirectScrollTrace();
            else
                (_traceDirectDeltasMs ??= new System.Collections.Generic.List<double>(32)).Add(gapMs);
        }
        _traceDirectLastTick = now;
        _traceDirectTravelPx += Math.Abs(deltaPx);
    }

    /// <summary>
    /// Reports the window as a direct-path session with a first-frame time of 0, then always resets
    /// the window, whether or not tracing is enabled.
    /// </summary>
    private void FlushDirectScrollTrace()
    {
        if (_traceDirectDeltasMs != null && _traceDirectDeltasMs.Count > 0 && DiscussPerfTracer.IsEnabled)
            DiscussPerfTracer.RecordScrollSession(ResolveTraceSurfaceName(), 0, _traceDirectDeltasMs, _traceDirectTravelPx, true);
        _traceDirectDeltasMs?.Clear();
        _traceDirectLastTick = 0;
        _traceDirectTravelPx = 0;
    }
}
