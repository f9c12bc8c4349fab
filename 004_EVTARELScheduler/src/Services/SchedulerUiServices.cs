/*
 * Services the forms call: the health check entry of the dashboard (ScheduleHealthService), the
 * licence gate of a form's Load, safe local paths for downloaded revisions, and writing a file
 * so that a reader never sees half of it.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.UI;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    public static class HealthCheckService
    {
        /// <summary>The health report of the snapshot, as the health audit computes it.</summary>
        public static ScheduleHealthReport RunHealthChecks(ProjectSnapshot snapshot, HealthAuditSettings settings, IProgress<int> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var report = new ScheduleHealthService().RunHealthCheck(snapshot, settings);
            progress?.Report(100);
            return report;
        }
    }

    public class LicensingBootstrapResult
    {
        public LicenseBootstrapStatus Status { get; set; }
        public LicenseInfo License { get; set; }
    }

    /// <summary>The licence check a licensed form runs when it loads.</summary>
    public static class LicensingBootstrap
    {
        public static LicensingBootstrapResult TryInitialize()
        {
            LicenseInfo license = null;
            try { license = LicenseService.Instance.ValidateLicense(); } catch { }
            return new LicensingBootstrapResult
            {
                License = license,
                Status = license != null && license.IsValid ? LicenseBootstrapStatus.Allowed : LicenseBootstrapStatus.Blocked
            };
        }

        /// <summary>Tells the user why the form closes when the licence blocks it.</summary>
        public static void ShowStateMessageboxIfNeeded(LicensingBootstrapResult result)
        {
            if (result == null || result.Status != LicenseBootstrapStatus.Blocked) return;
            string status = result.License?.DisplayStatus;
            string message = result.License?.Message;
            EvtarelLuxuryDialog.Show(
                WindowWrapper.GetProjectWindow(),
                string.IsNullOrWhiteSpace(message) ? LicenseConstants.SignedOutMessage : message,
                string.IsNullOrWhiteSpace(status) ? LicenseConstants.UpgradeRequiredTitle : status,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    public static class PathValidationService
    {
        /// <summary>A file name without path parts or invalid characters; the fallback when nothing is left.</summary>
        public static string SanitizeFilename(string name, string fallback)
        {
            string[] parts = (name ?? string.Empty).Replace('/', '\\').Split('\\');
            string candidate = parts[parts.Length - 1];
            foreach (char c in Path.GetInvalidFileNameChars()) candidate = candidate.Replace(c, '_');
            candidate = candidate.Trim().Trim('.');
            return string.IsNullOrWhiteSpace(candidate) || candidate == ".." ? fallback : candidate;
        }

        /// <summary>
        /// baseFolder\childFolder\fileName with both parts cleaned, refused when the result would
        /// leave baseFolder (a child folder such as "..\x" or a rooted path).
        /// </summary>
        public static bool TryResolveManagedChildPath(string baseFolder, string childFolder, string fileName, out string resolvedPath, out string error)
        {
            resolvedPath = null;
            error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(baseFolder)) { error = "No base folder."; return false; }
                string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string folder = SanitizeFilename(childFolder, "Project");
                string file = SanitizeFilename(fileName, "Schedule_Revision.mpp");
                string full = Path.GetFullPath(Path.Combine(root, folder, file));
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    error = "The path leaves " + root;
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                resolvedPath = full;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    public static class AtomicFileWriter
    {
        /// <summary>Writes a temporary file beside the target and moves it into place.</summary>
        public static void WriteAllBytes(string path, byte[] bytes)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string temp = Path.Combine(directory ?? string.Empty, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(temp, bytes ?? new byte[0]);
            try
            {
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch
            {
                try { File.Delete(temp); } catch { }
                throw;
            }
        }
    }
}
