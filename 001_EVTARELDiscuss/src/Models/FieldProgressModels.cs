/*
 * Holds the data and display logic for weekly field progress: a record for the result of a submit,
 * a stored retry record, a bindable reminder tied to a chat message, static helpers for dates,
 * roles and percents, and read-only review-card and batch-preview rows. The reminder stores its
 * due time as UTC milliseconds and works out local labels each time they are read. Its setters
 * raise change events for the computed properties that depend on them, but clock-driven values
 * only refresh when RefreshTimeComputedProperties is called. The card and preview types are plain
 * settable classes whose [JsonIgnore] properties are computed on read, so only the raw fields are
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Models;

/// <summary>Outcome of Field Progress → Approve &amp; Sync.</summary>
public sealed record FieldProgressSubmitOutcome(
    bool CloudSaved,
    bool CloudApproved,
    bool MsProjectApplied,
    bool ChatPosted,
    int SubmissionId,
    string FinalStatus,
    string SummaryMessage,
    string WarningMessage,
    bool QueuedOffline = false);

/// <summary>
/// Stored form of one progress submission waiting to be sent again: it carries the full request
/// plus a retry count, a last error and millisecond timestamps, and every string starts empty
/// rather than null.
/// </summary>
public sealed class FieldProgressOutboxRecord
{
    public string Id { get; set; } = string.Empty;

    public string ThreadId { get; set; } = string.Empty;

    public FieldProgressSubmitRequestModel Request { get; set; } = new();

    public int RetryCount { get; set; }

    /// <summary>
    /// A new record starts as "queued"; no other status value is set or checked in this class.
    /// </summary>
    public string Status { get; set; } = "queued";

    public string LastError { get; set; } = string.Empty;

    public long CreatedUtcMs { get; set; }

    public long UpdatedUtcMs { get; set; }

    public long NextRetryUtcMs { get; set; }

    public bool MsProjectApplied { get; set; }
}

/// <summary>
/// Office reminder anchored to a chat message. Due times are stored
/// canonically in UTC and rendered in local time, so the reminder fires
/// at the same moment for everyone, even across different time zones.
/// </summary>
public sealed class DiscussMessageReminder : INotifyPropertyChanged
{
    private string _id = string.Empty;
    private string _threadId = string.Empty;
    private long _messageId;
    private string _projectFile = string.Empty;
    private string _taskId = string.Empty;
    private string _wbs = string.Empty;
    private string _threadTitle = string.Empty;
    private string _senderName = string.Empty;
    private string _previewText = string.Empty;
    private string _note = string.Empty;
    /// <summary>
    /// Zero means no due time: IsOverdue is then false and DueLocalText is empty.
    /// </summary>
    private long _dueUtcMs;
    /// <summary>
    /// A new reminder starts as "pending", the one state other than "done" and "snoozed" that the
    /// badge logic treats as active.
    /// </summary>
    private string _status = "pending";
    private long _createdUtcMs;
    private long _updatedUtcMs;
    private long _notifiedUtcMs;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get => _id; set => SetField(ref _id, value); }
    public string ThreadId { get => _threadId; set => SetField(ref _threadId, value); }

    public long MessageId { get => _messageId; set => SetField(ref _messageId, value); }

    public string ProjectFile { get => _projectFile; set => SetField(ref _projectFile, value); }
    public string TaskId { get => _taskId; set => SetField(ref _taskId, value); }
    /// <summary>
    /// Wbs, ThreadTitle and SenderName each also raise ContextSubtitle, because that label is built
    /// from all three.
    /// </summary>
    public string Wbs
    {
        get => _wbs;
        set { if (SetField(ref _wbs, value)) OnPropertyChanged(nameof(ContextSubtitle)); }
    }

    public string ThreadTitle
    {
        get => _threadTitle;
        set { if (SetField(ref _threadTitle, value)) OnPropertyChanged(nameof(ContextSubtitle)); }
    }
    public string SenderName
    {
        get => _senderName;
        set { if (SetField(ref _senderName, value)) OnPropertyChanged(nameof(ContextSubtitle)); }
    }
    public string PreviewText { get => _previewText; set => SetField(ref _previewText, value); }
    public string Note
    {
        get => _note;
        set { if (SetField(ref _note, value)) OnPropertyChanged(nameof(HasNote)); }
    }

    /// <summary>UTC instant the reminder should fire.</summary>
    public long DueUtcMs
    {
        get => _dueUtcMs;
        set
        {
            // The extra events fire only when the value really changed, since SetField returns
            // false when the new value equals the old one.
            if (SetField(ref _dueUtcMs, value))
            {
                OnPropertyChanged(nameof(DueLocalText));
                OnPropertyChanged(nameof(IsOverdue));
                OnPropertyChanged(nameof(StatusBadgeText));
            }
        }
    }

    /// <summary>"pending" | "done" | "snoozed".</summary>
    public string Status
    {
        get => _status;
        set { if (SetField(ref _status, value)) { OnPropertyChanged(nameof(IsOverdue)); OnPropertyChanged(nameof(StatusBadgeText)); } }
    }

    public long CreatedUtcMs { get => _createdUtcMs; set => SetField(ref _createdUtcMs, value); }
    public long UpdatedUtcMs { get => _updatedUtcMs; set => SetField(ref _updatedUtcMs, value); }

    /// <summary>UTC of last toast fire—prevents double-notify across restarts.</summary>
    public long NotifiedUtcMs { get => _notifiedUtcMs; set => SetField(ref _notifiedUtcMs, value); }

    [JsonIgnore]
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    /// <summary>
    /// Done reminders are never overdue, and an unset due time of 0 is excluded. Otherwise the due
    /// instant is compared with the current UTC clock, so the result can flip from false to true
    /// with no setter being called.
    /// </summary>
    [JsonIgnore]
    public bool IsOverdue =>
        !string.Equals(Status, "done", StringComparison.OrdinalIgnoreCase)
        && DueUtcMs > 0
        && DueUtcMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Office wall-clock label, e.g. "Today 14:30" or "28 Apr 15:00".</summary>
    [JsonIgnore]
    public string DueLocalText
    {
        get
        {
            if (DueUtcMs <= 0) return string.Empty;
            // Converts the UTC instant to the machine's local time zone before comparing with
            // DateTime.Today, which is also local.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(DueUtcMs).LocalDateTime;
            if (dt.Date == DateTime.Today) return $"Today {dt:HH:mm}";
            if (dt.Date == DateTime.Today.AddDays(1)) return $"Tomorrow {dt:HH:mm}";
            // Dates beyond tomorrow use the invariant culture, so a due time on 28 April at 15:00
            // local reads "28 Apr 15:00" whatever the user's culture.
            return dt.ToString("dd MMM HH:mm", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Overdue takes priority over snoozed: a snoozed reminder whose time has passed shows "Due ·
    /// ..." instead of "Snoozed · ...".
    /// </summary>
    [JsonIgnore]
    public string StatusBadgeText => IsOverdue ? "Due · " + DueLocalText
        : string.Equals(Status, "snoozed", StringComparison.OrdinalIgnoreCase) ? "Snoozed · " + DueLocalText
        : DueLocalText;

    /// <summary>
    /// With Wbs "1.2", ThreadTitle "Slab pour" and no sender, this gives "WBS 1.2 · Slab pour
    /// (Team)". A blank WBS drops the prefix entirely.
    /// </summary>
    [JsonIgnore]
    public string ContextSubtitle
    {
        get
        {
            var wbs = !string.IsNullOrWhiteSpace(Wbs) ? $"WBS {Wbs} · " : string.Empty;
            var who = string.IsNullOrWhiteSpace(SenderName) ? "Team" : SenderName;
            return $"{wbs}{ThreadTitle} ({who})";
        }
    }

    /// <summary>
    /// IsOverdue, DueLocalText and StatusBadgeText depend on the current time, so nothing else
    /// raises their events as time passes. The owner must call this periodically, for example from
    /// a timer, for bound views to move from "Tomorrow" to "Today" or into the overdue state.
    /// </summary>
    public void RefreshTimeComputedProperties()
    {
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(DueLocalText));
        OnPropertyChanged(nameof(StatusBadgeText));
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter notifies under its own
    /// property name without passing a string.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? prop = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        return true;
    }

    private void OnPropertyChanged(string prop)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

public static class FieldProgressHelpers
{
    /// <summary>
    /// Returns the most recent Thursday on or before the given date as an
    /// ISO date, used as the default reporting status date.
    /// </summary>
    public static string ComputeDefaultReportingThursdayIso(DateTime localDate)
    {
        // Turns DayOfWeek (Sunday=0) into a Monday-based index, then shifts by 3 so Thursday maps
        // to 0. For a Monday: (1+6)%7=0, then (0-3+7)%7=4, so the date moves back four days to the
        // previous Thursday. For a Thursday the result is 0, so the same date is returned.
        int daysSinceSaturday = (((int)localDate.DayOfWeek + 6) % 7 - 3 + 7) % 7;
        var weekStart = localDate.Date.AddDays(-daysSinceSaturday);
        return weekStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True when the role is one of the approver roles (case-insensitive).
    /// </summary>
    public static bool IsApproverRole(string? role)
        => !string.IsNullOrWhiteSpace(role)
           && ApproverRoles.Contains(role.Trim());

    /// <summary>
    /// Convert a reminder preset to UTC due time. The preset is always
    /// asked in the user's office wall clock and then converted, so the
    /// reminder fires at the same physical instant for every user no
    /// matter what time zone their machine is configured for.
    /// </summary>
    public static DateTimeOffset ComputeReminderPresetDueUtc(ReminderPreset preset, DateTimeOffset localNow)
    {
        // Relative presets add time to localNow. Tomorrow8Am builds 08:00 on the next calendar day
        // using localNow's offset, and any preset not matched falls back to one hour from now.
        DateTimeOffset due = preset switch
        {
            ReminderPreset.In30Minutes => localNow.AddMinutes(30),
            ReminderPreset.In2Hours => localNow.AddHours(2),
            ReminderPreset.Tomorrow8Am => new DateTimeOffset(localNow.Date.AddDays(1).AddHours(8), localNow.Offset),
            ReminderPreset.BeforeWeeklyCutoff => ComputeNextThursdayCutoffLocal(localNow),
            _ => localNow.AddHours(1),
        };
        // Only the instant is kept: the local offset is dropped, so two users with different
        // offsets who pick the same wall-clock preset for the same moment get equal UTC values.
        return due.ToUniversalTime();
    }

    private static DateTimeOffset ComputeNextThursdayCutoffLocal(DateTimeOffset localNow)
    {
        // Gives 0 on a Thursday, so on Thursday morning the cutoff is 16:00 the same day. From
        // Friday it counts forward, for example 6 days.
        int daysUntilThursday = ((int)DayOfWeek.Thursday - (int)localNow.DayOfWeek + 7) % 7;
        var thursday = localNow.Date.AddDays(daysUntilThursday);
        var cutoff = new DateTimeOffset(thursday.AddHours(16), localNow.Offset); // 16:00 = 4 PM
        // A cutoff already past or less than five minutes away moves to the following week. For
        // example, Thursday 15:57 gives 16:00, which is at or before 16:02, so the result is next
        // Thursday 16:00.
        if (cutoff <= localNow.AddMinutes(5)) cutoff = cutoff.AddDays(7);
        return cutoff;
    }

    /// <summary>Detects "35%", "35 percent", "planned 40%" etc. in free text; returns last occurrence.</summary>
    public static int? TryExtractSuggestedPercentFromText(string? text)
    {
        // Null, empty or whitespace-only text gives null without running the regex.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var matches = PercentHintRegex.Matches(text);
        if (matches.Count == 0) return null;
        var last = matches[matches.Count - 1];
        // When text has several values, such as "was 20%, now 35 percent", the last match, 35,
        // wins. The range check repeats what the regex already limits the value to.
        if (last.Groups.Count > 1 && int.TryParse(last.Groups[1].Value, out var p) && p is >= 0 and <= 100)
            return p;
        return null;
    }

    /// <summary>
    /// The lookbehind blocks matches that start in the middle of a number, and the alternation
    /// allows only 0 to 100. So "150%" matches nothing instead of yielding 50. The \b after
    /// "percent" rejects words such as "percentage", and IgnoreCase accepts "Percent".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PercentHintRegex = new(
        @"(?<!\d\.?)(100|[1-9]?\d)(?:\.\d+)?\s*(?:%|percent\b)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive set, and IsApproverRole trims its input first, so " PM " and "Project
    /// Manager" both count. An underscore form and a spaced form are listed separately, because
    /// there is no other normalization.
    /// </summary>
    private static readonly HashSet<string> ApproverRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "admin",
        "pm",
        "project manager",
        "project_manager",
        "planner",
        "superadmin",
        "director",
        "manager",
        "management",
    };
}

/// <summary>
/// One weekly progress submission as the PM sees it.
/// </summary>
public sealed class FieldProgressCardInfo
{
    public int SubmissionId { get; set; }
    public string ScheduleFile { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string Wbs { get; set; } = string.Empty;
    public string StatusDate { get; set; } = string.Empty;

    public double PreviousPercent { get; set; }
    public double ProposedPercent { get; set; }
    public double? PlannedPercent { get; set; }
    public double DeltaPercent { get; set; }

    public string Status { get; set; } = "pending";
    public string StatusLabel { get; set; } = "Pending PM Review";

    public string SubmittedBy { get; set; } = string.Empty;
    public string SubmitterRole { get; set; } = string.Empty;

    public string? ReviewedBy { get; set; }
    public string? ReviewedAt { get; set; }
    public string? ReviewNotes { get; set; }

    public string? Notes { get; set; }

    public string? DelayCategory { get; set; }
    public string? DelayReason { get; set; }

    public int PhotoCount { get; set; }
    public string? PhotoUrl { get; set; }

    public bool HasQuantityTracking { get; set; }
    public double? ActualQuantity { get; set; }
    public double? TotalQuantity { get; set; }
    public string? Unit { get; set; }

    public long UpdatedAtMs { get; set; }

    /// <summary>
    /// Folds raw server statuses into five keys: null or unknown values become "pending", "merged"
    /// counts as "applied", and "modified" counts as "approved". The Is... flags below all read
    /// from this key.
    /// </summary>
    [JsonIgnore]
    public string StatusKey =>
        (Status ?? "pending").Trim().ToLowerInvariant() switch
        {
            "applied" or "merged" => "applied",
            "approved" or "modified" => "approved",
            "rejected" => "rejected",
            "draft" => "draft",
            _ => "pending",
        };

    [JsonIgnore]
    public bool IsPendingOrRevised => StatusKey == "pending";

    [JsonIgnore]
    public bool IsApproved => StatusKey == "approved";

    [JsonIgnore]
    public bool IsMerged => StatusKey == "applied";

    [JsonIgnore]
    public bool IsRejected => StatusKey == "rejected";

    [JsonIgnore]
    public string DisplayStatusLabel
    {
        get
        {
            // StatusLabel defaults to non-empty text, so the mapped labels are used only when it
            // has been set to blank or whitespace.
            if (!string.IsNullOrWhiteSpace(StatusLabel)) return StatusLabel;
            return StatusKey switch
            {
                "applied" => "Merged in MS Project",
                "approved" => "Approved on Cloud",
                "rejected" => "Needs Revision",
                "draft" => "Draft",
                _ => "Pending PM Review",
            };
        }
    }

    [JsonIgnore]
    public string HeaderTitle
    {
        get
        {
            // Chooses WBS first, then task id, then a generic label, and appends the task name if
            // present. For example, Wbs "3.1" with TaskName "Rebar" gives "WBS 3.1 · Rebar".
            var here = !string.IsNullOrWhiteSpace(Wbs) ? "WBS " + Wbs
                      : !string.IsNullOrWhiteSpace(TaskId) ? "Task #" + TaskId
                      : "Schedule Task";
            if (!string.IsNullOrWhiteSpace(TaskName)) return here + " · " + TaskName;
            return here;
        }
    }

    /// <summary>
    /// Rounds to one decimal place, and the "0.#" format drops a trailing zero, so 40.0 and 42.46
    /// show as "40% → 42.5%".
    /// </summary>
    [JsonIgnore]
    public string TransitionText =>
        $"{Math.Round(PreviousPercent, 1):0.#}% → {Math.Round(ProposedPercent, 1):0.#}%";

    [JsonIgnore]
    public string DeltaText
    {
        get
        {
            var rounded = Math.Round(DeltaPercent, 1);
            // After rounding to one decimal, only zero passes this check, including negative zero
            // from values like -0.04, which would otherwise print as "-0%". Positive values gain a
            // "+", for example 12.34 gives "+12.3%".
            if (Math.Abs(rounded) < 0.05) return "0%";
            var prefix = rounded > 0 ? "+" : string.Empty;
            return $"{prefix}{rounded:0.#}%";
        }
    }

    [JsonIgnore]
    public bool HasPlannedPercent => PlannedPercent.HasValue;

    [JsonIgnore]
    public string PlannedBadgeText =>
        PlannedPercent.HasValue ? $"Planned {Math.Round(PlannedPercent.Value, 1):0.#}%" : string.Empty;

    /// <summary>
    /// Clamped so values outside 0–100 still draw within the card, for example 120% fills the bar
    /// and a negative value draws nothing.
    /// </summary>
    [JsonIgnore]
    public double ProgressFraction => Math.Clamp(ProposedPercent / 100.0, 0, 1);

    [JsonIgnore]
    public double ProgressBarWidth => Math.Round(CardContentWidth * ProgressFraction, 1);

    /// <summary>
    /// The fixed pixel width the bar scales against: 50% gives 154.0.
    /// </summary>
    private const double CardContentWidth = 308.0;

    [JsonIgnore]
    public string MetaLine
    {
        get
        {
            // Omits blank parts instead of leaving empty separators, so with only a submitter the
            // line is just "By Ana".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(SubmittedBy)) parts.Add("By " + SubmittedBy);
            if (!string.IsNullOrWhiteSpace(StatusDate)) parts.Add("Cutoff " + StatusDate);
            return string.Join(" · ", parts);
        }
    }

    [JsonIgnore]
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    [JsonIgnore]
    public bool HasReviewNotes => !string.IsNullOrWhiteSpace(ReviewNotes);

    [JsonIgnore]
    public bool HasReviewer => !string.IsNullOrWhiteSpace(ReviewedBy);

    [JsonIgnore]
    public string ReviewerLine => HasReviewer ? "Reviewed by " + ReviewedBy : string.Empty;

    [JsonIgnore]
    public bool HasDelay =>
        !string.IsNullOrWhiteSpace(DelayCategory) || !string.IsNullOrWhiteSpace(DelayReason);

    [JsonIgnore]
    public string DelayText
    {
        get
        {
            // Joins category and reason as "Category: reason" when both exist. Otherwise it
            // returns whichever one is non-blank, or an empty string.
            var cat = (DelayCategory ?? string.Empty).Trim();
            var reason = (DelayReason ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(cat) && !string.IsNullOrWhiteSpace(reason))
                return cat + ": " + reason;
            return string.IsNullOrWhiteSpace(cat) ? reason : cat;
        }
    }

    [JsonIgnore]
    public bool HasQuantity => HasQuantityTracking && ActualQuantity.HasValue;

    [JsonIgnore]
    public string QuantityText
    {
        get
        {
            // Returns empty when there is no actual quantity, whatever HasQuantityTracking says.
            if (!ActualQuantity.HasValue) return string.Empty;
            var unitSuffix = string.IsNullOrWhiteSpace(Unit) ? string.Empty : " " + Unit.Trim();
            // A missing or zero total shows only the actual amount. For example, 12.5 of 40 with
            // unit "m3" gives "12.5 / 40 m3", while a total of 0 gives "12.5 m3".
            if (TotalQuantity.HasValue && TotalQuantity.Value > 0)
                return $"{ActualQuantity.Value:0.##} / {TotalQuantity.Value:0.##}{unitSuffix}";
            return $"{ActualQuantity.Value:0.##}{unitSuffix}";
        }
    }

    [JsonIgnore]
    public bool HasPhotos => PhotoCount > 0;

    /// <summary>
    /// Zero photos still give "0 site photos", so views rely on HasPhotos to hide the badge.
    /// </summary>
    [JsonIgnore]
    public string PhotoBadgeText =>
        PhotoCount == 1 ? "1 site photo" : $"{PhotoCount} site photos";
}

/// <summary>Row snapshot shown in the batch review preview.</summary>
public sealed class ProgressBatchPreviewItem
{
    public int SubmissionId { get; set; }
    public string TaskId { get; set; } = string.Empty;
    public string Wbs { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public double PreviousPercent { get; set; }
    public double ProposedPercent { get; set; }
    public double DeltaPercent { get; set; }
    public string Status { get; set; } = "pending";

    [JsonIgnore]
    public string DisplayTitle
    {
        get
        {
            // The left part is the trimmed WBS, or "#" plus the trimmed task id, or empty. Unlike
            // the card header, there is no "WBS " prefix here.
            var left = !string.IsNullOrWhiteSpace(Wbs) ? Wbs.Trim() : (!string.IsNullOrWhiteSpace(TaskId) ? "#" + TaskId.Trim() : string.Empty);
            var right = (TaskName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right))
                return $"{left} · {right}";
            // If one side is blank, the other side is used alone, and if both are blank the row
            // falls back to "Task".
            return string.IsNullOrWhiteSpace(right) ? (string.IsNullOrWhiteSpace(left) ? "Task" : left) : right;
        }
    }

    [JsonIgnore]
    public string TransitionText =>
        $"{Math.Round(PreviousPercent, 1):0.#}% → {Math.Round(ProposedPercent, 1):0.#}%";

    [JsonIgnore]
    public string DeltaText
    {
        get
        {
            // Uses the same rounding and negative-zero rule as the card's DeltaText, so both views
            // show the same text for the same delta.
            var rounded = Math.Round(DeltaPercent, 1);
            if (Math.Abs(rounded) < 0.05) return "0%";
            var prefix = rounded > 0 ? "+" : string.Empty;
            return $"{prefix}{rounded:0.#}%";
        }
    }
}
