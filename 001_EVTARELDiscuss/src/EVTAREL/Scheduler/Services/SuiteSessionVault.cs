/*
 * Stores one sign-in record per Windows user as DPAPI-encrypted JSON, alongside a plain JSON
 * shadow file that holds only identity and URL hints. When no vault exists, it rebuilds the record
 * from older per-app credential files. Every read and write runs inside WithCrossProcessMutex,
 * which takes _ioLock and then a session-wide named mutex, so each writer's read-compute-persist
 * step is atomic against other apps. Each write gets a Generation of at least the current Unix
 * time in milliseconds and above both files' previous generation. Tokens are checked again
 * whenever a record is read or written. In-process writers raise VaultChangedInProcess, and
 * CreateWatcher reports changes made by other processes.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Single DPAPI-protected credential vault shared by the suite's desktop apps.
    /// </summary>
    public static class SuiteSessionVault
    {
        /// <summary>
        /// Every sanitizer falls back to DefaultServerUrl on empty, unparsable or untrusted input,
        /// so it is also the URL a record carries when nothing better is known.
        /// </summary>
        public const string DefaultServerUrl = "https://app.suite.example";
        public const string FallbackServerUrl = "https://dev.suite.example";

        /// <summary>
        /// Origins that older saved files may still hold; RestoreSavedOrigin maps each one to its
        /// current URL, and LocalAccountNamespace maps the current URLs back to them.
        /// </summary>
        const string PreviousProductionOrigin  = "https://app.legacy-host.example";
        const string PreviousDevelopmentOrigin = "https://dev.legacy-host.example";

        /// <summary>
        /// Maps an older origin to the matching current URL, and gives any other input back trimmed
        /// but otherwise unchanged; null becomes an empty string.
        /// </summary>
        internal static string RestoreSavedOrigin(string saved)
        {
            // Trimming the trailing slash first lets "origin/" and "origin:443/" match the plain
            // forms below. For example, the previous production origin followed by ":443/" loses
            // its slash, matches the ":443" comparison and returns DefaultServerUrl.
            string trimmed = (saved ?? string.Empty).Trim().TrimEnd('/');
            if (string.Equals(trimmed, PreviousProductionOrigin, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, PreviousProductionOrigin + ":443", StringComparison.OrdinalIgnoreCase))
            {
                return DefaultServerUrl;
            }
            if (string.Equals(trimmed, PreviousDevelopmentOrigin, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, PreviousDevelopmentOrigin + ":443", StringComparison.OrdinalIgnoreCase))
            {
                return FallbackServerUrl;
            }
            return trimmed;
        }

        /// <summary>
        /// Inverse of RestoreSavedOrigin for the two current URLs only. It uses exact,
        /// case-sensitive equality, so a URL with other casing or a trailing slash comes back
        /// unchanged.
        /// </summary>
        internal static string LocalAccountNamespace(string origin)
        {
            if (origin == DefaultServerUrl) return PreviousProductionOrigin;
            if (origin == FallbackServerUrl) return PreviousDevelopmentOrigin;
            return origin;
        }

        /// <summary>
        /// Current pinned signing key in RSA XML form. GetCandidatePublicKeys tries it first, and
        /// its fingerprint is one of the entries in PinnedServerKeyFingerprints.
        /// </summary>
        public const string ServerPublicKeyXml =
            "<RSAKeyValue>" +
            "<Modulus>qxTxSNT1F6P5Qf90iNQiS+q7cdCfWfVcRtiPQfnrTn3HgEcGQKf7g6tHHwCZkJ7jGeFYabCm+GqL8pFNOtXdCsdPvyPxuR9Ls6hMlv7b4NDJ+oE2y/BOVfvKa5Rbksgch3JSL3HKML40QqI47EVOzJdcm6OGM+WuxAfZLktnXdJS6K860cssmI7DBE6M/JIq9ER9u3V0Fmvgp+q2E76s7cEehcLQ3breYOdW5QBqBjBJ1rLEHa2P/jXKArMVYHRJN4Or3f1iktziCNjcTUpCMR0ObN1J0Eepm8Pt+Jr4AFIq22ROntygV8pvDwDe4xkvTbOi9s7741qelUJS2vsAQw==</Modulus>" +
            "<Exponent>AQAB</Exponent>" +
            "</RSAKeyValue>";

        /// <summary>
        /// Second pinned key, so that licence tokens signed with it still verify. Its fingerprint
        /// also goes into PinnedServerKeyFingerprints, which means a cache or extra key matching it
        /// is accepted as well.
        /// </summary>
        public const string PreviousServerPublicKeyXml =
            "<RSAKeyValue>" +
            "<Modulus>7r47VyplgagMrV+RbqrElR1Mc8VPIH9A4KwVo1v6lJmgn+RJhnqS6GvnMoXwM4f1bl7vxobEzn6hlkoTg1kL5LUVdH2OljDMJv4uuOx30trviGi6afTLJVz1Ysp9dMvWsdPJW/hUnMlfvf+t8WxcLvfdfZCVVRfVkyFk6vzJg5Dxksa2ZpmZ9JpTNalmLNOUjw9px2is3Hzt3KoY09WxCwnfDdVirU2bljXhBtFhCf1w/Wqc5mX1tzmAbklo7G79ACq1kcqOL1EhzvW4uncsblL7PmuVoGxpcf+sHZSjWnY6U6soT0LFanA8eq7J0ZY4ESC0XhdSsGwws7IDSp+Htw==</Modulus>" +
            "<Exponent>AQAB</Exponent>" +
            "</RSAKeyValue>";

        public const string FallbackServerPublicKeyXml = "";

        /// <summary>
        /// Extra entropy passed to DPAPI for the vault file. Unprotect needs exactly the same
        /// bytes, so changing them makes every existing vault fail to decrypt, and
        /// ReadVaultFileOnlyLocked would then return null.
        /// </summary>
        private static readonly byte[] VaultEntropy = Encoding.UTF8.GetBytes("EVTAREL_Suite_Session_Vault_v1");
        /// <summary>
        /// WithCrossProcessMutex takes this lock before the named mutex, so threads of this process
        /// queue here and only one of them at a time waits on or holds the cross-process mutex.
        /// </summary>
        private static readonly object _ioLock = new object();

        /// <summary>
        /// True while an action runs after the named mutex wait timed out; guarded by _ioLock.
        /// Reads then return their result without persisting it.
        /// </summary>
        private static bool _vaultLockMissed;

        /// <summary>
        /// Built once, at type initialization, from the two pinned key constants.
        /// IsPinnedServerKeyXml accepts any XML whose parsed modulus and exponent hash to one of
        /// these fingerprints.
        /// </summary>
        private static readonly HashSet<string> PinnedServerKeyFingerprints = BuildPinnedKeyFingerprints();

        /// <summary>
        /// When set, SharedAuthDir uses this directory instead of the per-user folder,
        /// WithCrossProcessMutex skips the named mutex, and legacy migration does not persist its
        /// result.
        /// </summary>
        private static volatile string _testDirOverride;
        /// <summary>
        /// Highest generation written by this process. UpdateLastWrittenTrackers only ever raises
        /// it. Watchers compare against it together with _lastWrittenContentSignature so they
        /// ignore this process's own writes.
        /// </summary>
        private static long _lastWrittenGeneration;
        /// <summary>
        /// Content signature of this process's most recent write, whether that write went to the
        /// vault or only to the shadow.
        /// </summary>
        private static volatile string _lastWrittenContentSignature = string.Empty;

        /// <summary>
        /// Saves the directory override and both write trackers, then points the vault at the given
        /// directory with trackers reset to zero and empty. The first Dispose restores the saved
        /// values and later calls do nothing. Each scope restores only what it saw when it was
        /// created, so scopes must be disposed in reverse order of creation.
        /// </summary>
        private sealed class DirOverrideScope : IDisposable
        {
            private readonly string _previous;
            private readonly long _prevGen;
            private readonly string _prevSig;
            private bool _disposed;
            public DirOverrideScope(string dir)
            {
                _previous = _testDirOverride;
                _prevGen = Interlocked.Read(ref _lastWrittenGeneration);
                _prevSig = _lastWrittenContentSignature;
                _testDirOverride = dir;
                Interlocked.Exchange(ref _lastWrittenGeneration, 0L);
                _lastWrittenContentSignature = string.Empty;
            }
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _testDirOverride = _previous;
                Interlocked.Exchange(ref _lastWrittenGeneration, _prevGen);
                _lastWrittenContentSignature = _prevSig;
            }
        }

        /// <summary>
        /// Uses Interlocked.Read because plain reads of a 64-bit field are not guaranteed to be
        /// atomic on 32-bit runtimes.
        /// </summary>
        public static long LastWrittenGeneration => Interlocked.Read(ref _lastWrittenGeneration);

        public static string LastWrittenContentSignature => _lastWrittenContentSignature ?? string.Empty;

        /// <summary>
        /// Raised after this process writes the vault.
        /// </summary>
        public static event EventHandler<SuiteSessionRecord> VaultChangedInProcess;

        /// <summary>
        /// Dispose the returned scope to put back the previous directory and trackers.
        /// </summary>
        public static IDisposable BeginDirOverrideForTests(string dirOverride)
        {
            return new DirOverrideScope(dirOverride);
        }

        public static string SharedAuthDir
        {
            get
            {
                // Copies the volatile field once, so the whitespace check and the value returned
                // below cannot see two different overrides.
                string o = _testDirOverride;
                string dir = !string.IsNullOrWhiteSpace(o)
                    ? o
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "EVTAREL.Scheduler");
                // The directory is created on every access if it is missing, so callers can
                // combine a file name with it without checking first. An override that is blank or
                // whitespace-only is ignored.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// File names inside SharedAuthDir. The watcher reacts to the vault, shadow and legacy
        /// licence names.
        /// </summary>
        const string VaultFileName = "suite_session.dat";
        const string AuthStateShadowFileName = "auth_state.json";
        const string LegacyLicenseFileName = "license.lic";
        const string LegacyDiscussSessionFileName = "discuss_session.lic";
        const string LegacyDiscussRefreshFileName = "discuss_refresh.lic";
        const string LegacyDiscussSettingsFileName = "discuss_settings.json";
        const string CachedPublicKeyFileName = "server_public_key.dat";
        const string LegacyPlaintextPublicKeyFileName = "server_public_key.xml";
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current logon session, so only apps in the
        /// same session contend for it.
        /// </summary>
        const string VaultMutexName = @"Local\EVTAREL_Suite_Auth_File_Mutex";

        public static string VaultFilePath => Path.Combine(SharedAuthDir, VaultFileName);

        /// <summary>Plain JSON URL hint only (no tokens).</summary>
        public static string AuthStateShadowPath => Path.Combine(SharedAuthDir, AuthStateShadowFileName);

        public static string LegacyLicenseFilePath => Path.Combine(SharedAuthDir, LegacyLicenseFileName);

        public static string LegacyDiscussSessionFilePath => Path.Combine(SharedAuthDir, LegacyDiscussSessionFileName);

        public static string LegacyDiscussRefreshFilePath => Path.Combine(SharedAuthDir, LegacyDiscussRefreshFileName);

        public static string CachedPublicKeyFilePath => Path.Combine(SharedAuthDir, CachedPublicKeyFileName);

        static bool IsTrustedEvtarelUri(Uri uri)
        {
            if (uri == null)
            {
                return false;
            }

            if (!uri.IsAbsoluteUri)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            var scheme = (uri.Scheme ?? string.Empty).Trim().ToLowerInvariant();
            var host = (uri.Host ?? string.Empty).Trim().ToLowerInvariant();
            bool prodOk = host == "app.suite.example" || host == "dev.suite.example";
            bool localOk = host == "localhost" || host == "127.0.0.1";

            if (scheme == "https")
            {
                // For https, IsDefaultPort is true both when no port is written and when ":443" is
                // written explicitly.
                return (prodOk && uri.IsDefaultPort) || localOk;
            }

            return false;
        }

        /// <summary>
        /// Returns false for null, blank or unparsable input. Otherwise the trimmed string is
        /// parsed as an absolute URI and checked by IsTrustedEvtarelUri; its path and query play
        /// no part in the result.
        /// </summary>
        public static bool IsTrustedEvtarelOrigin(string rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            return IsTrustedEvtarelUri(uri);
        }

        /// <summary>
        /// Reduces a workspace id to the header form. An optional "company:" prefix is dropped. The
        /// values "personal", "0" and "none", in any case, become "personal". A run of ASCII digits
        /// that parses to a positive int comes back in canonical form. Everything else gives null.
        /// Example: " company: 0042 " becomes "42".
        /// </summary>
        public static string NormalizeCompanyHeaderValue(string workspaceId)
        {
            if (string.IsNullOrWhiteSpace(workspaceId))
            {
                return null;
            }

            var raw = workspaceId.Trim();
            if (raw.StartsWith("company:", StringComparison.OrdinalIgnoreCase))
            {
                raw = raw.Substring("company:".Length).Trim();
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            if (string.Equals(raw, "personal", StringComparison.OrdinalIgnoreCase))
            {
                return "personal";
            }

            if (string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "none", StringComparison.OrdinalIgnoreCase))
            {
                return "personal";
            }

            // This digit loop rejects a leading "+" or "-", which int.TryParse would accept under
            // its default number style.
            foreach (var ch in raw)
            {
                if (ch < '0' || ch > '9')
                {
                    return null;
                }
            }

            // TryParse fails on overflow, so digit strings above int.MaxValue give null. The
            // literal "0" was mapped earlier, but "00" reaches this point, parses to 0 and is
            // rejected by the <= 0 test.
            if (!int.TryParse(raw, out int companyId) || companyId <= 0)
            {
                return null;
            }

            return companyId.ToString();
        }

        /// <summary>
        /// Never returns null or empty: blank, unparsable or untrusted input all give
        /// DefaultServerUrl.
        /// </summary>
        public static string SanitizeTrustedServerUrl(string rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return DefaultServerUrl;
            }

            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return DefaultServerUrl;
            }

            if (!IsTrustedEvtarelUri(uri))
            {
                return DefaultServerUrl;
            }

            return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        /// <summary>
        /// Looks at the host only, ignoring scheme and port. An http localhost URL therefore counts
        /// as dev here even though IsTrustedEvtarelOrigin rejects it.
        /// </summary>
        public static bool IsDevEnvironmentUrl(string serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return false;
            }

            if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            var host = (uri.Host ?? string.Empty).ToLowerInvariant();
            return host == "dev.suite.example" || host == "localhost" || host == "127.0.0.1";
        }

        /// <summary>
        /// Returns 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes. Null or empty
        /// input gives an empty string, not the hash of zero bytes. Legacy migration uses it to
        /// compare a licence token with the stored suppressed hash.
        /// </summary>
        public static string ComputeSha256Hex(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Does not throw if the lock is not acquired within five seconds; the read then runs
        /// holding only _ioLock and persists nothing. With the lock it can also write, because
        /// ReadOrMigrateLocked may persist a signed-out record or a migrated legacy session.
        /// </summary>
        public static SuiteSessionRecord Read()
        {
            return WithCrossProcessMutex(() => ReadOrMigrateLocked(), false);
        }

        /// <summary>
        /// Replaces the whole record with a signed-in state built from the arguments. The only
        /// thing kept from the old vault is the active workspace, and only for the same user.
        /// Tokens that fail their checks are dropped rather than making the call fail, so SignedIn
        /// can end up false. Throws TimeoutException if the vault lock is not acquired within five
        /// seconds.
        /// </summary>
        public static SuiteSessionRecord WriteSignedIn(
            string serverUrl,
            string username,
            string source,
            string accessToken = "",
            string refreshToken = "",
            string desktopLicenseToken = "",
            string desktopSeatStatus = "",
            string desktopSeatErrorCode = "",
            string desktopSeatMessage = "",
            string desktopCompanyName = "",
            string desktopSeatDisplay = "",
            int desktopMaxDevices = 0,
            string role = "",
            int userId = 0,
            string planTier = "free",
            bool chatTranslationAllowed = false,
            string chatTranslationTier = "free")
        {
            var updated = WithCrossProcessMutex(() =>
            {
                var oldVaultRecord = ReadVaultFileOnlyLocked();
                var oldShadowRecord = ReadShadowAuthStateLocked();
                long oldMaxGen = Math.Max(oldVaultRecord?.Generation ?? 0L, oldShadowRecord?.Generation ?? 0L);
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The new generation is max(now in ms, highest previous generation + 1), taken
                // over both files, so it stays above any earlier write even if the clock steps
                // back. Example: vault 1000, shadow 1005 and now 990 give 1006.
                long newGen = Math.Max(nowMs, oldMaxGen + 1L);

                var url = SanitizeTrustedServerUrl(serverUrl);
                var user = (username ?? string.Empty).Trim();
                // When no username is passed, it is taken from the access token's subject claim
                // and then from the licence's. Neither token is validated at this step.
                if (string.IsNullOrWhiteSpace(user))
                {
                    user = TryExtractTokenSubject(accessToken);
                }

                if (string.IsNullOrWhiteSpace(user))
                {
                    user = TryExtractTokenSubject(desktopLicenseToken);
                }

                var access = (accessToken ?? string.Empty).Trim();
                var refresh = (refreshToken ?? string.Empty).Trim();
                var desktopLicense = (desktopLicenseToken ?? string.Empty).Trim();
                var desktopStatus = (desktopSeatStatus ?? string.Empty).Trim().ToLowerInvariant();
                var desktopError = (desktopSeatErrorCode ?? string.Empty).Trim();
                var desktopMessage = (desktopSeatMessage ?? string.Empty).Trim();
                var desktopCompany = (desktopCompanyName ?? string.Empty).Trim();
                var desktopSeat = (desktopSeatDisplay ?? string.Empty).Trim();

                if (!string.IsNullOrWhiteSpace(desktopLicense))
                {
                    var licenseUser = TryExtractTokenSubject(desktopLicense);
                    // The licence must verify for this machine's id. When both a username and a
                    // licence subject are present, they must also match, ignoring case. Otherwise
                    // the licence is dropped, and a blank or "active" status becomes
                    // "unactivated"; any other status the caller passed is kept.
                    var verify = VerifySignedDesktopLicense(desktopLicense, url, MachineFingerprintService.GetMachineId());
                    if (!verify.IsAuthorized ||
                        (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(licenseUser) &&
                         !string.Equals(user, licenseUser, StringComparison.OrdinalIgnoreCase)))
                    {
                        desktopLicense = string.Empty;
                        if (string.IsNullOrWhiteSpace(desktopStatus) || desktopStatus == "active")
                        {
                            desktopStatus = "unactivated";
                        }
                    }
                    else
                    {
                        // A verified licence only fills blanks. Username, role and company come
                        // from its claims, and the status defaults to "active".
                        if (string.IsNullOrWhiteSpace(user) && verify.Claims != null)
                        {
                            user = verify.Claims.Username;
                        }
                        if (string.IsNullOrWhiteSpace(role) && verify.Claims != null)
                        {
                            role = verify.Claims.Role;
                        }
                        if (string.IsNullOrWhiteSpace(desktopCompany) && verify.Claims != null)
                        {
                            desktopCompany = verify.Claims.CompanyName;
                        }
                        if (string.IsNullOrWhiteSpace(desktopStatus))
                        {
                            desktopStatus = "active";
                        }
                    }
                }
                else if (string.IsNullOrWhiteSpace(desktopStatus))
                {
                    desktopStatus = "unactivated";
                }

                if (!string.IsNullOrWhiteSpace(refresh))
                {
                    // The refresh token must pass ValidateRefreshToken: typ "refresh", an
                    // unexpired exp and a subject. It is also discarded without error if its
                    // subject names a different user.
                    var refreshUser = TryExtractTokenSubject(refresh);
                    if (!ValidateRefreshToken(refresh) ||
                        (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(refreshUser) &&
                         !string.Equals(user, refreshUser, StringComparison.OrdinalIgnoreCase)))
                    {
                        refresh = string.Empty;
                    }
                }

                // Both tier values are lowercased. The plan defaults to "free", and the
                // translation tier defaults to the plan.
                var planValue = string.IsNullOrWhiteSpace(planTier) ? "free" : planTier.Trim().ToLowerInvariant();
                var translationTierValue = string.IsNullOrWhiteSpace(chatTranslationTier)
                    ? planValue
                    : chatTranslationTier.Trim().ToLowerInvariant();
                
                // The workspace carries over only from the encrypted vault, never from the shadow.
                // Both the old username and the old workspace owner must equal the new user,
                // ignoring case, so switching users clears the workspace.
                bool canPreserveWorkspace = oldVaultRecord != null &&
                                             !string.IsNullOrWhiteSpace(user) &&
                                             string.Equals(oldVaultRecord.Username ?? string.Empty, user, StringComparison.OrdinalIgnoreCase) &&
                                             string.Equals(oldVaultRecord.ActiveWorkspaceOwnerUsername ?? string.Empty, user, StringComparison.OrdinalIgnoreCase) &&
                                             !string.IsNullOrWhiteSpace(oldVaultRecord.ActiveWorkspaceId);

                // SignedIn needs a username plus either an access token or a licence that passed
                // verification; a refresh token alone is not enough. Soft-reauth flags are always
                // cleared by a fresh sign-in.
                var nextRec = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = newGen,
                    SignedIn = !string.IsNullOrWhiteSpace(user) && (!string.IsNullOrWhiteSpace(access) || !string.IsNullOrWhiteSpace(desktopLicense)),
                    ServerUrl = url,
                    Source = string.IsNullOrWhiteSpace(source) ? "discuss" : source.Trim().ToLowerInvariant(),
                    UpdatedUtcMs = nowMs,
                    Username = user,
                    UserId = userId > 0 ? userId : 0,
                    Role = (role ?? string.Empty).Trim(),
                    PlanTier = planValue,
                    ChatTranslationAllowed = chatTranslationAllowed,
                    ChatTranslationTier = translationTierValue,
                    AccessToken = access,
                    RefreshToken = refresh,
                    DesktopLicenseToken = desktopLicense,
                    DesktopSeatStatus = desktopStatus,
                    DesktopSeatErrorCode = desktopError,
                    DesktopSeatMessage = desktopMessage,
                    DesktopCompanyName = desktopCompany,
                    DesktopSeatDisplay = desktopSeat,
                    DesktopMaxDevices = Math.Max(0, desktopMaxDevices),
                    SoftReauthRequired = false,
                    SoftReauthReason = string.Empty,
                    ActiveWorkspaceId = canPreserveWorkspace ? (oldVaultRecord.ActiveWorkspaceId ?? string.Empty).Trim() : string.Empty,
                    ActiveWorkspaceName = canPreserveWorkspace ? (oldVaultRecord.ActiveWorkspaceName ?? string.Empty).Trim() : string.Empty,
                    ActiveWorkspaceOwnerUsername = canPreserveWorkspace ? user : string.Empty
                };
                // Writes the vault and then the shadow, removes the three legacy credential files,
                // and records this generation and signature so this process's watchers skip the
                // change.
                PersistVaultLocked(nextRec, deleteLegacyFiles: true);
                return nextRec;
            }, throwOnMutexTimeout: true);
            // Raised outside the locked section, so handlers run without holding _ioLock or the
            // named mutex.
            RaiseVaultChangedInProcess(updated);
            return updated;
        }

        /// <summary>
        /// Writes a record with every identity, token, seat and workspace field cleared; only the
        /// sanitized URL and source are kept. Throws TimeoutException on lock timeout.
        /// </summary>
        public static SuiteSessionRecord WriteSignedOut(string serverUrl, string source = "discuss")
        {
            var updated = WithCrossProcessMutex(() =>
            {
                var oldVaultRecord = ReadVaultFileOnlyLocked();
                var oldShadowRecord = ReadShadowAuthStateLocked();
                long oldMaxGen = Math.Max(oldVaultRecord?.Generation ?? 0L, oldShadowRecord?.Generation ?? 0L);
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long newGen = Math.Max(nowMs, oldMaxGen + 1L);

                var nextRec = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = newGen,
                    SignedIn = false,
                    ServerUrl = SanitizeTrustedServerUrl(serverUrl),
                    Source = string.IsNullOrWhiteSpace(source) ? "discuss" : source.Trim().ToLowerInvariant(),
                    UpdatedUtcMs = nowMs,
                    Username = string.Empty,
                    UserId = 0,
                    Role = string.Empty,
                    PlanTier = "free",
                    ChatTranslationAllowed = false,
                    ChatTranslationTier = "free",
                    AccessToken = string.Empty,
                    RefreshToken = string.Empty,
                    DesktopLicenseToken = string.Empty,
                    DesktopSeatStatus = string.Empty,
                    DesktopSeatErrorCode = string.Empty,
                    DesktopSeatMessage = string.Empty,
                    DesktopCompanyName = string.Empty,
                    DesktopSeatDisplay = string.Empty,
                    DesktopMaxDevices = 0,
                    SoftReauthRequired = false,
                    SoftReauthReason = string.Empty,
                    ActiveWorkspaceId = string.Empty,
                    ActiveWorkspaceName = string.Empty,
                    ActiveWorkspaceOwnerUsername = string.Empty
                };
                PersistVaultLocked(nextRec, deleteLegacyFiles: true);
                return nextRec;
            }, throwOnMutexTimeout: true);
            RaiseVaultChangedInProcess(updated);
            return updated;
        }

        /// <summary>
        /// Marks the session as needing sign-in again. Tokens, seat data and workspace are cleared
        /// and SignedIn is false. The username is kept, along with the user id, role and plan from
        /// the previous vault, so the app can prompt the same user. Later reads keep these fields
        /// because SanitizeRecordInvariants spares identity while SoftReauthRequired is true.
        /// </summary>
        public static SuiteSessionRecord WriteSoftReauthPaused(string username, string serverUrl, string reason, string source = "discuss")
        {
            var updated = WithCrossProcessMutex(() =>
            {
                var oldVaultRecord = ReadVaultFileOnlyLocked();
                var oldShadowRecord = ReadShadowAuthStateLocked();
                long oldMaxGen = Math.Max(oldVaultRecord?.Generation ?? 0L, oldShadowRecord?.Generation ?? 0L);
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long newGen = Math.Max(nowMs, oldMaxGen + 1L);

                // DesktopSeatMessage falls back to a fixed prompt when no reason is given, while
                // SoftReauthReason then stays empty.
                var nextRec = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = newGen,
                    SignedIn = false,
                    ServerUrl = SanitizeTrustedServerUrl(serverUrl),
                    Source = string.IsNullOrWhiteSpace(source) ? "discuss" : source.Trim().ToLowerInvariant(),
                    UpdatedUtcMs = nowMs,
                    Username = (username ?? string.Empty).Trim(),
                    UserId = oldVaultRecord != null ? oldVaultRecord.UserId : 0,
                    Role = oldVaultRecord != null ? oldVaultRecord.Role : string.Empty,
                    PlanTier = oldVaultRecord != null ? oldVaultRecord.PlanTier : "free",
                    ChatTranslationAllowed = false,
                    ChatTranslationTier = "free",
                    AccessToken = string.Empty,
                    RefreshToken = string.Empty,
                    DesktopLicenseToken = string.Empty,
                    DesktopSeatStatus = "reauth_required",
                    DesktopSeatErrorCode = "SESSION_EXPIRED",
                    DesktopSeatMessage = string.IsNullOrWhiteSpace(reason) ? "Session expired. Please sign in to reconnect." : reason.Trim(),
                    DesktopCompanyName = string.Empty,
                    DesktopSeatDisplay = string.Empty,
                    DesktopMaxDevices = 0,
                    SoftReauthRequired = true,
                    SoftReauthReason = (reason ?? string.Empty).Trim(),
                    ActiveWorkspaceId = string.Empty,
                    ActiveWorkspaceName = string.Empty,
                    ActiveWorkspaceOwnerUsername = string.Empty
                };
                PersistVaultLocked(nextRec, deleteLegacyFiles: true);
                return nextRec;
            }, throwOnMutexTimeout: true);
            RaiseVaultChangedInProcess(updated);
            return updated;
        }

        /// <summary>
        /// Optimistic update. The caller passes the generation it started from, and the write
        /// happens only if the vault is still signed in for the expected user and URL. On any
        /// mismatch or lock timeout it returns false with updatedRecord null instead of throwing.
        /// Optional arguments left null or blank keep the existing values.
        /// </summary>
        public static bool TryUpdateTokensForSameUser(
            long startGeneration,
            string expectedUsername,
            string expectedServerUrl,
            string source,
            out SuiteSessionRecord updatedRecord,
            string newAccessToken = null,
            string newRefreshToken = null,
            bool clearRefreshTokenIfEmpty = false,
            string newDesktopLicenseToken = null,
            bool updateDesktopSeat = false,
            string desktopSeatStatus = null,
            string desktopSeatErrorCode = null,
            string desktopSeatMessage = null,
            string desktopCompanyName = null,
            string desktopSeatDisplay = null,
            int? desktopMaxDevices = null,
            string role = null,
            int? userId = null,
            string planTier = null,
            bool? chatTranslationAllowed = null,
            string chatTranslationTier = null)
        {
            SuiteSessionRecord resultRec = null;

            bool success;
            try
            {
                success = WithCrossProcessMutex(() =>
                {
                    // Goes through ReadOrMigrateLocked rather than the raw vault, so a newer
                    // signed-out shadow takes effect and invariants are applied before anything is
                    // compared.
                    var existing = ReadOrMigrateLocked();
                    if (existing == null || !existing.SignedIn)
                    {
                        return false;
                    }

                    // If another writer stored a newer generation after startGeneration, the
                    // update continues only for the same user and URL. A request that would only
                    // clear the refresh token, with no new tokens or seat data, is then abandoned
                    // so it cannot clear a refresh token the newer record holds.
                    if (existing.Generation > startGeneration)
                    {
                        bool sameIdentity = string.Equals(existing.Username ?? string.Empty, (expectedUsername ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                                            string.Equals(SanitizeTrustedServerUrl(existing.ServerUrl), SanitizeTrustedServerUrl(expectedServerUrl), StringComparison.OrdinalIgnoreCase);
                        if (!sameIdentity)
                        {
                            return false;
                        }

                        if (clearRefreshTokenIfEmpty && string.IsNullOrWhiteSpace(newAccessToken) && string.IsNullOrWhiteSpace(newRefreshToken) && !updateDesktopSeat)
                        {
                            return false;
                        }
                    }

                    // The username check also applies when the generation has not moved; a blank
                    // expectedUsername skips it.
                    if (!string.IsNullOrWhiteSpace(expectedUsername))
                    {
                        if (!string.Equals(existing.Username ?? string.Empty, expectedUsername.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    // Both URLs are compared in sanitized form, so an untrusted expected URL
                    // compares as DefaultServerUrl.
                    var expectedUrl = SanitizeTrustedServerUrl(expectedServerUrl);
                    if (!string.Equals(SanitizeTrustedServerUrl(existing.ServerUrl), expectedUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // The generation only needs to beat the record just read, because the mutex
                    // holds other writers off. Example: existing 1700 with now 1650 gives 1701.
                    var nextGeneration = Math.Max(nowMs, existing.Generation + 1);

                    var accessOut = existing.AccessToken;
                    // A new access token whose subject names another user aborts the whole update.
                    // A token whose subject cannot be read is accepted.
                    if (!string.IsNullOrWhiteSpace(newAccessToken))
                    {
                        var trimmedAccess = newAccessToken.Trim();
                        var subject = TryExtractTokenSubject(trimmedAccess);
                        if (!string.IsNullOrWhiteSpace(existing.Username) &&
                            !string.IsNullOrWhiteSpace(subject) &&
                            !string.Equals(existing.Username, subject, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        accessOut = trimmedAccess;
                    }

                    var refreshOut = existing.RefreshToken;
                    // An invalid or mismatched refresh token is quietly ignored and the old one
                    // kept, unlike an access-token mismatch, which aborts.
                    // clearRefreshTokenIfEmpty empties the token only when no new refresh token
                    // was given.
                    if (!string.IsNullOrWhiteSpace(newRefreshToken))
                    {
                        var candidateRefresh = newRefreshToken.Trim();
                        var subject = TryExtractTokenSubject(candidateRefresh);
                        if (ValidateRefreshToken(candidateRefresh) &&
                            (string.IsNullOrWhiteSpace(existing.Username) ||
                             string.IsNullOrWhiteSpace(subject) ||
                             string.Equals(existing.Username, subject, StringComparison.OrdinalIgnoreCase)))
                        {
                            refreshOut = candidateRefresh;
                        }
                    }
                    else if (clearRefreshTokenIfEmpty)
                    {
                        refreshOut = string.Empty;
                    }

                    var desktopLicenseOut = existing.DesktopLicenseToken;
                    var desktopStatusOut = existing.DesktopSeatStatus;
                    var desktopErrorOut = existing.DesktopSeatErrorCode;
                    var desktopMessageOut = existing.DesktopSeatMessage;
                    var desktopCompanyOut = existing.DesktopCompanyName;
                    var desktopSeatOut = existing.DesktopSeatDisplay;
                    var desktopMaxOut = existing.DesktopMaxDevices;

                    // Seat fields change only when updateDesktopSeat is true; otherwise the
                    // licence and all seat data are copied from the existing record.
                    if (updateDesktopSeat)
                    {
                        var candidateDesktop = (newDesktopLicenseToken ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(candidateDesktop))
                        {
                            var desktopVerify = VerifySignedDesktopLicense(candidateDesktop, expectedUrl, MachineFingerprintService.GetMachineId());
                            var desktopSubject = TryExtractTokenSubject(candidateDesktop);
                            // When a username is stored, the licence subject must equal it, so a
                            // licence with no readable subject fails here. The licence is verified
                            // against expectedUrl and this machine's id.
                            if (desktopVerify.IsAuthorized &&
                                (string.IsNullOrWhiteSpace(existing.Username) ||
                                 string.Equals(existing.Username, desktopSubject, StringComparison.OrdinalIgnoreCase)))
                            {
                                desktopLicenseOut = candidateDesktop;
                                desktopStatusOut = string.IsNullOrWhiteSpace(desktopSeatStatus) ? "active" : desktopSeatStatus.Trim().ToLowerInvariant();
                                desktopErrorOut = string.Empty;
                                desktopMessageOut = string.IsNullOrWhiteSpace(desktopSeatMessage)
                                    ? "Authorized active server license."
                                    : desktopSeatMessage.Trim();
                                if (!string.IsNullOrWhiteSpace(desktopCompanyName))
                                {
                                    desktopCompanyOut = desktopCompanyName.Trim();
                                }
                                else if (desktopVerify.Claims != null && !string.IsNullOrWhiteSpace(desktopVerify.Claims.CompanyName))
                                {
                                    desktopCompanyOut = desktopVerify.Claims.CompanyName;
                                }
                                if (!string.IsNullOrWhiteSpace(desktopSeatDisplay))
                                {
                                    desktopSeatOut = desktopSeatDisplay.Trim();
                                }
                                if (desktopMaxDevices.HasValue)
                                {
                                    desktopMaxOut = Math.Max(0, desktopMaxDevices.Value);
                                }
                            }
                            else
                            {
                                // A licence that fails verification is dropped, and the caller's
                                // status, error and message are recorded. The previous company,
                                // seat display and device count are kept.
                                desktopLicenseOut = string.Empty;
                                desktopStatusOut = string.IsNullOrWhiteSpace(desktopSeatStatus) ? "unactivated" : desktopSeatStatus.Trim().ToLowerInvariant();
                                desktopErrorOut = (desktopSeatErrorCode ?? string.Empty).Trim();
                                desktopMessageOut = (desktopSeatMessage ?? string.Empty).Trim();
                            }
                        }
                        else
                        {
                            // Passing no licence clears the seat completely, including company and
                            // display. A null desktopMaxDevices becomes 0.
                            desktopLicenseOut = string.Empty;
                            desktopStatusOut = string.IsNullOrWhiteSpace(desktopSeatStatus) ? "unactivated" : desktopSeatStatus.Trim().ToLowerInvariant();
                            desktopErrorOut = (desktopSeatErrorCode ?? string.Empty).Trim();
                            desktopMessageOut = (desktopSeatMessage ?? string.Empty).Trim();
                            desktopCompanyOut = string.Empty;
                            desktopSeatOut = string.Empty;
                            desktopMaxOut = desktopMaxDevices ?? 0;
                        }
                    }

                    // Null or blank values keep the existing ones, and a userId replaces the
                    // stored one only when it is positive.
                    var roleOut = !string.IsNullOrWhiteSpace(role) ? role.Trim() : existing.Role;
                    var userIdOut = userId.HasValue && userId.Value > 0 ? userId.Value : existing.UserId;
                    var planOut = !string.IsNullOrWhiteSpace(planTier) ? planTier.Trim().ToLowerInvariant() : existing.PlanTier;
                    var translationAllowedOut = chatTranslationAllowed ?? existing.ChatTranslationAllowed;
                    var translationTierOut = !string.IsNullOrWhiteSpace(chatTranslationTier) ? chatTranslationTier.Trim().ToLowerInvariant() : existing.ChatTranslationTier;

                    // The workspace survives only if it belongs to the existing user. Username
                    // itself is never changed by this method.
                    bool canPreserveWorkspace = !string.IsNullOrWhiteSpace(existing.Username) &&
                                                 string.Equals(existing.ActiveWorkspaceOwnerUsername ?? string.Empty, existing.Username, StringComparison.OrdinalIgnoreCase) &&
                                                 !string.IsNullOrWhiteSpace(existing.ActiveWorkspaceId);

                    // SignedIn is written as true here. If every token ends up empty,
                    // SanitizeRecordInvariants turns SignedIn off on the next read.
                    var nextRec = new SuiteSessionRecord
                    {
                        Version = 2,
                        Generation = nextGeneration,
                        SignedIn = true,
                        ServerUrl = expectedUrl,
                        Source = string.IsNullOrWhiteSpace(source) ? existing.Source : source.Trim().ToLowerInvariant(),
                        UpdatedUtcMs = nowMs,
                        Username = existing.Username,
                        UserId = userIdOut,
                        Role = roleOut,
                        PlanTier = planOut,
                        ChatTranslationAllowed = translationAllowedOut,
                        ChatTranslationTier = translationTierOut,
                        AccessToken = accessOut,
                        RefreshToken = refreshOut,
                        DesktopLicenseToken = desktopLicenseOut,
                        DesktopSeatStatus = desktopStatusOut,
                        DesktopSeatErrorCode = desktopErrorOut,
                        DesktopSeatMessage = desktopMessageOut,
                        DesktopCompanyName = desktopCompanyOut,
                        DesktopSeatDisplay = desktopSeatOut,
                        DesktopMaxDevices = desktopMaxOut,
                        SoftReauthRequired = false,
                        SoftReauthReason = string.Empty,
                        ActiveWorkspaceId = canPreserveWorkspace ? (existing.ActiveWorkspaceId ?? string.Empty).Trim() : string.Empty,
                        ActiveWorkspaceName = canPreserveWorkspace ? (existing.ActiveWorkspaceName ?? string.Empty).Trim() : string.Empty,
                        ActiveWorkspaceOwnerUsername = canPreserveWorkspace ? existing.Username : string.Empty
                    };

                    resultRec = nextRec;
                    PersistVaultLocked(resultRec, deleteLegacyFiles: true);
                    return true;
                }, throwOnMutexTimeout: true);
            }
            catch (TimeoutException)
            {
                success = false;
            }

            updatedRecord = resultRec;
            if (success && resultRec != null)
            {
                RaiseVaultChangedInProcess(resultRec);
            }

            return success;
        }

        /// <summary>
        /// Writes only the plain shadow file and leaves the encrypted vault untouched, though its
        /// generation still goes above both files. A signed-out shadow that is newer than the vault
        /// makes the next read overwrite the vault with a signed-out record. Unlike the other
        /// writers, it does not throw on lock timeout and raises no in-process event.
        /// </summary>
        public static SuiteSessionRecord WriteShadowAuthStateOnly(bool signedIn, string username, string serverUrl, string source)
        {
            return WithCrossProcessMutex(() =>
            {
                var oldVaultRecord = ReadVaultFileOnlyLocked();
                var oldShadowRecord = ReadShadowAuthStateLocked();
                long oldMaxGen = Math.Max(oldVaultRecord?.Generation ?? 0L, oldShadowRecord?.Generation ?? 0L);
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long newGen = Math.Max(nowMs, oldMaxGen + 1L);

                var shadowRec = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = newGen,
                    SignedIn = signedIn,
                    Username = signedIn ? (username ?? string.Empty).Trim() : string.Empty,
                    ServerUrl = SanitizeTrustedServerUrl(serverUrl),
                    Source = string.IsNullOrWhiteSpace(source) ? "discuss" : source.Trim().ToLowerInvariant(),
                    UpdatedUtcMs = nowMs
                };
                WriteShadowAuthStateFileLocked(shadowRec);
                // The trackers get the shadow's generation and signature, so LastWrittenGeneration
                // can run ahead of the vault's own generation.
                UpdateLastWrittenTrackers(newGen, shadowRec.ComputeContentSignature());
                return shadowRec;
            });
        }

        /// <summary>Updates only active workspace tracking inside the encrypted vault, preserving all credentials.</summary>
        public static void UpdateActiveWorkspace(string workspaceId, string workspaceName, string ownerUsername)
        {
            // The id is normalized first, so an invalid id clears the workspace, and a name is
            // stored only alongside a valid id.
            var cleanOwner = (ownerUsername ?? string.Empty).Trim();
            var cleanId = NormalizeCompanyHeaderValue(workspaceId) ?? string.Empty;
            var cleanName = string.IsNullOrEmpty(cleanId) ? string.Empty : (workspaceName ?? string.Empty).Trim();

            SuiteSessionRecord updated = null;
            WithCrossProcessMutex(() =>
            {
                var vaultOnly = ReadVaultFileOnlyLocked();
                var shadow = ReadShadowAuthStateLocked();
                // Does nothing when the vault is signed out, when a newer shadow records a sign-out
                // or when ownerUsername is not the vault's user; no event is raised in that case.
                // It reads the vault file directly, skipping migration and invariant checks, and on
                // lock timeout does nothing rather than throw.
                if (_vaultLockMissed || vaultOnly == null || !vaultOnly.SignedIn || string.IsNullOrWhiteSpace(vaultOnly.Username) ||
                    !string.Equals(vaultOnly.Username.Trim(), cleanOwner, StringComparison.OrdinalIgnoreCase) ||
                    (shadow != null && !shadow.SignedIn && shadow.Generation > vaultOnly.Generation))
                {
                    return false;
                }

                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var nextGeneration = Math.Max(nowMs, vaultOnly.Generation + 1);
                vaultOnly.Generation = nextGeneration;
                vaultOnly.UpdatedUtcMs = nowMs;

                vaultOnly.ActiveWorkspaceId = cleanId;
                vaultOnly.ActiveWorkspaceName = cleanName;
                // The owner is stored using the vault's own username, not the caller's spelling of
                // it.
                vaultOnly.ActiveWorkspaceOwnerUsername = string.IsNullOrEmpty(cleanId) ? string.Empty : vaultOnly.Username.Trim();

                // Leaves legacy files in place, unlike the sign-in and sign-out writers.
                PersistVaultLocked(vaultOnly, deleteLegacyFiles: false);
                updated = vaultOnly;
                return true;
            });

            if (updated != null)
            {
                RaiseVaultChangedInProcess(updated);
            }
        }

        /// <summary>Immediate read (no debounce).</summary>
        public static string GetActiveCompanyHeaderValue()
        {
            // Returns null on any exception, for a signed-out record, or when the stored workspace
            // belongs to a different user. Otherwise it returns the normalized id, such as
            // "personal" or "42". Each call goes through Read, so it takes the lock and may
            // trigger migration.
            try
            {
                var rec = Read();
                if (rec == null || !rec.SignedIn || string.IsNullOrWhiteSpace(rec.Username))
                {
                    return null;
                }

                var owner = (rec.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim();
                if (!string.Equals(owner, rec.Username.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return NormalizeCompanyHeaderValue(rec.ActiveWorkspaceId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Handler exceptions are swallowed. Because invoking a multicast delegate stops at the
        /// first handler that throws, any handlers after it are skipped.
        /// </summary>
        private static void RaiseVaultChangedInProcess(SuiteSessionRecord record)
        {
            try
            {
                VaultChangedInProcess?.Invoke(null, record);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Must run inside WithCrossProcessMutex. The vault is written before the shadow, so an
        /// interrupted write leaves the shadow older, and ReadOrMigrateLocked then keeps the vault.
        /// </summary>
        private static void PersistVaultLocked(SuiteSessionRecord rec, bool deleteLegacyFiles)
        {
            var json = SerializeRecord(rec);
            var plain = Encoding.UTF8.GetBytes(json);
            // CurrentUser scope ties the ciphertext to this Windows account, and the fixed entropy
            // must match when reading.
            var encrypted = ProtectedData.Protect(plain, VaultEntropy, DataProtectionScope.CurrentUser);
            WriteFileAtomic(VaultFilePath, encrypted);
            WriteShadowAuthStateFileLocked(rec);
            if (deleteLegacyFiles)
            {
                TryDeleteFile(LegacyLicenseFilePath);
                TryDeleteFile(LegacyDiscussSessionFilePath);
                TryDeleteFile(LegacyDiscussRefreshFilePath);
            }
            UpdateLastWrittenTrackers(rec.Generation, rec.ComputeContentSignature());
        }

        private static void WriteShadowAuthStateFileLocked(SuiteSessionRecord rec)
        {
            // The shadow is plain text; SerializeShadowAuthState writes no token fields into it.
            var json = SerializeShadowAuthState(rec);
            WriteFileAtomic(AuthStateShadowPath, Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Prefers the vault. A signed-out shadow with a higher generation overrides it, and that
        /// signed-out state is written back into the vault when the vault lock is held. Otherwise the vault is cleaned by
        /// SanitizeRecordInvariants and returned without being rewritten, so the cleanup runs again
        /// on every read. With no readable vault, the session is rebuilt from legacy files.
        /// </summary>
        private static SuiteSessionRecord ReadOrMigrateLocked()
        {
            var vault = ReadVaultFileOnlyLocked();
            var shadow = ReadShadowAuthStateLocked();
            if (vault != null)
            {
                // Only a signed-out shadow can override the vault; a newer signed-in shadow
                // carries no tokens and is ignored here.
                if (shadow != null && !shadow.SignedIn && shadow.Generation > vault.Generation)
                {
                    var pausedRec = new SuiteSessionRecord
                    {
                        Version = 2,
                        Generation = shadow.Generation,
                        SignedIn = false,
                        ServerUrl = SanitizeTrustedServerUrl(shadow.ServerUrl),
                        Source = shadow.Source,
                        UpdatedUtcMs = shadow.UpdatedUtcMs
                    };
                    if (!_vaultLockMissed)
                    {
                        PersistVaultLocked(pausedRec, deleteLegacyFiles: true);
                    }
                    return pausedRec;
                }
                SanitizeRecordInvariants(vault);
                return vault;
            }
            return ReadFromLegacyFilesLocked(shadow);
        }

        /// <summary>
        /// Builds a record from up to three legacy DPAPI files (session token, refresh token and
        /// desktop licence) plus the legacy settings file. When a shadow exists, it decides
        /// identity and URL. The result is persisted only when signed in, outside a test
        /// directory override and with the vault lock held.
        /// </summary>
        private static SuiteSessionRecord ReadFromLegacyFilesLocked(SuiteSessionRecord shadow)
        {
            var licPath = LegacyLicenseFilePath;
            var discussPath = LegacyDiscussSessionFilePath;
            var refreshPath = LegacyDiscussRefreshFilePath;

            if (shadow != null && !shadow.SignedIn)
            {
                // A signed-out shadow wins unless a legacy session or licence file was written
                // more than two seconds after it. A shadow without a timestamp counts as newer
                // than any file. Example: shadow at 10:00:00 and licence written at 10:00:01 keeps
                // the signed-out state and deletes the legacy files.
                var shadowTimeUtc = shadow.UpdatedUtcMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(shadow.UpdatedUtcMs).UtcDateTime.AddSeconds(2) : DateTime.MaxValue;
                var discussTime = File.Exists(discussPath) ? File.GetLastWriteTimeUtc(discussPath) : DateTime.MinValue;
                var licTime = File.Exists(licPath) ? File.GetLastWriteTimeUtc(licPath) : DateTime.MinValue;

                bool hasNewerLegacyFile = (discussTime > shadowTimeUtc) || (licTime > shadowTimeUtc);
                if (!hasNewerLegacyFile)
                {
                    TryDeleteFile(discussPath);
                    TryDeleteFile(refreshPath);
                    TryDeleteFile(licPath);
                    return new SuiteSessionRecord
                    {
                        Version = 2,
                        Generation = shadow.Generation,
                        SignedIn = false,
                        ServerUrl = SanitizeTrustedServerUrl(shadow.ServerUrl),
                        Source = shadow.Source,
                        UpdatedUtcMs = shadow.UpdatedUtcMs
                    };
                }
            }

            var discuss = LoadLegacyDpapiToken(discussPath);
            var refreshDpapi = LoadLegacyDpapiToken(refreshPath);
            var desktop = LoadLegacyDpapiToken(licPath);

            // These initial values are overwritten, because ReadLegacyDiscussSettingsHints resets
            // both outputs itself.
            string settingsServerUrl = DefaultServerUrl;
            string settingsSuppressedHash = string.Empty;
            ReadLegacyDiscussSettingsHints(out settingsServerUrl, out settingsSuppressedHash);

            var machineId = MachineFingerprintService.GetMachineId();
            // Each legacy file carries its own origin. Without one, the shadow URL and then the
            // settings URL are used, all sanitized to trusted authority form.
            var discussUrl = SanitizeTrustedServerUrl(discuss != null ? discuss.Item1 : (shadow != null ? shadow.ServerUrl : settingsServerUrl));
            var refreshUrl = SanitizeTrustedServerUrl(refreshDpapi != null ? refreshDpapi.Item1 : (shadow != null ? shadow.ServerUrl : settingsServerUrl));
            var desktopUrl = SanitizeTrustedServerUrl(desktop != null ? desktop.Item1 : (shadow != null ? shadow.ServerUrl : settingsServerUrl));

            var discussToken = discuss?.Item2 ?? string.Empty;
            var refreshToken = refreshDpapi?.Item2 ?? string.Empty;
            var desktopToken = desktop?.Item2 ?? string.Empty;

            // The session token counts only if ValidateSessionOrLicenseToken accepts it for this
            // URL and machine.
            bool discussLooksLikeJwt = !string.IsNullOrWhiteSpace(discussToken) &&
                                       ValidateSessionOrLicenseToken(discussToken, discussUrl, machineId);

            SuiteLicenseVerifyResult desktopVerify;
            // A licence whose SHA-256 hex matches the settings' suppressed hash is treated as
            // absent and is never verified.
            if (!string.IsNullOrWhiteSpace(desktopToken) &&
                !string.IsNullOrWhiteSpace(settingsSuppressedHash) &&
                string.Equals(ComputeSha256Hex(desktopToken), settingsSuppressedHash.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                desktopVerify = new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.None };
            }
            else if (!string.IsNullOrWhiteSpace(desktopToken))
            {
                desktopVerify = VerifySignedDesktopLicense(desktopToken, desktopUrl, machineId);
            }
            else
            {
                desktopVerify = new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.None };
            }

            bool desktopAuthorized = desktopVerify.IsAuthorized;

            var discussSubject = discussLooksLikeJwt ? TryExtractTokenSubject(discussToken) : string.Empty;
            var desktopSubject = desktopAuthorized ? TryExtractTokenSubject(desktopToken) : string.Empty;

            string sessionUsername = string.Empty;
            string sessionServerUrl = DefaultServerUrl;

            // A signed-in shadow fixes the identity, and any token whose subject or URL differs
            // from it is dropped.
            if (shadow != null && shadow.SignedIn && !string.IsNullOrWhiteSpace(shadow.Username))
            {
                sessionUsername = shadow.Username.Trim();
                sessionServerUrl = SanitizeTrustedServerUrl(shadow.ServerUrl);

                // Keep only credentials that match the shadow identity and URL
                if (discussLooksLikeJwt && (!string.Equals(discussSubject, sessionUsername, StringComparison.OrdinalIgnoreCase) || !string.Equals(discussUrl, sessionServerUrl, StringComparison.OrdinalIgnoreCase)))
                {
                    discussLooksLikeJwt = false;
                    discussToken = string.Empty;
                }
                if (desktopAuthorized && (!string.Equals(desktopSubject, sessionUsername, StringComparison.OrdinalIgnoreCase) || !string.Equals(desktopUrl, sessionServerUrl, StringComparison.OrdinalIgnoreCase)))
                {
                    desktopAuthorized = false;
                    desktopToken = string.Empty;
                }
            }

            // Without a shadow identity, the tokens decide. If the session token and licence name
            // different users, the file written more recently wins, and a tie goes to the session
            // token. Example: a licence file written after the session file keeps the licence and
            // drops the session.
            if (string.IsNullOrWhiteSpace(sessionUsername))
            {
                if (discussLooksLikeJwt && desktopAuthorized)
                {
                    if (!string.Equals(discussSubject, desktopSubject, StringComparison.OrdinalIgnoreCase))
                    {
                        var discussWrite = File.Exists(discussPath) ? File.GetLastWriteTimeUtc(discussPath) : DateTime.MinValue;
                        var licWrite = File.Exists(licPath) ? File.GetLastWriteTimeUtc(licPath) : DateTime.MinValue;

                        if (licWrite > discussWrite)
                        {
                            discussLooksLikeJwt = false;
                            discussToken = string.Empty;
                            sessionUsername = desktopSubject;
                            sessionServerUrl = desktopUrl;
                        }
                        else
                        {
                            desktopAuthorized = false;
                            desktopToken = string.Empty;
                            sessionUsername = discussSubject;
                            sessionServerUrl = discussUrl;
                        }
                    }
                    else
                    {
                        sessionUsername = discussSubject;
                        sessionServerUrl = discussUrl;
                    }
                }
                else if (discussLooksLikeJwt)
                {
                    sessionUsername = discussSubject;
                    sessionServerUrl = discussUrl;
                }
                else if (desktopAuthorized)
                {
                    sessionUsername = desktopSubject;
                    sessionServerUrl = desktopUrl;
                }
            }

            // The session token and licence must also share a URL; on conflict the licence is
            // dropped.
            if (discussLooksLikeJwt && desktopAuthorized && !string.Equals(discussUrl, desktopUrl, StringComparison.OrdinalIgnoreCase))
            {
                desktopAuthorized = false;
                desktopToken = string.Empty;
            }

            // A valid refresh token can supply the identity when nothing else did. It is dropped
            // if it disagrees with the chosen user or URL, and invalid ones are always dropped.
            if (!string.IsNullOrWhiteSpace(refreshToken) && ValidateRefreshToken(refreshToken))
            {
                var refreshSubject = TryExtractTokenSubject(refreshToken);
                if (string.IsNullOrWhiteSpace(sessionUsername))
                {
                    sessionUsername = refreshSubject;
                    sessionServerUrl = refreshUrl;
                }
                else if (!string.Equals(refreshSubject, sessionUsername, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(refreshUrl, sessionServerUrl, StringComparison.OrdinalIgnoreCase))
                {
                    refreshToken = string.Empty;
                }
            }
            else
            {
                refreshToken = string.Empty;
            }

            // A refresh token alone yields a signed-out record that still keeps its username and
            // URL (see Username and ServerUrl below).
            bool signedIn = !string.IsNullOrWhiteSpace(sessionUsername) && (discussLooksLikeJwt || desktopAuthorized);

            string effectiveRole = string.Empty;
            string effectivePlan = "free";
            int effectiveUser = 0;

            // Claims fill blanks in order: session token, then licence, then the refresh token
            // only when signed out. ExtractBasicClaims never overwrites a set value, so earlier
            // sources win, except that a "free" plan can still be raised by a later token.
            if (discussLooksLikeJwt)
            {
                ExtractBasicClaims(discussToken, ref sessionUsername, ref effectiveRole, ref effectivePlan, ref effectiveUser);
            }
            if (desktopAuthorized)
            {
                ExtractBasicClaims(desktopToken, ref sessionUsername, ref effectiveRole, ref effectivePlan, ref effectiveUser);
            }
            if (!signedIn && !string.IsNullOrWhiteSpace(refreshToken))
            {
                ExtractBasicClaims(refreshToken, ref sessionUsername, ref effectiveRole, ref effectivePlan, ref effectiveUser);
            }

            // Generation and timestamp come from the shadow when it has them, else from the
            // current time. Chat translation stays off, with its tier set to the plan.
            var migrated = new SuiteSessionRecord
            {
                Version = 2,
                Generation = shadow != null && shadow.Generation > 0 ? shadow.Generation : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SignedIn = signedIn,
                ServerUrl = SanitizeTrustedServerUrl(signedIn || !string.IsNullOrWhiteSpace(refreshToken) ? sessionServerUrl : (shadow != null ? shadow.ServerUrl : settingsServerUrl)),
                Source = shadow != null && !string.IsNullOrWhiteSpace(shadow.Source) ? shadow.Source : "migrated",
                UpdatedUtcMs = shadow != null && shadow.UpdatedUtcMs > 0 ? shadow.UpdatedUtcMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Username = signedIn || !string.IsNullOrWhiteSpace(refreshToken) ? sessionUsername : string.Empty,
                UserId = effectiveUser,
                Role = effectiveRole,
                PlanTier = effectivePlan,
                ChatTranslationTier = effectivePlan,
                AccessToken = discussLooksLikeJwt ? discussToken : string.Empty,
                RefreshToken = refreshToken,
                DesktopLicenseToken = desktopAuthorized ? desktopToken : string.Empty,
                DesktopSeatStatus = desktopAuthorized ? "active" : (signedIn ? "unactivated" : string.Empty),
                DesktopSeatMessage = desktopAuthorized ? "Authorized active server license." : (signedIn ? "No active EVTAREL Scheduler desktop seat on this PC." : string.Empty),
                DesktopCompanyName = desktopAuthorized && desktopVerify.Claims != null ? desktopVerify.Claims.CompanyName : string.Empty
            };
            if (_testDirOverride == null && signedIn && !_vaultLockMissed)
            {
                // Only a signed-in result is saved, and a failed save is ignored so the read still
                // returns the record. A signed-out result leaves the legacy files for the next
                // read to examine again.
                try { PersistVaultLocked(migrated, deleteLegacyFiles: true); } catch { }
            }
            return migrated;
        }

        /// <summary>
        /// Mutates the record in place. Signed-out records lose all tokens and the workspace, and
        /// also their identity unless soft reauth is pending. Signed-in records keep only tokens
        /// that validate and name the same user, and become signed out once every token is gone.
        /// </summary>
        private static void SanitizeRecordInvariants(SuiteSessionRecord rec)
        {
            if (rec == null) return;

            rec.ServerUrl = SanitizeTrustedServerUrl(rec.ServerUrl);
            rec.Username = (rec.Username ?? string.Empty).Trim();

            if (!rec.SignedIn)
            {
                rec.AccessToken = string.Empty;
                rec.RefreshToken = string.Empty;
                rec.DesktopLicenseToken = string.Empty;
                rec.ActiveWorkspaceId = string.Empty;
                rec.ActiveWorkspaceName = string.Empty;
                rec.ActiveWorkspaceOwnerUsername = string.Empty;
                if (!rec.SoftReauthRequired)
                {
                    rec.Username = string.Empty;
                    rec.Role = string.Empty;
                    rec.UserId = 0;
                    rec.PlanTier = "free";
                    rec.ChatTranslationAllowed = false;
                    rec.ChatTranslationTier = "free";
                }
                return;
            }

            // The workspace is kept only when its owner equals the current username.
            if (string.IsNullOrWhiteSpace(rec.Username) ||
                !string.Equals((rec.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim(), rec.Username, StringComparison.OrdinalIgnoreCase))
            {
                rec.ActiveWorkspaceId = string.Empty;
                rec.ActiveWorkspaceName = string.Empty;
                rec.ActiveWorkspaceOwnerUsername = string.Empty;
            }

            var machineId = MachineFingerprintService.GetMachineId();

            // An access token that fails validation is dropped. One that passes can fill an empty
            // username, and is dropped if it names another user.
            if (!string.IsNullOrWhiteSpace(rec.AccessToken))
            {
                if (!ValidateSessionOrLicenseToken(rec.AccessToken, rec.ServerUrl, machineId))
                {
                    rec.AccessToken = string.Empty;
                }
                else
                {
                    var atUser = TryExtractTokenSubject(rec.AccessToken);
                    if (string.IsNullOrWhiteSpace(rec.Username))
                    {
                        rec.Username = atUser;
                    }
                    else if (!string.IsNullOrWhiteSpace(atUser) && !string.Equals(atUser, rec.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        rec.AccessToken = string.Empty;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(rec.DesktopLicenseToken))
            {
                var verify = VerifySignedDesktopLicense(rec.DesktopLicenseToken, rec.ServerUrl, machineId);
                var dlUser = TryExtractTokenSubject(rec.DesktopLicenseToken);
                if (!verify.IsAuthorized ||
                    (!string.IsNullOrWhiteSpace(rec.Username) && !string.IsNullOrWhiteSpace(dlUser) &&
                     !string.Equals(dlUser, rec.Username, StringComparison.OrdinalIgnoreCase)))
                {
                    rec.DesktopLicenseToken = string.Empty;
                    // Only expiry and machine mismatch rewrite the seat status and message. Other
                    // failures, such as a bad signature or a user mismatch, drop the licence but
                    // leave the stored status as it was.
                    if (verify.Status == SuiteLicenseVerifyStatus.ExpiredLicense || verify.Status == SuiteLicenseVerifyStatus.ExpiredLease)
                    {
                        rec.DesktopSeatStatus = "expired";
                        rec.DesktopSeatMessage = verify.Message;
                    }
                    else if (verify.Status == SuiteLicenseVerifyStatus.MachineMismatch)
                    {
                        rec.DesktopSeatStatus = "unactivated";
                        rec.DesktopSeatMessage = verify.Message;
                    }
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(rec.Username) && verify.Claims != null)
                    {
                        rec.Username = verify.Claims.Username;
                    }
                    if (string.IsNullOrWhiteSpace(rec.DesktopSeatStatus))
                    {
                        rec.DesktopSeatStatus = "active";
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(rec.RefreshToken))
            {
                var rtUser = TryExtractTokenSubject(rec.RefreshToken);
                if (!ValidateRefreshToken(rec.RefreshToken) ||
                    (!string.IsNullOrWhiteSpace(rec.Username) && !string.IsNullOrWhiteSpace(rtUser) &&
                     !string.Equals(rtUser, rec.Username, StringComparison.OrdinalIgnoreCase)))
                {
                    rec.RefreshToken = string.Empty;
                }
            }

            // SignedIn turns false only when all three tokens are empty, so a surviving refresh
            // token alone keeps the record signed in.
            if (string.IsNullOrWhiteSpace(rec.AccessToken) && string.IsNullOrWhiteSpace(rec.DesktopLicenseToken) && string.IsNullOrWhiteSpace(rec.RefreshToken))
            {
                rec.SignedIn = false;
            }
        }

        /// <summary>
        /// Reads and decrypts the vault, making up to four attempts. After an IO or access error it
        /// waits 25, 50 and then 75 ms, for example while another process is replacing the file. A
        /// missing, empty, undecryptable or unparsable file gives null, and so does a fourth
        /// failure in a row.
        /// </summary>
        private static SuiteSessionRecord ReadVaultFileOnlyLocked()
        {
            var path = VaultFilePath;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    byte[] encrypted;
                    // The share flags let this read proceed while another handle writes, replaces
                    // or deletes the file.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var ms = new MemoryStream())
                    {
                        fs.CopyTo(ms);
                        encrypted = ms.ToArray();
                    }
                    if (encrypted.Length == 0) return null;
                    var plain = ProtectedData.Unprotect(encrypted, VaultEntropy, DataProtectionScope.CurrentUser);
                    var json = Encoding.UTF8.GetString(plain);
                    if (string.IsNullOrWhiteSpace(json)) return null;
                    return DeserializeRecord(json);
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(25 * (attempt + 1));
                    continue;
                }
                catch (UnauthorizedAccessException) when (attempt < 3)
                {
                    Thread.Sleep(25 * (attempt + 1));
                    continue;
                }
                catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Same retry pattern as the vault reader, with waits of 20, 40 and 60 ms. The shadow lacks
        /// token fields, so DeserializeRecord leaves those empty and the plan at "free".
        /// </summary>
        private static SuiteSessionRecord ReadShadowAuthStateLocked()
        {
            var path = AuthStateShadowPath;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    string json;
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        json = sr.ReadToEnd();
                    }
                    if (string.IsNullOrWhiteSpace(json)) return null;
                    return DeserializeRecord(json);
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(20 * (attempt + 1));
                    continue;
                }
                catch (UnauthorizedAccessException) when (attempt < 3)
                {
                    Thread.Sleep(20 * (attempt + 1));
                    continue;
                }
                catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Legacy files hold DPAPI-protected text with no extra entropy, either "origin|token" or a
        /// bare token. Any failure gives null.
        /// </summary>
        private static Tuple<string, string> LoadLegacyDpapiToken(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var encrypted = File.ReadAllBytes(path);
                var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var raw = Encoding.UTF8.GetString(plain);
                var separated = raw.IndexOf('|');
                // A "|" at index 0 does not count as a separator, so the whole text, bar included,
                // becomes the token.
                if (separated > 0)
                {
                    // The origin passes through RestoreSavedOrigin and must be trusted, or the
                    // whole file is ignored. A bare token is assigned DefaultServerUrl.
                    string origin = RestoreSavedOrigin(raw.Substring(0, separated));
                    if (!IsTrustedEvtarelOrigin(origin))
                    {
                        return null;
                    }
                    return Tuple.Create(origin, raw.Substring(separated + 1).Trim());
                }
                return Tuple.Create(DefaultServerUrl, raw.Trim());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads ServerUrl and SuppressedSharedLicenseHash from the legacy settings JSON, matching
        /// keys without regard to case. Any failure leaves the defaults set on entry.
        /// </summary>
        private static void ReadLegacyDiscussSettingsHints(out string serverUrl, out string suppressedHash)
        {
            serverUrl = DefaultServerUrl;
            suppressedHash = string.Empty;
            try
            {
                var settingsPath = Path.Combine(SharedAuthDir, LegacyDiscussSettingsFileName);
                if (!File.Exists(settingsPath)) return;
                var json = File.ReadAllText(settingsPath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json)) return;
                var settings = DeserializeRawDict(json);
                if (settings == null) return;
                var rawUrl = GetDictString(settings, "ServerUrl");
                if (!string.IsNullOrWhiteSpace(rawUrl))
                    serverUrl = SanitizeTrustedServerUrl(RestoreSavedOrigin(rawUrl));
                suppressedHash = GetDictString(settings, "SuppressedSharedLicenseHash");
            }
            catch { }
        }

        /// <summary>
        /// The cache entropy includes the machine id, so a cache file copied from another machine
        /// fails to decrypt. A null id falls back to a fixed word.
        /// </summary>
        private static byte[] GetPublicKeyCacheEntropy()
        {
            string machineId = MachineFingerprintService.GetMachineId() ?? "default";
            return Encoding.UTF8.GetBytes("EVTAREL_RSA_PublicKey_Cache_v2::" + machineId);
        }

        /// <summary>
        /// A key that fails to parse or is under 2048 bits adds nothing, so the set can hold fewer
        /// than two fingerprints.
        /// </summary>
        private static HashSet<string> BuildPinnedKeyFingerprints()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (TryComputeRsaKeyFingerprint(ServerPublicKeyXml, out var currentFp))
            {
                set.Add(currentFp);
            }
            if (TryComputeRsaKeyFingerprint(PreviousServerPublicKeyXml, out var previousFp))
            {
                set.Add(previousFp);
            }
            return set;
        }

        /// <summary>
        /// Compares a hash of the parsed modulus and exponent, so XML whitespace, element order and
        /// extra elements do not affect the result.
        /// </summary>
        public static bool IsPinnedServerKeyXml(string keyXml)
        {
            return TryComputeRsaKeyFingerprint(keyXml, out var fp) && PinnedServerKeyFingerprints.Contains(fp);
        }

        /// <summary>
        /// Caches a key only if it is already pinned, encrypts it with the machine-bound entropy,
        /// and removes the older plaintext cache. All errors are swallowed.
        /// </summary>
        public static void SaveCachedPublicKeyXml(string publicKeyXml)
        {
            if (string.IsNullOrWhiteSpace(publicKeyXml)) return;
            try
            {
                var xml = publicKeyXml.Trim();
                if (!IsPinnedServerKeyXml(xml)) return;

                var plain = Encoding.UTF8.GetBytes(xml);
                var encrypted = ProtectedData.Protect(plain, GetPublicKeyCacheEntropy(), DataProtectionScope.CurrentUser);
                WriteFileAtomic(CachedPublicKeyFilePath, encrypted);
                TryDeleteFile(Path.Combine(SharedAuthDir, LegacyPlaintextPublicKeyFileName));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Always deletes the plaintext cache first. A cached key that no longer matches a pinned
        /// fingerprint is deleted and null is returned; any error also gives null.
        /// </summary>
        public static string LoadCachedPublicKeyXml()
        {
            try
            {
                TryDeleteFile(Path.Combine(SharedAuthDir, LegacyPlaintextPublicKeyFileName));

                var path = CachedPublicKeyFilePath;
                if (!File.Exists(path)) return null;

                var encrypted = File.ReadAllBytes(path);
                var plain = ProtectedData.Unprotect(encrypted, GetPublicKeyCacheEntropy(), DataProtectionScope.CurrentUser);
                var keyXml = Encoding.UTF8.GetString(plain).Trim();

                if (IsPinnedServerKeyXml(keyXml))
                {
                    return keyXml;
                }

                TryDeleteFile(path);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Order: current key, cached key, previous key, then extras that pass
        /// IsPinnedServerKeyXml. Duplicates are removed by exact ordinal text, and extras are
        /// trimmed before comparison.
        /// </summary>
        public static List<string> GetCandidatePublicKeys(string serverUrl = null, IEnumerable<string> extraPinnedKeys = null)
        {
            var keys = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            if (!string.IsNullOrEmpty(ServerPublicKeyXml) && seen.Add(ServerPublicKeyXml))
            {
                keys.Add(ServerPublicKeyXml);
            }

            var cachedKey = LoadCachedPublicKeyXml();
            if (!string.IsNullOrEmpty(cachedKey) && seen.Add(cachedKey))
            {
                keys.Add(cachedKey);
            }

            if (!string.IsNullOrEmpty(PreviousServerPublicKeyXml) && seen.Add(PreviousServerPublicKeyXml))
            {
                keys.Add(PreviousServerPublicKeyXml);
            }

            if (extraPinnedKeys != null)
            {
                foreach (var extra in extraPinnedKeys)
                {
                    if (!string.IsNullOrWhiteSpace(extra) && IsPinnedServerKeyXml(extra) && seen.Add(extra.Trim()))
                    {
                        keys.Add(extra.Trim());
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Verifies a "payload.signature" licence token. The signature is checked first, then the
        /// payload is parsed, then the machine id must match, then the expiry claims must be sane,
        /// then expiry, lease and grace are compared with UTC now. Any exception becomes Corrupted
        /// with the exception message.
        /// </summary>
        public static SuiteLicenseVerifyResult VerifySignedDesktopLicense(string token, string serverUrl, string expectedMachineId, IEnumerable<string> extraPinnedKeys = null)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.None, Message = "No license token found." };
            }

            try
            {
                var parts = token.Trim().Split('.');
                // Exactly two base64url segments, each at least 8 characters, are required; a
                // three-part JWT is rejected as malformed.
                if (parts.Length != 2 || parts[0].Length < 8 || parts[1].Length < 8)
                {
                    return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.Corrupted, Message = "Malformed license token format." };
                }

                var payloadBytes = DecodeBase64Url(parts[0]);
                var sigBytes = DecodeBase64Url(parts[1]);

                // DecodeBase64Url returns an empty array on bad input, so invalid base64 ends up
                // here as Corrupted.
                if (payloadBytes.Length == 0 || sigBytes.Length == 0)
                {
                    return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.Corrupted, Message = "Corrupted license token encoding." };
                }

                var candidateKeys = GetCandidatePublicKeys(serverUrl, extraPinnedKeys);
                // The signature covers the decoded payload bytes, not the base64 text.
                bool isSigValid = VerifyRsaSignatureWithKeys(payloadBytes, sigBytes, candidateKeys);

                if (!isSigValid)
                {
                    return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.InvalidSignature, Message = "License token cryptographic signature is invalid or has been tampered with." };
                }

                var payloadText = Encoding.UTF8.GetString(payloadBytes);
                var dict = DeserializeRawDict(payloadText);
                if (dict == null)
                {
                    return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.Corrupted, Message = "Failed to parse license payload." };
                }

                // Claims accept several key names. Username comes from u, username or sub; role
                // from role or r; type from type, plan_tier or tier; company from company_name or
                // company. Missing numbers read as 0.
                var claims = new SuiteLicenseClaims
                {
                    LicId = GetDictInt(dict, "lic_id"),
                    Username = FirstNonEmpty(GetDictString(dict, "u"), GetDictString(dict, "username"), GetDictString(dict, "sub")),
                    Role = FirstNonEmpty(GetDictString(dict, "role"), GetDictString(dict, "r")),
                    MachineId = GetDictString(dict, "mid"),
                    LicenseType = FirstNonEmpty(GetDictString(dict, "type"), GetDictString(dict, "plan_tier"), GetDictString(dict, "tier")),
                    CompanyName = FirstNonEmpty(GetDictString(dict, "company_name"), GetDictString(dict, "company")),
                    IssuedAtUnix = GetDictLong(dict, "iat"),
                    ExpiresAtUnix = GetDictLong(dict, "exp"),
                    LeaseExpiresAtUnix = GetDictLong(dict, "lease_exp"),
                    GraceDays = GetDictInt(dict, "grace_days")
                };

                // The grace period defaults to 14 days when absent, zero or negative.
                if (claims.GraceDays <= 0) claims.GraceDays = 14;

                // A signed licence without a machine id is treated as belonging to another
                // computer.
                if (string.IsNullOrWhiteSpace(claims.MachineId))
                {
                    return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.MachineMismatch, Claims = claims, Message = "This license is registered to a different computer." };
                }

                // Both sides are trimmed and compared ignoring case; a null expected id compares
                // as empty and never matches.
                if (!string.Equals(claims.MachineId.Trim(), (expectedMachineId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.MachineMismatch, Claims = claims, Message = "This license is registered to a different computer." };
                }

                // Example: exp 0 with lease_exp 0 is Corrupted, while exp 0 with a positive
                // lease_exp means there is no hard expiry and only the lease applies.
                if (claims.ExpiresAtUnix < 0 || claims.LeaseExpiresAtUnix < 0 || (claims.ExpiresAtUnix == 0 && claims.LeaseExpiresAtUnix == 0))
                {
                    return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.Corrupted, Claims = claims, Message = "License token is missing valid expiration claims." };
                }

                var now = DateTime.UtcNow;

                // The hard expiry is checked before the lease, so an expired licence reports
                // ExpiredLicense even while its lease is still current.
                if (claims.ExpiresAtUnix > 0 && now > claims.ExpirationDateUtc!.Value)
                {
                    return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.ExpiredLicense, Claims = claims, Message = $"License expired on {claims.ExpirationDateUtc.Value.ToLocalTime():yyyy-MM-dd}. Contact administrator for renewal." };
                }

                // A lease that has ended but is still within GracePeriodEndDateUtc gives
                // GracePeriod; past that point it gives ExpiredLease. Without a lease, the licence
                // is Valid until exp.
                if (claims.LeaseExpiresAtUnix > 0)
                {
                    if (now <= claims.LeaseExpirationDateUtc)
                    {
                        return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.Valid, Claims = claims, Message = "Authorized active server license." };
                    }
                    else if (now <= claims.GracePeriodEndDateUtc)
                    {
                        return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.GracePeriod, Claims = claims, Message = $"License lease requires online check-in ({claims.RemainingDays:F0} grace days remaining)." };
                    }
                    else
                    {
                        return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.ExpiredLease, Claims = claims, Message = "Offline lease has expired. An online connection is required to refresh your authorization." };
                    }
                }

                return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.Valid, Claims = claims, Message = "Authorized active server license." };
            }
            catch (Exception ex)
            {
                return new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.Corrupted, Message = "Verification error: " + ex.Message };
            }
        }

        /// <summary>
        /// A two-part token whose payload contains "mid" is treated as a desktop licence and fully
        /// verified. For any other token the result depends only on the decoded payload: a positive
        /// exp that has not passed, and a non-empty u, sub or username.
        /// </summary>
        public static bool ValidateSessionOrLicenseToken(string token, string serverUrl, string expectedMachineId)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            try
            {
                var parts = token.Trim().Split('.');
                if (parts.Length < 2) return false;

                if (!TryExtractPayloadJson(parts, out var json))
                {
                    return false;
                }
                var dict = DeserializeRawDict(json);
                if (dict == null) return false;

                if (parts.Length == 2 && dict.ContainsKey("mid"))
                {
                    return VerifySignedDesktopLicense(token, serverUrl, expectedMachineId).IsAuthorized;
                }

                long exp = GetDictLong(dict, "exp");
                // exp is in Unix seconds. Here a token is still valid in the second equal to exp,
                // whereas ValidateRefreshToken treats that second as expired.
                if (exp <= 0L || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp)
                {
                    return false;
                }

                var sub = FirstNonEmpty(GetDictString(dict, "u"), GetDictString(dict, "sub"), GetDictString(dict, "username"));
                return !string.IsNullOrWhiteSpace(sub);
            }
            catch { return false; }
        }

        /// <summary>
        /// typ must be exactly "refresh", compared case-sensitively, and exp must be later than
        /// now; a subject must also be present.
        /// </summary>
        public static bool ValidateRefreshToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            try
            {
                var parts = token.Trim().Split('.');
                if (parts.Length < 2) return false;

                if (!TryExtractPayloadJson(parts, out var json))
                {
                    return false;
                }
                var dict = DeserializeRawDict(json);
                if (dict == null) return false;

                var typ = GetDictString(dict, "typ");
                if (!string.Equals(typ, "refresh", StringComparison.Ordinal)) return false;

                long exp = GetDictLong(dict, "exp");
                if (exp <= 0L || DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp)
                {
                    return false;
                }

                var sub = FirstNonEmpty(GetDictString(dict, "u"), GetDictString(dict, "sub"), GetDictString(dict, "username"));
                return !string.IsNullOrWhiteSpace(sub);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads u, then username, then sub without any validation, returning empty on any failure.
        /// This order differs from the validators, which try sub before username.
        /// </summary>
        public static string TryExtractTokenSubject(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return string.Empty;
            try
            {
                var parts = token.Trim().Split('.');
                if (parts.Length < 2) return string.Empty;

                if (!TryExtractPayloadJson(parts, out var json))
                {
                    return string.Empty;
                }
                var dict = DeserializeRawDict(json);
                if (dict == null) return string.Empty;

                return FirstNonEmpty(GetDictString(dict, "u"), GetDictString(dict, "username"), GetDictString(dict, "sub"));
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Fills only missing values: username, role and user id when empty or not positive, and
        /// the plan when empty or "free", taken from plan_tier, tier and then type, lowercased.
        /// Values already set are never overwritten, so callers control precedence through call
        /// order.
        /// </summary>
        public static void ExtractBasicClaims(string token, ref string username, ref string role, ref string planTier, ref int userId)
        {
            if (string.IsNullOrWhiteSpace(token)) return;
            try
            {
                var parts = token.Trim().Split('.');
                if (parts.Length < 2) return;

                if (!TryExtractPayloadJson(parts, out var json))
                {
                    return;
                }

                var dict = DeserializeRawDict(json);
                if (dict == null) return;

                if (string.IsNullOrWhiteSpace(username))
                {
                    username = FirstNonEmpty(GetDictString(dict, "u"), GetDictString(dict, "username"), GetDictString(dict, "sub"));
                }

                if (string.IsNullOrWhiteSpace(role))
                {
                    role = FirstNonEmpty(GetDictString(dict, "role"), GetDictString(dict, "r"));
                }

                if (userId <= 0)
                {
                    int uid = GetDictInt(dict, "uid");
                    if (uid > 0) userId = uid;
                }

                if (string.IsNullOrWhiteSpace(planTier) || string.Equals(planTier, "free", StringComparison.OrdinalIgnoreCase))
                {
                    var tier = FirstNonEmpty(GetDictString(dict, "plan_tier"), GetDictString(dict, "tier"), GetDictString(dict, "type"));
                    if (!string.IsNullOrWhiteSpace(tier))
                    {
                        planTier = tier.Trim().ToLowerInvariant();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries keys in order and returns true on the first one that verifies with PKCS#1 v1.5
        /// over SHA-256. Unparsable keys, keys under 2048 bits and exceptions simply move on to the
        /// next key.
        /// </summary>
        private static bool VerifyRsaSignatureWithKeys(byte[] payloadBytes, byte[] sigBytes, IEnumerable<string> keyXmls)
        {
            foreach (var keyXml in keyXmls)
            {
                if (TryParseRsaParametersFromXml(keyXml, out var paramsValue))
                {
                    try
                    {
                        using (var rsa = RSA.Create())
                        {
                            rsa.ImportParameters(paramsValue);
                            if (rsa.KeySize < 2048) continue;
                            if (rsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                            {
                                return true;
                            }
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Parses RSAKeyValue-style XML with DTDs prohibited, no resolver, and a limit of 8192
        /// characters. Only Modulus and Exponent are read, and the last occurrence of each wins, so
        /// private-key XML still yields only public parts. A round trip through RSA rejects keys
        /// under 2048 bits.
        /// </summary>
        public static bool TryParseRsaParametersFromXml(string keyXml, out RSAParameters parameters)
        {
            parameters = default;
            if (string.IsNullOrWhiteSpace(keyXml)) return false;
            if (keyXml.Length > 8192) return false;

            try
            {
                var readerSettings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 8192
                };

                using (var stringReader = new StringReader(keyXml.Trim()))
                using (var xmlReader = System.Xml.XmlReader.Create(stringReader, readerSettings))
                {
                    string modulusBase64 = null;
                    string exponentBase64 = null;
                    bool advance = true;

                    // ReadElementContentAsString already moves past the element, so the next pass
                    // skips Read() and only tests EOF; calling Read() there would skip the
                    // following node.
                    while (advance ? xmlReader.Read() : !xmlReader.EOF)
                    {
                        advance = true;
                        if (xmlReader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (xmlReader.Name == "Modulus")
                            {
                                modulusBase64 = xmlReader.ReadElementContentAsString();
                                advance = false;
                            }
                            else if (xmlReader.Name == "Exponent")
                            {
                                exponentBase64 = xmlReader.ReadElementContentAsString();
                                advance = false;
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(modulusBase64) || string.IsNullOrWhiteSpace(exponentBase64))
                    {
                        return false;
                    }

                    // Bad base64 throws and is caught below as false.
                    byte[] modBytes = Convert.FromBase64String(modulusBase64.Trim());
                    byte[] expBytes = Convert.FromBase64String(exponentBase64.Trim());

                    parameters = new RSAParameters
                    {
                        Modulus = modBytes,
                        Exponent = expBytes
                    };

                    using (var rsa = RSA.Create())
                    {
                        rsa.ImportParameters(parameters);
                        if (rsa.KeySize < 2048) return false;
                        // Exporting without private parameters returns the public modulus and
                        // exponent, which the fingerprint hashes.
                        parameters = rsa.ExportParameters(false);
                        return parameters.Modulus != null && parameters.Exponent != null;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The fingerprint is lowercase hex SHA-256 over the modulus bytes, one "|" byte, and the
        /// exponent bytes; the separator keeps different splits of the same bytes apart.
        /// </summary>
        private static bool TryComputeRsaKeyFingerprint(string keyXml, out string fingerprintHex)
        {
            fingerprintHex = string.Empty;
            if (!TryParseRsaParametersFromXml(keyXml, out var parameters)) return false;

            using (var ms = new MemoryStream(parameters.Modulus.Length + parameters.Exponent.Length + 1))
            {
                using (var sha256 = SHA256.Create())
                {
                    ms.Write(parameters.Modulus, 0, parameters.Modulus.Length);
                    ms.WriteByte(0x7c); // '|'
                    ms.Write(parameters.Exponent, 0, parameters.Exponent.Length);
                    var hash = sha256.ComputeHash(ms.ToArray());
                    fingerprintHex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                    return true;
                }
            }
        }

        /// <summary>
        /// Handles two token shapes. For "payload.signature" the first segment is the payload. For
        /// a three-part JWT the first segment is a header with no u, sub or username, so the second
        /// segment is decoded instead. A result that does not start with "{" gives false.
        /// </summary>
        private static bool TryExtractPayloadJson(string[] parts, out string json)
        {
            json = string.Empty;
            if (parts == null || parts.Length < 2)
            {
                return false;
            }

            json = Encoding.UTF8.GetString(DecodeBase64Url(parts[0]));
            // The fallback applies only with three or more parts. A two-part token keeps its first
            // segment even when that segment names no subject.
            if (!json.TrimStart().StartsWith("{", StringComparison.Ordinal) || (!json.Contains("\"u\"") && !json.Contains("\"sub\"") && !json.Contains("\"username\"")))
            {
                if (parts.Length >= 3)
                {
                    json = Encoding.UTF8.GetString(DecodeBase64Url(parts[1]));
                }
            }

            return !string.IsNullOrWhiteSpace(json) && json.TrimStart().StartsWith("{", StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns base64url into standard base64 and restores padding: a length that is 2 modulo 4
        /// gets "==" and one that is 3 modulo 4 gets "=". Example: "abc" becomes "abc=". A length
        /// of 1 modulo 4 is invalid and, like any other error, gives an empty array.
        /// </summary>
        private static byte[] DecodeBase64Url(string segment)
        {
            try
            {
                var padded = (segment ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
                switch (padded.Length % 4)
                {
                    case 2: padded += "=="; break;
                    case 3: padded += "="; break;
                }
                return Convert.FromBase64String(padded);
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Writes to a uniquely named temporary file beside the target, then swaps it in with
        /// File.Replace, or File.Move when no target exists, so readers see either the old file or
        /// the new one. After an IO error it retries with waits of 25, 50 and 75 ms, and the fourth
        /// failure propagates.
        /// </summary>
        public static void WriteFileAtomic(string path, byte[] bytes)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Eight hex characters of a GUID keep concurrent writers from sharing a temporary
            // file.
            var tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, bytes);
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            File.Replace(tmp, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
                        }
                        else
                        {
                            File.Move(tmp, path);
                        }
                        return;
                    }
                    catch (IOException) when (attempt < 3)
                    {
                        Thread.Sleep(25 * (attempt + 1));
                    }
                }
            }
            finally
            {
                // Runs whether or not the swap succeeded. After a successful swap the temporary
                // file is already gone, so the delete finds nothing.
                TryDeleteFile(tmp);
            }
        }

        /// <summary>
        /// Best effort: up to three tries, waiting 20 and then 40 ms after IO errors. Any other
        /// error, or a third failure, is ignored, and a missing file is not an error.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    break;
                }
                catch (IOException) when (attempt < 2)
                {
                    Thread.Sleep(20 * (attempt + 1));
                }
                catch { break; }
            }
        }

        /// <summary>
        /// A compare-and-swap loop raises the generation to the new value but never lowers it,
        /// retrying when another thread changed the value between read and swap. The signature is
        /// always overwritten, even for an older generation.
        /// </summary>
        private static void UpdateLastWrittenTrackers(long generation, string contentSig)
        {
            long currentMax;
            do
            {
                currentMax = Interlocked.Read(ref _lastWrittenGeneration);
                if (generation < currentMax) break;
            } while (Interlocked.CompareExchange(ref _lastWrittenGeneration, generation, currentMax) != currentMax);

            _lastWrittenContentSignature = contentSig ?? string.Empty;
        }

        /// <summary>
        /// Takes _ioLock, then the named session mutex with a five-second wait. Under a test
        /// directory override the mutex is skipped entirely. If the mutex cannot be created, or the
        /// wait times out without throwOnMutexTimeout, the action still runs, holding only _ioLock.
        /// </summary>
        private static T WithCrossProcessMutex<T>(Func<T> action, bool throwOnMutexTimeout = false)
        {
            lock (_ioLock)
            {
                if (_testDirOverride != null)
                {
                    return action();
                }

                Mutex mutex = null;
                bool acquired = false;
                try
                {
                    mutex = new Mutex(false, VaultMutexName);
                    try
                    {
                        acquired = mutex.WaitOne(5000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex, left by a process that exited while holding it, is
                        // still owned by this thread after the exception, so it counts as
                        // acquired.
                        acquired = true;
                    }
                }
                catch { }

                try
                {
                    // The timeout throws only when a mutex object exists; if creating it failed,
                    // the action runs anyway.
                    if (mutex != null && !acquired && throwOnMutexTimeout)
                    {
                        throw new TimeoutException("Timed out waiting for the EVTAREL suite credential vault lock.");
                    }
                    _vaultLockMissed = mutex != null && !acquired;
                    return action();
                }
                finally
                {
                    _vaultLockMissed = false;
                    if (mutex != null)
                    {
                        // Release only when owned, because releasing a mutex this thread does not
                        // own throws.
                        if (acquired)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                        try { mutex.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Uses snake_case keys that match what DeserializeRecord reads. Null strings are written
        /// as empty, except URL and tiers, which fall back to DefaultServerUrl and "free".
        /// </summary>
        private static Dictionary<string, object> BuildRecordDict(SuiteSessionRecord rec)
        {
            return new Dictionary<string, object>
            {
                ["version"] = rec.Version,
                ["generation"] = rec.Generation,
                ["signed_in"] = rec.SignedIn,
                ["server_url"] = rec.ServerUrl ?? DefaultServerUrl,
                ["source"] = rec.Source ?? string.Empty,
                ["updated_utc_ms"] = rec.UpdatedUtcMs,
                ["username"] = rec.Username ?? string.Empty,
                ["user_id"] = rec.UserId,
                ["role"] = rec.Role ?? string.Empty,
                ["plan_tier"] = rec.PlanTier ?? "free",
                ["chat_translation_allowed"] = rec.ChatTranslationAllowed,
                ["chat_translation_tier"] = rec.ChatTranslationTier ?? "free",
                ["access_token"] = rec.AccessToken ?? string.Empty,
                ["refresh_token"] = rec.RefreshToken ?? string.Empty,
                ["desktop_license_token"] = rec.DesktopLicenseToken ?? string.Empty,
                ["desktop_seat_status"] = rec.DesktopSeatStatus ?? string.Empty,
                ["desktop_seat_error_code"] = rec.DesktopSeatErrorCode ?? string.Empty,
                ["desktop_seat_message"] = rec.DesktopSeatMessage ?? string.Empty,
                ["desktop_company_name"] = rec.DesktopCompanyName ?? string.Empty,
                ["desktop_seat_display"] = rec.DesktopSeatDisplay ?? string.Empty,
                ["desktop_max_devices"] = rec.DesktopMaxDevices,
                ["soft_reauth_required"] = rec.SoftReauthRequired,
                ["soft_reauth_reason"] = rec.SoftReauthReason ?? string.Empty,
                ["active_workspace_id"] = rec.ActiveWorkspaceId ?? string.Empty,
                ["active_workspace_name"] = rec.ActiveWorkspaceName ?? string.Empty,
                ["active_workspace_owner_username"] = rec.ActiveWorkspaceOwnerUsername ?? string.Empty
            };
        }

        private static string SerializeRecord(SuiteSessionRecord rec)
        {
            return JsonSerializer.Serialize(BuildRecordDict(rec));
        }

        /// <summary>
        /// The shadow carries no tokens or workspace data, and writes a username only for signed-in
        /// records.
        /// </summary>
        private static string SerializeShadowAuthState(SuiteSessionRecord rec)
        {
            var dict = new Dictionary<string, object>
            {
                ["version"] = 2,
                ["generation"] = rec.Generation,
                ["signed_in"] = rec.SignedIn,
                ["username"] = rec.SignedIn ? (rec.Username ?? string.Empty) : string.Empty,
                ["server_url"] = rec.ServerUrl ?? DefaultServerUrl,
                ["source"] = rec.Source ?? string.Empty,
                ["updated_utc_ms"] = rec.UpdatedUtcMs,
                ["desktop_seat_status"] = rec.DesktopSeatStatus ?? string.Empty
            };
            return JsonSerializer.Serialize(dict);
        }

        /// <summary>
        /// The origin passes through RestoreSavedOrigin. An untrusted origin returns a bare record
        /// holding only its generation, which reads as signed out. Version is at least 1, the plan
        /// defaults to "free", and the translation tier falls back to the plan tier and then to
        /// "free".
        /// </summary>
        private static SuiteSessionRecord DeserializeRecord(string json)
        {
            var dict = DeserializeRawDict(json);
            if (dict == null) return null;

            var origin = RestoreSavedOrigin(GetDictString(dict, "server_url"));
            if (!IsTrustedEvtarelOrigin(origin))
            {
                return new SuiteSessionRecord { Generation = GetDictLong(dict, "generation") };
            }

            var rec = new SuiteSessionRecord
            {
                Version = Math.Max(1, GetDictInt(dict, "version")),
                Generation = GetDictLong(dict, "generation"),
                SignedIn = GetDictBool(dict, "signed_in"),
                ServerUrl = SanitizeTrustedServerUrl(origin),
                Source = GetDictString(dict, "source"),
                UpdatedUtcMs = GetDictLong(dict, "updated_utc_ms"),
                Username = GetDictString(dict, "username"),
                UserId = GetDictInt(dict, "user_id"),
                Role = GetDictString(dict, "role"),
                PlanTier = FirstNonEmpty(GetDictString(dict, "plan_tier"), "free"),
                ChatTranslationAllowed = GetDictBool(dict, "chat_translation_allowed"),
                ChatTranslationTier = FirstNonEmpty(GetDictString(dict, "chat_translation_tier"), GetDictString(dict, "plan_tier"), "free"),
                AccessToken = GetDictString(dict, "access_token"),
                RefreshToken = GetDictString(dict, "refresh_token"),
                DesktopLicenseToken = GetDictString(dict, "desktop_license_token"),
                DesktopSeatStatus = GetDictString(dict, "desktop_seat_status"),
                DesktopSeatErrorCode = GetDictString(dict, "desktop_seat_error_code"),
                DesktopSeatMessage = GetDictString(dict, "desktop_seat_message"),
                DesktopCompanyName = GetDictString(dict, "desktop_company_name"),
                DesktopSeatDisplay = GetDictString(dict, "desktop_seat_display"),
                DesktopMaxDevices = GetDictInt(dict, "desktop_max_devices"),
                SoftReauthRequired = GetDictBool(dict, "soft_reauth_required"),
                SoftReauthReason = GetDictString(dict, "soft_reauth_reason"),
                ActiveWorkspaceId = GetDictString(dict, "active_workspace_id"),
                ActiveWorkspaceName = GetDictString(dict, "active_workspace_name"),
                ActiveWorkspaceOwnerUsername = GetDictString(dict, "active_workspace_owner_username")
            };
            return rec;
        }

        /// <summary>
        /// Flattens a top-level JSON object into a dictionary with case-insensitive keys.
        /// Non-object roots and parse errors give null, and when keys repeat the last one wins.
        /// </summary>
        private static Dictionary<string, object> DeserializeRawDict(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

                var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    switch (prop.Value.ValueKind)
                    {
                        case JsonValueKind.String:
                            result[prop.Name] = prop.Value.GetString();
                            break;
                        case JsonValueKind.Number:
                            // Numbers become long when they fit, otherwise double, so a fractional
                            // value such as 1.5 is stored as a double.
                            if (prop.Value.TryGetInt64(out long lVal)) result[prop.Name] = lVal;
                            else if (prop.Value.TryGetDouble(out double dVal)) result[prop.Name] = dVal;
                            break;
                        case JsonValueKind.True:
                            result[prop.Name] = true;
                            break;
                        case JsonValueKind.False:
                            result[prop.Name] = false;
                            break;
                        case JsonValueKind.Null:
                            result[prop.Name] = null;
                            break;
                        default:
                            // Nested objects and arrays are kept as their raw JSON text.
                            result[prop.Name] = prop.Value.GetRawText();
                            break;
                    }
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Non-string values are rendered with ToString and trimmed; for example, the number 42
        /// becomes "42".
        /// </summary>
        private static string GetDictString(Dictionary<string, object> dict, string key)
        {
            if (dict != null && dict.TryGetValue(key, out var val) && val != null)
            {
                return val.ToString().Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Convert.ToInt32 accepts numeric strings and rounds doubles. Overflow or bad format gives
        /// 0, as does a missing or null value.
        /// </summary>
        private static int GetDictInt(Dictionary<string, object> dict, string key)
        {
            if (dict != null && dict.TryGetValue(key, out var val) && val != null)
            {
                try { return Convert.ToInt32(val); } catch { }
            }
            return 0;
        }

        private static long GetDictLong(Dictionary<string, object> dict, string key)
        {
            if (dict != null && dict.TryGetValue(key, out var val) && val != null)
            {
                try { return Convert.ToInt64(val); } catch { }
            }
            return 0L;
        }

        /// <summary>
        /// Convert.ToBoolean accepts "true" and "false" strings and treats non-zero numbers as
        /// true. Anything it cannot convert reads as false.
        /// </summary>
        private static bool GetDictBool(Dictionary<string, object> dict, string key)
        {
            if (dict != null && dict.TryGetValue(key, out var val) && val != null)
            {
                try { return Convert.ToBoolean(val); } catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns the first value that is neither null nor whitespace, trimmed. Callers use it for
        /// claim-name fallbacks and for defaults such as "free".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i])) return values[i].Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns a handle that calls back on a timer thread when another process changes the
        /// vault; dispose it to stop watching. A null callback throws.
        /// </summary>
        public static IDisposable CreateWatcher(Action<SuiteSessionRecord> onExternalVaultChanged)
        {
            if (onExternalVaultChanged == null) throw new ArgumentNullException(nameof(onExternalVaultChanged));
            return new SuiteVaultWatcherHandle(onExternalVaultChanged);
        }

        /// <summary>
        /// Watches SharedAuthDir for the vault, shadow and legacy licence files, waits for 250 ms
        /// without further events, then reads the vault again. It reports the record when it
        /// differs from what this watcher last observed and is not simply this process's own latest
        /// write.
        /// </summary>
        private sealed class SuiteVaultWatcherHandle : IDisposable
        {
            private readonly Action<SuiteSessionRecord> _callback;
            private readonly FileSystemWatcher _watcher;
            private readonly Timer _debounceTimer;
            private long _lastObservedGen;
            private string _lastObservedSig;
            private bool _disposed;
            private readonly object _sync = new object();

            public SuiteVaultWatcherHandle(Action<SuiteSessionRecord> callback)
            {
                _callback = callback;
                // The current state is read up front, so the first file event does not report a
                // session that already existed.
                var current = SuiteSessionVault.Read();
                _lastObservedGen = current?.Generation ?? 0L;
                _lastObservedSig = current?.ComputeContentSignature() ?? string.Empty;

                _debounceTimer = new Timer(OnDebounceTick, null, Timeout.Infinite, Timeout.Infinite);

                _watcher = new FileSystemWatcher(SharedAuthDir)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent;
                _watcher.Deleted += OnFileEvent;
                _watcher.Renamed += OnRenamedEvent;
                _watcher.EnableRaisingEvents = true;
            }

            static bool IsWatchedFile(string name)
            {
                var n = Path.GetFileName(name ?? string.Empty);
                return string.Equals(n, VaultFileName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, AuthStateShadowFileName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, LegacyLicenseFileName, StringComparison.OrdinalIgnoreCase);
            }

            private void OnFileEvent(object sender, FileSystemEventArgs e)
            {
                if (!IsWatchedFile(e.Name)) return;
                ScheduleDebounce();
            }

            /// <summary>
            /// File.Replace and File.Move show up as renames from a temporary name, so either the
            /// old or the new name may be the watched one.
            /// </summary>
            private void OnRenamedEvent(object sender, RenamedEventArgs e)
            {
                if (!IsWatchedFile(e.Name) && !IsWatchedFile(e.OldName)) return;
                ScheduleDebounce();
            }

            /// <summary>
            /// Each event pushes the single timer back to 250 ms, so a burst of events produces one
            /// read after it ends.
            /// </summary>
            private void ScheduleDebounce()
            {
                lock (_sync)
                {
                    if (_disposed) return;
                    try { _debounceTimer.Change(250, Timeout.Infinite); } catch { }
                }
            }

            /// <summary>
            /// Runs on a thread-pool timer thread. The read happens under _sync, so ticks and
            /// Dispose do not overlap. The callback runs after the lock is released, and its
            /// exceptions are swallowed.
            /// </summary>
            private void OnDebounceTick(object stateObj)
            {
                SuiteSessionRecord changed = null;
                lock (_sync)
                {
                    if (_disposed) return;
                    // Read takes the vault lock and may migrate, so a tick can itself write the
                    // vault.
                    var current = SuiteSessionVault.Read();
                    if (current == null) return;

                    long currentGen = current.Generation;
                    string currentSig = current.ComputeContentSignature();

                    // Skips a record that matches exactly what this process last wrote. The
                    // observed values still advance, so that write is not reported by a later tick
                    // either.
                    if (currentGen <= SuiteSessionVault.LastWrittenGeneration && string.Equals(currentSig, SuiteSessionVault.LastWrittenContentSignature, StringComparison.Ordinal))
                    {
                        _lastObservedGen = Math.Max(_lastObservedGen, currentGen);
                        _lastObservedSig = currentSig;
                        return;
                    }

                    // Either a higher generation or a different content signature counts as a
                    // change, so new content with a lower generation is still reported.
                    bool genChanged = currentGen > _lastObservedGen;
                    bool sigChanged = !string.Equals(currentSig, _lastObservedSig, StringComparison.Ordinal);

                    if (genChanged || sigChanged)
                    {
                        _lastObservedGen = Math.Max(_lastObservedGen, currentGen);
                        _lastObservedSig = currentSig;
                        changed = current;
                    }
                }

                if (changed != null)
                {
                    try { _callback(changed); } catch (Exception) { }
                }
            }

            /// <summary>
            /// Setting _disposed under the lock stops further scheduling and makes a pending tick
            /// return early. The watcher and timer are then disposed outside the lock.
            /// </summary>
            public void Dispose()
            {
                lock (_sync)
                {
                    if (_disposed) return;
                    _disposed = true;
                }
                try { _watcher.EnableRaisingEvents = false; } catch { }
                try { _watcher.Dispose(); } catch { }
                try { _debounceTimer.Dispose(); } catch { }
            }
        }
    }
}
