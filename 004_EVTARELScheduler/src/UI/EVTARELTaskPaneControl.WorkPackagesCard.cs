/*
 * Rebuilds the work-package list in the side panel from a list of WorkPackageScope items, then
 * opens the cumulative S-curve dialog when a row or the S-curve button is clicked.
 * UpdateWorkPackagesCardUI runs on the UI thread. It clears the old rows, filters the packages and
 * sizes the container for trade or outline view. It then builds one row per package (icon or WBS
 * pill, title, status badge, copy button, metrics text and progress bar) and restacks the cards
 * below. Row clicks go to OpenSCurveForPackage, which, like BtnOpenSCurve_Click, passes the
 * licence check and then reuses the cached snapshot and S-curve, refreshing the dashboard once if
 * either is missing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.UI
{
    public partial class EVTARELTaskPaneControl : UserControl
    {
        /// <summary>
        /// May be called from any thread; the whole rebuild happens on the UI thread and replaces
        /// every row, so calling it again with the same list gives the same result.
        /// </summary>
        public void UpdateWorkPackagesCardUI(System.Collections.Generic.List<WorkPackageScope> packages)
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, so a background caller does not
                // wait for the rebuild; the lambda holds the same list reference, so the list
                // should not be changed before the queued call runs.
                this.BeginInvoke((Action)(() => UpdateWorkPackagesCardUI(packages)));
                return;
            }

            // Layout stays suspended on the container, the card and the content panel while dozens
            // of child controls are added; the finally block resumes all three, including after
            // the early return for the empty state.
            pnlPackagesContainer.SuspendLayout();
            pnlWorkPackagesCard.SuspendLayout();
            pnlContent.SuspendLayout();
            
            try
            {
                // Clean up existing row controls
                for (int i = pnlPackagesContainer.Controls.Count - 1; i >= 0; i--)
                {
                    // Walks backwards because RemoveAt shifts later indexes down. Each removed row
                    // is disposed so its window handles and the closures in its event handlers are
                    // released rather than kept by the old controls.
                    Control c = pnlPackagesContainer.Controls[i];
                    pnlPackagesContainer.Controls.RemoveAt(i);
                    c.Dispose();
                }
                
                var displayPackages = new System.Collections.Generic.List<WorkPackageScope>();
                if (packages != null)
                {
                    // Null entries are skipped along with the two system keys; the key comparison
                    // is an exact, case-sensitive string match.
                    foreach (var pkg in packages)
                    {
                        // Exclude the system OVERALL (Overall Project) and CONSTRUCTION (Construction Phase)
                        if (pkg != null && pkg.TradeKey != "OVERALL" && pkg.TradeKey != "CONSTRUCTION")
                        {
                            displayPackages.Add(pkg);
                        }
                    }
                }

                // Every size below is given in design units and converted with this control's
                // scale factor. That keeps gaps, row heights and widths in proportion on high-DPI
                // displays.
                float scale = WinFormsDpiHelper.GetScaleFactor(this);
                int gap2 = WinFormsDpiHelper.Scale(scale, 2);
                int gap4 = WinFormsDpiHelper.Scale(scale, 4);
                int gap12 = WinFormsDpiHelper.Scale(scale, 12);
                int staticHeaderHeight = WinFormsDpiHelper.Scale(scale, 34);

                // Outline layout needs both the Outline view mode and at least one available
                // outline level; with an empty or null level list the panel falls back to the
                // trade layout and hides the level bar.
                bool isOutlineMode = _workPackageViewMode == WorkPackageViewMode.Outline && (_availableOutlineLevels != null && _availableOutlineLevels.Count > 0);
                if (pnlOutlineLevelBar != null)
                {
                    pnlOutlineLevelBar.Visible = isOutlineMode;
                }
                if (lblOutlineScopeCount != null)
                {
                    // Shows for example "1 scope" or "5 scopes"; in trade layout the label is
                    // cleared.
                    lblOutlineScopeCount.Text = isOutlineMode ? string.Format("{0} {1}", displayPackages.Count, (displayPackages.Count == 1 ? "scope" : "scopes")) : string.Empty;
                }
                
                // The outline header holds the level bar as well, so the row container starts 64
                // design units down instead of 34.
                int dynamicHeaderHeight = isOutlineMode ? WinFormsDpiHelper.Scale(scale, 64) : staticHeaderHeight;
                pnlPackagesContainer.Top = dynamicHeaderHeight;
                
                if (displayPackages.Count == 0)
                {
                    // The message picks its wording from the view mode alone. An Outline view with
                    // no levels therefore still shows the outline wording, even though the level
                    // bar is hidden.
                    pnlPackagesContainer.AutoScroll = false;
                    Label lblEmpty = new Label
                    {
                        Text = _workPackageViewMode == WorkPackageViewMode.Outline ? "No in-scope outline summary tasks found at this level." : "Open or activate an MS Project file to inspect trade packages.",
                        Font = _packageEmptyFont85Regular,
                        ForeColor = Color.FromArgb(148, 163, 184),
                        BackColor = Color.Transparent,
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter
                    };
                    pnlPackagesContainer.Controls.Add(lblEmpty);
                    WinFormsDpiHelper.ApplyCrispTextRendering(pnlPackagesContainer);
                    
                    // The empty state uses a fixed 50-unit container. The card then wraps header,
                    // container and a 12-unit bottom gap, and each following card is placed 12
                    // units below the one above.
                    pnlPackagesContainer.Height = WinFormsDpiHelper.Scale(scale, 50);
                    pnlWorkPackagesCard.Height = dynamicHeaderHeight + pnlPackagesContainer.Height + gap12;
                    pnlViewsCard.Top = pnlWorkPackagesCard.Bottom + gap12;
                    pnlDrawingsCard.Top = pnlViewsCard.Bottom + gap12;
                    // The discussion card is optional; when it is absent the footer stacks
                    // directly under the drawings card.
                    if (pnlDiscussionCard != null)
                    {
                        pnlDiscussionCard.Top = pnlDrawingsCard.Bottom + gap12;
                        pnlFooter.Top = pnlDiscussionCard.Bottom + gap12;
                    }
                    else
                    {
                        pnlFooter.Top = pnlDrawingsCard.Bottom + gap12;
                    }
                    // Returning here skips row building but still runs the finally block, so the
                    // layouts resumed there are not left suspended.
                    return;
                }
                
                int packageRowHeight = WinFormsDpiHelper.Scale(scale, 52);
                int packageRowSpacing = WinFormsDpiHelper.Scale(scale, 4);
                // Each row takes 52 units plus 4 of spacing, so ten packages need 10 × 56 = 560
                // design units.
                int totalItemsHeight = displayPackages.Count * (packageRowHeight + packageRowSpacing);
                // Only the Outline view with more than eight rows scrolls; a trade list of any
                // length grows the container to full height instead.
                bool shouldScroll = _workPackageViewMode == WorkPackageViewMode.Outline && displayPackages.Count > 8;
                pnlPackagesContainer.AutoScroll = shouldScroll;
                
                if (shouldScroll)
                {
                    // Setting the horizontal maximum to zero and hiding that bar keeps AutoScroll
                    // from adding a horizontal scrollbar when rows are one pixel too wide.
                    pnlPackagesContainer.HorizontalScroll.Maximum = 0;
                    pnlPackagesContainer.HorizontalScroll.Visible = false;
                }
                
                int maxScrollableHeight = WinFormsDpiHelper.Scale(scale, 448);
                int minEmptyHeight = WinFormsDpiHelper.Scale(scale, 60);
                // When scrolling, the height is capped at 448 units, which equals eight rows of
                // 56. Otherwise the height fits all rows but never drops below 60; for example,
                // one row of 56 becomes 60.
                pnlPackagesContainer.Height = shouldScroll ? Math.Min(maxScrollableHeight, totalItemsHeight) : Math.Max(minEmptyHeight, totalItemsHeight);

                // Room reserved for the vertical scrollbar plus a small gap, used only when the
                // container scrolls.
                int vertScrollWidth = shouldScroll ? SystemInformation.VerticalScrollBarWidth + gap2 : 0;
                int minDesignWidth = WinFormsDpiHelper.Scale(scale, 370);
                // A client width of 10 or less means the panel has not been laid out yet, so the
                // code falls back to the outer width and then to a 370-unit design width.
                int baseWidth = pnlPackagesContainer.ClientSize.Width > 10
                    ? pnlPackagesContainer.ClientSize.Width
                    : (pnlPackagesContainer.Width > 10 ? pnlPackagesContainer.Width : minDesignWidth);

                // With scrolling on, the scrollbar width is subtracted only if the client area is
                // not already narrower than the panel, meaning the scrollbar is not showing yet.
                // Rows are sized for the bar before it appears, and a width below 200 units is
                // never used.
                int rowWidth = Math.Max(WinFormsDpiHelper.Scale(scale, 200), !shouldScroll || pnlPackagesContainer.ClientSize.Width < pnlPackagesContainer.Width - 2 ? baseWidth : baseWidth - vertScrollWidth);

                for (int i = 0; i < displayPackages.Count; i++)
                {
                    var pkg = displayPackages[i];
                    
                    Panel packageRow = new Panel
                    {
                        Location = new Point(0, i * (packageRowHeight + packageRowSpacing)),
                        Size = new Size(rowWidth, packageRowHeight),
                        BackColor = Color.Transparent,
                        Tag = pkg
                    };
                    // Double buffering reduces flicker, since the row repaints its owner-drawn
                    // children when hover changes its background.
                    EnableDoubleBuffering(packageRow);

                    int iconXRight;
                    Control iconOrWbsControl;

                    // Trade packages get an emoji icon, while outline scopes get a WBS pill. Both
                    // paths set iconXRight, the x-position where the title starts.
                    if (!pkg.IsOutlineScope)
                    {
                        Label lblIcon = new Label
                        {
                            Size = new Size(WinFormsDpiHelper.Scale(scale, 22), WinFormsDpiHelper.Scale(scale, 18)),
                            Location = new Point(gap2, gap2),
                            BackColor = Color.Transparent,
                            UseMnemonic = false
                        };
                        // The glyph and the scope flag are copied into locals so the paint handler
                        // uses the values from build time; a null emoji draws nothing.
                        string iconChar = pkg.IconEmoji ?? string.Empty;
                        bool isInScope = pkg.IsInScope;
                        // The glyph is drawn by hand with the emoji font rather than set as label
                        // text. In-scope icons use the dark colour and out-of-scope icons the same
                        // grey as the N/A text.
                        lblIcon.Paint += (s, e) =>
                        {
                            WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                            using (SolidBrush brush = new SolidBrush(isInScope ? Color.FromArgb(30, 41, 59) : Color.FromArgb(148, 163, 184)))
                            {
                                e.Graphics.DrawString(iconChar, _emojiIconFont, brush, 0, 0);
                            }
                        };
                        packageRow.Controls.Add(lblIcon);
                        iconOrWbsControl = lblIcon;
                        iconXRight = WinFormsDpiHelper.Scale(scale, 25);
                    }
                    else
                    {
                        // A blank WBS code falls back to the outline level, so level 3 shows "L3";
                        // otherwise the trimmed code is used.
                        string wbsText = string.IsNullOrWhiteSpace(pkg.WbsCode) ? string.Format("L{0}", pkg.OutlineLevel) : pkg.WbsCode.Trim();
                        int measuredWbsWidth = TextRenderer.MeasureText(wbsText, _wbsTagFont725Bold).Width + WinFormsDpiHelper.Scale(scale, 10);
                        // The pill is the measured text width plus 10 units, clamped to between 28
                        // and 64. A code that measures 80 gets a 64-unit pill, and the label's
                        // AutoEllipsis shortens the text.
                        int wbsPillWidth = Math.Max(WinFormsDpiHelper.Scale(scale, 28), Math.Min(WinFormsDpiHelper.Scale(scale, 64), measuredWbsWidth));
                        int wbsPillHeight = WinFormsDpiHelper.Scale(scale, 18);

                        Panel wbsPill = new Panel
                        {
                            Name = "wbsPill",
                            Size = new Size(wbsPillWidth, wbsPillHeight),
                            Location = new Point(gap2, gap2),
                            BackColor = EvtarelDesignTokens.GreyElevated
                        };
                        wbsPill.Paint += (s, e) =>
                        {
                            // The scale is read again at paint time, so the corner radius and pen
                            // width follow the pill's current DPI rather than the value captured
                            // when it was built.
                            float currentPillScale = WinFormsDpiHelper.GetScaleFactor(wbsPill);
                            WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                            // The whole pill is first filled with the row's colour, white while
                            // the row is transparent, so the corners outside the rounded path
                            // match the row, including its hover shade.
                            using (SolidBrush parentBrush = new SolidBrush(packageRow.BackColor == Color.Transparent ? Color.White : packageRow.BackColor))
                            {
                                e.Graphics.FillRectangle(parentBrush, wbsPill.ClientRectangle);
                            }
                            // One pixel is taken off width and height so the 1-unit border drawn
                            // on the path stays inside the client area and is not clipped on the
                            // right and bottom.
                            Rectangle pillRect = new Rectangle(0, 0, wbsPill.Width - 1, wbsPill.Height - 1);
                            using (GraphicsPath pillPath = GetRoundedPath(pillRect, WinFormsDpiHelper.Scale(currentPillScale, 4)))
                            {
                                using (SolidBrush pillBrush = new SolidBrush(EvtarelDesignTokens.GreyElevated))
                                {
                                    e.Graphics.FillPath(pillBrush, pillPath);
                                }
                                using (Pen pillPen = new Pen(EvtarelDesignTokens.GreyBorderStrong, WinFormsDpiHelper.ScaleF(currentPillScale, 1.0f)))
                                {
                                    e.Graphics.DrawPath(pillPen, pillPath);
                                }
                            }
                        };

                        Label lblWbs = new Label
                        {
                            Text = wbsText,
                            Font = _wbsTagFont725Bold,
                            ForeColor = Color.FromArgb(51, 65, 85),
                            BackColor = Color.Transparent,
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleCenter,
                            AutoEllipsis = true,
                            UseMnemonic = false
                        };
                        wbsPill.Controls.Add(lblWbs);
                        packageRow.Controls.Add(wbsPill);
                        iconOrWbsControl = wbsPill;
                        // The title starts 6 units right of the pill, whose width varies with the
                        // code.
                        iconXRight = wbsPill.Right + WinFormsDpiHelper.Scale(scale, 6);
                    }

                    Label lblTitleText = new Label
                    {
                        Name = "lblTitle",
                        Text = pkg.IsInScope ? pkg.CleanName : pkg.CleanName + " (N/A)",
                        Font = _badgeFont85Bold,
                        ForeColor = pkg.IsInScope ? Color.FromArgb(15, 23, 42) : Color.FromArgb(148, 163, 184),
                        BackColor = Color.Transparent,
                        Location = new Point(iconXRight, gap2),
                        AutoSize = true,
                        UseMnemonic = false
                    };
                    packageRow.Controls.Add(lblTitleText);

                    // These defaults are the grey N/A badge; only in-scope packages replace them
                    // below.
                    string statusText = "N/A";
                    Color statusFg = Color.FromArgb(148, 163, 184);
                    Color statusBg = Color.FromArgb(241, 245, 249);
                    Color statusBorder = Color.FromArgb(226, 232, 240);

                    if (pkg.IsInScope)
                    {
                        // Variance comes from the same helper that builds the clipboard row, so
                        // the badge and the copied values agree.
                        double variance = ProgressRowClipboardHelper.CalculateRoundedVariance(pkg.PlannedPercent, pkg.ActualPercent);
                        // A band of ±0.05 around zero displays as "0.0%", which avoids showing
                        // "-0.0%". For example, 3.24 becomes "+3.2%", -2.06 becomes "-2.1%" (F1
                        // keeps the minus sign) and -0.04 becomes "0.0%".
                        string percentDisplay = variance > 0.05 ? string.Format("+{0:F1}%", variance) : (variance < -0.05 ? string.Format("{0:F1}%", variance) : "0.0%");

                        // A variance inside the band counts as on track and shows 0d with a tick,
                        // even when AheadDelayDays holds a non-zero value.
                        if (Math.Abs(variance) < 0.05)
                        {
                            statusText = "0.0%  0d ✓";
                            statusFg = Color.FromArgb(21, 128, 61);
                            statusBg = Color.FromArgb(240, 253, 244);
                            statusBorder = Color.FromArgb(187, 247, 208);
                        }
                        else if (pkg.AheadDelayDays.HasValue)
                        {
                            // Math.Round uses banker's rounding here, so 2.5 days becomes 2 and
                            // 3.5 becomes 4. A positive value is shown as ahead and a negative one
                            // as behind.
                            int daysDiffRounded = (int)Math.Round(pkg.AheadDelayDays.Value, 0);
                            if (daysDiffRounded > 0)
                            {
                                // Variance 4.0 with 2.6 days ahead gives "+4.0%  +3d ▲".
                                statusText = string.Format("{0}  +{1}d ▲", percentDisplay, daysDiffRounded);
                                statusFg = Color.FromArgb(6, 95, 70);
                                statusBg = Color.FromArgb(236, 253, 245);
                                statusBorder = Color.FromArgb(167, 243, 208);
                            }
                            else if (daysDiffRounded < 0)
                            {
                                // The negative day count keeps its own minus sign: -3.2 days
                                // gives, for example, "-1.5%  -3d ▼".
                                statusText = string.Format("{0}  {1}d ▼", percentDisplay, daysDiffRounded);
                                statusFg = Color.FromArgb(153, 27, 27);
                                statusBg = Color.FromArgb(254, 242, 242);
                                statusBorder = Color.FromArgb(254, 202, 202);
                            }
                            else
                            {
                                // Days that round to zero fall back to the sign of the variance to
                                // choose the arrow and colours.
                                if (variance < -0.05)
                                {
                                    statusText = percentDisplay + "  0d ▼";
                                    statusFg = Color.FromArgb(153, 27, 27);
                                    statusBg = Color.FromArgb(254, 242, 242);
                                    statusBorder = Color.FromArgb(254, 202, 202);
                                }
                                else if (variance > 0.05)
                                {
                                    statusText = percentDisplay + "  0d ▲";
                                    statusFg = Color.FromArgb(6, 95, 70);
                                    statusBg = Color.FromArgb(236, 253, 245);
                                    statusBorder = Color.FromArgb(167, 243, 208);
                                }
                                else
                                {
                                    statusText = percentDisplay + "  0d ✓";
                                    statusFg = Color.FromArgb(21, 128, 61);
                                    statusBg = Color.FromArgb(240, 253, 244);
                                    statusBorder = Color.FromArgb(187, 247, 208);
                                }
                            }
                        }
                        else if (variance > 0.05)
                        {
                            statusText = percentDisplay + " ▲";
                            statusFg = Color.FromArgb(6, 95, 70);
                            statusBg = Color.FromArgb(236, 253, 245);
                            statusBorder = Color.FromArgb(167, 243, 208);
                        }
                        else if (variance < -0.05)
                        {
                            statusText = percentDisplay + " ▼";
                            statusFg = Color.FromArgb(153, 27, 27);
                            statusBg = Color.FromArgb(254, 242, 242);
                            statusBorder = Color.FromArgb(254, 202, 202);
                        }
                        else
                        {
                            statusText = percentDisplay + " ✓";
                            statusFg = Color.FromArgb(21, 128, 61);
                            statusBg = Color.FromArgb(240, 253, 244);
                            statusBorder = Color.FromArgb(187, 247, 208);
                        }
                    }

                    Font badgeFont = _packageBadgeFont75Bold;
                    // The badge is at least 58 units wide and otherwise as wide as its text plus
                    // 12 units of padding.
                    int badgeWidth = Math.Max(WinFormsDpiHelper.Scale(scale, 58), TextRenderer.MeasureText(statusText, badgeFont).Width + gap12);
                    int badgeHeight = WinFormsDpiHelper.Scale(scale, 18);
                    // The copy button exists only for in-scope rows; a width of 0 makes the badge
                    // sit against the row's right edge instead.
                    int copyButtonWidth = pkg.IsInScope ? WinFormsDpiHelper.Scale(scale, 22) : 0;
                    CopyIconButton btnCopy = null;

                    if (pkg.IsInScope)
                    {
                        // The package is captured in a per-iteration local so each button's click
                        // copies its own row.
                        WorkPackageScope capturedCopyPkg = pkg;
                        btnCopy = new CopyIconButton
                        {
                            Name = "btnCopy",
                            Size = new Size(copyButtonWidth, badgeHeight),
                            Location = new Point(rowWidth - copyButtonWidth - gap2, gap2),
                            AccessibleName = "Copy " + pkg.CleanName + " progress row"
                        };
                        // The preview text in the tooltip is computed once here; it shows the
                        // values from this rebuild until the list is rebuilt again.
                        ProgressRowClipboardPayload tooltipClipboardPayload = ProgressRowClipboardHelper.BuildPayload(pkg.PlannedPercent, pkg.ActualPercent, pkg.AheadDelayDays);
                        _dashboardToolTip?.SetToolTip(btnCopy, "Copy " + pkg.CleanName + " (Planned, Actual, Variance, Num. Days)\n" + tooltipClipboardPayload.PreviewText + "\nPaste directly into Excel, Word, or PowerPoint tables");
                        btnCopy.Click += (s, e) => CopyProgressRowToClipboard(capturedCopyPkg.CleanName, capturedCopyPkg.PlannedPercent, capturedCopyPkg.ActualPercent, capturedCopyPkg.AheadDelayDays, btnCopy);
                        packageRow.Controls.Add(btnCopy);
                    }

                    // The badge's right edge sits 4 units left of the copy button, or 2 units in
                    // from the row edge when there is no button.
                    int badgeRightBoundary = btnCopy != null ? btnCopy.Left - gap4 : rowWidth - gap2;
                    int badgeX = badgeRightBoundary - badgeWidth;

                    Panel pnlBadge = new Panel
                    {
                        Name = "badge",
                        Size = new Size(badgeWidth, badgeHeight),
                        Location = new Point(badgeX, gap2),
                        BackColor = statusBg
                    };

                    // The title may grow up to 6 units short of the badge, never below 50 units,
                    // and only one badge-height tall. With AutoEllipsis, long names end in "…"
                    // instead of running under the badge.
                    lblTitleText.MaximumSize = new Size(Math.Max(WinFormsDpiHelper.Scale(scale, 50), pnlBadge.Left - lblTitleText.Left - WinFormsDpiHelper.Scale(scale, 6)), badgeHeight);
                    lblTitleText.AutoEllipsis = true;
                    // The border colour is captured for the paint handler; the fill comes from
                    // pnlBadge.BackColor, which already holds statusBg.
                    Color finalBorder = statusBorder;
                    pnlBadge.Paint += (s, e) =>
                    {
                        float currentBadgeScale = WinFormsDpiHelper.GetScaleFactor(pnlBadge);
                        WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);
                        // As with the pill, the corners are filled with the row's current colour
                        // first, so they follow the hover shade.
                        using (SolidBrush parentBrush = new SolidBrush(packageRow.BackColor == Color.Transparent ? Color.White : packageRow.BackColor))
                        {
                            e.Graphics.FillRectangle(parentBrush, pnlBadge.ClientRectangle);
                        }
                        // The rectangle is inset by one pixel so the border path is not clipped at
                        // the right and bottom edges.
                        Rectangle badgeRect = new Rectangle(0, 0, pnlBadge.Width - 1, pnlBadge.Height - 1);
                        using (GraphicsPath badgePath = GetRoundedPath(badgeRect, WinFormsDpiHelper.Scale(currentBadgeScale, 4)))
                        {
                            using (SolidBrush bBrush = new SolidBrush(pnlBadge.BackColor))
                            {
                                e.Graphics.FillPath(bBrush, badgePath);
                            }
                            using (Pen bPen = new Pen(finalBorder, WinFormsDpiHelper.ScaleF(currentBadgeScale, 1.0f)))
                            {
                                e.Graphics.DrawPath(bPen, badgePath);
                            }
                        }
                    };

                    Label lblBadgeText = new Label
                    {
                        Text = statusText,
                        Font = badgeFont,
                        ForeColor = statusFg,
                        BackColor = Color.Transparent,
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter
                    };
                    pnlBadge.Controls.Add(lblBadgeText);
                    packageRow.Controls.Add(pnlBadge);

                    Label lblMetrics = new Label
                    {
                        Name = "lblMetrics",
                        Text = pkg.IsInScope ? string.Format("Planned: {0:F1}%   Actual: {1:F1}%", pkg.PlannedPercent, pkg.ActualPercent) : "Planned: N/A   Actual: N/A",
                        Font = _packageMetricsFont80Regular,
                        ForeColor = pkg.IsInScope ? Color.FromArgb(71, 85, 105) : Color.FromArgb(148, 163, 184),
                        BackColor = Color.Transparent,
                        Location = new Point(gap2, WinFormsDpiHelper.Scale(scale, 22)),
                        Size = new Size(rowWidth - WinFormsDpiHelper.Scale(scale, 65), WinFormsDpiHelper.Scale(scale, 15)),
                        AutoSize = false,
                        UseMnemonic = false
                    };
                    packageRow.Controls.Add(lblMetrics);

                    // The 6-unit track sits at y = 40, beneath the metrics text. It spans the row
                    // width less 4 units.
                    int trackHeight = WinFormsDpiHelper.Scale(scale, 6);
                    Panel pnlMicroBar = new Panel
                    {
                        Name = "microBar",
                        Location = new Point(gap2, WinFormsDpiHelper.Scale(scale, 40)),
                        Size = new Size(rowWidth - gap4, trackHeight),
                        BackColor = Color.Transparent
                    };
                    WorkPackageScope capturedPkg = pkg;
                    pnlMicroBar.Paint += (s, e) =>
                    {
                        float currentMicroBarScale = WinFormsDpiHelper.GetScaleFactor(pnlMicroBar);
                        WinFormsDpiHelper.ConfigureHighQualityGraphics(e.Graphics);

                        int w = pnlMicroBar.Width;
                        int h = pnlMicroBar.Height;
                        // Half the height gives fully rounded ends: a 6-pixel track gets radius 3.
                        // The floor of 2 keeps a very short bar rounded.
                        int radius = Math.Max(2, h / 2);
                        int minPartialFillWidth = WinFormsDpiHelper.Scale(currentMicroBarScale, 2);

                        // Bars of 4 units or less are not painted at all, because a rounded path
                        // that narrow would collapse.
                        if (w <= WinFormsDpiHelper.Scale(currentMicroBarScale, 4)) return;

                        // The grey track is painted for every row. Out-of-scope rows stop after
                        // the track, so they show an empty bar.
                        using (GraphicsPath bgPath = GetRoundedPath(new Rectangle(0, 0, w, h), radius))
                        using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(226, 232, 240)))
                            e.Graphics.FillPath(bgBrush, bgPath);

                        if (!capturedPkg.IsInScope) return;

                        // Percentages are clamped to 0–100 before scaling. In a 300-pixel bar,
                        // planned 40% fills 120 pixels in the light colour.
                        float pFillW = (float)(Math.Max(0, Math.Min(100, capturedPkg.PlannedPercent)) / 100.0) * w;
                        // Fills of 2 units or less are skipped, because a rounded path narrower
                        // than its radius would draw a misshapen blob.
                        if (pFillW > minPartialFillWidth)
                        {
                            using (GraphicsPath pPath = GetRoundedPath(new Rectangle(0, 0, (int)pFillW, h), radius))
                            using (SolidBrush pBrush = new SolidBrush(Color.FromArgb(199, 210, 254)))
                                e.Graphics.FillPath(pBrush, pPath);
                        }

                        // The actual fill is drawn over the planned fill from the same left edge.
                        // With actual 25% in a 300-pixel bar, the first 75 pixels show actual
                        // progress and 75–120 still show the planned fill behind it.
                        float aFillW = (float)(Math.Max(0, Math.Min(100, capturedPkg.ActualPercent)) / 100.0) * w;
                        if (aFillW > minPartialFillWidth)
                        {
                            // The same 0.05 tolerance picks the gradient pair: actual 49.96
                            // against planned 50 still counts as on plan, while 49.9 switches to
                            // the behind colours.
                            Color colStart = capturedPkg.ActualPercent >= (capturedPkg.PlannedPercent - 0.05) ? Color.FromArgb(16, 185, 129) : Color.FromArgb(249, 115, 22);
                            Color colEnd = capturedPkg.ActualPercent >= (capturedPkg.PlannedPercent - 0.05) ? Color.FromArgb(5, 150, 105) : Color.FromArgb(226, 104, 56);

                            using (GraphicsPath aPath = GetRoundedPath(new Rectangle(0, 0, (int)aFillW, h), radius))
                            using (LinearGradientBrush aBrush = new LinearGradientBrush(
                                new Rectangle(0, 0, (int)aFillW, h), colStart, colEnd, LinearGradientMode.Horizontal))
                            {
                                e.Graphics.FillPath(aBrush, aPath);
                            }
                        }
                    };
                    packageRow.Controls.Add(pnlMicroBar);

                    // Only in-scope rows react to the mouse. Out-of-scope rows keep the default
                    // cursor and cannot open an S-curve.
                    if (pkg.IsInScope)
                    {
                        Action<Control> setCursorRecursive = null;
                        // Child controls take mouse events over their own area instead of the row,
                        // so each one gets the hand cursor, hover and click handlers. This lambda
                        // handles one control; the pill's inner label is added by the loop below.
                        setCursorRecursive = (c) =>
                        {
                            c.Cursor = Cursors.Hand;
                            c.MouseEnter += (s, e) =>
                            {
                                packageRow.BackColor = Color.FromArgb(248, 250, 252);
                            };
                            c.MouseLeave += (s, e) =>
                            {
                                // A child's MouseLeave also fires when the pointer moves onto the
                                // row or a sibling. The highlight is cleared only once the cursor
                                // is outside the row's bounds, which stops it flickering off
                                // between children.
                                if (!packageRow.ClientRectangle.Contains(packageRow.PointToClient(Cursor.Position)))
                                {
                                    packageRow.BackColor = Color.Transparent;
                                }
                            };
                            c.Click += (s, e) =>
                            {
                                // Every wired control opens the chart for the same captured
                                // package. The copy button is left out, so clicking it only
                                // copies.
                                OpenSCurveForPackage(capturedPkg);
                            };
                        };
                        setCursorRecursive(packageRow);
                        setCursorRecursive(iconOrWbsControl);
                        if (iconOrWbsControl.HasChildren)
                        {
                            foreach (Control child in iconOrWbsControl.Controls) setCursorRecursive(child);
                        }
                        setCursorRecursive(lblTitleText);
                        setCursorRecursive(lblMetrics);
                        setCursorRecursive(pnlMicroBar);
                        setCursorRecursive(pnlBadge);
                        setCursorRecursive(lblBadgeText);

                        // Tooltip
                        string deviationDesc = string.Empty;
                        // Tooltip days are shown as absolute values. A missing calendar figure
                        // falls back to the work-based delay.
                        double signedVariance = ProgressRowClipboardHelper.CalculateRoundedVariance(pkg.PlannedPercent, pkg.ActualPercent);
                        int aheadDelayDays = pkg.AheadDelayDays.HasValue ? (int)Math.Abs(Math.Round(pkg.AheadDelayDays.Value, 0)) : 0;
                        int calendarDelayDays = pkg.CalendarAheadDelayDays.HasValue
                            ? (int)Math.Abs(Math.Round(pkg.CalendarAheadDelayDays.Value, 0))
                            : aheadDelayDays;
                        // Deviation lines appear only when the package is behind (variance below
                        // -0.05) and either past its planned finish or its calendar delay exceeds
                        // the work delay. For example, -3.4 work days rounds to 3 and -7.6
                        // calendar days to 8; since 8 > 3, the lines are shown.
                        bool showPackageDeviation = signedVariance < -0.05 && (pkg.IsPastPlannedFinish
                            || (pkg.CalendarAheadDelayDays.HasValue && calendarDelayDays > aheadDelayDays));

                        if (showPackageDeviation)
                        {
                            string actualDeadlineStr = aheadDelayDays == 1 ? "day" : "days";
                            string deadlineStr = calendarDelayDays == 1 ? "day" : "days";
                            // The planned finish date is appended with a leading space in
                            // day/month/year form, or omitted when there is no date.
                            string plannedFinishStr = pkg.PlannedFinishDate.HasValue ? string.Format(" {0:dd/MM/yyyy}", pkg.PlannedFinishDate.Value) : string.Empty;
                            // A work delay that rounds to 0 is shown as "< 1 day" instead of "-0
                            // days".
                            string actualLine = aheadDelayDays > 0
                                ? $"Actual Delay: -{aheadDelayDays} {actualDeadlineStr} (remaining planned work)"
                                : "Actual Delay: < 1 day (remaining planned work)";
                            deviationDesc = $"{actualLine}\nCalendar Delay: -{calendarDelayDays} {deadlineStr} (past completion date{plannedFinishStr})\n";
                        }

                        // Outline scopes also list their level and the raw WbsCode, which may be
                        // blank here even though the pill showed an "L" fallback.
                        string tooltipText = deviationDesc + (pkg.IsOutlineScope
                            ? string.Format("Click to inspect {0} S-Curve & cumulative progress.\nOutline Level {1} • WBS {2}", pkg.CleanName, pkg.OutlineLevel, pkg.WbsCode)
                            : "Click to inspect " + pkg.CleanName + " S-Curve & cumulative progress.");

                        // The raw task name is added only when it differs from the clean name,
                        // ignoring case and surrounding spaces.
                        if (!string.IsNullOrWhiteSpace(pkg.RawTaskName) && !string.Equals(pkg.RawTaskName.Trim(), pkg.CleanName.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            tooltipText += "\nTask: " + pkg.RawTaskName;
                        }

                        // A ToolTip is attached per control, so the same text is set on each part
                        // the pointer can rest over.
                        _dashboardToolTip?.SetToolTip(packageRow, tooltipText);
                        _dashboardToolTip?.SetToolTip(iconOrWbsControl, tooltipText);
                        _dashboardToolTip?.SetToolTip(lblTitleText, tooltipText);
                        _dashboardToolTip?.SetToolTip(lblMetrics, tooltipText);
                        _dashboardToolTip?.SetToolTip(pnlBadge, tooltipText);
                        _dashboardToolTip?.SetToolTip(lblBadgeText, tooltipText);
                    }
                    else
                    {
                        // Out-of-scope rows get an explanation tooltip in place of the click hint.
                        string toolTipText = "'" + pkg.CleanName + "' is not in scope for this project.";
                        _dashboardToolTip?.SetToolTip(packageRow, toolTipText);
                        _dashboardToolTip?.SetToolTip(iconOrWbsControl, toolTipText);
                        _dashboardToolTip?.SetToolTip(lblTitleText, toolTipText);
                        _dashboardToolTip?.SetToolTip(lblMetrics, toolTipText);
                        _dashboardToolTip?.SetToolTip(pnlBadge, toolTipText);
                        _dashboardToolTip?.SetToolTip(lblBadgeText, toolTipText);
                    }

                    // The row is added only after all its children are built, while layout is
                    // still suspended.
                    pnlPackagesContainer.Controls.Add(packageRow);
                }

                // The cards are restacked from the new container height, in the same order as the
                // empty-state branch: work packages, views, drawings, optional discussion, then
                // footer.
                pnlWorkPackagesCard.Height = dynamicHeaderHeight + pnlPackagesContainer.Height + gap12;
                pnlViewsCard.Top = pnlWorkPackagesCard.Bottom + gap12;
                pnlDrawingsCard.Top = pnlViewsCard.Bottom + gap12;
                if (pnlDiscussionCard != null)
                {
                    pnlDiscussionCard.Top = pnlDrawingsCard.Bottom + gap12;
                    pnlFooter.Top = pnlDiscussionCard.Bottom + gap12;
                }
                else
                {
                    pnlFooter.Top = pnlDrawingsCard.Bottom + gap12;
                }
                // Text rendering is applied only after every row has been added to the container.
                WinFormsDpiHelper.ApplyCrispTextRendering(pnlPackagesContainer);
                if (pnlOutlineLevelBar != null && pnlOutlineLevelBar.Visible)
                {
                    WinFormsDpiHelper.ApplyCrispTextRendering(pnlOutlineLevelBar);
                }
            }
            finally
            {
                // Runs on every path, including the empty-state return and any exception, so the
                // three panels always leave suspended layout.
                pnlPackagesContainer.ResumeLayout(true);
                pnlWorkPackagesCard.ResumeLayout(true);
                pnlContent.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Opens the S-curve dialog for a single package. Out-of-scope or null packages and a
        /// refused licence check end the call without showing anything.
        /// </summary>
        private void OpenSCurveForPackage(WorkPackageScope pkg)
        {
            if (pkg == null || !pkg.IsInScope) return;
            if (!LicenseService.Instance.EnsureProFeatureAllowed("Automated Cumulative S-Curve Generator", this, false)) return;

            try
            {
                // The dialog is owned by the project window, so it stays in front of it while
                // open.
                IWin32Window owner = WindowWrapper.GetProjectWindow();
                if (_currentSnapshot != null && _currentSCurve != null)
                {
                    // The chart is built from the cached snapshot and S-curve with this package's
                    // SummaryTaskId plus the current view mode and outline level. The form is
                    // disposed once the modal dialog closes.
                    using (SCurveForm scurveForm = new SCurveForm(_currentSnapshot, _currentSCurve, pkg.SummaryTaskId, _workPackageViewMode, _selectedOutlineLevel))
                    {
                        WinFormsDpiHelper.ShowDialogOwned(scurveForm, owner);
                    }
                }
                else
                {
                    // If either cached object is missing, the dashboard is refreshed once and the
                    // check repeated. If they are still missing, the method returns without any
                    // message.
                    RefreshDashboard(null, false);
                    if (_currentSnapshot != null && _currentSCurve != null)
                    {
                        using (SCurveForm scurveForm = new SCurveForm(_currentSnapshot, _currentSCurve, pkg.SummaryTaskId, _workPackageViewMode, _selectedOutlineLevel))
                        {
                            WinFormsDpiHelper.ShowDialogOwned(scurveForm, owner);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the refresh or the form is reported in an error dialog with
                // its message, so it does not escape the click handler.
                EvtarelLuxuryDialog.Show("Could not open S-Curve Chart for work package:\n\n" + ex.Message, "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnOpenHealthAudit_Click(object sender, System.EventArgs e)
        {
            // Forwards to the ribbon's health-audit export handler; it does nothing while the
            // add-in or its ribbon is not available.
            if (Globals.ThisAddIn != null && Globals.ThisAddIn.Ribbon != null)
            {
                Globals.ThisAddIn.Ribbon.ClickHealthAuditExportReportButton();
            }
        }

        /// <summary>
        /// Same licence check, cache reuse, single refresh retry and error dialog as
        /// OpenSCurveForPackage, but it passes 0 in place of a package's SummaryTaskId.
        /// </summary>
        private void BtnOpenSCurve_Click(object sender, System.EventArgs e)
        {
            if (!LicenseService.Instance.EnsureProFeatureAllowed("Automated Cumulative S-Curve Generator", this, false)) return;

            try
            {
                IWin32Window owner = WindowWrapper.GetProjectWindow();
                if (_currentSnapshot != null && _currentSCurve != null)
                {
                    using (SCurveForm scurveForm = new SCurveForm(_currentSnapshot, _currentSCurve, 0, _workPackageViewMode, _selectedOutlineLevel))
                    {
                        WinFormsDpiHelper.ShowDialogOwned(scurveForm, owner);
                    }
                }
                else
                {
                    RefreshDashboard(null, false);
                    if (_currentSnapshot != null && _currentSCurve != null)
                    {
                        using (SCurveForm scurveForm = new SCurveForm(_currentSnapshot, _currentSCurve, 0, _workPackageViewMode, _selectedOutlineLevel))
                        {
                            WinFormsDpiHelper.ShowDialogOwned(scurveForm, owner);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show("Could not open S-Curve Chart:\n\n" + ex.Message, "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
