/*
 * Builds the dialog's controls and lays them out top to bottom: header, a filter row with project
 * and status-date lists and a fetch button, a selection toolbar, the merge grid, a notes and photo
 * strip, the merge option checkboxes, a status line with a marquee bar, and the bottom action bar.
 * A checkbox edit in the grid is committed as soon as it turns dirty, so CellValueChanged fires at
 * once and gridProgress_CellValueChanged selects the row and recounts. The select buttons set colChk
 * directly (Select Changed Only ticks the rows the changed-only filter shows and unticks the rest),
 * which raises the same event, then call RefreshEdit and UpdateButtonStates. LayoutToolbarRow
 * repositions the toolbar, and the grid top below it, on Load, Resize and DpiChanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
#if STALE_REPEAT // Stale repeat of the 26 control fields declared in PullFieldProgressDialog.cs; kept out of the build.
        private ComboBox cboProjects;
        private PillButton btnFetch;
        private ComboBox cboStatusDate;
        private Panel pnlToolbar;
        private PillButton btnSelectChanged;
        private PillButton btnSelectAll;
        private PillButton btnDeselectAll;
        private CheckBox chkFilterChangedOnly;
        private PillButton btnAiPhotoScan;
        private PillButton btnPareto;
        private DataGridView gridProgress;
        private TextBox txtDetailNotes;
        private Panel pnlPhotoStrip;
        private Label lblNoPhotos;
        private ToolTip _photoToolTip;
        private CheckBox chkUpdateText2;
        private CheckBox chkAppendNotes;
        private CheckBox chkAckOnServer;
        private CheckBox chkSyncAttachments;
        private CheckBox chkUpdateBOQ;
        private ProgressBar prgLoading;
        private Label lblStatusMessage;
        private Label lblSummaryBadge;
        private PillButton btnReject;
        private PillButton btnApply;
        private PillButton btnCancel;
#endif

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Text = "EVTAREL Cloud — Pull Field Progress into Microsoft Project";
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            ClientSize = new Size(1260, 800);
            this.MinimumSize = new Size(700, 620);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            this.BackColor = EvtarelDesignTokens.GreyCanvas;

            // ── HEADER ──
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = EvtarelDesignTokens.GreySurface };
            pnlHeader.Paint += (s, e) =>
            {
                using(var p = new Pen(EvtarelDesignTokens.GreyBorder)) e.Graphics.DrawLine(p, 0, 83, pnlHeader.Width, 83);
            };

            var lblBadge = new Label { Text = "TWO-WAY CLOUD SYNC • INBOUND PROGRESS", Location = new Point(24, 11), AutoSize = true, Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = EvtarelDesignTokens.BlueHover, BackColor = Color.Transparent, UseMnemonic = false };
            var lblTitle = new Label { Text = "Pull Field Progress from Mobile", Location = new Point(22, 26), AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = EvtarelDesignTokens.GreyPrimary, BackColor = Color.Transparent, UseMnemonic = false };
            var lblSub = new Label { Text = "Review daily progress updates, actual %, and notes submitted by Site Engineers on Android & Web", Location = new Point(24, 56), AutoSize = true, Font = new Font("Segoe UI", 8.25F), ForeColor = EvtarelDesignTokens.GreySubtext, BackColor = Color.Transparent, UseMnemonic = false };

            pnlHeader.Controls.Add(lblBadge);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblSub);
            this.Controls.Add(pnlHeader);

            // ── FILTER ROW (full-width header/filter panel) ──
            pnlFilter = new Panel
            {
                Location = new Point(24, 94),
                Size = new Size(1212, 52),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.White
            };
            pnlFilter.Paint += (s, e) =>
            {
                using (var p = new Pen(EvtarelDesignTokens.GreyBorder))
                    e.Graphics.DrawRectangle(p, 0, 0, pnlFilter.Width - 1, pnlFilter.Height - 1);
            };

            var lblProj = new Label { Text = "Cloud Project:", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(51, 65, 85), UseMnemonic = false };
            cboProjects = new ComboBox { AccessibleName = "Cloud project", DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9F), DropDownWidth = 350, Enabled = false };

            var lblCutoff = new Label { Text = "Status Date:", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(51, 65, 85), UseMnemonic = false };
            cboStatusDate = new ComboBox { AccessibleName = "Status date", DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9F), DropDownWidth = 260, Enabled = false };
            cboStatusDate.SelectedIndexChanged += cboStatusDate_SelectedIndexChanged;

            btnFetch = new PillButton
            {
                Text = "🔄 Fetch Updates",
                Size = new Size(140, 32),
                CornerRadius = -1,
                NormalBackColor = Color.FromArgb(241, 245, 249),
                HoverBackColor = Color.FromArgb(226, 232, 240),
                PressedBackColor = Color.FromArgb(203, 213, 225),
                NormalForeColor = Color.FromArgb(15, 23, 42),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            btnFetch.Click += btnLoad_Click;

            lblSummaryBadge = new Label
            {
                Text = "",
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(37, 99, 235),
                TextAlign = ContentAlignment.MiddleRight,
                UseMnemonic = false
            };

            pnlFilter.Controls.Add(lblProj);
            pnlFilter.Controls.Add(cboProjects);
            pnlFilter.Controls.Add(lblCutoff);
            pnlFilter.Controls.Add(cboStatusDate);
            pnlFilter.Controls.Add(btnFetch);
            pnlFilter.Controls.Add(lblSummaryBadge);
            this.Controls.Add(pnlFilter);

            // ── SELECTION TOOLBAR (below filter row, above grid) ──
            pnlToolbar = new Panel
            {
                Location = new Point(24, 154),
                Size = new Size(1212, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent
            };

            btnSelectChanged = new PillButton
            {
                Text = "Select Changed Only",
                Size = new Size(160, 30),
                Location = new Point(0, 2),
                CornerRadius = -1,
                NormalBackColor = Color.White,
                HoverBackColor = Color.FromArgb(241, 245, 249),
                PressedBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(15, 23, 42),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold)
            };
            btnSelectChanged.Click += (s, e) =>
            {
                foreach (DataGridViewRow r in gridProgress.Rows)
                {
                    if (r.Tag is MergedTaskRow row && (Math.Abs(row.Variance) > 0.001 || row.HasBOQDiff))
                    {
                        r.Cells["colChk"].Value = true;
                    }
                    else
                    {
                        r.Cells["colChk"].Value = false;
                    }
                }
                gridProgress.RefreshEdit();
                UpdateButtonStates();
            };

            btnSelectAll = new PillButton
            {
                Text = "Select All",
                Size = new Size(95, 30),
                Location = new Point(168, 2),
                CornerRadius = -1,
                NormalBackColor = Color.White,
                HoverBackColor = Color.FromArgb(241, 245, 249),
                PressedBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(71, 85, 105),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold)
            };
            btnSelectAll.Click += (s, e) =>
            {
                for (int i = 0; i < gridProgress.Rows.Count; i++)
                {
                    if (!gridProgress.Rows[i].IsNewRow)
                        gridProgress.Rows[i].Cells["colChk"].Value = true;
                }
                gridProgress.RefreshEdit();
                UpdateButtonStates();
            };

            btnDeselectAll = new PillButton
            {
                Text = "Deselect All",
                Size = new Size(105, 30),
                Location = new Point(271, 2),
                CornerRadius = -1,
                NormalBackColor = Color.White,
                HoverBackColor = Color.FromArgb(241, 245, 249),
                PressedBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(71, 85, 105),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold)
            };
            btnDeselectAll.Click += (s, e) =>
            {
                for (int i = 0; i < gridProgress.Rows.Count; i++)
                {
                    if (!gridProgress.Rows[i].IsNewRow)
                        gridProgress.Rows[i].Cells["colChk"].Value = false;
                }
                gridProgress.RefreshEdit();
                UpdateButtonStates();
            };

            chkFilterChangedOnly = new CheckBox
            {
                Text = "Show changed tasks only",
                Location = new Point(390, 6),
                AutoSize = false,
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.FromArgb(51, 65, 85)
            };
            chkFilterChangedOnly.CheckedChanged += (s, e) => ApplyGridFilter();

            btnAiPhotoScan = new PillButton
            {
                Text = "✨ AI Photo Scan",
                Size = new Size(148, 30),
                Location = new Point(901, 2),
                CornerRadius = -1,
                NormalBackColor = Color.FromArgb(2, 132, 199),
                HoverBackColor = Color.FromArgb(3, 105, 161),
                PressedBackColor = Color.FromArgb(7, 89, 133),
                DisabledBackColor = Color.FromArgb(203, 213, 225),
                NormalForeColor = Color.White,
                DisabledForeColor = Color.FromArgb(100, 116, 139),
                BorderColor = Color.FromArgb(2, 132, 199),
                BorderWidth = 1f,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold)
            };
            btnAiPhotoScan.Click += btnAiPhotoScan_Click;

            btnPareto = new PillButton
            {
                Text = "📊 Pareto Analysis",
                Size = new Size(155, 30),
                Location = new Point(1057, 2),
                CornerRadius = -1,
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                PressedBackColor = EvtarelDesignTokens.BlueBorder,
                NormalForeColor = EvtarelDesignTokens.BlueHover,
                BorderColor = EvtarelDesignTokens.BlueBorder,
                BorderWidth = 1f,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold)
            };
            btnPareto.Click += btnDelayAnalysis_Click;

            pnlToolbar.Controls.Add(btnSelectChanged);
            pnlToolbar.Controls.Add(btnSelectAll);
            pnlToolbar.Controls.Add(btnDeselectAll);
            pnlToolbar.Controls.Add(chkFilterChangedOnly);
            pnlToolbar.Controls.Add(btnAiPhotoScan);
            pnlToolbar.Controls.Add(btnPareto);
            this.Controls.Add(pnlToolbar);

            // ── DATA GRID ──
            _photoToolTip = new ToolTip { InitialDelay = 200, ReshowDelay = 100 };

            gridProgress = new DataGridView
            {
                Location = new Point(24, 196),
                Size = new Size(1212, 362),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                BackgroundColor = Color.White,
                ScrollBars = ScrollBars.Both,
                BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                Font = new Font("Segoe UI", 9F),
                GridColor = Color.FromArgb(241, 245, 249),
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 38,
                RowTemplate = { Height = 30 }
            };
            gridProgress.SelectionChanged += GridProgress_SelectionChanged;
            gridProgress.CellContentClick += GridProgress_CellClick;
            gridProgress.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (gridProgress.IsCurrentCellDirty)
                {
                    gridProgress.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            gridProgress.CellValueChanged += gridProgress_CellValueChanged;
            gridProgress.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                WrapMode = DataGridViewTriState.False
            };

            var colChk = new DataGridViewCheckBoxColumn { HeaderText = "Merge", Name = "colChk", Width = 56 };
            colChk.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colChk.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns.Add(colChk);

            gridProgress.Columns.Add("colTaskId", "Task ID / WBS");
            gridProgress.Columns["colTaskId"].Width = 125;
            gridProgress.Columns["colTaskId"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns["colTaskId"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            gridProgress.Columns.Add("colTaskName", "Task Name");
            gridProgress.Columns["colTaskName"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gridProgress.Columns["colTaskName"].MinimumWidth = 200;

            gridProgress.Columns.Add("colCurrent", "Current %");
            gridProgress.Columns["colCurrent"].Width = 95;
            gridProgress.Columns["colCurrent"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns["colCurrent"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            gridProgress.Columns.Add("colField", "Field %");
            gridProgress.Columns["colField"].Width = 95;
            gridProgress.Columns["colField"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns["colField"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            gridProgress.Columns.Add("colDelta", "Variance");
            gridProgress.Columns["colDelta"].Width = 95;
            gridProgress.Columns["colDelta"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns["colDelta"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            gridProgress.Columns.Add("colQuantity", "BOQ Work Done");
            gridProgress.Columns["colQuantity"].Width = 155;
            gridProgress.Columns["colQuantity"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns["colQuantity"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            gridProgress.Columns.Add("colDelay", "Delay Root Cause");
            gridProgress.Columns["colDelay"].Width = 165;
            gridProgress.Columns["colDelay"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
            gridProgress.Columns["colDelay"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

            gridProgress.Columns.Add("colPhotos", "Photos");
            gridProgress.Columns["colPhotos"].Width = 85;
            gridProgress.Columns["colPhotos"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns["colPhotos"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            gridProgress.Columns.Add("colAuthor", "Submitted By");
            gridProgress.Columns["colAuthor"].Width = 165;
            gridProgress.Columns["colAuthor"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
            gridProgress.Columns["colAuthor"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

            gridProgress.Columns.Add("colDate", "Cutoff Date");
            gridProgress.Columns["colDate"].Width = 115;
            gridProgress.Columns["colDate"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns["colDate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            gridProgress.Columns.Add("colStatus", "Match Status");
            gridProgress.Columns["colStatus"].Width = 125;
            gridProgress.Columns["colStatus"].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            gridProgress.Columns["colStatus"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            this.Controls.Add(gridProgress);

            // ── SITE NOTES AND VISUAL PHOTO GALLERY ──
            pnlDetails = new Panel
            {
                Location = new Point(24, 566),
                Size = new Size(1212, 82),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.White
            };
            detailsDivider = 0;
            pnlDetails.Paint += (s, e) =>
            {
                using (var p = new Pen(EvtarelDesignTokens.GreyBorder))
                    e.Graphics.DrawRectangle(p, 0, 0, pnlDetails.Width - 1, pnlDetails.Height - 1);
                detailsDivider = (txtDetailNotes.Right + pnlPhotoStrip.Left) / 2;
                using (var pB = new Pen(EvtarelDesignTokens.GreyDivider))
                    e.Graphics.DrawLine(pB, detailsDivider, 0, detailsDivider, pnlDetails.Height);
            };

            var lblDetTag = new Label { Text = "SITE INSPECTION NOTES:", Location = new Point(12, 8), AutoSize = true, Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = Color.FromArgb(100, 116, 139), UseMnemonic = false };
            txtDetailNotes = new TextBox
            {
                Location = new Point(12, 26),
                Size = new Size(680, 48),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                Text = "Select a task above to view site engineer notes, photos, and matched MS Project details."
            };

            lblPhotosTag = new Label { Text = "SITE PHOTO PROOF EVIDENCE (CLICK TO INSPECT):", Location = new Point(715, 8), AutoEllipsis = true, Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = Color.FromArgb(2, 132, 199), UseMnemonic = false };
            pnlPhotoStrip = new Panel
            {
                Location = new Point(715, 24),
                Size = new Size(475, 50),
                AutoScroll = true,
                BackColor = Color.Transparent
            };
            lblNoPhotos = new Label { Text = "No site photo evidence attached for this task.", Font = new Font("Segoe UI", 8F, FontStyle.Italic), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(4, 15), AutoSize = true };
            pnlPhotoStrip.Controls.Add(lblNoPhotos);

            pnlDetails.Controls.Add(lblDetTag);
            pnlDetails.Controls.Add(txtDetailNotes);
            pnlDetails.Controls.Add(lblPhotosTag);
            pnlDetails.Controls.Add(pnlPhotoStrip);
            this.Controls.Add(pnlDetails);

            // ── OPTIONS AND MERGE CONTROLS ──
            pnlOptions = new FlowLayoutPanel
            {
                Location = new Point(24, 654),
                Size = new Size(1212, 48),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };

            chkUpdateText2 = new CheckBox { Text = "Update EVTAREL Custom Field Text2 (Actual %)", AutoSize = true, Margin = new Padding(0, 2, 14, 2), Checked = true, Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(51, 65, 85) };
            chkAppendNotes = new CheckBox { Text = "Append site notes to MS Project Task Notes", AutoSize = true, Margin = new Padding(0, 2, 14, 2), Checked = true, Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(51, 65, 85) };
            chkAckOnServer = new CheckBox { Text = "Acknowledge submissions on cloud server", AutoSize = true, Margin = new Padding(0, 2, 14, 2), Checked = true, Font = new Font("Segoe UI", 8.5F), ForeColor = Color.FromArgb(51, 65, 85) };

            chkSyncAttachments = new CheckBox { Text = "Sync Cloud Drawing Attachments (Notes + Hyperlink)", AutoSize = true, Margin = new Padding(0, 2, 14, 2), Checked = true, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = EvtarelDesignTokens.BlueHover };
            chkSyncAttachments.CheckedChanged += (s, e) =>
            {
                UpdateButtonStates();
            };

            chkUpdateBOQ = new CheckBox { Text = "Update EVTAREL BOQ Fields (Number5 Total, Number6 Done, Number7 Rem, Text7)", AutoSize = true, Margin = new Padding(0, 2, 0, 2), Checked = true, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(5, 150, 105) };

            pnlOptions.Controls.Add(chkUpdateText2);
            pnlOptions.Controls.Add(chkAppendNotes);
            pnlOptions.Controls.Add(chkAckOnServer);
            pnlOptions.Controls.Add(chkSyncAttachments);
            pnlOptions.Controls.Add(chkUpdateBOQ);
            pnlOptions.SetFlowBreak(chkAckOnServer, true);
            this.Controls.Add(pnlOptions);

            // ── SELECTION META TEXT & LOADING INDICATOR (ABOVE ACTION BAR) ──
            lblStatusMessage = new Label
            {
                Location = new Point(24, 708),
                Size = new Size(1212, 18),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Text = "Ready.",
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.FromArgb(71, 85, 105),
                UseMnemonic = false
            };
            this.Controls.Add(lblStatusMessage);

            prgLoading = new ProgressBar
            {
                Location = new Point(24, 730),
                Size = new Size(1212, 4),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Visible = false
            };
            this.Controls.Add(prgLoading);

            // ── BOTTOM ACTION BAR (compact 58px action footer) ──
            pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                BackColor = Color.FromArgb(241, 245, 249)
            };
            pnlBottom.Paint += (s, e) =>
            {
                using (var p = new Pen(EvtarelDesignTokens.GreyBorder)) e.Graphics.DrawLine(p, 0, 0, pnlBottom.Width, 0);
            };
            this.Controls.Add(pnlBottom);

            btnCancel = new PillButton
            {
                Text = "Cancel",
                Size = new Size(100, 36),
                CornerRadius = -1,
                NormalBackColor = Color.White,
                HoverBackColor = Color.FromArgb(241, 245, 249),
                PressedBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(71, 85, 105),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            btnCancel.Click += (s, e) => this.Close();

            btnApply = new PillButton
            {
                Text = "📥 Pull Progress into MPP",
                Size = new Size(240, 36),
                CornerRadius = -1,
                NormalBackColor = Color.FromArgb(5, 150, 105),
                HoverBackColor = Color.FromArgb(4, 120, 87),
                PressedBackColor = Color.FromArgb(6, 95, 70),
                DisabledBackColor = Color.FromArgb(209, 213, 219),
                NormalForeColor = Color.White,
                DisabledForeColor = Color.FromArgb(156, 163, 175),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Enabled = false
            };
            btnApply.Click += btnApply_Click;

            btnReject = new PillButton
            {
                Text = "↩ Request Revision",
                Size = new Size(165, 36),
                CornerRadius = -1,
                NormalBackColor = Color.FromArgb(254, 242, 242),
                NormalForeColor = Color.FromArgb(185, 28, 28),
                BorderColor = Color.FromArgb(252, 165, 165),
                BorderWidth = 1f,
                HoverBackColor = Color.FromArgb(254, 226, 226),
                PressedBackColor = Color.FromArgb(254, 202, 202),
                DisabledBackColor = Color.FromArgb(241, 245, 249),
                DisabledForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Enabled = false
            };
            btnReject.Click += btnReject_Click;

            pnlBottom.Controls.Add(btnCancel);
            pnlBottom.Controls.Add(btnReject);
            pnlBottom.Controls.Add(btnApply);
            pnlBottom.Resize += (s, e) =>
            {
                btnApply.Location = new Point(pnlBottom.Width - 276, 11);
                btnReject.Location = new Point(pnlBottom.Width - 512, 11);
                btnCancel.Location = new Point(pnlBottom.Width - 620, 11);
            };
            btnApply.Location = new Point(pnlBottom.Width - 276, 11);
            btnReject.Location = new Point(pnlBottom.Width - 512, 11);
            btnCancel.Location = new Point(pnlBottom.Width - 620, 11);

            this.Resize += (s, e) =>
            {
                if (pnlFilter.IsHandleCreated)
                {
                    lblSummaryBadge.Left = pnlFilter.ClientSize.Width - 210;
                }
                LayoutToolbarRow();
            };
            this.Load += (s, e) => LayoutToolbarRow();
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                LayoutToolbarRow();
                WinFormsDpiHelper.ScaleDataGridView(gridProgress);
                if (gridProgress != null)
                    gridProgress.Refresh();
            });

            this.ResumeLayout(false);
            this.PerformLayout();
            LayoutToolbarRow();
        }

        private void LayoutToolbarRow()
        {
            // Returns early until every toolbar control has been created, so an early call changes
            // nothing.
            if (pnlToolbar == null || btnSelectChanged == null || btnSelectAll == null || btnDeselectAll == null || chkFilterChangedOnly == null || btnAiPhotoScan == null || btnPareto == null)
            {
                return;
            }

            // Batches the size and location changes into one layout pass, and the finally block
            // resumes layout even if a step throws.
            pnlToolbar.SuspendLayout();
            try
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlToolbar);
                int gap = WinFormsDpiHelper.Scale(scale, 8);
                int cbHGap = WinFormsDpiHelper.Scale(scale, 12);
                int padH = WinFormsDpiHelper.Scale(scale, 26);
                int h = WinFormsDpiHelper.Scale(scale, 30);

                int width = pnlToolbar.ClientSize.Width;
                int topY = WinFormsDpiHelper.Scale(scale, 2);

                // Scale the toolbar buttons
                btnSelectChanged.Size = new Size(WinFormsDpiHelper.GetPreferredButtonWidth(btnSelectChanged, 148, scale), h);
                btnSelectAll.Size = new Size(WinFormsDpiHelper.GetPreferredButtonWidth(btnSelectAll, 88, scale), h);
                btnDeselectAll.Size = new Size(WinFormsDpiHelper.GetPreferredButtonWidth(btnDeselectAll, 98, scale), h);
                btnAiPhotoScan.Size = new Size(WinFormsDpiHelper.GetPreferredButtonWidth(btnAiPhotoScan, 142, scale), h);
                btnPareto.Size = new Size(WinFormsDpiHelper.GetPreferredButtonWidth(btnPareto, 146, scale), h);

                btnSelectChanged.Location = new Point(0, topY);
                btnSelectAll.Location = new Point(btnSelectChanged.Right + gap, topY);
                btnDeselectAll.Location = new Point(btnSelectAll.Right + gap, topY);

                // Math.Max keeps the AI button at x=0 or more on a narrow panel. With width 1212,
                // Pareto 146, AI 142 and gap 8, rightX is 916.
                int rightX = Math.Max(0, width - btnPareto.Width - gap - btnAiPhotoScan.Width);
                int checkboxStartX = btnDeselectAll.Right + cbHGap;
                int checkboxWidth = chkFilterChangedOnly.GetPreferredSize(Size.Empty).Width;

                // Responsive row fallback: wrap if overlapping or squeezed
                bool wrapRequired = rightX < checkboxStartX + checkboxWidth + gap;
                // When the checkbox would run into the right-hand buttons, those buttons move down
                // by one row height plus the gap.
                int actionsY = wrapRequired ? (topY + h + gap) : topY;

                // The panel grows to fit. With topY 2, h 30 and gap 8, one row gives 34 and a
                // wrapped layout gives 72.
                pnlToolbar.Height = actionsY + h + topY;
                if (gridProgress != null)
                {
                    int gridTop = pnlToolbar.Bottom + gap;
                    gridProgress.SetBounds(gridProgress.Left, gridTop, gridProgress.Width, gridProgress.Bottom - gridTop);
                }
                btnAiPhotoScan.Location = new Point(rightX, actionsY);
                btnPareto.Location = new Point(btnAiPhotoScan.Right + gap, actionsY);

                // The checkbox stays on the first row, and its width is clipped to the space left,
                // never below zero.
                chkFilterChangedOnly.SetBounds(checkboxStartX, topY, Math.Max(0, Math.Min(checkboxWidth, width - checkboxStartX)), h);
            }
            finally
            {
                pnlToolbar.ResumeLayout(true);
            }
        }
    }
}
