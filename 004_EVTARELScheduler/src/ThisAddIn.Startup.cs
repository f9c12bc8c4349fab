/*
 * The add-in's start and end (VSTO's ThisAddIn_Startup/Shutdown). The host creates ThisAddIn with
 * its factory and application and calls OnStartup: settings, licence check, error telemetry, the
 * ribbon, the task pane, the realtime sync service, the focus IPC server that answers Discuss, the
 * auth watcher, the update service and the Project events that drive the save checks and refreshes.
 * Services whose strings are hidden fail to start; that is caught and the rest still starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using EVTAREL.Scheduler.Utilities;
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;

namespace EVTAREL.Scheduler
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Set by the focus IPC step of startup and disposed at shutdown. It stays null when the
        /// server's constructor throws, which is why the shutdown call uses ?.
        /// </summary>
        private SchedulerFocusIpcServer _ipcServer;
        /// <summary>
        /// Holds the disposable returned by SuiteAuthCoordinator.CreateAuthWatcher; disposing it at
        /// shutdown releases whatever the watcher holds.
        /// </summary>
        private IDisposable _authWatcher;
        /// <summary>
        /// The key of the realtime channel last joined. ConnectRealtime compares against it,
        /// ignoring case, so repeated window activations on the same folder do not reconnect.
        /// Nothing clears it.
        /// </summary>
        private string _connectedFileKey;

        /// <summary>What the VSTO runtime does before startup: hands in the factory and the host application.</summary>
        public ThisAddIn(Microsoft.Office.Tools.Factory factory, Microsoft.Office.Interop.MSProject.Application application)
        {
            // Globals is filled before anything else, and startup later reads Globals.Factory to
            // build the ribbon.
            Globals.Factory = factory;
            Globals.ThisAddIn = this;
            Application = application;
        }

        /// <summary>
        /// The host calls this after the constructor, so Application is already set when startup
        /// subscribes to its events.
        /// </summary>
        public void OnStartup() => ThisAddIn_Startup(this, EventArgs.Empty);

        public void OnShutdown() => ThisAddIn_Shutdown(this, EventArgs.Empty);

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // A missing settings object becomes default AppSettings; a null Automation section is
            // later read as "show the pane".
            var settings = SettingsService.Instance.Current ?? new AppSettings();
            // Each Try step is isolated: if it throws, the message goes to debug output and
            // startup moves on, so a failed licence check does not stop the services after it.
            Try("licence", () => LicenseService.Instance.ValidateLicense());
            Try("telemetry", () =>
            {
                SchedulerSentinelService.Instance.AttachHostHooks();
                // The two auth values are handed in as delegates, so each read calls
                // GetEffectiveAuth at that moment and sees a sign-in made after startup.
                SchedulerSentinelService.Instance.ConfigureSession(
                    () => CloudSyncApiClient.GetEffectiveAuth().Item1,
                    () => CloudSyncApiClient.GetEffectiveAuth().Item2,
                    appVersion: LicenseConstants.CurrentVersion,
                    buildId: LicenseConstants.CurrentBuildId);
                // The flush is not awaited, so startup does not wait on the network.
                SchedulerSentinelService.Instance.FlushPendingReportsAsync().SafeFireAndForget("FlushPendingReports");
            });
            Try("notifications", () => WindowsNotificationService.Instance?.Initialize());
            // If the constructor throws, WebSocketSync stays null and ConnectRealtime returns at
            // its null check.
            Try("realtime sync", () => WebSocketSync = new WebSocketSyncService());

            // The ribbon and task pane are not wrapped in Try, so an exception here ends startup
            // before the event subscriptions below.
            Ribbon = new EVTARELSchedulerRibbon(Globals.Factory.GetRibbonFactory());
            EnsureTaskPane();
            // The pane control is read once here and handed to the IPC server and the auth
            // watcher.
            var pane = TaskPaneForm.TaskPaneControl;
            // The lambda reads TaskPaneForm on each call, so the switcher sees a form that
            // EnsureTaskPane recreated later.
            PillSwitcherForm = new PillSwitcherForm(() => TaskPaneForm);

            Try("focus IPC", () =>
            {
                // The auth callback ignores the signedIn flag and uses notifyPeers' default of
                // false, so a change reported from Discuss does not trigger a notice back to
                // Discuss.
                _ipcServer = new SchedulerFocusIpcServer(pane, FocusTask, signedIn => RefreshAfterLocalAuthChange(), PingTask, ApplyVerifiedProgress, OpenPullProgress);
                _ipcServer.Start();
            });
            Try("auth watcher", () => _authWatcher = SuiteAuthCoordinator.CreateAuthWatcher(pane, signedIn => RefreshAfterLocalAuthChange()));
            Try("auto-update", () => DesktopAutoUpdateService.Instance.Start());

            // The action reads TaskPaneForm at call time and asks for a refresh that is not
            // forced.
            AutomationEventService.Instance.RegisterCalculateRefreshAction(() => TaskPaneForm?.TaskPaneControl?.RefreshDashboard(SafeActiveProject(), false));
            // Each handler is removed with the same method group at shutdown.
            Application.ProjectBeforeSave += Application_ProjectBeforeSave;
            Application.ProjectCalculate += Application_ProjectCalculate;
            Application.ProjectBeforeTaskChange += Application_ProjectBeforeTaskChange;
            Application.WindowSelectionChange += Application_WindowSelectionChange;
            Application.WindowActivate += Application_WindowActivate;

            // Only an Automation section that explicitly turns auto-show off gets the pill
            // switcher instead of the pane.
            if (settings.Automation == null || settings.Automation.AutoShowTaskPaneOnStartup)
                ShowTaskPaneAndRefresh(SafeActiveProject());
            else
                PillSwitcherForm.Show();
            // Joins the channel of the project already open at startup; later joins come from
            // WindowActivate.
            ConnectRealtime(SafeActiveProject());
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            if (Application != null)
            {
                Application.ProjectBeforeSave -= Application_ProjectBeforeSave;
                Application.ProjectCalculate -= Application_ProjectCalculate;
                Application.ProjectBeforeTaskChange -= Application_ProjectBeforeTaskChange;
                Application.WindowSelectionChange -= Application_WindowSelectionChange;
                Application.WindowActivate -= Application_WindowActivate;
            }
            // Each disposal is wrapped in its own Try, so one failure does not skip the rest; the
            // forms are disposed last, outside Try.
            Try("focus IPC", () => _ipcServer?.Dispose());
            // Disconnect runs before Dispose, both null-safe because the service may never have
            // been created.
            Try("realtime sync", () => { WebSocketSync?.Disconnect(); WebSocketSync?.Dispose(); });
            Try("auto-update", () => DesktopAutoUpdateService.Instance.Stop());
            Try("telemetry", () => SchedulerSentinelService.Instance.DetachHostHooks());
            Try("notifications", () => WindowsNotificationService.Instance?.Dispose());
            Try("auth watcher", () => _authWatcher?.Dispose());
            Try("automation", () => AutomationEventService.Instance.Dispose());
            PillSwitcherForm?.Dispose();
            TaskPaneForm?.Dispose();
        }

        private static void Try(string part, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Reports the inner exception's message when there is one, one level deep, so a
                // wrapping exception shows its cause.
                System.Diagnostics.Debug.WriteLine("[ThisAddIn] " + part + " did not start: " + (ex.InnerException ?? ex).Message);
            }
        }

        // ── Project events ─────────────────────────────────────────────────

        private void Application_ProjectBeforeSave(Project pj, bool SaveAsUi, ref bool Cancel)
        {
            // Cancel is passed by ref so the automation service can stop the save.
            AutomationEventService.Instance.HandleBeforeSave(Application, pj, SaveAsUi, ref Cancel);
        }

        private void Application_ProjectCalculate(Project pj)
        {
            AutomationEventService.Instance.HandleCalculate(pj);
        }

        private void Application_ProjectBeforeTaskChange(Task tsk, PjField Field, object NewVal, ref bool Cancel)
        {
            if (tsk == null) return;
            bool isSummaryOrHigh = false;
            string currentName = null;
            try
            {
                // A task counts as high when it is a summary or sits at outline level 1 or 2; a
                // non-summary at level 3 gives false. If a COM read fails, the flag stays false
                // and the name stays null.
                isSummaryOrHigh = (bool)tsk.Summary || Convert.ToInt32(tsk.OutlineLevel) <= 2;
                currentName = tsk.Name;
            }
            catch { }
            // The decision is made by ShouldRefreshForTaskFieldChange. It is given the current
            // Cancel value, the batch flag that ApplyVerifiedProgress sets while it edits, whether
            // the field is the task name, the old name and the new value as an invariant string.
            if (AutomationEventService.ShouldRefreshForTaskFieldChange(Cancel, AutomationEventService.Instance.IsInBatchMutation,
                    Field == PjField.pjTaskName, isSummaryOrHigh, currentName, Convert.ToString(NewVal, CultureInfo.InvariantCulture)))
            {
                AutomationEventService.Instance.HandleSummaryTaskNameChanged(tsk);
            }
        }

        /// <summary>The pane's task cards follow the selected task.</summary>
        private void Application_WindowSelectionChange(Window window, Selection sel, object selType)
        {
            var pane = TaskPaneForm?.TaskPaneControl;
            if (pane == null || pane.IsDisposed || sel == null) return;
            Task task = null;
            // Selection.Tasks is 1-based, so [1] is the first selected task; with several rows
            // selected, only that one drives the cards. A failed COM read leaves task null.
            try { task = sel.Tasks != null && sel.Tasks.Count > 0 ? sel.Tasks[1] : null; } catch { }
            if (task == null) return;
            // The window's own project is preferred over the application's active one; the key is
            // the full path, or the name when the path is blank.
            string file = SafeProjectKey(window?.ActiveProject ?? SafeActiveProject());
            string id = Convert.ToString(task.UniqueID, CultureInfo.InvariantCulture);
            string name = task.Name;
            string wbs = task.WBS;
            // All three cards receive the same file key and WBS, so they describe the same task.
            pane.UpdateDrawingsCard(file, wbs);
            pane.UpdateDiscussionCard(file, id, name, wbs);
            pane.UpdateTaskPhotosCard(file, id, name, wbs);
        }

        private void Application_WindowActivate(Window window)
        {
            // Rejoins the realtime channel before the dashboard refresh, which is not forced.
            var project = window?.ActiveProject ?? SafeActiveProject();
            ConnectRealtime(project);
            TaskPaneForm?.TaskPaneControl?.RefreshDashboard(project, false);
        }

        /// <summary>Joins the realtime channel of the project's cloud folder (its key from the folder name).</summary>
        private void ConnectRealtime(Project project)
        {
            if (WebSocketSync == null || project == null) return;
            string folder = null;
            // The key comes from the parent folder's name: "C:\Sites\TowerA\plan.mpp" gives
            // "TowerA". If reading the path throws, the project name is used instead.
            try { folder = Path.GetFileName(Path.GetDirectoryName(project.FullName)); } catch { }
            string key = CloudSyncApiClient.NormalizeDiscussionProjectKey(folder ?? project.Name);
            // The key is recorded before Connect runs, so a failed connect is not retried for the
            // same key until another key has been joined.
            if (string.IsNullOrWhiteSpace(key) || string.Equals(key, _connectedFileKey, StringComparison.OrdinalIgnoreCase)) return;
            _connectedFileKey = key;
            Try("realtime sync", () => WebSocketSync.Connect(key));
        }

        // ── Focus IPC handlers (commands from EVTAREL Discuss) ─────────────

        /// <summary>The refusal of a command naming another file than the active project's (by file name), or null.</summary>
        private Tuple<bool, string> RefuseOtherFile(string projectFile)
        {
            // Only file names are compared, ignoring case: "D:\Jobs\Plan.mpp" and "plan.mpp"
            // match.
            string active = Path.GetFileName(SafeProjectKey(SafeActiveProject()));
            return string.Equals(Path.GetFileName(projectFile ?? string.Empty), active, StringComparison.OrdinalIgnoreCase)
                ? null
                : Tuple.Create(false, Clean(projectFile) + " is not the active project in MS Project.");
        }

        private Task FindTask(string projectFile, string taskId, string wbs)
        {
            var project = SafeActiveProject();
            if (project == null) return null;
            // Blank rows in a Project task list can come back as null entries, so they are
            // filtered out before matching.
            var tasks = project.Tasks.Cast<Task>().Where(t => t != null).ToList();
            int id;
            // A numeric id is tried as a UniqueID first and only then as a row ID: "42" picks the
            // task with UniqueID 42 over the one whose ID is 42. A non-numeric id skips straight
            // to WBS.
            Task match = int.TryParse(taskId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                ? tasks.FirstOrDefault(t => Convert.ToInt32(t.UniqueID) == id) ?? tasks.FirstOrDefault(t => Convert.ToInt32(t.ID) == id)
                : null;
            // The WBS fallback trims the incoming value and ignores case.
            if (match == null && !string.IsNullOrWhiteSpace(wbs))
                match = tasks.FirstOrDefault(t => string.Equals((string)t.WBS, wbs.Trim(), StringComparison.OrdinalIgnoreCase));
            return match;
        }

        private Tuple<bool, string> FocusTask(string projectFile, string taskId, string wbs)
        {
            // Every IPC handler checks the file first, then looks up the task.
            if (RefuseOtherFile(projectFile) is Tuple<bool, string> refused) return refused;
            var task = FindTask(projectFile, taskId, wbs);
            if (task == null) return Tuple.Create(false, "Task not found in the active project.");
            ((_MSProject)Application).SelectRow(Convert.ToInt32(task.ID), false);
            ShowTaskPaneAndRefresh(SafeActiveProject());
            return Tuple.Create(true, (string)task.Name);
        }

        /// <summary>The live task line: file|id|wbs|name|pct|hardLock|hasActuals|resources|actualWork|precisePct.</summary>
        private Tuple<bool, string> PingTask(string projectFile, string taskId, string wbs)
        {
            if (RefuseOtherFile(projectFile) is Tuple<bool, string> refused) return refused;
            var task = FindTask(projectFile, taskId, wbs);
            if (task == null) return Tuple.Create(false, "Task not found in the active project.");
            double pct = Convert.ToDouble(task.PercentComplete, CultureInfo.InvariantCulture);
            double actualWork = 0;
            try { actualWork = Convert.ToDouble(task.ActualWork, CultureInfo.InvariantCulture); } catch { }
            bool hasActuals = pct > 0 || actualWork > 0;
            bool hardLock = (bool)task.Summary;
            // Clean strips pipes and line breaks from text fields so the line always splits into
            // ten parts. A pct of 66.666 gives "67" for the rounded field and "66.67" for the
            // precise one; Math.Round rounds halves to even, so 62.5 gives "62".
            string line = string.Join("|",
                Clean(Path.GetFileName(SafeProjectKey(SafeActiveProject()))),
                Convert.ToString(task.UniqueID, CultureInfo.InvariantCulture),
                Clean((string)task.WBS),
                Clean((string)task.Name),
                ((int)Math.Round(pct)).ToString(CultureInfo.InvariantCulture),
                hardLock ? "1" : "0",
                hasActuals ? "1" : "0",
                Clean((string)task.ResourceNames),
                actualWork.ToString(CultureInfo.InvariantCulture),
                pct.ToString("0.##", CultureInfo.InvariantCulture));
            return Tuple.Create(true, line);
        }

        /// <summary>Writes a verified field percent (and note, Text2) into the task and saves: "subId|pct|taskName|file".</summary>
        private Tuple<bool, string> ApplyVerifiedProgress(string projectFile, string taskId, string wbs, int percent, string note, bool updateText2,
            string callerUser, int submissionId, int projectId)
        {
            if (RefuseOtherFile(projectFile) is Tuple<bool, string> refused) return refused;
            var task = FindTask(projectFile, taskId, wbs);
            if (task == null) return Tuple.Create(false, "Task not found in the active project.");
            // Summary tasks are refused before the batch starts, so no edit or save happens for
            // them.
            if ((bool)task.Summary) return Tuple.Create(false, "Summary tasks take their progress from their subtasks.");
            // Clamps the percent to 0..100: 130 becomes 100 and -5 becomes 0.
            int pct = Math.Max(0, Math.Min(100, percent));
            // While the batch flag is set, field changes made below reach
            // ShouldRefreshForTaskFieldChange with IsInBatchMutation true. The finally block
            // clears the flag even if the save throws, and the exception then goes back to the
            // caller.
            AutomationEventService.Instance.BeginBatchMutation();
            try
            {
                task.PercentComplete = pct;
                // Text2 gets the clamped percent with a sign, e.g. "75%".
                if (updateText2) task.Text2 = pct.ToString(CultureInfo.InvariantCulture) + "%";
                if (!string.IsNullOrWhiteSpace(note))
                {
                    string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " " + (callerUser ?? string.Empty);
                    // Appends one line after the existing notes with their trailing whitespace
                    // trimmed. With notes "Started" and note "Done", the result is "Started", a
                    // newline, then "[2024-05-01 14:30 jdoe] Done". With empty notes, no newline
                    // is added. A null callerUser leaves a trailing space that Trim removes.
                    task.Notes = ((string)task.Notes ?? string.Empty).TrimEnd() + (string.IsNullOrWhiteSpace((string)task.Notes) ? string.Empty : "\n") + "[" + stamp.Trim() + "] " + note.Trim();
                }
                Application.FileSave();
            }
            finally
            {
                AutomationEventService.Instance.EndBatchMutation();
            }
            // The cache is invalidated before the forced refresh so the dashboard reads the
            // just-saved values.
            TaskPaneForm?.TaskPaneControl?.InvalidateCache();
            TaskPaneForm?.TaskPaneControl?.RefreshDashboard(SafeActiveProject(), true);
            // The reply is, for example, "17|100|Pour slab|Tower.mpp".
            return Tuple.Create(true, string.Join("|", submissionId.ToString(CultureInfo.InvariantCulture), pct.ToString(CultureInfo.InvariantCulture),
                Clean((string)task.Name), Clean(Path.GetFileName(SafeProjectKey(SafeActiveProject())))));
        }

        private Tuple<bool, string> OpenPullProgress(string projectFile, string taskId)
        {
            var project = SafeActiveProject();
            // Unlike the other handlers, this one checks for an open project before checking the
            // file.
            if (project == null) return Tuple.Create(false, "No project is open.");
            if (RefuseOtherFile(projectFile) is Tuple<bool, string> refused) return refused;
            // BeginInvoke posts the modal dialog to the pane's UI thread, so the reply returns
            // without waiting for the dialog to close.
            TaskPaneForm?.TaskPaneControl?.BeginInvoke((Action)(() => ShowPullFieldProgressDialog(project, taskId)));
            return Tuple.Create(true, "Pull dialog opened.");
        }

        /// <summary>
        /// Makes a value safe for a pipe-separated line: "A|B\r\nC" becomes "A/B  C".
        /// </summary>
        private static string Clean(string value) => (value ?? string.Empty).Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();
    }
}
