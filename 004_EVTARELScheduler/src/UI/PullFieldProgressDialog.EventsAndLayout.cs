/*
 * Handles the dialog's user events and layout. Button and combo events forward to async load,
 * apply, reject and photo-scan routines, with guard flags that stop reloads while dates are being
 * filled or a merge is running. Checkbox edits in the grid are committed at once, so each row's
 * MergedTaskRow selection and the button states stay in step. Layout methods place controls in
 * pixels scaled by WinFormsDpiHelper. LayoutDetailsPanel stores detailsDivider, which
 * pnlDetails_Paint reads to draw its vertical divider. Shown and DpiChanged run the same rescale
 * sequence: scale the grid and combos, lay out content and buttons, then fit the form to the
 * working area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        // ─── Toolbar / grid handlers ──────────────────────────────────────────
        private void btnDelayAnalysis_Click(object s, EventArgs e)
        {
            CloudProjectDto selected = cboProjects.SelectedItem as CloudProjectDto;
            // With no cloud project selected, both names fall back to _project's name, or to an
            // empty string when _project is null.
            string folderName = selected == null
                ? (_project?.Name ?? "")
                : selected.FolderName;
            // A blank DisplayName falls back to FolderName.
            string displayName = selected == null
                ? (_project?.Name ?? "")
                : (!string.IsNullOrWhiteSpace(selected.DisplayName) ? selected.DisplayName : selected.FolderName);
            using (DelayParetoAnalysisDialog dialog = new DelayParetoAnalysisDialog(folderName, displayName))
            {
                dialog.ShowDialog(this);
            }
        }

        private void gridProgress_CurrentCellDirtyStateChanged(object s, EventArgs e)
        {
            // A checkbox cell otherwise raises CellValueChanged only when it leaves edit mode;
            // committing while dirty makes a tick take effect immediately.
            if (gridProgress.IsCurrentCellDirty)
                gridProgress.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        private void gridProgress_CellValueChanged(object s, DataGridViewCellEventArgs e)
        {
            // Header cells (index -1) and every column except colChk are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || gridProgress.Columns[e.ColumnIndex].Name != "colChk")
                return;
            MergedTaskRow row = gridProgress.Rows[e.RowIndex].Tag as MergedTaskRow;
            if (row == null)
                return;
            object value = gridProgress.Rows[e.RowIndex].Cells["colChk"].Value;
            // Only a real bool updates the row; a null or other value leaves the selection
            // unchanged.
            if (value is bool isChecked)
            {
                row.IsSelected = isChecked;
                UpdateButtonStates();
            }
        }

        private void gridProgress_SelectionChanged(object s, EventArgs e)
        {
            UpdateButtonStates();
        }

        // ─── Details panel ────────────────────────────────────────────────────
        private void pnlDetails_Paint(object s, PaintEventArgs e)
        {
            float scaleFactor = WinFormsDpiHelper.GetScaleFactor(pnlDetails);
            using (Pen border = new Pen(Color.FromArgb(226, 232, 240), 1f))
            {
                e.Graphics.DrawRectangle(border, 0, 0, pnlDetails.Width - 1, pnlDetails.Height - 1);
            }
            int inset = WinFormsDpiHelper.Scale(scaleFactor, 8);
            using (Pen divider = new Pen(Color.FromArgb(241, 245, 249), 1f))
            {
                // The divider runs from inset to the height minus inset; Math.Max keeps the end
                // from rising above the start when the panel is shorter than two insets.
                e.Graphics.DrawLine(divider, detailsDivider, inset, detailsDivider, Math.Max(inset, pnlDetails.Height - inset));
            }
        }

        private void LayoutDetailsPanel()
        {
            float scaleFactor = WinFormsDpiHelper.GetScaleFactor(pnlDetails);
            int width = pnlDetails.ClientSize.Width;
            // The divider sits at half the width, or further right so the photo side is at most
            // 480 scaled pixels. At scale 1 with width 1200, max(600, 720) = 720, leaving photos
            // 1200 − 720 − 24 = 456. With width 800, max(400, 320) = 400.
            detailsDivider = Math.Max(width / 2, width - WinFormsDpiHelper.Scale(scaleFactor, 480));
            int gutter = WinFormsDpiHelper.Scale(scaleFactor, 14);
            int margin = WinFormsDpiHelper.Scale(scaleFactor, 24);
            int tagTop = WinFormsDpiHelper.Scale(scaleFactor, 8);
            int stripTop = WinFormsDpiHelper.Scale(scaleFactor, 24);
            // Both widths are clamped at zero for very narrow panels.
            int photosWidth = Math.Max(0, width - detailsDivider - margin);
            txtDetailNotes.Width = Math.Max(0, detailsDivider - margin);
            lblPhotosTag.SetBounds(detailsDivider + gutter, tagTop, photosWidth, stripTop - tagTop);
            pnlPhotoStrip.Location = new Point(detailsDivider + gutter, stripTop);
            pnlPhotoStrip.Width = photosWidth;
            // Repaints so the divider line follows the new detailsDivider.
            pnlDetails.Invalidate();
        }

        // ─── Bottom bar ───────────────────────────────────────────────────────
        private void pnlBottom_Paint(object s, PaintEventArgs e)
        {
            using (Pen line = new Pen(Color.FromArgb(226, 232, 240), 1f))
            {
                e.Graphics.DrawLine(line, 0, 0, pnlBottom.Width, 0);
            }
        }

        private void btnCancel_Click(object s, EventArgs e)
        {
            Close();
        }

        private async void btnApply_Click(object s, EventArgs e)
        {
            await btnSync_Click(s, e);
        }

        private async void btnReject_Click(object s, EventArgs e)
        {
            await RequestRevisionSelected();
        }

        private async void cboStatusDate_SelectedIndexChanged(object s, EventArgs e)
        {
            // Selection changes made while the date list is being filled do not trigger a reload.
            if (_isLoadingDates)
                return;
            await LoadFieldProgressAsync();
        }

        private async void btnLoad_Click(object s, EventArgs e)
        {
            if (_isMerging)
                return;
            // The first load initializes data when no cloud project is known yet; later loads only
            // refresh progress.
            if (_cloudProject == null)
                await InitializeDataAsync();
            else
                await LoadFieldProgressAsync();
        }

        private async void btnAiPhotoScan_Click(object s, EventArgs e)
        {
            await OnAiPhotoScanClickedAsync();
        }

        private void LayoutBottomButtons()
        {
            int rightMargin = WinFormsDpiHelper.Scale((Control)pnlBottom, 20);
            int gap = WinFormsDpiHelper.Scale((Control)pnlBottom, 12);
            // Centres the buttons vertically, but never less than 4 pixels from the top.
            int top = Math.Max(4, (pnlBottom.ClientSize.Height - btnApply.Height) / 2);
            // Buttons are placed right to left: Apply at the right margin, then Reject, then
            // Cancel, each one gap to the left of the previous button.
            btnApply.Location = new Point(pnlBottom.ClientSize.Width - btnApply.Width - rightMargin, top);
            btnReject.Location = new Point(btnApply.Left - btnReject.Width - gap, top);
            btnCancel.Location = new Point(btnReject.Left - btnCancel.Width - gap, top);
        }

        private void pnlBottom_Resize(object s, EventArgs e)
        {
            LayoutBottomButtons();
        }

        // ─── Whole-form layout ────────────────────────────────────────────────
        private void LayoutContent()
        {
            // The top stacks downward (filter, toolbar, grid), and the bottom stacks upward from
            // lblStatusMessage (options, details). The grid fills what remains, so each step
            // depends on positions set by the step before it.
            int gap = WinFormsDpiHelper.Scale((Control)this, 8);
            LayoutFilterPanel();
            pnlToolbar.Top = pnlFilter.Bottom + gap;
            LayoutToolbarRow();
            LayoutDetailsPanel();
            // Sizes the options panel to its preferred height at the current width before
            // positioning it.
            pnlOptions.Height = pnlOptions.GetPreferredSize(new Size(pnlOptions.ClientSize.Width, 0)).Height;
            pnlOptions.Top = lblStatusMessage.Top - gap - pnlOptions.Height;
            pnlDetails.Top = pnlOptions.Top - gap - pnlDetails.Height;
            gridProgress.Top = pnlToolbar.Bottom + gap;
            // The grid height is clamped at zero when the form is too short to show it.
            gridProgress.Height = Math.Max(0, pnlDetails.Top - gap - gridProgress.Top);
        }

        /// <summary>The filter bar spans the dialog's width below the header, with the summary badge at its right end.</summary>
        private void LayoutFilterPanel()
        {
            int margin = WinFormsDpiHelper.Scale((Control)this, 24);
            pnlFilter.Left = margin;
            pnlFilter.Width = Math.Max(0, ClientSize.Width - margin * 2);
            lblSummaryBadge.Left = Math.Max(0, pnlFilter.ClientSize.Width - lblSummaryBadge.Width - WinFormsDpiHelper.Scale((Control)this, 10));
        }

        private void PullFieldProgressDialog_Resize(object s, EventArgs e)
        {
            LayoutContent();
        }

        private void PullFieldProgressDialog_Shown(object s, EventArgs e)
        {
            WinFormsDpiHelper.ScaleDataGridView(gridProgress);
            WinFormsDpiHelper.ScaleComboBox(cboProjects, 0, 350, 0);
            WinFormsDpiHelper.ScaleComboBox(cboStatusDate, 0, 260, 0);
            LayoutContent();
            LayoutBottomButtons();
            WinFormsDpiHelper.FitFormToWorkingArea(this, keepLocationWhenPossible: true);
        }

        private void PullFieldProgressDialog_DpiChanged(object s, EventArgs e)
        {
            WinFormsDpiHelper.ScaleDataGridView(gridProgress);
            WinFormsDpiHelper.ScaleComboBox(cboProjects, 0, 350, 0);
            WinFormsDpiHelper.ScaleComboBox(cboStatusDate, 0, 260, 0);
            LayoutContent();
            LayoutBottomButtons();
            WinFormsDpiHelper.FitFormToWorkingArea(this, keepLocationWhenPossible: true);
        }

        // ─── Row / drawing helpers ────────────────────────────────────────────
        private static bool IsSubmissionAlreadyApplied(MergedTaskRow r, HashSet<int> appliedSubmissionIds)
        {
            // A submission counts as applied only if its Id is in the set and the task's percent
            // equals the field percent rounded and clamped to 0..100. For example, 104.6 rounds to
            // 105, is clamped to 100, and so matches a task at 100.
            return appliedSubmissionIds.Contains(r.Submission.Id)
                && Convert.ToInt32(r.MatchedTask.PercentComplete)
                    == (int)Math.Max(0d, Math.Min(100d, Math.Round(r.Submission.FieldPercent)));
        }

        private static string GetDrawingViewUrl(DrawingAttachmentDto d, string baseUrl)
        {
            // Without a FileUrl, PDFs open in the viewer page and other files use the view
            // endpoint, both keyed by the drawing's Id.
            if (string.IsNullOrWhiteSpace(d.FileUrl))
            {
                return d.IsPdf
                    ? string.Format("{0}/static/pdf-viewer/index.html?drawing_id={1}", baseUrl, d.Id)
                    : string.Format("{0}/api/drawings/{1}/view", baseUrl, d.Id);
            }
            // URLs starting with "http" in any case are returned unchanged. Relative ones are
            // joined to baseUrl with one slash, so "/files/a.pdf" becomes baseUrl +
            // "/files/a.pdf".
            return d.FileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? d.FileUrl
                : baseUrl + "/" + d.FileUrl.TrimStart('/');
        }
    }
}
