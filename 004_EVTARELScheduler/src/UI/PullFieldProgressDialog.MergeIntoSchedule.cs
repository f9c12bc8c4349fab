/*
 * Merges the checked field progress rows, and optionally drawing attachments, into the open
 * Microsoft Project schedule when the merge button is clicked. The handler first syncs checkbox
 * state into each row's MergedTaskRow tag and checks its preconditions. It then asks for
 * confirmation and suspends screen updating, alerts and automatic calculation while it writes task
 * fields. Afterwards it restores those settings and recalculates. When acknowledgement is
 * requested, it saves the schedule and confirms the merged submission ids to the cloud service. It
 * then stores any AI photo-scan evidence, refreshes the add-in's panes and closes. The _isMerging
 * flag and IsOriginalProjectActive checks guard every step that can yield to the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        /// <summary>
        /// Click handler for the merge button. The merge runs on the UI thread, and the only awaits
        /// are the two cloud calls at the end, so every COM write to Project happens before control
        /// first returns to the caller.
        /// </summary>
        private async System.Threading.Tasks.Task btnSync_Click(object sender, EventArgs e)
        {
            // Re-entrancy guard: the loops below pump messages with Application.DoEvents, so a
            // second click could otherwise start a nested merge while the first is still writing
            // tasks.
            if (_isLoadingCloud || _isMerging)
                return;

            // The dialog is bound to the schedule in _project; merging while another schedule is
            // active would write rows matched against one file into tasks of another.
            if (!IsOriginalProjectActive())
            {
                EvtarelLuxuryDialog.Show(
                    this,
                    "Reopen Pull Progress for the active schedule.",
                    "EVTAREL Cloud Sync",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Flush any in-flight checkbox edit into the row tag BEFORE we read it.
            // Without this, clicking a checkbox and immediately clicking MERGE can
            // read the stale pre-click value, leaving data-updated tasks un-queued.
            foreach (DataGridViewRow row in gridProgress.Rows)
            {
                // Rows without a MergedTaskRow tag are not merge candidates and are skipped.
                var rowTag = row.Tag as MergedTaskRow;
                if (rowTag == null) continue;
                // Only a real bool is copied; a null or non-bool cell value leaves the tag's
                // previous IsSelected unchanged.
                object v = row.Cells["colChk"].Value;
                if (v is bool bv)
                    rowTag.IsSelected = bv;
            }

            // Collect selected rows — exactly those the manager has checked.
            var selectedRows = _allRows.Where(r => r.IsSelected && r.MatchedTask != null).ToList();
            // Acknowledgement is only meaningful for rows whose submission has a positive Id; rows
            // with Id 0 or less are merged locally but never sent to the server.
            bool acknowledgeOnServer = chkAckOnServer.Checked &&
                selectedRows.Any(row => row.Submission.Id > 0);
            // Acknowledgement later depends on Project confirming a save. Requiring an
            // already-saved, writable schedule here means that save covers only this merge's
            // edits.
            if (_project.ReadOnly ||
                (acknowledgeOnServer && !_project.Saved))
            {
                EvtarelCornerToast.ShowInfo(
                    "EVTAREL Cloud Sync",
                    "Open a writable schedule and save existing changes before acknowledging progress.",
                    this,
                    3200);
                return;
            }
            // Attachments are applied only when the option is checked and the cached per-task
            // count summary holds at least one entry.
            bool applyDrawingAttachments = chkSyncAttachments.Checked && _cachedAttachSummary != null && _cachedAttachSummary.Count > 0;
            var cloudProject = _cloudProject;

            // Without a cloud project, the handler returns without a message whenever attachments
            // or server-backed rows are involved, so only purely local rows can be merged.
            if (cloudProject == null)
            {
                if (applyDrawingAttachments ||
                    selectedRows.Any(row => row.Submission.Id > 0))
                {
                    return;
                }
            }
            // Nothing to merge and no attachments: show a toast and stop before any Project
            // settings are touched.
            if (selectedRows.Count == 0 && !applyDrawingAttachments)
            {
                EvtarelCornerToast.ShowInfo("EVTAREL Cloud Sync", "Please select at least one matched progress task or ensure drawing attachments are available to apply.", this, 3200);
                return;
            }

            // Sums counts across all keyed tasks; for example, a summary of {"1.1": 3, "1.2": 2}
            // previews 5 attachments on 2 tasks.
            int totalAttachmentCountPreview = _cachedAttachSummary != null ? _cachedAttachSummary.Values.Sum() : 0;

            // The confirmation text lists only the options that will actually run, so its lines
            // mirror the checkbox conditions used in the merge loop below.
            string confirmMsg = "Apply cloud updates to Microsoft Project?\n\n";
            if (selectedRows.Count > 0)
            {
                confirmMsg += $"• Field Progress: {selectedRows.Count} tasks will be updated.\n" +
                              "  - Percent Complete will match site reports.\n" +
                              (chkUpdateText2.Checked ? "  - EVTAREL Custom Field Text2 (Actual %) will be formatted.\n" : "") +
                              (chkUpdateBOQ != null && chkUpdateBOQ.Checked ? "  - EVTAREL BOQ Fields (Number5 Total, Number6 Done, Number7 Rem, Text7) will be updated.\n" : "") +
                              (chkAppendNotes.Checked ? "  - Site engineer notes will be recorded in Task Notes.\n" : "") +
                              (acknowledgeOnServer ? "  - The schedule will be saved before cloud acknowledgement.\n" : "");
            }
            if (applyDrawingAttachments)
            {
                confirmMsg += $"• Drawing Attachments: {totalAttachmentCountPreview} attachments ({_cachedAttachSummary.Count} tasks) — links synced into Notes + Hyperlink.\n";
            }

            // Declining the confirmation returns before any state is changed, so no cleanup is
            // needed on this path.
            if (EvtarelLuxuryDialog.Show(confirmMsg, "Confirm Cloud Sync", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Rechecked because the user could switch the active schedule while the modal
            // confirmation was open.
            if (!IsOriginalProjectActive())
                return;

            // The flag is set before UpdateButtonStates so the buttons reflect the merge state;
            // together with the guard at the top, it blocks clicks delivered through DoEvents.
            _isMerging = true;
            UpdateButtonStates();

            // Cancel stays disabled until the finally block, so the dialog cannot be closed in the
            // middle of a write loop.
            btnCancel.Enabled = false;
            this.prgLoading.Visible = true;
            lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
            lblStatusMessage.Text = "Applying cloud updates to Microsoft Project...";

            int appliedCount = 0;
            int totalAttachmentTaskCount = 0;
            HashSet<int> appliedSubmissionIds = new HashSet<int>();

            // Falls back to the schedule's own Application when the add-in global is unavailable;
            // app can still be null, and every use below is guarded.
            var app = Globals.ThisAddIn?.Application ?? _project?.Application;
            // These defaults are what the finally block restores if reading the current setting
            // throws.
            bool prevScreenUpdating = true;
            bool prevDisplayAlerts = true;
            PjCalculation prevCalculation = PjCalculation.pjAutomatic;
            // Each setting sits in its own try so that one failing property cannot keep the others
            // from being saved and changed.
            try
            {
                if (app != null)
                {
                    prevScreenUpdating = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                }
            }
            catch { }
            try
            {
                if (app != null)
                {
                    prevDisplayAlerts = app.DisplayAlerts;
                    app.DisplayAlerts = false;
                }
            }
            catch { }
            try
            {
                if (app != null)
                {
                    prevCalculation = app.Calculation;
                    // Manual calculation avoids a reschedule after every field write; a single
                    // CalculateProject call runs after the settings are restored.
                    app.Calculation = PjCalculation.pjManual;
                }
            }
            catch { }

            // Outer try: any exception, including the active-schedule checks that throw, lands in
            // the error handler that reports the message and leaves the dialog open.
            try
            {
                // Probe whether Text2 and Number7 are formula-driven - if so,
                // they are not written directly.
                bool text2IsFormula = false;
                // A field driven by a formula would reject or ignore direct values, so each write
                // below is skipped when its field carries a formula.
                bool number7IsFormula = false;
                if (app != null)
                {
                    try
                    {
                        // A non-blank formula string marks the field as formula-driven; if the
                        // probe throws, the field is treated as writable.
                        string f = app.CustomFieldGetFormula(PjCustomField.pjCustomTaskText2);
                        text2IsFormula = !string.IsNullOrWhiteSpace(f);
                    }
                    catch { }
                    try
                    {
                        string f = app.CustomFieldGetFormula(PjCustomField.pjCustomTaskNumber7);
                        number7IsFormula = !string.IsNullOrWhiteSpace(f);
                    }
                    catch { }
                }

                // The finally attached to this try restores the screen, alert and calculation
                // settings even when the loops throw part-way through.
                try
                {
                    // Verify BOQ custom fields are correctly configured before merging
                    if (chkUpdateBOQ != null && chkUpdateBOQ.Checked)
                    {
                        // BOQ fields are only checked when at least one selected submission
                        // carries quantity data, either explicit tracking or a positive total.
                        bool hasQuantitySubmission = selectedRows.Any(r => r.Submission.HasQuantityTracking || (r.Submission.TotalQuantity.HasValue && r.Submission.TotalQuantity.Value > 0));
                        if (hasQuantitySubmission)
                        {
                            try
                            {
                                // Failures while configuring the fields are ignored; the merge
                                // continues with whatever field setup already exists.
                                CustomFieldFormulaService.EnsureBOQFieldsConfigured(Globals.ThisAddIn?.Application);
                                // Re-probe after conversion to see if Number7 formula was cleared
                                if (app != null)
                                {
                                    try
                                    {
                                        // The configuration step may remove the Number7 formula,
                                        // so the probe is repeated to decide whether Remaining can
                                        // now be written.
                                        string f = app.CustomFieldGetFormula(PjCustomField.pjCustomTaskNumber7);
                                        number7IsFormula = !string.IsNullOrWhiteSpace(f);
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }

                    // Each selected row writes only to its own matched task; rows whose task is a
                    // summary are skipped and not counted.
                    for (int wi = 0; wi < selectedRows.Count; wi++)
                    {
                        var r = selectedRows[wi];
                        var t = r.MatchedTask;
                        // Summary tasks are skipped
                        if (t == null || t.Summary) continue;

                        // Update actual % number (standard MS Project %)
                        short newPct = (short)Math.Max(0, Math.Min(100, Math.Round(r.Submission.FieldPercent)));
                        // newPct is rounded then clamped to 0–100: 104.6 becomes 100 and -3
                        // becomes 0. Math.Round uses banker's rounding, so 62.5 becomes 62 and
                        // 63.5 becomes 64.
                        try
                        {
                            // PercentComplete comes back as an object, so it is converted before
                            // comparing; writing only on change avoids touching tasks that already
                            // match.
                            if (Convert.ToInt32(t.PercentComplete) != newPct)
                            {
                                t.PercentComplete = newPct;
                            }
                        }
                        catch
                        {
                            // If reading or converting the current value throws, the new value is
                            // written without a comparison.
                            t.PercentComplete = newPct;
                        }

                        // Update the EVTAREL Text2 field with the formatted percent
                        if (chkUpdateText2.Checked && !text2IsFormula)
                        {
                            // Text2 holds the percent as formatted text; errors are swallowed so
                            // the remaining fields of this task are still written.
                            try
                            {
                                string text2Val = FieldProgressMergeGuard.FormatPercentForText2(r.Submission.FieldPercent);
                                // The existing value is trimmed before an ordinal comparison, so
                                // stray whitespace alone does not cause a rewrite.
                                if (!string.Equals((t.Text2 ?? "").Trim(), text2Val, StringComparison.Ordinal))
                                {
                                    t.Text2 = text2Val;
                                }
                            }
                            catch { }
                        }

                        // Update BOQ / Quantity fields
                        if (chkUpdateBOQ != null && chkUpdateBOQ.Checked)
                        {
                            // Quantity fields are written when the submission tracks quantity, has
                            // a positive total, or reports a positive resolved actual quantity
                            // even without a total.
                            if (r.Submission.HasQuantityTracking || (r.Submission.TotalQuantity.HasValue && r.Submission.TotalQuantity.Value > 0) || r.Submission.ResolvedActualQuantity > 0)
                            {
                                try
                                {
                                    // Number5 keeps its previous value when the submission has no
                                    // total.
                                    if (r.Submission.TotalQuantity.HasValue)
                                    {
                                        t.Number5 = r.Submission.TotalQuantity.Value; // Total Quantity
                                    }
                                    
                                    // Number6 is always written inside this branch, including
                                    // zero.
                                    double actualDone = r.Submission.ResolvedActualQuantity;
                                    t.Number6 = actualDone; // Actual Done

                                    // Only write Number7 Remaining when the total is known.
                                    if (r.Submission.TotalQuantity.HasValue && !number7IsFormula)
                                    {
                                        // Remaining is clamped at zero: total 100 with 120 done
                                        // writes 0, not -20.
                                        t.Number7 = Math.Max(0.0, r.Submission.TotalQuantity.Value - actualDone);
                                    }
                                    
                                    // Update BOQ progress text string in Text7
                                    string unit = string.IsNullOrWhiteSpace(r.Submission.Unit) ? "" : " " + r.Submission.Unit;
                                    // Text7 formats, with up to two decimals in the current
                                    // culture: 120 done of 100 m gives "120 / 100 m (+20 m
                                    // overrun)"; 40 of 100 m gives "40 / 100 m"; with no positive
                                    // total, 37.5 done gives "37.5 m".
                                    if (r.Submission.TotalQuantity.HasValue && r.Submission.TotalQuantity.Value > 0)
                                    {
                                        if (actualDone > r.Submission.TotalQuantity.Value)
                                        {
                                            double overrun = actualDone - r.Submission.TotalQuantity.Value;
                                            t.Text7 = $"{actualDone:0.##} / {r.Submission.TotalQuantity.Value:0.##}{unit} (+{overrun:0.##}{unit} overrun)";
                                        }
                                        else
                                        {
                                            t.Text7 = $"{actualDone:0.##} / {r.Submission.TotalQuantity.Value:0.##}{unit}";
                                        }
                                    }
                                    else
                                    {
                                        t.Text7 = $"{actualDone:0.##}{unit}";
                                    }

                                    // Copy the BOQ text into the "Quantity" field if present
                                    try
                                    {
                                        if (app != null)
                                        {
                                            // The field named "Quantity" is looked up by name; if
                                            // the lookup or the write throws, only this copy is
                                            // skipped and Text7 keeps its value.
                                            PjField qField = app.FieldNameToFieldConstant("Quantity", PjFieldType.pjTask);
                                            t.SetField(qField, t.Text7);
                                        }
                                    }
                                    catch { }
                                }
                                catch { }
                            }
                        }

                        // Update Text6 delay root cause category
                        if (!string.IsNullOrWhiteSpace(r.Submission.DelayCategory) || (r.Variance < -0.001))
                        {
                            // Text6 is written when a delay category is reported or the row's
                            // variance is below -0.001; the small tolerance keeps a near-zero
                            // variance from counting as a delay.
                            try
                            {
                                // The category comparison is ordinal with null treated as empty,
                                // so a null formatted value only clears a non-empty Text6.
                                string newDelayVal = r.Submission.FormattedDelayText6;
                                if (!string.Equals(t.Text6 ?? "", newDelayVal ?? "", StringComparison.Ordinal))
                                {
                                    t.Text6 = newDelayVal;
                                }
                            }
                            catch { }
                        }

                        // Update Note
                        if (chkAppendNotes.Checked && !string.IsNullOrWhiteSpace(r.Submission.Notes))
                        {
                            // Notes are appended, not replaced: each merge adds a new line
                            // starting with "[Site Update", and merging the same submission again
                            // appends it again.
                            try
                            {
                                // The leading newline and bracket matter below: the attachments
                                // block rebuild treats "\n[" as the start of the next block, so
                                // these site-update lines survive it.
                                string addedNote = $"\n[Site Update {r.Submission.StatusDate} by {r.Submission.SubmittedBy}]: {r.Submission.Notes}";
                                if (!string.IsNullOrWhiteSpace(r.Submission.DelayLabel))
                                {
                                    addedNote += " | Delay Root Cause: " + r.Submission.DisplayDelay;
                                }
                                if (r.Submission.HasQuantityTracking)
                                {
                                    addedNote += " | BOQ Done: " + r.Submission.DisplayQuantity;
                                }
                                // Concatenation with a null Notes value yields just the added
                                // text.
                                t.Notes = t.Notes + addedNote;
                            }
                            catch { }
                        }

                        // appliedCount counts every non-summary row that reaches here, even if
                        // some of its field writes failed silently inside their own catches.
                        appliedCount++;
                        // Only positive ids are collected, matching the acknowledgement rule used
                        // earlier.
                        if (r.Submission.Id > 0)
                        {
                            appliedSubmissionIds.Add(r.Submission.Id);
                        }

                        // Every 20 rows the UI is pumped and the active schedule rechecked. With
                        // 45 rows this happens after rows 20 and 40. A throw here leaves the
                        // earlier rows' edits in place.
                        if (appliedCount % 20 == 0)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            if (!IsOriginalProjectActive())
                            {
                                throw new InvalidOperationException("The active schedule changed. Reopen Pull Field Progress for the intended schedule.");
                            }
                        }
                    }

                    // Apply drawing attachments (Text8 badge plus native Notes/Hyperlink)
                    if (applyDrawingAttachments && _project != null && _project.Tasks != null)
                    {
                        // Item1 of the auth tuple is used as the service base address; the
                        // trailing slash is trimmed so the paths joined below never get a doubled
                        // slash.
                        var auth = CloudSyncApiClient.GetEffectiveAuth();
                        string baseUrl = auth.Item1.TrimEnd('/');

                        // Attachments are applied across every task in the schedule, not only the
                        // selected rows.
                        Tasks allTasks = _project.Tasks;
                        int processedTasks = 0;
                        try
                        {
                            foreach (Microsoft.Office.Interop.MSProject.Task task in allTasks)
                            {
                                // Blank rows in a Project task list come back as null entries in
                                // the collection.
                                if (task == null) continue;

                                try
                                {
                                    // The attachment key is the WBS code, falling back to the
                                    // outline number and then the task ID; a task with none of
                                    // these is skipped.
                                    string taskWbs = null;
                                    try { taskWbs = task.WBS; } catch { }
                                    if (string.IsNullOrWhiteSpace(taskWbs))
                                    {
                                        try { taskWbs = task.OutlineNumber; } catch { }
                                    }
                                    if (string.IsNullOrWhiteSpace(taskWbs))
                                    {
                                        try { taskWbs = task.ID.ToString(); } catch { }
                                    }

                                    if (string.IsNullOrWhiteSpace(taskWbs)) continue;

                                    // Check if this task has drawing files (by WBS key, then by ID)
                                    List<DrawingAttachmentDto> drawingsForTask = null;
                                    // The drawing lists are tried by WBS key, then by task ID. If
                                    // _cachedTaskDrawings is null, drawingsForTask stays null and
                                    // the count-only branch below is used.
                                    if (_cachedTaskDrawings != null && !_cachedTaskDrawings.TryGetValue(taskWbs, out drawingsForTask))
                                    {
                                        _cachedTaskDrawings.TryGetValue(task.ID.ToString(), out drawingsForTask);
                                    }
                                    int taskCount = 0;
                                    // The count summary is looked up with the same WBS-then-ID
                                    // fallback and drives the count-only branch.
                                    if (_cachedAttachSummary.TryGetValue(taskWbs, out int tCount))
                                    {
                                        taskCount = tCount;
                                    }
                                    else if (_cachedAttachSummary.TryGetValue(task.ID.ToString(), out int tCount2))
                                    {
                                        taskCount = tCount2;
                                    }

                                    // Full metadata branch: badge, hyperlink and a notes block,
                                    // all built from the cached drawing list.
                                    if (drawingsForTask != null && drawingsForTask.Count > 0)
                                    {
                                        try
                                        {
                                            // URLs are built one per drawing, in list order. A
                                            // blank FileUrl gets a viewer path chosen by IsPdf. A
                                            // URL starting with "http" is kept as is. A relative
                                            // path like "/uploads/a.pdf" is joined as baseUrl plus
                                            // "/uploads/a.pdf".
                                            var perDrawingUrls = drawingsForTask
                                                .Select(d => {
                                                    if (string.IsNullOrWhiteSpace(d.FileUrl))
                                                    {
                                                        return d.IsPdf
                                                            ? $"{baseUrl}/static/pdf-viewer/index.html?drawing_id={d.Id}"
                                                            : $"{baseUrl}/api/drawings/{d.Id}/view";
                                                    }
                                                    return d.FileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                                                        ? d.FileUrl
                                                        : $"{baseUrl}/{d.FileUrl.TrimStart('/')}";
                                                })
                                                .ToList();

                                            // Text8 badge (📎 N)
                                            string attachText = $"📎 {drawingsForTask.Count}";
                                            // The badge shows the number of drawings in the list,
                                            // not the count from the summary.
                                            string oldT8 = null;
                                            try { oldT8 = task.Text8; } catch { }
                                            if (!string.Equals((oldT8 ?? "").Trim(), attachText, StringComparison.Ordinal))
                                            {
                                                task.Text8 = attachText;
                                            }

                                            // Index 0 is present because this branch requires at
                                            // least one drawing.
                                            string firstUrl = perDrawingUrls[0];

                                            // Native Hyperlink: points at the first attachment; the text names it
                                            // and how many more there are.
                                            string hyperText = drawingsForTask.Count == 1
                                                ? (!string.IsNullOrWhiteSpace(drawingsForTask[0].Filename) ? drawingsForTask[0].Filename : firstUrl)
                                                : (!string.IsNullOrWhiteSpace(drawingsForTask[0].Filename)
                                                    ? $"{drawingsForTask[0].Filename} (+{drawingsForTask.Count - 1} more)"
                                                    : $"{drawingsForTask.Count} Attachments");

                                            // Hyperlink text examples: one drawing named A.pdf
                                            // gives "A.pdf"; three drawings with the first named
                                            // A.pdf give "A.pdf (+2 more)"; a first drawing with
                                            // no filename gives "3 Attachments", or the URL itself
                                            // when there is only one.
                                            string oldAct = null;
                                            string oldTxt = null;
                                            try { oldAct = task.HyperlinkAddress; } catch { }
                                            try { oldTxt = task.Hyperlink; } catch { }
                                            // Address and text are compared trimmed and written
                                            // separately, so an unchanged link causes no write.
                                            if (!string.Equals((oldAct ?? "").Trim(), firstUrl, StringComparison.Ordinal))
                                            {
                                                task.HyperlinkAddress = firstUrl;
                                            }
                                            if (!string.Equals((oldTxt ?? "").Trim(), hyperText, StringComparison.Ordinal))
                                            {
                                                task.Hyperlink = hyperText;
                                            }

                                            // Append a compact attachments block to Notes (idempotent)
                                            try
                                            {
                                                // The notes block is rebuilt rather than appended,
                                                // so repeated merges replace the previous
                                                // attachments list instead of stacking copies.
                                                string oldNote = task.Notes ?? "";
                                                string marker = "[EVTAREL Attachments]";

                                                // Strip any previous attachments block before rebuilding
                                                string baseNote = oldNote;
                                                // The marker is matched case-insensitively, so a
                                                // block whose heading was retyped in another case is
                                                // still found and replaced.
                                                int markerIdx = baseNote.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                                                if (markerIdx >= 0)
                                                {
                                                    // Find the start of the next bracketed block so we
                                                    // preserve later non-attachment content in the Note
                                                    int nextBlock = baseNote.IndexOf("\n[", markerIdx + marker.Length);
                                                    // The old block ends at the next line starting with
                                                    // "[", such as a site-update entry, and that later
                                                    // text is kept after the cut.
                                                    if (nextBlock > markerIdx)
                                                    {
                                                        baseNote = baseNote.Substring(0, markerIdx).TrimEnd()
                                                                   + "\n"
                                                                   + baseNote.Substring(nextBlock).TrimStart();
                                                    }
                                                    else
                                                    {
                                                        // With no later bracketed block, everything from the
                                                        // marker to the end of the note is dropped.
                                                        baseNote = baseNote.Substring(0, markerIdx).TrimEnd();
                                                    }
                                                }

                                                // The rebuilt note is the surviving text followed by
                                                // the marker, with each drawing's filename and URL
                                                // on their own lines at the end.
                                                var notesBuilder = new System.Text.StringBuilder();
                                                if (!string.IsNullOrWhiteSpace(baseNote))
                                                {
                                                    notesBuilder.AppendLine(baseNote.TrimEnd());
                                                }
                                                notesBuilder.AppendLine(marker);
                                                for (int dIdx = 0; dIdx < drawingsForTask.Count; dIdx++)
                                                {
                                                    var drawing = drawingsForTask[dIdx];
                                                    notesBuilder.AppendLine("• " + drawing.Filename);
                                                    notesBuilder.AppendLine("  " + perDrawingUrls[dIdx]);
                                                }
                                                string newNote = notesBuilder.ToString().TrimEnd();

                                                // AppendLine emits Windows line breaks while the
                                                // stored note may use bare newlines, so both sides
                                                // are normalized before comparing and an unchanged
                                                // block is not rewritten.
                                                string normOld = oldNote.Replace("\r\n", "\n").TrimEnd();
                                                string normNew = newNote.Replace("\r\n", "\n").TrimEnd();
                                                if (!string.Equals(normOld, normNew, StringComparison.Ordinal))
                                                {
                                                    task.Notes = newNote;
                                                }
                                            }
                                            catch { }

                                            // Counted only when the branch completes without an
                                            // exception; a failure in the notes step alone is
                                            // caught inside and still counts.
                                            totalAttachmentTaskCount++;
                                        }
                                        catch { }
                                    }
                                    else if (taskCount > 0)
                                    {
                                        // Drawing metadata not yet cached, but attachment count is known.
                                        // Publish the Text8 badge and a hyperlink to the schedule page
                                        // scoped to this task's attachments.
                                        try
                                        {
                                            // Count-only branch: the badge uses the summary count
                                            // because no drawing metadata is cached for this task.
                                            string badgeText = $"📎 {taskCount}";
                                            string oldT8 = null;
                                            try { oldT8 = task.Text8; } catch { }
                                            if (!string.Equals((oldT8 ?? "").Trim(), badgeText, StringComparison.Ordinal))
                                            {
                                                task.Text8 = badgeText;
                                            }

                                            // Without a cached schedule file path, only the badge
                                            // is written, and the task is still counted.
                                            string scheduleFilename = _cachedProjectFilePath;
                                            if (!string.IsNullOrWhiteSpace(scheduleFilename))
                                            {
                                                // The file path and WBS key are escaped with
                                                // Uri.EscapeDataString, so characters such as
                                                // spaces, ampersands or slashes cannot break the
                                                // query string.
                                                string scheduleUrl = $"{baseUrl}/schedule?file={Uri.EscapeDataString(scheduleFilename)}&task_wbs={Uri.EscapeDataString(taskWbs)}&action=attachments";
                                                string hyperVal = $"📎 View {taskCount} Attachment(s)";

                                                string oldAct = null;
                                                string oldTxt = null;
                                                try { oldAct = task.HyperlinkAddress; } catch { }
                                                try { oldTxt = task.Hyperlink; } catch { }

                                                if (!string.Equals((oldAct ?? "").Trim(), scheduleUrl, StringComparison.Ordinal))
                                                {
                                                    task.HyperlinkAddress = scheduleUrl;
                                                }
                                                if (!string.Equals((oldTxt ?? "").Trim(), hyperVal, StringComparison.Ordinal))
                                                {
                                                    task.Hyperlink = hyperVal;
                                                }
                                            }
                                            totalAttachmentTaskCount++;
                                        }
                                        catch { }
                                    }

                                    // Only tasks that reached this point are counted toward the
                                    // pumping interval; tasks skipped for lacking a key are not.
                                    processedTasks++;
                                    if (processedTasks % 20 == 0)
                                    {
                                        System.Windows.Forms.Application.DoEvents();
                                        if (!IsOriginalProjectActive())
                                        {
                                            throw new InvalidOperationException("The active schedule changed. Reopen Pull Field Progress for the intended schedule.");
                                        }
                                    }
                                }
                                finally
                                {
                                    // Each task's COM reference is released in its own finally,
                                    // including when continue or a throw leaves the body early.
                                    ComReleaseHelper.ReleaseComObject(task);
                                }
                            }
                        }
                        finally
                        {
                            ComReleaseHelper.ReleaseComObject(allTasks);
                        }
                    }
                }
                finally
                {
                    // The saved settings are restored in the reverse order of how they were
                    // changed.
                    try { if (app != null) app.Calculation = prevCalculation; } catch { }
                    try { if (app != null) app.DisplayAlerts = prevDisplayAlerts; } catch { }
                    try { if (app != null) app.ScreenUpdating = prevScreenUpdating; } catch { }
                }

                try
                {
                    // Edits were made under manual calculation, so the schedule is recalculated
                    // once here; failures are ignored.
                    _project.Application.CalculateProject();
                }
                catch { }

                // The acknowledgement phase runs only if at least one server-backed submission was
                // applied.
                if (cloudProject != null && acknowledgeOnServer && appliedSubmissionIds.Count > 0)
                {
                    if (!IsOriginalProjectActive())
                    {
                        throw new InvalidOperationException("The active schedule changed. Cloud progress remains unacknowledged.");
                    }

                    lblStatusMessage.Text = "Saving the Microsoft Project schedule...";
                    // The save is only requested when there are unsaved changes, which here are
                    // the merge's own edits because the schedule had to be saved before the merge
                    // began.
                    if (!_project.Saved)
                    {
                        app.FileSave();
                    }
                    // Saved is read again after FileSave; if Project did not record the save, or
                    // the schedule changed, the submissions are not acknowledged.
                    if (!_project.Saved || !IsOriginalProjectActive())
                    {
                        throw new InvalidOperationException("Microsoft Project did not confirm the save. Cloud progress remains unacknowledged.");
                    }

                    // Only applied ids whose rows pass FieldProgressMergeGuard.IsSatisfied are
                    // sent; Distinct collapses rows that share one submission id.
                    var submissionIds = selectedRows
                        .Where(row => appliedSubmissionIds.Contains(row.Submission.Id) && FieldProgressMergeGuard.IsSatisfied(row))
                        .Select(row => row.Submission.Id)
                        .Distinct()
                        .ToList();
                    // All applied ids failing the guard means nothing trustworthy remains to
                    // acknowledge, so the error is reported without calling the service.
                    if (submissionIds.Count == 0)
                    {
                        throw new InvalidOperationException("The saved progress did not match the selected submissions.");
                    }

                    lblStatusMessage.Text = "Acknowledging merged submissions on cloud server...";
                    // The call receives the cloud project's folder name and the filtered id list.
                    bool acknowledged = await CloudSyncApiClient.AcknowledgeFieldProgressAsync(
                        cloudProject.FolderName,
                        submissionIds,
                        null,
                        null,
                        null,
                        true);
                    // A partial acknowledgement still throws: with 5 applied ids and 4 passing the
                    // guard, 4 are acknowledged and the error reports that the rest still need
                    // confirmation.
                    if (!acknowledged ||
                        submissionIds.Count < appliedSubmissionIds.Count)
                    {
                        throw new InvalidOperationException("The schedule was saved. Some submissions still need cloud confirmation.");
                    }
                }

                // Save AI site-photo scan evidence after merge (if any AI submissions were applied)
                var aiApplied = selectedRows.Where(r => r.Submission != null && string.Equals(r.Submission.Status, "ai_photo_scan", StringComparison.OrdinalIgnoreCase)).ToList();
                // Evidence is saved only for rows whose status is "ai_photo_scan" (compared
                // case-insensitively) and only when scan metadata from an earlier scan is
                // available.
                if (aiApplied.Count > 0 && _lastAiPhotoScanMeta != null)
                {
                    try
                    {
                        lblStatusMessage.Text = "Saving verified AI site-photo evidence to cloud...";
                        // TaskId prefers the matched task's UniqueID in invariant culture; OldPct
                        // comes from the row's current percent and NewPct from the field percent,
                        // both rounded and clamped like the merge itself.
                        var aiUpdatesDto = aiApplied.Select(r => new SchedulerPhotoScanSaveUpdateDto
                        {
                            TaskId = r.MatchedTask != null
                                ? r.MatchedTask.UniqueID.ToString(CultureInfo.InvariantCulture)
                                : r.Submission.TaskId.ToString(CultureInfo.InvariantCulture),
                            TaskName = r.MatchedTask != null ? (r.MatchedTask.Name ?? r.Submission.TaskName) : r.Submission.TaskName,
                            OldPct = (int)Math.Max(0, Math.Min(100, Math.Round(r.CurrentPercent))),
                            NewPct = (int)Math.Max(0, Math.Min(100, Math.Round(r.Submission.FieldPercent))),
                            AiReason = r.Submission.Notes ?? string.Empty
                        }).ToList();

                        // Any failure here is swallowed; the schedule edits and acknowledgement
                        // above are unaffected.
                        await PhotoScanApiClient.SavePhotoScanEvidenceAsync(
                            _lastAiPhotoScanMeta.ScheduleFilename,
                            _lastAiPhotoScanMeta.PhotoThumbDataUrl,
                            aiUpdatesDto,
                            _lastAiPhotoScanMeta.AiSummary,
                            _lastAiPhotoScanMeta.StatusDate,
                            null,
                            null,
                            true);
                    }
                    catch
                    {
                        // Ignored; the schedule merge itself has already been applied.
                    }
                }

                // Refresh EVTAREL Grid overlay / badges / pending indicator to reflect merged data.
                try
                {
                    // The dashboard, pending-progress badge and cloud status check are refreshed
                    // so they reflect the merged values; errors here do not fail the merge.
                    var pane = Globals.ThisAddIn?.TaskPaneForm?.TaskPaneControl;
                    if (pane != null)
                    {
                        pane.RefreshDashboard(_project, true);
                    }
                    Globals.ThisAddIn?.RefreshPendingFieldProgressBadge(_project, null);
                    Globals.ThisAddIn?.PillSwitcherForm?.TriggerCloudStatusCheck();
                }
                catch { }

                // The success message reports rows processed and attachment tasks counted, not the
                // individual field writes that succeeded.
                this.prgLoading.Visible = false;
                lblStatusMessage.ForeColor = Color.FromArgb(22, 163, 74);
                string status = $"Successfully updated {appliedCount} progress tasks and {totalAttachmentTaskCount} attachment tasks in Microsoft Project!";
                lblStatusMessage.Text = status;
                EvtarelCornerToast.ShowSuccess(
                    "Merge Complete",
                    $"Applied updates to {_project.Name}. Project schedules and views updated.",
                    WindowWrapper.GetProjectWindow() ?? this,
                    3400);
                // Setting DialogResult to OK lets a caller that showed the dialog modally see that
                // the merge completed.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception mergeEx)
            {
                // Edits already written to the schedule are not rolled back; the message shows how
                // far the merge got.
                this.prgLoading.Visible = false;
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = "Error applying updates: " + mergeEx.Message;
                EvtarelLuxuryDialog.Show("Encountered error while updating tasks:\n\n" + mergeEx.Message, "Merge Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Always cleared so a failed merge can be retried from the same dialog.
                _isMerging = false;

                // The form may already be disposed after Close on the success path, so its
                // controls are only touched while it still exists.
                if (!this.IsDisposed)
                {
                    UpdateButtonStates();
                    btnCancel.Enabled = true;
                }
            }
        }
    }
}
