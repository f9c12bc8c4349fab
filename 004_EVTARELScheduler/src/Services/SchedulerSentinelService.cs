/*
 * Turns unhandled host errors and manual reports into masked error reports, writing each to a
 * size-rotated local text log and to a DPAPI-protected spool file tagged with the current account
 * scope. CaptureException drives the path: BuildPayload masks and truncates fields, ShouldSuppress
 * applies a per-key window and an hourly cap, then the log and spool writes run and a background
 * flush may start. FlushPendingReportsAsync reads session providers registered by
 * ConfigureSession, or the local vault and license store, and posts, oldest first, only files
 * whose scope matches. Separate locks guard breadcrumbs, throttling, configuration, the log and
 * hooks, and a semaphore allows one flush at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Scheduler tarafındaki EVTAREL.Sentinel istemcisi.
    ///
    /// Sorumlulukları:
    ///   1. Host process'in AppDomain.CurrentDomain.UnhandledException /
    ///      Application.ThreadException / TaskScheduler.UnobservedTaskException
    ///      üzerinden yakalanmamış hataları otomatik olarak raporlar
    ///      (thread-safe dedup + 10/saat throttle).
    ///   2. İş kuralı tarafından manuel olarak verilen
    ///      <see cref="ReportHandledException"/> çağrıları da aynı kanal üzerinden
    ///      gönderilir (dedup + throttle uygulanır).
    ///   3. Her rapor %LocalAppData%\EVTAREL-Otomasyon\hatalar\ScheduledCMP.log dosyasına eklenir
    ///      ve %LocalAppData%\EVTAREL-Otomasyon\hatalar\sentinel-spool altına spool edilir
    ///      (DPAPI korumalı). Sunucu 2xx dönmezse dosya bir sonraki flush'ta yeniden denenir.
    ///
    /// Onay gereksinimi YOKTUR: gönderim otomatiktir.
    ///
    /// Endpoint: POST /api/v1/desktop-errors.
    /// </summary>
    public sealed class SchedulerSentinelService : IDisposable
    {
        #region Sabitler

        /// <summary>
        /// Bounds the breadcrumb queue: RecordBreadcrumb drops the oldest entry before adding once
        /// the count reaches this, so a payload carries at most 25 lines.
        /// </summary>
        public const int MaxBreadcrumbs = 25;
        /// <summary>
        /// EnforceSpoolLimit keeps only this many newest .sentinel files after each spool write;
        /// with 12 files on disk the two with the lowest names, which carry the oldest timestamps,
        /// are deleted whatever their account scope.
        /// </summary>
        public const int MaxPendingFiles = 10;                       // spool üst sınırı
        /// <summary>
        /// ShouldSuppress refuses a non-fatal report once this many reports were accepted in the
        /// trailing hour, so the eleventh distinct report within an hour is dropped; fatal reports
        /// are neither counted nor capped.
        /// </summary>
        public const int MaxReportsPerHour = 10;
        /// <summary>
        /// A non-fatal report whose dedup key was accepted within this window is dropped; a key is
        /// forgotten only when a later ShouldSuppress call finds it more than ten minutes old.
        /// </summary>
        public static readonly TimeSpan DedupeWindow = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Default for MaxLocalLogFileBytes; once the log is at least this size, the next append
        /// rotates it first.
        /// </summary>
        public const long DefaultMaxLocalLogBytes = 2L * 1024 * 1024; // 2 MB; aşımda rotation
        /// <summary>
        /// Number of numbered backups kept by RotateLocalLogIfNeededLocked; the live log plus three
        /// backups bound local log disk use to roughly four times the threshold.
        /// </summary>
        public const int MaxRolledLogFiles = 3;

        /// <summary>
        /// Prefix written before every DPAPI blob in a spool file; ReadSpoolFile returns null for
        /// any file that doesn't start with exactly these bytes or is no longer than them.
        /// </summary>
        private static readonly byte[] DpapiMagicHeader = { 0x50, 0x4D, 0x44, 0x53, 0x50, 0x31, 0x00 }; // "PMDSP1\0"
        /// <summary>
        /// Every masking pattern is built with this match timeout; if any pattern exceeds it,
        /// SanitizeText returns one fixed placeholder for the whole input instead of partly masked
        /// text.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Matches --token, whitespace and the following value; SanitizeText replaces the whole
        /// match, flag included, so "run --token abc" becomes "run [REDACTED]".
        /// </summary>
        private static readonly Lazy<Regex> CliTokenRegex = new Lazy<Regex>(() => new Regex(@"(?i)(--token\s+)\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches the word bearer, whitespace and a base64 or url-safe run; it runs before the JWT
        /// pattern, so "Bearer eyJ..." becomes one [REDACTED] rather than a JWT marker.
        /// </summary>
        private static readonly Lazy<Regex> BearerRegex = new Lazy<Regex>(() => new Regex(@"(?i)bearer\s+[A-Za-z0-9+/=_\-.]+", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches a segment starting eyJ with at least 8 more characters, a dot, a second segment
        /// of at least 8, and an optional third segment, the encoded header.payload[.signature]
        /// shape.
        /// </summary>
        private static readonly Lazy<Regex> JwtTokenRegex = new Lazy<Regex>(() => new Regex(@"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}(?:\.[A-Za-z0-9_-]+)?", RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches whole-word tokens that start with one of the two literal prefixes in the
        /// pattern, followed by two or three dot-separated base64url segments.
        /// </summary>
        private static readonly Lazy<Regex> SignedLicenseOrSessionTokenRegex = new Lazy<Regex>(() => new Regex(@"\b(?:PMDML1|PMDSS1)\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+(?:\.[A-Za-z0-9_-]+)?\b", RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// The lazy quantifier stops at the first END line, so two separate key blocks become two
        /// markers and any text between them survives.
        /// </summary>
        private static readonly Lazy<Regex> PemKeyBlockRegex = new Lazy<Regex>(() => new Regex(@"-----BEGIN[A-Z ]+PRIVATE KEY-----[\s\S]*?-----END[A-Z ]+PRIVATE KEY-----", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Masks a whole RSAKeyValue XML element, matching non-greedily across line breaks,
        /// whatever parameters it contains.
        /// </summary>
        private static readonly Lazy<Regex> RsaXmlBlockRegex = new Lazy<Regex>(() => new Regex(@"<RSAKeyValue>[\s\S]*?</RSAKeyValue>", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches the literal prefix followed by at least 30 key characters; shorter runs are left
        /// as they are.
        /// </summary>
        private static readonly Lazy<Regex> GoogleApiKeyRegex = new Lazy<Regex>(() => new Regex(@"AIza[0-9A-Za-z_\-]{30,}", RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches whole-word keys starting with one of the listed literal prefixes and continuing
        /// with at least 8 key characters.
        /// </summary>
        private static readonly Lazy<Regex> PrefixedApiKeyRegex = new Lazy<Regex>(() => new Regex(@"\b(?:ghp_|github_pat_|gho_|sk_live_|sk_test_|xoxb-|xoxp-)[A-Za-z0-9_\-]{8,}\b", RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches, as one word, 6 to 12 digits, a colon and at least 20 token characters; a clock
        /// time such as 12:30 doesn't match because both lengths fall short.
        /// </summary>
        private static readonly Lazy<Regex> TelegramBotTokenRegex = new Lazy<Regex>(() => new Regex(@"\b[0-9]{6,12}:[A-Za-z0-9_\-]{20,}\b", RegexOptions.Compiled, RegexTimeout));
        // İmzalı blob URL'i, endpoint host'u ne olursa olsun sanitize edilir.
        private static readonly Lazy<Regex> PresignedQueryRegex = new Lazy<Regex>(() => new Regex(@"(?i)(?:[?&](?:sig|signature|sv=|se=|sp=|sr=|sktid=|sktoid=|skt=|ske=)[^\s&#]*)+", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> PragmaKeyRegex = new Lazy<Regex>(() => new Regex(@"(?i)(PRAGMA\s+key\s*=\s*)['""][^'""]+['""]", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        private static readonly Lazy<Regex> UrlCredRegex = new Lazy<Regex>(() => new Regex(@"(?i)(https?://)[^:/\s@]+:[^@/\s]+@", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches the literal link form, a plus sign and at least 8 code characters; the whole
        /// link is replaced.
        /// </summary>
        private static readonly Lazy<Regex> TelegramPrivateLinkRegex = new Lazy<Regex>(() => new Regex(@"(?i)t\.me/\+[A-Za-z0-9_\-]{8,}", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Matches C:\Users\ plus the next path segment; SanitizeText keeps the prefix and masks
        /// only that segment, so C:\Users\name\AppData becomes C:\Users\[REDACTED]\AppData.
        /// </summary>
        private static readonly Lazy<Regex> WindowsUserPathRegex = new Lazy<Regex>(() => new Regex(@"(?i)C:\\Users\\[^\\\s]+", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));
        /// <summary>
        /// Catch-all run last: a listed key name, = or :, optional spaces and the value up to
        /// whitespace, quote, comma or semicolon become one [REDACTED], so "password=abc;x=1"
        /// becomes "[REDACTED];x=1".
        /// </summary>
        private static readonly Lazy<Regex> GenericSecretRegex = new Lazy<Regex>(() => new Regex(@"(?i)(api[_-]?key|password|secret|refresh_token|session[_-]?token|fingerprint[_-]?key|license_key|license[_-]?token|access[_-]?token|internal[_-]?key|apiKey|secretKey|token)([=:]\s*)['""]?[^\s'"",;]+", RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout));

        /// <summary>
        /// Creates the process-wide instance on first access through the private constructor;
        /// Lazy's default mode makes that creation thread-safe, and after Dispose the same disposed
        /// object keeps being returned.
        /// </summary>
        private static readonly Lazy<SchedulerSentinelService> _lazyInstance = new Lazy<SchedulerSentinelService>(() => new SchedulerSentinelService());
        /// <summary>AddIn ömrü boyunca tek paylaşılan kanal örneği.</summary>
        public static SchedulerSentinelService Instance => _lazyInstance.Value;

        #endregion

        #region Alanlar

        /// <summary>
        /// Target of AppendLocalLogEntry and base name for the .1 to .3 rotation files.
        /// </summary>
        private readonly string _logFilePath;
        /// <summary>
        /// Directory written by SpoolToDisk and scanned for *.sentinel files by
        /// FlushPendingReportsAsync and EnforceSpoolLimit.
        /// </summary>
        private readonly string _spoolDir;
        /// <summary>
        /// When true, CaptureException returns false before building anything and
        /// FlushPendingReportsAsync returns 0, so no log, spool or network work happens; only the
        /// test-detected singleton sets it.
        /// </summary>
        private readonly bool _suppressSpoolAndNetwork;
        private readonly HttpClient _http;
        /// <summary>
        /// Dispose disposes the client only when this is true.
        /// </summary>
        private readonly bool _ownsHttp;
        /// <summary>
        /// Initial and maximum count of one; FlushPendingReportsAsync takes it with a zero timeout,
        /// so a second concurrent flush returns 0 at once instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim _flushGate = new SemaphoreSlim(1, 1);   // spool boşaltma için yalnız bir iş parçacığı
        private readonly object _breadcrumbLock = new object();
        private readonly object _gateLock = new object();
        private readonly object _configLock = new object();
        private readonly object _logLock = new object();
        private readonly object _hookLock = new object();

        /// <summary>
        /// Formatted breadcrumb lines, oldest first; guarded by _breadcrumbLock.
        /// </summary>
        private readonly Queue<string> _breadcrumbs = new Queue<string>(MaxBreadcrumbs + 1);
        /// <summary>
        /// Dedup key mapped to the UTC time it was first accepted; guarded by _gateLock and pruned
        /// of entries older than DedupeWindow on each check.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recentDedupKeys = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// UTC times of accepted non-fatal reports in the order accepted, so the oldest sits at the
        /// front for dequeuing; guarded by _gateLock.
        /// </summary>
        private readonly Queue<DateTime> _recentHourTimestamps = new Queue<DateTime>();

        /// <summary>
        /// Prevents double subscription; read and written only under _hookLock.
        /// </summary>
        private bool _hooksAttached;
        /// <summary>
        /// Providers set by ConfigureSession and read under _configLock; when the url, primary and
        /// secondary providers are all null, GetSessionProviders and ComputeAccountScope fall back
        /// to the local vault and license store.
        /// </summary>
        private Func<string> _getServerUrl;
        private Func<string> _getPrimaryToken;
        private Func<string> _getSecondaryToken;
        private Func<string> _getPlanTier;
        private Func<int> _getDpiScale;
        private Func<string> _getAccountTag;
        /// <summary>
        /// Scope computed at ConfigureSession time; ComputeAccountScope returns it only when no
        /// account tag, vault match or token produces a scope.
        /// </summary>
        private string _activeAccountScope;
        /// <summary>
        /// Overrides from ConfigureSession; a null or whitespace value makes BuildPayload and
        /// GetSessionProviders use the fixed defaults instead.
        /// </summary>
        private string _appVersionOverride;
        private string _buildIdOverride;
        private string _gitCommitOverride;
        /// <summary>
        /// Set once by Dispose; CaptureException, FlushPendingReportsAsync and AttachHostHooks
        /// check it and do nothing afterwards.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Test'lerde zaman kaymasını simüle etmek için kullanılır. Üretimde
        /// DateTime.UtcNow döner.
        /// </summary>
        internal Func<DateTime> UtcNowProvider { get; set; } = () => DateTime.UtcNow;
        /// <summary>
        /// Rotation threshold read by RotateLocalLogIfNeededLocked before each append; internal so
        /// tests can lower it.
        /// </summary>
        internal long MaxLocalLogFileBytes { get; set; } = DefaultMaxLocalLogBytes;

        #endregion

        #region Yapıcı / yaşam döngüsü

        /// <summary>
        /// Used only by Instance. When IsUnderMsTest is true, both paths go under the temp folder
        /// in a subfolder named by the process id and spool and network work is suppressed;
        /// otherwise the per-user default paths apply. IsUnderMsTest is evaluated separately for
        /// each argument.
        /// </summary>
        private SchedulerSentinelService()
            : this(IsUnderMsTest()
                    ? Path.Combine(Path.GetTempPath(), "EVTAREL-Otomasyon", Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture), "ScheduledCMP.log")
                    : GetDefaultLogFilePath(),
                   IsUnderMsTest()
                    ? Path.Combine(Path.GetTempPath(), "EVTAREL-Otomasyon", Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture))
                    : GetDefaultSpoolDirectory(),
                   null,
                   IsUnderMsTest())
        {
        }

        /// <summary>
        /// Test ve DI senaryoları için — özel log yolu, spool dizini ve HttpClient enjekte edilebilir.
        /// </summary>
        public SchedulerSentinelService(string logFilePath, string spoolDirectory, HttpClient httpClient = null)
            : this(logFilePath, spoolDirectory, httpClient, suppressSpoolAndNetwork: false)
        {
        }

        /// <summary>
        /// Shared by both construction paths; null or whitespace paths fall back to the per-user
        /// defaults, so the injecting constructor called with nulls still writes to the standard
        /// locations.
        /// </summary>
        private SchedulerSentinelService(string logFilePath, string spoolDirectory, HttpClient httpClient, bool suppressSpoolAndNetwork)
        {
            _logFilePath = string.IsNullOrWhiteSpace(logFilePath) ? GetDefaultLogFilePath() : logFilePath;
            _spoolDir = string.IsNullOrWhiteSpace(spoolDirectory) ? GetDefaultSpoolDirectory() : spoolDirectory;
            _suppressSpoolAndNetwork = suppressSpoolAndNetwork;

            if (httpClient != null)
            {
                _http = httpClient;
                _ownsHttp = false;
            }
            else
            {
                // Without an injected client, one is obtained from HttpClientFactory with a
                // 15-second argument; _ownsHttp is set to false in this branch too, and Dispose
                // reads that flag.
                _http = HttpClientFactory.Get(TimeSpan.FromSeconds(15));
                _ownsHttp = false;
            }
        }

        /// <summary>
        /// Test ortamını tespit eder: process adı, entry assembly adı ve
        /// yüklü test framework assembly'leri kontrol edilir.
        /// </summary>
        internal static bool IsUnderMsTest()
        {
            // Checks three sources in turn (the process name, the entry assembly name, then every
            // loaded assembly name) and returns true on the first hit; any exception during
            // inspection makes the result false.
            try
            {
                string procName = Process.GetCurrentProcess().ProcessName ?? string.Empty;
                if (procName.StartsWith("_TestTempFiles", StringComparison.OrdinalIgnoreCase)
                    || procName.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                    || procName.StartsWith("dotnet", StringComparison.OrdinalIgnoreCase)
                    || procName.IndexOf("ms-test", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                // GetEntryAssembly returns null when the process was started from unmanaged code,
                // as with a native host loading an add-in; that case falls through to the assembly
                // scan.
                Assembly entry = Assembly.GetEntryAssembly();
                string entryName = entry != null ? entry.GetName().Name : null;
                if (!string.IsNullOrEmpty(entryName))
                {
                    if (entryName.StartsWith("_TestTempFiles", StringComparison.OrdinalIgnoreCase)
                        || entryName.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                        || entryName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // Scans every assembly loaded in the current AppDomain; names are compared
                // exactly, except the test-project prefix, which matches any assembly starting
                // with it.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string n = a.GetName().Name;
                    if (string.IsNullOrEmpty(n)) continue;
                    if (string.Equals(n, "MSTest.TestFramework", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n, "MSTestV2", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(n, "VSTest", StringComparison.OrdinalIgnoreCase)
                        || n.StartsWith("EVTAREL.Scheduler.Tests.", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Per-user default log path under LocalApplicationData, also the fallback when a
        /// constructor receives a null or whitespace path.
        /// </summary>
        public static string GetDefaultLogFilePath()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EVTAREL-Otomasyon",
                "hatalar",
                "ScheduledCMP.log");

        /// <summary>
        /// Per-user default spool directory, next to the log in the same folder.
        /// </summary>
        public static string GetDefaultSpoolDirectory()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EVTAREL-Otomasyon",
                "hatalar",
                "sentinel-spool");

        #endregion

        #region Oturum bilgisini yapılandırma (Bootstrap aktif ederken geçilir)

        /// <summary>
        /// Scheduler AddIn'inin Sentinel rapor gönderimi için ihtiyaç
        /// duyduğu sunucu adresi ve aktif access/lisans token'ını
        /// sağlayıcıları kaydeder. Token'lar bu servis tarafından
        /// hiçbir şekilde loglanmaz; payload'a da EKLENMEZ (sadece header).
        /// </summary>
        public void ConfigureSession(
            Func<string> getServerUrl,
            Func<string> getPrimaryToken,
            Func<string> getSecondaryToken = null,
            Func<string> getPlanTier = null,
            Func<int> getDpiScale = null,
            string appVersion = null,
            string buildId = null,
            string gitCommit = null,
            Func<string> getAccountTag = null)
        {
            // The scope is computed from the new providers before taking the lock, so provider
            // calls don't run while _configLock is held; only the providers passed here are used,
            // not the vault.
            string accountScope = ComputeAccountScopeFromProviders(getServerUrl, getPrimaryToken, getSecondaryToken, getAccountTag);
            // All fields are replaced together under one lock so readers never mix providers from
            // two calls; passing null for an optional provider clears any earlier one.
            lock (_configLock)
            {
                _getServerUrl = getServerUrl;
                _getPrimaryToken = getPrimaryToken;
                _getSecondaryToken = getSecondaryToken;
                _getPlanTier = getPlanTier;
                _getDpiScale = getDpiScale;
                _getAccountTag = getAccountTag;
                _activeAccountScope = accountScope;
                _appVersionOverride = appVersion;
                _buildIdOverride = buildId;
                _gitCommitOverride = gitCommit;
            }
        }

        /// <summary>
        /// Hesap kapsamı: önce kayıtlı hesap etiketi ("sunucu|kullanıcı" biçiminde);
        /// sağlayıcı yoksa vault oturum kimliği; ardından jeton parmak izi; ardından
        /// aktif oturum kapsamı; en son vault kullanıcısı veya yalnız sunucu adresi.
        /// </summary>
        private string ComputeAccountScope(string serverUrl, string primaryToken, string secondaryToken)
        {
            Func<string> accountTagProvider;
            string activeScope;
            bool hasPersistentProviders;
            // Copies the configuration under _configLock and releases it before calling any
            // provider or the vault, so a slow or re-entrant provider can't hold the lock.
            lock (_configLock)
            {
                accountTagProvider = _getAccountTag;
                activeScope = _activeAccountScope;
                hasPersistentProviders = _getServerUrl != null || _getPrimaryToken != null || _getSecondaryToken != null;
            }

            string provisionalServerUrl = (serverUrl ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();
            string tagFromConfigurator = string.Empty;
            if (accountTagProvider != null)
            {
                try { tagFromConfigurator = (accountTagProvider() ?? string.Empty).Trim().ToLowerInvariant(); }
                catch { /* kimlik sağlayıcı hatası kapsamı bozmaz */ }
            }

            if (!string.IsNullOrEmpty(tagFromConfigurator))
            {
                return string.IsNullOrEmpty(provisionalServerUrl)
                    ? tagFromConfigurator
                    : provisionalServerUrl + "|" + tagFromConfigurator;
            }

            // The vault is consulted at this step only when no url or token provider is
            // configured; a signed-in vault user on a different server is ignored here so the
            // report isn't tagged with that account.
            if (!hasPersistentProviders)
            {
                try
                {
                    SuiteSessionRecord vaultSession = SuiteSessionVault.Read();
                    if (vaultSession != null && vaultSession.SignedIn && !string.IsNullOrWhiteSpace(vaultSession.Username))
                    {
                        string vaultServerUrl = !string.IsNullOrWhiteSpace(vaultSession.ServerUrl)
                            ? vaultSession.ServerUrl.Trim().TrimEnd('/').ToLowerInvariant()
                            : string.Empty;
                        bool sameServer = string.IsNullOrEmpty(vaultServerUrl)
                                          || string.IsNullOrEmpty(provisionalServerUrl)
                                          || string.Equals(vaultServerUrl, provisionalServerUrl, StringComparison.OrdinalIgnoreCase);
                        if (sameServer)
                        {
                            string normalizedServerUrl = !string.IsNullOrEmpty(provisionalServerUrl)
                                ? provisionalServerUrl
                                : vaultServerUrl;
                            string normalizedUser = vaultSession.Username.Trim().ToLowerInvariant();
                            return string.IsNullOrEmpty(normalizedServerUrl)
                                ? normalizedUser
                                : normalizedServerUrl + "|" + normalizedUser;
                        }
                    }
                }
                catch { /* vault bilgisi kullanılamıyorsa jeton parmak izine düşülür */ }
            }

            // The primary token wins and the secondary is used only when primary is null or
            // whitespace; BuildAccountScope with a null tag turns it into a tk: fingerprint.
            string fallbackToken = !string.IsNullOrWhiteSpace(primaryToken) ? primaryToken : secondaryToken;
            if (!string.IsNullOrWhiteSpace(fallbackToken))
            {
                string tokenScope = BuildAccountScope(provisionalServerUrl, fallbackToken, null);
                if (!string.IsNullOrEmpty(tokenScope))
                {
                    return tokenScope;
                }
            }

            // Önceki bir oturumun kapsamı varsa onu sürdür
            if (!string.IsNullOrEmpty(activeScope))
            {
                // Reached only when there's no tag and no token; the scope stored by
                // ConfigureSession keeps reports tied to the account configured then.
                return activeScope;
            }

            // Kimlik sağlayıcı ve jeton yoksa vault oturum kimliğine düşülür.
            try
            {
                // Second vault read, now regardless of configured providers and without the
                // same-server check; a vault URL, when present, replaces the provisional one.
                SuiteSessionRecord vaultSession = SuiteSessionVault.Read();
                if (vaultSession != null && vaultSession.SignedIn)
                {
                    string vaultServerUrl = !string.IsNullOrWhiteSpace(vaultSession.ServerUrl)
                        ? vaultSession.ServerUrl.Trim().TrimEnd('/').ToLowerInvariant()
                        : provisionalServerUrl;
                    string vaultUser = (vaultSession.Username ?? string.Empty).Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(vaultUser))
                    {
                        return string.IsNullOrEmpty(vaultServerUrl) ? vaultUser : vaultServerUrl + "|" + vaultUser;
                    }
                }
            }
            catch { /* kimlik tespitinde hata → sunucu kapsamı kalır */ }

            // Last resort: the normalized server URL alone, or an empty string;
            // FlushPendingReportsAsync treats a spool file with an empty scope as matching any
            // session.
            return provisionalServerUrl;
        }

        /// <summary>Sağlayıcıların değerlerini okuyup hesap kapsamı üretir.</summary>
        private static string ComputeAccountScopeFromProviders(
            Func<string> getServerUrl,
            Func<string> getPrimaryToken,
            Func<string> getSecondaryToken,
            Func<string> getAccountTag)
        {
            string serverUrl = string.Empty;
            string primaryToken = string.Empty;
            string fallbackToken = string.Empty;
            string accountTag = string.Empty;
            // Each provider runs in its own try, so one that throws or returns null leaves only
            // that value empty.
            try { serverUrl = (getServerUrl != null ? getServerUrl() : string.Empty) ?? string.Empty; } catch { }
            try { accountTag = (getAccountTag != null ? getAccountTag() : string.Empty) ?? string.Empty; } catch { }
            try { primaryToken = (getPrimaryToken != null ? getPrimaryToken() : string.Empty) ?? string.Empty; } catch { }
            try { fallbackToken = (getSecondaryToken != null ? getSecondaryToken() : string.Empty) ?? string.Empty; } catch { }

            // Unlike ComputeAccountScope there is no vault fallback here; the primary token is
            // preferred and the secondary used when primary is blank.
            return BuildAccountScope(serverUrl, !string.IsNullOrWhiteSpace(primaryToken) ? primaryToken : fallbackToken, accountTag);
        }

        /// <summary>Sunucu adresi + hesap etiketi ya da jetonun SHA-256 parmak izinden kapsam üretir.</summary>
        private static string BuildAccountScope(string serverUrl, string accessToken, string accountTag)
        {
            string normalizedServer = (serverUrl ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();
            string normalizedTag = (accountTag ?? string.Empty).Trim().ToLowerInvariant();

            if (!string.IsNullOrEmpty(normalizedTag))
            {
                return string.IsNullOrEmpty(normalizedServer) ? normalizedTag : normalizedServer + "|" + normalizedTag;
            }

            string normalizedToken = (accessToken ?? string.Empty).Trim();
            // No tag and no token: the scope is just the normalized server, which may be empty.
            if (string.IsNullOrEmpty(normalizedToken))
            {
                return normalizedServer;
            }

            using (var sha = SHA256.Create())
            {
                string tokenPrint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalizedToken)))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant()
                    .Substring(0, 16);
                string tokenScope = "tk:" + tokenPrint;
                return string.IsNullOrEmpty(normalizedServer) ? tokenScope : normalizedServer + "|" + tokenScope;
            }
        }

        /// <summary>
        /// Yerel lisans bilgisindeki sunucu adresi; yoksa üretim sunucusu.
        /// </summary>
        private static string GetServerUrlFromLocal()
        {
            // Returns the license's server URL without trailing slashes; with no license, a blank
            // URL or any exception, a fixed default address is returned, so the result is never
            // empty.
            try
            {
                LicenseInfo license = LicenseService.Instance.CurrentLicense;
                if (license != null && !string.IsNullOrWhiteSpace(license.ServerUrl))
                {
                    return license.ServerUrl.Trim().TrimEnd('/');
                }
            }
            catch { /* üretim adresine düşülür */ }

            return "https://pmdoffice.com";
        }

        /// <summary>
        /// Tries the current license, then the vault record, each in its own try; returns an empty
        /// string when neither has a non-blank plan tier.
        /// </summary>
        private static string GetPlanTierFromSession()
        {
            try
            {
                LicenseInfo license = LicenseService.Instance.CurrentLicense;
                if (license != null && !string.IsNullOrWhiteSpace(license.PlanTier))
                {
                    return license.PlanTier.Trim();
                }
            }
            catch { }

            try
            {
                SuiteSessionRecord local = SuiteSessionVault.Read();
                if (local != null && !string.IsNullOrWhiteSpace(local.PlanTier))
                {
                    return local.PlanTier.Trim();
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Fixed value used when ConfigureSession gave no appVersion; it feeds both the payload's
        /// AppVersion and the X-Client-Version header.
        /// </summary>
        private static string GetAppVersionFromAssembly()
        {
            return "2.16.0.0";
        }

        /// <summary>
        /// Fixed fallback for BuildId when ConfigureSession supplied none.
        /// </summary>
        private static string GetBuildIdFromAssembly()
        {
            return "local";
        }

        /// <summary>
        /// Fixed fallback for GitCommit when ConfigureSession supplied none.
        /// </summary>
        private static string GetGitCommitFromAssembly()
        {
            return "unknown";
        }

        #endregion

        #region AppDomain / ThreadException / UnobservedTaskException kancaları

        /// <summary>
        /// Subscribes the three handlers at most once; a repeat call or a call after Dispose does
        /// nothing. The handlers are instance methods, so the process-wide events keep this
        /// instance reachable until DetachHostHooks.
        /// </summary>
        public void AttachHostHooks()
        {
            lock (_hookLock)
            {
                if (_hooksAttached || _disposed)
                {
                    return;
                }

                _hooksAttached = true;
                AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
                Application.ThreadException += OnWinFormsThreadException;
                TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            }
        }

        /// <summary>
        /// Unsubscribes only when attached; each removal has its own try so one failure doesn't
        /// leave the others subscribed. Dispose calls this.
        /// </summary>
        public void DetachHostHooks()
        {
            lock (_hookLock)
            {
                if (!_hooksAttached)
                {
                    return;
                }

                _hooksAttached = false;
                try { AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandledException; } catch { }
                try { Application.ThreadException -= OnWinFormsThreadException; } catch { }
                try { TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException; } catch { }
            }
        }

        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject can be any object; a non-Exception value is wrapped in a new
                // Exception carrying its ToString text.
                Exception ex = e != null ? e.ExceptionObject as Exception : null;
                if (ex == null)
                {
                    ex = new Exception(e != null && e.ExceptionObject != null
                        ? e.ExceptionObject.ToString()
                        : "Unknown AppDomain exception");
                }

                // When the runtime is terminating, the report is marked fatal, bypasses dedup and
                // the hourly cap, and starts no background flush; it stays in the spool for a
                // later flush.
                bool fatal = e != null && e.IsTerminating;
                CaptureException(ex, "AppDomain.UnhandledException", fatal, triggerAsyncFlush: !fatal);
            }
            catch { }
        }

        private void OnWinFormsThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try
            {
                if (e == null || e.Exception == null) return;
                CaptureException(e.Exception, "Application.ThreadException", isFatal: false, triggerAsyncFlush: true);
            }
            catch { }
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                if (e == null || e.Exception == null) return;
                CaptureException(e.Exception, "TaskScheduler.UnobservedTaskException", isFatal: false, triggerAsyncFlush: true);
                // Called after capture so the runtime treats the task exception as observed and
                // its unobserved-exception policy doesn't escalate it.
                e.SetObserved();
            }
            catch { }
        }

        #endregion

        #region Breadcrumb yönetimi

        /// <summary>
        /// Masks both parts, caps the category at 32 and the flattened detail at 180 characters,
        /// stamps the line with UtcNowProvider in round-trip format and enqueues it; an empty
        /// category becomes Breadcrumb. Failures are swallowed so callers never see an exception.
        /// </summary>
        public void RecordBreadcrumb(string category, string detail)
        {
            try
            {
                string cat = SanitizeText(category).Trim();
                if (string.IsNullOrEmpty(cat)) cat = "Breadcrumb";
                if (cat.Length > 32) cat = cat.Substring(0, 32);

                // Line breaks become spaces so each breadcrumb stays a single line in the payload
                // and the log.
                string msg = SanitizeText(detail).Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (msg.Length > 180) msg = msg.Substring(0, 180);

                string stamp = string.Format(CultureInfo.InvariantCulture, "{0:o} [{1}] {2}", UtcNowProvider(), cat, msg);
                lock (_breadcrumbLock)
                {
                    // A loop rather than a single check keeps the bound even if the queue ever
                    // held more; the oldest entry goes first.
                    while (_breadcrumbs.Count >= MaxBreadcrumbs)
                    {
                        _breadcrumbs.Dequeue();
                    }
                    _breadcrumbs.Enqueue(stamp);
                }
            }
            catch { }
        }

        public IReadOnlyList<string> GetBreadcrumbsSnapshot()
        {
            // Returns an array copy taken under the lock, so later RecordBreadcrumb calls don't
            // change a snapshot already in a payload.
            lock (_breadcrumbLock)
            {
                return _breadcrumbs.ToArray();
            }
        }

        #endregion

        #region Sanitize ve istisna tespiti

        /// <summary>
        /// Null or empty input gives an empty string, so callers can pass nullable fields. Patterns
        /// run in a fixed order, each on the previous output; a timeout in any of them discards the
        /// whole text for a single placeholder.
        /// </summary>
        public static string SanitizeText(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            try
            {
                string s = input;
                s = CliTokenRegex.Value.Replace(s, "[REDACTED]");
                s = BearerRegex.Value.Replace(s, "[REDACTED]");
                s = JwtTokenRegex.Value.Replace(s, "[REDACTED_JWT]");
                s = SignedLicenseOrSessionTokenRegex.Value.Replace(s, "[REDACTED_SIGNED_TOKEN]");
                s = PemKeyBlockRegex.Value.Replace(s, "[REDACTED_PRIVATE_KEY]");
                s = RsaXmlBlockRegex.Value.Replace(s, "[REDACTED_PRIVATE_KEY]");
                s = GoogleApiKeyRegex.Value.Replace(s, "[REDACTED_API_KEY]");
                s = PrefixedApiKeyRegex.Value.Replace(s, "[REDACTED_API_KEY]");
                s = TelegramBotTokenRegex.Value.Replace(s, "[REDACTED]");
                s = PresignedQueryRegex.Value.Replace(s, "[REDACTED]");
                s = PragmaKeyRegex.Value.Replace(s, "[REDACTED]");
                s = UrlCredRegex.Value.Replace(s, "$1[REDACTED]@");
                s = TelegramPrivateLinkRegex.Value.Replace(s, "[REDACTED]");
                s = WindowsUserPathRegex.Value.Replace(s, @"C:\Users\[REDACTED]");
                // Runs last so values already replaced by the specific patterns aren't matched
                // again; the markers contain no = or : and are left alone.
                s = GenericSecretRegex.Value.Replace(s, "[REDACTED]");
                return s;
            }
            catch (RegexMatchTimeoutException)
            {
                // Returned for the whole input, so no partly masked text reaches the payload or
                // the log.
                return "[REDACTED_REGEX_TIMEOUT]";
            }
        }

        /// <summary>
        /// Public form with local plain HTTP refused; FlushPendingReportsAsync uses it, so even a
        /// loopback server must be reached over https.
        /// </summary>
        public static bool IsAllowedTelemetryServerUrl(string rawUrl)
        {
            return IsAllowedTelemetryServerUrl(rawUrl, false);
        }

        internal static bool IsAllowedTelemetryServerUrl(string rawUrl, bool allowLocalDevelopmentHttp)
        {
            if (string.IsNullOrWhiteSpace(rawUrl)) return false;
            Uri uri;
            // Only absolute URIs parse; any credentials in the user-info part refuse the URL
            // outright.
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out uri)) return false;
            if (!string.IsNullOrEmpty(uri.UserInfo)) return false;

            string scheme = (uri.Scheme ?? string.Empty).Trim().ToLowerInvariant();
            // Brackets are trimmed so an IPv6 loopback compares as ::1, and a trailing dot so
            // "localhost." equals "localhost".
            string host = (uri.Host ?? string.Empty).Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(host)) return false;

            bool isLocalDev = string.Equals(host, "localhost", StringComparison.Ordinal)
                || string.Equals(host, "127.0.0.1", StringComparison.Ordinal)
                || string.Equals(host, "::1", StringComparison.Ordinal)
                || uri.IsLoopback;
            // Loopback hosts accept any port over https; plain http only when
            // allowLocalDevelopmentHttp is true.
            if (isLocalDev)
            {
                return string.Equals(scheme, "https", StringComparison.Ordinal)
                       || (allowLocalDevelopmentHttp && string.Equals(scheme, "http", StringComparison.Ordinal));
            }

            // Every non-loopback host must use https.
            if (!string.Equals(scheme, "https", StringComparison.Ordinal))
            {
                return false;
            }

            // Beyond loopback, only the two host names in the code on the scheme's default port
            // pass; https with an allowed name on port 8443 still fails on the port.
            return uri.IsDefaultPort &&
                   (string.Equals(uri.Host, "pmdoffice.com", StringComparison.Ordinal)
                    || string.Equals(uri.Host, "www.pmdoffice.com", StringComparison.Ordinal));
        }

        public static bool IsIgnoredClientException(Exception ex)
        {
            // Null counts as ignored so CaptureException drops it. Aggregates are unwrapped to
            // their first inner exception before the type and message checks, so a cancellation
            // inside a task aggregate is ignored too.
            if (ex == null) return true;
            Exception inner = Unwrap(ex);
            if (inner is OperationCanceledException) return true;
            if (inner is TaskCanceledException) return true;
            if (inner is ThreadAbortException) return true;

            // The message is lower-cased and matched as a substring against
            // IgnoredMessagePatterns, so any message containing "network error", for example, is
            // dropped.
            string message = (inner.Message ?? string.Empty).Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(message))
            {
                foreach (string pattern in IgnoredMessagePatterns)
                {
                    if (message.IndexOf(pattern, StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lower-case fragments compared ordinally with the lower-cased message, so entries must
        /// stay lower-case to match.
        /// </summary>
        private static readonly string[] IgnoredMessagePatterns = new[]
        {
            "the operation was canceled",
            "the task was canceled",
            "network error",
            "the server committed a protocol violation",
            "a task was canceled"
        };

        #endregion

        #region Manuel raporlama (iş kuralı işlenmiş hata durumları)

        public bool ReportHandledException(Exception ex, string context, bool triggerAsyncFlush = true)
        {
            // Same path as automatic capture with isFatal false, so manual reports share the dedup
            // window and hourly cap; returns CaptureException's result.
            return CaptureException(ex, context, isFatal: false, triggerAsyncFlush: triggerAsyncFlush);
        }

        /// <summary>
        /// Exception -> sanitize edilmiş, Scheduler <c>/api/v1/desktop-errors</c>
        /// sözleşmesine ({ErrorType, Message, StackTrace, SourceFile, LineNumber,
        /// FunctionName, Context, Severity, AppVersion, BuildId, GitCommit,
        /// OsVersion, DpiScale, PlanTier, Breadcrumbs}) uygun payload nesnesi
        /// üretir. Bu method network'te gönderme yapmaz.
        /// </summary>
        public SchedulerDesktopErrorReportDto BuildPayload(Exception ex, string context, bool isFatal = false)
        {
            // A null exception becomes a generic one; Unwrap takes an aggregate's first inner
            // exception, which supplies type, message and top frame, while the stack text still
            // comes from the outer exception's ToString.
            Exception realException = Unwrap(ex ?? new Exception("Unknown error"));

            string errorType = SanitizeText(realException.GetType().Name);
            if (string.IsNullOrWhiteSpace(errorType)) errorType = "Exception";
            errorType = Truncate(errorType, 160);

            string message = SanitizeText(realException.Message);
            // An empty message falls back to the type name, so Message is never blank.
            if (string.IsNullOrWhiteSpace(message)) message = errorType;
            message = Truncate(message, 2000);

            string stackTrace = SanitizeText((ex != null ? ex : realException).ToString());
            // ToString includes inner exceptions and stacks; beyond 16000 characters only the last
            // 16000 are kept, so a 20000-character text loses its first 4000.
            if (stackTrace.Length > 16000)
            {
                stackTrace = stackTrace.Substring(stackTrace.Length - 16000);
            }

            Tuple<string, int, string> stackInfo = ExtractTopUserCodeFrame(realException);
            string sourceFile = SanitizeText(stackInfo.Item1);
            // The file path keeps its last 500 characters, where the file name sits, while the
            // function name keeps its first 240.
            if (sourceFile.Length > 500) sourceFile = sourceFile.Substring(sourceFile.Length - 500);
            string functionName = SanitizeText(stackInfo.Item3);
            if (functionName.Length > 240) functionName = functionName.Substring(0, 240);

            // A blank context is replaced by a fixed label, and the masked result is capped at 320
            // characters.
            string ctx = SanitizeText(string.IsNullOrWhiteSpace(context) ? "EVTAREL-Otomasyon" : context);
            if (ctx.Length > 320) ctx = ctx.Substring(0, 320);

            int dpi = 100;
            string planTier = string.Empty;
            string appVersion;
            string buildId;
            string gitCommit;
            // Providers are called under _configLock so all values come from one configuration; a
            // throwing provider falls back to 100 or an empty plan tier, and without a plan-tier
            // provider the license and then the vault are read.
            lock (_configLock)
            {
                try { dpi = _getDpiScale != null ? _getDpiScale() : 100; } catch { dpi = 100; }
                try { planTier = _getPlanTier != null ? (_getPlanTier() ?? string.Empty) : GetPlanTierFromSession(); } catch { planTier = string.Empty; }
                appVersion = !string.IsNullOrWhiteSpace(_appVersionOverride) ? _appVersionOverride : GetAppVersionFromAssembly();
                buildId = !string.IsNullOrWhiteSpace(_buildIdOverride) ? _buildIdOverride : GetBuildIdFromAssembly();
                gitCommit = !string.IsNullOrWhiteSpace(_gitCommitOverride) ? _gitCommitOverride : GetGitCommitFromAssembly();
            }

            // DPI is clamped to 50–500: a provider returning 30 gives 50, and 800 gives 500.
            if (dpi < 50) dpi = 50;
            if (dpi > 500) dpi = 500;

            string safePlanTier = SanitizeText(planTier);
            if (safePlanTier.Length > 40) safePlanTier = safePlanTier.Substring(0, 40);

            // OSVersion.Version gives only the numeric version, so the value reads Windows
            // followed by major.minor.build.revision.
            string safeOsVersion = SanitizeText("Windows " + Environment.OSVersion.Version?.ToString());
            if (safeOsVersion.Length > 120) safeOsVersion = safeOsVersion.Substring(0, 120);

            // Breadcrumbs are copied at build time; dedup and the hourly cap run after
            // BuildPayload, so a suppressed report is still fully built first.
            return new SchedulerDesktopErrorReportDto
            {
                ErrorType = errorType,
                Message = message,
                StackTrace = stackTrace,
                SourceFile = sourceFile,
                LineNumber = Math.Max(0, stackInfo.Item2),
                FunctionName = functionName,
                Context = ctx,
                Severity = isFatal ? "fatal" : "error",
                AppVersion = Truncate(SanitizeText(appVersion), 64),
                BuildId = Truncate(SanitizeText(buildId), 80),
                GitCommit = Truncate(SanitizeText(gitCommit), 40),
                OsVersion = safeOsVersion,
                DpiScale = dpi,
                PlanTier = safePlanTier,
                Breadcrumbs = GetBreadcrumbsSnapshot().ToList()
            };
        }

        public static string SerializePayloadToJson(SchedulerDesktopErrorReportDto payload)
        {
            // A null payload yields "{}"; otherwise DataContractJsonSerializer writes the DTO's
            // data members as UTF-8 JSON, decoded back to a string here.
            if (payload == null)
            {
                return "{}";
            }

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(SchedulerDesktopErrorReportDto));
                serializer.WriteObject(ms, payload);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Plain-text form stored inside each DPAPI blob: the payload is kept as an already
        /// serialized JSON string, so the file's JSON holds it as one escaped string value. Files
        /// without this wrapper are still read as raw payload JSON.
        /// </summary>
        [DataContract]
        private sealed class SpoolEnvelope
        {
            /// <summary>
            /// Dosyanın yazıldığı andaki hesap kapsamı (sunucu + kullanıcı/jeton parmak izi).
            /// Flush sırasında yalnız aynı kapsamdaki aktif oturumla gönderilir.
            /// </summary>
            [DataMember(Name = "scope")] public string Scope { get; set; } = string.Empty;
            /// <summary>
            /// Read back by ReadSpoolFile; a blank value makes the reader treat the whole decrypted
            /// content as payload JSON.
            /// </summary>
            [DataMember(Name = "payload_json")] public string PayloadJson { get; set; } = string.Empty;
        }

        /// <returns>
        /// <para><c>true</c> → rapor yerel log'a ve spool'a yazıldı.</para>
        /// <para><c>false</c> → rapor yok sayıldı, dedup/saatlik limit nedeniyle atlandı
        /// veya bir hata oluştu.</para>
        /// </returns>
        public bool CaptureException(Exception ex, string context, bool isFatal = false, bool triggerAsyncFlush = true)
        {
            try
            {
                // Returns false without logging for null, ignored or post-Dispose exceptions;
                // ignored ones include cancellations and the listed message fragments.
                if (_disposed || ex == null || IsIgnoredClientException(ex))
                {
                    return false;
                }

                // The test-detected singleton stops here, before any payload, log or spool work.
                if (_suppressSpoolAndNetwork)
                {
                    return false;
                }

                SchedulerDesktopErrorReportDto payload = BuildPayload(ex, context, isFatal);

                string msgShort = payload.Message.Length > 120 ? payload.Message.Substring(0, 120) : payload.Message;
                // Dedup key of type, top function, line and the first 120 message characters: two
                // identical exceptions at the same line share a key, while the same message at
                // another line doesn't.
                string dedupKey = payload.ErrorType + "|" + payload.FunctionName + "|" + payload.LineNumber + "|" + msgShort;

                // Fatal olmayan raporlarda dedup ve saatlik limit uygulanır.
                if (!isFatal && ShouldSuppress(dedupKey))
                {
                    return false;
                }

                // Log first, then spool; both swallow their own errors, so a failed log write
                // doesn't stop spooling and the method still returns true.
                AppendLocalLogEntry(payload);
                SpoolToDisk(payload);

                if (!isFatal && triggerAsyncFlush)
                {
                    // The flush runs on the thread pool and isn't awaited; fatal reports and
                    // callers passing triggerAsyncFlush false skip it.
                    Task.Run(() => FlushPendingReportsAsync());
                }
                return true;
            }
            catch
            {
                // Any failure along the way yields false instead of throwing into the host's event
                // handler.
                return false;
            }
        }

        #endregion

        #region Flush ve ağ gönderimi

        /// <summary>
        /// Spool dizinindeki dosyaları FIFO sırayla okuyup Scheduler
        /// <c>/api/v1/desktop-errors</c> endpoint'ine gönderir. Hesap kapsamı
        /// uymayan dosyalar atlanır ve spool'da bırakılır.
        /// 2xx başarı sayılır; 400/422 dosyayı siler; diğer durumlarda gönderim durur.
        /// </summary>
        public async Task<int> FlushPendingReportsAsync(CancellationToken ct = default(CancellationToken))
        {
            if (_disposed || _suppressSpoolAndNetwork)
            {
                return 0;
            }

            string primaryUrl;
            string primaryToken;
            string secondaryToken;
            string clientVer;
            GetSessionProviders(out primaryUrl, out primaryToken, out secondaryToken, out clientVer);

            // Nothing is sent unless the URL passes IsAllowedTelemetryServerUrl and at least one
            // token is non-blank; these checks run before the gate, so a rejected call never
            // touches the spool.
            if (string.IsNullOrWhiteSpace(primaryUrl)
                || !IsAllowedTelemetryServerUrl(primaryUrl)
                || (string.IsNullOrWhiteSpace(primaryToken) && string.IsNullOrWhiteSpace(secondaryToken)))
            {
                return 0;
            }

            // The access token is primary, else secondary; the secondary is kept as a 401 fallback
            // only when it differs from the chosen one, so primary blank and secondary S gives
            // access S and no fallback.
            string sessionAccessToken = !string.IsNullOrWhiteSpace(primaryToken) ? primaryToken : secondaryToken;
            string sessionSecondaryToken = !string.IsNullOrWhiteSpace(secondaryToken) && !string.Equals(sessionAccessToken, secondaryToken, StringComparison.Ordinal)
                ? secondaryToken
                : string.Empty;

            // Zero timeout: if another flush holds the gate this returns false and the call
            // returns 0 without waiting; an already cancelled token throws here.
            if (!await _flushGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                return 0;
            }

            try
            {
                if (!Directory.Exists(_spoolDir))
                {
                    return 0;
                }

                // Names begin with the UTC timestamp, so ordinal order is oldest first; .tmp files
                // still being written don't match the pattern.
                string[] files = Directory.GetFiles(_spoolDir, "*.sentinel")
                                          .OrderBy(s => s, StringComparer.Ordinal)
                                          .ToArray();
                if (files.Length == 0)
                {
                    return 0;
                }

                string normalizedServerUrl = primaryUrl.TrimEnd('/');
                string endpoint = normalizedServerUrl + "/api/v1/desktop-errors";
                // Computed once per flush from the same inputs SpoolToDisk uses, so files spooled
                // under the current session match; files with another scope are skipped and
                // remain.
                string currentScope = ComputeAccountScope(primaryUrl, sessionAccessToken, sessionSecondaryToken);
                int delivered = 0;

                foreach (string path in files)
                {
                    // Checked before each file; the exception propagates after the finally
                    // releases the gate.
                    ct.ThrowIfCancellationRequested();

                    string scopeType;
                    byte[] utf8Json = ReadSpoolFile(path, out scopeType);
                    if (utf8Json == null || utf8Json.Length == 0)
                    {
                        // Unreadable files (wrong header, DPAPI failure for this user, empty
                        // content) are deleted so they don't block later flushes.
                        TryDeleteFile(path); // okunamaz / bozuk dosya temizlenir
                        continue;
                    }

                    // Başka bir hesabın oturumunda yazılmış dosya bu oturumun belirteciyle
                    // gönderilmez; spool'da bırakılır.
                    if (!string.IsNullOrEmpty(scopeType) && !string.Equals(scopeType, currentScope, StringComparison.OrdinalIgnoreCase))
                    {
                        // Skipped files still count toward MaxPendingFiles and are pruned once
                        // newer reports push them past the limit.
                        continue;
                    }

                    try
                    {
                        // Posts with the access token and retries once with the fallback on 401;
                        // the response is disposed after inspection.
                        using (HttpResponseMessage response = await PostJsonAsync(endpoint, utf8Json, sessionAccessToken, sessionSecondaryToken, clientVer, ct).ConfigureAwait(false))
                        {
                            // Any status other than 2xx, 400 or 422, such as 401 after fallback,
                            // 429 or 5xx, ends the loop, leaving this and every later file for the
                            // next flush.
                            int statusCode = (int)response.StatusCode;

                            // 400 ve 422 — sunucu payload'ı reddetti; yeniden denemek
                            // anlamsız olduğundan dosya silinir.
                            if (response.IsSuccessStatusCode || statusCode == 400 || statusCode == 422)
                            {
                                // 2xx and 400/422 both remove the file; only 2xx counts toward the
                                // returned total.
                                TryDeleteFile(path);
                                if (response.IsSuccessStatusCode) delivered++;
                                continue;
                            }

                            // 429 veya 5xx — şimdilik spool'da bırak; sonraki flush'ta yeniden dene.
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates to the caller and the current file stays in the
                        // spool.
                        throw;
                    }
                    catch
                    {
                        // geçici ağ hataları dosyayı korur; sonraki flush'ta yeniden denenir.
                        break;
                    }
                }

                // Returns the number of 2xx deliveries in this pass, not the number of files
                // removed.
                return delivered;
            }
            finally
            {
                // Release is wrapped because Dispose can dispose the gate while a flush is still
                // running.
                try { _flushGate.Release(); } catch { }
            }
        }

        /// <summary>
        /// Sends with the access token; on 401 with a non-blank fallback it disposes the first
        /// response and sends the same bytes again with the fallback, returning whichever response
        /// came last.
        /// </summary>
        private async Task<HttpResponseMessage> PostJsonAsync(string url, byte[] utf8Json, string primaryToken, string fallbackToken, string clientVersion, CancellationToken ct)
        {
            HttpResponseMessage response = await PostJsonAsync(url, utf8Json, primaryToken, clientVersion, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrWhiteSpace(fallbackToken))
            {
                response.Dispose();
                response = await PostJsonAsync(url, utf8Json, fallbackToken, clientVersion, ct).ConfigureAwait(false);
            }
            return response;
        }

        private async Task<HttpResponseMessage> PostJsonAsync(string url, byte[] utf8Json, string bearerToken, string clientVersion, CancellationToken ct)
        {
            // Each attempt builds a new request, since a request message can't be sent twice; the
            // byte array is reused. The token travels only in the Authorization header, never in
            // the body.
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                // TryAddWithoutValidation skips header value parsing; the value is "Scheduler/"
                // followed by the version from GetSessionProviders.
                req.Headers.TryAddWithoutValidation("X-Client-Version", "Scheduler/" + clientVersion);
                req.Content = new ByteArrayContent(utf8Json);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

                return await _http.SendAsync(req, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies the providers under _configLock and calls them outside it. If any url or token
        /// provider exists, only providers are used; otherwise the vault and then the license store
        /// supply URL and tokens. All outputs end trimmed and non-null, with no trailing slash on
        /// the URL.
        /// </summary>
        private void GetSessionProviders(out string url, out string primaryToken, out string secondaryToken, out string clientVersion)
        {
            Func<string> urlProvider;
            Func<string> primaryProvider;
            Func<string> secondaryProvider;
            string overrideVersion;
            lock (_configLock)
            {
                urlProvider = _getServerUrl;
                primaryProvider = _getPrimaryToken;
                secondaryProvider = _getSecondaryToken;
                overrideVersion = _appVersionOverride;
            }

            clientVersion = !string.IsNullOrWhiteSpace(overrideVersion) ? overrideVersion : GetAppVersionFromAssembly();

            if (urlProvider != null || primaryProvider != null || secondaryProvider != null)
            {
                // Each provider runs in its own try, so one that throws yields an empty string for
                // just that value; a missing url provider falls back to GetServerUrlFromLocal.
                try { url = urlProvider != null ? urlProvider() : GetServerUrlFromLocal(); if (url == null) url = string.Empty; } catch { url = string.Empty; }
                try { primaryToken = primaryProvider != null ? primaryProvider() : string.Empty; if (primaryToken == null) primaryToken = string.Empty; } catch { primaryToken = string.Empty; }
                try { secondaryToken = secondaryProvider != null ? secondaryProvider() : string.Empty; if (secondaryToken == null) secondaryToken = string.Empty; } catch { secondaryToken = string.Empty; }
            }
            else
            {
                string defaultActive;
                string defaultSecondary;

                defaultActive = string.Empty;
                defaultSecondary = string.Empty;
                // Starts from the license URL or the fixed default; a signed-in vault record with
                // a URL replaces it.
                url = GetServerUrlFromLocal();

                try
                {
                    SuiteSessionRecord vaultSession = SuiteSessionVault.Read();
                    if (vaultSession != null && vaultSession.SignedIn)
                    {
                        if (!string.IsNullOrWhiteSpace(vaultSession.ServerUrl))
                        {
                            url = vaultSession.ServerUrl.Trim().TrimEnd('/');
                        }
                        defaultActive = (vaultSession.AccessToken ?? string.Empty).Trim();
                        defaultSecondary = (vaultSession.DesktopLicenseToken ?? string.Empty).Trim();
                    }
                }
                catch { /* boş döner */ }

                // Vault oturum kaydında lisans token'ı yoksa şifreli lisans deposundan okunur.
                if (string.IsNullOrWhiteSpace(defaultSecondary))
                {
                    // The license store is read only when the vault gave no license token; its
                    // non-blank Item2 becomes the secondary token.
                    try
                    {
                        var lic = LicenseService.LoadEncryptedToken();
                        if (lic != null)
                        {
                            if (string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(lic.Item1))
                            {
                                url = lic.Item1.Trim().TrimEnd('/');
                            }
                            if (!string.IsNullOrWhiteSpace(lic.Item2))
                            {
                                defaultSecondary = lic.Item2.Trim();
                            }
                        }
                    }
                    catch { /* boş döner */ }
                }

                // The vault access token is primary and the license token secondary.
                primaryToken = defaultActive;
                secondaryToken = defaultSecondary;
            }

            // Final normalization applies to both branches, so callers always get trimmed,
            // non-null values.
            url = (url ?? string.Empty).Trim().TrimEnd('/');
            primaryToken = (primaryToken ?? string.Empty).Trim();
            secondaryToken = (secondaryToken ?? string.Empty).Trim();
        }

        #endregion

        #region Yerel log ve spool

        private void AppendLocalLogEntry(SchedulerDesktopErrorReportDto payload)
        {
            if (payload == null) return;

            // The whole append, including directory creation and rotation, runs under _logLock so
            // concurrent reports neither interleave nor rotate mid-write; any IO error is
            // swallowed.
            lock (_logLock)
            {
                try
                {
                    string dir = Path.GetDirectoryName(_logFilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    RotateLocalLogIfNeededLocked();

                    var sb = new StringBuilder(512);
                    // Header line of UTC time, upper-cased severity, context, type and message,
                    // each in brackets, such as [time] [ERROR] [Sync] [IOException] [Disk full];
                    // fields are already masked and capped.
                    sb.AppendFormat(CultureInfo.InvariantCulture,
                        "[{0:o}] [{1}] [{2}] [{3}] [{4}]",
                        UtcNowProvider(),
                        (payload.Severity ?? "error").ToUpperInvariant(),
                        payload.Context ?? "EVTAREL-Otomasyon",
                        payload.ErrorType ?? "Exception",
                        payload.Message ?? string.Empty);
                    sb.AppendLine();

                    // The "at" line appears when either function or file is known; file and line
                    // are appended only with a file name, such as "at Ns.Type.Run (Sync.cs:42)".
                    if (!string.IsNullOrWhiteSpace(payload.FunctionName) || !string.IsNullOrWhiteSpace(payload.SourceFile))
                    {
                        sb.Append("  at ").Append(payload.FunctionName);
                        if (!string.IsNullOrWhiteSpace(payload.SourceFile))
                        {
                            sb.Append(" (").Append(payload.SourceFile).Append(':').Append(payload.LineNumber).Append(')');
                        }
                        sb.AppendLine();
                    }

                    if (!string.IsNullOrWhiteSpace(payload.StackTrace))
                    {
                        sb.AppendLine(payload.StackTrace);
                    }

                    // Separator line between entries.
                    sb.AppendLine("----");

                    File.AppendAllText(_logFilePath, sb.ToString(), Encoding.UTF8);
                }
                catch
                { /* yerel log yazma sorunu spool'u bozmasın */ }
            }
        }

        /// <summary>
        /// Log dosyası boyutu eşiği aşarsa ScheduledCMP.log dosyası üç dosyalık dairesel rotasyona girer.
        /// ScheduledCMP.log.1 en yeni, ScheduledCMP.log.3 en eski rotasyon parçasıdır.
        /// </summary>
        private void RotateLocalLogIfNeededLocked()
        {
            try
            {
                var info = new FileInfo(_logFilePath);
                // Rotation happens only when the current file is at least MaxLocalLogFileBytes; a
                // missing file skips it.
                if (!info.Exists || info.Length < MaxLocalLogFileBytes)
                {
                    return;
                }

                // Shifts oldest first: .2 to .3 (replacing .3), .1 to .2, then the log to .1, so
                // the old .3 is lost and the next append starts a fresh log. A failure stops the
                // shift midway and the append still proceeds.
                for (int i = MaxRolledLogFiles; i >= 1; i--)
                {
                    string src = i == 1 ? _logFilePath : _logFilePath + "." + (i - 1).ToString();
                    string dst = _logFilePath + "." + i.ToString();
                    if (File.Exists(src))
                    {
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(src, dst);
                    }
                }
            }
            catch
            { /* rotasyon başarısız olsa bile devam edilsin */ }
        }

        /// <summary>
        /// Saatlik rapor limiti aşıldıysa veya aynı anahtar dedup penceresi içinde
        /// görüldüyse true döner; aksi halde anahtarı kaydeder.
        /// </summary>
        private bool ShouldSuppress(string dedupKey)
        {
            // Time is read once before locking so every comparison in this call uses the same
            // instant.
            var now = UtcNowProvider();
            lock (_gateLock)
            {
                // Drops timestamps more than an hour old from the front: with acceptances at 10:00
                // and 10:30, a call at 11:05 removes only 10:00.
                while (_recentHourTimestamps.Count > 0 &&
                         (now - _recentHourTimestamps.Peek()) > TimeSpan.FromHours(1))
                {
                    _recentHourTimestamps.Dequeue();
                }

                // The hourly cap is checked before dedup, so while it is reached even new keys are
                // refused without being recorded.
                if (_recentHourTimestamps.Count >= MaxReportsPerHour)
                {
                    return true; // Saatlik limit
                }

                if (_recentDedupKeys.Count > 0)
                {
                    // Expired keys are collected into a list first because a Dictionary can't be
                    // modified while it is enumerated.
                    foreach (string expired in _recentDedupKeys.Where(kvp => (now - kvp.Value) > DedupeWindow).Select(kvp => kvp.Key).ToList())
                    {
                        _recentDedupKeys.Remove(expired);
                    }
                }

                // A repeat within the window is refused without updating its time, so the window
                // runs from the first accepted occurrence.
                if (_recentDedupKeys.ContainsKey(dedupKey))
                {
                    return true;
                }

                // Key and hourly slot are recorded together, so only accepted reports count toward
                // the cap.
                _recentDedupKeys[dedupKey] = now;
                _recentHourTimestamps.Enqueue(now);
                return false;
            }
        }

        /// <summary>
        /// Spool zarfını JSON metnine çevirir.
        /// </summary>
        private static string SerializeSpoolEnvelope(SpoolEnvelope envelope)
        {
            using (var ms = new MemoryStream())
            {
                // Same serializer approach as the payload; the envelope's data members are named
                // scope and payload_json in the JSON.
                var serializer = new DataContractJsonSerializer(typeof(SpoolEnvelope));
                serializer.WriteObject(ms, envelope);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Spool'a raporu yazar: JSON + hesap kapsamı zarfı, DPAPI CurrentUser ile
        /// korunur ve başına sihirli başlık eklenir.
        /// </summary>
        private bool SpoolToDisk(SchedulerDesktopErrorReportDto payload)
        {
            try
            {
                // CreateDirectory does nothing when the directory already exists.
                Directory.CreateDirectory(_spoolDir);

                string url; string pTok; string sTok; string ver;
                GetSessionProviders(out url, out pTok, out sTok, out ver);
                // Scope comes from the live session at write time, using the same providers and
                // ComputeAccountScope as flushing, so the file can later be matched to its
                // account.
                string tag = ComputeAccountScope(url, pTok, sTok);

                var envelope = new SpoolEnvelope
                {
                    Scope = tag ?? string.Empty,
                    PayloadJson = SerializePayloadToJson(payload)
                };
                byte[] envelopeBytes = Encoding.UTF8.GetBytes(SerializeSpoolEnvelope(envelope));
                // Encrypted with DPAPI for the current Windows user with no extra entropy; only
                // that user can decrypt it, and ReadSpoolFile passes null entropy to match.
                byte[] protectedBytes = ProtectedData.Protect(envelopeBytes, null, DataProtectionScope.CurrentUser);
                // File layout: the magic header bytes immediately followed by the DPAPI blob.
                byte[] fileBytes = new byte[DpapiMagicHeader.Length + protectedBytes.Length];
                Buffer.BlockCopy(DpapiMagicHeader, 0, fileBytes, 0, DpapiMagicHeader.Length);
                Buffer.BlockCopy(protectedBytes, 0, fileBytes, DpapiMagicHeader.Length, protectedBytes.Length);

                // Name is UTC time to the millisecond plus a 32-digit GUID, pattern
                // yyyyMMddHHmmssfff-guid.sentinel; the time prefix gives chronological ordinal
                // order and the GUID keeps same-millisecond names distinct.
                string fileName = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmssfff}-{1:N}.sentinel", UtcNowProvider(), Guid.NewGuid());
                string finalPath = Path.Combine(_spoolDir, fileName);
                string tmpPath = finalPath + ".tmp";
                // Written under a .tmp name, then moved, so a flush never reads a half-written
                // .sentinel file; a leftover .tmp isn't matched by the flush pattern.
                File.WriteAllBytes(tmpPath, fileBytes);
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(tmpPath, finalPath);

                // Pruning runs after each successful write.
                EnforceSpoolLimit();
                return true;
            }
            catch
            {
                // CaptureException ignores this result and still returns true.
                return false;
            }
        }

        /// <summary>
        /// Spool dosyasını okuyup DPAPI korumasını kaldırır ve payload JSON'unu döner.
        /// <paramref name="scopeType"/> zarftaki hesap kapsamını verir (zarf yoksa boş).
        /// Okuma başarısız olursa null döner.
        /// </summary>
        private static byte[] ReadSpoolFile(string path, out string scopeType)
        {
            // Set before anything else so every early return reports no scope.
            scopeType = string.Empty;
            try
            {
                byte[] fileBytes = File.ReadAllBytes(path);
                // A file no longer than the header can't hold a blob.
                if (fileBytes.Length <= DpapiMagicHeader.Length)
                {
                    return null;
                }

                for (int i = 0; i < DpapiMagicHeader.Length; i++)
                {
                    if (fileBytes[i] != DpapiMagicHeader[i])
                    {
                        return null;
                    }
                }

                byte[] encryptedBytes = new byte[fileBytes.Length - DpapiMagicHeader.Length];
                Buffer.BlockCopy(fileBytes, DpapiMagicHeader.Length, encryptedBytes, 0, encryptedBytes.Length);

                // Unprotect throws for corrupted data or blobs from another user; the outer catch
                // turns that into null.
                byte[] plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                if (plainBytes == null || plainBytes.Length == 0)
                {
                    return null;
                }

                // önce zarf denenir; değilse içerik doğrudan payload JSON kabul edilir
                try
                {
                    // Envelope first: when it deserializes with a non-blank PayloadJson, its
                    // trimmed scope is returned and the inner JSON re-encoded as UTF-8 bytes.
                    using (var ms = new MemoryStream(plainBytes))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(SpoolEnvelope));
                        var envelope = serializer.ReadObject(ms) as SpoolEnvelope;
                        if (envelope != null && !string.IsNullOrWhiteSpace(envelope.PayloadJson))
                        {
                            scopeType = (envelope.Scope ?? string.Empty).Trim();
                            return Encoding.UTF8.GetBytes(envelope.PayloadJson);
                        }
                    }
                }
                catch { /* zarf formatı değilse: payload JSON */ }

                // Otherwise the decrypted bytes are treated as payload JSON with an empty scope,
                // which matches every session at flush time.
                return plainBytes;
            }
            catch
            {
                return null;
            }
        }

        private void EnforceSpoolLimit()
        {
            try
            {
                // Counts only finished .sentinel files.
                string[] all = Directory.GetFiles(_spoolDir, "*.sentinel");
                if (all.Length <= MaxPendingFiles)
                {
                    return;
                }

                // Descending ordinal order puts the newest first; everything after the first
                // MaxPendingFiles entries is deleted.
                string[] sorted = all.OrderByDescending(s => s, StringComparer.Ordinal).ToArray();
                foreach (string path in sorted.Skip(MaxPendingFiles).ToList())
                {
                    TryDeleteFile(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes when present and ignores failures such as a file in use; a file left behind is
        /// retried by the next flush or prune.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        #endregion

        #region Sınıflandırma yardımcıları

        /// <summary>
        /// Flattens nested aggregates and returns the first inner exception:
        /// Aggregate(Aggregate(IOException), TimeoutException) gives the IOException. Anything
        /// else, including an aggregate with no inner exceptions, is returned unchanged.
        /// </summary>
        private static Exception Unwrap(Exception e)
        {
            var aggregated = e as AggregateException;
            if (aggregated != null)
            {
                AggregateException flat = aggregated.Flatten();
                if (flat.InnerExceptions.Count > 0)
                {
                    return flat.InnerExceptions[0];
                }
            }
            return e;
        }

        /// <summary>
        /// Walks frames top-down: the first frame is the default, and the first frame in a type
        /// whose namespace starts with EVTAREL. replaces it and ends the search. Returns file,
        /// line and Type.FullName.Method; all three come back empty and 0 when there are no frames
        /// or reading fails.
        /// </summary>
        private static Tuple<string, int, string> ExtractTopUserCodeFrame(Exception e)
        {
            try
            {
                var st = new StackTrace(e, true);
                StackFrame best = null;
                for (int i = 0; i < st.FrameCount; i++)
                {
                    StackFrame f = st.GetFrame(i);
                    MethodBase m = f != null ? f.GetMethod() : null;
                    string ns = (m != null && m.DeclaringType != null && m.DeclaringType.Namespace != null) ? m.DeclaringType.Namespace : string.Empty;

                    if (best == null)
                    {
                        best = f;
                    }

                    if (ns.StartsWith("EVTAREL.", StringComparison.Ordinal))
                    {
                        best = f;
                        break;
                    }
                }

                if (best != null)
                {
                    MethodBase bm = best.GetMethod();
                    string functionName = (bm != null && bm.DeclaringType != null)
                        ? bm.DeclaringType.FullName + "." + bm.Name
                        : (bm != null ? bm.Name : string.Empty);
                    string sourceFile = best.GetFileName() ?? string.Empty;
                    // GetFileLineNumber gives 0 when unknown; Max keeps the value non-negative.
                    int lineNumber = Math.Max(0, best.GetFileLineNumber());
                    return Tuple.Create(sourceFile, lineNumber, functionName);
                }
            }
            catch
            {
                // sessiz: stack bulunamadı, genel bilgi dönülür
            }
            return Tuple.Create(string.Empty, 0, string.Empty);
        }

        /// <summary>
        /// Null becomes empty; a longer string keeps its first maxLen characters.
        /// </summary>
        private static string Truncate(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            if (s.Length <= maxLen) return s;
            return s.Substring(0, maxLen);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Idempotent: marks the instance disposed first so new captures, hook attaches and flushes
        /// stop, then detaches hooks, disposes the HTTP client only when _ownsHttp is true, and
        /// disposes the flush gate.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            DetachHostHooks();

            if (_ownsHttp)
            {
                try { _http.Dispose(); } catch { }
            }

            try { _flushGate.Dispose(); } catch { }
        }

        #endregion
    }
}
