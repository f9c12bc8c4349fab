/*
 * Runs one browser sign-in round trip for the desktop app. It binds a random loopback port and
 * opens the server's launch page in the default browser, passing that port, device details and a
 * random state. It then serves requests on the port until one carries the matching state and a
 * token that checks out, or until cancellation. Each rejected request gets an error status and the
 * wait goes on, so a stray or malformed call never ends sign-in. The accepted payload becomes an
 * OAuthRelayResult, and the listener is always stopped on exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Apart from the shared serializer, all state for one sign-in lives in locals of
    /// WaitForGoogleAuthAsync, so each call gets its own listener, port and state value.
    /// </summary>
    public static class DesktopOAuthRelayService
    {
        /// <summary>
        /// Used only to turn relayed JSON into a string-keyed dictionary.
        /// </summary>
        private static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Binds to an ephemeral loopback port using a CSPRNG over the IANA dynamic/private range.
        /// </summary>
        private static HttpListener StartListenerOnEphemeralPort(out int port)
        {
            Exception lastError = null;
            byte[] r = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                // Up to 32 random picks are tried; a port already in use makes Start throw, that
                // listener is closed and another port is drawn.
                for (int attempt = 0; attempt < 32; attempt++)
                {
                    rng.GetBytes(r);
                    uint u = BitConverter.ToUInt32(r, 0);
                    // u % 16383 lies in 0..16382, so candidates run from 49152 to 65534; for
                    // example u = 16384 gives 49152 + 1 = 49153.
                    int candidate = 49152 + (int)(u % 16383u);
                    var l = new HttpListener();
                    try
                    {
                        l.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", candidate));
                        l.Start();
                        port = candidate;
                        return l;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        try { l.Close(); } catch { }
                    }
                }
            }
            // Reached only when all 32 attempts failed; the last bind error's message is carried
            // in the text.
            throw new InvalidOperationException("No listening port could be bound after multiple attempts. Last error: " + (lastError != null ? lastError.Message : null));
        }

        /// <summary>
        /// Never throws: it returns success only after a callback passes every check, otherwise a
        /// failure holding the cancellation or exception message. The caller's token is the only
        /// way to stop waiting, as no timeout is applied here.
        /// </summary>
        public static async Task<OAuthRelayResult> WaitForGoogleAuthAsync(string serverUrl, CancellationToken cancellationToken)
        {
            int port;
            HttpListener listener = null;
            try
            {
                // Bound before the URL is built because the chosen port is sent to the server as
                // the redirect value.
                listener = StartListenerOnEphemeralPort(out port);
                string deviceId = MachineFingerprintService.GetMachineId();
                string hostname = MachineFingerprintService.GetMachineName();
                string osInfo   = MachineFingerprintService.GetOsInfo();

                string normalizedServerUrl = SuiteAuthCoordinator.SanitizeTrustedServerUrl(serverUrl);
                Uri uriCandidate = new Uri(normalizedServerUrl, UriKind.Absolute);
                // A non-HTTPS address falls back to the configured default server, so the launch
                // page, the expected Origin and the key refresh all use an HTTPS address.
                if (!string.Equals(uriCandidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    normalizedServerUrl = AppUrlConfig.DefaultRuntimeServerUrl;
                    uriCandidate = new Uri(normalizedServerUrl, UriKind.Absolute);
                }

                string expectedOrigin = uriCandidate.Scheme + Uri.SchemeDelimiter + uriCandidate.Authority;
                
                // Random state value that the callback must echo back.
                byte[] nonceBytes = new byte[24];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(nonceBytes);
                }
                // 24 random bytes encode to exactly 32 Base64 characters with no padding; the
                // replacements give the URL-safe alphabet so the value survives the query string
                // unchanged for the later byte comparison.
                string state = Convert.ToBase64String(nonceBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

                // redirect carries only the port number; device id, host name, OS text and state
                // are escaped so spaces or reserved characters cannot break the query string.
                string enrollmentUrl = string.Format(
                    "{0}/api/oauth/launch-browser?source=desktop-scheduler&redirect={1}&device_id={2}&hostname={3}&os_info={4}&state={5}",
                    normalizedServerUrl,
                    port,
                    Uri.EscapeDataString(deviceId),
                    Uri.EscapeDataString(hostname),
                    Uri.EscapeDataString(osInfo),
                    Uri.EscapeDataString(state)
                );
                
                // Shell execution hands the URL to the default browser; this call returns at once
                // and sign-in continues outside this process.
                Process.Start(new ProcessStartInfo
                {
                    FileName = enrollmentUrl,
                    UseShellExecute = true
                });

                // Each pass handles one request; every rejection closes its response and
                // continues, so only a fully verified callback or cancellation leaves the loop.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var contextTask = listener.GetContextAsync();
                    // Task.Delay(-1, token) never finishes on its own and completes only when the
                    // token is cancelled, which abandons the pending wait for a request; the
                    // listener is then stopped in finally.
                    var completedTask = await Task.WhenAny(contextTask, Task.Delay(-1, cancellationToken));
                    
                    if (completedTask != contextTask)
                        break;

                    HttpListenerContext context = await contextTask;
                    HttpListenerRequest request = context.Request;
                    HttpListenerResponse response = context.Response;

                    // Added before any check so every reply, rejections included, carries the
                    // no-cache headers.
                    response.Headers.Add("Cache-Control", "no-store, no-cache, must-revalidate, max-age=0");
                    response.Headers.Add("Pragma", "no-cache");
                    response.Headers.Add("X-Content-Type-Options", "nosniff");

                    // Requests from non-loopback addresses are refused first, before any header or
                    // body is read.
                    if (request.RemoteEndPoint == null || !IPAddress.IsLoopback(request.RemoteEndPoint.Address))
                    {
                        response.StatusCode = 403;
                        response.Close();
                        continue;
                    }

                    string originHeader = request.Headers["Origin"];
                    // A present but wrong Origin is refused before any CORS header is added; an
                    // absent Origin passes here and is handled by the stricter check for POST
                    // below.
                    if (!string.IsNullOrWhiteSpace(originHeader) &&
                        !string.Equals(originHeader.Trim().TrimEnd('/'), expectedOrigin, StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 403;
                        response.Close();
                        continue;
                    }

                    // Allow cross-origin requests only from the server's origin
                    response.Headers.Add("Access-Control-Allow-Origin", expectedOrigin);
                    response.Headers.Add("Vary", "Origin");
                    response.Headers.Add("Access-Control-Allow-Methods", "POST, OPTIONS");
                    response.Headers.Add("Access-Control-Allow-Headers", "content-type, origin");
                    response.Headers.Add("Access-Control-Max-Age", "60");

                    // Preflight requests end here with the CORS headers above and an empty body.
                    if (string.Equals(request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 200;
                        response.Close();
                        continue;
                    }

                    // Any method other than POST or OPTIONS gets 405.
                    if (!string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 405;
                        response.Close();
                        continue;
                    }

                    // A POST must carry an Origin header, and it must equal expectedOrigin after
                    // trimming spaces and one trailing slash, compared without regard to case.
                    if (string.IsNullOrWhiteSpace(originHeader) ||
                        !string.Equals(originHeader.Trim().TrimEnd('/'), expectedOrigin, StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 403;
                        response.Close();
                        continue;
                    }

                    const int maxRelayBodyBytes = 64 * 1024;
                    // Rejects early on the declared length only; the reading loop below enforces
                    // the same cap on the bytes actually received.
                    if (request.ContentLength64 > maxRelayBodyBytes)
                    {
                        response.StatusCode = 413;
                        response.Close();
                        continue;
                    }

                    string body = string.Empty;
                    bool bodyTooLarge = false;
                    using (var bodyBuffer = new MemoryStream())
                    {
                        byte[] readBuffer = new byte[4096];
                        int bytesRead;
                        while ((bytesRead = await request.InputStream.ReadAsync(readBuffer, 0, readBuffer.Length).ConfigureAwait(false)) > 0)
                        {
                            // Stops before keeping a chunk that would pass 65536 bytes: sixteen
                            // full 4096-byte reads reach exactly 65536 and are kept, and a
                            // seventeenth read of any size sets bodyTooLarge.
                            if (bodyBuffer.Length + bytesRead > maxRelayBodyBytes)
                            {
                                bodyTooLarge = true;
                                break;
                            }

                            bodyBuffer.Write(readBuffer, 0, bytesRead);
                        }

                        if (!bodyTooLarge)
                        {
                            // Decodes with the encoding the request reports, or UTF-8 if none is
                            // given.
                            var encoding = (request.ContentType ?? string.Empty).IndexOf("charset", StringComparison.OrdinalIgnoreCase) >= 0
                                ? request.ContentEncoding
                                : Encoding.UTF8;
                            body = encoding.GetString(bodyBuffer.ToArray());
                        }
                    }

                    if (bodyTooLarge)
                    {
                        response.StatusCode = 413;
                        response.Close();
                        continue;
                    }

                    string callbackLicenseToken = null;
                    string callbackUsername     = null;
                    string callbackState        = null;
                    string payloadJson          = null;

                    Dictionary<string, object> parsedPayload = null;

                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        // Only the media type before any ';' parameters decides the format;
                        // anything other than form encoding, a missing type included, is treated
                        // as raw JSON.
                        string contentType = (request.ContentType ?? string.Empty).Split(';')[0].Trim();
                        bool isFormEncoded = string.Equals(contentType, "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
                        if (isFormEncoded)
                        {
                            foreach (var part in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                // Splits on the first '=' only, so values holding '=' such as
                                // Base64 padding stay whole; keys are lower-cased so matching
                                // ignores case.
                                var kv = part.Split(new[] { '=' }, 2);
                                string k = UrlDecode(kv[0]).ToLowerInvariant();
                                string v = kv.Length > 1 ? UrlDecode(kv[1]) : string.Empty;

                                // license_token and key fill the same field, and a later duplicate
                                // overwrites an earlier one.
                                if (k == "license_token" || k == "key") callbackLicenseToken = v;
                                else if (k == "username") callbackUsername = v;
                                else if (k == "state") callbackState = v;
                                else if (k == "payload" && !string.IsNullOrWhiteSpace(v))
                                {
                                    // payload holds Base64 of UTF-8 JSON; bad Base64 is ignored,
                                    // leaving the plain form fields to carry the callback.
                                    try { payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(v)); } catch { }
                                }
                            }
                        }
                        else
                        {
                            payloadJson = body;
                        }

                        if (!string.IsNullOrWhiteSpace(payloadJson))
                        {
                            // Malformed JSON is ignored and leaves parsedPayload null, so only
                            // form fields can then supply values.
                            try { parsedPayload = _serializer.Deserialize<Dictionary<string, object>>(payloadJson); } catch { }
                        }
                    }

                    OAuthRelayResult relayResult = new OAuthRelayResult();

                    if (parsedPayload != null)
                    {
                        // A state sent as a form field takes precedence over one inside the JSON
                        // payload.
                        if (string.IsNullOrWhiteSpace(callbackState))
                            callbackState = ReadString(parsedPayload, "state");

                        string accessTok = ReadString(parsedPayload, "access_token");
                        string refreshTok = ReadString(parsedPayload, "refresh_token");
                        // The payload counts as a suite payload when it has an access token or a
                        // desktop_seat entry; only then is the access token validated later.
                        if (!string.IsNullOrWhiteSpace(accessTok) || parsedPayload.ContainsKey("desktop_seat"))
                        {
                            relayResult.IsSuitePayload = true;
                            relayResult.AccessToken = accessTok;
                            relayResult.RefreshToken = refreshTok;
                        }

                        // Nested objects are read only when they are string-keyed dictionaries;
                        // any other shape is skipped and those fields keep their defaults of null,
                        // 0 or false.
                        if (parsedPayload.TryGetValue("user", out var uObj) && uObj is Dictionary<string, object> uDict)
                        {
                            relayResult.Username = ReadString(uDict, "username");
                            relayResult.UserId = ReadInt(uDict, "id");
                            relayResult.Role = ReadString(uDict, "role");
                            relayResult.PlanTier = ReadString(uDict, "plan_tier");
                            relayResult.ChatTranslationAllowed = ReadBool(uDict, "chat_translation_allowed");
                            relayResult.ChatTranslationTier = ReadString(uDict, "chat_translation_tier");
                        }

                        if (parsedPayload.TryGetValue("desktop_seat", out var dsObj) && dsObj is Dictionary<string, object> dsDict)
                        {
                            relayResult.DesktopSeatStatus = ReadString(dsDict, "status");
                            relayResult.LicenseToken = ReadString(dsDict, "license_token");
                            // desktop_seat_error_code is preferred; error is read only when the
                            // first is missing or blank.
                            relayResult.DesktopSeatErrorCode = ReadString(dsDict, "desktop_seat_error_code") ?? ReadString(dsDict, "error");
                            relayResult.DesktopSeatMessage = ReadString(dsDict, "message");
                            relayResult.CompanyName = ReadString(dsDict, "company_name");
                            relayResult.SeatDisplay = ReadString(dsDict, "seat_display");
                            relayResult.MaxDevices = ReadInt(dsDict, "max_devices");
                            // Only an ArrayList is read and non-dictionary entries are dropped;
                            // ActiveDevices stays null when the list is missing.
                            if (dsDict.TryGetValue("active_devices", out var adObj) && adObj is ArrayList adList)
                            {
                                relayResult.ActiveDevices = new List<Dictionary<string, object>>();
                                foreach (var item in adList)
                                {
                                    if (item is Dictionary<string, object> devDict)
                                    {
                                        relayResult.ActiveDevices.Add(devDict);
                                    }
                                }
                            }
                        }

                        // License token lookup order: desktop_seat.license_token, then top-level
                        // license_token, then key, then the form field below.
                        if (string.IsNullOrWhiteSpace(relayResult.LicenseToken))
                            relayResult.LicenseToken = ReadString(parsedPayload, "license_token") ?? ReadString(parsedPayload, "key");
                        
                        if (string.IsNullOrWhiteSpace(relayResult.Username))
                            relayResult.Username = ReadString(parsedPayload, "username");
                    }

                    // Form values only fill what the JSON left blank.
                    if (string.IsNullOrWhiteSpace(relayResult.LicenseToken) && !string.IsNullOrWhiteSpace(callbackLicenseToken))
                        relayResult.LicenseToken = callbackLicenseToken;
                    
                    if (string.IsNullOrWhiteSpace(relayResult.Username) && !string.IsNullOrWhiteSpace(callbackUsername))
                        relayResult.Username = callbackUsername;

                    // Checked after parsing because the state may come from the form or the
                    // payload; a mismatch gets 403 and the wait goes on.
                    if (!IsValidOAuthCallbackState(state, callbackState))
                    {
                        response.StatusCode = 403;
                        response.Close();
                        continue;
                    }

                    bool isLicenseTokenCryptographicallyValid = false;

                    // Verify the offline license token
                    if (!string.IsNullOrWhiteSpace(relayResult.LicenseToken))
                    {
                        VerificationResult verification = OfflineLicenseVerifier.VerifyToken(relayResult.LicenseToken);
                        if (!verification.IsAuthorized)
                        {
                            // Best-effort refresh of the cached server public key
                            try
                            {
                                // Fetches from the normalized HTTPS server the browser was sent
                                // to; any failure is swallowed and the second verification
                                // decides.
                                string freshXml = await LicenseApiClient.FetchServerPublicKeyXmlAsync(normalizedServerUrl);
                                if (!string.IsNullOrWhiteSpace(freshXml))
                                {
                                    OfflineLicenseVerifier.SaveCachedPublicKeyXml(freshXml);
                                    // The fresh key is written to both the verifier cache and the
                                    // session vault cache.
                                    SuiteSessionVault.SaveCachedPublicKeyXml(freshXml);
                                }
                            }
                            catch { }

                            // Re-verify with the freshly cached key
                            verification = OfflineLicenseVerifier.VerifyToken(relayResult.LicenseToken);
                        }

                        // A verified token marks the seat authorized unless a status was already
                        // given, and its payload's u value fills a still-blank username.
                        if (verification != null && verification.IsAuthorized)
                        {
                            isLicenseTokenCryptographicallyValid = true;
                            if (string.IsNullOrWhiteSpace(relayResult.DesktopSeatStatus))
                                relayResult.DesktopSeatStatus = "authorized";
                            if (string.IsNullOrWhiteSpace(relayResult.Username) && verification.Payload != null)
                                relayResult.Username = verification.Payload.u;
                        }
                        else
                        {
                            // Drop a token that failed verification
                            relayResult.LicenseToken = null;
                            // A non-blank status other than authorized is kept; only a blank or
                            // authorized status is replaced with license_invalid and the
                            // verifier's message.
                            if (string.IsNullOrWhiteSpace(relayResult.DesktopSeatStatus) ||
                                string.Equals(relayResult.DesktopSeatStatus, "authorized", StringComparison.OrdinalIgnoreCase))
                            {
                                relayResult.DesktopSeatStatus = "license_invalid";
                                relayResult.DesktopSeatMessage = verification?.Message ?? "License token failed cryptographic verification.";
                            }
                        }
                    }

                    // An access token counts only in a suite payload, and only if
                    // SuiteSessionVault accepts it for this server and device id.
                    bool isAccessTokenValid = relayResult.IsSuitePayload &&
                        !string.IsNullOrWhiteSpace(relayResult.AccessToken) &&
                        SuiteSessionVault.ValidateSessionOrLicenseToken(relayResult.AccessToken, normalizedServerUrl, deviceId);

                    if (isAccessTokenValid && string.IsNullOrWhiteSpace(relayResult.Username))
                    {
                        relayResult.Username = SuiteSessionVault.TryExtractTokenSubject(relayResult.AccessToken);
                    }

                    // At least one of the two tokens must check out; otherwise 400 and the wait
                    // continues, so a rejected callback does not end sign-in.
                    if (!isLicenseTokenCryptographicallyValid && !isAccessTokenValid)
                    {
                        response.StatusCode = 400;
                        response.Close();
                        continue;
                    }

                    // The script asks the browser to close the page, and the referrer meta tag
                    // keeps the loopback address out of Referer headers on any further navigation.
                    string htmlContent = "<html><head><meta name=\"referrer\" content=\"no-referrer\"><script>window.close()</script></head><body style=\"display:flex;align-items:center;justify-content:center;height:100vh;background:linear-gradient(135deg,#1E3A8A 0%,#2563EB 100%);color:white;font-family:'Segoe UI',system-ui,sans-serif;margin:0\">" +
                            "<div style=\"background:white;color:#0f172a;padding:45px 35px;border-radius:16px;box-shadow:0 20px 50px rgba(0,0,0,0.25);text-align:center;max-width:420px;margin:20px\">" +
                            "<div style=\"font-size:60px;color:#16A34A;font-weight:bold;margin-bottom:20px\">✓</div>" +
                            "<h2 style=\"margin-top:0;margin-bottom:15px;font-size:24px;font-weight:700;color:#0f172a\">Authorization Successful!</h2>" +
                            "<p style=\"font-size:16px;color:#475569;line-height:1.6;margin-bottom:0\">" +
                            "Your desktop application has been successfully authorized.<br><br>" +
                            "<span style=\"color:#16A34A;font-weight:600\">This window will close automatically in 2 seconds...</span>" +
                            "</p>" +
                            "</div></body></html>";
                    byte[] buffer = Encoding.UTF8.GetBytes(htmlContent);
                    response.ContentType = "text/html; charset=utf-8";
                    // Length comes from the encoded bytes, not the string, because the check mark
                    // takes several bytes in UTF-8.
                    response.ContentLength64 = buffer.Length;
                    response.StatusCode = 200;
                    await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                    response.Close();

                    // Set only after the reply is written, so a write failure lands in the catch
                    // and is reported as a failure.
                    relayResult.Success = true;
                    return relayResult;
                }

                // Reached only when cancellation ends the loop.
                return new OAuthRelayResult { Success = false, ErrorMessage = "Operation cancelled" };
            }
            catch (Exception ex)
            {
                // Any exception, from binding the port to writing the reply, becomes a failed
                // result carrying its message.
                return new OAuthRelayResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                // Runs on every exit, so the port is released whether sign-in succeeded, failed or
                // was cancelled.
                if (listener != null)
                {
                    try
                    {
                        if (listener.IsListening) listener.Stop();
                        listener.Close();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Both values are trimmed and compared as UTF-8 bytes, and a blank value always fails.
        /// Different lengths fail at once; for equal lengths every byte is examined through
        /// accumulated XOR rather than stopping at the first difference, so timing does not reveal
        /// where they differ.
        /// </summary>
        public static bool IsValidOAuthCallbackState(string expectedState, string callbackState)
        {
            if (string.IsNullOrWhiteSpace(expectedState) || string.IsNullOrWhiteSpace(callbackState))
            {
                return false;
            }

            byte[] expectedBytes = Encoding.UTF8.GetBytes(expectedState.Trim());
            byte[] actualBytes = Encoding.UTF8.GetBytes(callbackState.Trim());
            if (expectedBytes.Length != actualBytes.Length)
            {
                return false;
            }

            int diff = 0;
            for (int i = 0; i < expectedBytes.Length; i++)
            {
                diff |= expectedBytes[i] ^ actualBytes[i];
            }

            return diff == 0;
        }

        /// <summary>
        /// Form decoding: '+' becomes a space before percent-decoding, and input that cannot be
        /// unescaped yields an empty string instead of throwing.
        /// </summary>
        private static string UrlDecode(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            try { return System.Uri.UnescapeDataString(s.Replace('+', ' ')); } catch { return string.Empty; }
        }
        /// <summary>
        /// Returns the trimmed text of the value, or null when the dictionary, key or value is
        /// missing or the text is blank, which lets callers chain fallbacks with ??.
        /// </summary>
        private static string ReadString(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString().Trim() is var s && !string.IsNullOrEmpty(s) ? s : null : null; }
        /// <summary>
        /// Converts numbers or numeric strings; a missing or unconvertible value reads as 0.
        /// </summary>
        private static int ReadInt(Dictionary<string, object> d, string k) { object v; if (d != null && d.TryGetValue(k, out v) && v != null) { try { return Convert.ToInt32(v); } catch { } } return 0; }
        /// <summary>
        /// Converts booleans or strings such as "true"; a missing or unconvertible value reads as
        /// false.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> d, string k) { object v; if (d != null && d.TryGetValue(k, out v) && v != null) { try { return Convert.ToBoolean(v); } catch { } } return false; }
    }
}
