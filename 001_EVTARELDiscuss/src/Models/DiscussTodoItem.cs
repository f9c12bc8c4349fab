/*
 * Holds one to-do entry as a bindable model. Setters normalise input, skip writes that change
 * nothing, and raise change events for the stored property and for every derived display property
 * that reads it. Date-dependent values (overdue, due today or tomorrow, due and reminder badge
 * texts) are computed lazily into caches. The relevant setters invalidate those caches, and they
 * are also rebuilt whenever the local calendar day differs from the cached one. Brushes come from
 * the theme palette on every read, which is why NotifyThemeChanged re-raises them. Clone and
 * HasSameSavedValues cover the same stored properties, and DiscussTodoDisplayRow wraps either an
 * item or a section header for a list.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using System.Windows.Media;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Derived properties carry JsonIgnore, so only the stored properties round-trip through
/// System.Text.Json. Deserialisation assigns through the public setters, so the same trimming and
/// normalisation apply to loaded data.
/// </summary>
public sealed class DiscussTodoItem : INotifyPropertyChanged
{
    /// <summary>
    /// Each new instance starts with a 32-character hex id (the "N" format has no hyphens), so an
    /// item has a key before any ServerId is assigned.
    /// </summary>
    private string _localId = Guid.NewGuid().ToString("N");
    private int? _serverId;
    private string _title = string.Empty;
    private string _description = string.Empty;
    private string? _dueDate;
    private string _priority = "MEDIUM";
    private string _category = "General";
    private string _recurrence = "NONE";
    private long? _reminderTimeUtcMs;
    private bool _isCompleted;
    private int? _projectId;
    private string _projectName = string.Empty;
    private bool _isSynced;
    private bool _isPendingDelete;
    private long _notifiedReminderUtcMs;
    private long _createdAtUtcMs;
    private long _updatedAtUtcMs;

    /// <summary>
    /// Parsed form of _dueDate. It is null when the string is absent or not exactly yyyy-MM-dd, and
    /// that is what HasDueDate reports.
    /// </summary>
    private DateTime? _parsedDueDate;
    /// <summary>
    /// Local day the date cache was built for. A different DateTime.Today makes EnsureDateCache
    /// rebuild even while _dateCacheValid is still true.
    /// </summary>
    private DateTime _cachedLocalDay;
    private bool _dateCacheValid;
    private bool _cachedIsOverdue;
    private bool _cachedIsDueToday;
    private bool _cachedIsDueTomorrow;
    private string _cachedDueBadgeText = string.Empty;
    /// <summary>
    /// Local day the reminder badge was formatted for, because the chosen format depends on whether
    /// the reminder falls on today.
    /// </summary>
    private DateTime _cachedReminderLocalDay;
    private bool _reminderCacheValid;
    private string _cachedReminderBadgeText = string.Empty;

    public string LocalId
    {
        get => _localId;
        set
        {
            // The comparison uses the raw value but the stored value is trimmed, so " x " stores
            // "x". Null or whitespace input replaces the id with a fresh GUID rather than leaving
            // it blank.
            if (!string.Equals(_localId, value ?? string.Empty, StringComparison.Ordinal))
            {
                _localId = string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim();
                OnPropertyChanged();
            }
        }
    }

    public int? ServerId
    {
        get => _serverId;
        set
        {
            if (_serverId == value) return;
            _serverId = value;
            OnPropertyChanged();
            // IsPendingSync, SyncDotBrush and SyncStatusToolTip all depend on both IsSynced and
            // ServerId, so both setters raise all three.
            OnPropertyChanged(nameof(IsPendingSync));
            OnPropertyChanged(nameof(SyncDotBrush));
            OnPropertyChanged(nameof(SyncStatusToolTip));
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (!string.Equals(_title, value ?? string.Empty, StringComparison.Ordinal))
            {
                _title = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            var next = value ?? string.Empty;
            if (!string.Equals(_description, next, StringComparison.Ordinal))
            {
                _description = next;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasDescription));
            }
        }
    }

    public string? DueDate
    {
        get => _dueDate;
        set
        {
            // Blank input clears the date. Otherwise surrounding whitespace is dropped before
            // comparing, so "  x  " and "x" count as the same value.
            var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (!string.Equals(_dueDate, trimmed, StringComparison.Ordinal))
            {
                _dueDate = trimmed;
                // Only an exact yyyy-MM-dd string parses, under the invariant culture. Anything
                // else is kept in DueDate but leaves _parsedDueDate null, so HasDueDate is false
                // and no due badge appears.
                _parsedDueDate = trimmed != null
                    && DateTime.TryParseExact(trimmed, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var parsed)
                    ? parsed
                    : null;
                // The cache is cleared before the notifications, so handlers that read IsOverdue
                // or DueBadgeText get values rebuilt from the new date.
                _dateCacheValid = false;
                OnPropertyChanged();
                NotifyDatePropertiesChanged();
            }
        }
    }

    public string Priority
    {
        get => _priority;
        set
        {
            // The comparison runs on the helper's result, so a notification fires only when the
            // normalised value differs from the stored one.
            var next = DiscussTodoRecurrenceHelper.NormalizePriority(value);
            if (!string.Equals(_priority, next, StringComparison.Ordinal))
            {
                _priority = next;
                OnPropertyChanged();
                NotifyPriorityPropertiesChanged();
            }
        }
    }

    public string Category
    {
        get => _category;
        set
        {
            // Same pattern as Priority: the helper's result is what gets stored and compared.
            var next = DiscussTodoRecurrenceHelper.NormalizeCategory(value);
            if (!string.Equals(_category, next, StringComparison.Ordinal))
            {
                _category = next;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasNonDefaultCategory));
            }
        }
    }

    public string Recurrence
    {
        get => _recurrence;
        set
        {
            // The helper's result decides both the stored rule and whether HasRecurrence and
            // RecurrenceBadgeText are raised.
            var next = DiscussTodoRecurrenceHelper.NormalizeRule(value);
            if (!string.Equals(_recurrence, next, StringComparison.Ordinal))
            {
                _recurrence = next;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasRecurrence));
                OnPropertyChanged(nameof(RecurrenceBadgeText));
            }
        }
    }

    public long? ReminderTimeUtcMs
    {
        get => _reminderTimeUtcMs;
        set
        {
            if (_reminderTimeUtcMs == value) return;
            _reminderTimeUtcMs = value;
            // The reminder badge text depends on the reminder's local day, so its cache is dropped
            // here.
            _reminderCacheValid = false;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasReminder));
            OnPropertyChanged(nameof(ReminderBadgeText));
        }
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            if (_isCompleted == value) return;
            _isCompleted = value;
            // Completion affects overdue status and the due badge wording (Done or early instead
            // of overdue), and it hides reminders and priority highlighting. That is why both
            // caches are dropped and every dependent name is raised.
            _dateCacheValid = false;
            _reminderCacheValid = false;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasReminder));
            OnPropertyChanged(nameof(ReminderBadgeText));
            OnPropertyChanged(nameof(IsUrgentPriority));
            OnPropertyChanged(nameof(IsHighPriority));
            OnPropertyChanged(nameof(ShowPriorityAccentBar));
            OnPropertyChanged(nameof(ShowPriorityPill));
            OnPropertyChanged(nameof(CardContentOpacity));
            OnPropertyChanged(nameof(CheckboxRingBrush));
            NotifyDatePropertiesChanged();
            NotifyPriorityPropertiesChanged();
        }
    }

    public int? ProjectId
    {
        get => _projectId;
        set
        {
            // Zero and negative ids are stored as null (for example 0 becomes null), which keeps
            // HasProject equivalent to having a positive id.
            var next = value.HasValue && value.Value > 0 ? value : null;
            if (_projectId == next) return;
            _projectId = next;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasProject));
            OnPropertyChanged(nameof(ProjectBadgeText));
        }
    }

    public string ProjectName
    {
        get => _projectName;
        set
        {
            // Null becomes empty and whitespace is trimmed before comparing, so a whitespace-only
            // name clears the name.
            var next = (value ?? string.Empty).Trim();
            if (string.Equals(_projectName, next, StringComparison.Ordinal)) return;
            _projectName = next;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasProject));
            OnPropertyChanged(nameof(ProjectBadgeText));
        }
    }

    public bool IsSynced
    {
        get => _isSynced;
        set
        {
            if (_isSynced == value) return;
            _isSynced = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsPendingSync));
            OnPropertyChanged(nameof(SyncDotBrush));
            OnPropertyChanged(nameof(SyncStatusToolTip));
        }
    }

    public bool IsPendingDelete
    {
        get => _isPendingDelete;
        set
        {
            if (_isPendingDelete == value) return;
            _isPendingDelete = value;
            OnPropertyChanged();
        }
    }

    public long NotifiedReminderUtcMs
    {
        get => _notifiedReminderUtcMs;
        set
        {
            if (_notifiedReminderUtcMs != value)
            {
                _notifiedReminderUtcMs = value;
                OnPropertyChanged();
            }
        }
    }

    public long CreatedAtUtcMs
    {
        get => _createdAtUtcMs;
        set
        {
            if (_createdAtUtcMs != value)
            {
                _createdAtUtcMs = value;
                OnPropertyChanged();
            }
        }
    }

    public long UpdatedAtUtcMs
    {
        get => _updatedAtUtcMs;
        set
        {
            if (_updatedAtUtcMs != value)
            {
                _updatedAtUtcMs = value;
                OnPropertyChanged();
            }
        }
    }

    // ── Derived properties ───────────────────────────────────────────────────

    [JsonIgnore] public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    [JsonIgnore] public bool HasDueDate => _parsedDueDate.HasValue;

    /// <summary>
    /// Completed items never report a reminder, and a null, zero or negative time counts as no
    /// reminder.
    /// </summary>
    [JsonIgnore] public bool HasReminder => !IsCompleted && ReminderTimeUtcMs is > 0;

    [JsonIgnore] public bool HasRecurrence => DiscussTodoRecurrenceHelper.IsRecurring(Recurrence);

    [JsonIgnore] public bool HasProject => ProjectId is > 0;

    [JsonIgnore]
    public string ProjectBadgeText
    {
        get
        {
            // The name takes precedence. With only an id, for example 42, the badge reads "Project
            // #42"; with neither it is empty.
            if (!string.IsNullOrWhiteSpace(ProjectName)) return ProjectName;
            if (ProjectId is > 0) return $"Project #{ProjectId}";
            return string.Empty;
        }
    }

    /// <summary>
    /// "General" in any letter case is the default category and hides the category badge.
    /// </summary>
    [JsonIgnore] public bool HasNonDefaultCategory =>
        !string.IsNullOrWhiteSpace(Category) &&
        !string.Equals(Category, "General", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An item stays pending until it is both flagged synced and has a server id; either one
    /// missing keeps it pending.
    /// </summary>
    [JsonIgnore] public bool IsPendingSync => !IsSynced || !ServerId.HasValue;

    [JsonIgnore] public bool IsUrgentPriority => !IsCompleted && string.Equals(Priority, "URGENT", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore] public bool IsHighPriority => !IsCompleted && string.Equals(Priority, "HIGH", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore] public bool ShowPriorityAccentBar => IsUrgentPriority || IsHighPriority;

    [JsonIgnore] public bool ShowPriorityPill => IsUrgentPriority || IsHighPriority;

    /// <summary>
    /// Completed items stay highlighted even when their due date is in the future.
    /// </summary>
    [JsonIgnore] public bool IsDueDateHighlighted => IsOverdue || IsDueToday || IsCompleted;

    [JsonIgnore]
    public string PriorityCompactLabel => Priority.ToUpperInvariant() switch
    {
        "URGENT" => "Urgent",
        "HIGH" => "High",
        "LOW" => "Low",
        _ => "Medium",
    };

    [JsonIgnore]
    public Brush CheckboxRingBrush =>
        IsCompleted
            ? ThemePalette.CreateBrush("Evtarel.Accent.Green")
            : IsUrgentPriority
                ? ThemePalette.CreateBrush("Evtarel.Accent.Red")
                : IsHighPriority
                    ? ThemePalette.CreateBrush("Evtarel.Accent.Amber")
                    : ThemePalette.CreateBrush("Evtarel.Border.Strong");

    /// <summary>
    /// Completed cards are dimmed to 62% opacity; open cards are fully opaque.
    /// </summary>
    [JsonIgnore] public double CardContentOpacity => IsCompleted ? 0.62 : 1.0;

    [JsonIgnore]
    public bool IsOverdue
    {
        get
        {
            EnsureDateCache();
            return _cachedIsOverdue;
        }
    }

    [JsonIgnore]
    public bool IsDueToday
    {
        get
        {
            EnsureDateCache();
            return _cachedIsDueToday;
        }
    }

    [JsonIgnore]
    public bool IsDueTomorrow
    {
        get
        {
            EnsureDateCache();
            return _cachedIsDueTomorrow;
        }
    }

    [JsonIgnore]
    public string PriorityLabel => Priority.ToUpperInvariant() switch
    {
        "URGENT" => "URGENT",
        "HIGH" => "HIGH",
        "LOW" => "LOW",
        _ => "MEDIUM",
    };

    [JsonIgnore]
    public string DueBadgeText
    {
        get
        {
            EnsureDateCache();
            return _cachedDueBadgeText;
        }
    }

    [JsonIgnore]
    public string ReminderBadgeText => GetCachedReminderBadgeText();

    [JsonIgnore]
    public string RecurrenceBadgeText => Recurrence.ToUpperInvariant() switch
    {
        "DAILY" => "Daily",
        "WEEKDAYS" => "Weekdays",
        "WEEKLY" => "Weekly",
        "MONTHLY" => "Monthly",
        _ => string.Empty,
    };

    [JsonIgnore]
    public Brush PriorityAccentBrush => Priority.ToUpperInvariant() switch
    {
        "URGENT" => ThemePalette.CreateBrush("Evtarel.Accent.Red"),
        "HIGH" => ThemePalette.CreateBrush("Evtarel.Accent.Amber"),
        "LOW" => ThemePalette.CreateBrush("Evtarel.Text.Muted"),
        _ => ThemePalette.CreateBrush("Evtarel.Accent.Blue"),
    };

    [JsonIgnore]
    public Brush PrioritySoftBgBrush => Priority.ToUpperInvariant() switch
    {
        "URGENT" => ThemePalette.CreateBrush("Evtarel.Soft.RedBg"),
        "HIGH" => ThemePalette.CreateBrush("Evtarel.Soft.AmberBg"),
        "LOW" => ThemePalette.CreateBrush("Evtarel.Surface.Muted"),
        _ => ThemePalette.CreateBrush("Evtarel.Soft.BlueBg"),
    };

    [JsonIgnore]
    public Brush PriorityFgBrush => Priority.ToUpperInvariant() switch
    {
        "URGENT" => ThemePalette.CreateBrush("Evtarel.Soft.RedFg"),
        "HIGH" => ThemePalette.CreateBrush("Evtarel.Soft.AmberFg"),
        "LOW" => ThemePalette.CreateBrush("Evtarel.Text.Secondary"),
        _ => ThemePalette.CreateBrush("Evtarel.Soft.BlueFg"),
    };

    [JsonIgnore]
    public Brush DueSoftBgBrush =>
        IsOverdue     ? ThemePalette.CreateBrush("Evtarel.Soft.RedBg")
      : IsCompleted || IsDueToday ? ThemePalette.CreateBrush("Evtarel.Soft.GreenBg")
      : System.Windows.Media.Brushes.Transparent;

    [JsonIgnore]
    public Brush DueFgBrush =>
        IsOverdue ? ThemePalette.CreateBrush("Evtarel.Soft.RedFg")
      : IsCompleted || IsDueToday ? ThemePalette.CreateBrush("Evtarel.Soft.GreenFg")
      : ThemePalette.CreateBrush("Evtarel.Text.Secondary");

    [JsonIgnore]
    public Brush SyncDotBrush => IsSynced && ServerId.HasValue
        ? ThemePalette.CreateBrush("Evtarel.Accent.Blue")
        : ThemePalette.CreateBrush("Evtarel.Accent.Amber");

    [JsonIgnore]
    public string SyncStatusToolTip => IsSynced && ServerId.HasValue
        ? "Synced with EVTAREL Cloud & Android"
        : "Saved locally — pending cloud sync";

    // ── Cached date logic ────────────────────────────────────────────────────

    public bool TryGetDueLocalDate(out DateTime date)
    {
        // Returns the parsed midnight date with true, or default with false when the due date is
        // missing or did not parse.
        date = _parsedDueDate ?? default;
        return _parsedDueDate.HasValue;
    }

    /// <summary>
    /// Nothing inside the item watches the clock. This method lets a caller drop both caches and
    /// re-raise every time-dependent name, and the values rebuild lazily on the next read.
    /// </summary>
    public void RefreshTimeComputedProperties()
    {
        _dateCacheValid = false;
        _reminderCacheValid = false;
        OnPropertyChanged(nameof(HasDueDate));
        OnPropertyChanged(nameof(HasReminder));
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(IsDueToday));
        OnPropertyChanged(nameof(IsDueTomorrow));
        OnPropertyChanged(nameof(IsDueDateHighlighted));
        OnPropertyChanged(nameof(DueBadgeText));
        OnPropertyChanged(nameof(ReminderBadgeText));
        OnPropertyChanged(nameof(DueSoftBgBrush));
        OnPropertyChanged(nameof(DueFgBrush));
    }

    private void EnsureDateCache()
    {
        var today = DateTime.Today;
        // The cache is keyed on the local day, so crossing midnight rebuilds it even if no setter
        // ran.
        if (_dateCacheValid && _cachedLocalDay == today) return;
        _cachedLocalDay = today;

        // Without a parsed date, all flags are false and the badge is empty.
        if (_parsedDueDate is not DateTime dueDate)
        {
            _cachedIsOverdue = false;
            _cachedIsDueToday = false;
            _cachedIsDueTomorrow = false;
            _cachedDueBadgeText = string.Empty;
            _dateCacheValid = true;
            return;
        }

        var dateOnly = dueDate.Date;
        // Overdue requires the item to be open, but the due-today and due-tomorrow flags ignore
        // completion, so a completed item due today still reports IsDueToday.
        _cachedIsOverdue = !_isCompleted && dateOnly < today;
        _cachedIsDueToday = dateOnly == today;
        _cachedIsDueTomorrow = dateOnly == today.AddDays(1);

        var dateText = dueDate.ToString("dd MMM", System.Globalization.CultureInfo.InvariantCulture);
        if (!_isCompleted && dateOnly < today)
        {
            // The overdue figure comes from CountWorkingDaysInclusiveEnd between the due date and
            // today, not from a calendar-day subtraction. The text reads "dd MMM · Nd overdue".
            var workingDaysOverdue = DiscussTodoRecurrenceHelper.CountWorkingDaysInclusiveEnd(dateOnly, today);
            _cachedDueBadgeText = $"{dateText} · {workingDaysOverdue}d overdue";
        }
        else if (_isCompleted)
        {
            // Only a completed item whose due date is still ahead can report days early.
            // Completion on or after the due day, or a zero count, shows "dd MMM · Done".
            var early = dateOnly > today
                ? DiscussTodoRecurrenceHelper.CountWorkingDaysInclusiveEnd(today, dateOnly)
                : 0;
            _cachedDueBadgeText = early > 0 ? $"{dateText} · {early}d early" : dateText + " · Done";
        }
        else if (_cachedIsDueToday)
        {
            // "Today" and "Tomorrow" replace the date text only for open items that are not
            // overdue.
            _cachedDueBadgeText = "Today";
        }
        else if (_cachedIsDueTomorrow)
        {
            _cachedDueBadgeText = "Tomorrow";
        }
        else
        {
            _cachedDueBadgeText = dateText;
        }

        _dateCacheValid = true;
    }

    private string GetCachedReminderBadgeText()
    {
        // No reminder, a completed item or a non-positive time returns empty before the cache is
        // touched.
        if (!HasReminder || ReminderTimeUtcMs is not long ms || ms <= 0)
            return string.Empty;

        var today = DateTime.Today;
        if (_reminderCacheValid && _cachedReminderLocalDay == today)
            return _cachedReminderBadgeText;

        _cachedReminderLocalDay = today;
        // The UTC millisecond timestamp is converted to the machine's local time before its date
        // is compared with the local today.
        var local = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().DateTime;
        // A reminder on the same local day shows only the time (for example "9:30 AM"); any other
        // day puts the day and month in front.
        _cachedReminderBadgeText = local.Date == today
            ? local.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
            : local.ToString("dd MMM, h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        _reminderCacheValid = true;
        return _cachedReminderBadgeText;
    }

    /// <summary>
    /// Each brush getter calls ThemePalette.CreateBrush on every read, so raising these names makes
    /// bindings fetch brushes from the current palette.
    /// </summary>
    public void NotifyThemeChanged()
    {
        OnPropertyChanged(nameof(PriorityAccentBrush));
        OnPropertyChanged(nameof(PrioritySoftBgBrush));
        OnPropertyChanged(nameof(PriorityFgBrush));
        OnPropertyChanged(nameof(CheckboxRingBrush));
        OnPropertyChanged(nameof(DueSoftBgBrush));
        OnPropertyChanged(nameof(DueFgBrush));
        OnPropertyChanged(nameof(SyncDotBrush));
    }

    /// <summary>
    /// Plain equality over every stored property, the same set that Clone copies; derived and
    /// cached fields are ignored. Strings compare ordinally with ==, and a null other throws.
    /// </summary>
    internal bool HasSameSavedValues(DiscussTodoItem other) =>
        LocalId == other.LocalId &&
        ServerId == other.ServerId &&
        Title == other.Title &&
        Description == other.Description &&
        DueDate == other.DueDate &&
        Priority == other.Priority &&
        Category == other.Category &&
        Recurrence == other.Recurrence &&
        ReminderTimeUtcMs == other.ReminderTimeUtcMs &&
        IsCompleted == other.IsCompleted &&
        ProjectId == other.ProjectId &&
        ProjectName == other.ProjectName &&
        IsSynced == other.IsSynced &&
        IsPendingDelete == other.IsPendingDelete &&
        NotifiedReminderUtcMs == other.NotifiedReminderUtcMs &&
        CreatedAtUtcMs == other.CreatedAtUtcMs &&
        UpdatedAtUtcMs == other.UpdatedAtUtcMs;

    /// <summary>
    /// Copies through the public setters, so the clone re-parses DueDate and builds its own caches.
    /// The LocalId assignment replaces the clone's fresh GUID with this item's id, and
    /// PropertyChanged subscribers are not carried over.
    /// </summary>
    public DiscussTodoItem Clone() => new()
    {
        LocalId = LocalId,
        ServerId = ServerId,
        Title = Title,
        Description = Description,
        DueDate = DueDate,
        Priority = Priority,
        Category = Category,
        Recurrence = Recurrence,
        ReminderTimeUtcMs = ReminderTimeUtcMs,
        IsCompleted = IsCompleted,
        ProjectId = ProjectId,
        ProjectName = ProjectName,
        IsSynced = IsSynced,
        IsPendingDelete = IsPendingDelete,
        NotifiedReminderUtcMs = NotifiedReminderUtcMs,
        CreatedAtUtcMs = CreatedAtUtcMs,
        UpdatedAtUtcMs = UpdatedAtUtcMs,
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Also clears the date cache, so any handler reading the raised properties gets freshly
    /// computed values.
    /// </summary>
    private void NotifyDatePropertiesChanged()
    {
        _dateCacheValid = false;
        OnPropertyChanged(nameof(HasDueDate));
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(IsDueToday));
        OnPropertyChanged(nameof(IsDueTomorrow));
        OnPropertyChanged(nameof(IsDueDateHighlighted));
        OnPropertyChanged(nameof(DueBadgeText));
        OnPropertyChanged(nameof(DueSoftBgBrush));
        OnPropertyChanged(nameof(DueFgBrush));
    }

    private void NotifyPriorityPropertiesChanged()
    {
        OnPropertyChanged(nameof(PriorityLabel));
        OnPropertyChanged(nameof(PriorityCompactLabel));
        OnPropertyChanged(nameof(IsUrgentPriority));
        OnPropertyChanged(nameof(IsHighPriority));
        OnPropertyChanged(nameof(ShowPriorityAccentBar));
        OnPropertyChanged(nameof(ShowPriorityPill));
        OnPropertyChanged(nameof(CheckboxRingBrush));
        OnPropertyChanged(nameof(PriorityAccentBrush));
        OnPropertyChanged(nameof(PrioritySoftBgBrush));
        OnPropertyChanged(nameof(PriorityFgBrush));
    }

    /// <summary>
    /// CallerMemberName fills in the calling setter's property name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
}

public sealed class DiscussTodoDisplayRow : INotifyPropertyChanged
{
    private bool _isKeyboardSelected;

    public bool IsSectionHeader { get; init; }

    public bool IsFirstSection { get; init; }

    public bool IsFirstRow { get; set; }

    public bool IsLastRow { get; set; }

    public string SectionTitle { get; init; } = string.Empty;

    public int SectionCount { get; init; }

    public bool IsOverdueSection { get; init; }

    public DiscussTodoItem? Todo { get; init; }

    public bool IsKeyboardSelected
    {
        get => _isKeyboardSelected;
        set
        {
            if (_isKeyboardSelected == value) return;
            _isKeyboardSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsKeyboardSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
