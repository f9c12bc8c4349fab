/*
 * Test bed of the setup tests: a temp folder with a payload laid out as the setup expects it
 * (setup exe beside the add-in, Discuss and Screencast files), a temp install folder, and a clean
 * slate of the setup's HKCU entries. Setup.runsettings points HOME at a temp folder, so Mono's
 * file-backed registry and the Desktop used here are not the real user's.
 */
extern alias setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using setup::EVTAREL.Scheduler.Setup;
using Microsoft.Win32;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Setup
{
    [CollectionDefinition("Setup", DisableParallelization = true)]
    public sealed class SetupCollection { }

    public sealed class SetupTestBed : IDisposable
    {
        public static readonly string[] PayloadFiles =
            { "EVTAREL.Scheduler.vsto", "EVTAREL.Scheduler.dll", "EVTAREL.Discuss.exe", "EVTAREL.Screencast.exe" };

        public string Root { get; }
        public string PayloadDir { get; }
        public string InstallDir { get; }

        public SetupTestBed(bool fullPayload = true)
        {
            Root = Path.Combine(Path.GetTempPath(), "evtarel_setup_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            PayloadDir = Path.Combine(Root, "payload");
            InstallDir = Path.Combine(Root, "Apps", "EVTAREL");
            Directory.CreateDirectory(PayloadDir);
            File.Copy(typeof(InstallerCore).Assembly.Location, Path.Combine(PayloadDir, "EVTAREL.Scheduler.Setup.exe"));
            foreach (var f in PayloadFiles)
                if (fullPayload || f != "EVTAREL.Screencast.exe")
                    File.WriteAllText(Path.Combine(PayloadDir, f), "payload of " + f);

            Registry.CurrentUser.DeleteSubKeyTree(InstallerCore.AddInKeyPath, false);
            Registry.CurrentUser.DeleteSubKeyTree(InstallerCore.UninstallKeyPath, false);
            using (var run = Registry.CurrentUser.CreateSubKey(InstallerCore.RunKeyPath))
                run.DeleteValue(InstallerCore.DiscussRunValueName, false);
            var lnk = DesktopShortcutPath;
            if (File.Exists(lnk)) File.Delete(lnk);
            InstallerCore.InstallDir = InstallerCore.DefaultInstallDir;
            InstallerCore.SetupExePath = Path.Combine(PayloadDir, "EVTAREL.Scheduler.Setup.exe");
        }

        public static string DesktopShortcutPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), InstallerCore.DiscussShortcutFileName);

        public static object RegValue(string keyPath, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
                return key?.GetValue(name);
        }

        public static T Field<T>(Form form, string name) =>
            (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Opens the setup window as its start does and looks at it, on the tests' one UI thread: Mono's WinForms is
        /// not to be used from two threads, and the add-in tests keep theirs pumping.
        /// </summary>
        public static void Shown(Action<SetupForm> look) => Scheduler.Cloud.Ui.Pump(() =>
        {
            using (var form = new SetupForm())
            {
                form.Show();
                look(form);
            }
            return System.Threading.Tasks.Task.CompletedTask;
        });

        /// <summary>Starts a copy of /bin/sleep under <paramref name="name"/>, so the process list shows that name.</summary>
        public Process StartFakeProcess(string name)
        {
            var exe = Path.Combine(Root, name);
            File.Copy("/bin/sleep", exe, true);
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        public void Dispose()
        {
            InstallerCore.InstallDir = InstallerCore.DefaultInstallDir;
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
