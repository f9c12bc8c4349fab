/*
 * Shows a modal review of proposed schedule changes in a grid and returns only the ones the user
 * approves. The constructor builds the layout, adds one row per plan item with the item object
 * kept in the row's Tag, and then sets the selection counter. Each item's IsSelected is the shared
 * state: checkbox edits and the toolbar buttons write it, the counter reads it, and the apply
 * handler collects from it. Apply needs at least one selection and, when deletions are selected, a
 * second confirmation. Only then is ApprovedActions set and the dialog closed with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.UI
{
    public class AiActionPreviewDialog : Form
    {
        private readonly AiActionPreviewPlan _plan;
        private readonly string _aiSummary;

        private Panel pnlHeader;
        private Label lblKicker;
        private Label lblTitle;
        private Label lblSubtitle;
        private Panel pnlSafetyBanner;
        private Label lblSafetySummary;
        private Label lblGuardNotes;
        private Panel pnlToolbar;
        private PillButton btnSelectAll;
        private PillButton btnDeselectAll;
        private Label lblSelectionCount;
        private DataGridView gridActions;
        private Panel pnlBottom;
        private PillButton btnCancel;
        private PillButton btnApply;

        /// <summary>
        /// Stays an empty list unless the apply handler passes its checks; it then holds the same
        /// item objects as the plan, in plan order.
        /// </summary>
        public List<AiActionPreviewItem> ApprovedActions { get; private set; } = new List<AiActionPreviewItem>();

        public AiActionPreviewDialog(AiActionPreviewPlan plan, string aiSummary = null)
        {
            // A null plan becomes an empty one, so the rest of the class can read _plan without
            // checking the field for null.
            _plan = plan ?? new AiActionPreviewPlan();
            _aiSummary = string.IsNullOrWhiteSpace(aiSummary)
                ? "Review proposed schedule changes before applying them to Microsoft Project."
                : aiSummary.Trim();

            InitializeComponent();
            PopulateGrid();
            UpdateSelectionCounter();
        }

        public static List<AiActionPreviewItem> ShowPreviewAndApprove(
            AiActionPreviewPlan plan,
            string aiSummary = null,
            IWin32Window owner = null)
        {
            // Returns null when there is nothing to show, on cancel, or on OK with no approvals,
            // so callers get either null or a non-empty list.
            if (plan == null || !plan.HasActionableOrBlockedItems) return null;

            using (var dialog = new AiActionPreviewDialog(plan, aiSummary))
            {
                // Without an explicit owner, the dialog is parented to the window returned by the
                // project window helper.
                IWin32Window parent = owner ?? Utilities.WindowWrapper.GetProjectWindow();
                var result = WinFormsDpiHelper.ShowDialogOwned(dialog, parent);
                if (result == DialogResult.OK && dialog.ApprovedActions != null && dialog.ApprovedActions.Count > 0)
                {
                    return dialog.ApprovedActions;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the header, safety banner, toolbar, grid and footer. Each panel's SizeChanged
        /// handler recomputes label widths or button positions with DPI-scaled padding: a 960-pixel
        /// header at 100% scale gives labels 960 − 40 = 920 pixels, and never less than 200. The
        /// banner takes warning colours when any item is blocked or high-risk and shows at most
        /// three guard notes, so five notes read as three plus "(+2 more)". Panels are added Fill
        /// first and header last, because the last Top-docked control lands topmost. Checkbox edits
        /// are committed at once, so CellValueChanged fires on the click itself.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Text = "EVTAREL AI Copilot — Preview & Approve Schedule Changes";
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            ClientSize = new Size(960, 620);
            MinimumSize = new Size(700, 440);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = EvtarelDesignTokens.GreyCanvas;
            ForeColor = EvtarelDesignTokens.GreyPrimary;
            KeyPreview = true;

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };

            // ── Top Header ──
            pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = EvtarelDesignTokens.GreySurface,
                Padding = new Padding(20, 12, 20, 10)
            };

            pnlHeader.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(EvtarelDesignTokens.GreyBorder, 1f))
                {
                    e.Graphics.DrawLine(borderPen, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
                }
            };

            lblKicker = new Label
            {
                Text = "GEMINI 4 AI SCHEDULE COPILOT  •  APPROVAL GATE",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.BluePrimary,
                BackColor = Color.Transparent,
                Location = new Point(20, 10),
                AutoSize = true,
                UseMnemonic = false
            };

            lblTitle = new Label
            {
                Text = "Preview Proposed Schedule Mutations",
                Font = new Font("Segoe UI", 12.5F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                BackColor = Color.Transparent,
                Location = new Point(19, 25),
                Size = new Size(900, 24),
                AutoEllipsis = true,
                UseMnemonic = false
            };

            lblSubtitle = new Label
            {
                Text = _aiSummary,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                BackColor = Color.Transparent,
                Location = new Point(20, 50),
                Size = new Size(900, 18),
                AutoEllipsis = true,
                UseMnemonic = false
            };

            pnlHeader.Controls.Add(lblKicker);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblSubtitle);

            pnlHeader.SizeChanged += (s, e) =>
            {
                int w = Math.Max(200, pnlHeader.ClientSize.Width - WinFormsDpiHelper.Scale(pnlHeader, 40));
                lblTitle.Width = w;
                lblSubtitle.Width = w;
            };

            // ── Safety & Guardrail Banner ──
            bool hasBlockedOrHighRiskDeletes = _plan.GuardNotes != null && _plan.GuardNotes.Count > 0;
            pnlSafetyBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = hasBlockedOrHighRiskDeletes ? 74 : 42,
                BackColor = (_plan.BlockedCount > 0 || _plan.HighRiskCount > 0)
                    ? Color.FromArgb(255, 251, 235)
                    : EvtarelDesignTokens.GreenPillBg,
                Padding = new Padding(20, 8, 20, 8)
            };

            pnlSafetyBanner.Paint += (s, e) =>
            {
                using (Pen bannerPen = new Pen(
                    (_plan.BlockedCount > 0 || _plan.HighRiskCount > 0) ? Color.FromArgb(253, 230, 138) : EvtarelDesignTokens.GreenBorder,
                    1f))
                {
                    e.Graphics.DrawLine(bannerPen, 0, pnlSafetyBanner.Height - 1, pnlSafetyBanner.Width, pnlSafetyBanner.Height - 1);
                }
            };

            string safetyLineText = string.Format(CultureInfo.InvariantCulture,
                "✓ {0} applicable  •  {1} no-op skipped  •  {2} blocked  •  UniqueID + WBS verified  •  Formula fields protected",
                _plan.ApplicableCount,
                _plan.NoOpCount,
                _plan.BlockedCount);

            if (_plan.HighRiskCount > 0)
            {
                safetyLineText += string.Format(CultureInfo.InvariantCulture,
                    "  •  ⚠ {0} high-risk delete(s) unchecked", _plan.HighRiskCount);
            }

            lblSafetySummary = new Label
            {
                Text = safetyLineText,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = (_plan.BlockedCount > 0 || _plan.HighRiskCount > 0)
                    ? Color.FromArgb(146, 64, 14)
                    : Color.FromArgb(6, 95, 70),
                BackColor = Color.Transparent,
                Location = new Point(20, 10),
                Size = new Size(920, 20),
                AutoEllipsis = true,
                UseMnemonic = false
            };

            pnlSafetyBanner.Controls.Add(lblSafetySummary);

            if (hasBlockedOrHighRiskDeletes)
            {
                string guardNoteLine = string.Join("  |  ", _plan.GuardNotes.Take(3));
                if (_plan.GuardNotes.Count > 3)
                {
                    guardNoteLine += string.Format(CultureInfo.InvariantCulture, "  (+{0} more)", _plan.GuardNotes.Count - 3);
                }

                lblGuardNotes = new Label
                {
                    Text = "Safety notices: " + guardNoteLine,
                    Font = new Font("Segoe UI", 8F, FontStyle.Regular),
                    ForeColor = Color.FromArgb(120, 53, 15),
                    BackColor = Color.Transparent,
                    Location = new Point(20, 34),
                    Size = new Size(920, 32),
                    AutoEllipsis = true,
                    UseMnemonic = false
                };

                pnlSafetyBanner.Controls.Add(lblGuardNotes);
            }

            pnlSafetyBanner.SizeChanged += (s, e) =>
            {
                int w = Math.Max(200, pnlSafetyBanner.ClientSize.Width - WinFormsDpiHelper.Scale(pnlSafetyBanner, 40));
                lblSafetySummary.Width = w;
                if (lblGuardNotes != null) lblGuardNotes.Width = w;
            };

            // ── Toolbar ──
            pnlToolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = EvtarelDesignTokens.GreyCanvas
            };

            btnSelectAll = new PillButton
            {
                Text = "✓ Select Safe Changes",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(146, 28),
                Location = new Point(20, 8),
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                NormalForeColor = EvtarelDesignTokens.BluePrimary,
                BorderColor = EvtarelDesignTokens.BlueBorder,
                BorderWidth = 1f
            };

            btnSelectAll.Click += (s, e) => SetAllApplicableChecked(true, includeHighRisk: false);

            btnDeselectAll = new PillButton
            {
                Text = "Clear All",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Size = new Size(88, 28),
                Location = new Point(174, 8),
                NormalBackColor = EvtarelDesignTokens.GreySurface,
                HoverBackColor = EvtarelDesignTokens.GreyElevated,
                NormalForeColor = EvtarelDesignTokens.GreySubtext,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1f
            };

            btnDeselectAll.Click += (s, e) => SetAllApplicableChecked(false, includeHighRisk: true);

            lblSelectionCount = new Label
            {
                Text = "0 selected",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = EvtarelDesignTokens.GreySubtext,
                BackColor = Color.Transparent,
                Location = new Point(280, 12),
                Size = new Size(640, 20),
                TextAlign = ContentAlignment.MiddleRight,
                UseMnemonic = false
            };

            pnlToolbar.Controls.Add(btnSelectAll);
            pnlToolbar.Controls.Add(btnDeselectAll);
            pnlToolbar.Controls.Add(lblSelectionCount);

            pnlToolbar.SizeChanged += (s, e) =>
            {
                int pad = WinFormsDpiHelper.Scale(pnlToolbar, 20);
                int gap = WinFormsDpiHelper.Scale(pnlToolbar, 8);
                int centerY = Math.Max(4, (pnlToolbar.ClientSize.Height - btnSelectAll.Height) / 2);
                btnSelectAll.Location = new Point(pad, centerY);
                btnDeselectAll.Location = new Point(btnSelectAll.Right + gap, centerY);
                int rightPad = btnDeselectAll.Right + gap;
                lblSelectionCount.Location = new Point(rightPad, centerY + 2);
                lblSelectionCount.Width = Math.Max(80, pnlToolbar.ClientSize.Width - pad - rightPad);
            };

            // ── Bottom Footer ──
            pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BackColor = EvtarelDesignTokens.GreySurface
            };

            pnlBottom.Paint += (s, e) =>
            {
                using (var topBorder = new Pen(EvtarelDesignTokens.GreyBorder, 1f))
                {
                    e.Graphics.DrawLine(topBorder, 0, 0, pnlBottom.Width, 0);
                }
            };

            btnCancel = new PillButton
            {
                Text = "Cancel",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Size = new Size(104, 36),
                NormalBackColor = EvtarelDesignTokens.GreySurface,
                HoverBackColor = EvtarelDesignTokens.GreyElevated,
                NormalForeColor = EvtarelDesignTokens.GreySubtext,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1f
            };

            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            btnApply = new PillButton
            {
                Text = "✓ Apply Selected to MS Project",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Size = new Size(256, 36),
                NormalBackColor = EvtarelDesignTokens.GreenPrimary,
                HoverBackColor = Color.FromArgb(4, 120, 87),
                PressedBackColor = Color.FromArgb(6, 95, 70),
                DisabledBackColor = EvtarelDesignTokens.GreyBorder,
                NormalForeColor = Color.White,
                DisabledForeColor = EvtarelDesignTokens.GreyMuted
            };

            btnApply.Click += BtnApply_Click;

            pnlBottom.Controls.Add(btnCancel);
            pnlBottom.Controls.Add(btnApply);

            Action layoutBottom = () =>
            {
                int pad = WinFormsDpiHelper.Scale(pnlBottom, 20);
                int gap = WinFormsDpiHelper.Scale(pnlBottom, 10);
                int centerY = Math.Max(4, (pnlBottom.ClientSize.Height - btnApply.Height) / 2);
                btnApply.Location = new Point(pnlBottom.ClientSize.Width - pad - btnApply.Width, centerY);
                btnCancel.Location = new Point(btnApply.Left - gap - btnCancel.Width, centerY);
            };

            pnlBottom.SizeChanged += (s, e) => layoutBottom();

            // ── Content Surface ──
            Panel pnlContent = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = EvtarelDesignTokens.GreyCanvas,
                Padding = new Padding(20, 4, 20, 12)
            };

            gridActions = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = EvtarelDesignTokens.GreySurface,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = EvtarelDesignTokens.GreyBorder,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 32,
                EnableHeadersVisualStyles = false
            };

            gridActions.RowTemplate.Height = 30;

            gridActions.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = EvtarelDesignTokens.GreyElevated,
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 6, 0)
            };

            gridActions.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = EvtarelDesignTokens.GreySurface,
                ForeColor = EvtarelDesignTokens.GreyPrimary,
                SelectionBackColor = EvtarelDesignTokens.BluePillBg,
                SelectionForeColor = EvtarelDesignTokens.GreyPrimary,
                Font = new Font("Segoe UI", 8.5F),
                Padding = new Padding(4, 2, 4, 2)
            };

            var colApply = new DataGridViewCheckBoxColumn
            {
                Name = "colApply",
                HeaderText = "Apply",
                Width = 54,
                MinimumWidth = 48
            };

            var colAction = new DataGridViewTextBoxColumn
            {
                Name = "colAction",
                HeaderText = "Action",
                Width = 104,
                MinimumWidth = 86,
                ReadOnly = true
            };

            var colTargetKey = new DataGridViewTextBoxColumn
            {
                Name = "colTargetKey",
                HeaderText = "UID / WBS",
                Width = 112,
                MinimumWidth = 90,
                ReadOnly = true
            };

            var colTask = new DataGridViewTextBoxColumn
            {
                Name = "colTask",
                HeaderText = "Target Task",
                Width = 175,
                MinimumWidth = 120,
                ReadOnly = true
            };

            var colBefore = new DataGridViewTextBoxColumn
            {
                Name = "colBefore",
                HeaderText = "Current (Before)",
                Width = 148,
                MinimumWidth = 100,
                ReadOnly = true
            };

            var colAfter = new DataGridViewTextBoxColumn
            {
                Name = "colAfter",
                HeaderText = "Proposed (After)",
                Width = 165,
                MinimumWidth = 110,
                ReadOnly = true
            };

            var colSafety = new DataGridViewTextBoxColumn
            {
                Name = "colSafety",
                HeaderText = "Safety / Guardrails",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 130,
                ReadOnly = true
            };

            gridActions.Columns.AddRange(
                colApply,
                colAction,
                colTargetKey,
                colTask,
                colBefore,
                colAfter,
                colSafety
            );

            gridActions.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (gridActions.IsCurrentCellDirty && gridActions.CurrentCell is DataGridViewCheckBoxCell)
                {
                    gridActions.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };

            gridActions.CellValueChanged += GridActions_CellValueChanged;

            pnlContent.Controls.Add(gridActions);

            // ── Assemble form in proper Dock order (Bottom/Top before Fill) ──
            Controls.Add(pnlContent);
            Controls.Add(pnlBottom);
            Controls.Add(pnlToolbar);
            Controls.Add(pnlSafetyBanner);
            Controls.Add(pnlHeader);

            Load += (s, e) =>
            {
                WinFormsDpiHelper.ScaleDataGridView(gridActions);
                layoutBottom();
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            };
            WinFormsDpiHelper.SubscribeDpiChanged(this, (s, e) =>
            {
                WinFormsDpiHelper.ScaleDataGridView(gridActions);
                layoutBottom();
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            });
            ResumeLayout(false);
            PerformLayout();
            layoutBottom();
        }

        private void PopulateGrid()
        {
            gridActions.Rows.Clear();

            if (_plan == null || _plan.Items == null) return;

            foreach (var item in _plan.Items)
            {
                // The checkbox starts ticked only for applicable items already marked selected;
                // every other item starts unticked whatever its IsSelected says.
                int rowIndex = gridActions.Rows.Add(
                    item.CanApply && item.IsSelected,
                    item.ActionLabel,
                    item.TargetKeyDisplay,
                    item.TaskDisplayName,
                    item.BeforeSummary,
                    item.AfterSummary,
                    FormatSafetyColumn(item)
                );

                var row = gridActions.Rows[rowIndex];
                // Keeping the item itself in Tag lets the handlers map a row back to the plan
                // object they update.
                row.Tag = item;

                // Format row based on risk level and applicability
                if (!item.CanApply)
                {
                    // Read-only stops the user ticking non-applicable rows; the value-changed
                    // handler also forces them back to unticked.
                    row.Cells["colApply"].ReadOnly = true;
                    row.DefaultCellStyle.ForeColor = EvtarelDesignTokens.GreySubtext;
                    row.DefaultCellStyle.BackColor = item.RiskLevel == AiActionRiskLevel.Blocked
                        ? Color.FromArgb(254, 242, 242)
                        : EvtarelDesignTokens.GreyCanvas;
                }
                else if (item.RiskLevel == AiActionRiskLevel.High)
                {
                    // High-risk rows stay tickable but are tinted in the safety and proposed
                    // columns; select-all skips them.
                    row.Cells["colSafety"].Style.ForeColor = Color.FromArgb(185, 28, 28); // Red
                    row.Cells["colSafety"].Style.BackColor = Color.FromArgb(254, 242, 242);
                    row.Cells["colAfter"].Style.ForeColor = Color.FromArgb(185, 28, 28);
                }
                else if (item.RiskLevel == AiActionRiskLevel.Medium)
                {
                    row.Cells["colSafety"].Style.ForeColor = Color.FromArgb(146, 64, 14); // Amber
                    row.Cells["colSafety"].Style.BackColor = Color.FromArgb(254, 243, 199);
                }
                else
                {
                    row.Cells["colSafety"].Style.ForeColor = Color.FromArgb(6, 95, 70); // Emerald
                    row.Cells["colSafety"].Style.BackColor = EvtarelDesignTokens.GreenPillBg;
                }
            }
        }

        private static string FormatSafetyColumn(AiActionPreviewItem item)
        {
            if (item == null) return string.Empty;

            string badge;
            switch (item.RiskLevel)
            {
                case AiActionRiskLevel.Low:
                    badge = "✓ Safe";
                    break;
                case AiActionRiskLevel.Medium:
                    badge = "⚠ Caution";
                    break;
                case AiActionRiskLevel.High:
                    badge = "⛔ High Risk";
                    break;
                case AiActionRiskLevel.NoOp:
                    badge = "— No-Op";
                    break;
                // Any level not listed, Blocked included, falls through to the blocked badge.
                default:
                    badge = "✕ Blocked";
                    break;
            }

            // A status note is appended after a middle dot, so Medium with note "dates shift"
            // gives "⚠ Caution · dates shift".
            if (!string.IsNullOrWhiteSpace(item.StatusNote))
            {
                return badge + " · " + item.StatusNote;
            }

            return badge;
        }

        private void GridActions_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Header cells report index -1, and only the Apply column matters here.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!string.Equals(gridActions.Columns[e.ColumnIndex].Name, "colApply", StringComparison.Ordinal)) return;

            var row = gridActions.Rows[e.RowIndex];
            var item = row.Tag as AiActionPreviewItem;
            if (item == null) return;

            if (!item.CanApply)
            {
                // A non-applicable row is pushed back to unticked, which keeps the item's
                // IsSelected false however the value changed.
                row.Cells["colApply"].Value = false;
                item.IsSelected = false;
            }
            else
            {
                // A null or non-bool cell value counts as unticked.
                bool isChecked = row.Cells["colApply"].Value is bool b && b;
                item.IsSelected = isChecked;
            }

            UpdateSelectionCounter();
        }

        private void SetAllApplicableChecked(bool isChecked, bool includeHighRisk)
        {
            foreach (DataGridViewRow row in gridActions.Rows)
            {
                var item = row.Tag as AiActionPreviewItem;
                if (item != null && item.CanApply)
                {
                    // When checking all, skip high-risk/delete items for safety unless explicitly requested
                    if (isChecked && !includeHighRisk && item.RiskLevel == AiActionRiskLevel.High)
                    {
                        // Skipped high-risk rows keep whatever tick they already had; clearing
                        // passes includeHighRisk true and unticks them too.
                        continue;
                    }

                    item.IsSelected = isChecked;
                    // Writing the cell value raises CellValueChanged for this row, which runs the
                    // same IsSelected update and counter refresh.
                    row.Cells["colApply"].Value = isChecked;
                }
            }
            UpdateSelectionCounter();
        }

        private void UpdateSelectionCounter()
        {
            int selected = 0;
            int applicable = 0;

            // Counts come from the plan items, not the grid rows, so non-applicable items never
            // enter either total. For example, 7 items with 2 blocked and 3 ticked shows "3 of 5".
            if (_plan != null && _plan.Items != null)
            {
                foreach (var item in _plan.Items)
                {
                    if (item.CanApply)
                    {
                        applicable++;
                        if (item.IsSelected) selected++;
                    }
                }
            }

            lblSelectionCount.Text = string.Format(CultureInfo.InvariantCulture, "{0} of {1} applicable change(s) selected",
                selected, applicable);

            // Apply is enabled only with at least one selection; the apply handler still checks
            // the count itself.
            btnApply.Enabled = selected > 0;
            btnApply.Text = selected > 0
                ? string.Format(CultureInfo.InvariantCulture, "✓ Apply {0} Selected Change(s)", selected)
                : "Select Changes to Apply";
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            // Ends any pending cell edit, so a last checkbox change reaches IsSelected before the
            // selection is collected.
            gridActions.EndEdit();

            var selectedItems = new List<AiActionPreviewItem>();
            if (_plan != null && _plan.Items != null)
            {
                foreach (var item in _plan.Items)
                {
                    if (item.CanApply && item.IsSelected)
                    {
                        selectedItems.Add(item);
                    }
                }
            }

            if (selectedItems.Count == 0)
            {
                // Shows a toast and leaves the dialog open with nothing recorded.
                EVTAREL.Scheduler.UI.EvtarelCornerToast.ShowInfo("EVTAREL AI Copilot", "Please check at least one applicable action to apply to Microsoft Project.", this, 3200);
                return;
            }

            // Ask for confirmation if task deletions are selected
            int deleteCount = selectedItems.Count(i => string.Equals(i.ActionType, "delete_task", StringComparison.OrdinalIgnoreCase));
            // Deletions are items whose ActionType equals "delete_task", ignoring case. With 2
            // deletions among 5 selections, the prompt names 2 deletions and 5 total actions.
            if (deleteCount > 0)
            {
                var confirm = EVTAREL.Scheduler.UI.EvtarelLuxuryDialog.Show(
                    this,
                    string.Format(CultureInfo.InvariantCulture,
                        "You selected {0} task deletion(s). Deleting tasks in MS Project permanently removes them from this file.\n\nProceed with applying {1} total action(s)?",
                        deleteCount,
                        selectedItems.Count),
                    "Confirm High-Risk AI Changes",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                // Any answer but Yes returns to the grid with selections intact and
                // ApprovedActions unchanged.
                if (confirm != DialogResult.Yes)
                {
                    return;
                }
            }

            // The result is set and the dialog closed with OK only after both checks pass, which
            // is what the static helper tests for.
            ApprovedActions = selectedItems;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
