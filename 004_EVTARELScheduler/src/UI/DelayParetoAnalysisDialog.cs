/*
 * Shows a dialog that asks a cloud service for one project's delay analytics and displays them as
 * a Pareto chart, a root-cause grid and a drill-down grid of delayed tasks. Loading starts when
 * the form is first shown, and PopulateUI then fills the header badges, chart and category grid
 * from the single stored response. Selecting a category row reads the category object from that
 * row's Tag and refills the task grid. Export writes the same stored response to CSV, so it does
 * nothing useful until a load has succeeded.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public class DelayParetoAnalysisDialog : Form
    {
        private readonly string _projectFolder;
        private readonly string _projectName;
        /// <summary>
        /// Created on first need in PopulateUI and shared by every vital-few cell, so it is
        /// released once in Dispose rather than per cell.
        /// </summary>
        private Font _vitalFewBoldFont;
        /// <summary>
        /// Stays null until a load succeeds; PopulateUI and the export handler both check for that.
        /// </summary>
        private DelayAnalyticsResponseDto _analytics;

        // UI controls
        private Panel pnlHeader;
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        private Label lblVitalFewBadge;
        private Label lblTotalDelayedBadge;
        private Label lblTotalVarianceBadge;

        private SplitContainer splitMain;
        private Panel pnlChartContainer;
        private ParetoChartControl chartPareto;

        private Panel pnlRight;
        private DataGridView gridCategories;
        private Label lblTasksHeader;
        private DataGridView gridTasks;

        private Panel pnlFooter;
        private PillButton btnExportCsv;
        private PillButton btnClose;
        private ProgressBar prgLoading;
        private Label lblStatus;

        /// <summary>
        /// Only the shared bold font is released here, because this form created it and no single
        /// control owns it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _vitalFewBoldFont != null)
            {
                _vitalFewBoldFont.Dispose();
                _vitalFewBoldFont = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// A null folder becomes an empty string, and the title falls back to the folder and then
        /// "Active Project". Loading waits for Shown so the window and its progress bar are visible
        /// during the request; failures are handled inside LoadAnalyticsAsync.
        /// </summary>
        public DelayParetoAnalysisDialog(string projectFolder, string projectName = null)
        {
            _projectFolder = projectFolder ?? "";
            _projectName = projectName ?? projectFolder ?? "Active Project";
            InitializeComponent();
            Shown += async (s, e) => await LoadAnalyticsAsync();
        }

        /// <summary>
        /// The fixed Locations are only starting points, because layoutChrome re-anchors the badges
        /// and footer controls from the right edge on every resize, load and DPI change. The
        /// category grid's height is capped at a scaled 220 or half the space left in the right
        /// panel. For example, a client height of 500 minus padding 20, title 26 and header 28
        /// leaves 426, so the grid gets 213.
        /// </summary>
        private void InitializeComponent()
        {
            Action layoutChrome = null;

            SuspendLayout();
            Text = $"80/20 Pareto Delay Analysis — {_projectName}";
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            ClientSize = new Size(1020, 680);
            MinimumSize = new Size(700, 480);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9f, FontStyle.Regular);

            // ========== HEADER PANEL ==========
            pnlHeader = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White };
            pnlHeader.Paint += (s, e) =>
            {
                using (var p = new Pen(Color.FromArgb(226, 232, 240), 1)) { e.Graphics.DrawLine(p, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1); }
            };

            lblHeaderTitle = new Label
            {
                Text = "📊 80/20 Pareto Delay Root Cause Analytics",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(20, 14),
                AutoSize = true
            };

            lblHeaderSubtitle = new Label
            {
                Text = $"Project: {_projectName} • Isolates the Vital Few root causes driving schedule slippage",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(22, 42),
                AutoEllipsis = true,
                UseMnemonic = false
            };

            lblVitalFewBadge = new Label
            {
                Text = "Vital Few: Loading...",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 83, 9),
                BackColor = Color.FromArgb(254, 243, 199),
                Location = new Point(620, 16),
                Size = new Size(220, 26),
                AutoEllipsis = true,
                UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblTotalDelayedBadge = new Label
            {
                Text = "Delayed Tasks: 0",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(185, 28, 28),
                BackColor = Color.FromArgb(254, 226, 226),
                Location = new Point(620, 46),
                Size = new Size(130, 22),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblTotalVarianceBadge = new Label
            {
                Text = "Slippage: 0.0%",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(2, 132, 199),
                BackColor = Color.FromArgb(224, 242, 254),
                Location = new Point(758, 46),
                Size = new Size(140, 22),
                TextAlign = ContentAlignment.MiddleCenter
            };

            pnlHeader.Controls.Add(lblHeaderTitle);
            pnlHeader.Controls.Add(lblHeaderSubtitle);
            pnlHeader.Controls.Add(lblVitalFewBadge);
            pnlHeader.Controls.Add(lblTotalDelayedBadge);
            pnlHeader.Controls.Add(lblTotalVarianceBadge);

            // ========== FOOTER PANEL ==========
            pnlFooter = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.White };
            pnlFooter.Paint += (s, e) => { using (var p = new Pen(Color.FromArgb(226, 232, 240), 1)) { e.Graphics.DrawLine(p, 0, 0, pnlFooter.Width, 0); } };

            lblStatus = new Label
            {
                Text = "Ready",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(20, 16),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseMnemonic = false
            };

            prgLoading = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Location = new Point(250, 18),
                Size = new Size(140, 16),
                Visible = false
            };

            btnExportCsv = new PillButton
            {
                Text = "💾 Export CSV",
                Size = new Size(110, 32),
                Location = new Point(740, 10),
                NormalBackColor = Color.FromArgb(241, 245, 249),
                HoverBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(30, 41, 59),
                BorderColor = Color.FromArgb(203, 213, 225),
                BorderWidth = 1f
            };
            btnExportCsv.Click += BtnExportCsv_Click;

            btnClose = new PillButton
            {
                Text = "Close",
                Size = new Size(90, 32),
                Location = new Point(860, 10),
                NormalBackColor = Color.FromArgb(2, 132, 199),
                HoverBackColor = Color.FromArgb(3, 105, 161),
                NormalForeColor = Color.White
            };
            btnClose.Click += (s, e) => Close();

            pnlFooter.Controls.Add(lblStatus);
            pnlFooter.Controls.Add(prgLoading);
            pnlFooter.Controls.Add(btnExportCsv);
            pnlFooter.Controls.Add(btnClose);

            // ========== SPLIT CONTAINER ==========
            splitMain = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 520,
                SplitterWidth = 6,
                BackColor = Color.FromArgb(226, 232, 240)
            };

            // Left panel: Pareto Chart
            pnlChartContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(12)
            };

            chartPareto = new ParetoChartControl
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            pnlChartContainer.Controls.Add(chartPareto);
            splitMain.Panel1.Controls.Add(pnlChartContainer);

            // Right panel
            pnlRight = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(10)
            };

            var lblCategoriesTitle = new Label
            {
                Text = "Root Cause Distribution",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Dock = DockStyle.Top,
                Height = 26
            };

            gridCategories = new DataGridView
            {
                Dock = DockStyle.Top,
                Height = 220,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.Both,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                Font = new Font("Segoe UI", 8.5f),
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 28,
                RowTemplate = { Height = 25 },
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true
            };
            gridCategories.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            gridCategories.Columns.Add("colIcon", "Icon"); gridCategories.Columns["colIcon"].Width = 40;
            gridCategories.Columns.Add("colLabel", "Root Cause Category"); gridCategories.Columns["colLabel"].Width = 145;
            gridCategories.Columns.Add("colCount", "Count"); gridCategories.Columns["colCount"].Width = 50;
            gridCategories.Columns.Add("colPct", "%"); gridCategories.Columns["colPct"].Width = 50;
            gridCategories.Columns.Add("colCum", "Cum %"); gridCategories.Columns["colCum"].Width = 55;
            gridCategories.Columns.Add("colVital", "Vital Few"); gridCategories.Columns["colVital"].Width = 70;
            gridCategories.SelectionChanged += GridCategories_SelectionChanged;

            lblTasksHeader = new Label
            {
                Text = "Tasks Affected by Selected Root Cause",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(0, 6, 0, 0)
            };

            gridTasks = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.Both,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                Font = new Font("Segoe UI", 8.5f),
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 28,
                RowTemplate = { Height = 24 },
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true
            };
            gridTasks.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            gridTasks.Columns.Add("colTaskWbs", "WBS / ID"); gridTasks.Columns["colTaskWbs"].Width = 85;
            gridTasks.Columns.Add("colTaskName", "Task Name"); gridTasks.Columns["colTaskName"].Width = 140;
            gridTasks.Columns.Add("colTaskVar", "Variance"); gridTasks.Columns["colTaskVar"].Width = 65;
            gridTasks.Columns.Add("colTaskReason", "Reported Reason");
            gridTasks.Columns["colTaskReason"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gridTasks.Columns["colTaskReason"].MinimumWidth = 110;

            pnlRight.Controls.Add(gridTasks);
            pnlRight.Controls.Add(lblTasksHeader);
            pnlRight.Controls.Add(gridCategories);
            pnlRight.Controls.Add(lblCategoriesTitle);
            splitMain.Panel2.Controls.Add(pnlRight);

            Action updateCategoriesHeight = () =>
            {
                int available = pnlRight.ClientSize.Height - pnlRight.Padding.Vertical - lblCategoriesTitle.Height - lblTasksHeader.Height;
                gridCategories.Height = Math.Max(0, Math.Min(WinFormsDpiHelper.Scale(pnlRight, 220), available / 2));
            };
            EventHandler updateCategoriesHeightHandler = (sender, e) => updateCategoriesHeight();
            pnlRight.SizeChanged += updateCategoriesHeightHandler;

            Controls.Add(splitMain);
            Controls.Add(pnlFooter);
            Controls.Add(pnlHeader);

            layoutChrome = () =>
            {
                int outerMargin = WinFormsDpiHelper.Scale(this, 20);
                int gapSmall = WinFormsDpiHelper.Scale(this, 8);
                int gapLarge = WinFormsDpiHelper.Scale(this, 12);
                int headerWidth = pnlHeader.ClientSize.Width;
                lblTotalVarianceBadge.Location = new Point(headerWidth - outerMargin - lblTotalVarianceBadge.Width, WinFormsDpiHelper.Scale(pnlHeader, 46));
                lblTotalDelayedBadge.Location = new Point(lblTotalVarianceBadge.Left - gapSmall - lblTotalDelayedBadge.Width, WinFormsDpiHelper.Scale(pnlHeader, 46));
                lblVitalFewBadge.Location = new Point(lblTotalDelayedBadge.Left, WinFormsDpiHelper.Scale(pnlHeader, 16));
                lblVitalFewBadge.Width = Math.Max(lblTotalDelayedBadge.Width, lblTotalVarianceBadge.Right - lblTotalDelayedBadge.Left);
                lblHeaderSubtitle.Width = Math.Max(0, lblVitalFewBadge.Left - gapLarge - lblHeaderSubtitle.Left);
                lblHeaderSubtitle.Height = lblHeaderSubtitle.PreferredHeight;

                int footerWidth = pnlFooter.ClientSize.Width;
                int footerHeight = pnlFooter.ClientSize.Height;
                btnClose.Location = new Point(footerWidth - outerMargin - btnClose.Width, (footerHeight - btnClose.Height) / 2);
                btnExportCsv.Location = new Point(btnClose.Left - gapLarge - btnExportCsv.Width, (footerHeight - btnExportCsv.Height) / 2);
                prgLoading.Location = new Point(btnExportCsv.Left - gapLarge - prgLoading.Width, (footerHeight - prgLoading.Height) / 2);
                lblStatus.SetBounds(outerMargin, 0, Math.Max(0, prgLoading.Left - gapLarge - outerMargin), footerHeight);
            };

            EventHandler layoutHandler = (s, e) => layoutChrome();
            Resize += layoutHandler;

            Load += (s, e) =>
            {
                WinFormsDpiHelper.ScaleDataGridView(gridCategories);
                WinFormsDpiHelper.ScaleDataGridView(gridTasks);
                WinFormsDpiHelper.ScaleSplitContainer(splitMain, 220, 300, 6, 520);
                layoutChrome();
                WinFormsDpiHelper.FitFormToWorkingArea(this, preserveCentre: true);
                updateCategoriesHeight();
            };
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                WinFormsDpiHelper.ScaleDataGridView(gridCategories);
                WinFormsDpiHelper.ScaleDataGridView(gridTasks);
                WinFormsDpiHelper.ScaleSplitContainer(splitMain, 220, 300, 6, 520);
                layoutChrome();
                WinFormsDpiHelper.FitFormToWorkingArea(this, preserveCentre: true);
                updateCategoriesHeight();
            });

            ResumeLayout(false);
            PerformLayout();
            layoutChrome();
            updateCategoriesHeight();
        }

        /// <summary>
        /// Any failure, whether from the request or from PopulateUI, goes to the catch. It reports
        /// the message both in the status label and in a modal dialog, and the finally block hides
        /// the marquee on every path.
        /// </summary>
        private async Task LoadAnalyticsAsync()
        {
            prgLoading.Visible = true;
            lblStatus.Text = "Computing Pareto delay analytics from cloud...";

            try
            {
                _analytics = await CloudSyncApiClient.GetDelayAnalyticsAsync(_projectFolder, null, null, null);
                PopulateUI();
                lblStatus.Text = $"Pareto analysis loaded for {_analytics.TotalDelayedTasks} delayed tasks.";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Error: " + ex.Message;
                EvtarelLuxuryDialog.Show("Failed to load Pareto delay analytics: " + ex.Message, "EVTAREL Delay Analytics", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                prgLoading.Visible = false;
            }
        }

        private void PopulateUI()
        {
            if (_analytics == null) return;

            // Header
            lblTotalDelayedBadge.Text = $"Delayed Tasks: {_analytics.TotalDelayedTasks}";
            // A minus sign is always put in front of the value, so 12.34 is shown as "Slippage:
            // -12.3%".
            lblTotalVarianceBadge.Text = $"Slippage: -{_analytics.TotalDelayVariance:F1}%";
            if (_analytics.VitalFew != null && _analytics.VitalFew.Count > 0)
            {
                lblVitalFewBadge.Text = "Vital Few (80%): " + string.Join(", ", _analytics.VitalFew);
            }
            else
            {
                lblVitalFewBadge.Text = "Vital Few: None reported";
            }

            // Chart
            chartPareto.SetData(_analytics.Categories);

            // Categories Grid
            gridCategories.Rows.Clear();
            // Each row keeps its category object in Tag, because the selection handler reads it
            // back from there rather than from the cell text.
            foreach (var cat in _analytics.Categories)
            {
                int idx = gridCategories.Rows.Add();
                var row = gridCategories.Rows[idx];
                row.Tag = cat;
                row.Cells["colIcon"].Value = cat.Icon;
                row.Cells["colLabel"].Value = cat.Label;
                row.Cells["colCount"].Value = cat.Count;
                row.Cells["colPct"].Value = $"{cat.Percentage:F1}%";
                row.Cells["colCum"].Value = $"{cat.CumulativePercentage:F1}%";
                row.Cells["colVital"].Value = cat.IsVitalFew ? "★ Vital Few" : "";

                if (cat.IsVitalFew)
                {
                    if (_vitalFewBoldFont == null)
                    {
                        _vitalFewBoldFont = new Font(gridCategories.Font, FontStyle.Bold);
                    }

                    row.Cells["colVital"].Style.ForeColor = Color.FromArgb(185, 28, 28);
                    row.Cells["colVital"].Style.Font = _vitalFewBoldFont;
                }
            }

            if (gridCategories.Rows.Count > 0)
            {
                // Selecting the top row makes the drill-down show the largest category's tasks
                // straight away.
                gridCategories.Rows[0].Selected = true;
                GridCategories_SelectionChanged(gridCategories, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Puts a single row in the grid and calls the selection handler directly, so the task grid
        /// fills without waiting for a selection event.
        /// </summary>
        internal void SelectCategoryForTests(DelayParetoCategoryDto category)
        {
            if (gridCategories == null || category == null)
            {
                return;
            }

            gridCategories.Rows.Clear();
            int idx = gridCategories.Rows.Add(
                category.Icon,
                category.Label,
                category.Count,
                $"{category.Percentage:F1}%",
                $"{category.CumulativePercentage:F1}%",
                category.IsVitalFew ? "★ Vital Few" : "");
            gridCategories.Rows[idx].Tag = category;
            gridCategories.Rows[idx].Selected = true;
            GridCategories_SelectionChanged(gridCategories, EventArgs.Empty);
        }

        internal int TaskDrilldownRowCountForTests
        {
            get { return gridTasks == null ? 0 : gridTasks.Rows.Count; }
        }

        /// <summary>
        /// With no selected row the task grid is cleared. A row whose Tag is not a category leaves
        /// both the header and the task grid unchanged.
        /// </summary>
        private void GridCategories_SelectionChanged(object sender, EventArgs e)
        {
            if (gridCategories.SelectedRows.Count == 0)
            {
                gridTasks.Rows.Clear();
                return;
            }

            var selCat = gridCategories.SelectedRows[0].Tag as DelayParetoCategoryDto;
            if (selCat == null) return;

            lblTasksHeader.Text = $"Tasks Affected by: {selCat.Icon} {selCat.Label} ({selCat.Count} tasks)";
            gridTasks.Rows.Clear();

            if (selCat.Tasks != null && selCat.Tasks.Count > 0)
            {
                for (int i = 0; i < selCat.Tasks.Count; i++)
                {
                    var t = selCat.Tasks[i];
                    if (t == null)
                    {
                        continue;
                    }

                    // The WBS column falls back to TaskId, and the reason column falls back to the
                    // category label, when the task's own value is blank.
                    string wbs = string.IsNullOrWhiteSpace(t.Wbs) ? (t.TaskId ?? string.Empty) : t.Wbs.Trim();
                    // Always signed, with one decimal in the invariant culture: 2.5 gives "+2.5%",
                    // -3 gives "-3.0%" and 0 gives "0.0%".
                    string variance = t.Variance.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%";
                    string reason = string.IsNullOrWhiteSpace(t.DelayReason) ? (selCat.Label ?? string.Empty) : t.DelayReason.Trim();
                    gridTasks.Rows.Add(wbs, t.TaskName ?? string.Empty, variance, reason);
                }
            }
            else
            {
                if (selCat.Count > 0)
                {
                    // When a category has a count but no task list, a single summary row is shown
                    // instead. A count of zero leaves the grid empty.
                    gridTasks.Rows.Add("—", $"Category summary ({selCat.Count} delayed tasks)", $"{selCat.VarianceSum:F1}%", selCat.Label ?? "No task-level breakdown attached");
                }
            }
        }

        private void BtnExportCsv_Click(object sender, EventArgs e)
        {
            if (_analytics == null || _analytics.Categories.Count == 0)
            {
                EvtarelCornerToast.ShowInfo("Export", "No analytics data available to export.", this, 3200);
                return;
            }

            var sfd = new SaveFileDialog();
            sfd.Filter = "CSV Files (*.csv)|*.csv";
            // The default name uses local time to the minute, so two exports within the same
            // minute suggest the same name.
            sfd.FileName = $"Pareto_Delay_Analysis_{DateTime.Now:yyyyMMdd_HHmm}.csv";

            using (sfd)
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        using (var writer = new StreamWriter(sfd.FileName))
                        {
                            writer.WriteLine("Code,Root Cause Category,Count,Percentage,CumulativePercentage,VarianceSum,IsVitalFew");
                            foreach (var cat in _analytics.Categories)
                            {
                                // Inner quotes are doubled because code and label are written
                                // inside quotes. Numbers use the invariant culture so their
                                // decimal point is never a comma, and the flag is written as True
                                // or False.
                                string code = (cat.Code ?? string.Empty).Replace("\"", "\"\"");
                                string label = (cat.Label ?? string.Empty).Replace("\"", "\"\"");
                                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "\"{0}\",\"{1}\",{2},{3:F1},{4:F1},{5:F1},{6}", code, label, cat.Count, cat.Percentage, cat.CumulativePercentage, cat.VarianceSum, cat.IsVitalFew));
                            }
                        }
                        // The success toast appears only after the writer is disposed, so the file
                        // has already been closed when it shows.
                        EvtarelCornerToast.ShowSuccess("Pareto Report Exported", "Pareto delay report exported successfully.", this, 3400);
                    }
                    catch (Exception ex)
                    {
                        EvtarelLuxuryDialog.Show("Export failed: " + ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
    }
}
