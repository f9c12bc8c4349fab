/*
 * Builds and maintains the review grid of a field-progress dialog. Each MergedTaskRow pairs a site
 * submission with its matched schedule task, and ApplyGridFilter rebuilds the grid rows from
 * _allRows, storing each MergedTaskRow in the row's Tag so later handlers read and write the same
 * objects. The selection helpers set IsSelected on those shared objects, copy it into the checkbox
 * column, and then refresh the Apply and Request Revision buttons from _allRows, which includes
 * rows the filter hides. Selecting a row fills the notes box and the photo strip; thumbnails load
 * on background tasks and open a modal viewer when clicked. Disposal releases the tracked COM task
 * wrappers and the shared bold font.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        /// <summary>
        /// Holds one submission with its comparison results. The same instance is referenced from
        /// _allRows and from the grid row's Tag, so a change to IsSelected made through either one
        /// is seen by UpdateButtonStates.
        /// </summary>
        internal class MergedTaskRow
        {
            public FieldProgressItemDto Submission { get; set; }
            /// <summary>
            /// Null when the submission matched no task. Every consumer here branches on it to
            /// choose display text, colours, and whether the row counts toward applying progress.
            /// </summary>
            public Microsoft.Office.Interop.MSProject.Task MatchedTask { get; set; }
            public string MatchType { get; set; }
            public double CurrentPercent { get; set; }
            /// <summary>
            /// Compared against plus or minus 0.001 everywhere rather than against zero, so tiny
            /// floating-point differences count as no change.
            /// </summary>
            public double Variance { get; set; }
            /// <summary>
            /// Keeps a row visible under the changed-only filter even when Variance is effectively
            /// zero.
            /// </summary>
            public bool HasBOQDiff { get; set; }
            /// <summary>
            /// Starts true, so a new row is selected until SetSelection changes it.
            /// </summary>
            public bool IsSelected { get; set; } = true;
        }

        /// <summary>
        /// Clears and rebuilds every grid row on each call, so display state not held in
        /// MergedTaskRow, such as the current cell and scroll position, is lost; only the checkbox
        /// is restored, from IsSelected. With the filter on, a row with Variance 0.0005 and no BOQ
        /// difference is skipped, while one with Variance -0.002 is shown.
        /// </summary>
        private void ApplyGridFilter()
        {
            gridProgress.Rows.Clear();
            bool filterChanged = chkFilterChangedOnly.Checked;

            foreach (var row in _allRows)
            {
                // If "Only show changed rows" is checked, HIDE rows where field % === MPP %
                // unless there is a BOQ difference.
                if (filterChanged && Math.Abs(row.Variance) <= 0.001 && !row.HasBOQDiff)
                {
                    continue; // Hide identical matches
                }

                // Rows.Add() with no values returns the new row's index. Its cells are then filled
                // by column name, and indexing by a name the grid lacks throws.
                int rIdx = gridProgress.Rows.Add();
                var dgRow = gridProgress.Rows[rIdx];
                dgRow.Tag = row; // store row data reference
                dgRow.Cells["colChk"].Value = row.IsSelected;

                // ID format: [ID] WBS
                string taskIdDisp = "";
                if (row.MatchedTask != null)
                {
                    taskIdDisp = $"[{row.MatchedTask.ID}] {row.MatchedTask.WBS}";
                }
                else
                {
                    // Without a matched task, the submission's own id is shown only when positive.
                    // For example, TaskId 0 with Wbs "1.2.3" shows just "1.2.3", while TaskId 14
                    // shows "[14] 1.2.3".
                    taskIdDisp = row.Submission.TaskId > 0 ? $"[{row.Submission.TaskId}] {row.Submission.Wbs}" : row.Submission.Wbs;
                }
                dgRow.Cells["colTaskId"].Value = taskIdDisp;
                dgRow.Cells["colTaskName"].Value = row.MatchedTask?.Name ?? row.Submission.TaskName;
                dgRow.Cells["colCurrent"].Value = $"{row.CurrentPercent:F1}%";
                dgRow.Cells["colField"].Value = $"{row.Submission.FieldPercent:F1}%";
                // The warning marker and tooltip depend on this guard, while the colour depends
                // only on the sign of Variance. A negative delta can therefore be red without the
                // marker.
                bool regression = FieldProgressMergeGuard.IsDownwardRegression(row.CurrentPercent, row.Submission.FieldPercent);

                // Variance 2.5 gives "+2.5%" and -3 gives "-3.0%"; zero also gets the plus sign,
                // as "+0.0%".
                string deltaText = row.Variance >= 0 ? $"+{row.Variance:F1}%" : $"{row.Variance:F1}%";
                if (regression)
                {
                    deltaText = "⚠ " + deltaText;
                }
                dgRow.Cells["colDelta"].Value = deltaText;
                // Created once, on first use, and shared by every styled cell in every row;
                // Dispose releases it.
                if (_gridBoldFont == null)
                {
                    _gridBoldFont = new Font(gridProgress.Font, FontStyle.Bold);
                }

                if (row.Variance > 0.001)
                {
                    dgRow.Cells["colDelta"].Style.ForeColor = Color.FromArgb(22, 163, 74); // green
                    dgRow.Cells["colDelta"].Style.Font = _gridBoldFont;
                }
                else if (row.Variance < -0.001)
                {
                    dgRow.Cells["colDelta"].Style.ForeColor = Color.FromArgb(220, 38, 38); // red (regression!)
                    dgRow.Cells["colDelta"].Style.Font = _gridBoldFont;
                    if (regression)
                    {
                        dgRow.Cells["colDelta"].ToolTipText = "Field progress is lower than current MS Project % Complete — unchecked by default to prevent accidental regression.";
                    }
                }
                else
                {
                    dgRow.Cells["colDelta"].Style.ForeColor = Color.FromArgb(148, 163, 184); // grey zero change
                }

                // Quantity Progress column
                dgRow.Cells["colQuantity"].Value = row.Submission.DisplayQuantity;
                if (row.Submission.HasQuantityTracking)
                {
                    dgRow.Cells["colQuantity"].Style.ForeColor = Color.FromArgb(5, 150, 105); // emerald green
                    dgRow.Cells["colQuantity"].Style.Font = _gridBoldFont;
                }
                else
                {
                    dgRow.Cells["colQuantity"].Style.ForeColor = Color.FromArgb(148, 163, 184); // grey
                }

                // Delay History column
                dgRow.Cells["colDelay"].Value = row.Submission.DisplayDelay;
                // A delay label takes priority over the negative-variance red, which applies only
                // when no label is present.
                if (!string.IsNullOrWhiteSpace(row.Submission.DelayLabel))
                {
                    dgRow.Cells["colDelay"].Style.ForeColor = Color.FromArgb(217, 119, 6); // amber orange
                    dgRow.Cells["colDelay"].Style.Font = _gridBoldFont;
                }
                else if (row.Variance < -0.001)
                {
                    dgRow.Cells["colDelay"].Style.ForeColor = Color.FromArgb(220, 38, 38); // red
                }
                else
                {
                    dgRow.Cells["colDelay"].Style.ForeColor = Color.FromArgb(148, 163, 184); // grey
                }

                // Prefers the loaded Photos list and falls back to PhotosCount when the list is
                // null or empty, so a count can show even with no photo objects to open.
                // GridProgress_SelectionChanged repeats the same rule.
                int photoCount = row.Submission.Photos != null && row.Submission.Photos.Count > 0
                    ? row.Submission.Photos.Count
                    : row.Submission.PhotosCount;
                dgRow.Cells["colPhotos"].Value = photoCount > 0 ? $"📷 {photoCount}" : "-";
                if (photoCount > 0)
                {
                    dgRow.Cells["colPhotos"].Style.ForeColor = Color.FromArgb(2, 132, 199); // sky blue
                    dgRow.Cells["colPhotos"].Style.Font = _gridBoldFont;
                }
                dgRow.Cells["colAuthor"].Value = row.Submission.SubmittedBy + " (" + row.Submission.SubmitterRole + ")";
                dgRow.Cells["colDate"].Value = row.Submission.StatusDate ?? "-";

                string statusDisp = row.MatchedTask != null
                    ? "Matched (" + row.MatchType + ")"
                    : "Not Found";
                dgRow.Cells["colStatus"].Value = statusDisp;
                // Unmatched rows are coloured as a warning because they cannot be applied to the
                // schedule.
                if (row.MatchedTask == null)
                {
                    dgRow.Cells["colStatus"].Style.ForeColor = Color.FromArgb(234, 88, 12); // orange/warning
                }
                else
                {
                    dgRow.Cells["colStatus"].Style.ForeColor = Color.FromArgb(37, 99, 235); // blue
                }
            }

            // Runs after the rows exist so the pending preselection is searched only among visible
            // rows. A matching row hidden by the filter is not highlighted, and the key stays
            // pending for the next rebuild.
            HighlightPreselectedTaskRow();
        }

        /// <summary>
        /// After filtering, focuses the field-report row for a PM-selected task.
        /// </summary>
        private void HighlightPreselectedTaskRow()
        {
            if (string.IsNullOrWhiteSpace(_preselectTaskId) || gridProgress.Rows.Count == 0)
            {
                return;
            }

            // Only the key is trimmed here; the WBS it is compared with is trimmed separately
            // below.
            string key = _preselectTaskId.Trim();
            foreach (DataGridViewRow row in gridProgress.Rows)
            {
                if (!(row.Tag is MergedTaskRow merged))
                {
                    continue;
                }

                bool match = false;
                // A numeric key is checked first against the submission's TaskId, then against the
                // task's ID or UniqueID; key "42" matches either. Non-numeric or non-positive keys
                // go straight to the WBS comparison.
                if (int.TryParse(key, out int numTid) && numTid > 0)
                {
                    if (merged.Submission != null && merged.Submission.TaskId == numTid)
                    {
                        match = true;
                    }
                    else if (merged.MatchedTask != null)
                    {
                        // Reading properties from the COM task can throw. The exception is
                        // swallowed so the row still gets the WBS comparison.
                        try
                        {
                            if (merged.MatchedTask.ID == numTid || merged.MatchedTask.UniqueID == numTid)
                            {
                                match = true;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                if (!match && merged.Submission != null)
                {
                    // The comparison is case-insensitive after trimming both sides, so " 1.2a "
                    // matches the key "1.2A".
                    string wbs = (merged.Submission.Wbs ?? string.Empty).Trim();
                    if (string.Equals(wbs, key, StringComparison.OrdinalIgnoreCase))
                    {
                        match = true;
                    }
                }

                if (match)
                {
                    // Clears the selection first so that only the matched row ends up selected.
                    gridProgress.ClearSelection();
                    row.Selected = true;
                    if (row.Cells.Count > 0)
                    {
                        gridProgress.CurrentCell = row.Cells[0];
                    }

                    // The bounds check guards the scroll assignment, which throws for an index
                    // outside the grid's rows.
                    if (row.Index >= 0 && row.Index < gridProgress.Rows.Count)
                    {
                        gridProgress.FirstDisplayedScrollingRowIndex = row.Index;
                    }

                    // Clearing the key makes the highlight happen once: later filter changes do
                    // not pull focus back, and only the first matching row is used.
                    _preselectTaskId = string.Empty;
                    return;
                }
            }
        }

        /// <summary>
        /// Applies a bulk selection to the displayed grid rows only; rows hidden by the filter keep
        /// their old IsSelected yet still count in UpdateButtonStates, which reads _allRows.
        /// onlyChanged wins over all; with all null and onlyChanged false, values are only
        /// re-copied to the checkboxes.
        /// </summary>
        private void SetSelection(bool? all = null, bool onlyChanged = false)
        {
            foreach (DataGridViewRow row in gridProgress.Rows)
            {
                if (row.Tag is MergedTaskRow mergedRow)
                {
                    if (onlyChanged)
                    {
                        mergedRow.IsSelected = FieldProgressMergeGuard.ShouldAutoSelectRow(
                            mergedRow.MatchedTask != null,
                            mergedRow.CurrentPercent,
                            mergedRow.Submission.FieldPercent,
                            mergedRow.HasBOQDiff);
                    }
                    else if (all.HasValue)
                    {
                        // Unmatched rows are never selected through this path, even when all is
                        // true.
                        mergedRow.IsSelected = all.Value && (mergedRow.MatchedTask != null);
                    }
                    row.Cells["colChk"].Value = mergedRow.IsSelected;
                }
            }
            UpdateButtonStates();
        }

        /// <summary>
        /// Derives button enablement and captions from _allRows and from the loading, merging and
        /// active-project checks. Call it after any change to IsSelected or to those flags.
        /// </summary>
        private void UpdateButtonStates()
        {
            // Returns early when called before the buttons are created.
            if (btnApply == null) return;

            bool anyMatched = _allRows.Any(r => r.IsSelected && r.MatchedTask != null);
            bool syncAttachments = chkSyncAttachments != null && chkSyncAttachments.Checked
                && _cachedAttachSummary != null && _cachedAttachSummary.Count > 0;
            bool actionable = !_isLoadingCloud && !_isMerging && IsOriginalProjectActive();
            // Apply is enabled for at least one selected matched row, or, with no rows selected,
            // when a cloud project is loaded and attachment sync is checked with a non-empty
            // cached summary.
            btnApply.Enabled = actionable && (anyMatched || ((_cloudProject != null) && syncAttachments));

            if (btnReject != null)
            {
                // Counts selected rows whose submission has a positive Id, whether or not they
                // matched a task. For example, three selected rows, one with Id 0, give "(2)".
                int selectedRejectable = _allRows.Count(r => r.IsSelected && r.Submission != null && r.Submission.Id > 0);
                btnReject.Enabled = actionable && (_cloudProject != null) && (selectedRejectable > 0);
                btnReject.Text = selectedRejectable > 0
                    ? $"↩ Request Revision ({selectedRejectable})"
                    : "↩ Request Revision";
            }

            int selectedCount = _allRows.Count(r => r.IsSelected && r.MatchedTask != null);
            // Caption priority is task count first, then the attachments-only wording, then the
            // plain default.
            if (selectedCount > 0)
            {
                btnApply.Text = $"📥 Pull Progress ({selectedCount} tasks)";
            }
            else if (syncAttachments)
            {
                btnApply.Text = "📥 Pull Attachments into MPP";
            }
            else
            {
                btnApply.Text = "📥 Pull Progress into MPP";
            }
        }

        private void GridProgress_SelectionChanged(object sender, EventArgs e)
        {
            // Only the first selected row is described. The notes line joins the status, quantity,
            // photo and match segments in that order, and empty segments drop out.
            if (gridProgress.SelectedRows.Count > 0)
            {
                var selectedRow = gridProgress.SelectedRows[0];
                if (selectedRow.Tag is MergedTaskRow mergedRow)
                {
                    int photoCount = mergedRow.Submission.Photos != null && mergedRow.Submission.Photos.Count > 0 ? mergedRow.Submission.Photos.Count : mergedRow.Submission.PhotosCount;
                    string photoMsg = photoCount > 0 ? $" | 📷 {photoCount} site photo(s)" : "";
                    string matchMsg = mergedRow.MatchedTask != null ? $" | MPP UniqueID: {mergedRow.MatchedTask.UniqueID}" : " | (Task not found in active MPP)";
                    // A delay label wins over the behind-schedule warning, and a missing
                    // DelayReason shows as "Site condition".
                    string statusMsg = !string.IsNullOrWhiteSpace(mergedRow.Submission.DelayLabel) ? $" | 🚨 Delay: {mergedRow.Submission.DisplayDelay} (Reason: {mergedRow.Submission.DelayReason ?? "Site condition"})" : (mergedRow.Variance < -0.001 ? " | ⚠️ Progress behind schedule" : "");
                    string qtyMsg = mergedRow.Submission.HasQuantityTracking ? " | 📐 BOQ: " + mergedRow.Submission.DisplayQuantity : "";

                    txtDetailNotes.Text = $"[{mergedRow.Submission.TaskName}] Notes: {mergedRow.Submission.Notes ?? "No notes"}{statusMsg}{qtyMsg}{photoMsg}{matchMsg}";
                    RenderPhotoProofStrip(mergedRow.Submission);
                }
            }
            else
            {
                // With nothing selected, the photo strip is cleared but the notes box keeps its
                // previous text.
                RenderPhotoProofStrip(null);
            }
        }

        private void GridProgress_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks have a RowIndex of -1 and are ignored. Only a data cell in the photos
            // column opens the viewer, at the first photo.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && gridProgress.Columns[e.ColumnIndex].Name == "colPhotos")
            {
                var row = gridProgress.Rows[e.RowIndex];
                // A row whose count came only from PhotosCount, with no Photos list, does nothing
                // when clicked.
                if (row.Tag is MergedTaskRow mergedRow && mergedRow.Submission != null && mergedRow.Submission.Photos != null && mergedRow.Submission.Photos.Count > 0)
                {
                    OpenPhotoViewer(mergedRow.Submission, 0);
                }
            }
        }

        /// <summary>
        /// Lays photo cards left to right at DPI-scaled positions. At scale 1.0 each card is 68 by
        /// 50 with an 8-pixel gap, so card i starts at x = i * 76.
        /// </summary>
        private void RenderPhotoProofStrip(FieldProgressItemDto sub)
        {
            if (pnlPhotoStrip == null) return;
            // Suspended layout is resumed on both exit paths below, including the early return for
            // no photos.
            pnlPhotoStrip.SuspendLayout();
            var oldCards = pnlPhotoStrip.Controls.Cast<Control>().Where(c => c != lblNoPhotos).ToList();
            pnlPhotoStrip.Controls.Clear();
            DisposePhotoStripCards(oldCards);

            if (sub == null || sub.Photos == null || sub.Photos.Count == 0)
            {
                lblNoPhotos.Text = "No site photo evidence attached for this task.";
                // The shared label is added back because the Clear above removed it along with the
                // old cards.
                pnlPhotoStrip.Controls.Add(lblNoPhotos);
                pnlPhotoStrip.ResumeLayout(true);
                return;
            }

            float scale = WinFormsDpiHelper.GetScaleFactor(pnlPhotoStrip);
            int cardW = WinFormsDpiHelper.Scale(scale, 68);
            int cardH = WinFormsDpiHelper.Scale(scale, 50);
            int gap = WinFormsDpiHelper.Scale(scale, 8);
            int pad = WinFormsDpiHelper.Scale(scale, 2);
            int currentX = 0;

            for (int i = 0; i < sub.Photos.Count; i++)
            {
                // Copied to a local so each click handler captures its own index; the for-loop
                // variable is shared by all iterations.
                int photoIndex = i;
                var photo = sub.Photos[i];

                var card = new Panel
                {
                    Location = new Point(currentX, pad),
                    Size = new Size(cardW, cardH),
                    BackColor = Color.FromArgb(241, 245, 249),
                    Cursor = Cursors.Hand
                };
                card.Paint += (s, pe) =>
                {
                    using (var p = new Pen(Color.FromArgb(203, 213, 225), 1))
                    {
                        // Drawn at Width-1 and Height-1 so the right and bottom border lines fall
                        // inside the card.
                        pe.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                    }
                };

                var pic = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.FromArgb(15, 23, 42),
                    Cursor = Cursors.Hand
                };

                // Thumbnails download off the UI thread, and the image is marshalled back with
                // BeginInvoke. The disposal checks skip the assignment when the dialog or picture
                // box is gone, and failures are swallowed, leaving the dark background.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var thumb = await CloudSyncApiClient.FetchPhotoAsync(photo, null, null);
                        if (thumb != null && !this.IsDisposed && !pic.IsDisposed)
                        {
                            pic.BeginInvoke(new Action(() =>
                            {
                                if (pic.IsDisposed) thumb.Dispose();
                                else pic.Image = thumb;
                            }));
                        }
                    }
                    catch { }
                });

                // The card and its docked picture box share one action, so a click anywhere on the
                // card opens the viewer at this photo.
                Action clickAction = () => OpenPhotoViewer(sub, photoIndex);
                card.Click += (s, ev) => clickAction();
                pic.Click += (s, ev) => clickAction();

                // For the second of five photos this reads "Photo 2 of 5 (Click to inspect)",
                // followed by the caption on a new line if there is one.
                string tip = $"Photo {photoIndex + 1} of {sub.Photos.Count} (Click to inspect)";
                if (!string.IsNullOrWhiteSpace(photo.Caption))
                {
                    tip += "\n" + photo.Caption;
                }
                // Skipped without error when no tooltip component exists.
                _photoToolTip?.SetToolTip(card, tip);
                _photoToolTip?.SetToolTip(pic, tip);

                card.Controls.Add(pic);
                pnlPhotoStrip.Controls.Add(card);
                currentX += cardW + gap;
            }
            pnlPhotoStrip.ResumeLayout(true);
        }

        private static void DisposePhotoStripCards(System.Collections.Generic.List<Control> cards)
        {
            foreach (var c in cards)
            {
                foreach (var pb in c.Controls.OfType<PictureBox>())
                {
                    var img = pb.Image;
                    pb.Image = null;
                    img?.Dispose();
                }
                c.Dispose();
            }
        }

        private void OpenPhotoViewer(FieldProgressItemDto sub, int initialIndex = 0)
        {
            // Submissions without a loaded Photos list are ignored. Otherwise the viewer is shown
            // modally over this dialog and disposed when it closes.
            if (sub == null || sub.Photos == null || sub.Photos.Count == 0) return;
            using (var viewer = new SitePhotoProofViewerForm(
                sub.Photos,
                initialIndex,
                sub.TaskName,
                sub.Wbs,
                sub.FieldPercent,
                sub.SubmittedBy + " (" + sub.SubmitterRole + ")",
                sub.StatusDate))
            {
                viewer.ShowDialog(this);
            }
        }

        /// <summary>
        /// Multi-line WinForms prompt for revision instructions. Returns null when cancelled.
        /// </summary>
        private string PromptRevisionReasonWinForms(int selectedCount)
        {
            using (var prompt = new Form())
            {
                prompt.SuspendLayout();
                prompt.Text = "Request Field Progress Revision";
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.BackColor = Color.White;
                WinFormsDpiHelper.ConfigureDpiContainer(prompt);
                prompt.ClientSize = new Size(460, 206);

                var lblInstr = new Label
                {
                    Text = $"Enter revision instructions for {selectedCount} selected item(s):",
                    Location = new Point(16, 14),
                    Size = new Size(428, 22),
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(15, 23, 42)
                };

                // Pre-filled with default instructions, so confirming without editing sends that
                // text.
                var txtMsg = new TextBox
                {
                    Multiline = true,
                    Location = new Point(16, 42),
                    Size = new Size(428, 92),
                    Font = new Font("Segoe UI", 9.5f),
                    Text = "Please verify quantities and upload clearer site photo.",
                    BorderStyle = BorderStyle.FixedSingle
                };

                Button btnCancel = new Button()
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Size = new Size(96, 32),
                    Location = new Point(216, 152),
                    Font = new Font("Segoe UI", 9)
                };

                Button btnConfirm = new Button()
                {
                    Text = "Request Revision",
                    DialogResult = DialogResult.OK,
                    Size = new Size(124, 32),
                    Location = new Point(320, 152),
                    BackColor = Color.FromArgb(220, 38, 38),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold)
                };
                btnConfirm.FlatAppearance.BorderSize = 0;

                prompt.Controls.Add(lblInstr);
                prompt.Controls.Add(txtMsg);
                prompt.Controls.Add(btnCancel);
                prompt.Controls.Add(btnConfirm);
                // The text box does not accept Enter, so pressing Enter confirms the prompt, and
                // Escape cancels it.
                prompt.AcceptButton = btnConfirm;
                prompt.CancelButton = btnCancel;
                prompt.ResumeLayout(false);
                prompt.PerformLayout();

                // Confirming returns the trimmed text, which is empty if the user cleared the box.
                // Cancel, Escape or closing the window returns null, so callers must tell empty
                // apart from null.
                string result = prompt.ShowDialog(this) == DialogResult.OK ? (txtMsg.Text ?? string.Empty).Trim() : null;
                lblInstr.Font.Dispose();
                txtMsg.Font.Dispose();
                btnCancel.Font.Dispose();
                btnConfirm.Font.Dispose();
                return result;
            }
        }

        // ------------------------------------------------------------------
        // Dispose + COM tracking helpers
        // ------------------------------------------------------------------
        private void ReleaseHeldTaskRcws()
        {
            // Releases every tracked task wrapper and empties the list, so a second call has
            // nothing to release.
            foreach (var t in _heldTaskRcws)
            {
                EVTAREL.Scheduler.Utilities.ComReleaseHelper.ReleaseComObject(t);
            }
            _heldTaskRcws.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            // Managed resources are released only on the explicit dispose path, before the base
            // form disposes its controls.
            if (disposing)
            {
                ReleaseHeldTaskRcws();
                if (_gridBoldFont != null)
                {
                    _gridBoldFont.Dispose();
                    // Nulled after disposal so a later ApplyGridFilter call creates a new font
                    // instead of using a disposed one.
                    _gridBoldFont = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the measured caption width plus padH, but never less than the scaled minBasePx.
        /// For example, a 90-pixel caption with padH 24 gives 114, which is used only if it exceeds
        /// that floor.
        /// </summary>
        private static int PullProgressMeasureButtonWidth(PillButton btn, int minBasePx, float scale, int padH)
        {
            Size txt = TextRenderer.MeasureText(btn.Text ?? string.Empty, btn.Font);
            return Math.Max(WinFormsDpiHelper.Scale(scale, minBasePx), txt.Width + padH);
        }

        private sealed class AiPhotoScanSessionMeta
        {
            public string ScheduleFilename { get; set; }
            public string PhotoThumbDataUrl { get; set; }
            public string AiSummary { get; set; }
            public string StatusDate { get; set; }
        }
    }
}
