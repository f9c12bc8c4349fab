/*
 * Gates the app behind a passcode and optional Windows Hello, with all gate state in one object
 * whose fields are guarded by a single lock. A new passcode becomes a salted PBKDF2 hash, wrapped
 * in JSON and DPAPI-protected for the current user, and only that blob is kept in the preferences
 * that DiscussAuthService loads and saves. VerifyPasscode and TryUnlockWithWindowsHelloAsync are
 * the two unlock paths, and both reset the failure counter on success. Wrong passcodes build up a
 * growing cooldown. LockNow, the idle check and the disable methods drive the locked flag, and
 * each real change of that flag is announced through LockStateChanged after the lock is released.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace EVTAREL.Discuss.Services;

/// <summary>
/// Local privacy gate for EVTAREL Discuss (passcode + optional Windows Hello at startup/unlock).
/// Secrets are stored only as a PBKDF2+salt blob inside DPAPI-protected settings; plaintext passcodes
/// are never persisted or logged. Intended for casual snooping defense, not a substitute for full-disk encryption.
/// </summary>
public sealed class AppLockService
{
    /// <summary>
    /// These values are used only when a new blob is created. Verification reads the iteration
    /// count and hash length from the stored blob, so blobs made with other values still verify.
    /// </summary>
    public const int Pbkdf2Iterations = 100_000;
    public const int SaltSizeBytes = 16;
    public const int HashSizeBytes = 32;
    public const int MinPasscodeLength = 4;
    public const int MaxPasscodeLength = 64;

    /// <summary>
    /// Extra DPAPI entropy shared by protect and unprotect. A blob protected with any other entropy
    /// fails to unprotect, and verification then reports a mismatch.
    /// </summary>
    private static readonly byte[] AppLockEntropy = Encoding.UTF8.GetBytes("EVTAREL.Discuss.AppLock.v1");

    /// <summary>
    /// Guards every mutable field below. LockStateChanged is always raised after leaving this lock,
    /// so handlers never run while it is held.
    /// </summary>
    private readonly object _sync = new();
    private readonly string? _settingsPathOverride;
    /// <summary>
    /// The clock and the Windows Hello hooks can be injected; the constructor fills in real
    /// implementations when none are given.
    /// </summary>
    private readonly Func<DateTime> _utcNowProvider;
    private readonly Func<Task<bool>> _windowsHelloAvailabilityProbe;
    private readonly Func<nint, string, Task<AppLockHelloResult>> _windowsHelloVerifier;

    /// <summary>
    /// Every setter replaces this whole object rather than editing it in place.
    /// </summary>
    private DiscussAppLockPreferences _prefs;
    /// <summary>
    /// The failure count and lockout deadline live only in memory and are never saved, so they
    /// start over with each new instance. MinValue means no lockout.
    /// </summary>
    private int _failedAttempts;
    private DateTime _lockoutUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Starts false, so nothing is locked until LockNow runs.
    /// </summary>
    private bool _isLocked;

    /// <summary>
    /// The argument is the new locked state: true comes only from LockNow, and false comes from the
    /// unlock and disable paths.
    /// </summary>
    public event EventHandler<bool>? LockStateChanged;

    public AppLockService()
        : this(null, null, null, null, null)
    {
    }

    public AppLockService(
        string? settingsPathOverride = null,
        Func<DateTime>? utcNowProvider = null,
        Func<Task<bool>>? windowsHelloAvailabilityProbe = null,
        Func<string, Task<AppLockHelloResult>>? windowsHelloVerifier = null,
        Func<nint, string, Task<AppLockHelloResult>>? windowsHelloWindowVerifier = null)
    {
        // A blank path counts as no override. A window-aware verifier takes precedence over a
        // message-only one, which is wrapped to ignore the handle. With neither, the default
        // interop-then-CoreWindow verifier is used.
        _settingsPathOverride = string.IsNullOrWhiteSpace(settingsPathOverride) ? null : settingsPathOverride;
        _utcNowProvider = utcNowProvider ?? (() => DateTime.UtcNow);
        _windowsHelloAvailabilityProbe = windowsHelloAvailabilityProbe ?? DefaultWindowsHelloAvailableAsync;
        _windowsHelloVerifier = windowsHelloWindowVerifier
            ?? (windowsHelloVerifier is not null
                ? (_, msg) => windowsHelloVerifier(msg)
                : DefaultVerifyWindowsHelloForWindowAsync);
        // Preferences are read once here. Later changes to the stored settings are picked up only
        // by ReloadFromSettings.
        _prefs = DiscussAuthService.LoadAppLockPreferences(_settingsPathOverride);
    }

    public bool IsLocked
    {
        get
        {
            lock (_sync)
            {
                return _isLocked;
            }
        }
    }

    public bool IsPasscodeConfigured
    {
        get
        {
            lock (_sync)
            {
                // "Configured" means enabled with a non-blank blob. The same test gates
                // verification, LockNow, auto-lock and Hello.
                return _prefs.Enabled && !string.IsNullOrWhiteSpace(_prefs.PasscodeBlob);
            }
        }
    }

    public bool UseWindowsHello
    {
        get
        {
            lock (_sync)
            {
                return _prefs.UseWindowsHello;
            }
        }
    }

    public int AutoLockMinutes
    {
        get
        {
            lock (_sync)
            {
                return _prefs.AutoLockMinutes;
            }
        }
    }

    public bool LockOnWorkstationLock
    {
        get
        {
            lock (_sync)
            {
                return _prefs.LockOnWorkstationLock;
            }
        }
    }

    public bool HideNotificationPreview
    {
        get
        {
            lock (_sync)
            {
                return _prefs.HideNotificationPreview;
            }
        }
    }

    public bool BlockScreenCapture
    {
        get
        {
            lock (_sync)
            {
                return _prefs.BlockScreenCapture;
            }
        }
    }

    /// <summary>When true, the main window should be protected from screen capture.</summary>
    public bool ShouldProtectWindowFromCapture
    {
        get
        {
            lock (_sync)
            {
                // Returns true while locked even when BlockScreenCapture is off.
                return _isLocked || _prefs.BlockScreenCapture;
            }
        }
    }

    public int FailedAttempts
    {
        get
        {
            lock (_sync)
            {
                return _failedAttempts;
            }
        }
    }

    public void ReloadFromSettings()
    {
        // The load runs before the lock is taken, so it never holds up other members.
        var loaded = DiscussAuthService.LoadAppLockPreferences(_settingsPathOverride);
        bool lockChanged = false;
        lock (_sync)
        {
            _prefs = loaded;
            // If the reloaded settings have no active passcode, there is nothing left to verify
            // against. A locked app is therefore unlocked and its counters are cleared.
            if (!_prefs.Enabled || string.IsNullOrWhiteSpace(_prefs.PasscodeBlob))
            {
                if (_isLocked)
                {
                    _isLocked = false;
                    _failedAttempts = 0;
                    _lockoutUntilUtc = DateTime.MinValue;
                    lockChanged = true;
                }
            }
        }

        if (lockChanged)
        {
            LockStateChanged?.Invoke(this, false);
        }
    }

    public DiscussAppLockPreferences GetPreferencesSnapshot()
    {
        lock (_sync)
        {
            // Setters swap in a new object rather than editing this one, so the value returned
            // reflects a single consistent moment.
            return _prefs;
        }
    }

    /// <summary>Turns on the passcode gate and stores a DPAPI-protected PBKDF2 verifier blob.</summary>
    public void SetPasscode(
        string newPasscode,
        bool? useWindowsHello = null,
        int? autoLockMinutes = null,
        bool? lockOnWorkstationLock = null,
        bool? hideNotificationPreview = null,
        bool? blockScreenCapture = null)
    {
        // Length counts UTF-16 chars. For example, "123" is rejected because 3 < 4.
        if (string.IsNullOrEmpty(newPasscode) || newPasscode.Length < MinPasscodeLength || newPasscode.Length > MaxPasscodeLength)
        {
            throw new ArgumentException($"Passcode must be between {MinPasscodeLength} and {MaxPasscodeLength} characters.", nameof(newPasscode));
        }

        // Hashing and DPAPI run before the lock is taken because PBKDF2 with 100,000 iterations is
        // slow.
        var blob = ProtectNewPasscodeBlob(newPasscode);

        DiscussAppLockPreferences saved;
        lock (_sync)
        {
            // Options passed as null keep their current values, while Enabled is forced to true.
            saved = new DiscussAppLockPreferences(
                Enabled: true,
                PasscodeBlob: blob,
                UseWindowsHello: useWindowsHello ?? _prefs.UseWindowsHello,
                AutoLockMinutes: DiscussAuthService.NormalizeAutoLockMinutes(autoLockMinutes ?? _prefs.AutoLockMinutes),
                LockOnWorkstationLock: lockOnWorkstationLock ?? _prefs.LockOnWorkstationLock,
                HideNotificationPreview: hideNotificationPreview ?? _prefs.HideNotificationPreview,
                BlockScreenCapture: blockScreenCapture ?? _prefs.BlockScreenCapture);
            _prefs = saved;
            // A new passcode clears any cooldown earned against the old one. The locked flag is
            // left untouched.
            _failedAttempts = 0;
            _lockoutUntilUtc = DateTime.MinValue;
        }

        // The file is saved after leaving the lock, so the in-memory state changes first.
        DiscussAuthService.SaveAppLockPreferences(saved, _settingsPathOverride);
    }

    /// <summary>Update lock options without changing the passcode (used from Settings while unlocked).</summary>
    public void UpdatePreferences(
        bool? useWindowsHello = null,
        int? autoLockMinutes = null,
        bool? lockOnWorkstationLock = null,
        bool? hideNotificationPreview = null,
        bool? blockScreenCapture = null)
    {
        DiscussAppLockPreferences saved;
        lock (_sync)
        {
            // Enabled and the blob carry over unchanged, so this method can never turn the gate on
            // or off.
            var e = _prefs.Enabled;
            var blob = _prefs.PasscodeBlob;
            var uwh = useWindowsHello ?? _prefs.UseWindowsHello;
            var aol = DiscussAuthService.NormalizeAutoLockMinutes(autoLockMinutes ?? _prefs.AutoLockMinutes);
            var lwsl = lockOnWorkstationLock ?? _prefs.LockOnWorkstationLock;
            var hnp = hideNotificationPreview ?? _prefs.HideNotificationPreview;
            var bsc = blockScreenCapture ?? _prefs.BlockScreenCapture;
            saved = new DiscussAppLockPreferences(e, blob, uwh, aol, lwsl, hnp, bsc);
            _prefs = saved;
        }

        DiscussAuthService.SaveAppLockPreferences(saved, _settingsPathOverride);
    }

    /// <param name="unlockIfValid">
    /// Startup and manual unlock paths use the default (<c>true</c>).
    /// Flows that only need to confirm the passcode use <c>false</c> so the lock state is left unchanged.
    /// </param>
    public AppLockVerifyResult VerifyPasscode(string? candidate, bool unlockIfValid = true)
    {
        // Time is sampled once, so the lockout check and any new deadline use the same instant.
        var now = _utcNowProvider();
        string blob;
        int failedSnapshot;
        lock (_sync)
        {
            // With no passcode configured, every candidate succeeds, even null.
            if (!_prefs.Enabled || string.IsNullOrWhiteSpace(_prefs.PasscodeBlob))
            {
                if (unlockIfValid && _isLocked)
                {
                    _isLocked = false;
                    _failedAttempts = 0;
                    _lockoutUntilUtc = DateTime.MinValue;
                }
                return new AppLockVerifyResult(true, string.Empty, 0, 0);
            }

            // During a cooldown the candidate is neither hashed nor counted. Example: 2.3 s left
            // gives Ceiling 3, and Max keeps a sub-second remainder from showing as 0.
            if (_lockoutUntilUtc > now)
            {
                var wait = Math.Max(1, (int)Math.Ceiling((_lockoutUntilUtc - now).TotalSeconds));
                return new AppLockVerifyResult(false, $"Too many attempts. Try again in {wait}s.", wait, _failedAttempts);
            }

            // These copies are taken under the lock so the slow hash below can run without it.
            blob = _prefs.PasscodeBlob;
            failedSnapshot = _failedAttempts;
        }

        // An empty entry is refused without counting as a failed attempt.
        if (string.IsNullOrEmpty(candidate))
        {
            return new AppLockVerifyResult(false, "Enter your passcode.", 0, failedSnapshot);
        }

        // This runs outside the lock, and the outcome is applied in a second locked section.
        var ok = VerifyPasscodeBlob(blob, candidate);
        bool unlockedNow = false;
        AppLockVerifyResult result;

        lock (_sync)
        {
            if (ok)
            {
                _failedAttempts = 0;
                _lockoutUntilUtc = DateTime.MinValue;
                // With unlockIfValid set to false, a correct passcode still resets the counter but
                // leaves the lock flag as it is.
                if (unlockIfValid && _isLocked)
                {
                    _isLocked = false;
                    unlockedNow = true;
                }
                result = new AppLockVerifyResult(true, string.Empty, 0, 0);
            }
            else
            {
                // Example: the fifth wrong entry in a row sets a 5 s deadline. The counter returns
                // to 0 only on a correct passcode, a Hello success or a reset, so the eighth and
                // later failures each wait 60 s.
                _failedAttempts++;
                var cooldown = ComputeCooldownSeconds(_failedAttempts);
                // Below five failures the deadline is cleared rather than left at an older value.
                _lockoutUntilUtc = cooldown > 0 ? now.AddSeconds(cooldown) : DateTime.MinValue;
                var msg = cooldown > 0
                    ? $"Wrong passcode. Try again in {cooldown}s."
                    : "Wrong passcode. Please try again.";
                result = new AppLockVerifyResult(false, msg, cooldown, _failedAttempts);
            }
        }

        if (unlockedNow)
        {
            LockStateChanged?.Invoke(this, false);
        }

        return result;
    }

    public Task<bool> IsWindowsHelloAvailableAsync()
    {
        // This delegates to the probe and does not look at the UseWindowsHello preference.
        return _windowsHelloAvailabilityProbe();
    }

    /// <summary>
    /// Runs Windows Hello UserConsentVerifier (Win11 desktop: Hello face/fingerprint/PIN).
    /// Returns <see cref="AppLockHelloResult.Unavailable"/> if the user declined the optional setting or Hello is unavailable on this device.
    /// When <paramref name="ownerWindowHandle"/> is non-zero the consent sheet is parented to that window (required in some WPF / single-window setups).
    /// </summary>
    public async Task<AppLockHelloResult> TryUnlockWithWindowsHelloAsync(
        string promptMessage = "Unlock EVTAREL Discuss",
        nint ownerWindowHandle = default)
    {
        bool helloDesired;
        lock (_sync)
        {
            // Hello is offered only when a passcode exists and the user opted in. Otherwise
            // Unavailable is returned without showing a prompt.
            helloDesired = _prefs.Enabled
                && !string.IsNullOrWhiteSpace(_prefs.PasscodeBlob)
                && _prefs.UseWindowsHello;
        }

        if (!helloDesired)
        {
            return AppLockHelloResult.Unavailable;
        }

        AppLockHelloResult mapped;
        try
        {
            // ConfigureAwait(false) means the rest of the method, including the event, may run off
            // the UI thread.
            mapped = await _windowsHelloVerifier(ownerWindowHandle, promptMessage).ConfigureAwait(false);
        }
        catch
        {
            // Any exception from the verifier is mapped to Unavailable instead of propagating.
            mapped = AppLockHelloResult.Unavailable;
        }

        // Canceled, Failed and Unavailable pass through without touching the failure counter or
        // the lock.
        if (mapped != AppLockHelloResult.Verified)
        {
            return mapped;
        }

        bool changed = false;
        lock (_sync)
        {
            // A Hello success also clears any passcode cooldown.
            _failedAttempts = 0;
            _lockoutUntilUtc = DateTime.MinValue;
            if (_isLocked)
            {
                _isLocked = false;
                changed = true;
            }
        }

        if (changed)
        {
            LockStateChanged?.Invoke(this, false);
        }

        return AppLockHelloResult.Verified;
    }

    public bool LockNow()
    {
        bool changed = false;
        lock (_sync)
        {
            // Returns false and locks nothing when no passcode is set. Otherwise it returns true
            // whether the app was already locked or has just been locked, and the event fires only
            // on an actual change.
            if (!_prefs.Enabled || string.IsNullOrWhiteSpace(_prefs.PasscodeBlob))
            {
                return false;
            }

            if (!_isLocked)
            {
                _isLocked = true;
                changed = true;
            }
        }

        if (changed)
        {
            LockStateChanged?.Invoke(this, true);
        }

        return true;
    }

    public bool ShouldAutoLockForIdle(DateTime lastInteractionUtc, bool isSignedIn, bool hasActiveCall)
    {
        lock (_sync)
        {
            if (!_prefs.Enabled || string.IsNullOrWhiteSpace(_prefs.PasscodeBlob))
            {
                return false;
            }

            // Never auto-locks an app that is already locked, when the user is signed out, during
            // a call, or when AutoLockMinutes is zero or less.
            if (_isLocked || !isSignedIn || hasActiveCall || _prefs.AutoLockMinutes <= 0)
            {
                return false;
            }

            var now = _utcNowProvider();
            // Example: with 5 minutes set, last input 5 min 0 s ago gives 5.0 >= 5, which is true;
            // 4 min 59 s gives false.
            return (now - lastInteractionUtc).TotalMinutes >= _prefs.AutoLockMinutes;
        }
    }

    /// <summary>
    /// Removes the passcode gate. User must enter the current passcode (used from Settings while unlocked).
    /// </summary>
    public AppLockVerifyResult DisablePasscodeWithCurrentPasscode(string currentPasscode)
    {
        // This goes through normal verification with unlockIfValid false. Wrong entries count
        // toward the cooldown, and a cooldown refusal is returned as is.
        var verify = VerifyPasscode(currentPasscode, unlockIfValid: false);
        if (!verify.Succeeded)
        {
            return verify;
        }

        DisablePasscodeAuthorized();
        return new AppLockVerifyResult(true, string.Empty, 0, 0);
    }

    /// <summary>Clears passcode gate without password (e.g., after explicit sign-out).</summary>
    public void DisablePasscodeAuthorized()
    {
        DiscussAppLockPreferences saved;
        bool lockChanged = false;
        lock (_sync)
        {
            // Only the blob and Enabled are cleared; the other options are kept, and a later
            // SetPasscode call reuses them for any null arguments.
            saved = _prefs with { Enabled = false, PasscodeBlob = string.Empty };
            _prefs = saved;
            _failedAttempts = 0;
            _lockoutUntilUtc = DateTime.MinValue;
            if (_isLocked)
            {
                _isLocked = false;
                lockChanged = true;
            }
        }

        // The file is saved after the lock is released, and the unlock event follows the save.
        DiscussAuthService.SaveAppLockPreferences(saved, _settingsPathOverride);
        if (lockChanged)
        {
            LockStateChanged?.Invoke(this, false);
        }
    }

    public void ClearOnSignOut()
    {
        // Sign-out drops the gate without asking for the passcode.
        DisablePasscodeAuthorized();
    }

    private static int ComputeCooldownSeconds(int failedAttempts)
    {
        // The first four wrong entries carry no delay. From the fifth on, the wait steps up to 5,
        // 15, 30, then 60 s for the eighth and every later failure.
        if (failedAttempts < 5)
        {
            return 0;
        }

        return failedAttempts switch
        {
            5 => 5,
            6 => 15,
            7 => 30,
            _ => 60,
        };
    }

    private static string ProtectNewPasscodeBlob(string passcode)
    {
        // A fresh random salt on each call means the same passcode yields a different blob every
        // time.
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passcode),
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            HashSizeBytes);

        var inner = new PasscodeSecretPayload
        {
            Version = 1,
            Iterations = Pbkdf2Iterations,
            SaltBase64 = Convert.ToBase64String(salt),
            HashBase64 = Convert.ToBase64String(hash),
        };
        // The JSON records the version, iterations, salt and hash so verification can recompute
        // with the same parameters.
        var json = JsonSerializer.Serialize(inner);
        var plain = Encoding.UTF8.GetBytes(json);
        // CurrentUser scope ties the blob to this Windows account. Under another account,
        // unprotect throws and verification returns false.
        var protectedBytes = ProtectedData.Protect(plain, AppLockEntropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static bool VerifyPasscodeBlob(string protectedBlobBase64, string candidate)
    {
        try
        {
            // Trim tolerates surrounding whitespace in the stored setting.
            var protectedBytes = Convert.FromBase64String(protectedBlobBase64.Trim());
            var plain = ProtectedData.Unprotect(protectedBytes, AppLockEntropy, DataProtectionScope.CurrentUser);
            var inner = JsonSerializer.Deserialize<PasscodeSecretPayload>(plain);
            // A blob with fewer than 10,000 iterations is refused outright, whatever its hash.
            if (inner is null
                || string.IsNullOrWhiteSpace(inner.SaltBase64)
                || string.IsNullOrWhiteSpace(inner.HashBase64)
                || inner.Iterations < 10_000)
            {
                return false;
            }

            var salt = Convert.FromBase64String(inner.SaltBase64);
            var expected = Convert.FromBase64String(inner.HashBase64);
            if (salt.Length == 0 || expected.Length == 0)
            {
                return false;
            }

            // The derived length matches the stored hash, so a hash of any size compares
            // correctly.
            var derived = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(candidate),
                salt,
                inner.Iterations,
                HashAlgorithmName.SHA256,
                expected.Length);

            // FixedTimeEquals takes the same time however many leading bytes match.
            return CryptographicOperations.FixedTimeEquals(derived, expected);
        }
        catch
        {
            // Bad Base64, DPAPI failures and JSON errors all count as a wrong passcode.
            return false;
        }
    }

    /// <summary>
    /// The short JSON names are part of the stored format. Renaming one would leave that field
    /// empty when existing blobs are read, so they would stop verifying.
    /// </summary>
    private sealed class PasscodeSecretPayload
    {
        [JsonPropertyName("v")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("iter")]
        public int Iterations { get; set; } = Pbkdf2Iterations;

        [JsonPropertyName("salt")]
        public string SaltBase64 { get; set; } = string.Empty;

        [JsonPropertyName("hash")]
        public string HashBase64 { get; set; } = string.Empty;
    }

    private static async Task<bool> DefaultWindowsHelloAvailableAsync()
    {
        try
        {
            var availability = await Windows.Security.Credentials.UI.UserConsentVerifier.CheckAvailabilityAsync();
            // Only Available counts. Any other status, or an exception, returns false.
            return availability == Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True for well-known Windows failures where the window interop path cannot run but the CoreWindow path may help.</summary>
    internal static bool IsWindowInteropFallbackException(Exception ex)
    {
        // Only these exception types, and COM errors with these four codes, trigger the CoreWindow
        // retry. Anything else reaches the outer catch and becomes Unavailable.
        return ex switch
        {
            InvalidCastException or NotSupportedException or EntryPointNotFoundException => true,
            System.Runtime.InteropServices.COMException com when com.HResult is unchecked((int)0x80004001u)
                or unchecked((int)0x80004002u)
                or unchecked((int)0x80070057u)
                or unchecked((int)0x80070578u)
                => true,
            _ => false,
        };
    }

    private static AppLockHelloResult MapVerificationResult(Windows.Security.Credentials.UI.UserConsentVerificationResult result)
    {
        // RetriesExhausted becomes Failed, and every status not listed becomes Unavailable.
        return result switch
        {
            Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified =>
                AppLockHelloResult.Verified,
            Windows.Security.Credentials.UI.UserConsentVerificationResult.Canceled =>
                AppLockHelloResult.Canceled,
            Windows.Security.Credentials.UI.UserConsentVerificationResult.RetriesExhausted =>
                AppLockHelloResult.Failed,
            _ => AppLockHelloResult.Unavailable,
        };
    }

    /// <summary>
    /// UserConsentVerifier.RequestVerificationAsync() uses CoreWindow hosting and can throw InvalidCastException in WPF/single-window apps.
    /// RequestVerificationForWindowAsync uses IUserConsentVerifierInterop instead (works for desktop apps).
    /// Never throws: callers must not treat Hello as a reason to lock (errors map to <see cref="AppLockHelloResult.Unavailable"/>).
    /// </summary>
    private static async Task<AppLockHelloResult> DefaultVerifyWindowsHelloForWindowAsync(nint ownerWindowHandle, string promptMessage)
    {
        // A blank prompt falls back to the default text.
        var message = string.IsNullOrWhiteSpace(promptMessage) ? "Unlock EVTAREL Discuss" : promptMessage;

        try
        {
            // A zero handle skips the interop call and goes straight to the CoreWindow request.
            if (ownerWindowHandle != nint.Zero)
            {
                try
                {
                    var interopResult = await Windows.Security.Credentials.UI.UserConsentVerifierInterop
                        .RequestVerificationForWindowAsync(ownerWindowHandle, message);
                    return MapVerificationResult(interopResult);
                }
                catch (Exception ex) when (IsWindowInteropFallbackException(ex))
                {
                    // Some hosts still cannot RPC the verifier for this window; CoreWindow path may succeed.
                }
            }

            // Reached when no handle was given or when the interop call threw one of the fallback
            // exceptions.
            var result = await Windows.Security.Credentials.UI.UserConsentVerifier.RequestVerificationAsync(message);
            return MapVerificationResult(result);
        }
        catch
        {
            return AppLockHelloResult.Unavailable;
        }
    }
}
