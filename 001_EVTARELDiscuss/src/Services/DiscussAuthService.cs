/*
 * Keeps the chat app's sign-in state: tokens, user, plan and chat-translation entitlement, seat
 * status and the active workspace, all loaded from a session vault shared with sibling apps plus a
 * local settings file. ReloadFromDisk rebuilds every field under _authStateLock and bumps
 * AuthGeneration when the token, user or server changes. Every server address goes through
 * SanitizeTrustedServerUrl before use. On logout, tokens are gathered under the lock and then sent
 * to the server after the lock is released: a suite-wide logout first, and per-token revocation
 * when that endpoint answers 404 or no vault file exists.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss.Services;

public sealed partial class DiscussAuthService
{
    public const string DefaultServerUrl = "https://app.example";
    public const string FallbackServerUrl = "https://dev.app.example";
    public const double DefaultSidebarWidth = 316;
    public const double MinSidebarWidth = 250;
    public const double MaxSidebarWidth = 560;
    public const double DefaultChatInfoWidth = 344;
    public const double MinChatInfoWidth = 280;
    public const double MaxChatInfoWidth = 640;
    public const double CompactSidebarRailWidth = 78;
    public const double CompactSidebarAutoCollapseThreshold = 760;
    public const double CompactSidebarAutoExpandThreshold = 800;
    public const double MinRightChatPaneWidth = 420;
    public const string DefaultThemeMode = "Light";
    public const int DefaultUiScalePercent = 100;
    public const int MinUiScalePercent = 85;
    public const int MaxUiScalePercent = 150;
    public const int UiScaleStepPercent = 5;
    /// <summary>
    /// 5 MiB (5 × 1024 × 1024 = 5,242,880 bytes).
    /// </summary>
    public const long DefaultAutoDownloadMaxBytes = 5L * 1024 * 1024;
    /// <summary>
    /// 2 GiB (2 × 1024³ bytes).
    /// </summary>
    public const long DefaultMaxMediaCacheBytes = 2147483648L;
    public const int DefaultMediaCacheTtlDays = 30;
    /// <summary>
    /// Current and previous RSA public keys in .NET XML key format, kept side by side.
    /// </summary>
    private const string ServerPublicKeyXml = "<RSAKeyValue><Modulus>qxTxSNT1F6P5Qf90iNQiS+q7cdCfWfVcRtiPQfnrTn3HgEcGQKf7g6tHHwCZkJ7jGeFYabCm+GqL8pFNOtXdCsdPvyPxuR9Ls6hMlv7b4NDJ+oE2y/BOVfvKa5Rbksgch3JSL3HKML40QqI47EVOzJdcm6OGM+WuxAfZLktnXdJS6K860cssmI7DBE6M/JIq9ER9u3V0Fmvgp+q2E76s7cEehcLQ3breYOdW5QBqBjBJ1rLEHa2P/jXKArMVYHRJN4Or3f1iktziCNjcTUpCMR0ObN1J0Eepm8Pt+Jr4AFIq22ROntygV8pvDwDe4xkvTbOi9s7741qelUJS2vsAQw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const string PreviousServerPublicKeyXml = "<RSAKeyValue><Modulus>7r47VyplgagMrV+RbqrElR1Mc8VPIH9A4KwVo1v6lJmgn+RJhnqS6GvnMoXwM4f1bl7vxobEzn6hlkoTg1kL5LUVdH2OljDMJv4uuOx30trviGi6afTLJVz1Ysp9dMvWsdPJW/hUnMlfvf+t8WxcLvfdfZCVVRfVkyFk6vzJg5Dxksa2ZpmZ9JpTNalmLNOUjw9px2is3Hzt3KoY09WxCwnfDdVirU2bljXhBtFhCf1w/Wqc5mX1tzmAbklo7G79ACq1kcqOL1EhzvW4uncsblL7PmuVoGxpcf+sHZSjWnY6U6soT0LFanA8eq7J0ZY4ESC0XhdSsGwws7IDSp+Htw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Volatile because SettingsFilePath and the persistence checks read these overrides without
    /// taking any lock.
    /// </summary>
    private static volatile string? _testSettingsPathOverride;
    private static volatile string? _testAuthDirOverride;
    private static long _settingsDiskLoadCountForTests;
    /// <summary>
    /// Set only by the internal constructor. Such instances never read disk in their constructor,
    /// and they write settings only while an auth-directory override is active.
    /// </summary>
    private readonly bool _isInMemoryTestInstance;

    internal static long SettingsDiskLoadCountForTests => Volatile.Read(ref _settingsDiskLoadCountForTests);

    internal static void InvalidateSettingsCacheForTests()
        => _settingsCache.Clear();

    internal static IDisposable BeginSettingsPathOverrideForTests(string? settingsPathOverride)
        => new SettingsPathOverrideScope(settingsPathOverride);

    internal static IDisposable BeginAuthDirOverrideForTests(string? authDirOverride)
        => new AuthDirOverrideScope(authDirOverride);

    /// <summary>
    /// Normal instances always persist. An in-memory test instance persists only inside a
    /// BeginAuthDirOverrideForTests scope.
    /// </summary>
    private bool CanPersistToDisk => !_isInMemoryTestInstance || _testAuthDirOverride is not null;

    /// <summary>
    /// Incremented in ReloadFromDisk whenever the effective token, username or server URL differs
    /// from the previous state, so readers can detect an account switch by comparing values.
    /// </summary>
    private long _authGeneration;

    public long AuthGeneration => Volatile.Read(ref _authGeneration);

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)]
        Guid rfid,
        uint dwFlags,
        IntPtr hToken,
        out IntPtr ppszPath);

    /// <summary>
    /// Redirects are disabled so a response cannot forward a bearer token to another host, and
    /// cookies are off so no state is kept between calls. Pooled connections are recycled every 2
    /// minutes so DNS changes are picked up, and no-store asks caches not to keep auth responses.
    /// </summary>
    private static System.Net.Http.HttpClient CreateSecureHttpClient()
    {
        System.Net.Http.SocketsHttpHandler handler = new()
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        return new System.Net.Http.HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(25),
            DefaultRequestHeaders =
            {
                CacheControl = new CacheControlHeaderValue { NoStore = true },
            },
        };
    }

    private readonly object _authStateLock = new();
    /// <summary>
    /// Admits a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private long _tokenRefreshVersion;
    private System.Threading.CancellationTokenSource? _activationCts;
    private static Task? _appearanceFlushTask;
    private static bool _appearanceFlushRunning;

    public string ServerUrl { get; private set; } = DefaultServerUrl;

    public string SessionToken { get; private set; } = string.Empty;

    public string LicenseToken { get; private set; } = string.Empty;

    public string RefreshToken { get; private set; } = string.Empty;

    public string Username { get; private set; } = string.Empty;

    public string Role { get; private set; } = string.Empty;

    public string PlanTier { get; private set; } = "free";

    public bool ChatTranslationAllowed { get; private set; }

    public string ChatTranslationTier { get; private set; } = "free";

    public int? UserId { get; private set; }

    public string DesktopSeatStatus { get; private set; } = string.Empty;

    public string DesktopSeatErrorCode { get; private set; } = string.Empty;

    public string DesktopSeatMessage { get; private set; } = string.Empty;

    public string LastRefreshFailureDetail { get; private set; } = string.Empty;

    public bool LastRefreshWasHardRevocation { get; private set; }

    public string? GetActiveCompanyHeaderValue()
    {
        // Normalised under the lock, so a caller never sees a half-updated workspace. The result
        // may be null.
        lock (_authStateLock)
            return SuiteSessionVault.NormalizeCompanyHeaderValue(ActiveWorkspaceId);
    }

    public void SetActiveWorkspace(string? workspaceId, string? workspaceName)
    {
        string owner = "";
        // The name is kept only when the normalised id is non-empty, so clearing the id always
        // clears the name as well.
        string cleanId = SuiteSessionVault.NormalizeCompanyHeaderValue(workspaceId ?? string.Empty) ?? string.Empty;
        string cleanName = string.IsNullOrEmpty(cleanId) ? string.Empty : (workspaceName ?? string.Empty).Trim();
        bool syncSuite;
        lock (_authStateLock)
        {
            // Owner is the signed-in username at the time of the change. The settings file stores
            // it only alongside a non-empty id, so ReloadFromDisk can later refuse a workspace
            // that belongs to another account.
            owner = (Username ?? string.Empty).Trim();
            ActiveWorkspaceId = cleanId;
            ActiveWorkspaceName = cleanName;
            if (CanPersistToDisk)
            {
                UpdateSettings(settings =>
                {
                    settings.ActiveWorkspaceId = cleanId;
                    settings.ActiveWorkspaceName = cleanName;
                    settings.ActiveWorkspaceOwnerUsername = string.IsNullOrEmpty(cleanId) ? string.Empty : owner;
                });
            }
            // The vault is synced only for real instances that hold a token and a username. The
            // vault write itself runs after the lock is released.
            syncSuite = !_isInMemoryTestInstance && HasAnyToken && !string.IsNullOrWhiteSpace(owner);
        }

        if (syncSuite)
        {
            SuiteSessionVault.UpdateActiveWorkspace(cleanId, cleanName, owner);
        }
    }

    /// <summary>
    /// The session token wins, and the license token is the fallback. With a blank session token
    /// and a license token present, the license token is returned.
    /// </summary>
    public string EffectiveToken => string.IsNullOrWhiteSpace(SessionToken) ? LicenseToken : SessionToken;

    public bool HasAnyToken => !string.IsNullOrWhiteSpace(EffectiveToken);

    public bool HasRefreshToken => !string.IsNullOrWhiteSpace(RefreshToken);

    /// <summary>
    /// Access is granted either by the stored flag or by the plan tier check, so a paid tier grants
    /// access even when the flag is false.
    /// </summary>
    public bool HasPaidChatTranslationAccess => ChatTranslationAllowed || ChatTranslationService.IsPaidChatTranslationTier(PlanTier, Username);

    public event EventHandler<string>? PlanTierChanged;

    public event EventHandler? SessionTokenRefreshed;

    /// <summary>
    /// Sets only the username and session token. It does not bump AuthGeneration or raise any
    /// event.
    /// </summary>
    internal void SetAuthenticatedSessionForTests(string username, string sessionToken)
    {
        lock (_authStateLock)
        {
            Username = (username ?? string.Empty).Trim();
            SessionToken = (sessionToken ?? string.Empty).Trim();
        }
    }

    public void UpdatePlanTier(string? planTier)
        => UpdatePlanEntitlement(planTier);

    public void UpdatePlanEntitlement(string? planTier, bool? chatTranslationAllowed = null, string? chatTranslationTier = null, int? userId = null)
    {
        // A blank tier becomes "free", and other values are trimmed and lower-cased, so " Pro "
        // becomes "pro".
        string cleanTier = string.IsNullOrWhiteSpace(planTier) ? "free" : planTier.Trim().ToLowerInvariant();
        bool changed = false;
        string currentTier;

        lock (_authStateLock)
        {
            // UserId is only ever overwritten by a positive value. Null, zero or negative input
            // keeps the current id.
            if (userId.HasValue && userId.Value > 0 && UserId != userId.Value)
            {
                UserId = userId.Value;
            }

            // Without an explicit flag, entitlement is derived from the new tier and the current
            // username. Without an explicit chat tier, the plan tier is copied.
            bool cleanAllowed = chatTranslationAllowed ?? ChatTranslationService.IsPaidChatTranslationTier(cleanTier, Username);
            string cleanChatTier = !string.IsNullOrWhiteSpace(chatTranslationTier)
                ? chatTranslationTier.Trim().ToLowerInvariant()
                : cleanTier;
            // Each field is compared case-insensitively. The event fires once if any of the three
            // changed, even when the plan tier stayed the same.
            if (!string.Equals(PlanTier, cleanTier, StringComparison.OrdinalIgnoreCase))
            {
                PlanTier = cleanTier;
                changed = true;
            }

            if (ChatTranslationAllowed != cleanAllowed)
            {
                ChatTranslationAllowed = cleanAllowed;
                changed = true;
            }

            if (!string.Equals(ChatTranslationTier, cleanChatTier, StringComparison.OrdinalIgnoreCase))
            {
                ChatTranslationTier = cleanChatTier;
                changed = true;
            }

            currentTier = PlanTier;
        }

        // Raised after the lock is released and with the tier captured inside it, so handlers can
        // call back into this service without deadlocking.
        if (changed)
        {
            PlanTierChanged?.Invoke(this, currentTier);
        }
    }

    internal static long LastWrittenSuiteAuthGeneration => SuiteSessionVault.LastWrittenGeneration;

    private static string SharedAppDir => SuiteSessionVault.SharedAuthDir;

    internal static string GetSharedAuthDirectoryForWatcher() => SharedAppDir;

    private static string SuiteAuthStateFilePath => SuiteSessionVault.AuthStateShadowPath;

    private static string LicenseFilePath => SuiteSessionVault.LegacyLicenseFilePath;

    private static string DiscussSessionFilePath => SuiteSessionVault.LegacyDiscussSessionFilePath;

    private static string DiscussRefreshFilePath => SuiteSessionVault.LegacyDiscussRefreshFilePath;

    private static string DefaultSettingsFilePath => Path.Combine(SharedAppDir, "discuss_settings.json");

    /// <summary>
    /// A non-blank test override replaces the default path inside the shared auth directory.
    /// </summary>
    private static string SettingsFilePath => _testSettingsPathOverride is { } p && !string.IsNullOrWhiteSpace(p) ? p : DefaultSettingsFilePath;

    public string ActiveWorkspaceId { get; private set; } = string.Empty;

    public string ActiveWorkspaceName { get; private set; } = string.Empty;

    public DiscussAuthService()
    {
        // The normal constructor loads the state at once, so a new instance already reflects the
        // shared vault.
        ReloadFromDisk();
    }

    /// <summary>
    /// Builds the state purely from arguments and never touches disk. The server URL is still
    /// sanitised, and the tier and entitlement are normalised the same way as in
    /// UpdatePlanEntitlement.
    /// </summary>
    internal DiscussAuthService(string? trustedServerUrl, string username = "", string sessionToken = "", string role = "", string planTier = "free", bool? chatTranslationAllowed = null, string? chatTranslationTier = null)
    {
        _isInMemoryTestInstance = true;
        ServerUrl = SanitizeTrustedServerUrl(trustedServerUrl);
        Username = username;
        SessionToken = sessionToken;
        Role = role;
        PlanTier = string.IsNullOrWhiteSpace(planTier) ? "free" : planTier.Trim().ToLowerInvariant();
        ChatTranslationAllowed = chatTranslationAllowed ?? ChatTranslationService.IsPaidChatTranslationTier(PlanTier, username);
        ChatTranslationTier = !string.IsNullOrWhiteSpace(chatTranslationTier)
            ? chatTranslationTier.Trim().ToLowerInvariant()
            : PlanTier;
    }

    public static string SanitizeTrustedServerUrl(string? rawUrl)
    {
        // Trust boundary: auth secrets are issued only to hardcoded Discuss API origins.
        // A malformed, custom, or demoted persisted value can never redirect tokens anywhere.
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return DefaultServerUrl;
        }

        // Relative or unparsable input falls back to the default server rather than throwing.
        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return DefaultServerUrl;
        }

        // Any embedded user-info part rejects the whole URL.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return DefaultServerUrl;
        }

        string scheme = (uri.Scheme ?? string.Empty).Trim().ToLowerInvariant();
        string host = (uri.Host ?? string.Empty).Trim().ToLowerInvariant();
        // Only exact host names match, so a subdomain or look-alike host falls through to the
        // default.
        bool isProductionHost = host == "app.example" || host == "dev.app.example";
        bool isLoopback = host == "localhost" || host == "127.0.0.1";
        if (scheme == "https")
        {
            // Loopback (localhost / 127.0.0.1) stays supported for developer HTTPS servers; other hosts must be production origins on the default port.
            if ((!isProductionHost || !uri.IsDefaultPort) && !isLoopback)
            {
                return DefaultServerUrl;
            }
        }
        else
        {
            // Any scheme other than https, http included, is replaced by the default server.
            return DefaultServerUrl;
        }

        // Only scheme, host and port are kept. An https URL on localhost port 5001 with a path
        // becomes scheme, host and port alone, and a production URL with a trailing slash loses
        // the slash.
        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    public void ReloadFromDisk()
    {
        lock (_authStateLock)
        {
            // Snapshot taken for the generation check in the finally block. An early return still
            // runs that check.
            string oldEffectiveToken = EffectiveToken;
            string oldUsername = Username;
            string oldServerUrl = ServerUrl;
            try
            {
                // Both stores are read before any field is cleared. If either read throws, the
                // exception propagates with the previous state intact and AuthGeneration
                // unchanged.
                DiscussSettingsStore settings = LoadSettings();

                SuiteSessionRecord? suite = SuiteSessionVault.Read();

                // Every field is reset first so nothing from a previous account survives into the
                // new state.
                SessionToken = string.Empty;
                LicenseToken = string.Empty;
                RefreshToken = string.Empty;
                Username = string.Empty;
                Role = string.Empty;
                PlanTier = "free";
                ChatTranslationAllowed = false;
                ChatTranslationTier = "free";
                UserId = null;
                DesktopSeatStatus = string.Empty;
                DesktopSeatErrorCode = string.Empty;
                DesktopSeatMessage = string.Empty;
                LastRefreshFailureDetail = string.Empty;
                LastRefreshWasHardRevocation = false;

                if (suite is not { SignedIn: true })
                {
                    ActiveWorkspaceId = string.Empty;
                    ActiveWorkspaceName = string.Empty;
                    // A stored workspace is wiped when signed out, except when the vault asks for
                    // soft re-authentication. In that case the settings file keeps it.
                    if (suite is not { SoftReauthRequired: true }
                        && CanPersistToDisk
                        && (!string.IsNullOrEmpty(settings.ActiveWorkspaceId) || !string.IsNullOrEmpty(settings.ActiveWorkspaceName) || !string.IsNullOrEmpty(settings.ActiveWorkspaceOwnerUsername)))
                    {
                        UpdateSettings(s =>
                        {
                            s.ActiveWorkspaceId = string.Empty;
                            s.ActiveWorkspaceName = string.Empty;
                            s.ActiveWorkspaceOwnerUsername = string.Empty;
                        });
                    }
                    // When no vault record exists, the server address falls back to the settings
                    // file.
                    ServerUrl = SanitizeTrustedServerUrl(suite?.ServerUrl ?? settings.ServerUrl);
                    // A refresh token is kept only when a record exists, it does not require soft
                    // re-authentication, and the token passes validation. With no record, this
                    // condition is false and every token stays empty.
                    if (suite is { SoftReauthRequired: false }
                        && !string.IsNullOrWhiteSpace(suite.RefreshToken)
                        && ValidateStoredRefreshToken(suite.RefreshToken))
                    {
                        RefreshToken = suite.RefreshToken;
                        Username = suite.Username ?? string.Empty;
                        ParseClaimsFromToken(RefreshToken);
                    }
                    // The signed-out path returns here, so the translate account scope is not
                    // updated for it.
                    return;
                }

                ServerUrl = SanitizeTrustedServerUrl(suite.ServerUrl);
                SessionToken = suite.AccessToken ?? string.Empty;
                LicenseToken = suite.DesktopLicenseToken ?? string.Empty;
                RefreshToken = suite.RefreshToken ?? string.Empty;
                Username = suite.Username ?? string.Empty;
                Role = suite.Role ?? string.Empty;
                // Same normalisation as UpdatePlanEntitlement: blank becomes "free", otherwise
                // trimmed and lower-cased.
                PlanTier = string.IsNullOrWhiteSpace(suite.PlanTier) ? "free" : suite.PlanTier.Trim().ToLowerInvariant();
                UserId = suite.UserId > 0 ? suite.UserId : null;
                DesktopSeatStatus = suite.DesktopSeatStatus ?? string.Empty;
                DesktopSeatErrorCode = suite.DesktopSeatErrorCode ?? string.Empty;
                DesktopSeatMessage = suite.DesktopSeatMessage ?? string.Empty;

                // Claims are parsed only when a session or license token exists, and before
                // entitlement is computed. The entitlement below therefore reads Username and
                // PlanTier as they stand after parsing.
                if (!string.IsNullOrWhiteSpace(EffectiveToken))
                {
                    ParseClaimsFromToken(EffectiveToken);
                }

                ChatTranslationAllowed = suite.ChatTranslationAllowed || ChatTranslationService.IsPaidChatTranslationTier(PlanTier, Username);
                ChatTranslationTier = !string.IsNullOrWhiteSpace(suite.ChatTranslationTier)
                    ? suite.ChatTranslationTier.Trim().ToLowerInvariant()
                    : PlanTier;
                // The vault's workspace is used only when its recorded owner matches the current
                // username, case-insensitively. For example, owner "Alice" matches username
                // "alice".
                if (!string.IsNullOrWhiteSpace(suite.ActiveWorkspaceId) && !string.IsNullOrWhiteSpace(Username)
                    && string.Equals((suite.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim(), Username, StringComparison.OrdinalIgnoreCase))
                {
                    ActiveWorkspaceId = (suite.ActiveWorkspaceId ?? string.Empty).Trim();
                    ActiveWorkspaceName = (suite.ActiveWorkspaceName ?? string.Empty).Trim();
                    // The settings file is rewritten only when its copy differs, which avoids a
                    // write on every reload.
                    if (CanPersistToDisk
                        && !(string.Equals(settings.ActiveWorkspaceId ?? string.Empty, ActiveWorkspaceId, StringComparison.Ordinal)
                             && string.Equals(settings.ActiveWorkspaceName ?? string.Empty, ActiveWorkspaceName, StringComparison.Ordinal)
                             && string.Equals(settings.ActiveWorkspaceOwnerUsername ?? string.Empty, Username, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Captured into locals so the lambda writes the values as they were at
                        // this point.
                        string wId = ActiveWorkspaceId;
                        string wName = ActiveWorkspaceName;
                        string wOwner = Username;
                        UpdateSettings(s =>
                        {
                            s.ActiveWorkspaceId = wId;
                            s.ActiveWorkspaceName = wName;
                            s.ActiveWorkspaceOwnerUsername = wOwner;
                        });
                    }
                }
                else if (!string.IsNullOrWhiteSpace(settings.ActiveWorkspaceId) && !string.IsNullOrWhiteSpace(Username)
                    && string.Equals((settings.ActiveWorkspaceOwnerUsername ?? string.Empty).Trim(), Username, StringComparison.OrdinalIgnoreCase))
                {
                    ActiveWorkspaceId = (settings.ActiveWorkspaceId ?? string.Empty).Trim();
                    ActiveWorkspaceName = (settings.ActiveWorkspaceName ?? string.Empty).Trim();
                }
                else
                {
                    // No workspace owned by this user exists anywhere, so any leftover entry from
                    // another account is cleared from the settings file.
                    ActiveWorkspaceId = string.Empty;
                    ActiveWorkspaceName = string.Empty;
                    if (CanPersistToDisk
                        && (!string.IsNullOrEmpty(settings.ActiveWorkspaceId) || !string.IsNullOrEmpty(settings.ActiveWorkspaceName) || !string.IsNullOrEmpty(settings.ActiveWorkspaceOwnerUsername)))
                    {
                        UpdateSettings(s =>
                        {
                            s.ActiveWorkspaceId = string.Empty;
                            s.ActiveWorkspaceName = string.Empty;
                            s.ActiveWorkspaceOwnerUsername = string.Empty;
                        });
                    }
                }

                // Skipped while an auth-directory test override is active. Without a token, the
                // scope is set with an empty username.
                if (_testAuthDirOverride is null)
                {
                    SetActiveTranslateAccountScope(ServerUrl, HasAnyToken ? Username : string.Empty);
                }
            }
            finally
            {
                // The username and server are compared case-insensitively. Changing only the case
                // of "Alice" causes no bump, while a token change from non-empty to empty, as
                // after logout, does.
                if (!string.Equals(oldEffectiveToken, EffectiveToken, StringComparison.Ordinal)
                    || !string.Equals(oldUsername, Username, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(oldServerUrl, ServerUrl, StringComparison.OrdinalIgnoreCase))
                {
                    Interlocked.Increment(ref _authGeneration);
                }
            }
        }
    }

    /// <summary>
    /// Alias kept for callers that only need the seat freed. It performs the full revoke.
    /// </summary>
    public Task DeactivateSharedLicenseBestEffortAsync(int timeoutMs = 3000)
        => RevokeSessionAndDeactivateLicenseBestEffortAsync(timeoutMs);

    public async Task RevokeSessionAndDeactivateLicenseBestEffortAsync(int timeoutMs = 3000)
    {
        string oldSessionServerUrl;
        string? oldSessionToken;
        string oldLicenseServerUrl;
        string? oldLicenseToken;
        string? oldRefresh;
        bool suiteStorePresent;

        lock (_authStateLock)
        {
            // Test instances never consult the vault, so they always take the per-token revocation
            // path.
            suiteStorePresent = !_isInMemoryTestInstance && File.Exists(SuiteSessionVault.VaultFilePath);
            SuiteSessionRecord? sv = suiteStorePresent ? SuiteSessionVault.Read() : null;

            (string ServerUrl, string AccessToken)? sessionFile = LoadDpapiToken(DiscussSessionFilePath);
            // Order of precedence for each token: vault value, then the legacy DPAPI file, then
            // the in-memory value.
            oldSessionToken = !string.IsNullOrWhiteSpace(sv?.AccessToken) ? sv!.AccessToken
                : !string.IsNullOrWhiteSpace(sessionFile?.AccessToken) ? sessionFile!.Value.AccessToken
                : SessionToken;
            // The vault's server address applies whenever the vault has one, even a blank one,
            // which sanitises to the default. The legacy file and the current server are used only
            // when it is null.
            oldSessionServerUrl = SanitizeTrustedServerUrl(
                sv?.ServerUrl
                ?? (!string.IsNullOrWhiteSpace(sessionFile?.ServerUrl) ? sessionFile!.Value.ServerUrl
                : ServerUrl));
            (string ServerUrl, string LicenseToken)? licenseFile = LoadDpapiToken(LicenseFilePath);
            oldLicenseToken = !string.IsNullOrWhiteSpace(sv?.DesktopLicenseToken) ? sv!.DesktopLicenseToken
                : !string.IsNullOrWhiteSpace(licenseFile?.LicenseToken) ? licenseFile!.Value.LicenseToken
                : LicenseToken;
            oldLicenseServerUrl = SanitizeTrustedServerUrl(
                sv?.ServerUrl
                ?? (!string.IsNullOrWhiteSpace(licenseFile?.ServerUrl) ? licenseFile!.Value.ServerUrl
                : ServerUrl));
            // Refresh tokens have no legacy file, so only the vault and memory are consulted.
            oldRefresh = !string.IsNullOrWhiteSpace(sv?.RefreshToken) ? sv!.RefreshToken : RefreshToken;
        }

        // All network work happens after the lock is released, so a slow server cannot block other
        // state access.
        if (suiteStorePresent)
        {
            // Returning here skips the per-token path, so the same tokens are not revoked twice.
            bool suiteLogoutOk = await TrySuiteLogoutAsync(oldSessionServerUrl, oldSessionToken, oldRefresh, oldLicenseToken, timeoutMs).ConfigureAwait(false);
            if (suiteLogoutOk)
            {
                return;
            }
        }

        await RevokeTokensBestEffortAsync(oldSessionServerUrl, oldSessionToken, oldLicenseServerUrl, oldLicenseToken, timeoutMs).ConfigureAwait(false);
    }

    private static async Task<bool> TrySuiteLogoutAsync(string serverUrl, string? accessToken, string? refreshToken, string? licenseToken, int timeoutMs)
    {
        // With nothing to revoke, true is returned, so the caller does not fall back.
        if (string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(refreshToken) && string.IsNullOrWhiteSpace(licenseToken))
        {
            return true;
        }

        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromMilliseconds(Math.Clamp(timeoutMs, 500, 5000)));
            // Re-sanitised here because callers pass stored, unchecked addresses.
            string safe = SanitizeTrustedServerUrl(serverUrl);
            string body = JsonSerializer.Serialize(new
            {
                machine_id = GetMachineId(),
                refresh_token = refreshToken ?? string.Empty,
                license_token = licenseToken ?? string.Empty,
            });
            using HttpRequestMessage req = new(HttpMethod.Post, safe + "/api/desktop/v1/suite/logout")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            // The access token goes in the header only when present. The refresh and license
            // tokens always travel in the body, as empty strings when absent.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
            }

            using HttpResponseMessage resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            // Only a 404 reports false and triggers the caller's per-token fallback. Every other
            // status, errors included, counts as handled.
            return resp.StatusCode != HttpStatusCode.NotFound;
        }
        catch (Exception)
        {
            // Timeouts and network errors also return true, so no fallback request follows them.
            return true;
        }
    }

    /// <summary>
    /// Logs out a previous signed-in account in the background. The returned task completes when
    /// both attempts finish.
    /// </summary>
    private static Task RevokePriorSuiteAccountBestEffortAsync(SuiteSessionRecord? prior, int timeoutMs = 2500)
    {
        if (prior is not { SignedIn: true })
        {
            return Task.CompletedTask;
        }

        // Values are copied from the record now, so the background task works with the record as
        // it was at call time.
        string url = prior.ServerUrl;
        string? acc = prior.AccessToken;
        string? rt = prior.RefreshToken;
        string? lic = prior.DesktopLicenseToken;
        return Task.Run(async () =>
        {
            if (!await TrySuiteLogoutAsync(url, acc, rt, lic, timeoutMs).ConfigureAwait(false))
            {
                // In the fallback, the record's single server address is used for both the session
                // and the license request.
                await RevokeTokensBestEffortAsync(url, acc, url, lic, timeoutMs).ConfigureAwait(false);
            }
        });
    }

    private static async Task RevokeTokensBestEffortAsync(
        string uploadServerUrl,
        string? uploadSessionToken,
        string licenseServerUrl,
        string? licenseToken,
        int timeoutMs = 3000)
    {
        bool hasSession = !string.IsNullOrWhiteSpace(uploadSessionToken);
        bool hasLicense = !string.IsNullOrWhiteSpace(licenseToken);
        // Returns without any request when neither token is present.
        if (!hasSession && !hasLicense)
        {
            return;
        }

        using CancellationTokenSource cts = new(TimeSpan.FromMilliseconds(Math.Clamp(timeoutMs, 500, 5000)));
        List<Task> tasks = new(2);

        if (hasSession)
        {
            string safeSessionServerUrl = SanitizeTrustedServerUrl(uploadServerUrl);
            string cleanSessionToken = uploadSessionToken!.Trim();
            // The session and license calls run concurrently, and each swallows its own errors, so
            // one failing does not cancel the other.
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    using HttpRequestMessage req = new(HttpMethod.Post, safeSessionServerUrl + "/api/mobile/v1/auth/logout");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cleanSessionToken);
                    using HttpResponseMessage _ = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Best effort only; local logout should still complete even if the server is unreachable.
                }
            }));
        }

        if (hasLicense)
        {
            string safeLicenseServerUrl = SanitizeTrustedServerUrl(licenseServerUrl);
            string cleanLicenseToken = licenseToken!.Trim();
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    // The license call identifies the seat by machine id and license token in the
                    // body and sends no Authorization header.
                    string body = JsonSerializer.Serialize(new { machine_id = GetMachineId(), license_token = cleanLicenseToken });
                    using HttpRequestMessage req = new(HttpMethod.Post, safeLicenseServerUrl + "/api/desktop/v1/license/deactivate")
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json")
                    };
                    using HttpResponseMessage _ = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Best effort only; local logout should still complete even if the server is unreachable.
                }
            }));
        }

        try
        {
            // Waits for both calls, so the method returns only after they finish or the shared
            // deadline cancels them.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A single revoke failure is handled inside its task, so only whole-batch failures (e.g. the
            // detached Task.Run/WhenAll itself throwing) are inherently best effort — log them instead of
            // swallowing the exception silently.
            DiscussDiagnosticLogger.Warn("auth", $"Session revocation batch failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
