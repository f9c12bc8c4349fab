/*
 * Builds a window that puts an S-curve chart above a grid whose columns are the curve's periods
 * and whose rows are its values. The constructor stores the result and the options, then
 * InitializeLayout builds the summary banner, the toolbar, the chart and the grid, and wires up
 * the events. The baseline curve is computed before the grid is built, because the grid's optional
 * overlay row reads it. PopulateProgressGrid rebuilds the whole grid from result.Points each time
 * it runs: one column per period, eight fixed rows, then optional baseline and cloud-cutoff rows.
 * Show, resize, layout and chart-area paint events all go through
 * RequestProgressGridSynchronization, which queues one column alignment per message-loop turn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.ComponentModel;
using System.Runtime.InteropServices;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using SchedulerChart = System.Windows.Forms.DataVisualization.Charting.Chart;

namespace EVTAREL.Scheduler.UI
{
    public partial class SCurveForm : Form
    {
        /// <summary>
        /// Used as both the starting width and the minimum width of every period column, so a
        /// column can be widened but never made narrower than this many pixels.
        /// </summary>
        private const int ProgressGridMinimumColumnWidth = 58;

        private readonly ProjectSnapshot snapshot;
        private readonly SCurveService service;
        /// <summary>
        /// The curve data that both the grid and the chart read. Unlike snapshot it is not
        /// readonly, so it can be replaced after construction.
        /// </summary>
        private SCurveResult result;
        /// <summary>
        /// Every field given a null-forgiving initializer is set while the layout is built; using
        /// one before InitializeLayout has run would throw.
        /// </summary>
        private SchedulerChart chart = null!;
        private PillComboBox frequencyComboBox = null!;
        private PillComboBox weeklyAnchorComboBox = null!;
        private NumericUpDown monthlyAnchorNumericUpDown = null!;
        private Label anchorLabel = null!;
        private Label periodLabel = null!;
        private PillButton toggleLabelsButton = null!;
        private PillButton applyButton = null!;
        private PillButton toggleBaselineButton = null!;
        private PillButton toggleCloudCutoffsButton = null!;
        private PillButton forecastRiskButton = null!;
        private PillButton exportPptxButton = null!;
        /// <summary>
        /// The two label flags start out true when the S-curve setting asks for data labels by
        /// default, and false otherwise.
        /// </summary>
        private bool showPlannedLabels;
        private bool showActualLabels;
        /// <summary>
        /// Together with baselineCurveResult, this flag decides whether PopulateProgressGrid adds
        /// the "Baseline Cum." row.
        /// </summary>
        private bool showBaselineCurve;
        /// <summary>
        /// Together with a non-empty _cloudCutoffs list, this flag decides whether the cloud-cutoff
        /// row is added.
        /// </summary>
        private bool showCloudCutoffs;
        /// <summary>
        /// Filled by RecomputeBaselineCurve before the grid is first built, so the overlay row can
        /// use it on the first pass.
        /// </summary>
        private BaselineCurveResult? baselineCurveResult;

        /// <summary>
        /// Cloud cutoff points loaded from the Planning Cloud Database.
        /// </summary>
        private List<CloudCutoffPointDto>? _cloudCutoffs;

        /// <summary>
        /// Whether a cloud cutoff load is in progress.
        /// </summary>
        private bool _isLoadingCloudCutoffs;

        /// <summary>
        /// Whether a PPTX export is in progress.
        /// </summary>
        private bool _isExportingPptx;

        /// <summary>
        /// Whether an Excel export is in progress.
        /// </summary>
        private bool _isExportingExcel;

        /// <summary>
        /// Resolved cloud project ID obtained from backend mapping.
        /// </summary>
        private int? _resolvedCloudProjectId;

        /// <summary>
        /// Resolved cloud project folder obtained from backend mapping.
        /// </summary>
        private string? _resolvedCloudProjectFolder;
        private ToolTip controlToolTip = null!;
        private bool controlsInitialized;
        /// <summary>
        /// Stays true from the moment a synchronization is queued until it runs, so repeated
        /// requests in the meantime return at once.
        /// </summary>
        private bool progressGridSynchronizationPending;

        private DataGridView progressGrid = null!;
        private TableLayoutPanel chartContainer = null!;
        private TableLayoutPanel topControlsRow = null!;
        private bool compactToolbar;

        private Panel scopeModePanel = null!;
        private PillButton scopeModeTradesButton = null!;
        private PillButton scopeModeOutlineButton = null!;
        private PillComboBox outlineLevelComboBox = null!;
        private PillComboBox scopeComboBox = null!;
        private Label scopeLabel = null!;

        private List<WorkPackageScope> availableScopes;
        private WorkPackageViewMode currentScopeViewMode;
        private int currentOutlineLevel;
        private bool suppressScopeModeEvents;

        /// <summary>
        /// The initial summary task id chosen at launch.
        /// </summary>
        private readonly int initialSummaryTaskId;

        private Label summaryTitleLabel = null!;
        private Label projectNameLabel = null!;
        private Label statusDateLabel = null!;
        private Label weightingLabel = null!;
        private Label progressSummaryLabel = null!;

        private PillButton toggleAllScopesButton = null!;
        private PillButton toggleTableExpandButton = null!;
        /// <summary>
        /// The grid takes the multi-scope path only when this is true and multiScopeResult holds at
        /// least one scope result.
        /// </summary>
        private bool isAllScopesMode;
        private bool isTableExpanded;

        private MultiScopeSCurveResult? multiScopeResult;

        /// <summary>
        /// Resolves the chart/progress-grid color for a single scope. Trade scopes (S/C, M/E/P,
        /// etc.) use keyword-based trade colors so the same trade is always the same color across
        /// the UI. Outline scopes use a fixed accent (navy) for "Overall" itself, then fall back
        /// to a deterministic palette by sibling order so each direct child at the current level
        /// gets a stable, distinguishable color.
        /// </summary>
        public static Color GetScopeColor(WorkPackageScope scope, int scopeIndex)
        {
            // Trade scopes take their color from the trade key alone and ignore scopeIndex, so a
            // trade keeps the same color whatever its position.
            if (scope != null && !scope.IsOutlineScope)
            {
                return GetTradeColor(scope.TradeKey);
            }

            // The key is compared without regard to case and gets the same navy that GetTradeColor
            // returns for OVERALL.
            if (scope != null && string.Equals(scope.TradeKey, "OVERALL", StringComparison.OrdinalIgnoreCase))
            {
                return Color.FromArgb(0, 51, 102);
            }

            // Index 0 and index 1 both map to palette entry 0, index 2 to entry 1, and so on;
            // negative indexes are clamped to 0. With a palette of n entries, index n+1 wraps back
            // to entry 0. A null scope also ends up here.
            int paletteIndex = (Math.Max(0, scopeIndex - 1)) % OutlinePalette.Length;
            return OutlinePalette[paletteIndex];
        }

        /// <summary>
        /// Trade-keyword color map cached locally so the chart and the progress grid
        /// always emit the exact same color for the same trade.
        /// </summary>
        public static Color GetTradeColor(string? tradeKey)
        {
            // A null key becomes the empty string, and ToUpperInvariant makes the match
            // case-insensitive whatever the culture. Any key not listed, the empty one included,
            // gets the shared indigo default.
            switch ((tradeKey ?? string.Empty).ToUpperInvariant())
            {
                case "OVERALL":
                    return Color.FromArgb(0, 51, 102);
                case "CONSTRUCTION":
                    return Color.FromArgb(71, 85, 105);
                case "STRUCTURAL":
                    return Color.FromArgb(29, 78, 216);
                case "ARCHITECTURAL":
                    return Color.FromArgb(217, 119, 6);
                case "MEP":
                    return Color.FromArgb(5, 150, 105);
                case "INFRASTRUCTURE":
                    return Color.FromArgb(124, 58, 237);
                case "LANDSCAPE":
                    return Color.FromArgb(13, 148, 136);
                case "ID":
                    return Color.FromArgb(225, 29, 72);
                default:
                    return Color.FromArgb(99, 102, 241);
            }
        }

        /// <summary>
        /// Passes a summary task id of 0, which means InitializeLayout does not request the initial
        /// chart refresh.
        /// </summary>
        public SCurveForm(SCurveResult result)
            : this(null, result, 0)
        {
        }

        public SCurveForm(ProjectSnapshot? snapshot, SCurveResult result)
            : this(snapshot, result, 0)
        {
        }

        private List<OutlineLevelSummary> availableOutlineLevels = new List<OutlineLevelSummary>();

        /// <summary>
        /// Only result is required; snapshot may be null. All layout is built here, in the
        /// constructor, before the form is shown.
        /// </summary>
        public SCurveForm(ProjectSnapshot? snapshot, SCurveResult result, int initialSummaryTaskId, WorkPackageViewMode initialViewMode = WorkPackageViewMode.Trades, int initialOutlineLevel = 0)
        {
            // Checked up front because PopulateProgressGrid and the banner read result while the
            // layout is being built.
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            this.snapshot = snapshot;
            this.service = new SCurveService();
            this.result = result;
            this.initialSummaryTaskId = initialSummaryTaskId;
            this.currentScopeViewMode = initialViewMode;
            // A negative outline level is clamped to 0.
            this.currentOutlineLevel = Math.Max(0, initialOutlineLevel);
            // When no settings are loaded, a fresh AppSettings supplies the label default.
            var appSettings = SettingsService.Instance.Current ?? new AppSettings();
            if (appSettings.SCurve.ShowDataLabelsByDefault)
            {
                showPlannedLabels = true;
                showActualLabels = true;
            }

            // Paired with ResumeLayout(false) at the end of InitializeLayout, so adding all the
            // child controls costs one layout pass rather than many.
            SuspendLayout();
            Text = "EVTAREL Scheduler — S-Curve";
            ClientSize = new Size(1180, 780);
            MinimumSize = new Size(700, 540);
            StartPosition = FormStartPosition.CenterParent;
            // Set before InitializeLayout so that child controls created there inherit this font.
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            DoubleBuffered = true;

            InitializeLayout();
        }

        private void InitializeLayout()
        {
            // The height of 92 matches the fixed 92-pixel first row of rootLayout.
            Panel summaryPanel = new Panel()
            {
                Dock = DockStyle.Fill,
                Height = 92,
                BackColor = Color.White,
                Padding = new Padding(12, 6, 12, 6)
            };

            TableLayoutPanel summaryLayout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                BackColor = Color.White
            };
            summaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            summaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            summaryLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            summaryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            summaryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            summaryTitleLabel = new Label()
            {
                Text = "S-Curve Progress",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12.5F, FontStyle.Bold, GraphicsUnit.Point, 0),
                ForeColor = Color.FromArgb(0, 51, 102),
                TextAlign = ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = false,
                Padding = new Padding(6, 0, 6, 0)
            };
            summaryLayout.Controls.Add(summaryTitleLabel, 0, 0);
            summaryLayout.SetColumnSpan(summaryTitleLabel, 2);

            projectNameLabel = CreateSummaryLabel(string.Empty);
            statusDateLabel = CreateSummaryLabel(string.Empty);
            weightingLabel = CreateSummaryLabel(string.Empty);
            progressSummaryLabel = CreateSummaryLabel(string.Empty);

            summaryLayout.Controls.Add(projectNameLabel, 0, 1);
            summaryLayout.Controls.Add(statusDateLabel, 1, 1);
            summaryLayout.Controls.Add(weightingLabel, 0, 2);
            summaryLayout.Controls.Add(progressSummaryLabel, 1, 2);

            summaryPanel.Controls.Add(summaryLayout);

            // Must run before CreateProgressGrid: that call populates the grid at once, and the
            // baseline overlay row reads baselineCurveResult.
            RecomputeBaselineCurve();

            UpdateSummaryBanner();

            Action<int, float> layoutToolbarRef;
            Panel controlsPanel = CreateControlsPanel(out layoutToolbarRef);
            _layoutToolbar = layoutToolbarRef;

            chart = CreateChart();
            progressGrid = CreateProgressGrid();

            chart.Margin = new Padding(0);
            progressGrid.Margin = new Padding(0);

            chartContainer = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(0),
                ColumnCount = 1,
                RowCount = 2
            };
            chartContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            chartContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The grid row starts at 218 pixels. UpdateProgressGridHeight adjusts it right after
            // and again on every size change of the container.
            chartContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 218F));
            // Every layout pass of the container realigns the chart area and queues a column
            // synchronization, so the grid columns follow the plot area.
            chartContainer.Layout += ChartContainer_Layout;
            // Paired with chartContainer.ResumeLayout further down, after the root layout has been
            // attached to the form.
            chartContainer.SuspendLayout();
            chartContainer.Controls.Add(chart, 0, 0);
            chartContainer.Controls.Add(progressGrid, 0, 1);

            chartContainer.SizeChanged += (sender, args) =>
            {
                UpdateProgressGridHeight();
            };

            UpdateProgressGridHeight();

            TableLayoutPanel rootLayout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                BackColor = SystemColors.Control,
                ColumnCount = 1,
                RowCount = 3
            };
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Row heights are 92 pixels for the banner and 94 for the toolbar; the chart and grid
            // container takes all remaining height.
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 94F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            rootLayout.SuspendLayout();

            rootLayout.Controls.Add(summaryPanel, 0, 0);
            rootLayout.Controls.Add(controlsPanel, 0, 1);
            rootLayout.Controls.Add(chartContainer, 0, 2);

            Controls.Add(rootLayout);

            // ResumeLayout(false) does not force an immediate layout, so the nested resumes do not
            // each trigger a pass. ApplyToolbarLayout then runs once, with all controls already
            // parented.
            rootLayout.ResumeLayout(false);

            chartContainer.ResumeLayout(false);

            ResumeLayout(false);

            ApplyToolbarLayout();

            this.ClientSizeChanged += (sender, args) =>
            {
                ApplyToolbarLayout();
            };

            // Pressing Enter anywhere on the form triggers the apply button.
            AcceptButton = applyButton;

            // The initial chart refresh is requested here only when a summary task was chosen at
            // launch.
            if (initialSummaryTaskId != 0)
            {
                RefreshChartIfReady();
            }

            // Shown fires once the window handle exists, which lets the BeginInvoke inside
            // RequestProgressGridSynchronization go ahead.
            this.Shown += SCurveForm_Shown;
            this.Resize += SCurveForm_Resize;

            // The licensing check runs on a pool thread. Its result is boxed to object and cast
            // back, so a null or other-typed result leaves the form open. Any exception from the
            // check also leaves it open.
            this.Load += async (sender, args) =>
            {
                try
                {
                    var result = await System.Threading.Tasks.Task.Run(
                        () => (object?)EVTAREL.Scheduler.Services.LicensingBootstrap.TryInitialize());
                    var state = result as EVTAREL.Scheduler.Services.LicensingBootstrapResult;
                    if (state != null && state.Status == EVTAREL.Scheduler.Models.LicenseBootstrapStatus.Blocked)
                    {
                        EVTAREL.Scheduler.Services.LicensingBootstrap.ShowStateMessageboxIfNeeded(state);
                        // After the await, the code continues on the UI thread, so closing the
                        // form here is done on the thread that owns it.
                        this.Close();
                    }
                }
                catch
                {
                }
            };

            // When the DPI changes, fonts are scaled with overrides keyed by name, matched
            // case-insensitively, and then the whole control tree is rescaled.
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                WinFormsDpiHelper.ScaleControlFonts(
                    this,
                    new Dictionary<string, Font>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "Chart", new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point, 0) },
                        { "ProgressGrid", new Font("Segoe UI", 7.5F, FontStyle.Regular, GraphicsUnit.Point, 0) },
                        { "ProgressGridRowHeader", new Font("Segoe UI", 7.5F, FontStyle.Bold, GraphicsUnit.Point, 0) }
                    });
                WinFormsDpiHelper.RescaleControlTree(this);
            });
        }

        private void SCurveForm_Shown(object? sender, EventArgs e)
        {
            // Show, resize and container layout all run the same sequence: size the grid row,
            // place the chart area, then queue a column alignment.
            UpdateProgressGridHeight();
            UpdateChartAreaVerticalPosition();
            RequestProgressGridSynchronization();
        }

        private void SCurveForm_Resize(object? sender, EventArgs e)
        {
            UpdateProgressGridHeight();
            UpdateChartAreaVerticalPosition();
            RequestProgressGridSynchronization();
        }

        private void ChartContainer_Layout(object? sender, LayoutEventArgs e)
        {
            UpdateChartAreaVerticalPosition();
            RequestProgressGridSynchronization();
        }

        /// <summary>
        /// Only the chart-area paint requests a synchronization, because that is the point where
        /// the plot position is final. Paints of other chart elements are ignored.
        /// </summary>
        private void Chart_PostPaint(object? sender, ChartPaintEventArgs e)
        {
            if (e.ChartElement is ChartArea)
            {
                RequestProgressGridSynchronization();
            }
        }

        private void RequestProgressGridSynchronization()
        {
            // BeginInvoke needs a window handle, so calls made before the handle exists or during
            // disposal are dropped. A call made while a synchronization is already queued is
            // dropped as well.
            if (progressGridSynchronizationPending || IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }

            progressGridSynchronizationPending = true;
            BeginInvoke(new MethodInvoker(() =>
            {
                // The flag is cleared before synchronizing, so a request raised by the
                // synchronization itself, such as a repaint, is queued for a later turn rather
                // than lost.
                progressGridSynchronizationPending = false;
                SynchronizeProgressGridColumns();
            }));
        }

        private DataGridView CreateProgressGrid()
        {
            // Column headers are hidden because date and period are shown as data rows 0 and 1.
            // The built-in clipboard copy is turned off, so copying goes only through the handlers
            // in the context menu.
            DataGridView grid = new DataGridView()
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                MultiSelect = true,
                RowHeadersVisible = true,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                EnableHeadersVisualStyles = true,
                ScrollBars = ScrollBars.Both,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersVisible = false,
                RowHeadersWidth = 100,
                RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
                DefaultCellStyle = new DataGridViewCellStyle()
                {
                    Font = FontUi8Regular,
                    ForeColor = Color.FromArgb(32, 32, 32),
                    SelectionBackColor = Color.FromArgb(196, 224, 252),
                    SelectionForeColor = Color.FromArgb(20, 20, 20)
                },
                RowTemplate = new DataGridViewRow()
                {
                    Height = 24,
                    MinimumHeight = 24
                },
                RowHeadersDefaultCellStyle = new DataGridViewCellStyle()
                {
                    Alignment = DataGridViewContentAlignment.MiddleLeft,
                    BackColor = Color.FromArgb(242, 242, 242),
                    Font = FontUi8Bold,
                    Padding = new Padding(2, 0, 2, 0),
                    WrapMode = DataGridViewTriState.False
                }
            };

            // The grid's mouse and key handlers are attached here, beside a context menu whose
            // items call the copy and selection helpers.
            grid.TopLeftHeaderCell.ToolTipText = "Click to select entire table (Ctrl+A)";
            grid.CellClick += ProgressGrid_CellClick;
            grid.CellMouseDown += ProgressGrid_CellMouseDown;
            grid.RowHeaderMouseClick += ProgressGrid_RowHeaderMouseClick;
            grid.KeyDown += ProgressGrid_KeyDown;

            ContextMenuStrip gridCtxMenu = new ContextMenuStrip();
            ToolStripMenuItem copyItem = new ToolStripMenuItem("Copy", null, (s, e) => CopySelectedCellsToClipboard(false), System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C);
            ToolStripMenuItem copyWithRowHeadersItem = new ToolStripMenuItem("Copy with Row Headers", null, (s, e) => CopySelectedCellsToClipboard(true));
            ToolStripMenuItem copyTableItem = new ToolStripMenuItem("Copy Entire Table", null, (s, e) => CopyEntireTableToClipboard());
            ToolStripSeparator gridSep = new ToolStripSeparator();
            ToolStripMenuItem selectStatusDateItem = new ToolStripMenuItem("Select Status Date Column", null, (s, e) => SelectStatusDateColumn());
            ToolStripMenuItem selectAllItem = new ToolStripMenuItem("Select All", null, (s, e) => SelectAllGridCells(), System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.A);
            gridCtxMenu.Items.AddRange(new ToolStripItem[] { copyItem, copyWithRowHeadersItem, copyTableItem, gridSep, selectStatusDateItem, selectAllItem });
            grid.ContextMenuStrip = gridCtxMenu;

            // The grid is filled before it is returned, so it already has its rows and columns
            // when it is placed in the container.
            PopulateProgressGrid(grid);
            SetDoubleBuffered(grid);
            return grid;
        }

        private static void SetDoubleBuffered(Control control)
        {
            if (control == null)
            {
                return;
            }

            try
            {
                // DoubleBuffered is a protected property of Control, so it is set through
                // reflection. If that fails the exception is swallowed, and the grid simply paints
                // without double buffering.
                typeof(Control).InvokeMember(
                    "DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty,
                    null,
                    control,
                    new object[] { true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the grid completely, columns and rows, from the current result, scope mode and
        /// overlay flags; callers can run it again after any of these change.
        /// </summary>
        private void PopulateProgressGrid(DataGridView grid)
        {
            if (grid == null)
            {
                return;
            }

            // Rows are cleared before the columns are removed one at a time, so the grid ends up
            // completely empty.
            grid.Rows.Clear();
            while (grid.Columns.Count > 0)
            {
                grid.Columns.RemoveAt(0);
            }

            // With no points the grid is left with no columns at all, and the tooltip setup and
            // status-date selection below are skipped.
            if (result.Points == null || result.Points.Count == 0)
            {
                return;
            }

            // Null points are dropped first, so column i, every row array and points[i] all refer
            // to the same period.
            List<SCurvePoint> points = new List<SCurvePoint>();
            foreach (SCurvePoint pt in result.Points)
            {
                if (pt != null) points.Add(pt);
            }

            foreach (SCurvePoint pt in points)
            {
                // When a period has no label, the date formatted as dd MMM is used instead. The
                // column name adds the date as yyyyMMdd, so two periods with the same label still
                // get different names.
                string label = string.IsNullOrEmpty(pt.PeriodLabel) ? pt.Date.ToString("dd MMM") : pt.PeriodLabel;
                grid.Columns.Add(new DataGridViewTextBoxColumn()
                {
                    Name = label + "_" + pt.Date.ToString("yyyyMMdd"),
                    HeaderText = string.Empty,
                    Width = ProgressGridMinimumColumnWidth,
                    MinimumWidth = ProgressGridMinimumColumnWidth,
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    Resizable = DataGridViewTriState.True,
                    DefaultCellStyle = new DataGridViewCellStyle()
                    {
                        Alignment = DataGridViewContentAlignment.MiddleCenter
                    }
                });
            }

            // The multi-scope path keeps the period columns just built and fills in its own rows.
            // It returns early, so none of the fixed rows or overlay rows below are added.
            if (isAllScopesMode && multiScopeResult != null && multiScopeResult.ScopeResults.Count > 0)
            {
                PopulateMultiScopeProgressGrid(grid, points);
                return;
            }

            object[] dateRow = new object[points.Count];
            object[] periodRow = new object[points.Count];
            object[] plannedRow = new object[points.Count];
            object[] plannedCumRow = new object[points.Count];
            object[] actualRow = new object[points.Count];
            object[] actualCumRow = new object[points.Count];
            object?[] varianceRow = new object?[points.Count];
            object[] aheadDelayRow = new object[points.Count];

            // Numeric copies of the variance and ahead/delay values are kept in these arrays,
            // because the row cells hold formatted strings and the styling needs the numbers.
            double?[] varianceValues = new double?[points.Count];
            double?[] aheadDelayValues = new double?[points.Count];
            double previousCumulative = 0d;
            double? previousActualCumulative = null;

            for (int i = 0; i < points.Count; i++)
            {
                SCurvePoint pt = points[i];
                // Planned for the period is this cumulative minus the previous one. For example,
                // cumulatives of 12.5 and then 20.0 give 7.5 for the second period, and the first
                // period is measured from 0.
                double plannedThisPeriod = pt.PlannedCumulativePercent - previousCumulative;
                string actualThisPeriod = "N/A";
                string actualCumFormatted = "N/A";
                if (pt.ActualCumulativePercent.HasValue)
                {
                    // Actual for the period is measured from the last period that had an actual
                    // value, so N/A gaps are skipped. For example, cumulatives of 5.0, none and
                    // 11.0 give 5.0, N/A and 6.0; the first actual shows its full cumulative.
                    double actThisPeriod = previousActualCumulative.HasValue
                        ? pt.ActualCumulativePercent.Value - previousActualCumulative.Value
                        : pt.ActualCumulativePercent.Value;
                    actualThisPeriod = FormatPercent(actThisPeriod);
                    actualCumFormatted = FormatPercent(pt.ActualCumulativePercent.Value);
                    previousActualCumulative = pt.ActualCumulativePercent.Value;
                }

                dateRow[i] = pt.Date.ToString("dd MMM");
                string displayLabel = string.IsNullOrEmpty(pt.PeriodLabel) ? pt.Date.ToString("dd MMM") : pt.PeriodLabel;
                periodRow[i] = displayLabel;
                plannedRow[i] = FormatPercent(plannedThisPeriod);
                plannedCumRow[i] = FormatPercent(pt.PlannedCumulativePercent);
                actualRow[i] = actualThisPeriod;
                actualCumRow[i] = actualCumFormatted;

                if (pt.ActualCumulativePercent.HasValue)
                {
                    // The variance uses values already rounded to one decimal, so it matches the
                    // rounded cumulatives. For example, actual 10.26 and planned 12.24 round to
                    // 10.3 and 12.2, giving -1.9. Math.Round uses banker's rounding at exact
                    // midpoints.
                    double rndActual = Math.Round(pt.ActualCumulativePercent.Value, 1);
                    double rndPlanned = Math.Round(pt.PlannedCumulativePercent, 1);
                    double rndVariance = Math.Round(rndActual - rndPlanned, 1);
                    varianceValues[i] = rndVariance;
                    varianceRow[i] = FormatVariance(rndVariance);
                    // When there is an actual but no ahead/delay value, the cell shows "0 d" and
                    // the numeric value stays null for styling.
                    if (pt.AheadDelayDays.HasValue)
                    {
                        double aeDays = pt.AheadDelayDays.Value;
                        aheadDelayValues[i] = aeDays;
                        aheadDelayRow[i] = FormatAheadDelay(aeDays);
                    }
                    else
                    {
                        aheadDelayRow[i] = "0 d";
                    }
                }
                else
                {
                    // Periods with no actual show N/A in both derived rows and keep null numeric
                    // values.
                    varianceRow[i] = "N/A";
                    aheadDelayRow[i] = "N/A";
                }

                // The previous planned value is updated for every point, whether or not that point
                // has an actual.
                previousCumulative = pt.PlannedCumulativePercent;
            }

            // The row order is fixed. The header and styling calls below address rows by these
            // indexes, so overlay rows always come after index 7.
            grid.Rows.Add(dateRow);       // Row 0: Date
            grid.Rows.Add(periodRow);     // Row 1: Period
            grid.Rows.Add(plannedRow);    // Row 2: Planned (per-period)
            grid.Rows.Add(plannedCumRow); // Row 3: Planned Cumulative
            grid.Rows.Add(actualRow);     // Row 4: Actual (per-period)
            grid.Rows.Add(actualCumRow);  // Row 5: Actual Cumulative
            grid.Rows.Add(varianceRow);   // Row 6: Variance
            grid.Rows.Add(aheadDelayRow); // Row 7: Ahead/Delay

            SetRowHeader(grid.Rows[0], "Date", "Date");
            SetRowHeader(grid.Rows[1], "Period", "Period Number");
            SetRowHeader(grid.Rows[2], "Planned", "Planned Progress (%)");
            SetRowHeader(grid.Rows[3], "Plan Cum.", "Planned Cumulative Progress (%)");
            SetRowHeader(grid.Rows[4], "Actual", "Actual Progress (%)");
            SetRowHeader(grid.Rows[5], "Act. Cum.", "Actual Cumulative Progress (%)");
            SetRowHeader(grid.Rows[6], "Variance", "Variance (Actual Cumulative - Planned Cumulative)");
            SetRowHeader(grid.Rows[7], "Ahead/Delay", "Ahead / Delay in days (Earned Schedule)");

            // Styling
            ApplyRowStyle(grid.Rows[2], Color.FromArgb(245, 245, 245), Color.FromArgb(32, 32, 32));
            ApplyRowStyle(grid.Rows[3], Color.FromArgb(245, 245, 245), Color.FromArgb(32, 32, 32));
            ApplyRowStyle(grid.Rows[4], Color.FromArgb(232, 242, 252), Color.FromArgb(32, 32, 32));
            ApplyRowStyle(grid.Rows[5], Color.FromArgb(232, 242, 252), Color.FromArgb(32, 32, 32));

            // These two rows are styled from the numeric arrays rather than from the cell text.
            ApplyVarianceStyle(grid.Rows[6], varianceValues);
            ApplyAheadDelayStyle(grid.Rows[7], aheadDelayValues);

            // Baseline Cumulative row — shown only when overlay is enabled and baseline exists
            if (showBaselineCurve && baselineCurveResult != null
                && baselineCurveResult.HasBaselineData
                && baselineCurveResult.Points != null
                && baselineCurveResult.Points.Count > 0)
            {
                // Baseline points are matched to periods by position, not by date. Periods beyond
                // the end of the baseline list, or with a null baseline point, show "-".
                object[] baselineCumRow = new object[points.Count];
                for (int i = 0; i < points.Count; i++)
                {
                    if (i < baselineCurveResult.Points.Count && baselineCurveResult.Points[i] != null)
                    {
                        baselineCumRow[i] = FormatPercent(baselineCurveResult.Points[i].BaselineCumulativePercent);
                    }
                    else
                    {
                        baselineCumRow[i] = "-";
                    }
                }

                // The OVERLAY_ROW tag marks the row so it can be told apart from the eight fixed
                // rows.
                int baselineRowIdx = grid.Rows.Add(baselineCumRow);
                DataGridViewRow baselineRow = grid.Rows[baselineRowIdx];
                baselineRow.Tag = "OVERLAY_ROW";
                SetRowHeader(baselineRow, "Baseline Cum.", "MS Project Saved Baseline Cumulative Progress (%)");
                ApplyRowStyle(baselineRow, Color.FromArgb(240, 249, 255), Color.FromArgb(3, 105, 161));
                baselineRow.DefaultCellStyle.Font = FontUi8Bold;
                baselineRow.HeaderCell.Style.BackColor = Color.FromArgb(224, 242, 254);
                baselineRow.HeaderCell.Style.ForeColor = Color.FromArgb(2, 132, 199);
                baselineRow.HeaderCell.Style.Font = FontUi8Bold;
            }

            // Cloud Cutoffs row — shown only when overlay is enabled and cloud data is available
            if (showCloudCutoffs && _cloudCutoffs != null && _cloudCutoffs.Count > 0)
            {
                // Each period's cutoff is looked up by its date and the result's frequency. The
                // matched value is formatted here with one decimal, and periods with no match or
                // no actual value show "-".
                object[] cutoffCumRow = new object[points.Count];
                for (int i = 0; i < points.Count; i++)
                {
                    SCurvePoint pt = points[i];
                    var matchingCutoff = FindMatchingCutoff(pt.Date, result.Frequency);

                    if (matchingCutoff != null && matchingCutoff.ActualPercent.HasValue)
                    {
                        cutoffCumRow[i] = $"{matchingCutoff.ActualPercent.Value:0.0}%";
                    }
                    else
                    {
                        cutoffCumRow[i] = "-";
                    }
                }

                int cutoffRowIdx = grid.Rows.Add(cutoffCumRow);
                DataGridViewRow cutoffRow = grid.Rows[cutoffRowIdx];
                cutoffRow.Tag = "OVERLAY_ROW";
                SetRowHeader(cutoffRow, "☁ Cloud Cutoffs", "Historical as-recorded progress cutoffs from Planning Cloud Database");
                ApplyRowStyle(cutoffRow, Color.FromArgb(254, 243, 199), Color.FromArgb(146, 64, 14));
                cutoffRow.DefaultCellStyle.Font = FontUi8Bold;
                cutoffRow.HeaderCell.Style.BackColor = Color.FromArgb(254, 243, 199);
                cutoffRow.HeaderCell.Style.ForeColor = Color.FromArgb(180, 83, 9);
                cutoffRow.HeaderCell.Style.Font = FontUi8Bold;
            }

            // Tooltips are built from the same filtered points, so they line up with the columns.
            SetGridToolTips(grid, points, 7);

            // Skipped on the first build inside CreateProgressGrid, because the grid has no handle
            // yet at that point.
            if (grid.IsHandleCreated)
            {
                WinFormsDpiHelper.ScaleDataGridView(grid);
            }

            // After a rebuild the old selection is gone, so the status-date column is selected
            // again every time the grid is repopulated.
            SelectStatusDateColumn(grid);
        }
    }
}
