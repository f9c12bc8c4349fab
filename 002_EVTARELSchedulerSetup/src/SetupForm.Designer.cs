using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using EVTAREL.Scheduler.UI;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Setup
{
    /// <summary>
    /// Partial: WinForms designer-style UI composition (panels, cards, buttons, layout).
    /// Installation and licensing logic lives in the main SetupForm partial.
    /// </summary>
    public partial class SetupForm : Form
    {
        private Panel pnlHeader;
        private Panel pnlHeaderAccent;
        private PictureBox picLogo;
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        private Label lblLocationTitle;
        private TextBox txtLocation;
        private Button btnBrowse;
        private Panel pnlStatusCard;
        private Label lblStatusState;
        private Label lblStatusDetail;
        private Label lblVersionDiff;
        private Panel pnlChangelogCard;
        private Label lblWhatsNewTitle;
        private Label[] lblHighlights;
        private ProgressBar prgProgress;
        private CheckBox chkLaunchProject;
        private CheckBox chkAutoStartDiscuss;
        private CheckBox chkCreateDesktopShortcut;
        private Button btnInstall;
        private Button btnRepair;
        private Button btnUninstall;
        private Button btnClose;

        private bool _isBusy = false;
        private bool _isInstalled = false;
        private string _selectedInstallDir;
        private Color _statusAccentColor = Color.FromArgb(2, 132, 199); // Luxury Blue

        public SetupForm()
        {
            _selectedInstallDir = Setup.InstallerCore.InstallDir;
            InitializeComponent();
            LoadBranding();
            CheckInitialState();
        }

        /// <summary>
        /// Started with /uninstall (the uninstall entry, or the temp copy the wizard relaunches):
        /// runs the Uninstall button's flow once the form is shown.
        /// </summary>
        public SetupForm(bool startUninstall) : this()
        {
            if (startUninstall) Shown += (_, __) => { if (_isInstalled) BtnUninstall_Click(btnUninstall, EventArgs.Empty); };
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            // ---- Form Configuration ----
            EVTAREL.Scheduler.UI.WinFormsDpiHelper.ConfigureDpiContainer(this);
            HandleCreated += (_, __) => EVTAREL.Scheduler.UI.WinFormsDpiHelper.ApplyModernWindowChrome(this, Color.White);

            Text = "EVTAREL Scheduler — Setup Wizard";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(572, 544);
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);

            // Clear the default selection once the form is shown and focus the
            // primary action (or Close when installing is not allowed).
            Shown += (_, __) =>
            {
                try
                {
                    txtLocation.SelectionLength = 0;
                    if (btnInstall.Enabled) btnInstall.Focus();
                    else btnClose.Focus();
                }
                catch { }
            };

            // ---- Header Panel ----
            pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 96,
                BackColor = Color.White
            };
            pnlHeader.SuspendLayout();

            pnlHeaderAccent = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 3,
                BackColor = Color.FromArgb(2, 132, 199)
            };

            picLogo = new PictureBox
            {
                Location = new Point(22, 15),
                Size = new Size(62, 62),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };

            lblHeaderTitle = new Label
            {
                Text = "EVTAREL Scheduler",
                Location = new Point(98, 18),
                Size = new Size(450, 30),
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                UseMnemonic = false
            };

            lblHeaderSubtitle = new Label
            {
                Text = $"Planning & Monitoring Add-in • v{LicenseConstants.CurrentVersion} (Build {LicenseConstants.CurrentBuildId}) • {(LicenseChecker.IsDeveloper() ? "Developer" : "Desktop Suite")}",
                Location = new Point(100, 50),
                Size = new Size(450, 26),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                UseMnemonic = false,
                AutoEllipsis = true
            };

            pnlHeader.Controls.Add(picLogo);
            pnlHeader.Controls.Add(lblHeaderTitle);
            pnlHeader.Controls.Add(lblHeaderSubtitle);
            pnlHeader.Controls.Add(pnlHeaderAccent);
            Controls.Add(pnlHeader);

            // ---- Install Location ----
            lblLocationTitle = new Label
            {
                Text = "INSTALLATION DIRECTORY",
                Location = new Point(24, 112),
                Size = new Size(524, 16),
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139)
            };

            txtLocation = new TextBox
            {
                Text = _selectedInstallDir,
                Location = new Point(24, 132),
                Size = new Size(432, 24),
                ReadOnly = true,
                TabStop = false,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 41, 59),
                BorderStyle = BorderStyle.FixedSingle
            };

            btnBrowse = new Button
            {
                Text = "Browse...",
                Location = new Point(464, 131),
                Size = new Size(84, 26),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(51, 65, 85),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnBrowse.Click += BtnBrowse_Click;

            // ---- Status Card ----
            pnlStatusCard = new Panel
            {
                Location = new Point(24, 170),
                Size = new Size(524, 96),
                BackColor = Color.White
            };
            pnlStatusCard.SuspendLayout();
            pnlStatusCard.Paint += PnlStatusCard_Paint;

            lblStatusState = new Label
            {
                Text = "Checking current status...",
                Location = new Point(16, 12),
                Size = new Size(492, 24),
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                UseMnemonic = false
            };

            lblStatusDetail = new Label
            {
                Text = "Click \'Install EVTAREL Scheduler\' to register with Microsoft Project.",
                Location = new Point(16, 37),
                Size = new Size(492, 22),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                UseMnemonic = false,
                AutoEllipsis = true
            };

            lblVersionDiff = new Label
            {
                Text = $"Package: v{LicenseConstants.CurrentVersion} (Build {LicenseConstants.CurrentBuildId})",
                Location = new Point(16, 62),
                Size = new Size(492, 22),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(2, 132, 199),
                UseMnemonic = false,
                AutoEllipsis = true
            };

            pnlStatusCard.Controls.Add(lblStatusState);
            pnlStatusCard.Controls.Add(lblStatusDetail);
            pnlStatusCard.Controls.Add(lblVersionDiff);

            // ---- Changelog Card ----
            pnlChangelogCard = new Panel
            {
                Location = new Point(24, 276),
                Size = new Size(524, 90),
                BackColor = Color.White
            };
            pnlChangelogCard.SuspendLayout();
            pnlChangelogCard.Paint += PnlCardBorder_Paint;

            lblWhatsNewTitle = new Label
            {
                Text = $"WHAT\'S NEW IN v{LicenseConstants.CurrentVersion}",
                Location = new Point(14, 9),
                Size = new Size(496, 16),
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(2, 132, 199),
                UseMnemonic = false
            };
            pnlChangelogCard.Controls.Add(lblWhatsNewTitle);

            var highlights = LicenseConstants.ReleaseHighlights ?? Array.Empty<string>();
            lblHighlights = new Label[3];
            for (int i = 0; i < 3; i++)
            {
                string text = (i < highlights.Length && !string.IsNullOrWhiteSpace(highlights[i])) ? ("• " + highlights[i].Trim()) : string.Empty;
                lblHighlights[i] = new Label
                {
                    Text = text,
                    Location = new Point(14, 28 + (i * 19)),
                    Size = new Size(496, 18),
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                    ForeColor = Color.FromArgb(51, 65, 85),
                    UseMnemonic = false,
                    AutoEllipsis = true,
                    Visible = !string.IsNullOrEmpty(text)
                };
                pnlChangelogCard.Controls.Add(lblHighlights[i]);
            }

            // ---- Progress bar ----
            prgProgress = new ProgressBar
            {
                Location = new Point(24, 372),
                Size = new Size(524, 10),
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visible = false
            };

            // ---- Launch Project checkbox ----
            chkLaunchProject = new CheckBox
            {
                Text = "Launch Microsoft Project when setup completes",
                Location = new Point(25, 386),
                Size = new Size(520, 22),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Checked = true
            };

            chkAutoStartDiscuss = new CheckBox
            {
                Text = "Start EVTAREL Discuss automatically when Windows starts (in system tray)",
                Location = new Point(25, 411),
                Size = new Size(520, 22),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Checked = true
            };

            chkCreateDesktopShortcut = new CheckBox
            {
                Text = "Create EVTAREL Discuss shortcut on Desktop",
                Location = new Point(25, 436),
                Size = new Size(520, 22),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Checked = true
            };

            // ---- Buttons ----
            btnInstall = new Button
            {
                Text = "Install EVTAREL Scheduler",
                Location = new Point(24, 478),
                Size = new Size(202, 42),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(2, 132, 199),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.Click += BtnInstall_Click;

            btnRepair = new Button
            {
                Text = "Repair",
                Location = new Point(234, 478),
                Size = new Size(94, 42),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(254, 243, 199),
                ForeColor = Color.FromArgb(146, 64, 14),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Visible = false
            };
            btnRepair.FlatAppearance.BorderColor = Color.FromArgb(252, 211, 77);
            btnRepair.Click += BtnRepair_Click;

            btnUninstall = new Button
            {
                Text = "Uninstall",
                Location = new Point(336, 478),
                Size = new Size(102, 42),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
                BackColor = Color.FromArgb(226, 232, 240),
                ForeColor = Color.FromArgb(71, 85, 105),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Visible = false
            };
            btnUninstall.FlatAppearance.BorderSize = 0;
            btnUninstall.Click += BtnUninstall_Click;

            btnClose = new Button
            {
                Text = "Close",
                Location = new Point(446, 478),
                Size = new Size(102, 42),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(71, 85, 105),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnClose.Click += (s, e) => Close();

            // ---- Add Controls ----
            Controls.Add(lblLocationTitle);
            Controls.Add(txtLocation);
            Controls.Add(btnBrowse);
            Controls.Add(pnlStatusCard);
            Controls.Add(pnlChangelogCard);
            Controls.Add(prgProgress);
            Controls.Add(chkLaunchProject);
            Controls.Add(chkAutoStartDiscuss);
            Controls.Add(chkCreateDesktopShortcut);
            Controls.Add(btnInstall);
            Controls.Add(btnRepair);
            Controls.Add(btnUninstall);
            Controls.Add(btnClose);

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Dpi;
            pnlHeader.ResumeLayout(false);
            pnlStatusCard.ResumeLayout(false);
            pnlChangelogCard.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        private void PnlCardBorder_Paint(object sender, PaintEventArgs e)
        {
            Control ctrl = sender as Control;
            if (ctrl != null)
            {
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, ctrl.Width - 1, ctrl.Height - 1);
                }
            }
        }

        private void PnlStatusCard_Paint(object sender, PaintEventArgs e)
        {
            Control ctrl = sender as Control;
            if (ctrl != null)
            {
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, ctrl.Width - 1, ctrl.Height - 1);
                }
                // DPI-aware accent stripe: 4 px at 96 DPI, scaled with the graphics DPI.
                int accentWidth = Math.Max(4, (int)Math.Round(4f * (e.Graphics.DpiX / 96f)));
                using (SolidBrush b = new SolidBrush(_statusAccentColor))
                {
                    e.Graphics.FillRectangle(b, 0, 0, accentWidth, ctrl.Height);
                }
            }
        }

        private void LoadBranding()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream sIco = asm.GetManifestResourceStream("EVTAREL.Scheduler.Setup.logo.ico"))
                {
                    if (sIco != null) Icon = new Icon(sIco);
                }
                using (Stream sPng = asm.GetManifestResourceStream("EVTAREL.Scheduler.Setup.logo.png"))
                {
                    if (sPng != null) using (Image img = Image.FromStream(sPng)) picLogo.Image = new Bitmap(img);
                }
            }
            catch (Exception) { }
        }
    }
}
