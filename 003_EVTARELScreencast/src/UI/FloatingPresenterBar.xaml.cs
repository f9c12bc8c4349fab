/*
 * Drives a topmost floating toolbar for an active screen share by mirroring a shared
 * ScreencastEngine in WPF controls and sending button clicks back to it. Engine events may arrive
 * on any thread, so each handler goes through RunOnUiAsync before touching controls. The handlers
 * are stored as delegates so Closed can detach exactly the instances the constructor attached.
 * Closing the bar normally runs a stop flow: stop recording, stop sharing, show the meeting brief,
 * then shut the app down. A voice-call host only hides the bar, and ShowForPresentation re-arms it
 * later. The _allowClose and _isStopping flags coordinate these paths.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EVTAREL.Screencast.Audio;
using EVTAREL.Screencast.Capture;
using EVTAREL.Screencast.WebRtc;

namespace EVTAREL.Screencast.UI;

public partial class FloatingPresenterBar : Window
{
    private readonly ScreencastEngine _engine;
    /// <summary>
    /// Each engine handler is kept in a field because a lambda can be detached only with the same
    /// delegate instance; FloatingPresenterBar_Closed does that detaching.
    /// </summary>
    private readonly Action _onStreamStoppedHandler;
    private readonly Action _onCallEndedHandler;
    private readonly Action<bool> _onPipStateHandler;
    private readonly Action<float> _onMicLevelHandler;
    private readonly Action<bool> _onSystemAudioHandler;
    private readonly Action _onAnnotationChangedHandler;
    /// <summary>
    /// Ticks while a meeting recording runs, so the Rec button can show the elapsed time.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _recordClockTimer;
    private ScreenAnnotationOverlayWindow? _annotationOverlay;
    /// <summary>
    /// Set just before a real close; while false, FloatingPresenterBar_Closing cancels the close
    /// and runs the stop flow instead.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Shared guard between the Stop button and the window-close path, so only one stop sequence
    /// runs at a time.
    /// </summary>
    private bool _isStopping;

    /// <summary>
    /// Frozen brushes are immutable and can be shared across threads, which lets the static palette
    /// below serve every instance without copies.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }

    private static readonly SolidColorBrush GoodBgBrush = CreateFrozenBrush(255, 236, 253, 245);
    private static readonly SolidColorBrush GoodDotBrush = CreateFrozenBrush(255, 16, 185, 129);
    private static readonly SolidColorBrush GoodTextBrush = CreateFrozenBrush(255, 5, 150, 105);

    private static readonly SolidColorBrush FairBgBrush = CreateFrozenBrush(255, 254, 243, 199);
    private static readonly SolidColorBrush FairDotBrush = CreateFrozenBrush(255, 245, 158, 11);
    private static readonly SolidColorBrush FairTextBrush = CreateFrozenBrush(255, 180, 83, 9);

    private static readonly SolidColorBrush PoorBgBrush = CreateFrozenBrush(255, 254, 226, 226);
    private static readonly SolidColorBrush PoorDotBrush = CreateFrozenBrush(255, 239, 68, 68);
    private static readonly SolidColorBrush PoorTextBrush = CreateFrozenBrush(255, 185, 28, 28);

    private static readonly SolidColorBrush PillDefaultBg = CreateFrozenBrush(255, 241, 245, 249);
    private static readonly SolidColorBrush PillDefaultBorder = CreateFrozenBrush(255, 203, 213, 225);
    private static readonly SolidColorBrush PillDefaultFg = CreateFrozenBrush(255, 15, 23, 42);
    private static readonly SolidColorBrush PillActiveFg = CreateFrozenBrush(255, 255, 255, 255);
    private static readonly SolidColorBrush PillActiveBlueBg = CreateFrozenBrush(255, 2, 132, 199);
    private static readonly SolidColorBrush PillActiveGreenBg = CreateFrozenBrush(255, 16, 185, 129);
    private static readonly SolidColorBrush PillActiveRedBg = CreateFrozenBrush(255, 220, 38, 38);
    private static readonly SolidColorBrush MicBarIdleBrush = CreateFrozenBrush(255, 203, 213, 225);
    private static readonly SolidColorBrush MicBarActiveBrush = CreateFrozenBrush(255, 16, 185, 129);
    private static readonly SolidColorBrush MicBarHotBrush = CreateFrozenBrush(255, 245, 158, 11);

    public FloatingPresenterBar(ScreencastEngine engine)
    {
        InitializeComponent();
        _engine = engine;

        // The overlay and the pulse animation follow the bar's visibility, so they are synced on
        // every Show or Hide as well as on Loaded.
        Loaded += FloatingPresenterBar_Loaded;
        IsVisibleChanged += (_, __) =>
        {
            SyncPulseStoryboardState();
            SyncAnnotationOverlayVisibility();
        };
        Closing += FloatingPresenterBar_Closing;
        Closed += FloatingPresenterBar_Closed;

        // The 500 ms interval means the mm:ss label is refreshed at least once per displayed
        // second.
        _recordClockTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _recordClockTimer.Tick += (_, __) => RefreshRecordButtonVisual();

        _engine.OnStatusChanged += UpdateStatus;
        _engine.OnNetworkQualityChanged += UpdateNetworkQuality;
        // Applies the engine's current snapshot at once, so the badge does not show the XAML
        // default of Good until the first change event.
        UpdateNetworkQuality(_engine.CurrentNetworkQuality);
        _onPipStateHandler = active =>
        {
            RunOnUiAsync(() => RefreshPipButtonVisual(active));
        };
        _engine.OnWebcamPipStateChanged += _onPipStateHandler;
        _onMicLevelHandler = level =>
        {
            RunOnUiAsync(() => UpdateMicMeter(level));
        };
        _engine.OnMicLevelChanged += _onMicLevelHandler;
        _onSystemAudioHandler = enabled =>
        {
            RunOnUiAsync(() => RefreshSystemAudioVisual(enabled));
        };
        _engine.OnSystemAudioShareChanged += _onSystemAudioHandler;
        _onAnnotationChangedHandler = () => RunOnUiAsync(RefreshAnnotationToolVisuals);
        _engine.AnnotationModel.Changed += _onAnnotationChangedHandler;

        // When the stream ends from the engine side, a voice-call host keeps the bar hidden and
        // reusable; everyone else shuts the whole app down.
        _onStreamStoppedHandler = () =>
        {
            RunOnUiAsync(() =>
            {
                _engine.AnnotationModel.SetTool(AnnotationTool.None);
                _annotationOverlay?.Hide();
                if (_engine.IsVoiceCallHost)
                {
                    BtnStop.IsEnabled = true;
                    Hide();
                    return;
                }
                // The bar's own stop flow (Stop button or closing) is running: it shows the meeting
                // brief and then closes and shuts down itself.
                if (_isStopping) return;
                // Set before Close runs, so FloatingPresenterBar_Closing lets the close through
                // instead of cancelling it and starting the stop flow a second time.
                _allowClose = true;
                // Queued rather than awaited inline, so the engine stop runs after the current
                // callback returns and the app exits even if StopAsync throws.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    try { await _engine.StopAsync(); } catch { } // I-10: ANY failure here mustn't strand the presenter bar open
                    try { Close(); } catch { }
                    System.Windows.Application.Current?.Shutdown(0);
                });
            });
        };
        _engine.OnStreamStopped += _onStreamStoppedHandler;

        // When the call ends, the bar skips the stop flow entirely: it closes the overlay and the
        // bar and shuts the app down.
        _onCallEndedHandler = () =>
        {
            RunOnUiAsync(() =>
            {
                _allowClose = true;
                _annotationOverlay?.AllowCloseAndClose();
                _annotationOverlay = null;
                Close();
                System.Windows.Application.Current?.Shutdown();
            });
        };
        _engine.OnCallEnded += _onCallEndedHandler;
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread, and queues it without waiting
    /// otherwise, so callers never block a background thread on the UI.
    /// </summary>
    private void RunOnUiAsync(Action action)
    {
        // I-10: during re-entrancy races (Stop in flight, owner window closing, app shutdown),
        // the Dispatcher can already be shutting down. Skip the marshal call then so
        // background callbacks can't crash a dying app.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        if (Dispatcher.CheckAccess()) { action(); return; }
        Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Creates the overlay lazily on first use; later calls only retarget the existing overlay to
    /// the engine's current window handle and screen bounds, which can differ between
    /// presentations.
    /// </summary>
    private void EnsureAnnotationOverlayCreated()
    {
        if (_annotationOverlay is null)
        {
            _annotationOverlay = new ScreenAnnotationOverlayWindow(_engine.AnnotationModel, _engine.TargetHwnd, _engine.ScreenBounds);
        }
        else
        {
            _annotationOverlay.UpdateTarget(_engine.TargetHwnd, _engine.ScreenBounds);
        }
    }

    private void SyncAnnotationOverlayVisibility()
    {
        // Once a close is allowed (_allowClose), the overlay must stay hidden and be torn down
        // by FloatingPresenterBar_Closed — never resurrected here when the bar hides.
        if (_allowClose)
        {
            return;
        }
        // Visible bar means the overlay is created if needed and shown; a hidden bar means the
        // overlay is hidden but kept for reuse.
        if (IsVisible)
        {
            EnsureAnnotationOverlayCreated();
            if (_annotationOverlay is not null && !_annotationOverlay.IsVisible)
            {
                _annotationOverlay.Show();
            }
        }
        else
        {
            _annotationOverlay?.Hide();
        }
    }

    private void SyncPulseStoryboardState()
    {
        if (Resources["LivePulseStoryboard"] is not Storyboard storyboard)
        {
            return;
        }

        if (IsVisible)
        {
            // Started as controllable (second argument true) because Storyboard.Stop only affects
            // a storyboard begun that way.
            storyboard.Begin(this, true);
        }
        else
        {
            storyboard.Stop(this);
        }
    }

    private void StopPulseStoryboard()
    {
        if (Resources["LivePulseStoryboard"] is Storyboard storyboard)
        {
            storyboard.Stop(this);
        }
    }

    public void UpdateStatus(string status)
    {
        RunOnUiAsync(() =>
        {
            TxtStatus.Text = status;
        });
    }

    /// <summary>
    /// A null snapshot is ignored. Any quality that is neither Fair nor Poor falls through to the
    /// Good colours.
    /// </summary>
    public void UpdateNetworkQuality(CallNetworkQualitySnapshot? snap)
    {
        if (snap is null) return;
        RunOnUiAsync(() =>
        {
            var (bgBrush, dotBrush, textBrush) = snap.Quality switch
            {
                CallSignalQuality.Fair => (FairBgBrush, FairDotBrush, FairTextBrush),
                CallSignalQuality.Poor => (PoorBgBrush, PoorDotBrush, PoorTextBrush),
                _ => (GoodBgBrush, GoodDotBrush, GoodTextBrush)
            };
            BadgeSignalQuality.Background = bgBrush;
            SignalDot.Fill = dotBrush;
            TxtSignalQuality.Foreground = textBrush;
            TxtSignalQuality.Text = snap.QualityLabel;
            BadgeSignalQuality.ToolTip = snap.TooltipText;
            // Example: 30 FPS with 1.234 packet loss renders the loss as "1.2%" because of the 0.0
            // format.
            TxtSubStatus.Text = $"{snap.BitrateLabel} • {snap.TargetFps} FPS • Loss {snap.PacketLossPercent:0.0}% • ABR";
        });
    }

    /// <summary>
    /// Touches controls directly, so it must run on the UI thread; the engine handler routes it
    /// through RunOnUiAsync. Example: level 0.6 lights bars 1 to 3 and leaves bar 4 idle. A level
    /// of 1.3 is clamped to 1, which also lights bar 4 with the hot brush.
    /// </summary>
    public void UpdateMicMeter(float level01)
    {
        var level = Math.Clamp(level01, 0f, 1f);
        MicBar1.Background = level > 0.08f ? MicBarActiveBrush : MicBarIdleBrush;
        MicBar2.Background = level > 0.28f ? MicBarActiveBrush : MicBarIdleBrush;
        MicBar3.Background = level > 0.55f ? MicBarActiveBrush : MicBarIdleBrush;
        MicBar4.Background = level > 0.80f ? MicBarHotBrush : MicBarIdleBrush;
    }

    public void ToggleAnnotationToolbar()
    {
        RunOnUiAsync(() =>
        {
            // Flips the toolbar row; the Annotate pill is styled to match the new state.
            var visible = AnnotationToolbarRow.Visibility != Visibility.Visible;
            AnnotationToolbarRow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            BtnAnnotate.Background = visible ? PillActiveBlueBg : PillDefaultBg;
            BtnAnnotate.BorderBrush = visible ? PillActiveBlueBg : PillDefaultBorder;
            BtnAnnotate.Foreground = visible ? PillActiveFg : PillDefaultFg;
            if (!visible)
            {
                // Clearing the tool before RefreshAnnotationToolVisuals matters, because that
                // method re-expands the row whenever any tool is still active.
                _engine.AnnotationModel.SetTool(AnnotationTool.None);
            }
            else
            {
                EnsureAnnotationOverlayCreated();
                _annotationOverlay?.Show();
                // Default to Laser so the annotation row immediately does something
                // recognizable. If the user already had a tool active from an earlier
                // session (model wasn't reset), we honour that instead.
                if (_engine.AnnotationModel.ActiveTool == AnnotationTool.None)
                {
                    _engine.AnnotationModel.SetTool(AnnotationTool.Laser);
                }
            }
            RefreshAnnotationToolVisuals();
        });
    }

    /// <summary>IPC-команда: переключить запись встречи на UI-потоке.</summary>
    public void ToggleMeetingRecordingFromIpc()
    {
        // Reuses the click handler so an external toggle follows exactly the same start/stop,
        // timer and brief logic as the button.
        RunOnUiAsync(() => BtnRecord_Click(this, new RoutedEventArgs()));
    }

    /// <summary>Принудительно закрыть панель на UI-потоке.</summary>
    public void ForceCloseFromHost()
    {
        RunOnUiAsync(() =>
        {
            // Unlike the other close paths, this one does not call Application.Shutdown, so the
            // process keeps running after the bar closes.
            _allowClose = true;
            _annotationOverlay?.AllowCloseAndClose();
            _annotationOverlay = null;
            try { Close(); } catch { /* ignore */ }
        });
    }

    /// <summary>
    /// Resets the bar to the visual state it was built with the first time
    /// (Stop button re-enabled, "Live Presenting" label, annotation overlay shown,
    /// pulse storyboard restarted) and shows it for the next presentation.
    /// </summary>
    public void ShowForPresentation()
    {
        RunOnUiAsync(() =>
        {
            // Hide() paths can leave the Stop button disabled — re-arm it on every show.
            BtnStop.IsEnabled = true;
            TxtStatus.Text = "Live Presenting";
            Show();
            // Activate brings the bar to the front so it is not left behind the shared content.
            Activate();
            EnsureAnnotationOverlayCreated();
            _annotationOverlay?.Show();
            SyncPulseStoryboardState();
            RefreshAnnotationToolVisuals();
            RefreshPipButtonVisual(_engine.IsWebcamPipActive);
            RefreshSystemAudioVisual(_engine.IsSystemAudioShareEnabled);
            RefreshRecordButtonVisual();
        });
    }

    private void FloatingPresenterBar_Loaded(object sender, RoutedEventArgs e)
    {
        // Before layout, ActualWidth can be 0, so 780 is used as the estimated width. Example: a
        // 1920-wide primary screen gives Left = (1920 - 780) / 2 = 570. A screen narrower than the
        // bar clamps Left to 12.
        double w = ActualWidth > 10 ? ActualWidth : 780;
        double sw = SystemParameters.PrimaryScreenWidth;
        Left = Math.Max(12, (sw - w) / 2);
        Top = 14;
        SyncPulseStoryboardState();
        SyncAnnotationOverlayVisibility();
        RefreshAnnotationToolVisuals();
        RefreshPipButtonVisual(_engine.IsWebcamPipActive);
        RefreshSystemAudioVisual(_engine.IsSystemAudioShareEnabled);
        RefreshRecordButtonVisual();
    }

    /// <summary>
    /// The timer and animation stop on every close attempt, even one that ends up cancelled.
    /// </summary>
    private async void FloatingPresenterBar_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        StopPulseStoryboard();
        _recordClockTimer.Stop();
        if (_allowClose)
        {
            _annotationOverlay?.AllowCloseAndClose();
            _annotationOverlay = null;
            return;
        }
        // Must be set before the first await: after that the Closing event has already returned
        // and the close would proceed.
        e.Cancel = true;

        // Если остановка уже идёт — не повторяем Hide/StopAsync.
        if (_isStopping)
        {
            return;
        }
        _isStopping = true;

        _engine.AnnotationModel.SetTool(AnnotationTool.None);
        _annotationOverlay?.Hide();

        MeetingRecordingArtifact? artifact = null;
        try {
            // Recording is stopped before sharing ends, so its artifact is captured while the
            // engine is still running.
            artifact = _engine.StopMeetingRecording();
            if (_engine.IsVoiceCallHost)
            {
                await _engine.StopScreenShareOnlyAsync();
                Hide();
                // The meeting brief is modal, so on the non-host path the Close and Shutdown below
                // wait until the user dismisses it.
                ShowMeetingBriefIfRecorded(artifact);
            }
            else
            {
                await _engine.StopAsync();
                Hide();
                ShowMeetingBriefIfRecorded(artifact);
                // Close is called again from inside Closing; with _allowClose now true, the
                // re-entered handler tears down the overlay and lets the close complete.
                _allowClose = true;
                _annotationOverlay?.AllowCloseAndClose();
                _annotationOverlay = null;
                Close();
                System.Windows.Application.Current?.Shutdown();
            }
        }
        catch
        {
            // On failure the bar stays open with its live state restored, so the presenter can
            // retry.
            TxtStatus.Text = "Stopping presentation failed, try again";
            SyncPulseStoryboardState();
            SyncAnnotationOverlayVisibility();
            RefreshRecordButtonVisual();
            if (_engine.IsRecordingMeeting) _recordClockTimer.Start();
        }
        finally { _isStopping = false; }
    }

    /// <summary>
    /// Detaches every engine subscription, so the engine's delegates no longer reference this
    /// window or call into it after it closes.
    /// </summary>
    private void FloatingPresenterBar_Closed(object? sender, EventArgs e)
    {
        StopPulseStoryboard();
        _recordClockTimer.Stop();
        _annotationOverlay?.AllowCloseAndClose();
        _annotationOverlay = null;
        _engine.OnStatusChanged -= UpdateStatus;
        _engine.OnNetworkQualityChanged -= UpdateNetworkQuality;
        _engine.OnWebcamPipStateChanged -= _onPipStateHandler;
        _engine.OnMicLevelChanged -= _onMicLevelHandler;
        _engine.OnSystemAudioShareChanged -= _onSystemAudioHandler;
        _engine.AnnotationModel.Changed -= _onAnnotationChangedHandler;
        _engine.OnStreamStopped -= _onStreamStoppedHandler;
        _engine.OnCallEnded -= _onCallEndedHandler;
    }

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is down; the state check and the catch both
        // guard against that.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try
            {
                DragMove();
            }
            catch { }
        }
    }

    private void BtnAnnotate_Click(object sender, RoutedEventArgs e)
    {
        ToggleAnnotationToolbar();
    }

    private void BtnToolLaser_Click(object sender, RoutedEventArgs e) => ToggleTool(AnnotationTool.Laser);
    private void BtnToolPen_Click(object sender, RoutedEventArgs e) => ToggleTool(AnnotationTool.Pen);
    private void BtnToolArrow_Click(object sender, RoutedEventArgs e) => ToggleTool(AnnotationTool.Arrow);
    private void BtnToolHighlight_Click(object sender, RoutedEventArgs e) => ToggleTool(AnnotationTool.Highlighter);
    private void BtnToolRect_Click(object sender, RoutedEventArgs e) => ToggleTool(AnnotationTool.Rectangle);
    private void BtnToolUndo_Click(object sender, RoutedEventArgs e) => _engine.AnnotationModel.Undo();
    private void BtnToolClear_Click(object sender, RoutedEventArgs e) => _engine.AnnotationModel.Clear();
    private void BtnToolCursor_Click(object sender, RoutedEventArgs e) => _engine.AnnotationModel.SetTool(AnnotationTool.None);

    /// <summary>
    /// Selecting the active tool again toggles it off. Example: with Pen active, Pen gives None and
    /// Arrow gives Arrow.
    /// </summary>
    private void ToggleTool(AnnotationTool tool)
    {
        // Ensure overlay — to not hit a null ref if someone toggles a tool before opening
        // the annotation panel.
        EnsureAnnotationOverlayCreated();
        // Shown as well as created, because a tool can be picked while the overlay is hidden.
        _annotationOverlay?.Show();
        var next = _engine.AnnotationModel.ActiveTool == tool ? AnnotationTool.None : tool;
        _engine.AnnotationModel.SetTool(next);
    }

    private void RefreshAnnotationToolVisuals()
    {
        var active = _engine.AnnotationModel.ActiveTool;
        // The row is expanded but never collapsed here, so a tool set elsewhere (for example by
        // ToggleTool) reveals the toolbar. The Annotate pill is highlighted while the row is open
        // or any tool is active.
        var bar = (AnnotationToolbarRow.Visibility == Visibility.Visible || active != AnnotationTool.None);
        if (bar && AnnotationToolbarRow.Visibility != Visibility.Visible)
        {
            AnnotationToolbarRow.Visibility = Visibility.Visible;
        }

        BtnAnnotate.Background = bar ? PillActiveBlueBg : PillDefaultBg;
        BtnAnnotate.BorderBrush = bar ? PillActiveBlueBg : PillDefaultBorder;
        BtnAnnotate.Foreground = bar ? PillActiveFg : PillDefaultFg;

        StyleToolBtn(BtnToolLaser, active == AnnotationTool.Laser, PillActiveRedBg);
        StyleToolBtn(BtnToolPen, active == AnnotationTool.Pen, PillActiveBlueBg);
        StyleToolBtn(BtnToolArrow, active == AnnotationTool.Arrow, PillActiveRedBg);
        StyleToolBtn(BtnToolHighlight, active == AnnotationTool.Highlighter, PillActiveBlueBg);
        StyleToolBtn(BtnToolRect, active == AnnotationTool.Rectangle, PillActiveGreenBg);
        // The Cursor button passes the default background as its active colour. When active it
        // keeps the default fill and dark text, and only its border changes to match the fill.
        StyleToolBtn(BtnToolCursor, active == AnnotationTool.None, PillDefaultBg);
    }

    private static void StyleToolBtn(System.Windows.Controls.Button btn, bool active, SolidColorBrush activeBg)
    {
        btn.Background = active ? activeBg : PillDefaultBg;
        btn.BorderBrush = active ? activeBg : PillDefaultBorder;
        // The brush comparison is by reference against the shared static instance, which is why
        // the Cursor button keeps dark text when active.
        btn.Foreground = active && activeBg != PillDefaultBg ? PillActiveFg : PillDefaultFg;
    }

    private async void BtnPip_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the toggle is awaited so repeated clicks cannot start overlapping
        // toggles; finally re-enables it whether the toggle returns or throws.
        BtnPip.IsEnabled = false;
        try
        {
            var nowActive = await _engine.ToggleWebcamPipAsync();
            RefreshPipButtonVisual(nowActive);
        }
        finally
        {
            BtnPip.IsEnabled = true;
        }
    }

    /// <summary>
    /// A right-click cycles the webcam corner without toggling PiP. Handled stops the event from
    /// routing further up the tree.
    /// </summary>
    private void BtnPip_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var newCorner = _engine.CycleWebcamPipCorner();
        // The corner returned by the engine is passed in directly as the override, rather than
        // read back from WebcamPipCorner.
        RefreshPipButtonVisual(_engine.IsWebcamPipActive, newCorner);
        e.Handled = true;
    }

    private void RefreshPipButtonVisual(bool active, PipCorner? cornerOverride = null)
    {
        var corner = cornerOverride ?? _engine.WebcamPipCorner;
        // Any corner not matched here, including bottom-right, is labelled BR; the label is shown
        // only while PiP is active.
        string cornerLabel = corner switch
        {
            PipCorner.BottomLeft => "BL",
            PipCorner.TopRight => "TR",
            PipCorner.TopLeft => "TL",
            _ => "BR"
        };
        BtnPip.Background = active ? PillActiveGreenBg : PillDefaultBg;
        BtnPip.BorderBrush = active ? PillActiveGreenBg : PillDefaultBorder;
        BtnPip.Foreground = active ? PillActiveFg : PillDefaultFg;
        TxtPip.Text = active ? $"📷 PiP ({cornerLabel})" : "📷 PiP";
    }

    private void BtnSystemAudio_Click(object sender, RoutedEventArgs e)
    {
        var next = !_engine.IsSystemAudioShareEnabled;
        var ok = _engine.SetSystemAudioShareEnabled(next);
        // Only a failed enable is reported; a failed disable leaves the status text unchanged.
        if (next && !ok)
        {
            TxtStatus.Text = "System audio loopback unavailable on current output";
        }
        // The pill is redrawn from the engine's actual state, not the requested value, so a failed
        // enable still shows as off.
        RefreshSystemAudioVisual(_engine.IsSystemAudioShareEnabled);
    }

    private void RefreshSystemAudioVisual(bool enabled)
    {
        BtnSystemAudio.Background = enabled ? PillActiveBlueBg : PillDefaultBg;
        BtnSystemAudio.BorderBrush = enabled ? PillActiveBlueBg : PillDefaultBorder;
        BtnSystemAudio.Foreground = enabled ? PillActiveFg : PillDefaultFg;
        TxtSystemAudio.Text = enabled ? "🔊 Audio On" : "🔊 Audio";
    }

    private void BtnRecord_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRecordingMeeting)
        {
            // Stopping the timer first prevents a tick from redrawing the button between stopping
            // the recording and showing the brief.
            _recordClockTimer.Stop();
            var artifact = _engine.StopMeetingRecording();
            RefreshRecordButtonVisual();
            ShowMeetingBriefIfRecorded(artifact);
        }
        else
        {
            _engine.StartMeetingRecording();
            _recordClockTimer.Start();
            RefreshRecordButtonVisual();
        }
    }

    private void RefreshRecordButtonVisual()
    {
        var rec = _engine.IsRecordingMeeting;
        BtnRecord.Background = rec ? PillActiveRedBg : PillDefaultBg;
        BtnRecord.BorderBrush = rec ? PillActiveRedBg : PillDefaultBorder;
        BtnRecord.Foreground = rec ? PillActiveFg : PillDefaultFg;
        // The duration is formatted as minutes and seconds. Example: 75 seconds shows "⏹ 01:15".
        TxtRecord.Text = rec ? $"⏹ {_engine.CurrentRecordingDuration:mm\\:ss}" : "⏺ Rec";
    }

    private void ShowMeetingBriefIfRecorded(MeetingRecordingArtifact? artifact)
    {
        // A missing artifact or an empty file path means nothing was recorded, so no brief is
        // offered.
        if (artifact is null || string.IsNullOrWhiteSpace(artifact.FilePath))
        {
            return;
        }

        try
        {
            var window = new MeetingBriefWindow(artifact, _engine.ServerUrl, _engine.BearerToken,
                _engine.ProjectFile, _engine.TaskId, _engine.TaskName, _engine.Wbs);
            // A modal dialog; errors while creating or showing it are swallowed so they cannot
            // break a stop sequence.
            window.ShowDialog();
        }
        catch { }
    }

    /// <summary>
    /// Mirrors the stop flow in FloatingPresenterBar_Closing, but also updates the status text and
    /// the Stop button. It shares the _isStopping guard with that flow.
    /// </summary>
    private async void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        if (_isStopping)
        {
            return;
        }
        _isStopping = true;

        BtnStop.IsEnabled = false;
        TxtStatus.Text = "Stopping presentation...";

        _recordClockTimer.Stop();

        try
        {
            _engine.AnnotationModel.SetTool(AnnotationTool.None);
            _annotationOverlay?.Hide();

            var artifact = _engine.StopMeetingRecording();
            RefreshRecordButtonVisual();

            if (_engine.IsVoiceCallHost)
            {
                await _engine.StopScreenShareOnlyAsync();
                Hide();
                // A host's bar is hidden rather than closed, so Stop is re-enabled for the next
                // ShowForPresentation.
                BtnStop.IsEnabled = true;
                ShowMeetingBriefIfRecorded(artifact);
            }
            else
            {
                await _engine.StopAsync();

                Hide();
                ShowMeetingBriefIfRecorded(artifact);

                // Set before Close so FloatingPresenterBar_Closing lets the close through instead
                // of running the stop flow again.
                _allowClose = true;
                _annotationOverlay?.AllowCloseAndClose();
                _annotationOverlay = null;
                Close();
                System.Windows.Application.Current?.Shutdown();
            }
        }
        catch
        {
            // On failure the Stop button is re-enabled so the presenter can retry, while the bar
            // stays open.
            BtnStop.IsEnabled = true;
        }
        finally
        {
            _isStopping = false;
        }
    }
}
