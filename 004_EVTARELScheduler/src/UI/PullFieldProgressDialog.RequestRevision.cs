/*
 * Sends the ticked field progress submissions back to their submitters for correction. It checks
 * that the dialog is idle and the original project is active, asks for a reason, and builds the
 * schedule path the cloud service expects. It then makes one reject call per status date, with the
 * busy flag locking out other actions while the calls run. Afterwards it reports full success or
 * partial failure and reloads the list, the dashboard and the pending badge.
 */
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;
using EVTAREL.Scheduler.Services;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        private async System.Threading.Tasks.Task RequestRevisionSelected()
        {
            // Returns silently while a cloud load or another send is running, or when no cloud
            // project or a different project is active.
            if (_isLoadingCloud || _isMerging || _cloudProject == null || !IsOriginalProjectActive())
                return;

            // Ticked rows without a saved submission id (zero or less) are dropped, since they
            // cannot be sent.
            var selectedRejectRows = _allRows.Where(r => r.IsSelected && r.Submission != null && r.Submission.Id > 0).ToList();
            if (selectedRejectRows.Count == 0)
            {
                EvtarelCornerToast.ShowInfo("No Submissions Selected", "Please check at least one submission row to request revision.", this, 3200);
                return;
            }

            string revisionReason = PromptRevisionReasonWinForms(selectedRejectRows.Count);
            // A null reason means the prompt was cancelled, so nothing is sent.
            if (revisionReason == null)
                return;

            // Checked again because the user may have switched projects while the prompt was open.
            if (!IsOriginalProjectActive())
                return;

            var cloud = _cloudProject as CloudProjectDto;
            string sessionScheduleIdToSend = "";
            if (cloud != null && !string.IsNullOrWhiteSpace(cloud.FolderName))
            {
                if (!string.IsNullOrWhiteSpace(cloud.ActiveSchedule))
                {
                    string acSchPath = cloud.ActiveSchedule;
                    // An active schedule that already holds a path separator is sent as is; a bare
                    // name such as "Week3" under folder "SiteA" becomes "SiteA/Week3".
                    if (acSchPath.Contains("/") || acSchPath.Contains("\\"))
                        sessionScheduleIdToSend = acSchPath;
                    else
                        sessionScheduleIdToSend = cloud.FolderName + "/" + acSchPath;
                }
                else
                {
                    sessionScheduleIdToSend = cloud.FolderName;
                }
            }
            else
            {
                EvtarelLuxuryDialog.Show("No cloud project selected.", "Revision Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                _isMerging = true;
                UpdateButtonStates();
                btnCancel.Enabled = false;
                prgLoading.Visible = true;
                lblStatusMessage.ForeColor = Color.FromArgb(185, 28, 28);
                lblStatusMessage.Text = $"Sending revision request for {selectedRejectRows.Count} submission(s)...";

                bool anyRejectFailed = false;
                // Submissions without a status date fall into a group keyed by today's date in
                // yyyy-MM-dd form.
                var rejectGroups = selectedRejectRows.GroupBy(r => string.IsNullOrWhiteSpace(r.Submission.StatusDate) ? DateTime.Today.ToString("yyyy-MM-dd") : r.Submission.StatusDate.Trim());

                foreach (var group in rejectGroups)
                {
                    // Duplicate ids within a group are sent only once.
                    var distinctIds = group.Select(r => r.Submission.Id).Distinct().ToList();
                    bool ok = await CloudSyncApiClient.RejectFieldProgressAsync(
                        sessionScheduleIdToSend,
                        group.Key,
                        distinctIds,
                        revisionReason,
                        null,
                        null);

                    // A failed group does not stop the remaining groups; the failure is only
                    // reported after all groups are sent.
                    if (!ok)
                        anyRejectFailed = true;
                }

                prgLoading.Visible = false;
                if (!anyRejectFailed)
                {
                    EvtarelCornerToast.ShowSuccess("Revision Requested", $"Requested revision for {selectedRejectRows.Count} submission(s). Live cards updated.", this, 3400);
                }
                else
                {
                    EvtarelLuxuryDialog.Show("One or more selected items could not be rejected (ensure your role is PM / Admin).", "Partial Revision Result", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Cleared before the reload so the dialog is no longer marked busy while the list
                // refreshes.
                _isMerging = false;
                await LoadFieldProgressAsync();

                Globals.ThisAddIn?.TaskPaneForm?.TaskPaneControl?.RefreshDashboard(_project, forceSync: true);
                Globals.ThisAddIn?.RefreshPendingFieldProgressBadge(_project, null);
            }
            catch (Exception ex)
            {
                prgLoading.Visible = false;
                EvtarelLuxuryDialog.Show("Error sending revision request:\n\n" + ex.Message, "Revision Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after both success and failure; the IsDisposed check skips control updates
                // if the form was closed during an await.
                _isMerging = false;
                if (!IsDisposed)
                {
                    UpdateButtonStates();
                    btnCancel.Enabled = true;
                }
            }
        }
    }
}
