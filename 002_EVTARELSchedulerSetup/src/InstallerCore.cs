/*
 * The work behind the setup wizard's buttons. The payload (the built add-in with its
 * EVTAREL.Scheduler.vsto, EVTAREL Discuss and EVTAREL Screencast) lies flat beside the setup exe;
 * Install copies that whole folder, setup exe included, into the install folder inside an
 * AtomicRollbackManager transaction that checks the full-install artifacts and rolls back on any
 * failure. It then registers the add-in for Microsoft Project under HKCU, writes the per-user
 * uninstall entry (which is also where the installed version is read back), and sets or clears
 * the Discuss autostart Run value and Desktop shortcut. An install into another folder removes the
 * previous one; run from the install folder, setup copies nothing and names the damaged files only
 * the setup package restores. Uninstall removes all of it. Everything is per user, so no
 * administrator rights are needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Setup
{
    public static class InstallerCore
    {
        public const string AddInKeyPath = @"Software\Microsoft\Office\MS Project\Addins\EVTAREL.Scheduler";
        public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EVTAREL.Scheduler";
        public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>Name of the Run value that starts Discuss in the tray; Discuss's own autostart switch uses the same.</summary>
        public const string DiscussRunValueName = "EVTAREL Discuss";
        public const string DiscussShortcutFileName = "EVTAREL Discuss.lnk";
        public const string UninstallArgument = "/uninstall";

        private const string DiscussExeName = "EVTAREL.Discuss.exe";
        private static readonly string[] CompanionProcessNames = { "EVTAREL.Discuss", "EVTAREL.Screencast" };

        /// <summary>Per-user default install folder.</summary>
        public static readonly string DefaultInstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVTAREL", "Scheduler");

        /// <summary>The install folder: the default until an install or the installed record sets it.</summary>
        public static string InstallDir { get; set; } = DefaultInstallDir;

        /// <summary>Path of the running setup exe; the payload lies beside it.</summary>
        public static string SetupExePath { get; set; } = Assembly.GetExecutingAssembly().Location;

        public sealed class InstalledVersionInfo
        {
            public bool IsInstalled { get; set; }
            public string InstallLocation { get; set; }
            public string Version { get; set; }
            public string BuildId { get; set; }
        }

        /// <summary>
        /// Reads the uninstall entry. With nothing installed, InstallLocation is the current
        /// InstallDir, so the form can show where an install would go.
        /// </summary>
        public static InstalledVersionInfo GetInstalledVersionInfo()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath))
            {
                var location = key?.GetValue("InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(location))
                    return new InstalledVersionInfo { IsInstalled = false, InstallLocation = InstallDir };

                InstallDir = location;
                return new InstalledVersionInfo
                {
                    IsInstalled = true,
                    InstallLocation = location,
                    Version = key.GetValue("DisplayVersion") as string,
                    BuildId = key.GetValue("BuildId") as string
                };
            }
        }

        /// <summary>
        /// Full path of a usable install folder, or an exception whose message tells the user why
        /// the folder was refused: blank or malformed paths, a drive root, a folder that is itself
        /// a well-known user or system folder (uninstall deletes the install folder), anything
        /// under Windows, a path through a junction or link, or an existing file.
        /// </summary>
        public static string NormalizeAndValidateInstallDir(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Please choose an installation folder.");

            string full;
            try
            {
                full = Path.GetFullPath(path.Trim());
            }
            catch (Exception ex)
            {
                throw new ArgumentException("The folder path is not valid: " + ex.Message);
            }
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = (Path.GetPathRoot(full) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length == 0 || string.Equals(trimmed, root, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("EVTAREL cannot be installed into the root of a drive. Please choose or create a sub-folder.");
            full = trimmed;

            foreach (var special in new[]
            {
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData
            })
            {
                var specialPath = Environment.GetFolderPath(special);
                if (!string.IsNullOrEmpty(specialPath) && string.Equals(
                        full, Path.GetFullPath(specialPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("\"" + full + "\" is a system folder. Please choose or create a sub-folder for EVTAREL.");
            }

            var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windowsDir)
                && AtomicRollbackManager.EnsureTrailingSeparator(full).StartsWith(
                    AtomicRollbackManager.EnsureTrailingSeparator(Path.GetFullPath(windowsDir)), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("EVTAREL cannot be installed inside the Windows folder.");

            if (AtomicRollbackManager.HasReparsePointInPath(full))
                throw new ArgumentException("The folder is reached through a junction or symbolic link. Please choose a plain folder.");

            if (File.Exists(full))
                throw new ArgumentException("\"" + full + "\" is a file, not a folder.");

            return full;
        }

        /// <summary>True when Microsoft Project runs in this session.</summary>
        public static bool IsProjectRunning()
        {
            return AnyProcessInSession("WINPROJ");
        }

        /// <summary>
        /// True when EVTAREL Screencast runs: Discuss hosts its calls and screen sharing in that
        /// process, so it is alive exactly while a call or presentation is active.
        /// </summary>
        public static bool IsDiscussCallOrScreencastActive()
        {
            return AnyProcessInSession("EVTAREL.Screencast");
        }

        public static bool IsDiscussAutoStartEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                return !string.IsNullOrWhiteSpace(key?.GetValue(DiscussRunValueName) as string);
        }

        public static bool IsDiscussDesktopShortcutPresent()
        {
            var path = GetDesktopShortcutPath();
            return path != null && File.Exists(path);
        }

        /// <summary>True when this setup exe lies inside the installed folder (it cannot delete itself there).</summary>
        public static bool IsRunningFromInstallDir()
        {
            var info = GetInstalledVersionInfo();
            if (!info.IsInstalled || string.IsNullOrWhiteSpace(SetupExePath)) return false;
            var dir = AtomicRollbackManager.EnsureTrailingSeparator(Path.GetFullPath(info.InstallLocation));
            return Path.GetFullPath(SetupExePath).StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Copies the setup exe into a fresh temp folder and starts it there with <paramref name="args"/>.</summary>
        public static bool TryRelaunchUninstallFromTemp(string[] args)
        {
            try
            {
                var tempDir = Path.Combine(Path.GetTempPath(), "evtarel_setup_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(tempDir);
                var tempExe = Path.Combine(tempDir, Path.GetFileName(SetupExePath));
                File.Copy(SetupExePath, tempExe, true);
                var arguments = string.Join(" ", Array.ConvertAll(args ?? new string[0], a => "\"" + a + "\""));
                using (Process.Start(new ProcessStartInfo(tempExe, arguments) { WorkingDirectory = tempDir, UseShellExecute = false })) { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Installs, updates or (with <paramref name="isRepair"/>) repairs into
        /// <paramref name="installDir"/> (or InstallDir when null), which becomes InstallDir.
        /// </summary>
        public static void Install(Action<int, string> progress, bool isRepair, bool autoStartDiscuss, bool createDesktopShortcut, string installDir)
        {
            progress = progress ?? ((p, m) => { });
            string dir = NormalizeAndValidateInstallDir(installDir ?? InstallDir);
            string sourceDir = Path.GetDirectoryName(Path.GetFullPath(SetupExePath));
            // Run from the install folder (the installed copy), setup has no other copy of the program files.
            bool inPlace = string.Equals(AtomicRollbackManager.EnsureTrailingSeparator(sourceDir),
                AtomicRollbackManager.EnsureTrailingSeparator(dir), StringComparison.OrdinalIgnoreCase);
            var previous = GetInstalledVersionInfo();
            string previousDir = previous.IsInstalled ? NormalizeAndValidateInstallDir(previous.InstallLocation) : null;

            progress(5, "Closing EVTAREL Discuss and EVTAREL Screencast...");
            CloseCompanionProcesses();

            progress(15, isRepair ? "Restoring program files..." : "Copying program files...");
            if (!inPlace)
                AtomicRollbackManager.ExecuteAtomicUpgrade(
                    dir,
                    target => CopyPayload(sourceDir, target),
                    AtomicRollbackManager.FullInstallCriticalArtifacts,
                    runningExecutablePath: SetupExePath);
            InstallDir = dir;

            progress(70, "Registering the add-in with Microsoft Project...");
            using (var key = Registry.CurrentUser.CreateSubKey(AddInKeyPath))
            {
                key.SetValue("FriendlyName", "EVTAREL Scheduler");
                key.SetValue("Description", "EVTAREL Scheduler — Planning & Monitoring Add-in");
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("Manifest", new Uri(Path.Combine(dir, "EVTAREL.Scheduler.vsto")).AbsoluteUri + "|vstolocal");
            }

            progress(80, "Writing the uninstall entry...");
            string installedSetup = Path.Combine(dir, Path.GetFileName(SetupExePath));
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath))
            {
                key.SetValue("DisplayName", "EVTAREL Scheduler & EVTAREL Discuss");
                key.SetValue("DisplayVersion", LicenseConstants.CurrentVersion);
                key.SetValue("BuildId", LicenseConstants.CurrentBuildId);
                key.SetValue("Publisher", "EVTAREL");
                key.SetValue("InstallLocation", dir);
                key.SetValue("DisplayIcon", installedSetup);
                key.SetValue("UninstallString", "\"" + installedSetup + "\" " + UninstallArgument);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            }

            progress(90, "Applying EVTAREL Discuss options...");
            string discussExe = Path.Combine(dir, DiscussExeName);
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (autoStartDiscuss) key.SetValue(DiscussRunValueName, "\"" + discussExe + "\" --minimized");
                else key.DeleteValue(DiscussRunValueName, false);
            }
            if (createDesktopShortcut) TryCreateDesktopShortcut(discussExe, dir);
            else DeleteDesktopShortcut();

            // Moved to another folder: the previous one goes as Uninstall removes it (unless the new one lies inside it).
            if (previousDir != null && !AtomicRollbackManager.EnsureTrailingSeparator(dir).StartsWith(
                    AtomicRollbackManager.EnsureTrailingSeparator(previousDir), StringComparison.OrdinalIgnoreCase))
                AtomicRollbackManager.DeleteDirectoryNoFollow(previousDir, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(SetupExePath) });

            var damaged = inPlace ? Array.FindAll(AtomicRollbackManager.FullInstallCriticalArtifacts,
                f => !File.Exists(Path.Combine(dir, f)) || new FileInfo(Path.Combine(dir, f)).Length == 0) : new string[0];
            if (damaged.Length > 0)
                throw new InvalidOperationException("The add-in registration, uninstall entry and Discuss options are in place, but program files are "
                    + "missing or empty (" + string.Join(", ", damaged) + ") and setup run from the installation folder has no other copy of them. "
                    + "Run the EVTAREL Scheduler setup package to restore them.");

            progress(100, isRepair ? "Repair complete." : "Installation complete.");
        }

        /// <summary>Reinstalls into the installed folder (or InstallDir when none is recorded).</summary>
        public static void Repair(Action<int, string> progress, bool autoStartDiscuss, bool createDesktopShortcut)
        {
            Install(progress, true, autoStartDiscuss, createDesktopShortcut, GetInstalledVersionInfo().InstallLocation);
        }

        /// <summary>
        /// Closes Discuss and Screencast, removes the add-in registration, autostart value, Desktop
        /// shortcut and uninstall entry, then deletes the install folder without following links
        /// and without touching the running setup exe.
        /// </summary>
        public static void Uninstall(Action<int, string> progress)
        {
            progress = progress ?? ((p, m) => { });
            var info = GetInstalledVersionInfo();
            string dir = NormalizeAndValidateInstallDir(info.InstallLocation);

            progress(10, "Closing EVTAREL Discuss and EVTAREL Screencast...");
            CloseCompanionProcesses();

            progress(30, "Removing the Microsoft Project add-in registration...");
            Registry.CurrentUser.DeleteSubKeyTree(AddInKeyPath, false);
            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                key?.DeleteValue(DiscussRunValueName, false);
            DeleteDesktopShortcut();

            progress(50, "Removing program files...");
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(SetupExePath)) skip.Add(Path.GetFullPath(SetupExePath));
            AtomicRollbackManager.DeleteDirectoryNoFollow(dir, skip);

            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
            InstallDir = DefaultInstallDir;
            progress(100, "Uninstall complete.");
        }

        // ---------------------------------------------------------------
        // internals
        // ---------------------------------------------------------------
        private static void CopyPayload(string sourceDir, string targetDir)
        {
            var sourcePrefix = AtomicRollbackManager.EnsureTrailingSeparator(sourceDir);
            foreach (var file in AtomicRollbackManager.EnumerateFilesNoFollow(sourceDir))
            {
                var relative = Path.GetFullPath(file).Substring(sourcePrefix.Length);
                var dest = AtomicRollbackManager.ValidateZipEntryPath(targetDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                if (!AtomicRollbackManager.CopyFileWithRetry(file, dest))
                    throw new IOException("Could not copy " + relative + " into the installation folder.");
            }
        }

        private static bool AnyProcessInSession(string processName)
        {
            int session = Process.GetCurrentProcess().SessionId;
            foreach (var p in Process.GetProcessesByName(processName))
            {
                using (p)
                {
                    try { if (p.SessionId == session) return true; }
                    catch { }
                }
            }
            return false;
        }

        private static void CloseCompanionProcesses()
        {
            foreach (var name in CompanionProcessNames)
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    using (p)
                    {
                        try
                        {
                            p.CloseMainWindow();
                            if (!p.WaitForExit(3000))
                            {
                                p.Kill();
                                p.WaitForExit(5000);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        private static string GetDesktopShortcutPath()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return string.IsNullOrEmpty(desktop) ? null : Path.Combine(desktop, DiscussShortcutFileName);
        }

        /// <summary>
        /// Writes the Desktop .lnk through the WScript.Shell COM object. Where that object does not
        /// exist (Mono) no shortcut is made; a missing shortcut never fails the install.
        /// </summary>
        private static void TryCreateDesktopShortcut(string targetExe, string workingDir)
        {
            var path = GetDesktopShortcutPath();
            if (path == null) return;
            object shell = null, link = null;
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                shell = Activator.CreateInstance(shellType);
                link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { targetExe });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workingDir });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "EVTAREL Discuss" });
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { targetExe + ",0" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch { }
            finally
            {
                if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }

        private static void DeleteDesktopShortcut()
        {
            var path = GetDesktopShortcutPath();
            if (path != null) AtomicRollbackManager.DeleteFileWithRetry(path);
        }
    }
}
