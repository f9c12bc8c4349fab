/*
 * One test a job of the setup wizard, through SetupForm and InstallerCore as the
 * program joins them. The form tests need an X display (xvfb-run).
 */
extern alias setup;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using setup::EVTAREL.Scheduler.Models;
using setup::EVTAREL.Scheduler.Setup;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Setup
{
    /// <summary>
    /// Sharing the "Setup" collection keeps xUnit from running these classes in parallel. They
    /// change static InstallerCore state (InstallDir, SetupExePath) and the current user's
    /// registry.
    /// </summary>
    [Collection("Setup")]
    public class SetupJobTests
    {
        [Fact]
        public void FreshMachine_ShowsPackageVersionDefaultFolderAndOptionsOn()
        {
            // The using statement has no braces, so the test bed is in effect for exactly the
            // Shown call.
            using (new SetupTestBed())
            SetupTestBed.Shown(form =>
            {
                // With nothing installed, the location box offers the default folder.
                Assert.Equal(InstallerCore.DefaultInstallDir, SetupTestBed.Field<TextBox>(form, "txtLocation").Text);
                Assert.StartsWith($"Package: v{LicenseConstants.CurrentVersion} (Build {LicenseConstants.CurrentBuildId})",
                    SetupTestBed.Field<Label>(form, "lblVersionDiff").Text);
                Assert.True(SetupTestBed.Field<CheckBox>(form, "chkAutoStartDiscuss").Checked);
                Assert.True(SetupTestBed.Field<CheckBox>(form, "chkCreateDesktopShortcut").Checked);
                // The Uninstall button stays hidden while nothing is installed.
                Assert.False(SetupTestBed.Field<Button>(form, "btnUninstall").Visible);
            });
        }

        [Fact]
        public void ChosenFolderIsNormalizedAndBecomesTheInstallDir()
        {
            using (var bed = new SetupTestBed())
            {
                // Surrounding spaces and a trailing separator are trimmed, so the result equals
                // the bed's folder exactly.
                var chosen = InstallerCore.NormalizeAndValidateInstallDir(" " + bed.InstallDir + Path.DirectorySeparatorChar + " ");
                Assert.Equal(bed.InstallDir, chosen);

                InstallerCore.Install(null, false, false, false, chosen);
                // Install records the folder it used in the static InstallDir.
                Assert.Equal(chosen, InstallerCore.InstallDir);
            }
        }

        [Fact]
        public void InstallPlacesFilesAndEntries_AndSecondStartShowsInstalled()
        {
            using (var bed = new SetupTestBed())
            {
                // Starting at -1 lets the assertion prove that the callback ran and that its last
                // report was 100.
                int lastPct = -1;
                // The second flag is set here, and it is the one the Run entry checked below
                // follows.
                InstallerCore.Install((pct, msg) => lastPct = pct, false, true, false, bed.InstallDir);

                Assert.Equal(100, lastPct);
                foreach (var f in SetupTestBed.PayloadFiles)
                    Assert.True(File.Exists(Path.Combine(bed.InstallDir, f)), f);
                Assert.True(File.Exists(Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.Setup.exe")));
                // The add-in key gets its LoadBehavior value and a Manifest value. The Manifest is
                // the file URI of the .vsto file with "|vstolocal" appended.
                Assert.Equal(3, SetupTestBed.RegValue(InstallerCore.AddInKeyPath, "LoadBehavior"));
                Assert.Equal(new Uri(Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.vsto")).AbsoluteUri + "|vstolocal",
                    SetupTestBed.RegValue(InstallerCore.AddInKeyPath, "Manifest"));
                Assert.Equal(bed.InstallDir, SetupTestBed.RegValue(InstallerCore.UninstallKeyPath, "InstallLocation"));
                Assert.EndsWith("--minimized", (string)SetupTestBed.RegValue(InstallerCore.RunKeyPath, InstallerCore.DiscussRunValueName));

                // Opening the form again shows the installed state: the installed folder, a
                // version that matches the package, and the Uninstall button.
                SetupTestBed.Shown(form =>
                {
                    Assert.Equal(bed.InstallDir, SetupTestBed.Field<TextBox>(form, "txtLocation").Text);
                    Assert.EndsWith("Matches this setup package", SetupTestBed.Field<Label>(form, "lblVersionDiff").Text);
                    Assert.True(SetupTestBed.Field<Button>(form, "btnUninstall").Visible);
                    Assert.True(SetupTestBed.Field<CheckBox>(form, "chkAutoStartDiscuss").Checked);
                });
            }
        }

        [Fact]
        public void RepairRestoresDamagedFilesInTheInstalledFolder()
        {
            using (var bed = new SetupTestBed())
            {
                InstallerCore.Install(null, false, true, false, bed.InstallDir);
                File.WriteAllText(Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.dll"), "damaged");
                File.Delete(Path.Combine(bed.InstallDir, "EVTAREL.Discuss.exe"));
                // Resetting InstallDir to the default makes Repair locate the installed folder
                // itself instead of reusing the static value.
                InstallerCore.InstallDir = InstallerCore.DefaultInstallDir;

                InstallerCore.Repair(null, false, false);

                // The damaged file gets the payload content back and the deleted exe is copied
                // again. Repair ran with its flags off, so the Run entry is gone.
                Assert.Equal("payload of EVTAREL.Scheduler.dll", File.ReadAllText(Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.dll")));
                Assert.True(File.Exists(Path.Combine(bed.InstallDir, "EVTAREL.Discuss.exe")));
                Assert.Null(SetupTestBed.RegValue(InstallerCore.RunKeyPath, InstallerCore.DiscussRunValueName));
            }
        }

        [Fact]
        public void RepairFromTheInstalledCopyReRegistersAndNamesWhatOnlyThePackageRestores()
        {
            using (var bed = new SetupTestBed())
            {
                InstallerCore.Install(null, false, true, false, bed.InstallDir);
                // An empty dll, a deleted add-in key and a setup path inside the install folder
                // make Repair run as the installed copy, which has no payload to restore from.
                File.WriteAllText(Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.dll"), string.Empty);
                Registry.CurrentUser.DeleteSubKeyTree(InstallerCore.AddInKeyPath, false);
                InstallerCore.SetupExePath = Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.Setup.exe");

                // What the Repair button runs (it is hidden past the build deadline; the repair itself is not gated).
                string told = Assert.Throws<InvalidOperationException>(() => InstallerCore.Repair(null, false, false)).Message;

                Assert.Contains("missing or empty (EVTAREL.Scheduler.dll)", told);
                Assert.Contains("Run the EVTAREL Scheduler setup package", told);
                // The add-in key is written again before Repair throws over the file it cannot
                // restore.
                Assert.Equal(3, SetupTestBed.RegValue(InstallerCore.AddInKeyPath, "LoadBehavior"));
            }
        }

        [Fact]
        public void UpdateIntoAnotherFolderRemovesThePreviousOne()
        {
            using (var bed = new SetupTestBed())
            {
                InstallerCore.Install(null, false, true, false, bed.InstallDir);
                // The new folder lies under the bed root, away from the first install folder.
                var moved = Path.Combine(bed.Root, "Moved", "EVTAREL");

                InstallerCore.Install(null, false, true, false, moved);

                // Installing elsewhere deletes the old folder and moves the uninstall entry's
                // InstallLocation to the new one.
                Assert.False(Directory.Exists(bed.InstallDir));
                Assert.True(File.Exists(Path.Combine(moved, "EVTAREL.Scheduler.dll")));
                Assert.Equal(moved, SetupTestBed.RegValue(InstallerCore.UninstallKeyPath, "InstallLocation"));
            }
        }

        [Fact]
        public void UninstallFromTheInstalledCopyAsksOnce_InTheTempCopyItHandsOverTo()
        {
            using (var bed = new SetupTestBed())
            {
                InstallerCore.Install(null, false, true, false, bed.InstallDir);
                // The installed copy relaunches itself from a temp folder; /bin/true stands in for that process, and
                // the form opened with /uninstall below plays the relaunched copy.
                InstallerCore.SetupExePath = Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.Setup.exe");
                // The copy overwrites the installed setup exe, so the launched process exits at
                // once without touching the install.
                File.Copy("/bin/true", InstallerCore.SetupExePath, true);

                SetupTestBed.Shown(form =>
                {
                    Scheduler.Ui.Answering(() => SetupTestBed.Field<Button>(form, "btnUninstall").PerformClick());
                    // Clicking Uninstall in the installed copy closes the form but leaves the
                    // product installed, as the next check shows.
                    Assert.True(form.IsDisposed);
                });
                Assert.True(InstallerCore.GetInstalledVersionInfo().IsInstalled);

                // Pointing SetupExePath back at the payload makes the form run as a copy outside
                // the install folder.
                InstallerCore.SetupExePath = Path.Combine(bed.PayloadDir, "EVTAREL.Scheduler.Setup.exe");
                Scheduler.Cloud.Ui.Pump(async () =>
                {
                    Scheduler.Cloud.Ui.Answer(DialogResult.Yes);
                    // The true argument opens the form in uninstall mode, as the relaunched copy
                    // would be.
                    var form = new SetupForm(true);
                    form.Show();
                    await Scheduler.Cloud.Ui.Until(() => form.IsDisposed);
                });
                // The relaunched copy finishes the removal, so nothing is installed afterwards.
                Assert.False(InstallerCore.GetInstalledVersionInfo().IsInstalled);
            }
        }

        [Fact]
        public void UninstallRemovesFolderEntriesAndShortcut_AndKnowsWhenItRunsFromTheInstallFolder()
        {
            using (var bed = new SetupTestBed())
            {
                InstallerCore.Install(null, false, true, false, bed.InstallDir);
                // The shortcut's folder may not exist in the test bed, so it is created before the
                // fake shortcut is written.
                Directory.CreateDirectory(Path.GetDirectoryName(SetupTestBed.DesktopShortcutPath));
                File.WriteAllText(SetupTestBed.DesktopShortcutPath, "lnk");
                // The result depends on SetupExePath: false while it points into the payload
                // folder, true once it points into the install folder.
                Assert.False(InstallerCore.IsRunningFromInstallDir());
                InstallerCore.SetupExePath = Path.Combine(bed.InstallDir, "EVTAREL.Scheduler.Setup.exe");
                Assert.True(InstallerCore.IsRunningFromInstallDir());
                // Pointing back outside lets the uninstall below run as the package copy.
                InstallerCore.SetupExePath = Path.Combine(bed.PayloadDir, "EVTAREL.Scheduler.Setup.exe");

                InstallerCore.Uninstall(null);

                // Uninstall removes the folder, the desktop shortcut, the add-in Manifest value
                // and the Run entry.
                Assert.False(Directory.Exists(bed.InstallDir));
                Assert.False(File.Exists(SetupTestBed.DesktopShortcutPath));
                Assert.Null(SetupTestBed.RegValue(InstallerCore.AddInKeyPath, "Manifest"));
                Assert.Null(SetupTestBed.RegValue(InstallerCore.RunKeyPath, InstallerCore.DiscussRunValueName));
                Assert.False(InstallerCore.GetInstalledVersionInfo().IsInstalled);
            }
        }

        [Fact]
        public void GatesSeeProjectAndScreencast_AndInstallClosesTheCall()
        {
            using (var bed = new SetupTestBed())
            {
                Assert.False(InstallerCore.IsProjectRunning());
                using (var project = bed.StartFakeProcess("WINPROJ"))
                {
                    Assert.True(InstallerCore.IsProjectRunning());
                    project.Kill();
                    // Waiting for exit makes sure the next check does not see a process that is
                    // still shutting down.
                    project.WaitForExit();
                }
                Assert.False(InstallerCore.IsProjectRunning());

                using (var screencast = bed.StartFakeProcess("EVTAREL.Screencast"))
                {
                    Assert.True(InstallerCore.IsDiscussCallOrScreencastActive());
                    // Install ends the running screencast process, which the HasExited check
                    // confirms.
                    InstallerCore.Install(null, false, false, false, bed.InstallDir);
                    Assert.True(screencast.HasExited);
                }
                // Once the using block has disposed the process, the gate reports no call or
                // screencast active.
                Assert.False(InstallerCore.IsDiscussCallOrScreencastActive());
            }
        }

        [Fact]
        public void LicenceGateFollowsTheBuildDeadline_AndRefusalKeepsOnlyUninstall()
        {
            using (var bed = new SetupTestBed())
            {
                InstallerCore.Install(null, false, false, false, bed.InstallDir);
                var check = LicenseChecker.CheckCanInstall();
                // The expectation is computed from the UTC clock, so the test holds on either side
                // of the deadline. The comparison includes the deadline instant itself.
                bool beforeDeadline = DateTime.UtcNow <= LicenseConstants.HardDeadline;

                // The bed is not treated as a developer machine, so the deadline applies.
                Assert.False(check.IsDeveloper);
                Assert.Equal(beforeDeadline, check.Allowed);
                SetupTestBed.Shown(form =>
                {
                    // Before the deadline Install is enabled and Repair is shown. After it, only
                    // Uninstall remains and the status label shows the deadline message.
                    Assert.Equal(beforeDeadline, SetupTestBed.Field<Button>(form, "btnInstall").Enabled);
                    Assert.Equal(beforeDeadline, SetupTestBed.Field<Button>(form, "btnRepair").Visible);
                    Assert.True(SetupTestBed.Field<Button>(form, "btnUninstall").Visible);
                    if (!beforeDeadline)
                        Assert.Equal(LicenseConstants.HardDeadlinePassedMessage, SetupTestBed.Field<Label>(form, "lblStatusDetail").Text);
                });
            }
        }
    }
}
