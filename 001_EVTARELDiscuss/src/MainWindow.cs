/*
 * Runs the main window's sign-in sync, the hamburger menu, theme and scale changes, and the call
 * banner and label helpers. HandleExternalAuthChangedAsync works through a gate, one run at a
 * time. It reads the shared session file and the stored credentials, and then either tears the
 * session down, reconnects realtime for the same account, or resets the workspace for a new
 * account. The menu's named parts are cached once by a tree walk, and SyncHamburgerMenuThemeUi
 * repaints them from ThemeManager, the cached start-with-Windows flag and the notification focus
 * state. Theme and scale events from other threads are sent back to the dispatcher before any UI
 * is touched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Reconciles this window with a sign-in or sign-out made elsewhere. The signed-out branch
    /// returns after a full teardown, unless the shared session still claims a live token.
    /// Otherwise control falls through to the identity comparison below, which decides between
    /// doing nothing, reconnecting realtime or resetting for a new account.
    /// </summary>
    public async Task HandleExternalAuthChangedAsync(bool signedIn)
    {
        // The gate lets only one sync run at a time, so two quick notifications cannot interleave
        // a logout with a reset; the finally block always releases it.
        await _externalAuthSyncGate.WaitAsync();
        try
        {
            // Bail out cleanly once shutdown has started.
            if (_allowClose)
            {
                return;
            }

            // Advance the suite generation watermark only.
            var webViewState = DiscussAuthService.ReadSuiteAuthState();
            // The watermark only moves forward; an older or equal generation leaves it as it is.
            if (webViewState != null && webViewState.Generation > _lastHandledSuiteAuthGen)
            {
                _lastHandledSuiteAuthGen = webViewState.Generation;
            }

            if (!signedIn)
            {
                // Shared session file is authoritative for signed-out.
                var suiteSession = SuiteSessionVault.Read();
                // A missing session file counts as signed out, so a deleted file has the same
                // effect as an explicit sign-out.
                var sessionSaysSignedOut = suiteSession == null || !suiteSession.SignedIn;
                var sessionStillHasToken = suiteSession != null && suiteSession.SignedIn && suiteSession.HasAnyToken;

                // When the shared file still says signed in, the local credentials are reloaded
                // first, so a token written by a companion app can keep this session alive instead
                // of it being torn down.
                if (!sessionSaysSignedOut)
                {
                    _session.Auth.ReloadFromDisk();
                }

                if (sessionSaysSignedOut || !_session.Auth.HasAnyToken)
                {
                    // Already signed out with the login overlay showing.
                    if (!_session.Auth.HasAnyToken && !_session.IsReauthPaused && IsLoginOverlayOpen && !sessionStillHasToken)
                    {
                        return;
                    }

                    // Each teardown step below has its own try, so a failure in one (for example
                    // ending a call that is already gone) does not stop the later steps or the
                    // logout.
                    try
                    {
                        await _session.Calls.EndActiveCallAsync("hangup");
                    }
                    catch
                    {
                    }

                    // Stop background audio and close video PiP before Logout().
                    try { _voicePlayerService.Stop(); } catch { /* best effort */ }
                    try { VideoPipWindow.CloseActivePip(); } catch { /* best effort */ }
                    CloseAllPopOutChatWindows();
                    try
                    {
                        _activeMediaOverlay?.ReleaseAndClose();
                        _activeMediaOverlay = null;
                    }
                    catch
                    {
                    }

                    try
                    {
                        DiscussNotificationService.DismissAllToasts();
                    }
                    catch
                    {
                    }

                    // The stale context-menu target is dropped before Logout so no later menu
                    // action runs against a dialog from the old session.
                    _contextMenuDialogItem = null;
                    _session.Logout(false, false, false);
                    ResetUiForUnauthenticatedState();

                    return;
                }
            }

            // Re-read the stored credentials and reconcile them with the prior identity.
            var priorSignedIn = _session.Auth.HasAnyToken;
            var priorServerUrl = _session.Auth.ServerUrl;
            var priorUsername = _session.Auth.Username;
            var priorToken = _session.Auth.EffectiveToken;
            var priorReauthPaused = _session.IsReauthPaused;

            _session.Auth.ReloadFromDisk();

            if (!_session.Auth.HasAnyToken)
            {
                // With no token after the reload, the window logs out if it was signed in, was
                // paused for reauth, or is not already showing the login overlay; an idle login
                // screen is left untouched.
                if (priorSignedIn || priorReauthPaused || !IsLoginOverlayOpen)
                {
                    try { await _session.Calls.EndActiveCallAsync("hangup"); } catch { }
                    _contextMenuDialogItem = null;
                    _session.Logout(false, false, false);
                    ResetUiForUnauthenticatedState();
                }
                return;
            }

            // Same account means the same username and server URL, compared without regard to
            // case, and the session not paused for reauth. In that case only the realtime link may
            // need attention; the workspace stays as it is.
            if (priorSignedIn && !priorReauthPaused &&
                string.Equals(priorUsername, _session.Auth.Username, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(priorServerUrl, _session.Auth.ServerUrl, StringComparison.OrdinalIgnoreCase))
            {
                // A rotated token is detected by exact ordinal comparison, so a token that changes
                // only in case still counts as rotated.
                var tokenRotated = !string.Equals(priorToken, _session.Auth.EffectiveToken, StringComparison.Ordinal);
                // Do not redundantly reconnect when the realtime connection is
                // still open on the same token.
                if (tokenRotated || !_session.IsRealtimeConnected)
                {
                    _session.ForceReconnectRealtime(tokenRotated ? "suite_token_rotated" : "suite_auth_sync_disconnected");
                    if (tokenRotated)
                    {
                        // Thumbnails that failed under the old token are retried only after a
                        // rotation, since a plain reconnect leaves the credentials they used
                        // unchanged.
                        _session.RetryFailedThumbnailsInActiveThread();
                    }
                }
                return;
            }

            // From here on the account differs from before (or this is a first sign-in or a resume
            // from reauth), so any call from the previous identity is ended before the workspace
            // is rebuilt.
            try { await _session.Calls.EndActiveCallAsync("hangup"); } catch { }

            // The storage key is built from the newly loaded server and username, so the reset
            // below scopes local storage to the incoming account rather than the previous one.
            var scopedStorageKey = DiscussAuthService.BuildTranslateAccountKey(_session.Auth.ServerUrl, _session.Auth.Username);
            DiscussSentinelService.Shared.ClearSessionCredentials(reloadAfterDisk: true);
            ResetWorkspaceUiOnAuthTransition(clearVoiceAndComposer: true, scopedStorageKey);
            ClearPasswordInputs();
            if (_loginOverlayControl?.BtnCancelReauthOverlay != null)
            {
                _loginOverlayControl.BtnCancelReauthOverlay.Visibility = Visibility.Collapsed;
            }
            UpdateAuthUiState();
            // ResetAfterSignInAsync runs before the project combo and header are synced, because
            // those two read the session state it rebuilds.
            await _session.ResetAfterSignInAsync();
            SyncSelectedProjectCombo();
            UpdateHeaderFromSession();
            _session.Auth.TriggerRefreshBootstrapIfNeeded();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("AuthAndMenu", nameof(HandleExternalAuthChangedAsync), ex);
            ShowChatToast($"Could not sync sign-in state: {ex.Message}", true);
        }
        finally
        {
            _externalAuthSyncGate.Release();
        }
    }

    /// <summary>
    /// Lets tests read the cached scale label without opening the menu.
    /// </summary>
    internal TextBlock TxtMenuScaleLabelForTests => _txtMenuScaleLabel;

    /// <summary>
    /// Attaches the menu template to the button once and caches its named parts. The populated flag
    /// is set even when the button has no menu, so the walk runs at most once per window.
    /// </summary>
    internal void EnsureHamburgerMenuPopulated()
    {
        if (_hamburgerMenuPopulated || BtnHamburgerMenu == null)
        {
            return;
        }

        // The ReferenceEquals check stops the template from being attached again when it is
        // already the button's menu.
        if (TryFindResource("HamburgerContextMenu") is ContextMenu menu && !ReferenceEquals(BtnHamburgerMenu.ContextMenu, menu))
        {
            menu.PlacementTarget = BtnHamburgerMenu;
            BtnHamburgerMenu.ContextMenu = menu;
        }

        if (BtnHamburgerMenu.ContextMenu != null)
        {
            foreach (var item in BtnHamburgerMenu.ContextMenu.Items)
            {
                CacheNamedHamburgerElements(item);
            }
        }

        _hamburgerMenuPopulated = true;
    }

    /// <summary>
    /// Walks the menu's content recursively and stores the named elements that
    /// SyncHamburgerMenuThemeUi later updates. Each field is filled by an `as` cast, so an element
    /// of the wrong type leaves the field null. If a name appears twice, the last element visited
    /// wins.
    /// </summary>
    private void CacheNamedHamburgerElements(object? node)
    {
        if (node is not DependencyObject dependencyObject)
        {
            return;
        }

        if (dependencyObject is FrameworkElement element && !string.IsNullOrEmpty(element.Name))
        {
            switch (element.Name)
            {
                case "PathHamburgerNightIcon":
                    _pathHamburgerNightIcon = element as System.Windows.Shapes.Path;
                    break;
                case "NightMenuSwitchTrack":
                    _nightMenuSwitchTrack = element as Border;
                    break;
                case "NightMenuSwitchThumb":
                    _nightMenuSwitchThumb = element as Border;
                    break;
                case "ChkHamburgerSystem":
                    _chkHamburgerSystem = element as Viewbox;
                    break;
                case "AutoStartMenuSwitchTrack":
                    _autoStartMenuSwitchTrack = element as Border;
                    break;
                case "AutoStartMenuSwitchThumb":
                    _autoStartMenuSwitchThumb = element as Border;
                    break;
                case "WeeklyProgressMenuSwitchTrack":
                    _weeklyProgressMenuSwitchTrack = element as Border;
                    break;
                case "WeeklyProgressMenuSwitchThumb":
                    _weeklyProgressMenuSwitchThumb = element as Border;
                    break;
                case "TxtMenuScaleLabel":
                    _txtMenuScaleLabel = element as TextBlock;
                    break;
                case "BtnMenuScaleDown":
                    _btnMenuScaleDown = element as Button;
                    break;
                case "BtnMenuScaleUp":
                    _btnMenuScaleUp = element as Button;
                    break;
                case "ChkHamburgerCompactRail":
                    _chkHamburgerCompactRail = element as Viewbox;
                    break;
                case "TxtHamburgerFocusStatus":
                    _txtHamburgerFocusStatus = element as TextBlock;
                    break;
                case "PathHamburgerFocusIcon":
                    _pathHamburgerFocusIcon = element as System.Windows.Shapes.Path;
                    break;
                case "CtxHamburgerFocusOff":
                    _ctxHamburgerFocusOff = element as MenuItem;
                    break;
                case "CtxHamburgerLockApp":
                    _ctxHamburgerLockApp = element as MenuItem;
                    break;
            }
        }

        // A MenuItem's Icon, Header and Items are visited directly, and the method then returns
        // without asking LogicalTreeHelper, so each menu child is visited exactly once.
        if (dependencyObject is MenuItem menuItem)
        {
            CacheNamedHamburgerElements(menuItem.Icon);
            CacheNamedHamburgerElements(menuItem.Header);
            foreach (var child in menuItem.Items)
            {
                CacheNamedHamburgerElements(child);
            }

            return;
        }

        // Anything that is not a MenuItem (panels, borders, viewboxes inside headers) is searched
        // through its logical children.
        foreach (var child in LogicalTreeHelper.GetChildren(dependencyObject))
        {
            CacheNamedHamburgerElements(child);
        }
    }

    /// <summary>
    /// Opens the menu below the button, 6 units down. It is ignored while the app-lock or login
    /// overlay is open, or when the button has no menu.
    /// </summary>
    private void BtnHamburgerMenu_Click(object sender, RoutedEventArgs e)
    {
        if (IsAppLockOverlayOpen || IsLoginOverlayOpen || BtnHamburgerMenu?.ContextMenu is not { } menu)
        {
            return;
        }

        EnsureHamburgerMenuPopulated();

        // The switches are synced before IsOpen is set, so the menu never shows stale states for a
        // frame.
        SyncHamburgerMenuThemeUi();

        menu.PlacementTarget = BtnHamburgerMenu;
        menu.Placement = PlacementMode.Bottom;
        menu.VerticalOffset = 6;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Handles the opening of the placeholder menu. If it opens with no items the first time, it is
    /// closed and the populated menu is opened in its place with the same placement.
    /// </summary>
    internal void HamburgerContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // On the first open of an empty menu, swap in the populated context menu.
        bool firstOpen = ReferenceEquals(sender, HamburgerContextMenu)
            && ((CollectionView)HamburgerContextMenu.Items).Count == 0;
        EnsureHamburgerMenuPopulated();
        SyncHamburgerMenuThemeUi();
        if (firstOpen && BtnHamburgerMenu?.ContextMenu is ContextMenu menu0
            && !ReferenceEquals(menu0, HamburgerContextMenu))
        {
            HamburgerContextMenu.IsOpen = false;
            menu0.PlacementTarget = BtnHamburgerMenu;
            menu0.Placement = PlacementMode.Bottom;
            menu0.VerticalOffset = 6;
            menu0.IsOpen = true;
        }
    }

    internal void HamburgerCtxNightToggle_Click(object sender, RoutedEventArgs e) =>
        ThemeManager.ToggleLightNight(GetRevealOriginForElement(BtnHamburgerMenu));

    internal void HamburgerCtxFollowSystem_Click(object sender, RoutedEventArgs e) =>
        ThemeManager.SetMode(DiscussThemeMode.System, GetRevealOriginForElement(BtnHamburgerMenu));

    internal void HamburgerCtxWeeklyProgress_Click(object sender, RoutedEventArgs e) =>
        ToggleWeeklyProgressDrawerFromUi();

    internal void HamburgerCtxDownloadSettings_Click(object sender, RoutedEventArgs e) =>
        OpenDownloadSettingsModal();

    /// <summary>
    /// This is an async void event handler, so every failure is caught here: it is logged and shown
    /// as an error toast instead of reaching the dispatcher.
    /// </summary>
    internal async void HamburgerCtxTelegramImport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await OpenTelegramSessionModalAsync();
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("AuthAndMenu", nameof(HamburgerCtxTelegramImport_Click), ex);
            ShowChatToast($"Could not open Telegram sync: {ex.Message}", true);
        }
    }

    internal async void HamburgerCtxUpdates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passing true asks for a check started by the user, as opposed to a background one.
            await _updateService.CheckForUpdatesAsync(true);
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("AuthAndMenu", nameof(HamburgerCtxUpdates_Click), ex);
            ShowChatToast($"Update check failed: {ex.Message}", true);
        }
    }

    internal async void HamburgerCtxMarkAllRead_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _session.MarkAllDiscussionsReadAsync();
            // The success toast appears only after the awaited call completes without throwing.
            ShowChatToast("All discussions marked as read");
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("AuthAndMenu", nameof(HamburgerCtxMarkAllRead_Click), ex);
            ShowChatToast($"Could not mark discussions read: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Flips start-with-Windows based on the cached value, or on a fresh query when no value is
    /// cached. The cache is updated only after the write succeeds.
    /// </summary>
    internal void HamburgerCtxAutoStart_Click(object sender, RoutedEventArgs e)
    {
        var current = _cachedAutoStartEnabled ?? DiscussNotificationService.IsAutoStartEnabled();
        var next = !current;
        if (!DiscussNotificationService.SetAutoStartEnabled(next))
        {
            // Write failed — drop the cache and resync the switch so the UI
            // never shows a state that was not actually stored.
            _cachedAutoStartEnabled = null;
            ShowChatToast("Could not update Windows startup setting.", true);
            SyncHamburgerMenuThemeUi();
            return;
        }
        _cachedAutoStartEnabled = next;
        SyncHamburgerMenuThemeUi();
        ShowChatToast(next
            ? "EVTAREL Discuss will start automatically when Windows starts"
            : "Start with Windows disabled");
    }

    /// <summary>
    /// Keeps the cache in step with changes reported by the notification service. A change raised
    /// off the UI thread is queued to the dispatcher, because the switch borders may only be
    /// touched on their owning thread.
    /// </summary>
    private void OnAutoStartChanged(object? sender, bool isEnabled)
    {
        // Update the cache to the event's value and resync the hamburger switch.
        _cachedAutoStartEnabled = isEnabled;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(SyncHamburgerMenuThemeUi));
            return;
        }
        SyncHamburgerMenuThemeUi();
    }

    internal void BtnLoginThemeToggle_Click(object sender, RoutedEventArgs e) =>
        ThemeManager.ToggleLightNight(GetRevealOriginForElement(_loginOverlayControl?.BtnLoginThemeToggle));

    /// <summary>
    /// Returns the element's centre in MainChromeContainer coordinates, used as the origin of the
    /// theme reveal. For example, a 40×24 button gives the local point (20, 12), which is then
    /// translated. A null result is passed on to ThemeManager as is.
    /// </summary>
    private Point? GetRevealOriginForElement(UIElement? element)
    {
        // TranslatePoint against an invisible element or ancestor can throw rather than
        // returning a meaningful transform, so hidden elements get no reveal origin.
        if (element == null || !element.IsVisible || MainChromeContainer == null || !MainChromeContainer.IsVisible)
        {
            return null;
        }

        try
        {
            var size = element.RenderSize;
            var centerPoint = new Point(size.Width * 0.5, size.Height * 0.5);
            return element.TranslatePoint(centerPoint, MainChromeContainer);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Marking the click handled keeps it from bubbling to the menu item, so the menu stays open
    /// while the user steps the size.
    /// </summary>
    internal void BtnMenuScaleDown_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        StepScaleFromUi(-1);
    }

    internal void BtnMenuScaleUp_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        StepScaleFromUi(1);
    }

    /// <summary>
    /// Moves the interface scale by deltaSteps. While the settings modal is open, only the modal's
    /// draft changes, in steps of 5 percent; for example, a draft of 100 with deltaSteps -1 becomes
    /// 95 after clamping. Otherwise ThemeManager does the step and the menu is repaint.
    /// </summary>
    private void StepScaleFromUi(int deltaSteps, bool showToast = false)
    {
        if (IsDownloadSettingsOverlayOpen)
        {
            // Modal draft: nudge the draft value directly rather than going through
            // ThemeManager; the draft is only previewed here.
            var nextDraft = DiscussAuthService.ClampUiScalePercent(
                _prefUiScalePercentDraft + deltaSteps * 5);
            // When clamping leaves the draft unchanged at a limit, the preview is not reapplied.
            if (nextDraft != _prefUiScalePercentDraft)
            {
                _prefUiScalePercentDraft = nextDraft;
                ApplyDraftAppearancePreview();
            }
            return;
        }

        var beforePercent = ThemeManager.CurrentScalePercent;
        var afterPercent = ThemeManager.StepScalePercent(deltaSteps);
        SyncHamburgerMenuThemeUi();
        // Comparing the value before and after the step tells a real change apart from one that
        // hit a limit. In the limit case the toast names the maximum for a step up and the minimum
        // for a step down.
        if (showToast && afterPercent != beforePercent)
        {
            ShowChatToast($"Font & interface size: {afterPercent}%");
        }
        else if (showToast && afterPercent == beforePercent)
        {
            ShowChatToast($"Font & interface size: {afterPercent}% ({(deltaSteps > 0 ? "maximum" : "minimum")})");
        }
    }

    // Sets an absolute, clamped scale target instead of stepping.
    private void SetExactScaleFromUi(int targetPercent, bool showToast = false)
    {
        var clamped = DiscussAuthService.ClampUiScalePercent(targetPercent);
        // With the modal open, the clamped target only becomes the draft, so nothing is applied to
        // ThemeManager until the modal does so itself.
        if (IsDownloadSettingsOverlayOpen)
        {
            _prefUiScalePercentDraft = clamped;
            ApplyDraftAppearancePreview();
            return;
        }

        ThemeManager.SetScalePercent(clamped);
        SyncHamburgerMenuThemeUi();
        if (showToast)
        {
            ShowChatToast($"Font & interface size: {clamped}%");
        }
    }

    /// <summary>
    /// Theme events may come from another thread. BeginInvoke queues the chrome and UI refresh on
    /// the dispatcher without waiting, so the caller is not blocked.
    /// </summary>
    private void OnAppThemeChanged(object? sender, bool isDark)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateWindowChromeState();
                SyncThemeDependentUi();
            }));
            return;
        }

        UpdateWindowChromeState();
        SyncThemeDependentUi();
    }

    /// <summary>
    /// Scale events are sent to the dispatcher the same way as theme events before the window
    /// metrics are reapplied.
    /// </summary>
    private void OnAppScaleChanged(object? sender, double scaleFactor)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ApplyWindowScaleMetrics));
            return;
        }

        ApplyWindowScaleMetrics();
    }

    /// <summary>
    /// Repaints every cached menu part from current state. It does nothing until the menu has been
    /// populated, because before that every field is null. Each switch follows the same rule: when
    /// on, the track gets the accent brush and the thumb sits on the right.
    /// </summary>
    private void SyncHamburgerMenuThemeUi()
    {
        if (!_hamburgerMenuPopulated)
        {
            return;
        }

        var isDark = ThemeManager.IsDark;
        if (_pathHamburgerNightIcon != null && TryFindResource(isDark ? "GeoSun" : "GeoMoon") is Geometry icon)
        {
            _pathHamburgerNightIcon.Data = icon;
        }

        if (_nightMenuSwitchTrack != null)
        {
            // SetResourceReference, rather than a fixed brush, lets the track follow later palette
            // changes without another sync.
            _nightMenuSwitchTrack.SetResourceReference(Border.BackgroundProperty, isDark ? "Evtarel.Accent.BlueButton" : "Evtarel.Surface.MutedPill");
        }

        if (_nightMenuSwitchThumb != null)
        {
            _nightMenuSwitchThumb.HorizontalAlignment = isDark ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        if (_chkHamburgerSystem != null)
        {
            _chkHamburgerSystem.Visibility = ThemeManager.CurrentMode == DiscussThemeMode.System ? Visibility.Visible : Visibility.Collapsed;
        }

        // The assignment inside `??` fills the cache from the service on first use, so later syncs
        // don't query start-with-Windows again until the cache is cleared.
        var launchOnWindowsStartup = _cachedAutoStartEnabled
            ?? (_cachedAutoStartEnabled = DiscussNotificationService.IsAutoStartEnabled()).Value;
        if (_autoStartMenuSwitchTrack != null)
        {
            _autoStartMenuSwitchTrack.SetResourceReference(Border.BackgroundProperty,
                launchOnWindowsStartup ? "Evtarel.Accent.BlueButton" : "Evtarel.Surface.MutedPill");
        }
        if (_autoStartMenuSwitchThumb != null)
        {
            _autoStartMenuSwitchThumb.HorizontalAlignment = launchOnWindowsStartup
                ? HorizontalAlignment.Right
                : HorizontalAlignment.Left;
        }

        var weeklyOpen = IsWeeklyProgressDrawerOpen;
        if (_weeklyProgressMenuSwitchTrack != null)
        {
            _weeklyProgressMenuSwitchTrack.SetResourceReference(Border.BackgroundProperty, weeklyOpen ? "Evtarel.Accent.BlueButton" : "Evtarel.Surface.MutedPill");
        }

        if (_weeklyProgressMenuSwitchThumb != null)
        {
            _weeklyProgressMenuSwitchThumb.HorizontalAlignment = weeklyOpen ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        var scalePercent = ThemeManager.CurrentScalePercent;
        if (_txtMenuScaleLabel != null)
        {
            _txtMenuScaleLabel.Text = $"{scalePercent}%";
        }

        if (_btnMenuScaleDown != null)
        {
            // The size buttons are enabled only strictly inside 85 and 150, so at exactly 85 the
            // down button is disabled and at exactly 150 the up button is.
            _btnMenuScaleDown.IsEnabled = scalePercent > 85;
        }

        if (_btnMenuScaleUp != null)
        {
            _btnMenuScaleUp.IsEnabled = scalePercent < 150;
        }

        if (_chkHamburgerCompactRail != null)
        {
            _chkHamburgerCompactRail.Visibility = IsCompactSidebarRail ? Visibility.Visible : Visibility.Collapsed;
        }

        var focusOn = _notifications.IsFocusModeActive;
        if (_txtHamburgerFocusStatus != null)
        {
            // The badge text is worked out from the focus end time and the current UTC
            // milliseconds, so it only changes when the menu is synced again.
            _txtHamburgerFocusStatus.Text = focusOn
                ? DiscussNotificationService.FormatFocusModeBadgeText(
                    _notifications.FocusModeUntilUtcMs,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                : string.Empty;
        }

        if (_pathHamburgerFocusIcon != null)
        {
            _pathHamburgerFocusIcon.Stroke = ThemePalette.CreateBrush(focusOn ? "Evtarel.Soft.AmberFg" : "Evtarel.Text.Secondary");
        }

        if (_ctxHamburgerFocusOff != null)
        {
            _ctxHamburgerFocusOff.Visibility = focusOn ? Visibility.Visible : Visibility.Collapsed;
        }

        SyncHamburgerLockMenuItemUi();
    }

    /// <summary>
    /// Reapplies theme-dependent visuals across the window: the login overlay icon and tooltip, the
    /// menu, the status and update indicators, the session bindings, and every item collection that
    /// holds theme brushes.
    /// </summary>
    private void SyncThemeDependentUi()
    {
        var isDark = ThemeManager.IsDark;
        if (_loginOverlayControl != null)
        {
            if (_loginOverlayControl.PathLoginThemeIcon != null && TryFindResource(isDark ? "GeoSun" : "GeoMoon") is Geometry icon)
            {
                _loginOverlayControl.PathLoginThemeIcon.Data = icon;
            }

            if (_loginOverlayControl.BtnLoginThemeToggle != null)
            {
                _loginOverlayControl.BtnLoginThemeToggle.ToolTip = isDark
                    ? "Switch to Light Mode (Ctrl+Shift+N)"
                    : "Switch to Night Mode (Ctrl+Shift+N)";
            }
        }

        SyncHamburgerMenuThemeUi();
        UpdateStatusIndicator(_lastConnectionStatusText);
        RefreshTodosThemeAndBadgeUi();
        // Repaint the last update status against the new theme.
        if (_lastUpdateStatusEvent != null)
        {
            // The stored last update event is replayed so the update indicator is repainted in the
            // new palette without a new check.
            OnUpdateStateChanged(_lastUpdateStatusEvent);
        }
        if (_session != null)
        {
            _session.RefreshThemeBindings();
            UpdateHeaderStatusOnly();
            var dialog = _session.SelectedDialog;
            if (dialog != null)
            {
                SyncChatInfoMuteUi(_session.IsThreadMuted(dialog.ThreadId));
            }
        }

        // The item view models are told about the change one by one, because each one holds
        // brushes that it recreates on demand.
        foreach (var option in _filteredGroupPickerMembers)
        {
            option.NotifyThemeChanged();
        }

        foreach (var match in _threadSearchMatches)
        {
            match.NotifyThemeChanged();
        }

        foreach (var item in _globalSearchResults)
        {
            item.NotifyThemeChanged();
        }

        foreach (var voice in _chatInfoVoices)
        {
            voice.NotifyThemeChanged();
        }

        foreach (var preset in _appearancePresetOptions)
        {
            preset.NotifyThemeChanged();
        }

        foreach (var swatch in _customTintSwatches)
        {
            swatch.NotifyThemeChanged();
        }

        foreach (var pill in _prefTranslateTargetOptions)
        {
            pill.NotifyThemeChanged();
        }

        foreach (var pill in _prefDoNotTranslateOptions)
        {
            pill.NotifyThemeChanged();
        }

        if (IsClearHistoryOverlayOpen)
        {
            UpdateClearHistoryOptionUi();
        }

        // With the settings modal open, all appearance drafts are reloaded from ThemeManager. Any
        // unsaved edits in the modal are replaced by the current applied values, and the options
        // are then redrawn.
        if (IsDownloadSettingsOverlayOpen)
        {
            _prefThemeModeDraft = ThemeManager.CurrentMode;
            _prefPresetDraft = ThemeManager.CurrentPreset;
            _prefCustomHexDraft = ThemeManager.CurrentCustomHex;
            _prefUiScalePercentDraft = ThemeManager.CurrentScalePercent;
            _prefShowChatWallpaperDraft = ThemeManager.ShowChatWallpaper;
            _prefWallpaperStyleDraft = ThemeManager.WallpaperStyle;
            UpdateDownloadSettingsOptionUi();
        }

        RefreshForwardBannerUi();
        TxtComposer?.RefreshThemeBrushes();
    }

    /// <summary>
    /// Returns the window to the signed-out state: app lock cleared, sentinel credentials cleared,
    /// workspace reset under the "anon" storage key and the current account's media cache dropped.
    /// Any given login error is shown; otherwise the error line is emptied and hidden.
    /// </summary>
    private void ResetUiForUnauthenticatedState(string? loginError = null)
    {
        ClearAppLockOnSignOut();
        DiscussSentinelService.Shared.ClearSessionCredentials(reloadAfterDisk: true);
        ResetWorkspaceUiOnAuthTransition(clearVoiceAndComposer: true, nextAccountKey: "anon");
        try
        {
            // A failure while clearing the media cache is ignored so the rest of the reset still
            // runs.
            _session.Media.ClearCurrentAccountCache();
        }
        catch
        {
        }
        ClearPasswordInputs();

        if (!string.IsNullOrWhiteSpace(loginError))
        {
            ShowLoginError(loginError);
        }
        else if ((_loginOverlayControl?.TxtLoginError) is { } loginErrorText)
        {
            loginErrorText.Text = string.Empty;
            loginErrorText.Visibility = Visibility.Collapsed;
        }

        UpdateAuthUiState();
    }

    /// <summary>
    /// The field is read and set to null before the cancel, so a second call finds null and
    /// returns. Cancel and Dispose each have their own try, so a throwing cancel still leads to a
    /// dispose.
    /// </summary>
    private void CancelAndDisposeOauthCts()
    {
        var cts = _oauthCts;
        _oauthCts = null;
        if (cts == null) return;
        try
        {
            cts.Cancel();
        }
        catch
        {
        }

        try
        {
            cts.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows the group call banner only when there is a call with an id, no call of our own, a real
    /// project is selected, and the call belongs to that project or names none. When the banner is
    /// hidden and the control was never created, nothing is created.
    /// </summary>
    private void UpdateGroupCallBanner(ActiveGroupCallInfo? gc)
    {
        var isNonProject = _session.SelectedProject?.IsNonProjectScope ?? true;
        var expectedKey = _session.SelectedProject?.EffectiveFileKey ?? string.Empty;
        var bannerMatchesScope = gc != null
            && (string.IsNullOrWhiteSpace(gc.ProjectFile)
                || DiscussSession.AreProjectKeysEquivalent(gc.ProjectFile, expectedKey));
        var showBanner = gc != null
            && !string.IsNullOrWhiteSpace(gc.CallId)
            && !_session.Calls.HasActiveCall
            && !isNonProject
            && bannerMatchesScope;

        if (!showBanner)
        {
            if (_callBannersControl != null)
            {
                _callBannersControl.PnlGroupCallBanner.Visibility = Visibility.Collapsed;
                SyncCallBannersHostVisibility();
            }
            return;
        }

        var callBanners = EnsureCallBannersControl();
        // The null-forgiving operator holds, because showBanner can only be true when gc is not
        // null.
        callBanners.TxtGroupCallBanner.Text = gc!.BannerText;
        callBanners.PnlGroupCallBanner.Visibility = Visibility.Visible;
        SyncCallBannersHostVisibility();
    }

    /// <summary>
    /// Builds the call subtitle from the project, WBS and task. Example: file "Tower.mpp", WBS
    /// "1.2", task "Pour" gives "[1.2] Pour · Tower". A WBS of "DM" or a task of "Direct Message"
    /// counts as empty. A non-project one-to-one call falls back to "Video Call" or "Voice Call",
    /// and a group call with nothing else to show becomes "Project Group Call".
    /// </summary>
    internal static string FormatCallDisplaySubtitle(bool isGroupCall, bool isVideo, string? projectFile, string? wbs, string? taskName)
    {
        // Any path that contains NON_PROJECT, in any case, marks the call as non-project; the
        // exact-match test is covered by the contains test.
        var isNonProject = string.IsNullOrWhiteSpace(projectFile)
            || string.Equals(projectFile.Trim(), "NON_PROJECT", StringComparison.OrdinalIgnoreCase)
            || projectFile.IndexOf("NON_PROJECT", StringComparison.OrdinalIgnoreCase) >= 0;
        if (isNonProject && !isGroupCall)
        {
            return isVideo ? "Video Call" : "Voice Call";
        }

        // Only the file name without its extension is kept, so a full path and a bare name give
        // the same label.
        var projectName = isNonProject ? string.Empty : System.IO.Path.GetFileNameWithoutExtension(projectFile!.Trim());
        var wbsLabel = string.IsNullOrWhiteSpace(wbs) || string.Equals(wbs.Trim(), "DM", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : wbs.Trim();
        var taskLabel = string.IsNullOrWhiteSpace(taskName) || string.Equals(taskName.Trim(), "Direct Message", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : taskName.Trim();

        if (!string.IsNullOrEmpty(taskLabel))
        {
            var head = !string.IsNullOrEmpty(wbsLabel) ? $"[{wbsLabel}] {taskLabel}" : taskLabel;
            return !string.IsNullOrEmpty(projectName) ? $"{head} · {projectName}" : head;
        }

        if (!string.IsNullOrEmpty(projectName))
        {
            return string.IsNullOrEmpty(wbsLabel) ? projectName : $"[{wbsLabel}] {projectName}";
        }

        if (!isGroupCall)
        {
            return isVideo ? "Video Call" : "Voice Call";
        }

        return "Project Group Call";
    }

    /// <summary>
    /// Makes two-letter initials: the first letters of the first two words split on space, dot,
    /// underscore or hyphen, so "jane.doe" gives "JD". A single word gives its first two letters
    /// ("Max" gives "MA"), a one-letter title is upper-cased whole, and a blank title gives "PM".
    /// </summary>
    internal static string ComputeCallInitials(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return "PM";
        }

        var parts = title.Trim().Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
        }

        // When splitting leaves no parts, as with "...", the trimmed title itself is used, so
        // "..." gives "..".
        var word = parts.Length == 1 ? parts[0] : title.Trim();
        if (word.Length < 2)
        {
            return word.ToUpperInvariant();
        }

        return word.Substring(0, 2).ToUpperInvariant();
    }

    /// <summary>
    /// Hides the call modal but keeps the call visible in a banner. An active call gets the
    /// active-call banner and returns early, so the incoming-call banner is shown only when there
    /// is no active call and an incoming call is pending.
    /// </summary>
    internal void MinimizeCallModal()
    {
        _callModalMinimized = true;
        CloseCallModal();
        var status = _session.Calls.GetCurrentStatus();
        if (status.HasCall)
        {
            UpdateActiveCallBanner(status);
            return;
        }

        if (_session.Calls.PendingIncomingCall != null)
        {
            EnsureCallBannersControl().PnlIncomingCallBanner.Visibility = Visibility.Visible;
            SyncCallBannersHostVisibility();
        }
    }
}
