/*
 * Drives the setup wizard's actions. It reads the installed state and the licence result to choose
 * the status text and buttons, then runs install, update, repair or uninstall on a worker thread
 * while passing progress back to the form. Each action follows a gate sequence: refuse if busy,
 * wait for Project to close, confirm that an active call may be ended (with a licence re-check for
 * install), then lock the controls and call the matching InstallerCore method. The shared _isBusy
 * flag keeps these handlers and Browse from overlapping. On success the form closes itself after a
 * short pause; on failure the controls are unlocked and the status card shows the error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Setup
{
    /// <summary>
    /// Partial: install / uninstall / repair, license gate, progress, and relaunch flows.
    /// UI layout: <c>SetupForm.Designer.cs</c>.
    /// </summary>
    public partial class SetupForm : Form
    {
        /// <summary>
        /// Runs from the constructor after InitializeComponent, and again when a click-time licence
        /// check fails. Every branch therefore has to set button text, colour and visibility
        /// completely. The installed location read here replaces any folder picked earlier with
        /// Browse.
        /// </summary>
        private void CheckInitialState()
        {
            var info = Setup.InstallerCore.GetInstalledVersionInfo();
            _isInstalled = info.IsInstalled;
            _selectedInstallDir = info.InstallLocation;
            txtLocation.Text = _selectedInstallDir;
            // On a fresh machine both options default to on. Once installed, they mirror the
            // current autostart and shortcut state, so an update keeps the user's earlier choice
            // instead of re-enabling something they turned off.
            chkAutoStartDiscuss.Checked = !_isInstalled || Setup.InstallerCore.IsDiscussAutoStartEnabled();
            chkCreateDesktopShortcut.Checked = !_isInstalled || Setup.InstallerCore.IsDiscussDesktopShortcutPresent();
            
            // Perform license verification check first
            var licenseCheck = LicenseChecker.CheckCanInstall();

            // The version line is filled in before the licence branch, so it appears even when
            // installing is blocked.
            UpdateVersionDiffDisplay(info);
            
            // A refused licence disables Install but still shows Uninstall when a copy is present,
            // so an ineligible user can remove it. The early return skips all the state branches
            // below.
            if (!licenseCheck.Allowed)
            {
                _statusAccentColor = Color.FromArgb(220, 38, 38);
                lblStatusState.Text = "● " + licenseCheck.Title;
                lblStatusState.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusDetail.Text = licenseCheck.Message;
                btnInstall.Enabled = false;
                btnInstall.BackColor = Color.FromArgb(203, 213, 225);
                btnRepair.Visible = false;
                btnUninstall.Visible = _isInstalled;
                // The accent stripe is painted in the status card's Paint handler from
                // _statusAccentColor. Changing the field has no visible effect until the card is
                // invalidated.
                pnlStatusCard.Invalidate();
                return;
            }

            // Branch order matters: licence refusal is handled first, then the developer case,
            // then the plain installed versus not-installed split.
            if (licenseCheck.IsDeveloper)
            {
                if (_isInstalled)
                {
                    _statusAccentColor = Color.FromArgb(16, 185, 129);
                    lblStatusState.Text = "● EVTAREL Scheduler (Developer Edition) Active";
                    lblStatusState.ForeColor = Color.FromArgb(5, 150, 105);
                    lblStatusDetail.Text = "Permanent developer license active. Click 'Update / Reinstall' or 'Uninstall'.";
                    btnInstall.Text = "Update / Reinstall";
                    btnInstall.BackColor = Color.FromArgb(15, 23, 42);
                    btnRepair.Visible = true;
                    btnUninstall.Visible = true;
                }
                else
                {
                    _statusAccentColor = Color.FromArgb(2, 132, 199);
                    lblStatusState.Text = "Ready to Install (Developer Edition)";
                    lblStatusState.ForeColor = Color.FromArgb(15, 23, 42);
                    lblStatusDetail.Text = "Developer machine authorized — Permanent license with no expiration.";
                    btnInstall.Text = "Install EVTAREL Scheduler";
                    btnInstall.BackColor = Color.FromArgb(2, 132, 199);
                    btnRepair.Visible = false;
                    btnUninstall.Visible = false;
                }
            }
            else if (_isInstalled)
            {
                // The installed state offers Update / Reinstall plus Repair and Uninstall. The
                // developer installed branch differs only in its wording.
                _statusAccentColor = Color.FromArgb(16, 185, 129);
                lblStatusState.Text = "● EVTAREL Scheduler Installed";
                lblStatusState.ForeColor = Color.FromArgb(5, 150, 105);
                lblStatusDetail.Text = "EVTAREL Scheduler & EVTAREL Discuss are installed. Click 'Update / Reinstall' or 'Uninstall'.";
                btnInstall.Text = "Update / Reinstall";
                btnInstall.BackColor = Color.FromArgb(15, 23, 42);
                btnRepair.Visible = true;
                btnUninstall.Visible = true;
            }
            else
            {
                // With nothing installed, Repair and Uninstall stay hidden.
                _statusAccentColor = Color.FromArgb(2, 132, 199);
                lblStatusState.Text = "Ready to Install EVTAREL Desktop Suite";
                lblStatusState.ForeColor = Color.FromArgb(15, 23, 42);
                lblStatusDetail.Text = "Click 'Install EVTAREL Scheduler' to install. Sign in anytime to connect EVTAREL Cloud.";
                btnInstall.Text = "Install EVTAREL Scheduler";
                btnInstall.BackColor = Color.FromArgb(2, 132, 199);
                btnRepair.Visible = false;
                btnUninstall.Visible = false;
            }
            pnlStatusCard.Invalidate();
        }

        /// <summary>
        /// Builds the version line by comparing the installed record with the package constants.
        /// For example, installed Version "2.1" with an empty BuildId against package "2.2"/"b7"
        /// gives "Installed: v2.1  →  Package: v2.2 (b7)". Only when both version and build match
        /// case-insensitively does it report a match.
        /// </summary>
        private void UpdateVersionDiffDisplay(Setup.InstallerCore.InstalledVersionInfo installed)
        {
            string currentVer = LicenseConstants.CurrentVersion;
            string currentBuild = LicenseConstants.CurrentBuildId;
            if (!installed.IsInstalled)
            {
                lblVersionDiff.Text = $"Package: v{currentVer} (Build {currentBuild}) • MS Project Add-in + EVTAREL Discuss + Screencast";
                lblVersionDiff.ForeColor = Color.FromArgb(2, 132, 199);
            }
            else
            {
                // A blank installed version falls back to the word "Installed", and a blank build
                // drops the parenthesised part.
                string displayVer = string.IsNullOrWhiteSpace(installed.Version) ? "Installed" : "v" + installed.Version;
                string instVer = string.IsNullOrWhiteSpace(installed.BuildId) ? displayVer : $"{displayVer} ({installed.BuildId})";
                string curVer = $"v{currentVer} ({currentBuild})";
                // Both parts must match. A differing build alone, such as "b6" against "b7" on the
                // same version, is shown as an upgrade arrow.
                bool isSame = string.Equals(installed.Version, currentVer, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(installed.BuildId, currentBuild, StringComparison.OrdinalIgnoreCase);
                lblVersionDiff.Text = isSame
                    ? $"Installed: {instVer}  •  Matches this setup package"
                    : $"Installed: {instVer}  →  Package: {curVer}";
                lblVersionDiff.ForeColor = isSame ? Color.FromArgb(71, 85, 105) : Color.FromArgb(5, 150, 105);
            }
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            // Ignored while an operation runs. The button is also disabled then; this check
            // catches a click that was already queued.
            if (_isBusy) return;
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Choose the installation folder for EVTAREL Scheduler & EVTAREL Discuss";
                fbd.ShowNewFolderButton = true;
                try
                {
                    // The dialog opens at the current choice when that folder exists, otherwise at
                    // the local application data folder. Errors while setting the start path are
                    // swallowed so the dialog still opens.
                    if (!string.IsNullOrWhiteSpace(_selectedInstallDir) && Directory.Exists(_selectedInstallDir))
                        fbd.SelectedPath = _selectedInstallDir;
                    else
                        fbd.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                catch { }

                if (fbd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // The picked path is kept only if InstallerCore accepts it. On an
                        // exception, the previous choice and the text box stay unchanged and the
                        // message is shown as a warning.
                        var normalized = Setup.InstallerCore.NormalizeAndValidateInstallDir(fbd.SelectedPath);
                        _selectedInstallDir = normalized;
                        txtLocation.Text = normalized;
                        txtLocation.SelectionLength = 0;
                    }
                    catch (Exception ex)
                    {
                        SetupLuxuryDialog.Show(this, ex.Message, "Invalid Installation Folder — EVTAREL Scheduler Setup",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the shared flag and disables every interactive control together. The flag still
        /// stops a handler when a click gets through before the disable takes effect.
        /// </summary>
        private void SetControlsBusy(bool busy)
        {
            _isBusy = busy;
            btnInstall.Enabled = !busy;
            btnRepair.Enabled = !busy;
            btnUninstall.Enabled = !busy;
            btnClose.Enabled = !busy;
            btnBrowse.Enabled = !busy;
            chkLaunchProject.Enabled = !busy;
            chkAutoStartDiscuss.Enabled = !busy;
            chkCreateDesktopShortcut.Enabled = !busy;
        }

        private async void BtnInstall_Click(object sender, EventArgs e)
        {
            if (_isBusy) return;

            // When the Install button carries the caption "Open MS Project", it starts Project and
            // closes setup without installing anything.
            if (btnInstall.Text == "Open MS Project")
            {
                LaunchMSProject();
                Close();
                return;
            }

            // Project-lock guard
            while (Setup.InstallerCore.IsProjectRunning())
            {
                // Repeats until Project is no longer running. Retry checks again; Cancel abandons
                // the action before anything is locked or changed.
                var retry = SetupLuxuryDialog.Show(this,
                    "Microsoft Project is currently open.\n\n" +
                    "To ensure a smooth update and prevent Microsoft Office from displaying a Safe Mode recovery warning, please save your work and close Microsoft Project.\n\n" +
                    "Click 'Retry' once Microsoft Project is closed, or 'Cancel' to abort.",
                    "Microsoft Project is Running — EVTAREL Scheduler Setup",
                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Information);
                if (retry == DialogResult.Cancel) return;
            }

            // Final license authorization check before installing
            var licenseCheck = LicenseChecker.CheckCanInstall();
            // The licence is checked again at click time because the form may have been open for a
            // while. On refusal, CheckInitialState rebuilds the card in its disabled state.
            if (!licenseCheck.Allowed)
            {
                SetupLuxuryDialog.Show(this, licenseCheck.Message, "EVTAREL Scheduler Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CheckInitialState();
                return;
            }

            // The user is asked about ending a call only after the licence passes, so they are
            // never warned about an install that would be refused anyway.
            if (!ConfirmProceedIfActiveCall("installing or updating")) return;
            
            SetControlsBusy(true);
            prgProgress.Visible = true;
            prgProgress.Value = 0;

            // The checkbox values and chosen folder are captured on the UI thread before Task.Run,
            // so the worker never reads WinForms controls.
            bool autoStartDiscuss = chkAutoStartDiscuss.Checked;
            bool createDesktopShortcut = chkCreateDesktopShortcut.Checked;
            string chosenInstallDir = _selectedInstallDir;

            try
            {
                await Task.Run(() =>
                {
                    // The progress callback runs on the worker thread, so each update is posted
                    // with BeginInvoke. The percentage is clamped because ProgressBar.Value throws
                    // outside 0–100; for example, 120 becomes 100 and -5 becomes 0.
                    Setup.InstallerCore.Install((pct, msg) =>
                    {
                        BeginInvoke(new Action(() =>
                        {
                            prgProgress.Value = Math.Max(0, Math.Min(100, pct));
                            lblStatusDetail.Text = msg;
                        }));
                    }, false, autoStartDiscuss, createDesktopShortcut, chosenInstallDir);
                });

                // Reached only if Install returned without throwing. Code after the await resumes
                // on the UI thread through the WinForms synchronisation context, so controls can
                // be touched directly.
                _statusAccentColor = Color.FromArgb(16, 185, 129);
                lblStatusState.Text = "✔ Installation Complete!";
                lblStatusState.ForeColor = Color.FromArgb(5, 150, 105);
                lblStatusDetail.Text = "EVTAREL Scheduler is ready! Closing setup...";
                pnlStatusCard.Invalidate();
                prgProgress.Value = 100;
                btnInstall.Text = "Installed";
                btnInstall.BackColor = Color.FromArgb(5, 150, 105);
                btnInstall.Enabled = false;
                btnRepair.Visible = false;
                btnUninstall.Visible = false;
                btnClose.Text = "Finish";
                btnClose.Enabled = true;

                // The tray process is started only when autostart was chosen.
                if (autoStartDiscuss)
                    LaunchDiscussTrayIfNotRunning();

                if (chkLaunchProject.Checked)
                    LaunchMSProject();

                // Customer-friendly auto-finish: close setup automatically after successful installation
                await Task.Delay(1200);
                // Closes after a 1.2 second pause so the completion message can be read; the
                // finally block still clears _isBusy.
                Close();
            }
            catch (Exception ex)
            {
                _statusAccentColor = Color.FromArgb(220, 38, 38);
                lblStatusState.Text = "✖ Installation Error";
                lblStatusState.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusDetail.Text = ex.Message;
                pnlStatusCard.Invalidate();
                SetupLuxuryDialog.Show(this, "Setup encountered an error:\n\n" + ex.Message, "EVTAREL Scheduler Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Only the error path re-enables the controls, so the user can retry or close. The
                // success path leaves everything except Close disabled.
                SetControlsBusy(false);
            }
            finally
            {
                _isBusy = false;
            }
        }

        private async void BtnUninstall_Click(object sender, EventArgs e)
        {
            if (_isBusy) return;
            // If setup is running from the install folder and the relaunch with /uninstall
            // succeeds, this instance closes before asking anything and leaves the work, the
            // questions included, to the relaunched one. If the relaunch returns false,
            // uninstall continues here.
            if (Setup.InstallerCore.IsRunningFromInstallDir() &&
                Setup.InstallerCore.TryRelaunchUninstallFromTemp(new[] { "/uninstall" }))
            {
                Close();
                return;
            }

            // The confirmation comes next, before the call check and the wait for Project.
            var q = SetupLuxuryDialog.Show(this, "Are you sure you want to uninstall EVTAREL Scheduler from Microsoft Project?",
                "Confirm Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (q != DialogResult.Yes) return;

            if (!ConfirmProceedIfActiveCall("uninstalling")) return;

            // Project-lock guard
            while (Setup.InstallerCore.IsProjectRunning())
            {
                var retry = SetupLuxuryDialog.Show(this,
                    "Microsoft Project is currently open.\n\n" +
                    "Please close Microsoft Project before uninstalling EVTAREL Scheduler.\n\n" +
                    "Click 'Retry' once Microsoft Project is closed, or 'Cancel' to abort.",
                    "Microsoft Project is Running — EVTAREL Scheduler Setup",
                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Information);
                if (retry == DialogResult.Cancel) return;
            }

            SetControlsBusy(true);
            prgProgress.Visible = true;
            prgProgress.Value = 0;

            try
            {
                await Task.Run(() =>
                {
                    Setup.InstallerCore.Uninstall((pct, msg) =>
                    {
                        BeginInvoke(new Action(() =>
                        {
                            prgProgress.Value = Math.Max(0, Math.Min(100, pct));
                            lblStatusDetail.Text = msg;
                        }));
                    });
                });

                // A successful uninstall hides every action button, leaving only Close. A failure
                // reports on the status card only, with no dialog.
                _statusAccentColor = Color.FromArgb(100, 116, 139);
                lblStatusState.Text = "✔ Uninstalled Cleanly";
                lblStatusState.ForeColor = Color.FromArgb(100, 116, 139);
                lblStatusDetail.Text = "EVTAREL Scheduler has been cleanly removed. Closing setup...";
                pnlStatusCard.Invalidate();
                prgProgress.Value = 100;
                btnInstall.Visible = false;
                btnRepair.Visible = false;
                btnUninstall.Visible = false;
                btnClose.Enabled = true;

                // Automatically close Setup Wizard after successful uninstallation
                await Task.Delay(1200);
                Close();
            }
            catch (Exception ex)
            {
                _statusAccentColor = Color.FromArgb(220, 38, 38);
                lblStatusState.Text = "✖ Uninstall Error";
                lblStatusState.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusDetail.Text = ex.Message;
                pnlStatusCard.Invalidate();
                SetControlsBusy(false);
            }
            finally
            {
                _isBusy = false;
            }
        }

        private async void BtnRepair_Click(object sender, EventArgs e)
        {
            if (_isBusy) return;

            // Repair checks for an active call before waiting for Project, the reverse of the
            // install order, and it does no licence check.
            if (!ConfirmProceedIfActiveCall("repairing")) return;

            // Project-lock guard
            while (Setup.InstallerCore.IsProjectRunning())
            {
                var retry = SetupLuxuryDialog.Show(this,
                    "Microsoft Project is currently open.\n\n" +
                    "Please close Microsoft Project before repairing EVTAREL Scheduler.\n\n" +
                    "Click 'Retry' once Microsoft Project is closed, or 'Cancel' to abort.",
                    "Microsoft Project is Running — EVTAREL Scheduler Setup",
                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Information);
                if (retry == DialogResult.Cancel) return;
            }

            SetControlsBusy(true);
            prgProgress.Visible = true;
            prgProgress.Value = 0;
            // Captured on the UI thread, as in install. Repair is not given the selected folder.
            bool autoStartDiscuss = chkAutoStartDiscuss.Checked;
            bool createDesktopShortcut = chkCreateDesktopShortcut.Checked;

            try
            {
                await Task.Run(() =>
                {
                    Setup.InstallerCore.Repair((pct, msg) =>
                    {
                        BeginInvoke(new Action(() =>
                        {
                            prgProgress.Value = Math.Max(0, Math.Min(100, pct));
                            lblStatusDetail.Text = msg;
                        }));
                    }, autoStartDiscuss, createDesktopShortcut);
                });

                _statusAccentColor = Color.FromArgb(16, 185, 129);
                lblStatusState.Text = "✔ Repair Complete!";
                lblStatusState.ForeColor = Color.FromArgb(5, 150, 105);
                lblStatusDetail.Text = "EVTAREL Scheduler has been repaired. Closing setup...";
                pnlStatusCard.Invalidate();
                prgProgress.Value = 100;
                btnInstall.Enabled = false;
                btnRepair.Enabled = false;
                btnUninstall.Enabled = false;
                btnClose.Enabled = true;

                // Read after the await. The checkbox was disabled during the work, so its value is
                // the one set before Repair was clicked.
                if (chkLaunchProject.Checked)
                    LaunchMSProject();

                await Task.Delay(1200);
                Close();
            }
            catch (Exception ex)
            {
                _statusAccentColor = Color.FromArgb(220, 38, 38);
                lblStatusState.Text = "✖ Repair Error";
                lblStatusState.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusDetail.Text = ex.Message;
                pnlStatusCard.Invalidate();
                SetupLuxuryDialog.Show(this, "Repair encountered an error:\n\n" + ex.Message, "EVTAREL Scheduler Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetControlsBusy(false);
            }
            finally
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// Returns true without asking when no call or screencast is active; otherwise only an
        /// explicit Yes continues. The verb is inserted into the warning, e.g. "Proceeding with
        /// repairing …".
        /// </summary>
        private bool ConfirmProceedIfActiveCall(string actionVerb)
        {
            if (!Setup.InstallerCore.IsDiscussCallOrScreencastActive())
                return true;

            var proceed = SetupLuxuryDialog.Show(this,
                "An active EVTAREL Discuss call or EVTAREL Screencast presentation is currently running.\n\n" +
                $"Proceeding with {actionVerb} EVTAREL Scheduler will close Discuss and disconnect the call.\n\n" +
                "Continue anyway?",
                "Active Call in Progress — EVTAREL Scheduler Setup",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            return proceed == DialogResult.Yes;
        }

        private void LaunchDiscussTrayIfNotRunning()
        {
            try
            {
                // Nothing is started if any process with that name already runs, so a second tray
                // instance is avoided. The executable is looked up under InstallerCore.InstallDir,
                // and launch errors are swallowed so a finished install is not reported as failed.
                if (Process.GetProcessesByName("EVTAREL.Discuss").Length > 0) return;
                string exe = System.IO.Path.Combine(Setup.InstallerCore.InstallDir, "EVTAREL.Discuss.exe");
                if (File.Exists(exe))
                    EVTAREL.Scheduler.Services.UnelevatedShellLauncher.LaunchProcessOrFallback(exe, "--minimized", Setup.InstallerCore.InstallDir);
            }
            catch { }
        }

        private void LaunchMSProject()
        {
            // Delegates to the unelevated launcher with a null argument. This is the single path
            // used after install, after repair and by the "Open MS Project" caption.
            EVTAREL.Scheduler.Services.UnelevatedShellLauncher.LaunchMSProject(null);
        }
    }
}
