/*
 * Works out which desktop license state the application runs under, and stores sign-in results in
 * the shared suite session vault. A lazily created singleton keeps CurrentLicense, and every
 * computed state passes through AssignCurrentLicense, which stores it and raises LicenseChanged.
 * ValidateLicense checks the cases in a fixed order: developer machine, signed-in vault session,
 * signed-out vault with earlier state, hard deadline, and finally a per-user registry trial. The
 * Save methods write vault records, clear the projects cache and optionally notify the peer app.
 * The refresh paths (silent refresh, the one-shot background heartbeat and 401 recovery) rotate
 * tokens through generation-checked vault updates and then rerun ValidateLicense(true), which the
 * feature gates read.
 */
using System;
using System.IO;
using Microsoft.Win32;
using EVTAREL.Scheduler.Models;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.UI;
using EVTAREL.Scheduler.Utilities;
using System.Threading;

namespace EVTAREL.Scheduler.Services
{
    public class LicenseService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with the default constructor uses thread-safe execution-and-publication
        /// mode, so concurrent first reads of Instance still build exactly one LicenseService.
        /// </summary>
        private static readonly Lazy<LicenseService> _instance = new Lazy<LicenseService>(() => new LicenseService());
        /// <summary>
        /// One-shot flag for ScheduleBackgroundHeartbeat. It is private static and nothing in this
        /// class ever clears it, so the heartbeat task runs at most once per process, even though
        /// ValidateLicense asks for it on every successful signed-in check.
        /// </summary>
        private static bool _heartbeatStarted;
        /// <summary>
        /// Initial and maximum count of one, so HandleUnauthorizedAsync runs one recovery at a
        /// time. Later 401 callers wait here, then usually leave early through the ten-second
        /// cool-off check.
        /// </summary>
        private static readonly SemaphoreSlim _recoverySemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// UTC time of the last successful 401 recovery (silent or interactive). MinValue means
        /// none yet, so the first cool-off comparison always gives a large elapsed time.
        /// </summary>
        private static DateTime _lastSuccessfulAuthRecovery = DateTime.MinValue;
        /// <summary>
        /// UTC time the user last dismissed the activation dialog without success. It blocks a new
        /// interactive prompt for three seconds afterwards.
        /// </summary>
        private static DateTime _lastInteractiveCancelUtc = DateTime.MinValue;

        /// <summary>
        /// Key under HKEY_CURRENT_USER that holds the trial values InstallMarker, TrialCreated,
        /// LastLaunch and TrialExpiredFlag, so trial state is kept per Windows user.
        /// </summary>
        private const string RegistryKeyPath = "Software\\EVTAREL.Scheduler\\License";

        /// <summary>
        /// Mask XORed into the tick counts stored in the registry, so the stored QWORDs are not
        /// plain DateTime ticks.
        /// </summary>
        private const long SaltMask = 6519871535380769355L;

        /// <summary>
        /// The shared instance. Other code reaches CurrentLicense, the gate methods and the refresh
        /// methods through this property.
        /// </summary>
        public static LicenseService Instance => _instance.Value;
        /// <summary>
        /// Null until the first ValidateLicense or CreateNewTrialLicense call. After that it holds
        /// the last state computed, and ValidateLicense(false) returns it as a cache.
        /// </summary>
        public LicenseInfo CurrentLicense { get; private set; }

        /// <summary>
        /// Raised on every AssignCurrentLicense call, even when the new state matches the old one.
        /// It fires on the caller's thread, which can be the thread-pool thread of the background
        /// heartbeat, so UI handlers must marshal themselves.
        /// </summary>
        public event EventHandler<LicenseInfo> LicenseChanged;

        /// <summary>
        /// Single point through which every computed LicenseInfo becomes current. It returns its
        /// argument so ValidateLicense can write "return AssignCurrentLicense(...)".
        /// </summary>
        private LicenseInfo AssignCurrentLicense(LicenseInfo licenseInfo)
        {
            CurrentLicense = licenseInfo;
            // A handler exception is swallowed so one failing subscriber cannot abort validation.
            // In a multicast invocation, though, a throwing handler stops the handlers after it
            // from running.
            try { LicenseChanged?.Invoke(this, licenseInfo); } catch { }
            return licenseInfo;
        }

        /// <summary>
        /// XOR is its own inverse, so DecryptDate(EncryptDate(t)) == t for any tick value t. The
        /// two methods perform the same operation and differ only in name.
        /// </summary>
        private static long EncryptDate(long rawDate) => rawDate ^ SaltMask;
        private static long DecryptDate(long encryptedDate) => encryptedDate ^ SaltMask;

        /// <summary>
        /// Exposes the vault's legacy license file path, the same file ClearLicenseToken deletes on
        /// the logout path.
        /// </summary>
        public static string GetLicenseFilePath() => SuiteSessionVault.LegacyLicenseFilePath;

        /// <summary>The signed-in suite user of the vault, or empty when nobody is signed in.</summary>
        public static string GetDesktopUsername() => SuiteSessionVault.Read()?.Username ?? string.Empty;

        /// <summary>
        /// Finds the user a token belongs to. It first tries the offline verifier's payload field
        /// u, trimmed, without checking IsAuthorized, so an expired but readable token still gives
        /// its user. If that is blank or verification throws, it falls back to the vault's own
        /// subject decoder. A null or whitespace token returns empty at once.
        /// </summary>
        private static string TryExtractTokenSubject(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return string.Empty;

            try
            {
                var verification = OfflineLicenseVerifier.VerifyToken(token);
                if (!string.IsNullOrWhiteSpace(verification?.Payload?.u))
                    return verification.Payload.u.Trim();
            }
            catch { }

            // Reached when verification threw or gave no usable u. The vault decoder gives the
            // last answer.
            return SuiteSessionVault.TryExtractTokenSubject(token);
        }

        /// <summary>
        /// Persists the raw separated token string securely in the decoupled token vault store. May update profile details only if login subject credentials align.
        /// </summary>
        public static void SaveEncryptedToken(string token, string serverUrl, bool notifyPeer = true, bool isInteractiveSignIn = false)
        {
            // Decides between a narrow token rotation and a full signed-in rewrite. Any exception,
            // including from sanitizing the URL or verifying the token, is swallowed, so the vault
            // may be left unchanged with no signal to the caller.
            try
            {
                // The URL is sanitized before it is compared with the existing record and before
                // it is stored, so both sides of the sameUser comparison go through the same
                // normalization.
                string safeServerUrl = SuiteAuthCoordinator.SanitizeTrustedServerUrl(serverUrl);
                string tokenSubject = TryExtractTokenSubject(token);
                // Verified a second time here to read role, plan type and company name. A missing
                // or blank type defaults the plan tier to PlanFree, and missing role or company
                // become empty strings.
                var tokenVerification = OfflineLicenseVerifier.VerifyToken(token);
                string tokenRole = tokenVerification?.Payload?.role ?? string.Empty;
                string tokenPlanTier = !string.IsNullOrWhiteSpace(tokenVerification?.Payload?.type)
                    ? tokenVerification.Payload.type
                    : LicenseConstants.PlanFree;
                string tokenCompany = tokenVerification?.Payload?.company_name ?? string.Empty;

                var existing = SuiteSessionVault.Read();
                // sameUser needs all of these: an existing signed-in record, a non-blank token
                // subject, a case-insensitive username match and a case-insensitive match of the
                // sanitized server URLs. Example: the vault holds "Alice" on server X and the
                // token subject is "alice" on X, so sameUser is true. A blank subject always makes
                // it false.
                bool sameUser = existing != null && existing.SignedIn && !String.IsNullOrWhiteSpace(tokenSubject)
                                && string.Equals(existing.Username, tokenSubject, System.StringComparison.OrdinalIgnoreCase)
                                && string.Equals(SuiteAuthCoordinator.SanitizeTrustedServerUrl(existing.ServerUrl), safeServerUrl, StringComparison.OrdinalIgnoreCase);

                // Non-interactive saves for the same user only swap the desktop token and seat
                // fields through the generation-checked update, which keeps the access and refresh
                // tokens. Its bool result is ignored, and this path never notifies the peer, even
                // when notifyPeer is true.
                if (!isInteractiveSignIn && sameUser)
                {
                    SuiteSessionRecord updated;
                    SuiteSessionVault.TryUpdateTokensForSameUser(
                        existing.Generation,
                        existing.Username,
                        safeServerUrl,
                        LicenseConstants.ProductIdDesktop,
                        out updated,
                        newDesktopLicenseToken: token,
                        updateDesktopSeat: true,
                        desktopSeatStatus: LicenseConstants.DesktopSeatActive,
                        desktopSeatErrorCode: string.Empty,
                        desktopSeatMessage: LicenseConstants.ActiveMessage,
                        desktopCompanyName: tokenCompany,
                        role: tokenRole,
                        planTier: tokenPlanTier);
                    // Cached project lists may belong to the previous token, so the cache is
                    // dropped on both save paths.
                    CloudSyncApiClient.InvalidateProjectsCache();
                    return;
                }

                // Full rewrite. An interactive sign-in by the same user keeps that record's access
                // and refresh tokens, user id and chat translation settings. A different user
                // starts with empty tokens, user id 0, translation off, and a translation tier
                // equal to the token's plan tier. The seat label is the default, and max devices
                // is 0.
                SuiteSessionVault.WriteSignedIn(
                    safeServerUrl,
                    tokenSubject,
                    LicenseConstants.ProductIdDesktop,
                    sameUser ? existing.AccessToken : string.Empty,
                    sameUser ? existing.RefreshToken : string.Empty,
                    token,
                    LicenseConstants.DesktopSeatActive,
                    string.Empty,
                    LicenseConstants.ActiveMessage,
                    tokenCompany,
                    LicenseConstants.DesktopSeatDefaultLabel,
                    0,
                    tokenRole,
                    sameUser ? existing.UserId : 0,
                    tokenPlanTier,
                    sameUser && existing.ChatTranslationAllowed,
                    sameUser ? existing.ChatTranslationTier : tokenPlanTier);
                CloudSyncApiClient.InvalidateProjectsCache();
                // The notification task is started but not awaited, so this method returns before
                // the peer has been told.
                if (notifyPeer)
                    SuiteAuthCoordinator.NotifyDiscussAuthChangedAsync(true);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Turns a full suite auth response into a signed-in vault record. A null result returns at
        /// once without touching the vault or the cache.
        /// </summary>
        public static void SaveSuiteAuthResult(SuiteAuthResult result, string serverUrl, bool notifyPeer = true)
        {
            if (result == null) return;
            try
            {
                string safeServerUrl = SuiteAuthCoordinator.SanitizeTrustedServerUrl(serverUrl);
                // Username order: the trimmed result username, else the access token's subject via
                // the vault decoder, else the desktop license token's subject via
                // TryExtractTokenSubject. The result can be empty when all three are blank.
                string safeUsername = !string.IsNullOrWhiteSpace(result.Username)
                    ? result.Username.Trim()
                    : (!string.IsNullOrWhiteSpace(result.AccessToken) ? SuiteSessionVault.TryExtractTokenSubject(result.AccessToken) : TryExtractTokenSubject(result.DesktopLicenseToken));
                // Unlike SaveEncryptedToken, nothing is kept from the existing record. Every token
                // and seat field comes from the result, with nulls replaced by empty strings.
                SuiteSessionVault.WriteSignedIn(
                    safeServerUrl,
                    safeUsername,
                    LicenseConstants.ProductIdDesktop,
                    result.AccessToken ?? string.Empty,
                    result.RefreshToken ?? string.Empty,
                    result.DesktopLicenseToken ?? string.Empty,
                    result.DesktopSeatStatus ?? (string.IsNullOrWhiteSpace(result.DesktopLicenseToken) ? LicenseConstants.DesktopSeatSignedOut : LicenseConstants.DesktopSeatActive),
                    result.DesktopSeatErrorCode ?? string.Empty,
                    result.DesktopSeatMessage ?? string.Empty,
                    result.CompanyName ?? string.Empty,
                    result.SeatDisplay ?? string.Empty,
                    result.MaxDevices,
                    result.Role ?? string.Empty,
                    result.UserId,
                    string.IsNullOrWhiteSpace(result.PlanTier) ? (result.LicenseType ?? LicenseConstants.PlanFree) : result.PlanTier,
                    result.ChatTranslationAllowed,
                    string.IsNullOrWhiteSpace(result.ChatTranslationTier)
                        ? (result.PlanTier ?? LicenseConstants.PlanFree)
                        : result.ChatTranslationTier);
                // Cache is cleared and the peer notified the same way as in SaveEncryptedToken,
                // again without awaiting the notification.
                CloudSyncApiClient.InvalidateProjectsCache();
                if (notifyPeer)
                    SuiteAuthCoordinator.NotifyDiscussAuthChangedAsync(true);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Same vault write as SaveSuiteAuthResult for an OAuth relay response. The desktop token
        /// comes from LicenseToken, and a blank PlanTier goes straight to PlanFree with no
        /// LicenseType step.
        /// </summary>
        public static void SaveOAuthRelayResult(OAuthRelayResult result, string serverUrl, bool notifyPeer = true)
        {
            if (result == null) return;
            try
            {
                string safeServerUrl = SuiteAuthCoordinator.SanitizeTrustedServerUrl(serverUrl);
                // Same username fallback as SaveSuiteAuthResult, with LicenseToken as the last
                // source for the subject.
                string safeUsername = !string.IsNullOrWhiteSpace(result.Username)
                    ? result.Username.Trim()
                    : (!string.IsNullOrWhiteSpace(result.AccessToken) ? SuiteSessionVault.TryExtractTokenSubject(result.AccessToken) : TryExtractTokenSubject(result.LicenseToken));
                SuiteSessionVault.WriteSignedIn(
                    safeServerUrl,
                    safeUsername,
                    LicenseConstants.ProductIdDesktop,
                    result.AccessToken ?? string.Empty,
                    result.RefreshToken ?? string.Empty,
                    result.LicenseToken ?? string.Empty,
                    result.DesktopSeatStatus ?? (string.IsNullOrWhiteSpace(result.LicenseToken) ? LicenseConstants.DesktopSeatSignedOut : LicenseConstants.DesktopSeatActive),
                    result.DesktopSeatErrorCode ?? string.Empty,
                    result.DesktopSeatMessage ?? string.Empty,
                    result.CompanyName ?? string.Empty,
                    result.SeatDisplay ?? string.Empty,
                    result.MaxDevices,
                    result.Role ?? string.Empty,
                    result.UserId,
                    !string.IsNullOrWhiteSpace(result.PlanTier) ? result.PlanTier : LicenseConstants.PlanFree,
                    result.ChatTranslationAllowed,
                    string.IsNullOrWhiteSpace(result.ChatTranslationTier)
                        ? (result.PlanTier ?? LicenseConstants.PlanFree)
                        : result.ChatTranslationTier);
                CloudSyncApiClient.InvalidateProjectsCache();
                if (notifyPeer)
                    SuiteAuthCoordinator.NotifyDiscussAuthChangedAsync(true);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Gives (sanitized server URL, desktop license token) only for a signed-in record that has
        /// a desktop license token. In every other case, including a vault read that throws, it
        /// returns null. The gate methods treat non-null as "a stored token exists".
        /// </summary>
        public static Tuple<string, string> LoadEncryptedToken()
        {
            try
            {
                var suiteSession = SuiteSessionVault.Read();
                if (suiteSession != null && suiteSession.SignedIn && suiteSession.HasDesktopLicenseToken)
                {
                    return Tuple.Create(SuiteAuthCoordinator.SanitizeTrustedServerUrl(suiteSession.ServerUrl), suiteSession.DesktopLicenseToken);
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Snapshot of url + bearer (JWT || desktop license), created from the same
        /// vault read so every concurrent caller sees the same token. Prefer this over
        /// calling LoadEncryptedToken() and the JWT accessor back-to-back on hot paths.
        /// </summary>
        public static System.Tuple<string, string> LoadEffectiveSuiteBearerToken()
        {
            // Needs only HasAnyToken, not a desktop license token, so a session holding only an
            // access token still gets a bearer. Which token EffectiveBearerToken picks is decided
            // by the vault record.
            try
            {
                var suiteSession = SuiteSessionVault.Read();
                if (suiteSession != null && suiteSession.SignedIn && suiteSession.HasAnyToken)
                {
                    return System.Tuple.Create(
                        SuiteAuthCoordinator.SanitizeTrustedServerUrl(suiteSession.ServerUrl),
                        suiteSession.EffectiveBearerToken);
                }
            }
            catch (System.Exception) { }
            // Null covers no record, signed out, no token at all, and any exception while reading.
            return null;
        }

        /// <summary>
        /// Signs the desktop out locally, either by writing a signed-out record or by deleting the
        /// files. It falls back to the production cloud URL when the record or its server URL is
        /// missing, so the signed-out record always carries a URL.
        /// </summary>
        public static void ClearLicenseToken(bool notifyPeer = true, bool writeAuthState = true)
        {
            try
            {
                var current = SuiteSessionVault.Read();
                string serverUrl = current != null && !string.IsNullOrWhiteSpace(current.ServerUrl)
                    ? current.ServerUrl
                    : LicenseConstants.ProductionCloudUrl;
                // Cleared before either branch runs, so stale project data is gone even if the
                // write or the deletes fail later and the exception is swallowed.
                CloudSyncApiClient.InvalidateProjectsCache();
                if (writeAuthState)
                {
                    SuiteSessionVault.WriteSignedOut(
                        serverUrl,
                        LicenseConstants.ProductIdDesktop);
                }
                else
                {
                    // Logout path: the caller already revoked server-side and just wants the
                    // local vault / legacy license / discuss session gone. Do NOT write a
                    // tombstone — the new login will overwrite these files anyway, and a
                    // tombstone leaves a window in which any leftover-file watcher could
                    // fire a spurious auth change.
                    SuiteAuthCoordinator.TryDeleteFile(SuiteSessionVault.VaultFilePath);
                    // The legacy license file is removed along with the vault, so nothing on this
                    // path leaves a desktop token readable by LoadEncryptedToken.
                    SuiteAuthCoordinator.TryDeleteFile(SuiteSessionVault.LegacyLicenseFilePath);
                    SuiteAuthCoordinator.ClearDiscussSessionFiles();
                }
                // The peer is told signed-out (false) after the local state has changed. This task
                // is not awaited either.
                if (notifyPeer)
                    SuiteAuthCoordinator.NotifyDiscussAuthChangedAsync(false);
            }
            catch { }
        }

        /// <summary>
        /// Recomputes the machine fingerprint on every call and matches it case-insensitively
        /// against the configured developer ids. A null list, no match or any exception gives
        /// false. ValidateLicense and the gate methods call this often, so each check repeats the
        /// fingerprint lookup.
        /// </summary>
        public bool IsDeveloperMachine()
        {
            try
            {
                string machineId = MachineFingerprintService.GetMachineId();
                if (LicenseConstants.DeveloperMachineIds != null)
                {
                    foreach (string id in LicenseConstants.DeveloperMachineIds)
                    {
                        if (string.Equals(id, machineId, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Without forceRecheck a cached license is returned unchanged. Otherwise the cases are
        /// tried in order, and the first that matches is stored and returned: developer machine,
        /// signed-in vault, signed-out vault with earlier state, hard deadline, registry trial.
        /// Callers that just changed the vault pass true.
        /// </summary>
        public LicenseInfo ValidateLicense(bool forceRecheck = false)
        {
            if (!forceRecheck && CurrentLicense != null)
                return CurrentLicense;

            // One vault snapshot feeds every branch below, so a concurrent vault write cannot mix
            // two records in one result.
            var suiteSession = SuiteSessionVault.Read();
            // The developer check comes first, so a developer machine gets DeveloperPermanent even
            // when signed out or past the hard deadline.
            if (IsDeveloperMachine())
            {
                string suiteDeveloperTokenOwner = string.Empty;
                LicensePayload suiteDeveloperPayload = null;
                string suiteDeveloperServerUrl = suiteSession != null ? suiteSession.ServerUrl : LicenseConstants.ProductionCloudUrl;
                bool suiteDeveloperSignedIn = suiteSession != null && suiteSession.SignedIn;
                string suiteDeveloperUsername = suiteDeveloperSignedIn ? suiteSession.Username : string.Empty;

                // The signed-in username is replaced by the token's u only when the desktop token
                // verifies as authorized. A token that fails or throws leaves the vault username
                // and a null payload.
                if (suiteDeveloperSignedIn && suiteSession.HasDesktopLicenseToken)
                {
                    try
                    {
                        var verification = OfflineLicenseVerifier.VerifyToken(suiteSession.DesktopLicenseToken);
                        if (verification.IsAuthorized && verification.Payload != null)
                        {
                            suiteDeveloperPayload = verification.Payload;
                            suiteDeveloperUsername = suiteDeveloperPayload.u;
                        }
                    }
                    catch { }
                }

                // The owner suffix is added only for a signed-in developer with a known username.
                // Otherwise DisplayStatus is the bare DeveloperStatus text.
                if (suiteDeveloperSignedIn && !string.IsNullOrWhiteSpace(suiteDeveloperUsername))
                    suiteDeveloperTokenOwner = LicenseConstants.ManagedSeatTokenOwnerPrefix + suiteDeveloperUsername;

                // Signed-in developers mirror the vault's role, plan and seat fields. Signed-out
                // developers get the enterprise plan and an active seat. DaysRemaining 9999 with
                // no expiration date stands for "does not expire".
                var developerLicense = new LicenseInfo
                {
                    State = LicenseState.DeveloperPermanent,
                    IsSignedIn = suiteDeveloperSignedIn,
                    SignedInUsername = suiteDeveloperUsername,
                    SignedInRole = suiteDeveloperSignedIn ? suiteSession.Role : string.Empty,
                    PlanTier = suiteDeveloperSignedIn ? suiteSession.PlanTier : LicenseConstants.PlanEnterprise,
                    DesktopSeatStatus = suiteDeveloperSignedIn ? suiteSession.DesktopSeatStatus : LicenseConstants.DesktopSeatActive,
                    DesktopSeatErrorCode = suiteDeveloperSignedIn ? suiteSession.DesktopSeatErrorCode : string.Empty,
                    DesktopSeatMessage = suiteDeveloperSignedIn ? suiteSession.DesktopSeatMessage : string.Empty,
                    DaysRemaining = 9999.0,
                    ExpirationDate = null,
                    DisplayStatus = LicenseConstants.DeveloperStatus + suiteDeveloperTokenOwner,
                    Message = LicenseConstants.DeveloperMessage,
                    Payload = suiteDeveloperPayload,
                    ServerUrl = suiteDeveloperServerUrl
                };
                return AssignCurrentLicense(developerLicense);
            }

            // Signed-in vault: one of three states, decided by whether a desktop token exists and
            // whether it verifies offline.
            if (suiteSession != null && suiteSession.SignedIn)
            {
                string suiteServerUrl = SuiteAuthCoordinator.SanitizeTrustedServerUrl(suiteSession.ServerUrl);
                if (suiteSession.HasDesktopLicenseToken)
                {
                    // Verified offline against the cached public key, with no network call. Unlike
                    // the developer branch, an exception here is not caught inside
                    // ValidateLicense.
                    var verification = OfflineLicenseVerifier.VerifyToken(suiteSession.DesktopLicenseToken);
                    if (verification.IsAuthorized)
                    {
                    var payload = verification.Payload;
                    // Grace period counts as authorized but is kept apart so State and
                    // DisplayStatus can warn.
                    bool isGrace = verification.Status == TokenVerificationStatus.GracePeriod;
                    // The type is uppercased, and a trial type is reported as free. Example: type
                    // "pro" becomes "PRO", which matches PlanPro case-insensitively and gets the
                    // label PlanProShort. A free plan with 0.4 days left shows RemainingDaysFormat
                    // with Math.Max giving 1, and a free plan with no days left shows PlanFree. An
                    // unknown tier is used as its own label.
                    string rawType = !string.IsNullOrEmpty(payload.type) ? payload.type.ToUpperInvariant() : LicenseConstants.PlanFree;
                    string servicePlanTier = string.Equals(rawType, LicenseConstants.PlanTrial, StringComparison.OrdinalIgnoreCase)
                        ? LicenseConstants.PlanFree
                        : rawType;
                    string servicePlanLabel = servicePlanTier;
                    if (string.Equals(servicePlanTier, LicenseConstants.PlanFree, StringComparison.OrdinalIgnoreCase))
                        servicePlanLabel = payload.RemainingDays > 0 ? string.Format(LicenseConstants.RemainingDaysFormat, Math.Max(1.0, payload.RemainingDays)) : LicenseConstants.PlanFree;
                    else if (string.Equals(servicePlanTier, LicenseConstants.PlanLite, StringComparison.OrdinalIgnoreCase))
                        servicePlanLabel = LicenseConstants.PlanLiteShort;
                    else if (string.Equals(servicePlanTier, LicenseConstants.PlanPro, StringComparison.OrdinalIgnoreCase))
                        servicePlanLabel = LicenseConstants.PlanProShort;
                    else if (string.Equals(servicePlanTier, LicenseConstants.PlanEnterprise, StringComparison.OrdinalIgnoreCase))
                        servicePlanLabel = LicenseConstants.PlanEnterpriseShort;

                    // The vault's PlanTier wins over the token type, which is lowercased only as
                    // the fallback. Username and role prefer the token payload and fall back to
                    // the vault.
                    var responsibleSignedInLicense = new LicenseInfo
                    {
                        State = isGrace ? LicenseState.ValidGracePeriod : LicenseState.ValidServerLicense,
                        IsSignedIn = true,
                        SignedInUsername = !string.IsNullOrWhiteSpace(payload.u) ? payload.u : suiteSession.Username,
                        SignedInRole = !string.IsNullOrWhiteSpace(payload.role) ? payload.role : suiteSession.Role,
                        PlanTier = !string.IsNullOrWhiteSpace(suiteSession.PlanTier) ? suiteSession.PlanTier : servicePlanTier.ToLowerInvariant(),
                        DesktopSeatStatus = string.IsNullOrWhiteSpace(suiteSession.DesktopSeatStatus) ? LicenseConstants.DesktopSeatActive : suiteSession.DesktopSeatStatus,
                        DesktopSeatErrorCode = string.Empty,
                        DesktopSeatMessage = verification.Message,
                        DaysRemaining = payload.RemainingDays,
                        ExpirationDate = payload.ExpirationDateUtc?.ToLocalTime(),
                        DisplayStatus = isGrace
                            ? string.Format(LicenseConstants.DisplayGraceWarningFormat, payload.u, (!string.IsNullOrEmpty(payload.company_name) ? LicenseConstants.CompanyPrefix + payload.company_name + LicenseConstants.CompanySuffix : LicenseConstants.EmptyCompany), payload.RemainingDays)
                            : LicenseConstants.GenericServicePrefix + payload.u + (!string.IsNullOrEmpty(payload.company_name) ? LicenseConstants.CompanyPrefix + payload.company_name + LicenseConstants.CompanySuffix : LicenseConstants.EmptyCompany) + LicenseConstants.PlanSeparator + servicePlanLabel + LicenseConstants.ClosingBracket,
                        Message = verification.Message,
                        Payload = payload,
                        ServerUrl = suiteServerUrl
                    };
                    // The license is stored and LicenseChanged raised before the heartbeat is
                    // requested, so listeners see the valid state first.
                    var activatedSignedIn = AssignCurrentLicense(responsibleSignedInLicense);
                    // Kick off the non-blocking background refresh. ScheduleBackgroundHeartbeat
                    // is idempotent (one-shot via _heartbeatStarted flag), so calling it on
                    // every successful validate is cheap.
                    ScheduleBackgroundHeartbeat();
                    return activatedSignedIn;
                    }

                    // Any non-authorized result ends here, whatever the verification status
                    // (expired, bad signature and so on). The seat is marked license-expired, and
                    // the verifier's message says why.
                    var expiredServerLicense = new LicenseInfo
                    {
                        State = LicenseState.ExpiredServerLicense,
                        IsSignedIn = true,
                        SignedInUsername = !string.IsNullOrWhiteSpace(verification.Payload?.u) ? verification.Payload.u : suiteSession.Username,
                        SignedInRole = !string.IsNullOrWhiteSpace(verification.Payload?.role) ? verification.Payload.role : suiteSession.Role,
                        PlanTier = suiteSession.PlanTier,
                        DesktopSeatStatus = LicenseConstants.DesktopSeatLicenseExpired,
                        DesktopSeatMessage = verification.Message,
                        DaysRemaining = 0.0,
                        ExpirationDate = verification.Payload?.ExpirationDateUtc?.ToLocalTime(),
                        DisplayStatus = LicenseConstants.ExpiredLicenseStatus + (verification.Payload?.u ?? suiteSession.Username ?? LicenseConstants.DefaultUserFallback) + LicenseConstants.ClosingBracket,
                        Message = verification.Message,
                        Payload = verification.Payload, // Keep payload so UI can know the username
                        ServerUrl = suiteServerUrl
                    };
                    return AssignCurrentLicense(expiredServerLicense);
                }

                // Signed in but no desktop token. Blank username, status and message get
                // fallbacks, and days stay 0 with no payload.
                string normalizedSignedInUsername = !string.IsNullOrWhiteSpace(suiteSession.Username) ? suiteSession.Username : LicenseConstants.DefaultUserFallback;
                string noSeatMessage = !string.IsNullOrWhiteSpace(suiteSession.DesktopSeatMessage) ? suiteSession.DesktopSeatMessage : LicenseConstants.DesktopSeatErrorNoSeat;
                var signedInNoDesktopSeatLicense = new LicenseInfo
                {
                    State = LicenseState.SignedInNoDesktopSeat,
                    IsSignedIn = true,
                    SignedInUsername = normalizedSignedInUsername,
                    SignedInRole = suiteSession.Role,
                    PlanTier = suiteSession.PlanTier,
                    DesktopSeatStatus = string.IsNullOrWhiteSpace(suiteSession.DesktopSeatStatus) ? LicenseConstants.DesktopSeatSignedOut : suiteSession.DesktopSeatStatus,
                    DesktopSeatErrorCode = suiteSession.DesktopSeatErrorCode,
                    DesktopSeatMessage = noSeatMessage,
                    DaysRemaining = 0.0,
                    ExpirationDate = null,
                    DisplayStatus = LicenseConstants.SuitePrefix + normalizedSignedInUsername + LicenseConstants.SignedInNoDesktopSeatStatus,
                    Message = noSeatMessage,
                    Payload = null,
                    ServerUrl = suiteServerUrl
                };
                var activatedSignedInNoSeat = AssignCurrentLicense(signedInNoDesktopSeatLicense);
                // The heartbeat needs a refresh token or a desktop token to contact the server.
                // This branch has no desktop token, so it is scheduled only when a refresh token
                // exists.
                if (!string.IsNullOrWhiteSpace(suiteSession.RefreshToken))
                    ScheduleBackgroundHeartbeat();
                return activatedSignedInNoSeat;
            }

            // A signed-out record counts only if there is evidence of an earlier session: a soft
            // re-auth flag, a non-zero generation, or an existing vault or auth-state shadow file.
            // A record with none of these falls through to the deadline and trial checks, like a
            // fresh install.
            if (suiteSession != null && !suiteSession.SignedIn)
            {
                if (suiteSession.SoftReauthRequired || suiteSession.Generation > 0L
                    || File.Exists(SuiteSessionVault.VaultFilePath) || File.Exists(SuiteSessionVault.AuthStateShadowPath))
                {
                    string signedOutServerUrl = SuiteAuthCoordinator.SanitizeTrustedServerUrl(suiteSession.ServerUrl);
                    // A soft re-auth with a known user shows that user in the status and keeps the
                    // name in SignedInUsername, so the activation prompt can prefill it. A plain
                    // sign-out shows the generic text.
                    string signedOutStatus = suiteSession.SoftReauthRequired && !string.IsNullOrWhiteSpace(suiteSession.Username)
                        ? LicenseConstants.SoftReauthStatusPrefix + suiteSession.Username + LicenseConstants.SoftReauthStatusSuffix
                        : LicenseConstants.SignedOut;
                    string signedOutMessage = suiteSession.SoftReauthRequired && !string.IsNullOrWhiteSpace(suiteSession.SoftReauthReason)
                        ? suiteSession.SoftReauthReason
                        : LicenseConstants.SignedOutMessage;
                    return AssignCurrentLicense(new LicenseInfo
                    {
                        State = LicenseState.SignedOut,
                        IsSignedIn = false,
                        SignedInUsername = suiteSession.SoftReauthRequired ? suiteSession.Username : string.Empty,
                        DesktopSeatStatus = suiteSession.SoftReauthRequired ? LicenseConstants.DesktopSeatReauthRequired : LicenseConstants.DesktopSeatSignedOut,
                        DesktopSeatMessage = signedOutMessage,
                        DaysRemaining = 0.0,
                        ExpirationDate = null,
                        DisplayStatus = signedOutStatus,
                        Message = signedOutMessage,
                        Payload = null,
                        ServerUrl = signedOutServerUrl
                    });
                }
            }

            // Checked before the registry, so once the deadline passes no trial path can return
            // ValidTrial, and the expired flag is made permanent on the way out.
            if (System.DateTime.UtcNow > LicenseConstants.HardDeadline)
            {
                WriteExpiredTrialFlag();
                return AssignCurrentLicense(new LicenseInfo
                {
                    State = LicenseState.HardDeadlinePassed,
                    IsSignedIn = false,
                    DesktopSeatStatus = LicenseConstants.DesktopSeatSignedOut,
                    DaysRemaining = 0.0,
                    ExpirationDate = LicenseConstants.HardDeadline.ToLocalTime(),
                    DisplayStatus = LicenseConstants.HardDeadlinePassedStatus,
                    Message = LicenseConstants.HardDeadlinePassedMessage
                });
            }

            try
            {
                // Opened writable because the valid-trial path updates LastLaunch on this same
                // handle.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    // A missing key, or a marker string that is missing or different, starts a new
                    // trial. CreateNewTrialLicense writes a new key with that marker.
                    if (key == null)
                        return CreateNewTrialLicense();

                    if (!string.Equals(key.GetValue("InstallMarker") as string, "EVTAREL_TRIAL_2026", StringComparison.OrdinalIgnoreCase))
                        return CreateNewTrialLicense();

                    // WriteExpiredTrialFlag sets this flag, and once set it short-circuits every
                    // later trial evaluation without looking at dates. The message format receives
                    // 3, the trial length in days.
                    if (Convert.ToInt32(key.GetValue("TrialExpiredFlag", 0)) == 1)
                    {
                        return AssignCurrentLicense(new LicenseInfo
                        {
                            State = LicenseState.ExpiredTrial,
                            IsSignedIn = false,
                            DesktopSeatStatus = LicenseConstants.DesktopSeatSignedOut,
                            DaysRemaining = 0.0,
                            DisplayStatus = LicenseConstants.ExpiredTrialStatus,
                            Message = string.Format(LicenseConstants.ExpiredTrialMessageFormat, 3)
                        });
                    }

                    object trialCreatedValue = key.GetValue("TrialCreated");
                    object lastLaunchValue = key.GetValue("LastLaunch");
                    // Both timestamps are needed for the rollback and remaining-days checks. If
                    // either is missing, the trial is recreated.
                    if (trialCreatedValue == null || lastLaunchValue == null)
                        return CreateNewTrialLicense();

                    // Stored values are XOR-masked ticks, decoded here. A value Convert cannot
                    // turn into a long throws, and the outer catch then starts a new trial.
                    long trialCreatedTicks = DecryptDate(Convert.ToInt64(trialCreatedValue));
                    long lastLaunchTicks = DecryptDate(Convert.ToInt64(lastLaunchValue));
                    long nowTicks = System.DateTime.UtcNow.Ticks;

                    // Backward clock shifts of up to one hour are tolerated. Example: LastLaunch
                    // 12:00 UTC, now 10:30, and 10:30 < 11:00, so this is treated as a rollback.
                    // At 11:30 the check passes. A rollback also sets the expired flag, so later
                    // launches report ExpiredTrial even after the clock is fixed.
                    if (nowTicks < lastLaunchTicks - TimeSpan.FromHours(1.0).Ticks)
                    {
                        WriteExpiredTrialFlag();
                        return AssignCurrentLicense(new LicenseInfo
                        {
                            State = LicenseState.ClockRollbackTampered,
                            DaysRemaining = 0.0,
                            DisplayStatus = LicenseConstants.ClockRollbackStatus,
                            Message = LicenseConstants.ClockRollbackMessage
                        });
                    }

                    var trialStart = new DateTime(trialCreatedTicks, DateTimeKind.Utc);
                    // Three-day trial measured from TrialCreated in UTC. Example: created 1.25
                    // days ago gives 3.0 - 1.25 = 1.75 days remaining. Exactly three days or more
                    // gives 0 or less, which counts as expired.
                    double trialDaysRemaining = 3.0 - (System.DateTime.UtcNow - trialStart).TotalDays;
                    if (trialDaysRemaining <= 0.0)
                    {
                        WriteExpiredTrialFlag();
                        return AssignCurrentLicense(new LicenseInfo
                        {
                            State = LicenseState.ExpiredTrial,
                            IsSignedIn = false,
                            DesktopSeatStatus = LicenseConstants.DesktopSeatSignedOut,
                            DaysRemaining = 0.0,
                            ExpirationDate = trialStart.AddDays(3.0).ToLocalTime(),
                            DisplayStatus = LicenseConstants.ExpiredTrialStatus,
                            Message = string.Format(LicenseConstants.ExpiredTrialMessageFormat, 3)
                        });
                    }

                    try
                    {
                        // LastLaunch moves forward only on the valid-trial path, which gives the
                        // rollback check its reference point. A failed write is ignored, and the
                        // trial is still reported valid.
                        key.SetValue("LastLaunch", EncryptDate(nowTicks), RegistryValueKind.QWord);
                    }
                    catch { }

                    // Valid trial, formatted with the full length of 3 and the fractional days
                    // left. IsSignedIn is not set here.
                    return AssignCurrentLicense(new LicenseInfo
                    {
                        State = LicenseState.ValidTrial,
                        DaysRemaining = trialDaysRemaining,
                        ExpirationDate = trialStart.AddDays(3.0).ToLocalTime(),
                        DisplayStatus = string.Format(LicenseConstants.DisplayTrialFormat, 3, trialDaysRemaining),
                        Message = LicenseConstants.TrialActivatedMessage
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception in the registry block, including one from opening the key, ends in
                // a new trial rather than an error state.
                return CreateNewTrialLicense();
            }
        }

        /// <summary>
        /// Silently refreshes the suite session against the cloud gateway using the stored refresh_token
        /// and desktop license token. Returns true if the vault was updated with the refreshed session.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RefreshSuiteSessionSilentAsync(string serverUrlOverride = null)
        {
            // Contacts the server with whichever stored tokens exist and writes the rotated tokens
            // back. It returns false without any network call when there is no signed-in record or
            // when both the refresh token and the desktop token are blank.
            var vaultSnapshot = SuiteSessionVault.Read();
            if (vaultSnapshot == null || !vaultSnapshot.SignedIn)
                return false;
            if (String.IsNullOrWhiteSpace(vaultSnapshot.RefreshToken) && String.IsNullOrWhiteSpace(vaultSnapshot.DesktopLicenseToken))
                return false;

            // An explicit override wins over the vault's URL. Either one is sanitized before use.
            string serverUrl = SuiteAuthCoordinator.SanitizeTrustedServerUrl(serverUrlOverride ?? vaultSnapshot.ServerUrl);
            string machineId = MachineFingerprintService.GetMachineId();
            string machineName = MachineFingerprintService.GetMachineName();
            string osInfo = MachineFingerprintService.GetOsInfo();
            // The refresh request carries all three stored tokens plus this machine's id, name and
            // OS details.
            var refreshResult = await LicenseApiClient.SuiteRefreshAsync(
                serverUrl, machineId, machineName, osInfo,
                vaultSnapshot.RefreshToken, vaultSnapshot.AccessToken, vaultSnapshot.DesktopLicenseToken);
            // A revoked seat clears the desktop token and records the revoked status, error code
            // and message, checked against the snapshot's generation. ValidateLicense(true) then
            // moves CurrentLicense to the no-seat state. The result is still false.
            if (refreshResult.IsRevoked)
            {
                SuiteSessionVault.TryUpdateTokensForSameUser(
                    vaultSnapshot.Generation,
                    vaultSnapshot.Username,
                    serverUrl,
                    LicenseConstants.ProductIdDesktop,
                    out _,
                    newDesktopLicenseToken: String.Empty,
                    updateDesktopSeat: true,
                    desktopSeatStatus: LicenseConstants.DesktopSeatLicenseRevoked,
                    desktopSeatErrorCode: refreshResult.DesktopSeatErrorCode ?? LicenseConstants.CodeSeatRemoved,
                    desktopSeatMessage: refreshResult.DesktopSeatMessage ?? refreshResult.ErrorMessage ?? LicenseConstants.RevokedVaultMessageDefault);
                ValidateLicense(true);
                return false;
            }

            // Unauthorized and other failures return false without changing the vault.
            // HandleUnauthorizedAsync calls this method while holding its non-reentrant semaphore,
            // so recovery from this point is left to that caller.
            if (refreshResult.IsUnauthorized)
                return false;

            if (!refreshResult.Success)
                return false;

            // Only persist the desktop license token if it verifies and belongs to the same user.
            string tokenToPersist = refreshResult.DesktopLicenseToken;
            // A new desktop token is checked before it is stored. On an invalid signature, the
            // server's current public key is fetched, cached in both the verifier and the vault,
            // and the token is verified once more. Fetch failures are ignored, and the first
            // result stands.
            if (!String.IsNullOrWhiteSpace(tokenToPersist))
            {
                var pre = OfflineLicenseVerifier.VerifyToken(tokenToPersist);
                if (pre.Status == TokenVerificationStatus.InvalidSignature)
                {
                    try
                    {
                        var fetchedPem = await LicenseApiClient.FetchServerPublicKeyXmlAsync(serverUrl);
                        if (!String.IsNullOrWhiteSpace(fetchedPem))
                        {
                            OfflineLicenseVerifier.SaveCachedPublicKeyXml(fetchedPem);
                            SuiteSessionVault.SaveCachedPublicKeyXml(fetchedPem);
                            pre = OfflineLicenseVerifier.VerifyToken(tokenToPersist);
                        }
                    }
                    catch { }
                }
                // The token is dropped when it is not authorized, or when the vault has a username
                // that differs, case-insensitively, from the token's u. A blank vault username
                // skips the owner check.
                if (!pre.IsAuthorized
                    || (!String.IsNullOrWhiteSpace(vaultSnapshot.Username)
                        && !String.Equals(vaultSnapshot.Username, pre.Payload?.u, StringComparison.OrdinalIgnoreCase)))
                {
                    tokenToPersist = String.Empty;
                }
            }

            SuiteSessionRecord rotatedRecord;
            // Generation-checked write: if another writer changed the vault after the snapshot,
            // the update fails and the method returns false. A kept token gives Active, no error
            // and ActiveMessage. A dropped token takes the server's seat status, or SignedOut.
            // Counts and ids that are not positive, and the chat translation flag on the legacy
            // fallback, are passed as null.
            if (!SuiteSessionVault.TryUpdateTokensForSameUser(
                vaultSnapshot.Generation,
                vaultSnapshot.Username,
                serverUrl,
                LicenseConstants.ProductIdDesktop,
                out rotatedRecord,
                newAccessToken: refreshResult.AccessToken,
                newRefreshToken: refreshResult.RefreshToken,
                updateDesktopSeat: true, newDesktopLicenseToken: tokenToPersist,
                desktopSeatStatus: !String.IsNullOrWhiteSpace(tokenToPersist) ? LicenseConstants.DesktopSeatActive : (refreshResult.DesktopSeatStatus ?? LicenseConstants.DesktopSeatSignedOut),
                desktopSeatErrorCode: !String.IsNullOrWhiteSpace(tokenToPersist) ? String.Empty : (refreshResult.DesktopSeatErrorCode ?? String.Empty),
                desktopSeatMessage: !String.IsNullOrWhiteSpace(tokenToPersist) ? LicenseConstants.ActiveMessage : (refreshResult.DesktopSeatMessage ?? String.Empty),
                desktopCompanyName: refreshResult.CompanyName,
                desktopSeatDisplay: refreshResult.SeatDisplay,
                desktopMaxDevices: refreshResult.MaxDevices > 0 ? (int?)refreshResult.MaxDevices : null,
                role: refreshResult.Role,
                userId: refreshResult.UserId > 0 ? (int?)refreshResult.UserId : null,
                planTier: refreshResult.PlanTier,
                chatTranslationAllowed: refreshResult.UsedLegacyFallback ? (bool?)null : (bool?)refreshResult.ChatTranslationAllowed,
                chatTranslationTier: refreshResult.ChatTranslationTier)
                || rotatedRecord == null)
            {
                return false;
            }

            // Revalidates from the rotated vault. The peer is told only when the seat status
            // changed. The result is true even when the new desktop token was dropped.
            ValidateLicense(true);
            if (!String.Equals(vaultSnapshot.DesktopSeatStatus, rotatedRecord.DesktopSeatStatus, StringComparison.OrdinalIgnoreCase))
            {
                await SuiteAuthCoordinator.NotifyDiscussAuthChangedAsync(true).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// Starts a one-shot background task that validates the desktop license token against
        /// the cloud gateway and rotates it if appropriate. Safe to call multiple times -- the
        /// first call wins, subsequent calls are no-ops. Never throws.
        /// </summary>
        public void ScheduleBackgroundHeartbeat()
        {
            // The flag is checked and set without a lock, before the task is queued. The task runs
            // on the thread pool.
            if (_heartbeatStarted) return;
            _heartbeatStarted = true;
            Task.Run(async () =>
            {
                try
                {
                    // The vault snapshot is taken after the delay, so a sign-in or sign-out during
                    // startup is what the heartbeat sees.
                    await Task.Delay(5000); // let startup settle
                    var vaultSnapshot = SuiteSessionVault.Read();
                    if (vaultSnapshot == null || !vaultSnapshot.SignedIn) return;
                    if (string.IsNullOrWhiteSpace(vaultSnapshot.DesktopLicenseToken) && string.IsNullOrWhiteSpace(vaultSnapshot.RefreshToken)) return;

                    string serverUrl = SuiteAuthCoordinator.SanitizeTrustedServerUrl(vaultSnapshot.ServerUrl);
                    string machineId = MachineFingerprintService.GetMachineId();
                    string machineName = MachineFingerprintService.GetMachineName();
                    var os = MachineFingerprintService.GetOsInfo();
                    var refreshResult = await LicenseApiClient.SuiteRefreshAsync(serverUrl, machineId, machineName, os,
                        vaultSnapshot.RefreshToken, vaultSnapshot.AccessToken, vaultSnapshot.DesktopLicenseToken);
                    // Same revocation handling as the silent refresh, but with the
                    // RevokedVaultMessage fallback, and the host shell is refreshed with peer
                    // notification.
                    if (refreshResult.IsRevoked)
                    {
                        SuiteSessionVault.TryUpdateTokensForSameUser(
                            vaultSnapshot.Generation,
                            vaultSnapshot.Username,
                            serverUrl,
                            LicenseConstants.ProductIdDesktop,
                            out _,
                            newDesktopLicenseToken: String.Empty,
                            updateDesktopSeat: true,
                            desktopSeatStatus: LicenseConstants.DesktopSeatLicenseRevoked,
                            desktopSeatErrorCode: refreshResult.DesktopSeatErrorCode ?? LicenseConstants.CodeSeatRemoved,
                            desktopSeatMessage: refreshResult.DesktopSeatMessage ?? refreshResult.ErrorMessage ?? LicenseConstants.RevokedVaultMessage);
                        ValidateLicense(true);
                        RefreshLuxuryShellAndVsto(true);
                        return;
                    }

                    // A 401 here goes into recovery without a prompt. At most that writes a soft
                    // re-auth pause; it never opens a dialog from this background thread.
                    if (refreshResult.IsUnauthorized)
                    {
                        await HandleUnauthorizedAsync(serverUrl, null, LicenseConstants.PromptSessionExpiredReason, allowInteractivePrompt: false);
                        return;
                    }

                    if (!refreshResult.Success)
                        return;

                    string tokenToPersist = refreshResult.DesktopLicenseToken;
                    // Same token check as the silent refresh, with an added null check on the
                    // result and without the public-key refetch on a bad signature, so such a
                    // token is simply dropped.
                    if (!string.IsNullOrWhiteSpace(tokenToPersist))
                    {
                        var pre = OfflineLicenseVerifier.VerifyToken(tokenToPersist);
                        if (pre == null || !pre.IsAuthorized
                            || (!string.IsNullOrWhiteSpace(vaultSnapshot.Username)
                                && !string.Equals(vaultSnapshot.Username, pre.Payload?.u, StringComparison.OrdinalIgnoreCase)))
                        {
                            tokenToPersist = string.Empty;
                        }
                    }

                    SuiteSessionRecord rotated;
                    // Same generation-checked rotation as the silent refresh. On success the
                    // license is revalidated, and the shell is refreshed only when the seat status
                    // changed, passing the rotated record's signed-in state as notifyPeers.
                    if (SuiteSessionVault.TryUpdateTokensForSameUser(
                        vaultSnapshot.Generation,
                        vaultSnapshot.Username,
                        serverUrl,
                        LicenseConstants.ProductIdDesktop,
                        out rotated,
                        newAccessToken: refreshResult.AccessToken,
                        newRefreshToken: refreshResult.RefreshToken,
                        updateDesktopSeat: true, newDesktopLicenseToken: tokenToPersist,
                        desktopSeatStatus: !string.IsNullOrWhiteSpace(tokenToPersist) ? LicenseConstants.DesktopSeatActive : (refreshResult.DesktopSeatStatus ?? LicenseConstants.DesktopSeatSignedOut),
                        desktopSeatErrorCode: !string.IsNullOrWhiteSpace(tokenToPersist) ? string.Empty : (refreshResult.DesktopSeatErrorCode ?? string.Empty),
                        desktopSeatMessage: !string.IsNullOrWhiteSpace(tokenToPersist) ? LicenseConstants.ActiveMessage : (refreshResult.DesktopSeatMessage ?? string.Empty),
                        desktopCompanyName: refreshResult.CompanyName,
                        desktopSeatDisplay: refreshResult.SeatDisplay,
                        desktopMaxDevices: refreshResult.MaxDevices > 0 ? (int?)refreshResult.MaxDevices : null,
                        role: refreshResult.Role,
                        userId: refreshResult.UserId > 0 ? (int?)refreshResult.UserId : null,
                        planTier: refreshResult.PlanTier,
                        chatTranslationAllowed: refreshResult.UsedLegacyFallback ? (bool?)null : (bool?)refreshResult.ChatTranslationAllowed,
                        chatTranslationTier: refreshResult.ChatTranslationTier))
                    {
                        ValidateLicense(true);
                        if (rotated != null && !string.Equals(vaultSnapshot.DesktopSeatStatus, rotated.DesktopSeatStatus, StringComparison.OrdinalIgnoreCase))
                        {
                            RefreshLuxuryShellAndVsto(rotated.SignedIn);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Asks the host add-in, when one exists, to refresh after a local auth change. A null
        /// ThisAddIn and any exception are both ignored, so callers in background or recovery paths
        /// never fail here.
        /// </summary>
        private static void RefreshLuxuryShellAndVsto(bool notifyPeers)
        {
            try
            {
                Globals.ThisAddIn?.RefreshAfterLocalAuthChange(notifyPeers);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Attempt to recover from an HTTP 401 returned by the cloud gateway.
        ///
        /// Order of operations:
        ///   1. When signed in, refresh the cached server public key and try a silent refresh
        ///      via the stored refresh_token.
        ///   2. If that fails, show the in-house login dialog with the cached username pre-filled.
        ///      The user types only their password instead of the whole sign-in flow.
        ///   3. On failure or cancel, pause the session for re-authentication and return false.
        ///
        /// Calls are serialized through a semaphore, and a short cool-off after a successful
        /// recovery prevents double prompts from different UI callers. UI calls are marshalled
        /// via the owner / Application.OpenForms so modals always render on the UI thread
        /// with a proper owner.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> HandleUnauthorizedAsync(
            string serverUrl = null,
            IWin32Window owner = null,
            string reason = null,
            bool allowInteractivePrompt = true)
        {
            // The wait has no timeout or cancellation token. The finally block releases the
            // semaphore on every return path, including the early returns below.
            await _recoverySemaphore.WaitAsync();
            try
            {
                // Cool-off: within ten seconds of a successful recovery, a fresh validation that
                // is still valid returns true without network or UI. Example: recovery at t=0 and
                // another 401 at t=4s gives true if the license is valid. Outside the window,
                // ValidateLicense is not called here at all because of the short-circuit.
                if ((DateTime.UtcNow - _lastSuccessfulAuthRecovery).TotalSeconds < 10 && ValidateLicense(true).IsValid)
                    return true;

                var priorSession = SuiteSessionVault.Read();
                // Without a signed-in session there is nothing to refresh or pause silently, so a
                // non-interactive call gives up.
                if (!allowInteractivePrompt && (priorSession == null || !priorSession.SignedIn))
                    return false;

                // URL order: the argument, else the vault's URL, else production. Both of the
                // first two are sanitized.
                string normalizedServerUrl = !string.IsNullOrWhiteSpace(serverUrl)
                    ? SuiteAuthCoordinator.SanitizeTrustedServerUrl(serverUrl)
                    : priorSession != null && !string.IsNullOrWhiteSpace(priorSession.ServerUrl)
                        ? SuiteAuthCoordinator.SanitizeTrustedServerUrl(priorSession.ServerUrl)
                        : EVTAREL.Scheduler.Models.LicenseConstants.ProductionCloudUrl;

                // Only a signed-in session has tokens a silent refresh could use. The public key
                // is refreshed first so the refreshed desktop token verifies against the current
                // key.
                if (priorSession != null && priorSession.SignedIn)
                {
                    try
                    {
                        string fetchedPem = await LicenseApiClient.FetchServerPublicKeyXmlAsync(normalizedServerUrl);
                        if (!string.IsNullOrWhiteSpace(fetchedPem))
                        {
                            OfflineLicenseVerifier.SaveCachedPublicKeyXml(fetchedPem);
                            SuiteSessionVault.SaveCachedPublicKeyXml(fetchedPem);
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        bool silentlyRefreshed = await RefreshSuiteSessionSilentAsync(normalizedServerUrl);
                        // RefreshSuiteSessionSilentAsync has already run ValidateLicense(true), so
                        // CurrentLicense reflects the rotated vault when it is checked here.
                        if (silentlyRefreshed && CurrentLicense != null && CurrentLicense.IsValid)
                        {
                            _lastSuccessfulAuthRecovery = DateTime.UtcNow;
                            RefreshLuxuryShellAndVsto(true);
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // Read again because the refresh attempt may have rewritten the vault.
                // wasAlreadyAnonymized marks a signed-in session that already lacks a desktop
                // token; such a session is not paused again after a cancelled prompt.
                var currentVaultSnapshot = SuiteSessionVault.Read();
                bool wasAlreadyAnonymized = currentVaultSnapshot != null
                    && currentVaultSnapshot.SignedIn
                    && !currentVaultSnapshot.HasDesktopLicenseToken;
                // Prefill order: current vault username, then the username from before recovery,
                // then the user in the cached license payload. The result can be null.
                string prefillUsername = currentVaultSnapshot != null && !string.IsNullOrWhiteSpace(currentVaultSnapshot.Username)
                    ? currentVaultSnapshot.Username
                    : priorSession != null && !string.IsNullOrWhiteSpace(priorSession.Username)
                        ? priorSession.Username
                        : CurrentLicense?.Payload?.u;
                string promptReason = !string.IsNullOrWhiteSpace(reason)
                    ? reason
                    : LicenseConstants.PromptSessionExpiredReason;
                // Non-interactive callers such as the heartbeat pause only a session that still
                // holds a desktop token. The peer is told signed-out and the license and shell are
                // refreshed before false is returned.
                if (!allowInteractivePrompt)
                {
                    if (currentVaultSnapshot != null && currentVaultSnapshot.SignedIn && currentVaultSnapshot.HasDesktopLicenseToken)
                    {
                        SuiteSessionVault.WriteSoftReauthPaused(prefillUsername, normalizedServerUrl, promptReason, LicenseConstants.ProductIdDesktop);
                        await SuiteAuthCoordinator.NotifyDiscussAuthChangedAsync(false).ConfigureAwait(false);
                        ValidateLicense(true);
                        RefreshLuxuryShellAndVsto(false);
                    }
                    return false;
                }

                // Example: the user cancels at 10:00:00 and another 401 arrives at 10:00:02, which
                // is under three seconds, so false is returned with no dialog and no pause.
                TimeSpan sinceLastUserCancel = DateTime.UtcNow - _lastInteractiveCancelUtc;
                if (sinceLastUserCancel.TotalSeconds < 3)
                    return false;

                // A dialog that closes with OK counts as recovered and starts the ten-second
                // cool-off.
                if (ShowInAppActivationDialog(normalizedServerUrl, prefillUsername, promptReason, owner))
                {
                    _lastSuccessfulAuthRecovery = DateTime.UtcNow;
                    ValidateLicense(true);
                    RefreshLuxuryShellAndVsto(true);
                    return true;
                }

                // Any result other than OK counts as a cancel. The session is paused only when it
                // is signed in and still had a desktop token, then revalidated, and the shell is
                // refreshed without peer notification because the peer was just told directly.
                _lastInteractiveCancelUtc = DateTime.UtcNow;
                if (!wasAlreadyAnonymized && currentVaultSnapshot != null && currentVaultSnapshot.SignedIn)
                {
                    SuiteSessionVault.WriteSoftReauthPaused(prefillUsername, normalizedServerUrl, promptReason, LicenseConstants.ProductIdDesktop);
                    await SuiteAuthCoordinator.NotifyDiscussAuthChangedAsync(false).ConfigureAwait(false);
                    ValidateLicense(true);
                    RefreshLuxuryShellAndVsto(false);
                }
                return false;
            }
            finally
            {
                _recoverySemaphore.Release();
            }
        }

        /// <summary>
        /// Shows the activation dialog modally on a thread that can host WinForms and returns true
        /// only on OK. It tries, in order, the owner control's thread, the last open form, the
        /// current thread if it is STA, and finally a new STA thread.
        /// </summary>
        private bool ShowInAppActivationDialog(
            string serverUrl,
            string prefillUsername,
            string promptReason,
            IWin32Window owner)
        {
            bool activated = false;

            // Rule 1: Marshal to UI thread via the owner control first when available.
            if (owner is Control ownerCtrl && ownerCtrl.InvokeRequired)
            {
                // Invoke blocks until the dialog closes, so activated has been set by the time it
                // is returned. An owner that does not need Invoke falls through to the open-form
                // path and is still used as the dialog owner.
                ownerCtrl.Invoke(new Action(() =>
                {
                    using (var activationForm = new ActivationForm(serverUrl, prefillUsername, promptReason))
                    {
                        if (activationForm.ShowDialog(owner) == DialogResult.OK)
                            activated = true;
                    }
                }));
                return activated;
            }

            // Rule 3 fallback: any open form will do.
            if (Application.OpenForms.Count > 0)
            {
                // The last entry in Application.OpenForms is used as the marshalling target, and
                // as owner when none was given. A form without a handle, or one that is disposed,
                // skips to the STA fallbacks.
                var activeForm = Application.OpenForms[Application.OpenForms.Count - 1];
                if (activeForm != null && activeForm.IsHandleCreated && !activeForm.IsDisposed)
                {
                    if (activeForm.InvokeRequired)
                    {
                        activeForm.Invoke(new Action(() =>
                        {
                            using (var activationForm = new ActivationForm(serverUrl, prefillUsername, promptReason))
                            {
                                if (activationForm.ShowDialog(owner ?? activeForm) == DialogResult.OK)
                                    activated = true;
                            }
                        }));
                        return activated;
                    }
                    // Already on that form's thread, so the dialog is shown directly.
                    using (var activationForm = new ActivationForm(serverUrl, prefillUsername, promptReason))
                    {
                        return activationForm.ShowDialog(owner ?? activeForm) == DialogResult.OK;
                    }
                }
            }

            // Final fallback: show directly on an STA thread, or spin up a quick STA thread.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                // No usable form exists, but the current thread is STA, so the dialog can run its
                // own modal loop here.
                using (var activationForm = new ActivationForm(serverUrl, prefillUsername, promptReason))
                {
                    return activationForm.ShowDialog(owner) == DialogResult.OK;
                }
            }

            // Last resort: a dedicated STA thread shows the dialog without an owner. Join blocks
            // the calling thread until it closes, and an exception inside the thread leaves
            // activated false.
            Thread thread = new Thread(() =>
            {
                try
                {
                    using (var activationForm = new ActivationForm(serverUrl, prefillUsername, promptReason))
                    {
                        if (activationForm.ShowDialog() == DialogResult.OK)
                            activated = true;
                    }
                }
                catch (Exception ex)
                {
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return activated;
        }

        /// <summary>
        /// Writes fresh trial registry markers and starts a new trial.
        /// </summary>
        private LicenseInfo CreateNewTrialLicense()
        {
            // Overwrites all four trial values with the current time, so any earlier trial state,
            // including the expired flag, is reset. Registry failures are ignored and a ValidTrial
            // of three full days is still returned.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    long now = System.DateTime.UtcNow.Ticks;
                    key.SetValue("InstallMarker", "EVTAREL_TRIAL_2026", RegistryValueKind.String);
                    key.SetValue("TrialCreated", EncryptDate(now), RegistryValueKind.QWord);
                    key.SetValue("LastLaunch", EncryptDate(now), RegistryValueKind.QWord);
                    key.SetValue("TrialExpiredFlag", 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
            }

            // Expiry is three days from local now, which matches the UTC-based expiry that
            // ValidateLicense computes from the stored ticks.
            return AssignCurrentLicense(new LicenseInfo
            {
                State = LicenseState.ValidTrial,
                DaysRemaining = 3.0,
                ExpirationDate = System.DateTime.Now.AddDays(3.0),
                DisplayStatus = string.Format(LicenseConstants.DisplayTrialFormat, 3, 3),
                Message = LicenseConstants.TrialActivatedMessage
            });
        }

        /// <summary>
        /// Uses the cached license, or validates once if none exists. On developer machines the
        /// result depends only on whether the user explicitly signed out. Everyone else needs a
        /// license that is both signed in and valid.
        /// </summary>
        public bool IsSignedInDesktopActive()
        {
            var currentLicense = CurrentLicense ?? ValidateLicense(false);
            if (currentLicense == null) return false;
            if (currentLicense.IsDeveloper || IsDeveloperMachine())
                return !SuiteAuthCoordinator.IsExplicitlySignedOut();
            return currentLicense.IsSignedIn && currentLicense.IsValid;
        }

        /// <summary>
        /// Returns true if desktop Outlook features may run.
        /// Displays an upgrade/activation prompt if execution is blocked.
        /// </summary>
        public bool EnsureDesktopLicenseAllowed(string featureName, IWin32Window owner = null, bool requireSignedInAccount = false)
        {
            // Validates only when nothing is cached. The stored-token check reads the vault
            // directly rather than the cached license.
            var currentLicense = CurrentLicense ?? ValidateLicense(false);
            bool hasStoredToken = LoadEncryptedToken() != null;
            // The account requirement is met when it is not requested, when a desktop token is
            // stored, or when a developer license is not explicitly signed out. Example: a valid
            // trial with requireSignedInAccount true and no token fails here and goes on to the
            // prompts.
            bool meetsAccountRequirement = !requireSignedInAccount
                || hasStoredToken
                || (currentLicense != null && currentLicense.IsDeveloper && !SuiteAuthCoordinator.IsExplicitlySignedOut());
            if (currentLicense != null && currentLicense.IsValid && meetsAccountRequirement)
            {
                return true;
            }

            // Without an explicit owner, the project window is used as the parent of the prompts.
            var msgOwner = owner ?? WindowWrapper.GetProjectWindow();

            // A signed-in user without a seat is sent to the About tab of settings instead of
            // activation. When the settings dialog closes, the license is revalidated with the
            // same account rule.
            if (currentLicense != null && currentLicense.State == LicenseState.SignedInNoDesktopSeat)
            {
                var result = EvtarelLuxuryDialog.Show(
                    msgOwner,
                    LicenseConstants.NoSeatPromptPrefix + currentLicense.SignedInUsername + LicenseConstants.NoSeatPromptMid + currentLicense.Message + LicenseConstants.NoSeatPromptSuffix,
                    LicenseConstants.UpgradeRequiredTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Asterisk);
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        using (var settingsForm = new SettingsForm())
                        {
                            settingsForm.SelectAboutTab();
                            WinFormsDpiHelper.ShowDialogOwned(settingsForm, msgOwner);
                        }
                        // Forced so that changes made in settings, such as a new seat, are picked
                        // up instead of the cached no-seat state.
                        var refreshedLicense = ValidateLicense(true);
                        bool isNowValid = refreshedLicense != null && refreshedLicense.IsValid
                                          && (!requireSignedInAccount || LoadEncryptedToken() != null || (refreshedLicense.IsDeveloper && !SuiteAuthCoordinator.IsExplicitlySignedOut()));
                        if (isNowValid)
                        {
                            RefreshLuxuryShellAndVsto(true);
                        }
                        // Returns the revalidated result, true or false. An exception while
                        // showing settings is swallowed and gives false.
                        return isNowValid;
                    }
                    catch { }
                }
                return false;
            }

            // Every other blocked state gets the generic upgrade prompt naming the feature. Yes
            // opens the activation form.
            var activationResult = EvtarelLuxuryDialog.Show(
                msgOwner,
                LicenseConstants.UpgradeFeaturePromptPrefix + featureName + LicenseConstants.UpgradeFeaturePromptSuffix,
                LicenseConstants.UpgradeRequiredTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Asterisk);
            if (activationResult == DialogResult.Yes)
            {
                try
                {
                    using (var activationForm = new ActivationForm())
                    {
                        if (WinFormsDpiHelper.ShowDialogOwned(activationForm, msgOwner) == DialogResult.OK)
                        {
                            // Revalidation runs only after the activation form returns OK. Closing
                            // it any other way gives false without revalidating.
                            var refreshedLicense = ValidateLicense(true);
                            bool isNowValid = refreshedLicense != null && refreshedLicense.IsValid
                                              && (!requireSignedInAccount || LoadEncryptedToken() != null || (refreshedLicense.IsDeveloper && !SuiteAuthCoordinator.IsExplicitlySignedOut()));
                            if (isNowValid)
                            {
                                RefreshLuxuryShellAndVsto(true);
                            }
                            return isNowValid;
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns true if a Pro or Enterprise desktop feature may run.
        /// </summary>
        public bool EnsureProFeatureAllowed(string featureName, IWin32Window owner = null, bool requireCloudAccount = false)
        {
            // The desktop gate runs first and may show its own prompts. Only a license that passes
            // it is checked for the Pro level.
            if (!EnsureDesktopLicenseAllowed(featureName, owner, requireCloudAccount))
                return false;

            if (IsProDesktopFeatureAllowed())
                return true;

            var lic = CurrentLicense;
            string serverUrl = lic?.ServerUrl;
            if (string.IsNullOrWhiteSpace(serverUrl))
                serverUrl = LicenseConstants.ProductionCloudUrl;
            // Trailing slashes are trimmed from the license's server URL, or from the production
            // URL when that is blank, before the upgrade suffix is added.
            string upgradeUrl = serverUrl.TrimEnd('/') + LicenseConstants.UpgradeUrlSuffix;

            var promptOwner = owner ?? WindowWrapper.GetProjectWindow();
            var result = EvtarelLuxuryDialog.Show(
                promptOwner,
                featureName + LicenseConstants.ProOnlySuffix,
                LicenseConstants.ProFeatureTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Asterisk);
            if (result == DialogResult.Yes)
            {
                try
                {
                    // UseShellExecute hands the URL to the default registered handler. A launch
                    // failure is ignored, and the method returns false whether or not the user
                    // chose Yes.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = upgradeUrl, UseShellExecute = true });
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Developers always pass, and invalid licenses never do. A valid trial passes, a payload
        /// type equal to PlanFree (case-insensitive) fails, and any other valid license passes,
        /// including one whose payload is null.
        /// </summary>
        public bool IsProDesktopFeatureAllowed()
        {
            var currentLicense = CurrentLicense ?? ValidateLicense(false);
            if (currentLicense == null)
                return false;

            if (currentLicense.IsDeveloper || IsDeveloperMachine())
                return true;

            if (!currentLicense.IsValid)
                return false;

            if (currentLicense.State == LicenseState.ValidTrial)
                return true;

            if (string.Equals(currentLicense.Payload?.type, LicenseConstants.PlanFree, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Marks the trial expired for good. The install marker is written again so that
        /// ValidateLicense's marker check passes and reads the flag, rather than calling
        /// CreateNewTrialLicense, which would reset the flag to 0. CreateSubKey creates the key if
        /// it is missing, and failures are ignored.
        /// </summary>
        private void WriteExpiredTrialFlag()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    key.SetValue("TrialExpiredFlag", 1, RegistryValueKind.DWord);
                    key.SetValue("InstallMarker", "EVTAREL_TRIAL_2026", RegistryValueKind.String);
                }
            }
            catch { }
        }
    }
}
