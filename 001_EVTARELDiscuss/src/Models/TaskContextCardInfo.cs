/*
 * Builds the read-only data behind a task context card: planned and actual percents, a variance in
 * points, a day variance, flags and optional drawing-link fields. FromScheduleTask turns a
 * ScheduleTaskOption and its discussion thread into this card. It converts 0..1 progress fractions
 * to one-decimal percents and reconciles engine-reported variance and day counts with values it
 * computes itself. The other properties format those numbers as full and compact badge texts, a
 * tooltip and a health tone. A static helper decides from a measured width whether the action
 * buttons should go icon-only.
 */
using System;
using System.Globalization;

namespace EVTAREL.Discuss.Models;

public sealed class TaskContextCardInfo
{
    /// <summary>
    /// Backing store for ExplicitVariancePct; when it is null, VariancePct falls back to ActualPct
    /// minus PlannedPct.
    /// </summary>
    private readonly double? _explicitVariancePct;

    public string ThreadId { get; init; } = string.Empty;
    public string ProjectFile { get; init; } = string.Empty;
    public int ProjectId { get; init; }
    public string TaskId { get; init; } = string.Empty;
    public string RowTaskId { get; init; } = string.Empty;
    public string Wbs { get; init; } = string.Empty;
    public string TaskName { get; init; } = string.Empty;
    /// <summary>BRIEF: set from GroupList.PlannedPct (to_percent/schedule_pct) on card binding; 0 when unknown.</summary>
    public double PlannedPct { get; init; }
    /// <summary>BRIEF: set from GroupList.ActualPct (actual_progress/status_pct) on card binding; 0 when unknown.</summary>
    public double ActualPct { get; init; }
    /// <summary>
    /// BRIEF: authoritative variance as reported by the schedule engine (e.g. IPTaskProgressInfo.actual_variation), used verbatim
    /// when present so card/floating-strip/WBS display it instead of recomputing (which drifts +/-1pt from store rounding).
    /// Null falls back to ActualPct - PlannedPct for callers that don't have the engine value (e.g. heat-map hotspot swatches).
    /// </summary>
    public double? ExplicitVariancePct {
        get => _explicitVariancePct;
        init => _explicitVariancePct = value;
    }
    /// <summary>
    /// BRIEF: schedule variance as a rounded whole-number count of days — the `numDays` term in the spec's
    /// F = (actual_pct − planned_pct) / 100 × duration formula. Positive = ahead, negative = behind. The authoritative
    /// numeric the whole popup family displays (MS Project's "N days ahead/behind"). 0 when within a day of on-schedule.
    /// </summary>
    public int NumDays { get; init; }
    /// <summary>
    /// Always rounded to one decimal, away from zero: with no explicit value, ActualPct 60 and
    /// PlannedPct 72.5 give -12.5.
    /// </summary>
    public double VariancePct {
        get {
            if (!_explicitVariancePct.HasValue)
            {
                return Math.Round(ActualPct - PlannedPct, 1, MidpointRounding.AwayFromZero);
            }
            return Math.Round(_explicitVariancePct.Value, 1, MidpointRounding.AwayFromZero);
        }
    }
    public double DurationDays { get; init; }
    public bool IsCritical { get; init; }
    public bool IsDelayed { get; init; }
    public bool IsSummary { get; init; }

    /// <summary>
    /// Drawing id that pins this task (from the task_drawing_links LEFT JOIN). Null when the
    /// task isn't linked to any drawing, so the drawing's-name row stays hidden.
    /// </summary>
    public int? LinkedDrawingId { get; init; }

    /// <summary>
    /// Drawing-name row label (Header style — black bold name; zone/page cross-references go to
    /// the orange "pin in drawing" badge + left-panel badge instead).
    /// </summary>
    public string LinkedDrawingCode { get; init; } = string.Empty;
    /// <summary>Primary pin for the "Open drawing" action; null/0 when the task isn't linked.</summary>
    public int? LinkedDrawingPinId { get; init; }
    /// <summary>Primary pin's page (defaults to page 1 when unset), for the "pin in drawing" badge label.</summary>
    public int? LinkedDrawingPage { get; init; }
    /// <summary>Primary pin's zone grid cell (e.g. "B3"), for the "pin in drawing" badge label.</summary>
    public string LinkedDrawingZone { get; init; } = string.Empty;

    public string WbsLabel =>
        string.IsNullOrWhiteSpace(Wbs) ? $"Task #{TaskId}" : $"WBS {Wbs}";

    /// <summary>
    /// "0.#" drops a trailing zero and invariant culture always uses a dot: 72.5 shows as "Planned
    /// 72.5%" and 40 as "Planned 40%".
    /// </summary>
    public string PlannedBadgeText =>
        $"Planned {PlannedPct.ToString("0.#", CultureInfo.InvariantCulture)}%";

    public string ActualBadgeText =>
        $"Actual {ActualPct.ToString("0.#", CultureInfo.InvariantCulture)}%";

    /// <summary>
    /// Empty when the duration is zero or less, so the badge can be hidden; 12.34 shows as "12.3d".
    /// </summary>
    public string DurationBadgeText =>
        DurationDays > 0 ? $"{Math.Round(DurationDays, 1).ToString("0.#", CultureInfo.InvariantCulture)}d" : string.Empty;

    /// <summary>
    /// Same fallback as WbsLabel without the prefix words, e.g. "1.2.3" or "#42".
    /// </summary>
    public string CompactWbsLabel => string.IsNullOrWhiteSpace(Wbs) ? $"#{TaskId}" : Wbs;

    public string CompactPlannedBadgeText =>
        $"P {PlannedPct.ToString("0.#", CultureInfo.InvariantCulture)}%";

    public string CompactActualBadgeText =>
        $"A {ActualPct.ToString("0.#", CultureInfo.InvariantCulture)}%";

    public string CompactVarianceBadgeText
    {
        get
        {
            var variance = Math.Round(VariancePct, 1, MidpointRounding.AwayFromZero);
            // Anything that rounds to zero returns a fixed unsigned string, so a small negative
            // variance never shows with a minus sign.
            if (Math.Abs(variance) < 0.05)
            {
                return "0.0%";
            }
            // Positive values get an explicit plus and negatives keep their own minus: 2.4 gives
            // "+2.4%" and -1.2 gives "-1.2%".
            return variance > 0
                ? $"+{variance.ToString("0.0", CultureInfo.InvariantCulture)}%"
                : $"{variance.ToString("0.0", CultureInfo.InvariantCulture)}%";
        }
    }

    /// <summary>
    /// 3 gives "+3d", -2 gives "-2d", and zero gives "0d" with no sign.
    /// </summary>
    public string CompactNumDaysBadgeText => NumDays switch
    {
        > 0 => $"+{NumDays.ToString(CultureInfo.InvariantCulture)}d",
        < 0 => $"{NumDays.ToString(CultureInfo.InvariantCulture)}d",
        _ => "0d"
    };

    /// <summary>
    /// G3: authoritative day-variance for the compact-header ±Nd pill tooltip — explains exactly
    /// what the pill's numeric means (ahead/behind schedule, the earned-schedule means for a
    /// summary) instead of leaving the bare +1d/-1d wording to guess at.
    /// </summary>
    public string NumDaysBadgeToolTip
    {
        get
        {
            // Summary tasks get a suffix so their figure reads as earned-schedule based.
            var suffix = IsSummary ? " (Earned Schedule)" : string.Empty;
            // Uses the singular for a magnitude of one: -1 gives "-1 day behind schedule" and 4
            // gives "+4 days ahead of schedule".
            return NumDays switch
            {
                > 0 => $"+{NumDays.ToString(CultureInfo.InvariantCulture)} {(NumDays == 1 ? "day" : "days")} ahead of schedule{suffix}",
                < 0 => $"{NumDays.ToString(CultureInfo.InvariantCulture)} {(Math.Abs(NumDays) == 1 ? "day" : "days")} behind schedule{suffix}",
                _ => $"0 days schedule variance{suffix}"
            };
        }
    }

    /// <summary>
    /// Decides (purely, no UI access — so it's unit-testable) whether the selected-task action
    /// buttons should drop their text+icon "full" captions in favour of compact icon-only buttons:
    /// whenever the combined content of the header badges/pills (planned/actual %, variance,
    /// day-variance, WBS, the optional Update button and the MS Project mismatch badge) leaves
    /// less room than the action rail needs for its full captions.
    /// </summary>
    public static bool ShouldUseCompactActionButtons(
        double availableWidth,
        bool hasUpdateButton,
        bool hasWbsPill,
        bool hasMspMismatchBadge,
        bool isChatInfoOverlayOpen,
        bool hasNumDaysPill = false)
    {
        // No measurement yet (layout pass hasn't run) — no data to decide by width alone; the
        // open right panel is the one signal that persists across that (its open/closed state
        // doesn't depend on the centre column's width) so it stays the fallback.
        if (availableWidth <= 0 || double.IsNaN(availableWidth) || double.IsInfinity(availableWidth))
        {
            return isChatInfoOverlayOpen;
        }

        // ~48pt reserved for the ±Nd day-variance chip when present.
        var estimatedFixedChromeWidth = 465d
            + (hasUpdateButton ? 84d : 0d)
            + (hasWbsPill ? 55d : 0d)
            + (hasMspMismatchBadge ? 36d : 0d)
            + (hasNumDaysPill ? 48d : 0d);
        // The base 465 grows with each optional element; with all four present the threshold is
        // 688, so a width of 600 switches to compact buttons and 700 keeps full captions.
        return availableWidth < estimatedFixedChromeWidth;
    }

    public string VarianceBadgeText
    {
        get
        {
            var variance = Math.Round(VariancePct, 1, MidpointRounding.AwayFromZero);
            // Completion alone is not enough: a task at 100% actual with a nonzero variance still
            // reads as Ahead or Behind.
            if (ActualPct >= 99.5 && Math.Abs(variance) < 0.05)
            {
                return "Completed (0.0%)";
            }

            // Values between the ±0.05 thresholds fall through to On Track: -3.2 gives "-3.2%
            // Behind" and 1.5 gives "+1.5% Ahead".
            if (variance <= -0.05)
            {
                return $"{variance.ToString("0.0", CultureInfo.InvariantCulture)}% Behind";
            }
            if (variance >= 0.05)
            {
                return $"+{variance.ToString("0.0", CultureInfo.InvariantCulture)}% Ahead";
            }
            return "0.0% On Track";
        }
    }

    public TaskContextHealthTone HealthTone
    {
        get
        {
            // Checked in priority order, so a completed task is never shown as delayed, and a
            // critical task that is behind shows as Delayed rather than Critical.
            if (ActualPct >= 99.5)
            {
                return TaskContextHealthTone.Completed;
            }
            if (IsDelayed || VariancePct <= -0.05)
            {
                return TaskContextHealthTone.Delayed;
            }
            return IsCritical ? TaskContextHealthTone.Critical : TaskContextHealthTone.OnTrack;
        }
    }

    /// <summary>
    /// The task's values take precedence over the thread's, whose id, WBS and name are used only
    /// when the task's are blank. Drawing-link arguments are passed through with light cleanup.
    /// </summary>
    public static TaskContextCardInfo FromScheduleTask(
        DiscussDialogItem dialog,
        ScheduleTaskOption task,
        int projectId,
        int? linkedDrawingId = null,
        string? linkedDrawingCode = null,
        int? linkedDrawingPinId = null,
        int? linkedDrawingPage = null,
        string? linkedDrawingZone = null)
    {
        // Fractions are clamped to 0..1 before scaling, so 0.4567 becomes 45.7 and an out-of-range
        // 1.2 becomes 100.
        var plannedProgress = Math.Round(Math.Clamp(task.PlannedProgress, 0d, 1d) * 100d, 1, MidpointRounding.AwayFromZero);
        var actualProgress = Math.Round(Math.Clamp(task.Progress, 0d, 1d) * 100d, 1, MidpointRounding.AwayFromZero);
        var computedVariance = Math.Round(actualProgress - plannedProgress, 1, MidpointRounding.AwayFromZero);
        // The reported variance is trusted only within 0.25 points of the computed one: with
        // planned 50.0 and actual 45.0, a reported -5.2 is kept, while -8 is replaced by the
        // computed -5.0.
        var resolvedVariance = task.VariancePercent is double reportedVariance &&
                               Math.Abs(reportedVariance - computedVariance) <= 0.25
            ? Math.Round(reportedVariance, 1, MidpointRounding.AwayFromZero)
            : computedVariance;
        // Prefers the stored calendar span, then the inclusive count of UTC dates between start
        // and finish (same day gives 1, nine days apart gives 10), and finally the non-negative
        // working duration.
        var calendarDays = task.CalendarDays > 0
            ? task.CalendarDays
            : task.StartUtcMs > 0 && task.EndUtcMs >= task.StartUtcMs
                ? Math.Max(1, (DateTimeOffset.FromUnixTimeMilliseconds(task.EndUtcMs).UtcDateTime.Date - DateTimeOffset.FromUnixTimeMilliseconds(task.StartUtcMs).UtcDateTime.Date).TotalDays + 1)
                : Math.Max(0, task.DurationDays);
        // A reported day count is rejected when its sign contradicts the variance, or when it is
        // zero although a plain task with a known span has a nonzero variance.
        var reportedNumDaysDisagrees = task.NumDays.HasValue &&
            ((task.NumDays.Value == 0 && Math.Abs(resolvedVariance) >= 0.05 && calendarDays > 0 && !task.IsMilestone && !task.IsSummary) ||
             (task.NumDays.Value > 0 && resolvedVariance < -0.05) ||
             (task.NumDays.Value < 0 && resolvedVariance > 0.05));
        // When derived, the day count is the variance share of the span rounded away from zero:
        // -5.0 points over 30 calendar days gives -1.5, shown as -2; milestones, unknown spans and
        // near-zero variance give 0.
        var numDays = !task.NumDays.HasValue || reportedNumDaysDisagrees
            ? task.IsMilestone || calendarDays <= 0 || Math.Abs(resolvedVariance) < 0.05
                ? 0
                : (int)Math.Round(resolvedVariance / 100d * calendarDays, MidpointRounding.AwayFromZero)
            : task.NumDays.Value;

        var resolvedTaskId = !string.IsNullOrWhiteSpace(task.Id) ? task.Id.Trim() : (dialog.TaskId ?? string.Empty).Trim();
        var resolvedWbs = !string.IsNullOrWhiteSpace(task.Wbs) ? task.Wbs.Trim() : (dialog.Wbs ?? string.Empty).Trim();
        var resolvedTaskName = !string.IsNullOrWhiteSpace(task.Name) ? task.Name.Trim() : (dialog.TaskName ?? string.Empty).Trim();

        // ExplicitVariancePct is always set here, so cards from this factory never use the
        // ActualPct-minus-PlannedPct fallback; pin and page values of zero or less become null.
        return new TaskContextCardInfo
        {
            ThreadId = (dialog.ThreadId ?? string.Empty).Trim(),
            ProjectFile = (dialog.ProjectFile ?? string.Empty).Trim(),
            ProjectId = projectId,
            TaskId = resolvedTaskId,
            RowTaskId = (task.RowTaskId ?? string.Empty).Trim(),
            Wbs = resolvedWbs,
            TaskName = resolvedTaskName,
            PlannedPct = plannedProgress,
            ActualPct = actualProgress,
            ExplicitVariancePct = resolvedVariance,
            NumDays = numDays,
            DurationDays = Math.Max(0, task.DurationDays),
            IsCritical = task.IsCritical,
            IsDelayed = task.IsDelayed,
            IsSummary = task.IsSummary,
            LinkedDrawingId = linkedDrawingId,
            LinkedDrawingCode = (linkedDrawingCode ?? string.Empty).Trim(),
            LinkedDrawingPinId = linkedDrawingPinId is > 0 ? linkedDrawingPinId : null,
            LinkedDrawingPage = linkedDrawingPage is > 0 ? linkedDrawingPage : null,
            LinkedDrawingZone = (linkedDrawingZone ?? string.Empty).Trim()
        };
    }
}

/// <summary>
/// HealthTone picks these in priority order: Completed, then Delayed, then Critical, then OnTrack.
/// </summary>
public enum TaskContextHealthTone
{
    OnTrack,
    Delayed,
    Critical,
    Completed
}
