/*
 * Keeps one per-user desktop sign-in record in a DPAPI-encrypted vault file plus a plaintext
 * shadow file, and answers reads by merging the two or, when no vault can be read, by rebuilding a
 * record from the older protected token files. The sign-in, sign-out and pause writers pick a
 * generation above both files' current values, build a complete record and pass it to
 * WriteRecordInternal. WriteRecordInternal writes the vault atomically, mirrors the shadow and
 * marks the generation and content signature as this process's own write. All file access runs
 * through WithVaultLock, which holds an in-process lock and, outside test mode, a named mutex
 * shared across processes. Desktop licenses are checked by RSA signature against pinned keys,
 * machine id and expiry, and other tokens by their decoded claims. A file watcher reports vault
 * and shadow changes that do not match this process's last write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Shared per-user session/license vault for the desktop applications.
    ///
    /// The encrypted vault (DPAPI, CurrentUser) is the single source of truth for
    /// the desktop authentication handoff. Older files such as discuss_session.lic
    /// and license.lic are only read as a migration fallback and are deleted once
    /// a record has been written.
    ///
    /// A plain-text auth_state.json shadow file mirrors the sign-in state, so a
    /// sign-out written by another process wins over an older encrypted record.
    ///
    /// Reads and writes run under an in-process lock and, outside test mode, a
    /// named cross-process mutex. <see cref="SuiteSessionRecord.Generation"/>
    /// increases on each write and is mirrored in-process so the file watcher can
    /// ignore this process's own writes.
    /// </summary>
    public static class SuiteSessionVault
    {
        public const string DefaultServerUrl = "https://portal.example";
        public const string FallbackServerUrl = "https://dev.portal.example";
        private const string PreviousProductionOrigin = "https://legacy.portal.example";
        private const string PreviousDevelopmentOrigin = "https://legacy-dev.portal.example";

        private const string VaultFileName = "suite_session.dat";
        private const string AuthStateShadowFileName = "auth_state.json";
        private const string LegacyLicenseFileName = "license.lic";
        private const string LegacyDiscussSessionFileName = "discuss_session.lic";
        private const string LegacyDiscussRefreshFileName = "discuss_refresh.lic";
        private const string LegacyDiscussSettingsFileName = "discuss_settings.json";
        private const string CachedPublicKeyFileName = "server_public_key.dat";
        private const string LegacyPlaintextPublicKeyFileName = "server_public_key.xml";

        // The "Local\" prefix scopes the mutex to the current Windows session.
        private const string VaultMutexName = "Local\\EVTAREL_Suite_Auth_File_Mutex";

        /// <summary>
        /// RSA public key in the RSAKeyValue XML layout (base64 Modulus and Exponent), the form
        /// TryParseRsaParametersFromXml accepts.
        /// </summary>
        public const string ServerPublicKeyXml =
            "<RSAKeyValue><Modulus>qxTxSNT1F6P5Qf90iNQiS+q7cdCfWfVcRtiPQfnrTn3HgEcGQKf7g6tHHwCZkJ7jGeFYabCm+GqL8pFNOtXdCsdPvyPxuR9Ls6hMlv7b4NDJ+oE2y/BOVfvKa5Rbksgch3JSL3HKML40QqI47EVOzJdcm6OGM+WuxAfZLktnXdJS6K860cssmI7DBE6M/JIq9ER9u3V0Fmvgp+q2E76s7cEehcLQ3breYOdW5QBqBjBJ1rLEHa2P/jXKArMVYHRJN4Or3f1iktziCNjcTUpCMR0ObN1J0Eepm8Pt+Jr4AFIq22ROntygV8pvDwDe4xkvTbOi9s7741qelUJS2vsAQw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Second RSA public key in the same RSAKeyValue layout as ServerPublicKeyXml.
        /// </summary>
        public const string PreviousServerPublicKeyXml =
            "<RSAKeyValue><Modulus>7r47VyplgagMrV+RbqrElR1Mc8VPIH9A4KwVo1v6lJmgn+RJhnqS6GvnMoXwM4f1bl7vxobEzn6hlkoTg1kL5LUVdH2OljDMJv4uuOx30trviGi6afTLJVz1Ysp9dMvWsdPJW/hUnMlfvf+t8WxcLvfdfZCVVRfVkyFk6vzJg5Dxksa2ZpmZ9JpTNalmLNOUjw9px2is3Hzt3KoY09WxCwnfDdVirU2bljXhBtFhCf1w/Wqc5mX1tzmAbklo7G79ACq1kcqOL1EhzvW4uncsblL7PmuVoGxpcf+sHZSjWnY6U6soT0LFanA8eq7J0ZY4ESC0XhdSsGwws7IDSp+Htw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string FallbackServerPublicKeyXml = "";

        /// <summary>
        /// Optional DPAPI entropy mixed into every Protect and Unprotect of the vault file, so a
        /// vault only unwraps for the same Windows user and with these same bytes.
        /// </summary>
        private static readonly byte[] VaultEntropy = Encoding.UTF8.GetBytes(zl.aox.jB());
        /// <summary>
        /// Serializes all vault file access inside this process; WithVaultLock takes it before the
        /// cross-process mutex, so the two are always acquired in the same order.
        /// </summary>
        private static readonly object _ioLock = new object();
        /// <summary>
        /// Built once at type initialization from the keys returned by zl.aox.iu() and zl.aox.iV();
        /// a key that fails to parse is skipped, so the set holds at most two fingerprints and is
        /// compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> PinnedServerKeyFingerprints = BuildPinnedServerKeyFingerprintSet();
        /// <summary>
        /// One shared serializer for every JSON read and write here; MaxJsonLength caps text at
        /// 4,194,304 characters, and longer input makes Deserialize throw, which DeserializeMap
        /// turns into null.
        /// </summary>
        private static readonly JavaScriptSerializer _jsSerializer = new JavaScriptSerializer
        {
            MaxJsonLength = 4194304
        };

        // Lets tests redirect the vault to a scratch directory instead of the
        // live per-user LocalApplicationData folder; set only through
        // BeginDirOverrideForTests, before other threads are started.
        private static volatile string _testDirOverride;

        // Highest generation written by this process, together with the content
        // signature of that write, so the watcher can skip this process's own writes.
        private static long _lastWrittenGeneration = 0L;
        /// <summary>
        /// Volatile so the watcher's timer thread sees the latest value; it is replaced just after
        /// the generation update in InvalidateLastWrittenGenerationLocked.
        /// </summary>
        private static volatile string _lastWrittenContentSignature = string.Empty;

        /// <summary>
        /// Maps an earlier origin to its current one so legacy files and stored records keep
        /// working; the comparison ignores case, surrounding spaces and trailing slashes.
        /// </summary>
        internal static string MapPreviousOriginToCurrent(string url)
        {
            // Null becomes an empty string, and every trailing slash is removed, so a value ending
            // in several slashes still matches.
            string v = (url ?? string.Empty).Trim().TrimEnd('/');
            // Either of the two values from zl.aox.ih() and zl.aox.iI() maps to the value from
            // zl.aox.ID().
            if (string.Equals(v, zl.aox.ih(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, zl.aox.iI(), StringComparison.OrdinalIgnoreCase)) {
                return zl.aox.ID();
            }
            // Either of the two values from zl.aox.ii() and zl.aox.iJ() maps to the value from
            // zl.aox.ij().
            if (string.Equals(v, zl.aox.ii(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, zl.aox.iJ(), StringComparison.OrdinalIgnoreCase)) {
                return zl.aox.ij();
            }
            // Anything else comes back trimmed and without trailing slashes, not as it was passed
            // in.
            return v;
        }

        /// <summary>
        /// Reverse mapping that uses exact ordinal equality with no trimming; a value with a
        /// trailing slash or different casing is returned unchanged, and null stays null.
        /// </summary>
        internal static string MapCurrentOriginToPrevious(string url)
        {
            if (url == zl.aox.ID()) {
                return zl.aox.ih();
            }
            return url == zl.aox.ij() ? zl.aox.ii() : url;
        }

        /// <summary>
        /// Last successfully written generation for this process. External readers
        /// can use this to short-circuit a remote sign-out check when the latest
        /// write happened in the same process.
        /// </summary>
        public static long LastWrittenGeneration
        {
            // Interlocked.Read keeps the 64-bit read atomic even in a 32-bit process, where a
            // plain long read could tear.
            get { return Interlocked.Read(ref _lastWrittenGeneration); }
        }

        /// <summary>
        /// Last successfully written content signature for this process. Used to
        /// distinguish "we wrote this same generation" from "another process raced
        /// and bumped the on-disk generation past ours."
        /// </summary>
        public static string LastWrittenContentSignature
        {
            // Never returns null; an empty string means nothing has been written yet, or a test
            // override reset it.
            get { return _lastWrittenContentSignature ?? string.Empty; }
        }

        /// <summary>
        /// Raised after the vault lock is released, with a null sender, by WriteSignedIn,
        /// WriteSignedOut and WriteSoftReauthPaused, and by TryUpdateTokensForSameUser and
        /// UpdateActiveWorkspace only when they commit. WriteShadowAuthStateOnly and the writes
        /// that happen during reads do not raise it.
        /// </summary>
        public static event EventHandler<SuiteSessionRecord> VaultChangedInProcess;

        /// <summary>
        /// Redirects every vault path to dirOverride and skips the cross-process mutex until the
        /// returned object is disposed; disposing restores the previous directory and
        /// written-generation markers.
        /// </summary>
        public static IDisposable BeginDirOverrideForTests(string dirOverride)
        {
            return new DirOverrideGuard(dirOverride);
        }

        public static string SharedAuthDir
        {
            get
            {
                // The volatile field is read once into a local so the emptiness check and the path
                // that is used see the same value.
                string overrideDir = _testDirOverride;
                string dir = !string.IsNullOrWhiteSpace(overrideDir)
                    ? overrideDir
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        zl.aox.iK()
                    );
                // Every path getter below goes through here, so computing any path creates the
                // folder when it is missing.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return dir;
            }
        }

        public static string VaultFilePath
        {
            // Because every file path is built on SharedAuthDir, a test override moves the vault,
            // shadow, legacy files and key cache together.
            get { return Path.Combine(SharedAuthDir, zl.aox.ik()); }
        }

        public static string AuthStateShadowPath
        {
            get { return Path.Combine(SharedAuthDir, zl.aox.iL()); }
        }

        public static string LegacyLicenseFilePath
        {
            get { return Path.Combine(SharedAuthDir, zl.aox.il()); }
        }

        public static string LegacyDiscussSessionFilePath
        {
            get { return Path.Combine(SharedAuthDir, zl.aox.iM()); }
        }

        public static string LegacyDiscussRefreshFilePath
        {
            get { return Path.Combine(SharedAuthDir, zl.aox.im()); }
        }

        public static string CachedPublicKeyFilePath
        {
            get { return Path.Combine(SharedAuthDir, zl.aox.iN()); }
        }

        /// <summary>
        /// Accepts only absolute URIs without user info whose scheme matches zl.aox.ip() and whose
        /// host is in one of two allowed pairs; any other scheme returns false.
        /// </summary>
        private static bool IsTrustedOriginUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return false;
            }
            // A URI that carries user credentials before the host is refused even if its host is
            // allowed.
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            string scheme = (uri.Scheme ?? string.Empty).Trim().ToLowerInvariant();
            string host = (uri.Host ?? string.Empty).Trim().ToLowerInvariant();
            // Host matching is exact after lowercasing, so a subdomain or a look-alike host fails.
            bool isPublicHost = host == zl.aox.@in() || host == zl.aox.iO();
            bool isLocalHost = host == zl.aox.io() || host == zl.aox.iP();

            if (scheme == zl.aox.ip())
            {
                // The public hosts must use the scheme's default port, while the local hosts
                // accept any port; for example a local host on port 8080 passes, and a public host
                // with an explicit non-default port does not.
                return (isPublicHost && uri.IsDefaultPort) || isLocalHost;
            }

            return false;
        }

        public static bool IsTrustedEvtarelOrigin(string rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            Uri uri;
            // Only absolute URIs are parsed; a relative or malformed value gives false rather than
            // an exception.
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }

            return IsTrustedOriginUri(uri);
        }

        /// <summary>
        /// Turns a workspace id into the value for the company header, or null when it is not
        /// usable; the result is either the value from zl.aox.iq() or a positive integer written
        /// without leading zeros.
        /// </summary>
        public static string NormalizeCompanyHeaderValue(string workspaceId)
        {
            if (string.IsNullOrWhiteSpace(workspaceId))
            {
                return null;
            }

            string value = workspaceId.Trim();
            // A leading zl.aox.iQ() prefix is removed without regard to case, and the remainder is
            // trimmed again.
            if (value.StartsWith(zl.aox.iQ(), StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(zl.aox.iQ().Length).Trim();
            }

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Three alias spellings all collapse to the single value from zl.aox.iq().
            if (string.Equals(value, zl.aox.iq(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, zl.aox.bi(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, zl.aox.dX(), StringComparison.OrdinalIgnoreCase))
            {
                return zl.aox.iq();
            }

            // Only the ASCII digits 0 to 9 are allowed; this rejects a sign such as "+5" and other
            // characters that int.TryParse would accept.
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch < '0' || ch > '9')
                {
                    return null;
                }
            }

            int parsed;
            // Zero and values too large for int are rejected; for example "0" gives null and an
            // eleven-digit string fails TryParse.
            if (!int.TryParse(value, out parsed) || parsed <= 0)
            {
                return null;
            }

            // Re-rendering the parsed number drops leading zeros, so "007" becomes "7".
            return parsed.ToString();
        }

        /// <summary>
        /// Reduces a URL to its scheme and authority when its origin is trusted, and otherwise
        /// returns the value from zl.aox.ID(); blank, unparsable and untrusted input all fall back
        /// the same way.
        /// </summary>
        public static string SanitizeTrustedServerUrl(string rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return zl.aox.ID();
            }

            Uri uri;
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out uri))
            {
                return zl.aox.ID();
            }

            if (!IsTrustedOriginUri(uri))
            {
                return zl.aox.ID();
            }

            // GetLeftPart(Authority) drops the path, query and fragment and leaves out a default
            // port, so a trusted origin followed by /api/v1?x=1 comes back as the bare origin.
            return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        /// <summary>
        /// Checks only the host against the development and local hosts; the scheme and port are
        /// not examined here.
        /// </summary>
        public static bool IsDevEnvironmentUrl(string serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return false;
            }

            Uri uri;
            if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }

            string host = (uri.Host ?? string.Empty).ToLowerInvariant();
            return host == zl.aox.iO() || host == zl.aox.io() || host == zl.aox.iP();
        }

        /// <summary>
        /// Lowercase-or-format hex of the SHA-256 of the UTF-8 bytes; null or empty input gives an
        /// empty string rather than the hash of nothing.
        /// </summary>
        public static string ComputeSha256Hex(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    // Each of the 32 hash bytes is formatted with zl.aox.iR(); callers compare the
                    // result case-insensitively.
                    builder.Append(hash[i].ToString(zl.aox.iR()));
                }
                return builder.ToString();
            }
        }

        public static SuiteSessionRecord Read()
        {
            // The read takes the lock without throwOnTimeout, so it still runs after a 5-second
            // mutex timeout. ReadInternal can write the vault while merging a newer sign-out or
            // persisting a migration.
            return WithVaultLock(() => ReadInternal());
        }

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
            // throwOnTimeout is true, so a mutex wait that runs out throws TimeoutException to the
            // caller instead of writing without cross-process exclusion.
            SuiteSessionRecord record = WithVaultLock(() =>
            {
                // The raw files are read directly, not through ReadInternal, so the generation and
                // workspace checks below see what is on disk before any normalization.
                SuiteSessionRecord current = TryReadEncryptedVaultFile();
                SuiteSessionRecord shadow = TryReadAuthStateShadowFile();
                // The new generation must exceed both files, because ReadInternal lets a shadow
                // sign-out win only when its generation is higher than the vault's.
                long prevGen = Math.Max(
                    current != null ? current.Generation : 0L,
                    shadow != null ? shadow.Generation : 0L
                );
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Wall-clock milliseconds are used unless a stored generation is already ahead;
                // with prevGen 5000 and now 4000 the new generation is 5001, so it keeps rising
                // even if the clock moves back.
                long gen = Math.Max(now, prevGen + 1L);

                // The server URL is sanitized before license verification so the license is
                // checked against the same URL that gets stored.
                string normalizedServerUrl = SanitizeTrustedServerUrl(serverUrl);
                string normalizedUsername = (username ?? string.Empty).Trim();
                // The username comes from the argument, then from the access token's subject, then
                // from the license token's subject. These subjects are read from the decoded
                // payload before any signature check.
                if (string.IsNullOrWhiteSpace(normalizedUsername))
                {
                    normalizedUsername = TryExtractTokenSubject(accessToken);
                }
                if (string.IsNullOrWhiteSpace(normalizedUsername))
                {
                    normalizedUsername = TryExtractTokenSubject(desktopLicenseToken);
                }

                string cleanAccessToken = (accessToken ?? string.Empty).Trim();
                string cleanRefreshToken = (refreshToken ?? string.Empty).Trim();
                string cleanDesktopLicenseToken = (desktopLicenseToken ?? string.Empty).Trim();
                string cleanDesktopSeatStatus = (desktopSeatStatus ?? string.Empty).Trim().ToLowerInvariant();
                string cleanDesktopSeatErrorCode = (desktopSeatErrorCode ?? string.Empty).Trim();
                string cleanDesktopSeatMessage = (desktopSeatMessage ?? string.Empty).Trim();
                string cleanDesktopCompanyName = (desktopCompanyName ?? string.Empty).Trim();
                string cleanDesktopSeatDisplay = (desktopSeatDisplay ?? string.Empty).Trim();

                // A supplied license is verified against this machine's id; it is dropped when
                // verification fails or when its subject names a different user than the resolved
                // username.
                if (!string.IsNullOrWhiteSpace(cleanDesktopLicenseToken))
                {
                    string licSubject = TryExtractTokenSubject(cleanDesktopLicenseToken);
                    SuiteLicenseVerifyResult verify = VerifySignedDesktopLicense(
                        cleanDesktopLicenseToken,
                        normalizedServerUrl,
                        MachineFingerprintService.GetMachineId()
                    );
                    if (!verify.IsAuthorized ||
                        (!string.IsNullOrWhiteSpace(normalizedUsername) &&
                         !string.IsNullOrWhiteSpace(licSubject) &&
                         !string.Equals(normalizedUsername, licSubject, StringComparison.OrdinalIgnoreCase)))
                    {
                        cleanDesktopLicenseToken = string.Empty;
                        // After dropping the license, the seat status becomes the value from
                        // zl.aox.IC() only when it was blank or held the zl.aox.IB() value; any
                        // other status the caller passed is kept.
                        if (string.IsNullOrWhiteSpace(cleanDesktopSeatStatus) ||
                            cleanDesktopSeatStatus == zl.aox.IB())
                        {
                            cleanDesktopSeatStatus = zl.aox.IC();
                        }
                    }
                    else
                    {
                        // A verified license fills the username, role and company name only where
                        // they are still blank; values passed by the caller win.
                        if (string.IsNullOrWhiteSpace(normalizedUsername) && verify.Claims != null)
                        {
                            normalizedUsername = verify.Claims.Username;
                        }
                        if (string.IsNullOrWhiteSpace(role) && verify.Claims != null)
                        {
                            role = verify.Claims.Role;
                        }
                        if (string.IsNullOrWhiteSpace(cleanDesktopCompanyName) && verify.Claims != null)
                        {
                            cleanDesktopCompanyName = verify.Claims.CompanyName;
                        }
                        if (string.IsNullOrWhiteSpace(cleanDesktopSeatStatus))
                        {
                            cleanDesktopSeatStatus = zl.aox.IB();
                        }
                    }
                }
                else if (string.IsNullOrWhiteSpace(cleanDesktopSeatStatus))
                {
                    cleanDesktopSeatStatus = zl.aox.IC();
                }

                // A refresh token is kept only if ValidateRefreshToken accepts it and its subject,
                // when present, matches the username; otherwise it is silently cleared and the
                // write goes ahead.
                if (!string.IsNullOrWhiteSpace(cleanRefreshToken))
                {
                    string refreshSubject = TryExtractTokenSubject(cleanRefreshToken);
                    if (!ValidateRefreshToken(cleanRefreshToken) ||
                        (!string.IsNullOrWhiteSpace(normalizedUsername) &&
                         !string.IsNullOrWhiteSpace(refreshSubject) &&
                         !string.Equals(normalizedUsername, refreshSubject, StringComparison.OrdinalIgnoreCase)))
                    {
                        cleanRefreshToken = string.Empty;
                    }
                }

                // A blank plan tier defaults to zl.aox.Ic(), and a blank chat translation tier
                // follows the resolved plan tier.
                string resolvedPlanTier = string.IsNullOrWhiteSpace(planTier)
                    ? zl.aox.Ic()
                    : planTier.Trim().ToLowerInvariant();
                string resolvedChatTranslationTier = string.IsNullOrWhiteSpace(chatTranslationTier)
                    ? resolvedPlanTier
                    : chatTranslationTier.Trim().ToLowerInvariant();

                // The active workspace carries over only when the stored record is for the same
                // user, that user owns the workspace, and a workspace id is set; signing in as
                // someone else always clears it.
                bool preserveActiveWorkspace =
                    current != null
                    && !string.IsNullOrWhiteSpace(normalizedUsername)
                    && string.Equals(
                        current.Username ?? string.Empty,
                        normalizedUsername,
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals(
                        current.ActiveWorkspaceOwnerUsername ?? string.Empty,
                        normalizedUsername,
                        StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(current.ActiveWorkspaceId);

                // SignedIn needs a username plus either an access token or a verified license
                // token; a refresh token alone writes a signed-out record. Negative user ids and
                // device counts are stored as 0.
                SuiteSessionRecord next = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = gen,
                    SignedIn = !string.IsNullOrWhiteSpace(normalizedUsername)
                                && (!string.IsNullOrWhiteSpace(cleanAccessToken)
                                    || !string.IsNullOrWhiteSpace(cleanDesktopLicenseToken)),
                    ServerUrl = normalizedServerUrl,
                    Source = string.IsNullOrWhiteSpace(source) ? zl.aox.Vd() : source.Trim().ToLowerInvariant(),
                    UpdatedUtcMs = now,
                    Username = normalizedUsername,
                    UserId = userId > 0 ? userId : 0,
                    Role = (role ?? string.Empty).Trim(),
                    PlanTier = resolvedPlanTier,
                    ChatTranslationAllowed = chatTranslationAllowed,
                    ChatTranslationTier = resolvedChatTranslationTier,
                    AccessToken = cleanAccessToken,
                    RefreshToken = cleanRefreshToken,
                    DesktopLicenseToken = cleanDesktopLicenseToken,
                    DesktopSeatStatus = cleanDesktopSeatStatus,
                    DesktopSeatErrorCode = cleanDesktopSeatErrorCode,
                    DesktopSeatMessage = cleanDesktopSeatMessage,
                    DesktopCompanyName = cleanDesktopCompanyName,
                    DesktopSeatDisplay = cleanDesktopSeatDisplay,
                    DesktopMaxDevices = Math.Max(0, desktopMaxDevices),
                    SoftReauthRequired = false,
                    SoftReauthReason = string.Empty,
                    ActiveWorkspaceId = preserveActiveWorkspace
                        ? (current.ActiveWorkspaceId ?? string.Empty).Trim()
                        : string.Empty,
                    ActiveWorkspaceName = preserveActiveWorkspace
                        ? (current.ActiveWorkspaceName ?? string.Empty).Trim()
                        : string.Empty,
                    ActiveWorkspaceOwnerUsername = preserveActiveWorkspace
                        ? normalizedUsername
                        : string.Empty
                };

                // true deletes the three legacy token files, so later reads take the vault path
                // rather than the migration fallback.
                WriteRecordInternal(next, true);
                return next;
            }, true);
            // Subscribers are notified only after the lock is released, so a handler that calls
            // back into the vault does not hold the mutex during its work.
            EmitVaultChanged(record);
            return record;
        }

        public static SuiteSessionRecord WriteSignedOut(string serverUrl, string source = "discuss")
        {
            // Same generation rule and mutex timeout behaviour as WriteSignedIn.
            SuiteSessionRecord record = WithVaultLock(() =>
            {
                SuiteSessionRecord current = TryReadEncryptedVaultFile();
                SuiteSessionRecord shadow = TryReadAuthStateShadowFile();
                long prevGen = Math.Max(
                    current != null ? current.Generation : 0L,
                    shadow != null ? shadow.Generation : 0L
                );
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long gen = Math.Max(now, prevGen + 1L);

                // Every token, user and workspace field is blanked; the shadow copy of this record
                // carries SignedIn false, which ReadInternal treats as final whenever its
                // generation is above the vault's.
                SuiteSessionRecord next = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = gen,
                    SignedIn = false,
                    ServerUrl = SanitizeTrustedServerUrl(serverUrl),
                    Source = string.IsNullOrWhiteSpace(source) ? zl.aox.Vd() : source.Trim().ToLowerInvariant(),
                    UpdatedUtcMs = now,
                    Username = string.Empty,
                    UserId = 0,
                    Role = string.Empty,
                    PlanTier = zl.aox.Ic(),
                    ChatTranslationAllowed = false,
                    ChatTranslationTier = zl.aox.Ic(),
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

                WriteRecordInternal(next, true);
                return next;
            }, true);
            EmitVaultChanged(record);
            return record;
        }

        /// <summary>
        /// Records a signed-out state that keeps the user's identity so a later sign-in can offer
        /// the same account; NormalizeRecordInPlace leaves those fields in place because
        /// SoftReauthRequired is set.
        /// </summary>
        public static SuiteSessionRecord WriteSoftReauthPaused(
            string username,
            string serverUrl,
            string reason,
            string source = "discuss")
        {
            SuiteSessionRecord record = WithVaultLock(() =>
            {
                SuiteSessionRecord current = TryReadEncryptedVaultFile();
                SuiteSessionRecord shadow = TryReadAuthStateShadowFile();
                long prevGen = Math.Max(
                    current != null ? current.Generation : 0L,
                    shadow != null ? shadow.Generation : 0L
                );
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long gen = Math.Max(now, prevGen + 1L);

                // The username comes from the argument, while user id, role and plan tier come
                // from the raw stored record; with no stored record they fall back to 0, empty and
                // zl.aox.Ic().
                SuiteSessionRecord next = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = gen,
                    SignedIn = false,
                    ServerUrl = SanitizeTrustedServerUrl(serverUrl),
                    Source = string.IsNullOrWhiteSpace(source) ? zl.aox.Vd() : source.Trim().ToLowerInvariant(),
                    UpdatedUtcMs = now,
                    Username = (username ?? string.Empty).Trim(),
                    UserId = current != null ? current.UserId : 0,
                    Role = current != null ? current.Role : string.Empty,
                    PlanTier = current != null ? current.PlanTier : zl.aox.Ic(),
                    ChatTranslationAllowed = false,
                    ChatTranslationTier = zl.aox.Ic(),
                    AccessToken = string.Empty,
                    RefreshToken = string.Empty,
                    DesktopLicenseToken = string.Empty,
                    DesktopSeatStatus = zl.aox.IR(),
                    DesktopSeatErrorCode = zl.aox.VE(),
                    DesktopSeatMessage = string.IsNullOrWhiteSpace(reason) ? zl.aox.Ve() : reason.Trim(),
                    DesktopCompanyName = string.Empty,
                    DesktopSeatDisplay = string.Empty,
                    DesktopMaxDevices = 0,
                    SoftReauthRequired = true,
                    SoftReauthReason = (reason ?? string.Empty).Trim(),
                    ActiveWorkspaceId = string.Empty,
                    ActiveWorkspaceName = string.Empty,
                    ActiveWorkspaceOwnerUsername = string.Empty
                };

                // As with the other writers, legacy files are removed and the new generation is
                // marked as this process's own write.
                WriteRecordInternal(next, true);
                return next;
            }, true);
            EmitVaultChanged(record);
            return record;
        }

        /// <summary>
        /// Replaces tokens or seat data only when the stored session still belongs to the expected
        /// user and server; startGeneration is the generation the caller last saw. Returns false
        /// without writing when any check fails.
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
            // Captured from inside the lambda because the lambda's own return value is the commit
            // flag.
            SuiteSessionRecord resultRec = null;
            bool committed;
            try
            {
                // Uses throwOnTimeout so a mutex timeout surfaces as TimeoutException, which is
                // caught below and reported as not committed.
                committed = WithVaultLock(() =>
                {
                    // ReadInternal is used here, so the record has been normalized and a newer
                    // shadow sign-out has already been applied; a signed-out result ends the
                    // update.
                    SuiteSessionRecord current = ReadInternal();
                    if (current == null || !current.SignedIn)
                    {
                        return false;
                    }

                    // When another write happened after startGeneration, the user and server are
                    // compared even if expectedUsername is blank; a blank expectation then matches
                    // only a record that also has no username.
                    if (current.Generation > startGeneration)
                    {
                        if (!string.Equals(
                                current.Username ?? string.Empty,
                                (expectedUsername ?? string.Empty).Trim(),
                                StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(
                                SanitizeTrustedServerUrl(current.ServerUrl),
                                SanitizeTrustedServerUrl(expectedServerUrl),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                        // After a newer write, an update that would only clear the refresh token
                        // is refused, so it cannot wipe a token another process just stored.
                        if (clearRefreshTokenIfEmpty
                            && string.IsNullOrWhiteSpace(newAccessToken)
                            && string.IsNullOrWhiteSpace(newRefreshToken)
                            && !updateDesktopSeat)
                        {
                            return false;
                        }
                    }

                    // Without a newer write, a blank expectedUsername skips the user check and
                    // only the server check below applies.
                    if (!string.IsNullOrWhiteSpace(expectedUsername))
                    {
                        if (!string.Equals(
                                current.Username ?? string.Empty,
                                expectedUsername.Trim(),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    // The sanitized expected URL is also what the new record stores, so the server
                    // value in the vault is always in normalized form.
                    string normalizedExpectedServerUrl = SanitizeTrustedServerUrl(expectedServerUrl);
                    if (!string.Equals(
                            SanitizeTrustedServerUrl(current.ServerUrl),
                            normalizedExpectedServerUrl,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Generation rule as elsewhere, based only on the vault record; a shadow-only
                    // write with a higher generation is not considered here.
                    long gen = Math.Max(now, current.Generation + 1L);

                    string nextAccessToken = current.AccessToken;
                    // A blank new access token keeps the current one.
                    if (!string.IsNullOrWhiteSpace(newAccessToken))
                    {
                        string trimmedAccess = newAccessToken.Trim();
                        string accessSub = TryExtractTokenSubject(trimmedAccess);
                        if (!string.IsNullOrWhiteSpace(current.Username)
                            && !string.IsNullOrWhiteSpace(accessSub)
                            && !string.Equals(current.Username, accessSub, StringComparison.OrdinalIgnoreCase))
                        {
                            // An access token whose subject names a different user aborts the
                            // whole update, unlike a mismatched refresh token, which is only
                            // dropped.
                            return false;
                        }
                        nextAccessToken = trimmedAccess;
                    }

                    string nextRefreshToken = current.RefreshToken;
                    if (!string.IsNullOrWhiteSpace(newRefreshToken))
                    {
                        string trimmedRefresh = newRefreshToken.Trim();
                        string refreshSub = TryExtractTokenSubject(trimmedRefresh);
                        // A rejected refresh token leaves the current refresh token in place; it
                        // is not cleared.
                        if (!ValidateRefreshToken(trimmedRefresh)
                            || (!string.IsNullOrWhiteSpace(current.Username)
                                && !string.IsNullOrWhiteSpace(refreshSub)
                                && !string.Equals(current.Username, refreshSub, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Reject malformed/foreign refresh tokens silently;
                            // the rest of the update still lands.
                        }
                        else
                        {
                            nextRefreshToken = trimmedRefresh;
                        }
                    }
                    else if (clearRefreshTokenIfEmpty)
                    {
                        // Clearing happens only when no new refresh token was given and the caller
                        // asked for it.
                        nextRefreshToken = string.Empty;
                    }

                    string nextDesktopLicenseToken = current.DesktopLicenseToken;
                    string nextDesktopSeatStatus = current.DesktopSeatStatus;
                    string nextDesktopSeatErrorCode = current.DesktopSeatErrorCode;
                    string nextDesktopSeatMessage = current.DesktopSeatMessage;
                    string nextDesktopCompanyName = current.DesktopCompanyName;
                    string nextDesktopSeatDisplay = current.DesktopSeatDisplay;
                    int nextDesktopMaxDevices = current.DesktopMaxDevices;

                    // Seat fields change only when updateDesktopSeat is true; otherwise the
                    // license and all seat fields carry over unchanged even if
                    // newDesktopLicenseToken is set.
                    if (updateDesktopSeat)
                    {
                        string candidateLicense = (newDesktopLicenseToken ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(candidateLicense))
                        {
                            SuiteLicenseVerifyResult verify = VerifySignedDesktopLicense(
                                candidateLicense,
                                normalizedExpectedServerUrl,
                                MachineFingerprintService.GetMachineId()
                            );
                            string licSub = TryExtractTokenSubject(candidateLicense);
                            // The license is accepted when it verifies and its subject equals the
                            // stored username. A license with no subject is rejected whenever a
                            // username is stored, which is stricter than WriteSignedIn.
                            if (verify.IsAuthorized
                                && (string.IsNullOrWhiteSpace(current.Username)
                                    || string.Equals(current.Username, licSub, StringComparison.OrdinalIgnoreCase)))
                            {
                                nextDesktopLicenseToken = candidateLicense;
                                // On acceptance the error code is cleared, status and message
                                // default to the values from zl.aox.IB() and zl.aox.Ib(), and the
                                // company name comes from the argument or else the license claims.
                                nextDesktopSeatStatus = string.IsNullOrWhiteSpace(desktopSeatStatus)
                                    ? zl.aox.IB()
                                    : desktopSeatStatus.Trim().ToLowerInvariant();
                                nextDesktopSeatErrorCode = string.Empty;
                                nextDesktopSeatMessage = string.IsNullOrWhiteSpace(desktopSeatMessage)
                                    ? zl.aox.Ib()
                                    : desktopSeatMessage.Trim();
                                if (!string.IsNullOrWhiteSpace(desktopCompanyName))
                                {
                                    nextDesktopCompanyName = desktopCompanyName.Trim();
                                }
                                else if (verify.Claims != null && !string.IsNullOrWhiteSpace(verify.Claims.CompanyName))
                                {
                                    nextDesktopCompanyName = verify.Claims.CompanyName;
                                }
                                // Display text and the device limit change only when supplied; a
                                // negative limit is stored as 0.
                                if (!string.IsNullOrWhiteSpace(desktopSeatDisplay))
                                {
                                    nextDesktopSeatDisplay = desktopSeatDisplay.Trim();
                                }
                                if (desktopMaxDevices != null)
                                {
                                    nextDesktopMaxDevices = Math.Max(0, desktopMaxDevices.Value);
                                }
                            }
                            else
                            {
                                // A rejected license clears the token and takes status, error code
                                // and message from the arguments, but keeps the company name,
                                // display and device limit.
                                nextDesktopLicenseToken = string.Empty;
                                nextDesktopSeatStatus = string.IsNullOrWhiteSpace(desktopSeatStatus)
                                    ? zl.aox.IC()
                                    : desktopSeatStatus.Trim().ToLowerInvariant();
                                nextDesktopSeatErrorCode = (desktopSeatErrorCode ?? string.Empty).Trim();
                                nextDesktopSeatMessage = (desktopSeatMessage ?? string.Empty).Trim();
                            }
                        }
                        else
                        {
                            // With no candidate license everything seat-related is reset, and the
                            // device limit becomes the argument or 0.
                            nextDesktopLicenseToken = string.Empty;
                            nextDesktopSeatStatus = string.IsNullOrWhiteSpace(desktopSeatStatus)
                                ? zl.aox.IC()
                                : desktopSeatStatus.Trim().ToLowerInvariant();
                            nextDesktopSeatErrorCode = (desktopSeatErrorCode ?? string.Empty).Trim();
                            nextDesktopSeatMessage = (desktopSeatMessage ?? string.Empty).Trim();
                            nextDesktopCompanyName = string.Empty;
                            nextDesktopSeatDisplay = string.Empty;
                            nextDesktopMaxDevices = desktopMaxDevices ?? 0;
                        }
                    }

                    // Plan and chat translation tiers are replaced only when given, otherwise the
                    // stored values carry over.
                    string resolvedPlanTier = !string.IsNullOrWhiteSpace(planTier)
                        ? planTier.Trim().ToLowerInvariant()
                        : current.PlanTier;
                    string resolvedChatTranslationTier = !string.IsNullOrWhiteSpace(chatTranslationTier)
                        ? chatTranslationTier.Trim().ToLowerInvariant()
                        : current.ChatTranslationTier;

                    // A token rotation keeps the workspace only when the current user owns it.
                    bool preserveActiveWorkspaceOnRotation =
                        !string.IsNullOrWhiteSpace(current.Username)
                        && string.Equals(
                            current.ActiveWorkspaceOwnerUsername ?? string.Empty,
                            current.Username,
                            StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(current.ActiveWorkspaceId);

                    // SignedIn is forced true because the record was signed in when read; a blank
                    // source keeps the stored source, and soft re-auth is cleared.
                    SuiteSessionRecord next = new SuiteSessionRecord
                    {
                        Version = 2,
                        Generation = gen,
                        SignedIn = true,
                        ServerUrl = normalizedExpectedServerUrl,
                        Source = string.IsNullOrWhiteSpace(source) ? current.Source : source.Trim().ToLowerInvariant(),
                        UpdatedUtcMs = now,
                        Username = current.Username,
                        UserId = userId != null && userId.Value > 0 ? userId.Value : current.UserId,
                        Role = !string.IsNullOrWhiteSpace(role) ? role.Trim() : current.Role,
                        PlanTier = resolvedPlanTier,
                        ChatTranslationAllowed = chatTranslationAllowed ?? current.ChatTranslationAllowed,
                        ChatTranslationTier = resolvedChatTranslationTier,
                        AccessToken = nextAccessToken,
                        RefreshToken = nextRefreshToken,
                        DesktopLicenseToken = nextDesktopLicenseToken,
                        DesktopSeatStatus = nextDesktopSeatStatus,
                        DesktopSeatErrorCode = nextDesktopSeatErrorCode,
                        DesktopSeatMessage = nextDesktopSeatMessage,
                        DesktopCompanyName = nextDesktopCompanyName,
                        DesktopSeatDisplay = nextDesktopSeatDisplay,
                        DesktopMaxDevices = nextDesktopMaxDevices,
                        SoftReauthRequired = false,
                        SoftReauthReason = string.Empty,
                        ActiveWorkspaceId = preserveActiveWorkspaceOnRotation
                            ? (current.ActiveWorkspaceId ?? string.Empty).Trim()
                            : string.Empty,
                        ActiveWorkspaceName = preserveActiveWorkspaceOnRotation
                            ? (current.ActiveWorkspaceName ?? string.Empty).Trim()
                            : string.Empty,
                        ActiveWorkspaceOwnerUsername = preserveActiveWorkspaceOnRotation
                            ? current.Username
                            : string.Empty
                    };

                    // Deletes legacy files and marks the generation as this process's write before
                    // returning true.
                    WriteRecordInternal(next, true);
                    resultRec = next;
                    return true;
                }, true);
            }
            catch (TimeoutException)
            {
                committed = false;
            }

            // The out record is null whenever nothing was committed.
            updatedRecord = resultRec;
            if (committed && resultRec != null)
            {
                EmitVaultChanged(resultRec);
            }
            return committed;
        }

        public static SuiteSessionRecord WriteShadowAuthStateOnly(
            bool signedIn,
            string username,
            string serverUrl,
            string source)
        {
            // Runs without throwOnTimeout, so the shadow is written even when the mutex wait times
            // out.
            return WithVaultLock(() =>
            {
                // Both files are read only to place the new generation above both of them.
                SuiteSessionRecord current = TryReadEncryptedVaultFile();
                SuiteSessionRecord shadow = TryReadAuthStateShadowFile();
                long prevGen = Math.Max(
                    current != null ? current.Generation : 0L,
                    shadow != null ? shadow.Generation : 0L
                );
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long gen = Math.Max(now, prevGen + 1L);

                // Fields not set here stay at their defaults because only the shadow's eight
                // fields are serialized.
                SuiteSessionRecord next = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = gen,
                    SignedIn = signedIn,
                    Username = signedIn ? (username ?? string.Empty).Trim() : string.Empty,
                    ServerUrl = SanitizeTrustedServerUrl(serverUrl),
                    Source = string.IsNullOrWhiteSpace(source) ? zl.aox.Vd() : source.Trim().ToLowerInvariant(),
                    UpdatedUtcMs = now
                };

                // Only the plaintext shadow changes and the vault is left as it was. When signedIn
                // is false and this generation exceeds the vault's, the next ReadInternal turns it
                // into a signed-out vault record.
                WriteAuthStateShadowInternal(next);
                // Marks this shadow-only write as this process's own so the watcher does not
                // report it back; no VaultChangedInProcess event is raised.
                InvalidateLastWrittenGenerationLocked(gen, next.ComputeContentSignature());
                return next;
            });
        }

        /// <summary>
        /// Sets or clears the active workspace on the stored signed-in record; it silently does
        /// nothing when the checks below fail and raises the change event only after a write.
        /// </summary>
        public static void UpdateActiveWorkspace(string workspaceId, string workspaceName, string ownerUsername)
        {
            SuiteSessionRecord updated = null;
            bool ok = WithVaultLock(() =>
            {
                SuiteSessionRecord current = TryReadEncryptedVaultFile();
                SuiteSessionRecord shadow = TryReadAuthStateShadowFile();
                // The update is refused when there is no vault, the vault is signed out, or a
                // newer shadow records a sign-out that ReadInternal would apply.
                if (current == null || !current.SignedIn
                    || (shadow != null && !shadow.SignedIn && shadow.Generation > current.Generation))
                {
                    return false;
                }

                string cleanOwner = (ownerUsername ?? string.Empty).Trim();
                // The owner must be the stored user, compared after trimming and without regard to
                // case.
                if (string.IsNullOrWhiteSpace(current.Username)
                    || !string.Equals(current.Username.Trim(), cleanOwner, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // An id that fails normalization, such as "abc" or "0", clears the workspace; the
                // name is also blanked so a name is never kept without an id.
                string cleanId = NormalizeCompanyHeaderValue(workspaceId) ?? string.Empty;
                string cleanName = string.IsNullOrEmpty(cleanId)
                    ? string.Empty
                    : (workspaceName ?? string.Empty).Trim();

                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Only the generation rises above the vault's own value, and the raw record is
                // written back with all its other fields as read, without normalization.
                long gen = Math.Max(now, current.Generation + 1L);
                current.Generation = gen;
                current.UpdatedUtcMs = now;
                current.ActiveWorkspaceId = cleanId;
                current.ActiveWorkspaceName = cleanName;
                current.ActiveWorkspaceOwnerUsername = string.IsNullOrEmpty(cleanId)
                    ? string.Empty
                    : current.Username.Trim();
                // false keeps the legacy files, unlike the sign-in writers.
                WriteRecordInternal(current, false);
                updated = current;
                return true;
            }, false);

            // The event fires only after a successful write; rejected updates give callers no
            // signal.
            if (ok && updated != null)
            {
                EmitVaultChanged(updated);
            }
        }

        /// <summary>
        /// Returns the normalized workspace id for the signed-in user's own workspace, or null; any
        /// failure, including a mutex or I/O error from Read, also gives null.
        /// </summary>
        public static string GetActiveCompanyHeaderValue()
        {
            try
            {
                SuiteSessionRecord record = Read();
                if (record == null || !record.SignedIn || string.IsNullOrWhiteSpace(record.Username))
                {
                    return null;
                }
                // A workspace owned by another username is treated as no workspace.
                if (!string.Equals(
                        (record.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim(),
                        record.Username.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // The stored id is normalized again, so a hand-edited value still has to pass
                // NormalizeCompanyHeaderValue.
                return NormalizeCompanyHeaderValue(record.ActiveWorkspaceId);
            }
            catch
            {
                return null;
            }
        }

        private static void EmitVaultChanged(SuiteSessionRecord record)
        {
            try
            {
                // Copying the delegate first keeps a concurrent unsubscribe from nulling it
                // between the check and the call.
                var handler = VaultChangedInProcess;
                if (handler != null)
                {
                    // A handler that throws ends the invocation list at that point, so later
                    // subscribers miss that record; the exception itself is swallowed.
                    handler(null, record);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Caller MUST hold _ioLock (or be inside WithVaultLock).
        /// </summary>
        private static void WriteRecordInternal(SuiteSessionRecord record, bool deleteLegacy)
        {
            // Order matters: encrypted vault, then shadow, then legacy deletions, then the
            // own-write marker; an exception from either file write propagates and skips the steps
            // after it.
            string json = JsonSerializeVaultRecord(record);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            // The vault is bound to the current Windows user and to VaultEntropy, which
            // TryReadEncryptedVaultFile must pass unchanged to read it back.
            byte[] enc = ProtectedData.Protect(plain, VaultEntropy, DataProtectionScope.CurrentUser);
            WriteFileAtomic(VaultFilePath, enc);
            // The shadow gets the same generation so ReadInternal's comparison treats the pair as
            // in step.
            WriteAuthStateShadowInternal(record);

            if (deleteLegacy)
            {
                TryDeleteFile(LegacyLicenseFilePath);
                TryDeleteFile(LegacyDiscussSessionFilePath);
                TryDeleteFile(LegacyDiscussRefreshFilePath);
            }

            // The marker is set only after both files are written, and lets the watcher recognise
            // this exact write.
            InvalidateLastWrittenGenerationLocked(record.Generation, record.ComputeContentSignature());
        }

        /// <summary>
        /// Caller MUST hold _ioLock (or be inside WithVaultLock).
        /// </summary>
        private static void WriteAuthStateShadowInternal(SuiteSessionRecord record)
        {
            // The shadow is plain UTF-8 JSON, and JsonSerializeAuthStateShadow leaves out every
            // token.
            string json = JsonSerializeAuthStateShadow(record);
            WriteFileAtomic(AuthStateShadowPath, Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Caller MUST hold _ioLock (or be inside WithVaultLock).
        /// </summary>
        private static SuiteSessionRecord ReadInternal()
        {
            // Both files are read on every call; either may be null when missing, empty, locked
            // past the retries or unparsable.
            SuiteSessionRecord encrypted = TryReadEncryptedVaultFile();
            SuiteSessionRecord authStateShadow = TryReadAuthStateShadowFile();
            // Logout in another process (or this one) writes auth_state.json SignedIn=false;
            // do not revive encrypted SignedIn=true on the next Read.
            if (encrypted != null && authStateShadow != null
                                    && !authStateShadow.SignedIn
                                    && authStateShadow.Generation > encrypted.Generation)
            {
                // The merged record keeps only the shadow's generation, server, source and time,
                // so tokens from the older vault are dropped.
                SuiteSessionRecord merged = new SuiteSessionRecord
                {
                    Version = 2,
                    Generation = authStateShadow.Generation,
                    SignedIn = false,
                    ServerUrl = SanitizeTrustedServerUrl(authStateShadow.ServerUrl),
                    Source = authStateShadow.Source,
                    UpdatedUtcMs = authStateShadow.UpdatedUtcMs
                };
                // Persisting the merge makes the vault's generation catch up with the shadow, so
                // later reads skip this branch; for example a vault at 100 signed in and a shadow
                // at 105 signed out produce a signed-out vault at 105.
                WriteRecordInternal(merged, true);
                return merged;
            }
            // A shadow that is signed in, or not newer, never overrides the vault.
            if (encrypted != null)
            {
                // Normalization changes only the returned object; the cleaned record is not
                // written back here.
                NormalizeRecordInPlace(encrypted);
                return encrypted;
            }
            // Reached only when no vault record could be read, whatever the reason.
            return ReadLegacyFallbackInternal(authStateShadow);
        }

        /// <summary>
        /// Caller MUST hold _ioLock (or be inside WithVaultLock).
        /// </summary>
        private static SuiteSessionRecord ReadLegacyFallbackInternal(SuiteSessionRecord authStateShadow)
        {
            // Rebuilds a record from the legacy protected files, using the shadow to pin the user
            // and server when it has them; the result is written to the vault only when it is
            // signed in and no test override is active.
            string licensePath = LegacyLicenseFilePath;
            string discussSessionPath = LegacyDiscussSessionFilePath;
            string discussRefreshPath = LegacyDiscussRefreshFilePath;

            // A sign-out recorded in auth_state.json wins over legacy files that
            // were not written after it.
            if (authStateShadow != null && !authStateShadow.SignedIn)
            {
                // Legacy files count as newer than a shadow sign-out only if written more than 2
                // seconds after it. For example, with the shadow updated at T, a file written at
                // T+1s is discarded and one written at T+3s is still read. A zero timestamp
                // becomes MaxValue, so no file counts as newer.
                DateTime shadowUpdatedUtc = authStateShadow.UpdatedUtcMs > 0L
                    ? DateTimeOffset.FromUnixTimeMilliseconds(authStateShadow.UpdatedUtcMs).UtcDateTime.AddSeconds(2)
                    : DateTime.MaxValue;
                bool discussStillNewerThanShadow =
                    File.Exists(discussSessionPath) && File.GetLastWriteTimeUtc(discussSessionPath) > shadowUpdatedUtc;
                bool licenseStillNewerThanShadow =
                    File.Exists(licensePath) && File.GetLastWriteTimeUtc(licensePath) > shadowUpdatedUtc;
                // When no legacy file is newer, all three are deleted and a signed-out record
                // built from the shadow is returned without writing the vault.
                if (!discussStillNewerThanShadow && !licenseStillNewerThanShadow)
                {
                    TryDeleteFile(discussSessionPath);
                    TryDeleteFile(discussRefreshPath);
                    TryDeleteFile(licensePath);

                    return new SuiteSessionRecord
                    {
                        Version = 2,
                        Generation = authStateShadow.Generation,
                        SignedIn = false,
                        ServerUrl = SanitizeTrustedServerUrl(authStateShadow.ServerUrl),
                        Source = authStateShadow.Source,
                        UpdatedUtcMs = authStateShadow.UpdatedUtcMs
                    };
                }
            }

            // Each of these yields an embedded server URL and token, or null when the file is
            // missing, unreadable or names an untrusted origin.
            Tuple<string, string> discussSession = ReadProtectedTextFile(discussSessionPath);
            Tuple<string, string> discussRefresh = ReadProtectedTextFile(discussRefreshPath);
            Tuple<string, string> licenseSession = ReadProtectedTextFile(licensePath);
            string legacyServerUrl = zl.aox.ID();
            string ignoredLicenseHash = string.Empty;
            // Both outputs are always assigned, with defaults kept when the settings file is
            // missing or unreadable.
            ReadLegacyDiscussSettings(out legacyServerUrl, out ignoredLicenseHash);
            string machineId = MachineFingerprintService.GetMachineId();

            // Each token's server is its embedded URL, else the shadow's server, else the settings
            // server, and all three are sanitized the same way.
            string sessionServerUrl = SanitizeTrustedServerUrl(discussSession != null ? discussSession.Item1 : (authStateShadow != null ? authStateShadow.ServerUrl : legacyServerUrl));
            string refreshServerUrl = SanitizeTrustedServerUrl(discussRefresh != null ? discussRefresh.Item1 : (authStateShadow != null ? authStateShadow.ServerUrl : legacyServerUrl));
            string licenseServerUrl = SanitizeTrustedServerUrl(licenseSession != null ? licenseSession.Item1 : (authStateShadow != null ? authStateShadow.ServerUrl : legacyServerUrl));

            string sessionToken = discussSession != null ? discussSession.Item2 : string.Empty;
            string refreshToken = discussRefresh != null ? discussRefresh.Item2 : string.Empty;
            string licenseToken = licenseSession != null ? licenseSession.Item2 : string.Empty;

            // A session token counts only if ValidateSessionOrLicenseToken accepts it for its own
            // server and this machine.
            bool sessionValid = !string.IsNullOrWhiteSpace(sessionToken)
                                && ValidateSessionOrLicenseToken(sessionToken, sessionServerUrl, machineId);
            // A license whose SHA-256 hex equals the hash saved in the settings is treated as if
            // absent, without being verified.
            bool licenseIgnored = !string.IsNullOrWhiteSpace(licenseToken)
                                  && !string.IsNullOrWhiteSpace(ignoredLicenseHash)
                                  && string.Equals(ComputeSha256Hex(licenseToken), ignoredLicenseHash.Trim(), StringComparison.OrdinalIgnoreCase);
            SuiteLicenseVerifyResult licenseVerify = licenseIgnored || string.IsNullOrWhiteSpace(licenseToken)
                ? new SuiteLicenseVerifyResult { Status = SuiteLicenseVerifyStatus.None }
                : VerifySignedDesktopLicense(licenseToken, licenseServerUrl, machineId);
            bool licenseValid = licenseVerify.IsAuthorized;
            string sessionUser = sessionValid ? TryExtractTokenSubject(sessionToken) : string.Empty;
            string licenseUser = licenseValid ? TryExtractTokenSubject(licenseToken) : string.Empty;
            string companySeatUser = string.Empty;
            string prioritizedServerUrl = zl.aox.ID();

            // A signed-in shadow with a username fixes the user and server, and any token for
            // another user or server is dropped.
            if (authStateShadow != null && authStateShadow.SignedIn && !string.IsNullOrWhiteSpace(authStateShadow.Username))
            {
                companySeatUser = authStateShadow.Username.Trim();
                prioritizedServerUrl = SanitizeTrustedServerUrl(authStateShadow.ServerUrl);
                if (sessionValid)
                {
                    if (!string.Equals(sessionUser, companySeatUser, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(sessionServerUrl, prioritizedServerUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        sessionValid = false;
                        sessionToken = string.Empty;
                    }
                }
                if (licenseValid)
                {
                    if (!string.Equals(licenseUser, companySeatUser, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(licenseServerUrl, prioritizedServerUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        licenseValid = false;
                        licenseToken = string.Empty;
                    }
                }
            }

            // With no pinned user, a conflict between a valid session and a valid license for
            // different users is settled by the files' last-write times.
            if (string.IsNullOrWhiteSpace(companySeatUser))
            {
                if (sessionValid && licenseValid
                    && !string.Equals(sessionUser, licenseUser, StringComparison.OrdinalIgnoreCase))
                {
                    DateTime discussLegacyHint = File.Exists(discussSessionPath)
                        ? File.GetLastWriteTimeUtc(discussSessionPath)
                        : DateTime.MinValue;
                    DateTime licenseLegacyHint = File.Exists(licensePath)
                        ? File.GetLastWriteTimeUtc(licensePath)
                        : DateTime.MinValue;
                    // The license wins only when strictly newer, so equal times, or a missing
                    // session file timestamp of MinValue against a missing license file, keep the
                    // session.
                    if (licenseLegacyHint > discussLegacyHint)
                    {
                        sessionValid = false;
                        sessionToken = string.Empty;
                        companySeatUser = licenseUser;
                        prioritizedServerUrl = licenseServerUrl;
                    }
                    else
                    {
                        licenseValid = false;
                        licenseToken = string.Empty;
                        companySeatUser = sessionUser;
                        prioritizedServerUrl = sessionServerUrl;
                    }
                }
                else if (sessionValid)
                {
                    companySeatUser = sessionUser;
                    prioritizedServerUrl = sessionServerUrl;
                }
                else if (licenseValid)
                {
                    companySeatUser = licenseUser;
                    prioritizedServerUrl = licenseServerUrl;
                }
            }

            // Even for the same user, a license tied to a different server than the session is
            // dropped.
            if (sessionValid && licenseValid && !string.Equals(sessionServerUrl, licenseServerUrl, StringComparison.OrdinalIgnoreCase))
            {
                licenseValid = false;
                licenseToken = string.Empty;
            }

            // A valid refresh token can name the user when nothing else did, but it never makes
            // the record signed in by itself.
            string refreshTokenResolved = string.Empty;
            if (!string.IsNullOrWhiteSpace(refreshToken) && ValidateRefreshToken(refreshToken))
            {
                string refreshSubject = TryExtractTokenSubject(refreshToken);
                if (string.IsNullOrWhiteSpace(companySeatUser))
                {
                    companySeatUser = refreshSubject;
                    prioritizedServerUrl = refreshServerUrl;
                    refreshTokenResolved = refreshToken;
                }
                else if (string.Equals(refreshSubject, companySeatUser, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(refreshServerUrl, prioritizedServerUrl, StringComparison.OrdinalIgnoreCase))
                {
                    refreshTokenResolved = refreshToken;
                }
            }

            // Signed in requires a user and at least one surviving session or license token.
            bool signedIn = !string.IsNullOrWhiteSpace(companySeatUser) && (sessionValid || licenseValid);
            string claimsRole = string.Empty;
            string planTier = zl.aox.Ic();
            int planUserId = 0;

            // Claims are filled in priority order, session then license, each only filling fields
            // still blank or at the default tier; refresh claims are used only for a signed-out
            // result.
            if (sessionValid)
            {
                ExtractBasicClaims(sessionToken, ref companySeatUser, ref claimsRole, ref planTier, ref planUserId);
            }
            if (licenseValid)
            {
                ExtractBasicClaims(licenseToken, ref companySeatUser, ref claimsRole, ref planTier, ref planUserId);
            }
            if (!signedIn && !string.IsNullOrWhiteSpace(refreshTokenResolved))
            {
                ExtractBasicClaims(refreshTokenResolved, ref companySeatUser, ref claimsRole, ref planTier, ref planUserId);
            }

            // Generation and timestamps come from the shadow when present, else from the current
            // time, and ChatTranslationTier copies the plan tier.
            SuiteSessionRecord migrated = new SuiteSessionRecord
            {
                Version = 2,
                Generation = authStateShadow != null && authStateShadow.Generation > 0
                    ? authStateShadow.Generation
                    : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SignedIn = signedIn,
                ServerUrl = SanitizeTrustedServerUrl(signedIn || !string.IsNullOrWhiteSpace(refreshTokenResolved)
                    ? prioritizedServerUrl
                    : (authStateShadow != null ? authStateShadow.ServerUrl : legacyServerUrl)),
                Source = authStateShadow != null && !string.IsNullOrWhiteSpace(authStateShadow.Source)
                    ? authStateShadow.Source
                    : zl.aox.ir(),
                UpdatedUtcMs = authStateShadow != null && authStateShadow.UpdatedUtcMs > 0
                    ? authStateShadow.UpdatedUtcMs
                    : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Username = signedIn || !string.IsNullOrWhiteSpace(refreshTokenResolved) ? companySeatUser : string.Empty,
                UserId = planUserId,
                Role = claimsRole,
                PlanTier = planTier,
                ChatTranslationTier = planTier,
                AccessToken = sessionValid ? sessionToken : string.Empty,
                RefreshToken = refreshTokenResolved,
                DesktopLicenseToken = licenseValid ? licenseToken : string.Empty,
                DesktopSeatStatus = licenseValid ? zl.aox.IB() : (signedIn ? zl.aox.IC() : string.Empty),
                DesktopSeatMessage = licenseValid ? zl.aox.Ib() : (signedIn ? zl.aox.iS() : string.Empty),
                DesktopCompanyName = licenseValid && licenseVerify.Claims != null
                    ? licenseVerify.Claims.CompanyName
                    : string.Empty
            };

            // Persist migration to encrypted vault to prevent future logout after a reboot
            if (_testDirOverride == null && signedIn)
            {
                // A failed persist is swallowed so the read still returns the migrated record; on
                // success the legacy files are deleted and later reads use the vault.
                try
                {
                    WriteRecordInternal(migrated, true);
                }
                catch
                {
                }
            }
            return migrated;
        }

        /// <summary>
        /// Caller MUST hold _ioLock (or be inside WithVaultLock).
        /// </summary>
        private static void NormalizeRecordInPlace(SuiteSessionRecord record)
        {
            // Cleans a record read from the vault and drops tokens that no longer verify; it may
            // switch SignedIn to false but never to true.
            if (record == null)
            {
                return;
            }

            // The URL is sanitized first, so the token checks below run against the normalized
            // server.
            record.ServerUrl = SanitizeTrustedServerUrl(record.ServerUrl);
            record.Username = (record.Username ?? string.Empty).Trim();

            // A signed-out record keeps no tokens or workspace; user fields survive only during a
            // soft re-auth pause.
            if (!record.SignedIn)
            {
                record.AccessToken = string.Empty;
                record.RefreshToken = string.Empty;
                record.DesktopLicenseToken = string.Empty;
                record.ActiveWorkspaceId = string.Empty;
                record.ActiveWorkspaceName = string.Empty;
                record.ActiveWorkspaceOwnerUsername = string.Empty;
                // Soft re-auth pause keeps the user fields populated so the
                // re-login flow can offer to sign back in as the same user.
                if (!record.SoftReauthRequired)
                {
                    record.Username = string.Empty;
                    record.Role = string.Empty;
                    record.UserId = 0;
                    record.PlanTier = zl.aox.Ic();
                    record.ChatTranslationAllowed = false;
                    record.ChatTranslationTier = zl.aox.Ic();
                }
                return;
            }

            // A workspace is kept only when its owner is the record's user.
            if (string.IsNullOrWhiteSpace(record.Username)
                || !string.Equals(
                       (record.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim(),
                       record.Username,
                       StringComparison.OrdinalIgnoreCase))
            {
                record.ActiveWorkspaceId = string.Empty;
                record.ActiveWorkspaceName = string.Empty;
                record.ActiveWorkspaceOwnerUsername = string.Empty;
            }

            // One machine id lookup serves both the access token check and the license check.
            string normalizedMachineId = MachineFingerprintService.GetMachineId();
            if (!string.IsNullOrWhiteSpace(record.AccessToken))
            {
                // An access token that fails validation is cleared; a valid one can supply the
                // username when it is missing, which the license and refresh checks then compare
                // against.
                if (!ValidateSessionOrLicenseToken(record.AccessToken, record.ServerUrl, normalizedMachineId))
                {
                    record.AccessToken = string.Empty;
                }
                else
                {
                    string sub = TryExtractTokenSubject(record.AccessToken);
                    if (string.IsNullOrWhiteSpace(record.Username))
                    {
                        record.Username = sub;
                    }
                    else if (!string.IsNullOrWhiteSpace(sub)
                             && !string.Equals(sub, record.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        // A valid access token for another user is cleared and the stored username
                        // stays.
                        record.AccessToken = string.Empty;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(record.DesktopLicenseToken))
            {
                SuiteLicenseVerifyResult verify = VerifySignedDesktopLicense(
                    record.DesktopLicenseToken,
                    record.ServerUrl,
                    normalizedMachineId
                );
                string licSub = TryExtractTokenSubject(record.DesktopLicenseToken);
                // The license is dropped when it does not verify or its subject names a different
                // user; a license without a subject is kept.
                if (!verify.IsAuthorized
                    || (!string.IsNullOrWhiteSpace(record.Username)
                        && !string.IsNullOrWhiteSpace(licSub)
                        && !string.Equals(licSub, record.Username, StringComparison.OrdinalIgnoreCase)))
                {
                    record.DesktopLicenseToken = string.Empty;
                    // Expired licenses and leases set the status from zl.aox.Il() and mismatches
                    // the value from zl.aox.IC(), each with the verifier's message; other failures
                    // clear the token but leave the stored status.
                    if (verify.Status == SuiteLicenseVerifyStatus.ExpiredLicense
                        || verify.Status == SuiteLicenseVerifyStatus.ExpiredLease)
                    {
                        record.DesktopSeatStatus = zl.aox.Il();
                        record.DesktopSeatMessage = verify.Message;
                    }
                    else if (verify.Status == SuiteLicenseVerifyStatus.MachineMismatch)
                    {
                        record.DesktopSeatStatus = zl.aox.IC();
                        record.DesktopSeatMessage = verify.Message;
                    }
                }
                else
                {
                    // A verified license fills a missing username and a blank status, and never
                    // overwrites existing values.
                    if (string.IsNullOrWhiteSpace(record.Username) && verify.Claims != null)
                    {
                        record.Username = verify.Claims.Username;
                    }
                    if (string.IsNullOrWhiteSpace(record.DesktopSeatStatus))
                    {
                        record.DesktopSeatStatus = zl.aox.IB();
                    }
                }
            }

            // The refresh check runs after the username may have been filled, so it compares
            // against the final username.
            if (!string.IsNullOrWhiteSpace(record.RefreshToken))
            {
                string refreshSub = TryExtractTokenSubject(record.RefreshToken);
                if (!ValidateRefreshToken(record.RefreshToken)
                    || (!string.IsNullOrWhiteSpace(record.Username)
                        && !string.IsNullOrWhiteSpace(refreshSub)
                        && !string.Equals(refreshSub, record.Username, StringComparison.OrdinalIgnoreCase)))
                {
                    record.RefreshToken = string.Empty;
                }
            }

            // A valid refresh token alone keeps SignedIn true here, unlike WriteSignedIn, which
            // needs an access or license token.
            if (string.IsNullOrWhiteSpace(record.AccessToken)
                && string.IsNullOrWhiteSpace(record.DesktopLicenseToken)
                && string.IsNullOrWhiteSpace(record.RefreshToken))
            {
                record.SignedIn = false;
            }
        }

        /// <summary>
        /// Returns the decrypted vault record or null. Missing, empty and undecryptable files all
        /// give null, and so do unparsable ones.
        /// </summary>
        private static SuiteSessionRecord TryReadEncryptedVaultFile()
        {
            string path = VaultFilePath;
            // Up to four attempts; I/O and access errors wait 25, 50 and 75 ms between attempts,
            // 150 ms in all, before giving up with null.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    byte[] enc;
                    // Allowing write and delete sharing lets another process's atomic replace
                    // proceed while this read is open.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var ms = new MemoryStream())
                    {
                        fs.CopyTo(ms);
                        enc = ms.ToArray();
                    }

                    if (enc.Length == 0)
                    {
                        return null;
                    }

                    // Any DPAPI failure, such as a file from another user or other entropy, falls
                    // to the catch-all below and returns null at once without retrying.
                    byte[] plain = ProtectedData.Unprotect(enc, VaultEntropy, DataProtectionScope.CurrentUser);
                    string json = Encoding.UTF8.GetString(plain);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        return null;
                    }

                    return JsonDeserializeVaultRecord(json);
                }
                catch (IOException)
                {
                    if (attempt == 3)
                    {
                        break;
                    }
                    Thread.Sleep(25 * (attempt + 1));
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt == 3)
                    {
                        break;
                    }
                    Thread.Sleep(25 * (attempt + 1));
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Same retry pattern as the vault read, with waits of 20, 40 and 60 ms, and the file is
        /// plain JSON with no decryption.
        /// </summary>
        private static SuiteSessionRecord TryReadAuthStateShadowFile()
        {
            string path = AuthStateShadowPath;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    string json;
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        json = sr.ReadToEnd();
                    }

                    if (string.IsNullOrWhiteSpace(json))
                    {
                        return null;
                    }

                    return JsonDeserializeVaultRecord(json);
                }
                catch (IOException)
                {
                    if (attempt == 3)
                    {
                        break;
                    }
                    Thread.Sleep(20 * (attempt + 1));
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt == 3)
                    {
                        break;
                    }
                    Thread.Sleep(20 * (attempt + 1));
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a legacy protected file, decrypted for the current user with no entropy, as an
        /// embedded server URL and a token.
        /// </summary>
        private static Tuple<string, string> ReadProtectedTextFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                byte[] enc = File.ReadAllBytes(path);
                byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                string value = Encoding.UTF8.GetString(plain);
                // Only a '|' after the first character splits the value; in "|abc" the delimiter
                // is at index 0, so the URL defaults and the whole trimmed "|abc" is the token.
                int delimiterIndex = value.IndexOf('|');
                if (delimiterIndex > 0)
                {
                    // The embedded URL is mapped to the current origin first; an untrusted origin
                    // discards the whole file, not just the URL.
                    string embeddedUrl = MapPreviousOriginToCurrent(value.Substring(0, delimiterIndex));
                    if (!IsTrustedEvtarelOrigin(embeddedUrl))
                    {
                        return null;
                    }
                    return Tuple.Create(embeddedUrl, value.Substring(delimiterIndex + 1).Trim());
                }

                // Without a delimiter the token gets the server from zl.aox.ID().
                return Tuple.Create(zl.aox.ID(), value.Trim());
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads the legacy settings file named by zl.aox.@is() for a server URL and an
        /// ignored-license hash; any failure leaves the defaults assigned first.
        /// </summary>
        private static void ReadLegacyDiscussSettings(out string serverUrl, out string ignoredLicenseHash)
        {
            serverUrl = zl.aox.ID();
            ignoredLicenseHash = string.Empty;
            try
            {
                string cfgPath = Path.Combine(SharedAuthDir, zl.aox.@is());
                if (!File.Exists(cfgPath))
                {
                    return;
                }

                string json = File.ReadAllText(cfgPath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                // DeserializeMap ignores key case, so the lookups below match keys in any casing.
                Dictionary<string, object> map = DeserializeMap(json);
                if (map == null)
                {
                    return;
                }

                // The server is mapped from an earlier origin and sanitized, so an untrusted value
                // ends up as the default server.
                string seatServer = GetString(map, zl.aox.iT());
                if (!string.IsNullOrWhiteSpace(seatServer))
                {
                    serverUrl = SanitizeTrustedServerUrl(MapPreviousOriginToCurrent(seatServer));
                }

                ignoredLicenseHash = GetString(map, zl.aox.it());
            }
            catch
            {
                // Ignore legacy settings parsing failures.
            }
        }
        /// <summary>
        /// The match is on a fingerprint of the parsed modulus and exponent, so the same key in
        /// different XML whitespace or element order still counts as pinned.
        /// </summary>
        public static bool IsPinnedServerKeyXml(string keyXml)
        {
            string fp;
            return TryFingerprintRsaPublicXml(keyXml, out fp)
                && PinnedServerKeyFingerprints.Contains(fp);
        }

        /// <summary>
        /// Stores a key that matches one of the pinned server keys, protected for
        /// the current user and this machine.
        /// </summary>
        public static void SaveCachedPublicKeyXml(string publicKeyXml)
        {
            // Blank input, a key that is not pinned, or any failure leaves the cache as it was;
            // errors are swallowed.
            if (string.IsNullOrWhiteSpace(publicKeyXml))
            {
                return;
            }

            try
            {
                string clean = publicKeyXml.Trim();
                if (!IsPinnedServerKeyXml(clean))
                {
                    return;
                }
                // Entropy from EffectiveServerKeyStoreEntropy ties the file to this machine id as
                // well as to the current user.
                byte[] enc = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(clean),
                    EffectiveServerKeyStoreEntropy(),
                    DataProtectionScope.CurrentUser);
                WriteFileAtomic(CachedPublicKeyFilePath, enc);
                // Each save also removes the file named by zl.aox.iv() in the shared folder.
                TryDeleteFile(Path.Combine(SharedAuthDir, zl.aox.iv()));
            }
            catch (Exception)
            {
            }
        }

        public static string LoadCachedPublicKeyXml()
        {
            try
            {
                // That same file is removed on every load, before the cache is read.
                TryDeleteFile(Path.Combine(SharedAuthDir, zl.aox.iv()));
                string path = CachedPublicKeyFilePath;
                if (!File.Exists(path))
                {
                    return null;
                }

                byte[] enc = File.ReadAllBytes(path);
                // A DPAPI failure here, such as after a machine id change, is swallowed and leaves
                // the cache file in place.
                byte[] plain = ProtectedData.Unprotect(enc, EffectiveServerKeyStoreEntropy(), DataProtectionScope.CurrentUser);
                string xml = Encoding.UTF8.GetString(plain).Trim();
                // Decrypted content that is not a pinned key deletes the cache file.
                if (IsPinnedServerKeyXml(xml))
                {
                    return xml;
                }
                TryDeleteFile(path);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Lists the public keys to try in order: the zl.aox.iu() key, the cached key, the
        /// zl.aox.iV() key, then any caller-supplied keys that are pinned. Exact duplicates are
        /// dropped.
        /// </summary>
        public static List<string> GetCandidatePublicKeys(
            string serverUrl = null,
            IEnumerable<string> extraPinnedKeys = null)
        {
            List<string> candidates = new List<string>();
            // Duplicate detection is ordinal on the exact string, with caller keys trimmed first;
            // the same key in different XML text can therefore appear twice.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            if (!string.IsNullOrEmpty(zl.aox.iu()) && seen.Add(zl.aox.iu()))
            {
                candidates.Add(zl.aox.iu());
            }

            string cached = LoadCachedPublicKeyXml();
            if (!string.IsNullOrEmpty(cached) && seen.Add(cached))
            {
                candidates.Add(cached);
            }

            if (!string.IsNullOrEmpty(zl.aox.iV())
                && seen.Add(zl.aox.iV()))
            {
                candidates.Add(zl.aox.iV());
            }
            if (extraPinnedKeys != null)
            {
                foreach (string pinnedKey in extraPinnedKeys)
                {
                    // Caller keys must also pass the pinned-fingerprint check, so they cannot add
                    // a key that is not pinned.
                    if (string.IsNullOrWhiteSpace(pinnedKey)
                        || !IsPinnedServerKeyXml(pinnedKey)
                        || !seen.Add(pinnedKey.Trim()))
                    {
                        continue;
                    }

                    candidates.Add(pinnedKey.Trim());
                }
            }
            return candidates;
        }

        /// <summary>
        /// Verifies a two-part base64url payload.signature license with RSA SHA-256, then checks
        /// its machine id and expiry claims and reports one status with a message; no path throws.
        /// </summary>
        public static SuiteLicenseVerifyResult VerifySignedDesktopLicense(
            string token,
            string serverUrl,
            string expectedMachineId,
            IEnumerable<string> extraPinnedKeys = null)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return new SuiteLicenseVerifyResult
                {
                    Status = SuiteLicenseVerifyStatus.None,
                    Message = zl.aox.iW()
                };
            }

            try
            {
                // Exactly two parts are required and each must be at least 8 characters; a
                // three-part token is reported Corrupted here.
                string[] parts = token.Trim().Split('.');
                if (parts.Length != 2 || parts[0].Length < 8 || parts[1].Length < 8)
                {
                    return new SuiteLicenseVerifyResult
                    {
                        Status = SuiteLicenseVerifyStatus.Corrupted,
                        Message = zl.aox.iw()
                    };
                }

                // An undecodable part comes back as an empty array, which the check below reports
                // as Corrupted.
                byte[] payload = DecodeBase64UrlSafe(parts[0]);
                byte[] signature = DecodeBase64UrlSafe(parts[1]);
                if (payload.Length == 0 || signature.Length == 0)
                {
                    return new SuiteLicenseVerifyResult
                    {
                        Status = SuiteLicenseVerifyStatus.Corrupted,
                        Message = zl.aox.iX()
                    };
                }

                List<string> candidates = GetCandidatePublicKeys(serverUrl, extraPinnedKeys);
                // The signature covers the decoded payload bytes, and any one candidate key that
                // verifies is enough.
                bool signatureOk = VerifySignature(payload, signature, candidates);

                if (!signatureOk)
                {
                    return new SuiteLicenseVerifyResult
                    {
                        Status = SuiteLicenseVerifyStatus.InvalidSignature,
                        Message = zl.aox.ix()
                    };
                }

                string json = Encoding.UTF8.GetString(payload);
                // The payload is parsed only after the signature passes.
                Dictionary<string, object> claims = DeserializeMap(json);
                if (claims == null)
                {
                    return new SuiteLicenseVerifyResult
                    {
                        Status = SuiteLicenseVerifyStatus.Corrupted,
                        Message = zl.aox.iY()
                    };
                }

                // Username, role, license type and company name each take the first non-blank of
                // several claim keys, in the order listed.
                SuiteLicenseClaims parsed = new SuiteLicenseClaims
                {
                    LicId = GetInt(claims, zl.aox.iy()),
                    Username = FirstNonEmpty(
                        GetString(claims, zl.aox.iZ()),
                        GetString(claims, zl.aox.aM()),
                        GetString(claims, zl.aox.iz())
                    ),
                    Role = FirstNonEmpty(
                        GetString(claims, zl.aox.JA()),
                        GetString(claims, zl.aox.Ja())
                    ),
                    MachineId = GetString(claims, zl.aox.JB()),
                    LicenseType = FirstNonEmpty(
                        GetString(claims, zl.aox.Jb()),
                        GetString(claims, zl.aox.JC()),
                        GetString(claims, zl.aox.Jc())
                    ),
                    CompanyName = FirstNonEmpty(
                        GetString(claims, zl.aox.JD()),
                        GetString(claims, zl.aox.Jd())
                    ),
                    IssuedAtUnix = GetLong(claims, zl.aox.JE()),
                    ExpiresAtUnix = GetLong(claims, zl.aox.Je()),
                    LeaseExpiresAtUnix = GetLong(claims, zl.aox.JF()),
                    GraceDays = GetInt(claims, zl.aox.Jf())
                };
                // A missing, zero or negative grace period becomes 14 days.
                if (parsed.GraceDays <= 0)
                {
                    parsed.GraceDays = 14;
                }
                // The machine id claim must be present and equal the expected id after trimming,
                // ignoring case; the claims are still returned so callers can read them.
                if (string.IsNullOrWhiteSpace(parsed.MachineId)
                    || !string.Equals(parsed.MachineId.Trim(), (expectedMachineId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return new SuiteLicenseVerifyResult
                    {
                        Status = SuiteLicenseVerifyStatus.MachineMismatch,
                        Claims = parsed,
                        Message = zl.aox.JG()
                    };
                }

                // A license needs an absolute expiry or a lease expiry; either is
                // enough time metadata to verify it.
                if (parsed.ExpiresAtUnix < 0L || parsed.LeaseExpiresAtUnix < 0L
                    || (parsed.ExpiresAtUnix == 0L && parsed.LeaseExpiresAtUnix == 0L))
                {
                    return new SuiteLicenseVerifyResult
                    {
                        Status = SuiteLicenseVerifyStatus.Corrupted,
                        Claims = parsed,
                        Message = zl.aox.Jg()
                    };
                }

                // The absolute expiry is checked first, so an expired license is reported as
                // ExpiredLicense even while its lease is still running.
                DateTime nowUtc = DateTime.UtcNow;
                if (parsed.ExpiresAtUnix > 0)
                {
                    if (nowUtc > parsed.ExpirationDateUtc.Value)
                    {
                        return new SuiteLicenseVerifyResult
                        {
                            Status = SuiteLicenseVerifyStatus.ExpiredLicense,
                            Claims = parsed,
                            Message = string.Format(zl.aox.JH(), parsed.ExpirationDateUtc.Value.ToLocalTime())
                        };
                    }
                }

                // With a lease, the result is Valid until the lease end, GracePeriod until
                // GracePeriodEndDateUtc, and ExpiredLease after that.
                if (parsed.LeaseExpiresAtUnix > 0)
                {
                    if (nowUtc <= parsed.LeaseExpirationDateUtc)
                    {
                        return new SuiteLicenseVerifyResult
                        {
                            Status = SuiteLicenseVerifyStatus.Valid,
                            Claims = parsed,
                            Message = zl.aox.Ib()
                        };
                    }

                    if (nowUtc <= parsed.GracePeriodEndDateUtc)
                    {
                        return new SuiteLicenseVerifyResult
                        {
                            Status = SuiteLicenseVerifyStatus.GracePeriod,
                            Claims = parsed,
                            Message = string.Format(zl.aox.Jh(), parsed.RemainingDays)
                        };
                    }

                    return new SuiteLicenseVerifyResult
                    {
                        Status = SuiteLicenseVerifyStatus.ExpiredLease,
                        Claims = parsed,
                        Message = zl.aox.JI()
                    };
                }

                // Reached only with no lease and an absolute expiry that has not passed.
                return new SuiteLicenseVerifyResult
                {
                    Status = SuiteLicenseVerifyStatus.Valid,
                    Claims = parsed,
                    Message = zl.aox.Ib()
                };
            }
            catch (Exception ex)
            {
                // Any exception, such as from claim date conversion, becomes Corrupted with the
                // exception message appended.
                return new SuiteLicenseVerifyResult
                {
                    Status = SuiteLicenseVerifyStatus.Corrupted,
                    Message = zl.aox.Ji() + ex.Message
                };
            }
        }

        /// <summary>
        /// Accepts a token when its claims parse, a positive expiry has not passed and a subject is
        /// present; a two-part token carrying the zl.aox.JB() claim goes through full license
        /// verification instead.
        /// </summary>
        public static bool ValidateSessionOrLicenseToken(string token, string serverUrl, string expectedMachineId)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            try
            {
                // Any token with two or more dot-separated parts is considered;
                // TryDecodeSignedPayload picks the segment that holds the claims.
                string[] parts = token.Trim().Split('.');
                if (parts.Length < 2)
                {
                    return false;
                }

                string json;
                if (!TryDecodeSignedPayload(parts, out json))
                {
                    return false;
                }

                Dictionary<string, object> claims = DeserializeMap(json);
                if (claims == null)
                {
                    return false;
                }

                // Only two-part tokens with that claim take the signature path; all others are
                // judged on claims alone.
                if (parts.Length == 2 && claims.ContainsKey(zl.aox.JB()))
                {
                    return VerifySignedDesktopLicense(token, serverUrl, expectedMachineId).IsAuthorized;
                }

                // Expiry is compared in seconds and a token is still valid in the exact second of
                // its expiry, whereas ValidateRefreshToken rejects that second.
                long expUnix = GetLong(claims, zl.aox.Je());
                if (expUnix <= 0 || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expUnix)
                {
                    return false;
                }

                return !string.IsNullOrWhiteSpace(FirstNonEmpty(
                    GetString(claims, zl.aox.iZ()),
                    GetString(claims, zl.aox.iz()),
                    GetString(claims, zl.aox.aM())
                ));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a token whose claims parse, whose type claim equals zl.aox.Jj() exactly, whose
        /// positive expiry is in the future, and which names a subject.
        /// </summary>
        public static bool ValidateRefreshToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            try
            {
                string[] parts = token.Trim().Split('.');
                if (parts.Length < 2)
                {
                    return false;
                }

                string json;
                if (!TryDecodeSignedPayload(parts, out json))
                {
                    return false;
                }

                Dictionary<string, object> claims = DeserializeMap(json);
                if (claims == null)
                {
                    return false;
                }

                // The type comparison is ordinal, so a difference in case fails.
                string type = GetString(claims, zl.aox.JJ());
                if (!string.Equals(type, zl.aox.Jj(), StringComparison.Ordinal))
                {
                    return false;
                }

                long expUnix = GetLong(claims, zl.aox.Je());
                // The >= rejects a token in its expiry second; with exp 1000 and now 1000 this
                // returns false, while the session check accepts it.
                if (expUnix <= 0 || DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expUnix)
                {
                    return false;
                }

                return !string.IsNullOrWhiteSpace(FirstNonEmpty(
                    GetString(claims, zl.aox.iZ()),
                    GetString(claims, zl.aox.iz()),
                    GetString(claims, zl.aox.aM())
                ));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first non-blank of three subject claims from the decoded payload, or empty;
        /// no signature or expiry is checked.
        /// </summary>
        public static string TryExtractTokenSubject(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return string.Empty;
            }

            try
            {
                string[] parts = token.Trim().Split('.');
                if (parts.Length < 2)
                {
                    return string.Empty;
                }

                string json;
                if (!TryDecodeSignedPayload(parts, out json))
                {
                    return string.Empty;
                }

                Dictionary<string, object> claims = DeserializeMap(json);
                if (claims == null)
                {
                    return string.Empty;
                }

                // Here the order is zl.aox.iZ(), aM(), iz(), while ValidateSessionOrLicenseToken
                // and ValidateRefreshToken check iz() before aM().
                return FirstNonEmpty(
                    GetString(claims, zl.aox.iZ()),
                    GetString(claims, zl.aox.aM()),
                    GetString(claims, zl.aox.iz())
                );
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Fills the ref fields from a token's claims only where they are still blank, or for
        /// planTier where it also equals the zl.aox.Ic() default; values already set are kept.
        /// </summary>
        public static void ExtractBasicClaims(string token, ref string username, ref string role, ref string planTier, ref int userId)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            try
            {
                string[] parts = token.Trim().Split('.');
                if (parts.Length < 2)
                {
                    return;
                }

                string json;
                if (!TryDecodeSignedPayload(parts, out json))
                {
                    return;
                }

                Dictionary<string, object> claims = DeserializeMap(json);
                if (claims == null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(username))
                {
                    username = FirstNonEmpty(
                        GetString(claims, zl.aox.iZ()),
                        GetString(claims, zl.aox.aM()),
                        GetString(claims, zl.aox.iz())
                    );
                }
                if (string.IsNullOrWhiteSpace(role))
                {
                    role = FirstNonEmpty(
                        GetString(claims, zl.aox.JA()),
                        GetString(claims, zl.aox.Ja())
                    );
                }
                // User id is filled only from a positive claim and only when not already positive.
                if (userId <= 0)
                {
                    int parsedUserId = GetInt(claims, zl.aox.JK());
                    if (parsedUserId > 0)
                    {
                        userId = parsedUserId;
                    }
                }
                // A tier already resolved to something other than the default is never
                // overwritten, so the first token whose claims give a tier decides it.
                if (string.IsNullOrWhiteSpace(planTier)
                    || string.Equals(planTier, zl.aox.Ic(), StringComparison.OrdinalIgnoreCase))
                {
                    string parsedTier = FirstNonEmpty(
                        GetString(claims, zl.aox.JC()),
                        GetString(claims, zl.aox.Jc()),
                        GetString(claims, zl.aox.Jb())
                    );
                    if (!string.IsNullOrWhiteSpace(parsedTier))
                    {
                        planTier = parsedTier.Trim().ToLowerInvariant();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries each candidate key in order and returns true on the first that verifies; keys that
        /// fail to parse, are under 2048 bits or throw are skipped.
        /// </summary>
        private static bool VerifySignature(byte[] payload, byte[] signature, IEnumerable<string> candidates)
        {
            foreach (string keyXml in candidates)
            {
                RSAParameters parameters;
                if (!TryParseRsaParametersFromXml(keyXml, out parameters))
                {
                    continue;
                }

                try
                {
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        try
                        {
                            // Keeps the imported public key out of the persistent CSP key store; a
                            // failure to set this is ignored.
                            rsa.PersistKeyInCsp = false;
                        }
                        catch
                        {
                        }

                        rsa.ImportParameters(parameters);
                        if (rsa.KeySize < 2048)
                        {
                            continue;
                        }

                        using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                        {
                            // Passing a SHA256 object to RSACryptoServiceProvider.VerifyData
                            // checks a PKCS#1 v1.5 signature over the SHA-256 of the payload.
                            if (rsa.VerifyData(payload, sha, signature))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Parses an RSA public key in RSAKeyValue XML form (Modulus and Exponent)
        /// with DTD processing disabled, and rejects keys shorter than 2048 bits.
        /// </summary>
        public static bool TryParseRsaParametersFromXml(string keyXml, out RSAParameters parameters)
        {
            parameters = default(RSAParameters);
            // Input over 8192 characters is refused before parsing, matching
            // MaxCharactersInDocument below.
            if (string.IsNullOrWhiteSpace(keyXml) || keyXml.Length > 8192)
            {
                return false;
            }

            try
            {
                // Prohibiting DTDs and clearing the resolver stops the reader from processing
                // entity declarations or fetching external resources while reading the key.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 8192L
                };

                using (StringReader stringReader = new StringReader(keyXml.Trim()))
                using (XmlReader reader = XmlReader.Create(stringReader, settings))
                {
                    string modulusB64 = null;
                    string exponentB64 = null;
                    // ReadElementContentAsString already moves the reader past the element, so the
                    // loop must not call Read again or it would skip the next sibling, such as an
                    // Exponent right after Modulus.
                    bool advance = true;

                    // Element names are matched wherever they appear, ignoring the root element's
                    // name, and a later duplicate overwrites an earlier one.
                    while (advance ? reader.Read() : !reader.EOF)
                    {
                        advance = true;
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == zl.aox.Jk())
                            {
                                modulusB64 = reader.ReadElementContentAsString();
                                advance = false;
                            }
                            else if (reader.Name == zl.aox.JL())
                            {
                                exponentB64 = reader.ReadElementContentAsString();
                                advance = false;
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(modulusB64) || string.IsNullOrWhiteSpace(exponentB64))
                    {
                        return false;
                    }

                    // Invalid base64 throws and is caught, returning false.
                    byte[] modulus = Convert.FromBase64String(modulusB64.Trim());
                    byte[] exponent = Convert.FromBase64String(exponentB64.Trim());
                    RSAParameters rp = new RSAParameters
                    {
                        Modulus = modulus,
                        Exponent = exponent
                    };

                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        try
                        {
                            rsa.PersistKeyInCsp = false;
                        }
                        catch
                        {
                        }
                        rsa.ImportParameters(rp);
                        // Reject anything weaker than RSA-2048.
                        if (rsa.KeySize < 2048)
                        {
                            return false;
                        }
                        // Exporting public-only parameters gives the normalized modulus and
                        // exponent that the fingerprint is computed over.
                        parameters = rsa.ExportParameters(false);
                        return parameters.Modulus != null && parameters.Exponent != null;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The fingerprint is SHA-256 over the modulus bytes, a '|' byte and the exponent bytes, so
        /// it depends only on the key and not on its XML text.
        /// </summary>
        private static bool TryFingerprintRsaPublicXml(string xml, out string fp)
        {
            fp = string.Empty;
            RSAParameters rp;
            if (!TryParseRsaParametersFromXml(xml, out rp))
            {
                return false;
            }

            using (MemoryStream ms = new MemoryStream(rp.Modulus.Length + rp.Exponent.Length + 1))
            using (SHA256 sha = SHA256.Create())
            {
                ms.Write(rp.Modulus, 0, rp.Modulus.Length);
                ms.WriteByte((byte)'|');
                ms.Write(rp.Exponent, 0, rp.Exponent.Length);
                byte[] digest = sha.ComputeHash(ms.ToArray());
                // The digest goes through BitConverter.ToString, the zl.aox.Cf() text is removed
                // and the result is lowercased; the pinned set compares case-insensitively anyway.
                fp = BitConverter.ToString(digest).Replace(zl.aox.Cf(), string.Empty).ToLowerInvariant();
                return true;
            }
        }

        /// <summary>
        /// DPAPI entropy for the cached server key, bound to this machine's id so a
        /// cache file copied to another machine does not unwrap there.
        /// </summary>
        private static byte[] EffectiveServerKeyStoreEntropy()
        {
            // A null machine id falls back to the value from zl.aox.ie(), so the entropy is always
            // built.
            string mid = MachineFingerprintService.GetMachineId() ?? zl.aox.ie();
            return Encoding.UTF8.GetBytes(zl.aox.iU() + mid);
        }

        /// <summary>
        /// Fingerprints both built-in keys once for the pinned set; called from a static
        /// initializer, so it must not throw.
        /// </summary>
        private static HashSet<string> BuildPinnedServerKeyFingerprintSet()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string fp;
            if (TryFingerprintRsaPublicXml(zl.aox.iu(), out fp))
            {
                set.Add(fp);
            }
            string previousFp;
            if (TryFingerprintRsaPublicXml(zl.aox.iV(), out previousFp))
            {
                set.Add(previousFp);
            }
            return set;
        }

        /// <summary>
        /// Finds the JSON claims in a dotted token. The first segment is used unless it fails the
        /// start check or contains none of three markers; then the second segment is used, but only
        /// when the token has three or more parts.
        /// </summary>
        private static bool TryDecodeSignedPayload(string[] parts, out string json)
        {
            json = string.Empty;
            if (parts == null || parts.Length < 2)
            {
                return false;
            }

            // Only the first two segments are ever decoded, and no signature is checked here.
            json = Encoding.UTF8.GetString(DecodeBase64UrlSafe(parts[0]));
            if (!json.TrimStart().StartsWith(zl.aox.Jl(), StringComparison.Ordinal)
                || (!json.Contains(zl.aox.JM()) && !json.Contains(zl.aox.Jm()) && !json.Contains(zl.aox.JN())))
            {
                if (parts.Length >= 3)
                {
                    json = Encoding.UTF8.GetString(DecodeBase64UrlSafe(parts[1]));
                }
            }

            // A two-part token whose first segment fails the start check is rejected rather than
            // falling back.
            return !string.IsNullOrWhiteSpace(json)
                   && json.TrimStart().StartsWith(zl.aox.Jl(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Decodes base64url by mapping '-' and '_' back to standard characters and padding to a
        /// multiple of 4; returns an empty array on any error.
        /// </summary>
        private static byte[] DecodeBase64UrlSafe(string value)
        {
            try
            {
                string b64 = (value ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
                // A length of 2 or 3 modulo 4 gets padding appended; a length of 1 gets none and
                // fails to decode, giving an empty array.
                switch (b64.Length % 4)
                {
                    case 2: b64 += zl.aox.Jn(); break;
                    case 3: b64 += zl.aox.eu(); break;
                }
                return Convert.FromBase64String(b64);
            }
            catch
            {
                return new byte[0];
            }
        }
        /// <summary>
        /// Writes a file by writing a uniquely named temp file and then swapping it into place, so
        /// readers see either the old or the new content; the directory is created when missing.
        /// </summary>
        public static void WriteFileAtomic(string path, byte[] bytes)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Use a per-write unique temp filename so two simultaneous processes
            // can't clobber each other's in-flight temp file.
            string tmpPath = path + zl.aox.CX() + Guid.NewGuid().ToString(zl.aox.dm()).Substring(0, 8) + zl.aox.iF();
            // The temp name is the target path plus zl.aox.CX(), the first 8 characters of a new
            // GUID formatted with zl.aox.dm(), and zl.aox.iF().
            try
            {
                File.WriteAllBytes(tmpPath, bytes);

                // Retry the rename on transient I/O failures (AV scanner, Explorer
                // holding a handle); the last failure surfaces to the caller.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        // If another process creates the target between the Exists check and Move,
                        // Move throws IOException and the retry switches to Replace.
                        if (File.Exists(path))
                        {
                            // Replace with a null backup and ignoreMetadataErrors true swaps in
                            // the new content in one step.
                            File.Replace(tmpPath, path, null, true);
                        }
                        else
                        {
                            File.Move(tmpPath, path);
                        }
                        return;
                    }
                    catch (IOException) when (attempt < 3)
                    {
                        // Three waits of 25, 50 and 75 ms; a fourth IOException is not caught and
                        // reaches the caller, and non-I/O errors propagate at once.
                        Thread.Sleep(25 * (attempt + 1));
                    }
                }
            }
            finally
            {
                // After success the temp file is gone, so this is a no-op; after a failure it
                // removes the leftover temp file.
                TryDeleteFile(tmpPath);
            }
        }

        /// <summary>
        /// Best-effort delete: up to three attempts, with waits of 20 and 40 ms after I/O errors;
        /// other errors stop at once and nothing is thrown.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // After a successful delete the next pass finds no file and leaves the loop.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        break;
                    }
                    File.Delete(path);
                }
                catch (IOException)
                {
                    if (attempt == 2)
                    {
                        break;
                    }
                    Thread.Sleep(20 * (attempt + 1));
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Caller MUST hold _ioLock (or be inside WithVaultLock).
        /// </summary>
        private static void InvalidateLastWrittenGenerationLocked(long generation, string contentSignature)
        {
            long cur;
            do
            {
                // The compare-and-swap only raises the stored generation; if generation is below
                // the current value the loop ends without changing it, for example 400 against a
                // stored 500.
                cur = Interlocked.Read(ref _lastWrittenGeneration);
            } while (generation >= cur && Interlocked.CompareExchange(ref _lastWrittenGeneration, generation, cur) != cur);
            string sig = contentSignature;
            if (sig == null)
            {
                sig = string.Empty;
            }
            // The signature is replaced on every call, with null stored as an empty string.
            _lastWrittenContentSignature = sig;
        }

        /// <summary>
        /// Runs <paramref name="action"/> while holding the in-process IO lock and,
        /// when the test override is NOT active, the cross-process named mutex
        /// (waiting up to 5 seconds for it).
        /// </summary>
        private static T WithVaultLock<T>(Func<T> action, bool throwOnTimeout = false)
        {
            // The in-process lock is held for the whole action, so threads in this process also
            // wait here while another thread waits on the mutex.
            lock (_ioLock)
            {
                if (_testDirOverride != null)
                {
                    // Test mode: skip cross-process mutex; in-process _ioLock is enough.
                    return action();
                }

                Mutex mutex = null;
                bool acquired = false;
                try
                {
                    // The mutex is opened by the name from zl.aox.JO(); if creating it throws,
                    // mutex stays null and the action runs with only the in-process lock.
                    mutex = new Mutex(false, zl.aox.JO());
                    try
                    {
                        acquired = mutex.WaitOne(5000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex, left by a process that exited while holding it,
                        // still passes ownership to this thread, so it counts as acquired.
                        acquired = true;
                    }
                }
                catch
                {
                }

                try
                {
                    // After a timeout, callers with throwOnTimeout get TimeoutException; all
                    // others run the action without cross-process exclusion.
                    if (mutex != null && !acquired && throwOnTimeout)
                    {
                        throw new TimeoutException(zl.aox.Jo());
                    }
                    return action();
                }
                finally
                {
                    if (mutex != null)
                    {
                        // ReleaseMutex is called only when owned, because releasing an unowned
                        // mutex throws.
                        if (acquired)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                        try { mutex.Dispose(); } catch { }
                    }
                }
            }
        }

        private static Dictionary<string, object> BuildVaultRecordMap(SuiteSessionRecord record)
        {
            // Field names come from the zl.aox calls and must match the keys
            // JsonDeserializeVaultRecord reads; null strings are written as empty or default
            // values so the JSON always has every key.
            return new Dictionary<string, object>
            {
                { zl.aox.JP(), record.Version },
                { zl.aox.Jp(), record.Generation },
                { zl.aox.JQ(), record.SignedIn },
                { zl.aox.Jq(), record.ServerUrl ?? zl.aox.ID() },
                { zl.aox.JR(), record.Source ?? string.Empty },
                { zl.aox.Jr(), record.UpdatedUtcMs },
                { zl.aox.aM(), record.Username ?? string.Empty },
                { zl.aox.JS(), record.UserId },
                { zl.aox.JA(), record.Role ?? string.Empty },
                { zl.aox.JC(), record.PlanTier ?? zl.aox.Ic() },
                { zl.aox.Js(), record.ChatTranslationAllowed },
                { zl.aox.JT(), record.ChatTranslationTier ?? zl.aox.Ic() },
                { zl.aox.Jt(), record.AccessToken ?? string.Empty },
                { zl.aox.JU(), record.RefreshToken ?? string.Empty },
                { zl.aox.Ju(), record.DesktopLicenseToken ?? string.Empty },
                { zl.aox.JV(), record.DesktopSeatStatus ?? string.Empty },
                { zl.aox.Jv(), record.DesktopSeatErrorCode ?? string.Empty },
                { zl.aox.JW(), record.DesktopSeatMessage ?? string.Empty },
                { zl.aox.Jw(), record.DesktopCompanyName ?? string.Empty },
                { zl.aox.JX(), record.DesktopSeatDisplay ?? string.Empty },
                { zl.aox.Jx(), record.DesktopMaxDevices },
                { zl.aox.JY(), record.SoftReauthRequired },
                { zl.aox.Jy(), record.SoftReauthReason ?? string.Empty },
                { zl.aox.JZ(), record.ActiveWorkspaceId ?? string.Empty },
                { zl.aox.Jz(), record.ActiveWorkspaceName ?? string.Empty },
                { zl.aox.jA(), record.ActiveWorkspaceOwnerUsername ?? string.Empty }
            };
        }

        private static string JsonSerializeVaultRecord(SuiteSessionRecord record)
        {
            var map = BuildVaultRecordMap(record);
            return _jsSerializer.Serialize(map);
        }

        private static string JsonSerializeAuthStateShadow(SuiteSessionRecord record)
        {
            // The shadow carries only identity and status fields, never a token, and always writes
            // version 2; the username is blank when not signed in.
            var map = new Dictionary<string, object>
            {
                { zl.aox.JP(), 2 },
                { zl.aox.Jp(), record.Generation },
                { zl.aox.JQ(), record.SignedIn },
                { zl.aox.aM(), record.SignedIn ? (record.Username ?? string.Empty) : string.Empty },
                { zl.aox.Jq(), record.ServerUrl ?? zl.aox.ID() },
                { zl.aox.JR(), record.Source ?? string.Empty },
                { zl.aox.Jr(), record.UpdatedUtcMs },
                { zl.aox.JV(), record.DesktopSeatStatus ?? string.Empty }
            };
            return _jsSerializer.Serialize(map);
        }

        /// <summary>
        /// Rebuilds a record from vault or shadow JSON; missing keys take the GetString, GetInt,
        /// GetLong and GetBool defaults.
        /// </summary>
        private static SuiteSessionRecord JsonDeserializeVaultRecord(string json)
        {
            Dictionary<string, object> map = DeserializeMap(json);
            if (map == null)
            {
                return null;
            }

            // A record whose server is not a trusted origin keeps only its
            // Generation, so a sign-out in auth_state.json can still win over it.
            string rawUrlEarly = MapPreviousOriginToCurrent(GetString(map, zl.aox.Jq()));
            // The stored server is mapped from an earlier origin before the trust check, so
            // records saved under an earlier origin still load in full.
            if (!IsTrustedEvtarelOrigin(rawUrlEarly))
            {
                return new SuiteSessionRecord { Generation = GetLong(map, zl.aox.Jp()) };
            }

            SuiteSessionRecord parsed = new SuiteSessionRecord();
            // A missing or zero version is read as 1.
            parsed.Version = Math.Max(1, GetInt(map, zl.aox.JP()));
            parsed.Generation = GetLong(map, zl.aox.Jp());
            parsed.SignedIn = GetBool(map, zl.aox.JQ());
            parsed.ServerUrl = SanitizeTrustedServerUrl(rawUrlEarly);
            parsed.Source = GetString(map, zl.aox.JR());
            parsed.UpdatedUtcMs = GetLong(map, zl.aox.Jr());
            parsed.Username = GetString(map, zl.aox.aM());
            parsed.UserId = GetInt(map, zl.aox.JS());
            parsed.Role = GetString(map, zl.aox.JA());
            // A blank plan tier becomes the zl.aox.Ic() default, and a blank chat tier falls back
            // to the plan tier key and then to that default.
            parsed.PlanTier = FirstNonEmpty(GetString(map, zl.aox.JC()), zl.aox.Ic());
            parsed.ChatTranslationAllowed = GetBool(map, zl.aox.Js());
            parsed.ChatTranslationTier = FirstNonEmpty(GetString(map, zl.aox.JT()), GetString(map, zl.aox.JC()), zl.aox.Ic());
            parsed.AccessToken = GetString(map, zl.aox.Jt());
            parsed.RefreshToken = GetString(map, zl.aox.JU());
            parsed.DesktopLicenseToken = GetString(map, zl.aox.Ju());
            parsed.DesktopSeatStatus = GetString(map, zl.aox.JV());
            parsed.DesktopSeatErrorCode = GetString(map, zl.aox.Jv());
            parsed.DesktopSeatMessage = GetString(map, zl.aox.JW());
            parsed.DesktopCompanyName = GetString(map, zl.aox.Jw());
            parsed.DesktopSeatDisplay = GetString(map, zl.aox.JX());
            parsed.DesktopMaxDevices = GetInt(map, zl.aox.Jx());
            parsed.SoftReauthRequired = GetBool(map, zl.aox.JY());
            parsed.SoftReauthReason = GetString(map, zl.aox.Jy());
            parsed.ActiveWorkspaceId = GetString(map, zl.aox.JZ());
            parsed.ActiveWorkspaceName = GetString(map, zl.aox.Jz());
            parsed.ActiveWorkspaceOwnerUsername = GetString(map, zl.aox.jA());
            return parsed;
        }

        /// <summary>
        /// Parses a JSON object into a map with case-insensitive keys; blank input, a non-object,
        /// oversized input or a parse error all return null.
        /// </summary>
        private static Dictionary<string, object> DeserializeMap(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                Dictionary<string, object> map = _jsSerializer.Deserialize<Dictionary<string, object>>(json);
                if (map == null)
                {
                    return null;
                }

                // Copying with OrdinalIgnoreCase lets every claim and field lookup match keys in
                // any casing, and a later key that differs only in case overwrites an earlier one.
                return new Dictionary<string, object>(map, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the value's ToString() trimmed, or empty when the key is missing or null;
        /// numbers and booleans come back as text.
        /// </summary>
        private static string GetString(Dictionary<string, object> map, string key)
        {
            object value;
            if (map != null && map.TryGetValue(key, out value) && value != null)
            {
                return value.ToString().Trim();
            }
            return string.Empty;
        }

        private static int GetInt(Dictionary<string, object> map, string key)
        {
            object value;
            if (map != null && map.TryGetValue(key, out value) && value != null)
            {
                try
                {
                    // Numbers that do not fit, and text that is not an integer, throw and are
                    // turned into 0.
                    return Convert.ToInt32(value);
                }
                catch
                {
                }
            }
            return 0;
        }

        /// <summary>
        /// As GetInt but 64-bit, so millisecond timestamps and generations fit.
        /// </summary>
        private static long GetLong(Dictionary<string, object> map, string key)
        {
            object value;
            if (map != null && map.TryGetValue(key, out value) && value != null)
            {
                try
                {
                    return Convert.ToInt64(value);
                }
                catch
                {
                }
            }
            return 0L;
        }

        private static bool GetBool(Dictionary<string, object> map, string key)
        {
            object value;
            if (map != null && map.TryGetValue(key, out value) && value != null)
            {
                try
                {
                    // Accepts JSON booleans and the strings "true" and "false" in any case;
                    // anything else gives false.
                    return Convert.ToBoolean(value);
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    return values[i].Trim();
                }
            }
            return string.Empty;
        }

        public static IDisposable CreateWatcher(Action<SuiteSessionRecord> onExternalVaultChanged)
        {
            if (onExternalVaultChanged == null)
            {
                // A null callback is refused at once, before any file watching starts.
                throw new ArgumentNullException(zl.aox.ja());
            }

            return new SuiteSessionFileWatcher(onExternalVaultChanged);
        }

        /// <summary>
        /// Swaps in a test directory and resets the own-write markers to 0 and empty, then restores
        /// all three on dispose. Nested guards restore correctly only when disposed in reverse
        /// order.
        /// </summary>
        private sealed class DirOverrideGuard : IDisposable
        {
            private readonly string _previous;
            private readonly long _prevGen;
            private readonly string _prevSig;
            private bool _disposed;

            public DirOverrideGuard(string dirOverride)
            {
                _previous = _testDirOverride;
                _prevGen = Interlocked.Read(ref _lastWrittenGeneration);
                _prevSig = _lastWrittenContentSignature;
                // The override is set before the markers are reset, and WithVaultLock checks it to
                // skip the named mutex.
                _testDirOverride = dirOverride;
                Interlocked.Exchange(ref _lastWrittenGeneration, 0L);
                _lastWrittenContentSignature = string.Empty;
            }

            /// <summary>
            /// A second Dispose does nothing, so the saved state is restored once.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _testDirOverride = _previous;
                Interlocked.Exchange(ref _lastWrittenGeneration, _prevGen);
                _lastWrittenContentSignature = _prevSig;
            }
        }

        /// <summary>
        /// Watches the shared folder and, after a quiet period, reads the vault and hands the
        /// record to the callback when it differs from what was last seen and from this process's
        /// own last write.
        /// </summary>
        private sealed class SuiteSessionFileWatcher : IDisposable
        {
            private readonly Action<SuiteSessionRecord> _callback;

            private readonly FileSystemWatcher _watcher;

            /// <summary>
            /// Every relevant file event restarts this one-shot timer, so a burst of events
            /// produces a single read.
            /// </summary>
            private readonly Timer _debounceTimer;

            /// <summary>
            /// Highest generation seen so far; it only rises, together with the signature of the
            /// last record seen.
            /// </summary>
            private long _lastObservedGen;

            private string _lastObservedSig;

            private bool _disposed;

            private readonly object _sync = new object();

            public SuiteSessionFileWatcher(Action<SuiteSessionRecord> onExternalVaultChanged)
            {
                _callback = onExternalVaultChanged;
                // The baseline comes from a full Read, which can itself write the vault when
                // merging a sign-out or persisting a migration.
                SuiteSessionRecord seed = SuiteSessionVault.Read();
                _lastObservedGen = seed != null ? seed.Generation : 0L;
                _lastObservedSig = seed != null ? seed.ComputeContentSignature() : string.Empty;
                // Created stopped, so nothing fires until ScheduleSnapshot arms it.
                _debounceTimer = new Timer(OnDebounceTimer, null, Timeout.Infinite, Timeout.Infinite);
                // Watches only the top of the shared folder; FileName and Size filters are
                // included because the atomic writes arrive as renames and creations, not only as
                // content changes.
                _watcher = new FileSystemWatcher(SuiteSessionVault.SharedAuthDir)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter =
                        NotifyFilters.FileName
                        | NotifyFilters.Size
                        | NotifyFilters.LastWrite
                        | NotifyFilters.CreationTime
                };
                _watcher.Changed += OnFsEvent;
                _watcher.Created += OnFsEvent;
                _watcher.Deleted += OnFsEvent;
                _watcher.Renamed += OnRenamedEvent;
                _watcher.EnableRaisingEvents = true;
            }

            /// <summary>
            /// Matches the names used for VaultFilePath, AuthStateShadowPath and
            /// LegacyLicenseFilePath; temp files and the other legacy files are ignored.
            /// </summary>
            private static bool IsInteresting(string name)
            {
                string fileName = System.IO.Path.GetFileName(name ?? string.Empty);
                return string.Equals(fileName, zl.aox.ik(), StringComparison.OrdinalIgnoreCase)
                       || string.Equals(fileName, zl.aox.iL(), StringComparison.OrdinalIgnoreCase)
                       || string.Equals(fileName, zl.aox.il(), StringComparison.OrdinalIgnoreCase);
            }

            private void OnFsEvent(object sender, FileSystemEventArgs e)
            {
                if (!IsInteresting(e.Name))
                {
                    return;
                }
                ScheduleSnapshot();
            }

            private void OnRenamedEvent(object sender, RenamedEventArgs e)
            {
                // WriteFileAtomic lands through a rename from a temp name, so the new name is the
                // one that matches; the old name is checked too so renaming a watched file away is
                // also noticed.
                if (!IsInteresting(e.Name) && !IsInteresting(e.OldName))
                {
                    return;
                }
                ScheduleSnapshot();
            }

            private void ScheduleSnapshot()
            {
                lock (_sync)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    try
                    {
                        // Each call pushes the single firing 250 ms later, and events after
                        // Dispose are ignored.
                        _debounceTimer.Change(250, Timeout.Infinite);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Runs on a thread-pool thread; _sync keeps two firings and Dispose from overlapping.
            /// </summary>
            private void OnDebounceTimer(object state)
            {
                SuiteSessionRecord toEmit = null;
                lock (_sync)
                {
                    if (_disposed)
                    {
                        return;
                    }

                    // A null read, which happens only when Read returns nothing, is skipped and
                    // keeps the previous baseline.
                    SuiteSessionRecord snapshot = SuiteSessionVault.Read();
                    if (snapshot == null)
                    {
                        return;
                    }

                    long gen = snapshot.Generation;
                    string sig = snapshot.ComputeContentSignature();
                    // A record at or below this process's last generation with the same content
                    // signature is this process's own write, so it only updates the baseline.
                    if (gen <= SuiteSessionVault.LastWrittenGeneration
                        && string.Equals(sig, SuiteSessionVault.LastWrittenContentSignature, StringComparison.Ordinal))
                    {
                        _lastObservedGen = Math.Max(_lastObservedGen, gen);
                        _lastObservedSig = sig;
                        return;
                    }

                    // Either a higher generation or different content counts as a change, so a
                    // rewrite at the same generation with other fields is still reported.
                    bool genAdvanced = gen > _lastObservedGen;
                    bool sigChanged = !string.Equals(sig, _lastObservedSig, StringComparison.Ordinal);
                    if (genAdvanced || sigChanged)
                    {
                        _lastObservedGen = Math.Max(_lastObservedGen, gen);
                        _lastObservedSig = sig;
                        toEmit = snapshot;
                    }
                }

                // The callback runs outside _sync so a slow or re-entrant callback cannot block
                // Dispose or the next firing; its exceptions are swallowed.
                if (toEmit != null)
                {
                    try
                    {
                        _callback(toEmit);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// _disposed is set under _sync so a running or pending timer callback sees it and
            /// returns; the watcher and timer are then disposed outside the lock.
            /// </summary>
            public void Dispose()
            {
                lock (_sync)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    _disposed = true;
                }

                try
                {
                    // Events are switched off before disposal so no new handler calls start during
                    // teardown.
                    _watcher.EnableRaisingEvents = false;
                }
                catch
                {
                }
                try
                {
                    _watcher.Dispose();
                }
                catch
                {
                }
                try
                {
                    _debounceTimer.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
