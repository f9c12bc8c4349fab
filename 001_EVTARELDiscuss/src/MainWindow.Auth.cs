/*
 * Drives the app-lock passcode editor inside the preferences overlay, the privacy and auto-lock
 * toggles, the redacted diagnostics export, password and Google sign-in, the sign-out
 * confirmation, and a watcher for suite-wide session changes. Passcode saves and sign-ins do their
 * slow work on the thread pool or asynchronously. They block re-entry with _isAppLockVerifying and
 * _isSigningIn, and finally blocks always clear those flags. After each await, the passcode save
 * calls IsAppLockInlineEditorStillActive again, so a lock, window close, sign-out or account
 * switch during the wait drops the result silently. Both sign-in paths choose between a full
 * workspace reset and a same-account resume, based on re-auth pause state captured before the
 * login call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Services;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Entry point for tests that runs the same close path the UI uses.
    /// </summary>
    internal void CloseAppLockInlineEditorForTests()
    {
        CloseAppLockInlineEditor();
    }

    /// <summary>
    /// Entry point for tests that returns the real save task, so a test can await the whole verify
    /// and save sequence.
    /// </summary>
    internal Task SaveAppLockInlineEditorForTestsAsync()
    {
        return SaveAppLockInlineEditorAsync();
    }

    /// <summary>
    /// True only while the editor opened in expectedMode is still live. The window must not be
    /// closing, the lock overlay must not be up, the service must not be locked, the preferences
    /// overlay must still be open in the same mode, and the passcode panel must be visible.
    /// </summary>
    private bool IsAppLockInlineEditorStillActive(
        DownloadSettingsOverlayControl ov,
        AppLockEditorMode expectedMode,
        int startSessionGen,
        bool hadToken)
    {
        if (_allowClose || IsAppLockOverlayOpen || _appLockService is { IsLocked: true }) return false;
        if (!IsDownloadSettingsOverlayOpen || _appLockEditorMode != expectedMode) return false;
        if (ov.PnlPrefPasscodeEditor?.Visibility != Visibility.Visible) return false;
        // With no session there is no generation to compare, so the UI checks alone decide.
        if (_session == null) return true;
        // Example: a save started at generation 5 with a token. If the generation is now 6, or no
        // token remains, this returns false and the late result is dropped.
        return _session.SessionGeneration == startSessionGen && (!hadToken || _session.Auth.HasAnyToken);
    }

    private async Task SaveAppLockInlineEditorAsync()
    {
        var ov = _downloadSettingsOverlayControl;
        // Ignores a second press while a verify or save is in flight, and does nothing once the
        // window is closing.
        if (ov == null || _isAppLockVerifying || _allowClose) return;

        // Snapshot the mode, session generation and token presence now; every later check compares
        // against these values.
        var expectedMode = _appLockEditorMode;
        var startSessionGen = _session?.SessionGeneration ?? 0;
        var hadToken = _session?.Auth.HasAnyToken ?? false;
        // None means no editor is open. The pre-check also stops a save coming from a stale or
        // hidden editor.
        if (expectedMode == AppLockEditorMode.None ||
            !IsAppLockInlineEditorStillActive(ov, expectedMode, startSessionGen, hadToken))
            return;

        // All three boxes are read before any await, so edits made during verification do not
        // affect this attempt. A missing box reads as empty, which fails the length check below.
        var current = ov.PwdPrefCurrentPasscode?.Password ?? string.Empty;
        var next = ov.PwdPrefNewPasscode?.Password ?? string.Empty;
        var confirm = ov.PwdPrefConfirmPasscode?.Password ?? string.Empty;

        // The busy flag goes up and every passcode control is disabled together. The finally block
        // restores all of them on every exit, including the early returns.
        _isAppLockVerifying = true;
        var saveLabel = ov.BtnPrefPasscodeSave?.Content as System.Windows.Controls.TextBlock;
        // The original label text is kept so the progress texts set below can be replaced
        // afterwards.
        var prevSaveText = saveLabel?.Text ?? "Save Passcode";
        if (ov.BtnPrefPasscodeSave != null) ov.BtnPrefPasscodeSave.IsEnabled = false;
        if (ov.BtnPrefPasscodeCancel != null) ov.BtnPrefPasscodeCancel.IsEnabled = false;
        if (ov.BtnPrefAppLockSet != null) ov.BtnPrefAppLockSet.IsEnabled = false;
        if (ov.BtnPrefAppLockNow != null) ov.BtnPrefAppLockNow.IsEnabled = false;
        if (ov.BtnPrefAppLockChange != null) ov.BtnPrefAppLockChange.IsEnabled = false;
        if (ov.BtnPrefAppLockDisable != null) ov.BtnPrefAppLockDisable.IsEnabled = false;
        if (ov.PwdPrefCurrentPasscode != null) ov.PwdPrefCurrentPasscode.IsEnabled = false;
        if (ov.PwdPrefNewPasscode != null) ov.PwdPrefNewPasscode.IsEnabled = false;
        if (ov.PwdPrefConfirmPasscode != null) ov.PwdPrefConfirmPasscode.IsEnabled = false;
        try
        {
            // Turning off needs only the current passcode; this branch never reads the new and
            // confirm boxes.
            if (expectedMode == AppLockEditorMode.Disable)
            {
                if (saveLabel != null) saveLabel.Text = "Verifying...";
                // Verification runs on the thread pool so a slow check does not freeze the UI
                // thread.
                var verify = await Task.Run(() => _appLockService.VerifyPasscode(current));
                // Lets tests change state between the verify and the re-check that follows.
                OnAfterAppLockVerifyHookForTests?.Invoke();
                // If the app locked or the editor closed during the await, the result is dropped
                // with no error and no toast.
                if (!IsAppLockInlineEditorStillActive(ov, expectedMode, startSessionGen, hadToken))
                    return;
                if (!verify.Succeeded)
                {
                    ShowPrefPasscodeError(ov, verify.ErrorMessage);
                    return;
                }

                if (saveLabel != null) saveLabel.Text = "Turning Off...";
                // Runs only after a successful verify. Its result is not inspected, so an
                // exception here passes through finally to the caller.
                await Task.Run(() => _appLockService.DisablePasscodeAuthorized());
                if (!IsAppLockInlineEditorStillActive(ov, expectedMode, startSessionGen, hadToken))
                    return;

                CloseAppLockInlineEditor();
                RefreshAppLockPreferencesUi();
                ShowChatToast("App Lock turned off");
                return;
            }

            // Change first verifies the current passcode, then falls through to the same length,
            // match and save steps that Set uses.
            if (expectedMode == AppLockEditorMode.Change)
            {
                if (saveLabel != null) saveLabel.Text = "Verifying...";
                var verify = await Task.Run(() => _appLockService.VerifyPasscode(current));
                OnAfterAppLockVerifyHookForTests?.Invoke();
                if (!IsAppLockInlineEditorStillActive(ov, expectedMode, startSessionGen, hadToken))
                    return;
                if (!verify.Succeeded)
                {
                    ShowPrefPasscodeError(ov, verify.ErrorMessage);
                    return;
                }
            }

            // Set and Change both need at least 4 characters. For example, a 3-character new
            // passcode stops here before confirm is compared.
            if (next.Length < 4)
            {
                ShowPrefPasscodeError(ov, "Passcode must be at least 4 characters.");
                return;
            }

            // Ordinal comparison, so the two entries must match exactly, including case.
            if (!string.Equals(next, confirm, StringComparison.Ordinal))
            {
                ShowPrefPasscodeError(ov, "Passcodes do not match.");
                return;
            }

            // Captured only to pick the toast text, since Set and Change share this save path.
            var changed = expectedMode == AppLockEditorMode.Change;
            if (saveLabel != null) saveLabel.Text = "Saving...";
            await Task.Run(() =>
                _appLockService.SetPasscode(next));

            // If the editor went away during the save, the passcode is already stored, but no
            // close, refresh or toast runs here.
            if (!IsAppLockInlineEditorStillActive(ov, expectedMode, startSessionGen, hadToken))
                return;

            CloseAppLockInlineEditor();
            RefreshAppLockPreferencesUi();
            ShowChatToast(changed ? "Passcode updated" : "Passcode Lock enabled (press Ctrl+L anytime)");
        }
        finally
        {
            // Runs on every exit path, including the stale-editor returns and exceptions, so
            // controls are never left disabled.
            _isAppLockVerifying = false;
            if (saveLabel != null) saveLabel.Text = prevSaveText;
            if (ov.BtnPrefPasscodeSave != null) ov.BtnPrefPasscodeSave.IsEnabled = true;
            if (ov.BtnPrefPasscodeCancel != null) ov.BtnPrefPasscodeCancel.IsEnabled = true;
            if (ov.BtnPrefAppLockSet != null) ov.BtnPrefAppLockSet.IsEnabled = true;
            if (ov.BtnPrefAppLockNow != null) ov.BtnPrefAppLockNow.IsEnabled = true;
            if (ov.BtnPrefAppLockChange != null) ov.BtnPrefAppLockChange.IsEnabled = true;
            if (ov.BtnPrefAppLockDisable != null) ov.BtnPrefAppLockDisable.IsEnabled = true;
            if (ov.PwdPrefCurrentPasscode != null) ov.PwdPrefCurrentPasscode.IsEnabled = true;
            if (ov.PwdPrefNewPasscode != null) ov.PwdPrefNewPasscode.IsEnabled = true;
            if (ov.PwdPrefConfirmPasscode != null) ov.PwdPrefConfirmPasscode.IsEnabled = true;
        }
    }

    private static void ShowPrefPasscodeError(DownloadSettingsOverlayControl ov, string msg)
    {
        // Does nothing if the overlay has no error text element.
        if (ov.TxtPrefPasscodeError != null)
        {
            ov.TxtPrefPasscodeError.Text = msg;
            ov.TxtPrefPasscodeError.Visibility = Visibility.Visible;
        }
    }

    internal void PnlPrefAppLockHelloRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Flips the value the service currently holds; the panel is then redrawn from the service
        // state.
        _appLockService.UpdatePreferences(useWindowsHello: !_appLockService.UseWindowsHello);
        RefreshAppLockPreferencesUi();
    }

    internal void BtnPrefAutoLockPreset_Click(object sender, RoutedEventArgs e)
    {
        // The preset button's Tag holds the minutes as text, so Tag "15" gives 15. A missing or
        // non-numeric Tag makes the click do nothing.
        if (sender is FrameworkElement fe && int.TryParse(fe.Tag?.ToString(), out var mins))
        {
            _appLockService.UpdatePreferences(autoLockMinutes: mins);
            // Refresh window presence on new timer
            SyncWindowPresenceState();
            RefreshAppLockPreferencesUi();
        }
    }

    internal void PnlPrefAppLockWinLockRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _appLockService.UpdatePreferences(lockOnWorkstationLock: !_appLockService.LockOnWorkstationLock);
        RefreshAppLockPreferencesUi();
    }

    internal void PnlPrefAppLockMaskToastRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _appLockService.UpdatePreferences(hideNotificationPreview: !_appLockService.HideNotificationPreview);
        RefreshAppLockPreferencesUi();
    }

    internal void PnlPrefBlockScreenCaptureRow_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Computed once so the stored preference, the log line and the toast all agree.
        var newValue = !_appLockService.BlockScreenCapture;
        _appLockService.UpdatePreferences(blockScreenCapture: newValue);
        // The stored setting is applied to the window before the panel is redrawn.
        ApplyWindowCaptureProtection();
        RefreshAppLockPreferencesUi();
        DiscussDiagnosticLogger.Info("Privacy", $"Screen capture protection toggled: {newValue}");
        ShowChatToast(newValue ? "Screen capture & Windows Recall blocked" : "Screen capture protection turned off");
    }

    internal void BtnPrefExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The local date and time are added to the default name so repeated exports do not
            // share a default file name.
            var dialog = new SaveFileDialog
            {
                Title = "Export Redacted Diagnostics",
                FileName = $"EVTAREL_Discuss_Diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                DefaultExt = ".txt",
                AddExtension = true,
                OverwritePrompt = true,
                Filter = "Text files (*.txt)|*.txt|Log files (*.log)|*.log|All files (*.*)|*.*"
            };

            // Cancelling, or an empty path, ends quietly with no toast.
            if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FileName))
                return;

            // Read-pool counters are copied into the bundle; the first value is reported as
            // ReadPoolAvailable.
            var (pendingReads, maxPendingReads, acquireCount, acquireContentionCount) = _session.GetReadPoolMetricsSnapshot();

            // Only the host is exported when the server URL parses, so a URL with scheme, port and
            // path reduces to its host name. Otherwise the raw value is kept.
            var serverHost = Uri.TryCreate(_session.Auth.ServerUrl, UriKind.Absolute, out var hostUri)
                ? hostUri.Host
                : _session.Auth.ServerUrl;

            // The bundle is built in memory. The fallback version string is used only when the
            // assembly carries no version.
            var diagnostics = DiscussDiagnosticLogger.BuildRedactedDiagnosticBundle(
                new DiscussDiagnosticLogger.DiagnosticBundleContext(
                    AppVersion: typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "2.0.7",
                    ServerHost: serverHost,
                    AppLockConfigured: _appLockService.IsPasscodeConfigured,
                    BlockScreenCapture: IsWindowCaptureProtectionActive,
                    MediaVaultEncrypted: true,
                    ReadPoolIdleCount: pendingReads,
                    ReadPoolPeakReaders: maxPendingReads,
                    ReadPoolHits: acquireCount,
                    ReadPoolOpens: acquireContentionCount));

            // A bare file name gives an empty directory. Creation is then skipped, and the temp
            // file resolves against the current directory.
            var targetDir = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(targetDir))
                Directory.CreateDirectory(targetDir);
            // The data is written to a uniquely named temp file in the same directory and then
            // moved over the target. A failed write therefore never leaves a partial file under
            // the chosen name.
            var tempPath = Path.Combine(targetDir, $".diag_{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(tempPath, diagnostics, Encoding.UTF8);
                File.Move(tempPath, dialog.FileName, overwrite: true);
            }
            finally
            {
                // Removes the temp file if the move did not happen. Errors here are swallowed so
                // they neither mask the original exception nor turn a success into a failure.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                }
            }

            DiscussDiagnosticLogger.Info("Diagnostics", $"Exported redacted diagnostics bundle ({diagnostics.Length} chars)");
            ShowChatToast("Exported redacted diagnostics");
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.Error("Diagnostics", "Failed to export diagnostics", ex);
            ShowChatToast("Unable to export diagnostics", isError: true);
        }
    }


    internal void BtnGoogleSignIn_Click(object sender, RoutedEventArgs e)
    {
        if (_isSigningIn) return;
        RunUiAsync(async () =>
        {
            // Checked again because the flag can change between scheduling and the delegate
            // running.
            if (_isSigningIn) return;

            var loginCtrl = EnsureLoginOverlay();
            // Pause state is read before the login call so it can be compared with the account the
            // login ends on.
            var wasReauthPaused = _session.IsReauthPaused;
            var prevPausedUser = wasReauthPaused ? _session.ReauthPausedUsername : string.Empty;
            var prevPausedUrl = wasReauthPaused ? _session.Auth.ServerUrl : string.Empty;

            loginCtrl.TxtLoginError.Visibility = Visibility.Collapsed;
            ClearPasswordInputs();

            _isSigningIn = true;
            SetLoginInputsEnabled(loginCtrl, false);

            // Any earlier browser flow is cancelled first. The new source cancels itself after 3
            // minutes, so an abandoned browser sign-in cannot keep the form disabled.
            CancelAndDisposeOauthCts();
            _oauthCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            var ct = _oauthCts.Token;

            try
            {
                loginCtrl.TxtGoogleBtnLabel.Text = "Complete sign-in in browser...";
                var result = await _session.Auth.LoginWithGoogleAsync(_session.Auth.ServerUrl, ct);

                // On failure only the error is shown. This path has no catch, so exceptions pass
                // through finally to RunUiAsync.
                if (!result.Success)
                {
                    ShowLoginError(result.ErrorMessage);
                    return;
                }

                ClearPasswordInputs();
                if (loginCtrl.BtnCancelReauthOverlay != null)
                    loginCtrl.BtnCancelReauthOverlay.Visibility = Visibility.Collapsed;

                // Key for the account now signed in, used both for the workspace reset and for
                // scoping the voice recorder.
                var targetKey = DiscussAuthService.BuildTranslateAccountKey(_session.Auth.ServerUrl, _session.Auth.Username);
                // Resume needs a prior pause plus a case-insensitive match of both user name and
                // server. For example, "User1" paused and "user1" on the same server resumes,
                // while a different user resets.
                var isSameAccountResume = wasReauthPaused &&
                    string.Equals(prevPausedUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(prevPausedUrl, _session.Auth.ServerUrl, StringComparison.OrdinalIgnoreCase);
                // A fresh sign-in or a different account clears suite credentials and rebuilds the
                // workspace before resetting the session.
                if (!wasReauthPaused || !isSameAccountResume)
                {
                    DiscussSentinelService.Shared.ClearSessionCredentials(clearSuiteToken: true);
                    ResetWorkspaceUiOnAuthTransition(clearVoiceAndComposer: true, nextAccountKey: targetKey);
                    UpdateAuthUiState();
                    await _session.ResetAfterSignInAsync();
                }
                else
                {
                    // The resume path only rescopes the voice recorder, and a failure there must
                    // not block resuming.
                    try { _voiceRecorderService.SetAccountScope(targetKey); } catch { }
                    UpdateAuthUiState();
                    await _session.ResumeAfterReauthAsync();
                }

                SyncSelectedProjectCombo();
                UpdateHeaderFromSession();
            }
            finally
            {
                // Always releases the flag and the token source and restores the button and
                // inputs, whether login failed, threw or succeeded.
                _isSigningIn = false;
                CancelAndDisposeOauthCts();
                loginCtrl.TxtGoogleBtnLabel.Text = "Continue with Google";
                SetLoginInputsEnabled(loginCtrl, true);
            }
        }, nameof(BtnGoogleSignIn_Click));
    }

    internal void BtnPasswordSignIn_Click(object sender, RoutedEventArgs e)
    {
        if (_isSigningIn) return;
        // PerformPasswordSignInAsync repeats the flag check, since the flag can change before it
        // runs.
        RunUiAsync(PerformPasswordSignInAsync, nameof(BtnPasswordSignIn_Click));
    }

    internal void LoginPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter is marked handled even while a sign-in runs, so it does not reach other
            // handlers.
            e.Handled = true;
            if (_isSigningIn) return;
            RunUiAsync(PerformPasswordSignInAsync, nameof(LoginPassword_KeyDown));
        }
    }

    internal void PwdLoginPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Intentional no-op — required so XAML binding has a handler.
    }

    internal void BtnTogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
    {
        var login = _loginOverlayControl;
        if (login == null)
            return;

        // The flag flips first. GetEnteredPassword reads whichever box the flag names, so the text
        // is moved between boxes to keep the two consistent.
        _isPasswordVisible = !_isPasswordVisible;
        try
        {
            if (_isPasswordVisible)
            {
                // Show the plain-text box; hide the masked box.
                login.TxtLoginPasswordPlain.Text = login.PwdLoginPassword.Password;
                // Only one box holds the password at a time; the hidden box is emptied.
                login.PwdLoginPassword.Password = string.Empty;
                login.PwdLoginPassword.Visibility = Visibility.Collapsed;
                login.TxtLoginPasswordPlain.Visibility = Visibility.Visible;
                login.PathPasswordEye.Data = (Geometry)FindResource("GeoEyeOff");
                login.BtnTogglePasswordVisibility.ToolTip = "Hide password";
                login.TxtLoginPasswordPlain.Focus();
                // The caret goes to the end so typing continues after the revealed text.
                login.TxtLoginPasswordPlain.CaretIndex = login.TxtLoginPasswordPlain.Text.Length;
            }
            else
            {
                // Swap back to the masked box; copy plain text over.
                login.PwdLoginPassword.Password = login.TxtLoginPasswordPlain.Text;
                login.TxtLoginPasswordPlain.Text = string.Empty;
                login.TxtLoginPasswordPlain.Visibility = Visibility.Collapsed;
                login.PwdLoginPassword.Visibility = Visibility.Visible;
                login.PathPasswordEye.Data = (Geometry)FindResource("GeoEye");
                login.BtnTogglePasswordVisibility.ToolTip = "Show password";
                login.PwdLoginPassword.Focus();
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns an empty string when no login overlay exists.
    /// </summary>
    private string GetEnteredPassword()
    {
        var login = _loginOverlayControl;
        if (login == null)
            return string.Empty;

        return _isPasswordVisible ? login.TxtLoginPasswordPlain.Text : login.PwdLoginPassword.Password;
    }

    private void ClearPasswordInputs()
    {
        // The flag resets even when no overlay exists, so the next overlay starts masked.
        _isPasswordVisible = false;
        var login = _loginOverlayControl;
        if (login == null) return;
        try
        {
            if (login.PwdLoginPassword != null)
            {
                login.PwdLoginPassword.Password = string.Empty;
                login.PwdLoginPassword.Visibility = Visibility.Visible;
            }
            if (login.TxtLoginPasswordPlain != null)
            {
                login.TxtLoginPasswordPlain.Text = string.Empty;
                login.TxtLoginPasswordPlain.Visibility = Visibility.Collapsed;
            }
            if (login.PathPasswordEye != null)
            {
                // TryFindResource returns null for a missing resource, so the icon is then left
                // unchanged instead of throwing.
                var eyeShown = TryFindResource("GeoEye") as Geometry;
                if (eyeShown != null) login.PathPasswordEye.Data = eyeShown;
            }
            if (login.BtnTogglePasswordVisibility != null)
                login.BtnTogglePasswordVisibility.ToolTip = "Show password";
        }
        catch { }
    }

    /// <summary>
    /// Enables or disables every sign-in input together, so neither sign-in path can start while
    /// the other runs.
    /// </summary>
    private static void SetLoginInputsEnabled(LoginOverlayControl loginCtrl, bool enabled)
    {
        if (loginCtrl.BtnPasswordSignIn != null) loginCtrl.BtnPasswordSignIn.IsEnabled = enabled;
        if (loginCtrl.BtnGoogleSignIn != null) loginCtrl.BtnGoogleSignIn.IsEnabled = enabled;
        if (loginCtrl.TxtLoginUsername != null) loginCtrl.TxtLoginUsername.IsEnabled = enabled;
        if (loginCtrl.PwdLoginPassword != null) loginCtrl.PwdLoginPassword.IsEnabled = enabled;
        if (loginCtrl.TxtLoginPasswordPlain != null) loginCtrl.TxtLoginPasswordPlain.IsEnabled = enabled;
        if (loginCtrl.BtnTogglePasswordVisibility != null) loginCtrl.BtnTogglePasswordVisibility.IsEnabled = enabled;
    }

    private async Task PerformPasswordSignInAsync()
    {
        // Guarded here as well because both the button and the Enter key schedule this method.
        if (_isSigningIn) return;

        var loginCtrl = EnsureLoginOverlay();
        var wasReauthPaused = _session.IsReauthPaused;
        var prevPausedUser = wasReauthPaused ? _session.ReauthPausedUsername : string.Empty;
        var prevPausedUrl = wasReauthPaused ? _session.Auth.ServerUrl : string.Empty;

        loginCtrl.TxtLoginError.Visibility = Visibility.Collapsed;
        _isSigningIn = true;
        SetLoginInputsEnabled(loginCtrl, false);

        try
        {
            // The password comes from whichever box is visible at the moment of the call.
            var result = await _session.Auth.LoginWithPasswordAsync(
                _session.Auth.ServerUrl,
                loginCtrl.TxtLoginUsername.Text,
                GetEnteredPassword());

            if (!result.Success)
            {
                // The password is wiped on failure too, so a retry needs it typed again.
                ClearPasswordInputs();
                ShowLoginError(result.ErrorMessage);
                return;
            }

            ClearPasswordInputs();
            if (loginCtrl.BtnCancelReauthOverlay != null)
                loginCtrl.BtnCancelReauthOverlay.Visibility = Visibility.Collapsed;

            var targetKey = DiscussAuthService.BuildTranslateAccountKey(_session.Auth.ServerUrl, _session.Auth.Username);
            var isSameAccountResume = wasReauthPaused &&
                string.Equals(prevPausedUser, _session.Auth.Username, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(prevPausedUrl, _session.Auth.ServerUrl, StringComparison.OrdinalIgnoreCase);
            // Same reset-or-resume decision as the Google path, made from the pause state captured
            // before login.
            if (!wasReauthPaused || !isSameAccountResume)
            {
                DiscussSentinelService.Shared.ClearSessionCredentials(clearSuiteToken: true);
                ResetWorkspaceUiOnAuthTransition(clearVoiceAndComposer: true, nextAccountKey: targetKey);
                UpdateAuthUiState();
                await _session.ResetAfterSignInAsync();
            }
            else
            {
                try { _voiceRecorderService.SetAccountScope(targetKey); } catch { }
                UpdateAuthUiState();
                await _session.ResumeAfterReauthAsync();
            }

            SyncSelectedProjectCombo();
            UpdateHeaderFromSession();
        }
        catch (Exception ex)
        {
            // Unlike the Google path, exceptions here are caught and shown as a connection error
            // with the exception message.
            ClearPasswordInputs();
            ShowLoginError("Connection error: " + ex.Message);
        }
        finally
        {
            _isSigningIn = false;
            // Runs after success, failure or exception, so the form never stays locked.
            SetLoginInputsEnabled(loginCtrl, true);
        }
    }

    internal void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        // Uses generic wording when no user name is known.
        var signedInEmail = string.IsNullOrWhiteSpace(_session.Auth.Username)
            ? "your account"
            : _session.Auth.Username;
        var confirmControl = EnsureConfirmationModalsOverlay();
        confirmControl.TxtSignOutAccount.Text = signedInEmail;
        confirmControl.SignOutOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(confirmControl.SignOutCard, confirmControl.SignOutOverlay);
        SyncConfirmationModalsHostVisibility();
        // Focus starts on Cancel, so an Enter press lands on Cancel rather than on sign-out.
        confirmControl.BtnCancelSignOut.Focus();
    }

    internal void CloseSignOutModal()
    {
        var confirmControl = _confirmationModalsOverlayControl;
        if (confirmControl != null)
        {
            DiscussMotionHelper.ResetMotionState(confirmControl.SignOutCard, confirmControl.SignOutOverlay);
            confirmControl.SignOutOverlay.Visibility = Visibility.Collapsed;
        }

        // Runs even when the overlay was never created, so the host visibility stays in sync.
        SyncConfirmationModalsHostVisibility();
    }

    internal void SignOutBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CloseSignOutModal();
    }

    internal void BtnConfirmSignOut_Click(object sender, RoutedEventArgs e)
    {
        // The modal closes before the async work starts; the operation is reported under the
        // BtnLogout_Click name.
        CloseSignOutModal();
        RunUiAsync(ExecuteConfirmedSignOutAsync, nameof(BtnLogout_Click));
    }

    private async Task ExecuteConfirmedSignOutAsync()
    {
        // App lock is cleared first, before any await.
        ClearAppLockOnSignOut();
        try
        {
            await _session.Calls.EndActiveCallAsync("hangup");
        }
        catch
        {
            // best-effort — proceed to logout regardless
        }

        // Each teardown step is isolated, so one failure does not stop the logout.
        try { _voicePlayerService.Stop(); } catch { }
        try { VideoPipWindow.CloseActivePip(); } catch { }
        CloseAllPopOutChatWindows();

        try
        {
            _activeMediaOverlay?.ReleaseAndClose();
            _activeMediaOverlay = null;
        }
        catch { }

        try
        {
            DiscussNotificationService.DismissAllToasts();
        }
        catch { }

        // The context-menu target is dropped so nothing from the old account is acted on later.
        _contextMenuDialogItem = null;
        // Runs after local media and windows are torn down. The UI reset follows only when this
        // completes, so an exception here skips the reset.
        await _session.LogoutAndRevokeAsync();
        ResetUiForUnauthenticatedState();
    }

    // Listens for external sign-out / session-change events written by the EVTAREL.Scheduler vault.
    private void StartSuiteAuthWatcher()
    {
        // If the vault cannot be read or watched, the window runs without tracking suite
        // sign-outs.
        try
        {
            // Seeds the last handled generation from the current record, or 0 when none exists.
            _lastHandledSuiteAuthGen = SuiteSessionVault.Read()?.Generation ?? 0L;
            _suiteAuthWatcher = SuiteSessionVault.CreateWatcher(rec =>
            {
                // A null record counts as signed out. Only this flag is computed in the callback,
                // and the rest is marshalled to the dispatcher.
                var signedIn = rec != null && rec.SignedIn;
                Dispatcher.InvokeAsync(() =>
                {
                    // Skipped once the window is closing.
                    if (_allowClose) return;
                    // Fire-and-forget.
                    _ = HandleExternalAuthChangedAsync(signedIn);
                });
            });
        }
        catch (Exception)
        {
        }
    }

    private void StopSuiteAuthWatcher()
    {
        // Dispose failures are ignored and the field is cleared either way, so a second stop does
        // nothing.
        try { _suiteAuthWatcher?.Dispose(); } catch { }
        _suiteAuthWatcher = null;
    }
}
