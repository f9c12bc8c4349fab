/*
 * Drives the main window's reactions to session switches, minimize and restore, and resizing.
 * Lock, unlock and state-change events update shared fields such as _isWorkstationLocked and
 * _lastUserInteractionUtc. They then go through SyncWindowPresenceState, which uses the static
 * rules ComputeShouldBeOffline and ComputeShouldRunPresenceIdleTimer to set offline presence and
 * to start or stop the idle timer. The layout methods share the scale factor, a non-client
 * allowance (14 when maximized, 2 otherwise) and the fixed 78-unit rail to size the sidebar, chat
 * and drawer columns against one another. Focus mode stores an absolute UTC millisecond deadline:
 * 0 means off and long.MaxValue means no end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Linq;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Locking the Windows session suspends WPF rendering; anything that still ticks after
        /// that (unread policy re-sync, chat poll backoff) can stack work onto WM_SIZE traffic and
        /// overflow the synchronization context queue (TraceSource WPF Event). Pause those paths
        /// until the user signs back in.
        /// </summary>
        private void OnSystemSessionSwitch(object? sender, SessionSwitchEventArgs e)
        {
            // Lock-like reasons mean the session is no longer in front of the user, so alerts,
            // ringing and presence are shut down below.
            bool locked = e.Reason
                is SessionSwitchReason.SessionLock
                or SessionSwitchReason.RemoteDisconnect
                or SessionSwitchReason.ConsoleDisconnect
                or SessionSwitchReason.SessionLogoff;
            bool unlocked = e.Reason
                is SessionSwitchReason.SessionLogon
                or SessionSwitchReason.SessionUnlock
                or SessionSwitchReason.RemoteConnect
                or SessionSwitchReason.ConsoleConnect;

            // Reasons in neither list, such as SessionRemoteControl, change nothing, so state only
            // moves on a clear lock or unlock.
            if (!locked && !unlocked)
                return;

            // The work is queued onto the window's dispatcher so every field and control below is
            // touched on the UI thread. The returned operation is discarded, so the handler
            // returns before that work runs.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (locked)
                {
                    // The window and the notification service each keep their own lock flag. Each
                    // teardown call has its own try block, so one that throws still lets the rest
                    // and the presence sync run.
                    _isWorkstationLocked = true;
                    _notifications.IsWorkstationLocked = true;
                    try { DiscussNotificationService.DismissAllToasts(); } catch { }
                    try { _ringtoneService.StopRinging(); } catch { }
                    try { CloseIncomingCallPopup(); } catch { }
                    // Forced offline is always re-sent. Because _isWorkstationLocked is already
                    // true, ComputeShouldRunPresenceIdleTimer returns false and the idle timer is
                    // stopped.
                    SyncWindowPresenceState(forceImmediateOffline: true);
                    HandleWorkstationLockedForAppLock();
                    SyncReminderCheckTimerState();
                    // Stop then Start makes the trim timer's interval count from this lock. It is
                    // skipped when _allowClose is set, so a closing window does not schedule a
                    // trim.
                    if (!_allowClose)
                    {
                        _backgroundIdleTrimTimer.Stop();
                        _backgroundIdleTrimTimer.Start();
                    }
                }
                else
                {
                    _isWorkstationLocked = false;
                    _notifications.IsWorkstationLocked = false;
                    // The trim timer is stopped first so a pending trim cannot fire after the user
                    // is back.
                    _backgroundIdleTrimTimer.Stop();
                    // Resetting the interaction time before the sync makes secondsSinceInteraction
                    // start near 0, so the returning user is not judged idle from time spent
                    // locked.
                    _lastUserInteractionUtc = DateTime.UtcNow;
                    SyncWindowPresenceState();
                    SyncReminderCheckTimerState();

                    // Thumbnails are only rehydrated when a trim actually ran during the lock and
                    // the window can show them. Otherwise _didBackgroundIdleMemoryTrim stays set.
                    if (_didBackgroundIdleMemoryTrim && IsVisible && WindowState != WindowState.Minimized)
                    {
                        _didBackgroundIdleMemoryTrim = false;
                        HydrateViewportThumbnailsOnScrollSettle();
                        _session.HydrateVisibleDialogThumbnails();
                    }
                }
            }));
        }

        /// <summary>
        /// Pure decision used by SyncWindowPresenceState. The hard conditions (forced, locked,
        /// hidden, minimized) win over everything, even an active call. Next, an active call keeps
        /// the user online whatever the idle time. Only then does the idle threshold, picked by
        /// focus, apply. Example: visible, not minimized, focused, no call, 100 s idle gives
        /// offline only if FocusedPresenceIdleTimeoutSeconds is 100 or less. The threshold test is
        /// inclusive, so idle time equal to it already counts as offline.
        /// </summary>
        internal static bool ComputeShouldBeOffline(
            bool forceImmediateOffline,
            bool isWorkstationLocked,
            bool isVisible,
            WindowState windowState,
            bool isWindowOrOverlayActive,
            bool hasActiveCall,
            double secondsSinceInteraction)
        {
            if (forceImmediateOffline || isWorkstationLocked || !isVisible || windowState == WindowState.Minimized)
            {
                return true;
            }

            if (hasActiveCall)
            {
                return false;
            }

            if (isWindowOrOverlayActive)
            {
                return secondsSinceInteraction >= FocusedPresenceIdleTimeoutSeconds;
            }

            return secondsSinceInteraction >= UnfocusedPresenceIdleTimeoutSeconds;
        }

        /// <summary>
        /// Lets tests observe whether the idle timer is running without touching the field.
        /// </summary>
        internal bool IsPresenceIdleTimerEnabledForTests => _presenceIdleTimer.IsEnabled;

        /// <summary>
        /// Example: the window is visible, unlocked and already offline from idle, but auto-lock is
        /// configured. needsIdleAutoLock is true, so this still returns true and idle time keeps
        /// being counted toward the app lock.
        /// </summary>
        internal static bool ComputeShouldRunPresenceIdleTimer(
            bool allowClose,
            bool isVisible,
            WindowState windowState,
            bool isWorkstationLocked,
            bool shouldBeOffline,
            bool needsIdleAutoLock)
        {
            // Run while the shell is visible, unlocked, and has social idle to accrue even when
            // desktop focus moved to another app — otherwise inactive windows never idle-offline.
            // Do not start during shutdown or while the window is minimized/locked.
            return !allowClose
                && isVisible
                && windowState != WindowState.Minimized
                && !isWorkstationLocked
                && (!shouldBeOffline || needsIdleAutoLock);
        }

        /// <summary>
        /// Shared by the session, state-change and timer paths. It computes presence from the
        /// current window state, pushes a change to the session, and then sets the idle timer to
        /// match.
        /// </summary>
        private void SyncWindowPresenceState(bool forceImmediateOffline = false)
        {
            // Runs first, so any app lock it applies is already visible when needsIdleAutoLock
            // reads _appLockService.IsLocked below.
            EvaluateIdleAppLock();

            bool overlayActive = false;
            try
            {
                // Only a result of exactly true counts. A null overlay or a throwing IsActive
                // leaves overlayActive false.
                overlayActive = _activeMediaOverlay?.IsActive == true;
            }
            catch
            {
                // Presence is advisory; media overlays must never block idle tracking.
            }

            bool isWindowOrOverlayActive = IsActive || overlayActive;
            bool hasActiveCall = _session.Calls.HasActiveCall;
            // Math.Max keeps the idle time at 0 or above even if the clock moved backwards since
            // the last interaction.
            double secondsSinceInteraction = Math.Max(0, (DateTime.UtcNow - _lastUserInteractionUtc).TotalSeconds);

            bool shouldBeOffline = ComputeShouldBeOffline(
                forceImmediateOffline,
                _isWorkstationLocked,
                IsVisible,
                WindowState,
                isWindowOrOverlayActive,
                hasActiveCall,
                secondsSinceInteraction);

            // The session is only called when the computed state differs from its current one. A
            // forced call re-sends offline even if presence is already offline. The task is not
            // awaited.
            if (shouldBeOffline != _session.IsPresenceOffline || forceImmediateOffline)
            {
                _ = _session.SetPresenceOfflineAsync(shouldBeOffline);
            }

            // This is true only when a passcode is set, the app is unlocked, the auto-lock minutes
            // are above 0, a token exists, the login overlay is closed and no call is active.
            // These are the cases where idle time must keep counting toward auto-lock while
            // presence is already offline.
            bool needsIdleAutoLock = _appLockService.IsPasscodeConfigured
                && !_appLockService.IsLocked
                && _appLockService.AutoLockMinutes > 0
                && _session.Auth.HasAnyToken
                && !IsLoginOverlayOpen
                && !hasActiveCall;

            if (ComputeShouldRunPresenceIdleTimer(
                    _allowClose,
                    IsVisible,
                    WindowState,
                    _isWorkstationLocked,
                    shouldBeOffline,
                    needsIdleAutoLock))
            {
                // The IsEnabled check keeps repeated syncs from calling Start on a timer that is
                // already running.
                if (!_presenceIdleTimer.IsEnabled)
                {
                    _presenceIdleTimer.Start();
                }
            }
            else if (_presenceIdleTimer.IsEnabled)
            {
                _presenceIdleTimer.Stop();
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // The base call comes first so StateChanged handlers run before the chrome and
            // presence updates below.
            base.OnStateChanged(e);

            // When minimized, silence the icon, force offline, and stop the presence timer entirely.
            UpdateWindowChromeState();

            // The minimized branch returns early, so none of the activation work below runs for a
            // minimized window.
            if (WindowState == WindowState.Minimized)
            {
                UpdateAutoTranslateIconPulse(false);
                PauseSlashCommandBannerResources();
                _session.DismissUnreadDividerIfConsumed();
                // Forced offline. Because the window is minimized,
                // ComputeShouldRunPresenceIdleTimer is false, which also stops the idle timer.
                SyncWindowPresenceState(forceImmediateOffline: true);
                SyncReminderCheckTimerState();
                return;
            }

            // A restore or maximize while the window is active counts as interaction.
            // EvaluateIdleAppLock runs before _lastUserInteractionUtc is refreshed, so it sees the
            // state before the reset. The sync that follows sees an idle time near 0.
            if (IsVisible && IsActive)
            {
                EvaluateIdleAppLock();
                _lastUserInteractionUtc = DateTime.UtcNow;
                SyncWindowPresenceState();
                HandleWindowBecameActiveOrVisible();
            }

            // This runs for every non-minimized state change, active or not, so the reminder timer
            // follows restore and maximize too.
            SyncReminderCheckTimerState();
        }

        /// <summary>
        /// Re-entry handling for the chat view. It refreshes the translate and slash-command
        /// banners, may jump to the unread anchor, and marks the thread read only when the user can
        /// actually see new messages.
        /// </summary>
        private void HandleWindowBecameActiveOrVisible()
        {
            // Callers may reach this in any state, so it does nothing unless the window is shown,
            // not minimized and focused.
            if (!IsVisible || WindowState == WindowState.Minimized || !IsActive)
            {
                return;
            }

            // Restore auto-translate when returning to the chat surface.
            var dlg = _session.SelectedDialog;
            if (dlg != null && _session.IsThreadAutoTranslateEnabled(dlg.ThreadId))
            {
                RefreshAutoTranslateBarUi(false);
            }

            RefreshSlashCommandBannerForActiveDialog(false);

            // Records whether the view was moved to the unread anchor in this call, so the
            // read-marking below can count a jump as "seen".
            bool didJumpToUnread = false;
            // Fresh unread separator exists, but the user is still below it (or mid-thread). Surface that anchor on
            // re-activation — do NOT call UpdateReadCursorFromViewportAsync here (it marks every visible
            // message read and wipes the divider).
            if (_session.HasActiveUnreadDivider && !_session.HasScrolledToUnreadDividerForThread &&
                _session.GetActiveUnreadAnchorMessage() is { } unreadAnchor)
            {
                // The divider is marked as scrolled-to before scrolling, so the next activation
                // fails the HasScrolledToUnreadDividerForThread test and does not jump again.
                _session.MarkUnreadDividerScrolledTo();
                ScrollMessagesToUnreadAnchor(unreadAnchor);
                didJumpToUnread = true;
            }

            if (_session.SelectedDialog is { } selected)
            {
                // The tracker's pinned flag is only a fallback for when no scroll viewer is
                // available.
                bool atBottom = _scrollTracker.IsPinnedToBottom;

                if (EnsureMessagesScrollViewer() is { } sv)
                {
                    // At the bottom means at most 1 unit of scroll range, or no more than 36 units
                    // from the end. Example: ScrollableHeight 1000 and VerticalOffset 970 leave
                    // 30, so this counts as at the bottom.
                    atBottom = sv.ScrollableHeight <= 1.0 ||
                               sv.ScrollableHeight - sv.VerticalOffset <= 36.0;
                }

                if (atBottom && _session.HasActiveUnreadDivider)
                {
                    _session.MarkActiveUnreadDividerConsumedByActiveView();
                }

                // Read-marking needs unread messages and either a bottom view or a fresh jump.
                // Only the bottom case updates the scroll tracker and floating button, because a
                // jump leaves the view at the anchor above the bottom.
                if (selected.UnreadCount > 0 && (atBottom || didJumpToUnread))
                {
                    _session.MarkSelectedThreadRead();
                    if (atBottom)
                    {
                        _scrollTracker.MarkScrolledToBottom();
                        UpdateFloatingScrollButtonUi();
                    }
                }
            }
        }

        private void UpdateWindowChromeState()
        {
            // Does nothing until all three chrome elements exist, so early state changes cannot
            // dereference null.
            if (RootChromeBorder == null || PathTitleMaxGlyph == null || BtnTitleMaximize == null) return;

            DwmBackdropHelper.SuppressNativeCaptionButtons(this);
            bool isMaximized = WindowState == WindowState.Maximized;
            DwmShellApplyResult lastShellResult = DwmBackdropHelper.GetLastResult(this);

            // A padding of 7 on each side when maximized matches the 14-unit non-client allowance
            // the width calculations use. The 1-unit frame when not maximized matches their 2-unit
            // allowance. The frame is dropped when maximized or when the shell applied rounded
            // corners.
            RootChromeBorder.Padding = isMaximized ? new Thickness(7) : new Thickness(0);
            RootChromeBorder.BorderThickness = isMaximized || lastShellResult.RoundedCornersApplied
                ? new Thickness(0)
                : new Thickness(1);

            // SetResourceReference binds to the resource key rather than a fixed brush, so a theme
            // change that swaps the resource updates the background.
            if (lastShellResult.HardwareBackdropActive)
            {
                RootChromeBorder.SetResourceReference(Border.BackgroundProperty, "Evtarel.Glass.ShellTintBrush");
            }
            else
            {
                RootChromeBorder.SetResourceReference(Border.BackgroundProperty, "Evtarel.Glass.FallbackBackdropBrush");
            }

            // The glyph shows two overlapping rectangles (restore) when maximized and a single
            // square otherwise. The tooltip follows the same state.
            PathTitleMaxGlyph.Data = Geometry.Parse(isMaximized ? "M 8,4 H 20 V 16 H 16 M 4,8 H 16 V 20 H 4 Z" : "M 5,5 H 19 V 19 H 5 Z");
            BtnTitleMaximize.ToolTip = isMaximized ? "Restore Down" : "Maximize";
        }

        /// <summary>
        /// Reapplies every size that depends on the theme scale. The order matters: the drawer
        /// width is set first, then the chat minimum (which reads the docked drawer width), then
        /// the sidebar (whose maximum reads the chat minimum).
        /// </summary>
        private void ApplyWindowScaleMetrics()
        {
            double scale = ThemeManager.CurrentScaleFactor;
            // A zero, negative, NaN or infinite scale is treated as 1.0 so later divisions and
            // multiplications stay finite.
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1.0;
            var chrome = System.Windows.Shell.WindowChrome.GetWindowChrome(this);
            if (chrome != null)
            {
                // Example: a scale of 1.25 gives 47.5, which Math.Round's default to-even rounding
                // turns into 48.
                chrome.CaptionHeight = Math.Round(38.0 * scale);
            }

            if (IsChatInfoOverlayOpen)
            {
                SyncChatInfoDrawerResponsiveWidth();
            }

            UpdateRightChatPaneMinWidth(scale);

            if (ColLeftSidebar != null)
            {
                // The sidebar falls back to 316 when the column has no positive width value.
                double w = ColLeftSidebar.Width.Value > 0 ? ColLeftSidebar.Width.Value : 316.0;
                ApplySidebarWidth(w, false);
            }

            SyncHamburgerMenuThemeUi();
        }

        /// <summary>
        /// The drawer's width is the first positive value among: the column's measured width, its
        /// absolute pixel width, the visible inspector control's measured or set width, and finally
        /// the saved preference. A closed drawer is 0.
        /// </summary>
        private double GetDockedChatInfoDrawerWidth()
        {
            if (!IsRightInspectorDrawerOpen)
            {
                return 0.0;
            }

            if (ColRightChatInfo != null)
            {
                if (ColRightChatInfo.ActualWidth > 0)
                {
                    return ColRightChatInfo.ActualWidth;
                }
                if (ColRightChatInfo.Width.IsAbsolute && ColRightChatInfo.Width.Value > 0)
                {
                    return ColRightChatInfo.Width.Value;
                }
            }

            // The chat info overlay takes priority. Otherwise the today-tasks drawer is the
            // control that fills the right column.
            FrameworkElement? inspector = IsChatInfoOverlayOpen
                ? _chatInfoOverlayControl?.ChatInfoOverlay
                : _todayTasksDrawerControl?.TodayTasksDrawerRoot;
            if (inspector == null)
            {
                return 0.0;
            }

            // Width is NaN when the control is auto-sized, which also sends it to the saved
            // preference.
            double inspectorWidth = inspector.ActualWidth > 0 ? inspector.ActualWidth : inspector.Width;
            return double.IsNaN(inspectorWidth) || inspectorWidth <= 0
                ? _preferredChatInfoWidth
                : inspectorWidth;
        }

        /// <summary>
        /// Reapplies the saved preference without persisting it, so only the layout limits change
        /// while the user's choice is kept.
        /// </summary>
        private void SyncChatInfoDrawerResponsiveWidth(double? totalWidthOverride = null)
        {
            ApplyChatInfoDrawerWidth(_preferredChatInfoWidth, false, totalWidthOverride);
        }

        /// <summary>
        /// Sizes the right drawer column between a fixed 280 minimum and a computed maximum. It
        /// does nothing unless the column exists and a drawer is open. Settings are written only
        /// when saveToSettings is true.
        /// </summary>
        internal void ApplyChatInfoDrawerWidth(
            double requestedWidth,
            bool saveToSettings,
            double? totalWidthOverride = null)
        {
            if (ColRightChatInfo == null || !IsRightInspectorDrawerOpen)
            {
                return;
            }

            double scale = ThemeManager.CurrentScaleFactor;
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
            {
                scale = 1.0;
            }

            // Allows for a 7-unit padding on each side when maximized, or a 1-unit border on each
            // side otherwise.
            double nonClientWidth = WindowState == WindowState.Maximized ? 14.0 : 2.0;
            double windowWidth = ActualWidth > 0 ? ActualWidth : Width;
            // Example with no override and an unmeasured grid: a 1280-wide normal window at scale
            // 1.25 gives (1280 − 2) / 1.25 = 1022.4 logical units.
            double totalContentWidth = totalWidthOverride
                ?? (MainWorkspaceGrid is { ActualWidth: > 0 } workspace
                    ? workspace.ActualWidth
                    : Math.Max(0.0, (windowWidth - nonClientWidth) / scale));

            // The rail is always 78. An expanded sidebar uses its measured width, then its width
            // value, then 316.
            double sidebarWidth = IsCompactSidebarRail
                ? 78.0
                : ColLeftSidebar is { ActualWidth: > 0 } sidebar
                    ? sidebar.ActualWidth
                    : ColLeftSidebar is { Width: var width } && width.Value > 0
                        ? width.Value
                        : 316.0;

            double chatMinWidth = 260.0;
            double chatInfoMaxWidth = 640.0;
            if (totalContentWidth > 0)
            {
                // A chat column of 260 to 420 is reserved first, leaving at least 280 for the
                // drawer. Example: content 1200 and sidebar 316 give a chat width of min(420,
                // max(260, 600)) = 420. The drawer maximum is then min(640, max(280, 1200 − 316 −
                // 420 − 4 = 460)) = 460.
                double chatWidth = Math.Min(
                    420.0,
                    Math.Max(chatMinWidth, totalContentWidth - sidebarWidth - 280.0 - 4.0));
                chatInfoMaxWidth = Math.Min(
                    640.0,
                    Math.Max(280.0, totalContentWidth - sidebarWidth - chatWidth - 4.0));
            }

            ColRightChatInfo.MinWidth = 280d;
            // The 0.5 tolerance skips assignments that would only change the column by a fraction
            // and trigger another layout pass.
            if (Math.Abs(ColRightChatInfo.MaxWidth - chatInfoMaxWidth) >= 0.5)
            {
                ColRightChatInfo.MaxWidth = chatInfoMaxWidth;
            }
            // A missing or invalid request falls back to 344 before clamping.
            if (double.IsNaN(requestedWidth) || double.IsInfinity(requestedWidth) || requestedWidth <= 0)
            {
                requestedWidth = 344.0;
            }

            // Example: a request of 500 with a 460 maximum yields 460. A request of 200 yields the
            // 280 minimum.
            double clampedWidth = Math.Round(
                Math.Clamp(requestedWidth, 280d, chatInfoMaxWidth));
            if (!ColRightChatInfo.Width.IsAbsolute ||
                Math.Abs(ColRightChatInfo.Width.Value - clampedWidth) >= 0.5)
            {
                ColRightChatInfo.Width = new GridLength(clampedWidth, GridUnitType.Pixel);
            }

            // The column already sizes the panel. Keeping an explicit width on the inner
            // border would restore the older nested-border layout inside the shell.
            if (_chatInfoOverlayControl?.ChatInfoOverlay is { } chatInfo)
            {
                // NaN restores auto width so the grid column alone decides the panel's size.
                chatInfo.Width = double.NaN;
            }
            if (_todayTasksDrawerControl?.TodayTasksDrawerRoot is { } today)
            {
                today.Width = double.NaN;
            }

            if (saveToSettings)
            {
                // The preference is derived from requestedWidth rather than clampedWidth, so it is
                // not limited by this window's current drawer maximum.
                _preferredChatInfoWidth = DiscussAuthService.ClampChatInfoWidth(requestedWidth, null, 316.0);
                DiscussAuthService.SaveChatInfoWidth(_preferredChatInfoWidth);
            }
        }

        /// <summary>
        /// The chat minimum is recomputed first because ApplySidebarWidth reads
        /// ColRightChat.MinWidth for its maximum.
        /// </summary>
        private void RefreshWorkspaceSplitConstraints()
        {
            UpdateRightChatPaneMinWidth();

            // The rail's width is fixed at 78, so only an expanded sidebar is re-clamped.
            if (ColLeftSidebar == null || IsCompactSidebarRail)
            {
                return;
            }

            double currentSidebarWidth = ColLeftSidebar.ActualWidth > 0
                ? ColLeftSidebar.ActualWidth
                : ColLeftSidebar.Width.Value;
            ApplySidebarWidth(currentSidebarWidth, false);
        }

        /// <summary>
        /// Sets the chat column's minimum to 420, or to whatever space is left down to 260.
        /// Example: content 1000, sidebar 250 and a 344 drawer leave 1000 − 250 − 344 − 4 = 402.
        /// That is under 420, so the minimum becomes max(260, 402) = 402.
        /// </summary>
        private void UpdateRightChatPaneMinWidth(double? scaleOverride = null, double? windowWidthOverride = null)
        {
            if (ColRightChat == null)
            {
                return;
            }

            double scale = scaleOverride ?? ThemeManager.CurrentScaleFactor;
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
            {
                scale = 1.0;
            }

            double nonClientWidth = WindowState == WindowState.Maximized ? 14.0 : 2.0;
            double windowWidth = windowWidthOverride ?? (ActualWidth > 0 ? ActualWidth : Width);
            double totalContentWidth = MainWorkspaceGrid is { ActualWidth: > 0 } workspace
                ? workspace.ActualWidth
                : Math.Max(0, (windowWidth - nonClientWidth) / scale);
            // The expanded sidebar is counted at its 250 minimum rather than its current width.
            double sidebarWidth = IsCompactSidebarRail ? 78.0 : 250.0;
            double dockedChatInfoWidth = GetDockedChatInfoDrawerWidth();
            double availableContentWidth = totalContentWidth
                - sidebarWidth
                - dockedChatInfoWidth
                - 4.0;
            // While the content width is unknown (0), the full 420 minimum is kept.
            double baseMinWidth = totalContentWidth > 0 && availableContentWidth < 420.0
                ? Math.Max(260.0, Math.Floor(availableContentWidth))
                : 420.0;
            if (Math.Abs(ColRightChat.MinWidth - baseMinWidth) >= 0.5)
            {
                ColRightChat.MinWidth = baseMinWidth;
            }
        }

        /// <summary>
        /// In rail mode the column is pinned to 78. Otherwise the requested width is clamped
        /// against a maximum that leaves room for the chat minimum and any docked drawer, then
        /// remembered as the expanded width.
        /// </summary>
        private void ApplySidebarWidth(double requestedWidth, bool saveToSettings)
        {
            if (ColLeftSidebar == null) return;

            if (IsCompactSidebarRail)
            {
                // Only a width of at least 250 is remembered as the expanded width, so the 78-unit
                // rail itself is never stored as the width to restore.
                if (requestedWidth >= 250.0)
                {
                    _expandedSidebarWidthBeforeCompact = DiscussAuthService.ClampSidebarWidth(requestedWidth);
                }

                ColLeftSidebar.MinWidth = 78.0;
                ColLeftSidebar.MaxWidth = 78.0;
                ColLeftSidebar.Width = new GridLength(78.0, GridUnitType.Pixel);
                return;
            }

            double scale = ThemeManager.CurrentScaleFactor;
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1.0;

            double nonClientWidth = WindowState == WindowState.Maximized ? 14.0 : 2.0;

            // This is null until either the grid or the window has been measured. The sidebar
            // maximum is then left unchanged.
            double? totalLogicalWidth = MainWorkspaceGrid is { ActualWidth: > 0 } mainWorkspace
                ? mainWorkspace.ActualWidth
                : ActualWidth > 0 ? Math.Max(0, (ActualWidth - nonClientWidth) / scale) : null;

            double? maxWidth = totalLogicalWidth is { } total
                ? Math.Max(0, total - GetDockedChatInfoDrawerWidth())
                : null;
            if (maxWidth is { } measuredMaxWidth)
            {
                double chatMinWidth = ColRightChat is { MinWidth: > 0 } chat ? chat.MinWidth : 420.0;
                // Example: total 1400 with a 344 drawer gives 1056. With a chat minimum of 420
                // that leaves 632, which is capped to 560. The floor of 250 keeps the maximum from
                // dropping below the expanded minimum.
                double dynamicMaxWidth = Math.Min(560.0, Math.Max(250.0, measuredMaxWidth - chatMinWidth - 4.0));
                if (Math.Abs(ColLeftSidebar.MaxWidth - dynamicMaxWidth) >= 0.5)
                {
                    ColLeftSidebar.MaxWidth = dynamicMaxWidth;
                }
            }

            double clampedWidth = DiscussAuthService.ClampSidebarWidth(requestedWidth, maxWidth);
            // Every applied expanded width becomes the one that leaving rail mode restores.
            _expandedSidebarWidthBeforeCompact = clampedWidth;
            if (!ColLeftSidebar.Width.IsAbsolute || Math.Abs(ColLeftSidebar.Width.Value - clampedWidth) >= 0.5)
            {
                ColLeftSidebar.Width = new GridLength(clampedWidth, GridUnitType.Pixel);
            }
            if (saveToSettings)
            {
                DiscussAuthService.SaveSidebarWidth(clampedWidth);
            }
        }

        private void ApplyCompactSidebarRailState(bool compact)
        {
            // Repeating the current state is a no-op, so the saved expanded width is not
            // overwritten by the rail width.
            if (ColLeftSidebar == null || IsCompactSidebarRail == compact) return;

            if (compact)
            {
                double currentWidth = ColLeftSidebar.ActualWidth > 0 ? ColLeftSidebar.ActualWidth : ColLeftSidebar.Width.Value;
                if (currentWidth >= 250)
                {
                    _expandedSidebarWidthBeforeCompact = DiscussAuthService.ClampSidebarWidth(currentWidth);
                }

                if (_isGlobalSearchOpen)
                {
                    CloseGlobalSearchPanel();
                }

                // The filter pills are collapsed below, so a people filter is reset to All rather
                // than left applied with no visible control.
                if (_activeFilterButton == BtnFilterPeople || _isQuickPeopleMode)
                {
                    _isQuickPeopleMode = false;
                    UpdateQuickPeopleButtonActiveState(false);
                    _activeFilterButton = BtnFilterAll;
                    ApplyFilterUi(DialogFilterKind.All);
                }

                if (BtnHamburgerMenu?.ContextMenu?.IsOpen == true)
                {
                    BtnHamburgerMenu.ContextMenu.IsOpen = false;
                }

                // The flag is set before the column changes, so later layout code already treats
                // the sidebar as the rail.
                IsCompactSidebarRail = true;
                ColLeftSidebar.MinWidth = 78.0;
                ColLeftSidebar.MaxWidth = 78.0;
                ColLeftSidebar.Width = new GridLength(78.0, GridUnitType.Pixel);

                if (PnlProjectSelectorBar != null) PnlProjectSelectorBar.Visibility = Visibility.Collapsed;
                if (PnlDialogFilterPills != null) PnlDialogFilterPills.Visibility = Visibility.Collapsed;
                if (SidebarSplitter != null) SidebarSplitter.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The flag is cleared first so ApplySidebarWidth takes its expanded path and
                // restores the remembered width.
                IsCompactSidebarRail = false;
                ColLeftSidebar.MinWidth = 250.0;
                if (PnlProjectSelectorBar != null) PnlProjectSelectorBar.Visibility = Visibility.Visible;
                if (PnlDialogFilterPills != null) PnlDialogFilterPills.Visibility = Visibility.Visible;
                if (SidebarSplitter != null) SidebarSplitter.Visibility = Visibility.Visible;
                ApplySidebarWidth(_expandedSidebarWidthBeforeCompact, false);
            }

            if (LstDialogs != null)
            {
                DialogRowHost.SetIsCompactRail(LstDialogs, compact);
            }

            UpdateTitlebarSplitMode();
            UpdateRightChatPaneMinWidth();
            UpdateTasksEmptyUi();
            UpdateDialogsEmptyUi();
            SyncHamburgerMenuThemeUi();
            if (!compact)
            {
                // Deferred to Loaded priority so the pill indicator is placed after the
                // now-visible pills have been laid out.
                _ = Dispatcher.InvokeAsync(() => SyncFilterActivePillIndicator(animate: false), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        internal void UpdateTitlebarSplitMode()
        {
            if (BorderTitleSidebarBackdrop == null || BorderTitleRightBackdrop == null)
            {
                return;
            }

            // The sidebar part of the title bar is hidden for the rail or the login overlay. The
            // right backdrop and hairline then stretch across both title columns.
            bool collapseTitleSidebarBackdrop = IsCompactSidebarRail || IsLoginOverlayOpen;
            BorderTitleSidebarBackdrop.Visibility = collapseTitleSidebarBackdrop
                ? Visibility.Collapsed
                : Visibility.Visible;

            if (BorderTitleVerticalHairline != null)
            {
                BorderTitleVerticalHairline.Visibility = collapseTitleSidebarBackdrop
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // Keep right backdrop column explicit on every layout pass; Grid.SetColumn default is 0 and
            // never cleared when only SetColumnSpan was applied (would leave the strip in column 0).
            if (collapseTitleSidebarBackdrop)
            {
                Grid.SetColumn(BorderTitleRightBackdrop, 0);
                Grid.SetColumnSpan(BorderTitleRightBackdrop, 2);
                if (BorderTitleBottomHairline != null)
                {
                    Grid.SetColumn(BorderTitleBottomHairline, 0);
                    Grid.SetColumnSpan(BorderTitleBottomHairline, 2);
                }
            }
            else
            {
                Grid.SetColumn(BorderTitleRightBackdrop, 1);
                Grid.SetColumnSpan(BorderTitleRightBackdrop, 1);
                if (BorderTitleBottomHairline != null)
                {
                    Grid.SetColumn(BorderTitleBottomHairline, 1);
                    Grid.SetColumnSpan(BorderTitleBottomHairline, 1);
                }
            }
        }

        private void ToggleCompactSidebarRailFromUi()
        {
            // The new state is the opposite of the current one. It is persisted before being
            // applied, so the saved and shown states always match.
            _userPinnedCompactRail = !IsCompactSidebarRail;
            DiscussAuthService.SaveCompactSidebarRail(_userPinnedCompactRail);
            ApplyCompactSidebarRailState(_userPinnedCompactRail);
            ShowChatToast(_userPinnedCompactRail ? "Compact avatar rail enabled (Ctrl+\\ to expand)" : "Full sidebar restored");
        }

        private void BtnExpandSidebarRail_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCompactSidebarRail) return;

            _userPinnedCompactRail = false;
            DiscussAuthService.SaveCompactSidebarRail(false);

            // A scale of 0 or below falls back to 1.0 here.
            double scale = ThemeManager.CurrentScaleFactor > 0 ? ThemeManager.CurrentScaleFactor : 1.0;
            double nonClientWidth = WindowState == WindowState.Maximized ? 14.0 : 2.0;
            double totalContentWidth = MainWorkspaceGrid is { ActualWidth: > 0 } mainWorkspace
                ? mainWorkspace.ActualWidth
                : Math.Max(0, (ActualWidth - nonClientWidth) / scale);

            // Only grow the window if the content pane is genuinely cramped (< 760px)
            if (totalContentWidth > 0 && totalContentWidth < 760)
            {
                // Example: a normal window at scale 1.0 grows to ceil(840 + 2) = 842 units wide.
                Width = Math.Ceiling(840.0 * scale + nonClientWidth);
            }

            ApplyCompactSidebarRailState(false);
        }

        private void BtnCollapseSidebarRail_Click(object sender, RoutedEventArgs e)
        {
            ToggleCompactSidebarRailFromUi();
        }

        internal void HamburgerCtxCompactRail_Click(object sender, RoutedEventArgs e)
        {
            ToggleCompactSidebarRailFromUi();
        }

        internal void HamburgerCtxShortcuts_Click(object sender, RoutedEventArgs e)
        {
            OpenKeyboardShortcutsModal();
        }

        internal void HamburgerCtxFocusPreset_Click(object sender, RoutedEventArgs e)
        {
            // The preset comes from the sender's Tag. A missing or unrecognized tag reaches the
            // default case and turns focus mode off.
            string preset = (sender as FrameworkElement)?.Tag as string ?? string.Empty;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            switch (preset)
            {
                case "30":
                    SetFocusModeUntil(now + 30L * 60L * 1000L, "Focus Mode enabled for 30 minutes (popups muted)");
                    break;
                case "60":
                    SetFocusModeUntil(now + 60L * 60L * 1000L, "Focus Mode enabled for 1 hour (popups muted)");
                    break;
                case "120":
                    SetFocusModeUntil(now + 120L * 60L * 1000L, "Focus Mode enabled for 2 hours (popups muted)");
                    break;
                case "tomorrow":
                    // This is 8:00 on the next local calendar day. The DateTimeOffset takes the
                    // local offset, so the stored value is the matching UTC instant.
                    long tomorrowMs = new DateTimeOffset(DateTime.Now.Date.AddDays(1).AddHours(8)).ToUnixTimeMilliseconds();
                    SetFocusModeUntil(tomorrowMs, "Focus Mode enabled until tomorrow 8:00 AM");
                    break;
                case "forever":
                    // long.MaxValue marks focus mode with no end. SyncFocusModeUi never runs the
                    // countdown timer for it.
                    SetFocusModeUntil(long.MaxValue, "Focus Mode enabled until you turn it off");
                    break;
                default:
                    SetFocusModeUntil(0, "Focus Mode turned off — desktop alerts resumed");
                    break;
            }
        }

        private void BtnFocusModeBadge_Click(object sender, RoutedEventArgs e)
        {
            SetFocusModeUntil(0, "Focus Mode turned off — desktop alerts resumed");
        }

        private void ToggleFocusModeQuickFromUi()
        {
            if (_notifications.IsFocusModeActive)
            {
                SetFocusModeUntil(0, "Focus Mode turned off — desktop alerts resumed");
                return;
            }

            long oneHour = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60L * 60L * 1000L;
            SetFocusModeUntil(oneHour, "Focus Mode enabled for 1 hour (Ctrl+Shift+D to end)");
        }

        private void SetFocusModeUntil(long untilUtcMs, string? toastMessage = null)
        {
            // A negative deadline becomes 0, which means off. The notification service and saved
            // settings receive the same value.
            long normalized = Math.Max(0, untilUtcMs);
            _notifications.FocusModeUntilUtcMs = normalized;
            DiscussAuthService.SaveFocusModeUntilUtcMs(normalized);
            SyncFocusModeUi();
            SyncHamburgerMenuThemeUi();
            if (!string.IsNullOrWhiteSpace(toastMessage))
            {
                ShowChatToast(toastMessage);
            }
        }

        private void SyncFocusModeUi()
        {
            // Checks the deadline against the current time. An expired deadline is reset to 0 in
            // both the service and settings, so a stale value does not stay stored.
            long nowUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long untilUtcMs = _notifications.FocusModeUntilUtcMs;
            bool active = DiscussNotificationService.IsFocusModeActiveAt(untilUtcMs, nowUtcMs);

            if (!active && untilUtcMs > 0)
            {
                _notifications.FocusModeUntilUtcMs = 0L;
                DiscussAuthService.SaveFocusModeUntilUtcMs(0L);
            }

            if (BtnFocusModeBadge != null && TxtFocusModeBadge != null)
            {
                if (active)
                {
                    TxtFocusModeBadge.Text = DiscussNotificationService.FormatFocusModeBadgeText(untilUtcMs, nowUtcMs);
                    BtnFocusModeBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    BtnFocusModeBadge.Visibility = Visibility.Collapsed;
                }
            }

            // The countdown timer runs only for an active, finite deadline. It stops when focus
            // mode ends or has no end.
            if (active && untilUtcMs != long.MaxValue)
            {
                if (!_focusModeCountdownTimer.IsEnabled)
                {
                    _focusModeCountdownTimer.Start();
                }
            }
            else if (_focusModeCountdownTimer.IsEnabled)
            {
                _focusModeCountdownTimer.Stop();
            }
        }
    }
}
