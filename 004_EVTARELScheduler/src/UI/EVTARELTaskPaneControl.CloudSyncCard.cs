/*
 * Drives a docked task pane in a Microsoft Project add-in: two buttons apply a progress view or a
 * quality-audit view to the active project, and a cloud card shows how the open schedule relates
 * to its cloud workspace. UpdateCloudSyncCard starts an async refresh that finds the file,
 * resolves its workspace folder, asks the server for sync status and then hands the result to
 * RenderCloudSyncStatus, which picks one badge state. The workspace pill button builds a menu of
 * cloud projects, and choosing one goes through SelectProjectFolder, which saves the mapping and
 * refreshes the card. _cloudCardGeneration and _currentSelectedProjectFolder are shared by these
 * paths, so a newer refresh makes older ones drop their results.
 */
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        #region Progress / Quality Gantt View Buttons

        /// <summary>
        /// Applies the progress view to the active project; the quality handler below follows the
        /// same steps with a different service call and messages.
        /// </summary>
        private void BtnApplyProgressView_Click(object sender, EventArgs e)
        {
            // A failed license check returns before the try, so the cursor and buttons are never
            // touched on that path.
            if (!LicenseService.Instance.EnsureDesktopLicenseAllowed("EVTAREL Progress Gantt View", this))
            {
                return;
            }
            // The cursor is saved before any change so the finally block can put back whatever was
            // showing, not just the default arrow.
            var currentCursor = Cursor.Current;
            try
            {
                var app = Globals.ThisAddIn?.Application;
                // This early return is inside the try, so the finally still runs; it re-enables
                // buttons that were never disabled, which has no effect.
                if (app?.ActiveProject == null)
                {
                    // The toast is owned by the Project window when one is found, otherwise by
                    // this pane.
                    EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "No active Microsoft Project file is open.", WindowWrapper.GetProjectWindow() ?? this);
                    return;
                }

                // Both view buttons are disabled, not just this one, so the two views cannot be
                // applied at the same time while the service is working.
                if (btnApplyProgressView != null) btnApplyProgressView.Enabled = false;
                if (btnApplyQualityView != null) btnApplyQualityView.Enabled = false;
                Cursor.Current = Cursors.WaitCursor;

                var viewService = new EVTAREL.Scheduler.Services.CustomViewService();
                // A false result means the service could not apply the view and gets a warning
                // dialog; a thrown exception goes to the error dialog with its message instead.
                var ok = viewService.ApplyProgressView(app);

                if (ok)
                {
                    EvtarelCornerToast.ShowSuccess("Progress View Applied",
                        "Applied 'EVTAREL Progress Gantt' view with all 7 EVTAREL formula columns.", WindowWrapper.GetProjectWindow() ?? this);
                }
                else
                {
                    EvtarelLuxuryDialog.Show("Could not apply EVTAREL Progress view.", "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show(
                    "Error applying view:\n\n" + ex.Message,
                    "EVTAREL Scheduler",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = currentCursor;
                // IsDisposed is checked because the pane can be torn down while the view is being
                // applied, and setting Enabled on a disposed control would throw inside finally.
                if (btnApplyProgressView != null && !btnApplyProgressView.IsDisposed) btnApplyProgressView.Enabled = true;
                if (btnApplyQualityView != null && !btnApplyQualityView.IsDisposed) btnApplyQualityView.Enabled = true;
            }
        }

        /// <summary>
        /// Same flow as the progress handler, calling ApplyQualityAuditView and reporting with its
        /// own titles.
        /// </summary>
        private void BtnApplyQualityView_Click(object sender, EventArgs e)
        {
            if (!LicenseService.Instance.EnsureDesktopLicenseAllowed("EVTAREL Quality Gantt View", this))
            {
                return;
            }
            var currentCursor = Cursor.Current;
            try
            {
                var app = Globals.ThisAddIn?.Application;
                if (app?.ActiveProject == null)
                {
                    EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "No active Microsoft Project file is open.", WindowWrapper.GetProjectWindow() ?? this);
                    return;
                }

                if (btnApplyProgressView != null) btnApplyProgressView.Enabled = false;
                if (btnApplyQualityView != null) btnApplyQualityView.Enabled = false;
                Cursor.Current = Cursors.WaitCursor;

                var viewService = new EVTAREL.Scheduler.Services.CustomViewService();
                var ok = viewService.ApplyQualityAuditView(app);

                if (ok)
                {
                    EvtarelCornerToast.ShowSuccess("Quality View Applied",
                        "Applied 'EVTAREL Quality Gantt' view with Float and Logic audit columns.", WindowWrapper.GetProjectWindow() ?? this);
                }
                else
                {
                    EvtarelLuxuryDialog.Show("Could not apply EVTAREL Quality view.", "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show(
                    "Error applying view:\n\n" + ex.Message,
                    "EVTAREL Scheduler",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = currentCursor;
                if (btnApplyProgressView != null && !btnApplyProgressView.IsDisposed) btnApplyProgressView.Enabled = true;
                if (btnApplyQualityView != null && !btnApplyQualityView.IsDisposed) btnApplyQualityView.Enabled = true;
            }
        }

        #endregion

        #region Cloud Sync Status Card

        /// <summary>
        /// Public entry point that starts the async refresh without awaiting it; the task is passed
        /// to SafeFireAndForget with a label, so callers return at once.
        /// </summary>
        public void UpdateCloudSyncCard(Microsoft.Office.Interop.MSProject.Project project)
        {
            UpdateCloudSyncCardAsync(project).SafeFireAndForget("UpdateCloudSyncCard");
        }

        /// <summary>
        /// Each call takes a new generation number; after every await and inside every posted
        /// delegate the number is compared to _cloudCardGeneration, so only the latest refresh
        /// changes the card. For example, if a refresh with generation 4 is waiting on the server
        /// when a file switch starts generation 5, the first refresh finds 4 != 5 and returns
        /// without drawing.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateCloudSyncCardAsync(Microsoft.Office.Interop.MSProject.Project project)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            // Off the UI thread, the refresh is posted back to the control; the posted call reads
            // the currently active project again rather than using the project argument.
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => UpdateCloudSyncCard(Globals.ThisAddIn?.Application?.ActiveProject)));
                return;
            }
            // Runs on the UI thread before the first await in this method.
            WinFormsDpiHelper.EnsureWinFormsSynchronizationContext(this);
            // The counter is only incremented here, on the UI thread, so generation values stay in
            // order.
            var generation = ++_cloudCardGeneration;
            if (project == null)
            {
                // With no project, the remembered file and folder are cleared and a null status is
                // drawn, which RenderCloudSyncStatus shows as the offline or signed-out state.
                _lastActiveProjectFile = null;
                _currentSelectedProjectFolder = null;
                UpdateProjectSelectorPill(null, null);
                RenderCloudSyncStatus(null);
                return;
            }

            try
            {
                string fullName = null;
                string name = null;
                // Each COM property read is wrapped on its own, so a failure reading FullName
                // still lets Name be read.
                try { fullName = project.FullName; } catch { }
                try { name = project.Name; } catch { }

                // FullName is preferred, and Name is the fallback when FullName is blank or could
                // not be read; the result is the key for change detection and folder resolution.
                var targetFile = !string.IsNullOrWhiteSpace(fullName) ? fullName : name;
                
                // If project file changed, clear folder selection and reset status to active re-scan
                if (!string.Equals(_lastActiveProjectFile, targetFile, StringComparison.OrdinalIgnoreCase))
                {
                    // The name comparison ignores case, so the same file reached with different
                    // casing is not treated as a new file. Clearing the folder here makes the code
                    // below resolve it again for the new file instead of reusing the previous
                    // file's workspace.
                    _lastActiveProjectFile = targetFile;
                    _currentSelectedProjectFolder = null;
                    btnProjectSelector.Text = "Workspace ▾";
                    lblCloudStatusBadge.Text = "● Checking Cloud Status...";
                    lblCloudRevisionInfo.Text = "Checking cloud project...";
                    pnlCloudStatusBadge.BackColor = Color.FromArgb(241, 245, 249);
                    lblCloudStatusBadge.ForeColor = Color.FromArgb(100, 116, 139);
                    btnCloudPullUpdates.Text = "📥 Pull Updates";
                    // Pull is disabled until a real status arrives, so it cannot act on the
                    // previous file's status.
                    btnCloudPullUpdates.Enabled = false;
                    pnlCloudStatusBadge.Invalidate();
                }

                // Before login, there is no cloud URL/token configured. Keep local mode silent.
                var authEarly = CloudSyncApiClient.GetEffectiveAuth();
                // With no auth, or a blank second item, the card shows the Individual workspace as
                // offline and the server is never called.
                if (authEarly == null || string.IsNullOrWhiteSpace(authEarly.Item2))
                {
                    // BeginInvoke needs a window handle, so a disposed or handle-less control just
                    // stops here.
                    if (IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }
                    BeginInvoke((Action)(() =>
                    {
                        if (generation != _cloudCardGeneration)
                        {
                            return;
                        }
                        UpdateProjectSelectorPill("Individual", "INDIVIDUAL");
                        RenderCloudSyncStatus(new CloudProjectSyncStatusDto { ProjectFolder = "Individual", SyncState = "offline" });
                    }));
                    return;
                }

                var folderName = _currentSelectedProjectFolder;
                if (string.IsNullOrWhiteSpace(folderName))
                {
                    // The saved folder is reused when present; otherwise it is resolved with
                    // promptIfUnknown false, so a background refresh never opens a dialog.
                    var resolved = await CloudSyncApiClient.ResolveProjectFolderAsync(targetFile, project, allowInteractivePrompt: false, allowHeuristicMatch: true);
                    folderName = resolved;
                }

                // Checked again because the pane may have been disposed, or a newer refresh
                // started, while the resolve was awaited.
                if (IsDisposed || Disposing || generation != _cloudCardGeneration)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(folderName))
                {
                    folderName = "Individual"; // silent fallback
                }

                // Persist selection in-memory
                _currentSelectedProjectFolder = folderName;

                // Query backend status
                DateTime? lastWriteUtc = null;
                string sha256 = null;
                
                // The timestamp and hash are only computed when FullName names a file on disk; an
                // unsaved project sends both as null. Each has its own try, so a failed hash still
                // sends the timestamp.
                if (!string.IsNullOrWhiteSpace(fullName) && File.Exists(fullName))
                {
                    try 
                    { 
                        lastWriteUtc = File.GetLastWriteTimeUtc(fullName); 
                    } catch { }
                    
                    try 
                    { 
                        sha256 = ProjectIdentityService.ComputeSha256(fullName); 
                    } catch { }
                }

                // Only the file name goes to the server; for a targetFile of "D:\Plans\Tower.mpp"
                // this sends "Tower.mpp".
                var fileName = Path.GetFileName(targetFile);
                var status = await CloudSyncApiClient.GetProjectSyncStatusAsync(folderName, fileName, lastWriteUtc, sha256);

                // IsHandleCreated is checked here because the BeginInvoke below would throw
                // without a handle.
                if (IsDisposed || !IsHandleCreated || generation != _cloudCardGeneration)
                {
                    return;
                }

                BeginInvoke((Action)(() =>
                {
                    // The generation is checked again inside the posted delegate because another
                    // refresh can start between posting and running.
                    if (generation != _cloudCardGeneration)
                    {
                        return;
                    }
                    // The pill shows the server's project code when there is one, otherwise the
                    // folder name.
                    UpdateProjectSelectorPill(folderName, status?.ProjectCode ?? folderName);
                    RenderCloudSyncStatus(status);
                }));
            }
            catch (Exception)
            {
                // Any failure in the refresh draws the null state, but only if this refresh is
                // still the current one.
                if (!IsDisposed && !Disposing && generation == _cloudCardGeneration)
                {
                    RenderCloudSyncStatus(null);
                }
            }
        }

        /// <summary>
        /// Picks exactly one card state in a fixed order: null or offline first, then the
        /// Individual workspace, then pending field updates, then a newer cloud revision, then in
        /// sync, then not published. So a status that both has pending updates and is synced shows
        /// the pending badge.
        /// </summary>
        private void RenderCloudSyncStatus(CloudProjectSyncStatusDto status)
        {
            try
            {
                // Pending field progress is passed to the add-in for every status, including null,
                // before the card is drawn; any exception is swallowed so the card still updates.
                Globals.ThisAddIn?.ApplyPendingFieldProgressStatus(status);
            }
            catch
            {
            }

            if (status == null || status.IsOffline)
            {
                // The cached license is used when present; otherwise it is validated without
                // forcing a refresh.
                var li = LicenseService.Instance.CurrentLicense
                         ?? LicenseService.Instance.ValidateLicense(forceRecheck: false);

                var isNoSeat = li != null && li.State == LicenseState.SignedInNoDesktopSeat;
                var isSignedOut = li == null || !li.IsSignedIn || !li.IsValid;

                // No-seat is tested first, so a no-seat license shows the upgrade message even if
                // isSignedOut is also true for it.
                if (isNoSeat)
                {
                    lblCloudStatusBadge.Text = "🔒 No Desktop Seat — Upgrade or Redeem";
                    lblCloudRevisionInfo.Text = "Signed in for Discuss • Scheduler sync locked";
                }
                else if (isSignedOut)
                {
                    lblCloudStatusBadge.Text = "○  Not Signed In — Dormant Local Mode";
                    lblCloudRevisionInfo.Text = "Native MS Project active • Sign in to sync";
                }
                else
                {
                    lblCloudStatusBadge.Text = "○  Offline / Server Unreachable";
                    lblCloudRevisionInfo.Text = "Working in local mode";
                }
                pnlCloudStatusBadge.BackColor = Color.FromArgb(241, 245, 249);
                lblCloudStatusBadge.ForeColor = Color.FromArgb(100, 116, 139);
                pnlCloudStatusBadge.Invalidate();
                
                btnCloudPullUpdates.Text = "📥 Pull Updates";
                btnCloudPullUpdates.Enabled = false;
                btnCloudPullUpdates.NormalBackColor = Color.FromArgb(248, 250, 252);
                btnCloudPullUpdates.NormalForeColor = Color.FromArgb(148, 163, 184);
                btnCloudPullUpdates.BorderColor = Color.FromArgb(226, 232, 240);
                return;
            }

            // The Individual folder is matched ignoring case and returns early, so pending counts
            // and newer-revision states are never shown for it.
            if (string.Equals(status.ProjectFolder, "Individual", StringComparison.OrdinalIgnoreCase))
            {
                // A null ActiveRevCode shows as "Active", for example "👤 Individual In Sync
                // (Active)".
                lblCloudStatusBadge.Text = status.IsSynced ? $"👤 Individual In Sync ({status.ActiveRevCode ?? "Active"})" : "👤 Individual Workspace (Non-Project)";
                pnlCloudStatusBadge.BackColor = Color.FromArgb(224, 242, 254);
                lblCloudStatusBadge.ForeColor = Color.FromArgb(2, 132, 199);
                pnlCloudStatusBadge.Invalidate();

                lblCloudRevisionInfo.Text = status.IsSynced ? $"Published in Individual scope ({status.ActiveRevCode ?? "Active"})" : "Personal & test schedule workspace";
                btnCloudPullUpdates.Text = "📥 Pull Updates (0)";
                btnCloudPullUpdates.Enabled = false;
                btnCloudPullUpdates.NormalBackColor = Color.FromArgb(248, 250, 252);
                btnCloudPullUpdates.HoverBackColor = Color.FromArgb(248, 250, 252);
                btnCloudPullUpdates.NormalForeColor = Color.FromArgb(148, 163, 184);
                btnCloudPullUpdates.BorderColor = Color.FromArgb(226, 232, 240);
                // In this method the publish button is only set here; the other branches leave it
                // as they found it.
                btnCloudPublish.Enabled = true;
                btnCloudPublish.Text = "☁ Publish Cloud";
                return;
            }

            if (status.HasPendingUpdates)
            {
                // Only this branch enables Pull, and both the badge and the button show the same
                // PendingSubmissionsCount, for example 3 gives "📥 Pull Updates (3)".
                lblCloudStatusBadge.Text = $"● {status.PendingSubmissionsCount} Field Update(s) Pending Review";
                pnlCloudStatusBadge.BackColor = Color.FromArgb(254, 243, 199);
                lblCloudStatusBadge.ForeColor = Color.FromArgb(180, 83, 9);
                pnlCloudStatusBadge.Invalidate();

                // A null revision code shows as "REV 0" and a null project name falls back to the
                // folder name.
                lblCloudRevisionInfo.Text = $"Active Cloud: {status.ActiveRevCode ?? "REV 0"} ({status.ProjectName ?? status.ProjectFolder})";
                btnCloudPullUpdates.Text = $"📥 Pull Updates ({status.PendingSubmissionsCount})";
                btnCloudPullUpdates.Enabled = true;
                btnCloudPullUpdates.NormalBackColor = Color.FromArgb(254, 243, 199);
                btnCloudPullUpdates.HoverBackColor = Color.FromArgb(253, 230, 138);
                btnCloudPullUpdates.NormalForeColor = Color.FromArgb(180, 83, 9);
                btnCloudPullUpdates.BorderColor = Color.FromArgb(245, 158, 11);
            }
            else if (status.IsNewerOnCloud)
            {
                lblCloudStatusBadge.Text = $"● Newer Revision on Cloud ({status.ActiveRevCode ?? "REV"})";
                pnlCloudStatusBadge.BackColor = Color.FromArgb(224, 242, 254);
                lblCloudStatusBadge.ForeColor = Color.FromArgb(3, 105, 161);
                pnlCloudStatusBadge.Invalidate();

                // A null ActiveSchedule shows as "schedule.mpp".
                lblCloudRevisionInfo.Text = $"Cloud has newer file: {status.ActiveSchedule ?? "schedule.mpp"}";
                btnCloudPullUpdates.Text = "📥 Pull Updates (0)";
                btnCloudPullUpdates.Enabled = false;
                btnCloudPullUpdates.NormalBackColor = Color.FromArgb(248, 250, 252);
                btnCloudPullUpdates.NormalForeColor = Color.FromArgb(148, 163, 184);
                btnCloudPullUpdates.BorderColor = Color.FromArgb(226, 232, 240);
            }
            else if (status.IsSynced)
            {
                lblCloudStatusBadge.Text = $"● Master Schedule In Sync ({status.ActiveRevCode ?? "Active"})";
                pnlCloudStatusBadge.BackColor = Color.FromArgb(236, 253, 245);
                lblCloudStatusBadge.ForeColor = Color.FromArgb(6, 95, 70);
                pnlCloudStatusBadge.Invalidate();

                // With no LastPublishedBy, the text "Published to cloud " is trimmed to "Published
                // to cloud"; with a name, "by" and the name are appended.
                var relTime = !string.IsNullOrEmpty(status.LastPublishedBy) ? $"by {status.LastPublishedBy}" : "";
                lblCloudRevisionInfo.Text = $"Published to cloud {relTime}".Trim();
                btnCloudPullUpdates.Text = "📥 Pull Updates (0)";
                btnCloudPullUpdates.Enabled = false;
                btnCloudPullUpdates.NormalBackColor = Color.FromArgb(248, 250, 252);
                btnCloudPullUpdates.NormalForeColor = Color.FromArgb(148, 163, 184);
                btnCloudPullUpdates.BorderColor = Color.FromArgb(226, 232, 240);
            }
            else
            {
                lblCloudStatusBadge.Text = "○ Local File (Not Published)";
                pnlCloudStatusBadge.BackColor = Color.FromArgb(241, 245, 249);
                lblCloudStatusBadge.ForeColor = Color.FromArgb(100, 116, 139);
                pnlCloudStatusBadge.Invalidate();

                lblCloudRevisionInfo.Text = "Ready to publish to Planning Cloud";
                btnCloudPullUpdates.Text = "📥 Pull Updates";
                btnCloudPullUpdates.Enabled = false;
                btnCloudPullUpdates.NormalBackColor = Color.FromArgb(248, 250, 252);
                btnCloudPullUpdates.NormalForeColor = Color.FromArgb(148, 163, 184);
                btnCloudPullUpdates.BorderColor = Color.FromArgb(226, 232, 240);
            }
        }

        /// <summary>
        /// A blank folder or "Individual", matched ignoring case, gets the Individual style; any
        /// other folder shows its code in upper case.
        /// </summary>
        private void UpdateProjectSelectorPill(string folderName, string projectCode)
        {
            if (btnProjectSelector == null || btnProjectSelector.IsDisposed) return;

            if (string.IsNullOrWhiteSpace(folderName) || string.Equals(folderName, "Individual", StringComparison.OrdinalIgnoreCase))
            {
                btnProjectSelector.Text = "👤 Individual ▾";
                btnProjectSelector.NormalBackColor = Color.FromArgb(224, 242, 254); // blue-tinted
                btnProjectSelector.HoverBackColor = Color.FromArgb(186, 230, 253);
                btnProjectSelector.NormalForeColor = Color.FromArgb(2, 132, 199);
                btnProjectSelector.BorderColor = Color.FromArgb(147, 197, 253);
            }
            else
            {
                // The project code is preferred over the folder: code null with folder "site-a"
                // gives "📁 SITE-A ▾", while code "tw1" gives "📁 TW1 ▾".
                var displayCode = !string.IsNullOrWhiteSpace(projectCode) ? projectCode.ToUpperInvariant() : folderName.ToUpperInvariant();
                btnProjectSelector.Text = $"📁 {displayCode} ▾";
                btnProjectSelector.NormalBackColor = Color.FromArgb(239, 246, 255);
                btnProjectSelector.HoverBackColor = Color.FromArgb(219, 234, 254);
                btnProjectSelector.NormalForeColor = Color.FromArgb(29, 78, 216);
                btnProjectSelector.BorderColor = Color.FromArgb(191, 219, 254);
            }
            btnProjectSelector.Invalidate();
        }

        /// <summary>
        /// Async void because it is an event handler; everything after the license check sits
        /// inside a try, so no exception leaves the handler.
        /// </summary>
        private async void BtnProjectSelector_Click(object sender, EventArgs e)
        {
            if (!LicenseService.Instance.EnsureProFeatureAllowed("Cloud Project Workspace Switcher", this))
            {
                return;
            }
            try
            {
                var menu = new ContextMenuStrip();
                menu.ShowImageMargin = false;
                menu.Font = new Font("Segoe UI", 9f);
                var menuFonts = new System.Collections.Generic.List<Font> { menu.Font };

                var app = Globals.ThisAddIn?.Application;
                var proj = app?.ActiveProject;
                string fullName = null;
                string name = null;
                try { fullName = proj?.FullName; } catch { }
                try { name = proj?.Name; } catch { }
                var targetFile = !string.IsNullOrWhiteSpace(fullName) ? fullName : name;

                // Defensive awaits: if fetching project config fails, still guarantee the fallback Individual option is added
                string currentFolder = _currentSelectedProjectFolder;
                if (string.IsNullOrWhiteSpace(currentFolder))
                {
                    // The current folder is resolved the same way the refresh does it, without a
                    // prompt, and falls back to Individual so exactly one menu item can be
                    // checked.
                    currentFolder = await CloudSyncApiClient.ResolveProjectFolderAsync(targetFile, proj, allowInteractivePrompt: false, allowHeuristicMatch: true);
                }
                if (string.IsNullOrWhiteSpace(currentFolder)) currentFolder = "Individual";

                System.Collections.Generic.List<CloudProjectDto> projects = null;
                try
                {
                    // If loading projects fails, projects stays null and the enterprise section is
                    // left out; the Individual entry is still added below.
                    projects = await CloudSyncApiClient.GetProjectsAsync(null, null, false, true, true);
                }
                catch
                {
                    // silently swallow service connectivity errors
                }

                if (projects != null && projects.Count > 0)
                {
                    var headerProj = new ToolStripMenuItem("🏢 ENTERPRISE PROJECTS") { Enabled = false };
                    headerProj.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                    menuFonts.Add(headerProj.Font);
                    headerProj.ForeColor = Color.FromArgb(100, 116, 139);
                    menu.Items.Add(headerProj);

                    // Each item checks itself when its folder matches the current one, ignoring
                    // case; the click handler captures the project so each item selects its own
                    // folder, code, id and name.
                    foreach (var p in projects)
                    {
                        // The label uses ProjectCode and falls back to FolderName when the code is
                        // null.
                        var label = p.ProjectCode ?? p.FolderName;
                        var pItem = new ToolStripMenuItem($"📁 {p.ProjectName} ({label})");
                        pItem.Checked = string.Equals(p.FolderName, currentFolder, StringComparison.OrdinalIgnoreCase);
                        var targetProj = p;
                        pItem.Click += (s, args) => SelectProjectFolder(targetProj.FolderName, targetProj.ProjectCode, targetProj.ProjectId, targetProj.ProjectName);
                        menu.Items.Add(pItem);
                    }

                    // The separator is only added after a non-empty project list, so the menu
                    // never opens with a separator at the top.
                    menu.Items.Add(new ToolStripSeparator());
                }

                // Always append Individual
                var headerInd = new ToolStripMenuItem("👤 NON-PROJECT SCOPE") { Enabled = false };
                headerInd.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                menuFonts.Add(headerInd.Font);
                headerInd.ForeColor = Color.FromArgb(100, 116, 139);
                menu.Items.Add(headerInd);

                var individualItem = new ToolStripMenuItem("👤 Individual (Personal & Test Workspace)");
                // Individual is checked only when no enterprise folder is current, because
                // currentFolder holds a single value.
                individualItem.Checked = string.Equals("Individual", currentFolder, StringComparison.OrdinalIgnoreCase);
                individualItem.Click += (s, args) => SelectProjectFolder("Individual", "INDIVIDUAL", null, "Individual (Non-Project Scope)");
                menu.Items.Add(individualItem);

                // Show cleanly beneath the button
                menu.Closed += (s, args) => BeginInvoke((Action)(() =>
                {
                    menu.Dispose();
                    foreach (var f in menuFonts) f.Dispose();
                }));
                menu.Show(btnProjectSelector, new Point(0, btnProjectSelector.Height + 2));
            }
            catch (Exception)
            {
                // silently swallow UI errors to prevent disabling click events altogether
            }
        }

        private void SelectProjectFolder(string folderName, string projectCode, int? projectId, string projectName)
        {
            try
            {
                // The folder is stored before the refresh below; because the active file has not
                // changed, the refresh keeps it and queries this folder instead of resolving one.
                _currentSelectedProjectFolder = folderName;
                var app = Globals.ThisAddIn?.Application;
                var proj = app?.ActiveProject;
                string fullName = null;
                string name = null;
                try { fullName = proj?.FullName; } catch { }
                try { name = proj?.Name; } catch { }
                var targetFile = !string.IsNullOrWhiteSpace(fullName) ? fullName : name;

                // Save user override and stamp project metadata
                if (!string.IsNullOrWhiteSpace(targetFile))
                {
                    // The mapping is saved with the source tag "user_selector" only when a file
                    // name or path is known; the metadata stamp below needs only a project.
                    ProjectIdentityService.SaveMapping(targetFile, folderName, projectId, projectCode, null, null, "user_selector");
                }
                if (proj != null)
                {
                    ProjectIdentityService.StampProjectMetadata(proj, folderName, projectId, projectCode, null);
                }

                // Update the UI button text immediately WITHOUT impacting dimensions
                UpdateProjectSelectorPill(folderName, projectCode);

                // Re-evaluate sync statuses on selection change
                UpdateCloudSyncCard(proj);
            }
            catch (Exception)
            {
                // swallow binding or threading errors silently
            }
        }

        #endregion
        #region EVTAREL Discuss Project Drawings Card

        /// <summary>
        /// Starts the drawings card refresh without awaiting it, in the same way as
        /// UpdateCloudSyncCard.
        /// </summary>
        public void UpdateDrawingsCard(string projectFile, string taskWbs)
        {
            UpdateDrawingsCardAsync(projectFile, taskWbs).SafeFireAndForget("UpdateDrawingsCard");
        }

        #endregion
    }
}
