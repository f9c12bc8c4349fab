/*
 * Runs a settings dialog that edits a private copy of the application settings and hands it back
 * to the service only when the user saves. The constructor clones the service's current settings.
 * InitializeComponent builds a footer, a left navigation strip and seven category panels.
 * LoadSettingsToUI pushes the copy into the controls, and SaveUIToSettings pulls control values
 * back out before a save or export. Navigation buttons and category panels are parallel arrays,
 * switched by SelectCategory through a shared active index. The About category also listens to
 * update and licence service events, rebuilds its buttons from the licence state, and unsubscribes
 * when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.UI
{
    /// <summary>
    /// Reports its outcome through DialogResult: OK after Save &amp; Apply and Cancel from the
    /// Cancel button. The other paths that close the form, such as sign-out or a successful
    /// activation, leave DialogResult unset.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Where settings come from and where they go; never null after construction because the
        /// constructor falls back to SettingsService.Instance.
        /// </summary>
        private readonly SettingsService settingsService;
        /// <summary>
        /// The object the controls edit. It comes from Clone in the constructor and after an
        /// import, and is replaced by a fresh AppSettings on factory reset. Edits reach the service
        /// only through BtnSave_Click.
        /// </summary>
        private AppSettings workingSettings;

        // Left Nav components
        private Panel navPanel;
        /// <summary>
        /// Host for all category panels; each fills it and only the active one is visible.
        /// </summary>
        private Panel contentPanel;
        /// <summary>
        /// Parallel to categoryPanels: button i selects panel i, so both arrays must keep the same
        /// length and order (seven entries, About last).
        /// </summary>
        private Button[] navButtons;
        private Panel[] categoryPanels;
        /// <summary>
        /// Read by every nav button's Paint handler to decide whether to draw the blue indicator
        /// bar; SelectCategory updates it before invalidating the buttons.
        /// </summary>
        private int activeCategoryIndex = 0;

        // Controls for General
        private ComboBox cboWeekAnchor;
        /// <summary>
        /// The only two start-week choices; they share one GroupBox, which makes them mutually
        /// exclusive.
        /// </summary>
        private RadioButton rdoW1, rdoW0;
        private ComboBox cboDateFormat;
        private CheckBox chkWarnMissingStatusDate;
        private CheckBox chkEnableSubtleSoundscape;
        /// <summary>
        /// True only while LoadSettingsToUI is copying values into controls, so handlers can tell
        /// programmatic changes from user clicks; the soundscape checkbox uses it to stay silent on
        /// load.
        /// </summary>
        private bool _isLoadingSettingsUi;

        // Controls for S-Curve
        private RadioButton rdoWeightDuration, rdoWeightCost, rdoWeightWork;
        private CheckBox chkShowDataLabels, chkShowTargetLine;

        // Controls for Excel Export
        private TextBox txtCompanyHeader, txtReportSubtitle, txtCustomExportFolder;
        /// <summary>
        /// Export destination choice; the custom-folder text box and browse button are enabled only
        /// while rdoExportCustomFolder is checked.
        /// </summary>
        private RadioButton rdoExportProjectFolder, rdoExportCustomFolder;
        private PillButton btnBrowseExportFolder;
        /// <summary>
        /// Three-way post-export behaviour, mapped to AutoOpenPreference in load and save; if none
        /// is checked, SaveUIToSettings writes AskEachTime.
        /// </summary>
        private RadioButton rdoAutoOpenAsk, rdoAutoOpenAlways, rdoAutoOpenNever;
        private CheckBox chkIncludeIncrement, chkIncludeOverdue, chkIncludeNextMonthly;
        private CheckBox chkAutoHideSCurve;

        // Controls for Health Audit
        private CheckBox chkEnableHighDuration, chkEnableHighFloat, chkEnableMaxLag;
        /// <summary>
        /// Thresholds in working days, with ranges 1–365, 1–365 and 1–100 set where they are
        /// created; LoadSettingsToUI clamps stored values into these ranges.
        /// </summary>
        private NumericUpDown numHighDurationDays, numHighFloatDays, numMaxLagDays;
        /// <summary>
        /// Each flow panel holds a threshold's prefix label, number box and unit label, so
        /// disabling the panel greys out the whole row when its check is off.
        /// </summary>
        private FlowLayoutPanel flowDur, flowFloat, flowLag;
        private CheckBox chkIgnoreSummaryLogic, chkIgnoreMilestonesPredecessor;

        // Controls for Custom Fields
        private CheckBox chkAutoCheckFormulas;
        private PillButton btnRunSetupFormulasNow;

        // Controls for Automation & Views
        private CheckBox chkEnableBeforeSave, chkCheckMissingStatusDateOnSave, chkCheckFormulasOnSave, chkCheckCriticalHealthOnSave;
        private CheckBox chkAutoRefreshTaskPaneOnCalculate, chkAutoShowTaskPaneOnStartup;
        private PillButton btnApplyProgressViewNow, btnApplyQualityViewNow;

        // Color palette
        private readonly Color navBgColor = Color.FromArgb(248, 250, 252);
        private readonly Color navBorderColor = Color.FromArgb(226, 232, 240);
        private readonly Color navActiveBgColor = Color.FromArgb(238, 242, 255);
        private readonly Color navActiveTextColor = Color.FromArgb(30, 58, 138);
        private readonly Color navNormalTextColor = Color.FromArgb(71, 85, 105);

        /// <summary>
        /// The parameterless form uses the shared service instance.
        /// </summary>
        public SettingsForm() : this(SettingsService.Instance)
        {
        }

        public SettingsForm(SettingsService service)
        {
            // A null argument falls back to the singleton, so settingsService is never null.
            this.settingsService = service ?? SettingsService.Instance;
            // The form edits the object returned by Clone rather than Current itself; when Current
            // is null a default AppSettings is used instead.
            this.workingSettings = settingsService.Current?.Clone() ?? new AppSettings();
            // The order matters. InitializeComponent creates every control that LoadSettingsToUI
            // writes to, and SelectCategory needs navButtons and categoryPanels to exist.
            this.InitializeComponent();
            this.LoadSettingsToUI();
            this.SelectCategory(0);
        }

        /// <summary>Opens the About category (last nav entry).</summary>
        public void SelectAboutTab()
        {
            // The guard keeps the call harmless before the panels are built.
            if (categoryPanels != null && categoryPanels.Length > 0)
            {
                // Relies on the About panel being the last entry in categoryPanels.
                SelectCategory(categoryPanels.Length - 1);
            }
        }

        /// <summary>
        /// Builds the layout between SuspendLayout and ResumeLayout so docking is computed once.
        /// The seven category panels are all created now, docked to fill contentPanel and hidden
        /// until SelectCategory shows one. WinForms docks controls from the last added to the first
        /// added, so footerPanel (added last) takes the full-width bottom strip, navPanel then
        /// takes the left edge of what remains, and contentPanel fills the rest; changing the Add
        /// order changes this. Load and DpiChanged both refit the window to the working area so the
        /// 920×630 client size stays on screen.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Text = "EVTAREL Scheduler — Settings & Preferences";
            this.ClientSize = new Size(920, 630);
            this.MinimumSize = new Size(680, 480);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            WinFormsDpiHelper.ConfigureDpiContainer(this);
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.BackColor = Color.White;

            // 1. Create Footer Panel FIRST to handle bottom docking cleanly
            Panel footerPanel = CreateFooterPanel();

            // 2. Create Left Nav Panel
            navPanel = CreateNavPanel();

            // 3. Create Content Panel
            contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(24, 18, 24, 18),
                AutoScroll = true
            };

            // Create categories
            categoryPanels = new Panel[]
            {
                CreateGeneralPanel(),
                CreateSCurvePanel(),
                CreateExcelExportPanel(),
                CreateHealthAuditPanel(),
                CreateCustomFieldsPanel(),
                CreateAutomationPanel(),
                CreateAboutPanel()
            };

            foreach (Panel p in categoryPanels)
            {
                p.Dock = DockStyle.Fill;
                p.Visible = false;
                contentPanel.Controls.Add(p);
            }

            // Assembly: first dock fills remaining space, others follow edges
            this.Controls.Add(contentPanel);
            this.Controls.Add(navPanel);
            this.Controls.Add(footerPanel);

            this.Load += delegate
            {
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            };
            WinFormsDpiHelper.SubscribeDpiChanged(this, delegate
            {
                WinFormsDpiHelper.FitFormToWorkingArea(this, true);
            });

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Builds the fixed-width left strip with a title and one flat button per category. Buttons
        /// are stacked from y = 42 in 46-pixel steps, so the seventh sits at 42 + 6 × 46 = 318 and
        /// ends at 360. Captions use &amp;&amp; so that a single &amp; is shown instead of being
        /// read as a mnemonic marker.
        /// </summary>
        private Panel CreateNavPanel()
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Left,
                Width = 200,
                BackColor = navBgColor
            };

            // Draws a 1-pixel divider down the right edge; Width - 1 keeps the line inside the
            // client area.
            panel.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen border = new Pen(navBorderColor, 1))
                {
                    e.Graphics.DrawLine(border, panel.Width - 1, 0, panel.Width - 1, panel.Height);
                }
            };

            Label lblNavTitle = new Label
            {
                Text = "PREFERENCES",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(16, 16),
                AutoSize = true
            };
            panel.Controls.Add(lblNavTitle);

            // Order must match the categoryPanels array in InitializeComponent, since button i
            // selects panel i.
            string[] categories = new string[]
            {
                "General",
                "S-Curve",
                "Excel Export",
                "Schedule Health",
                "Custom Fields",
                "Automation && View",
                "About && Backup"
            };

            navButtons = new Button[categories.Length];
            int yPos = 42;
            for (int i = 0; i < categories.Length; i++)
            {
                // Copies the loop counter because a for-loop variable is shared by every
                // iteration: closures capturing i would all see 7 once the loop ends, whereas
                // index keeps each button's own value.
                int index = i;
                Button btn = new Button
                {
                    Text = "   " + categories[i],
                    Location = new Point(10, yPos),
                    Size = new Size(180, 42),
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    ForeColor = navNormalTextColor,
                    BackColor = Color.Transparent,
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                // Removes the flat border so only the back colour marks selection; hover uses a
                // light grey.
                btn.FlatAppearance.BorderSize = 0;
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 245, 249);
                btn.Click += delegate(object s, EventArgs e) { SelectCategory(index); };

                // Draw active left indicator line
                btn.Paint += delegate(object s, PaintEventArgs e)
                {
                    // Only the active button draws the bar; the others paint nothing extra.
                    if (index == activeCategoryIndex)
                    {
                        // Bar size follows the button's DPI scale factor, so the bar keeps its
                        // proportion on high-DPI screens.
                        float scale = WinFormsDpiHelper.GetScaleFactor(btn);
                        int barW = WinFormsDpiHelper.Scale(scale, 4);
                        int barY = WinFormsDpiHelper.Scale(scale, 8);
                        // For example, if barY scales to 8 on a 42-pixel-tall button, barH = 42 -
                        // 2 × 8 = 26, which centres the bar vertically; Math.Max keeps at least 4
                        // pixels on a very short button.
                        int barH = Math.Max(4, btn.Height - barY * 2);
                        using (Brush b = new SolidBrush(Color.FromArgb(37, 99, 235)))
                        {
                            e.Graphics.FillRectangle(b, 0, barY, barW, barH);
                        }
                    }
                };

                navButtons[i] = btn;
                panel.Controls.Add(btn);
                yPos += 46;
            }

            return panel;
        }

        /// <summary>
        /// Shows panel index, hides all the others and restyles every nav button. It then
        /// invalidates each button so its Paint handler draws or removes the indicator bar. The
        /// index is not range-checked and must be 0 to 6.
        /// </summary>
        private void SelectCategory(int index)
        {
            // Set before the loop so the repaints triggered by Invalidate read the new value.
            activeCategoryIndex = index;
            for (int i = 0; i < categoryPanels.Length; i++)
            {
                bool isActive = (i == index);
                categoryPanels[i].Visible = isActive;

                if (isActive)
                {
                    navButtons[i].BackColor = navActiveBgColor;
                    navButtons[i].ForeColor = navActiveTextColor;
                    navButtons[i].Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                }
                else
                {
                    navButtons[i].BackColor = Color.Transparent;
                    navButtons[i].ForeColor = navNormalTextColor;
                    navButtons[i].Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
                }
                navButtons[i].Invalidate();
            }
        }

        /// <summary>
        /// Builds the General category: the week anchor and start week, the date format with the
        /// status-date prompt, and the soundscape toggle. Group tops 74, 260 and 432 with heights
        /// 175, 160 and 96 leave an 11–12 pixel gap between boxes. The first box starts at 74 to
        /// clear the section header, whose subtitle ends at 32 + 36 = 68.
        /// </summary>
        private Panel CreateGeneralPanel()
        {
            Panel pnl = new Panel { AutoScroll = true };
            AddSectionHeader(pnl, "General Preferences", "Configure default project calendars, weekly intervals, and reporting date formats.", 0);

            GroupBox grpWeek = CreateGroupBox("Weekly Period && Numbering", 74, 175);

            Label lblAnchor = new Label
            {
                Text = "Weekly Anchor (Cutoff Day):",
                Location = new Point(18, 27),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            cboWeekAnchor = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(245, 24),
                Size = new Size(180, 24),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            // Items are the boxed DayOfWeek values Sunday through Saturday, so LoadSettingsToUI
            // can select by enum value and SaveUIToSettings can pattern-match the selection back
            // to DayOfWeek.
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                cboWeekAnchor.Items.Add(day);
            }
            grpWeek.Controls.Add(lblAnchor);
            grpWeek.Controls.Add(cboWeekAnchor);

            Label lblStartWeek = new Label
            {
                Text = "Default Start Week Number:",
                Location = new Point(18, 63),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            // Neither button starts checked; LoadSettingsToUI decides which one is on.
            rdoW1 = new RadioButton { Text = "Week 1 (W1, W2, W3...)", Location = new Point(245, 62), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Regular) };
            rdoW0 = new RadioButton { Text = "Week 0 (W0, W1, W2...)", Location = new Point(245, 88), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Regular) };
            grpWeek.Controls.Add(lblStartWeek);
            grpWeek.Controls.Add(rdoW1);
            grpWeek.Controls.Add(rdoW0);

            Label lblWeekHint = new Label
            {
                Text = "Defines the standard cut-off day for weekly progress aggregation in S-Curves and Excel reports.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 122),
                AutoSize = true,
                MaximumSize = new Size(590, 0)
            };
            grpWeek.Controls.Add(lblWeekHint);
            pnl.Controls.Add(grpWeek);

            GroupBox grpDates = CreateGroupBox("Dates && Notifications", 260, 160);

            Label lblDateFormat = new Label
            {
                Text = "Preferred Date Format:",
                Location = new Point(18, 27),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            cboDateFormat = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(245, 24),
                Size = new Size(180, 24),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            // Format strings are stored verbatim as the setting. LoadSettingsToUI falls back to
            // the first entry when the stored format is not in this list, and SaveUIToSettings
            // falls back to that same first entry when nothing is selected.
            cboDateFormat.Items.AddRange(new object[] { "dd-MMM-yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy" });
            grpDates.Controls.Add(lblDateFormat);
            grpDates.Controls.Add(cboDateFormat);

            // Checked = true is only the initial state; LoadSettingsToUI overwrites it from the
            // settings.
            chkWarnMissingStatusDate = new CheckBox
            {
                Text = "Prompt if project has no Status Date before running S-Curve / Health Check",
                Location = new Point(18, 66),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Checked = true
            };
            grpDates.Controls.Add(chkWarnMissingStatusDate);

            Label lblWarnHint = new Label
            {
                Text = "A Status Date in Microsoft Project is required to calculate dynamic planned progress and delay variances.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 98),
                AutoSize = true,
                MaximumSize = new Size(590, 0)
            };
            grpDates.Controls.Add(lblWarnHint);
            pnl.Controls.Add(grpDates);

            GroupBox grpSoundscape = CreateGroupBox("Subtle Acoustic Soundscape", 432, 96);
            chkEnableSubtleSoundscape = new CheckBox
            {
                Text = "Enable subtle acoustic soundscape (soft chimes on export, publish && save)",
                Location = new Point(18, 26),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Checked = false
            };
            // Plays a sample only when the user ticks the box; unticking plays nothing. The
            // _isLoadingSettingsUi guard stops a stored true value from playing a sound while the
            // form opens, an import loads, or a reset runs.
            chkEnableSubtleSoundscape.CheckedChanged += delegate
            {
                if (_isLoadingSettingsUi)
                {
                    return;
                }
                if (chkEnableSubtleSoundscape.Checked)
                {
                    EvtarelAcousticSoundscape.PlayPreview();
                }
            };
            grpSoundscape.Controls.Add(chkEnableSubtleSoundscape);
            Label lblSoundscapeHint = new Label
            {
                Text = "Off by default. Respects Windows Focus Assist and Presentation Mode.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 56),
                AutoSize = true,
                MaximumSize = new Size(590, 0)
            };
            grpSoundscape.Controls.Add(lblSoundscapeHint);
            pnl.Controls.Add(grpSoundscape);

            return pnl;
        }

        /// <summary>
        /// Builds the S-Curve category. The three weighting radio buttons share grpWeight, so they
        /// are mutually exclusive; when none is checked, SaveUIToSettings writes Duration. These
        /// radio buttons and checkboxes set no Font of their own, so they inherit the bold font
        /// that CreateGroupBox gives their group.
        /// </summary>
        private Panel CreateSCurvePanel()
        {
            Panel pnl = new Panel { AutoScroll = true };
            AddSectionHeader(pnl, "S-Curve Preferences", "Customize progress weighting calculation modes, visual defaults, and target baselines.", 0);

            GroupBox grpWeight = CreateGroupBox("Progress Weighting Mode", 74, 155);
            rdoWeightDuration = new RadioButton
            {
                Text = "Duration-based (Working / Calendar Duration) — Standard EVTAREL Default",
                Location = new Point(18, 26),
                AutoSize = true
            };
            rdoWeightCost = new RadioButton
            {
                Text = "Cost-based (Baseline Cost / Total Cost)",
                Location = new Point(18, 54),
                AutoSize = true
            };
            rdoWeightWork = new RadioButton
            {
                Text = "Work-based (Baseline Work / Man-Hours)",
                Location = new Point(18, 82),
                AutoSize = true
            };

            Label lblWeightHint = new Label
            {
                Text = "Determines how activities are weighted when calculating overall project completion percentage.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 112),
                AutoSize = true,
                MaximumSize = new Size(590, 0)
            };

            grpWeight.Controls.Add(rdoWeightDuration);
            grpWeight.Controls.Add(rdoWeightCost);
            grpWeight.Controls.Add(rdoWeightWork);
            grpWeight.Controls.Add(lblWeightHint);
            pnl.Controls.Add(grpWeight);

            GroupBox grpChart = CreateGroupBox("Chart Display Defaults", 244, 160);
            chkShowDataLabels = new CheckBox
            {
                Text = "Show percentage data labels on Planned and Actual curves by default",
                Location = new Point(18, 28),
                AutoSize = true
            };
            chkShowTargetLine = new CheckBox
            {
                Text = "Display 100% Target Completion reference line on S-Curve chart",
                Location = new Point(18, 58),
                AutoSize = true
            };

            Label lblChartHint = new Label
            {
                Text = "Note: You can always toggle data labels and anchor settings directly from the S-Curve toolbar while analyzing your schedule.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 92),
                AutoSize = true,
                MaximumSize = new Size(590, 0)
            };

            grpChart.Controls.Add(chkShowDataLabels);
            grpChart.Controls.Add(chkShowTargetLine);
            grpChart.Controls.Add(lblChartHint);
            pnl.Controls.Add(grpChart);

            return pnl;
        }

        /// <summary>
        /// Builds the Excel Export category in four stacked groups: header text, export folder,
        /// after-export behaviour and included worksheets. Each radio pair or trio sits in its own
        /// GroupBox, so one group's selection never clears another's.
        /// </summary>
        private Panel CreateExcelExportPanel()
        {
            Panel pnl = new Panel { AutoScroll = true };
            AddSectionHeader(pnl, "Excel Export Settings", "Configure workbook branding, export directory, and post-export behavior.", 0);

            GroupBox grpHeader = CreateGroupBox("Company && Header Branding", 74, 135);
            Label lblHeader = new Label
            {
                Text = "Header Title:",
                Location = new Point(18, 27),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            txtCompanyHeader = new TextBox
            {
                Location = new Point(160, 24),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            Label lblSubtitle = new Label
            {
                Text = "Report Subtitle:",
                Location = new Point(18, 60),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            txtReportSubtitle = new TextBox
            {
                Location = new Point(160, 57),
                Size = new Size(440, 24),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            Label lblHint = new Label
            {
                Text = "Leave blank if you prefer no custom header, or enter your company/client title for the export.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(160, 88),
                AutoSize = true,
                MaximumSize = new Size(440, 0)
            };

            grpHeader.Controls.Add(lblHeader);
            grpHeader.Controls.Add(txtCompanyHeader);
            grpHeader.Controls.Add(lblSubtitle);
            grpHeader.Controls.Add(txtReportSubtitle);
            grpHeader.Controls.Add(lblHint);
            pnl.Controls.Add(grpHeader);

            GroupBox grpFolder = CreateGroupBox("Default Export Location", 224, 120);
            rdoExportProjectFolder = new RadioButton { Text = "Save in the same folder as the active project (.mpp) file (Recommended)", Location = new Point(18, 24), AutoSize = true };
            rdoExportCustomFolder = new RadioButton { Text = "Save in a fixed custom folder:", Location = new Point(18, 50), AutoSize = true };
            txtCustomExportFolder = new TextBox { Location = new Point(36, 76), Size = new Size(460, 24) };
            btnBrowseExportFolder = new PillButton { Text = "Browse...", Location = new Point(505, 74), Size = new Size(95, 28) };
            btnBrowseExportFolder.Click += BtnBrowseExportFolder_Click;

            // Both radio buttons run the same sync. A radio change raises CheckedChanged on both
            // the newly checked and the newly cleared button, so the folder controls follow
            // whichever handler runs last.
            rdoExportProjectFolder.CheckedChanged += delegate
            {
                txtCustomExportFolder.Enabled = rdoExportCustomFolder.Checked;
                btnBrowseExportFolder.Enabled = rdoExportCustomFolder.Checked;
            };
            rdoExportCustomFolder.CheckedChanged += delegate
            {
                txtCustomExportFolder.Enabled = rdoExportCustomFolder.Checked;
                btnBrowseExportFolder.Enabled = rdoExportCustomFolder.Checked;
            };

            grpFolder.Controls.Add(rdoExportProjectFolder);
            grpFolder.Controls.Add(rdoExportCustomFolder);
            grpFolder.Controls.Add(txtCustomExportFolder);
            grpFolder.Controls.Add(btnBrowseExportFolder);
            pnl.Controls.Add(grpFolder);

            GroupBox grpOpen = CreateGroupBox("After Export Completes", 354, 95);
            rdoAutoOpenAsk = new RadioButton { Text = "Ask whether to open the file each time", Location = new Point(18, 22), AutoSize = true };
            rdoAutoOpenAlways = new RadioButton { Text = "Always open Excel automatically", Location = new Point(18, 44), AutoSize = true };
            rdoAutoOpenNever = new RadioButton { Text = "Just save the file (never open automatically)", Location = new Point(18, 66), AutoSize = true };

            grpOpen.Controls.Add(rdoAutoOpenAsk);
            grpOpen.Controls.Add(rdoAutoOpenAlways);
            grpOpen.Controls.Add(rdoAutoOpenNever);
            pnl.Controls.Add(grpOpen);

            GroupBox grpSheets = CreateGroupBox("Worksheets Included in Export", 459, 132);
            chkIncludeIncrement = new CheckBox { Text = "Include Increment Progress sheet (Task breakdown by period)", Location = new Point(18, 22), Size = new Size(580, 22) };
            chkIncludeOverdue = new CheckBox { Text = "Include Overdue Tasks sheet (Unfinished tasks past status date)", Location = new Point(18, 48), Size = new Size(580, 22) };
            chkIncludeNextMonthly = new CheckBox { Text = "Include Next Monthly sheet (Monthly lookahead & uncompleted tasks)", Location = new Point(18, 74), Size = new Size(580, 22) };
            chkAutoHideSCurve = new CheckBox { Text = "Auto-hide S-Curve sheets (Overall and work packages). Unhide them in Excel.", Location = new Point(18, 100), Size = new Size(580, 22) };

            grpSheets.Controls.Add(chkIncludeIncrement);
            grpSheets.Controls.Add(chkIncludeOverdue);
            grpSheets.Controls.Add(chkIncludeNextMonthly);
            grpSheets.Controls.Add(chkAutoHideSCurve);
            pnl.Controls.Add(grpSheets);

            return pnl;
        }

        /// <summary>
        /// Opens a folder picker, seeded with the current custom path when that directory exists
        /// and otherwise left at the dialog's default. The text box changes only on OK; cancelling
        /// keeps whatever path was typed.
        /// </summary>
        private void BtnBrowseExportFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select Default Export Folder for EVTAREL Scheduler";
                // Directory.Exists returns false for empty or malformed text rather than throwing,
                // so a blank box simply skips seeding.
                if (System.IO.Directory.Exists(txtCustomExportFolder.Text))
                {
                    dialog.SelectedPath = txtCustomExportFolder.Text;
                }
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    txtCustomExportFolder.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Builds the Schedule Health category. It has three optional thresholds, each a checkbox
        /// that enables a flow-layout row holding its number box. It also has two logic-exclusion
        /// checkboxes that start checked. The initial values here (44, 44 and 5 days) are replaced
        /// by LoadSettingsToUI.
        /// </summary>
        private Panel CreateHealthAuditPanel()
        {
            Panel pnl = new Panel { AutoScroll = true };
            AddSectionHeader(pnl, "Schedule Health QA Diagnostic", "Threshold checks are flexible and unlimited by default. Enable them only if required by your project standards.", 0);

            GroupBox grpDur = CreateGroupBox("Task Duration Threshold", 74, 120);
            chkEnableHighDuration = new CheckBox { Text = "Enable High Duration check", Location = new Point(18, 22), AutoSize = true };
            flowDur = new FlowLayoutPanel
            {
                Location = new Point(36, 48),
                Size = new Size(550, 28),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            Label lblDurPre = new Label { Text = "Warning threshold: ", AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            // Range is 1–365 working days; LoadSettingsToUI clamps stored values into it because
            // assigning an out-of-range Value throws.
            numHighDurationDays = new NumericUpDown { Size = new Size(65, 24), Minimum = 1, Maximum = 365, Value = 44 };
            Label lblDurPost = new Label { Text = " working days", AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            flowDur.Controls.Add(lblDurPre);
            flowDur.Controls.Add(numHighDurationDays);
            flowDur.Controls.Add(lblDurPost);
            Label lblDurHint = new Label
            {
                Text = "When unchecked, task durations are completely unlimited and no duration warnings are raised.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 78),
                AutoSize = true,
                MaximumSize = new Size(590, 0)
            };
            // Disabling the flow panel also disables its NumericUpDown; the threshold value is
            // still saved while the check is off.
            chkEnableHighDuration.CheckedChanged += delegate { flowDur.Enabled = chkEnableHighDuration.Checked; };
            grpDur.Controls.Add(chkEnableHighDuration);
            grpDur.Controls.Add(flowDur);
            grpDur.Controls.Add(lblDurHint);
            pnl.Controls.Add(grpDur);

            GroupBox grpFloat = CreateGroupBox("Float / Total Slack Threshold", 204, 120);
            chkEnableHighFloat = new CheckBox { Text = "Enable High Float check", Location = new Point(18, 22), AutoSize = true };
            flowFloat = new FlowLayoutPanel
            {
                Location = new Point(36, 48),
                Size = new Size(550, 28),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            Label lblFloatPre = new Label { Text = "Warning threshold: ", AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            numHighFloatDays = new NumericUpDown { Size = new Size(65, 24), Minimum = 1, Maximum = 365, Value = 44 };
            Label lblFloatPost = new Label { Text = " working days", AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            flowFloat.Controls.Add(lblFloatPre);
            flowFloat.Controls.Add(numHighFloatDays);
            flowFloat.Controls.Add(lblFloatPost);
            Label lblFloatHint = new Label
            {
                Text = "When unchecked, large float values on non-critical activities are ignored.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 78),
                AutoSize = true,
                MaximumSize = new Size(590, 0)
            };
            chkEnableHighFloat.CheckedChanged += delegate { flowFloat.Enabled = chkEnableHighFloat.Checked; };
            grpFloat.Controls.Add(chkEnableHighFloat);
            grpFloat.Controls.Add(flowFloat);
            grpFloat.Controls.Add(lblFloatHint);
            pnl.Controls.Add(grpFloat);

            GroupBox grpLag = CreateGroupBox("Lead / Lag Tolerances", 334, 120);
            chkEnableMaxLag = new CheckBox { Text = "Enable Positive Lag threshold", Location = new Point(18, 22), AutoSize = true };
            flowLag = new FlowLayoutPanel
            {
                Location = new Point(36, 48),
                Size = new Size(550, 28),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            Label lblLagPre = new Label { Text = "Maximum lag: ", AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            // Lag allows only 1–100 days, a tighter range than the other two thresholds.
            numMaxLagDays = new NumericUpDown { Size = new Size(65, 24), Minimum = 1, Maximum = 100, Value = 5 };
            Label lblLagPost = new Label { Text = " working days", AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
            flowLag.Controls.Add(lblLagPre);
            flowLag.Controls.Add(numMaxLagDays);
            flowLag.Controls.Add(lblLagPost);
            Label lblLagHint = new Label
            {
                Text = "Negative lags (leads) are always flagged as errors. Uncheck to allow any positive lag without warning.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 78),
                AutoSize = true,
                MaximumSize = new Size(590, 0)
            };
            chkEnableMaxLag.CheckedChanged += delegate { flowLag.Enabled = chkEnableMaxLag.Checked; };
            grpLag.Controls.Add(chkEnableMaxLag);
            grpLag.Controls.Add(flowLag);
            grpLag.Controls.Add(lblLagHint);
            pnl.Controls.Add(grpLag);

            GroupBox grpLogic = CreateGroupBox("Logic Exclusions", 464, 85);
            chkIgnoreSummaryLogic = new CheckBox { Text = "Ignore Summary tasks when checking missing predecessors/successors", Location = new Point(18, 22), AutoSize = true, Checked = true };
            chkIgnoreMilestonesPredecessor = new CheckBox { Text = "Allow Milestones at project start to have no predecessor logic", Location = new Point(18, 48), AutoSize = true, Checked = true };
            grpLogic.Controls.Add(chkIgnoreSummaryLogic);
            grpLogic.Controls.Add(chkIgnoreMilestonesPredecessor);
            pnl.Controls.Add(grpLogic);

            return pnl;
        }

        /// <summary>
        /// Builds the Custom Fields category. It shows a read-only three-column table of the twelve
        /// fields the formulas use, the auto-check-on-open option, and a button that applies the
        /// formulas to the open project immediately.
        /// </summary>
        private Panel CreateCustomFieldsPanel()
        {
            Panel pnl = new Panel { AutoScroll = true };
            AddSectionHeader(pnl, "Custom Fields && Formula Mapping", "EVTAREL Scheduler utilizes 12 custom fields for dynamic Planned %, Variance, Num. days, and calendar durations.", 0);

            GroupBox grpFields = CreateGroupBox("Active EVTAREL Formula Fields", 74, 374);
            // Twelve absolute rows of 27 pixels need 12 × 27 = 324 of the 332-pixel height, so no
            // scrolling is needed. The group height of 374 leaves room below the table's bottom at
            // 24 + 332 = 356.
            TableLayoutPanel tbl = new TableLayoutPanel
            {
                Location = new Point(14, 24),
                Size = new Size(590, 332),
                ColumnCount = 3,
                RowCount = 12,
                AutoScroll = false
            };
            // The first two columns are fixed at 85 and 180 pixels; the description column takes
            // whatever width is left.
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 85));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Each row holds a field name, a caption and a description. The first dimension must
            // stay at 12 to match RowCount, since the loop adds one RowStyle and three labels per
            // row.
            string[,] fieldData = new string[,]
            {
                { "Number1", "Duration", "Task Duration for rollup calculation (Sum)" },
                { "Number2", "Planned Duration", "Duration elapsed to Status Date (Sum)" },
                { "Number3", "Planned %", "[Number2] / [Number1] Planned %" },
                { "Number4", "Calendar Days", "DateDiff calendar duration (Start to Finish)" },
                { "Number8", "Variance %", "Actual % minus Planned % (Numeric ratio)" },
                { "Number9", "Num. Days", "Ahead / behind working days (Numeric)" },
                { "Text1", "T. Duration", "Formatted calendar days (e.g. \"15 days\")" },
                { "Text2", "Actual %", "Formatted actual percent (e.g. \"85.0%\")" },
                { "Text3", "Planned %", "Formatted planned percent (e.g. \"92.4%\")" },
                { "Text9", "Variance", "Formatted variance percentage (e.g. \"+5.0%\")" },
                { "Text10", "Num. days", "Formatted ahead / behind days (e.g. \"+5 days\")" },
                { "Flag3", "Auto Planned", "Auto-advance actual % with planned % on status updates (Default NO: Field Task)" }
            };

            for (int i = 0; i < fieldData.GetLength(0); i++)
            {
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
                Label a = new Label
                {
                    Text = fieldData[i, 0],
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                Label b = new Label
                {
                    Text = fieldData[i, 1],
                    ForeColor = Color.FromArgb(30, 41, 59),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                Label c = new Label
                {
                    Text = fieldData[i, 2],
                    ForeColor = Color.FromArgb(100, 116, 139),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                tbl.Controls.Add(a, 0, i);
                tbl.Controls.Add(b, 1, i);
                tbl.Controls.Add(c, 2, i);
            }
            grpFields.Controls.Add(tbl);
            pnl.Controls.Add(grpFields);

            GroupBox grpActions = CreateGroupBox("Formula Actions", 458, 95);
            chkAutoCheckFormulas = new CheckBox { Text = "Automatically check if EVTAREL formulas are present when opening an MPP project", Location = new Point(18, 22), AutoSize = true };
            btnRunSetupFormulasNow = new PillButton
            {
                Text = "Run Setup Formulas on Active Project",
                Location = new Point(18, 52),
                Size = new Size(280, 30),
                NormalBackColor = Color.FromArgb(240, 253, 244),
                HoverBackColor = Color.FromArgb(220, 252, 231),
                NormalForeColor = Color.FromArgb(21, 128, 61),
                BorderColor = Color.FromArgb(187, 247, 208),
                BorderWidth = 1f
            };
            btnRunSetupFormulasNow.Click += BtnRunSetupFormulasNow_Click;
            grpActions.Controls.Add(chkAutoCheckFormulas);
            grpActions.Controls.Add(btnRunSetupFormulasNow);
            pnl.Controls.Add(grpActions);

            return pnl;
        }

        /// <summary>
        /// Needs an open project in the host application; without one it shows a toast and stops.
        /// Otherwise it runs ApplyAllFormulas and reports either the applied count or the returned
        /// error lines, joined by newlines. Any exception is shown in an error dialog, and the
        /// settings window stays open.
        /// </summary>
        private void BtnRunSetupFormulasNow_Click(object sender, EventArgs e)
        {
            try
            {
                // Globals.ThisAddIn or its Application can be null; the null-conditional chain
                // turns either case into the no-project message.
                var app = Globals.ThisAddIn?.Application;
                if (app?.ActiveProject == null)
                {
                    EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "No active Microsoft Project file is open.", this, 3200);
                    return;
                }
                var svc = new CustomFieldFormulaService();
                var res = svc.ApplyAllFormulas(app, true);
                if (res.Success)
                {
                    EvtarelCornerToast.ShowSuccess("Formulas Configured", $"Configured {res.AppliedCount} EVTAREL Scheduler custom field formulas on the active project.", this, 3400);
                }
                else
                {
                    EvtarelLuxuryDialog.Show("Completed with notes:\n\n" + string.Join("\n", res.Errors), "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                EvtarelLuxuryDialog.Show("Could not apply formulas:\n\n" + ex.Message, "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the Automation category. Each group's top is derived from the one above:
        /// grpTabPane starts at 74 + 184 + 14 = 272 and grpViews at 272 + 142 + 14 = 428, so
        /// changing a group's height moves the groups below it.
        /// </summary>
        private Panel CreateAutomationPanel()
        {
            Panel pnl = new Panel { AutoScroll = true };
            AddSectionHeader(pnl, "Automation && Native Views", "Configure proactive quality triggers on save, live calculation updates, and native MS Project views.", 0);

            GroupBox grpSave = CreateGroupBox("Save Event Triggers (Proactive Checks)", 74, 184);
            chkEnableBeforeSave = new CheckBox
            {
                Text = "Enable proactive quality checks before saving project (ProjectBeforeSave)",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(18, 25),
                Size = new Size(580, 22),
                UseVisualStyleBackColor = true
            };
            chkCheckMissingStatusDateOnSave = new CheckBox
            {
                Text = "Warn if Status Date is missing before saving",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(38, 55),
                Size = new Size(560, 22),
                UseVisualStyleBackColor = true
            };
            chkCheckFormulasOnSave = new CheckBox
            {
                Text = "Check and prompt to auto-apply EVTAREL custom field formulas before saving",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(38, 85),
                Size = new Size(560, 22),
                UseVisualStyleBackColor = true
            };
            chkCheckCriticalHealthOnSave = new CheckBox
            {
                Text = "Audit critical logic issues (tasks without predecessors/successors) before saving",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(38, 115),
                Size = new Size(575, 22),
                UseVisualStyleBackColor = true
            };
            Label lblSaveHint = new Label
            {
                Text = "Proactive save checks prevent saving broken schedule logic and missing status dates.",
                Font = new Font("Segoe UI", 8.25f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(38, 144),
                Size = new Size(560, 24),
                UseMnemonic = false
            };
            // Enables the three sub-checks only while the master switch is on. LoadSettingsToUI
            // repeats this because setting Checked to an unchanged value raises no CheckedChanged.
            chkEnableBeforeSave.CheckedChanged += delegate
            {
                bool en = chkEnableBeforeSave.Checked;
                chkCheckMissingStatusDateOnSave.Enabled = en;
                chkCheckFormulasOnSave.Enabled = en;
                chkCheckCriticalHealthOnSave.Enabled = en;
            };
            grpSave.Controls.Add(chkEnableBeforeSave);
            grpSave.Controls.Add(chkCheckMissingStatusDateOnSave);
            grpSave.Controls.Add(chkCheckFormulasOnSave);
            grpSave.Controls.Add(chkCheckCriticalHealthOnSave);
            grpSave.Controls.Add(lblSaveHint);
            pnl.Controls.Add(grpSave);

            int topSave = grpSave.Bottom + 14;
            GroupBox grpTabPane = CreateGroupBox("Docked Task Pane && Live Recalculation", topSave, 142);
            chkAutoRefreshTaskPaneOnCalculate = new CheckBox
            {
                Text = "Auto-refresh docked Task Pane on project calculation (debounced live sync)",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(18, 26),
                Size = new Size(580, 22),
                UseVisualStyleBackColor = true
            };
            chkAutoShowTaskPaneOnStartup = new CheckBox
            {
                Text = "Auto-open EVTAREL Task Pane side panel when opening a project",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(18, 56),
                Size = new Size(580, 22),
                UseVisualStyleBackColor = true
            };
            Label lblTabHint = new Label
            {
                Text = "Keeps the docked health score, letter grade, and S-Curve KPIs live right beside your Gantt chart.",
                Font = new Font("Segoe UI", 8.25f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(18, 86),
                Size = new Size(590, 38),
                UseMnemonic = false
            };
            grpTabPane.Controls.Add(chkAutoRefreshTaskPaneOnCalculate);
            grpTabPane.Controls.Add(chkAutoShowTaskPaneOnStartup);
            grpTabPane.Controls.Add(lblTabHint);
            pnl.Controls.Add(grpTabPane);

            int topTab = grpTabPane.Bottom + 14;
            GroupBox grpViews = CreateGroupBox("Native MS Project Views && Tables", topTab, 136);
            btnApplyProgressViewNow = new PillButton
            {
                Text = "Apply EVTAREL Progress Gantt",
                Location = new Point(18, 26),
                Size = new Size(275, 34),
                NormalBackColor = Color.FromArgb(238, 242, 255),
                HoverBackColor = Color.FromArgb(224, 231, 255),
                NormalForeColor = Color.FromArgb(30, 58, 138),
                BorderColor = Color.FromArgb(199, 210, 254),
                BorderWidth = 1f
            };
            // Both view buttons repeat the active-project check, then ask CustomViewService to
            // build the view and confirm with a toast.
            btnApplyProgressViewNow.Click += delegate
            {
                var app = Globals.ThisAddIn?.Application;
                if (app?.ActiveProject == null) { EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "No active Microsoft Project file is open.", this, 3200); return; }
                new CustomViewService().ApplyProgressView(app);
                EvtarelCornerToast.ShowSuccess("Progress View Applied", "Applied 'EVTAREL Progress Gantt' view with all 7 EVTAREL formula columns.", this, 3400);
            };
            btnApplyQualityViewNow = new PillButton
            {
                Text = "Apply EVTAREL Quality Gantt",
                Location = new Point(305, 26),
                Size = new Size(275, 34),
                NormalBackColor = Color.FromArgb(240, 253, 244),
                HoverBackColor = Color.FromArgb(220, 252, 231),
                NormalForeColor = Color.FromArgb(21, 128, 61),
                BorderColor = Color.FromArgb(187, 247, 208),
                BorderWidth = 1f
            };
            btnApplyQualityViewNow.Click += delegate
            {
                var app = Globals.ThisAddIn?.Application;
                if (app?.ActiveProject == null) { EvtarelCornerToast.ShowInfo("EVTAREL Scheduler", "No active Microsoft Project file is open.", this, 3200); return; }
                new CustomViewService().ApplyQualityAuditView(app);
                EvtarelCornerToast.ShowSuccess("Quality View Applied", "Applied 'EVTAREL Quality Gantt' view with Float and Logic columns.", this, 3400);
            };
            Label lblViewsHint = new Label
            {
                Text = "Programmatically generates native Project Tables and Views configured with EVTAREL formula columns.",
                Font = new Font("Segoe UI", 8.25f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(18, 70),
                Size = new Size(590, 44),
                UseMnemonic = false
            };
            grpViews.Controls.Add(btnApplyProgressViewNow);
            grpViews.Controls.Add(btnApplyQualityViewNow);
            grpViews.Controls.Add(lblViewsHint);
            pnl.Controls.Add(grpViews);

            return pnl;
        }

        /// <summary>
        /// Builds the About category, the only one wired to live services. It reads the licence
        /// state once and shows update status on a button whose look follows
        /// DesktopAutoUpdateService events. It rebuilds a row of licence action buttons through
        /// applyLicenseUi whenever the licence changes. Both event subscriptions capture this form
        /// and are removed on FormClosed. The backup and factory-reset groups are added below.
        /// </summary>
        private Panel CreateAboutPanel()
        {
            Panel pnl = new Panel { AutoScroll = true };
            AddSectionHeader(pnl, "About && Backup", "Application information, configuration backup, and factory reset.", 0);

            GroupBox grpAbout = CreateGroupBox("EVTAREL Scheduler for Microsoft Project", 74, 218);

            Label lblProductName = new Label
            {
                Text = "EVTAREL Scheduler Add-in",
                Font = new Font("Segoe UI", 9.75f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(18, 26),
                AutoSize = true
            };

            Label lblVersion = new Label
            {
                Text = "Version 2.16.0   •   Build 2026.12.13.1356 (ef1ded6)",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(18, 52),
                AutoSize = true
            };

            // Validation runs while the form is being constructed. The result seeds both the
            // summary label and the first applyLicenseUi call; null is shown as the evaluation
            // edition.
            LicenseInfo initialLic = LicenseService.Instance.ValidateLicense(true);
            string licenseLabel = initialLic != null ? initialLic.DisplayStatus : "Evaluation Edition";

            // The ForeColor chosen here is overwritten at once by applyLicenseUi(initialLic),
            // which uses a three-way colour rule.
            Label lblLicenseSummary = new Label
            {
                Text = "License: " + licenseLabel,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = initialLic != null && (initialLic.IsDeveloper || initialLic.IsServerLicensed)
                    ? Color.FromArgb(22, 101, 52)
                    : Color.FromArgb(180, 83, 9),
                Location = new Point(18, 78),
                AutoSize = true,
                MaximumSize = new Size(585, 0)
            };

            // Starts empty; applyLicenseUi fills it with a state-specific message. AutoEllipsis
            // truncates text longer than the fixed 585×34 area.
            Label lblLicenseDetail = new Label
            {
                Text = string.Empty,
                Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(18, 102),
                Size = new Size(585, 34),
                AutoEllipsis = true
            };

            Label lblTarget = new Label
            {
                Text = "Microsoft Project 2016 / 2019 / 2021 / Microsoft 365",
                Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(18, 136),
                AutoSize = true
            };

            // Holds the licence buttons that applyLicenseUi creates; wrapping lets a wider set
            // spill onto a second row instead of being clipped.
            FlowLayoutPanel pnlLicActions = new FlowLayoutPanel
            {
                Location = new Point(14, 162),
                Size = new Size(600, 44),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            grpAbout.Controls.Add(lblProductName);
            grpAbout.Controls.Add(lblVersion);
            grpAbout.Controls.Add(lblLicenseSummary);
            grpAbout.Controls.Add(lblLicenseDetail);
            grpAbout.Controls.Add(lblTarget);
            grpAbout.Controls.Add(pnlLicActions);

            // The initial look depends on whether an update is already waiting; after that,
            // applyAboutUpdateButton keeps the button in step with service events.
            try
            {
            PillButton btnCheckUpdates = new PillButton
            {
                Text = DesktopAutoUpdateService.Instance.State == DesktopUpdateState.ReadyToInstall ? "↻ Restart to Update" : "↻ Check for Updates",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Anchor = AnchorStyles.Right | AnchorStyles.Top,
                Location = new Point(416, 26),
                Size = new Size(196, 34),
                NormalBackColor = DesktopAutoUpdateService.Instance.State == DesktopUpdateState.ReadyToInstall ? Color.FromArgb(16, 185, 129) : Color.FromArgb(239, 246, 255),
                HoverBackColor = DesktopAutoUpdateService.Instance.State == DesktopUpdateState.ReadyToInstall ? Color.FromArgb(5, 150, 105) : Color.FromArgb(219, 234, 254),
                PressedBackColor = DesktopAutoUpdateService.Instance.State == DesktopUpdateState.ReadyToInstall ? Color.FromArgb(4, 120, 87) : Color.FromArgb(191, 219, 254),
                NormalForeColor = DesktopAutoUpdateService.Instance.State == DesktopUpdateState.ReadyToInstall ? Color.White : Color.FromArgb(29, 78, 216),
                BorderColor = DesktopAutoUpdateService.Instance.State == DesktopUpdateState.ReadyToInstall ? Color.FromArgb(5, 150, 105) : Color.FromArgb(147, 197, 253),
                BorderWidth = 1f
            };

            // Restyles the update button for a given state and optional manifest. ReadyToInstall
            // shows a green restart button with a version badge. Checking and Downloading disable
            // the button and show progress text. Every other state restores the default blue check
            // button. The IsDisposed test covers events that arrive after the button is gone.
            Action<DesktopUpdateState, DesktopUpdateManifest> applyAboutUpdateButton = (st, man) =>
            {
                if (btnCheckUpdates.IsDisposed) return;
                if (st == DesktopUpdateState.ReadyToInstall)
                {
                    btnCheckUpdates.Enabled = true;
                    string versionBadge = string.Empty;
                    // When the manifest version differs from the running version, only the version
                    // is shown. When it matches and a BuildId exists, the text after the BuildId's
                    // last dot is appended: version V with BuildId "a.b.c" gives " (vV • c)". A
                    // BuildId with no dot, or ending in a dot, is used whole.
                    if (man != null && !string.IsNullOrWhiteSpace(man.Version))
                    {
                        string vn = man.Version.Trim();
                        bool sameSemver = string.Equals(vn, DesktopAutoUpdateService.Instance.CurrentVersion, StringComparison.OrdinalIgnoreCase);
                        if (sameSemver && !string.IsNullOrWhiteSpace(man.BuildId))
                        {
                            string bid = man.BuildId.Trim();
                            int dot = bid.LastIndexOf('.');
                            string shaTail = dot >= 0 && dot < bid.Length - 1 ? bid.Substring(dot + 1) : bid;
                            versionBadge = " (v" + vn + " • " + shaTail + ")";
                        }
                        else
                        {
                            versionBadge = " (v" + vn + ")";
                        }
                    }
                    btnCheckUpdates.Text = "↻ Restart to Update" + versionBadge;
                    btnCheckUpdates.NormalBackColor = Color.FromArgb(16, 185, 129);
                    btnCheckUpdates.HoverBackColor = Color.FromArgb(5, 150, 105);
                    btnCheckUpdates.PressedBackColor = Color.FromArgb(4, 120, 87);
                    btnCheckUpdates.NormalForeColor = Color.White;
                    btnCheckUpdates.BorderColor = Color.FromArgb(5, 150, 105);
                }
                else if (st == DesktopUpdateState.Checking)
                {
                    // Disabling during Checking and Downloading stops a second click from starting
                    // another check while one is running.
                    btnCheckUpdates.Enabled = false;
                    btnCheckUpdates.Text = "Checking...";
                }
                else if (st == DesktopUpdateState.Downloading)
                {
                    btnCheckUpdates.Enabled = false;
                    btnCheckUpdates.Text = "Downloading...";
                }
                else
                {
                    btnCheckUpdates.Enabled = true;
                    btnCheckUpdates.Text = "↻ Check for Updates";
                    btnCheckUpdates.NormalBackColor = Color.FromArgb(239, 246, 255);
                    btnCheckUpdates.HoverBackColor = Color.FromArgb(219, 234, 254);
                    btnCheckUpdates.PressedBackColor = Color.FromArgb(191, 219, 254);
                    btnCheckUpdates.NormalForeColor = Color.FromArgb(29, 78, 216);
                    btnCheckUpdates.BorderColor = Color.FromArgb(147, 197, 253);
                }
                btnCheckUpdates.Invalidate();
            };

            // Captured by the closures below. It is true only between a click on the button and
            // the first user-initiated result, so the up-to-date toast and the error dialog appear
            // only for checks started from this form. An Error event with no message leaves it
            // set.
            bool pendingSettingsCheck = false;

            EventHandler<DesktopUpdateStatusEventArgs> onUpdateState = (s, ev) =>
            {
                // Skips events when the form is gone or its handle does not yet exist, since
                // BeginInvoke needs a handle. BeginInvoke runs the update on the form's UI thread
                // whatever thread raised the event. The empty catch absorbs a failure if the
                // handle is destroyed between the check and the call.
                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        applyAboutUpdateButton(ev.State, ev.Manifest);
                        // Only results marked UserInitiated can settle a pending check; background
                        // checks just restyle the button.
                        if (ev.UserInitiated && pendingSettingsCheck)
                        {
                            if (ev.State == DesktopUpdateState.UpToDate)
                            {
                                pendingSettingsCheck = false;
                                EvtarelCornerToast.ShowSuccess("EVTAREL Scheduler — Up to Date",
                                    "You are running the latest version of EVTAREL Scheduler (v" + DesktopAutoUpdateService.Instance.CurrentVersion + ").",
                                    this, 3400);
                            }
                            else if (ev.State == DesktopUpdateState.Error && !string.IsNullOrWhiteSpace(ev.Message))
                            {
                                pendingSettingsCheck = false;
                                EvtarelLuxuryDialog.Show(this, ev.Message, "EVTAREL Scheduler — Update Check",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            else if (ev.State == DesktopUpdateState.ReadyToInstall)
                            {
                                pendingSettingsCheck = false;
                            }
                        }
                    }));
                }
                catch { }
            };
            DesktopAutoUpdateService.Instance.StateChanged += onUpdateState;
            // Unsubscribing on close stops the long-lived service instance from calling into a
            // closed form and from holding a reference to it.
            FormClosed += (s, ev) => DesktopAutoUpdateService.Instance.StateChanged -= onUpdateState;

            // This async handler hands over to PromptAndApplyUpdate when an update is ready
            // instead of checking again. Otherwise it marks the check as pending and shows the
            // Checking look at once, before the service raises its own event, then awaits the
            // check. Results arrive through onUpdateState.
            btnCheckUpdates.Click += async (s, ev) =>
            {
                // Reads the service state at click time, not the button text, so the button acts
                // correctly even if its label is stale.
                if (DesktopAutoUpdateService.Instance.State == DesktopUpdateState.ReadyToInstall)
                {
                    DesktopAutoUpdateService.Instance.PromptAndApplyUpdate(this);
                    return;
                }
                pendingSettingsCheck = true;
                applyAboutUpdateButton(DesktopUpdateState.Checking, null);
                await DesktopAutoUpdateService.Instance.CheckForUpdatesAsync(true);
            };

            grpAbout.Controls.Add(btnCheckUpdates);
            }
            catch (TypeInitializationException)
            {
                // The update service's addresses are hidden strings; without them the About tab has no update button.
            }

            // Shared by every Sign Out button; the account label only decorates the confirmation
            // text. Nothing happens unless the user answers Yes.
            Func<string, Task> executeUnifiedSignOutAsync = async (accountLabel) =>
            {
                string acctName = !string.IsNullOrWhiteSpace(accountLabel) ? " (" + accountLabel + ")" : string.Empty;
                if (EvtarelLuxuryDialog.Show(this, "Are you sure you want to sign out" + acctName + "?\n\n" +
                    "This will sign out both EVTAREL Scheduler and EVTAREL Discuss on this PC and release this computer's workstation license seat.",
                    "Sign Out of EVTAREL", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    SuiteSessionRecord suiteRecord = SuiteSessionVault.Read();
                    Tuple<string, string> existing = LicenseService.LoadEncryptedToken();
                    // The suite session revoke is always in the list. DeactivateAsync is added
                    // only when a stored token exists and the suite session record holds no token;
                    // it receives the token's two parts with the machine id between them.
                    System.Collections.Generic.List<Task> cleanupTasks = new System.Collections.Generic.List<Task>
                    {
                        SuiteAuthCoordinator.RevokeDiscussSessionBestEffortAsync()
                    };
                    if (existing != null)
                    {
                        bool canReuseSuiteDeviceToken = suiteRecord != null && suiteRecord.HasAnyToken;
                        if (!canReuseSuiteDeviceToken)
                        {
                            cleanupTasks.Add(
                                LicenseApiClient.DeactivateAsync(existing.Item1, MachineFingerprintService.GetMachineId(), existing.Item2));
                        }
                    }

                    // Never let sign-out hang if the licence server is unreachable — release the seat best
                    // effort, but always clear local credentials and close so the user is never stuck.
                    try { await Task.WhenAny(Task.WhenAll(cleanupTasks), Task.Delay(3000)); } catch { }

                    // Local cleanup runs however the wait ended. Each step after clearing the
                    // token is wrapped in its own empty catch, so one failure cannot stop the
                    // others or the close.
                    LicenseService.ClearLicenseToken();
                    try { Globals.ThisAddIn?.WebSocketSync?.Disconnect(); } catch { }
                    try { WindowsNotificationService.Instance.ClearPendingClickAction(); } catch { }
                    try { Globals.ThisAddIn?.RefreshAfterLocalAuthChange(); } catch { }
                    // The toast is anchored to the project window because this form closes on the
                    // next line.
                    EvtarelCornerToast.ShowSuccess("Signed Out", "Signed out of EVTAREL Scheduler and EVTAREL Discuss; seat released.", WindowWrapper.GetProjectWindow(), 3400);
                    this.Close();
                }
            };

            // Opens the /pricing page of the given server URL after passing it through
            // SanitizeTrustedServerUrl. It uses the shell so the default browser handles the
            // address. Any failure, including one from the sanitising call, is reported in a
            // dialog.
            Action<string> openPricingAction = (baseServerUrl) =>
            {
                try
                {
                    string safe = SuiteAuthCoordinator.SanitizeTrustedServerUrl(baseServerUrl);
                    string pricingUrl = safe + "/pricing";
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = pricingUrl, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    EvtarelLuxuryDialog.Show(this, "Could not open browser: " + ex.Message, "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            // Declared null first so the lambda body can refer to itself; the activation and
            // voucher actions call applyLicenseUi again to rebuild after their dialogs.
            Action<LicenseInfo> applyLicenseUi = null;
            applyLicenseUi = (currentLic) =>
            {
                // Guards calls that arrive through onLicenseChanged or a dialog callback after the
                // form or these controls are disposed.
                if (IsDisposed || lblLicenseSummary.IsDisposed || lblLicenseDetail.IsDisposed || pnlLicActions.IsDisposed)
                {
                    return;
                }

                // Summary colour is green for developer or server-licensed, amber for signed in
                // without a desktop seat, and slate grey for everything else, including null.
                string updatedLabel = currentLic != null ? currentLic.DisplayStatus : "Evaluation Edition";
                lblLicenseSummary.Text = "License: " + updatedLabel;
                lblLicenseSummary.ForeColor = currentLic != null && (currentLic.IsDeveloper || currentLic.IsServerLicensed)
                    ? Color.FromArgb(22, 101, 52)
                    : currentLic != null && currentLic.State == LicenseState.SignedInNoDesktopSeat
                        ? Color.FromArgb(180, 83, 9)
                        : Color.FromArgb(100, 116, 139);

                // Detail text is chosen in this order: no desktop seat, signed out, not valid and
                // not signed in, then the default account line. The first two prefer the licence's
                // own Message when it has text.
                if (currentLic != null && currentLic.State == LicenseState.SignedInNoDesktopSeat)
                {
                    lblLicenseDetail.Text = !string.IsNullOrWhiteSpace(currentLic.Message)
                        ? currentLic.Message
                        : "Signed into EVTAREL Discuss without an active EVTAREL Scheduler PC seat. Upgrade, redeem a voucher, or switch accounts.";
                    lblLicenseDetail.ForeColor = Color.FromArgb(180, 83, 9);
                    lblLicenseDetail.Visible = true;
                }
                else if (currentLic != null && currentLic.State == LicenseState.SignedOut)
                {
                    lblLicenseDetail.Text = !string.IsNullOrWhiteSpace(currentLic.Message)
                        ? currentLic.Message
                        : "Sign in to connect both EVTAREL Scheduler and EVTAREL Discuss on this computer.";
                    lblLicenseDetail.ForeColor = Color.FromArgb(100, 116, 139);
                    lblLicenseDetail.Visible = true;
                }
                else if (currentLic != null && !currentLic.IsValid && !currentLic.IsSignedIn)
                {
                    lblLicenseDetail.Text = "Dormant offline mode — native Microsoft Project works normally. " +
                                            "Sign in to activate EVTAREL tools.";
                    lblLicenseDetail.ForeColor = Color.FromArgb(100, 116, 139);
                    lblLicenseDetail.Visible = true;
                }
                else
                {
                    lblLicenseDetail.Text = "Unified EVTAREL Desktop Suite account (shared with EVTAREL Discuss).";
                    lblLicenseDetail.ForeColor = Color.FromArgb(100, 116, 139);
                    lblLicenseDetail.Visible = true;
                }

                // Rebuild action buttons dynamically based on sign-in status and plan
                pnlLicActions.SuspendLayout();
                // Old buttons are disposed and the panel cleared before the new set is added; the
                // SuspendLayout above keeps the rebuild to one layout pass.
                foreach (Control c in pnlLicActions.Controls)
                {
                    try { c.Dispose(); } catch { }
                }
                pnlLicActions.Controls.Clear();

                // Gives every button an 8-pixel right margin and a 6-pixel bottom margin. In the
                // server-licensed set, widths 172 + 124 + 116 + 134 = 546 plus 4 × 8 = 32 of
                // margin make 578, which fits the 600-pixel row; a button row then needs 32 + 6 =
                // 38 of the 44-pixel height.
                Action<PillButton> addActionButton = (btn) =>
                {
                    btn.Margin = new Padding(0, 0, 8, 6);
                    pnlLicActions.Controls.Add(btn);
                };

                // OK from activation closes the whole settings form; any other result revalidates
                // and redraws the licence section in place.
                Action openActivationAction = delegate
                {
                    using (ActivationForm dlg = new ActivationForm())
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            this.Close();
                        }
                        else
                        {
                            applyLicenseUi(LicenseService.Instance.ValidateLicense(true));
                        }
                    }
                };

                // Only a successful redeem triggers revalidation; a cancelled dialog leaves the
                // section as it was.
                Action openRedeemAction = delegate
                {
                    using (RedeemVoucherForm dlg = new RedeemVoucherForm())
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            applyLicenseUi(LicenseService.Instance.ValidateLicense(true));
                        }
                    }
                };

                // The branches are tested in order, so a licence that is both server-licensed and
                // developer gets the server-licensed buttons.
                if (currentLic != null && currentLic.IsServerLicensed)
                {
                    PillButton btnSignOute = new PillButton { Text = "Sign Out / Release Seat...", Size = new Size(172, 32), Font = new Font("Segoe UI", 8.25f, FontStyle.Bold) };
                    // The account name falls back to the payload's u value when SignedInUsername
                    // is null; if both are null, the prompt omits the name.
                    string acctNamee = currentLic.SignedInUsername ?? (currentLic.Payload != null ? currentLic.Payload.u : null);
                    btnSignOute.Click += async delegate { await executeUnifiedSignOutAsync(acctNamee); };
                    addActionButton(btnSignOute);

                    PillButton btnSwitchOut = new PillButton { Text = "Switch Account...", Size = new Size(124, 32), Font = new Font("Segoe UI", 8.25f) };
                    btnSwitchOut.Click += delegate { openActivationAction(); };
                    addActionButton(btnSwitchOut);

                    PillButton btnSub = new PillButton { Text = "Subscription...", Size = new Size(116, 32), Font = new Font("Segoe UI", 8.25f) };
                    btnSub.Click += delegate { openPricingAction(currentLic.ServerUrl); };
                    addActionButton(btnSub);

                    PillButton btnRedeem = new PillButton
                    {
                        Text = "Redeem Voucher...",
                        Size = new Size(134, 32),
                        Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                        NormalBackColor = Color.FromArgb(239, 246, 255),
                        HoverBackColor = Color.FromArgb(219, 234, 254),
                        NormalForeColor = Color.FromArgb(29, 78, 216),
                        BorderColor = Color.FromArgb(191, 219, 254),
                        BorderWidth = 1f
                    };
                    btnRedeem.Click += delegate { openRedeemAction(); };
                    addActionButton(btnRedeem);
                }
                else if (currentLic != null && currentLic.State == LicenseState.SignedInNoDesktopSeat)
                {
                    PillButton btnSwitch2 = new PillButton { Text = "Switch Account...", Size = new Size(134, 32), Font = new Font("Segoe UI", 8.25f, FontStyle.Bold) };
                    btnSwitch2.Click += delegate { openActivationAction(); };
                    addActionButton(btnSwitch2);

                    PillButton btnSignOut2 = new PillButton { Text = "Sign Out", Size = new Size(92, 32), Font = new Font("Segoe UI", 8.25f) };
                    string acctName2 = currentLic.SignedInUsername;
                    btnSignOut2.Click += async delegate { await executeUnifiedSignOutAsync(acctName2); };
                    addActionButton(btnSignOut2);

                    PillButton btnPricing2 = new PillButton { Text = "Upgrade Plan...", Size = new Size(124, 32), Font = new Font("Segoe UI", 8.25f) };
                    btnPricing2.Click += delegate { openPricingAction(currentLic.ServerUrl); };
                    addActionButton(btnPricing2);

                    PillButton btnRedeem2 = new PillButton
                    {
                        Text = "Redeem Voucher...",
                        Size = new Size(138, 32),
                        Font = new Font("Segoe UI", 8.25f, FontStyle.Bold),
                        NormalBackColor = Color.FromArgb(239, 246, 255),
                        HoverBackColor = Color.FromArgb(219, 234, 254),
                        NormalForeColor = Color.FromArgb(29, 78, 216),
                        BorderColor = Color.FromArgb(191, 219, 254),
                        BorderWidth = 1f
                    };
                    btnRedeem2.Click += delegate { openRedeemAction(); };
                    addActionButton(btnRedeem2);
                }
                else if (currentLic != null && currentLic.IsDeveloper)
                {
                    PillButton btnSwitchDev = new PillButton { Text = "Switch Account / Key...", Size = new Size(165, 32), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
                    btnSwitchDev.Click += delegate { openActivationAction(); };
                    addActionButton(btnSwitchDev);

                    // A developer licence shows Sign Out only when it is signed in or a stored
                    // token remains to clear.
                    if (currentLic.IsSignedIn || LicenseService.LoadEncryptedToken() != null)
                    {
                        PillButton btnSignOutDev = new PillButton { Text = "Sign Out (Clear Token)...", Size = new Size(165, 32), Font = new Font("Segoe UI", 8.5f) };
                        string acctNameDev = currentLic.SignedInUsername;
                        btnSignOutDev.Click += async delegate { await executeUnifiedSignOutAsync(acctNameDev); };
                        addActionButton(btnSignOutDev);
                    }
                    PillButton btnPricingDev = new PillButton { Text = "Plans & Pricing...", Size = new Size(140, 32), Font = new Font("Segoe UI", 8.5f) };
                    btnPricingDev.Click += delegate { openPricingAction(currentLic.ServerUrl); };
                    addActionButton(btnPricingDev);
                }
                else
                {
                    // This branch covers null, signed-out and other unlicensed states; the main
                    // button reads Sign In / Activate only for SignedOut. Its widest set is 156 +
                    // 92 + 138 + 140 = 526 plus 32 of margin, 558 pixels.
                    PillButton btnSignIn = new PillButton { Text = currentLic != null && currentLic.State == LicenseState.SignedOut ? "Sign In / Activate..." : "Activate License...", Size = new Size(156, 32), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
                    btnSignIn.Click += delegate { openActivationAction(); };
                    addActionButton(btnSignIn);

                    if (currentLic != null && currentLic.IsSignedIn)
                    {
                        PillButton btnSignOut = new PillButton { Text = "Sign Out", Size = new Size(92, 32), Font = new Font("Segoe UI", 8.25f) };
                        string acctName = currentLic.SignedInUsername;
                        btnSignOut.Click += async delegate { await executeUnifiedSignOutAsync(acctName); };
                        addActionButton(btnSignOut);
                    }

                    PillButton btnPricing = new PillButton { Text = "Plans & Pricing...", Size = new Size(138, 32), Font = new Font("Segoe UI", 8.5f) };
                    // currentLic can be null in this branch, so the server URL is read with ?. and
                    // may reach openPricingAction as null.
                    btnPricing.Click += delegate { openPricingAction(currentLic?.ServerUrl); };
                    addActionButton(btnPricing);

                    PillButton btnRedeem = new PillButton
                    {
                        Text = "Redeem Voucher...",
                        Size = new Size(140, 32),
                        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                        NormalBackColor = Color.FromArgb(239, 246, 255),
                        HoverBackColor = Color.FromArgb(219, 234, 254),
                        NormalForeColor = Color.FromArgb(29, 78, 216),
                        BorderColor = Color.FromArgb(191, 219, 254),
                        BorderWidth = 1f
                    };
                    btnRedeem.Click += delegate { openRedeemAction(); };
                    addActionButton(btnRedeem);
                }
                pnlLicActions.ResumeLayout(true);
            };

            // Builds the licence section once now; later changes arrive through onLicenseChanged.
            applyLicenseUi(initialLic);

            // Uses the same guard-and-marshal pattern as onUpdateState: changes are applied on the
            // UI thread through BeginInvoke and dropped once the form is disposed.
            EventHandler<LicenseInfo> onLicenseChanged = (sender, updatedLic) =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    BeginInvoke(new Action(() => applyLicenseUi(updatedLic)));
                }
                catch { }
            };
            LicenseService.Instance.LicenseChanged += onLicenseChanged;
            FormClosed += (sender, ev) => LicenseService.Instance.LicenseChanged -= onLicenseChanged;

            pnl.Controls.Add(grpAbout);

            // Tops 306 and 428 follow the About group's bottom at 74 + 218 = 292 and the backup
            // group's bottom at 306 + 110 = 416, leaving gaps of 14 and 12 pixels.
            GroupBox grpBackup = CreateGroupBox("Backup && Configuration Profile", 306, 110);
            PillButton btnExport = new PillButton { Text = "Export Settings...", Location = new Point(18, 26), Size = new Size(150, 30) };
            btnExport.Click += BtnExportProfile_Click;
            PillButton btnImport = new PillButton { Text = "Import Settings...", Location = new Point(180, 26), Size = new Size(150, 30) };
            btnImport.Click += BtnImportProfile_Click;
            Label lblBackup = new Label
            {
                Text = "Export your settings profile to share standards with team members across different computers.",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.25f),
                Location = new Point(18, 64),
                Size = new Size(580, 36)
            };
            grpBackup.Controls.Add(btnExport);
            grpBackup.Controls.Add(btnImport);
            grpBackup.Controls.Add(lblBackup);
            pnl.Controls.Add(grpBackup);

            GroupBox grpReset = CreateGroupBox("Factory Reset", 428, 85);
            PillButton btnReset = new PillButton
            {
                Text = "Reset All Settings to Factory Defaults",
                Location = new Point(18, 24),
                Size = new Size(310, 32),
                NormalBackColor = Color.FromArgb(254, 242, 242),
                HoverBackColor = Color.FromArgb(254, 226, 226),
                NormalForeColor = Color.FromArgb(185, 28, 28),
                BorderColor = Color.FromArgb(254, 202, 202),
                BorderWidth = 1f
            };
            // Shares its handler with the footer's Reset Defaults button.
            btnReset.Click += BtnResetFactory_Click;
            grpReset.Controls.Add(btnReset);
            pnl.Controls.Add(grpReset);

            return pnl;
        }

        /// <summary>
        /// Copies the current control values into workingSettings, then has settingsService write
        /// them, unsaved edits included, to the chosen file. Any exception is shown in a dialog;
        /// cancelling the file dialog does nothing.
        /// </summary>
        private void BtnExportProfile_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog save = new SaveFileDialog())
            {
                save.Filter = "EVTAREL Settings (*.xml)|*.xml";
                save.FileName = "EVTAREL_Scheduler_Settings.xml";
                if (save.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        this.SaveUIToSettings(workingSettings);
                        settingsService.ExportToFile(save.FileName, workingSettings);
                        EvtarelCornerToast.ShowSuccess("Settings Exported", "Settings exported successfully.", this, 3400);
                    }
                    catch (Exception ex)
                    {
                        EvtarelLuxuryDialog.Show("Could not export settings:\n\n" + ex.Message, "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the chosen file through settingsService. On success, the form takes a fresh Clone
        /// of the service's Current and reloads every control, discarding unsaved edits in the
        /// form. If ImportFromFile throws, workingSettings and the controls stay as they were and
        /// the error is shown.
        /// </summary>
        private void BtnImportProfile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog open = new OpenFileDialog())
            {
                open.Filter = "EVTAREL Settings (*.xml)|*.xml";
                if (open.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        settingsService.ImportFromFile(open.FileName);
                        workingSettings = settingsService.Current.Clone();
                        LoadSettingsToUI();
                        EvtarelCornerToast.ShowSuccess("Settings Imported", "Settings imported and applied successfully.", this, 3400);
                    }
                    catch (Exception ex)
                    {
                        EvtarelLuxuryDialog.Show("Could not import settings:\n\n" + ex.Message, "EVTAREL Scheduler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces workingSettings with a new default AppSettings and reloads the controls. This
        /// handler never calls settingsService, so a Cancel after a reset leaves the service's
        /// settings untouched.
        /// </summary>
        private void BtnResetFactory_Click(object sender, EventArgs e)
        {
            if (EvtarelLuxuryDialog.Show("Are you sure you want to reset all EVTAREL Scheduler settings to factory defaults?", "Reset Settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                workingSettings = new AppSettings();
                LoadSettingsToUI();
                EvtarelCornerToast.ShowInfo("Settings Reset", "Settings reset to factory defaults. Click 'Save & Apply' to confirm.", this, 3200);
            }
        }

        /// <summary>
        /// Builds the bottom bar with Reset Defaults on the left and Cancel and Save &amp; Apply on
        /// the right. The Locations given here are only initial values, because layoutFooter
        /// recomputes them whenever the footer's size changes.
        /// </summary>
        private Panel CreateFooterPanel()
        {
            Panel footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                BackColor = navBgColor
            };

            footerPanel.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(navBorderColor, 1))
                {
                    e.Graphics.DrawLine(pen, 0, 0, footerPanel.Width, 0);
                }
            };

            PillButton btnReset = new PillButton
            {
                Text = "Reset Defaults",
                Location = new Point(16, 13),
                Size = new Size(130, 32),
                NormalBackColor = Color.FromArgb(241, 245, 249),
                HoverBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(71, 85, 105)
            };
            btnReset.Click += BtnResetFactory_Click;

            PillButton btnCancel = new PillButton
            {
                Text = "Cancel",
                Location = new Point(670, 13),
                Size = new Size(100, 32),
                NormalBackColor = Color.FromArgb(241, 245, 249),
                HoverBackColor = Color.FromArgb(226, 232, 240),
                NormalForeColor = Color.FromArgb(71, 85, 105)
            };
            // Cancel closes without touching settingsService; edits made since the last load live
            // only in workingSettings and are dropped with the form.
            btnCancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            PillButton btnSave = new PillButton
            {
                Text = "Save && Apply",
                Location = new Point(780, 13),
                Size = new Size(125, 32),
                NormalBackColor = Color.FromArgb(16, 124, 65),
                HoverBackColor = Color.FromArgb(21, 150, 80),
                NormalForeColor = Color.White
            };
            btnSave.Click += BtnSave_Click;

            footerPanel.Controls.Add(btnReset);
            footerPanel.Controls.Add(btnCancel);
            footerPanel.Controls.Add(btnSave);
            // Right-aligns Save, puts Cancel to its left and Reset at the left edge, and centres
            // all three vertically. With a 58-pixel footer and 32-pixel buttons, y = (58 - 32) / 2
            // = 13. If Scale returns 16 and 10 on a 920-pixel-wide footer, Save lands at 920 - 16
            // - 125 = 779 and Cancel at 779 - 10 - 100 = 669. Math.Max keeps y at least 4 on a
            // squeezed footer.
            Action layoutFooter = () =>
            {
                int pad = WinFormsDpiHelper.Scale(footerPanel, 16);
                int gap = WinFormsDpiHelper.Scale(footerPanel, 10);
                int y = Math.Max(4, (footerPanel.ClientSize.Height - btnSave.Height) / 2);
                btnReset.Location = new Point(pad, y);
                btnSave.Location = new Point(footerPanel.ClientSize.Width - pad - btnSave.Width, y);
                btnCancel.Location = new Point(btnSave.Left - gap - btnCancel.Width, y);
            };
            footerPanel.SizeChanged += (s, e) => layoutFooter();
            // Called once now because SizeChanged fires only on later size changes.
            layoutFooter();

            return footerPanel;
        }

        /// <summary>
        /// Copies the controls into workingSettings before saving, so the service receives every
        /// current value. The toast is anchored to the project window because this form closes
        /// right after.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            SaveUIToSettings(workingSettings);
            settingsService.Save(workingSettings);
            EvtarelCornerToast.ShowSuccess("Settings Saved", "EVTAREL Scheduler settings saved and applied.", WindowWrapper.GetProjectWindow(), 3400);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Adds a bold title at top and a subtitle 32 pixels below it in a fixed 660×36 box, so
        /// long text wraps onto two lines instead of widening the panel. Every caller passes top 0,
        /// which is why groups start at 74.
        /// </summary>
        private void AddSectionHeader(Panel parent, string title, string subtitle, int top)
        {
            Label lblT = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(4, top),
                AutoSize = true
            };
            Label lblS = new Label
            {
                Text = subtitle,
                Font = new Font("Segoe UI", 8.75F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(4, top + 32),
                Size = new Size(660, 36),
                AutoSize = false
            };
            parent.Controls.Add(lblT);
            parent.Controls.Add(lblS);
        }

        /// <summary>
        /// All groups share a left offset of 4 and a width of 630 and differ only in top and
        /// height, which each caller picks. The bold font is inherited by any child control that
        /// sets no Font of its own, which is why most labels and inputs set a regular font
        /// explicitly.
        /// </summary>
        private GroupBox CreateGroupBox(string title, int top, int height)
        {
            return new GroupBox
            {
                Text = title,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                Location = new Point(4, top),
                Size = new Size(630, height)
            };
        }

        /// <summary>
        /// Writes every field of workingSettings into the controls. It is the inverse of
        /// SaveUIToSettings, and the two must cover the same fields. It runs after construction,
        /// import and reset. A null workingSettings leaves the controls unchanged.
        /// </summary>
        private void LoadSettingsToUI()
        {
            if (workingSettings == null)
            {
                return;
            }

            // Set inside try/finally so an exception partway through still clears the flag; if it
            // stayed set, the soundscape checkbox would never play its preview again.
            _isLoadingSettingsUi = true;
            try
            {
                cboWeekAnchor.SelectedItem = workingSettings.General.DefaultWeekAnchor;
                // A stored value that is neither W1 nor W0 leaves both buttons unchecked, and
                // SaveUIToSettings then writes W1.
                rdoW1.Checked = workingSettings.General.DefaultStartWeek == StartWeekOption.W1;
                rdoW0.Checked = workingSettings.General.DefaultStartWeek == StartWeekOption.W0;
                if (cboDateFormat.Items.Contains(workingSettings.General.DateFormat))
                {
                    cboDateFormat.SelectedItem = workingSettings.General.DateFormat;
                }
                else
                {
                    cboDateFormat.SelectedIndex = 0;
                }
                chkWarnMissingStatusDate.Checked = workingSettings.General.WarnMissingStatusDate;
                chkEnableSubtleSoundscape.Checked = workingSettings.General.EnableSubtleSoundscape;

                rdoWeightDuration.Checked = workingSettings.SCurve.DefaultWeightingMode == WeightingModePreference.Duration;
                rdoWeightCost.Checked = workingSettings.SCurve.DefaultWeightingMode == WeightingModePreference.Cost;
                rdoWeightWork.Checked = workingSettings.SCurve.DefaultWeightingMode == WeightingModePreference.Work;
                chkShowDataLabels.Checked = workingSettings.SCurve.ShowDataLabelsByDefault;
                chkShowTargetLine.Checked = workingSettings.SCurve.ShowTargetLine;

                txtCompanyHeader.Text = workingSettings.ExcelExport.CompanyHeader ?? string.Empty;
                txtReportSubtitle.Text = workingSettings.ExcelExport.ReportSubtitle ?? string.Empty;
                rdoExportProjectFolder.Checked = workingSettings.ExcelExport.DefaultExportFolderMode == ExportFolderMode.ProjectFolder;
                rdoExportCustomFolder.Checked = workingSettings.ExcelExport.DefaultExportFolderMode == ExportFolderMode.CustomFolder;
                txtCustomExportFolder.Text = workingSettings.ExcelExport.CustomExportDirectory ?? string.Empty;
                // Set explicitly because assigning Checked its current value raises no
                // CheckedChanged, so the radio handlers cannot be relied on to sync these
                // controls.
                txtCustomExportFolder.Enabled = rdoExportCustomFolder.Checked;
                btnBrowseExportFolder.Enabled = rdoExportCustomFolder.Checked;

                rdoAutoOpenAsk.Checked = workingSettings.ExcelExport.AutoOpenExcel == AutoOpenPreference.AskEachTime;
                rdoAutoOpenAlways.Checked = workingSettings.ExcelExport.AutoOpenExcel == AutoOpenPreference.AlwaysOpen;
                rdoAutoOpenNever.Checked = workingSettings.ExcelExport.AutoOpenExcel == AutoOpenPreference.NeverOpen;

                chkIncludeIncrement.Checked = workingSettings.ExcelExport.IncludeIncrementSheet;
                chkIncludeOverdue.Checked = workingSettings.ExcelExport.IncludeOverdueSheet;
                chkIncludeNextMonthly.Checked = workingSettings.ExcelExport.IncludeNextMonthlySheet;
                chkAutoHideSCurve.Checked = workingSettings.ExcelExport.AutoHideSCurveSheet;

                chkEnableHighDuration.Checked = workingSettings.HealthAudit.EnableHighDurationCheck;
                // Clamps before assigning because NumericUpDown.Value throws for values outside
                // Minimum to Maximum: a stored 500 becomes 365 and a stored 0 becomes 1.
                numHighDurationDays.Value = Math.Max(numHighDurationDays.Minimum, Math.Min(numHighDurationDays.Maximum, workingSettings.HealthAudit.HighDurationDays));
                // Set directly for the same reason as the folder controls: the checkbox handler
                // runs only on an actual change.
                flowDur.Enabled = chkEnableHighDuration.Checked;

                chkEnableHighFloat.Checked = workingSettings.HealthAudit.EnableHighFloatCheck;
                numHighFloatDays.Value = Math.Max(numHighFloatDays.Minimum, Math.Min(numHighFloatDays.Maximum, workingSettings.HealthAudit.HighFloatDays));
                flowFloat.Enabled = chkEnableHighFloat.Checked;

                chkEnableMaxLag.Checked = workingSettings.HealthAudit.EnableMaxLagCheck;
                numMaxLagDays.Value = Math.Max(numMaxLagDays.Minimum, Math.Min(numMaxLagDays.Maximum, workingSettings.HealthAudit.MaxLagDays));
                flowLag.Enabled = chkEnableMaxLag.Checked;

                chkIgnoreSummaryLogic.Checked = workingSettings.HealthAudit.IgnoreSummaryForLogic;
                chkIgnoreMilestonesPredecessor.Checked = workingSettings.HealthAudit.IgnoreMilestonesForPredecessors;

                chkAutoCheckFormulas.Checked = workingSettings.CustomFields.AutoCheckOnOpen;

                // When Automation is null, the automation controls keep whatever they last showed;
                // SaveUIToSettings creates the section on the next save.
                if (workingSettings.Automation != null)
                {
                    chkEnableBeforeSave.Checked = workingSettings.Automation.EnableBeforeSaveCheck;
                    chkCheckMissingStatusDateOnSave.Checked = workingSettings.Automation.CheckMissingStatusDateOnSave;
                    chkCheckFormulasOnSave.Checked = workingSettings.Automation.CheckFormulasOnSave;
                    chkCheckCriticalHealthOnSave.Checked = workingSettings.Automation.CheckCriticalHealthOnSave;
                    chkAutoRefreshTaskPaneOnCalculate.Checked = workingSettings.Automation.AutoRefreshTaskPaneOnCalculate;
                    chkAutoShowTaskPaneOnStartup.Checked = workingSettings.Automation.AutoShowTaskPaneOnStartup;
                    chkCheckMissingStatusDateOnSave.Enabled = chkEnableBeforeSave.Checked;
                    chkCheckFormulasOnSave.Enabled = chkEnableBeforeSave.Checked;
                    chkCheckCriticalHealthOnSave.Enabled = chkEnableBeforeSave.Checked;
                }
            }
            finally
            {
                _isLoadingSettingsUi = false;
            }
        }

        /// <summary>
        /// Reads every control into target, the inverse of LoadSettingsToUI. Radio groups are read
        /// by testing the non-default buttons first, so a group with nothing checked saves its
        /// default: W1, Duration, ProjectFolder or AskEachTime. Text fields are trimmed. A null
        /// target is ignored.
        /// </summary>
        private void SaveUIToSettings(AppSettings target)
        {
            if (target == null)
            {
                return;
            }

            // Leaves the anchor unchanged when nothing is selected.
            if (cboWeekAnchor.SelectedItem is DayOfWeek day)
            {
                target.General.DefaultWeekAnchor = day;
            }
            target.General.DefaultStartWeek = rdoW0.Checked ? StartWeekOption.W0 : StartWeekOption.W1;
            target.General.DateFormat = cboDateFormat.SelectedItem?.ToString() ?? "dd-MMM-yyyy";
            target.General.WarnMissingStatusDate = chkWarnMissingStatusDate.Checked;
            target.General.EnableSubtleSoundscape = chkEnableSubtleSoundscape.Checked;

            if (rdoWeightCost.Checked)
            {
                target.SCurve.DefaultWeightingMode = WeightingModePreference.Cost;
            }
            else if (rdoWeightWork.Checked)
            {
                target.SCurve.DefaultWeightingMode = WeightingModePreference.Work;
            }
            else
            {
                target.SCurve.DefaultWeightingMode = WeightingModePreference.Duration;
            }

            target.SCurve.ShowDataLabelsByDefault = chkShowDataLabels.Checked;
            target.SCurve.ShowTargetLine = chkShowTargetLine.Checked;

            target.ExcelExport.CompanyHeader = txtCompanyHeader.Text.Trim();
            target.ExcelExport.ReportSubtitle = txtReportSubtitle.Text.Trim();
            target.ExcelExport.DefaultExportFolderMode = rdoExportCustomFolder.Checked ? ExportFolderMode.CustomFolder : ExportFolderMode.ProjectFolder;
            target.ExcelExport.CustomExportDirectory = txtCustomExportFolder.Text.Trim();

            if (rdoAutoOpenAlways.Checked)
            {
                target.ExcelExport.AutoOpenExcel = AutoOpenPreference.AlwaysOpen;
            }
            else if (rdoAutoOpenNever.Checked)
            {
                target.ExcelExport.AutoOpenExcel = AutoOpenPreference.NeverOpen;
            }
            else
            {
                target.ExcelExport.AutoOpenExcel = AutoOpenPreference.AskEachTime;
            }

            target.ExcelExport.IncludeIncrementSheet = chkIncludeIncrement.Checked;
            target.ExcelExport.IncludeOverdueSheet = chkIncludeOverdue.Checked;
            target.ExcelExport.IncludeNextMonthlySheet = chkIncludeNextMonthly.Checked;
            target.ExcelExport.AutoHideSCurveSheet = chkAutoHideSCurve.Checked;

            target.HealthAudit.EnableHighDurationCheck = chkEnableHighDuration.Checked;
            // The number boxes keep the default of no decimal places, so the cast to int keeps the
            // value shown.
            target.HealthAudit.HighDurationDays = (int)numHighDurationDays.Value;
            target.HealthAudit.EnableHighFloatCheck = chkEnableHighFloat.Checked;
            target.HealthAudit.HighFloatDays = (int)numHighFloatDays.Value;
            target.HealthAudit.EnableMaxLagCheck = chkEnableMaxLag.Checked;
            target.HealthAudit.MaxLagDays = (int)numMaxLagDays.Value;
            target.HealthAudit.IgnoreSummaryForLogic = chkIgnoreSummaryLogic.Checked;
            target.HealthAudit.IgnoreMilestonesForPredecessors = chkIgnoreMilestonesPredecessor.Checked;

            target.CustomFields.AutoCheckOnOpen = chkAutoCheckFormulas.Checked;

            // Created here when absent, so the automation checkboxes are always written out.
            if (target.Automation == null)
            {
                target.Automation = new AutomationSettings();
            }
            target.Automation.EnableBeforeSaveCheck = chkEnableBeforeSave.Checked;
            target.Automation.CheckMissingStatusDateOnSave = chkCheckMissingStatusDateOnSave.Checked;
            target.Automation.CheckFormulasOnSave = chkCheckFormulasOnSave.Checked;
            target.Automation.CheckCriticalHealthOnSave = chkCheckCriticalHealthOnSave.Checked;
            target.Automation.AutoRefreshTaskPaneOnCalculate = chkAutoRefreshTaskPaneOnCalculate.Checked;
            target.Automation.AutoShowTaskPaneOnStartup = chkAutoShowTaskPaneOnStartup.Checked;
        }
    }
}
