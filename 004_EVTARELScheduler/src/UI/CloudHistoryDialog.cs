/*
 * Lists a cloud project's revisions and backup files and lets the user open, save or compare them.
 * On Load the form fetches the cloud projects and preselects the one matching the desktop project,
 * which starts a history fetch. The fetch fills two lists whose items carry their records in Tag.
 * Selection handlers then read those records back to rebuild the detail text and button states.
 * Open and Save download the selected item, either into a validated per-project local folder or to
 * a path the user picks. Three fields are shared: _currentHistory holds the loaded history,
 * _historyRequest discards replies that arrive late, and _downloadingRevision blocks reloads and
 * actions while a download runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// Every network call is awaited on the UI thread, and each await is followed by an IsDisposed
    /// check because the user can close the form while the call is pending.
    /// </summary>
    public class CloudHistoryDialog : Form
    {
        /// <summary>
        /// Used only to work out which cloud project to preselect; may be null when no project is
        /// passed and none is active.
        /// </summary>
        private readonly Microsoft.Office.Interop.MSProject.Project _project;

        private ComboBox cboProjects;
        private PillButton btnRefresh;
        private Label lblActiveScheduleInfo;
        
        private TabControl tabHistory;
        private ListView lstRevisions;
        private ListView lstBackups;
        
        private TextBox txtNotesDetail;
        private ProgressBar prgLoading;
        private Label lblStatusMessage;
        
        private PillButton btnOpenInProject;
        private PillButton btnSaveAs;
        private PillButton btnCompareRevisions;
        private PillButton btnClose;

        /// <summary>
        /// Null while a load is in progress or after it fails. Open and Save copy it into a local
        /// before awaiting, so a later reload cannot change which folder their download uses.
        /// </summary>
        private CloudHistoryResultDto _currentHistory;
        /// <summary>
        /// Incremented on each history load, and a reply is applied only if its captured number
        /// still matches. Example: the user picks A (request 1) and then B (request 2); if A's
        /// reply arrives last, the check 1 != 2 drops it.
        /// </summary>
        private int _historyRequest;
        /// <summary>
        /// Set for the whole of a download. While it is true, history reloads return at once and
        /// all three action buttons stay disabled.
        /// </summary>
        private bool _downloadingRevision;

        public CloudHistoryDialog(Microsoft.Office.Interop.MSProject.Project project = null)
        {
            _project = project ?? Globals.ThisAddIn?.Application?.ActiveProject;
            InitializeComponent();
            // InitializeComponent subscribes its own Load handler first, so layout and column
            // scaling run before this data fetch starts.
            Load += async (s, e) => await InitializeDataAsync();
        }

        /// <summary>
        /// Builds every control at fixed starting coordinates. The layoutBody and
        /// layoutBottomButtons actions recompute those positions on every resize, on Load and on
        /// each DPI change. The tab control takes whatever height is left after the filter panel
        /// and the bottom block, but never less than a scaled 140. At unit scale the bottom block
        /// is 5+4+18+8+112+8+8 = 163 and the content starts at 10+66+8 = 84, so a 488-pixel body
        /// gives tabs 488-84-163 = 241 pixels high. Refresh reloads the project list when nothing
        /// is selected and otherwise reloads the history. The Compare button's width is clamped
        /// between a scaled 130 and 210.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Text = "EVTAREL Cloud — Schedule Revision History & Past Cutoffs";
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            ClientSize = new Size(860, 640);
            MinimumSize = new Size(720, 550);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(248, 250, 252);

            var pnlBody = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 250, 252) };
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White };
            pnlHeader.Paint += delegate(object s, PaintEventArgs e) { using (var pen = new Pen(Color.FromArgb(226, 232, 240))) { e.Graphics.DrawLine(pen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1); } };

            var lblEyebrow = new Label { Text = "DATABASE REVISIONS & SNAPSHOTS", Location = new Point(24, 11), AutoSize = true, Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = EvtarelDesignTokens.BlueHover, BackColor = Color.Transparent, UseMnemonic = false };
            var lblTitle = new Label { Text = "Cloud Revision History", Location = new Point(22, 28), AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), BackColor = Color.Transparent, UseMnemonic = false };
            var lblSubtitle = new Label { Text = "Inspect previous weekly & monthly cutoffs or download past .mpp files directly into Microsoft Project", Location = new Point(24, 62), AutoSize = true, Font = new Font("Segoe UI", 8.25F), ForeColor = Color.FromArgb(71, 85, 105), BackColor = Color.Transparent, UseMnemonic = false };
            pnlHeader.Controls.Add(lblEyebrow); pnlHeader.Controls.Add(lblTitle); pnlHeader.Controls.Add(lblSubtitle);

            var pnlFilter = new Panel { Location = new Point(24, 10), Size = new Size(772, 66), BackColor = Color.White };
            pnlFilter.Paint += delegate(object s, PaintEventArgs e) { using (var pen = new Pen(Color.FromArgb(226, 232, 240))) { e.Graphics.DrawRectangle(pen, 0, 0, pnlFilter.Width - 1, pnlFilter.Height - 1); } };
            var lblProjectTag = new Label { Text = "Cloud Project:", Location = new Point(12, 11), AutoSize = true, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(51, 65, 85), UseMnemonic = false };
            cboProjects = new ComboBox { Location = new Point(116, 8), Size = new Size(406, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9F) };
            cboProjects.SelectedIndexChanged += async delegate(object s, EventArgs e) { await LoadHistoryForSelectedProjectAsync(); };

            btnRefresh = new PillButton { Text = "Refresh", Size = new Size(85, 26), Location = new Point(530, 8), NormalBackColor = Color.FromArgb(241, 245, 249), HoverBackColor = Color.FromArgb(226, 232, 240), NormalForeColor = Color.FromArgb(51, 65, 85), BorderColor = Color.FromArgb(203, 213, 225), BorderWidth = 1f };
            btnRefresh.Click += async delegate(object s, EventArgs e) { if (cboProjects.SelectedItem == null) { await InitializeDataAsync(); } else { await LoadHistoryForSelectedProjectAsync(); } };

            lblActiveScheduleInfo = new Label { Location = new Point(620, 11), Size = new Size(140, 20), Text = "", AutoEllipsis = true, AccessibleName = "Active schedule", Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(100, 116, 139), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };

            pnlFilter.Controls.Add(lblProjectTag);
            pnlFilter.Controls.Add(cboProjects);
            pnlFilter.Controls.Add(btnRefresh);
            pnlFilter.Controls.Add(lblActiveScheduleInfo);
            pnlBody.Controls.Add(pnlFilter);

            tabHistory = new TabControl { Location = new Point(24, 60), Size = new Size(772, 320), Font = new Font("Segoe UI", 8.5F) };
            var tabRevisions = new TabPage("Cutoff Revisions (Database)");
            lstRevisions = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = true, Font = new Font("Segoe UI", 8.5F) };
            lstRevisions.Columns.Add("Revision", 100);
            lstRevisions.Columns.Add("Cutoff Date", 100);
            lstRevisions.Columns.Add("Type", 85);
            lstRevisions.Columns.Add("Published By", 110);
            lstRevisions.Columns.Add("Published Date", 138);
            lstRevisions.Columns.Add("Size", 75);
            lstRevisions.Columns.Add("Notes", 160);
            lstRevisions.SelectedIndexChanged += new EventHandler(LstRevisions_SelectedIndexChanged);
            tabRevisions.Controls.Add(lstRevisions);

            var tabBackups = new TabPage("Archived Backup Files (.mpp)");
            lstBackups = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false, Font = new Font("Segoe UI", 8.5F) };
            lstBackups.Columns.Add("Backup File Name", 420);
            lstBackups.Columns.Add("File Size", 100);
            lstBackups.Columns.Add("Archived Timestamp", 180);
            lstBackups.SelectedIndexChanged += new EventHandler(LstBackups_SelectedIndexChanged);
            tabBackups.Controls.Add(lstBackups);

            tabHistory.TabPages.Add(tabRevisions);
            tabHistory.TabPages.Add(tabBackups);
            tabHistory.SelectedIndexChanged += delegate(object s, EventArgs e) { UpdateActionButtonsState(); };
            pnlBody.Controls.Add(tabHistory);

            var pnlDetails = new Panel { Location = new Point(24, 388), Size = new Size(772, 112), BackColor = Color.White };
            pnlDetails.Paint += delegate(object s, PaintEventArgs e) { using (var pen = new Pen(Color.FromArgb(226, 232, 240))) { e.Graphics.DrawRectangle(pen, 0, 0, pnlDetails.Width - 1, pnlDetails.Height - 1); } };
            var lblDetailsTag = new Label { Text = "Revision Details / Notes:", Location = new Point(12, 8), AutoSize = true, Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = Color.FromArgb(100, 116, 139), UseMnemonic = false };
            txtNotesDetail = new TextBox { Location = new Point(12, 28), Size = new Size(748, 28), ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "Full revision details and notes", BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("Segoe UI", 8.5F), Text = "Select a revision or backup file from the list above to view details." };

            pnlDetails.Controls.Add(lblDetailsTag);
            pnlDetails.Controls.Add(txtNotesDetail);
            pnlBody.Controls.Add(pnlDetails);

            lblStatusMessage = new Label { Location = new Point(24, 460), Size = new Size(772, 18), Text = "Ready.", Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(71, 85, 105), UseMnemonic = false };
            pnlBody.Controls.Add(lblStatusMessage);
            prgLoading = new ProgressBar { Location = new Point(24, 480), Size = new Size(772, 5), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false };
            pnlBody.Controls.Add(prgLoading);

            var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(241, 245, 249) };
            pnlBottom.Paint += delegate(object s, PaintEventArgs e) {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240))) {
                    e.Graphics.DrawLine(pen, 0, 0, pnlBottom.Width, 0);
                }
            };

            btnOpenInProject = new PillButton { Text = "📂  Open in MS Project", Size = new Size(200, 34), Location = new Point(24, 13), NormalBackColor = Color.FromArgb(37, 99, 235), HoverBackColor = Color.FromArgb(29, 78, 216), PressedBackColor = Color.FromArgb(30, 64, 175), NormalForeColor = Color.White, Enabled = false };
            btnOpenInProject.Click += async delegate(object s, EventArgs e) { await OnOpenInProjectClickedAsync(); };

            btnSaveAs = new PillButton { Text = "💾  Save As...", Size = new Size(125, 34), Location = new Point(232, 13), NormalBackColor = Color.White, HoverBackColor = Color.FromArgb(241, 245, 249), NormalForeColor = Color.FromArgb(51, 65, 85), BorderColor = Color.FromArgb(203, 213, 225), BorderWidth = 1f, Enabled = false };
            btnSaveAs.Click += async delegate(object s, EventArgs e) { await OnSaveAsClickedAsync(); };

            btnCompareRevisions = new PillButton { Text = "⇄  Compare Revisions", Size = new Size(185, 34), Location = new Point(365, 13), NormalBackColor = EvtarelDesignTokens.BluePrimary, HoverBackColor = EvtarelDesignTokens.BlueHover, PressedBackColor = EvtarelDesignTokens.BlueHover, NormalForeColor = Color.White, BorderColor = EvtarelDesignTokens.BlueHover, BorderWidth = 1f, Enabled = false };
            btnCompareRevisions.Click += delegate(object s, EventArgs e) { OnCompareRevisionsClicked(); };

            btnClose = new PillButton { Text = "Close", Size = new Size(85, 34), Location = new Point(711, 13), NormalBackColor = Color.White, HoverBackColor = Color.FromArgb(241, 245, 249), NormalForeColor = Color.FromArgb(71, 85, 105), BorderColor = Color.FromArgb(203, 213, 225), BorderWidth = 1f };
            btnClose.Click += delegate(object s, EventArgs e) { Close(); };
            pnlBottom.Controls.Add(btnOpenInProject); pnlBottom.Controls.Add(btnSaveAs); pnlBottom.Controls.Add(btnCompareRevisions); pnlBottom.Controls.Add(btnClose);

            Action layoutBody = delegate()
            {
                int leftMargin = WinFormsDpiHelper.Scale(pnlBody, 24);
                int topMargin = WinFormsDpiHelper.Scale(pnlBody, 10);
                int gapHeight = WinFormsDpiHelper.Scale(pnlBody, 8);
                int bottomLabelGap = WinFormsDpiHelper.Scale(pnlBody, 4);
                int contentWidth = Math.Max(320, pnlBody.ClientSize.Width - leftMargin * 2);
                int bodyHeight = pnlBody.ClientSize.Height;

                pnlFilter.Location = new Point(leftMargin, topMargin);
                pnlFilter.Width = contentWidth;
                int filterPadding = WinFormsDpiHelper.Scale(pnlFilter, 12);
                int filterGap = WinFormsDpiHelper.Scale(pnlFilter, 8);
                int refreshLeft = pnlFilter.ClientSize.Width - filterPadding - btnRefresh.Width;
                int comboLeft = Math.Max(lblProjectTag.Right + filterGap, WinFormsDpiHelper.Scale(pnlFilter, 116));
                lblActiveScheduleInfo.Location = new Point(filterPadding, WinFormsDpiHelper.Scale(pnlFilter, 38));
                lblActiveScheduleInfo.Width = pnlFilter.ClientSize.Width - filterPadding * 2;
                btnRefresh.Location = new Point(refreshLeft, WinFormsDpiHelper.Scale(pnlFilter, 8));
                cboProjects.Location = new Point(comboLeft, btnRefresh.Top);
                cboProjects.Width = Math.Max(120, btnRefresh.Left - filterGap - comboLeft);

                int bottomBlockHeight = prgLoading.Height + bottomLabelGap + lblStatusMessage.Height + gapHeight + pnlDetails.Height + gapHeight + gapHeight;
                int contentTop = pnlFilter.Bottom + gapHeight;
                int tabHeight = Math.Max(WinFormsDpiHelper.Scale(pnlBody, 140), bodyHeight - contentTop - bottomBlockHeight);
                tabHistory.Location = new Point(leftMargin, contentTop);
                tabHistory.Size = new Size(contentWidth, tabHeight);

                pnlDetails.Location = new Point(leftMargin, tabHistory.Bottom + gapHeight);
                pnlDetails.Width = contentWidth;
                int detailsPadding = WinFormsDpiHelper.Scale(pnlDetails, 12);
                txtNotesDetail.Width = Math.Max(120, pnlDetails.ClientSize.Width - detailsPadding * 2);
                txtNotesDetail.Height = pnlDetails.ClientSize.Height - txtNotesDetail.Top - gapHeight;

                lblStatusMessage.Location = new Point(leftMargin, pnlDetails.Bottom + gapHeight);
                lblStatusMessage.Width = contentWidth;
                prgLoading.Location = new Point(leftMargin, lblStatusMessage.Bottom + bottomLabelGap);
                prgLoading.Width = contentWidth;
            };

            Action layoutBottomButtons = delegate()
            {
                int outerMargin = WinFormsDpiHelper.Scale(pnlBottom, 24);
                int gap = WinFormsDpiHelper.Scale(pnlBottom, 8);
                int buttonTop = Math.Max(4, (pnlBottom.ClientSize.Height - btnOpenInProject.Height) / 2);
                btnOpenInProject.Location = new Point(outerMargin, buttonTop);
                btnSaveAs.Location = new Point(btnOpenInProject.Right + gap, buttonTop);
                btnClose.Location = new Point(pnlBottom.ClientSize.Width - outerMargin - btnClose.Width, buttonTop);
                btnCompareRevisions.Location = new Point(btnSaveAs.Right + gap, buttonTop);
                int availableCompareWidth = Math.Max(WinFormsDpiHelper.Scale(pnlBottom, 130), btnClose.Left - gap - btnCompareRevisions.Left);
                int compareMaxWidth = Math.Min(WinFormsDpiHelper.Scale(pnlBottom, 210), availableCompareWidth);
                btnCompareRevisions.Width = compareMaxWidth;
            };

            pnlBody.SizeChanged += delegate(object s, EventArgs e) { layoutBody(); };
            pnlBottom.SizeChanged += delegate(object s, EventArgs e) { layoutBottomButtons(); };
            Controls.Add(pnlBody); Controls.Add(pnlBottom); Controls.Add(pnlHeader);
            Load += delegate(object s, EventArgs e) { WinFormsDpiHelper.ScaleListViewColumns(lstRevisions); WinFormsDpiHelper.ScaleListViewColumns(lstBackups); layoutBody(); layoutBottomButtons(); WinFormsDpiHelper.FitFormToWorkingArea(this, true); };
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) => { WinFormsDpiHelper.ScaleListViewColumns(lstRevisions); WinFormsDpiHelper.ScaleListViewColumns(lstBackups); layoutBody(); layoutBottomButtons(); WinFormsDpiHelper.FitFormToWorkingArea(this, true); });

            ResumeLayout(false); PerformLayout(); layoutBody(); layoutBottomButtons();
        }

        /// <summary>
        /// Loads the project list and picks the matching entry. If the call fails, the project list
        /// stays disabled and only Refresh is re-enabled, and with nothing selected Refresh comes
        /// back here.
        /// </summary>
        private async Task InitializeDataAsync()
        {
            try
            {
                prgLoading.Visible = true;
                lblStatusMessage.Text = "Fetching cloud projects...";
                cboProjects.Enabled = false;
                btnRefresh.Enabled = false;
                lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);

                var projects = await CloudSyncApiClient.GetProjectsAsync(null, null, true, true, true);
                var matchedProject = await CloudSyncApiClient.FindProjectForSchedulerProjectAsync(_project, projects);
                // Checked once, after both awaits, before any control is touched.
                if (IsDisposed) return;

                cboProjects.Items.Clear();
                foreach (var p in projects) cboProjects.Items.Add(p);
                prgLoading.Visible = false;
                // With an empty list the combo box stays disabled, so Refresh is the only way
                // forward.
                cboProjects.Enabled = projects.Count > 0;

                if (matchedProject != null)
                {
                    // Setting the selection fires SelectedIndexChanged, which starts the history
                    // load. With a match, that load writes the status text, so none is set here.
                    cboProjects.SelectedItem = matchedProject;
                }
                else
                {
                    lblStatusMessage.Text = projects.Count == 0
                        ? "No cloud projects are available. Use Refresh to retry."
                        : "Select a cloud project to view its history.";
                }
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                prgLoading.Visible = false;
                lblStatusMessage.Text = "Error: " + ex.Message;
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
            }
            finally
            {
                // Runs even after the early return on a disposed form, which is why it needs its
                // own guard.
                if (!IsDisposed)
                {
                    btnRefresh.Enabled = true;
                }
            }
        }

        private async Task LoadHistoryForSelectedProjectAsync()
        {
            // Ignores a project change during a download, so the list holding the chosen item is
            // not cleared under it.
            if (_downloadingRevision)
            {
                return;
            }

            var proj = cboProjects.SelectedItem as CloudProjectDto;
            if (proj == null) return;

            // Clears the lists and the history before the fetch, so rows from the previous project
            // cannot be acted on while the new one loads.
            int request = ++_historyRequest;
            _currentHistory = null;
            lstRevisions.Items.Clear();
            lstBackups.Items.Clear();
            lblActiveScheduleInfo.Text = "";
            txtNotesDetail.Clear();
            UpdateActionButtonsState();

            try
            {
                prgLoading.Visible = true;
                lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
                lblStatusMessage.Text = "Loading revision history for " + (proj.DisplayName ?? proj.FolderName) + "...";

                var history = await CloudSyncApiClient.GetProjectHistoryAsync(proj.FolderName, null, null, true);
                // Drops the reply if the form has closed or a newer request has started since this
                // one was sent.
                if (IsDisposed || request != _historyRequest) return;
                _currentHistory = history;

                lstRevisions.Items.Clear();
                foreach (var rev in _currentHistory.Revisions)
                {
                    var item = new ListViewItem(rev.RevisionCode);
                    item.SubItems.Add(string.IsNullOrEmpty(rev.CutoffDate) ? "-" : rev.CutoffDate);
                    item.SubItems.Add(string.IsNullOrWhiteSpace(rev.RevisionType) ? "-" : rev.RevisionType);
                    item.SubItems.Add(string.IsNullOrWhiteSpace(rev.PublishedBy) ? "-" : rev.PublishedBy);
                    item.SubItems.Add(FormatHistoryDate(rev.PublishedAt));
                    item.SubItems.Add(rev.DisplaySize);
                    item.SubItems.Add(rev.Notes ?? "");
                    // The record stored here is what the selection handlers and
                    // GetSelectedRevIdOrBackupName read back.
                    item.Tag = rev;
                    lstRevisions.Items.Add(item);
                }

                lstBackups.Items.Clear();
                foreach (var bak in _currentHistory.Backups)
                {
                    var item = new ListViewItem(bak.Filename);
                    item.SubItems.Add(bak.DisplaySize);
                    item.SubItems.Add(FormatHistoryDate(bak.ModifiedAt));
                    item.Tag = bak;
                    lstBackups.Items.Add(item);
                }

                // This text is reused as the first line of the detail box in the code below and in
                // the revision selection handler.
                lblActiveScheduleInfo.Text = !string.IsNullOrEmpty(_currentHistory.ActiveSchedule)
                    ? "Active: " + _currentHistory.ActiveSchedule : "No active file";

                prgLoading.Visible = false;
                lblStatusMessage.ForeColor = Color.FromArgb(22, 163, 74);
                // The Ctrl+Click tip appears only when at least two revisions exist to compare.
                lblStatusMessage.Text = _currentHistory.Revisions.Count >= 2
                    ? string.Format("Loaded {0} revisions, {1} backups. Tip: Ctrl+Click any 2 revisions to compare.",
                        _currentHistory.Revisions.Count, _currentHistory.Backups.Count)
                    : string.Format("Loaded {0} revisions, {1} backups.", _currentHistory.Revisions.Count, _currentHistory.Backups.Count);

                UpdateActionButtonsState();
                var hint = _currentHistory.Revisions.Count >= 2
                    ? "Select 1 revision to open/save, or Ctrl+Click any 2 revisions and click 'Compare Revisions'."
                    : "Select a revision or backup from above.";
                txtNotesDetail.Text = lblActiveScheduleInfo.Text + Environment.NewLine + hint;
            }
            catch (Exception ex)
            {
                // A stale failure is ignored so it cannot overwrite the status of a newer load.
                if (IsDisposed || request != _historyRequest)
                {
                    return;
                }

                prgLoading.Visible = false;
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = "Failed to load history: " + ex.Message;
            }
        }

        /// <summary>
        /// Compare needs at least two revisions with a positive Id. On the revisions tab, Open and
        /// Save need exactly one selected row, and Compare allows zero to two selected rows. On the
        /// backups tab, Open and Save need one backup, and Compare depends only on the revision
        /// count.
        /// </summary>
        private void UpdateActionButtonsState()
        {
            if (_downloadingRevision)
            {
                btnOpenInProject.Enabled = false;
                btnSaveAs.Enabled = false;
                btnCompareRevisions.Enabled = false;
                return;
            }

            bool hasRevisions = _currentHistory != null &&
                _currentHistory.Revisions != null &&
                _currentHistory.Revisions.Count(r => r != null && r.Id > 0) >= 2;

            // Index 0 is the revisions tab because it was added first.
            bool isRevisionsTabActive = tabHistory != null && tabHistory.SelectedIndex == 0;

            if (isRevisionsTabActive)
            {
                int selectedCount = lstRevisions != null ? lstRevisions.SelectedItems.Count : 0;
                btnOpenInProject.Enabled = (selectedCount == 1);
                btnSaveAs.Enabled = (selectedCount == 1);
                btnCompareRevisions.Enabled = hasRevisions && selectedCount <= 2;

                if (selectedCount == 2)
                {
                    var item0 = lstRevisions.SelectedItems[0].Tag as CloudRevisionDto;
                    var item1 = lstRevisions.SelectedItems[1].Tag as CloudRevisionDto;
                    CloudRevisionDto olderRev, newerRev;
                    // The label always shows the older revision first. For example, selecting Id
                    // 12 and then Id 7 shows Id 7's code before Id 12's.
                    OrderRevisionPair(item0, item1, out olderRev, out newerRev);
                    string codeA = (olderRev != null && !string.IsNullOrWhiteSpace(olderRev.RevisionCode)) ? olderRev.RevisionCode : "Rev A";
                    string codeB = (newerRev != null && !string.IsNullOrWhiteSpace(newerRev.RevisionCode)) ? newerRev.RevisionCode : "Rev B";
                    btnCompareRevisions.Text = "⇄  Compare (" + codeA + " vs " + codeB + ")";
                }
                else
                {
                    btnCompareRevisions.Text = "⇄  Compare Revisions";
                }
            }
            else
            {
                bool hasBackupSelection = lstBackups != null && lstBackups.SelectedItems.Count == 1;
                btnOpenInProject.Enabled = hasBackupSelection;
                btnSaveAs.Enabled = hasBackupSelection;
                btnCompareRevisions.Enabled = hasRevisions;
                btnCompareRevisions.Text = "⇄  Compare Revisions";
            }
        }

        /// <summary>
        /// Builds the detail text from the number of selected rows: full details for one, the
        /// ordered pair for two, and guidance otherwise.
        /// </summary>
        private void LstRevisions_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstRevisions.SelectedItems.Count == 1)
            {
                var dto = lstRevisions.SelectedItems[0].Tag as CloudRevisionDto;
                if (dto != null)
                {
                    txtNotesDetail.Text = lblActiveScheduleInfo.Text + Environment.NewLine +
                        "[" + dto.RevisionCode + "] Cutoff: " + DisplayValue(dto.CutoffDate) +
                        " | Type: " + DisplayValue(dto.RevisionType) + Environment.NewLine +
                        "Published: " + DisplayValue(dto.PublishedAt) + " | By: " + DisplayValue(dto.PublishedBy) +
                        " | " + dto.DisplaySize + Environment.NewLine +
                        "File: " + DisplayValue(dto.BackupFilename) + Environment.NewLine +
                        "Notes: " + DisplayValue(dto.Notes);
                }
            }
            else if (lstRevisions.SelectedItems.Count == 2)
            {
                var rev1 = lstRevisions.SelectedItems[0].Tag as CloudRevisionDto;
                var rev2 = lstRevisions.SelectedItems[1].Tag as CloudRevisionDto;
                CloudRevisionDto olderRev, newerRev;
                // Orders by Id so the baseline shown here matches what Compare will use.
                OrderRevisionPair(rev1, rev2, out olderRev, out newerRev);
                txtNotesDetail.Text = "Selected 2 revisions for comparison: [" +
                    (olderRev?.RevisionCode ?? "Rev A") + "] (Baseline) vs [" +
                    (newerRev?.RevisionCode ?? "Rev B") + "] (Compared). Click 'Compare' below.";
            }
            else if (lstRevisions.SelectedItems.Count > 2)
            {
                txtNotesDetail.Text = string.Format("Selected {0} revisions. Select 1 revision to open/save, or exactly 2 revisions to compare.",
                    lstRevisions.SelectedItems.Count);
            }
            else
            {
                txtNotesDetail.Text = "Select 1 revision to open/save, or Ctrl+Click any 2 revisions to compare.";
            }
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Shows null, empty or whitespace values as an em dash.
        /// </summary>
        private static string DisplayValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value;
        }

        /// <summary>
        /// Values of ten characters or fewer, such as a bare date, are returned unchanged. Longer
        /// values are parsed with the invariant culture and shown to the minute at their own
        /// offset, dropping the seconds. Values that cannot be parsed are shown raw.
        /// </summary>
        private static string FormatHistoryDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "—";
            if (value.Length <= 10) return value;

            DateTimeOffset parsed;
            return DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out parsed)
                    ? parsed.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                    : value;
        }

        private void LstBackups_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstBackups.SelectedItems.Count > 0)
            {
                var dto = lstBackups.SelectedItems[0].Tag as CloudBackupDto;
                if (dto != null)
                {
                    // Unlike the list column, the detail text shows ModifiedAt unformatted.
                    txtNotesDetail.Text = "[Backup File] " + dto.Filename + " (" + dto.DisplaySize + ") - Archived on " + dto.ModifiedAt;
                }
            }
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Requires at least two revisions in total, counting entries with a null or zero Id. With
        /// two rows selected, they are ordered by Id. With one selected, the next list entry is
        /// treated as the older one; for the last entry, the previous entry becomes the newer one.
        /// Example: with indexes 0 to 2 and index 2 selected, the older revision is index 2 and the
        /// newer is index 1. With zero or three or more rows selected, both revisions stay null.
        /// </summary>
        private void OnCompareRevisionsClicked()
        {
            if (_currentHistory == null || _currentHistory.Revisions == null || _currentHistory.Revisions.Count < 2)
            {
                EvtarelCornerToast.ShowInfo("Compare Revisions", "At least two cloud revisions are required to run a comparison.", IsHandleCreated ? this : WindowWrapper.GetProjectWindow(), 3200);
                return;
            }

            CloudRevisionDto olderRev = null;
            CloudRevisionDto newerRev = null;

            if (lstRevisions.SelectedItems.Count == 2)
            {
                var item0 = lstRevisions.SelectedItems[0].Tag as CloudRevisionDto;
                var item1 = lstRevisions.SelectedItems[1].Tag as CloudRevisionDto;
                OrderRevisionPair(item0, item1, out olderRev, out newerRev);
            }
            else if (lstRevisions.SelectedItems.Count == 1)
            {
                var selected = lstRevisions.SelectedItems[0].Tag as CloudRevisionDto;
                if (selected != null)
                {
                    // Matches by Id and takes the first hit, so duplicate Ids resolve to the
                    // earliest position.
                    int idx = _currentHistory.Revisions.FindIndex(r => r != null && r.Id == selected.Id);
                    if (idx >= 0 && idx + 1 < _currentHistory.Revisions.Count)
                    {
                        olderRev = _currentHistory.Revisions[idx + 1];
                        newerRev = selected;
                    }
                    else if (idx > 0)
                    {
                        olderRev = selected;
                        newerRev = _currentHistory.Revisions[idx - 1];
                    }
                }
            }

            string projName = !string.IsNullOrWhiteSpace(_currentHistory.DisplayName)
                ? _currentHistory.DisplayName
                : _currentHistory.ProjectFolder;

            // Falls back to the desktop scheduler's window when this form has no handle to own the
            // dialog.
            IWin32Window owner = IsHandleCreated ? this : WindowWrapper.GetProjectWindow();

            using (var compareForm = new CloudRevisionCompareDialog(
                projName,
                _currentHistory.Revisions,
                olderRev,
                newerRev))
            {
                WinFormsDpiHelper.ShowDialogOwned(compareForm, owner);
            }
        }

        /// <summary>
        /// The lower Id becomes the baseline, and equal Ids keep the order given. If either
        /// argument is null, both are returned as given.
        /// </summary>
        private static void OrderRevisionPair(CloudRevisionDto first, CloudRevisionDto second, out CloudRevisionDto olderBaseline, out CloudRevisionDto newerCompared)
        {
            if (first == null || second == null)
            {
                olderBaseline = first;
                newerCompared = second;
                return;
            }

            if (first.Id <= second.Id)
            {
                olderBaseline = first;
                newerCompared = second;
            }
            else
            {
                olderBaseline = second;
                newerCompared = first;
            }
        }

        /// <summary>
        /// Downloads the selected item into a per-project subfolder under local application data,
        /// opens it in the scheduler, and closes this form.
        /// </summary>
        private async Task OnOpenInProjectClickedAsync()
        {
            var history = _currentHistory;
            string suggestedFilename;
            string selectedItemId = GetSelectedRevIdOrBackupName(out suggestedFilename);
            // Stops a second click from starting a parallel download, and stops a click when
            // nothing is selected or loaded.
            if (_downloadingRevision || string.IsNullOrEmpty(selectedItemId) || history == null) return;

            string localPath;
            string pathValidationError;
            // Combines the base folder, the project folder and the suggested name. If the service
            // rejects the combination, it returns false with a message and nothing is downloaded.
            if (!PathValidationService.TryResolveManagedChildPath(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVTAREL.Scheduler", "CloudRevisions"),
                history.ProjectFolder,
                suggestedFilename ?? "Schedule_Revision.mpp",
                out localPath,
                out pathValidationError))
            {
                EvtarelLuxuryDialog.Show(
                    "Blocked unsafe cloud revision download path:\n\n" + pathValidationError,
                    "Security Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            var fileName = Path.GetFileName(localPath);

            try
            {
                SetRevisionDownloadInProgress(true);
                prgLoading.Visible = true;
                lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
                lblStatusMessage.Text = "Downloading " + fileName + " from cloud...";

                await CloudSyncApiClient.DownloadRevisionAsync(history.ProjectFolder, selectedItemId, localPath);
                // Records the cloud folder and project code for the downloaded file. Its
                // exceptions are ignored so a failure here does not stop the open.
                try { ProjectIdentityService.SaveMapping(localPath, history.ProjectFolder, null, history.ProjectCode, null, null, "history_download"); } catch { }

                // On this early return, the finally block still clears the download flag, and that
                // method tolerates a disposed form.
                if (IsDisposed) return;
                prgLoading.Visible = false;
                lblStatusMessage.ForeColor = Color.FromArgb(22, 163, 74);
                lblStatusMessage.Text = "Downloaded successfully! Opening in Microsoft Project...";

                // Passes only the path and the resource-pool prompt option. If there is no
                // application, the null-conditional skips the open but the success toast still
                // shows.
                Globals.ThisAddIn?.Application?.FileOpenEx(localPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.MSProject.PjPoolOpen.pjPromptPool, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                EvtarelCornerToast.ShowSuccess("Revision Opened", "Opened " + Path.GetFileName(localPath) + " in Microsoft Project.", WindowWrapper.GetProjectWindow(), 3400);
                // Closes only after the open call returns; the finally block then clears the flag.
                Close();
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                prgLoading.Visible = false;
                lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatusMessage.Text = "Download failed: " + ex.Message;
                EvtarelLuxuryDialog.Show("Unable to download revision file:\n\n" + ex.Message, "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetRevisionDownloadInProgress(false);
            }
        }

        /// <summary>
        /// Downloads the selected item to a path the user chooses, then stays open.
        /// </summary>
        private async Task OnSaveAsClickedAsync()
        {
            var history = _currentHistory;
            string suggestedFilename;
            string selectedItemId = GetSelectedRevIdOrBackupName(out suggestedFilename);
            if (_downloadingRevision || string.IsNullOrEmpty(selectedItemId) || history == null) return;

            // The suggested name comes from server data, so it is cleaned before it is offered as
            // the default file name.
            string fileNameToSave = PathValidationService.SanitizeFilename(suggestedFilename, "Schedule_Revision.mpp");
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Save Historical Project Schedule";
                sfd.Filter = "Microsoft Project Files (*.mpp)|*.mpp|All Files (*.*)|*.*";
                sfd.FileName = fileNameToSave;

                // Cancelling the file dialog leaves every state unchanged. The status text below
                // shows the cleaned default name, not the name the user chose.
                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        SetRevisionDownloadInProgress(true);
                        prgLoading.Visible = true;
                        lblStatusMessage.ForeColor = Color.FromArgb(37, 99, 235);
                        lblStatusMessage.Text = "Downloading " + fileNameToSave + "...";

                        await CloudSyncApiClient.DownloadRevisionAsync(history.ProjectFolder, selectedItemId, sfd.FileName);
                        try { ProjectIdentityService.SaveMapping(sfd.FileName, history.ProjectFolder, null, history.ProjectCode, null, null, "history_download"); } catch { }

                        if (IsDisposed) return;
                        prgLoading.Visible = false;
                        lblStatusMessage.ForeColor = Color.FromArgb(22, 163, 74);
                        lblStatusMessage.Text = "Saved to " + sfd.FileName;
                        EvtarelCornerToast.ShowSuccess("Save Successful", "Saved " + Path.GetFileName(sfd.FileName) + ".", this, 3400);
                    }
                    catch (Exception ex)
                    {
                        if (IsDisposed) return;
                        prgLoading.Visible = false;
                        lblStatusMessage.ForeColor = Color.FromArgb(220, 38, 38);
                        lblStatusMessage.Text = "Download failed: " + ex.Message;
                        EvtarelLuxuryDialog.Show("Failed to download file:\n\n" + ex.Message, "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        SetRevisionDownloadInProgress(false);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the flag even on a disposed form, so any pending reload check still sees it. The
        /// combo box is re-enabled only when it has items.
        /// </summary>
        private void SetRevisionDownloadInProgress(bool inProgress)
        {
            _downloadingRevision = inProgress;
            if (IsDisposed)
            {
                return;
            }

            cboProjects.Enabled = !inProgress && cboProjects.Items.Count > 0;
            btnRefresh.Enabled = !inProgress;
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Returns the download key: the revision Id as text, or the backup file name. The first
        /// selected row of the active tab is used, and the method returns null when that tab has no
        /// selection. Without a backup file name, the suggested name is built from the cutoff date
        /// without hyphens, the project code and the revision code. Example: no cutoff date, code
        /// P1 and revision R3 give "rev_P1_R3.mpp".
        /// </summary>
        private string GetSelectedRevIdOrBackupName(out string suggestedFilename)
        {
            suggestedFilename = "Schedule_Revision.mpp";

            if (tabHistory.SelectedTab == tabHistory.TabPages[0] && lstRevisions.SelectedItems.Count > 0)
            {
                var dto = lstRevisions.SelectedItems[0].Tag as CloudRevisionDto;
                if (dto != null)
                {
                    if (!string.IsNullOrEmpty(dto.BackupFilename))
                    {
                        suggestedFilename = dto.BackupFilename;
                    }
                    else
                    {
                        string cleanDate = (dto.CutoffDate ?? "rev").Replace("-", "");
                        suggestedFilename = cleanDate + "_" + (_currentHistory?.ProjectCode ?? "PROJECT") + "_" + dto.RevisionCode + ".mpp";
                    }
                    return dto.Id.ToString();
                }
            }
            else if (tabHistory.SelectedTab == tabHistory.TabPages[1] && lstBackups.SelectedItems.Count > 0)
            {
                var dto = lstBackups.SelectedItems[0].Tag as CloudBackupDto;
                if (dto != null)
                {
                    suggestedFilename = dto.Filename;
                    // For backups, the file name serves both as the identifier and as the
                    // suggested name.
                    return dto.Filename;
                }
            }
            return null;
        }
    }
}
