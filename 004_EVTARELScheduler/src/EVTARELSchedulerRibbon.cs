/*
 * The add-in's ribbon tab. Its buttons start the jobs that only a ribbon can start (health audit,
 * S-curve, look-ahead, leaf-task workbook, variance colouring, reset to the standard Gantt, cloud
 * history, settings, the task pane) and forward the pane's publish and pull buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using EVTAREL.Scheduler.Utilities;
using Microsoft.Office.Tools.Ribbon;
using MSProject = Microsoft.Office.Interop.MSProject;

namespace EVTAREL.Scheduler
{
    public partial class EVTARELSchedulerRibbon : RibbonBase
    {
        /// <summary>
        /// The whole tab is built in code by InitializeComponent, so the constructor has no
        /// designer file to load.
        /// </summary>
        public EVTARELSchedulerRibbon(RibbonFactory factory) : base(factory)
        {
            InitializeComponent();
        }

        /// <summary>
        /// These fields are assigned while InitializeComponent creates each button; btnPull is read
        /// later by SetPendingFieldProgressCount, which does nothing while it is still null.
        /// </summary>
        private RibbonButton btnTaskPane, btnHealthAudit, btnSCurve, btnLookahead, btnLeafTaskWorkbook, btnVarianceColours,
            btnResetGantt, btnPublish, btnPull, btnHistory, btnSettings;

        /// <summary>
        /// Groups show in the order they are added: Dashboard, Planning, Cloud, Options. Buttons
        /// that call Globals.ThisAddIn through ?. do nothing when there is no add-in instance,
        /// while the Run jobs first check that a project is open.
        /// </summary>
        private void InitializeComponent()
        {
            var tab = Factory.CreateRibbonTab();
            tab.Label = "EVTAREL";
            tab.ControlId = "TabEvtarel";
            tab.Groups.Add(Group("Dashboard",
                btnTaskPane = Button("Task Pane", (s, e) => Globals.ThisAddIn?.ShowTaskPaneAndRefresh(null)),
                btnHealthAudit = Button("Health Audit", (s, e) => ClickHealthAuditExportReportButton()),
                btnSCurve = Button("S-Curve", (s, e) => OpenSCurve())));
            tab.Groups.Add(Group("Planning",
                btnLookahead = Button("Look-ahead", (s, e) => RunLookahead()),
                btnLeafTaskWorkbook = Button("Task Workbook", (s, e) => ExportLeafTaskWorkbook()),
                btnVarianceColours = Button("Variance Colours", (s, e) => Run(app => CustomViewService.HighlightVarianceAndDaysMood(app))),
                btnResetGantt = Button("Standard Gantt", (s, e) => Run(app => new CustomViewService().ResetToStandardGanttView(app)))));
            tab.Groups.Add(Group("Cloud",
                btnPublish = Button("Publish", (s, e) => Globals.ThisAddIn?.ShowPublishCloudDialog(null)),
                btnPull = Button("Pull Updates", (s, e) => Globals.ThisAddIn?.ShowPullFieldProgressDialog(null, null)),
                btnHistory = Button("History", (s, e) => ShowDialog(new CloudHistoryDialog(ActiveProject())))));
            tab.Groups.Add(Group("Options",
                btnSettings = Button("Settings", (s, e) => ShowDialog(new SettingsForm()))));
            Tabs.Add(tab);
        }

        /// <summary>
        /// Buttons are placed in the group in the order they are passed.
        /// </summary>
        private RibbonGroup Group(string label, params RibbonButton[] buttons)
        {
            var group = Factory.CreateRibbonGroup();
            group.Label = label;
            foreach (var button in buttons) group.Items.Add(button);
            return group;
        }

        /// <summary>
        /// The control name comes from the label with its spaces and hyphens removed, so "Task
        /// Pane" gives "btnTaskPane" and "S-Curve" gives "btnSCurve". Every click runs inside
        /// try/catch, so an exception from a job appears in an error dialog titled with the
        /// button's label and does not reach the host.
        /// </summary>
        private RibbonButton Button(string label, RibbonControlEventHandler onClick)
        {
            var button = Factory.CreateRibbonButton();
            button.Label = label;
            button.Name = "btn" + label.Replace(" ", string.Empty).Replace("-", string.Empty);
            button.Click += (s, e) =>
            {
                try { onClick(s, e); }
                catch (Exception ex) { ShowError(label, ex); }
            };
            return button;
        }

        /// <summary>Shows how many field reports wait for review on the Pull button.</summary>
        public void SetPendingFieldProgressCount(int count)
        {
            // For example, a count of 3 gives "Pull Updates (3)", and 0 or a negative count gives
            // the plain label.
            if (btnPull != null) btnPull.Label = count > 0 ? "Pull Updates (" + count + ")" : "Pull Updates";
        }

        /// <summary>Analyses the active project and opens the health audit report (with its Excel export).</summary>
        public void ClickHealthAuditExportReportButton()
        {
            // Unlike OpenSCurve, this path makes no Pro licence check. The report form is shown
            // modeless and owned by the Project window.
            var project = ActiveProject();
            if (project == null) { NoProject(); return; }
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            var report = new ScheduleHealthService().RunHealthCheck(snapshot);
            var form = new ScheduleHealthForm(report);
            form.Show(WindowWrapper.GetProjectWindow());
        }

        private void OpenSCurve()
        {
            var project = ActiveProject();
            if (project == null) { NoProject(); return; }
            // The licence check runs before the snapshot is taken, so nothing is extracted when
            // the feature is refused.
            if (!LicenseService.Instance.EnsureProFeatureAllowed("S-Curve", WindowWrapper.GetProjectWindow())) return;
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            var result = new SCurveService().GenerateSCurve(snapshot);
            ShowDialog(new SCurveForm(snapshot, result));
        }

        /// <summary>Forecasts two weeks ahead of the status date, writes it into Text5 and saves the report workbook.</summary>
        private void RunLookahead()
        {
            var project = ActiveProject();
            if (project == null) { NoProject(); return; }
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            // With no status date, today is used, and .Date drops the time part. The window runs
            // 14 days from there, so a status of 3 March covers 3 to 17 March.
            DateTime status = (snapshot.StatusDate ?? DateTime.Today).Date;
            var service = new LookaheadService();
            var result = service.CalculateLookahead(snapshot, status, status.AddDays(14));
            // Text5 is written before the save dialog opens. If the dialog is cancelled, the tasks
            // are still updated and the toast still shows the count.
            int written = service.ApplyLookaheadToProject(project, result);
            using (var dialog = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = LookaheadService.BuildDefaultExportFileName(snapshot.Name, status) })
            {
                if (dialog.ShowDialog(WindowWrapper.GetProjectWindow()) == DialogResult.OK)
                    service.ExportToExcel(result, snapshot, dialog.FileName);
            }
            // The toast stays for 3000 ms, and the date it shows is the end of the window.
            EvtarelCornerToast.ShowSuccess("Look-ahead", written + " tasks updated to " + status.AddDays(14).ToString("dd MMM yyyy"), WindowWrapper.GetProjectWindow(), 3000);
        }

        /// <summary>The daily workbook of the selected task (a summary gets one row block per sub-task).</summary>
        private void ExportLeafTaskWorkbook()
        {
            var app = Globals.ThisAddIn?.Application;
            var project = ActiveProject();
            if (project == null) { NoProject(); return; }
            MSProject.Task selected = null;
            // The COM Tasks collection starts at 1. Any failure, such as an empty selection, is
            // swallowed and leaves selected null.
            try { selected = app.ActiveSelection?.Tasks?[1]; } catch { }
            var snapshot = new ProjectDataService().ExtractSnapshot(project);
            // The selected task is matched to the snapshot by ID; if none matches, the user is
            // asked to select a task.
            var task = selected == null ? null : snapshot.Tasks.FirstOrDefault(t => t.Id == selected.ID);
            if (task == null)
            {
                EvtarelLuxuryDialog.Show(WindowWrapper.GetProjectWindow(), "Select the task to export first.", "Task Workbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var dialog = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = SanitizeFileName(task.Name) + ".xlsx" })
            {
                if (dialog.ShowDialog(WindowWrapper.GetProjectWindow()) != DialogResult.OK) return;
                new LeafTaskExcelExportService().ExportLeafTask(snapshot, task, dialog.FileName);
            }
        }

        /// <summary>
        /// The active project is checked first, so a job is only called while a project is open.
        /// </summary>
        private static void Run(Func<MSProject.Application, bool> job)
        {
            var app = Globals.ThisAddIn?.Application;
            if (app?.ActiveProject == null) { NoProject(); return; }
            job(app);
        }

        private static void ShowDialog(Form form)
        {
            // The using disposes the form once its modal dialog closes.
            using (form) WinFormsDpiHelper.ShowDialogOwned(form, WindowWrapper.GetProjectWindow());
        }

        private static MSProject.Project ActiveProject()
        {
            // Any exception thrown while reading the COM property is treated as having no project,
            // so callers show NoProject.
            try { return Globals.ThisAddIn?.Application?.ActiveProject; } catch { return null; }
        }

        private static void NoProject()
        {
            EvtarelLuxuryDialog.Show(WindowWrapper.GetProjectWindow(), "Open a project first.", "EVTAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void ShowError(string job, Exception ex)
        {
            EvtarelLuxuryDialog.Show(WindowWrapper.GetProjectWindow(), ex.Message, job, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>Replaces characters a file name cannot hold with '_' and trims dots and spaces.</summary>
        public static string SanitizeFileName(string name)
        {
            // A null or blank name becomes "Project".
            if (string.IsNullOrWhiteSpace(name)) return "Project";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name.Trim())
            {
                // For example, "Phase 2: Fit-out?" becomes "Phase 2_ Fit-out_".
                sb.Append(Array.IndexOf(invalid, c) >= 0 || c == ':' || c == '*' || c == '?' ? '_' : c);
            }
            // Dots and spaces are trimmed from both ends, so a name of "..." leaves nothing and
            // falls back to "Project".
            string cleaned = sb.ToString().Trim(' ', '.');
            return cleaned.Length == 0 ? "Project" : cleaned;
        }
    }
}
