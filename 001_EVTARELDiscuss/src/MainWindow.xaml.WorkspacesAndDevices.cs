/*
 * Handles workspace invitations, workspace switching and signed-in device sessions for the main
 * window and its preferences overlay. At startup, a one-time check fetches pending invites, and
 * the workspace list when no role is cached, in parallel; it stores the active role and shows a
 * toast if invites exist. ApplyWorkspaceAndInviteUi and ApplyActiveDevicesUi turn API result
 * objects into the overlay's lists, status text and button visibility. The preference handlers
 * call the session API, show a toast with the outcome, then call RefreshWorkspacesAndDevicesAsync.
 * Two flags, _workspaceSwitchInFlight and _deviceTerminationInFlight, are checked both before work
 * is queued and again inside it, so requests of the same kind cannot overlap.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.CompilerServices;

namespace EVTAREL.Discuss;

public partial class MainWindow : Window
{

    private async Task CheckPendingWorkspaceInvitesOnStartupAsync()
    {
        // The flag is not set on this early return, so a call made after a token becomes available
        // can still run the check.
        if (_checkedStartupPendingInvites || !_session.Auth.HasAnyToken)
        {
            return;
        }

        // The flag is set before the first await, so a second call made while this one is running
        // returns at once, and a failed attempt is not retried.
        _checkedStartupPendingInvites = true;
        try
        {
            var invitesTask = _session.Api.GetMyPendingInvitesAsync();
            // Workspaces are fetched only when no role is cached. Otherwise an already-completed
            // unsuccessful result makes the Success check below skip the role update.
            var wsTask = string.IsNullOrEmpty(_session.ActiveWorkspaceRole)
                ? _session.Api.GetWorkspacesAsync()
                : Task.FromResult(new WorkspaceListResult { Success = false });

            // Both requests run concurrently, so reading Result afterwards does not block. If
            // either request throws, WhenAll rethrows, the catch swallows it, and no toast
            // appears.
            await Task.WhenAll(invitesTask, wsTask);

            if (wsTask.Result.Success)
            {
                var currentWs = wsTask.Result.Workspaces.FirstOrDefault(w => w.IsCurrent);
                _session.ActiveWorkspaceRole = currentWs?.Role ?? string.Empty;
            }

            var inviteRes = invitesTask.Result;
            if (inviteRes.Success && inviteRes.Invites.Count > 0)
            {
                // The first invite's company name is used only in the single-invite message. For
                // example, three invites produce "You have 3 pending workspace invitations."
                var companyName = inviteRes.Invites[0].CompanyName;
                var msg = inviteRes.Invites.Count == 1
                    ? $"You have a pending workspace invitation from {companyName}. Open Preferences to respond."
                    : $"You have {inviteRes.Invites.Count} pending workspace invitations. Open Preferences to respond.";
                ShowChatToast(msg, isError: true);
            }
        }
        catch
        {
            // Non-blocking startup sync
        }
    }

    private void ApplyWorkspaceAndInviteUi(Controls.Overlays.DownloadSettingsOverlayControl ov, WorkspaceListResult wsRes, PendingInvitesResult inviteRes)
    {
        // On failure or an empty list, an empty array is assigned rather than null, which clears
        // any earlier items while the border is collapsed.
        if (inviteRes.Success && inviteRes.Invites.Count > 0)
        {
            ov.LstPrefPendingInvites.ItemsSource = inviteRes.Invites;
            ov.BdrPrefPendingInvites.Visibility = Visibility.Visible;
        }
        else
        {
            ov.LstPrefPendingInvites.ItemsSource = Array.Empty<PendingWorkspaceInviteItem>();
            ov.BdrPrefPendingInvites.Visibility = Visibility.Collapsed;
        }

        if (wsRes.Success)
        {
            IReadOnlyList<WorkspaceSlotItem> visible = WorkspaceVisibilityPolicy.FilterVisibleSlots(wsRes);
            ov.LstPrefWorkspaces.ItemsSource = visible;
            // Falls back to the unfiltered list when the policy has hidden the current slot, so
            // the session still learns the active workspace.
            var current = visible.FirstOrDefault(w => w.IsCurrent)
                          ?? wsRes.Workspaces.FirstOrDefault(w => w.IsCurrent);
            // Precedence runs from the server's active name, to the current slot, to the first
            // visible slot, to the literal "Workspace".
            var displayName = !string.IsNullOrWhiteSpace(wsRes.ActiveWorkspaceName)
                ? wsRes.ActiveWorkspaceName!
                : current?.Name ?? visible.FirstOrDefault()?.Name ?? "Workspace";
            // For example, a display name of "Design" with 2 of 3 slots used gives "Current:
            // Design · 2/3 org slots used".
            ov.TxtPrefWorkspacesStatus.Text =
                $"Current: {displayName} · {wsRes.CurrentCompaniesCount}/{wsRes.MaxCompaniesAllowed} org slots used";

            if (current is not null)
            {
                // Every successful render copies the current slot into auth state and the cached
                // role, keeping the session aligned with the server list.
                _session.Auth.SetActiveWorkspace(current.Id, current.Name);
                _session.ActiveWorkspaceRole = current.Role ?? string.Empty;
            }
            else
            {
                // When no slot is flagged current, the role is cleared. Auth's active workspace is
                // left as it was.
                _session.ActiveWorkspaceRole = string.Empty;
            }
        }
        else
        {
            ov.LstPrefWorkspaces.ItemsSource = Array.Empty<WorkspaceSlotItem>();
            ov.TxtPrefWorkspacesStatus.Text = string.IsNullOrWhiteSpace(wsRes.ErrorMessage)
                ? "Unable to load workspaces."
                : wsRes.ErrorMessage;
        }
    }

    private static void ApplyActiveDevicesUi(Controls.Overlays.DownloadSettingsOverlayControl ov, ActiveDeviceSessionsResult res)
    {
        // On failure the list is emptied and the terminate-others button is hidden, so no bulk
        // sign-out can be started from stale data.
        if (!res.Success)
        {
            ov.LstPrefActiveDevices.ItemsSource = Array.Empty<ActiveDeviceSessionItem>();
            ov.TxtPrefActiveDevicesCount.Text = string.IsNullOrWhiteSpace(res.ErrorMessage)
                ? "Session authentication is required to manage active devices."
                : res.ErrorMessage;
            ov.BtnPrefTerminateOtherDevices.Visibility = Visibility.Collapsed;
            return;
        }

        ov.LstPrefActiveDevices.ItemsSource = res.Sessions;
        // The button depends on the listed sessions, while the count text uses the server's
        // ActiveCount. The button appears only if at least one listed session is not the current
        // one.
        var otherCount = res.Sessions.Count(s => !s.IsCurrent);
        ov.TxtPrefActiveDevicesCount.Text = res.ActiveCount == 1
            ? "1 active device signed in"
            : $"{res.ActiveCount} active devices signed in";
        ov.BtnPrefTerminateOtherDevices.Visibility = otherCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void BtnPrefRefreshWorkspaces_Click(object sender, RoutedEventArgs e)
    {
        RunUiAsync(RefreshWorkspacesAndDevicesAsync, nameof(BtnPrefRefreshWorkspaces_Click));
    }

    internal void BtnPrefSwitchWorkspace_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a switch is running, clicks whose Tag is not a slot, and clicks on
        // the workspace that is already current.
        if (_workspaceSwitchInFlight || (sender as FrameworkElement)?.Tag is not WorkspaceSlotItem slot || slot.IsCurrent)
        {
            return;
        }

        RunUiAsync(async () =>
        {
            // Checked again here in case another switch started between the click and this queued
            // work running.
            if (_workspaceSwitchInFlight)
            {
                return;
            }

            _workspaceSwitchInFlight = true;
            try
            {
                var rr = await _session.Api.SwitchWorkspaceAsync(slot.Type, slot.CompanyId);
                if (!rr.Success)
                {
                    ShowChatToast(string.IsNullOrWhiteSpace(rr.ErrorMessage) ? "Failed to switch workspace." : rr.ErrorMessage!, isError: true);
                    return;
                }

                // Server-reported id and name are preferred, with the clicked slot's values as the
                // fallback. The role always comes from the slot.
                var activeWorkspace = !string.IsNullOrWhiteSpace(rr.ActiveWorkspaceId) ? rr.ActiveWorkspaceId! : slot.Id;
                var workspaceLabel = !string.IsNullOrWhiteSpace(rr.ActiveWorkspaceName) ? rr.ActiveWorkspaceName! : slot.Name;
                _session.Auth.SetActiveWorkspace(activeWorkspace, workspaceLabel);
                _session.ActiveWorkspaceRole = slot.Role ?? string.Empty;

                ShowChatToast($"Switched workspace to {workspaceLabel}");

                await _session.RefreshProjectsAndDialogsForWorkspaceSwitchAsync();
                SyncSelectedProjectCombo();
                UpdateHeaderFromSession();
                RefreshTodosOnWorkspaceSwitch();
                await RefreshWorkspacesAndDevicesAsync();
            }
            finally
            {
                // Reset in finally, so a throwing await cannot leave switching blocked for good.
                _workspaceSwitchInFlight = false;
            }
        }, nameof(BtnPrefSwitchWorkspace_Click));
    }

    internal void BtnPrefAcceptInvite_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PendingWorkspaceInviteItem invite)
        {
            return;
        }

        RunUiAsync(async () =>
        {
            var (success, err) = await _session.Api.AcceptCompanyInviteAsync(invite.Id);
            // On failure the error text from the API is shown as returned.
            ShowChatToast(success ? $"Joined {invite.CompanyName}" : err);
            if (success)
            {
                await _session.RefreshProjectsAndDialogsForWorkspaceSwitchAsync();
                SyncSelectedProjectCombo();
                UpdateHeaderFromSession();
            }

            // The preferences are refreshed whether or not accepting succeeded, so the invite and
            // workspace lists reflect the server's state.
            await RefreshWorkspacesAndDevicesAsync();
        }, nameof(BtnPrefAcceptInvite_Click));
    }

    internal void BtnPrefDeclineInvite_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PendingWorkspaceInviteItem invite)
        {
            return;
        }

        RunUiAsync(async () =>
        {
            var (success, err) = await _session.Api.DeclineCompanyInviteAsync(invite.Id);
            ShowChatToast(success ? $"Declined invitation from {invite.CompanyName}" : err);
            await RefreshWorkspacesAndDevicesAsync();
        }, nameof(BtnPrefDeclineInvite_Click));
    }

    internal void BtnPrefTerminateDevice_Click(object sender, RoutedEventArgs e)
    {
        // The current device is never offered for termination here. Only other sessions pass this
        // guard.
        if (_deviceTerminationInFlight || (sender as FrameworkElement)?.Tag is not ActiveDeviceSessionItem session || session.IsCurrent)
        {
            return;
        }

        // The API call is made only inside the confirm callback, so cancelling the modal sends no
        // request.
        ShowLuxuryConfirmModal(
            "Terminate Active Device",
            $"Sign out '{session.DeviceTitle}' ({session.Ip})?",
            "Sign Out Device",
            () =>
            {
                RunUiAsync(async () =>
                {
                    // Checked again because another termination may have started while the modal
                    // was open.
                    if (_deviceTerminationInFlight)
                    {
                        return;
                    }

                    _deviceTerminationInFlight = true;
                    try
                    {
                        var (success, err) = await _session.Api.TerminateSessionAsync(session.Id);
                        ShowChatToast(success
                            ? $"Signed out {session.DeviceTitle}"
                            : (string.IsNullOrWhiteSpace(err) ? "Could not terminate session." : err));
                        await RefreshWorkspacesAndDevicesAsync();
                    }
                    finally
                    {
                        // Cleared in finally so that a failed request does not block later
                        // terminations.
                        _deviceTerminationInFlight = false;
                    }
                }, nameof(BtnPrefTerminateDevice_Click));
            },
            cancelLabel: "Cancel",
            isDestructive: true);
    }

    internal void BtnPrefTerminateOtherDevices_Click(object sender, RoutedEventArgs e)
    {
        if (_deviceTerminationInFlight)
        {
            return;
        }

        ShowLuxuryConfirmModal(
            "Terminate Other Devices",
            "Sign out all other devices (Android, Web, and other Desktop sessions)? This computer will remain signed in.",
            "Sign Out Others",
            () =>
            {
                RunUiAsync(async () =>
                {
                    if (_deviceTerminationInFlight)
                    {
                        return;
                    }

                    _deviceTerminationInFlight = true;
                    try
                    {
                        // The toast uses the count reported by the server. For example, a count of
                        // 1 gives "Signed out 1 other device", and 4 gives "Signed out 4 other
                        // devices".
                        var (success, count, err) = await _session.Api.TerminateOtherSessionsAsync();
                        var msg = success
                            ? $"Signed out {count} other {(count == 1 ? "device" : "devices")}"
                            : (string.IsNullOrWhiteSpace(err) ? "Could not terminate other sessions." : err);
                        ShowChatToast(msg);
                        await RefreshWorkspacesAndDevicesAsync();
                    }
                    finally
                    {
                        _deviceTerminationInFlight = false;
                    }
                }, nameof(BtnPrefTerminateOtherDevices_Click));
            },
            cancelLabel: "Cancel",
            isDestructive: true);
    }

    public bool IsCompactSidebarRail
    {
        // Backed by a dependency property so bindings see changes. The private setter means only
        // this window changes it.
        get => (bool)GetValue(IsCompactSidebarRailProperty);
        private set => SetValue(IsCompactSidebarRailProperty, value);
    }

    /// <summary>
    /// Exposes WorkspaceBackdropSource to modal code as the source element for their backdrop.
    /// </summary>
    public FrameworkElement ModalBackdropSource => WorkspaceBackdropSource;

    internal DiscussSession Session => _session;

    private void RefreshWindowForegroundActiveFlag()
    {
        // True only when the window is visible, not minimized and active. A visible, active but
        // minimized window yields false.
        _isWindowForegroundActive = IsVisible && WindowState != WindowState.Minimized && IsActive;
    }
}
