/*
 * Builds and drives the assistant chat dialog. InitializeDrawerUi creates a header, a hidden
 * sign-in banner, a row of quick prompt pills, a transcript box and a bottom composer, and wires
 * each button to delegate fields that the dialog holds. Prompts typed with Enter, sent with the
 * button, or picked from quick or suggestion pills all go through RunDrawerPromptAsync. It trims
 * the text, checks _busy, awaits _sendPrompt, updates the banner and the Preview button, then
 * redraws the transcript from _messages and rebuilds the pills from _suggestions. SetBusy is the
 * shared gate, and every awaited handler clears it in a finally. LayoutDrawerComposer stacks the
 * composer's children and resizes the panel to fit them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Office.Interop.MSProject;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// Project dashboard hosted in the MS Project task pane.
    /// </summary>
    public partial class EVTARELTaskPaneControl : UserControl
    {
        // ==========================================
        // Interactive Form: AI Chatbot Dialog
        // ==========================================
        private sealed partial class AiCopilotDrawerDialog : Form
        {
            private static readonly Font _transcriptRoleFont9Bold = new Font("Segoe UI", 9F, FontStyle.Bold);
            private static readonly Font _transcriptThinkingFont8Regular = new Font("Segoe UI", 8F, FontStyle.Regular);
            private static readonly Font _transcriptTextFont925Regular = new Font("Segoe UI", 9.25f, FontStyle.Regular);

            private void InitializeDrawerUi(int initialPendingCount)
            {
                // Layout is held off while the controls are built and docked, and resumes at
                // ResumeLayout further down, so docking is worked out once for the finished tree.
                SuspendLayout();
                Text = "EVTAREL Scheduler — Gemini 4 AI Schedule Copilot";
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                WinFormsDpiHelper.ConfigureDpiContainer(this);
                // 760x640 is only the starting client size; the Load and DpiChanged handlers call
                // FitFormToWorkingArea afterwards, which may change it.
                ClientSize = new Size(760, 640);
                MinimumSize = new Size(560, 460);
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                BackColor = EvtarelDesignTokens.GreyCanvas;
                ForeColor = EvtarelDesignTokens.GreyPrimary;

                var pnlHeader = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 64,
                    BackColor = EvtarelDesignTokens.GreySurface
                };
                // Draws a one-pixel rule at Height - 1 so the header's bottom border sits inside
                // its own client area rather than being clipped.
                pnlHeader.Paint += (s, e) =>
                {
                    using (var pen = new Pen(EvtarelDesignTokens.GreyBorder, 1f))
                    {
                        e.Graphics.DrawLine(pen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
                    }
                };

                var lblChatTitle = new Label
                {
                    Text = "GEMINI 4  •  SAFE PREVIEW-BEFORE-APPLY COM ENGINE",
                    Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                    ForeColor = EvtarelDesignTokens.BluePrimary,
                    BackColor = Color.Transparent,
                    Location = new Point(20, 10),
                    AutoSize = true,
                    UseMnemonic = false
                };
                var lblChatSubtitle = new Label
                {
                    Text = "AI Schedule Copilot",
                    Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                    ForeColor = EvtarelDesignTokens.GreyPrimary,
                    BackColor = Color.Transparent,
                    Location = new Point(19, 26),
                    AutoSize = true,
                    UseMnemonic = false
                };

                // Kept in a field because SetBusy disables it while any request is in flight.
                btnDrawerHistory = new PillButton
                {
                    Text = "🕒 Load History",
                    Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                    Size = new Size(116, 28),
                    NormalBackColor = EvtarelDesignTokens.GreyElevated,
                    HoverBackColor = EvtarelDesignTokens.GreyBorder,
                    NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                    BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                    BorderWidth = 1f
                };
                btnDrawerHistory.Click += async (s, e) =>
                {
                    // The _busy check stops a second click from starting a load while another
                    // awaited operation is running.
                    if (_busy) return;
                    SetBusy(true, "Loading cloud chat history...");
                    // The finally clears the busy state and redraws from _messages even if
                    // _loadHistory throws; the exception still propagates after the finally has
                    // run.
                    try { await _loadHistory(); }
                    finally { SetBusy(false, "Ready."); RenderDrawerTranscript(); }
                };

                pnlHeader.Controls.Add(lblChatTitle);
                pnlHeader.Controls.Add(lblChatSubtitle);
                pnlHeader.Controls.Add(btnDrawerHistory);

                // Right-aligns the history button with a DPI-scaled margin and centres it
                // vertically. At a scale that leaves 20 unchanged, a 760-wide, 64-high header and
                // a 116x28 button give the point (624, 18).
                Action layoutHeader = () =>
                {
                    int margin = WinFormsDpiHelper.Scale(pnlHeader, 20);
                    btnDrawerHistory.Location = new Point(
                        pnlHeader.ClientSize.Width - margin - btnDrawerHistory.Width,
                        (pnlHeader.ClientSize.Height - btnDrawerHistory.Height) / 2);
                };
                // Runs on every header resize; it is also called on Load, on DpiChanged and once
                // at the end of setup, because margins scale with DPI.
                pnlHeader.SizeChanged += (s, e) => layoutHeader();

                // Starts hidden and is shown only when a reply comes back with AuthRequired set.
                pnlDrawerAuthBanner = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 52,
                    BackColor = EvtarelDesignTokens.BluePillBg,
                    Visible = false
                };
                lblDrawerAuthText = new Label
                {
                    Text = "Sign in to your EVTAREL Suite account to use Gemini 4 AI Schedule Copilot (offline RSA licenses cannot authorize cloud AI routes).",
                    Font = new Font("Segoe UI", 8.25f),
                    ForeColor = EvtarelDesignTokens.GreyPrimary,
                    BackColor = Color.Transparent,
                    Location = new Point(20, 8),
                    Size = new Size(540, 36),
                    UseMnemonic = false
                };
                btnDrawerSignIn = new PillButton
                {
                    Text = "🔐 Sign In",
                    Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                    Size = new Size(110, 30),
                    NormalBackColor = EvtarelDesignTokens.BluePrimary,
                    HoverBackColor = EvtarelDesignTokens.BlueHover,
                    NormalForeColor = Color.White
                };
                btnDrawerSignIn.Click += (s, e) =>
                {
                    // _signIn is called synchronously and the stored bearer token is read straight
                    // afterwards. The banner is hidden only when Item2 of that session is
                    // non-blank; otherwise it stays visible so the user can try again.
                    _signIn();
                    var session = LicenseService.LoadEffectiveSuiteBearerToken();
                    if (session != null && !string.IsNullOrWhiteSpace(session.Item2))
                    {
                        pnlDrawerAuthBanner.Visible = false;
                    }
                };
                pnlDrawerAuthBanner.Controls.Add(lblDrawerAuthText);
                pnlDrawerAuthBanner.Controls.Add(btnDrawerSignIn);
                pnlDrawerAuthBanner.SizeChanged += (s, e) =>
                {
                    // Pins the Sign In button to the right and lets the message fill the remaining
                    // width, with a floor of 160. For example, with a client width of 760, m = 20
                    // and a 110-wide button, the button's Left is 630 and the label is 630 - 20 -
                    // 12 = 598 wide.
                    int m = WinFormsDpiHelper.Scale(pnlDrawerAuthBanner, 20);
                    btnDrawerSignIn.Location = new Point(
                        pnlDrawerAuthBanner.ClientSize.Width - m - btnDrawerSignIn.Width,
                        (pnlDrawerAuthBanner.ClientSize.Height - btnDrawerSignIn.Height) / 2);
                    lblDrawerAuthText.Width = Math.Max(160, btnDrawerSignIn.Left - m - 12);
                };

                // WrapContents is false and AutoScroll is true, so the quick prompts stay on one
                // row and scroll sideways when they do not fit.
                flpDrawerQuickPills = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 40,
                    BackColor = EvtarelDesignTokens.GreyCanvas,
                    Padding = new Padding(20, 6, 20, 4),
                    WrapContents = false,
                    AutoScroll = true
                };
                foreach (var prompt in EVTARELTaskPaneControl.DefaultCopilotQuickPrompts)
                {
                    // Each pill's handler sends its own prompt text.
                    string captured = prompt;
                    // Width is the measured text width plus 22 pixels of padding, so every pill
                    // fits its label.
                    var pill = new PillButton
                    {
                        Text = captured,
                        Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                        Height = 26,
                        Width = TextRenderer.MeasureText(captured, new Font("Segoe UI", 8F, FontStyle.Bold)).Width + 22,
                        NormalBackColor = EvtarelDesignTokens.BluePillBg,
                        HoverBackColor = EvtarelDesignTokens.BluePillHover,
                        NormalForeColor = EvtarelDesignTokens.BluePrimary,
                        BorderColor = EvtarelDesignTokens.BlueBorder,
                        BorderWidth = 1f,
                        Margin = new Padding(0, 0, 8, 0)
                    };
                    // Quick pills go through RunDrawerPromptAsync like typed prompts, so the
                    // blank-text and busy checks apply to them too.
                    pill.Click += async (s, e) => await RunDrawerPromptAsync(captured);
                    flpDrawerQuickPills.Controls.Add(pill);
                }

                // The 144 height is only a starting value; LayoutDrawerComposer overwrites it with
                // the height its contents need.
                pnlDrawerComposer = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 144,
                    BackColor = EvtarelDesignTokens.GreySurface,
                    Padding = new Padding(20, 8, 20, 10)
                };
                pnlDrawerComposer.Paint += (s, e) =>
                {
                    using (var pen = new Pen(EvtarelDesignTokens.GreyBorder, 1f))
                    {
                        e.Graphics.DrawLine(pen, 0, 0, pnlDrawerComposer.Width, 0);
                    }
                };

                // Hidden until RefreshDrawerSuggestions adds pills. Whether it is visible decides
                // where the prompt box starts.
                flpDrawerSuggestions = new FlowLayoutPanel
                {
                    Location = new Point(20, 6),
                    Size = new Size(720, 26),
                    WrapContents = false,
                    BackColor = Color.Transparent,
                    Visible = false
                };

                txtDrawerPrompt = new TextBox
                {
                    Location = new Point(20, 36),
                    Size = new Size(720, 50),
                    Multiline = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White,
                    ForeColor = EvtarelDesignTokens.GreyPrimary,
                    Font = new Font("Segoe UI", 9F)
                };
                txtDrawerPrompt.KeyDown += async (s, e) =>
                {
                    // Enter sends the prompt, while Shift+Enter falls through and inserts a
                    // newline in the multiline box. SuppressKeyPress keeps the plain Enter from
                    // also adding a line break to the text being sent.
                    if (e.KeyCode == Keys.Return && !e.Shift)
                    {
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        await RunDrawerPromptAsync(txtDrawerPrompt.Text);
                    }
                };

                btnDrawerSend = new PillButton
                {
                    Text = "✨ Ask Gemini 4",
                    Font = new Font("Segoe UI", 8.75f, FontStyle.Bold),
                    Size = new Size(146, 34),
                    NormalBackColor = EvtarelDesignTokens.BluePrimary,
                    HoverBackColor = EvtarelDesignTokens.BlueHover,
                    NormalForeColor = Color.White
                };
                btnDrawerSend.Click += async (s, e) => await RunDrawerPromptAsync(txtDrawerPrompt.Text);

                // Enabled only when some actions are pending, with the count shown in the label;
                // the count is passed in by the caller of InitializeDrawerUi.
                btnDrawerPreviewApply = new PillButton
                {
                    Text = initialPendingCount > 0 ? $"👁 Preview & Apply ({initialPendingCount})" : "👁 Preview Actions",
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    Size = new Size(184, 34),
                    NormalBackColor = EvtarelDesignTokens.GreenPrimary,
                    HoverBackColor = Color.FromArgb(4, 120, 87),
                    DisabledBackColor = EvtarelDesignTokens.GreyBorder,
                    NormalForeColor = Color.White,
                    DisabledForeColor = EvtarelDesignTokens.GreyMuted,
                    Enabled = initialPendingCount > 0
                };
                btnDrawerPreviewApply.Click += (s, e) =>
                {
                    // _previewApply gets the dialog itself. Afterwards the count is read again
                    // from _getPendingCount, so the button's state and label match whatever is
                    // still pending once the preview returns. This handler does not check _busy.
                    _previewApply(this);
                    int count = _getPendingCount();
                    btnDrawerPreviewApply.Enabled = count > 0;
                    btnDrawerPreviewApply.Text = count > 0 ? $"👁 Preview & Apply ({count})" : "👁 Preview Actions";
                    RenderDrawerTranscript();
                };

                btnDrawerUndo = new PillButton
                {
                    Text = "↩ Undo",
                    Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                    Size = new Size(82, 34),
                    NormalBackColor = EvtarelDesignTokens.GreyElevated,
                    HoverBackColor = EvtarelDesignTokens.GreyBorder,
                    NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                    BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                    BorderWidth = 1f
                };
                btnDrawerUndo.Click += async (s, e) =>
                {
                    if (_busy) return;
                    SetBusy(true, "Reverting cloud AI checkpoint...");
                    // The argument true selects undo; the Redo handler below passes false to the
                    // same _undoRedo delegate.
                    try { await _undoRedo(true); }
                    finally { SetBusy(false, "Ready."); RenderDrawerTranscript(); }
                };

                btnDrawerRedo = new PillButton
                {
                    Text = "↪ Redo",
                    Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                    Size = new Size(82, 34),
                    NormalBackColor = EvtarelDesignTokens.GreyElevated,
                    HoverBackColor = EvtarelDesignTokens.GreyBorder,
                    NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                    BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                    BorderWidth = 1f
                };
                btnDrawerRedo.Click += async (s, e) =>
                {
                    if (_busy) return;
                    SetBusy(true, "Restoring cloud AI checkpoint...");
                    // The busy state is cleared and the transcript redrawn in the finally, so a
                    // failing redo does not leave the buttons disabled.
                    try { await _undoRedo(false); }
                    finally { SetBusy(false, "Ready."); RenderDrawerTranscript(); }
                };

                // AutoEllipsis cuts long status text to the label's one-line width, which
                // LayoutDrawerComposer sets to the inner width.
                lblDrawerStatus = new Label
                {
                    Text = "Ready.",
                    Font = new Font("Segoe UI", 7.75f),
                    ForeColor = EvtarelDesignTokens.GreySubtext,
                    BackColor = Color.Transparent,
                    Height = 18,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    UseMnemonic = false
                };

                pnlDrawerComposer.Controls.Add(flpDrawerSuggestions);
                pnlDrawerComposer.Controls.Add(txtDrawerPrompt);
                pnlDrawerComposer.Controls.Add(btnDrawerSend);
                pnlDrawerComposer.Controls.Add(btnDrawerPreviewApply);
                pnlDrawerComposer.Controls.Add(btnDrawerUndo);
                pnlDrawerComposer.Controls.Add(btnDrawerRedo);
                pnlDrawerComposer.Controls.Add(lblDrawerStatus);

                // Relayout on resize. LayoutDrawerComposer may change this panel's height, which
                // raises SizeChanged again, and its re-entry flag turns that nested call into a
                // no-op.
                pnlDrawerComposer.SizeChanged += (s, e) => LayoutDrawerComposer();

                var pnlTranscript = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = EvtarelDesignTokens.GreyCanvas,
                    Padding = new Padding(20, 6, 20, 10)
                };
                // Read-only with URL detection off, so the transcript shows text exactly as
                // RenderDrawerTranscript writes it.
                rtbDrawerTranscript = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = EvtarelDesignTokens.GreySurface,
                    ForeColor = EvtarelDesignTokens.GreyPrimary,
                    Font = new Font("Segoe UI", 9.25f),
                    DetectUrls = false
                };
                pnlTranscript.Controls.Add(rtbDrawerTranscript);

                // The add order matters for docking. The controls added last are docked first, so
                // the header takes the top, then the banner and quick pills go under it, the
                // composer goes to the bottom, and the transcript, added first, fills what is
                // left.
                Controls.Add(pnlTranscript);
                Controls.Add(pnlDrawerComposer);
                Controls.Add(flpDrawerQuickPills);
                Controls.Add(pnlDrawerAuthBanner);
                Controls.Add(pnlHeader);

                // On Load and on DpiChanged the DPI-scaled margins are worked out again before the
                // form is fitted to the screen's working area.
                Load += (s, e) =>
                {
                    layoutHeader();
                    LayoutDrawerComposer();
                    WinFormsDpiHelper.FitFormToWorkingArea(this, preferSizeToContent: true);
                };
                WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
                {
                    layoutHeader();
                    LayoutDrawerComposer();
                    WinFormsDpiHelper.FitFormToWorkingArea(this, preferSizeToContent: true);
                });
                ResumeLayout(false);
                PerformLayout();

                // An early layout pass, so the children have sensible positions even before Load
                // fires.
                layoutHeader();
                LayoutDrawerComposer();
            }

            private void LayoutDrawerComposer()
            {
                // _isLayoutingDrawerComposer blocks the nested call raised when this method sets
                // the panel height; the null and disposed checks cover calls made before setup or
                // after the dialog closes.
                if (_isLayoutingDrawerComposer || pnlDrawerComposer == null || pnlDrawerComposer.IsDisposed)
                {
                    return;
                }

                _isLayoutingDrawerComposer = true;
                try
                {
                    int margin = WinFormsDpiHelper.Scale(pnlDrawerComposer, 20);
                    int gap = WinFormsDpiHelper.Scale(pnlDrawerComposer, 8);
                    int suggestGap = WinFormsDpiHelper.Scale(pnlDrawerComposer, 4);
                    // The inner width is the client width less both margins, with a scaled minimum
                    // of 200. A 760-wide panel gives 720; a 200-wide panel gives max(200, 160) =
                    // 200.
                    int innerW = Math.Max(WinFormsDpiHelper.Scale(pnlDrawerComposer, 200), pnlDrawerComposer.ClientSize.Width - (margin * 2));

                    flpDrawerSuggestions.Location = new Point(margin, WinFormsDpiHelper.Scale(pnlDrawerComposer, 6));
                    flpDrawerSuggestions.Size = new Size(innerW, WinFormsDpiHelper.Scale(pnlDrawerComposer, 26));

                    // With no scaling, visible suggestions put the prompt at 6 + 26 + 4 = 36;
                    // without them it starts at 10.
                    int promptTop = flpDrawerSuggestions.Visible
                        ? flpDrawerSuggestions.Bottom + suggestGap
                        : WinFormsDpiHelper.Scale(pnlDrawerComposer, 10);

                    txtDrawerPrompt.Location = new Point(margin, promptTop);
                    txtDrawerPrompt.Size = new Size(innerW, WinFormsDpiHelper.Scale(pnlDrawerComposer, 52));

                    // Send and Preview sit side by side from the left edge, while Redo is flush
                    // with the right edge and Undo sits one gap to its left, all on the same row
                    // below the prompt.
                    int actionY = txtDrawerPrompt.Bottom + gap;
                    btnDrawerSend.Location = new Point(margin, actionY);
                    btnDrawerPreviewApply.Location = new Point(btnDrawerSend.Right + gap, actionY);
                    btnDrawerRedo.Location = new Point(margin + innerW - btnDrawerRedo.Width, actionY);
                    btnDrawerUndo.Location = new Point(btnDrawerRedo.Left - gap - btnDrawerUndo.Width, actionY);

                    // The status line goes under whichever button in the row reaches lower, so it
                    // never overlaps a button.
                    int statusTop = Math.Max(btnDrawerSend.Bottom, btnDrawerRedo.Bottom) + suggestGap;
                    lblDrawerStatus.Location = new Point(margin, statusTop);
                    lblDrawerStatus.Width = innerW;
                    // The panel height follows its contents. Without scaling and with suggestions
                    // hidden: prompt 10 to 62, buttons 70 to 104, status 108 to 126, so the height
                    // is 134. With suggestions visible the same steps give 160.
                    int desiredHeight = lblDrawerStatus.Bottom + WinFormsDpiHelper.Scale(pnlDrawerComposer, 8);
                    // The height is set only when it differs, which avoids a needless SizeChanged;
                    // because the panel is docked to the bottom, the transcript grows or shrinks
                    // to match.
                    if (pnlDrawerComposer.Height != desiredHeight)
                    {
                        pnlDrawerComposer.Height = desiredHeight;
                    }
                }
                finally
                {
                    _isLayoutingDrawerComposer = false;
                }
            }

            private async System.Threading.Tasks.Task RunDrawerPromptAsync(string prompt)
            {
                string cleaned = (prompt ?? string.Empty).Trim();
                // Blank text or a busy dialog is ignored, and in that case the prompt box is left
                // untouched.
                if (string.IsNullOrEmpty(cleaned) || _busy) return;

                // The box is cleared before the await, so the user sees it empty while the request
                // runs.
                txtDrawerPrompt.Text = string.Empty;
                SetBusy(true, "Gemini 4 is analyzing your active schedule...");
                try
                {
                    AiChatbotExecuteResponseDto result = await _sendPrompt(cleaned);
                    // The dialog may be closed while the request is in flight, so nothing is
                    // touched after the await once it is disposed; the finally checks for this as
                    // well.
                    if (this.IsDisposed) return;

                    // An auth failure shows the banner and puts the reply's Error text in place of
                    // the default sign-in message.
                    if (result != null && result.AuthRequired)
                    {
                        pnlDrawerAuthBanner.Visible = true;
                        lblDrawerAuthText.Text = result.Error;
                    }
                    else if (result != null && result.Success)
                    {
                        pnlDrawerAuthBanner.Visible = false;
                        // Refresh Apply button state after reply
                        int actionable = result.Actions != null ? result.Actions.Count(a => a != null && !string.Equals(a.Action, "message", StringComparison.OrdinalIgnoreCase) && !string.Equals(a.Action, "save_rule", StringComparison.OrdinalIgnoreCase)) : 0;
                        // The count is taken from this reply's actions, not from _getPendingCount.
                        // It skips null entries and the "message" and "save_rule" kinds, ignoring
                        // case, and null Actions give 0. For example, three actions of kinds
                        // "message", "save_rule" and one other give a count of 1, and the button
                        // reads "Preview & Apply (1)".
                        btnDrawerPreviewApply.Enabled = actionable > 0;
                        btnDrawerPreviewApply.Text = actionable > 0 ? $"👁 Preview & Apply ({actionable})" : "👁 Preview Actions";
                    }
                    // Runs for every reply, including null or unsuccessful ones, which leave the
                    // banner and Preview button as they were.
                    RenderDrawerTranscript();
                    RefreshDrawerSuggestions();
                }
                finally
                {
                    // The disposed check stops SetBusy from touching controls of a closed dialog.
                    if (!this.IsDisposed) SetBusy(false, "Ready.");
                }
            }

            /// <summary>
            /// _busy is the flag that every handler checks. The same call also disables send, undo,
            /// redo and history, but it leaves the Preview button and the quick pills as they are.
            /// </summary>
            private void SetBusy(bool busy, string status)
            {
                _busy = busy;
                btnDrawerSend.Enabled = !busy;
                btnDrawerUndo.Enabled = !busy;
                btnDrawerRedo.Enabled = !busy;
                btnDrawerHistory.Enabled = !busy;
                lblDrawerStatus.Text = status ?? string.Empty;
            }

            private void RenderDrawerTranscript()
            {
                // Rebuilds the whole transcript from _messages on every call rather than appending
                // to it.
                if (rtbDrawerTranscript == null || rtbDrawerTranscript.IsDisposed) return;
                rtbDrawerTranscript.Clear();

                // With no messages, an italic muted hint is shown in place of the conversation.
                if (_messages.Count == 0)
                {
                    rtbDrawerTranscript.SelectionColor = EvtarelDesignTokens.GreyMuted;
                    rtbDrawerTranscript.SelectionFont = new Font("Segoe UI", 9F, FontStyle.Italic);
                    rtbDrawerTranscript.AppendText("Ask Gemini 4 about critical path delays, recovery plans, schedule health, or propose task edits (every edit opens the Preview & Approval table before touching MS Project).");
                    return;
                }

                // Any role other than "user" (case-insensitive) is labelled as the assistant.
                // Messages are separated by a blank line, and the colour and font set at the caret
                // before each AppendText style the text that follows.
                for (int i = 0; i < _messages.Count; i++)
                {
                    var msg = _messages[i];
                    bool isUser = string.Equals(msg.Role, "user", StringComparison.OrdinalIgnoreCase);
                    if (i > 0) rtbDrawerTranscript.AppendText(Environment.NewLine + Environment.NewLine);

                    rtbDrawerTranscript.SelectionColor = isUser ? EvtarelDesignTokens.BluePrimary : EvtarelDesignTokens.GreenPrimary;
                    rtbDrawerTranscript.SelectionFont = _transcriptRoleFont9Bold;
                    rtbDrawerTranscript.AppendText(isUser ? "You" : "Gemini 4");

                    // Thinking time is shown only for assistant messages with a positive value,
                    // formatted with the invariant culture so the decimal mark is always a period;
                    // 1500 ms becomes " (1.5s)".
                    if (!isUser && msg.ThinkingMs.HasValue && msg.ThinkingMs.Value > 0)
                    {
                        rtbDrawerTranscript.SelectionColor = EvtarelDesignTokens.GreyMuted;
                        rtbDrawerTranscript.SelectionFont = _transcriptThinkingFont8Regular;
                        rtbDrawerTranscript.AppendText(string.Format(System.Globalization.CultureInfo.InvariantCulture, " ({0:0.0}s)", msg.ThinkingMs.Value / 1000.0));
                    }
                    rtbDrawerTranscript.AppendText(":" + Environment.NewLine);

                    rtbDrawerTranscript.SelectionColor = EvtarelDesignTokens.GreyPrimary;
                    rtbDrawerTranscript.SelectionFont = _transcriptTextFont925Regular;
                    rtbDrawerTranscript.AppendText((msg.Text ?? string.Empty).Trim());
                }

                // Moves the caret to the end so the newest message scrolls into view.
                rtbDrawerTranscript.SelectionStart = rtbDrawerTranscript.TextLength;
                rtbDrawerTranscript.ScrollToCaret();
            }

            /// <summary>
            /// Rebuilds the suggestion row from _suggestions each time and shows at most the first
            /// three.
            /// </summary>
            private void RefreshDrawerSuggestions()
            {
                if (flpDrawerSuggestions == null || flpDrawerSuggestions.IsDisposed) return;
                var oldPills = flpDrawerSuggestions.Controls.Cast<Control>().ToList();
                flpDrawerSuggestions.Controls.Clear();
                foreach (Control old in oldPills) { Font oldFont = old.Font; old.Dispose(); oldFont.Dispose(); }
                foreach (string suggestion in _suggestions.Take(3))
                {
                    string captured = suggestion;
                    // The pill height and padding are DPI-scaled, and the width is the measured
                    // text plus the scaled padding.
                    var sFont = new Font("Segoe UI", 7.5f, FontStyle.Regular);
                    var pill = new PillButton
                    {
                        Text = captured,
                        Font = sFont,
                        Height = WinFormsDpiHelper.Scale(flpDrawerSuggestions, 22),
                        Width = TextRenderer.MeasureText(captured, sFont).Width
                            + WinFormsDpiHelper.Scale(flpDrawerSuggestions, 18),
                        NormalBackColor = EvtarelDesignTokens.GreySurface,
                        HoverBackColor = EvtarelDesignTokens.BluePillBg,
                        NormalForeColor = EvtarelDesignTokens.BluePrimary,
                        BorderColor = EvtarelDesignTokens.BlueBorder,
                        BorderWidth = 1f,
                        Margin = new Padding(0, 0, 6, 0)
                    };
                    // Suggestion pills run their text through RunDrawerPromptAsync, so they are
                    // ignored while a request is in flight.
                    pill.Click += async (sender, args) => await RunDrawerPromptAsync(captured);
                    flpDrawerSuggestions.Controls.Add(pill);
                }
                // The row is shown only when it holds pills. The relayout then moves the prompt
                // box down or up and resizes the composer to match.
                flpDrawerSuggestions.Visible = flpDrawerSuggestions.Controls.Count > 0;
                LayoutDrawerComposer();
            }
        }
    }
}
