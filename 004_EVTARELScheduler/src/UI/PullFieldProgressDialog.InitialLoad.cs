/*
 * Looks up the cloud project linked to the schedule in _project, shows it as the only combo box
 * entry, then calls LoadFieldProgressAsync. Each await lets the user close the form or switch
 * schedules, so the code checks IsDisposed and IsOriginalProjectActive before touching controls.
 * The finally block restores the loading bar and buttons on every path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        private async Task InitializeDataAsync()
        {
            try
            {
                prgLoading.Visible = true;
                btnFetch.Enabled = false;
                btnAiPhotoScan.Enabled = false;
                lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
                lblStatusMessage.Text = "Finding the active schedule's cloud project...";

                List<CloudProjectDto> projects = await CloudSyncApiClient.GetProjectsAsync(null, null, true, true, true);
                CloudProjectDto matched = await CloudSyncApiClient.FindProjectForSchedulerProjectAsync(_project, projects);
                // The form may have been closed during the awaits, and using its controls after
                // disposal would throw, so the method quits silently.
                if (IsDisposed) return;
                if (!IsOriginalProjectActive())
                {
                    lblStatusMessage.Text = "The active schedule changed. Reopen this window to fetch its updates.";
                    return;
                }
                if (matched == null)
                {
                    lblStatusMessage.ForeColor = Color.FromArgb(180, 83, 9);
                    // An empty list means no projects came back, so a retry may help; a non-empty
                    // list with no match means this schedule is not linked.
                    lblStatusMessage.Text = projects.Count == 0
                        ? "No cloud projects are available. Use Fetch Updates to retry."
                        : "Link this schedule to its cloud project in the EVTAREL Panel before pulling updates.";
                    return;
                }

                _cloudProject = matched;
                cboProjects.Items.Add(_cloudProject);
                cboProjects.SelectedItem = _cloudProject;

                await LoadFieldProgressAsync();
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                lblStatusMessage.Text = "Error: " + ex.Message;
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
            }
            finally
            {
                // This also runs after the early returns, so the buttons are re-enabled unless the
                // form is already gone.
                if (!IsDisposed)
                {
                    prgLoading.Visible = false;
                    btnFetch.Enabled = true;
                    btnAiPhotoScan.Enabled = true;
                }
            }
        }

        private bool IsOriginalProjectActive()
        {
            // Both the same object and the same path, compared case-insensitively, are required;
            // any exception counts as not active.
            try { return _project != null && ReferenceEquals(_project, Globals.ThisAddIn?.Application?.ActiveProject) && string.Equals(_projectPath, _project.FullName, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
