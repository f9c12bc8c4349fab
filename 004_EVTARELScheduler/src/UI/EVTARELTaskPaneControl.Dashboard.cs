/*
 * Members of the task pane that its other files call and nothing declared: the public refresh and
 * cache entries, the card and chip factories, the progress bar painting, the dashboard's empty and
 * waiting states and stage log, the extraction labels, disposal of the copilot resources, and the
 * Discuss, call and update hooks of the pane's cards.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;
using Microsoft.Office.Interop.MSProject;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl
    {
        /// <summary>
        /// These four labels are created by InitializeExtractionLabels and hosted in
        /// pnlExtractionProgress. They stay null until that method has run.
        /// </summary>
        private Label lblExtractionCounter;
        private Label lblExtractionWorkDone;
        private Label lblExtractionWorkTotal;
        private Label lblExtractionPercent;

        /// <summary>Refreshes the dashboard (health, progress, packages) without blocking the caller.</summary>
        public void RefreshDashboard(Project project, bool forceSync)
        {
            // A disposed pane skips the refresh. Otherwise RefreshDashboardAsync runs unawaited,
            // with this method's name passed to SafeFireAndForget as its label, so the caller
            // returns at once.
            if (IsDisposed) return;
            RefreshDashboardAsync(project, forceSync).SafeFireAndForget(nameof(RefreshDashboard));
        }

        /// <summary>Marks the cached snapshot stale, so the next refresh reads the project again.</summary>
        public void InvalidateCache()
        {
            // Setting the dirty flag and dropping the cached snapshot together leaves no old
            // snapshot for a later refresh to pick up.
            _isCacheDirty = true;
            _cachedSnapshot = null;
        }

        /// <summary>The snapshot extraction still running for this project, if any (shared with the health audit).</summary>
        public Task<ProjectSnapshot> GetInFlightSnapshotTask(Project project)
        {
            // The field is read once into a local, so the null test and the returned value refer
            // to the same task even if the field is replaced meanwhile.
            var task = _inFlightSnapshotTask;
            if (task == null || project == null) return null;
            // The running task is returned only when its recorded key matches this project's key,
            // ignoring case. For example, "Plan.mpp" and "PLAN.MPP" count as the same project.
            return string.Equals(_inFlightProjectKey, GetProjectKey(project), StringComparison.OrdinalIgnoreCase) ? task : null;
        }

        /// <summary>
        /// Builds the key that ties an in-flight extraction to a project. It is the project's full
        /// path, or its Name when the path is blank, such as for a project that has never been
        /// saved.
        /// </summary>
        private static string GetProjectKey(Project project)
        {
            if (project == null) return null;
            try
            {
                string fullName = project.FullName;
                return string.IsNullOrWhiteSpace(fullName) ? project.Name : fullName;
            }
            catch
            {
                // Any exception while reading the COM properties yields a null key instead of
                // propagating.
                return null;
            }
        }

        private static void EnableDoubleBuffering(Control control)
        {
            // DoubleBuffered is a protected member of Control, so it is set through reflection
            // with non-public instance binding. If the property is not found, the null-conditional
            // skips the call.
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .SetValue(control, true, null);
        }

        private static GraphicsPath GetRoundedPath(Rectangle bounds, int radius)
        {
            // A negative radius is clamped to zero before the path is built.
            return PillButton.RoundedRect(bounds, Math.Max(0, radius));
        }

        /// <summary>A white rounded card across the pane's content width at the given top.</summary>
        private Panel CreateCardPanel(int top, int height)
        {
            // The card sits at a fixed left of 10 with a design width of 398. The left and right
            // anchors let it stretch with the pane.
            var card = new Panel
            {
                Location = new Point(10, top),
                Size = new Size(398, height),
                BackColor = EvtarelDesignTokens.GreyElevated,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            EnableDoubleBuffering(card);
            card.Paint += (s, e) =>
            {
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                // The outline rectangle is one pixel smaller than the card in each direction, so
                // the pen's right and bottom edges stay inside the client area. The 10-pixel
                // corner radius is scaled for the card's DPI.
                using (var path = GetRoundedPath(new Rectangle(0, 0, card.Width - 1, card.Height - 1), WinFormsDpiHelper.Scale(card, 10)))
                using (var pen = new Pen(EvtarelDesignTokens.GreyBorder))
                    e.Graphics.DrawPath(pen, path);
            };
            return card;
        }

        /// <summary>
        /// A small bold grey caption placed at 14,10 inside a card from CreateCardPanel.
        /// </summary>
        private static Label CreateCardHeader(string text)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                Location = new Point(14, 10),
                AutoSize = true,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// A surface-coloured panel whose outline is drawn as a pill on each paint.
        /// </summary>
        private static Panel CreateChipPanel(int x, int y, int width, int height)
        {
            var chip = new Panel { Location = new Point(x, y), Size = new Size(width, height), BackColor = EvtarelDesignTokens.GreySurface };
            chip.Paint += (s, e) =>
            {
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                // A radius of half the height rounds each end fully. For example, a chip 24 pixels
                // high gets a radius of 12.
                using (var path = GetRoundedPath(new Rectangle(0, 0, chip.Width - 1, chip.Height - 1), chip.Height / 2))
                using (var pen = new Pen(EvtarelDesignTokens.GreyBorder))
                    e.Graphics.DrawPath(pen, path);
            };
            return chip;
        }

        /// <summary>
        /// The label fills its chip, with left padding clearing the rounded end. AutoEllipsis
        /// shortens long text instead of letting it wrap.
        /// </summary>
        private static Label CreateChipLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 4, 0),
                Font = new Font("Segoe UI", 8F),
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                BackColor = Color.Transparent,
                AutoEllipsis = true
            };
        }

        /// <summary>Planned (blue) and actual (green) progress at the status date as two bars.</summary>
        private void PnlProgressBarContainer_Paint(object sender, PaintEventArgs e)
        {
            // The sender is cast rather than a field used, so the same handler can paint any panel
            // it is attached to.
            var panel = (Control)sender;
            WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
            // Each bar gets half of the height left after a 4-pixel gap, and never less than 4.
            // For example, a 20-pixel panel gives h = 8, with the planned bar at y 0 and the
            // actual bar at y 12.
            int h = Math.Max(4, (panel.Height - 4) / 2);
            DrawBar(e.Graphics, new Rectangle(0, 0, panel.Width - 1, h), _plannedPercent, EvtarelDesignTokens.BluePrimary);
            DrawBar(e.Graphics, new Rectangle(0, h + 4, panel.Width - 1, h), _actualPercent, EvtarelDesignTokens.GreenPrimary);
        }

        private static void DrawBar(Graphics g, Rectangle bounds, double percent, Color color)
        {
            // The grey track is filled across the whole width first, so the coloured fill is drawn
            // over it.
            using (var track = GetRoundedPath(bounds, bounds.Height / 2))
            using (var trackBrush = new SolidBrush(EvtarelDesignTokens.GreyDivider))
                g.FillPath(trackBrush, track);
            // The percent is clamped to 0–100 before scaling. For example, a 200-pixel bar at 37.5
            // gives a fill of 75 pixels.
            int width = (int)Math.Round(bounds.Width * Math.Max(0, Math.Min(100, percent)) / 100.0);
            // At zero width only the track is drawn.
            if (width <= 0) return;
            // The fill is at least as wide as the bar is high, so a small value still shows a
            // whole rounded cap. For example, 2% of 200 pixels is 4, but an 8-pixel-high bar draws
            // an 8-pixel fill.
            using (var fill = GetRoundedPath(new Rectangle(bounds.X, bounds.Y, Math.Max(bounds.Height, width), bounds.Height), bounds.Height / 2))
            using (var fillBrush = new SolidBrush(color))
                g.FillPath(fillBrush, fill);
        }

        private static Color GetGradeColor(string grade)
        {
            // Null becomes empty, and the grade is trimmed and upper-cased, so " b " matches B.
            // Anything other than A, B, C, D or F gets the muted grey.
            switch ((grade ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "A": return Color.FromArgb(22, 163, 74);
                case "B": return Color.FromArgb(37, 99, 235);
                case "C": return Color.FromArgb(217, 119, 6);
                case "D": return Color.FromArgb(234, 88, 12);
                case "F": return Color.FromArgb(220, 38, 38);
                default: return EvtarelDesignTokens.GreyMuted;
            }
        }

        /// <summary>Records how long a refresh stage took (the elapsed time since the previous stage).</summary>
        private static void LogDashboardStage(string stage, Stopwatch watch, ref long lastElapsedMs, string detail = null)
        {
            // A null stopwatch counts as 0 ms.
            long now = watch?.ElapsedMilliseconds ?? 0;
            // The printed figure is the time since the previous stage. For example, lastElapsedMs
            // 120 and now 450 prints "+330 ms", with the detail in parentheses only when one is
            // given.
            Debug.WriteLine(string.Format("[Dashboard] {0}: +{1} ms{2}", stage, now - lastElapsedMs, string.IsNullOrEmpty(detail) ? string.Empty : " (" + detail + ")"));
            // Writing back through the ref makes the next stage measure from this one.
            lastElapsedMs = now;
        }

        /// <summary>Puts the health and progress cards back to their placeholders.</summary>
        private void ResetDashboardMetrics(string scoreText, string summaryText)
        {
            lblGradeLetter.Text = "—";
            pnlGradeBadge.BackColor = EvtarelDesignTokens.GreyMuted;
            lblHealthScore.Text = scoreText;
            lblHealthSummary.Text = summaryText;
            lblChipLogic.Text = "• Logic: —";
            lblChipFloat.Text = "• Float: —";
            lblChipLags.Text = "• Negative Lags: —";
            // With both percents at zero, the paint handler draws only the empty tracks. The two
            // Invalidate calls below make the badge and bars repaint with these values.
            _plannedPercent = 0;
            _actualPercent = 0;
            lblPlannedHeader.Text = "Planned: —";
            lblActualHeader.Text = "Actual: —";
            lblVarianceBadge.Text = "—";
            pnlGradeBadge.Invalidate();
            pnlProgressBarContainer.Invalidate();
        }

        /// <summary>The state with no project open.</summary>
        private void ShowEmptyState()
        {
            // Clearing the snapshot and the project key means the next refresh treats whatever
            // project it finds as new to the dashboard.
            _currentSnapshot = null;
            _dashboardProjectKey = null;
            lblProjectName.Text = "No project open";
            lblStatusDate.Text = "Open a project in Microsoft Project";
            // The extraction panel is checked for null because this state can be shown when that
            // panel does not exist.
            if (pnlExtractionProgress != null) pnlExtractionProgress.Visible = false;
            ResetDashboardMetrics("— / 100", "Open a project to evaluate its schedule health.");
            // An empty list clears the work packages card.
            UpdateWorkPackagesCardUI(new System.Collections.Generic.List<WorkPackageScope>());
        }

        /// <summary>The extraction counters under the header, shown while a snapshot is read.</summary>
        private void InitializeExtractionLabels()
        {
            // Every counter label is made the same way: at the top of the panel, 7 pt white text
            // on a transparent background. Only the left position differs.
            Func<int, Label> make = left => new Label
            {
                AutoSize = true,
                Location = new Point(left, 0),
                Font = new Font("Segoe UI", 7F),
                ForeColor = Color.White,
                BackColor = Color.Transparent
            };
            // The fixed left offsets 4, 110, 170 and 230 lay the four counters out in a row.
            lblExtractionCounter = make(4);
            lblExtractionWorkDone = make(110);
            lblExtractionWorkTotal = make(170);
            lblExtractionPercent = make(230);
            // pnlExtractionProgress must already exist, because it is used here without a null
            // check.
            pnlExtractionProgress.Controls.AddRange(new Control[] { lblExtractionCounter, lblExtractionWorkDone, lblExtractionWorkTotal, lblExtractionPercent });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Errors while releasing the copilot and photo resources are swallowed, so
                // base.Dispose still runs.
                try { DisposeCopilotAndPhotosResources(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the ✕ button docked to the right of a dialog's title area.
        /// </summary>
        private static PillButton CreateDlgClose(Form dialog)
        {
            var close = new PillButton
            {
                Text = "✕",
                Size = new Size(28, 24),
                Dock = DockStyle.Right,
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyDivider,
                PressedBackColor = EvtarelDesignTokens.GreyBorder,
                NormalForeColor = EvtarelDesignTokens.GreySubtext
            };
            // DialogResult is set to Cancel before Close, so a ShowDialog caller reads Cancel.
            close.Click += (s, e) => { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
            return close;
        }

        // ── Discussion card ────────────────────────────────────────────────

        /// <summary>Brings EVTAREL Discuss to the front on the selected task, or starts it there when it is not running.</summary>
        private void LaunchOrFocusDiscussApp() => OpenDiscussOnActiveTask(null);

        /// <summary>Opens EVTAREL Discuss on the selected task with a site progress request ready to send.</summary>
        private void SendAskSiteUpdatePrompt()
        {
            // Without a selected task there is no one to ask, so nothing happens.
            if (string.IsNullOrWhiteSpace(_activeDiscussionTaskId)) return;
            // Trim removes the gap left by a missing WBS or name. For example, WBS "1.2" and name
            // "Pour slab" give "Please send a progress update for 1.2 Pour slab."
            OpenDiscussOnActiveTask(("Please send a progress update for " + (_activeDiscussionTaskWbs ?? string.Empty) + " " + (_activeDiscussionTaskName ?? string.Empty)).Trim() + ".");
        }

        /// <summary>
        /// Hands the selected task (and a draft) to a running Discuss over its pipe, as a second Discuss start does;
        /// when none answers, starts Discuss with the same target on its command line.
        /// </summary>
        private void OpenDiscussOnActiveTask(string draft)
        {
            bool hasTask = !string.IsNullOrWhiteSpace(_activeDiscussionTaskId);
            // With no task selected, the pipe message is plain ACTIVATE, which only brings Discuss
            // forward.
            string message = hasTask
                ? BuildDiscussOpenTaskMessage(_activeDiscussionProjectFile, _activeDiscussionTaskId, _activeDiscussionTaskName, _activeDiscussionTaskWbs, true, draft)
                : "ACTIVATE";
            // The pipe is tried first. When a running Discuss accepts the message, no process is
            // started, and the hint depends on whether a draft was sent.
            if (SendToDiscuss(message))
            {
                lblDiscussionLaunchHint.Text = draft == null ? "EVTAREL Discuss is open." : "Site update request ready in EVTAREL Discuss.";
                return;
            }
            string exe = FindSuiteExecutable("EVTAREL.Discuss.exe");
            // With neither a running Discuss nor an executable found, only the hint changes.
            if (exe == null)
            {
                lblDiscussionLaunchHint.Text = "EVTAREL Discuss is not installed on this computer.";
                return;
            }
            // Without a task, Discuss starts with no arguments. Each argument is quoted and passed
            // through Clean, and double quotes in the name and draft become single quotes so they
            // cannot close the quoted argument early. Only the file name of the project is passed.
            string args = !hasTask
                ? string.Empty
                : "\"--project=" + Clean(Path.GetFileName(_activeDiscussionProjectFile ?? string.Empty)) + "\" \"--task-id=" + Clean(_activeDiscussionTaskId)
                  + "\" \"--wbs=" + Clean(_activeDiscussionTaskWbs) + "\" \"--task-name=" + Clean(_activeDiscussionTaskName).Replace("\"", "'") + "\""
                  + (draft == null ? string.Empty : " \"--draft=" + Clean(draft).Replace("\"", "'") + "\"");
            // The working directory is the executable's own folder.
            UnelevatedShellLauncher.LaunchProcessOrFallback(exe, args, Path.GetDirectoryName(exe));
            // The hint is set as soon as the launch is requested; it does not wait for Discuss to
            // come up.
            lblDiscussionLaunchHint.Text = "Starting EVTAREL Discuss…";
        }

        /// <summary>Turns following the Project selection into Discuss on or off.</summary>
        private void ToggleOutboundSyncFollow()
        {
            // Each call flips the flag. The button text follows it, and Invalidate repaints the
            // custom-drawn button.
            IsFollowSelectionOutboundEnabled = !IsFollowSelectionOutboundEnabled;
            btnToggleSyncFollow.Text = IsFollowSelectionOutboundEnabled ? "🔗 Sync: ON" : "🔗 Sync: OFF";
            btnToggleSyncFollow.Invalidate();
        }

        /// <summary>Shows the unread count of the task's discussion (from the cache, refreshed from the cloud).</summary>
        private async void RefreshDiscussionBadgeAndHintForTask(string taskId, string taskWbs)
        {
            if (string.IsNullOrWhiteSpace(taskId)) return;
            int cached;
            // The cache is read under its lock. A task with no entry leaves cached at 0, so the
            // badge stays hidden until the cloud answers.
            lock (_taskUnreadCountCache) _taskUnreadCountCache.TryGetValue(taskId, out cached);
            ShowUnread(cached);
            // The folder is copied to a local before the await, so the request uses the folder
            // selected at the time of the call.
            string folder = _currentSelectedProjectFolder;
            if (string.IsNullOrWhiteSpace(folder)) return;
            TaskDiscussionThreadDto thread = null;
            // Any failure leaves thread null, and the method then stops with the cached count
            // still shown.
            try { thread = await CloudSyncApiClient.GetTaskDiscussionAsync(folder, taskId); } catch { }
            // After the await, the method checks that the pane is alive and that the same task is
            // still active. This stops a slow answer from overwriting the badge of a task selected
            // since.
            if (IsDisposed || thread == null || !string.Equals(_activeDiscussionTaskId, taskId, StringComparison.OrdinalIgnoreCase)) return;
            lock (_taskUnreadCountCache) _taskUnreadCountCache[taskId] = thread.UnreadCount;
            ShowUnread(thread.UnreadCount);
            var last = thread.Messages.LastOrDefault();
            // The hint shows the newest message as "sender: content", or a no-messages line when
            // the thread is empty.
            lblDiscussionLaunchHint.Text = last == null ? "No messages on this task yet." : (last.SenderUsername + ": " + last.Content);
        }

        private void ShowUnread(int count)
        {
            // Counts above 99 show as "99+" (for example 150). Zero or less hides the badge.
            lblDiscussionUnreadBadge.Text = count > 99 ? "99+" : count.ToString();
            lblDiscussionUnreadBadge.Visible = count > 0;
        }

        /// <summary>Tells a running Discuss which task is selected (OPEN_TASK in the background over its pipe), when following is on.</summary>
        private void DispatchTaskSelectionToRunningDiscuss(string projectFile, string taskId, string taskName, string taskWbs)
        {
            if (!IsFollowSelectionOutboundEnabled || string.IsNullOrWhiteSpace(taskId)) return;
            // activate is false, so Discuss follows in the background without coming forward, and
            // no draft is sent.
            string line = BuildDiscussOpenTaskMessage(projectFile, taskId, taskName, taskWbs, false, null);
            // The send runs on a thread-pool thread so the up to 400 ms connect wait does not
            // block the UI. The result is ignored.
            Task.Run(() => SendToDiscuss(line));
        }

        /// <summary>Discuss's OPEN_TASK: file|id|wbs|name (Base64 UTF-8)|account|thread|activate (1 = to the front, 0 = follow in the background)|draft (Base64 UTF-8)|uri.</summary>
        private static string BuildDiscussOpenTaskMessage(string projectFile, string taskId, string taskName, string taskWbs, bool activate, string draft)
        {
            // Name and draft are Base64 because they may contain the separator; the other fields
            // go through Clean. The empty account and thread fields come out as "|||". For
            // example, Plan.mpp, id 42, WBS 1.2, name "Slab", activate, no draft gives
            // "OPEN_TASK|Plan.mpp|42|1.2|U2xhYg==|||1||0".
            return "OPEN_TASK|" + Clean(Path.GetFileName(projectFile ?? string.Empty)) + "|" + Clean(taskId) + "|" + Clean(taskWbs) + "|"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(taskName ?? string.Empty)) + "|||" + (activate ? "1" : "0") + "|"
                + (string.IsNullOrEmpty(draft) ? string.Empty : Convert.ToBase64String(Encoding.UTF8.GetBytes(draft))) + "|0";
        }

        /// <summary>One message to the running Discuss (UTF-8, no terminator, one per connection); false when none answers.</summary>
        private static bool SendToDiscuss(string message)
        {
            try
            {
                // "." targets the local machine.
                using (var pipe = new NamedPipeClientStream(".", DiscussIpcPipeName, PipeDirection.InOut))
                {
                    // Connect throws when no server accepts within 400 ms. Every exception here
                    // becomes false, so callers treat Discuss as not running.
                    pipe.Connect(400);
                    var bytes = Encoding.UTF8.GetBytes(message);
                    // The raw bytes are written with no length prefix or terminator. The message
                    // ends where the pipe is closed at the end of the using block.
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null becomes empty, and pipes and line breaks become spaces, so a value cannot add
        /// fields or lines to a message. For example, "A|B\n" becomes "A B".
        /// </summary>
        private static string Clean(string value) => (value ?? string.Empty).Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();

        /// <summary>A discussion message arriving over the realtime channel raises the task's unread count.</summary>
        private void RecordDiscussionWsMessage(string taskId, string taskWbs, string sender, string content)
        {
            if (string.IsNullOrWhiteSpace(taskId)) return;
            int count;
            lock (_taskUnreadCountCache)
            {
                // The read and the increment happen under one lock, so concurrent messages each
                // count. A missing entry starts at 0, so the first message gives 1.
                _taskUnreadCountCache.TryGetValue(taskId, out count);
                _taskUnreadCountCache[taskId] = ++count;
            }
            // Only the active task's badge and hint change. Counts for other tasks build up in the
            // cache and show when those tasks are selected.
            if (string.Equals(_activeDiscussionTaskId, taskId, StringComparison.OrdinalIgnoreCase))
            {
                ShowUnread(count);
                lblDiscussionLaunchHint.Text = (sender ?? "Site") + ": " + content;
            }
        }

        // ── Calls ──────────────────────────────────────────────────────────

        /// <summary>Shows or hides the incoming-call banner for call signalling events.</summary>
        private void HandleCallEvent(CallEventArgs call)
        {
            if (call == null) return;
            // Matching is by substring on the lower-cased type. Types such as "call_request",
            // "RINGING" or "invite" all open the banner.
            string type = (call.Type ?? string.Empty).ToLowerInvariant();
            if (type.Contains("request") || type.Contains("ring") || type.Contains("invite"))
            {
                _currentIncomingCall = call;
                lblIncomingCallTitle.Text = (call.IsVideo ? "Video call from " : "Call from ") + (call.CallerUsername ?? call.FromUsername ?? "unknown");
                // The subtitle falls back to the project file when the call carries no task name.
                lblIncomingCallSubtitle.Text = string.IsNullOrWhiteSpace(call.TaskName) ? (call.ProjectFile ?? string.Empty) : (call.Wbs + " " + call.TaskName).Trim();
                pnlIncomingCallBanner.Visible = true;
                pnlIncomingCallBanner.BringToFront();
                // Ringing is sent only when both the call id and the caller are known. The
                // null-conditionals skip the whole chain when there is no add-in or sync client.
                if (!string.IsNullOrEmpty(call.CallId) && !string.IsNullOrEmpty(call.CallerUsername))
                    Globals.ThisAddIn?.WebSocketSync?.SendCallRingingAsync(call.CallId, call.CallerUsername).SafeFireAndForget("CallRinging");
            }
            else if (_currentIncomingCall != null && string.Equals(_currentIncomingCall.CallId, call.CallId, StringComparison.OrdinalIgnoreCase))
            {
                // Any other event type for the shown call's id hides the banner. Events for other
                // calls leave it alone.
                _currentIncomingCall = null;
                pnlIncomingCallBanner.Visible = false;
            }
        }

        private void BtnIncomingAnswer_Click(object sender, EventArgs e)
        {
            // The call is taken and the field cleared before anything is sent, so a second click
            // finds null and does nothing.
            var call = _currentIncomingCall;
            pnlIncomingCallBanner.Visible = false;
            _currentIncomingCall = null;
            if (call == null) return;
            // Accept is sent first, then the floating call window opens as callee, with the caller
            // as its target and the local display name falling back to the Windows user name.
            Globals.ThisAddIn?.WebSocketSync?.SendCallAcceptAsync(call.CallId, call.CallerUsername).SafeFireAndForget("CallAccept");
            EVTARELCallFloatingForm.ShowCall(
                roomId: call.CallId,
                userDisplay: call.CallerUsername,
                role: string.Empty,
                username: !string.IsNullOrWhiteSpace(_currentUserNameDisplay) ? _currentUserNameDisplay : Environment.UserName,
                taskName: call.TaskName,
                taskWbs: call.Wbs,
                taskId: call.TaskId,
                projectFile: call.ProjectFile,
                isVideo: call.IsVideo,
                isCaller: false,
                targetUsername: call.CallerUsername,
                call.IsGroupCall);
        }

        private void BtnIncomingDecline_Click(object sender, EventArgs e)
        {
            // As with answering, the pending call is taken and cleared first, so declining happens
            // at most once per banner.
            var call = _currentIncomingCall;
            pnlIncomingCallBanner.Visible = false;
            _currentIncomingCall = null;
            if (call == null) return;
            // The discard carries the reason "declined" along with the call's project file, task
            // id and video flag, each defaulting to empty when missing.
            Globals.ThisAddIn?.WebSocketSync?.SendCallDiscardAsync(call.CallId, call.CallerUsername, "declined", 0, call.ProjectFile ?? string.Empty, call.TaskId ?? string.Empty, call.IsVideo)
                .SafeFireAndForget("CallDecline");
        }

        // ── Updates ────────────────────────────────────────────────────────

        /// <summary>Shows the "restart to update" banner once an update is staged.</summary>
        private void InitializeAutoUpdateSubscription()
        {
            // The handler goes through RunOnUiThread before touching the labels. A null manifest
            // leaves the version blank.
            EventHandler<DesktopUpdateManifest> handler = (s, manifest) => WinFormsDpiHelper.RunOnUiThread(this, () =>
            {
                lblUpdateBannerText.Text = "EVTAREL Scheduler " + (manifest?.Version ?? string.Empty) + " is ready. Restart to update.";
                pnlUpdateReadyBanner.Visible = true;
            });
            try
            {
                DesktopAutoUpdateService.Instance.UpdateReadyForPrompt += handler;
                // The handler is removed when the pane is disposed, so the singleton service stops
                // holding this pane and calling into it.
                Disposed += (s, e) => DesktopAutoUpdateService.Instance.UpdateReadyForPrompt -= handler;
            }
            catch (TypeInitializationException)
            {
                // The update service's addresses are hidden strings; without them there is no update to announce.
            }
        }

        /// <summary>An installed suite program: beside the add-in, in a sibling folder, or under the suite's install folder.</summary>
        internal static string FindSuiteExecutable(string fileName)
        {
            try
            {
                // The search starts from the folder that holds the add-in assembly.
                string here = Path.GetDirectoryName(typeof(EVTARELTaskPaneControl).Assembly.Location) ?? string.Empty;
                // The candidates are checked in order: beside the add-in; then in a sibling folder
                // named after the program without its extension (EVTAREL.Discuss for
                // EVTAREL.Discuss.exe); then under EVTAREL in the local application data folder.
                var candidates = new[]
                {
                    Path.Combine(here, fileName),
                    Path.Combine(Path.GetDirectoryName(here) ?? here, Path.GetFileNameWithoutExtension(fileName), fileName),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVTAREL", Path.GetFileNameWithoutExtension(fileName), fileName)
                };
                // The first existing file wins. The result is null when none exists or when
                // building the paths throws.
                return candidates.FirstOrDefault(File.Exists);
            }
            catch
            {
                return null;
            }
        }
    }
}
