/*
 * Keeps a live WebSocket link to the discussion server over two channels. The global one, keyed
 * "GLOBAL_CALLS", is started by Start; an optional per-project one is started by SetActiveProject.
 * Each channel has its own cancellation source, socket field and send semaphore, all guarded by
 * _socketSync. ReceiveLoopAsync reassembles incoming fragments and checks that the frame came from
 * the still-current socket; DispatchFrameRoot then parses it and routes it by its "type" field to
 * one of the public events. A presence ping loop sends pings, aborts sockets that have been silent
 * too long and starts session refreshes, while power-resume and network events call
 * ForceReconnect, which stops and restarts both channels but keeps the active project key. Every
 * outbound message goes through SendJsonLockedAsync, so only one send runs per socket at a time,
 * and Dispose detaches the OS hooks, stops everything and then disposes the send locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services
{
    /// <summary>
    /// Dual-channel realtime WebSocket client.
    /// </summary>
    public sealed partial class DiscussRealtimeService : IDisposable
    {
        /// <summary>
        /// Upper bound on one reassembled inbound message: 16 * 1024 * 1024 = 16,777,216 bytes.
        /// ReceiveLoopAsync closes the socket with MessageTooBig when the next fragment would push
        /// the buffered total past this, so a runaway frame cannot grow the stream without limit.
        /// </summary>
        public const int MaxInboundFrameBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Silence limit in milliseconds after which the ping loop treats an open socket as
        /// half-open while the client is online. At 115,000 ms it is longer than two 45-second ping
        /// intervals (90,000 ms), so a single lost reply does not trip it; offline mode uses
        /// 210,000 ms instead.
        /// </summary>
        private const long GlobalWatchdogStaleMs = 115000L;
        private readonly DiscussAuthService _auth;
        private readonly DiscussApiClient _api;

        /// <summary>
        /// Cancellation sources for the global channel, the project channel and the ping loop. They
        /// are swapped only under _socketSync; the old source is then cancelled and disposed
        /// outside the lock by the Stop methods or CloseAndDisposeDetachedSocket.
        /// </summary>
        private CancellationTokenSource? _globalCts;
        private CancellationTokenSource? _projectCts;
        private CancellationTokenSource? _pingCts;
        /// <summary>
        /// Current socket per channel. ReceiveLoopAsync compares a socket against these by
        /// reference, so frames still arriving on a socket that has been replaced or detached are
        /// dropped.
        /// </summary>
        private ClientWebSocket? _globalWs;
        private ClientWebSocket? _projectWs;
        /// <summary>
        /// Volatile because SetClientOfflineAsync writes it while the ping loop reads it on every
        /// iteration without taking a lock; it selects the ping interval, the stale threshold and
        /// whether token refresh checks run.
        /// </summary>
        private volatile bool _isClientOffline;
        /// <summary>
        /// Stored as ints so Interlocked.Exchange can reset them atomically. StopAll clears both;
        /// StopProject and SetActiveProject clear only the project one before a new project socket
        /// starts.
        /// </summary>
        private int _hasGlobalConnectedOnce;
        private int _hasProjectConnectedOnce;
        /// <summary>
        /// Environment.TickCount64 at the last completed receive on each channel. A value of 0
        /// means nothing has been received yet, and the watchdog never judges such a socket stale;
        /// StopProject and SetActiveProject write 0 for the project channel.
        /// </summary>
        private long _lastGlobalInboundTickMs;
        private long _lastProjectInboundTickMs;
        /// <summary>
        /// Throttle stamp for ForceReconnect. It starts at 0, and TickCount64 counts milliseconds
        /// since boot, so the first call is not throttled; ResetForWorkspaceSwitch sets it back to
        /// 0.
        /// </summary>
        private long _lastForceReconnectTickMs;
        /// <summary>
        /// Tick of the last proactive token-expiry check made by the ping loop. A value of 0 forces
        /// a check on the first online iteration, after which checks run at most every 15 minutes.
        /// </summary>
        private long _lastProactiveRefreshCheckTickMs;
        /// <summary>
        /// Set under _socketSync so the three OS subscriptions are made once per instance, and
        /// cleared by DetachOsLifecycleHooks.
        /// </summary>
        private bool _osHooksAttached;

        /// <summary>
        /// Set once at the start of Dispose. Loops, dispatch and the ping starter read it without a
        /// lock and stop or skip their work once it is true.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// _socketSync protects the sockets, their cancellation sources, the active project key,
        /// IsConnected and the hook flag. _reconnectSync serialises the whole stop-and-restart
        /// sequence of ForceReconnect, so two reconnects never interleave their StopProject, Start
        /// and SetActiveProject calls.
        /// </summary>
        private readonly object _socketSync = new();
        private readonly object _reconnectSync = new();
        /// <summary>
        /// When set, CloseAndDisposeDetachedSocket awaits this with the socket, NormalClosure, the
        /// close text and its 250 ms token instead of calling CloseOutputAsync.
        /// </summary>
        internal Func<ClientWebSocket, WebSocketCloseStatus, string, CancellationToken, Task>? CloseOutputHookForTests { get; set; }
        /// <summary>
        /// When set, CloseAndDisposeDetachedSocket calls this instead of ws.Dispose after aborting
        /// the socket.
        /// </summary>
        internal Action<ClientWebSocket>? DisposeSocketHookForTests { get; set; }
        /// <summary>
        /// When set, SendCallDiscardAsync returns this delegate's task with its own arguments and
        /// builds no payload.
        /// </summary>
        internal Func<string, string, string, string, string, bool, Task<bool>>? SendCallDiscardHookForTests { get; set; }
        /// <summary>
        /// One semaphore of count 1 per socket, because a ClientWebSocket allows only one
        /// outstanding send. Every outbound message and the graceful close in
        /// CloseAndDisposeDetachedSocket wait on the matching semaphore.
        /// </summary>
        private readonly SemaphoreSlim _globalSendLock = new(1, 1);
        private readonly SemaphoreSlim _projectSendLock = new(1, 1);
        /// <summary>
        /// Trimmed key of the project whose channel is wanted; empty means none. StopProject clears
        /// it, so a caller that still needs the key afterwards has to read it first, as
        /// ForceReconnect does.
        /// </summary>
        private string _activeProjectKey = string.Empty;

        /// <summary>
        /// StopGlobal sets this to false under _socketSync at the same moment it detaches the
        /// global socket.
        /// </summary>
        public bool IsConnected { get; private set; }
        public bool IsClientOffline => _isClientOffline;
        /// <summary>
        /// StopGlobal raises this with false every time it runs, including when Start restarts the
        /// channel, so handlers see a false before each new global connection.
        /// </summary>
        public event EventHandler<bool>? ConnectionChanged;
        public event EventHandler<string>? StatusTextChanged;
        /// <summary>
        /// Both authentication events are raised by RaiseAuthRejected, the detailed one first and
        /// then the plain string one.
        /// </summary>
        public event EventHandler<string>? AuthenticationRejected;
        public event EventHandler<AuthRejectionInfo>? AuthenticationRejectedDetailed;
        public event EventHandler<string>? ProjectAccessRejected;
        /// <summary>
        /// All frame events below are raised synchronously on the receive-loop thread from
        /// DispatchFrameRoot. An exception thrown by a handler is caught there and discarded, and
        /// it stops any remaining handlers for that frame.
        /// </summary>
        public event EventHandler<RealtimeMessageEventArgs>? MessageReceived;
        public event EventHandler<RealtimeMessageEventArgs>? MessageEdited;
        public event EventHandler<RealtimeMessagesDeletedEventArgs>? MessagesDeleted;
        public event EventHandler<RealtimeThreadReadEventArgs>? ThreadRead;
        public event EventHandler<RealtimeAllReadEventArgs>? AllThreadsRead;
        public event EventHandler<RealtimeMessageReactionEventArgs>? MessageReactionUpdated;
        public event EventHandler<RealtimeHistoryClearedEventArgs>? HistoryCleared;
        public event EventHandler<RealtimePresenceEventArgs>? PresenceUpdated;
        public event EventHandler<RealtimeThreadActivityEventArgs>? ThreadActivityReceived;
        public event EventHandler<RealtimeCallEventArgs>? CallEventReceived;
        public event EventHandler<RealtimeCallEventArgs>? GroupCallStateReceived;
        public event EventHandler<RealtimeMessageDrawingLinkedEventArgs>? MessageDrawingLinked;
        public event EventHandler<RealtimeMessagePhotoPinnedEventArgs>? MessagePhotoPinned;
        public event EventHandler<RealtimeMessageDrawingUnlinkedEventArgs>? MessageDrawingUnlinked;
        public event EventHandler<RealtimeThreadPinsUpdatedEventArgs>? ThreadPinsUpdated;
        public event EventHandler<RealtimeReminderEventArgs>? ReminderSynced;
        public event EventHandler<RealtimeReminderEventArgs>? ReminderDue;
        public event EventHandler<RealtimeProgressCardUpdatedEventArgs>? ProgressCardUpdated;
        public event EventHandler<RealtimeProgressBatchCardUpdatedEventArgs>? ProgressBatchCardUpdated;
        public event EventHandler<RealtimeVoiceListenedEventArgs>? MessageListened;
        public event EventHandler<RealtimeReactionsReadEventArgs>? ReactionsRead;
        public event EventHandler<RealtimeThreadMuteEventArgs>? ThreadMuteSynced;
        public event EventHandler<RealtimeDraftSyncEventArgs>? DraftSynced;
        public event EventHandler<RealtimeTodoSyncEventArgs>? TodoSynced;
        public event EventHandler<RealtimeChecklistSyncEventArgs>? ChecklistSynced;
        public event EventHandler<RealtimeDailyPlanSyncEventArgs>? DailyPlanSynced;
        public event EventHandler<RealtimeProjectInboxUpdateEventArgs>? ProjectInboxUpdated;
        public event EventHandler? Reconnected;
        public event EventHandler<string>? ProjectReconnected;

        /// <summary>
        /// Only stores the collaborators; no socket opens until Start is called.
        /// </summary>
        public DiscussRealtimeService(DiscussAuthService auth, DiscussApiClient api)
        {
            _auth = auth;
            _api = api;
        }

        /// <summary>
        /// Starts or restarts the global channel; the project channel is left as it is. Nothing
        /// happens when disposed or when no token is held; otherwise the OS hooks are attached once
        /// and the old global channel is torn down. A fresh cancellation source is stored, and the
        /// socket loop runs on the thread pool without being awaited, so Start returns before any
        /// connection exists.
        /// </summary>
        public void Start()
        {
            if (_disposed || !_auth.HasAnyToken)
            {
                return;
            }

            EnsureOsLifecycleHooksAttached();
            // StopGlobal takes and cancels whatever _globalCts holds, so it must run before the
            // new source is stored; in the reverse order it would cancel the loop that is about to
            // start.
            StopGlobal();
            var cts = new CancellationTokenSource();
            lock (_socketSync)
            {
                _globalCts = cts;
            }
            // The loop captures this local token rather than reading the field, so a later Start
            // or StopGlobal that cancels this source ends exactly this loop.
            _ = Task.Run(() => RunSocketLoopAsync("GLOBAL_CALLS", isGlobal: true, cts.Token));
        }

        public void ForceReconnect(string reason)
        {
            if (_disposed || !_auth.HasAnyToken)
            {
                return;
            }

            // Allows one reconnect per 1500 ms. For example, with last = 10,000, a call at 11,000
            // returns (a gap of 1000), while a call at 11,600 goes on.
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _lastForceReconnectTickMs);
            if (now - last < 1500)
            {
                return;
            }

            // Two threads that read the same last value both pass the time check, but only one can
            // swap in its own now; the other sees a changed value and returns, so one burst of OS
            // events causes one reconnect.
            if (Interlocked.CompareExchange(ref _lastForceReconnectTickMs, now, last) != last)
            {
                return;
            }

            // Auth and disposal are checked again inside the lock because either can change while
            // a reconnect queued behind another one is waiting.
            lock (_reconnectSync)
            {
                if (_disposed || !_auth.HasAnyToken)
                {
                    return;
                }

                // The key is read before StopProject, because StopProject clears
                // _activeProjectKey.
                string keepProject;
                lock (_socketSync)
                {
                    keepProject = _activeProjectKey;
                }

                StopProject();
                Start();
                // The stored key is now empty, so SetActiveProject's same-key shortcut cannot fire
                // and a new project socket starts. Keys such as "NON_PROJECT" only restore the key
                // without opening a socket.
                if (!string.IsNullOrWhiteSpace(keepProject))
                {
                    SetActiveProject(keepProject);
                }
            }
        }

        /// <summary>
        /// Drops the project channel and its key, and clears the reconnect throttle so that a
        /// ForceReconnect right after the switch is not swallowed. The global channel is then
        /// restarted when not disposed and a token is present.
        /// </summary>
        public void ResetForWorkspaceSwitch()
        {
            StopProject();
            lock (_socketSync)
            {
                _activeProjectKey = string.Empty;
            }

            Interlocked.Exchange(ref _lastForceReconnectTickMs, 0);
            if (!_disposed && _auth.HasAnyToken)
            {
                Start();
            }
        }

        internal string ActiveProjectKeyForTests
        {
            get
            {
                lock (_socketSync)
                {
                    return _activeProjectKey;
                }
            }
        }

        /// <summary>
        /// Subscribes to power and network notifications once per instance. The flag is flipped
        /// under the lock before subscribing, so concurrent Start calls subscribe only once. Each
        /// subscription has its own try block, so one failure still leaves the others attached; the
        /// flag stays true even if all of them fail, so no retry happens until
        /// DetachOsLifecycleHooks resets it.
        /// </summary>
        private void EnsureOsLifecycleHooksAttached()
        {
            lock (_socketSync)
            {
                if (_osHooksAttached || _disposed)
                {
                    return;
                }

                _osHooksAttached = true;
            }

            try
            {
                // SystemEvents and NetworkChange events are static, so their handlers keep this
                // instance reachable until DetachOsLifecycleHooks removes them in Dispose.
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.Warn("realtime", $"Failed attaching PowerModeChanged: {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.Warn("realtime", $"Failed attaching NetworkAvailabilityChanged: {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.Warn("realtime", $"Failed attaching NetworkAddressChanged: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Swaps the flag to false under the lock, so only a caller that saw it true unsubscribes,
        /// and repeated calls do nothing. Each removal is wrapped on its own, so one failing
        /// removal does not stop the other two.
        /// </summary>
        private void DetachOsLifecycleHooks()
        {
            bool attached;
            lock (_socketSync)
            {
                attached = _osHooksAttached;
                _osHooksAttached = false;
            }

            if (!attached)
            {
                return;
            }

            try
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "detach_os_lifecycle_hooks", ex); }

            try
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "detach_os_lifecycle_hooks_2", ex); }

            try
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "detach_os_lifecycle_hooks_3", ex); }
        }

        /// <summary>
        /// Only Resume triggers a reconnect, since sockets left open across sleep may be dead;
        /// Suspend and StatusChange are ignored.
        /// </summary>
        private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                ForceReconnect("power_resume");
            }
        }

        /// <summary>
        /// Only a network becoming available triggers a reconnect; losing the network is left to
        /// the receive failure or the ping watchdog.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                ForceReconnect("network_available");
            }
        }

        /// <summary>
        /// Address changes fire both when a network comes up and when it goes down.
        /// GetIsNetworkAvailable filters out the loss case, and the whole check is wrapped because
        /// it runs on a system notification thread where an exception would go unhandled.
        /// </summary>
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            try
            {
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    ForceReconnect("network_address_changed");
                }
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.Warn("realtime", $"NetworkAddressChanged reconnect check failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Switches the project channel to a new key. Example: with "Alpha" active, a call with "
        /// alpha " trims and compares case-insensitively as equal, so nothing changes. Any other
        /// key always stops the old project socket first; an empty key, "GLOBAL_CALLS",
        /// "NON_PROJECT", a missing token or a disposed service then only records the key and opens
        /// no socket.
        /// </summary>
        public void SetActiveProject(string projectFileKey)
        {
            // A null argument becomes empty, which stops the project channel and leaves the stored
            // key empty.
            string normalized = (projectFileKey ?? string.Empty).Trim();

            lock (_socketSync)
            {
                if (string.Equals(_activeProjectKey, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            StopProject();

            // "GLOBAL_CALLS" is served by the global channel, and "NON_PROJECT" has no project
            // channel, so both are recorded as the active key without opening a socket.
            if (_disposed || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(normalized) || 
                string.Equals(normalized, "GLOBAL_CALLS", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            {
                lock (_socketSync)
                {
                    _activeProjectKey = normalized;
                }
                return;
            }

            // The key and the new cancellation source are stored in one lock section, so other
            // threads see both change together.
            var cts = new CancellationTokenSource();
            lock (_socketSync)
            {
                _activeProjectKey = normalized;
                _projectCts = cts;
            }

            // Resets the connected-once flag and sets the inbound tick to 0, so the watchdog does
            // not judge the new socket by the old socket's last receive time.
            Interlocked.Exchange(ref _hasProjectConnectedOnce, 0);
            Volatile.Write(ref _lastProjectInboundTickMs, 0);

            // The normalized key becomes the channel name for the loop, and it is later handed to
            // DispatchFrameRoot for project filtering.
            _ = Task.Run(() => RunSocketLoopAsync(normalized, isGlobal: false, cts.Token));
        }

        /// <summary>
        /// Only records the flag. Unlike SetClientOfflineAsync it sends nothing and does not touch
        /// the ping loop.
        /// </summary>
        public void SetInitialOfflineState(bool offline)
        {
            _isClientOffline = offline;
        }

        /// <summary>
        /// Records the offline flag, makes sure a ping loop runs, and tells the server through
        /// every open socket. Sends to both sockets run concurrently, each under its own lock.
        /// SendJsonLockedAsync turns failures into false results, which are ignored here, so send
        /// errors never throw from this method.
        /// </summary>
        public async Task SetClientOfflineAsync(bool offline)
        {
            _isClientOffline = offline;
            // A running ping loop reads the flag again each iteration to pick its interval; this
            // call only starts a loop when none is live and the global socket is open.
            UpdatePingLoopState();

            ClientWebSocket? globalWs;
            ClientWebSocket? projectWs;
            lock (_socketSync)
            {
                globalWs = _globalWs;
                projectWs = _projectWs;
            }

            // Serializes to {"type":"update_status","offline":true} or the same with false.
            string payload = JsonSerializer.Serialize(new { type = "update_status", offline = offline });

            var sendTasks = new List<Task>(2);
            if (globalWs != null && globalWs.State == WebSocketState.Open)
            {
                sendTasks.Add(SendJsonLockedAsync(globalWs, _globalSendLock, payload));
            }

            if (projectWs != null && projectWs.State == WebSocketState.Open)
            {
                sendTasks.Add(SendJsonLockedAsync(projectWs, _projectSendLock, payload));
            }

            if (sendTasks.Count > 0)
            {
                await Task.WhenAll(sendTasks).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Takes and nulls the source under the lock, then cancels and disposes it outside.
        /// Cancellation ends the loop's pending Task.Delay, so the loop exits at its current wait.
        /// </summary>
        private void StopPingLoop()
        {
            CancellationTokenSource? cts;
            lock (_socketSync)
            {
                cts = _pingCts;
                _pingCts = null;
            }

            try { cts?.Cancel(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "stop_ping_loop_cancel", ex); }
            try { cts?.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "stop_ping_loop_dispose", ex); }
        }

        /// <summary>
        /// Starts a ping loop only when not disposed, the global socket is open and no live source
        /// exists. A source that is still set but already cancelled is disposed and replaced; after
        /// disposal this method only stops the loop.
        /// </summary>
        private void UpdatePingLoopState()
        {
            if (_disposed)
            {
                StopPingLoop();
                return;
            }

            CancellationTokenSource pingCts;
            lock (_socketSync)
            {
                if (_disposed || _globalWs == null || _globalWs.State != WebSocketState.Open)
                {
                    return;
                }

                if (_pingCts != null && !_pingCts.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    _pingCts?.Dispose();
                }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "update_ping_loop_state_dispose", ex); }

                pingCts = new CancellationTokenSource();
                _pingCts = pingCts;
            }

            var token = pingCts.Token;
            // The token is also passed to Task.Run, so a loop cancelled before it is scheduled
            // never runs.
            _ = Task.Run(() => RunPresencePingLoopAsync(token), token);
        }

        /// <summary>
        /// Each pass waits one interval, may start a session-token refresh, and then for each open
        /// socket either aborts it as stale or sends {"type":"ping"}. A stale global socket ends
        /// the loop entirely; a stale project socket is aborted, but the loop goes on.
        /// </summary>
        private async Task RunPresencePingLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && !_disposed)
            {
                // Online the loop ticks every 45 s; while marked offline it ticks every 90 s, so
                // fewer pings are sent.
                var interval = _isClientOffline ? TimeSpan.FromSeconds(90) : TimeSpan.FromSeconds(45);
                try
                {
                    await Task.Delay(interval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (ct.IsCancellationRequested || _disposed)
                {
                    break;
                }

                // The threshold is 115,000 ms online and 210,000 ms offline; both exceed two of
                // that mode's intervals (90,000 and 180,000 ms).
                long staleThresholdMs = _isClientOffline ? 210_000 : GlobalWatchdogStaleMs;
                long nowMs = Environment.TickCount64;
                long lastRefreshCheck = Volatile.Read(ref _lastProactiveRefreshCheckTickMs);
                // The refresh check runs only while online, at most every 15 * 60 * 1000 = 900,000
                // ms, and runs on the first tick because the stamp starts at 0. CompareExchange
                // makes sure only one pass claims a given interval.
                if (!_isClientOffline && (lastRefreshCheck == 0 || nowMs - lastRefreshCheck >= 15L * 60 * 1000))
                {
                    if (Interlocked.CompareExchange(ref _lastProactiveRefreshCheckTickMs, nowMs, lastRefreshCheck) == lastRefreshCheck)
                    {
                        // A refresh starts when the session token expires within 24 hours, or when
                        // a token exists but no refresh token does. It is fire-and-forget with the
                        // loop's token, so stopping the loop cancels it.
                        if (_auth.IsSessionTokenExpiringSoon(TimeSpan.FromHours(24)) || (!_auth.HasRefreshToken && _auth.HasAnyToken))
                        {
                            _ = Task.Run(() => _auth.TryRefreshSessionAsync(ct));
                        }
                    }
                }

                // Both sockets are snapshotted under the lock and then used outside it, so a ping
                // that can block for up to 3 s on the send lock plus 5 s sending never holds
                // _socketSync.
                ClientWebSocket? staleProjectWs;
                ClientWebSocket? globalWs;
                lock (_socketSync)
                {
                    globalWs = _globalWs;
                    staleProjectWs = _projectWs;
                }

                if (globalWs != null && globalWs.State == WebSocketState.Open)
                {
                    long lastGlobalInbound = Volatile.Read(ref _lastGlobalInboundTickMs);
                    // Example: last global receive at 1,000,000 ms, now 1,120,000 ms, online:
                    // 120,000 > 115,000, so the socket is aborted. A stamp of 0 means nothing has
                    // been received yet, and the check is skipped.
                    if (lastGlobalInbound > 0 && Environment.TickCount64 - lastGlobalInbound > staleThresholdMs)
                    {
                        DiscussDiagnosticLogger.Warn("realtime", "GLOBAL_CALLS watchdog detected half-open socket; aborting to reconnect.");
                        try
                        {
                            // Abort fails any pending ReceiveAsync on this socket, which ends its
                            // receive loop and frees it for a new connection.
                            globalWs.Abort();
                        }
                        catch (Exception ex)
                        {
                            DiscussDiagnosticLogger.Warn("realtime", $"GLOBAL_CALLS watchdog abort failed: {ex.GetType().Name}: {ex.Message}");
                        }
                        // Leaving the loop here also skips the project check for this pass.
                        break;
                    }

                    // The result is ignored; a failed ping just returns false, and the watchdog
                    // catches a dead link later.
                    await SendJsonLockedAsync(globalWs, _globalSendLock, "{\"type\":\"ping\"}").ConfigureAwait(false);
                }

                if (staleProjectWs != null && staleProjectWs.State == WebSocketState.Open)
                {
                    long lastProjectInbound = Volatile.Read(ref _lastProjectInboundTickMs);
                    // The same test runs against the project channel's own stamp. The project
                    // socket is aborted, but the loop continues because it keeps serving the
                    // global channel.
                    if (lastProjectInbound > 0 && Environment.TickCount64 - lastProjectInbound > staleThresholdMs)
                    {
                        DiscussDiagnosticLogger.Warn("realtime", "Project socket watchdog detected half-open socket; aborting to reconnect.");
                        try
                        {
                            staleProjectWs.Abort();
                        }
                        catch (Exception ex)
                        {
                            DiscussDiagnosticLogger.Warn("realtime", $"Project socket watchdog abort failed: {ex.GetType().Name}: {ex.Message}");
                        }
                    }
                    else
                    {
                        await SendJsonLockedAsync(staleProjectWs, _projectSendLock, "{\"type\":\"ping\"}").ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Clears both connected-once flags and stops the pings, the project channel and then the
        /// global channel. StopGlobal stops the ping loop again, but the second call finds the
        /// field null and does nothing.
        /// </summary>
        public void StopAll()
        {
            Interlocked.Exchange(ref _hasGlobalConnectedOnce, 0);
            Interlocked.Exchange(ref _hasProjectConnectedOnce, 0);
            StopPingLoop();
            StopProject();
            StopGlobal();
        }

        /// <summary>
        /// Stops the pings first because they target the global socket. The source, the socket and
        /// IsConnected are cleared in one lock section, so readers see either the old socket or
        /// none. Closing runs in the background, and ConnectionChanged(false) is raised
        /// synchronously on the caller's thread even when nothing was connected.
        /// </summary>
        private void StopGlobal()
        {
            StopPingLoop();
            CancellationTokenSource? cts;
            ClientWebSocket? ws;
            lock (_socketSync)
            {
                cts = _globalCts;
                _globalCts = null;
                ws = _globalWs;
                _globalWs = null;
                IsConnected = false;
            }

            CloseAndDisposeDetachedSocket(ws, cts, _globalSendLock, "stop_global");
            ConnectionChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Resets the project state and detaches its socket. It raises no ConnectionChanged,
        /// because that event tracks only the global channel, and it always clears
        /// _activeProjectKey.
        /// </summary>
        private void StopProject()
        {
            Interlocked.Exchange(ref _hasProjectConnectedOnce, 0);
            // A stamp of 0 keeps the watchdog from aborting the next project socket because of the
            // old socket's timing.
            Volatile.Write(ref _lastProjectInboundTickMs, 0);

            CancellationTokenSource? cts;
            ClientWebSocket? ws;
            lock (_socketSync)
            {
                _activeProjectKey = string.Empty;
                cts = _projectCts;
                _projectCts = null;
                ws = _projectWs;
                _projectWs = null;
            }

            CloseAndDisposeDetachedSocket(ws, cts, _projectSendLock, "stop_project");
        }

        /// <summary>
        /// Tears down a socket that the caller has already removed from the fields, so no other
        /// code picks it up. With no socket, the source is only cancelled and disposed
        /// synchronously. Otherwise a background task waits up to 100 ms for the send lock, sends a
        /// close frame with a 250 ms limit when the state allows, and then always releases the lock
        /// if it got it, cancels, aborts, disposes the socket and disposes the source. The caller
        /// returns at once.
        /// </summary>
        internal void CloseAndDisposeDetachedSocket(ClientWebSocket? ws, CancellationTokenSource? cts, SemaphoreSlim sendLock, string traceContext)
        {
            if (ws == null)
            {
                try { cts?.Cancel(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_cancel", ex); }
                try { cts?.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_dispose", ex); }
                return;
            }

            _ = Task.Run(async () =>
            {
                bool acquiredExclusive = false;
                try
                {
                    if (sendLock != null)
                    {
                        try
                        {
                            // Waiting on the send lock keeps the close frame from overlapping a
                            // send already in flight. If the lock is not free within 100 ms, the
                            // close goes ahead without it; a clash then throws, is logged by the
                            // outer catch, and teardown continues in finally.
                            acquiredExclusive = await sendLock.WaitAsync(100).ConfigureAwait(false);
                        }
                        catch (ObjectDisposedException ex)
                        {
                            // Dispose disposes the send locks right after StopAll queues this
                            // task, so the semaphore may already be gone by the time this runs.
                            DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_wait_lock_disposed", ex);
                        }
                    }

                    // CloseOutputAsync is only valid in Open and CloseReceived. Other states, such
                    // as Connecting, CloseSent, Closed or Aborted, skip straight to the abort in
                    // finally.
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    {
                        using var closeCts = new CancellationTokenSource(250);
                        if (CloseOutputHookForTests != null)
                        {
                            await CloseOutputHookForTests(ws, WebSocketCloseStatus.NormalClosure, "Client disconnecting", closeCts.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            // CloseOutputAsync sends the close frame without waiting for the
                            // server's reply, so the 250 ms token bounds only that send.
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Client disconnecting", closeCts.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_close_output", ex); }
                finally
                {
                    if (acquiredExclusive && sendLock != null)
                    {
                        try { sendLock.Release(); } catch (ObjectDisposedException ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_release_lock_disposed", ex); }
                    }

                    // The loop's token is cancelled only after the close attempt, so the close
                    // frame gets its chance before the loop is told to stop.
                    try { cts?.Cancel(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_cancel", ex); }

                    // Abort comes before Dispose and moves the socket to Aborted, failing anything
                    // still pending on it whether or not the close frame went out.
                    try { ws.Abort(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_abort", ex); }

                    try
                    {
                        if (DisposeSocketHookForTests != null)
                        {
                            DisposeSocketHookForTests(ws);
                        }
                        else
                        {
                            ws.Dispose();
                        }
                    }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_dispose", ex); }

                    try { cts?.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", traceContext + "_dispose_cts", ex); }
                }
            });
        }

        /// <summary>
        /// The detailed event goes first and then the plain one, both synchronously on the caller's
        /// thread.
        /// </summary>
        private void RaiseAuthRejected(string detail, bool isHardRevocation)
        {
            AuthenticationRejectedDetailed?.Invoke(this, new AuthRejectionInfo(detail, isHardRevocation));
            AuthenticationRejected?.Invoke(this, detail);
        }

        /// <summary>
        /// True when the auth generation changed since the socket was opened and a reconnect
        /// is still wanted (not cancelled, not disposed, a token is present).
        /// </summary>
        internal static bool ShouldReconnectOnAuthGenerationDrift(
            bool isCancellationRequested,
            bool isDisposed,
            bool hasAnyToken,
            long socketAuthGen,
            long currentAuthGen)
        {
            // Cancellation or disposal returns false even when the generation has changed, so a
            // channel being shut down is never restarted because of auth changes.
            if (isCancellationRequested || isDisposed)
            {
                return false;
            }

            if (!hasAnyToken)
            {
                return false;
            }

            // Example: socket opened at generation 3, current generation 4, token present, not
            // cancelled: returns true. With the same generations but no token it returns false at
            // the check above.
            return currentAuthGen != socketAuthGen;
        }

        /// <summary>
        /// Maps a failed connect to a disposition. A 401 always means the global auth was rejected;
        /// a 403 means the same on the global channel but only denied project access on a project
        /// channel; neither means Transient. When both flags are set, 401 wins. Example: isGlobal
        /// false with 403 gives ProjectAccessDenied.
        /// </summary>
        internal static AuthFailureDisposition ClassifyAuthFailure(bool isGlobal, bool isUnauthorized401, bool isForbidden403)
        {
            if (isUnauthorized401)
            {
                return AuthFailureDisposition.GlobalAuthRejected;
            }

            if (isForbidden403)
            {
                return isGlobal ? AuthFailureDisposition.GlobalAuthRejected : AuthFailureDisposition.ProjectAccessDenied;
            }

            return AuthFailureDisposition.Transient;
        }

        /// <summary>
        /// Works on the exception message text rather than a status property: any message
        /// containing "401", or "Unauthorized" in any case, counts.
        /// </summary>
        private static bool LooksLikeUnauthorized(WebSocketException ex)
        {
            var msg = ex.Message ?? string.Empty;
            return msg.Contains("401", StringComparison.Ordinal) ||
                   msg.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same text match for 403: any message containing "403", or "Forbidden" in any case,
        /// counts.
        /// </summary>
        private static bool LooksLikeForbidden(WebSocketException ex)
        {
            var msg = ex.Message ?? string.Empty;
            return msg.Contains("403", StringComparison.Ordinal) ||
                   msg.Contains("Forbidden", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// How a receive loop ended. A server close with code 4001 or 4003 gets its own value;
        /// every other ending, including an oversized frame or the socket leaving Open, is
        /// NormalClose. Cancellation and aborts surface as exceptions instead.
        /// </summary>
        private enum ReceiveLoopOutcome
        {
            NormalClose,
            AuthClose4001,
            ForbiddenClose4003
        }

        /// <summary>
        /// Reads whole messages while the socket is Open and the token is not cancelled. Each
        /// message clears the stream, reads fragments into a 16 KB buffer until EndOfMessage and
        /// appends them. Exceptions from ReceiveAsync, such as those caused by Abort or
        /// cancellation, are not caught here and reach the caller.
        /// </summary>
        private async Task<ReceiveLoopOutcome> ReceiveLoopAsync(ClientWebSocket ws, string channel, bool isGlobal, CancellationToken ct)
        {
            // The buffer and stream are allocated once per loop and reused for every message on
            // this socket.
            var buffer = new byte[1024 * 16];
            using var ms = new MemoryStream(1024 * 16);
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                ms.SetLength(0);
                bool exceededLimit = false;
                WebSocketReceiveResult result;

                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                    // The stamp is updated on every completed receive, including middle fragments
                    // and close frames, so a long multi-fragment message keeps the watchdog from
                    // seeing the socket as silent.
                    if (isGlobal)
                    {
                        Volatile.Write(ref _lastGlobalInboundTickMs, Environment.TickCount64);
                    }
                    else
                    {
                        Volatile.Write(ref _lastProjectInboundTickMs, Environment.TickCount64);
                    }
                    
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The close code comes from the result, else from the socket's
                        // CloseStatus, else 0. Example: 4001 gives AuthClose4001, while 1000 or a
                        // missing code gives NormalClose.
                        int closeCode = (int?)result.CloseStatus ?? (int?)ws.CloseStatus ?? 0;
                        if (closeCode == 4001)
                        {
                            return ReceiveLoopOutcome.AuthClose4001;
                        }
                        if (closeCode == 4003)
                        {
                            return ReceiveLoopOutcome.ForbiddenClose4003;
                        }
                        return ReceiveLoopOutcome.NormalClose;
                    }

                    if (result.Count > 0)
                    {
                        // Example: with 16,770,000 bytes already buffered, a 16,384-byte fragment
                        // makes 16,786,384, which is more than 16,777,216, so the limit is hit.
                        // The rest of the message is left unread.
                        if (ms.Length + result.Count > MaxInboundFrameBytes)
                        {
                            exceededLimit = true;
                            break;
                        }
                        ms.Write(buffer, 0, result.Count);
                    }
                } while (!result.EndOfMessage);

                // The socket is closed with MessageTooBig, using CancellationToken.None, so
                // CloseAsync waits for the close handshake without a time limit. Success and
                // failure both end the loop with NormalClose.
                if (exceededLimit)
                {
                    try
                    {
                        await ws.CloseAsync(
                            WebSocketCloseStatus.MessageTooBig,
                            "Frame exceeds 16 MB limit",
                            CancellationToken.None).ConfigureAwait(false);
                        return ReceiveLoopOutcome.NormalClose;
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.Warn("realtime", $"Graceful close failed after oversized frame: {ex.GetType().Name}: {ex.Message}");
                    }
                    return ReceiveLoopOutcome.NormalClose;
                }

                // Only non-empty text messages are dispatched; binary and empty text messages are
                // read and dropped.
                if (result.MessageType == WebSocketMessageType.Text && ms.Length > 0)
                {
                    // The decision is made under the lock: the service must not be disposed and
                    // this socket must still be the current one for its channel. A project frame
                    // also needs its channel to be equivalent to the active key, so frames from a
                    // socket replaced by Start or SetActiveProject are dropped even when they are
                    // already in flight.
                    bool allow;
                    lock (_socketSync)
                    {
                        allow = !_disposed && (isGlobal
                            ? ReferenceEquals(_globalWs, ws)
                            : ReferenceEquals(_projectWs, ws) && DiscussSession.AreProjectKeysEquivalent(channel, _activeProjectKey));
                    }
                    // TryGetBuffer exposes the stream's own array without copying, sized to the
                    // written length. Dispatch parses synchronously before the next SetLength(0),
                    // so the bytes are not overwritten while they are in use.
                    if (allow && ms.TryGetBuffer(out var segment))
                    {
                        DispatchFrameUtf8(segment.AsMemory(), channel);
                    }

                    // If one large message grew the stream past 64 KB, it is shrunk back to 16 KB,
                    // so a single big frame does not hold that memory for the life of the socket.
                    // Length is zeroed first because Capacity cannot be set below Length.
                    if (ms.Capacity > 65536)
                    {
                        ms.SetLength(0);
                        ms.Capacity = 16384;
                    }
                }
            }

            return ReceiveLoopOutcome.NormalClose;
        }

        /// <summary>
        /// Decides whether a per-user frame targets the signed-in user. The user must be known by
        /// id or name, and the target must carry an id or a name. A positive target id must equal
        /// the user's id when the user's id is known, and it cannot stand alone when the user's id
        /// is unknown. A non-blank target name must equal the user's name, ignoring case and a
        /// leading '@'.
        /// </summary>
        private bool IsPrincipalMatch(int targetUid, string targetUname)
        {
            // A leading '@' is stripped on both sides, so "@alice" and "alice" compare equal.
            string authUser = (_auth.Username ?? string.Empty).Trim().TrimStart('@');
            bool haveUname = !string.IsNullOrWhiteSpace(authUser);
            bool haveUid = _auth.UserId.HasValue && _auth.UserId.Value > 0;
            if (!haveUname && !haveUid)
            {
                return false;
            }

            // A frame with neither a target id nor a target name never matches, so untargeted sync
            // frames are dropped.
            if (targetUid <= 0 && string.IsNullOrWhiteSpace(targetUname))
            {
                return false;
            }

            if (targetUid > 0)
            {
                if (haveUid && targetUid != _auth.UserId!.Value)
                {
                    return false;
                }

                // With only a username signed in, an id-only target cannot be checked and is
                // rejected; for example, (9, "") gives false while (9, "alice") gives true for
                // user "alice".
                if (string.IsNullOrWhiteSpace(targetUname) && !haveUid)
                {
                    return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(targetUname))
            {
                string m = targetUname.Trim().TrimStart('@');
                if (!haveUname || !string.Equals(m, authUser, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Examples for a user with id 7 and name "alice": (7, "") is true, (8, "alice") is
            // false, (0, "@ALICE") is true and (7, "bob") is false.
            return true;
        }

        /// <summary>
        /// Entry point for a JSON string. It skips work when disposed, when no token is held or
        /// when the text is blank. Any parse or routing exception is discarded silently, and the
        /// document is disposed when routing returns, so nothing parsed out of it may keep
        /// JsonElement references.
        /// </summary>
        internal void DispatchFrame(string rawJson, string channel = "GLOBAL_CALLS")
        {
            try
            {
                if (_disposed || !_auth.HasAnyToken || string.IsNullOrWhiteSpace(rawJson))
                {
                    return;
                }

                using var doc = JsonDocument.Parse(rawJson);
                DispatchFrameRoot(doc.RootElement, channel);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as DispatchFrame but parses UTF-8 bytes directly. ReceiveLoopAsync uses it so no
        /// string is built for each frame; an empty payload is skipped.
        /// </summary>
        internal void DispatchFrameUtf8(ReadOnlyMemory<byte> utf8Payload, string channel = "GLOBAL_CALLS")
        {
            try
            {
                if (_disposed || !_auth.HasAnyToken || utf8Payload.IsEmpty)
                {
                    return;
                }

                using var doc = JsonDocument.Parse(utf8Payload);
                DispatchFrameRoot(doc.RootElement, channel);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Routes one parsed frame. Non-object roots and frames without a "type" are ignored. The
        /// type is compared case-insensitively against each known family in turn; the first match
        /// raises its event and returns, and unknown types fall through with no effect. Every
        /// exception, including one thrown by an event handler, is caught and discarded.
        /// </summary>
        private void DispatchFrameRoot(JsonElement root, string channel)
        {
            try
            {
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                string type = GetStr(root, "type");
                if (string.IsNullOrWhiteSpace(type))
                {
                    return;
                }

                // The channel is compared to "GLOBAL_CALLS" ordinally, which is case-sensitive,
                // unlike SetActiveProject's case-insensitive check.
                bool isGlobalChannel = string.Equals(channel, "GLOBAL_CALLS", StringComparison.Ordinal);
                // The active key is snapshotted once, so every check on this frame uses the same
                // value even if SetActiveProject runs at the same time.
                string activeProjSnap;
                lock (_socketSync)
                {
                    activeProjSnap = _activeProjectKey ?? string.Empty;
                }

                // The global channel always passes. On a project channel, the active key, when
                // set, must not be "NON_PROJECT" and must be equivalent to the channel; the
                // frame's project file, when given, must meet the same two rules. Blank values
                // skip their check. Example: channel "alpha", active "alpha", frame project
                // "beta": false unless AreProjectKeysEquivalent treats them as the same.
                bool FrameProjectAllowed(string? frameProjectFile = null)
                {
                    if (isGlobalChannel)
                    {
                        return true;
                    }

                    if (!string.IsNullOrWhiteSpace(activeProjSnap))
                    {
                        if (string.Equals(activeProjSnap, "NON_PROJECT", StringComparison.OrdinalIgnoreCase) ||
                            !DiscussSession.AreProjectKeysEquivalent(channel, activeProjSnap))
                        {
                            return false;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(frameProjectFile))
                    {
                        var fp = frameProjectFile.Trim();
                        if (string.Equals(fp, "NON_PROJECT", StringComparison.OrdinalIgnoreCase) ||
                            !DiscussSession.AreProjectKeysEquivalent(channel, fp))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                if (string.Equals(type, "discussion_message_new", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "discussion_message_edited", StringComparison.OrdinalIgnoreCase))
                {
                    if (!root.TryGetProperty("message", out JsonElement message) || message.ValueKind != JsonValueKind.Object)
                    {
                        return;
                    }

                    // Thread and project identifiers are taken from the frame root first and from
                    // the message object as a fallback.
                    string threadId = GetStr(root, "thread_id", GetStr(message, "thread_id"));
                    string projectFile = GetStr(root, "project_file", GetStr(message, "project_file"));
                    string taskId = GetStr(message, "task_id");
                    string taskName = GetStr(message, "task_name");
                    string wbs = GetStr(message, "wbs");

                    DiscussMessageItem item = _api.ParseMessageElement(message, threadId, projectFile, taskId);
                    // The whole || chain is the condition of the ?: operator. A personal message
                    // (no project, "NON_PROJECT", "INDIVIDUAL", or a "dm_", "thread_non_project_"
                    // or "saved_messages" thread) is accepted only on the global channel; any
                    // other message goes through FrameProjectAllowed, which always passes on
                    // global. Example: thread "dm_12" arriving on a project channel is dropped.
                    if (string.IsNullOrWhiteSpace(projectFile) ||
                        string.Equals(projectFile.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(projectFile.Trim(), "INDIVIDUAL", StringComparison.OrdinalIgnoreCase) ||
                        item.ThreadId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase) ||
                        item.ThreadId.StartsWith("thread_non_project_", StringComparison.OrdinalIgnoreCase) ||
                        item.ThreadId.StartsWith("saved_messages", StringComparison.OrdinalIgnoreCase) 
                        ? !isGlobalChannel : !FrameProjectAllowed(projectFile))
                    {
                        return;
                    }

                    // The silent flag can only be raised here, from "is_silent" or "silent" on the
                    // root; a message already parsed as silent stays silent.
                    if (!item.IsSilent)
                    {
                        if (GetBool(root, "is_silent") || GetBool(root, "silent"))
                        {
                            item.IsSilent = true;
                        }
                    }

                    // The task id from the parsed item wins; the raw message's task_id is used
                    // only when the item has none.
                    var args = new RealtimeMessageEventArgs
                    {
                        Channel = channel,
                        ThreadId = item.ThreadId,
                        ProjectFile = projectFile,
                        TaskId = string.IsNullOrWhiteSpace(item.TaskId) ? taskId : item.TaskId,
                        TaskName = taskName,
                        Wbs = wbs,
                        Message = item
                    };

                    if (string.Equals(type, "discussion_message_edited", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageEdited?.Invoke(this, args);
                    }
                    else
                    {
                        MessageReceived?.Invoke(this, args);
                    }

                    return;
                }

                if (string.Equals(type, "project_inbox_update", StringComparison.OrdinalIgnoreCase))
                {
                    // Inbox updates pass on the global channel and on the matching project
                    // channel. The project name falls back from "project_name" to "project", the
                    // message type defaults to "TEXT", and missing numbers become 0.
                    string projectFile = GetStr(root, "project_file");
                    if (!isGlobalChannel && !FrameProjectAllowed(projectFile))
                    {
                        return;
                    }

                    ProjectInboxUpdated?.Invoke(this, new RealtimeProjectInboxUpdateEventArgs
                    {
                        Channel = channel,
                        ProjectFile = projectFile,
                        ProjectName = GetStr(root, "project_name", GetStr(root, "project")),
                        ThreadId = GetStr(root, "thread_id"),
                        TaskId = GetStr(root, "task_id"),
                        TaskName = GetStr(root, "task_name"),
                        Wbs = GetStr(root, "wbs"),
                        Sender = GetStr(root, "sender"),
                        SenderId = (int)GetLong(root, "sender_id", 0),
                        Content = GetStr(root, "content"),
                        MessageType = GetStr(root, "message_type", "TEXT"),
                        TimestampMs = GetLong(root, "timestamp_ms", 0),
                        MessageId = GetLong(root, "message_id", 0)
                    });
                    return;
                }

                // Single and bulk deletes are merged into one shape. Thread ids come from
                // "thread_ids", or from the lone "thread_id" when that list is empty. Message ids
                // come from "message_ids" plus a positive "message_id" not already listed;
                // example: [5,6] with 6 stays [5,6], and with 9 becomes [5,6,9].
                if (string.Equals(type, "discussion_message_deleted", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "discussion_messages_deleted", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }

                    string threadId = GetStr(root, "thread_id");
                    var threadIds = GetStrList(root, "thread_ids");
                    if (threadIds.Count == 0 && !string.IsNullOrWhiteSpace(threadId))
                    {
                        threadIds.Add(threadId);
                    }

                    var messageIds = GetLongList(root, "message_ids");
                    long singleMessageId = GetLong(root, "message_id", 0);
                    if (singleMessageId > 0 && !messageIds.Contains(singleMessageId))
                    {
                        messageIds.Add(singleMessageId);
                    }

                    MessagesDeleted?.Invoke(this, new RealtimeMessagesDeletedEventArgs
                    {
                        Channel = channel,
                        ThreadId = threadId,
                        ThreadIds = threadIds,
                        MessageIds = messageIds,
                        DeleteForAll = GetBool(root, "delete_for_all"),
                        DeletedBy = GetStr(root, "deleted_by"),
                        DeletedAtMs = GetLong(root, "deleted_at", 0)
                    });
                    return;
                }

                if (string.Equals(type, "discussion_message_read", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }

                    string threadId = GetStr(root, "thread_id");
                    var threadIds = GetStrList(root, "thread_ids");
                    // As with deletes, a lone thread_id fills the list only when "thread_ids" is
                    // missing or empty.
                    if (threadIds.Count == 0 && !string.IsNullOrWhiteSpace(threadId))
                    {
                        threadIds.Add(threadId);
                    }

                    ThreadRead?.Invoke(this, new RealtimeThreadReadEventArgs
                    {
                        Channel = channel,
                        ThreadId = threadId,
                        ThreadIds = threadIds,
                        ReadBy = GetStr(root, "read_by")
                    });
                    return;
                }

                if (string.Equals(type, "discussion_all_read", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "discussion_read_all", StringComparison.OrdinalIgnoreCase))
                {
                    // A read-all frame needs a reader and is dropped without "read_by". The global
                    // channel accepts any scope, while a project channel accepts only scope
                    // "PROJECT" for a project that passes FrameProjectAllowed.
                    string scope = GetStr(root, "scope");
                    string projectFilePayload = GetStr(root, "project_file");
                    string readerUsername = GetStr(root, "read_by");
                    if (string.IsNullOrWhiteSpace(readerUsername))
                    {
                        return;
                    }
                    if (!isGlobalChannel)
                    {
                        if (!string.Equals(scope, "PROJECT", StringComparison.OrdinalIgnoreCase) ||
                            !FrameProjectAllowed(projectFilePayload))
                        {
                            return;
                        }
                    }

                    AllThreadsRead?.Invoke(this, new RealtimeAllReadEventArgs
                    {
                        Channel = channel,
                        Scope = scope,
                        ProjectFile = projectFilePayload,
                        ReadBy = readerUsername,
                        ClientId = GetStr(root, "client_id")
                    });
                    return;
                }

                if (string.Equals(type, "discussion_message_reaction", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }

                    // The reactions are parsed from the frame root itself rather than from a
                    // nested object.
                    MessageReactionUpdated?.Invoke(this, new RealtimeMessageReactionEventArgs
                    {
                        Channel = channel,
                        ThreadId = GetStr(root, "thread_id"),
                        MessageId = GetLong(root, "message_id", 0),
                        ActorUsername = GetStr(root, "sender_username"),
                        MessageSenderUsername = GetStr(root, "message_sender_username"),
                        Reactions = DiscussApiClient.ParseReactions(root)
                    });
                    return;
                }

                if (string.Equals(type, "discussion_message_listened", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }

                    // Frames without a positive message id are dropped silently. The listener
                    // comes from "listener", or from "listened_by" when that is blank.
                    long messageId = GetLong(root, "message_id", 0);
                    if (messageId > 0)
                    {
                        string listener = GetStr(root, "listener", "");
                        if (string.IsNullOrWhiteSpace(listener))
                        {
                            listener = GetStr(root, "listened_by", "");
                        }
                        MessageListened?.Invoke(this, new RealtimeVoiceListenedEventArgs
                        {
                            Channel = channel,
                            ThreadId = GetStr(root, "thread_id"),
                            MessageId = messageId,
                            Listener = listener,
                            ListenedByAll = GetStr(root, "listened_by_all", "")
                        });
                    }
                    return;
                }

                if (string.Equals(type, "discussion_reactions_read", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }
                    ReactionsRead?.Invoke(this, new RealtimeReactionsReadEventArgs
                    {
                        Channel = channel,
                        ThreadId = GetStr(root, "thread_id"),
                        MessageIds = GetLongList(root, "message_ids"),
                        ReaderUsername = GetStr(root, "reader_username", "")
                    });
                    return;
                }

                if (string.Equals(type, "discussion_progress_card_updated", StringComparison.OrdinalIgnoreCase))
                {
                    // A card update needs a "progress_card" object that parses. When both the
                    // frame's project_file and the card's ScheduleFile are set, they must be
                    // equivalent. It also needs a positive message_id or submission_id.
                    string projectFile = GetStr(root, "project_file");
                    if (!FrameProjectAllowed(projectFile))
                    {
                        return;
                    }

                    if (!root.TryGetProperty("progress_card", out JsonElement card) ||
                        card.ValueKind != JsonValueKind.Object)
                    {
                        return;
                    }

                    var updated = DiscussApiClient.ParseProgressCardElementStatic(card);
                    if (updated == null)
                    {
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(projectFile) &&
                        !string.IsNullOrWhiteSpace(updated.ScheduleFile) &&
                        !DiscussSession.AreProjectKeysEquivalent(projectFile, updated.ScheduleFile))
                    {
                        return;
                    }

                    long messageId = GetLong(root, "message_id", 0);
                    // A positive submission_id on the frame wins; otherwise the card's own
                    // SubmissionId is used. Example: frame 0 with card 42 gives 42.
                    int submissionId = (int)GetLong(root, "submission_id", 0);
                    if (submissionId <= 0)
                    {
                        submissionId = updated.SubmissionId;
                    }

                    if (messageId <= 0 && submissionId <= 0)
                    {
                        return;
                    }

                    ProgressCardUpdated?.Invoke(this, new RealtimeProgressCardUpdatedEventArgs
                    {
                        Channel = channel,
                        ThreadId = GetStr(root, "thread_id"),
                        MessageId = messageId,
                        SubmissionId = submissionId,
                        ProjectFile = projectFile,
                        ActorUsername = GetStr(root, "actor_username"),
                        Card = updated
                    });

                    return;
                }

                if (string.Equals(type, "discussion_progress_batch_card_updated", StringComparison.OrdinalIgnoreCase))
                {
                    // Batch cards follow the same checks as single cards, with the frame's
                    // "batch_id" falling back to the card's BatchId in place of the submission id.
                    string projectFile = GetStr(root, "project_file");
                    if (!FrameProjectAllowed(projectFile))
                    {
                        return;
                    }

                    if (!root.TryGetProperty("progress_batch_card", out JsonElement batchCard) ||
                        batchCard.ValueKind != JsonValueKind.Object)
                    {
                        return;
                    }

                    var updatedBatchCard = DiscussApiClient.ParseProgressBatchCardElementStatic(batchCard);
                    if (updatedBatchCard == null)
                    {
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(projectFile) &&
                        !string.IsNullOrWhiteSpace(updatedBatchCard.ScheduleFile) &&
                        !DiscussSession.AreProjectKeysEquivalent(projectFile, updatedBatchCard.ScheduleFile))
                    {
                        return;
                    }

                    long messageIdBatch = GetLong(root, "message_id", 0);
                    string batchId = GetStr(root, "batch_id");
                    if (string.IsNullOrWhiteSpace(batchId))
                    {
                        batchId = updatedBatchCard.BatchId;
                    }

                    if (messageIdBatch <= 0 && string.IsNullOrWhiteSpace(batchId))
                    {
                        return;
                    }

                    ProgressBatchCardUpdated?.Invoke(this, new RealtimeProgressBatchCardUpdatedEventArgs
                    {
                        Channel = channel,
                        ThreadId = GetStr(root, "thread_id"),
                        MessageId = messageIdBatch,
                        BatchId = batchId,
                        ProjectFile = projectFile,
                        ActorUsername = GetStr(root, "actor_username"),
                        Content = GetStr(root, "content"),
                        Card = updatedBatchCard
                    });

                    return;
                }

                if (string.Equals(type, "discussion_reminder_sync", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "discussion_reminder_due", StringComparison.OrdinalIgnoreCase))
                {
                    // Reminder frames are accepted only on the global channel and only for the
                    // signed-in user, with the target id falling back from "target_user_id" to
                    // "user_id".
                    if (!isGlobalChannel)
                    {
                        return;
                    }

                    bool remindersDueFire = string.Equals(type, "discussion_reminder_due", StringComparison.OrdinalIgnoreCase);
                    int targetUremId = (int)GetLong(root, "target_user_id", 0);
                    if (targetUremId <= 0)
                    {
                        targetUremId = (int)GetLong(root, "user_id", 0);
                    }

                    string targetUsernameRem = GetStr(root, "target_username", "").Trim();
                    if (!IsPrincipalMatch(targetUremId, targetUsernameRem))
                    {
                        return;
                    }

                    string remClientId = GetStr(root, "client_id", "").Trim();
                    // A sync frame that carries this client's id is an echo of its own change and
                    // is skipped. Due frames are always delivered, even to the client that set the
                    // reminder.
                    if (!remindersDueFire && !string.IsNullOrWhiteSpace(remClientId) &&
                        string.Equals(remClientId, _api.ClientId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    if (!root.TryGetProperty("reminder", out JsonElement remEl) || remEl.ValueKind != JsonValueKind.Object)
                    {
                        return;
                    }

                    DiscussMessageReminder reminder = DiscussApiClient.ParseReminderElementStatic(remEl);
                    if (reminder == null)
                    {
                        return;
                    }

                    RealtimeReminderEventArgs remArgs = new RealtimeReminderEventArgs
                    {
                        Reminder = reminder,
                        ClientId = remClientId,
                        IsDue = remindersDueFire
                    };

                    if (remindersDueFire)
                    {
                        ReminderDue?.Invoke(this, remArgs);
                    }
                    else
                    {
                        ReminderSynced?.Invoke(this, remArgs);
                    }

                    return;
                }

                if (string.Equals(type, "discussion_thread_muted", StringComparison.OrdinalIgnoreCase))
                {
                    // Mute sync uses the same rules: global channel only, principal match,
                    // own-client echoes skipped. A "muted_until_ms" of zero or less becomes null.
                    if (!isGlobalChannel)
                    {
                        return;
                    }

                    int targetUmId = (int)GetLong(root, "target_user_id", 0);
                    if (targetUmId <= 0)
                    {
                        targetUmId = (int)GetLong(root, "user_id", 0);
                    }

                    string targetUsernameMute = GetStr(root, "target_username", "").Trim();
                    if (!IsPrincipalMatch(targetUmId, targetUsernameMute))
                    {
                        return;
                    }

                    string clientIdMute = GetStr(root, "client_id", "").Trim();
                    if (!string.IsNullOrWhiteSpace(clientIdMute) &&
                        string.Equals(clientIdMute, _api.ClientId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    string threadIdMute = GetStr(root, "thread_id", "").Trim();
                    var threadsMute = GetStrList(root, "thread_ids");
                    if (threadsMute.Count == 0 && !string.IsNullOrWhiteSpace(threadIdMute))
                    {
                        threadsMute.Add(threadIdMute);
                    }

                    long mutedUntilMs = GetLong(root, "muted_until_ms", 0);
                    ThreadMuteSynced?.Invoke(this, new RealtimeThreadMuteEventArgs
                    {
                        ThreadId = threadIdMute,
                        ThreadIds = threadsMute,
                        IsMuted = GetBool(root, "is_muted"),
                        MutedUntilMs = mutedUntilMs > 0 ? mutedUntilMs : null,
                        ClientId = clientIdMute
                    });
                    return;
                }

                if (string.Equals(type, "discussion_draft_sync", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "discussion_draft_updated", StringComparison.OrdinalIgnoreCase))
                {
                    if (!isGlobalChannel)
                    {
                        return;
                    }

                    // Draft fields may sit on the root or inside a "draft" object. When there is
                    // no such object, the root plays both roles, and the payload-then-root
                    // fallbacks below read the same object twice.
                    JsonElement draftPayload =
                        root.TryGetProperty("draft", out JsonElement draftWrapped) && draftWrapped.ValueKind == JsonValueKind.Object
                            ? draftWrapped
                            : root;

                    // The target id is searched in order: root target_user_id, root user_id, draft
                    // target_user_id, draft user_id; the first positive value wins.
                    int targetUdId = (int)GetLong(root, "target_user_id", 0);
                    if (targetUdId <= 0)
                    {
                        targetUdId = (int)GetLong(root, "user_id", 0);
                    }
                    if (targetUdId <= 0)
                    {
                        targetUdId = (int)GetLong(draftPayload, "target_user_id", 0);
                    }
                    if (targetUdId <= 0)
                    {
                        targetUdId = (int)GetLong(draftPayload, "user_id", 0);
                    }

                    // The target name is searched in order: root target_username, draft
                    // target_username, draft username.
                    string targetUsernameDraft = GetStr(root, "target_username", "").Trim();
                    if (string.IsNullOrWhiteSpace(targetUsernameDraft))
                    {
                        targetUsernameDraft = GetStr(draftPayload, "target_username", "").Trim();
                    }

                    if (string.IsNullOrWhiteSpace(targetUsernameDraft))
                    {
                        targetUsernameDraft = GetStr(draftPayload, "username", "").Trim();
                    }
                    if (!IsPrincipalMatch(targetUdId, targetUsernameDraft))
                    {
                        return;
                    }

                    // The client id is searched in order: root client_id, draft client_id, draft
                    // origin_client_id. A match with this client drops the frame as its own echo.
                    string draftClientId = GetStr(root, "client_id", "").Trim();
                    if (string.IsNullOrWhiteSpace(draftClientId))
                    {
                        draftClientId = GetStr(draftPayload, "client_id", "").Trim();
                    }
                    if (string.IsNullOrWhiteSpace(draftClientId))
                    {
                        draftClientId = GetStr(draftPayload, "origin_client_id", "").Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(draftClientId) &&
                        string.Equals(draftClientId, _api.ClientId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    // Each draft field prefers the draft object and falls back to the root. A
                    // draft must name at least one of thread id, thread key or task id, or it is
                    // dropped.
                    string draftTid = GetStr(draftPayload, "thread_id", GetStr(root, "thread_id", "")).Trim();
                    string draftKey = GetStr(draftPayload, "thread_key", GetStr(root, "thread_key", "")).Trim();
                    string draftTaskId = GetStr(draftPayload, "task_id", GetStr(root, "task_id", "")).Trim();

                    if (string.IsNullOrWhiteSpace(draftTid) && string.IsNullOrWhiteSpace(draftKey) &&
                        string.IsNullOrWhiteSpace(draftTaskId))
                    {
                        return;
                    }

                    string projDocKey = GetStr(draftPayload, "project_file", GetStr(root, "project_file", "")).Trim();
                    // Empty "draft_text" falls back to "text". If both are empty, the draft is
                    // still delivered with empty text.
                    string draftText = GetStr(draftPayload, "draft_text", GetStr(root, "draft_text", ""));
                    if (string.IsNullOrEmpty(draftText))
                    {
                        draftText = GetStr(draftPayload, "text", GetStr(root, "text", ""));
                    }

                    long replyTid = GetLong(draftPayload, "reply_to_id", 0);
                    if (replyTid <= 0)
                    {
                        replyTid = GetLong(root, "reply_to_id", 0);
                    }

                    string replySnd = GetStr(draftPayload, "reply_to_sender", GetStr(root, "reply_to_sender", ""));
                    string replyCnt = GetStr(draftPayload, "reply_to_content", GetStr(root, "reply_to_content", ""));

                    // The timestamp is searched in order: draft updated_at_ms, root updated_at_ms,
                    // draft timestamp, root timestamp, draft updated_at. It stays 0 when none of
                    // them holds a positive integer.
                    long updatedMs = GetLong(draftPayload, "updated_at_ms", 0);
                    if (updatedMs <= 0)
                    {
                        updatedMs = GetLong(root, "updated_at_ms", 0);
                    }

                    if (updatedMs <= 0)
                    {
                        updatedMs = GetLong(draftPayload, "timestamp", 0);
                    }

                    if (updatedMs <= 0)
                    {
                        updatedMs = GetLong(root, "timestamp", 0);
                    }

                    if (updatedMs <= 0)
                    {
                        updatedMs = GetLong(draftPayload, "updated_at", 0);
                    }
                    DraftSynced?.Invoke(this, new RealtimeDraftSyncEventArgs
                    {
                        ThreadId = draftTid,
                        ThreadKey = draftKey,
                        TaskId = draftTaskId,
                        ProjectFile = projDocKey,
                        DraftText = draftText ?? string.Empty,
                        ReplyToId = replyTid > 0 ? replyTid : null,
                        ReplyToSender = replySnd ?? string.Empty,
                        ReplyToContent = replyCnt ?? string.Empty,
                        UpdatedAtMs = updatedMs,
                        ClientId = draftClientId
                    });
                    return;
                }

                if (string.Equals(type, "todo_sync", StringComparison.OrdinalIgnoreCase))
                {
                    if (!isGlobalChannel)
                    {
                        return;
                    }

                    int targetUid = (int)GetLong(root, "target_user_id", 0);
                    if (targetUid <= 0)
                    {
                        targetUid = (int)GetLong(root, "user_id", 0);
                    }

                    string targetUsername = GetStr(root, "target_username", "").Trim();
                    if (string.IsNullOrWhiteSpace(targetUsername))
                    {
                        targetUsername = GetStr(root, "username", "").Trim();
                    }

                    if (!IsPrincipalMatch(targetUid, targetUsername))
                    {
                        return;
                    }

                    string todoClientId = GetStr(root, "client_id", "").Trim();
                    if (string.IsNullOrWhiteSpace(todoClientId))
                    {
                        todoClientId = GetStr(root, "origin_client_id", "").Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(todoClientId) &&
                        string.Equals(todoClientId, _api.ClientId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    string todoAction = GetStr(root, "action", "").Trim().ToLowerInvariant();
                    long serverTodoId = GetLong(root, "todo_id", 0);
                    DiscussTodoItem? todoPayload = null;
                    if (root.TryGetProperty("todo", out JsonElement todoEl) && todoEl.ValueKind == JsonValueKind.Object)
                    {
                        todoPayload = DiscussApiClient.ParseTodoJson(todoEl);
                    }

                    int? todoId = serverTodoId > 0 ? (int)serverTodoId : todoPayload?.ServerId;
                    TodoSynced?.Invoke(this, new RealtimeTodoSyncEventArgs
                    {
                        Action = todoAction,
                        TodoId = todoId,
                        Todo = todoPayload,
                        SyncedCount = (int)Math.Max(0, GetLong(root, "synced_count", 0)),
                        UpdatedAtMs = GetLong(root, "updated_at_ms", 0),
                        ClientId = todoClientId
                    });
                    return;
                }

                if (string.Equals(type, "checklist_sync", StringComparison.OrdinalIgnoreCase))
                {
                    // Checklist frames are accepted on either channel with no project or principal
                    // check; only echoes carrying this client's id are dropped.
                    string checklistClientId = GetStr(root, "client_id", "").Trim();
                    if (!string.IsNullOrWhiteSpace(checklistClientId) &&
                        string.Equals(checklistClientId, _api.ClientId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    ChecklistSynced?.Invoke(this, new RealtimeChecklistSyncEventArgs
                    {
                        Action = GetStr(root, "action", "").Trim().ToLowerInvariant(),
                        ChecklistId = (int)Math.Max(0, GetLong(root, "checklist_id", 0)),
                        ProjectFile = GetStr(root, "project_file", "").Trim(),
                        TaskId = GetStr(root, "task_id", "").Trim(),
                        TaskWbs = GetStr(root, "task_wbs", "").Trim(),
                        ThreadId = GetStr(root, "thread_id", "").Trim(),
                        Status = GetStr(root, "status", "").Trim(),
                        ClientId = checklistClientId
                    });
                    return;
                }

                if (string.Equals(type, "daily_plan_sync", StringComparison.OrdinalIgnoreCase))
                {
                    // Daily plan frames pass the project filter and drop own-client echoes. The
                    // phase defaults to "morning", and phase and action are lowercased.
                    string projectFile = GetStr(root, "project_file", "").Trim();
                    if (!FrameProjectAllowed(projectFile))
                    {
                        return;
                    }

                    string clientId = GetStr(root, "client_id", "").Trim();
                    if (!string.IsNullOrWhiteSpace(clientId) &&
                        string.Equals(clientId, _api.ClientId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    DailyPlanSynced?.Invoke(this, new RealtimeDailyPlanSyncEventArgs
                    {
                        ProjectFile = projectFile,
                        ProjectScopeKey = GetStr(root, "project_scope_key", "").Trim(),
                        PlanDate = GetStr(root, "plan_date", "").Trim(),
                        Phase = GetStr(root, "phase", "morning").Trim().ToLowerInvariant(),
                        Action = GetStr(root, "action", "").Trim().ToLowerInvariant(),
                        UpdatedBy = GetStr(root, "updated_by", "").Trim(),
                        ClientId = clientId
                    });
                    return;
                }

                if (string.Equals(type, "discussion_history_cleared", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "discussion_thread_cleared", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }

                    // Thread ids follow the same list-or-single rule as deletes. The clear time is
                    // read from "cleared_at_ms", else from "cleared_at", else it is 0.
                    string clearedTid = GetStr(root, "thread_id");
                    var clearedTids = GetStrList(root, "thread_ids");
                    if (clearedTids.Count == 0 && !string.IsNullOrWhiteSpace(clearedTid))
                    {
                        clearedTids.Add(clearedTid);
                    }

                    long clearedMs = GetLong(root, "cleared_at_ms", 0);
                    if (clearedMs <= 0)
                    {
                        clearedMs = GetLong(root, "cleared_at", 0);
                    }

                    HistoryCleared?.Invoke(this, new RealtimeHistoryClearedEventArgs
                    {
                        Channel = channel,
                        ThreadId = clearedTid,
                        ThreadIds = clearedTids,
                        ForEveryone = GetBool(root, "for_everyone"),
                        DeleteChat = GetBool(root, "delete_chat"),
                        ClearedAtMs = clearedMs
                    });
                    return;
                }

                if (string.Equals(type, "discussion_pins_updated", StringComparison.OrdinalIgnoreCase))
                {
                    string projectFile = GetStr(root, "project_file");
                    if (!FrameProjectAllowed(projectFile))
                    {
                        return;
                    }

                    string pinsTid = GetStr(root, "thread_id");
                    var pinsTids = GetStrList(root, "thread_ids");
                    if (pinsTids.Count == 0 && !string.IsNullOrWhiteSpace(pinsTid))
                    {
                        pinsTids.Add(pinsTid);
                    }

                    var pinIds = GetLongList(root, "pinned_message_ids");
                    var pinnedItems = new List<DiscussMessageItem>();
                    // Each pinned message is parsed with the frame's single thread_id, even when
                    // "thread_ids" lists several threads.
                    if (root.TryGetProperty("pinned_messages", out JsonElement pinsArr) && pinsArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement pEl in pinsArr.EnumerateArray())
                        {
                            pinnedItems.Add(_api.ParseMessageElement(pEl, pinsTid, projectFile, string.Empty));
                        }
                    }

                    // A missing, zero or negative "max_pins" becomes 3.
                    int maxPins = (int)GetLong(root, "max_pins", 3);
                    if (maxPins <= 0)
                    {
                        maxPins = 3;
                    }

                    ThreadPinsUpdated?.Invoke(this, new RealtimeThreadPinsUpdatedEventArgs
                    {
                        Channel = channel,
                        ThreadId = pinsTid,
                        ThreadIds = pinsTids,
                        ProjectFile = projectFile,
                        PinnedMessageIds = pinIds,
                        PinnedMessages = pinnedItems,
                        MaxPins = maxPins,
                        UpdatedAtMs = GetLong(root, "updated_at_ms", 0)
                    });
                    return;
                }

                if (string.Equals(type, "discussion_message_drawing_linked", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }

                    // A link update needs both a positive message id and a positive drawing id, or
                    // it is dropped.
                    long messageId = GetLong(root, "message_id", 0);
                    int linkedDrawingId = (int)GetLong(root, "linked_drawing_id", 0);
                    if (messageId <= 0 || linkedDrawingId <= 0)
                    {
                        return;
                    }

                    MessageDrawingLinked?.Invoke(this, new RealtimeMessageDrawingLinkedEventArgs
                    {
                        Channel = channel,
                        ThreadId = GetStr(root, "thread_id"),
                        MessageId = messageId,
                        LinkedDrawingId = linkedDrawingId,
                        LinkedDrawingCode = GetStr(root, "linked_drawing_code"),
                        LinkedDrawingTitle = GetStr(root, "linked_drawing_title"),
                        LinkedDrawingRevision = GetStr(root, "linked_drawing_revision"),
                        LinkedDrawingDiscipline = GetStr(root, "linked_drawing_discipline")
                    });
                    return;
                }

                if (string.Equals(type, "discussion_message_photo_pinned", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }

                    // Photo pins need the same two ids; the page is clamped to at least 1, so a
                    // missing page reads as page 1.
                    long messageId = GetLong(root, "message_id", 0);
                    int linkedDrawingId = (int)GetLong(root, "linked_drawing_id", 0);
                    if (messageId <= 0 || linkedDrawingId <= 0)
                    {
                        return;
                    }

                    MessagePhotoPinned?.Invoke(this, new RealtimeMessagePhotoPinnedEventArgs
                    {
                        Channel = channel,
                        ThreadId = GetStr(root, "thread_id"),
                        MessageId = messageId,
                        LinkedDrawingId = linkedDrawingId,
                        LinkedDrawingCode = GetStr(root, "linked_drawing_code"),
                        LinkedDrawingTitle = GetStr(root, "linked_drawing_title"),
                        LinkedDrawingRevision = GetStr(root, "linked_drawing_revision"),
                        LinkedDrawingDiscipline = GetStr(root, "linked_drawing_discipline"),
                        PinnedDrawingPinId = (int)GetLong(root, "pinned_drawing_pin_id", 0),
                        PinnedDrawingPage = Math.Max(1, (int)GetLong(root, "pinned_drawing_page", 0)),
                        PinnedDrawingZone = GetStr(root, "pinned_drawing_zone", "")
                    });
                    return;
                }

                if (string.Equals(type, "discussion_message_drawing_unlinked", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "task_drawing_unlinked", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "drawing_deleted", StringComparison.OrdinalIgnoreCase))
                {
                    if (!FrameProjectAllowed(GetStr(root, "project_file")))
                    {
                        return;
                    }

                    // Three frame types share this path. DrawingDeleted is true for type
                    // "drawing_deleted" or for a true "drawing_deleted" flag.
                    string threadId = GetStr(root, "thread_id");
                    long messageId = GetLong(root, "message_id", 0);
                    int drawingId = (int)GetLong(root, "drawing_id", 0);
                    bool drawingDeleted = GetBool(root, "drawing_deleted") ||
                                          string.Equals(type, "drawing_deleted", StringComparison.OrdinalIgnoreCase);

                    var unlinked = new List<UnlinkedDrawingMessageRef>();
                    if (root.TryGetProperty("unlinked_messages", out JsonElement lnArr) && lnArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement lnEl in lnArr.EnumerateArray())
                        {
                            // Entries in "unlinked_messages" are kept only when they are objects
                            // with a positive message id; others are skipped.
                            if (lnEl.ValueKind != JsonValueKind.Object)
                            {
                                continue;
                            }

                            long lnMid = GetLong(lnEl, "message_id", 0);
                            if (lnMid <= 0)
                            {
                                continue;
                            }

                            unlinked.Add(new UnlinkedDrawingMessageRef
                            {
                                MessageId = lnMid,
                                ThreadId = GetStr(lnEl, "thread_id")
                            });
                        }
                    }

                    // The frame is dropped only when it identifies no message, no drawing and no
                    // unlinked entry.
                    if (messageId <= 0 && drawingId <= 0 && unlinked.Count == 0)
                    {
                        return;
                    }

                    MessageDrawingUnlinked?.Invoke(this, new RealtimeMessageDrawingUnlinkedEventArgs
                    {
                        Channel = channel,
                        ThreadId = threadId,
                        MessageId = messageId,
                        DrawingId = drawingId,
                        DrawingDeleted = drawingDeleted,
                        UnlinkedMessages = unlinked
                    });
                    return;
                }

                if (string.Equals(type, "user_presence", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "user_online", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "user_offline", StringComparison.OrdinalIgnoreCase))
                {
                    // Presence frames are accepted on any channel with no project filter. The user
                    // id falls back from "user_id" to "id".
                    string presUser = GetStr(root, "username");
                    int presUid = (int)GetLong(root, "user_id", 0);
                    if (presUid <= 0)
                    {
                        presUid = (int)GetLong(root, "id", 0);
                    }

                    bool isOnline;
                    if (string.Equals(type, "user_online", StringComparison.OrdinalIgnoreCase))
                    {
                        // user_online counts as online unless "online" is explicitly false, while
                        // user_offline is always offline. user_presence is online only when
                        // "online" or "is_online" is true.
                        isOnline = !(root.TryGetProperty("online", out JsonElement fieldO) && fieldO.ValueKind == JsonValueKind.False);
                    }
                    else if (string.Equals(type, "user_offline", StringComparison.OrdinalIgnoreCase))
                    {
                        isOnline = false;
                    }
                    else
                    {
                        isOnline = GetBool(root, "online") || GetBool(root, "is_online");
                    }

                    string lastSeenIso = GetStr(root, "last_seen_at");
                    // Last seen comes from the millisecond field first, else from the parsed ISO
                    // text. An offline user with neither is stamped with the current UTC time, so
                    // the event always carries a usable value.
                    long lastSeenMs = GetLong(root, "last_seen_at_ms", 0);
                    if (lastSeenMs <= 0 && !string.IsNullOrWhiteSpace(lastSeenIso))
                    {
                        lastSeenMs = DiscussPresenceFormatter.ParseIsoToUnixMs(lastSeenIso);
                    }

                    if (!isOnline && lastSeenMs <= 0)
                    {
                        lastSeenMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    }

                    // The event needs a username or a positive id; ExpiresAtMs is read only for
                    // online users and is 0 otherwise.
                    if (!string.IsNullOrWhiteSpace(presUser) || presUid > 0)
                    {
                        PresenceUpdated?.Invoke(this, new RealtimePresenceEventArgs
                        {
                            UserId = presUid,
                            Username = presUser,
                            Online = isOnline,
                            ExpiresAtMs = isOnline ? GetLong(root, "expires_at_ms", 0) : 0,
                            LastSeenAtMs = lastSeenMs,
                            LastSeenAtIso = lastSeenIso
                        });
                    }
                    return;
                }

                if (string.Equals(type, "discussion_activity", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "typing", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(type, "recording", StringComparison.OrdinalIgnoreCase))
                {
                    string projectFile = GetStr(root, "project_file");
                    if (!FrameProjectAllowed(projectFile))
                    {
                        return;
                    }

                    // The older "typing" and "recording" types use their own name as the activity
                    // when "activity" is blank, while a blank activity on "discussion_activity"
                    // stays empty. The activity is trimmed and lowercased before it is raised.
                    string activity = GetStr(root, "activity");
                    if (string.IsNullOrWhiteSpace(activity) && !string.Equals(type, "discussion_activity", StringComparison.OrdinalIgnoreCase))
                    {
                        activity = type;
                    }

                    // The sender comes from "sender_username", else from "sender"; the display
                    // name falls back to the sender, and frames with no sender are dropped.
                    string sender = GetStr(root, "sender_username");
                    if (string.IsNullOrWhiteSpace(sender))
                    {
                        sender = GetStr(root, "sender");
                    }

                    string display = GetStr(root, "sender_display_name", sender);

                    if (!string.IsNullOrWhiteSpace(sender))
                    {
                        ThreadActivityReceived?.Invoke(this, new RealtimeThreadActivityEventArgs
                        {
                            Channel = channel,
                            ThreadId = GetStr(root, "thread_id"),
                            ProjectFile = projectFile,
                            TaskId = GetStr(root, "task_id"),
                            SenderUsername = sender,
                            SenderDisplayName = display,
                            Activity = activity.Trim().ToLowerInvariant()
                        });
                    }
                    return;
                }

                if (type.StartsWith("call_", StringComparison.OrdinalIgnoreCase) ||
                    type.StartsWith("group_call_", StringComparison.OrdinalIgnoreCase))
                {
                    // Call frames are taken from the global channel. On a project channel only
                    // "group_call_" frames are taken, and only when the channel equals the active
                    // key under a case-insensitive string compare, not AreProjectKeysEquivalent.
                    bool isGlobal = string.Equals(channel, "GLOBAL_CALLS", StringComparison.Ordinal);
                    bool isGroupCallType = type.StartsWith("group_call_", StringComparison.OrdinalIgnoreCase);
                    string activeProjSnap2;
                    lock (_socketSync)
                    {
                        activeProjSnap2 = _activeProjectKey;
                    }
                    bool isCurrentlyOpenGroupCall = isGroupCallType &&
                                                    !string.IsNullOrWhiteSpace(activeProjSnap2) &&
                                                    string.Equals(channel, activeProjSnap2, StringComparison.OrdinalIgnoreCase);

                    if (!isGlobal && !isCurrentlyOpenGroupCall)
                    {
                        return;
                    }

                    // Only non-blank string entries of "participants" are kept; other kinds are
                    // skipped.
                    List<string> participants = new List<string>();
                    if (root.TryGetProperty("participants", out JsonElement p) && p.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement item in p.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                string? name = item.GetString();
                                if (!string.IsNullOrWhiteSpace(name))
                                {
                                    participants.Add(name);
                                }
                            }
                        }
                    }

                    string callId = GetStr(root, "call_id");
                    // A call counts as a group call when "is_group_call" is true, the type starts
                    // with "group_call_", or the call id starts with "group_".
                    bool isGroupCall = GetBool(root, "is_group_call") || isGroupCallType || callId.StartsWith("group_", StringComparison.OrdinalIgnoreCase);

                    var args = new RealtimeCallEventArgs
                    {
                        Channel = channel,
                        Type = type,
                        CallId = callId,
                        CallerUsername = GetStr(root, "caller_username"),
                        CalleeUsername = GetStr(root, "callee_username"),
                        FromUsername = GetStr(root, "from_username"),
                        HostUsername = GetStr(root, "host_username"),
                        ProjectFile = GetStr(root, "project_file"),
                        TaskId = GetStr(root, "task_id"),
                        TaskName = GetStr(root, "task_name"),
                        Wbs = GetStr(root, "wbs"),
                        IsVideo = GetBool(root, "is_video"),
                        IsGroupCall = isGroupCall,
                        Reason = GetStr(root, "reason"),
                        Participants = participants
                    };

                    // "group_call_" types raise GroupCallStateReceived on either channel, and
                    // CallEventReceived fires only on the global channel. A "group_call_" frame on
                    // global therefore raises both events, group state first. A call that is a
                    // group call only by its id raises only CallEventReceived.
                    if (isGroupCallType)
                    {
                        GroupCallStateReceived?.Invoke(this, args);
                    }

                    if (isGlobal)
                    {
                        CallEventReceived?.Invoke(this, args);
                    }

                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends through the global socket only. It returns false when that socket is missing or
        /// not open, or when the send fails. The payload is serialized with default options, so
        /// anonymous property names such as call_id go out exactly as written.
        /// </summary>
        public async Task<bool> SendAsync(object payload)
        {
            ClientWebSocket? ws;
            lock (_socketSync)
            {
                ws = _globalWs;
            }

            if (ws == null || ws.State != WebSocketState.Open)
            {
                return false;
            }

            string json = JsonSerializer.Serialize(payload);
            return await SendJsonLockedAsync(ws, _globalSendLock, json).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends typing or activity state. The project socket is used when a project file is given,
        /// is not "NON_PROJECT", and that socket is open; otherwise the global socket is used. The
        /// project file is not compared with the active key.
        /// </summary>
        public async Task SendDiscussionActivityAsync(string threadId, string projectFile, string taskId, string activity, string targetUser = "")
        {
            ClientWebSocket? ws;
            SemaphoreSlim sendLock;
            lock (_socketSync)
            {
                bool isTargetedProject = !string.IsNullOrWhiteSpace(projectFile) &&
                                         !string.Equals(projectFile.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase) &&
                                         _projectWs?.State == WebSocketState.Open;

                ws = isTargetedProject ? _projectWs : _globalWs;
                sendLock = isTargetedProject ? _projectSendLock : _globalSendLock;
            }

            if (ws == null || ws.State != WebSocketState.Open)
            {
                return;
            }

            // A blank project file is sent as "NON_PROJECT", a null activity as "idle", and null
            // ids or target as empty strings.
            var payload = new
            {
                type = "discussion_activity",
                thread_id = threadId ?? string.Empty,
                project_file = string.IsNullOrWhiteSpace(projectFile) ? "NON_PROJECT" : projectFile,
                task_id = taskId ?? string.Empty,
                activity = activity ?? "idle",
                target_user = targetUser ?? string.Empty
            };

            string json = JsonSerializer.Serialize(payload);
            await SendJsonLockedAsync(ws, sendLock, json).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits up to 3 s for the socket's send lock, checks again that the socket is still open,
        /// and sends the whole text as one message with a 5 s limit. Any exception becomes false,
        /// so callers never see a throw. The lock is released only when it was taken; example: a
        /// lock held 4 s by another send makes this return false after 3 s.
        /// </summary>
        private static async Task<bool> SendJsonLockedAsync(ClientWebSocket ws, SemaphoreSlim sendLock, string json)
        {
            bool acquired = false;
            try
            {
                acquired = await sendLock.WaitAsync(3000).ConfigureAwait(false);
                if (!acquired || ws.State != WebSocketState.Open)
                {
                    return false;
                }

                byte[] bytes = Encoding.UTF8.GetBytes(json);
                using var sendCts = new CancellationTokenSource(5000);
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, sendCts.Token).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (acquired)
                {
                    try { sendLock.Release(); }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "send_json_locked_async_release_gate", ex); }
                }
            }
        }

        public Task SendCallRequestAsync(string callId, string calleeUsername, string projectFile, string taskId, string taskName, string wbs, bool isVideo)
        {
            // Null project and task fields go out as empty strings; the call id and callee are
            // sent as given.
            return SendAsync(new
            {
                type = "call_request",
                call_id = callId,
                callee_username = calleeUsername,
                project_file = projectFile ?? "",
                task_id = taskId ?? "",
                task_name = taskName ?? "",
                wbs = wbs ?? "",
                is_video = isVideo
            });
        }

        public Task SendCallRingingAsync(string callId, string callerUsername)
        {
            return SendAsync(new
            {
                type = "call_ringing",
                call_id = callId,
                caller_username = callerUsername
            });
        }

        public Task SendCallAcceptAsync(string callId, string callerUsername)
        {
            // The accept carries this client's id as device_id.
            return SendAsync(new
            {
                type = "call_accept",
                call_id = callId,
                caller_username = callerUsername,
                device_id = _api.ClientId
            });
        }

        public Task<bool> SendCallDiscardAsync(string callId, string remoteUsername, string reason, string projectFile, string taskId, bool isVideo)
        {
            // Returns the delegate's task when set, and the payload below is never built.
            if (SendCallDiscardHookForTests != null)
            {
                return SendCallDiscardHookForTests(callId, remoteUsername, reason, projectFile, taskId, isVideo);
            }

            // A blank signed-in username falls back to the operating system user name. The local
            // user is always sent as caller_username, with a duration of 0.
            string sender = string.IsNullOrWhiteSpace(_auth.Username) ? Environment.UserName : _auth.Username;
            return SendAsync(new
            {
                type = "call_discard",
                call_id = callId,
                reason = reason,
                duration_seconds = 0,
                caller_username = sender,
                callee_username = remoteUsername ?? "",
                project_file = projectFile ?? "",
                task_id = taskId ?? "",
                is_video = isVideo
            });
        }

        public Task SendGroupCallStartAsync(string callId, string projectFile, string taskId, string taskName, string wbs, bool isVideo, IReadOnlyList<string>? invitees = null)
        {
            // Example: taskId empty and wbs empty give task_id "GENERAL", task_name "General
            // Project Discussion" and wbs "ALL". With taskId "T1", no task name and project
            // "alpha", task_name becomes "alpha" (or "Project Call" when the project is null), and
            // wbs is sent as given, or empty.
            string normalizedCaller = string.IsNullOrWhiteSpace(_auth.Username) ? Environment.UserName : _auth.Username;
            // The invitee list is cleaned before sending: the caller removed, duplicates dropped
            // and at most 12 names kept; ring_members is always true for a start.
            List<string> cleanInvitees = FilterCleanInvitees(invitees, normalizedCaller);

            return SendAsync(new
            {
                type = "group_call_start",
                call_id = string.IsNullOrWhiteSpace(callId) ? "auto" : callId,
                project_file = projectFile ?? "",
                task_id = string.IsNullOrWhiteSpace(taskId) ? "GENERAL" : taskId,
                task_name = !string.IsNullOrWhiteSpace(taskName) ? taskName :
                           (!string.IsNullOrWhiteSpace(taskId) ? projectFile ?? "Project Call" : "General Project Discussion"),
                wbs = (!string.IsNullOrWhiteSpace(wbs) || (!string.IsNullOrWhiteSpace(taskId) && !string.Equals(taskId.Trim(), "GENERAL", StringComparison.OrdinalIgnoreCase))) ? wbs ?? "" : "ALL",
                is_video = isVideo,
                caller_username = normalizedCaller,
                is_group_call = true,
                invitees = cleanInvitees,
                ring_members = true
            });
        }

        /// <summary>
        /// Trims names, drops blanks, duplicates and the caller (all compared case-insensitively,
        /// since the caller is pre-seeded into the seen set), and stops at 12 names in input order.
        /// Example: me "bob" with ["Bob", " amy ", "AMY", ""] gives ["amy"].
        /// </summary>
        private static List<string> FilterCleanInvitees(IReadOnlyList<string>? invitees, string me)
        {
            var cleaned = new List<string>();
            if (invitees == null || invitees.Count == 0)
            {
                return cleaned;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(me))
            {
                seen.Add(me.Trim());
            }

            const int maxInvitees = 12;
            foreach (string raw in invitees)
            {
                string trimmed = (raw ?? string.Empty).Trim();
                if (trimmed.Length == 0 || !seen.Add(trimmed))
                {
                    continue;
                }

                cleaned.Add(trimmed);
                if (cleaned.Count >= maxInvitees)
                {
                    break;
                }
            }

            return cleaned;
        }

        /// <summary>
        /// A join uses the same call id, task, name and wbs fallbacks as a start, but sends no
        /// invitees and no ring_members.
        /// </summary>
        public Task SendGroupCallJoinAsync(string callId, string projectFile, string taskId, string taskName, string wbs, bool isVideo)
        {
            string normalizedCaller = string.IsNullOrWhiteSpace(_auth.Username) ? Environment.UserName : _auth.Username;
            return SendAsync(new
            {
                type = "group_call_join",
                call_id = string.IsNullOrWhiteSpace(callId) ? "auto" : callId,
                project_file = projectFile ?? "",
                task_id = string.IsNullOrWhiteSpace(taskId) ? "GENERAL" : taskId,
                task_name = !string.IsNullOrWhiteSpace(taskName) ? taskName :
                           (!string.IsNullOrWhiteSpace(taskId) ? projectFile ?? "Project Call" : "General Project Discussion"),
                wbs = (!string.IsNullOrWhiteSpace(wbs) || (!string.IsNullOrWhiteSpace(taskId) && !string.Equals(taskId.Trim(), "GENERAL", StringComparison.OrdinalIgnoreCase))) ? wbs ?? "" : "ALL",
                is_video = isVideo,
                caller_username = normalizedCaller,
                is_group_call = true
            });
        }
        /// <summary>
        /// Returns string values as they are and numbers as their raw JSON text, for example 42
        /// becomes "42". Booleans, null, objects, a missing property or a non-object element all
        /// give the fallback.
        /// </summary>
        private static string GetStr(JsonElement el, string prop, string fallback = "")
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v))
            {
                return fallback;
            }

            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? fallback,
                JsonValueKind.Number => v.GetRawText(),
                _ => fallback
            };
        }

        /// <summary>
        /// Only a JSON true counts; the string "true", the number 1 or a missing property all give
        /// false.
        /// </summary>
        private static bool GetBool(JsonElement el, string prop)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v))
            {
                return false;
            }
            return v.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Accepts integer numbers and integer strings; for example "15" gives 15. A fractional
        /// number such as 1.5 fails TryGetInt64 and gives the fallback, as do other kinds.
        /// </summary>
        private static long GetLong(JsonElement el, string prop, long fallback = 0)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v))
            {
                return fallback;
            }

            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
            {
                return n;
            }

            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var fromStr))
            {
                return fromStr;
            }

            return fallback;
        }

        /// <summary>
        /// Keeps only non-blank string items, in order; a missing or non-array property gives an
        /// empty list rather than null.
        /// </summary>
        private static List<string> GetStrList(JsonElement el, string prop)
        {
            var list = new List<string>();
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var s = item.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        list.Add(s);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Keeps integer numbers and integer strings in order and silently skips anything else; a
        /// missing or non-array property gives an empty list.
        /// </summary>
        private static List<long> GetLongList(JsonElement el, string prop)
        {
            var list = new List<long>();
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var n))
                {
                    list.Add(n);
                }
                else if (item.ValueKind == JsonValueKind.String && long.TryParse(item.GetString(), out var s))
                {
                    list.Add(s);
                }
            }
            return list;
        }

        public void Dispose()
        {
            // Only the first call does anything, and the flag is set before teardown, so running
            // loops and dispatch see it and stop.
            if (_disposed) return;
            _disposed = true;
            DetachOsLifecycleHooks();
            StopAll();
            // The send locks are disposed after StopAll has queued its background closes; those
            // tasks catch ObjectDisposedException when they reach a lock that is already gone.
            try { _globalSendLock.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "dispose", ex); }
            try { _projectSendLock.Dispose(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "dispose_2", ex); }
        }
    }
}
