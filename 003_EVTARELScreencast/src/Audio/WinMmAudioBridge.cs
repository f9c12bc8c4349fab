/*
 * Moves 16 kHz mono 16-bit PCM between the Windows Multimedia wave API and the rest of the app.
 * Start opens a waveOut ring of pinned buffers and a waveIn session, whose own thread drains
 * completed capture buffers, filters them, passes them to FullDuplexAudioDsp, optionally mixes in
 * WASAPI loopback sound and raises OnPcm16kCaptured. Incoming audio arrives through PlayPcmSamples
 * or PlayPeerPcmSamples. When more than one peer is active, per-peer queues are summed by a 20 ms
 * timer. Every played frame is also fed to the duplex DSP as the far-end reference. _isRunning
 * gates every path.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using EVTAREL.Screencast.Logging;

namespace EVTAREL.Screencast.Audio
{
    public class WinMmAudioBridge : IDisposable
    {
        /// <summary>
        /// Fixed stream format shared by capture and playback: 16 000 samples per second, mono, 16
        /// bits. So 20 ms is 16000 × 0.02 = 320 samples, and 320 × 2 = 640 bytes.
        /// </summary>
        public const int SampleRate = 16000;
        public const int Channels = 1;
        public const int BitsPerSample = 16;
        public const int SamplesPerFrame20Ms = 320;
        public const int BytesPerFrame20Ms = 640;

        // WinMM Constants
        private const uint WAVE_MAPPER = 0xFFFFFFFF;
        /// <summary>
        /// Standard WinMM values: the PCM format tag, the open flags that select no notification or
        /// an event handle, and the WAVEHDR status bits for done, prepared and queued.
        /// </summary>
        private const ushort WAVE_FORMAT_PCM = 0x0001;
        private const uint CALLBACK_NULL = 0x00000000;
        private const uint CALLBACK_EVENT = 0x00050000;
        private const uint WHDR_DONE = 0x00000001;
        private const uint WHDR_PREPARED = 0x00000002;
        private const uint WHDR_INQUEUE = 0x00000010;

        /// <summary>
        /// Capture keeps six 640-byte buffers (120 ms) queued in the driver. Playback cycles
        /// through 24 slots of up to 2560 bytes each, which is 1280 samples or 80 ms per write.
        /// </summary>
        private const int NUM_IN_BUFFERS = 6;
        private const int NUM_OUT_BUFFERS = 24;
        private const int MAX_OUT_BUFFER_BYTES = 2560;
        /// <summary>
        /// Used below as the capture wait timeout in milliseconds. The capture thread therefore
        /// polls at least every 30 ms even when no event is signalled.
        /// </summary>
        private const int FAR_END_HISTORY_FRAMES = 30;

        // WinMM DLL imports
        [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
        private static extern int waveInOpen(out IntPtr phwi, uint uDeviceID, ref WaveFormatEx pwfx, IntPtr dwCallback, IntPtr dwInstance, uint fdwOpen);

        /// <summary>
        /// Each call returns an MMRESULT where zero means success. Callers pass
        /// Marshal.SizeOf&lt;WaveHdr&gt;() as the header size.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
        private static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
        private static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
        private static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll", EntryPoint = "waveInStart")]
        private static extern int waveInStart(IntPtr hwi);

        [DllImport("winmm.dll", EntryPoint = "waveInStop")]
        private static extern int waveInStop(IntPtr hwi);

        [DllImport("winmm.dll", EntryPoint = "waveInReset")]
        private static extern int waveInReset(IntPtr hwi);

        [DllImport("winmm.dll", EntryPoint = "waveInClose")]
        private static extern int waveInClose(IntPtr hwi);

        [DllImport("winmm.dll", EntryPoint = "waveOutOpen")]
        private static extern int waveOutOpen(out IntPtr phwo, uint uDeviceID, ref WaveFormatEx pwfx, IntPtr dwCallback, IntPtr dwInstance, uint fdwOpen);

        [DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader")]
        private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader")]
        private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll", EntryPoint = "waveOutWrite")]
        private static extern int waveOutWrite(IntPtr hwo, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll", EntryPoint = "waveOutReset")]
        private static extern int waveOutReset(IntPtr hwo);

        [DllImport("winmm.dll", EntryPoint = "waveOutClose")]
        private static extern int waveOutClose(IntPtr hwo);


        /// <summary>
        /// Playback device handle. Zero means playback is closed or failed to open, and every play
        /// path checks it before writing.
        /// </summary>
        private IntPtr _hWaveOut = IntPtr.Zero;

        /// <summary>Snapshot referenced by the capture thread while a mic graph switch is in progress.</summary>
        internal sealed class WaveInSession
        {
            /// <summary>
            /// Guards every field below between the capture thread and whoever stops the session.
            /// CloseAndFreeWaveInSessionLocked expects its caller to hold it.
            /// </summary>
            public readonly object Sync = new();
            public IntPtr HWaveIn;
            public AutoResetEvent RecordEvent;
            public Thread CaptureThread;
            public readonly byte[][] Buffers = new byte[NUM_IN_BUFFERS][];
            public readonly GCHandle[] DataHandles = new GCHandle[NUM_IN_BUFFERS];
            public readonly IntPtr[] HdrPtrs = new IntPtr[NUM_IN_BUFFERS];
            /// <summary>
            /// Index of the next buffer the capture thread expects to complete. Buffers are
            /// consumed strictly in submission order.
            /// </summary>
            public int NextBufIdx;
            /// <summary>
            /// StopRequested asks the loop to exit, and HandlesClosed marks the device handle
            /// closed. LoopExited is set by the thread as it leaves, and MemoryReleased makes
            /// freeing the pinned buffers and headers happen only once.
            /// </summary>
            public volatile bool StopRequested;
            public bool HandlesClosed;
            public bool LoopExited;
            public bool MemoryReleased;
        }

        /// <summary>
        /// Capture session currently published. It is replaced on a device switch and cleared on
        /// stop, always under _inLock.
        /// </summary>
        private WaveInSession? _activeInSession;
        /// <summary>
        /// Device preferences are trimmed and never null. They are passed to WinMmAudioDevices for
        /// resolution each time a device is opened.
        /// </summary>
        private string _preferredInputDeviceId = string.Empty;
        private string _preferredInputDeviceName = string.Empty;
        private string _preferredOutputDeviceId = string.Empty;
        private string _preferredOutputDeviceName = string.Empty;

        /// <summary>
        /// Device index actually opened. It is WAVE_MAPPER after a fallback from a preferred device
        /// that failed.
        /// </summary>
        public uint ActiveInputDeviceIndex { get; private set; } = WAVE_MAPPER;
        public uint ActiveOutputDeviceIndex { get; private set; } = WAVE_MAPPER;

        /// <summary>
        /// _isRunning gates the capture loop, the mixer timer and all playback. _isMuted is read
        /// once per captured frame.
        /// </summary>
        private volatile bool _isRunning = false;
        private volatile bool _isMuted = false;
        private bool _isDisposed = false;

        // Out buffers (direct native pinned sequential ring)
        private readonly byte[][] _outBuffers = new byte[NUM_OUT_BUFFERS][];
        private readonly GCHandle[] _outDataHandles = new GCHandle[NUM_OUT_BUFFERS];
        private readonly IntPtr[] _outHdrPtrs = new IntPtr[NUM_OUT_BUFFERS];
        /// <summary>
        /// Slot where the next search for a free playback buffer begins. It is advanced under
        /// _outLock.
        /// </summary>
        private int _outRingIndex = 0;

        /// <summary>
        /// _inSwitchLock serializes whole capture open and close sequences, and _inLock only guards
        /// publishing _activeInSession. _outLock guards the waveOut handle and the ring.
        /// </summary>
        private readonly object _inLock = new();
        private readonly object _inSwitchLock = new();
        private readonly object _outLock = new();

        // State for IIR DSP high-pass and low-pass
        private float _hpPrevX = 0;
        /// <summary>
        /// Filter history is carried from one captured frame to the next, so filtering is
        /// continuous across 20 ms frames. These fields belong to the bridge and survive a
        /// microphone switch.
        /// </summary>
        private float _hpPrevY = 0;
        private float _lpPrevY = 0;

        // Full-duplex DSP fed with the far-end (played) signal and the microphone frames
        private readonly FullDuplexAudioDsp _fullDuplexDsp = new();

        /// <summary>
        /// The loopback capturer is published and cleared with volatile writes under _loopbackLock.
        /// The capture thread reads it without that lock.
        /// </summary>
        private WasapiLoopbackCapturer? _loopbackCapturer;
        private volatile bool _systemAudioShareEnabled;
        private readonly object _loopbackLock = new();
        /// <summary>
        /// Receives one 320-sample loopback frame per captured mic frame. Only the capture thread
        /// uses it.
        /// </summary>
        private readonly short[] _loopbackScratch = new short[SamplesPerFrame20Ms];
        /// <summary>
        /// Tick of the last mic level event, updated by compare-exchange for throttling.
        /// </summary>
        private long _lastMicLevelEmitTickMs;
        /// <summary>
        /// Tick of the last remote frame sent to the speaker. While it is under 60 ms old, the
        /// loopback frame is not fed as far-end reference.
        /// </summary>
        private long _lastRemoteFeedTickMs;

        private float _hp2PrevX = 0;
        private float _hp2PrevY = 0;
        private float _lp2PrevY = 0;

        /// <summary>
        /// Per-peer 16 kHz sample queues with case-insensitive keys, so keys that differ only in
        /// case share one queue. The queues themselves are touched only under _mixerLock.
        /// </summary>
        private readonly ConcurrentDictionary<string, Queue<short>> _peerPcmQueues = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last arrival tick per peer. It is used to count who is speaking and is pruned after 2 s
        /// of silence.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _peerLastAudioTicks = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _mixerLock = new();
        /// <summary>
        /// Scratch buffers reused on every mixer tick. _mixerTickActive keeps two ticks from using
        /// them at once.
        /// </summary>
        private readonly int[] _mixerAccumScratch = new int[SamplesPerFrame20Ms];
        private readonly short[] _mixerOutScratch = new short[SamplesPerFrame20Ms];
        private int _mixerTickActive;
        /// <summary>
        /// Created on the first queued peer packet. Disposed once the queues drain while at most
        /// one peer is active.
        /// </summary>
        private System.Threading.Timer? _mixerTimer;

        /// <summary>
        /// Raised on the capture thread with each processed frame.
        /// </summary>
        public event Action<short[]>? OnPcm16kCaptured;
        public event Action<float>? OnMicLevelChanged;

        /// <summary>
        /// Raised with an array the handler may keep. It is a fresh copy whenever the played
        /// samples live in a pooled or shared buffer.
        /// </summary>
        public event Action<short[]>? OnRemotePcm16kPlayed;

        /// <summary>Raises the played 16 kHz buffer together with its valid sample count — no copy.</summary>
        internal event Action<short[], int>? OnRemotePcm16kPlayedBuffered;

        /// <summary>
        /// Stores trimmed preferences only; no device is opened until Start.
        /// </summary>
        public WinMmAudioBridge(string? inputDeviceId = null, string? inputDeviceName = null,
            string? outputDeviceId = null, string? outputDeviceName = null)
        {
            _preferredInputDeviceId = inputDeviceId?.Trim() ?? string.Empty;
            _preferredInputDeviceName = inputDeviceName?.Trim() ?? string.Empty;
            _preferredOutputDeviceId = outputDeviceId?.Trim() ?? string.Empty;
            _preferredOutputDeviceName = outputDeviceName?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Opens playback, then capture. _isRunning is set first because the capture thread's loop
        /// runs only while it is true. A failed open is logged and leaves that direction off
        /// without undoing the other.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;
            _isRunning = true;

            var format = BuildPcm16kFormat();
            lock (_outLock)
            {
                OpenWaveOutLocked(format);
            }

            // Takes _inSwitchLock then _inLock, the same order SwitchInputDevice uses.
            lock (_inSwitchLock)
            {
                lock (_inLock)
                {
                    OpenWaveInLocked(format);
                }
            }
        }

        /// <summary>
        /// Opens waveOut with no callback, so completion is seen later by reading WHDR_INQUEUE from
        /// each header before reuse. Caller must hold _outLock.
        /// </summary>
        private bool OpenWaveOutLocked(WaveFormatEx format)
        {
            try
            {
                uint outDeviceId = WinMmAudioDevices.ResolveOutputDeviceIndex(_preferredOutputDeviceId, _preferredOutputDeviceName);
                int res = waveOutOpen(out _hWaveOut, outDeviceId, ref format, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
                if (res != 0 || _hWaveOut == IntPtr.Zero)
                {
                    // A preferred device that fails is retried once on WAVE_MAPPER. A WAVE_MAPPER
                    // failure gets no retry.
                    if (outDeviceId != WAVE_MAPPER)
                    {
                        ScreencastLogger.Warn($"[WinMmAudioBridge] waveOutOpen failed for preferred device {outDeviceId} (code {res}); falling back to WAVE_MAPPER.");
                        outDeviceId = WAVE_MAPPER;
                        res = waveOutOpen(out _hWaveOut, WAVE_MAPPER, ref format, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
                    }
                }

                if (res == 0 && _hWaveOut != IntPtr.Zero)
                {
                    ActiveOutputDeviceIndex = outDeviceId;
                    // Each slot gets a pinned 2560-byte array and an unmanaged WAVEHDR that is
                    // prepared once. Pinning keeps lpData valid while the driver reads from it,
                    // and the headers are reused for every write until CloseWaveOutLocked.
                    _outRingIndex = 0;
                    int hdrSize = Marshal.SizeOf<WaveHdr>();
                    for (int i = 0; i < NUM_OUT_BUFFERS; i++)
                    {
                        _outBuffers[i] = new byte[MAX_OUT_BUFFER_BYTES];
                        _outDataHandles[i] = GCHandle.Alloc(_outBuffers[i], GCHandleType.Pinned);
                        _outHdrPtrs[i] = Marshal.AllocHGlobal(hdrSize);

                        var hdr = new WaveHdr
                        {
                            lpData = _outDataHandles[i].AddrOfPinnedObject(),
                            dwBufferLength = MAX_OUT_BUFFER_BYTES,
                            dwFlags = 0
                        };
                        Marshal.StructureToPtr(hdr, _outHdrPtrs[i], false);
                        waveOutPrepareHeader(_hWaveOut, _outHdrPtrs[i], hdrSize);
                    }
                    ScreencastLogger.Info($"[WinMmAudioBridge] Windows Speaker playback (waveOut 16kHz PCM, dev={outDeviceId}) opened successfully.");
                    return true;
                }

                // Clearing the handle makes every play path return early.
                _hWaveOut = IntPtr.Zero;
                ScreencastLogger.Warn($"[WinMmAudioBridge] waveOutOpen returned {res}; speaker playback unavailable.");
                return false;
            }
            catch (Exception ex)
            {
                _hWaveOut = IntPtr.Zero;
                ScreencastLogger.Error("[WinMmAudioBridge] Failed to initialize waveOut speaker playback", ex);
                return false;
            }
        }

        /// <summary>
        /// Resets first so the driver returns all queued buffers. Then it unprepares and frees each
        /// header and unpins its data, and only after that closes the device.
        /// </summary>
        private void CloseWaveOutLocked()
        {
            if (_hWaveOut == IntPtr.Zero)
                return;

            int hdrSize = Marshal.SizeOf<WaveHdr>();
            try { waveOutReset(_hWaveOut); } catch { }

            for (int i = 0; i < NUM_OUT_BUFFERS; i++)
            {
                if (_outHdrPtrs[i] != IntPtr.Zero)
                {
                    try { waveOutUnprepareHeader(_hWaveOut, _outHdrPtrs[i], hdrSize); } catch { }
                    Marshal.FreeHGlobal(_outHdrPtrs[i]);
                    _outHdrPtrs[i] = IntPtr.Zero;
                }

                if (_outDataHandles[i].IsAllocated)
                    _outDataHandles[i].Free();
            }

            try { waveOutClose(_hWaveOut); } catch { }
            _hWaveOut = IntPtr.Zero;
        }

        /// <summary>Opens a new waveIn graph. Caller must hold <see cref="_inLock"/>.</summary>
        private bool OpenWaveInLocked(WaveFormatEx format)
        {
            // A new session object is built for every open. A thread still finishing an old
            // session therefore never shares buffers with the new one.
            var session = new WaveInSession();
            try
            {
                uint inDeviceId = WinMmAudioDevices.ResolveInputDeviceIndex(_preferredInputDeviceId, _preferredInputDeviceName);
                // The event handle is passed with CALLBACK_EVENT, so the driver signals it when a
                // capture buffer completes. The AutoResetEvent must stay alive as long as the
                // device handle.
                session.RecordEvent = new AutoResetEvent(false);
                IntPtr eventHandle = session.RecordEvent.SafeWaitHandle.DangerousGetHandle();

                int res = waveInOpen(out session.HWaveIn, inDeviceId, ref format, eventHandle, IntPtr.Zero, CALLBACK_EVENT);
                if (res != 0 || session.HWaveIn == IntPtr.Zero)
                {
                    if (inDeviceId != WAVE_MAPPER)
                    {
                        ScreencastLogger.Warn($"[WinMmAudioBridge] waveInOpen failed for preferred device {inDeviceId} (code {res}); falling back to WAVE_MAPPER.");
                        inDeviceId = WAVE_MAPPER;
                        res = waveInOpen(out session.HWaveIn, WAVE_MAPPER, ref format, eventHandle, IntPtr.Zero, CALLBACK_EVENT);
                    }
                }

                if (res == 0 && session.HWaveIn != IntPtr.Zero)
                {
                    ActiveInputDeviceIndex = inDeviceId;
                    int hdrSize = Marshal.SizeOf<WaveHdr>();
                    // All six 640-byte buffers are prepared and queued before waveInStart, so the
                    // driver has 120 ms of space from the first sample.
                    for (int i = 0; i < NUM_IN_BUFFERS; i++)
                    {
                        session.Buffers[i] = new byte[BytesPerFrame20Ms];
                        session.DataHandles[i] = GCHandle.Alloc(session.Buffers[i], GCHandleType.Pinned);
                        session.HdrPtrs[i] = Marshal.AllocHGlobal(hdrSize);

                        WaveHdr hdr = new WaveHdr
                        {
                            lpData = session.DataHandles[i].AddrOfPinnedObject(),
                            dwBufferLength = BytesPerFrame20Ms,
                            dwBytesRecorded = 0,
                            dwFlags = 0
                        };
                        Marshal.StructureToPtr(hdr, session.HdrPtrs[i], false);
                        waveInPrepareHeader(session.HWaveIn, session.HdrPtrs[i], hdrSize);
                        waveInAddBuffer(session.HWaveIn, session.HdrPtrs[i], hdrSize);
                    }

                    waveInStart(session.HWaveIn);
                    // The thread receives the session itself rather than the field. It keeps
                    // working on this session even after _activeInSession moves on to a new one.
                    session.CaptureThread = new Thread(() => CaptureThreadLoop(session))
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.Highest,
                        Name = "EVTAREL_WinMmAudioCapture"
                    };

                    // Publish only after the session is fully constructed and the graph is running.
                    _activeInSession = session;
                    session.CaptureThread.Start();
                    ScreencastLogger.Info($"[WinMmAudioBridge] Windows Microphone capture (dev={inDeviceId}, Telegram 600ms Delay-Line AEC/NLP + Noise Gate) started.");
                    return true;
                }

                // On failure the half-built session is closed and freed at once, since no capture
                // thread was started for it.
                lock (session.Sync)
                    CloseAndFreeWaveInSessionLocked(session, releaseMemory: true);
                ScreencastLogger.Warn($"[WinMmAudioBridge] waveInOpen returned {res}; microphone capture unavailable.");
                return false;
            }
            catch (Exception ex)
            {
                lock (session.Sync)
                    CloseAndFreeWaveInSessionLocked(session, releaseMemory: true);
                ScreencastLogger.Error("[WinMmAudioBridge] Failed to initialize waveIn microphone capture", ex);
                return false;
            }
        }

        /// <summary>
        /// Stops the device, resets it so the driver hands back every queued buffer, unprepares the
        /// headers, then closes it. Caller must hold session.Sync. With releaseMemory false only
        /// the handle is closed, and the pinned arrays, headers and event stay allocated for a
        /// later call.
        /// </summary>
        private static void CloseAndFreeWaveInSessionLocked(WaveInSession session, bool releaseMemory)
        {
            int hdrSize = Marshal.SizeOf<WaveHdr>();

            if (!session.HandlesClosed && session.HWaveIn != IntPtr.Zero)
            {
                try { waveInStop(session.HWaveIn); } catch { }
                try { waveInReset(session.HWaveIn); } catch { }
                for (int i = 0; i < NUM_IN_BUFFERS; i++)
                {
                    if (session.HdrPtrs[i] != IntPtr.Zero)
                    {
                        try { waveInUnprepareHeader(session.HWaveIn, session.HdrPtrs[i], hdrSize); } catch { }
                    }
                }

                try { waveInClose(session.HWaveIn); } catch { }
                session.HWaveIn = IntPtr.Zero;
            }

            // Set even when no handle was ever opened, which makes the capture loop stop at its
            // next check.
            session.HandlesClosed = true;

            if (!releaseMemory || session.MemoryReleased)
                return;

            // Memory is freed only after the handle is closed, because the driver may write into
            // queued buffers until the reset.
            for (int i = 0; i < NUM_IN_BUFFERS; i++)
            {
                if (session.HdrPtrs[i] != IntPtr.Zero)
                {
                    try { Marshal.FreeHGlobal(session.HdrPtrs[i]); } catch { }
                    session.HdrPtrs[i] = IntPtr.Zero;
                }

                if (session.DataHandles[i].IsAllocated)
                {
                    try { session.DataHandles[i].Free(); } catch { }
                }

                session.Buffers[i] = null!;
            }

            try { session.RecordEvent?.Dispose(); } catch { }
            session.RecordEvent = null;
            session.CaptureThread = null;
            session.MemoryReleased = true;
        }

        /// <summary>
        /// Stops capture and closes the wave-in graph. Only frees unmanaged buffers when the
        /// capture thread is guaranteed not to touch them.
        /// </summary>
        internal static void StopSessionWithDeferredFree(WaveInSession session, int joinTimeoutMs = 1500)
        {
            // Takes a snapshot under the lock, then calls waveInStop and waveInReset outside it.
            // The capture thread holds session.Sync while it drains buffers.
            IntPtr hwave;
            Thread? thread;
            AutoResetEvent? evt;
            lock (session.Sync)
            {
                session.StopRequested = true;
                hwave = session.HWaveIn;
                thread = session.CaptureThread;
                evt = session.RecordEvent;
            }

            if (hwave != IntPtr.Zero)
            {
                try { waveInStop(hwave); } catch { }
                try { waveInReset(hwave); } catch { }
            }

            // Setting the event wakes the loop from its wait, so it sees StopRequested without
            // waiting out the 30 ms timeout.
            try { evt?.Set(); } catch { }

            bool joined = true;
            try
            {
                // Skips the join when called from the capture thread itself, for example from an
                // OnPcm16kCaptured handler that switches device. Joining there would wait on
                // itself.
                if (thread != null && thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId && thread.IsAlive)
                    joined = thread.Join(joinTimeoutMs);
            }
            catch { }

            lock (session.Sync)
            {
                // If the thread has not exited within the timeout (1500 ms by default), only the
                // handle is closed. The thread's finally block later calls
                // CompleteSessionLoopExit, which sees StopRequested and frees the memory.
                bool safeToFree = joined || session.LoopExited || thread == null || !thread.IsAlive;
                CloseAndFreeWaveInSessionLocked(session, releaseMemory: safeToFree);
            }
        }

        /// <summary>
        /// Unpublishes the session under _inLock but stops it outside that lock, so the join does
        /// not happen while _inLock is held.
        /// </summary>
        private void StopCaptureThreadAndCloseWaveIn()
        {
            WaveInSession? session;
            lock (_inLock)
            {
                session = _activeInSession;
                _activeInSession = null;
            }

            if (session != null)
                StopSessionWithDeferredFree(session);
        }

        /// <summary>Stops microphone capture and opens a new graph on <paramref name="deviceId"/>.</summary>
        public bool SwitchInputDevice(string? deviceId, string? deviceName)
        {
            // Preferences are saved even when stopped, so the next Start opens the new device.
            _preferredInputDeviceId = deviceId?.Trim() ?? string.Empty;
            _preferredInputDeviceName = deviceName?.Trim() ?? string.Empty;

            if (!_isRunning)
                return true;

            lock (_inSwitchLock)
            {
                // Rechecked inside the lock because Stop may have run between the first check and
                // taking the lock.
                if (!_isRunning)
                    return true;

                // The old session is stopped before the new one opens. If the new open fails,
                // capture stays off and false is returned.
                StopCaptureThreadAndCloseWaveIn();

                var format = BuildPcm16kFormat();
                lock (_inLock)
                {
                    return OpenWaveInLocked(format);
                }
            }
        }

        /// <summary>
        /// Same pattern as SwitchInputDevice, under _outLock so no frame is written to a handle
        /// being closed. Audio still queued in the old device is discarded by the reset in
        /// CloseWaveOutLocked.
        /// </summary>
        public bool SwitchOutputDevice(string? deviceId, string? deviceName)
        {
            _preferredOutputDeviceId = deviceId?.Trim() ?? string.Empty;
            _preferredOutputDeviceName = deviceName?.Trim() ?? string.Empty;

            if (!_isRunning)
                return true;

            lock (_outLock)
            {
                if (!_isRunning)
                    return true;

                CloseWaveOutLocked();
                var format = BuildPcm16kFormat();
                return OpenWaveOutLocked(format);
            }
        }

        /// <summary>
        /// Runs on the capture thread as it leaves. Memory is freed here only when a stop was
        /// requested but its caller could not free it. Otherwise a later
        /// StopSessionWithDeferredFree sees LoopExited and frees it.
        /// </summary>
        internal static void CompleteSessionLoopExit(WaveInSession session)
        {
            lock (session.Sync)
            {
                session.LoopExited = true;
                if (session.StopRequested && !session.MemoryReleased)
                    CloseAndFreeWaveInSessionLocked(session, releaseMemory: true);
            }
        }

        /// <summary>
        /// Capture thread body for one session. It waits for the event or 30 ms, then under
        /// session.Sync drains completed buffers in order, processes each into a frame and
        /// resubmits it. It raises OnPcm16kCaptured outside the lock, so slow handlers do not delay
        /// stopping.
        /// </summary>
        private void CaptureThreadLoop(WaveInSession session)
        {
            int hdrSize = Marshal.SizeOf<WaveHdr>();
            var capturedPackets = new List<short[]>(NUM_IN_BUFFERS);
            // Six preallocated frames are reused on every pass. A handler that keeps an array
            // beyond its callback must copy it, because the same array is refilled on a later
            // pass.
            short[][] reusablePackets = new short[NUM_IN_BUFFERS][];
            for (int i = 0; i < NUM_IN_BUFFERS; i++)
                reusablePackets[i] = new short[SamplesPerFrame20Ms];

            try
            {
                while (_isRunning)
                {
                    AutoResetEvent? evt;
                    lock (session.Sync)
                    {
                        // Session fields are read only under Sync, since a stopper may close the
                        // handle at the same time.
                        if (session.StopRequested || session.HandlesClosed || session.HWaveIn == IntPtr.Zero)
                            break;
                        evt = session.RecordEvent;
                    }

                    try
                    {
                        evt?.WaitOne(FAR_END_HISTORY_FRAMES);
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }

                    capturedPackets.Clear();
                    int packetsRented = 0;

                    lock (session.Sync)
                    {
                        // Checked again after the wait, because a stop may have arrived while
                        // waiting.
                        if (!_isRunning || session.StopRequested || session.HandlesClosed || session.HWaveIn == IntPtr.Zero)
                            break;

                        for (int processedCount = 0;
                             processedCount < NUM_IN_BUFFERS &&
                             _isRunning &&
                             !session.StopRequested &&
                             !session.HandlesClosed &&
                             session.HWaveIn != IntPtr.Zero;
                             processedCount++)
                        {
                            // Buffers complete in the order they were queued. Draining therefore
                            // stops at the first one without WHDR_DONE instead of skipping ahead.
                            IntPtr hdrPtr = session.HdrPtrs[session.NextBufIdx];
                            if (hdrPtr == IntPtr.Zero)
                                break;

                            WaveHdr hdr = Marshal.PtrToStructure<WaveHdr>(hdrPtr);
                            if ((hdr.dwFlags & WHDR_DONE) == 0)
                                break;

                            int bytesRecorded = (int)hdr.dwBytesRecorded;
                            byte[] captureBuf = session.Buffers[session.NextBufIdx];
                            if (bytesRecorded > 0 && captureBuf != null)
                            {
                                // Rounds the byte count down to an even number, so a stray odd
                                // byte never forms half a sample; 640 bytes give 320 samples.
                                int safeBytes = Math.Min(bytesRecorded, captureBuf.Length) & ~1;
                                if (safeBytes > 0)
                                {
                                    int sampleCount = safeBytes / 2;
                                    // Only full 320-sample frames use the reusable arrays. A
                                    // shorter buffer, such as one handed back partly filled, gets
                                    // a new array of its own length.
                                    short[] floatSamples = (sampleCount == SamplesPerFrame20Ms && packetsRented < NUM_IN_BUFFERS)
                                        ? reusablePackets[packetsRented++]
                                        : new short[sampleCount];

                                    bool hasLoopback = false;
                                    var capturer = Volatile.Read(ref _loopbackCapturer);
                                    // One loopback frame is taken per mic frame. It is fed as
                                    // far-end reference only when no remote frame was played in
                                    // the last 60 ms, so the speaker feed and the loopback feed do
                                    // not both arrive at once.
                                    if (_systemAudioShareEnabled && capturer != null)
                                    {
                                        if (capturer.TryDequeueFrame16k(_loopbackScratch))
                                        {
                                            hasLoopback = true;
                                            if (Environment.TickCount64 - Interlocked.Read(ref _lastRemoteFeedTickMs) >= 60L)
                                                _fullDuplexDsp.FeedFarEndSamples(_loopbackScratch);
                                        }
                                    }

                                    // Muted capture still emits zero-filled frames and still mixes
                                    // in loopback, so shared system audio continues while the
                                    // microphone is silent.
                                    if (!_isMuted)
                                    {
                                        ProcessMicrophoneFrameDsp(captureBuf, floatSamples, sampleCount);
                                        EmitMicLevelThrottled(_fullDuplexDsp.LastMicLevel01);
                                    }
                                    else
                                    {
                                        Array.Clear(floatSamples, 0, sampleCount);
                                        EmitMicLevelThrottled(0f);
                                    }

                                    if (hasLoopback)
                                        MixSystemAudioIntoPcm(floatSamples, _loopbackScratch, sampleCount);

                                    capturedPackets.Add(floatSamples);
                                }
                            }

                            // The header is given back to the driver with DONE cleared only while
                            // the session is live. During shutdown it is left out, so the resubmit
                            // does not run alongside reset and unprepare.
                            if (_isRunning &&
                                !session.StopRequested &&
                                !session.HandlesClosed &&
                                session.HWaveIn != IntPtr.Zero)
                            {
                                hdr.dwBytesRecorded = 0;
                                hdr.dwFlags &= ~WHDR_DONE;
                                Marshal.StructureToPtr(hdr, hdrPtr, false);
                                waveInAddBuffer(session.HWaveIn, hdrPtr, hdrSize);
                            }

                            // The index advances even when a buffer is not resubmitted, which
                            // keeps it aligned with submission order.
                            session.NextBufIdx = (session.NextBufIdx + 1) % NUM_IN_BUFFERS;
                        }
                    }

                    for (int i = 0; i < capturedPackets.Count; i++)
                    {
                        // A throwing handler is ignored, so one failing subscriber does not end
                        // capture.
                        try { OnPcm16kCaptured?.Invoke(capturedPackets[i]); } catch { }
                    }
                }
            }
            catch { }
            finally
            {
                // This call signals that the unmanaged capture loop has exited.
                CompleteSessionLoopExit(session);
            }
        }

        /// <summary>Microphone level meter, throttled to ~15 Hz.</summary>
        private void EmitMicLevelThrottled(float level01)
        {
            // Skipped entirely when there are no subscribers. It emits at most once per 65 ms,
            // about 15 times a second, and the compare-exchange lets only one racing caller claim
            // a given interval.
            if (OnMicLevelChanged == null)
                return;
            long now = Environment.TickCount64;
            const long minIntervalMs = 65L;
            long last = Interlocked.Read(ref _lastMicLevelEmitTickMs);
            if (now - last >= minIntervalMs && Interlocked.CompareExchange(ref _lastMicLevelEmitTickMs, now, last) == last)
            {
                try { OnMicLevelChanged.Invoke(level01); } catch { }
            }
        }

        /// <summary>
        /// Adds the system sound at 65 % gain and clamps the sum. For mic 20000 and system 20000,
        /// 20000 + 13000 = 33000 clips to 32767. Only the shortest of the three lengths is mixed.
        /// </summary>
        internal static void MixSystemAudioIntoPcm(short[] micPcm, short[] systemPcm, int sampleCount)
        {
            int safeLen = Math.Min(sampleCount, Math.Min(micPcm.Length, systemPcm.Length));
            for (int i = 0; i < safeLen; i++)
            {
                int sum = micPcm[i] + (int)Math.Round(systemPcm[i] * 0.65f);
                micPcm[i] = (short)Math.Clamp(sum, short.MinValue, short.MaxValue);
            }
        }

        /// <summary>
        /// Decodes little-endian 16-bit bytes and runs two one-pole high-pass stages and two
        /// one-pole low-pass stages. It clamps to the short range, then passes the frame to
        /// FullDuplexAudioDsp. Filter state is copied to locals and stored back after the loop.
        /// </summary>
        private void ProcessMicrophoneFrameDsp(byte[] rawBytes, short[] outPcm, int sampleCount)
        {
            float localHpX = _hpPrevX, localHpY = _hpPrevY;
            float localHp2X = _hp2PrevX, localHp2Y = _hp2PrevY;
            float localLpY = _lpPrevY, localLp2Y = _lp2PrevY;

            for (int i = 0; i < sampleCount; i++)
            {
                float inSample = (short)(rawBytes[i * 2] | (rawBytes[i * 2 + 1] << 8));

                // Two cascaded one-pole high-pass stages
                float hpSample = inSample - localHpX + 0.94f * localHpY;
                localHpX = inSample;
                localHpY = hpSample;

                // Each high-pass stage is y = x − x_prev + 0.94·y_prev, which removes a constant
                // offset. For a steady input of 1000 from rest, the first stage gives 1000, then
                // 940, then about 883.6, decaying toward zero.
                float hp2Sample = hpSample - localHp2X + 0.94f * localHp2Y;
                localHp2X = hpSample;
                localHp2Y = hp2Sample;

                // Two cascaded one-pole low-pass stages
                localLpY = localLpY + 0.52f * (hp2Sample - localLpY);
                // Each low-pass stage moves 52 % of the way toward its input. Stepping from 0
                // toward 1000, it reads 520, then 769.6.
                localLp2Y = localLp2Y + 0.52f * (localLpY - localLp2Y);

                // Clamping before the cast keeps large filter swings from wrapping to the opposite
                // sign.
                if (localLp2Y > 32767.0f) localLp2Y = 32767.0f;
                else if (localLp2Y < -32768.0f) localLp2Y = -32768.0f;

                outPcm[i] = (short)localLp2Y;
            }

            _hpPrevX = localHpX; _hpPrevY = localHpY;
            _hp2PrevX = localHp2X; _hp2PrevY = localHp2Y;
            _lpPrevY = localLpY; _lp2PrevY = localLp2Y;

            // The duplex DSP receives the filtered frame after the filter state is stored. The
            // caller reads LastMicLevel01 from it afterwards.
            _fullDuplexDsp.ProcessMicFrame(outPcm, sampleCount);
        }

        /// <summary>
        /// Tracks the background level. It falls quickly (20 % step) toward quieter frames, rises
        /// slowly (5 % step) for frames under 1.55 times the floor, and ignores louder frames.
        /// Floor 100 with frame 50 gives 90, frame 120 gives 101, and frame 200 leaves 100. The
        /// result stays within 50 to 380.
        /// </summary>
        internal static float UpdateNoiseFloorEstimate(float currentNoiseFloorRms, float micRms)
        {
            float nextNoiseFloor = currentNoiseFloorRms;
            if (micRms < currentNoiseFloorRms)
            {
                nextNoiseFloor = currentNoiseFloorRms * 0.8f + micRms * 0.2f;
            }
            else if (micRms < currentNoiseFloorRms * 1.55f)
            {
                nextNoiseFloor = currentNoiseFloorRms * 0.95f + micRms * 0.05f;
            }
            return Math.Clamp(nextNoiseFloor, 50f, 380f);
        }

        /// <summary>
        /// Output length for the rates handled here: 960 samples at 48 kHz become 320, and 160 at 8
        /// kHz become 320. Any other rate keeps its length.
        /// </summary>
        internal static int GetResampled16kLength(int inputLength, int sourceClockRate)
        {
            if (inputLength <= 0)
                return 0;
            if (sourceClockRate == 48000)
                return inputLength / 3;
            if (sourceClockRate == 8000)
                return inputLength * 2;
            return inputLength;
        }

        /// <summary>Allocation-free 16 kHz PCM resample into a caller-owned span.</summary>
        internal static int ResampleTo16k(ReadOnlySpan<short> pcmSamples, int sourceClockRate, Span<short> dst)
        {
            if (pcmSamples.IsEmpty)
                return 0;

            // Averages each group of three 48 kHz samples into one. A trailing remainder of one or
            // two samples is dropped.
            if (sourceClockRate == 48000)
            {
                int count = Math.Min(pcmSamples.Length / 3, dst.Length);
                for (int si = 0; si < count; si++)
                {
                    int s0 = si * 3;
                    dst[si] = (short)((pcmSamples[s0] + pcmSamples[s0 + 1] + pcmSamples[s0 + 2]) / 3);
                }
                return count;
            }

            // Doubles 8 kHz input by following each source sample with the midpoint to the next;
            // the last sample repeats itself. For 100 then 200, the output starts 100, 150, 200.
            // When dst is too small, only whole pairs are written.
            if (sourceClockRate == 8000)
            {
                int count = Math.Min(pcmSamples.Length * 2, dst.Length) / 2;
                for (int si = 0; si < count; si++)
                {
                    short s0 = pcmSamples[si];
                    short s1 = si + 1 < pcmSamples.Length ? pcmSamples[si + 1] : s0;
                    dst[si * 2] = s0;
                    dst[(si * 2) + 1] = (short)((s0 + s1) >> 1);
                }
                return count * 2;
            }

            // Other rates are copied unchanged, cut to the destination size.
            int copy = Math.Min(pcmSamples.Length, dst.Length);
            pcmSamples.Slice(0, copy).CopyTo(dst);
            return copy;
        }

        /// <summary>Converts PCM to Windows 16kHz mono sample scale. Allocates; prefer span overload on hot paths.</summary>
        internal static short[] ResampleTo16k(short[] pcmSamples, int sourceClockRate)
        {
            // For rates other than 48 and 8 kHz, the caller's own array is returned rather than a
            // copy.
            if (pcmSamples == null || pcmSamples.Length == 0)
                return Array.Empty<short>();

            if (sourceClockRate != 48000 && sourceClockRate != 8000)
                return pcmSamples;

            int outCount = GetResampled16kLength(pcmSamples.Length, sourceClockRate);
            if (outCount <= 0)
                return Array.Empty<short>();

            short[] resampled = new short[outCount];
            ResampleTo16k(pcmSamples.AsSpan(), sourceClockRate, resampled.AsSpan());
            return resampled;
        }

        /// <summary>Allocation-free mono mix of the peer queues into a caller-owned destination buffer.</summary>
        internal static int MixPeerFramesIntoLocked(
            IReadOnlyDictionary<string, Queue<short>> queues,
            Span<short> destination,
            int[] mixAccum)
        {
            // Dequeues up to one frame from every non-empty queue and sums in int, so the caller
            // must keep other threads off the queues. Take peer A with 500 queued and peer B with
            // 100, at capacity 320. The result is 320 samples: the first 100 are A + B, the rest
            // are A alone, and A keeps 180.
            if (queues == null || queues.Count == 0 || destination.IsEmpty || mixAccum == null || mixAccum.Length == 0)
                return 0;

            int capacity = Math.Min(destination.Length, mixAccum.Length);
            // Faster than new int[frameSamples] on every tick while the receive lock is held.
            Array.Clear(mixAccum, 0, capacity);

            bool hasAudio = false;
            int maxLen = 0;
            foreach (KeyValuePair<string, Queue<short>> pair in queues)
            {
                Queue<short> queue = pair.Value;
                if (queue == null || queue.Count == 0)
                    continue;

                int takeCount = Math.Min(capacity, queue.Count);
                if (takeCount > maxLen)
                    maxLen = takeCount;

                for (int i = 0; i < takeCount; i++)
                    mixAccum[i] += queue.Dequeue();

                hasAudio = true;
            }

            if (!hasAudio || maxLen <= 0)
                return 0;

            // Clamping is applied once to the sum, so two loud peers clip rather than wrap.
            for (int i = 0; i < maxLen; i++)
                destination[i] = (short)Math.Clamp(mixAccum[i], short.MinValue, short.MaxValue);

            return maxLen;
        }

        /// <summary>Test and compatibility helper — copies mix output into a new array.</summary>
        public static short[] MixPeerFramesLocked(IReadOnlyDictionary<string, Queue<short>> queues, int frameSamples = SamplesPerFrame20Ms)
        {
            if (queues == null || queues.Count == 0 || frameSamples <= 0)
                return Array.Empty<short>();

            // Rented arrays may be longer than requested. Passing a span of exactly frameSamples
            // limits the mix to one frame.
            var mixAccumShared = ArrayPool<int>.Shared.Rent(frameSamples);
            var outScratchShared = ArrayPool<short>.Shared.Rent(frameSamples);
            try
            {
                int produced = MixPeerFramesIntoLocked(queues, outScratchShared.AsSpan(0, frameSamples), mixAccumShared);
                if (produced <= 0)
                    return Array.Empty<short>();

                short[] result = new short[produced];
                outScratchShared.AsSpan(0, produced).CopyTo(result);
                return result;
            }
            finally
            {
                ArrayPool<int>.Shared.Return(mixAccumShared);
                ArrayPool<short>.Shared.Return(outScratchShared);
            }
        }

        /// <summary>
        /// Entry point for one peer's packet. If at most one peer was heard in the last 120 ms and
        /// nothing is queued, the packet is played at once with no mixer delay. Otherwise it is
        /// resampled to 16 kHz and queued for the 20 ms mixer timer.
        /// </summary>
        public void PlayPeerPcmSamples(string peerKey, short[] pcmSamples, int sourceClockRate)
        {
            if (!_isRunning || _hWaveOut == IntPtr.Zero || pcmSamples == null || pcmSamples.Length == 0)
                return;

            // Blank keys share the __primary__ queue.
            string key = string.IsNullOrWhiteSpace(peerKey) ? "__primary__" : peerKey.Trim();

            long nowTick = Environment.TickCount64;
            _peerLastAudioTicks[key] = nowTick;

            int activePeers = 0;
            // Counts peers heard within 120 ms and forgets peers silent for over 2 s, so stale
            // entries stop counting toward mixing.
            foreach (var pair in _peerLastAudioTicks)
            {
                if (nowTick - pair.Value <= 120L)
                {
                    activePeers++;
                }
                else if (nowTick - pair.Value > 2000L)
                {
                    _peerLastAudioTicks.TryRemove(pair.Key, out _);
                }
            }

            if (activePeers <= 1)
            {
                bool hasQueuedFrames = false;
                lock (_mixerLock)
                {
                    foreach (var pair in _peerPcmQueues)
                    {
                        if (pair.Value.Count > 0)
                        {
                            hasQueuedFrames = true;
                            break;
                        }
                    }
                }

                // Any audio still queued forces this packet into its queue too, so the queued
                // samples play before it.
                if (!hasQueuedFrames)
                {
                    PlayPcmSamples(pcmSamples, sourceClockRate);
                    return;
                }
            }

            // A zero length means there is nothing to queue. For rates other than 48 and 8 kHz,
            // the input array is queued directly.
            int resampledCount = GetResampled16kLength(pcmSamples.Length, sourceClockRate);
            if (resampledCount <= 0)
                return;

            bool needsResample = sourceClockRate == 48000 || sourceClockRate == 8000;
            short[]? resampleSharedBuf = needsResample
                ? ArrayPool<short>.Shared.Rent(resampledCount)
                : null;
            try
            {
                ReadOnlySpan<short> samples16kSpan;
                if (needsResample && resampleSharedBuf != null)
                {
                    int written = ResampleTo16k(pcmSamples.AsSpan(), sourceClockRate, resampleSharedBuf.AsSpan(0, resampledCount));
                    if (written <= 0)
                        return;
                    samples16kSpan = resampleSharedBuf.AsSpan(0, written);
                }
                else
                {
                    samples16kSpan = pcmSamples.AsSpan();
                }

                lock (_mixerLock)
                {
                    if (!_peerPcmQueues.TryGetValue(key, out var queue))
                    {
                        queue = new Queue<short>(SamplesPerFrame20Ms * 6);
                        _peerPcmQueues[key] = queue;
                    }

                    // Before adding, the oldest samples are dropped while more than 1920 (six
                    // frames, 120 ms) are queued. This bounds the delay a slow mixer can build up.
                    // A queue may hold up to 1920 samples plus the new packet.
                    const int maxQueueSampleiness = SamplesPerFrame20Ms * 6;
                    while (queue.Count > maxQueueSampleiness)
                        queue.Dequeue();

                    for (int i = 0; i < samples16kSpan.Length; i++)
                        queue.Enqueue(samples16kSpan[i]);

                    // The timer starts lazily on the first queued packet and fires every 20 ms. It
                    // is created under _mixerLock, so only one exists.
                    if (_mixerTimer == null)
                    {
                        _mixerTimer = new System.Threading.Timer(OnMixerTimerTick, null, 20, 20);
                    }
                }
            }
            finally
            {
                if (resampleSharedBuf != null)
                    ArrayPool<short>.Shared.Return(resampleSharedBuf);
            }
        }

        /// <summary>
        /// Each tick plays one mixed frame of up to 320 samples. When nothing is left to mix and at
        /// most one peer was heard in the last 300 ms, the timer stops and the queues are cleared.
        /// Later packets then go back to the direct path.
        /// </summary>
        private void OnMixerTimerTick(object? state)
        {
            if (!_isRunning || _hWaveOut == IntPtr.Zero)
                return;

            // Never enqueue overlapping mixes from the thread pool timer.
            if (Interlocked.CompareExchange(ref _mixerTickActive, 1, 0) != 0)
                return;

            try
            {
                int mixedLen;
                lock (_mixerLock)
                {
                    mixedLen = MixPeerFramesIntoLocked(_peerPcmQueues, _mixerOutScratch.AsSpan(), _mixerAccumScratch);
                    if (mixedLen == 0)
                    {
                        long nowCheck = Environment.TickCount64;
                        int peerCount = 0;
                        foreach (var p in _peerLastAudioTicks)
                        {
                            if (nowCheck - p.Value <= 300L) peerCount++;
                        }

                        if (peerCount <= 1)
                        {
                            bool emptyQueues = true;
                            foreach (var pair in _peerPcmQueues)
                            {
                                if (pair.Value.Count > 0)
                                {
                                    emptyQueues = false;
                                    break;
                                }
                            }
                            if (emptyQueues)
                            {
                                _mixerTimer?.Dispose();
                                _mixerTimer = null;
                                _peerPcmQueues.Clear();
                            }
                        }
                        return;
                    }
                }

                // Played outside _mixerLock so new packets can be queued meanwhile.
                // _mixerOutScratch is not overwritten during this call, because another tick
                // cannot start until _mixerTickActive is reset.
                PlayPcmSamplesCore(_mixerOutScratch, mixedLen, SampleRate);
            }
            finally
            {
                Interlocked.Exchange(ref _mixerTickActive, 0);
            }
        }

        /// <summary>
        /// Plays one buffer at once, bypassing the peer queues.
        /// </summary>
        public void PlayPcmSamples(short[] pcmSamples, int sourceClockRate)
        {
            if (pcmSamples == null || pcmSamples.Length == 0)
                return;
            PlayPcmSamplesCore(pcmSamples, pcmSamples.Length, sourceClockRate);
        }

        /// <summary>
        /// Resamples to 16 kHz if needed, feeds the far-end reference and raises the played events,
        /// then copies into the next free waveOut slot. At most 2560 bytes (1280 samples, 80 ms)
        /// are played per call, and any remainder is dropped.
        /// </summary>
        private void PlayPcmSamplesCore(short[] sourceArray, int sourceLength, int sourceClockRate)
        {
            if (!_isRunning || _hWaveOut == IntPtr.Zero || sourceArray == null || sourceLength <= 0)
                return;

            bool needsResample = sourceClockRate == 48000 || sourceClockRate == 8000;
            short[]? pooled = null;
            short[] pcmSamples = sourceArray;
            int pcmLength = sourceLength;

            try
            {
                if (needsResample)
                {
                    int resampledCount = GetResampled16kLength(sourceLength, sourceClockRate);
                    if (resampledCount <= 0)
                        return;

                    pooled = ArrayPool<short>.Shared.Rent(resampledCount);
                    pcmLength = ResampleTo16k(
                        sourceArray.AsSpan(0, sourceLength),
                        sourceClockRate,
                        pooled.AsSpan(0, resampledCount));
                    pcmSamples = pooled;
                }

                int packetSize = Math.Min(pcmLength * 2, MAX_OUT_BUFFER_BYTES);
                int framePcmSampleCount = packetSize / 2;

                if (framePcmSampleCount > 0)
                {
                    // Recording this tick is what suppresses the loopback far-end feed in the
                    // capture loop for the next 60 ms.
                    Interlocked.Exchange(ref _lastRemoteFeedTickMs, Environment.TickCount64);
                    _fullDuplexDsp.FeedFarEndSamples(pcmSamples.AsSpan(0, framePcmSampleCount));

                    var buffered = OnRemotePcm16kPlayedBuffered;
                    if (buffered != null)
                    {
                        // The buffered event receives the working buffer itself. It may be pooled
                        // or the mixer scratch and is reused after this call, so handlers must
                        // copy what they keep.
                        try { buffered(pcmSamples, framePcmSampleCount); } catch { }
                    }

                    var played = OnRemotePcm16kPlayed;
                    if (played != null)
                    {
                        try
                        {
                            short[] copyToAec;
                            // The caller's array is passed through only when it holds exactly the
                            // played samples. Pooled, shortened or mixer-scratch buffers are
                            // copied first because they will be reused.
                            if (framePcmSampleCount == pcmSamples.Length && !needsResample && !ReferenceEquals(pcmSamples, _mixerOutScratch))
                            {
                                copyToAec = pcmSamples;
                            }
                            else
                            {
                                copyToAec = new short[framePcmSampleCount];
                                pcmSamples.AsSpan(0, framePcmSampleCount).CopyTo(copyToAec);
                            }

                            played(copyToAec);
                        }
                        catch { }
                    }
                }

                // Everything before this point runs without _outLock. The handle is rechecked here
                // because a device switch or Stop may have closed it meanwhile.
                lock (_outLock)
                {
                    if (!_isRunning || _hWaveOut == IntPtr.Zero)
                        return;

                    int hdrSize = Marshal.SizeOf<WaveHdr>();

                    // Pick the next free slot from the ring.
                    // Buffers only free when WinMM reports they finished playing.
                    for (int i = 0; i < NUM_OUT_BUFFERS; i++)
                    {
                        int idx = _outRingIndex;
                        _outRingIndex = (_outRingIndex + 1) % NUM_OUT_BUFFERS;

                        IntPtr hdrPtr = _outHdrPtrs[idx];
                        if (hdrPtr == IntPtr.Zero)
                            continue;

                        WaveHdr hdr = Marshal.PtrToStructure<WaveHdr>(hdrPtr);
                        // A slot still queued with the driver is skipped. If all 24 are queued,
                        // the frame is dropped rather than waited on.
                        if ((hdr.dwFlags & WHDR_INQUEUE) != 0)
                            continue;

                        byte[] outBuf = _outBuffers[idx];
                        // Samples are written little-endian to match the 16-bit PCM format.
                        for (int j = 0; j < framePcmSampleCount; j++)
                        {
                            short s = pcmSamples[j];
                            outBuf[j * 2] = (byte)(s & 0xFF);
                            outBuf[j * 2 + 1] = (byte)((s >> 8) & 0xFF);
                        }

                        hdr.dwBufferLength = (uint)packetSize;
                        // Flags are reset to PREPARED alone, which clears the old DONE bit before
                        // the header is written again.
                        hdr.dwFlags = WHDR_PREPARED;
                        Marshal.StructureToPtr(hdr, hdrPtr, false);
                        waveOutWrite(_hWaveOut, hdrPtr, hdrSize);
                        return;
                    }
                    return;
                }
            }
            finally
            {
                if (pooled != null)
                    ArrayPool<short>.Shared.Return(pooled);
            }
        }

        // --- 48kHz / 16kHz / 8kHz sample rate converters ---

        public static int Upsample16kTo48k(ReadOnlySpan<short> pcm16k, Span<short> dst48k)
        {
            // Triples the rate by linear interpolation, following each sample with points one
            // third and two thirds of the way to the next. For 300 then 600, the output is 300,
            // 400, 500. Input beyond dst48k.Length / 3 is ignored, and the last sample holds flat.
            int len = Math.Min(pcm16k.Length, dst48k.Length / 3);
            for (int i = 0; i < len; i++)
            {
                int current = pcm16k[i];
                int next = (i + 1 < pcm16k.Length) ? pcm16k[i + 1] : current;

                int outIdx = i * 3;
                dst48k[outIdx] = (short)current;
                dst48k[outIdx + 1] = (short)((current * 2 + next) / 3);
                dst48k[outIdx + 2] = (short)((current + next * 2) / 3);
            }
            return len * 3;
        }

        public static short[] Upsample16kTo48k(short[] pcm16k)
        {
            // Output is exactly three times the input length.
            var output = new short[pcm16k.Length * 3];
            Upsample16kTo48k(pcm16k, output);
            return output;
        }

        public static int Downsample16kTo8k(ReadOnlySpan<short> pcm16k, Span<short> dst8k)
        {
            // Halves the rate by averaging each pair. An odd final sample is dropped, so 321 input
            // samples give 160.
            int len = Math.Min(pcm16k.Length / 2, dst8k.Length);
            for (int i = 0; i < len; i++)
            {
                // 2-tap mean of each sample pair
                dst8k[i] = (short)((pcm16k[i * 2] + pcm16k[i * 2 + 1]) >> 1);
            }
            return len;
        }

        public static short[] Downsample16kTo8k(short[] pcm16k)
        {
            var output = new short[pcm16k.Length / 2];
            Downsample16kTo8k(pcm16k, output);
            return output;
        }

        /// <summary>
        /// Enabling reuses a running capturer or replaces a stopped one. A new capturer is
        /// published with a volatile write only after it starts, so the capture thread never sees
        /// one that failed. Returns false when WASAPI capture cannot start.
        /// </summary>
        public bool SetSystemAudioShareEnabled(bool enabled)
        {
            lock (_loopbackLock)
            {
                if (enabled)
                {
                    var existing = Volatile.Read(ref _loopbackCapturer);
                    if (existing != null && existing.IsRunning)
                    {
                        _systemAudioShareEnabled = true;
                        return true;
                    }

                    existing?.Dispose();
                    var capturer = new WasapiLoopbackCapturer();
                    if (capturer.Start())
                    {
                        Volatile.Write(ref _loopbackCapturer, capturer);
                        _systemAudioShareEnabled = true;
                        ScreencastLogger.Info("[WinMmAudioBridge] WASAPI system audio share enabled.");
                        return true;
                    }

                    capturer.Dispose();
                    Volatile.Write(ref _loopbackCapturer, null);
                    _systemAudioShareEnabled = false;
                    return false;
                }

                // Disabling clears the flag before unpublishing, so the capture thread stops using
                // the capturer. It is then stopped and disposed.
                _systemAudioShareEnabled = false;
                var cap = Volatile.Read(ref _loopbackCapturer);
                Volatile.Write(ref _loopbackCapturer, null);
                try { cap?.Stop(); } catch { }
                try { cap?.Dispose(); } catch { }
                ScreencastLogger.Info("[WinMmAudioBridge] WASAPI system audio share disabled.");
                return true;
            }
        }

        public bool IsSystemAudioShareEnabled => _systemAudioShareEnabled;

        /// <summary>
        /// Muting takes effect from the next captured frame. The meter is zeroed at once so the
        /// display does not wait for that frame.
        /// </summary>
        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                _isMuted = value;
                if (value)
                    OnMicLevelChanged?.Invoke(0f);
                ScreencastLogger.Info($"[WinMmAudioBridge] Microphone mute set to: {_isMuted}");
            }
        }

        /// <summary>
        /// Clearing _isRunning first makes the capture loop, mixer ticks and play calls stop at
        /// their next check. Then loopback, mixer state, capture and playback are torn down in that
        /// order. Start may be called again afterwards.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            _isRunning = false;

            SetSystemAudioShareEnabled(false);

            lock (_mixerLock)
            {
                try { _mixerTimer?.Dispose(); } catch { }
                _mixerTimer = null;
                _peerPcmQueues.Clear();
                _peerLastAudioTicks.Clear();
            }

            lock (_inSwitchLock)
            {
                StopCaptureThreadAndCloseWaveIn();
            }

            lock (_outLock)
            {
                CloseWaveOutLocked();
            }
        }

        /// <summary>
        /// Builds the WAVEFORMATEX for 16 kHz mono 16-bit PCM. Block align is 1 × 16 / 8 = 2 bytes,
        /// and 16000 × 2 = 32000 bytes per second.
        /// </summary>
        private static WaveFormatEx BuildPcm16kFormat()
        {
            return new WaveFormatEx
            {
                wFormatTag = WAVE_FORMAT_PCM,
                nChannels = 1,
                nSamplesPerSec = SampleRate,
                wBitsPerSample = BitsPerSample,
                nBlockAlign = (ushort)(Channels * BitsPerSample / 8),
                nAvgBytesPerSec = (uint)(SampleRate * Channels * BitsPerSample / 8),
                cbSize = 0
            };
        }

        /// <summary>
        /// Stops once. There is no finalizer, so native buffers are released only through Dispose
        /// or Stop.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            Stop();
        }

        // --- WinMM Structs ---
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveFormatEx
        {
            /// <summary>
            /// Fields follow the native WAVEFORMATEX order. Pack = 1 removes padding, so the struct
            /// is 2 + 2 + 4 + 4 + 2 + 2 + 2 = 18 bytes.
            /// </summary>
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        private struct WaveHdr
        {
            /// <summary>
            /// Field order mirrors the native WAVEHDR. Instances are copied to and from unmanaged
            /// memory with Marshal, so any change must be written back with StructureToPtr before
            /// the driver sees it.
            /// </summary>
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }
    }
}
