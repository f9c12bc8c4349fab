/*
 * Drives the call modal card and the minimized call banners of the main window from the session's
 * call state. UpdateIncomingCallBanner and UpdateActiveCallBanner pick between
 * ShowCallModalSurface and the banner control using the shared _callModalMinimized flag, which
 * they reset whenever a new call id appears. A null incoming call, or an active status without a
 * call, tears the surfaces down. Incoming calls also start the ringtone and show a popup, and they
 * flash the window and raise a toast when it is hidden, minimized or inactive;
 * ClearIncomingCallAlerts undoes all four. ExpandCallModal and FocusIncomingCallIfPending clear
 * the flag and rerun an update so the card comes back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        /// <summary>
        /// An active call takes precedence over a pending incoming one. If neither exists, nothing
        /// is shown and only the flag changes.
        /// </summary>
        internal void ExpandCallModal()
        {
            // This must be cleared before either update call, because both read the flag to choose
            // the card over the banner.
            _callModalMinimized = false;
            ActiveCallStatus status = _session.Calls.GetCurrentStatus();
            if (status.HasCall)
            {
                UpdateActiveCallBanner(status);
                return;
            }

            var incoming = _session.Calls.PendingIncomingCall;
            if (incoming != null) UpdateIncomingCallBanner(incoming);
        }

        /// <summary>
        /// Stops the pulse and collapses both the inner overlay and its host, writing Visibility
        /// only when it differs. The overlay step is skipped when the control has not been created
        /// yet.
        /// </summary>
        private void CloseCallModal()
        {
            CallModalOverlayControl overlay = _callModalOverlayControl;
            if (overlay != null)
            {
                overlay.SetPulseActive(false);
                if (overlay.CallModalOverlay.Visibility != Visibility.Collapsed)
                {
                    overlay.CallModalOverlay.Visibility = Visibility.Collapsed;
                }
            }
            if (HostCallModalOverlay.Visibility != Visibility.Collapsed)
            {
                HostCallModalOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clicking the backdrop outside the card minimizes rather than closes, so the call
        /// continues as a banner.
        /// </summary>
        internal void CallModalBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MinimizeCallModal();
        }

        internal void PnlActiveCallBanner_ExpandClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the routed event handled keeps the click from bubbling further up the tree
            // after the banner consumes it.
            e.Handled = true;
            ExpandCallModal();
        }

        internal void PnlIncomingCallBanner_ExpandClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ExpandCallModal();
        }

        /// <summary>
        /// Fills every text, icon and style on the card on each call, so repeated updates simply
        /// overwrite it. The open animation runs only when the card was not already fully visible.
        /// </summary>
        private void ShowCallModalSurface(string kindLabel, string title, string stateText, string subtitle,
            bool isIncoming, bool isVideo, bool isGroupCall, bool isMuted, bool isCameraOn, bool isPulseActive)
        {
            var overlay = EnsureCallModalOverlay();
            bool wasOpen = HostCallModalOverlay.Visibility == Visibility.Visible &&
                           overlay.CallModalOverlay.Visibility == Visibility.Visible;

            overlay.TxtCallModalKind.Text = kindLabel;
            overlay.TxtCallModalTitle.Text = title;
            overlay.TxtCallModalInitials.Text = ComputeCallInitials(title);
            overlay.TxtCallModalState.Text = stateText;
            overlay.TxtCallModalSubtitle.Text = subtitle;

            // Group takes priority over video, so a group video call gets GeoUsers. If the
            // resource is missing, the badge keeps its previous geometry.
            string badgeGeo = isGroupCall ? "GeoUsers" : (isVideo ? "GeoVideo" : "GeoPhone");
            if (TryFindResource(badgeGeo) is Geometry geo)
                overlay.PathCallModalAvatarBadgeIcon.Data = geo;

            // An incoming call is always green. Otherwise the colon test matches the isPulse test
            // in UpdateActiveCallBanner, so for active calls the green dot and the stopped pulse
            // always appear together.
            string dotTok = isIncoming ? "Evtarel.Accent.Green"
                : (stateText.Contains(':') ? "Evtarel.Accent.Green" : "Evtarel.Accent.Blue");
            // A resource reference, unlike a fixed brush, makes the dot follow later changes to
            // the dictionary entry.
            overlay.EllipseCallModalStatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, dotTok);

            overlay.PnlCallModalIncomingControls.Visibility = isIncoming ? Visibility.Visible : Visibility.Collapsed;
            overlay.PnlCallModalActiveControls.Visibility = isIncoming ? Visibility.Collapsed : Visibility.Visible;

            if (!isIncoming)
            {
                overlay.TxtCallModalMuteLabel.Text = isMuted ? "Unmute" : "Mute";
                overlay.BtnCallModalMute.ToolTip = isMuted ? "Unmute" : "Mute";
                // Unlike the badge, a missing resource here sets Data to null through the as-cast.
                overlay.PathCallModalMuteIcon.Data = TryFindResource(isMuted ? "GeoMicOff" : "GeoMic") as Geometry;
                if (TryFindResource(isMuted ? "SolidRedCircleIconButtonStyle" : "GlassCircleCallButtonStyle") is Style muteStyle)
                    overlay.BtnCallModalMute.Style = muteStyle;

                overlay.TxtCallModalCameraLabel.Text = isCameraOn ? "Cam On" : "Camera";
                if (TryFindResource(isCameraOn ? "SolidGreenCircleIconButtonStyle" : "GlassCircleCallButtonStyle") is Style camStyle)
                    overlay.BtnCallModalCamera.Style = camStyle;

                // The chip text is set even when hidden, so it is already correct once the camera
                // turns on.
                overlay.BtnCallModalLiveChip.Visibility = isCameraOn ? Visibility.Visible : Visibility.Collapsed;
                overlay.TxtCallModalLiveChip.Text = isGroupCall ? "Group Video Live" : "Camera Live";
            }
            else
            {
                // The mute and camera controls are left untouched here, since their panel is
                // collapsed for incoming calls.
                overlay.BtnCallModalLiveChip.Visibility = Visibility.Collapsed;
            }

            overlay.CallModalOverlay.Visibility = Visibility.Visible;
            HostCallModalOverlay.Visibility = Visibility.Visible;

            overlay.SetPulseActive(isPulseActive);

            // wasOpen was captured before the visibility writes above, so a first show animates
            // and later refreshes of an open card do not.
            if (!wasOpen)
            {
                DiscussMotionHelper.AnimateModalOpen(overlay.CallModalCard, overlay.CallModalOverlay, 8d);
            }
        }

        /// <summary>
        /// A null argument means no call is pending. The modal is closed only when no active call
        /// exists, because an active call uses the same card.
        /// </summary>
        private void UpdateIncomingCallBanner(IncomingCallState? inc)
        {
            if (inc == null)
            {
                // Forgetting the id makes a later call with the same id count as new, which resets
                // the minimized choice.
                _lastIncomingCallModalId = null;
                if (_callBannersControl is not null)
                {
                    _callBannersControl.PnlIncomingCallBanner.Visibility = Visibility.Collapsed;
                    SyncCallBannersHostVisibility();
                }
                ClearIncomingCallAlerts();
                if (!_session.Calls.HasActiveCall)
                {
                    _callModalMinimized = false;
                    CloseCallModal();
                }
                return;
            }

            // A new call id (compared case-insensitively) reopens the full card even if the
            // previous call was minimized. The same id keeps the user's choice across repeated
            // updates.
            if (!string.Equals(_lastIncomingCallModalId, inc.CallId, StringComparison.OrdinalIgnoreCase))
            {
                _lastIncomingCallModalId = inc.CallId;
                _callModalMinimized = false;
            }

            string kind = inc.IsGroupCall ? "Group Call" : (inc.IsVideo ? "Video Call" : "Voice Call");
            string name = string.IsNullOrWhiteSpace(inc.CallerUsername) ? "EVTAREL Member" : inc.CallerUsername;
            string sub = FormatCallDisplaySubtitle(inc.IsGroupCall, inc.IsVideo, inc.ProjectFile, inc.Wbs, inc.TaskName);

            // The card is used only when there is no active call, the user has not minimized it,
            // and the window is visible and not minimized. For example, a call arriving during
            // another call always goes to the banner.
            if (!_session.Calls.HasActiveCall && !_callModalMinimized && IsVisible && WindowState != WindowState.Minimized)
            {
                if (_callBannersControl is not null)
                {
                    _callBannersControl.PnlIncomingCallBanner.Visibility = Visibility.Collapsed;
                    SyncCallBannersHostVisibility();
                }
                ShowCallModalSurface(
                    "INCOMING " + kind.ToUpperInvariant(),
                    name,
                    "Incoming call...",
                    sub,
                    isIncoming: true,
                    isVideo: inc.IsVideo,
                    isGroupCall: inc.IsGroupCall,
                    isMuted: false,
                    isCameraOn: false,
                    isPulseActive: true);
            }
            else
            {
                var bannersInc = EnsureCallBannersControl();
                bannersInc.TxtIncomingCallTitle.Text = "Incoming " + kind + " from " + name;
                bannersInc.TxtIncomingCallSub.Text = sub;
                bannersInc.PnlIncomingCallBanner.Visibility = Visibility.Visible;
                SyncCallBannersHostVisibility();
            }

            // With the workstation locked or desktop alerts disabled, only the card or banner
            // above is updated; there is no ring, popup, flash or toast.
            if (_isWorkstationLocked || !_notifications.CanShowDesktopAlerts()) return;

            _ringtoneService.StartRinging(inc.CallId);
            ShowOrUpdateIncomingCallPopup(inc);
            // Flashing and the toast are added only when the user may not be looking at the
            // window; the ring and popup happen regardless.
            if (!IsVisible || WindowState == WindowState.Minimized || !IsActive)
            {
                global::EVTAREL.Discuss.Services.DiscussNotificationService.FlashWindow(this, flash: true);

                // The WBS is shown in brackets unless it is blank or "DM". For example, Wbs "1.2"
                // and TaskName "Pour" give "[1.2] Pour".
                string detailIncoming = !string.IsNullOrWhiteSpace(inc.Wbs) && !string.Equals(inc.Wbs, "DM", StringComparison.OrdinalIgnoreCase)
                    ? $"[{inc.Wbs}] {inc.TaskName}" : inc.TaskName;
                // Group calls get their own wording. Non-group calls reuse kind, giving for
                // example "Incoming Video Call".
                string titleIncoming = inc.IsGroupCall ? (inc.IsVideo ? "Incoming Group Video Call" : "Incoming Group Call") : "Incoming " + kind;
                // Only a TaskId starting with "dm_" is passed as the direct-message thread; any
                // other id becomes an empty string.
                string dmThreadForToast = !string.IsNullOrWhiteSpace(inc.TaskId) &&
                    inc.TaskId.StartsWith("dm_", StringComparison.OrdinalIgnoreCase)
                    ? inc.TaskId
                    : string.Empty;
                // The body is the bare title when the detail is blank or the subtitle is just
                // "Voice Call" or "Video Call"; otherwise it is "title · detail".
                _notifications.ShowIncomingCallToast(
                    name,
                    string.IsNullOrWhiteSpace(detailIncoming) || sub == "Voice Call" || sub == "Video Call"
                        ? titleIncoming
                        : $"{titleIncoming} · {detailIncoming}",
                    inc.ProjectFile, inc.TaskId, inc.CallId,
                    (title, fallbackBody, onClick) => _onInteractiveNotificationToast(title, fallbackBody, onClick),
                    _session.Auth.Username,
                    dmThreadForToast);
            }
        }

        /// <summary>
        /// Restores the main window and shows the call modal for the pending incoming call.
        /// If <paramref name="callId"/> is set, the pending call must have that id.
        /// </summary>
        public void FocusIncomingCallIfPending(string? callId, string? accountUsername = null)
        {
            // A request for a different signed-in account is ignored, and a blank account skips
            // this check.
            if (!string.IsNullOrWhiteSpace(accountUsername) &&
                !string.Equals(_session.Auth.Username, accountUsername, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var pending = _session.Calls.PendingIncomingCall;
            if (pending is null) return;
            // A blank callId matches any pending call; otherwise it is trimmed and compared
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(callId) &&
                !string.Equals(pending.CallId, callId!.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The window is shown and restored before the update because UpdateIncomingCallBanner
            // picks the card only for a visible, non-minimized window.
            _callModalMinimized = false;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            UpdateIncomingCallBanner(pending);
        }

        /// <summary>
        /// The popup window is created once and reused for later updates. Its Closed handler clears
        /// the field, so the next incoming call builds a fresh window, and exceptions from creating
        /// or showing it are swallowed.
        /// </summary>
        private void ShowOrUpdateIncomingCallPopup(IncomingCallState inc)
        {
            try
            {
                if (_incomingCallPopup is null)
                {
                    var popup = new IncomingCallPopupWindow();
                    // Accept and decline run through RunUiAsync, with their labels, as discarded
                    // tasks, so the click handler returns at once.
                    popup.AcceptRequested += (_, _) => _ = RunUiAsync(() => _session.Calls.AcceptIncomingCallAsync(), "IncomingCallAccept");
                    popup.DeclineRequested += (_, _) => _ = RunUiAsync(() => _session.Calls.DeclineIncomingCallAsync(), "IncomingCallDecline");
                    popup.FocusMainRequested += (_, _) => _restoreMainWindow?.Invoke();
                    popup.Closed += (_, _) => _incomingCallPopup = null;
                    _incomingCallPopup = popup;
                }

                _incomingCallPopup.UpdateCall(inc);
                if (!_incomingCallPopup.IsVisible) _incomingCallPopup.Show();
            }
            catch (Exception)
            {
            }
        }

        private void CloseIncomingCallPopup()
        {
            // The field is cleared before Close, so the Closed handler setting it to null again
            // has no effect.
            var popup = _incomingCallPopup;
            _incomingCallPopup = null;
            if (popup is null) return;
            try { popup.Close(); } catch { }
        }


        /// <summary>
        /// Each step has its own try, so one failing step does not skip the others.
        /// </summary>
        private void ClearIncomingCallAlerts()
        {
            try { _ringtoneService.StopRinging(); } catch { }
            try { CloseIncomingCallPopup(); } catch { }
            try { _notifications.ClearIncomingCallToast(); } catch { }
            try { global::EVTAREL.Discuss.Services.DiscussNotificationService.FlashWindow(this, flash: false); } catch { }
        }

        /// <summary>
        /// With no call, everything tied to the active call is torn down and the group banner is
        /// refreshed from _session.ActiveGroupCall. With a call, the incoming alerts and banners
        /// are cleared and either the card or the active banner is filled.
        /// </summary>
        private void UpdateActiveCallBanner(ActiveCallStatus status)
        {
            if (!status.HasCall)
            {
                _lastActiveCallModalId = null;
                _callModalMinimized = false;
                CloseCallModal();
                if (_callBannersControl is not null)
                {
                    _callBannersControl.PnlActiveCallBanner.Visibility = Visibility.Collapsed;
                    SyncCallBannersHostVisibility();
                }
                UpdateGroupCallBanner(_session.ActiveGroupCall);
                return;
            }

            // Once a call is active, any ringing, popup, toast and flash left from the incoming
            // phase are stopped.
            ClearIncomingCallAlerts();
            if (_callBannersControl is not null)
            {
                _callBannersControl.PnlIncomingCallBanner.Visibility = Visibility.Collapsed;
                // Host visibility is not synced here; both branches below sync it after changing
                // the active banner.
                _callBannersControl.PnlGroupCallBanner.Visibility = Visibility.Collapsed;
            }

            if (!string.Equals(_lastActiveCallModalId, status.CallId, StringComparison.OrdinalIgnoreCase))
            {
                _lastActiveCallModalId = status.CallId;
                _callModalMinimized = false;
            }

            // Prefer banner subtitle only if it still looks like a project-backed session.
            string cleanSub = FormatCallDisplaySubtitle(
                status.IsGroupCall,
                status.IsVideo,
                status.ProjectFile,
                wbs: null,
                taskName: status.IsGroupCall ? status.Title : null);
            // The session's subtitle replaces the formatted one unless it is blank or contains
            // NON_PROJECT.
            if (!string.IsNullOrWhiteSpace(status.Subtitle) &&
                status.Subtitle.IndexOf("NON_PROJECT", StringComparison.OrdinalIgnoreCase) < 0 &&
                !string.Equals(status.Subtitle.Trim(), "[DM] NON_PROJECT", StringComparison.OrdinalIgnoreCase))
            {
                cleanSub = status.Subtitle;
            }
            _activeCallBannerCleanSubtitle = cleanSub;

            // While minimized, the card is closed and the banner shows the title and "StateLabel ·
            // subtitle" with the same mute and camera styling the card uses.
            if (_callModalMinimized)
            {
                CloseCallModal();
                var banners = EnsureCallBannersControl();
                banners.TxtActiveCallTitle.Text = status.Title;
                banners.TxtActiveCallState.Text = status.StateLabel + " · " + cleanSub;
                banners.TxtMuteLabel.Text = status.IsMuted ? "Unmute" : "Mute";
                banners.BtnToggleMute.ToolTip = status.IsMuted ? "Unmute" : "Mute";
                banners.PathMuteIcon.Data = TryFindResource(status.IsMuted ? "GeoMicOff" : "GeoMic") as Geometry;
                if (TryFindResource(status.IsMuted ? "SolidRedCircleIconButtonStyle" : "GlassCircleCallButtonStyle") is Style muteStyle)
                    banners.BtnToggleMute.Style = muteStyle;

                if (banners.BtnCallCamera is not null)
                {
                    string camToken = status.IsCameraOn ? "SolidGreenCircleIconButtonStyle" : "GlassCircleCallButtonStyle";
                    if (TryFindResource(camToken) is Style camStyle)
                    {
                        banners.BtnCallCamera.Style = camStyle;
                    }
                }

                banners.PnlActiveCallBanner.Visibility = Visibility.Visible;
                SyncCallBannersHostVisibility();
            }
            else
            {
                if (_callBannersControl is not null)
                {
                    _callBannersControl.PnlActiveCallBanner.Visibility = Visibility.Collapsed;
                    SyncCallBannersHostVisibility();
                }
                string kind = status.IsGroupCall ? (status.IsVideo ? "GROUP VIDEO" : "GROUP CALL")
                            : (status.IsVideo ? "VIDEO CALL" : "VOICE CALL");

                // The pulse runs while the state label has no colon. A label containing a colon
                // stops it and, through the same test, turns the dot green.
                bool isPulse = !status.StateLabel.Contains(':');

                ShowCallModalSurface(
                    kind,
                    status.Title,
                    status.StateLabel,
                    cleanSub,
                    isIncoming: false,
                    isVideo: status.IsVideo,
                    isGroupCall: status.IsGroupCall,
                    isMuted: status.IsMuted,
                    isCameraOn: status.IsCameraOn,
                    isPulseActive: isPulse);
            }
        }

        /// <summary>
        /// Walks up from start and returns the first ComboBox whose drop-down is open, or null if
        /// none is found or start is null. Visual and 3D elements are climbed through the visual
        /// tree; other nodes, which have no visual parent, are climbed through the logical tree.
        /// </summary>
        private static ComboBox? FindOpenComboBox(DependencyObject? start)
        {
            DependencyObject? current = start;
            while (current is not null)
            {
                if (current is ComboBox combo && combo.IsDropDownOpen) return combo;
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
