/*
 * Works out the two values a photo scan request takes from this dialog's state: a schedule path
 * and a status date. The path prefers the cloud project's active schedule, then the open file's
 * name under the project folder, then the folder alone, and otherwise the local name or a default.
 * The date prefers the combo box choice, then the project's status date, then today.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using ClosedXML.Excel;
using System.Net.Http;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        private string ResolveActiveScheduleFilenameForPhotoScan(EVTAREL.Scheduler.Services.CloudProjectDto selectedProj)
        {
            string localMppName = string.Empty;
            try
            {
                // Failures reading the open project are swallowed, leaving the local name empty.
                string localMpp = _project?.FullName ?? _project?.Name;
                if (!string.IsNullOrWhiteSpace(localMpp)) localMppName = Path.GetFileName(localMpp);
            }
            catch { }

            if (selectedProj != null && !string.IsNullOrWhiteSpace(selectedProj.FolderName))
            {
                if (!string.IsNullOrWhiteSpace(selectedProj.ActiveSchedule))
                {
                    // A schedule already holding a separator is returned untrimmed and without the
                    // folder, so "A\\B.mpp" becomes "A/B.mpp".
                    if (selectedProj.ActiveSchedule.IndexOf('/') >= 0 || selectedProj.ActiveSchedule.IndexOf('\\') >= 0)
                        return selectedProj.ActiveSchedule.Replace('\\', '/');
                    return $"{selectedProj.FolderName.Trim()}/{selectedProj.ActiveSchedule.Trim()}";
                }
                if (!string.IsNullOrWhiteSpace(localMppName)) return $"{selectedProj.FolderName.Trim()}/{localMppName.Trim()}";
                return $"{selectedProj.FolderName.Trim()}";
            }

            // Only reached without a cloud folder.
            return string.IsNullOrWhiteSpace(localMppName) ? "ActiveSchedule.mpp" : localMppName;
        }

        private string ResolveStatusDateForPhotoScan()
        {
            if (cboStatusDate != null)
            {
                string selectedDataDate = cboStatusDate.SelectedItem as string;
                // Entries starting with "All" or "Auto" fall through to the project date.
                if (!string.IsNullOrWhiteSpace(selectedDataDate) &&
                    !selectedDataDate.StartsWith("All", StringComparison.OrdinalIgnoreCase) &&
                    !selectedDataDate.StartsWith("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    // Keeps only the text before the first space; an empty normalized result also
                    // falls through.
                    string candidate = selectedDataDate.Split(' ')[0].Trim();
                    string normalizedSelected = Services.PhotoScanApiClient.NormalizeDataDate(candidate);
                    if (!string.IsNullOrWhiteSpace(normalizedSelected)) return normalizedSelected;
                }
            }

            try
            {
                if (_project != null && _project.StatusDate != null && !Convert.IsDBNull(_project.StatusDate))
                {
                    DateTime statusDate = Convert.ToDateTime(_project.StatusDate);
                    // Dates in year 2000 or earlier, or conversion failures, fall through to
                    // today.
                    if (statusDate.Year > 2000) return statusDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
            catch { }

            return DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

    }
}
