/*
 * Drives part of the dashboard panel: the overall-progress copy button, the planned-versus-actual
 * variance badge, and the work package view that groups progress by trades or by one outline
 * level. InitializeWorkPackageModeAndOutlineControls loads the saved mode and level and builds the
 * mode toggle and the outline level bar. A click on a mode pill goes to SwitchWorkPackageViewMode,
 * and a click on a level pill goes to SelectOutlineLevel. Both update _workPackageViewMode and
 * _selectedOutlineLevel, save them, restyle the pills, rebuild the level bar and start
 * LoadActiveWorkPackagesFromSnapshotAsync. That load reads from _packageProgressCache or computes
 * on a background thread, and a generation counter plus a cancellation token drop results that
 * arrive too late to matter.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        /// <summary>
        /// Enables the overall copy button from _hasOverallProgressData. When data exists, the
        /// tooltip carries the same preview text that a copy would paste, built from
        /// _plannedPercent, _actualPercent and _aheadDelayDays.
        /// </summary>
        private void UpdateOverallCopyButtonState()
        {
            // The button may not be created yet or may already be disposed, so touching it then
            // would fail.
            if (btnCopyOverallProgress == null || btnCopyOverallProgress.IsDisposed)
            {
                return;
            }

            btnCopyOverallProgress.Enabled = _hasOverallProgressData;
            // The Enabled state is already set at this point, so the button follows data
            // availability even when no tooltip component exists.
            if (_dashboardToolTip == null)
            {
                return;
            }

            if (_hasOverallProgressData)
            {
                // Building the payload here keeps the tooltip preview in step with
                // UpdateVarianceBadge, which writes _aheadDelayDays.
                ProgressRowClipboardPayload payload = ProgressRowClipboardHelper.BuildPayload(_plannedPercent, _actualPercent, _aheadDelayDays);
                _dashboardToolTip.SetToolTip(btnCopyOverallProgress, "Copy Overall Progress (Planned, Actual, Variance, Num. Days)\n" + payload.PreviewText + "\nPaste directly into Excel, Word, or PowerPoint tables");
            }
            else
            {
                _dashboardToolTip.SetToolTip(btnCopyOverallProgress, "Copy Overall Progress (Planned, Actual, Variance, Num. Days) to paste into Excel, Word, or PowerPoint tables");
            }
        }

        /// <summary>
        /// Builds the clipboard payload from the given figures and tries to copy it. On success it
        /// flashes copied feedback on the source button for 1400 ms, if there is one, and shows a
        /// toast that starts with scopeName. On failure it only shows a warning that asks the user
        /// to click again.
        /// </summary>
        private void CopyProgressRowToClipboard(string scopeName, double plannedPercent, double actualPercent, double? aheadDelayDays, CopyIconButton? sourceButton)
        {
            var payload = ProgressRowClipboardHelper.BuildPayload(plannedPercent, actualPercent, aheadDelayDays);
            // The toast attaches to the project window when one is returned, and to this control
            // when the lookup gives null.
            IWin32Window? toastOwner = WindowWrapper.GetProjectWindow() ?? (IWin32Window)this;

            if (ProgressRowClipboardHelper.TryCopyToClipboard(payload))
            {
                sourceButton?.ShowCopiedFeedback(1400);
                EvtarelCornerToast.ShowSuccess("Copied to Clipboard", $"{scopeName}: {payload.PreviewText}", toastOwner, 2400);
            }
            else
            {
                EvtarelCornerToast.ShowWarning("Clipboard Busy", "Could not access the clipboard. Please click Copy again.", toastOwner, 2600);
            }
        }

        /// <summary>
        /// Sorts the variance into on track, ahead or delay, styles the badge to match, and stores
        /// the day figure that the overall copy button later uses.
        /// </summary>
        private void UpdateVarianceBadge(double variance, double? aheadDelayDays)
        {
            // Round both values explicitly first to guarantee absolute floating-point parity
            variance = Math.Round(variance, 1);
            // After rounding to one decimal, only zero (or negative zero) passes this test. For
            // example, -0.04 rounds to -0.0 and becomes on track, with the days forced to 0, so an
            // on-track badge never shows leftover days.
            if (Math.Abs(variance) < 0.05)
            {
                variance = 0.0;
                aheadDelayDays = 0.0;
            }
            
            // This is stored after the zeroing, so copied rows and the copy tooltip show the same
            // 0 days as the badge.
            _aheadDelayDays = aheadDelayDays;
            // Whole days use Math.Round's default to-even rule, and a null value counts as 0. For
            // example, 2.6 gives 3 days, 2.5 gives 2 days and -0.4 gives 0.
            double roundedCal = aheadDelayDays.HasValue ? Math.Round(aheadDelayDays.Value, 0) : 0.0;
            int days = (int)Math.Abs(roundedCal);
            string dayName = days == 1 ? "day" : "days";

            // Reusing cached Font properties to prevent GDI+ handle exhaustion and memory fragmentation
            if (Math.Abs(variance) < 0.05)
            {
                // On track: emerald green
                lblVarianceBadge.Text = "✓ On Track: 0.0% (0 days)";
                // On-track branch. Like the other branches, it reuses the cached bold font field
                // instead of creating a new Font on every update.
                lblVarianceBadge.Font = _badgeFont85Bold;
                lblVarianceBadge.ForeColor = Color.FromArgb(6, 95, 70);
                pnlVarianceBadge.BackColor = Color.FromArgb(236, 253, 245);
                // The border colour is kept in a field, not on a control. The Invalidate at the
                // end of this method repaints the badge panel after it changes.
                _varianceBadgeBorderColor = Color.FromArgb(167, 243, 208);
            }
            else if (variance > 0)
            {
                // Ahead: emerald/green
                string daySuffix = days > 0 ? $" (+{days} {dayName})" : " (Ahead of Plan)";
                // Reached when the rounded variance is positive. With zero whole days the suffix
                // becomes a phrase. Example: variance 2.34
                // becomes 2.3 and days 3.2 become 3, giving "▲ Ahead: +2.3% (+3 days)".
                lblVarianceBadge.Text = $"▲ Ahead: +{variance:F1}%{daySuffix}";
                lblVarianceBadge.Font = _badgeFont85Bold;
                lblVarianceBadge.ForeColor = Color.FromArgb(22, 101, 52);
                pnlVarianceBadge.BackColor = Color.FromArgb(220, 252, 231);
                _varianceBadgeBorderColor = Color.FromArgb(134, 239, 172);
            }
            else
            {
                // Delay: red
                string daySuffix = days > 0 ? $" (-{days} {dayName})" : " (Behind Plan)";
                // Here the variance is negative, so F1 prints its own minus sign. Example: -1.26
                // and -1.0 days give "▼ Delay: -1.3% (-1 day)"; with zero whole days the text ends
                // "(Behind Plan)".
                lblVarianceBadge.Text = $"▼ Delay: {variance:F1}%{daySuffix}";
                lblVarianceBadge.Font = _badgeFont85Bold;
                lblVarianceBadge.ForeColor = Color.FromArgb(153, 27, 27);
                pnlVarianceBadge.BackColor = Color.FromArgb(254, 226, 226);
                _varianceBadgeBorderColor = Color.FromArgb(254, 202, 202);
            }

            // The short tooltip status depends only on the sign of the variance, like the badge
            // branch above.
            string badgeStatus;
            if (Math.Abs(variance) < 0.05)
                badgeStatus = "On Track (0 days delay)";
            else if (variance > 0)
                badgeStatus = days > 0 ? $"Ahead +{days} {dayName}" : "Ahead of Plan";
            else
                badgeStatus = days > 0 ? $"Delay -{days} {dayName}" : "Behind Plan";

            // Check actual delay calculations directly from _currentSCurve model!
            double? calDelay = _currentSCurve?.CurrentCalendarAheadDelayDays;
            // Calendar days come from the current S-curve model, rounded to whole days. When the
            // model or its value is missing, this falls back to the percentage-based days, which
            // makes the "calDays > days" test below false.
            int calDays = calDelay.HasValue ? (int)Math.Abs(Math.Round(calDelay.Value, 0)) : days;

            // The three-line tooltip is used only for a real delay when the project is past its
            // planned finish or the calendar delay is larger than the percentage delay. Example:
            // days 2 and calendar delay -5.4 give calDays 5, which is more than 2, so the tooltip
            // shows "Calendar Delay: -5 days".
            if (variance < -0.05 && _currentSCurve != null && (_currentSCurve.IsPastPlannedFinish || (calDelay.HasValue && calDays > days)))
            {
                // Check both percentage falling, or past planned finish with higher calendar days than the regressed percentage!
                string calDayName = calDays == 1 ? "day" : "days";
                // The planned finish is written as dd/MM/yyyy with a leading space. With no
                // planned finish the text is left out entirely.
                string finishDateStr = _currentSCurve.PlannedFinishDate.HasValue
                    ? $" {_currentSCurve.PlannedFinishDate.Value:dd/MM/yyyy}"
                    : string.Empty;

                // When the variance rounds to under one whole day, a "< 1 day" phrase replaces a
                // misleading "-0 days".
                string actualDelayStr = days > 0
                    ? $"Actual Delay: -{days} {dayName} (remaining planned work)"
                    : "Actual Delay: < 1 day (remaining planned work)";

                // The custom format has positive, negative and zero sections. So 2.3 shows as
                // "+2.3", -1.3 as "-1.3" and 0 as "0.0".
                badgeStatus = $"Variance: {variance:+0.0;-0.0;0.0}%\n" +
                              $"{actualDelayStr}\n" +
                              $"Calendar Delay: -{calDays} {calDayName} (past completion date{finishDateStr})";
            }
            else
            {
                // In every other case, the short status is wrapped with the signed variance on one
                // line.
                badgeStatus = $"Variance: {variance:+0.0;-0.0;0.0}%\nEarned Schedule: {badgeStatus} based on S-Curve baseline";
            }

            // The same text goes on both the label and the panel, so hovering anywhere on the
            // badge shows it. Without a tooltip component, both calls do nothing.
            _dashboardToolTip?.SetToolTip(lblVarianceBadge, badgeStatus);
            _dashboardToolTip?.SetToolTip(pnlVarianceBadge, badgeStatus);
            pnlVarianceBadge.Invalidate();
        }

        /// <summary>
        /// Reads the saved view mode and level, then builds the mode toggle and the hidden outline
        /// level bar inside pnlWorkPackagesCard, sized from cardWidth. It has to run before the
        /// switch, select and rebuild methods can do anything, because they return early while
        /// these controls are null.
        /// </summary>
        private void InitializeWorkPackageModeAndOutlineControls(int cardWidth)
        {
            // Load persisted default mode & level from settings
            try
            {
                // Failures while reading settings are swallowed, and the fields keep their earlier
                // values. The level is clamped to at least 0, and 0 is treated as "no level
                // chosen" when the mode is switched later.
                var settings = SettingsService.Instance.Current;
                if (settings?.SCurve != null)
                {
                    _workPackageViewMode = settings.SCurve.DefaultWorkPackageViewMode;
                    _selectedOutlineLevel = System.Math.Max(0, settings.SCurve.DefaultOutlineLevel);
                }
            }
            catch { }

            // 1. Create the mode toggle panel (highly compact 124x22) housed in top-right corner
            pnlWorkPackageModeToggle = new System.Windows.Forms.Panel
            {
                Size = new System.Drawing.Size(124, 22),
                Location = new System.Drawing.Point(cardWidth - 14 - 124, 6),
                BackColor = EvtarelDesignTokens.GreyElevated
            };
            // The toggle panel sits 14 px inside the card's right edge; for example, a card 400
            // wide puts it at x 262. The paint handler first fills the whole panel white, so the
            // corners outside the rounded shape look white. It then fills and outlines a path with
            // a DPI-scaled radius of 11. The rectangle is shrunk by 1 px so the outline stays
            // inside the client area.
            pnlWorkPackageModeToggle.Paint += (s, e) =>
            {
                float scale = WinFormsDpiHelper.GetScaleFactor(pnlWorkPackageModeToggle);
                WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                using (SolidBrush parentClearBrush = new SolidBrush(Color.White))
                    e.Graphics.FillRectangle(parentClearBrush, pnlWorkPackageModeToggle.ClientRectangle);
                var rect = new Rectangle(0, 0, pnlWorkPackageModeToggle.Width - 1, pnlWorkPackageModeToggle.Height - 1);
                using (var path = GetRoundedPath(rect, WinFormsDpiHelper.Scale(scale, 11)))
                {
                    using (var brush = new SolidBrush(EvtarelDesignTokens.GreyElevated))
                        e.Graphics.FillPath(brush, path);
                    using (var pen = new Pen(EvtarelDesignTokens.GreyBorderStrong, WinFormsDpiHelper.ScaleF(scale, 1f)))
                        e.Graphics.DrawPath(pen, path);
                }
            };

            // Mode Pill: Trades (Canonical Engineering Trades) - leftmost, 60x18
            btnWorkPackageModeTrades = new PillButton
            {
                Text = "Trades",
                Font = _modeToggleFont725Bold,
                Size = new System.Drawing.Size(60, 18),
                Location = new System.Drawing.Point(2, 2),
                AccessibleName = "Show canonical trades progress",
                BorderWidth = 0f
            };
            // Clicks go through SwitchWorkPackageViewMode, which ignores a click on the mode that
            // is already active.
            btnWorkPackageModeTrades.Click += (s, e) => SwitchWorkPackageViewMode(WorkPackageViewMode.Trades);
            _dashboardToolTip?.SetToolTip(btnWorkPackageModeTrades, "Group progress by canonical engineering trades (Structure, Architecture, MEP, ID, Landscape, Infrastructure).");

            // Mode Pill: Outline (MS Project Native Outline Levels) - rightmost, 60x18
            btnWorkPackageModeOutline = new PillButton
            {
                Text = "Outline",
                Font = _modeToggleFont725Bold,
                Size = new System.Drawing.Size(60, 18),
                Location = new System.Drawing.Point(62, 2),
                AccessibleName = "Show MS Project Outline Level progress",
                BorderWidth = 0f
            };
            // The Outline pill can also be disabled by UpdateWorkPackageModeToggleAppearance when
            // no outline levels are available.
            btnWorkPackageModeOutline.Click += (s, e) => SwitchWorkPackageViewMode(WorkPackageViewMode.Outline);
            _dashboardToolTip?.SetToolTip(btnWorkPackageModeOutline, "Group progress dynamically by native MS Project Outline Levels (WBS hierarchy).");

            // The two 60 px pills sit at x 2 and x 62. They fill 2 to 122 of the 124 px panel,
            // leaving a 2 px margin on each side.
            pnlWorkPackageModeToggle.Controls.Add(btnWorkPackageModeTrades);
            pnlWorkPackageModeToggle.Controls.Add(btnWorkPackageModeOutline);
            pnlWorkPackagesCard.Controls.Add(pnlWorkPackageModeToggle);

            // 2. Create the integrated outline level tab filter bar holding the caption in its leftmost layout
            pnlOutlineLevelBar = new System.Windows.Forms.Panel
            {
                Location = new System.Drawing.Point(14, 34),
                Size = new System.Drawing.Size(cardWidth - 28, 26),
                BackColor = System.Drawing.Color.White,
                Visible = false
            };

            // Native outline level filter caption inside the pill bar, anchored at the leftmost (0,4) 
            lblOutlineLevelCaption = new System.Windows.Forms.Label
            {
                Text = "Outline:",
                Font = _outlineCaptionFont75Bold,
                ForeColor = EvtarelDesignTokens.GreySubtext,
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                Location = new System.Drawing.Point(0, 4),
                Size = new System.Drawing.Size(46, 18),
                UseMnemonic = false
            };
            // The caption covers x 0 to 46 of the bar, and the pill strip starts at x 48 right
            // after it.
            pnlOutlineLevelBar.Controls.Add(lblOutlineLevelCaption);

            // Enterprise package count label ("X sub-scopes") displayed at the far-right end of the tabs row
            lblOutlineScopeCount = new System.Windows.Forms.Label
            {
                Text = "",
                Font = _outlineCountFont725Regular,
                ForeColor = EvtarelDesignTokens.GreySubtext,
                BackColor = Color.White,
                UseCompatibleTextRendering = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                Location = new System.Drawing.Point(cardWidth - 28 - 62, 4),
                Size = new System.Drawing.Size(62, 18),
                AutoEllipsis = true,
                UseMnemonic = false
            };
            // The count label takes the rightmost 62 px of the bar, whose width is cardWidth - 28.
            // Its text starts empty and is not filled in by this method.
            pnlOutlineLevelBar.Controls.Add(lblOutlineScopeCount);

            // Layout flexible row containing the FlowLayout of outline level capsule level pills, DPI-scaled
            flpOutlineLevelPills = new System.Windows.Forms.FlowLayoutPanel
            {
                Location = new System.Drawing.Point(48, 1),
                Size = new System.Drawing.Size(System.Math.Max(60, cardWidth - 28 - 48 - 64), 24),
                FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.White,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The pill strip width is the bar width minus 48 for the caption and 64 for the count,
            // with a floor of 60. Example: cardWidth 400 gives a bar of 372 and a strip of 260.
            // WrapContents false keeps every pill on one row.
            pnlOutlineLevelBar.Controls.Add(flpOutlineLevelPills);
            pnlWorkPackagesCard.Controls.Add(pnlOutlineLevelBar);

            // Applies the active and inactive colours for the mode that was loaded from settings.
            UpdateWorkPackageModeToggleAppearance();
        }

        /// <summary>
        /// Outline keys include the level, so each level has its own cache entry, for example
        /// "OUTLINE:3". Trades ignores the level, so every trades request shares the single
        /// "TRADES" entry.
        /// </summary>
        private static string GetPackageCacheKey(WorkPackageViewMode mode, int outlineLevel)
        {
            return mode == WorkPackageViewMode.Outline
                ? $"OUTLINE:{outlineLevel}"
                : "TRADES";
        }

        /// <summary>
        /// The mode is always saved, but the level is saved only when it is above 0. An unset level
        /// therefore never overwrites the stored default. Errors are swallowed so a failed save
        /// does not interrupt the click that caused it.
        /// </summary>
        private void PersistWorkPackageViewPreference(WorkPackageViewMode mode, int outlineLevel)
        {
            try
            {
                var settings = SettingsService.Instance.Current;
                if (settings != null && settings.SCurve != null)
                {
                    settings.SCurve.DefaultWorkPackageViewMode = mode;
                    if (outlineLevel > 0)
                    {
                        settings.SCurve.DefaultOutlineLevel = outlineLevel;
                    }
                    SettingsService.Instance.Save(settings);
                }
            }
            catch { }
        }

        /// <summary>
        /// The active mode pill gets blue with white text and the other gets grey. The Outline pill
        /// is enabled only while at least one outline level is known.
        /// </summary>
        private void UpdateWorkPackageModeToggleAppearance()
        {
            if (btnWorkPackageModeTrades == null || btnWorkPackageModeOutline == null)
            {
                return;
            }

            bool isTrades = _workPackageViewMode == WorkPackageViewMode.Trades;
            btnWorkPackageModeOutline.Enabled = _availableOutlineLevels.Count > 0;

            if (isTrades)
            {
                btnWorkPackageModeTrades.NormalBackColor = EvtarelDesignTokens.BluePrimary;
                btnWorkPackageModeTrades.HoverBackColor = EvtarelDesignTokens.BlueHover;
                btnWorkPackageModeTrades.PressedBackColor = EvtarelDesignTokens.BlueHover;
                btnWorkPackageModeTrades.NormalForeColor = Color.White;
                btnWorkPackageModeTrades.ForeColor = Color.White;

                btnWorkPackageModeOutline.NormalBackColor = EvtarelDesignTokens.GreyElevated;
                btnWorkPackageModeOutline.HoverBackColor = EvtarelDesignTokens.GreyBorder;
                btnWorkPackageModeOutline.PressedBackColor = EvtarelDesignTokens.GreyBorderStrong;
                btnWorkPackageModeOutline.NormalForeColor = EvtarelDesignTokens.GreySubtext;
                btnWorkPackageModeOutline.ForeColor = EvtarelDesignTokens.GreySubtext;
            }
            else
            {
                btnWorkPackageModeOutline.NormalBackColor = EvtarelDesignTokens.BluePrimary;
                btnWorkPackageModeOutline.HoverBackColor = EvtarelDesignTokens.BlueHover;
                btnWorkPackageModeOutline.PressedBackColor = EvtarelDesignTokens.BlueHover;
                btnWorkPackageModeOutline.NormalForeColor = Color.White;
                btnWorkPackageModeOutline.ForeColor = Color.White;

                btnWorkPackageModeTrades.NormalBackColor = EvtarelDesignTokens.GreyElevated;
                btnWorkPackageModeTrades.HoverBackColor = EvtarelDesignTokens.GreyBorder;
                btnWorkPackageModeTrades.PressedBackColor = EvtarelDesignTokens.GreyBorderStrong;
                btnWorkPackageModeTrades.NormalForeColor = EvtarelDesignTokens.GreySubtext;
                btnWorkPackageModeTrades.ForeColor = EvtarelDesignTokens.GreySubtext;
            }

            // Invalidate repaints both pills with their new colours.
            btnWorkPackageModeTrades.Invalidate();
            btnWorkPackageModeOutline.Invalidate();
        }

        /// <summary>
        /// Shows the level bar only in Outline mode with at least one level. Otherwise it hides the
        /// bar and leaves its pills as they are. Each rebuild throws away the old pills and adds
        /// one "L{n}" pill per available level, with the selected level shown in blue.
        /// </summary>
        private void RebuildOutlineLevelBarUI()
        {
            if (pnlOutlineLevelBar == null || flpOutlineLevelPills == null || IsDisposed)
            {
                return;
            }

            bool show = _workPackageViewMode == WorkPackageViewMode.Outline && _availableOutlineLevels != null && _availableOutlineLevels.Count > 0;
            pnlOutlineLevelBar.Visible = show;
            if (!show)
            {
                return;
            }

            flpOutlineLevelPills.SuspendLayout();
            try
            {
                // Removing by index from the end means removals do not shift the pills still to be
                // visited. Each one is disposed because removing a control from its parent does
                // not dispose it.
                for (int i = flpOutlineLevelPills.Controls.Count - 1; i >= 0; i--)
                {
                    Control child = flpOutlineLevelPills.Controls[i];
                    flpOutlineLevelPills.Controls.RemoveAt(i);
                    child.Dispose();
                }

                float dpiScale = WinFormsDpiHelper.GetScaleFactor(this);
                int pillHeight = WinFormsDpiHelper.Scale(dpiScale, 20);
                int pillMinWidth = WinFormsDpiHelper.Scale(dpiScale, 34);
                int pillSpacing = WinFormsDpiHelper.Scale(dpiScale, 4);
                int pillMarginTop = WinFormsDpiHelper.Scale(dpiScale, 2);

                foreach (var item in _availableOutlineLevels)
                {
                    bool isSelected = item.Level == _selectedOutlineLevel;
                    string label = $"L{item.Level}";
                    int textWidth = TextRenderer.MeasureText(label, _modeToggleFont725Bold).Width;
                    // The pill width is the larger of 34 and the text width plus 14, both scaled
                    // for DPI. At 100 % scale, text 20 px wide gives 34 and text 28 px wide gives
                    // 42.
                    int pillWidth = Math.Max(pillMinWidth, textWidth + WinFormsDpiHelper.Scale(dpiScale, 14));

                    // This copy gives each click handler its own level instead of sharing the loop
                    // variable.
                    int capturedLevel = item.Level;
                    var pill = new PillButton
                    {
                        Text = label,
                        Font = _modeToggleFont725Bold,
                        Size = new System.Drawing.Size(pillWidth, pillHeight),
                        Margin = new Padding(0, pillMarginTop, pillSpacing, 0),
                        NormalBackColor = isSelected ? EvtarelDesignTokens.BluePrimary : EvtarelDesignTokens.GreyElevated,
                        HoverBackColor = isSelected ? EvtarelDesignTokens.BlueHover : EvtarelDesignTokens.GreyBorder,
                        PressedBackColor = isSelected ? EvtarelDesignTokens.BlueHover : EvtarelDesignTokens.GreyBorderStrong,
                        NormalForeColor = isSelected ? Color.White : EvtarelDesignTokens.GreyPrimary,
                        ForeColor = isSelected ? Color.White : EvtarelDesignTokens.GreyPrimary,
                        BorderColor = isSelected ? EvtarelDesignTokens.BluePrimary : EvtarelDesignTokens.GreyBorderStrong,
                        BorderWidth = 1f,
                        AccessibleName = $"Outline Level {item.Level}"
                    };
                    pill.Click += (s, e) => SelectOutlineLevel(capturedLevel);
                    // The tooltip adds the scope count that the level list reported for that
                    // level.
                    _dashboardToolTip?.SetToolTip(pill, $"Outline Level {item.Level} ({item.ScopeCount} scopes)");
                    flpOutlineLevelPills.Controls.Add(pill);
                }
                WinFormsDpiHelper.ApplyCrispTextRendering(pnlOutlineLevelBar);
            }
            finally
            {
                // Layout resumes in finally so the strip is not left suspended if building a pill
                // throws. It then runs one layout pass for all the new pills.
                flpOutlineLevelPills.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Does nothing when the mode is already active. The fields are updated before the restyle
        /// and rebuild calls because both of those read them. The load is then started without
        /// awaiting it, using the values at call time.
        /// </summary>
        private void SwitchWorkPackageViewMode(WorkPackageViewMode mode)
        {
            if (_workPackageViewMode == mode)
            {
                return;
            }

            _workPackageViewMode = mode;

            // When switching to Outline mode, automatically enumerate and resolve active outline levels
            if (mode == WorkPackageViewMode.Outline && _currentSnapshot != null)
            {
                // Levels are listed only when none are known, so a list from an earlier snapshot
                // is reused as it is. Without a snapshot nothing is listed, and the Outline bar
                // stays hidden.
                if (_availableOutlineLevels == null || _availableOutlineLevels.Count == 0)
                {
                    var scService = new SCurveService();
                    _availableOutlineLevels = scService.GetAvailableOutlineLevels(_currentSnapshot);
                }

                // A level that is unset or missing from the list is resolved by the service, which
                // receives the old level. Example: a saved level of 5 in a project with levels 1
                // to 3 is passed in and replaced.
                if (_selectedOutlineLevel <= 0 || !_availableOutlineLevels.Any(l => l.Level == _selectedOutlineLevel))
                {
                    var scService = new SCurveService();
                    _selectedOutlineLevel = scService.ResolveDefaultOutlineLevel(_currentSnapshot, _selectedOutlineLevel);
                }
            }

            PersistWorkPackageViewPreference(_workPackageViewMode, _selectedOutlineLevel);
            UpdateWorkPackageModeToggleAppearance();
            RebuildOutlineLevelBarUI();

            TaskExtensions.SafeFireAndForget(LoadActiveWorkPackagesFromSnapshotAsync(_workPackageViewMode, _selectedOutlineLevel), nameof(SwitchWorkPackageViewMode));
        }

        /// <summary>
        /// Levels that are not in the available list are ignored. Choosing a level also forces
        /// Outline mode, then runs the same save, restyle, rebuild and load steps as a mode switch.
        /// </summary>
        private void SelectOutlineLevel(int level)
        {
            if (!_availableOutlineLevels.Any(item => item.Level == level))
            {
                return;
            }

            _workPackageViewMode = WorkPackageViewMode.Outline;
            _selectedOutlineLevel = level;
            PersistWorkPackageViewPreference(_workPackageViewMode, _selectedOutlineLevel);
            UpdateWorkPackageModeToggleAppearance();
            RebuildOutlineLevelBarUI();

            TaskExtensions.SafeFireAndForget(LoadActiveWorkPackagesFromSnapshotAsync(_workPackageViewMode, _selectedOutlineLevel), nameof(SelectOutlineLevel));
        }

        /// <summary>
        /// A null snapshot clears the card. A cache hit is shown right away. Otherwise the previous
        /// computation's token is cancelled, a new generation number is taken, and the progress is
        /// computed on the thread pool. The result is then applied on the UI thread only if it
        /// still matches the current state. Every exception is swallowed.
        /// </summary>
        private async System.Threading.Tasks.Task LoadActiveWorkPackagesFromSnapshotAsync(WorkPackageViewMode mode, int outlineLevel)
        {
            // The snapshot is captured once so the background work uses a single snapshot. The
            // check after the computation can then tell whether _currentSnapshot was replaced
            // meanwhile.
            var snap = _currentSnapshot;
            if (snap == null)
            {
                UpdateWorkPackagesCardUI(null);
                return;
            }

            string cacheKey = GetPackageCacheKey(mode, outlineLevel);
            // A cache hit does not cancel or renumber a computation that is already running. The
            // later mode and level check stops that older result from replacing this view unless
            // it asks for the same view.
            if (_packageProgressCache.TryGetValue(cacheKey, out var cachedPackages) && cachedPackages != null)
            {
                _currentPackages = cachedPackages;
                UpdateWorkPackagesCardUI(_currentPackages);
                return;
            }

            if (_packageSwitchCts != null)
            {
                try
                {
                    // Cancelling stops the previous computation only if it has not started yet. A
                    // calculation already running finishes anyway, which is why results are also
                    // checked against the generation number.
                    _packageSwitchCts.Cancel();
                    _packageSwitchCts.Dispose();
                }
                catch { }
                _packageSwitchCts = null;
            }

            var localCts = new System.Threading.CancellationTokenSource();
            _packageSwitchCts = localCts;
            var token = localCts.Token;
            // The atomic increment gives each load a unique number, so only the newest load can
            // apply its result.
            long switchGen = System.Threading.Interlocked.Increment(ref _packageSwitchGenId);

            // A WinForms synchronization context has to exist so the later switch back can reach
            // the UI thread.
            WinFormsDpiHelper.EnsureWinFormsSynchronizationContext(this);

            try
            {
                var computed = await System.Threading.Tasks.Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    var scService = new SCurveService();
                    return mode == WorkPackageViewMode.Outline
                        ? scService.CalculateOutlineWorkPackageProgress(snap, outlineLevel)
                        : scService.CalculateAllWorkPackageProgress(snap);
                }, token);

                // Controls and shared fields are touched only after returning to the UI thread.
                await WinFormsDpiHelper.SwitchToUiThreadAsync(this);

                // Discards the result when the control is gone, a newer load has started, the
                // token was cancelled, or the snapshot was replaced during the computation.
                if (IsDisposed || Disposing || switchGen != System.Threading.Interlocked.Read(ref _packageSwitchGenId) || token.IsCancellationRequested || snap != _currentSnapshot)
                {
                    return;
                }

                // The result is cached and shown only while the user is still on the same mode
                // and, in Outline mode, on the same level. A result for a view the user has left
                // is dropped without being cached.
                if (_workPackageViewMode == mode && (mode != WorkPackageViewMode.Outline || _selectedOutlineLevel == outlineLevel))
                {
                    _packageProgressCache[cacheKey] = computed;
                    _currentPackages = computed;
                    UpdateWorkPackagesCardUI(_currentPackages);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelled cleanly on package switching
            }
            catch (Exception)
            {
                // A failed load for the view that is still showing clears the card and tells the
                // user, so the card does not keep packages from another view.
                if (!IsDisposed && !Disposing && switchGen == System.Threading.Interlocked.Read(ref _packageSwitchGenId) && snap == _currentSnapshot
                    && _workPackageViewMode == mode && (mode != WorkPackageViewMode.Outline || _selectedOutlineLevel == outlineLevel))
                {
                    UpdateWorkPackagesCardUI(null);
                    EvtarelCornerToast.ShowWarning("Work Packages Unavailable", "Could not calculate work package progress for this view.", WindowWrapper.GetProjectWindow() ?? (IWin32Window)this, 2600);
                }
            }
        }
    }
}
