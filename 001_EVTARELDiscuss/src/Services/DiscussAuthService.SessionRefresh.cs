/*
 * Clears, pauses and refreshes the chat client's sign-in state, and shares it with the scheduler
 * app through a suite session vault, the settings store and IPC notifications. Every state change
 * bumps _authGeneration under _authStateLock. Long-running work snapshots that counter first and
 * discards its result if the counter moved, so a logout or user switch during a network call
 * always wins. TryRefreshSessionAsync is serialized by _refreshLock, and _tokenRefreshVersion lets
 * a caller that queued behind another refresher reuse that refresher's result. A refresh posts to
 * the suite endpoint and falls back to the legacy mobile endpoint. It verifies any returned
 * desktop licence token, then writes to the vault with a guarded same-user update before it
 * updates memory.
 */
using EVTAREL.Discuss.Models;
using EVTAREL.Scheduler.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Singleton — handles authentication lifecycle: auto-login, license check,
/// sign-in, sign-out, and session restore.
/// </summary>
public sealed partial class DiscussAuthService
{
    // ── Logout / sign-out ──────────────────────────────────────────────────

    /// <summary>Signs out the current user and optionally clears the shared scheduler license.</summary>
    /// <param name="writeAuthState">
    /// When true (default), writes a signed-out state to the suite session
    /// file. When false, deletes the session files directly so the scheduler
    /// does not see a newer signed-out marker. Used by benign shared-session
    /// pruning.
    /// </param>
    /// <param name="notifyPeer">
    /// When false, skips the "signed out" notification to the other suite
    /// app. Set by silent background pruning so the peer app does not blink
    /// during silent refresh cycles.
    /// </param>
    public void Logout(bool clearSharedSchedulerLicense = true, bool notifyPeer = true, bool writeAuthState = true)
    {
        // Everything up to the identity reset runs under _authStateLock, so readers never see a
        // half-cleared set of tokens and identity fields. The peer notification is sent only after
        // the lock is released.
        lock (_authStateLock)
        {
            // The generation is bumped first so that any refresh already in flight fails its
            // generation checks and cannot write back tokens for the identity being signed out.
            Interlocked.Increment(ref _authGeneration);
            // Cancels and disposes any pending activation while the lock is held, so it cannot
            // complete after the sign-out.
            CancelActivationUnsafe();
            // Captured before the tokens are cleared, so the signed-out marker below names the
            // server that the ending session belonged to.
            var priorServerUrl = SanitizeTrustedServerUrl(ServerUrl);
            SessionToken = string.Empty;
            LicenseToken = string.Empty;
            RefreshToken = string.Empty;
            // The failure detail and the hard-revocation flag describe the previous session's last
            // refresh. Clearing them keeps a stale reason from being reported for the next
            // session.
            LastRefreshFailureDetail = string.Empty;
            LastRefreshWasHardRevocation = false;

            // In-memory and test instances skip all disk work, so for them only the in-memory
            // fields below change.
            if (CanPersistToDisk)
            {
                // The workspace selection and the per-thread translation lists belong to the
                // account that is signing out. They are replaced with empty values and fresh empty
                // lists.
                UpdateSettings(settings =>
                {
                    settings.ExplicitlySignedOut = false;
                    settings.SuppressedSharedLicenseHash = string.Empty;
                    settings.ActiveWorkspaceId = string.Empty;
                    settings.ActiveWorkspaceName = string.Empty;
                    settings.ActiveWorkspaceOwnerUsername = string.Empty;
                    settings.ChatAutoTranslateThreads = new List<string>();
                    settings.ChatDismissedTranslateBarThreads = new List<string>();
                });
                // Default path: the vault records a signed-out state tagged with the "discuss"
                // writer, which the scheduler can read.
                if (writeAuthState)
                {
                    SuiteSessionVault.WriteSignedOut(priorServerUrl, "discuss");
                }
                else
                {
                    // Silent prune path: do NOT write a newer signed-out
                    // marker. Just delete the session files on disk.
                    // Deletion failures are swallowed so a blocked
                    // File.Delete doesn't crash when invoked from a
                    // fire-and-forget path.
                    try
                    {
                        // Each delete has its own try block, so one locked or missing file does
                        // not stop the others from being removed.
                        if (File.Exists(DiscussSessionFilePath))
                            File.Delete(DiscussSessionFilePath);
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("auth", "logout_delete_file", ex);
                    }
                    try
                    {
                        if (File.Exists(DiscussRefreshFilePath))
                            File.Delete(DiscussRefreshFilePath);
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("auth", "logout_delete_file_2", ex);
                    }
                    // The shared licence file is deleted only when the caller asks for it.
                    // Otherwise it stays on disk even though this app's session files are gone.
                    if (clearSharedSchedulerLicense)
                    {
                        try
                        {
                            if (File.Exists(LicenseFilePath))
                                File.Delete(LicenseFilePath);
                        }
                        catch (Exception ex)
                        {
                            DiscussDiagnosticLogger.TraceSwallowed("auth", "logout_delete_file_3", ex);
                        }
                    }
                }
            }

            // Identity fields go back to their signed-out defaults: empty strings, a null user id,
            // and "free" for both the plan and the translation tier.
            Username = string.Empty;
            Role = string.Empty;
            PlanTier = "free";
            ChatTranslationAllowed = false;
            ChatTranslationTier = "free";
            UserId = null;
            DesktopSeatStatus = string.Empty;
            DesktopSeatErrorCode = string.Empty;
            DesktopSeatMessage = string.Empty;
            ActiveWorkspaceId = string.Empty;
            ActiveWorkspaceName = string.Empty;
            // The translate account scope is reset only for a real on-disk instance. It is never
            // reset for in-memory or directory-override test instances.
            if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
                SetActiveTranslateAccountScope(string.Empty, string.Empty);
        }

        // Notify running Scheduler so it can update its UI immediately —
        // but only when the caller asks for it; silent prune paths skip
        // this so Scheduler's status bar doesn't flicker.
        if (notifyPeer && !_isInMemoryTestInstance && _testAuthDirOverride == null)
            SchedulerFocusIpcClient.NotifyAuthChangedAsync(signedIn: false);
    }

    /// <summary>
    /// Clears in-memory auth and persists a shared logged-out marker so sibling apps
    /// cannot restore this rejected session from disk.
    /// </summary>
    public void SuppressRejectedSession()
    {
        // Follows the same steps as Logout, but with no options. The vault marker is always
        // written when disk is available, no session files are deleted directly, and the peer is
        // always notified.
        lock (_authStateLock)
        {
            Interlocked.Increment(ref _authGeneration);
            CancelActivationUnsafe();
            var priorServerUrl = SanitizeTrustedServerUrl(ServerUrl);
            SessionToken = string.Empty;
            LicenseToken = string.Empty;
            RefreshToken = string.Empty;
            LastRefreshFailureDetail = string.Empty;
            LastRefreshWasHardRevocation = false;
            // The settings reset matches Logout's. The signed-out marker then goes through the
            // vault rather than through file deletion.
            if (CanPersistToDisk)
            {
                UpdateSettings(settings =>
                {
                    settings.SuppressedSharedLicenseHash = string.Empty;
                    settings.ExplicitlySignedOut = false;
                    settings.ActiveWorkspaceId = string.Empty;
                    settings.ActiveWorkspaceName = string.Empty;
                    settings.ActiveWorkspaceOwnerUsername = string.Empty;
                    settings.ChatAutoTranslateThreads = new List<string>();
                    settings.ChatDismissedTranslateBarThreads = new List<string>();
                });
                // Uses the URL captured before the tokens were cleared, under the "discuss" writer
                // name, so the marker targets the rejected session's server.
                SuiteSessionVault.WriteSignedOut(priorServerUrl, "discuss");
            }
            Username = string.Empty;
            Role = string.Empty;
            PlanTier = "free";
            ChatTranslationAllowed = false;
            ChatTranslationTier = "free";
            UserId = null;
            DesktopSeatStatus = string.Empty;
            DesktopSeatErrorCode = string.Empty;
            DesktopSeatMessage = string.Empty;
            ActiveWorkspaceId = string.Empty;
            ActiveWorkspaceName = string.Empty;
            if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
                SetActiveTranslateAccountScope(string.Empty, string.Empty);
        }

        // The notification runs outside the lock and only for on-disk instances, as in Logout.
        if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
            SchedulerFocusIpcClient.NotifyAuthChangedAsync(signedIn: false);
    }

    /// <summary>Clear in-memory JWTs but keep UI identity + Desktop Seat hints.</summary>
    public void PauseForSoftReauth()
    {
        // Only the tokens and the active workspace are cleared. Username, Role, the plan and the
        // Desktop Seat fields stay in memory, so the UI can still show whose session needs to sign
        // in again.
        lock (_authStateLock)
        {
            // The generation bump makes an in-flight refresh discard its result instead of
            // reviving the paused session.
            Interlocked.Increment(ref _authGeneration);
            CancelActivationUnsafe();
            // The paused marker is written before the tokens are cleared, using the still-current
            // Username and ServerUrl.
            if (CanPersistToDisk)
            {
                SuiteSessionVault.WriteSoftReauthPaused(Username, ServerUrl,
                    "Session expired. Please sign in to reconnect.", "discuss");
            }
            SessionToken = string.Empty;
            LicenseToken = string.Empty;
            RefreshToken = string.Empty;
            ActiveWorkspaceId = string.Empty;
            ActiveWorkspaceName = string.Empty;
        }

        // The peer is told the user is signed out, because no usable token remains in memory.
        if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
            SchedulerFocusIpcClient.NotifyAuthChangedAsync(false);
    }

    /// <summary>
    /// Returns true when the current access token's "exp" claim is within
    /// <paramref name="threshold"/> of now or already past. Used by the
    /// preflight refresh path so we can refresh EAGERLY before the access
    /// token actually expires.
    /// </summary>
    public bool IsSessionTokenExpiringSoon(TimeSpan? threshold = null)
    {
        // The token is copied under the lock and parsed from the copy, so the lock is not held
        // while the expiry claim is read.
        string token;
        lock (_authStateLock) token = SessionToken;
        // No token, or a token whose expiry cannot be read, reports false. Eager refresh is
        // therefore only triggered by a token with a known expiry.
        if (string.IsNullOrWhiteSpace(token)) return false;
        if (!TryGetTokenExpiryUtc(token, out var exp)) return false;
        // Defaults to a 24-hour window when the caller passes none.
        var window = threshold ?? TimeSpan.FromHours(24);
        // Example with the default window: a token expiring in 3 hours reports true, one expiring
        // in 30 hours reports false, and an already expired token always reports true.
        return exp <= DateTimeOffset.UtcNow + window;
    }

    /// <summary>
    /// Refreshes the mobile bearer token using the suite refresh endpoint,
    /// falling back to the legacy mobile refresh endpoint.
    /// Returns true if the refresh succeeded and the session tokens were
    /// updated from the response.
    /// </summary>
    public async Task<bool> TryRefreshSessionAsync(CancellationToken ct = default)
    {
        // ── Coordination ─────────────────────────────────────────────────
        // Snapshot the auth generation + current token version BEFORE
        // taking the serial lock. The generation detects logout/login-as-
        // another-user races that started while we were waiting in line;
        // the version detects "someone else already rotated tokens for us."
        var startGen = Volatile.Read(ref _authGeneration);
        var startRefreshVer = Volatile.Read(ref _tokenRefreshVersion);

        // Tracks whether WaitAsync actually completed. If the caller cancels while waiting, the
        // finally block must not release a semaphore this call never acquired.
        bool entered = false;
        try
        {
            // Serialize concurrent refreshers so refresh-token replay detection
            // cannot fire when two parallel API calls both try to rotate the
            // same token.
            await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
            entered = true;

            // If logout happened while we were waiting, abort instead of
            // restoring stale on-disk tokens for the LOGGED-OUT identity.
            if (Volatile.Read(ref _authGeneration) != startGen)
                return false;

            // "Someone else refreshed while we waited" fast-path: if the
            // version moved past ours AND we now have an access token, we
            // don't need to do our own refresh.
            if (Volatile.Read(ref _tokenRefreshVersion) != startRefreshVer
                && HasAnyToken)
            {
                // No request is sent here. The other refresher's tokens are taken as the outcome
                // of this call.
                return true;
            }

            // Capture the vault generation before the request so
            // TryUpdateTokensForSameUser can reject our write if a newer
            // session has landed in-flight.
            var priorSuite = CanPersistToDisk ? SuiteSessionVault.Read() : null;
            // Without disk persistence or a vault record, the expected vault generation is 0. The
            // failure path below touches the vault only when this value is above 0.
            var startSuiteGen = priorSuite?.Generation ?? 0;

            string serverUrl;
            string refreshToken;
            string bearer;
            string startUser;
            string licTok;
            string prevSeatStatus;
            // Snapshot auth fields under the lock so a concurrent Logout()
            // or a *new* login (different user) can't change them between
            // here and the response handler's write-back. If they DO change,
            // the post-await generation check below will discard our result.
            lock (_authStateLock)
            {
                // Checked again under the lock, because a logout could land between the lock-free
                // check above and this point.
                if (Volatile.Read(ref _authGeneration) != startGen)
                    return false;
                serverUrl = SanitizeTrustedServerUrl(ServerUrl);
                refreshToken = RefreshToken;
                bearer = EffectiveToken;
                startUser = Username;
                // Local LicenseToken wins; fall back to whatever is on disk.
                licTok = string.IsNullOrWhiteSpace(LicenseToken)
                    ? priorSuite?.DesktopLicenseToken ?? string.Empty
                    : LicenseToken;
                // Uses the same in-memory-first, disk-fallback rule as the licence token.
                // prevSeatStatus is compared with the post-refresh status later to decide whether
                // to notify the scheduler.
                prevSeatStatus = string.IsNullOrWhiteSpace(DesktopSeatStatus)
                    ? priorSuite?.DesktopSeatStatus ?? string.Empty
                    : DesktopSeatStatus;
            }

            var hasRefresh = !string.IsNullOrWhiteSpace(refreshToken);
            // At least one credential is needed: a refresh token, or a bearer that authenticates
            // the request without one. With neither, nothing is sent and no state changes.
            if (!hasRefresh && string.IsNullOrWhiteSpace(bearer))
            {
                return false;
            }

            // The same machine id goes into the request body and into the later licence
            // verification, so both use one value.
            var clientMachineId = GetMachineId();

            // With default System.Text.Json options, a null member is written as JSON null. A
            // missing refresh or licence token is therefore sent as null, not as an empty string.
            var json = JsonSerializer.Serialize(new
            {
                machine_id = clientMachineId,
                machine_name = Environment.MachineName,
                os_info = GetOsInfo(),
                refresh_token = hasRefresh ? refreshToken : null,
                license_token = !string.IsNullOrWhiteSpace(licTok) ? licTok : null
            });

            // Try the unified suite refresh endpoint first (returns both
            // tokens after server migration to dual-token format).
            bool needsLegacyFallback = false;
            // Holds the text of whichever response is finally evaluated, either the suite response
            // or the legacy one.
            string body;
            using (var suiteReq = new HttpRequestMessage(HttpMethod.Post,
                serverUrl + "/api/desktop/v1/suite/refresh"))
            {
                suiteReq.Content = new StringContent(json,
                    Encoding.UTF8, "application/json");
                // On the suite call, the bearer is attached whenever it exists, even alongside a
                // refresh token.
                if (!string.IsNullOrWhiteSpace(bearer))
                    suiteReq.Headers.Authorization =
                        new AuthenticationHeaderValue("Bearer", bearer);

                HttpResponseMessage resp = await _http.SendAsync(
                    suiteReq, ct).ConfigureAwait(false);
                // The body is read with a limit of 128 * 1024 = 131,072 before any JSON parsing
                // happens.
                body = await ReadBoundedResponseStringAsync(resp.Content, 128 * 1024, ct)
                    .ConfigureAwait(false);

                // Determine if we need the per-tool fallback path.
                needsLegacyFallback = resp.StatusCode == System.Net.HttpStatusCode.NotFound;
                // Only a successful suite reply is probed. Any other status apart from 404 skips
                // the fallback and is judged by the result block below.
                if (!needsLegacyFallback && resp.IsSuccessStatusCode)
                {
                    // Check if the response has access_token — if not, it's the
                    // desktop-only license response, fall through to legacy.
                    try
                    {
                        // A body that is not valid JSON, or whose access_token is missing, not a
                        // string or blank, is treated as the licence-only reply and triggers the
                        // fallback.
                        using var probe = JsonDocument.Parse(body);
                        if (!probe.RootElement.TryGetProperty("access_token", out var pa) ||
                            pa.ValueKind != JsonValueKind.String ||
                            string.IsNullOrWhiteSpace(pa.GetString()))
                        {
                            needsLegacyFallback = true;
                        }
                    }
                    catch { needsLegacyFallback = true; }
                }

                // Fallback: old server build didn't have the suite endpoint — try old one.
                if (needsLegacyFallback)
                {
                    // The suite response is disposed here because resp is about to be reassigned.
                    // The using block below then disposes only the legacy response.
                    resp.Dispose();
                    // The legacy request carries only the refresh token. Machine and licence
                    // fields are not sent, so a legacy reply normally has no desktop_license
                    // object.
                    var legacyBody = JsonSerializer.Serialize(new
                    {
                        refresh_token = hasRefresh ? refreshToken : null
                    });
                    using var legacyReq = new HttpRequestMessage(HttpMethod.Post,
                        serverUrl + "/api/mobile/v1/auth/refresh");
                    legacyReq.Content = new StringContent(legacyBody,
                        Encoding.UTF8, "application/json");
                    // Unlike the suite call, the legacy call attaches the bearer only when there
                    // is no refresh token to send.
                    if (!hasRefresh && !string.IsNullOrWhiteSpace(bearer))
                        legacyReq.Headers.Authorization =
                            new AuthenticationHeaderValue("Bearer", bearer);
                    resp = await _http.SendAsync(legacyReq, ct)
                        .ConfigureAwait(false);
                    body = await ReadBoundedResponseStringAsync(resp.Content, 128 * 1024, ct)
                        .ConfigureAwait(false);
                }

                // From here on, resp is either the suite response or the legacy response, and it
                // is disposed when this block exits.
                using (resp)
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        // A success body that is not JSON throws here. The general catch below
                        // turns that into false without clearing the refresh token.
                        using var doc = JsonDocument.Parse(body);
                        var root = doc.RootElement;
                        var newAccess = root.TryGetProperty("access_token", out var ax) &&
                                        ax.ValueKind == JsonValueKind.String
                            ? (ax.GetString() ?? string.Empty).Trim()
                            : string.Empty;
                        // A success status without a usable access token counts as failure, and no
                        // in-memory or disk state is changed.
                        if (string.IsNullOrWhiteSpace(newAccess))
                            return false;
                        // Empty when the server does not rotate the refresh token. The write-back
                        // below decides whether the old token is kept.
                        var newRefresh = root.TryGetProperty("refresh_token", out var rx) &&
                                         rx.ValueKind == JsonValueKind.String
                            ? (rx.GetString() ?? string.Empty).Trim()
                            : string.Empty;
                        // Each parsed user field stays null unless it is present, has the right
                        // JSON type and is not blank. Absent fields therefore leave existing
                        // values untouched later.
                        string? parsedUser = null;
                        string? parsedRole = null;
                        string? parsedPlanTier = null;
                        bool? parsedChatAllowed = null;
                        string? parsedChatTier = null;
                        int? parsedUserId = null;
                        if (root.TryGetProperty("user", out var ux) && ux.ValueKind == JsonValueKind.Object)
                        {
                            if (ux.TryGetProperty("username", out var un) && un.ValueKind == JsonValueKind.String &&
                                !string.IsNullOrWhiteSpace(un.GetString()))
                                parsedUser = un.GetString()!.Trim();
                            if (ux.TryGetProperty("role", out var ur) && ur.ValueKind == JsonValueKind.String &&
                                !string.IsNullOrWhiteSpace(ur.GetString()))
                                parsedRole = ur.GetString()!.Trim();
                            // Tiers are trimmed and lower-cased, so for example " Pro " is stored
                            // as "pro" and later tier comparisons see one form.
                            if (ux.TryGetProperty("plan_tier", out var upt) && upt.ValueKind == JsonValueKind.String &&
                                !string.IsNullOrWhiteSpace(upt.GetString()))
                                parsedPlanTier = upt.GetString()!.Trim().ToLowerInvariant();
                            // Accepted only when it is a JSON boolean. A string "true" or a number
                            // 1 leaves parsedChatAllowed null.
                            if (ux.TryGetProperty("chat_translation_allowed", out var uca))
                            {
                                if (uca.ValueKind == JsonValueKind.True || uca.ValueKind == JsonValueKind.False)
                                    parsedChatAllowed = uca.GetBoolean();
                            }
                            if (ux.TryGetProperty("chat_translation_tier", out var uct) && uct.ValueKind == JsonValueKind.String &&
                                !string.IsNullOrWhiteSpace(uct.GetString()))
                                parsedChatTier = uct.GetString()!.Trim().ToLowerInvariant();
                            // The id is accepted only if it is an integer that fits Int32. A value
                            // like 3000000000 or 1.5 leaves parsedUserId null.
                            if (ux.TryGetProperty("id", out var uid) && uid.ValueKind == JsonValueKind.Number && uid.TryGetInt32(out var uidVal))
                                parsedUserId = uidVal;
                        }

                        // Controls whether seat data is written at all. Without this object, nulls
                        // are passed to the vault and the seat-change notification is skipped.
                        var hasDesktopLicenseObj = root.TryGetProperty("desktop_license", out var dl)
                            && dl.ValueKind == JsonValueKind.Object;
                        string dlStatus = string.Empty, dlToken = string.Empty,
                               dlErrCode = string.Empty, dlMsg = string.Empty,
                               dlComp = string.Empty, dlSeatDisp = string.Empty;
                        int dlMaxDev = 0;
                        if (hasDesktopLicenseObj)
                        {
                            // The public key is cached only when the vault recognises it as a
                            // pinned server key. Any other key in the response is ignored.
                            if (dl.TryGetProperty("public_key_xml", out var dlPk) &&
                                dlPk.ValueKind == JsonValueKind.String)
                            {
                                var pub = dlPk.GetString();
                                if (!string.IsNullOrWhiteSpace(pub) && SuiteSessionVault.IsPinnedServerKeyXml(pub))
                                {
                                    SuiteSessionVault.SaveCachedPublicKeyXml(pub);
                                }
                            }

                            dlStatus = dl.TryGetProperty("status", out var dls) && dls.ValueKind == JsonValueKind.String
                                ? (dls.GetString() ?? string.Empty).Trim().ToLowerInvariant() : string.Empty;
                            dlToken = dl.TryGetProperty("license_token", out var dlt) && dlt.ValueKind == JsonValueKind.String
                                ? (dlt.GetString() ?? string.Empty).Trim() : string.Empty;
                            // error_code takes precedence. The error field is read only when
                            // error_code is missing or is not a string.
                            dlErrCode = dl.TryGetProperty("error_code", out var dec) && dec.ValueKind == JsonValueKind.String
                                ? (dec.GetString() ?? string.Empty).Trim()
                                : (dl.TryGetProperty("error", out var de) && de.ValueKind == JsonValueKind.String
                                    ? (de.GetString() ?? string.Empty).Trim() : string.Empty);
                            dlMsg = dl.TryGetProperty("message", out var dm) && dm.ValueKind == JsonValueKind.String
                                ? (dm.GetString() ?? string.Empty).Trim() : string.Empty;
                            dlComp = dl.TryGetProperty("company_name", out var dc) && dc.ValueKind == JsonValueKind.String
                                ? (dc.GetString() ?? string.Empty).Trim() : string.Empty;
                            dlSeatDisp = dl.TryGetProperty("seat_display", out var ds) && ds.ValueKind == JsonValueKind.String
                                ? (ds.GetString() ?? string.Empty).Trim() : string.Empty;
                            // Negative values are clamped, so -3 becomes 0. A missing or
                            // non-integer value also leaves 0.
                            if (dl.TryGetProperty("max_devices", out var dmd) &&
                                dmd.ValueKind == JsonValueKind.Number && dmd.TryGetInt32(out var dmdVal))
                                dlMaxDev = Math.Max(0, dmdVal);
                            // Verification runs before anything is stored, so an unverified token
                            // never reaches the vault or memory.
                            if (!string.IsNullOrWhiteSpace(dlToken))
                            {
                                // Drop a license token that fails local verification.
                                var verification = await VerifyLoopbackLicenseTokenAsync(
                                    dlToken, serverUrl, clientMachineId, ct)
                                    .ConfigureAwait(false);
                                if (!verification.Ok)
                                {
                                    // A token that fails verification is discarded. A blank or
                                    // "active" status becomes "unactivated", so the stored status
                                    // does not describe a licence that was not kept. Any other
                                    // status string is left as the server sent it.
                                    dlToken = string.Empty;
                                    if (string.IsNullOrWhiteSpace(dlStatus) || dlStatus == "active")
                                        dlStatus = "unactivated";
                                }
                            }
                        }

                        // Receives the vault's merged record when the guarded write succeeds. It
                        // stays null for in-memory instances and when the write is skipped.
                        SuiteSessionRecord? garage = null;
                        var tokensUpdated = false;
                        // ── Generation + version gate ──────────────────
                        // Skip the disk write entirely if Logout() or a new
                        // login has happened while the network call was in
                        // flight.
                        if (Volatile.Read(ref _authGeneration) != startGen)
                        {
                            tokensUpdated = false;
                        }
                        else if (!CanPersistToDisk)
                        {
                            // Unit-test / in-memory instance — apply write-back below.
                            tokensUpdated = true;
                        }
                        else
                        {
                            // The vault accepts the write only if its generation, username and
                            // server URL still match the values captured before the request.
                            // changeSet is true exactly when no refresh token was sent. Seat
                            // arguments are null when the response had no desktop_license object.
                            tokensUpdated = SuiteSessionVault.TryUpdateTokensForSameUser(
                                startGeneration: startSuiteGen,
                                expectedUsername: startUser,
                                expectedServerUrl: serverUrl,
                                source: "discuss",
                                updatedRecord: out garage,
                                newAccessToken: newAccess,
                                newRefreshToken: newRefresh,
                                clearRefreshTokenIfEmpty: hasRefresh == false,
                                newDesktopLicenseToken: hasDesktopLicenseObj ? dlToken : null,
                                updateDesktopSeat: hasDesktopLicenseObj,
                                desktopSeatStatus: hasDesktopLicenseObj ? dlStatus : null,
                                desktopSeatErrorCode: hasDesktopLicenseObj ? dlErrCode : null,
                                desktopSeatMessage: hasDesktopLicenseObj ? dlMsg : null,
                                desktopCompanyName: hasDesktopLicenseObj ? dlComp : null,
                                desktopSeatDisplay: hasDesktopLicenseObj ? dlSeatDisp : null,
                                desktopMaxDevices: hasDesktopLicenseObj ? dlMaxDev : (int?)null,
                                role: parsedRole,
                                userId: parsedUserId,
                                planTier: parsedPlanTier,
                                chatTranslationAllowed: parsedChatAllowed,
                                chatTranslationTier: parsedChatTier);
                        }

                        // A rejected write leaves the newly issued access token without a local
                        // owner. It is revoked in the background and the refresh reports failure.
                        if (!tokensUpdated)
                        {
                            // Concurrent login/suite write or Logout() — revoke
                            // the freshly issued access token.
                            if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
                            {
                                // This call is not awaited. Only the new access token is passed,
                                // with a 2000 ms timeout; the refresh and licence tokens are
                                // passed as null.
                                RevokeTokensBestEffortAsync(
                                    serverUrl, newAccess, serverUrl, licenseToken: null, timeoutMs: 2000);
                            }
                            return false;
                        }

                        // Persist to disk landed — now apply to in-memory
                        // under the auth state lock so concurrent readers
                        // observe a consistent tuple.
                        lock (_authStateLock)
                        {
                            // Checked once more, because a logout could land between the vault
                            // write and acquiring this lock.
                            if (Volatile.Read(ref _authGeneration) != startGen)
                                return false; // logged out / switched user mid-write
                            SessionToken = newAccess;
                            // A returned refresh token replaces the old one. If none is returned,
                            // the old token is kept when one was sent and cleared when the refresh
                            // ran on the bearer alone. Example: sent "r1" and got nothing back
                            // keeps "r1"; sent none and got nothing stays empty.
                            if (!string.IsNullOrWhiteSpace(newRefresh))
                                RefreshToken = newRefresh;
                            else if (!hasRefresh)
                                RefreshToken = string.Empty;
                            // When the vault returned a merged record, memory takes its values
                            // wholesale, including the licence and seat fields, so memory matches
                            // disk. A stored user id of 0 or less keeps the current UserId.
                            if (garage != null)
                            {
                                Username = garage.Username;
                                Role = garage.Role;
                                PlanTier = garage.PlanTier;
                                ChatTranslationAllowed = garage.ChatTranslationAllowed;
                                ChatTranslationTier = garage.ChatTranslationTier;
                                UserId = garage.UserId > 0 ? garage.UserId : UserId;
                                LicenseToken = garage.DesktopLicenseToken;
                                DesktopSeatStatus = garage.DesktopSeatStatus;
                                DesktopSeatErrorCode = garage.DesktopSeatErrorCode;
                                DesktopSeatMessage = garage.DesktopSeatMessage;
                            }
                            else
                            {
                                // Without a vault record, only non-null parsed fields overwrite
                                // current values. LicenseToken and the seat fields are not updated
                                // on this branch.
                                if (!string.IsNullOrWhiteSpace(parsedUser))
                                    Username = parsedUser;
                                if (!string.IsNullOrWhiteSpace(parsedRole))
                                    Role = parsedRole;
                                if (!string.IsNullOrWhiteSpace(parsedPlanTier))
                                    PlanTier = parsedPlanTier;
                                if (parsedChatAllowed.HasValue)
                                    ChatTranslationAllowed = parsedChatAllowed.Value;
                                if (!string.IsNullOrWhiteSpace(parsedChatTier))
                                    ChatTranslationTier = parsedChatTier;
                                if (parsedUserId.HasValue)
                                    UserId = parsedUserId.Value;
                            }
                            // Marks settings for the resulting Username. This clears the
                            // suppressed licence hash and the translation lists, and drops the
                            // workspace hint if another user owned it.
                            MarkSignedInSettings(serverUrl, null, Username);
                            // Claims are parsed from the new access token after the identity
                            // fields have been applied.
                            ParseClaimsFromToken(newAccess);

                            // Translation stays allowed if either the server flag or the paid-tier
                            // check allows it. This line can turn translation on but never off.
                            ChatTranslationAllowed = ChatTranslationAllowed
                                || ChatTranslationService.IsPaidChatTranslationTier(PlanTier, Username);

                            if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
                                SetActiveTranslateAccountScope(serverUrl, Username);

                            // A successful refresh clears the previous failure state, so stale
                            // revocation information is not reported.
                            LastRefreshWasHardRevocation = false;
                            LastRefreshFailureDetail = string.Empty;
                            // Advance the version counter so any other
                            // refreshers waiting on the lock see they
                            // no longer need their own refresh.
                            Interlocked.Increment(ref _tokenRefreshVersion);
                        }

                        // Notify the scheduler if the seat status changed
                        if (hasDesktopLicenseObj && !_isInMemoryTestInstance
                            && _testAuthDirOverride == null
                            && !string.Equals(prevSeatStatus, DesktopSeatStatus,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // The status comparison ignores case, so a change from "Active" to
                            // "active" sends no notification. The call runs after the lock has
                            // been released.
                            SchedulerFocusIpcClient.NotifyAuthChangedAsync(
                                   signedIn: true);
                        }
                        // Raised outside the lock, once both disk and memory hold the new tokens.
                        SessionTokenRefreshed?.Invoke(this, EventArgs.Empty);
                        return true;
                    }
                    else if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                             resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        // Falls back to "HTTP 401" or "HTTP 403" when no detail can be extracted.
                        // The raw body is appended so the revocation check sees both.
                        var detail = TryExtractErrorDetail(body) ?? $"HTTP {(int)resp.StatusCode}";
                        var hard = DiscussApiClient.LooksLikeHardAccountRevocation(detail + " " + body);

                        // Same generation guard on the failure path: don't bump
                        // RefreshToken to string.Empty under a freshly-logged-in
                        // session's nose.
                        bool clearedDisk;
                        // These locals carry values out of the lock for the vault call that runs
                        // after it.
                        string? revokeMarkerUser;
                        string revokeMarkerServer;
                        lock (_authStateLock)
                        {
                            if (Volatile.Read(ref _authGeneration) != startGen)
                                return false;
                            // A 401 or 403 drops the refresh token so the same token is not tried
                            // again. The access token is left as it is.
                            LastRefreshWasHardRevocation = hard;
                            LastRefreshFailureDetail = detail;
                            RefreshToken = string.Empty;
                            revokeMarkerUser = Username;
                            revokeMarkerServer = serverUrl;
                            clearedDisk = CanPersistToDisk;
                            if (clearedDisk)
                            {
                                try
                                {
                                    // The refresh file is deleted while the lock is held. A failed
                                    // delete is logged and does not stop the update.
                                    if (File.Exists(DiscussRefreshFilePath))
                                        File.Delete(DiscussRefreshFilePath);
                                }
                                catch (Exception ex)
                                {
                                    DiscussDiagnosticLogger.TraceSwallowed(
                                        "auth",
                                        "try_refresh_session_async_delete_file",
                                        ex);
                                }
                            }
                        }

                        // Runs only when disk was used and a vault record existed. The guarded
                        // update checks the same generation, user and server, so it changes
                        // nothing if another session has landed meanwhile; its result is ignored.
                        if (clearedDisk && startSuiteGen > 0)
                        {
                            // Dead refresh token — clear only the refresh slot via the guarded header path.
                            SuiteSessionVault.TryUpdateTokensForSameUser(
                                startGeneration: startSuiteGen,
                                expectedUsername: revokeMarkerUser,
                                expectedServerUrl: revokeMarkerServer,
                                source: "discuss",
                                updatedRecord: out _,
                                newRefreshToken: null,
                                clearRefreshTokenIfEmpty: true);
                        }
                        return false;
                    }

                    // Transient non-success response (timeouts, 5xx). Do NOT
                    // clear the local refresh token.
                    return false;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller-requested cancel — don't clobber state.
            return false;
        }
        catch (Exception)
        {
            // Transient failure — do not wipe the refresh token.
            return false;
        }
        finally
        {
            // Every return inside the try block, including the early ones, passes through here, so
            // the semaphore is never left held.
            if (entered) _refreshLock.Release();
        }
    }

    /// <summary>Backfills refresh when a legacy cached session has none (e.g. container restore).</summary>
    internal void TriggerRefreshBootstrapIfNeeded()
    {
        // The generation is captured on the calling thread, so a logout before the background task
        // starts makes that task exit without refreshing.
        var generationSnapshot = Volatile.Read(ref _authGeneration);
        if (HasAnyToken && !HasRefreshToken)
        {
            // Fire-and-forget through Task.Run. Exceptions are caught and logged inside the task.
            _ = Task.Run(() => TryBootstrapRefreshAfterLoginAsync(generationSnapshot));
        }
    }

    private async Task TryBootstrapRefreshAfterLoginAsync(long expectedGeneration)
    {
        try
        {
            // All three conditions are checked again, because a logout, a sign-in or another
            // refresh may have run before this task started.
            if (Volatile.Read(ref _authGeneration) != expectedGeneration
                || HasRefreshToken
                || !HasAnyToken)
            {
                return;
            }

            // CancellationToken.None means nothing can cancel the bootstrap. The true or false
            // result of the refresh is not used.
            await TryRefreshSessionAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Warn("auth",
                $"Post-login refresh bootstrap failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Called with _authStateLock held. Cancel and dispose each have their own try block, so a
    /// failure in one still lets the other run and the field is always nulled.
    /// </summary>
    private void CancelActivationUnsafe()
    {
        try { _activationCts?.Cancel(); }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("auth",
                "cancel_activation_unsafe", ex);
        }
        try { _activationCts?.Dispose(); }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("auth",
                "cancel_activation_unsafe_dispose", ex);
        }
        // Nulling the field makes repeated calls harmless, because the ?. operators skip a null
        // source.
        _activationCts = null;
    }

    // ── Settings persistence ────────────────────────────────────────────────

    /// <summary>Saves a new server URL to settings.</summary>
    public void SaveServerUrl(string serverUrl)
    {
        // The sanitized URL is kept in memory even on instances that cannot persist to disk.
        ServerUrl = SanitizeTrustedServerUrl(serverUrl);
        if (CanPersistToDisk)
        {
            // The lambda reads ServerUrl when it runs, which is the value sanitized just above.
            UpdateSettings(settings => settings.ServerUrl = ServerUrl);
        }
    }

    /// <summary>
    /// Does nothing for instances that cannot persist. For a new sign-in it clears the signed-out
    /// flag and the translation lists, stores the suppressed hash (empty if none is given), and
    /// keeps the workspace hint only for its owner.
    /// </summary>
    internal void MarkSignedInSettings(string serverUrl, string? suppressLicenseHash = null, string? signedInUsername = null)
    {
        if (!CanPersistToDisk)
            return;

        var sanitizedUrl = SanitizeTrustedServerUrl(serverUrl);
        // A null username becomes empty, and an empty username always clears the workspace hint
        // below.
        var cleanUser = (signedInUsername ?? string.Empty).Trim();
        UpdateSettings(settings =>
        {
            settings.ServerUrl = sanitizedUrl;
            settings.ExplicitlySignedOut = false;
            settings.SuppressedSharedLicenseHash = suppressLicenseHash ?? string.Empty;
            settings.ChatAutoTranslateThreads = new List<string>();
            settings.ChatDismissedTranslateBarThreads = new List<string>();
            // Clear workspace hints when the signed-in user changes so a prior user's
            // shared-workspace selection doesn't hide their own Personal vault.
            if (string.IsNullOrWhiteSpace(cleanUser)
                || !string.Equals((settings.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim(),
                    cleanUser, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison trims and ignores case. Example: a hint owned by "Admin" survives
                // a sign-in as "admin ", while a sign-in as "ops" clears all three workspace
                // fields.
                settings.ActiveWorkspaceId = string.Empty;
                settings.ActiveWorkspaceName = string.Empty;
                settings.ActiveWorkspaceOwnerUsername = string.Empty;
            }
        });
    }
}
