/*
 * Finds the attached video capture devices and opens one through Windows Media Capture as a color
 * stream read by a frame reader that asks for BGRA8. Each arriving frame becomes a BGRA byte array
 * with even width and height. Frames that arrive sooner than the interval derived from TargetFps
 * are dropped, and a second, slower path copies emitted frames into a separate buffer for preview
 * listeners. StartAsync builds the capture and reader and publishes them under a lock only after
 * the reader reports success, and StopAsync takes them back under the same lock before tearing
 * them down. SelectCameraAsync and SwitchCameraAsync re-enumerate devices, stop the current
 * stream, record the target device and call StartAsync, while Dispose marks the object unusable
 * and then stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Devices.Enumeration;
using Windows.Media.MediaProperties;
using System.Runtime.InteropServices.WindowsRuntime;

namespace EVTAREL.Screencast.Capture
{
    /// <summary>
    /// WindowsWebcamCapturer: Captures webcam frames via Windows.Media.Capture
    /// and emits BGRA frames with even dimensions.
    /// </summary>
    public sealed class WebcamCapturer : IDisposable
    {
        /// <summary>
        /// Minimum spacing between preview frames, compared against Environment.TickCount64
        /// milliseconds in Reader_FrameArrived.
        /// </summary>
        private const int PreviewIntervalMs = 66; // ~15 FPS local preview

        // Dedicated lock for camera lifecycle objects.
        // Do NOT hold this lock while doing packet assembly or event dispatch.
        private readonly object _lifecycleLock = new();

        /// <summary>
        /// Written only inside _lifecycleLock: StartAsync publishes them after a successful start
        /// and StopAsync detaches them by setting them to null.
        /// </summary>
        private MediaCapture         _capture;
        private MediaFrameReader     _frameReader;
        /// <summary>
        /// Reusable pixel buffers that grow when a frame needs more bytes and never shrink; the
        /// same arrays are handed to listeners on every frame, so the next frame overwrites their
        /// contents.
        /// </summary>
        private byte[]               _bgraBuffer;
        private byte[]               _evenBgraBuffer;
        private byte[]               _previewBgraBuffer;
        /// <summary>
        /// Millisecond timestamps of the last emitted frame and the last preview; zero means none
        /// yet, which lets the first frame through each throttle.
        /// </summary>
        private long _lastFrameTicks;
        private long _lastPreviewTicks;
        /// <summary>
        /// Position of the device in the last enumeration, used when the stored Id is blank or no
        /// longer matches.
        /// </summary>
        private int  _currentDeviceIndex;
        private string _currentDeviceId;
        private string _currentDeviceName;
        private int  _cameraCount;
        /// <summary>
        /// Volatile because FrameArrived callbacks read these flags on threads other than the ones
        /// calling Start, Stop and Dispose.
        /// </summary>
        private volatile bool _isRunning;
        private volatile bool _isDisposed;

        /// <summary>
        /// Defaults agree with the setter: 1000 / 30 gives 33 ms.
        /// </summary>
        private int _targetFps        = 30;
        private int _minFrameIntervalMs = 33;

        /// <summary>
        /// Arguments are pixel buffer, width, height and stride in bytes (width * 4); the buffer is
        /// reused for the next frame.
        /// </summary>
        public event Action<byte[], int, int, int>? OnRawFrameCaptured;
        public event Action<byte[], int, int, int>? OnLocalPreviewFrame;
        public bool IsRunning => _isRunning;
        public int  CameraCount => _cameraCount;
        public string? CurrentDeviceId => _currentDeviceId;
        public string? CurrentDeviceName => _currentDeviceName;

        public int TargetFps
        {
            get => Volatile.Read(ref _targetFps);
            set
            {
                // Requests are held to 5..30 FPS, and the interval is integer milliseconds: 60
                // becomes 30 and gives 33 ms, while 5 gives 200 ms.
                var clampedValue = Math.Clamp(value, 5, 30);
                Volatile.Write(ref _targetFps, clampedValue);
                Volatile.Write(ref _minFrameIntervalMs, Math.Max(15, 1000 / clampedValue));
            }
        }

        /// <summary>
        /// Returns an empty list instead of throwing when enumeration fails, and logs the failure.
        /// Devices with a blank Id are skipped, and a blank name is shown as "Camera".
        /// </summary>
        public static async Task<List<CameraDeviceInfo>> EnumerateCamerasAsync(CancellationToken ct = default)
        {
            var cameras = new List<CameraDeviceInfo>();
            try
            {
                var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask(ct).ConfigureAwait(false);
                if (devices is not null)
                {
                    foreach (var device in devices)
                    {
                        if (device is null || string.IsNullOrWhiteSpace(device.Id)) continue;
                        cameras.Add(new CameraDeviceInfo(device.Id, string.IsNullOrWhiteSpace(device.Name) ? "Camera" : device.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                Screencast.Logging.ScreencastLogger.Warn($"[WebcamCapturer] Camera enumeration warning: {ex.Message}");
            }

            return cameras;
        }

        public async Task<(bool Started, string DisplayName, string Error)> SelectCameraAsync(
            string deviceId,
            int targetFps = 30,
            CancellationToken ct = default)
        {
            if (_isDisposed) return (false, null, "Webcam capturer is disposed.");
            // A blank deviceId means "next camera", so the request is handed to SwitchCameraAsync.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return await SwitchCameraAsync(targetFps, ct).ConfigureAwait(false);
            }

            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask(ct).ConfigureAwait(false);
            if (devices is null || devices.Count == 0)
            {
                _cameraCount = 0;
                return (false, null, "No webcam device found.");
            }

            _cameraCount = devices.Count;

            var selectedIndex = -1;
            for (int i = 0; i < devices.Count; i++)
            {
                // Matches case-insensitively after trimming the requested Id.
                if (!string.Equals(devices[i].Id, deviceId.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                selectedIndex = i;
                break;
            }

            // An unknown Id returns before StopAsync, so a running stream is left untouched.
            if (selectedIndex < 0)
            {
                return (false, null, "Selected camera is not connected.");
            }

            // Stopping first is required because StartAsync returns success at once while
            // _isRunning is set, and would otherwise keep the old camera.
            await StopAsync().ConfigureAwait(false);

            // These fields are set before the start attempt, so they point at the selected camera
            // even if starting it fails.
            _currentDeviceIndex = selectedIndex;
            _currentDeviceId = devices[selectedIndex].Id;
            _currentDeviceName = devices[selectedIndex].Name;

            var (running, error) = await StartAsync(targetFps, ct, _currentDeviceId).ConfigureAwait(false);
            // The device name is returned on failure too, so callers can say which camera failed.
            return running
                ? (true, devices[selectedIndex].Name, null)
                : (false, devices[selectedIndex].Name, error);
        }

	public async Task<(bool Started, string Error)> StartAsync(
	    int targetFps = 30,
	    CancellationToken ct = default,
	    string preferredDeviceId = null)
	{
	    if (_isDisposed)
	        return (false, "Webcam capturer is disposed.");

	    // While running, the call succeeds without changing the FPS or the device; callers must
	    // stop first to switch.
	    if (_isRunning)
	        return (true, null);

	    TargetFps = targetFps;
	    // Read back after the setter so the log line shows the clamped value.
	    var normalizedFps = TargetFps;

	    // Enumeration sits outside the try, so a failure or cancellation here reaches the caller
	    // as an exception instead of an error tuple.
	    DeviceInformationCollection devices =
		await DeviceInformation
		    .FindAllAsync(DeviceClass.VideoCapture)
		    .AsTask(ct)
		    .ConfigureAwait(false);

	    MediaCapture?     capture = null;
	    MediaFrameReader? reader  = null;

	    try
	    {
		if (devices == null || devices.Count == 0)
		{
		    _cameraCount = 0;
		    _currentDeviceId = null;
		    _currentDeviceName = null;

		    return (false, "No webcam device found.");
		}

		_cameraCount = devices.Count;

		// Prefer the caller-supplied deviceId, fall back to the current device.
		// Device identity is committed only once the start sequence has succeeded.
		var targetId =
		    !string.IsNullOrWhiteSpace(preferredDeviceId)
			? preferredDeviceId.Trim()
			: _currentDeviceId;

		var matchedIndex = -1;

		if (!string.IsNullOrWhiteSpace(targetId))
		{
		    for (int i = 0; i < devices.Count; i++)
		    {
			if (!string.Equals(devices[i].Id, targetId, StringComparison.OrdinalIgnoreCase))
			    continue;

			matchedIndex = i;
			break;
		    }
		}

		// With no Id match, the stored index is wrapped into range. The double modulo keeps the
		// result non-negative: index 3 with 2 devices gives (1 + 2) % 2 = 1, and -1 gives (-1 + 2)
		// % 2 = 1.
		var candidateIndex =
		    matchedIndex >= 0
			? matchedIndex
			: ((_currentDeviceIndex % devices.Count) + devices.Count) % devices.Count;

		// Use local candidate variables; commit them only on success.
		int    committedIndex = candidateIndex;
		string committedId    = devices[candidateIndex].Id;

		// Video-only capture in shared read-only mode, so the camera can stay open in other
		// applications.
		var settings =
		    new MediaCaptureInitializationSettings
		    {
			VideoDeviceId        = devices[candidateIndex].Id,
			StreamingCaptureMode = StreamingCaptureMode.Video,
			MemoryPreference     = MediaCaptureMemoryPreference.Auto,
			SharingMode          = MediaCaptureSharingMode.SharedReadOnly
		    };

		capture = new MediaCapture();

		await capture.InitializeAsync(settings)
		    .AsTask(ct)
		    .ConfigureAwait(false);

		var source =
		    capture.FrameSources.Values.FirstOrDefault(s =>
			s.Info.SourceKind == MediaFrameSourceKind.Color);

		if (source == null)
		{
		    capture.Dispose();

		    return (false, "Camera does not expose a color video stream.");
		}

		// Picks a format between 320 and 1280 pixels wide that is closest to 640. Given 320, 800
		// and 1280, it chooses 800, which is 160 away. OrderBy is stable, so ties keep the
		// device's order.
		var preferredFormat =
		    source.SupportedFormats
			.Where(f =>
			    f.VideoFormat != null &&
			    f.VideoFormat.Width >= 320 &&
			    f.VideoFormat.Width <= 1280)
			.OrderBy(f =>
			    Math.Abs((int)f.VideoFormat.Width - 640))
			.FirstOrDefault();

		if (preferredFormat != null)
		{
		    // A rejected format change is ignored and the stream keeps the device's current
		    // format.
		    try
		    {
			await source.SetFormatAsync(preferredFormat)
			    .AsTask(ct)
			    .ConfigureAwait(false);
		    }
		    catch
		    {
		    }
		}

		// Asks the reader for Bgra8, but the handler still checks each bitmap and converts when
		// needed.
		reader =
		    await capture.CreateFrameReaderAsync(
			    source,
			    MediaEncodingSubtypes.Bgra8)
			.AsTask(ct)
			.ConfigureAwait(false);

		// Realtime acquisition lets the system drop frames the handler has not consumed, which
		// favors latency over completeness.
		reader.AcquisitionMode =
		    MediaFrameReaderAcquisitionMode.Realtime;

		// Attached before the reader starts so early frames are not missed; every failure path
		// below detaches it again.
		reader.FrameArrived +=
		    Reader_FrameArrived;

		var startStatus =
		    await reader.StartAsync()
			.AsTask(ct)
			.ConfigureAwait(false);

		if (startStatus != MediaFrameReaderStartStatus.Success)
		{
		    reader.FrameArrived -= Reader_FrameArrived;

		    reader.Dispose();
		    capture.Dispose();

		    return (
		        false,
		        $"Could not start webcam stream ({startStatus}).");
		}

		// ── Success: atomically commit device identity and capture objects ──
		lock (_lifecycleLock)
		{
		    // Dispose may have run while the awaits above were pending. These objects are not yet
		    // published, so StopAsync cannot see them and they must be torn down here.
		    if (_isDisposed)
		    {
			reader.FrameArrived -= Reader_FrameArrived;
			try { reader.StopAsync().AsTask().GetAwaiter().GetResult(); } catch { }
			reader.Dispose();
			capture.Dispose();
			return (false, "Webcam capturer was disposed.");
		    }

		    // Device identity and capture objects change together under the lock, so StopAsync
		    // never sees a reader without its capture.
		    _currentDeviceIndex = committedIndex;
		    _currentDeviceId    = committedId;
		    _currentDeviceName  = devices[committedIndex].Name;
		    _capture            = capture;
		    _frameReader        = reader;
		    _isRunning          = true;
		    capture             = null;
		    reader              = null;
		}

		Screencast.Logging.ScreencastLogger.Info(
		    $"[WebcamCapturer] Started webcam '{devices[committedIndex].Name}' " +
		    $"({devices.Count} camera(s)) at ~{normalizedFps} FPS.");

		return (true, null);
	    }
	    catch (Exception ex)
	    {
		if (reader != null)
		{
		    try { reader.FrameArrived -= Reader_FrameArrived; } catch { }
		    try { reader.Dispose(); } catch { }
		}
		try { capture?.Dispose(); } catch { }

		Screencast.Logging.ScreencastLogger.Warn(
		    $"[WebcamCapturer] Failed to initialize webcam: {ex.Message}");

		return (false, ex.Message);
	    }
	}
        private void Reader_FrameArrived(
            MediaFrameReader sender,
            MediaFrameArrivedEventArgs args)
        {
            // Callbacks still in flight after StopAsync or Dispose return here.
            if (!_isRunning || _isDisposed) return;

            var now = Environment.TickCount64;
            var lastTicks = Interlocked.Read(ref _lastFrameTicks);
            // Drops frames that arrive too early. At 30 FPS the interval is 33 ms, so a frame 20
            // ms after the last emitted one is skipped. The timestamp advances only when a frame
            // is emitted, so frames rejected later in this method do not delay the next one.
            if (lastTicks > 0 && now - lastTicks < Volatile.Read(ref _minFrameIntervalMs))
                return;

            using var frameRef = sender.TryAcquireLatestFrame();
            // The reader may have no frame, or the frame may carry no software bitmap; either case
            // ends the callback.
            var softwareBitmap = frameRef?.VideoMediaFrame?.SoftwareBitmap;
            if (softwareBitmap is null) return;

            SoftwareBitmap? converted = null;
            try
            {
                var inputBitmap = softwareBitmap;
                // Converts when either the pixel format or the alpha mode differs, so listeners
                // always receive BGRA with ignored alpha.
                if (inputBitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ||
                    inputBitmap.BitmapAlphaMode != BitmapAlphaMode.Ignore)
                {
                    converted = SoftwareBitmap.Convert(
                        inputBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
                    inputBitmap = converted;
                }

                // WebRTC I420 encoding uses 2x2 chroma subsampling, so emitted I420
                // dimensions must be even. Trim a 1-pixel odd edge only; never upscale.
                int sourceWidth  = inputBitmap.PixelWidth;
                // Clearing the low bit rounds down to even: 641 becomes 640, and 480 stays 480.
                int evenWidth    = sourceWidth & ~1;
                int evenHeight   = inputBitmap.PixelHeight & ~1;
                // Frames smaller than 16 pixels on either side after trimming are not emitted.
                if (evenWidth < 16 || evenHeight < 16) return;

                // Whole-frame byte count, width * height * 4: a 641x481 frame needs 1,233,284
                // bytes.
                int sourceStride = sourceWidth * inputBitmap.PixelHeight * 4;
                if (_bgraBuffer is null || _bgraBuffer.Length < sourceStride)
                    _bgraBuffer = new byte[sourceStride];

                inputBitmap.CopyToBuffer(_bgraBuffer.AsBuffer(0, sourceStride));

                byte[] emitBuffer = _bgraBuffer;
                int strideOut = evenWidth * 4;

                // Crop path: for each of the first evenHeight rows, copies the first evenWidth * 4
                // bytes of a source row that is sourceWidth * 4 bytes long. With 641 pixels, it
                // reads 2564-byte rows and writes 2560-byte rows.
                if (evenWidth != sourceWidth || evenHeight != inputBitmap.PixelHeight)
                {
                    int requiredEvenSize = strideOut * evenHeight;
                    if (_evenBgraBuffer is null || _evenBgraBuffer.Length < requiredEvenSize)
                        _evenBgraBuffer = new byte[requiredEvenSize];

                    int sourceByteStride = sourceWidth * 4;
                    for (int row = 0; row < evenHeight; row++)
                        Buffer.BlockCopy(_bgraBuffer, row * sourceByteStride, _evenBgraBuffer, row * strideOut, strideOut);

                    emitBuffer = _evenBgraBuffer;
                }

                // Recorded before listeners run, so the throttle is measured from frame start and
                // not from the end of a slow handler.
                Interlocked.Exchange(ref _lastFrameTicks, now);
                // Listeners run synchronously on the reader's callback thread, and the buffer is
                // valid only until the next frame is written.
                OnRawFrameCaptured?.Invoke(emitBuffer, evenWidth, evenHeight, strideOut);

                // Local camera preview is intentionally throttled and copied because
                // WebcamCapturer reuses _bgraBuffer for consecutive frames.
                long last = Interlocked.Read(ref _lastPreviewTicks);
                // The preview receives its own copy at most every 66 ms. At 30 FPS that is roughly
                // every other or every third emitted frame, so encoding listeners keep the shared
                // buffer to themselves.
                if (OnLocalPreviewFrame is not null && (last <= 0 || now - last >= PreviewIntervalMs))
                {
                    Interlocked.Exchange(ref _lastPreviewTicks, now);
                    int requiredPreviewSize = strideOut * evenHeight;
                    if (_previewBgraBuffer is null || _previewBgraBuffer.Length < requiredPreviewSize)
                        _previewBgraBuffer = new byte[requiredPreviewSize];

                    Buffer.BlockCopy(emitBuffer, 0, _previewBgraBuffer, 0, requiredPreviewSize);
                    OnLocalPreviewFrame?.Invoke(_previewBgraBuffer, evenWidth, evenHeight, strideOut);
                }
            }
            catch (Exception) { return; }
            finally
            {
                // Both bitmaps are released on every exit, including the early return for small
                // frames.
                converted?.Dispose();
                softwareBitmap.Dispose();
            }
        }

        // Snapshot _frameReader/_capture under _lifecycleLock before
        // touching them, so that concurrent FrameArrived callbacks and back-to-back
        // StopAsync/SwitchCameraAsync calls can't interleave on the same objects.
        public async Task StopAsync()
        {
            // Clearing the flag first makes arriving callbacks return before the reader is taken
            // down.
            _isRunning = false;

            MediaFrameReader? reader;
            MediaCapture?     capture;

            // Taking and clearing the references under the lock means a second concurrent
            // StopAsync finds nulls and does nothing.
            lock (_lifecycleLock)
            {
                reader  = _frameReader;
                capture = _capture;
                _frameReader = null;
                _capture     = null;
            }

            if (reader != null)
            {
                // Each step is guarded separately, so a failure in one still lets the later
                // teardown steps run.
                try { reader.FrameArrived -= Reader_FrameArrived; } catch { }
                try { await reader.StopAsync().AsTask().ConfigureAwait(false); } catch { }
                try { reader.Dispose(); } catch { }
            }
            if (capture != null)
            {
                try { capture.Dispose(); } catch { }
            }
        }

        // Uses _currentDeviceId (device string) to locate the current camera before
        // falling back to the stored index, so a re-enumeration in a different order
        // doesn't re-open the same camera.
        public async Task<(bool Started, string DisplayName, string Error)> SwitchCameraAsync(
            int targetFps = 30,
            CancellationToken ct = default)
        {
            if (_isDisposed) return (false, null, "Webcam capturer is disposed.");

            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask(ct).ConfigureAwait(false);
            if (devices is null || devices.Count == 0)
            {
                _cameraCount = 0;
                return (false, null, "No webcam device found.");
            }

            _cameraCount = devices.Count;

            // With a single camera, the current stream is left running and the call reports
            // failure.
            if (devices.Count == 1)
                return (false, devices[0].Name, "Only one camera is available.");

            // Find current index by device identity first, fall back to stored index.
            int currentIndex = _currentDeviceIndex;
            // Finding the position by Id first keeps the rotation correct when a fresh enumeration
            // lists devices in a different order.
            if (!string.IsNullOrWhiteSpace(_currentDeviceId))
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    if (string.Equals(devices[i].Id, _currentDeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        currentIndex = i;
                        break;
                    }
                }
            }

            // Wraps to the first device: with 3 cameras, index 2 moves to 0.
            var nextIndex = (currentIndex + 1) % devices.Count;

            // If the next camera fails to start, the capturer stays stopped while the device
            // fields name that camera.
            await StopAsync().ConfigureAwait(false);

            _currentDeviceIndex = nextIndex;
            _currentDeviceId    = devices[nextIndex].Id;
            _currentDeviceName  = devices[nextIndex].Name;

            var (running, error) = await StartAsync(targetFps, ct, _currentDeviceId).ConfigureAwait(false);
            return running ? (true, devices[nextIndex].Name, null) : (false, devices[nextIndex].Name, error);
        }

        public void Dispose()
        {
            // Repeated calls do nothing. The flag is set before stopping, so a StartAsync still in
            // progress sees it at its lock check and tears down its own objects.
            if (_isDisposed) return;
            _isDisposed = true;
            // Blocks the calling thread until teardown finishes; errors during teardown are
            // ignored.
            try { StopAsync().GetAwaiter().GetResult(); } catch { }
        }
    }
}
