/*
 * Lists WinMM capture and render devices, maps a saved endpoint id or name to a WinMM device
 * index, measures a live microphone level and plays a generated chime on a chosen output.
 * Enumeration reads each index's capabilities and asks its driver for an endpoint id string.
 * FindMatchingOption picks a device by id, then exact name, then loose name, and otherwise falls
 * back to the system default, which is the wave mapper. StartMicTest opens an event-driven waveIn
 * session, queues four pinned buffers and starts a background thread that drains, meters and
 * requeues them; StopMicTest and that thread coordinate through the session's Sync lock so pinned
 * memory is freed only once the thread no longer touches it. The speaker test opens waveOut
 * without callbacks and polls for completion, and cameras are listed through the Windows Runtime
 * device lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// WinMM waveIn/waveOut device enumeration plus a live 16 kHz mic level meter.
/// A short-lived standalone waveIn session drives the level bar, and a waveOut
/// session plays the speaker test chime.
/// </summary>
public sealed class DiscussAudioDeviceService : IDisposable
{
    /// <summary>
    /// Passed as the device id to waveInOpen and waveOutOpen when the user picked the default; it
    /// is also the index of the synthetic "System Default" entry and the result of every resolve
    /// method when nothing matches.
    /// </summary>
    public const uint WaveMapperDeviceId = 0xFFFFFFFF; // WAVE_MAPPER

    // ── winmm constants ──
    private const int TestSampleRate = 16000;
    private const ushort TestChannels = 1;
    private const ushort TestBitsPerSample = 16;
    private const ushort TestBlockAlign = 2; // channels * (bits/8)
    private const int TestBytesPerSecond = 32000; // sampleRate * channels * (bits/8)
    /// <summary>
    /// Four queued buffers of 40 ms each give the driver 4 × 40 = 160 ms of capture space while the
    /// loop thread is busy elsewhere.
    /// </summary>
    private const int TestNumBuffers = 4;
    private const int TestSamplesPerBuffer = 640; // 40 ms @ 16 kHz
    private const int TestBytesPerBuffer = 1280; // TestSamplesPerBuffer * TestBlockAlign
    /// <summary>
    /// Driver messages sent by TryQueryEndpointId: the SIZE message writes a byte count, and the
    /// other message fills a caller buffer of that size with a UTF-16 id string.
    /// </summary>
    private const uint DRV_RESERVED = 0x0800u;
    private const uint DRV_QUERYFUNCTIONINSTANCEID = DRV_RESERVED + 17;      // 0x811
    private const uint DRV_QUERYFUNCTIONINSTANCEIDSIZE = DRV_RESERVED + 18;  // 0x812
    private const ushort WAVE_FORMAT_PCM = 1;
    /// <summary>
    /// CALLBACK_NULL is used for the speaker test, which polls header flags; CALLBACK_EVENT is used
    /// for capture, where the driver signals the session's AutoResetEvent.
    /// </summary>
    private const uint CALLBACK_NULL = 0x00000000u;
    private const uint CALLBACK_EVENT = 0x00050000u;
    /// <summary>
    /// The driver sets this bit in a header's dwFlags when it has finished with the buffer; the mic
    /// loop clears it before requeuing, and the speaker test polls for it.
    /// </summary>
    private const uint WHDR_DONE = 0x00000001u;
    private const int MMSYSERR_NOERROR = 0;

    /// <summary>
    /// The sequential Unicode layout matches the native capability record; szPname is marshalled as
    /// a fixed 32-character inline field, so device names arrive limited to that length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEINCAPSW
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels, wReserved1;
    }

    /// <summary>
    /// This has the input layout plus dwSupport, so its marshalled size differs and
    /// EnumerateOutputDevices measures it separately.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPSW
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels, wReserved1;
        public uint dwSupport;
    }

    /// <summary>
    /// Pack = 1 lays out the 18 bytes with no trailing padding, matching the packed native format
    /// record; cbSize 0 means no extra format bytes follow.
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
    /// Instances live in AllocHGlobal memory rather than the managed heap, because the driver
    /// updates dwFlags and dwBytesRecorded after the call returns. The code touches them only
    /// through PtrToStructure and StructureToPtr copies, and the nint fields make the size follow
    /// the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    /// <summary>
    /// Enumeration entry points take a device index as nuint, while the handle-based calls take an
    /// open handle as nint; every result is compared against MMSYSERR_NOERROR.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "waveInGetNumDevs")]
    private static extern uint waveInGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern int waveInGetDevCapsW(nuint uDeviceID, out WAVEINCAPSW pwic, uint cbwic);

    /// <summary>
    /// TryQueryEndpointId passes a device index here in place of a handle, so it can query devices
    /// that were never opened.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "waveInMessage")]
    private static extern uint waveInMessage(nuint hwi, uint uMsg, nint dw1, nint dw2);

    [DllImport("winmm.dll", EntryPoint = "waveOutGetNumDevs")]
    private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern int waveOutGetDevCapsW(nuint uDeviceID, out WAVEOUTCAPSW pwoc, uint cbwoc);

    [DllImport("winmm.dll", EntryPoint = "waveOutMessage")]
    private static extern uint waveOutMessage(nuint hwo, uint uMsg, nint dw1, nint dw2);

    /// <summary>
    /// With CALLBACK_EVENT, dwCallback carries the native handle of the session's AutoResetEvent.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
    private static extern int waveInOpen(out nint phwi, uint uDeviceID, ref WaveFormatEx pwfx, nint dwCallback, nint dwInstance, uint fdwOpen);

    [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
    private static extern int waveInPrepareHeader(nint hwi, nint pwh, int cbwh);

    [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
    private static extern int waveInUnprepareHeader(nint hwi, nint pwh, int cbwh);

    [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
    private static extern int waveInAddBuffer(nint hwi, nint pwh, int cbwh);

    [DllImport("winmm.dll", EntryPoint = "waveInStart")]
    private static extern int waveInStart(nint hwi);

    [DllImport("winmm.dll", EntryPoint = "waveInStop")]
    private static extern int waveInStop(nint hwi);

    [DllImport("winmm.dll", EntryPoint = "waveInReset")]
    private static extern int waveInReset(nint hwi);

    [DllImport("winmm.dll", EntryPoint = "waveInClose")]
    private static extern int waveInClose(nint hwi);

    [DllImport("winmm.dll", EntryPoint = "waveOutOpen")]
    private static extern int waveOutOpen(out nint phwo, uint uDeviceID, ref WaveFormatEx pwfx, nint dwCallback, nint dwInstance, uint fdwOpen);

    [DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader")]
    private static extern int waveOutPrepareHeader(nint hwo, nint pwh, int cbwh);

    [DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader")]
    private static extern int waveOutUnprepareHeader(nint hwo, nint pwh, int cbwh);

    [DllImport("winmm.dll", EntryPoint = "waveOutWrite")]
    private static extern int waveOutWrite(nint hwo, nint pwh, int cbwh);

    [DllImport("winmm.dll", EntryPoint = "waveOutReset")]
    private static extern int waveOutReset(nint hwo);

    [DllImport("winmm.dll", EntryPoint = "waveOutClose")]
    private static extern int waveOutClose(nint hwo);

    /// <summary>
    /// _micLock guards _activeMicSession and _micRunning while a session is started or handed off.
    /// _micStopSync serializes whole StopMicTest calls, so a second stop waits until the first has
    /// finished joining and freeing.
    /// </summary>
    private readonly object _micLock = new();
    private readonly object _micStopSync = new();
    /// <summary>
    /// Guards replacement of _speakerTestCts, so each new chime cancels the previous one exactly
    /// once.
    /// </summary>
    private readonly object _speakerTestLock = new();
    private MicTestSession? _activeMicSession;
    /// <summary>
    /// Volatile because the loop thread polls it without holding _micLock; clearing it is the first
    /// stop signal the loop sees.
    /// </summary>
    private volatile bool _micRunning;
    /// <summary>
    /// Holds the last smoothed meter value. The loop thread writes it and CurrentMicLevel reads it
    /// with Volatile, and it also carries the smoothing state into the next ComputeMeterLevel call.
    /// </summary>
    private double _smoothedMeter;
    private CancellationTokenSource? _speakerTestCts;
    private bool _disposed;

    public bool IsMicTestActive => _micRunning;

    public double CurrentMicLevel => Volatile.Read(ref _smoothedMeter);

    /// <summary>
    /// Both events run on whichever thread raises them: MicLevelChanged comes from the capture
    /// thread during a test, and the start and stop notifications come from the caller's thread.
    /// </summary>
    public event EventHandler<double>? MicLevelChanged;
    public event EventHandler<bool>? MicTestStateChanged;

    /// <summary>Enumerate capture endpoints. Index 0 is "System Default" when requested.</summary>
    public static IReadOnlyList<AudioDeviceOption> EnumerateInputDevices(bool includeSystemDefault = true)
    {
        // The System Default entry has an empty DeviceId, so the id-matching loop in
        // FindMatchingOption can never select it by id.
        var list = new List<AudioDeviceOption>();
        if (includeSystemDefault)
        {
            list.Add(new AudioDeviceOption(WaveMapperDeviceId, string.Empty, "System Default (Windows)", IsSystemDefault: true));
        }

        // An interop failure keeps whatever was listed so far, so callers still get at least the
        // System Default entry when it was requested.
        try
        {
            var n = waveInGetNumDevs();
            var capsSize = (uint)Marshal.SizeOf<WAVEINCAPSW>();
            for (uint i = 0; i < n; i++)
            {
                // Indexes whose capability query fails are skipped, but DeviceIndex keeps the real
                // WinMM index, so list position and device index can differ.
                if (waveInGetDevCapsW(i, out var caps, capsSize) != MMSYSERR_NOERROR)
                {
                    continue;
                }

                var name = SanitizeField(caps.szPname);
                if (string.IsNullOrWhiteSpace(name))
                {
                    // A nameless device gets a 1-based label; for example, index 0 becomes
                    // "Microphone 1".
                    name = $"Microphone {i + 1}";
                }

                // This is empty when the driver gives no id, and such devices can then be matched
                // only by name.
                var endpointId = TryQueryEndpointId(isInput: true, i);
                list.Add(new AudioDeviceOption(i, endpointId, name, false));
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("audio", "enumerate_input_devices", ex);
        }

        return list;
    }

    /// <summary>Enumerate render endpoints. Index 0 is "System Default" when requested.</summary>
    public static IReadOnlyList<AudioDeviceOption> EnumerateOutputDevices(bool includeSystemDefault = true)
    {
        var list = new List<AudioDeviceOption>();
        if (includeSystemDefault)
        {
            list.Add(new AudioDeviceOption(WaveMapperDeviceId, string.Empty, "System Default (Windows)", IsSystemDefault: true));
        }

        try
        {
            // This follows the input path using the waveOut calls and the larger WAVEOUTCAPSW
            // size.
            var n = waveOutGetNumDevs();
            var capsSize = (uint)Marshal.SizeOf<WAVEOUTCAPSW>();
            for (uint i = 0; i < n; i++)
            {
                if (waveOutGetDevCapsW(i, out var caps, capsSize) != MMSYSERR_NOERROR)
                {
                    continue;
                }

                var name = SanitizeField(caps.szPname);
                if (string.IsNullOrWhiteSpace(name))
                {
                    // A nameless output gets a 1-based label; for example, index 2 becomes
                    // "Speaker 3".
                    name = $"Speaker {i + 1}";
                }

                var endpointId = TryQueryEndpointId(isInput: false, i);
                list.Add(new AudioDeviceOption(i, endpointId, name, false));
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("audio", "enumerate_output_devices", ex);
        }

        return list;
    }

    /// <summary>
    /// Devices are enumerated again on every call, so a device removed since the list was shown
    /// resolves to the wave mapper instead of to a stale index.
    /// </summary>
    public static uint ResolveInputDeviceIndex(string? preferredId, string? preferredName)
    {
        var devices = EnumerateInputDevices();
        var match = FindMatchingOption(devices, preferredId, preferredName);
        return match?.DeviceIndex ?? WaveMapperDeviceId;
    }

    public static uint ResolveOutputDeviceIndex(string? preferredId, string? preferredName)
    {
        var devices = EnumerateOutputDevices();
        var match = FindMatchingOption(devices, preferredId, preferredName);
        return match?.DeviceIndex ?? WaveMapperDeviceId;
    }

    /// <summary>
    /// Performs the same resolution over a list the caller already holds, without enumerating
    /// again.
    /// </summary>
    internal static uint ResolveDeviceIndex(
        IReadOnlyList<AudioDeviceOption> devices,
        string? preferredId,
        string? preferredName)
    {
        var match = FindMatchingOption(devices, preferredId, preferredName);
        return match?.DeviceIndex ?? WaveMapperDeviceId;
    }

    /// <summary>Match by endpoint ID first, then name. Empty/default → system default.</summary>
    internal static AudioDeviceOption? FindMatchingOption(
        IReadOnlyList<AudioDeviceOption> devices,
        string? preferredId,
        string? preferredName)
    {
        // A null or empty list returns null, and callers then turn that into WaveMapperDeviceId.
        if (devices == null || devices.Count == 0)
        {
            return null;
        }

        // Found once up front, because it is the answer for every no-match path; it stays null
        // when the list has no default entry.
        AudioDeviceOption? systemDefault = null;
        foreach (var d in devices)
        {
            if (d.IsSystemDefault)
            {
                systemDefault = d;
                break;
            }
        }

        // Both inputs pass through SanitizeField, so null, whitespace and stray CR/LF/NUL
        // characters compare the same way as the stored device fields.
        var id = SanitizeField(preferredId);
        var name = SanitizeField(preferredName);

        // No id, together with an empty name or the name "default", means the system default; for
        // example, (null, "Default") returns systemDefault.
        if (string.IsNullOrWhiteSpace(id) && (string.IsNullOrWhiteSpace(name)
            || string.Equals(name, "default", StringComparison.OrdinalIgnoreCase)))
        {
            return systemDefault;
        }

        // The id "default" with no name also means the system default. With a name such as
        // ("default", "USB Mic"), the code falls through, and name matching decides.
        if (string.Equals(id, "default", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(name))
        {
            return systemDefault;
        }

        // Ids are compared exactly, ignoring case, and entries without an endpoint id are skipped.
        if (!string.IsNullOrWhiteSpace(id))
        {
            foreach (var d in devices)
            {
                if (d.IsSystemDefault || string.IsNullOrWhiteSpace(d.DeviceId))
                {
                    continue;
                }

                if (string.Equals(d.DeviceId, id, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }
        }

        // Exact names are tried across the whole list first, so an exact hit later in the list
        // wins over a loose hit earlier in it.
        if (!string.IsNullOrWhiteSpace(name))
        {
            foreach (var d in devices)
            {
                if (d.IsSystemDefault || string.IsNullOrWhiteSpace(d.Name))
                {
                    continue;
                }

                if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }

            // The loose pass returns the first device for which either name starts with the other,
            // or the device name contains the saved one. For example, saved "USB Mic (2)" matches
            // device "USB Mic", and saved "Mic" matches "Headset Mic".
            foreach (var d in devices)
            {
                if (d.IsSystemDefault || string.IsNullOrWhiteSpace(d.Name))
                {
                    continue;
                }

                if (d.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase)
                    || d.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }
        }

        // When nothing matched, this returns the default entry, or null when the list has none.
        return systemDefault;
    }

    /// <summary>
    /// Each part is percent-encoded, so a literal '|' inside an id or name cannot be read as the
    /// separator; for example, ("a|b", "Mic 1") gives "a%7Cb|Mic%201", and (null, null) gives "|".
    /// </summary>
    public static string EncodeIpcDevicePayload(string? deviceId, string? deviceName)
    {
        var id = SanitizeField(deviceId);
        var name = SanitizeField(deviceName);
        return Uri.EscapeDataString(id) + "|" + Uri.EscapeDataString(name);
    }

    /// <summary>
    /// Convert PCM16 mono samples to a 0–1 meter value (smoothed).
    /// </summary>
    public static double ComputeMeterLevel(ReadOnlySpan<short> pcmSamples, ref double smoothed)
    {
        // An empty buffer decays the meter by a factor of 0.65 instead of freezing it; for
        // example, 0.4 becomes 0.26.
        if (pcmSamples.Length == 0)
        {
            smoothed *= 0.65;
            return Math.Clamp(smoothed, 0, 1);
        }

        int peak = 0;
        long sumSquares = 0;
        for (var i = 0; i < pcmSamples.Length; i++)
        {
            var s = pcmSamples[i];
            // Magnitudes are computed as int, so -32768 maps to 32768 and never overflows a short.
            var abs = s == short.MinValue ? 32768 : Math.Abs((int)s);
            if (abs > peak)
            {
                peak = abs;
            }

            // The sum is kept in a long because 640 samples × 32768² is about 6.9e11, which is far
            // past the int range.
            sumSquares += (long)abs * abs;
        }

        var rms = Math.Sqrt(sumSquares / (double)pcmSamples.Length);
        // Blends peak and RMS; for example, peak 2000 and rms 1000 give 2000 × 0.65 + 1000 × 0.55
        // = 1850.
        var instant = peak * 0.65 + rms * 0.55;
        // Subtract the room-noise floor so a quiet room reads ~0.
        var gated = Math.Max(0, instant - 140);
        // Continuing the example, 1850 − 140 = 1710, and sqrt(1710 / 13500) ≈ 0.356. The square
        // root lifts quiet input on the bar, a gated value of 5 or less reads exactly 0, and a
        // gated value of 13500 or more saturates at 1.
        var normalized = gated <= 5
            ? 0
            : Math.Sqrt(Math.Clamp(gated / 13500.0, 0, 1));

        // Fast attack, slower release so the bar eases down after speech.
        smoothed = normalized > smoothed
            ? smoothed * 0.25 + normalized * 0.75
            : smoothed * 0.62 + normalized * 0.38;

        // Starting from smoothed 0 with normalized 0.356, the attack gives 0.75 × 0.356 ≈ 0.267,
        // and a later silent buffer gives 0.62 × 0.267 ≈ 0.166. Values under 0.015 snap to 0, so
        // the bar reaches empty instead of shrinking forever.
        if (smoothed < 0.015)
        {
            smoothed = 0;
        }

        // Only the returned value is clamped; the ref value keeps whatever the blend produced.
        return Math.Clamp(smoothed, 0, 1);
    }

    /// <summary>Open the given input device and stream level updates until stopped.</summary>
    public bool StartMicTest(string? deviceId, string? deviceName, out string errorMessage)
    {
        // A disposed service refuses to open any hardware and reports the reason through
        // errorMessage.
        errorMessage = string.Empty;
        if (_disposed)
        {
            errorMessage = "Audio device tester is disposed.";
            return false;
        }

        // Stops any earlier session first, so at most one capture session exists; the stop raises
        // the stopped events if a session was running.
        StopMicTest();

        lock (_micLock)
        {
            // This object owns every native resource of this run. All cleanup paths go through
            // CloseAndFreeMicSessionLocked under session.Sync, whichever step failed.
            var session = new MicTestSession();
            var inBuffers = session.InBuffers;
            var inHandles = session.InHandles;
            var inHdrPtrs = session.InHdrPtrs;

            // Resolution enumerates devices again, on this thread, while _micLock is held.
            var inputIndex = ResolveInputDeviceIndex(deviceId, deviceName);
            var fmt = BuildTestFormat();
            try
            {
                session.MicEvent = new AutoResetEvent(false);
                // The raw event handle goes to waveInOpen. The AutoResetEvent stays referenced by
                // the session and is disposed only after the device is closed, so the driver's
                // handle stays valid while the device is open.
                var eventHandle = session.MicEvent.SafeWaitHandle.DangerousGetHandle();

                var open = waveInOpen(
                    out session.HWaveIn,
                    inputIndex,
                    ref fmt,
                    eventHandle,
                    IntPtr.Zero,
                    CALLBACK_EVENT);

                // A failed open of a chosen device is retried once with the wave mapper; when the
                // mapper was already the target, there is no second attempt.
                if (open != MMSYSERR_NOERROR || session.HWaveIn == IntPtr.Zero)
                {
                    if (inputIndex != WaveMapperDeviceId)
                    {
                        inputIndex = WaveMapperDeviceId;
                        open = waveInOpen(
                            out session.HWaveIn,
                            WaveMapperDeviceId,
                            ref fmt,
                            eventHandle,
                            IntPtr.Zero,
                            CALLBACK_EVENT);
                    }
                }

                // If opening still failed, the message carries the last open's code, and the
                // session is torn down with its memory released, since no thread exists yet.
                if (open != MMSYSERR_NOERROR || session.HWaveIn == IntPtr.Zero)
                {
                    lock (session.Sync)
                    {
                        CloseAndFreeMicSessionLocked(session, releaseMemory: true);
                    }

                    errorMessage = $"Could not open microphone for testing (code {open}).";
                    return false;
                }

                // Each buffer is pinned so the driver writes to a fixed address, and each header
                // lives in unmanaged memory; each pair is prepared and then queued, giving 4 ×
                // 1280 bytes of capture space.
                var hdrSize = Marshal.SizeOf<WaveHdr>();
                for (var i = 0; i < TestNumBuffers; i++)
                {
                    inBuffers[i] = new byte[TestBytesPerBuffer];
                    inHandles[i] = GCHandle.Alloc(inBuffers[i], GCHandleType.Pinned);
                    inHdrPtrs[i] = Marshal.AllocHGlobal(hdrSize);
                    Marshal.StructureToPtr(new WaveHdr
                    {
                        lpData = inHandles[i].AddrOfPinnedObject(),
                        dwBufferLength = TestBytesPerBuffer,
                    }, inHdrPtrs[i], false);
                    waveInPrepareHeader(session.HWaveIn, inHdrPtrs[i], hdrSize);
                    waveInAddBuffer(session.HWaveIn, inHdrPtrs[i], hdrSize);
                }

                // The loop scans buffers in queue order starting here, and it stops at the first
                // one that is not done.
                session.NextBufIdx = 0;
                Volatile.Write(ref _smoothedMeter, 0);
                // Set before waveInStart so the loop does not exit at its first check; it is
                // cleared again if starting fails.
                _micRunning = true;

                var start = waveInStart(session.HWaveIn);
                if (start != MMSYSERR_NOERROR)
                {
                    _micRunning = false;
                    lock (session.Sync)
                    {
                        CloseAndFreeMicSessionLocked(session, releaseMemory: true);
                    }

                    errorMessage = $"Could not start microphone test (code {start}).";
                    return false;
                }

                // The session is published and the thread started while _micLock is still held, so
                // StopMicTest, which reads _activeMicSession under that lock, only ever sees a
                // session whose thread has started.
                session.MicThread = new Thread(() => MicTestLoop(session))
                {
                    IsBackground = true,
                    Name = "EVTAREL.Discuss.MicTest",
                };
                _activeMicSession = session;
                session.MicThread.Start();
            }
            catch (Exception ex)
            {
                // Any failure after the open, including an allocation failure, releases
                // everything. CloseAndFreeMicSessionLocked stops, resets and unprepares the queued
                // buffers before freeing their memory.
                _micRunning = false;
                lock (session.Sync)
                {
                    CloseAndFreeMicSessionLocked(session, releaseMemory: true);
                }

                errorMessage = "Microphone test failed: " + ex.Message;
                return false;
            }
        }

        // The events are raised after _micLock is released, so handlers can call back into this
        // service.
        MicTestStateChanged?.Invoke(this, true);
        MicLevelChanged?.Invoke(this, 0d);
        return true;
    }

    /// <summary>
    /// The check runs under _micLock. The blocking stop, which may join the thread for up to 1.5 s,
    /// runs on the thread pool, and a completed task is returned when nothing is running.
    /// </summary>
    public Task StopMicTestAsync()
    {
        bool running;
        lock (_micLock)
        {
            running = _micRunning || _activeMicSession != null;
        }

        return running ? Task.Run(StopMicTest) : Task.CompletedTask;
    }

    /// <summary>
    /// Stops capture immediately, joins briefly, then releases WinMM/GC handles.
    /// If join times out, memory release runs after <see cref="CompleteMicSessionLoopExit"/>
    /// or full teardown elsewhere — never before the loop has exited.
    /// </summary>
    internal static void StopMicSessionWithDeferredFree(MicTestSession session, int joinTimeoutMs = 1500)
    {
        // StopRequested is set and the handle, thread and event are copied under Sync. The stop
        // calls and the join then run outside the lock, because the loop takes Sync on every pass
        // and joining while holding it would stall the thread being joined.
        IntPtr waveIn;
        Thread? thread;
        AutoResetEvent? micEvent;
        lock (session.Sync)
        {
            session.StopRequested = true;
            waveIn = session.HWaveIn;
            thread = session.MicThread;
            micEvent = session.MicEvent;
        }

        // waveInReset marks all queued buffers done and returns them, which ends the driver's
        // writes into the pinned memory.
        if (waveIn != IntPtr.Zero)
        {
            try { waveInStop(waveIn); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "stop_mic_session_with_deferred_free", ex); }

            try { waveInReset(waveIn); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "stop_mic_session_with_deferred_free_2", ex); }
        }

        // Setting the event wakes the loop from its 45 ms wait, so it sees StopRequested at once.
        try { micEvent?.Set(); }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "stop_mic_session_with_deferred_free_3", ex); }

        var joined = true;
        try
        {
            // Never joins the current thread. If a stop runs on the loop thread, for example from
            // a MicLevelChanged handler, joined stays true, and the loop exits at its next
            // StopRequested check.
            if (thread != null
                && thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId
                && thread.IsAlive)
            {
                joined = thread.Join(joinTimeoutMs);
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("audio", "stop_mic_session_with_deferred_free_4", ex);
        }

        lock (session.Sync)
        {
            // Memory is freed here only when the thread is known to be finished or never existed.
            // A join that times out on a live thread closes the handles but leaves the buffers,
            // headers and event for CompleteMicSessionLoopExit.
            var releaseMemory = joined
                || session.LoopExited
                || thread == null
                || !thread.IsAlive;
            CloseAndFreeMicSessionLocked(session, releaseMemory);
        }
    }

    public void StopMicTest()
    {
        bool wasRunning;
        lock (_micStopSync)
        {
            // Read before clearing, so the stopped events fire once per running session, and a
            // stop with nothing running raises nothing.
            wasRunning = _micRunning;
            MicTestSession? session;
            lock (_micLock)
            {
                // Clearing both fields together under _micLock hands the session to exactly one
                // stopper and leaves StartMicTest no half-stopped state to see.
                _micRunning = false;
                session = _activeMicSession;
                _activeMicSession = null;
            }

            if (session != null)
            {
                StopMicSessionWithDeferredFree(session);
            }

            // Reset so that CurrentMicLevel reads 0 immediately after a stop.
            Volatile.Write(ref _smoothedMeter, 0);
        }

        if (wasRunning)
        {
            MicLevelChanged?.Invoke(this, 0d);
            MicTestStateChanged?.Invoke(this, false);
        }
    }

    /// <summary>Called by the mic loop thread on exit; frees memory only if a stop was requested.</summary>
    internal static void CompleteMicSessionLoopExit(MicTestSession session)
    {
        // LoopExited lets a stopper whose join timed out still free memory on a later check.
        // Memory is freed here only when a stop was already requested, and MemoryReleased keeps
        // that to once.
        lock (session.Sync)
        {
            session.LoopExited = true;
            if (session.StopRequested && !session.MemoryReleased)
            {
                CloseAndFreeMicSessionLocked(session, releaseMemory: true);
            }
        }
    }

    private void MicTestLoop(MicTestSession session)
    {
        var hdrSize = Marshal.SizeOf<WaveHdr>();
        // One reusable sample array sized for a full buffer; partial buffers use only its first
        // part.
        var samples = new short[TestSamplesPerBuffer];
        try
        {
            while (_micRunning)
            {
                AutoResetEvent? micEvent;
                // The event is fetched under Sync, but the wait happens outside the lock so a
                // stopper can take Sync in the meantime.
                lock (session.Sync)
                {
                    if (session.StopRequested || session.HandlesClosed || session.HWaveIn == IntPtr.Zero)
                    {
                        break;
                    }

                    micEvent = session.MicEvent;
                }

                try
                {
                    // The loop wakes at least every 45 ms even without a signal, which is a little
                    // longer than one 40 ms buffer.
                    micEvent?.WaitOne(45);
                }
                catch (ObjectDisposedException)
                {
                    // The event can be disposed by a concurrent teardown, and that ends the loop.
                    break;
                }

                double? levelUpdate = null;
                lock (session.Sync)
                {
                    // The stop conditions are checked again under Sync after waking, since a
                    // stopper may have closed the handle during the wait.
                    if (!_micRunning || session.StopRequested || session.HandlesClosed || session.HWaveIn == IntPtr.Zero)
                    {
                        break;
                    }

                    // One wake drains up to all four buffers, in queue order.
                    for (var pass = 0; pass < TestNumBuffers; pass++)
                    {
                        if (!_micRunning || session.StopRequested || session.HandlesClosed || session.HWaveIn == IntPtr.Zero)
                        {
                            break;
                        }

                        var hdrPtr = session.InHdrPtrs[session.NextBufIdx];
                        if (hdrPtr == IntPtr.Zero)
                        {
                            break;
                        }

                        var hdr = Marshal.PtrToStructure<WaveHdr>(hdrPtr);
                        // This is a copy of the header; WHDR_DONE set means the driver has
                        // finished filling this buffer.
                        if ((hdr.dwFlags & WHDR_DONE) == 0)
                        {
                            break;
                        }

                        var buffer = session.InBuffers[session.NextBufIdx];
                        var captured = (int)hdr.dwBytesRecorded;
                        if (buffer != null && captured >= 2)
                        {
                            // Only whole samples are read; for example, 1280 bytes give 640
                            // samples, and 3 bytes give 1 sample.
                            var maxSamples = Math.Min(samples.Length, Math.Min(captured, buffer.Length) / 2);
                            for (var s = 0; s < maxSamples; s++)
                            {
                                // The bytes are little-endian, and the cast to short restores the
                                // sign; for example, the bytes 0x00, 0x80 give -32768.
                                samples[s] = (short)(buffer[s * 2] | (buffer[s * 2 + 1] << 8));
                            }

                            // Each drained buffer reads and writes the shared meter, so smoothing
                            // carries across buffers and across wakes.
                            var smoothedRef = Volatile.Read(ref _smoothedMeter);
                            var level = ComputeMeterLevel(samples.AsSpan(0, maxSamples), ref smoothedRef);
                            Volatile.Write(ref _smoothedMeter, level);
                            levelUpdate = level;
                        }

                        // Buffers are requeued only while running. The copied header gets its
                        // count zeroed and DONE cleared before it is written back and added again.
                        if (_micRunning && !session.StopRequested && !session.HandlesClosed && session.HWaveIn != IntPtr.Zero)
                        {
                            hdr.dwBytesRecorded = 0;
                            hdr.dwFlags &= ~WHDR_DONE;
                            Marshal.StructureToPtr(hdr, hdrPtr, false);
                            waveInAddBuffer(session.HWaveIn, hdrPtr, hdrSize);
                        }

                        // The index advances even when a buffer was not requeued, which keeps the
                        // ring aligned with queue order.
                        session.NextBufIdx = (session.NextBufIdx + 1) % TestNumBuffers;
                    }
                }

                // Only the last level of this wake is raised, and it is raised outside Sync, so a
                // slow handler does not block a stopper.
                if (levelUpdate is { } level2 && !session.StopRequested)
                {
                    try { MicLevelChanged?.Invoke(this, level2); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "mic_test_loop_dispatch", ex); }
                }
            }
        }
        catch
        {
            // Loop exit — cleanup runs in finally via CompleteMicSessionLoopExit.
        }
        finally
        {
            // Runs on every exit path, including break, so LoopExited is always recorded.
            CompleteMicSessionLoopExit(session);
        }
    }

    /// <summary>Close WinMM handles; free unmanaged/pinned memory only when loop has exited or join was clean.</summary>
    private static void CloseAndFreeMicSessionLocked(MicTestSession session, bool releaseMemory)
    {
        // Every caller holds session.Sync.
        var hdrSize = Marshal.SizeOf<WaveHdr>();

        // Teardown runs in order: stop, reset to return the queued buffers, unprepare each header,
        // then close; HandlesClosed limits this to once per session.
        if (!session.HandlesClosed && session.HWaveIn != IntPtr.Zero)
        {
            try { waveInStop(session.HWaveIn); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "close_and_free_mic_session_locked", ex); }

            try { waveInReset(session.HWaveIn); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "close_and_free_mic_session_locked_2", ex); }

            for (var i = 0; i < TestNumBuffers; i++)
            {
                if (session.InHdrPtrs[i] != IntPtr.Zero)
                {
                    try { waveInUnprepareHeader(session.HWaveIn, session.InHdrPtrs[i], hdrSize); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "close_and_free_mic_session_locked_3", ex); }
                }
            }

            try { waveInClose(session.HWaveIn); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "close_and_free_mic_session_locked_4", ex); }

            session.HWaveIn = IntPtr.Zero;
        }

        // Set even when no handle was ever opened, so the loop's checks treat the session as
        // finished.
        session.HandlesClosed = true;

        // When releaseMemory is false, after a timed-out join on a live loop, the pinned buffers
        // and headers stay allocated; a later call with true frees them once, guarded by
        // MemoryReleased.
        if (!releaseMemory || session.MemoryReleased)
        {
            return;
        }

        for (var i = 0; i < TestNumBuffers; i++)
        {
            if (session.InHdrPtrs[i] != IntPtr.Zero)
            {
                try { Marshal.FreeHGlobal(session.InHdrPtrs[i]); }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "close_and_free_mic_session_locked_5", ex); }

                session.InHdrPtrs[i] = IntPtr.Zero;
            }

            // Free unpins the buffer, and the array reference is then dropped.
            if (session.InHandles[i].IsAllocated)
            {
                try { session.InHandles[i].Free(); }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "close_and_free_mic_session_locked_6", ex); }
            }

            session.InBuffers[i] = null!;
        }

        try
        {
            // The event is disposed after waveInClose, so the handle given to the driver stays
            // valid for as long as the device is open.
            session.MicEvent?.Dispose();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("audio", "close_and_free_mic_session_locked_dispose", ex);
        }

        session.MicEvent = null;
        session.MicThread = null;
        session.MemoryReleased = true;
    }

    /// <summary>
    /// Holds per-run state shared by the starter, the loop thread and the stoppers, accessed under
    /// Sync once the thread runs. StopRequested is volatile because the loop also reads it outside
    /// the lock, and the four flags only ever go from false to true.
    /// </summary>
    internal sealed class MicTestSession
    {
        public readonly object Sync = new();
        public readonly byte[][] InBuffers = new byte[TestNumBuffers][];
        public readonly GCHandle[] InHandles = new GCHandle[TestNumBuffers];
        public readonly nint[] InHdrPtrs = new nint[TestNumBuffers];
        public nint HWaveIn;
        public AutoResetEvent? MicEvent;
        public Thread? MicThread;
        public int NextBufIdx;
        public volatile bool StopRequested;
        public bool HandlesClosed;
        public bool LoopExited;
        public bool MemoryReleased;
    }

    /// <summary>Test chime at 16 kHz int16 mono.</summary>
    public static short[] BuildSpeakerTestChimePcm16k()
    {
        // Three ascending tones so "speaker test" is obvious aurally.
        double[] tones = { 523.25, 659.25, 783.99 };
        var noteSamples = 3200; // 200 ms each
        // 3 × 3200 + 800 = 10400 samples, or 650 ms; the last 800 samples stay zero as trailing
        // silence.
        var total = noteSamples * tones.Length + 800; // + tail
        var pcm = new short[total];

        for (var n = 0; n < tones.Length; n++)
        {
            // Notes play back to back, with note n starting at sample n × 3200.
            var baseIdx = n * noteSamples;
            var freq = tones[n];
            for (var i = 0; i < noteSamples; i++)
            {
                // t restarts at 0 for each note, so every tone begins at phase zero.
                var t = i / (double)TestSampleRate;
                // A raised-cosine fade-in over 240 samples (15 ms) softens each note's start; for
                // example, i = 120 gives 0.5.
                var attack = i < 240 ? 0.5 * (1.0 - Math.Cos(Math.PI * i / 240.0)) : 1.0;
                // Exponential decay across each note, from 1 at i = 0 to e^-4.2 ≈ 0.015 at the
                // end, so each note has nearly faded before the next begins.
                var release = Math.Exp(-4.2 * (i / (double)noteSamples));
                // Add a slight octave overtone so it reads as a chime, not a pure sine.
                var sample = Math.Sin(2 * Math.PI * freq * t) * 0.72
                             + Math.Sin(2 * Math.PI * (freq * 2) * t) * 0.14;
                // The two partials sum to at most 0.86, so before the envelopes the amplitude
                // stays under 0.86 × 11500 ≈ 9890, inside the ±28000 bounds.
                var v = (int)Math.Round(Math.Clamp(sample * attack * release * 11500, -28000, 28000));
                pcm[baseIdx + i] = (short)v;
            }
        }

        return pcm;
    }

    /// <summary>Play a chime to the resolved Windows render device (PCM output path).</summary>
    public async Task<(bool Ok, string Message)> PlaySpeakerTestSoundAsync(
        string? deviceId,
        string? deviceName,
        CancellationToken ct = default)
    {
        // A disposed service returns a failure tuple instead of throwing.
        if (_disposed)
        {
            return (false, "Audio service is unavailable.");
        }

        CancellationTokenSource linkedCts;
        lock (_speakerTestLock)
        {
            // Cancelling the previous chime's token wakes its wait loop early, so its finally
            // resets and closes that device.
            try { _speakerTestCts?.Cancel(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "play_speaker_test_sound_async_cancel", ex); }

            try { _speakerTestCts?.Dispose(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "play_speaker_test_sound_async_dispose", ex); }

            // Linked to the caller's token, so either the caller or a newer test can end the wait.
            _speakerTestCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linkedCts = _speakerTestCts;
        }

        // Device resolution and PCM conversion run on the calling thread before the work moves to
        // the pool.
        var targetIdx = ResolveOutputDeviceIndex(deviceId, deviceName);
        var pcm = BuildSpeakerTestChimePcm16k();
        var pcmBytes = new byte[pcm.Length * 2];
        // Each sample is split little-endian; for example, -2 (0xFFFE) becomes the bytes 0xFE,
        // 0xFF.
        for (var i = 0; i < pcm.Length; i++)
        {
            pcmBytes[i * 2] = (byte)(pcm[i] & 0xFF);
            pcmBytes[i * 2 + 1] = (byte)((pcm[i] >> 8) & 0xFF);
        }

        // Task.Run receives CancellationToken.None, so the body always runs and its finally
        // releases whatever was opened; cancellation only shortens the wait.
        return await Task.Run(() =>
        {
            var hWaveOut = IntPtr.Zero;
            GCHandle handle = default;
            var hdrPtr = IntPtr.Zero;
            var hdrSize = Marshal.SizeOf<WaveHdr>();
            var fmt = BuildTestFormat();
            try
            {
                // No callback is used; completion is detected by polling the header's flags below.
                var open = waveOutOpen(out hWaveOut, targetIdx, ref fmt, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
                var usedDefaultFallback = false;
                // A failed open of a chosen speaker retries once with the wave mapper, and the
                // success message then says the default speaker was used.
                if (open != MMSYSERR_NOERROR || hWaveOut == IntPtr.Zero)
                {
                    if (targetIdx != WaveMapperDeviceId)
                    {
                        targetIdx = WaveMapperDeviceId;
                        usedDefaultFallback = true;
                        open = waveOutOpen(out hWaveOut, WaveMapperDeviceId, ref fmt, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
                    }
                }

                if (open != MMSYSERR_NOERROR || hWaveOut == IntPtr.Zero)
                {
                    return (false, $"Could not open speaker device (code {open}).");
                }

                // The buffer is pinned and the header allocated only after the device opened; the
                // finally releases each resource that was set.
                handle = GCHandle.Alloc(pcmBytes, GCHandleType.Pinned);
                hdrPtr = Marshal.AllocHGlobal(hdrSize);
                Marshal.StructureToPtr(new WaveHdr
                {
                    lpData = handle.AddrOfPinnedObject(),
                    dwBufferLength = (uint)pcmBytes.Length,
                }, hdrPtr, false);

                waveOutPrepareHeader(hWaveOut, hdrPtr, hdrSize);
                // waveOutWrite queues the whole 20800-byte chime in one buffer.
                var wr = waveOutWrite(hWaveOut, hdrPtr, hdrSize);
                if (wr != MMSYSERR_NOERROR)
                {
                    return (false, $"Speaker playback failed (code {wr}).");
                }

                // Wait until done or ~1s timeout
                var waitMs = 0;
                // Polls every 40 ms, and the wait returns true when the token is cancelled. The
                // loop runs about 24 polls, covering 950 ms, against a 650 ms chime.
                while (waitMs < 950)
                {
                    try
                    {
                        if (linkedCts.Token.WaitHandle.WaitOne(40))
                        {
                            break;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // The source is disposed only after it was cancelled, so this also ends the wait.
                        break;
                    }

                    waitMs += 40;
                    var hdr = Marshal.PtrToStructure<WaveHdr>(hdrPtr);
                    if ((hdr.dwFlags & WHDR_DONE) != 0)
                    {
                        break;
                    }
                }

                // Success is reported once the write was accepted, whether the loop ended on
                // completion, cancellation or timeout.
                return (true, usedDefaultFallback
                    ? "Played test chime on Windows default speaker"
                    : "Speaker test chime played");
            }
            catch (Exception ex)
            {
                return (false, "Speaker test failed: " + ex.Message);
            }
            finally
            {
                // waveOutReset stops playback and returns the buffer so it can be unprepared. The
                // header is freed and the buffer unpinned only after the device is closed.
                if (hWaveOut != IntPtr.Zero)
                {
                    try { waveOutReset(hWaveOut); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "play_speaker_test_sound_async", ex); }

                    if (hdrPtr != IntPtr.Zero)
                    {
                        try { waveOutUnprepareHeader(hWaveOut, hdrPtr, System.Runtime.InteropServices.Marshal.SizeOf<WaveHdr>()); }
                        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "play_speaker_test_sound_async_2", ex); }
                    }

                    try { waveOutClose(hWaveOut); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "play_speaker_test_sound_async_3", ex); }
                }

                if (hdrPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hdrPtr);
                }

                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
        }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Capture and playback share this format, so nBlockAlign and nAvgBytesPerSec must stay
    /// consistent with the rate, channel and bit constants.
    /// </summary>
    private static WaveFormatEx BuildTestFormat()
    {
        return new WaveFormatEx
        {
            wFormatTag = WAVE_FORMAT_PCM,
            nChannels = TestChannels,
            nSamplesPerSec = TestSampleRate,
            wBitsPerSample = TestBitsPerSample,
            nBlockAlign = TestBlockAlign,
            nAvgBytesPerSec = TestBytesPerSecond,
            cbSize = 0,
        };
    }

    private static string TryQueryEndpointId(bool isInput, uint deviceIndex)
    {
        nint sizeBuffer = IntPtr.Zero;
        nint idBuffer = IntPtr.Zero;
        try
        {
            // The size query writes its byte count into this 4-byte buffer, which is zeroed first
            // so a driver that writes nothing yields 0.
            sizeBuffer = Marshal.AllocHGlobal(sizeof(int));
            Marshal.WriteInt32(sizeBuffer, 0);

            uint sizeResult = isInput
                ? waveInMessage(deviceIndex, DRV_QUERYFUNCTIONINSTANCEIDSIZE, sizeBuffer, IntPtr.Zero)
                : waveOutMessage(deviceIndex, DRV_QUERYFUNCTIONINSTANCEIDSIZE, sizeBuffer, IntPtr.Zero);
            var byteCount = (uint)Marshal.ReadInt32(sizeBuffer);
            // A non-zero result, or a count of 0 or over 4096 bytes, gives an empty id.
            if (sizeResult != 0 || byteCount == 0 || byteCount > 4096)
            {
                return string.Empty;
            }

            // The buffer gets 4 bytes beyond the reported size, and PtrToStringUni reads up to the
            // first null character.
            idBuffer = Marshal.AllocHGlobal((int)byteCount + sizeof(int));
            uint idResult = isInput
                ? waveInMessage(deviceIndex, DRV_QUERYFUNCTIONINSTANCEID, idBuffer, (nint)byteCount)
                : waveOutMessage(deviceIndex, DRV_QUERYFUNCTIONINSTANCEID, idBuffer, (nint)byteCount);
            if (idResult != 0)
            {
                return string.Empty;
            }

            // The id is passed through SanitizeField, so it compares the same way as the sanitized
            // saved id in FindMatchingOption.
            return SanitizeField(Marshal.PtrToStringUni(idBuffer));
        }
        catch
        {
            // Any interop exception gives an empty id, and the finally still frees both buffers.
            return string.Empty;
        }
        finally
        {
            if (idBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(idBuffer);
            }

            if (sizeBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(sizeBuffer);
            }
        }
    }

    /// <summary>
    /// Null or whitespace gives an empty string, so callers never receive null. CR, LF and NUL are
    /// removed anywhere in the value, which is then trimmed and cut to 256 characters; for example,
    /// "  USB Mic\r\n" becomes "USB Mic".
    /// </summary>
    private static string SanitizeField(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = value.Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Replace("\0", string.Empty)
            .Trim();

        if (cleaned.Length > 256)
        {
            cleaned = cleaned[..256];
        }

        return cleaned;
    }

    /// <summary>
    /// _disposed is set first so new mic and speaker tests are refused; capture is then stopped and
    /// any chime cancelled, and that chime's own finally closes its device. A second call returns
    /// immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopMicTest();
        lock (_speakerTestLock)
        {
            try { _speakerTestCts?.Cancel(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "dispose", ex); }

            try { _speakerTestCts?.Dispose(); }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("audio", "dispose_2", ex); }

            _speakerTestCts = null;
        }
    }

    /// <summary>
    /// Entries without an id are skipped, and unnamed ones are labelled "Camera". Any failure,
    /// including cancellation, returns an empty list, since entries are added only after the lookup
    /// completes.
    /// </summary>
    public static async Task<List<CameraDeviceOption>> EnumerateCameraDevicesAsync(CancellationToken ct = default)
    {
        var result = new List<CameraDeviceOption>();
        try
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask(ct).ConfigureAwait(false);
            if (devices != null)
            {
                foreach (var d in devices)
                {
                    if (d != null && !string.IsNullOrWhiteSpace(d.Id))
                    {
                        result.Add(new CameraDeviceOption(d.Id, string.IsNullOrWhiteSpace(d.Name) ? "Camera" : d.Name));
                    }
                }
            }
        }
        catch
        {
            // Camera access may be denied — not fatal.
        }

        return result;
    }
}
