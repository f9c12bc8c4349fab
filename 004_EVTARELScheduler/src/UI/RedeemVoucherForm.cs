/*
 * Collects a voucher code, checks that the user is signed in, and sends the code to the licensing
 * API, showing a marquee progress bar and coloured status text while it waits. The Redeem button
 * and the Enter key both run the same async handler. On success it sets IsRedeemed, refreshes
 * session and licence state, and closes with OK after a pause. On failure the dialog stays open
 * for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public class RedeemVoucherForm : Form
    {
        private TextBox txtVoucherCode;
        private Label lblStatus;
        private PillButton btnRedeem;
        private PillButton btnCancel;
        private System.Windows.Forms.ProgressBar prgLoading;

        /// <summary>
        /// Becomes true only after the API reports success, so callers can read it once the dialog
        /// has closed.
        /// </summary>
        public bool IsRedeemed { get; private set; }

        public RedeemVoucherForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.Text = "EVTAREL Scheduler — Redeem Voucher";
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            this.ClientSize = new Size(480, 360);
            this.MinimumSize = new Size(480, 360);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.BackColor = Color.FromArgb(248, 250, 252);

            // 1. Header Band
            Panel pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 84,
                BackColor = Color.FromArgb(15, 23, 42) // Slate 900
            };
            pnlHeader.Paint += (s, e) =>
            {
                using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    pnlHeader.ClientRectangle,
                    Color.FromArgb(15, 23, 42), // Slate 900
                    Color.FromArgb(30, 41, 59), // Slate 800
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(brush, pnlHeader.ClientRectangle);
                }
                using (Pen p = new Pen(Color.FromArgb(51, 65, 85), 1f))
                {
                    e.Graphics.DrawLine(p, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
                }
            };

            Label lblHeaderBadge = new Label
            {
                Text = "\U0001F381 PROMO PASS REDEMPTION",
                Location = new Point(22, 12),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248), // Sky 400
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            Label lblTitle = new Label
            {
                Text = "Redeem Voucher Code",
                Location = new Point(20, 28),
                AutoSize = true,
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            Label lblSubtitle = new Label
            {
                Text = "Activate your 30-day Pro license pass instantly",
                Location = new Point(22, 54),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.25f),
                ForeColor = Color.FromArgb(148, 163, 184), // Slate 400
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            pnlHeader.Controls.Add(lblHeaderBadge);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblSubtitle);
            this.Controls.Add(pnlHeader);

            // 2. Redemption Card Container
            Panel pnlCard = new Panel
            {
                Location = new Point(22, 98),
                Size = new Size(436, 175),
                BackColor = Color.White
            };

            pnlCard.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240), 1f)) // Slate 200
                {
                    e.Graphics.DrawRectangle(p, 0, 0, pnlCard.Width - 1, pnlCard.Height - 1);
                }
            };

            Label lblInstruction = new Label
            {
                Text = "Enter Voucher Promo Code:",
                Location = new Point(18, 18),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85), // Slate 700
                UseMnemonic = false
            };

            txtVoucherCode = new TextBox
            {
                Location = new Point(18, 44),
                Size = new Size(400, 26),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                CharacterCasing = CharacterCasing.Upper,
                TextAlign = HorizontalAlignment.Center
            };

            txtVoucherCode.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    BtnRedeem_Click(this, EventArgs.Empty);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };

            lblStatus = new Label
            {
                Location = new Point(18, 80),
                Size = new Size(400, 48),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139), // Slate 500
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Codes grant 30 days of Pro Plan with 2 PC seats."
            };

            prgLoading = new ProgressBar
            {
                Location = new Point(18, 136),
                Size = new Size(400, 4),
                Style = ProgressBarStyle.Marquee,
                Visible = false
            };

            pnlCard.Controls.Add(lblInstruction);
            pnlCard.Controls.Add(txtVoucherCode);
            pnlCard.Controls.Add(lblStatus);
            pnlCard.Controls.Add(prgLoading);
            this.Controls.Add(pnlCard);

            // 3. Buttons row using PillButton
            btnCancel = new PillButton
            {
                Text = "Close",
                Location = new Point(236, 290),
                Size = new Size(100, 36),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            btnRedeem = new PillButton
            {
                Text = "Redeem Pass ›",
                Location = new Point(344, 290),
                Size = new Size(114, 36),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                NormalBackColor = Color.FromArgb(37, 99, 235), // Blue 600
                HoverBackColor = Color.FromArgb(29, 78, 216),  // Blue 700
                NormalForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnRedeem.Click += BtnRedeem_Click;

            this.Controls.Add(btnCancel);
            this.Controls.Add(btnRedeem);

            Action layoutButtons = () =>
            {
                int margin = WinFormsDpiHelper.Scale(this, 22);
                int gap = WinFormsDpiHelper.Scale(this, 8);
                int bottomMargin = WinFormsDpiHelper.Scale(this, 18);
                int buttonY = Math.Max(
                    pnlCard.Bottom + WinFormsDpiHelper.Scale(this, 12),
                    ClientSize.Height - btnRedeem.Height - bottomMargin);

                btnRedeem.Location = new Point(ClientSize.Width - margin - btnRedeem.Width, buttonY);
                btnCancel.Location = new Point(btnRedeem.Left - gap - btnCancel.Width, buttonY);
            };
            this.SizeChanged += (s, e) => layoutButtons();
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                layoutButtons();
                WinFormsDpiHelper.FitFormToWorkingArea(this, keepCentered: true);
            });
            this.Load += (s, e) =>
            {
                layoutButtons();
                WinFormsDpiHelper.FitFormToWorkingArea(this, keepCentered: true);
            };

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private async void BtnRedeem_Click(object sender, EventArgs e)
        {
            // Trimming drops surrounding spaces, so " abc12 " is sent as "ABC12".
            string code = txtVoucherCode.Text.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(code))
            {
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatus.Text = "Please enter a valid voucher code.";
                txtVoucherCode.Focus();
                return;
            }

            var auth = LicenseService.LoadEffectiveSuiteBearerToken();
            // Redemption needs the token in Item2, and Item1 is used as the email sent with it.
            if (auth == null || string.IsNullOrWhiteSpace(auth.Item2))
            {
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatus.Text = "Please sign in to EVTAREL before redeeming a voucher.";
                return;
            }

            string email = auth.Item1;
            string token = auth.Item2;

            // Activate Loading State
            btnRedeem.Enabled = false;
            // Input is locked while the request runs and is re-enabled in the finally block,
            // whatever the outcome.
            btnCancel.Enabled = false;
            txtVoucherCode.Enabled = false;
            prgLoading.Visible = true;
            lblStatus.ForeColor = Color.FromArgb(37, 99, 235);
            lblStatus.Text = "Verifying voucher code with EVTAREL Cloud...";

            try
            {
                var pair = await LicenseApiClient.RedeemVoucherAsync(email, token, code);
                if (pair.Item1)
                {
                    IsRedeemed = true;
                    lblStatus.ForeColor = Color.FromArgb(22, 101, 52);
                    lblStatus.Text = "✓ " + pair.Item2;

                    // A failed session refresh is swallowed, so a successful redemption still
                    // validates the licence and closes.
                    try
                    {
                        await LicenseService.Instance.RefreshSuiteSessionSilentAsync(email);
                    }
                    catch { }
                    LicenseService.Instance.ValidateLicense(true);

                    try
                    {
                        Globals.ThisAddIn?.RefreshAfterLocalAuthChange(true);
                    }
                    catch { }

                    // The 1200 ms pause keeps the success message on screen before the dialog
                    // closes.
                    await Task.Delay(1200);

                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                    lblStatus.Text = "✕ " + pair.Item2;
                }
            }
            catch (Exception ex)
            {
                // The exception message is shown as the status, and the dialog stays open for
                // another attempt.
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatus.Text = "✕ " + ex.Message;
            }
            finally
            {
                prgLoading.Visible = false;
                btnRedeem.Enabled = true;
                btnCancel.Enabled = true;
                txtVoucherCode.Enabled = true;
            }
        }
    }
}
