/*
 * Backs one task card in the Today list and keeps every bound display string and flag in step with
 * a small set of mutable fields. Setters clamp or trim their input, compare it with the stored
 * value and raise change events only on a real change. Progress, timing and approval changes go
 * through RaiseComputedState, which also calls RaisePlanProperties because plan outcomes read the
 * actual percent, while plan-field changes raise only the plan group. Numeric drafts are linked to
 * their text boxes, and the progress and plan editors are kept mutually exclusive. Computed
 * properties read the backing fields directly, so nothing is cached and every event makes bindings
 * re-read current values.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// Display model for the Today task list, one row per schedule task that is
/// overdue or scheduled for today. Raises <see cref="INotifyPropertyChanged"/>
/// for selected mutable state so inline editors can preserve draft text while
/// the signed-in user types, and so timing / chip / progress text stay aligned
/// with the underlying schedule snapshot.
/// </summary>
public sealed class TodayTaskCardItem : INotifyPropertyChanged
{
    /// <summary>
    /// Inside this class these fields are written only by their own setters and by the editor and
    /// draft cross-updates, so computed properties always see the last normalized value.
    /// </summary>
    private int _actualPct;
    private int _plannedPct;
    private int _daysOverdue;
    private TodayTaskTimingKind _timingKind;
    private ScheduleProgressSubmissionSnapshot? _pendingSubmission;
    private bool _canCurrentUserApprove;
    private bool _isBusy;
    private bool _isEditorExpanded;
    /// <summary>
    /// The draft percent starts at 0 with text "0", and the plan target and its draft start at 100
    /// with text "100", so a fresh card shows editor values that agree with each other.
    /// </summary>
    private int _draftPercent;
    private string _draftPercentText = "0";
    private string _draftNote = string.Empty;
    private bool _isQueuedOffline;
    private bool _isPlannedForDay;
    private int _planStartPct;
    private int _planTargetPct = 100;
    private string _planNote = string.Empty;
    private string _planEveningNote = string.Empty;
    private string _planVarianceReason = string.Empty;
    private string _carriedFromDateText = string.Empty;
    private bool _isPlanEditorExpanded;
    /// <summary>
    /// Left at the enum's default until it is set; PlanStatusChipText checks only for the Evening
    /// value.
    /// </summary>
    private DailyPlanReportPhase _planReportPhase;
    private int _draftPlanTargetPct = 100;
    private string _draftPlanTargetText = "100";
    private string _draftPlanNote = string.Empty;
    private string _draftPlanEveningNote = string.Empty;
    private string _draftPlanVarianceReason = string.Empty;
    private bool _isFirstInList;

    /// <summary>Schedule file path (stable key for progress submissions).</summary>
    public string ProjectFile { get; init; } = string.Empty;

    /// <summary>Registered project name (fallback for API display).</summary>
    public string ProjectName { get; init; } = string.Empty;

    /// <summary>Underlying schedule task snapshot for this row.</summary>
    public ScheduleTaskOption Task { get; init; } = new();

    public string DateRangeText { get; init; } = string.Empty;

    /// <summary>Visual bucket for the timing badge, driven by start/finish vs today.</summary>
    public TodayTaskTimingKind TimingKind
    {
        get => _timingKind;
        // Timing drives IsOverdue, the timing badge and the track colour key, so the whole
        // computed group is raised.
        set { if (_timingKind != value) { _timingKind = value; RaiseComputedState(); } }
    }

    /// <summary>
    /// Calendar days between today and the overdue marker date, when this row is overdue.
    /// Zero for <see cref="TodayTaskTimingKind.DueToday"/> rows.
    /// </summary>
    public int DaysOverdue
    {
        get => _daysOverdue;
        set
        {
            // Negative input is stored as 0 (for example -3 → 0), and the comparison uses the
            // normalized value, so repeated negative input raises nothing.
            var normalized = Math.Max(0, value);
            if (_daysOverdue != normalized)
            {
                _daysOverdue = normalized;
                RaiseComputedState();
            }
        }
    }

    /// <summary>Schedule-planned completion percentage (0–100) as of today.</summary>
    public int PlannedPct
    {
        get => _plannedPct;
        set
        {
            // Only MetricsText reads the planned percent, so this setter raises two events instead
            // of the computed group; a value of 130 is stored as 100.
            var normalized = Math.Clamp(value, 0, 100);
            if (_plannedPct != normalized)
            {
                _plannedPct = normalized;
                OnPropertyChanged(nameof(PlannedPct));
                OnPropertyChanged(nameof(MetricsText));
            }
        }
    }

    /// <summary>Current actual completion percentage (0–100).</summary>
    public int ActualPct
    {
        get => _actualPct;
        set
        {
            // The actual percent feeds done, overdue and progress state as well as the plan
            // outcome and badges, so it raises the computed group, which also raises the plan
            // group.
            var normalized = Math.Clamp(value, 0, 100);
            if (_actualPct != normalized)
            {
                _actualPct = normalized;
                RaiseComputedState();
            }
        }
    }

    /// <summary>Latest pending submission for this task, or <c>null</c> when none.</summary>
    public ScheduleProgressSubmissionSnapshot? PendingSubmission
    {
        get => _pendingSubmission;
        // The check compares references, so assigning a new snapshot with identical contents still
        // raises events, while assigning the same object again does not.
        set { if (!ReferenceEquals(_pendingSubmission, value)) { _pendingSubmission = value; RaiseComputedState(); } }
    }

    /// <summary>True when the signed-in user may approve pending submissions.</summary>
    public bool CanCurrentUserApprove
    {
        get => _canCurrentUserApprove;
        set
        {
            if (_canCurrentUserApprove != value)
            {
                _canCurrentUserApprove = value;
                OnPropertyChanged(nameof(CanCurrentUserApprove));
                // Quick approve needs both a pending submission and this flag, so its dependent is
                // raised as well.
                OnPropertyChanged(nameof(ShowQuickApprove));
            }
        }
    }

    /// <summary>True while a row-level action (refresh / submit / approve) is in flight.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy != value)
            {
                // IsActionEnabled is the inverse of this flag, so both are raised together.
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(IsActionEnabled));
            }
        }
    }

    public bool IsActionEnabled => !_isBusy;

    /// <summary>True for the row at index 0 (emphasized primary style).</summary>
    public bool IsFirstInList
    {
        get => _isFirstInList;
        set
        {
            // No computed text reads this flag, so only its own event is raised.
            if (_isFirstInList != value)
            {
                _isFirstInList = value;
                OnPropertyChanged(nameof(IsFirstInList));
            }
        }
    }

    /// <summary>True when the inline % editor is expanded under this row.</summary>
    public bool IsEditorExpanded
    {
        get => _isEditorExpanded;
        set
        {
            if (_isEditorExpanded != value)
            {
                _isEditorExpanded = value;
                // Opening the progress editor closes the plan editor by writing its field directly
                // rather than through its setter, and raises its event so the UI collapses it;
                // closing this editor leaves the other one as it is.
                if (value && _isPlanEditorExpanded)
                {
                    _isPlanEditorExpanded = false;
                    OnPropertyChanged(nameof(IsPlanEditorExpanded));
                }
                OnPropertyChanged(nameof(IsEditorExpanded));
            }
        }
    }

    public int DraftPercent
    {
        get => _draftPercent;
        set
        {
            // Setting the number rewrites the text box to the clamped value, so 120 gives
            // DraftPercent 100 and DraftPercentText "100"; the text check runs even when the
            // number did not change, which replaces stale text.
            var normalized = Math.Clamp(value, 0, 100);
            if (_draftPercent != normalized)
            {
                _draftPercent = normalized;
                OnPropertyChanged(nameof(DraftPercent));
            }
            var text = normalized.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(_draftPercentText, text, StringComparison.Ordinal))
            {
                _draftPercentText = text;
                OnPropertyChanged(nameof(DraftPercentText));
            }
        }
    }

    /// <summary>Raw text from the percent box; preserved while user types.</summary>
    public string DraftPercentText
    {
        get => _draftPercentText;
        set
        {
            // Null becomes empty, and surrounding whitespace is trimmed before the text is stored.
            var normalized = (value ?? string.Empty).Trim();
            if (!string.Equals(_draftPercentText, normalized, StringComparison.Ordinal))
            {
                _draftPercentText = normalized;
                OnPropertyChanged(nameof(DraftPercentText));
            }

            // The text is kept as typed and is never rewritten here, so partial input survives;
            // the number changes only when the text parses after percent signs are removed, so
            // "75%" gives 75, "150" gives 100 while the text stays "150", and "" or "abc" keep the
            // last number.
            var digits = normalized.Replace("%", string.Empty, StringComparison.Ordinal).Trim();
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                var clamped = Math.Clamp(parsed, 0, 100);
                if (_draftPercent != clamped)
                {
                    _draftPercent = clamped;
                    OnPropertyChanged(nameof(DraftPercent));
                }
            }
        }
    }

    public string DraftNote
    {
        get => _draftNote;
        set
        {
            // Null becomes empty, but whitespace is kept exactly as typed.
            var normalized = value ?? string.Empty;
            if (!string.Equals(_draftNote, normalized, StringComparison.Ordinal))
            {
                _draftNote = normalized;
                OnPropertyChanged(nameof(DraftNote));
            }
        }
    }

    /// <summary>True when this row was submitted while offline and awaits sync.</summary>
    public bool IsQueuedOffline
    {
        get => _isQueuedOffline;
        set
        {
            if (_isQueuedOffline != value)
            {
                _isQueuedOffline = value;
                // The offline flag changes both whether the pill is shown and what the status text
                // says.
                OnPropertyChanged(nameof(IsQueuedOffline));
                OnPropertyChanged(nameof(HasStatusPill));
                OnPropertyChanged(nameof(WorkflowStatusText));
            }
        }
    }

    /// <summary>True when this task is part of the current day work plan snapshot.</summary>
    public bool IsPlannedForDay
    {
        get => _isPlannedForDay;
        // Planning a task turns on every plan badge and the outcome, so the full plan group is
        // raised.
        set { if (_isPlannedForDay != value) { _isPlannedForDay = value; RaisePlanProperties(); } }
    }

    public int PlanStartPct
    {
        get => _planStartPct;
        set
        {
            // Start and target are each clamped to 0–100 on their own; PlanOutcome below copes
            // with any pairing of the two.
            var normalized = Math.Clamp(value, 0, 100);
            if (_planStartPct != normalized)
            {
                _planStartPct = normalized;
                RaisePlanProperties();
            }
        }
    }

    public int PlanTargetPct
    {
        get => _planTargetPct;
        set
        {
            var normalized = Math.Clamp(value, 0, 100);
            if (_planTargetPct != normalized)
            {
                _planTargetPct = normalized;
                RaisePlanProperties();
            }
        }
    }

    public string PlanNote
    {
        get => _planNote;
        set
        {
            // Plan note, evening note, variance reason and carried date are all null-mapped and
            // trimmed, so blank input is stored as empty and the Has… flags that test for blank
            // text read false.
            var normalized = (value ?? string.Empty).Trim();
            if (!string.Equals(_planNote, normalized, StringComparison.Ordinal))
            {
                _planNote = normalized;
                RaisePlanProperties();
            }
        }
    }

    /// <summary>Evening (actual) note for the planned day.</summary>
    public string PlanEveningNote
    {
        get => _planEveningNote;
        set
        {
            var normalized = (value ?? string.Empty).Trim();
            if (!string.Equals(_planEveningNote, normalized, StringComparison.Ordinal))
            {
                _planEveningNote = normalized;
                RaisePlanProperties();
            }
        }
    }

    public string PlanVarianceReason
    {
        get => _planVarianceReason;
        set
        {
            var normalized = (value ?? string.Empty).Trim();
            if (!string.Equals(_planVarianceReason, normalized, StringComparison.Ordinal))
            {
                _planVarianceReason = normalized;
                RaisePlanProperties();
            }
        }
    }

    public string CarriedFromDateText
    {
        get => _carriedFromDateText;
        set
        {
            var normalized = (value ?? string.Empty).Trim();
            if (!string.Equals(_carriedFromDateText, normalized, StringComparison.Ordinal))
            {
                _carriedFromDateText = normalized;
                RaisePlanProperties();
            }
        }
    }

    public DailyPlanReportPhase PlanReportPhase
    {
        get => _planReportPhase;
        set
        {
            if (_planReportPhase != value)
            {
                // Phase changes only the chip text for a missed outcome, but the whole plan group
                // is raised.
                _planReportPhase = value;
                RaisePlanProperties();
            }
        }
    }

    public bool IsPlanEditorExpanded
    {
        get => _isPlanEditorExpanded;
        set
        {
            if (_isPlanEditorExpanded != value)
            {
                _isPlanEditorExpanded = value;
                // This mirrors IsEditorExpanded: opening the plan editor closes the progress
                // editor.
                if (value && _isEditorExpanded)
                {
                    _isEditorExpanded = false;
                    OnPropertyChanged(nameof(IsEditorExpanded));
                }
                OnPropertyChanged(nameof(IsPlanEditorExpanded));
            }
        }
    }

    public int DraftPlanTargetPct
    {
        get => _draftPlanTargetPct;
        set
        {
            // This follows the same linked-pair rule as DraftPercent, so setting the number
            // rewrites the target text.
            var normalized = Math.Clamp(value, 0, 100);
            if (_draftPlanTargetPct != normalized)
            {
                _draftPlanTargetPct = normalized;
                OnPropertyChanged(nameof(DraftPlanTargetPct));
            }
            var text = normalized.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(_draftPlanTargetText, text, StringComparison.Ordinal))
            {
                _draftPlanTargetText = text;
                OnPropertyChanged(nameof(DraftPlanTargetText));
            }
        }
    }

    public string DraftPlanTargetText
    {
        get => _draftPlanTargetText;
        set
        {
            var normalized = (value ?? string.Empty).Trim();
            if (!string.Equals(_draftPlanTargetText, normalized, StringComparison.Ordinal))
            {
                _draftPlanTargetText = normalized;
                OnPropertyChanged(nameof(DraftPlanTargetText));
            }

            // Parsing works as in DraftPercentText: the text is kept as typed, and the number is
            // updated only on a successful parse, clamped to 0–100.
            var digits = normalized.Replace("%", string.Empty, StringComparison.Ordinal).Trim();
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                var clamped = Math.Clamp(parsed, 0, 100);
                if (_draftPlanTargetPct != clamped)
                {
                    _draftPlanTargetPct = clamped;
                    OnPropertyChanged(nameof(DraftPlanTargetPct));
                }
            }
        }
    }

    public string DraftPlanNote
    {
        get => _draftPlanNote;
        set
        {
            var normalized = value ?? string.Empty;
            if (!string.Equals(_draftPlanNote, normalized, StringComparison.Ordinal))
            {
                _draftPlanNote = normalized;
                OnPropertyChanged(nameof(DraftPlanNote));
            }
        }
    }

    /// <summary>Draft actual note for the evening checkpoint.</summary>
    public string DraftPlanEveningNote
    {
        get => _draftPlanEveningNote;
        set
        {
            var normalized = value ?? string.Empty;
            if (!string.Equals(_draftPlanEveningNote, normalized, StringComparison.Ordinal))
            {
                _draftPlanEveningNote = normalized;
                OnPropertyChanged(nameof(DraftPlanEveningNote));
            }
        }
    }

    public string DraftPlanVarianceReason
    {
        get => _draftPlanVarianceReason;
        set
        {
            // This draft is trimmed on every set, unlike the plan and evening note drafts.
            var normalized = (value ?? string.Empty).Trim();
            if (!string.Equals(_draftPlanVarianceReason, normalized, StringComparison.Ordinal))
            {
                _draftPlanVarianceReason = normalized;
                OnPropertyChanged(nameof(DraftPlanVarianceReason));
            }
        }
    }

    /// <summary>True when the planned task has a stored variance reason.</summary>
    public bool HasPlanVarianceReason =>
        IsPlannedForDay && !string.IsNullOrWhiteSpace(_planVarianceReason);

    /// <summary>
    /// The reason is shown after a "Blocker: " prefix only for a planned task that has a non-blank
    /// reason.
    /// </summary>
    public string PlanVarianceBadgeText =>
        HasPlanVarianceReason ? "Blocker: " + _planVarianceReason : string.Empty;

    /// <summary>hit | partial | missed per plan vs actual %, empty when not planned.</summary>
    public string PlanOutcome
    {
        get
        {
            // Unplanned rows have no outcome, so the three outcome flags are false and the chip
            // text is empty.
            if (!_isPlannedForDay)
            {
                return string.Empty;
            }
            // The target is checked before the start, so with start 20 and target 60 the outcome
            // is hit at 60 or above, partial from 21 to 59, and missed at 20 or below; if the
            // target is not above the start, reaching the target counts as hit.
            if (_actualPct >= _planTargetPct)
            {
                return "hit";
            }
            if (_actualPct > _planStartPct)
            {
                return "partial";
            }
            return "missed";
        }
    }

    /// <summary>
    /// Each of these flags recomputes PlanOutcome on every read.
    /// </summary>
    public bool HasPlanOutcomeHit => string.Equals(PlanOutcome, "hit", StringComparison.Ordinal);
    public bool HasPlanOutcomePartial => string.Equals(PlanOutcome, "partial", StringComparison.Ordinal);
    public bool HasPlanOutcomeMissed => string.Equals(PlanOutcome, "missed", StringComparison.Ordinal);

    public string PlanButtonLabel
    {
        get
        {
            if (!_isPlannedForDay)
            {
                return "+ Plan";
            }
            return "★ Plan";
        }
    }

    public string PlanSummaryBadgeText
    {
        get
        {
            if (!_isPlannedForDay)
            {
                return string.Empty;
            }
            // Gain is measured from the plan start, not from the target: start 20, target 60 and
            // actual 35 give "Plan 20% → 60% (+15%)", actual 10 gives a "(-10%)" suffix, and
            // actual 20 adds no suffix.
            var upside = _actualPct - _planStartPct;
            var suffix = upside > 0
                ? $" (+{upside}%)"
                : upside < 0 ? $" ({upside}%)" : string.Empty;
            return $"Plan {_planStartPct}% → {_planTargetPct}%{suffix}";
        }
    }

    /// <summary>
    /// Chip text for the plan outcome; a missed outcome shows <c>Pending</c> until the evening phase.
    /// </summary>
    public string PlanStatusChipText
    {
        get
        {
            // Any other outcome string, including the empty one for unplanned rows, yields an
            // empty chip.
            return PlanOutcome switch
            {
                "hit" => "Hit ✓",
                "partial" => "Partial",
                "missed" when _planReportPhase == DailyPlanReportPhase.Evening => "Missed",
                "missed" => "Pending",
                _ => string.Empty,
            };
        }
    }

    public bool HasCarriedFromBadge =>
        IsPlannedForDay && !string.IsNullOrWhiteSpace(_carriedFromDateText);

    public string CarriedBadgeText
    {
        get
        {
            if (!HasCarriedFromBadge)
            {
                return string.Empty;
            }
            // The text is expected as yyyy-MM-dd and is reformatted as day and short month; text
            // that does not match is shown raw after "Carried".
            if (DateTime.TryParseExact(
                _carriedFromDateText,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
            {
                return $"Carried {parsed:dd-MMM}";
            }
            return "Carried " + _carriedFromDateText;
        }
    }

    public bool HasPlanNotesPreview =>
        IsPlannedForDay
        && (!string.IsNullOrWhiteSpace(_planNote) || !string.IsNullOrWhiteSpace(_planEveningNote));

    /// <summary>Notes-only preview on card: plan note (morning) and actual note (evening).</summary>
    public string PlanNotesPreviewText
    {
        get
        {
            if (!HasPlanNotesPreview)
            {
                return string.Empty;
            }
            // Both notes are joined with a separator when present; otherwise the one that exists
            // is shown with its own label.
            var hasPlan = !string.IsNullOrWhiteSpace(_planNote);
            var hasActual = !string.IsNullOrWhiteSpace(_planEveningNote);
            if (hasPlan && hasActual)
            {
                return "Plan: " + _planNote + " · Actual: " + _planEveningNote;
            }
            if (hasPlan)
            {
                return "Plan: " + _planNote;
            }
            return "Actual: " + _planEveningNote;
        }
    }

    private void RaisePlanProperties()
    {
        // Raises every plan-related property, including derived ones, because they all read the
        // same few fields; a derived property missing from this list would stay stale after a
        // change.
        OnPropertyChanged(nameof(IsPlannedForDay));
        OnPropertyChanged(nameof(PlanStartPct));
        OnPropertyChanged(nameof(PlanTargetPct));
        OnPropertyChanged(nameof(PlanNote));
        OnPropertyChanged(nameof(PlanEveningNote));
        OnPropertyChanged(nameof(PlanVarianceReason));
        OnPropertyChanged(nameof(HasPlanVarianceReason));
        OnPropertyChanged(nameof(PlanVarianceBadgeText));
        OnPropertyChanged(nameof(CarriedFromDateText));
        OnPropertyChanged(nameof(PlanReportPhase));
        OnPropertyChanged(nameof(PlanOutcome));
        OnPropertyChanged(nameof(HasPlanOutcomeHit));
        OnPropertyChanged(nameof(HasPlanOutcomePartial));
        OnPropertyChanged(nameof(HasPlanOutcomeMissed));
        OnPropertyChanged(nameof(PlanButtonLabel));
        OnPropertyChanged(nameof(PlanSummaryBadgeText));
        OnPropertyChanged(nameof(PlanStatusChipText));
        OnPropertyChanged(nameof(HasCarriedFromBadge));
        OnPropertyChanged(nameof(CarriedBadgeText));
        OnPropertyChanged(nameof(HasPlanNotesPreview));
        OnPropertyChanged(nameof(PlanNotesPreviewText));
    }

    /// <summary>Primary WBS label (e.g. <c>1.3.2.5</c>), else schedule task ID.</summary>
    public string WbsChipText => string.IsNullOrWhiteSpace(Task.Wbs)
        ? (!string.IsNullOrWhiteSpace(Task.RowTaskId) ? "#" + Task.RowTaskId : "#" + Task.Id)
        : "WBS " + Task.Wbs;

    /// <summary>True when the task has a parent summary or section breadcrumb.</summary>
    public bool HasSectionBreadcrumb => !string.IsNullOrWhiteSpace(SectionBreadcrumb);

    /// <summary>Breadcrumb / parent-task label for the task.</summary>
    public string SectionBreadcrumb { get; init; } = string.Empty;

    /// <summary>True when actual reaches 100%.</summary>
    public bool IsDone => _actualPct >= 100;

    /// <summary>True when the task is overdue and not yet complete.</summary>
    public bool IsOverdue => _timingKind == TodayTaskTimingKind.Overdue && !IsDone;

    /// <summary>True when actual is between 0 and 100 (started, not complete).</summary>
    public bool IsInProgress => _actualPct > 0 && _actualPct < 100;

    /// <summary>
    /// Task is set only at construction and this class raises no event for its contents, so
    /// IsCriticalTask refreshes only when ActualPct changes or RefreshComputed is called; a
    /// finished critical task is no longer flagged.
    /// </summary>
    public bool IsCriticalTask => Task.IsCritical && !IsDone;

    /// <summary>
    /// Only a submission whose status is "pending", in any letter case, counts; a non-null
    /// submission with any other status hides the pending badge and quick approve.
    /// </summary>
    public bool HasPendingApproval =>
        _pendingSubmission is not null
        && string.Equals(_pendingSubmission.Status, "pending", StringComparison.OrdinalIgnoreCase);

    public bool ShowQuickApprove => HasPendingApproval && _canCurrentUserApprove;

    public bool HasStatusPill => HasPendingApproval || _isQueuedOffline;

    /// <summary>Pending PM approval strip text, or empty string.</summary>
    public string PendingBadgeText
    {
        get
        {
            if (!HasPendingApproval || _pendingSubmission is null)
            {
                return string.Empty;
            }

            // The percent comes from ProposedPercent, so a fraction of 0.6 shows as 60%; a blank
            // submitter switches to the shorter PM wording.
            var pctText = _pendingSubmission.ProposedPercent;
            var submitterText = (_pendingSubmission.SubmittedBy ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(submitterText)
                ? $"Pending PM · {pctText}%"
                : $"Pending · {pctText}% · {submitterText}";
        }
    }

    public string WorkflowStatusText
        => !_isQueuedOffline ? PendingBadgeText : "Queued offline";

    /// <summary>
    /// Done takes precedence over overdue; an overdue row shows at least 1d, so Overdue timing with
    /// DaysOverdue 0 reads "1d overdue", and every other row reads "Today".
    /// </summary>
    public string TimingBadgeText => !IsDone ? (!IsOverdue ? "Today" : $"{Math.Max(1, _daysOverdue)}d overdue") : "Done";

    public string MetricsText => $"Actual {_actualPct}% · Plan {_plannedPct}%";

    public string DoneButtonLabel => !IsDone ? "Done" : "Done ✓";

    /// <summary>Progress fill width ratio 0–1.</summary>
    public double ProgressFillRatio => Math.Clamp(_actualPct / 100d, 0d, 1d);

    /// <summary>Template key for progress track fill colour.</summary>
    public string ProgressTrackWidthKey => !IsDone ? (!IsOverdue ? "Active" : "Overdue") : "Done";

    /// <summary>
    /// Gives callers a way to re-raise the computed and plan groups when something this class does
    /// not observe, such as the Task snapshot, may have changed.
    /// </summary>
    public void RefreshComputed() => RaiseComputedState();

    private void RaiseComputedState()
    {
        // Raises every timing, progress and approval dependent, then the plan group, because
        // PlanOutcome and the plan badges read _actualPct.
        OnPropertyChanged(nameof(TimingKind));
        OnPropertyChanged(nameof(DaysOverdue));
        OnPropertyChanged(nameof(ActualPct));
        OnPropertyChanged(nameof(PendingSubmission));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(IsInProgress));
        OnPropertyChanged(nameof(IsCriticalTask));
        OnPropertyChanged(nameof(HasPendingApproval));
        OnPropertyChanged(nameof(ShowQuickApprove));
        OnPropertyChanged(nameof(HasStatusPill));
        OnPropertyChanged(nameof(PendingBadgeText));
        OnPropertyChanged(nameof(WorkflowStatusText));
        OnPropertyChanged(nameof(TimingBadgeText));
        OnPropertyChanged(nameof(MetricsText));
        OnPropertyChanged(nameof(DoneButtonLabel));
        OnPropertyChanged(nameof(ProgressFillRatio));
        OnPropertyChanged(nameof(ProgressTrackWidthKey));
        RaisePlanProperties();
    }

    /// <summary>
    /// CallerMemberName would fill in the caller's name if it were omitted, but every call here
    /// passes an explicit nameof so that setters can raise computed properties too.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));

    public event PropertyChangedEventHandler? PropertyChanged;
}
