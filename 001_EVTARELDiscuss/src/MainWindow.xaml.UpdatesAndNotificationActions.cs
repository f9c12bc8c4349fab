/*
 * Drives the in-app update experience and routes outside links and notification actions into the
 * chat session. Update service events repaint the title pill and the sidebar update bar.
 * ExecuteRestartForUpdate checks whether the scheduling tool is running and whether a call is
 * active before LaunchRestartForUpdate hands off to the service. While the service is in
 * WaitingForMsProject, a 4-second timer polls for the tool to close. A blocking modal with its own
 * 1-second timer lets the user retry, apply only the chat app, or defer. External targets and
 * toast actions act only when the signed-in account matches the account they name.
 */
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Controls.Overlays;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs on every update service event. It always rewrites the title pill and its tooltip, then
    /// picks the sidebar bar's look by state. States not listed in the switch fall to default,
    /// which hides the bar.
    /// </summary>
    private void OnUpdateStateChanged(DesktopUpdateStatusEventArgs ev)
    {
        // Every state transition is recorded in the sentinel breadcrumb bag so a crash
        // bundle can include what the update service was doing at the moment of the crash.
        DiscussSentinelService.Shared.RecordBreadcrumb("update", $"{ev.State}: {ev.Message}");

        // Only the most recent event is kept; each call overwrites the previous one.
        _lastUpdateStatusEvent = ev;
        TxtTitleVersionPill.Text = "v" + _updateService.CurrentVersion;
        // The tooltip joins the version and build id with a fixed literal in parentheses. It then
        // appends either the event message or a click-to-check hint when the message is blank.
        string buildPillLabel = "EVTAREL Discuss v" + _updateService.CurrentVersion + " • Build " + _updateService.CurrentBuildId + " (" + "ef1ded6" + ")";
        BtnTitleVersionPill.ToolTip = string.IsNullOrWhiteSpace(ev.Message)
            ? buildPillLabel + " — Click to check for updates"
            : buildPillLabel + " — " + ev.Message;
        // The header "Update Now" pill is retired entirely. The only in-app path to apply an
        // update is the sidebar "Restart to Update" bar.
        BtnTitleUpdateAction.Visibility = Visibility.Collapsed;

        // Any state other than WaitingForMsProject stops the 4-second watcher, so it never
        // outlives the waiting state. For example, WaitingForMsProject followed by ReadyToInstall
        // stops it here, while the waiting branch below starts it again.
        if (ev.State != DesktopUpdateState.WaitingForMsProject)
        {
            StopDeferredMsProjectWatchTimer();
        }

        switch (ev.State)
        {
            case DesktopUpdateState.Checking:
            case DesktopUpdateState.Downloading:
                SolidColorBrush checkingBgBrush = ThemePalette.CreateBrush("Evtarel.Soft.BlueBg");
                SolidColorBrush checkingBorderBrush = ThemePalette.CreateBrush("Evtarel.Surface.SelectedBorder");
                SolidColorBrush checkingFgBrush = ThemePalette.CreateBrush("Evtarel.Soft.BlueFg");
                // Worked cases: Downloading with percent 42 gives "Downloading update... 42%".
                // Downloading with a null or 0 percent drops the number. Checking always gives
                // "Checking...".
                string checkingLabel = ev.State == DesktopUpdateState.Downloading
                    ? (ev.DownloadProgressPercent is int checkingPercent && checkingPercent > 0
                        ? $"Downloading update... {checkingPercent}%"
                        : "Downloading update...")
                    : "Checking...";

                // The bar is only drawn when all three named elements are non-null; otherwise the
                // event is still recorded above but nothing in the sidebar changes.
                if (PnlSidebarUpdateBar is not null && BtnSidebarRestartUpdate is not null && TxtSidebarRestartUpdate is not null)
                {
                    // A background Checking event does not show the bar, while Downloading always
                    // does. When neither condition holds, the bar keeps whatever it showed before.
                    if (ev.UserInitiated || ev.State == DesktopUpdateState.Downloading)
                    {
                        BtnSidebarRestartUpdate.Background = checkingBgBrush;
                        BtnSidebarRestartUpdate.BorderBrush = checkingBorderBrush;
                        BtnSidebarRestartUpdate.Foreground = checkingFgBrush;
                        TxtSidebarRestartUpdate.Text = checkingLabel;
                        BtnSidebarRestartUpdate.ToolTip = ev.Message;
                        PnlSidebarUpdateBar.Visibility = Visibility.Visible;
                    }
                }

                break;

            case DesktopUpdateState.ReadyToInstall:
                SolidColorBrush readyBgBrush = ThemePalette.CreateBrush("Evtarel.Accent.GreenButton");
                SolidColorBrush readyBorderBrush = ThemePalette.CreateBrush("Evtarel.Accent.GreenButtonHover");
                SolidColorBrush readyFgBrush = ThemePalette.CreateBrush("Evtarel.Text.OnAccent");
                // With a blank suffix the label is just "Restart to Update". A suffix such as
                // "v2.1" gives "Restart to Update (v2.1)".
                string readyVersionSuffix = FormatUpdateDisplayVersion(ev.Manifest);
                string readyLabel = "Restart to Update";
                string readyTooltip = "Click to install the downloaded update and restart EVTAREL Discuss";

                if (PnlSidebarUpdateBar is not null && BtnSidebarRestartUpdate is not null && TxtSidebarRestartUpdate is not null)
                {
                    BtnSidebarRestartUpdate.Background = readyBgBrush;
                    BtnSidebarRestartUpdate.BorderBrush = readyBorderBrush;
                    BtnSidebarRestartUpdate.Foreground = readyFgBrush;
                    TxtSidebarRestartUpdate.Text = readyLabel + (string.IsNullOrWhiteSpace(readyVersionSuffix) ? string.Empty : " (" + readyVersionSuffix + ")");
                    BtnSidebarRestartUpdate.ToolTip = readyTooltip;
                    PnlSidebarUpdateBar.Visibility = Visibility.Visible;
                }

                break;

            case DesktopUpdateState.WaitingForMsProject:
                SolidColorBrush waitBgBrush = ThemePalette.CreateBrush("Evtarel.Soft.BlueBg");
                SolidColorBrush waitBorderBrush = ThemePalette.CreateBrush("Evtarel.Surface.SelectedBorder");
                SolidColorBrush waitFgBrush = ThemePalette.CreateBrush("Evtarel.Soft.BlueFg");
                // The label tells a queued scheduler add-in update apart from a chat app update
                // that is still waiting for the scheduling tool to close.
                string waitLabel = _updateService.HasPendingSchedulerUpdate
                    ? "Waiting for MS Project (Scheduler)"
                    : "Waiting for MS Project…";

                if (PnlSidebarUpdateBar is not null && BtnSidebarRestartUpdate is not null && TxtSidebarRestartUpdate is not null)
                {
                    BtnSidebarRestartUpdate.Background = waitBgBrush;
                    BtnSidebarRestartUpdate.BorderBrush = waitBorderBrush;
                    BtnSidebarRestartUpdate.Foreground = waitFgBrush;
                    TxtSidebarRestartUpdate.Text = waitLabel;
                    BtnSidebarRestartUpdate.ToolTip = string.IsNullOrWhiteSpace(ev.Message)
                        ? "Close Microsoft Project to finish applying the queued update"
                        : ev.Message;
                    PnlSidebarUpdateBar.Visibility = Visibility.Visible;
                }

                // Pairs with the stop at the top of the method. The start routine skips Start when
                // the timer is already enabled, so repeated waiting events do not push the next
                // poll back.
                StartDeferredMsProjectWatchTimer();
                break;

            // A background check that finds nothing hides the bar quietly; only a user-started
            // check gets the up-to-date toast with version and build.
            case DesktopUpdateState.UpToDate:
                if (PnlSidebarUpdateBar is not null)
                {
                    PnlSidebarUpdateBar.Visibility = Visibility.Collapsed;
                }

                if (ev.UserInitiated)
                {
                    ShowChatToast($"EVTAREL Discuss is up to date (v{_updateService.CurrentVersion} • Build {_updateService.CurrentBuildId})", isError: false);
                }

                break;

            // Errors always hide the bar. A toast appears only for a user-started action that
            // carries a non-blank message, so background failures stay silent.
            case DesktopUpdateState.Error:
                if (PnlSidebarUpdateBar is not null)
                {
                    PnlSidebarUpdateBar.Visibility = Visibility.Collapsed;
                }

                if (ev.UserInitiated && !string.IsNullOrWhiteSpace(ev.Message))
                {
                    ShowChatToast(ev.Message, isError: true);
                }

                break;

            default:
                if (PnlSidebarUpdateBar is not null)
                {
                    PnlSidebarUpdateBar.Visibility = Visibility.Collapsed;
                }

                break;
        }
    }

    /// <summary>
    /// Clears the deferred flag first. If the service is still waiting on the scheduling tool, it
    /// shows a waiting toast instead of the ready toast. Otherwise the toast points at the sidebar
    /// bar, falling back to the current version when the manifest gives no display label.
    /// </summary>
    private void OnUpdateReadyForPrompt(DesktopUpdateManifest manifest)
    {
        _hasDeferredUpdatePrompt = false;

        if (_updateService.State == DesktopUpdateState.WaitingForMsProject)
        {
            ShowChatToast("Update waiting — close Microsoft Project to apply", isError: false);
            return;
        }

        // The update is installed from the Restart to Update bar at the bottom left.
        string updateVersionLabel = FormatUpdateDisplayVersion(manifest);
        if (string.IsNullOrWhiteSpace(updateVersionLabel))
        {
            updateVersionLabel = "v" + _updateService.CurrentVersion;
        }

        ShowChatToast(
            "Update " + updateVersionLabel + " is ready — click 'Restart to Update' at the bottom left",
            isError: false);
    }

    /// <summary>
    /// Clears the deferred prompt flag only when no call is active or incoming. During a call it
    /// returns early and leaves the flag set, so a later call can try again.
    /// </summary>
    private void TryFlushDeferredUpdatePrompt()
    {
        if (!_hasDeferredUpdatePrompt)
        {
            return;
        }

        if (_session.Calls.HasActiveCall || _session.Calls.PendingIncomingCall is not null)
        {
            return;
        }

        _hasDeferredUpdatePrompt = false;
    }

    /// <summary>
    /// Proceeds only from ReadyToInstall or WaitingForMsProject; any other state returns with no
    /// feedback. In the waiting state the process is inspected again. If the tool is running, the
    /// blocking modal opens. If it is closed and a scheduler update is pending, that update is
    /// applied without restarting. Otherwise the tool is marked closed and the restart path
    /// continues. From ReadyToInstall, the process is only checked when the staged update requires
    /// the tool to be closed.
    /// </summary>
    private void ExecuteRestartForUpdate(DesktopUpdateManifest? manifest)
    {
        if (_updateService.State != DesktopUpdateState.ReadyToInstall &&
            _updateService.State != DesktopUpdateState.WaitingForMsProject)
        {
            return;
        }

        if (_updateService.State == DesktopUpdateState.WaitingForMsProject)
        {
            MsProjectRunningSnapshot deferredSnap = MsProjectProcessInspector.InspectRunningMsProject();
            if (deferredSnap.IsRunning)
            {
                // A null manifest falls back to the service's AvailableManifest, so the modal can
                // still name a version.
                ShowUpdateBlockedByMsProjectModal(manifest ?? _updateService.AvailableManifest, deferredSnap);
                return;
            }

            if (_updateService.HasPendingSchedulerUpdate)
            {
                // The scheduler-only path returns before the call check and the restart below. The
                // app keeps running while the pending scheduler update is applied.
                _ = RunUiAsync(ApplyPendingSchedulerUpdateFromUiAsync, "ExecuteRestartForUpdate");
                return;
            }

            // Tells the service the tool is closed before continuing to the restart path below;
            // the return value is not used here.
            _updateService.MarkDeferredMsProjectClosed();
        }
        else if (_updateService.DoesStagedUpdateRequireMsProjectClosed())
        {
            MsProjectRunningSnapshot stagedSnap = MsProjectProcessInspector.InspectRunningMsProject();
            if (stagedSnap.IsRunning)
            {
                ShowUpdateBlockedByMsProjectModal(manifest ?? _updateService.AvailableManifest, stagedSnap);
                return;
            }
        }

        // This check runs after the process checks, so the tool must already be closed before the
        // call prompt appears. Confirming runs LaunchRestartForUpdate; Cancel leaves the update
        // staged and the call untouched.
        if (_session.Calls.HasActiveCall || _session.Calls.PendingIncomingCall is not null)
        {
            ShowLuxuryConfirmModal(
                "Update Ready — EVTAREL Discuss",
                "You have an active or incoming call. End the call and restart now to apply the update?",
                "End Call & Restart",
                () => LaunchRestartForUpdate(),
                "Cancel",
                isDestructive: true);
            return;
        }

        LaunchRestartForUpdate();
    }

    /// <summary>
    /// Passes an exit callback to ApplyUpdateAndRestart, which ends the app through
    /// ExitApplicationCleanly(true) when the current application is App. A true return means the
    /// hand-off started. On false, three cases follow. A staged integrity failure starts a fresh
    /// user-initiated check, so its result reaches OnUpdateStateChanged. An Error state adds no
    /// toast here. Anything else shows LastErrorMessage, or a generic retry text when that is
    /// blank.
    /// </summary>
    private void LaunchRestartForUpdate()
    {
        _hasDeferredUpdatePrompt = false;

        if (_updateService.ApplyUpdateAndRestart(() =>
        {
            if (System.Windows.Application.Current is App appRef)
            {
                appRef.ExitApplicationCleanly(true);
            }
        }))
        {
            return;
        }

        if (_updateService.LastFailureWasStagedIntegrity)
        {
            _ = RunUiAsync(() => _updateService.CheckForUpdatesAsync(userInitiated: true), "LaunchRestartForUpdate");
            return;
        }

        if (_updateService.State == DesktopUpdateState.Error)
        {
            return;
        }

        ShowChatToast(
            string.IsNullOrWhiteSpace(_updateService.LastErrorMessage)
                ? "Could not start the update installer. Please try again."
                : _updateService.LastErrorMessage,
            isError: true);
    }

    /// <summary>
    /// Remembers the manifest so the restart button can use it later. The version label uses the
    /// first of these that exists: the trimmed manifest version, the pending scheduler target
    /// version, or "the latest update". For example, a null manifest with a pending scheduler
    /// target of 3.4 gives "v3.4", and the subtitle says the scheduler update is pending.
    /// </summary>
    private void ShowUpdateBlockedByMsProjectModal(DesktopUpdateManifest manifest, MsProjectRunningSnapshot snap, string? recoveryNotice = null)
    {
        ConfirmationModalsOverlayControl ov = EnsureConfirmationModalsOverlay();

        _pendingBlockedUpdateManifest = manifest ?? _updateService.AvailableManifest;

        string version = !string.IsNullOrWhiteSpace(_pendingBlockedUpdateManifest?.Version)
            ? "v" + _pendingBlockedUpdateManifest.Version!.Trim()
            : (_updateService.HasPendingSchedulerUpdate && !string.IsNullOrWhiteSpace(_updateService.PendingSchedulerTargetVersion)
                ? "v" + _updateService.PendingSchedulerTargetVersion
                : "the latest update");
        ov.TxtUpdateBlockedSubtitle.Text = _updateService.HasPendingSchedulerUpdate
            ? $"EVTAREL Discuss is updated • EVTAREL Scheduler {version} pending"
            : $"Update {version} is downloaded and ready";

        // A non-blank notice, such as the message from the last install result, is shown in the
        // recovery note. Otherwise the note is cleared and collapsed, so text from an earlier
        // opening does not linger.
        if (!string.IsNullOrWhiteSpace(recoveryNotice))
        {
            ov.TxtUpdateBlockedRecoveryNote.Text = recoveryNotice;
            ov.BdrUpdateBlockedRecoveryNote.Visibility = Visibility.Visible;
        }
        else
        {
            ov.TxtUpdateBlockedRecoveryNote.Text = string.Empty;
            ov.BdrUpdateBlockedRecoveryNote.Visibility = Visibility.Collapsed;
        }

        // The inline notice starts hidden on every opening; only a restart click while the tool is
        // still running sets it.
        ov.TxtUpdateBlockedInlineNotice.Text = string.Empty;
        ov.TxtUpdateBlockedInlineNotice.Visibility = Visibility.Collapsed;

        // When EVTAREL Scheduler is already updated and queued (Discuss already on latest),
        // only the pending scheduler update can run — no Discuss-only option.
        bool canOfferDiscussOnly =
            !_updateService.HasPendingSchedulerUpdate && _updateService.CanApplyDiscussOnlySplit();
        ov.BtnUpdateBlockedDiscussOnly.Visibility = canOfferDiscussOnly
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Waiting until the tool closes is offered only when no scheduler update is pending.
        ov.BtnUpdateBlockedWaitUntilClosed.Visibility = _updateService.HasPendingSchedulerUpdate
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The state is refreshed before the overlay becomes visible, so the first frame matches
        // the current process snapshot. The 1-second watcher then keeps it current.
        RefreshUpdateBlockedModalState(ov, snap);
        ov.UpdateBlockedByMsProjectOverlay.Visibility = Visibility.Visible;

        SyncConfirmationModalsHostVisibility();

        DiscussMotionHelper.AnimateModalOpen(ov.UpdateBlockedByMsProjectCard, ov.UpdateBlockedByMsProjectOverlay, 8d);

        ov.UpdateBlockedByMsProjectBackdropLayer?.SyncBounds();
        StartMsProjectModalWatchTimer();
    }

    /// <summary>
    /// Repaints the modal in one of two tones. Running gives amber colours, the alert icon and the
    /// soft blue button style. Closed gives green colours, the check icon and the green button
    /// style. When a geometry or style resource is not found, the previous one stays in place. The
    /// button label depends only on whether a scheduler update is pending.
    /// </summary>
    private void RefreshUpdateBlockedModalState(ConfirmationModalsOverlayControl ov, MsProjectRunningSnapshot snap)
    {
        // Every timer tick re-syncs both the Border fills (icon tone + status pill) and the
        // button labels, so the modal matches the freshly-inspected process snapshot.
        bool pendingSchedulerFirst = _updateService.HasPendingSchedulerUpdate;

        if (snap.IsRunning)
        {
            ov.BdrUpdateBlockedIcon.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.AmberBg");
            if (TryFindResource("GeoAlert") is Geometry amberIconGeometry)
            {
                ov.PathUpdateBlockedIcon.Data = amberIconGeometry;
            }
            ov.PathUpdateBlockedIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Soft.AmberFg");
            ov.DotUpdateBlockedProcess.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Evtarel.Accent.Amber");
            ov.BdrUpdateBlockedStatusPill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.AmberBg");
            ov.TxtUpdateBlockedStatusPill.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.AmberFg");
            // Worked case: a snapshot with three instances shows "Running (3)", and a single
            // instance shows "Running".
            ov.TxtUpdateBlockedStatusPill.Text = snap.InstanceCount > 1
                ? $"Running ({snap.InstanceCount})"
                : "Running";
            ov.TxtUpdateBlockedTitle.Text = "Close Microsoft Project to Update";
            // Falls back to a generic open message when the snapshot has no document hint.
            ov.TxtUpdateBlockedDocumentHint.Text = string.IsNullOrWhiteSpace(snap.ActiveDocumentHint)
                ? "Microsoft Project is currently open"
                : snap.ActiveDocumentHint;

            ov.TxtUpdateBlockedGuidance.Text = pendingSchedulerFirst
                ? "EVTAREL Discuss is already updated. Save your schedule and close Microsoft Project first, then click Apply Scheduler Update to finish."
                : "The downloaded update cannot be applied while Microsoft Project is open. Please save your schedule, close Microsoft Project first, and then click Restart to Update.";
            ov.TxtUpdateBlockedRestartNowLabel.Text = pendingSchedulerFirst
                ? "Apply Scheduler Update"
                : "Restart to Update";
            if (TryFindResource("SoftBluePillButtonStyle") is Style amberRestartStyle)
            {
                ov.BtnUpdateBlockedRestartNow.Style = amberRestartStyle;
            }
        }
        else
        {
            ov.BdrUpdateBlockedIcon.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
            if (TryFindResource("GeoCheck") is Geometry greenIconGeometry)
            {
                ov.PathUpdateBlockedIcon.Data = greenIconGeometry;
            }
            ov.PathUpdateBlockedIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Evtarel.Soft.GreenFg");
            ov.DotUpdateBlockedProcess.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Evtarel.Accent.Green");
            ov.BdrUpdateBlockedStatusPill.SetResourceReference(Border.BackgroundProperty, "Evtarel.Soft.GreenBg");
            ov.TxtUpdateBlockedStatusPill.SetResourceReference(TextBlock.ForegroundProperty, "Evtarel.Soft.GreenFg");
            ov.TxtUpdateBlockedStatusPill.Text = "Closed";
            ov.TxtUpdateBlockedTitle.Text = "Ready to Update";
            ov.TxtUpdateBlockedDocumentHint.Text = "Microsoft Project is closed — safe to update now";
            ov.TxtUpdateBlockedGuidance.Text = pendingSchedulerFirst
                ? "Microsoft Project is closed. Click Apply Scheduler Update below to finish updating the MS Project add-in."
                : "Microsoft Project is closed. Click Restart to Update below to install the update and relaunch EVTAREL Discuss.";
            // Only the closed branch clears the inline notice. The running branch leaves it in
            // place, so the warning from a failed click stays up across ticks until the tool
            // closes.
            ov.TxtUpdateBlockedInlineNotice.Text = string.Empty;
            ov.TxtUpdateBlockedInlineNotice.Visibility = Visibility.Collapsed;
            ov.TxtUpdateBlockedRestartNowLabel.Text = pendingSchedulerFirst
                ? "Apply Scheduler Update"
                : "Restart to Update";
            if (TryFindResource("GreenPillButtonStyle") is Style greenRestartStyle)
            {
                ov.BtnUpdateBlockedRestartNow.Style = greenRestartStyle;
            }
        }
    }

    /// <summary>
    /// Stops the watcher first so a tick cannot repaint a modal that is closing, then drops the
    /// remembered manifest. Motion is reset and the overlay collapsed only when it is not already
    /// collapsed. Host visibility is synced in every case.
    /// </summary>
    internal void CloseUpdateBlockedByMsProjectModal()
    {
        StopMsProjectModalWatchTimer();
        _pendingBlockedUpdateManifest = null;

        ConfirmationModalsOverlayControl? ov = _confirmationModalsOverlayControl;
        if (ov is not null && ov.UpdateBlockedByMsProjectOverlay.Visibility != Visibility.Collapsed)
        {
            DiscussMotionHelper.ResetMotionState(ov.UpdateBlockedByMsProjectCard, ov.UpdateBlockedByMsProjectOverlay);
            ov.UpdateBlockedByMsProjectOverlay.Visibility = Visibility.Collapsed;
        }

        SyncConfirmationModalsHostVisibility();
    }

    internal void UpdateBlockedByMsProjectBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseUpdateBlockedByMsProjectModal();
    }

    internal void BtnUpdateBlockedDismiss_Click(object sender, RoutedEventArgs e)
    {
        CloseUpdateBlockedByMsProjectModal();
    }

    /// <summary>
    /// Inspects the process again at click time instead of relying on the last tick. If the tool is
    /// still running, the modal stays open with an inline warning.
    /// </summary>
    internal void BtnUpdateBlockedRestartNow_Click(object sender, RoutedEventArgs e)
    {
        MsProjectRunningSnapshot snap = MsProjectProcessInspector.InspectRunningMsProject();
        if (snap.IsRunning)
        {
            ConfirmationModalsOverlayControl? ov = _confirmationModalsOverlayControl;
            if (ov is not null)
            {
                RefreshUpdateBlockedModalState(ov, snap);
                ov.TxtUpdateBlockedInlineNotice.Text = "Microsoft Project is still open — please save and close Microsoft Project first, then try again.";
                ov.TxtUpdateBlockedInlineNotice.Visibility = Visibility.Visible;
            }

            return;
        }

        // The manifest is read before closing because CloseUpdateBlockedByMsProjectModal sets
        // _pendingBlockedUpdateManifest to null.
        DesktopUpdateManifest? manifestRef = _pendingBlockedUpdateManifest ?? _updateService.AvailableManifest;
        CloseUpdateBlockedByMsProjectModal();
        ExecuteRestartForUpdate(manifestRef);
    }

    /// <summary>
    /// Checks again at click time whether a chat-only update is possible. If it is not, the modal
    /// closes and an error toast explains that a full restart is needed.
    /// </summary>
    internal void BtnUpdateBlockedDiscussOnly_Click(object sender, RoutedEventArgs e)
    {
        if (!_updateService.CanApplyDiscussOnlySplit())
        {
            CloseUpdateBlockedByMsProjectModal();
            ShowChatToast("This update requires restarting after closing Microsoft Project", isError: true);
            return;
        }

        // The modal is closed before the hand-off because the launch eventually exits the app.
        void LaunchDiscussOnly()
        {
            CloseUpdateBlockedByMsProjectModal();
            // The same exit callback as the full restart. On a false return the modal is already
            // closed, so only the error toast remains.
            if (!_updateService.ApplyDiscussOnlyUpdateAndQueueScheduler(() =>
            {
                if (System.Windows.Application.Current is App appRef)
                {
                    appRef.ExitApplicationCleanly(true);
                }
            }))
            {
                ShowChatToast(
                    "Could not start Discuss-only update — please close Microsoft Project and try again",
                    isError: true);
            }
        }

        // Surface the same active-call modal the full restart uses, so the user knows the
        // call ends before the app quits.
        if (_session.Calls.HasActiveCall || _session.Calls.PendingIncomingCall is not null)
        {
            // The blocked modal is closed before the call confirmation opens, so the two overlays
            // never stack. Cancel leaves both closed and nothing applied.
            CloseUpdateBlockedByMsProjectModal();
            ShowLuxuryConfirmModal(
                "Update EVTAREL Discuss — Active Call",
                "You have an active or incoming call. End the call and restart EVTAREL Discuss now?",
                "End Call & Update",
                () => LaunchDiscussOnly(),
                "Cancel",
                isDestructive: true);
            return;
        }

        LaunchDiscussOnly();
    }

    /// <summary>
    /// Deferral is only requested from ReadyToInstall; in WaitingForMsProject the service is
    /// already waiting. The toast appears in both cases.
    /// </summary>
    internal void BtnUpdateBlockedWaitUntilClosed_Click(object sender, RoutedEventArgs e)
    {
        CloseUpdateBlockedByMsProjectModal();
        if (_updateService.State == DesktopUpdateState.ReadyToInstall)
        {
            _updateService.DeferUntilMsProjectCloses();
        }
        ShowChatToast("We'll notify you as soon as Microsoft Project closes", isError: false);
    }

    /// <summary>
    /// One timer is created lazily and reused, ticking every second at Background priority.
    /// Removing the handler before adding it keeps a single subscription across repeated openings.
    /// Stop followed by Start restarts the interval, so the first tick comes a full second after
    /// opening.
    /// </summary>
    private void StartMsProjectModalWatchTimer()
    {
        _msProjectModalWatchTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _msProjectModalWatchTimer.Tick -= MsProjectModalWatchTimer_Tick;
        _msProjectModalWatchTimer.Stop();

        void MsProjectModalWatchTimer_Tick(object? sender, EventArgs e)
        {
            OnMsProjectModalWatchTick();
        }

        _msProjectModalWatchTimer.Tick += MsProjectModalWatchTimer_Tick;
        _msProjectModalWatchTimer.Start();
    }

    /// <summary>
    /// Stops without disposing, so the same timer can be started again when the modal next opens.
    /// </summary>
    private void StopMsProjectModalWatchTimer()
    {
        try
        {
            _msProjectModalWatchTimer?.Stop();
        }
        catch
        {
            // Dispatcher shutdown during close — nothing actionable.
        }
    }

    /// <summary>
    /// The tick stops its own timer when the app is closing, when the modal is no longer open, or
    /// when the overlay control is missing. Otherwise it inspects the process and repaints the
    /// modal.
    /// </summary>
    private void OnMsProjectModalWatchTick()
    {
        if (_allowClose || !IsUpdateBlockedByMsProjectOverlayOpen)
        {
            StopMsProjectModalWatchTimer();
            return;
        }

        ConfirmationModalsOverlayControl? ov = _confirmationModalsOverlayControl;
        if (ov is null)
        {
            StopMsProjectModalWatchTimer();
            return;
        }

        MsProjectRunningSnapshot snap = MsProjectProcessInspector.InspectRunningMsProject();
        RefreshUpdateBlockedModalState(ov, snap);
    }

    /// <summary>
    /// Ticks every four seconds. Unlike the modal timer, an already running timer is not restarted,
    /// so a steady stream of waiting events still polls on schedule.
    /// </summary>
    private void StartDeferredMsProjectWatchTimer()
    {
        _deferredMsProjectWatchTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(4)
        };

        _deferredMsProjectWatchTimer.Tick -= DeferredMsProjectWatchTimer_Tick;

        void DeferredMsProjectWatchTimer_Tick(object? sender, EventArgs e)
        {
            OnDeferredMsProjectWatchTick();
        }

        _deferredMsProjectWatchTimer.Tick += DeferredMsProjectWatchTimer_Tick;

        if (!_deferredMsProjectWatchTimer.IsEnabled)
        {
            _deferredMsProjectWatchTimer.Start();
        }
    }

    private void StopDeferredMsProjectWatchTimer()
    {
        try
        {
            _deferredMsProjectWatchTimer?.Stop();
        }
        catch
        {
            // Dispatcher shutdown during close — nothing actionable.
        }
    }

    private void StopAllUpdateWatchTimers()
    {
        StopMsProjectModalWatchTimer();
        StopDeferredMsProjectWatchTimer();
    }

    /// <summary>
    /// Steps in order: stop when the app is closing or the service has left the waiting state; skip
    /// while an earlier tick is still marked in flight; return while the tool is still running in
    /// this session. Once it has closed, a pending scheduler update is applied. Otherwise the tool
    /// is marked closed, and on success polling stops with a toast. On false, polling continues and
    /// the next tick tries again four seconds later.
    /// </summary>
    private void OnDeferredMsProjectWatchTick()
    {
        if (_allowClose || _updateService.State != DesktopUpdateState.WaitingForMsProject)
        {
            StopDeferredMsProjectWatchTimer();
            return;
        }

        if (_deferredWatchTickInFlight)
        {
            return;
        }

        if (MsProjectProcessInspector.IsMsProjectRunningInCurrentSession())
        {
            return;
        }

        // Set inside try/finally so an exception cannot leave the flag stuck at true and block
        // every later tick.
        _deferredWatchTickInFlight = true;

        try
        {
            if (_updateService.HasPendingSchedulerUpdate)
            {
                StopDeferredMsProjectWatchTimer();
                // The timer stops before the asynchronous apply starts, so later ticks cannot
                // start a second apply; _isApplyingPendingSchedulerUpdate guards the same path
                // from the restart button.
                _ = RunUiAsync(ApplyPendingSchedulerUpdateFromUiAsync, "OnDeferredMsProjectWatchTick");
                return;
            }

            if (_updateService.MarkDeferredMsProjectClosed())
            {
                StopDeferredMsProjectWatchTimer();
                ShowChatToast("Microsoft Project closed — click 'Restart to Update' at the bottom left", isError: false);
            }
        }
        finally
        {
            _deferredWatchTickInFlight = false;
        }
    }

    /// <summary>
    /// Re-entry guard: a second call while one is awaiting returns at once. The service's message
    /// is shown as an error only when the update was not queued. For example, (false, "x") shows an
    /// error toast, and (true, "") shows nothing.
    /// </summary>
    private async Task ApplyPendingSchedulerUpdateFromUiAsync()
    {
        if (_isApplyingPendingSchedulerUpdate)
        {
            return;
        }

        _isApplyingPendingSchedulerUpdate = true;

        try
        {
            var (queued, message) = await _updateService.TryApplyPendingSchedulerUpdateAsync();
            if (!string.IsNullOrWhiteSpace(message))
            {
                ShowChatToast(message, isError: !queued);
            }
        }
        finally
        {
            _isApplyingPendingSchedulerUpdate = false;
        }
    }

    // One-shot — consumes the last install result left behind by the update helper.
    // Silent unless the install was blocked by Microsoft Project or failed.
    internal void TrySurfaceLastUpdateInstallResult()
    {
        // The one-shot flag is set only after these checks pass. A call made while hidden,
        // closing, or behind the login or lock overlay returns early and can succeed on a later
        // call.
        if (_checkedStartupInstallResult || _allowClose || !IsVisible || IsLoginOverlayOpen || IsAppLockOverlayOpen)
        {
            return;
        }
        _checkedStartupInstallResult = true;
        // A null record means nothing to report. Statuses are compared case-insensitively. A
        // blocked status opens the modal with a fresh process snapshot and the record's message as
        // the recovery note. A failed status with a message shows an error toast. Any other status
        // stays silent.
        var record = _updateService.TryConsumeLastInstallResult();
        if (record is null)
        {
            return;
        }
        if (string.Equals(record.Status, "blocked_by_msproject", StringComparison.OrdinalIgnoreCase))
        {
            var snap = MsProjectProcessInspector.InspectRunningMsProject();
            ShowUpdateBlockedByMsProjectModal(_updateService.AvailableManifest, snap, record.Message);
            return;
        }

        if (string.Equals(record.Status, "failed", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(record.Message))
        {
            ShowChatToast(record.Message!, isError: true);
        }
    }

    /// <summary>
    /// Ignores targets when no token is held or when the target names a different account, compared
    /// case-insensitively. A background target without a draft is accepted only when
    /// ShouldAcceptBackgroundMsProjectSync allows it. For example, bringToFront false with an empty
    /// draft and sync refused returns without touching the session.
    /// </summary>
    public async Task HandleExternalTaskTargetAsync(LaunchTarget target, bool bringToFront)
    {
        if (!_session.Auth.HasAnyToken)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(target.AccountUsername) &&
            !string.Equals(_session.Auth.Username, target.AccountUsername, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!bringToFront && string.IsNullOrWhiteSpace(target.DraftPrompt) && !ShouldAcceptBackgroundMsProjectSync())
        {
            return;
        }

        // Only reveal Discuss when the user explicitly requested it (bringToFront). A
        // scheduler-driven external target must NOT flash the chat window on top of MS Project.
        if (bringToFront)
        {
            // UI hydration deferral is lifted only when the app is unlocked, so a locked app does
            // not hydrate content behind the lock.
            if (!_appLockService.IsLocked)
            {
                _session.DeferUiHydrationUntilShown = false;
            }

            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
        }
        // External URIs pass activateWhenRunning false. The project combo and header are refreshed
        // after the selection so they match the chosen task.
        await _session.ActivateOrSelectTaskAsync(target.ProjectFile, target.TaskId, target.Wbs, target.TaskName, target.ThreadId, activateWhenRunning: !target.IsExternalUri);
        SyncSelectedProjectCombo();
        UpdateHeaderFromSession();

        if (!string.IsNullOrWhiteSpace(target.DraftPrompt))
        {
            // The draft is applied after the task has been selected.
            ApplyIncomingDraftPromptToComposer(target.DraftPrompt);
        }

        if (bringToFront && !_appLockService.IsLocked)
        {
            _session.EnsureForegroundUiHydratedAsync();
        }
    }

    /// <summary>
    /// The user may change Windows account after MS Project remembered an old toast. Never set the
    /// active thread from the target account's cached data while a different EVTAREL account is visible.
    /// </summary>
    private bool CanApplyNotificationAction(string accountUsername)
    {
        // All conditions must hold: the app is not closing, it is unlocked, a token is present,
        // and the account matches. A blank account name matches whichever user is signed in.
        return !_allowClose &&
            !_appLockService.IsLocked &&
            _session.Auth.HasAnyToken &&
            (string.IsNullOrWhiteSpace(accountUsername) ||
             string.Equals(_session.Auth.Username, accountUsername, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A disallowed action returns silently and leaves the thread's read state unchanged.
    /// </summary>
    public void HandleMarkReadFromNotification(ToastActivationTarget target)
    {
        if (!CanApplyNotificationAction(target.AccountUsername))
        {
            return;
        }

        _session.MarkThreadReadFromNotification(target.ProjectFile, target.TaskId, target.ThreadId);
    }

    /// <summary>
    /// A blank reply or a disallowed action returns false without calling the session; otherwise
    /// the session's send result is returned unchanged.
    /// </summary>
    public async Task<bool> HandleQuickReplyFromNotificationAsync(ToastActivationTarget target, string replyText)
    {
        if (string.IsNullOrWhiteSpace(replyText) || !CanApplyNotificationAction(target.AccountUsername))
        {
            return false;
        }

        return await _session.SendQuickReplyToNotificationTargetAsync(
            target.ProjectFile,
            target.TaskId,
            target.ThreadId,
            replyText
        );
    }
}
