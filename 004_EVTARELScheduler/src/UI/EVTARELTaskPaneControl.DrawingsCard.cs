/*
 * Drives the drawings and discussion side of the task pane for the task selected in Microsoft
 * Project. UpdateDrawingsCardAsync reads the selected task's quantity fields into a progress pill,
 * resolves and caches the remote project id, and fetches storage quota and drawings in parallel.
 * It then renders the gauge and rows and writes a drawing count, hyperlink and notes section back
 * into that task. Every UI change is routed through SafeInvoke. ResizeDrawingsCard restacks the
 * cards after any list height change. Uploads run on a worker thread and trigger a card refresh,
 * and UpdateDiscussionCard mirrors the selection to the discussion card.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using EVTAREL.Scheduler.Utilities;
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Linq;
using System.Text.RegularExpressions;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.UI;
using Task = System.Threading.Tasks.Task;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        // ========== DRAWINGS CARD & UPLOAD UX ==========
        private async Task UpdateDrawingsCardAsync(string projectFile, string taskWbs)
        {
            // These fields are stored before any await, so a newer call overwrites them and the
            // stale-result check after the network calls can detect that the selection moved on.
            _selectedProjectFile = projectFile;
            _selectedTaskWbs = taskWbs;

            // Without both a project file and a WBS nothing can be fetched, so the pill is hidden
            // and the list is replaced with the prompt label.
            if (string.IsNullOrWhiteSpace(projectFile) || string.IsNullOrWhiteSpace(taskWbs))
            {
                // The method returns right after queuing this work, so no fetch or write-back
                // happens for a blank selection.
                SafeInvoke(() =>
                {
                    if (lblTaskBoqPill != null)
                        lblTaskBoqPill.Visible = false;

                    // Clearing keeps lblDrawingsEmpty alive so it can be re-added here with new
                    // text.
                    ClearDrawingsListPreserveEmpty();
                    lblDrawingsEmpty.Text = "Select a task to view its drawings";
                    pnlDrawingsList.Controls.Add(lblDrawingsEmpty);
                    pnlDrawingsList.Height = 60;
                    ResizeDrawingsCard();
                });
                return;
            }

            // Synchronously read active selection for native extended column metadata (BOQ Budget, Quantity, Labels)
            SafeInvoke(() =>
            {
                try
                {
                    if (lblTaskBoqPill != null)
                    {
                        // The pill is filled only when exactly one task is selected; zero or
                        // several selected tasks hide it.
                        Selection sel = Globals.ThisAddIn?.Application?.ActiveSelection;
                        if (sel?.Tasks != null && sel.Tasks.Count == 1)
                        {
                            Microsoft.Office.Interop.MSProject.Task tel = sel.Tasks[1];
                            double qty = 0, qtyAct = 0;
                            // Each field read has its own try so one unreadable or non-numeric
                            // field leaves that value at zero without losing the others.
                            try { qty = Convert.ToDouble(tel.Number5); } catch { }
                            try { qtyAct = Convert.ToDouble(tel.Number6); } catch { }
                            string labelPill = null;
                            try { labelPill = tel.Text7; } catch { }
                            
                            // The pill shows when either quantity is positive or a label exists; a
                            // task with all three empty hides it.
                            if (qty > 0 || qtyAct > 0 || !string.IsNullOrWhiteSpace(labelPill))
                            {
                                // The percentage is earned over planned quantity and is zero when
                                // no planned quantity is set. For example, Number5 = 200 and
                                // Number6 = 50 give 25.0%, shown as "📐 Scope: 50 / 200 (25.0%)".
                                double earnedPct = qty > 0 ? (qtyAct / qty) * 100.0 : 0;
                                // A non-blank Text7 label takes priority over the computed scope
                                // text.
                                string dispText = !string.IsNullOrWhiteSpace(labelPill)
                                    ? "📐 BOQ: " + labelPill
                                    : "📐 Scope: " + qtyAct.ToString("0.##") + " / " + qty.ToString("0.##") + " (" + earnedPct.ToString("0.0") + "%)";
                                
                                lblTaskBoqPill.Text = dispText;
                                lblTaskBoqPill.Visible = true;
                            }
                            else
                            {
                                lblTaskBoqPill.Visible = false;
                            }
                        }
                        else
                        {
                            lblTaskBoqPill.Visible = false;
                        }
                    }
                }
                catch { }
            });

            try
            {
                // Item2 of the returned tuple must be non-blank for any cloud call to run. Item1
                // is later used as the base address for drawing links and the web button.
                var auth = CloudSyncApiClient.GetEffectiveAuth();
                if (auth == null || string.IsNullOrWhiteSpace(auth.Item2))
                {
                    SafeInvoke(() =>
                    {
                        // A null quota makes the gauge show "Storage: -- / --".
                        RenderStorageGauge(null);
                        ClearDrawingsListPreserveEmpty();
                        lblDrawingsEmpty.Text = "Sign in to view cloud drawings";
                        pnlDrawingsList.Controls.Add(lblDrawingsEmpty);
                        pnlDrawingsList.Height = 60;
                        ResizeDrawingsCard();
                    });
                    return;
                }

                // Resolve remote Project ID if missing or if ProjectFile changed
                if (!string.Equals(_resolvedProjectFileKey, projectFile, StringComparison.OrdinalIgnoreCase))
                {
                    // The cached id belongs to one project file, compared case-insensitively, so
                    // switching files discards it before resolving again.
                    _resolvedProjectId = null;
                    _resolvedProjectFileKey = projectFile;
                }

                // A resolve that returns null leaves HasValue false, so the next call tries again
                // instead of caching the failure.
                if (!_resolvedProjectId.HasValue)
                {
                    _resolvedProjectId = await DrawingApiClient.ResolveProjectIdAsync(projectFile);
                }

                // Without a project id the quota request is replaced by an already-completed null
                // result, so WhenAll still works and the gauge shows the empty state.
                var quotaTask = _resolvedProjectId.HasValue
                    ? DrawingApiClient.GetStorageQuotaAsync(_resolvedProjectId.Value)
                    : Task.FromResult<StorageQuotaDto>(null);

                // Drawings are looked up by project file and WBS, not by the resolved id, so they
                // still load when the id could not be resolved.
                var drawingsTask = DrawingApiClient.GetDrawingsForTaskAsync(projectFile, taskWbs);

                // Both requests run at once; if either throws, WhenAll throws and the outer catch
                // shows the load error.
                await Task.WhenAll(quotaTask, drawingsTask);

                // Strict race-condition guard: ignore if task selection changed while awaiting
                if (this.IsDisposed || !this.IsHandleCreated || _selectedTaskWbs != taskWbs)
                {
                    // A newer call has changed _selectedTaskWbs, so these results belong to an
                    // earlier task and are dropped rather than drawn over the newer list.
                    return;
                }

                // Both tasks have already completed, so these awaits only unwrap their results.
                var quota = await quotaTask;
                var drawings = await drawingsTask;

                SafeInvoke(() =>
                {
                    // The gauge and list are always refreshed. The write-back below runs only when
                    // at least one drawing came back, so an empty result leaves the task's fields
                    // as they were.
                    RenderStorageGauge(quota);
                    RenderDrawingsList(drawings);

                    // Sync MSP Text8 drawing counters and physical clickable native link URLs
                    if (drawings != null && drawings.Count > 0)
                    {
                        try
                        {
                            // The live selection is read again because the user may have moved on;
                            // writes go only to a task whose identifier matches the fetched WBS.
                            Selection selMsp = Globals.ThisAddIn?.Application?.ActiveSelection;
                            if (selMsp?.Tasks != null && selMsp.Tasks.Count == 1)
                            {
                                Microsoft.Office.Interop.MSProject.Task taskMsp = selMsp.Tasks[1];
                                string tWbsMsp = null;
                                try { tWbsMsp = taskMsp.WBS; } catch { }
                                // The identifier comes from WBS, then outline number, then ID.
                                // This order matters because it must match how the WBS passed to
                                // this method was chosen for the comparison below to succeed.
                                if (string.IsNullOrWhiteSpace(tWbsMsp)) try { tWbsMsp = taskMsp.OutlineNumber; } catch { }
                                if (string.IsNullOrWhiteSpace(tWbsMsp)) try { tWbsMsp = taskMsp.ID.ToString(); } catch { }
                                
                                // Comparing identifiers ensures the count, hyperlink and notes are
                                // written only into the task whose drawings were actually fetched.
                                if (string.Equals(tWbsMsp, taskWbs, StringComparison.OrdinalIgnoreCase))
                                {
                                    // 1. Text8 count
                                    string txtNow8 = null;
                                    // Text8 is treated as owned by this feature only when it is
                                    // blank, already starts with the paperclip, or contains the
                                    // lowercase words "drawing" or "attach"; any other user text
                                    // is left untouched along with the hyperlink and notes.
                                    try { txtNow8 = taskMsp.Text8; } catch { }

                                    // Only initialize or refresh count if empty, already a count, or explicitly contains "drawing" / "attach"
                                    if (string.IsNullOrWhiteSpace(txtNow8) || txtNow8.StartsWith("📎") || txtNow8.Contains("drawing") || txtNow8.Contains("attach"))
                                    {
                                        // One link is built per drawing, in list order, so index i
                                        // of the links matches drawings[i] when the notes are
                                        // written. A drawing without FileUrl gets the viewer page
                                        // for PDFs and the view endpoint otherwise. A relative
                                        // FileUrl is joined to the base address with exactly one
                                        // slash, and an absolute http(s) one is used as is.
                                        var msClean = CloudSyncApiClient.GetEffectiveAuth();
                                        string baseClean = msClean.Item1.TrimEnd('/');
                                        var clickableUrlsMsp = drawings.Select(d =>
                                            string.IsNullOrWhiteSpace(d.FileUrl) ? (!d.IsPdf ? $"{baseClean}/api/drawings/{d.Id}/view" : $"{baseClean}/static/pdf-viewer/index.html?drawing_id={d.Id}") :
                                            (!d.FileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? baseClean + "/" + d.FileUrl.TrimStart('/') : d.FileUrl)
                                        ).ToList();

                                        // For example, three drawings give "📎 3". Text8 is
                                        // assigned only when its trimmed value differs, so an
                                        // unchanged count does not write to the task.
                                        string newCountText = "📎 " + drawings.Count;
                                        if (!string.Equals((txtNow8 ?? string.Empty).Trim(), newCountText, StringComparison.Ordinal))
                                            taskMsp.Text8 = newCountText;

                                        // 2. Native Hyperlink
                                        try
                                        {
                                            // The hyperlink always points at the first drawing's
                                            // link. Its label is the first file name, extended
                                            // with "(+2 more)" when there are three drawings, or
                                            // "3 Attachments" when that name is blank.
                                            string primaryUrl = clickableUrlsMsp[0];
                                            string newDisplayName = (drawings.Count == 1)
                                                ? (!string.IsNullOrWhiteSpace(drawings[0].Filename) ? drawings[0].Filename : primaryUrl)
                                                : (!string.IsNullOrWhiteSpace(drawings[0].Filename) ? $"{drawings[0].Filename} (+{drawings.Count - 1} more)" : $"{drawings.Count} Attachments");

                                            string addrNow = null;
                                            string dispNow = null;
                                            try { addrNow = taskMsp.HyperlinkAddress; } catch { }
                                            try { dispNow = taskMsp.Hyperlink; } catch { }

                                            // Address and label are each compared and assigned
                                            // separately, so only the part that changed is
                                            // written.
                                            if (!string.Equals((addrNow ?? string.Empty).Trim(), primaryUrl, StringComparison.Ordinal))
                                                taskMsp.HyperlinkAddress = primaryUrl;
                                            if (!string.Equals((dispNow ?? string.Empty).Trim(), newDisplayName, StringComparison.Ordinal))
                                                taskMsp.Hyperlink = newDisplayName;
                                        }
                                        catch { }

                                        // 3. Rewrite the attachment list section in notes
                                        try
                                        {
                                            // Notes text from the marker up to the next line
                                            // starting with "[" is removed, and a fresh section is
                                            // appended at the end. Any other bracketed section
                                            // after it is kept.
                                            string nNow = taskMsp.Notes ?? "";
                                            string cleaned = nNow;
                                            string marker = "[EVTAREL Attachments]";

                                            // For example, "Intro\n[EVTAREL Attachments]\n• a\n
                                            // link\n[Other]\nx" becomes "Intro\n[Other]\nx" before
                                            // the new section is added. With no later section,
                                            // everything from the marker on is dropped.
                                            int start = cleaned.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                                            if (start >= 0)
                                            {
                                                int end = cleaned.IndexOf("\n[", start + marker.Length);
                                                if (end > start)
                                                    cleaned = cleaned.Substring(0, start).TrimEnd() + "\n" + cleaned.Substring(end).TrimStart();
                                                else
                                                    cleaned = cleaned.Substring(0, start).TrimEnd();
                                            }

                                            // The rebuilt notes are the kept text, then the
                                            // marker, then a bullet with the file name and an
                                            // indented link line for each drawing.
                                            var sbClean = new System.Text.StringBuilder();
                                            if (!string.IsNullOrWhiteSpace(cleaned))
                                                sbClean.AppendLine(cleaned.TrimEnd());
                                            sbClean.AppendLine(marker);
                                            for (int i = 0; i < drawings.Count; i++)
                                            {
                                                sbClean.AppendLine("• " + drawings[i].Filename);
                                                sbClean.AppendLine("  " + clickableUrlsMsp[i]);
                                            }
                                            string b = sbClean.ToString().TrimEnd();

                                            // Line endings are normalised before comparing because
                                            // AppendLine writes the environment's newline while
                                            // the kept text was joined with "\n". Without this,
                                            // identical notes would be rewritten on every refresh.
                                            if (!string.Equals(nNow.Replace("\r\n", "\n").TrimEnd(), b.Replace("\r\n", "\n").TrimEnd(), StringComparison.Ordinal))
                                                taskMsp.Notes = b;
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
            catch (Exception)
            {
                // Any failure in the auth, resolve or fetch steps ends here with a message in
                // place of the list.
                SafeInvoke(() =>
                {
                    ClearDrawingsListPreserveEmpty();
                    lblDrawingsEmpty.Text = "Could not load drawings";
                    pnlDrawingsList.Controls.Add(lblDrawingsEmpty);
                });
            }
        }

        /// <summary>
        /// Shows used and total storage and picks the bar colour; the bar itself is drawn later by
        /// StorageGaugePaint from the values stored in Tag.
        /// </summary>
        private void RenderStorageGauge(StorageQuotaDto quota)
        {
            if (quota == null)
            {
                // The gauge is repainted with the placeholder text.
                lblStorageGaugeText.Text = "Storage: -- / --";
                pnlStorageGaugeBar.Invalidate();
                return;
            }

            // The percentage is capped at 100 so the filled part never exceeds the track. For
            // example, 75% gives the amber colour and 95% gives red.
            double pct = Math.Min(quota.PercentUsed, 100);
            lblStorageGaugeText.Text = $"Storage: {quota.UsedFormatted} / {quota.QuotaFormatted} ({pct:F0}%)";

            Color barColor;
            if (pct < 70) barColor = Color.FromArgb(34, 197, 94); // Green: <70%
            else if (pct < 90) barColor = Color.FromArgb(245, 158, 11); // Amber: 70-89%
            else barColor = Color.FromArgb(239, 68, 68); // Red: >=90%

            // Removing the handler before adding it keeps exactly one subscription, however many
            // times the gauge is refreshed.
            pnlStorageGaugeBar.Paint -= StorageGaugePaint;
            pnlStorageGaugeBar.Paint += StorageGaugePaint;
            // Tag carries the boxed percentage and colour as a two-element array, which the paint
            // handler unpacks by position.
            pnlStorageGaugeBar.Tag = new object[] { pct, barColor };
            pnlStorageGaugeBar.Invalidate();
        }

        /// <summary>
        /// Paints the gauge as a rounded grey track with a rounded coloured fill proportional to
        /// the percentage stored in Tag, scaled to the panel's DPI.
        /// </summary>
        private void StorageGaugePaint(object sender, PaintEventArgs e)
        {
            Panel p = (Panel)sender;
            float scale = WinFormsDpiHelper.GetScaleFactor(p);

            WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);

            int radius = WinFormsDpiHelper.Scale(scale, 4);

            // Filling the whole client area white first clears the corners outside the rounded
            // track.
            using (SolidBrush b = new SolidBrush(Color.White))
                e.Graphics.FillRectangle(b, p.ClientRectangle);

            // Draw background track
            using (GraphicsPath bgPath = GetRoundedPath(new Rectangle(0, 0, p.Width - 1, p.Height - 1), radius))
            using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(226, 232, 240)))
            {
                e.Graphics.FillPath(bgBrush, bgPath);
            }

            // Draw active fill
            object[] args = p.Tag as object[];
            // When Tag does not hold the expected two-value array, only the empty track is drawn.
            if (args != null && args.Length == 2)
            {
                double pct = (double)args[0];
                Color fillCol = (Color)args[1];

                // The width is measured against the panel width minus 2 and is at least 1. For
                // example, a 102 px panel at 50% gives 50 px. A fill no wider than the scaled 2 px
                // threshold is skipped, so at 1.0 scale a 1% usage shows an empty track.
                int width = Math.Max(1, (int)((p.Width - 2) * pct / 100.0));
                if (width > WinFormsDpiHelper.Scale(scale, 2))
                {
                    using (GraphicsPath filPath = GetRoundedPath(new Rectangle(0, 0, width, p.Height - 1), radius))
                    using (SolidBrush filBrush = new SolidBrush(fillCol))
                    {
                        e.Graphics.FillPath(filBrush, filPath);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a discipline code to badge background, text colour and label. Blank input and
        /// unknown codes both fall back to GENERAL, and codes are trimmed and upper-cased, so " str
        /// " matches STR.
        /// </summary>
        private static (Color bg, Color fg, string label) GetDisciplineBadge(string discipline)
        {
            string code = string.IsNullOrWhiteSpace(discipline) ? "GENERAL" : discipline.Trim().ToUpperInvariant();
            switch (code)
            {
                case "ARCH": return (Color.FromArgb(238, 242, 255), Color.FromArgb(79, 70, 229), "🏛️ ARCH");
                case "STR": return (Color.FromArgb(252, 231, 243), Color.FromArgb(219, 39, 119), "🏗️ STR");
                case "MEP": return (Color.FromArgb(254, 249, 195), Color.FromArgb(202, 138, 4), "⚡ MEP");
                case "CIVIL": return (Color.FromArgb(209, 250, 229), Color.FromArgb(5, 150, 105), "🚜 CIVIL");
                case "INFRA": return (Color.FromArgb(207, 250, 254), Color.FromArgb(8, 145, 178), "🛣️ INFRA");
                case "LAND": return (Color.FromArgb(236, 252, 203), Color.FromArgb(101, 163, 13), "🌳 LAND");
                case "SHOP": return (Color.FromArgb(255, 237, 213), Color.FromArgb(234, 88, 12), "🔩 SHOP");
                default: return (Color.FromArgb(241, 245, 249), Color.FromArgb(71, 85, 105), "📄 GENERAL");
            }
        }

        /// <summary>
        /// Walks the children backwards because RemoveAt shifts the later indices. Every removed
        /// control is disposed except lblDrawingsEmpty, which callers reuse by re-adding it.
        /// </summary>
        private void ClearDrawingsListPreserveEmpty()
        {
            for (int i = pnlDrawingsList.Controls.Count - 1; i >= 0; i--)
            {
                var c = pnlDrawingsList.Controls[i];
                pnlDrawingsList.Controls.RemoveAt(i);
                if (c != lblDrawingsEmpty)
                {
                    c.Dispose();
                }
            }
        }

        /// <summary>
        /// Rebuilds the list as one fixed-height row per drawing, containing an icon, title, meta
        /// line, discipline pill and AI scan button. It then sizes the list panel and restacks the
        /// cards.
        /// </summary>
        private void RenderDrawingsList(System.Collections.Generic.List<DrawingAttachmentDto> drawings)
        {
            // Layout stays suspended while rows are added; both exit paths call ResumeLayout so it
            // is never left suspended.
            pnlDrawingsList.SuspendLayout();
            ClearDrawingsListPreserveEmpty();

            float scale = WinFormsDpiHelper.GetScaleFactor(pnlDrawingsList);

            if (drawings == null || drawings.Count == 0)
            {
                lblDrawingsEmpty.Text = "No drawings attached to this task";
                pnlDrawingsList.Controls.Add(lblDrawingsEmpty);
                // The empty state uses a fixed scaled height of 60 before the cards are restacked.
                pnlDrawingsList.Height = WinFormsDpiHelper.Scale(scale, 60);
                ResizeDrawingsCard();
                pnlDrawingsList.ResumeLayout(true);
                return;
            }

            int rowHeight = WinFormsDpiHelper.Scale(scale, 40);
            int gap = WinFormsDpiHelper.Scale(scale, 2);
            // A panel 10 px wide or less is treated as not yet laid out, and a scaled 280 px width
            // is used instead.
            int containerWidth = pnlDrawingsList.Width > 10 ? pnlDrawingsList.Width : WinFormsDpiHelper.Scale(scale, 280);

            int iconMargin = WinFormsDpiHelper.Scale(scale, 6);
            int intraGap = WinFormsDpiHelper.Scale(scale, 4);
            int iconWidth = WinFormsDpiHelper.Scale(scale, 22);

            int btnAiWidth = WinFormsDpiHelper.Scale(scale, 26);
            int btnAiHeight = WinFormsDpiHelper.Scale(scale, 26);
            // Positions are laid out from the right edge. At 1.0 scale with a 280 px row, the AI
            // button starts at 248 and the pill at 176. Text then gets max(60, 176 - 32 - 4) = 140
            // px.
            int btnAiLeft = containerWidth - btnAiWidth - iconMargin;
            int btnAiTop = WinFormsDpiHelper.Scale(scale, 7);

            int pillWidth = WinFormsDpiHelper.Scale(scale, 68);
            int pillHeight = WinFormsDpiHelper.Scale(scale, 20);
            int pillLeft = btnAiLeft - pillWidth - intraGap;
            int pillTop = WinFormsDpiHelper.Scale(scale, 10);

            int textPadding = WinFormsDpiHelper.Scale(scale, 30);
            int textWidth = Math.Max(WinFormsDpiHelper.Scale(scale, 60), pillLeft - WinFormsDpiHelper.Scale(scale, 32) - intraGap);
            int textTop = WinFormsDpiHelper.Scale(scale, 3);
            int textHeight = WinFormsDpiHelper.Scale(scale, 18);
            int subHeight = WinFormsDpiHelper.Scale(scale, 15);
            int subTop = WinFormsDpiHelper.Scale(scale, 21);

            for (int i = 0; i < drawings.Count; i++)
            {
                var drawing = drawings[i];

                // Rows sit one below another at a pitch of rowHeight plus gap, with alternating
                // white and light backgrounds by index.
                var row = new Panel
                {
                    Location = new Point(0, i * (rowHeight + gap)),
                    Size = new Size(containerWidth, rowHeight),
                    BackColor = i % 2 == 0 ? Color.White : Color.FromArgb(248, 250, 252),
                    Cursor = Cursors.Hand
                };

                var lblIcon = new Label
                {
                    Text = drawing.FileIcon,
                    Font = new Font("Segoe UI", 10F),
                    Location = new Point(iconMargin, 0),
                    Size = new Size(iconWidth, rowHeight),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent,
                    UseMnemonic = false
                };

                // AI Scan Button
                var btnAiScan = new PillButton
                {
                    Location = new Point(btnAiLeft, btnAiTop),
                    Size = new Size(btnAiWidth, btnAiHeight),
                    Text = "✨",
                    Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                    NormalBackColor = Color.FromArgb(238, 242, 255),
                    NormalForeColor = Color.FromArgb(79, 70, 229),
                    HoverBackColor = Color.FromArgb(224, 231, 255),
                    BorderColor = Color.FromArgb(199, 210, 254),
                    BorderWidth = 1f,
                    CornerRadius = -1,
                    Cursor = Cursors.Hand
                };
                _dashboardToolTip?.SetToolTip(btnAiScan, "AI Title Block Scan (Gemini Vision CAD)");

                var (discBg, discFg, discLabel) = GetDisciplineBadge(drawing.Discipline);

                Panel pnlDiscipline = new Panel
                {
                    Location = new Point(pillLeft, pillTop),
                    Size = new Size(pillWidth, pillHeight),
                    BackColor = Color.Transparent,
                    Cursor = Cursors.Hand
                };

                // When a drawing code is present, the title is prefixed with it in brackets, for
                // example "[A-101] Ground Floor Plan".
                string title = drawing.DisplayTitle;
                if (!string.IsNullOrWhiteSpace(drawing.DrawingCode))
                    title = "[" + drawing.DrawingCode + "] " + title;

                var lblTitle = new Label
                {
                    Text = title,
                    Font = new Font("Segoe UI", 8F),
                    ForeColor = Color.FromArgb(30, 41, 59),
                    Location = new Point(textPadding, textTop),
                    Size = new Size(textWidth, textHeight),
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    BackColor = Color.Transparent,
                    UseMnemonic = false
                };

                // The meta line starts with the size. It adds the revision unless it is "Rev 0".
                // It adds the WBS unless it is "PROJECT", plus the task name when that differs
                // from the WBS, for example "1.2 MB • Rev B • 🎯 WBS 1.3 (Footings)".
                string meta = drawing.DisplaySize;
                if (!string.IsNullOrWhiteSpace(drawing.Revision) && drawing.Revision != "Rev 0")
                    meta = meta + " • " + drawing.Revision;
                if (!string.IsNullOrWhiteSpace(drawing.TaskWbs) && !drawing.TaskWbs.Equals("PROJECT", StringComparison.OrdinalIgnoreCase))
                {
                    meta = meta + " • 🎯 WBS " + drawing.TaskWbs;
                    if (!string.IsNullOrWhiteSpace(drawing.TaskName) && !drawing.TaskName.Equals(drawing.TaskWbs, StringComparison.OrdinalIgnoreCase))
                        meta = meta + " (" + drawing.TaskName + ")";
                }

                var lblMeta = new Label
                {
                    Text = meta,
                    Font = new Font("Segoe UI", 7F),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Location = new Point(textPadding, subTop),
                    Size = new Size(textWidth, subHeight),
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    BackColor = Color.Transparent,
                    UseMnemonic = false
                };

                // The AI scan, the discipline pill's paint and the row's open action.
                WireDrawingItemHandlers(row, btnAiScan, pnlDiscipline, drawing, discBg, discFg, discLabel);

                // Every child except the AI button passes its click to the row, so a click
                // anywhere on the row opens that drawing while the button only runs its scan.
                EventHandler clickHandler = (s, evt) => InvokeOnClick(row, evt);
                lblIcon.Click += clickHandler;
                lblTitle.Click += clickHandler;
                lblMeta.Click += clickHandler;
                pnlDiscipline.Click += clickHandler;

                row.Controls.Add(lblIcon);
                row.Controls.Add(lblTitle);
                row.Controls.Add(lblMeta);
                row.Controls.Add(pnlDiscipline);
                row.Controls.Add(btnAiScan);

                pnlDrawingsList.Controls.Add(row);
            }

            // The list height is the rows' total height clamped between a scaled 60 and 220. For
            // example, 3 rows at 1.0 scale give 126 px, and 6 rows give 252, capped at 220.
            int totalHeight = drawings.Count * (rowHeight + gap);
            pnlDrawingsList.Height = Math.Min(
                Math.Max(WinFormsDpiHelper.Scale(scale, 60), totalHeight),
                WinFormsDpiHelper.Scale(scale, 220)
            );

            WinFormsDpiHelper.ApplyCrispTextRendering(pnlDrawingsList);
            // Restacking must follow the height change because ResizeDrawingsCard positions
            // everything from the list's bottom edge.
            ResizeDrawingsCard();
            pnlDrawingsList.ResumeLayout(true);
        }

        /// <summary>
        /// Stacks the controls from the drawings list downwards: buttons below the list, then the
        /// card height, then the discussion card and the footer. Each step reads the position set
        /// by the step before it.
        /// </summary>
        private void ResizeDrawingsCard()
        {
            float scale = WinFormsDpiHelper.GetScaleFactor(this);
            int yGap = WinFormsDpiHelper.Scale(scale, 8);
            int footerGap = WinFormsDpiHelper.Scale(scale, 12);

            int buttonTopTarget = pnlDrawingsList.Bottom + yGap;

            btnUploadDrawing.Top = buttonTopTarget;
            btnOpenDrawingsWeb.Top = buttonTopTarget;

            int desiredCardHeight = buttonTopTarget + btnUploadDrawing.Height + footerGap;
            pnlDrawingsCard.Height = desiredCardHeight;

            pnlDiscussionCard.Top = pnlDrawingsCard.Bottom + footerGap;
            pnlFooter.Top = pnlDiscussionCard.Bottom + footerGap;
        }

        private void BtnUploadDrawing_Click(object sender, EventArgs e)
        {
            // The license check runs first, so a disallowed user never reaches the file dialog.
            if (!LicenseService.Instance.EnsureProFeatureAllowed("Drawing Upload", this, true))
                return;

            try
            {
                var app = Globals.ThisAddIn?.Application;
                var proj = app?.ActiveProject;
                if (proj == null)
                {
                    EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "No active Microsoft Project file is open.", EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? this, 3200);
                    return;
                }

                // The selected WBS from the last card refresh is preferred; otherwise the first
                // selected task's WBS is used, and a blank result stops with a prompt.
                string taskWbs = _selectedTaskWbs;
                if (string.IsNullOrWhiteSpace(taskWbs))
                {
                    try
                    {
                        var selection = app.ActiveSelection;
                        if (selection != null)
                        {
                            if (selection.Tasks?.Count > 0)
                            {
                                var t = selection.Tasks[1];
                                taskWbs = t.WBS;
                            }
                        }
                    }
                    catch { }
                    
                    if (string.IsNullOrWhiteSpace(taskWbs))
                    {
                        EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "Please select a task in your schedule first.", EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? this, 3200);
                        return;
                    }
                }

                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Select Drawing File to Upload";
                    ofd.Filter = "Drawing Files|*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.dwg|PDF Files|*.pdf|Images|*.png;*.jpg;*.jpeg;*.webp|DWG Files|*.dwg|All Files|*.*";
                    ofd.Multiselect = false;

                    if (ofd.ShowDialog() != DialogResult.OK)
                        return;

                    string filePath = ofd.FileName;
                    var fileInfo = new FileInfo(filePath);
                    // The limit is 50 × 1,048,576 = 52,428,800 bytes; a file of exactly that size
                    // is accepted because the check is strictly greater than.
                    if (fileInfo.Length > 50 * 1048576L) // Limit of 50 MB per drawing
                    {
                        EvtarelLuxuryDialog.Show("File exceeds the 50 MB upload limit.", "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // When a cached mapping has a project folder, the upload key becomes
                    // "folder/name"; otherwise the plain project name is used.
                    string projectFile = proj.Name;
                    try
                    {
                        var mapping = ProjectIdentityService.GetCachedMapping(proj.FullName ?? proj.Name);
                        if (mapping != null && !string.IsNullOrWhiteSpace(mapping.ProjectFolder))
                        {
                            projectFile = mapping.ProjectFolder + "/" + proj.Name;
                        }
                    }
                    catch { }

                    // The button stays disabled until the upload finishes, and both the success
                    // and error paths restore its text and enabled state.
                    btnUploadDrawing.Enabled = false;
                    btnUploadDrawing.Text = "⏳ Uploading...";

                    // The upload runs on a pool thread and is not awaited, so the click handler
                    // returns at once and the results come back through SafeInvoke.
                    Task.Run(async () =>
                    {
                        try
                        {
                            bool ok = await DrawingApiClient.UploadDrawingAsync(projectFile, taskWbs, filePath);
                            SafeInvoke(() =>
                            {
                                btnUploadDrawing.Enabled = true;
                                btnUploadDrawing.Text = "📎 Upload Drawing";
                                if (ok)
                                {
                                    // A successful upload refreshes the card with the same project
                                    // key and WBS used for the upload.
                                    UpdateDrawingsCard(projectFile, taskWbs);
                                    EvtarelCornerToast.ShowSuccess(
                                        "Drawing Uploaded",
                                        $"Uploaded {Path.GetFileName(filePath)}.",
                                        EVTAREL.Scheduler.Utilities.WindowWrapper.GetProjectWindow() ?? this,
                                        3400);
                                }
                                else
                                {
                                    EvtarelLuxuryDialog.Show("Upload failed. Check storage quota or network.", "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the upload are reported here; failures that return
                            // false are reported in the branch above instead.
                            SafeInvoke(() =>
                            {
                                btnUploadDrawing.Enabled = true;
                                btnUploadDrawing.Text = "📎 Upload Drawing";
                                EvtarelLuxuryDialog.Show($"Upload error: {ex.Message}", "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            });
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // This covers failures before the upload starts, such as reading the project,
                // showing the dialog or reading the file size.
                EvtarelLuxuryDialog.Show($"Error: {ex.Message}", "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnOpenDrawingsWeb_Click(object sender, EventArgs e)
        {
            try
            {
                var auth = CloudSyncApiClient.GetEffectiveAuth();
                // The page is Item1 of the auth tuple with trailing slashes removed and
                // "/schedule" appended, opened through the shell so the default browser handles
                // it.
                string baseUrl = auth.Item1.TrimEnd('/') + "/schedule";
                
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = baseUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show($"Could not open browser: {ex.Message}", "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs UI work on the control's thread. Work is dropped once the control is disposed or
        /// has no handle. It runs immediately when already on the UI thread; from another thread it
        /// is queued with BeginInvoke and this method returns without waiting.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// As an expression-bodied property it reads the coordinator's pipe name on every access
        /// instead of keeping a copy.
        /// </summary>
        private static string DiscussIpcPipeName => SuiteAuthCoordinator.DiscussIpcPipeName;

        /// <summary>
        /// The task details are stored before any UI work, so they reflect the latest selection
        /// even while the label update is still queued.
        /// </summary>
        public void UpdateDiscussionCard(string projectFile, string taskId, string taskName, string taskWbs)
        {
            _activeDiscussionProjectFile = projectFile;
            _activeDiscussionTaskId = taskId;
            _activeDiscussionTaskName = taskName;
            _activeDiscussionTaskWbs = taskWbs;

            SafeInvoke(() =>
            {
                if (lblDiscussionTaskInfo == null) return;

                // A missing project file or task id resets the card to its prompt and hides the
                // unread badge.
                if (string.IsNullOrWhiteSpace(projectFile) || string.IsNullOrWhiteSpace(taskId))
                {
                    lblDiscussionTaskInfo.Text = "Select a task or open EVTAREL Discuss";
                    if (lblDiscussionUnreadBadge != null) lblDiscussionUnreadBadge.Visible = false;
                    if (lblDiscussionLaunchHint != null) lblDiscussionLaunchHint.Text = "Standalone messenger synced with selected Gantt task";
                    return;
                }

                // The WBS, when present, is shown in brackets before the name, for example "Task:
                // [1.3] Footings".
                string safeTaskName = string.IsNullOrWhiteSpace(taskWbs)
                    ? taskName
                    : "[" + taskWbs + "] " + taskName;
                lblDiscussionTaskInfo.Text = "Task: " + safeTaskName;

                RefreshDiscussionBadgeAndHintForTask(taskId, taskWbs);
            });

            // Auto broadcast selection to Discuss App if Follow Me is active
            if (IsFollowSelectionOutboundEnabled && !string.IsNullOrWhiteSpace(projectFile) && !string.IsNullOrWhiteSpace(taskId))
            {
                DispatchTaskSelectionToRunningDiscuss(projectFile, taskId, taskName, taskWbs);
            }
        }
    }
}
