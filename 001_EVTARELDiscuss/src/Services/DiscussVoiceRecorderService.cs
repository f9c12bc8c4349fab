/*
 * Records mono 16-bit 48 kHz microphone audio through winmm waveIn into a WAV draft on disk,
 * drives a live level meter while recording, and offers a preview player while paused. A
 * background thread per capture session waits on a driver-signalled event, takes filled buffers in
 * queue order, high-pass filters them in place, appends them to the draft and feeds the meter.
 * Public calls move a state machine from Idle to Recording, back and forth with PausedPreview,
 * then through Finalizing to Idle. Each pause rewrites the RIFF header and boosts only the audio
 * recorded since the previous pause, and sending transcodes to AAC M4A with a renamed WAV as
 * fallback. A generation counter and an async semaphore let cancel, dispose and account switches
 * invalidate starts, resumes and finalizes that are still in flight, and their background cleanup
 * runs under the same semaphore. Drafts live in a per-account folder named by a hash, and stale or
 * legacy files are deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Data;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Native Windows microphone capture (PCM WAV on disk, RIFF header patched on stop) for voice notes.
    /// Uses classic waveIn APIs for broad hardware compatibility.
    /// </summary>
    public sealed class DiscussVoiceRecorderService : IDisposable
    {
        /// <summary>
        /// The capture format is fixed at mono 16-bit PCM at 48 kHz, so BlockAlign is 2 bytes and
        /// BytesPerSecond is 96,000. Every duration in the class is derived from byte counts with
        /// these values; for example 480,000 PCM bytes is 5,000 ms.
        /// </summary>
        public const int SampleRate = 48_000;
        public const short Channels = 1;
        public const short BitsPerSample = 16;
        public const int BlockAlign = Channels * (BitsPerSample / 8);
        public const int BytesPerSecond = SampleRate * BlockAlign;
        /// <summary>
        /// The live meter keeps one value per 40 ms capture buffer, so 72 bars span about 2.88 s.
        /// The static waveform for preview and send is resampled to 46 bars.
        /// </summary>
        public const int LiveWaveformBarCount = 72;
        public const int StaticWaveformBarCount = 46;
        /// <summary>
        /// FinalizeForSendAsync drops recordings under 250 ms. Reaching 600 s (57,600,000 PCM
        /// bytes) raises MaxDurationReached once per session and makes both resume methods refuse.
        /// </summary>
        public const int MinValidRecordingMs = 250;
        public const int MaxRecordingSeconds = 600;
        /// <summary>
        /// Eight buffers of 1,920 samples (3,840 bytes, 40 ms each) are queued with the driver, so
        /// about 320 ms of audio can pile up before the capture thread has to drain.
        /// </summary>
        private const int NumBuffers = 8;
        private const int SamplesPerBuffer = 1920;
        private const int BytesPerBuffer = SamplesPerBuffer * BlockAlign;
        /// <summary>
        /// IdleBarAmplitude is the lowest value any meter or static bar can take. The adaptive
        /// floor and ceiling bound the reference level that ComputePerceptualAmplitude divides by
        /// to between 3,800 and 16,500.
        /// </summary>
        private const double IdleBarAmplitude = 0.08;
        private const double DefaultAdaptivePeakFloor = 3800.0;
        private const double MaxAdaptivePeakCeiling = 16500.0;

        /// <summary>
        /// WAVE_MAPPER lets the system choose the input device. CALLBACK_EVENT makes the driver
        /// signal a wait handle whenever a buffer completes, and WHDR_DONE is the header flag the
        /// drain loop tests. MMSYSERR_ALLOCATED is reported to the user as the microphone being in
        /// use elsewhere.
        /// </summary>
        private const uint WAVE_MAPPER = 0xFFFFFFFFu;
        private const ushort WAVE_FORMAT_PCM = 1;
        private const uint CALLBACK_EVENT = 0x00050000;
        private const uint WHDR_DONE = 0x00000001;
        private const int MMSYSERR_NOERROR = 0;
        private const int MMSYSERR_ALLOCATED = 4;

        /// <summary>
        /// The int results are MMRESULT codes, where 0 means success; callers check only those from
        /// waveInOpen and waveInStart.
        /// </summary>
        [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr phwi, uint uDeviceID, ref WaveFormatEx pwfx, IntPtr dwCallback, IntPtr dwInstance, uint fdwOpen);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr hwi);
        [DllImport("winmm.dll")] private static extern int waveInStop(IntPtr hwi);
        [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr hwi);
        [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr hwi);

        /// <summary>
        /// Pack = 1 lays the seven fields out back to back in 18 bytes with no padding, in the
        /// order waveInOpen reads a WAVEFORMATEX; cbSize 0 means no extra format bytes follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveFormatEx
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// Mirrors WAVEHDR. Each instance is copied into unmanaged memory, because the driver keeps
        /// the pointer after waveInAddBuffer returns and later writes dwBytesRecorded and sets
        /// WHDR_DONE in dwFlags there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHdr
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        private readonly Dispatcher _dispatcher;
        private readonly string _baseDraftRoot;
        /// <summary>
        /// When true, drafts go to &lt;root&gt;/&lt;account hash&gt;/VoiceDrafts; otherwise they go
        /// straight to &lt;root&gt;/&lt;account hash&gt; under the caller's directory.
        /// </summary>
        private readonly bool _usesDefaultStorageLayout;
        /// <summary>
        /// Shared folder from the default cache root that is emptied at construction and, with the
        /// default layout, on every scope change and purge.
        /// </summary>
        private readonly string _legacyGlobalDraftDirectory;
        private string _draftDirectory;
        private string _activeAccountScope = "anon";
        /// <summary>
        /// _captureLock guards _activeCaptureSession, _pcmWriteLock guards _wavWriteStream and
        /// in-place normalization of the file, and _meterLock guards the meter state and
        /// _sessionAmplitudes. The capture thread takes session.Sync first and then _pcmWriteLock
        /// or _meterLock inside it.
        /// </summary>
        private readonly object _captureLock = new object();
        private readonly object _pcmWriteLock = new object();
        private readonly object _meterLock = new object();
        /// <summary>
        /// Serializes the background halves of start, pause, resume, finalize and cancel, so
        /// opening or closing the device and reopening the draft never overlap between operations.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleAsyncLock = new SemaphoreSlim(1, 1);
        private readonly DispatcherTimer _recordingUiTimer;
        private readonly DispatcherTimer _previewTimer;
        /// <summary>
        /// Session generation, incremented by StartRecordingAsync, CancelAndDiscard, Dispose and
        /// the fake-recording helper. Async operations read it before awaiting and give up their
        /// result if it has moved by the time they resume.
        /// </summary>
        private int _recordSessionGen;
        /// <summary>
        /// Static, so it counts normalizations from every instance in the process.
        /// </summary>
        private static long _normalizationInvocationCountForTests;
        internal static long NormalizationInvocationCountForTests
        {
            get => Volatile.Read(ref _normalizationInvocationCountForTests);
        }
        internal string CurrentDraftDirectoryForTests => _draftDirectory;
        /// <summary>
        /// When set, FinalizeForSendAsync calls it with the WAV path, the M4A path and the token
        /// instead of TranscodeWavToM4aAsync; returning false takes the WAV fallback.
        /// </summary>
        internal Func<string, string, CancellationToken, Task<bool>>? TranscodeOverrideForTests { get; set; }

        /// <summary>
        /// Writes a zero-filled file of 44 plus pcmBytes clamped to 128..4,096 bytes, but sets the
        /// byte counter to pcmBytes itself. With the default 32,000 the file is 4,140 bytes while
        /// ElapsedMilliseconds reports 333, which is above the 250 ms minimum. No device is opened
        /// and the state jumps straight to PausedPreview.
        /// </summary>
        internal string BeginFakeRecordingForTranscodeTest(string wavFileName, long pcmBytes = 32_000)
        {
            Directory.CreateDirectory(_draftDirectory);
            string path = Path.Combine(_draftDirectory, wavFileName);
            File.WriteAllBytes(path, new byte[44 + Math.Max(128, (int)Math.Min(pcmBytes, 4096))]);
            _activeWavPath = path;
            Interlocked.Exchange(ref _pcmBytesWritten, pcmBytes);
            // Moving the generation makes any async operation still in flight abandon its result.
            Interlocked.Increment(ref _recordSessionGen);
            SetState(VoiceRecordingState.PausedPreview);
            return path;
        }

        /// <summary>
        /// Holds everything for one device open. Sync guards the flags and handles that the capture
        /// thread and the stopping thread share. HandlesClosed means the device was reset and
        /// closed, LoopExited means the thread finished, and MemoryReleased means the pinned
        /// buffers, headers and event are freed. Memory is freed only once the loop can no longer
        /// touch it.
        /// </summary>
        internal sealed class WaveInCaptureSession
        {
            public readonly object Sync = new object();
            public readonly byte[][] InBuffers = new byte[NumBuffers][];
            public readonly GCHandle[] InDataHandles = new GCHandle[NumBuffers];
            public readonly IntPtr[] InHdrPtrs = new IntPtr[NumBuffers];
            public IntPtr HWaveIn;
            public AutoResetEvent? CaptureEvent;
            public Thread? CaptureThread;
            /// <summary>
            /// Ring position of the oldest buffer still with the driver. waveIn completes buffers
            /// in the order they were added, so draining always starts here.
            /// </summary>
            public int NextBufferIndex;
            /// <summary>
            /// Volatile because the capture thread reads it outside session.Sync while re-queueing
            /// buffers.
            /// </summary>
            public volatile bool StopRequested;
            public bool HandlesClosed;
            public bool LoopExited;
            public bool MemoryReleased;
        }
        private WaveInCaptureSession? _activeCaptureSession;
        /// <summary>
        /// Written by the capture thread when the limit is crossed, and cleared when a new draft
        /// starts or is cleared, so the event fires once per draft.
        /// </summary>
        private volatile bool _maxDurationRaised;
        private readonly double[] _liveBars = new double[LiveWaveformBarCount];
        /// <summary>
        /// Next ring slot to overwrite, which is also where the oldest value sits.
        /// </summary>
        private int _liveWriteIdx;
        /// <summary>
        /// Smoothing, adaptive-peak and filter state carried from one buffer to the next;
        /// ResetLiveRingBuffer restores all of it when a new draft starts.
        /// </summary>
        private double _smoothedAmplitude = IdleBarAmplitude;
        private double _adaptiveReferencePeak = DefaultAdaptivePeakFloor;
        private double _hpPrevIn;
        private double _hpPrevOut;
        /// <summary>
        /// One unsmoothed speech energy per 40 ms buffer for the whole draft; pause and resume keep
        /// appending. The capture loop caps it at 24,000 entries, which is 960 s.
        /// </summary>
        private readonly List<double> _sessionAmplitudes = new List<double>();
        private FileStream? _wavWriteStream;
        private string _activeWavPath = string.Empty;
        /// <summary>
        /// PCM bytes in the draft, header excluded. It is read and written with Interlocked because
        /// the capture thread adds to it while UI code reads it.
        /// </summary>
        private long _pcmBytesWritten;
        /// <summary>
        /// PCM offset up to which the draft has already been boosted. Each close-and-patch
        /// normalizes only [offset, bytes written) and then advances it, so each paused segment is
        /// processed once, with its own gain.
        /// </summary>
        private long _normalizedPcmOffset;
        /// <summary>
        /// Starts at -1 so the first meter tick always raises StateChanged.
        /// </summary>
        private long _lastElapsedUiSeconds = -1;
        private VoiceRecordingState _state = VoiceRecordingState.Idle;
        private MediaPlayer? _previewPlayer;
        private EventHandler? _previewEndedHandler;
        private EventHandler<ExceptionEventArgs>? _previewFailedHandler;
        private bool _isPreviewPlaying;
        private double _previewProgress;
        private double[] _staticWaveformBars = BuildBaselineBars(StaticWaveformBarCount);
        /// <summary>
        /// _previewDuration comes from the MediaPlayer once it is known. Readers use the larger of
        /// it and ElapsedDuration, because the player may report nothing or a slightly shorter
        /// length.
        /// </summary>
        private TimeSpan _previewPosition = TimeSpan.Zero;
        private TimeSpan _previewDuration = TimeSpan.Zero;
        private bool _disposed;
        /// <summary>
        /// Set to 1 with CompareExchange while StartRecordingAsync runs, so overlapping calls
        /// return at once.
        /// </summary>
        private int _startInFlight;

        /// <summary>
        /// Without a directory, drafts begin under &lt;cache root&gt;/anon/VoiceDrafts. With one,
        /// the full path is the root and the drafts folder until SetAccountScope adds a hash level.
        /// For example, "drafts" becomes "&lt;cwd&gt;\drafts" and later
        /// "&lt;cwd&gt;\drafts\&lt;hash&gt;".
        /// </summary>
        public DiscussVoiceRecorderService(Dispatcher dispatcher, string? draftDirectory = null)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _legacyGlobalDraftDirectory = Path.Combine(TdStorageEngine.DefaultBaseCacheDir, "VoiceDrafts");
            if (string.IsNullOrWhiteSpace(draftDirectory))
            {
                _usesDefaultStorageLayout = true;
                _baseDraftRoot = TdStorageEngine.DefaultBaseCacheDir;
                _draftDirectory = Path.Combine(_baseDraftRoot, _activeAccountScope, "VoiceDrafts");
            }
            else
            {
                _usesDefaultStorageLayout = false;
                _baseDraftRoot = Path.GetFullPath(draftDirectory);
                _draftDirectory = _baseDraftRoot;
            }

            // Fills the ring with idle bars and zeroes the filter state before any timer can read
            // them.
            ResetLiveRingBuffer();
            // Both timers tick every 55 ms at Render priority on the given dispatcher. Each meter
            // tick may therefore find one or two new 40 ms bars.
            _recordingUiTimer = new DispatcherTimer(DispatcherPriority.Render, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(55)
            };
            _recordingUiTimer.Tick += (_, _) => DispatchLiveMeterTick();
            _previewTimer = new DispatcherTimer(DispatcherPriority.Render, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(55)
            };
            _previewTimer.Tick += (_, _) => UpdatePreviewProgressTick();
            // Runs on the thread pool while the caller carries on. It empties the legacy folder
            // and deletes files in the starting draft folder whose last write is more than 24 h
            // old.
            Task.Run(() =>
            {
                PurgeDirectoryFiles(_legacyGlobalDraftDirectory);
                PruneStaleDraftFiles(_draftDirectory, TimeSpan.FromHours(24));
            });
        }

        /// <summary>
        /// Ignored after Dispose. A null or blank key maps to "anon"; any other key maps to the
        /// first 16 hex characters of its hash. An active draft is discarded when the scope or the
        /// folder changes, so it never carries over to another account's folder.
        /// </summary>
        public void SetAccountScope(string? accountKey)
        {
            if (_disposed)
                return;
            string safe = ComputeSafeAccountFolder(accountKey);
            string next = _usesDefaultStorageLayout
                ? Path.Combine(_baseDraftRoot, safe, "VoiceDrafts")
                : Path.Combine(_baseDraftRoot, safe);
            // Scope names are compared exactly and folders case-insensitively, matching Windows
            // path rules.
            bool changed = !string.Equals(_activeAccountScope, safe, StringComparison.Ordinal)
                || !string.Equals(_draftDirectory, next, StringComparison.OrdinalIgnoreCase);
            if (changed && _state != VoiceRecordingState.Idle)
                CancelAndDiscard();
            _activeAccountScope = safe;
            _draftDirectory = next;
            if (_usesDefaultStorageLayout)
                PurgeDirectoryFiles(_legacyGlobalDraftDirectory);
        }

        /// <summary>
        /// Cancels first, which also queues the background stop and delete, then empties the
        /// current draft folder and, with the default layout, the legacy folder.
        /// </summary>
        public void PurgeAllDraftFiles()
        {
            CancelAndDiscard();
            bool lockHeld = false;
            try
            {
                // Waits at most 750 ms for the lifecycle lock so that deleting does not overlap a
                // start or resume that is opening files. The purge runs whether or not the lock
                // was obtained.
                lockHeld = _lifecycleAsyncLock.Wait(750);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("voice", "purge_all_draft_files", ex);
            }
            try
            {
                PurgeDirectoryFiles(_draftDirectory);
                if (_usesDefaultStorageLayout)
                    PurgeDirectoryFiles(_legacyGlobalDraftDirectory);
            }
            finally
            {
                // Releases only if the wait succeeded, so the semaphore count never goes above
                // one.
                if (lockHeld)
                {
                    try { _lifecycleAsyncLock.Release(); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "purge_all_draft_files_release_gate", ex); }
                }
            }
        }

        /// <summary>
        /// Trims and lower-cases the key, hashes its UTF-8 bytes with SHA-256 and keeps 16 of 64
        /// hex characters. " Alice " and "alice" therefore share a folder, and the raw key never
        /// appears in a path.
        /// </summary>
        private static string ComputeSafeAccountFolder(string? accountKey)
        {
            if (string.IsNullOrWhiteSpace(accountKey))
                return "anon";
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(accountKey.Trim().ToLowerInvariant());
            byte[] hash = System.Security.Cryptography.SHA256.HashData(bytes);
            return Convert.ToHexString(hash).ToLowerInvariant()[..16];
        }

        /// <summary>
        /// Deletes only the top-level files in the folder; subfolders are left. Each file's failure
        /// is handled inside TryDeleteFile, and a failure to enumerate is logged.
        /// </summary>
        private static void PurgeDirectoryFiles(string dir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    return;
                foreach (string f in Directory.EnumerateFiles(dir))
                    TryDeleteFile(f);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("voice", "purge_directory_files_delete_file", ex);
            }
        }

        public event EventHandler? StateChanged;
        public event EventHandler? LiveWaveformTick;
        public event EventHandler? PreviewPlaybackChanged;
        public event EventHandler? MaxDurationReached;

        public VoiceRecordingState State => _state;
        public Func<(string DeviceId, string DeviceName)>? PreferredInputDeviceProvider { get; set; }
        public bool IsIdle => _state == VoiceRecordingState.Idle;
        public bool IsRecording => _state == VoiceRecordingState.Recording;
        public bool IsPausedPreview => _state == VoiceRecordingState.PausedPreview;
        public bool IsFinalizing => _state == VoiceRecordingState.Finalizing;
        public bool IsPreviewPlaying => _isPreviewPlaying;
        public double PreviewProgress => _previewProgress;
        public IReadOnlyList<double> StaticWaveformBars => _staticWaveformBars;

        /// <summary>
        /// Derived from bytes, not wall time, so paused time never counts. For example, 24,000
        /// bytes gives 24,000 × 1,000 / 96,000 = 250 ms, exactly the minimum valid length.
        /// </summary>
        public long ElapsedMilliseconds
        {
            get
            {
                var bytes = Interlocked.Read(ref _pcmBytesWritten);
                if (bytes <= 0) return 0;
                return (long)Math.Round(bytes * 1000.0 / BytesPerSecond);
            }
        }

        public TimeSpan ElapsedDuration => TimeSpan.FromMilliseconds(ElapsedMilliseconds);
        public string ElapsedTimeLabel => FormatElapsed(ElapsedDuration);
        /// <summary>
        /// Shows "position / total" once playback has started or been positioned, and the total
        /// alone otherwise; for example "0:03 / 0:10" or "0:10".
        /// </summary>
        public string PreviewTimeLabel
        {
            get
            {
                TimeSpan total = _previewDuration > ElapsedDuration ? _previewDuration : ElapsedDuration;
                if (_isPreviewPlaying || _previewPosition > TimeSpan.Zero)
                    return FormatElapsed(_previewPosition) + " / " + FormatElapsed(total);
                return FormatElapsed(total);
            }
        }

        // ------------------------------------------------------------------
        // Microphone / hardware availability
        // ------------------------------------------------------------------
        public static (MicrophoneCheckStatus Status, string Message) CheckMicrophoneAvailability()
        {
            // A device count of zero means no hardware. An exception from the native call, for
            // example winmm not loading, is reported as hardware that cannot be enumerated.
            try
            {
                if (waveInGetNumDevs() == 0)
                    return (MicrophoneCheckStatus.NoHardware, "No microphone detected. Connect a microphone and try again.");
            }
            catch
            {
                return (MicrophoneCheckStatus.NoHardware, "Audio input hardware could not be enumerated on this PC.");
            }

            // Privacy settings are checked only after hardware is found, so a PC without a
            // microphone never gets the privacy message.
            if (IsWindowsMicPrivacyBlocked())
                return (MicrophoneCheckStatus.PrivacyBlocked, "Microphone access is blocked in Windows Privacy settings (Settings > Privacy > Microphone).");

            return (MicrophoneCheckStatus.Available, string.Empty);
        }

        /// <summary>
        /// Reads the per-user consent value for all apps and then the one for non-packaged desktop
        /// apps; "Deny" in either counts as blocked. A missing key or any registry error counts as
        /// not blocked.
        /// </summary>
        private static bool IsWindowsMicPrivacyBlocked()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone", false);
                string? globalValue = key?.GetValue("Value") as string;
                if (string.Equals(globalValue, "Deny", StringComparison.OrdinalIgnoreCase))
                    return true;

                using var nonPackagedKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged", false);
                string? appValue = nonPackagedKey?.GetValue("Value") as string;
                if (string.Equals(appValue, "Deny", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Synchronous start on the calling thread. Unlike StartRecordingAsync it neither moves the
        /// generation nor takes the lifecycle lock.
        /// </summary>
        public bool StartRecording(out string errorMessage, out bool isPrivacyBlocked)
        {
            errorMessage = string.Empty;
            isPrivacyBlocked = false;
            if (_disposed)
            {
                errorMessage = "Voice recorder is unavailable.";
                return false;
            }
            if (_state != VoiceRecordingState.Idle)
            {
                errorMessage = "A voice recording is already active.";
                return false;
            }

            var (status, message) = CheckMicrophoneAvailability();
            if (status != MicrophoneCheckStatus.Available)
            {
                errorMessage = message;
                isPrivacyBlocked = status == MicrophoneCheckStatus.PrivacyBlocked;
                return false;
            }

            // Releases the preview player before a new draft takes over the shared path fields.
            ReleasePreviewPlayer();

            try
            {
                Directory.CreateDirectory(_draftDirectory);
            }
            catch (Exception ex)
            {
                errorMessage = "Could not prepare audio draft folder: " + ex.Message;
                return false;
            }

            // With a 13-digit millisecond timestamp, "draft_" plus the timestamp and "_" take 20
            // characters, so the cut at 31 keeps 11 hex characters of the GUID.
            string wavPath = Path.Combine(_draftDirectory, $"draft_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}"[..31] + ".wav");
            try
            {
                // Writes a header with a zero data size so the file is well-formed before the
                // first patch. After the header write the stream sits at offset 44, so captured
                // PCM is appended after it.
                lock (_pcmWriteLock)
                {
                    _wavWriteStream = new FileStream(wavPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 16 * 1024, FileOptions.SequentialScan);
                    WriteWavHeader(_wavWriteStream, SampleRate, Channels, BitsPerSample, 0);
                    _wavWriteStream.Flush();
                }
            }
            catch (Exception ex)
            {
                CleanupFailedStart(wavPath);
                errorMessage = "Could not create temporary voice file: " + ex.Message;
                return false;
            }

            lock (_meterLock)
            {
                ResetLiveRingBuffer();
                _sessionAmplitudes.Clear();
            }
            // Resets all per-draft counters before capture starts, so the first drained buffer
            // counts from zero and the limit event is armed again.
            _activeWavPath = wavPath;
            Interlocked.Exchange(ref _pcmBytesWritten, 0);
            _normalizedPcmOffset = 0;
            _lastElapsedUiSeconds = -1;
            _maxDurationRaised = false;
            _previewPosition = TimeSpan.Zero;
            _previewDuration = TimeSpan.Zero;
            _previewProgress = 0;
            _isPreviewPlaying = false;
            _staticWaveformBars = BuildBaselineBars(StaticWaveformBarCount);

            // Capture is started last, after the stream exists, because the capture thread writes
            // into _wavWriteStream as soon as the first buffer completes.
            if (!StartWaveInCapture(out errorMessage, out isPrivacyBlocked))
            {
                CleanupFailedStart(wavPath);
                return false;
            }

            // State first, so the meter tick that follows passes its Recording check and shows the
            // new draft at once.
            SetState(VoiceRecordingState.Recording);
            _recordingUiTimer.Start();
            DispatchLiveMeterTick();
            return true;
        }

        /// <summary>
        /// Async start. It returns (false, "", false) without a message when disposed, not idle,
        /// already starting, or overtaken by a cancel.
        /// </summary>
        public async Task<(bool Started, string ErrorMessage, bool IsPrivacyBlocked)> StartRecordingAsync()
        {
            if (_disposed)
                return (false, "Voice recorder is unavailable.", false);
            if (_state != VoiceRecordingState.Idle)
                return (false, "A voice recording is already active.", false);
            if (Interlocked.CompareExchange(ref _startInFlight, 1, 0) != 0)
                return (false, string.Empty, false);

            // A new generation invalidates older in-flight pause, resume or finalize calls. It
            // also makes a pending CancelAndDiscard cleanup delete only its own file and leave
            // stopping the capture to this method.
            int gen = Interlocked.Increment(ref _recordSessionGen);
            string dir = _draftDirectory;
            // The path is built from the folder read before any await, while the file is created
            // in whatever _draftDirectory holds inside the lock; the two match unless the scope
            // changes in between.
            string wavPath = Path.Combine(dir, $"draft_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}"[..31] + ".wav");

            try
            {
                ReleasePreviewPlayer();
                var result = await Task.Run(async () =>
                {
                    await _lifecycleAsyncLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // A cancel or dispose that arrived while waiting for the lock ends the
                        // start here, before anything is opened.
                        if (_disposed || gen != Volatile.Read(ref _recordSessionGen) || _state != VoiceRecordingState.Idle)
                            return (false, string.Empty, false);

                        // Stops any capture session and closes any write stream left by an earlier
                        // draft, since a cancel overtaken by this start skips that step.
                        StopWaveInCapture();
                        CloseWavStreamForDiscard();

                        var (status, message) = CheckMicrophoneAvailability();
                        if (status != MicrophoneCheckStatus.Available)
                            return (false, message, status == MicrophoneCheckStatus.PrivacyBlocked);

                        try
                        {
                            Directory.CreateDirectory(_draftDirectory);
                        }
                        catch (Exception ex)
                        {
                            return (false, "Could not prepare audio draft folder: " + ex.Message, false);
                        }

                        try
                        {
                            lock (_pcmWriteLock)
                            {
                                _wavWriteStream = new FileStream(wavPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 16 * 1024, FileOptions.SequentialScan);
                                WriteWavHeader(_wavWriteStream, SampleRate, Channels, BitsPerSample, 0);
                                _wavWriteStream.Flush();
                            }
                        }
                        catch (Exception ex)
                        {
                            CleanupFailedStart(wavPath);
                            return (false, "Could not create temporary voice file: " + ex.Message, false);
                        }

                        lock (_meterLock)
                        {
                            ResetLiveRingBuffer();
                            _sessionAmplitudes.Clear();
                        }
                        _activeWavPath = wavPath;
                        Interlocked.Exchange(ref _pcmBytesWritten, 0);
                        _normalizedPcmOffset = 0;
                        _lastElapsedUiSeconds = -1;
                        _maxDurationRaised = false;
                        _previewPosition = TimeSpan.Zero;
                        _previewDuration = TimeSpan.Zero;
                        _previewProgress = 0;
                        _isPreviewPlaying = false;
                        _staticWaveformBars = BuildBaselineBars(StaticWaveformBarCount);

                        // The out message reuses the local from the availability check, and priv
                        // carries the privacy flag from the device open.
                        if (!StartWaveInCapture(out message, out bool priv))
                        {
                            CleanupFailedStart(wavPath);
                            return (false, message, priv);
                        }

                        // Checks the generation again after opening the device, because a cancel
                        // could land while waveInOpen ran; the device is then stopped and the file
                        // deleted.
                        if (_disposed || gen != Volatile.Read(ref _recordSessionGen))
                        {
                            StopWaveInCapture();
                            CleanupFailedStart(wavPath);
                            return (false, string.Empty, false);
                        }
                        return (true, string.Empty, false);
                    }
                    finally
                    {
                        _lifecycleAsyncLock.Release();
                    }
                });

                if (!result.Item1)
                    return result;
                // A cancel or dispose can also land between the background return and this line,
                // when capture is already running.
                if (_disposed || gen != Volatile.Read(ref _recordSessionGen))
                {
                    // Cleanup runs under the lifecycle lock. If another draft now owns
                    // _activeWavPath, only this file is deleted and the newer capture is left
                    // alone. Otherwise capture is stopped, the stream closed and the draft cleared
                    // with its file.
                    _ = Task.Run(async () =>
                    {
                        await _lifecycleAsyncLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            if (!_disposed && !string.Equals(_activeWavPath, wavPath, StringComparison.OrdinalIgnoreCase))
                            {
                                TryDeleteFile(wavPath);
                                return;
                            }
                            StopWaveInCapture();
                            CloseWavStreamForDiscard();
                            ClearDraftState(true);
                        }
                        catch (Exception ex)
                        {
                            DiscussDiagnosticLogger.TraceSwallowed("voice", "start_recording_async_delete_file", ex);
                        }
                        finally
                        {
                            _lifecycleAsyncLock.Release();
                        }
                    });
                    return (false, string.Empty, false);
                }

                // This await does not use ConfigureAwait(false), so when called from the UI thread
                // the state change and timer start run back on it.
                SetState(VoiceRecordingState.Recording);
                _recordingUiTimer.Start();
                DispatchLiveMeterTick();
                return (true, string.Empty, false);
            }
            finally
            {
                // Cleared on every exit path so later starts are possible.
                Interlocked.Exchange(ref _startInFlight, 0);
            }
        }

        /// <summary>
        /// Async pause. It stops the meter timer at once, then stops capture and patches the file
        /// off the calling thread, since normalization rewrites the new segment on disk.
        /// </summary>
        public async Task<bool> PauseToPreviewAsync()
        {
            if (_disposed || _state != VoiceRecordingState.Recording)
                return false;
            int gen = Volatile.Read(ref _recordSessionGen);
            _recordingUiTimer.Stop();
            await Task.Run(async () =>
            {
                await _lifecycleAsyncLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Capture stops before the patch so that no buffer is appended after the
                    // header is rewritten with the final size.
                    StopWaveInCapture();
                    CloseAndPatchActiveWavStream();
                }
                finally
                {
                    _lifecycleAsyncLock.Release();
                }
            });
            // A cancel during the background step moves the generation or the state; the pause
            // then reports false and leaves the draft to that cancel.
            if (_disposed || gen != Volatile.Read(ref _recordSessionGen))
                return false;
            if (_state != VoiceRecordingState.Recording)
                return false;
            lock (_meterLock)
            {
                // Builds the static bars from the whole draft's amplitudes, including earlier
                // segments, not just the last one.
                _staticWaveformBars = BuildStaticWaveformBars(_sessionAmplitudes);
            }
            _previewPosition = TimeSpan.Zero;
            // Seeds the preview duration from the byte count until the MediaPlayer reports its
            // own.
            _previewDuration = ElapsedDuration;
            _previewProgress = 0;
            _isPreviewPlaying = false;
            SetState(VoiceRecordingState.PausedPreview);
            PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Async resume. It appends to the same draft file, so every segment ends up as one
        /// continuous recording.
        /// </summary>
        public async Task<(bool Resumed, string ErrorMessage, bool IsPrivacyBlocked)> ResumeRecordingAsync()
        {
            if (_disposed || _state != VoiceRecordingState.PausedPreview)
                return (false, "No paused recording to resume.", false);
            // For example, at 600 s or more this returns "Maximum voice note duration (10 minutes)
            // reached."
            if (ElapsedDuration.TotalSeconds >= MaxRecordingSeconds)
                return (false, $"Maximum voice note duration ({MaxRecordingSeconds / 60} minutes) reached.", false);
            string wavPath = _activeWavPath;
            int gen = Volatile.Read(ref _recordSessionGen);

            // The player is released before reopening because the draft is reopened with
            // FileShare.None, which fails while any other handle to the file is open.
            _previewTimer.Stop();
            ReleasePreviewPlayer();
            _isPreviewPlaying = false;
            _previewPosition = TimeSpan.Zero;
            _previewProgress = 0;

            var opened = await Task.Run(async () =>
            {
                await _lifecycleAsyncLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The fourth item marks a missing draft file, which leads to a full discard
                    // after the await rather than just an error.
                    if (_disposed || gen != Volatile.Read(ref _recordSessionGen))
                        return (false, string.Empty, false, false);
                    if (string.IsNullOrWhiteSpace(wavPath) || !File.Exists(wavPath))
                        return (false, "Voice draft file is no longer available.", false, true);

                    var (status, message) = CheckMicrophoneAvailability();
                    if (status != MicrophoneCheckStatus.Available)
                        return (false, message, status == MicrophoneCheckStatus.PrivacyBlocked, false);

                    try
                    {
                        lock (_pcmWriteLock)
                        {
                            _wavWriteStream = OpenWavStreamWithRetry(wavPath);
                            _wavWriteStream.Seek(0, SeekOrigin.End);
                            // The PCM count is recomputed from the file length instead of trusted
                            // from memory. For example, a 480,044-byte file gives 480,000 bytes,
                            // which is 5,000 ms.
                            long currentPcm = Math.Max(0, _wavWriteStream.Length - 44);
                            Interlocked.Exchange(ref _pcmBytesWritten, currentPcm);
                        }
                    }
                    catch (Exception ex)
                    {
                        return (false, "Could not reopen voice draft: " + ex.Message, false, false);
                    }

                    if (!StartWaveInCapture(out message, out bool priv))
                    {
                        // Skipping normalization here is harmless because nothing was recorded
                        // after the reopen; the patch only closes the stream with the current
                        // size.
                        CloseAndPatchActiveWavStream(true);
                        return (false, message, priv, false);
                    }

                    if (_disposed || gen != Volatile.Read(ref _recordSessionGen))
                    {
                        StopWaveInCapture();
                        CloseAndPatchActiveWavStream(true);
                        return (false, string.Empty, false, false);
                    }
                    return (true, string.Empty, false, false);
                }
                finally
                {
                    _lifecycleAsyncLock.Release();
                }
            });

            // A missing file means the draft cannot continue, so its state is discarded as well as
            // reported.
            if (opened.Item4)
            {
                CancelAndDiscard();
                return (false, opened.Item2, opened.Item3);
            }
            if (!opened.Item1)
                return (false, opened.Item2, opened.Item3);
            // Same late-cancel handling as in StartRecordingAsync: if another draft has taken the
            // path, only this file is deleted; otherwise capture is stopped and the draft cleared.
            if (_disposed || gen != Volatile.Read(ref _recordSessionGen))
            {
                _ = Task.Run(async () =>
                {
                    await _lifecycleAsyncLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (!_disposed && !string.Equals(_activeWavPath, wavPath, StringComparison.OrdinalIgnoreCase))
                        {
                            TryDeleteFile(wavPath);
                            return;
                        }
                        StopWaveInCapture();
                        CloseWavStreamForDiscard();
                        ClearDraftState(true);
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("voice", "resume_recording_async_delete_file", ex);
                    }
                    finally
                    {
                        _lifecycleAsyncLock.Release();
                    }
                });
                return (false, string.Empty, false);
            }
            SetState(VoiceRecordingState.Recording);
            _recordingUiTimer.Start();
            DispatchLiveMeterTick();
            return (true, string.Empty, false);
        }

        /// <summary>
        /// Synchronous pause with the same steps as PauseToPreviewAsync. Stopping capture and
        /// normalizing run on the calling thread.
        /// </summary>
        public bool PauseToPreview()
        {
            if (_disposed || _state != VoiceRecordingState.Recording)
                return false;

            _recordingUiTimer.Stop();
            StopWaveInCapture();
            CloseAndPatchActiveWavStream();

            lock (_meterLock)
            {
                _staticWaveformBars = BuildStaticWaveformBars(_sessionAmplitudes);
            }
            _previewPosition = TimeSpan.Zero;
            _previewDuration = ElapsedDuration;
            _previewProgress = 0;
            _isPreviewPlaying = false;
            SetState(VoiceRecordingState.PausedPreview);
            PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Synchronous resume with the same checks as ResumeRecordingAsync, but with no generation
        /// re-checks and no lifecycle lock.
        /// </summary>
        public bool ResumeRecording(out string errorMessage, out bool isPrivacyBlocked)
        {
            errorMessage = string.Empty;
            isPrivacyBlocked = false;
            if (_disposed || _state != VoiceRecordingState.PausedPreview)
            {
                errorMessage = "No paused recording to resume.";
                return false;
            }
            TimeSpan currentDuration = ElapsedDuration;
            if (currentDuration.TotalSeconds >= MaxRecordingSeconds)
            {
                errorMessage = $"Maximum voice note duration ({MaxRecordingSeconds / 60} minutes) reached.";
                return false;
            }
            // A draft file deleted behind the service's back ends the draft instead of leaving a
            // PausedPreview that has nothing to play.
            if (string.IsNullOrWhiteSpace(_activeWavPath) || !File.Exists(_activeWavPath))
            {
                errorMessage = "Voice draft file is no longer available.";
                CancelAndDiscard();
                return false;
            }

            var (status, message) = CheckMicrophoneAvailability();
            if (status != MicrophoneCheckStatus.Available)
            {
                errorMessage = message;
                isPrivacyBlocked = status == MicrophoneCheckStatus.PrivacyBlocked;
                return false;
            }

            _previewTimer.Stop();
            ReleasePreviewPlayer();
            _isPreviewPlaying = false;
            _previewPosition = TimeSpan.Zero;
            _previewProgress = 0;

            try
            {
                lock (_pcmWriteLock)
                {
                    _wavWriteStream = OpenWavStreamWithRetry(_activeWavPath);
                    _wavWriteStream.Seek(0, SeekOrigin.End);
                    long currentPcm = Math.Max(0, _wavWriteStream.Length - 44);
                    Interlocked.Exchange(ref _pcmBytesWritten, currentPcm);
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Could not reopen voice draft: " + ex.Message;
                return false;
            }

            if (!StartWaveInCapture(out errorMessage, out isPrivacyBlocked))
            {
                CloseAndPatchActiveWavStream();
                return false;
            }

            SetState(VoiceRecordingState.Recording);
            _recordingUiTimer.Start();
            DispatchLiveMeterTick();
            return true;
        }

        /// <summary>
        /// Plays or pauses the draft while paused. It does nothing in other states or when the
        /// draft file is gone.
        /// </summary>
        public void TogglePreviewPlayback()
        {
            if (_disposed || _state != VoiceRecordingState.PausedPreview)
                return;

            if (_isPreviewPlaying)
            {
                PausePreviewPlayback();
                return;
            }

            if (string.IsNullOrWhiteSpace(_activeWavPath) || !File.Exists(_activeWavPath))
                return;

            if (_previewPlayer == null)
            {
                // A new player resumes from the stored fraction only when it lies strictly inside
                // (0.001, 0.995); positions at either end start from the beginning.
                double? resumeFraction = _previewProgress > 0.001 && _previewProgress < 0.995
                    ? _previewProgress
                    : null;
                CreatePreviewPlayerAndPlay(resumeFraction);
                return;
            }

            try
            {
                // An existing player that reached the end (fraction 0.995 or more) is rewound
                // before Play, so a second press replays from zero.
                if (_previewProgress >= 0.995)
                {
                    _previewPlayer.Position = TimeSpan.Zero;
                    _previewPosition = TimeSpan.Zero;
                    _previewProgress = 0;
                }
                _previewPlayer.Play();
                _isPreviewPlaying = true;
                _previewTimer.Start();
                PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Any failure to play falls back to the paused state, which also stops the
                // progress timer.
                PausePreviewPlayback();
            }
        }

        /// <summary>
        /// Safe to call with no player. PreviewPlaybackChanged fires only when the state actually
        /// goes from playing to paused.
        /// </summary>
        public void PausePreviewPlayback()
        {
            _previewTimer.Stop();
            try { _previewPlayer?.Pause(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "pause_preview_playback_stop", ex); }
            if (_isPreviewPlaying)
            {
                _isPreviewPlaying = false;
                PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Clamps the fraction to [0, 1] and maps it onto the larger known duration. For example,
        /// 0.25 of 10 s becomes a target of 2.5 s. It does nothing when no duration is known yet.
        /// </summary>
        public void SeekPreview(double fraction)
        {
            if (_disposed || _state != VoiceRecordingState.PausedPreview)
                return;

            double clamped = Math.Clamp(fraction, 0, 1);
            TimeSpan duration = _previewDuration > ElapsedDuration ? _previewDuration : ElapsedDuration;
            if (duration <= TimeSpan.Zero)
                return;
            TimeSpan target = TimeSpan.FromMilliseconds(duration.TotalMilliseconds * clamped);
            _previewPosition = target;
            _previewProgress = clamped;

            // Without a player, seeking creates one and starts playback at the target.
            if (_previewPlayer == null)
            {
                CreatePreviewPlayerAndPlay(clamped);
                return;
            }

            try
            {
                _previewPlayer.Position = target;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("voice", "seek_preview", ex);
            }
            PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns null when nothing can be sent: not recording or paused, too short, the file is
        /// missing, cancelled, or an error occurred. Otherwise the caller receives an M4A, or the
        /// WAV if transcoding fails, which is no longer tracked as a draft.
        /// </summary>
        public async Task<VoiceRecordingResult?> FinalizeForSendAsync(CancellationToken ct = default)
        {
            if (_disposed || (_state != VoiceRecordingState.Recording && _state != VoiceRecordingState.PausedPreview))
                return null;

            bool wasRecording = _state == VoiceRecordingState.Recording;

            int gen = Volatile.Read(ref _recordSessionGen);
            _recordingUiTimer.Stop();
            _previewTimer.Stop();
            ReleasePreviewPlayer();
            _isPreviewPlaying = false;
            // Moving to Finalizing before the first await means a second call, or a pause or
            // resume, sees a non-matching state and backs off.
            SetState(VoiceRecordingState.Finalizing);

            if (wasRecording)
            {
                await Task.Run(async () =>
                {
                    await _lifecycleAsyncLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        StopWaveInCapture();
                        CloseAndPatchActiveWavStream();
                    }
                    finally
                    {
                        _lifecycleAsyncLock.Release();
                    }
                });
                // After the stop-and-patch, a cancel or dispose that arrived meanwhile wins; the
                // draft is cleared only if nothing else has already moved the state.
                if (_disposed || gen != Volatile.Read(ref _recordSessionGen))
                {
                    if (_state == VoiceRecordingState.Finalizing)
                    {
                        ClearDraftState(true);
                        SetState(VoiceRecordingState.Idle);
                    }
                    return null;
                }
            }

            // For a paused draft the header was already patched and the last segment normalized at
            // pause time, so the file is used as it is.
            string wavPath = _activeWavPath;
            var totalBytes = Interlocked.Read(ref _pcmBytesWritten);
            var elapsedMs = totalBytes > 0 ? (long)Math.Round(totalBytes * 1000.0 / BytesPerSecond) : 0L;
            double[] staticBars;
            lock (_meterLock)
            {
                // Falls back to the last built bars when no amplitudes were collected.
                staticBars = _sessionAmplitudes.Count > 0 ? BuildStaticWaveformBars(_sessionAmplitudes) : _staticWaveformBars;
            }

            // Too-short or missing drafts are deleted and the state returns to Idle with no
            // result.
            if (elapsedMs < MinValidRecordingMs || totalBytes <= 0 || string.IsNullOrWhiteSpace(wavPath) || !File.Exists(wavPath))
            {
                ClearDraftState(true);
                SetState(VoiceRecordingState.Idle);
                return null;
            }

            var targetDir = Path.GetDirectoryName(wavPath);
            if (string.IsNullOrWhiteSpace(targetDir))
                targetDir = _draftDirectory;
            // Math.Round uses round-half-to-even, so 1,500 ms gives 2 s but 2,500 ms also gives 2
            // s; anything under 500 ms is raised to the 1 s minimum.
            int durationSeconds = Math.Max(1, (int)Math.Round(elapsedMs / 1000.0));
            // With a 13-digit timestamp the cut keeps "_" and 6 GUID hex characters after it; the
            // same stamp names both the M4A and the fallback WAV.
            string stamp = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}"[..20];
            string outPath = Path.Combine(targetDir, "memo_" + stamp + ".m4a");

            try
            {
                bool transcodeOk;
                if (TranscodeOverrideForTests != null)
                    transcodeOk = await TranscodeOverrideForTests(wavPath, outPath, ct);
                else
                    transcodeOk = await Task.Run(() => TranscodeWavToM4aAsync(wavPath, outPath, ct), ct);

                // A cancel, token or dispose that lands during the transcode discards both files,
                // even a finished one.
                if (_disposed || ct.IsCancellationRequested || gen != Volatile.Read(ref _recordSessionGen))
                {
                    TryDeleteFile(outPath);
                    TryDeleteFile(wavPath);
                    ClearDraftState(true);
                    if (_state != VoiceRecordingState.Idle)
                        SetState(VoiceRecordingState.Idle);
                    return null;
                }

                string fileToUse;
                // On success the WAV draft is no longer needed and is deleted.
                if (transcodeOk && File.Exists(outPath))
                {
                    fileToUse = outPath;
                    TryDeleteFile(wavPath);
                }
                else
                {
                    // Fallback: the WAV is renamed to a memo name, overwriting any file already
                    // there, so the caller gets a consistent name pattern.
                    string finalWavPath = Path.Combine(targetDir, "memo_" + stamp + ".wav");
                    TryDeleteFile(outPath);
                    if (!string.Equals(wavPath, finalWavPath, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Move(wavPath, finalWavPath, overwrite: true);
                        fileToUse = finalWavPath;
                    }
                    else
                    {
                        fileToUse = wavPath;
                    }
                }

                long byteSize = new FileInfo(fileToUse).Length;

                // False here, because the resulting file now belongs to the caller and must not be
                // deleted with the draft state.
                ClearDraftState(false);
                SetState(VoiceRecordingState.Idle);
                return new VoiceRecordingResult(fileToUse, Path.GetFileName(fileToUse), durationSeconds, byteSize, staticBars);
            }
            catch
            {
                // Any exception, including a failed rename, deletes the output and the draft, and
                // null is returned.
                TryDeleteFile(outPath);
                ClearDraftState(true);
                SetState(VoiceRecordingState.Idle);
                return null;
            }
        }

        /// <summary>
        /// Returns at once: the generation moves, timers and preview stop, and the state goes Idle
        /// on the calling thread. Stopping the device and deleting the file happen later, under the
        /// lifecycle lock.
        /// </summary>
        public void CancelAndDiscard()
        {
            int cancelGen = Interlocked.Increment(ref _recordSessionGen);
            _recordingUiTimer.Stop();
            _previewTimer.Stop();
            ReleasePreviewPlayer();
            _isPreviewPlaying = false;

            // The path is captured before ClearDraftState empties the field, so the background
            // task can still delete the file.
            string wavPath = _activeWavPath;
            ClearDraftState(false);

            if (_state != VoiceRecordingState.Idle)
                SetState(VoiceRecordingState.Idle);

            _ = Task.Run(async () =>
            {
                await _lifecycleAsyncLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // If a newer generation exists (a new start has begun), only this file is
                    // deleted; stopping the capture and closing the stream are left to the start,
                    // which does both itself.
                    if (!_disposed && cancelGen != Volatile.Read(ref _recordSessionGen))
                    {
                        TryDeleteFile(wavPath);
                        return;
                    }
                    StopWaveInCapture();
                    CloseWavStreamForDiscard();
                    TryDeleteFile(wavPath);
                }
                catch (Exception ex)
                {
                    DiscussDiagnosticLogger.TraceSwallowed("voice", "cancel_and_discard_delete_file", ex);
                }
                finally
                {
                    _lifecycleAsyncLock.Release();
                }
            });
        }

        /// <summary>
        /// Returns the ring oldest-first, so the newest value is always at the last index. For
        /// example, with _liveWriteIdx 5, index 71 reads slot 4 (the newest) and index 0 reads slot
        /// 5 (the oldest); adding 144 keeps the modulo operand non-negative.
        /// </summary>
        public double[] CopyLiveBarsOrdered()
        {
            var result = new double[LiveWaveformBarCount];
            lock (_meterLock)
            {
                for (int i = 0; i < LiveWaveformBarCount; i++)
                {
                    int rightAlignedIndex = (LiveWaveformBarCount - 1) - i;
                    int srcRing = (_liveWriteIdx - 1 - rightAlignedIndex + LiveWaveformBarCount * 2) % LiveWaveformBarCount;
                    result[i] = _liveBars[srcRing];
                }
            }
            return result;
        }

        /// <summary>
        /// Uses a fresh reference of 13,500 on each call, so there is no adaptation from one call
        /// to the next; only the smoothing state carries over.
        /// </summary>
        public static double ComputePerceptualAmplitude(ReadOnlySpan<short> pcmSamples, ref double smoothedAmplitude)
        {
            double refPeak = 13500.0;
            return ComputePerceptualAmplitude(pcmSamples, ref smoothedAmplitude, ref refPeak, out _);
        }

        /// <summary>
        /// Turns one buffer into a meter value in [0.08, 1]. It mixes peak and RMS, subtracts a
        /// noise gate, divides by an adaptive reference, takes a square root, then smooths with a
        /// fast rise and a slower fall. rawSpeechEnergy is the same ratio without smoothing, or 0
        /// for near-silence.
        /// </summary>
        public static double ComputePerceptualAmplitude(
            ReadOnlySpan<short> pcmSamples,
            ref double smoothedAmplitude,
            ref double adaptiveReferencePeak,
            out double rawSpeechEnergy)
        {
            int peakAbs = 0;
            long sumSq = 0;
            int n = pcmSamples.Length;
            for (int i = 0; i < n; i++)
            {
                // short.MinValue is mapped to 32,768 explicitly so its magnitude is never taken on
                // the 16-bit value.
                int av = pcmSamples[i] == short.MinValue ? 32768 : Math.Abs((int)pcmSamples[i]);
                if (av > peakAbs)
                    peakAbs = av;
                sumSq += av * (long)av;
            }
            double rms = n > 0 ? Math.Sqrt((double)sumSq / n) : 0;
            // For example, a steady signal of 1,000 gives peak 1,000 and RMS 1,000, so mixed = 680
            // + 640 = 1,320 and excess = 1,190 after the 130 gate.
            double mixed = peakAbs * 0.68 + rms * 0.64;
            double noiseGate = 130.0;
            double excess = Math.Max(0.0, mixed - noiseGate);

            if (adaptiveReferencePeak < DefaultAdaptivePeakFloor)
                adaptiveReferencePeak = DefaultAdaptivePeakFloor;
            // Loud input pulls the reference up quickly: excess 10,000 against 3,800 gives 3,800 ×
            // 0.35 + 10,000 × 0.65 = 7,830, capped at 16,500. Quieter input lets it decay by 0.992
            // per buffer plus 30.4, whose fixed point is exactly 3,800, so it settles back on the
            // floor.
            if (excess > adaptiveReferencePeak)
                adaptiveReferencePeak = Math.Min(MaxAdaptivePeakCeiling, adaptiveReferencePeak * 0.35 + excess * 0.65);
            else
                adaptiveReferencePeak = Math.Max(DefaultAdaptivePeakFloor, adaptiveReferencePeak * 0.992 + 30.4);

            // Excess of 10 or less counts as silence for the session waveform. Otherwise the value
            // is the unsmoothed square-root ratio, with no idle floor.
            rawSpeechEnergy = excess <= 10.0
                ? 0.0
                : Math.Sqrt(Math.Clamp(excess / adaptiveReferencePeak, 0.0, 1.0));

            // Continuing the example: raw = sqrt(1,190 / 3,800) ≈ 0.56, and from an idle 0.08 the
            // rise gives 0.08 × 0.24 + 0.56 × 0.76 ≈ 0.44. Falling values keep 48 % of the old
            // level instead of 24 %.
            double raw = Math.Sqrt(Math.Clamp(excess / adaptiveReferencePeak, 0.0, 1.0));
            if (raw > smoothedAmplitude)
                smoothedAmplitude = smoothedAmplitude * 0.24 + raw * 0.76;
            else
                smoothedAmplitude = smoothedAmplitude * 0.48 + raw * 0.52;
            smoothedAmplitude = Math.Clamp(smoothedAmplitude, IdleBarAmplitude, 1.0);
            return smoothedAmplitude;
        }

        /// <summary>
        /// First-order RC high-pass at 85 Hz over little-endian 16-bit PCM. It rewrites the bytes
        /// in place and also fills decodedOut with the filtered samples for metering. prevIn and
        /// prevOut carry the filter across calls, so consecutive buffers filter as one stream.
        /// </summary>
        public static void ApplyVoiceHighPassFilterInPlace(
            Span<byte> pcmLeBytes,
            Span<short> decodedOut,
            ref double prevIn,
            ref double prevOut,
            int sampleRate = SampleRate)
        {
            // Processes only as many whole samples as both spans can hold; an odd trailing byte is
            // left as it is.
            int sampleCount = Math.Min(pcmLeBytes.Length / 2, decodedOut.Length);
            if (sampleCount <= 0)
                return;

            const double cutoffHz = 85.0;
            // At 48 kHz, dt ≈ 20.8 µs and RC ≈ 1.87 ms, so alpha ≈ 0.989. Sample rates below 8,000
            // are treated as 8,000.
            double dt = 1.0 / Math.Max(8000, sampleRate);
            double rc = 1.0 / (2.0 * Math.PI * cutoffHz);
            double alpha = rc / (rc + dt);
            double rin = prevIn;
            double rout = prevOut;

            for (int i = 0; i < sampleCount; i++)
            {
                int byteIndex = i * 2;
                double x = (short)(pcmLeBytes[byteIndex] | (pcmLeBytes[byteIndex + 1] << 8));
                // y[n] = alpha × (y[n-1] + x[n] − x[n-1]) removes DC: a step from 0 to 1,000
                // outputs about 989, then 978, decaying toward zero while the input stays
                // constant.
                double y = alpha * (rout + x - rin);
                rin = x;
                rout = y;

                // The clamp to ±32,767 keeps the cast in range and means the filter never emits
                // −32,768.
                short filtered = (short)(int)Math.Round(Math.Clamp(y, -32767.0, 32767.0));
                decodedOut[i] = filtered;
                pcmLeBytes[byteIndex] = unchecked((byte)(filtered & 0xff));
                pcmLeBytes[byteIndex + 1] = unchecked((byte)((filtered >> 8) & 0xff));
            }

            prevIn = rin;
            prevOut = rout;
        }

        /// <summary>
        /// Resamples any number of levels to 8..96 bars, stretching short input by linear
        /// interpolation and shrinking long input by buckets. It then rescales between the quietest
        /// and loudest bucket and quantizes to 32 steps in [0.08, 1]. Empty or near-silent input
        /// gives flat baseline bars of 0.22.
        /// </summary>
        public static double[] BuildStaticWaveformBars(IReadOnlyList<double> samples, int targetBars = StaticWaveformBarCount)
        {
            int bars = Math.Clamp(targetBars, 8, 96);
            if (samples == null || samples.Count == 0)
                return BuildBaselineBars(bars);

            double[] buckets = new double[bars];
            if (samples.Count <= bars)
            {
                for (int i = 0; i < bars; i++)
                {
                    // For example, 3 samples [0, 0.5, 1] stretched to 8 bars: bar 4 has srcPos 8/7
                    // ≈ 1.143, so it is 0.5 × 0.857 + 1 × 0.143 ≈ 0.571. When the sample count
                    // equals the bar count the mapping is the identity.
                    double srcPos = samples.Count == 1 ? 0 : i * (samples.Count - 1.0) / (bars - 1.0);
                    int i0 = (int)Math.Floor(srcPos);
                    int i1 = Math.Min(samples.Count - 1, i0 + 1);
                    double frac = srcPos - i0;
                    buckets[i] = Math.Max(0.0, samples[i0] * (1.0 - frac) + samples[i1] * frac);
                }
            }
            else
            {
                // For example, 1,000 samples into 46 bars gives about 21.74 per bar; bar 1 covers
                // samples 21 to 43, so neighbouring buckets share edge samples. Each bucket is 72
                // % peak and 28 % mean.
                double bucketSize = samples.Count / (double)bars;
                for (int i = 0; i < bars; i++)
                {
                    int start = (int)Math.Floor(i * bucketSize);
                    int end = Math.Min(samples.Count, (int)Math.Ceiling((i + 1) * bucketSize));
                    if (end <= start)
                        end = Math.Min(samples.Count, start + 1);

                    double bucketPeak = 0.0;
                    double bucketSum = 0.0;
                    int count = end - start;
                    for (int j = start; j < end; j++)
                    {
                        double v = Math.Max(0.0, samples[j]);
                        if (v > bucketPeak)
                            bucketPeak = v;
                        bucketSum += v;
                    }
                    double bucketAvg = count > 0 ? bucketSum / count : 0.0;
                    buckets[i] = bucketPeak * 0.72 + bucketAvg * 0.28;
                }
            }

            double peak = 0.0;
            double minLevel = double.MaxValue;
            for (int i = 0; i < bars; i++)
            {
                if (buckets[i] > peak)
                    peak = buckets[i];
                if (buckets[i] < minLevel)
                    minLevel = buckets[i];
            }
            // A loudest bucket of 0.09 or less is treated as silence.
            if (peak <= 0.09)
                return BuildBaselineBars(bars);

            double[] normalized = new double[bars];
            // When the spread is over 0.03, the floor is 85 % of the quietest bucket, so quiet
            // passages do not sit at the very bottom. The range is kept at 0.05 or more to avoid
            // dividing by tiny values.
            double floor = peak - minLevel > 0.03 ? minLevel * 0.85 : 0.0;
            double range = Math.Max(0.05, peak - floor);
            for (int i = 0; i < bars; i++)
            {
                double unit = Math.Clamp((buckets[i] - floor) / range, 0.0, 1.0);
                // For example, with peak 0.8 and minimum 0.2 the floor is 0.17 and the range 0.63.
                // A bucket of 0.5 gives unit ≈ 0.524, then a curve of ≈ 0.566, then step 18 of 31,
                // so the bar is 0.08 + 18 / 31 × 0.92 ≈ 0.614. The peak bucket maps to 1.0.
                double curved = Math.Pow(unit, 0.88);
                int quantized = (int)Math.Round(curved * 31.0);
                double mapped = IdleBarAmplitude + (quantized / 31.0) * 0.92;
                normalized[i] = Math.Clamp(mapped, IdleBarAmplitude, 1.0);
            }
            return normalized;
        }

        /// <summary>
        /// Builds bars straight from a WAV file by taking one peak per evenly spaced stride. It
        /// assumes a 44-byte header and 16-bit samples. It returns null for missing, tiny or
        /// unreadable files or when there are fewer samples than bars.
        /// </summary>
        public static double[]? ExtractWaveformBarsFromWavFile(string wavPath, int targetBars = StaticWaveformBarCount)
        {
            if (string.IsNullOrWhiteSpace(wavPath) || !File.Exists(wavPath))
                return null;
            try
            {
                using FileStream fs = new FileStream(wavPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs.Length <= 64)
                    return null;
                long pcmBytes = fs.Length - 44;
                int bars = Math.Clamp(targetBars, 8, 96);
                // Samples are counted as (length − 44) / 2 and capped so the int cannot overflow.
                int pcmSamples = (int)Math.Min(int.MaxValue / 2, pcmBytes / 2);
                if (pcmSamples < bars)
                    return null;

                fs.Seek(44, SeekOrigin.Begin);
                var rawBars = new double[bars];
                // For example, 10 s is 480,000 samples; over 46 bars the stride is 10,434 samples,
                // and each read covers the whole 20,868-byte stride. Strides above 16,384 samples
                // read only their first 32 KiB.
                int stride = Math.Max(1, pcmSamples / bars);
                byte[] chunk = new byte[Math.Min(32 * 1024, stride * 2)];
                for (int b = 0; b < bars; b++)
                {
                    long offset = 44 + (long)b * stride * 2;
                    if (offset >= fs.Length)
                        break;
                    fs.Seek(offset, SeekOrigin.Begin);
                    int toRead = (int)Math.Min(chunk.Length, fs.Length - offset);
                    toRead &= ~1;
                    int read = fs.Read(chunk, 0, toRead);
                    int peak = 0;
                    for (int k = 0; k + 1 < read; k += 2)
                    {
                        short s = (short)(chunk[k] | (chunk[k + 1] << 8));
                        int av = s == short.MinValue ? 32768 : Math.Abs((int)s);
                        if (av > peak)
                            peak = av;
                    }
                    // Unlike the live meter, this uses a fixed gate of 140 and a fixed reference
                    // of 24,500, so stored files map the same way every time.
                    double noiseGate = 140.0;
                    double excess = Math.Max(0.0, peak - noiseGate);
                    rawBars[b] = Math.Sqrt(Math.Clamp(excess / 24500.0, 0.0, 1.0));
                }

                // rawBars already has exactly `bars` entries, so the interpolation branch maps
                // them one to one before normalizing.
                return BuildStaticWaveformBars(rawBars, bars);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Boosts quiet speech in one PCM range of the file. A first pass finds frame peaks, a
        /// second pass applies a single gain with a soft knee. Offsets are relative to the PCM
        /// start and are rounded down to whole samples. Ranges under 512 bytes, silent audio, or a
        /// gain of 1.12 or less leave the file untouched, and any exception is swallowed.
        /// </summary>
        public static void NormalizeWavSegmentInPlace(string wavPath, long pcmStartByteOffset, long pcmEndByteOffset)
        {
            if (string.IsNullOrWhiteSpace(wavPath) || !File.Exists(wavPath))
                return;

            long startOffset = Math.Max(0, pcmStartByteOffset) & ~1L;
            long endOffset = Math.Max(startOffset, pcmEndByteOffset) & ~1L;
            if (endOffset - startOffset < 512)
                return;

            Interlocked.Increment(ref _normalizationInvocationCountForTests);

            try
            {
                const int chunkSize = 32 * 1024;
                using FileStream fs = OpenWavStreamWithRetry(wavPath);
                long fileStart = 44 + startOffset;
                // Stops at the real end of the file when it is shorter than the requested range.
                long availablePcm = Math.Min(fs.Length, 44 + endOffset) - fileStart;
                if (availablePcm <= 0 || (availablePcm & 1L) != 0)
                    availablePcm &= ~1L;
                if (availablePcm < 512)
                    return;

                byte[] buffer = new byte[chunkSize];
                var amplitudes = new System.Collections.Generic.List<int>(256);
                int globalPeak = 0;

                fs.Seek(fileStart, SeekOrigin.Begin);
                long remainingPcm = availablePcm;
                int framePeak = 0;
                int framePeakCount = 0;
                while (remainingPcm > 0)
                {
                    int toRead = (int)Math.Min(buffer.Length, remainingPcm);
                    toRead &= ~1;
                    int read = fs.Read(buffer, 0, toRead);
                    if (read <= 0)
                        break;

                    remainingPcm -= read;
                    for (int i = 0; i + 1 < read; i += 2)
                    {
                        short sample = (short)(buffer[i] | (buffer[i + 1] << 8));
                        int av = sample == short.MinValue ? 32768 : Math.Abs((int)sample);
                        if (av > globalPeak)
                            globalPeak = av;
                        if (av > framePeak)
                            framePeak = av;

                        // The counter grows by 2 per sample but is compared against 1,920, so each
                        // frame is 960 samples, which is 20 ms. Frames whose peak is under 240 are
                        // left out of the statistics as silence.
                        framePeakCount += 2;
                        if (framePeakCount >= SamplesPerBuffer)
                        {
                            if (framePeak >= 240)
                                amplitudes.Add(framePeak);
                            framePeak = 0;
                            framePeakCount = 0;
                        }
                    }
                }

                if (framePeak >= 240)
                    amplitudes.Add(framePeak);
                if (amplitudes.Count == 0 || globalPeak < 240)
                    return;

                // For example, 100 loud frames give index 95. The reference is the larger of that
                // frame peak and 72 % of the global peak, so a single spike cannot raise the gain
                // much.
                amplitudes.Sort();
                int percentileIndex = Math.Clamp((int)Math.Floor(amplitudes.Count * 0.95), 0, amplitudes.Count - 1);
                int refPeak = Math.Max(amplitudes[percentileIndex], (int)(globalPeak * 0.72));
                if (refPeak <= 0)
                    return;

                const double targetPeak = 24500.0;
                // The gain is never below 1 and never above 8.5. For example, a reference of 6,480
                // gives 24,500 / 6,480 ≈ 3.78. A reference of 21,875 or more gives at most 1.12
                // and nothing is rewritten.
                double gain = Math.Clamp(targetPeak / refPeak, 1.0, 8.5);
                if (gain <= 1.12)
                    return;

                // Magnitudes above 24,500 bend through tanh. Because tanh stays below 1, output
                // stays below 24,500 + 7,700 = 32,200, the same limit the final clamp uses.
                const double softClipThreshold = 24500.0;
                const double softClipKnee = 7700.0;

                // Second pass: each chunk is read, processed and written back at the same offset,
                // so the position is reset before both the read and the write.
                fs.Seek(fileStart, SeekOrigin.Begin);
                long writePos = fileStart;
                remainingPcm = availablePcm;
                while (remainingPcm > 0)
                {
                    fs.Seek(writePos, SeekOrigin.Begin);
                    int toProcess = (int)Math.Min(buffer.Length, remainingPcm);
                    toProcess &= ~1;
                    int processed = fs.Read(buffer, 0, toProcess);
                    if (processed <= 0)
                        break;

                    for (int i = 0; i + 1 < processed; i += 2)
                    {
                        short raw = (short)(buffer[i] | (buffer[i + 1] << 8));
                        double boosted = raw * gain;
                        double absBoosted = Math.Abs(boosted);
                        if (absBoosted > softClipThreshold)
                        {
                            // Continuing the example, a sample of 9,000 is boosted to about
                            // 34,028, which is 1.237 knees over the threshold. tanh gives ≈ 0.845,
                            // so the sample is written as about 31,004.
                            double over = (absBoosted - softClipThreshold) / softClipKnee;
                            double soft = softClipThreshold + softClipKnee * Math.Tanh(over);
                            boosted = boosted >= 0 ? soft : -soft;
                        }

                        short outSample = (short)Math.Round(Math.Clamp(boosted, -32200.0, 32200.0));
                        buffer[i] = unchecked((byte)(outSample & 0xff));
                        buffer[i + 1] = unchecked((byte)((outSample >> 8) & 0xff));
                    }

                    fs.Seek(writePos, SeekOrigin.Begin);
                    fs.Write(buffer, 0, processed);
                    writePos += processed;
                    remainingPcm -= processed;
                }

                fs.Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the standard 44-byte PCM RIFF header at offset 0 and leaves the stream at offset
        /// 44. For example, 96,000 data bytes give a RIFF size of 96,036, which is the file length
        /// minus 8.
        /// </summary>
        public static void WriteWavHeader(Stream stream, int sampleRate, short channels, short bitsPerSample, long pcmDataBytes)
        {
            // The data size is clamped so that adding 36 for the RIFF size cannot overflow a uint.
            uint dataSize = (uint)Math.Clamp(pcmDataBytes, 0, uint.MaxValue - 36);
            uint chunkSize = dataSize + 36;
            short blockAlign = (short)(channels * (bitsPerSample / 8));
            int byteRate = sampleRate * blockAlign;
            Span<byte> header = stackalloc byte[44];
            header[0] = (byte)'R'; header[1] = (byte)'I'; header[2] = (byte)'F'; header[3] = (byte)'F';
            WriteUInt32LE(header.Slice(4, 4), chunkSize);
            header[8] = (byte)'W'; header[9] = (byte)'A'; header[10] = (byte)'V'; header[11] = (byte)'E';
            header[12] = (byte)'f'; header[13] = (byte)'m'; header[14] = (byte)'t'; header[15] = (byte)' ';
            WriteUInt32LE(header.Slice(16, 4), 16);
            WriteUInt16LE(header.Slice(20, 2), 1);
            WriteUInt16LE(header.Slice(22, 2), (ushort)channels);
            WriteUInt32LE(header.Slice(24, 4), (uint)sampleRate);
            WriteUInt32LE(header.Slice(28, 4), (uint)byteRate);
            WriteUInt16LE(header.Slice(32, 2), (ushort)blockAlign);
            WriteUInt16LE(header.Slice(34, 2), (ushort)bitsPerSample);
            header[36] = (byte)'d'; header[37] = (byte)'a'; header[38] = (byte)'t'; header[39] = (byte)'a';
            WriteUInt32LE(header.Slice(40, 4), dataSize);
            stream.Seek(0, SeekOrigin.Begin);
            stream.Write(header);
        }

        /// <summary>
        /// Opens the file exclusively, retrying briefly, so it must not be called while
        /// _wavWriteStream still holds the same file.
        /// </summary>
        public static void PatchWavHeader(string wavPath, long pcmDataBytes)
        {
            using FileStream fs = OpenWavStreamWithRetry(wavPath);
            WriteWavHeader(fs, SampleRate, Channels, BitsPerSample, pcmDataBytes);
            fs.Flush();
        }

        /// <summary>
        /// Converts the WAV to an AAC M4A file through Windows.Media.Transcoding. It tries 48 kHz
        /// mono at 128 kbps, then 44.1 kHz mono at 96 kbps, then the Low preset's own audio
        /// settings. It returns false and deletes partial output when no profile is accepted, the
        /// result is 64 bytes or less, or anything throws, including cancellation.
        /// </summary>
        public static async Task<bool> TranscodeWavToM4aAsync(string wavPath, string outputM4aPath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(wavPath) || !File.Exists(wavPath) || string.IsNullOrWhiteSpace(outputM4aPath))
                return false;
            try
            {
                string srcFull = Path.GetFullPath(wavPath);
                string dstFull = Path.GetFullPath(outputM4aPath);
                string? outDir = Path.GetDirectoryName(dstFull);
                if (string.IsNullOrWhiteSpace(outDir))
                    return false;
                Directory.CreateDirectory(outDir);

                var source = await Windows.Storage.StorageFile.GetFileFromPathAsync(srcFull).AsTask(ct).ConfigureAwait(false);
                var dstFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(outDir).AsTask(ct).ConfigureAwait(false);
                // ReplaceExisting lets every profile attempt below reuse the same destination
                // file.
                var dest = await dstFolder.CreateFileAsync(Path.GetFileName(dstFull), Windows.Storage.CreationCollisionOption.ReplaceExisting).AsTask(ct).ConfigureAwait(false);

                var transcoder = new Windows.Media.Transcoding.MediaTranscoder();
                var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateM4a(Windows.Media.MediaProperties.AudioEncodingQuality.High);
                profile.Audio = Windows.Media.MediaProperties.AudioEncodingProperties.CreateAac(48000, 1, 128000);

                var prep = await transcoder.PrepareFileTranscodeAsync(source, dest, profile).AsTask(ct).ConfigureAwait(false);
                // Each fallback applies only when preparation reports that the previous profile
                // cannot be used with this source.
                if (!prep.CanTranscode)
                {
                    profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateM4a(Windows.Media.MediaProperties.AudioEncodingQuality.Medium);
                    profile.Audio = Windows.Media.MediaProperties.AudioEncodingProperties.CreateAac(44100, 1, 96000);
                    prep = await transcoder.PrepareFileTranscodeAsync(source, dest, profile).AsTask(ct).ConfigureAwait(false);
                }
                if (!prep.CanTranscode)
                {
                    profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateM4a(Windows.Media.MediaProperties.AudioEncodingQuality.Low);
                    prep = await transcoder.PrepareFileTranscodeAsync(source, dest, profile).AsTask(ct).ConfigureAwait(false);
                }
                if (!prep.CanTranscode)
                {
                    TryDeleteFile(dstFull);
                    return false;
                }

                await prep.TranscodeAsync().AsTask(ct).ConfigureAwait(false);

                var outInfo = new FileInfo(dstFull);
                // An output of 64 bytes or less is treated as a failed encode even when
                // TranscodeAsync completed.
                if (!outInfo.Exists || outInfo.Length <= 64)
                {
                    TryDeleteFile(dstFull);
                    return false;
                }
                return true;
            }
            catch
            {
                TryDeleteFile(outputM4aPath);
                return false;
            }
        }

        /// <summary>
        /// Negative values show as zero. Under an hour the format is "m:ss", for example 75 s is
        /// "1:15"; from one hour on it is "h:mm:ss", for example 3,725 s is "1:02:05".
        /// </summary>
        public static string FormatElapsed(TimeSpan ts)
        {
            if (ts < TimeSpan.Zero)
                ts = TimeSpan.Zero;
            if (ts.TotalHours >= 1)
                return ts.ToString(@"h\:mm\:ss");
            return ts.ToString(@"m\:ss");
        }

        /// <summary>
        /// Falls back to an empty id and name if the preferences cannot be loaded, and the device
        /// lookup then receives those empty values.
        /// </summary>
        private static (string DeviceId, string DeviceName) LoadSavedInputDevice()
        {
            try
            {
                var prefs = DiscussAuthService.LoadAudioPreferences();
                return (prefs.InputDeviceId, prefs.InputDeviceName);
            }
            catch
            {
                return (string.Empty, string.Empty);
            }
        }

        // ------------------------------------------------------------------
        // Capture engine (classic waveIn)
        // ------------------------------------------------------------------
        private bool StartWaveInCapture(out string errorMessage, out bool isPrivacyBlocked)
        {
            errorMessage = string.Empty;
            isPrivacyBlocked = false;

            // Idempotent under _captureLock: if a session is already running, it is kept and
            // reported as started.
            lock (_captureLock)
            {
                if (_activeCaptureSession != null)
                    return true;

                var session = new WaveInCaptureSession();
                var waveFormat = new WaveFormatEx
                {
                    wFormatTag = WAVE_FORMAT_PCM,
                    nChannels = (ushort)Channels,
                    nSamplesPerSec = (uint)SampleRate,
                    wBitsPerSample = (ushort)BitsPerSample,
                    nBlockAlign = (ushort)BlockAlign,
                    nAvgBytesPerSec = (uint)BytesPerSecond,
                    cbSize = 0
                };

                try
                {
                    // An auto-reset event lets each driver signal wake the capture thread once;
                    // its raw handle is what waveInOpen receives with CALLBACK_EVENT.
                    session.CaptureEvent = new AutoResetEvent(false);
                    IntPtr eventHandle = session.CaptureEvent.SafeWaitHandle.DangerousGetHandle();
                    (string deviceId, string deviceName) saved = PreferredInputDeviceProvider?.Invoke()
                        ?? LoadSavedInputDevice();
                    // The preferred device comes from PreferredInputDeviceProvider when set,
                    // otherwise from the saved audio preferences.
                    uint deviceIndex = DiscussAudioDeviceService.ResolveInputDeviceIndex(saved.deviceId, saved.deviceName);
                    int openResult = waveInOpen(out session.HWaveIn, deviceIndex, ref waveFormat, eventHandle, IntPtr.Zero, CALLBACK_EVENT);
                    // When the chosen device fails to open, the system default (WAVE_MAPPER) is
                    // tried once, unless it was already the device that failed.
                    if (openResult != MMSYSERR_NOERROR || session.HWaveIn == IntPtr.Zero)
                    {
                        if (deviceIndex != WAVE_MAPPER)
                            openResult = waveInOpen(out session.HWaveIn, WAVE_MAPPER, ref waveFormat, eventHandle, IntPtr.Zero, CALLBACK_EVENT);
                    }
                    // The session is torn down before the error is mapped: in use, blocked by
                    // privacy settings, or a generic failure that includes the code.
                    if (openResult != MMSYSERR_NOERROR || session.HWaveIn == IntPtr.Zero)
                    {
                        lock (session.Sync)
                            CloseAndFreeCaptureSessionLocked(session, releaseMemory: true);
                        if (openResult == MMSYSERR_ALLOCATED)
                            errorMessage = "Microphone is currently in use by another application.";
                        else if (IsWindowsMicPrivacyBlocked())
                        {
                            isPrivacyBlocked = true;
                            errorMessage = "Microphone access is blocked in Windows Privacy settings (Settings > Privacy > Microphone).";
                        }
                        else
                            errorMessage = $"Could not open microphone (code {openResult}). Check your default Windows input device.";
                        return false;
                    }

                    // Each 3,840-byte buffer is pinned so the driver can fill it in place. Each
                    // header is copied into unmanaged memory, prepared and queued, so all eight
                    // buffers are with the driver before recording starts.
                    int hdrSize = Marshal.SizeOf<WaveHdr>();
                    for (int i = 0; i < NumBuffers; i++)
                    {
                        session.InBuffers[i] = new byte[BytesPerBuffer];
                        session.InDataHandles[i] = GCHandle.Alloc(session.InBuffers[i], GCHandleType.Pinned);
                        session.InHdrPtrs[i] = Marshal.AllocHGlobal(hdrSize);
                        var hdr = new WaveHdr
                        {
                            lpData = session.InDataHandles[i].AddrOfPinnedObject(),
                            dwBufferLength = (uint)BytesPerBuffer,
                            dwBytesRecorded = 0,
                            dwFlags = 0
                        };
                        Marshal.StructureToPtr(hdr, session.InHdrPtrs[i], false);
                        waveInPrepareHeader(session.HWaveIn, session.InHdrPtrs[i], hdrSize);
                        waveInAddBuffer(session.HWaveIn, session.InHdrPtrs[i], hdrSize);
                    }

                    session.NextBufferIndex = 0;
                    // Starting after all buffers are queued means no audio arrives without a
                    // buffer to hold it.
                    int startResult = waveInStart(session.HWaveIn);
                    if (startResult != MMSYSERR_NOERROR)
                    {
                        lock (session.Sync)
                            CloseAndFreeCaptureSessionLocked(session, releaseMemory: true);
                        errorMessage = $"Failed to start microphone capture (code {startResult}).";
                        return false;
                    }

                    // A background thread does not keep the process alive, and the raised priority
                    // helps drain buffers within the roughly 320 ms the queue can hold.
                    session.CaptureThread = new Thread(() => CaptureThreadLoop(session))
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.AboveNormal,
                        Name = "EVTAREL.Discuss.VoiceCapture"
                    };
                    // Published before the thread starts so StopWaveInCapture can find and stop it
                    // straight away.
                    _activeCaptureSession = session;
                    session.CaptureThread.Start();
                    return true;
                }
                catch (Exception ex)
                {
                    lock (session.Sync)
                        CloseAndFreeCaptureSessionLocked(session, releaseMemory: true);
                    errorMessage = "Failed to start microphone capture: " + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops one session. It requests the stop, calls waveInStop, wakes the thread and waits up
        /// to joinTimeoutMs for it. The session is closed in any case, but buffer memory is freed
        /// only when the thread is known to have finished; otherwise the loop frees it on exit,
        /// because StopRequested is already set.
        /// </summary>
        internal void StopCaptureSessionWithDeferredFree(WaveInCaptureSession session, int joinTimeoutMs = 1500)
        {
            nint hWaveIn;
            Thread? thread;
            AutoResetEvent? evt;
            lock (session.Sync)
            {
                session.StopRequested = true;
                hWaveIn = session.HWaveIn;
                thread = session.CaptureThread;
                evt = session.CaptureEvent;
            }

            // waveInStop and the wake-up run outside session.Sync so the capture thread can take
            // the lock, notice the stop and leave.
            if (hWaveIn != IntPtr.Zero)
            {
                try { waveInStop(hWaveIn); }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "stop_capture_session_with_deferred_free", ex); }
            }
            try { evt?.Set(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "stop_capture_session_with_deferred_free_2", ex); }

            bool joinOk = true;
            try
            {
                // Never waits for its own thread, since a thread joining itself would only wait
                // out the timeout.
                if (thread != null && thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId && thread.IsAlive)
                    joinOk = thread.Join(joinTimeoutMs);
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "stop_capture_session_with_deferred_free_3", ex); }

            lock (session.Sync)
            {
                // If the loop's own exit already closed the device, the handle is zero: no drain
                // runs and the close below returns at once through its flags.
                bool releaseMemory = joinOk || session.LoopExited || thread == null || !thread.IsAlive;
                if (releaseMemory && session.HWaveIn != IntPtr.Zero)
                {
                    try
                    {
                        var sampleScratch = new short[SamplesPerBuffer + 16];
                        DrainCompletedBuffersBatchLocked(session, requeueBuffers: false, ref sampleScratch);
                    }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "stop_capture_session_with_deferred_free_4", ex); }
                }

                // Closing runs even when memory is kept, so the device handle is always given
                // back.
                CloseAndFreeCaptureSessionLocked(session, releaseMemory);
            }
        }

        /// <summary>
        /// Detaches the session under _captureLock first, so a new start can open a fresh one while
        /// this one is being stopped.
        /// </summary>
        private void StopWaveInCapture()
        {
            WaveInCaptureSession? session;
            lock (_captureLock)
            {
                session = _activeCaptureSession;
                _activeCaptureSession = null;
            }
            if (session != null)
                StopCaptureSessionWithDeferredFree(session);
        }

        /// <summary>
        /// The caller must hold session.Sync. It resets the device so the driver returns every
        /// pending buffer, unprepares each header, then closes. Memory is freed only when
        /// releaseMemory is true. HandlesClosed and MemoryReleased make repeated calls harmless.
        /// </summary>
        private static void CloseAndFreeCaptureSessionLocked(WaveInCaptureSession session, bool releaseMemory)
        {
            int hdrSize = Marshal.SizeOf<WaveHdr>();
            if (!session.HandlesClosed && session.HWaveIn != IntPtr.Zero)
            {
                try { waveInReset(session.HWaveIn); }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_and_free_capture_session_locked", ex); }
                for (int i = 0; i < NumBuffers; i++)
                {
                    if (session.InHdrPtrs[i] != IntPtr.Zero)
                    {
                        try { waveInUnprepareHeader(session.HWaveIn, session.InHdrPtrs[i], hdrSize); }
                        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_and_free_capture_session_locked_2", ex); }
                    }
                }
                try { waveInClose(session.HWaveIn); }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_and_free_capture_session_locked_3", ex); }
                session.HWaveIn = IntPtr.Zero;
            }
            session.HandlesClosed = true;

            if (releaseMemory && !session.MemoryReleased)
            {
                for (int i = 0; i < NumBuffers; i++)
                {
                    if (session.InHdrPtrs[i] != IntPtr.Zero)
                    {
                        try { Marshal.FreeHGlobal(session.InHdrPtrs[i]); }
                        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_and_free_capture_session_locked_4", ex); }
                        session.InHdrPtrs[i] = IntPtr.Zero;
                    }
                    if (session.InDataHandles[i].IsAllocated)
                    {
                        try { session.InDataHandles[i].Free(); }
                        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_and_free_capture_session_locked_5", ex); }
                    }
                    session.InBuffers[i] = null!;
                }
                try { session.CaptureEvent?.Dispose(); }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_and_free_capture_session_locked_dispose", ex); }
                session.CaptureEvent = null;
                session.CaptureThread = null;
                session.MemoryReleased = true;
            }
        }

        /// <summary>Marks a capture worker loop exit; releases heap memory only when a stop was requested.</summary>
        internal static void CompleteCaptureSessionLoopExit(WaveInCaptureSession session)
        {
            // Runs in the loop's finally under session.Sync. When no stop was requested, the
            // memory stays for the stopping thread to free.
            lock (session.Sync)
            {
                session.LoopExited = true;
                if (session.StopRequested && !session.MemoryReleased)
                    CloseAndFreeCaptureSessionLocked(session, releaseMemory: true);
            }
        }

        /// <summary>
        /// Waits for the driver's signal, then drains completed buffers under session.Sync until a
        /// stop, a closed device or a disposed event ends the loop. Any other exception is
        /// swallowed, and the finally always records the exit.
        /// </summary>
        private void CaptureThreadLoop(WaveInCaptureSession session)
        {
            var sampleScratch = new short[SamplesPerBuffer + 16];
            try
            {
                while (true)
                {
                    AutoResetEvent? evt;
                    lock (session.Sync)
                    {
                        if (session.StopRequested || session.HandlesClosed || session.HWaveIn == IntPtr.Zero)
                            break;
                        evt = session.CaptureEvent;
                    }

                    try
                    {
                        // The 35 ms timeout is shorter than one 40 ms buffer, so a missed signal
                        // still leads to a drain before the next buffer finishes.
                        evt?.WaitOne(35);
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }

                    // The stop flags are checked again after waking, because a stop often is what
                    // set the event.
                    lock (session.Sync)
                    {
                        if (session.StopRequested || session.HandlesClosed || session.HWaveIn == IntPtr.Zero)
                            break;
                        DrainCompletedBuffersBatchLocked(session, requeueBuffers: true, ref sampleScratch);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // On a requested stop the device is still open here, so the last completed buffers
                // are taken before the exit below closes it.
                lock (session.Sync)
                {
                    if (session.StopRequested && !session.HandlesClosed && session.HWaveIn != IntPtr.Zero)
                    {
                        try
                        {
                            waveInStop(session.HWaveIn);
                            DrainCompletedBuffersBatchLocked(session, requeueBuffers: false, ref sampleScratch);
                        }
                        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "capture_thread_loop_final_drain", ex); }
                    }
                }
                CompleteCaptureSessionLoopExit(session);
            }
        }

        /// <summary>
        /// The caller must hold session.Sync. It handles completed buffers in queue order, at most
        /// eight per call, and stops at the first one the driver still owns. Each buffer is
        /// filtered, written, metered and then re-queued when requeueBuffers is set and no stop is
        /// pending.
        /// </summary>
        private void DrainCompletedBuffersBatchLocked(WaveInCaptureSession session, bool requeueBuffers, ref short[] sampleScratch)
        {
            int hdrSize = Marshal.SizeOf<WaveHdr>();
            for (int processed = 0; processed < NumBuffers; processed++)
            {
                IntPtr hdrPtr = session.InHdrPtrs[session.NextBufferIndex];
                if (hdrPtr == IntPtr.Zero)
                    break;
                // PtrToStructure copies the header, so changes to hdr reach the driver only
                // through the StructureToPtr below.
                var hdr = Marshal.PtrToStructure<WaveHdr>(hdrPtr);
                if ((hdr.dwFlags & WHDR_DONE) == 0)
                    break;

                int recorded = (int)hdr.dwBytesRecorded;
                byte[]? buffer = session.InBuffers[session.NextBufferIndex];
                if (recorded > 0 && buffer != null)
                {
                    // Uses whole samples only and never more than the buffer holds.
                    int safeRecorded = Math.Min(recorded, buffer.Length) & ~1;
                    if (safeRecorded > 0)
                    {
                        int sampleCount = safeRecorded / 2;
                        if (sampleScratch.Length < sampleCount)
                            sampleScratch = new short[sampleCount];

                        // Filtering happens before writing, so both the file and the meter get the
                        // high-passed audio.
                        ApplyVoiceHighPassFilterInPlace(
                            buffer.AsSpan(0, safeRecorded),
                            sampleScratch.AsSpan(0, sampleCount),
                            ref _hpPrevIn,
                            ref _hpPrevOut);
                        lock (_pcmWriteLock)
                        {
                            // Once the stream is closed or discarded, buffers still drained are
                            // metered but not written or counted.
                            if (_wavWriteStream != null)
                            {
                                _wavWriteStream.Write(buffer, 0, safeRecorded);
                                Interlocked.Add(ref _pcmBytesWritten, safeRecorded);
                            }
                        }

                        lock (_meterLock)
                        {
                            double value = ComputePerceptualAmplitude(
                                sampleScratch.AsSpan(0, sampleCount),
                                ref _smoothedAmplitude,
                                ref _adaptiveReferencePeak,
                                out double rawSpeech);
                            _liveBars[_liveWriteIdx] = value;
                            _liveWriteIdx = (_liveWriteIdx + 1) % LiveWaveformBarCount;
                            // Capped at 24,000 entries (960 s of 40 ms buffers) to bound memory.
                            if (_sessionAmplitudes.Count < 24000)
                                _sessionAmplitudes.Add(rawSpeech);
                        }

                        long pcmSnapshot = Interlocked.Read(ref _pcmBytesWritten);
                        // The event is raised once, when the byte count first reaches 600 s, and
                        // marshalled to the UI dispatcher.
                        if (!_maxDurationRaised && pcmSnapshot >= (long)MaxRecordingSeconds * BytesPerSecond)
                        {
                            _maxDurationRaised = true;
                            _dispatcher.InvokeAsync(() => MaxDurationReached?.Invoke(this, EventArgs.Empty));
                        }
                    }
                }

                // The driver's byte count and DONE flag are cleared before re-queueing, so the
                // next completion can be told apart from this one.
                if (requeueBuffers && !session.StopRequested && !session.HandlesClosed && session.HWaveIn != IntPtr.Zero)
                {
                    hdr.dwBytesRecorded = 0;
                    hdr.dwFlags &= ~WHDR_DONE;
                    Marshal.StructureToPtr(hdr, hdrPtr, false);
                    waveInAddBuffer(session.HWaveIn, hdrPtr, hdrSize);
                }

                // The index advances even when the buffer is not re-queued, so a final drain at
                // stop still walks the ring in order.
                session.NextBufferIndex = (session.NextBufferIndex + 1) % NumBuffers;
            }
        }

        /// <summary>
        /// Does nothing outside Recording. LiveWaveformTick fires on every timer tick, while
        /// StateChanged fires only when the whole-second value changes, so the elapsed label
        /// updates once per second.
        /// </summary>
        private void DispatchLiveMeterTick()
        {
            if (_disposed || _state != VoiceRecordingState.Recording)
                return;
            LiveWaveformTick?.Invoke(this, EventArgs.Empty);
            long sec = ElapsedMilliseconds / 1000;
            if (sec != _lastElapsedUiSeconds)
            {
                _lastElapsedUiSeconds = sec;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // ------------------------------------------------------------------
        // Preview playback
        // ------------------------------------------------------------------
        private void CreatePreviewPlayerAndPlay(double? seekFraction)
        {
            // Any earlier player is released first, so at most one player is attached to the
            // draft.
            ReleasePreviewPlayer();
            if (string.IsNullOrWhiteSpace(_activeWavPath) || !File.Exists(_activeWavPath))
                return;

            var player = new MediaPlayer();
            _previewPlayer = player;
            // Holds the seek fraction until MediaOpened supplies a real duration. It is applied
            // once and then cleared.
            double? pendingSeek = seekFraction;
            player.MediaOpened += (_, _) =>
            {
                _dispatcher.InvokeAsync(() =>
                {
                    // Events from a player that has since been replaced are ignored.
                    if (!ReferenceEquals(_previewPlayer, player))
                        return;
                    if (player.NaturalDuration.HasTimeSpan && player.NaturalDuration.TimeSpan > TimeSpan.Zero)
                        _previewDuration = player.NaturalDuration.TimeSpan;

                    if (pendingSeek.HasValue)
                    {
                        double frac = Math.Clamp(pendingSeek.Value, 0, 1);
                        pendingSeek = null;
                        TimeSpan duration = _previewDuration > ElapsedDuration ? _previewDuration : ElapsedDuration;
                        if (duration > TimeSpan.Zero)
                        {
                            TimeSpan target = TimeSpan.FromMilliseconds(duration.TotalMilliseconds * frac);
                            try { player.Position = target; }
                            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "create_preview_player_and_play", ex); }
                            _previewPosition = target;
                            _previewProgress = frac;
                        }
                    }

                    PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
                });
            };
            // At the end the player is paused and rewound, and the progress is reset, so the next
            // toggle starts from zero.
            _previewEndedHandler = (_, _) =>
            {
                _dispatcher.InvokeAsync(() =>
                {
                    if (!ReferenceEquals(_previewPlayer, player))
                        return;
                    _previewTimer.Stop();
                    _isPreviewPlaying = false;
                    _previewPosition = TimeSpan.Zero;
                    _previewProgress = 0;
                    try
                    {
                        player.Pause();
                        player.Position = TimeSpan.Zero;
                    }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "create_preview_player_and_play_stop", ex); }
                    PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
                });
            };
            player.MediaEnded += _previewEndedHandler;
            // A media failure simply pauses; the player stays attached until released.
            _previewFailedHandler = (_, _) =>
            {
                _dispatcher.InvokeAsync(() =>
                {
                    if (!ReferenceEquals(_previewPlayer, player))
                        return;
                    PausePreviewPlayback();
                });
            };
            player.MediaFailed += _previewFailedHandler;

            try
            {
                player.Open(new Uri(Path.GetFullPath(_activeWavPath), UriKind.Absolute));
                // A first seek is attempted before the media is open, using the byte-derived
                // duration, so the position and progress show the target at once; MediaOpened
                // applies it again.
                if (seekFraction.HasValue)
                {
                    TimeSpan currentDuration = _previewDuration > ElapsedDuration ? _previewDuration : ElapsedDuration;
                    if (currentDuration > TimeSpan.Zero)
                    {
                        TimeSpan absoluteTarget = TimeSpan.FromMilliseconds(currentDuration.TotalMilliseconds * seekFraction.Value);
                        try { player.Position = absoluteTarget; }
                        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "create_preview_player_and_play_2", ex); }
                        _previewPosition = absoluteTarget;
                        _previewProgress = seekFraction.Value;
                    }
                }
                player.Play();
                _isPreviewPlaying = true;
                _previewTimer.Start();
                PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                ReleasePreviewPlayer();
                _isPreviewPlaying = false;
                PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Polls the player every 55 ms while previewing. It updates the duration, clamps the
        /// position to [0, duration] and sets progress as position over duration; for example 2.5 s
        /// of 10 s is 0.25.
        /// </summary>
        private void UpdatePreviewProgressTick()
        {
            if (_previewPlayer == null || !_isPreviewPlaying || _state != VoiceRecordingState.PausedPreview)
                return;

            if (_previewPlayer.NaturalDuration.HasTimeSpan && _previewPlayer.NaturalDuration.TimeSpan > TimeSpan.Zero)
                _previewDuration = _previewPlayer.NaturalDuration.TimeSpan;

            TimeSpan duration = _previewDuration > ElapsedDuration ? _previewDuration : ElapsedDuration;
            TimeSpan position = _previewPlayer.Position;
            if (position < TimeSpan.Zero)
                position = TimeSpan.Zero;
            if (duration > TimeSpan.Zero && position > duration)
                position = duration;

            _previewPosition = position;
            _previewProgress = duration > TimeSpan.Zero
                ? Math.Clamp(position.TotalMilliseconds / duration.TotalMilliseconds, 0.0, 1.0)
                : 0;
            PreviewPlaybackChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Detaches the stored handlers before stopping and closing, so the player's last events
        /// cannot change state. Stop and Close failures are only logged.
        /// </summary>
        private void ReleasePreviewPlayer()
        {
            MediaPlayer? player = _previewPlayer;
            _previewPlayer = null;
            if (player == null)
                return;

            if (_previewEndedHandler != null)
            {
                player.MediaEnded -= _previewEndedHandler;
                _previewEndedHandler = null;
            }
            if (_previewFailedHandler != null)
            {
                player.MediaFailed -= _previewFailedHandler;
                _previewFailedHandler = null;
            }

            try { player.Stop(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "release_preview_player_stop", ex); }
            try { player.Close(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "release_preview_player_stop_2", ex); }
        }

        /// <summary>
        /// Closes the write stream without touching the header or normalizing, for drafts that are
        /// about to be deleted.
        /// </summary>
        private void CloseWavStreamForDiscard()
        {
            lock (_pcmWriteLock)
            {
                if (_wavWriteStream != null)
                {
                    try { _wavWriteStream.Dispose(); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_wav_stream_for_discard_dispose", ex); }
                    _wavWriteStream = null;
                }
            }
        }

        /// <summary>
        /// Reads the byte count, path and offset, then rewrites the header with the final size and
        /// closes the stream under _pcmWriteLock. Unless skipped, it then normalizes only the new
        /// range and advances the offset. For example, segments of 0..96,000 and 96,000..192,000
        /// bytes are boosted separately, each with its own gain.
        /// </summary>
        private void CloseAndPatchActiveWavStream(bool skipNormalization = false)
        {
            long dataBytes = Interlocked.Read(ref _pcmBytesWritten);
            string wavPath = _activeWavPath;
            long normOffset = _normalizedPcmOffset;
            lock (_pcmWriteLock)
            {
                if (_wavWriteStream != null)
                {
                    try
                    {
                        WriteWavHeader(_wavWriteStream, SampleRate, Channels, BitsPerSample, dataBytes);
                        _wavWriteStream.Flush();
                    }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_and_patch_active_wav_stream", ex); }
                    try { _wavWriteStream.Dispose(); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "close_and_patch_active_wav_stream_dispose", ex); }
                    _wavWriteStream = null;
                }

                if (!skipNormalization && dataBytes > normOffset && !string.IsNullOrWhiteSpace(wavPath) && File.Exists(wavPath))
                {
                    NormalizeWavSegmentInPlace(wavPath, normOffset, dataBytes);
                    _normalizedPcmOffset = dataBytes;
                }
            }
        }

        /// <summary>
        /// Undoes a start that failed after the file was created: it closes the stream, resets the
        /// counters and deletes the file.
        /// </summary>
        private void CleanupFailedStart(string wavPath)
        {
            lock (_pcmWriteLock)
            {
                try { _wavWriteStream?.Dispose(); }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "cleanup_failed_start_dispose", ex); }
                _wavWriteStream = null;
            }
            _activeWavPath = string.Empty;
            Interlocked.Exchange(ref _pcmBytesWritten, 0);
            _normalizedPcmOffset = 0;
            TryDeleteFile(wavPath);
        }

        /// <summary>
        /// Resets every per-draft field and the meter. The WAV is deleted only when asked, because
        /// after a successful send the file belongs to the caller.
        /// </summary>
        private void ClearDraftState(bool deleteWavFile)
        {
            string wavPath = _activeWavPath;
            _activeWavPath = string.Empty;
            Interlocked.Exchange(ref _pcmBytesWritten, 0);
            _normalizedPcmOffset = 0;
            _lastElapsedUiSeconds = -1;
            _previewPosition = TimeSpan.Zero;
            _previewDuration = TimeSpan.Zero;
            _previewProgress = 0;
            _isPreviewPlaying = false;
            _maxDurationRaised = false;
            lock (_meterLock)
            {
                ResetLiveRingBuffer();
                _sessionAmplitudes.Clear();
            }
            _staticWaveformBars = BuildBaselineBars(StaticWaveformBarCount);
            if (deleteWavFile && !string.IsNullOrWhiteSpace(wavPath))
                TryDeleteFile(wavPath);
        }

        /// <summary>
        /// Also resets the adaptive peak and filter history, so a new draft does not inherit the
        /// level or DC state of the last one.
        /// </summary>
        private void ResetLiveRingBuffer()
        {
            for (int i = 0; i < LiveWaveformBarCount; i++)
                _liveBars[i] = IdleBarAmplitude;
            _liveWriteIdx = 0;
            _smoothedAmplitude = IdleBarAmplitude;
            _adaptiveReferencePeak = DefaultAdaptivePeakFloor;
            _hpPrevIn = 0;
            _hpPrevOut = 0;
        }

        /// <summary>
        /// The only place state changes and StateChanged is raised; the event runs on whichever
        /// thread calls it.
        /// </summary>
        private void SetState(VoiceRecordingState nextState)
        {
            _state = nextState;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Flat bars at 0.22, used for silence or no data.
        /// </summary>
        private static double[] BuildBaselineBars(int count)
        {
            var bars = new double[count];
            for (int i = 0; i < count; i++)
                bars[i] = 0.22;
            return bars;
        }

        /// <summary>
        /// Tries up to five times and sleeps 25 ms after each of the first four IOExceptions, which
        /// covers a handle closed a moment earlier. The fifth failure propagates to the caller.
        /// </summary>
        private static FileStream OpenWavStreamWithRetry(string wavPath)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    return new FileStream(wavPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 16 * 1024, FileOptions.SequentialScan);
                }
                catch (IOException) when (attempt + 1 < 5)
                {
                    Thread.Sleep(25);
                }
            }

            return new FileStream(wavPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Little-endian byte order, as the RIFF header requires.
        /// </summary>
        private static void WriteUInt32LE(Span<byte> dest, uint val)
        {
            dest[0] = (byte)(val & 0xff);
            dest[1] = (byte)((val >> 8) & 0xff);
            dest[2] = (byte)((val >> 16) & 0xff);
            dest[3] = (byte)((val >> 24) & 0xff);
        }

        private static void WriteUInt16LE(Span<byte> dest, ushort val)
        {
            dest[0] = (byte)(val & 0xff);
            dest[1] = (byte)((val >> 8) & 0xff);
        }

        /// <summary>
        /// Deletes top-level files whose last write time is older than maxAge; for example, with 24
        /// h a draft last written 25 h ago goes. Per-file and enumeration errors are logged and
        /// skipped.
        /// </summary>
        private static void PruneStaleDraftFiles(string dir, TimeSpan maxAge)
        {
            try
            {
                if (!Directory.Exists(dir))
                    return;
                DateTime cutoff = DateTime.UtcNow - maxAge;
                foreach (string f in Directory.EnumerateFiles(dir))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(f) < cutoff)
                            File.Delete(f);
                    }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "prune_stale_draft_files_delete_file", ex); }
                }
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "prune_stale_draft_files_delete_file_2", ex); }
        }

        /// <summary>
        /// Does nothing for blank paths or files that do not exist, and logs delete failures
        /// instead of throwing, so cleanup paths never fail.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("voice", "try_delete_file", ex);
            }
        }

        /// <summary>
        /// Marks the service disposed and moves the generation first, so in-flight async operations
        /// abandon their results. It then stops capture, closes the stream and deletes the draft
        /// synchronously on the calling thread. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            Interlocked.Increment(ref _recordSessionGen);
            _recordingUiTimer.Stop();
            _previewTimer.Stop();
            ReleasePreviewPlayer();
            _isPreviewPlaying = false;
            StopWaveInCapture();
            CloseWavStreamForDiscard();
            ClearDraftState(true);
            if (_state != VoiceRecordingState.Idle)
                SetState(VoiceRecordingState.Idle);
        }
    }
}
