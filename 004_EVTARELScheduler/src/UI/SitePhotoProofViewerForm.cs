/*
 * Shows the site photos submitted for one task, one at a time, with task details in a header, the
 * photo in the middle and navigation, caption and save controls in a footer. The constructor
 * stores the task details and clamps the starting index before building the controls, because the
 * header labels are built from those fields. Buttons and arrow keys move _currentIndex, and
 * DisplayCurrentPhotoAsync then updates the counter, caption and button states. It also fetches
 * the image and swaps it into picMain. The form owns that image: each swap disposes the previous
 * one, and Dispose releases the last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public class SitePhotoProofViewerForm : Form
    {
        private List<FieldProgressPhotoDto> _photos;
        private int _currentIndex;
        private string _taskName;
        private string _taskWbs;
        private double _fieldPercent;
        private string _submitter;
        private string _statusDate;

        private PictureBox picMain;
        private Label lblHeaderTitle;
        private Label lblHeaderMeta;
        private Label lblPhotoCounter;
        private Label lblCaption;
        private PillButton btnPrev;
        private PillButton btnNext;
        private PillButton btnSavePhoto;
        private PillButton btnClose;
        private ProgressBar prgLoading;

        public SitePhotoProofViewerForm(List<FieldProgressPhotoDto> photos, int initialIndex = 0,
            string taskName = "", string taskWbs = "", double fieldPercent = 0, string submitter = "", string statusDate = "")
        {
            _photos = photos ?? new List<FieldProgressPhotoDto>();
            // Keeps the start index within the list: with 5 photos, initialIndex 9 gives Min(9, 4)
            // = 4; with no photos Min gives -1 and Max raises it to 0, so every later use checks
            // Count first.
            _currentIndex = Math.Max(0, Math.Min(initialIndex, _photos.Count - 1));
            _taskName = taskName;
            _taskWbs = taskWbs;
            _fieldPercent = fieldPercent;
            _submitter = submitter;
            _statusDate = statusDate;

            // Must run after the fields above are set, since the header title, meta and counter
            // text are read from them here.
            InitializeComponent();
            // Lets the form see Escape and arrow keys before the focused button consumes them.
            KeyPreview = true;
            this.KeyDown += Form_KeyDown;

            // Subscribed after the layout Load handler added in InitializeComponent, so layout and
            // fitting run before the first photo is shown.
            this.Load += async (s, e) => await DisplayCurrentPhotoAsync();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.Text = "EVTAREL Cloud — Site Photo Proof Inspection Studio";
            this.Font = new Font("Segoe UI", 9.0f, FontStyle.Regular);
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            this.ClientSize = new Size(1000, 720);
            this.MinimumSize = new Size(640, 460);
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.ForeColor = Color.FromArgb(15, 23, 42);

            // ---- Header Panel ----
            var pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 68,
                BackColor = Color.White
            };
            pnlHeader.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(Color.FromArgb(226, 232, 240), 1.0f))
                {
                    e.Graphics.DrawLine(borderPen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
                }
            };

            lblHeaderTitle = new Label
            {
                Text = string.IsNullOrWhiteSpace(_taskWbs) ? _taskName : $"[{_taskWbs}] {_taskName}",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(20, 12),
                Size = new Size(700, 24),
                AutoEllipsis = true,
                BackColor = Color.Transparent
            };

            string metaText = $"Field Progress: {_fieldPercent:F1}%";
            if (!string.IsNullOrWhiteSpace(_submitter))
                metaText += $"  •  Submitted by {_submitter}";
            if (!string.IsNullOrWhiteSpace(_statusDate))
                metaText += $"  •  Cutoff: {_statusDate}";

            lblHeaderMeta = new Label
            {
                Text = metaText,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(20, 38),
                Size = new Size(700, 20),
                AutoEllipsis = true,
                BackColor = Color.Transparent
            };

            lblPhotoCounter = new Label
            {
                Text = _photos.Count > 0 ? $"Photo {_currentIndex + 1} of {_photos.Count}" : "No Photos",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(2, 132, 199),
                Location = new Point(740, 22),
                Size = new Size(130, 24),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent
            };

            btnClose = new PillButton
            {
                Text = "✕ Close",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Size = new Size(84, 30),
                Location = new Point(890, 19),
                NormalBackColor = Color.FromArgb(241, 245, 249),
                HoverBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(51, 65, 85),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1.0f
            };
            btnClose.Click += (s, e) => this.Close();

            pnlHeader.Controls.Add(lblHeaderTitle);
            pnlHeader.Controls.Add(lblHeaderMeta);
            pnlHeader.Controls.Add(lblPhotoCounter);
            pnlHeader.Controls.Add(btnClose);

            Action layoutHeader = () =>
            {
                int pad = WinFormsDpiHelper.Scale(pnlHeader, 20);
                int gap = WinFormsDpiHelper.Scale(pnlHeader, 16);
                int headerWidth = pnlHeader.ClientSize.Width;

                btnClose.Location = new Point(
                    headerWidth - pad - btnClose.Width,
                    (pnlHeader.ClientSize.Height - btnClose.Height) / 2);

                lblPhotoCounter.Location = new Point(
                    btnClose.Left - gap - lblPhotoCounter.Width,
                    (pnlHeader.ClientSize.Height - lblPhotoCounter.Height) / 2);

                int headerTextWidth = Math.Max(120, lblPhotoCounter.Left - pad - gap);
                lblHeaderTitle.Width = headerTextWidth;
                lblHeaderMeta.Width = headerTextWidth;
            };

            pnlHeader.SizeChanged += (s, e) => layoutHeader();

            // ---- Navigation Footer ----
            var pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = Color.White
            };
            pnlBottom.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(Color.FromArgb(226, 232, 240), 1.0f))
                {
                    e.Graphics.DrawLine(borderPen, 0, 0, pnlBottom.Width, 0);
                }
            };

            btnPrev = new PillButton
            {
                Text = "◀ Previous",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Size = new Size(110, 34),
                Location = new Point(20, 15),
                NormalBackColor = Color.FromArgb(241, 245, 249),
                HoverBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(51, 65, 85),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1.0f
            };
            btnPrev.Click += async (s, e) => await NavigatePhotoAsync(-1);

            btnNext = new PillButton
            {
                Text = "Next ▶",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Size = new Size(100, 34),
                Location = new Point(138, 15),
                NormalBackColor = Color.FromArgb(241, 245, 249),
                HoverBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(51, 65, 85),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1.0f
            };
            btnNext.Click += async (s, e) => await NavigatePhotoAsync(1);

            lblCaption = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.0f, FontStyle.Italic),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(255, 15),
                Size = new Size(570, 34),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                BackColor = Color.Transparent
            };

            btnSavePhoto = new PillButton
            {
                Text = "💾 Save Photo",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Size = new Size(125, 34),
                Location = new Point(850, 15),
                NormalBackColor = Color.FromArgb(2, 132, 199),
                HoverBackColor = Color.FromArgb(3, 105, 161),
                NormalForeColor = Color.White,
                BorderColor = Color.FromArgb(56, 189, 248),
                BorderWidth = 1.0f
            };
            btnSavePhoto.Click += BtnSavePhoto_Click;

            pnlBottom.Controls.Add(btnPrev);
            pnlBottom.Controls.Add(btnNext);
            pnlBottom.Controls.Add(lblCaption);
            pnlBottom.Controls.Add(btnSavePhoto);

            Action layoutBottom = () =>
            {
                int pad = WinFormsDpiHelper.Scale(pnlBottom, 20);
                int tight = WinFormsDpiHelper.Scale(pnlBottom, 8);
                int gap = WinFormsDpiHelper.Scale(pnlBottom, 16);
                int bottomHeight = pnlBottom.ClientSize.Height;
                int bottomWidth = pnlBottom.ClientSize.Width;

                btnPrev.Location = new Point(
                    pad,
                    (bottomHeight - btnPrev.Height) / 2);
                btnNext.Location = new Point(
                    btnPrev.Right + tight,
                    (bottomHeight - btnNext.Height) / 2);
                btnSavePhoto.Location = new Point(
                    bottomWidth - pad - btnSavePhoto.Width,
                    (bottomHeight - btnSavePhoto.Height) / 2);

                int captionLeft = btnNext.Right + gap;
                int captionRight = btnSavePhoto.Left - gap;
                lblCaption.Location = new Point(captionLeft, (bottomHeight - lblCaption.Height) / 2);
                lblCaption.Width = Math.Max(40, captionRight - captionLeft);
            };

            pnlBottom.SizeChanged += (s, e) => layoutBottom();

            // ---- Site Photo View Panel ----
            var pnlCenter = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(16)
            };

            picMain = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(248, 250, 252)
            };

            prgLoading = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Size = new Size(200, 12),
                Visible = false,
                Location = new Point(400, 300)
            };
            pnlCenter.Resize += (s, e) =>
            {
                prgLoading.Location = new Point(
                    (pnlCenter.Width - prgLoading.Width) / 2,
                    (pnlCenter.Height - prgLoading.Height) / 2);
            };

            pnlCenter.Controls.Add(prgLoading);
            pnlCenter.Controls.Add(picMain);

            this.Controls.Add(pnlCenter);
            this.Controls.Add(pnlBottom);
            this.Controls.Add(pnlHeader);

            Load += (s, e) =>
            {
                layoutHeader();
                layoutBottom();
                WinFormsDpiHelper.FitFormToWorkingArea(this, centerOnScreen: true);
            };
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                layoutHeader();
                layoutBottom();
                WinFormsDpiHelper.FitFormToWorkingArea(this, centerOnScreen: true);
            });

            this.ResumeLayout(false);
            this.PerformLayout();
            layoutHeader();
            layoutBottom();
        }

        /// <summary>
        /// Steps are ignored at either end: at index 0 a direction of -1 gives -1 and nothing
        /// changes.
        /// </summary>
        private async Task NavigatePhotoAsync(int direction)
        {
            if (_photos.Count == 0) return;
            int newIndex = _currentIndex + direction;
            if (newIndex >= 0 && newIndex < _photos.Count)
            {
                _currentIndex = newIndex;
                await DisplayCurrentPhotoAsync();
            }
        }

        private async Task DisplayCurrentPhotoAsync()
        {
            if (_photos.Count == 0)
            {
                lblPhotoCounter.Text = "No Photos";
                lblCaption.Text = "No site photo evidence submitted for this task.";
                btnPrev.Enabled = false;
                btnNext.Enabled = false;
                btnSavePhoto.Enabled = false;
                return;
            }

            btnPrev.Enabled = _currentIndex > 0;
            // Disabling at the ends mirrors the bounds check in NavigatePhotoAsync.
            btnNext.Enabled = _currentIndex < _photos.Count - 1;
            btnSavePhoto.Enabled = true;

            lblPhotoCounter.Text = $"Photo {_currentIndex + 1} of {_photos.Count}";

            var photo = _photos[_currentIndex];
            string captionPrefix = !string.IsNullOrWhiteSpace(photo.Caption) ? "📸 " + photo.Caption : "📸 Site Inspection Photo Evidence";
            if (!string.IsNullOrWhiteSpace(photo.CapturedAt))
            {
                captionPrefix += $"  •  Captured {photo.CapturedAt}";
            }
            if (!string.IsNullOrWhiteSpace(photo.Sender))
            {
                captionPrefix += $" by {photo.Sender}";
            }

            lblCaption.Text = captionPrefix;
            prgLoading.Visible = true;
            int requestedIndex = _currentIndex;

            try
            {
                Image img = await CloudSyncApiClient.FetchPhotoAsync(photo);
                // The form can close while the fetch is awaited; the fetched image is then
                // released instead of being assigned to a disposed control.
                if (this.IsDisposed) 
                {
                    img?.Dispose();
                    return;
                }

                // A newer navigation has moved on; this image belongs to an earlier index.
                if (requestedIndex != _currentIndex)
                {
                    if (img != picMain.Image) img?.Dispose();
                    return;
                }

                // The old image is disposed only after picMain stops showing it, and not when the
                // fetch returned the same object.
                Image oldImg = picMain.Image;
                picMain.Image = img;
                if (oldImg != null && oldImg != img)
                {
                    oldImg.Dispose();
                }
            }
            catch (Exception)
            {
                // Failed to load photo image
                if (!this.IsDisposed && requestedIndex == _currentIndex)
                {
                    Image oldImg = picMain.Image;
                    picMain.Image = null;
                    oldImg?.Dispose();
                    lblCaption.Text = captionPrefix + "  •  Photo could not be loaded";
                }
            }
            finally
            {
                // Runs even when the fetch throws, so the marquee never stays visible on failure.
                if (!this.IsDisposed && requestedIndex == _currentIndex)
                {
                    prgLoading.Visible = false;
                }
            }
        }

        private void BtnSavePhoto_Click(object sender, EventArgs e)
        {
            // Nothing to save if no fetch has succeeded yet.
            if (picMain.Image == null) return;

            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Save Site Photo Proof";
                sfd.Filter = "JPEG Image (*.jpg)|*.jpg|PNG Image (*.png)|*.png|All Files (*.*)|*.*";
                
                // Splitting on invalid file-name characters and rejoining with underscores turns
                // "Roof/Deck" into "Roof_Deck".
                string safeTaskName = string.Join("_", _taskName.Split(Path.GetInvalidFileNameChars()));
                sfd.FileName = $"SitePhoto_{safeTaskName}_{_currentIndex + 1}.jpg";

                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // Only a .png extension gives PNG; any other name, including one chosen
                        // under All Files, is written as JPEG.
                        var format = string.Equals(Path.GetExtension(sfd.FileName), ".png", StringComparison.OrdinalIgnoreCase)
                            ? System.Drawing.Imaging.ImageFormat.Png
                            : System.Drawing.Imaging.ImageFormat.Jpeg;
                        picMain.Image.Save(sfd.FileName, format);
                        EvtarelCornerToast.ShowSuccess(
                            "Photo Saved",
                            "Photo saved successfully.",
                            this,
                            3400);
                    }
                    catch (Exception ex)
                    {
                        EvtarelLuxuryDialog.Show("Failed to save photo: " + ex.Message, "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                this.Close();
            }
            else if (e.KeyCode == Keys.Left)
            {
                // The task is discarded because a key handler cannot await; errors during the
                // fetch are caught inside DisplayCurrentPhotoAsync.
                _ = NavigatePhotoAsync(-1);
            }
            else if (e.KeyCode == Keys.Right)
            {
                _ = NavigatePhotoAsync(1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (picMain != null && picMain.Image != null)
                {
                    var img = picMain.Image;
                    // The PictureBox is cleared before the image is disposed, so it never holds a
                    // disposed image.
                    picMain.Image = null;
                    img.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
