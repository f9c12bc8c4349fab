/*
 * The window that hosts the EVTAREL task pane next to the project (the host's custom task pane).
 * Closing it only hides it, so the pane keeps its state until the add-in shuts down.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.UI
{
    public class TaskPaneForm : Form
    {
        public TaskPaneForm(EVTARELTaskPaneControl taskPaneControl)
        {
            TaskPaneControl = taskPaneControl;
            Text = "EVTAREL Scheduler";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(420, 860);
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            taskPaneControl.Dock = DockStyle.Fill;
            Controls.Add(taskPaneControl);
            var area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width, area.Top);
            Height = area.Height;
        }

        public EVTARELTaskPaneControl TaskPaneControl { get; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
