/*
 * Drives a modal editor for a to-do. OpenForDraft loads a draft, or a blank form when the draft is
 * null, into private fields and controls, and click and selection handlers then update those
 * fields. BtnSaveCreateTodo_Click builds a new DiscussTodoDraft from the fields and hands it to
 * whoever handles SaveRequested. The due date and the reminder are each kept as a preset string
 * plus a custom date, and they are only turned into an ISO date or Unix milliseconds when
 * resolved. Every change that can affect the schedule reruns ValidateScheduleAndUpdateSaveState,
 * which enables or disables Save. One popup calendar serves both dates, and _calendarTarget
 * decides which of the two a pick writes to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class CreateTodoOverlayControl : UserControl
{
    /// <summary>
    /// Items for CmbTodoCategory. OpenForDraft falls back to "General" when the normalized category
    /// matches none of these, compared case-insensitively.
    /// </summary>
    private static readonly IReadOnlyList<string> CategoryOptions =
        new[] { "Site", "Planning", "Inspection", "Meeting", "General" };

    /// <summary>
    /// Pairs each rule code with its label. Entry 0 ("NONE") is the default selection and the
    /// fallback when a draft's rule matches no entry.
    /// </summary>
    private static readonly IReadOnlyList<DiscussTodoRecurrenceOption> RecurrenceOptions =
        new[]
        {
            new DiscussTodoRecurrenceOption("NONE", "None"),
            new DiscussTodoRecurrenceOption("DAILY", "Daily"),
            new DiscussTodoRecurrenceOption("WEEKDAYS", "Weekdays"),
            new DiscussTodoRecurrenceOption("WEEKLY", "Weekly"),
            new DiscussTodoRecurrenceOption("MONTHLY", "Monthly")
        };

    /// <summary>
    /// Raised by a backdrop click, by the close and cancel buttons, and after a successful save.
    /// The control never hides itself; the host must do it.
    /// </summary>
    public event Action? CloseRequested;
    /// <summary>
    /// The overlay closes only when this handler's task yields true. With no handler attached, Save
    /// does nothing beyond re-enabling its button.
    /// </summary>
    public event Func<DiscussTodoDraft, Task<bool>>? SaveRequested;

    /// <summary>
    /// Empty means create mode. Both ids are copied back unchanged into the saved draft.
    /// </summary>
    private string _editingLocalId = string.Empty;
    private int? _editingServerId;
    /// <summary>
    /// Holds one of the due-date buttons' Tag values: TODAY, TOMORROW, NEXT_WEEK, NONE or CUSTOM.
    /// Only CUSTOM reads _customDueDate.
    /// </summary>
    private string _duePreset = "TODAY";
    private DateTime _customDueDate = DateTime.Today;
    private string _priority = "HIGH";
    /// <summary>
    /// Holds a reminder button's Tag value: NONE, IN_1H, TODAY_17 or TOMORROW_17, TOMORROW_8, or
    /// CUSTOM. CUSTOM combines _customReminderDate with the hour and minute combo boxes.
    /// </summary>
    private string _reminderPreset = "NONE";
    private DateTime _customReminderDate = DateTime.Today.AddDays(1);
    private string _category = "Site";
    private string _recurrence = "NONE";
    /// <summary>
    /// Set on each open when the local hour is 17 or later. In that case the 5 PM button is
    /// retargeted to tomorrow.
    /// </summary>
    private bool _isEveningAfterFivePm;
    /// <summary>
    /// True while code fills or selects combo items, so that SelectionChanged handlers neither
    /// overwrite fields nor validate halfway through a load.
    /// </summary>
    private bool _suppressUiEvents;
    /// <summary>
    /// The 42 day buttons are created on the first render and reused afterwards; later renders only
    /// restyle them.
    /// </summary>
    private bool _calendarButtonsInitialized;
    /// <summary>
    /// Either "DUE" or "REMINDER". It decides which date the calendar highlights and which field a
    /// picked day updates.
    /// </summary>
    private string _calendarTarget = "DUE";
    private int _calYear = DateTime.Today.Year;
    private int _calMonth = DateTime.Today.Month;
    /// <summary>
    /// Six rows of seven days, matching the 6×7 GridCalDays. A month of 31 days starting on a
    /// Sunday needs 6 leading cells plus 31, which is 37, so every month fits.
    /// </summary>
    private readonly Button[] _calendarDayButtons = new Button[42];

    /// <summary>Marks a calendar cell button as the selected day.</summary>
    public static readonly DependencyProperty IsSelectedDayProperty =
        DependencyProperty.RegisterAttached(
            "IsSelectedDay",
            typeof(bool),
            typeof(CreateTodoOverlayControl),
            new PropertyMetadata(false));

    /// <summary>
    /// RenderLuxuryCalendarGrid sets this on each day cell, alongside the brushes it assigns
    /// directly.
    /// </summary>
    public static bool GetIsSelectedDay(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsSelectedDayProperty);
    }

    public static void SetIsSelectedDay(DependencyObject obj, bool value)
    {
        obj.SetValue(IsSelectedDayProperty, value);
    }

    /// <summary>
    /// The hour items are "00" to "23". Category and recurrence are selected under suppression, so
    /// their handlers don't normalize or validate while the control is being built, and the fields
    /// keep their initializer values.
    /// </summary>
    public CreateTodoOverlayControl()
    {
        InitializeComponent();
        for (var hour = 0; hour < 24; hour++)
        {
            CmbCustomReminderHour.Items.Add(hour.ToString("00", CultureInfo.InvariantCulture));
        }
        PopulateReminderMinuteItems(null);
        _suppressUiEvents = true;
        try
        {
            CmbTodoCategory.ItemsSource = CategoryOptions;
            CmbTodoCategory.SelectedItem = "Site";
            CmbTodoRecurrence.ItemsSource = RecurrenceOptions;
            CmbTodoRecurrence.SelectedIndex = 0;
        }
        finally
        {
            _suppressUiEvents = false;
        }
    }

    /// <summary>
    /// Builds minute choices in 5-minute steps ("00" to "55", 12 items) and adds exactMinute when
    /// it falls between steps, so a stored 09:07 shows "07" between "05" and "10". The SortedSet
    /// keeps the order and ignores a minute that is already a multiple of 5. Callers select the
    /// hour and minute after calling this.
    /// </summary>
    private void PopulateReminderMinuteItems(int? exactMinute)
    {
        var minutes = new SortedSet<int>();
        for (var m = 0; m < 60; m += 5)
        {
            minutes.Add(m);
        }
        if (exactMinute is >= 0 and < 60)
        {
            minutes.Add(exactMinute.Value);
        }
        CmbCustomReminderMinute.ItemsSource = minutes
            .Select(m => m.ToString("00", CultureInfo.InvariantCulture))
            .ToList();
    }

    /// <summary>
    /// Resets every field from the draft on each open. A null draft gives due NONE, reminder NONE,
    /// priority HIGH, category Site and rule NONE. Everything is loaded under suppression, and then
    /// chip styles and validation run once.
    /// </summary>
    internal void OpenForDraft(DiscussTodoDraft? draft, IReadOnlyList<DiscussTodoProjectOption>? projects)
    {
        PopLuxuryCalendar.IsOpen = false;
        _suppressUiEvents = true;
        try
        {
            _editingLocalId = draft?.EditingLocalId ?? string.Empty;
            _editingServerId = draft?.EditingServerId;
            // Edit mode depends only on the local id; a server id alone keeps the create wording.
            var isEditMode = !string.IsNullOrWhiteSpace(_editingLocalId);

            TxtTodoModalHeading.Text = isEditMode ? "Edit To-Do" : "Create To-Do";
            BtnSaveCreateTodo.Content = isEditMode ? "Save Changes" : "Save To-Do";

            var now = DateTime.Now;
            // After 17:00, "Today 5 PM" would already be past, so the Tag changes to TOMORROW_17,
            // which BtnReminderPreset_Click copies into _reminderPreset.
            _isEveningAfterFivePm = now.Hour >= 17;
            if (_isEveningAfterFivePm)
            {
                BtnRem5pm.Content = "Tomorrow 5:00 PM";
                BtnRem5pm.Tag = "TOMORROW_17";
            }
            else
            {
                BtnRem5pm.Content = "Today 5:00 PM";
                BtnRem5pm.Tag = "TODAY_17";
            }

            // The preview box appears only for non-blank preview text. The sender is trimmed and a
            // leading @ is stripped, so both "@team" and "team" show as "From @team".
            if (!string.IsNullOrWhiteSpace(draft?.SourceMessagePreview))
            {
                var sender = (draft.SourceMessageSender ?? string.Empty).Trim().TrimStart('@');
                TxtSourceSenderLabel.Text = string.IsNullOrWhiteSpace(sender)
                    ? "From Discussion Message"
                    : $"From @{sender}";
                TxtSourcePreviewBody.Text = draft.SourceMessagePreview;
                BdrSourceMessagePreview.Visibility = Visibility.Visible;
            }
            else
            {
                BdrSourceMessagePreview.Visibility = Visibility.Collapsed;
            }

            TxtTodoTitle.Text = draft?.Title ?? string.Empty;
            TxtTodoNotes.Text = draft?.Description ?? string.Empty;
            TxtTitleValidationError.Visibility = Visibility.Collapsed;

            // The personal entry, with a null ProjectId, always comes first. Supplied projects
            // whose ProjectId is null or not positive are dropped.
            var projectItems = new List<DiscussTodoProjectOption> { new(null, "Personal (No Project)") };
            if (projects != null)
            {
                foreach (var project in projects)
                {
                    if (project.ProjectId is > 0)
                    {
                        projectItems.Add(project);
                    }
                }
            }
            // Keeps the draft's project selectable when it is missing from the supplied list,
            // labelled with its name or, failing that, "Project #42" for id 42.
            var draftPid = draft?.ProjectId;
            if (draftPid is > 0 && projectItems.All(o => o.ProjectId != draftPid))
            {
                var label = string.IsNullOrWhiteSpace(draft?.ProjectName)
                    ? $"Project #{draftPid.Value}"
                    : draft!.ProjectName!;
                projectItems.Add(new DiscussTodoProjectOption(draftPid, label));
            }

            CmbTodoProject.ItemsSource = projectItems;
            // When the draft or its ProjectId is null, null equals null and the personal entry is
            // selected.
            CmbTodoProject.SelectedItem =
                projectItems.FirstOrDefault(o => o.ProjectId == draft?.ProjectId) ?? projectItems[0];

            // A blank date maps to NONE. A parsed yyyy-MM-dd date maps back to a preset relative
            // to today: one day ahead becomes TOMORROW, seven days ahead NEXT_WEEK, and anything
            // else CUSTOM. An unparseable date falls back to TODAY.
            if (string.IsNullOrWhiteSpace(draft?.DueDate))
            {
                _duePreset = "NONE";
                _customDueDate = DateTime.Today;
            }
            else if (DateTime.TryParseExact(
                         draft.DueDate.Trim(),
                         "yyyy-MM-dd",
                         CultureInfo.InvariantCulture,
                         DateTimeStyles.None,
                         out var due))
            {
                // Stored even when a preset matches, so switching to Custom later opens the
                // calendar on this date.
                _customDueDate = due.Date;
                if (due.Date == DateTime.Today)
                {
                    _duePreset = "TODAY";
                }
                else if (due.Date == DateTime.Today.AddDays(1))
                {
                    _duePreset = "TOMORROW";
                }
                else if (due.Date == DateTime.Today.AddDays(7))
                {
                    _duePreset = "NEXT_WEEK";
                }
                else
                {
                    _duePreset = "CUSTOM";
                }
            }
            else
            {
                _duePreset = "TODAY";
                _customDueDate = DateTime.Today;
            }

            BtnPickDueDate.Visibility = _duePreset == "CUSTOM" ? Visibility.Visible : Visibility.Collapsed;
            UpdateDueDatePillLabel();

            // Missing values default before normalization. The combo selections below happen under
            // suppression, so their handlers cannot overwrite these fields.
            _priority = DiscussTodoRecurrenceHelper.NormalizePriority(draft?.Priority ?? "HIGH");
            _category = DiscussTodoRecurrenceHelper.NormalizeCategory(draft?.Category ?? "Site");
            _recurrence = DiscussTodoRecurrenceHelper.NormalizeRule(draft?.Recurrence ?? "NONE");
            CmbTodoCategory.SelectedItem =
                CategoryOptions.FirstOrDefault(c => string.Equals(c, _category, StringComparison.OrdinalIgnoreCase))
                ?? "General";
            CmbTodoRecurrence.SelectedItem =
                RecurrenceOptions.FirstOrDefault(r => string.Equals(r.Rule, _recurrence, StringComparison.OrdinalIgnoreCase))
                ?? RecurrenceOptions[0];

            var draftReminderMs = draft?.ReminderTimeUtcMs;
            // A positive stored reminder reopens as CUSTOM in local time. For 14:07 local the date
            // is kept, the hour shows "14", and "07" is added to the minute list.
            if (draftReminderMs is > 0)
            {
                var remLocal = DateTimeOffset.FromUnixTimeMilliseconds(draftReminderMs.Value).ToLocalTime().DateTime;
                _reminderPreset = "CUSTOM";
                _customReminderDate = remLocal.Date;
                PopulateReminderMinuteItems(remLocal.Minute);
                CmbCustomReminderHour.SelectedItem = remLocal.Hour.ToString("00", CultureInfo.InvariantCulture);
                CmbCustomReminderMinute.SelectedItem = remLocal.Minute.ToString("00", CultureInfo.InvariantCulture);
                PnlCustomReminderPicker.Visibility = Visibility.Visible;
            }
            else
            {
                // Without a reminder, the hidden custom picker is prefilled one hour ahead with
                // the minute rounded down to a 5-minute step: at 10:43 it shows 11:40, since 43 /
                // 5 * 5 = 40.
                _reminderPreset = "NONE";
                var dt = DateTime.Now.AddHours(1);
                _customReminderDate = dt.Date;
                PopulateReminderMinuteItems(null);
                CmbCustomReminderHour.SelectedItem = dt.Hour.ToString("00", CultureInfo.InvariantCulture);
                CmbCustomReminderMinute.SelectedItem = ((dt.Minute / 5) * 5).ToString("00", CultureInfo.InvariantCulture);
                PnlCustomReminderPicker.Visibility = Visibility.Collapsed;
            }

            UpdateReminderDatePillLabel();
        }
        finally
        {
            _suppressUiEvents = false;
        }

        // These run after suppression ends and read the fields just loaded.
        RefreshSelectionChipStyles();
        ValidateScheduleAndUpdateSaveState();

        // Focus is queued on the dispatcher, so it runs after this method returns, and the caret
        // lands at the end of the existing title.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            TxtTodoTitle.Focus();
            TxtTodoTitle.CaretIndex = TxtTodoTitle.Text.Length;
        }), DispatcherPriority.Input);
    }

    private void UpdateDueDatePillLabel()
    {
        // Uses the invariant culture, so the label reads the same under any UI culture.
        TxtPickDueDateLabel.Text = _customDueDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    }

    private void UpdateReminderDatePillLabel()
    {
        TxtPickReminderDateLabel.Text = _customReminderDate.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The presets are resolved against today at the time of the call. TOMORROW is therefore
    /// computed at save time, not when the button was clicked. NONE and unknown presets give null.
    /// </summary>
    private string? ResolveSelectedDueDateIso()
    {
        return _duePreset switch
        {
            "TODAY" => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "TOMORROW" => DateTime.Today.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "NEXT_WEEK" => DateTime.Today.AddDays(7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "CUSTOM" => _customDueDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => null
        };
    }

    /// <summary>
    /// Converts the reminder preset to Unix milliseconds using the local offset. NONE and unknown
    /// presets give null, IN_1H gives exactly one hour from now, and the TOMORROW presets give
    /// fixed local clock times tomorrow.
    /// </summary>
    private long? ResolveSelectedReminderUtcMs()
    {
        var nowUtcOffset = DateTimeOffset.Now;

        switch (_reminderPreset)
        {
            case "NONE":
                return null;
            case "IN_1H":
                var val1h = nowUtcOffset.AddHours(1);
                return val1h.ToUnixTimeMilliseconds();
            case "TODAY_17":
                var todayClock = DateTime.Today.AddHours(17);
                // Once 17:00 today has passed and the rule is one-off, this returns that past
                // instant so that validation shows the warning. OpenForDraft retargets the button
                // after 17:00, so this mainly happens when the dialog stays open across 17:00.
                if (todayClock <= nowUtcOffset.LocalDateTime && !DiscussTodoRecurrenceHelper.IsRecurring(_recurrence))
                {
                    return new DateTimeOffset(todayClock).ToUnixTimeMilliseconds();
                }

                // Passes 17:00, the ISO due date (null when there is none), the rule and the same
                // "now" to the helper, and returns its result unchecked.
                return DiscussTodoRecurrenceHelper.CalculateInitialReminderUtcMs(17, 0, ResolveSelectedDueDateIso(), _recurrence, nowUtcOffset);
            case "TOMORROW_17":
                var tom17 = DateTime.Today.AddDays(1).AddHours(17);
                return new DateTimeOffset(tom17).ToUnixTimeMilliseconds();
            case "TOMORROW_8":
                var tom8 = DateTime.Today.AddDays(1).AddHours(8);
                return new DateTimeOffset(tom8).ToUnixTimeMilliseconds();
            case "CUSTOM":
                var targetDate = _customReminderDate.Date;
                // SelectedItem is a string such as "09". With no selection, TryParse fails and the
                // time falls back to 09:00.
                var hour = int.TryParse(CmbCustomReminderHour.SelectedItem as string, out var h) ? h : 9;
                var minute = int.TryParse(CmbCustomReminderMinute.SelectedItem as string, out var m) ? m : 0;
                var localTarget = new DateTime(targetDate.Year, targetDate.Month, targetDate.Day, hour, minute, 0, DateTimeKind.Local);
                var val = new DateTimeOffset(localTarget);
                return val.ToUnixTimeMilliseconds();
            default:
                return null;
        }
    }

    /// <summary>
    /// Only a one-off reminder at or before the current instant is invalid; no reminder, or any
    /// recurring rule, always passes. The warning and Save's enabled state are set together, and
    /// the same result is returned for the save path.
    /// </summary>
    private bool ValidateScheduleAndUpdateSaveState()
    {
        var rem = ResolveSelectedReminderUtcMs();
        var invalid = rem is not null
                      && !DiscussTodoRecurrenceHelper.IsRecurring(_recurrence)
                      && rem.Value <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        TxtReminderPastWarning.Visibility = invalid ? Visibility.Visible : Visibility.Collapsed;
        BtnSaveCreateTodo.IsEnabled = !invalid;
        return !invalid;
    }

    private void RefreshSelectionChipStyles()
    {
        // If either base style is missing, every button keeps its current style.
        if (TryFindResource("TodoModalChipStyle") is not Style chip
            || TryFindResource("TodoModalActiveSoftBlueStyle") is not Style active)
        {
            return;
        }

        Style dueTodayStyle = _duePreset == "TODAY" ? active : chip;
        BtnDueToday.Style = dueTodayStyle;
        BtnDueTomorrow.Style = _duePreset == "TOMORROW" ? active : chip;
        BtnDueNextWeek.Style = _duePreset == "NEXT_WEEK" ? active : chip;
        BtnDueNone.Style = _duePreset == "NONE" ? active : chip;
        BtnDueCustom.Style = _duePreset == "CUSTOM" ? active : chip;

        var urgentActive = TryFindResource("TodoPrioUrgentActiveStyle") as Style;
        var highActive = TryFindResource("TodoPrioHighActiveStyle") as Style;
        var mediumActive = TryFindResource("TodoPrioMediumActiveStyle") as Style;
        var lowActive = TryFindResource("TodoPrioLowActiveStyle") as Style;

        // Each priority's own active style is optional and falls back to the shared active style.
        BtnPrioLow.Style = _priority == "LOW" ? lowActive ?? active : chip;
        BtnPrioMedium.Style = _priority == "MEDIUM" ? mediumActive ?? active : chip;
        BtnPrioHigh.Style = _priority == "HIGH" ? highActive ?? active : chip;
        BtnPrioUrgent.Style = _priority == "URGENT" ? urgentActive ?? active : chip;

        BtnRemNone.Style = _reminderPreset == "NONE" ? active : chip;
        BtnRem1h.Style = _reminderPreset == "IN_1H" ? active : chip;
        // Both 5 PM tags highlight this one button, because its Tag changes with the time of day.
        BtnRem5pm.Style = _reminderPreset == "TODAY_17" || _reminderPreset == "TOMORROW_17" ? active : chip;
        BtnRemTom8.Style = _reminderPreset == "TOMORROW_8" ? active : chip;
        BtnRemCustom.Style = _reminderPreset == "CUSTOM" ? active : chip;
    }

    internal void OpenCalendarPopupForTests(string target)
    {
        // Any target other than "REMINDER" opens on the due date, anchored to the due-date pill.
        OpenLuxuryCalendar(target, target == "REMINDER" ? BtnPickReminderDate : BtnPickDueDate);
    }

    /// <summary>
    /// Opens on the month of the date currently stored for that target, below placementTarget.
    /// </summary>
    private void OpenLuxuryCalendar(string target, UIElement placementTarget)
    {
        _calendarTarget = target;
        var basis = target == "REMINDER" ? _customReminderDate : _customDueDate;
        _calYear = basis.Year;
        _calMonth = basis.Month;
        RenderLuxuryCalendarGrid();
        PopLuxuryCalendar.PlacementTarget = placementTarget;
        PopLuxuryCalendar.IsOpen = true;
    }

    /// <summary>
    /// Fills 42 cells starting from the Monday on or before the 1st. The offset turns DayOfWeek
    /// (Sunday is 0) into a Monday-first index: a month starting on Sunday gets (0 + 6) % 7 = 6
    /// leading days, and one starting on Monday gets 0.
    /// </summary>
    private void RenderLuxuryCalendarGrid()
    {
        var firstOfMonth = new DateTime(_calYear, _calMonth, 1);
        TxtCalMonthYear.Text = firstOfMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
        var offset = ((int)firstOfMonth.DayOfWeek + 6) % 7;
        var gridStart = firstOfMonth.AddDays(-offset);
        var selectedForThisMode = (_calendarTarget == "REMINDER" ? _customReminderDate : _customDueDate).Date;
        var today = DateTime.Today;
        var brushAccent = ThemePalette.CreateBrush("Evtarel.Accent.BlueButton");
        var brushAccentFg = ThemePalette.CreateBrush("Evtarel.Text.OnAccent");
        var brushSoftBlue = ThemePalette.CreateBrush("Evtarel.Soft.BlueBg");
        var brushBorderBlue = ThemePalette.CreateBrush("Evtarel.Border.BlueMedium");
        var brushSoftBlueFg = ThemePalette.CreateBrush("Evtarel.Soft.BlueFg");
        var brushTextPrimary = ThemePalette.CreateBrush("Evtarel.Text.Primary");
        var brushTextSubtle = ThemePalette.CreateBrush("Evtarel.Text.Subtle");

        // Builds the cells once. The cell style is optional, and each cell carries its date in Tag
        // for CalendarDayCell_Click.
        if (!_calendarButtonsInitialized)
        {
            _calendarButtonsInitialized = true;
            var cellStyle = TryFindResource("CreateTodoCalendarDayButtonStyle") as Style;
            GridCalDays.Children.Clear();
            for (var idx = 0; idx < 42; idx++)
            {
                var btn = new Button();
                if (cellStyle is not null)
                {
                    btn.Style = cellStyle;
                }

                btn.Click += CalendarDayCell_Click;
                _calendarDayButtons[idx] = btn;
                GridCalDays.Children.Add(btn);
            }
        }

        for (var i = 0; i < 42; i++)
        {
            var cellDate = gridStart.AddDays(i);
            var inMonth = cellDate.Month == _calMonth && cellDate.Year == _calYear;
            var isSelected = cellDate.Date == selectedForThisMode;
            var isToday = cellDate.Date == today;

            var button = _calendarDayButtons[i];
            button.Content = cellDate.Day.ToString(CultureInfo.InvariantCulture);
            button.Tag = cellDate.Date;
            SetIsSelectedDay(button, isSelected);
            button.FontWeight = isSelected || isToday ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold;
            // Days outside the month are dimmed to 0.42 unless selected. Selected colours take
            // precedence over today's, and only an unselected today gets the 1px border.
            button.Opacity = isSelected ? 1.0 : inMonth ? 1.0 : 0.42;
            button.Background = isSelected ? brushAccent : isToday ? brushSoftBlue : Brushes.Transparent;
            button.BorderBrush = isSelected ? brushAccent : isToday ? brushBorderBlue : Brushes.Transparent;
            button.BorderThickness = isToday && !isSelected ? new Thickness(1) : new Thickness(0);
            button.Foreground = isSelected
                ? brushAccentFg
                : isToday
                    ? brushSoftBlueFg
                    : inMonth
                        ? brushTextPrimary
                        : brushTextSubtle;
        }
    }

    private void CalendarDayCell_Click(object sender, RoutedEventArgs e)
    {
        // Tag is the cell's date from the last render; anything else is ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not DateTime pickedDate)
        {
            return;
        }

        ApplyPickedCalendarDate(pickedDate);
    }

    /// <summary>
    /// A pick switches only the targeted field to CUSTOM and reveals its picker. The popup then
    /// closes, and styles and validation rerun because a picked reminder day may already be past.
    /// </summary>
    private void ApplyPickedCalendarDate(DateTime date)
    {
        if (_calendarTarget == "REMINDER")
        {
            _customReminderDate = date.Date;
            _reminderPreset = "CUSTOM";
            PnlCustomReminderPicker.Visibility = Visibility.Visible;
            UpdateReminderDatePillLabel();
        }
        else
        {
            _customDueDate = date.Date;
            _duePreset = "CUSTOM";
            BtnPickDueDate.Visibility = Visibility.Visible;
            UpdateDueDatePillLabel();
        }

        PopLuxuryCalendar.IsOpen = false;
        RefreshSelectionChipStyles();
        ValidateScheduleAndUpdateSaveState();
    }

    private void BtnPickDueDate_Click(object sender, RoutedEventArgs e)
    {
        OpenLuxuryCalendar("DUE", BtnPickDueDate);
    }

    private void BtnPickReminderDate_Click(object sender, RoutedEventArgs e)
    {
        OpenLuxuryCalendar("REMINDER", BtnPickReminderDate);
    }

    private void BtnCalPrevMonth_Click(object sender, RoutedEventArgs e)
    {
        // Stepping from the first of the month lets a step back from January land on December of
        // the previous year.
        var dt = new DateTime(_calYear, _calMonth, 1).AddMonths(-1);
        _calYear = dt.Year;
        _calMonth = dt.Month;
        RenderLuxuryCalendarGrid();
    }

    private void BtnCalNextMonth_Click(object sender, RoutedEventArgs e)
    {
        var dt = new DateTime(_calYear, _calMonth, 1).AddMonths(1);
        _calYear = dt.Year;
        _calMonth = dt.Month;
        RenderLuxuryCalendarGrid();
    }

    private void BtnCalQuickToday_Click(object sender, RoutedEventArgs e)
    {
        // The quick picks take the same path, so they set CUSTOM rather than the TODAY or TOMORROW
        // preset.
        ApplyPickedCalendarDate(DateTime.Today);
    }

    private void BtnCalQuickTomorrow_Click(object sender, RoutedEventArgs e)
    {
        ApplyPickedCalendarDate(DateTime.Today.AddDays(1));
    }

    internal void PlayOpenTransition()
    {
        DiscussMotionHelper.AnimateModalOpen(CreateTodoCard, CreateTodoOverlay, 8);
    }

    internal void ResetMotionState()
    {
        PopLuxuryCalendar.IsOpen = false;
        DiscussMotionHelper.ResetMotionState(CreateTodoCard, CreateTodoOverlay);
    }

    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press directly on the dimmed border closes the dialog; Card_MouseDown also marks
        // presses inside the card as handled.
        if (ReferenceEquals(e.OriginalSource, CreateTodoOverlay))
        {
            PopLuxuryCalendar.IsOpen = false;
            CloseRequested?.Invoke();
        }
    }

    private void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        PopLuxuryCalendar.IsOpen = false;
        CloseRequested?.Invoke();
    }

    private void TxtTodoTitle_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This only hides the error; the error is shown only by a save attempt.
        if (!string.IsNullOrWhiteSpace(TxtTodoTitle.Text))
        {
            TxtTitleValidationError.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Ctrl+Enter saves from anywhere. Plain Enter saves only from the title box, so Enter in the
    /// notes still adds a line. Nothing happens while the overlay border is hidden or while Save is
    /// disabled (a past reminder, or a save in progress).
    /// </summary>
    private void CreateTodoOverlayControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e is null || e.Handled || CreateTodoOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        var ctrlEnter = e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var plainEnter = e.Key == Key.Enter
                         && Keyboard.Modifiers == ModifierKeys.None
                         && ReferenceEquals(Keyboard.FocusedElement, TxtTodoTitle);

        if ((ctrlEnter || plainEnter) && BtnSaveCreateTodo.IsEnabled)
        {
            e.Handled = true;
            BtnSaveCreateTodo_Click(BtnSaveCreateTodo, new RoutedEventArgs());
        }
    }

    private void BtnDuePreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag)
        {
            return;
        }

        // _customDueDate is left alone, so choosing Custom again brings back the earlier pick.
        // Validation reruns because the due date feeds the TODAY_17 calculation.
        _duePreset = tag;
        BtnPickDueDate.Visibility = tag == "CUSTOM" ? Visibility.Visible : Visibility.Collapsed;
        RefreshSelectionChipStyles();
        ValidateScheduleAndUpdateSaveState();
    }

    private void BtnPriority_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag)
        {
            return;
        }

        // Priority does not affect the schedule, so no validation runs.
        _priority = DiscussTodoRecurrenceHelper.NormalizePriority(tag);
        RefreshSelectionChipStyles();
    }

    private void BtnReminderPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag)
        {
            return;
        }

        // Choosing a preset other than Custom hides the picker but keeps its date and time for
        // later.
        _reminderPreset = tag;
        PnlCustomReminderPicker.Visibility = tag == "CUSTOM" ? Visibility.Visible : Visibility.Collapsed;
        RefreshSelectionChipStyles();
        ValidateScheduleAndUpdateSaveState();
    }

    private void CustomReminderTime_Changed(object? sender, EventArgs e)
    {
        if (_suppressUiEvents) return;
        // Changing the hour or minute can move a custom reminder into the past.
        ValidateScheduleAndUpdateSaveState();
    }

    private void CmbTodoCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUiEvents) return;
        // No validation runs, because the category does not affect the schedule.
        _category = DiscussTodoRecurrenceHelper.NormalizeCategory(CmbTodoCategory.SelectedItem as string);
    }

    private void CmbTodoRecurrence_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUiEvents) return;
        // Switching to a recurring rule lifts the past-reminder block, and switching back to NONE
        // can restore it.
        _recurrence = DiscussTodoRecurrenceHelper.NormalizeRule((CmbTodoRecurrence.SelectedItem as DiscussTodoRecurrenceOption)?.Rule);
        ValidateScheduleAndUpdateSaveState();
    }

    private async void BtnSaveCreateTodo_Click(object sender, RoutedEventArgs e)
    {
        // The title must be non-blank after trimming. Validation is repeated because presets
        // resolve against the current time, which may have moved on since the last check.
        var title = (TxtTodoTitle.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            TxtTitleValidationError.Visibility = Visibility.Visible;
            TxtTodoTitle.Focus();
            return;
        }

        if (!ValidateScheduleAndUpdateSaveState())
        {
            return;
        }

        PopLuxuryCalendar.IsOpen = false;
        // ProjectName stays empty for the personal entry and is the option's Name only for a
        // positive ProjectId.
        var selectedProject = CmbTodoProject.SelectedItem as DiscussTodoProjectOption;
        var draft = new DiscussTodoDraft
        {
            EditingLocalId = _editingLocalId,
            EditingServerId = _editingServerId,
            Title = title,
            Description = (TxtTodoNotes.Text ?? string.Empty).Trim(),
            DueDate = ResolveSelectedDueDateIso(),
            Priority = _priority,
            Category = _category,
            Recurrence = _recurrence,
            ReminderTimeUtcMs = ResolveSelectedReminderUtcMs(),
            ProjectId = selectedProject?.ProjectId,
            ProjectName = selectedProject?.ProjectId is > 0 ? selectedProject.Name : string.Empty
        };

        // Disabled while the handler runs, which also blocks keyboard saves, since the key handler
        // checks IsEnabled.
        BtnSaveCreateTodo.IsEnabled = false;
        try
        {
            // A false result, an exception or a missing handler leaves the dialog open with all
            // entries intact. Exceptions are logged and not rethrown.
            if (SaveRequested is not null && await SaveRequested(draft))
            {
                CloseRequested?.Invoke();
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed(nameof(CreateTodoOverlayControl), nameof(BtnSaveCreateTodo_Click), ex);
        }
        finally
        {
            // Re-enabled in every case, even after a successful close.
            BtnSaveCreateTodo.IsEnabled = true;
        }
    }
}
