/*
 * Handles desktop updates: a user-initiated check from the menu, the version label, and three
 * title and sidebar buttons. All three buttons share one rule: in the ReadyToInstall or
 * WaitingForMsProject state they restart into the available manifest, and otherwise they start a
 * user-initiated check.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using EVTAREL.Discuss.Data;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss
{
    public partial class MainWindow
    {
        public Task CheckForUpdatesFromMenuAsync()
        {
            return _updateService.CheckForUpdatesAsync(userInitiated: true);
        }

        /// <summary>
        /// Returns an empty string for a null manifest or blank version; otherwise it returns "v"
        /// plus the trimmed version. When that version equals the running one and a BuildId exists,
        /// the text after the BuildId's last dot is appended to tell same-version builds apart: a
        /// BuildId ending in ".17" adds " • 17", while one without a dot, or ending in a dot, is
        /// appended whole.
        /// </summary>
        private string FormatUpdateDisplayVersion(DesktopUpdateManifest? manifest)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return string.Empty;
            }

            var version = manifest.Version.Trim();
            if (string.Equals(version, _updateService.CurrentVersion, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(manifest.BuildId))
            {
                var buildId = manifest.BuildId.Trim();
                var lastDot = buildId.LastIndexOf('.');
                var buildSuffix = lastDot >= 0 && lastDot < buildId.Length - 1
                    ? buildId.Substring(lastDot + 1)
                    : buildId;
                return "v" + version + " • " + buildSuffix;
            }

            return "v" + version;
        }

        /// <summary>
        /// A restart is offered only in the two ready states; any other state, including an idle
        /// one, triggers a fresh user-initiated check through RunUiAsync.
        /// </summary>
        private void BtnTitleVersionPill_Click(object sender, RoutedEventArgs e)
        {
            if (_updateService.State == DesktopUpdateState.ReadyToInstall ||
                _updateService.State == DesktopUpdateState.WaitingForMsProject)
            {
                ExecuteRestartForUpdate(_updateService.AvailableManifest);
                return;
            }

            RunUiAsync(() => _updateService.CheckForUpdatesAsync(userInitiated: true), nameof(BtnTitleVersionPill_Click));
        }

        private void BtnTitleUpdateAction_Click(object sender, RoutedEventArgs e)
        {
            if (_updateService.State == DesktopUpdateState.ReadyToInstall ||
                _updateService.State == DesktopUpdateState.WaitingForMsProject)
            {
                ExecuteRestartForUpdate(_updateService.AvailableManifest);
                return;
            }

            RunUiAsync(() => _updateService.CheckForUpdatesAsync(userInitiated: true), nameof(BtnTitleUpdateAction_Click));
        }

        private void BtnSidebarRestartUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (_updateService.State == DesktopUpdateState.ReadyToInstall ||
                _updateService.State == DesktopUpdateState.WaitingForMsProject)
            {
                ExecuteRestartForUpdate(_updateService.AvailableManifest);
                return;
            }

            RunUiAsync(() => _updateService.CheckForUpdatesAsync(userInitiated: true), nameof(BtnSidebarRestartUpdate_Click));
        }
    }
}
