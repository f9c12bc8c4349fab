/*
 * Signs a user in with a password, records the resulting session and device seat state, and reads
 * and writes the local settings file. LoginWithPasswordAsync posts credentials to the suite login
 * route and, when that route is absent or returns no token, to the older route. It then reads the
 * user and licence details from the response, verifies any licence token, and writes the session
 * to the shared vault. Finally it copies the stored values into the instance fields under
 * _authStateLock. The settings helpers share a per-path cache (_settingsCache) and a queue of
 * pending appearance changes, and every disk access goes through WithSettingsLock, which pairs an
 * in-process lock with a named mutex.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVTAREL.Discuss;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss.Services
{
    public sealed partial class DiscussAuthService
    {
        /// <summary>
        /// Returns a failed result rather than throwing for every expected problem, because the
        /// outer catch turns any exception, including cancellation through ct, into a "Connection
        /// error" message. The steps are ordered: the origin is checked first, the server is saved,
        /// the request is sent, the response is parsed, the licence is verified, the vault is
        /// written, and only then are the in-memory fields replaced.
        /// </summary>
        public async Task<DiscussAuthResult> LoginWithPasswordAsync(string serverUrl, string username, string password, CancellationToken ct = default)
        {
            // The origin is rejected before any network call or settings write, so an untrusted
            // address is never stored as the last server.
            if (!SuiteSessionVault.IsTrustedEvtarelOrigin(serverUrl))
            {
                return new DiscussAuthResult { Success = false, ErrorMessage = "Enter a trusted EVTAREL server address." };
            }

            var baseUrl = SanitizeTrustedServerUrl(serverUrl);
            // Remember the last server even when sign-in itself fails (wrong password,
            // locked account, 2FA required, etc.) so the dialog can pre-fill it next
            // time instead of falling back to the built-in default.
            SaveServerUrl(baseUrl);

            // This check runs after SaveServerUrl, so the server is remembered even when the
            // username or password is blank.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return new DiscussAuthResult { Success = false, ErrorMessage = "Username and password are required." };
            }

            try
            {
                // The prior vault is read before WriteSignedIn overwrites it, so the account that
                // was signed in before this call can still be compared and revoked at the end.
                var priorVault = SuiteSessionVault.Read();
                var machineId = GetMachineId();

                // Only the username is trimmed; the password is sent exactly as typed, so leading
                // or trailing spaces remain part of it.
                var loginBody = JsonSerializer.Serialize(new
                {
                    username = username.Trim(),
                    password = password,
                    machine_id = machineId,
                    machine_name = Environment.MachineName,
                    os_info = GetOsInfo()
                });

                HttpResponseMessage resp;
                string respBody;
                using (var suiteReq = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/desktop/v1/suite/login"))
                {
                    suiteReq.Content = new StringContent(loginBody, Encoding.UTF8, "application/json");
                    resp = await _http.SendAsync(suiteReq, ct).ConfigureAwait(false);
                    // The body read is capped at 131072 bytes (128 KiB), which applies to both the
                    // suite route and the older route.
                    respBody = await ReadBoundedResponseStringAsync(resp.Content, 131072, ct).ConfigureAwait(false);
                }

                // Falls back on a 404, or on a success status whose body is not JSON or lacks a
                // non-blank string access_token. Any other error status, such as 401, goes
                // straight to the error branch and the older route is never tried.
                var doSuiteFallback = resp.StatusCode == System.Net.HttpStatusCode.NotFound;
                if (!doSuiteFallback && resp.IsSuccessStatusCode)
                {
                    try
                    {
                        using var lookDoc = JsonDocument.Parse(respBody);
                        if (!lookDoc.RootElement.TryGetProperty("access_token", out var lt) || lt.ValueKind != JsonValueKind.String
                            || string.IsNullOrWhiteSpace(lt.GetString()))
                        {
                            doSuiteFallback = true;
                        }
                    }
                    catch
                    {
                        doSuiteFallback = true;
                    }
                }

                if (doSuiteFallback)
                {
                    // The first response is disposed here because resp is reassigned next, and the
                    // using block below only covers whichever response ends up final.
                    resp.Dispose();
                    // The older route receives only the credentials, with none of the machine
                    // fields.
                    var legacyBody = JsonSerializer.Serialize(new
                    {
                        username = username.Trim(),
                        password = password
                    });

                    using var legacyReq = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/mobile/v1/auth/login");
                    legacyReq.Content = new StringContent(legacyBody, Encoding.UTF8, "application/json");
                    resp = await _http.SendAsync(legacyReq, ct).ConfigureAwait(false);
                    respBody = await ReadBoundedResponseStringAsync(resp.Content, 131072, ct).ConfigureAwait(false);
                }

                // Disposes the final response: from the suite route when no fallback occurred,
                // otherwise from the older route.
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Server wording is preferred; when the body yields none, a 401 for
                        // example becomes "Sign-in failed (401).".
                        var detail = TryExtractErrorDetail(respBody) ?? $"Sign-in failed ({(int)resp.StatusCode}).";
                        return new DiscussAuthResult { Success = false, ErrorMessage = detail };
                    }

                    // A success body that is not JSON throws here and surfaces through the outer
                    // catch as a connection error.
                    using var doc = JsonDocument.Parse(respBody);
                    var root = doc.RootElement;

                // A missing, non-string or whitespace token fails the sign-in even though the HTTP
                // status was a success.
                var accessToken = root.TryGetProperty("access_token", out var at) && at.ValueKind == JsonValueKind.String
                    ? at.GetString()?.Trim() ?? ""
                    : "";
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    return new DiscussAuthResult { Success = false, ErrorMessage = "Server did not return an access token." };
                }

                // The refresh token is optional; when absent it becomes an empty string and is
                // still stored.
                var refreshToken = root.TryGetProperty("refresh_token", out var rt) && rt.ValueKind == JsonValueKind.String
                    ? rt.GetString()?.Trim() ?? ""
                    : "";

                // Each field starts with a default (the typed username, role "user", plan "free")
                // and is replaced only by a non-blank string from the response's user object.
                var resolvedUser = username.Trim();
                var resolvedRole = "user";
                var resolvedPlanTier = "free";
                // Null here means the server did not say, and the value is later derived from the
                // plan tier rather than treated as false.
                bool? resolvedChatTransAllowed = null;
                string resolvedChatTransTier = string.Empty;
                int? resolvedId = null;

                if (root.TryGetProperty("user", out var userEl) && userEl.ValueKind == JsonValueKind.Object)
                {
                    if (userEl.TryGetProperty("username", out var uEl) && uEl.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(uEl.GetString()))
                    {
                        resolvedUser = uEl.GetString()!.Trim();
                    }
                    if (userEl.TryGetProperty("role", out var roEl) && roEl.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(roEl.GetString()))
                    {
                        resolvedRole = roEl.GetString()!.Trim();
                    }
                    if (userEl.TryGetProperty("plan_tier", out var ptEl) && ptEl.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(ptEl.GetString()))
                    {
                        // The plan tier is lowercased so that later tier comparisons do not depend
                        // on how the server cased it.
                        resolvedPlanTier = ptEl.GetString()!.Trim().ToLowerInvariant();
                    }
                    if (userEl.TryGetProperty("chat_translation_allowed", out var ctEl)
                        && (ctEl.ValueKind == JsonValueKind.True || ctEl.ValueKind == JsonValueKind.False))
                    {
                        resolvedChatTransAllowed = ctEl.GetBoolean();
                    }
                    if (userEl.TryGetProperty("chat_translation_tier", out var ctTierEl)
                        && ctTierEl.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(ctTierEl.GetString()))
                    {
                        resolvedChatTransTier = ctTierEl.GetString()!.Trim().ToLowerInvariant();
                    }
                    // The id is kept only if it is a JSON number that fits in an int; for example,
                    // 3000000000 fails TryGetInt32 and leaves resolvedId null.
                    if (userEl.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
                        && idEl.TryGetInt32(out var idVal))
                        resolvedId = idVal;
                }

                var licToken = string.Empty;
                var seatStatus = string.Empty;
                var seatErrorCode = string.Empty;
                var seatMessage = string.Empty;
                var companyName = string.Empty;
                var seatDisplay = string.Empty;
                var maxDevices = 0;

                // When the login response carries a desktop_license object, the seat fields come
                // from it; otherwise the else branch makes a separate fetch.
                if (root.TryGetProperty("desktop_license", out var dl) && dl.ValueKind == JsonValueKind.Object)
                {
                    if (dl.TryGetProperty("public_key_xml", out var pubXmlEl) && pubXmlEl.ValueKind == JsonValueKind.String)
                    {
                        var pubXml = pubXmlEl.GetString();
                        // The public key is cached only when it matches the pinned key, so a
                        // response with a different key cannot replace the cached one.
                        if (!string.IsNullOrWhiteSpace(pubXml) && SuiteSessionVault.IsPinnedServerKeyXml(pubXml!))
                        {
                            SuiteSessionVault.SaveCachedPublicKeyXml(pubXml!);
                        }
                    }

                    seatStatus = dl.TryGetProperty("status", out var stEl) && stEl.ValueKind == JsonValueKind.String
                        ? (stEl.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                        : string.Empty;
                    licToken = dl.TryGetProperty("license_token", out var tokEl) && tokEl.ValueKind == JsonValueKind.String
                        ? (tokEl.GetString() ?? string.Empty).Trim()
                        : string.Empty;
                    // error_code takes precedence, and error is read only when error_code is
                    // missing or not a string.
                    seatErrorCode = dl.TryGetProperty("error_code", out var ecEl) && ecEl.ValueKind == JsonValueKind.String
                        ? (ecEl.GetString() ?? string.Empty).Trim()
                        : dl.TryGetProperty("error", out var eEl) && eEl.ValueKind == JsonValueKind.String
                            ? (eEl.GetString() ?? string.Empty).Trim()
                            : string.Empty;
                    seatMessage = dl.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                        ? (msgEl.GetString() ?? string.Empty).Trim()
                        : string.Empty;
                    companyName = dl.TryGetProperty("company_name", out var cnEl) && cnEl.ValueKind == JsonValueKind.String
                        ? (cnEl.GetString() ?? string.Empty).Trim()
                        : string.Empty;
                    seatDisplay = dl.TryGetProperty("seat_display", out var sdEl) && sdEl.ValueKind == JsonValueKind.String
                        ? (sdEl.GetString() ?? string.Empty).Trim()
                        : string.Empty;
                    // A negative max_devices is clamped to 0, and a value that is not an int
                    // leaves the default of 0.
                    if (dl.TryGetProperty("max_devices", out var mdEl) && mdEl.ValueKind == JsonValueKind.Number
                        && mdEl.TryGetInt32(out var mdVal))
                        maxDevices = Math.Max(0, mdVal);
                }
                else
                {
                    // The linked source limits the extra fetch to 3000 ms while still honouring
                    // the caller's cancellation.
                    using var actTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    actTimeoutCts.CancelAfter(3000);
                    (licToken, seatStatus, companyName, seatDisplay, maxDevices) = await ValidateOfflineWebLicenseAsync(username.Trim(), password, baseUrl, actTimeoutCts.Token)
                        .ConfigureAwait(false);
                }

                // Settles the seat status from the token check. A rejected token is dropped and a
                // blank or "active" status becomes "unactivated", while any other status the
                // server gave is kept. An accepted token with a blank status becomes "active".
                // With no token at all, a blank status becomes "unactivated".
                if (!string.IsNullOrWhiteSpace(licToken))
                {
                    // Item1 of the returned tuple is the pass flag; only it is consulted here.
                    var verification = await VerifyLoopbackLicenseTokenAsync(licToken, baseUrl, machineId, ct).ConfigureAwait(false);
                    if (!verification.Item1)
                    {
                        licToken = string.Empty;
                        if (string.IsNullOrWhiteSpace(seatStatus) || seatStatus == "active")
                        {
                            seatStatus = "unactivated";
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(seatStatus))
                    {
                        seatStatus = "active";
                    }
                }
                else if (string.IsNullOrWhiteSpace(seatStatus))
                {
                    seatStatus = "unactivated";
                }

                    // When nothing may be persisted, sharedVault stays null and the state below is
                    // filled from the local values instead. The vault receives a user id of 0 when
                    // the server gave none, a translation permission derived from the plan tier
                    // when the server gave none, and the plan tier as the translation tier when no
                    // tier was sent.
                    var sharedVault = CanPersistToDisk
                        ? SuiteSessionVault.WriteSignedIn(
                            baseUrl,
                            resolvedUser,
                            "discuss",
                            accessToken,
                            refreshToken,
                            licToken,
                            seatStatus,
                            seatErrorCode,
                            seatMessage,
                            companyName,
                            seatDisplay,
                            maxDevices,
                            resolvedRole,
                            resolvedId ?? 0,
                            resolvedPlanTier,
                            resolvedChatTransAllowed ?? ChatTranslationService.IsPaidChatTranslationTier(resolvedPlanTier, resolvedUser),
                            !string.IsNullOrWhiteSpace(resolvedChatTransTier) ? resolvedChatTransTier : resolvedPlanTier)
                        : null;

                    // All session fields are replaced under one lock so they change together. The
                    // generation counter is bumped and pending activation is cancelled before the
                    // new values are assigned.
                    lock (_authStateLock)
                    {
                        Interlocked.Increment(ref _authGeneration);
                        CancelActivationUnsafe();
                        // Vault values win over the freshly parsed ones, so the in-memory state
                        // matches what the shared vault actually holds.
                        var effectiveUser = sharedVault != null ? sharedVault.Username : resolvedUser;
                        MarkSignedInSettings(baseUrl, string.Empty, effectiveUser);
                        // The saved workspace is restored only when its owner matches the
                        // signed-in user, compared case-insensitively. Otherwise it is cleared, so
                        // another account's workspace never carries over.
                        if (sharedVault != null && !string.IsNullOrWhiteSpace(sharedVault.ActiveWorkspaceId)
                            && string.Equals(
                                (sharedVault.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim(),
                                effectiveUser,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            ActiveWorkspaceId = sharedVault.ActiveWorkspaceId;
                            ActiveWorkspaceName = sharedVault.ActiveWorkspaceName;
                        }
                        else
                        {
                            ActiveWorkspaceId = string.Empty;
                            ActiveWorkspaceName = string.Empty;
                        }
                        ServerUrl = sharedVault != null ? SanitizeTrustedServerUrl(sharedVault.ServerUrl) : baseUrl;
                        SessionToken = sharedVault != null ? sharedVault.AccessToken : accessToken;
                        RefreshToken = sharedVault != null ? sharedVault.RefreshToken : refreshToken;
                        LicenseToken = sharedVault != null ? sharedVault.DesktopLicenseToken : licToken;
                        DesktopSeatStatus = sharedVault != null ? sharedVault.DesktopSeatStatus : seatStatus;
                        DesktopSeatErrorCode = sharedVault != null ? sharedVault.DesktopSeatErrorCode : seatErrorCode;
                        DesktopSeatMessage = sharedVault != null ? sharedVault.DesktopSeatMessage : seatMessage;
                        LastRefreshWasHardRevocation = false;
                        LastRefreshFailureDetail = string.Empty;
                        Username = sharedVault != null ? sharedVault.Username : resolvedUser;
                        Role = sharedVault != null ? sharedVault.Role : resolvedRole;
                        PlanTier = sharedVault != null ? sharedVault.PlanTier : resolvedPlanTier;
                        // A stored id of 0 or less means none was known, so the response id is
                        // used instead, and it may be null.
                        UserId = sharedVault != null && sharedVault.UserId > 0 ? sharedVault.UserId : resolvedId;
                        // Claims are read from the access token in this response, not from the
                        // vault's copy.
                        ParseClaimsFromToken(accessToken);
                        if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
                        {
                            SetActiveTranslateAccountScope(baseUrl, Username);
                        }

                        // This uses PlanTier after it has been taken from the vault, so the
                        // derived permission follows the stored tier.
                        ChatTranslationAllowed = resolvedChatTransAllowed
                            ?? ChatTranslationService.IsPaidChatTranslationTier(PlanTier, Username);
                        ChatTranslationTier = !string.IsNullOrWhiteSpace(resolvedChatTransTier)
                            ? resolvedChatTransTier
                            : PlanTier;
                    }

                    // Runs after the lock is released, so these calls do not hold _authStateLock.
                    if (!_isInMemoryTestInstance && _testAuthDirOverride == null)
                    {
                        // Revocation happens only when a different user was signed in (compared
                        // case-insensitively); signing in again as the same user leaves the
                        // earlier session alone. The call is not awaited and is given 2500 ms.
                        if (priorVault != null && priorVault.SignedIn
                            && !string.IsNullOrWhiteSpace(priorVault.Username)
                            && !string.Equals(priorVault.Username, Username, StringComparison.OrdinalIgnoreCase))
                        {
                            RevokePriorSuiteAccountBestEffortAsync(priorVault, 2500);
                        }

                        // The notification task is discarded with an 800 ms budget, so sign-in
                        // does not wait for it.
                        _ = SchedulerFocusIpcClient.NotifyAuthChangedAsync(true, 800);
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
            }
            catch (Exception ex)
            {
                return new DiscussAuthResult { Success = false, ErrorMessage = "Connection error: " + ex.Message };
            }
        }

        /// <summary>
        /// Decodes form-encoded text by first turning '+' into spaces and then percent-decoding;
        /// for example, "a+b%21" becomes "a b!". Null or empty input, or input that fails to
        /// decode, yields an empty string.
        /// </summary>
        private static string SafeUnescapeForm(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            try
            {
                return Uri.UnescapeDataString(raw.Replace('+', ' '));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Compares the UTF-8 bytes of both strings. A length mismatch returns false at once, and
        /// only equal-length inputs reach the constant-time comparison. For example, "abc" against
        /// "abd" goes through FixedTimeEquals, while "abc" against "ab" does not.
        /// </summary>
        private static bool FixedTimeEqualsAscii(string a, string b)
        {
            var ba = Encoding.UTF8.GetBytes(a);
            var bb = Encoding.UTF8.GetBytes(b);
            if (ba.Length != bb.Length) return false;
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(ba, bb);
        }

        /// <summary>
        /// Tries up to 32 random ports, each drawn from 49152 to 65534 because the upper bound of
        /// GetInt32 is exclusive. On each bind failure it closes that listener before retrying. If
        /// every attempt fails, it throws with the message of the last failure.
        /// </summary>
        private static BoundLoopbackListener BindEphemeralLoopbackListener(out int port)
        {
            const int MaxAttempts = 32;
            Exception? lastBindFailure = null;
            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                var candidatePort = RandomNumberGenerator.GetInt32(49152, 65535);
                var listener = new HttpListener();
                try
                {
                    listener.Prefixes.Add($"http://127.0.0.1:{candidatePort}/evtarel-auth/");
                    listener.Start();
                    port = candidatePort;
                    return new BoundLoopbackListener(listener);
                }
                catch (Exception ex)
                {
                    lastBindFailure = ex;
                    try { listener.Close(); }
                    catch (Exception closeEx)
                    {
                        DiscussDiagnosticLogger.TraceSwallowed("auth", "bind_ephemeral_loopback_listener_close", closeEx);
                    }
                }
            }

            throw new InvalidOperationException(
                "Unable to bind loopback OAuth callback listener: " + lastBindFailure?.Message);
        }

        /// <summary>
        /// Converts base64url to standard base64 by mapping '-' to '+' and '_' to '/' and restoring
        /// the padding. For example, "YQ" has length 2, becomes "YQ==" and decodes to the single
        /// byte of "a". A length that leaves a remainder of 1 gets no padding, so FromBase64String
        /// throws FormatException.
        /// </summary>
        private static byte[] DecodeBase64Url(string segment)
        {
            var s = (segment ?? "").Trim().Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Looks for a string detail first, then the msg of the first element of a detail array,
        /// then a top-level string message. For example, {"detail":[{"msg":"field required"}]}
        /// gives "field required". A body that is not JSON, or has none of these fields, yields
        /// null, so the caller falls back to its own status text.
        /// </summary>
        private static string? TryExtractErrorDetail(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("detail", out var d))
                {
                    if (d.ValueKind == JsonValueKind.String) return d.GetString();
                    // FastAPI validation errors: detail is array
                    if (d.ValueKind == JsonValueKind.Array && d.GetArrayLength() > 0)
                    {
                        var first = d[0];
                        if (first.ValueKind == JsonValueKind.Object &&
                            first.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String)
                            return m.GetString();
                    }
                }
                if (doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                    return msg.GetString();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("auth", "try_extract_error_detail", ex);
            }
            return null;
        }

        public static string GetMachineId() => MachineFingerprintService.GetMachineId();

        /// <summary>
        /// Produces the OS version string followed by "(64-bit)" or "(32-bit)", based on the
        /// operating system rather than the process.
        /// </summary>
        private static string GetOsInfo()
        {
            var arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            return $"{Environment.OSVersion.VersionString} ({arch})";
        }

        /// <summary>
        /// Serializes all access to the shared settings file across concurrent callers and separate processes.
        /// </summary>
        private static T WithSettingsLock<T>(string path, Func<T> action)
        {
            // The in-process lock is always taken first, then the named mutex is taken only for
            // the real shared file, so threads within this process never compete for the mutex.
            lock (_settingsIoLock)
            {
                // Only the real shared settings file needs cross-process serialization; when a test
                // sandbox override is in effect the path is process-local and the named mutex is skipped.
                bool isRealSharedFile = _testAuthDirOverride == null
                    && string.Equals(
                        Path.GetFullPath(path),
                        Path.GetFullPath(DefaultSettingsFilePath),
                        StringComparison.OrdinalIgnoreCase);

                if (!isRealSharedFile)
                {
                    return action();
                }

                Mutex? mtx = null;
                var acquired = false;
                try
                {
                    // The "Local\" prefix scopes the mutex to the current session.
                    mtx = new Mutex(false, "Local\\EVTAREL_Discuss_Settings_File_Mutex");
                    try
                    {
                        // If the 2000 ms wait times out, the action still runs, and acquired stays
                        // false so that no release is attempted for a mutex this thread does not
                        // own.
                        acquired = mtx.WaitOne(2000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still handed to this thread, so it counts as
                        // acquired and must be released.
                        acquired = true;
                    }
                }
                catch
                {
                    // Named mutex unavailable (extremely unlikely); proceed without cross-process serialization.
                }

                try
                {
                    return action();
                }
                finally
                {
                    if (mtx != null)
                    {
                        if (acquired)
                        {
                            try { mtx.ReleaseMutex(); }
                            catch (Exception relEx) { DiscussDiagnosticLogger.TraceSwallowed("auth", "with_settings_lock_sync_lock", relEx); }
                        }
                        try { mtx.Dispose(); }
                        catch (Exception dispEx) { DiscussDiagnosticLogger.TraceSwallowed("auth", "with_settings_lock_dispose", dispEx); }
                    }
                }
            }
        }

        /// <summary>
        /// Returns defaults with LoadFailed false when the file is missing, empty, null after
        /// parsing or not valid JSON. Sharing and access errors are retried with sleeps of 20, 40
        /// and 60 ms. On the fourth attempt those errors, like any other exception, return defaults
        /// with LoadFailed true, which tells callers the defaults did not come from the file.
        /// </summary>
        private static (DiscussSettingsStore Settings, bool LoadFailed) TryLoadSettingsCore(string path)
        {
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                        return (new DiscussSettingsStore { ServerUrl = DefaultServerUrl }, false);

                    // Allowing read, write and delete sharing keeps this reader from blocking a
                    // writer's replace of the file.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var sr = new StreamReader(fs, Encoding.UTF8);
                    var json = sr.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(json)) return (new DiscussSettingsStore { ServerUrl = DefaultServerUrl }, false);
                    var s = JsonSerializer.Deserialize<DiscussSettingsStore>(json, _settingsJsonOptions);
                    if (s != null)
                    {
                        // The saved server is passed through RestoreSavedOrigin and then
                        // sanitized, so it is always reduced to a trusted form before use.
                        s.ServerUrl = SanitizeTrustedServerUrl(SuiteSessionVault.RestoreSavedOrigin(s.ServerUrl));
                        return (s, false);
                    }

                    return (new DiscussSettingsStore { ServerUrl = DefaultServerUrl }, false);
                }
                catch (JsonException)
                {
                    return (new DiscussSettingsStore { ServerUrl = DefaultServerUrl }, false);
                }
                catch (FileNotFoundException)
                {
                    return (new DiscussSettingsStore { ServerUrl = DefaultServerUrl }, false);
                }
                catch (DirectoryNotFoundException)
                {
                    return (new DiscussSettingsStore { ServerUrl = DefaultServerUrl }, false);
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(20 * (attempt + 1));
                }
                catch (UnauthorizedAccessException) when (attempt < 3)
                {
                    Thread.Sleep(20 * (attempt + 1));
                }
                catch
                {
                    return (new DiscussSettingsStore { ServerUrl = DefaultServerUrl }, true);
                }
            }

            return (new DiscussSettingsStore { ServerUrl = DefaultServerUrl }, true);
        }

        /// <summary>
        /// Writes to a temporary file with a random 8-character suffix, then moves it over the
        /// target, so the target file is only ever replaced whole. The finally block removes the
        /// temporary file when the move did not happen. Any exception, including a failure to
        /// create the directory, returns false.
        /// </summary>
        private static bool SaveSettingsCore(string path, DiscussSettingsStore settings)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var json = JsonSerializer.Serialize(settings);
                var tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                try
                {
                    File.WriteAllText(tmp, json, Encoding.UTF8);
                    File.Move(tmp, path, overwrite: true);
                    return true;
                }
                finally
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); }
                    catch (Exception delEx) { DiscussDiagnosticLogger.TraceSwallowed("auth", "save_settings_core_delete_file", delEx); }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing file and a failure to read file information both give (false, MinValue, 0), so
        /// the two compare as equal stamps.
        /// </summary>
        private static (bool Exists, DateTime LastWriteUtc, long FileLength) CaptureSettingsFileStamp(string fullPath)
        {
            try
            {
                var fi = new FileInfo(fullPath);
                if (!fi.Exists)
                    return (false, DateTime.MinValue, 0L);
                return (true, fi.LastWriteTimeUtc, fi.Length);
            }
            catch
            {
                return (false, DateTime.MinValue, 0L);
            }
        }

        /// <summary>
        /// Returns a clone on every path so callers cannot change the cached store. For the default
        /// path, a cache entry checked within the last 500 ms is trusted without touching the disk.
        /// Otherwise the entry is reused when no appearance write is pending and the file's
        /// existence, write time and length are unchanged. When none of these hold, the file is
        /// loaded under the settings lock and cached again.
        /// </summary>
        private static DiscussSettingsStore LoadSettings(string? overridePath = null)
        {
            string path;
            var requested = string.IsNullOrWhiteSpace(overridePath) ? SettingsFilePath : overridePath;
            // If the path cannot be normalised, the raw string is used as the cache key.
            try { path = Path.GetFullPath(requested); } catch { path = requested; }

            var cacheableDefault = _testSettingsPathOverride == null
                && _testAuthDirOverride == null
                && string.IsNullOrWhiteSpace(overridePath);

            // Same-process hot path: avoid JSON/file I/O on repeated reads.
            if (_settingsCache.TryGetValue(path, out var cached))
            {
                var now = Environment.TickCount64;
                // TickCount64 is in milliseconds; an entry validated at 10000 and read at 10300 is
                // 300 ms old, so it is returned without a file check.
                if (cacheableDefault && now - Volatile.Read(ref cached.ValidatedAtTickMs) < 500)
                    return cached.Store.Clone();

                lock (_appearanceWriteLock)
                {
                    // In-flight async/batched appearance write: the in-memory cache already reflects the
                    // new values, but they are not on disk yet. The file stamp may still match the
                    // pre-write snapshot, so the fast path below would otherwise serve stale theme/scale.
                    if (_pendingAppearanceWrites.ContainsKey(path))
                        return cached.Store.Clone();
                }

                var stamp = CaptureSettingsFileStamp(path);
                if (stamp.Exists == cached.FileExists
                    && stamp.LastWriteUtc == cached.LastWriteUtc
                    && stamp.FileLength == cached.FileLength)
                {
                    Volatile.Write(ref cached.ValidatedAtTickMs, now);
                    return cached.Store.Clone();
                }
            }

            var load = WithSettingsLock(path, () =>
            {
                Interlocked.Increment(ref _settingsDiskLoadCountForTests);
                return TryLoadSettingsCore(path);
            });
            var settings = load.Settings;
            // A failed load is returned without being cached, so the next call tries the disk
            // again rather than serving defaults.
            if (load.LoadFailed)
            {
                return settings;
            }

            var loadedStamp = CaptureSettingsFileStamp(path);

            lock (_appearanceWriteLock)
            {
                var cachedStore = settings.Clone();
                // A queued appearance change is applied to the cached copy only, so readers see it
                // before it reaches the disk.
                if (_pendingAppearanceWrites.TryGetValue(path, out var queuedAppearance))
                {
                    try
                    {
                        queuedAppearance(cachedStore);
                    }
                    catch (Exception ex)
                    {
                        DiscussDiagnosticLogger.Warn("auth", "Pending settings appearance mutation failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // The cache is bounded by clearing it completely once it holds 32 paths, rather
                // than evicting single entries.
                if (_settingsCache.Count >= 32) _settingsCache.Clear();
                _settingsCache[path] = new CachedSettingsEntry
                {
                    Store = cachedStore,
                    FileExists = loadedStamp.Exists,
                    LastWriteUtc = loadedStamp.LastWriteUtc,
                    FileLength = loadedStamp.FileLength,
                    ValidatedAtTickMs = Environment.TickCount64
                };
                return cachedStore.Clone();
            }
        }

        /// <summary>
        /// Queued appearance changes are always laid back over the cached copy after the write.
        /// </summary>
        private static void UpdateSettings(Action<DiscussSettingsStore> mutate, string? overridePath = null)
        {
            UpdateSettingsCore(mutate, overridePath, reapplyQueuedAppearance: true);
        }

        /// <summary>
        /// Performs the load, change and save as one step inside the settings lock. When the load
        /// failed, nothing is written, so an unreadable file is never overwritten with defaults. A
        /// failed save, or any exception including one from mutate, removes the cache entry.
        /// Success is never reported back to the caller, so failures are silent.
        /// </summary>
        private static void UpdateSettingsCore(
            Action<DiscussSettingsStore> mutate,
            string? overridePath,
            bool reapplyQueuedAppearance)
        {
            string path;
            var requested = string.IsNullOrWhiteSpace(overridePath) ? SettingsFilePath : overridePath;
            try { path = Path.GetFullPath(requested); } catch { path = requested; }

            WithSettingsLock(path, () =>
            {
                try
                {
                    var loaded = TryLoadSettingsCore(path);
                    var s = loaded.Settings;
                    if (loaded.LoadFailed)
                        return false;
                    mutate(s);
                    if (!SaveSettingsCore(path, s))
                    {
                        _settingsCache.TryRemove(path, out _);
                        return false;
                    }
                    var stamp = CaptureSettingsFileStamp(path);
                    lock (_appearanceWriteLock)
                    {
                        var cachedStore = s.Clone();
                        // The queued change is applied only to the cached copy and not to the file
                        // written above, so it remains pending until its own write lands.
                        if (reapplyQueuedAppearance
                            && _pendingAppearanceWrites.TryGetValue(path, out var queuedAppearance))
                        {
                            try
                            {
                                queuedAppearance(cachedStore);
                            }
                            catch (Exception ex)
                            {
                                DiscussDiagnosticLogger.Warn("auth", "Queued settings appearance mutation failed: " + ex.GetType().Name + ": " + ex.Message);
                            }
                        }

                        if (_settingsCache.Count >= 32) _settingsCache.Clear();
                        _settingsCache[path] = new CachedSettingsEntry
                        {
                            Store = cachedStore,
                            FileExists = stamp.Exists,
                            LastWriteUtc = stamp.LastWriteUtc,
                            FileLength = stamp.FileLength,
                            ValidatedAtTickMs = Environment.TickCount64
                        };
                    }

                    return true;
                }
                catch
                {
                    _settingsCache.TryRemove(path, out _);
                    return false;
                }
            });
        }

        /// <summary>
        /// A blank stored theme falls back to DefaultThemeMode.
        /// </summary>
        public static string LoadPersistedThemeMode()
        {
            var s = LoadSettings();
            if (!string.IsNullOrWhiteSpace(s.ThemeMode)) return s.ThemeMode!;
            return DefaultThemeMode;
        }

        public static void SavePersistedThemeMode(string themeMode)
        {
            // A blank theme is stored as DefaultThemeMode rather than as blank.
            UpdateSettings(s => s.ThemeMode = string.IsNullOrWhiteSpace(themeMode) ? DefaultThemeMode : themeMode);
        }

        public static int ClampUiScalePercent(int percent)
        {
            // Zero and negative values mean not set and return DefaultUiScalePercent instead of
            // the minimum; for example, -5 gives the default, not MinUiScalePercent.
            if (percent <= 0) return DefaultUiScalePercent;
            return Math.Clamp(percent, MinUiScalePercent, MaxUiScalePercent);
        }

        public static DiscussAppearancePreferences LoadAppearancePreferences()
        {
            // Passing null selects the default settings path.
            return LoadAppearancePreferencesFromPath(null);
        }
    }
}
