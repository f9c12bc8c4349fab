/*
 * Keeps the window's header, connection status, composer drafts, notifications and attachment
 * clicks in step with the shared session object. UpdateAuthUiState picks one of three auth states,
 * and the paused state goes through UpdateSoftReauthBanner, which tears down call, voice and media
 * UI before showing the banner. UpdateStatusIndicator colours the status dot from the status text
 * and then either starts the pulse and ellipsis animation or stops it. BtnConnectionStatus_Click
 * reuses it to show "Syncing..." during a manual sync and restores the old text afterwards through
 * _lastConnectionStatusText. Attachment handlers route clicks to one primary action that cancels,
 * opens or downloads depending on the message's transfer flags.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;

namespace EVTAREL.Discuss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The checks run in a fixed order: any token wins, then a paused reauth, then signed out.
        /// Each branch returns, so a later branch runs only when every earlier check failed.
        /// </summary>
        internal void UpdateAuthUiState()
        {
            if (_session.Auth.HasAnyToken)
            {
                HideLoginOverlay();
                if (PnlSoftReauthBanner != null) PnlSoftReauthBanner.Visibility = Visibility.Collapsed;
                // Initials are computed from the formatted header text, so they follow whatever
                // FormatSignedInHeaderText produces and not the raw username.
                var uname = FormatSignedInHeaderText(_session.Auth.Username);
                TxtMyUsername.Text = uname;
                TxtMyInitials.Text = ComputeInitials(uname);
                // A missing UserId falls back to seed 0, so the avatar gradient then depends on
                // the name argument as well.
                BorderMyAvatar.Background = AvatarPaletteHelper.GetGradientBrush(_session.Auth.UserId ?? 0, uname);
                // Delegates are passed instead of snapshot values, so each call through them reads
                // whatever _session.Auth and ThemeManager hold at that moment.
                DiscussSentinelService.Shared.ConfigureSession(
                    () => _session.Auth.ServerUrl,
                    () => _session.Auth.SessionToken,
                    () => _session.Auth.LicenseToken,
                    () => _session.Auth.PlanTier,
                    () => ThemeManager.CurrentScalePercent,
                    () => DiscussAuthService.BuildTranslateAccountKey(_session.Auth.ServerUrl, _session.Auth.Username));
                DiscussSentinelService.Shared.RecordBreadcrumb("session", $"Authenticated plan={_session.Auth.PlanTier}");

                // The flush runs on a thread-pool task and is not awaited, so the UI thread is not
                // held; its result and any exception are not observed here.
                _ = Task.Run(() => DiscussSentinelService.Shared.FlushPendingReportsAsync());
                return;
            }

            // The paused branch clears credentials with resetProfileKey false, while the
            // signed-out branch below passes true. The header keeps the paused user's name instead
            // of the placeholder.
            if (_session.IsReauthPaused)
            {
                DiscussSentinelService.Shared.ClearSessionCredentials(resetProfileKey: false);
                DiscussSentinelService.Shared.RecordBreadcrumb("session", "SoftReauthPaused");
                var uname = FormatSignedInHeaderText(_session.ReauthPausedUsername);
                TxtMyUsername.Text = uname;
                TxtMyInitials.Text = ComputeInitials(uname);
                UpdateSoftReauthBanner(new SoftReauthState(true, _session.ReauthPausedReason, _session.ReauthPausedUsername));
                return;
            }

            // Full sign-out: the profile key is reset as well, and the header falls back to fixed
            // placeholder initials, title and accent brush.
            DiscussSentinelService.Shared.ClearSessionCredentials(resetProfileKey: true);
            DiscussSentinelService.Shared.RecordBreadcrumb("session", "LoggedOut");
            TxtMyInitials.Text = "PM";
            TxtMyUsername.Text = "EVTAREL Discuss";
            BorderMyAvatar.SetResourceReference(Border.BackgroundProperty, "Evtarel.Accent.BlueButton");
            if (PnlSoftReauthBanner != null) PnlSoftReauthBanner.Visibility = Visibility.Collapsed;
            // The cancel button is hidden here and made visible only by
            // OpenSoftReauthLoginOverlay, so the overlay's cancel path is offered only from the
            // paused-session flow.
            var loginOverlay = EnsureLoginOverlay();
            if (loginOverlay.BtnCancelReauthOverlay != null) loginOverlay.BtnCancelReauthOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The banner shows only when the passed state and the session both say paused and no token
        /// is present. A state that is still flagged paused after the user has signed in again
        /// (HasAnyToken true) collapses it.
        /// </summary>
        internal void UpdateSoftReauthBanner(SoftReauthState state)
        {
            if (PnlSoftReauthBanner == null)
            {
                return;
            }

            if (!state.IsPaused || !_session.IsReauthPaused || _session.Auth.HasAnyToken)
            {
                PnlSoftReauthBanner.Visibility = Visibility.Collapsed;
                return;
            }

            // Silently stop any ringtones and dismiss active call notifications / overlays.
            // Calls are NOT ended remotely.

            ClearIncomingCallAlerts();
            UpdateIncomingCallBanner(null);
            UpdateActiveCallBanner(new ActiveCallStatus { HasCall = false });
            UpdateGroupCallBanner(null);

            // Each teardown step has its own try, so one step that throws does not skip the steps
            // after it.
            try { _voicePlayerService.Stop(); } catch { /* ignore */ }
            try { CancelVoiceRecordingUi(silent: true); } catch { /* ignore */ }
            try { _audioDeviceService.StopMicTest(); } catch { /* ignore */ }
            try { VideoPipWindow.CloseActivePip(); } catch { /* ignore */ }
            CloseAllPopOutChatWindows();
            // Clearing the field after ReleaseAndClose means later code that reads
            // _activeMediaOverlay finds no overlay.
            try { _activeMediaOverlay?.ReleaseAndClose(); _activeMediaOverlay = null; } catch { /* ignore */ }
            try { DiscussNotificationService.DismissAllToasts(); } catch { /* ignore */ }

            // The reason is sanitized and cut to 120 characters, then trailing periods are trimmed
            // so it fits inside the subtitle's parentheses. For example, "Token expired." becomes
            // "Token expired", which gives "...preserved (Token expired)." with no doubled period.
            var detail = DiscussApiClient.SanitizeAndTruncateError(state.Reason, 120).TrimEnd('.');
            if (TxtSoftReauthTitle != null)
            {
                TxtSoftReauthTitle.Text = string.IsNullOrWhiteSpace(state.Username)
                    ? "Session expired — sync paused"
                    : $"Session expired for {state.Username} — sync paused";
            }
            if (TxtSoftReauthSubtitle != null)
            {
                TxtSoftReauthSubtitle.Text = string.IsNullOrWhiteSpace(detail)
                    ? "Cached chats, drafts, and pending messages are safely preserved."
                    : $"Cached chats, drafts, and pending messages are safely preserved ({detail}).";
            }
            PnlSoftReauthBanner.Visibility = Visibility.Visible;
            // The header is rewritten again from the paused username so it matches the banner
            // title.
            UpdateAuthUiStateSafeOfflineHeader();
        }

        /// <summary>
        /// The header is rewritten only when paused and a username is known; otherwise it is left
        /// as is, unlike UpdateAuthUiState, which writes even a blank formatted name.
        /// </summary>
        private void UpdateAuthUiStateSafeOfflineHeader()
        {
            if (_session.IsReauthPaused && !string.IsNullOrWhiteSpace(_session.ReauthPausedUsername))
            {
                var uname = FormatSignedInHeaderText(_session.ReauthPausedUsername);
                TxtMyUsername.Text = uname;
                TxtMyInitials.Text = ComputeInitials(uname);
            }
        }

        /// <summary>
        /// The username is prefilled only when the box is empty, so text the user already typed is
        /// kept. Any stale error is cleared and the cancel button is shown. Passwords are cleared
        /// before the password box gets focus.
        /// </summary>
        private void OpenSoftReauthLoginOverlay()
        {
            var loginOverlay = EnsureLoginOverlay();
            if (loginOverlay.TxtLoginUsername != null
                && string.IsNullOrWhiteSpace(loginOverlay.TxtLoginUsername.Text)
                && !string.IsNullOrWhiteSpace(_session.ReauthPausedUsername))
            {
                loginOverlay.TxtLoginUsername.Text = _session.ReauthPausedUsername;
            }

            if (loginOverlay.TxtLoginError != null)
            {
                loginOverlay.TxtLoginError.Text = string.Empty;
                loginOverlay.TxtLoginError.Visibility = Visibility.Collapsed;
            }

            if (loginOverlay.BtnCancelReauthOverlay != null)
            {
                loginOverlay.BtnCancelReauthOverlay.Visibility = Visibility.Visible;
            }

            ClearPasswordInputs();
            loginOverlay.PwdLoginPassword?.Focus();
        }

        private void BtnSoftReauthSignIn_Click(object sender, RoutedEventArgs e)
        {
            OpenSoftReauthLoginOverlay();
        }

        /// <summary>
        /// The pending OAuth attempt is cancelled before the overlay hides. Nothing here changes
        /// the paused session state, so the banner keeps the visibility it already had.
        /// </summary>
        internal void BtnCancelReauthOverlay_Click(object sender, RoutedEventArgs e)
        {
            CancelAndDisposeOauthCts();
            ClearPasswordInputs();
            HideLoginOverlay();
        }

        private void BtnSoftReauthSignOut_Click(object sender, RoutedEventArgs e)
        {
            // Delegates to the standard logout handler.
            BtnLogout_Click(sender, e);
        }

        /// <summary>
        /// These test hooks expose the animation flag and let a test step the ellipsis without
        /// waiting for the timer.
        /// </summary>
        internal bool IsConnectionStatusAnimatingForTests => _isConnectionStatusAnimating;

        internal void AdvanceConnectionStatusEllipsisForTests()
        {
            TickConnectionStatusEllipsis();
        }

        /// <summary>
        /// Case-insensitive prefix match after trimming leading whitespace. "  syncing..." gives
        /// true; "Connected" gives false, because it diverges from "Connecting" after "Connect";
        /// null or blank gives false.
        /// </summary>
        internal static bool IsTransientConnectingStatus(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var trimmed = text.TrimStart();
            return trimmed.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase)
                   || trimmed.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase)
                   || trimmed.StartsWith("Syncing", StringComparison.OrdinalIgnoreCase)
                   || trimmed.StartsWith("Updating", StringComparison.OrdinalIgnoreCase);
        }

        private void TickConnectionStatusEllipsis()
        {
            // A tick that arrives after StopConnectionStatusAnimation finds the flag false or the
            // base text empty, and does nothing.
            if (!_isConnectionStatusAnimating || string.IsNullOrEmpty(_connectionStatusAnimBaseText))
            {
                return;
            }

            // The step cycles 1, 2, 3: from 3, (3 % 3) + 1 = 1; from 1 it goes to 2; from 2 it
            // goes to 3. Starting at 3 makes the first tick after the initial "..." show a single
            // dot.
            _connectionStatusAnimDotStep = (_connectionStatusAnimDotStep % 3) + 1;
            var ellipsis = _connectionStatusAnimDotStep switch
            {
                1 => ".",
                2 => "..",
                _ => "..."
            };

            TxtConnectionStatus.Text = _connectionStatusAnimBaseText + ellipsis;
        }

        private void StartConnectionStatusAnimation(string fullText, Brush? indicatorBrush)
        {
            // Whitespace, periods and the ellipsis character are stripped so the base never
            // carries its own dots. "Syncing..." becomes "Syncing", and "Reconnecting… " becomes
            // "Reconnecting". Empty or all-dot input falls back to "Connecting".
            var baseText = (fullText ?? string.Empty)
                .Trim()
                .TrimEnd('.', '…')
                .TrimEnd();
            if (string.IsNullOrEmpty(baseText))
            {
                baseText = "Connecting";
            }

            _connectionStatusAnimBaseText = baseText;
            _connectionStatusAnimDotStep = 3; // Start with the full "..."
            TxtConnectionStatus.Text = baseText + "...";

            // StopConnectionStatusAnimation resets the base text and step, so the stopped timer
            // would do nothing. The label is set afterwards, so the static "..." text survives the
            // stop.
            if (!DiscussMotionHelper.ShouldAnimate())
            {
                // Reduced-motion users still see an explicit calm state: the full ellipsis
                // label and a steady dot.
                StopConnectionStatusAnimation();
                TxtConnectionStatus.Text = baseText + "...";
                return;
            }

            // The ring stroke is updated on every call, even while the animation already runs, so
            // a new indicator colour reaches the running pulse.
            if (DotConnectionPulseRing != null)
            {
                DotConnectionPulseRing.Stroke = indicatorBrush;
                DotConnectionPulseRing.Visibility = Visibility.Visible;
            }

            // When the animation is already running, only the base text and ring stroke change.
            // The existing storyboard and timer keep going, and the next tick appends dots to the
            // new base text.
            if (_isConnectionStatusAnimating)
            {
                return;
            }

            // The easing functions are frozen because several animations share them and they are
            // never changed afterwards.
            var pulseEase = new CubicEase { EasingMode = EasingMode.EaseOut };
            if (pulseEase.CanFreeze)
            {
                pulseEase.Freeze();
            }

            var breathEase = new SineEase { EasingMode = EasingMode.EaseInOut };
            if (breathEase.CanFreeze)
            {
                breathEase.Freeze();
            }

            // The storyboard repeats forever and is capped at 30 frames per second. One repeat
            // lasts as long as its longest child: the 650 ms breathing fade with AutoReverse runs
            // 1300 ms, so the 1150 ms pulse holds its end values for 150 ms before each restart.
            var storyboard = new Storyboard
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            Timeline.SetDesiredFrameRate(storyboard, 30);

            if (DotConnectionPulseScale != null)
            {
                // The ring grows from 0.65 to 1.45 while its opacity falls from 0.68 to 0, so it
                // spreads and fades over the same 1150 ms.
                var scaleX = new DoubleAnimation(0.65, 1.45, TimeSpan.FromMilliseconds(1150))
                {
                    EasingFunction = pulseEase
                };
                Storyboard.SetTarget(scaleX, DotConnectionPulseScale);
                Storyboard.SetTargetProperty(scaleX, new PropertyPath(ScaleTransform.ScaleXProperty));
                storyboard.Children.Add(scaleX);

                var scaleY = new DoubleAnimation(0.65, 1.45, TimeSpan.FromMilliseconds(1150))
                {
                    EasingFunction = pulseEase
                };
                Storyboard.SetTarget(scaleY, DotConnectionPulseScale);
                Storyboard.SetTargetProperty(scaleY, new PropertyPath(ScaleTransform.ScaleYProperty));
                storyboard.Children.Add(scaleY);
            }

            if (DotConnectionPulseRing != null)
            {
                var ringOpacity = new DoubleAnimation(0.68, 0.0, TimeSpan.FromMilliseconds(1150))
                {
                    EasingFunction = pulseEase
                };
                Storyboard.SetTarget(ringOpacity, DotConnectionPulseRing);
                Storyboard.SetTargetProperty(ringOpacity, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(ringOpacity);
            }

            if (DotConnection != null)
            {
                // The dot and rail dot breathe from fully opaque down to 0.42 and back, using the
                // same sine ease.
                var dotOpacity = new DoubleAnimation(1.0, 0.42, TimeSpan.FromMilliseconds(650))
                {
                    AutoReverse = true,
                    EasingFunction = breathEase
                };
                Storyboard.SetTarget(dotOpacity, DotConnection);
                Storyboard.SetTargetProperty(dotOpacity, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(dotOpacity);
            }

            if (DotRailConnection != null)
            {
                var railOpacity = new DoubleAnimation(1.0, 0.42, TimeSpan.FromMilliseconds(650))
                {
                    AutoReverse = true,
                    EasingFunction = breathEase
                };
                Storyboard.SetTarget(railOpacity, DotRailConnection);
                Storyboard.SetTargetProperty(railOpacity, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(railOpacity);
            }

            _connectionPulseStoryboard = storyboard;
            // Starting the storyboard as controllable is what lets the later Stop(this) and
            // Remove(this) calls act on it.
            storyboard.Begin(this, isControllable: true);

            // The timer is created once and reused. Background priority keeps its ticks behind
            // input and rendering. Stop then Start restarts the interval, so the first dot change
            // comes a full 420 ms after "..." appears.
            if (_connectionStatusAnimTimer == null)
            {
                _connectionStatusAnimTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(420)
                };
                _connectionStatusAnimTimer.Tick += (_, _) => TickConnectionStatusEllipsis();
            }
            _connectionStatusAnimTimer.Stop();
            _connectionStatusAnimTimer.Start();
            _isConnectionStatusAnimating = true;
        }

        /// <summary>
        /// Stops the timer and storyboard. BeginAnimation with null then clears any remaining
        /// animation on each property, so the rest values set next take effect: dots fully opaque,
        /// ring hidden at zero opacity, scale back at its 0.65 start.
        /// </summary>
        private void StopConnectionStatusAnimation()
        {
            try { _connectionStatusAnimTimer?.Stop(); } catch { /* ignore */ }
            try
            {
                _connectionPulseStoryboard?.Stop(this);
                _connectionPulseStoryboard?.Remove(this);
            }
            catch { /* ignore */ }

            _connectionPulseStoryboard = null;

            if (DotConnection != null)
            {
                DotConnection.BeginAnimation(UIElement.OpacityProperty, null);
                DotConnection.Opacity = 1.0;
            }

            if (DotRailConnection != null)
            {
                DotRailConnection.BeginAnimation(UIElement.OpacityProperty, null);
                DotRailConnection.Opacity = 1.0;
            }

            if (DotConnectionPulseRing != null)
            {
                DotConnectionPulseRing.BeginAnimation(UIElement.OpacityProperty, null);
                DotConnectionPulseRing.Opacity = 0.0;
                DotConnectionPulseRing.Visibility = Visibility.Collapsed;
            }

            if (DotConnectionPulseScale != null)
            {
                DotConnectionPulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                DotConnectionPulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                DotConnectionPulseScale.ScaleX = 0.65;
                DotConnectionPulseScale.ScaleY = 0.65;
            }

            _isConnectionStatusAnimating = false;
            _connectionStatusAnimBaseText = string.Empty;
            _connectionStatusAnimDotStep = 0;
        }

        /// <summary>
        /// Colour comes from the text: a "Connected" prefix gives green; "expired", "Sign in" or
        /// "Signed out" anywhere gives red and the error state; anything else stays amber. The
        /// Connected check runs first. For example, "Offline" is amber and static, while
        /// "Reconnecting in 5s" is amber and animated.
        /// </summary>
        internal void UpdateStatusIndicator(string text)
        {
            // This is recorded before anything else, and the manual sync compares against it to
            // tell whether something else changed the status meanwhile.
            _lastConnectionStatusText = text;
            var accentKey = "Evtarel.Accent.Amber"; // Yellow/In progress
            bool errState = false;

            if (text.StartsWith("Connected", StringComparison.OrdinalIgnoreCase))
            {
                accentKey = "Evtarel.Accent.Green"; // Connected/Healthy
            }
            else if (text.Contains("expired", StringComparison.OrdinalIgnoreCase) ||
                     text.Contains("Sign in", StringComparison.OrdinalIgnoreCase) ||
                     text.Contains("Signed out", StringComparison.OrdinalIgnoreCase))
            {
                accentKey = "Evtarel.Accent.RedLight"; // Auth error/sign-in required
                errState = true;
            }

            var indicatorBrush = ThemePalette.CreateBrush(accentKey);
            DotConnection.Fill = indicatorBrush;
            if (DotRailConnection != null)
            {
                DotRailConnection.Fill = indicatorBrush;
                DotRailConnection.ToolTip = text;
            }

            TxtConnectionStatus.Foreground = ThemePalette.CreateBrush(errState
                ? "Evtarel.Accent.Red"
                : "Evtarel.Text.Muted");

            // Error texts never animate, even with a transient prefix: "Syncing, sign in required"
            // contains "sign in", so it is red and static.
            if (!errState && IsTransientConnectingStatus(text))
            {
                StartConnectionStatusAnimation(text, indicatorBrush);
                return;
            }

            // Any settled status stops the pulse first, and then shows the full text unchanged.
            StopConnectionStatusAnimation();
            TxtConnectionStatus.Text = text;
        }

        // ==========================================
        // AUTH / LOGIN / LOGOUT
        // ==========================================
        private void BtnConnectionStatus_Click(object sender, RoutedEventArgs e)
        {
            // Click handling takes the first match: a paused reauth opens the reauth overlay; no
            // token, or a status asking to sign in, opens the login overlay; otherwise a manual
            // sync starts.
            if (_session.IsReauthPaused)
            {
                OpenSoftReauthLoginOverlay();
                return;
            }

            if (!_session.Auth.HasAnyToken || 
                TxtConnectionStatus.Text.Contains("expired", StringComparison.OrdinalIgnoreCase) ||
                TxtConnectionStatus.Text.Contains("Sign in", StringComparison.OrdinalIgnoreCase))
            {
                EnsureLoginOverlay();
                return;
            }

            // This guard drops repeated clicks while a sync runs. The flag is cleared in the
            // finally block, so a failing sync does not leave it stuck.
            if (_isManualSyncInProgress)
            {
                return;
            }

            _isManualSyncInProgress = true;
            // The previous status is captured before "Syncing..." overwrites
            // _lastConnectionStatusText.
            var prevStatus = _lastConnectionStatusText;
            UpdateStatusIndicator("Syncing...");

            // Force realtime reconnect if disconnected
            if (!_session.IsRealtimeConnected)
            {
                // The reconnect is requested before the sync starts, and the reason string is
                // passed through to the session.
                _session.ForceReconnectRealtime("user_status_click");
            }

            RunUiAsync(async () =>
            {
                try
                {
                    await _session.SyncAllAsync();
                    SyncSelectedProjectCombo();
                    UpdateHeaderFromSession();
                }
                finally
                {
                    _isManualSyncInProgress = false;
                    // Restore prior state if SyncAllAsync didn't transition to active status (Connected/Error)
                    if (string.Equals(_lastConnectionStatusText, "Syncing...", StringComparison.Ordinal))
                    {
                        // The restore runs only when the status is still exactly "Syncing...", so
                        // any status set during the sync wins. Example: prevStatus "Offline", no
                        // new status arrived and realtime is down, so "Offline" returns. A blank
                        // prevStatus or "Syncing..." becomes "Offline", and a connected realtime
                        // link always gives "Connected".
                        UpdateStatusIndicator(_session.IsRealtimeConnected ? "Connected" : (string.IsNullOrWhiteSpace(prevStatus) || string.Equals(prevStatus, "Syncing...", StringComparison.Ordinal) ? "Offline" : prevStatus));
                    }
                }
            }, "BtnConnectionStatus_Click");
        }

        private void OnSessionRemoteDraftSynced(object? sender, RealtimeDraftSyncEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // The work is queued on the window's dispatcher because it touches _composerDrafts and
            // TxtComposer.
            Dispatcher.InvokeAsync(() =>
            {
                if (_allowClose)
                {
                    return;
                }

                var threadId = (e.ThreadId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(threadId))
                {
                    return;
                }

                // A blank incoming draft removes the cached entry instead of storing whitespace.
                // The cache is updated for every thread, even one that is not open.
                var incomingDraft = e.DraftText ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(incomingDraft))
                {
                    _composerDrafts[threadId] = incomingDraft;
                }
                else
                {
                    _composerDrafts.Remove(threadId);
                }

                // The thread counts as active when it matches either the draft thread id or the
                // selected dialog, ignoring case. The composer is not touched while a message is
                // being edited or a forward draft is active, so that content is not overwritten.
                var isActiveThread =
                    string.Equals(_activeDraftThreadId, threadId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_session?.SelectedDialog?.ThreadId, threadId, StringComparison.OrdinalIgnoreCase);
                if (!isActiveThread || _editingMessage != null || _session?.ActiveForwardDraft != null)
                {
                    return;
                }

                if (TxtComposer is null)
                {
                    return;
                }

                var currentText = TxtComposer.Text ?? string.Empty;
                // Identical text returns early, so the caret does not jump and no update runs.
                if (string.Equals(currentText, incomingDraft, StringComparison.Ordinal))
                {
                    return;
                }

                // The flag lets handlers that read _suppressComposerDraftTyping tell this change
                // apart from typing. The finally block clears it even if the assignment throws,
                // and the caret moves to the end of the new text.
                _suppressComposerDraftTyping = true;
                try
                {
                    TxtComposer.Text = incomingDraft;
                    TxtComposer.CaretIndex = incomingDraft.Length;
                }
                finally
                {
                    _suppressComposerDraftTyping = false;
                }

                // Button states depend on the composer text, so they are refreshed after it
                // changes.
                UpdateComposerPrimaryActionUi();
                UpdateComposerExpandButtonVisibility();
                UpdateComposerAiButtonVisibility();
            });
        }

        private void OnSessionIncomingNotification(object? sender, DiscussMessageItem msg)
        {
            // Suppress tray/toast while OS is locked
            if (_isWorkstationLocked || !_notifications.CanShowDesktopAlerts())
            {
                return;
            }

            var senderName = msg.Sender ?? string.Empty;
            var previewText = DiscussDialogItem.BuildNotificationPreviewText(msg);
            var threadMeta = _session.GetThreadNotificationMeta(msg.ThreadId, msg);
            var chatLabel = threadMeta.ChannelLabel;
            // The chat label is blanked for direct chats, or when it only repeats the sender. For
            // example, sender "Support" and label " support" are equal after trimming and ignoring
            // case, so the label is cleared.
            if (msg.EffectiveIsDirectThread ||
                threadMeta.IsDirectMessage ||
                (!string.IsNullOrWhiteSpace(chatLabel) &&
                 string.Equals(chatLabel.Trim(), senderName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                chatLabel = string.Empty;
            }

            // Flashing happens before the app-lock check, so masked notifications still flash a
            // hidden, minimized or inactive window.
            if (!IsVisible || WindowState == WindowState.Minimized || !IsActive)
            {
                DiscussNotificationService.FlashWindow(this, true);
            }

            // While the app lock masks notifications, a fixed title and body are shown and no
            // sender, preview, chat label or thread id is passed. Clicking the toast restores the
            // window through BeginInvoke.
            if (ShouldMaskNotificationsForAppLock())
            {
                _notifications.ShowMessageNotification(
                    title: "EVTAREL Discuss",
                    previewText: "New message (App is locked)",
                    projectFile: string.Empty,
                    taskId: string.Empty,
                    chatLabel: string.Empty,
                    showNativeToastAction: (_, _, _) => _onInteractiveNotificationToast.Invoke(
                        "EVTAREL Discuss",
                        "New message (App is locked)",
                        () => Dispatcher.BeginInvoke(new Action(() => _restoreMainWindow?.Invoke()))),
                    accountIdentity: _session.Auth.Username,
                    avatarSeedId: 0L,
                    avatarInitials: "PM",
                    isAlert: false,
                    threadId: null
                );
                return;
            }

            // Direct chats use the thread's avatar initials and seed, the "NON_PROJECT" project
            // file, and fall back to ThreadId when TaskId is blank. Other chats build initials
            // from the sender, or from the chat label when the sender is blank, and use seed 0
            // with the message's own TaskId.
            var isDirect = msg.EffectiveIsDirectThread || threadMeta.IsDirectMessage;
            var avatarInitials = isDirect && !string.IsNullOrWhiteSpace(threadMeta.AvatarInitials)
                ? threadMeta.AvatarInitials
                : TelegramToastCardItem.BuildInitials(!string.IsNullOrWhiteSpace(senderName) ? senderName : chatLabel);
            var avatarSeedId = isDirect ? threadMeta.AvatarSeedId : 0L;
            var projectFile = isDirect ? "NON_PROJECT" : msg.ProjectFile;
            var taskIdentifier = isDirect
                ? (!string.IsNullOrWhiteSpace(msg.TaskId) ? msg.TaskId : msg.ThreadId)
                : msg.TaskId;

            // Critical threads are shown as alerts, and the toast action passes title, body and
            // click callback through unchanged.
            _notifications.ShowMessageNotification(
                senderName,
                previewText,
                chatLabel,
                projectFile,
                taskIdentifier,
                showNativeToastAction: (title, fallbackBody, onClick) =>
                    _onInteractiveNotificationToast.Invoke(title, fallbackBody, onClick),
                accountIdentity: _session.Auth.Username,
                avatarSeedId: avatarSeedId,
                avatarInitials: avatarInitials,
                isAlert: threadMeta.IsCritical,
                threadId: msg.ThreadId);
        }

        internal void BtnBubblePip_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement fe || fe.Tag is not DiscussMessageItem msg || !msg.IsVideoMedia)
            {
                return;
            }

            // The thread and session generation are captured before awaiting. Afterwards the
            // method bails if the window is closing, locked, on the login overlay or signed out,
            // or if the generation or selected thread changed, or the file is missing. A stale
            // click therefore never opens a video over another context.
            var startTid = _session.SelectedDialog?.ThreadId;
            var startGen = _session.SessionGeneration;
            _ = RunUiAsync(async () =>
            {
                var (gallery, idx) = BuildVisualMediaGallery(msg);
                var path = await ResolveAttachmentPathAsync(msg);
                if (_allowClose || IsAppLockOverlayOpen || IsLoginOverlayOpen || _appLockService.IsLocked || !_session.Auth.HasAnyToken || startGen != _session.SessionGeneration ||
                    !string.Equals(_session.SelectedDialog?.ThreadId, startTid, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return;
                }

                await VideoPipWindow.OpenOrReplaceAsync(this, gallery, idx, path, _session.Media, _session.Api);
            }, "BtnBubblePip_Click");
        }

        /// <summary>
        /// Clicks go to the first matching case: selection mode and clicks inside buttons are
        /// ignored; an image without a thumbnail may go to the session's preview toggle; other
        /// visual media open the overlay; a file still downloading is ignored; an undownloaded file
        /// runs the primary action; everything else opens.
        /// </summary>
        internal void MediaAttachment_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_session.IsMessageSelectionMode)
            {
                return;
            }

            if (IsClickInsideButton(e.OriginalSource))
            {
                return;
            }

            if (sender is not FrameworkElement fe || fe.Tag is not DiscussMessageItem msg)
            {
                return;
            }

            // The click is marked handled only when the session takes it. Otherwise it falls
            // through to the visual-media branch.
            if (msg.IsImageMedia && !msg.HasThumbnail && _session.HandlePhotoPreviewClickOrToggle(msg))
            {
                e.Handled = true;
                return;
            }

            if (msg.IsVisualMedia)
            {
                var (gallery, idx) = BuildVisualMediaGallery(msg);
                OpenOrFocusMediaOverlay(gallery, idx);
                AttachPhotoScanTriggerToActiveMediaOverlay();
                return;
            }

            // A click on the body during a download returns here, so it never reaches the primary
            // action that would cancel the download.
            if (msg.IsFileMedia && msg.IsAttachmentDownloading)
            {
                return;
            }

            _ = RunUiAsync(async () =>
            {
                // The download state is checked again inside the queued work, because it can
                // change before this runs.
                if (msg.IsFileMedia && !msg.IsAttachmentDownloaded)
                {
                    await ExecuteAttachmentPrimaryActionAsync(msg);
                    return;
                }

                await OpenAttachmentMessageAsync(msg);
            }, "MediaAttachment_MouseLeftButtonUp");
        }

        internal void BtnAttachmentAction_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement fe || fe.Tag is not DiscussMessageItem msg)
            {
                return;
            }

            // The action button always goes through the primary action, so unlike a body click it
            // cancels uploads or downloads in progress.
            _ = RunUiAsync(() => ExecuteAttachmentPrimaryActionAsync(msg), "BtnAttachmentAction_Click");
        }

        internal void BtnShowAttachmentInFolder_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not FrameworkElement fe || fe.Tag is not DiscussMessageItem msg)
            {
                return;
            }

            ShowAttachmentInFolder(msg);
        }

        /// <summary>
        /// The state is checked in this order: uploading cancels the upload, downloading cancels
        /// the download, downloaded opens the file, otherwise the file is downloaded. A message
        /// flagged as both uploading and downloaded therefore gets its upload cancelled.
        /// </summary>
        private async Task ExecuteAttachmentPrimaryActionAsync(DiscussMessageItem msg)
        {
            if (msg.IsAttachmentUploading)
            {
                _session.CancelPendingAttachmentUpload(msg);
                return;
            }

            if (msg.IsAttachmentDownloading)
            {
                _session.CancelAttachmentDownload(msg);
                return;
            }

            if (msg.IsAttachmentDownloaded)
            {
                await OpenAttachmentMessageAsync(msg);
                return;
            }

            await DownloadAndSaveAttachmentToUserFolderAsync(msg, false);
        }
    }
}
