/*
 * Builds and refreshes the S-curve window's scope controls and chart. The user picks a grouping
 * mode (trades or outline level), a single scope or all scopes, and table expansion. State is
 * shared through form fields: currentScopeViewMode, currentOutlineLevel, availableScopes,
 * isAllScopesMode, isTableExpanded and suppressScopeModeEvents. Every mode or level change runs
 * the same sequence: persist the preference, restyle the controls, refill the scope list, then
 * regenerate the chart. RefreshChartIfReady replaces result and multiScopeResult, recreates the
 * chart and grid, and leaves both untouched when a generation yields no points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public partial class SCurveForm : Form
    {
        /// <summary>
        /// Splits the panel into two side-by-side buttons with DPI-scaled padding; returns silently
        /// if any control is not yet created, so it is safe to call from early resize events.
        /// </summary>
        private void LayoutScopeModeButtons()
        {
            if (scopeModePanel == null || scopeModeTradesButton == null || scopeModeOutlineButton == null)
            {
                return;
            }

            float scale = WinFormsDpiHelper.GetScaleFactor(scopeModePanel);
            int pad = WinFormsDpiHelper.Scale(scale, 2);
            int panelWidth = Math.Max(WinFormsDpiHelper.Scale(scale, 40), scopeModePanel.ClientSize.Width);
            int panelHeight = Math.Max(WinFormsDpiHelper.Scale(scale, 20), scopeModePanel.ClientSize.Height);
            int innerHeight = Math.Max(14, panelHeight - pad * 2);
            // Example at scale 1 with a 101x24 panel: pad 2, innerHeight 20, halfWidth (101-4)/2 =
            // 48. The right button starts at x 50 with width 101-4-48 = 49, so the odd pixel goes
            // to the right button.
            int halfWidth = Math.Max(16, (panelWidth - pad * 2) / 2);

            scopeModeTradesButton.SetBounds(pad, pad, halfWidth, innerHeight);
            scopeModeOutlineButton.SetBounds(pad + halfWidth, pad, Math.Max(16, panelWidth - pad * 2 - halfWidth), innerHeight);
        }

        /// <summary>
        /// Outline styling applies only when the mode is Outline and at least one outline level
        /// exists; otherwise the trades button is styled as active even if the mode field says
        /// Outline.
        /// </summary>
        private void UpdateScopeModeControlsState()
        {
            bool outlineAvailable = currentScopeViewMode == WorkPackageViewMode.Outline && availableOutlineLevels.Count > 0;
            if (scopeModeTradesButton != null && scopeModeOutlineButton != null)
            {
                if (outlineAvailable)
                {
                    // The active button gets the primary design-token colours and the inactive one
                    // gets the neutral palette; the two branches mirror each other.
                    scopeModeOutlineButton.NormalBackColor = EvtarelDesignTokens.BluePrimary;
                    scopeModeOutlineButton.HoverBackColor = EvtarelDesignTokens.BlueHover;
                    scopeModeOutlineButton.PressedBackColor = EvtarelDesignTokens.BlueHover;
                    scopeModeOutlineButton.BorderColor = EvtarelDesignTokens.BluePrimary;
                    scopeModeOutlineButton.ForeColor = Color.White;
                    scopeModeTradesButton.NormalBackColor = Color.FromArgb(241, 245, 249);
                    scopeModeTradesButton.HoverBackColor = Color.FromArgb(226, 232, 240);
                    scopeModeTradesButton.PressedBackColor = Color.FromArgb(203, 213, 225);
                    scopeModeTradesButton.BorderColor = Color.FromArgb(241, 245, 249);
                    scopeModeTradesButton.ForeColor = Color.FromArgb(71, 85, 105);
                }
                else
                {
                    scopeModeTradesButton.NormalBackColor = EvtarelDesignTokens.BluePrimary;
                    scopeModeTradesButton.HoverBackColor = EvtarelDesignTokens.BlueHover;
                    scopeModeTradesButton.PressedBackColor = EvtarelDesignTokens.BlueHover;
                    scopeModeTradesButton.BorderColor = EvtarelDesignTokens.BluePrimary;
                    scopeModeTradesButton.ForeColor = Color.White;
                    scopeModeOutlineButton.NormalBackColor = Color.FromArgb(241, 245, 249);
                    scopeModeOutlineButton.HoverBackColor = Color.FromArgb(226, 232, 240);
                    scopeModeOutlineButton.PressedBackColor = Color.FromArgb(203, 213, 225);
                    scopeModeOutlineButton.BorderColor = Color.FromArgb(241, 245, 249);
                    scopeModeOutlineButton.ForeColor = Color.FromArgb(71, 85, 105);
                }

                scopeModeTradesButton.Invalidate();
                scopeModeOutlineButton.Invalidate();
            }

            if (outlineLevelComboBox != null)
            {
                outlineLevelComboBox.Visible = outlineAvailable;
                outlineLevelComboBox.Enabled = outlineAvailable;
            }

            // Column 1 of the top row holds the outline-level combo. Setting its width to zero
            // collapses that column when the combo is hidden, and 82 is scaled by DPI when it is
            // shown.
            if (topControlsRow != null && topControlsRow.ColumnStyles.Count > 1)
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(topControlsRow);
                topControlsRow.ColumnStyles[1].Width = outlineAvailable
                    ? WinFormsDpiHelper.ScaleF(scale, 82f)
                    : 0f;
            }
        }

        /// <summary>
        /// Rebuilds the scope combo from the service for the current mode and level.
        /// preferredSummaryTaskId 0 means no preference, and the first item is selected.
        /// </summary>
        private void PopulateScopesForCurrentMode(int preferredSummaryTaskId = 0)
        {
            if (scopeComboBox == null)
            {
                return;
            }

            // The flag makes the shown mode and level handlers return at once while items and
            // selection change programmatically; the finally block clears it even if discovery
            // throws.
            suppressScopeModeEvents = true;
            try
            {
                scopeComboBox.Items.Clear();
                availableScopes = service.DiscoverWorkPackages(snapshot, currentScopeViewMode, currentOutlineLevel);

                int selectedIndex = 0;
                for (int i = 0; i < availableScopes.Count; i++)
                {
                    WorkPackageScope scope = availableScopes[i];
                    scopeComboBox.Items.Add(scope);
                    // If several scopes share the preferred id, the last match wins. If none
                    // match, index 0 is kept.
                    if (preferredSummaryTaskId != 0 && scope.SummaryTaskId == preferredSummaryTaskId)
                    {
                        selectedIndex = i;
                    }
                }

                // With an empty list nothing is selected, so GetSelectedScope returns null
                // afterwards.
                if (scopeComboBox.Items.Count > 0)
                {
                    scopeComboBox.SelectedIndex = selectedIndex;
                }
            }
            finally
            {
                suppressScopeModeEvents = false;
            }
        }

        private void PersistScopeModePreference()
        {
            // Saves the mode and outline level to settings. Any exception is swallowed so a failed
            // save never blocks the mode switch that called it.
            try
            {
                AppSettings settings = SettingsService.Instance.Current;
                if (settings != null && settings.SCurve != null)
                {
                    settings.SCurve.DefaultWorkPackageViewMode = currentScopeViewMode;
                    // A level of zero or less is not written, so the previously saved default
                    // level survives a switch to trades mode.
                    if (currentOutlineLevel > 0)
                    {
                        settings.SCurve.DefaultOutlineLevel = currentOutlineLevel;
                    }
                    SettingsService.Instance.Save(settings);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ignores the call during programmatic updates and when the mode would not change, which
        /// prevents a redundant chart rebuild.
        /// </summary>
        private void SwitchScopeViewMode(WorkPackageViewMode newMode)
        {
            if (suppressScopeModeEvents || currentScopeViewMode == newMode)
            {
                return;
            }

            // Outline mode is refused when the snapshot has no outline levels, so the mode never
            // points at an empty level list.
            if (newMode == WorkPackageViewMode.Outline && availableOutlineLevels.Count == 0)
            {
                return;
            }

            currentScopeViewMode = newMode;
            // On the first entry into outline mode with no level chosen, the service supplies a
            // default level. This must happen before persisting so the saved level is meaningful.
            if (newMode == WorkPackageViewMode.Outline && currentOutlineLevel <= 0 && snapshot != null)
            {
                currentOutlineLevel = service.ResolveDefaultOutlineLevel(snapshot, currentOutlineLevel);
            }

            // The order matters: PopulateScopesForCurrentMode must run before RefreshChartIfReady,
            // because the refresh reads the newly selected scope.
            PersistScopeModePreference();
            UpdateScopeModeControlsState();
            PopulateScopesForCurrentMode(0);
            RefreshChartIfReady();
        }

        private void OutlineLevelComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (suppressScopeModeEvents)
            {
                return;
            }

            OutlineLevelComboItem selectedItem = outlineLevelComboBox == null
                ? null
                : outlineLevelComboBox.SelectedItem as OutlineLevelComboItem;
            if (selectedItem == null || selectedItem.Level == currentOutlineLevel)
            {
                return;
            }

            // Choosing a level always forces outline mode, even if the user was in trades mode.
            // Re-selecting the current level is ignored above.
            currentScopeViewMode = WorkPackageViewMode.Outline;
            currentOutlineLevel = selectedItem.Level;
            PersistScopeModePreference();
            UpdateScopeModeControlsState();
            PopulateScopesForCurrentMode(0);
            RefreshChartIfReady();
        }

        /// <summary>
        /// Restyles the toggle to reflect isAllScopesMode and disables the scope combo while all
        /// scopes are shown, because a single selection has no effect in that mode.
        /// </summary>
        private void UpdateAllScopesButtonState()
        {
            if (toggleAllScopesButton == null) return;

            if (isAllScopesMode)
            {
                toggleAllScopesButton.Text = "✓ All Scopes";
                toggleAllScopesButton.NormalBackColor = Color.FromArgb(37, 99, 235);
                toggleAllScopesButton.HoverBackColor = Color.FromArgb(29, 78, 216);
                toggleAllScopesButton.PressedBackColor = Color.FromArgb(30, 64, 175);
                toggleAllScopesButton.BorderColor = Color.FromArgb(29, 78, 216);
                toggleAllScopesButton.ForeColor = Color.White;
                if (scopeComboBox != null) scopeComboBox.Enabled = false;
            }
            else
            {
                toggleAllScopesButton.Text = "📊 All Scopes";
                toggleAllScopesButton.NormalBackColor = Color.FromArgb(243, 244, 246);
                toggleAllScopesButton.HoverBackColor = Color.FromArgb(229, 231, 235);
                toggleAllScopesButton.PressedBackColor = Color.FromArgb(209, 213, 219);
                toggleAllScopesButton.BorderColor = Color.FromArgb(209, 213, 219);
                toggleAllScopesButton.ForeColor = Color.FromArgb(55, 65, 81);
                if (scopeComboBox != null) scopeComboBox.Enabled = true;
            }
            // The table-expand button depends on isAllScopesMode, so its state is refreshed
            // whenever this toggle changes.
            UpdateTableExpandButtonState();
        }

        /// <summary>
        /// Three states: disabled and greyed outside all-scopes mode, "Collapse" when expanded, and
        /// "Expand" otherwise. The tooltip changes with each state.
        /// </summary>
        private void UpdateTableExpandButtonState()
        {
            if (toggleTableExpandButton == null) return;

            toggleTableExpandButton.Enabled = isAllScopesMode;

            if (!isAllScopesMode)
            {
                toggleTableExpandButton.Text = "▼ Table";
                toggleTableExpandButton.NormalBackColor = Color.FromArgb(243, 244, 246);
                toggleTableExpandButton.HoverBackColor = Color.FromArgb(243, 244, 246);
                toggleTableExpandButton.PressedBackColor = Color.FromArgb(243, 244, 246);
                toggleTableExpandButton.BorderColor = Color.FromArgb(229, 231, 235);
                toggleTableExpandButton.ForeColor = Color.FromArgb(156, 163, 175);
                controlToolTip?.SetToolTip(toggleTableExpandButton, "Table expansion is available when viewing all scopes.");
            }
            else if (isTableExpanded)
            {
                toggleTableExpandButton.Text = "▲ Collapse";
                toggleTableExpandButton.NormalBackColor = Color.FromArgb(224, 231, 255);
                toggleTableExpandButton.HoverBackColor = Color.FromArgb(199, 210, 254);
                toggleTableExpandButton.PressedBackColor = Color.FromArgb(165, 180, 252);
                toggleTableExpandButton.BorderColor = Color.FromArgb(129, 140, 248);
                toggleTableExpandButton.ForeColor = Color.FromArgb(67, 56, 202);
                controlToolTip?.SetToolTip(toggleTableExpandButton, "Collapse table to display overall progress only.");
            }
            else
            {
                toggleTableExpandButton.Text = "▼ Expand";
                toggleTableExpandButton.NormalBackColor = Color.FromArgb(243, 244, 246);
                toggleTableExpandButton.HoverBackColor = Color.FromArgb(229, 231, 235);
                toggleTableExpandButton.PressedBackColor = Color.FromArgb(209, 213, 219);
                toggleTableExpandButton.BorderColor = Color.FromArgb(209, 213, 219);
                toggleTableExpandButton.ForeColor = Color.FromArgb(55, 65, 81);
                controlToolTip?.SetToolTip(toggleTableExpandButton, "Expand table to display all individual work package rows.");
            }
        }

        private void ToggleTableExpansion()
        {
            // Rows 0–3 are always visible, so the toggle does nothing unless there are breakdown
            // rows beyond index 3. It also requires all-scopes mode.
            if (!isAllScopesMode || progressGrid == null || progressGrid.Rows.Count <= 4) return;

            isTableExpanded = !isTableExpanded;
            UpdateTableExpandButtonState();

            progressGrid.SuspendLayout();
            try
            {
                if (progressGrid.Rows.Count > 0)
                {
                    string indicator = isTableExpanded ? "▲" : "▼";
                    // Row 0's header carries the expand/collapse arrow and tooltip, so the grid
                    // itself mirrors the button state.
                    progressGrid.Rows[0].HeaderCell.Value = indicator + " Date";
                    progressGrid.Rows[0].HeaderCell.ToolTipText = "Click to " + (isTableExpanded ? "collapse" : "expand") + " all work package breakdown rows";
                }

                // Starting at index 4 leaves the first four rows untouched. Rows tagged
                // OVERLAY_ROW stay visible in both states, and every other row follows
                // isTableExpanded.
                for (int i = 4; i < progressGrid.Rows.Count; i++)
                {
                    DataGridViewRow row = progressGrid.Rows[i];
                    string tag = row.Tag as string;
                    if (string.Equals(tag, "OVERLAY_ROW", StringComparison.Ordinal))
                    {
                        row.Visible = true;
                    }
                    else
                    {
                        row.Visible = isTableExpanded;
                    }
                }
            }
            finally
            {
                progressGrid.ResumeLayout(true);
            }

            // Visible row count has changed, so the grid height is recalculated before
            // synchronization is requested.
            UpdateProgressGridHeight();
            RequestProgressGridSynchronization();
        }

        /// <summary>
        /// Flips between single-scope and all-scopes mode and rebuilds the chart. isTableExpanded
        /// is left as it was.
        /// </summary>
        private void ToggleAllScopesButton_Click(object sender, EventArgs e)
        {
            isAllScopesMode = !isAllScopesMode;
            UpdateAllScopesButtonState();
            RefreshChartIfReady();
        }

        private WorkPackageScope GetSelectedScope()
        {
            return scopeComboBox != null ? scopeComboBox.SelectedItem as WorkPackageScope : null;
        }

        /// <summary>
        /// In single-scope mode with an outline scope selected, only that scope is returned. In
        /// every other case, including a non-outline selection, all outline scopes flagged in scope
        /// are returned.
        /// </summary>
        private List<WorkPackageScope> GetOutlineExportScopes()
        {
            WorkPackageScope selectedScope = GetSelectedScope();
            if (!isAllScopesMode && selectedScope != null && selectedScope.IsOutlineScope)
            {
                return new List<WorkPackageScope> { selectedScope };
            }

            return availableScopes.FindAll(scope => scope.IsOutlineScope && scope.IsInScope);
        }

        /// <summary>
        /// Does nothing until the controls exist and a snapshot and chart are present. This lets
        /// the handlers call it unconditionally during construction.
        /// </summary>
        private void RefreshChartIfReady()
        {
            if (!controlsInitialized || snapshot == null || chart == null)
            {
                return;
            }

            try
            {
                if (isAllScopesMode)
                {
                    // The status date is read from the current result, so result must already be
                    // set before the first refresh; each new result then carries that date
                    // forward.
                    MultiScopeSCurveResult mres = service.GenerateMultiScopeSCurve(
                        snapshot,
                        result.StatusDate,
                        GetSelectedFrequency(),
                        GetSelectedWeeklyAnchor(),
                        GetSelectedMonthlyAnchor(),
                        currentScopeViewMode,
                        currentOutlineLevel,
                        12);

                    // An empty or missing overall curve shows a toast and returns. The previous
                    // result, multiScopeResult and chart are left as they were.
                    if (mres == null || mres.OverallResult == null || mres.OverallResult.Points == null || mres.OverallResult.Points.Count == 0)
                    {
                        EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "Not enough scheduled tasks to generate multi-scope S-Curve.", this, 3200);
                        return;
                    }

                    multiScopeResult = mres;
                    result = mres.OverallResult;

                    // The count shown is ScopeResults minus one, because the message lists the
                    // overall curve separately. For example, 12 results with 30 available reads
                    // "first 11 of 30". Math.Max keeps the number at least 1.
                    if (mres.IsTruncated)
                    {
                        EvtarelCornerToast.ShowInfo(
                            "Outline S-Curve Overlay",
                            string.Format("Showing Overall + first {0} of {1} outline scopes. Select any individual item in Scope to inspect it alone.",
                                Math.Max(1, mres.ScopeResults.Count - 1),
                                mres.TotalAvailableScopeCount),
                            this,
                            3200);
                    }
                }
                else
                {
                    WorkPackageScope scope = GetSelectedScope();
                    SCurveResult scopedResult = service.GenerateSCurveForScope(
                        snapshot,
                        scope,
                        result.StatusDate,
                        GetSelectedFrequency(),
                        GetSelectedWeeklyAnchor(),
                        GetSelectedMonthlyAnchor());

                    if (scopedResult == null || scopedResult.Points == null || scopedResult.Points.Count == 0)
                    {
                        EvtarelCornerToast.ShowInfo(
                            "EVTAREL Scheduler",
                            "Not enough scheduled tasks with valid dates in this scope to generate an S-Curve.",
                            this,
                            3200);
                        return;
                    }

                    // Clearing multiScopeResult in single-scope mode stops the legend-space
                    // calculation from using stale overlay counts.
                    result = scopedResult;
                    multiScopeResult = null;
                }

                // The baseline and banner are recomputed from the new result before the chart is
                // rebuilt, so the new chart is drawn from updated data.
                RecomputeBaselineCurve();
                UpdateSummaryBanner();

                SuspendLayout();
                chartContainer.SuspendLayout();
                try
                {
                    // The chart is disposed and recreated rather than updated in place. The
                    // replacement goes back into cell 0,0 of the container with zero margin.
                    chartContainer.Controls.Remove(chart);
                    chart.Dispose();
                    chart = CreateChart();
                    chart.Margin = new Padding(0);
                    chartContainer.Controls.Add(chart, 0, 0);
                    PopulateProgressGrid(progressGrid);
                    UpdateProgressGridHeight();
                    UpdatePeriodLabel();
                }
                finally
                {
                    // The container resumes without layout and the form resumes with layout; then
                    // the container is laid out explicitly, so the new chart is sized only after
                    // the form is laid out.
                    chartContainer.ResumeLayout(false);
                    ResumeLayout(true);
                    chartContainer.PerformLayout();
                }

                RequestProgressGridSynchronization();
            }
            catch (Exception ex)
            {
                // Any failure during generation or rebuilding is reported in a dialog with the
                // exception message instead of propagating out of the event handler.
                EvtarelLuxuryDialog.Show(
                    "The S-Curve could not be refreshed.\n\n" + ex.Message,
                    "EVTAREL Scheduler",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Describes the period origin. For example, Monthly with anchor 15 reads "M0 = day 15 of
        /// each month"; otherwise the weekly anchor value is shown.
        /// </summary>
        private void UpdatePeriodLabel()
        {
            if (periodLabel == null)
            {
                return;
            }

            if (GetSelectedFrequency() == SCurveFrequency.Monthly)
            {
                periodLabel.Text = "M0 = day " + GetSelectedMonthlyAnchor() + " of each month";
            }
            else
            {
                periodLabel.Text = "W0 = " + GetSelectedWeeklyAnchor() + " of each week";
            }
        }

        /// <summary>
        /// Positions the chart area vertically as percentages of the chart height, reserving top
        /// space for the legend. It defaults to the form's chart and its first area.
        /// </summary>
        private void UpdateChartAreaVerticalPosition(Chart targetChart = null, ChartArea targetArea = null)
        {
            Chart activeChart = targetChart ?? chart;
            if (activeChart == null) return;

            ChartArea ca = targetArea ?? (activeChart.ChartAreas.Count > 0 ? activeChart.ChartAreas[0] : null);
            if (ca == null) return;

            float dpiScale = WinFormsDpiHelper.GetScaleFactor(activeChart);
            // The scale is clamped to at least 1 so sub-100% scaling never shrinks the compact
            // threshold or the reserved space.
            if (dpiScale < 1f) dpiScale = 1.0f;

            // A height of 50 or less is treated as 400, so a chart that is not yet laid out still
            // gets a reasonable position.
            int availableHeight = (activeChart.Height > 50 ? activeChart.Height : 400);
            bool compactMode = availableHeight < 280f * dpiScale;

            double targetInterval = compactMode ? 25.0 : 10.0;
            // Titles, label format and angle are rewritten only when the interval changes, so the
            // interval value also records which layout is applied. Compact mode is a height below
            // 280 scaled pixels.
            if (ca.AxisY.Interval != targetInterval)
            {
                ca.AxisY.Interval = targetInterval;
                ca.AxisY.Title = compactMode ? String.Empty : "Cumulative Progress (%)";
                ca.AxisY.LabelStyle.Format = compactMode ? "0'%'" : String.Empty;
                ca.AxisX.Title = compactMode ? String.Empty : "Date";
                ca.AxisX.LabelStyle.Angle = compactMode ? -45 : -90;
            }

            float baseLegendReservedSpace;
            // All-scopes mode reserves more space for the larger legend: more entries (over 8) or
            // a narrower chart (under 1100 px) each increase it.
            if (isAllScopesMode)
            {
                int currentChartWidth = (activeChart.Width > 0 ? activeChart.Width : this.Width);
                int sCount = multiScopeResult != null && multiScopeResult.ScopeResults != null ? multiScopeResult.ScopeResults.Count : 0;
                if (sCount > 8)
                    baseLegendReservedSpace = (currentChartWidth < 1100) ? 130f * dpiScale : 102f * dpiScale;
                else
                    baseLegendReservedSpace = (currentChartWidth < 1100) ? 115f * dpiScale : 88f * dpiScale;
            }
            else
            {
                baseLegendReservedSpace = compactMode ? 30f * dpiScale : 48f * dpiScale;
            }

            // Example: a 600 px chart at scale 1 in single-scope mode reserves 48, giving Y = 8%
            // and height 90%. All-scopes mode with 10 scopes at width 1000 reserves 130, giving Y
            // ≈ 21.7% and height ≈ 76.3%. Y is clamped to 7–38%.
            float targetY = baseLegendReservedSpace / (float)availableHeight * 100.0f;
            if (targetY < 7f) targetY = 7f;
            else if (targetY > 38f) targetY = 38f;

            // The area's bottom edge is held at 98% of the chart height, and its height never
            // drops below 30%.
            float targetHeight = Math.Max(30f, 98f - targetY);

            ca.Position.Y = targetY;
            ca.Position.Height = targetHeight;
        }
    }
}
