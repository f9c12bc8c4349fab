/*
 * Shows a modal form that publishes the open schedule file to a cloud project folder. On load it
 * fetches the folder list, adds a fixed Individual entry, preselects the folder resolved for the
 * active file and enables Publish. Each folder change turns a once-extracted project snapshot into
 * a task snapshot and diffs it against the previous snapshot for that folder, keeping both in
 * fields. Publish stamps metadata, saves the file and uploads it with progress reports. It then,
 * as best effort, records the mapping, broadcasts, stores the snapshot and posts a discussion
 * summary before closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// Holds the active project, the controls read at publish time, and the cloud list, snapshot
    /// and diff that the load, folder-change and publish handlers share.
    /// </summary>
    public class PublishCloudDialog : Form
    {
        /// <summary>
        /// Falls back to the add-in's active project and may still be null, which each handler
        /// checks before using it.
        /// </summary>
        private Microsoft.Office.Interop.MSProject.Project _project;
        private ComboBox cboProjectFolder;
        private RadioButton radRoutine;
        private RadioButton radBaseline;
        private TextBox txtNotes;
        private CheckBox chkTelegramBroadcast;
        private CheckBox chkPostDiscussionSummary;
        private Label lblActiveFile;
        private Label lblStatusDate;
        private Panel pnlDiffCard;
        private Label lblDiffHeadline;
        private Label lblDiffDetails;
        private ModernProgressCard pnlProgressCard;
        private PillButton btnPublish;
        private PillButton btnCancel;

        // Async structures
        private List<CloudProjectDto> _cloudProjects = new List<CloudProjectDto>();
        /// <summary>
        /// Extracted at most once per dialog by EnsureProjectSnapshotExtracted, so edits made in
        /// the schedule while the dialog stays open reach neither the diff nor the KPI payload.
        /// </summary>
        private EVTAREL.Scheduler.Models.ProjectSnapshot _cachedProjectSnapshot;
        /// <summary>
        /// Rebuilt on every folder change; after a successful publish it receives the server's
        /// folder and revision code and is saved through the diff service.
        /// </summary>
        private PublishedScheduleSnapshot _currentPublishedSnapshot;
        /// <summary>
        /// Latest diff result, reused by the publish step for the broadcast's updated-task count
        /// and the discussion text.
        /// </summary>
        private ScheduleRevisionDiffSummary _currentDiffSummary;

        public PublishCloudDialog(Microsoft.Office.Interop.MSProject.Project project)
        {
            _project = project ?? Globals.ThisAddIn?.Application?.ActiveProject;
            // InitializeComponent registers its own Load handler before the data-loading one is
            // added below, so buttons are laid out and the form is fitted before the cloud fetch
            // starts.
            InitializeComponent();
            
            // Set data binding on Load
            this.Load += async (s, e) => await InitializeDataAsync();
        }

        /// <summary>
        /// Builds the header, three white cards, the progress card and the bottom bar in code with
        /// fixed pixel positions; only the two bottom buttons are moved later, on resize, load and
        /// DPI change. The status date label is read once here as dd-MMM-yyyy, and a missing,
        /// MinValue or unreadable date leaves it at Not set. Publish starts disabled until the data
        /// load enables it.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Main form layout (DPI aware)
            this.Text = "EVTAREL Cloud Publishing — Two-Way Sync";
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            this.ClientSize = new Size(580, 760);
            this.MinimumSize = new Size(460, 440);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.BackColor = Color.FromArgb(248, 250, 252);

            var mainContentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(248, 250, 252)
            };

            // Premium Header Gradient
            var pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 92,
                BackColor = Color.FromArgb(15, 23, 42) // #0f172a
            };
            pnlHeader.Paint += (s, e) =>
            {
                using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(pnlHeader.ClientRectangle,
                    Color.FromArgb(15, 23, 42), Color.FromArgb(30, 41, 59), System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(brush, pnlHeader.ClientRectangle);
                }
                using (var pen = new Pen(Color.FromArgb(51, 65, 85), 1))
                {
                    e.Graphics.DrawLine(pen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
                }
            };

            var lblKicker = new Label
            {
                Text = "TWO-WAY CLOUD SYNC",
                Location = new Point(24, 11),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(52, 211, 153), // Emerald 400
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            var lblTitle = new Label
            {
                Text = "Publish Schedule to Cloud",
                Location = new Point(22, 28),
                AutoSize = true,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            var lblSubtitle = new Label
            {
                Text = "Sync master .mpp schedule with Planning Web Dashboard and Android mobile app",
                Location = new Point(24, 62),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184), // Slate 400
                BackColor = Color.Transparent,
                UseMnemonic = false
            };

            pnlHeader.Controls.Add(lblKicker);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblSubtitle);

            // Card 1 (Project Info & Selection)
            var pnlCard1 = new Panel
            {
                Location = new Point(24, 10),
                Size = new Size(532, 196),
                BackColor = Color.White
            };
            pnlCard1.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, pnlCard1.Width - 1, pnlCard1.Height - 1);
                }
            };

            var lblCard1Title = new Label
            {
                Text = "PROJECT INFORMATION",
                Location = new Point(16, 14),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139), // Slate 500
                UseMnemonic = false
            };

            var lblFileLabel = new Label
            {
                Text = "Active MPP File:",
                Location = new Point(16, 42),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                UseMnemonic = false
            };

            lblActiveFile = new Label
            {
                Text = _project?.FullName ?? _project?.Name ?? "No project open",
                Location = new Point(16, 68),
                Size = new Size(500, 20),
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(15, 23, 42),
                UseMnemonic = false
            };

            var lblStatusTitle = new Label
            {
                Text = "Status Date:",
                Location = new Point(16, 98),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                UseMnemonic = false
            };

            string statusDateStr = "Not set";
            try
            {
                if (_project != null && _project.StatusDate != null && _project.StatusDate != System.DateTime.MinValue)
                {
                    statusDateStr = ((System.DateTime)_project.StatusDate).ToString("dd-MMM-yyyy");
                }
            }
            catch { }

            lblStatusDate = new Label
            {
                Text = statusDateStr,
                Location = new Point(100, 98),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(37, 99, 235), // Blue 600
                UseMnemonic = false
            };

            var lblTargetTitle = new Label
            {
                Text = "Target Cloud Project Folder:",
                Location = new Point(16, 128),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                UseMnemonic = false
            };

            cboProjectFolder = new ComboBox
            {
                Location = new Point(16, 154),
                Size = new Size(500, 26),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular)
            };
            cboProjectFolder.SelectedIndexChanged += (s, e) => RefreshRevisionDiffCard();

            pnlCard1.Controls.Add(lblCard1Title);
            pnlCard1.Controls.Add(lblFileLabel);
            pnlCard1.Controls.Add(lblActiveFile);
            pnlCard1.Controls.Add(lblStatusTitle);
            pnlCard1.Controls.Add(lblStatusDate);
            pnlCard1.Controls.Add(lblTargetTitle);
            pnlCard1.Controls.Add(cboProjectFolder);

            mainContentPanel.Controls.Add(pnlCard1);

            // Add revision-diff preview card under project information.
            pnlDiffCard = new Panel
            {
                Location = new Point(24, 216),
                Size = new Size(532, 112),
                BackColor = Color.White
            };
            pnlDiffCard.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, pnlDiffCard.Width - 1, pnlDiffCard.Height - 1);
                }
            };

            var lblDiffTitle = new Label
            {
                Text = "SCHEDULE REVISION DIFF",
                Location = new Point(16, 12),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(2, 132, 199), // Sky 700
                UseMnemonic = false
            };

            lblDiffHeadline = new Label
            {
                Text = "Analyzing active schedule vs. last published baseline...",
                Location = new Point(16, 33),
                Size = new Size(500, 20),
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                UseMnemonic = false
            };

            lblDiffDetails = new Label
            {
                Text = "Select a target cloud folder to compare task additions, %Complete deltas, and milestone slips.",
                Location = new Point(16, 56),
                Size = new Size(500, 44),
                Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                UseMnemonic = false
            };

            pnlDiffCard.Controls.Add(lblDiffTitle);
            pnlDiffCard.Controls.Add(lblDiffHeadline);
            pnlDiffCard.Controls.Add(lblDiffDetails);
            mainContentPanel.Controls.Add(pnlDiffCard);

            // Card 2 (Revision & Cutoff options)
            var pnlCard2 = new Panel
            {
                Location = new Point(24, 338),
                Size = new Size(532, 262),
                BackColor = Color.White
            };
            pnlCard2.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, pnlCard2.Width - 1, pnlCard2.Height - 1);
                }
            };

            var lblCard2Title = new Label
            {
                Text = "REVISION & CUTOFF DETAILS",
                Location = new Point(16, 14),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139), // Slate 500
                UseMnemonic = false
            };

            var lblRevisionTitle = new Label
            {
                Text = "Revision Type:",
                Location = new Point(16, 40),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                UseMnemonic = false
            };

            radRoutine = new RadioButton
            {
                Text = "Routine Cutoff Update (Weekly / Monthly Progress)",
                Location = new Point(16, 64),
                AutoSize = true,
                Checked = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular)
            };

            radBaseline = new RadioButton
            {
                Text = "New Baseline / Major Milestone Revision",
                Location = new Point(16, 90),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular)
            };

            var lblNotesTitle = new Label
            {
                Text = "Publishing Notes:",
                Location = new Point(16, 122),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                UseMnemonic = false
            };

            txtNotes = new TextBox
            {
                Location = new Point(16, 148),
                Size = new Size(500, 44),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                Text = "Weekly progress update synced from Microsoft Project."
            };

            chkTelegramBroadcast = new CheckBox
            {
                Text = "Broadcast schedule transmittal to Telegram channels (@scheduleTransmittalBot)",
                Location = new Point(16, 202),
                AutoSize = true,
                Checked = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(15, 23, 42)
            };

            chkPostDiscussionSummary = new CheckBox
            {
                Text = "Post revision diff summary to General Project Discussion (EVTAREL Discuss)",
                Location = new Point(16, 228),
                AutoSize = true,
                Checked = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(15, 23, 42)
            };

            pnlCard2.Controls.Add(lblCard2Title);
            pnlCard2.Controls.Add(lblRevisionTitle);
            pnlCard2.Controls.Add(radRoutine);
            pnlCard2.Controls.Add(radBaseline);
            pnlCard2.Controls.Add(lblNotesTitle);
            pnlCard2.Controls.Add(txtNotes);
            pnlCard2.Controls.Add(chkTelegramBroadcast);
            pnlCard2.Controls.Add(chkPostDiscussionSummary);

            mainContentPanel.Controls.Add(pnlCard2);

            // Animated Modern Progress Card
            pnlProgressCard = new ModernProgressCard
            {
                Location = new Point(24, 610),
                Size = new Size(532, 94)
            };
            mainContentPanel.Controls.Add(pnlProgressCard);

            // Form Actions (Bottom bar)
            var pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 62,
                BackColor = Color.FromArgb(241, 245, 249) // Slate 100
            };
            pnlBottom.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    e.Graphics.DrawLine(pen, 0, 0, pnlBottom.Width, 0);
                }
            };

            btnCancel = new PillButton
            {
                Text = "Cancel",
                Size = new Size(95, 34),
                Location = new Point(340, 14),
                NormalBackColor = Color.White,
                HoverBackColor = Color.FromArgb(241, 245, 249),
                NormalForeColor = Color.FromArgb(71, 85, 105),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f
            };
            btnCancel.Click += (s, e) => Close();

            btnPublish = new PillButton
            {
                Text = "Publish to Cloud",
                Size = new Size(130, 34),
                Location = new Point(445, 14),
                NormalBackColor = Color.FromArgb(5, 150, 105), // Emerald 600
                HoverBackColor = Color.FromArgb(4, 120, 87),
                PressedBackColor = Color.FromArgb(6, 95, 70),
                NormalForeColor = Color.White,
                Enabled = false
            };
            btnPublish.Click += async (s, e) => await OnPublishClickedAsync();

            pnlBottom.Controls.Add(btnCancel);
            pnlBottom.Controls.Add(btnPublish);

            // Resize the bottom buttons on layout / DPI changes.
            System.Action layoutBottomButtons = () =>
            {
                int rightMargin = WinFormsDpiHelper.Scale(pnlBottom, 24);
                int gap = WinFormsDpiHelper.Scale(pnlBottom, 10);
                int topMargin = Math.Max(4, (pnlBottom.ClientSize.Height - btnPublish.Height) / 2);
                btnPublish.Location = new Point(pnlBottom.ClientSize.Width - rightMargin - btnPublish.Width, topMargin);
                btnCancel.Location = new Point(btnPublish.Left - gap - btnCancel.Width, topMargin);
            };
            pnlBottom.SizeChanged += (s, e) => layoutBottomButtons();

            this.Controls.Add(mainContentPanel);
            this.Controls.Add(pnlBottom);
            this.Controls.Add(pnlHeader);

            Load += (s, e) =>
            {
                layoutBottomButtons();
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            };
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                layoutBottomButtons();
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            });

            this.ResumeLayout(false);
            this.PerformLayout();
            layoutBottomButtons();
        }

        /// <summary>
        /// Runs from Load; each await resumes on the UI thread, so combo box and card updates need
        /// no marshalling. Any exception from the fetch or the folder resolve lands in the catch,
        /// which leaves Publish disabled.
        /// </summary>
        private async Task InitializeDataAsync()
        {
            try
            {
                pnlProgressCard.SetConnecting("Connecting to Cloud Server...", "Fetching available project directories from cloud API...");
                
                // The DTOs themselves are added as items, so the combo shows their ToString text
                // and SelectedItem casts back to CloudProjectDto later.
                _cloudProjects = await CloudSyncApiClient.GetProjectsAsync();
                
                cboProjectFolder.Items.Clear();
                foreach (var p in _cloudProjects)
                {
                    cboProjectFolder.Items.Add(p);
                }

                // Separate "Individual" schedule option
                var individualProj = new CloudProjectDto
                {
                    FolderName = "Individual",
                    ProjectName = "Individual (Non-Project Scope)",
                    ProjectCode = "INDIVIDUAL"
                };
                // Appended after the server folders on every load and used as the fallback
                // selection below.
                cboProjectFolder.Items.Add(individualProj);

                // Resolve match for active project
                string activeProjName = string.IsNullOrWhiteSpace(_project?.FullName) ? (_project?.Name ?? "") : _project.FullName;
                // The lookup name is the full path when it is set, otherwise the project name or
                // an empty string; the returned folder name alone decides the preselection.
                string resolvedFolder = await CloudSyncApiClient.ResolveProjectFolderAsync(activeProjName, _project, allowInteractivePrompt: true, allowHeuristicMatch: true);
                
                // Select resolved project if active file is from a registered project
                int matchIndex = -1;
                // Case-insensitive match on FolderName where the first hit wins, so a resolved
                // value of individual in any casing selects the Individual entry.
                for (int i = 0; i < cboProjectFolder.Items.Count; i++)
                {
                    if (cboProjectFolder.Items[i] is CloudProjectDto proj && 
                        string.Equals(proj.FolderName, resolvedFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        matchIndex = i;
                        break;
                    }
                }
                
                // Changing the selection raises SelectedIndexChanged, which runs
                // RefreshRevisionDiffCard before the explicit call at the end of this block.
                if (matchIndex >= 0)
                {
                    cboProjectFolder.SelectedIndex = matchIndex;
                }
                else
                {
                    // Default is Individual if unregistered
                    cboProjectFolder.SelectedItem = individualProj;
                }

                if (cboProjectFolder.Items.Count > 0)
                {
                    btnPublish.Enabled = true;
                    pnlProgressCard.SetReady("Ready to Publish", "Connected to https://cloud-sync.example. Select project folder and click Publish.");
                }
                else
                {
                    btnPublish.Enabled = false;
                    // Shows User when there is no license, payload or u value.
                    string userName = Services.LicenseService.Instance.CurrentLicense?.Payload?.u ?? "User";
                    pnlProgressCard.SetError("No Assigned Projects", $"Connected as {userName}, but no cloud projects are assigned to this account. Contact your administrator.");
                }
                RefreshRevisionDiffCard();
            }
            catch (Exception ex)
            {
                // Only the message is shown; the controls keep their initial state and Publish
                // stays disabled.
                pnlProgressCard.SetError("Connection Failed", "Could not connect to cloud server: " + ex.Message);
            }
        }

        /// <summary>
        /// Extracts once and caches the result, and does nothing without a project. If extraction
        /// fails the cache stays null, so the next call tries again, and callers treat null as no
        /// snapshot.
        /// </summary>
        private void EnsureProjectSnapshotExtracted()
        {
            if (_cachedProjectSnapshot != null || _project == null)
                return;

            try
            {
                var ds = new ProjectDataService();
                _cachedProjectSnapshot = ds.ExtractSnapshot(_project);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recomputes the diff preview for the selected folder and stores the new snapshot and
        /// summary in fields for the publish step.
        /// </summary>
        private void RefreshRevisionDiffCard()
        {
            // Returns quietly if the labels have not been created yet.
            if (lblDiffHeadline == null || lblDiffDetails == null)
                return;

            var selectedProject = cboProjectFolder.SelectedItem as CloudProjectDto;
            string targetFolder = selectedProject?.FolderName ?? string.Empty;
            bool individualScope = string.Equals(targetFolder, "Individual", StringComparison.OrdinalIgnoreCase);

            if (chkPostDiscussionSummary != null)
            {
                // A discussion post is offered only for a real project folder. Choosing Individual
                // also clears the box, and switching back enables it again but leaves it
                // unchecked.
                chkPostDiscussionSummary.Enabled = !individualScope && !string.IsNullOrWhiteSpace(targetFolder);
                if (individualScope)
                    chkPostDiscussionSummary.Checked = false;
            }

            // Without a folder or a project there is nothing to compare, so the card shows a
            // prompt and the stored snapshot and diff keep their previous values.
            if (string.IsNullOrWhiteSpace(targetFolder) || _project == null)
            {
                lblDiffHeadline.ForeColor = Color.FromArgb(71, 85, 105);
                lblDiffHeadline.Text = "Select a target project to preview revision diff.";
                lblDiffDetails.Text = string.Empty;
                return;
            }

            EnsureProjectSnapshotExtracted();
            // A failed extraction is shown as unavailable; the publish step then finds a null or
            // older diff.
            if (_cachedProjectSnapshot == null)
            {
                lblDiffHeadline.ForeColor = Color.FromArgb(100, 116, 139);
                lblDiffHeadline.Text = "Revision diff preview unavailable for this project.";
                lblDiffDetails.Text = string.Empty;
                return;
            }

            // A MinValue or unreadable status date stays null in the snapshot.
            DateTime? statusDate = null;
            try
            {
                if (_project.StatusDate != null && _project.StatusDate != DateTime.MinValue)
                    statusDate = (DateTime)_project.StatusDate;
            }
            catch { }

            var taskItems = new List<PublishedTaskSnapshotItem>();
            foreach (var t in _cachedProjectSnapshot.Tasks)
            {
                // Only active, non-null tasks go into the snapshot the diff sees.
                if (t == null || !t.IsActive) continue;
                // SpecifyKind relabels the value as UTC without shifting it, so a local start of
                // 08:00 is stored as the ticks of 08:00 UTC; snapshots built this way stay
                // comparable with each other.
                taskItems.Add(new PublishedTaskSnapshotItem
                {
                    Uid = t.Uid,
                    Wbs = t.Wbs,
                    Name = t.Name,
                    PercentComplete = t.PercentComplete,
                    StartUtcTicks = t.Start.HasValue ? DateTime.SpecifyKind(t.Start.Value, DateTimeKind.Utc).Ticks : (long?)null,
                    FinishUtcTicks = t.Finish.HasValue ? DateTime.SpecifyKind(t.Finish.Value, DateTimeKind.Utc).Ticks : (long?)null,
                    IsMilestone = t.IsMilestone,
                    IsSummary = t.IsSummary,
                    IsCritical = t.IsCritical,
                    DurationMinutes = t.DurationMinutes
                });
            }

            // Tagged with the chosen folder and its active revision code, which is empty when
            // unknown.
            _currentPublishedSnapshot = ScheduleRevisionDiffService.FromTaskItems(
                targetFolder,
                selectedProject?.ActiveRevCode ?? string.Empty,
                statusDate,
                taskItems);
            // Looked up by target folder; the summary's HasPreviousBaseline is what the colour
            // choice here and the broadcast count test.
            var previous = ScheduleRevisionDiffService.TryLoadPreviousSnapshot(targetFolder);
            _currentDiffSummary = ScheduleRevisionDiffService.ComputeDiff(previous, _currentPublishedSnapshot);

            // Amber wins whenever any milestone slipped; green needs both a previous baseline and
            // at least one change; anything else, such as a folder with no previous snapshot,
            // stays dark slate.
            lblDiffHeadline.ForeColor = _currentDiffSummary.SlippedMilestones.Count > 0
                ? Color.FromArgb(217, 119, 6)
                : (_currentDiffSummary.HasPreviousBaseline && _currentDiffSummary.HasAnyChanges
                    ? Color.FromArgb(5, 150, 105)
                    : Color.FromArgb(15, 23, 42));
            lblDiffHeadline.Text = _currentDiffSummary.BuildHeadlineSummary();
            lblDiffDetails.Text = _currentDiffSummary.BuildDetailsText();
        }

        /// <summary>
        /// Order matters: metadata is stamped and saved before the file check and upload so that
        /// the uploaded file carries it, and inputs are disabled only after every early return, so
        /// a failed check leaves the form usable.
        /// </summary>
        private async Task OnPublishClickedAsync()
        {
            if (_project == null)
            {
                EvtarelLuxuryDialog.Show("No active project available to publish.", "EVTAREL Cloud Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (cboProjectFolder.SelectedItem == null)
            {
                EvtarelLuxuryDialog.Show("Please select a target cloud project folder.", "EVTAREL Cloud Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var selectedCloudProject = cboProjectFolder.SelectedItem as CloudProjectDto;
            // FolderName is Individual for the local option, which the discussion step excludes by
            // name.
            string targetFolder = selectedCloudProject?.FolderName;

            // Stamp EVTAREL metadata into the project before save/upload (best-effort, idempotent).
            try
            {
                pnlProgressCard.SetStamping("Stamping Project Metadata...", "Writing EVTAREL project identity into schedule custom fields...");
                // Failures in stamping or saving here are ignored and publishing continues.
                ProjectIdentityService.StampProjectMetadata(_project, targetFolder, selectedCloudProject?.ProjectId, selectedCloudProject?.ProjectCode, selectedCloudProject?.ActiveRevCode);
                _project.Application.FileSave();
            }
            catch (Exception)
            {
            }

            // Save locally first
            try
            {
                // Saved is checked after the stamping save, so this save runs when the project
                // still has unsaved changes, for example when the block above failed before it
                // saved.
                if (!_project.Saved)
                {
                    pnlProgressCard.SetSaving("Saving Schedule Locally...", "Writing latest schedule modifications to .mpp file on disk...");
                    _project.Application.FileSave();
                }
            }
            catch (Exception ex)
            {
                // A save failure stops before any upload, with the controls still enabled.
                pnlProgressCard.SetError("Save Failed", ex.Message);
                EvtarelLuxuryDialog.Show("Could not save project before upload: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Get project file path
            string filePath = _project.FullName;
            // A schedule that was never saved has no file at FullName, so publishing stops here.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                pnlProgressCard.SetError("File Not Saved", "Project must be saved to a local .mpp file before publishing.");
                EvtarelLuxuryDialog.Show("Project must be saved to a local file (.mpp) before publishing.", "File Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Revision type
            string revType = radBaseline.Checked ? "baseline" : "routine";
            // The revision type goes as the string baseline or routine, the notes are trimmed, and
            // the status date goes as yyyy-MM-dd or null when it is unset.
            string notes = txtNotes.Text.Trim();

            // Cutoff date
            string statusDateStr = null;
            try
            {
                if (_project.StatusDate != null && _project.StatusDate != DateTime.MinValue)
                {
                    statusDateStr = ((DateTime)_project.StatusDate).ToString("yyyy-MM-dd");
                }
            }
            catch { }

            // Disable UI interactions
            btnPublish.Enabled = false;
            // Cancel is disabled too, so the dialog cannot be closed through it during the upload;
            // both failure branches below re-enable the same six controls.
            btnCancel.Enabled = false;
            cboProjectFolder.Enabled = false;
            txtNotes.Enabled = false;
            radRoutine.Enabled = false;
            radBaseline.Enabled = false;

            // Progress reporting
            var progress = new Progress<UploadProgressReport>(report =>
            {
                // Progress<T> invokes the callback on the context it was created on, here the UI
                // thread; the InvokeRequired branch marshals any report that still arrives on
                // another thread.
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => UpdateUploadProgress(report)));
                }
                else
                {
                    UpdateUploadProgress(report);
                }
            });

            // Try to extract work package KPI data to include in upload payload
            string wpKpisJson = null;
            // KPI data is optional; any failure leaves wpKpisJson null and the upload goes ahead
            // without it.
            try
            {
                EnsureProjectSnapshotExtracted();
                var project = _cachedProjectSnapshot;
                if (project != null)
                {
                    var sCurveSvc = new SCurveService();
                    var wpScopes = sCurveSvc.CalculateAllWorkPackageProgress(project);
                    if (wpScopes != null && wpScopes.Count > 0)
                    {
                        var kpis = new List<Dictionary<string, object>>();
                        foreach (var scope in wpScopes)
                        {
                            // Only in-scope packages with at least one descendant task are
                            // reported; if none qualify, no JSON is sent.
                            if (scope.IsInScope && scope.DescendantTaskIds != null && scope.DescendantTaskIds.Count > 0)
                            {
                                // Variance is computed from the unrounded values, so actual 45.26
                                // and planned 50.04 give 45.3 and 50.0 but a variance of -4.78,
                                // rounded to -4.8. ahead_delay_days is rounded to whole days or
                                // null.
                                var dict = new Dictionary<string, object>
                                {
                                    { "trade_key", scope.TradeKey },
                                    { "name", scope.CleanName },
                                    { "display_name", scope.DisplayName },
                                    { "icon", scope.IconEmoji },
                                    { "actual_percent", Math.Round(scope.ActualPercent, 1) },
                                    { "planned_percent", Math.Round(scope.PlannedPercent, 1) },
                                    { "variance_percent", Math.Round(scope.ActualPercent - scope.PlannedPercent, 1) },
                                    { "ahead_delay_days", scope.AheadDelayDays.HasValue ? (object)Math.Round(scope.AheadDelayDays.Value, 0) : null },
                                    { "task_count", scope.DescendantTaskIds.Count }
                                };
                                kpis.Add(dict);
                            }
                        }
                        if (kpis.Count > 0)
                        {
                            // Each dictionary becomes one JSON object with these keys, inside a
                            // JSON array.
                            wpKpisJson = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(kpis);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Awaited on the UI thread, so the result handling below updates controls
                // directly.
                var result = await CloudSyncApiClient.PublishScheduleAsync(
                    projectFolder: targetFolder,
                    filePath: filePath,
                    revisionType: revType,
                    notes: notes,
                    statusDateStr: statusDateStr,
                    tradeBreakdownJson: wpKpisJson,
                    progress: progress);

                if (result.Success)
                {
                    pnlProgressCard.SetComplete("Schedule Published Successfully!", $"Active: {result.ActiveSchedule} • Revision: {result.RevisionCode}");

                    try
                    {
                        // The mapping and the second stamp prefer the server's folder and revision
                        // code over the selection; errors are swallowed so a successful upload is
                        // still reported.
                        ProjectIdentityService.SaveMapping(
                            filePath: filePath,
                            projectFolder: result.ProjectFolder ?? targetFolder,
                            projectId: selectedCloudProject?.ProjectId,
                            projectCode: selectedCloudProject?.ProjectCode,
                            revCode: result.RevisionCode ?? selectedCloudProject?.ActiveRevCode,
                            source: "publish");

                        ProjectIdentityService.StampProjectMetadata(
                            _project,
                            result.ProjectFolder ?? targetFolder,
                            selectedCloudProject?.ProjectId,
                            selectedCloudProject?.ProjectCode,
                            result.RevisionCode);
                        // Saves again so the new revision code stamped above is written to the
                        // local file.
                        _project.Application.FileSave();
                    }
                    catch (Exception)
                    {
                    }

                    bool broadcastTelegram = chkTelegramBroadcast != null && chkTelegramBroadcast.Checked;
                    if (broadcastTelegram)
                    {
                        try
                        {
                            int publishedTaskCount = 0;
                            // Total task count from the open project; if reading it fails, 0 is
                            // sent.
                            try { publishedTaskCount = _project.Tasks.Count; } catch { }
                            var diffRef = _currentDiffSummary;
                            // With a previous baseline, 3 added tasks and 12 progress updates send
                            // 15; without one, the whole task count, for example 240, is sent.
                            int tasksUpdatedForBroadcast = diffRef != null && diffRef.HasPreviousBaseline
                                ? diffRef.AddedCount + diffRef.ProgressUpdatedCount
                                : publishedTaskCount;
                            await CloudSyncApiClient.BroadcastTelegramTransmittalAsync(
                                projectFolder: result.ProjectFolder ?? targetFolder,
                                projectName: selectedCloudProject?.DisplayName ?? targetFolder,
                                revCode: result.RevisionCode,
                                totalTasks: publishedTaskCount,
                                changedTasks: tasksUpdatedForBroadcast,
                                notes: notes);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    try
                    {
                        // Persisted only after a successful publish and with the server's folder
                        // and revision, so a later diff for this folder can start from what was
                        // actually published.
                        if (_currentPublishedSnapshot != null)
                        {
                            _currentPublishedSnapshot.ProjectFolder = result.ProjectFolder ?? targetFolder;
                            _currentPublishedSnapshot.RevisionCode = result.RevisionCode ?? string.Empty;
                            ScheduleRevisionDiffService.SavePublishedSnapshot(_currentPublishedSnapshot);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Individual is checked again here alongside the checkbox state.
                    if (chkPostDiscussionSummary != null &&
                        chkPostDiscussionSummary.Checked &&
                        !string.Equals(targetFolder, "Individual", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var diffSummary = _currentDiffSummary;
                            // If no diff was computed, a minimal summary that carries only the
                            // leaf task count is used.
                            if (diffSummary == null)
                            {
                                diffSummary = new ScheduleRevisionDiffSummary
                                {
                                    TotalLeafTasks = _currentPublishedSnapshot?.Tasks?.Count ?? 0
                                };
                            }
                            // The status date comes from the label text, so it is in dd-MMM-yyyy
                            // form or reads Not set.
                            string discussionText = diffSummary.FormatDiscussionAnnouncement(
                                selectedCloudProject?.DisplayName ?? targetFolder,
                                result.RevisionCode,
                                lblStatusDate?.Text,
                                notes);
                            // Posted to the GENERAL thread of the published folder, with an empty
                            // last argument.
                            await CloudSyncApiClient.SendTaskDiscussionMessageAsync(
                                result.ProjectFolder ?? targetFolder,
                                "GENERAL",
                                discussionText,
                                "General Project Discussion",
                                string.Empty);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Show the completion state briefly before closing.
                    await Task.Delay(650);
                    // The toast is owned by the Project window when one is found, otherwise by
                    // this dialog, which closes right after.
                    EvtarelCornerToast.ShowSuccess(
                        "Cloud Publish Successful",
                        $"Published {result.ActiveSchedule} ({result.RevisionCode}) to {result.ProjectFolder}.",
                        Utilities.WindowWrapper.GetProjectWindow() ?? this,
                        timeoutMs: 3400);
                    // The OK result lets the caller tell a completed publish apart from a cancel.
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    // A server-reported failure shows the error and re-enables the inputs so the
                    // user can retry.
                    pnlProgressCard.SetError("Publish Failed", result.Error);
                    EvtarelLuxuryDialog.Show("Cloud publishing encountered an error:\n\n" + result.Error, "Publish Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    
                    btnPublish.Enabled = true;
                    btnCancel.Enabled = true;
                    cboProjectFolder.Enabled = true;
                    txtNotes.Enabled = true;
                    radRoutine.Enabled = true;
                    radBaseline.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown by the upload call itself; the later steps have their
                // own catches.
                pnlProgressCard.SetError("Connection Error", ex.Message);
                EvtarelLuxuryDialog.Show("Failed to communicate with cloud server:\n\n" + ex.Message, "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                btnPublish.Enabled = true;
                btnCancel.Enabled = true;
                cboProjectFolder.Enabled = true;
                txtNotes.Enabled = true;
                radRoutine.Enabled = true;
                radBaseline.Enabled = true;
            }
        }

        /// <summary>
        /// Switches to the processing view when the stage is processing or the percent is 99 or
        /// more: 98.5 still shows byte progress, while 99 shows the archiving text.
        /// </summary>
        private void UpdateUploadProgress(UploadProgressReport report)
        {
            if (report == null) return;
            if (report.Stage == "processing" || report.Percent >= 99)
            {
                pnlProgressCard.SetProcessing("Cloud Archiving & Invalidation...", "Master schedule uploaded (100%). Server is archiving revision & invalidating cache...");
            }
            else
            {
                pnlProgressCard.SetUploading(report.BytesSent, report.TotalBytes, report.Percent);
            }
        }
    }
}
