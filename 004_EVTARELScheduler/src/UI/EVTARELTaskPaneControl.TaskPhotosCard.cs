/*
 * Lays out the assistant card and loads site photos for the selected task, along with a few small
 * helpers for sign-in, busy state, status text, cloud path resolution and the plan snapshot. The
 * card layout stacks its sections from top to bottom at the current DPI, then grows the card to
 * fit and repositions the cards around it. Each photo load cancels the one before it and
 * increments the shared `_taskPhotosGenId` counter. Every async continuation checks that counter,
 * its token and disposal before touching the UI, so results for an older selection are thrown
 * away. Thumbnails are tiles in `flpTaskPhotosStrip` that each download their own image, and
 * clearing the strip disposes those images.
 */
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        /// <summary>
        /// Moves a `y` cursor down the card, placing each section at full inner width and then
        /// advancing past it plus a gap. The banner, suggestions and pending-actions sections only
        /// take space while visible, so hiding them closes the gap. The final `y` becomes the card
        /// height.
        /// </summary>
        private void LayoutAiCopilotCardInternals()
        {
            if (pnlAiCopilotCard == null || this.IsDisposed) return;

            float _s = WinFormsDpiHelper.GetScaleFactor(this);
            int margin = WinFormsDpiHelper.Scale(_s, 14);
            int gap = WinFormsDpiHelper.Scale(_s, 6);
            int gapSm = WinFormsDpiHelper.Scale(_s, 8);
            // The width never drops below 260 logical pixels, so a very narrow card lets children
            // run past its right edge. At scale 1.0 a 300 px card gives 300 - 28 = 272, while a
            // 200 px card still gives 260.
            int innerWidth = Math.Max(WinFormsDpiHelper.Scale(_s, 260), pnlAiCopilotCard.Width - (margin * 2));
            int y = WinFormsDpiHelper.Scale(_s, 32);

            if (pnlCopilotAuthBanner != null && pnlCopilotAuthBanner.Visible)
            {
                pnlCopilotAuthBanner.Top = y;
                pnlCopilotAuthBanner.Width = innerWidth;
                y = pnlCopilotAuthBanner.Bottom + gapSm;
            }

            if (flpCopilotQuickPills != null)
            {
                flpCopilotQuickPills.Top = y;
                flpCopilotQuickPills.Width = innerWidth;
                // The pill row height follows how many rows the pills wrap into, with one 28 px
                // row as the floor.
                int wrapHeight = EstimateWrapHeight(flpCopilotQuickPills, innerWidth, WinFormsDpiHelper.Scale(_s, 28));
                flpCopilotQuickPills.Height = wrapHeight;
                y = flpCopilotQuickPills.Bottom + gap;
            }

            if (pnlCopilotTranscriptHost != null)
            {
                pnlCopilotTranscriptHost.Top = y;
                pnlCopilotTranscriptHost.Width = innerWidth;
                pnlCopilotTranscriptHost.Height = WinFormsDpiHelper.Scale(_s, 128);
                y = pnlCopilotTranscriptHost.Bottom + gap;
            }

            if (flpCopilotSuggestions != null && flpCopilotSuggestions.Visible)
            {
                flpCopilotSuggestions.Top = y;
                flpCopilotSuggestions.Width = innerWidth;
                flpCopilotSuggestions.Height = EstimateWrapHeight(flpCopilotSuggestions, innerWidth, WinFormsDpiHelper.Scale(_s, 26));
                y = flpCopilotSuggestions.Bottom + gap;
            }

            if (pnlCopilotPendingActions != null && pnlCopilotPendingActions.Visible)
            {
                pnlCopilotPendingActions.Top = y;
                pnlCopilotPendingActions.Width = innerWidth;
                pnlCopilotPendingActions.Height = WinFormsDpiHelper.Scale(_s, 32);
                y = pnlCopilotPendingActions.Bottom + gap;
            }

            if (pnlCopilotInputHost != null)
            {
                pnlCopilotInputHost.Top = y;
                pnlCopilotInputHost.Width = innerWidth;
                pnlCopilotInputHost.Height = WinFormsDpiHelper.Scale(_s, 44);
                y = pnlCopilotInputHost.Bottom + gap;
            }

            // Splits one row among Send, Undo, Redo and History with three gaps between them. At
            // scale 1.0 with innerWidth 400: actionGap 18, available 348, undo and redo min(66,
            // max(50, 90)) = 66, send 400 - 66 - 66 - 34 - 18 = 216. Send sits at x 14, Undo at
            // 236, Redo at 308 and History at 380.
            int actionH = WinFormsDpiHelper.Scale(_s, 30);
            int historyW = WinFormsDpiHelper.Scale(_s, 34);
            int actionGap = gap * 3;
            int availableActionsW = Math.Max(WinFormsDpiHelper.Scale(_s, 180), innerWidth - historyW - actionGap);
            // Undo and Redo take about 26% of the available width, clamped between 50 and 66
            // scaled pixels.
            int undoRedoW = Math.Min(WinFormsDpiHelper.Scale(_s, 66), Math.Max(WinFormsDpiHelper.Scale(_s, 50), availableActionsW * 26 / 100));
            int redoW = undoRedoW;
            // The 72 px floor wins on very narrow widths, so the Send, Undo and Redo buttons can
            // then reach into the History button's slot.
            int sendW = Math.Max(WinFormsDpiHelper.Scale(_s, 72), innerWidth - undoRedoW - redoW - historyW - actionGap);
            
            if (btnCopilotSend != null)
            {
                btnCopilotSend.Location = new Point(margin, y);
                btnCopilotSend.Size = new Size(sendW, actionH);
            }
            if (btnCopilotUndo != null)
            {
                btnCopilotUndo.Location = new Point(margin + sendW + gap, y);
                btnCopilotUndo.Size = new Size(undoRedoW, actionH);
            }
            if (btnCopilotRedo != null)
            {
                btnCopilotRedo.Location = new Point(margin + sendW + gap + undoRedoW + gap, y);
                btnCopilotRedo.Size = new Size(redoW, actionH);
            }
            if (btnCopilotHistory != null)
            {
                // History is pinned to the right edge on its own terms, not placed after Redo.
                btnCopilotHistory.Location = new Point(margin + innerWidth - historyW, y);
                btnCopilotHistory.Size = new Size(historyW, actionH);
            }

            // The buttons do not move `y` themselves, so the cursor skips the whole action row
            // here.
            y += actionH + gap;

            if (lblCopilotStatus != null)
            {
                lblCopilotStatus.Location = new Point(margin, y);
                lblCopilotStatus.Width = innerWidth;
                // The status label's bottom plus 10 scaled pixels of padding is the card height
                // assigned below.
                y = lblCopilotStatus.Bottom + WinFormsDpiHelper.Scale(_s, 10);
            }

            if (pnlAiCopilotCard.Height != y)
            {
                pnlAiCopilotCard.Height = y;
            }

            // Re-layout the dashboard/comms content column boundaries so cards and footer bar
            // follow the automatically expanding copilot card layout vertically.
            RepositionWave8CardsAndFooter();
        }

        /// <summary>
        /// Simulates left-to-right wrapping. Each child counts its width and height plus margins,
        /// and a row closes when the next child would cross `availableWidth`. Every child is
        /// counted whether visible or not. A child wider than the row still takes a row alone,
        /// because a row only closes once it holds something. Example with width 200 and children
        /// 86 wide, 30 tall: 86, 172, then 258 &gt; 200 closes row one at 30, the third starts row
        /// two at 30, result 60.
        /// </summary>
        private static int EstimateWrapHeight(FlowLayoutPanel panel, int availableWidth, int minRowHeight)
        {
            // With no children or almost no width, one minimum row is reserved.
            if (panel == null || panel.Controls.Count == 0 || availableWidth <= 20) return minRowHeight;
            int currentRowW = 0;
            // Only the first row gets the minimum as its starting height. Later rows start from
            // their first child's height, and the `Math.Max` at the end only floors the total.
            int currentRowH = minRowHeight;
            int totalH = 0;
            foreach (Control c in panel.Controls)
            {
                int cw = c.Width + c.Margin.Horizontal;
                int ch = c.Height + c.Margin.Vertical;
                if (currentRowW > 0 && currentRowW + cw > availableWidth)
                {
                    totalH += currentRowH;
                    currentRowW = 0;
                    currentRowH = ch;
                }
                else
                {
                    currentRowH = Math.Max(currentRowH, ch);
                }
                currentRowW += cw;
            }
            totalH += currentRowH;
            return Math.Max(minRowHeight, totalH);
        }

        /// <summary>
        /// Each cancellation source is cancelled before disposal, so loads that are still running
        /// see cancellation. Each sits in its own try block so a failure on one does not stop the
        /// other or the thumbnail cleanup. The fields are nulled so later calls skip them.
        /// </summary>
        private void DisposeCopilotAndPhotosResources()
        {
            try
            {
                if (_taskPhotosCts != null)
                {
                    _taskPhotosCts.Cancel();
                    _taskPhotosCts.Dispose();
                    _taskPhotosCts = null;
                }
            }
            catch { }

            try
            {
                if (_copilotCts != null)
                {
                    _copilotCts.Cancel();
                    _copilotCts.Dispose();
                    _copilotCts = null;
                }
            }
            catch { }

            DisposePhotoStripThumbnails();
        }

        /// <summary>
        /// Always forces a reload for the given task. The returned task is not awaited and is
        /// passed to `SafeFireAndForget` with a label.
        /// </summary>
        public void UpdateTaskPhotosCard(string projectFile, string taskId, string taskName, string taskWbs)
        {
            UpdateTaskPhotosCardAsync(projectFile, taskId, taskName, taskWbs, true)
                .SafeFireAndForget("UpdateTaskPhotosCard");
        }

        /// <summary>
        /// Reloads from the stored active discussion task fields. With `force` false, a selection
        /// identical to the last one loaded is skipped.
        /// </summary>
        private void RefreshSelectedTaskPhotos(bool force)
        {
            UpdateTaskPhotosCardAsync(_activeDiscussionProjectFile, _activeDiscussionTaskId, _activeDiscussionTaskName, _activeDiscussionTaskWbs, force)
                .SafeFireAndForget("RefreshSelectedTaskPhotos");
        }

        /// <summary>
        /// Builds the key folder|id|wbs, where the id falls back to the WBS when the task id is
        /// blank. Task id " 12 " with WBS "1.2" under folder "Site/A" gives "Site/A|12|1.2", and a
        /// blank id gives "Site/A|1.2|1.2". Keys are compared ignoring case.
        /// </summary>
        private async Task UpdateTaskPhotosCardAsync(string projectFile, string taskId, string taskName, string taskWbs, bool force)
        {
            if (this.IsDisposed || pnlTaskPhotosCard == null) return;

            string projectFolder = ResolveEffectiveCloudProjectFolder(projectFile);
            string cleanTaskId = (taskId ?? string.Empty).Trim();
            string cleanWbs = (taskWbs ?? string.Empty).Trim();
            string lookupId = !string.IsNullOrWhiteSpace(cleanTaskId) ? cleanTaskId : cleanWbs;

            string key = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}|{1}|{2}",
                projectFolder, lookupId, cleanWbs);
            if (!force && string.Equals(key, _lastLoadedPhotoSelectionKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The key is stored before the load runs, so a failed load for the same selection is
            // only retried when forced.
            _lastLoadedPhotoSelectionKey = key;

            // Cancels any request for the previous selection before deciding what to do with this
            // one.
            if (_taskPhotosCts != null)
            {
                try { _taskPhotosCts.Cancel(); _taskPhotosCts.Dispose(); } catch { }
                _taskPhotosCts = null;
            }

            // Without a folder or an id there is nothing to query, so the strip is cleared to the
            // prompt state and no request is made.
            if (string.IsNullOrWhiteSpace(projectFolder) || string.IsNullOrWhiteSpace(lookupId))
            {
                SafeInvoke(() =>
                {
                    _currentTaskPhotos.Clear();
                    DisposePhotoStripThumbnails();
                    if (lblTaskPhotosCountBadge != null) lblTaskPhotosCountBadge.Visible = false;
                    if (lblTaskPhotosContext != null) lblTaskPhotosContext.Text = "Select a task to view site photos";
                    ShowPhotoStripEmptyState("Select a task in MS Project to load site photos");
                });
                return;
            }

            var cts = new CancellationTokenSource();
            _taskPhotosCts = cts;
            var ct = cts.Token;
            // Every in-flight check below compares against this value. `Interlocked` keeps reads
            // and writes whole because continuations can run off the UI thread.
            long myGen = Interlocked.Increment(ref _taskPhotosGenId);

            // WBS "1.2" with name "Pour slab" gives "[1.2] Pour slab". With no WBS the task name
            // is used, and with no name either, id 12 gives "Task #12".
            string taskLabel =
                string.IsNullOrWhiteSpace(cleanWbs)
                    ? (string.IsNullOrWhiteSpace(taskName) ? ("Task #" + lookupId) : taskName)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}] {1}", cleanWbs, taskName ?? string.Empty).Trim();

            SafeInvoke(() =>
            {
                if (lblTaskPhotosContext != null) lblTaskPhotosContext.Text = "Task: " + taskLabel;
                if (lblTaskPhotosCountBadge != null) lblTaskPhotosCountBadge.Visible = false;
                DisposePhotoStripThumbnails();
                ShowPhotoStripEmptyState("Loading site photos...");
            });

            try
            {
                var resp = await AiCopilotApiClient.GetTaskPhotosAsync(projectFolder, lookupId, null, null, null, ct);
                // After each await the result is dropped if it was cancelled, a newer load has
                // started, or the control is gone.
                if (ct.IsCancellationRequested || myGen != Interlocked.Read(ref _taskPhotosGenId) || this.IsDisposed) return;

                // When the lookup by task id succeeds but finds nothing and the WBS is a different
                // value, the WBS is tried as well. Its result replaces the first only when it
                // actually has photos, so a WBS failure never hides a successful empty result.
                if (resp != null && resp.Success && resp.Photos.Count == 0 &&
                    !string.IsNullOrWhiteSpace(cleanWbs) &&
                    !string.Equals(cleanWbs, lookupId, StringComparison.OrdinalIgnoreCase))
                {
                    var respWbs = await AiCopilotApiClient.GetTaskPhotosAsync(projectFolder, cleanWbs, null, null, null, ct);
                    if (ct.IsCancellationRequested || myGen != Interlocked.Read(ref _taskPhotosGenId) || this.IsDisposed) return;
                    if (respWbs != null && respWbs.Success && respWbs.Photos.Count > 0)
                    {
                        resp = respWbs;
                    }
                }

                // The message prefers the sign-in prompt when the response says auth is required,
                // then the server's error text, then a generic message.
                if (resp == null || !resp.Success)
                {
                    string failMsg = resp != null && resp.AuthRequired
                        ? "Sign in to EVTAREL Cloud to load task site photos"
                        : (resp != null && !string.IsNullOrWhiteSpace(resp.Error) ? resp.Error : "Could not load site photos");

                    SafeInvoke(() =>
                    {
                        _currentTaskPhotos.Clear();
                        if (lblTaskPhotosCountBadge != null) lblTaskPhotosCountBadge.Visible = false;
                        ShowPhotoStripEmptyState(failMsg);
                    });
                    return;
                }

                var photos = resp.Photos ?? new List<TaskPhotoItemDto>();
                // The generation is checked again inside the UI callback, because a queued
                // callback can run after a newer selection has started.
                SafeInvoke(() =>
                {
                    if (myGen != Interlocked.Read(ref _taskPhotosGenId) || this.IsDisposed) return;

                    _currentTaskPhotos.Clear();
                    _currentTaskPhotos.AddRange(photos);

                    if (photos.Count == 0)
                    {
                        if (lblTaskPhotosCountBadge != null) lblTaskPhotosCountBadge.Visible = false;
                        ShowPhotoStripEmptyState("No site photos attached to this task yet");
                        return;
                    }

                    if (lblTaskPhotosCountBadge != null)
                    {
                        lblTaskPhotosCountBadge.Text = photos.Count == 1 ? "1 photo" : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} photos", photos.Count);
                        lblTaskPhotosCountBadge.Visible = true;
                    }

                    // The generation and token travel with the tiles so that every thumbnail
                    // download can be dropped if the selection changes.
                    RenderTaskPhotoThumbnailsPlaceholder(photos, taskLabel, myGen, ct);
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                if (myGen != Interlocked.Read(ref _taskPhotosGenId) || this.IsDisposed) return;
                SafeInvoke(() =>
                {
                    ShowPhotoStripEmptyState("Could not load site photos");
                });
            }
        }

        /// <summary>
        /// The strip and the empty label swap visibility, so only one of them shows at a time.
        /// </summary>
        private void ShowPhotoStripEmptyState(string message)
        {
            if (lblTaskPhotosEmpty == null || flpTaskPhotosStrip == null) return;
            flpTaskPhotosStrip.Visible = false;
            lblTaskPhotosEmpty.Text = message ?? string.Empty;
            lblTaskPhotosEmpty.Visible = true;
            lblTaskPhotosEmpty.BringToFront();
        }

        /// <summary>
        /// Removes tiles from the end so indices stay valid while the collection shrinks. Each tile
        /// leaves the strip before its images and the tile itself are disposed. Layout is suspended
        /// so the strip lays out once at the end.
        /// </summary>
        private void DisposePhotoStripThumbnails()
        {
            if (flpTaskPhotosStrip == null || flpTaskPhotosStrip.IsDisposed) return;
            flpTaskPhotosStrip.SuspendLayout();
            try
            {
                for (int i = flpTaskPhotosStrip.Controls.Count - 1; i >= 0; i--)
                {
                    var c = flpTaskPhotosStrip.Controls[i];
                    flpTaskPhotosStrip.Controls.RemoveAt(i);
                    DisposeControlImagesRecursive(c);
                    c.Dispose();
                }
            }
            finally
            {
                flpTaskPhotosStrip.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Walks the whole control tree and disposes every PictureBox image. It clears each `Image`
        /// property afterwards so nothing keeps a disposed image.
        /// </summary>
        private static void DisposeControlImagesRecursive(Control ctrl)
        {
            if (ctrl == null) return;
            if (ctrl is PictureBox pb && pb.Image != null)
            {
                try { pb.Image.Dispose(); } catch { }
                pb.Image = null;
            }
            foreach (Control child in ctrl.Controls)
            {
                DisposeControlImagesRecursive(child);
            }
        }

        /// <summary>
        /// Rebuilds the strip with one clickable tile per photo. The photo list is copied so each
        /// tile's click opens the viewer over a fixed list, even if the caller's list changes
        /// later.
        /// </summary>
        private void RenderTaskPhotoThumbnailsPlaceholder(List<TaskPhotoItemDto> photos, string taskLabel, long genId, CancellationToken ct)
        {
            if (flpTaskPhotosStrip == null || this.IsDisposed) return;

            DisposePhotoStripThumbnails();
            lblTaskPhotosEmpty.Visible = false;
            flpTaskPhotosStrip.Visible = true;
            flpTaskPhotosStrip.BringToFront();

            float _s = WinFormsDpiHelper.GetScaleFactor(this);
            int tileSize = WinFormsDpiHelper.Scale(_s, 72);
            int gap = WinFormsDpiHelper.Scale(_s, 6);

            var snapshotList = new List<TaskPhotoItemDto>(photos);

            flpTaskPhotosStrip.SuspendLayout();
            try
            {
                for (int idx = 0; idx < snapshotList.Count; idx++)
                {
                    // The index is copied into a local because the click lambda captures it. C#
                    // shares one `for` loop variable across all iterations, so every tile would
                    // otherwise get the final index.
                    int photoIdx = idx;
                    var photo = snapshotList[idx];

                    var tile = new Panel
                    {
                        Size = new Size(tileSize, tileSize),
                        Margin = new Padding(0, 2, gap, 2),
                        BackColor = Color.White,
                        Cursor = Cursors.Hand,
                        Padding = new Padding(2)
                    };

                    // This flag is local to each tile and shared by its paint, enter and leave
                    // handlers. Entering the tile sets it and repaints, which draws a thicker
                    // primary-coloured border.
                    bool isHover = false;
                    tile.Paint += (s, e) =>
                    {
                        WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                        using (var pen = new Pen(isHover ? EvtarelDesignTokens.BluePrimary : EvtarelDesignTokens.GreyBorderStrong, isHover ? 1.5f : 1f))
                        {
                            // Drawing to `Width - 1` and `Height - 1` keeps the right and bottom
                            // edges of the border inside the client area.
                            e.Graphics.DrawRectangle(pen, 0, 0, tile.Width - 1, tile.Height - 1);
                        }
                    };

                    var pic = new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BackColor = EvtarelDesignTokens.GreyElevated,
                        Cursor = Cursors.Hand
                    };

                    // Only a source of "site_evidence", compared ignoring case, gets the green
                    // "AI" badge. Any other value, including null, shows a blue "Chat" badge.
                    bool isAiEvidence = string.Equals(photo.Source, "site_evidence", StringComparison.OrdinalIgnoreCase);
                    var badge = new Label
                    {
                        Text = isAiEvidence ? "AI" : "Chat",
                        Font = new Font("Segoe UI", 6.25f, FontStyle.Bold),
                        ForeColor = Color.White,
                        BackColor = isAiEvidence ? EvtarelDesignTokens.GreenPrimary : EvtarelDesignTokens.BluePrimary,
                        AutoSize = true,
                        Padding = new Padding(3, 1, 3, 1),
                        Location = new Point(3, 3),
                        Cursor = Cursors.Hand,
                        UseMnemonic = false
                    };

                    EventHandler doClick = (s, e) =>
                    {
                        OpenTaskPhotoLightbox(snapshotList, photoIdx, taskLabel);
                    };
                    EventHandler doEnter = (s, e) => { isHover = true; tile.Invalidate(); };
                    EventHandler doLeave = (s, e) => { isHover = false; tile.Invalidate(); };

                    tile.Click += doClick;
                    pic.Click += doClick;
                    badge.Click += doClick;
                    var badgeFont = badge.Font;
                    badge.Disposed += (s, e) => badgeFont.Dispose();
                    tile.MouseEnter += doEnter;
                    pic.MouseEnter += doEnter;
                    tile.MouseLeave += doLeave;
                    pic.MouseLeave += doLeave;

                    // An empty caption with an AI source and no sender gives "Site Photo",
                    // "Source: AI Site Evidence" and the click hint on three lines. A sender adds
                    // " • " and the sender's name after the source.
                    string tooltipText = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "{0}\nSource: {1}{2}\nClick to inspect full size",
                        string.IsNullOrWhiteSpace(photo.Caption) ? "Site Photo" : photo.Caption,
                        isAiEvidence ? "AI Site Evidence" : "Discussion Attachment",
                        string.IsNullOrWhiteSpace(photo.Sender) ? string.Empty : (" • " + photo.Sender)
                    );

                    _dashboardToolTip?.SetToolTip(tile, tooltipText);
                    _dashboardToolTip?.SetToolTip(pic, tooltipText);
                    _dashboardToolTip?.SetToolTip(badge, tooltipText);

                    tile.Controls.Add(pic);
                    tile.Controls.Add(badge);
                    // The badge is brought in front of the docked picture so it stays visible in
                    // the top-left corner.
                    badge.BringToFront();

                    flpTaskPhotosStrip.Controls.Add(tile);

                    // Each download runs on its own and is not awaited, so tiles show at once with
                    // a grey background and fill in as images arrive.
                    LoadThumbnailIntoPictureBoxAsync(pic, photo, genId, ct).SafeFireAndForget("TaskPhotoThumb");
                }
                WinFormsDpiHelper.ApplyCrispTextRendering(flpTaskPhotosStrip);
            }
            finally
            {
                flpTaskPhotosStrip.ResumeLayout(true);
            }
        }

        /// <summary>
        /// If the result is stale, the image is disposed at two points: right after the download,
        /// and again on the UI thread where a newer load may have started in between. An image that
        /// is never assigned has no other owner. On success the previous image is swapped out and
        /// disposed. Any failure leaves the tile empty.
        /// </summary>
        private async Task LoadThumbnailIntoPictureBoxAsync(PictureBox pic, TaskPhotoItemDto photo, long genId, CancellationToken ct)
        {
            Image img = null;
            try
            {
                img = await AiCopilotApiClient.DownloadPhotoImageAsync(photo, false, ct);
                if (img == null) return;

                if (ct.IsCancellationRequested || genId != Interlocked.Read(ref _taskPhotosGenId) || this.IsDisposed || pic.IsDisposed)
                {
                    img.Dispose();
                    return;
                }

                SafeInvoke(() =>
                {
                    if (genId != Interlocked.Read(ref _taskPhotosGenId) || this.IsDisposed || pic.IsDisposed)
                    {
                        img.Dispose();
                        return;
                    }
                    var oldImg = pic.Image;
                    pic.Image = img;
                    if (oldImg != null) { try { oldImg.Dispose(); } catch { } }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens the viewer as a modal dialog at the clicked index and disposes it after it closes.
        /// It is owned by the project window, or this control when that is unavailable. Failures to
        /// open are reported in a message dialog.
        /// </summary>
        private void OpenTaskPhotoLightbox(List<TaskPhotoItemDto> photos, int initialIndex, string taskLabel)
        {
            if (photos == null || photos.Count == 0) return;
            try
            {
                using (var lb = new TaskPhotoLightboxDialog(photos, initialIndex, taskLabel))
                {
                    WinFormsDpiHelper.ShowDialogOwned(lb, WindowWrapper.GetProjectWindow() ?? this);
                }
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show(WindowWrapper.GetProjectWindow() ?? this, 
                    "Could not open photo viewer:\n\n" + ex.Message,
                    "EVTAREL Site Photos", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Picks the first usable folder from the explicit selection, the normalized file hint, and
        /// then the cached identity mapping of the active project. A selection of "Individual", in
        /// any case, does not count as explicit, yet the final fallback still returns the raw
        /// field, so that value can come back from here.
        /// </summary>
        private string ResolveEffectiveCloudProjectFolder(string projectFileHint = null)
        {
            // 1. Use active sidebar dropdown folder selection if user explicitly selected one
            if (!string.IsNullOrWhiteSpace(_currentSelectedProjectFolder) &&
                !string.Equals(_currentSelectedProjectFolder, "Individual", StringComparison.OrdinalIgnoreCase))
            {
                return _currentSelectedProjectFolder.Trim();
            }

            // 2. Resolve from explicit cloud scheduleFilename / ProjectFile hint
            if (!string.IsNullOrWhiteSpace(projectFileHint))
            {
                string norm = AiCopilotApiClient.NormalizeProjectFolderSegment(projectFileHint);
                if (!string.IsNullOrWhiteSpace(norm))
                {
                    return norm;
                }
            }

            // 3. Resolve from active MS Project active identity cache saved folder
            try
            {
                var app = Globals.ThisAddIn?.Application;
                if (app != null && app.ActiveProject != null)
                {
                    // The mapping is keyed by the project's full path, or by its name when the
                    // full path is null. Interop errors while reading it are swallowed and fall
                    // through.
                    var mapping = ProjectIdentityService.GetCachedMapping(app.ActiveProject.FullName ?? app.ActiveProject.Name);
                    if (mapping != null && !string.IsNullOrWhiteSpace(mapping.ProjectFolder))
                    {
                        return mapping.ProjectFolder.Trim();
                    }
                }
            }
            catch { }

            // Final fallback to current UI state
            return _currentSelectedProjectFolder ?? string.Empty;
        }

        /// <summary>
        /// A discussion project file with a slash after its first character is used as is, with
        /// backslashes turned into slashes. A file that only contains backslashes does not qualify.
        /// Otherwise the active project's name is joined to the effective folder: folder "/Site/A/"
        /// and "Plan.mpp" give "Site/A/Plan.mpp". Returns null when nothing is found.
        /// </summary>
        private string ResolveActiveCloudScheduleFilename()
        {
            try
            {
                // 1. Use active discussion task project hint if it looks like a valid cloud scheduleFilename
                if (!string.IsNullOrWhiteSpace(_activeDiscussionProjectFile) &&
                    _activeDiscussionProjectFile.IndexOf('/') > 0)
                {
                    return _activeDiscussionProjectFile.Replace("\\", "/").Trim();
                }

                // 2. Try active MS Project in EVTAREL add-in
                var app = Globals.ThisAddIn?.Application;
                if (app != null && app.ActiveProject != null)
                {
                    // Uses the project name, or the file-name part of its full path when the name
                    // is blank.
                    string mpFile = !string.IsNullOrWhiteSpace(app.ActiveProject.Name) ? app.ActiveProject.Name.Trim() : System.IO.Path.GetFileName(app.ActiveProject.FullName ?? string.Empty);
                    
                    // Associate with active folder to build nested folder/scheduleFilename composition
                    string folder = ResolveEffectiveCloudProjectFolder();
                    if (!string.IsNullOrWhiteSpace(folder) && !string.IsNullOrWhiteSpace(mpFile))
                    {
                        return folder.Trim('/') + "/" + mpFile;
                    }

                    if (!string.IsNullOrWhiteSpace(mpFile))
                    {
                        return mpFile;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Re-runs the card layout because showing or hiding the banner moves every section below
        /// it. A blank custom notice falls back to the default sign-in text.
        /// </summary>
        private void ShowCopilotAuthBanner(bool show, string customNotice = null)
        {
            if (pnlCopilotAuthBanner == null || this.IsDisposed) return;
            pnlCopilotAuthBanner.Visible = show;
            if (show && lblCopilotAuthNotice != null)
            {
                lblCopilotAuthNotice.Text = string.IsNullOrWhiteSpace(customNotice)
                    ? "Sign in to your EVTAREL Suite account to use Gemini 4 AI Schedule Copilot (offline RSA licenses cannot authorize cloud AI routes)."
                    : customNotice.Trim();
            }
            LayoutAiCopilotCardInternals();
        }

        /// <summary>
        /// Opens the sign-in dialog modally at the current auth URL, or a fixed portal address when
        /// there is none. Afterwards it refreshes the avatar and reloads the bearer token. The
        /// banner is hidden only when a non-empty token comes back, so a cancelled sign-in leaves
        /// it showing.
        /// </summary>
        private void LaunchSuiteSignInFromCopilot()
        {
            try
            {
                var effective = CloudSyncApiClient.GetEffectiveAuth();
                string currentUrl = effective != null && !string.IsNullOrWhiteSpace(effective.Item1) ? effective.Item1 : "https://suite-portal.example";
                
                using (var signInDlg = new ActivationForm(currentUrl, null, "Sign in to your EVTAREL Suite account to authorize Gemini 4 AI Copilot."))
                {
                    WinFormsDpiHelper.ShowDialogOwned(signInDlg, WindowWrapper.GetProjectWindow() ?? this);
                }

                UpdateUserAvatarBadge();
                var refreshed = LicenseService.LoadEffectiveSuiteBearerToken();
                if (refreshed != null && !string.IsNullOrWhiteSpace(refreshed.Item2))
                {
                    ShowCopilotAuthBanner(false);
                    SetCopilotStatus("Signed in to EVTAREL Suite. Ready for Gemini 4.");
                }
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show(WindowWrapper.GetProjectWindow() ?? this,
                    "Could not open EVTAREL Suite Sign-In:\n\n" + ex.Message,
                    "EVTAREL AI Copilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The busy flag is set at once on the calling thread, while the button updates are
        /// marshalled to the UI. A null status leaves the current text alone, and an empty string
        /// clears it.
        /// </summary>
        private void SetCopilotBusy(bool busy, string statusText = null)
        {
            _isCopilotBusy = busy;
            SafeInvoke(() =>
            {
                if (btnCopilotSend != null)
                {
                    btnCopilotSend.Enabled = !busy;
                    btnCopilotSend.Text = busy ? "⏳ Thinking..." : "✨ Ask Gemini";
                }
                if (btnCopilotUndo != null) btnCopilotUndo.Enabled = !busy;
                if (btnCopilotRedo != null) btnCopilotRedo.Enabled = !busy;
                if (btnCopilotHistory != null) btnCopilotHistory.Enabled = !busy;
                if (statusText != null) SetCopilotStatus(statusText);
            });
        }

        private void SetCopilotStatus(string text)
        {
            if (lblCopilotStatus != null && !lblCopilotStatus.IsDisposed)
            {
                lblCopilotStatus.Text = text ?? string.Empty;
            }
        }

        /// <summary>
        /// A cached snapshot is reused only when it holds at least one task. Otherwise a new one is
        /// taken from the active project. A result with no tasks is cached but extracted again on
        /// the next call. Returns null when there is no active project, while errors from the
        /// extraction itself reach the caller.
        /// </summary>
        private async Task<ProjectSnapshot> EnsureActiveSnapshotAsync()
        {
            if (_currentSnapshot != null && _currentSnapshot.Tasks != null && _currentSnapshot.Tasks.Count > 0)
            {
                return _currentSnapshot;
            }

            Microsoft.Office.Interop.MSProject.Project mpp = null;
            try { mpp = Globals.ThisAddIn?.Application?.ActiveProject; } catch { }
            if (mpp == null) return null;

            var svc = new ProjectDataService();
            var seed = await svc.ExtractSnapshotAsync(mpp, null, CancellationToken.None, 250);
            if (seed != null)
            {
                _currentSnapshot = seed;
            }
            return seed;
        }
    }
}
