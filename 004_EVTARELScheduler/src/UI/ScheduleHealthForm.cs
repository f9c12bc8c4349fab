/*
 * Shows a schedule quality report in a resizable dialog and keeps it in step with Microsoft
 * Project. The report's issues are copied into allIssues. Every filter change (severity, category,
 * KPI card, search text) rebuilds filteredIssues from that list, sorts it by the current header,
 * and shows one page of up to 100 rows in a virtual-mode grid that reads its cells back out of
 * filteredIssues. Re-analysis and auto-fix both end in RefreshReportAsync, which captures project
 * data, runs the health check off the UI thread and calls ReloadReport. The fields
 * _refreshCancellation and _autoFixInProgress act as busy flags; CanUseReport and
 * UpdateReportActions read them to disable actions while work runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public class ScheduleHealthForm : Form
    {
        /// <summary>
        /// Rows per grid page. GetIssueAtGridRow, RefreshIssueGrid, ShowIssuePage and the paging
        /// buttons all use this one value, so changing it moves every page boundary at once.
        /// </summary>
        private const int IssuesPerPage = 100;

        /// <summary>
        /// Replaced as a whole by ReloadReport. The meta line, scorecard, KPI cards and severity
        /// counts are redrawn from it, and allIssues is refilled from its Issues list.
        /// </summary>
        private ScheduleHealthReport report;
        private DataGridView issueGrid;
        /// <summary>
        /// Column whose header glyph stores the current sort direction. It is null until the first
        /// header click, and until then filteredIssues keeps the order of allIssues.
        /// </summary>
        private DataGridViewColumn sortColumn;
        private Panel issuePagingPanel;
        private PillButton previousPageButton;
        private PillButton nextPageButton;
        private Label issuePageLabel;
        /// <summary>
        /// Index in filteredIssues of the issue shown in grid row 0. It is always a multiple of
        /// IssuesPerPage, e.g. 200 on the third page.
        /// </summary>
        private int firstIssueOnPage;

        private PillButton jumpButton;
        private PillButton autoFixSelectedButton;
        private PillButton autoFixAllButton;
        private PillButton exportButton;
        private PillButton btnRefresh;
        private PillButton btnClear;
        private Label statusLabel;

        // Filter Controls
        private ComboBox cboSeverity;
        private ComboBox cboCategory;
        private TextBox txtSearch;
        private Label metaLabel;

        // Scorecard Controls
        private Label gradeLabel;
        private Label scoreValueLabel;
        private Label scoreStatusLabel;
        private TableLayoutPanel scorecardPill;

        // KPI Card Panels & Value Labels
        private Panel cardTotal;
        private Panel cardLogic;
        private Panel cardLags;
        private Panel cardConstraints;
        private Panel cardFloatDuration;

        private Label valTotalLabel;
        private Label valLogicLabel;
        private Label valLagsLabel;
        private Label valConstraintsLabel;
        private Label valFloatDurationLabel;

        // State & Caches
        private bool isUpdatingFilters = false;
        /// <summary>
        /// Unfiltered issues of the current report, in report order; ApplyFilters skips null
        /// entries. filteredIssues below is rebuilt from this list on every filter pass, and it is
        /// the only list the grid reads.
        /// </summary>
        private readonly List<ScheduleIssue> allIssues = new List<ScheduleIssue>();
        private readonly List<ScheduleIssue> filteredIssues = new List<ScheduleIssue>();
        /// <summary>
        /// Tag of the KPI card the user last clicked. 'All' and 'Custom' match none of the card
        /// rules in ApplyFilters, so both let every category through. 'Custom' also matches no card
        /// Tag, so no card is highlighted.
        /// </summary>
        private string activeKpiFilter = "All";

        // Cached reusable bold font for the Severity column (never disposed per-cell draw)
        private Font _severityBoldFont;
        /// <summary>
        /// Non-null exactly while RefreshReportAsync runs. It serves as the re-entry guard and as
        /// the busy flag read by CanUseReport, and Dispose cancels it.
        /// </summary>
        private CancellationTokenSource _refreshCancellation;
        /// <summary>
        /// Project the shown report was computed for. It is compared by COM reference with the
        /// active project before a jump, a fix or a reload, and stays null until the first
        /// successful refresh from this form.
        /// </summary>
        private Microsoft.Office.Interop.MSProject.Project _reportProject;
        /// <summary>
        /// True only during the synchronous ApplyAutoFixes call. While it is set, refreshes are
        /// refused and report actions are disabled.
        /// </summary>
        private bool _autoFixInProgress;
        private bool _hasReport = true;

        /// <summary>
        /// Order matters here. InitializeComponent must create the grid and paging controls before
        /// ApplyFilters pages issues into them. UpdateReportActions then replaces the auto-fix
        /// label with a count computed from allIssues.
        /// </summary>
        public ScheduleHealthForm(ScheduleHealthReport report)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            this.report = report;
            if (report.Issues != null)
                allIssues.AddRange(report.Issues);

            InitializeComponent();
            ApplyFilters();
            UpdateReportActions();
        }

        /// <summary>
        /// Returns true while an auto-fix is running, whatever the argument. Otherwise it returns
        /// true only when the argument is the same COM object as the project of the last successful
        /// refresh. Before any refresh _reportProject is null, so only a null argument matches
        /// then.
        /// </summary>
        internal bool CanReuseFor(Microsoft.Office.Interop.MSProject.Project project)
        {
            return _autoFixInProgress || ReferenceEquals(_reportProject, project);
        }

        /// <summary>
        /// Builds the control tree between SuspendLayout and ResumeLayout so docking is laid out
        /// once. WinForms docks controls in reverse add order: the footer, added last, claims the
        /// bottom edge first, the header and toolbar then stack at the top, the paging bar sits
        /// above the footer, and the grid, added first, fills what remains. KeyPreview lets the
        /// form see Escape and F5 before the focused grid does. F5 goes through RunSafeUiAsync, so
        /// a failed refresh is reported instead of escaping the async handler.
        /// </summary>
        private void InitializeComponent()
        {
            // 1. Window Configuration
            SuspendLayout();
            Text = "EVTAREL Scheduler — Schedule Health & QA Diagnostic";
            ClientSize = new Size(1120, 680);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            MinimumSize = new Size(720, 480);
            ShowInTaskbar = false;

            // 2. Build Header & KPIs
            var headerPanel = CreateHeaderPanel();

            // 3. Build Toolbar & Filters
            var toolbarPanel = CreateToolbarPanel();

            // 4. Build Virtual Grid
            issueGrid = CreateIssueGrid();
            EnableDoubleBuffering(issueGrid);

            // 5. Build Footer Actions
            var footerPanel = CreateFooterPanel();

            // Add in Z-Order (Filled control added first fills remaining space)
            Controls.Add(issueGrid);
            Controls.Add(CreateIssuePagingPanel());
            Controls.Add(toolbarPanel);
            Controls.Add(headerPanel);
            Controls.Add(footerPanel);

            // Shortcuts
            AcceptButton = null;
            KeyPreview = true;
            KeyDown += async (s, e) =>
            {
                try
                {
                    if (e.KeyCode == Keys.Escape)
                        Close();
                    else if (e.KeyCode == Keys.F5)
                    {
                        e.Handled = true;
                        await RunSafeUiAsync(() => RefreshReportAsync(), "ScheduleHealthForm.KeyDown.F5");
                    }
                }
                catch (Exception ex)
                {
                    SchedulerSentinelService.Instance.ReportHandledException(
                        ex,
                        "ScheduleHealthForm.KeyDown");
                }
            };

            Load += (s, e) =>
            {
                ScaleIssueGrid();
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            };
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                ScaleIssueGrid();
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            });

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// DoubleBuffered is a protected property, so it is switched on through reflection to cut
        /// flicker while the grid repaints. It stays off when
        /// SystemInformation.TerminalServerSession reports a Remote Desktop session. The
        /// null-conditional call turns a missing property into a no-op.
        /// </summary>
        private static void EnableDoubleBuffering(Control control)
        {
            if (!SystemInformation.TerminalServerSession)
                typeof(Control).GetProperty(
                    "DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                    .SetValue(control, true, null);
        }

        /// <summary>
        /// Builds a header of fixed height 150. A 54-pixel row docked to the top holds the title
        /// and meta line beside the scorecard, and a 68-pixel row of five equal-width KPI cards is
        /// docked to the bottom.
        /// </summary>
        private Panel CreateHeaderPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 150,
                BackColor = Color.White,
                Padding = new Padding(16, 10, 16, 8)
            };

            // Top Row split: Left (Title/Meta + KPI Cards) and Right (Scorecard Pill)
            var topRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 54,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.White,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The fixed 280-pixel right column matches the width given to the scorecard pill; the
            // left column takes whatever width is left.
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280F));
            topRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // 1. Scorecard Pill
            var pillPanel = CreateScorecardPill();
            // Fill docking overrides the pill's own 280x54 size so the pill tracks its table cell.
            pillPanel.Dock = DockStyle.Fill;

            // 2. Left Column Content
            var leftPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(0),
                Margin = new Padding(0),
                ColumnCount = 1,
                RowCount = 2
            };
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));

            var lblTitle = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Schedule Health & Quality Audit",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(15, 23, 42),
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
                Margin = new Padding(0)
            };

            // DateTime.MinValue is treated as "never analysed" and shown as N/A. Any other time
            // uses the fixed year-month-day pattern under the current culture.
            string analyzedStr = report.AnalyzedAt == DateTime.MinValue ? "N/A" : report.AnalyzedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
            // AutoEllipsis trims the meta line on narrow windows. ReloadReport rebuilds this same
            // text, so the two format strings must change together.
            metaLabel = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Text = $"Project: {report.ProjectName ?? "Active Project"}   |   Analyzed: {analyzedStr}   |   Tasks: {report.NonSummaryTasksCount} detailed ({report.TotalTasksCount} total)",
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(100, 116, 139),
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
                Margin = new Padding(0)
            };

            leftPanel.Controls.Add(lblTitle, 0, 0);
            leftPanel.Controls.Add(metaLabel, 0, 1);

            topRow.Controls.Add(leftPanel, 0, 0);
            topRow.Controls.Add(pillPanel, 1, 0);

            // Bottom Row: 5 KPI Cards with interactive drill-down filter
            var kpiRow = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 68,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = Color.White,
                Margin = new Padding(0, 4, 0, 0)
            };
            kpiRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 5; i++)
                kpiRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));

            // The Missing Logic card adds the predecessor and successor counts, e.g. 12 + 7 shows
            // 19. Its drill-down in ApplyFilters accepts every MissingLogic issue, whatever the
            // description says.
            int logicIssues = report.MissingPredecessorsCount + report.MissingSuccessorsCount;
            // The fifth card adds float and high-duration counts in the same way. ReloadReport
            // repeats both sums, so they must stay alike.
            int durationFloatIssues = report.FloatIssuesCount + report.HighDurationCount;

            // The fourth argument is the card's filter key. It is stored in the card's Tag and
            // compared with activeKpiFilter by ApplyFilters and UpdateKpiCardStyles. The out label
            // is kept so ReloadReport can rewrite the number in place.
            cardTotal = CreateKpiCard("Total Issues", report.TotalIssuesCount, Color.FromArgb(2, 132, 199), "All", out valTotalLabel);
            cardLogic = CreateKpiCard("Missing Logic", logicIssues, Color.FromArgb(220, 38, 38), "MissingLogic", out valLogicLabel);
            cardLags = CreateKpiCard("Negative Lags", report.NegativeLagsCount, Color.FromArgb(217, 119, 6), "NegativeLags", out valLagsLabel);
            cardConstraints = CreateKpiCard("Constraints", report.HardConstraintsCount, Color.FromArgb(2, 132, 199), "Constraints", out valConstraintsLabel);
            cardFloatDuration = CreateKpiCard("Float & Duration", durationFloatIssues, Color.FromArgb(16, 185, 129), "FloatDuration", out valFloatDurationLabel);

            kpiRow.Controls.Add(cardTotal, 0, 0);
            kpiRow.Controls.Add(cardLogic, 1, 0);
            kpiRow.Controls.Add(cardLags, 2, 0);
            kpiRow.Controls.Add(cardConstraints, 3, 0);
            kpiRow.Controls.Add(cardFloatDuration, 4, 0);

            panel.Controls.Add(kpiRow);
            panel.Controls.Add(topRow);
            return panel;
        }

        /// <summary>
        /// Builds the grade and score badge and stores it in scorecardPill, so UpdateScorecardPill
        /// can recolour it after a reload instead of rebuilding it.
        /// </summary>
        private Panel CreateScorecardPill()
        {
            var pillContainer = new TableLayoutPanel
            {
                Width = 280,
                Height = 54,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(6, 4, 6, 4),
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.White
            };
            pillContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52F));
            pillContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pillContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Determine color schema based on score
            Color pillBackColor, textColor, gradeColor;
            // Colour bands by score: 90 and above, 80 to under 90, 70 to under 80, and below 70. A
            // score of 85 takes the second band and 69.9 the last. UpdateScorecardPill repeats
            // these thresholds and colours, so both places must change together.
            if (report.HealthScore >= 90)
            {
                pillBackColor = Color.FromArgb(236, 253, 245); // EmeraldLight
                textColor = Color.FromArgb(6, 95, 70);         // EmeraldDark
                gradeColor = Color.FromArgb(5, 150, 105);      // Emerald
            }
            else if (report.HealthScore >= 80)
            {
                pillBackColor = Color.FromArgb(240, 249, 255); // BlueLight
                textColor = Color.FromArgb(3, 105, 161);       // BlueDark
                gradeColor = Color.FromArgb(2, 132, 199);      // BluePrimary
            }
            else if (report.HealthScore >= 70)
            {
                pillBackColor = Color.FromArgb(255, 251, 235); // OrangeLight
                textColor = Color.FromArgb(180, 83, 9);        // OrangeDark
                gradeColor = Color.FromArgb(217, 119, 6);      // OrangeAccent
            }
            else
            {
                pillBackColor = Color.FromArgb(254, 242, 242); // RedLight
                textColor = Color.FromArgb(185, 28, 28);       // RedDark
                gradeColor = Color.FromArgb(220, 38, 38);      // ErrorRed
            }

            pillContainer.BackColor = pillBackColor;

            // An empty or whitespace grade from the report falls back to "A", whatever the score.
            gradeLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = string.IsNullOrWhiteSpace(report.HealthGrade) ? "A" : report.HealthGrade,
                Font = new Font("Segoe UI", 20F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = gradeColor,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false,
                Margin = new Padding(0)
            };

            var textTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent,
                Margin = new Padding(4, 0, 0, 0)
            };
            textTable.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            textTable.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));

            // The 0.0 format keeps one decimal, so a score of 87.24 shows as "87.2% Health Score".
            scoreValueLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = $"{report.HealthScore:0.0}% Health Score",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = textColor,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
                Margin = new Padding(0)
            };

            // Only a null HealthStatus falls back to the fixed caption; an empty string is shown
            // as it is.
            scoreStatusLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = report.HealthStatus ?? "DCMA 14-Point Benchmark",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(100, 116, 139),
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
                Margin = new Padding(0)
            };

            textTable.Controls.Add(scoreValueLabel, 0, 0);
            textTable.Controls.Add(scoreStatusLabel, 0, 1);

            pillContainer.Controls.Add(gradeLabel, 0, 0);
            pillContainer.Controls.Add(textTable, 1, 0);

            scorecardPill = pillContainer;
            return pillContainer;
        }

        /// <summary>
        /// Recolours and rewrites the existing badge after a reload. It returns without changes if
        /// any badge control was never built.
        /// </summary>
        private void UpdateScorecardPill()
        {
            if (scorecardPill == null || gradeLabel == null || scoreValueLabel == null || scoreStatusLabel == null) return;

            Color pillBackColor, textColor, gradeColor;
            if (report.HealthScore >= 90)
            {
                pillBackColor = Color.FromArgb(236, 253, 245);
                textColor = Color.FromArgb(6, 95, 70);
                gradeColor = Color.FromArgb(5, 150, 105);
            }
            else if (report.HealthScore >= 80)
            {
                pillBackColor = Color.FromArgb(240, 249, 255);
                textColor = Color.FromArgb(3, 105, 161);
                gradeColor = Color.FromArgb(2, 132, 199);
            }
            else if (report.HealthScore >= 70)
            {
                pillBackColor = Color.FromArgb(255, 251, 235);
                textColor = Color.FromArgb(180, 83, 9);
                gradeColor = Color.FromArgb(217, 119, 6);
            }
            else
            {
                pillBackColor = Color.FromArgb(254, 242, 242);
                textColor = Color.FromArgb(185, 28, 28);
                gradeColor = Color.FromArgb(220, 38, 38);
            }

            scorecardPill.BackColor = pillBackColor;
            gradeLabel.Text = string.IsNullOrWhiteSpace(report.HealthGrade) ? "A" : report.HealthGrade;
            gradeLabel.ForeColor = gradeColor;
            scoreValueLabel.Text = $"{report.HealthScore:0.0}% Health Score";
            scoreValueLabel.ForeColor = textColor;
            scoreStatusLabel.Text = report.HealthStatus ?? "DCMA 14-Point Benchmark";
        }

        /// <summary>
        /// Builds one clickable KPI tile. In WinForms a click on a child control does not reach the
        /// parent Panel, so the same handler is attached to the card, its table and both labels.
        /// </summary>
        private Panel CreateKpiCard(string title, int value, Color accentColor, string kpiGroup, out Label outValueLabel)
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 250, 252),
                Margin = new Padding(3),
                Padding = new Padding(2),
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Tag = kpiGroup
            };

            var innerTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            innerTable.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            innerTable.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));

            // N0 adds group separators and no decimals, so 1234 shows as 1,234 under en-US.
            var valLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = value.ToString("N0", CultureInfo.CurrentCulture),
                ForeColor = accentColor,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                UseMnemonic = false,
                Margin = new Padding(0)
            };

            var titleLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = title,
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(71, 85, 105),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                UseMnemonic = false,
                Margin = new Padding(0)
            };

            // activeKpiFilter is set before ApplyFilters reads it. The severity, category and
            // search controls are left unchanged, so the card's filter combines with them.
            Action onClick = () =>
            {
                activeKpiFilter = kpiGroup;
                UpdateKpiCardStyles();
                ApplyFilters();
            };

            card.Click += (s, e) => onClick();
            innerTable.Click += (s, e) => onClick();
            valLabel.Click += (s, e) => onClick();
            titleLabel.Click += (s, e) => onClick();

            innerTable.Controls.Add(valLabel, 0, 0);
            innerTable.Controls.Add(titleLabel, 0, 1);
            card.Controls.Add(innerTable);

            outValueLabel = valLabel;
            return card;
        }

        /// <summary>
        /// Highlights the card whose Tag equals activeKpiFilter and resets the rest. With 'Custom'
        /// no card matches, so none stays highlighted. Null cards are skipped.
        /// </summary>
        private void UpdateKpiCardStyles()
        {
            Panel[] cards = { cardTotal, cardLogic, cardLags, cardConstraints, cardFloatDuration };
            foreach (var card in cards)
            {
                if (card == null) continue;
                bool active = (string)card.Tag == activeKpiFilter;
                card.BackColor = active ? Color.FromArgb(239, 246, 255) : Color.FromArgb(248, 250, 252);
            }
        }

        /// <summary>
        /// The left flow holds the severity and category lists. The right flow lays out
        /// right-to-left, so its first-added control, the export button, ends up at the far right
        /// and the search label at the far left of that group.
        /// </summary>
        private Panel CreateToolbarPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.FromArgb(241, 245, 249),
                Padding = new Padding(16, 7, 16, 7)
            };

            var filtersFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 465,
                Height = 34,
                BackColor = Color.Transparent,
                WrapContents = false
            };

            // Severity Filter
            var lblSev = new Label
            {
                Text = "Severity:",
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                Margin = new Padding(0, 5, 4, 0)
            };
            cboSeverity = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 120,
                Font = new Font("Segoe UI", 9F)
            };
            // Item positions carry meaning. ApplyFilters reads index 1 as errors only and index 2
            // as warnings only, and ReloadReport rewrites exactly these three items to refresh
            // their counts.
            cboSeverity.Items.Add($"All ({report.TotalIssuesCount})");
            cboSeverity.Items.Add($"Errors ({report.ErrorsCount})");
            cboSeverity.Items.Add($"Warnings ({report.WarningsCount})");
            cboSeverity.SelectedIndex = 0;
            // ResetFilters and ReloadReport set isUpdatingFilters while they change the selection
            // in code, so those changes do not start a filter pass of their own.
            cboSeverity.SelectedIndexChanged += (s, e) => { if (!isUpdatingFilters) ApplyFilters(); };

            // Category Filter
            var lblCat = new Label
            {
                Text = "Category:",
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                Margin = new Padding(12, 5, 4, 0)
            };
            cboCategory = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 185,
                Font = new Font("Segoe UI", 9F)
            };
            // These strings are the keys that MatchesCategory switches on, so each item text must
            // match a case there exactly; a text not listed there matches every issue.
            cboCategory.Items.Add("All Categories");
            cboCategory.Items.Add("Missing Predecessors");
            cboCategory.Items.Add("Missing Successors (Dangling)");
            cboCategory.Items.Add("Negative Lags (Leads)");
            cboCategory.Items.Add("Hard Date Constraints");
            cboCategory.Items.Add("High Duration (> 44d)");
            cboCategory.Items.Add("Float Integrity (< 0 or > 44d)");
            cboCategory.Items.Add("Progress Past Status Date");
            cboCategory.Items.Add("Summary Task Logic");
            cboCategory.Items.Add("Start-to-Finish Links");
            cboCategory.Items.Add("Long Positive Lags (> 5d)");
            cboCategory.Items.Add("Out-of-Sequence Progress");
            cboCategory.Items.Add("Forecast Integrity");
            cboCategory.Items.Add("Milestone Integrity");
            cboCategory.Items.Add("EVTAREL Naming Standard");
            cboCategory.SelectedIndex = 0;
            // Picking a category switches the KPI state to 'Custom'. That drops the card
            // drill-down and clears the card highlight before the category filter is applied.
            cboCategory.SelectedIndexChanged += (s, e) => 
            { 
                if (!isUpdatingFilters) 
                { 
                    activeKpiFilter = "Custom"; // Reset visual KPI card focus when manually filtering category
                    UpdateKpiCardStyles(); 
                    ApplyFilters(); 
                } 
            };

            filtersFlow.Controls.Add(lblSev);
            filtersFlow.Controls.Add(cboSeverity);
            filtersFlow.Controls.Add(lblCat);
            filtersFlow.Controls.Add(cboCategory);

            // Right: search and toolbar actions
            var rightFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 555,
                Height = 34,
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };

            // Export Excel button (Far-Right)
            exportButton = new PillButton { Text = "Export to Excel...", Width = 135, Height = 28, NormalBackColor = Color.FromArgb(22, 163, 74), HoverBackColor = Color.FromArgb(21, 128, 61), PressedBackColor = Color.FromArgb(20, 83, 45), NormalForeColor = Color.White, BorderWidth = 0, Margin = new Padding(0, 2, 0, 0) };
            // UpdateReportActions disables export while a refresh or auto-fix is running.
            exportButton.Click += (s, e) => ExportToExcel();

            // Refresh action
            btnRefresh = new PillButton { Text = "Re-analyze", Width = 95, Height = 28, NormalBackColor = Color.White, HoverBackColor = Color.FromArgb(241, 245, 249), PressedBackColor = Color.FromArgb(226, 232, 240), NormalForeColor = Color.FromArgb(30, 41, 59), BorderColor = Color.FromArgb(203, 213, 225), BorderWidth = 1, Margin = new Padding(3, 2, 6, 0) };
            // The async lambda runs as async void; RunSafeUiAsync catches and reports any failure
            // so it does not escape the event handler.
            btnRefresh.Click += async (s, e) => await RunSafeUiAsync(() => RefreshReportAsync(), "ScheduleHealthForm.ReAnalyzeClick");

            // Reset filters action
            btnClear = new PillButton { Text = "Reset", Width = 55, Height = 28, NormalBackColor = Color.White, HoverBackColor = Color.FromArgb(241, 245, 249), PressedBackColor = Color.FromArgb(226, 232, 240), NormalForeColor = Color.FromArgb(100, 116, 139), BorderColor = Color.FromArgb(203, 213, 225), BorderWidth = 1, Margin = new Padding(3, 2, 6, 0) };
            btnClear.Click += (s, e) => ResetFilters();

            // Search Text Box
            txtSearch = new TextBox
            {
                Width = 140,
                Height = 25,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(3, 3, 0, 0)
            };
            var lblSearch = new Label
            {
                Text = "Search:",
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85),
                Margin = new Padding(0, 6, 4, 0)
            };
            // Each keystroke reruns the full filter and sort over allIssues, with no delay between
            // typing and refiltering.
            txtSearch.TextChanged += (s, e) => { if (!isUpdatingFilters) ApplyFilters(); };

            rightFlow.Controls.Add(exportButton);
            rightFlow.Controls.Add(btnRefresh);
            rightFlow.Controls.Add(btnClear);
            rightFlow.Controls.Add(txtSearch);
            rightFlow.Controls.Add(lblSearch);

            panel.Controls.Add(rightFlow);
            panel.Controls.Add(filtersFlow);
            return panel;
        }

        // Called after background recalculation without disturbing the user's current filters,
        // selection, scroll position, or virtual grid row ownership.
        public void ReloadReport(ScheduleHealthReport newReport)
        {
            // Null reports and forms being torn down are ignored. A call from another thread
            // re-enters through RunOnUiThread, so every control is touched on the UI thread.
            if (newReport == null || IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                WinFormsDpiHelper.RunOnUiThread(this, () => ReloadReport(newReport));
                return;
            }

            // Only the report is swapped here; the caller, RefreshReportAsync, sets _reportProject
            // and _hasReport.
            report = newReport;

            // Update meta label
            if (metaLabel != null)
            {
                string analyzedStr = report.AnalyzedAt == DateTime.MinValue ? "N/A" : report.AnalyzedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
                metaLabel.Text = $"Project: {report.ProjectName ?? "Active Project"}   |   Analyzed: {analyzedStr}   |   Tasks: {report.NonSummaryTasksCount} detailed ({report.TotalTasksCount} total)";
            }

            // Update Scorecard Pill
            UpdateScorecardPill();

            // Update KPI Cards
            int logicIssues = report.MissingPredecessorsCount + report.MissingSuccessorsCount;
            int durationFloatIssues = report.FloatIssuesCount + report.HighDurationCount;

            if (valTotalLabel != null) valTotalLabel.Text = report.TotalIssuesCount.ToString("N0", CultureInfo.CurrentCulture);
            if (valLogicLabel != null) valLogicLabel.Text = logicIssues.ToString("N0", CultureInfo.CurrentCulture);
            if (valLagsLabel != null) valLagsLabel.Text = report.NegativeLagsCount.ToString("N0", CultureInfo.CurrentCulture);
            if (valConstraintsLabel != null) valConstraintsLabel.Text = report.HardConstraintsCount.ToString("N0", CultureInfo.CurrentCulture);
            if (valFloatDurationLabel != null) valFloatDurationLabel.Text = durationFloatIssues.ToString("N0", CultureInfo.CurrentCulture);

            // Refresh Severity dropdown labels without losing the user's selected severity.
            if (cboSeverity != null && cboSeverity.Items.Count >= 3)
            {
                // The selected index is saved first because replacing item text can disturb the
                // selection. It is restored only when it is one of the three known positions;
                // otherwise "All" is chosen. isUpdatingFilters keeps these writes from filtering
                // against the old issue list, which is still in allIssues at this point.
                int selectedSeverityIndex = cboSeverity.SelectedIndex;
                isUpdatingFilters = true;
                try
                {
                    cboSeverity.Items[0] = $"All ({report.TotalIssuesCount})";
                    cboSeverity.Items[1] = $"Errors ({report.ErrorsCount})";
                    cboSeverity.Items[2] = $"Warnings ({report.WarningsCount})";
                    cboSeverity.SelectedIndex = selectedSeverityIndex >= 0 && selectedSeverityIndex < 3
                        ? selectedSeverityIndex
                        : 0;
                }
                finally
                {
                    isUpdatingFilters = false;
                }
            }

            // Reload issues list
            allIssues.Clear();
            // A report whose Issues list is null leaves the grid empty instead of failing.
            // ApplyFilters below then applies the user's current severity, category, KPI and
            // search choices to the new list.
            if (report.Issues != null)
                allIssues.AddRange(report.Issues);

            // Re-run filters & refresh grid dynamically
            ApplyFilters();
            // When called from RefreshReportAsync, the refresh is still marked as running, so this
            // pass shows a safe count of zero. The finally block there recomputes the count once
            // the flag is cleared.
            UpdateReportActions();
        }

        /// <summary>
        /// Wraps async event handlers, which run as async void. Any exception from the operation is
        /// reported to the sentinel service, and a failure while reporting is swallowed. The status
        /// text, wait cursor and buttons are then reset on the UI thread so the form does not stay
        /// looking busy. Nothing runs if the form is closing.
        /// </summary>
        private async Task RunSafeUiAsync(Func<Task> operation, string context)
        {
            if (operation == null || IsDisposed || Disposing) return;
            try
            {
                WinFormsDpiHelper.EnsureWinFormsSynchronizationContext(this);
                await operation();
            }
            catch (Exception ex)
            {
                try
                {
                    SchedulerSentinelService.Instance.ReportHandledException(
                        ex,
                        context ?? "ScheduleHealthForm.AsyncHandler");
                }
                catch { }

                WinFormsDpiHelper.RunOnUiThread(this, delegate
                {
                    if (statusLabel != null && !statusLabel.IsDisposed)
                        statusLabel.Text = "Schedule analysis could not be completed. Select Re-analyze to retry.";
                    UseWaitCursor = false;
                    UpdateReportActions();
                });
            }
        }

        /// <summary>
        /// Re-runs the health check for the active project and loads the result. expectedProject
        /// makes the refresh stop if a different project has become active, and cachedSnapshot
        /// skips data capture. The call returns at once if a refresh or auto-fix is already
        /// running, so repeated F5 presses or clicks start only one analysis.
        /// </summary>
        internal async Task RefreshReportAsync(Microsoft.Office.Interop.MSProject.Project expectedProject = null, ProjectSnapshot cachedSnapshot = null)
        {
            await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
            WinFormsDpiHelper.EnsureWinFormsSynchronizationContext(this);
            if (_refreshCancellation != null || _autoFixInProgress || IsDisposed || Disposing) return;

            // The field is set before any await, so a second call entering meanwhile sees it and
            // returns. UpdateReportActions then disables Re-analyze and the report actions,
            // because CanUseReport reads the same field.
            var cancellation = new CancellationTokenSource();
            _refreshCancellation = cancellation;
            UpdateReportActions();
            if (statusLabel != null && !statusLabel.IsDisposed)
                statusLabel.Text = "Analyzing schedule…";
            UseWaitCursor = true;

            try
            {
                // Null-conditional access turns a missing add-in, application or project into the
                // same "no active project" message.
                var app = Globals.ThisAddIn?.Application;
                var project = app?.ActiveProject;
                if (project == null)
                {
                    if (statusLabel != null && !statusLabel.IsDisposed)
                        statusLabel.Text = "No active project in Microsoft Project.";
                    return;
                }

                // When a caller names the project it expects, a switch of the active project stops
                // the refresh with a status message instead of analysing a different file.
                if (expectedProject != null && !ReferenceEquals(project, expectedProject))
                {
                    if (statusLabel != null && !statusLabel.IsDisposed)
                        statusLabel.Text = "Active project changed. Select Re-analyze to check it.";
                    return;
                }

                if (cachedSnapshot == null)
                {
                    // Reuses a snapshot capture the task pane already has running for this project
                    // instead of starting a second one.
                    var inFlight = Globals.ThisAddIn?.TaskPaneForm?.TaskPaneControl?.GetInFlightSnapshotTask(project);
                    if (inFlight != null)
                    {
                        // Task.WhenAny cannot wait on a token directly, so a TaskCompletionSource
                        // completed by the token stands in for cancellation. The using block
                        // removes the callback once either side finishes, and a cancel from
                        // Dispose ends the wait early.
                        var cancelTcs = new TaskCompletionSource<bool>();
                        using (cancellation.Token.Register(() => cancelTcs.TrySetResult(true)))
                        {
                            await Task.WhenAny(inFlight, cancelTcs.Task);
                        }
                        await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
                        cancellation.Token.ThrowIfCancellationRequested();
                        // Only a capture that finished successfully with a result is reused. A
                        // faulted, cancelled or empty capture falls through to the fresh capture
                        // below.
                        if (inFlight.Status == TaskStatus.RanToCompletion && inFlight.Result != null)
                            cachedSnapshot = inFlight.Result;
                    }
                }

                var snapshot = cachedSnapshot ?? await new ProjectDataService().ExtractHealthSnapshotAsync(project, cancellation.Token);
                await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
                cancellation.Token.ThrowIfCancellationRequested();
                // Missing health-audit settings fall back to a default HealthAuditSettings
                // instance.
                var settings = SettingsService.Instance.Current?.HealthAudit ?? new HealthAuditSettings();
                // The health check runs on a thread-pool thread so a large schedule does not
                // freeze the dialog; its input is the snapshot, not the live COM project.
                var newReport = await Task.Run(() =>
                    new ScheduleHealthService().RunHealthCheck(snapshot, settings),
                    cancellation.Token);

                await WinFormsDpiHelper.SwitchToUiThreadAsync(this);
                // This is checked again after the await because the form may have closed, or the
                // refresh been cancelled, while the check ran.
                if (cancellation.IsCancellationRequested || IsDisposed || Disposing)
                    return;

                // Compares by COM reference. If the user switched projects during the analysis,
                // the new report would not describe the active file, so it is dropped.
                if (!ReferenceEquals(app.ActiveProject, project))
                {
                    if (statusLabel != null && !statusLabel.IsDisposed)
                        statusLabel.Text = "Active project changed. Select Re-analyze to check it.";
                    return;
                }

                // Commit point: the project, the report flag and the report change together, and
                // only after every check above has passed.
                _reportProject = project;
                _hasReport = true;
                ReloadReport(newReport);
            }
            catch (OperationCanceledException)
                when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // The filter above swallows cancellations caused by this refresh's own token.
                // Every other exception, including a cancellation from elsewhere, ends here and is
                // shown with its message on the UI thread.
                WinFormsDpiHelper.RunOnUiThread(this, delegate
                {
                    if (statusLabel != null && !statusLabel.IsDisposed)
                        statusLabel.Text = "Schedule analysis could not be completed. Select Re-analyze to retry.";
                    EvtarelLuxuryDialog.Show(
                        this,
                        "The schedule health check could not be refreshed.\n\n" + ex.Message,
                        "EVTAREL Scheduler",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                });
            }
            finally
            {
                // Cleared on every path, including the early returns, so the next Re-analyze is
                // accepted and CanUseReport becomes true again.
                _refreshCancellation = null;
                cancellation.Dispose();
                WinFormsDpiHelper.RunOnUiThread(this, delegate
                {
                    UseWaitCursor = false;
                    UpdateReportActions();
                });
            }
        }

        /// <summary>
        /// Returns severity, category, search and KPI card to their defaults. The guard suppresses
        /// the change events these writes raise, so the list is filtered and sorted once, by the
        /// final call, instead of several times against half-reset state.
        /// </summary>
        private void ResetFilters()
        {
            isUpdatingFilters = true;
            try
            {
                cboSeverity.SelectedIndex = 0;
                cboCategory.SelectedIndex = 0;
                txtSearch.Text = string.Empty;
                activeKpiFilter = "All";
                UpdateKpiCardStyles();
            }
            finally
            {
                isUpdatingFilters = false;
            }
            ApplyFilters();
        }

        /// <summary>
        /// Builds a read-only grid in virtual mode: rows hold no data, and CellValueNeeded asks for
        /// each visible cell, which is read from filteredIssues at firstIssueOnPage plus the row
        /// index. Programmatic sort mode stops the grid from sorting itself, so header clicks go to
        /// IssueGrid_ColumnHeaderMouseClick, which sorts filteredIssues instead.
        /// </summary>
        private DataGridView CreateIssueGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                VirtualMode = true,
                MultiSelect = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 32,
                RowTemplate = { Height = 26 },
                GridColor = Color.FromArgb(226, 232, 240),
                EnableHeadersVisualStyles = false
            };

            // Header styling
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };

            // Fill mode applies only to the columns left on Fill. Severity, Task ID and WBS are
            // set to None and keep fixed widths. Category, Task Name, Description and
            // Recommendation share the rest in the ratio 14:22:32:32.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // Columns — the Severity column is styled via CellFormatting
            grid.Columns.Add(CreateColumn("Severity", "Severity", 85, DataGridViewContentAlignment.MiddleCenter, autoSizeMode: DataGridViewAutoSizeColumnMode.None, minWidth: 80));
            grid.Columns.Add(CreateColumn("Category", "Category", 130, DataGridViewContentAlignment.MiddleLeft, fillWeight: 14, autoSizeMode: DataGridViewAutoSizeColumnMode.Fill, minWidth: 120));
            grid.Columns.Add(CreateColumn("TaskId", "Task ID", 65, DataGridViewContentAlignment.MiddleCenter, autoSizeMode: DataGridViewAutoSizeColumnMode.None, minWidth: 60));
            grid.Columns.Add(CreateColumn("Wbs", "WBS", 75, DataGridViewContentAlignment.MiddleCenter, autoSizeMode: DataGridViewAutoSizeColumnMode.None, minWidth: 70));
            grid.Columns.Add(CreateColumn("TaskName", "Task Name", 200, DataGridViewContentAlignment.MiddleLeft, fillWeight: 22, autoSizeMode: DataGridViewAutoSizeColumnMode.Fill, minWidth: 160));
            grid.Columns.Add(CreateColumn("Description", "Description", 300, DataGridViewContentAlignment.MiddleLeft, wrap: true, fillWeight: 32, autoSizeMode: DataGridViewAutoSizeColumnMode.Fill, minWidth: 220));
            grid.Columns.Add(CreateColumn("Recommendation", "Recommendation", 300, DataGridViewContentAlignment.MiddleLeft, wrap: true, fillWeight: 32, autoSizeMode: DataGridViewAutoSizeColumnMode.Fill, minWidth: 220));

            grid.SelectionChanged += (s, e) => UpdateJumpButtonState();
            // A RowIndex of -1 is the header row, so double-clicking a header does not jump.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) JumpToSelectedTask(); };
            // Enter and Ctrl+C are marked handled so the grid does not also apply its own handling
            // for those keys.
            grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    JumpToSelectedTask();
                }
                else if (e.Control && e.KeyCode == Keys.C)
                {
                    e.Handled = true;
                    CopySelectedIssueToClipboard();
                }
            };

            grid.CellValueNeeded += IssueGrid_CellValueNeeded;
            grid.CellFormatting += IssueGrid_CellFormatting;
            grid.ColumnHeaderMouseClick += IssueGrid_ColumnHeaderMouseClick;

            // Context Menu
            var ctx = new ContextMenuStrip();
            // The context menu acts on the same selected issue and filtered list as the footer
            // buttons and the keyboard shortcuts.
            var miJump = new ToolStripMenuItem("Jump to Task in MS Project", null, (s, e) => JumpToSelectedTask());
            miJump.Font = new Font(miJump.Font, FontStyle.Bold);
            var miCopy = new ToolStripMenuItem("Copy Issue Details (Ctrl+C)", null, (s, e) => CopySelectedIssueToClipboard());
            var miCopyAll = new ToolStripMenuItem("Copy All Filtered Issues", null, (s, e) => CopyAllFilteredToClipboard());
            var miExportFiltered = new ToolStripMenuItem("Export Filtered to Excel...", null, (s, e) => ExportToExcel());

            ctx.Items.Add(miJump);
            ctx.Items.Add(new ToolStripSeparator());
            ctx.Items.Add(miCopy);
            ctx.Items.Add(miCopyAll);
            ctx.Items.Add(new ToolStripSeparator());
            ctx.Items.Add(miExportFiltered);
            grid.ContextMenuStrip = ctx;

            return grid;
        }

        /// <summary>
        /// A fillWeight of 0 keeps the grid's default weight. Every column uses programmatic
        /// sorting, so a header click never reorders the virtual rows by itself.
        /// </summary>
        private static DataGridViewTextBoxColumn CreateColumn(
            string name, string headerText, int width, DataGridViewContentAlignment alignment,
            bool wrap = false, float fillWeight = 0, DataGridViewAutoSizeColumnMode autoSizeMode = DataGridViewAutoSizeColumnMode.NotSet, int minWidth = 40)
        {
            var col = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = headerText,
                Width = width,
                MinimumWidth = minWidth,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                Resizable = DataGridViewTriState.True,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = alignment,
                    WrapMode = wrap ? DataGridViewTriState.True : DataGridViewTriState.False,
                    SelectionBackColor = Color.FromArgb(224, 231, 255),
                    SelectionForeColor = Color.FromArgb(15, 23, 42)
                }
            };
            if (fillWeight > 0) col.FillWeight = fillWeight;
            // Apply explicit AutoSizeMode when specified; NotSet leaves the column
            // governed by the DataGridView-level AutoSizeColumnsMode (Fill).
            if (autoSizeMode != DataGridViewAutoSizeColumnMode.NotSet)
                col.AutoSizeMode = autoSizeMode;
            return col;
        }

        /// <summary>
        /// Rows past the end of filteredIssues leave e.Value unset, so they render blank instead of
        /// failing.
        /// </summary>
        private void IssueGrid_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            var issue = GetIssueAtGridRow(e.RowIndex);
            if (issue != null)
                e.Value = GetIssueCellText(issue, issueGrid.Columns[e.ColumnIndex].Name);
        }

        /// <summary>
        /// Resolves a virtual row index back to issues collection.
        /// </summary>
        private ScheduleIssue GetIssueAtGridRow(int rowIndex)
        {
            // Maps a page-relative row to the filtered list: on the page starting at 200, row 35
            // is filteredIssues[235]. Negative rows, rows beyond the page size and indexes past
            // the end of the list return null.
            int issueIndex = firstIssueOnPage + rowIndex;
            return rowIndex >= 0 && rowIndex < IssuesPerPage && issueIndex < filteredIssues.Count
                ? filteredIssues[issueIndex]
                : null;
        }

        /// <summary>
        /// Column names here must match the Name given in CreateIssueGrid; any other name yields an
        /// empty string. SortFilteredIssues compares this text in its default case, so Category
        /// sorts by display name, not by enum order.
        /// </summary>
        private static string GetIssueCellText(ScheduleIssue issue, string column)
        {
            switch (column)
            {
                case "Severity": return issue.Severity.ToString();
                case "Category": return GetCategoryDisplayName(issue.Category);
                // The ID is shown in the current culture, while ApplyFilters searches its
                // invariant form.
                case "TaskId": return issue.TaskId.ToString(CultureInfo.CurrentCulture);
                case "Wbs": return issue.Wbs ?? string.Empty;
                case "TaskName": return issue.TaskName ?? string.Empty;
                case "Description": return issue.Description ?? string.Empty;
                case "Recommendation": return issue.Recommendation ?? string.Empty;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// The direction toggles from the clicked column's own glyph. A column not yet sorted, or
        /// sorted descending, goes ascending; an ascending one goes descending. The previous
        /// column's glyph is cleared so only one header carries an arrow, and the selected issue is
        /// captured first so the grid can move to the page where it lands.
        /// </summary>
        private void IssueGrid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || e.ColumnIndex < 0) return;

            var selectedIssue = GetSelectedIssue();
            var column = issueGrid.Columns[e.ColumnIndex];
            var direction = column.HeaderCell.SortGlyphDirection == SortOrder.Ascending
                ? SortOrder.Descending
                : SortOrder.Ascending;

            if (sortColumn != null) sortColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
            sortColumn = column;
            sortColumn.HeaderCell.SortGlyphDirection = direction;

            SortFilteredIssues();
            RefreshIssueGrid(selectedIssue);
        }

        /// <summary>
        /// Sorts filteredIssues in place, using sortColumn's glyph as the stored direction.
        /// Descending order swaps the two arguments before comparing: with TaskIds 3 and 7,
        /// ascending puts 3 first, and the swap compares 7 with 3, which puts 7 first. List.Sort is
        /// not stable, so issues with equal keys may change order between sorts.
        /// </summary>
        private void SortFilteredIssues()
        {
            if (sortColumn == null) return;
            string columnName = sortColumn.Name;
            bool descending = sortColumn.HeaderCell.SortGlyphDirection == SortOrder.Descending;
            filteredIssues.Sort((left, right) =>
            {
                if (descending)
                {
                    var swap = left;
                    left = right;
                    right = swap;
                }

                switch (columnName)
                {
                    case "TaskId": return left.TaskId.CompareTo(right.TaskId);
                    // Severity compares the enum's numeric values, so the order follows those
                    // values, not the displayed names.
                    case "Severity": return ((int)left.Severity).CompareTo((int)right.Severity);
                    default: return StringComparer.CurrentCulture.Compare(
                        GetIssueCellText(left, columnName),
                        GetIssueCellText(right, columnName));
                }
            });
        }

        /// <summary>
        /// Shows the page that holds the given issue and selects it. Index 235 gives the page start
        /// (235 / 100) * 100 = 200 and row 235 % 100 = 35. A null issue, or one no longer listed
        /// (IndexOf returns -1, clamped to 0), goes to the first row of the first page.
        /// </summary>
        private void RefreshIssueGrid(ScheduleIssue selection)
        {
            int index = selection == null ? 0 : Math.Max(0, filteredIssues.IndexOf(selection));
            ShowIssuePage((index / IssuesPerPage) * IssuesPerPage, index % IssuesPerPage);
        }

        /// <summary>
        /// The row count is the rest of the list, capped at the page size. With 250 filtered issues
        /// and firstIndex 200, the grid gets 50 rows and the label reads "Issues 201–250 of 250".
        /// Previous is enabled, but Next is not, because end 250 is not below 250. Setting
        /// CurrentCell selects the whole row under FullRowSelect. An empty list gives zero rows, an
        /// empty label and no selection.
        /// </summary>
        private void ShowIssuePage(int firstIndex, int selectedRow)
        {
            firstIssueOnPage = firstIndex;
            issueGrid.RowCount = Math.Min(IssuesPerPage, filteredIssues.Count - firstIssueOnPage);
            if (issueGrid.RowCount > 0)
            {
                issueGrid.CurrentCell = issueGrid.Rows[selectedRow].Cells[0];
                issueGrid.FirstDisplayedScrollingRowIndex = selectedRow;
            }
            issueGrid.Invalidate();
            // The paging bar is shown only when there is more than one page.
            issuePagingPanel.Visible = filteredIssues.Count > IssuesPerPage;
            previousPageButton.Enabled = firstIssueOnPage > 0;
            int end = firstIssueOnPage + issueGrid.RowCount;
            nextPageButton.Enabled = end < filteredIssues.Count;
            issuePageLabel.Text = issueGrid.RowCount > 0
                ? string.Format("Issues {0:N0}–{1:N0} of {2:N0}", firstIssueOnPage + 1, end, filteredIssues.Count)
                : string.Empty;
            // The selection may have moved, so the Jump and Auto-Fix Selected buttons are
            // re-evaluated.
            UpdateJumpButtonState();
        }

        /// <summary>
        /// Previous and Next move by exactly one page and select its first row. Each button is
        /// enabled only when that page exists, so they never move firstIssueOnPage below zero or
        /// past the list. The Fill label is added first so the docked buttons claim the edges
        /// before it.
        /// </summary>
        private Panel CreateIssuePagingPanel()
        {
            issuePagingPanel = new Panel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(16, 5, 16, 5), BackColor = Color.FromArgb(248, 250, 252) };
            previousPageButton = new PillButton { Text = "Previous", Width = 84, Dock = DockStyle.Left };
            nextPageButton = new PillButton { Text = "Next", Width = 84, Dock = DockStyle.Right };
            issuePageLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(71, 85, 105) };
            previousPageButton.Click += (sender, e) => ShowIssuePage(firstIssueOnPage - IssuesPerPage, 0);
            nextPageButton.Click += (sender, e) => ShowIssuePage(firstIssueOnPage + IssuesPerPage, 0);
            issuePagingPanel.Controls.Add(issuePageLabel);
            issuePagingPanel.Controls.Add(nextPageButton);
            issuePagingPanel.Controls.Add(previousPageButton);
            return issuePagingPanel;
        }

        /// <summary>
        /// Captures the selection, empties the virtual rows before rescaling the grid for the
        /// current DPI, then rebuilds the page around the same issue.
        /// </summary>
        private void ScaleIssueGrid()
        {
            var selectedIssue = GetSelectedIssue();
            issueGrid.RowCount = 0;
            WinFormsDpiHelper.ScaleDataGridView(issueGrid);
            RefreshIssueGrid(selectedIssue);
        }

                /// <summary>
                /// Rebuilds filteredIssues from allIssues. An issue must pass four checks in turn:
                /// the severity list, the KPI card, the category list and the search text. The list
                /// is then sorted by the current header, and the grid moves to the page of the
                /// previously selected issue, or to page one if that issue was filtered out. When a
                /// filter control is null, its read falls back to the "all" choice.
                /// </summary>
                private void ApplyFilters()
        {
            ScheduleIssue selectedIssue = GetSelectedIssue();
            filteredIssues.Clear();

            int sevFilterIdx = cboSeverity?.SelectedIndex ?? 0;
            string catFilter = cboCategory?.SelectedItem?.ToString() ?? "All Categories";
            string searchStr = txtSearch?.Text?.Trim() ?? string.Empty;

            foreach (var issue in allIssues)
            {
                if (issue == null) continue;

                // 1. Dropdown severity filter
                if (sevFilterIdx == 1 && issue.Severity != IssueSeverity.Error) continue;
                if (sevFilterIdx == 2 && issue.Severity != IssueSeverity.Warning) continue;

                // 2. KPI Drill-down Filter
                if (activeKpiFilter == "MissingLogic" && issue.Category != IssueCategory.MissingLogic) continue;
                // The Negative Lags card narrows LeadsAndLags issues by looking for "negative" in
                // the lower-cased description, the same text test MatchesCategory uses. The
                // wording produced by the analysis therefore decides which issues belong to the
                // card.
                if (activeKpiFilter == "NegativeLags")
                {
                    if (issue.Category != IssueCategory.LeadsAndLags || !issue.Description.ToLowerInvariant().Contains("negative")) continue;
                }
                if (activeKpiFilter == "Constraints" && issue.Category != IssueCategory.HardConstraints) continue;
                // The Float & Duration card lets either of its two categories through; 'All' and
                // 'Custom' skip all four card checks.
                if (activeKpiFilter == "FloatDuration" && issue.Category != IssueCategory.FloatIntegrity && issue.Category != IssueCategory.HighDuration) continue;

                // 3. Category filter
                if (catFilter != "All Categories")
                {
                    if (!MatchesCategory(issue, catFilter)) continue;
                }

                // 4. Search term
                if (!string.IsNullOrEmpty(searchStr))
                {
                    // Task IDs are matched as invariant digits with an ordinal Contains, so
                    // searching "12" finds tasks 12, 112 and 120. Name, description,
                    // recommendation and WBS match the search text case-insensitively anywhere in
                    // the field.
                    string idStr = issue.TaskId.ToString(CultureInfo.InvariantCulture);
                    string taskN = issue.TaskName ?? string.Empty;
                    string descN = issue.Description ?? string.Empty;
                    string recon = issue.Recommendation ?? string.Empty;
                    string wbsN = issue.Wbs ?? string.Empty;

                    if (idStr.Contains(searchStr)
                        || taskN.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) >= 0
                        || descN.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) >= 0
                        || recon.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) >= 0
                        || wbsN.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        filteredIssues.Add(issue);
                    }
                }
                else
                {
                    filteredIssues.Add(issue);
                }
            }

            // Sorting after filtering keeps the chosen header order; with no sort column, the list
            // stays in allIssues order.
            SortFilteredIssues();
            RefreshIssueGrid(selectedIssue);

            // Count tracking
            int curErrors = filteredIssues.Count(i => i.Severity == IssueSeverity.Error);
            int curWarnings = filteredIssues.Count(i => i.Severity == IssueSeverity.Warning);

            // The error and warning counts cover the filtered list, while the second total is the
            // unfiltered count, e.g. "Showing 40 of 310 issues (12 Errors, 28 Warnings)". Issues
            // of any other severity count in the first number but in neither bracketed count.
            if (statusLabel != null)
            {
                // A report with no issues at all gets the pass message instead of counts, whatever
                // the filters are.
                if (allIssues.Count == 0)
                {
                    statusLabel.Text = "No schedule issues detected. Schedule passes all quality checks!";
                }
                else
                {
                    statusLabel.Text = $"Showing {filteredIssues.Count:N0} of {allIssues.Count:N0} issues  ({curErrors} Errors, {curWarnings} Warnings)";
                }
            }
        }

        /// <summary>
        /// Enum values not listed here fall back to their enum name.
        /// </summary>
        private static string GetCategoryDisplayName(IssueCategory category)
        {
            switch (category)
            {
                case IssueCategory.MissingLogic: return "Missing Logic";
                case IssueCategory.RelationshipType: return "Relationship Type";
                case IssueCategory.LeadsAndLags: return "Leads & Lags";
                case IssueCategory.HardConstraints: return "Hard Constraints";
                case IssueCategory.SummaryLogic: return "Summary Logic";
                case IssueCategory.HighDuration: return "High Duration";
                case IssueCategory.FloatIntegrity: return "Float Integrity";
                case IssueCategory.ProgressIntegrity: return "Progress Integrity";
                case IssueCategory.OutOfSequence: return "Out-of-Sequence";
                case IssueCategory.ForecastIntegrity: return "Forecast Integrity";
                case IssueCategory.MilestoneIntegrity: return "Milestone Integrity";
                case IssueCategory.NamingStandard: return "Naming Standard";
                default: return category.ToString();
            }
        }

        /// <summary>
        /// Maps a category-list text to a test. Several entries share one enum and are told apart
        /// by description text: "predecessor" or "successor" for MissingLogic, and "negative" or
        /// its absence for LeadsAndLags. A positive-lag issue therefore matches Long Positive Lags
        /// and never Negative Lags. A MissingLogic description containing both words matches both
        /// entries.
        /// </summary>
        private static bool MatchesCategory(ScheduleIssue issue, string catFilter)
        {
            switch (catFilter)
            {
                case "Missing Predecessors": return issue.Category == IssueCategory.MissingLogic && issue.Description.ToLowerInvariant().Contains("predecessor");
                case "Missing Successors (Dangling)": return issue.Category == IssueCategory.MissingLogic && issue.Description.ToLowerInvariant().Contains("successor");
                case "Negative Lags (Leads)": return issue.Category == IssueCategory.LeadsAndLags && issue.Description.ToLowerInvariant().Contains("negative");
                case "Hard Date Constraints": return issue.Category == IssueCategory.HardConstraints;
                case "High Duration (> 44d)": return issue.Category == IssueCategory.HighDuration;
                case "Float Integrity (< 0 or > 44d)": return issue.Category == IssueCategory.FloatIntegrity;
                case "Progress Past Status Date": return issue.Category == IssueCategory.ProgressIntegrity;
                case "Summary Task Logic": return issue.Category == IssueCategory.SummaryLogic;
                case "Start-to-Finish Links": return issue.Category == IssueCategory.RelationshipType;
                case "Long Positive Lags (> 5d)": return issue.Category == IssueCategory.LeadsAndLags && !issue.Description.ToLowerInvariant().Contains("negative");
                case "Out-of-Sequence Progress": return issue.Category == IssueCategory.OutOfSequence;
                case "Forecast Integrity": return issue.Category == IssueCategory.ForecastIntegrity;
                case "Milestone Integrity": return issue.Category == IssueCategory.MilestoneIntegrity;
                case "EVTAREL Naming Standard": return issue.Category == IssueCategory.NamingStandard;
                default: return true;
            }
        }

                /// <summary>
                /// Colours only the Severity cell; the column-index check relies on Severity being
                /// added first in CreateIssueGrid. Errors and warnings get their own colour pairs,
                /// and every other severity gets the default pair. Dispose releases the shared bold
                /// font.
                /// </summary>
                private void IssueGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex != 0) return; // Severity column index 0

            var issue = GetIssueAtGridRow(e.RowIndex);
            if (issue == null) return;

            Color fg, bg;
            switch (issue.Severity)
            {
                case IssueSeverity.Error:
                    fg = Color.FromArgb(153, 27, 27); bg = Color.FromArgb(254, 226, 226);
                    break;
                case IssueSeverity.Warning:
                    fg = Color.FromArgb(146, 64, 14); bg = Color.FromArgb(254, 243, 199);
                    break;
                default:
                    // Informational
                    fg = Color.FromArgb(7, 89, 133); bg = Color.FromArgb(224, 242, 254);
                    break;
            }

            // Reuse a single cached font – never allocate a new GDI handle per cell draw
            if (_severityBoldFont == null)
                _severityBoldFont = new Font("Segoe UI", 9, FontStyle.Bold, GraphicsUnit.Point);

            e.CellStyle.ForeColor = fg;
            e.CellStyle.BackColor = bg;
            e.CellStyle.Font = _severityBoldFont;
        }

        /// <summary>
        /// The status label fills the middle and is added first. The three left-docked buttons are
        /// added in reverse, so Jump, added last, sits at the far left, followed by Auto-Fix
        /// Selected and Auto-Fix Safe.
        /// </summary>
        private Panel CreateFooterPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(16, 7, 16, 7)
            };

            jumpButton = new PillButton
            {
                Text = "Jump to Task in MS Project",
                Height = 32,
                Width = 195,
                Dock = DockStyle.Left,
                NormalBackColor = Color.FromArgb(2, 132, 199), // BluePrimary
                HoverBackColor = Color.FromArgb(3, 105, 161),  // BlueDark
                PressedBackColor = Color.FromArgb(7, 89, 133),
                NormalForeColor = Color.White,
                DisabledBackColor = Color.FromArgb(226, 232, 240),
                DisabledForeColor = Color.FromArgb(148, 163, 184),
                BorderWidth = 0,
                Enabled = false
            };
            jumpButton.Click += (s, e) => JumpToSelectedTask();

            autoFixSelectedButton = new PillButton
            {
                Text = "Auto-Fix Selected",
                Height = 32,
                Width = 148,
                Dock = DockStyle.Left,
                Margin = new Padding(8, 0, 0, 0),
                NormalBackColor = Color.FromArgb(16, 185, 129),
                HoverBackColor = Color.FromArgb(5, 150, 105),
                PressedBackColor = Color.FromArgb(4, 120, 87),
                NormalForeColor = Color.White,
                DisabledBackColor = Color.FromArgb(226, 232, 240),
                DisabledForeColor = Color.FromArgb(148, 163, 184),
                BorderWidth = 0,
                Enabled = false
            };
            autoFixSelectedButton.Click += async (s, e) => await RunSafeUiAsync(() => AutoFixSelectedIssueAsync(), "ScheduleHealthForm.AutoFixSelected");

            // The label and Enabled state here come from the report's own count. The constructor's
            // call to UpdateReportActions then replaces both with the number of issues in
            // allIssues that IsSafeToAutoFix accepts.
            autoFixAllButton = new PillButton
            {
                Text = $"Auto-Fix Safe ({report.AutoFixableCount})",
                Height = 32,
                Width = 158,
                Dock = DockStyle.Left,
                Margin = new Padding(8, 0, 0, 0),
                NormalBackColor = Color.FromArgb(236, 253, 245),
                HoverBackColor = Color.FromArgb(209, 250, 229),
                PressedBackColor = Color.FromArgb(167, 243, 208),
                NormalForeColor = Color.FromArgb(4, 120, 87),
                BorderColor = Color.FromArgb(110, 231, 183),
                BorderWidth = 1,
                DisabledBackColor = Color.FromArgb(226, 232, 240),
                DisabledForeColor = Color.FromArgb(148, 163, 184),
                Enabled = report.AutoFixableCount > 0
            };
            autoFixAllButton.Click += async (s, e) => await RunSafeUiAsync(() => AutoFixAllSafeIssuesAsync(), "ScheduleHealthForm.AutoFixAll");

            // ApplyFilters writes counts here, and the refresh and error paths write progress
            // text. The text is right-aligned next to the buttons and trimmed with an ellipsis
            // when it does not fit.
            statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                AutoEllipsis = true,
                Padding = new Padding(0, 0, 8, 0)
            };

            // Add order ensures layout
            panel.Controls.Add(statusLabel);
            panel.Controls.Add(autoFixAllButton);
            panel.Controls.Add(autoFixSelectedButton);
            panel.Controls.Add(jumpButton);

            return panel;
        }

        /// <summary>
        /// While the report cannot be used, because a refresh or fix is running, the selection is
        /// treated as empty. Jump requires a positive task ID, matching the check in
        /// JumpToSelectedTask. Auto-Fix Selected follows IsSafeToAutoFix for the selected issue,
        /// which may be null.
        /// </summary>
        private void UpdateJumpButtonState()
        {
            var selected = CanUseReport ? GetSelectedIssue() : null;
            if (jumpButton != null)
                jumpButton.Enabled = selected != null && selected.TaskId > 0;
            if (autoFixSelectedButton != null)
                autoFixSelectedButton.Enabled = IsSafeToAutoFix(selected);
        }

        /// <summary>
        /// The auto-fixer's action keys and patterns are hidden strings; until they can be read no
        /// issue counts as safe to fix, and the audit itself still works.
        /// </summary>
        private static bool IsSafeToAutoFix(ScheduleIssue issue)
        {
            try
            {
                return ScheduleHealthAutoFixer.IsSafeToAutoFix(issue);
            }
            catch (TypeInitializationException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// The single place that enables and disables the report buttons; it can be called from any
        /// thread because it re-posts itself to the UI thread. Re-analyze only requires that
        /// nothing is running, while export, jump and both auto-fix buttons also need CanUseReport.
        /// </summary>
        private void UpdateReportActions()
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                WinFormsDpiHelper.RunOnUiThread(this, UpdateReportActions);
                return;
            }

            bool reportIsCurrent = CanUseReport;
            if (btnRefresh != null && !btnRefresh.IsDisposed)
                btnRefresh.Enabled = _refreshCancellation == null && !_autoFixInProgress;
            if (exportButton != null && !exportButton.IsDisposed)
                exportButton.Enabled = reportIsCurrent;
            UpdateJumpButtonState();
            if (autoFixAllButton != null && !autoFixAllButton.IsDisposed && report != null)
            {
                // Counts over allIssues rather than the filtered list, because the batch fix
                // always targets every safe issue. While busy, the count is forced to 0, which
                // relabels the button and disables it.
                int safeCount = reportIsCurrent ? allIssues.Count(IsSafeToAutoFix) : 0;
                autoFixAllButton.Text = $"Auto-Fix Safe ({safeCount})";
                autoFixAllButton.Enabled = safeCount > 0;
            }
        }

        /// <summary>
        /// Checks IsSafeToAutoFix again for the issue selected now, then asks for confirmation,
        /// showing the task, the problem and the recommended action.
        /// </summary>
        private async Task AutoFixSelectedIssueAsync()
        {
            var issue = GetSelectedIssue();
            if (!IsSafeToAutoFix(issue)) return;

            var confirm = EvtarelLuxuryDialog.Show(
                this,
                $"Apply safe Auto-Fix for Task #{issue.TaskId} ({issue.TaskName})?\n\n{issue.Description}\nAction: {issue.Recommendation}",
                "Confirm Safe Auto-Fix",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes) return;

            await ExecuteAutoFixBatchAsync(new List<ScheduleIssue> { issue });
        }

        /// <summary>
        /// Collects every safe issue in allIssues, ignoring the current filters, so the
        /// confirmation count can be larger than what the grid shows.
        /// </summary>
        private async Task AutoFixAllSafeIssuesAsync()
        {
            var safeIssues = new List<ScheduleIssue>();
            foreach (var issue in allIssues)
            {
                if (IsSafeToAutoFix(issue))
                    safeIssues.Add(issue);
            }

            if (safeIssues.Count == 0) return;

            var confirm = EvtarelLuxuryDialog.Show(
                this,
                $"Apply {safeIssues.Count} safe schedule Auto-Fix(es) to Microsoft Project?\n\n" +
                "• Hard constraints, negative lags & milestone durations on 0%-complete tasks\n" +
                "• Summary predecessors & EVTAREL task naming formatting\n" +
                "• In-progress tasks (>0%) constraints/lags are automatically skipped to protect actuals.",
                "Confirm Safe Batch Auto-Fix",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes) return;

            await ExecuteAutoFixBatchAsync(safeIssues);
        }

        /// <summary>
        /// Applies fixes, refreshes, then reports. The project check comes first, so fixes are
        /// written only into the project that was analysed. ApplyAutoFixes runs synchronously on
        /// the UI thread. _autoFixInProgress is cleared in the inner finally, even when a fix
        /// throws, and it must be false before RefreshReportAsync, which returns at once while the
        /// flag is set.
        /// </summary>
        private async Task ExecuteAutoFixBatchAsync(IReadOnlyList<ScheduleIssue> targets)
        {
            try
            {
                WinFormsDpiHelper.EnsureWinFormsSynchronizationContext(this);
                if (!CanActOnReportProject()) return;
                _autoFixInProgress = true;

                ScheduleHealthAutoFixSummary summary;
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    UpdateReportActions();
                    summary = ScheduleHealthAutoFixer.ApplyAutoFixes(Globals.ThisAddIn?.Application, targets);
                }
                finally
                {
                    _autoFixInProgress = false;
                }

                // expectedProject stops the refresh if the active project changed; the summary is
                // still shown afterwards unless the form has closed.
                await RefreshReportAsync(expectedProject: _reportProject);
                if (IsDisposed || Disposing) return;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Applied {summary.FixedCount} safe fix(es).");
                if (summary.SkippedInProgressCount > 0)
                    sb.AppendLine($"Skipped {summary.SkippedInProgressCount} in-progress task(s) to preserve actual dates.");
                if (summary.SkippedNotFoundCount > 0)
                    sb.AppendLine($"Skipped {summary.SkippedNotFoundCount} task(s) not found in active project.");

                // Only the first error text is shown, together with the total, e.g. "Warnings (3):
                // …". A run with no errors gets a short toast instead of a dialog.
                if (summary.Errors.Count > 0)
                {
                    sb.AppendLine($"Warnings ({summary.Errors.Count}): {summary.Errors[0]}");
                    EvtarelLuxuryDialog.Show(this, sb.ToString().Trim(), "EVTAREL Schedule Auto-Fix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    EvtarelCornerToast.ShowSuccess("EVTAREL Schedule Auto-Fix", $"Applied {summary.FixedCount} safe fix(es).", this, 3400);
                }
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show(this, "Schedule Auto-Fix encountered an error:\n\n" + ex.Message, "EVTAREL Schedule Auto-Fix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The cursor and buttons are restored on every path, including the early return
                // when the project changed.
                WinFormsDpiHelper.RunOnUiThread(this, delegate
                {
                    Cursor.Current = Cursors.Default;
                    UpdateReportActions();
                });
            }
        }

        /// <summary>
        /// MultiSelect is off, so at most one row is selected, and its page-relative index is
        /// mapped back through GetIssueAtGridRow.
        /// </summary>
        private ScheduleIssue GetSelectedIssue()
        {
            return issueGrid == null || issueGrid.SelectedRows.Count == 0
                ? null
                : GetIssueAtGridRow(issueGrid.SelectedRows[0].Index);
        }

        /// <summary>
        /// True when a report is loaded and no refresh or auto-fix is running; export, jump and
        /// auto-fix all require it.
        /// </summary>
        private bool CanUseReport
        {
            get
            {
                return _hasReport && _refreshCancellation == null && !_autoFixInProgress;
            }
        }

        /// <summary>
        /// A null _reportProject, the state before any refresh from this form, is accepted as it
        /// is. Otherwise the active project must be the same COM object; on a mismatch a toast is
        /// shown and the action is refused.
        /// </summary>
        private bool CanActOnReportProject()
        {
            if (!CanUseReport) return false;

            if (_reportProject == null || ReferenceEquals(Globals.ThisAddIn?.Application?.ActiveProject, _reportProject))
                return true;

            EvtarelCornerToast.ShowInfo(
                "EVTAREL Scheduler",
                "Active project changed. Select Re-analyze to check it.",
                this,
                3200);
            return false;
        }

        /// <summary>
        /// Selects the task in Project by its ID through late binding. FindEx is called on the
        /// dynamic application with field "ID", test "equals" and the ID as invariant text, and
        /// Type.Missing fills the optional arguments. Bringing Project to the front is best effort
        /// and its failure is ignored; a failed search shows the error.
        /// </summary>
        private void JumpToSelectedTask()
        {
            var issue = GetSelectedIssue();
            if (issue == null) return;

            if (issue.TaskId <= 0)
            {
                EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "The selected issue does not have a valid Microsoft Project task ID.", this, 3200);
                return;
            }

            try
            {
                if (!CanActOnReportProject()) return;
                dynamic app = Globals.ThisAddIn.Application;
                app.FindEx(
                        "ID",
                        "equals",
                        issue.TaskId.ToString(CultureInfo.InvariantCulture),
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing);
                try { app.Activate(); } catch { }
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show(
                    "The task could not be selected in Microsoft Project.\n\n" + ex.Message,
                    "EVTAREL Scheduler",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies one issue as two lines, e.g. "[Error] Task 42 (Pour slab): …" followed by
        /// "Recommendation: …".
        /// </summary>
        private void CopySelectedIssueToClipboard()
        {
            var issue = GetSelectedIssue();
            if (issue == null) return;
            string clip = $"[{issue.Severity}] Task {issue.TaskId} ({issue.TaskName}): {issue.Description}\nRecommendation: {issue.Recommendation}";
            Clipboard.SetText(clip);
            EvtarelCornerToast.ShowSuccess("Copied", $"Task {issue.TaskId} issue details copied to clipboard.", this, 3400);
        }

        /// <summary>
        /// Writes tab-separated text with a header row, so pasting it into a spreadsheet splits the
        /// fields into columns. Rows follow the current filter and sort order, and nothing is
        /// copied when the filtered list is empty.
        /// </summary>
        private void CopyAllFilteredToClipboard()
        {
            if (filteredIssues.Count == 0) return;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Severity\tCategory\tTaskId\tWBS\tTaskName\tDescription\tRecommendation");
            foreach (var issue in filteredIssues)
            {
                sb.AppendLine($"{issue.Severity}\t{GetCategoryDisplayName(issue.Category)}\t{issue.TaskId}\t{issue.Wbs}\t{issue.TaskName}\t{issue.Description}\t{issue.Recommendation}");
            }
            Clipboard.SetText(sb.ToString());
            EvtarelCornerToast.ShowSuccess("Copied to Clipboard", $"{filteredIssues.Count} issues copied to clipboard.", this, 3400);
        }

        /// <summary>
        /// Does nothing while the report is busy. It suggests a file name built from the project
        /// name and the current local time, then hands the current report and the chosen path to
        /// ExcelExportService. On success the user may open the file, which Process.Start does
        /// through the shell's file association; a failure shows the exception text.
        /// </summary>
        private void ExportToExcel()
        {
            if (!CanUseReport) return;

            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Export Schedule Health QA Audit Report";
                sfd.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                // Splitting on invalid file-name characters and joining with "_" replaces each
                // such character, so "A/B:C" becomes "A_B_C"; a null name uses "Schedule".
                string cleanName = string.Join("_", (report.ProjectName ?? "Schedule").Split(System.IO.Path.GetInvalidFileNameChars()));
                sfd.FileName = $"{cleanName}_Health_Audit_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";

                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        Cursor.Current = Cursors.WaitCursor;
                        ExcelExportService.ExportScheduleHealthReport(report, sfd.FileName);
                        Cursor.Current = Cursors.Default;

                        var result = EvtarelLuxuryDialog.Show(
                            "Schedule Health audit report exported successfully!\n\nWould you like to open the report file now?",
                            "Audit Report Exported",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Information);

                        if (result == DialogResult.Yes)
                        {
                            System.Diagnostics.Process.Start(sfd.FileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Cursor.Current = Cursors.Default;
                        EvtarelLuxuryDialog.Show(
                            "Failed to export schedule health report:\n\n" + ex.Message,
                            "Export Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels a running refresh so its awaits stop at the next cancellation check, drops the
        /// project COM reference, and releases the shared severity font before the base class
        /// disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _refreshCancellation?.Cancel();
                _reportProject = null;
            }
            if (disposing && _severityBoldFont != null)
            {
                _severityBoldFont.Dispose();
                _severityBoldFont = null;
            }
            base.Dispose(disposing);
        }
    }
}
