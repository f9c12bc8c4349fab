/*
 * Runs a whole call: it connects signaling, builds SIPSorcery peer connections (one primary for a
 * 1:1 call, a mesh keyed by username for a group), and streams screen or camera video plus
 * microphone audio to them. Capture callbacks drop BGRA frames into a single-slot mailbox, and a
 * dedicated encoder thread converts, VP8-encodes and sends them, with a second low-tier encoder
 * for constrained group peers. RTCP reports set bitrate, quantizer and frame rate. ICE,
 * signaling-reconnect and OS network events trigger debounced ICE restarts. StartAsync must run
 * before the other controls, and StopAsync, Stop or Dispose tear everything down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using SIPSorceryMedia.Encoders.Codecs;
using EVTAREL.Screencast.Capture;
using EVTAREL.Screencast.Audio;
using EVTAREL.Screencast.Logging;
using EVTAREL.Screencast.UI;
#nullable enable

namespace EVTAREL.Screencast.WebRtc
{
    /// <summary>
    /// Unified WebRTC Screencast Engine.
    /// Muxes live high-fidelity BGRA captures + high-quality PCM audio into a single peer connection
    /// over standard SIPSorcery SDP media-lines (Video Track 90kHz RTP + Audio Track 48kHz RTP).
    /// </summary>
    public class ScreencastEngine : IDisposable
    {
        // Used to inject `VP8E_SET_*` knobs that SIPSorceryMedia.Encoders.Codecs.Vp8Codec
        // doesn't expose (CPUUSED, screen content mode, sharpness).
        [DllImport("vpxmd", EntryPoint = "vpx_codec_control_", CallingConvention = CallingConvention.Cdecl)]
        private static extern int vpx_codec_control_int(IntPtr ctx, int ctrlId, int data);

        // Cached reflection handles to the private encoder fields of SIPSorceryMedia.Encoders,
        // resolved once at static-init.
        private static readonly System.Reflection.FieldInfo? s_vpxEncoderLockField =
            typeof(VpxVideoEncoder).GetField("_encoderLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// Points at the Vp8Codec instance held inside a VpxVideoEncoder.
        /// TryPrepareVp8EncoderBeforeEncode reads it to inspect the current codec and writes it to
        /// swap in a codec rebuilt for a new geometry. Every use goes through the null-conditional
        /// operator, so a lookup that found nothing turns into a skipped step instead of an
        /// exception.
        /// </summary>
        private static readonly System.Reflection.FieldInfo? s_vpxVp8EncoderField =
            typeof(VpxVideoEncoder).GetField("_vp8Encoder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// Holds the native libvpx context inside Vp8Codec. Reading it yields the vpxmd.VpxCodecCtx
        /// that the tuning callbacks pass to VpxCodecEncConfigSet and to the vpx_codec_control_
        /// import above. If it cannot be read, no tuning is applied and
        /// TryPrepareVp8EncoderBeforeEncode returns false.
        /// </summary>
        private static readonly System.Reflection.FieldInfo? s_vp8EncodeCtxField =
            typeof(Vp8Codec).GetField("_vpxEncodeCtx", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// The width and height the codec was last initialised with, read back as uint. Comparing
        /// them with the incoming frame size decides whether the inner codec must be disposed and
        /// recreated before the next encode.
        /// </summary>
        private static readonly System.Reflection.FieldInfo? s_vp8EncodeWidthField =
            typeof(Vp8Codec).GetField("_encodeWidth", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly System.Reflection.FieldInfo? s_vp8EncodeHeightField =
            typeof(Vp8Codec).GetField("_encodeHeight", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        // Capture target — rebound at runtime by StartScreenShareAsync.
        private IntPtr _targetHwnd;
        /// <summary>
        /// The base URL for both SignalingClient and the ICE configuration request. The request is
        /// sent only after App.SanitizeTrustedServerUrl returns a non-empty HTTPS base for it.
        /// </summary>
        private readonly string _serverUrl;
        /// <summary>
        /// The bearer token is sent on the ICE-config request and handed to SignalingClient. An
        /// empty token skips the HTTP fetch entirely, and only the built-in STUN list is used.
        /// </summary>
        private readonly string _token;
        private readonly string _callId;
        private readonly string _username;
        /// <summary>
        /// In a 1:1 call this names the remote user. It is the label given to the primary peer
        /// connection (with "Remote" as fallback) and the name compared in the 1:1 glare rule when
        /// an offer carries no sender.
        /// </summary>
        private readonly string? _targetUsername;
        /// <summary>
        /// An optional capture region passed to WindowCapturer alongside the window handle.
        /// StartScreenShareAsync replaces both values, so a later StartAsync re-entry reuses
        /// whatever was shared last.
        /// </summary>
        private Rectangle? _screenBounds;
        /// <summary>
        /// In a 1:1 call only the initiator sends the first offer, runs ICE restarts and keeps its
        /// own offer in a glare. In a group call it only chooses the leave reason ("end_group"
        /// versus "hangup") sent from StopAsync.
        /// </summary>
        private readonly bool _isInitiator;

        /// <summary>
        /// True when the caller asked for a group call or when the call id starts with "group_"
        /// (case-insensitive). This switches signaling from the single _peerConnection to the
        /// _extraPeers mesh almost everywhere below.
        /// </summary>
        private readonly bool _isGroupCall;
        /// <summary>
        /// Project, task and WBS metadata. The engine does not read these itself; they are
        /// forwarded to SignalingClient and exposed through the read-only properties.
        /// </summary>
        private readonly string? _projectFile;
        private readonly string? _taskId;
        private readonly string? _taskName;
        private readonly string? _wbs;

        /// <summary>
        /// The audio device ids and names are always trimmed and never null (an empty string when
        /// absent). They are read only when the WinMmAudioBridge is created in StartAsync, so
        /// Set*Device calls made before starting still take effect then.
        /// </summary>
        private string _audioInputDeviceId;
        private string _audioInputDeviceName;
        private string _audioOutputDeviceId;
        private string _audioOutputDeviceName;

        // Subsystems
        private WindowCapturer? _capturer;
        private WebcamCapturer? _webcamCapturer;
        /// <summary>
        /// True only while the camera is the full video source. Camera picture-in-picture uses
        /// _isWebcamPipActive instead, and the two flags together select the camera or screen
        /// encoder profile.
        /// </summary>
        private volatile bool _isWebcamActive;
        /// <summary>
        /// Set to null by StopAsync while callbacks may still be running. Several closures
        /// therefore copy it into a local before use, so a teardown between the null check and the
        /// send cannot cause a null dereference.
        /// </summary>
        private SignalingClient? _signaling;
        /// <summary>
        /// The 1:1 connection. It is replaced on a glare reset and on ICE-restart rebuilds, so
        /// event handlers compare references against it to ignore events from a connection that has
        /// already been swapped out.
        /// </summary>
        private RTCPeerConnection? _peerConnection;

        // Only accept WebRTC / call-control peers that match the currently expected remote user.
        private string? _authorizedPeerUsername;
        /// <summary>
        /// Until the first group roster arrives, IsPeerAuthorized rejects every group sender.
        /// GetOrCreateGroupPeerConnection, however, still lets any peer through, because its roster
        /// check only applies once this flag is set.
        /// </summary>
        private volatile bool _hasReceivedGroupRoster;

        // WebRTC Tracks
        private long _lastDimensionWarningTickMs = 0;

        /// <summary>
        /// The video track of the primary connection, or of the first connection created when there
        /// is no primary. Group mesh connections each get their own track but do not overwrite this
        /// once it is set.
        /// </summary>
        private MediaStreamTrack? _videoTrack;
        /// <summary>
        /// The single high-tier encoder. Each captured frame is encoded once and the same bytes are
        /// sent to the primary peer and to every group peer outside the low-tier set.
        /// </summary>
        private VpxVideoEncoder? _vpxEncoder;

        // Media Encoders / Decoders
        private AudioEncoder? _audioEncoder;
        /// <summary>
        /// Delivers microphone audio as 16 kHz PCM through OnPcm16kCaptured and plays decoded
        /// remote PCM per peer key. Mute, device switches and system-audio sharing act on it and do
        /// nothing before StartAsync creates it.
        /// </summary>
        private WinMmAudioBridge? _audioBridge;
        /// <summary>
        /// The format used for the shared audio encode. StartAsync seeds it with Opus, then G722,
        /// whichever is available first. The primary connection's negotiation overwrites it, and a
        /// group peer's negotiation does so only while it is still empty.
        /// </summary>
        private AudioFormat _negotiatedAudioFormat;

        /// <summary>
        /// Set only by Dispose and never cleared. The encoder loop, restart paths and callbacks
        /// read it to stop working after teardown.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// Set at the very start of StartAsync, before any await, so a second StartAsync call takes
        /// the re-entry branch instead of building a second engine. StopAsync clears it, which is
        /// what background retry loops poll for.
        /// </summary>
        private volatile bool _isEngineStarted = false;
        private volatile bool _isStreaming = false;
        /// <summary>
        /// Becomes true once the 1:1 connection has applied a remote offer or answer. It ends the
        /// initiator's offer retry loop and decides whether a pending local offer can still lose a
        /// glare.
        /// </summary>
        private volatile bool _hasReceivedRemoteDescription = false;
        /// <summary>
        /// Incremented for every 1:1 ICE restart. Retry loops and candidate callbacks capture the
        /// value they started with and go quiet as soon as a newer restart has bumped it.
        /// </summary>
        private long _restartOfferEpoch = 0;
        // Diagnostic counter for HandleRawFrame keyframing.
        private int _frameCounter = 0;

        // Encoder configuration state.
        private int _configuredWidth = 0;
        /// <summary>
        /// Width, height and mode of the last VP8 tuning. Zeroing them makes the next encoded frame
        /// re-apply the tuning and force a keyframe, which is how every source or geometry change
        /// invalidates the encoder.
        /// </summary>
        private int _configuredHeight = 0;
        private bool _configuredForWebcam = false;
        /// <summary>
        /// Counts consecutive frames found byte-identical to the previous one.
        /// ShouldThrottleStaticFrame skips sending once the streak passes 2, and keyframe bursts
        /// reset it so requested keyframes are not throttled away.
        /// </summary>
        private int _staticFrameStreak = 0;
        /// <summary>
        /// The tick when the last high-tier encode was attempted. Static frames are still re-sent
        /// once this is a second old, which keeps receivers fed during an unchanging screen.
        /// </summary>
        private long _lastFrameSentTickMs = 0;
        /// <summary>
        /// Written whenever a keyframe is forced on the high-tier encoder.
        /// ShouldForcePeriodicKeyFrame compares against it to force one at least every
        /// MaxPeriodicKeyFrameIntervalMs.
        /// </summary>
        private long _lastKeyFrameSentTickMs = 0;
        /// <summary>
        /// The start of the last keyframe burst. A new burst within 200 ms still forces one
        /// keyframe but skips scheduling another delayed pair.
        /// </summary>
        private long _lastKeyFrameBurstTickMs = 0;
        /// <summary>
        /// A cross-thread request consumed by the encoder thread. Bursts, group joins and
        /// resolution changes set it, and the next encoded frame clears it while forcing a
        /// keyframe.
        /// </summary>
        private volatile bool _forceKeyFramePending = false;
        /// <summary>
        /// Set when the remote side ended the call. StopAsync then skips sending group_call_leave,
        /// and every restart and network-change path returns early.
        /// </summary>
        private volatile bool _endedByRemote = false;
        /// <summary>
        /// Used by CameraCount when no WebcamCapturer is alive. It is refreshed from camera
        /// enumeration during StartAsync and from each capturer the engine starts.
        /// </summary>
        private int _knownCameraCount = 0;
        /// <summary>
        /// Null means the capturer's default device. Every successful camera start, switch or
        /// selection replaces it with the device actually in use.
        /// </summary>
        private string? _selectedCameraDeviceId;
        /// <summary>
        /// The last remote SDP applied on the 1:1 connection, whether it was an offer or an answer.
        /// Its ice-ufrag is the baseline IsIceRestartOffer compares against, and rebuilds reset it
        /// to null so the next offer counts as a restart.
        /// </summary>
        private string? _lastRemoteOfferSdp = null;

        /// <summary>
        /// Prefers the server-reported spelling of our own name over the constructor value.
        /// Self-filtering and the lexicographic offerer tie-breaks use it, so both sides compare
        /// the same strings.
        /// </summary>
        private string EffectiveSelfUsername =>
            string.IsNullOrWhiteSpace(_canonicalUsername) ? _username : _canonicalUsername!;

        /// <summary>
        /// _isStreaming alone is also true in camera mode, so screen sharing is identified by a
        /// live WindowCapturer as well.
        /// </summary>
        private bool IsScreenShareActive => _capturer != null && _isStreaming;

        /// <summary>
        /// Counts frames overwritten in the mailbox before the encoder thread took them, which
        /// signals that encoding is slower than capture.
        /// </summary>
        internal long DroppedVideoFrames => _videoMailbox.DroppedFrames;

        // OS network-change debounce (Wi-Fi roam, VPN reconnect, etc.). Events are debounced through
        // an 800 ms Task.Delay before forcing an ICE restart on every active peer.
        private CancellationTokenSource? _networkChangeDebounceCts;
        /// <summary>
        /// Guards against a second NetworkAddressChanged subscription when StartAsync runs again.
        /// StopAsync unsubscribes and clears it.
        /// </summary>
        private bool _networkSubscribed;

        /// <summary>
        /// The upper bound between two forced keyframes on the high-tier stream. A receiver that
        /// missed a keyframe recovers within this time even if no one asks.
        /// </summary>
        internal const long MaxPeriodicKeyFrameIntervalMs = 8000;
        /// <summary>
        /// Raised by StopScreenShareOnlyAsync and at the end of StopAsync, so a screen-share stop
        /// inside a longer teardown can fire it twice.
        /// </summary>
        public event Action? OnStreamStopped;
        public event Action? OnCallEnded;

        // Pending VP8 config update (bitrate / quantizer change from ABR).
        private volatile bool _vp8BitrateReconfigPending = false;

        // Low-tier parallel VP8 encoder (only used in group mode with split ABR)
        private VpxVideoEncoder? _lowTierVpxEncoder;
        /// <summary>
        /// The geometry last applied to the low-tier encoder. Zero forces re-tuning when that
        /// encoder is first created.
        /// </summary>
        private int _lowTierConfiguredWidth = 0;
        private int _lowTierConfiguredHeight = 0;
        /// <summary>
        /// True while the ABR coordinator reports split encoding in a group call. The encoder
        /// thread checks it before copying the low-tier peer set.
        /// </summary>
        private volatile bool _lowTierActive = false;
        /// <summary>
        /// Set when the low-tier bitrate, quantizer or fps changes. EnsureLowTierVp8TuningApplied
        /// consumes it on the encoder thread.
        /// </summary>
        private volatile bool _lowTierReconfigPending = false;
        /// <summary>
        /// Paces low-tier encodes. PeerAbrCoordinator.ShouldSendLowTierFrame compares it with the
        /// current tick and the low-tier fps, so the low tier can run below the capture rate.
        /// </summary>
        private long _lastLowTierFrameSentTickMs = 0;

        // Simultaneous camera PiP over shared screen frames.
        private volatile bool _isWebcamPipActive = false;
        /// <summary>
        /// The corner where the camera overlay is drawn. Only CycleWebcamPipCorner changes it, and
        /// the encoder thread reads it per frame.
        /// </summary>
        private PipCorner _webcamPipCorner = PipCorner.BottomRight;
        /// <summary>
        /// The newest camera frame, repacked tightly (width×4 bytes per row). The webcam thread
        /// writes it and the encoder thread reads it, both under _pipFrameLock.
        /// </summary>
        private byte[]? _latestPipBgra;
        /// <summary>
        /// A scratch buffer owned by the encoder thread. The PiP frame is copied here under the
        /// lock so compositing can run after the lock is released.
        /// </summary>
        private byte[]? _pipEncodeScratch;
        private int _latestPipWidth;
        private int _latestPipHeight;
        /// <summary>
        /// Guards _latestPipBgra and its dimensions. Zero dimensions mean no overlay is drawn,
        /// which is how StopWebcamPipAsync disables compositing immediately.
        /// </summary>
        private readonly object _pipFrameLock = new();

        // Local Audio Recorder
        private MeetingAudioRecorder? _meetingRecorder;
        /// <summary>
        /// Serialises all access to _meetingRecorder. Microphone frames, remote played frames and
        /// the start, stop and status calls come from different threads.
        /// </summary>
        private readonly object _recorderLock = new();

        // ABR quality counter: tracks last RTCP-driven ABR event
        private long _lastQualityEventTickMs = 0;

        // Encode-thread buffers
        private byte[]? _i420Buffer;
        /// <summary>
        /// The last non-static frame in BGRA. It is the reference for the byte-by-byte static-frame
        /// test and is swapped with the mailbox's work buffer rather than copied.
        /// </summary>
        private byte[]? _prevBgraBuffer;
        private int _prevBgraWidth;
        private int _prevBgraHeight;
        private int _prevBgraStride;
        /// <summary>
        /// The buffer the encoder thread currently owns. TryWaitTake exchanges it with the
        /// mailbox's pending buffer, and EncodeAndSendFrame may swap it with _prevBgraBuffer.
        /// </summary>
        private byte[]? _encoderWorkBuffer;
        /// <summary>
        /// The background encoder thread. It is published with Volatile.Write so HandleRawFrame on
        /// a capture thread sees a newly started thread.
        /// </summary>
        private Thread? _videoEncodeThread;
        /// <summary>
        /// Set whenever the source changes. The next EncodeAndSendFrame forgets the previous-frame
        /// shape and streak, so the first frame of a new source is never treated as static.
        /// </summary>
        private volatile bool _resetEncoderStatePending;
        /// <summary>
        /// The only hand-off between capture threads and the encoder thread. It holds at most one
        /// pending frame.
        /// </summary>
        private readonly LatestFrameMailbox _videoMailbox = new();
        /// <summary>
        /// Serialises starting and stopping the encoder thread, so two callers cannot both see a
        /// dead thread and start two loops.
        /// </summary>
        private readonly object _videoThreadLock = new();

        // Pre-size scratch buffers so mic frames (960 @ 48 kHz / 160 @ 8 kHz) are not reallocated
        // on every 20 ms frame.
        private readonly short[] _micResample48kScratch = new short[960];
        /// <summary>
        /// One 20 ms microphone frame is 320 samples at 16 kHz, which becomes 960 samples at 48 kHz
        /// or 160 at 8 kHz. These arrays are overwritten by every frame and consumed by the encode
        /// that follows immediately.
        /// </summary>
        private readonly short[] _micResample8kScratch = new short[160];

        /// <summary>Annotation pen/highlighter strokes composited onto every remote-bound frame.</summary>
        public ScreenAnnotationModel AnnotationModel { get; } = new ScreenAnnotationModel();

        public event Action<string>? OnStatusChanged;
        public event Action<string>? OnError;
        /// <summary>
        /// Carries the decoded BGR bytes, width, height and the peer label given to
        /// CreateConfiguredPeerConnection. The event is raised on the RTP receive thread while that
        /// peer's decoder lock is held.
        /// </summary>
        public event Action<byte[], int, int, string?>? OnRemoteVideoFrameDecoded;
        public event Action<bool, string?>? OnRemoteVideoStateChanged;
        public event Action<byte[], int, int, int>? OnLocalWebcamPreviewFrame; // BGRA bytes, width, height, stride (width * 4), used for Webcam PiP preview
        public event Action<bool, int>? OnLocalWebcamStateChanged;
        public event Action<List<string>>? OnGroupParticipantsChanged;
        public event Action<CallNetworkQualitySnapshot>? OnNetworkQualityChanged;

        // Webcam PiP & Meeting Features Events
        public event Action<bool>? OnWebcamPipStateChanged;
        public event Action<float>? OnMicLevelChanged;
        public event Action<bool, TimeSpan>? OnRecordingStateChanged;
        public event Action<bool>? OnSystemAudioShareChanged;

        public PipCorner WebcamPipCorner => _webcamPipCorner;

        public bool IsStreaming => _isStreaming;
        public bool IsWebcamActive => _isWebcamActive;
        public bool IsWebcamPipActive => _isWebcamPipActive;
        /// <summary>
        /// False before StartAsync or after StopAsync, because the bridge is null then.
        /// </summary>
        public bool IsSystemAudioShareEnabled => _audioBridge?.IsSystemAudioShareEnabled ?? false;
        /// <summary>
        /// Read under the recorder lock so a concurrent stop cannot dispose the recorder mid-check.
        /// </summary>
        public bool IsRecordingMeeting
        {
            get
            {
                lock (_recorderLock) { return _meetingRecorder?.IsRecording == true; }
            }
        }
        public TimeSpan CurrentRecordingDuration
        {
            get
            {
                lock (_recorderLock) { return _meetingRecorder?.CurrentDuration ?? TimeSpan.Zero; }
            }
        }
        public bool IsVoiceCallHost { get; set; }
        /// <summary>
        /// A live capturer reports its own count; otherwise the last known count is used, which is
        /// 0 after a failed camera start.
        /// </summary>
        public int CameraCount => _webcamCapturer?.CameraCount ?? _knownCameraCount;
        /// <summary>
        /// Computed by the ABR coordinator across all registered peers.
        /// </summary>
        public CallNetworkQualitySnapshot CurrentNetworkQuality => _peerAbr.GetCurrentSummarySnapshot();

        public IntPtr TargetHwnd => _targetHwnd;
        public Rectangle? ScreenBounds => _screenBounds;
        public string ServerUrl => _serverUrl;
        /// <summary>
        /// Returns the raw bearer token passed to the constructor.
        /// </summary>
        public string BearerToken => _token;
        public string CallId => _callId;
        public string? ProjectFile => _projectFile;
        public string? TaskId => _taskId;
        public string? TaskName => _taskName;
        public string? Wbs => _wbs;

        /// <summary>
        /// Returns the first a=ice-ufrag value in the SDP, trimmed, and matches the attribute name
        /// case-insensitively. For example, the line "  a=ice-ufrag:Ab12 " yields "Ab12". Null or
        /// empty SDP, or SDP without the attribute, yields an empty string.
        /// </summary>
        internal static string ExtractIceUfrag(string? sdp)
        {
            if (string.IsNullOrWhiteSpace(sdp)) return string.Empty;
            using StringReader reader = new(sdp);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("a=ice-ufrag:", StringComparison.OrdinalIgnoreCase))
                    return trimmed["a=ice-ufrag:".Length..].Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Treats an offer as an ICE restart when its ufrag differs from the one in the current
        /// remote SDP. Current "Ab12" with incoming "Zx99" returns true, the same value twice
        /// returns false, and an incoming offer without a ufrag always returns false. The ordinal
        /// comparison makes "ab12" and "AB12" count as different.
        /// </summary>
        internal static bool IsIceRestartOffer(string? currentRemoteSdp, string? incomingOfferSdp)
        {
            string newUfrag = ExtractIceUfrag(incomingOfferSdp);
            // Empty ufrag means the peer sent a new offer but didn't update ufrag, or the SDP is malformed.
            // Being conservative: treat empty new ufrag as NOT a restart (avoid false positive).
            if (string.IsNullOrEmpty(newUfrag)) return false;
            // If no baseline exists, for example after a rebuild cleared _lastRemoteOfferSdp, any
            // offer that carries a ufrag counts as a restart.
            string currentUfrag = ExtractIceUfrag(currentRemoteSdp);
            if (string.IsNullOrEmpty(currentUfrag)) return true;
            return !string.Equals(currentUfrag, newUfrag, StringComparison.Ordinal);
        }

        /// <summary>
        /// A forced restart needs 1500 ms since the last one and a normal restart 3000 ms, while a
        /// last tick of 0 or less always passes. With last 10000 and now 11600, a forced restart
        /// runs (1600 ≥ 1500) but a normal one does not (1600 &lt; 3000).
        /// </summary>
        internal static bool ShouldTriggerIceRestart(long lastRestartTickMs, long nowTickMs, bool force)
        {
            long cooldownMs = force ? 1500 : 3000;
            return lastRestartTickMs <= 0 || (nowTickMs - lastRestartTickMs) >= cooldownMs;
        }

        // Group call mesh peers: participant username -> RTCPeerConnection
        private readonly ConcurrentDictionary<string, RTCPeerConnection> _extraPeers =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True once a group peer's connection has applied a remote SDP. Until then incoming ICE
        /// candidates for that peer are queued, because adding a candidate before the remote
        /// description is set would be rejected.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _peerHasRemoteDesc =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The first negotiated audio format per peer. Sending uses it to pick a per-peer encode,
        /// and receiving falls back to it when a packet's payload type is unknown.
        /// </summary>
        private readonly ConcurrentDictionary<string, AudioFormat> _peerAudioFormat =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One AudioEncoder per peer, used only for decoding, because the codec state must not mix
        /// streams from different senders. The paired object serialises decode calls against
        /// disposal.
        /// </summary>
        private readonly ConcurrentDictionary<string, (AudioEncoder Encoder, object SyncRoot)> _peerAudioDecoders =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One VP8 decoder per peer. The key is the trimmed peer label, so the primary connection's
        /// decoder is stored under the remote username or "Remote".
        /// </summary>
        private readonly ConcurrentDictionary<string, (VpxVideoEncoder Decoder, object SyncRoot)> _peerVideoDecoders =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Early candidates per group peer, capped at 64 each. SyncGroupRoster drops the queues of
        /// peers no longer on the roster, and DrainQueuedPeerCandidates applies them once the peer
        /// has a remote description.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<RTCIceCandidateInit>> _queuedPeerCandidates =
            new(StringComparer.OrdinalIgnoreCase);

        // Canonical username from server's call_joined/participant_joined (may differ in case)
        private string _canonicalUsername = string.Empty;

        // Authorized group peers from the durable project call roster. Candidates or SDP from anyone
        // else must not be accepted after the first roster arrives.
        private readonly HashSet<string> _authorizedGroupPeers =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the roster, the 1:1 authorised name, and creation or replacement of peer
        /// connections. Without it two concurrent paths could each build a connection for the same
        /// peer.
        /// </summary>
        private readonly object _peerSetupLock = new();

        // Cached ICE servers + audio formats from the first peer connection (reused for group mesh)
        private List<RTCIceServer> _cachedIceServers = new();
        /// <summary>
        /// The audio formats from the first setup. Every later connection, including mesh peers and
        /// rebuilds, offers the same list.
        /// </summary>
        private List<AudioFormat> _cachedAudioFormats = new();
        /// <summary>
        /// RTP ticks per video frame at the 90 kHz clock: 90000 / fps, with fps clamped to 5–60
        /// (5–30 in camera mode). 30 fps gives 3000, and ABR changes it when its target fps
        /// changes.
        /// </summary>
        private uint _rtpTimestampDuration = 3000;

        /// <summary>
        /// The tick of the last restart per target, keyed "__primary__" for 1:1 calls and by peer
        /// name in groups. ShouldTriggerIceRestart debounces against it.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _lastIceRestartTickMs =
            new(StringComparer.OrdinalIgnoreCase);

        // ABR adaptive bitrate & FPS control
        private readonly PeerAbrCoordinator _peerAbr = new();
        /// <summary>
        /// The high-tier bitrate and maximum quantizer currently requested. ABR and source switches
        /// write them, and EnsureVp8ScreenTuningApplied clamps them to 300–8000 kbps and 16–56 when
        /// applying.
        /// </summary>
        private volatile int _activeTargetBitrateKbps = 6000;
        private volatile int _activeMaxQuantizer = 18;
        /// <summary>
        /// The low-tier defaults hold until the first split-encoding snapshot from the ABR
        /// coordinator replaces them.
        /// </summary>
        private volatile int _lowTierTargetBitrateKbps = 1200;
        private volatile int _lowTierMaxQuantizer = 38;
        private volatile int _lowTierTargetFps = 20;
        /// <summary>
        /// The peers that receive the low-tier stream. ABR swaps in a fresh set,
        /// RemoveAndCloseGroupPeer removes entries in place, and the encoder thread copies it under
        /// _lowTierSetLock once per frame.
        /// </summary>
        private HashSet<string> _lowTierPeerSet = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lowTierSetLock = new();

        /// <summary>
        /// Only stores configuration; no capture, audio, network or signaling work starts until
        /// StartAsync.
        /// </summary>
        public ScreencastEngine(
            IntPtr targetHwnd,
            string serverUrl,
            string token,
            string callId,
            string username,
            string? targetUsername = null,
            Rectangle? screenBounds = null,
            bool isInitiator = true,
            bool isGroupCall = false,
            string? projectFile = null,
            string? taskId = null,
            string? taskName = null,
            string? wbs = null,
            string? audioInputDeviceId = null,
            string? audioInputDeviceName = null,
            string? audioOutputDeviceId = null,
            string? audioOutputDeviceName = null)
        {
            _targetHwnd = targetHwnd;
            _serverUrl = serverUrl;
            _token = token;
            // The token goes to ScreencastLogger.RegisterRuntimeSecret before anything else in the
            // engine can log.
            ScreencastLogger.RegisterRuntimeSecret(_token);
            _callId = callId;
            _username = username;
            _canonicalUsername = username;
            _targetUsername = targetUsername;
            // Only accept media/call-control messages from the explicit remote user for 1:1 calls.
            _authorizedPeerUsername = NormalizePeerUsername(targetUsername);
            if (string.IsNullOrEmpty(_authorizedPeerUsername))
            {
                _authorizedPeerUsername = null;
            }
            _screenBounds = screenBounds;
            _isInitiator = isInitiator;
            // A "group_" call id switches to mesh mode even when isGroupCall is false, so the
            // signaling server's naming overrides the caller's flag.
            _isGroupCall = isGroupCall || (!string.IsNullOrWhiteSpace(callId) && callId.StartsWith("group_", StringComparison.OrdinalIgnoreCase));
            _projectFile = projectFile;
            _taskId = taskId;
            _taskName = taskName;
            _wbs = wbs;
            // Trimming here and in the setters makes device matching ignore stray whitespace
            // coming from settings or the UI.
            _audioInputDeviceId = audioInputDeviceId?.Trim() ?? string.Empty;
            _audioInputDeviceName = audioInputDeviceName?.Trim() ?? string.Empty;
            _audioOutputDeviceId = audioOutputDeviceId?.Trim() ?? string.Empty;
            _audioOutputDeviceName = audioOutputDeviceName?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Before StartAsync creates the bridge this does nothing, and the value is not kept for
        /// the bridge created later.
        /// </summary>
        public void SetAudioMuted(bool isMuted)
        {
            if (_audioBridge != null)
            {
                _audioBridge.IsMuted = isMuted;
            }
        }

        /// <summary>
        /// The new ids are stored first, so a later StartAsync picks them up. Without a bridge the
        /// method reports success; otherwise the bridge's switch result is returned.
        /// </summary>
        public bool SetAudioInputDevice(string? deviceId, string? deviceName)
        {
            _audioInputDeviceId = deviceId?.Trim() ?? string.Empty;
            _audioInputDeviceName = deviceName?.Trim() ?? string.Empty;
            return _audioBridge?.SwitchInputDevice(_audioInputDeviceId, _audioInputDeviceName) ?? true;
        }

        public bool SetAudioOutputDevice(string? deviceId, string? deviceName)
        {
            _audioOutputDeviceId = deviceId?.Trim() ?? string.Empty;
            _audioOutputDeviceName = deviceName?.Trim() ?? string.Empty;
            return _audioBridge?.SwitchOutputDevice(_audioOutputDeviceId, _audioOutputDeviceName) ?? true;
        }

        /// <summary>
        /// Returns ICE servers from the server's /api/v1/calls/ice-config endpoint when the call
        /// has a token and a trusted HTTPS base. Any failure, an empty answer or an unusable answer
        /// falls back to the two public STUN servers below.
        /// </summary>
        private async Task<List<RTCIceServer>> FetchIceServersAsync()
        {
            // Cloudflare STUN first, Google STUN as a secondary; the ICE agent picks whichever responds first.
            var fallbackServers = new List<RTCIceServer>
            {
                new RTCIceServer { urls = "stun:stun.cloudflare.com:3478" },
                new RTCIceServer { urls = "stun:stun.l.google.com:19302" }
            };

            if (string.IsNullOrWhiteSpace(_token)) return fallbackServers;

            string? httpsApiBase = App.SanitizeTrustedServerUrl(_serverUrl, string.Empty);
            if (string.IsNullOrWhiteSpace(httpsApiBase))
            {
                ScreencastLogger.Warn("[ScreencastEngine] Skipped dynamic ICE config fetch for untrusted/insecure server URL.");
                return fallbackServers;
            }

            try
            {
                // Redirects and cookies are turned off, so the bearer header only ever goes to the
                // exact sanitised URL.
                using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false };
                using var client = new HttpClient(handler, disposeHandler: false);
                // A five-second cap keeps a slow configuration endpoint from delaying StartAsync
                // and network-change recovery for long.
                client.Timeout = TimeSpan.FromSeconds(5);
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _token);

                string requestUrl = httpsApiBase.TrimEnd('/') + "/api/v1/calls/ice-config";
                HttpResponseMessage response = await client.GetAsync(requestUrl);
                if (response.IsSuccessStatusCode)
                {
                    string jsonStr = await response.Content.ReadAsStringAsync();
                    JsonNode? node = JsonNode.Parse(jsonStr);
                    // Accepts both {"data":{"iceServers":[...]}} and a top-level
                    // {"iceServers":[...]} payload.
                    JsonArray? servers = node?["data"]?["iceServers"]?.AsArray();
                    if (servers == null)
                    {
                        servers = node?["iceServers"]?.AsArray();
                    }

                    if (servers != null)
                    {
                        var configServers = new List<RTCIceServer>();
                        // Each entry's "urls" may be a string or an array, and every URL becomes
                        // its own RTCIceServer with the entry's username and credential. An entry
                        // with urls ["turn:a","turns:b"] and one credential produces two servers
                        // with the same credential. Blank URLs are skipped.
                        foreach (var s in servers)
                        {
                            if (s == null) continue;
                            var urlsNode = s["urls"];
                            string? username = s["username"]?.GetValue<string>();
                            string? credential = s["credential"]?.GetValue<string>();

                            if (urlsNode is JsonArray urlsArray)
                            {
                                foreach (var u in urlsArray)
                                {
                                    string? uStr = u?.GetValue<string>();
                                    if (string.IsNullOrWhiteSpace(uStr)) continue;

                                    var srv = new RTCIceServer { urls = uStr! };
                                    if (!string.IsNullOrWhiteSpace(username)) srv.username = username;
                                    if (!string.IsNullOrWhiteSpace(credential)) srv.credential = credential;
                                    configServers.Add(srv);
                                }
                            }
                            else if (urlsNode != null)
                            {
                                string? uStr = urlsNode.GetValue<string>();
                                if (!string.IsNullOrWhiteSpace(uStr))
                                {
                                    var srv = new RTCIceServer { urls = uStr! };
                                    if (!string.IsNullOrWhiteSpace(username)) srv.username = username;
                                    if (!string.IsNullOrWhiteSpace(credential)) srv.credential = credential;
                                    configServers.Add(srv);
                                }
                            }
                        }
                        // A parsed but empty list falls back to the defaults instead of leaving
                        // ICE with no servers at all.
                        if (configServers.Count > 0)
                        {
                            return configServers;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore — fall back to Cloudflare + Google STUN defaults
            }

            return fallbackServers;
        }

        /// <summary>
        /// Brings the engine up in a fixed order: audio encoder and bridge, the VP8 encoder, ICE
        /// servers, camera count, network monitoring, signaling, then either the group join or the
        /// 1:1 connection and offer, and finally screen capture unless the call starts audio-only.
        /// Any exception raises OnError, runs Stop and is rethrown.
        /// </summary>
        public async Task StartAsync(int targetFps = 30, bool startScreenCaptureImmediately = true)
        {
            // Re-entry on an engine that is already running only starts screen capture when asked,
            // using the last window and bounds. Nothing else is rebuilt.
            if (_isEngineStarted)
            {
                if (startScreenCaptureImmediately && !_isStreaming)
                {
                    await StartScreenShareAsync(_targetHwnd, _screenBounds, targetFps);
                }
                return;
            }

            _isEngineStarted = true;

            try
            {
                OnStatusChanged?.Invoke("Initializing WebRTC...");
                ScreencastLogger.Info($"[ScreencastEngine] Initializing WebRTC engine (startScreenCaptureImmediately={startScreenCaptureImmediately})...");

                // For example, 30 fps gives 3000 ticks per frame. A request of 100 is clamped to
                // 60 (1500 ticks) and 0 is clamped to 5 (18000 ticks).
                _rtpTimestampDuration = (uint)(90000 / Math.Clamp(targetFps, 5, 60));

                _configuredWidth = 0;
                _configuredHeight = 0;
                _hasReceivedRemoteDescription = false;

                _endedByRemote = false;

                // 1. Initialize Encoders + Audio bridge BEFORE the peer connection so track
                // descriptors reflect the actual negotiated formats.
                _audioEncoder = new AudioEncoder(false, true);
                // Must run before SupportedFormats is used for negotiation, because the tuning
                // encodes a silent frame to create the internal Opus encoder.
                ConfigureOpusVoipTuning(_audioEncoder);

                var opusFormat = _audioEncoder.SupportedFormats.FirstOrDefault(f => f.FormatName == "OPUS");
                var g722Format = _audioEncoder.SupportedFormats.FirstOrDefault(f => f.FormatName == "G722");

                var supportedAudioFormats = new List<AudioFormat>();
                if (!opusFormat.IsEmpty()) supportedAudioFormats.Add(opusFormat);
                if (!g722Format.IsEmpty()) supportedAudioFormats.Add(g722Format);
                // When neither codec exists this is the default AudioFormat, which IsEmpty
                // detects, and the microphone path then encodes nothing.
                _negotiatedAudioFormat = supportedAudioFormats.FirstOrDefault();

                _audioBridge = new WinMmAudioBridge(
                    _audioInputDeviceId,
                    _audioInputDeviceName,
                    _audioOutputDeviceId,
                    _audioOutputDeviceName);
                // Microphone frames are encoded and sent by HandleMicrophonePcm16k. Remote PCM
                // that has actually been played is fed to the meeting recorder under the recorder
                // lock.
                _audioBridge.OnPcm16kCaptured += HandleMicrophonePcm16k;
                _audioBridge.OnMicLevelChanged += lvl => OnMicLevelChanged?.Invoke(lvl);
                _audioBridge.OnRemotePcm16kPlayedBuffered += (pcmBuf, pcmLen) =>
                {
                    lock (_recorderLock)
                    {
                        _meetingRecorder?.PushRemoteFrame16k(pcmBuf.AsSpan(0, pcmLen));
                    }
                };
                _audioBridge.Start();

                // 2. Initialize shared VPX video encoder
                _vpxEncoder = new VpxVideoEncoder { TargetKbps = 6000 };

                // Fetch TURN/STUN ICE server list before creating the PeerConnection.
                List<RTCIceServer> iceServers = await FetchIceServersAsync();
                // Cached so every later connection, including group peers and restart rebuilds,
                // uses the same ICE and audio settings without refetching.
                _cachedIceServers = iceServers;
                _cachedAudioFormats = supportedAudioFormats;

                // Pre-query camera count so first startup sync is immediate
                try
                {
                    // Because of ConfigureAwait(false), the rest of this method may continue on a
                    // thread-pool thread. Status and error events raised later in StartAsync
                    // cannot assume the caller's UI thread, and enumeration failures leave the
                    // count at its previous value.
                    var cams = await WebcamCapturer.EnumerateCamerasAsync().ConfigureAwait(false);
                    _knownCameraCount = cams.Count;
                }
                catch { }

                // Monitor OS network changes to trigger rapid ICE restart (Wi-Fi roaming, interface swap)
                if (!_networkSubscribed)
                {
                    NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                    _networkSubscribed = true;
                }

                ScreencastLogger.Info($"[ScreencastEngine] Using {iceServers.Count} ICE servers (cameras={_knownCameraCount}).");

                // 3. Signaling Connection
                OnStatusChanged?.Invoke("Connecting to signaling server...");
                _signaling = new SignalingClient(_serverUrl, _token, _callId, _username, _targetUsername, _projectFile, _taskId, _taskName, _wbs, _isGroupCall);
                // Handlers are attached before ConnectAsync so no offer, candidate or roster
                // message arriving right after the connection is lost.
                WireSignalingEvents();

                await _signaling.ConnectAsync();

                if (_isGroupCall)
                {
                    // Group project calls use a mesh: every joiner offers to each roster
                    // participant and accepts peer offers.
                    _peerAbr.ResetAll(false);
                    OnStatusChanged?.Invoke("Joining project group call...");
                    await _signaling.SendGroupCallJoinAsync();
                }
                else
                {
                    _peerAbr.ResetAll(false);

                    // The 1:1 peer is tracked by ABR under the fixed key "__primary__", the same
                    // key HandleRtcpReceiveReport uses for non-group calls.
                    _peerAbr.EnsurePeerRegistered("__primary__", false);
                    // These locals are shared by the candidate hook and the offer code below.
                    // Candidates found before the offer has been sent are held back, because the
                    // remote side cannot use them without the offer.
                    object flowLock = new();
                    var pendingCandidates = new List<(string Candidate, string? SdpMid, int? Mline)>();
                    bool offerSent = false;

                    _peerConnection = CreateConfiguredPeerConnection(
                        _targetUsername ?? "Remote",
                        isPrimary: true,
                        onLocalIceCandidate: candidate =>
                        {
                            // Candidates arriving before the offer is sent are buffered and
                            // re-sent after the offer.
                            lock (flowLock)
                            {
                                if (!offerSent)
                                {
                                    pendingCandidates.Add((candidate.candidate, candidate.sdpMid, (int)candidate.sdpMLineIndex));
                                    return;
                                }
                            }

                            // The signaling reference is copied because StopAsync may set the
                            // field to null between the check and the send.
                            SignalingClient? signaling = _signaling;
                            if (signaling == null)
                                return;
                            _ = signaling.SendIceCandidateAsync(
                                candidate.candidate,
                                candidate.sdpMid,
                                (int)candidate.sdpMLineIndex);
                        });

                    if (_isInitiator)
                    {
                        OnStatusChanged?.Invoke("Negotiating WebRTC offer...");
                        // The initiator creates and applies its offer before sending it. Only
                        // after the send does it release the buffered candidates, in the order
                        // they were found.
                        var offer = _peerConnection!.createOffer();
                        await _peerConnection!.setLocalDescription(offer);

                        await _signaling.SendOfferAsync(offer.sdp.ToString());

                        List<(string Candidate, string? SdpMid, int? Mline)> toFlush;
                        lock (flowLock)
                        {
                            offerSent = true;
                            toFlush = new(pendingCandidates);
                            pendingCandidates.Clear();
                        }
                        foreach ((string candidate, string? sdpMid, int? mline) in toFlush)
                        {
                            await _signaling.SendIceCandidateAsync(candidate, sdpMid, mline);
                        }

                        // Auto-retry offer until an answer arrives
                        _ = Task.Run(async () =>
                        {
                            for (int i = 0; i < 5; i++)
                            {
                                await Task.Delay(2500);
                                if (_isDisposed || !_isEngineStarted || _peerConnection == null || _signaling == null) return;
                                if (_hasReceivedRemoteDescription || _peerConnection.connectionState == RTCPeerConnectionState.connected) return;
                                try
                                {
                                    ScreencastLogger.Info($"[ScreencastEngine] No SDP answer yet (attempt {i + 1}/5); re-sending WebRTC offer...");
                                    await _signaling.SendOfferAsync(offer.sdp.ToString());
                                    await SendActiveVideoStateToPeerAsync();
                                }
                                catch { }
                            }
                        });
                    }
                    else
                    {
                        OnStatusChanged?.Invoke("Waiting for caller offer...");
                        lock (flowLock)
                        {
                            // The callee sends no initial offer, so its candidates are sent
                            // straight away without buffering.
                            offerSent = true;
                        }

                        // If nothing has arrived 1.8 s after start, the connection is still stable
                        // and no remote description has been applied, the callee offers itself.
                        // This covers a caller offer that was lost before this engine connected.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(1800);
                            if (_isDisposed || !_isEngineStarted || _peerConnection == null || _signaling == null) return;
                            if (_hasReceivedRemoteDescription || _peerConnection.connectionState == RTCPeerConnectionState.connected || _peerConnection.signalingState != RTCSignalingState.stable) return;
                            try
                            {
                                ScreencastLogger.Info("[ScreencastEngine] Callee did not receive caller offer within 1.8s; sending fallback offer...");
                                RTCSessionDescriptionInit fallbackOffer = _peerConnection.createOffer();
                                await _peerConnection.setLocalDescription(fallbackOffer);
                                await _signaling.SendOfferAsync(fallbackOffer.sdp.ToString());
                            }
                            catch (Exception ex)
                            {
                                ScreencastLogger.Warn($"[ScreencastEngine] Callee fallback offer warning: {ex.Message}");
                            }
                        });
                    }
                }

                // 4. Start video screen share AFTER signaling/peer setup when this
                // engine instance is responsible for the whole call lifecycle;
                // otherwise the engine stays in audio-only mode.
                if (startScreenCaptureImmediately)
                {
                    // Capture starts only after signaling and the peer connection exist, because
                    // HandleRawFrame drops frames while there is no connection to send to.
                    await StartScreenShareAsync(_targetHwnd, _screenBounds, targetFps);
                }
                else
                {
                    OnStatusChanged?.Invoke("Voice Call Connected");
                    ScreencastLogger.Info("[ScreencastEngine] Voice Call Audio Engine active in background (--audio-only mode).");
                }
            }
            catch (Exception ex)
            {
                // Stop blocks for at most 2.5 s and tears down whatever was partly built, so a
                // failed start leaves no live capture, audio or sockets behind before the
                // exception reaches the caller.
                ScreencastLogger.Error("[ScreencastEngine] Start error", ex);
                OnError?.Invoke(ex.Message);
                Stop();
                throw;
            }
        }

        /// <summary>
        /// Switches the video source to a window or screen region. It stops camera modes, disposes
        /// any previous capturer, resets encoder and ABR state, ensures the encoder thread runs,
        /// starts the new capturer and then announces the share. It can also be called again while
        /// sharing to retarget the capture.
        /// </summary>
        public async Task StartScreenShareAsync(IntPtr targetHwnd, Rectangle? screenBounds, int targetFps = 30)
        {
            _targetHwnd = targetHwnd;
            _screenBounds = screenBounds;
            _rtpTimestampDuration = (uint)(90000 / Math.Clamp(targetFps, 5, 60));

            // Only one source may feed HandleRawFrame, so full camera mode is stopped (and
            // announced to peers). The PiP overlay ends because it is only allowed over an active
            // share.
            if (_isWebcamPipActive) await StopWebcamPipAsync().ConfigureAwait(false);
            if (_isWebcamActive || _webcamCapturer != null) await StopWebcamAsync(notifySignaling: true).ConfigureAwait(false);

            // Tear down the previous capturer if any, so its frame callback does not
            // keep feeding the encoder alongside the new one.
            try
            {
                _capturer?.Stop();
                _capturer?.Dispose();
                _capturer = null;
            }
            catch { }

            // Force encoder state re-init — capture resolution + target HWND may have changed
            _configuredWidth = 0;
            _configuredHeight = 0;
            _configuredForWebcam = false;
            // Reset ABR state so the bitrate matches the fresh capture.
            var startResetResult = _peerAbr.ResetAll(false);
            CallNetworkQualitySnapshot startHighSnap = startResetResult.HighTierSnapshot;
            _activeTargetBitrateKbps = startHighSnap.TargetBitrateKbps;
            _activeMaxQuantizer = startHighSnap.MaxQuantizer;
            _vp8BitrateReconfigPending = true;
            _lowTierActive = false;
            // Low-tier routing restarts empty, so every peer gets the high-tier stream until ABR
            // splits them again.
            lock (_lowTierSetLock) { _lowTierPeerSet = new(StringComparer.OrdinalIgnoreCase); }

            _frameCounter = 0;
            _vpxEncoder?.ForceKeyFrame();

            OnStatusChanged?.Invoke("Starting screen capture...");
            // Any frame still pending from the old source is discarded, and the thread is started
            // before the capturer so the first new frame has a consumer.
            _videoMailbox.ClearPending();
            _resetEncoderStatePending = true;
            EnsureVideoEncoderThreadStarted();
            _capturer = new WindowCapturer(_targetHwnd, _screenBounds, enableRemoteInteraction: false);
            _capturer.OnRawFrameCaptured += HandleRawFrame;
            _capturer.Start(targetFps);

            // HandleRawFrame drops everything while this flag is false, so the capturer's earliest
            // frames are ignored until the share is fully set up.
            _isStreaming = true;
            OnNetworkQualityChanged?.Invoke(startHighSnap);
            OnLocalWebcamStateChanged?.Invoke(false, _webcamCapturer?.CameraCount ?? _knownCameraCount);

            // Group calls address the toggle to "GROUP"; a null target is used for the 1:1 peer.
            if (_signaling != null && _signaling.IsConnected)
            {
                await _signaling.SendScreenShareToggleAsync(true, _isGroupCall ? "GROUP" : null);
            }

            OnStatusChanged?.Invoke("Live Presenting");
            ScreencastLogger.Info($"[ScreencastEngine] Live screen presentation started (HWND=0x{_targetHwnd.ToInt64():X}, Bounds={_screenBounds}).");
        }

        /// <summary>
        /// Stops only the screen source, leaving audio, signaling and peer connections up. The
        /// streaming flag is cleared first so any frame still arriving is dropped, then the
        /// capturer is detached, the mailbox cleared and peers told that sharing stopped.
        /// </summary>
        public async Task StopScreenShareOnlyAsync()
        {
            bool wasStreaming = _isStreaming;
            _isStreaming = false;
            ScreencastLogger.Info($"[ScreencastEngine] Stopping screen share only (wasStreaming={wasStreaming}; preserving active voice call audio)...");

            if (_isWebcamPipActive) await StopWebcamPipAsync().ConfigureAwait(false);

            // The field is cleared before Stop and Dispose run, so IsScreenShareActive turns false
            // immediately and no other path can reuse a capturer that is being torn down.
            var capturerToStop = _capturer;
            _capturer = null;
            if (capturerToStop != null)
            {
                try
                {
                    capturerToStop.OnRawFrameCaptured -= HandleRawFrame;
                    capturerToStop.Stop();
                    capturerToStop.Dispose();
                }
                catch (Exception ex)
                {
                    ScreencastLogger.Warn("[ScreencastEngine] Error stopping capturer: " + ex.Message);
                }
            }
            _videoMailbox.ClearPending();
            _resetEncoderStatePending = true;
            _configuredWidth = 0;
            _configuredHeight = 0;
            _frameCounter = 0;

            try
            {
                if (_signaling != null && _signaling.IsConnected)
                {
                    await _signaling.SendScreenShareToggleAsync(false, _isGroupCall ? "GROUP" : null);
                }
            }
            catch (Exception ex)
            {
                ScreencastLogger.Warn("[ScreencastEngine] Error sending screen_share_toggle=false: " + ex.Message);
            }

            OnStreamStopped?.Invoke();
            OnStatusChanged?.Invoke("Voice Call Connected");
        }

        /// <summary>
        /// Overlays the camera on the shared screen. It returns false unless the engine runs and a
        /// screen share is live, and true at once when PiP is already running with a live capturer.
        /// </summary>
        public async Task<bool> StartWebcamPipAsync(int targetFps = 20)
        {
            if (!_isEngineStarted || !IsScreenShareActive) return false;
            if (_isWebcamPipActive)
            {
                if ((_webcamCapturer?.IsRunning ?? false)) return true;
            }

            var capturer = new WebcamCapturer();
            // PiP frames go to HandleWebcamPipFrame, which only stores the latest image. The
            // screen capturer's frames still drive encoding, so the camera rate never affects the
            // video rate.
            capturer.OnRawFrameCaptured += HandleWebcamPipFrame;
            capturer.OnLocalPreviewFrame += (bgr, pw, ph, pstride) => OnLocalWebcamPreviewFrame?.Invoke(bgr, pw, ph, pstride);

            (bool Started, string? Status) = await capturer.StartAsync(Math.Clamp(targetFps, 10, 24), ct: default, preferredDeviceId: _selectedCameraDeviceId).ConfigureAwait(false);
            if (!Started)
            {
                capturer.Dispose();
                ScreencastLogger.Warn("[ScreencastEngine] Webcam PiP unavailable: " + Status);
                return false;
            }

            // The capturer is published only after a successful start, so a failure leaves the
            // previous state untouched.
            _webcamCapturer = capturer;
            _knownCameraCount = capturer.CameraCount;
            _selectedCameraDeviceId = capturer.CurrentDeviceId;

            _isWebcamPipActive = true;
            OnWebcamPipStateChanged?.Invoke(true);

            // A keyframe right away lets receivers see the overlay without waiting for the next
            // periodic keyframe.
            TriggerKeyFrameBurst("webcam_pip_started");
            ScreencastLogger.Info($"[ScreencastEngine] Simultaneous Webcam PiP started over screen share (corner={_webcamPipCorner}).");
            return true;
        }

        /// <summary>
        /// Safe to call when PiP is off: it then only clears the stored PiP dimensions and raises
        /// no event.
        /// </summary>
        public async Task StopWebcamPipAsync()
        {
            bool wasPip = _isWebcamPipActive;
            _isWebcamPipActive = false;

            var cam = _webcamCapturer;
            // The shared capturer field is cleared only when PiP owned it, so this never detaches
            // a full-mode camera.
            if (wasPip) _webcamCapturer = null;

            // Zero dimensions stop the encoder thread's compositing on its next frame, even before
            // the camera has fully stopped.
            lock (_pipFrameLock)
            {
                _latestPipWidth = 0;
                _latestPipHeight = 0;
            }

            if (wasPip && cam != null)
            {
                try
                {
                    cam.OnRawFrameCaptured -= HandleWebcamPipFrame;
                    await cam.StopAsync().ConfigureAwait(false);
                    cam.Dispose();
                }
                catch { }
            }

            if (wasPip)
            {
                OnWebcamPipStateChanged?.Invoke(false);
                if (IsScreenShareActive) TriggerKeyFrameBurst("webcam_pip_stopped");
            }
        }

        /// <summary>
        /// Returns the new on/off state: true when PiP started, false when it was stopped or could
        /// not start.
        /// </summary>
        public Task<bool> ToggleWebcamPipAsync(int targetFps = 20)
        {
            if (_isWebcamPipActive) return StopWebcamPipAndReturnAsync();
            return StartWebcamPipAsync(targetFps);
        }

        private async Task<bool> StopWebcamPipAndReturnAsync()
        {
            await StopWebcamPipAsync().ConfigureAwait(false);
            return false;
        }

        /// <summary>
        /// Advances to the next corner. The static streak is reset because the following frames
        /// change where the overlay sits and must not be throttled as unchanged.
        /// </summary>
        public PipCorner CycleWebcamPipCorner()
        {
            _webcamPipCorner = WebcamPipCompositor.NextCorner(_webcamPipCorner);
            _staticFrameStreak = 0;
            return _webcamPipCorner;
        }

        /// <summary>
        /// Stores only the newest camera frame, tightly packed. With width 640 and stride 2560 the
        /// whole 1,638,400 bytes go in one copy; with stride 2576 each of the 640 rows copies its
        /// first 2560 bytes. Frames smaller than width×height×4 are dropped.
        /// </summary>
        private void HandleWebcamPipFrame(byte[] bgra, int width, int height, int stride)
        {
            if (!_isWebcamPipActive || bgra == null || width <= 0 || height <= 0) return;
            int needed = width * height * 4;
            if (bgra.Length < needed) return;

            lock (_pipFrameLock)
            {
                if (_latestPipBgra == null || _latestPipBgra.Length != needed)
                    _latestPipBgra = new byte[needed];

                if (stride == width * 4)
                {
                    Buffer.BlockCopy(bgra, 0, _latestPipBgra, 0, needed);
                }
                else
                {
                    int rowBytes = width * 4;
                    for (int y = 0; y < height; y++)
                        Buffer.BlockCopy(bgra, y * stride, _latestPipBgra, y * rowBytes, rowBytes);
                }

                _latestPipWidth = width;
                _latestPipHeight = height;
            }
        }

        /// <summary>
        /// Reports the bridge's actual state to listeners even when the request failed, so the UI
        /// always shows the real state.
        /// </summary>
        public bool SetSystemAudioShareEnabled(bool enabled)
        {
            bool success = _audioBridge?.SetSystemAudioShareEnabled(enabled) == true;
            OnSystemAudioShareChanged?.Invoke(_audioBridge?.IsSystemAudioShareEnabled == true);
            return success;
        }

        /// <summary>
        /// Reuses one recorder for the engine's lifetime; 24 MiB is the value passed to its
        /// constructor. OnRecordingStateChanged is raised while the recorder lock is held, so
        /// handlers must not block on recorder calls from another thread.
        /// </summary>
        public string StartMeetingRecording()
        {
            lock (_recorderLock)
            {
                if (_meetingRecorder == null)
                {
                    _meetingRecorder = new MeetingAudioRecorder(MeetingAudioRecorder.DefaultMaxFileBytes);
                }

                // Start local meeting audio recording
                string path = _meetingRecorder.Start(null, _callId);
                OnRecordingStateChanged?.Invoke(true, TimeSpan.Zero);
                ScreencastLogger.Info($"[ScreencastEngine] Started local meeting recording: {path}");
                return path;
            }
        }

        /// <summary>
        /// Returns null when nothing is recording. The state event is raised after the lock is
        /// released, with the recorded duration.
        /// </summary>
        public MeetingRecordingArtifact? StopMeetingRecording()
        {
            MeetingRecordingArtifact? artifact = null;
            lock (_recorderLock)
            {
                if (_meetingRecorder != null && _meetingRecorder.IsRecording)
                {
                    artifact = _meetingRecorder.Stop();
                }
            }

            if (artifact != null)
            {
                OnRecordingStateChanged?.Invoke(false, artifact.Duration);
                ScreencastLogger.Info($"[ScreencastEngine] Stopped meeting recording: {artifact.FilePath} ({artifact.Duration:mm\\:ss}, {artifact.SizeBytes}B)");
            }
            return artifact;
        }

        /// <summary>
        /// Makes the camera the full video source. It stops PiP and any screen share, re-times RTP
        /// for camera fps, resets ABR in camera mode, prepares the encoder thread and starts the
        /// camera. A failed start reports zero cameras and leaves a voice-only call.
        /// </summary>
        public async Task<bool> StartWebcamAsync(int targetFps = 30)
        {
            if (!_isEngineStarted) return false;
            if (_isWebcamActive)
            {
                if ((_webcamCapturer?.IsRunning ?? false)) return true;
            }

            if (_isWebcamPipActive) await StopWebcamPipAsync().ConfigureAwait(false);
            // StopScreenShareOnlyAsync also raises OnStreamStopped and tells peers that sharing
            // ended before the camera is announced.
            if (_capturer != null) await StopScreenShareOnlyAsync().ConfigureAwait(false);

            // RTP timestamp base / encoder reset for camera mode
            _rtpTimestampDuration = (uint)(90000 / Math.Clamp(targetFps, 5, 30));
            _configuredWidth = 0;
            _configuredHeight = 0;
            _configuredForWebcam = true;

            // Reset ABR state so the bitrate matches the fresh capture.
            var webcamResetResult = _peerAbr.ResetAll(isWebcam: true);
            CallNetworkQualitySnapshot camSnap = webcamResetResult.HighTierSnapshot;
            _activeTargetBitrateKbps = camSnap.TargetBitrateKbps;
            _activeMaxQuantizer = camSnap.MaxQuantizer;
            _vp8BitrateReconfigPending = true;

            _frameCounter = 0;
            _vpxEncoder?.ForceKeyFrame();

            // Reset current video mailbox queue and BGRA delta caches for camera frames
            _videoMailbox.ClearPending();
            _resetEncoderStatePending = true;
            EnsureVideoEncoderThreadStarted();

            var cam = new WebcamCapturer();
            cam.OnRawFrameCaptured += HandleRawFrame;
            cam.OnLocalPreviewFrame += (bgr, pw, ph, pstride) => OnLocalWebcamPreviewFrame?.Invoke(bgr, pw, ph, pstride);

            (bool Started, string? Status) = await cam.StartAsync(targetFps, ct: default, preferredDeviceId: _selectedCameraDeviceId).ConfigureAwait(false);
            if (!Started)
            {
                cam.Dispose();
                _knownCameraCount = 0;
                OnLocalWebcamStateChanged?.Invoke(false, 0);
                OnStatusChanged?.Invoke("Voice Call Connected (No Camera)");
                ScreencastLogger.Warn("[ScreencastEngine] Webcam unavailable: " + Status);
                return false;
            }

            _webcamCapturer = cam;
            _knownCameraCount = cam.CameraCount;
            _selectedCameraDeviceId = cam.CurrentDeviceId;

            // The flags are set only after the camera started, so frames from a failed start are
            // dropped by HandleRawFrame.
            _isWebcamActive = true;
            _isStreaming = true;
            OnNetworkQualityChanged?.Invoke(camSnap);
            OnLocalWebcamStateChanged?.Invoke(true, cam.CameraCount);

            // Signal the remote end about the camera mode
            if (_signaling != null && _signaling.IsConnected)
            {
                await _signaling.SendCameraToggleAsync(true, _isGroupCall ? "GROUP" : null).ConfigureAwait(false);
            }

            // A burst, rather than a single keyframe, gives peers that are still attaching the
            // camera image within about a second.
            TriggerKeyFrameBurst("webcam_started");
            OnStatusChanged?.Invoke("Live Camera + Voice");
            return true;
        }

        /// <summary>
        /// Returns false without a running full-mode camera. On success the pending frame from the
        /// old device is dropped and geometry is reset so the new camera's size retunes the encoder
        /// and forces a keyframe.
        /// </summary>
        public async Task<bool> SwitchCameraAsync(int targetFps = 30)
        {
            var cam = _webcamCapturer;
            if (!_isWebcamActive || cam == null) return false;

            var (ok, status, err) = await cam.SwitchCameraAsync(targetFps).ConfigureAwait(false);
            if (ok)
            {
                _videoMailbox.ClearPending();
                _resetEncoderStatePending = true;
                _selectedCameraDeviceId = cam.CurrentDeviceId;

                if (_configuredWidth != 0 || _configuredHeight != 0)
                {
                    _configuredWidth = 0;
                    _configuredHeight = 0;
                }

                TriggerKeyFrameBurst("camera_switched");
                if (!string.IsNullOrWhiteSpace(status)) OnStatusChanged?.Invoke("Camera: " + status);
            }
            else if (!string.IsNullOrWhiteSpace(err))
            {
                ScreencastLogger.Warn("[ScreencastEngine] SwitchCameraAsync: " + err);
            }

            // The camera count and state are reported even on failure, so the UI reflects what the
            // capturer found.
            _knownCameraCount = cam.CameraCount;
            OnLocalWebcamStateChanged?.Invoke(_isWebcamActive, cam.CameraCount);
            return ok;
        }

        /// <summary>
        /// Stores the choice first, so it also applies to the next start. Without a running camera,
        /// a non-empty id starts the camera and an empty id only clears the preference and returns
        /// false.
        /// </summary>
        public async Task<bool> SelectCameraDeviceAsync(string? deviceId, string? deviceName = null, int targetFps = 30)
        {
            _selectedCameraDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();

            var cam = _webcamCapturer;
            if (!_isWebcamActive || cam == null)
            {
                if (!string.IsNullOrWhiteSpace(_selectedCameraDeviceId))
                {
                    return await StartWebcamAsync(targetFps).ConfigureAwait(false);
                }
                return false;
            }

            var (ok, status, err) = await cam.SelectCameraAsync(_selectedCameraDeviceId, targetFps).ConfigureAwait(false);
            _knownCameraCount = cam.CameraCount;
            if (ok)
            {
                _videoMailbox.ClearPending();
                _resetEncoderStatePending = true;
                _selectedCameraDeviceId = cam.CurrentDeviceId;

                if (_configuredWidth != 0 || _configuredHeight != 0)
                {
                    _configuredWidth = 0;
                    _configuredHeight = 0;
                }

                TriggerKeyFrameBurst("camera_selected");
                // Status text prefers the capturer's own status, then the caller's device name,
                // then "Camera".
                OnStatusChanged?.Invoke("Camera: " + (string.IsNullOrWhiteSpace(status) ? deviceName ?? "Camera" : status));
            }
            else if (!string.IsNullOrWhiteSpace(err))
            {
                ScreencastLogger.Warn("[ScreencastEngine] SelectCameraDeviceAsync: " + err);
            }

            OnLocalWebcamStateChanged?.Invoke(_isWebcamActive, cam.CameraCount);
            return ok;
        }

        /// <summary>
        /// Re-announces the current video source. Screen sharing takes precedence over the camera,
        /// and nothing is sent when neither is active or signaling is down. targetUser is passed
        /// through unchanged, and callers use a peer name, "GROUP" or null.
        /// </summary>
        private async Task SendActiveVideoStateToPeerAsync(string? targetUser = null)
        {
            if (_signaling == null || !_signaling.IsConnected) return;
            if (IsScreenShareActive)
            {
                await _signaling.SendScreenShareToggleAsync(true, targetUser).ConfigureAwait(false);
            }
            else if (_isWebcamActive)
            {
                await _signaling.SendCameraToggleAsync(true, targetUser).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Stops the full-mode camera. The streaming flag drops only when no screen capturer
        /// remains, so a share that is being started keeps streaming. Encoder state is reset and,
        /// when asked, peers are told the camera is off.
        /// </summary>
        public async Task StopWebcamAsync(bool notifySignaling = true)
        {
            bool wasCam = _isWebcamActive;
            _isWebcamActive = false;
            if (wasCam && _capturer == null)
            {
                _isStreaming = false;
            }

            var cam = _webcamCapturer;
            int camCount = cam?.CameraCount ?? 0;
            // Detaching first means IsWebcamActive readers and the encoder path stop using this
            // capturer before the await below.
            _webcamCapturer = null; // detach early — this drops the final camera frame stream

            if (cam != null)
            {
                try
                {
                    cam.OnRawFrameCaptured -= HandleRawFrame;
                    await cam.StopAsync().ConfigureAwait(false);
                    cam.Dispose();
                }
                catch { }
            }

            _videoMailbox.ClearPending();
            _resetEncoderStatePending = true;
            _configuredWidth = 0;
            _configuredHeight = 0;
            _configuredForWebcam = false;
            _frameCounter = 0;

            OnLocalWebcamStateChanged?.Invoke(false, camCount);

            // Peers are notified only when the camera had been active, so stopping an idle engine
            // sends no spurious toggles.
            if (notifySignaling && wasCam && _signaling != null && _signaling.IsConnected)
            {
                try { await _signaling.SendCameraToggleAsync(false, _isGroupCall ? "GROUP" : null).ConfigureAwait(false); }
                catch { }
            }

            if (wasCam && _capturer == null) OnStatusChanged?.Invoke("Voice Call Connected");
        }

        /// <summary>
        /// Returns the resulting state: false after stopping, or the start result.
        /// </summary>
        public Task<bool> ToggleWebcamAsync(int targetFps = 30)
        {
            if (_isWebcamActive)
            {
                return StopWebcamAndReturnAsync();
            }
            return StartWebcamAsync(targetFps);
        }

        private async Task<bool> StopWebcamAndReturnAsync()
        {
            await StopWebcamAsync().ConfigureAwait(false);
            return false;
        }

        /// <summary>
        /// Configures the Opus encoder for voice: SILK-only mode, wideband, 28 kbps, inband FEC, no DTX.
        /// </summary>
        private static void ConfigureOpusVoipTuning(SIPSorcery.Media.AudioEncoder encoder)
        {
            try
            {
                var opusFormat = encoder.SupportedFormats.FirstOrDefault(f => f.FormatName == "OPUS");
                if (!opusFormat.IsEmpty())
                {
                    // Encode one silent frame so the internal Opus encoder gets created.
                    short[] dummyPcm = new short[960];
                    // 960 samples is one 20 ms frame at 48 kHz. Encoding it makes the library
                    // create the internal encoder that the field read below expects.
                    encoder.EncodeAudio(dummyPcm, opusFormat);
                }

                var encoderField = typeof(SIPSorcery.Media.AudioEncoder)
                    .GetField("_opusEncoder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (encoderField != null)
                {
                    object? opusEncoder = encoderField.GetValue(encoder);
                    if (opusEncoder != null)
                    {
                        Type opusType = opusEncoder.GetType();

                        // Bitrate 28kbps
                        opusType.GetProperty("Bitrate")?.SetValue(opusEncoder, 28000);

                        // Enable Inband Forward Error Correction (FEC)
                        opusType.GetProperty("UseInbandFEC")?.SetValue(opusEncoder, true);

                        // Disable Discontinuous Transmission (DTX) so the remote side receives a continuous stream.
                        opusType.GetProperty("UseDTX")?.SetValue(opusEncoder, false);
                        // Expected packet loss of 10% for FEC sizing.
                        opusType.GetProperty("PacketLossPercent")?.SetValue(opusEncoder, 10);

                        // Set Signal Type = OPUS_SIGNAL_VOICE
                        var signalTypeProp = opusType.GetProperty("SignalType");
                        if (signalTypeProp != null)
                        {
                            // Enum values are parsed by name against the property's own enum type,
                            // so this does not depend on the library's numeric values.
                            object signalVoice = Enum.Parse(signalTypeProp.PropertyType, "OPUS_SIGNAL_VOICE");
                            signalTypeProp.SetValue(opusEncoder, signalVoice);
                        }

                        // Set Max Bandwidth = OPUS_BANDWIDTH_WIDEBAND
                        var maxBwProp = opusType.GetProperty("MaxBandwidth");
                        if (maxBwProp != null)
                        {
                            object bwWideband = Enum.Parse(maxBwProp.PropertyType, "OPUS_BANDWIDTH_WIDEBAND");
                            maxBwProp.SetValue(opusEncoder, bwWideband);
                        }

                        // Set Force Mode = MODE_SILK_ONLY
                        var forceModeProp = opusType.GetProperty("ForceMode");
                        if (forceModeProp != null)
                        {
                            object modeSilk = Enum.Parse(forceModeProp.PropertyType, "MODE_SILK_ONLY");
                            forceModeProp.SetValue(opusEncoder, modeSilk);
                        }

                        ScreencastLogger.Info("[ScreencastEngine] Configured Opus SILK-Only Wideband Voice encoder (TOC=0x48, 28kbps, FEC=true, DTX=false).");
                    }
                }
            }
            catch (Exception ex)
            {
                ScreencastLogger.Warn($"[ScreencastEngine] Opus tuning warning: {ex.Message}");
            }
        }

        // 1:1 calls advertise a start bitrate hint; group calls do not.
        internal static VideoFormat VideoFormatForCall(bool group)
        {
            return new(VideoCodecsEnum.VP8, 96, 90000,
                group ? string.Empty : "x-google-start-bitrate=1800");
        }

        /// <summary>
        /// Builds one fully wired connection: audio and video tracks, per-peer audio negotiation,
        /// VP8 receive with picture-loss feedback, audio decode and playback, ICE candidate
        /// forwarding, ICE and connection state handling, and RTCP ABR feeding. Both the primary
        /// 1:1 connection and every mesh peer come from here.
        /// </summary>
        private RTCPeerConnection CreateConfiguredPeerConnection(
            string peerUsername,
            bool isPrimary,
            Action<RTCIceCandidate>? onLocalIceCandidate = null)
        {
            var pcConfig = new RTCConfiguration
            {
                iceServers = _cachedIceServers ?? new List<RTCIceServer>(),
            };

            var pc = new RTCPeerConnection(pcConfig, 0, null, false);

            // Prefers the audio list cached at start. The encoder's own list is only used if the
            // cache is empty.
            var audioFormats = (_cachedAudioFormats != null && _cachedAudioFormats.Count > 0)
                ? _cachedAudioFormats
                : (_audioEncoder?.SupportedFormats ?? new List<AudioFormat>());

            // With no audio format, the connection carries video only.
            if (audioFormats.Count > 0)
            {
                var audioTrack = new MediaStreamTrack(audioFormats, MediaStreamStatusEnum.SendRecv);
                pc.addTrack(audioTrack);
            }

            var videoFormat = VideoFormatForCall(_isGroupCall);
            var videoTrack = new MediaStreamTrack(videoFormat, MediaStreamStatusEnum.SendRecv);
            pc.addTrack(videoTrack);
            if (isPrimary || _videoTrack == null)
            {
                _videoTrack = videoTrack;
            }

            // Captured per connection, so each peer's received packets are matched against that
            // peer's own negotiated list.
            List<AudioFormat>? peerNegotiatedFormats = null;

            pc.OnAudioFormatsNegotiated += (formats) =>
            {
                if (formats != null && formats.Count > 0)
                {
                    peerNegotiatedFormats = formats;
                    var fmt = formats[0];
                    _peerAudioFormat[peerUsername] = fmt;
                    // Only the primary connection, or the first negotiation overall, sets the
                    // shared send format. Group peers otherwise keep per-peer formats in
                    // _peerAudioFormat.
                    if (isPrimary || _negotiatedAudioFormat.IsEmpty())
                    {
                        _negotiatedAudioFormat = fmt;
                    }
                    ScreencastLogger.Info($"[ScreencastEngine] Audio format negotiated for {peerUsername}: {fmt.Codec} ({fmt.ClockRate}Hz, PT={fmt.FormatID})");
                }
            };

            // Small receive buffer on the video stream.
            pc.VideoStream?.AddBuffer(TimeSpan.FromMilliseconds(50));

            // VP8 frame reassembler; PictureLoss is emitted as RTCP feedback so the peer
            // sends a new keyframe rather than waiting for the periodic one.
            var vp8Receiver = new Vp8FrameReceiver(
                bytes => DecodeAndDispatchRemoteFrame(bytes, peerUsername),
                source =>
                {
                    // Guard: avoid sending PictureLoss after the engine has been stopped /
                    // disposed or while the peer is not connected.
                    try
                    {
                        // An SSRC of zero means no local video track is attached yet, so feedback
                        // would have no valid sender identity.
                        uint localSsrc = pc.VideoLocalTrack?.Ssrc ?? 0u;
                        if (!_isEngineStarted || _isDisposed || localSsrc == 0u
                            || pc.connectionState != RTCPeerConnectionState.connected)
                        {
                            return;
                        }
                        pc.SendRtcpFeedback(
                            SDPMediaTypesEnum.video,
                            Vp8FrameReceiver.PictureLoss(localSsrc, source));
                    }
                    catch (Exception) { /* Receive-side RTCP PictureLoss is a best-effort recovery hint. */ }
                });

            pc.OnRtpPacketReceived += (rep, mediaType, rtpPkt) =>
            {
                if (mediaType == SDPMediaTypesEnum.video)
                {
                    if (_isEngineStarted && !_isDisposed && rtpPkt != null)
                    {
                        // Each packet is stamped with the current tick so the reassembler can
                        // judge timing.
                        vp8Receiver.Push(rtpPkt, Environment.TickCount64);
                    }
                    return;
                }

                // Audio is dropped before the bridge and encoder exist and when a packet has no
                // payload.
                if (mediaType != SDPMediaTypesEnum.audio || _audioEncoder == null || _audioBridge == null || rtpPkt?.Payload == null || rtpPkt.Payload.Length == 0)
                {
                    return;
                }

                try
                {
                    AudioFormat effectiveFormat = default;
                    // The packet's payload type picks the decoder format. If the type is in the
                    // negotiated list, that format is used. Tiny packets with unknown dynamic
                    // types are dropped; for example, a 3-byte packet of type 101 is dropped,
                    // while an 80-byte packet of unknown type 0 is decoded as the first negotiated
                    // format.
                    if (peerNegotiatedFormats != null && peerNegotiatedFormats.Count > 0)
                    {
                        var matched = peerNegotiatedFormats.FirstOrDefault(f => f.FormatID == rtpPkt.Header.PayloadType);
                        if (!matched.IsEmpty())
                        {
                            effectiveFormat = matched;
                        }
                        else
                        {
                            // Drop tiny packets with an unknown dynamic payload type (e.g. telephony events).
                            if (rtpPkt.Payload.Length <= 4 && rtpPkt.Header.PayloadType >= 96)
                            {
                                return;
                            }

                            effectiveFormat = peerNegotiatedFormats[0];
                        }
                    }

                    // Before this connection's negotiation completes, the peer's stored format is
                    // used, then the shared format. If all are empty the packet is discarded.
                    if (effectiveFormat.IsEmpty())
                    {
                        effectiveFormat = _peerAudioFormat.TryGetValue(peerUsername, out var storedFmt) && !storedFmt.IsEmpty() ? storedFmt : _negotiatedAudioFormat;
                    }

                    if (effectiveFormat.IsEmpty()) return;

                    string peerKey = string.IsNullOrWhiteSpace(peerUsername) ? "__primary__" : peerUsername.Trim();
                    // GetOrAdd creates one decoder per peer on its first packet. The lock keeps
                    // StopAsync or peer removal from disposing it during a decode.
                    var decoderPair = _peerAudioDecoders.GetOrAdd(peerKey, _ => (new AudioEncoder(false, true), new object()));

                    short[]? pcm16kSamples;
                    lock (decoderPair.SyncRoot)
                    {
                        pcm16kSamples = decoderPair.Encoder.DecodeAudio(rtpPkt.Payload, effectiveFormat);
                    }

                    if (pcm16kSamples != null && pcm16kSamples.Length > 0)
                    {
                        // Playback is tagged by peer so the bridge can keep each sender's audio
                        // separate. A format without a clock rate is treated as 16 kHz.
                        _audioBridge.PlayPeerPcmSamples(peerKey, pcm16kSamples, effectiveFormat.ClockRate > 0 ? effectiveFormat.ClockRate : 16000);
                    }
                }
                catch { }
            };

            // A connection created with a hook sends candidates only through it, which lets
            // callers buffer them until their offer is out. Otherwise candidates go straight to
            // signaling, addressed to the peer in group mode.
            pc.onicecandidate += (candidate) =>
            {
                if (candidate == null || string.IsNullOrEmpty(candidate.candidate))
                    return;

                if (onLocalIceCandidate != null)
                {
                    onLocalIceCandidate(candidate);
                    return;
                }

                if (_signaling != null && _signaling.IsConnected)
                {
                    // Group: scope candidates to the specific peer (server-side mesh routing key)
                    string? candTarget = _isGroupCall ? peerUsername : null;
                    _ = _signaling.SendIceCandidateAsync(
                        candidate.candidate,
                        candidate.sdpMid,
                        (int)candidate.sdpMLineIndex,
                        candTarget);
                }
            };

            // Restart policy on ICE state. Connected only updates status. Disconnected restarts
            // from the elected side, while in a group the other side waits 2.5 s and forces a
            // restart if ICE is still down. Failed restarts at once with force.
            pc.oniceconnectionstatechange += (iceState) =>
            {
                ScreencastLogger.Info($"[ScreencastEngine] Peer [{peerUsername}] ICE state -> {iceState}");
                if (_isDisposed || !_isEngineStarted || _endedByRemote) return;

                // Ignore stray events from a peer whose reference has been swapped out in 1:1 mode
                if (!_isGroupCall && !ReferenceEquals(pc, _peerConnection))
                {
                    return;
                }

                string? iceTarget = _isGroupCall ? peerUsername : null;
                if (iceState == RTCIceConnectionState.connected)
                {
                    if (isPrimary) OnStatusChanged?.Invoke(_isStreaming ? "Live Screen + Voice" : "Voice Connected");
                }
                else if (iceState == RTCIceConnectionState.disconnected)
                {
                    if (isPrimary) OnStatusChanged?.Invoke("Reconnecting...");

                    // Group: use lexicographic tie-breaker to elect a single offerer per edge.
                    // Passive side waits ~2.5 seconds before triggering a fallback restart
                    // if the offerer hasn't acted.
                    if (_isGroupCall
                        ? string.CompareOrdinal(EffectiveSelfUsername.ToLowerInvariant(), peerUsername.ToLowerInvariant()) < 0
                        : _isInitiator)
                    {
                        _ = TriggerIceRestartAsync(iceTarget, force: false, reason: "ice_disconnected");
                    }
                    else if (_isGroupCall)
                    {
                        // Passive peer: if offerer hasn't acted in 2.5 s, self-initiate
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(2500).ConfigureAwait(false);
                            if (_isDisposed || !_isEngineStarted || _endedByRemote) return;
                            var curState = pc.iceConnectionState;
                            if (curState == RTCIceConnectionState.disconnected
                                || curState == RTCIceConnectionState.failed)
                            {
                                await TriggerIceRestartAsync(iceTarget, force: true,
                                    reason: "ice_disconnected_fallback").ConfigureAwait(false);
                            }
                        });
                    }
                }
                else if (iceState == RTCIceConnectionState.failed)
                {
                    if (isPrimary) OnStatusChanged?.Invoke("Reconnecting...");
                    // A failed ICE state restarts at once with the shorter 1500 ms cooldown and
                    // without electing a side.
                    _ = TriggerIceRestartAsync(iceTarget, force: true, reason: "ice_failed");
                }
            };

            pc.onconnectionstatechange += (state) =>
            {
                ScreencastLogger.Info($"[ScreencastEngine] Peer [{peerUsername}] connection state -> {state}");
                if (isPrimary)
                {
                    if (state == RTCPeerConnectionState.connected)
                    {
                        OnStatusChanged?.Invoke(_isStreaming ? "Live Screen + Voice" : "Voice Connected");
                        // A newly connected peer cannot decode until a keyframe arrives, so
                        // streaming sends a burst instead of waiting for the periodic one.
                        if (_isStreaming)
                        {
                            TriggerKeyFrameBurst("peer_connected:" + peerUsername);
                        }
                    }
                    else if (state == RTCPeerConnectionState.failed || state == RTCPeerConnectionState.closed)
                    {
                        OnStatusChanged?.Invoke("Peer " + state);
                    }
                }
                else if (_isGroupCall && state == RTCPeerConnectionState.connected)
                {
                    // The status count is the mesh size plus one.
                    OnStatusChanged?.Invoke(_isStreaming ? "Group Screen + Voice" : $"Group Voice ({_extraPeers.Count + 1})");
                    if (_isStreaming)
                    {
                        TriggerKeyFrameBurst("group_peer_connected:" + peerUsername);
                    }
                }
            };

            pc.OnReceiveReport += (rep, mediaType, rr) =>
            {
                HandleRtcpReceiveReport(peerUsername, mediaType, rr);
            };

            return pc;
        }

        /// <summary>
        /// Turns one RTCP report into ABR decisions. It takes the worst loss, jitter and RTT across
        /// the reception blocks, feeds them to the coordinator for this peer, applies any high-tier
        /// change to the encoder settings and capture rate, updates low-tier routing in groups, and
        /// publishes a quality snapshot at most once a second unless the high tier changed.
        /// </summary>
        internal void HandleRtcpReceiveReport(string peerUsername, SDPMediaTypesEnum mediaType, RTCPCompoundPacket rr)
        {
            if (rr == null || _isDisposed || !_isEngineStarted)
            {
                return;
            }

            // A picture-loss request from the peer's Vp8FrameReceiver carries no reception blocks;
            // it is answered with a keyframe.
            if (rr.Feedback?.PayloadFeedbackMessageType == PSFBFeedbackTypesEnum.PLI)
            {
                TriggerKeyFrameBurst("rtcp_pli:" + peerUsername);
            }

            // Receiver-report blocks are preferred. Reception blocks inside a sender report are
            // used only when the receiver report has none.
            var reports = rr.ReceiverReport?.ReceptionReports;
            List<ReceptionReportSample>? samples = null;
            if (reports != null && reports.Count > 0)
            {
                samples = reports;
            }
            else
            {
                var from_sr = rr.SenderReport?.ReceptionReports;
                if (from_sr != null && from_sr.Count > 0)
                {
                    samples = from_sr;
                }
            }

            if (samples is null || samples.Count == 0)
            {
                return;
            }

            // Take the worst loss, jitter and RTT across all reception reports.
            byte worstFractionLost = 0;
            uint worstJitter = 0;
            int? worstRttMs = null;
            DateTime nowSample = DateTime.UtcNow;
            foreach (ReceptionReportSample sample in samples)
            {
                if (sample.FractionLost > worstFractionLost)
                {
                    worstFractionLost = sample.FractionLost;
                }
                if (sample.Jitter > worstJitter)
                {
                    worstJitter = sample.Jitter;
                }
                // RTT comes from each block's last-sender-report timestamp and the delay since
                // that report. Blocks that give no value are skipped.
                int? rtt = AdaptiveBitrateController.TryComputeRttMs(
                    sample.LastSenderReportTimestamp,
                    sample.DelaySinceLastSenderReport,
                    nowSample);
                if (rtt.HasValue && (!worstRttMs.HasValue || rtt.Value > worstRttMs.Value))
                {
                    worstRttMs = rtt.Value;
                }
            }

            // While streaming, audio-only RRs without loss or RTT carry no useful signal.
            if (_isStreaming && mediaType == SDPMediaTypesEnum.audio
                && worstFractionLost == 0 && !worstRttMs.HasValue)
            {
                return;
            }

            // True in full camera mode only, where the camera is the video source. It selects the
            // camera profile in the coordinator and decides which capturer receives the new fps.
            bool pipActive = _isWebcamActive && !_isWebcamPipActive;
            _peerAbr.SetMode(pipActive);
            string peerKey = _isGroupCall ? NormalizePeerUsername(peerUsername) : "__primary__";
            long evaluationTick = Environment.TickCount64;
            PeerAbrUpdateResult abrUpdate = _peerAbr.IngestReport(
                peerKey,
                worstFractionLost,
                worstJitter,
                worstRttMs,
                evaluationTick,
                pipActive,
                rtpClockRateHz: mediaType == SDPMediaTypesEnum.audio ? 48000 : 90000);

            CallNetworkQualitySnapshot highSnapshotRtcp = abrUpdate.HighTierSnapshot;
            // A change is detected on bitrate, quantizer or frame timing. A target of 24 fps
            // yields 3750 ticks, so moving from 30 to 24 fps counts even when the bitrate stays
            // the same.
            bool highTierChanged = _activeTargetBitrateKbps != highSnapshotRtcp.TargetBitrateKbps
                                || _activeMaxQuantizer != highSnapshotRtcp.MaxQuantizer
                                || _rtpTimestampDuration != (uint)(90000 / Math.Clamp(highSnapshotRtcp.TargetFps, 5, 60));

            if (highTierChanged)
            {
                _activeTargetBitrateKbps = highSnapshotRtcp.TargetBitrateKbps;
                _activeMaxQuantizer = highSnapshotRtcp.MaxQuantizer;
                _rtpTimestampDuration = (uint)(90000 / Math.Clamp(highSnapshotRtcp.TargetFps, 5, 60));

                // The capture rate follows ABR on whichever source is active, so the encoder is
                // not handed more frames than the target fps.
                if (_capturer != null && _isStreaming && !pipActive)
                {
                    _capturer.TargetFps = highSnapshotRtcp.TargetFps;
                }
                else if (_webcamCapturer != null && _isStreaming && pipActive)
                {
                    _webcamCapturer.TargetFps = highSnapshotRtcp.TargetFps;
                }
                // Tuning is applied on the encoder thread before the next encode, never from this
                // RTCP thread.
                _vp8BitrateReconfigPending = true;
                ScreencastLogger.Info($"[ScreencastEngine] High-tier ABR -> {highSnapshotRtcp.BitrateLabel} @ {highSnapshotRtcp.TargetFps} FPS " +
                    $"(loss={highSnapshotRtcp.PacketLossPercent:0.0}%, rtt={highSnapshotRtcp.RttMs}ms, peer={peerKey}, constrainedPeers={abrUpdate.ConstrainedPeerCount})");
            }

            if (_isGroupCall && abrUpdate.HasSplitEncoding && abrUpdate.LowTierSnapshot != null)
            {
                var lowSnap = abrUpdate.LowTierSnapshot;
                if (_lowTierTargetBitrateKbps != lowSnap.TargetBitrateKbps
                    || _lowTierMaxQuantizer != lowSnap.MaxQuantizer
                    || _lowTierTargetFps != lowSnap.TargetFps)
                {
                    _lowTierTargetBitrateKbps = lowSnap.TargetBitrateKbps;
                    _lowTierMaxQuantizer = lowSnap.MaxQuantizer;
                    _lowTierTargetFps = lowSnap.TargetFps;
                    _lowTierReconfigPending = true;
                    ScreencastLogger.Info($"[ScreencastEngine] Per-peer Low-Tier ABR isolated for {abrUpdate.ConstrainedPeerCount} peer(s) -> {lowSnap.BitrateLabel} @ {lowSnap.TargetFps} FPS");
                }
                lock (_lowTierSetLock)
                {
                    // A new set replaces the old one, so the encoder thread's per-frame copy never
                    // sees a half-updated collection.
                    _lowTierPeerSet = new HashSet<string>(abrUpdate.LowTierPeers, StringComparer.OrdinalIgnoreCase);
                }
                _lowTierActive = true;
            }
            else
            {
                _lowTierActive = false;
                lock (_lowTierSetLock)
                {
                    if (_lowTierPeerSet.Count > 0) _lowTierPeerSet = new(StringComparer.OrdinalIgnoreCase);
                }
            }

            // Throttle ABR quality events (max 1/sec).
            long lastQualityTick = Interlocked.Read(ref _lastQualityEventTickMs);
            // For example, with the last event at 5000 ms, an unchanged report at 5600 ms
            // publishes nothing, while one at 6000 ms publishes. A high-tier change always
            // publishes at once.
            if (highTierChanged || (evaluationTick - lastQualityTick) >= 1000)
            {
                Interlocked.Exchange(ref _lastQualityEventTickMs, evaluationTick);
                OnNetworkQualityChanged?.Invoke(highSnapshotRtcp);
            }
        }

        internal static string NormalizePeerUsername(string? raw)
        {
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return raw.Trim().TrimStart('@');
            }
            return string.Empty;
        }

        /// <summary>
        /// Checks a reassembled VP8 frame before decoding. If bit 0 of the first byte is set, it is
        /// an inter frame; that is accepted with width and height left at 0. A key frame needs at
        /// least 10 bytes and the start-code bytes at offsets 3–5, then reads 14-bit little-endian
        /// sizes. For example, bytes 6–9 of 80 07 38 04 give 1920×1080, which must also pass the
        /// viewer's BGR24 size check.
        /// </summary>
        internal static bool TryValidateVp8PacketDimensions(byte[] frame, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (frame == null || frame.Length < 4) return false;
            if ((frame[0] & 0x01) != 0) return true; // VP8 inter frames have no dimension header.
            if (frame.Length < 10) return false;
            if (frame[3] != 0x9d || frame[4] != 0x01 || frame[5] != 0x2a) return false;
            width = ((frame[6] | (frame[7] << 8)) & 0x3FFF);
            height = ((frame[8] | (frame[9] << 8)) & 0x3FFF);
            return RemoteVideoViewerWindow.TryValidateBgr24Dimensions(width, height, out _);
        }

        /// <summary>
        /// A sender is accepted only if it is not ourselves. In a group it must be on the roster
        /// and a roster must already have arrived; in a 1:1 call it must equal the authorised
        /// remote name. Names are normalised, case is ignored, and an empty sender is always
        /// rejected.
        /// </summary>
        internal bool IsPeerAuthorized(string? fromUser)
        {
            string candidate = NormalizePeerUsername(fromUser);
            if (string.IsNullOrEmpty(candidate)) return false;
            string self = NormalizePeerUsername(EffectiveSelfUsername);
            if (!string.IsNullOrEmpty(self) && string.Equals(candidate, self, StringComparison.OrdinalIgnoreCase)) return false;
            if (_isGroupCall)
            {
                lock (_peerSetupLock) return _hasReceivedGroupRoster && _authorizedGroupPeers.Contains(candidate);
            }
            lock (_peerSetupLock)
            {
                return !string.IsNullOrEmpty(_authorizedPeerUsername) && string.Equals(candidate, _authorizedPeerUsername, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Server-side call broadcasts omit from_user. Only the established signaling authors may justify
        /// ending the engine; otherwise a forged signaling frame can hang up an active project call.
        /// Session-dismissed (another device of the callee answered) always terminates locally.
        /// </summary>
        internal bool AuthorizeCallEnd(string type, string? fromUser, string? callerUser, string? calleeUser)
        {
            // The checks run in order: dismiss-elsewhere and group-ended always end the call. A
            // call_ended without a sender ends every group call, but a 1:1 call only when our own
            // name is the caller or callee named in the message. Anything else needs an authorised
            // sender or ourselves.
            if (string.Equals(type, "call_dismiss_elsewhere", StringComparison.OrdinalIgnoreCase))
            {
                // Another device of the same callee answered — end unconditionally.
                return true;
            }

            if (string.Equals(type, "group_call_ended", StringComparison.OrdinalIgnoreCase))
            {
                // Server broadcast after the project call ends; always tear down locally.
                return true;
            }

            if (string.Equals(type, "call_ended", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(fromUser))
                {
                    string self = NormalizePeerUsername(EffectiveSelfUsername);
                    string caller = NormalizePeerUsername(callerUser);
                    string callee = NormalizePeerUsername(calleeUser);
                    if (_isGroupCall)
                    {
                        // Server-origin end: end locally.
                        return true;
                    }
                    return !string.IsNullOrEmpty(self)
                        && (string.Equals(self, caller, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(self, callee, StringComparison.OrdinalIgnoreCase));
                }
                return IsPeerAuthorized(fromUser) || string.Equals(NormalizePeerUsername(fromUser),
                    NormalizePeerUsername(EffectiveSelfUsername), StringComparison.OrdinalIgnoreCase);
            }

            return IsPeerAuthorized(fromUser) || string.Equals(NormalizePeerUsername(fromUser),
                NormalizePeerUsername(EffectiveSelfUsername), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds or extends the set of authorised group peers. With markRosterReceived the list
        /// replaces the set; without it names are merged in. Our own name in both forms is
        /// excluded. Connections and queued candidates for peers no longer authorised are dropped;
        /// closing happens after the lock is released so slow connection teardown never blocks
        /// other setup paths.
        /// </summary>
        internal void SyncGroupRoster(IReadOnlyCollection<string>? participants, bool markRosterReceived)
        {
            string self = NormalizePeerUsername(EffectiveSelfUsername);
            string originalSelf = NormalizePeerUsername(_username);
            List<string> removed = new();
            lock (_peerSetupLock)
            {
                if (markRosterReceived)
                {
                    _hasReceivedGroupRoster = true;
                    _authorizedGroupPeers.Clear();
                }
                if (participants != null)
                {
                    foreach (string participant in participants)
                    {
                        string normalized = NormalizePeerUsername(participant);
                        if (!string.IsNullOrEmpty(normalized)
                            && !string.Equals(normalized, self, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(normalized, originalSelf, StringComparison.OrdinalIgnoreCase))
                        {
                            _authorizedGroupPeers.Add(normalized);
                        }
                    }
                }
                // Affected peers are only collected under the lock; their connections are closed
                // below, outside it.
                foreach (string peer in _extraPeers.Keys)
                {
                    if (!_authorizedGroupPeers.Contains(peer)) removed.Add(peer);
                }
                foreach (string queued in _queuedPeerCandidates.Keys.ToList())
                {
                    if (!_authorizedGroupPeers.Contains(queued)) _queuedPeerCandidates.TryRemove(queued, out _);
                }
            }
            foreach (string peer in removed) RemoveAndCloseGroupPeer(peer);
        }

        /// <summary>
        /// Removes every trace of one group peer: ABR state, low-tier membership,
        /// remote-description flag, audio format, queued candidates, both decoders and the
        /// connection. Finally it tells listeners the peer's video is gone. Decoders are disposed
        /// under their own locks so an RTP thread mid-decode finishes first.
        /// </summary>
        private void RemoveAndCloseGroupPeer(string peerUsername)
        {
            string peerKey = NormalizePeerUsername(peerUsername);
            if (string.IsNullOrEmpty(peerKey)) return;
            _peerAbr.RemovePeer(peerKey);
            lock (_lowTierSetLock)
            {
                _lowTierPeerSet.Remove(peerKey);
                // An empty low-tier set turns the second encoder path off. The encoder thread then
                // disposes that encoder on its next frame.
                if (_lowTierPeerSet.Count == 0)
                {
                    _lowTierActive = false;
                }
            }
            _peerHasRemoteDesc.TryRemove(peerKey, out _);
            _peerAudioFormat.TryRemove(peerKey, out _);
            _queuedPeerCandidates.TryRemove(peerKey, out _);
            if (_peerAudioDecoders.TryRemove(peerKey, out var decoderPair))
            {
                lock (decoderPair.SyncRoot)
                {
                    try { decoderPair.Encoder.Dispose(); } catch { }
                }
            }
            // Tear down the per-peer VP8 decoder
            if (_peerVideoDecoders.TryRemove(peerKey, out var videoPair))
            {
                lock (videoPair.SyncRoot)
                {
                    try { videoPair.Decoder.Dispose(); } catch { }
                }
            }
            if (_extraPeers.TryRemove(peerKey, out RTCPeerConnection? groupPc))
            {
                try { groupPc.close(); groupPc.Dispose(); } catch { }
            }
            OnRemoteVideoStateChanged?.Invoke(false, peerKey);
        }

        /// <summary>
        /// Validates, decodes and publishes one remote VP8 frame for a peer. It returns true only
        /// when at least one decoded sample passed the size and length checks and was raised on
        /// OnRemoteVideoFrameDecoded. Any exception returns false.
        /// </summary>
        private bool DecodeAndDispatchRemoteFrame(byte[] frame, string? fromPeer)
        {
            if (!_isEngineStarted) return false;
            try
            {
                if (!TryValidateVp8PacketDimensions(frame, out _, out _))
                {
                    long nowWarn = Environment.TickCount64;
                    long lastWarn = Interlocked.Read(ref _lastDimensionWarningTickMs);
                    // The compare-exchange lets only one thread log per five-second window, so a
                    // flood of bad frames yields one warning.
                    if (nowWarn - lastWarn > 5000 && Interlocked.CompareExchange(ref _lastDimensionWarningTickMs, nowWarn, lastWarn) == lastWarn)
                    {
                        ScreencastLogger.Warn("[ScreencastEngine] Rejected invalid VP8 frame.");
                    }
                    return false;
                }

                string peerKey = string.IsNullOrWhiteSpace(fromPeer) ? "__primary__" : fromPeer.Trim();
                (VpxVideoEncoder Decoder, object SyncRoot) pair = _peerVideoDecoders.GetOrAdd(peerKey, _ => (new VpxVideoEncoder(), new object()));

                bool hasRenderableFrame = false;
                lock (pair.SyncRoot)
                {
                    // Rechecked under the decoder lock because StopAsync may have stopped the
                    // engine, and then disposes decoders, while this thread waited.
                    if (!_isEngineStarted) return false;
                    var samples = pair.Decoder.DecodeVideo(frame, VideoPixelFormatsEnum.Bgr, VideoCodecsEnum.VP8);
                    if (samples == null) return false;
                    foreach (var bgrSample in samples)
                    {
                        // Width and height come back unsigned, so they are bounded before the int
                        // casts. The sample must be at least the minimum stride the viewer
                        // requires for that size.
                        if (bgrSample.Sample != null &&
                            bgrSample.Width > 0 && bgrSample.Width <= int.MaxValue &&
                            bgrSample.Height > 0 && bgrSample.Height <= int.MaxValue &&
                            RemoteVideoViewerWindow.TryValidateBgr24Dimensions((int)bgrSample.Width, (int)bgrSample.Height, out int minStride) &&
                            bgrSample.Sample.Length >= minStride)
                        {
                            OnRemoteVideoFrameDecoded?.Invoke(bgrSample.Sample, (int)bgrSample.Width, (int)bgrSample.Height, fromPeer);
                            hasRenderableFrame = true;
                        }
                    }
                }

                if (!hasRenderableFrame)
                {
                    return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Applies a group peer's queued candidates once its remote description is set. The queue
        /// is removed first, so candidates arriving afterwards go straight to the connection
        /// instead of into a queue nobody drains. A candidate that fails is logged and skipped.
        /// </summary>
        private void DrainQueuedPeerCandidates(string peerUsername, RTCPeerConnection groupPc)
        {
            if (!_queuedPeerCandidates.TryRemove(peerUsername, out var queue))
            {
                return;
            }

            List<RTCIceCandidateInit> snapshot;
            lock (queue)
            {
                snapshot = queue.ToList();
            }

            foreach (var candidate in snapshot)
            {
                try { groupPc.addIceCandidate(candidate); }
                catch (Exception ex) { ScreencastLogger.Info("[ScreencastEngine] Failed draining queued ICE candidate for " + peerUsername + ": " + ex.Message); }
            }

            if (snapshot.Count > 0)
            {
                ScreencastLogger.Info($"[ScreencastEngine] Drained {snapshot.Count} queued ICE candidate(s) for {peerUsername}");
            }
        }

        /// <summary>
        /// Returns the live connection to a group peer, creating one when none exists or the old
        /// one is closed, failed or (when forced) not connected. A stale connection is closed and
        /// replaced. When asked, and our name sorts lower, the new connection sends the offer and
        /// buffers local candidates until it has been sent. Returns null for ourselves, for blank
        /// names, and for off-roster peers once a roster exists.
        /// </summary>
        private async Task<RTCPeerConnection?> GetOrCreateGroupPeerConnection(string peerUsername, bool initiateOfferIfLower, bool forceReconnectIfNotConnected = false)
        {
            string self = EffectiveSelfUsername;
            string normalizedPeer = NormalizePeerUsername(peerUsername);
            if (string.IsNullOrWhiteSpace(normalizedPeer) || string.Equals(normalizedPeer, self, StringComparison.OrdinalIgnoreCase)) return null;
            lock (_peerSetupLock)
            {
                if (_hasReceivedGroupRoster && !_authorizedGroupPeers.Contains(normalizedPeer))
                {
                    ScreencastLogger.Warn("[ScreencastEngine] Refused group peer connection for non-roster peer '" + normalizedPeer + "'.");
                    return null;
                }
            }
            peerUsername = normalizedPeer;
            RTCPeerConnection? pc = null;
            bool isNewPeerConnection = false;

            // Create/reuse per-peer PC under a single lock to prevent a TOCTOU race.
            // Candidates generated before the offer is sent are buffered and re-sent after it.
            bool shouldInitiate = initiateOfferIfLower && _signaling != null && _signaling.IsConnected
                                  && string.CompareOrdinal(self.ToLowerInvariant(), peerUsername.ToLowerInvariant()) < 0;

            var pendingLocalCandidates = new List<(string Candidate, string? SdpMid, int? Mline)>();
            // A passive side starts with offerSent already true, so its candidates flow
            // immediately.
            bool offerSent = !shouldInitiate;
            object candLock = new();

            lock (_peerSetupLock)
            {
                if (_extraPeers.TryGetValue(peerUsername, out RTCPeerConnection? existing))
                {
                    // forceReconnectIfNotConnected lets a re-joining participant replace a
                    // half-open connection that would otherwise be reused.
                    bool isStale = existing.connectionState == RTCPeerConnectionState.closed
                        || existing.connectionState == RTCPeerConnectionState.failed
                        || (forceReconnectIfNotConnected && existing.connectionState != RTCPeerConnectionState.connected);
                    if (!isStale)
                    {
                        pc = existing;
                    }
                    else
                    {
                        _extraPeers.TryRemove(peerUsername, out _);
                        _peerHasRemoteDesc.TryRemove(peerUsername, out _);
                        _queuedPeerCandidates.TryRemove(peerUsername, out _);
                        try { existing.close(); existing.Dispose(); } catch { }
                    }
                }
                if (pc == null)
                {
                    Action<RTCIceCandidate>? onLocalCandidateHook = shouldInitiate
                        ? candidate =>
                        {
                            lock (candLock)
                            {
                                if (!offerSent)
                                {
                                    pendingLocalCandidates.Add((candidate.candidate, candidate.sdpMid, (int)candidate.sdpMLineIndex));
                                    return;
                                }
                            }

                            SignalingClient? sig = _signaling;
                            if (sig == null) return;
                            _ = sig.SendIceCandidateAsync(
                                candidate.candidate,
                                candidate.sdpMid,
                                (int)candidate.sdpMLineIndex,
                                peerUsername);
                        }
                        : null;
                    pc = CreateConfiguredPeerConnection(
                        peerUsername,
                        isPrimary: false,
                        onLocalIceCandidate: onLocalCandidateHook);
                    _extraPeers[peerUsername] = pc;
                    _peerHasRemoteDesc[peerUsername] = false;
                    // The new peer is registered with ABR in the current camera or screen profile
                    // before any RTCP report can arrive.
                    _peerAbr.EnsurePeerRegistered(peerUsername, _isWebcamActive && !_isWebcamPipActive);
                    isNewPeerConnection = true;
                }
            }

            // The offer is sent outside the setup lock because it awaits, and only for a
            // connection created here, so reusing an existing connection never sends a duplicate
            // offer.
            if (isNewPeerConnection && shouldInitiate && _signaling != null && _signaling.IsConnected)
            {
                try
                {
                    ScreencastLogger.Info("[ScreencastEngine] Group mesh initiating offer to " + peerUsername);
                    var offer = pc!.createOffer();
                    await pc.setLocalDescription(offer);
                    await _signaling.SendOfferAsync(offer.sdp.ToString(), peerUsername);

                    List<(string Candidate, string? SdpMid, int? Mline)> toFlush;
                    lock (candLock)
                    {
                        offerSent = true;
                        toFlush = new List<(string, string?, int?)>(pendingLocalCandidates);
                        pendingLocalCandidates.Clear();
                    }
                    foreach ((string candidate, string? sdpMid, int? mline) in toFlush)
                    {
                        await _signaling.SendIceCandidateAsync(candidate, sdpMid, mline, peerUsername);
                    }
                }
                catch (Exception ex)
                {
                    // On a failed offer the buffering is released and dropped, so later candidates
                    // go out directly rather than piling up.
                    lock (candLock)
                    {
                        offerSent = true;
                        pendingLocalCandidates.Clear();
                    }
                    ScreencastLogger.Error("[ScreencastEngine] Error sending group offer to " + peerUsername, ex);
                }
            }

            return pc;
        }

        /// <summary>
        /// Ingests 16 kHz microphone audio and streams it over the connected peer connections
        /// using the negotiated Opus or G722 codec.
        /// </summary>
        private void HandleMicrophonePcm16k(short[] pcm16k)
        {
            // Record local microphone audio if active
            lock (_recorderLock)
            {
                _meetingRecorder?.PushNearEndFrame16k(pcm16k);
            }

            if (!_isEngineStarted || _audioEncoder == null) return;

            // Nothing is encoded unless at least one connection is fully connected, which saves
            // CPU while connecting or reconnecting.
            bool hasPrimaryAudioPath = _peerConnection != null && _peerConnection.connectionState == RTCPeerConnectionState.connected;
            bool hasExtraAudioPath = false;
            foreach (var extra in _extraPeers)
            {
                if (extra.Value.connectionState == RTCPeerConnectionState.connected)
                {
                    hasExtraAudioPath = true;
                    break;
                }
            }

            if (!hasPrimaryAudioPath && !hasExtraAudioPath) return;

            try
            {
                AudioFormat fmt = _negotiatedAudioFormat;
                byte[]? encodedShared = null;
                uint rtpDurationShared = 0;

                // Encode once for the primary/last negotiated format
                if (!fmt.IsEmpty())
                {
                    encodedShared = EncodePcmForFormat(pcm16k, fmt, out rtpDurationShared);
                }

                if (hasPrimaryAudioPath && _peerConnection != null && encodedShared != null && encodedShared.Length > 0)
                {
                    SendEncodedAudioToPeer(_peerConnection, fmt, rtpDurationShared, encodedShared);
                }

                // Send to all extra group mesh peers
                if (hasExtraAudioPath)
                {
                    foreach (var extra in _extraPeers)
                    {
                        var extraPc = extra.Value;
                        if (extraPc.connectionState == RTCPeerConnectionState.connected)
                        {
                            AudioFormat extraFmt = _peerAudioFormat.TryGetValue(extra.Key, out var f) && !f.IsEmpty()
                                ? f : fmt;

                            if (!extraFmt.IsEmpty())
                            {
                                byte[]? encExtra;
                                uint durExtra;
                                // The shared encode is reused when the peer's payload type and
                                // clock rate match, so N peers on the same codec cost one encode.
                                if (!fmt.IsEmpty() && extraFmt.FormatID == fmt.FormatID && extraFmt.ClockRate == fmt.ClockRate && encodedShared != null)
                                {
                                    encExtra = encodedShared;
                                    durExtra = rtpDurationShared;
                                }
                                else
                                {
                                    encExtra = EncodePcmForFormat(pcm16k, extraFmt, out durExtra);
                                }

                                if (encExtra != null && encExtra.Length > 0)
                                {
                                    SendEncodedAudioToPeer(extraPc, extraFmt, durExtra, encExtra);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* Mic loopback is expected to change with media negotiation, mute, and session teardown. */ }
        }

        /// <summary>Upsample/downsample 16 kHz mic PCM to target clock rate; return encoded + actual RTP duration.
        /// Mic frames (320 samples) use pre-allocated scratch; other frame sizes allocate.
        /// </summary>
        private byte[]? EncodePcmForFormat(short[] pcm16k, AudioFormat fmt, out uint rtpDuration)
        {
            short[] resampled;
            if (fmt.ClockRate == 48000)
            {
                if (pcm16k.Length == 320)
                {
                    WinMmAudioBridge.Upsample16kTo48k(pcm16k.AsSpan(), _micResample48kScratch.AsSpan());
                    resampled = _micResample48kScratch;
                }
                else
                {
                    resampled = WinMmAudioBridge.Upsample16kTo48k(pcm16k);
                }
            }
            else if (fmt.ClockRate == 8000)
            {
                if (pcm16k.Length == 320)
                {
                    WinMmAudioBridge.Downsample16kTo8k(pcm16k.AsSpan(), _micResample8kScratch.AsSpan());
                    resampled = _micResample8kScratch;
                }
                else
                {
                    resampled = WinMmAudioBridge.Downsample16kTo8k(pcm16k);
                }
            }
            else
            {
                resampled = pcm16k;
            }

            // 20 ms RTP frames; prefer the RTP clock rate (G.722 differs from its sample rate).
            rtpDuration = (uint)(fmt.RtpClockRate > 0 ? fmt.RtpClockRate / 50 :
                                  fmt.ClockRate > 0 ? fmt.ClockRate / 50 : 960);

            return _audioEncoder?.EncodeAudio(resampled, fmt);
        }

        /// <summary>
        /// Sends through the audio stream with the format's own payload type when the stream
        /// exists. Otherwise the connection's default audio send is used.
        /// </summary>
        private static void SendEncodedAudioToPeer(RTCPeerConnection pc, AudioFormat fmt, uint rtpDuration, byte[] encoded)
        {
            if (pc.AudioStream != null)
            {
                pc.AudioStream.SendAudioFrame(rtpDuration, fmt.FormatID, encoded);
            }
            else
            {
                pc.SendAudio(rtpDuration, encoded);
            }
        }

        /// <summary>
        /// Attaches all signaling handlers. Each handler first checks sender authorisation, then
        /// routes to the 1:1 connection or the right mesh peer. Roster and join/leave messages
        /// drive mesh creation and teardown, and reconnect and call-end messages drive recovery and
        /// shutdown. It must run before ConnectAsync and only once per SignalingClient.
        /// </summary>
        private void WireSignalingEvents()
        {
            if (_signaling == null) return;
            // Lets the signaling layer ask this engine whether an end-of-call message may end the
            // call.
            _signaling.CallEndAuthorizer = AuthorizeCallEnd;

            // A 1:1 call started without a target learns its remote user from the accepted-call
            // message, but only once; a name already set is never overwritten.
            _signaling.OnPeerCallAccepted += (calleeUser, callerUser) =>
            {
                if (_isGroupCall) return;
                lock (_peerSetupLock)
                {
                    if (string.IsNullOrEmpty(_authorizedPeerUsername) && !string.IsNullOrWhiteSpace(calleeUser))
                    {
                        _authorizedPeerUsername = NormalizePeerUsername(calleeUser);
                    }
                }
            };

            // Applies an SDP answer. A group answer goes to that peer's existing connection and,
            // on success, releases its queued candidates and announces our video state. A 1:1
            // answer sets the remote-description flag, stores the SDP as the ufrag baseline and
            // then announces camera or screen state.
            _signaling.OnPeerAnswerReceived += async (fromUser, answerSdp) =>
            {
                try
                {
                    if (!IsPeerAuthorized(fromUser)) { ScreencastLogger.Warn("[ScreencastEngine] Dropped unauthorized SDP answer from '" + fromUser + "'."); return; }
                    if (_isGroupCall)
                    {
                        string groupPeer = NormalizePeerUsername(fromUser);
                        if (_extraPeers.TryGetValue(groupPeer, out RTCPeerConnection? groupPc))
                        {
                            ScreencastLogger.Info("[ScreencastEngine] Applying group SDP answer from " + groupPeer + "...");
                            var sdp = new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answerSdp };
                            SetDescriptionResultEnum groupResult = groupPc.setRemoteDescription(sdp);
                            _peerHasRemoteDesc[groupPeer] = (groupResult == SetDescriptionResultEnum.OK);
                            ScreencastLogger.Info($"[ScreencastEngine] Group setRemoteDescription(answer) for {groupPeer}: {groupResult}");
                            if (groupResult == SetDescriptionResultEnum.OK)
                            {
                                DrainQueuedPeerCandidates(groupPeer, groupPc);
                                await SendActiveVideoStateToPeerAsync(groupPeer);
                            }
                        }
                        return;
                    }
                    ScreencastLogger.Info("[ScreencastEngine] Applying remote SDP answer...");
                    var sdpAns = new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answerSdp };
                    SetDescriptionResultEnum? result = _peerConnection?.setRemoteDescription(sdpAns);
                    _hasReceivedRemoteDescription = result == SetDescriptionResultEnum.OK;
                    // The answer also becomes the ufrag baseline, so the first incoming restart
                    // offer after connecting is recognised by its changed ufrag.
                    if (_hasReceivedRemoteDescription) _lastRemoteOfferSdp = answerSdp;
                    ScreencastLogger.Info($"[ScreencastEngine] setRemoteDescription(answer) result: {result}");

                    if (_hasReceivedRemoteDescription && _signaling != null)
                    {
                        if (_isWebcamActive)
                        {
                            await _signaling.SendCameraToggleAsync(true);
                        }
                        else
                        {
                            await _signaling.SendScreenShareToggleAsync(IsScreenShareActive);
                        }
                    }
                }
                catch (Exception ex) 
                { 
                    ScreencastLogger.Error("[ScreencastEngine] Error applying SDP answer", ex); 
                }
            };

            // Applies an SDP offer. In a group call it gets or creates the sender's connection,
            // settles glare by name order, sets the remote offer, releases queued candidates,
            // answers and announces state. In a 1:1 call it ignores renegotiation on a connected
            // call unless the ufrag changed, settles glare, then answers and sends keyframes.
            _signaling.OnPeerOfferReceived += async (fromUser, offerSdp) =>
            {
                try
                {
                    if (_signaling == null) return;
                    if (!IsPeerAuthorized(fromUser)) { ScreencastLogger.Warn("[ScreencastEngine] Dropped unauthorized SDP offer from '" + fromUser + "'."); return; }
                
                    if (_isGroupCall)
                    {
                        // Glare: the lexicographically lower username is the designated offerer and
                        // ignores the incoming offer; the higher one resets its connection and accepts it.
                        string self = EffectiveSelfUsername;
                        fromUser = NormalizePeerUsername(fromUser);
                        if (string.IsNullOrWhiteSpace(fromUser) || string.Equals(fromUser, self, StringComparison.OrdinalIgnoreCase)) return;
                        RTCPeerConnection? groupPc = await GetOrCreateGroupPeerConnection(
                            fromUser, initiateOfferIfLower: false, forceReconnectIfNotConnected: false);
                        if (groupPc == null) return;
                        if (groupPc.signalingState == RTCSignalingState.have_local_offer)
                        {
                            // The lower-or-equal name keeps its own pending offer and ignores this
                            // one. The higher name discards its connection and accepts.
                            if (string.CompareOrdinal(self.ToLowerInvariant(), fromUser.ToLowerInvariant()) <= 0)
                            {
                                ScreencastLogger.Info("[ScreencastEngine] Ignoring group glare offer from " + fromUser + " (local is designated offerer).");
                                return;
                            }
                            ScreencastLogger.Info("[ScreencastEngine] Group polite peer resetting " + fromUser + " connection for incoming offer.");
                            lock (_peerSetupLock)
                            {
                                _extraPeers.TryRemove(fromUser, out _);
                                _peerHasRemoteDesc[fromUser] = false;
                                try { groupPc.close(); groupPc.Dispose(); } catch { }
                                // The replacement has no candidate hook, so its candidates go
                                // straight to signaling addressed to this peer.
                                groupPc = CreateConfiguredPeerConnection(fromUser, isPrimary: false, onLocalIceCandidate: null);
                                _extraPeers[fromUser] = groupPc;
                            }
                        }
                        var remoteSdp = new RTCSessionDescriptionInit
                        {
                            type = RTCSdpType.offer,
                            sdp = offerSdp
                        };
                        var groupSetResult = groupPc.setRemoteDescription(remoteSdp);
                        ScreencastLogger.Info($"[ScreencastEngine] Group setRemoteDescription(offer) from {fromUser}: {groupSetResult}");
                        if (groupSetResult == SetDescriptionResultEnum.OK)
                        {
                            _peerHasRemoteDesc[fromUser] = true;
                            DrainQueuedPeerCandidates(fromUser, groupPc);
                            var answer = groupPc.createAnswer();
                            await groupPc.setLocalDescription(answer);
                            await _signaling.SendAnswerAsync(answer.sdp.ToString(), fromUser);
                            await SendActiveVideoStateToPeerAsync(fromUser);
                        }
                        return;
                    }

                    if (_peerConnection == null) return;

                    // Guard against duplicate renegotiation while media is actively flowing.
                    // If both peers are currently connected, ignore incoming offers unless they
                    // contain a new ice-ufrag (indicating a genuine network reconfiguration).
                    if (_peerConnection.connectionState == RTCPeerConnectionState.connected)
                    {
                        // Any offer that keeps the current ufrag would renegotiate a working call,
                        // so only an ICE restart is let through while connected.
                        if (!IsIceRestartOffer(_lastRemoteOfferSdp, offerSdp))
                        {
                            ScreencastLogger.Info("[ScreencastEngine] Call already connected; ignoring non-restart renegotiation offer to protect active DTLS media transport.");
                            return;
                        }
                        ScreencastLogger.Info("[ScreencastEngine] Call connected and incoming offer has new ice-ufrag -> applying ICE restart offer.");
                    }

                    // Simultaneous offer collision (glare): the initiator keeps its offer unless
                    // its username sorts lower than the remote one.
                    if (_peerConnection.signalingState == RTCSignalingState.have_local_offer && !_hasReceivedRemoteDescription)
                    {
                        string localPeer = string.IsNullOrEmpty(fromUser) ? (_targetUsername ?? "") : fromUser;
                        
                        // A pending local offer with no remote SDP yet means both sides offered.
                        // The initiator ignores the incoming offer when its own lowercase name
                        // sorts at or after the sender's: "zoe" ignores "adam", but "adam"
                        // discards its offer and accepts "zoe". A non-initiator always accepts.
                        if (_isInitiator && string.CompareOrdinal(EffectiveSelfUsername.ToLowerInvariant(), localPeer.ToLowerInvariant()) >= 0)
                        {
                            ScreencastLogger.Info("[ScreencastEngine] Ignoring remote SDP offer while have_local_offer is pending (impolite offerer).");
                            return;
                        }

                        ScreencastLogger.Info("[ScreencastEngine] Polite peer resetting pending local offer to accept incoming SDP offer.");
                        lock (_peerSetupLock)
                        {
                                try
                                {
                                    _peerConnection.close();
                                    _peerConnection.Dispose();
                                }
                                catch { }
                            // A fresh primary connection is built because a pending local offer
                            // cannot simply accept a remote one here. It has no candidate hook, so
                            // its candidates are sent immediately.
                            _peerConnection = CreateConfiguredPeerConnection(localPeer, isPrimary: true, onLocalIceCandidate: null);
                        }
                    }

                    ScreencastLogger.Info("[ScreencastEngine] Applying incoming remote SDP offer...");
                    var remoteSdpInit = new RTCSessionDescriptionInit
                    {
                        type = RTCSdpType.offer,
                        sdp = offerSdp
                    };

                    SetDescriptionResultEnum setResult = _peerConnection.setRemoteDescription(remoteSdpInit);
                    ScreencastLogger.Info($"[ScreencastEngine] setRemoteDescription(offer) result: {setResult}");

                    if (setResult == SetDescriptionResultEnum.OK)
                    {
                        _hasReceivedRemoteDescription = true;
                        // Stored before answering so the next offer is compared against this one's
                        // ufrag.
                        _lastRemoteOfferSdp = offerSdp;

                        var answer = _peerConnection.createAnswer();
                        await _peerConnection.setLocalDescription(answer);
                        await _signaling.SendAnswerAsync(answer.sdp.ToString());

                        // Force keyframe burst for instant recovery
                        if (_isStreaming)
                        {
                            TriggerKeyFrameBurst("ice_restart_answer");
                        }
                    }
                }
                catch (Exception ex) 
                { 
                    ScreencastLogger.Error("[ScreencastEngine] Error handling incoming SDP offer", ex); 
                }
            };

            // When the callee accepts before our offer was answered, the existing local offer is
            // sent again at once instead of waiting for the retry timer.
            _signaling.OnCallAccepted += async () =>
            {
                try
                {
                    if (!_isGroupCall && _peerConnection != null && _signaling != null && !_hasReceivedRemoteDescription && _peerConnection.localDescription != null)
                    {
                        ScreencastLogger.Info("[ScreencastEngine] Remote peer accepted call; dispatching WebRTC SDP offer immediately.");
                        await _signaling.SendOfferAsync(_peerConnection.localDescription.sdp.ToString());
                    }
                }
                catch { }
            };

            // A remote candidate goes straight into the 1:1 connection. In groups it is added only
            // after that peer has a remote description; otherwise it is queued, up to 64 per peer
            // with the rest dropped, until DrainQueuedPeerCandidates applies them.
            _signaling.OnPeerIceCandidateReceived += (fromUser, candidateStr, sdpMid, sdpMLineIndex) =>
            {
                try
                {
                    if (!IsPeerAuthorized(fromUser)) { ScreencastLogger.Warn("[ScreencastEngine] Dropped unauthorized ICE candidate from '" + fromUser + "'."); return; }
                    fromUser = NormalizePeerUsername(fromUser);
                    var iceCandidateInit = new RTCIceCandidateInit
                    {
                        candidate = candidateStr,   
                        sdpMid = sdpMid,
                        sdpMLineIndex = (ushort)(sdpMLineIndex ?? 0)
                    };

                    if (_isGroupCall)
                    {
                        if (string.IsNullOrWhiteSpace(fromUser)) return;
                        if (_extraPeers.TryGetValue(fromUser, out var groupPc)
                            && _peerHasRemoteDesc.TryGetValue(fromUser, out bool hasStableDesc)
                            && hasStableDesc)
                        {
                            groupPc.addIceCandidate(iceCandidateInit);
                            ScreencastLogger.Info("[ScreencastEngine] Added remote ICE candidate from " + fromUser);
                        }
                        else
                        {
                            var queue = _queuedPeerCandidates.GetOrAdd(fromUser, _ => new List<RTCIceCandidateInit>());
                            lock (queue)
                            {
                                if (queue.Count < 64) queue.Add(iceCandidateInit);
                            }
                            ScreencastLogger.Info("[ScreencastEngine] Queued early ICE candidate from " + fromUser + " (remote SDP pending).");
                        }
                    }
                    else
                    {
                        _peerConnection?.addIceCandidate(iceCandidateInit);
                        ScreencastLogger.Info("[ScreencastEngine] Added remote ICE candidate from " + fromUser);
                    }
                }
                catch (Exception ex)
                {
                    ScreencastLogger.Error("[ScreencastEngine] Error adding ICE candidate", ex);
                }
            };

            // Passes an authorised peer's camera or screen on/off to listeners. When video turns
            // on, a keyframe is requested from that peer at 150 ms and again at 800 ms, so the
            // viewer gets a decodable picture even if the first request arrives too early.
            void HandleRemoteVideoToggle(bool active, string? fromUser)
            {
                if (!IsPeerAuthorized(fromUser)) { ScreencastLogger.Warn("[ScreencastEngine] Dropped unauthorized video toggle from '" + fromUser + "'."); return; }
                string peerKey = NormalizePeerUsername(fromUser);
                ScreencastLogger.Info($"[ScreencastEngine] Remote video toggle={active} from {peerKey}");
                OnRemoteVideoStateChanged?.Invoke(active, peerKey);
                if (active && _signaling != null && _signaling.IsConnected)
                {
                    string keyTarget = peerKey;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(150);
                            if (_signaling != null && _signaling.IsConnected)
                            {
                                await _signaling.SendRequestKeyFrameAsync(keyTarget);
                            }
                            await Task.Delay(650);
                            if (_signaling != null && _signaling.IsConnected)
                            {
                                await _signaling.SendRequestKeyFrameAsync(keyTarget);
                            }
                        }
                        catch { }
                    });
                }
            }

            _signaling.OnRemoteScreenShareByPeerToggled += (isSharing, fromUser) =>
                HandleRemoteVideoToggle(isSharing, fromUser);

            _signaling.OnRemoteCameraToggled += (isCamActive, fromUser) =>
                HandleRemoteVideoToggle(isCamActive, fromUser);

            // Adopts the server's spelling of our name so self checks and tie-breaks match what
            // other participants compare.
            _signaling.OnCanonicalSelfUsernameReceived += (selfUser) =>
            {
                if (!string.IsNullOrWhiteSpace(selfUser))
                {
                    _canonicalUsername = selfUser!.Trim();
                }
            };

            // A full roster replaces the authorised set, closes departed peers and creates a
            // connection to each participant, where lower-sorting names offer. If we are already
            // streaming, the video state is announced to the group and a keyframe burst follows.
            _signaling.OnGroupCallRosterReceived += (participants) =>
            {
                SyncGroupRoster(participants, markRosterReceived: true);
                OnGroupParticipantsChanged?.Invoke(participants);
                foreach (string peer in participants)
                {
                    _ = GetOrCreateGroupPeerConnection(peer, initiateOfferIfLower: true);
                }
                if (_isStreaming && _signaling != null && _signaling.IsConnected && participants.Count > 0)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await SendActiveVideoStateToPeerAsync("GROUP");
                            TriggerKeyFrameBurst("group_roster_sync");
                        }
                        catch { }
                    });
                }
            };

            // A full participant list replaces the roster; a single name is merged in. The
            // joiner's connection is then rebuilt unless it is fully connected, and if we are
            // streaming the joiner is told our video state and a keyframe is forced.
            _signaling.OnGroupParticipantJoined += (joinedUser, participants) =>
            {
                if (participants != null && participants.Count > 0) SyncGroupRoster(participants, markRosterReceived: true);
                else if (!string.IsNullOrWhiteSpace(joinedUser)) SyncGroupRoster(new[] { joinedUser! }, markRosterReceived: false);
                OnGroupParticipantsChanged?.Invoke(participants ?? new List<string>());
                _ = Task.Run(async () =>
                {
                    await GetOrCreateGroupPeerConnection(
                        joinedUser!,
                        initiateOfferIfLower: true,
                        forceReconnectIfNotConnected: true);
                    if (_isStreaming && _signaling != null && _signaling.IsConnected && IsPeerAuthorized(joinedUser))
                    {
                        await SendActiveVideoStateToPeerAsync(NormalizePeerUsername(joinedUser));
                        _forceKeyFramePending = true;
                        _vpxEncoder?.ForceKeyFrame();
                    }
                });
            };

            // The leaver is de-authorised and fully torn down before the new list is applied, so a
            // list that still contained the leaver would authorise them again.
            _signaling.OnGroupParticipantLeft += (leftUser, participants) =>
            {
                string normalizedLeft = NormalizePeerUsername(leftUser);
                lock (_peerSetupLock)
                {
                    if (!string.IsNullOrEmpty(normalizedLeft)) _authorizedGroupPeers.Remove(normalizedLeft);
                }
                RemoveAndCloseGroupPeer(normalizedLeft);
                if (participants != null) SyncGroupRoster(participants, markRosterReceived: true);
                OnGroupParticipantsChanged?.Invoke(participants ?? new List<string>());
            };

            _signaling.OnPeerKeyFrameRequested += (fromUser) =>
            {
                if (!IsPeerAuthorized(fromUser)) { ScreencastLogger.Warn("[ScreencastEngine] Dropped unauthorized keyframe request from '" + fromUser + "'."); return; }
                ScreencastLogger.Info("[ScreencastEngine] Remote peer (" + fromUser + ") requested immediate keyframe via signaling.");
                // Zeroing the counter makes the next encoded frame count as one of the first two,
                // which always become keyframes.
                _frameCounter = 0; // Reset so next send triggers immediate keyframe
                TriggerKeyFrameBurst("remote_request_keyframe");
            };

            _signaling.OnCallEnded += () =>
            {
                ScreencastLogger.Info("[ScreencastEngine] Remote party ended call.");
                // Set before Stop so StopAsync skips the group leave message and restart paths
                // return early.
                _endedByRemote = true; // Tells Stop() to skip C2S sends (peer is already gone)
                OnCallEnded?.Invoke();
                Stop();
            };

            // After a signaling reconnect, ICE may be dead — proactively restart to re-negotiate
            _signaling.OnReconnected += () =>
            {
                if (_isDisposed || !_isEngineStarted || _endedByRemote) return;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (_isGroupCall)
                        {
                            foreach (var kvp in _extraPeers)
                            {
                                var p = kvp.Value;
                                var cs = p.iceConnectionState;
                                if (cs == RTCIceConnectionState.disconnected
                                    || cs == RTCIceConnectionState.failed)
                                {
                                    await TriggerIceRestartAsync(kvp.Key, force: true,
                                        reason: "signaling_reconnected")
                                        .ConfigureAwait(false);
                                }
                            }
                            // Re-broadcast the active video state to the group
                            if (_isStreaming) await SendActiveVideoStateToPeerAsync("GROUP")
                                .ConfigureAwait(false);
                        }
                        else if (_peerConnection != null)
                        {
                            var cs = _peerConnection.iceConnectionState;
                            if (cs == RTCIceConnectionState.disconnected
                                || cs == RTCIceConnectionState.failed)
                            {
                                await TriggerIceRestartAsync(null, force: true,
                                    reason: "signaling_reconnected").ConfigureAwait(false);
                            }
                        }
                    }
                    catch { }
                });
            };
        }

        /// <summary>
        /// Monitors OS network change events and triggers signaling reconnect and ICE restart
        /// (supporting Wi-Fi roaming and interface changes).
        /// </summary>
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            if (_isDisposed || !_isEngineStarted || _endedByRemote) return;

            // The new token source is installed before the old one is cancelled, so a racing event
            // always finds a current source to replace.
            var oldCts = _networkChangeDebounceCts;
            var cts = new CancellationTokenSource();
            _networkChangeDebounceCts = cts;

            try { oldCts?.Cancel(); oldCts?.Dispose(); } catch { }

            _ = Task.Run(async () =>
            {
                try
                {
                    // 800 ms debounce — interface up/down counts as one continuous transition.
                    // Stop() cancels this CTS so no restart runs after teardown.
                    await Task.Delay(800, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }

                if (_isDisposed || !_isEngineStarted || _endedByRemote) return;

                ScreencastLogger.Info("[ScreencastEngine] Network change detected -> reconnecting signaling & restarting ICE.");
                try
                {
                    _signaling?.ForceReconnect("network_change");
                    List<RTCIceServer> newServers = await FetchIceServersAsync().ConfigureAwait(false);
                    _cachedIceServers = newServers;

                    if (_isGroupCall)
                    {
                        foreach (string p in _extraPeers.Keys.ToList())
                        {
                            await TriggerIceRestartAsync(p, force: true, reason: "network_change").ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        await TriggerIceRestartAsync(null, force: true, reason: "network_change").ConfigureAwait(false);
                    }
                }
                catch (Exception exNet)
                {
                    ScreencastLogger.Warn($"[ScreencastEngine] Network change ICE recovery warning: {exNet.Message}");
                }
            }, cts.Token);
        }

        /// <summary>
        /// Retrying is allowed only for the active 1:1 caller, on the same connection and signaling
        /// client, for the same restart epoch, while the offer is still unanswered and the
        /// connection is neither connected nor closed.
        /// </summary>
        internal static bool CanRetryRestart(bool activeCaller, bool samePeer, bool sameOffer, RTCSignalingState signalingState, RTCPeerConnectionState connectionState) =>
            activeCaller && samePeer && sameOffer && signalingState == RTCSignalingState.have_local_offer &&
            connectionState != RTCPeerConnectionState.connected && connectionState != RTCPeerConnectionState.closed;

        /// <summary>
        /// Re-sends a pending restart offer and its candidates while CanRetryRestart holds. The
        /// delays are awaited one after another, so resends happen about 3, 9, 18 and 30 s after
        /// the loop starts. A disconnected signaling client is told to reconnect and that round is
        /// skipped.
        /// </summary>
        private async Task RetryPendingRestartAsync(RTCPeerConnection pc, SignalingClient signaling, string offer, long epoch, ConcurrentQueue<RTCIceCandidate> candidates)
        {
            bool Active() => CanRetryRestart(_isInitiator && !_isGroupCall && !_isDisposed && _isEngineStarted && !_endedByRemote, ReferenceEquals(pc, _peerConnection) && ReferenceEquals(signaling, _signaling), Interlocked.Read(ref _restartOfferEpoch) == epoch, pc.signalingState, pc.connectionState);

            foreach (int delay in new[] { 3000, 6000, 9000, 12000 })
            {
                await Task.Delay(delay).ConfigureAwait(false);
                try
                {
                    if (!Active()) break;
                    if (!signaling.IsConnected) { signaling.ForceReconnect("pending_restart"); continue; }
                    await signaling.SendOfferAsync(offer).ConfigureAwait(false);
                    // Candidates are re-sent after each offer because the remote side may have
                    // dropped the earlier ones along with the lost offer.
                    foreach (RTCIceCandidate candidate in candidates.ToArray())
                    {
                        if (!Active()) return;
                        await signaling.SendIceCandidateAsync(candidate.candidate, candidate.sdpMid, candidate.sdpMLineIndex).ConfigureAwait(false);
                    }
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception) { ScreencastLogger.Warn("[ScreencastEngine] ICE offer retry unavailable."); }
            }
        }

        /// <summary>Restarts ICE for the primary peer or a group peer, rebuilding the peer connection when needed.</summary>
        private async Task TriggerIceRestartAsync(string? peerUsername, bool force, string reason)
        {
            if (_isDisposed || !_isEngineStarted || _endedByRemote) return;
            if (!_isGroupCall && !(_isInitiator))
            {
                if (_signaling?.IsConnected == false) _signaling.ForceReconnect(reason);
                return;
            }

            RTCPeerConnection? initialPeer = _peerConnection;
            string restartTarget = string.IsNullOrWhiteSpace(peerUsername) ? "__primary__" : peerUsername.Trim();
            long nowMs = Environment.TickCount64;
            long lastMs = _lastIceRestartTickMs.TryGetValue(restartTarget, out long t) ? t : 0;
            if (!ShouldTriggerIceRestart(lastMs, nowMs, force))
            {
                return; // Debounced
            }

            // The tick is recorded before waiting, so triggers arriving during the wait are
            // debounced too.
            _lastIceRestartTickMs[restartTarget] = nowMs;
            if (_signaling == null) return;
            if (!_signaling.IsConnected)
            {
                _signaling.ForceReconnect(reason);
                // Polls every 100 ms, at most 30 times, until signaling is connected or the call
                // ends.
                for (int waited = 0; waited < 3000 && !_signaling.IsConnected && !_isDisposed && !_endedByRemote; waited += 100)
                    await Task.Delay(100).ConfigureAwait(false);
            }
            if (!_signaling.IsConnected || _isDisposed || !_isEngineStarted || _endedByRemote) return;

            // 1:1: skip when the peer connection was replaced in the meantime, or when it is
            // still ICE-connected and the trigger was not a network change.
            if (!_isGroupCall
                && (!ReferenceEquals(initialPeer, _peerConnection)
                    || (!string.Equals(reason, "network_change", StringComparison.Ordinal)
                        && initialPeer?.iceConnectionState == RTCIceConnectionState.connected)))
            {
                return;
            }

            ScreencastLogger.Info($"[ScreencastEngine] Triggering ICE restart for {restartTarget} (reason={reason}, force={force}).");
            OnStatusChanged?.Invoke("Reconnecting...");

            try
            {
                RTCPeerConnection? targetPc = _isGroupCall
                    ? (_extraPeers.TryGetValue(restartTarget, out var groupPc) ? groupPc : null)
                    : _peerConnection;

                var queuedCandidates = new ConcurrentQueue<RTCIceCandidate>();
                SignalingClient restartSignaling = _signaling;

                // Group peers use generation 0; the primary 1:1 PC gets a new offer epoch.
                long generation = _isGroupCall ? 0 : Interlocked.Increment(ref _restartOfferEpoch);

                // Candidates of the rebuilt primary connection are sent at once and also kept, up
                // to 64, for the retry loop to send again.
                void OnRestartCandidate(RTCIceCandidate candidate)
                {
                    if (_isDisposed || !_isEngineStarted || _endedByRemote || generation != Interlocked.Read(ref _restartOfferEpoch)) return;
                    if (queuedCandidates.Count < 64) queuedCandidates.Enqueue(candidate);
                    if (restartSignaling.IsConnected)
                    {
                        _ = restartSignaling.SendIceCandidateAsync(candidate.candidate, candidate.sdpMid, (int)candidate.sdpMLineIndex);
                    }
                }

                // A closed PC cannot restart ICE; an OS network change also requires a full rebuild
                // so relays and DTLS are set up from the new interface.
                bool shouldReplace = targetPc == null || targetPc.connectionState == RTCPeerConnectionState.closed
                    || string.Equals(reason, "network_change", StringComparison.Ordinal);

                // The old ufrag is captured before restarting so an offer that reuses it can be
                // detected.
                string? oldUfrag = targetPc != null ? ExtractIceUfrag(targetPc.localDescription?.sdp?.ToString()) : null;

                if (shouldReplace)
                {
                    lock (_peerSetupLock)
                    {
                        if (_isGroupCall)
                        {
                            if (_extraPeers.TryRemove(restartTarget, out RTCPeerConnection? removedPc))
                            {
                                try { removedPc.close(); removedPc.Dispose(); } catch { }
                            }
                            targetPc = CreateConfiguredPeerConnection(restartTarget, isPrimary: false, onLocalIceCandidate: null);
                            _extraPeers[restartTarget] = targetPc;
                            _peerHasRemoteDesc[restartTarget] = false;
                        }
                        else
                        {
                            try { _peerConnection?.close(); _peerConnection?.Dispose(); } catch { }
                            _hasReceivedRemoteDescription = false;
                            _lastRemoteOfferSdp = null;
                            targetPc = CreateConfiguredPeerConnection(_targetUsername ?? "Remote", isPrimary: true,
                                onLocalIceCandidate: OnRestartCandidate);
                            _peerConnection = targetPc;
                        }
                    }
                }
                else
                {
                    try
                    {
                        targetPc!.restartIce();
                    }
                    catch (Exception exIce)
                    {
                        // Rebuild the PeerConnection as a fallback so the offer still carries fresh ICE credentials.
                        ScreencastLogger.Warn($"[ScreencastEngine] restartIce fallback rebuild ({exIce.Message})");
                        shouldReplace = true;
                        lock (_peerSetupLock)
                        {
                            if (_isGroupCall)
                            {
                                _extraPeers.TryRemove(restartTarget, out _);
                                try { targetPc!.close(); targetPc.Dispose(); } catch { }
                                targetPc = CreateConfiguredPeerConnection(restartTarget, isPrimary: false, onLocalIceCandidate: null);
                                _extraPeers[restartTarget] = targetPc;
                                _peerHasRemoteDesc[restartTarget] = false;
                            }
                            else
                            {
                                _hasReceivedRemoteDescription = false;
                                _lastRemoteOfferSdp = null;
                                try { targetPc!.close(); targetPc.Dispose(); } catch { }
                                targetPc = CreateConfiguredPeerConnection(_targetUsername ?? "Remote", isPrimary: true,
                                    onLocalIceCandidate: OnRestartCandidate);
                                _peerConnection = targetPc;
                            }
                        }
                    }
                }

                var restartOffer = targetPc!.createOffer();

                // If restartIce still produced the same ufrag, the peer would treat the offer as
                // plain renegotiation and a connected 1:1 peer would ignore it. A rebuild
                // guarantees new credentials.
                if (!shouldReplace && !string.IsNullOrEmpty(oldUfrag) && string.Equals(oldUfrag, ExtractIceUfrag(restartOffer.sdp), StringComparison.Ordinal))
                {
                    ScreencastLogger.Info($"[ScreencastEngine] restartIce() kept existing ufrag ({oldUfrag}); rebuilding PeerConnection to force new ICE credentials.");
                    lock (_peerSetupLock)
                    {
                        if (_isGroupCall)
                        {
                            _extraPeers.TryRemove(restartTarget, out _);
                            try { targetPc.close(); targetPc.Dispose(); } catch { }
                            targetPc = CreateConfiguredPeerConnection(restartTarget, isPrimary: false, onLocalIceCandidate: null);
                            _extraPeers[restartTarget] = targetPc;
                            _peerHasRemoteDesc[restartTarget] = false;
                        }
                        else
                        {
                            _hasReceivedRemoteDescription = false;
                            _lastRemoteOfferSdp = null;
                            try { targetPc.close(); targetPc.Dispose(); } catch { }
                            targetPc = CreateConfiguredPeerConnection(_targetUsername ?? "Remote", isPrimary: true,
                                onLocalIceCandidate: OnRestartCandidate);
                            _peerConnection = targetPc;
                        }
                    }
                    restartOffer = targetPc.createOffer();
                }

                await targetPc.setLocalDescription(restartOffer);
                // Another teardown or a new signaling client may have appeared during
                // setLocalDescription; the offer is then abandoned.
                if (_isDisposed || !_isEngineStarted || _endedByRemote || !ReferenceEquals(restartSignaling, _signaling)) return;

                // 1:1: re-send the offer after 3 s, 6 s, 9 s and 12 s while the restart is still pending.
                if (!_isGroupCall)
                {
                    // The retry loop starts before the first send so it measures from the moment
                    // the offer was set.
                    if (!ReferenceEquals(targetPc, _peerConnection) || generation != Interlocked.Read(ref _restartOfferEpoch)) return;
                    _ = RetryPendingRestartAsync(targetPc, restartSignaling, restartOffer.sdp, generation, queuedCandidates);
                }

                await restartSignaling.SendOfferAsync(restartOffer.sdp, _isGroupCall ? restartTarget : null).ConfigureAwait(false);
                await SendActiveVideoStateToPeerAsync(_isGroupCall ? restartTarget : null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ScreencastLogger.Warn($"[ScreencastEngine] TriggerIceRestartAsync failed for {restartTarget}: {ex.Message}");
            }
        }

        /// <summary>
        /// Prepares the VP8 codec inside a VpxVideoEncoder before the next EncodeVideo call:
        /// recreates the inner codec when the geometry changed, then hands the native codec
        /// context to <paramref name="applyConfig"/> (with a flag telling whether it was freshly created).
        /// Returns true when the context was found and the configuration callback ran.
        /// </summary>
        internal static bool TryPrepareVp8EncoderBeforeEncode(
            VpxVideoEncoder? encoder,
            int width,
            int height,
            uint targetKbps,
            Action<vpxmd.VpxCodecCtx, bool>? applyConfig)
        {
            if (encoder == null || width <= 0 || height <= 0) return false;
            try
            {
                // Locks on the encoder's own private lock when it can be found, so no EncodeVideo
                // call on another thread overlaps the codec swap or configuration. Otherwise the
                // encoder object itself is used.
                lock (s_vpxEncoderLockField?.GetValue(encoder) ?? encoder)
                {
                    var codec = s_vpxVp8EncoderField?.GetValue(encoder) as Vp8Codec;

                    uint previousEncodeWidth = codec != null ? ((s_vp8EncodeWidthField?.GetValue(codec) as uint?) ?? 0u) : 0u;
                    uint previousEncodeHeight = codec != null ? ((s_vp8EncodeHeightField?.GetValue(codec) as uint?) ?? 0u) : 0u;
                    // With no codec yet, or any size change, a new codec is created. For example,
                    // a codec at 1920×1080 facing a 1280×720 frame is disposed and rebuilt at
                    // 1280×720 with the target bitrate.
                    var geometryChanged = codec == null
                        || (int)previousEncodeWidth != width || (int)previousEncodeHeight != height;
                    if (geometryChanged)
                    {
                        if (codec != null)
                        {
                            try { codec.Dispose(); } catch { }
                        }
                        var newCodec = new Vp8Codec();
                        newCodec.InitialiseEncoder((uint)width, (uint)height, targetKbps);
                        s_vpxVp8EncoderField?.SetValue(encoder, newCodec);
                        codec = newCodec;
                    }

                    if (s_vp8EncodeCtxField?.GetValue(codec) is vpxmd.VpxCodecCtx ctx)
                    {
                        applyConfig?.Invoke(ctx, geometryChanged);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ScreencastLogger.Warn($"[ScreencastEngine] Pre-encode VP8 setup fallback: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Applies high-tier VP8 settings only when the geometry or camera/screen mode changed or
        /// ABR asked for a new bitrate. Otherwise it returns true at once. It returns false when
        /// the codec context could not be reached.
        /// </summary>
        private bool EnsureVp8ScreenTuningApplied(int width, int height, bool forWebcam)
        {
            if (_vpxEncoder == null) return false;

            // Re-apply when the geometry or capture mode changed, or a bitrate update is pending.
            bool geometryOrModeChanged = _configuredWidth != width || _configuredHeight != height || _configuredForWebcam != forWebcam;
            if (!geometryOrModeChanged && !_vp8BitrateReconfigPending)
            {
                return true; // Codec already configured with current bitrate tuning
            }

            // Bitrates outside 300–8000 kbps are clamped: an ABR target of 12000 applies as 8000.
            uint targetKbps = (uint)Math.Clamp(_activeTargetBitrateKbps, 300, 8000);

            var ok = TryPrepareVp8EncoderBeforeEncode(_vpxEncoder, width, height, targetKbps, (ctx, initializedNew) =>
            {
                var enc = ctx.config.Enc;
                var maxQ = (uint)Math.Clamp(_activeMaxQuantizer, 16, 56);
                // The maximum keyframe distance is ten times the ABR target fps, clamped to 10–30.
                // At 24 fps libvpx may go 240 frames between its own keyframes, and 60 fps still
                // gives 300.
                var kfMax = (uint)(Math.Clamp(_peerAbr.GetCurrentSummarySnapshot().TargetFps, 10, 30) * 10);
                enc.RcTargetBitrate = targetKbps;
                // Camera frames use a minimum quantizer of 4, screen frames 2.
                enc.RcMinQuantizer = (uint)(forWebcam ? 4 : 2);
                enc.RcMaxQuantizer = maxQ;
                // Encoder threads follow the core count within 4–8: a 2-core machine still gets 4,
                // and a 16-core machine gets 8.
                enc.GThreads = (uint)Math.Clamp(Environment.ProcessorCount, 4, 8);
                enc.RcUndershootPct = 100;
                enc.RcOvershootPct = 15;
                enc.RcBufSz = 1000;
                enc.RcBufInitialSz = 600;
                enc.RcBufOptimalSz = 800;
                enc.KfMaxDist = kfMax;
                var resCfg = vpxmd.vpx_encoder.VpxCodecEncConfigSet(ctx, enc);

                int cpuUsed = 0, screenMode = 0, sharpness = 0;
                // Codec controls are only set on a new codec or a geometry/mode change.
                // Bitrate-only updates skip them because the context keeps earlier controls.
                if (initializedNew || geometryOrModeChanged)
                {
                    // VP8E_SET_CPUUSED = 13
                    cpuUsed = vpx_codec_control_int(ctx.__Instance, 13, -6);
                    // Control 31: screen content mode (off for camera)
                    screenMode = vpx_codec_control_int(ctx.__Instance, 31, forWebcam ? 0 : 2);
                    // Control 16: sharpness (off for camera)
                    sharpness = vpx_codec_control_int(ctx.__Instance, 16, forWebcam ? 0 : 7);
                    // Control 14: auto alt-ref
                    vpx_codec_control_int(ctx.__Instance, 14, 1);
                    // Control 15: noise sensitivity
                    vpx_codec_control_int(ctx.__Instance, 15, 1);
                }

                _configuredWidth = width;
                _configuredHeight = height;
                _configuredForWebcam = forWebcam;
                _vp8BitrateReconfigPending = false;
                ScreencastLogger.Info(
                    $"[ScreencastEngine] Applied VP8 {(forWebcam ? "camera" : "screen")} tuning ({width}x{height}): " +
                    $"resCfg={resCfg}, bitrate={ctx.config.Enc.RcTargetBitrate}kbps, maxQ={ctx.config.Enc.RcMaxQuantizer}, threads={ctx.config.Enc.GThreads}, cpu={cpuUsed}, screenMode={screenMode}, sharp={sharpness}");
            });

            // On failure the pending flag is cleared so the encoder thread does not retry every
            // frame. The caller re-applies after its first encode instead.
            if (!ok) _vp8BitrateReconfigPending = false;

            return ok;
        }

        /// <summary>
        /// Parallel BGRA→I420 converter (BT.601, 2×2 chroma averaging), one row pair per work item.
        /// </summary>
        private static unsafe void ConvertBgraToI420Parallel(byte[] bgra, int width, int height, int srcStride, byte[] i420)
        {
            int ySize = width * height;
            int uvWidth = width >> 1;
            int uOffset = ySize;
            int vOffset = ySize + (ySize >> 2);

            fixed (byte* pSrcPinned = bgra) fixed (byte* pYPinned = i420)
            {
                byte* pSrcBase = pSrcPinned;
                byte* pYBase = pYPinned;
                byte* pUBase = pYPinned + uOffset;
                byte* pVBase = pYPinned + vOffset;

                System.Threading.Tasks.Parallel.For(0, height >> 1, rowPair =>
                {
                    int y = rowPair << 1;
                    int y2 = y + 1;
                    byte* srcRow1 = pSrcBase + (y * srcStride);
                    byte* srcRow2 = pSrcBase + (y2 * srcStride);
                    byte* yRow1 = pYBase + (y * width);
                    byte* yRow2 = pYBase + (y2 * width);
                    byte* uRow = pUBase + (rowPair * uvWidth);
                    byte* vRow = pVBase + (rowPair * uvWidth);

                    for (int x = 0; x < uvWidth; x++)
                    {
                        int xSrc = x << 1;
                        int offSrc1 = xSrc << 2;
                        int offSrc2 = offSrc1 + 4;

                        int r1 = srcRow1[offSrc1 + 2], g1 = srcRow1[offSrc1 + 1], b1 = srcRow1[offSrc1];
                        int r2 = srcRow1[offSrc2 + 2], g2 = srcRow1[offSrc2 + 1], b2 = srcRow1[offSrc2];
                        int r3 = srcRow2[offSrc1 + 2], g3 = srcRow2[offSrc1 + 1], b3 = srcRow2[offSrc1];
                        int r4 = srcRow2[offSrc2 + 2], g4 = srcRow2[offSrc2 + 1], b4 = srcRow2[offSrc2];

                        yRow1[xSrc]     = (byte)(((66 * r1 + 129 * g1 + 25 * b1 + 128) >> 8) + 16);
                        yRow1[xSrc + 1] = (byte)(((66 * r2 + 129 * g2 + 25 * b2 + 128) >> 8) + 16);
                        yRow2[xSrc]     = (byte)(((66 * r3 + 129 * g3 + 25 * b3 + 128) >> 8) + 16);
                        yRow2[xSrc + 1] = (byte)(((66 * r4 + 129 * g4 + 25 * b4 + 128) >> 8) + 16);

                        // UV from the rounded mean of the 2×2 block.
                        int rAvg = (r1 + r2 + r3 + r4 + 2) >> 2;
                        int gAvg = (g1 + g2 + g3 + g4 + 2) >> 2;
                        int bAvg = (b1 + b2 + b3 + b4 + 2) >> 2;
                        uRow[x] = (byte)(((-38 * rAvg - 74 * gAvg + 112 * bAvg + 128) >> 8) + 128);
                        vRow[x] = (byte)(((112 * rAvg - 94 * gAvg - 18 * bAvg + 128) >> 8) + 128);
                    }
                });
            }
        }

        /// <summary>True when no keyframe has been sent within the keep-alive interval.</summary>
        internal static bool ShouldForcePeriodicKeyFrame(long lastKeyFrameTickMs, long nowTickMs, long maxIntervalMs = MaxPeriodicKeyFrameIntervalMs)
        {
            return lastKeyFrameTickMs <= 0 || (nowTickMs - lastKeyFrameTickMs) >= maxIntervalMs;
        }

        /// <summary>
        /// Skips sending an unchanged frame only when the streak is above 2, more than four frames
        /// have been counted, no keyframe is pending or due, and the last send was under a second
        /// ago. A static screen therefore still sends one frame per second.
        /// </summary>
        internal static bool ShouldThrottleStaticFrame(bool resolutionChanged, int frameCount, int staticFrameStreak, bool forceKeyFramePending, bool periodicKeyFrameDue, long elapsedSinceLastFrameMs)
        {
            return !resolutionChanged && frameCount > 4 && !forceKeyFramePending && !periodicKeyFrameDue
                && staticFrameStreak > 2 && elapsedSinceLastFrameMs < 1000;
        }

        /// <summary>
        /// Requests a keyframe now and, unless a burst ran in the last 200 ms, again after 350 ms and 1 s
        /// while streaming.
        /// </summary>
        private void TriggerKeyFrameBurst(string reason)
        {
            _staticFrameStreak = 0;
            _forceKeyFramePending = true;
            try { _vpxEncoder?.ForceKeyFrame(); } catch { }
            long nowTickMs = Environment.TickCount64;
            long lastBurst = Interlocked.Read(ref _lastKeyFrameBurstTickMs);
            if ((nowTickMs - lastBurst) < 200) return;
            Interlocked.Exchange(ref _lastKeyFrameBurstTickMs, nowTickMs);
            ScreencastLogger.Info($"[ScreencastEngine] Triggered keyframe burst ({reason}).");
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(350).ConfigureAwait(false);
                    if (!_isStreaming || _isDisposed) return;
                    _staticFrameStreak = 0;
                    _forceKeyFramePending = true;
                    try { _vpxEncoder?.ForceKeyFrame(); } catch { }

                    await Task.Delay(650).ConfigureAwait(false);
                    if (!_isStreaming || _isDisposed) return;
                    _staticFrameStreak = 0;
                    _forceKeyFramePending = true;
                    try { _vpxEncoder?.ForceKeyFrame(); } catch { }
                }
                catch { }
            });
        }
        
        /// <summary>
        /// The low-tier counterpart of EnsureVp8ScreenTuningApplied. It uses 300–4000 kbps, a
        /// quantizer range of 4 to 24–58, 2–4 threads and a keyframe distance of eight times the
        /// low-tier fps (20 fps gives 160).
        /// </summary>
        private bool EnsureLowTierVp8TuningApplied(int width, int height)
        {
            if (_lowTierVpxEncoder == null) return false;

            // Skip re-applying when neither the resolution nor the bitrate changed.
            bool geometryChanged = _lowTierConfiguredWidth != width || _lowTierConfiguredHeight != height;
            if (!geometryChanged && !_lowTierReconfigPending) return true;

            uint lowKbps = (uint)Math.Clamp(_lowTierTargetBitrateKbps, 300, 4000);
            var ok = TryPrepareVp8EncoderBeforeEncode(_lowTierVpxEncoder, width, height, lowKbps, (ctx, initializedNew) =>
            {
                var enc = ctx.config.Enc;
                enc.RcTargetBitrate = lowKbps;
                enc.RcMinQuantizer = 4;
                enc.RcMaxQuantizer = (uint)Math.Clamp(_lowTierMaxQuantizer, 24, 58);
                enc.GThreads = (uint)Math.Clamp(Environment.ProcessorCount, 2, 4);
                enc.RcUndershootPct = 100;
                enc.RcOvershootPct = 15;
                enc.RcBufSz = 1000;
                enc.RcBufInitialSz = 600;
                enc.RcBufOptimalSz = 800;
                enc.KfMaxDist = (uint)(Math.Clamp(_lowTierTargetFps, 10, 30) * 8);
                vpxmd.vpx_encoder.VpxCodecEncConfigSet(ctx, enc);
                if (geometryChanged || initializedNew)
                {
                    vpx_codec_control_int(ctx.__Instance, 13, -8);
                    vpx_codec_control_int(ctx.__Instance, 31, 2);
                    vpx_codec_control_int(ctx.__Instance, 16, 5);
                }
                _lowTierConfiguredWidth = width;
                _lowTierConfiguredHeight = height;
                _lowTierReconfigPending = false;
            });

            if (!ok) _lowTierReconfigPending = false;

            return ok;
        }

        /// <summary>
        /// Starts the encoder thread if none is alive. The mailbox is reset first so a stop request
        /// left over from an earlier stop does not make the new loop exit immediately.
        /// </summary>
        private void EnsureVideoEncoderThreadStarted()
        {
            lock (_videoThreadLock)
            {
                if (_isDisposed) return;
                if (_videoEncodeThread != null && _videoEncodeThread.IsAlive) return;

                _videoMailbox.ResetForStart();
                var th = new Thread(VideoEncoderLoop)
                {
                    IsBackground = true,
                    Name = "EVTAREL-VideoEncoder"
                };
                Volatile.Write(ref _videoEncodeThread, th);
                th.Start();
            }
        }

        /// <summary>
        /// Signals the loop to stop, then waits up to 1.5 s for it. The wait is skipped when called
        /// on the encoder thread itself, which would otherwise wait on its own exit.
        /// </summary>
        private void StopVideoEncoderThread()
        {
            Thread? th;
            lock (_videoThreadLock)
            {
                _videoMailbox.SignalStop();
                th = _videoEncodeThread;
                _videoEncodeThread = null;
            }

            if (th != null && th.IsAlive && !ReferenceEquals(Thread.CurrentThread, th))
            {
                try { th.Join(1500); } catch { }
            }
        }

        /// <summary>
        /// Runs on a capture thread and only hands the frame to the mailbox, so capture never waits
        /// for encoding. Frames are ignored unless streaming with an encoder and at least one
        /// connection, and a dead encoder thread is restarted.
        /// </summary>
        private void HandleRawFrame(byte[] bgraSample, int width, int height, int stride)
        {
            if (!_isStreaming || _vpxEncoder == null || _isDisposed) return;
            if (_peerConnection == null && _extraPeers.IsEmpty) return;

            var existingThread = Volatile.Read(ref _videoEncodeThread);
            if (existingThread == null || !existingThread.IsAlive)
            {
                EnsureVideoEncoderThreadStarted();
            }

            _ = _videoMailbox.TryPushFrame(bgraSample, width, height, stride);
        }

        /// <summary>
        /// Takes the newest pending frame, waiting up to 250 ms each time, and encodes it. The loop
        /// ends on dispose, on a stop request, or on a timed-out wait after the engine was stopped.
        /// </summary>
        private void VideoEncoderLoop()
        {
            while (!_isDisposed && !_videoMailbox.IsStopRequested)
            {
                if (!_videoMailbox.TryWaitTake(ref _encoderWorkBuffer, out int width, out int height, out int stride, waitTimeoutMs: 250))
                {
                    if (_isDisposed || !_isEngineStarted) break;
                    if (_videoMailbox.IsStopRequested) return;
                    continue;
                }

                if (!_isStreaming || _vpxEncoder == null || _encoderWorkBuffer == null) continue;
                EncodeAndSendFrame(_encoderWorkBuffer, width, height, stride);
            }
        }

        // Single-slot mailbox handing the latest captured frame to the encoder thread;
        // older pending frames are dropped.
        internal sealed class LatestFrameMailbox
        {
            /// <summary>
            /// The mailbox rotates three buffers: the writer's staging buffer, the pending slot and
            /// the encoder's work buffer. Buffers are exchanged, not copied, on both sides, so only
            /// the capture-to-staging copy touches pixels. This lock guards the pending slot and
            /// its dimensions.
            /// </summary>
            private readonly object _lock = new();

            /// <summary>
            /// Owned by whichever thread is staging. It is reused when large enough, and after a
            /// push it becomes the buffer the pending slot held before.
            /// </summary>
            private byte[]? _writeBuffer;
            private byte[]? _pendingBuffer;
            private int _pendingWidth;
            private int _pendingHeight;
            private int _pendingStride;
            private bool _hasPending;
            private volatile bool _stopRequested;

            /// <summary>
            /// 1 while a producer is copying into the staging buffer. A second producer arriving at
            /// the same time returns false instead of sharing that buffer.
            /// </summary>
            private int _isStaging;
            private long _droppedFrames;

            public long DroppedFrames => Interlocked.Read(ref _droppedFrames);
            public bool IsStopRequested => _stopRequested;

            /// <summary>
            /// Clears the stop flag and any pending frame, and wakes any waiter so it re-checks the
            /// state.
            /// </summary>
            public void ResetForStart()
            {
                lock (_lock)
                {
                    _stopRequested = false;
                    _hasPending = false;
                    Monitor.PulseAll(_lock);
                }
            }

            /// <summary>
            /// Drops a pending frame without touching buffers, so the next frame taken comes from
            /// the new source.
            /// </summary>
            public void ClearPending()
            {
                lock (_lock)
                {
                    _hasPending = false;
                }
            }

            /// <summary>
            /// Wakes a waiting encoder so it sees the stop within one check rather than after its
            /// timeout.
            /// </summary>
            public void SignalStop()
            {
                lock (_lock)
                {
                    _stopRequested = true;
                    _hasPending = false;
                    Monitor.PulseAll(_lock);
                }
            }

            /// <summary>
            /// Copies stride×height bytes into the staging buffer and publishes it as the pending
            /// frame, replacing any frame not yet taken. Frames with a stride below width×4 or too
            /// few bytes are rejected. A frame rejected because another push was staging is not
            /// counted as dropped.
            /// </summary>
            public bool TryPushFrame(byte[] bgraSample, int width, int height, int stride)
            {
                if (bgraSample == null || width <= 0 || height <= 0 || stride < width * 4) return false;

                int needed = stride * height;
                if (bgraSample.Length < needed) return false;

                // One staging thread at a time, queue depth remains 1 because the encoder publishes only _pendingBuffer.
                if (Interlocked.CompareExchange(ref _isStaging, 1, 0) != 0) return false;

                try
                {
                    if (_writeBuffer == null || _writeBuffer.Length < needed)
                    {
                        _writeBuffer = new byte[needed];
                    }
                    Buffer.BlockCopy(bgraSample, 0, _writeBuffer, 0, needed);

                    lock (_lock)
                    {
                        if (_stopRequested) return false;
                        // Only a frame overwritten before the encoder took it counts as dropped.
                        if (_hasPending) Interlocked.Increment(ref _droppedFrames);
                        // The staging buffer and the pending buffer swap places, so the frame that
                        // was not taken is recycled as the next staging buffer.
                        var oldPending = _pendingBuffer;
                        var readyForEncode = _writeBuffer;
                        _writeBuffer = oldPending;
                        _pendingBuffer = readyForEncode;
                        _pendingWidth = width;
                        _pendingHeight = height;
                        _pendingStride = stride;
                        _hasPending = true;
                        Monitor.Pulse(_lock);
                        return true;
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _isStaging, 0);
                }
            }

            /// <summary>
            /// Waits up to the timeout for a frame, then swaps the caller's work buffer into the
            /// pending slot and hands over the pending buffer. For example, with work W and pending
            /// P, the caller leaves holding P while W becomes the slot the next push recycles.
            /// Returns false on stop, timeout or an empty slot.
            /// </summary>
            public bool TryWaitTake(ref byte[]? workBuffer, out int width, out int height, out int stride, int waitTimeoutMs = 250)
            {
                width = 0; height = 0; stride = 0;
                lock (_lock)
                {
                    if (!_hasPending && !_stopRequested)
                        Monitor.Wait(_lock, waitTimeoutMs);

                    if (_stopRequested || !_hasPending || _pendingBuffer == null) return false;

                    var oldWork = workBuffer;
                    var readyForEncode = _pendingBuffer;
                    _pendingBuffer = oldWork;
                    workBuffer = readyForEncode;
                    width = _pendingWidth;
                    height = _pendingHeight;
                    stride = _pendingStride;
                    _hasPending = false;
                    return workBuffer != null;
                }
            }
        }

        /// <summary>
        /// Encodes one frame on the encoder thread. It composites PiP and annotations in place,
        /// skips unchanged frames via the static test, converts changed frames to I420, applies
        /// tuning and keyframe rules, encodes once for all high-tier peers, and then optionally
        /// encodes a throttled low-tier stream. Exceptions drop the frame silently.
        /// </summary>
        private void EncodeAndSendFrame(byte[] frameBgra, int width, int height, int stride)
        {
            if (!_isStreaming || _vpxEncoder == null) return;
            if (_peerConnection == null && _extraPeers.IsEmpty) return;

            try
            {
                if (_resetEncoderStatePending)
                {
                    _resetEncoderStatePending = false;
                    _prevBgraWidth = 0;
                    _prevBgraHeight = 0;
                    _prevBgraStride = 0;
                    _staticFrameStreak = 0;
                }

                // For example, 1920×1080 needs 3,110,400 I420 bytes. The frame must hold
                // stride×height BGRA bytes or it is dropped.
                int neededI420 = (width * height) * 3 / 2;
                int neededBgra = stride * height;
                if (frameBgra.Length < neededBgra) return;

                // Only allocate when the I420 buffer size does not match.
                if (_i420Buffer == null || _i420Buffer.Length != neededI420)
                    _i420Buffer = new byte[neededI420];

                long nowTickMs = Environment.TickCount64;

                // Picture-in-Picture composite onto the same BGRA frame. The latest camera frame is
                // copied to a scratch buffer under the lock so the webcam thread can keep writing.
                if (_isWebcamPipActive && !_isWebcamActive)
                {
                    int pipWidth; int pipHeight; int pipNeeded;
                    lock (_pipFrameLock)
                    {
                        pipWidth = 0; pipHeight = 0; pipNeeded = 0;
                        if (_latestPipBgra != null && _latestPipWidth > 0 && _latestPipHeight > 0)
                        {
                            pipWidth = _latestPipWidth; pipHeight = _latestPipHeight;
                            pipNeeded = pipWidth * pipHeight * 4;
                            if (_pipEncodeScratch == null || _pipEncodeScratch.Length < pipNeeded)
                                _pipEncodeScratch = new byte[pipNeeded];
                            Buffer.BlockCopy(_latestPipBgra, 0, _pipEncodeScratch, 0, pipNeeded);
                        }
                    }

                    if (pipNeeded > 0 && _pipEncodeScratch != null)
                    {
                        WebcamPipCompositor.CompositePipInPlace(
                            frameBgra, width, height, stride,
                            _pipEncodeScratch, pipWidth, pipHeight,
                            _webcamPipCorner);
                    }
                }

                // Annotations are drawn before the static test, so a new pen stroke makes the
                // frame differ and get sent.
                AnnotationFrameCompositor.CompositeInPlace(frameBgra, width, height, stride, AnnotationModel, nowTickMs);

                int currentFrameIdx = Interlocked.Increment(ref _frameCounter);

                bool resolutionChanged = _configuredWidth != width || _configuredHeight != height;

                bool prevFrameAllocated = _prevBgraBuffer != null && _prevBgraBuffer.Length >= neededBgra;
                bool shapeMatches = prevFrameAllocated && _prevBgraWidth == width && _prevBgraHeight == height && _prevBgraStride == stride;
                bool periodicKeyFrameDue = ShouldForcePeriodicKeyFrame(Interlocked.Read(ref _lastKeyFrameSentTickMs), nowTickMs);

                // Compares full BGRA buffers byte by byte, but only after the first four frames
                // and only when size and stride match the previous frame, so each new source
                // always encodes its opening frames.
                bool isStaticFrame = !resolutionChanged
                    && shapeMatches
                    && currentFrameIdx > 4
                    && System.MemoryExtensions.SequenceEqual<byte>(
                        frameBgra.AsSpan(0, neededBgra),
                        _prevBgraBuffer!.AsSpan(0, neededBgra));

                if (!isStaticFrame)
                {
                    _staticFrameStreak = 0;
                    ConvertBgraToI420Parallel(frameBgra, width, height, stride, _i420Buffer!);

                    // The new frame becomes the comparison reference and the old reference becomes
                    // the work buffer the mailbox receives back, which avoids copying a full frame
                    // every time.
                    _encoderWorkBuffer = _prevBgraBuffer;
                    _prevBgraBuffer = frameBgra;
                    _prevBgraWidth = width;
                    _prevBgraHeight = height;
                    _prevBgraStride = stride;
                }
                else
                {
                    // An unchanged frame reuses the I420 data from the last changed frame, which
                    // is identical, so it can still be encoded as a keep-alive or keyframe.
                    _staticFrameStreak++;
                    if (ShouldThrottleStaticFrame(resolutionChanged, currentFrameIdx, _staticFrameStreak, _forceKeyFramePending, periodicKeyFrameDue, nowTickMs - _lastFrameSentTickMs))
                    {
                        return;
                    }
                }

                // Stamp this frame's capture mode BEFORE the keyframe force block
                bool forWebcam = _isWebcamActive && !_isWebcamPipActive;

                bool resolutionChangedSinceApply = _configuredWidth != width || _configuredHeight != height || _configuredForWebcam != forWebcam;
                bool applyVp8TuningOk = EnsureVp8ScreenTuningApplied(width, height, forWebcam);

                if (resolutionChangedSinceApply)
                {
                    _forceKeyFramePending = true;
                }

                // The first two frames after any counter reset, a pending request or a periodic
                // due all force a keyframe and restart the periodic timer.
                if (currentFrameIdx <= 2 || _forceKeyFramePending || periodicKeyFrameDue)
                {
                    _forceKeyFramePending = false;
                    Interlocked.Exchange(ref _lastKeyFrameSentTickMs, nowTickMs);
                    _vpxEncoder.ForceKeyFrame();
                }

                _lastFrameSentTickMs = nowTickMs;
                var encoded = _vpxEncoder.EncodeVideo(width, height, _i420Buffer, VideoPixelFormatsEnum.I420, VideoCodecsEnum.VP8);

                // If tuning could not be applied before the first encode (the codec is created by
                // that encode), apply it now and re-encode a keyframe after a geometry change.
                if (!applyVp8TuningOk)
                {
                    if (resolutionChangedSinceApply || _vp8BitrateReconfigPending)
                    {
                        EnsureVp8ScreenTuningApplied(width, height, forWebcam);
                        if (resolutionChangedSinceApply)
                        {
                            Interlocked.Exchange(ref _lastKeyFrameSentTickMs, nowTickMs);
                            _vpxEncoder.ForceKeyFrame();
                            encoded = _vpxEncoder.EncodeVideo(width, height, _i420Buffer, VideoPixelFormatsEnum.I420, VideoCodecsEnum.VP8);
                        }
                    }
                }

                // --- Path 1. Main stream for high-tier peers (always runs) ---
                // Snapshot the low-tier peer set once per frame.
                HashSet<string>? lowTierSetSnapshot = null;
                if (_lowTierActive && _extraPeers.Count > 0)
                {
                    lock (_lowTierSetLock)
                    {
                        if (_lowTierPeerSet.Count > 0)
                        {
                            lowTierSetSnapshot = new(_lowTierPeerSet, StringComparer.OrdinalIgnoreCase);
                        }
                    }
                }

                if (encoded != null && encoded.Length > 0)
                {
                    // The primary connection is sent to in every state except failed or closed, so
                    // frames can already flow while it is connecting.
                    if (_peerConnection != null && _peerConnection.connectionState != RTCPeerConnectionState.failed && _peerConnection.connectionState != RTCPeerConnectionState.closed)
                    {
                        _peerConnection.SendVideo(_rtpTimestampDuration, encoded);
                    }

                    // Low-tier peers are skipped here and receive the second stream below. Mesh
                    // peers must be fully connected to get frames.
                    foreach (var extraPeer in _extraPeers)
                    {
                        if (lowTierSetSnapshot != null && lowTierSetSnapshot.Contains(extraPeer.Key))
                        {
                            continue;
                        }

                        var extraPc = extraPeer.Value;
                        if (extraPc.connectionState == RTCPeerConnectionState.connected)
                        {
                            extraPc.SendVideo(_rtpTimestampDuration, encoded);
                        }
                    }
                }

                // --- Path 2. Separate encoder pass for low-tier peers (group mode with split ABR) ---
                // The low-tier encoder is created lazily.
                if (lowTierSetSnapshot != null && lowTierSetSnapshot.Count > 0)
                {
                    // The low tier encodes at its own rate, so with a 15 fps target and 30 fps
                    // capture roughly every other frame is encoded for it.
                    if (PeerAbrCoordinator.ShouldSendLowTierFrame(_lastLowTierFrameSentTickMs, nowTickMs, _lowTierTargetFps))
                    {
                        _lastLowTierFrameSentTickMs = nowTickMs;
                        try
                        {
                            if (_lowTierVpxEncoder == null)
                            {
                                _lowTierVpxEncoder = new VpxVideoEncoder { TargetKbps = (uint)_lowTierTargetBitrateKbps };
                                _lowTierConfiguredWidth = 0;
                                _lowTierConfiguredHeight = 0;
                                _lowTierReconfigPending = true;
                                _lowTierVpxEncoder.ForceKeyFrame();
                            }

                            bool lowResChanged = _lowTierConfiguredWidth != width || _lowTierConfiguredHeight != height;
                            bool lowTierTunedOk = EnsureLowTierVp8TuningApplied(width, height);
                            if (lowResChanged) _lowTierVpxEncoder.ForceKeyFrame();

                            var encodedLow = _lowTierVpxEncoder.EncodeVideo(width, height, _i420Buffer, VideoPixelFormatsEnum.I420, VideoCodecsEnum.VP8);

                            // Same apply-and-re-encode retry on the low tier.
                            if (!lowTierTunedOk)
                            {
                                if (_lowTierConfiguredWidth != width || _lowTierConfiguredHeight != height || _lowTierReconfigPending)
                                {
                                    EnsureLowTierVp8TuningApplied(width, height);
                                    if (_lowTierConfiguredWidth == width && _lowTierConfiguredHeight == height && !_lowTierReconfigPending)
                                    {
                                        _lowTierVpxEncoder.ForceKeyFrame();
                                        encodedLow = _lowTierVpxEncoder.EncodeVideo(width, height, _i420Buffer, VideoPixelFormatsEnum.I420, VideoCodecsEnum.VP8);
                                    }
                                }
                            }

                            if (encodedLow != null && encodedLow.Length > 0)
                            {
                                // The low tier stamps a duration from its fps, clamped to 5–30, so
                                // 15 fps gives 6000 ticks per frame.
                                uint lowFrameDuration = (uint)(90000 / Math.Clamp(_lowTierTargetFps, 5, 30));
                                foreach (var lowPeerKey in lowTierSetSnapshot)
                                {
                                    if (_extraPeers.TryGetValue(lowPeerKey, out RTCPeerConnection? lowPC))
                                    {
                                        if (lowPC.connectionState == RTCPeerConnectionState.connected)
                                        {
                                            lowPC.SendVideo(lowFrameDuration, encodedLow);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ScreencastLogger.Warn($"[ScreencastEngine] Low-tier encoder fallback: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // No low-tier peers right now — tear down the second encoder so we don't
                    // waste CPU encoding a stream no one is using.
                    if (_lowTierVpxEncoder != null)
                    {
                        try { _lowTierVpxEncoder.Dispose(); } catch { }
                        _lowTierVpxEncoder = null;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tears the engine down in order: flags and network monitoring, recording, camera modes,
        /// audio, screen capture and the encoder thread. Peers are then notified over signaling
        /// before it closes, and finally connections, decoders and encoders are released. Each step
        /// has its own try/catch so one failure cannot skip the rest. It returns immediately when
        /// nothing was ever started.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isEngineStarted && !_isStreaming && _peerConnection == null && _extraPeers.IsEmpty && _capturer == null && _audioBridge == null) return;
            // Captured before the flags are cleared, because IsScreenShareActive turns false as
            // soon as streaming stops.
            bool screenShareWasActiveForStopNotification = _capturer != null && _isStreaming;
            _isStreaming = false;
            _isEngineStarted = false;
            // Unsubscribing and cancelling the debounce first means no network-change restart can
            // start after teardown begins.
            if (_networkSubscribed) { NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged; _networkSubscribed = false; }
            try { _networkChangeDebounceCts?.Cancel(); _networkChangeDebounceCts?.Dispose(); } catch { }
            _networkChangeDebounceCts = null;

            OnStatusChanged?.Invoke("Stopping...");
            ScreencastLogger.Info("[ScreencastEngine] Stopping screencast and audio engine...");
            // Any recording in progress is stopped first, so its artifact includes audio up to
            // this point.
            try { StopMeetingRecording(); } catch { }

            try { await StopWebcamPipAsync().ConfigureAwait(false); } catch { }
            try { await StopWebcamAsync(notifySignaling: true).ConfigureAwait(false); } catch { }

            try
            {
                _audioBridge?.Stop();
                _audioBridge?.Dispose();
                _audioBridge = null;
            }
            catch (Exception ex) { ScreencastLogger.Warn($"[ScreencastEngine] Error stopping audio bridge: {ex.Message}"); }

            try
            {
                _capturer?.Stop();
                _capturer?.Dispose();
                _capturer = null;
            }
            catch (Exception exCap) { ScreencastLogger.Warn($"[ScreencastEngine] Error stopping capturer: {exCap.Message}"); }

            // The encoder thread is stopped before connections are closed, so no frame is sent
            // into a disposed connection.
            try { StopVideoEncoderThread(); } catch (Exception exEnc) { ScreencastLogger.Warn($"[ScreencastEngine] Error stopping video encoder thread: {exEnc.Message}"); }

            // Inform server and peer BEFORE closing signaling; only when WE end the call
            try
            {
                if (_signaling != null && _signaling.IsConnected)
                {
                    if (screenShareWasActiveForStopNotification)
                    {
                        ScreencastLogger.Info("[ScreencastEngine] Sending screen_share_toggle: false to peer...");
                        await _signaling.SendScreenShareToggleAsync(false, _isGroupCall ? "GROUP" : null).ConfigureAwait(false);
                        // The short delays give the server time to relay each message before the
                        // socket is disposed.
                        await Task.Delay(120).ConfigureAwait(false);
                    }
                    if (_isGroupCall && !_endedByRemote)
                    {
                        // Group mesh ends via group_call_leave.
                        string leaveReason = _isInitiator ? "end_group" : "hangup";
                        ScreencastLogger.Info($"[ScreencastEngine] Sending group_call_leave (reason={leaveReason}) to server...");
                        await _signaling.SendGroupCallLeaveAsync(leaveReason).ConfigureAwait(false);
                    await Task.Delay(120).ConfigureAwait(false);
                    }
                    else if (!_isGroupCall && !_endedByRemote)
                    {
                        // A one-to-one call ends via end_call.
                        ScreencastLogger.Info("[ScreencastEngine] Sending end_call to peer...");
                        await _signaling.SendEndCallAsync().ConfigureAwait(false);
                        await Task.Delay(120).ConfigureAwait(false);
                    }
                    _signaling.Dispose();
                    _signaling = null;
                }
                else
                {
                    _signaling?.Dispose();
                    _signaling = null;
                }
            }
            catch (Exception exSig) { ScreencastLogger.Warn($"[ScreencastEngine] Error stopping signaling: {exSig.Message}"); }

            try
            {
                _peerConnection?.close();
                _peerConnection?.Dispose();
                _peerConnection = null;
            }
            catch (Exception exPc) { ScreencastLogger.Warn($"[ScreencastEngine] Error closing peer connection: {exPc.Message}"); }

            foreach (var extraPeer in _extraPeers)
            {
                try { extraPeer.Value.close(); extraPeer.Value.Dispose(); } catch { }
            }
            _extraPeers.Clear();
            _peerHasRemoteDesc.Clear();
            _peerAudioFormat.Clear();
            _queuedPeerCandidates.Clear();

            // Decoders are disposed under their own locks so an RTP thread mid-decode completes
            // before the native state is freed.
            foreach (var decoderPair in _peerAudioDecoders)
            {
                lock (decoderPair.Value.SyncRoot)
                {
                    try { decoderPair.Value.Encoder.Dispose(); } catch { }
                }
            }
            _peerAudioDecoders.Clear();

            foreach (var videoPair in _peerVideoDecoders)
            {
                lock (videoPair.Value.SyncRoot)
                {
                    try { videoPair.Value.Decoder.Dispose(); } catch { }
                }
            }
            _peerVideoDecoders.Clear();

            try
            {
                _vpxEncoder?.Dispose();
                _vpxEncoder = null;
                _lowTierVpxEncoder?.Dispose();
                _lowTierVpxEncoder = null;
            }
            catch { }

            try { _audioEncoder?.Dispose(); } catch { }
            _audioEncoder = null;

            OnStreamStopped?.Invoke();
            OnStatusChanged?.Invoke("Stopped");
            ScreencastLogger.Info("[ScreencastEngine] Screencast engine fully stopped.");
        }

        /// <summary>
        /// A blocking wrapper around StopAsync that waits at most 2.5 s. Where a
        /// SynchronizationContext exists, StopAsync runs on the thread pool so none of its
        /// continuations needs the thread blocked here. After the timeout, teardown keeps running
        /// in the background, and exceptions are swallowed.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (SynchronizationContext.Current != null)
                {
                    Task.Run(StopAsync).Wait(2500);
                }
                else
                {
                    StopAsync().Wait(2500);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks the engine disposed before stopping, so the encoder loop, callbacks and retry
        /// paths see the flag and quit instead of restarting work during teardown. Later calls do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            Stop();
        }
    }
}
