/*
 * Keeps one authenticated WebSocket open to the call signaling server, sends the join for the
 * configured call, and turns inbound JSON frames into typed events for offers, answers, ICE
 * candidates, media toggles, keyframe requests, group rosters and call endings. ConnectAsync opens
 * the first socket and then starts a background supervisor. The supervisor runs the receive loop
 * and a ping watchdog, and after any drop it waits with backoff and opens a replacement through
 * the same open routine. Every outgoing message goes through SendJsonAsync, which serializes
 * writes on one semaphore and holds non-ping messages in a bounded queue while no socket is open.
 * Each successful open re-sends the join messages and then drains that queue. A shared
 * explicit-close flag stops both the supervisor and further queueing; it is set by ending or
 * leaving the call, by an accepted remote end signal, or by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Screencast.Logging;

namespace EVTAREL.Screencast.WebRtc
{
    /// <summary>
    /// Signaling/control WebSocket client for screencast sharing.
    ///
    /// Reliability contract:
    ///  - Exactly ONE WebSocket at a time. Reconnect runs in a SINGLE supervisor task; a
    ///    new ClientWebSocket is only created after the previous one has dropped
    ///    (never two sockets connecting in parallel).
    ///  - A single CancellationTokenSource per connection is owned by the supervisor.
    ///  - Application heartbeat every 25s + watchdog: if no frame is received for 60s the
    ///    physical socket is force-closed so the supervisor reconnects instead of dying.
    ///  - Exponential backoff: 400ms, 1s, 2s, 4s, 8s (+/-20% jitter), cap 8s.
    ///  - Sends are serialized with a SemaphoreSlim so concurrent join_call / keyframe /
    ///    ICE callers never collide ("parallel SendAsync" errors).
    /// </summary>
    public class SignalingClient : IDisposable
    {
        /// <summary>
        /// Upper bound on a single inbound WebSocket message. Control-signaling frames are
        /// tiny; anything above this is either a stream desync or a hostile/buggy peer, so we
        /// drop it (and bail out of the read loop) instead of buffering unboundedly.
        /// </summary>
        internal const int MaxInboundMessageBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Call identity is captured once by the constructor and reused on every reconnect. The
        /// same client id is therefore presented on each new socket of one instance, and each join
        /// message carries the same call, user and target values.
        /// </summary>
        private readonly string _serverUrl;
        private readonly string _token;
        private readonly string _callId;
        private readonly string _username;
        private readonly string _targetUsername;
        private readonly string _projectFile;
        private readonly string _taskId;
        private readonly string _taskName;
        private readonly string _wbs;
        /// <summary>
        /// True when the caller asks for a group call, or when the call id starts with "group_" in
        /// any letter case. For example, a call id of "GROUP_42" is treated as a group call even if
        /// isGroupCall is false.
        /// </summary>
        private readonly bool _isGroupCall;
        private readonly string _clientId;

        /// <summary>
        /// _ws and _socketCts always describe the same physical socket and are replaced together
        /// under _socketLock. _cts is the session token from ConnectAsync; each socket token is
        /// linked to it, so cancelling _cts ends the current socket and the supervisor at once.
        /// </summary>
        private ClientWebSocket? _ws;
        private CancellationTokenSource? _cts;
        private CancellationTokenSource? _socketCts;

        // serializes sends across the WebSocket
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds serialized JSON texts that could not be sent while no socket was open. It holds at
        /// most 32 entries and is guarded by _queueLock, not by _sendLock.
        /// </summary>
        private readonly Queue<string> _pendingOutbound = new();
        private readonly object _queueLock = new();
        private readonly object _socketLock = new();

        // last time (Environment.TickCount64) any frame was received, for the watchdog
        private long _lastActivityTickMs;
        /// <summary>
        /// These flags are volatile because the supervisor, watchdog, receive loop and caller
        /// threads all read them without a lock. _hasConnectedOnce tells the first successful open
        /// apart from a reconnect.
        /// </summary>
        private volatile bool _explicitlyClosed;
        private volatile bool _hasConnectedOnce;
        private volatile bool _isDisposed;

        /// <summary>
        /// Most events are raised from the background receive loop or supervisor, not from the
        /// thread that called ConnectAsync or a Send method.
        /// </summary>
        public event Action? OnConnected;
        public event Action? OnReconnected;
        public event Action<string>? OnDisconnected;
        public event Action<string>? OnOfferReceived;
        public event Action<string>? OnAnswerReceived;
        public event Action? OnCallAccepted;
        /// <summary>
        /// The arguments are the candidate string, sdpMid and sdpMLineIndex, exactly as read from
        /// the frame; they are not normalized.
        /// </summary>
        public event Action<string, string?, int?>? OnRemoteIceCandidateReceived;
        public event Action<bool>? OnRemoteScreenShareToggled;
        public event Action? OnKeyFrameRequested;
        public event Action? OnCallEnded;

        // Group mesh events
        public event Action<string, string>? OnPeerOfferReceived;
        public event Action<string, string>? OnPeerAnswerReceived;
        /// <summary>
        /// The arguments are the normalized sender username, the candidate, sdpMid and
        /// sdpMLineIndex.
        /// </summary>
        public event Action<string, string, string, int?>? OnPeerIceCandidateReceived;
        /// <summary>
        /// The arguments are the sharing state and the normalized sender username.
        /// </summary>
        public event Action<bool, string>? OnRemoteScreenShareByPeerToggled;
        public event Action<bool, string>? OnRemoteCameraToggled;
        /// <summary>
        /// The arguments are the normalized callee and caller usernames taken from the accept
        /// frame; either one is empty when it is absent.
        /// </summary>
        public event Action<string, string>? OnPeerCallAccepted;
        public event Action<string>? OnPeerKeyFrameRequested;

        // Validation for destructive control signals (call_discard / call_ended / end_call /
        // call_end / group_call_ended / call_dismiss_elsewhere).
        // Without authorization, any same-call_id peer could tear the local session down by
        // forging one of those frames; this hook lets the embedding host reject unauthorized
        // tear-down before it reaches the UI. If unset, frames pass through unchanged.
        //
        // Signature: bool Authorizer(eventType, fromUsername, callerUsername, calleeUsername).
        public Func<string, string, string?, string?, bool>? CallEndAuthorizer { get; set; }

        /// <summary>
        /// Raised with the trimmed self_username that a group_call_roster frame carries, before the
        /// roster event for the same frame.
        /// </summary>
        public event Action<string>? OnCanonicalSelfUsernameReceived;
        /// <summary>
        /// The roster and participant lists are built by ParseParticipantsList: entries are
        /// trimmed, blank entries are skipped, and usernames are not normalized.
        /// </summary>
        public event Action<List<string>>? OnGroupCallRosterReceived;
        public event Action<string, List<string>>? OnGroupParticipantJoined;
        public event Action<string, List<string>>? OnGroupParticipantLeft;

        /// <summary>
        /// Reads _ws without taking _socketLock. It reports only whether the current socket is Open
        /// at the moment of the call.
        /// </summary>
        public bool IsConnected => _ws != null && _ws.State == WebSocketState.Open;

        internal static string NormalizeUser(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            return raw.Trim().TrimStart('@');
        }

        /// <summary>
        /// Maps the configured HTTP API base URL to the WebSocket signaling endpoint.
        /// Requires a parseable absolute https:// URL (wss:// in practice) so production
        /// signaling cannot fall back to plaintext ws://.
        /// </summary>
        internal static string BuildWebSocketUri(string serverUrl, string clientId)
            => BuildWebSocketUri(serverUrl, clientId, allowInsecureLoopback: false);

        /// <summary>
        /// Same as <see cref="BuildWebSocketUri(string,string)"/>, but when
        /// <paramref name="allowInsecureLoopback"/> is true plain http:// urls are
        /// permitted ONLY for loopback hosts (localhost / 127.0.0.1 / [::1]) so local
        /// debugging against a dev API still works. Remote hosts always require
        /// https:// and are mapped to wss://.
        /// </summary>
        internal static string BuildWebSocketUri(string serverUrl, string clientId, bool allowInsecureLoopback)
        {
            // Rejects a blank or relative URL, and any URL carrying user info (user:password
            // before the host), before the scheme is examined.
            if (string.IsNullOrWhiteSpace(serverUrl)
                || !Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var serverUri)
                || !string.IsNullOrEmpty(serverUri.UserInfo)
                || string.IsNullOrWhiteSpace(serverUri.Host))
            {
                throw new InvalidOperationException("Invalid signaling server URL.");
            }

            // Uri.Host keeps IPv6 brackets and a trailing dot. These are stripped and the host is
            // lowercased, so "[::1]" compares as "::1" and "LOCALHOST." as "localhost".
            var rawHost = serverUri.Host.Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
            var isLoopback = rawHost == "localhost"
                || rawHost == "127.0.0.1"
                || rawHost == "::1"
                || serverUri.IsLoopback;

            // https and wss are both accepted as secure and both map to wss.
            var isSecure = serverUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                || serverUri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase);
            // Plain http or ws is allowed only when the caller opts in and the host is loopback.
            // The public two-argument overload never opts in.
            var isInsecureLocalDev = allowInsecureLoopback && isLoopback
                && (serverUri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                    || serverUri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase));

            // For example, an http URL to a remote host, or an ftp URL, is refused here even when
            // allowInsecureLoopback is true.
            if (!isSecure && !isInsecureLocalDev)
            {
                throw new InvalidOperationException("Insecure non-HTTPS/WSS signaling URL rejected.");
            }

            // Loopback-only dev: preserve ws:// so local debug servers can pair with the desktop host.
            var wsScheme = isSecure ? "wss" : "ws";
            // Only the authority is kept: a base URL with path /api/v1 on port 8443 gives wss on
            // the same host and port with path /ws/calls. The client id is escaped as a query
            // value.
            return $"{wsScheme}://{serverUri.Authority}/ws/calls?client_id={Uri.EscapeDataString(clientId ?? string.Empty)}";
        }

        /// <summary>
        /// Attaches the normalized Bearer token as the HTTP Authorization header of the
        /// WebSocket handshake. Invoked from <see cref="OpenSingleSocketSessionAsync"/>
        /// immediately before ConnectAsync, so the token never appears in the
        /// connection URL. No-op when <paramref name="ws"/> is null or the normalized
        /// token is empty.
        /// </summary>
        internal static void ApplyAuthHeader(ClientWebSocket ws, string token)
        {
            // Removes CR and LF so a pasted token with line breaks cannot split the header value.
            // A token that is empty after cleaning adds no header.
            if (ws == null || string.IsNullOrWhiteSpace(token)) return;
            var cleanToken = token.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
            if (string.IsNullOrEmpty(cleanToken)) return;
            ws.Options.SetRequestHeader("Authorization", "Bearer " + cleanToken);
        }

        /// <summary>
        /// attempt 0 gives 400 ms, attempt 2 gives 2000 ms, and any attempt of 4 or more gives 8000
        /// ms. A negative attempt is clamped to the first step.
        /// </summary>
        internal static int ComputeReconnectDelayMs(int attempt)
        {
            int[] steps = { 400, 1000, 2000, 4000, 8000 };
            var index = attempt < 0 ? 0 : Math.Min(attempt, steps.Length - 1);
            return steps[index];
        }

        /// <summary>
        /// serverUrl must not be null, because its trailing slash is trimmed without a null check.
        /// A null token is treated as empty.
        /// </summary>
        public SignalingClient(
            string serverUrl,
            string token,
            string callId,
            string username,
            string? targetUsername = null,
            string? projectFile = null,
            string? taskId = null,
            string? taskName = null,
            string? wbs = null,
            bool isGroupCall = false)
        {
            _serverUrl = serverUrl.TrimEnd('/');
            // Stripped of CR/LF here as well, so the header applied on every reconnect uses the
            // cleaned value.
            _token = (token ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
            _callId = callId;
            _username = username;
            _targetUsername = string.IsNullOrWhiteSpace(targetUsername) ? null : targetUsername.Trim();
            _projectFile = projectFile;
            _taskId = taskId;
            _taskName = taskName;
            _wbs = wbs;
            _isGroupCall = isGroupCall || (!string.IsNullOrWhiteSpace(callId) && callId.StartsWith("group_", StringComparison.OrdinalIgnoreCase));
            // The machine name plus the first 8 hex digits of a new GUID, so two instances on one
            // machine still get distinct ids.
            _clientId = $"evtarel_screencast_{Environment.MachineName}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        }

        /// <summary>
        /// The token is never part of this URL, so the value logged through redactedEndpoint holds
        /// only the host, the path and the client id.
        /// </summary>
        private string BuildWsEndpoint(out string redactedEndpoint)
        {
            // Auth is carried exclusively by the Authorization header set in
            // OpenSingleSocketSessionAsync, never a token query param.
            var endpoint = BuildWebSocketUri(_serverUrl, _clientId);
            redactedEndpoint = endpoint;
            return endpoint;
        }

        /// <summary>
        /// Opens the first socket and starts the reconnect supervisor. It returns without doing
        /// anything when already connected or disposed.
        /// </summary>
        public async Task ConnectAsync()
        {
            if (IsConnected || _isDisposed) return;

            // Clearing the close flag lets an instance whose call was ended connect again with a
            // fresh session token.
            _explicitlyClosed = false;
            try { _cts?.Cancel(); } catch { }
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            try
            {
                // A failure of the first open propagates to the caller, and no supervisor is
                // started, so there is no automatic retry for the initial connect.
                await OpenSingleSocketSessionAsync(_cts.Token, isInitial: true).ConfigureAwait(false);

                // Started only after a successful open. The supervisor then owns every later
                // reconnect for this session token.
                _ = Task.Run(() => RunReconnectSupervisorAsync(_cts.Token), _cts.Token);
            }
            catch (Exception ex)
            {
                // Callers see the failure twice: once through OnDisconnected and once as the
                // rethrown exception.
                OnDisconnected?.Invoke(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Opens exactly one new ClientWebSocket, swaps it into the active socket fields,
        /// and runs the same join/flush/handler lifecycle as initial connect or reconnect.
        /// </summary>
        private async Task OpenSingleSocketSessionAsync(CancellationToken sessionCt, bool isInitial)
        {
            var endpoint = BuildWsEndpoint(out var redactedEndpoint);
            if (isInitial)
            {
                ScreencastLogger.Info($"[SignalingClient] Connecting to: {redactedEndpoint}");
            }
            else
            {
                ScreencastLogger.Info($"[SignalingClient] Reconnecting to: {redactedEndpoint}");
            }

            // KeepAliveInterval adds protocol-level pings every 25 s. These are separate from the
            // application ping sent by the watchdog.
            var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
            ApplyAuthHeader(ws, _token);

            // Linked to the session token, so Dispose cancels this socket. ForceReconnect can
            // cancel it alone without ending the session.
            var socketCts = CancellationTokenSource.CreateLinkedTokenSource(sessionCt);

            try
            {
                await ws.ConnectAsync(new Uri(endpoint), socketCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the first attempt logs at error level; failed reconnects are logged as
                // warnings by the supervisor.
                if (isInitial)
                {
                    ScreencastLogger.Error($"[SignalingClient] Connection error to {redactedEndpoint}", ex);
                }
                // A socket that never connected is disposed here, before the shared fields are
                // touched, so _ws keeps pointing at the previous socket.
                socketCts.Dispose();
                ws.Dispose();
                throw;
            }

            ClientWebSocket? oldWs;
            CancellationTokenSource? oldSocketCts;
            // Both fields are swapped under one lock, so the supervisor and ForceReconnect always
            // read a matching socket and token pair.
            lock (_socketLock)
            {
                oldWs = _ws;
                oldSocketCts = _socketCts;
                _ws = ws;
                _socketCts = socketCts;
            }

            // Cancelling the old socket token ends any receive loop still reading the replaced
            // socket.
            try { oldSocketCts?.Cancel(); oldSocketCts?.Dispose(); } catch { }
            try { oldWs?.Dispose(); } catch { }

            // Resets the watchdog clock, so time spent disconnected is not counted as silence on
            // the new socket.
            Interlocked.Exchange(ref _lastActivityTickMs, Environment.TickCount64);

            var wasReconnect = _hasConnectedOnce;
            _hasConnectedOnce = true;

            ScreencastLogger.Info(wasReconnect
                ? "[SignalingClient] WebSocket successfully reconnected!"
                : "[SignalingClient] WebSocket successfully connected!");

            // OnConnected fires only for the first open; later opens raise OnReconnected after the
            // queue has been flushed.
            if (!wasReconnect)
            {
                OnConnected?.Invoke();
            }

            // SendJsonAsync reads _ws, which now points at the new socket, so the join is written
            // before any queued message. Send failures are queued, not thrown.
            await SendJoinCallAsync().ConfigureAwait(false);

            // After a reconnect a group call re-registers with group_call_join, never
            // group_call_start.
            if (wasReconnect && _isGroupCall)
            {
                await SendGroupCallJoinAsync(isStart: false).ConfigureAwait(false);
            }

            // Drains only while this socket stays open. Messages left over stay queued for the
            // next open.
            await FlushPendingOutboundAsync(ws).ConfigureAwait(false);

            if (wasReconnect)
            {
                OnReconnected?.Invoke();
            }
        }

        /// <summary>
        /// Single supervisor task: owns all reconnect backoff and socket swap logic.
        /// Never runs receive loop + reconnect ConnectAsync in parallel.
        /// </summary>
        private async Task RunReconnectSupervisorAsync(CancellationToken sessionCt)
        {
            // Each pass of this loop serves one socket: it runs the receive loop until that socket
            // ends, then reconnects with backoff.
            while (!sessionCt.IsCancellationRequested && !_isDisposed && !_explicitlyClosed)
            {
                ClientWebSocket? currentWs;
                CancellationTokenSource? currentSocketCts;
                lock (_socketLock)
                {
                    currentWs = _ws;
                    currentSocketCts = _socketCts;
                }

                // The receive loop and watchdog run only for a socket that is still Open.
                // Otherwise the loop falls straight through to reconnecting.
                if (currentWs != null && currentSocketCts != null && currentWs.State == WebSocketState.Open)
                {
                    // The watchdog stops when either the session or this socket's token is
                    // cancelled.
                    using var pingLoopCts = CancellationTokenSource.CreateLinkedTokenSource(sessionCt, currentSocketCts.Token);
                    var pingTask = RunKeepAliveWatchdogAsync(currentWs, pingLoopCts.Token);
                    try
                    {
                        // Returns after a close frame, an oversized message, an error or
                        // cancellation; every one of these leads to the reconnect path below.
                        await ReceiveLoop(currentWs, currentSocketCts.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The watchdog is cancelled and awaited before reconnecting, so two
                        // watchdogs never run against different sockets at once.
                        try { pingLoopCts.Cancel(); } catch { }
                        try { await pingTask.ConfigureAwait(false); } catch { }
                    }
                }

                if (sessionCt.IsCancellationRequested || _isDisposed || _explicitlyClosed)
                {
                    break;
                }

                // The attempt counter restarts for every outage, so backoff begins again at 400 ms
                // after a socket has been up.
                var attempt = 0;
                var reconnected = false;
                while (!sessionCt.IsCancellationRequested && !_isDisposed && !_explicitlyClosed)
                {
                    var delayMs = ComputeReconnectDelayMs(attempt++);
                    // Next's upper bound is exclusive, hence the +1. At 1000 ms the jitter lies in
                    // [-200, 200], giving a wait of 800 to 1200 ms; at 400 ms it lies in [-80,
                    // 80].
                    var jitter = System.Random.Shared.Next((-delayMs / 5), (delayMs / 5) + 1);
                    // Sets a floor of 200 ms on the wait after jitter is applied.
                    var waitMs = Math.Max(200, delayMs + jitter);
                    ScreencastLogger.Info($"[SignalingClient] Waiting {waitMs}ms before WebSocket reconnect (attempt #{attempt})...");
                    try
                    {
                        // The wait is cut short only by the session token; a ForceReconnect does
                        // not shorten it.
                        await Task.Delay(waitMs, sessionCt).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    if (sessionCt.IsCancellationRequested || _isDisposed || _explicitlyClosed) break;

                    try
                    {
                        // On success the outer loop runs again and starts a receive loop and
                        // watchdog on the new socket.
                        await OpenSingleSocketSessionAsync(sessionCt, isInitial: false).ConfigureAwait(false);
                        reconnected = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        ScreencastLogger.Warn($"[SignalingClient] Reconnect attempt #{attempt} failed: {ex.Message}");
                    }
                }

                // The supervisor ends for good only when the session is cancelled, the client is
                // disposed or the call is explicitly closed.
                if (!reconnected) break;
            }
        }

        /// <summary>
        /// Sends {type:"ping"} every 25s and, if no frame has been received for >60s,
        /// force-closes the physical socket so the supervisor reconnects instead of dying.
        /// </summary>
        private async Task RunKeepAliveWatchdogAsync(ClientWebSocket ws, CancellationToken ct)
        {
            try
            {
                // Tied to one socket: the loop exits as soon as that socket is no longer Open.
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open && !_explicitlyClosed)
                {
                    await Task.Delay(TimeSpan.FromSeconds(25), ct).ConfigureAwait(false);
                    if (ct.IsCancellationRequested || ws.State != WebSocketState.Open || _explicitlyClosed) break;

                    var last = Interlocked.Read(ref _lastActivityTickMs);
                    // Because the check runs every 25 s, a silent socket is detected between 60
                    // and 85 s after its last frame. With the last frame at 0 s, the checks at 25
                    // and 50 s pass and the check at 75 s aborts.
                    if (last > 0 && (Environment.TickCount64 - last) > 60_000)
                    {
                        ScreencastLogger.Warn("[SignalingClient] WebSocket heartbeat watchdog timeout (>60s without frame); aborting socket for reconnect.");
                        // Abort makes the pending ReceiveAsync fail, so ReceiveLoop returns and
                        // the supervisor moves on to reconnecting.
                        try { ws.Abort(); } catch { }
                        break;
                    }

                    // Server replies to this ping refresh the activity time when they arrive. A
                    // ping that cannot be sent is dropped, not queued.
                    await SendJsonAsync(new JsonObject { ["type"] = "ping" }).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// Forces an immediate teardown of the physical socket so the supervisor treats
        /// it as an unclean disconnect and reconnects.
        /// </summary>
        public void ForceReconnect(string reason)
        {
            // Does nothing once the call is closed or the client is disposed, so a dropped socket
            // cannot be revived after hangup.
            if (_isDisposed || _explicitlyClosed) return;
            ScreencastLogger.Info($"[SignalingClient] ForceReconnect requested ({reason}).");
            ClientWebSocket? ws;
            CancellationTokenSource? socketCts;
            lock (_socketLock)
            {
                ws = _ws;
                socketCts = _socketCts;
            }
            // Cancelling the socket token makes the receive loop exit quietly, without raising
            // OnDisconnected. The supervisor sees a dropped socket and starts backoff, because the
            // session token stays uncancelled.
            try { socketCts?.Cancel(); } catch { }
            try { ws?.Abort(); } catch { }
        }

        private async Task SendJoinCallAsync()
        {
            // Identifies this client to the server as a presenter for the configured call. It is
            // sent on every open, first or reconnect.
            var msg = new JsonObject
            {
                ["type"] = "join_call",
                ["call_id"] = _callId,
                ["username"] = _username,
                ["client_id"] = _clientId,
                ["role"] = "presenter"
            };

            // The target is sent under both target_username and callee_username. Without a target
            // the join carries neither key.
            if (!string.IsNullOrWhiteSpace(_targetUsername))
            {
                msg["target_username"] = _targetUsername;
                msg["callee_username"] = _targetUsername;
            }

            await SendJsonAsync(msg).ConfigureAwait(false);
        }

        /// <summary>
        /// Picks one routing form. An override "bob" targets bob. With no override, a one-to-one
        /// call targets the configured user. A group call, or an override of "GROUP" in any letter
        /// case, sets is_group_call instead of naming a target.
        /// </summary>
        private static void ApplyTargetOrGroupScope(JsonObject msg, string? targetUsername, bool isGroupCall, string? targetOverride)
        {
            var eff = targetOverride?.Trim();
            // In a group call the configured target is ignored; only an explicit override produces
            // a directed message.
            if (string.IsNullOrWhiteSpace(eff) && !isGroupCall)
            {
                eff = targetUsername;
            }

            if (!string.IsNullOrWhiteSpace(eff) && !string.Equals(eff, "GROUP", StringComparison.OrdinalIgnoreCase))
            {
                msg["target_username"] = eff;
                msg["callee_username"] = eff;
            }
            else
            {
                msg["is_group_call"] = true;
            }
        }

        /// <summary>
        /// Builds the canonical screen_share_toggle JSON payload, including the
        /// target/group routing, without opening a WebSocket.
        /// </summary>
        public static JsonObject BuildScreenShareTogglePayload(
            bool isSharing, string? callId, string? username,
            string? targetUsername, bool isGroupCall, string? targetOverride = null)
        {
            // The payload is a plain JsonObject and can be built and inspected without a client
            // instance or a socket.
            var msg = new JsonObject
            {
                ["type"] = "screen_share_toggle",
                ["call_id"] = callId,
                ["is_sharing"] = isSharing,
                ["username"] = username
            };

            ApplyTargetOrGroupScope(msg, targetUsername, isGroupCall, targetOverride);
            return msg;
        }

        public async Task SendScreenShareToggleAsync(bool isSharing, string? targetOverride = null)
        {
            // The log below reads target_username back from the payload, so it prints "GROUP"
            // whenever group routing was chosen.
            var msg = BuildScreenShareTogglePayload(isSharing, _callId, _username, _targetUsername, _isGroupCall, targetOverride);
            await SendJsonAsync(msg);
            ScreencastLogger.Info($"[SignalingClient] Sent screen_share_toggle: isSharing={isSharing} to {msg["target_username"]?.ToString() ?? "GROUP"}");
        }

        public async Task SendCameraToggleAsync(bool isCamera, string? targetOverride = null)
        {
            var msg = new JsonObject
            {
                ["type"] = "camera_toggle",
                ["call_id"] = _callId,
                ["is_camera"] = isCamera,
                ["username"] = _username
            };

            // Uses the same routing rule as screen sharing, so a group call without an override is
            // broadcast with is_group_call.
            ApplyTargetOrGroupScope(msg, _targetUsername, _isGroupCall, targetOverride);
            await SendJsonAsync(msg);
            ScreencastLogger.Info($"[SignalingClient] Sent camera_toggle: isCamera={isCamera} to {msg["target_username"]?.ToString() ?? "GROUP"}");
        }

        public async Task SendRequestKeyFrameAsync(string? targetOverride = null)
        {
            var msg = new JsonObject
            {
                ["type"] = "request_keyframe",
                ["call_id"] = _callId,
                ["username"] = _username
            };

            ApplyTargetOrGroupScope(msg, _targetUsername, _isGroupCall, targetOverride);
            await SendJsonAsync(msg);
        }

        /// <summary>
        /// group_call_start is sent only when the caller asks for it; reconnects always send
        /// group_call_join.
        /// </summary>
        public async Task SendGroupCallJoinAsync(bool isStart = false)
        {
            var msg = new JsonObject
            {
                ["type"] = isStart ? "group_call_start" : "group_call_join",
                ["call_id"] = _callId,
                ["username"] = _username,
                ["project_file"] = _projectFile ?? "",
                ["task_id"] = _taskId ?? "0",
                ["task_name"] = _taskName ?? "",
                ["wbs"] = _wbs ?? "",
                ["is_group_call"] = true,
                ["ring_members"] = false
            };
            await SendJsonAsync(msg);
            ScreencastLogger.Info($"[SignalingClient] Sent {(isStart ? "group_call_start" : "group_call_join")} for call_id={_callId}");
        }

        public async Task SendGroupCallLeaveAsync(string reason = "hangup")
        {
            // Setting _explicitlyClosed here stops the receive/reconnect loop racing
            // with our own intended teardown.
            _explicitlyClosed = true;
            var msg = new JsonObject
            {
                ["type"] = "group_call_leave",
                ["call_id"] = _callId,
                ["username"] = _username,
                ["project_file"] = _projectFile ?? "",
                ["task_id"] = _taskId ?? "0",
                ["reason"] = string.IsNullOrWhiteSpace(reason) ? "hangup" : reason.Trim()
            };
            await SendJsonAsync(msg);
        }

        public async Task SendOfferAsync(string sdp, string? targetOverride = null)
        {
            // Unlike the toggle messages, offers fall back to the configured target even in a
            // group call, and never set is_group_call.
            var effTarget = string.IsNullOrWhiteSpace(targetOverride) ? _targetUsername : targetOverride.Trim();
            var msg = new JsonObject
            {
                ["type"] = "webrtc_sdp_offer",
                ["call_id"] = _callId,
                ["sdp"] = new JsonObject { ["type"] = "offer", ["sdp"] = sdp },
                ["username"] = _username
            };
            // With no target, or the target "GROUP", the offer carries no routing keys; the log
            // then shows "broadcast" if no target was known.
            if (!string.IsNullOrWhiteSpace(effTarget) && !string.Equals(effTarget, "GROUP", StringComparison.OrdinalIgnoreCase))
            {
                msg["target_username"] = effTarget;
                msg["callee_username"] = effTarget;
            }
            await SendJsonAsync(msg);
            ScreencastLogger.Info($"[SignalingClient] Sent webrtc_sdp_offer SDP ({sdp.Length} chars) to {effTarget ?? "broadcast"}.");
        }

        public async Task SendAnswerAsync(string sdp, string? targetOverride = null)
        {
            var effTarget = string.IsNullOrWhiteSpace(targetOverride) ? _targetUsername : targetOverride.Trim();
            var msg = new JsonObject
            {
                ["type"] = "webrtc_sdp_answer",
                ["call_id"] = _callId,
                ["sdp"] = new JsonObject { ["type"] = "answer", ["sdp"] = sdp },
                ["username"] = _username
            };
            // Uses the same routing rule as SendOfferAsync: the value "GROUP" or a blank target
            // leaves the routing keys out.
            if (!string.IsNullOrWhiteSpace(effTarget) && !string.Equals(effTarget, "GROUP", StringComparison.OrdinalIgnoreCase))
            {
                msg["target_username"] = effTarget;
                msg["callee_username"] = effTarget;
            }
            await SendJsonAsync(msg);
            ScreencastLogger.Info($"[SignalingClient] Sent webrtc_sdp_answer SDP ({sdp.Length} chars) to {effTarget ?? "broadcast"}.");
        }

        /// <summary>
        /// Normalizes an outbound ICE candidate so it is a valid WebRTC candidate-string.
        /// Strips a leading "a=" attribute marker and ensures the "candidate:" prefix, and
        /// guarantees a non-negative sdpMLineIndex (defaulting to 0) and resolved sdpMid.
        /// An empty input yields an empty candidate string so it is never sent.
        /// </summary>
        internal static (string Candidate, string SdpMid, int SdpMLineIndex) NormalizeOutgoingIceCandidate(
            string? candidate, string? sdpMid, int? sdpMLineIndex)
        {
            // Empty input returns an empty candidate; SendIceCandidateAsync checks for that and
            // sends nothing.
            var normCand = (candidate ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(normCand))
            {
                return (string.Empty, "0", 0);
            }
            // An SDP attribute line "a=candidate:1 1 udp ..." becomes "candidate:1 1 udp ..."; a
            // bare "1 1 udp ..." gains the "candidate:" prefix.
            if (normCand.StartsWith("a=", StringComparison.OrdinalIgnoreCase))
            {
                normCand = normCand.Substring(2).TrimStart();
            }
            if (!normCand.StartsWith("candidate:", StringComparison.OrdinalIgnoreCase))
            {
                normCand = "candidate:" + normCand;
            }
            // A missing or negative index becomes 0.
            var normIdx = (sdpMLineIndex.HasValue && sdpMLineIndex.Value >= 0)
                ? sdpMLineIndex.Value
                : 0;
            // A blank sdpMid, or the literal text "null", is replaced by the index as text; for
            // example, index 1 with no mid gives mid "1".
            var normMid = (!string.IsNullOrWhiteSpace(sdpMid) && !string.Equals(sdpMid.Trim(), "null", StringComparison.OrdinalIgnoreCase))
                ? sdpMid.Trim()
                : normIdx.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return (normCand, normMid, normIdx);
        }

        public async Task SendIceCandidateAsync(string candidate, string? sdpMid, int? sdpMLineIndex, string? targetOverride = null)
        {
            var (normCand, normMid, normIdx) = NormalizeOutgoingIceCandidate(candidate, sdpMid, sdpMLineIndex);
            if (string.IsNullOrEmpty(normCand))
            {
                return;
            }

            // Routing follows the same rule as offers and answers, including the fallback to the
            // configured target in group calls.
            var effTarget = string.IsNullOrWhiteSpace(targetOverride) ? _targetUsername : targetOverride.Trim();
            var candObj = new JsonObject { ["candidate"] = normCand, ["sdpMid"] = normMid, ["sdpMLineIndex"] = normIdx };
            var msg = new JsonObject
            {
                ["type"] = "webrtc_ice_candidate",
                ["call_id"] = _callId,
                ["candidate"] = candObj,
                ["username"] = _username
            };
            if (!string.IsNullOrWhiteSpace(effTarget) && !string.Equals(effTarget, "GROUP", StringComparison.OrdinalIgnoreCase))
            {
                msg["target_username"] = effTarget;
                msg["callee_username"] = effTarget;
            }
            await SendJsonAsync(msg);
            ScreencastLogger.Info($"[SignalingClient] Sent webrtc_ice_candidate: {normCand} (mid={normMid}, idx={normIdx}) to {effTarget ?? "broadcast"}.");
        }

        public async Task SendEndCallAsync()
        {
            // Mark the session as explicitly ended so the reconnect supervisor stops
            // opening new sockets.
            _explicitlyClosed = true;
            var msg = new JsonObject
            {
                ["type"] = "end_call",
                ["call_id"] = _callId,
                ["username"] = _username
            };
            // The configured target is sent under both keys; otherwise the end_call frame carries
            // only the call id and username.
            if (!string.IsNullOrWhiteSpace(_targetUsername))
            {
                msg["target_username"] = _targetUsername;
                msg["callee_username"] = _targetUsername;
            }
            await SendJsonAsync(msg);
        }

        private void EnqueuePendingOutbound(string payload)
        {
            // Nothing is queued after close or dispose, because no later socket will ever flush
            // it.
            if (_isDisposed || _explicitlyClosed) return;
            lock (_queueLock)
            {
                // At the cap of 32 the oldest message is dropped first; for example, a 33rd queued
                // message evicts the first one queued.
                while (_pendingOutbound.Count >= 32)
                {
                    _pendingOutbound.Dequeue();
                }
                _pendingOutbound.Enqueue(payload);
            }
        }

        /// <summary>
        /// Sends one queued message at a time and takes _sendLock for each, so live sends from
        /// other callers can interleave between queued ones.
        /// </summary>
        private async Task FlushPendingOutboundAsync(ClientWebSocket ws)
        {
            while (!_isDisposed && !_explicitlyClosed && ws.State == WebSocketState.Open)
            {
                string? next;
                lock (_queueLock)
                {
                    next = _pendingOutbound.Count > 0 ? _pendingOutbound.Dequeue() : null;
                }
                if (next == null) break;

                await _sendLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The socket can drop while the lock is awaited. The message is then put back
                    // into the queue, unless the client has been closed in the meantime.
                    if (ws.State != WebSocketState.Open)
                    {
                        EnqueuePendingOutbound(next);
                        break;
                    }
                    var buf = Encoding.UTF8.GetBytes(next);
                    // Sent without a cancellation token: only a socket abort or close interrupts a
                    // send in progress.
                    await ws.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // A failed send stops the flush, and the message is queued again for the next
                    // socket.
                    EnqueuePendingOutbound(next);
                    break;
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }

        /// <summary>
        /// Never throws for send problems. Callers' awaits complete normally even when a message
        /// was only queued or was dropped.
        /// </summary>
        private async Task SendJsonAsync(JsonObject json)
        {
            var text = json.ToJsonString();
            // Takes one unlocked snapshot of _ws, so a concurrent socket swap affects only
            // messages that start after it.
            var ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open)
            {
                // Pings are never queued, because a stale heartbeat has no value on a later
                // socket. Every other message type is kept for the next flush.
                if (!string.Equals(json["type"]?.GetValue<string>(), "ping", StringComparison.OrdinalIgnoreCase))
                {
                    ScreencastLogger.Warn($"[SignalingClient] Queueing {json["type"]}: WebSocket state is {ws?.State.ToString() ?? "null"}.");
                    EnqueuePendingOutbound(text);
                }
                return;
            }

            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The state is checked again after the lock is acquired, because the socket may
                // have closed while this sender waited.
                if (ws.State != WebSocketState.Open)
                {
                    if (!string.Equals(json["type"]?.GetValue<string>(), "ping", StringComparison.OrdinalIgnoreCase))
                    {
                        EnqueuePendingOutbound(text);
                    }
                    return;
                }
                var buf = Encoding.UTF8.GetBytes(text);
                await ws.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The failure is logged and the message is re-queued unless it is a ping; the
                // exception does not reach the caller.
                ScreencastLogger.Warn($"[SignalingClient] SendJsonAsync failed ({json["type"]}): {ex.Message}");
                if (!string.Equals(json["type"]?.GetValue<string>(), "ping", StringComparison.OrdinalIgnoreCase))
                {
                    EnqueuePendingOutbound(text);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Reads 64 KB chunks and joins them in the memory stream until EndOfMessage, then hands
        /// each complete text message to HandleIncomingMessage.
        /// </summary>
        private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken token)
        {
            var buffer = new byte[65536];
            using var ms = new MemoryStream();
            try
            {
                while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    ms.SetLength(0);
                    WebSocketReceiveResult result;
                    var exceededLimit = false;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        // Every chunk, a close frame included, counts as activity for the
                        // watchdog.
                        Interlocked.Exchange(ref _lastActivityTickMs, Environment.TickCount64);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Answers the server's close frame, then reports the disconnect. The
                            // supervisor still reconnects unless the call was explicitly closed.
                            try
                            {
                                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None).ConfigureAwait(false);
                            }
                            catch { }
                            OnDisconnected?.Invoke("Server closed connection");
                            return;
                        }
                        if (result.Count > 0)
                        {
                            // Checked before writing, so the stream never grows past 4 MiB; a
                            // message that would cross the limit is dropped whole and the socket
                            // is closed.
                            if (ms.Length + result.Count > MaxInboundMessageBytes)
                            {
                                exceededLimit = true;
                                break;
                            }
                            ms.Write(buffer, 0, result.Count);
                        }
                    } while (!result.EndOfMessage);

                    if (exceededLimit)
                    {
                        ScreencastLogger.Warn($"[SignalingClient] Dropped oversized inbound WebSocket message (>{MaxInboundMessageBytes} bytes); closing socket.");
                        try
                        {
                            await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Signaling message too large", CancellationToken.None).ConfigureAwait(false);
                        }
                        catch { }
                        OnDisconnected?.Invoke("Signaling message too large");
                        return;
                    }

                    // Binary and empty messages are ignored.
                    if (result.MessageType == WebSocketMessageType.Text && ms.Length > 0)
                    {
                        // GetBuffer avoids a copy; the decode is bounded by the stream's Length,
                        // because the buffer can be larger than the data.
                        var jsonText = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                        HandleIncomingMessage(jsonText);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A close can arrive AFTER the local end_call already marked this client as
                // explicitly closed; ClientWebSocket.ReceiveAsync then throws because the
                // session is already being torn down, so the stale disconnect is suppressed.
                if (!token.IsCancellationRequested && !_explicitlyClosed)
                {
                    OnDisconnected?.Invoke(ex.Message);
                }
            }
        }

        /// <summary>
        /// Applies to one complete message a fixed order: keep-alive replies first, then a call id
        /// check, then dispatch on type. Any exception drops only that frame.
        /// </summary>
        internal void HandleIncomingMessage(string jsonText)
        {
            try
            {
                var root = JsonNode.Parse(jsonText);
                if (root == null) return;

                // A non-string type value throws here, and the frame is then dropped by the catch
                // at the end.
                var type = root["type"]?.GetValue<string>();
                if (string.Equals(type, "pong", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (string.Equals(type, "ping", StringComparison.OrdinalIgnoreCase))
                {
                    // Answer the server's app-level keep-alive with a pong frame.
                    _ = SendJsonAsync(new JsonObject { ["type"] = "pong" });
                    return;
                }
                // ping and pong are handled above without this check; every other frame must carry
                // this call's id, compared trimmed and ignoring case.
                var inboundCallId = root["call_id"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(inboundCallId)
                    || !string.Equals(inboundCallId.Trim(), _callId, StringComparison.OrdinalIgnoreCase))
                {
                    ScreencastLogger.Warn($"[SignalingClient] Dropped '{type ?? "<null>"}' frame with missing/mismatched call_id='{inboundCallId ?? "<null>"}'.");
                    return;
                }
                // The sender is taken from from_username and otherwise from username, then
                // normalized; it is an empty string when both are missing.
                var fromRaw = root["from_username"]?.GetValue<string>()
                           ?? root["username"]?.GetValue<string>();
                var fromNorm = NormalizeUser(fromRaw);

                switch (type)
                {
                    case "webrtc_sdp_offer":
                    case "webrtc_offer":
                    case "call_offer":
                        string? sdpOffer = null;
                        // Accepts the SDP either nested as {"sdp":{"type":...,"sdp":...}}, as this
                        // client sends it, or as a plain string.
                        if (root["sdp"] is JsonObject sdpObj)
                        {
                            sdpOffer = sdpObj["sdp"]?.GetValue<string>();
                        }
                        else
                        {
                            sdpOffer = root["sdp"]?.GetValue<string>();
                        }
                        if (!string.IsNullOrWhiteSpace(sdpOffer))
                        {
                            ScreencastLogger.Info($"[SignalingClient] Received SDP offer ({sdpOffer.Length} chars) from remote ({fromNorm})!");
                            // Both the one-to-one event and the per-peer event fire for every
                            // offer, so a host should handle only one of them.
                            OnOfferReceived?.Invoke(sdpOffer);
                            OnPeerOfferReceived?.Invoke(fromNorm, sdpOffer);
                        }
                        break;

                    case "webrtc_sdp_answer":
                    case "webrtc_answer":
                    case "call_answer":
                        string? sdpAnswer = null;
                        if (root["sdp"] is JsonObject sdpObjAnswer)
                        {
                            sdpAnswer = sdpObjAnswer["sdp"]?.GetValue<string>();
                        }
                        else
                        {
                            sdpAnswer = root["sdp"]?.GetValue<string>();
                        }
                        if (!string.IsNullOrWhiteSpace(sdpAnswer))
                        {
                            ScreencastLogger.Info($"[SignalingClient] Received SDP answer ({sdpAnswer.Length} chars) from remote ({fromNorm})!");
                            OnAnswerReceived?.Invoke(sdpAnswer);
                            OnPeerAnswerReceived?.Invoke(fromNorm, sdpAnswer);
                        }
                        break;

                    case "call_accepted":
                    case "call_accept":
                        // Callee and caller are normalized, so an accept frame without them
                        // reports empty strings.
                        var calleeAcc = NormalizeUser(root["callee_username"]?.GetValue<string>());
                        var callerAcc = NormalizeUser(root["caller_username"]?.GetValue<string>());
                        ScreencastLogger.Info($"[SignalingClient] Received call_accepted from remote!");
                        OnPeerCallAccepted?.Invoke(calleeAcc, callerAcc);
                        OnCallAccepted?.Invoke();
                        break;

                    case "webrtc_ice":
                    case "webrtc_ice_candidate":
                    case "call_ice_candidate":
                        // The candidate may be nested under "candidate" or sit at the top level of
                        // the frame itself.
                        var candNode = root["candidate"] is JsonObject candNested ? candNested : root;
                        if (candNode is JsonObject candObj)
                        {
                            var cand = candObj["candidate"]?.GetValue<string>();
                            var mid = candObj["sdpMid"]?.GetValue<string>();
                            // sdpMLineIndex is read as a nullable int; a null mid or index is
                            // passed on as null, not filled with a default.
                            var idx = candObj["sdpMLineIndex"]?.GetValue<int?>();
                            if (!string.IsNullOrWhiteSpace(cand))
                            {
                                ScreencastLogger.Info($"[SignalingClient] Received remote ICE candidate from {fromNorm}: {cand}");
                                OnRemoteIceCandidateReceived?.Invoke(cand, mid, idx);
                                OnPeerIceCandidateReceived?.Invoke(fromNorm, cand, mid!, idx);
                            }
                        }
                        break;

                    case "screen_share_toggle":
                        // is_sharing takes precedence over enabled; when neither key is present,
                        // sharing is reported as false.
                        bool sharing = root["is_sharing"]?.GetValue<bool>() ?? root["enabled"]?.GetValue<bool>() ?? false;
                        OnRemoteScreenShareToggled?.Invoke(sharing);
                        OnRemoteScreenShareByPeerToggled?.Invoke(sharing, fromNorm);
                        break;

                    case "camera_toggle":
                        // Tries is_camera, then enabled, then is_active, and defaults to false.
                        bool isCamera = root["is_camera"]?.GetValue<bool>() ?? root["enabled"]?.GetValue<bool>() ?? root["is_active"]?.GetValue<bool>() ?? false;
                        OnRemoteCameraToggled?.Invoke(isCamera, fromNorm);
                        break;

                    case "group_call_roster":
                        var selfUser = root["self_username"]?.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(selfUser))
                        {
                            OnCanonicalSelfUsernameReceived?.Invoke(selfUser.Trim());
                        }
                        var rosterList = ParseParticipantsList(root["participants"]);
                        ScreencastLogger.Info($"[SignalingClient] Received group_call_roster ({rosterList.Count} peers).");
                        OnGroupCallRosterReceived?.Invoke(rosterList);
                        break;

                    case "group_call_participant_joined":
                        // The username from the frame is passed on as sent, without normalization;
                        // only when it is missing does the normalized sender stand in.
                        var joinedUser = root["username"]?.GetValue<string>() ?? fromNorm;
                        var joinedList = ParseParticipantsList(root["participants"]);
                        ScreencastLogger.Info($"[SignalingClient] Group participant joined: {joinedUser} (total={joinedList.Count})");
                        OnGroupParticipantJoined?.Invoke(joinedUser, joinedList);
                        break;

                    case "group_call_participant_left":
                        var leftUser = root["username"]?.GetValue<string>() ?? fromNorm;
                        var leftList = ParseParticipantsList(root["participants"]);
                        ScreencastLogger.Info($"[SignalingClient] Group participant left: {leftUser} (remaining={leftList.Count})");
                        OnGroupParticipantLeft?.Invoke(leftUser, leftList);
                        break;

                    case "request_keyframe":
                    case "keyframe_request":
                    // All three names request a keyframe; both the per-peer event and the general
                    // event fire.
                    case "pli":
                        ScreencastLogger.Info($"[SignalingClient] Received request_keyframe from remote peer ({fromNorm}).");
                        OnPeerKeyFrameRequested?.Invoke(fromNorm);
                        OnKeyFrameRequested?.Invoke();
                        break;

                    case "call_ended":
                    case "end_call":
                    case "call_end":
                    case "group_call_ended":
                    case "call_discard":
                    case "call_dismiss_elsewhere":
                        var callerEnd = NormalizeUser(root["caller_username"]?.GetValue<string>());
                        var calleeEnd = NormalizeUser(root["callee_username"]?.GetValue<string>());
                        // Without an authorizer every end signal is accepted. A rejected signal is
                        // logged and leaves the session and socket untouched.
                        if (CallEndAuthorizer != null && !CallEndAuthorizer(type, fromNorm, callerEnd, calleeEnd))
                        {
                            ScreencastLogger.Warn($"[SignalingClient] Dropped unauthorized '{type}' from '{fromNorm}'.");
                            break;
                        }
                        // Set before OnCallEnded, so the supervisor and the queue stop before any
                        // handler runs.
                        _explicitlyClosed = true;
                        ScreencastLogger.Info($"[SignalingClient] Received {type} from remote.");
                        OnCallEnded?.Invoke();
                        break;
                }
            }
            catch (Exception ex)
            {
                ScreencastLogger.Warn($"[SignalingClient] Failed to handle inbound signaling frame: {ex.Message}");
            }
        }

        /// <summary>
        /// Anything other than a JSON array gives an empty list. Elements must be strings: any
        /// other element throws, and the whole frame is dropped by HandleIncomingMessage.
        /// </summary>
        private static List<string> ParseParticipantsList(JsonNode? participantsNode)
        {
            var list = new List<string>();
            if (participantsNode is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    var val = item?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        list.Add(val.Trim());
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A second call does nothing. The flags are set first so every loop and the queue stop;
        /// then the session and socket tokens are cancelled before the objects they guard are
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _explicitlyClosed = true;
            try { _cts?.Cancel(); } catch { }
            try { _socketCts?.Cancel(); } catch { }
            try { _ws?.Dispose(); } catch { }
            try { _socketCts?.Dispose(); } catch { }
            try { _cts?.Dispose(); } catch { }
            // Disposing the send lock happens last, after cancellation has ended the loops that
            // use it.
            try { _sendLock.Dispose(); } catch { }
        }
    }
}
