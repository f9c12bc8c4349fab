/*
 * Collects a licensing server address and either a browser-based Google sign-in or a username and
 * password, then turns the server's answer into a local activation. Both sign-in handlers follow
 * the same path. First they resolve the origin through TryGetServerOrigin and read the prior
 * session from SuiteSessionVault to detect an account switch. Next they check the desktop licence
 * token with OfflineLicenseVerifier, refetching the server public key once on a bad signature.
 * Last they save the result through LicenseService, revalidate and refresh the add-in. A seat
 * denial may still save the session but keeps the dialog open with the active devices listed, and
 * one CancellationTokenSource ties the Google wait to Cancel and form closing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// Modal dialog whose caller reads DialogResult and IsActivated; OK is set only after a token
    /// verifies and the session has been saved.
    /// </summary>
    public class ActivationForm : Form
    {
        private TextBox txtServerUrl;
        private PillButton btnGoogleSignIn;
        private TextBox txtUsername;
        private TextBox txtPassword;
        private Label lblHeaderSubtitle;
        /// <summary>
        /// Single feedback line for every step; each outcome sets its own colour first and then its
        /// text, so a later step always overwrites an earlier message.
        /// </summary>
        private Label lblStatusMessage;
        private PillButton btnActivate;
        private PillButton btnCancel;
        /// <summary>
        /// Marquee bar shown only while a server call or the browser wait is pending.
        /// </summary>
        private ProgressBar prgLoading;

        /// <summary>
        /// Set to true only on the verified-token success path of either handler, just before
        /// closing with OK; seat denials that still save a session leave it false.
        /// </summary>
        public bool IsActivated { get; private set; } = false;
        /// <summary>
        /// Source for the pending browser wait, replaced on each Google attempt and cancelled by
        /// the Cancel button and by OnFormClosing.
        /// </summary>
        private System.Threading.CancellationTokenSource _googleAuthCts;
        /// <summary>
        /// Static, so the decoded icon is shared by every instance of the dialog; it stays null
        /// after a failed decode, so the next call tries again.
        /// </summary>
        private static System.Drawing.Image _cachedGoogleIcon;

        /// <summary>
        /// Opens with the default server address and empty credential fields.
        /// </summary>
        public ActivationForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Arguments that are null or whitespace keep the defaults set by InitializeComponent, so
        /// callers pass only what they know.
        /// </summary>
        public ActivationForm(string serverUrl, string prefillUsername = null, string promptReason = null)
        {
            InitializeComponent();
            if (!string.IsNullOrWhiteSpace(serverUrl))
            {
                txtServerUrl.Text = serverUrl.Trim();
            }
            if (!string.IsNullOrWhiteSpace(prefillUsername))
            {
                txtUsername.Text = prefillUsername.Trim();
                // With the username known, focus moves to the password box so the user can type it
                // and press Enter.
                txtPassword.Select();
            }
            // The reason replaces both the header subtitle and the opening status hint, and the
            // status text takes a warning colour instead of the neutral one.
            if (!string.IsNullOrWhiteSpace(promptReason))
            {
                if (lblHeaderSubtitle != null)
                {
                    lblHeaderSubtitle.Text = promptReason;
                }
                lblStatusMessage.ForeColor = Color.FromArgb(202, 138, 4);
                lblStatusMessage.Text = promptReason;
            }
        }

        /// <summary>
        /// Builds the layout in code: a header docked at the top, a scrollable body holding the
        /// card, link, status label and progress bar, and a button bar docked at the bottom. The
        /// fill panel is added first, so it is docked last and takes only the space left by the two
        /// docked bars. Enter in the password box runs BtnActivate_Click. The bottom buttons are
        /// placed from the right edge on load, resize and DPI change; at 100% scaling a 540-wide
        /// bar puts Activate at x 540 − 24 − 145 = 371, Cancel at 371 − 12 − 100 = 259, and both at
        /// y (60 − 32) / 2 = 14.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            this.Text = "EVTAREL Scheduler — License Activation";
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            this.ClientSize = new Size(540, 590);
            this.MinimumSize = new Size(440, 420);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.BackColor = Color.FromArgb(248, 250, 252); // slate-50

            // ==========================================
            // 0. Scrollable host for form content
            // ==========================================
            var scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(248, 250, 252)
            };

            // ==========================================
            // 1. Premium Header
            // ==========================================
            var pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 92,
                BackColor = Color.FromArgb(15, 23, 42) // slate-900
            };
            pnlHeader.Paint += (s, e) =>
            {
                using (LinearGradientBrush lgb = new LinearGradientBrush(
                    pnlHeader.ClientRectangle,
                    Color.FromArgb(15, 23, 42),
                    Color.FromArgb(30, 41, 59), // slate-800
                    LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(lgb, pnlHeader.ClientRectangle);
                }
                // Bottom border line
                using (Pen p = new Pen(Color.FromArgb(51, 65, 85), 1f))
                {
                    e.Graphics.DrawLine(p, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
                }
            };

            Label lblTitle = new Label
            {
                Text = "EVTAREL CLOUD LICENSING",
                Location = new Point(24, 11),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(52, 211, 153), // emerald-400
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            Label lblHeaderText = new Label
            {
                Text = "Activate EVTAREL Scheduler",
                Location = new Point(22, 28),
                AutoSize = true,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            lblHeaderSubtitle = new Label
            {
                Text = "Sign in with your Planning Management Dashboard server account",
                Location = new Point(24, 62),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.25f),
                ForeColor = Color.FromArgb(148, 163, 184), // slate-400
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblHeaderText);
            pnlHeader.Controls.Add(lblHeaderSubtitle);

            // ==========================================
            // 2. Content Card
            // ==========================================
            var pnlCard = new Panel
            {
                Location = new Point(24, 14),
                Size = new Size(492, 305),
                BackColor = Color.White
            };
            pnlCard.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240), 1f))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, pnlCard.Width - 1, pnlCard.Height - 1);
                }
            };

            Label lblServerLabel = new Label
            {
                Text = "Server URL:",
                Location = new Point(18, 14),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85), // slate-700
                UseMnemonic = false
            };

            txtServerUrl = new TextBox
            {
                Text = "https://license-server.example",
                Location = new Point(18, 36),
                Size = new Size(454, 24),
                Font = new Font("Segoe UI", 9f)
            };

            // Continue with Google button (light-themed pill button)
            btnGoogleSignIn = new PillButton
            {
                Text = "Continue with Google",
                Location = new Point(18, 68),
                Size = new Size(454, 38),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                CornerRadius = 8,
                NormalBackColor = Color.White,
                HoverBackColor = Color.FromArgb(248, 250, 252),
                PressedBackColor = Color.FromArgb(241, 245, 249),
                NormalForeColor = Color.FromArgb(60, 64, 67),
                BorderColor = Color.FromArgb(218, 220, 224),
                BorderWidth = 1.25f,
                Cursor = Cursors.Hand,
                IconImage = GetGoogleIcon(),
                IconSize = 18,
                IconSpacing = 10
            };
            btnGoogleSignIn.Click += new EventHandler(BtnGoogleSignIn_Click);

            // Divider with text "OR"
            Label lblDivider = new Label
            {
                Text = "────────  OR SIGN IN WITH USERNAME  ────────",
                Location = new Point(18, 114),
                Size = new Size(454, 18),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                UseMnemonic = false
            };

            Label lblUsernameLabel = new Label
            {
                Text = "Username:",
                Location = new Point(18, 136),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85), // slate-700
                UseMnemonic = false
            };

            txtUsername = new TextBox
            {
                Location = new Point(18, 158),
                Size = new Size(454, 24),
                Font = new Font("Segoe UI", 9f)
            };

            Label lblPasswordLabel = new Label
            {
                Text = "Password:",
                Location = new Point(18, 192),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85), // slate-700
                UseMnemonic = false
            };

            txtPassword = new TextBox
            {
                Location = new Point(18, 214),
                Size = new Size(454, 24),
                Font = new Font("Segoe UI", 9f),
                UseSystemPasswordChar = true
            };

            // Connect Enter key on password field to Activate button click
            txtPassword.KeyDown += new KeyEventHandler((s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    if (btnActivate.Enabled)
                        BtnActivate_Click(this, EventArgs.Empty);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            });

            Label lblFingerprintLabel = new Label
            {
                Text = $"Hardware Binding: {Services.MachineFingerprintService.GetMachineName()} ({Services.MachineFingerprintService.GetMaskedMachineId()})",
                Location = new Point(18, 256),
                AutoSize = true,
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(100, 116, 139), // slate-500
                UseMnemonic = false
            };

            pnlCard.Controls.Add(lblServerLabel);
            pnlCard.Controls.Add(txtServerUrl);
            pnlCard.Controls.Add(btnGoogleSignIn);
            pnlCard.Controls.Add(lblDivider);
            pnlCard.Controls.Add(lblUsernameLabel);
            pnlCard.Controls.Add(txtUsername);
            pnlCard.Controls.Add(lblPasswordLabel);
            pnlCard.Controls.Add(txtPassword);
            pnlCard.Controls.Add(lblFingerprintLabel);

            scrollHost.Controls.Add(pnlCard);

            // ==========================================
            // 3. Registration Link
            // ==========================================
            var lblRegister = new LinkLabel
            {
                Text = "Don't have an account? View Plans & Start 14-Day Free Trial →",
                Location = new Point(24, 328),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                LinkColor = Color.FromArgb(37, 99, 235), // blue-600
                ActiveLinkColor = Color.FromArgb(29, 78, 216), // blue-700
                VisitedLinkColor = Color.FromArgb(37, 99, 235),
                Cursor = Cursors.Hand,
                UseMnemonic = false
            };
            lblRegister.LinkClicked += new LinkLabelLinkClickedEventHandler((s, e) =>
            {
                try
                {
                    if (!TryGetServerOrigin(out string baseUrl))
                    {
                        return;
                    }
                    string registerUrl = baseUrl + "/pricing";
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = registerUrl,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    EvtarelLuxuryDialog.Show("Could not open web browser: " + ex.Message, "Browser Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
            scrollHost.Controls.Add(lblRegister);

            // ==========================================
            // 4. Status Message
            // ==========================================
            lblStatusMessage = new Label
            {
                Location = new Point(24, 352),
                Size = new Size(492, 40),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(71, 85, 105), // slate-600
                Text = "Sign in with Google above, or enter your username & password to activate.",
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false
            };
            scrollHost.Controls.Add(lblStatusMessage);

            prgLoading = new ProgressBar
            {
                Location = new Point(24, 398),
                Size = new Size(492, 6),
                Style = ProgressBarStyle.Marquee,
                Visible = false
            };
            scrollHost.Controls.Add(prgLoading);

            // ==========================================
            // 5. Premium Buttons
            // ==========================================
            var pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BackColor = Color.FromArgb(241, 245, 249) // slate-100
            };
            pnlBottom.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240), 1f))
                {
                    e.Graphics.DrawLine(p, 0, 0, pnlBottom.Width, 0);
                }
            };

            // Right-side buttons stay fully visible; we recalc vertical center on resize.
            const int ActivateW = 145;
            const int CancelW = 100;
            const int ButtonH = 32;

            btnCancel = new PillButton
            {
                Text = "Cancel",
                Location = new Point(259, 14),
                Size = new Size(CancelW, ButtonH),
                NormalBackColor = Color.White,
                HoverBackColor = Color.FromArgb(241, 245, 249),
                PressedBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(51, 65, 85), // slate-700
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f,
                Font = new Font("Segoe UI", 9f)
            };
            btnCancel.Click += new EventHandler((s, e) =>
            {
                try { _googleAuthCts?.Cancel(); } catch { }
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            });

            btnActivate = new PillButton
            {
                Text = "Activate License",
                Location = new Point(371, 14),
                Size = new Size(ActivateW, ButtonH),
                NormalBackColor = EvtarelDesignTokens.BluePrimary, // blue-600
                HoverBackColor = EvtarelDesignTokens.BlueHover, // blue-700
                PressedBackColor = Color.FromArgb(7, 89, 133), // sky-800
                NormalForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            btnActivate.Click += new EventHandler(BtnActivate_Click);

            pnlBottom.Controls.Add(btnCancel);
            pnlBottom.Controls.Add(btnActivate);

            Action layoutBottomButtons = () =>
            {
                int right = WinFormsDpiHelper.Scale(pnlBottom, 24);
                int gap = WinFormsDpiHelper.Scale(pnlBottom, 12);
                int btnY = Math.Max(4, (pnlBottom.ClientSize.Height - btnActivate.Height) / 2);
                btnActivate.Location = new Point(pnlBottom.ClientSize.Width - right - btnActivate.Width, btnY);
                btnCancel.Location = new Point(btnActivate.Left - gap - btnCancel.Width, btnY);
            };
            pnlBottom.SizeChanged += (s, e) => layoutBottomButtons();

            this.Controls.Add(scrollHost);
            this.Controls.Add(pnlBottom);
            this.Controls.Add(pnlHeader);

            this.Load += (s, e) =>
            {
                layoutBottomButtons();
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            };

            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                layoutBottomButtons();
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            });

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Cancelling here stops a pending Google wait however the form closes; any exception from
        /// Cancel is ignored so closing always proceeds.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try { _googleAuthCts?.Cancel(); } catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Turns the URL box into the origin used by every server call and by the pricing link; an
        /// empty box falls back to the built-in default address.
        /// </summary>
        private bool TryGetServerOrigin(out string origin)
        {
            string serverUrl = txtServerUrl.Text.Trim();
            if (string.IsNullOrEmpty(serverUrl))
            {
                serverUrl = "https://license-server.example";
            }

            // A rejected address leaves origin empty, shows the error and returns false; callers
            // then stop without changing anything else.
            if (!SuiteSessionVault.IsTrustedEvtarelOrigin(serverUrl))
            {
                origin = string.Empty;
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = "Enter a trusted EVTAREL server address.";
                return false;
            }

            // Callers get the form returned by SanitizeTrustedServerUrl, not the raw text, and the
            // pricing link appends its path to this value.
            origin = SuiteSessionVault.SanitizeTrustedServerUrl(serverUrl);
            return true;
        }

        /// <summary>
        /// Google path. The handler is async void, so the work inside the try is guarded by its own
        /// catch blocks, and the finally re-enables the inputs on every exit.
        /// </summary>
        private async void BtnGoogleSignIn_Click(object sender, EventArgs e)
        {
            if (!TryGetServerOrigin(out string serverUrl))
            {
                return;
            }

            // Cancels any earlier attempt before replacing the source, so only one browser wait
            // stays live; the new source cancels itself after two minutes.
            try { _googleAuthCts?.Cancel(); } catch { }
            _googleAuthCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));

            // Cancel stays enabled during the wait so the user can abort it.
            btnGoogleSignIn.Enabled = false;
            btnActivate.Enabled = false;
            txtUsername.Enabled = false;
            txtPassword.Enabled = false;
            prgLoading.Visible = true;
            lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
            lblStatusMessage.Text = "Waiting for Google Sign-In in your browser... Complete authentication in the opened browser window.";

            try
            {
                OAuthRelayResult waitResult = await DesktopOAuthRelayService.WaitForGoogleAuthAsync(serverUrl, _googleAuthCts.Token);

                if (!waitResult.Success)
                {
                    lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                    // A failed result with no message is reported as a cancellation or timeout.
                    lblStatusMessage.Text = waitResult.ErrorMessage ?? "Google Sign-In was cancelled or timed out.";
                    return;
                }

                // Detect switching to a DIFFERENT account on a PC already signed in as someone else.
                string incomingUser = waitResult.Username ?? string.Empty;
                SuiteSessionRecord priorVault = SuiteSessionVault.Read();
                // True only when a signed-in prior session names a different, non-blank user,
                // compared case-insensitively; e.g. prior 'user1' and incoming 'USER1' is no
                // switch, and a blank incoming name never counts.
                bool switchingAccount = priorVault != null
                    && priorVault.SignedIn
                    && !string.IsNullOrWhiteSpace(priorVault.Username)
                    && !string.IsNullOrWhiteSpace(incomingUser)
                    && !string.Equals(priorVault.Username, incomingUser, StringComparison.OrdinalIgnoreCase);

                // Both a seat and a token are required; if either is missing, control goes to the
                // seat-denial branch.
                if (waitResult.HasActiveDesktopSeat && !string.IsNullOrEmpty(waitResult.LicenseToken))
                {
                    VerificationResult verifyResult = OfflineLicenseVerifier.VerifyToken(waitResult.LicenseToken);
                    // A bad signature may only mean the cached public key is out of date, so the
                    // key is fetched once, stored in both caches and the token checked again; an
                    // empty fetch keeps the first result, which then fails below.
                    if (verifyResult.Status == TokenVerificationStatus.InvalidSignature)
                    {
                        lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
                        lblStatusMessage.Text = "Synchronizing server public key...";
                        string cloudKey = await LicenseApiClient.FetchServerPublicKeyXmlAsync(serverUrl);
                        if (!string.IsNullOrEmpty(cloudKey))
                        {
                            OfflineLicenseVerifier.SaveCachedPublicKeyXml(cloudKey);
                            SuiteSessionVault.SaveCachedPublicKeyXml(cloudKey);
                            verifyResult = OfflineLicenseVerifier.VerifyToken(waitResult.LicenseToken);
                        }
                    }

                    if (verifyResult.IsAuthorized)
                    {
                        // The prior account is released only after the new token verified, so a
                        // failed activation never signs the old user out.
                        if (switchingAccount)
                        {
                            await RevokePriorSuiteAccountBestEffortAsync(priorVault);
                        }

                        // The same save, revalidate and refresh sequence appears in every branch
                        // that keeps a session; a refresh exception is swallowed so the activation
                        // still completes.
                        LicenseService.SaveOAuthRelayResult(waitResult, serverUrl);
                        LicenseService.Instance.ValidateLicense(true);
                        try { Globals.ThisAddIn?.RefreshAfterLocalAuthChange(true); } catch { }

                        IsActivated = true;
                        lblStatusMessage.ForeColor = Color.FromArgb(22, 163, 74);
                        lblStatusMessage.Text = $"Success! License activated for '{waitResult.Username}'. EVTAREL Scheduler & EVTAREL Discuss are now signed in.";

                        // The name falls back from the relay result to the token payload's u
                        // field, then to a literal.
                        string displayUser = waitResult.Username ?? verifyResult.Payload?.u ?? "User";
                        string lt = (verifyResult.Payload?.type ?? "TRIAL").ToUpperInvariant();
                        // A STANDARD plan is shown as TRIAL, and a missing type also shows TRIAL.
                        string planDisplay = string.Equals(lt, "STANDARD", StringComparison.OrdinalIgnoreCase) ? "TRIAL" : lt;
                        if (Services.LicenseService.Instance.IsDeveloperMachine())
                        {
                            EvtarelCornerToast.ShowSuccess(
                                "License Activation Successful",
                                $"Signed in as {displayUser} (Developer License).",
                                Utilities.WindowWrapper.GetProjectWindow(),
                                3400);
                        }
                        else
                        {
                            // Without a seat count from the server, the plan picks one: PLUS 1,
                            // TEAM 6, ENTERPRISE 10, anything else 2; e.g. a TRIAL with MaxDevices
                            // 0 shows '2 PCs' unless SeatDisplay is set.
                            int maxDev = waitResult.MaxDevices;
                            if (maxDev <= 0)
                                maxDev = string.Equals(planDisplay, "PLUS", StringComparison.OrdinalIgnoreCase) ? 1 :
                                         string.Equals(planDisplay, "TEAM", StringComparison.OrdinalIgnoreCase) ? 6 :
                                         string.Equals(planDisplay, "ENTERPRISE", StringComparison.OrdinalIgnoreCase) ? 10 : 2;
                            string seatLabel = !string.IsNullOrWhiteSpace(waitResult.SeatDisplay)
                                ? waitResult.SeatDisplay
                                : (maxDev == 1 ? "1 PC" : $"{maxDev} PCs");
                            EvtarelCornerToast.ShowSuccess(
                                "License Activation Successful",
                                $"Activated {planDisplay} ({seatLabel}) for {displayUser}.",
                                Utilities.WindowWrapper.GetProjectWindow(),
                                3400);
                        }

                        // DialogResult is set before Close so the caller sees OK; Close also runs
                        // OnFormClosing, which cancels the finished source.
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                        return;
                    }

                    // Reached when verification still fails after any key refresh; nothing has
                    // been saved and the dialog stays open.
                    lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                    lblStatusMessage.Text = $"Token verification failed: {verifyResult.Message}";
                }
                else
                {
                    // No seat or no token; the message gains a device list when the server sent
                    // one.
                    string seatDenial = waitResult.DesktopSeatMessage ?? "This account does not have an active EVTAREL Scheduler desktop seat on this PC.";
                    string detailedMsg = FormatSeatDenialMessage(seatDenial, waitResult.ActiveDevices);

                    // Replacing a prior account that holds a desktop token with one that has no
                    // seat needs explicit consent; No leaves the old session untouched.
                    if (switchingAccount && priorVault.HasDesktopLicenseToken)
                    {
                        if (EvtarelLuxuryDialog.Show(
                            this,
                            $"Signed in as '{incomingUser}', but this account has no active EVTAREL Scheduler desktop seat:\n\n{detailedMsg}\n\nSwitch BOTH EVTAREL Scheduler and EVTAREL Discuss from '{priorVault.Username}' to '{incomingUser}' anyway?\n(Click No to keep '{priorVault.Username}' signed in.)",
                            "Switch EVTAREL Account?",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            await RevokePriorSuiteAccountBestEffortAsync(priorVault);
                            LicenseService.SaveOAuthRelayResult(waitResult, serverUrl);
                            LicenseService.Instance.ValidateLicense(true);
                            try { Globals.ThisAddIn?.RefreshAfterLocalAuthChange(true); } catch { }
                        }
                    }
                    else if (waitResult.IsSuitePayload && !string.IsNullOrWhiteSpace(waitResult.AccessToken))
                    {
                        // With no switch pending, a suite payload that carries an access token is
                        // still saved, so the account stays signed in even though no desktop seat
                        // was granted.
                        LicenseService.SaveOAuthRelayResult(waitResult, serverUrl);
                        LicenseService.Instance.ValidateLicense(true);
                        try { Globals.ThisAddIn?.RefreshAfterLocalAuthChange(true); } catch { }
                    }

                    // In every seat-denial case the dialog stays open, showing the denial with its
                    // device list.
                    lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                    lblStatusMessage.Text = detailedMsg;
                }
            }
            catch (OperationCanceledException)
            {
                // Thrown cancellation is shown in a neutral colour rather than as an error.
                lblStatusMessage.ForeColor = Color.FromArgb(100, 116, 139);
                lblStatusMessage.Text = "Google Sign-In was cancelled.";
            }
            catch (Exception ex)
            {
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = $"Error during Google Sign-In: {ex.Message}";
            }
            finally
            {
                prgLoading.Visible = false;
                btnGoogleSignIn.Enabled = true;
                btnActivate.Enabled = true;
                txtUsername.Enabled = true;
                txtPassword.Enabled = true;
            }
        }

        /// <summary>
        /// Username and password path, also run by Enter in the password box. It asks about an
        /// account switch before any server call and restores its controls itself rather than in a
        /// finally block.
        /// </summary>
        private async void BtnActivate_Click(object sender, EventArgs e)
        {
            if (!TryGetServerOrigin(out string serverUrl))
            {
                return;
            }
            
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Text.Trim();

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = "Please enter both username and password.";
                return;
            }

            // Warn when overwriting a DIFFERENT account's desktop token on a PC already signed in as someone else
            SuiteSessionRecord priorVault = SuiteSessionVault.Read();
            // Here the incoming name is the typed username, so the check needs no server reply;
            // the same case-insensitive rule applies, e.g. typing 'USER1' over a prior 'user1'
            // asks nothing.
            bool switchingAccount = priorVault != null
                && priorVault.SignedIn
                && !string.IsNullOrWhiteSpace(priorVault.Username)
                && !string.Equals(priorVault.Username, username, StringComparison.OrdinalIgnoreCase);
            // Declining returns before any control is disabled or any request is sent.
            if (switchingAccount && EvtarelLuxuryDialog.Show(
                this,
                $"This PC is currently signed in as '{priorVault.Username}'.\n\nSigning in as '{username}' will switch BOTH EVTAREL Scheduler and EVTAREL Discuss to '{username}' and release '{priorVault.Username}'s workstation seat.\n\nContinue?",
                "Switch EVTAREL Account",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Cancel is disabled as well, since this path has no cancellation source; the text
            // boxes stay editable.
            btnActivate.Enabled = false;
            btnCancel.Enabled = false;
            btnGoogleSignIn.Enabled = false;
            prgLoading.Visible = true;
            lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
            lblStatusMessage.Text = "Connecting to server and authenticating EVTAREL account...";

            try
            {
                // Identifies this PC to the login call; the prior-account logout sends the same
                // machine id.
                string hardwareId = MachineFingerprintService.GetMachineId();
                string machineName = MachineFingerprintService.GetMachineName();
                string osInfo = MachineFingerprintService.GetOsInfo();

                SuiteAuthResult result = await LicenseApiClient.SuiteLoginAsync(
                    serverUrl, username, password,
                    hardwareId, machineName, osInfo);

                // Controls are restored as soon as the call returns, before any branching, so the
                // key refetch below shows and hides the progress bar on its own.
                prgLoading.Visible = false;
                btnActivate.Enabled = true;
                btnCancel.Enabled = true;
                btnGoogleSignIn.Enabled = true;

                // Success alone is not enough; without both a seat and a token the later branches
                // decide what happens.
                if (result.Success && result.HasActiveDesktopSeat &&
                    !string.IsNullOrEmpty(result.DesktopLicenseToken))
                {
                    // Verify token offline (RSA) before unlocking the add-in
                    VerificationResult verifyResult =
                        OfflineLicenseVerifier.VerifyToken(result.DesktopLicenseToken);

                    // The same single key refresh and retry as the Google path, with the progress
                    // bar shown only around the fetch.
                    if (verifyResult.Status == TokenVerificationStatus.InvalidSignature)
                    {
                        // Token is RS256 — cached key may be stale, re-fetch from server
                        lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
                        lblStatusMessage.Text = "Synchronizing server public key...";
                        prgLoading.Visible = true;

                        string freshKey = await LicenseApiClient.FetchServerPublicKeyXmlAsync(serverUrl);
                        prgLoading.Visible = false;
                        if (!string.IsNullOrEmpty(freshKey))
                        {
                            OfflineLicenseVerifier.SaveCachedPublicKeyXml(freshKey);
                            SuiteSessionVault.SaveCachedPublicKeyXml(freshKey);
                            verifyResult = OfflineLicenseVerifier.VerifyToken(result.DesktopLicenseToken);
                        }
                    }

                    if (verifyResult.IsAuthorized)
                    {
                        if (switchingAccount)
                        {
                            await RevokePriorSuiteAccountBestEffortAsync(priorVault);
                        }

                        // Saves the login result instead of a relay result; otherwise this is the
                        // same sequence as the Google success path.
                        LicenseService.SaveSuiteAuthResult(result, serverUrl);
                        LicenseService.Instance.ValidateLicense(true);
                        try { Globals.ThisAddIn?.RefreshAfterLocalAuthChange(true); } catch { }

                        IsActivated = true;
                        lblStatusMessage.ForeColor = Color.FromArgb(22, 163, 74);
                        lblStatusMessage.Text = $"Success! License activated for '{result.Username}'. EVTAREL Scheduler & EVTAREL Discuss are fully authorized.";

                        string displayUser = result.Username ?? "User";
                        // The plan comes from LicenseType, then PlanTier, then TRIAL, and STANDARD
                        // is again shown as TRIAL.
                        string lt = (result.LicenseType ?? result.PlanTier ?? "TRIAL").ToUpperInvariant();
                        string planDisplay = string.Equals(lt, "STANDARD", StringComparison.OrdinalIgnoreCase) ? "TRIAL" : lt;
                        if (Services.LicenseService.Instance.IsDeveloperMachine())
                        {
                            EvtarelCornerToast.ShowSuccess(
                                "License Activation Successful",
                                $"Activated developer license for {displayUser}.",
                                Utilities.WindowWrapper.GetProjectWindow(),
                                3400);
                        }
                        else
                        {
                            // The label uses MaxDevices directly, without the per-plan defaults of
                            // the Google path; e.g. 3 with no SeatDisplay gives '3 PCs'.
                            string seatLabel = !string.IsNullOrEmpty(result.SeatDisplay)
                                ? result.SeatDisplay
                                : $"{result.MaxDevices} PCs";
                            EvtarelCornerToast.ShowSuccess(
                                "License Activation Successful",
                                $"Activated {planDisplay} ({seatLabel}) for {displayUser}.",
                                Utilities.WindowWrapper.GetProjectWindow(),
                                3400);
                        }

                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                    else
                    {
                        lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                        lblStatusMessage.Text = $"Token verification failed: {verifyResult.Message}";
                    }
                }
                else if (result.Success && !result.HasActiveDesktopSeat)
                {
                    // The login succeeded but no seat was granted; the denial text is built as on
                    // the Google path.
                    string seatDenial = result.DesktopSeatMessage ?? "This account does not have an active EVTAREL Scheduler desktop seat on this PC.";
                    string detailedMsg = FormatSeatDenialMessage(seatDenial, result.ActiveDevices);

                    // Consent is asked only when the prior session holds a desktop token; No keeps
                    // the old account and saves nothing.
                    if (switchingAccount && priorVault != null && priorVault.HasDesktopLicenseToken)
                    {
                        if (EvtarelLuxuryDialog.Show(
                            this,
                            $"Signed in as '{result.Username}', but this account has no active EVTAREL Scheduler desktop seat:\n\n{detailedMsg}\n\nSwitch BOTH EVTAREL Scheduler and EVTAREL Discuss from '{priorVault.Username}' to '{result.Username}' anyway?\n(Click No to keep '{priorVault.Username}' signed in.)",
                            "No Desktop Seat Available",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            await RevokePriorSuiteAccountBestEffortAsync(priorVault);
                            LicenseService.SaveSuiteAuthResult(result, serverUrl);
                            LicenseService.Instance.ValidateLicense(true);
                            try { Globals.ThisAddIn?.RefreshAfterLocalAuthChange(true); } catch { }
                        }
                    }
                    else
                    {
                        // When no switch over a stored token is involved, the session is saved
                        // without asking, even though there is no seat.
                        LicenseService.SaveSuiteAuthResult(result, serverUrl);
                        LicenseService.Instance.ValidateLicense(true);
                        try { Globals.ThisAddIn?.RefreshAfterLocalAuthChange(true); } catch { }
                    }

                    lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                    lblStatusMessage.Text = detailedMsg;
                }
                else
                {
                    // A failed login may still carry a device list, so the same formatter builds
                    // the message.
                    string failMsg = result.ErrorMessage ?? "Sign-in failed. Please check your credentials and server connection.";
                    lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                    lblStatusMessage.Text = FormatSeatDenialMessage(failMsg, result.ActiveDevices);
                }
            }
            catch (Exception ex)
            {
                // Restores the controls the try block may not have reached before the exception.
                prgLoading.Visible = false;
                btnActivate.Enabled = true;
                btnCancel.Enabled = true;
                btnGoogleSignIn.Enabled = true;

                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = $"Connection failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Appends one bullet per device from the server's loosely typed dictionaries; a null or
        /// empty list returns the message unchanged. A missing key gives 'PC' or an empty time, and
        /// a present key with a null value gives empty text. E.g. one device with machine_name
        /// WS-01 and last_heartbeat T yields the message, 'Active Computers:', ' • WS-01 (Last
        /// seen: T)' and the administrator hint.
        /// </summary>
        private static string FormatSeatDenialMessage(string baseMessage, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> activeDevices)
        {
            if (activeDevices != null && activeDevices.Count > 0)
            {
                string devicesStr = "";
                foreach (var dev in activeDevices)
                {
                    string machineName = dev.ContainsKey("machine_name") ? dev["machine_name"]?.ToString() : "PC";
                    string lastSeen = dev.ContainsKey("last_heartbeat") ? dev["last_heartbeat"]?.ToString() : "";
                    devicesStr += $"\n • {machineName} (Last seen: {lastSeen})";
                }

                return $"{baseMessage}\nActive Computers:{devicesStr}\n\nPlease ask your Team Administrator to reset an old workstation seat from the EVTAREL Web Dashboard (Profile > Team Workspace).";
            }

            return baseMessage;
        }

        /// <summary>
        /// Best-effort logout of prior suite account (when switching). Does not erase shared hwid_tokens.
        /// </summary>
        private static async Task RevokePriorSuiteAccountBestEffortAsync(SuiteSessionRecord priorVault)
        {
            // There is nothing to log out without a prior signed-in session.
            if (priorVault == null || !priorVault.SignedIn)
            {
                return;
            }

            try
            {
                // Waits at most 2500 ms. WhenAny returns when either task ends and does not
                // rethrow a logout failure, so the switch continues even when the server is slow
                // or unreachable.
                await Task.WhenAny(
                    LicenseApiClient.SuiteLogoutAsync(
                        priorVault.ServerUrl,
                        MachineFingerprintService.GetMachineId(),
                        priorVault.AccessToken,
                        priorVault.RefreshToken,
                        priorVault.DesktopLicenseToken),
                    Task.Delay(2500));
            }
            catch
            {
                // Server may already have reassigned the seat via OAuth consume.
            }
        }

        /// <summary>
        /// Decodes the embedded PNG on first use and caches it; if decoding fails it returns null,
        /// and that null is what the Google button receives as its icon.
        /// </summary>
        private static Image GetGoogleIcon()
        {
            if (_cachedGoogleIcon != null) return _cachedGoogleIcon;

            try
            {
                // Official Google "G" logo (PNG, base64-encoded) for premium branding
                string base64 = "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAACXBIWXMAAB2HAAAdhwGP5fFlAAAGZklEQVR4nO2bf2xTVRTHq1thRB0owZEGzDJmTBgha997m3O4vR8DZch+vLcmi8ZpUCISQ6JE/AMS0bWb04SQRQiMLCqMvVL5YRCw0hIgERN1/AGEME1MMGC0PzY22k22Fa7ndnTOrq/ta1/f29hOctKtbd47n++5955zb1udbsZmTDVDZl3GLbow18NSZV6GrPJwZF3IGbLSy5gI70qjAdF0ptZxKmYYyM2QDW6WavOw5EUAH/FwFIrlbo4ccrPkNfBOD0e80UMXL9KaQ5b1VhBzIaPrAPY8ZPduPOC4zpL33Bz1M/hGGD3ztOaTNP/zxgUA3QyZ86cMLT06Ah6G2onvpTXvmKHV+bMhS1vTCT5BCJYaBG9EdG6WpvBehioH+G61wKP4b7DGlKoOjnS6hz0ssQ0CCGoIH/YgiPC+avA9xcXZMNcdkwD8/85SR1BBway0wru5ZTmwEF3WHDaqAOQ9H0fUpA3ev2r5k7DQXdEcVAIel8m0weNhP23h8YIHJeeM5qBS8AzxdtrgsUHmLUoFDJnygZjHoUNsgTZ3EzzWh5wl34H/m/Br8J6eyQMPNdaTaqnD/T9L2X0MxeHRFO+e8J6HeriiEgD8SnLvoAY83rmluuL/zZL7YW/wVLIxuFliCcRgmwDPEhuUZI1qXpbanPRQZ6mbPtbEKhWLhyHWAPgt1eAHtiw2uCuS7O1ZqguXTKVj8pQVPo231kpfN6qNODObAztykGcVITfzv+DtsCpBpsvQWV3WsDOzd8SlR/90ZCMfvzxBePIS7he0jj9lCzozXsbwYR/6Ngv1rn8mHrzfXUHlaR27IgbZd4wXAPuwU49uf7gIYMmoAng54j2t41bEYPgvhPkfjBQg7IN7n0DeNcbI7F/BJVPr2BUxGP4NUvBhv3P4EdTzSsE4AUy1WsetmAVdGbviCRCaEo5ZqO/dPOStNPZpHbOiNuzSdyUiwNho2DevNdV70k2DdWp5efMAJRkI6tLpYf4PyRFgxJW5MlUBWGsAqeWM1X9OWoCzunxZ8LBY4p5hKgnAWgJuyUCGz+iL5AgA06U7VXjVBQCnt6PoH71BRl+QJcDpzG+mogCcNZATNRCoAPWyBHDqD05FAcosg4uVEcCl73igBJguU0BSgOmyCEoKMC3KIHjFJyj6ecW0aIQs/v6YwchthX84afh0KgnAWvy/xgwm0c3QgHM2ajxGIELkr6cqQCqG+3uZAhyNecFEtsM3vs9Grx5mEWkTQm4Sec22wzCk98gTYGBbzAvGOxC5cMqAKg69NAY/6vwVnd2s+oEIsRfpQYC/ZAnQGFgV98JSR2Jtx5eiIhsfAT/qhE1Q/UiMsQYaZC2A1sBwaQt6LO6FIw9Fe0/PQZuOrIgKPk4AP3VQUO1QFIPAzu5PeQL4TyR0cVzb77j0/Rj+qmM+Wmt/MSb8mAiicKm4Y7Uqx+IAs1tuBaAbA68lfINux+MHjp3IQ8/ZahKCH3ORP1diN89JI7sOFrINSdR/f0LDP2yvn6QWAky/LPj/RPhp+dFaxT8auw//Jgz9u7IFsAbkH90RNn5zUgKMrgk3KXttuVLgBfZdj7LW2/uSa35AsMY7S+TfFUobNDqXkxZBFO6SotBO2M1JfzyOjTwkCKTN/Mez7R8jptktWwBYL9qTv7mNLwWYYLIi3B8NQ3CdvaERsT3+FySwGcUqg8nGb4xMAHXgLVT+2VWZc3/AkLQAoyIIllQEiFgffDAyjoMoH5lEYT1pq62H5+rgsYEQaz8gO/n98Pq1mNforEcrWr9LVAAFvjwFWYNMnFFMBIW8pK0VMU29sRY+l247SmjExTVc33HLqzV0pBd9uRnRLdejZf4G14TmKwIfNlzaJqMI1MEGVLbjx3EC+Ptoq3+ZovBhW9ZZlZNKZUibi3WodHcHoi19/eVNgyVpgQ8bng4ggkNz6AkimL3Uns/L0go/ZnhhtPHbyBRLpFIOVaWLEqujH3am03BthwC6NYQPAvzO3C9o7X45kn9q9WwIZCveEqubdf6iyV5DaAYeaUa7eQGI0Jx2IUThArTHlVrzShr0/nMhyHWQofOh/YAS2RZ5L95XGEWB1JpPluGefrTNFdrwkIU+YiSxLPO/A/TX8P4teD+S6B5i8hvsMAvFmtxCG08ZxTrOdEhYCwJV479Dz9mrl9JnH6Cfzs7YFLB/AR3v0NTpGue3AAAAAElFTkSuQmCC";
                byte[] bytes = Convert.FromBase64String(base64);
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    using (Image decoded = Image.FromStream(ms))
                    {
                        _cachedGoogleIcon = new Bitmap(decoded);
                    }
                }
            }
            catch
            {
                _cachedGoogleIcon = null;
            }

            return _cachedGoogleIcon;
        }
    }
}
