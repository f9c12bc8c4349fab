/*
 * Locks and unlocks the chat workspace and keeps every window, toast and media surface consistent
 * with the lock state. LockWorkspaceNow asks the lock service to lock, tears down anything that
 * could show content, and then shows the lock overlay. Passcode and Windows Hello unlocks share
 * the _isAppLockVerifying and _appLockHelloPromptInFlight flags, so only one attempt runs at a
 * time, and both end in UnlockWorkspaceUi. At cold start the Hello prompt is deferred through
 * _pendingColdStartWindowsHello until the window is active. The preferences section edits the
 * passcode through an inline editor whose mode lives in _appLockEditorMode. Picture-in-picture
 * playback is allowed only when no lock or login overlay is up and the session generation still
 * matches.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using Microsoft.Data.Sqlite;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    internal AppLockService AppLockServiceForTests => _appLockService;

    /// <summary>
    /// Holds the value last pushed by ApplyWindowCaptureProtection, so it shows the state as of the
    /// last sync rather than a fresh query of the service.
    /// </summary>
    internal bool IsWindowCaptureProtectionActive { get; private set; }

    /// <summary>
    /// Reads the service's decision once and pushes that same flag to the main window, the open
    /// media overlay, the active PiP window and all pop-out windows, so every surface agrees. Lock,
    /// unlock and sign-out all call it after changing state. Media-overlay and PiP failures are
    /// swallowed separately, so one failing surface does not stop the rest from being updated.
    /// </summary>
    internal void ApplyWindowCaptureProtection()
    {
        var protect = _appLockService.ShouldProtectWindowFromCapture;
        IsWindowCaptureProtectionActive = protect;
        DiscussNotificationService.TrySetWindowCaptureProtection(this, protect);
        try
        {
            _activeMediaOverlay?.ApplyCaptureProtection(protect);
        }
        catch
        {
            // Ignore media overlay protection sync failures.
        }

        try
        {
            VideoPipWindow.ApplyActivePipCaptureProtection(protect);
        }
        catch
        {
            // Ignore PiP protection sync failures.
        }

        ApplyCaptureProtectionToPopOutWindows(protect);
    }

    /// <summary>
    /// Notifications are masked only while locked and only when previews are set to be hidden; an
    /// unlocked workspace never masks them.
    /// </summary>
    internal bool ShouldMaskNotificationsForAppLock() =>
        _appLockService.IsLocked && _appLockService.HideNotificationPreview;

    /// <summary>
    /// Locks at startup only for a signed-in user with a configured passcode and no login overlay.
    /// UI hydration is deferred until the window is shown, and no Hello prompt is fired here. The
    /// lock result is kept so TryPromptColdStartWindowsHello can prompt later, and a false result
    /// leaves nothing pending.
    /// </summary>
    private void HandleColdStartAppLock()
    {
        if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen || !_appLockService.IsPasscodeConfigured)
        {
            return;
        }

        _session.DeferUiHydrationUntilShown = true;
        _pendingColdStartWindowsHello = LockWorkspaceNow(autoPromptWindowsHello: false);
    }

    /// <summary>
    /// Runs the deferred cold-start prompt at most once. Every guard must pass, and the pending
    /// flag is cleared before prompting so a later activation cannot open a second dialog. If any
    /// guard fails, the flag stays set and a later call can try again.
    /// </summary>
    private void TryPromptColdStartWindowsHello()
    {
        if (!_pendingColdStartWindowsHello
            || !IsVisible
            || !IsActive
            || WindowState == WindowState.Minimized
            || !IsAppLockOverlayOpen
            || _appLockOverlayControl is not { } ov)
        {
            return;
        }

        _pendingColdStartWindowsHello = false;
        _ = RefreshAppLockWindowsHelloButtonAsync(ov, autoPromptWindowsHello: true);
    }

    /// <summary>
    /// Eligibility needs a token and no login overlay. The service decides from the last
    /// interaction time, that eligibility and whether a call is active.
    /// </summary>
    private void EvaluateIdleAppLock()
    {
        var workspaceEligible = _session.Auth.HasAnyToken && !IsLoginOverlayOpen;
        var hasActiveCall = _session.Calls.HasActiveCall;
        if (_appLockService.ShouldAutoLockForIdle(_lastUserInteractionUtc, workspaceEligible, hasActiveCall))
        {
            LockWorkspaceNow();
        }
    }

    /// <summary>
    /// Locks the app on a workstation lock only when a passcode exists and that option is enabled;
    /// with no session, or while signing in, it does nothing.
    /// </summary>
    private void HandleWorkstationLockedForAppLock()
    {
        if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen)
        {
            return;
        }

        if (_appLockService.IsPasscodeConfigured && _appLockService.LockOnWorkstationLock)
        {
            LockWorkspaceNow();
        }
    }

    /// <summary>
    /// With no passcode there is nothing to unlock with, so the shortcut opens Preferences at
    /// passcode setup and shows a hint toast instead.
    /// </summary>
    private void HandleLockAppShortcut()
    {
        if (!_session.Auth.HasAnyToken || IsLoginOverlayOpen)
        {
            return;
        }

        if (_appLockService.IsPasscodeConfigured)
        {
            LockWorkspaceNow();
            return;
        }

        OpenAppLockPreferencesSection(openPasscodeSetup: true, showHintToast: true);
    }

    /// <summary>
    /// Unlike the shortcut, this handler checks no session and shows no toast; when no passcode
    /// exists, the menu header already reads as a setup action (see SyncHamburgerLockMenuItemUi).
    /// </summary>
    internal void HamburgerCtxLockApp_Click(object sender, RoutedEventArgs e)
    {
        if (_appLockService.IsPasscodeConfigured)
        {
            LockWorkspaceNow();
            return;
        }

        OpenAppLockPreferencesSection(openPasscodeSetup: true, showHintToast: false);
    }

    /// <summary>
    /// Opens the preferences modal first so its overlay control exists, then opens the Set editor.
    /// Scrolling to the App Lock header and focusing the new-passcode box go through
    /// RunAfterPreferencesLayout, so they act on the laid-out overlay.
    /// </summary>
    private void OpenAppLockPreferencesSection(bool openPasscodeSetup, bool showHintToast)
    {
        OpenDownloadSettingsModal();
        if (openPasscodeSetup && !_appLockService.IsPasscodeConfigured)
        {
            OpenAppLockInlineEditor(AppLockEditorMode.Set);
        }

        RunAfterPreferencesLayout(overlay =>
        {
            overlay.TxtPrefAppLockHeader.BringIntoView();
            if (openPasscodeSetup && !_appLockService.IsPasscodeConfigured)
            {
                overlay.PwdPrefNewPasscode.Focus();
            }
        });

        if (showHintToast)
        {
            ShowChatToast("Set a passcode in Preferences to enable Ctrl+L App Lock", false);
        }
    }

    /// <summary>
    /// Does nothing until the hamburger menu has been built. The header and the Ctrl+L gesture text
    /// switch between lock and setup wording depending on whether a passcode exists.
    /// </summary>
    private void SyncHamburgerLockMenuItemUi()
    {
        if (!_hamburgerMenuPopulated || _ctxHamburgerLockApp == null)
        {
            return;
        }

        var configured = _appLockService.IsPasscodeConfigured;
        _ctxHamburgerLockApp.Header = configured ? "Lock EVTAREL Discuss" : "Set Passcode Lock...";
        _ctxHamburgerLockApp.InputGestureText = configured ? "Ctrl+L" : string.Empty;
    }

    /// <summary>
    /// Returns true only when a token exists and the service accepted the lock; on false, no UI is
    /// touched. After locking, it closes every surface that could show content beside the overlay
    /// (popups, menus, toasts, voice playback, media overlay, PiP, call alerts, pop-outs, the
    /// passcode editor), then shows the overlay.
    /// </summary>
    internal bool LockWorkspaceNow(bool autoPromptWindowsHello = false)
    {
        if (!_session.Auth.HasAnyToken)
        {
            return false;
        }

        if (!_appLockService.LockNow())
        {
            return false;
        }

        HideComposerFormattingPopups();

        if (PopupTelegramCalendar != null && PopupTelegramCalendar.IsOpen)
        {
            PopupTelegramCalendar.IsOpen = false;
        }

        if (BtnHamburgerMenu?.ContextMenu is { } hamburgerMenu)
        {
            try
            {
                hamburgerMenu.IsOpen = false;
            }
            catch
            {
                // Ignore shell context menu teardown failures.
            }
        }

        if (LstDialogs?.ContextMenu is { } dialogListMenu)
        {
            try
            {
                dialogListMenu.IsOpen = false;
            }
            catch
            {
                // Ignore dialog list menu teardown failures.
            }
        }

        // Existing toasts are dismissed only when previews are hidden, the same condition
        // ShouldMaskNotificationsForAppLock uses for new ones.
        if (_appLockService.HideNotificationPreview)
        {
            try
            {
                DiscussNotificationService.DismissAllToasts();
            }
            catch
            {
                // Ignore toast cleanup failures.
            }
        }

        try
        {
            _voicePlayerService.Pause();
        }
        catch
        {
            // Ignore playback teardown failures.
        }

        try
        {
            _activeMediaOverlay?.ReleaseAndClose();
            _activeMediaOverlay = null;
        }
        catch
        {
            // Ignore media overlay teardown failures.
        }

        try
        {
            VideoPipWindow.CloseActivePip();
        }
        catch
        {
            // Ignore PiP teardown failures.
        }

        ClearIncomingCallAlerts();
        CloseAllPopOutChatWindows();
        CloseAppLockInlineEditor();

        // The record of opened temp copies is invalidated synchronously. Deleting the files runs
        // on an unawaited thread-pool task, so locking does not wait on disk I/O. The cache is
        // captured in a local, so the task works on the instance it started with.
        var mediaCache = _session.Media;
        mediaCache.InvalidateOpenedTempCopies();
        _ = Task.Run(() =>
        {
            try
            {
                mediaCache.WipeOpenedTempFiles();
            }
            catch
            {
                // Best-effort cleanup of opened temp copies.
            }
        });

        // The overlay is filled and cleared before it becomes visible. The Hello button starts
        // collapsed and is shown later only if RefreshAppLockWindowsHelloButtonAsync finds Hello
        // available.
        var ov = EnsureAppLockOverlay();
        PopulateAppLockOverlayAccountUi(ov);
        ClearAppLockOverlayInputs(ov);
        ov.BtnAppLockWindowsHello.Visibility = Visibility.Collapsed;

        ov.AppLockOverlay.Visibility = Visibility.Visible;
        HostAppLockOverlay.Visibility = Visibility.Visible;
        // Collapses and disables the workspace backdrop, so nothing behind the overlay stays
        // visible or clickable.
        SyncWorkspacePrivacyLockVisibility(isLocked: true);
        DiscussMotionHelper.AnimateModalOpen(ov.AppLockCard, ov.AppLockOverlay, 8);
        // Runs after the service is locked, so capture protection reads the locked state. The
        // diagnostic log is then cleared, and presence and reminder timers are resynced for the
        // locked state.
        ApplyWindowCaptureProtection();
        DiscussDiagnosticLogger.Clear();
        SyncHamburgerLockMenuItemUi();
        SyncWindowPresenceState();
        SyncReminderCheckTimerState();

        // Focus is queued at Input priority so it runs once the overlay is up. The
        // IsAppLockOverlayOpen check skips it if an unlock happened in between.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (IsAppLockOverlayOpen)
            {
                try
                {
                    ov.PwdAppLockPasscode?.Focus();
                }
                catch
                {
                    // Focus is best effort while the overlay initializes.
                }
            }
        }, DispatcherPriority.Input);
        // Not awaited: the method returns true at once while Hello availability is resolved in the
        // background.
        _ = RefreshAppLockWindowsHelloButtonAsync(ov, autoPromptWindowsHello);
        return true;
    }

    /// <summary>
    /// The name is trimmed, and a blank or null username hides the badge instead of showing an
    /// empty one.
    /// </summary>
    private void PopulateAppLockOverlayAccountUi(AppLockOverlayControl ov)
    {
        var username = (_session.Auth.Username ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(username))
        {
            ov.TxtAppLockUser.Text = username;
            ov.BdgAppLockUser.Visibility = Visibility.Visible;
        }
        else
        {
            ov.TxtAppLockUser.Text = string.Empty;
            ov.BdgAppLockUser.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shared by lock, unlock and sign-out. It resets the passcode box and error text and returns
    /// the sign-out area to its unconfirmed state, so a reopened overlay never shows leftover input
    /// or a half-finished confirmation.
    /// </summary>
    private static void ClearAppLockOverlayInputs(AppLockOverlayControl ov)
    {
        try
        {
            ov.PwdAppLockPasscode.Password = string.Empty;
        }
        catch
        {
            // Ignore password clear failures during overlay init.
        }

        ov.TxtAppLockError.Text = string.Empty;
        ov.TxtAppLockError.Visibility = Visibility.Collapsed;
        ov.PnlAppLockSignOutConfirm.Visibility = Visibility.Collapsed;
        ov.BtnAppLockSignOut.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// When no passcode exists or Hello is turned off, the button stays hidden and nothing is
    /// probed. Otherwise availability is probed only while _windowsHelloAvailableCache is empty,
    /// and the cached value is reused after that. The overlay-open check after the await drops the
    /// result if the user unlocked in the meantime. An automatic prompt needs Hello available, a
    /// request from the caller, no prompt already in flight, and an active window.
    /// </summary>
    private async Task RefreshAppLockWindowsHelloButtonAsync(
        AppLockOverlayControl ov,
        bool autoPromptWindowsHello)
    {
        var helloAvailable = false;
        if (_appLockService.IsPasscodeConfigured && _appLockService.UseWindowsHello)
        {
            if (_windowsHelloAvailableCache.HasValue)
            {
                helloAvailable = _windowsHelloAvailableCache.Value;
            }
            else
            {
                helloAvailable = await _appLockService.IsWindowsHelloAvailableAsync();
                _windowsHelloAvailableCache = helloAvailable;
            }
        }

        if (!IsAppLockOverlayOpen)
        {
            return;
        }

        ov.BtnAppLockWindowsHello.Visibility =
            helloAvailable ? Visibility.Visible : Visibility.Collapsed;

        if (helloAvailable && autoPromptWindowsHello && !_appLockHelloPromptInFlight && IsActive)
        {
            await TryUnlockWithWindowsHelloUiAsync(showFailureBanner: false);
        }
    }

    /// <summary>
    /// Undoes the lock UI: clears any pending cold-start prompt, resets the overlay animation and
    /// inputs, hides the overlay and its host, and restores the backdrop. Foreground hydration runs
    /// only when the window is visible and not minimized, matching the cold-start deferral. The
    /// idle clock restarts from now, so the idle check does not measure from the old interaction
    /// time and relock at once.
    /// </summary>
    internal void UnlockWorkspaceUi()
    {
        _pendingColdStartWindowsHello = false;
        if (_appLockOverlayControl is { } ovUnlock)
        {
            DiscussMotionHelper.ResetMotionState(ovUnlock.AppLockCard, ovUnlock.AppLockOverlay);
            ClearAppLockOverlayInputs(ovUnlock);
            ovUnlock.AppLockOverlay.Visibility = Visibility.Collapsed;
        }

        if (HostAppLockOverlay != null)
        {
            HostAppLockOverlay.Visibility = Visibility.Collapsed;
        }

        SyncWorkspacePrivacyLockVisibility(isLocked: false);
        ScheduleMessageTemplatePreload();
        if (IsVisible && WindowState != WindowState.Minimized)
        {
            _session.EnsureForegroundUiHydratedAsync();
        }
        _lastUserInteractionUtc = DateTime.UtcNow;
        ApplyWindowCaptureProtection();
        SyncWindowPresenceState();
        SyncReminderCheckTimerState();
        SyncHamburgerLockMenuItemUi();

        // If Preferences is open, its App Lock section is redrawn from the current settings.
        if (IsDownloadSettingsOverlayOpen)
        {
            RefreshAppLockPreferencesUi();
        }
    }

    /// <summary>
    /// Like unlock, but it also clears the service state through ClearOnSignOut and drops the
    /// editor mode. It skips hydration and template preload, and clears the diagnostic log as
    /// locking does.
    /// </summary>
    private void ClearAppLockOnSignOut()
    {
        _pendingColdStartWindowsHello = false;
        _appLockService.ClearOnSignOut();
        _appLockEditorMode = AppLockEditorMode.None;
        if (_appLockOverlayControl is { } ovSignOut)
        {
            DiscussMotionHelper.ResetMotionState(ovSignOut.AppLockCard, ovSignOut.AppLockOverlay);
            ClearAppLockOverlayInputs(ovSignOut);
            ovSignOut.AppLockOverlay.Visibility = Visibility.Collapsed;
        }

        if (HostAppLockOverlay != null)
        {
            HostAppLockOverlay.Visibility = Visibility.Collapsed;
        }
        SyncWorkspacePrivacyLockVisibility(isLocked: false);
        ApplyWindowCaptureProtection();
        DiscussDiagnosticLogger.Clear();
        SyncHamburgerLockMenuItemUi();
        SyncWindowPresenceState();
        SyncReminderCheckTimerState();
    }

    private void SyncWorkspacePrivacyLockVisibility(bool isLocked)
    {
        if (WorkspaceBackdropSource == null)
        {
            return;
        }
        WorkspaceBackdropSource.Visibility = isLocked ? Visibility.Collapsed : Visibility.Visible;
        WorkspaceBackdropSource.IsEnabled = !isLocked;
    }

    /// <summary>
    /// In this async void handler, the catch sends any exception to TraceSwallowed instead of
    /// letting it reach the dispatcher. Only Enter starts an unlock attempt, and it is marked
    /// handled.
    /// </summary>
    internal async void PwdAppLockPasscode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        try
        {
            await AttemptPasscodeUnlockFromUiAsync();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed(
                "MainWindow.AppLock",
                nameof(PwdAppLockPasscode_KeyDown),
                ex);
        }
    }

    internal async void BtnAppLockUnlock_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await AttemptPasscodeUnlockFromUiAsync();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed(
                "MainWindow.AppLock",
                nameof(BtnAppLockUnlock_Click),
                ex);
        }
    }

    /// <summary>
    /// The entry is trimmed, and a blank entry shows a prompt without ever reaching the service.
    /// _isAppLockVerifying rejects a second attempt, such as Enter plus a click or a running Hello
    /// prompt, while one is awaiting. A wrong passcode clears and refocuses the box; a correct one
    /// unlocks the UI.
    /// </summary>
    private async Task AttemptPasscodeUnlockFromUiAsync()
    {
        var ov = _appLockOverlayControl;
        var pwdBox = ov?.PwdAppLockPasscode;
        if (ov == null || pwdBox == null)
        {
            return;
        }

        var candidate = pwdBox.Password?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            ov.TxtAppLockError.Text = "Enter your passcode.";
            ov.TxtAppLockError.Visibility = Visibility.Visible;
            pwdBox.Focus();
            return;
        }

        if (_isAppLockVerifying)
        {
            return;
        }

        _isAppLockVerifying = true;
        if (ov.BtnAppLockUnlock != null)
        {
            ov.BtnAppLockUnlock.IsEnabled = false;
        }

        try
        {
            ov.TxtAppLockError.Visibility = Visibility.Collapsed;
            ov.TxtAppLockError.Text = string.Empty;

            if (!(await Task.Run(() => _appLockService.VerifyPasscode(candidate))).Succeeded)
            {
                ov.TxtAppLockError.Text = "Incorrect passcode";
                ov.TxtAppLockError.Visibility = Visibility.Visible;
                pwdBox.Clear();
                pwdBox.Focus();
                return;
            }

            UnlockWorkspaceUi();
        }
        finally
        {
            // The hook runs before the flag is reset, so whoever observes it still sees the
            // in-progress state; the finally block resets the flag and re-enables the button on
            // every path.
            OnAfterAppLockVerifyHookForTests?.Invoke();
            _isAppLockVerifying = false;
            if (ov.BtnAppLockUnlock != null)
            {
                ov.BtnAppLockUnlock.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// A manual click always shows a failure banner, unlike the silent automatic prompt.
    /// </summary>
    internal void BtnAppLockWindowsHello_Click(object sender, RoutedEventArgs e)
    {
        _ = TryUnlockWithWindowsHelloUiAsync(showFailureBanner: true);
    }

    /// <summary>
    /// Brings a visible, non-minimized window to the foreground so the Hello dialog has an active
    /// owner, and returns IntPtr.Zero if activation or the handle lookup throws.
    /// </summary>
    internal IntPtr ResolveWindowsHelloOwnerHandle()
    {
        try
        {
            if (IsVisible && WindowState != WindowState.Minimized && !IsActive)
            {
                Activate();
            }

            return new WindowInteropHelper(this).Handle;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Sets both flags, so neither a passcode attempt nor a second Hello prompt can start, and
    /// disables all three inputs. On failure, the result's message is shown, with a default text
    /// when it is null, but only for manual attempts. The finally block always clears the flags and
    /// re-enables the inputs, so a reused overlay starts usable.
    /// </summary>
    private async Task TryUnlockWithWindowsHelloUiAsync(bool showFailureBanner)
    {
        if (_isAppLockVerifying || _appLockHelloPromptInFlight)
        {
            return;
        }

        var ov = _appLockOverlayControl;
        if (ov == null)
        {
            return;
        }

        _appLockHelloPromptInFlight = true;
        _isAppLockVerifying = true;

        if (ov.BtnAppLockWindowsHello != null)
        {
            ov.BtnAppLockWindowsHello.IsEnabled = false;
        }

        if (ov.BtnAppLockUnlock != null)
        {
            ov.BtnAppLockUnlock.IsEnabled = false;
        }

        ov.PwdAppLockPasscode.IsEnabled = false;

        try
        {
            ov.TxtAppLockError.Text = string.Empty;
            ov.TxtAppLockError.Visibility = Visibility.Collapsed;

            var result = await _appLockService.TryUnlockWithWindowsHelloAsync(ownerWindowHandle: ResolveWindowsHelloOwnerHandle());
            if (result == AppLockHelloResult.Verified)
            {
                UnlockWorkspaceUi();
                return;
            }

            if (showFailureBanner)
            {
                ov.TxtAppLockError.Text = "Windows Hello could not verify your identity.";
                ov.TxtAppLockError.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _appLockHelloPromptInFlight = false;
            _isAppLockVerifying = false;
            if (ov != null)
            {
                if (ov.BtnAppLockWindowsHello != null)
                {
                    ov.BtnAppLockWindowsHello.IsEnabled = true;
                }

                if (ov.BtnAppLockUnlock != null)
                {
                    ov.BtnAppLockUnlock.IsEnabled = true;
                }

                ov.PwdAppLockPasscode.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Sign-out from the lock screen takes two steps: the first click swaps the button for a
    /// confirm panel and puts focus on Cancel, not on the confirming action.
    /// </summary>
    internal void BtnAppLockSignOut_Click(object sender, RoutedEventArgs e)
    {
        var ov = _appLockOverlayControl;
        if (ov == null)
        {
            return;
        }

        ov.BtnAppLockSignOut.Visibility = Visibility.Collapsed;
        ov.PnlAppLockSignOutConfirm.Visibility = Visibility.Visible;
        ov.BtnAppLockCancelSignOut.Focus();
    }

    /// <summary>
    /// Restores the unconfirmed state and returns focus to the passcode box.
    /// </summary>
    internal void BtnAppLockCancelSignOut_Click(object sender, RoutedEventArgs e)
    {
        var ov = _appLockOverlayControl;
        if (ov == null)
        {
            return;
        }

        ov.PnlAppLockSignOutConfirm.Visibility = Visibility.Collapsed;
        ov.BtnAppLockSignOut.Visibility = Visibility.Visible;
        ov.PwdAppLockPasscode?.Focus();
    }

    /// <summary>
    /// Runs the shared sign-out routine through RunUiAsync, tagged with this handler's name.
    /// </summary>
    internal void BtnAppLockConfirmSignOut_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(ExecuteConfirmedSignOutAsync, nameof(BtnAppLockConfirmSignOut_Click));
    }

    /// <summary>
    /// The mode is reset even when the preferences overlay was never created, so the next open
    /// starts fresh.
    /// </summary>
    private void CloseAppLockInlineEditor()
    {
        _appLockEditorMode = AppLockEditorMode.None;
        if (_downloadSettingsOverlayControl is not { } ov)
        {
            return;
        }

        if (ov.PnlPrefPasscodeEditor != null)
        {
            ov.PnlPrefPasscodeEditor.Visibility = Visibility.Collapsed;
        }

        ClearPrefPasscodeEditorFields(ov);
    }

    /// <summary>
    /// Each box is cleared in its own try, so a failure on one does not leave the others filled.
    /// </summary>
    private static void ClearPrefPasscodeEditorFields(DownloadSettingsOverlayControl ov)
    {
        try
        {
            if (ov.PwdPrefCurrentPasscode != null)
            {
                ov.PwdPrefCurrentPasscode.Password = string.Empty;
            }
        }
        catch
        {
            // Ignore.
        }

        try
        {
            if (ov.PwdPrefNewPasscode != null)
            {
                ov.PwdPrefNewPasscode.Password = string.Empty;
            }
        }
        catch
        {
            // Ignore.
        }

        try
        {
            if (ov.PwdPrefConfirmPasscode != null)
            {
                ov.PwdPrefConfirmPasscode.Password = string.Empty;
            }
        }
        catch
        {
            // Ignore.
        }

        if (ov.TxtPrefPasscodeError != null)
        {
            ov.TxtPrefPasscodeError.Text = string.Empty;
            ov.TxtPrefPasscodeError.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does nothing during a verification, or when the overlay or its editor panel is missing.
    /// Picking the mode that is already open closes the editor, so the buttons toggle. The
    /// current-passcode row shows only for Change or Disable when a passcode exists, and the
    /// new-passcode rows show for Set or Change. For example, Disable with a passcode shows only
    /// the current row, labels the button Turn Off App Lock and focuses the current box.
    /// </summary>
    private void OpenAppLockInlineEditor(AppLockEditorMode mode)
    {
        if (_isAppLockVerifying || _downloadSettingsOverlayControl is not { PnlPrefPasscodeEditor: { } editor } ov)
        {
            return;
        }

        if (_appLockEditorMode == mode && editor.Visibility == Visibility.Visible)
        {
            CloseAppLockInlineEditor();
            return;
        }

        _appLockEditorMode = mode;
        ClearPrefPasscodeEditorFields(ov);

        var needCurrent = _appLockService.IsPasscodeConfigured
            && (mode == AppLockEditorMode.Change || mode == AppLockEditorMode.Disable);
        var needNew = mode == AppLockEditorMode.Set || mode == AppLockEditorMode.Change;

        ov.PnlPrefCurrentPasscodeRow.Visibility = needCurrent ? Visibility.Visible : Visibility.Collapsed;
        ov.PnlPrefNewPasscodeRows.Visibility = needNew ? Visibility.Visible : Visibility.Collapsed;
        ov.TxtPrefPasscodeEditorTitle.Text = mode switch
        {
            AppLockEditorMode.Set => "Create a local passcode (4+ characters)",
            AppLockEditorMode.Change => "Enter current passcode and choose a new one",
            AppLockEditorMode.Disable => "Confirm your current passcode to turn off App Lock",
            _ => string.Empty
        };

        if (ov.BtnPrefPasscodeSave.Content is TextBlock saveLabel)
        {
            saveLabel.Text = mode == AppLockEditorMode.Disable ? "Turn Off App Lock" : "Save Passcode";
        }

        editor.Visibility = Visibility.Visible;
        // Focus is queued at Input priority so the panel that was just made visible can take it.
        _ = Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (needCurrent)
                {
                    ov.PwdPrefCurrentPasscode?.Focus();
                }
                else if (needNew)
                {
                    ov.PwdPrefNewPasscode?.Focus();
                }
            }
            catch
            {
                // Focus is best effort.
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Needs the overlay with its status text. One settings snapshot feeds every toggle, so they
    /// all reflect the same read. The block-capture toggle is drawn even with no passcode; the
    /// other rows are hidden, and the method returns early after setting the Off status.
    /// </summary>
    internal void RefreshAppLockPreferencesUi()
    {
        if (_downloadSettingsOverlayControl is not { TxtPrefAppLockStatus: not null } ov)
        {
            return;
        }

        var snapshot = _appLockService.GetPreferencesSnapshot();
        var configured = _appLockService.IsPasscodeConfigured;

        ov.BtnPrefAppLockSet.Visibility = configured ? Visibility.Collapsed : Visibility.Visible;
        ov.BtnPrefAppLockNow.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
        ov.BtnPrefAppLockChange.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
        ov.BtnPrefAppLockDisable.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
        ov.PnlPrefAppLockHelloRow.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
        ov.PnlPrefAppLockAutoLockRow.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
        ov.PnlPrefAppLockWinLockRow.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
        ov.PnlPrefAppLockMaskToastRow.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;

        var accentOn = ThemePalette.CreateBrush("Evtarel.Accent.BlueButton");
        var accentOff = ThemePalette.CreateBrush("Evtarel.Surface.MutedPill");
        var border = ThemePalette.CreateBrush("Evtarel.Border.Strong");
        ApplyTelegramToggleSwitchUi(
            ov.ChkPrefBlockCaptureBox,
            ov.KnobPrefBlockCapture,
            ov.ChkPrefBlockCaptureTick,
            snapshot.BlockScreenCapture,
            accentOn,
            accentOff,
            border);

        if (!configured)
        {
            ov.TxtPrefAppLockStatus.Text = "Off — protect chats when you step away";
            SyncHamburgerLockMenuItemUi();
            return;
        }

        // Five or less minutes? No: zero or less reads manual lock, exactly 60 reads 1h, and
        // anything else is shown in minutes. For example, 15 with Hello enabled gives On ·
        // auto-lock 15m · Windows Hello ready. The hint follows the setting only, not whether this
        // PC supports Hello.
        var lockTiming = snapshot.AutoLockMinutes switch
        {
            <= 0 => "manual lock",
            60 => "auto-lock 1h",
            _ => $"auto-lock {snapshot.AutoLockMinutes}m"
        };
        var helloHint = snapshot.UseWindowsHello ? " · Windows Hello ready" : string.Empty;
        ov.TxtPrefAppLockStatus.Text = $"On · {lockTiming}{helloHint}";

        ApplyTelegramToggleSwitchUi(
            ov.ChkPrefAppLockHelloBox,
            ov.KnobPrefAppLockHello,
            ov.ChkPrefAppLockHelloTick,
            snapshot.UseWindowsHello,
            accentOn,
            accentOff,
            border);
        ApplyTelegramToggleSwitchUi(
            ov.ChkPrefAppLockWinLockBox,
            ov.KnobPrefAppLockWinLock,
            ov.ChkPrefAppLockWinLockTick,
            snapshot.LockOnWorkstationLock,
            accentOn,
            accentOff,
            border);
        ApplyTelegramToggleSwitchUi(
            ov.ChkPrefAppLockMaskToastBox,
            ov.KnobPrefAppLockMaskToast,
            ov.ChkPrefAppLockMaskToastTick,
            snapshot.HideNotificationPreview,
            accentOn,
            accentOff,
            border);

        // Each auto-lock button carries its minutes in Tag. The button whose parsed Tag equals the
        // saved value gets the blue style and the rest get the plain pill; a Tag that fails to
        // parse is never selected. If either style resource is missing, the loop is skipped.
        if (TryFindResource("BluePillButtonStyle") is Style blueStyle
            && TryFindResource("PillButtonStyle") is Style pillStyle)
        {
            foreach (var btn in new[]
                     {
                         ov.BtnPrefAutoLock0,
                         ov.BtnPrefAutoLock1,
                         ov.BtnPrefAutoLock5,
                         ov.BtnPrefAutoLock15,
                         ov.BtnPrefAutoLock30,
                         ov.BtnPrefAutoLock60
                     })
            {
                if (btn == null)
                {
                    continue;
                }

                var isSelected = int.TryParse(btn.Tag?.ToString(), out var minutes)
                    && minutes == snapshot.AutoLockMinutes;
                btn.Style = isSelected ? blueStyle : pillStyle;
            }
        }

        SyncHamburgerLockMenuItemUi();
        // Not awaited, so the subtitle may update after this method returns.
        _ = UpdatePrefWindowsHelloAvailabilityLabelAsync(ov);
    }

    /// <summary>
    /// Shares _windowsHelloAvailableCache with the lock overlay and probes only when it is empty.
    /// The == true check treats a null cache as unavailable.
    /// </summary>
    private async Task UpdatePrefWindowsHelloAvailabilityLabelAsync(DownloadSettingsOverlayControl ov)
    {
        if (!_windowsHelloAvailableCache.HasValue)
        {
            var available = await _appLockService.IsWindowsHelloAvailableAsync();
            _windowsHelloAvailableCache = available;
        }

        if (ov.TxtPrefAppLockHelloSubtitle != null)
        {
            ov.TxtPrefAppLockHelloSubtitle.Text = _windowsHelloAvailableCache == true
                ? "Use Windows fingerprint, face recognition, or PIN"
                : "Windows Hello is not set up on this PC (passcode will still work)";
        }
    }

    internal void BtnPrefAppLockSet_Click(object sender, RoutedEventArgs e)
    {
        OpenAppLockInlineEditor(AppLockEditorMode.Set);
    }

    /// <summary>
    /// Ignored while verifying. The editor and Preferences are closed first, so neither stays open
    /// under the lock overlay.
    /// </summary>
    internal void BtnPrefAppLockNow_Click(object sender, RoutedEventArgs e)
    {
        if (_isAppLockVerifying)
        {
            return;
        }

        CloseAppLockInlineEditor();
        CloseDownloadSettingsModal(false);
        LockWorkspaceNow();
    }

    internal void BtnPrefAppLockChange_Click(object sender, RoutedEventArgs e)
    {
        OpenAppLockInlineEditor(AppLockEditorMode.Change);
    }

    internal void BtnPrefAppLockDisable_Click(object sender, RoutedEventArgs e)
    {
        OpenAppLockInlineEditor(AppLockEditorMode.Disable);
    }

    internal void BtnPrefPasscodeCancel_Click(object sender, RoutedEventArgs e)
    {
        CloseAppLockInlineEditor();
    }

    /// <summary>
    /// Same async void pattern as the unlock handler: Enter in the editor saves, and exceptions go
    /// to TraceSwallowed.
    /// </summary>
    internal async void PrefPasscodeEditor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        try
        {
            await SaveAppLockInlineEditorAsync();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed(
                "MainWindow.AppLock",
                nameof(PrefPasscodeEditor_KeyDown),
                ex);
        }
    }

    internal async void BtnPrefPasscodeSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await SaveAppLockInlineEditorAsync();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed(
                "MainWindow.AppLock",
                nameof(BtnPrefPasscodeSave_Click),
                ex);
        }
    }

    /// <summary>
    /// Optional callback, run in the finally block of each passcode attempt.
    /// </summary>
    internal Action? OnAfterAppLockVerifyHookForTests { get; set; }

    /// <summary>
    /// Receives each PiP-blocked message before it is shown.
    /// </summary>
    internal Action<string>? OnVideoPipBlockedForTests { get; set; }

    /// <summary>
    /// Returns the error text only while it is visible; otherwise it returns an empty string.
    /// </summary>
    internal string? AppLockVisibleErrorTextForTests =>
        _appLockOverlayControl?.TxtAppLockError?.Visibility == Visibility.Visible
            ? _appLockOverlayControl.TxtAppLockError.Text
            : string.Empty;

    internal bool HasAuthenticatedSessionForPip() =>
        _session?.Auth.HasAnyToken == true;

    /// <summary>
    /// Returns 0 when there is no session.
    /// </summary>
    internal int CurrentSessionGenerationForPip() => _session?.SessionGeneration ?? 0;

    /// <summary>
    /// Takes the auth state and session generation captured when playback started. Playback is
    /// refused while closing, while locked, and while the login overlay is up. It is allowed when
    /// no session exists. A changed generation refuses it: captured 3 with the session now at 4
    /// returns false. Having had auth at start and lacking it now also refuses it.
    /// </summary>
    internal bool CanPresentVideoPip(bool hadAuthAtStart, int startSessionGen)
    {
        if (_allowClose)
        {
            return false;
        }

        if (IsAppLockOverlayOpen || IsLoginOverlayOpen || _appLockService?.IsLocked == true)
        {
            return false;
        }

        if (_session == null)
        {
            return true;
        }

        if (_session.SessionGeneration != startSessionGen)
        {
            return false;
        }

        if (hadAuthAtStart && !_session.Auth.HasAnyToken)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Does nothing while closing or during dispatcher shutdown. The message is chosen in order:
    /// locked, then signing in or no token, else a session mismatch. It appears inline on the lock
    /// or login overlay when that overlay is open; otherwise, including locked with no overlay
    /// shown, it falls back to a chat toast.
    /// </summary>
    internal void NotifyVideoPipBlocked()
    {
        if (_allowClose || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        var isLocked = IsAppLockOverlayOpen || _appLockService?.IsLocked == true;
        var message = isLocked
            ? "Unlock to play video"
            : IsLoginOverlayOpen || _session?.Auth.HasAnyToken != true
                ? "Sign in to play video"
                : "Video playback canceled for previous session";

        OnVideoPipBlockedForTests?.Invoke(message);

        if (isLocked)
        {
            if (IsAppLockOverlayOpen && _appLockOverlayControl?.TxtAppLockError is { } appLockError)
            {
                appLockError.Text = message;
                appLockError.Visibility = Visibility.Visible;
                return;
            }
        }
        else if (IsLoginOverlayOpen && _loginOverlayControl?.TxtLoginError is { } loginError)
        {
            loginError.Text = message;
            loginError.Visibility = Visibility.Visible;
            return;
        }

        ShowChatToast(message, false);
    }

    /// <summary>
    /// Opens the inline editor in the given mode through the same path as the preference buttons.
    /// </summary>
    internal void OpenAppLockInlineEditorForTests(AppLockEditorMode mode)
    {
        OpenAppLockInlineEditor(mode);
    }
}
