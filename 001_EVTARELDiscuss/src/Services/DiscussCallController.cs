/*
 * Voice/video calls and screen sharing of Discuss (DiscussSession.Calls). Signalling of who calls
 * whom runs over the realtime GLOBAL_CALLS channel (call_request / call_ringing / call_accept /
 * call_discard, group_call_start / group_call_join); the media itself is the EVTAREL.Screencast
 * helper beside the Discuss exe, started with the arguments its App parses (--call-id, --token-stdin
 * with the token as the first stdin line, --server, --username, --target, --initiator, --audio-only
 * or --webcam, --group, --picker, the project/task and audio-device options) and driven afterwards
 * through its per-call pipe \\.\pipe\EVTAREL_Screencast_IPC_<call id> with one command line each
 * (MUTE:1/0, STOP_CALL, SET_AUDIO_IN/OUT, SET_CAMERA, TOGGLE_WEBCAM, SHOW_VIEWER, SHOW_PICKER).
 * Screencast tells its peer of a hang-up over the call's signalling; the other Discuss hears of it
 * through the call_discard this side sends.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Keeps at most one running call (_active) and at most one ringing incoming call (_pending), both
/// guarded by _sync. Public methods and realtime events move calls between these states, and every
/// event is raised outside the lock. The Screencast helper does the media. This class launches the
/// helper, writes to its pipe and watches it exit, while the realtime or HTTP discard tells the
/// peer.
/// </summary>
public sealed class DiscussCallController : IDisposable
{
    /// <summary>
    /// Used by OnIncoming: an incoming ring not accepted or declined within 45 seconds is cleared,
    /// and a one-to-one caller is sent "missed".
    /// </summary>
    private static readonly TimeSpan RingTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Mutable record of the one running call. Helper is assigned only after a successful launch
    /// and is compared by reference in OnHelperExited.
    /// </summary>
    private sealed class ActiveCall
    {
        /// <summary>
        /// Defaults to empty strings so status text and helper arguments never receive null.
        /// </summary>
        public string CallId = string.Empty, RemoteUsername = string.Empty, ProjectFile = string.Empty, TaskId = string.Empty, TaskName = string.Empty, Wbs = string.Empty;
        /// <summary>
        /// IsConnected stays false until MarkConnected; for a one-to-one caller that is the
        /// call_accept event, for everyone else it is right after launch.
        /// </summary>
        public bool IsVideo, IsGroup, IsMuted, IsCameraOn, IsConnected;
        public DateTime ConnectedAtUtc;
        public Process? Helper;
    }

    private readonly DiscussAuthService _auth;
    private readonly DiscussApiClient _api;
    private readonly DiscussRealtimeService _realtime;
    /// <summary>
    /// Predicate that gates group calls and incoming rings by project file; the host supplies it.
    /// </summary>
    private readonly Func<string?, bool> _isAuthorizedProject;
    /// <summary>
    /// Guards _active and _pending; handlers are invoked only after the lock is released.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Created stopped; MarkConnected starts it at one-second ticks, and TakeActive, EndFromRemote
    /// and OnHelperExited stop it.
    /// </summary>
    private readonly Timer _durationTimer;
    private ActiveCall? _active;
    /// <summary>
    /// Set only by OnIncoming; cleared by accept, decline, ring timeout, a matching remote event or
    /// teardown.
    /// </summary>
    private IncomingCallState? _pending;
    /// <summary>
    /// Swapped out atomically in CancelRingTimeout so each source is cancelled and disposed once.
    /// </summary>
    private CancellationTokenSource? _ringTimeoutCts;
    /// <summary>
    /// Checked by OnCallEvent so events arriving during or after Dispose are ignored.
    /// </summary>
    private bool _disposed;

    /// <summary>Where the Screencast helper is started from (tests point it elsewhere).</summary>
    internal string HelperExePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "EVTAREL.Screencast.exe");

    /// <summary>
    /// Carries the new ringing call, or null when ringing ends for any reason.
    /// </summary>
    public event EventHandler<IncomingCallState?>? IncomingCallChanged;
    public event EventHandler<ActiveCallStatus>? ActiveCallServiceChanged;
    /// <summary>
    /// Carries the elapsed time as formatted by FormatDuration, raised on the timer's thread-pool
    /// thread.
    /// </summary>
    public event EventHandler<string>? ActiveCallDurationTick;

    public DiscussCallController(DiscussAuthService auth, DiscussApiClient api, DiscussRealtimeService realtime, Func<string?, bool> isAuthorizedProject)
    {
        _auth = auth;
        _api = api;
        _realtime = realtime;
        _isAuthorizedProject = isAuthorizedProject;
        _durationTimer = new Timer(_ => OnDurationTick(), null, Timeout.Infinite, Timeout.Infinite);
        // Removed again in Dispose.
        _realtime.CallEventReceived += OnCallEvent;
    }

    public bool HasActiveCall { get { lock (_sync) return _active != null; } }
    public IncomingCallState? PendingIncomingCall { get { lock (_sync) return _pending; } }
    public string? SelectedCameraDeviceId { get; private set; }
    public string? SelectedCameraDeviceName { get; private set; }

    /// <summary>Call ids the helper and the pipe accept: 1–128 of A–Z, a–z, 0–9, '_' and '-'.</summary>
    public static bool IsSafeCallId(string? callId)
    {
        // Trims first, so " call_1 " passes. "a b" fails on the space, and a 129-character id
        // fails on length.
        var id = callId?.Trim();
        return !string.IsNullOrEmpty(id) && id.Length <= 128 && id.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '-');
    }

    /// <summary>Same mapping as Screencast's App.GetPipeName.</summary>
    internal static string GetPipeName(string callId)
    {
        // Blank input maps to "default". Otherwise each character outside the allowed set becomes
        // '_', so "a.b" gives "EVTAREL_Screencast_IPC_a_b", and the name part stops at 96
        // characters.
        var trimmed = string.IsNullOrWhiteSpace(callId) ? "default" : callId.Trim();
        var sb = new StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            sb.Append(ch is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '-' ? ch : '_');
            if (sb.Length >= 96) break;
        }
        return "EVTAREL_Screencast_IPC_" + (sb.Length > 0 ? sb.ToString() : "default");
    }

    public ActiveCallStatus GetCurrentStatus()
    {
        lock (_sync)
        {
            var a = _active;
            // With no call, the status has its default values.
            if (a == null) return new ActiveCallStatus();
            // Title falls back to "Group Call" for an unnamed group. Subtitle is "[1.2] Design"
            // for Wbs "1.2" and task "Design", but just the task name when Wbs is blank or "DM".
            // StateLabel shows the elapsed time once connected.
            return new ActiveCallStatus
            {
                HasCall = true,
                IsVideo = a.IsVideo,
                IsGroupCall = a.IsGroup,
                IsMuted = a.IsMuted,
                IsCameraOn = a.IsCameraOn,
                CallId = a.CallId,
                Title = a.IsGroup ? (string.IsNullOrWhiteSpace(a.TaskName) ? "Group Call" : a.TaskName) : a.RemoteUsername,
                Subtitle = string.IsNullOrWhiteSpace(a.Wbs) || a.Wbs == "DM" ? a.TaskName : $"[{a.Wbs}] {a.TaskName}",
                RemoteUsername = a.RemoteUsername,
                ProjectFile = a.ProjectFile,
                TaskId = a.TaskId,
                StateLabel = a.IsConnected ? FormatDuration(DateTime.UtcNow - a.ConnectedAtUtc) : a.IsGroup ? "Joining…" : "Calling…"
            };
        }
    }

    /// <summary>Rings one person (call_request) and starts the helper as the caller's host.</summary>
    public async Task StartOneToOneCallAsync(string peerUsername, string projectFile, string taskId, string taskName, string wbs, bool isVideo)
    {
        // Normalizes " @alice " to "alice", and refuses a blank peer, calling oneself
        // (case-insensitive) or a second call.
        var peer = (peerUsername ?? string.Empty).Trim().TrimStart('@');
        if (peer.Length == 0 || string.Equals(peer, _auth.Username, StringComparison.OrdinalIgnoreCase) || HasActiveCall) return;
        var call = new ActiveCall
        {
            CallId = "call_" + Guid.NewGuid().ToString("N"), RemoteUsername = peer, ProjectFile = projectFile ?? string.Empty,
            TaskId = taskId ?? string.Empty, TaskName = taskName ?? string.Empty, Wbs = wbs ?? string.Empty, IsVideo = isVideo, IsCameraOn = isVideo
        };
        // The request goes out before the helper starts; StartCall then leaves this caller
        // unconnected until call_accept arrives.
        await _realtime.SendCallRequestAsync(call.CallId, peer, call.ProjectFile, call.TaskId, call.TaskName, call.Wbs, isVideo).ConfigureAwait(false);
        StartCall(call, initiator: true);
    }

    /// <summary>Starts a group call (no id: a new one, ringing the invitees) or joins a running one.</summary>
    public async Task StartOrJoinGroupCallAsync(string? callId, string? projectFile, string? taskId, string? taskName, string? wbs, bool isVideo, IReadOnlyList<string>? invitees)
    {
        // Group calls need an authorized project, and a given id must pass IsSafeCallId or nothing
        // happens.
        if (HasActiveCall || !_isAuthorizedProject(projectFile)) return;
        bool join = !string.IsNullOrWhiteSpace(callId);
        if (join && !IsSafeCallId(callId)) return;
        var call = new ActiveCall
        {
            CallId = join ? callId!.Trim() : "group_" + Guid.NewGuid().ToString("N"), ProjectFile = projectFile ?? string.Empty,
            TaskId = taskId ?? string.Empty, TaskName = taskName ?? string.Empty, Wbs = wbs ?? string.Empty, IsVideo = isVideo, IsCameraOn = isVideo, IsGroup = true
        };
        if (join) await _realtime.SendGroupCallJoinAsync(call.CallId, call.ProjectFile, call.TaskId, call.TaskName, call.Wbs, isVideo).ConfigureAwait(false);
        else await _realtime.SendGroupCallStartAsync(call.CallId, call.ProjectFile, call.TaskId, call.TaskName, call.Wbs, isVideo, invitees).ConfigureAwait(false);
        // Only the one who starts a new group call launches as initiator; joiners do not.
        StartCall(call, initiator: !join);
    }

    public async Task AcceptIncomingCallAsync()
    {
        IncomingCallState? inc;
        lock (_sync)
        {
            // The pending call is taken only when no call runs; otherwise it stays ringing.
            inc = _pending;
            if (inc == null || _active != null) return;
            _pending = null;
        }
        // Cancelling first keeps the timeout continuation from sending "missed" for an accepted
        // call.
        CancelRingTimeout();
        IncomingCallChanged?.Invoke(this, null);
        var call = new ActiveCall
        {
            CallId = inc.CallId, RemoteUsername = inc.CallerUsername, ProjectFile = inc.ProjectFile, TaskId = inc.TaskId,
            TaskName = inc.TaskName, Wbs = inc.Wbs, IsVideo = inc.IsVideo, IsCameraOn = inc.IsVideo, IsGroup = inc.IsGroupCall
        };
        // Group invitations are answered by joining; one-to-one rings by call_accept to the
        // caller.
        if (inc.IsGroupCall) await _realtime.SendGroupCallJoinAsync(inc.CallId, inc.ProjectFile, inc.TaskId, inc.TaskName, inc.Wbs, inc.IsVideo).ConfigureAwait(false);
        else await _realtime.SendCallAcceptAsync(inc.CallId, inc.CallerUsername).ConfigureAwait(false);
        // As non-initiator, StartCall marks the call connected at once.
        StartCall(call, initiator: false);
    }

    public async Task DeclineIncomingCallAsync()
    {
        IncomingCallState? inc;
        lock (_sync)
        {
            inc = _pending;
            // Cleared even when it is null, so a decline with nothing pending does nothing
            // further.
            _pending = null;
        }
        if (inc == null) return;
        CancelRingTimeout();
        IncomingCallChanged?.Invoke(this, null);
        // Group invitations are dropped silently; only a one-to-one caller is told "declined".
        if (!inc.IsGroupCall) await DiscardAsync(inc.CallId, inc.CallerUsername, "declined", inc.ProjectFile, inc.TaskId, inc.IsVideo).ConfigureAwait(false);
    }

    /// <summary>Stops the helper and, for a one-to-one call, tells the other side (reason "hangup" by default).</summary>
    public async Task EndActiveCallAsync(string reason = "hangup")
    {
        // Clearing _active before STOP_CALL makes the helper's exit a no-op in OnHelperExited, so
        // the peer gets only this one discard.
        var call = TakeActive();
        if (call == null) return;
        SendPipeCommand(call.CallId, "STOP_CALL");
        // Group calls send no discard; only the local helper is stopped.
        if (!call.IsGroup) await DiscardAsync(call.CallId, call.RemoteUsername, string.IsNullOrWhiteSpace(reason) ? "hangup" : reason, call.ProjectFile, call.TaskId, call.IsVideo).ConfigureAwait(false);
        RaiseStatus();
    }

    public void ToggleMute()
    {
        string? callId;
        bool muted;
        lock (_sync)
        {
            if (_active == null) return;
            // The flag flips first and the pipe command carries the new value: MUTE:1 when now
            // muted.
            _active.IsMuted = !_active.IsMuted;
            (callId, muted) = (_active.CallId, _active.IsMuted);
        }
        SendPipeCommand(callId, muted ? "MUTE:1" : "MUTE:0");
        RaiseStatus();
    }

    public Task ToggleCameraAsync()
    {
        string? callId;
        lock (_sync)
        {
            if (_active == null) return Task.CompletedTask;
            // TOGGLE_WEBCAM carries no value, so the helper flips its own state while IsCameraOn
            // flips here.
            _active.IsCameraOn = !_active.IsCameraOn;
            callId = _active.CallId;
        }
        SendPipeCommand(callId, "TOGGLE_WEBCAM");
        RaiseStatus();
        return Task.CompletedTask;
    }

    /// <summary>Remembers the camera for the next call and switches the running call to it.</summary>
    public Task SelectCameraDeviceAsync(string? deviceId, string? deviceName)
    {
        // Stored even with no call running; StartCall re-sends it to every later video call.
        SelectedCameraDeviceId = deviceId;
        SelectedCameraDeviceName = deviceName;
        var callId = ActiveCallId();
        if (callId != null) SendPipeCommand(callId, "SET_CAMERA:" + DiscussAudioDeviceService.EncodeIpcDevicePayload(deviceId, deviceName));
        return Task.CompletedTask;
    }

    /// <summary>True when a running call was told to use the microphone.</summary>
    public Task<bool> SwitchActiveCallInputDeviceAsync(string? deviceId, string? deviceName)
    {
        // False when no call runs or the helper's pipe does not accept a connection within 1.5
        // seconds.
        var callId = ActiveCallId();
        return Task.FromResult(callId != null && SendPipeCommand(callId, "SET_AUDIO_IN:" + DiscussAudioDeviceService.EncodeIpcDevicePayload(deviceId, deviceName)));
    }

    public Task<bool> SwitchActiveCallOutputDeviceAsync(string? deviceId, string? deviceName)
    {
        var callId = ActiveCallId();
        return Task.FromResult(callId != null && SendPipeCommand(callId, "SET_AUDIO_OUT:" + DiscussAudioDeviceService.EncodeIpcDevicePayload(deviceId, deviceName)));
    }

    public Task ShowVideoViewerAsync()
    {
        var callId = ActiveCallId();
        if (callId != null) SendPipeCommand(callId, "SHOW_VIEWER");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Screen sharing: into the running call (its helper then opens the picker), or as a standalone
    /// session of its own that ends with its Stop or a picker cancel.
    /// </summary>
    public void OpenStudioScreenShare()
    {
        var callId = ActiveCallId();
        if (callId != null)
        {
            // If the running call's helper does not answer, a second helper is started with the
            // same call id and only --picker. Its process is not stored in Helper, so its exit
            // does not end the call.
            if (!SendPipeCommand(callId, "SHOW_PICKER")) LaunchHelper(callId, new[] { "--picker" }, out _);
            return;
        }
        // A standalone share gets its own "share_" id and is never placed in _active, so it shows
        // no call status and OnHelperExited ignores its exit.
        LaunchHelper("share_" + Guid.NewGuid().ToString("N"), new[] { "--picker" }, out _);
    }

    /// <summary>Ends everything at once (sign-out, account switch, exit): stops the helper, clears the ringing call, tells the peer best-effort.</summary>
    public void TerminateForTeardown()
    {
        // Cancelled first so the ring timeout cannot send "missed" during teardown.
        CancelRingTimeout();
        IncomingCallState? inc;
        lock (_sync)
        {
            inc = _pending;
            _pending = null;
        }
        // A ringing call is cleared without any discard to its caller.
        if (inc != null) IncomingCallChanged?.Invoke(this, null);
        var call = TakeActive();
        if (call == null) return;
        SendPipeCommand(call.CallId, "STOP_CALL");
        if (!call.IsGroup)
            _ = Task.Run(() => _api.DiscardCallHttpAsync(call.CallId, call.RemoteUsername, "hangup", call.ProjectFile, call.TaskId, call.IsVideo));
        RaiseStatus();
    }

    public void Dispose()
    {
        // Repeated calls return at once; unsubscribing before teardown stops new rings from
        // arriving while state is cleared.
        if (_disposed) return;
        _disposed = true;
        _realtime.CallEventReceived -= OnCallEvent;
        TerminateForTeardown();
        _durationTimer.Dispose();
    }

    private void StartCall(ActiveCall call, bool initiator)
    {
        // For an audio call to alice as caller this yields --initiator=true, --audio-only and
        // --target=alice; the optional arguments follow only when non-blank.
        var args = new List<string> { "--initiator=" + (initiator ? "true" : "false"), call.IsVideo ? "--webcam" : "--audio-only" };
        if (call.IsGroup) args.Add("--group");
        else args.Add("--target=" + call.RemoteUsername);
        if (!string.IsNullOrWhiteSpace(call.ProjectFile)) args.Add("--project=" + call.ProjectFile);
        if (!string.IsNullOrWhiteSpace(call.TaskId)) args.Add("--task-id=" + call.TaskId);
        if (!string.IsNullOrWhiteSpace(call.TaskName)) args.Add("--task-name=" + call.TaskName);
        if (!string.IsNullOrWhiteSpace(call.Wbs)) args.Add("--wbs=" + call.Wbs);
        var audio = DiscussAuthService.LoadAudioPreferences();
        // The device name is passed alongside each stored id, even when that name is empty.
        if (!string.IsNullOrWhiteSpace(audio.InputDeviceId)) { args.Add("--audio-in-id=" + audio.InputDeviceId); args.Add("--audio-in-name=" + audio.InputDeviceName); }
        if (!string.IsNullOrWhiteSpace(audio.OutputDeviceId)) { args.Add("--audio-out-id=" + audio.OutputDeviceId); args.Add("--audio-out-name=" + audio.OutputDeviceName); }
        // Set before launching so HasActiveCall is already true while the helper starts.
        lock (_sync) _active = call;
        if (!LaunchHelper(call.CallId, args, out var process))
        {
            // On launch failure the call is dropped again and, for one-to-one, the peer is told
            // "failed"; group calls just end locally.
            TakeActive();
            if (!call.IsGroup) _ = DiscardAsync(call.CallId, call.RemoteUsername, "failed", call.ProjectFile, call.TaskId, call.IsVideo);
            RaiseStatus();
            return;
        }
        call.Helper = process;
        // Group members and answering callees count as connected at once; a one-to-one caller
        // waits for call_accept.
        if (call.IsGroup || !initiator) MarkConnected(call.CallId);
        // A chosen camera is pushed to the new helper's pipe right after launch; if the pipe is
        // not yet listening within 1.5 seconds, the command is lost.
        if (call.IsVideo && SelectedCameraDeviceId != null)
            SendPipeCommand(call.CallId, "SET_CAMERA:" + DiscussAudioDeviceService.EncodeIpcDevicePayload(SelectedCameraDeviceId, SelectedCameraDeviceName));
        RaiseStatus();
    }

    /// <summary>Starts the helper with the call's common arguments and hands it the token on stdin.</summary>
    private bool LaunchHelper(string callId, IEnumerable<string> extraArgs, out Process? process)
    {
        process = null;
        try
        {
            // A missing helper returns false without an exception, which StartCall treats as a
            // launch failure.
            if (!File.Exists(HelperExePath)) return false;
            var psi = new ProcessStartInfo(HelperExePath)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = false,
                WorkingDirectory = Path.GetDirectoryName(HelperExePath)!
            };
            // The fixed arguments come first and ArgumentList escapes each one on its own; the
            // server URL loses any trailing '/'.
            foreach (var a in new[] { "--call-id=" + callId, "--token-stdin", "--server=" + _auth.ServerUrl.TrimEnd('/'), "--username=" + _auth.Username }.Concat(extraArgs))
                psi.ArgumentList.Add(a);
            process = Process.Start(psi);
            if (process == null) return false;
            // The token travels as the first stdin line, matching --token-stdin, and stdin is
            // closed after it.
            process.StandardInput.WriteLine(_auth.EffectiveToken);
            process.StandardInput.Close();
            process.EnableRaisingEvents = true;
            var p = process;
            // The handler captures this call id and process instance, which OnHelperExited uses to
            // ignore exits of other helpers.
            process.Exited += (_, _) => OnHelperExited(callId, p);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            DiscussDiagnosticLogger.TraceSwallowed("calls", "launch_screencast", ex);
            return false;
        }
    }

    /// <summary>The helper went away (window closed or call ended there): the call is over here too.</summary>
    private void OnHelperExited(string callId, Process process)
    {
        ActiveCall? call;
        lock (_sync)
        {
            // Both the id and the exact process must match, so the exit of an earlier call's
            // helper or of an extra picker helper leaves the current call alone.
            call = _active != null && _active.CallId == callId && ReferenceEquals(_active.Helper, process) ? _active : null;
            if (call == null) return;
            _active = null;
        }
        _durationTimer.Change(Timeout.Infinite, Timeout.Infinite);
        // The peer of a one-to-one call is told "hangup", since the helper closing here ends the
        // call for both sides.
        if (!call.IsGroup) _ = DiscardAsync(call.CallId, call.RemoteUsername, "hangup", call.ProjectFile, call.TaskId, call.IsVideo);
        RaiseStatus();
    }

    /// <summary>One command line to the call's helper; false when no helper listens.</summary>
    private static bool SendPipeCommand(string callId, string command)
    {
        try
        {
            // Opens a new connection for every command and writes one UTF-8 line ending in "\n".
            using var pipe = new NamedPipeClientStream(".", GetPipeName(callId), PipeDirection.Out);
            pipe.Connect(1500);
            var bytes = Encoding.UTF8.GetBytes(command + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private async Task DiscardAsync(string callId, string remote, string reason, string projectFile, string taskId, bool isVideo)
    {
        bool sent = await _realtime.SendCallDiscardAsync(callId, remote, reason, projectFile, taskId, isVideo).ConfigureAwait(false);
        // Realtime first; the HTTP endpoint is used only when the realtime send reports failure.
        if (!sent) await _api.DiscardCallHttpAsync(callId, remote, reason, projectFile, taskId, isVideo).ConfigureAwait(false);
    }

    private void OnCallEvent(object? sender, RealtimeCallEventArgs ev)
    {
        // Events whose id fails IsSafeCallId are dropped before any state is touched.
        if (_disposed || !IsSafeCallId(ev.CallId)) return;
        var me = _auth.Username ?? string.Empty;
        // Lowercasing lets "CALL_REQUEST" match the cases below.
        var type = (ev.Type ?? string.Empty).ToLowerInvariant();
        switch (type)
        {
            case "call_request":
            case "group_call_invite":
            case "group_call_ring":
                // Skips the echo of one's own ring and rings aimed at another named callee; a
                // blank callee rings everyone who receives it.
                if (string.Equals(ev.CallerUsername, me, StringComparison.OrdinalIgnoreCase)) return;
                if (!string.IsNullOrWhiteSpace(ev.CalleeUsername) && !string.Equals(ev.CalleeUsername, me, StringComparison.OrdinalIgnoreCase)) return;
                // A blank project or "NON_PROJECT" skips the authorization check.
                if (!string.IsNullOrWhiteSpace(ev.ProjectFile) && ev.ProjectFile != "NON_PROJECT" && !_isAuthorizedProject(ev.ProjectFile)) return;
                OnIncoming(ev);
                break;
            case "call_accept":
            case "call_accepted":
                // An accept for the running call connects it and starts the duration timer;
                // otherwise an accept matching the pending ring clears it.
                if (ActiveCallId() == ev.CallId.Trim()) { MarkConnected(ev.CallId.Trim()); RaiseStatus(); }
                else ClearPendingIf(ev.CallId);
                break;
            case "call_discard":
            case "call_end":
            case "call_ended":
            case "call_declined":
            case "call_missed":
            case "call_busy":
            case "group_call_ended":
                // The id is checked against both states, since it may name the ringing call or the
                // running one.
                ClearPendingIf(ev.CallId);
                EndFromRemote(ev.CallId);
                break;
        }
    }

    private void OnIncoming(RealtimeCallEventArgs ev)
    {
        var inc = new IncomingCallState
        {
            CallId = ev.CallId.Trim(), CallerUsername = !string.IsNullOrWhiteSpace(ev.CallerUsername) ? ev.CallerUsername : ev.HostUsername,
            ProjectFile = ev.ProjectFile, TaskId = ev.TaskId, TaskName = ev.TaskName, Wbs = ev.Wbs, IsVideo = ev.IsVideo, IsGroupCall = ev.IsGroupCall
        };
        bool busy;
        lock (_sync)
        {
            // Busy means a call runs or a different call rings. A repeat of the same ringing id
            // replaces it and restarts the 45-second timer; with "call_a" ringing, "call_b" is
            // answered "busy" if one-to-one.
            busy = _active != null || (_pending != null && _pending.CallId != inc.CallId);
            if (!busy) _pending = inc;
        }
        if (busy)
        {
            if (!inc.IsGroupCall) _ = DiscardAsync(inc.CallId, inc.CallerUsername, "busy", inc.ProjectFile, inc.TaskId, inc.IsVideo);
            return;
        }
        // Only one-to-one callers are told the phone is ringing.
        if (!inc.IsGroupCall) _ = _realtime.SendCallRingingAsync(inc.CallId, inc.CallerUsername);
        CancelRingTimeout();
        var cts = _ringTimeoutCts = new CancellationTokenSource();
        _ = Task.Delay(RingTimeout, cts.Token).ContinueWith(t =>
        {
            // ClearPendingIf returns true only while this call still rings, so an earlier accept,
            // decline or remote end means no "missed" is sent.
            if (!t.IsCanceled && ClearPendingIf(inc.CallId) && !inc.IsGroupCall)
                _ = DiscardAsync(inc.CallId, inc.CallerUsername, "missed", inc.ProjectFile, inc.TaskId, inc.IsVideo);
        }, TaskScheduler.Default);
        IncomingCallChanged?.Invoke(this, inc);
    }

    private bool ClearPendingIf(string callId)
    {
        lock (_sync)
        {
            // Compares trimmed ids case-insensitively and reports whether anything was cleared.
            if (_pending == null || !string.Equals(_pending.CallId, callId?.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            _pending = null;
        }
        IncomingCallChanged?.Invoke(this, null);
        return true;
    }

    private void EndFromRemote(string callId)
    {
        ActiveCall? call;
        lock (_sync)
        {
            // No discard is sent back; the remote side already ended the call, so only the local
            // helper is stopped.
            call = _active != null && string.Equals(_active.CallId, callId.Trim(), StringComparison.OrdinalIgnoreCase) ? _active : null;
            if (call == null) return;
            _active = null;
        }
        _durationTimer.Change(Timeout.Infinite, Timeout.Infinite);
        SendPipeCommand(call.CallId, "STOP_CALL");
        RaiseStatus();
    }

    private void MarkConnected(string callId)
    {
        lock (_sync)
        {
            // Runs once per call: a repeated accept neither resets the start time nor restarts the
            // timer.
            if (_active == null || _active.CallId != callId || _active.IsConnected) return;
            _active.IsConnected = true;
            _active.ConnectedAtUtc = DateTime.UtcNow;
        }
        // First tick after one second, then every second until a call-ending path stops the timer.
        _durationTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void OnDurationTick()
    {
        DateTime since;
        lock (_sync)
        {
            // A tick arriving after the call ended or before it connected is ignored.
            if (_active is not { IsConnected: true }) return;
            since = _active.ConnectedAtUtc;
        }
        ActiveCallDurationTick?.Invoke(this, FormatDuration(DateTime.UtcNow - since));
    }

    /// <summary>
    /// Under an hour gives mm:ss, 75 seconds as "01:15"; from an hour on, hours are unpadded, 3725
    /// seconds as "1:02:05".
    /// </summary>
    internal static string FormatDuration(TimeSpan t)
        => t.TotalHours >= 1
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", t.Minutes, t.Seconds);

    /// <summary>
    /// Takes the call out under the lock so only one caller gets it, and stops the timer even when
    /// there was none.
    /// </summary>
    private ActiveCall? TakeActive()
    {
        ActiveCall? call;
        lock (_sync)
        {
            call = _active;
            _active = null;
        }
        _durationTimer.Change(Timeout.Infinite, Timeout.Infinite);
        return call;
    }

    private string? ActiveCallId()
    {
        lock (_sync) return _active?.CallId;
    }

    private void CancelRingTimeout()
    {
        var cts = Interlocked.Exchange(ref _ringTimeoutCts, null);
        // A source already disposed elsewhere is tolerated; cancelling makes the pending
        // Task.Delay continuation see IsCanceled.
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        cts?.Dispose();
    }

    /// <summary>
    /// The snapshot is built under the lock and the handlers run after it is released.
    /// </summary>
    private void RaiseStatus() => ActiveCallServiceChanged?.Invoke(this, GetCurrentStatus());
}
