/*
 * Drives the drawings part of a task pane: it shows a quantity or bill-of-quantities pill for the
 * selected task, loads the storage quota and the cloud drawings for one task, and draws the
 * drawing rows. After a load, it writes a count into Text8, a hyperlink, and a bulleted list of
 * drawing URLs into the Notes of the selected Project task. It does this only while that task is
 * still the one the load was made for. The scan button, the upload and row clicks all end in a
 * reload through UpdateDrawingsCardAsync. A modal picker lets the user check up to 12 project
 * members, using dialog buttons built by the two factory methods at the end.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EVTAREL.Scheduler.Resources;
using WinFormsTimer = System.Windows.Forms.Timer;
using MSProj = Microsoft.Office.Interop.MSProject;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;
using ClosedXML.Excel;
using System.Text;



namespace EVTAREL.Scheduler.UI

{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        /// <summary>
        /// Reads Number5 as the total quantity, Number6 as the consumed amount and Text7 as a name
        /// from the single selected task. It shows the pill when any of them is set and hides it
        /// otherwise. For example, a quantity of 40 and a consumed amount of 10 with no name give
        /// "Scope: 10 / 40 (25.0%)". Any non-empty Text7 replaces the numbers with the name.
        /// </summary>
        private void RefreshTaskBoqPill()
        {
            try
            {
                // The label may not exist yet, so the method does nothing until it has been
                // created.
                if (lblTaskBoqPill == null) return;

                var sel = Globals.ThisAddIn?.Application?.ActiveSelection;
                // The pill appears only for exactly one selected task; Project task collections
                // are 1-based, hence Tasks[1] below.
                if (sel?.Tasks != null && sel.Tasks.Count == 1)
                {
                    var t = sel.Tasks[1];
                    double qty = 0, consumed = 0;
                    // A field value that Convert cannot turn into a number leaves the amount at 0
                    // instead of failing the whole refresh.
                    try { qty = Convert.ToDouble(t.Number5); } catch { }
                    try { consumed = Convert.ToDouble(t.Number6); } catch { }
                    string name = null;
                    try { name = t.Text7; } catch { }

                    if (qty > 0 || consumed > 0 || !string.IsNullOrWhiteSpace(name))
                    {
                        // A zero quantity gives 0% rather than dividing by zero, for example when
                        // only a consumed amount has been entered.
                        double pct = qty > 0 ? (consumed / qty * 100.0) : 0;
                        string display = string.IsNullOrWhiteSpace(name)
                            ? $"📐 Scope: {consumed:0.##} / {qty:0.##} ({pct:0.0}%)"
                            : $"📐 BOQ: {name}";
                        lblTaskBoqPill.Text = display;
                        lblTaskBoqPill.Visible = true;
                        return;
                    }
                }
                // Reached with no selection, several selected tasks, or a task with all three
                // fields empty.
                lblTaskBoqPill.Visible = false;
            }
            catch { }
        }

        /// <summary>
        /// Puts the card into its signed-out state: no quota in the gauge, only the placeholder
        /// label in the list, a fixed 60-pixel list and a resized card.
        /// </summary>
        private void RefreshDrawingsDisplay()
        {
            RenderStorageGauge(null);
            ClearDrawingsListPreserveEmpty();
            lblDrawingsEmpty.Text = "Sign in to view cloud drawings";
            // ClearDrawingsListPreserveEmpty leaves the placeholder out of the panel, so it is
            // added back here after its text is set.
            pnlDrawingsList.Controls.Add(lblDrawingsEmpty);
            pnlDrawingsList.Height = 60;
            ResizeDrawingsCard();
        }

        /// <summary>
        /// Error variant: it replaces the list with a message but leaves the gauge, the list height
        /// and the card size as they were.
        /// </summary>
        private void RefreshDrawingsDisplayError()
        {
            ClearDrawingsListPreserveEmpty();
            lblDrawingsEmpty.Text = "Could not load drawings";
            pnlDrawingsList.Controls.Add(lblDrawingsEmpty);
        }

#if STALE_REPEAT // Stale repeat of EVTARELTaskPaneControl.DrawingsCard UpdateDrawingsCardAsync (a shorter variant on DrawingApiClient.GetQuotaAsync/GetTaskDrawingsAsync); kept out of the build.
        /// <summary>
        /// Loads quota and drawings for one project file and task key, renders both, and then syncs
        /// the matching Project task's Text8, hyperlink and Notes with the result.
        /// </summary>
        private async Task UpdateDrawingsCardAsync(string projectFile, string taskWbs)
        {
            try
            {
                // Both requests start before either is awaited, so they run at the same time;
                // WhenAll throws if either fails, which sends control to the signed-out fallback.
                var quotaTask = DrawingApiClient.GetQuotaAsync(projectFile);
                var drawingsTask = DrawingApiClient.GetTaskDrawingsAsync(projectFile, taskWbs);
                await Task.WhenAll(quotaTask, drawingsTask);

                // Result does not block here because WhenAll has already completed both tasks.
                var quota = quotaTask.Result;
                var drawings = drawingsTask.Result;

                SafeInvoke(() =>
                {
                    // A result for a task that is no longer the pane's selected task is dropped.
                    if (!string.Equals(projectFile, _selectedProjectFile) ||
                        !string.Equals(taskWbs, _selectedTaskWbs, StringComparison.OrdinalIgnoreCase)) return;
                    RenderStorageGauge(quota);
                    RenderDrawingsList(drawings);
                    // Task fields are written only when at least one drawing came back; an empty
                    // result renders the list but leaves the task untouched.
                    if (drawings != null && drawings.Count > 0)
                    {
                        try
                        {
                            // The selection is read again after the await because the user may
                            // have moved to another task while the requests were running.
                            var sel = Globals.ThisAddIn?.Application?.ActiveSelection;
                            if (sel?.Tasks != null && sel.Tasks.Count == 1)
                            {
                                var t = sel.Tasks[1];
                                // The task key falls back from WBS to outline number to ID. Fields
                                // are written only when this key equals taskWbs, ignoring case.
                                string wbs = null; try { wbs = t.WBS; } catch { }
                                if (string.IsNullOrWhiteSpace(wbs)) { try { wbs = t.OutlineNumber; } catch { } }
                                if (string.IsNullOrWhiteSpace(wbs)) { try { wbs = t.ID.ToString(); } catch { } }

                                if (string.Equals(wbs, taskWbs, StringComparison.OrdinalIgnoreCase))
                                {
                                    string curText = null;
                                    try { curText = t.Text8; } catch { }
                                    // Text8 is overwritten only when it is empty or holds a value
                                    // of this kind (starting with the paperclip, or containing
                                    // "drawing" or "attach", case-sensitive). Other user text in
                                    // Text8 is kept.
                                    if (string.IsNullOrWhiteSpace(curText) || 
                                        curText.StartsWith("📎") || 
                                        curText.Contains("drawing") || 
                                        curText.Contains("attach"))
                                    {
                                        var session = CloudSyncApiClient.GetEffectiveAuth();
                                        // Item1 of the session is used as the server base URL; its
                                        // trailing slash is removed so that joined paths get
                                        // exactly one slash.
                                        var baseUrl = session.Item1.TrimEnd('/');

                                        // One URL per drawing, in the same order as drawings. An
                                        // absolute FileUrl is kept; a relative one is joined to
                                        // the base, so base "B/" and FileUrl "/x.dwg" give
                                        // "B/x.dwg". Without a FileUrl, non-PDF drawings use the
                                        // view endpoint and PDFs use the PDF viewer page with
                                        // drawing_id.
                                        var urlList = drawings.Select(d => 
                                            !string.IsNullOrWhiteSpace(d.FileUrl) ? 
                                                (d.FileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? d.FileUrl : baseUrl + "/" + d.FileUrl.TrimStart('/')) : 
                                                (!d.IsPdf ? $"{baseUrl}/api/drawings/{d.Id}/view" : $"{baseUrl}/static/pdf-viewer/index.html?drawing_id={d.Id}")
                                        ).ToList();

                                        string txt = $"📎 {drawings.Count}";
                                        // The count is written only when the trimmed current text
                                        // differs, which avoids changing an unchanged task.
                                        if ((curText?.Trim() ?? string.Empty) != txt) t.Text8 = txt;

                                        try
                                        {
                                            string url = urlList[0];
                                            // The link label is the single filename (or the URL
                                            // when the name is empty). For several drawings it is,
                                            // for example, "A.pdf (+2 more)" for three drawings,
                                            // or "3 Attachments" when the first has no filename.
                                            string label = drawings.Count == 1
                                                ? (string.IsNullOrWhiteSpace(drawings[0].Filename) ? url : drawings[0].Filename)
                                                : (string.IsNullOrWhiteSpace(drawings[0].Filename) ? $"{drawings.Count} Attachments" : $"{drawings[0].Filename} (+{drawings.Count - 1} more)");

                                            try
                                            {
                                                string oldUrl = null;
                                                string oldTxt = null;
                                                try { oldUrl = t.HyperlinkAddress; } catch { }
                                                try { oldTxt = t.Hyperlink; } catch { }
                                                if (string.IsNullOrWhiteSpace(oldUrl)) oldUrl = string.Empty;
                                                if (string.IsNullOrWhiteSpace(oldTxt)) oldTxt = string.Empty;

                                                // Each hyperlink part is compared after trimming and
                                                // written only when it differs; empty or unreadable
                                                // values count as empty.
                                                if (oldUrl.Trim() != url)
                                                {
                                                    t.HyperlinkAddress = url;
                                                }
                                                if (oldTxt.Trim() != label)
                                                {
                                                    t.Hyperlink = label;
                                                }
                                            }
                                            catch { }
                                        }
                                        catch { }

                                        try
                                        {
                                            string noteStr = t.Notes ?? "";
                                            string originalNotes = noteStr;
                                            string block = "[EVTAREL Attachments]";
                                            
                                            // Removes any earlier attachments block, matched
                                            // without regard to case. The block runs from the
                                            // marker up to the next line that starts with "[", or
                                            // to the end of the notes when no such line follows.
                                            // The new block is then appended at the end, so other
                                            // bracketed sections of the notes survive.
                                            int bIdx = originalNotes.IndexOf(block, StringComparison.OrdinalIgnoreCase);
                                            if (bIdx >= 0)
                                            {
                                                int end = originalNotes.IndexOf("\n[", bIdx + block.Length);
                                                if (end > bIdx)
                                                {
                                                    // Example: "Intro\n[marker]\n• a\n  u\n[Other]\nx"
                                                    // becomes "Intro\n[Other]\nx" before the fresh block
                                                    // is added after it.
                                                    originalNotes = originalNotes.Substring(0, bIdx).TrimEnd() + "\n" + originalNotes.Substring(end).TrimStart();
                                                }
                                                else
                                                {
                                                    originalNotes = originalNotes.Substring(0, bIdx).TrimEnd();
                                                }
                                            }
                                            
                                            var sbNote = new System.Text.StringBuilder();
                                            if (!string.IsNullOrWhiteSpace(originalNotes))
                                                sbNote.AppendLine(originalNotes.TrimEnd());
                                            
                                            sbNote.AppendLine(block);
                                            // Each drawing adds a bullet line with its filename
                                            // and an indented line with its URL from urlList,
                                            // which shares the drawing's index.
                                            for (int idx = 0; idx < drawings.Count; idx++)
                                            {
                                                sbNote.AppendLine($"• {drawings[idx].Filename}");
                                                sbNote.AppendLine($"  {urlList[idx]}");
                                            }
                                            string newNote = sbNote.ToString().TrimEnd();

                                            // Line endings are unified before comparing, so notes
                                            // that differ only in CRLF versus LF are not
                                            // rewritten.
                                            if (noteStr.Replace("\r\n", "\n").TrimEnd() != newNote.Replace("\r\n", "\n").TrimEnd())
                                            {
                                                try { t.Notes = newNote; } catch { }
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                });
            }
            catch
            {
                // Any failure in fetching or rendering ends in the same signed-out state that
                // RefreshDrawingsDisplay produces.
                SafeInvoke(() =>
                {
                    RenderStorageGauge(null);
                    ClearDrawingsListPreserveEmpty();
                    lblDrawingsEmpty.Text = "Sign in to view cloud drawings";
                    pnlDrawingsList.Controls.Add(lblDrawingsEmpty);
                    pnlDrawingsList.Height = 60;
                    ResizeDrawingsCard();
                });
            }
        }
#endif

        // Hooks up the AI scan button, the discipline badge and the open action of one drawing row.
        private void WireDrawingItemHandlers(
            Control row,
            PillButton btnAiScan,
            Panel pnlDiscipline,
            DrawingAttachmentDto drawing,
            Color discBg,
            Color discFg,
            string discLabel)
        {
            // The id and filename are copied into locals that the handlers below capture, so each
            // row keeps its own drawing.
            int drawingId = drawing.Id;
            int currentDrawingId = drawing.Id;
            string filename = drawing.Filename;

            btnAiScan.Click += async (s, ev) =>
            {
                try
                {
                    // The button is disabled and shows an hourglass while the scan runs, which
                    // stops repeated scans of the same drawing.
                    btnAiScan.Enabled = false;
                    btnAiScan.Text = "⏳";

                    var scanRes = await DrawingApiClient.AiScanDrawingAsync(currentDrawingId, null, null);
                    if (scanRes != null && scanRes.Success)
                    {
                        // On success the card is reloaded for the pane's current project and task
                        // fields, not for values stored with this row; only the failure paths
                        // below restore the button.
                        await UpdateDrawingsCardAsync(_selectedProjectFile, _selectedTaskWbs);
                    }
                    else
                    {
                        SafeInvoke(() =>
                        {
                            btnAiScan.Text = "✨";
                            btnAiScan.Enabled = true;
                            // The toast appears for 3200 ms, owned by the Project window when one
                            // is found and by this control otherwise; a null error falls back to a
                            // fixed message.
                            EvtarelCornerToast.ShowInfo("AI Title Block Scanner",
                                "AI Scan could not extract title block: " + (scanRes?.Error ?? "No sheet metadata detected"),
                                WindowWrapper.GetProjectWindow() ?? (IWin32Window)this, 3200);
                        });
                    }
                }
                catch (Exception)
                {
                    // A thrown scan only restores the button; no message is shown.
                    SafeInvoke(() =>
                    {
                        btnAiScan.Text = "✨";
                        btnAiScan.Enabled = true;
                    });
                }
            };

            // Paints the discipline badge as a rounded shape with a scaled radius of 9, a faint
            // border (alpha 40 of the text colour) and centred single-line text; NoPrefix stops an
            // "&" in the label being drawn as a mnemonic.
            pnlDiscipline.Paint += (s, pe) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlDiscipline);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(pe.Graphics);
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlDiscipline.Width - 1, pnlDiscipline.Height - 1), WinFormsDpiHelper.Scale(scale, 9)))
                using (var fillBrush = new SolidBrush(discBg))
                using (var borderPen = new Pen(Color.FromArgb(40, discFg), WinFormsDpiHelper.ScaleF(scale, 1f)))
                {
                    pe.Graphics.FillPath(fillBrush, path);
                    pe.Graphics.DrawPath(borderPen, path);
                }
                var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
                TextRenderer.DrawText(pe.Graphics, discLabel, _badgeFontSmall,
                    new Rectangle(0, 0, pnlDiscipline.Width, pnlDiscipline.Height), discFg, flags);
            };

            row.Click += (s, ev) =>
            {
                // PDFs open in the browser straight away; other files are downloaded and opened on
                // a thread-pool task, so the click handler returns at once.
                if (drawing.IsPdf)
                {
                    DrawingApiClient.OpenDrawingInBrowser(drawingId, null);
                    return;
                }
                Task.Run(async () =>
                {
                    try
                    {
                        await DrawingApiClient.DownloadAndOpenDrawingAsync(drawingId, filename, null, null);
                    }
                    catch (Exception ex)
                    {
                        SafeInvoke(() => EvtarelCornerToast.ShowInfo("Open Drawing",
                            "Could not open drawing: " + ex.Message,
                            WindowWrapper.GetProjectWindow() ?? (IWin32Window)this, 3200));
                    }
                });
            };
        }

        /// <summary>
        /// Uploads one file for a task and restores the upload button on every path. Success
        /// reloads the drawings card and shows a toast; a false result or an exception shows a
        /// dialog instead.
        /// </summary>
        private async Task UploadDrawingAsync(string projectFile, string taskWbs, string filePath)
        {
            try
            {
                var result = await DrawingApiClient.UploadDrawingAsync(projectFile, taskWbs, filePath);
                SafeInvoke(() =>
                {
                    btnUploadDrawing.Enabled = true;
                    btnUploadDrawing.Text = "📎 Upload Drawing";

                    // A false result means the upload was refused rather than thrown, so the
                    // message points to quota or network.
                    if (result)
                    {
                        // Refresh the drawings list
                        UpdateDrawingsCard(projectFile, taskWbs);
                        var toastOwner = WindowWrapper.GetProjectWindow() ?? (IWin32Window)this;
                        // The toast names only the file, not its folder, and stays for 3400 ms.
                        EvtarelCornerToast.ShowSuccess("Drawing Uploaded",
                            $"Uploaded {Path.GetFileName(filePath)}.", toastOwner, 3400);
                    }
                    else
                    {
                        EvtarelLuxuryDialog.Show(
                            "Upload failed. Check storage quota or network.",
                            "EVTAREL Scheduler",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                });
            }
            catch (Exception ex)
            {
                SafeInvoke(() =>
                {
                    btnUploadDrawing.Enabled = true;
                    btnUploadDrawing.Text = "📎 Upload Drawing";
                    // Exceptions show their own message, so a network error looks different from a
                    // refused upload.
                    EvtarelLuxuryDialog.Show(
                        $"Upload error: {ex.Message}",
                        "EVTAREL Scheduler",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                });
            }
        }

        // ── Team member picker ────────────────────────────────────────────
        // Shows the project members in a checked list.
        // Already-assigned members are pre-checked; at most 12 can be checked.
        // ─────────────────────────────────────────────────────────────────
        private void ShowTeamMemberAssignDialog(
            List<TeamMemberDto> members,
            HashSet<string> currentAssigned,
            MSProj.Selection sel,
            EVTAREL.Scheduler.Services.PermissionsService perms)
        {
            // Borderless form scaled by DPI; all positions below are in pixels scaled for this
            // dialog, and it closes through the title-bar button or Cancel.
            var dlg = new Form
            {
                Text = "Assign Team Members",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.FromArgb(250, 253, 255),
                ShowInTaskbar = false,
                AutoScaleMode = AutoScaleMode.Dpi
            };
            WinFormsDpiHelper.ConfigureDialog(dlg, false);
            dlg.PerformLayout();
            dlg.Load += (s, ev) =>
            {
                // The form is fitted to the screen's working area again when it loads, after the
                // DPI setup has taken effect.
                WinFormsDpiHelper.FitFormToWorkingArea(dlg, true);
            };

            // ── Title bar ─────────────────────────────────────
            var titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = WinFormsDpiHelper.Scale(dlg, 54),
                BackColor = Color.FromArgb(4, 18, 46)
            };
            // With no system border, the custom title bar is the only place to drag the dialog
            // from.
            UiHelper.MakeDraggable(titleBar);
            titleBar.Controls.Add(CreateDlgClose(dlg));

            // ── Quick selection links ─────────────────────────
            var btnSelFirst = new Label
            {
                Text = "First 12",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 163, 224),
                AutoSize = true,
                Cursor = Cursors.Hand,
                Location = new Point(WinFormsDpiHelper.Px(dlg, 16), WinFormsDpiHelper.Px(dlg, 102))
            };
            var btnSelAll = new Label
            {
                Text = "Select All",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 163, 224),
                AutoSize = true,
                Cursor = Cursors.Hand,
                Location = new Point(WinFormsDpiHelper.Px(dlg, 196), WinFormsDpiHelper.Px(dlg, 102))
            };
            var btnDesel = new Label
            {
                Text = "Clear",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(224, 82, 71),
                AutoSize = true,
                Cursor = Cursors.Hand,
                Location = new Point(WinFormsDpiHelper.Px(dlg, 274), WinFormsDpiHelper.Px(dlg, 102))
            };

            // ── List panel ────────────────────────────────────
            var listPanel = new Panel
            {
                BackColor = Color.FromArgb(247, 251, 253),
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(WinFormsDpiHelper.Px(dlg, 16), WinFormsDpiHelper.Px(dlg, 124)),
                Width = WinFormsDpiHelper.Px(dlg, 308),
                Height = WinFormsDpiHelper.Px(dlg, 140),
                AutoScroll = true
            };

            // ── CheckedListBox for multi-select ───────────────
            var chkList = new CheckedListBox
            {
                BackColor = Color.FromArgb(247, 251, 253),
                ForeColor = Color.FromArgb(0, 58, 94),
                Font = new Font("Segoe UI", 9.5f),
                BorderStyle = BorderStyle.None,
                CheckOnClick = true,
                Location = new Point(WinFormsDpiHelper.Px(dlg, 1), WinFormsDpiHelper.Px(dlg, 1)),
                Width = WinFormsDpiHelper.Px(dlg, 286) // account for scrollbar
            };
            // Item height is scaled so that rows keep their spacing at high DPI.
            chkList.ItemHeight = WinFormsDpiHelper.Px(dlg, 24);
            listPanel.Controls.Add(chkList);

            // ── Selected members preview ──────────────────────
            var lblSelected = new _FloatingNoFlickerLabel
            {
                ForeColor = Color.FromArgb(75, 156, 211),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                AutoSize = false,
                Width = WinFormsDpiHelper.Px(dlg, 308),
                Height = WinFormsDpiHelper.Px(dlg, 42),
                Location = new Point(WinFormsDpiHelper.Px(dlg, 16), WinFormsDpiHelper.Px(dlg, 276))
            };

            // ── Button row ────────────────────────────────────
            var btnAssign = CreateDlgButton("Ring Selected (0)", WinFormsDpiHelper.Px(dlg, 16),
                WinFormsDpiHelper.Px(dlg, 334), WinFormsDpiHelper.Px(dlg, 308), dlg);
            // Stays disabled until updateInfo sees at least one checked member.
            btnAssign.Enabled = false;

            var btnCancel = CreateDlgSecondary("Cancel", WinFormsDpiHelper.Px(dlg, 178),
                WinFormsDpiHelper.Px(dlg, 380), WinFormsDpiHelper.Px(dlg, 146), dlg);
            // Setting DialogResult makes Cancel close the modal dialog without a click handler.
            btnCancel.DialogResult = DialogResult.Cancel;

            // Build member list & restore check states
            var shown = members.ToList();
            // Items are added in the order of shown, so list index i always refers to shown[i];
            // the pre-check and the quick links depend on this.
            foreach (var m in shown)
            {
                // An empty role falls back to the label for the member's permission level; the
                // filled or hollow dot marks online or offline members.
                string roleLabel = !string.IsNullOrWhiteSpace(m.Role) ? m.Role : PermissionsService.RoleLabel(m.Permission);
                string dispName = !string.IsNullOrWhiteSpace(m.DisplayName) ? $" ({m.DisplayName})" : "";
                string statusDot = m.Online ? "● " : "○ ";
                chkList.Items.Add($"{statusDot}{m.Username}{dispName} — {roleLabel}");
            }
            
            // Button text follows the number of checked members
            Action updateInfo = () => {
                // Recomputes the count from CheckedIndices, so it is correct only once the list
                // has applied the change.
                int count = chkList.CheckedIndices.Count;
                btnAssign.Enabled = count > 0;
                btnAssign.Text = count > 0 ? $"Ring Selected ({count})" : "Select Members (0)";
            };

            // Pre-check all currently-assigned usernames
            for (int i = 0; i < shown.Count; i++)
            {
                // Assigned members are pre-checked before the ItemCheck handler is attached, so
                // the 12 limit is not applied to this initial state.
                if (currentAssigned.Contains(shown[i].Username))
                {
                    chkList.SetItemChecked(i, true);
                }
            }
            // Enforce the 12-member limit and refresh the button text
            chkList.ItemCheck += (s, ev) => {
                // Checking a 13th item is cancelled by turning the new value back to unchecked;
                // unchecking is always allowed.
                if (ev.NewValue == CheckState.Checked && chkList.CheckedIndices.Count >= 12)
                {
                    ev.NewValue = CheckState.Unchecked;
                    updateInfo();
                    return;
                }
                // ItemCheck fires before CheckedIndices changes, so the count update is posted to
                // run after the check has been applied.
                this.BeginInvoke((MethodInvoker)(() => updateInfo()));
            };
            updateInfo();

            // ── Select All (online members, up to 12) ─────────
            btnSelAll.Click += (s, ev) =>
            {
                int selCount = 0;
                for (int i = 0; i < shown.Count; i++)
                {
                    // Checks only online members, the first 12 of them in list order, and unchecks
                    // everyone else. With 15 online out of 20, for example, 12 end up checked.
                    // These calls also go through the ItemCheck handler.
                    bool check = shown[i].Online && selCount < 12;
                    chkList.SetItemChecked(i, check);
                    if (check) selCount++;
                }
                updateInfo();
            };

            // ── First 12 members ──────────────────────────────
            btnSelFirst.Click += (s, ev) =>
            {
                for (int i = shown.Count - 1; i >= 0; i--)
                    chkList.SetItemChecked(i, i < 12);
                updateInfo();
            };

            // ── Deselect All ──────────────────────────────────
            btnDesel.Click += (s, ev) =>
            {
                for (int i = 0; i < shown.Count; i++)
                    chkList.SetItemChecked(i, false);
                updateInfo();
            };

            dlg.Controls.AddRange(new Control[]
            {
                titleBar, btnSelFirst, btnSelAll, btnDesel, listPanel, lblSelected, btnAssign, btnCancel
            });
            // Sets the button text once more now that every control is in place.
            updateInfo();
            // Re-fit after controls are added — content height grew, loaded event height was too small
            WinFormsDpiHelper.FitFormToWorkingArea(dlg, true);
            // Modal and owned by the form that holds this pane; the form is disposed after it
            // closes to free its controls and fonts.
            dlg.ShowDialog(this.FindForm());
            dlg.Dispose();
        }
        /// <summary>
        /// Builds the filled primary button. It grows with its text but is never narrower than w,
        /// because MinimumSize holds the width while GrowAndShrink fits the content. Horizontal
        /// padding is the larger of the 8- and 10-pixel scaled values, and hovering lightens the
        /// fill.
        /// </summary>
        private Button CreateDlgButton(string text, int x, int y, int w, Form parent)
        {
            int pad = WinFormsDpiHelper.Px(parent, 8);
            var btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                MinimumSize = new Size(w, 0),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 122, 190),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true,
                Margin = new Padding(0),
                Padding = new Padding(Math.Max(pad, WinFormsDpiHelper.Px(parent, 10)), WinFormsDpiHelper.Px(parent, 3), Math.Max(pad, WinFormsDpiHelper.Px(parent, 10)), WinFormsDpiHelper.Px(parent, 3)),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.MouseEnter += (s, e) => { btn.BackColor = Color.FromArgb(0, 163, 224); };
            btn.MouseLeave += (s, e) => { btn.BackColor = Color.FromArgb(0, 122, 190); };
            return btn;
        }

        /// <summary>
        /// Builds the outlined secondary button with the same sizing and padding rules as the
        /// primary one, a white fill, a 1-pixel light border and a pale-blue hover.
        /// </summary>
        private Button CreateDlgSecondary(string text, int x, int y, int w, Form parent)
        {
            int pad = WinFormsDpiHelper.Px(parent, 8);
            var btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                MinimumSize = new Size(w, 0),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(0, 122, 190),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true,
                Margin = new Padding(0),
                Padding = new Padding(Math.Max(pad, WinFormsDpiHelper.Px(parent, 10)), WinFormsDpiHelper.Px(parent, 3), Math.Max(pad, WinFormsDpiHelper.Px(parent, 10)), WinFormsDpiHelper.Px(parent, 3)),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(226, 232, 240);
            btn.MouseEnter += (s, e) => { btn.BackColor = Color.FromArgb(240, 249, 255); };
            btn.MouseLeave += (s, e) => { btn.BackColor = Color.White; };
            return btn;
        }
    }
}
