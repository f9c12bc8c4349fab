/*
 * The connect loop of one realtime channel (GLOBAL_CALLS or the active project): wss://<server>/ws/
 * <channel>?client_id=<this client> with the bearer token and company header, the same scheme as the
 * Scheduler's sync socket and Screencast's signalling. It publishes the open socket, raises
 * ConnectionChanged/StatusTextChanged (global) and Reconnected/ProjectReconnected after a drop,
 * hands the socket to ReceiveLoopAsync, and reconnects with backoff. A refused handshake or a
 * 4001/4003 close first tries one session refresh; after that the global channel reports the
 * rejection (AuthenticationRejected*) and a project channel ProjectAccessRejected.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussRealtimeService
    {
        /// <summary>Builds the channel's socket address from the server URL; null when the server is not http(s).</summary>
        internal Uri? BuildSocketUri(string channel)
        {
            // Any server URL that does not parse returns null, and RunSocketLoopAsync then
            // returns, ending this channel's loop with no retry.
            if (!Uri.TryCreate(_auth.ServerUrl.Trim(), UriKind.Absolute, out var server)) return null;
            // An https server maps to wss and an http server to ws, with the server's host and
            // port kept; any other scheme leaves the empty string, so no address is built.
            string scheme = server.Scheme == Uri.UriSchemeHttps ? "wss" : server.Scheme == Uri.UriSchemeHttp ? "ws" : string.Empty;
            if (scheme.Length == 0) return null;
            // The channel name is escaped as one path segment, so a name containing '/' or spaces
            // stays a single segment after /ws/.
            var b = new UriBuilder(scheme, server.Host, server.Port, "/ws/" + Uri.EscapeDataString(channel))
            {
                Query = "client_id=" + Uri.EscapeDataString(_api.ClientId)
            };
            return b.Uri;
        }

        /// <summary>
        /// Runs until cancellation, disposal, loss of every token, an unusable address, or an auth
        /// or access rejection. attempt drives the backoff, and refreshTried allows one session
        /// refresh per run of failures; both reset after each successful connect.
        /// </summary>
        private async Task RunSocketLoopAsync(string channel, bool isGlobal, CancellationToken ct)
        {
            int attempt = 0;
            bool refreshTried = false;
            while (!ct.IsCancellationRequested && !_disposed && _auth.HasAnyToken)
            {
                // The address is rebuilt on every pass, so a changed server URL is used on the
                // next reconnect.
                var uri = BuildSocketUri(channel);
                if (uri == null) return;
                if (isGlobal) StatusTextChanged?.Invoke(this, attempt == 0 ? "Connecting…" : "Reconnecting…");
                // The auth generation at connect time is kept so that, after a transient drop, it
                // can be compared with the current one to decide on an immediate reconnect.
                long authGen = _auth.AuthGeneration;
                var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                // The token and company header are read fresh on every attempt, so a refreshed
                // token or a switched company applies to the next connect.
                ws.Options.SetRequestHeader("Authorization", "Bearer " + _auth.EffectiveToken);
                var company = _auth.GetActiveCompanyHeaderValue();
                if (!string.IsNullOrEmpty(company)) ws.Options.SetRequestHeader("X-Company-Id", company);

                // Stays Transient unless the handshake error is classified as an auth failure;
                // after a connected session it is set again from the receive outcome.
                var disposition = AuthFailureDisposition.Transient;
                bool connected = false;
                try
                {
                    await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
                    connected = true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the handshake ends the loop quietly, with no status or
                    // event.
                    ws.Dispose();
                    return;
                }
                catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException)
                {
                    var wse = ex as WebSocketException;
                    // Only a WebSocketException is inspected for unauthorized or forbidden; HTTP
                    // and IO errors always pass false for both flags to ClassifyAuthFailure.
                    disposition = ClassifyAuthFailure(isGlobal, wse != null && LooksLikeUnauthorized(wse), wse != null && LooksLikeForbidden(wse));
                    ws.Dispose();
                }

                if (connected)
                {
                    // Checking cancellation and disposal inside the same lock that publishes the
                    // socket means a stop that ran during the handshake keeps the new socket from
                    // being published.
                    lock (_socketSync)
                    {
                        if (ct.IsCancellationRequested || _disposed)
                        {
                            connected = false;
                        }
                        else if (isGlobal)
                        {
                            _globalWs = ws;
                            IsConnected = true;
                        }
                        else
                        {
                            _projectWs = ws;
                        }
                    }
                    if (!connected)
                    {
                        // The socket was never published, so this loop tears it down itself and
                        // ends.
                        ws.Abort();
                        ws.Dispose();
                        return;
                    }

                    attempt = 0;
                    refreshTried = false;
                    // Exchange returns the previous flag, so the first connect of each channel
                    // kind reads 0 and later ones read 1. Only later ones raise Reconnected or
                    // ProjectReconnected, and all project channels share one flag.
                    bool wasConnectedBefore = Interlocked.Exchange(ref isGlobal ? ref _hasGlobalConnectedOnce : ref _hasProjectConnectedOnce, 1) == 1;
                    // The last-inbound tick for this channel kind is set to the connect time, so
                    // it starts from this socket rather than from the previous one.
                    Volatile.Write(ref isGlobal ? ref _lastGlobalInboundTickMs : ref _lastProjectInboundTickMs, Environment.TickCount64);
                    // An offline status is sent again on every new socket, under that channel's
                    // send lock.
                    if (_isClientOffline)
                        await SendJsonLockedAsync(ws, isGlobal ? _globalSendLock : _projectSendLock,
                            JsonSerializer.Serialize(new { type = "update_status", offline = true })).ConfigureAwait(false);
                    if (isGlobal)
                    {
                        UpdatePingLoopState();
                        ConnectionChanged?.Invoke(this, true);
                        StatusTextChanged?.Invoke(this, "Connected");
                        if (wasConnectedBefore) Reconnected?.Invoke(this, EventArgs.Empty);
                    }
                    else if (wasConnectedBefore)
                    {
                        ProjectReconnected?.Invoke(this, channel);
                    }

                    // Defaults to NormalClose, so a cancelled or swallowed receive error is
                    // handled as a transient drop.
                    var outcome = ReceiveLoopOutcome.NormalClose;
                    try
                    {
                        outcome = await ReceiveLoopAsync(ws, channel, isGlobal, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("realtime", "receive_loop_" + (isGlobal ? "global" : "project"), ex);
                    }

                    bool detached;
                    lock (_socketSync)
                    {
                        // The loop clears the field, marks the channel disconnected and tears the
                        // socket down only when the published field still references this socket;
                        // ConnectionChanged(false) is raised only in that case.
                        detached = isGlobal ? ReferenceEquals(_globalWs, ws) : ReferenceEquals(_projectWs, ws);
                        if (detached && isGlobal) { _globalWs = null; IsConnected = false; }
                        else if (detached) _projectWs = null;
                    }
                    if (detached)
                    {
                        try { ws.Abort(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("realtime", "socket_loop_abort", ex); }
                        ws.Dispose();
                        if (isGlobal) ConnectionChanged?.Invoke(this, false);
                    }
                    if (ct.IsCancellationRequested || _disposed) return;
                    // A 4001 close counts as an auth rejection on either channel kind; on a
                    // project channel it is later reported as ProjectAccessRejected once the
                    // refresh is used up. A 4003 close denies a project channel at once.
                    disposition = outcome switch
                    {
                        ReceiveLoopOutcome.AuthClose4001 => AuthFailureDisposition.GlobalAuthRejected,
                        ReceiveLoopOutcome.ForbiddenClose4003 => isGlobal ? AuthFailureDisposition.GlobalAuthRejected : AuthFailureDisposition.ProjectAccessDenied,
                        _ => AuthFailureDisposition.Transient
                    };
                    // If the auth generation changed while connected, the check can skip the
                    // backoff and reconnect at once with the new credentials.
                    if (disposition == AuthFailureDisposition.Transient
                        && ShouldReconnectOnAuthGenerationDrift(ct.IsCancellationRequested, _disposed, _auth.HasAnyToken, authGen, _auth.AuthGeneration))
                        continue;
                }

                // A denied project channel ends only this loop, with no refresh attempt.
                if (disposition == AuthFailureDisposition.ProjectAccessDenied)
                {
                    ProjectAccessRejected?.Invoke(this, channel);
                    return;
                }
                if (disposition == AuthFailureDisposition.GlobalAuthRejected)
                {
                    // The first rejection tries one refresh, and success reconnects at once. A
                    // failed refresh, or a second rejection before the next successful connect, is
                    // reported instead; cancellation during the refresh ends quietly.
                    if (!refreshTried)
                    {
                        refreshTried = true;
                        bool refreshed = false;
                        try { refreshed = await _auth.TryRefreshSessionAsync(ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                        if (refreshed) continue;
                    }
                    if (isGlobal)
                    {
                        StatusTextChanged?.Invoke(this, "Signed out");
                        RaiseAuthRejected("The server refused this session.", isHardRevocation: true);
                    }
                    else
                    {
                        ProjectAccessRejected?.Invoke(this, channel);
                    }
                    return;
                }

                // Transient: 1, 2, 4 … 30 s, with up to a quarter of jitter.
                var delay = TimeSpan.FromMilliseconds(Math.Min(30_000, 1000 * Math.Pow(2, Math.Min(attempt, 5))) * (1 + Random.Shared.NextDouble() * 0.25));
                // attempt is raised after the delay is computed: attempt 0 gives 1 s, 3 gives 8 s,
                // and 5 or more gives the 30 s cap. The jitter is applied after the cap, so a wait
                // can reach 37.5 s.
                attempt++;
                // The wait is rounded up to whole seconds, so a 2.3 s wait shows as "3 s".
                if (isGlobal) StatusTextChanged?.Invoke(this, $"Offline — reconnecting in {Math.Ceiling(delay.TotalSeconds):0} s");
                // Cancellation during the wait ends the loop with no further status.
                try { await Task.Delay(delay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }
}
