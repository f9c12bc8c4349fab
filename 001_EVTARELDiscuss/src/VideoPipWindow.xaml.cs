/*
 * Keeps at most one floating, top-most video player open, tracked in a static slot.
 * OpenOrReplaceAsync numbers each request, resolves and checks the file on a worker thread (making
 * a readable copy of an encrypted vault file first), asks the main window again whether it may
 * present, then closes the previous player and shows a new one. The constructor applies resume
 * state and sets size and position; Loaded starts playback and a 200 ms timer that feeds the
 * slider and time label; MediaOpened settles rotation, aspect size and the pending seek or pause.
 * ExpandBackToOverlay packs the playback fields into a VideoPlaybackResumeState, closes the window
 * and asks the main window to reopen the full viewer. Closing releases the media, remembers the
 * top-left for the next player and clears the slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Rect = System.Windows.Rect;

namespace EVTAREL.Discuss
{
    public partial class VideoPipWindow : Window
    {
        /// <summary>
        /// Loop button backgrounds for the on and off states, built once and shared by every player
        /// instance.
        /// </summary>
        private static readonly SolidColorBrush LoopActiveBgBrush = CreateFrozenBrush(184, 2, 132, 199);
        private static readonly SolidColorBrush LoopInactiveBgBrush = CreateFrozenBrush(119, 15, 23, 42);

        /// <summary>
        /// A frozen brush is read-only, so a single static instance can be shared by all windows
        /// without change tracking; freezing is skipped only if the brush reports it cannot be
        /// frozen.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            if (brush.CanFreeze)
            {
                brush.Freeze();
            }

            return brush;
        }
        /// <summary>
        /// Shared 160 ms opacity animations for the controls overlay, frozen in
        /// CreateFrozenFadeAnimation so every window reuses the same objects.
        /// </summary>
        private static readonly DoubleAnimation PipControlsFadeInAnimation = CreateFrozenFadeAnimation(1, 160);
        private static readonly DoubleAnimation PipControlsFadeOutAnimation = CreateFrozenFadeAnimation(0, 160);
        /// <summary>
        /// Attribute id and value passed by ApplyDwmCornerPreference to DwmSetWindowAttribute to
        /// request rounded window corners.
        /// </summary>
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwcpRound = 2;

        /// <summary>
        /// The returned HRESULT is not checked by the caller; a failure only leaves the default
        /// corners.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Runs right after the worker-thread path resolution returns and before the stale-request
        /// check, so a test can start another open or a close inside that gap.
        /// </summary>
        internal static Action? AfterVaultMaterializeHookForTests { get; set; }

        /// <summary>
        /// True only while a player is in the slot and its Closed handler has not yet run.
        /// </summary>
        internal static bool HasActivePipForTests => _activePip != null && !_activePip._isClosed;

        /// <summary>
        /// The one registered player. Set by OpenOrReplaceAsync, cleared by CloseActivePipCore, and
        /// cleared by a window's own Closed handler only when the slot still points at that window.
        /// </summary>
        private static VideoPipWindow? _activePip;
        /// <summary>Increments on each <see cref="OpenOrReplaceAsync"/> so stale background prepares (e.g. vault decrypt) cannot replace a newer open.</summary>
        private static int _openRequestSeq;
        /// <summary>
        /// Static, so the top-left of the last closed player carries over to the next one;
        /// PositionOnWorkingArea reuses it only while it still roughly fits the current work area.
        /// </summary>
        private static Point? _lastSavedTopLeft;

        /// <summary>
        /// Set first in the Closed handler; the MediaOpened continuation and
        /// ApplyActivePipCaptureProtection check it so they do not touch a closed window.
        /// </summary>
        private bool _isClosed;
        private readonly MainWindow? _mainWindow;
        /// <summary>
        /// A private copy of the caller's list, so later changes to that list cannot shift what
        /// _galleryIndex points at; the same copy is handed back on expand.
        /// </summary>
        private readonly List<DiscussMessageItem> _galleryItems;
        private readonly int _galleryIndex;
        private readonly string _videoFilePath;
        private readonly MediaCacheManager _media;
        private readonly DiscussApiClient _api;
        private readonly DispatcherTimer _progressTimer;
        /// <summary>
        /// Resume position applied once in MediaOpened and then cleared; null when there is no
        /// resume state or its position is zero or less.
        /// </summary>
        private TimeSpan? _pendingSeekPosition;
        /// <summary>
        /// When true, MediaOpened pauses right after applying the seek, so a resume that was paused
        /// shows its frame without continuing to play.
        /// </summary>
        private bool _pendingPauseAfterSeek;
        private bool _controlsVisible = true;
        private bool _isPlaying;
        private bool _isMuted;
        private bool _isLooping;
        /// <summary>
        /// True while the slider thumb is being dragged; the timer stops writing the slider
        /// meanwhile and the seek is applied only when the drag completes.
        /// </summary>
        private bool _isSeeking;
        /// <summary>
        /// Set by any corner drag; from then on the automatic aspect resizing in MediaOpened and on
        /// the R key is skipped, so the user's size is kept.
        /// </summary>
        private bool _userResized;
        private double _speedRatio = 1.0;

        // Rotation tracking from resume state or file metadata
        private int _rotationDegrees;
        /// <summary>
        /// Once true, MediaOpened no longer reads the file metadata for rotation. Set by resume
        /// state, by the metadata result, or by the R key.
        /// </summary>
        private bool _rotationResolved;

        // Click vs Drag disambiguation
        private bool _mousePressedOnVideo;
        /// <summary>
        /// Screen point at the press, compared with the pointer after DragMove returns to tell a
        /// click (3 px or less) from a drag.
        /// </summary>
        private Point _mouseDownScreen;

        /// <summary>
        /// Only OpenOrReplaceAsync constructs players, after the path has passed the checks and any
        /// previous player has been closed.
        /// </summary>
        private VideoPipWindow(
            MainWindow? mainWindow,
            IReadOnlyList<DiscussMessageItem> galleryItems,
            int galleryIndex,
            string videoFilePath,
            MediaCacheManager media,
            DiscussApiClient api,
            VideoPlaybackResumeState? resumeState)
        {
            // Theme resources are ensured before the markup is built and before UpdatePlayPauseUi
            // and UpdateMuteUi look up their icon geometries with FindResource, which throws for a
            // missing key.
            ThemeManager.EnsureResourcesLoaded();
            InitializeComponent();
            ThemeManager.RegisterWindow(this, false);
            WindowIconHelper.Attach(this);

            _mainWindow = mainWindow;
            // A null gallery becomes an empty list, so the rest of the class only needs to check
            // Count before indexing.
            _galleryItems = galleryItems != null ? new List<DiscussMessageItem>(galleryItems) : new List<DiscussMessageItem>();
            // Clamps the index into the list, e.g. 5 items and index 9 gives 4. With an empty list
            // Math.Max(0, -1) is 0, so the index is 0 and every lookup below is guarded by Count.
            _galleryIndex = Math.Clamp(galleryIndex, 0, Math.Max(0, _galleryItems.Count - 1));
            _videoFilePath = videoFilePath;
            _media = media;
            _api = api;

            // Apply item-level and resume metadata
            var item = _galleryItems.Count > 0 ? _galleryItems[_galleryIndex] : null;
            // A missing item or a blank sender shows "Video" in the title bar.
            var name = item != null && !string.IsNullOrWhiteSpace(item.Sender) ? item.Sender : "Video";
            TxtPipSender.Text = name;

            // The thumbnail is shown until MediaOpened hides the poster.
            if (item?.ThumbnailSource != null)
            {
                PipPoster.Source = item.ThumbnailSource;
            }

            if (resumeState != null)
            {
                // A position of zero or less becomes null, so MediaOpened performs no seek.
                _pendingSeekPosition = resumeState.Position > TimeSpan.Zero ? resumeState.Position : (TimeSpan?)null;
                // StartLoadedVideo always calls Play; AutoPlay false only makes MediaOpened pause
                // again after the first open.
                _pendingPauseAfterSeek = !resumeState.AutoPlay;
                _isMuted = resumeState.IsMuted;
                // A speed of zero or less falls back to 1.0, so SpeedRatio is never set to a
                // non-positive value.
                _speedRatio = resumeState.SpeedRatio > 0 ? resumeState.SpeedRatio : 1.0;
                _isLooping = resumeState.IsLooping;
                // A stored rotation is normalized and marks rotation as resolved, so MediaOpened
                // skips reading metadata and keeps this angle.
                if (resumeState.RotationDegrees is { } rd)
                {
                    _rotationDegrees = MediaOrientationHelper.NormalizeRightAngleDegrees(rd);
                    _rotationResolved = true;
                    PipVideoRotate.Angle = _rotationDegrees;
                }
            }

            // Set initial aspect-preserving window size
            ApplyInitialAspectSize(item);

            // Runs after sizing because the placement uses Width and Height.
            PositionOnWorkingArea();

            // The timer is started and stopped together with play and pause, so it ticks only
            // during playback.
            _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _progressTimer.Tick += ProgressTimer_Tick;

            // The window handle exists only from SourceInitialized on, so the DWM corner request
            // and capture protection are applied here; protection follows the main window's
            // current setting and is off when there is no main window.
            SourceInitialized += (_, _) =>
            {
                ApplyDwmCornerPreference();
                DiscussNotificationService.TrySetWindowCaptureProtection(this, _mainWindow?.IsWindowCaptureProtectionActive ?? false);
            };
            // Playback starts from Loaded, once the MediaElement is part of the shown window.
            Loaded += (_, _) => StartLoadedVideo();
            Closed += (_, _) =>
            {
                // Flag set before teardown so an awaiting MediaOpened continuation returns early
                // instead of touching the released element.
                _isClosed = true;
                _progressTimer.Stop();
                // Remembered for the next player, including one that replaces this window.
                _lastSavedTopLeft = new Point(Left, Top);
                // Stops and detaches the media so the file is released; failures are ignored so
                // the remaining teardown still runs.
                try
                {
                    PipVideoElement.Stop();
                    PipVideoElement.Source = null;
                    PipVideoElement.Close();
                }
                catch { }
                try { PipPoster.Source = null; } catch { }
                // A newer player may already be in the slot when this one closes
                // (CloseActivePipCore empties the slot before calling Close), so only a slot
                // pointing here is cleared.
                if (ReferenceEquals(_activePip, this))
                    _activePip = null;
            };
        }

        /// <summary>
        /// Asks for rounded corners only on Windows builds 22000 and later, and only once a handle
        /// exists; any failure is ignored and the window keeps default corners.
        /// </summary>
        private void ApplyDwmCornerPreference()
        {
            try
            {
                if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0))
                {
                    var hwnd = new WindowInteropHelper(this).Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        var pref = DwmwcpRound;
                        DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref pref, sizeof(int));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts a path only when it is non-blank, a media manager is given, it does not start
        /// with two backslashes, the manager accepts it as a local media path with an allowed video
        /// extension, the full path names an existing file, and that file lacks the reparse-point
        /// attribute. Any exception yields false.
        /// </summary>
        public static bool IsSafePipVideoSource(string? videoFilePath, MediaCacheManager? media)
        {
            if (string.IsNullOrWhiteSpace(videoFilePath) || media == null)
            {
                return false;
            }

            var raw = videoFilePath.Trim();
            // Paths beginning with two backslashes, such as UNC or device paths, are refused
            // before any file system call.
            if (raw.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                if (!media.IsTrustedLocalMediaPath(raw) || !MediaCacheManager.IsSafeVideoExtension(raw))
                {
                    return false;
                }

                // A relative path is resolved against the current directory before the existence
                // and attribute checks.
                var fullPath = Path.GetFullPath(raw);
                if (!File.Exists(fullPath))
                {
                    return false;
                }

                // A file carrying the reparse-point attribute, such as a symbolic link, is refused
                // even when its target exists.
                return (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Awaits <see cref="OpenOrReplaceAsync"/> and logs failures instead of letting exceptions propagate.</summary>
        private static async Task RunOpenOrReplaceSafeAsync(
            MainWindow? mainWindow,
            IReadOnlyList<DiscussMessageItem>? galleryItems,
            int galleryIndex,
            string videoFilePath,
            MediaCacheManager media,
            DiscussApiClient api,
            VideoPlaybackResumeState? resumeState)
        {
            // Exceptions are logged and not rethrown, so a fire-and-forget caller never sees an
            // unobserved task failure.
            try
            {
                await OpenOrReplaceAsync(mainWindow, galleryItems, galleryIndex, videoFilePath, media, api, resumeState);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("VideoPip", "OpenOrReplace", ex);
            }
        }

        /// <summary>
        /// Entry point for callers that cannot await; the task is discarded and its errors are
        /// logged by the wrapper.
        /// </summary>
        public static void OpenOrReplace(
            MainWindow? mainWindow,
            IReadOnlyList<DiscussMessageItem>? galleryItems,
            int galleryIndex,
            string videoFilePath,
            MediaCacheManager media,
            DiscussApiClient api,
            VideoPlaybackResumeState? resumeState = null)
        {
            _ = RunOpenOrReplaceSafeAsync(mainWindow, galleryItems, galleryIndex, videoFilePath, media, api, resumeState);
        }

        /// <summary>
        /// Opens the PiP window, closing any previously active one first. When the source path is an encrypted vault sidecar,
        /// materialization is awaited off the UI thread so decrypt never blocks the dispatcher. Stale completions are dropped via
        /// <see cref="_openRequestSeq"/>.
        /// </summary>
        public static async Task OpenOrReplaceAsync(
            MainWindow? mainWindow,
            IReadOnlyList<DiscussMessageItem>? galleryItems,
            int galleryIndex,
            string videoFilePath,
            MediaCacheManager media,
            DiscussApiClient api,
            VideoPlaybackResumeState? resumeState = null)
        {
            // Each request takes a new number; a later open or CloseActivePip raises the counter
            // and makes this request stale. Example: request A gets 5 and starts a vault decrypt,
            // request B gets 6 and shows; when A resumes, 5 differs from 6 and A returns without
            // opening.
            var reqId = Interlocked.Increment(ref _openRequestSeq);
            // Auth state and session generation are captured once and passed to CanPresentVideoPip
            // both before and after the await, so the main window can compare them against its
            // state at each point.
            var hadAuthAtStart = mainWindow?.HasAuthenticatedSessionForPip() ?? false;
            var startSessionGen = mainWindow?.CurrentSessionGenerationForPip() ?? 0;

            // With a live dispatcher the main window may refuse, and the user is notified; while
            // the dispatcher is shutting down the request ends silently; with no main window it
            // goes on.
            if (mainWindow != null && !mainWindow.Dispatcher.HasShutdownStarted)
            {
                if (!mainWindow.CanPresentVideoPip(hadAuthAtStart, startSessionGen))
                {
                    mainWindow.NotifyVideoPipBlocked();
                    return;
                }
            }
            else if (mainWindow?.Dispatcher.HasShutdownStarted == true)
            {
                return;
            }

            // Item fields are read here, so only plain strings reach the worker thread; an
            // out-of-range index leaves both null.
            var itemAtIndex = galleryItems != null && galleryIndex >= 0 && galleryIndex < galleryItems.Count
                ? galleryItems[galleryIndex]
                : null;
            var itemFileName = itemAtIndex?.FileName;
            var itemMediaUrl = itemAtIndex?.MediaUrl;

            // Decrypting or copying runs on the thread pool so it does not block the dispatcher. A
            // failed materialize gives an empty string, which the check rejects, so the result is
            // null.
            var resolvedPath = await Task.Run(() =>
            {
                var pathInner = videoFilePath;
                if (!string.IsNullOrWhiteSpace(pathInner) &&
                    media != null &&
                    MediaVaultCrypto.IsEncryptedVaultFile(pathInner))
                {
                    pathInner = media.MaterializeReadableOpenCopy(pathInner, itemFileName, itemMediaUrl) ?? string.Empty;
                }

                if (!IsSafePipVideoSource(pathInner, media))
                {
                    return null;
                }

                // The full, trimmed path is returned; the Loaded handler checks it once more
                // before playback.
                return Path.GetFullPath(pathInner.Trim());
            });

            AfterVaultMaterializeHookForTests?.Invoke();

            // Stops when a newer open or a close happened during the await, or when the path was
            // rejected.
            if (reqId != Volatile.Read(ref _openRequestSeq) || string.IsNullOrEmpty(resolvedPath))
            {
                return;
            }

            // Checked again because the session may have changed while the worker ran.
            if (mainWindow != null && !mainWindow.Dispatcher.HasShutdownStarted)
            {
                if (!mainWindow.CanPresentVideoPip(hadAuthAtStart, startSessionGen))
                {
                    mainWindow.NotifyVideoPipBlocked();
                    return;
                }
            }
            else if (mainWindow?.Dispatcher.HasShutdownStarted == true)
            {
                return;
            }

            // The sequence is not raised here, because this request is the newest one that is
            // still running.
            CloseActivePipCore(cancelPendingOpens: false);

            // The index is passed unclamped; the constructor clamps it against the copied list.
            var window = new VideoPipWindow(mainWindow, galleryItems ?? Array.Empty<DiscussMessageItem>(), galleryIndex, resolvedPath, media, api, resumeState);
            // Registered before Show, so the Closed handler, which clears the slot only when it
            // points at this window, always finds itself there, even when StartLoadedVideo closes
            // at once.
            _activePip = window;
            window.Show();
        }

        /// <summary>
        /// Applies capture protection to the current player if it is still open; with none open
        /// this does nothing.
        /// </summary>
        internal static void ApplyActivePipCaptureProtection(bool protect)
        {
            var pip = _activePip;
            if (pip != null && !pip._isClosed)
            {
                DiscussNotificationService.TrySetWindowCaptureProtection(pip, protect);
            }
        }

        /// <summary>
        /// Also raises the request counter, so opens still resolving in the background are dropped
        /// instead of showing after the close.
        /// </summary>
        public static void CloseActivePip()
        {
            CloseActivePipCore(cancelPendingOpens: true);
        }

        private static void CloseActivePipCore(bool cancelPendingOpens)
        {
            if (cancelPendingOpens)
            {
                Interlocked.Increment(ref _openRequestSeq);
            }

            // The slot is emptied before Close, so the Closed handler's ReferenceEquals check
            // finds nothing left to clear; exceptions from Close are ignored.
            var pip = _activePip;
            _activePip = null;
            if (pip == null)
            {
                return;
            }

            try
            {
                pip.Close();
            }
            catch { }
        }

        /// <summary>
        /// Picks the starting size from the item's video dimensions, then the poster's pixel size,
        /// and otherwise the 380 by 250 default the markup also uses.
        /// </summary>
        private void ApplyInitialAspectSize(DiscussMessageItem? item)
        {
            var vw = item?.VideoWidth ?? 0;
            var vh = item?.VideoHeight ?? 0;
            // Fall back to poster dimensions if item dims absent
            if (vw <= 0 || vh <= 0)
            {
                if (item?.ThumbnailSource != null)
                {
                    vw = item.ThumbnailSource.PixelWidth;
                    vh = item.ThumbnailSource.PixelHeight;
                }
            }

            if (vw > 0 && vh > 0)
            {
                ApplyAspectRatioSize(vw, vh);
            }
            else
            {
                Width = 380;
                Height = 250;
            }
        }

        /// <summary>Returns the monitor work area for the window's current position.</summary>
        private Rect GetCurrentWorkAreaDip()
        {
            return DiscussNotificationService.GetMonitorWorkAreaDip(this, IntPtr.Zero);
        }

        /// <summary>Clamps the window so it stays fully visible inside <paramref name="area"/> with an 8 DIP margin.</summary>
        private void ClampPositionToWorkArea(Rect area)
        {
            // Example: work area 0 to 1920 wide and Width 300 give Left clamped to 8 through 1612.
            // The Math.Max keeps the upper bound at or above the lower one when the window is
            // wider than the area, since Math.Clamp throws when min exceeds max.
            var minLeft = area.Left + 8;
            var minTop = area.Top + 8;
            var maxLeft = Math.Max(minLeft, area.Right - Width - 8);
            var maxTop = Math.Max(minTop, area.Bottom - Height - 8);
            Left = Math.Clamp(Left, minLeft, maxLeft);
            Top = Math.Clamp(Top, minTop, maxTop);
        }

        /// <summary>Resizes window to fit video aspect ratio, bounded by constraints.</summary>
        private void ApplyAspectRatioSize(double vw, double vh)
        {
            if (vw <= 0 || vh <= 0) return;
            // Sizes the video box, then adds 24 for the 12 px CardBorder margin on both sides.
            // Example: 1920x1080 gives ar 1.78, inner 410 x 230.6, window 434 x 254.6. Portrait
            // 1080x1920 gives ar 0.5625, inner 247.5 x 440, window 271.5 x 464. The inner bounds
            // reuse the window's MinWidth and MinHeight.
            var ar = vw / vh;
            double innerW, innerH;
            if (ar >= 1.0)
            {
                innerW = 410;
                innerH = Math.Clamp(innerW / ar, MinHeight, 420);
            }
            else
            {
                innerH = 440;
                innerW = Math.Clamp(innerH * ar, MinWidth, 380);
            }
            Width = Math.Clamp(innerW + 24, MinWidth, MaxWidth);
            Height = Math.Clamp(innerH + 24, MinHeight, MaxHeight);
        }

        /// <summary>
        /// Places the window on the main window's monitor, falling back to the system work area;
        /// any exception centers it instead.
        /// </summary>
        private void PositionOnWorkingArea()
        {
            try
            {
                // Default: bottom-right corner of the working area
                var workArea = SystemParameters.WorkArea;
                if (_mainWindow != null)
                {
                    var handle = new WindowInteropHelper(_mainWindow).Handle;
                    // A zero handle means the main window has no native window yet, so the primary
                    // screen is used.
                    var screen = handle != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(handle) : System.Windows.Forms.Screen.PrimaryScreen;
                    var source = PresentationSource.FromVisual(_mainWindow);
                    if (screen != null)
                    {
                        if (source?.CompositionTarget != null)
                        {
                            // Screen reports device pixels; TransformFromDevice turns them into
                            // WPF units, e.g. 1920 px wide becomes 1280 at 150% scaling.
                            var m = source.CompositionTarget.TransformFromDevice;
                            var wTopLeft = m.Transform(new Point(screen.WorkingArea.Left, screen.WorkingArea.Top));
                            var wBottomRight = m.Transform(new Point(screen.WorkingArea.Right, screen.WorkingArea.Bottom));
                            workArea = new Rect(wTopLeft, wBottomRight);
                        }
                    }
                }
                // The saved point is reused only if the window would lie within 40 units of the
                // work area on every side, then it is clamped to an 8-unit margin. Example: Right
                // 1280, Width 300, saved X 1000: 1300 is within 1320, and the clamp moves Left to
                // 972.
                if (_lastSavedTopLeft.HasValue &&
                    _lastSavedTopLeft.Value.X >= workArea.Left - 40 &&
                    _lastSavedTopLeft.Value.Y >= workArea.Top - 40 &&
                    _lastSavedTopLeft.Value.X + Width <= workArea.Right + 40 &&
                    _lastSavedTopLeft.Value.Y + Height <= workArea.Bottom + 40)
                {
                    Left = Math.Clamp(_lastSavedTopLeft.Value.X, workArea.Left + 8, Math.Max(workArea.Left + 8, workArea.Right - Width - 8));
                    Top = Math.Clamp(_lastSavedTopLeft.Value.Y, workArea.Top + 8, Math.Max(workArea.Top + 8, workArea.Bottom - Height - 8));
                    return;
                }

                // Default corner placement. Example: work area 0,0 to 1280,680 and a 434 x 254.6
                // window give Left 828 and Top 407.4.
                Left = Math.Max(workArea.Left + 12, workArea.Right - Width - 18);
                Top = Math.Max(workArea.Top + 12, workArea.Bottom - Height - 18);
            }
            catch { WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        }

        // ---- Loaded handler -----------------------------------------------

        private void StartLoadedVideo()
        {
            // Labels reflect the initial mute, speed and loop state first. The file is checked
            // again at load time; if it no longer passes, the window closes before any media is
            // opened.
            UpdateMuteUi();
            UpdateSpeedUi();
            UpdateLoopUi();
            if (!IsSafePipVideoSource(_videoFilePath, _media))
            {
                Close();
                return;
            }
            PipVideoElement.Source = new Uri(Path.GetFullPath(_videoFilePath), UriKind.Absolute);
            PipVideoElement.IsMuted = _isMuted;
            PipVideoElement.SpeedRatio = _speedRatio;
            PipVideoElement.Play();
            // Marked as playing right away; a later MediaFailed switches it back to paused.
            _isPlaying = true;
            UpdatePlayPauseUi();
            _progressTimer.Start();
        }

        // ---- MediaElement events ------------------------------------------

        private async void PipVideoElement_MediaOpened(object? sender, RoutedEventArgs e)
        {
            // Runs after each open of the source. Any exception is caught, so an error here does
            // not escape the async void handler.
            try
            {
                if (_isClosed) return;

                // Resolve rotation asynchronously from the source file
                if (!_rotationResolved)
                {
                    // Everything the rotation decision needs is captured before the await; only
                    // the metadata read of the file runs on the thread pool.
                    var openedPath = _videoFilePath;
                    var natW = PipVideoElement.NaturalVideoWidth;
                    var natH = PipVideoElement.NaturalVideoHeight;
                    var item = _galleryIndex >= 0 && _galleryIndex < _galleryItems.Count ? _galleryItems[_galleryIndex] : null;
                    var itemW = item?.VideoWidth ?? 0;
                    var itemH = item?.VideoHeight ?? 0;
                    var posterW = item?.ThumbnailSource?.PixelWidth ?? 0;
                    var posterH = item?.ThumbnailSource?.PixelHeight ?? 0;
                    var orientationInfo = await Task.Run(() => MediaOrientationHelper.ReadMp4VideoTrackInfo(openedPath));
                    // The window may have closed during the metadata read, and then nothing is
                    // touched.
                    if (_isClosed || !string.Equals(_videoFilePath, openedPath, StringComparison.Ordinal))
                    {
                        return;
                    }

                    // Combines the file metadata with the element's, the item's and the poster's
                    // dimensions to choose the displayed rotation.
                    _rotationDegrees = MediaOrientationHelper.ResolveRequiredVideoRotationDegrees(
                        orientationInfo,
                        natW,
                        natH,
                        itemW,
                        itemH,
                        posterW,
                        posterH);
                    _rotationResolved = true;
                    PipVideoRotate.Angle = _rotationDegrees;
                }

                // Re-apply aspect ratio now that we know video dimensions
                if (!_userResized && PipVideoElement.NaturalVideoWidth > 0 && PipVideoElement.NaturalVideoHeight > 0)
                {
                    var (dispW, dispH) = MediaOrientationHelper.GetEffectiveDisplayDimensions(
                        PipVideoElement.NaturalVideoWidth, PipVideoElement.NaturalVideoHeight, _rotationDegrees);
                    // Preserve bottom-right anchor: compute once before resize to avoid clamp feedback loop
                    var storedBottom = Top + Height;
                    var storedRight = Left + Width;
                    ApplyAspectRatioSize(dispW, dispH);
                    var workArea = GetCurrentWorkAreaDip();
                    // Right and bottom edges stay where they were, so the window grows up and left
                    // from its corner. Example: right 1262, bottom 662, new size 271.5 x 464 gives
                    // Left 990.5, Top 198, then the window is clamped onto the monitor.
                    Left = storedRight - Width;
                    Top = storedBottom - Height;
                    ClampPositionToWorkArea(workArea);
                }

                // Duration & seek slider
                var dur = PipVideoElement.NaturalDuration.HasTimeSpan ? PipVideoElement.NaturalDuration.TimeSpan : TimeSpan.Zero;
                if (dur > TimeSpan.Zero)
                {
                    // The slider works in seconds, and its maximum is at least 1 so the range
                    // never collapses to zero.
                    PipSeekSlider.Maximum = Math.Max(1, dur.TotalSeconds);
                }

                // Resume position
                if (_pendingSeekPosition.HasValue && _pendingSeekPosition.Value > TimeSpan.Zero)
                {
                    // A resume point past the end moves to 200 ms before the end, so the seek
                    // lands inside the media. Example: resume 95 s on a 90 s clip gives 89.8 s.
                    var target = dur > TimeSpan.Zero && _pendingSeekPosition.Value > dur
                        ? dur - TimeSpan.FromMilliseconds(200)
                        : _pendingSeekPosition.Value;
                    if (target < TimeSpan.Zero) target = TimeSpan.Zero;
                    PipVideoElement.Position = target;
                    // Setting Value here does not seek again, since ValueChanged seeks only while
                    // the mouse is pressed over the slider.
                    PipSeekSlider.Value = Math.Clamp(target.TotalSeconds, 0, PipSeekSlider.Maximum);
                    _pendingSeekPosition = null;
                }

                if (_pendingPauseAfterSeek)
                {
                    _pendingPauseAfterSeek = false;
                    // PauseVideo also stops the timer and shows the controls.
                    PauseVideo();
                }

                // The poster is hidden after the first open and stays hidden for the rest of the
                // window's life.
                PipPoster.Visibility = Visibility.Hidden;
                UpdateTimeLabel();
            }
            catch { }
        }

        private void PipVideoElement_MediaEnded(object? sender, RoutedEventArgs e)
        {
            // With loop on, playback rewinds and continues; otherwise it pauses and rewinds, so
            // the next Play starts at the beginning.
            if (_isLooping)
            {
                PipVideoElement.Position = TimeSpan.Zero;
                PipSeekSlider.Value = 0;
                PlayVideo();
                return;
            }
            PauseVideo();
            PipVideoElement.Position = TimeSpan.Zero;
            PipSeekSlider.Value = 0;
            UpdateTimeLabel();
        }

        private void PipVideoElement_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
        {
            // A failure only pauses; the poster, which is still visible, stays in place.
            PauseVideo();
        }

        // ---- Playback controls --------------------------------------------

        private void PlayVideo()
        {
            // Does nothing without a source, which is the case before Loaded and after close.
            if (PipVideoElement.Source == null) return;
            PipVideoElement.Play();
            _isPlaying = true;
            UpdatePlayPauseUi();
            _progressTimer.Start();
            // While playing, the controls hide unless the pointer is over the window.
            if (!IsMouseOver) SetControlsVisible(false);
        }

        private void PauseVideo()
        {
            // A pause error is ignored, and the state is still set to paused.
            try { PipVideoElement.Pause(); } catch { }
            _isPlaying = false;
            UpdatePlayPauseUi();
            _progressTimer.Stop();
            SetControlsVisible(true);
        }

        private void UpdatePlayPauseUi()
        {
            // The icon geometries are looked up by key in the loaded resources.
            PipPlayIcon.Data = (Geometry)FindResource(_isPlaying ? "GeoPipPause" : "GeoPipPlay");
        }

        private void UpdateMuteUi()
        {
            PipMuteIcon.Data = (Geometry)FindResource(_isMuted ? "GeoPipVolumeOff" : "GeoPipVolumeOn");
        }

        private void UpdateSpeedUi()
        {
            TxtPipSpeed.Text = MediaOverlayWindow.FormatVideoSpeedLabel(_speedRatio);
        }

        private void UpdateLoopUi()
        {
            TxtPipLoop.Text = _isLooping ? "Loop On" : "Loop";
            BtnPipLoop.Background = _isLooping ? LoopActiveBgBrush : LoopInactiveBgBrush;
        }

        private void ProgressTimer_Tick(object? sender, EventArgs e)
        {
            // Skipped while the thumb is being dragged, so it does not overwrite the user's
            // position, and while paused.
            if (_isSeeking || !_isPlaying) return;
            UpdateTimeLabel();
            if (PipVideoElement.NaturalDuration.HasTimeSpan)
            {
                // The slider maximum is refreshed from the duration (at least 1 s) and the
                // position is clamped into it.
                var dur = Math.Max(1, PipVideoElement.NaturalDuration.TimeSpan.TotalSeconds);
                PipSeekSlider.Maximum = dur;
                PipSeekSlider.Value = Math.Clamp(PipVideoElement.Position.TotalSeconds, 0, dur);
            }
        }

        private void UpdateTimeLabel()
        {
            var current = PipVideoElement.Position;
            var dur = PipVideoElement.NaturalDuration.HasTimeSpan ? PipVideoElement.NaturalDuration.TimeSpan : TimeSpan.Zero;
            TxtPipTime.Text = FormatTime(current) + " / " + FormatTime(dur);
        }

        // ---- Seek ----------------------------------------------------------

        private void PipSeekSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isSeeking = true;
        }

        private void PipSeekSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isSeeking = false;
            SeekToSlider();
        }

        private void PipSeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Reacts only to user input: a thumb drag, or a press on the track, which jumps the
            // thumb because IsMoveToPointEnabled is set. During a drag only the label is updated
            // and DragCompleted does the seek; a track press seeks right away.
            if (_isSeeking || (Mouse.LeftButton == MouseButtonState.Pressed && PipSeekSlider.IsMouseOver))
            {
                var dur = PipVideoElement.NaturalDuration.HasTimeSpan ? PipVideoElement.NaturalDuration.TimeSpan : TimeSpan.Zero;
                TxtPipTime.Text = FormatTime(TimeSpan.FromSeconds(PipSeekSlider.Value)) + " / " + FormatTime(dur);
                if (!_isSeeking) SeekToSlider();
            }
        }

        private void SeekToSlider()
        {
            // Negative slider values seek to zero; errors from setting Position are ignored.
            try { PipVideoElement.Position = TimeSpan.FromSeconds(Math.Max(0, PipSeekSlider.Value)); } catch { }
        }

        // ---- Window interaction --------------------------------------------

        private void DragSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click opens the full viewer instead of dragging; the first click of it has
            // already toggled playback, so that toggle is undone before the state is passed on.
            if (e.ClickCount == 2) { _isPlaying = !_isPlaying; ExpandBackToOverlay(); return; }

            _mousePressedOnVideo = true;
            _mouseDownScreen = PointToScreen(e.GetPosition(this));
            // DragMove returns once the button is released. If the pointer then lies within 3 px
            // of the press on both axes, the press counts as a click and toggles playback.
            // Example: press at (500,300), end at (502,301) toggles; end at (510,300) does not.
            try { DragMove(); } catch { }
            // DragMove is blocking; by the time it returns, check if already handled
            if (_mousePressedOnVideo)
            {
                _mousePressedOnVideo = false;
                // Treat as click — toggle play/pause
                var mouseUp = PointToScreen(Mouse.GetPosition(this));
                if (Math.Abs(mouseUp.X - _mouseDownScreen.X) <= 3 && Math.Abs(mouseUp.Y - _mouseDownScreen.Y) <= 3)
                {
                    if (_isPlaying) PauseVideo(); else PlayVideo();
                }
            }
        }

        private void DragSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _mousePressedOnVideo = false;
        }

        private void ResizeCorner_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The thumb's Tag holds the corner letters; moving the left or top edge shifts the
            // origin by the size change, so the opposite edge stays put.
            if (sender is not System.Windows.Controls.Primitives.Thumb corner)
                return;
            if (corner.Tag is not string tag)
                return;

            // From here on, automatic aspect resizing is skipped.
            _userResized = true;
            var dh = e.HorizontalChange;
            var dv = e.VerticalChange;

            // Compute new width from horizontal drag
            if (tag.Contains('L'))
            {
                // Example: Width 300 dragged 20 left gives newW 320, dw -20, Left moves 20 left.
                // At Width 450 a drag of 30 left is capped at MaxWidth 460, so Left moves only 10
                // and the right edge holds.
                var newW = Math.Clamp(Width - dh, MinWidth, MaxWidth);
                var dw = Width - newW;
                Left += dw;
                Width = newW;
            }
            else if (tag.Contains('R'))
            {
                Width = Math.Clamp(Width + dh, MinWidth, MaxWidth);
            }

            // Compute new height from vertical drag
            if (tag.Contains('T'))
            {
                var newH = Math.Clamp(Height - dv, MinHeight, MaxHeight);
                var heightChange = Height - newH;
                Top += heightChange;
                Height = newH;
            }
            else if (tag.Contains('B'))
            {
                Height = Math.Clamp(Height + dv, MinHeight, MaxHeight);
            }
        }

        // ---- Button handlers -----------------------------------------------

        private void BtnPipPlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_isPlaying) PauseVideo(); else PlayVideo();
        }

        private void BtnPipMute_Click(object sender, RoutedEventArgs e)
        {
            _isMuted = !_isMuted;
            PipVideoElement.IsMuted = _isMuted;
            UpdateMuteUi();
        }

        private void BtnPipSpeed_Click(object sender, RoutedEventArgs e)
        {
            // Cycle: 0.5 -> 1.0 -> 1.5 -> 2.0 -> 0.5
            var next = _speedRatio < 0.45 ? 0.5 : (_speedRatio < 0.95 ? 1.0 : (_speedRatio < 1.45 ? 1.5 : (_speedRatio < 1.95 ? 2.0 : 0.5)));
            _speedRatio = next;
            PipVideoElement.SpeedRatio = _speedRatio;
            UpdateSpeedUi();
        }

        private void BtnPipLoop_Click(object sender, RoutedEventArgs e)
        {
            // The flag is read only in MediaEnded.
            _isLooping = !_isLooping;
            UpdateLoopUi();
        }

        private void BtnPipExpand_Click(object sender, RoutedEventArgs e)
        {
            ExpandBackToOverlay();
        }

        private void BtnPipClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExpandBackToOverlay()
        {
            // State is copied into locals before Close, because the Closed handler stops and
            // detaches the media. A failed Position read leaves zero, and rotation is passed only
            // once resolved, otherwise null.
            TimeSpan currentPosition = TimeSpan.Zero;
            try { currentPosition = PipVideoElement.Position; } catch { }
            var wasPlaying = _isPlaying;
            var isMuted = _isMuted;
            var speed = _speedRatio;
            var isLooping = _isLooping;
            var resumeState = new VideoPlaybackResumeState(
                currentPosition,
                wasPlaying,
                isMuted,
                speed,
                isLooping,
                _rotationResolved ? _rotationDegrees : (int?)null);

            var galleryItems = _galleryItems;
            var galleryIndex = _galleryIndex;
            var mainWindow = _mainWindow;
            // The player is closed first and the full viewer is opened only when there is a main
            // window; without one, expand just closes.
            Close();

            if (mainWindow != null)
            {
                mainWindow.OpenMediaOverlayFromPip(galleryItems, galleryIndex, resumeState);
            }
        }

        // ---- Keyboard shortcuts --------------------------------------------

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase, so keys act before focused buttons or the slider
            // receive them; for example Space does not also press a focused button.
            switch (e.Key)
            {
                case Key.Escape:
                    Close(); e.Handled = true; break;
                case Key.Space:
                    if (_isPlaying) PauseVideo(); else PlayVideo();
                    e.Handled = true; break;
                case Key.M:
                    // Reuses the mute button handler so state, element and icon stay in step.
                    BtnPipMute_Click(this, new RoutedEventArgs());
                    e.Handled = true; break;
                case Key.P: case Key.Enter:
                    ExpandBackToOverlay();
                    e.Handled = true; break;
                case Key.R:
                    // Rotate display 90° CW (cycles 0, 90, 180, 270)
                    _rotationDegrees = (_rotationDegrees + 90) % 360;
                    // Marked resolved so a later MediaOpened keeps the manual angle and expand
                    // passes it on; the resize below works as in MediaOpened.
                    _rotationResolved = true;
                    PipVideoRotate.Angle = _rotationDegrees;
                    // Re-apply aspect size using rotated dimensions, preserving bottom-right anchor
                    if (!_userResized && PipVideoElement.NaturalVideoWidth > 0 && PipVideoElement.NaturalVideoHeight > 0)
                    {
                        var (dispW, dispH) = MediaOrientationHelper.GetEffectiveDisplayDimensions(
                            PipVideoElement.NaturalVideoWidth, PipVideoElement.NaturalVideoHeight, _rotationDegrees);
                        // Preserve bottom-right anchor: compute once before resize to avoid clamp feedback loop
                        var storedBottom = Top + Height;
                        var storedRight = Left + Width;
                        ApplyAspectRatioSize(dispW, dispH);
                        var workArea = GetCurrentWorkAreaDip();
                        Left = storedRight - Width;
                        Top = storedBottom - Height;
                        ClampPositionToWorkArea(workArea);
                    }
                    e.Handled = true; break;
            }
        }

        // ---- Controls visibility & animation ------------------------------

        private static DoubleAnimation CreateFrozenFadeAnimation(double to, int durationMs)
        {
            // HoldEnd keeps the final opacity once the animation finishes; freezing lets the
            // static instances be shared.
            var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(durationMs))
            {
                FillBehavior = FillBehavior.HoldEnd
            };
            anim.Freeze();
            return anim;
        }

        private void SetControlsVisible(bool visible)
        {
            // Returns when nothing changes, so an animation in progress is not restarted.
            if (_controlsVisible == visible) return;
            _controlsVisible = visible;
            if (!DiscussMotionHelper.ShouldAnimate())
            {
                // The running animation is removed first, because a HoldEnd animation would
                // otherwise keep overriding the local Opacity value.
                PipControlsOverlay.BeginAnimation(OpacityProperty, null);
                PipControlsOverlay.Opacity = visible ? 1.0 : 0.0;
            }
            else
            {
                PipControlsOverlay.BeginAnimation(OpacityProperty, visible ? PipControlsFadeInAnimation : PipControlsFadeOutAnimation);
            }
            // Hidden controls also stop taking clicks, so clicks reach the drag surface that lies
            // beneath the overlay.
            PipControlsOverlay.IsHitTestVisible = visible;
        }

        private void Window_MouseEnter(object sender, MouseEventArgs e) => SetControlsVisible(true);
        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving hides the controls only during playback; while paused they stay visible.
            if (_isPlaying) SetControlsVisible(false);
        }

        // ---- Static helpers ------------------------------------------------

        private static string FormatTime(TimeSpan ts)
        {
            // Example: 65 s gives "1:05"; 3725 s gives "1:02:05".
            if (ts.TotalHours >= 1)
                return ts.ToString(@"h\:mm\:ss");
            return ts.ToString(@"m\:ss");
        }
    }
}
