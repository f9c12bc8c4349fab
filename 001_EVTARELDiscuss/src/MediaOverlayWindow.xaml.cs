/*
 * Runs a borderless viewer over a private copy of a list of chat messages, where one index picks
 * the item shown. Every way of moving (buttons, arrow keys, wheel, filmstrip) changes that index
 * and calls LoadCurrentItemAsync. That method cancels the previous load's token, resets zoom,
 * rotation and playback, fills the header, filmstrip and caption, then hands off to the photo or
 * video loader. Zoom and pan live in the XAML transforms, which the wheel, keys and mouse handlers
 * all share. Video speed, mute, loop and rotation are fields that a resume state can seed and that
 * picture-in-picture hands back out. Copy, save, markup and PiP work from the file path the
 * loaders record, and closing cancels pending work and detaches the media element and bitmaps.
 */
#nullable enable

using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Forms = System.Windows.Forms;

namespace EVTAREL.Discuss
{
    public partial class MediaOverlayWindow : Window
    {
        /// <summary>
        /// Attribute id and corner values passed to DwmSetWindowAttribute by
        /// ApplyDwmCornerPreference: square corners while the window covers the monitor, rounded
        /// corners while it is restored.
        /// </summary>
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwcpDoNotRound = 1;
        private const int DwmwcpRound = 2;

        /// <summary>
        /// _ownerMainWindow is set only when the owner is a MainWindow. It supplies the session
        /// fallback, the capture-protection flag and the PiP owner, and it decides whether
        /// go-to-message and reply minimize this window first. _referenceScreenOwner keeps any
        /// owner, so monitor lookup works before this window has a handle.
        /// </summary>
        private readonly MainWindow? _ownerMainWindow;
        private readonly Window? _referenceScreenOwner;
        private readonly DiscussSession? _session;
        /// <summary>
        /// Created on the first inline forward and reused afterwards; its event handlers are wired
        /// only once, in OpenInlineMediaForwardOverlay.
        /// </summary>
        private ForwardMessageOverlayControl? _mediaForwardOverlay;
        /// <summary>
        /// Item most recently opened in the inline forward overlay.
        /// </summary>
        private DiscussMessageItem? _mediaForwardItem;
        public event EventHandler<DiscussMessageItem>? GoToMessageRequested;
        public event EventHandler<DiscussMessageItem>? ReplyMediaRequested;
        public event EventHandler<DiscussMessageItem>? ForwardMediaRequested;
        /// <summary>
        /// Raised when a forward from the inline overlay should be staged in the main
        /// composer instead of being sent in place.
        /// </summary>
        public event EventHandler<ForwardOverlayCompletedEventArgs>? StageForwardToMainRequested;
        /// <summary>
        /// Raised after this window has closed, with the original message and a readable copy of the
        /// photo, so the host can open its markup editor.
        /// </summary>
        public event EventHandler<(DiscussMessageItem Item, string PreparedMediaPath)>? MarkupMediaRequested;

        /// <summary>
        /// Element used as the backdrop for modals shown over this window.
        /// </summary>
        public FrameworkElement? ModalBackdropSource => RootGrid;

        /// <summary>
        /// True only when both the host ContentControl and the overlay's inner panel are visible.
        /// While it is true, Window_PreviewKeyDown passes keys to the overlay instead of running
        /// the viewer shortcuts.
        /// </summary>
        internal bool IsMediaForwardOverlayOpen =>
            HostMediaForwardOverlay?.Visibility == Visibility.Visible
            && _mediaForwardOverlay?.ForwardMessageOverlay.Visibility == Visibility.Visible;

        /// <summary>
        /// Frozen brushes cannot change, so the static instances below can be assigned to many
        /// elements across instances of this window.
        /// </summary>
        private static SolidColorBrush CreateFrozenSolidBrush(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            if (brush.CanFreeze) brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The active brushes mark a non-default speed, loop on, or the selected preset row; the
        /// normal and inactive brushes restore the default look.
        /// </summary>
        private static readonly SolidColorBrush SpeedBtnActiveBrush = CreateFrozenSolidBrush(176, 2, 132, 199);
        private static readonly SolidColorBrush SpeedBtnInactiveBrush = CreateFrozenSolidBrush(38, 255, 255, 255);
        private static readonly SolidColorBrush SpeedPresetActiveBrush = CreateFrozenSolidBrush(255, 56, 189, 248);
        private static readonly SolidColorBrush SpeedPresetNormalBrush = CreateFrozenSolidBrush(255, 255, 255, 255);
        /// <summary>
        /// Shared fades used by SetChromeVisibility, 180 ms each.
        /// </summary>
        private static readonly DoubleAnimation ChromeFadeInAnimation = CreateFrozenFadeAnimation(1, 180);
        private static readonly DoubleAnimation ChromeFadeOutAnimation = CreateFrozenFadeAnimation(0, 180);

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// A copy of the caller's list, so later changes by the caller cannot shift indices.
        /// ReplaceMedia clears and refills it in place.
        /// </summary>
        private readonly List<DiscussMessageItem> _items;
        /// <summary>
        /// One row per item, with the same index as _items. RebuildFilmstripItems swaps all rows at
        /// once through ReplaceRange.
        /// </summary>
        private readonly RangeObservableCollection<MediaFilmstripItemVm> _filmstripItems = new();
        /// <summary>
        /// Allows at most four thumbnail loads at once. Each acquired slot is released in
        /// HydrateFilmstripThumbnailAsync's finally block.
        /// </summary>
        private readonly SemaphoreSlim _filmstripHydrateGate = new(4, 4);
        /// <summary>
        /// Token for the thumbnail loads of the current list; it is swapped and cancelled every
        /// time the list is rebuilt.
        /// </summary>
        private CancellationTokenSource? _filmstripHydrateCts;
        /// <summary>
        /// Set by the Closing handler. Async continuations check it before touching controls or
        /// files once closing has begun.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Blocks a second markup request while a file is still being prepared.
        /// </summary>
        private bool _isPreparingMarkup;
        /// <summary>
        /// Set while code changes the filmstrip selection, so LstFilmstrip_SelectionChanged does
        /// not treat the change as a user pick and reload.
        /// </summary>
        private bool _suppressFilmstripSelection;
        private readonly MediaCacheManager _media;
        private readonly DiscussApiClient _api;
        private int _currentIndex;
        /// <summary>
        /// File the current item was loaded from (for video, the playable copy). Copy, save, markup
        /// and PiP read it, and MediaOpened compares it to spot that a newer item replaced the one
        /// being opened.
        /// </summary>
        private string? _activeCachedFilePath;
        /// <summary>
        /// Full-resolution decoded photo. Clipboard copy prefers it over the thumbnail in ImgMedia.
        /// </summary>
        private BitmapSource? _activeFullBitmap;
        /// <summary>
        /// _pendingResumeState waits for the first video load, which consumes it.
        /// _activeResumeOnOpen carries it from that load to MediaOpened, where position, mute,
        /// speed and autoplay are applied once.
        /// </summary>
        private VideoPlaybackResumeState? _pendingResumeState;
        private VideoPlaybackResumeState? _activeResumeOnOpen;
        /// <summary>
        /// Starts true because the constructor always opens covering the monitor. _restoredBounds
        /// stays null until the first restore, so the default restored size applies then.
        /// </summary>
        private bool _isFullscreenExpanded = true;
        private Rect? _restoredBounds;

        /// <summary>
        /// _loadCts belongs to the item currently loading and is replaced on each navigation.
        /// _noticeCts belongs to the latest transient notice, so a newer notice cancels the older
        /// one's hide delay.
        /// </summary>
        private CancellationTokenSource? _loadCts;
        private CancellationTokenSource? _noticeCts;

        /// <summary>
        /// _chromeIdleTimer hides the chrome after idle time during playback. _videoProgressTimer
        /// refreshes the elapsed time and the seek slider every 200 ms while video plays.
        /// </summary>
        private readonly DispatcherTimer _chromeIdleTimer;
        private readonly DispatcherTimer _videoProgressTimer;
        private bool _chromeVisible = true;
        /// <summary>
        /// Starts at NaN so the first mouse move is always handled. Later moves of under 4 px on
        /// both axes are ignored.
        /// </summary>
        private Point _lastMouseMovePos = new(double.NaN, double.NaN);
        private long _lastChromeIdleRestartMs;
        /// <summary>
        /// -1 never equals a real speed, so the first UpdateSpeedMenuVisuals call always restyles
        /// the labels.
        /// </summary>
        private double _lastRenderedSpeed = -1;
        /// <summary>
        /// Running wheel delta for trackpads, and the time of the last wheel-driven switch.
        /// Window_PreviewMouseWheel uses them to accumulate small deltas and to limit how often it
        /// switches.
        /// </summary>
        private double _wheelDeltaAcc;
        private DateTime _lastWheelSwitchUtc = DateTime.MinValue;

        /// <summary>
        /// Photo pan state: pointer position and translation taken at mouse down, plus whether the
        /// pointer moved more than 2 px, which tells a drag from a click.
        /// </summary>
        private bool _isPanning;
        private bool _pannedMoved;
        private Point _panStartMouse;
        private double _panStartX;
        private double _panStartY;

        /// <summary>
        /// Video pan state, with the same scheme as the photo fields but a 3 px movement threshold.
        /// </summary>
        private bool _isVideoPanning;
        private bool _videoPannedMoved;
        private Point _videoPanStartMouse;
        private double _videoPanStartX;
        private double _videoPanStartY;

        private bool _isVideoPlaying;
        private bool _isVideoMuted;
        private bool _isVideoLooping;
        /// <summary>
        /// _isSeeking is true while the seek thumb is dragged, so the progress timer leaves the
        /// slider alone. _speedPopupClosedAtUtc feeds the reopen guard in BtnSpeed_Click.
        /// </summary>
        private bool _isSeeking;
        private bool _isSpeedSliderDragging;
        private DateTime _speedPopupClosedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Once set through QuantizeVideoSpeed, the speed is a tenth inside
        /// MinVideoSpeed..MaxVideoSpeed. Rotation is always one of 0, 90, 180 or 270 and is
        /// mirrored into VideoRotate.
        /// </summary>
        private double _videoSpeed = 1.0;
        private int _videoRotationDegrees;

        /// <summary>
        /// Playback speed range offered by the speed slider.
        /// </summary>
        internal const double MinVideoSpeed = 0.2;
        /// <summary>
        /// ComputeSpeedSliderRatio maps this range linearly across the slider width, a span of 2.3.
        /// </summary>
        internal const double MaxVideoSpeed = 2.5;
        /// <summary>
        /// When true, the element starts muted and the poster stays up until MediaOpened, which
        /// then applies the real mute and speed. It is set when resuming or when rotation is not
        /// yet known.
        /// </summary>
        private bool _deferAudioAndRevealUntilMediaOpened;
        /// <summary>
        /// True once the video rotation is known (from the resume state, a manual rotation, or
        /// MediaOpened measuring container + frame aspect); prevents a one-frame upright flash.
        /// </summary>
        private bool _videoRotationResolved;

        /// <summary>
        /// The start index is clamped into the list, and a resume state's mute, speed and loop are
        /// applied before anything loads. The window is sized to the owner's monitor here. The
        /// first item loads in Loaded, after focus is taken so keyboard shortcuts work straight
        /// away.
        /// </summary>
        public MediaOverlayWindow(
            Window owner,
            IReadOnlyList<DiscussMessageItem> items,
            int initialIndex,
            MediaCacheManager media,
            DiscussApiClient api,
            VideoPlaybackResumeState? resumeState = null,
            DiscussSession? session = null)
        {
            ThemeManager.EnsureResourcesLoaded();
            InitializeComponent();
            ThemeManager.RegisterWindow(this);
            WindowIconHelper.Attach(this);

            _referenceScreenOwner = owner;
            _ownerMainWindow = owner as MainWindow;
            _session = session ?? _ownerMainWindow?.Session;
            _items = items != null ? new List<DiscussMessageItem>(items) : new List<DiscussMessageItem>();
            _media = media;
            _api = api;
            // Example: initialIndex 7 with 5 items gives 4. An empty list gives 0, and
            // LoadCurrentItemAsync then closes the window.
            _currentIndex = Math.Clamp(initialIndex, 0, Math.Max(0, _items.Count - 1));
            _pendingResumeState = resumeState;
            LstFilmstrip.ItemsSource = _filmstripItems;
            RebuildFilmstripItems();

            // Only a non-positive SpeedRatio falls back to 1.0. A stored 1.27 becomes 1.3 through
            // QuantizeVideoSpeed.
            if (resumeState != null)
            {
                _isVideoMuted = resumeState.IsMuted;
                _videoSpeed = QuantizeVideoSpeed(resumeState.SpeedRatio > 0 ? resumeState.SpeedRatio : 1.0);
                _isVideoLooping = resumeState.IsLooping;
                MuteIcon.Data = (Geometry)FindResource(_isVideoMuted ? "GeoOverlayVolumeOff" : "GeoOverlayVolumeOn");
                SetVideoPlaybackSpeed(_videoSpeed);
                UpdateLoopButtonVisuals();
            }

            // Passes the owner because this window has no handle yet, and the owner's monitor is
            // used instead.
            ApplyFullscreenMode(owner);

            // The timer stops itself on each tick, so it fires once per idle period. It hides the
            // chrome only while video plays, the pointer is not over a control bar or the
            // filmstrip, the speed popup is closed and no speed drag is running.
            _chromeIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.8) };
            _chromeIdleTimer.Tick += (_, _) =>
            {
                _chromeIdleTimer.Stop();
                if (!_isVideoPlaying) return;
                if (VideoControlsBar.IsMouseOver || PhotoToolBar.IsMouseOver || FilmstripBorder.IsMouseOver || PopupVideoSpeed.IsOpen || _isSpeedSliderDragging)
                    return;
                SetChromeVisibility(false);
            };

            _videoProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _videoProgressTimer.Tick += VideoProgressTimer_Tick;

            // Async void lambda: exceptions are caught and traced here because no caller could
            // observe them.
            Loaded += async (_, _) =>
            {
                try
                {
                    Focus();
                    Keyboard.Focus(this);
                    await LoadCurrentItemAsync();
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("MediaOverlayWindow", "Loaded", ex);
                }
            };
            // The window handle exists only from SourceInitialized on, so the corner preference
            // and capture protection are applied here rather than in the constructor.
            SourceInitialized += (_, _) =>
            {
                ApplyDwmCornerPreference(_isFullscreenExpanded);
                ApplyCaptureProtection(_ownerMainWindow?.IsWindowCaptureProtectionActive ?? false);
            };
            // Setting the flag before releasing lets async work that resumes later see _isClosing
            // and stop before using released controls.
            Closing += (_, _) =>
            {
                _isClosing = true;
                ReleaseMediaHandles();
            };
        }

        internal void ApplyCaptureProtection(bool protect) =>
            DiscussNotificationService.TrySetWindowCaptureProtection(this, protect);

        /// <summary>
        /// Cancels and disposes every token source, stops both timers, detaches the media element,
        /// then drops bitmap references. Each step has its own try, so one failure does not skip
        /// the rest. Fields are set to null after disposal, so a second call finds nothing left to
        /// dispose.
        /// </summary>
        public void ReleaseMediaHandles()
        {
            try { _loadCts?.Cancel(); } catch { }
            try { _loadCts?.Dispose(); _loadCts = null; } catch { }

            try { _noticeCts?.Cancel(); } catch { }
            try { _noticeCts?.Dispose(); _noticeCts = null; } catch { }

            try { _filmstripHydrateCts?.Cancel(); } catch { }
            try { _filmstripHydrateCts?.Dispose(); _filmstripHydrateCts = null; } catch { }

            try { _chromeIdleTimer.Stop(); } catch { }
            try { _videoProgressTimer.Stop(); } catch { }

            try
            {
                // Stop, clearing Source and Close together detach the MediaElement from the file
                // it was playing.
                VideoElement.Stop();
                VideoElement.Source = null;
                VideoElement.Close();
            }
            catch { }

            try { ImgMedia.Source = null; } catch { }
            try { ImgVideoPoster.Source = null; } catch { }

            _activeFullBitmap = null;
            _activeCachedFilePath = null;
        }

        /// <summary>
        /// Used when another surface takes over. Close raises Closing, which calls
        /// ReleaseMediaHandles again with nothing left to release.
        /// </summary>
        public void ReleaseAndClose()
        {
            ReleaseMediaHandles();
            try { Close(); } catch { }
        }

        /// <summary>
        /// Reuses this open window for a new list. A null or empty list is ignored and the current
        /// view stays. Playback stops first, so the old file is detached before indices change. The
        /// window is then un-minimized, shown, focused, and the new item loads without being
        /// awaited.
        /// </summary>
        public void ReplaceMedia(IReadOnlyList<DiscussMessageItem> items, int initialIndex, VideoPlaybackResumeState? resumeState = null)
        {
            if (items == null || items.Count == 0) return;

            StopVideoPlaybackState();

            _items.Clear();
            _items.AddRange(items);
            _currentIndex = Math.Clamp(initialIndex, 0, Math.Max(0, _items.Count - 1));
            _pendingResumeState = resumeState;
            RebuildFilmstripItems();

            if (resumeState != null)
            {
                _isVideoMuted = resumeState.IsMuted;
                _videoSpeed = QuantizeVideoSpeed(resumeState.SpeedRatio > 0 ? resumeState.SpeedRatio : 1.0);
                _isVideoLooping = resumeState.IsLooping;
                MuteIcon.Data = (Geometry)FindResource(_isVideoMuted ? "GeoOverlayVolumeOff" : "GeoOverlayVolumeOn");
                SetVideoPlaybackSpeed(_videoSpeed);
                UpdateLoopButtonVisuals();
            }

            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            if (!IsVisible)
                Show();

            Activate();
            Focus();
            Keyboard.Focus(this);
            RunUiAsync(() => LoadCurrentItemAsync(), "ReplaceMedia");
        }

        /// <summary>
        /// Fits a restored window into the work area. A previous rectangle of at least 680x460
        /// keeps its size, capped to the area, and its position is clamped so it stays fully
        /// inside: a 0,0 1920x1040 area with a previous 1800,900 800x600 gives 1120,440 800x600.
        /// Otherwise the size is 78% by 82% of the area, clamped to 860..1280 by 560..860 and
        /// centred; the same area gives 1280x853 at 320,93.5.
        /// </summary>
        internal static Rect ComputeRestoredBounds(Rect workingArea, Rect? previousRestored)
        {
            // These floors match MinWidth and MinHeight, so a small work area never produces a
            // rectangle below the window's minimum size.
            double monitorW = Math.Max(680, workingArea.Width);
            double monitorH = Math.Max(460, workingArea.Height);

            if (previousRestored is { Width: >= 680, Height: >= 460 } rc
                && !double.IsNaN(rc.Left) && !double.IsNaN(rc.Top))
            {
                double width = Math.Min(monitorW, Math.Max(680, rc.Width));
                double height = Math.Min(monitorH, Math.Max(460, rc.Height));

                double maxLeft = workingArea.Left + Math.Max(0, monitorW - width);
                double maxTop = workingArea.Top + Math.Max(0, monitorH - height);
                double x = Math.Clamp(rc.Left, workingArea.Left, maxLeft);
                double y = Math.Clamp(rc.Top, workingArea.Top, maxTop);

                return new Rect(x, y, width, height);
            }

            double defaultWidth = Math.Min(monitorW, Math.Clamp(Math.Round(monitorW * 0.78), 860, 1280));
            double defaultHeight = Math.Min(monitorH, Math.Clamp(Math.Round(monitorH * 0.82), 560, 860));
            double defaultX = workingArea.Left + Math.Max(0, (monitorW - defaultWidth) / 2);
            double defaultY = workingArea.Top + Math.Max(0, (monitorH - defaultHeight) / 2);
            return new Rect(defaultX, defaultY, defaultWidth, defaultHeight);
        }

        /// <summary>
        /// Returns the monitor's full bounds and its work area in device-independent units. The
        /// monitor comes from this window's handle, else the fallback window's, else the primary
        /// screen. Pixels are converted through TransformFromDevice, so a 2880-pixel-wide screen at
        /// 150% scaling becomes 1920 wide. Without a presentation source, pixels are used
        /// unchanged; on any exception, both results are the primary work area.
        /// </summary>
        private (Rect Full, Rect Work) ResolveMonitorAreasDip(Window? fallbackWindow = null)
        {
            try
            {
                IntPtr self = new WindowInteropHelper(this).Handle;
                IntPtr fallback = fallbackWindow != null ? new WindowInteropHelper(fallbackWindow).Handle : IntPtr.Zero;
                IntPtr anchor = self != IntPtr.Zero ? self : fallback;
                var screen = anchor != IntPtr.Zero ? Forms.Screen.FromHandle(anchor) : Forms.Screen.PrimaryScreen;
                if (screen != null)
                {
                    var source = PresentationSource.FromVisual(this) ?? (fallbackWindow != null ? PresentationSource.FromVisual(fallbackWindow) : null);
                    if (source?.CompositionTarget != null)
                    {
                        var toDip = source.CompositionTarget.TransformFromDevice;
                        Point fullTopLeft = toDip.Transform(new Point(screen.Bounds.Left, screen.Bounds.Top));
                        Point fullBottomRight = toDip.Transform(new Point(screen.Bounds.Right, screen.Bounds.Bottom));
                        Point workTopLeft = toDip.Transform(new Point(screen.WorkingArea.Left, screen.WorkingArea.Top));
                        Point workBottomRight = toDip.Transform(new Point(screen.WorkingArea.Right, screen.WorkingArea.Bottom));
                        return (
                            new Rect(fullTopLeft.X, fullTopLeft.Y, Math.Max(680, fullBottomRight.X - fullTopLeft.X), Math.Max(460, fullBottomRight.Y - fullTopLeft.Y)),
                            new Rect(workTopLeft.X, workTopLeft.Y, Math.Max(680, workBottomRight.X - workTopLeft.X), Math.Max(460, workBottomRight.Y - workTopLeft.Y)));
                    }

                    return (
                        new Rect(screen.Bounds.Left, screen.Bounds.Top, Math.Max(680, screen.Bounds.Width), Math.Max(460, screen.Bounds.Height)),
                        new Rect(screen.WorkingArea.Left, screen.WorkingArea.Top, Math.Max(680, screen.WorkingArea.Width), Math.Max(460, screen.WorkingArea.Height)));
                }
            }
            catch { }

            var primary = SystemParameters.WorkArea;
            return (primary, primary);
        }

        /// <summary>
        /// Covers the whole monitor, not just the work area, while keeping WindowState Normal. The
        /// mode flag and the chrome are then updated to match.
        /// </summary>
        private void ApplyFullscreenMode(Window? fallbackWindow = null)
        {
            var (monitor, _) = ResolveMonitorAreasDip(fallbackWindow ?? _referenceScreenOwner);

            WindowState = WindowState.Normal;
            Left = monitor.Left;
            Top = monitor.Top;
            Width = monitor.Width;
            Height = monitor.Height;
            _isFullscreenExpanded = true;

            UpdateWindowChromeState(true);
        }

        /// <summary>
        /// Sizes the window from the remembered restored rectangle, clamped to the current work
        /// area, and stores the result so the next toggle returns to it.
        /// </summary>
        private void ApplyRestoredMode()
        {
            var (_, workArea) = ResolveMonitorAreasDip(_referenceScreenOwner);
            Rect bounds = ComputeRestoredBounds(workArea, _restoredBounds);
            _restoredBounds = bounds;

            WindowState = WindowState.Normal;
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
            _isFullscreenExpanded = false;

            UpdateWindowChromeState(false);
        }

        /// <summary>
        /// Runs only on Windows build 22000 or later and only once a handle exists. The call's
        /// return value is not checked and exceptions are swallowed, so other systems keep their
        /// default corners.
        /// </summary>
        private void ApplyDwmCornerPreference(bool fullscreen)
        {
            try
            {
                if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0))
                {
                    IntPtr hWnd = new WindowInteropHelper(this).Handle;
                    if (hWnd != IntPtr.Zero)
                    {
                        int corner = fullscreen ? DwmwcpDoNotRound : DwmwcpRound;
                        DwmSetWindowAttribute(hWnd, DwmwaWindowCornerPreference, ref corner, 4);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resize grips appear only in restored mode, where a one-pixel border outlines the window.
        /// The glyph and tooltip name the action the button will take next.
        /// </summary>
        private void UpdateWindowChromeState(bool fullscreen)
        {
            RootBorder.CornerRadius = new CornerRadius(0);
            RootBorder.BorderThickness = fullscreen ? new Thickness(0) : new Thickness(1);
            ResizeGripsGrid.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
            ApplyDwmCornerPreference(fullscreen);

            try
            {
                PathMaxRestoreGlyph.Data = (Geometry)FindResource(fullscreen ? "GeoOverlayRestore" : "GeoOverlayMaximize");
            }
            catch { }
            BtnMaximizeRestore.ToolTip = fullscreen ? "Restore window (F11)" : "Maximize screen (F11)";
        }

        /// <summary>
        /// Before going full screen the current restored rectangle is saved, so toggling back
        /// returns to the same size and place.
        /// </summary>
        private void ToggleMaximizeRestore()
        {
            if (_isFullscreenExpanded)
            {
                ApplyRestoredMode();
            }
            else
            {
                _restoredBounds = new Rect(Left, Top, Width, Height);
                ApplyFullscreenMode(_referenceScreenOwner);
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaximizeRestore_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximizeRestore();
        }

        /// <summary>
        /// Clicks on buttons inside the bar are ignored, so those buttons keep working. A double
        /// click toggles the mode, and a press drags the window only when restored. DragMove
        /// returns after the button is released, so the bounds read after it are the new position.
        /// </summary>
        private void TopChromeBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsClickInsideInteractiveElement(e.OriginalSource)) return;

            if (e.ClickCount == 2)
            {
                ToggleMaximizeRestore();
                e.Handled = true;
            }
            else if (!_isFullscreenExpanded && e.ButtonState == MouseButtonState.Pressed)
            {
                try
                {
                    DragMove();
                    _restoredBounds = new Rect(Left, Top, Width, Height);
                }
                catch { }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the element that was hit. A Button, Thumb or any
        /// ButtonBase ancestor means the click belongs to a control.
        /// </summary>
        private static bool IsClickInsideInteractiveElement(object originalSource)
        {
            DependencyObject? current = originalSource as DependencyObject;
            while (current != null)
            {
                if (current is Button || current is Thumb || current is ButtonBase)
                    return true;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Moves the dragged edges by the thumb's change while the opposite edges stay put and the
        /// size stays at least MinWidth by MinHeight. Example: width 800, a left-edge change of
        /// +200 and MinWidth 680 give width 680, and Left moves by 120 rather than 200, so the
        /// right edge stays where it was. Ignored in full-screen mode.
        /// </summary>
        private void ApplyResizeDelta(bool adjustLeft, bool adjustRight,
                                      bool adjustTop, bool adjustBottom,
                                      System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (_isFullscreenExpanded) return;

            double curLeft = Left;
            double curTop = Top;
            double curWidth = Width;
            double curHeight = Height;

            if (adjustLeft)
            {
                double wStart = Math.Max(MinWidth, curWidth - e.HorizontalChange);
                double delta = curWidth - wStart;
                curLeft += delta;
                curWidth = wStart;
            }
            if (adjustRight)
            {
                curWidth = Math.Max(MinWidth, curWidth + e.HorizontalChange);
            }
            if (adjustTop)
            {
                double hStart = Math.Max(MinHeight, curHeight - e.VerticalChange);
                double delta = curHeight - hStart;
                curTop += delta;
                curHeight = hStart;
            }
            if (adjustBottom)
            {
                curHeight = Math.Max(MinHeight, curHeight + e.VerticalChange);
            }

            Left = curLeft;
            Top = curTop;
            Width = curWidth;
            Height = curHeight;

            // Remembered so that going full screen and back returns to the size the user dragged
            // to.
            _restoredBounds = new Rect(curLeft, curTop, curWidth, curHeight);
        }

        private void ResizeLeft_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => ApplyResizeDelta(true, false, false, false, e);
        private void ResizeRight_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => ApplyResizeDelta(false, true, false, false, e);
        private void ResizeTop_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => ApplyResizeDelta(false, false, true, false, e);
        private void ResizeBottom_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => ApplyResizeDelta(false, false, false, true, e);
        private void ResizeTopLeft_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => ApplyResizeDelta(true, false, true, false, e);
        private void ResizeTopRight_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => ApplyResizeDelta(false, true, true, false, e);
        private void ResizeBottomLeft_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => ApplyResizeDelta(true, false, false, true, e);
        private void ResizeBottomRight_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => ApplyResizeDelta(false, true, false, true, e);

        /// <summary>
        /// Shared load routine for every navigation path; an out-of-range index closes the window.
        /// Work happens in a fixed order: cancel the previous load, reset playback and transforms,
        /// fill the header, arrows, filmstrip and caption, then load the media itself.
        /// </summary>
        private async Task LoadCurrentItemAsync()
        {
            if (_items.Count == 0 || _currentIndex < 0 || _currentIndex >= _items.Count)
            {
                Close();
                return;
            }

            // Cancelling the old source makes the earlier load's IsCancellationRequested checks
            // true, so a slower earlier item never writes over this one.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            StopVideoPlaybackState();
            ResetPhotoTransform();
            ResetVideoTransform();
            _activeCachedFilePath = null;
            _activeFullBitmap = null;

            var item = GetCurrentItem();
            if (item == null) return;

            var senderName = string.IsNullOrWhiteSpace(item.Sender) ? "Teammate" : item.Sender;
            TxtSenderName.Text = senderName;
            TxtMediaTimestamp.Text = FormatFullTimestamp(item.CreatedAt);
            // The counter is 1-based: index 0 of 3 items reads "1 of 3".
            TxtMediaCounter.Text = $"{_currentIndex + 1} of {_items.Count}";

            bool multiMedia = _items.Count > 1;
            BtnPrevMedia.Visibility = multiMedia && _currentIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnNextMedia.Visibility = multiMedia && _currentIndex < _items.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
            FilmstripBorder.Visibility = multiMedia ? Visibility.Visible : Visibility.Collapsed;

            // With a filmstrip the bottom margin grows from 84 to 124, so the photo sits above the
            // strip.
            ImageViewerGrid.Margin = new Thickness(48, 74, 48, multiMedia ? 124 : 84);
            SyncFilmstripSelection();

            // The caption shows only when ShowTextContent is set and the trimmed text is not
            // blank.
            var caption = item.ShowTextContent ? (item.Content ?? string.Empty).Trim() : string.Empty;
            if (!string.IsNullOrWhiteSpace(caption))
            {
                TxtCaption.Text = caption;
                CaptionBorder.Visibility = Visibility.Visible;
            }
            else
            {
                CaptionBorder.Visibility = Visibility.Collapsed;
            }

            SetChromeVisibility(true);
            PhotoToolBar.Visibility = Visibility.Visible;

            // Markup applies only to photos, so its button is hidden for video.
            if (item.IsVideoMedia)
            {
                BtnOverlayMarkup.Visibility = Visibility.Collapsed;
                ImageViewerGrid.Visibility = Visibility.Collapsed;
                VideoPlayerGrid.Visibility = Visibility.Visible;
                VideoControlsBar.Visibility = Visibility.Visible;
                await LoadVideoItemAsync(item, ct);
            }
            else
            {
                BtnOverlayMarkup.Visibility = Visibility.Visible;
                VideoPlayerGrid.Visibility = Visibility.Collapsed;
                VideoControlsBar.Visibility = Visibility.Collapsed;
                ImageViewerGrid.Visibility = Visibility.Visible;
                await LoadImageItemAsync(item, ct);
            }
        }

        #region Image Loading

        /// <summary>
        /// Shows the thumbnail at once, with a loading message only when there is no thumbnail. The
        /// file comes from LocalFilePath when that passes IsTrustedLocalMediaPath and exists;
        /// otherwise it is fetched into the cache from MediaUrl. The full image loads after that.
        /// After each await, a cancelled token means a newer item took over, so nothing more is
        /// written.
        /// </summary>
        private async Task LoadImageItemAsync(DiscussMessageItem item, CancellationToken ct)
        {
            ImgMedia.Source = item.ThumbnailSource;
            ShowLoading(item.ThumbnailSource == null ? "Loading image..." : null);

            try
            {
                string? localPath = null;

                var lp = item.LocalFilePath;
                if (!string.IsNullOrWhiteSpace(lp)
                    && _media.IsTrustedLocalMediaPath(lp)
                    && File.Exists(lp))
                {
                    localPath = lp;
                }
                else if (!string.IsNullOrWhiteSpace(item.MediaUrl))
                {
                    string fallbackName = !string.IsNullOrWhiteSpace(item.FileName) ? item.FileName : "photo.jpg";
                    localPath = await _media.EnsureCachedFileAsync(item.MediaUrl!, fallbackName, _api, ct);
                }

                if (ct.IsCancellationRequested) return;

                _activeCachedFilePath = localPath;
                // Called even when localPath is null; MediaUrl is still passed along.
                var bitmap = await _media.GetOrLoadFullImageAsync(item.MediaUrl, localPath, item.FileName, _api, ct);

                if (ct.IsCancellationRequested) return;

                if (bitmap != null)
                {
                    _activeFullBitmap = bitmap;
                    ImgMedia.Source = bitmap;
                    ShowLoading(null);
                }
                else
                {
                    // When the full image fails but a thumbnail is on screen, the thumbnail stays
                    // up with no error message.
                    if (item.ThumbnailSource == null)
                        ShowLoading("Unable to load image preview");
                    else
                        ShowLoading(null);
                }
            }
            catch (OperationCanceledException) { }
            catch
            {
                // After an error, the message appears only if nothing at all is displayed.
                if (ImgMedia.Source == null)
                    ShowLoading("Unable to load image preview");
            }
        }

        #endregion

        #region Video Loading & Playback

        /// <summary>
        /// Populates the embedded MediaElement in rotation-safe order.
        /// </summary>
        private async Task LoadVideoItemAsync(DiscussMessageItem item, CancellationToken ct)
        {
            // The resume state is taken once, so later navigation inside the list starts videos
            // fresh.
            VideoPlaybackResumeState? initialResume = _pendingResumeState;
            _pendingResumeState = null;

            ImgVideoPoster.Source = item.ThumbnailSource;
            ImgVideoPoster.Visibility = item.ThumbnailSource != null ? Visibility.Visible : Visibility.Collapsed;
            BtnCenterPlay.Visibility = Visibility.Visible;

            // The slider's Maximum is still the previous video's (1 at first), and the Slider
            // clamps Value to it, so MediaOpened sets Value again once the real duration is known.
            TxtVideoElapsed.Text = initialResume != null ? FormatMediaTime(initialResume.Position) : "0:00";
            TxtVideoTotal.Text = item.VideoDurationMs > 0 ? FormatMediaTime(TimeSpan.FromMilliseconds(item.VideoDurationMs)) : "0:00";
            VideoSeekSlider.Value = initialResume != null ? Math.Max(0, initialResume.Position.TotalSeconds) : 0;

            ShowLoading("Loading video...");

            try
            {
                string? diskPath = null;

                var lp = item.LocalFilePath;
                if (!string.IsNullOrWhiteSpace(lp)
                    && _media.IsTrustedLocalMediaPath(lp)
                    && File.Exists(lp))
                {
                    diskPath = lp;
                }
                else if (!string.IsNullOrWhiteSpace(item.MediaUrl))
                {
                    string fallbackName = !string.IsNullOrWhiteSpace(item.FileName) ? item.FileName : "video.mp4";
                    diskPath = await _media.EnsureCachedFileAsync(
                        item.MediaUrl!,
                        fallbackName,
                        _api,
                        ct);
                }

                if (ct.IsCancellationRequested) return;
                if (string.IsNullOrWhiteSpace(diskPath) || !File.Exists(diskPath))
                {
                    ShowLoading("Unable to download video");
                    return;
                }

                // Checked on a worker thread. An encrypted cache file is replaced by the path from
                // MaterializeReadableOpenCopy; a null result becomes empty and leads to the
                // decrypt message below.
                string playbackPath = await Task.Run(() =>
                {
                    if (MediaVaultCrypto.IsEncryptedVaultFile(diskPath))
                        return _media.MaterializeReadableOpenCopy(diskPath, item.FileName, item.MediaUrl) ?? string.Empty;

                    return diskPath;
                }, ct);

                if (ct.IsCancellationRequested) return;
                if (string.IsNullOrWhiteSpace(playbackPath) || !File.Exists(playbackPath))
                {
                    ShowLoading("Unable to decrypt cached video");
                    return;
                }

                _activeCachedFilePath = playbackPath;
                _activeResumeOnOpen = initialResume;
                // A rotation stored in the resume state is normalized and counts as resolved.
                // Otherwise rotation starts at 0 and stays unresolved until MediaOpened works it
                // out.
                _videoRotationDegrees = initialResume?.RotationDegrees is { } persistedRotation
                    ? MediaOrientationHelper.NormalizeRightAngleDegrees(persistedRotation)
                    : 0;
                _videoRotationResolved = initialResume?.RotationDegrees != null;
                VideoRotate.Angle = _videoRotationDegrees;
                ShowLoading(null);

                // Portrait / unknown discovery bootstrap must stay renderer-silent and invisible.
                _deferAudioAndRevealUntilMediaOpened = initialResume != null || !_videoRotationResolved;
                VideoElement.Source = new Uri(playbackPath);
                // Muted while deferred, so a resumed or not-yet-rotated start makes no sound
                // before MediaOpened sets the real position, mute and speed.
                VideoElement.IsMuted = _deferAudioAndRevealUntilMediaOpened || _isVideoMuted;
                VideoElement.SpeedRatio = _videoSpeed;
                // With rotation already known and no resume to apply, the poster can go at once.
                if (!_deferAudioAndRevealUntilMediaOpened)
                    ImgVideoPoster.Visibility = System.Windows.Visibility.Collapsed;
                StartVideoPlayback();
            }
            catch (OperationCanceledException) { }
            catch
            {
                ShowLoading("Unable to play video");
            }
        }

        /// <summary>
        /// Does nothing once closing has begun or when there is no source. Otherwise it plays,
        /// starts the progress timer and restarts the chrome idle countdown.
        /// </summary>
        private void StartVideoPlayback()
        {
            if (_isClosing || VideoElement.Source == null) return;

            try
            {
                VideoElement.Play();
                _isVideoPlaying = true;
                UpdatePlayPauseIcons();
                _videoProgressTimer.Start();
                RestartChromeIdleTimer();
            }
            catch
            {
                ShowLoading("Video playback error");
            }
        }

        /// <summary>
        /// Pausing always brings the chrome back, because the chrome only hides during playback.
        /// </summary>
        private void PauseVideoPlayback()
        {
            try { VideoElement.Pause(); } catch { }

            _isVideoPlaying = false;
            UpdatePlayPauseIcons();
            _videoProgressTimer.Stop();
            SetChromeVisibility(true);
        }

        /// <summary>
        /// Resets all per-video state before a new item or a handoff: timers, speed popup, rotation
        /// and zoom, then it detaches the media element and the poster. The resume fields are
        /// cleared so a late MediaOpened for the old file cannot apply them.
        /// </summary>
        private void StopVideoPlaybackState()
        {
            _activeResumeOnOpen = null;
            _deferAudioAndRevealUntilMediaOpened = false;
            _videoProgressTimer.Stop();
            _isVideoPlaying = false;
            _isSpeedSliderDragging = false;
            PopupVideoSpeed.IsOpen = false;
            _videoRotationDegrees = 0;
            _videoRotationResolved = false;
            VideoRotate.Angle = 0;
            ResetVideoTransform();

            try
            {
                VideoElement.Stop();
                VideoElement.Source = null;
                VideoElement.Close();
            }
            catch { }

            ImgVideoPoster.Source = null;
            UpdatePlayPauseIcons();
        }

        /// <summary>
        /// Both play icons switch between the play and pause geometries, and the centre button is
        /// hidden during playback.
        /// </summary>
        private void UpdatePlayPauseIcons()
        {
            var playGeo = (Geometry)FindResource("GeoOverlayPlay");
            var pauseGeo = (Geometry)FindResource("GeoOverlayPause");

            BarPlayPauseIcon.Data = _isVideoPlaying ? pauseGeo : playGeo;
            CenterPlayIcon.Data = _isVideoPlaying ? pauseGeo : playGeo;
            BtnCenterPlay.Visibility = _isVideoPlaying ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// MediaOpened is a void event, so the async work runs through RunUiAsync, which logs and
        /// reports failures.
        /// </summary>
        private void VideoElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            RunUiAsync(HandleVideoElementMediaOpenedAsync, nameof(VideoElement_MediaOpened));
        }

        /// <summary>
        /// Finishes opening a video. If rotation is still unknown, it reads the MP4 track data on a
        /// worker thread and resolves rotation from that, the natural frame size, the item's stored
        /// size and the poster size. It then sets the duration, applies any resume state once,
        /// restores the real mute and speed after a deferred start, and hides the poster.
        /// </summary>
        private async Task HandleVideoElementMediaOpenedAsync()
        {
            if (!_videoRotationResolved)
            {
                // Captured before the await, so the result can be matched against the file that is
                // still showing.
                string? openedPath = _activeCachedFilePath;
                int natW = VideoElement.NaturalVideoWidth;
                int natH = VideoElement.NaturalVideoHeight;

                var item = (_currentIndex >= 0 && _currentIndex < _items.Count) ? _items[_currentIndex] : null;
                int itemW = item?.VideoWidth ?? 0;
                int itemH = item?.VideoHeight ?? 0;
                int posterW = item?.ThumbnailSource?.PixelWidth ?? 0;
                int posterH = item?.ThumbnailSource?.PixelHeight ?? 0;

                Mp4VideoOrientationInfo containerInfo = await Task.Run(() =>
                    MediaOrientationHelper.ReadMp4VideoTrackInfo(openedPath!));

                // Abort if the user switched files while we were reading the cache file.
                if (_isClosing || !string.Equals(_activeCachedFilePath, openedPath, StringComparison.Ordinal))
                    return;

                _videoRotationDegrees = MediaOrientationHelper.ResolveRequiredVideoRotationDegrees(
                    containerInfo,
                    natW,
                    natH,
                    itemW,
                    itemH,
                    posterW,
                    posterH);
                _videoRotationResolved = true;
                VideoRotate.Angle = _videoRotationDegrees;
            }

            if (_isClosing) return;

            // The slider runs in seconds with a floor of 1, so even a very short clip has a
            // non-zero range.
            if (VideoElement.NaturalDuration.HasTimeSpan)
            {
                var total = VideoElement.NaturalDuration.TimeSpan;
                VideoSeekSlider.Maximum = Math.Max(1, total.TotalSeconds);
                TxtVideoTotal.Text = FormatMediaTime(total);
            }

            // Taken and cleared, so the resume applies only once per opening.
            var restore = _activeResumeOnOpen;
            _activeResumeOnOpen = null;

            if (restore != null)
            {
                // The target is clamped to 0..duration: a saved 95 s in a 90 s clip seeks to 90 s.
                var target = restore.Position;
                if (VideoElement.NaturalDuration.HasTimeSpan && target > VideoElement.NaturalDuration.TimeSpan)
                    target = VideoElement.NaturalDuration.TimeSpan;
                if (target < TimeSpan.Zero)
                    target = TimeSpan.Zero;

                try
                {
                    VideoElement.Position = target;
                    VideoElement.IsMuted = _isVideoMuted;
                    VideoElement.SpeedRatio = _videoSpeed;
                }
                catch { }

                VideoSeekSlider.Maximum = Math.Max(VideoSeekSlider.Maximum, Math.Max(1, target.TotalSeconds));
                VideoSeekSlider.Value = target.TotalSeconds;
                TxtVideoElapsed.Text = FormatMediaTime(target);

                // Playback already started in LoadVideoItemAsync, so a state saved while paused is
                // paused again at the restored frame.
                if (!restore.AutoPlay)
                    PauseVideoPlayback();
            }
            else if (_deferAudioAndRevealUntilMediaOpened)
            {
                try
                {
                    VideoElement.IsMuted = _isVideoMuted;
                    VideoElement.SpeedRatio = _videoSpeed;
                }
                catch { }
            }

            // Cleared so later code does not treat this video as still deferred.
            _deferAudioAndRevealUntilMediaOpened = false;

            // Removes the poster once the correctly rotated native frame is ready.
            ImgVideoPoster.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// With loop on, playback rewinds and plays again. Otherwise it pauses and rewinds, so the
        /// next play starts from the beginning.
        /// </summary>
        private void VideoElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (_isVideoLooping)
            {
                VideoElement.Position = TimeSpan.Zero;
                VideoSeekSlider.Value = 0;
                StartVideoPlayback();
            }
            else
            {
                PauseVideoPlayback();
                VideoElement.Position = TimeSpan.Zero;
                VideoSeekSlider.Value = 0;
                TxtVideoElapsed.Text = "0:00";
            }
        }

        private void VideoElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            PauseVideoPlayback();
            ShowLoading("Unsupported video format");
        }

        /// <summary>
        /// Skipped while seeking, so the thumb the user is dragging is not moved. The value is
        /// clamped into 0..duration, and a position of 75 s shows as 1:15.
        /// </summary>
        private void VideoProgressTimer_Tick(object? sender, EventArgs e)
        {
            if (_isSeeking || !_isVideoPlaying) return;

            var currentTime = VideoElement.Position;
            TxtVideoElapsed.Text = FormatMediaTime(currentTime);

            if (VideoElement.NaturalDuration.HasTimeSpan)
            {
                double totalSec = Math.Max(1, VideoElement.NaturalDuration.TimeSpan.TotalSeconds);
                VideoSeekSlider.Maximum = totalSec;
                VideoSeekSlider.Value = Math.Clamp(currentTime.TotalSeconds, 0.0, totalSec);
            }
        }

        private void VideoSeekSlider_DragStarted(object sender, DragStartedEventArgs e)
        {
            _isSeeking = true;
        }

        private void VideoSeekSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _isSeeking = false;
            SeekVideoToSlider();
        }

        /// <summary>
        /// Covers clicks on the track. IsMoveToPointEnabled changes Value with the button down but
        /// no thumb drag, so the seek happens immediately. During a thumb drag only the time text
        /// changes, and the seek waits for DragCompleted. A timer update seeks only if the left
        /// button happens to be held over the slider, and then to the position just read.
        /// </summary>
        private void VideoSeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isSeeking || (Mouse.LeftButton == MouseButtonState.Pressed && VideoSeekSlider.IsMouseOver))
            {
                TxtVideoElapsed.Text = FormatMediaTime(TimeSpan.FromSeconds(VideoSeekSlider.Value));
                
                if (!_isSeeking)
                {
                    SeekVideoToSlider();
                }
            }
        }

        private void SeekVideoToSlider()
        {
            try
            {
                VideoElement.Position = TimeSpan.FromSeconds(Math.Max(0.0, VideoSeekSlider.Value));
            }
            catch { }
        }

        private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_isVideoPlaying) PauseVideoPlayback();
            else StartVideoPlayback();
        }

        /// <summary>
        /// Snaps a speed to tenths inside 0.2..2.5, and anything within 0.045 of 1 becomes exactly
        /// 1. Examples: 1.03 gives 1.0, 1.27 gives 1.3, 3 gives 2.5, 0.1 gives 0.2, and NaN or
        /// infinity gives 1.
        /// </summary>
        internal static double QuantizeVideoSpeed(double rawSpeed)
        {
            if (double.IsNaN(rawSpeed) || double.IsInfinity(rawSpeed))
                return 1.0;

            double clamped = Math.Clamp(rawSpeed, MinVideoSpeed, MaxVideoSpeed);
            if (Math.Abs(clamped - 1.0) < 0.045)
                return 1.0;
            return Math.Clamp(Math.Round(clamped * 10.0, MidpointRounding.AwayFromZero) / 10.0, MinVideoSpeed, MaxVideoSpeed);
        }

        /// <summary>
        /// Writes tenths without a trailing zero: 2.0 gives 2x, 1.5 gives 1.5x, 0.2 gives 0.2x.
        /// NaN, infinite or non-positive input gives 1x.
        /// </summary>
        internal static string FormatVideoSpeedLabel(double speed)
        {
            if (double.IsNaN(speed) || double.IsInfinity(speed) || speed <= 0)
                return "1x";

            int tenths = (int)Math.Round(Math.Clamp(speed, MinVideoSpeed, MaxVideoSpeed) * 10.0, MidpointRounding.AwayFromZero);
            return tenths % 10 == 0
                ? $"{tenths / 10}x"
                : $"{tenths / 10}.{(tenths % 10)}x";
        }

        /// <summary>
        /// Linear position of a speed along the slider, 0 at 0.2 and 1 at 2.5. For example, 1.0
        /// gives 0.8 / 2.3, about 0.348.
        /// </summary>
        internal static double ComputeSpeedSliderRatio(double speed)
        {
            double safe = double.IsNaN(speed) ? 1.0 : Math.Clamp(speed, MinVideoSpeed, MaxVideoSpeed);
            const double sliderSpan = MaxVideoSpeed - MinVideoSpeed; // 2.3
            return Math.Clamp((safe - MinVideoSpeed) / sliderSpan, 0.0, 1.0);
        }

        /// <summary>
        /// Inverse of ComputeSpeedSliderRatio followed by quantizing: ratio 0.75 gives 0.2 + 1.725
        /// = 1.925, which becomes 1.9. A NaN ratio is replaced by the ratio of 1x, so the result is
        /// normal speed.
        /// </summary>
        internal static double ComputeSpeedFromSliderRatio(double ratio)
        {
            double safe = double.IsNaN(ratio) ? ComputeSpeedSliderRatio(1.0) : Math.Clamp(ratio, 0.0, 1.0);
            const double sliderSpan = MaxVideoSpeed - MinVideoSpeed;
            return QuantizeVideoSpeed(MinVideoSpeed + safe * sliderSpan);
        }

        /// <summary>
        /// A double click toggles between 1x and 2.25x around the centre, with no cursor anchor.
        /// When zoomed, a press starts a pan with mouse capture; at 1x a click toggles play and
        /// pause straight away.
        /// </summary>
        private void VideoSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (e.ClickCount == 2)
            {
                // The first click of the pair has already toggled playback; that toggle is undone.
                if (_isVideoPlaying) PauseVideoPlayback(); else StartVideoPlayback();
                ApplyZoom(VideoScale.ScaleX > 1.05 ? 1.0 : 2.25);
                return;
            }

            if (VideoScale.ScaleX > 1.01)
            {
                _isVideoPanning = true;
                _videoPannedMoved = false;
                _videoPanStartMouse = e.GetPosition(VideoPlayerGrid);
                _videoPanStartX = VideoTranslate.X;
                _videoPanStartY = VideoTranslate.Y;
                VideoSurfaceBorder.CaptureMouse();
            }
            else
            {
                if (_isVideoPlaying) PauseVideoPlayback();
                else StartVideoPlayback();
            }
        }

        /// <summary>
        /// The translation follows the pointer from where the pan began, and movement of more than
        /// 3 px marks it as a drag.
        /// </summary>
        private void VideoSurface_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isVideoPanning) return;

            var pos = e.GetPosition(VideoPlayerGrid);
            double dx = pos.X - _videoPanStartMouse.X;
            double dy = pos.Y - _videoPanStartMouse.Y;

            if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3)
                _videoPannedMoved = true;

            VideoTranslate.X = _videoPanStartX + dx;
            VideoTranslate.Y = _videoPanStartY + dy;
        }

        /// <summary>
        /// A press and release that stayed within 3 px while zoomed counts as a click and toggles
        /// playback.
        /// </summary>
        private void VideoSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isVideoPanning)
            {
                _isVideoPanning = false;
                VideoSurfaceBorder.ReleaseMouseCapture();

                if (!_videoPannedMoved)
                {
                    if (_isVideoPlaying) PauseVideoPlayback();
                    else StartVideoPlayback();
                }
            }
        }

        private void BtnMuteToggle_Click(object sender, RoutedEventArgs e)
        {
            _isVideoMuted = !_isVideoMuted;
            VideoElement.IsMuted = _isVideoMuted;
            MuteIcon.Data = (Geometry)FindResource(_isVideoMuted ? "GeoOverlayVolumeOff" : "GeoOverlayVolumeOn");
        }

        /// <summary>
        /// When opening, the presets and tick positions are refreshed first, so the popup shows
        /// current values.
        /// </summary>
        private void BtnSpeed_Click(object sender, RoutedEventArgs e)
        {
            if (PopupVideoSpeed.IsOpen)
            {
                PopupVideoSpeed.IsOpen = false;
            }
            else
            {
                // WPF closes a StaysOpen=False popup before this event runs when its toggle is
                // clicked. Suppress only that native close→reopen race; explicit outside clicks
                // are intentionally allowed to open the menu again immediately.
                if ((DateTime.UtcNow - _speedPopupClosedAtUtc).TotalMilliseconds < 220)
                    return;

                UpdateSpeedMenuVisuals(force: false);
                UpdateSpeedSliderTicks();
                PopupVideoSpeed.IsOpen = true;
                RestartChromeIdleTimer();
            }
        }

        /// <summary>
        /// Ends any drag left running if the popup closed mid-drag, and records the close time for
        /// the reopen guard.
        /// </summary>
        private void PopupVideoSpeed_Closed(object? sender, EventArgs e)
        {
            _isSpeedSliderDragging = false;
            _speedPopupClosedAtUtc = DateTime.UtcNow;
            RestartChromeIdleTimer();
        }

        /// <summary>
        /// Quantizes the speed, applies it to the element, updates the button label, and highlights
        /// the button whenever the speed is not 1x.
        /// </summary>
        private void SetVideoPlaybackSpeed(double rawSpeed)
        {
            _videoSpeed = QuantizeVideoSpeed(rawSpeed);
            try { VideoElement.SpeedRatio = _videoSpeed; } catch { }

            string label = FormatVideoSpeedLabel(_videoSpeed);
            TxtSpeedLabel.Text = label;
            BtnSpeed.Background = Math.Abs(_videoSpeed - 1.0) > 0.04 ? SpeedBtnActiveBrush : SpeedBtnInactiveBrush;
            UpdateSpeedMenuVisuals(force: false);
        }

        /// <summary>
        /// Ticks sit at the slider ratios of 0.5x, 1x, 1.5x and 2x times the width. At 224 px they
        /// land near 29, 78, 127 and 175.
        /// </summary>
        private void UpdateSpeedSliderTicks()
        {
            double sliderWidth = BdrSpeedSliderHeader.ActualWidth > 0 ? BdrSpeedSliderHeader.ActualWidth : BdrSpeedSliderHeader.Width;
            if (double.IsNaN(sliderWidth) || sliderWidth <= 0) sliderWidth = 224.0;
            double maxOff = sliderWidth;

            double t0_5 = ComputeSpeedSliderRatio(0.5) * maxOff;
            double t1_0 = ComputeSpeedSliderRatio(1.0) * maxOff;
            double t1_5 = ComputeSpeedSliderRatio(1.5) * maxOff;
            double t2_0 = ComputeSpeedSliderRatio(2.0) * maxOff;

            Canvas.SetLeft(SpeedTick05, t0_5);
            Canvas.SetLeft(SpeedTick10, t1_0);
            Canvas.SetLeft(SpeedTick15, t1_5);
            Canvas.SetLeft(SpeedTick20, t2_0);
        }

        /// <summary>
        /// The fill width always follows the speed. Label text and preset styling are redone only
        /// when the speed changed by 0.01 or more, or when forced.
        /// </summary>
        private void UpdateSpeedMenuVisuals(bool force = false)
        {
            void StylePreset(TextBlock badge, TextBlock text, double target)
            {
                // A preset counts as active within 0.04, so a quantized speed matches one preset
                // or none.
                bool isActive = Math.Abs(_videoSpeed - target) < 0.04;
                badge.Foreground = isActive ? SpeedPresetActiveBrush : SpeedPresetNormalBrush;
                text.Foreground = isActive ? SpeedPresetActiveBrush : SpeedPresetNormalBrush;
                text.FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal;
            }

            double sliderWidth = BdrSpeedSliderHeader.ActualWidth > 0
                ? BdrSpeedSliderHeader.ActualWidth
                : 224.0;
            BdrSpeedSliderFill.Width = Math.Max(0, sliderWidth * ComputeSpeedSliderRatio(_videoSpeed));

            // Do not rebuild labels/presets every pointer move. This also prevents minor floating point
            // movement from constantly allocating new formatted strings while dragging.
            if (!force && Math.Abs(_lastRenderedSpeed - _videoSpeed) < 0.01)
            {
                UpdateLoopButtonVisuals();
                return;
            }

            _lastRenderedSpeed = _videoSpeed;
            string label = FormatVideoSpeedLabel(_videoSpeed);
            TxtSpeedSliderValue.Text = label;

            StylePreset(TxtPresetBadge02, TxtPresetLabel02, MinVideoSpeed);
            StylePreset(TxtPresetBadge05, TxtPresetLabel05, 0.5);
            StylePreset(TxtPresetBadge10, TxtPresetLabel10, 1.0);
            StylePreset(TxtPresetBadge15, TxtPresetLabel15, 1.5);
            StylePreset(TxtPresetBadge20, TxtPresetLabel20, 2.0);

            UpdateLoopButtonVisuals();
        }

        /// <summary>
        /// The bar's Loop button and the speed menu's loop row both reflect the same field.
        /// </summary>
        private void UpdateLoopButtonVisuals()
        {
            TxtLoopLabel.Text = _isVideoLooping ? "Loop On" : "Loop";
            BtnLoop.Background = _isVideoLooping ? SpeedBtnActiveBrush : SpeedBtnInactiveBrush;

            // The loop control is the final row of the speed menu.
            var loopAccent = _isVideoLooping ? SpeedPresetActiveBrush : SpeedPresetNormalBrush;
            TxtSpeedMenuLoopGlyph.Foreground = loopAccent;
            TxtSpeedMenuLoopLabel.Foreground = loopAccent;
            TxtSpeedMenuLoopLabel.FontWeight = _isVideoLooping ? FontWeights.SemiBold : FontWeights.Normal;
            TxtSpeedMenuLoopState.Text = _isVideoLooping ? "On" : string.Empty;
        }

        /// <summary>
        /// Forced, so labels and fill use the real width once the popup is laid out.
        /// </summary>
        private void SpeedSlider_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSpeedSliderTicks();
            UpdateSpeedMenuVisuals(force: true);
        }

        /// <summary>
        /// Pointer x divided by the slider width gives the ratio, clamped to 0..1 for drags beyond
        /// the track: x 168 of 224 gives 0.75 and a speed of 1.9. A change of under 0.05 only
        /// refreshes the visuals.
        /// </summary>
        private void ApplySpeedFromMousePosition(Point pos)
        {
            double sliderWidth = BdrSpeedSliderHeader.ActualWidth > 0 ? BdrSpeedSliderHeader.ActualWidth : 224.0;
            double ratio = Math.Clamp(pos.X / sliderWidth, 0.0, 1.0);
            double calculated = ComputeSpeedFromSliderRatio(ratio);

            if (Math.Abs(calculated - _videoSpeed) >= 0.05)
                SetVideoPlaybackSpeed(calculated);
            else
                UpdateSpeedMenuVisuals();
        }

        /// <summary>
        /// Capture keeps move and button-up events arriving when the pointer leaves the track
        /// mid-drag.
        /// </summary>
        private void SpeedSlider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            _isSpeedSliderDragging = true;
            BdrSpeedSliderHeader.CaptureMouse();
            ApplySpeedFromMousePosition(e.GetPosition(BdrSpeedSliderHeader));
        }

        private void SpeedSlider_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isSpeedSliderDragging) return;
            ApplySpeedFromMousePosition(e.GetPosition(BdrSpeedSliderHeader));
        }

        private void SpeedSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isSpeedSliderDragging)
            {
                _isSpeedSliderDragging = false;
                BdrSpeedSliderHeader.ReleaseMouseCapture();
                ApplySpeedFromMousePosition(e.GetPosition(BdrSpeedSliderHeader));
            }
        }

        /// <summary>
        /// Capture can be lost without a button-up; ending the drag here stops later moves from
        /// changing the speed.
        /// </summary>
        private void SpeedSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            _isSpeedSliderDragging = false;
        }

        /// <summary>
        /// Preset values come from each button's Tag and are parsed with the invariant culture, so
        /// 0.5 and 1.5 read the same under any regional settings.
        /// </summary>
        private void BtnSpeedPreset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tagStr
                && double.TryParse(tagStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double targetSpeed))
            {
                SetVideoPlaybackSpeed(targetSpeed);
            }
            // Close the speed menu after a choice.
            PopupVideoSpeed.IsOpen = false;
        }

        private void BtnSpeedMenuLoop_Click(object sender, RoutedEventArgs e)
        {
            BtnLoop_Click(sender, e);
            PopupVideoSpeed.IsOpen = false;
        }


        private void BtnLoop_Click(object sender, RoutedEventArgs e)
        {
            _isVideoLooping = !_isVideoLooping;
            UpdateLoopButtonVisuals();
        }

        private void BtnPip_Click(object sender, RoutedEventArgs e)
        {
            EnterPictureInPicture();
        }

        /// <summary>
        /// Hands playback to a separate picture-in-picture window. The source must be an existing
        /// file with an allowed video extension that passes IsTrustedLocalMediaPath, taken from the
        /// active path or else the item's local path. VideoPipWindow.IsSafePipVideoSource must also
        /// accept it; otherwise only a notice appears.
        /// </summary>
        private void EnterPictureInPicture()
        {
            if (_items.Count == 0 || _currentIndex < 0 || _currentIndex >= _items.Count) return;

            var item = _items[_currentIndex];
            if (!item.IsVideoMedia) return;

            string? safePath = null;

            if (!string.IsNullOrWhiteSpace(_activeCachedFilePath)
                && _media.IsTrustedLocalMediaPath(_activeCachedFilePath)
                && MediaCacheManager.IsSafeVideoExtension(_activeCachedFilePath)
                && File.Exists(_activeCachedFilePath))
            {
                safePath = _activeCachedFilePath;
            }
            else
            {
                var itemLp = item.LocalFilePath;
                if (!string.IsNullOrWhiteSpace(itemLp)
                    && _media.IsTrustedLocalMediaPath(itemLp)
                    && MediaCacheManager.IsSafeVideoExtension(itemLp)
                    && File.Exists(itemLp))
                {
                    safePath = itemLp;
                }
            }

            if (string.IsNullOrWhiteSpace(safePath)
                || !VideoPipWindow.IsSafePipVideoSource(safePath, _media))
            {
                ShowTransientNotice("Video is still downloading...");
                return;
            }

            // Position, play state, mute, speed, loop and, when known, rotation go into a resume
            // state, so the PiP window carries on from the same point.
            TimeSpan pos = TimeSpan.Zero;
            try { pos = VideoElement.Position; } catch { }

            var resume = new VideoPlaybackResumeState(
                pos,
                _isVideoPlaying,
                _isVideoMuted,
                _videoSpeed,
                _isVideoLooping,
                _videoRotationResolved ? _videoRotationDegrees : null);

            // Hand off cleanly into a separately groupable minimal PiP window
            var owner = _ownerMainWindow;
            // Copied into locals so the handoff call after Close does not read fields of the
            // closed window.
            var items = _items;
            int itemsIndex = _currentIndex;
            var mediaSvc = _media;
            var apiSvc = _api;

            // StopVideoPlaybackState detaches the media element from the file before the new
            // window opens it.
            StopVideoPlaybackState();
            Close();

            VideoPipWindow.OpenOrReplaceAsync(owner, items, itemsIndex, safePath, mediaSvc, apiSvc, resume);
        }

        #endregion

        #region Unified Zoom & Panning

        /// <summary>
        /// Both helpers choose the video or photo transforms from the current item's type.
        /// </summary>
        private bool IsActiveItemVideo()
        {
            return _currentIndex >= 0 && _currentIndex < _items.Count && _items[_currentIndex].IsVideoMedia;
        }

        private double GetActiveScale()
        {
            return IsActiveItemVideo() ? VideoScale.ScaleX : ImgScale.ScaleX;
        }

        /// <summary>
        /// Cursor-anchored zoom:
        ///   scale     = clamp(target, 0.5, 8)
        ///   factor    = scale / current
        ///   translateX = cursorX - (cursorX - translateX) * factor
        ///   translateY = cursorY - (cursorY - translateY) * factor
        /// Where cursorX/cursorY are measured from the container center.
        /// </summary>
        internal static (double NewScale, double NewTranslateX, double NewTranslateY) ComputeCursorCenteredZoom(
            double currentScale,
            double targetScale,
            double currentTranslateX,
            double currentTranslateY,
            Point cursorInContainer,
            Size containerSize)
        {
            // An invalid current scale reads as 1, and a target at or below 1.01 snaps to 1 with
            // no offset. Example: container 800x600 and cursor at 600,300 give an offset of 200,0;
            // zooming from 1 to 2 gives translateX 200 − 200×2 = −200, which keeps the point under
            // the cursor in place.
            double cur = double.IsNaN(currentScale) || currentScale <= 0 ? 1.0 : Math.Clamp(currentScale, 0.5, 8.0);
            double next = double.IsNaN(targetScale) ? 1.0 : Math.Clamp(targetScale, 0.5, 8.0);
            if (next <= 1.01)
                return (1.0, 0.0, 0.0);

            // Cursor offset from the element center (the media transforms around its own center).
            double centerX = containerSize.Width > 0 ? containerSize.Width / 2.0 : cursorInContainer.X;
            double centerY = containerSize.Height > 0 ? containerSize.Height / 2.0 : cursorInContainer.Y;

            double cursorOffsetX = cursorInContainer.X - centerX;
            double cursorOffsetY = cursorInContainer.Y - centerY;

            double factor = next / cur;
            double nextTx = cursorOffsetX - (cursorOffsetX - currentTranslateX) * factor;
            double nextTy = cursorOffsetY - (cursorOffsetY - currentTranslateY) * factor;

            return (next, nextTx, nextTy);
        }

        /// <summary>
        /// Zooms whichever media is active. With a cursor, the point under it stays fixed; without
        /// one, the existing offset scales by the same ratio, so scale 2 with offset −200 zoomed to
        /// 2.5 gives −250. Either way, results at or below 1.01 become 1 with no offset, so the
        /// media is never shown smaller than its fitted size.
        /// </summary>
        private void ApplyZoom(double nextScale, Point? cursorInContainer = null)
        {
            bool video = IsActiveItemVideo();

            double cur = video ? VideoScale.ScaleX : ImgScale.ScaleX;
            double curTx = video ? VideoTranslate.X : ImgTranslate.X;
            double curTy = video ? VideoTranslate.Y : ImgTranslate.Y;

            double scale;
            double tx, ty;

            if (cursorInContainer is Point cursor)
            {
                FrameworkElement container = video ? (FrameworkElement)VideoPlayerGrid : ImageViewerGrid;
                // Falls back to the window size before layout has measured the container.
                var cSize = new Size(
                    container.ActualWidth > 0 ? container.ActualWidth : Width,
                    container.ActualHeight > 0 ? container.ActualHeight : Height);

                (scale, tx, ty) = ComputeCursorCenteredZoom(cur, nextScale, curTx, curTy, cursor, cSize);
            }
            else
            {
                scale = Math.Clamp(nextScale, 0.5, 8.0);
                if (scale <= 1.01)
                {
                    scale = 1.0;
                    tx = 0;
                    ty = 0;
                }
                else
                {
                    double ratio = scale / Math.Max(0.5, cur);
                    tx = curTx * ratio;
                    ty = curTy * ratio;
                }
            }

            if (video)
            {
                VideoScale.ScaleX = scale;
                VideoScale.ScaleY = scale;
                VideoTranslate.X = tx;
                VideoTranslate.Y = ty;

                VideoSurfaceBorder.Cursor = scale > 1.01 ? Cursors.SizeAll : Cursors.Hand;
            }
            else
            {
                ImgScale.ScaleX = scale;
                ImgScale.ScaleY = scale;
                ImgTranslate.X = tx;
                ImgTranslate.Y = ty;

                ImgMedia.Cursor = scale > 1.01 ? Cursors.SizeAll : Cursors.Hand;
            }

            // Example: a scale of 1.18 shows 118%.
            TxtZoomPercent.Text = $"{Math.Round(scale * 100)}%";
        }

        private void ResetPhotoTransform()
        {
            ImgScale.ScaleX = 1.0;
            ImgScale.ScaleY = 1.0;
            ImgRotate.Angle = 0;
            ImgTranslate.X = 0;
            ImgTranslate.Y = 0;
            TxtZoomPercent.Text = "100%";
            ImgMedia.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Also ends any video pan and releases capture, so a reset or load in the middle of a drag
        /// leaves no capture behind. The zoom label is reset only when the current item is a video;
        /// photo labels are reset by ResetPhotoTransform.
        /// </summary>
        private void ResetVideoTransform()
        {
            _isVideoPanning = false;
            _videoPannedMoved = false;
            if (VideoSurfaceBorder.IsMouseCaptured)
                VideoSurfaceBorder.ReleaseMouseCapture();

            VideoScale.ScaleX = 1.0;
            VideoScale.ScaleY = 1.0;
            VideoTranslate.X = 0;
            VideoTranslate.Y = 0;
            VideoSurfaceBorder.Cursor = Cursors.Hand;

            if (IsActiveItemVideo())
            {
                TxtZoomPercent.Text = "100%";
            }
        }

        /// <summary>
        /// A positive delta (wheel up) moves back one item and a negative delta moves forward one,
        /// clamped to the list, so index 0 with delta 120 stays 0. With one or no items, or a zero
        /// delta, the clamped current index comes back.
        /// </summary>
        internal static int ComputeWheelTargetIndex(int currentIndex, int totalCount, int delta)
        {
            if (totalCount <= 1 || delta == 0)
                return Math.Clamp(currentIndex, 0, Math.Max(0, totalCount - 1));

            int direction = delta < 0 ? 1 : -1;
            return Math.Clamp(currentIndex + direction, 0, totalCount - 1);
        }

        /// <summary>
        /// Indexed-list wheel navigation with trackpad accumulation and flood protection:
        /// sub-threshold deltas accumulate (~60) before firing a single switch, and switches are
        /// rate-limited to ~95ms apiece so a heavy inertia flick walks the list at a steady pace
        /// instead of spray-loading every frame it passes through.
        /// </summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Always marked handled, so the wheel never scrolls the filmstrip or other content.
            e.Handled = true;

            if (_items.Count == 0 || _currentIndex < 0 || _currentIndex >= _items.Count) return;

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // Over the filmstrip the wheel always navigates and never zooms.
            bool overDirectPhoto = !(FilmstripBorder.IsVisible && FilmstripBorder.IsMouseOver)
                                   && ImageViewerGrid.IsVisible && (ImgMedia.IsMouseOver || ImageViewerGrid.IsMouseOver);

            // Zoom semantics that never fight wheel navigation: Ctrl+wheel always zooms; a plain
            // wheel directly over a photo zooms IN (positive delta) but never zooms OUT below 1x.
            if (ctrl || (overDirectPhoto && (ctrl || e.Delta >= 0 || GetActiveScale() > 1.01)))
            {
                var container = IsActiveItemVideo() ? (FrameworkElement)VideoPlayerGrid : ImageViewerGrid;
                Point cursor = e.GetPosition(container);

                // Each notch multiplies or divides the scale by 1.18. A plain wheel is floored at
                // 1: zooming out from 1.5 gives max(1, 1.27) = 1.27, and from 1.1 gives 1. Ctrl
                // passes the raw product, which ApplyZoom snaps to 1 when it is at or below 1.01.
                double zoomFactor = e.Delta > 0 ? 1.18 : (1.0 / 1.18);
                double cur = GetActiveScale();
                double target = Math.Max(1.0, cur * zoomFactor);
                ApplyZoom(ctrl ? cur * zoomFactor : target, cursor);
                return;
            }

            // Example: trackpad deltas of 20 add up to 20, 40, 60 and switch on the third event,
            // while a 120 mouse notch switches at once. A switch within 95 ms of the previous one
            // is skipped, but the running total is kept, so the next event can fire.
            if (_items.Count <= 1 || e.Delta == 0) return;

            // Direction change resets the trackpad accumulator.
            if ((_wheelDeltaAcc > 0 && e.Delta < 0) || (_wheelDeltaAcc < 0 && e.Delta > 0))
                _wheelDeltaAcc = 0;
            _wheelDeltaAcc += e.Delta;
            if (Math.Abs(_wheelDeltaAcc) < 60) return;

            var now = DateTime.UtcNow;
            if ((now - _lastWheelSwitchUtc).TotalMilliseconds < 95) return;

            int rounded = (int)Math.Round(_wheelDeltaAcc);
            _wheelDeltaAcc = 0;
            int targetIndex = ComputeWheelTargetIndex(_currentIndex, _items.Count, rounded);

            // At either end of the list the total has already been cleared, and no load starts.
            if (targetIndex == _currentIndex) return;

            _lastWheelSwitchUtc = now;
            SetChromeVisibility(true);
            RestartChromeIdleTimer();
            _currentIndex = targetIndex;
            RunUiAsync(() => LoadCurrentItemAsync(), nameof(Window_PreviewMouseWheel));
        }

        /// <summary>
        /// A double click toggles between 1x and 2.5x, anchored at the cursor. When zoomed, a press
        /// starts a pan with capture; at 1x a single click does nothing here.
        /// </summary>
        private void ImgMedia_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (e.ClickCount == 2)
            {
                Point cursor = e.GetPosition(ImageViewerGrid);
                ApplyZoom(ImgScale.ScaleX > 1.05 ? 1.0 : 2.5, cursor);
                return;
            }

            if (ImgScale.ScaleX > 1.01)
            {
                _isPanning = true;
                _pannedMoved = false;
                _panStartMouse = e.GetPosition(ImageViewerGrid);
                _panStartX = ImgTranslate.X;
                _panStartY = ImgTranslate.Y;
                ImgMedia.CaptureMouse();
            }
        }

        private void ImgMedia_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning) return;

            var pos = e.GetPosition(ImageViewerGrid);
            double dx = pos.X - _panStartMouse.X;
            double dy = pos.Y - _panStartMouse.Y;

            if (Math.Abs(dx) > 2 || Math.Abs(dy) > 2)
                _pannedMoved = true;

            ImgTranslate.X = _panStartX + dx;
            ImgTranslate.Y = _panStartY + dy;
        }

        /// <summary>
        /// While zoomed, a click that moved 2 px or less resets the zoom to 1.
        /// </summary>
        private void ImgMedia_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isPanning)
            {
                _isPanning = false;
                ImgMedia.ReleaseMouseCapture();

                if (!_pannedMoved)
                {
                    ApplyZoom(1.0);
                }
            }
        }

        /// <summary>
        /// Capture can be lost without a button-up; clearing the flag stops later moves from
        /// panning.
        /// </summary>
        private void ImgMedia_LostMouseCapture(object sender, MouseEventArgs e)
        {
            _isPanning = false;
        }

        /// <summary>
        /// The buttons, like the +/- keys, step by 1.25 without a cursor anchor; zooming out from
        /// 1.25 lands on 1.
        /// </summary>
        private void BtnZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(GetActiveScale() * 1.25);
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(GetActiveScale() / 1.25);
        private void BtnZoomReset_Click(object sender, RoutedEventArgs e)
        {
            if (IsActiveItemVideo()) ResetVideoTransform();
            else ResetPhotoTransform();
        }

        private void BtnRotate_Click(object sender, RoutedEventArgs e)
        {
            if (IsActiveItemVideo())
                RotateActiveVideo90();
            else
                RotateActivePhoto90();
        }

        /// <summary>
        /// Photo rotation cycles through 0, 90, 180 and 270 and clears the pan offset. It is a
        /// render transform, so layout keeps the unrotated image's size.
        /// </summary>
        private void RotateActivePhoto90()
        {
            ImgRotate.Angle = (ImgRotate.Angle + 90) % 360;
            ImgTranslate.X = 0;
            ImgTranslate.Y = 0;
        }

        private void BtnVideoRotate_Click(object sender, RoutedEventArgs e) => RotateActiveVideo90();

        /// <summary>
        /// Video rotation is a layout transform on the element. Marking it resolved means
        /// MediaOpened will not overwrite a rotation the user chose.
        /// </summary>
        private void RotateActiveVideo90()
        {
            _videoRotationDegrees = (_videoRotationDegrees + 90) % 360;
            _videoRotationResolved = true;
            VideoRotate.Angle = _videoRotationDegrees;
        }

        #endregion

        #region Menus & Actions

        private DiscussMessageItem? GetCurrentItem()
        {
            if (_currentIndex < 0 || _currentIndex >= _items.Count) return null;
            return _items[_currentIndex];
        }

        private void BtnCopyImage_Click(object sender, RoutedEventArgs e)
        {
            RunUiAsync(() => CopyActiveMediaToClipboardAsync(), nameof(BtnCopyImage_Click));
        }

        /// <summary>
        /// Photos go on the clipboard as a bitmap, scaled down first when a side is over 4096 or
        /// the area is over 16,777,216 pixels. Videos, and photos whose bitmap copy fails, go as a
        /// file drop. The file is the active path, else the item's local path, else a download into
        /// the cache; encrypted files are replaced by a readable copy. A notice reports how it
        /// ended.
        /// </summary>
        private async Task CopyActiveMediaToClipboardAsync()
        {
            var item = GetCurrentItem();
            if (item == null) return;

            // Prefer placing the decoded bitmap itself on the clipboard. A file drop of a readable
            // (decrypted when needed) copy is the fallback.
            if (!item.IsVideoMedia)
            {
                var currentBitmap = _activeFullBitmap ?? (ImgMedia.Source as BitmapSource);
                if (currentBitmap != null)
                {
                    try
                    {
                        var clipboardImage = currentBitmap;
                        long pixelCount = (long)currentBitmap.PixelWidth * currentBitmap.PixelHeight;
                        if (currentBitmap.PixelWidth > 4096
                            || currentBitmap.PixelHeight > 4096
                            || pixelCount > 16_777_216)
                        {
                            // The scale meets both limits: 8000x6000 gives min(0.512, 0.683) =
                            // 0.512 from the sides and 0.591 from the area, so 0.512, about
                            // 4096x3072.
                            double scale = Math.Min(4096d / Math.Max(1, currentBitmap.PixelWidth),
                                                    4096d / Math.Max(1, currentBitmap.PixelHeight));
                            if (pixelCount > 16_777_216)
                                scale = Math.Min(scale, Math.Sqrt(16_777_216d / pixelCount));

                            var scaled = new TransformedBitmap(currentBitmap, new ScaleTransform(scale, scale));
                            scaled.Freeze();
                            clipboardImage = scaled;
                        }

                        Clipboard.SetImage(clipboardImage);
                        ShowTransientNotice("Image copied to clipboard");
                        return;
                    }
                    catch
                    {
                        // Continue to the verified disk payload fallback.
                    }
                }
            }

            string? diskPath = _activeCachedFilePath;
            if (string.IsNullOrWhiteSpace(diskPath) || !File.Exists(diskPath))
            {
                var trustedSourcePath = item.LocalFilePath;
                if (!string.IsNullOrWhiteSpace(trustedSourcePath)
                    && _media.IsTrustedLocalMediaPath(trustedSourcePath)
                    && File.Exists(trustedSourcePath))
                {
                    diskPath = trustedSourcePath;
                }
            }

            if (string.IsNullOrWhiteSpace(diskPath) || !File.Exists(diskPath))
            {
                if (!string.IsNullOrWhiteSpace(item.MediaUrl))
                {
                    try
                    {
                        ShowTransientNotice("Preparing media to copy...");
                        string fallbackExt = item.IsVideoMedia ? ".mp4" : ".jpg";
                        string fallbackName = !string.IsNullOrWhiteSpace(item.FileName) ? item.FileName : "media" + fallbackExt;
                        var downloadedPath = await _media.EnsureCachedFileAsync(item.MediaUrl!, fallbackName, _api, CancellationToken.None);
                        diskPath = downloadedPath;
                        // If the window closes during the download, the copy ends without a
                        // notice.
                        if (_isClosing) return;
                        if (!string.IsNullOrWhiteSpace(diskPath) && ReferenceEquals(GetCurrentItem(), item))
                            _activeCachedFilePath = diskPath;
                    }
                    catch { }
                }
            }

            if (_isClosing) return;

            // Only a path that passes IsTrustedLocalMediaPath and exists goes on the clipboard; a
            // freshly downloaded path is checked here as well.
            if (!string.IsNullOrWhiteSpace(diskPath)
                && _media.IsTrustedLocalMediaPath(diskPath)
                && File.Exists(diskPath))
            {
                try
                {
                    string openablePath = await Task.Run(() =>
                    {
                        if (MediaVaultCrypto.IsEncryptedVaultFile(diskPath))
                            return _media.MaterializeReadableOpenCopy(diskPath, item.FileName, item.MediaUrl) ?? string.Empty;

                        return diskPath;
                    });
                    if (_isClosing) return;

                    if (!string.IsNullOrWhiteSpace(openablePath) && File.Exists(openablePath))
                    {
                        var fileCol = new StringCollection { openablePath };
                        Clipboard.SetFileDropList(fileCol);
                        ShowTransientNotice(item.IsVideoMedia ? "Video copied to clipboard" : "Media copied to clipboard");
                        return;
                    }
                }
                catch { }
            }

            ShowTransientNotice("Media is still downloading...");
        }

        /// <summary>
        /// Rebuilds every row after the list changes. The old hydration token is swapped out
        /// atomically and cancelled, so thumbnails still loading for the old list are dropped. Rows
        /// within 16 of the current index that have no thumbnail are claimed and loaded; index 40
        /// covers 24 through 56. The selection is set with the guard on, so it does not trigger a
        /// reload.
        /// </summary>
        private void RebuildFilmstripItems()
        {
            // New/replaced item list: cancel thumbnail generation for the old list and publish
            // lightweight rows immediately. Only rows near the current index load thumbnails.
            var previousCts = Interlocked.Exchange(ref _filmstripHydrateCts, new CancellationTokenSource());
            try { previousCts?.Cancel(); } catch { }
            try { previousCts?.Dispose(); } catch { }
            var hydrateCt = _filmstripHydrateCts?.Token ?? CancellationToken.None;

            _suppressFilmstripSelection = true;
            try
            {
                var rows = new List<MediaFilmstripItemVm>(_items.Count);
                var windowedToClaim = new List<MediaFilmstripItemVm>();

                for (int i = 0; i < _items.Count; i++)
                {
                    var item = _items[i];
                    var row = new MediaFilmstripItemVm(i, item) { IsSelected = (i == _currentIndex) };
                    rows.Add(row);

                    bool inHydrationWindow = Math.Abs(i - _currentIndex) <= 16;
                    bool existingReusableThumb = row.ThumbnailSource != null;
                    if (!existingReusableThumb && inHydrationWindow && row.TryClaimHydration())
                        windowedToClaim.Add(row);
                }

                _filmstripItems.ReplaceRange(rows);

                if (_currentIndex >= 0 && _currentIndex < _filmstripItems.Count)
                    LstFilmstrip.SelectedIndex = _currentIndex;

                foreach (var row in windowedToClaim)
                    _ = HydrateFilmstripThumbnailAsync(row, hydrateCt);
            }
            finally
            {
                _suppressFilmstripSelection = false;
            }
        }

        /// <summary>
        /// Runs on every selection sync, so moving through the list extends loading to rows near
        /// the new index. Rows already claimed or holding a thumbnail are skipped.
        /// </summary>
        private void HydrateFilmstripWindowAroundCurrent(CancellationToken ct)
        {
            int start = Math.Max(0, _currentIndex - 16);
            int end = Math.Min(_filmstripItems.Count - 1, _currentIndex + 16);
            for (int i = start; i <= end; i++)
            {
                var vm = _filmstripItems[i];
                if (vm.ThumbnailSource == null && vm.TryClaimHydration())
                    _ = HydrateFilmstripThumbnailAsync(vm, ct);
            }
        }

        /// <summary>
        /// Waits for one of the four slots, then picks a source: the poster URL for videos, the
        /// image thumb or full URL plus LocalFilePath for photos. The bitmap is assigned on the
        /// dispatcher, and also onto the message if it had none. Failure or cancellation resets the
        /// claim so a later pass can retry; the slot is released only if it was taken.
        /// </summary>
        private async Task HydrateFilmstripThumbnailAsync(MediaFilmstripItemVm vm, CancellationToken ct)
        {
            bool acquired = false;
            try
            {
                // Limit how many thumbnails load at the same time.
                await _filmstripHydrateGate.WaitAsync(ct).ConfigureAwait(false);
                acquired = true;
                if (ct.IsCancellationRequested || _isClosing) return;

                var item = vm.Message;
                string? mediaUrl = item.IsVideoMedia
                    ? item.PosterUrl
                    : (!string.IsNullOrWhiteSpace(item.ImageThumbUrl) ? item.ImageThumbUrl : item.MediaUrl);
                string? localPath = item.IsImageMedia ? item.LocalFilePath : null;
                if (string.IsNullOrWhiteSpace(mediaUrl) && string.IsNullOrWhiteSpace(localPath))
                    return;

                var bmp = await _media.GetOrLoadThumbnailAsync(
                    mediaUrl,
                    localPath,
                    _api,
                    ct,
                    null,
                    200).ConfigureAwait(false);

                if (bmp == null || ct.IsCancellationRequested || _isClosing) return;

                // After ConfigureAwait(false) the code may run on a pool thread, so bound
                // properties are set through the dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested || _isClosing) return;
                    vm.ThumbnailSource = bmp;
                    // Keep the backing message coherent for other views and future rebinds.
                    if (item.ThumbnailSource == null)
                        item.ThumbnailSource = bmp;
                });
            }
            catch (OperationCanceledException)
            {
                vm.ResetHydrationClaim();
            }
            catch
            {
                vm.ResetHydrationClaim();
            }
            finally
            {
                if (acquired)
                {
                    try { _filmstripHydrateGate.Release(); } catch { }
                }
            }
        }

        /// <summary>
        /// Marks exactly one row as selected, then selects and scrolls to it with the guard on and
        /// extends thumbnail loading around it.
        /// </summary>
        private void SyncFilmstripSelection()
        {
            if (_filmstripItems.Count == 0) return;
            _suppressFilmstripSelection = true;
            try
            {
                for (int i = 0; i < _filmstripItems.Count; i++)
                    _filmstripItems[i].IsSelected = (i == _currentIndex);

                if (_currentIndex >= 0 && _currentIndex < _filmstripItems.Count)
                {
                    var selected = _filmstripItems[_currentIndex];
                    LstFilmstrip.SelectedItem = selected;
                    LstFilmstrip.ScrollIntoView(selected);
                    HydrateFilmstripWindowAroundCurrent(_filmstripHydrateCts?.Token ?? CancellationToken.None);
                }
            }
            finally
            {
                _suppressFilmstripSelection = false;
            }
        }

        /// <summary>
        /// Reacts only to user picks that change the index. The row's Index maps straight into
        /// _items because rows are rebuilt whenever the list changes.
        /// </summary>
        private void LstFilmstrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilmstripSelection) return;
            if (LstFilmstrip.SelectedItem is not MediaFilmstripItemVm vm) return;

            var idx = vm.Index;
            if (idx >= 0 && idx < _items.Count && idx != _currentIndex)
            {
                _currentIndex = idx;
                RunUiAsync(() => LoadCurrentItemAsync(), nameof(LstFilmstrip_SelectionChanged));
            }
        }

        private void BtnShowInChat_Click(object sender, RoutedEventArgs e)
        {
            MenuGoToMessage_Click(sender, e);
        }

        /// <summary>
        /// In full screen or maximized, the viewer minimizes itself before GoToMessageRequested
        /// fires, but only when the owner is a MainWindow.
        /// </summary>
        private void MenuGoToMessage_Click(object sender, RoutedEventArgs e)
        {
            var item = GetCurrentItem();
            if (item == null) return;

            if (_isFullscreenExpanded || WindowState == WindowState.Maximized)
            {
                if (_ownerMainWindow != null)
                    WindowState = WindowState.Minimized;
            }

            GoToMessageRequested?.Invoke(this, item);
        }

        private void MenuCopyMedia_Click(object sender, RoutedEventArgs e)
        {
            RunUiAsync(() => CopyActiveMediaToClipboardAsync(), nameof(MenuCopyMedia_Click));
        }

        private void MenuReplyMedia_Click(object sender, RoutedEventArgs e)
        {
            var item = GetCurrentItem();
            if (item == null) return;

            if (_isFullscreenExpanded || WindowState == WindowState.Maximized)
            {
                if (_ownerMainWindow != null)
                    WindowState = WindowState.Minimized;
            }

            ReplyMediaRequested?.Invoke(this, item);
        }

        /// <summary>
        /// A non-positive Id means the item has not finished sending, so forwarding is refused with
        /// a notice.
        /// </summary>
        private void MenuForwardMedia_Click(object sender, RoutedEventArgs e)
        {
            // Forward only the item currently shown.
            var item = GetCurrentItem();
            if (item == null) return;
            if (item.Id <= 0)
            {
                ShowTransientNotice("Wait until this media finishes sending before forwarding");
                return;
            }

            // With a session, forward through the inline overlay; it can send in place or ask the
            // host via StageForwardToMainRequested to stage the media in the main composer.
            if (_session != null)
            {
                OpenInlineMediaForwardOverlay(item);
                return;
            }

            // Otherwise let the host open its own forward picker for the original message.
            if (ForwardMediaRequested != null)
            {
                ForwardMediaRequested.Invoke(this, item);
                return;
            }

        }

        /// <summary>
        /// Opens the overlay with just the current item. When the overlay completes with staging
        /// requested, the host's staging event receives the arguments, with ForwardMediaRequested
        /// as the fallback. Otherwise a notice names the single target or counts the chats.
        /// </summary>
        private void OpenInlineMediaForwardOverlay(DiscussMessageItem item)
        {
            if (_session == null) return;
            if (_mediaForwardOverlay == null)
            {
                _mediaForwardOverlay = new ForwardMessageOverlayControl();
                _mediaForwardOverlay.CloseRequested += CloseInlineMediaForwardOverlay;
                _mediaForwardOverlay.ForwardCompleted += args =>
                {
                    CloseInlineMediaForwardOverlay();
                    if (args.ShouldStageInComposer && args.PrimaryTarget != null)
                    {
                        if (StageForwardToMainRequested != null)
                            StageForwardToMainRequested(this, args);
                        else if (_mediaForwardItem != null)
                            ForwardMediaRequested?.Invoke(this, _mediaForwardItem);
                        return;
                    }

                    // Example: three targets read "Forwarded to 3 chats".
                    string targetText = args.ForwardedCount == 1 && args.PrimaryTarget != null
                        ? args.PrimaryTarget.DisplayTitle
                        : $"{args.ForwardedCount} chats";
                    ShowTransientNotice("Forwarded to " + targetText);
                };
                HostMediaForwardOverlay.Content = _mediaForwardOverlay;
            }

            _mediaForwardItem = item;
            HostMediaForwardOverlay.Visibility = System.Windows.Visibility.Visible;
            _mediaForwardOverlay.Open(_session, new[] { item }, false);
        }

        private void CloseInlineMediaForwardOverlay()
        {
            _mediaForwardOverlay?.CloseAndReset();
            if (HostMediaForwardOverlay != null)
                HostMediaForwardOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Async void handler guarded by a re-entry flag, and it needs the photo's file on disk. On
        /// a worker thread it checks the path with IsTrustedLocalMediaPath and, for encrypted
        /// files, uses MaterializeReadableOpenCopy. On success this window is released and closed
        /// before MarkupMediaRequested fires with the prepared path.
        /// </summary>
        private async void MenuMarkupMedia_Click(object sender, RoutedEventArgs e)
        {
            if (_isPreparingMarkup) return;
            var item = GetCurrentItem();
            if (item == null || item.IsVideoMedia) return;
            string? cachedPath = _activeCachedFilePath;
            if (string.IsNullOrWhiteSpace(cachedPath) || !File.Exists(cachedPath))
            {
                ShowTransientNotice("Photo is still downloading...");
                return;
            }

            _isPreparingMarkup = true;
            try
            {
                string? preparedPath = await Task.Run(() =>
                {
                    if (!File.Exists(cachedPath) || !_media.IsTrustedLocalMediaPath(cachedPath))
                        return string.Empty;
                    if (!MediaVaultCrypto.IsEncryptedVaultFile(cachedPath))
                        return cachedPath;
                    string? tempPath = _media.MaterializeReadableOpenCopy(cachedPath, item.FileName, item.MediaUrl);
                    if (string.IsNullOrWhiteSpace(tempPath) || !File.Exists(tempPath))
                        return string.Empty;
                    return tempPath;
                });

                if (_isClosing) return;
                if (string.IsNullOrWhiteSpace(preparedPath))
                {
                    ShowTransientNotice("Unable to decrypt photo for markup");
                    return;
                }

                // One media surface at a time. Release and close this window before handing off.
                ReleaseAndClose();
                MarkupMediaRequested?.Invoke(this, (item, preparedPath));
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("MediaOverlay", nameof(MenuMarkupMedia_Click), ex);
            }
            finally
            {
                _isPreparingMarkup = false;
            }
        }

        /// <summary>
        /// Needs the active file on disk and passing IsTrustedLocalMediaPath. The extension comes
        /// from that file, or .mp4/.jpg when IsAllowedSavedExtension rejects it. The name comes
        /// from the original file name, with a timestamped fallback. The dialog opens in the
        /// remembered folder, or the default download folder if that one cannot be created.
        /// </summary>
        private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_activeCachedFilePath)
                || !_media.IsTrustedLocalMediaPath(_activeCachedFilePath)
                || !File.Exists(_activeCachedFilePath))
            {
                ShowTransientNotice("Media is still downloading...");
                return;
            }

            var item = GetCurrentItem();
            if (item == null) return;

            var ext = Path.GetExtension(_activeCachedFilePath);
            if (string.IsNullOrWhiteSpace(ext) || !MediaCacheManager.IsAllowedSavedExtension(ext))
                ext = item.IsVideoMedia ? ".mp4" : ".jpg";

            string originalName = MediaCacheManager.ExtractOriginalFileName(item.FileName, item.MediaUrl);
            string preferredExt = ext;
            string suggestedName = MediaCacheManager.SanitizeDownloadFileName(
                originalName,
                preferredExt,
                $"EVTAREL_{(item.IsVideoMedia ? "Video" : "Photo")}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");

            string savedDir = DiscussAuthService.LoadDownloadPreferences().LastSaveDirectory;
            try { Directory.CreateDirectory(savedDir); }
            catch
            {
                savedDir = DiscussAuthService.GetDefaultDownloadDirectory();
                try { Directory.CreateDirectory(savedDir); } catch { }
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Media As",
                InitialDirectory = savedDir,
                FileName = suggestedName,
                DefaultExt = ext,
                AddExtension = true,
                OverwritePrompt = true,
                Filter = item.IsVideoMedia
                    ? "Video files (*.mp4;*.mov;*.webm)|*.mp4;*.mov;*.webm|All files (*.*)|*.*"
                    : "Image files (*.png;*.jpg;*.webp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.gif|All files (*.*)|*.*"
            };

            if (dlg.ShowDialog(this) == true)
            {
                string chosenPath = dlg.FileName;
                // Taken now because navigating while the save runs changes _activeCachedFilePath.
                string sourcePath = _activeCachedFilePath;

                RunUiAsync(async () =>
                {
                    try
                    {
                        string itemMediaUrl = item.MediaUrl;
                        // The write runs on a worker thread, and the folder is remembered only
                        // when a path comes back. The out flag from SaveTrustedFileToUserPath
                        // picks the wording of the notice.
                        var (savedPath, downgradedToBin) = await Task.Run(() =>
                        {
                            string sp = _media.SaveTrustedFileToUserPath(sourcePath, chosenPath, itemMediaUrl, false, out bool downgraded);
                            if (!string.IsNullOrWhiteSpace(sp))
                                DiscussAuthService.RememberLastSaveDirectory(Path.GetDirectoryName(sp));
                            return (sp, downgraded);
                        });

                        if (string.IsNullOrWhiteSpace(savedPath))
                        {
                            ShowTransientNotice("Save failed: unable to write destination file");
                            return;
                        }

                        // With a session, the saved path is recorded against the message after the
                        // write.
                        if (_session != null)
                            await _session.RecordSavedAttachmentPathAsync(item, savedPath);
                        ShowTransientNotice(downgradedToBin
                            ? $"Saved safely as {Path.GetFileName(savedPath)}"
                            : $"Saved: {Path.GetFileName(savedPath)}");
                    }
                    catch (Exception ex)
                    {
                        ShowTransientNotice("Save failed: " + ex.Message);
                    }
                }, nameof(BtnSaveAs_Click));
            }
        }

        #endregion

        #region Prev/Next, Close & Keyboard

        /// <summary>
        /// Previous and next stop at the ends of the list; LoadCurrentItemAsync also hides the
        /// arrows there.
        /// </summary>
        private void BtnPrevMedia_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex <= 0) return;
            _currentIndex--;
            RunUiAsync(() => LoadCurrentItemAsync(), nameof(BtnPrevMedia_Click));
        }

        private void BtnNextMedia_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex >= _items.Count - 1) return;
            _currentIndex++;
            RunUiAsync(() => LoadCurrentItemAsync(), nameof(BtnNextMedia_Click));
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only clicks on the bare backdrop count, not clicks on media or chrome. In full screen
        /// that click closes the window; when restored, a double click toggles the mode and a press
        /// drags the window.
        /// </summary>
        private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource != RootGrid) return;

            if (_isFullscreenExpanded)
            {
                Close();
            }
            else
            {
                if (e.ClickCount == 2)
                {
                    ToggleMaximizeRestore();
                    e.Handled = true;
                }
                else if (e.ButtonState == MouseButtonState.Pressed)
                {
                    try
                    {
                        DragMove();
                        _restoredBounds = new Rect(Left, Top, Width, Height);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Any key shows the chrome. While the inline forward overlay is open it receives every
        /// key, and Escape closes it unless it is submitting. Ctrl+C is checked before the other
        /// keys. Escape closes the speed popup first, then the window.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            SetChromeVisibility(true);

            if (IsMediaForwardOverlayOpen)
            {
                if (e.Key == Key.Escape)
                {
                    if (_mediaForwardOverlay?.IsSubmitting != true)
                        CloseInlineMediaForwardOverlay();
                    e.Handled = true;
                    return;
                }
                _mediaForwardOverlay?.HandleKeyDown(e);
                return;
            }

            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                RunUiAsync(() => CopyActiveMediaToClipboardAsync(), nameof(Window_PreviewKeyDown));
                return;
            }

            switch (e.Key)
            {
                case Key.F11:
                    ToggleMaximizeRestore();
                    e.Handled = true;
                    break;

                case Key.Escape:
                    if (IsMediaForwardOverlayOpen)
                    {
                        if (_mediaForwardOverlay?.IsSubmitting != true)
                            CloseInlineMediaForwardOverlay();
                        e.Handled = true;
                        break;
                    }
                    if (PopupVideoSpeed.IsOpen)
                    {
                        PopupVideoSpeed.IsOpen = false;
                        e.Handled = true;
                        break;
                    }

                    Close();
                    e.Handled = true;
                    break;

                case Key.Left:
                    if (_currentIndex > 0)
                    {
                        _currentIndex--;
                        RunUiAsync(() => LoadCurrentItemAsync(), nameof(Window_PreviewKeyDown));
                    }
                    e.Handled = true;
                    break;

                case Key.Right:
                    if (_currentIndex < _items.Count - 1)
                    {
                        _currentIndex++;
                        RunUiAsync(() => LoadCurrentItemAsync(), nameof(Window_PreviewKeyDown));
                    }
                    e.Handled = true;
                    break;

                // Space toggles playback only for video; for photos it is left unhandled.
                case Key.Space:
                    var item = GetCurrentItem();
                    if (item != null && item.IsVideoMedia)
                    {
                        if (_isVideoPlaying) PauseVideoPlayback();
                        else StartVideoPlayback();
                        e.Handled = true;
                    }
                    break;

                case Key.OemPlus:
                case Key.Add:
                    ApplyZoom(GetActiveScale() * 1.25);
                    e.Handled = true;
                    break;

                case Key.OemMinus:
                case Key.Subtract:
                    ApplyZoom(GetActiveScale() / 1.25);
                    e.Handled = true;
                    break;

                case Key.NumPad0:
                case Key.D0:
                    if (IsActiveItemVideo()) ResetVideoTransform();
                    else ResetPhotoTransform();
                    e.Handled = true;
                    break;

                // R and P mirror the rotate and PiP buttons; P does nothing for photos.
                case Key.R:
                    if (_currentIndex >= 0 && _currentIndex < _items.Count && _items[_currentIndex].IsVideoMedia)
                        RotateActiveVideo90();
                    else
                        RotateActivePhoto90();
                    e.Handled = true;
                    break;

                case Key.P:
                    if (_currentIndex >= 0 && _currentIndex < _items.Count && _items[_currentIndex].IsVideoMedia)
                    {
                        EnterPictureInPicture();
                        e.Handled = true;
                    }
                    break;
            }
        }

        #endregion

        #region Chrome / UI States

        /// <summary>
        /// Moves under 4 px are ignored to skip jitter. Hidden chrome comes back at once; otherwise
        /// the idle countdown restarts at most once every 250 ms.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            Point pos = e.GetPosition(this);
            if (!double.IsNaN(_lastMouseMovePos.X) && Math.Abs(pos.X - _lastMouseMovePos.X) < 4 && Math.Abs(pos.Y - _lastMouseMovePos.Y) < 4)
                return;
            _lastMouseMovePos = pos;

            if (!_chromeVisible)
            {
                SetChromeVisibility(true);
                RestartChromeIdleTimer();
            }
            else
            {
                long now = Environment.TickCount64;
                if (now - _lastChromeIdleRestartMs >= 250)
                {
                    _lastChromeIdleRestartMs = now;
                    RestartChromeIdleTimer();
                }
            }
        }

        /// <summary>
        /// The countdown runs only during playback, with the speed popup closed and no speed drag;
        /// otherwise it stays stopped and the chrome stays up.
        /// </summary>
        private void RestartChromeIdleTimer()
        {
            _chromeIdleTimer.Stop();
            if (_isVideoPlaying && !PopupVideoSpeed.IsOpen && !_isSpeedSliderDragging)
            {
                _chromeIdleTimer.Start();
            }
        }

/// <summary>
/// HoldEnd keeps the opacity at the end value, and freezing lets one instance serve every fade.
/// </summary>
private static DoubleAnimation CreateFrozenFadeAnimation(double to, int durationMs)
{
    var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(durationMs));
    animation.FillBehavior = FillBehavior.HoldEnd;
    animation.Freeze();
    return animation;
}

/// <summary>
/// Does nothing when the state is unchanged. With animation off, removing the animation lets the
/// local opacity take effect. Either way hit testing follows visibility, so hidden controls cannot
/// be clicked.
/// </summary>
private void SetChromeVisibility(bool visible)
        {
            if (_chromeVisible == visible) return;
            _chromeVisible = visible;

            if (!DiscussMotionHelper.ShouldAnimate())
            {
                ChromeOverlay.BeginAnimation(OpacityProperty, null);
                ChromeOverlay.Opacity = visible ? 1d : 0d;
            }
            else
            {
                ChromeOverlay.BeginAnimation(OpacityProperty, visible ? ChromeFadeInAnimation : ChromeFadeOutAnimation);
            }

            ChromeOverlay.IsHitTestVisible = visible;
        }

        /// <summary>
        /// Fire-and-forget wrapper that lets event handlers start async work.
        /// </summary>
        private void RunUiAsync(Func<Task> action, string context)
        {
            _ = RunSafeUiAsync(action, context);
        }

        /// <summary>
        /// Cancellation is silent. Other errors are logged, sent to DiscussSentinelService and
        /// shown as a notice through the dispatcher if the window is still loaded. Any error raised
        /// while reporting is swallowed.
        /// </summary>
        private async Task RunSafeUiAsync(Func<Task> action, string context)
        {
            try
            {
                await action();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                try
                {
                    DiscussDiagnosticLogger.Error("media_overlay", "Unhandled async UI error (" + context + ")", ex);
                    DiscussSentinelService.Shared.CaptureException(ex, "media_overlay:" + context);
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (IsLoaded)
                            ShowTransientNotice("Action failed: " + ex.Message);
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Null or blank hides the pill. The same pill shows loading messages and transient
        /// notices.
        /// </summary>
        private void ShowLoading(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                LoadingPill.Visibility = Visibility.Collapsed;
                return;
            }

            TxtLoadingStatus.Text = message;
            LoadingPill.Visibility = Visibility.Visible;
        }

        private void ShowTransientNotice(string message)
        {
            _ = ShowTransientNoticeAsync(message);
        }

        /// <summary>
        /// A newer notice cancels the older one's delay. After 1.6 s the pill hides only if it
        /// still shows this text, so a loading message set in the meantime stays.
        /// </summary>
        private async Task ShowTransientNoticeAsync(string message)
        {
            var oldCts = _noticeCts;
            var cts = new CancellationTokenSource();
            _noticeCts = cts;
            try { oldCts?.Cancel(); } catch { }
            try { oldCts?.Dispose(); } catch { }

            ShowLoading(message);

            try
            {
                await Task.Delay(1600, cts.Token);
                if (!cts.IsCancellationRequested && TxtLoadingStatus.Text == message)
                {
                    ShowLoading(null);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.Warn("media_overlay", $"ShowTransientNotice failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// A non-positive or out-of-range value gives an empty string; otherwise the value is shown
        /// in local time.
        /// </summary>
        private static string FormatFullTimestamp(long createdAtMs)
        {
            if (createdAtMs <= 0) return string.Empty;
            try
            {
                var dt = DateTimeOffset.FromUnixTimeMilliseconds(createdAtMs).LocalDateTime;
                return dt.ToString("ddd, dd MMM yyyy · h:mm tt");
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Hours appear only from one hour on: 75 s gives 1:15 and 3725 s gives 1:02:05.
        /// </summary>
        private static string FormatMediaTime(TimeSpan ts)
        {
            if (ts.TotalHours >= 1.0)
                return ts.ToString(@"h\:mm\:ss");
            return ts.ToString(@"m\:ss");
        }

        #endregion
    }
}
