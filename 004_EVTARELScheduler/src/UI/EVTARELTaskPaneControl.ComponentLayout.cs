/*
 * Builds the pane's header, stacked cards, footer and hidden banners, and keeps them sized to the
 * pane.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        /// <summary>
        /// The header is added last so that it docks above the banners, and the content fills the
        /// rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            WinFormsDpiHelper.ConfigureDpiContainer(this);

            // Enable double buffering to eliminate flicker
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.DoubleBuffered = true;

            this.BackColor = Color.FromArgb(241, 245, 249);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            this.Size = new Size(430, 750);
            this.AutoScroll = false;

            _dashboardToolTip = new ToolTip
            {
                InitialDelay = 300,
                ReshowDelay = 150,
                AutoPopDelay = 6000
            };

            // --- Sticky Header Panel (Fixed Top ~92px) ---
            pnlHeader = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(430, 92),
                Dock = DockStyle.Top,
                BackColor = Color.White
            };
            pnlHeader.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(Color.FromArgb(226, 232, 240), 1f))
                {
                    e.Graphics.DrawLine(borderPen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
                }
            };

            lblAppKicker = new Label
            {
                Text = "EVTAREL SCHEDULER  •  DASHBOARD",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(14, 10),
                Size = new Size(190, 16),
                AutoEllipsis = true
            };

            lblProjectName = new Label
            {
                Text = "No Active Project",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(13, 27),
                Size = new Size(396, 26),
                AutoEllipsis = true
            };

            // --- Status Date Badge ---
            pnlStatusDateBadge = new Panel
            {
                Location = new Point(14, 58),
                Size = new Size(398, 24),
                BackColor = Color.FromArgb(241, 245, 249)
            };
            pnlStatusDateBadge.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlStatusDateBadge);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var maskBrush = new SolidBrush(pnlHeader.BackColor))
                {
                    e.Graphics.FillRectangle(maskBrush, pnlStatusDateBadge.ClientRectangle);
                }
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlStatusDateBadge.Width - 1, pnlStatusDateBadge.Height - 1), WinFormsDpiHelper.Scale(scale, 11)))
                {
                    using (var fillBrush = new SolidBrush(Color.FromArgb(241, 245, 249)))
                    {
                        e.Graphics.FillPath(fillBrush, path);
                    }
                    using (var borderPen = new Pen(Color.FromArgb(203, 213, 225), WinFormsDpiHelper.ScaleF(scale, 1f)))
                    {
                        e.Graphics.DrawPath(borderPen, path);
                    }
                }
            };

            lblStatusDate = new Label
            {
                Text = "● Status Date: —",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(2, 132, 199),
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            pnlStatusDateBadge.Controls.Add(lblStatusDate);

            // Extraction/Progress Bar under header
            pnlExtractionProgress = new Panel
            {
                Location = new Point(0, 89),
                Size = new Size(0, 3),
                BackColor = Color.FromArgb(2, 132, 199),
                Visible = false
            };
            InitializeExtractionLabels();

            // --- User Avatar Badge (Right-Aligned in Header Top Row) ---
            pnlUserAvatarBadge = new Panel
            {
                Size = new Size(130, 26),
                Location = new Point(286, 8),
                BackColor = Color.FromArgb(248, 250, 252),
                Cursor = Cursors.Hand
            };
            pnlUserAvatarBadge.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlUserAvatarBadge);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var maskBrush = new SolidBrush(pnlHeader.BackColor))
                {
                    e.Graphics.FillRectangle(maskBrush, pnlUserAvatarBadge.ClientRectangle);
                }
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlUserAvatarBadge.Width - 1, pnlUserAvatarBadge.Height - 1), WinFormsDpiHelper.Scale(scale, 13)))
                {
                    using (var fillBrush = new SolidBrush(pnlUserAvatarBadge.BackColor))
                    {
                        e.Graphics.FillPath(fillBrush, path);
                    }
                    using (var borderPen = new Pen(Color.FromArgb(203, 213, 225), WinFormsDpiHelper.ScaleF(scale, 1f)))
                    {
                        e.Graphics.DrawPath(borderPen, path);
                    }
                }
            };

            pnlAvatarCircle = new Panel
            {
                Location = new Point(2, 2),
                Size = new Size(22, 22),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            pnlAvatarCircle.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlAvatarCircle);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                int diameter = Math.Max(4, Math.Min(pnlAvatarCircle.Width, pnlAvatarCircle.Height) - 1);
                int drawX = (pnlAvatarCircle.Width - 1 - diameter) / 2;
                int drawY = (pnlAvatarCircle.Height - 1 - diameter) / 2;
                var rect = new Rectangle(drawX, drawY, diameter, diameter);

                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(rect);
                    using (var grad = new LinearGradientBrush(new Rectangle(drawX, drawY, diameter + 1, diameter + 1), Color.FromArgb(37, 99, 235), Color.FromArgb(16, 185, 129), LinearGradientMode.ForwardDiagonal))
                    {
                        e.Graphics.FillPath(grad, path);
                    }
                    using (var borderPen = new Pen(Color.FromArgb(147, 197, 253), WinFormsDpiHelper.ScaleF(scale, 1f)))
                    {
                        e.Graphics.DrawPath(borderPen, path);
                    }
                }

                string initials = GetUserInitials(_currentUserNameDisplay);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (var f = new Font("Segoe UI", 7f, FontStyle.Bold))
                {
                    using (var brush = new SolidBrush(Color.White))
                    {
                        using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                        {
                            e.Graphics.DrawString(initials, f, brush, new RectangleF(drawX, drawY, diameter + 1, diameter + 1), fmt);
                        }
                    }
                }
            };

            lblAvatarStatusDot = new Label
            {
                Text = "●",
                Font = new Font("Segoe UI", 6.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139),
                BackColor = Color.Transparent,
                Location = new Point(25, 6),
                AutoSize = true,
                Cursor = Cursors.Hand
            };

            lblAvatarUsername = new Label
            {
                Text = _currentUserNameDisplay,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                BackColor = Color.Transparent,
                Location = new Point(36, 5),
                AutoSize = true,
                Cursor = Cursors.Hand
            };

            pnlUserAvatarBadge.Controls.Add(pnlAvatarCircle);
            pnlUserAvatarBadge.Controls.Add(lblAvatarStatusDot);
            pnlUserAvatarBadge.Controls.Add(lblAvatarUsername);

            Action openSettingsAction = () =>
            {
                try
                {
                    using (var dlg = new SettingsForm())
                    {
                        dlg.ShowDialog(this);
                        UpdateUserAvatarBadge();
                    }
                }
                catch { }
            };

            pnlUserAvatarBadge.Click += (s, e) => openSettingsAction();
            pnlAvatarCircle.Click += (s, e) => openSettingsAction();
            lblAvatarStatusDot.Click += (s, e) => openSettingsAction();
            lblAvatarUsername.Click += (s, e) => openSettingsAction();

            pnlHeader.Controls.Add(lblAppKicker);
            pnlHeader.Controls.Add(pnlUserAvatarBadge);
            pnlHeader.Controls.Add(lblProjectName);
            pnlHeader.Controls.Add(pnlStatusDateBadge);
            pnlHeader.Controls.Add(pnlExtractionProgress);

            // Resizing handler to preserve right alignment of user badge without pushing into center badge
            pnlHeader.Resize += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlHeader);
                int hw = pnlHeader.ClientSize.Width;
                int badgeW = pnlUserAvatarBadge.Width;
                int maxBadgeX = Math.Max(WinFormsDpiHelper.Scale(scale, 150), hw - WinFormsDpiHelper.Scale(scale, 14) - badgeW);
                pnlUserAvatarBadge.Left = maxBadgeX;

                int textRightBound = Math.Max(WinFormsDpiHelper.Scale(scale, 110), pnlUserAvatarBadge.Left - WinFormsDpiHelper.Scale(scale, 20));
                lblAppKicker.Width = textRightBound;
                lblProjectName.Width = textRightBound;
                pnlStatusDateBadge.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 200), hw - WinFormsDpiHelper.Scale(scale, 28));
            };

            // --- Content Panel (Below sticky header) ---
            pnlContent = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(241, 245, 249),
                Padding = new Padding(12, 10, 12, 12)
            };

            EnableDoubleBuffering(pnlContent);
            pnlContent.HorizontalScroll.Maximum = 0;
            pnlContent.HorizontalScroll.Visible = false;

            int yPos = 10; // Reduced top padding

            // ===================== CLOUD SYNCHRONIZATION CARD =====================
            pnlCloudCard = CreateCardPanel(yPos, 126);
            yPos += 138;

            lblCloudCardTitle = CreateCardHeader("CLOUD SYNCHRONIZATION");
            lblCloudCardTitle.AutoSize = false;
            lblCloudCardTitle.AutoEllipsis = true;
            lblCloudCardTitle.Size = new Size(Math.Max(100, 234), 18);
            pnlCloudCard.Controls.Add(lblCloudCardTitle);

            btnProjectSelector = new PillButton
            {
                Text = "👤 Individual ▾",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                Size = new Size(130, 22),
                Location = new Point(254, 5),
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                NormalForeColor = EvtarelDesignTokens.BluePrimary,
                BorderColor = EvtarelDesignTokens.BlueBorder,
                BorderWidth = 1f
            };
            btnProjectSelector.Click += BtnProjectSelector_Click;
            pnlCloudCard.Controls.Add(btnProjectSelector);

            pnlCloudStatusBadge = new Panel
            {
                Location = new Point(14, 30), 
                Size = new Size(370, 24),
                BackColor = Color.FromArgb(241, 245, 249)
            };
            pnlCloudStatusBadge.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlCloudStatusBadge);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var hideBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.FillRectangle(hideBrush, pnlCloudStatusBadge.ClientRectangle);
                }
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlCloudStatusBadge.Width - 1, pnlCloudStatusBadge.Height - 1), WinFormsDpiHelper.Scale(scale, 11)))
                {
                    using (var fillBrush = new SolidBrush(pnlCloudStatusBadge.BackColor))
                    {
                        e.Graphics.FillPath(fillBrush, path);
                    }
                    using (var borderPen = new Pen(EvtarelDesignTokens.GreyBorderStrong, WinFormsDpiHelper.ScaleF(scale, 1f)))
                    {
                        e.Graphics.DrawPath(borderPen, path);
                    }
                }
            };

            lblCloudStatusBadge = new Label
            {
                Text = "● Checking Cloud Status...",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139),
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlCloudStatusBadge.Controls.Add(lblCloudStatusBadge);
            pnlCloudCard.Controls.Add(pnlCloudStatusBadge);

            lblCloudRevisionInfo = new Label
            {
                Text = "Checking cloud project...",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(14, 58),
                Size = new Size(370, 16),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true
            };
            pnlCloudCard.Controls.Add(lblCloudRevisionInfo);

            int cloudOpsBtnWidth = 181; // Initial dynamically updated on resize
            btnCloudPullUpdates = new PillButton
            {
                Text = "📥 Pull Updates",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(cloudOpsBtnWidth, 30),
                Location = new Point(14, 82),
                NormalBackColor = Color.FromArgb(248, 250, 252),
                HoverBackColor = Color.FromArgb(241, 245, 249),
                NormalForeColor = Color.FromArgb(148, 163, 184),
                BorderColor = Color.FromArgb(226, 232, 240),
                BorderWidth = 1f,
                Enabled = false
            };
            btnCloudPullUpdates.Click += (s, e) =>
            {
                Globals.ThisAddIn?.ShowPullFieldProgressDialog(null, null);
            };
            pnlCloudCard.Controls.Add(btnCloudPullUpdates);

            btnCloudPublish = new PillButton
            {
                Text = "☁ Publish Cloud",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(cloudOpsBtnWidth, 30),
                Location = new Point(14 + cloudOpsBtnWidth + 8, 82),
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                NormalForeColor = EvtarelDesignTokens.BluePrimary,
                BorderColor = EvtarelDesignTokens.BlueBorder,
                BorderWidth = 1f
            };
            btnCloudPublish.Click += (s, e) =>
            {
                Globals.ThisAddIn?.ShowPublishCloudDialog(null);
            };
            pnlCloudCard.Controls.Add(btnCloudPublish);

            pnlContent.Controls.Add(pnlCloudCard);

            // ===================== SCHEDULE QUALITY HEALTH CARD =====================
            pnlHealthCard = CreateCardPanel(yPos, 206);
            yPos += 218;

            lblHealthCardTitle = CreateCardHeader("SCHEDULE QUALITY HEALTH");
            pnlHealthCard.Controls.Add(lblHealthCardTitle);

            // Grade Badge
            pnlGradeBadge = new Panel
            {
                Location = new Point(14, 28), Size = new Size(46, 46),
                BackColor = Color.FromArgb(5, 150, 105)
            };
            pnlGradeBadge.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlGradeBadge);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var hideBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.FillRectangle(hideBrush, pnlGradeBadge.ClientRectangle);
                }
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlGradeBadge.Width - 1, pnlGradeBadge.Height - 1), WinFormsDpiHelper.Scale(scale, 12)))
                {
                    using (var fillBrush = new SolidBrush(pnlGradeBadge.BackColor))
                    {
                        e.Graphics.FillPath(fillBrush, path);
                    }
                }
            };
            lblGradeLetter = new Label
            {
                Text = "—",
                Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlGradeBadge.Controls.Add(lblGradeLetter);
            pnlHealthCard.Controls.Add(pnlGradeBadge);

            lblHealthScore = new Label
            {
                Text = "— / 100", Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(68, 26), Size = new Size(300, 26)
            };
            pnlHealthCard.Controls.Add(lblHealthScore);

            lblHealthSummary = new Label
            {
                Text = "Waiting for project data...", Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(69, 56), Size = new Size(300, 20),
                AutoEllipsis = true
            };
            pnlHealthCard.Controls.Add(lblHealthSummary);

            // Chips Row 1: Logic & Float
            pnlChipLogic = CreateChipPanel(14, 88, 181, 26);
            lblChipLogic = CreateChipLabel("• Logic: —");
            pnlChipLogic.Controls.Add(lblChipLogic);
            pnlHealthCard.Controls.Add(pnlChipLogic);

            pnlChipFloat = CreateChipPanel(203, 88, 181, 26);
            lblChipFloat = CreateChipLabel("• Float: —");
            pnlChipFloat.Controls.Add(lblChipFloat);
            pnlHealthCard.Controls.Add(pnlChipFloat);

            // Chips Row 2: Lags (Full Width)
            pnlChipLags = CreateChipPanel(14, 120, 370, 26);
            lblChipLags = CreateChipLabel("• Negative Lags: —");
            pnlChipLags.Controls.Add(lblChipLags);
            pnlHealthCard.Controls.Add(pnlChipLags);

            // Full Health Audit Button (Pill)
            btnOpenHealthAudit = new PillButton
            {
                Text = "Full Health Audit...",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(14, 156), Size = new Size(370, 36),
                NormalBackColor = Color.FromArgb(30, 41, 59),
                HoverBackColor = Color.FromArgb(51, 65, 85),
                NormalForeColor = Color.White
            };
            btnOpenHealthAudit.Click += BtnOpenHealthAudit_Click;
            pnlHealthCard.Controls.Add(btnOpenHealthAudit);

            pnlContent.Controls.Add(pnlHealthCard);

            // ===================== S-CURVE PROGRESS CARD =====================
            pnlProgressCard = CreateCardPanel(yPos, 236);
            yPos += 248;

            lblProgressCardTitle = CreateCardHeader("S-CURVE PROGRESS TRACKING");
            pnlProgressCard.Controls.Add(lblProgressCardTitle);

            btnCopyOverallProgress = new CopyIconButton
            {
                Name = "btnCopyOverallProgress",
                Size = new Size(26, 20),
                Location = new Point(358, 6),
                Enabled = false,
                AccessibleName = "Copy Overall Progress row"
            };
            btnCopyOverallProgress.Click += (s, e) => CopyProgressRowToClipboard("Overall Progress", _plannedPercent, _actualPercent, _aheadDelayDays, btnCopyOverallProgress);
            _dashboardToolTip?.SetToolTip(btnCopyOverallProgress, "Copy Overall Progress (Planned, Actual, Variance, Num. Days) to paste into Excel, Word, or PowerPoint tables");
            pnlProgressCard.Controls.Add(btnCopyOverallProgress);

            lblPlannedHeader = new Label
            {
                Text = "Planned: 0.0%", Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 175),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(14, 30), AutoSize = true
            };
            pnlProgressCard.Controls.Add(lblPlannedHeader);

            lblActualHeader = new Label
            {
                Text = "Actual: 0.0%", Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 104, 56),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(160, 30), AutoSize = true
            };
            pnlProgressCard.Controls.Add(lblActualHeader);

            // Progress status badge directly above gauge
            pnlVarianceBadge = new Panel
            {
                Location = new Point(14, 60),
                Size = new Size(370, 26),
                BackColor = Color.FromArgb(236, 253, 245)
            };
            pnlVarianceBadge.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlVarianceBadge);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var bgBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.FillRectangle(bgBrush, pnlVarianceBadge.ClientRectangle);
                }
                var rect = new Rectangle(0, 0, pnlVarianceBadge.Width - 1, pnlVarianceBadge.Height - 1);
                using (var path = GetRoundedPath(rect, WinFormsDpiHelper.Scale(scale, 12)))
                {
                    using (var fillBrush = new SolidBrush(pnlVarianceBadge.BackColor))
                    {
                        e.Graphics.FillPath(fillBrush, path);
                    }
                    using (var borderPen = new Pen(_varianceBadgeBorderColor, WinFormsDpiHelper.ScaleF(scale, 1f)))
                    {
                        e.Graphics.DrawPath(borderPen, path);
                    }
                }
            };

            lblVarianceBadge = new Label
            {
                Text = "✓ On Track: 0.0% (0 days)",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(6, 95, 70),
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlVarianceBadge.Controls.Add(lblVarianceBadge);
            pnlProgressCard.Controls.Add(pnlVarianceBadge);

            pnlProgressBarContainer = new Panel
            {
                Location = new Point(14, 96), Size = new Size(370, 78),
                BackColor = Color.White
            };
            pnlProgressBarContainer.Paint += PnlProgressBarContainer_Paint;
            pnlProgressCard.Controls.Add(pnlProgressBarContainer);

            btnOpenSCurve = new PillButton
            {
                Text = "View S-Curve Chart...",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(14, 186), Size = new Size(370, 36),
                NormalBackColor = Color.FromArgb(16, 124, 65),
                HoverBackColor = Color.FromArgb(21, 150, 80),
                NormalForeColor = Color.White
            };
            btnOpenSCurve.Click += BtnOpenSCurve_Click;
            pnlProgressCard.Controls.Add(btnOpenSCurve);

            pnlContent.Controls.Add(pnlProgressCard);

            // ===================== WORK PACKAGES & TRADES PROGRESS CARD =====================
            int packagesCardHeight = 360; // Initial height
            pnlWorkPackagesCard = CreateCardPanel(yPos, packagesCardHeight);
            yPos += packagesCardHeight + 12;

            lblWorkPackagesCardTitle = CreateCardHeader("WORK PACKAGES & TRADES PROGRESS");
            lblWorkPackagesCardTitle.AutoSize = false;
            lblWorkPackagesCardTitle.AutoEllipsis = true;
            lblWorkPackagesCardTitle.Size = new Size(240, 18);
            pnlWorkPackagesCard.Controls.Add(lblWorkPackagesCardTitle);

            InitializeWorkPackageModeAndOutlineControls(398);

            pnlPackagesContainer = new Panel
            {
                Location = new Point(14, 34),
                Size = new Size(370, packagesCardHeight - 46),
                BackColor = Color.Transparent,
                AutoScroll = false
            };
            EnableDoubleBuffering(pnlPackagesContainer);
            pnlWorkPackagesCard.Controls.Add(pnlPackagesContainer);

            pnlContent.Controls.Add(pnlWorkPackagesCard);

            // ===================== GANTT VIEWS CARD =====================
            pnlViewsCard = CreateCardPanel(yPos, 126);
            yPos += 138;

            lblViewsCardTitle = CreateCardHeader("1-CLICK EVTAREL GANTT VIEWS");
            pnlViewsCard.Controls.Add(lblViewsCardTitle);

            btnApplyProgressView = new PillButton
            {
                Text = "Apply EVTAREL Progress Gantt", Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(14, 32), Size = new Size(370, 36),
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                NormalForeColor = EvtarelDesignTokens.BluePrimary,
                BorderColor = EvtarelDesignTokens.BlueBorder,
                BorderWidth = 1f
            };
            btnApplyProgressView.Click += BtnApplyProgressView_Click;
            pnlViewsCard.Controls.Add(btnApplyProgressView);

            btnApplyQualityView = new PillButton
            {
                Text = "Apply EVTAREL Quality Gantt", Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(14, 76), Size = new Size(370, 36),
                NormalBackColor = EvtarelDesignTokens.GreenPillBg,
                HoverBackColor = EvtarelDesignTokens.GreenPillHover,
                NormalForeColor = EvtarelDesignTokens.GreenPrimary,
                BorderColor = EvtarelDesignTokens.GreenBorder,
                BorderWidth = 1f
            };
            btnApplyQualityView.Click += BtnApplyQualityView_Click;
            pnlViewsCard.Controls.Add(btnApplyQualityView);

            pnlContent.Controls.Add(pnlViewsCard);

            // ===================== DRAWINGS CARD =====================
            pnlDrawingsCard = CreateCardPanel(yPos, 180);
            yPos += 192;

            lblDrawingsCardTitle = CreateCardHeader("REFERENCE DRAWINGS");
            pnlDrawingsCard.Controls.Add(lblDrawingsCardTitle);

            lblTaskBoqPill = new Label
            {
                Location = new Point(140, 8), Size = new Size(244, 18),
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(5, 150, 105),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true,
                Visible = false
            };
            pnlDrawingsCard.Controls.Add(lblTaskBoqPill);

            // Storage gauge bar
            pnlStorageGaugeBar = new Panel
            {
                Location = new Point(14, 30), Size = new Size(370, 8),
                BackColor = Color.FromArgb(226, 232, 240)
            };
            pnlStorageGaugeBar.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlStorageGaugeBar);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlStorageGaugeBar.Width - 1, pnlStorageGaugeBar.Height - 1), WinFormsDpiHelper.Scale(scale, 4)))
                {
                    using (var brush = new SolidBrush(Color.FromArgb(226, 232, 240)))
                    {
                        e.Graphics.FillPath(brush, path);
                    }
                }
            };
            pnlDrawingsCard.Controls.Add(pnlStorageGaugeBar);

            lblStorageGaugeText = new Label
            {
                Text = "Storage: -- / --", Font = new Font("Segoe UI", 7F),
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(14, 40), Size = new Size(370, 16),
                TextAlign = ContentAlignment.MiddleRight
            };
            pnlDrawingsCard.Controls.Add(lblStorageGaugeText);

            pnlDrawingsList = new Panel
            {
                Location = new Point(14, 58), Size = new Size(370, 60),
                BackColor = Color.FromArgb(248, 250, 252),
                AutoScroll = true
            };
            pnlDrawingsList.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlDrawingsList);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (var path = GetRoundedPath(new Rectangle(0, 0, pnlDrawingsList.Width - 1, pnlDrawingsList.Height - 1), WinFormsDpiHelper.Scale(scale, 6)))
                {
                    using (var borderPen = new Pen(Color.FromArgb(226, 232, 240), WinFormsDpiHelper.ScaleF(scale, 1f)))
                    {
                        e.Graphics.DrawPath(borderPen, path);
                    }
                }
            };

            lblDrawingsEmpty = new Label
            {
                Text = "Select a task to view its drawings", Font = new Font("Segoe UI", 8F),
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter
            };
            pnlDrawingsList.Controls.Add(lblDrawingsEmpty);
            pnlDrawingsCard.Controls.Add(pnlDrawingsList);

            int drawingBtnWidth = 181;
            btnUploadDrawing = new PillButton
            {
                Text = "📎 Upload Drawing", Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(drawingBtnWidth, 30), Location = new Point(14, 126),
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                NormalForeColor = EvtarelDesignTokens.BluePrimary,
                BorderColor = EvtarelDesignTokens.BlueBorder,
                BorderWidth = 1f
            };
            btnUploadDrawing.Click += BtnUploadDrawing_Click;
            pnlDrawingsCard.Controls.Add(btnUploadDrawing);

            btnOpenDrawingsWeb = new PillButton
            {
                Text = "🌐 Open in Browser", Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(370 - drawingBtnWidth - 8, 30), Location = new Point(14 + drawingBtnWidth + 8, 126),
                NormalBackColor = EvtarelDesignTokens.GreenPillBg,
                HoverBackColor = EvtarelDesignTokens.GreenPillHover,
                NormalForeColor = EvtarelDesignTokens.GreenPrimary,
                BorderColor = EvtarelDesignTokens.GreenBorder,
                BorderWidth = 1f
            };
            btnOpenDrawingsWeb.Click += BtnOpenDrawingsWeb_Click;
            pnlDrawingsCard.Controls.Add(btnOpenDrawingsWeb);

            pnlContent.Controls.Add(pnlDrawingsCard);

            // ===================== DISCUSSION CARD =====================
            pnlDiscussionCard = CreateCardPanel(yPos, 158);
            yPos += 170;

            lblDiscussionCardTitle = CreateCardHeader("TASK DISCUSSION");
            pnlDiscussionCard.Controls.Add(lblDiscussionCardTitle);

            lblDiscussionUnreadBadge = new Label
            {
                Text = "",
                Visible = false,
                AutoSize = true,
                Font = _badgeFontSmall,
                ForeColor = Color.White,
                BackColor = EvtarelDesignTokens.BluePrimary,
                Padding = new Padding(5, 2, 5, 2),
                Location = new Point(lblDiscussionCardTitle.Right + 6, 8)
            };
            pnlDiscussionCard.Controls.Add(lblDiscussionUnreadBadge);

            btnVoiceCall = new PillButton
            {
                Text = "📞", Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Size = new Size(30, 22), Location = new Point(318, 5),
                NormalBackColor = Color.FromArgb(241, 245, 249),
                HoverBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(15, 23, 42),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f,
                CornerRadius = -1
            };
            btnVoiceCall.Click += (s, e) => InitiateOutgoingCall(false);
            _dashboardToolTip?.SetToolTip(btnVoiceCall, "Start Voice Call with Site Engineer on selected task");
            pnlDiscussionCard.Controls.Add(btnVoiceCall);

            btnVideoCall = new PillButton
            {
                Text = "📹", Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Size = new Size(30, 22), Location = new Point(354, 5),
                NormalBackColor = Color.FromArgb(239, 246, 255),
                HoverBackColor = Color.FromArgb(219, 234, 254),
                NormalForeColor = Color.FromArgb(37, 99, 235),
                BorderColor = Color.FromArgb(147, 197, 253),
                BorderWidth = 1f,
                CornerRadius = -1
            };
            btnVideoCall.Click += (s, e) => InitiateOutgoingCall(true);
            _dashboardToolTip?.SetToolTip(btnVideoCall, "Start Video Call with Site Engineer on selected task");
            pnlDiscussionCard.Controls.Add(btnVideoCall);

            lblDiscussionTaskInfo = new Label
            {
                Text = "Select a task or open EVTAREL Discuss", Font = new Font("Segoe UI", 7.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(14, 28), Size = new Size(370, 16), AutoEllipsis = true
            };
            pnlDiscussionCard.Controls.Add(lblDiscussionTaskInfo);

            btnOpenDiscussApp = new PillButton
            {
                Text = "💬 Open EVTAREL Discuss", Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Size = new Size(370, 34), Location = new Point(14, 50),
                NormalBackColor = EvtarelDesignTokens.BluePrimary,
                HoverBackColor = EvtarelDesignTokens.BlueHover,
                NormalForeColor = Color.White,
                BorderColor = EvtarelDesignTokens.BlueNeon,
                BorderWidth = 1f,
                CornerRadius = -1
            };
            btnOpenDiscussApp.Click += (s, e) => LaunchOrFocusDiscussApp();
            _dashboardToolTip?.SetToolTip(btnOpenDiscussApp, "Open standalone EVTAREL Discuss messenger synced to selected task");
            pnlDiscussionCard.Controls.Add(btnOpenDiscussApp);

            int askUpdateBtnWidth = Math.Max(110, (370 - 6) / 2);
            btnAskSiteUpdate = new PillButton
            {
                Text = "📋 Ask Site Update", Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(askUpdateBtnWidth, 28), Location = new Point(14, 92),
                NormalBackColor = Color.FromArgb(236, 253, 245),
                HoverBackColor = Color.FromArgb(209, 250, 229),
                PressedBackColor = Color.FromArgb(167, 243, 208),
                NormalForeColor = Color.FromArgb(5, 150, 105),
                BorderColor = Color.FromArgb(110, 231, 183),
                BorderWidth = 1f,
                CornerRadius = -1
            };
            btnAskSiteUpdate.Click += (s, e) => SendAskSiteUpdatePrompt();
            _dashboardToolTip?.SetToolTip(btnAskSiteUpdate, "Open EVTAREL Discuss with a pre-filled site progress request for this task");
            pnlDiscussionCard.Controls.Add(btnAskSiteUpdate);

            btnToggleSyncFollow = new PillButton
            {
                Text = "🔗 Sync: ON", Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(Math.Max(90, 370 - askUpdateBtnWidth - 6), 28), Location = new Point(14 + askUpdateBtnWidth + 6, 92),
                NormalBackColor = Color.FromArgb(239, 246, 255),
                HoverBackColor = Color.FromArgb(219, 234, 254),
                PressedBackColor = Color.FromArgb(191, 219, 254),
                NormalForeColor = Color.FromArgb(29, 78, 216), // Deep Blue base
                BorderColor = Color.FromArgb(147, 197, 253),
                BorderWidth = 1f,
                CornerRadius = -1
            };
            btnToggleSyncFollow.Click += (s, e) => ToggleOutboundSyncFollow();
            _dashboardToolTip?.SetToolTip(btnToggleSyncFollow, "Auto-sync selected MS Project task to running EVTAREL Discuss");
            pnlDiscussionCard.Controls.Add(btnToggleSyncFollow);

            lblDiscussionLaunchHint = new Label
            {
                Text = "Standalone messenger synced with selected Gantt task", Font = new Font("Segoe UI", 7.25F, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new Point(14, 128), Size = new Size(370, 16), AutoEllipsis = true
            };
            pnlDiscussionCard.Controls.Add(lblDiscussionLaunchHint);

            pnlContent.Controls.Add(pnlDiscussionCard);

            // ===================== AI COPILOT & SITE PHOTOS CARDS =====================
            InitializeCopilotAndPhotosCards(ref yPos, 398);

            // ===================== FOOTER =====================
            pnlFooter = new Panel
            {
                Location = new Point(12, yPos), Size = new Size(398, 94),
                BackColor = Color.Transparent
            };

            int btnRefreshWidth = Math.Max(80, (394 - 6) / 2);
            btnRefresh = new PillButton
            {
                Text = "⟳ Refresh", Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Location = new Point(2, 4), Size = new Size(btnRefreshWidth, 36),
                NormalBackColor = Color.FromArgb(2, 132, 199),
                HoverBackColor = Color.FromArgb(3, 105, 161),
                NormalForeColor = Color.White
            };
            btnRefresh.Click += (s, e) => RefreshDashboard(null, true);
            pnlFooter.Controls.Add(btnRefresh);

            btnCheckUpdate = new PillButton
            {
                Text = "↻ Update", Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Location = new Point(2 + btnRefreshWidth + 6, 4), Size = new Size(Math.Max(80, 394 - btnRefreshWidth - 6), 36),
                NormalBackColor = Color.FromArgb(239, 246, 255),
                HoverBackColor = Color.FromArgb(219, 234, 254),
                PressedBackColor = Color.FromArgb(191, 219, 254),
                NormalForeColor = Color.FromArgb(29, 78, 216), // Deep Blue base
                BorderColor = Color.FromArgb(147, 197, 253),
                BorderWidth = 1f
            };
            btnCheckUpdate.Click += async (s, e) =>
            {
                if (EVTAREL.Scheduler.Services.DesktopAutoUpdateService.Instance.State == EVTAREL.Scheduler.Services.DesktopUpdateState.ReadyToInstall)
                {
                    EVTAREL.Scheduler.Services.DesktopAutoUpdateService.Instance.PromptAndApplyUpdate(this);
                }
                else
                {
                    _pendingTaskPaneUpdateCheck = true;
                    await EVTAREL.Scheduler.Services.DesktopAutoUpdateService.Instance.CheckForUpdatesAsync(userInitiated: false);
                }
            };
            pnlFooter.Controls.Add(btnCheckUpdate);

            var syncState = Globals.ThisAddIn?.WebSocketSync?.State;
            string syncStatus = syncState == EVTAREL.Scheduler.Services.WebSocketSyncState.Connected
                ? "● Live Sync Active  •  Auto-syncs on save"
                : (syncState == EVTAREL.Scheduler.Services.WebSocketSyncState.Connecting
                    ? "● Connecting to cloud sync..."
                    : "○ Offline / Sign in to sync");

            lblFooterStatus = new Label
            {
                Text = syncStatus,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                BackColor = Color.Transparent,
                Location = new Point(2, 46), Size = new Size(394, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Label footerVersionLabel = new Label
            {
                Text = "EVTAREL Scheduler v2.16.0", Font = lblFooterStatus.Font, ForeColor = lblFooterStatus.ForeColor,
                BackColor = Color.Transparent, Dock = DockStyle.Bottom, Height = 20,
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlFooter.Controls.Add(lblFooterStatus);
            pnlFooter.Controls.Add(footerVersionLabel);

            pnlContent.Controls.Add(pnlFooter);

            // ===================== RESIZE HANDLER =====================
            pnlContent.Resize += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlContent);
                int shadowOffset = WinFormsDpiHelper.Scale(scale, 2);
                int gap = WinFormsDpiHelper.Scale(scale, 4);
                int gridGap = WinFormsDpiHelper.Scale(scale, 6);
                int smallGap = WinFormsDpiHelper.Scale(scale, 8);
                int mediumGap = WinFormsDpiHelper.Scale(scale, 10);
                int cardMargin = WinFormsDpiHelper.Scale(scale, 14);
                int cardOuterMargin = WinFormsDpiHelper.Scale(scale, 24);
                int innerMargin = WinFormsDpiHelper.Scale(scale, 28);
                int titleMaxHeight = WinFormsDpiHelper.Scale(scale, 18);

                int contentWidth = Math.Max(WinFormsDpiHelper.Scale(scale, 260), pnlContent.ClientSize.Width - cardOuterMargin);
                pnlCloudCard.Width = contentWidth;
                if (btnProjectSelector != null)
                {
                    btnProjectSelector.Left = contentWidth - cardMargin - btnProjectSelector.Width;
                    if (lblCloudCardTitle != null)
                    {
                        lblCloudCardTitle.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 90), btnProjectSelector.Left - lblCloudCardTitle.Left - gridGap);
                    }
                }
                pnlCloudStatusBadge.Width = contentWidth - innerMargin;
                lblCloudRevisionInfo.Width = contentWidth - innerMargin;
                int cloudOpsBtnWidth = (contentWidth - innerMargin - smallGap) / 2;
                btnCloudPullUpdates.Width = cloudOpsBtnWidth;
                btnCloudPublish.Left = cardMargin + cloudOpsBtnWidth + smallGap;
                btnCloudPublish.Width = contentWidth - innerMargin - (cloudOpsBtnWidth + smallGap);

                pnlHealthCard.Width = contentWidth;
                if (lblHealthScore != null) { lblHealthScore.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 100), contentWidth - lblHealthScore.Left - cardMargin); }
                if (lblHealthSummary != null) { lblHealthSummary.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 100), contentWidth - lblHealthSummary.Left - cardMargin); }
                pnlProgressCard.Width = contentWidth;
                if (btnCopyOverallProgress != null) { btnCopyOverallProgress.Left = contentWidth - cardMargin - btnCopyOverallProgress.Width; }
                pnlWorkPackagesCard.Width = contentWidth;
                if (pnlWorkPackageModeToggle != null)
                {
                    pnlWorkPackageModeToggle.Left = contentWidth - cardMargin - pnlWorkPackageModeToggle.Width;
                    if (lblWorkPackagesCardTitle != null)
                    {
                        lblWorkPackagesCardTitle.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 90), pnlWorkPackageModeToggle.Left - lblWorkPackagesCardTitle.Left - gridGap);
                    }
                }
                if (pnlOutlineLevelBar != null)
                {
                    pnlOutlineLevelBar.Width = contentWidth - innerMargin;
                    if (lblOutlineScopeCount != null)
                    {
                        lblOutlineScopeCount.Left = Math.Max(WinFormsDpiHelper.Scale(scale, 100), pnlOutlineLevelBar.Width - lblOutlineScopeCount.Width);
                    }
                    if (flpOutlineLevelPills != null && lblOutlineScopeCount != null)
                    {
                        flpOutlineLevelPills.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 60), lblOutlineScopeCount.Left - flpOutlineLevelPills.Left - gap);
                    }
                }
                pnlPackagesContainer.Width = contentWidth - innerMargin;

                pnlViewsCard.Width = contentWidth;
                pnlDrawingsCard.Width = contentWidth;
                pnlDrawingsList.Width = contentWidth - innerMargin;
                pnlStorageGaugeBar.Width = contentWidth - innerMargin;
                lblStorageGaugeText.Width = contentWidth - innerMargin;
                int drawingBtnWidth = (contentWidth - innerMargin - smallGap) / 2;
                btnUploadDrawing.Width = drawingBtnWidth;
                btnOpenDrawingsWeb.Left = cardMargin + drawingBtnWidth + smallGap;
                btnOpenDrawingsWeb.Width = contentWidth - innerMargin - drawingBtnWidth - smallGap;

                pnlDiscussionCard.Width = contentWidth;
                lblDiscussionTaskInfo.Width = contentWidth - innerMargin;
                btnOpenDiscussApp.Width = contentWidth - innerMargin;

                if (btnAskSiteUpdate != null && btnToggleSyncFollow != null)
                {
                    int halfContentWidth = (contentWidth - innerMargin - gridGap) / 2;
                    btnAskSiteUpdate.Left = cardMargin;
                    btnAskSiteUpdate.Width = halfContentWidth;
                    btnToggleSyncFollow.Left = cardMargin + halfContentWidth + gridGap;
                    btnToggleSyncFollow.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 80), contentWidth - innerMargin - halfContentWidth - gridGap);
                }

                if (lblDiscussionUnreadBadge != null && lblDiscussionCardTitle != null)
                {
                    lblDiscussionUnreadBadge.Left = lblDiscussionCardTitle.Right + gridGap;
                }
                lblDiscussionLaunchHint.Width = contentWidth - innerMargin;
                btnVideoCall.Left = contentWidth - cardMargin - btnVideoCall.Width;
                btnVoiceCall.Left = btnVideoCall.Left - gridGap - btnVoiceCall.Width;

                ResizeCopilotAndPhotosCards(contentWidth, scale);

                pnlFooter.Width = contentWidth;

                int safeInnerContentWidth = Math.Max(WinFormsDpiHelper.Scale(scale, 200), pnlPackagesContainer.ClientSize.Width);
                foreach (Control ctrl in pnlPackagesContainer.Controls)
                {
                    if (ctrl is Panel row)
                    {
                        row.Width = safeInnerContentWidth;
                        Control copyBtn = row.Controls["btnCopy"];
                        if (copyBtn != null) { copyBtn.Left = row.Width - copyBtn.Width - shadowOffset; }
                        Control badge = row.Controls["badge"];
                        if (badge != null) { badge.Left = (copyBtn != null ? copyBtn.Left - gap : row.Width - shadowOffset) - badge.Width; }
                        Control titleLbl = row.Controls["lblTitle"];
                        if (titleLbl != null && badge != null) { titleLbl.MaximumSize = new Size(Math.Max(WinFormsDpiHelper.Scale(scale, 50), badge.Left - titleLbl.Left - gridGap), titleMaxHeight); }
                        Control microBar = row.Controls["microBar"];
                        if (microBar != null) { microBar.Width = row.Width - gap; }
                        Control metricsLbl = row.Controls["lblMetrics"];
                        if (metricsLbl != null) { metricsLbl.Width = row.Width - gap; }
                    }
                }

                int progressContentWidth = contentWidth - innerMargin;
                btnOpenHealthAudit.Width = progressContentWidth;
                btnOpenSCurve.Width = progressContentWidth;
                pnlVarianceBadge.Width = progressContentWidth;
                pnlProgressBarContainer.Width = progressContentWidth;
                btnApplyProgressView.Width = progressContentWidth;
                btnApplyQualityView.Width = progressContentWidth;

                int footerBtnW = Math.Max(WinFormsDpiHelper.Scale(scale, 80), (contentWidth - mediumGap) / 2);
                btnRefresh.Location = new Point(shadowOffset, gap);
                btnRefresh.Width = footerBtnW;
                if (btnCheckUpdate != null && !btnCheckUpdate.IsDisposed)
                {
                    btnCheckUpdate.Location = new Point(shadowOffset + footerBtnW + gridGap, gap);
                    btnCheckUpdate.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 80), contentWidth - gap - footerBtnW - gridGap);
                }
                lblFooterStatus.Width = contentWidth - gap;

                lblActualHeader.Left = Math.Max(lblPlannedHeader.Right + mediumGap, contentWidth - cardMargin - lblActualHeader.PreferredWidth);

                pnlChipLags.Width = progressContentWidth;
                int chipHalfWidth = (progressContentWidth - smallGap) / 2;
                pnlChipLogic.Width = chipHalfWidth;
                pnlChipFloat.Left = cardMargin + chipHalfWidth + smallGap;
                pnlChipFloat.Width = progressContentWidth - (chipHalfWidth + smallGap);
            };

            // ===================== INCOMING CALL NOTIFICATION BANNER & UPDATE BANNER =====================
            pnlIncomingCallBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = Color.FromArgb(236, 253, 245),
                Visible = false
            };
            pnlIncomingCallBanner.Paint += (s, e) =>
            {
                // Paint subtle elegant accent border lines
                using (Pen borderPen = new Pen(Color.FromArgb(16, 185, 129), 2f))
                {
                    e.Graphics.DrawLine(borderPen, 0, pnlIncomingCallBanner.Height - 1, pnlIncomingCallBanner.Width, pnlIncomingCallBanner.Height - 1);
                }
            };

            lblIncomingCallIcon = new Label
            {
                Text = "📞",
                Font = new Font("Segoe UI", 12F, FontStyle.Regular),
                Location = new Point(12, 16),
                Size = new Size(28, 28),
                ForeColor = Color.FromArgb(5, 150, 105),
                BackColor = Color.Transparent,
                UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleCenter
            };
            pnlIncomingCallBanner.Controls.Add(lblIncomingCallIcon);

            lblIncomingCallTitle = new Label
            {
                Text = "📞 INCOMING CALL...",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(6, 95, 70),
                BackColor = Color.Transparent,
                Location = new Point(44, 11),
                Size = new Size(180, 18),
                UseMnemonic = false
            };
            pnlIncomingCallBanner.Controls.Add(lblIncomingCallTitle);

            lblIncomingCallSubtitle = new Label
            {
                Text = "Site Engineer • Task Coordination",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                BackColor = Color.Transparent,
                Location = new Point(44, 32),
                Size = new Size(180, 16),
                AutoEllipsis = true,
                UseMnemonic = false
            };
            pnlIncomingCallBanner.Controls.Add(lblIncomingCallSubtitle);

            btnIncomingDecline = new PillButton
            {
                Text = "🔴 Decline",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(74, 28),
                Location = new Point(310, 18),
                NormalBackColor = Color.FromArgb(220, 38, 38),
                HoverBackColor = Color.FromArgb(185, 28, 28),
                NormalForeColor = Color.White,
                BorderColor = Color.FromArgb(248, 113, 113),
                BorderWidth = 1f,
                CornerRadius = -1
            };
            btnIncomingDecline.Click += BtnIncomingDecline_Click;
            pnlIncomingCallBanner.Controls.Add(btnIncomingDecline);

            btnIncomingAnswer = new PillButton
            {
                Text = "🟢 Answer",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(74, 28),
                Location = new Point(230, 18),
                NormalBackColor = Color.FromArgb(16, 185, 129),
                HoverBackColor = Color.FromArgb(5, 150, 105),
                NormalForeColor = Color.White,
                BorderColor = Color.FromArgb(110, 231, 183),
                BorderWidth = 1f,
                CornerRadius = -1
            };
            btnIncomingAnswer.Click += BtnIncomingAnswer_Click;
            pnlIncomingCallBanner.Controls.Add(btnIncomingAnswer);

            pnlIncomingCallBanner.Resize += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlIncomingCallBanner);
                int cardMargin = WinFormsDpiHelper.Scale(scale, 14);
                int smallGap = WinFormsDpiHelper.Scale(scale, 8);
                int bannerTextOffset = WinFormsDpiHelper.Scale(scale, 48);
                int textWidthMin = WinFormsDpiHelper.Scale(scale, 100);

                btnIncomingDecline.Left = pnlIncomingCallBanner.Width - cardMargin - btnIncomingDecline.Width;
                btnIncomingAnswer.Left = btnIncomingDecline.Left - smallGap - btnIncomingAnswer.Width;
                lblIncomingCallSubtitle.Width = Math.Max(textWidthMin, btnIncomingAnswer.Left - bannerTextOffset);
                lblIncomingCallTitle.Width = Math.Max(textWidthMin, btnIncomingAnswer.Left - bannerTextOffset);
            };

            // ===================== UPDATE READY BANNER =====================
            pnlUpdateReadyBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(236, 253, 245),
                Visible = false
            };
            pnlUpdateReadyBanner.Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(Color.FromArgb(167, 243, 208), 1f))
                {
                    e.Graphics.DrawLine(borderPen, 0, pnlUpdateReadyBanner.Height - 1, pnlUpdateReadyBanner.Width, pnlUpdateReadyBanner.Height - 1);
                }
            };

            lblUpdateBannerText = new Label
            {
                Text = "Update Ready",
                Font = new Font("Segoe UI", 8.25F, FontStyle.Bold),
                ForeColor = Color.FromArgb(6, 95, 70),
                BackColor = Color.Transparent,
                Location = new Point(12, 11),
                Size = new Size(168, 18),
                AutoEllipsis = true,
                UseMnemonic = false
            };

            btnRestartToUpdate = new PillButton
            {
                Text = "↻ Restart",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(92, 26),
                Location = new Point(188, 7),
                NormalBackColor = Color.FromArgb(16, 185, 129),
                HoverBackColor = Color.FromArgb(5, 150, 105),
                PressedBackColor = Color.FromArgb(4, 120, 87), // Darker green
                NormalForeColor = Color.White,
                BorderColor = Color.FromArgb(5, 150, 105),
                BorderWidth = 1f
            };
            btnRestartToUpdate.Click += (s, e) =>
            {
                EVTAREL.Scheduler.Services.DesktopAutoUpdateService.Instance.PromptAndApplyUpdate(this);
            };

            pnlUpdateReadyBanner.Resize += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlUpdateReadyBanner);
                int gapAbsolute = WinFormsDpiHelper.Scale(scale, 12);
                int margin = WinFormsDpiHelper.Scale(scale, 18);
                btnRestartToUpdate.Left = Math.Max(WinFormsDpiHelper.Scale(scale, 105), pnlUpdateReadyBanner.Width - gapAbsolute - btnRestartToUpdate.Width);
                lblUpdateBannerText.Width = Math.Max(WinFormsDpiHelper.Scale(scale, 80), btnRestartToUpdate.Left - margin);
            };

            pnlUpdateReadyBanner.Controls.Add(lblUpdateBannerText);
            pnlUpdateReadyBanner.Controls.Add(btnRestartToUpdate);

            // Assemble TaskPane
            this.Controls.Add(pnlContent);
            this.Controls.Add(pnlIncomingCallBanner);
            this.Controls.Add(pnlUpdateReadyBanner);
            this.Controls.Add(pnlHeader);

            WireCopilotAndPhotosLayoutAndSelectionHooks();

            this.ResumeLayout(false);
            this.PerformLayout();

            // Apply global crisp text rendering and typography clipping safeguards to all child controls
            WinFormsDpiHelper.ApplyCrispTextRendering(this);
            UpdateUserAvatarBadge();
            InitializeAutoUpdateSubscription();
        }
    }
}
