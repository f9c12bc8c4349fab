/*
 * The options dialog of the S-curve exports: period frequency and anchors, the outline deck with
 * its work packages (when the S-curve is in outline mode), and the delivery insights look-ahead
 * window. OK fills Options.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.UI
{
    public class ExportOptionsForm : Form
    {
        private readonly ComboBox _frequency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        private readonly ComboBox _weeklyAnchor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        private readonly NumericUpDown _monthlyAnchor = new NumericUpDown { Minimum = 1, Maximum = 31, Width = 60 };
        private readonly CheckBox _outlineDeck = new CheckBox { Text = "Outline deck (one curve per work package)", AutoSize = true };
        private readonly CheckedListBox _outlineScopes = new CheckedListBox { CheckOnClick = true, Height = 110, Width = 400 };
        private readonly CheckBox _insights = new CheckBox { Text = "Delivery insights (look-ahead)", AutoSize = true };
        private readonly DateTimePicker _lookStart = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120 };
        private readonly DateTimePicker _lookEnd = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120 };
        private readonly ComboBox _activityType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        private readonly StartWeekOption _weekStart;
        private readonly StartMonthOption _monthStart;
        private readonly int _outlineLevel;

        public ExportOptionsForm(DayOfWeek weeklyAnchor, StartWeekOption weekStart, int monthlyAnchor, StartMonthOption monthStart,
            ProjectSnapshot snapshot, SCurveFrequency frequency, List<WorkPackageScope> outlineScopes, int outlineLevel)
        {
            _weekStart = weekStart;
            _monthStart = monthStart;
            _outlineLevel = outlineLevel;
            Text = "Export Options";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = EvtarelDesignTokens.GreyElevated;
            Font = new Font("Segoe UI", 9F);
            WinFormsDpiHelper.ConfigureDpiContainer(this);

            _frequency.Items.AddRange(new object[] { SCurveFrequency.Weekly, SCurveFrequency.Monthly });
            _frequency.SelectedItem = frequency;
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek))) _weeklyAnchor.Items.Add(day);
            _weeklyAnchor.SelectedItem = weeklyAnchor;
            _monthlyAnchor.Value = Math.Max(1, Math.Min(31, monthlyAnchor));
            _activityType.Items.AddRange(new object[] { "all", "critical", "starting", "finishing", "in progress" });
            _activityType.SelectedIndex = 0;
            DateTime status = (snapshot?.StatusDate ?? DateTime.Today).Date;
            _lookStart.Value = status;
            _lookEnd.Value = status.AddDays(14);

            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16), AutoScroll = true };
            layout.Controls.Add(Row("Frequency", _frequency));
            layout.Controls.Add(Row("Week anchor", _weeklyAnchor));
            layout.Controls.Add(Row("Month anchor day", _monthlyAnchor));
            bool hasScopes = outlineScopes != null && outlineScopes.Count > 0;
            if (hasScopes)
            {
                foreach (var scope in outlineScopes.Where(s => s != null && s.IsInScope)) _outlineScopes.Items.Add(scope, true);
                layout.Controls.Add(_outlineDeck);
                layout.Controls.Add(_outlineScopes);
            }
            layout.Controls.Add(_insights);
            layout.Controls.Add(Row("Look-ahead from", _lookStart));
            layout.Controls.Add(Row("to", _lookEnd));
            layout.Controls.Add(Row("Activities", _activityType));

            var ok = new PillButton { Text = "Export", DialogResult = DialogResult.OK, Size = new Size(96, 32) };
            var cancel = new PillButton
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Size = new Size(96, 32),
                NormalBackColor = EvtarelDesignTokens.GreyElevated,
                HoverBackColor = EvtarelDesignTokens.GreyDivider,
                PressedBackColor = EvtarelDesignTokens.GreyBorder,
                NormalForeColor = EvtarelDesignTokens.GreyPrimary,
                BorderColor = EvtarelDesignTokens.GreyBorderStrong,
                BorderWidth = 1f
            };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 52, Padding = new Padding(10) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(layout);
            Controls.Add(buttons);
            ClientSize = new Size(460, hasScopes ? 520 : 380);
            ok.Click += (s, e) => Options = BuildOptions();
        }

        public ExportOptions Options { get; private set; }

        private static Control Row(string label, Control input)
        {
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 2, 0, 2) };
            row.Controls.Add(new Label { Text = label, Width = 130, TextAlign = ContentAlignment.MiddleLeft, Height = 26 });
            row.Controls.Add(input);
            return row;
        }

        private ExportOptions BuildOptions()
        {
            var scopes = _outlineScopes.CheckedItems.Cast<WorkPackageScope>().ToList();
            string activity = Convert.ToString(_activityType.SelectedItem) ?? "all";
            return new ExportOptions
            {
                Frequency = _frequency.SelectedItem is SCurveFrequency f ? f : SCurveFrequency.Weekly,
                WeeklyAnchorDay = _weeklyAnchor.SelectedItem is DayOfWeek d ? d : DayOfWeek.Thursday,
                WeekNumbering = _weekStart,
                MonthlyAnchorDay = (int)_monthlyAnchor.Value,
                MonthStart = _monthStart,
                ExportOutlinePptx = _outlineDeck.Checked && scopes.Count > 0,
                OutlineScopes = scopes,
                OutlineExportLevel = _outlineLevel,
                DeliveryInsights = _insights.Checked,
                LookAheadFilter = new LookAheadFilterOptions
                {
                    StartDate = _lookStart.Value.Date,
                    EndDate = _lookEnd.Value.Date,
                    ActivityType = activity,
                    LookAheadTypes = new List<string> { activity },
                    WorkPackageScopes = scopes
                }
            };
        }
    }
}
