/*
 * A small always-on-top pill in the corner of the screen that shows or hides the EVTAREL task pane
 * and carries the cloud status of the active project. TriggerCloudStatusCheck asks the pane to
 * check the cloud again (after a merge or publish) and mirrors the answer on the pill.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.UI
{
    public class PillSwitcherForm : Form
    {
        private readonly PillButton _toggle;
        private readonly Func<TaskPaneForm> _getPaneForm;

        public PillSwitcherForm(Func<TaskPaneForm> getPaneForm)
        {
            _getPaneForm = getPaneForm;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = EvtarelDesignTokens.GreyCanvas;
            ClientSize = new Size(150, 34);
            _toggle = new PillButton
            {
                Text = "EVTAREL  ▸",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
                NormalBackColor = EvtarelDesignTokens.BluePrimary,
                HoverBackColor = EvtarelDesignTokens.BlueHover,
                PressedBackColor = EvtarelDesignTokens.BlueHover,
                NormalForeColor = Color.White
            };
            _toggle.Click += (s, e) => TogglePane();
            Controls.Add(_toggle);
            UiHelper.MakeDraggable(_toggle);
            var area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 24, area.Bottom - Height - 24);
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>Re-checks the cloud status of the active project through the pane's cloud card.</summary>
        public void TriggerCloudStatusCheck()
        {
            var pane = _getPaneForm()?.TaskPaneControl;
            if (pane == null || pane.IsDisposed) return;
            pane.UpdateCloudSyncCard(Globals.ThisAddIn?.Application?.ActiveProject);
        }

        private void TogglePane()
        {
            var paneForm = _getPaneForm();
            if (paneForm == null || paneForm.IsDisposed) return;
            if (paneForm.Visible) paneForm.Hide();
            else Globals.ThisAddIn?.ShowTaskPaneAndRefresh(null);
            _toggle.Text = paneForm.Visible ? "EVTAREL  ◂" : "EVTAREL  ▸";
        }
    }
}
