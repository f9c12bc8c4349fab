/*
 * Builds the chart window's toolbar panel: it creates every scope, period, toggle and export
 * control, wires their handlers, and stacks them in a four-row outer table. Rows 0 and 2 hold the
 * wide layout (scope and date settings on top, toggles and report actions below). Rows 1 and 3
 * start hidden at zero height. The method hands back, through its out parameter, a layout delegate
 * that the caller runs with the available width and DPI scale. Below a scaled width threshold,
 * that delegate moves the date controls and report buttons into the hidden rows and collapses
 * their wide-layout columns. Initial selections are made before the change handlers are attached,
 * and controlsInitialized is set only at the very end.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.UI
{
    public partial class SCurveForm
    {
        /// <summary>
        /// Returns the filled panel; layoutToolbar remembers the last mode and scale it applied, so
        /// repeated calls with unchanged inputs return at once without touching layout.
        /// </summary>
        private Panel CreateControlsPanel(out Action<int, float> layoutToolbar)
        {
            // Dock Fill lets the containing layout decide the final size, so the Height of 94 only
            // applies until the panel is docked.
            var controlsPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 94,
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(12, 4, 12, 4)
            };

            controlToolTip = new ToolTip
            {
                AutoPopDelay = 5000,
                InitialDelay = 400,
                ReshowDelay = 100,
                ShowAlways = true
            };

            // The outer table's row indexes are fixed: 0 top controls, 1 compact date row, 2
            // bottom actions, 3 compact action row. The layout delegate addresses rows 1 and 3 by
            // index.
            var outerToolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = controlsPanel.BackColor,
            };
            outerToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Percent rows split whatever height the absolute rows leave, so rows 0 and 2 always
            // get equal halves of the remainder whatever percent value they share.
            outerToolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 1f));
            // The absolute height of 0 keeps the compact date row invisible in space until the
            // delegate gives it a height.
            outerToolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            outerToolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 1f));
            outerToolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));

            // The layout delegate addresses these columns by index: 3 package scope, 5 frequency,
            // 7 anchor input, 8 period text and 9 Apply. Reordering the styles below would break
            // it. The widths are unscaled logical values until the first delegate call rewrites
            // them with the DPI scale.
            topControlsRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 10,
                RowCount = 1,
                BackColor = controlsPanel.BackColor,
                Margin = new Padding(0)
            };
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f)); // Trades/Outline
            // Column 1 holds the outline-level combo but starts at zero width; nothing in this
            // method widens it.
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));   // MS Project Outline Level
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));      // Scope label
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f)); // Package scope
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));      // View: label
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f)); // Monthly/Weekly
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));      // Week starts: label
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f)); // Weekday/Day#
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); // Period
            topControlsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));  // Apply
            topControlsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // The percent spacer in column 5 pushes the three report buttons in columns 6 to 8 to
            // the right edge; the delegate zeroes those three columns in compact mode.
            var bottomActionsRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 9,
                RowCount = 1,
                BackColor = controlsPanel.BackColor,
                Margin = new Padding(0)
            };
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f)); // All Scopes
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));  // Labels
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));  // ▼ Expand
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f)); // 📐 Baseline
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128f)); // ☁ Cloud
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));  // spacer
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 134f)); // Forecast
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f)); // PPTX
            bottomActionsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f)); // Excel
            bottomActionsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // The pill-shaped container for the two scope-mode buttons; its rounded outline comes
            // from the custom Paint handler rather than the panel's own border.
            scopeModePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(241, 245, 249),
                Margin = new Padding(0, 4, 6, 4)
            };
            // The whole client area is first filled with the toolbar's colour, so the square
            // corners outside the rounded shape blend into the toolbar instead of showing this
            // panel's own back colour.
            scopeModePanel.Paint += (s, e) =>
            {
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                float scale = WinFormsDpiHelper.GetScaleFactor(scopeModePanel);
                using (var parentBg = new SolidBrush(controlsPanel.BackColor))
                {
                    e.Graphics.FillRectangle(parentBg, scopeModePanel.ClientRectangle);
                }
                // The drawing rectangle is inset by a scaled outset on every side so the border
                // pen is not clipped at the edges. Math.Max keeps the width and height at 4 or
                // more so the path stays valid on a tiny panel.
                float outset = WinFormsDpiHelper.ScaleF(scale, 0.75f);
                var rect = new RectangleF(
                    outset,
                    outset,
                    Math.Max(4f, scopeModePanel.Width - outset * 2f),
                    Math.Max(4f, scopeModePanel.Height - outset * 2f));
                // A radius of half the smaller side gives fully round ends. With an outset of 0.75
                // on a 112 by 28 panel, the rect is 110.5 by 26.5 and the radius is 13.25.
                float radius = Math.Min(rect.Height / 2f, rect.Width / 2f);
                using (var path = CreateRoundedRectPath(rect, radius))
                using (var track = new SolidBrush(Color.FromArgb(241, 245, 249)))
                using (var border = new Pen(Color.FromArgb(203, 213, 225), WinFormsDpiHelper.ScaleF(scale, 1f)))
                {
                    e.Graphics.FillPath(track, path);
                    e.Graphics.DrawPath(border, path);
                }
            };

            // Both mode buttons only forward to SwitchScopeViewMode with their mode; they share
            // TabIndex 0 with the other top-row inputs.
            scopeModeTradesButton = new PillButton
            {
                Text = "Trades",
                Font = FontUi75Bold,
                AccessibleName = "Canonical trades scope mode",
                TabIndex = 0
            };
            scopeModeTradesButton.Click += (s, e) => SwitchScopeViewMode(WorkPackageViewMode.Trades);

            scopeModeOutlineButton = new PillButton
            {
                Text = "Outline",
                Font = FontUi75Bold,
                AccessibleName = "MS Project outline level scope mode",
                TabIndex = 0
            };
            scopeModeOutlineButton.Click += (s, e) => SwitchScopeViewMode(WorkPackageViewMode.Outline);

            scopeModePanel.Controls.Add(scopeModeTradesButton);
            scopeModePanel.Controls.Add(scopeModeOutlineButton);
            // The buttons are repositioned on every resize and once right away, so they have
            // positions even if no resize event follows.
            scopeModePanel.Resize += (s, e) => LayoutScopeModeButtons();
            LayoutScopeModeButtons();

            outlineLevelComboBox = new PillComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(64, 28),
                AccessibleName = "MS Project Outline Level",
                TabIndex = 0,
                Margin = new Padding(0, 4, 6, 4)
            };

            // The outline levels come from the service for the current snapshot. An empty list
            // forces Trades mode, disables the Outline button with an explanatory tooltip, and
            // leaves the level combo with no items.
            availableOutlineLevels = service.GetAvailableOutlineLevels(snapshot);
            if (availableOutlineLevels.Count == 0)
            {
                currentScopeViewMode = WorkPackageViewMode.Trades;
                scopeModeOutlineButton.Enabled = false;
                controlToolTip.SetToolTip(scopeModeOutlineButton, "No summary outline levels found in this schedule.");
            }
            else
            {
                // The service resolves the default level from the snapshot and the current level,
                // and the result replaces currentOutlineLevel before the combo is filled.
                currentOutlineLevel = service.ResolveDefaultOutlineLevel(snapshot, currentOutlineLevel);

                // The flag is raised while items are added and the initial index is set, and it is
                // cleared in finally so an exception cannot leave it stuck on true.
                suppressScopeModeEvents = true;
                try
                {
                    // If no level equals currentOutlineLevel, index 0 stays selected. If several
                    // match, the last one wins because the loop keeps overwriting. For example,
                    // levels 1, 2, 3 with current level 2 select index 1.
                    int selectedIndex = 0;
                    for (int i = 0; i < availableOutlineLevels.Count; i++)
                    {
                        var levelSummary = availableOutlineLevels[i];
                        outlineLevelComboBox.Items.Add(new OutlineLevelComboItem(levelSummary));
                        if (levelSummary.Level == currentOutlineLevel)
                        {
                            selectedIndex = i;
                        }
                    }
                    if (outlineLevelComboBox.Items.Count > 0)
                    {
                        outlineLevelComboBox.SelectedIndex = selectedIndex;
                    }
                }
                finally
                {
                    suppressScopeModeEvents = false;
                }
            }

            // The handler is attached only after the initial selection, so building the combo does
            // not count as a user's level change.
            outlineLevelComboBox.SelectedIndexChanged += OutlineLevelComboBox_SelectedIndexChanged;

            scopeLabel = CreateControlLabel("Scope:");

            scopeComboBox = new PillComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(160, 28),
                AccessibleName = "Work package scope",
                TabIndex = 0,
                Margin = new Padding(2, 4, 6, 4)
            };
            // The scope list is filled for the mode settled above, preselecting
            // initialSummaryTaskId. The scope-mode controls' state is then synced before the
            // change handler is attached, for the same reason as the outline combo.
            PopulateScopesForCurrentMode(initialSummaryTaskId);
            UpdateScopeModeControlsState();
            scopeComboBox.SelectedIndexChanged += ScopeComboBox_SelectedIndexChanged;

            toggleAllScopesButton = new PillButton
            {
                Text = "📊 All Scopes",
                MinimumSize = new Size(100, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Toggle all scopes in one S-Curve view",
                TabIndex = 3,
                Margin = new Padding(0, 4, 4, 4),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            // Each toggle button's look is set from current state before its click handler is
            // wired, so it shows correctly from the start.
            UpdateAllScopesButtonState();
            toggleAllScopesButton.Click += ToggleAllScopesButton_Click;

            frequencyComboBox = new PillComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(100, 28),
                AccessibleName = "S-Curve frequency",
                TabIndex = 0,
                Margin = new Padding(2, 4, 6, 4)
            };
            // Items are the enum values themselves, so assigning result.Frequency selects by value
            // equality. A value other than Weekly or Monthly would leave no selection.
            frequencyComboBox.Items.Add(SCurveFrequency.Weekly);
            frequencyComboBox.Items.Add(SCurveFrequency.Monthly);
            frequencyComboBox.SelectedItem = result.Frequency;
            frequencyComboBox.SelectedIndexChanged += FrequencyComboBox_SelectedIndexChanged;

            anchorLabel = new Label
            {
                Text = "Week starts:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(64, 64, 64),
                AccessibleName = "S-Curve anchor type",
                TextAlign = ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = false,
                Margin = new Padding(4, 0, 4, 0)
            };
            // The label repaints itself: it clears with the parent's colour (falling back to
            // SystemColors.Control when there is no parent) and redraws the text single-line and
            // vertically centred. NoClipping keeps the text from being cut off when the auto-sized
            // bounds are tight.
            anchorLabel.Paint += (s, e) =>
            {
                e.Graphics.Clear(anchorLabel.Parent?.BackColor ?? SystemColors.Control);
                TextFormatFlags flags = TextFormatFlags.NoClipping | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                TextRenderer.DrawText(e.Graphics, anchorLabel.Text, anchorLabel.Font,
                    anchorLabel.ClientRectangle, anchorLabel.ForeColor, flags);
            };

            weeklyAnchorComboBox = new PillComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(95, 28),
                AccessibleName = "Weekly anchor day",
                TabIndex = 1,
                Margin = new Padding(2, 4, 6, 4)
            };
            // Added in Sunday-to-Saturday order, so each item's index equals its DayOfWeek number.
            // The selection is still made by value from result.WeeklyAnchorDay.
            weeklyAnchorComboBox.Items.Add(DayOfWeek.Sunday);
            weeklyAnchorComboBox.Items.Add(DayOfWeek.Monday);
            weeklyAnchorComboBox.Items.Add(DayOfWeek.Tuesday);
            weeklyAnchorComboBox.Items.Add(DayOfWeek.Wednesday);
            weeklyAnchorComboBox.Items.Add(DayOfWeek.Thursday);
            weeklyAnchorComboBox.Items.Add(DayOfWeek.Friday);
            weeklyAnchorComboBox.Items.Add(DayOfWeek.Saturday);
            weeklyAnchorComboBox.SelectedItem = result.WeeklyAnchorDay;
            weeklyAnchorComboBox.SelectedIndexChanged += AnchorSelectionChanged;

            // Object initializers assign in the order written, so Minimum and Maximum are set
            // before Value. The clamp keeps Value inside 1 to 31, avoiding an out-of-range
            // exception: 0 becomes 1 and 45 becomes 31.
            monthlyAnchorNumericUpDown = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 31,
                Value = Math.Max(1, Math.Min(31, result.MonthlyAnchorDay)),
                Dock = DockStyle.Fill,
                MinimumSize = new Size(70, 28),
                AccessibleName = "Monthly anchor day",
                TabIndex = 1,
                Margin = new Padding(2, 5, 6, 4),
                TextAlign = HorizontalAlignment.Center
            };
            // Both anchor inputs share AnchorSelectionChanged; they also share one table cell, and
            // UpdateAnchorControlState runs after every layout pass and at the end of this method.
            monthlyAnchorNumericUpDown.ValueChanged += AnchorSelectionChanged;

            // Not auto-sized and docked to fill the percent column, so long period text is cut
            // with an ellipsis instead of widening the row. Its text is not set here.
            periodLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
                ForeColor = Color.FromArgb(90, 90, 90),
                AccessibleName = "Selected period numbering",
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseCompatibleTextRendering = false,
                Margin = new Padding(4, 0, 4, 0)
            };

            // Left click runs ToggleLabelsButton_Click; the context menu attached below offers the
            // finer planned and actual choices on right-click.
            toggleLabelsButton = new PillButton
            {
                Text = "Label",
                MinimumSize = new Size(80, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Toggle data labels on chart",
                TabIndex = 4,
                Margin = new Padding(2, 4, 4, 4),
                NormalBackColor = Color.FromArgb(255, 237, 213),
                HoverBackColor = Color.FromArgb(254, 215, 170),
                PressedBackColor = Color.FromArgb(253, 186, 116),
                BorderColor = Color.FromArgb(251, 146, 60),
                ForeColor = Color.FromArgb(194, 65, 12),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            toggleLabelsButton.Click += ToggleLabelsButton_Click;

            toggleTableExpandButton = new PillButton
            {
                Text = "▼ Expand",
                MinimumSize = new Size(82, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Expand or collapse table breakdown rows",
                TabIndex = 5,
                Margin = new Padding(2, 4, 4, 4),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            UpdateTableExpandButtonState();
            toggleTableExpandButton.Click += (s, e) => ToggleTableExpansion();

            // Each menu item sets both label flags and then calls UpdateSeriesLabels before
            // UpdateToggleLabelsButtonState, so the button's look is refreshed after the chart
            // series have been updated.
            var labelContextMenu = new ContextMenuStrip();
            labelContextMenu.Items.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("Show Both (Planned & Actual)", null, (s, e) =>
                {
                    showPlannedLabels = true;
                    showActualLabels = true;
                    UpdateSeriesLabels();
                    UpdateToggleLabelsButtonState();
                }),
                new ToolStripMenuItem("Planned Only", null, (s, e) =>
                {
                    showPlannedLabels = true;
                    showActualLabels = false;
                    UpdateSeriesLabels();
                    UpdateToggleLabelsButtonState();
                }),
                new ToolStripMenuItem("Actual Only", null, (s, e) =>
                {
                    showPlannedLabels = false;
                    showActualLabels = true;
                    UpdateSeriesLabels();
                    UpdateToggleLabelsButtonState();
                }),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Hide All Labels", null, (s, e) =>
                {
                    showPlannedLabels = false;
                    showActualLabels = false;
                    UpdateSeriesLabels();
                    UpdateToggleLabelsButtonState();
                })
            });
            toggleLabelsButton.ContextMenuStrip = labelContextMenu;

            toggleBaselineButton = new PillButton
            {
                Text = "📐 Baseline",
                MinimumSize = new Size(96, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Toggle MS Project saved Baseline S-Curve series",
                TabIndex = 6,
                Margin = new Padding(2, 4, 4, 4),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            UpdateBaselineButtonState();
            toggleBaselineButton.Click += ToggleBaselineButton_Click;

            // Apply sits in column 9 with no right margin, so it lines up with the panel's right
            // padding.
            applyButton = new PillButton
            {
                Text = "Apply",
                MinimumSize = new Size(64, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Apply S-Curve settings",
                TabIndex = 2,
                Margin = new Padding(4, 4, 0, 4),
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                PressedBackColor = Color.FromArgb(125, 211, 252),
                BorderColor = EvtarelDesignTokens.BlueNeon,
                ForeColor = EvtarelDesignTokens.BlueHover,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            applyButton.Click += ApplyButton_Click;

            forecastRiskButton = new PillButton
            {
                Text = "Forecast & Risk",
                MinimumSize = new Size(120, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Open probabilistic Forecast and Monte Carlo Risk dialog",
                TabIndex = 8,
                Margin = new Padding(4, 4, 4, 4),
                NormalBackColor = EvtarelDesignTokens.BluePrimary,
                HoverBackColor = EvtarelDesignTokens.BlueHover,
                PressedBackColor = Color.FromArgb(7, 89, 133),
                BorderColor = EvtarelDesignTokens.BlueHover,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            forecastRiskButton.Click += ForecastRiskButton_Click;

            exportPptxButton = new PillButton
            {
                Text = "Export PPTX",
                MinimumSize = new Size(106, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Download 1-Click Executive PowerPoint presentation",
                TabIndex = 9,
                Margin = new Padding(2, 4, 4, 4),
                NormalBackColor = EvtarelDesignTokens.BluePillBg,
                HoverBackColor = EvtarelDesignTokens.BluePillHover,
                PressedBackColor = Color.FromArgb(125, 211, 252),
                BorderColor = EvtarelDesignTokens.BluePrimary,
                ForeColor = EvtarelDesignTokens.BlueHover,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            exportPptxButton.Click += ExportPptxButton_Click;

            // Kept only as a local, so after construction it is reachable through the
            // report-action array and its parent row, not through a field.
            var exportExcelButton = new PillButton
            {
                Text = "Export Excel",
                MinimumSize = new Size(100, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Export S-Curve to Excel",
                TabIndex = 10,
                Margin = new Padding(2, 4, 0, 4),
                NormalBackColor = EvtarelDesignTokens.GreenPrimary,
                HoverBackColor = EvtarelDesignTokens.GreenAccent,
                PressedBackColor = Color.FromArgb(4, 120, 87),
                BorderColor = EvtarelDesignTokens.GreenPrimary,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            exportExcelButton.Click += ExportExcelButton_Click;

            toggleCloudCutoffsButton = new PillButton
            {
                Text = "☁ Cloud Cutoffs",
                MinimumSize = new Size(110, 28),
                Dock = DockStyle.Fill,
                AccessibleName = "Toggle historical cloud cutoff comparison trajectory",
                TabIndex = 7,
                Margin = new Padding(2, 4, 4, 4),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            UpdateCloudCutoffsButtonState();
            toggleCloudCutoffsButton.Click += ToggleCloudCutoffsButton_Click;

            // The Outline button's normal tooltip is set only when it is enabled, so the "no
            // outline levels" explanation set earlier is not overwritten.
            controlToolTip.SetToolTip(scopeModeTradesButton, "Group scopes by canonical engineering trades (Structure, Architecture, MEP, ID, Landscape, Infrastructure).");
            if (scopeModeOutlineButton.Enabled)
            {
                controlToolTip.SetToolTip(scopeModeOutlineButton, "Group scopes dynamically by native MS Project Outline Levels (WBS hierarchy).");
            }
            controlToolTip.SetToolTip(outlineLevelComboBox, "Choose which MS Project Outline Level to inspect.");
            controlToolTip.SetToolTip(scopeComboBox, "Select overall project, construction stage, or a specific trade / outline package.");
            controlToolTip.SetToolTip(toggleAllScopesButton, "Toggle between single scope view and all in-scope work packages combined in one view.");
            controlToolTip.SetToolTip(frequencyComboBox, "Choose weekly or monthly S-Curve periods.");
            controlToolTip.SetToolTip(weeklyAnchorComboBox, "Choose the weekday used for weekly anchors.");
            controlToolTip.SetToolTip(monthlyAnchorNumericUpDown, "Choose the day of month used for monthly anchors.");
            controlToolTip.SetToolTip(toggleLabelsButton, "Toggle data labels for Planned and Actual curves (or right-click for options).");
            controlToolTip.SetToolTip(toggleCloudCutoffsButton, "Toggle historical cloud cutoff comparison line and data table row.");
            controlToolTip.SetToolTip(applyButton, "Recalculate the S-Curve using the selected settings.");
            controlToolTip.SetToolTip(forecastRiskButton, "Open Earned Schedule TEAC/ECD (P10/P50/P80/P90) and on-demand Monte Carlo Risk simulation.");
            controlToolTip.SetToolTip(exportPptxButton, "1-Click Executive PowerPoint (.pptx) export from EVTAREL Cloud master report template.");
            controlToolTip.SetToolTip(exportExcelButton, "Export S-Curve, Increment progress, and Overdue tasks to Excel.");

            // Column indexes here follow the style list above; the weekly and monthly anchor
            // inputs are both placed in column 7.
            topControlsRow.Controls.Add(scopeModePanel, 0, 0);
            topControlsRow.Controls.Add(outlineLevelComboBox, 1, 0);
            topControlsRow.Controls.Add(scopeLabel, 2, 0);
            topControlsRow.Controls.Add(scopeComboBox, 3, 0);
            // The View label is a local, but it is captured in dateControls so the layout delegate
            // can move it with the other date controls.
            var viewLabel = CreateControlLabel("View:");
            topControlsRow.Controls.Add(viewLabel, 4, 0);
            topControlsRow.Controls.Add(frequencyComboBox, 5, 0);
            topControlsRow.Controls.Add(anchorLabel, 6, 0);
            topControlsRow.Controls.Add(weeklyAnchorComboBox, 7, 0);
            topControlsRow.Controls.Add(monthlyAnchorNumericUpDown, 7, 0);
            topControlsRow.Controls.Add(periodLabel, 8, 0);
            topControlsRow.Controls.Add(applyButton, 9, 0);

            bottomActionsRow.Controls.Add(toggleAllScopesButton, 0, 0);
            bottomActionsRow.Controls.Add(toggleLabelsButton, 1, 0);
            bottomActionsRow.Controls.Add(toggleTableExpandButton, 2, 0);
            bottomActionsRow.Controls.Add(toggleBaselineButton, 3, 0);
            bottomActionsRow.Controls.Add(toggleCloudCutoffsButton, 4, 0);
            bottomActionsRow.Controls.Add(forecastRiskButton, 6, 0);
            bottomActionsRow.Controls.Add(exportPptxButton, 7, 0);
            bottomActionsRow.Controls.Add(exportExcelButton, 8, 0);

            // In compact mode this row takes the date controls in the order View label, frequency,
            // anchor label, anchor input, period text and Apply. That is the same order as columns
            // 4 to 9 of the top row, which is why the delegate's offset is 4.
            var compactDateRow = CreateToolbarRow(controlsPanel.BackColor,
                new ColumnStyle(SizeType.AutoSize),
                new ColumnStyle(SizeType.Absolute, 112f),
                new ColumnStyle(SizeType.AutoSize),
                new ColumnStyle(SizeType.Absolute, 108f),
                new ColumnStyle(SizeType.Percent, 100f),
                new ColumnStyle(SizeType.Absolute, 72f));
            // In compact mode the three report buttons take columns 0 to 2 here, and the trailing
            // percent column absorbs the spare width, so they sit at the left.
            var compactActionRow = CreateToolbarRow(controlsPanel.BackColor,
                new ColumnStyle(SizeType.Absolute, 134f),
                new ColumnStyle(SizeType.Absolute, 118f),
                new ColumnStyle(SizeType.Absolute, 112f),
                new ColumnStyle(SizeType.Percent, 100f));

            outerToolbar.Controls.Add(topControlsRow, 0, 0);
            outerToolbar.Controls.Add(compactDateRow, 0, 1);
            outerToolbar.Controls.Add(bottomActionsRow, 0, 2);
            outerToolbar.Controls.Add(compactActionRow, 0, 3);
            // Both compact rows start hidden and at zero height; only the delegate reveals them.
            compactDateRow.Visible = false;
            compactActionRow.Visible = false;

            controlsPanel.Controls.Add(outerToolbar);

            // dateColumns pairs element by element with dateControls; both anchor inputs map to
            // column 3 so they keep sharing one cell. reportWidths pairs with reportActions and
            // matches the logical widths of bottom-row columns 6 to 8.
            var dateControls = new Control[] { viewLabel, frequencyComboBox, anchorLabel, weeklyAnchorComboBox, monthlyAnchorNumericUpDown, periodLabel, applyButton };
            var dateColumns = new int[] { 0, 1, 2, 3, 3, 4, 5 };
            var reportActions = new Control[] { forecastRiskButton, exportPptxButton, exportExcelButton };
            var reportWidths = new float[] { 134f, 118f, 112f };
            // Starting at 0 makes the first call with a real scale fail the early-return check, so
            // the first pass always applies scaled widths even if the mode equals compactToolbar's
            // starting value.
            float toolbarScale = 0f;
            layoutToolbar = (availableWidth, scale) =>
            {
                // A zero or negative width leaves the layout untouched.
                if (availableWidth <= 0) return;
                // Compact when the width is below 1010 run through ScaleF. If ScaleF yields 1515,
                // a width of 1400 turns compact while 1600 stays wide.
                bool compact = availableWidth < WinFormsDpiHelper.ScaleF(scale, 1010f);
                if (compact == compactToolbar && scale == toolbarScale) return;

                // The new mode and scale are stored before the work, so the next call with the
                // same inputs returns early.
                compactToolbar = compact;
                toolbarScale = scale;
                // Suspending all five tables batches the moves and style edits into one layout
                // pass. The finally block resumes them even if a step throws, inner rows before
                // the outer table.
                outerToolbar.SuspendLayout();
                topControlsRow.SuspendLayout();
                bottomActionsRow.SuspendLayout();
                compactDateRow.SuspendLayout();
                compactActionRow.SuspendLayout();
                try
                {
                    for (int i = 0; i < dateControls.Length; i++)
                    {
                        // In compact mode a control goes to its listed column of the compact date
                        // row. Otherwise it goes back to the top row at that column plus 4. For
                        // example, the weekly anchor combo goes to column 3 compact and column 7
                        // wide.
                        MoveToolbarControl(dateControls[i], compact ? compactDateRow : topControlsRow,
                            dateColumns[i] + (compact ? 0 : 4));
                    }

                    for (int i = 0; i < reportActions.Length; i++)
                    {
                        // The report buttons go to compact columns 0 to 2, or back to bottom-row
                        // columns 6 to 8 in wide mode.
                        MoveToolbarControl(reportActions[i], compact ? compactActionRow : bottomActionsRow,
                            i + (compact ? 0 : 6));
                    }

                    // In compact mode the package-scope column becomes a 100 percent column so the
                    // scope combo takes the width freed by the moved date controls. In wide mode
                    // it returns to an absolute, scaled 220.
                    topControlsRow.ColumnStyles[3].SizeType = compact ? SizeType.Percent : SizeType.Absolute;
                    topControlsRow.ColumnStyles[3].Width = compact ? 100f : WinFormsDpiHelper.ScaleF(scale, 220f);
                    // The emptied date columns collapse to zero in compact mode. In wide mode they
                    // get their scaled widths back, while column 8 stays a plain 100 percent share
                    // because percent widths are not scaled.
                    topControlsRow.ColumnStyles[5].Width = compact ? 0f : WinFormsDpiHelper.ScaleF(scale, 110f);
                    topControlsRow.ColumnStyles[7].Width = compact ? 0f : WinFormsDpiHelper.ScaleF(scale, 108f);
                    topControlsRow.ColumnStyles[8].Width = compact ? 0f : 100f;
                    topControlsRow.ColumnStyles[9].Width = compact ? 0f : WinFormsDpiHelper.ScaleF(scale, 72f);

                    for (int i = 0; i < reportWidths.Length; i++)
                    {
                        // Offset 6 maps report i to its bottom-row column; these columns collapse
                        // to zero in compact mode so the spacer takes the row.
                        bottomActionsRow.ColumnStyles[i + 6].Width = compact ? 0f : WinFormsDpiHelper.ScaleF(scale, reportWidths[i]);
                    }

                    compactDateRow.Visible = compact;
                    compactActionRow.Visible = compact;
                    // Each compact row gets a scaled height of 42 in compact mode and zero
                    // otherwise; row 3 copies row 1 so the two always match.
                    outerToolbar.RowStyles[1].Height = compact ? WinFormsDpiHelper.ScaleF(scale, 42f) : 0f;
                    outerToolbar.RowStyles[3].Height = outerToolbar.RowStyles[1].Height;
                    // Called after the moves because the anchor inputs may have just changed
                    // parent row.
                    UpdateAnchorControlState();
                }
                finally
                {
                    topControlsRow.ResumeLayout();
                    bottomActionsRow.ResumeLayout();
                    compactDateRow.ResumeLayout();
                    compactActionRow.ResumeLayout();
                    outerToolbar.ResumeLayout();
                }
            };

            // Runs once at build time because the delegate has not been called yet, then refreshes
            // the label and baseline button looks against the final state.
            UpdateAnchorControlState();
            UpdateToggleLabelsButtonState();
            UpdateBaselineButtonState();
            // Set last, only after every control exists and is wired.
            controlsInitialized = true;
            return controlsPanel;
        }
    }
}
