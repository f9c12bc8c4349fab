/*
 * Runs a WPF process that reads its launch arguments, checks them, and then either hands a command
 * to an instance already serving the same call over a per-call named pipe or starts its own call
 * engine. OnStartup parses the arguments, reads the token from standard input, configures
 * exception reporting and picks one path: self-test, rejection, forwarding, voice/webcam host, or
 * screen share with an optional picker. The pipe listener starts before the engine is built and
 * passes each received line to HandleIpcCommand, which drives the shared engine, presenter bar and
 * viewer. WireViewerEvents keeps a lock-guarded set of peers sending video so the viewer opens and
 * hides as streams start and stop. OnExit stops the listener before stopping and disposing the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.IO.Pipes;
using System.Windows;
using EVTAREL.Screencast.WebRtc;
using EVTAREL.Screencast.UI;
using EVTAREL.Screencast.Capture;
using EVTAREL.Screencast.Logging;
using EVTAREL.Screencast.Audio;
using EVTAREL.Screencast.Services;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;

namespace EVTAREL.Screencast
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The one call engine of this process. It stays null until a startup path builds it, so
        /// IPC commands that arrive earlier find nothing to act on and do nothing.
        /// </summary>
        private ScreencastEngine? _engine;
        /// <summary>
        /// Created at startup only on the screen-share path, or later by SHOW_PICKER over a voice
        /// host; null otherwise, so every use is null-conditional.
        /// </summary>
        private FloatingPresenterBar? _presenterBar;
        /// <summary>
        /// Cancels the pipe listener loop; set by StartIpcServer and cancelled and disposed in
        /// OnExit.
        /// </summary>
        private CancellationTokenSource? _ipcCts;
        /// <summary>
        /// The single viewer window, created lazily by EnsureViewerWindow and reset to null when
        /// the window closes or the call ends.
        /// </summary>
        private RemoteVideoViewerWindow? _viewerWindow;
        /// <summary>
        /// Set while a SHOW_PICKER dialog is open so a second SHOW_PICKER is ignored instead of
        /// stacking modal pickers; read and written only inside dispatcher callbacks.
        /// </summary>
        private bool _isPickerOpen = false;
        /// <summary>
        /// Guards the two peer collections below, which are touched from engine event handlers as
        /// well as from dispatcher callbacks.
        /// </summary>
        private readonly object _remoteVideoLock = new();
        /// <summary>
        /// Peer keys currently sending video, compared case-insensitively; the viewer hides only
        /// when this set is empty and the local webcam is off.
        /// </summary>
        private readonly HashSet<string> _activeRemoteVideoPeers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a peer key to the UTC time its video stop arrived, so frames that still arrive for
        /// up to 2.5 seconds after a stop can be dropped.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recentlyStoppedVideoPeers =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True once the viewer was opened for the current stream, so later frames don't queue more
        /// open requests; reset whenever the viewer is hidden. Volatile because the frame handler
        /// reads it while dispatcher callbacks write it.
        /// </summary>
        private volatile bool _hasAutoOpenedViewerForStream;
        /// <summary>
        /// Guards the queue of recent dispatcher exception times.
        /// </summary>
        private readonly object _sentinelCrashLoopLock = new();
        /// <summary>
        /// UTC times of recent dispatcher exceptions, oldest first, pruned to the last 10 seconds
        /// each time a new exception arrives.
        /// </summary>
        private readonly Queue<DateTime> _dispatcherExceptionWindowUtc = new();
        /// <summary>
        /// Makes AttachGlobalSentinelHandlers run once, so each handler is subscribed only once.
        /// </summary>
        private bool _sentinelHooksAttached;

        /// <summary>
        /// Opens or keeps the viewer exactly when the local webcam turns on; the camera count plays
        /// no part in the decision.
        /// </summary>
        internal static bool ShouldOpenViewerOnLocalWebcamChanged(bool isCamActive)
        {
            return isCamActive;
        }

        /// <summary>
        /// Hide the viewer only when no remote peer is sending video and the local webcam preview
        /// is off. Example: a count of 0 with the webcam off gives true; a count of 1, or the
        /// webcam on, gives false.
        /// </summary>
        internal static bool ShouldHideViewerWindow(int activeRemotePeerCount, bool isLocalWebcamActive)
        {
            return activeRemotePeerCount <= 0 && !isLocalWebcamActive;
        }

        /// <summary>
        /// A camera switch applies only with the webcam running and at least two cameras; one
        /// camera gives false.
        /// </summary>
        internal static bool ShouldShowCameraSwitchButton(bool isCamActive, int cameraCount)
        {
            return isCamActive && cameraCount > 1;
        }

        /// <summary>
        /// Rejects any argument that carries the custom URI scheme after trimming whitespace and
        /// surrounding double quotes, so a quoted URI argument is still caught; a blank argument
        /// gives false.
        /// </summary>
        internal static bool IsBlockedCustomUriArg(string? arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) return false;
            string lowered = arg.Trim().Trim('"');
            return lowered.StartsWith("evtarel-screencast:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the call id and token before any launch path and returns false with a user-facing
        /// message on the first rule that fails. The call id must be non-blank after trimming, at
        /// most 128 characters and free of control characters. The token must be non-blank, and its
        /// content is not inspected here. On success errorMessage is the empty string.
        /// </summary>
        internal static bool ValidateLaunchAuth(string? callId, string? token, out string? errorMessage)
        {
            errorMessage = string.Empty;
            string cleanCallId = (callId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(cleanCallId) || cleanCallId.Length > 128)
            {
                errorMessage = "Missing or invalid call_id parameter.";
                return false;
            }
            foreach (char ch in cleanCallId)
            {
                if (char.IsControl(ch))
                {
                    errorMessage = "Invalid control character in call_id.";
                    return false;
                }
            }
            if (string.IsNullOrWhiteSpace(token))
            {
                errorMessage = "Missing authentication token for screencast session.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only for a positive pid of a running process whose name equals one of the
        /// two accepted host process names, ignoring case. A missing process, an access failure or
        /// any other exception gives false.
        /// </summary>
        internal static bool IsTrustedHostProcessAlive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(pid);
                if (process.HasExited) return false;
                string processName = process.ProcessName ?? string.Empty;
                return processName.Equals("EVTAREL.Discuss", StringComparison.OrdinalIgnoreCase)
                    || processName.Equals("WINPROJ", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether this process acts as a voice-call host, which changes how picker cancel
        /// and STOP_SCREEN behave. Example: with no --audio-only or --webcam, --voice-host together
        /// with --host-pid=4321 returns the result of the process check for 4321; drop either the
        /// flag or the pid and the result is false. The optional delegate replaces the process
        /// check, so callers can decide without a live process.
        /// </summary>
        internal static bool ResolveIsVoiceCallHost(
            bool audioOnlyMode,
            bool useWebcamMode,
            bool hasVoiceHostFlag,
            int? hostPid,
            Func<int, bool>? isTrustedHostProcessAlive = null)
        {
            // Legacy callers already passing --audio-only or --webcam are explicit voice-host launches.
            if (audioOnlyMode || useWebcamMode) return true;
            // A new WinProj-launched call uses the interactive picker (audioOnlyMode=false). It is still a
            // voice call host only when the verified --voice-host marker and a trusted live WinProj PID are present.
            if (!hasVoiceHostFlag || !hostPid.HasValue || hostPid.Value <= 0) return false;
            // Uses the injected check when one is given, otherwise the real process lookup.
            Func<int, bool> hostVerification =
                isTrustedHostProcessAlive ?? IsTrustedHostProcessAlive;
            return hostVerification(hostPid.Value);
        }

        /// <summary>
        /// Picker cancel means "do not start screen sharing". It must never terminate an embedded WinProj
        /// voice call.
        /// </summary>
        internal static bool ShouldExitOnPickerCancel(bool isVoiceCallHost) => !isVoiceCallHost;

        /// <summary>
        /// Derives the named-pipe IPC channel name for a call.
        /// </summary>
        public static string GetPipeName(string callId)
        {
            // A blank id maps to the shared "default" channel; otherwise the id is trimmed before
            // mapping.
            string trimmed = string.IsNullOrWhiteSpace(callId) ? "default" : callId.Trim();
            var sb = new System.Text.StringBuilder(trimmed.Length);
            // Each character outside ASCII letters, digits, underscore and hyphen becomes an
            // underscore. Example: " Call 42/x " trims to "Call 42/x" and maps to "Call_42_x".
            foreach (char ch in trimmed)
            {
                bool isSafe = (ch >= 'a' && ch <= 'z')
                    || (ch >= 'A' && ch <= 'Z')
                    || (ch >= '0' && ch <= '9')
                    || ch == '_'
                    || ch == '-';
                sb.Append(isSafe ? ch : '_');
                // Caps the id part at 96 characters so a long call id still gives a bounded pipe
                // name; sender and listener both cut at the same point because both go through
                // this method.
                if (sb.Length >= 96) break;
            }
            string safe = sb.Length > 0 ? sb.ToString() : "default";
            // Both TrySendIpcCommandToExistingInstanceAsync and StartIpcServer build the name
            // here, so a sender and a listener with the same call id meet on the same pipe.
            return "EVTAREL_Screencast_IPC_" + safe;
        }

        /// <summary>
        /// Prepares one argument for logging. A --token= argument is replaced whole, and a
        /// custom-URI argument containing token= is replaced with a bare scheme marker. Everything
        /// else goes through the sentinel's SanitizeText. Example: "--token=abc" becomes
        /// "--token=[REDACTED]".
        /// </summary>
        internal static string RedactArgForLog(string? arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) return string.Empty;
            if (arg.StartsWith("--token=", StringComparison.OrdinalIgnoreCase))
                return "--token=[REDACTED]";
            if (arg.StartsWith("evtarel-screencast:", StringComparison.OrdinalIgnoreCase) &&
                arg.Contains("token=", StringComparison.OrdinalIgnoreCase))
                return "evtarel-screencast://[REDACTED]";
            return ScreencastSentinelService.SanitizeText(arg);
        }

        /// <summary>
        /// Subscribes the dispatcher, AppDomain and unobserved-task handlers that report exceptions
        /// to the shared sentinel service. Each handler swallows its own failures, so reporting
        /// can't raise a second exception.
        /// </summary>
        private void AttachGlobalSentinelHandlers()
        {
            if (_sentinelHooksAttached) return;
            _sentinelHooksAttached = true;

            // Exceptions on the UI thread take one of three outcomes. Ignored kinds are marked
            // handled quietly. A third exception within 10 seconds is reported as terminating and
            // left unhandled. Any other is reported and marked handled, so the app keeps running.
            this.DispatcherUnhandledException += (_, args) =>
            {
                try
                {
                    if (ScreencastSentinelService.IsIgnoredClientException(args.Exception))
                    {
                        args.Handled = true;
                        return;
                    }

                    bool isCrashLoop = false;
                    DateTime now = DateTime.UtcNow;
                    lock (_sentinelCrashLoopLock)
                    {
                        // Drops timestamps more than 10 seconds older than now before adding the
                        // new one. Example: with earlier exceptions at 0 s and 4 s, a new one at 9
                        // s gives three entries and counts as a crash loop; a new one at 12 s
                        // first removes the 0 s entry and leaves two.
                        while (_dispatcherExceptionWindowUtc.Count > 0
                            && now - _dispatcherExceptionWindowUtc.Peek() > TimeSpan.FromSeconds(10))
                        {
                            _dispatcherExceptionWindowUtc.Dequeue();
                        }
                        _dispatcherExceptionWindowUtc.Enqueue(now);
                        isCrashLoop = _dispatcherExceptionWindowUtc.Count >= 3;
                    }

                    // args.Handled stays false on this path, so WPF treats the exception as
                    // unhandled and this handler does not keep the process alive.
                    if (isCrashLoop)
                    {
                        ScreencastSentinelService.Shared.CaptureException(
                            args.Exception,
                            source: "EVTAREL.Screencast.DispatcherUnhandledException.CrashLoop",
                            terminating: true,
                            handled: false);
                        return;
                    }

                    ScreencastSentinelService.Shared.CaptureException(
                        args.Exception,
                        source: "EVTAREL.Screencast.DispatcherUnhandledException",
                        terminating: false,
                        handled: true);
                    args.Handled = true;
                }
                catch
                {
                    // Sentinel must never disturb call flow.
                }
            };

            // Last-chance handler for exceptions outside the dispatcher. It only reports, and it
            // marks the report as handled when the runtime says the process is not terminating.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                try
                {
                    Exception? ex = args.ExceptionObject as Exception;
                    // ExceptionObject need not be an Exception, so any other thrown object is
                    // wrapped with its ToString text, or with a fixed message when that is null.
                    ex ??= new Exception(args.ExceptionObject?.ToString() ?? "Unknown non-CLR exception");
                    ScreencastSentinelService.Shared.CaptureException(
                        ex,
                        source: "EVTAREL.Screencast.AppDomain.UnhandledException",
                        terminating: args.IsTerminating,
                        handled: !args.IsTerminating);
                }
                catch
                {
                    // Sentinel must never disturb process shutdown.
                }
            };

            // Faulted tasks that nobody awaited are reported and then marked observed, so the
            // runtime does not escalate them.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                try
                {
                    ScreencastSentinelService.Shared.CaptureException(
                        args.Exception,
                        source: "EVTAREL.Screencast.TaskScheduler.UnobservedTaskException",
                        terminating: false,
                        handled: true);
                    args.SetObserved();
                }
                catch
                {
                    // Sentinel must never disturb task scheduling.
                }
            };
        }

        /// <summary>
        /// Reads the token as one line from standard input, one character at a time. It stops at
        /// end of input, at the first CR or LF, or at 16384 characters, and trims the result. The
        /// 3-second token cancels a pending read. Cancellation or any other error returns an empty
        /// string, which then fails ValidateLaunchAuth.
        /// </summary>
        private static async System.Threading.Tasks.Task<string?> ReadTokenFromStdinAsync(int timeoutMs = 3000)
        {
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
                var sb = new System.Text.StringBuilder();
                var buf = new char[1];
                while (sb.Length < 16384)
                {
                    // The console reader reads synchronously and ignores the token, so the read runs
                    // on the pool and only the wait for it is cancelled.
                    int read = await Task.Run(() => Console.In.ReadAsync(buf.AsMemory(0, 1), cts.Token).AsTask()).WaitAsync(cts.Token).ConfigureAwait(false);
                    if (read <= 0) break;
                    char ch = buf[0];
                    if (ch == '\n' || ch == '\r') break;
                    sb.Append(ch);
                }
                return sb.ToString().Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries to hand one command line to an instance already listening on this call's pipe. It
        /// returns false for a blank call id, when no listener accepts within timeoutMs, or on any
        /// write error. True means the bytes were written and flushed, not that the command was
        /// carried out.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> TrySendIpcCommandToExistingInstanceAsync(
            string? callId,
            string command,
            int timeoutMs = 400)
        {
            if (string.IsNullOrWhiteSpace(callId)) return false;
            try
            {
                string pipeName = GetPipeName(callId);
                // A write-only client limited to the current user, matching the listener's In
                // direction and CurrentUserOnly option.
                using var client = new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.Out,
                    PipeOptions.CurrentUserOnly);
                await client.ConnectAsync(timeoutMs);
                // The listener reads only up to the first newline, so each connection carries
                // exactly one command.
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(command + "\n");
                await client.WriteAsync(payload, 0, payload.Length);
                await client.FlushAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The public form always refuses plain http, even on loopback; only the internal overload
        /// can allow it. With the default fallback, an unacceptable URL resolves to the built-in
        /// server address.
        /// </summary>
        public static string SanitizeTrustedServerUrl(string? rawUrl, string fallback = "https://app.example")
            => SanitizeTrustedServerUrl(rawUrl, fallback, allowInsecureLoopback: false);

        internal static string SanitizeTrustedServerUrl(
            string? rawUrl,
            string fallback,
            bool allowInsecureLoopback)
        {
            if (string.IsNullOrWhiteSpace(rawUrl)) return fallback;
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var url)) return fallback;
            if (!string.IsNullOrEmpty(url.UserInfo)) return fallback;
            // Normalizes the host for the loopback test by removing IPv6 brackets and a trailing
            // dot and folding case, so "[::1]" compares as "::1".
            string host = (url.Host ?? "").Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
            // Real loopback (127.0.0.1, localhost, ::1) must remain trusted for both https and http.
            bool isLoopback = host == "localhost"
                || host == "127.0.0.1"
                || host == "::1"
                || url.IsLoopback;
            bool isSchemeTrusted = url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                || (allowInsecureLoopback
                    && isLoopback
                    && url.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase));
            // A scheme failure returns fallback without the warning that a host failure logs.
            if (!isSchemeTrusted)
            {
                return fallback;
            }
            // Loopback hosts accept any port. The two listed hosts must use the scheme's default
            // port, so an explicit non-default port on them fails.
            bool isTrustedHost = isLoopback
                || (url.IsDefaultPort
                    && (url.Host == "app.example" || url.Host == "dev.app.example"));
            if (!isTrustedHost)
            {
                ScreencastLogger.Warn($"[App] Blocked untrusted signaling server URL host '{host}'; using default.");
                return fallback;
            }
            // Drops path, query and fragment; the authority part keeps a non-default port, as in
            // the loopback example above.
            return url.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        /// <summary>
        /// Startup runs as async void. It parses arguments, reads the token and configures the
        /// sentinel, then takes one path: self-test, validation failure, forward to a running
        /// instance, voice/webcam host, or screen share. Every exit path calls Shutdown explicitly,
        /// because the shutdown mode set below never ends the app when windows close.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AttachGlobalSentinelHandlers();

            // Keep running after the last window closes; the app shuts down explicitly.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Arguments are logged only after redaction, so the token never reaches the log or the
            // breadcrumbs.
            var safeArgsForLaunchLog = ScreencastSentinelService.RedactCommandLineArgs(e.Args);
            ScreencastSentinelService.Shared.RecordBreadcrumb(
                "startup",
                $"OnStartup pid={Environment.ProcessId} args={safeArgsForLaunchLog}");
            EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] Starting EVTAREL Screencast with args: {safeArgsForLaunchLog}");
            bool isTestMode = false;
            bool forcePicker = false;
            bool audioOnlyMode = false;
            bool useWebcamMode = false;
            // This side is the initiator unless --initiator= names another value.
            bool isInitiator = true;
            bool isGroupCall = false;
            bool hasVoiceHostFlag = false;
            int? hostPid = null;

            string? projectFile = null;
            string? taskId = null;
            string? taskName = null;
            string? wbs = null;
            string? ipcCommand = null;

            // Parse arguments
            IntPtr targetHwnd = IntPtr.Zero;
            // Set only from the picker's choice; no argument supplies screen bounds.
            System.Drawing.Rectangle? targetScreenBounds = null;
            // The default server; a --server= argument replaces it only when it passes
            // SanitizeTrustedServerUrl.
            string serverUrl = "https://app.example";
            // Filled only from standard input when --token-stdin is given; a --token= argument is
            // logged and ignored.
            string token = string.Empty;
            bool tokenViaStdin = false;
            string callId = string.Empty;
            // Defaults to the Windows user name when neither --username= nor --user= is given.
            string username = Environment.UserName;
            string? targetUsername = null;
            // Frame rate passed to the engine, the screen capture and the webcam commands; --fps=
            // overrides it.
            int fps = 30;
            string audioInputDeviceId = string.Empty;
            string audioInputDeviceName = string.Empty;
            string audioOutputDeviceId = string.Empty;
            string audioOutputDeviceName = string.Empty;

            // Arguments are matched case-insensitively in one pass. A later duplicate overwrites
            // an earlier one, and unknown arguments are ignored. Each Substring offset equals the
            // length of its prefix, for example 11 for "--host-pid=".
            for (int i = 0; i < e.Args.Length; i++)
            {
                string arg = e.Args[i];
                // A custom-URI argument anywhere in the list ends startup with exit code 1 before
                // any other argument takes effect.
                if (EVTAREL.Screencast.App.IsBlockedCustomUriArg(arg))
                {
                    EVTAREL.Screencast.Logging.ScreencastLogger.Warn("[App] Rejected legacy evtarel-screencast:// custom URI launch; direct URI capture is disabled.");
                    Shutdown(1);
                    return;
                }
                if (arg.Equals("--test", StringComparison.OrdinalIgnoreCase) || arg.Equals("--smoke-test", StringComparison.OrdinalIgnoreCase))
                    isTestMode = true;
                else if (arg.Equals("--picker", StringComparison.OrdinalIgnoreCase) || arg.Equals("--select", StringComparison.OrdinalIgnoreCase))
                    forcePicker = true;
                else if (arg.Equals("--audio-only", StringComparison.OrdinalIgnoreCase))
                    audioOnlyMode = true;
                else if (arg.Equals("--webcam", StringComparison.OrdinalIgnoreCase))
                    useWebcamMode = true;
                else if (arg.Equals("--group", StringComparison.OrdinalIgnoreCase) || arg.Equals("--group-call", StringComparison.OrdinalIgnoreCase))
                    isGroupCall = true;
                else if (arg.Equals("--voice-host", StringComparison.OrdinalIgnoreCase))
                    hasVoiceHostFlag = true;
                else if (arg.StartsWith("--host-pid=", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a positive integer is kept. Anything else leaves hostPid null, so
                    // --voice-host alone cannot make this process a voice host.
                    string pidS = arg.Substring(11).Trim();
                    if (int.TryParse(pidS, out int parsedHostPid) && parsedHostPid > 0)
                        hostPid = parsedHostPid;
                }
                else if (arg.StartsWith("--initiator=", StringComparison.OrdinalIgnoreCase))
                {
                    string initS = arg.Substring(12).Trim();
                    // Only "true" or "1" keep the initiator role; any other value, such as "yes",
                    // makes this side a non-initiator.
                    isInitiator = initS.Equals("true", StringComparison.OrdinalIgnoreCase) || initS == "1";
                }
                else if (arg.StartsWith("--project=", StringComparison.OrdinalIgnoreCase))
                    projectFile = arg.Substring(10);
                else if (arg.StartsWith("--task-id=", StringComparison.OrdinalIgnoreCase))
                    taskId = arg.Substring(10);
                else if (arg.StartsWith("--task-name=", StringComparison.OrdinalIgnoreCase))
                    taskName = arg.Substring(12);
                else if (arg.StartsWith("--wbs=", StringComparison.OrdinalIgnoreCase))
                    wbs = arg.Substring(6);
                else if (arg.StartsWith("--command=", StringComparison.OrdinalIgnoreCase))
                    ipcCommand = arg.Substring(10);
                else if (arg.StartsWith("--hwnd=", StringComparison.OrdinalIgnoreCase))
                {
                    // Accepts hex with a 0x prefix or a decimal number, so "--hwnd=0x1A2B" and
                    // "--hwnd=6699" name the same handle. A decimal value that fails to parse
                    // leaves the handle at zero, which later opens the picker.
                    string hs = arg.Substring(7);
                    if (hs.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        targetHwnd = new IntPtr(Convert.ToInt64(hs.Substring(2), 16));
                    else if (long.TryParse(hs, out long hv))
                        targetHwnd = new IntPtr(hv);
                }
                else if (arg.StartsWith("--server=", StringComparison.OrdinalIgnoreCase))
                {
                    // The empty fallback makes a rejected URL detectable, so a bad --server= stops
                    // the launch with exit code 1 instead of quietly using the default server.
                    serverUrl = EVTAREL.Screencast.App.SanitizeTrustedServerUrl(arg.Substring(9), fallback: string.Empty);
                    if (string.IsNullOrEmpty(serverUrl))
                    {
                        Shutdown(1);
                        return;
                    }
                }
                else if (arg.Equals("--token-stdin", StringComparison.OrdinalIgnoreCase))
                    tokenViaStdin = true;
                else if (arg.StartsWith("--token=", StringComparison.OrdinalIgnoreCase))
                    EVTAREL.Screencast.Logging.ScreencastLogger.Warn("[App] Ignoring deprecated --token= CLI argument; use --token-stdin.");
                else if (arg.StartsWith("--call-id=", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("--call=", StringComparison.OrdinalIgnoreCase))
                    callId = arg.Substring(arg.IndexOf('=') + 1);
                else if (arg.StartsWith("--username=", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("--user=", StringComparison.OrdinalIgnoreCase))
                    username = arg.Substring(arg.IndexOf('=') + 1);
                else if (arg.StartsWith("--target=", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("--target-user=", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("--callee=", StringComparison.OrdinalIgnoreCase))
                    targetUsername = arg.Substring(arg.IndexOf('=') + 1);
                else if (arg.StartsWith("--fps=", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(arg.Substring(6), out fps);
                else if (arg.StartsWith("--audio-in-id=", StringComparison.OrdinalIgnoreCase))
                    audioInputDeviceId = arg.Substring(14);
                else if (arg.StartsWith("--audio-in-name=", StringComparison.OrdinalIgnoreCase))
                    audioInputDeviceName = arg.Substring(16);
                else if (arg.StartsWith("--audio-out-id=", StringComparison.OrdinalIgnoreCase))
                    audioOutputDeviceId = arg.Substring(15);
                else if (arg.StartsWith("--audio-out-name=", StringComparison.OrdinalIgnoreCase))
                    audioOutputDeviceName = arg.Substring(17);
            }

            // Saved audio preferences apply only when no audio device argument was given at all;
            // passing any one of the four leaves the other three empty.
            if (string.IsNullOrWhiteSpace(audioInputDeviceId)
                && string.IsNullOrWhiteSpace(audioInputDeviceName)
                && string.IsNullOrWhiteSpace(audioOutputDeviceId)
                && string.IsNullOrWhiteSpace(audioOutputDeviceName))
            {
                var savedAudio = WinMmAudioDevices.LoadSavedDiscussAudioPreferences();
                audioInputDeviceId = savedAudio.InputId;
                audioInputDeviceName = savedAudio.InputName;
                audioOutputDeviceId = savedAudio.OutputId;
                audioOutputDeviceName = savedAudio.OutputName;
            }

            // Without --token-stdin the token stays empty, and ValidateLaunchAuth later rejects
            // the launch; self-test mode runs before that check.
            if (tokenViaStdin && string.IsNullOrWhiteSpace(token))
            {
                var readToken = await ReadTokenFromStdinAsync();
                token = readToken ?? string.Empty;
            }

            // Sentinel: wire session context once auth material is available.
            // Capture immutable copies so process-level handlers can never race
            // against later local variable mutation in this startup routine.
            string capturedServerUrl = serverUrl;
            // The token is registered with the logger's runtime-secret list before later log lines
            // are written.
            string capturedToken = token;
            EVTAREL.Screencast.Logging.ScreencastLogger.RegisterRuntimeSecret(capturedToken);
            ScreencastSentinelService.Shared.ConfigureSession(() => capturedServerUrl, () => capturedToken);
            if (!string.IsNullOrWhiteSpace(capturedToken))
            {
                // Pending sentinel reports are sent in the background only when a token exists;
                // startup does not wait for them.
                _ = Task.Run(() => ScreencastSentinelService.Shared.FlushPendingReportsAsync());
            }

            // Self-test exercises capture, G.722 audio, a VP8 round trip and three windows in
            // sequence. It exits 0 on success and 1 on the first exception, and it needs no call
            // id or token because it runs before launch validation.
            if (isTestMode)
            {
                // --- SELF-TEST MODE ---
                try
                {
                    // Step 1: Capture a single real frame BEFORE creating any WPF windows
                    //         (capturer needs the target window visible and in foreground).
                    int capturedW = 0, capturedH = 0;
                    byte[]? capturedBgra = null;
                    // Waits up to 3 seconds for the first raw BGRA frame. The handler clones the
                    // buffer so the bytes stay valid after the capturer stops.
                    using (var capturer = new WindowCapturer(targetHwnd, null, true))
                    {
                        var tcs = new TaskCompletionSource<bool>();
                        capturer.OnRawFrameCaptured += (buffer, w, h, _) =>
                        {
                            capturedW = w;
                            capturedH = h;
                            capturedBgra = (byte[])buffer.Clone();
                            tcs.TrySetResult(true);
                        };
                        capturer.Start(30);
                        var winner = await Task.WhenAny(tcs.Task, Task.Delay(3000));
                        capturer.Stop();
                        if (winner != tcs.Task || capturedBgra == null || capturedW <= 0)
                            throw new Exception("Capture test timed out or returned empty frame.");
                    }

                    // Step 2: Test G.722 audio codec
                    var audioEnc = new SIPSorcery.Media.AudioEncoder();
                    // First throws when no G722 format is listed, which lands in the catch below
                    // as a test failure.
                    var g722Format = audioEnc.SupportedFormats.First(f => f.FormatName == "G722");
                    short[] pcm = new short[320]; // 20ms at 16kHz (320 samples)
                    // A sine stepping 0.2 radians per sample at amplitude 8000 gives the codec a
                    // non-silent signal.
                    for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(Math.Sin(i * 0.2) * 8000);
                    byte[] encodedAudio = audioEnc.EncodeAudio(pcm, g722Format);
                    short[] decodedAudio = audioEnc.DecodeAudio(encodedAudio, g722Format);
                    // G.722 codes 16 kHz audio at 64 kbit/s, so 320 samples must give 160 bytes
                    // and decode back to 320 samples; any other length fails the test.
                    if (encodedAudio.Length != 160 || decodedAudio.Length != 320)
                        throw new Exception($"G722 audio encode/decode mismatch: enc={encodedAudio.Length}, dec={decodedAudio.Length}");
                    EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] G722 16kHz Wideband Audio Codec OK: 320 samples -> {encodedAudio.Length} bytes -> {decodedAudio.Length} samples");

                    // Step 3: Test VP8 encode/decode roundtrip with the real captured frame
                    var videoCodec = new VpxVideoEncoder { TargetKbps = 6000 };
                    using (var encoder = videoCodec)
                    {
                        // Encodes the captured BGRA frame, then decodes it to BGR, the layout the
                        // viewer window is given.
                        byte[] encoded = encoder.EncodeVideo(
                            capturedW, capturedH, capturedBgra!,
                            VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);
                        if (encoded == null || encoded.Length == 0)
                            throw new Exception("VP8 video encoder failed to encode captured frame.");

                        var decodedFrames = encoder.DecodeVideo(encoded, VideoPixelFormatsEnum.Bgr, VideoCodecsEnum.VP8)?.ToList();
                        if (decodedFrames == null || decodedFrames.Count == 0 || decodedFrames[0].Sample == null || decodedFrames[0].Width == 0)
                            throw new Exception("VP8 video decoder failed to decode test frame.");

                        var decoded = decodedFrames[0];
                        EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] VP8 Codec Roundtrip OK: {capturedW}x{capturedH} -> {encoded.Length}B -> {decoded.Width}x{decoded.Height} BGR");

                        // Show a remote video viewer window with the decoded remote frame
                        var viewerTest = new EVTAREL.Screencast.UI.RemoteVideoViewerWindow("Test Peer");
                        // Shows the decoded frame for 300 ms to check that the viewer renders it.
                        viewerTest.UpdateFrame(decoded.Sample, (int)decoded.Width, (int)decoded.Height, "Test Peer");
                        viewerTest.Show();
                        await Task.Delay(300);
                        viewerTest.Close();
                    }

                    // Step 4: Test Window Picker Window UI
                    var pickerTest = new EVTAREL.Screencast.UI.ScreenPickerWindow("Test Peer");
                    pickerTest.Show();
                    await Task.Delay(500);
                    pickerTest.Close();

                    // Step 5: Test floating bar and ScreencastEngine lifecycle bootstrapping
                    _engine = new ScreencastEngine(targetHwnd, serverUrl, token, "test_call", username, "test_peer");
                    _presenterBar = new FloatingPresenterBar(_engine);
                    _presenterBar.Show();
                    _presenterBar.UpdateStatus($"Test OK: {capturedW}x{capturedH} VP8 + G722");
                    await Task.Delay(1500);
                    _presenterBar.Close();

                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    EVTAREL.Screencast.Services.ScreencastSentinelService.Shared.ReportHandledException(ex, source: "EVTAREL.Screencast.SelfTest");
                    // Failure details go to a temp log file and to standard error, both passed
                    // through SanitizeText. A failure writing the file is ignored, so exit code 1
                    // is still set.
                    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "evtarel_screencast_test_error.log"), "\r\nEXCEPTION:\r\n" + EVTAREL.Screencast.Services.ScreencastSentinelService.SanitizeText(ex.ToString())); } catch { }
                    Console.Error.WriteLine("TEST FAILED: " + EVTAREL.Screencast.Services.ScreencastSentinelService.SanitizeText(ex.Message));
                    Shutdown(1);
                }
                
                return;
            }

            // Enforce auth on all launches before any mode branches.
            if (!EVTAREL.Screencast.App.ValidateLaunchAuth(callId, token, out string? authError))
            {
                EVTAREL.Screencast.Logging.ScreencastLogger.Warn($"[App] Rejected launch: {authError}");
                // Only a blank call id shows the usage dialog; other validation failures exit with
                // code 1 and a log line.
                if (string.IsNullOrWhiteSpace(callId))
                {
                    EVTAREL.Screencast.UI.ScreencastLuxuryDialog.Show(
                        "EVTAREL Screencast must be launched from Microsoft Project with active call parameters.\n\n" +
                        "Usage:\n" +
                        "EVTAREL.Screencast.exe --picker --server=<url> --call-id=<id> --token-stdin",
                        "EVTAREL Screencast", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown(1);
                return;
            }

            // --command= makes this launch a one-shot sender. The command goes to the running
            // instance for the same call id, and the process exits 0 whether or not delivery
            // succeeded.
            if (!string.IsNullOrWhiteSpace(ipcCommand))
            {
                await TrySendIpcCommandToExistingInstanceAsync(callId, ipcCommand, 800);
                Shutdown(0);
                return;
            }

            // A screen-share launch first asks a running instance for this call to open its
            // picker. If one accepts, the share continues there and this process exits. Audio-only
            // launches skip forwarding and always start their own engine.
            if (!audioOnlyMode && !useWebcamMode)
            {
                bool forwarded = await TrySendIpcCommandToExistingInstanceAsync(callId, "SHOW_PICKER");
                if (forwarded)
                {
                    EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] Forwarded SHOW_PICKER to active call engine for callId={callId}.");
                    Shutdown(0);
                    return;
                }
            }
            else if (useWebcamMode)
            {
                // A webcam launch likewise tries to start the camera on a running instance before
                // starting a new engine.
                bool forwarded = await TrySendIpcCommandToExistingInstanceAsync(callId, "START_WEBCAM");
                if (forwarded)
                {
                    EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] Forwarded START_WEBCAM to active call engine for callId={callId}.");
                    Shutdown(0);
                    return;
                }
            }

            // Resolved only after the forwarding attempts, since only a process that keeps running
            // needs it.
            bool isVoiceCallHost = ResolveIsVoiceCallHost(audioOnlyMode, useWebcamMode, hasVoiceHostFlag, hostPid);

            try
            {
                // Audio-only mode or webcam-only mode: Called by WinProj WPF for native voice or webcam call. Skip capture and picker UI!
                if (audioOnlyMode || useWebcamMode)
                {
                    // The listener starts before the engine exists so later commands reach this
                    // instance; commands that arrive before _engine is set find it null and do
                    // nothing.
                    StartIpcServer(callId, targetUsername, fps);
                    EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] Starting in {(useWebcamMode ? "Webcam Video" : "Voice Call Audio")} mode for callId={callId}...");
                    _engine = new ScreencastEngine(
                        targetHwnd,
                        serverUrl,
                        token,
                        callId,
                        username,
                        targetUsername,
                        null, // targetScreenBounds
                        isInitiator,
                        isGroupCall,
                        projectFile,
                        taskId,
                        taskName,
                        wbs,
                        audioInputDeviceId,
                        audioInputDeviceName,
                        audioOutputDeviceId,
                        audioOutputDeviceName)
                    {
                        IsVoiceCallHost = true
                    };
                    // Viewer events are wired before StartAsync, so the first remote frames and
                    // state changes are not missed.
                    WireViewerEvents(_engine, targetUsername);
                    // When the engine reports the call ended, shutdown is posted to the dispatcher
                    // unless the app is already shutting down.
                    _engine.OnCallEnded += () =>
                    {
                        if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                        {
                            Dispatcher.BeginInvoke(new Action(() => Shutdown(0)));
                        }
                    };
                    // No presenter bar in this mode. The method returns after startup, and the
                    // process stays alive because of the explicit shutdown mode.
                    await _engine.StartAsync(fps, startScreenCaptureImmediately: false);

                    // If started natively as a video webcam call session (--webcam),
                    // start the outgoing camera capture immediately.
                    if (useWebcamMode)
                    {
                        // --webcam starts the outgoing camera right after the engine starts;
                        // --audio-only does not.
                        await _engine.StartWebcamAsync(fps);
                    }
                    return;
                }

                // Show the picker when requested or when no valid target window was given.
                if (forcePicker || targetHwnd == IntPtr.Zero || !Win32Interop.IsWindow(targetHwnd))
                {
                    // The picker opens when --picker was given, or when the handle is zero or no
                    // longer names a window. ShowDialog blocks startup until the user chooses or
                    // cancels.
                    var picker = new ScreenPickerWindow(targetUsername);
                    bool? result = picker.ShowDialog();
                    if (result != true)
                    {
                        // Cancel exits a standalone launch. A voice host instead starts its engine
                        // with a zero window handle, so voice and remote video keep running.
                        if (ShouldExitOnPickerCancel(isVoiceCallHost))
                        {
                            EVTAREL.Screencast.Logging.ScreencastLogger.Info(
                                "[App] Screen selection cancelled on standalone launch; exiting without audio capture.");
                            Shutdown(0);
                            return;
                        }

                        // Embedded WinProj voice-call host: a picker cancel must NOT kill the call window.
                        // Start the engine without screen share and keep the call alive.
                        StartIpcServer(callId, targetUsername, fps);
                        EVTAREL.Screencast.Logging.ScreencastLogger.Info(
                            "[App] Screen selection cancelled by user; continuing call in voice + remote-video mode.");
                        _engine = new ScreencastEngine(
                            IntPtr.Zero,
                            serverUrl,
                            token,
                            callId,
                            username,
                            targetUsername,
                            null, // targetScreenBounds
                            isInitiator,
                            isGroupCall,
                            projectFile,
                            taskId,
                            taskName,
                            wbs,
                            audioInputDeviceId,
                            audioInputDeviceName,
                            audioOutputDeviceId,
                            audioOutputDeviceName);
                        _engine.IsVoiceCallHost = true;
                        WireViewerEvents(_engine, targetUsername);
                        _engine.OnCallEnded += () =>
                        {
                            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                            {
                                Dispatcher.BeginInvoke(new Action(() => Shutdown(0)));
                            }
                        };
                        await _engine.StartAsync(fps, startScreenCaptureImmediately: false);
                        return;
                    }
                    // The picker's handle and screen bounds replace the argument values for the
                    // engine built below.
                    targetHwnd = picker.SelectedHwnd;
                    targetScreenBounds = picker.SelectedScreenBounds;
                    EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] User selected: Title='{picker.SelectedTitle}' HWND=0x{targetHwnd.ToInt64():X} Bounds={targetScreenBounds}");
                }

                // Start IPC Named Pipe server listener BEFORE creating Engine (so events/muting can be piped)
                StartIpcServer(callId, targetUsername, fps);

                // Create actual ScreencastEngine with target window
                _engine = new ScreencastEngine(
                    targetHwnd,
                    serverUrl,
                    token,
                    callId,
                    username,
                    targetUsername,
                    targetScreenBounds,
                    isInitiator,
                    isGroupCall,
                    projectFile,
                    taskId,
                    taskName,
                    wbs,
                    audioInputDeviceId,
                    audioInputDeviceName,
                    audioOutputDeviceId,
                    audioOutputDeviceName)
                {
                    IsVoiceCallHost = isVoiceCallHost
                };

                // Show floating presenter bar
                _presenterBar = new FloatingPresenterBar(_engine);
                // The bar becomes MainWindow; with the explicit shutdown mode, closing it does not
                // end the app.
                base.MainWindow = _presenterBar;

                WireViewerEvents(_engine, targetUsername);
                _engine.OnCallEnded += () =>
                {
                    if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    {
                        Dispatcher.BeginInvoke(new Action(() => Shutdown(0)));
                    }
                };

                _presenterBar.Show();

                EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] Presenter bar shown, starting WebRTC engine...");
                // Unlike the voice paths, this call starts screen capture at once (the default) instead of
                // startScreenCaptureImmediately: false.
                await _engine.StartAsync(fps);
                EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] Engine.StartAsync completed successfully. Live stream running.");
            }
            catch (Exception ex)
            {
                // Any startup failure is reported, then pending reports get at most 1.5 seconds to
                // flush before the process exits with code 1.
                EVTAREL.Screencast.Services.ScreencastSentinelService.Shared.ReportHandledException(ex, source: "EVTAREL.Screencast.OnStartup");
                try
                {
                    using var flushCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
                    await EVTAREL.Screencast.Services.ScreencastSentinelService.Shared.FlushPendingReportsAsync(flushCts.Token);
                }
                catch { }
                EVTAREL.Screencast.Logging.ScreencastLogger.Error($"[App] Error starting screencast", ex);
                // The error dialog is skipped for audio-only launches; webcam and screen-share
                // launches show it.
                if (!audioOnlyMode)
                {
                    EVTAREL.Screencast.UI.ScreencastLuxuryDialog.Show($"Failed to start presentation stream:\n\n{ex.Message}", "EVTAREL Screencast Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Shutdown(1);
            }
        }

        /// <summary>
        /// Connects engine events to the viewer window and the peer bookkeeping. State changes
        /// update the two peer collections under _remoteVideoLock and then finish on the
        /// dispatcher. Decoded frames are filtered against recently stopped peers, open the viewer
        /// on the first frame, and otherwise go straight to the current window. defaultPeerName
        /// stands in for events that carry no peer name.
        /// </summary>
        private void WireViewerEvents(ScreencastEngine engine, string? defaultPeerName)
        {
            // Network quality and local preview frames reach the viewer only when one exists; a
            // later window reads the current quality from the engine in EnsureViewerWindow.
            engine.OnNetworkQualityChanged += snap =>
            {
                _viewerWindow?.UpdateNetworkQuality(snap);
            };
            engine.OnLocalWebcamPreviewFrame += (bgr, w, h, s) =>
            {
                _viewerWindow?.UpdateLocalPreviewFrame(bgr, w, h, s);
            };
            // Turning the webcam on always opens and activates the viewer with the local state.
            // Turning it off hides the viewer only when no remote peer is still sending video.
            engine.OnLocalWebcamStateChanged += (isCamActive, camCount) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ShouldOpenViewerOnLocalWebcamChanged(isCamActive))
                    {
                        EnsureViewerWindow(defaultPeerName, showWindow: true)!.SetLocalWebcamState(true, camCount);
                        return;
                    }

                    _viewerWindow?.SetLocalWebcamState(false, camCount);
                    bool shouldHide;
                    lock (_remoteVideoLock)
                    {
                        shouldHide = ShouldHideViewerWindow(_activeRemoteVideoPeers.Count, isLocalWebcamActive: false);
                    }
                    if (shouldHide && _viewerWindow != null)
                    {
                        // Clearing the flag lets the next remote frame open the viewer again.
                        _hasAutoOpenedViewerForStream = false;
                        _viewerWindow.ClearFrame();
                        _viewerWindow.Hide();
                    }
                }));
            };
            engine.OnRemoteVideoStateChanged += (isActive, fromPeer) =>
            {
                // Events without a peer name share one key, either the default peer name or a
                // fixed placeholder, so their starts and stops pair up.
                string peerKey = string.IsNullOrWhiteSpace(fromPeer)
                    ? (defaultPeerName ?? "__remote__")
                    : fromPeer.Trim();
                bool shouldHide;
                lock (_remoteVideoLock)
                {
                    if (isActive)
                    {
                        // A restarted peer leaves the recently stopped list, so its frames are no
                        // longer dropped.
                        _recentlyStoppedVideoPeers.Remove(peerKey);
                        _activeRemoteVideoPeers.Add(peerKey);
                        shouldHide = false;
                    }
                    else
                    {
                        // Recording the stop time starts the 2.5-second window in which late
                        // frames for this peer are discarded.
                        _recentlyStoppedVideoPeers[peerKey] = DateTime.UtcNow;

                        // A stop without a peer name clears every remote video peer;
                        // a named stop removes only that peer.
                        if (string.IsNullOrWhiteSpace(fromPeer))
                        {
                            _activeRemoteVideoPeers.Clear();
                        }
                        else
                        {
                            _activeRemoteVideoPeers.Remove(peerKey);
                        }
                        // The hide decision is taken under the lock from the updated count and the
                        // engine's webcam state, then applied on the dispatcher.
                        shouldHide = ShouldHideViewerWindow(
                            _activeRemoteVideoPeers.Count,
                            _engine?.IsWebcamActive ?? false);
                    }
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isActive)
                    {
                        _hasAutoOpenedViewerForStream = true;
                        // A start opens or raises the viewer and refreshes its webcam controls
                        // from the engine.
                        EnsureViewerWindow(fromPeer ?? defaultPeerName, showWindow: true)!.SetLocalWebcamState(
                            _engine?.IsWebcamActive ?? false,
                            _engine?.CameraCount ?? 0);
                        return;
                    }

                    // Same key rule as above. An unnamed stop clears the whole frame, while a
                    // named stop removes only that peer's frame.
                    string stopKey = string.IsNullOrWhiteSpace(fromPeer)
                        ? (defaultPeerName ?? "__remote__")
                        : fromPeer.Trim();
                    if (string.IsNullOrWhiteSpace(fromPeer))
                    {
                        _viewerWindow?.ClearFrame();
                    }
                    else
                    {
                        _viewerWindow?.RemovePeerFrame(stopKey);
                    }

                    // Hiding also clears what is shown and resets the auto-open flag.
                    if (shouldHide)
                    {
                        _hasAutoOpenedViewerForStream = false;
                        if (_viewerWindow != null)
                        {
                            _viewerWindow.ClearFrame();
                            _viewerWindow.Hide();
                        }
                    }
                }));
            };
            // On call end the viewer is closed through AllowCloseAndClose and forgotten; errors
            // are swallowed because the app is ending.
            engine.OnCallEnded += () =>
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _viewerWindow?.ClearFrame();
                        _viewerWindow?.AllowCloseAndClose();
                        _viewerWindow = null;
                    }
                    catch { }
                }));
            };
            // Frames that are null, have dimensions TryValidateBgr24Dimensions rejects, or are
            // shorter than the length it reports are dropped before any bookkeeping.
            engine.OnRemoteVideoFrameDecoded += (bgr, w, h, fromPeer) =>
            {
                if (bgr == null
                    || !RemoteVideoViewerWindow.TryValidateBgr24Dimensions(w, h, out var expectedLength)
                    || bgr.Length < expectedLength)
                {
                    return;
                }

                string peerKey = string.IsNullOrWhiteSpace(fromPeer)
                    ? (defaultPeerName ?? "__remote__")
                    : fromPeer.Trim();

                lock (_remoteVideoLock)
                {
                    // Drops a frame for a peer stopped less than 2500 ms ago that has not
                    // restarted. Example: after a stop at 0 ms, a frame at 1200 ms is dropped; a
                    // frame at 3000 ms removes the entry and goes on.
                    if (_recentlyStoppedVideoPeers.TryGetValue(peerKey, out var stoppedAtUtc))
                    {
                        bool stillShuttingDown = (DateTime.UtcNow - stoppedAtUtc).TotalMilliseconds < 2500;
                        if (stillShuttingDown && !_activeRemoteVideoPeers.Contains(peerKey))
                        {
                            return;
                        }

                        _recentlyStoppedVideoPeers.Remove(peerKey);
                    }
                }

                // The viewer opens when a remote video stream begins.
                if (_viewerWindow == null && !_hasAutoOpenedViewerForStream)
                {
                    // Set before dispatching, so frames that arrive before the window exists
                    // return below instead of queuing more open requests. After the user closes
                    // the viewer the flag stays set, so frames are skipped until a start or webcam
                    // event reopens it or a hide resets the flag.
                    _hasAutoOpenedViewerForStream = true;
                    // Only expectedLength bytes are copied into a new array, so the deferred
                    // dispatcher call works on its own data rather than on the event's array.
                    byte[] firstFrameCopy = new byte[expectedLength];
                    Buffer.BlockCopy(bgr, 0, firstFrameCopy, 0, expectedLength);

                    if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Open the remote viewer with the first frame.
                            var viewer = EnsureViewerWindow(fromPeer ?? defaultPeerName, showWindow: true)!;
                            viewer.UpdateFrame(firstFrameCopy, w, h, fromPeer ?? defaultPeerName);
                        }));
                    }
                    return;
                }

                // The viewer may have been closed meanwhile; skip the frame then.
                var vw = _viewerWindow;
                if (vw == null) return;
                vw.UpdateFrame(bgr, w, h, fromPeer ?? defaultPeerName);
            };
        }

        /// <summary>
        /// Returns the single viewer, creating it on first use; every caller runs on the
        /// dispatcher. A new window gets the switch-camera hook, a Closed handler that forgets it,
        /// and the engine's current network quality. An existing window only takes a non-blank peer
        /// name. With showWindow it is shown, restored from minimized and activated.
        /// </summary>
        private RemoteVideoViewerWindow? EnsureViewerWindow(string? peerName, bool showWindow)
        {
            if (_viewerWindow == null)
            {
                _viewerWindow = new RemoteVideoViewerWindow(peerName);
                _viewerWindow.SwitchCameraRequested += () =>
                {
                    // The switch runs off the UI thread at a fixed 30 fps, not at the launch --fps
                    // value.
                    _ = System.Threading.Tasks.Task.Run(() => _engine?.SwitchCameraAsync(30));
                };
                _viewerWindow.Closed += (_, _) =>
                {
                    // Clearing the field lets the next EnsureViewerWindow build a fresh window.
                    _viewerWindow = null;
                };
                if (_engine != null)
                {
                    _viewerWindow.UpdateNetworkQuality(_engine.CurrentNetworkQuality);
                }
            }
            else if (!string.IsNullOrWhiteSpace(peerName))
            {
                _viewerWindow.SetRemotePeerName(peerName);
            }

            if (showWindow)
            {
                if (!_viewerWindow.IsVisible) _viewerWindow.Show();
                if (_viewerWindow.WindowState == WindowState.Minimized)
                {
                    _viewerWindow.WindowState = WindowState.Normal;
                }
                _viewerWindow.Activate();
            }

            return _viewerWindow;
        }

        /// <summary>
        /// Runs a background loop that accepts one client at a time on this call's pipe, reads one
        /// line, and passes it to HandleIpcCommand on that background thread. The loop ends only
        /// when _ipcCts is cancelled.
        /// </summary>
        private void StartIpcServer(string callId, string? targetUsername, int fps)
        {
            _ipcCts = new CancellationTokenSource();
            var token = _ipcCts.Token;
            string pipeName = EVTAREL.Screencast.App.GetPipeName(callId);

            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Only one server instance may exist for the name at a time. Each accepted
                        // client gets a fresh instance, which is disposed after its line is read.
                        using var server = new NamedPipeServerStream(
                            pipeName,
                            PipeDirection.In,
                            maxNumberOfServerInstances: 1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                        // Waits for a client; cancelling the loop token ends the wait with
                        // OperationCanceledException.
                        await server.WaitForConnectionAsync(token);

                        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                        // Each client has 1.5 seconds to send its line; a stalled client times out
                        // without stopping the loop.
                        readCts.CancelAfter(1500);
                        using var reader = new StreamReader(
                            server,
                            Encoding.UTF8,
                            detectEncodingFromByteOrderMarks: false,
                            bufferSize: 1024,
                            leaveOpen: true);
                        var lineSb = new StringBuilder();
                        var buf = new char[1];
                        // Reads one character at a time up to LF, end of stream or 4096
                        // characters. CR is dropped so CRLF senders work, and only the first line
                        // of a connection is used.
                        while (lineSb.Length < 4096)
                        {
                            int read = await reader.ReadAsync(buf.AsMemory(0, 1), readCts.Token).ConfigureAwait(false);
                            if (read <= 0 || buf[0] == '\n') break;
                            if (buf[0] != '\r') lineSb.Append(buf[0]);
                        }
                        // A blank line is dropped without being logged or handled.
                        string cmd = lineSb.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(cmd))
                        {
                            EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] Received IPC command on {pipeName}: {cmd}");
                            HandleIpcCommand(cmd, targetUsername, fps);
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Cancellation of the loop token ends listening for good.
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // Only the per-client timeout fired, so the loop goes on to the next
                        // client.
                        EVTAREL.Screencast.Logging.ScreencastLogger.Warn("[App] IPC client read timed out.");
                    }
                    catch (Exception ex)
                    {
                        EVTAREL.Screencast.Logging.ScreencastLogger.Warn($"[App] IPC server loop warning: {ex.Message}");
                        // A short pause after other errors keeps a failing pipe from spinning.
                        await Task.Delay(200, token);
                    }
                }
            }, token);
        }

        /// <summary>
        /// Maps one command line, matched case-insensitively, to engine, bar or viewer actions;
        /// unknown commands are ignored. It runs on the listener's thread, so UI work is posted to
        /// the dispatcher and longer engine calls go to the thread pool without being awaited, and
        /// the listener can accept the next client at once.
        /// </summary>
        private void HandleIpcCommand(string cmd, string? targetUsername, int fps)
        {
            if (cmd.Equals("MUTE:1", StringComparison.OrdinalIgnoreCase))
            {
                // MUTE:1 mutes and MUTE:0 unmutes outgoing audio; any other MUTE value matches no
                // branch and is ignored.
                _engine?.SetAudioMuted(true);
            }
            else if (cmd.Equals("MUTE:0", StringComparison.OrdinalIgnoreCase))
            {
                _engine?.SetAudioMuted(false);
            }
            else if (cmd.Equals("STOP_SCREEN", StringComparison.OrdinalIgnoreCase))
            {
                // Dispatcher.InvokeAsync to safely mutate UIElements from the background IPC reader thread
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    // In a voice/webcam host, stop only the screen leg and keep the call running.
                    if (_engine == null || _engine.IsVoiceCallHost)
                    {
                        // With no engine only the bar is hidden; a voice host stops just the
                        // screen leg and keeps the call.
                        if (_engine != null)
                        {
                            await _engine.StopScreenShareOnlyAsync();
                        }
                        _presenterBar?.Hide();
                    }
                    else
                    {
                        // Standalone mode: end the call and the app.
                        await (_engine?.StopAsync() ?? Task.CompletedTask);
                        _presenterBar?.ForceCloseFromHost();
                        Shutdown(0);
                    }
                });
            }
            else if (cmd.Equals("STOP_CALL", StringComparison.OrdinalIgnoreCase))
            {
                // STOP_CALL ends the call in every mode, waits for StopAsync on the dispatcher,
                // then exits with code 0.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    if (_engine != null)
                    {
                        await _engine.StopAsync();
                    }
                    Shutdown(0);
                });
            }
            else if (cmd.StartsWith("SET_AUDIO_IN:", StringComparison.OrdinalIgnoreCase))
            {
                // WinMmAudioDevices.DecodeIpcDevicePayload splits the text after the prefix into a
                // device id and name; the same decoder serves SET_AUDIO_OUT and SET_CAMERA.
                var (devId, devName) = WinMmAudioDevices.DecodeIpcDevicePayload(cmd.Substring("SET_AUDIO_IN:".Length));
                _ = Task.Run(() => _engine?.SetAudioInputDevice(devId, devName));
            }
            else if (cmd.StartsWith("SET_AUDIO_OUT:", StringComparison.OrdinalIgnoreCase))
            {
                var (devId, devName) = WinMmAudioDevices.DecodeIpcDevicePayload(cmd.Substring("SET_AUDIO_OUT:".Length));
                _ = Task.Run(() => _engine?.SetAudioOutputDevice(devId, devName));
            }
            else if (cmd.Equals("TOGGLE_WEBCAM", StringComparison.OrdinalIgnoreCase))
            {
                // The webcam toggle, start, stop and switch commands all use the launch fps.
                _ = Task.Run(async () =>
                {
                    if (_engine != null) await _engine.ToggleWebcamAsync(fps).ConfigureAwait(false);
                });
            }
            else if (cmd.Equals("START_WEBCAM", StringComparison.OrdinalIgnoreCase))
            {
                _ = Task.Run(async () =>
                {
                    if (_engine != null) await _engine.StartWebcamAsync(fps).ConfigureAwait(false);
                });
            }
            else if (cmd.Equals("STOP_WEBCAM", StringComparison.OrdinalIgnoreCase))
            {
                _ = Task.Run(async () =>
                {
                    if (_engine != null) await _engine.StopWebcamAsync(true).ConfigureAwait(false);
                });
            }
            else if (cmd.Equals("SWITCH_CAMERA", StringComparison.OrdinalIgnoreCase))
            {
                _ = Task.Run(async () =>
                {
                    if (_engine != null) await _engine.SwitchCameraAsync(fps).ConfigureAwait(false);
                });
            }
            else if (cmd.StartsWith("SET_CAMERA:", StringComparison.OrdinalIgnoreCase))
            {
                var (camId, camName) = WinMmAudioDevices.DecodeIpcDevicePayload(cmd.Substring("SET_CAMERA:".Length));
                _ = Task.Run(async () =>
                {
                    if (_engine != null) await _engine.SelectCameraDeviceAsync(camId, camName, fps).ConfigureAwait(false);
                });
            }
            else if (cmd.Equals("SHOW_VIEWER", StringComparison.OrdinalIgnoreCase))
            {
                // Explicit request from the host to open the viewer.
                Dispatcher.InvokeAsync(() =>
                {
                    // SHOW_VIEWER opens the viewer even with no remote video and syncs its webcam
                    // controls with the engine.
                    EnsureViewerWindow(targetUsername, showWindow: true)!.SetLocalWebcamState(
                        _engine?.IsWebcamActive ?? false,
                        _engine?.CameraCount ?? 0);
                });
            }
            else if (cmd.Equals("TOGGLE_ANNOTATION", StringComparison.OrdinalIgnoreCase))
            {
                _presenterBar?.ToggleAnnotationToolbar();
            }
            else if (cmd.Equals("CLEAR_ANNOTATION", StringComparison.OrdinalIgnoreCase))
            {
                _engine?.AnnotationModel.Clear();
            }
            else if (cmd.Equals("TOGGLE_WEBCAM_PIP", StringComparison.OrdinalIgnoreCase))
            {
                _ = Task.Run(async () =>
                {
                    // The picture-in-picture webcam uses a fixed 20 fps rather than the launch
                    // value.
                    if (_engine != null) await _engine.ToggleWebcamPipAsync(20).ConfigureAwait(false);
                });
            }
            else if (cmd.Equals("TOGGLE_SYSTEM_AUDIO", StringComparison.OrdinalIgnoreCase))
            {
                if (_engine != null)
                {
                    // Flips the engine's current system-audio sharing state.
                    _engine.SetSystemAudioShareEnabled(!_engine.IsSystemAudioShareEnabled);
                }
            }
            else if (cmd.Equals("TOGGLE_RECORDING", StringComparison.OrdinalIgnoreCase))
            {
                _presenterBar?.ToggleMeetingRecordingFromIpc();
            }
            else if (cmd.Equals("SHOW_PICKER", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.InvokeAsync(async () =>
                {
                    // Ignored while a picker is already open or before the engine exists. The flag
                    // is set before the modal dialog, so a SHOW_PICKER arriving during it returns
                    // here.
                    if (_isPickerOpen || _engine == null) return;
                    _isPickerOpen = true;
                    try
                    {
                        var picker = new ScreenPickerWindow(targetUsername);
                        bool? result = picker.ShowDialog();
                        if (result == true && _engine != null)
                        {
                            EVTAREL.Screencast.Logging.ScreencastLogger.Info($"[App] Picker selected over active call: Title='{picker.SelectedTitle}' HWND=0x{picker.SelectedHwnd.ToInt64():X} Bounds={picker.SelectedScreenBounds}");
                            // A voice host started without a bar gets one now, and it becomes
                            // MainWindow.
                            if (_presenterBar == null)
                            {
                                _presenterBar = new FloatingPresenterBar(_engine);
                                base.MainWindow = _presenterBar;
                            }
                            // The screen share starts before the bar is shown for presentation.
                            await _engine.StartScreenShareAsync(picker.SelectedHwnd, picker.SelectedScreenBounds, fps);
                            _presenterBar.ShowForPresentation();
                        }
                    }
                    catch (Exception ex)
                    {
                        ScreencastSentinelService.Shared.ReportHandledException(ex, "EVTAREL.Screencast.ShowPicker", true);
                        ScreencastLogger.Error("[App] Error starting screen share from picker", ex);
                        try
                        {
                            // On an active voice-call host, never kill the call -- only hide an orphan share bar.
                            if (_presenterBar != null)
                            {
                                // On failure a voice host only hides the bar and keeps the call;
                                // in standalone mode the bar is left as it is.
                                if (_engine?.IsVoiceCallHost == true)
                                {
                                    _presenterBar.Hide();
                                }
                            }
                        }
                        catch { }
                    }
                    finally
                    {
                        // Cleared in finally, so a failed attempt does not block later pickers.
                        _isPickerOpen = false;
                    }
                });
            }
        }

        /// <summary>
        /// Teardown order: cancel the pipe listener so no command arrives mid-teardown, close the
        /// viewer, stop and dispose the engine, then dispose the sentinel. The listener and viewer
        /// steps each swallow their own errors.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try { _ipcCts?.Cancel(); } catch { }
            try { _ipcCts?.Dispose(); _ipcCts = null; } catch { }
            try
            {
                _viewerWindow?.AllowCloseAndClose();
                _viewerWindow = null;
            }
            catch { }

            _engine?.Stop();
            _engine?.Dispose();
            try { ScreencastSentinelService.Shared.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
