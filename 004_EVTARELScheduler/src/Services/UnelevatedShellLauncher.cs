/*
 * Starts files, programs and links at the user's normal level. An elevated process (a setup run as
 * administrator) must not hand its token to Discuss, a browser or Microsoft Project, so a plain
 * open of a file or link is passed to explorer.exe, whose desktop shell runs unelevated. A launch
 * that carries arguments, a verb or a working folder, or any launch from a process that is not
 * elevated, falls back to Process.Start through the shell. Every method answers with a bool and
 * never throws. Shared by Discuss, the Scheduler add-in and its setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace EVTAREL.Scheduler.Services
{
    public static class UnelevatedShellLauncher
    {
        private const string WinProjAppPathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINPROJ.EXE";

        /// <summary>True when this process runs with an elevated (administrator) token on Windows.</summary>
        public static bool IsCurrentProcessElevated()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts <paramref name="fileName"/> unelevated when it is a plain open from an elevated
        /// process, otherwise through the shell with the given arguments, folder and verb. Returns
        /// false when nothing could be started.
        /// </summary>
        public static bool LaunchProcessOrFallback(string fileName, string arguments = null, string workingDirectory = null, string verb = null)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;

            if (IsCurrentProcessElevated()
                && string.IsNullOrEmpty(arguments) && string.IsNullOrEmpty(verb) && string.IsNullOrEmpty(workingDirectory)
                && TryStart(new ProcessStartInfo("explorer.exe", "\"" + fileName + "\"") { UseShellExecute = false }))
                return true;

            return TryStart(new ProcessStartInfo(fileName)
            {
                Arguments = arguments ?? string.Empty,
                WorkingDirectory = workingDirectory ?? string.Empty,
                Verb = verb ?? string.Empty,
                UseShellExecute = true
            });
        }

        /// <summary>Opens a web link or a local file with its default program.</summary>
        public static bool TryOpenUrl(string url)
        {
            return !string.IsNullOrWhiteSpace(url) && LaunchProcessOrFallback(url.Trim());
        }

        /// <summary>
        /// Starts Microsoft Project, opening <paramref name="mppPath"/> when one is given. Project
        /// is found through its App Paths entry; false when it is not installed.
        /// </summary>
        public static bool LaunchMSProject(string mppPath)
        {
            string exe = FindWinProjPath();
            if (exe == null) return false;
            return LaunchProcessOrFallback(exe, string.IsNullOrWhiteSpace(mppPath) ? null : "\"" + mppPath + "\"");
        }

        private static string FindWinProjPath()
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (var key = hive.OpenSubKey(WinProjAppPathKey))
                    {
                        var path = (key?.GetValue(string.Empty) as string)?.Trim('"', ' ');
                        if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
                    }
                }
                catch { }
            }
            return null;
        }

        private static bool TryStart(ProcessStartInfo psi)
        {
            try
            {
                using (Process.Start(psi)) { }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
