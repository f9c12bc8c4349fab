/*
 * Builds two cards in the pane's scrolling content area and keeps them stacked between the
 * discussion card and the footer: a strip of site photos for the selected task, and a chat card
 * for the AI schedule assistant. InitializeCopilotAndPhotosCards creates every control at fixed
 * pixel coordinates and moves the caller's contentTop past each card. It wires clicks to photo
 * refresh, prompt sending, undo, redo and history loading.
 * WireCopilotAndPhotosLayoutAndSelectionHooks must run after the cards exist.
 * ResizeCopilotAndPhotosCards stretches both cards to a new width, and
 * RepositionWave8CardsAndFooter rebuilds the vertical chain whenever a linked card moves or
 * resizes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Utilities;
using TaskExtensions = EVTAREL.Scheduler.Utilities.TaskExtensions;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl
    {
        /// <summary>
        /// Creates both cards and adds them to pnlContent in order, photos first and the assistant
        /// below it. contentTop is passed by ref so that each card takes the running top and then
        /// moves it down by the card height plus a 12-pixel gap. For example, a contentTop of 500
        /// places the photos card at 500, the assistant card at 666 (500 + 154 + 12), and returns
        /// 1038 (666 + 360 + 12). cardWidth sets every right-aligned or full-width child.
        /// </summary>
        private void InitializeCopilotAndPhotosCards(ref int contentTop, int cardWidth)
        {
            // ----------------------------------------------------------------
            // Wave 8 Section A — Task Site Photos (between Discussions + Copilot)
            // ----------------------------------------------------------------
            pnlTaskPhotosCard = CreateCardPanel(contentTop, 154);
            // The 154 here must match the height passed to CreateCardPanel, or the next card will
            // start at the wrong place.
            contentTop += 154 + 12;

            lblTaskPhotosTitle = CreateCardHeader("TASK SITE PHOTOS");
            pnlTaskPhotosCard.Controls.Add(lblTaskPhotosTitle);

            // The count badge starts hidden with the text "0". Its Left follows the title's right
            // edge here and again in ResizeCopilotAndPhotosCards.
            lblTaskPhotosCountBadge = new Label
            {
                Text = "0",
                Visible = false,
                AutoSize = true,
                Font = _badgeFontSmall,
                ForeColor = EvtarelDesignTokens.BluePrimary,
                BackColor = EvtarelDesignTokens.BluePillBg,
                Padding = new Padding(5, 2, 5, 2),
                Location = new Point(lblTaskPhotosTitle.Right + 6, 8),
                UseMnemonic = false
            };
            pnlTaskPhotosCard.Controls.Add(lblTaskPhotosCountBadge);

            btnRefreshTaskPhotos = new PillButton
            {
                Text = "↻",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Size = new Size(28, 22),
                Location = new Point(cardWidth - 14 - 28, 5),
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyBorder,
                NormalForeColor = EvtarelDesignTokens.GreySubtext,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1f
            };
            // The refresh button forces a reload. Selection-driven refreshes from the hooks pass
            // false.
            btnRefreshTaskPhotos.Click += (s, e) => RefreshSelectedTaskPhotos(force: true);
            _dashboardToolTip?.SetToolTip(btnRefreshTaskPhotos, "Refresh site photos for the selected task");
            pnlTaskPhotosCard.Controls.Add(btnRefreshTaskPhotos);

            lblTaskPhotosContext = new Label
            {
                Text = "Select a task to view site photos",
                Font = new Font("Segoe UI", 7.5F),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                BackColor = Color.Transparent,
                Location = new Point(14, 28),
                Size = new Size(cardWidth - 28, 16),
                AutoEllipsis = true,
                UseMnemonic = false
            };
            pnlTaskPhotosCard.Controls.Add(lblTaskPhotosContext);

            pnlTaskPhotosStripHost = new Panel
            {
                Location = new Point(14, 48),
                Size = new Size(cardWidth - 28, 92),
                BackColor = EvtarelDesignTokens.GreyCanvas,
                Padding = new Padding(4)
            };
            // Draws a rounded border with DPI-scaled radius and pen width. The rectangle is one
            // pixel smaller than the panel so that the right and bottom strokes stay inside the
            // client area.
            pnlTaskPhotosStripHost.Paint += (s, e) =>
            {
                float dpiScale = WinFormsDpiHelper.GetScaleFactor(pnlTaskPhotosStripHost);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlTaskPhotosStripHost.Width - 1, pnlTaskPhotosStripHost.Height - 1), WinFormsDpiHelper.Scale(dpiScale, 8)))
                using (var pen = new Pen(EvtarelDesignTokens.GreyBorder, WinFormsDpiHelper.ScaleF(dpiScale, 1.0f)))
                {
                    e.Graphics.DrawPath(pen, path);
                }
            };

            flpTaskPhotosStrip = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.Transparent,
                Padding = new Padding(2)
            };
            // The strip scrolls sideways through a single row of photos. WrapContents is false and
            // AutoScroll is true, so extra items overflow horizontally instead of adding rows.
            EnableDoubleBuffering(flpTaskPhotosStrip);

            lblTaskPhotosEmpty = new Label
            {
                Text = "Select a task in MS Project to load site photos",
                Font = new Font("Segoe UI", 8F),
                ForeColor = EvtarelDesignTokens.GreyMuted,
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false
            };
            pnlTaskPhotosStripHost.Controls.Add(flpTaskPhotosStrip);
            pnlTaskPhotosStripHost.Controls.Add(lblTaskPhotosEmpty);
            // The empty-state label and the strip both fill the host. A control added later sits
            // lower in z-order, so without BringToFront the strip would cover the label.
            lblTaskPhotosEmpty.BringToFront();
            pnlTaskPhotosCard.Controls.Add(pnlTaskPhotosStripHost);

            pnlContent.Controls.Add(pnlTaskPhotosCard);

            // ----------------------------------------------------------------
            // Wave 8 Section B — AI Schedule Copilot (after Task Photos)
            // ----------------------------------------------------------------
            pnlAiCopilotCard = CreateCardPanel(contentTop, 360);
            contentTop += 360 + 12;

            // The assistant card uses the same header and badge pattern as the photos card. The
            // badge is placed 6 pixels right of the title.
            lblAiCopilotTitle = CreateCardHeader("AI SCHEDULE COPILOT");
            pnlAiCopilotCard.Controls.Add(lblAiCopilotTitle);

            lblAiCopilotModelBadge = new Label
            {
                Text = "Gemini 4",
                AutoSize = true,
                Font = _badgeFontSmall,
                ForeColor = EvtarelDesignTokens.BluePrimary,
                BackColor = EvtarelDesignTokens.BluePillBg,
                Padding = new Padding(5, 2, 5, 2),
                Location = new Point(lblAiCopilotTitle.Right + 6, 8),
                UseMnemonic = false
            };
            pnlAiCopilotCard.Controls.Add(lblAiCopilotModelBadge);

            btnAiCopilotExpand = new PillButton
            {
                Text = "⤢ Expand",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                Size = new Size(76, 22),
                Location = new Point(cardWidth - 14 - 76, 5),
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                NormalForeColor = EvtarelDesignTokens.BluePrimary,
                BorderColor = EvtarelDesignTokens.BlueBorder,
                BorderWidth = 1f
            };
            btnAiCopilotExpand.Click += (s, e) => OpenAiCopilotDrawerDialog();
            _dashboardToolTip?.SetToolTip(btnAiCopilotExpand, "Open full-size AI Schedule Copilot workspace");
            pnlAiCopilotCard.Controls.Add(btnAiCopilotExpand);

            // The sign-in banner starts hidden and shares its Location (14, 32) with the
            // quick-prompt strip created below. The two overlap unless one is hidden or moved.
            pnlCopilotAuthBanner = new Panel
            {
                Location = new Point(14, 32),
                Size = new Size(cardWidth - 28, 70),
                BackColor = EvtarelDesignTokens.BluePillBg,
                Visible = false
            };
            pnlCopilotAuthBanner.Paint += (s, e) =>
            {
                float dpiScale = WinFormsDpiHelper.GetScaleFactor(pnlCopilotAuthBanner);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                // The panel is filled white first, so the corners outside the rounded path show
                // white rather than the panel's blue BackColor. The rounded blue fill and border
                // are then drawn on top.
                using (var bgBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.FillRectangle(bgBrush, pnlCopilotAuthBanner.ClientRectangle);
                }

                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlCopilotAuthBanner.Width - 1, pnlCopilotAuthBanner.Height - 1), WinFormsDpiHelper.Scale(dpiScale, 8)))
                using (var bgBrush = new SolidBrush(EvtarelDesignTokens.BluePillBg))
                using (var pen = new Pen(EvtarelDesignTokens.BlueBorder, WinFormsDpiHelper.ScaleF(dpiScale, 1f)))
                {
                    e.Graphics.FillPath(bgBrush, path);
                    e.Graphics.DrawPath(pen, path);
                }
            };

            lblCopilotAuthNotice = new Label
            {
                Text = "Sign in to your EVTAREL Suite account to use Gemini 4 AI Schedule Copilot (offline RSA licenses cannot authorize cloud AI routes).",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Regular),
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                BackColor = Color.Transparent,
                Location = new Point(10, 6),
                Size = new Size(cardWidth - 48, 30),
                UseMnemonic = false
            };
            btnCopilotSignIn = new PillButton
            {
                Text = "🔐 Sign In to EVTAREL Suite",
                Font = new Font("Segoe UI", 7.75F, FontStyle.Bold),
                Size = new Size(162, 24),
                Location = new Point(10, 40),
                NormalBackColor = EvtarelDesignTokens.BluePrimary,
                HoverBackColor = EvtarelDesignTokens.BlueHover,
                NormalForeColor = Color.White
            };
            btnCopilotSignIn.Click += (s, e) => LaunchSuiteSignInFromCopilot();
            pnlCopilotAuthBanner.Controls.Add(lblCopilotAuthNotice);
            pnlCopilotAuthBanner.Controls.Add(btnCopilotSignIn);
            pnlAiCopilotCard.Controls.Add(pnlCopilotAuthBanner);

            // The quick-prompt strip wraps its pills but keeps the fixed 30-pixel height, because
            // AutoSize is false. Pills past the first row are only visible if something else
            // enlarges the strip.
            flpCopilotQuickPills = new FlowLayoutPanel
            {
                Location = new Point(14, 32),
                Size = new Size(cardWidth - 28, 30),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = false,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // The pills are built before the strip is added to the card. BuildQuickPromptPills
            // needs only flpCopilotQuickPills to be non-null.
            BuildQuickPromptPills();
            pnlAiCopilotCard.Controls.Add(flpCopilotQuickPills);

            pnlCopilotTranscriptHost = new Panel
            {
                Location = new Point(14, 66),
                Size = new Size(cardWidth - 28, 128),
                BackColor = EvtarelDesignTokens.GreyCanvas,
                Padding = new Padding(8, 6, 8, 6)
            };
            pnlCopilotTranscriptHost.Paint += (s, e) =>
            {
                float dpiScale = WinFormsDpiHelper.GetScaleFactor(pnlCopilotTranscriptHost);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlCopilotTranscriptHost.Width - 1, pnlCopilotTranscriptHost.Height - 1), WinFormsDpiHelper.Scale(dpiScale, 8)))
                using (var pen = new Pen(EvtarelDesignTokens.GreyBorder, WinFormsDpiHelper.ScaleF(dpiScale, 1f)))
                {
                    e.Graphics.DrawPath(pen, path);
                }
            };

            // The transcript is read-only and fills its padded host. URL detection is off, so text
            // that looks like a link stays plain.
            rtbCopilotTranscript = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = EvtarelDesignTokens.GreyCanvas,
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                Font = new Font("Segoe UI", 8.25F),
                DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            pnlCopilotTranscriptHost.Controls.Add(rtbCopilotTranscript);
            pnlAiCopilotCard.Controls.Add(pnlCopilotTranscriptHost);

            // Suggestions (y 198), pending actions (y 200) and the input host (y 202) start almost
            // on top of one another. The first two start hidden, so at first only the input host
            // shows in that band.
            flpCopilotSuggestions = new FlowLayoutPanel
            {
                Location = new Point(14, 198),
                Size = new Size(cardWidth - 28, 28),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Color.Transparent,
                Visible = false
            };
            pnlAiCopilotCard.Controls.Add(flpCopilotSuggestions);

            pnlCopilotPendingActions = new Panel
            {
                Location = new Point(14, 200),
                Size = new Size(cardWidth - 28, 34),
                BackColor = Color.Transparent,
                Visible = false
            };
            btnCopilotPreviewApply = new PillButton
            {
                Text = "👁 Preview & Apply Changes...",
                Font = new Font("Segoe UI", 8.25F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                NormalBackColor = EvtarelDesignTokens.GreenPrimary,
                HoverBackColor = Color.FromArgb(4, 120, 87),
                NormalForeColor = Color.White
            };
            // Passes null to OpenPendingActionsPreviewAndApply.
            btnCopilotPreviewApply.Click += (s, e) => OpenPendingActionsPreviewAndApply(null);
            pnlCopilotPendingActions.Controls.Add(btnCopilotPreviewApply);
            pnlAiCopilotCard.Controls.Add(pnlCopilotPendingActions);

            pnlCopilotInputHost = new Panel
            {
                Location = new Point(14, 202),
                Size = new Size(cardWidth - 28, 44),
                BackColor = Color.White,
                Padding = new Padding(8, 6, 8, 6)
            };
            pnlCopilotInputHost.Paint += (s, e) =>
            {
                float dpiScale = WinFormsDpiHelper.GetScaleFactor(pnlCopilotInputHost);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlCopilotInputHost.Width - 1, pnlCopilotInputHost.Height - 1), WinFormsDpiHelper.Scale(dpiScale, 8)))
                using (var pen = new Pen(EvtarelDesignTokens.GreyBorderStrong, WinFormsDpiHelper.ScaleF(dpiScale, 1f)))
                {
                    e.Graphics.DrawPath(pen, path);
                }
            };

            txtCopilotPrompt = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                Font = new Font("Segoe UI", 8.5F)
            };
            // Enter sends the prompt, while Shift+Enter falls through and inserts a line break in
            // the multiline box. SuppressKeyPress stops the Enter character from reaching the
            // text. Whitespace-only text is ignored, and _isCopilotBusy blocks a second send while
            // one is still running.
            txtCopilotPrompt.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    string prompt = (txtCopilotPrompt.Text ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(prompt) && !_isCopilotBusy)
                    {
                        // The send task is started without being awaited. The label names where it
                        // came from, so the Enter key and the button can be told apart in
                        // SafeFireAndForget.
                        TaskExtensions.SafeFireAndForget(SendCopilotPromptAsync(prompt), "CopilotPromptEnter");
                    }
                }
            };
            pnlCopilotInputHost.Controls.Add(txtCopilotPrompt);
            pnlAiCopilotCard.Controls.Add(pnlCopilotInputHost);

            btnCopilotSend = new PillButton
            {
                Text = "✨ Ask Gemini",
                Font = new Font("Segoe UI", 8.25F, FontStyle.Bold),
                Size = new Size(124, 30),
                Location = new Point(14, 252),
                NormalBackColor = EvtarelDesignTokens.BluePrimary,
                HoverBackColor = EvtarelDesignTokens.BlueHover,
                DisabledBackColor = EvtarelDesignTokens.GreyBorder,
                NormalForeColor = Color.White,
                DisabledForeColor = EvtarelDesignTokens.GreyMuted
            };
            // The button applies the same trim, empty and busy checks as the Enter key, so both
            // paths send the same text under the same conditions.
            btnCopilotSend.Click += (s, e) =>
            {
                string prompt = (txtCopilotPrompt.Text ?? string.Empty).Trim();
                if (!string.IsNullOrEmpty(prompt) && !_isCopilotBusy)
                {
                    TaskExtensions.SafeFireAndForget(SendCopilotPromptAsync(prompt), "CopilotSendClick");
                }
            };
            pnlAiCopilotCard.Controls.Add(btnCopilotSend);

            btnCopilotUndo = new PillButton
            {
                Text = "↩ Undo",
                Font = new Font("Segoe UI", 7.75F, FontStyle.Bold),
                Size = new Size(72, 30),
                Location = new Point(144, 252),
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyBorder,
                NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1f
            };
            // The same handler serves both buttons: true asks ExecuteCopilotUndoRedoAsync for
            // undo, and false (on Redo below) for redo.
            btnCopilotUndo.Click += (s, e) => TaskExtensions.SafeFireAndForget(ExecuteCopilotUndoRedoAsync(true), "CopilotUndo");
            _dashboardToolTip?.SetToolTip(btnCopilotUndo, "Undo last cloud AI schedule checkpoint");
            pnlAiCopilotCard.Controls.Add(btnCopilotUndo);

            btnCopilotRedo = new PillButton
            {
                Text = "↪ Redo",
                Font = new Font("Segoe UI", 7.75F, FontStyle.Bold),
                Size = new Size(72, 30),
                Location = new Point(222, 252),
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyBorder,
                NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1f
            };
            btnCopilotRedo.Click += (s, e) => TaskExtensions.SafeFireAndForget(ExecuteCopilotUndoRedoAsync(false), "CopilotRedo");
            _dashboardToolTip?.SetToolTip(btnCopilotRedo, "Redo cloud AI schedule checkpoint");
            pnlAiCopilotCard.Controls.Add(btnCopilotRedo);

            btnCopilotHistory = new PillButton
            {
                Text = "🕒",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                Size = new Size(34, 30),
                Location = new Point(cardWidth - 14 - 34, 252),
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyBorder,
                NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1f
            };
            // Passes true to LoadCopilotHistoryAsync, whereas the project-name hook only clears
            // _lastCopilotHistoryFile.
            btnCopilotHistory.Click += (s, e) => TaskExtensions.SafeFireAndForget(LoadCopilotHistoryAsync(true), "CopilotHistory");
            _dashboardToolTip?.SetToolTip(btnCopilotHistory, "Load cloud AI chat history for active project");
            pnlAiCopilotCard.Controls.Add(btnCopilotHistory);

            lblCopilotStatus = new Label
            {
                Text = "Ask Gemini 4 to analyze delays, recovery plans, or propose safe edits.",
                Font = new Font("Segoe UI", 7.25F),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                BackColor = Color.Transparent,
                Location = new Point(14, 288),
                Size = new Size(cardWidth - 28, 16),
                AutoEllipsis = true,
                UseMnemonic = false
            };
            pnlAiCopilotCard.Controls.Add(lblCopilotStatus);

            pnlContent.Controls.Add(pnlAiCopilotCard);
            // The transcript is rendered once the card is built, then the internal layout runs so
            // that the initial visibility and positions are applied before the card is first
            // shown.
            RenderCopilotTranscript();
            LayoutAiCopilotCardInternals();
        }

        /// <summary>
        /// Rebuilds one pill per entry in DefaultCopilotQuickPrompts. It clears first, so calling
        /// it again replaces the pills instead of adding duplicates. If the strip is not yet
        /// created, it does nothing.
        /// </summary>
        private void BuildQuickPromptPills()
        {
            if (flpCopilotQuickPills == null) return;
            flpCopilotQuickPills.Controls.Clear();

            foreach (var quickPrompt in DefaultCopilotQuickPrompts)
            {
                // Each pill's click handler captures its own copy of the prompt text, so clicking
                // a pill sends that pill's prompt.
                string capturedText = quickPrompt;
                var pillFont = new Font("Segoe UI", 7.25F, FontStyle.Bold);
                var pill = new PillButton
                {
                    Text = capturedText,
                    Font = pillFont,
                    AutoSize = false,
                    Height = 24,
                    Width = Math.Min(176, System.Windows.Forms.TextRenderer.MeasureText(capturedText, pillFont).Width + 18),
                    NormalBackColor = EvtarelDesignTokens.BluePillBg,
                    HoverBackColor = EvtarelDesignTokens.BluePillHover,
                    NormalForeColor = EvtarelDesignTokens.BluePrimary,
                    BorderColor = EvtarelDesignTokens.BlueBorder,
                    BorderWidth = 1f,
                    Margin = new Padding(0, 0, 5, 4)
                };
                pill.Click += (s, e) =>
                {
                    // The busy flag is checked at click time, not when the pill is built, so pills
                    // stay clickable but do nothing while a request is running.
                    if (_isCopilotBusy) return;
                    TaskExtensions.SafeFireAndForget(SendCopilotPromptAsync(capturedText), "CopilotQuickPill");
                };
                flpCopilotQuickPills.Controls.Add(pill);
            }
        }

        /// <summary>
        /// Subscribes to geometry changes of every card in the vertical chain and to text changes
        /// that signal a new task or project, then does one layout pass. The photos and assistant
        /// cards hook only SizeChanged, because their Top is set by RepositionWave8CardsAndFooter
        /// itself. Each subscription is guarded, so a missing control skips its hook.
        /// </summary>
        private void WireCopilotAndPhotosLayoutAndSelectionHooks()
        {
            if (pnlDrawingsCard != null)
            {
                pnlDrawingsCard.LocationChanged += OnUpperCardGeometryChanged;
                pnlDrawingsCard.SizeChanged += OnUpperCardGeometryChanged;
            }

            if (pnlDiscussionCard != null)
            {
                pnlDiscussionCard.LocationChanged += OnUpperCardGeometryChanged;
                pnlDiscussionCard.SizeChanged += OnUpperCardGeometryChanged;
            }

            if (pnlFooter != null)
            {
                pnlFooter.LocationChanged += OnUpperCardGeometryChanged;
            }

            if (pnlTaskPhotosCard != null)
            {
                pnlTaskPhotosCard.SizeChanged += OnUpperCardGeometryChanged;
            }

            if (pnlAiCopilotCard != null)
            {
                pnlAiCopilotCard.SizeChanged += OnUpperCardGeometryChanged;
            }

            if (lblDiscussionTaskInfo != null)
            {
                // A change to the discussion card's task label is treated as a selection change.
                // It refreshes photos without forcing a reload.
                lblDiscussionTaskInfo.TextChanged += (s, e) => RefreshSelectedTaskPhotos(force: false);
            }

            if (lblProjectName != null)
            {
                // A project change clears both cache keys, so the last loaded photo selection and
                // history file no longer match. The next refresh or history load then treats the
                // new project as new.
                lblProjectName.TextChanged += (s, e) =>
                {
                    _lastLoadedPhotoSelectionKey = string.Empty;
                    _lastCopilotHistoryFile = string.Empty;
                };
            }

            RepositionWave8CardsAndFooter();
        }

        /// <summary>
        /// All hooked geometry events route to the same relayout, whatever the sender.
        /// </summary>
        private void OnUpperCardGeometryChanged(object sender, EventArgs e)
        {
            RepositionWave8CardsAndFooter();
        }

        /// <summary>
        /// Stacks drawings, discussion, photos, the assistant card and the footer top to bottom,
        /// each one a DPI-scaled gap below the previous Bottom. With drawings ending at 400 and a
        /// gap of 12, discussion moves to Top 412. The method returns early if it is already
        /// running, if the control is disposed, or if any card in the chain is null.
        /// </summary>
        private void RepositionWave8CardsAndFooter()
        {
            if (_isRelayoutingWave8Cards || IsDisposed) return;
            if (pnlDrawingsCard == null || pnlDiscussionCard == null || pnlTaskPhotosCard == null ||
                pnlAiCopilotCard == null || pnlFooter == null)
            {
                return;
            }

            // Setting Top on the discussion card or the footer raises LocationChanged, which calls
            // this method again. The flag makes those nested calls return at once, and the finally
            // block clears it even if a step throws.
            _isRelayoutingWave8Cards = true;
            try
            {
                float dpiScale = WinFormsDpiHelper.GetScaleFactor(this);
                int gap = WinFormsDpiHelper.Scale(dpiScale, 12);

                int drawingsBottom = pnlDrawingsCard.Bottom + gap;
                // Top is assigned only when it differs, so a layout that is already correct raises
                // no further move events.
                if (pnlDiscussionCard.Top != drawingsBottom)
                {
                    pnlDiscussionCard.Top = drawingsBottom;
                }

                int discussionBottom = pnlDiscussionCard.Bottom + gap;
                if (pnlTaskPhotosCard.Top != discussionBottom)
                {
                    pnlTaskPhotosCard.Top = discussionBottom;
                }

                int taskPhotosBottom = pnlTaskPhotosCard.Bottom + gap;
                if (pnlAiCopilotCard.Top != taskPhotosBottom)
                {
                    pnlAiCopilotCard.Top = taskPhotosBottom;
                }

                int copilotBottom = pnlAiCopilotCard.Bottom + gap;
                if (pnlFooter.Top != copilotBottom)
                {
                    pnlFooter.Top = copilotBottom;
                }
            }
            finally
            {
                _isRelayoutingWave8Cards = false;
            }
        }

        /// <summary>
        /// Stretches both cards to dynamicWidth and updates their children. Header badges follow
        /// the titles, header buttons stay right-aligned, and body controls take a shared inner
        /// width that never goes below a scaled 260. For example, a width of 300 with a scaled
        /// padding of 28 gives max(260, 272) = 272, but a width of 250 still gives 260.
        /// </summary>
        private void ResizeCopilotAndPhotosCards(int dynamicWidth, float scale)
        {
            if (pnlTaskPhotosCard == null || pnlAiCopilotCard == null) return;

            int innerHorizontalPadding = WinFormsDpiHelper.Scale(scale, 14);
            int cardCombinedPadding = WinFormsDpiHelper.Scale(scale, 28);
            int titleGap = WinFormsDpiHelper.Scale(scale, 6);
            // The inner width can exceed dynamicWidth minus padding on narrow panes, in which case
            // the body controls extend past the card's right padding.
            int innerFitWidth = Math.Max(WinFormsDpiHelper.Scale(scale, 260), dynamicWidth - cardCombinedPadding);

            // Wave 8 photos
            pnlTaskPhotosCard.Width = dynamicWidth;
            if (lblTaskPhotosCountBadge != null && lblTaskPhotosTitle != null)
            {
                lblTaskPhotosCountBadge.Left = lblTaskPhotosTitle.Right + titleGap;
            }

            if (btnRefreshTaskPhotos != null)
            {
                // Keeps the button's right edge at the scaled 14-pixel inner padding, whatever the
                // button's current width.
                btnRefreshTaskPhotos.Left = dynamicWidth - innerHorizontalPadding - btnRefreshTaskPhotos.Width;
            }

            if (lblTaskPhotosContext != null) lblTaskPhotosContext.Width = innerFitWidth;
            if (pnlTaskPhotosStripHost != null) pnlTaskPhotosStripHost.Width = innerFitWidth;

            // Wave 8 AI Copilot
            pnlAiCopilotCard.Width = dynamicWidth;
            if (lblAiCopilotModelBadge != null && lblAiCopilotTitle != null)
            {
                lblAiCopilotModelBadge.Left = lblAiCopilotTitle.Right + titleGap;
            }

            if (btnAiCopilotExpand != null)
            {
                btnAiCopilotExpand.Left = dynamicWidth - innerHorizontalPadding - btnAiCopilotExpand.Width;
            }

            if (pnlCopilotAuthBanner != null)
            {
                pnlCopilotAuthBanner.Width = innerFitWidth;
                if (lblCopilotAuthNotice != null)
                {
                    // The notice stays 20 scaled pixels narrower than the banner but never below
                    // 140 pixels. That floor is not scaled.
                    lblCopilotAuthNotice.Width = Math.Max(
                        140,
                        innerFitWidth - WinFormsDpiHelper.Scale(scale, 20)
                    );
                }
            }

            if (flpCopilotQuickPills != null) flpCopilotQuickPills.Width = innerFitWidth;
            if (pnlCopilotTranscriptHost != null) pnlCopilotTranscriptHost.Width = innerFitWidth;
            if (flpCopilotSuggestions != null) flpCopilotSuggestions.Width = innerFitWidth;
            if (pnlCopilotPendingActions != null) pnlCopilotPendingActions.Width = innerFitWidth;
            if (pnlCopilotInputHost != null) pnlCopilotInputHost.Width = innerFitWidth;
            if (lblCopilotStatus != null) lblCopilotStatus.Width = innerFitWidth;

            // The internal layout runs before the stack is rebuilt, so
            // RepositionWave8CardsAndFooter uses the cards' final Bottom values.
            LayoutAiCopilotCardInternals();
            RepositionWave8CardsAndFooter();
        }
    }
}
