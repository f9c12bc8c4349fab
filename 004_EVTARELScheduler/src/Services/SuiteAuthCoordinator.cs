/*
 * Coordinates the suite's shared sign-in state on top of SuiteSessionVault, which owns the saved
 * record. This class converts that record to the older SuiteAuthState shape and sanitizes server
 * URLs on every read and write. It also builds per-user pipe names by appending a hash of the
 * user's SID. Sign-in changes reach the companion chat app through NotifyDiscussAuthChangedAsync
 * over the Discuss pipe, while CreateAuthWatcher relays vault changes back to a Windows Forms
 * control on its UI thread. RevokeDiscussSessionBestEffortAsync gathers tokens from the vault or
 * the legacy encrypted session file, posts a logout and swallows every failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Legacy JSON-file compatibility surface. New state writes go through SuiteSessionVault;
    /// this class remains so older helpers can still read the JSON shadow during the transition.
    /// </summary>
    public sealed class SuiteAuthState
    {
        /// <summary>
        /// Defaults to 2, the same default as SuiteSessionRecord.Version; ToLegacyState copies the
        /// record's value over it.
        /// </summary>
        public int Version { get; set; } = 2;
        public long Generation { get; set; }
        public bool SignedIn { get; set; }
        public string Username { get; set; } = string.Empty;
        public string ServerUrl { get; set; } = EvtarelHostedUrl.Canonical;
        public string Source { get; set; } = "unknown";
        public long UpdatedUtcMs { get; set; }
        public string DesktopSeatStatus { get; set; } = string.Empty;
    }

    public static class SuiteAuthCoordinator
    {
        // Commands and replies of the Scheduler's IPC pipe, as Discuss's SchedulerFocusIpcClient sends and reads them.
        public const string SchedulerFocusProtocolPrefix = "FOCUS_TASK";
        public const string SchedulerPingTaskProtocolPrefix = "PING_TASK";
        public const string SchedulerApplyUpdateProtocolPrefix = "APPLY_VERIFIED_PROGRESS";
        public const string SchedulerOpenPullProtocolPrefix = "OPEN_PULL_PROGRESS";
        public const string SchedulerAuthSignedInCommand = "AUTH_SYNC";
        public const string SchedulerAuthSignedOutCommand = "AUTH_LOGOUT";
        public const string SchedulerAuthSignedInAck = "OK|AUTH_SYNC";
        public const string SchedulerAuthSignedOutAck = "OK|AUTH_LOGOUT";
        public const string SchedulerFocusResultError = "ERR|Request too long.";

        /// <summary>
        /// One serializer shared by all calls; it is only used here to turn the logout payload into
        /// JSON.
        /// </summary>
        private static readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>
        /// Filled on the first call to GetUserSidHash and reused afterwards, so the suffix is
        /// computed once per process.
        /// </summary>
        private static string _cachedUserSidHash;

        public static long LastWrittenGeneration => SuiteSessionVault.LastWrittenGeneration;

        /// <summary>
        /// Both pipe names end with the same 12-character user hash, so two Windows users on one
        /// machine get different pipes while every app run by one user agrees on the name.
        /// </summary>
        public static string DiscussIpcPipeName => DiscussProcessLauncher.DiscussPipeName + GetUserSidHash();
        public static string SchedulerIpcPipeName => DiscussProcessLauncher.SchedulerPipeName + GetUserSidHash();

        /// <summary>Stable per-user IPC suffix.</summary>
        private static string GetUserSidHash()
        {
            if (!string.IsNullOrEmpty(_cachedUserSidHash)) return _cachedUserSidHash;
            // Starts from the user name, with a fixed fallback if it is null; the SID below
            // replaces it whenever the Windows identity can be read, and any failure there
            // silently keeps the fallback.
            string userSid = Environment.UserName ?? "EVTAREL";
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    if (identity?.User != null && !string.IsNullOrWhiteSpace(identity.User.Value))
                        userSid = identity.User.Value;
                }
            }
            catch { }

            // Hashes the chosen string with SHA-256 over UTF-8, renders the 32 bytes as lowercase
            // hex without dashes and keeps the first 12 characters, that is the first 6 bytes of
            // the hash.
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(userSid));
                _cachedUserSidHash = BitConverter.ToString(hash)
                    .Replace("-", string.Empty)
                    .ToLowerInvariant()
                    .Substring(0, 12);
                return _cachedUserSidHash;
            }
        }

        /// <summary>
        /// Checks that the pipe's server side is owned by the same Windows account as this process
        /// by comparing the owner SID from the pipe's access control with the current user's SID; a
        /// null client, an unreadable identity or any exception gives false.
        /// </summary>
        public static bool IsPipeOwnedByCurrentUser(NamedPipeClientStream client)
        {
            if (client == null) return false;
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var currentUser = identity?.User;
                    if (currentUser == null) return false;
                    var owner = client.GetAccessControl()
                                     .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    return owner != null && owner.Equals(currentUser);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts a URL only if CloudSyncApiClient treats it as trusted and it parses as absolute
        /// after trimming. It then keeps only scheme, host and port, so a path or query is dropped,
        /// and passes the result through the vault's own sanitizer. Anything else, including null
        /// or blank input, yields EvtarelHostedUrl.Canonical.
        /// </summary>
        public static string SanitizeTrustedServerUrl(string rawUrl)
        {
            if (!string.IsNullOrWhiteSpace(rawUrl) &&
                CloudSyncApiClient.IsTrustedHostedEvtarelUrl(rawUrl) &&
                Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return SuiteSessionVault.SanitizeTrustedServerUrl(
                    uri.GetLeftPart(UriPartial.Authority).TrimEnd('/'));
            }

            return EvtarelHostedUrl.Canonical;
        }

        /// <summary>Legacy shadow directory. Kept only for compatibility with existing readers.</summary>
        public static string SharedAuthDir => SuiteSessionVault.SharedAuthDir;

        public static string AuthStateFilePath => SuiteSessionVault.AuthStateShadowPath;
        public static string LicenseFilePath => SuiteSessionVault.LegacyLicenseFilePath;
        public static string DiscussSessionFilePath => SuiteSessionVault.LegacyDiscussSessionFilePath;
        public static string DiscussRefreshFilePath => SuiteSessionVault.LegacyDiscussRefreshFilePath;

        /// <summary>
        /// Read owner-facing auth state.
        /// </summary>
        public static SuiteAuthState ReadState()
        {
            // Returns null when the vault holds no record; otherwise the record is mapped through
            // ToLegacyState, which blanks the username of a signed-out record.
            var record = SuiteSessionVault.Read();
            if (record == null) return null;
            return ToLegacyState(record);
        }

        public static SuiteAuthState WriteState(
            bool signedIn,
            string username,
            string serverUrl,
            string source = "scheduler")
        {
            // The server URL is sanitized and a blank source becomes the literal unknown before
            // anything is written, so this path only hands the vault a sanitized host.
            var sanitizedServer = SanitizeTrustedServerUrl(serverUrl);
            var safeSource = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim();
            // A sign-in updates only the shadow auth state through WriteShadowAuthStateOnly, while
            // a sign-out goes through WriteSignedOut; either way the returned record is converted
            // for the caller.
            var record = signedIn
                ? SuiteSessionVault.WriteShadowAuthStateOnly(true, username, sanitizedServer, safeSource)
                : SuiteSessionVault.WriteSignedOut(sanitizedServer, safeSource);
            return ToLegacyState(record);
        }

        /// <summary>
        /// Tells a deliberate sign-out apart from a machine that has never signed in.
        /// </summary>
        public static bool IsExplicitlySignedOut()
        {
            try
            {
                var record = SuiteSessionVault.Read();
                // No record, or a signed-in record, is not an explicit sign-out.
                if (record == null || record.SignedIn) return false;
                if (record.SoftReauthRequired) return true;
                // A signed-out record counts as deliberate when reauthentication is pending, when
                // its generation shows at least one earlier write, or when the vault file or the
                // JSON shadow exists on disk; any exception reports false.
                if (record.Generation > 0 || File.Exists(SuiteSessionVault.VaultFilePath) || File.Exists(AuthStateFilePath))
                    return true;
                return false;
            }
            catch { return false; }
        }

        public static void ClearDiscussSessionFiles()
        {
            TryDeleteFile(DiscussSessionFilePath);
            TryDeleteFile(DiscussRefreshFilePath);
        }

        /// <summary>
        /// Writes the bytes to a randomly named temporary file beside the target and then swaps it
        /// in, so readers see either the old file or the complete new one.
        /// </summary>
        public static void WriteFileAtomic(string path, byte[] bytes)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            var tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, bytes);
                // Up to three tries: File.Replace when the target exists, File.Move otherwise. An
                // IOException on the first two tries retries Replace at once if the target has
                // appeared meanwhile, then waits 25 ms and then 50 ms. An IOException on the third
                // try, or any other exception, propagates to the caller.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        if (File.Exists(path))
                            File.Replace(tmp, path, null, true);
                        else
                            File.Move(tmp, path);
                        return;
                    }
                    catch (IOException) when (attempt < 2)
                    {
                        if (File.Exists(path))
                        {
                            try
                            {
                                File.Replace(tmp, path, null, true);
                                return;
                            }
                            catch { }
                        }

                        System.Threading.Thread.Sleep(25 * (attempt + 1));
                    }
                }
            }
            finally
            {
                // Runs on success and failure alike, removing the temporary file if it is still
                // present.
                TryDeleteFile(tmp);
            }
        }

        public static void TryDeleteFile(string path)
        {
            SuiteSessionVault.TryDeleteFile(path);
        }

        /// <summary>
        /// Best-effort server-side sign-out for the Discuss session.
        /// </summary>
        public static async Task RevokeDiscussSessionBestEffortAsync(int timeoutMs = 3000)
        {
            // Empty token slots mean nothing was found; the checks below decide whether any
            // request is sent.
            string serverUrl = null;
            string accessToken = null;
            string refreshToken = null;
            string desktopLicenseToken = null;

            try
            {
                var record = SuiteSessionVault.Read();
                // Tokens and server are taken from the vault only when it says signed in; a read
                // failure leaves all four empty.
                if (record != null && record.SignedIn)
                {
                    serverUrl = record.ServerUrl;
                    accessToken = record.AccessToken;
                    refreshToken = record.RefreshToken;
                    desktopLicenseToken = record.DesktopLicenseToken;
                }
            }
            catch { }

            // Without an access token from the vault, falls back to the legacy session file,
            // decrypted with DPAPI for the current user. Its text is either a server, a pipe
            // character and the token, or the token alone. The server from the file is used only
            // if the vault gave none, and a token-only file defaults the server to
            // EvtarelHostedUrl.Canonical.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                try
                {
                    var rememberPath = DiscussSessionFilePath;
                    if (File.Exists(rememberPath))
                    {
                        var raw = File.ReadAllBytes(rememberPath);
                        var decrypted = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                        var plain = Encoding.UTF8.GetString(decrypted);
                        int sep = plain.IndexOf('|');
                        // A separator at position 0 fails this test, so such text is taken whole
                        // as the token.
                        if (sep > 0)
                        {
                            if (string.IsNullOrWhiteSpace(serverUrl))
                                serverUrl = plain.Substring(0, sep).Trim();
                            accessToken = plain.Substring(sep + 1).Trim();
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(serverUrl))
                                serverUrl = EvtarelHostedUrl.Canonical;
                            accessToken = plain.Trim();
                        }
                    }
                }
                catch { }
            }

            // With no access, refresh or licence token there is nothing to revoke, so no request
            // is made.
            if (string.IsNullOrWhiteSpace(accessToken) &&
                string.IsNullOrWhiteSpace(refreshToken) &&
                string.IsNullOrWhiteSpace(desktopLicenseToken))
            {
                return;
            }
            // Sanitized only now, after both the vault and the legacy file have had their chance
            // to fill it.
            serverUrl = SanitizeTrustedServerUrl(serverUrl);

            // Clamps the caller's timeout to 500–5000 ms: the default 3000 stays, 100 becomes 500
            // and 10000 becomes 5000. The same cancellation token covers both requests, so the
            // whole revoke is bounded by this value.
            int effectiveTimeout = Math.Max(500, Math.Min(timeoutMs, 5000));
            try
            {
                var client = HttpClientFactory.Get(TimeSpan.FromSeconds(5));
                using (var cts = new CancellationTokenSource(effectiveTimeout))
                {
                    // Null tokens are sent as empty strings so the JSON always carries all three
                    // keys.
                    var payload = new Dictionary<string, object>
                    {
                        { "deviceInstallId", MachineFingerprintService.GetMachineId() },
                        { "refreshToken", refreshToken ?? string.Empty },
                        { "desktopLicenseToken", desktopLicenseToken ?? string.Empty },
                    };
                    string json = _serializer.Serialize(payload);

                    using (var request = HttpClientFactory.CreateRequest(
                        HttpMethod.Post,
                        serverUrl + "/api/suite/logout",
                        accessToken))
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        using (var response = await client.SendAsync(request, cts.Token).ConfigureAwait(false))
                        {
                            // Any status other than 404 ends the method, success or not; only a
                            // 404 falls through to the older logout endpoint.
                            if (response.StatusCode != HttpStatusCode.NotFound)
                                return;
                        }
                    }

                    // The older endpoint is called with just the access token and no body, so it
                    // is skipped when only refresh or licence tokens were found.
                    if (string.IsNullOrWhiteSpace(accessToken))
                        return;

                    using (var legacy = HttpClientFactory.CreateRequest(
                        HttpMethod.Post,
                        serverUrl + "/api/auth/logout",
                        accessToken))
                    using (var response = await client.SendAsync(legacy, cts.Token).ConfigureAwait(false))
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the text LOGIN: or LOGOUT as UTF-8 bytes, with no terminator, to the Discuss pipe
        /// on a thread-pool task.
        /// </summary>
        public static Task NotifyDiscussAuthChangedAsync(bool signedIn)
        {
            string command = signedIn ? "LOGIN:" : "LOGOUT";
            return Task.Run(async () =>
            {
                try
                {
                    // Connects with a 350 ms limit and writes only after IsPipeOwnedByCurrentUser
                    // confirms the pipe belongs to this user. Every failure, including a timeout
                    // when nothing listens, is caught, so the returned task completes without
                    // fault.
                    using (var pipe = new NamedPipeClientStream(
                        ".",
                        SuiteAuthCoordinator.DiscussIpcPipeName,
                        PipeDirection.Out,
                        PipeOptions.Asynchronous,
                        TokenImpersonationLevel.None))
                    using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(350)))
                    {
                        await pipe.ConnectAsync(cts.Token).ConfigureAwait(false);
                        if (!IsPipeOwnedByCurrentUser(pipe))
                            return;

                        byte[] bytes = Encoding.UTF8.GetBytes(command);
                        await pipe.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                        await pipe.FlushAsync().ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Discuss closed/not installed/helper unavailable — the shared vault remains authoritative.
                }
            });
        }

        public static IDisposable CreateAuthWatcher(Control marshalControl, Action<bool> onExternalAuthChanged)
        {
            // Both arguments are required; the disposable returned is the one
            // SuiteSessionVault.CreateWatcher gives back.
            if (marshalControl == null) throw new ArgumentNullException(nameof(marshalControl));
            if (onExternalAuthChanged == null) throw new ArgumentNullException(nameof(onExternalAuthChanged));

            return SuiteSessionVault.CreateWatcher(record =>
            {
                // A null record counts as signed out.
                var effectiveSignedIn = record != null && record.SignedIn;
                try
                {
                    // Changes are dropped while the control is disposed or has no window handle,
                    // which BeginInvoke needs. The handler then runs on the control's UI thread,
                    // and exceptions from it or from BeginInvoke itself are discarded.
                    if (marshalControl.IsDisposed || !marshalControl.IsHandleCreated)
                        return;
                    marshalControl.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            onExternalAuthChanged(effectiveSignedIn);
                        }
                        catch (Exception)
                        {
                            // Do not log shared auth observer failures.
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Builds the older shape: the username is kept only while signed in, the server URL is
        /// sanitized again, and null strings become empty.
        /// </summary>
        private static SuiteAuthState ToLegacyState(SuiteSessionRecord record)
        {
            if (record == null) return null;
            return new SuiteAuthState
            {
                Version = record.Version,
                Generation = record.Generation,
                SignedIn = record.SignedIn,
                Username = record.SignedIn ? (record.Username ?? string.Empty) : string.Empty,
                ServerUrl = SanitizeTrustedServerUrl(record.ServerUrl),
                Source = record.Source ?? string.Empty,
                UpdatedUtcMs = record.UpdatedUtcMs,
                DesktopSeatStatus = record.DesktopSeatStatus ?? string.Empty,
            };
        }
    }
}
