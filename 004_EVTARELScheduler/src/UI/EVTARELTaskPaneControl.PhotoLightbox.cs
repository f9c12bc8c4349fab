/*
 * Builds and runs a full-size photo viewer dialog, and sets up an assistant drawer dialog from
 * shared state and callbacks. The viewer lays out a header strip, a bottom strip and a centre
 * picture box. Keys and buttons change _index and then call LoadCurrentPhotoAsync. That method
 * cancels any earlier download through the shared _loadCts, updates the labels and swaps in the
 * new image. Save writes whatever image is on screen. Dispose cancels a pending load and frees the
 * image. The drawer constructor keeps the caller's lists by reference and stores its callbacks,
 * then builds the UI and renders the transcript and suggestions.
 */
using EVTAREL.Scheduler.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        private sealed partial class TaskPhotoLightboxDialog : Form
        {
            /// <summary>
            /// Reads _taskLabel for both the window caption and the header title, so that field
            /// must already be set when this runs.
            /// </summary>
            private void InitializeLightboxUi()
            {
                // Paired with ResumeLayout(false) below, so docking is not recalculated after
                // every control is added.
                SuspendLayout();
                Text = "EVTAREL Site Photo Viewer — " + _taskLabel;
                Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                WinFormsDpiHelper.ConfigureDpiContainer(this);
                ClientSize = new System.Drawing.Size(940, 680);
                MinimumSize = new System.Drawing.Size(620, 440);
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                BackColor = EvtarelDesignTokens.GreyCanvas;
                ForeColor = EvtarelDesignTokens.GreyPrimary;
                // KeyPreview makes the form's KeyDown run before the focused child sees the key,
                // so the arrow keys navigate even while a button has focus.
                KeyPreview = true;
                // Each branch checks the bounds before moving. Left at index 0 and Right at the
                // last photo do nothing. With no photos, _photos.Count - 1 is -1, so Right can
                // never fire.
                KeyDown += async (s, e) =>
                {
                    if (e.KeyCode == Keys.Escape)
                    {
                        Close();
                    }
                    else if (e.KeyCode == Keys.Left && _index > 0)
                    {
                        // The index changes before the load because LoadCurrentPhotoAsync reads
                        // _photos[_index] to pick the photo.
                        _index--;
                        await LoadCurrentPhotoAsync();
                    }
                    else if (e.KeyCode == Keys.Right && _index < _photos.Count - 1)
                    {
                        _index++;
                        await LoadCurrentPhotoAsync();
                    }
                };

                // ─── Top Header Strip ───
                var pnlTop = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 62,
                    BackColor = EvtarelDesignTokens.GreySurface
                };

                // Draws a one-pixel divider on the last visible row, Height - 1, along the
                // header's bottom edge.
                pnlTop.Paint += (s, e) =>
                {
                    using (var p = new Pen(EvtarelDesignTokens.GreyBorder, 1))
                    {
                        e.Graphics.DrawLine(p, 0, pnlTop.Height - 1, pnlTop.Width, pnlTop.Height - 1);
                    }
                };

                // UseMnemonic = false makes an ampersand in a task label show literally instead of
                // underlining the next character.
                lblTitle = new Label
                {
                    Text = _taskLabel,
                    Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold),
                    ForeColor = EvtarelDesignTokens.GreyPrimary,
                    BackColor = System.Drawing.Color.Transparent,
                    Location = new System.Drawing.Point(18, 10),
                    Size = new System.Drawing.Size(640, 22),
                    AutoEllipsis = true,
                    UseMnemonic = false
                };

                lblMeta = new Label
                {
                    Text = string.Empty,
                    Font = new System.Drawing.Font("Segoe UI", 8.25F),
                    ForeColor = EvtarelDesignTokens.GreySubtext,
                    BackColor = System.Drawing.Color.Transparent,
                    Location = new System.Drawing.Point(18, 34),
                    Size = new System.Drawing.Size(640, 18),
                    AutoEllipsis = true,
                    UseMnemonic = false
                };

                // The counter has a size but no location here; layoutTop places it to the left of
                // the close button.
                lblCounter = new Label
                {
                    Text = string.Empty,
                    Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold),
                    ForeColor = EvtarelDesignTokens.BluePrimary,
                    BackColor = System.Drawing.Color.Transparent,
                    Size = new System.Drawing.Size(110, 22),
                    TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                    UseMnemonic = false
                };

                btnClose = new PillButton
                {
                    Text = "✕ Close",
                    Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold),
                    Size = new System.Drawing.Size(82, 30),
                    NormalBackColor = EvtarelDesignTokens.GreyElevated,
                    HoverBackColor = EvtarelDesignTokens.GreyBorder,
                    NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                    BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                    BorderWidth = 1.0f
                };
                btnClose.Click += (s, e) => Close();

                pnlTop.Controls.Add(lblTitle);
                pnlTop.Controls.Add(lblMeta);
                pnlTop.Controls.Add(lblCounter);
                pnlTop.Controls.Add(btnClose);

                // Lays the strip out from the right edge. The close button goes first, then the
                // counter, and the title and meta labels get the width that is left. Example at
                // width 940, if Scale returns 18 and 12: close goes to x = 940-18-82 = 840, the
                // counter to 840-12-110 = 718, and maxW = 718-18-12 = 688. The labels then end at
                // 18+688 = 706. Math.Max keeps them at least 140 wide when the dialog is narrow.
                Action layoutTop = () =>
                {
                    int gap = WinFormsDpiHelper.Scale(pnlTop, 18);
                    int gapSm = WinFormsDpiHelper.Scale(pnlTop, 12);
                    btnClose.Location = new System.Drawing.Point(pnlTop.ClientSize.Width - gap - btnClose.Width, (pnlTop.ClientSize.Height - btnClose.Height) / 2);
                    lblCounter.Location = new System.Drawing.Point(btnClose.Left - gapSm - lblCounter.Width, (pnlTop.ClientSize.Height - lblCounter.Height) / 2);
                    int maxW = Math.Max(140, lblCounter.Left - gap - gapSm);
                    lblTitle.Width = maxW;
                    lblMeta.Width = maxW;
                };
                // Runs the layout again on every resize so the right-anchored controls follow the
                // edge.
                pnlTop.SizeChanged += (s, e) => layoutTop();

                // ─── Bottom Navigation & Action Strip ───
                var pnlBot = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 60,
                    BackColor = EvtarelDesignTokens.GreySurface
                };

                // Draws the divider along the bottom strip's top edge, y = 0, which faces the
                // photo.
                pnlBot.Paint += (s, e) =>
                {
                    using (var p = new Pen(EvtarelDesignTokens.GreyBorder, 1))
                    {
                        e.Graphics.DrawLine(p, 0, 0, pnlBot.Width, 0);
                    }
                };

                btnPrev = new PillButton
                {
                    Text = "◀ Prev",
                    Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold),
                    Size = new System.Drawing.Size(86, 32),
                    NormalBackColor = EvtarelDesignTokens.GreyElevated,
                    HoverBackColor = EvtarelDesignTokens.GreyBorder,
                    NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                    BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                    BorderWidth = 1.0f
                };
                // Checks the bounds again even though LoadCurrentPhotoAsync disables the button at
                // the first photo, so a click can never make _index negative.
                btnPrev.Click += async (s, e) =>
                {
                    if (_index > 0)
                    {
                        _index--;
                        await LoadCurrentPhotoAsync();
                    }
                };

                btnNext = new PillButton
                {
                    Text = "Next ▶",
                    Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold),
                    Size = new System.Drawing.Size(86, 32),
                    NormalBackColor = EvtarelDesignTokens.GreyElevated,
                    HoverBackColor = EvtarelDesignTokens.GreyBorder,
                    NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                    BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                    BorderWidth = 1.0f
                };
                // Mirrors Prev: stops at _photos.Count - 1, so _index stays a valid list position.
                btnNext.Click += async (s, e) =>
                {
                    if (_index < _photos.Count - 1)
                    {
                        _index++;
                        await LoadCurrentPhotoAsync();
                    }
                };

                // The caption has only a height here; layoutBot sets its position and width
                // between the nav buttons and Save.
                lblCaption = new Label
                {
                    Text = string.Empty,
                    Font = new System.Drawing.Font("Segoe UI", 8.75F, System.Drawing.FontStyle.Regular),
                    ForeColor = EvtarelDesignTokens.GreyPrimary,
                    BackColor = System.Drawing.Color.Transparent,
                    Height = 32,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    UseMnemonic = false
                };

                btnSave = new PillButton
                {
                    Text = "💾 Save Photo",
                    Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold),
                    Size = new System.Drawing.Size(118, 32),
                    NormalBackColor = EvtarelDesignTokens.BluePrimary,
                    HoverBackColor = EvtarelDesignTokens.BlueHover,
                    NormalForeColor = System.Drawing.Color.White
                };
                btnSave.Click += BtnSave_Click;

                pnlBot.Controls.Add(btnPrev);
                pnlBot.Controls.Add(btnNext);
                pnlBot.Controls.Add(lblCaption);
                pnlBot.Controls.Add(btnSave);

                // Example at height 60 and width 940, if Scale returns its input: midY = (60-32)/2
                // = 14. Prev goes to x = 18 and Next to 18+86+8 = 112, ending at 198. capX =
                // 198+14 = 212, Save goes to 940-18-118 = 804, and the caption width is 804-212-12
                // = 580. The caption never shrinks below 80.
                Action layoutBot = () =>
                {
                    int gap = WinFormsDpiHelper.Scale(pnlBot, 18);
                    int navGap = WinFormsDpiHelper.Scale(pnlBot, 8);
                    int midY = (pnlBot.ClientSize.Height - btnPrev.Height) / 2;
                    btnPrev.Location = new System.Drawing.Point(gap, midY);
                    btnNext.Location = new System.Drawing.Point(btnPrev.Right + navGap, midY);
                    btnSave.Location = new System.Drawing.Point(pnlBot.ClientSize.Width - gap - btnSave.Width, midY);
                    int capX = btnNext.Right + WinFormsDpiHelper.Scale(pnlBot, 14);
                    lblCaption.Location = new System.Drawing.Point(capX, midY);
                    lblCaption.Width = Math.Max(80, btnSave.Left - capX - WinFormsDpiHelper.Scale(pnlBot, 12));
                };
                pnlBot.SizeChanged += (s, e) => layoutBot();

                // ─── Photo View Canvas ───
                var pnlCenter = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = EvtarelDesignTokens.GreyCanvas,
                    Padding = new Padding(18)
                };

                // Zoom scales the image to fit while keeping its aspect ratio, so any photo size
                // fills the canvas without distortion.
                picFull = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = EvtarelDesignTokens.GreySurface
                };

                lblLoading = new Label
                {
                    Text = "Loading full-resolution site photo...",
                    Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold),
                    ForeColor = EvtarelDesignTokens.GreySubtext,
                    BackColor = System.Drawing.Color.Transparent,
                    Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Visible = false
                };

                // Both children fill the canvas. BringToFront puts the loading label above the
                // picture so its status text covers the image area.
                pnlCenter.Controls.Add(picFull);
                pnlCenter.Controls.Add(lblLoading);
                lblLoading.BringToFront();

                // The Fill panel is added first so it is docked last and takes only the space left
                // between the top and bottom strips.
                Controls.Add(pnlCenter);
                Controls.Add(pnlBot);
                Controls.Add(pnlTop);

                // Runs the layouts again once the final size is known, then keeps the form inside
                // the screen's working area.
                Load += (s, e) =>
                {
                    layoutTop();
                    layoutBot();
                    WinFormsDpiHelper.FitFormToWorkingArea(this, true);
                };
                // Scaled gaps change with DPI, so a monitor change needs the same relayout and
                // refit as Load.
                WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
                {
                    layoutTop();
                    layoutBot();
                    WinFormsDpiHelper.FitFormToWorkingArea(this, true);
                });

                ResumeLayout(false);
                PerformLayout();
                // Lays the strips out right away so the controls have valid positions even before
                // Load fires.
                layoutTop();
                layoutBot();
            }

            /// <summary>
            /// Callers must set _index first. The method reads the photo at that index, shows its
            /// metadata at once, and only then awaits the image download.
            /// </summary>
            private async Task LoadCurrentPhotoAsync()
            {
                // Returns early with no photos, so _photos[_index] is never read on an empty list.
                if (_photos.Count == 0 || IsDisposed) return;

                // Cancel any active load
                try
                {
                    // Cancelling the previous download stops a slower, older request from
                    // finishing later and replacing the photo the user has moved to. Any exception
                    // from cancel or dispose is ignored.
                    if (_loadCts != null)
                    {
                        _loadCts.Cancel();
                        _loadCts.Dispose();
                    }
                }
                catch { }
                // Keeping the token in a local means the checks after the await test this load's
                // own token, even after a later call has replaced _loadCts.
                _loadCts = new System.Threading.CancellationTokenSource();
                var ct = _loadCts.Token;

                var p = _photos[_index];
                // Disables the nav buttons at the ends of the list.
                btnPrev.Enabled = _index > 0;
                btnNext.Enabled = _index < _photos.Count - 1;
                // The counter is 1-based. Index 2 of 7 photos shows "3 / 7", and the invariant
                // culture keeps the digits the same in every locale.
                lblCounter.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} / {1}", _index + 1, _photos.Count);

                // Builds the meta line from parts. A "site_evidence" source with both a sender and
                // a capture time reads "AI Site Evidence  •  sender  •  time". Blank parts are
                // left out along with their separator.
                string tag = string.Equals(p.Source, "site_evidence", StringComparison.OrdinalIgnoreCase)
                    ? "AI Site Evidence"
                    : "Discussion Photo";
                if (!string.IsNullOrWhiteSpace(p.Sender))
                {
                    tag = tag + "  •  " + p.Sender;
                }
                if (!string.IsNullOrWhiteSpace(p.CapturedAt))
                {
                    tag = tag + "  •  " + p.CapturedAt;
                }
                lblMeta.Text = tag;
                lblCaption.Text = string.IsNullOrWhiteSpace(p.Caption) ? "Site Inspection Photo" : p.Caption;
                lblLoading.Text = "Loading full-resolution site photo...";
                lblLoading.Visible = true;
                // Save stays off until this photo's image arrives. Otherwise the previous image,
                // still shown, could be saved under the new index.
                btnSave.Enabled = false;

                try
                {
                    var img = await AiCopilotApiClient.DownloadPhotoImageAsync(p, true, ct);
                    // After the await the user may have moved on or closed the form. The fresh
                    // image is then disposed instead of shown, so its GDI handle is not leaked.
                    if (ct.IsCancellationRequested || IsDisposed)
                    {
                        if (img != null) img.Dispose();
                        return;
                    }

                    if (img != null)
                    {
                        // The new image goes in before the old one is disposed, so the picture box
                        // never holds a disposed image when it repaints.
                        var oldImg = picFull.Image;
                        picFull.Image = img;
                        if (oldImg != null)
                        {
                            try { oldImg.Dispose(); } catch { }
                        }
                        lblLoading.Visible = false;
                        btnSave.Enabled = true;
                    }
                    else
                    {
                        // A null result is reported as text. Save stays disabled and the loading
                        // label stays visible.
                        lblLoading.Text = "Could not load photo (check connection or photo link).";
                        lblLoading.Visible = true;
                    }
                }
                catch (OperationCanceledException) { /* cancelled by navigation */ }
                catch (Exception ex)
                {
                    // Label text is only set while the form still exists.
                    if (!IsDisposed)
                    {
                        lblLoading.Text = "Error loading photo: " + ex.Message;
                        lblLoading.Visible = true;
                    }
                }
            }

            /// <summary>
            /// Saves the image currently in the picture box. The suggested name uses the 1-based
            /// position, so index 2 suggests SitePhoto_3.jpg.
            /// </summary>
            private void BtnSave_Click(object sender, EventArgs e)
            {
                if (picFull.Image == null) return;
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = "Save Site Photo";
                    dialog.Filter = "JPEG Image (*.jpg)|*.jpg|PNG Image (*.png)|*.png";
                    dialog.FileName = string.Format(System.Globalization.CultureInfo.InvariantCulture, "SitePhoto_{0}.jpg", _index + 1);
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        try
                        {
                            // The format follows the file name's extension, not the filter picked.
                            // Only a .png ending, in any case, gives PNG; every other name is
                            // written as JPEG.
                            var format = dialog.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                                ? System.Drawing.Imaging.ImageFormat.Png
                                : System.Drawing.Imaging.ImageFormat.Jpeg;
                            picFull.Image.Save(dialog.FileName, format);
                            EvtarelCornerToast.ShowSuccess("Site Photo Saved", "Saved " + Path.GetFileName(dialog.FileName) + ".", this, 3400);
                        }
                        catch (Exception ex)
                        {
                            // Save errors, such as a locked or read-only path, are shown in a
                            // dialog instead of leaving the click handler.
                            EvtarelLuxuryDialog.Show(this, "Save failed: " + ex.Message, "EVTAREL Site Photos", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }

            /// <summary>
            /// Releases the download and the image when the form is disposed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try
                    {
                        // Cancelling makes a pending LoadCurrentPhotoAsync see the cancelled token
                        // after its await and dispose its image instead of showing it. Setting the
                        // field to null stops a second dispose from touching it again.
                        if (_loadCts != null)
                        {
                            _loadCts.Cancel();
                            _loadCts.Dispose();
                            _loadCts = null;
                        }
                    }
                    catch { }

                    try
                    {
                        // Disposes the image and then clears it, so the picture box no longer
                        // refers to a disposed image.
                        if (picFull != null && picFull.Image != null)
                        {
                            picFull.Image.Dispose();
                            picFull.Image = null;
                        }
                    }
                    catch { }
                }
                base.Dispose(disposing);
            }
        }
        private sealed partial class AiCopilotDrawerDialog : Form
        {
            /// <summary>
            /// Holds the caller's list instance, not a copy, when one is passed. Changes made by
            /// either side are seen by the other.
            /// </summary>
            private readonly List<AiChatHistoryItemDto> _messages;
            /// <summary>
            /// Shared with the caller in the same way as _messages, unless null was passed and a
            /// new empty list was made.
            /// </summary>
            private readonly List<string> _suggestions;
            /// <summary>
            /// Never null after construction: a null argument is replaced with a function that
            /// returns 0.
            /// </summary>
            private readonly Func<int> _getPendingCount;
            /// <summary>
            /// Stored as given with no null replacement, unlike _getPendingCount.
            /// </summary>
            private readonly Func<string, Task<AiChatbotExecuteResponseDto>> _sendPrompt;
            private readonly Func<Task> _loadHistory;
            private readonly Func<bool, Task> _undoRedo;
            private readonly Action<IWin32Window> _previewApply;
            private readonly Action _signIn;

            private RichTextBox rtbDrawerTranscript;
            private Panel pnlDrawerAuthBanner;
            private Label lblDrawerAuthText;
            private PillButton btnDrawerSignIn;
            private FlowLayoutPanel flpDrawerQuickPills;
            private Panel pnlDrawerComposer;
            private FlowLayoutPanel flpDrawerSuggestions;
            private TextBox txtDrawerPrompt;
            private PillButton btnDrawerSend;
            private PillButton btnDrawerPreviewApply;
            private PillButton btnDrawerUndo;
            private PillButton btnDrawerRedo;
            private PillButton btnDrawerHistory;
            private Label lblDrawerStatus;

            private bool _busy;
            private bool _isLayoutingDrawerComposer;

            /// <summary>
            /// Replaces null lists with new empty ones and a null count callback with one that
            /// returns zero. The other callbacks are kept exactly as passed.
            /// </summary>
            public AiCopilotDrawerDialog(
                List<AiChatHistoryItemDto> sharedMessages,
                List<string> sharedSuggestions,
                Func<int> getPendingCount,
                Func<string, Task<AiChatbotExecuteResponseDto>> sendPrompt,
                Func<Task> loadHistory,
                Func<bool, Task> undoRedo,
                Action<IWin32Window> previewApply,
                Action signIn)
            {
                _messages = sharedMessages ?? new List<AiChatHistoryItemDto>();
                _suggestions = sharedSuggestions ?? new List<string>();
                _getPendingCount = getPendingCount ?? (() => 0);
                _sendPrompt = sendPrompt;
                _loadHistory = loadHistory;
                _undoRedo = undoRedo;
                _previewApply = previewApply;
                _signIn = signIn;

                // The pending count is read once here and passed into InitializeDrawerUi.
                // RenderDrawerTranscript and RefreshDrawerSuggestions then run after the UI is
                // built.
                InitializeDrawerUi(_getPendingCount());
                RenderDrawerTranscript();
                RefreshDrawerSuggestions();
            }
        }
    }
}
