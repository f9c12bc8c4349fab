/*
 * Runs the desktop Google sign-in: it opens the browser at the server's desktop auth page, then
 * serves a one-shot loopback HTTP endpoint that accepts the callback only when it comes from
 * loopback, carries the trusted origin and echoes a random state value. Tokens from the callback
 * are checked through SuiteSessionVault and, when disk persistence is allowed, written as a
 * signed-in record; the in-memory session fields are then set from that record under
 * _authStateLock. Rejected requests are answered and skipped, so one sign-in attempt waits until a
 * valid callback or cancellation. Helper methods map vault records to SuiteAuthState, compare
 * license token hashes and save or load tokens protected for the current Windows user.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Desktop suite session backed by <see cref="SuiteSessionVault"/>.
/// </summary>
public sealed partial class DiscussAuthService
{
    /// <summary>
    /// Opens the default browser to the EVTAREL Google OAuth endpoint, listens on an ephemeral loopback port
    /// for the browser callback until it arrives or <paramref name="ct"/> is cancelled, and applies the signed-in session.
    /// </summary>
    public async Task<DiscussAuthResult> LoginWithGoogleAsync(string serverUrl, CancellationToken ct)
    {
        // Untrusted addresses are refused before anything is saved or any port is opened.
        if (!SuiteSessionVault.IsTrustedEvtarelOrigin(serverUrl))
            return new DiscussAuthResult { Success = false, ErrorMessage = "Enter a trusted EVTAREL server address." };
        // The sanitized address is saved before listening, so it stays stored even if the sign-in
        // later fails or is cancelled.
        var baseUrl = SanitizeTrustedServerUrl(serverUrl);
        SaveServerUrl(baseUrl);

        // The listener is bound first because its port goes into the browser URL; disposing the
        // bound object at the end of the method releases the port.
        using var bound = BindEphemeralLoopbackListener(out var port);
        var listener = bound.Listener;

        try
        {
            // Machine id, name and OS are sent to the server in the query, and the same machine id
            // is later used to validate the returned tokens.
            var machineId = GetMachineId();
            var machineName = Environment.MachineName;
            var os = GetOsInfo();
            
            // 16 random bytes give a 32-character lowercase hex value that the callback must echo
            // back; it is compared with FixedTimeEqualsAscii before any token is accepted.
            var oauthState = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var trustedOrigin = baseUrl;
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var trustedOriginUri))
                trustedOrigin = $"{trustedOriginUri.Scheme}://{trustedOriginUri.Authority}";
            var googleUrl = $"{baseUrl}/desktop/auth/google" +
                            $"?port={port}" +
                            $"&mid={Uri.EscapeDataString(machineId)}" +
                            $"&name={Uri.EscapeDataString(machineName)}" +
                            $"&os={Uri.EscapeDataString(os)}" +
                            $"&state={Uri.EscapeDataString(oauthState)}" +
                            $"&mode=suite";
            
            // Shell execute hands the URL to the user's default browser instead of starting a
            // program.
            Process.Start(new ProcessStartInfo { FileName = googleUrl, UseShellExecute = true });

            // Each pass handles one HTTP request; every rejection ends with continue, so only a
            // valid callback or cancellation leaves the loop.
            while (!ct.IsCancellationRequested)
            {
                var ctxTask = listener.GetContextAsync();
                // The infinite delay completes only when ct is cancelled; if it wins the race the
                // loop breaks and the method reports cancellation, and WhenAny itself does not
                // throw for the cancelled delay.
                if (await Task.WhenAny(ctxTask, Task.Delay(Timeout.Infinite, ct)) != ctxTask) break;
                var ctx = await ctxTask;

                var request = ctx.Request;
                var response = ctx.Response;

                // These headers are added before any check, so rejected requests also get them.
                response.Headers.Add("Cache-Control", "no-store");
                response.Headers.Add("X-Content-Type-Options", "nosniff");
                response.Headers.Add("X-Frame-Options", "DENY");

                // Only requests from the local machine are served; a request with no remote
                // endpoint is refused too.
                if (request.RemoteEndPoint == null || !IPAddress.IsLoopback(request.RemoteEndPoint.Address))
                {
                    response.StatusCode = 403;
                    response.Close();
                    continue;
                }

                var origin = request.Headers["Origin"];
                // An Origin header is optional at this point because top-level navigations may
                // omit it, but when present it must equal the trusted origin after trimming spaces
                // and a trailing slash, case-insensitively.
                if (!string.IsNullOrWhiteSpace(origin) && !string.Equals(origin.Trim().TrimEnd('/'), trustedOrigin, StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 403;
                    response.Close();
                    continue;
                }

                // The CORS headers let a page on the trusted origin call this loopback port with
                // fetch; Allow-Private-Network answers the browser's private-network preflight for
                // a request from a public page to a local address.
                response.Headers.Add("Access-Control-Allow-Origin", trustedOrigin);
                response.Headers.Add("Access-Control-Allow-Private-Network", "true");
                response.Headers.Add("Vary", "Origin");
                response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                var method = (request.HttpMethod ?? "").Trim().ToUpperInvariant();
                // A preflight is answered with the CORS headers only and carries no state, so it
                // never completes sign-in.
                if (method == "OPTIONS")
                {
                    response.StatusCode = 200;
                    response.Close();
                    continue;
                }

                // All callback values are reset on every request, so nothing from an earlier
                // rejected request can carry over; plan tier starts as "free" and ids and counts
                // start at 0.
                string? licenseToken = null;
                string? accessToken = null;
                string? refreshToken = null;
                string? username = null;
                string? role = null;
                var planTier = "free";
                bool? chatTransAllowed = null;
                string? chatTransTier = null;
                var userId = 0;
                var seatStatus = string.Empty;
                var seatErrorCode = string.Empty;
                var seatMessage = string.Empty;
                var companyName = string.Empty;
                var seatDisplay = string.Empty;
                var maxDevices = 0;
                string? callbackState = null;

                if (method == "POST")
                {
                    // POST is stricter than the general check: Origin must be present and trusted,
                    // not merely absent.
                    if (string.IsNullOrWhiteSpace(origin)
                        || !string.Equals(origin.Trim().TrimEnd('/'), trustedOrigin, StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 403;
                        response.Close();
                        continue;
                    }

                    // The body is read with a 64 * 1024 = 65,536 byte limit; a larger body gets
                    // 413 and the loop keeps waiting.
                    var (tooLarge, bodyText) = await ReadBoundedRequestBodyAsync(request, 64 * 1024, ct);
                    if (tooLarge)
                    {
                        response.StatusCode = 413;
                        response.Close();
                        continue;
                    }

                    string? jsonPayload = null;
                    // Media type parameters are stripped, so "application/x-www-form-urlencoded;
                    // charset=utf-8" still counts as a form post.
                    var contentType = (request.ContentType ?? string.Empty).Split(';')[0].Trim();
                    if (string.Equals(contentType, "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                    {
                        // Form keys are lowercased and a later duplicate key overwrites an earlier
                        // one; "token" is an alias for "license_token".
                        foreach (var pair in bodyText.Split('&', StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Splitting on the first '=' only keeps any '=' inside the value, such
                            // as base64 padding.
                            var kv = pair.Split('=', 2);
                            var key = SafeUnescapeForm(kv[0]).ToLowerInvariant();
                            var val = kv.Length > 1 ? SafeUnescapeForm(kv[1]) : string.Empty;
                            if (key == "license_token" || key == "token")
                                licenseToken = val;
                            else if (key == "username")
                                username = val;
                            else if (key == "state")
                                callbackState = val;
                            else if (key == "suite_payload_b64" && !string.IsNullOrWhiteSpace(val))
                            {
                                try
                                {
                                    // The suite payload arrives base64-encoded inside the form; on
                                    // a decode failure only the exception type is logged and
                                    // jsonPayload stays null, so the form fields alone are used.
                                    jsonPayload = Encoding.UTF8.GetString(Convert.FromBase64String(val));
                                }
                                catch (Exception ex) { DiscussDiagnosticLogger.Warn("auth", "OAuth suite_payload_b64 decode failed: " + ex.GetType().Name); }
                            }
                        }
                    }
                    else
                    {
                        // Any other content type, including a missing one, is treated as raw JSON
                        // text.
                        jsonPayload = bodyText;
                    }
                    // JSON values override form values for state, license token and username; if
                    // parsing fails partway, fields read before the failure are kept and the
                    // request still goes on to the state check.
                    if (!string.IsNullOrWhiteSpace(jsonPayload))
                    {
                        try 
                        {
                            using var doc = JsonDocument.Parse(jsonPayload);
                            var root = doc.RootElement;
                            if (root.TryGetProperty("state", out var sElem) && sElem.ValueKind == JsonValueKind.String)
                                callbackState = sElem.GetString();
                            if (root.TryGetProperty("access_token", out var at) && at.ValueKind == JsonValueKind.String)
                                accessToken = at.GetString()?.Trim();
                            if (root.TryGetProperty("refresh_token", out var rt) && rt.ValueKind == JsonValueKind.String)
                                refreshToken = rt.GetString()?.Trim();
                            // A top-level "license_token" is preferred over "token";
                            // desktop_license.license_token further down overrides both.
                            if (root.TryGetProperty("license_token", out var lt) && lt.ValueKind == JsonValueKind.String)
                                licenseToken = lt.GetString()?.Trim();
                            else if (root.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String)
                                licenseToken = tk.GetString()?.Trim();
                                
                            if (root.TryGetProperty("username", out var u) && u.ValueKind == JsonValueKind.String)
                                username = u.GetString()?.Trim();
                                
                            if (root.TryGetProperty("user", out var usrObj) && usrObj.ValueKind == JsonValueKind.Object)
                            {
                                // user.username replaces the top-level username only when it is
                                // non-blank.
                                if (usrObj.TryGetProperty("username", out var uname) && uname.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(uname.GetString()))
                                    username = uname.GetString()!.Trim();
                                if (usrObj.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String)
                                    role = r.GetString()?.Trim();
                                if (usrObj.TryGetProperty("plan_tier", out var pt) && pt.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(pt.GetString()))
                                    planTier = pt.GetString()!.Trim().ToLowerInvariant();
                                if (usrObj.TryGetProperty("chat_translation_allowed", out var cta) &&
                                    (cta.ValueKind == JsonValueKind.True || cta.ValueKind == JsonValueKind.False))
                                    chatTransAllowed = cta.GetBoolean();
                                if (usrObj.TryGetProperty("chat_translation_tier", out var ctt) && ctt.ValueKind == JsonValueKind.String)
                                    chatTransTier = ctt.GetString()?.Trim().ToLowerInvariant();
                                // A user id that is not a whole number within Int32 range leaves
                                // userId at 0, which later counts as no id.
                                if (usrObj.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.Number && idProp.TryGetInt32(out var pid1))
                                    userId = pid1;
                            }
                                
                            if (root.TryGetProperty("desktop_license", out var dl) && dl.ValueKind == JsonValueKind.Object)
                            {
                                if (dl.TryGetProperty("public_key_xml", out var pk) && pk.ValueKind == JsonValueKind.String)
                                {
                                    var pkXml = pk.GetString();
                                    // The server's public key is cached only when it passes the
                                    // vault's pinned key check, so a callback cannot swap the key
                                    // used for later verification.
                                    if (!string.IsNullOrWhiteSpace(pkXml) && SuiteSessionVault.IsPinnedServerKeyXml(pkXml))
                                        SuiteSessionVault.SaveCachedPublicKeyXml(pkXml);
                                }
                                if (dl.TryGetProperty("license_token", out var dlt) && dlt.ValueKind == JsonValueKind.String)
                                    licenseToken = dlt.GetString()?.Trim();
                                if (dl.TryGetProperty("status", out var ds) && ds.ValueKind == JsonValueKind.String)
                                    seatStatus = (ds.GetString() ?? string.Empty).Trim().ToLowerInvariant();
                                // "error_code" is preferred; "error" is read only when
                                // "error_code" is missing or not a string.
                                if (dl.TryGetProperty("error_code", out var dec) && dec.ValueKind == JsonValueKind.String)
                                    seatErrorCode = (dec.GetString() ?? string.Empty).Trim();
                                else if (dl.TryGetProperty("error", out var dre) && dre.ValueKind == JsonValueKind.String)
                                    seatErrorCode = (dre.GetString() ?? string.Empty).Trim();
                                if (dl.TryGetProperty("message", out var dm) && dm.ValueKind == JsonValueKind.String)
                                    seatMessage = (dm.GetString() ?? string.Empty).Trim();
                                if (dl.TryGetProperty("company_name", out var dcn) && dcn.ValueKind == JsonValueKind.String)
                                    companyName = (dcn.GetString() ?? string.Empty).Trim();
                                if (dl.TryGetProperty("seat_display", out var dsd) && dsd.ValueKind == JsonValueKind.String)
                                    seatDisplay = (dsd.GetString() ?? string.Empty).Trim();
                                // Negative device counts are clamped to 0, so -3 becomes 0.
                                if (dl.TryGetProperty("max_devices", out var dmd) && dmd.ValueKind == JsonValueKind.Number && dmd.TryGetInt32(out var mdInt))
                                    maxDevices = Math.Max(0, mdInt);
                            }
                        }
                        catch (Exception ex) { DiscussDiagnosticLogger.Warn("auth", "OAuth callback metadata parse failed: " + ex.GetType().Name); }
                    }
                }
                else if (method == "GET")
                {
                    // When the browser sends Sec-Fetch headers, the GET must be a top-level page
                    // navigation; fetch, iframe or image requests get 403, while browsers that
                    // omit these headers pass.
                    var secFetchDest = request.Headers["Sec-Fetch-Dest"];
                    if (!string.IsNullOrWhiteSpace(secFetchDest) && !string.Equals(secFetchDest.Trim(), "document", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 403;
                        response.Close();
                        continue;
                    }

                    var secFetchMode = request.Headers["Sec-Fetch-Mode"];
                    if (!string.IsNullOrWhiteSpace(secFetchMode) && !string.Equals(secFetchMode.Trim(), "navigate", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 403;
                        response.Close();
                        continue;
                    }

                    // A Referer, when sent, must parse and reduce to exactly the trusted origin; a
                    // malformed Referer is refused rather than ignored.
                    var referer = request.Headers["Referer"];
                    if (!string.IsNullOrWhiteSpace(referer))
                    {
                        if (!Uri.TryCreate(referer.Trim(), UriKind.Absolute, out var refererUri)
                            || !string.Equals($"{refererUri.Scheme}://{refererUri.Authority}", trustedOrigin, StringComparison.OrdinalIgnoreCase))
                        {
                            response.StatusCode = 403;
                            response.Close();
                            continue;
                        }
                    }

                    // "token" is preferred over "license_token" in the query.
                    licenseToken = request.QueryString["token"] ?? request.QueryString["license_token"];
                    if (username == null)
                        username = request.QueryString["username"];
                    callbackState = request.QueryString["state"];
                }
                else
                {
                    // Methods other than OPTIONS, POST and GET get 405 and the loop keeps waiting.
                    response.StatusCode = 405;
                    response.Close();
                    continue;
                }

                // A missing or non-matching state gets 403 without ending the wait, so a stray or
                // forged request cannot end or take over this sign-in attempt.
                if (string.IsNullOrWhiteSpace(callbackState)
                    || !FixedTimeEqualsAscii(callbackState.Trim(), oauthState))
                {
                    response.StatusCode = 403;
                    response.Close();
                    continue;
                }

                var licValid = false;
                if (!string.IsNullOrWhiteSpace(licenseToken))
                {
                    // The license token is checked against the server and this machine id; the
                    // returned bound user fills in the username only when the callback gave none.
                    var (verified, boundUser) = await VerifyLoopbackLicenseTokenAsync(licenseToken, baseUrl, machineId, ct)
                        .ConfigureAwait(false);
                    if (verified)
                    {
                        licValid = true;
                        if (string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(boundUser))
                            username = boundUser;
                        // A verified license with no seat status from the server counts as an
                        // active seat.
                        if (string.IsNullOrWhiteSpace(seatStatus))
                            seatStatus = "active";
                    }
                    else
                    {
                        // Drop tampered/un-trusted token; never store license_valid=true without cryptographic chain.
                        licenseToken = null;
                        // A status the server gave other than "active", such as an error status,
                        // is kept; only blank or "active" is downgraded.
                        if (string.IsNullOrWhiteSpace(seatStatus) || seatStatus == "active")
                            seatStatus = "unactivated";
                    }
                }

                // Accept suite session-only sign-in.
                var suiteSessionValid = !string.IsNullOrWhiteSpace(accessToken)
                    && SuiteSessionVault.ValidateSessionOrLicenseToken(accessToken, baseUrl, machineId);
                if (suiteSessionValid && string.IsNullOrWhiteSpace(username))
                    username = SuiteSessionVault.TryExtractTokenSubject(accessToken);

                // With neither token valid the request gets 400 and the loop keeps waiting for
                // another callback.
                if (!licValid && !suiteSessionValid)
                {
                    response.StatusCode = 400;
                    response.Close();
                    continue;
                }
                
                // The confirmation page is sent before anything is persisted, so the browser tab
                // completes even if the later steps throw.
                var html = @"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<title>EVTAREL Discuss — Authorized</title>
<style>
  :root {
    --bg: #F8FAFC;
    --card-bg: #FFFFFF;
    --card-border: #E2E8F0;
    --title: #0F172A;
    --body: #475569;
    --shadow: rgba(15, 23, 42, 0.08);
  }
  @media (prefers-color-scheme: dark) {
    :root {
      --bg: #0E1621;
      --card-bg: #1E2C3A;
      --card-border: #293A4C;
      --title: #E9EEF4;
      --body: #A3B4C6;
      --shadow: rgba(0, 0, 0, 0.45);
    }
  }
  body { font-family:'Segoe UI',Inter,sans-serif; background:var(--bg); color:var(--title); display:flex; align-items:center; justify-content:center; height:100vh; margin:0; }
  .card { background:var(--card-bg); padding:36px; border-radius:20px; border:1px solid var(--card-border); text-align:center; max-width:440px; box-shadow:0 20px 45px var(--shadow); }
  .badge { width:52px; height:52px; border-radius:50%; background:#10B981; color:#fff; font-size:26px; font-weight:bold; line-height:52px; margin:0 auto 16px; }
  h2 { font-size:20px; font-weight:700; margin-bottom:8px; color:var(--title); }
  p { font-size:14px; color:var(--body); line-height:1.5; margin-bottom:12px; }
</style>
</head>
<body>
  <div class=""card"">
    <div class=""badge"">&#10003;</div>
    <h2>EVTAREL Desktop Suite Connected</h2>
    <p>Your Google account is authorized. You may close this browser tab and return to EVTAREL Discuss.</p>
  </div>
</body>
</html>";
                var bytes = Encoding.UTF8.GetBytes(html);
                response.ContentType = "text/html; charset=utf-8";
                // Content length is set before writing so the browser knows the page is complete
                // when the response closes.
                response.ContentLength64 = bytes.Length;
                response.StatusCode = 200;
                await response.OutputStream.WriteAsync(bytes, ct);
                response.Close();

                // The previous record is read before the new one is written; its username is
                // compared further down to detect an account switch.
                var priorRec = SuiteSessionVault.Read();
                // The username is taken from the callback first, then from the access token
                // subject, then from the license token subject.
                var resolvedUser = !string.IsNullOrWhiteSpace(username)
                    ? username.Trim()
                    : !string.IsNullOrWhiteSpace(accessToken)
                        ? TryExtractTokenSubject(accessToken)
                        : TryExtractTokenSubject(licenseToken);
                // When disk persistence is not allowed, sessionRec stays null and the in-memory
                // fields below fall back to the raw callback values.
                var sessionRec = CanPersistToDisk
                    ? SuiteSessionVault.WriteSignedIn(
                        serverUrl: baseUrl,
                        username: resolvedUser,
                        source: "discuss",
                        accessToken: suiteSessionValid ? accessToken ?? string.Empty : string.Empty,
                        refreshToken: refreshToken ?? string.Empty,
                        desktopLicenseToken: licValid ? licenseToken ?? string.Empty : string.Empty,
                        desktopSeatStatus: string.IsNullOrWhiteSpace(seatStatus) ? (licValid ? "active" : "unactivated") : seatStatus,
                        desktopSeatErrorCode: seatErrorCode,
                        desktopSeatMessage: seatMessage,
                        desktopCompanyName: companyName,
                        desktopSeatDisplay: seatDisplay,
                        desktopMaxDevices: maxDevices,
                        role: role ?? string.Empty,
                        userId: userId,
                        planTier: planTier,
                        chatTranslationAllowed: chatTransAllowed ?? ChatTranslationService.IsPaidChatTranslationTier(planTier, resolvedUser),
                        chatTranslationTier: string.IsNullOrWhiteSpace(chatTransTier) ? planTier : chatTransTier)
                    : null;

                var rec = sessionRec;
                long googleGen;
                lock (_authStateLock)
                {
                    // Invalidate any background refresh that started before this callback is applied.
                    googleGen = Interlocked.Increment(ref _authGeneration);
                    CancelActivationUnsafe();
                    var selectedAccount = rec != null ? rec.Username : resolvedUser;
                    MarkSignedInSettings(baseUrl, null, selectedAccount);
                    // The saved workspace is restored only when it belongs to the account now
                    // signed in, compared case-insensitively; otherwise it is cleared so another
                    // account's workspace is not opened.
                    if (rec != null
                        && !string.IsNullOrWhiteSpace(rec.ActiveWorkspaceId)
                        && string.Equals((rec.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim(), selectedAccount,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        ActiveWorkspaceId = rec.ActiveWorkspaceId;
                        ActiveWorkspaceName = rec.ActiveWorkspaceName;
                    }
                    else
                    {
                        ActiveWorkspaceId = string.Empty;
                        ActiveWorkspaceName = string.Empty;
                    }
                    // Values from the persisted record win over the raw callback values, so memory
                    // matches what was written to disk.
                    ServerUrl = rec != null ? SanitizeTrustedServerUrl(rec.ServerUrl) : baseUrl;
                    SessionToken = rec != null ? rec.AccessToken : (suiteSessionValid ? accessToken ?? string.Empty : string.Empty);
                    LicenseToken = rec != null ? rec.DesktopLicenseToken : (licValid ? licenseToken ?? string.Empty : string.Empty);
                    RefreshToken = rec != null ? rec.RefreshToken : refreshToken ?? string.Empty;
                    DesktopSeatStatus = rec != null ? rec.DesktopSeatStatus : seatStatus;
                    DesktopSeatErrorCode = rec != null ? rec.DesktopSeatErrorCode : seatErrorCode;
                    DesktopSeatMessage = rec != null ? rec.DesktopSeatMessage : seatMessage;
                    LastRefreshWasHardRevocation = false;
                    LastRefreshFailureDetail = string.Empty;
                    Username = rec != null ? rec.Username : resolvedUser;
                    Role = rec != null ? rec.Role : role ?? string.Empty;
                    PlanTier = rec != null ? rec.PlanTier : planTier;
                    // The record's id is used when positive, else the callback's id when positive,
                    // else null; 0 or a negative id never becomes the current user id.
                    UserId = rec?.UserId is > 0 ? rec.UserId : userId > 0 ? userId : null;
                    // Claims are read from the effective token after all token fields are set,
                    // since EffectiveToken is read from those fields.
                    if (!string.IsNullOrWhiteSpace(EffectiveToken))
                        ParseClaimsFromToken(EffectiveToken);
                    // Because ?? binds looser than ||, an explicit callback flag wins as is;
                    // without one, access is granted if the stored record allowed it or the plan
                    // tier counts as paid.
                    ChatTranslationAllowed = chatTransAllowed ?? rec?.ChatTranslationAllowed == true
                        || ChatTranslationService.IsPaidChatTranslationTier(PlanTier, Username);
                    ChatTranslationTier = string.IsNullOrWhiteSpace(chatTransTier)
                        ? rec?.ChatTranslationTier ?? PlanTier : chatTransTier;
                    // Test instances skip setting the translation account scope, which would touch
                    // state outside this instance.
                    if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
                        SetActiveTranslateAccountScope(baseUrl, Username);
                }

                // Account switch handling and the cross-process notice run only for real,
                // disk-backed instances.
                if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
                {
                    // Revoke the prior account's license seat after the signed-in identity is known.
                    if (priorRec?.SignedIn == true
                        && !string.IsNullOrWhiteSpace(priorRec.Username)
                        && !string.Equals(priorRec.Username, Username, StringComparison.OrdinalIgnoreCase))
                    {
                        // The prior account is revoked only when it was signed in with a different
                        // username, compared case-insensitively; signing in again as the same user
                        // keeps its seat.
                        RevokePriorSuiteAccountBestEffortAsync(priorRec, 2500);
                    }

                    // The notification task is discarded, so a slow or failing notice does not
                    // delay the sign-in result.
                    _ = SchedulerFocusIpcClient.NotifyAuthChangedAsync(signedIn: true);
                }

                // If Google OAuth returned no refresh token, try a background refresh bootstrap.
                if (string.IsNullOrWhiteSpace(RefreshToken) && HasAnyToken)
                {
                    // The bootstrap runs off the caller's thread and is given the generation taken
                    // under the lock, which ties it to this sign-in.
                    _ = Task.Run(() => TryBootstrapRefreshAfterLoginAsync(googleGen));
                }

                return new DiscussAuthResult
                {
                    Success = true,
                    Username = Username,
                    Role = Role,
                    PlanTier = PlanTier,
                    ChatTranslationAllowed = ChatTranslationAllowed,
                    ChatTranslationTier = ChatTranslationTier
                };
            }

            // The loop ends without a result only when ct was cancelled.
            return new DiscussAuthResult { Success = false, ErrorMessage = "Google sign-in was cancelled or timed out." };
        }
        catch (Exception ex)
        {
            // Any exception, including failures opening the browser or writing the response, is
            // returned as a failed result instead of being thrown.
            return new DiscussAuthResult { Success = false, ErrorMessage = ex.Message };
        }
        finally
        {
            // The listener is stopped on every exit path; a failure to stop is only traced so it
            // cannot replace the result.
            try { if (listener.IsListening) listener.Stop(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("auth", "login_with_google_async_stop", ex); }
        }
    }

    /// <summary>
    /// Returns null when there is no record, or when the record is signed out, has never advanced
    /// its generation and neither the vault file nor the shadow file exists, so a never-written
    /// state reads as no state rather than as signed out.
    /// </summary>
    internal static SuiteAuthState? ReadSuiteAuthState()
    {
        var rec = SuiteSessionVault.Read();
        if (rec == null)
            return null;
        if (!rec.SignedIn && rec.Generation <= 0 && !File.Exists(SuiteSessionVault.VaultFilePath)
            && !File.Exists(SuiteSessionVault.AuthStateShadowPath))
            return null;
        return MapRecordToState(rec);
    }

    /// <summary>
    /// Signing in writes only the shadow auth state with no tokens, while signing out writes a full
    /// signed-out record; a blank source falls back to "discuss" and the address is sanitized
    /// first.
    /// </summary>
    internal static SuiteAuthState? WriteSuiteAuthState(bool signedIn, string username, string serverUrl,
        string source = "discuss")
    {
        var server = SanitizeTrustedServerUrl(serverUrl);
        var src = string.IsNullOrWhiteSpace(source) ? "discuss" : source.Trim();
        var written = signedIn
            ? SuiteSessionVault.WriteShadowAuthStateOnly(true, username, server, src)
            : SuiteSessionVault.WriteSignedOut(server, src);
        return MapRecordToState(written);
    }

    /// <summary>
    /// Signed-out records map to an empty username even if one is stored, and the server URL is
    /// sanitized on every read.
    /// </summary>
    private static SuiteAuthState? MapRecordToState(SuiteSessionRecord? rec)
    {
        if (rec == null)
            return null;
        return new SuiteAuthState
        {
            Version = rec.Version,
            Generation = rec.Generation,
            SignedIn = rec.SignedIn,
            Username = rec.SignedIn ? rec.Username ?? string.Empty : string.Empty,
            ServerUrl = SanitizeTrustedServerUrl(rec.ServerUrl),
            Source = rec.Source ?? string.Empty,
            UpdatedUtcMs = rec.UpdatedUtcMs,
        };
    }

    /// <summary>
    /// The raw token is hashed and compared with the stored hash, ignoring case and the hash's
    /// surrounding spaces; a blank token or blank hash never counts as suppressed.
    /// </summary>
    internal static bool IsSharedLicenseSuppressed(string? rawLicenseToken, string? suppressedHash)
    {
        if (string.IsNullOrWhiteSpace(rawLicenseToken) || string.IsNullOrWhiteSpace(suppressedHash))
            return false;
        return string.Equals(ComputeTokenSha256(rawLicenseToken), suppressedHash.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns lowercase hex of the SHA-256 of the token's UTF-8 bytes, 64 characters, or an empty
    /// string for a blank token.
    /// </summary>
    private static string ComputeTokenSha256(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return string.Empty;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
    }

    private static bool IsDevEnvironmentUrl(string serverUrl)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri)) return false;
        var host = (uri.Host ?? string.Empty).ToLowerInvariant();
        return host == "dev.suite.example" || host == "localhost" || host == "127.0.0.1";
    }

    private static void SaveDpapiToken(string path, string token, string serverUrl)
    {
        try
        {
            // Store as "serverUrl|token" so the token stays bound to its server.
            var payloadStr = $"{serverUrl}|{token}";
            var raw = Encoding.UTF8.GetBytes(payloadStr);
            // Protection uses the current Windows user scope with no extra entropy, so only the
            // same user on the same machine can read the file back.
            var prot = System.Security.Cryptography.ProtectedData.Protect(raw, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it over the target leaves either the old
            // file or the complete new one if writing fails.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, prot);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception) { /* best effort DPAPI write */ }
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be read or decrypted, or names an untrusted
    /// server; the text is split at the first '|', so a '|' inside the token is kept.
    /// </summary>
    private static (string serverUrl, string token)? LoadDpapiToken(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var prot = File.ReadAllBytes(path);
            var raw = System.Security.Cryptography.ProtectedData.Unprotect(prot, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var combined = Encoding.UTF8.GetString(raw);
            var idx = combined.IndexOf('|');
            // An index of 0 or -1 means no usable server part, so the whole text is treated as the
            // token for DefaultServerUrl.
            if (idx > 0)
            {
                // The stored server part is restored and must still be a trusted origin; otherwise
                // the token is not returned at all.
                var origin = SuiteSessionVault.RestoreSavedOrigin(combined[..idx]);
                if (!SuiteSessionVault.IsTrustedEvtarelOrigin(origin))
                    return null;
                var token = combined[(idx + 1)..].Trim();
                return (origin, token);
            }
            return (DefaultServerUrl, combined.Trim());
        }
        catch { return null; }
    }
}
