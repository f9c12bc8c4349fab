/*
 * Lets the user pick a baseline and a compared schedule revision from a supplied list, asks
 * ScheduleAnalyticsApiClient to compare them, and shows the result as KPI cards, a narrative line,
 * a status badge and a filterable grid. The constructor filters the revisions, builds the controls
 * and fills both pickers. Once the form is shown, it runs a comparison automatically if two
 * different revisions are preselected. RunCompareAsync stores the returned comparison in
 * _currentCompare, which RenderCompareSummary, BindFilteredDiffRows and the CSV export all read.
 * Filter pills, the search box and each new comparison rebind the grid from that stored data
 * without another request. A sign-in banner appears when the service reports that sign-in is
 * required, and its button retries the comparison after a successful login.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// Schedule revision compare dialog.
    /// Compares two cloud schedule revisions and surfaces schedule slips, additions, removals, and date shifts.
    /// </summary>
    public class CloudRevisionCompareDialog : Form
    {
        /// <summary>
        /// Wraps one revision for a ComboBox, which displays ToString, so DisplayText is what the
        /// user sees. Each picker gets its own wrapper instances for the same revisions.
        /// </summary>
        private sealed class RevisionChoiceItem
        {
            public CloudRevisionDto Revision { get; set; }
            /// <summary>
            /// Joins the code, an optional cutoff and an optional type. Example: Id 42 with a blank
            /// code, no cutoff and type "Update" gives "Rev #42 [Update]". A null Revision gives an
            /// empty string.
            /// </summary>
            public string DisplayText
            {
                get
                {
                    if (Revision == null) return string.Empty;
                    string code = string.IsNullOrWhiteSpace(Revision.RevisionCode)
                        ? "Rev #" + Revision.Id.ToString(CultureInfo.InvariantCulture)
                        : Revision.RevisionCode.Trim();
                    string cutoff = string.IsNullOrWhiteSpace(Revision.CutoffDate) ? string.Empty : " · " + Revision.CutoffDate.Trim();
                    string type = string.IsNullOrWhiteSpace(Revision.RevisionType) ? string.Empty : " [" + Revision.RevisionType.Trim() + "]";
                    return code + cutoff + type;
                }
            }

            public override string ToString()
            {
                return DisplayText;
            }
        }

        private readonly string _projectDisplayName;
        /// <summary>
        /// Holds only non-null revisions with a positive Id, in the caller's order. Both pickers
        /// are filled in this same order, so a picker index maps directly to an entry here.
        /// </summary>
        private readonly List<CloudRevisionDto> _revisions;
        /// <summary>
        /// Optional preselections. Only their Id is used to find a match in _revisions, so an
        /// object that is not in the list still selects the entry with the same Id.
        /// </summary>
        private readonly CloudRevisionDto _initialRevA;
        private readonly CloudRevisionDto _initialRevB;

        /// <summary>
        /// Holds the result of the last successful comparison and stays null until then. A failed
        /// comparison leaves the previous result in place.
        /// </summary>
        private CloudRevisionCompareDto _currentCompare;
        /// <summary>
        /// Blocks RunCompareAsync from starting again while a request is in flight; the finally
        /// block clears it.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Key of the selected filter pill. CHANGES hides UNCHANGED rows, and any key that
        /// FilterDiffItems does not recognise behaves the same way.
        /// </summary>
        private string _activeFilter = "CHANGES";
        /// <summary>
        /// Maps filter keys to their pills case-insensitively, so UpdateFilterPillStyles can
        /// highlight the one equal to _activeFilter.
        /// </summary>
        private readonly Dictionary<string, PillButton> _filterButtons = new Dictionary<string, PillButton>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Its token is passed to every comparison request. Dispose cancels it so that an
        /// outstanding request is signalled when the window goes away.
        /// </summary>
        private CancellationTokenSource _cts;

        // Controls
        private Label lblTitle;
        /// <summary>
        /// Shows the overall status from the last comparison; ApplyOverallStatusBadge sets its text
        /// and colors.
        /// </summary>
        private Label lblOverallBadge;
        /// <summary>
        /// Hidden until a comparison reports that sign-in is required. It is hidden again when a
        /// new comparison starts or after a successful sign-in.
        /// </summary>
        private Panel pnlAuthBanner;
        private Label lblAuthBannerText;
        private PillButton btnSignInSuite;

        private ComboBox cboRevA;
        private ComboBox cboRevB;
        private PillButton btnSwap;
        private PillButton btnCompare;

        /// <summary>
        /// Value and caption labels for the six KPI cards. CreateKpiCard assigns them through out
        /// parameters, and RenderCompareSummary fills them.
        /// </summary>
        private Label lblKpiFinishVal, lblKpiFinishSub;
        private Label lblKpiAddedVal, lblKpiAddedSub;
        private Label lblKpiRemovedVal, lblKpiRemovedSub;
        private Label lblKpiModifiedVal, lblKpiModifiedSub;
        private Label lblKpiCriticalVal, lblKpiCriticalSub;
        private Label lblKpiChurnVal, lblKpiChurnSub;
        private Label lblExecutiveSummary;

        private TextBox txtSearch;
        private DataGridView gridDiff;

        private Label lblStatus;
        private ProgressBar prgBusy;
        private PillButton btnExportCsv;
        private PillButton btnClose;

        /// <summary>
        /// A null or blank project name falls back to a default title, and a null revision list
        /// yields empty pickers. InitializeComponent must run before PopulateRevisionPickers,
        /// because the latter fills the combo boxes and may disable btnCompare.
        /// </summary>
        public CloudRevisionCompareDialog(string projectDisplayName, IEnumerable<CloudRevisionDto> availableRevisions, CloudRevisionDto initialRevA = null, CloudRevisionDto initialRevB = null)
        {
            _projectDisplayName = string.IsNullOrWhiteSpace(projectDisplayName) ? "Cloud Project" : projectDisplayName.Trim();
            _revisions = availableRevisions != null
                ? availableRevisions.Where(r => r != null && r.Id > 0).ToList()
                : new List<CloudRevisionDto>();

            _initialRevA = initialRevA;
            _initialRevB = initialRevB;

            // Created once per dialog and never replaced, so every comparison shares this token.
            _cts = new CancellationTokenSource();

            InitializeComponent();
            PopulateRevisionPickers();

            // The automatic compare waits for Shown so the window is visible and owns a handle
            // before the request starts. It is skipped when both pickers hold the same revision,
            // as happens when only one revision exists.
            Shown += async (s, e) =>
            {
                if (GetSelectedRevision(cboRevA) != null && GetSelectedRevision(cboRevB) != null && GetSelectedRevision(cboRevA).Id != GetSelectedRevision(cboRevB).Id)
                {
                    await RunCompareAsync();
                }
            };
        }

        /// <summary>
        /// Cancels before disposing so any awaited request receives the signal. Exceptions from
        /// cancellation are swallowed so base.Dispose always runs. Setting _cts to null makes later
        /// requests fall back to CancellationToken.None.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (_cts != null)
                    {
                        _cts.Cancel();
                        _cts.Dispose();
                        _cts = null;
                    }
                }
                catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds every control in code. Docked panels are added body first and header last because
        /// the last-added control docks first: the header takes the top edge, the sign-in banner
        /// sits under it, the footer takes the bottom and the body fills the rest. Swap exchanges
        /// the two picker indices, the search box rebinds the grid on every keystroke, and Escape
        /// clicks Close. When the body is narrower than 840 scaled pixels, the six KPI cards move
        /// into two rows of three, each spanning two columns, and the KPI row grows from 84 to 160
        /// scaled units.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Text = "EVTAREL Cloud — Schedule Revision Compare";
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            ClientSize = new Size(1100, 740);
            MinimumSize = new Size(700, 560);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = EvtarelDesignTokens.GreyCanvas;
            DoubleBuffered = true;

            // =====================================================
            // 1. Header Panel
            // =====================================================
            Panel pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = EvtarelDesignTokens.GreySurface,
                Padding = new Padding(20, 10, 20, 8)
            };
            pnlHeader.Paint += (s, e) =>
            {
                using (var pen = new Pen(EvtarelDesignTokens.GreyBorder, 1))
                    e.Graphics.DrawLine(pen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
            };

            TableLayoutPanel headerRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = EvtarelDesignTokens.GreySurface
            };
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            FlowLayoutPanel headerLeft = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = EvtarelDesignTokens.GreySurface,
                Margin = new Padding(0)
            };
            Label lblEyebrow = new Label
            {
                Text = "CLOUD REVISION COMPARISON ENGINE",
                AutoSize = true,
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.BluePrimary,
                BackColor = EvtarelDesignTokens.BluePillBg,
                Padding = new Padding(6, 2, 6, 2),
                Margin = new Padding(0, 0, 0, 3),
                UseMnemonic = false
            };
            lblTitle = new Label
            {
                Text = "Cloud Revision Compare — " + _projectDisplayName,
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                Margin = new Padding(0),
                UseMnemonic = false
            };
            headerLeft.Controls.Add(lblEyebrow);
            headerLeft.Controls.Add(lblTitle);

            headerLeft.SizeChanged += (s, e) => lblTitle.Size = new Size(headerLeft.ClientSize.Width, lblTitle.PreferredHeight);

            Panel headerRight = new Panel
            {
                AutoSize = true,
                Anchor = AnchorStyles.Right,
                BackColor = EvtarelDesignTokens.GreySurface,
                Padding = new Padding(8, 10, 0, 0)
            };
            lblOverallBadge = new Label
            {
                Text = "Select 2 Revisions",
                AutoSize = true,
                MinimumSize = new Size(140, 30),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                BackColor = EvtarelDesignTokens.GreyElevated,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(12, 5, 12, 5),
                UseMnemonic = false
            };
            headerRight.Controls.Add(lblOverallBadge);

            headerRow.Controls.Add(headerLeft, 0, 0);
            headerRow.Controls.Add(headerRight, 1, 0);
            pnlHeader.Controls.Add(headerRow);

            // =====================================================
            // 2. Auth Banner Panel
            // =====================================================
            pnlAuthBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 54,
                BackColor = EvtarelDesignTokens.BluePillBg,
                Padding = new Padding(18, 8, 18, 8),
                Visible = false
            };
            pnlAuthBanner.Paint += (s, e) =>
            {
                using (var pen = new Pen(EvtarelDesignTokens.BlueBorder, 1))
                    e.Graphics.DrawLine(pen, 0, pnlAuthBanner.Height - 1, pnlAuthBanner.Width, pnlAuthBanner.Height - 1);
            };

            TableLayoutPanel authRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = EvtarelDesignTokens.BluePillBg
            };
            authRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            authRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            authRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            lblAuthBannerText = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };

            btnSignInSuite = new PillButton
            {
                Text = "Sign In to EVTAREL Suite",
                Size = new Size(165, 32),
                NormalBackColor = EvtarelDesignTokens.BluePrimary,
                HoverBackColor = EvtarelDesignTokens.BlueHover,
                PressedBackColor = EvtarelDesignTokens.BlueHover,
                NormalForeColor = Color.White,
                Margin = new Padding(12, 2, 0, 2)
            };
            btnSignInSuite.Click += async (s, e) => await OnSignInSuiteClickedAsync();

            authRow.Controls.Add(lblAuthBannerText, 0, 0);
            authRow.Controls.Add(btnSignInSuite, 1, 0);
            pnlAuthBanner.Controls.Add(authRow);

            // =====================================================
            // 3. Footer status strip
            // =====================================================
            Panel pnlFooter = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = EvtarelDesignTokens.GreySurface,
                Padding = new Padding(18, 10, 18, 10)
            };
            pnlFooter.Paint += (s, e) =>
            {
                using (var pen = new Pen(EvtarelDesignTokens.GreyBorder, 1))
                    e.Graphics.DrawLine(pen, 0, 0, pnlFooter.Width, 0);
            };

            TableLayoutPanel footerRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = EvtarelDesignTokens.GreySurface
            };
            footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footerRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Select two revisions and click Compare.",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseMnemonic = false
            };
            prgBusy = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 28,
                Margin = new Padding(8, 10, 12, 10),
                Visible = false
            };
            btnExportCsv = new PillButton
            {
                Text = "Export CSV",
                Size = new Size(106, 34),
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyBorder,
                PressedBackColor = EvtarelDesignTokens.GreyBorderStrong,
                NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1,
                Margin = new Padding(4, 1, 6, 1),
                Enabled = false
            };
            btnExportCsv.Click += BtnExportCsv_Click;

            btnClose = new PillButton
            {
                Text = "Close",
                Size = new Size(90, 34),
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyBorder,
                PressedBackColor = EvtarelDesignTokens.GreyBorderStrong,
                NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1,
                Margin = new Padding(2, 1, 0, 1)
            };
            btnClose.Click += (s, e) => Close();

            footerRow.Controls.Add(lblStatus, 0, 0);
            footerRow.Controls.Add(prgBusy, 1, 0);
            footerRow.Controls.Add(btnExportCsv, 2, 0);
            footerRow.Controls.Add(btnClose, 3, 0);
            pnlFooter.Controls.Add(footerRow);

            // =====================================================
            // 4. Body Layout
            // =====================================================
            Panel body = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = EvtarelDesignTokens.GreyCanvas,
                Padding = new Padding(16, 10, 16, 10)
            };

            TableLayoutPanel bodyLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = EvtarelDesignTokens.GreyCanvas
            };
            bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
            bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            bodyLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            bodyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // -- 4a. Revision Pickers Card
            Panel pickerCard = CreateCardPanel(new Padding(10, 6, 10, 6));
            TableLayoutPanel pickerGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                BackColor = EvtarelDesignTokens.GreySurface
            };
            pickerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pickerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            pickerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pickerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pickerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            pickerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pickerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label lblRevA = new Label
            {
                Text = "Baseline (Rev A):",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                Margin = new Padding(0, 0, 6, 0),
                UseMnemonic = false
            };
            cboRevA = new ComboBox
            {
                Dock = DockStyle.Fill,
                AccessibleName = "Baseline revision",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 5, 8, 5)
            };

            btnSwap = new PillButton
            {
                Text = "⇄ Swap",
                Size = new Size(78, 30),
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyBorder,
                PressedBackColor = EvtarelDesignTokens.GreyBorderStrong,
                NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1,
                Margin = new Padding(0, 3, 10, 3)
            };
            btnSwap.Click += (s, e) =>
            {
                int idxA = cboRevA.SelectedIndex;
                int idxB = cboRevB.SelectedIndex;
                cboRevA.SelectedIndex = idxB;
                cboRevB.SelectedIndex = idxA;
            };

            Label lblRevB = new Label
            {
                Text = "Compared (Rev B):",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                Margin = new Padding(0, 0, 6, 0),
                UseMnemonic = false
            };
            cboRevB = new ComboBox
            {
                Dock = DockStyle.Fill,
                AccessibleName = "Target revision",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 5, 10, 5)
            };

            btnCompare = new PillButton
            {
                Text = "Compare",
                Size = new Size(106, 32),
                NormalBackColor = EvtarelDesignTokens.BluePrimary,
                HoverBackColor = EvtarelDesignTokens.BlueHover,
                PressedBackColor = EvtarelDesignTokens.BlueHover,
                NormalForeColor = Color.White,
                Margin = new Padding(0, 2, 0, 2)
            };
            btnCompare.Click += async (s, e) => await RunCompareAsync();

            pickerGrid.Controls.Add(lblRevA, 0, 0);
            pickerGrid.Controls.Add(cboRevA, 1, 0);
            pickerGrid.Controls.Add(btnSwap, 2, 0);
            pickerGrid.Controls.Add(lblRevB, 3, 0);
            pickerGrid.Controls.Add(cboRevB, 4, 0);
            pickerGrid.Controls.Add(btnCompare, 5, 0);
            pickerCard.Controls.Add(pickerGrid);
            bodyLayout.Controls.Add(pickerCard, 0, 0);

            // -- 4b. KPI Summary Cards
            TableLayoutPanel kpiGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 2,
                BackColor = EvtarelDesignTokens.GreyCanvas,
                Margin = new Padding(0, 8, 0, 0)
            };
            for (int i = 0; i < 6; i++) kpiGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 6F));
            kpiGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            kpiGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 0F));

            kpiGrid.Controls.Add(CreateKpiCard("FINISH SHIFT", EvtarelDesignTokens.BluePrimary, out lblKpiFinishVal, out lblKpiFinishSub), 0, 0);
            kpiGrid.Controls.Add(CreateKpiCard("ADDED TASKS", EvtarelDesignTokens.GreenPrimary, out lblKpiAddedVal, out lblKpiAddedSub), 1, 0);
            kpiGrid.Controls.Add(CreateKpiCard("REMOVED TASKS", Color.FromArgb(185, 28, 28), out lblKpiRemovedVal, out lblKpiRemovedSub), 2, 0);
            kpiGrid.Controls.Add(CreateKpiCard("MODIFIED / SHIFTED", EvtarelDesignTokens.BluePrimary, out lblKpiModifiedVal, out lblKpiModifiedSub), 3, 0);
            kpiGrid.Controls.Add(CreateKpiCard("CRITICAL PATH", EvtarelDesignTokens.GreyPrimary, out lblKpiCriticalVal, out lblKpiCriticalSub), 4, 0);
            kpiGrid.Controls.Add(CreateKpiCard("CHURN / MILESTONES", EvtarelDesignTokens.GreyPrimary, out lblKpiChurnVal, out lblKpiChurnSub), 5, 0);
            bodyLayout.Controls.Add(kpiGrid, 0, 1);
            var comparisonCards = kpiGrid.Controls.Cast<Control>().ToArray();
            bool compactKpis = false;
            void ApplyResponsiveKpis()
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(kpiGrid);
                bool compact = bodyLayout.ClientSize.Width < WinFormsDpiHelper.Scale(scale, 840);
                if (compact == compactKpis) return;
                compactKpis = compact;
                bodyLayout.SuspendLayout();
                kpiGrid.SuspendLayout();
                for (int index = 0; index < comparisonCards.Length; index++)
                {
                    var card = comparisonCards[index];
                    int row = compact ? index / 3 : 0;
                    int column = compact ? (index % 3) * 2 : index;
                    kpiGrid.SetCellPosition(card, new TableLayoutPanelCellPosition(column, row));
                    kpiGrid.SetColumnSpan(card, compact ? 2 : 1);
                    card.Margin = new Padding(
                        WinFormsDpiHelper.Scale(scale, 4),
                        row == 0 ? 0 : WinFormsDpiHelper.Scale(scale, 6),
                        WinFormsDpiHelper.Scale(scale, 4),
                        0);
                }
                kpiGrid.RowStyles[1].Height = compact ? 100F : 0F;
                bodyLayout.RowStyles[1].Height = WinFormsDpiHelper.ScaleF(scale, compact ? 160F : 84F);
                kpiGrid.ResumeLayout();
                bodyLayout.ResumeLayout();
            }
            bodyLayout.SizeChanged += (s, e) => ApplyResponsiveKpis();

            // -- 4c. Executive narrative block
            Panel narrativeCard = CreateCardPanel(new Padding(12, 6, 12, 6));
            narrativeCard.Margin = new Padding(0, 8, 0, 0);
            lblExecutiveSummary = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Select two revisions above to view schedule variance narrative, added/removed scope, date shifts, and progress deltas.",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseMnemonic = false
            };
            narrativeCard.Controls.Add(lblExecutiveSummary);
            bodyLayout.Controls.Add(narrativeCard, 0, 2);

            // -- 4d. Search bar & filter chips row
            FlowLayoutPanel toolbarFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = EvtarelDesignTokens.GreyCanvas,
                Margin = new Padding(0, 8, 0, 0),
                Padding = new Padding(0, 2, 0, 2)
            };

            AddFilterPill(toolbarFlow, "CHANGES", "All Changes");
            AddFilterPill(toolbarFlow, "ADDED", "Added");
            AddFilterPill(toolbarFlow, "DELETED", "Removed");
            AddFilterPill(toolbarFlow, "DELAYED", "Delayed");
            AddFilterPill(toolbarFlow, "AHEAD", "Ahead");
            AddFilterPill(toolbarFlow, "PROGRESS", "Progress Δ");
            AddFilterPill(toolbarFlow, "MILESTONES", "Milestones");
            AddFilterPill(toolbarFlow, "ALL", "All Tasks");

            UpdateFilterPillStyles();

            Panel searchCardWrapper = CreateCardPanel(new Padding(8, 5, 8, 4));
            searchCardWrapper.Dock = DockStyle.None;
            searchCardWrapper.Size = new Size(230, 28);
            searchCardWrapper.Margin = new Padding(0, 1, 0, 1);

            Label lblSearchIcon = new Label
            {
                Text = "🔍",
                Dock = DockStyle.Left,
                Width = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                UseMnemonic = false
            };
            txtSearch = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                AccessibleName = "Search revision differences",
                BackColor = EvtarelDesignTokens.GreySurface,
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                Font = new Font("Segoe UI", 9F)
            };
            txtSearch.TextChanged += (s, e) => BindFilteredDiffRows();

            searchCardWrapper.Controls.Add(txtSearch);
            searchCardWrapper.Controls.Add(lblSearchIcon);
            toolbarFlow.Controls.Add(searchCardWrapper);

            bodyLayout.Controls.Add(toolbarFlow, 0, 3);

            // -- 4e. Data Grid
            Panel gridCard = CreateCardPanel(new Padding(6));
            gridCard.Margin = new Padding(0, 8, 0, 0);
            gridDiff = CreateDiffGrid();
            gridCard.Controls.Add(gridDiff);
            bodyLayout.Controls.Add(gridCard, 0, 4);

            body.Controls.Add(bodyLayout);

            Controls.Add(body);
            Controls.Add(pnlFooter);
            Controls.Add(pnlAuthBanner);
            Controls.Add(pnlHeader);

            CancelButton = btnClose;
            void ApplyDpiScaling()
            {
                WinFormsDpiHelper.ScaleDataGridView(gridDiff);
                WinFormsDpiHelper.ScaleComboBox(cboRevA, 0, 320, 0);
                WinFormsDpiHelper.ScaleComboBox(cboRevB, 0, 320, 0);
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
                ApplyResponsiveKpis();
            }
            Load += (s, e) => ApplyDpiScaling();
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) => ApplyDpiScaling());

            ResumeLayout(false);
            PerformLayout();
            ApplyResponsiveKpis();
        }

        /// <summary>
        /// The width grows with the label length but never drops below 72: "All Changes" has 11
        /// characters, so 11*7+22 = 99, while "Added" gives 57 and is raised to 72. A click stores
        /// the key, restyles every pill and rebinds the grid from the stored comparison without a
        /// new request.
        /// </summary>
        private void AddFilterPill(FlowLayoutPanel host, string key, string label)
        {
            PillButton btn = new PillButton
            {
                Text = label,
                Size = new Size(Math.Max(72, label.Length * 7 + 22), 28),
                Margin = new Padding(0, 0, 6, 0),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                BorderWidth = 1F
            };
            btn.Click += (s, e) =>
            {
                _activeFilter = key;
                UpdateFilterPillStyles();
                BindFilteredDiffRows();
            };
            _filterButtons[key] = btn;
            host.Controls.Add(btn);
        }

        /// <summary>
        /// Highlights the pill whose key equals _activeFilter, ignoring case, and resets all the
        /// others. Invalidate is called so each pill repaints with its new colors.
        /// </summary>
        private void UpdateFilterPillStyles()
        {
            foreach (var kvp in _filterButtons)
            {
                bool active = string.Equals(kvp.Key, _activeFilter, StringComparison.OrdinalIgnoreCase);
                PillButton btn = kvp.Value;
                if (active)
                {
                    btn.NormalBackColor = EvtarelDesignTokens.BluePrimary;
                    btn.HoverBackColor = EvtarelDesignTokens.BlueHover;
                    btn.PressedBackColor = EvtarelDesignTokens.BlueHover;
                    btn.NormalForeColor = Color.White;
                    btn.BorderColor = EvtarelDesignTokens.BluePrimary;
                }
                else
                {
                    btn.NormalBackColor = EvtarelDesignTokens.GreySurface;
                    btn.HoverBackColor = EvtarelDesignTokens.GreyElevated;
                    btn.PressedBackColor = EvtarelDesignTokens.GreyBorder;
                    btn.NormalForeColor = EvtarelDesignTokens.GreyPrimary;
                    btn.BorderColor = EvtarelDesignTokens.GreyBorderStrong;
                }
                btn.Invalidate();
            }
        }

        /// <summary>
        /// Fills both pickers from _revisions in the same order and chooses the starting
        /// selections. The fallbacks keep the two sides different whenever at least two revisions
        /// exist.
        /// </summary>
        private void PopulateRevisionPickers()
        {
            cboRevA.Items.Clear();
            cboRevB.Items.Clear();

            for (int i = 0; i < _revisions.Count; i++)
            {
                var chiA = new RevisionChoiceItem { Revision = _revisions[i] };
                var chiB = new RevisionChoiceItem { Revision = _revisions[i] };
                cboRevA.Items.Add(chiA);
                cboRevB.Items.Add(chiB);
            }

            // With no revisions, both pickers stay empty with no selection. Compare stays disabled
            // because RunCompareAsync returns before reaching the block that re-enables it.
            if (_revisions.Count == 0)
            {
                btnCompare.Enabled = false;
                return;
            }

            int indexA = -1;
            int indexB = -1;

            // Matching is by Id. A preselection that is not in the list leaves its index at -1.
            if (_initialRevA != null)
            {
                indexA = _revisions.FindIndex(r => r.Id == _initialRevA.Id);
            }
            if (_initialRevB != null)
            {
                indexB = _revisions.FindIndex(r => r.Id == _initialRevB.Id);
            }

            // When neither preselection is found and there are two or more revisions, the first
            // entry becomes Rev B and the second Rev A. With a single revision both pickers show
            // it, so the automatic compare is skipped.
            if (indexA < 0 && indexB < 0)
            {
                // Default: Compared is the first revision and Baseline the second, if available
                if (_revisions.Count >= 2)
                {
                    indexB = 0;
                    indexA = 1;
                }
                else
                {
                    indexA = 0;
                    indexB = 0;
                }
            }
            else if (indexA >= 0 && indexB < 0)
            {
                // When only Rev A is found, Rev B takes the first entry, or the second if Rev A is
                // itself the first. Example: with three revisions, Rev A at index 0 gives Rev B
                // index 1, and Rev A at index 2 gives Rev B index 0.
                indexB = indexA == 0 && _revisions.Count > 1 ? 1 : 0;
            }
            else if (indexB >= 0 && indexA < 0)
            {
                // Applies the same rule, mirrored, when only Rev B was found.
                indexA = indexB == 0 && _revisions.Count > 1 ? 1 : 0;
            }

            // Clamping keeps each index inside the item range. If both preselections resolve to
            // the same revision, both pickers show it and the user must change one.
            cboRevA.SelectedIndex = Math.Max(0, Math.Min(cboRevA.Items.Count - 1, indexA));
            cboRevB.SelectedIndex = Math.Max(0, Math.Min(cboRevB.Items.Count - 1, indexB));
        }

        /// <summary>
        /// Checks the two selections and locks the controls. It then awaits the service call and
        /// updates either the sign-in banner, an error dialog, or the KPI cards, grid and status
        /// line. Control updates after the await rely on it resuming on the UI thread.
        /// </summary>
        private async Task RunCompareAsync()
        {
            // Drops a second call while one is running, such as a Compare click during the
            // automatic compare.
            if (_isLoading) return;

            CloudRevisionDto revA = GetSelectedRevision(cboRevA);
            CloudRevisionDto revB = GetSelectedRevision(cboRevB);

            if (revA == null || revB == null)
            {
                lblStatus.Text = "Please select two cloud revisions to compare.";
                return;
            }
            // Refuses to compare a revision with itself by showing a toast. The controls and the
            // previous result are left untouched.
            if (revA.Id == revB.Id)
            {
                EvtarelCornerToast.ShowInfo(
                    "Cloud Revision Compare",
                    "Please choose two different revisions (Baseline Rev A vs Compared Rev B).",
                    ResolveOwner(),
                    3200);
                return;
            }

            // The flag is set before the await so that re-entry is blocked. Export stays disabled
            // until a new result arrives, because the finally block re-enables only Compare and
            // Swap.
            _isLoading = true;
            btnCompare.Enabled = false;
            btnSwap.Enabled = false;
            btnExportCsv.Enabled = false;
            pnlAuthBanner.Visible = false;
            prgBusy.Visible = true;
            // A null RevisionCode is shown as "Rev " followed by the Id.
            lblStatus.Text = string.Format(CultureInfo.InvariantCulture, "Comparing {0} vs {1} on EVTAREL Cloud...",
                revA.RevisionCode ?? ("Rev " + revA.Id),
                revB.RevisionCode ?? ("Rev " + revB.Id));

            try
            {
                // Sends both Ids and codes with the dialog token. A null _cts, as after Dispose,
                // falls back to CancellationToken.None.
                var result = await ScheduleAnalyticsApiClient.CompareCloudRevisionsAsync(
                    revA.Id, revB.Id, revA.RevisionCode, revB.RevisionCode, _cts?.Token ?? CancellationToken.None);

                // The window may have closed during the await; returning here avoids touching
                // disposed controls. The finally block repeats this check.
                if (IsDisposed || Disposing) return;

                // The sign-in case is checked before Success, so it shows the banner with the
                // service message instead of an error dialog.
                if (result.RequiresSuiteSignIn)
                {
                    lblAuthBannerText.Text = result.ErrorMessage;
                    pnlAuthBanner.Visible = true;
                    lblStatus.Text = "EVTAREL Suite sign-in required to compare cloud revisions.";
                    return;
                }

                // A successful call with no data is treated as a failure. Permission-denied
                // failures get a warning icon and all others an error icon. The previous grid rows
                // and KPI values stay on screen.
                if (!result.Success || result.Data == null)
                {
                    lblStatus.Text = "Compare failed: " + result.ErrorMessage;
                    EvtarelLuxuryDialog.Show(
                        ResolveOwner(),
                        result.ErrorMessage,
                        "Cloud Revision Compare",
                        MessageBoxButtons.OK,
                        result.IsPermissionDenied ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
                    return;
                }

                // Stored first, because BindFilteredDiffRows and the export read _currentCompare
                // rather than the local result.
                _currentCompare = result.Data;
                RenderCompareSummary(_currentCompare);
                BindFilteredDiffRows();
                // Export is offered only when the diff list has entries. The status line uses 0
                // for a missing variance, and reports the diff list size as the total.
                btnExportCsv.Enabled = _currentCompare.TasksDiff != null && _currentCompare.TasksDiff.Count > 0;
                
                lblStatus.Text = string.Format(CultureInfo.InvariantCulture, "Compared {0} vs {1}: {2} changed task(s) out of {3} total.",
                    _currentCompare.LabelA,
                    _currentCompare.LabelB,
                    _currentCompare.Variance != null ? _currentCompare.Variance.TotalChangedTasks : 0,
                    _currentCompare.TasksDiff != null ? _currentCompare.TasksDiff.Count : 0);
            }
            catch (Exception ex)
            {
                // Error UI is shown only while the window is still alive; an exception after
                // closing is swallowed.
                if (!IsDisposed && !Disposing)
                {
                    lblStatus.Text = "Error: " + ex.Message;
                    EvtarelLuxuryDialog.Show(
                        ResolveOwner(),
                        "An unexpected error occurred while comparing revisions:\n\n" + ex.Message,
                        "Cloud Revision Compare",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Always reset so a later compare can run, even after a failure. Controls are
                // re-enabled only if the window still exists.
                _isLoading = false;
                if (!IsDisposed && !Disposing)
                {
                    prgBusy.Visible = false;
                    btnCompare.Enabled = true;
                    btnSwap.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Gets the current suite server address and hands it to LicenseService for an interactive
        /// login owned by this window. The comparison is rerun only if the session was restored and
        /// the window is still open. ConfigureAwait(true) keeps the continuation on the UI thread,
        /// which the control updates after it need.
        /// </summary>
        private async Task OnSignInSuiteClickedAsync()
        {
            var auth = ScheduleAnalyticsApiClient.GetEffectiveSuiteAuth();
            bool restored = await LicenseService.Instance.HandleUnauthorizedAsync(
                auth.ServerUrl,
                ResolveOwner(),
                "Sign in with your EVTAREL Suite account to compare cloud schedule revisions.",
                allowInteractivePrompt: true).ConfigureAwait(true);

            if (restored && !IsDisposed && !Disposing)
            {
                pnlAuthBanner.Visible = false;
                await RunCompareAsync();
            }
        }

        /// <summary>
        /// Replaces a missing variance or side summary with an empty object, so every KPI still
        /// renders using those types' default values.
        /// </summary>
        private void RenderCompareSummary(CloudRevisionCompareDto cmp)
        {
            RevisionCompareVarianceDto v = cmp.Variance ?? new RevisionCompareVarianceDto();
            RevisionSideSummaryDto sideA = cmp.RevA ?? new RevisionSideSummaryDto();
            RevisionSideSummaryDto sideB = cmp.RevB ?? new RevisionSideSummaryDto();

            // KPI Finish Shift
            if (v.FinishDateDeltaDays.HasValue)
            {
                // A positive shift means Rev B finishes later. Example: 5 gives "+5 d", -3 gives
                // "-3 d" and 0 gives "0 d", each sign with its own color. A missing value shows
                // "-" in the subtext color.
                int shift = v.FinishDateDeltaDays.Value;
                lblKpiFinishVal.Text = shift > 0 ? "+" + shift + " d" : (shift < 0 ? shift + " d" : "0 d");
                lblKpiFinishVal.ForeColor = shift > 0 ? Color.FromArgb(185, 28, 28) : (shift < 0 ? EvtarelDesignTokens.GreenPrimary : EvtarelDesignTokens.BluePrimary);
            }
            else
            {
                lblKpiFinishVal.Text = "-";
                lblKpiFinishVal.ForeColor = EvtarelDesignTokens.GreySubtext;
            }
            lblKpiFinishSub.Text = string.Format(CultureInfo.InvariantCulture, "{0} → {1}",
                string.IsNullOrWhiteSpace(sideA.Finish) ? "-" : sideA.Finish,
                string.IsNullOrWhiteSpace(sideB.Finish) ? "-" : sideB.Finish);

            // KPI Added Tasks
            lblKpiAddedVal.Text = "+" + v.TasksAddedCount.ToString(CultureInfo.InvariantCulture);
            // The added and removed captions fall back to "Rev B" and "Rev A" when the comparison
            // labels are blank.
            lblKpiAddedSub.Text = "New tasks in " + (string.IsNullOrWhiteSpace(cmp.LabelB) ? "Rev B" : cmp.LabelB);

            // KPI Removed Tasks
            lblKpiRemovedVal.Text = "-" + v.TasksDeletedCount.ToString(CultureInfo.InvariantCulture);
            lblKpiRemovedSub.Text = "Removed since " + (string.IsNullOrWhiteSpace(cmp.LabelA) ? "Rev A" : cmp.LabelA);

            // KPI Modified
            lblKpiModifiedVal.Text = v.TasksModifiedCount.ToString(CultureInfo.InvariantCulture);
            lblKpiModifiedSub.Text = string.Format(CultureInfo.InvariantCulture, "{0} delayed · {1} ahead", v.DelayedTasksCount, v.AheadTasksCount);

            // KPI Critical
            lblKpiCriticalVal.Text = string.Format(CultureInfo.InvariantCulture, "+{0} / -{1}", v.CriticalAddedCount, v.CriticalRemovedCount);
            lblKpiCriticalSub.Text = string.Format(CultureInfo.InvariantCulture, "{0} critical delayed", v.CriticalDelayedCount);

            // KPI Churn
            lblKpiChurnVal.Text = v.ChurnRatePct.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            // Reads as delayed milestones over all milestones, for example "2/7 milestones
            // delayed". The churn value above keeps one decimal, so 12.34 shows as "12.3%".
            lblKpiChurnSub.Text = string.Format(CultureInfo.InvariantCulture, "{0}/{1} milestones delayed", v.MilestonesDelayedCount, v.MilestonesCount);

            // Executive Summary Narrative
            lblExecutiveSummary.Text = !string.IsNullOrWhiteSpace(v.ExecutiveSummary)
                ? v.ExecutiveSummary
                : string.Format(CultureInfo.InvariantCulture, "Compared {0} ({1} tasks) vs {2} ({3} tasks): {4} total task change(s).",
                    sideA.Label, sideA.TaskCount,
                    sideB.Label, sideB.TaskCount,
                    v.TotalChangedTasks);

            ApplyOverallStatusBadge(v.OverallStatus);
        }

        /// <summary>
        /// Trims and upper-cases the status first, so " delayed " matches DELAYED. AHEAD and
        /// ON_TRACK share styling but differ in text. Any other value is shown upper-cased in
        /// neutral colors: "at_risk" becomes "Status: AT_RISK", and null or blank becomes "Status:
        /// N/A".
        /// </summary>
        private void ApplyOverallStatusBadge(string status)
        {
            string s = (status ?? string.Empty).Trim().ToUpperInvariant();
            switch (s)
            {
                case "DELAYED":
                    lblOverallBadge.Text = "Status: DELAYED";
                    lblOverallBadge.BackColor = Color.FromArgb(254, 226, 226);
                    lblOverallBadge.ForeColor = Color.FromArgb(185, 28, 28);
                    break;
                case "AHEAD":
                    lblOverallBadge.Text = "Status: AHEAD";
                    lblOverallBadge.BackColor = EvtarelDesignTokens.GreenPillBg;
                    lblOverallBadge.ForeColor = EvtarelDesignTokens.GreenPrimary;
                    break;
                case "ON_TRACK":
                    lblOverallBadge.Text = "Status: ON TRACK";
                    lblOverallBadge.BackColor = EvtarelDesignTokens.GreenPillBg;
                    lblOverallBadge.ForeColor = EvtarelDesignTokens.GreenPrimary;
                    break;
                default:
                    lblOverallBadge.Text = "Status: " + (string.IsNullOrWhiteSpace(s) ? "N/A" : s);
                    lblOverallBadge.BackColor = EvtarelDesignTokens.GreyElevated;
                    lblOverallBadge.ForeColor = EvtarelDesignTokens.GreySubtext;
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the grid from _currentCompare after every filter click, search keystroke and
        /// new comparison. The grid is cleared first, so it stays empty when there is no
        /// comparison. The fourteen values per row must stay in the column order created by
        /// CreateDiffGrid.
        /// </summary>
        private void BindFilteredDiffRows()
        {
            gridDiff.Rows.Clear();
            if (_currentCompare == null || _currentCompare.TasksDiff == null) return;

            // A missing search box counts as no search text.
            string searchText = txtSearch != null ? txtSearch.Text.Trim() : string.Empty;
            List<RevisionTaskDiffDto> filtered = FilterDiffItems(_currentCompare.TasksDiff, _activeFilter, searchText);

            gridDiff.SuspendLayout();
            try
            {
                for (int i = 0; i < filtered.Count; i++)
                {
                    RevisionTaskDiffDto row = filtered[i];
                    string displayName = row.Name ?? string.Empty;
                    // Milestones get a diamond prefix. This prefix becomes part of the task name
                    // in the CSV export.
                    if (row.Milestone) displayName = "◆ " + displayName;

                    // Renamed and replaced rows append Rev A's name. Example: a task renamed from
                    // "Pour slab" to "Pour deck slab" shows "Pour deck slab (was: Pour slab)".
                    if (string.Equals(row.NameChangeType, "RENAMED", StringComparison.OrdinalIgnoreCase) && row.TaskA != null)
                    {
                        displayName = displayName + " (was: " + row.TaskA.Name + ")";
                    }
                    else if (string.Equals(row.NameChangeType, "REPLACED", StringComparison.OrdinalIgnoreCase) && row.TaskA != null)
                    {
                        displayName = displayName + " [replaced: " + row.TaskA.Name + "]";
                    }

                    // A missing task on either side, or a blank date, shows "-".
                    string aStart = row.TaskA != null && !string.IsNullOrWhiteSpace(row.TaskA.Start) ? row.TaskA.Start : "-";
                    string aFinish = row.TaskA != null && !string.IsNullOrWhiteSpace(row.TaskA.Finish) ? row.TaskA.Finish : "-";
                    string bStart = row.TaskB != null && !string.IsNullOrWhiteSpace(row.TaskB.Start) ? row.TaskB.Start : "-";
                    string bFinish = row.TaskB != null && !string.IsNullOrWhiteSpace(row.TaskB.Finish) ? row.TaskB.Finish : "-";

                    string dStart = FormatSignedDays(row.DeltaStartDays);
                    string dFinish = FormatSignedDays(row.DeltaFinishDays);
                    // Percentages use one decimal and the invariant culture, so 45 shows as
                    // "45.0%" in every locale.
                    string aPct = row.TaskA != null ? row.TaskA.ActualPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-";
                    string bPct = row.TaskB != null ? row.TaskB.ActualPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "-";
                    string dPct = FormatSignedPercent(row.DeltaActualPercent);
                    string critical = FormatCriticalStatus(row);

                    // A missing DiffType or StatusImpact is displayed as UNCHANGED or NO_CHANGE.
                    int idx = gridDiff.Rows.Add(new object[]
                    {
                        row.Wbs ?? string.Empty,
                        displayName,
                        row.DiffType ?? "UNCHANGED",
                        row.StatusImpact ?? "NO_CHANGE",
                        aStart,
                        aFinish,
                        bStart,
                        bFinish,
                        dStart,
                        dFinish,
                        aPct,
                        bPct,
                        dPct,
                        critical
                    });

                    // The index returned by Add reaches the row just created, so its cells can be
                    // styled.
                    StyleDiffRow(gridDiff.Rows[idx], row);
                }
            }
            finally
            {
                gridDiff.ResumeLayout();
            }
        }

        /// <summary>
        /// Applies the filter key first and the search text second. Null entries are skipped, and a
        /// null source returns an empty list rather than null. Keys compare case-insensitively, and
        /// a null or unknown key acts like CHANGES, keeping every row whose DiffType is not
        /// UNCHANGED.
        /// </summary>
        private static List<RevisionTaskDiffDto> FilterDiffItems(List<RevisionTaskDiffDto> source, string filterKey, string searchText)
        {
            List<RevisionTaskDiffDto> results = new List<RevisionTaskDiffDto>();
            if (source == null) return results;

            for (int i = 0; i < source.Count; i++)
            {
                RevisionTaskDiffDto item = source[i];
                if (item == null) continue;

                bool matchesFilter;
                switch ((filterKey ?? "CHANGES").ToUpperInvariant())
                {
                    case "ADDED":
                        matchesFilter = string.Equals(item.DiffType, "ADDED", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "DELETED":
                        matchesFilter = string.Equals(item.DiffType, "DELETED", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "DELAYED":
                        matchesFilter = string.Equals(item.StatusImpact, "DELAYED", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "AHEAD":
                        matchesFilter = string.Equals(item.StatusImpact, "AHEAD", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "PROGRESS":
                        // A progress change of 0.01 or less in size counts as none, the same
                        // threshold FormatSignedPercent uses. For example, 0.005 is excluded and
                        // would display as "0.0%".
                        matchesFilter = item.DeltaActualPercent.HasValue && Math.Abs(item.DeltaActualPercent.Value) > 0.01;
                        break;
                    case "MILESTONES":
                        matchesFilter = item.Milestone;
                        break;
                    case "ALL":
                        matchesFilter = true;
                        break;
                    default:
                        matchesFilter = !string.Equals(item.DiffType, "UNCHANGED", StringComparison.OrdinalIgnoreCase);
                        break;
                }

                if (!matchesFilter) continue;

                // Matches the search text as a case-insensitive substring of the WBS, the current
                // name or Rev A's name, so a renamed task is also found by its old name. Example:
                // "slab" finds a task named "Pour deck slab".
                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    bool matchesWbs = (item.Wbs ?? string.Empty).IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool matchesName = (item.Name ?? string.Empty).IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool matchesOldName = item.TaskA != null && ((item.TaskA.Name ?? string.Empty).IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);

                    if (!matchesWbs && !matchesName && !matchesOldName) continue;
                }

                results.Add(item);
            }
            return results;
        }

        /// <summary>
        /// Summary rows get bold text on the canvas background, and the Change cell is tinted for
        /// ADDED, DELETED and MODIFIED. Cells are looked up by the column names set in
        /// CreateDiffGrid, so renaming a column there means updating these lookups.
        /// </summary>
        private static void StyleDiffRow(DataGridViewRow row, RevisionTaskDiffDto item)
        {
            if (item.IsSummary)
            {
                row.DefaultCellStyle.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
                row.DefaultCellStyle.BackColor = EvtarelDesignTokens.GreyCanvas;
            }

            // Style Diff Type cell
            if (string.Equals(item.DiffType, "ADDED", StringComparison.OrdinalIgnoreCase))
            {
                row.Cells["Change"].Style.BackColor = EvtarelDesignTokens.GreenPillBg;
                row.Cells["Change"].Style.ForeColor = EvtarelDesignTokens.GreenPrimary;
                row.Cells["Change"].Style.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            }
            else if (string.Equals(item.DiffType, "DELETED", StringComparison.OrdinalIgnoreCase))
            {
                row.Cells["Change"].Style.BackColor = Color.FromArgb(254, 226, 226);
                row.Cells["Change"].Style.ForeColor = Color.FromArgb(185, 28, 28);
                row.Cells["Change"].Style.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            }
            else if (string.Equals(item.DiffType, "MODIFIED", StringComparison.OrdinalIgnoreCase))
            {
                row.Cells["Change"].Style.BackColor = EvtarelDesignTokens.BluePillBg;
                row.Cells["Change"].Style.ForeColor = EvtarelDesignTokens.BluePrimary;
                row.Cells["Change"].Style.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            }

            // Color coding Finish Delta
            if (item.DeltaFinishDays.HasValue)
            {
                // A positive value means Rev B finishes later. Zero leaves the cell unstyled.
                if (item.DeltaFinishDays.Value > 0)
                {
                    row.Cells["DeltaFinish"].Style.BackColor = Color.FromArgb(254, 226, 226);
                    row.Cells["DeltaFinish"].Style.ForeColor = Color.FromArgb(185, 28, 28);
                    row.Cells["DeltaFinish"].Style.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
                }
                else if (item.DeltaFinishDays.Value < 0)
                {
                    row.Cells["DeltaFinish"].Style.BackColor = EvtarelDesignTokens.GreenPillBg;
                    row.Cells["DeltaFinish"].Style.ForeColor = EvtarelDesignTokens.GreenPrimary;
                    row.Cells["DeltaFinish"].Style.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
                }
            }

            // Color coding Percent Delta
            if (item.DeltaActualPercent.HasValue)
            {
                // This uses a wider dead zone than the text formatting. A delta of 0.03 prints as
                // "+0.0%" but stays unstyled, while 0.06 is styled.
                if (item.DeltaActualPercent.Value > 0.05)
                {
                    row.Cells["DeltaPct"].Style.ForeColor = EvtarelDesignTokens.GreenPrimary;
                    row.Cells["DeltaPct"].Style.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
                }
                else if (item.DeltaActualPercent.Value < -0.05)
                {
                    row.Cells["DeltaPct"].Style.ForeColor = Color.FromArgb(185, 28, 28);
                    row.Cells["DeltaPct"].Style.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Writes what the grid currently shows, so the active filter and search limit the export.
        /// The milestone prefix and rename notes appear in the name column. Headers come from the
        /// column header text, every value goes through EscapeCsv, and nothing happens without a
        /// comparison or when the grid is empty.
        /// </summary>
        private void BtnExportCsv_Click(object sender, EventArgs e)
        {
            if (_currentCompare == null || gridDiff.Rows.Count == 0) return;

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Export Cloud Revision Comparison CSV";
                sfd.Filter = "CSV File (*.csv)|*.csv|All Files (*.*)|*.*";
                sfd.DefaultExt = "csv";
                
                // Labels become file-name tokens. For example, labels "R3" and "R 4/B" give
                // "RevisionCompare_R3_vs_R_4_B.csv".
                string safeA = SanitizeFileToken(_currentCompare.LabelA);
                string safeB = SanitizeFileToken(_currentCompare.LabelB);
                sfd.FileName = string.Format(CultureInfo.InvariantCulture, "RevisionCompare_{0}_vs_{1}.csv", safeA, safeB);

                // Cancelling the save dialog writes nothing.
                if (sfd.ShowDialog(ResolveOwner()) != DialogResult.OK) return;

                try
                {
                    StringBuilder sb = new StringBuilder();
                    var headers = new List<string>();
                    foreach (DataGridViewColumn c in gridDiff.Columns)
                    {
                        headers.Add(EscapeCsv(c.HeaderText));
                    }
                    sb.AppendLine(string.Join(",", headers));

                    foreach (DataGridViewRow row in gridDiff.Rows)
                    {
                        if (row.IsNewRow) continue;
                        var cells = new List<string>();
                        foreach (DataGridViewCell cell in row.Cells)
                        {
                            // A null cell value becomes an empty field.
                            cells.Add(EscapeCsv((Convert.ToString(cell.Value, CultureInfo.InvariantCulture)) ?? string.Empty));
                        }
                        sb.AppendLine(string.Join(",", cells));
                    }

                    // Writes UTF-8 with a byte order mark and overwrites any existing file. Write
                    // errors, such as a locked file, are shown in the dialog below rather than
                    // thrown.
                    File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
                    lblStatus.Text = "Comparison exported to " + sfd.FileName;
                    EvtarelCornerToast.ShowSuccess(
                        "Comparison Exported",
                        "Saved " + Path.GetFileName(sfd.FileName) + ".",
                        ResolveOwner(),
                        3400);
                }
                catch (Exception ex)
                {
                    EvtarelLuxuryDialog.Show(
                        ResolveOwner(),
                        "Unable to export CSV:\n\n" + ex.Message,
                        "Export Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Returns null for a null combo, for no selection, or for an item that is not a
        /// RevisionChoiceItem.
        /// </summary>
        private static CloudRevisionDto GetSelectedRevision(ComboBox combo)
        {
            var item = combo != null ? combo.SelectedItem as RevisionChoiceItem : null;
            return item != null ? item.Revision : null;
        }

        /// <summary>
        /// Before this form has a handle, dialogs are parented to the window returned by
        /// Utilities.WindowWrapper.GetProjectWindow instead.
        /// </summary>
        private IWin32Window ResolveOwner()
        {
            return IsHandleCreated ? (IWin32Window)this : Utilities.WindowWrapper.GetProjectWindow();
        }

        /// <summary>
        /// Example: 4 gives "+4d", -2 gives "-2d", 0 gives "0d" and null gives "-". Unlike the
        /// finish KPI, there is no space before the d.
        /// </summary>
        private static string FormatSignedDays(int? days)
        {
            if (!days.HasValue) return "-";
            if (days.Value > 0) return "+" + days.Value.ToString(CultureInfo.InvariantCulture) + "d";
            if (days.Value < 0) return days.Value.ToString(CultureInfo.InvariantCulture) + "d";
            return "0d";
        }

        /// <summary>
        /// Values within 0.01 of zero print as "0.0%". For example, 12.34 gives "+12.3%", -0.5
        /// gives "-0.5%" and null gives "-".
        /// </summary>
        private static string FormatSignedPercent(double? pct)
        {
            if (!pct.HasValue) return "-";
            if (pct.Value > 0.01) return "+" + pct.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            if (pct.Value < -0.01) return pct.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            return "0.0%";
        }

        /// <summary>
        /// Compares the critical flags of both sides. A task that became critical gives "+CRIT",
        /// one that dropped off gives "-CRIT", one critical in both gives "CRIT", and anything else
        /// gives "-". A missing side counts as not critical, so an added critical task shows
        /// "+CRIT".
        /// </summary>
        private static string FormatCriticalStatus(RevisionTaskDiffDto item)
        {
            bool inA = item.TaskA != null && item.TaskA.Critical;
            bool inB = item.TaskB != null && item.TaskB.Critical;
            if (!inA && inB) return "+CRIT";
            if (inA && !inB) return "-CRIT";
            if (inA && inB) return "CRIT";
            return "-";
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' and replaces every other character with '_'. Blank
        /// input gives "Rev". Surrounding spaces are trimmed first, so " A 1 " becomes "A_1".
        /// </summary>
        private static string SanitizeFileToken(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "Rev";
            StringBuilder sb = new StringBuilder(raw.Length);
            string trimmed = raw.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            }
            return sb.Length > 0 ? sb.ToString() : "Rev";
        }

        /// <summary>
        /// Quotes a value only when it contains a comma, a quote or a line break, and doubles any
        /// inner quotes. For example, a,b becomes "a,b" and 5" pipe becomes "5"" pipe". Null or
        /// empty input gives an empty field.
        /// </summary>
        private static string EscapeCsv(string val)
        {
            if (string.IsNullOrEmpty(val)) return string.Empty;
            if (val.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + val.Replace("\"", "\"\"") + "\"";
            return val;
        }

        // =====================================================
        // Styling Helpers
        // =====================================================
        private static Panel CreateCardPanel(Padding padding)
        {
            // Cards fill their cell by default. Callers override Dock, Size or Margin where
            // needed, as the search box wrapper does.
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = EvtarelDesignTokens.GreySurface,
                Padding = padding,
                Margin = new Padding(0)
            };
            // The border is drawn one pixel inside the width and height so the right and bottom
            // lines stay within the client area.
            panel.Paint += (s, e) =>
            {
                using (var pen = new Pen(EvtarelDesignTokens.GreyBorder, 1))
                    e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            };
            return panel;
        }

        /// <summary>
        /// Returns a card with a title, a large value and a caption, all starting as "-" until a
        /// comparison fills them. The value and caption labels go back through the out parameters
        /// so RenderCompareSummary can update them.
        /// </summary>
        private static Panel CreateKpiCard(string title, Color accent, out Label valLabel, out Label subLabel)
        {
            Panel card = CreateCardPanel(new Padding(10, 7, 10, 7));
            card.Margin = new Padding(4, 0, 4, 0);

            Label lblTitle = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 16,
                Font = new Font("Segoe UI", 7.25F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                AutoEllipsis = true,
                UseMnemonic = false
            };

            valLabel = new Label
            {
                Text = "-",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12.5F, FontStyle.Bold),
                ForeColor = accent,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseMnemonic = false
            };

            subLabel = new Label
            {
                Text = "-",
                Dock = DockStyle.Bottom,
                Height = 16,
                Font = new Font("Segoe UI", 7.5F),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                AutoEllipsis = true,
                UseMnemonic = false
            };

            // Add order matters for docking. The Fill label is added first so it docks last and
            // takes the space left between the top title and the bottom caption.
            card.Controls.Add(valLabel);
            card.Controls.Add(subLabel);
            card.Controls.Add(lblTitle);
            return card;
        }

        /// <summary>
        /// Columns are created in the exact order that BindFilteredDiffRows supplies values, and
        /// their Name values are the keys StyleDiffRow uses. Only Task Name fills the remaining
        /// width, with a minimum of 180. The grid is read-only and allows single full-row
        /// selection.
        /// </summary>
        private static DataGridView CreateDiffGrid()
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = EvtarelDesignTokens.GreySurface,
                BorderStyle = BorderStyle.None,
                GridColor = EvtarelDesignTokens.GreyBorder,
                RowHeadersVisible = false,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                EnableHeadersVisualStyles = false,
                AutoGenerateColumns = false,
                ColumnHeadersHeight = 30,
                Font = new Font("Segoe UI", 8.5F),
                RowTemplate = new DataGridViewRow { Height = 26, MinimumHeight = 24 },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = EvtarelDesignTokens.GreyCanvas,
                    ForeColor = EvtarelDesignTokens.GreyPrimary,
                    Font = new Font("Segoe UI", 8.25F, FontStyle.Bold),
                    Padding = new Padding(4, 0, 4, 0)
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = EvtarelDesignTokens.GreySurface,
                    ForeColor = EvtarelDesignTokens.GreyPrimary,
                    SelectionBackColor = EvtarelDesignTokens.BluePillBg,
                    SelectionForeColor = EvtarelDesignTokens.GreyPrimary,
                    Padding = new Padding(4, 0, 4, 0)
                },
                Columns =
                {
                    new DataGridViewTextBoxColumn { Name = "Wbs", HeaderText = "WBS", Width = 64 },
                    new DataGridViewTextBoxColumn { Name = "TaskName", HeaderText = "Task Name", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 180 },
                    new DataGridViewTextBoxColumn { Name = "Change", HeaderText = "Change", Width = 78 },
                    new DataGridViewTextBoxColumn { Name = "Impact", HeaderText = "Impact", Width = 78 },
                    new DataGridViewTextBoxColumn { Name = "RevAStart", HeaderText = "Rev A Start", Width = 80 },
                    new DataGridViewTextBoxColumn { Name = "RevAFinish", HeaderText = "Rev A Finish", Width = 80 },
                    new DataGridViewTextBoxColumn { Name = "RevBStart", HeaderText = "Rev B Start", Width = 80 },
                    new DataGridViewTextBoxColumn { Name = "RevBFinish", HeaderText = "Rev B Finish", Width = 80 },
                    new DataGridViewTextBoxColumn { Name = "DeltaStart", HeaderText = "Start Δ", Width = 58 },
                    new DataGridViewTextBoxColumn { Name = "DeltaFinish", HeaderText = "Finish Δ", Width = 62 },
                    new DataGridViewTextBoxColumn { Name = "RevAPct", HeaderText = "Rev A %", Width = 62 },
                    new DataGridViewTextBoxColumn { Name = "RevBPct", HeaderText = "Rev B %", Width = 62 },
                    new DataGridViewTextBoxColumn { Name = "DeltaPct", HeaderText = "Prog Δ", Width = 62 },
                    new DataGridViewTextBoxColumn { Name = "Critical", HeaderText = "Crit", Width = 50 }
                }
            };
            return grid;
        }
    }
}
