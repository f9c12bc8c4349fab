/*
 * The add-in object the host creates (VSTO shape: Globals.ThisAddIn). It holds the host
 * Application, the task pane in its host form, the ribbon and the realtime sync service, keeps a
 * per-file snapshot cache over ProjectDataService, and offers the openers and refreshes that the
 * pane, the dialogs and the services call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using EVTAREL.Scheduler.Utilities;
using MSProject = Microsoft.Office.Interop.MSProject;

namespace EVTAREL.Scheduler
{
    public sealed partial class ThisAddIn
    {
        private readonly object _snapshotLock = new object();
        private readonly Dictionary<string, ProjectSnapshot> _snapshotCache = new Dictionary<string, ProjectSnapshot>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The host application (handed in by the host before startup).</summary>
        public MSProject.Application Application { get; set; }

        public WebSocketSyncService WebSocketSync { get; private set; }

        /// <summary>The form that hosts the task pane control.</summary>
        public TaskPaneForm TaskPaneForm { get; private set; }

        /// <summary>The small project/workspace switcher window, when it is open.</summary>
        public PillSwitcherForm PillSwitcherForm { get; private set; }

        public EVTARELSchedulerRibbon Ribbon { get; private set; }

        public bool IsTaskPaneVisible => TaskPaneForm != null && !TaskPaneForm.IsDisposed && TaskPaneForm.Visible;

        /// <summary>
        /// Re-reads the licence after a sign-in or sign-out made in this process, refreshes the
        /// pane's account badge and cloud card, and when asked tells Discuss of the change.
        /// </summary>
        public void RefreshAfterLocalAuthChange(bool notifyPeers = false)
        {
            bool signedIn = false;
            try
            {
                var info = LicenseService.Instance.ValidateLicense(forceRecheck: true);
                signedIn = info != null && info.IsSignedIn;
            }
            catch { }

            var pane = TaskPaneForm?.TaskPaneControl;
            if (pane != null && !pane.IsDisposed)
            {
                RunOnPane(pane, () =>
                {
                    pane.UpdateUserAvatarBadge();
                    pane.UpdateCloudSyncCard(SafeActiveProject());
                });
            }

            if (notifyPeers)
            {
                SuiteAuthCoordinator.NotifyDiscussAuthChangedAsync(signedIn).SafeFireAndForget("NotifyDiscussAuthChanged");
            }
        }

        /// <summary>Refreshes the pane's cloud card, which carries the pending field-progress count.</summary>
        public void RefreshPendingFieldProgressBadge(MSProject.Project project, CloudProjectSyncStatusDto status)
        {
            if (status != null)
            {
                ApplyPendingFieldProgressStatus(status);
                return;
            }
            var pane = TaskPaneForm?.TaskPaneControl;
            if (pane == null || pane.IsDisposed) return;
            RunOnPane(pane, () => pane.UpdateCloudSyncCard(project ?? SafeActiveProject()));
        }

        /// <summary>Shows how many field reports wait for review on the ribbon's Pull button.</summary>
        public void ApplyPendingFieldProgressStatus(CloudProjectSyncStatusDto status)
        {
            Ribbon?.SetPendingFieldProgressCount(status == null ? 0 : status.PendingSubmissionsCount);
        }

        public void ShowPullFieldProgressDialog(MSProject.Project project, string preselectTaskId)
        {
            using (var dialog = new PullFieldProgressDialog(project ?? SafeActiveProject(), preselectTaskId))
            {
                WinFormsDpiHelper.ShowDialogOwned(dialog, WindowWrapper.GetProjectWindow());
            }
        }

        public void ShowPublishCloudDialog(MSProject.Project project)
        {
            using (var dialog = new PublishCloudDialog(project ?? SafeActiveProject()))
            {
                if (WinFormsDpiHelper.ShowDialogOwned(dialog, WindowWrapper.GetProjectWindow()) != DialogResult.OK) return;
            }
            // The publish stamped the folder and revision: the card forgets the folder it kept for the file
            // (as on a change of file) and resolves it again.
            var pane = TaskPaneForm?.TaskPaneControl;
            if (pane == null || pane.IsDisposed) return;
            pane.UpdateCloudSyncCard(null);
            pane.UpdateCloudSyncCard(project ?? SafeActiveProject());
        }

        /// <summary>Shows the task pane (creating it when needed) and refreshes its dashboard.</summary>
        public void ShowTaskPaneAndRefresh(MSProject.Project project)
        {
            EnsureTaskPane();
            if (!TaskPaneForm.Visible) TaskPaneForm.Show();
            TaskPaneForm.Activate();
            TaskPaneForm.TaskPaneControl.RefreshDashboard(project ?? SafeActiveProject(), true);
        }

        /// <summary>
        /// True when the snapshot still describes the project: the project is saved, and its file
        /// is the one the snapshot was taken from with the same last write time.
        /// </summary>
        public bool IsSnapshotFresh(MSProject.Project project, ProjectSnapshot snapshot)
        {
            if (project == null || snapshot == null || string.IsNullOrEmpty(snapshot.SavedProjectPath)) return false;
            try
            {
                if (!project.Saved) return false;
                string path = project.FullName;
                if (!string.Equals(path, snapshot.SavedProjectPath, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return false;
                return File.GetLastWriteTimeUtc(path) == snapshot.SavedProjectWriteTimeUtc;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The project's snapshot: the cached one while it is still fresh (unless a refresh is
        /// forced), otherwise a new extraction that replaces the cache entry.
        /// </summary>
        public async Task<ProjectSnapshot> GetProjectSnapshotAsync(MSProject.Project project, bool forceRefresh, IProgress<ExtractionProgress> progress)
        {
            if (project == null) return null;
            string key = SafeProjectKey(project);
            if (!forceRefresh)
            {
                ProjectSnapshot cached;
                lock (_snapshotLock) _snapshotCache.TryGetValue(key, out cached);
                if (cached != null && IsSnapshotFresh(project, cached)) return cached;
            }

            var snapshot = await new ProjectDataService().ExtractSnapshotAsync(project, progress).ConfigureAwait(true);
            if (snapshot != null)
            {
                lock (_snapshotLock) _snapshotCache[key] = snapshot;
            }
            return snapshot;
        }

        private void EnsureTaskPane()
        {
            if (TaskPaneForm == null || TaskPaneForm.IsDisposed)
            {
                TaskPaneForm = new TaskPaneForm(new EVTARELTaskPaneControl());
            }
        }

        private MSProject.Project SafeActiveProject()
        {
            try { return Application?.ActiveProject; } catch { return null; }
        }

        private static string SafeProjectKey(MSProject.Project project)
        {
            try
            {
                string fullName = project.FullName;
                return string.IsNullOrEmpty(fullName) ? project.Name ?? string.Empty : fullName;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void RunOnPane(Control pane, Action action)
        {
            try
            {
                if (pane.IsHandleCreated && pane.InvokeRequired) pane.BeginInvoke(action);
                else action();
            }
            catch { }
        }
    }
}
