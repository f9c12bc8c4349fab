/*
 * Drives a modal webcam recorder: opening starts an asynchronous camera setup that picks the first
 * video device, streams BGRA frames into a WriteableBitmap for the live preview, and then enables
 * the record button. Recording writes an HD720p MP4 into a temp folder, and stopping switches the
 * view to a looping MediaElement replay with Retake and Send. Every open increments
 * _openGeneration and every close copies that number into _closeRequestedGeneration, so an awaited
 * WinRT step from a superseded session checks IsOpenGenerationActive and quits instead of touching
 * UI or storing resources. Closes chain through _activeCleanupTask, and an open waits on it before
 * claiming the camera. Preview frames arrive off the UI thread and reach the dispatcher one at a
 * time through the _isBlittingPreview flag and two alternating byte buffers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EVTAREL.Discuss.Services;
using Windows.Media.Capture;

namespace EVTAREL.Discuss.Controls.Overlays
{
    public partial class VideoRecorderOverlayControl : UserControl
    {
        /// <summary>
        /// Reads the open counter with a barrier so a caller sees the latest increment made by
        /// OpenAndInitialize.
        /// </summary>
        internal int CurrentOpenGenerationForTests => Volatile.Read(ref _openGeneration);

        /// <summary>
        /// Zero means the control was never opened, so a generation must be positive, be the newest
        /// open, have no close requested at or after it, and no close cleanup may be running.
        /// Example: after two opens and one close both counters are 2, so generation 2 is inactive;
        /// a third open makes 3 active while 2 stays inactive.
        /// </summary>
        internal bool IsOpenGenerationActive(int openGen)
        {
            return openGen > 0
                && openGen == Volatile.Read(ref _openGeneration)
                && Volatile.Read(ref _closeRequestedGeneration) < openGen
                && !_isClosingCleanupInProgress;
        }

        /// <summary>
        /// The given task becomes the one the next open awaits before initializing and the one the
        /// next close chains after.
        /// </summary>
        internal void SetPendingCleanupTaskForTests(Task pendingCleanup)
        {
            _activeCleanupTask = pendingCleanup;
        }

        /// <summary>
        /// Stored only when initialization finishes for a still-active generation; the close
        /// cleanup nulls it before disposing it.
        /// </summary>
        private MediaCapture? _capture;
        /// <summary>
        /// Stays null when the capture has no color frame source; recording still works then, but
        /// no live preview is drawn.
        /// </summary>
        private Windows.Media.Capture.Frames.MediaFrameReader? _previewReader;
        /// <summary>
        /// Recreated on the UI thread whenever the frame size changes; Bgr32 takes the same four
        /// bytes per pixel as the Bgra8 frames, with the alpha byte ignored.
        /// </summary>
        private WriteableBitmap? _previewBitmap;
        /// <summary>
        /// The two buffers alternate per frame; each one grows to fit the current frame and is
        /// reused while it is large enough.
        /// </summary>
        private byte[]? _previewBufA;
        private byte[]? _previewBufB;
        /// <summary>
        /// Holds 0 or 1 and is flipped before each copy to choose which buffer receives the frame.
        /// </summary>
        private int _previewBufToggle;
        /// <summary>
        /// Set to 1 while a frame is copied or waits on the dispatcher; frames that arrive in the
        /// meantime are dropped, not queued.
        /// </summary>
        private int _isBlittingPreview;
        private readonly DispatcherTimer _recTimer;
        /// <summary>
        /// Set when a recording starts; the timer subtracts it from the current UTC time to get the
        /// elapsed time.
        /// </summary>
        private DateTime _recordStartedUtc;
        /// <summary>
        /// True only between a successful start and the next stop; the close cleanup stops the
        /// recording only while this is set.
        /// </summary>
        private bool _isRecording;
        /// <summary>
        /// True while a stopped take is on disk and showing in the replay; it also makes the frame
        /// callback skip preview frames.
        /// </summary>
        private bool _hasRecordedFile;
        /// <summary>
        /// Cleared by Send, so the close cleanup does not delete a file that was handed to a
        /// VideoConfirmed handler.
        /// </summary>
        private string? _tempVideoPath;
        /// <summary>
        /// Replaced on each initialization; cancelling it stops frame handling and marks that
        /// session's pending work as abandoned.
        /// </summary>
        private CancellationTokenSource? _lifetimeCts;
        /// <summary>
        /// Holds the newest close task, or a chain of close tasks, so that a later open can wait
        /// for the camera to be released.
        /// </summary>
        private Task? _activeCleanupTask;
        private int _openGeneration;
        private int _closeRequestedGeneration;
        /// <summary>
        /// True while RunCloseAndCleanupCoreAsync runs; it makes every generation inactive and
        /// makes a nested close return at once.
        /// </summary>
        private bool _isClosingCleanupInProgress;

        /// <summary>
        /// Set only by Send.
        /// </summary>
        public string? RecordedVideoPath { get; private set; }
        public bool WasConfirmed { get; private set; }
        /// <summary>
        /// A stopped take that has not been sent; this is what makes a close request show the
        /// discard prompt first.
        /// </summary>
        internal bool HasPendingRecordedTake => _hasRecordedFile && !WasConfirmed;

        /// <summary>
        /// Only raised by the control; hiding the overlay and releasing the camera happen in
        /// CloseAndCleanupAsync.
        /// </summary>
        public event Action? CloseRequested;
        public event Action<string>? VideoConfirmed;

        /// <summary>
        /// The constructor creates the elapsed-time timer and ties the close cleanup to unloading.
        /// </summary>
        public VideoRecorderOverlayControl()
        {
            InitializeComponent();
            // Bound to this control's Dispatcher, so ticks run on the UI thread and may touch
            // controls.
            _recTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
            _recTimer.Tick += (_, _) =>
            {
                // Example: at 125.4 s TotalMinutes is 2.09 and Seconds is 5, so the badge shows
                // "02:05". With the 250 ms interval, the stop below fires within about a quarter
                // second after two minutes.
                var elapsed = DateTime.UtcNow - _recordStartedUtc;
                TxtRecElapsed.Text = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
                // The stop clears _isRecording and stops the timer before awaiting, so later ticks
                // do not start a second stop.
                if (elapsed.TotalSeconds >= 120d && _isRecording)
                    _ = StopRecordingSafelyAsync();
            };
            // Removing the control from the tree runs the full close, so the camera is released
            // even when no close was requested.
            Unloaded += (_, _) => _ = CloseAndCleanupAsync();
        }

        /// <summary>
        /// Opens the overlay, bumps the open generation, and starts the WinRT preview pipeline asynchronously
        /// (never blocks UI). Any prior open (even one still in progress) is invalidated so its late work
        /// can no longer mutate UI.
        /// </summary>
        internal void OpenAndInitialize()
        {
            // Incrementing first means any awaited step of an earlier open now sees a newer number
            // and abandons.
            int openGen = Interlocked.Increment(ref _openGeneration);
            // Clears a flag that an earlier session may have left set, so the first frame of this
            // session is accepted.
            Interlocked.Exchange(ref _isBlittingPreview, 0);
            DiscussMotionHelper.ResetMotionState(VideoRecorderCard, VideoRecorderOverlay);
            // Resets all take state, so a new session never starts with the previous take or its
            // file path.
            _isRecording = false;
            _hasRecordedFile = false;
            WasConfirmed = false;
            RecordedVideoPath = null;
            _tempVideoPath = null;
            BadgeRecTimer.Visibility = Visibility.Collapsed;
            PnlDiscardTakeConfirm.Visibility = Visibility.Collapsed;
            BtnRetake.Visibility = Visibility.Collapsed;
            BtnSendRecorded.Visibility = Visibility.Collapsed;
            BtnRecordToggle.Visibility = Visibility.Visible;
            // Record stays disabled until InitializeCameraAsync succeeds for this generation.
            BtnRecordToggle.IsEnabled = false;
            BtnRecordToggle.Content = "● Start Recording";
            PlaybackPreview.Visibility = Visibility.Collapsed;
            ImgCameraPreview.Visibility = Visibility.Visible;
            TxtStatusNotice.Text = "Initializing camera preview...";
            PnlStatusNotice.Visibility = Visibility.Visible;
            VideoRecorderOverlay.Visibility = Visibility.Visible;
            DiscussMotionHelper.AnimateModalOpen(VideoRecorderCard, VideoRecorderOverlay, 8d);
            // Started without awaiting so the UI stays responsive; the wrapper logs any exception.
            _ = RunInitializeCameraSafelyAsync(openGen);
        }

        private async Task RunInitializeCameraSafelyAsync(int openGen)
        {
            try
            {
                // Let a still-running close of a prior session finish before this open claims the camera.
                var pendingCleanup = _activeCleanupTask;
                // Waits for the earlier close to dispose its capture, since the new one asks for
                // exclusive control of the device.
                if (pendingCleanup != null && !pendingCleanup.IsCompleted)
                {
                    // A failed cleanup must not block the new open, so its exception is dropped.
                    try { await pendingCleanup; } catch { }
                }
                // Checked after the await because a close or a newer open may have happened while
                // the cleanup ran.
                if (!IsOpenGenerationActive(openGen))
                    return;
                // Cancels the token of an earlier session so its frame callbacks stop, then gives
                // this session a fresh token.
                try { _lifetimeCts?.Cancel(); } catch { }
                try { _lifetimeCts?.Dispose(); } catch { }
                var cts = new CancellationTokenSource();
                _lifetimeCts = cts;
                await InitializeCameraAsync(cts, openGen);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(VideoRecorderOverlayControl), nameof(RunInitializeCameraSafelyAsync), ex);
            }
        }

        /// <summary>
        /// Lets the timer and the click handler start a stop without awaiting it, while still
        /// logging any exception.
        /// </summary>
        private async Task StopRecordingSafelyAsync()
        {
            try
            {
                await StopRecordingInternalAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(VideoRecorderOverlayControl), nameof(StopRecordingSafelyAsync), ex);
            }
        }

        /// <summary>
        /// Every await is followed by IsInitAbandoned; an abandoned session disposes whatever it
        /// created and leaves the fields and UI alone.
        /// </summary>
        private async Task InitializeCameraAsync(CancellationTokenSource cts, int openGen)
        {
            if (cts == null)
                return;
            var ct = cts.Token;

            // Combines this session's token with the generation check, so both a close and a newer
            // open stop initialization.
            bool IsInitAbandoned() => ct.IsCancellationRequested || !IsOpenGenerationActive(openGen);

            try
            {
                var devices = await Windows.Devices.Enumeration.DeviceInformation
                    .FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture)
                    .AsTask();
                if (IsInitAbandoned())
                    return;

                // With no device, the message stays up and record stays disabled; nothing has been
                // created yet that needs disposing.
                if (devices == null || devices.Count == 0)
                {
                    TxtStatusNotice.Text = "No webcam detected. Please connect a camera and try again.";
                    PnlStatusNotice.Visibility = Visibility.Visible;
                    BtnRecordToggle.IsEnabled = false;
                    return;
                }

                // CPU memory makes frames arrive as SoftwareBitmaps that CopyToBuffer can read;
                // exclusive control lets the format be set.
                var settings = new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = devices[0].Id,
                    StreamingCaptureMode = StreamingCaptureMode.AudioAndVideo,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl
                };

                var capture = new MediaCapture();
                var initialized = false;

                try
                {
                    // If audio plus video fails, the code below retries with video only; a second
                    // failure goes to the outer catch.
                    await capture.InitializeAsync(settings).AsTask();
                    initialized = true;
                }
                catch
                {
                    // fallback below
                }

                if (!initialized)
                {
                    // The failed instance is disposed before the retry so it does not hold the
                    // device.
                    capture.Dispose();
                    if (IsInitAbandoned())
                        return;
                    settings.StreamingCaptureMode = StreamingCaptureMode.Video;
                    capture = new MediaCapture();
                    try { await capture.InitializeAsync(settings).AsTask(); }
                    catch { capture.Dispose(); throw; }
                }

                // Until it is stored in _capture, only this method owns the capture, so it must
                // dispose it when abandoned.
                if (IsInitAbandoned())
                {
                    capture.Dispose();
                    return;
                }

                _capture = capture;

                var sources = _capture.FrameSources.Values;
                // Takes the first color source; infrared or depth sources are never used for the
                // preview.
                var source = sources.FirstOrDefault(s => s.Info.SourceKind == Windows.Media.Capture.Frames.MediaFrameSourceKind.Color);

                if (source != null)
                {
                    // Chooses the tallest, then widest, format within 1280x720, with ties going to
                    // the frame rate closest to 30. Example: 1280x720 at 30 and at 60 fps both
                    // qualify; 30 fps has distance 0 and wins, while 1920x1080 is excluded. A zero
                    // denominator sorts last with 999.
                    var bestFormat = source.SupportedFormats
                        .Where(f => f?.VideoFormat != null && 
                                    f.VideoFormat.Width > 0 && f.VideoFormat.Height > 0 &&
                                    f.VideoFormat.Width <= 1280u && f.VideoFormat.Height <= 720u)
                        .OrderByDescending(f => f.VideoFormat.Height)
                        .ThenByDescending(f => f.VideoFormat.Width)
                        .ThenBy(f => f.FrameRate.Denominator > 0 ? 
                                   Math.Abs(((double)f.FrameRate.Numerator / f.FrameRate.Denominator) - 30.0) : 999)
                        .FirstOrDefault();

                    if (bestFormat == null)
                    {
                        // When no format fits within 1280x720, the smallest area is taken instead,
                        // to keep the copy per frame small.
                        bestFormat = source.SupportedFormats
                            .Where(f => f?.VideoFormat != null && f.VideoFormat.Width > 0 && f.VideoFormat.Height > 0)
                            .OrderBy(f => (long)f.VideoFormat.Width * f.VideoFormat.Height)
                            .FirstOrDefault();
                    }

                    if (bestFormat != null)
                    {
                        try
                        {
                            // A failed SetFormatAsync is ignored, and the reader uses the source's
                            // current format.
                            await source.SetFormatAsync(bestFormat).AsTask();
                        }
                        catch { }

                        if (IsInitAbandoned())
                            return;
                    }

                    // Asks for Bgra8 frames; the callback still converts any other pixel format
                    // that arrives.
                    var reader = await capture.CreateFrameReaderAsync(source, Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8)
                                        .AsTask();
                    if (IsInitAbandoned())
                    {
                        reader.Dispose();
                        return;
                    }
                    // Realtime mode lets the reader drop older frames, so the preview shows the
                    // newest frame rather than a backlog.
                    reader.AcquisitionMode = Windows.Media.Capture.Frames.MediaFrameReaderAcquisitionMode.Realtime;
                    reader.FrameArrived += PreviewReader_FrameArrived;
                    try { await reader.StartAsync().AsTask(); }
                    catch { reader.FrameArrived -= PreviewReader_FrameArrived; reader.Dispose(); throw; }

                    // If the session ended while the reader was starting, it is unsubscribed and
                    // stopped before disposal.
                    if (IsInitAbandoned())
                    {
                        reader.FrameArrived -= PreviewReader_FrameArrived;
                        try { await reader.StopAsync().AsTask(); } catch { }
                        reader.Dispose();
                        return;
                    }

                    // Stored only after it started for a still-active session, so the close
                    // cleanup sees only a running reader.
                    _previewReader = reader;
                }

                // Also reached when there is no color source, so recording is enabled without a
                // live preview.
                PnlStatusNotice.Visibility = Visibility.Collapsed;
                BtnRecordToggle.IsEnabled = true;
                BtnRecordToggle.Content = "● Start Recording";
            }
            catch (Exception ex)
            {
                // An abandoned session drops its error silently so that it does not overwrite the
                // UI of the next session.
                if (IsInitAbandoned())
                    return;
                TxtStatusNotice.Text = "Camera unavailable: " + ex.Message;
                PnlStatusNotice.Visibility = Visibility.Visible;
                BtnRecordToggle.IsEnabled = false;
            }
        }

        /// <summary>
        /// Called on a WinRT thread-pool thread ⇒ never touches UI directly.
        /// Bails out fast once the session is over or a take has been recorded.
        /// </summary>
        private void PreviewReader_FrameArrived(Windows.Media.Capture.Frames.MediaFrameReader sender, Windows.Media.Capture.Frames.MediaFrameArrivedEventArgs args)
        {
            // The token is read once so the checks below and the UI lambda test one consistent
            // value.
            var cts = _lifetimeCts;
            // Skips frames while a take is being replayed or after the session has ended.
            if (_hasRecordedFile || cts == null || cts.IsCancellationRequested)
                return;

            // Only the caller that turns the flag from 0 to 1 goes on; all others return at once.
            if (Interlocked.CompareExchange(ref _isBlittingPreview, 1, 0) != 0)
                return;

            // After the lambda is queued, that lambda owns resetting the flag; until then the
            // finally block below does it.
            bool handedOffToUi = false;
            Windows.Graphics.Imaging.SoftwareBitmap? frameBitmap = null;
            Windows.Graphics.Imaging.SoftwareBitmap? converted = null;

            try
            {
                // TryAcquireLatestFrame may return no frame, and the null checks then end the
                // callback quietly.
                using var frameRef = sender.TryAcquireLatestFrame();
                frameBitmap = frameRef?.VideoMediaFrame?.SoftwareBitmap;
                if (frameBitmap == null)
                    return;

                var bitmap = frameBitmap;
                if (bitmap.BitmapPixelFormat != Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8)
                {
                    // The converted copy has its own lifetime and is disposed in the finally
                    // block.
                    converted = Windows.Graphics.Imaging.SoftwareBitmap.Convert(bitmap, Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore);
                    bitmap = converted;
                }

                int w = bitmap.PixelWidth;
                int h = bitmap.PixelHeight;
                if (w <= 0 || h <= 0)
                    return;

                // Example: 1280x720 gives 1280 × 720 × 4 = 3,686,400 bytes.
                int requiredSize = w * h * 4;
                _previewBufToggle = 1 - _previewBufToggle;
                var activeBuf = _previewBufToggle == 0 ? _previewBufA : _previewBufB;

                // A buffer is reallocated only when it is too small, so a smaller frame reuses a
                // larger buffer.
                if (activeBuf == null || activeBuf.Length < requiredSize)
                {
                    activeBuf = new byte[requiredSize];
                    if (_previewBufToggle == 0) _previewBufA = activeBuf;
                    else _previewBufB = activeBuf;
                }

                // AsBuffer with explicit length honours the requiredSize (cached buffer may be larger).
                bitmap.CopyToBuffer(activeBuf.AsBuffer(0, requiredSize));
                handedOffToUi = true;

                // Runs at Loaded priority with w, h and activeBuf captured, so the UI writes
                // exactly this frame's bytes with a stride of w × 4. Its finally block resets the
                // flag whatever happens, so the next frame is accepted.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
                {
                    try
                    {
                        // Checked again on the UI thread, since a take or a close can happen
                        // between queueing and running.
                        if (_hasRecordedFile || _lifetimeCts == null || _lifetimeCts.IsCancellationRequested)
                            return;
                        if (_previewBitmap == null || _previewBitmap.PixelWidth != w || _previewBitmap.PixelHeight != h)
                        {
                            // 96 DPI in both directions gives the bitmap the same size in
                            // device-independent units as in pixels.
                            _previewBitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                            ImgCameraPreview.Source = _previewBitmap;
                        }
                        _previewBitmap.WritePixels(new Int32Rect(0, 0, w, h), activeBuf, w * 4, 0);
                    }
                    catch { /* fail soft */ }
                    finally { Interlocked.Exchange(ref _isBlittingPreview, 0); }
                }));
            }
            catch { /* fail soft on WinRT */ }
            finally
            {
                // Resets the flag on every path that returned or threw before the hand-off.
                if (!handedOffToUi)
                    Interlocked.Exchange(ref _isBlittingPreview, 0);
                // Both bitmaps can go, because their pixels were already copied into the managed
                // buffer.
                converted?.Dispose();
                frameBitmap?.Dispose();
            }
        }

        /// <summary>
        /// The first click starts a recording and the second stops it; which path runs depends on
        /// _isRecording.
        /// </summary>
        private async void BtnRecordToggle_Click(object sender, RoutedEventArgs e)
        {
            // This snapshot is compared with _capture after each await to see whether the close
            // cleanup replaced it.
            var capture = this._capture;
            if (capture == null)
                return;

            if (!_isRecording)
            {
                // The generation and token are captured before any await, so later checks test the
                // session that was clicked.
                var openGen = Volatile.Read(ref _openGeneration);
                var cts = _lifetimeCts;
                string? targetTempPath = null;
                try
                {
                    // Disabled so that a second click cannot start another recording while this
                    // one is still starting.
                    BtnRecordToggle.IsEnabled = false;
                    var targetDir = Path.Combine(Path.GetTempPath(), "EVTAREL_VideoCapture");
                    Directory.CreateDirectory(targetDir);
                    
                    // The name uses Unix milliseconds; a clash with an existing file replaces that
                    // file.
                    var fileName = $"evtarel_video_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.mp4";
                    targetTempPath = Path.Combine(targetDir, fileName);
                    
                    var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(targetDir).AsTask();
                    // Each await is followed by the abandon check; nothing exists yet to clean up
                    // at this point.
                    if (AbandonClosingRecordToggle(capture, openGen, cts))
                        return;
                    var storageFile = await folder.CreateFileAsync(fileName, Windows.Storage.CreationCollisionOption.ReplaceExisting).AsTask();
                    if (AbandonClosingRecordToggle(capture, openGen, cts))
                    {
                        // The created file is no longer needed, so it is deleted in the
                        // background.
                        ScheduleDeleteTempVideoFile(targetTempPath);
                        return;
                    }

                    var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.HD720p);

                    await capture.StartRecordToStorageFileAsync(profile, storageFile).AsTask();
                    if (AbandonClosingRecordToggle(capture, openGen, cts))
                    {
                        // Recording started but the session is gone; the close cleanup only stops
                        // while _isRecording is set, so this path stops the recording itself, then
                        // deletes the file.
                        try { await capture.StopRecordAsync().AsTask(); } catch { }
                        ScheduleDeleteTempVideoFile(targetTempPath);
                        return;
                    }

                    // The session is marked as recording only after every await has passed for the
                    // active session.
                    _tempVideoPath = targetTempPath;
                    _isRecording = true;
                    _recordStartedUtc = DateTime.UtcNow;
                    PnlStatusNotice.Visibility = Visibility.Collapsed;
                    PnlDiscardTakeConfirm.Visibility = Visibility.Collapsed;
                    TxtRecElapsed.Text = "00:00";
                    BadgeRecTimer.Visibility = Visibility.Visible;
                    BtnRecordToggle.Content = "■ Stop Recording";
                    BtnRecordToggle.IsEnabled = true;
                    _recTimer.Start();
                }
                catch (Exception ex)
                {
                    // An error in an abandoned session only removes any partial file and leaves
                    // the UI untouched.
                    if (AbandonClosingRecordToggle(capture, openGen, cts))
                    {
                        ScheduleDeleteTempVideoFile(targetTempPath);
                        return;
                    }
                    TxtStatusNotice.Text = "Could not start recording: " + ex.Message;
                    PnlStatusNotice.Visibility = Visibility.Visible;
                    // Record is enabled again so the user can retry.
                    BtnRecordToggle.IsEnabled = true;
                }
            }
            else
            {
                await StopRecordingSafelyAsync().ConfigureAwait(false);
            }
        }

        /// <summary>True when this click belongs to a closed/aborted overlay session.</summary>
        private bool AbandonClosingRecordToggle(MediaCapture attemptedCapture, int openGen, CancellationTokenSource? cts) =>
            !IsOpenGenerationActive(openGen) ||
            cts == null ||
            cts.IsCancellationRequested ||
            !ReferenceEquals(_capture, attemptedCapture);

        /// <summary>
        /// Deletes on a thread-pool thread without awaiting; blank paths, missing files and errors
        /// are all ignored.
        /// </summary>
        private static void ScheduleDeleteTempVideoFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            _ = Task.Run(() =>
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Only the first call stops a recording; the timer and a click can both reach it.
        /// </summary>
        private async Task StopRecordingInternalAsync()
        {
            if (_capture == null || !_isRecording)
                return;

            // Cleared before the await so that a concurrent call returns at the guard above.
            _isRecording = false;
            _recTimer.Stop();
            BadgeRecTimer.Visibility = Visibility.Collapsed;
            BtnRecordToggle.IsEnabled = false;

            try
            {
                await _capture.StopRecordAsync().AsTask();
                // If a close began during the stop, the close cleanup owns the UI and this method
                // leaves it alone.
                if (_lifetimeCts?.IsCancellationRequested == true || _isClosingCleanupInProgress)
                    return;

                // The view switches to replay only when the file exists; otherwise the code below
                // resets the record button.
                if (!string.IsNullOrWhiteSpace(_tempVideoPath) && File.Exists(_tempVideoPath))
                {
                    // Set before the reader stops so frames still in flight are dropped.
                    _hasRecordedFile = true;
                    
                    if (_previewReader != null)
                    {
                        // Stops the live preview while the replay plays; Retake starts it again.
                        try { await _previewReader.StopAsync().AsTask(); } catch { }
                    }
                    if (_lifetimeCts?.IsCancellationRequested == true || _isClosingCleanupInProgress)
                        return;
                    
                    ImgCameraPreview.Visibility = Visibility.Collapsed;
                    // An absolute file URI, because the temp path is a full local path.
                    PlaybackPreview.Source = new Uri(_tempVideoPath, UriKind.Absolute);
                    PlaybackPreview.Visibility = Visibility.Visible;
                    PlaybackPreview.Play();

                    BtnRecordToggle.Visibility = Visibility.Collapsed;
                    BtnRetake.Visibility = Visibility.Visible;
                    BtnSendRecorded.Visibility = Visibility.Visible;
                    return;
                }
            }
            catch (Exception ex)
            {
                TxtStatusNotice.Text = "Could not finalize recording: " + ex.Message;
                PnlStatusNotice.Visibility = Visibility.Visible;
            }

            // Reached after a failure or a missing file, so the button goes back to its start
            // state and allows another try.
            BtnRecordToggle.IsEnabled = true;
            BtnRecordToggle.Content = "● Start Recording";
        }

        /// <summary>
        /// Rewinds and plays again so the replay loops until Retake, Send or close.
        /// </summary>
        private void PlaybackPreview_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                PlaybackPreview.Position = TimeSpan.Zero;
                PlaybackPreview.Play();
            }
            catch { }
        }

        /// <summary>
        /// Discards the current take, deletes its file at once and returns to the live preview.
        /// </summary>
        private async void BtnRetake_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cleared first so frame callbacks draw the preview again once the reader
                // restarts.
                _hasRecordedFile = false;
                PnlStatusNotice.Visibility = Visibility.Collapsed;
                PnlDiscardTakeConfirm.Visibility = Visibility.Collapsed;

                try
                {
                    // Stops and closes the replay before the file is deleted below.
                    PlaybackPreview.Stop();
                    PlaybackPreview.Source = null;
                    PlaybackPreview.Close();
                }
                catch { }
                PlaybackPreview.Visibility = Visibility.Collapsed;
                ImgCameraPreview.Visibility = Visibility.Visible;

                try
                {
                    if (!string.IsNullOrWhiteSpace(_tempVideoPath) && File.Exists(_tempVideoPath))
                        File.Delete(_tempVideoPath);
                }
                catch { }
                _tempVideoPath = null;

                BtnRetake.Visibility = Visibility.Collapsed;
                BtnSendRecorded.Visibility = Visibility.Collapsed;
                BtnRecordToggle.Visibility = Visibility.Visible;
                BtnRecordToggle.Content = "● Start Recording";
                // Record is enabled only while a capture exists, so after a close the button stays
                // disabled.
                BtnRecordToggle.IsEnabled = _capture != null;

                if (_previewReader != null)
                {
                    // The reader restarts only while the session token has not been cancelled.
                    if (_lifetimeCts?.IsCancellationRequested != true)
                    {
                        try { await _previewReader.StartAsync().AsTask().ConfigureAwait(false); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed(nameof(VideoRecorderOverlayControl), nameof(BtnRetake_Click), ex);
            }
        }

        /// <summary>
        /// Requires a stopped take whose file still exists; otherwise the click does nothing.
        /// </summary>
        private void BtnSendRecorded_Click(object sender, RoutedEventArgs e)
        {
            if (!_hasRecordedFile || string.IsNullOrWhiteSpace(_tempVideoPath) || !File.Exists(_tempVideoPath))
                return;

            var path = _tempVideoPath!;
            RecordedVideoPath = path;
            // With the path cleared and WasConfirmed set, the close cleanup keeps the sent file.
            _tempVideoPath = null;
            WasConfirmed = true;
            // Raised after the state is set, so a handler that closes the overlay sees the take as
            // confirmed.
            VideoConfirmed?.Invoke(path);
        }

        /// <summary>
        /// Escape first dismisses the discard prompt and only acts like Cancel when no prompt is
        /// showing.
        /// </summary>
        internal void HandleEscape()
        {
            if (PnlDiscardTakeConfirm.Visibility == Visibility.Visible)
                PnlDiscardTakeConfirm.Visibility = Visibility.Collapsed;
            else
                RequestCloseOrConfirmDiscard();
        }

        /// <summary>
        /// A pending take shows the prompt with Keep focused; otherwise the close event is raised
        /// right away.
        /// </summary>
        internal void RequestCloseOrConfirmDiscard()
        {
            if (HasPendingRecordedTake)
            {
                PnlDiscardTakeConfirm.Visibility = Visibility.Visible;
                BtnKeepRecordedTake.Focus();
                return;
            }
            WasConfirmed = false;
            CloseRequested?.Invoke();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => RequestCloseOrConfirmDiscard();

        private void BtnKeepRecordedTake_Click(object sender, RoutedEventArgs e) => PnlDiscardTakeConfirm.Visibility = Visibility.Collapsed;

        /// <summary>
        /// The file path stays in _tempVideoPath, so the close cleanup deletes it when
        /// deleteUnconfirmedFile is true.
        /// </summary>
        private void BtnConfirmDiscardTake_Click(object sender, RoutedEventArgs e)
        {
            PnlDiscardTakeConfirm.Visibility = Visibility.Collapsed;
            _hasRecordedFile = false;
            WasConfirmed = false;
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Only a left click whose original source is the backdrop Border itself counts as a
        /// cancel.
        /// </summary>
        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && ReferenceEquals(e.OriginalSource, VideoRecorderOverlay))
                BtnCancel_Click(sender, e);
        }

        /// <summary>
        /// Marks clicks inside the card as handled so they do not bubble up to the backdrop.
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

        /// <summary>
        /// Bounded, fail-soft best-effort release helper used by <see cref="CloseAndCleanupAsync"/>. Waits up
        /// to <paramref name="timeout"/> per WinRT stop step; even if a stop step hangs past its timeout, the
        /// supplied dispose action still runs (capture preview has already been detached by the caller).
        /// </summary>
        internal static async Task SafeStopAndDisposeAsync(
            Func<Task>? stopRecordAsync,
            Func<Task>? stopReaderAsync,
            Action disposeResources,
            TimeSpan timeout)
        {
            // Each stop is bounded by WhenAny with a delay, so a hung stop can take up to its
            // timeout; the stop task may go on running. Example: with 2500 ms, two hung stops
            // delay disposal by about 5 s.
            try
            {
                if (stopRecordAsync != null)
                    await Task.WhenAny(stopRecordAsync(), Task.Delay(timeout)).ConfigureAwait(false);
            }
            catch { /* fail soft */ }
            try
            {
                if (stopReaderAsync != null)
                    await Task.WhenAny(stopReaderAsync(), Task.Delay(timeout)).ConfigureAwait(false);
            }
            catch { /* fail soft */ }
            // Disposal runs even when both stop steps failed or timed out.
            try { disposeResources?.Invoke(); }
            catch { /* fail soft */ }
        }

        /// <summary>
        /// Sets the close fence immediately (supersedes any in-flight open), then cancels preview/WinRT work.
        /// Lifecycle UI/resource cleanup runs asynchronously and no-ops once a newer generation exists.
        /// </summary>
        internal Task CloseAndCleanupAsync(bool deleteUnconfirmedFile = true)
        {
            // Writing the current generation into the close fence makes that open inactive at
            // once, so its pending steps abandon.
            var closingGen = Volatile.Read(ref _openGeneration);
            Volatile.Write(ref _closeRequestedGeneration, closingGen);
            _recTimer.Stop();
            // Cancelled immediately so that frame callbacks stop before the cleanup itself runs.
            try { _lifetimeCts?.Cancel(); } catch { }

            // If a close is still running, this one chains after it, and the chain replaces
            // _activeCleanupTask so the next open waits for all of it.
            var pending = _activeCleanupTask;
            if (pending != null && !pending.IsCompleted)
            {
                var combined = AwaitExistingCleanupAndFinalizeAsync(pending, closingGen, deleteUnconfirmedFile);
                _activeCleanupTask = combined;
                return combined;
            }

            var cleanup = RunCloseAndCleanupCoreAsync(closingGen, deleteUnconfirmedFile);
            _activeCleanupTask = cleanup;
            return cleanup;
        }

        /// <summary>
        /// Awaits the earlier close and then runs the core only if no newer open exists and the
        /// fence has not moved below targetGen.
        /// </summary>
        private async Task AwaitExistingCleanupAndFinalizeAsync(Task existingCleanup, int targetGen, bool deleteUnconfirmedFile)
        {
            try { await existingCleanup; } catch { }
            if (Volatile.Read(ref _openGeneration) != targetGen || Volatile.Read(ref _closeRequestedGeneration) < targetGen)
                return;
            await RunCloseAndCleanupCoreAsync(targetGen, deleteUnconfirmedFile);
        }

        private async Task RunCloseAndCleanupCoreAsync(int closingGen, bool deleteUnconfirmedFile)
        {
            // A nested close returns at once; the outer close will finish the cleanup.
            if (_isClosingCleanupInProgress)
                return;
            _isClosingCleanupInProgress = true;

            try
            {
                _recTimer.Stop();
                try { _lifetimeCts?.Cancel(); } catch { }

                // 1) Release playback and preview surfaces, then detach the preview handler so no new callbacks reach UI.
                try { PlaybackPreview.Stop(); PlaybackPreview.Source = null; PlaybackPreview.Close(); } catch { }
                // Drops the preview surfaces and both buffers, so the next session starts with
                // fresh bitmaps and buffers.
                ImgCameraPreview.Source = null;
                _previewBitmap = null;
                _previewBufA = null; _previewBufB = null;
                Interlocked.Exchange(ref _isBlittingPreview, 0);

                // The fields are nulled before any await, so a pending record start sees a
                // different capture and abandons, and no other path stops or disposes these
                // instances.
                var captureToDispose = _capture;
                _capture = null;
                var readerToDispose = _previewReader;
                _previewReader = null;
                if (readerToDispose != null)
                {
                    // Unsubscribing before the stop means no new frame callbacks are raised during
                    // the shutdown.
                    try { readerToDispose.FrameArrived -= PreviewReader_FrameArrived; } catch { }
                }
                // Remembered because the field is cleared next and decides whether StopRecordAsync
                // must run.
                var wasRecording = _isRecording;
                _isRecording = false;

                // Capture the pending temp path now (before any preservation logic) and clear the control's
                // reference so subsequent close attempts are idempotent and don't double-delete.
                var unconfirmedTempPath = (deleteUnconfirmedFile && !WasConfirmed) ? _tempVideoPath : null;
                // A sent take has WasConfirmed set and its path already cleared, so it never
                // reaches this deletion.
                if (!string.IsNullOrWhiteSpace(unconfirmedTempPath))
                    _tempVideoPath = null;

                // 2) WinRT stop + dispose with fail-soft ~2.5s deadlines. A failure in one step still runs the
                // dispose step.
                await SafeStopAndDisposeAsync(
                    wasRecording && captureToDispose != null ? () => captureToDispose.StopRecordAsync().AsTask() : (Func<Task>?)null,
                    readerToDispose != null ? () => readerToDispose.StopAsync().AsTask() : (Func<Task>?)null,
                    () =>
                    {
                        // The reader is disposed before the capture that created it.
                        try { readerToDispose?.Dispose(); } catch { }
                        try { captureToDispose?.Dispose(); } catch { }
                    },
                    TimeSpan.FromMilliseconds(2500));

                // 3) File cleanup off the UI thread.
                if (!string.IsNullOrWhiteSpace(unconfirmedTempPath))
                {
                    // Awaited so that the file is gone before the overlay is hidden.
                    await Task.Run(() =>
                    {
                        try { if (File.Exists(unconfirmedTempPath)) File.Delete(unconfirmedTempPath!); }
                        catch { }
                    });
                }

                // 4) UI hide/reset only when we are still the active close generation (supersession guard).
                var currentGen = Volatile.Read(ref _openGeneration);
                // Hides only if no open happened after this close, or the newest open has itself
                // been closed. Example: closing 3 and reopening as 4 mid-cleanup gives 3 ≠ 4 and a
                // fence of 3 < 4, so the overlay of generation 4 stays and keeps its token.
                var closeRequestedGen = Volatile.Read(ref _closeRequestedGeneration);
                if (closingGen == currentGen || closeRequestedGen >= currentGen)
                {
                    // Disposed only here, after every use of this session's token is over.
                    try { _lifetimeCts?.Dispose(); } catch { }
                    _lifetimeCts = null;
                    if (DiscussMotionHelper.ShouldAnimate() &&
                        IsLoaded &&
                        VideoRecorderOverlay.Visibility == Visibility.Visible)
                    {
                        DiscussMotionHelper.AnimateToastFadeOut(VideoRecorderOverlay, () =>
                        {
                            // Checked again in the fade callback, because an open can happen while
                            // the fade animation runs.
                            if (closingGen != Volatile.Read(ref _openGeneration) &&
                                Volatile.Read(ref _closeRequestedGeneration) < Volatile.Read(ref _openGeneration))
                                return;
                            DiscussMotionHelper.ResetMotionState(VideoRecorderCard, VideoRecorderOverlay);
                            VideoRecorderOverlay.Visibility = Visibility.Collapsed;
                        });
                    }
                    else
                    {
                        // Without animation the overlay is hidden right away.
                        DiscussMotionHelper.ResetMotionState(VideoRecorderCard, VideoRecorderOverlay);
                        VideoRecorderOverlay.Visibility = Visibility.Collapsed;
                    }
                }
            }
            finally
            {
                // Cleared even on failure, so later opens can become active and later closes can
                // run.
                _isClosingCleanupInProgress = false;
            }
        }
    }
}
