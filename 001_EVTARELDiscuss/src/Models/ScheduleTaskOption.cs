/*
 * Holds one schedule task as the discussion picker sees it. Progress is stored as fractions from 0
 * to 1, and display strings are cached per instance. FilterTasks and FilterTasksTopN walk a shared
 * task list and apply the same skip, filter and search rules. Each returns either the original
 * instance or a clone carrying the discussion flag and highlight text, so the source instances are
 * never modified. FindMatchingTaskForDialog resolves a discussion thread to a task by trying Id,
 * then row id, then WBS, and finally a unique name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
using System.Windows;

namespace EVTAREL.Discuss.Models;

public sealed class ScheduleTaskOption
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// A second identifier used alongside Id by search, by the existing-discussion lookup and by
    /// thread matching; it may be blank, and blank values are skipped in all three.
    /// </summary>
    public string RowTaskId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Wbs { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1 for the top level; HierarchyMargin indents only levels 2 to 4 and treats
    /// anything deeper as level 4.
    /// </summary>
    public int OutlineLevel { get; set; } = 1;
    public bool IsSummary { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ScheduleTaskAvatarKind AvatarKind { get; set; }
    public bool IsMilestone { get; set; }
    public bool IsCritical { get; set; }
    /// <summary>
    /// Inactive tasks are dropped by both filter methods whatever filter kind is requested.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Completion as a fraction in 0..1; MetaLine and the card factory clamp it to that range
    /// before turning it into a percent.
    /// </summary>
    public double Progress { get; set; }
    public double PlannedProgress { get; set; }
    public double DurationDays { get; set; }
    /// <summary>G7: authoritative ±% schedule variance from the schedule engine, or null to fall back to row % complete − schedule %.</summary>
    public double? VariancePercent { get; set; }
    /// <summary>BRIEF: authoritative day-variance mirroring VariancePercent (positive ahead, negative behind). Null falls back to round(VariancePercent/100 × CalendarDays).</summary>
    public int? NumDays { get; set; }
    /// <summary>BRIEF: task calendar span in calendar days (inclusive of start and end) — the `duration` input of F = (actual_pct − planned_pct)/100 × duration. 0 when unknown.</summary>
    public double CalendarDays { get; set; }
    /// <summary>G7: Unix ms start/finish for the task-context card's "Dates" row; 0 when unknown.</summary>
    public long StartUtcMs { get; set; }
    /// <summary>Planned start and finish as local dates (yyyy-MM-dd); empty when unknown.</summary>
    public string StartDate => StartUtcMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(StartUtcMs).LocalDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
    public string EndDate => EndUtcMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(EndUtcMs).LocalDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
    public long EndUtcMs { get; set; }
    /// <summary>BRIEF: task has an Excluded-from-Progress flag set in MS Project's Flag1.. field group (raw IsExcludedFromProgress/exclude_from_progress or a custom flag field with an "excluded"/"exclu(de)" name).</summary>
    public bool IsExcludedFlag1 { get; set; }
    /// <summary>BRIEF: set from the local GroupList after SelectableTasks is built — true if a discussion already exists for this task. Not serialized; recomputed on every SetContext.</summary>
    [JsonIgnore]
    public bool HasExistingDiscussion { get; set; }
    [JsonIgnore]
    public bool IsDelayed => PlannedProgress > 0 && Progress < PlannedProgress - 0.03;
    [JsonIgnore]
    public bool IsInProgress => Progress >= 0.01 && Progress <= 0.99;
    public string ParentId { get; set; } = string.Empty;
    public string ParentSummaryName { get; set; } = string.Empty;
    [JsonIgnore]
    public string HighlightQuery { get; set; } = string.Empty;

    // Cached derived display strings — recomputed lazily per instance, reset on clone.
    // These are read multiple times per bind cycle and during autocomplete, so caching avoids
    // repeated allocations.
    private string? _cachedWbsBadgeKey;
    private string? _cachedWbsBadgeText;
    /// <summary>
    /// NaN start values make the first MetaLine read miss the cache, because NaN never compares
    /// equal to anything.
    /// </summary>
    private double _cachedMetaProgress = double.NaN;
    private double _cachedMetaPlanned = double.NaN;
    private double _cachedMetaDuration = double.NaN;
    private string? _cachedMetaLine;
    /// <summary>
    /// int.MinValue can never equal a clamped level of 0 to 3, so the first HierarchyMargin read
    /// always computes the margin.
    /// </summary>
    private int _cachedOutlineLevel = int.MinValue;
    private Thickness _cachedHierarchyMargin;

    [JsonIgnore]
    public string WbsBadgeText
    {
        get
        {
            // Falls back to Id when Wbs is blank; the cache is keyed on this chosen text, so a
            // change to either property rebuilds the label on the next read.
            var key = string.IsNullOrWhiteSpace(Wbs) ? Id : Wbs;
            if (_cachedWbsBadgeText is not null && string.Equals(_cachedWbsBadgeKey, key, StringComparison.Ordinal))
            {
                return _cachedWbsBadgeText;
            }
            _cachedWbsBadgeKey = key;
            return _cachedWbsBadgeText = $"WBS {key}";
        }
    }

    [JsonIgnore]
    public string MetaLine
    {
        get
        {
            // The cached line is reused only while all three inputs still equal the values it was
            // built from; any change rebuilds it.
            if (_cachedMetaLine is not null &&
                _cachedMetaProgress == Progress &&
                _cachedMetaPlanned == PlannedProgress &&
                _cachedMetaDuration == DurationDays)
            {
                return _cachedMetaLine;
            }
            _cachedMetaProgress = Progress;
            _cachedMetaPlanned = PlannedProgress;
            _cachedMetaDuration = DurationDays;
            // Example: Progress 0.456, PlannedProgress 0.5 and DurationDays 12.6 give "Actual: 46%
            // • Planned: 50% • 13d"; a negative duration shows as 0d.
            return _cachedMetaLine = $"Actual: {Math.Round(Math.Clamp(Progress, 0d, 1d) * 100d):0}% • Planned: {Math.Round(Math.Clamp(PlannedProgress, 0d, 1d) * 100d):0}% • {Math.Max(0d, Math.Round(DurationDays)):0}d";
        }
    }

    [JsonIgnore]
    public Thickness HierarchyMargin
    {
        get
        {
            // Example: OutlineLevel 3 gives level 2 and a 20-unit left indent with 5 below; levels
            // 0 or 1 give no indent, and 6 is capped at 30.
            var level = Math.Clamp(OutlineLevel - 1, 0, 3);
            if (_cachedOutlineLevel == level)
            {
                return _cachedHierarchyMargin;
            }
            _cachedOutlineLevel = level;
            return _cachedHierarchyMargin = new Thickness(level * 10, 0, 0, 5);
        }
    }
    [JsonIgnore]
    public string ActionLabel => HasExistingDiscussion ? "Open" : "Discuss";

    /// <summary>
    /// Copies every serialized property but none of the cached display fields, so the clone
    /// rebuilds its strings on first read; only the two UI-state values come from the arguments.
    /// </summary>
    public ScheduleTaskOption CloneWithUiState(bool hasExistingDiscussion, string highlightQuery)
    {
        return new ScheduleTaskOption
        {
            Id = Id,
            RowTaskId = RowTaskId,
            Name = Name,
            Wbs = Wbs,
            OutlineLevel = OutlineLevel,
            IsSummary = IsSummary,
            AvatarKind = AvatarKind,
            IsMilestone = IsMilestone,
            IsCritical = IsCritical,
            IsActive = IsActive,
            Progress = Progress,
            PlannedProgress = PlannedProgress,
            DurationDays = DurationDays,
            VariancePercent = VariancePercent,
            NumDays = NumDays,
            CalendarDays = CalendarDays,
            StartUtcMs = StartUtcMs,
            EndUtcMs = EndUtcMs,
            IsExcludedFlag1 = IsExcludedFlag1,
            ParentId = ParentId,
            ParentSummaryName = ParentSummaryName,
            HasExistingDiscussion = hasExistingDiscussion,
            HighlightQuery = highlightQuery
        };
    }

    /// <summary>
    /// Returns matching tasks in source order. A null or empty list gives an empty result, an empty
    /// search matches every task, and a null existingTaskIds leaves every result without an
    /// existing discussion.
    /// </summary>
    public static List<ScheduleTaskOption> FilterTasks(
        IReadOnlyList<ScheduleTaskOption> allTasks,
        ScheduleTaskFilterKind filter,
        string? searchQuery,
        IReadOnlySet<string>? existingTaskIds = null,
        bool cloneForHighlight = true)
    {
        var results = new List<ScheduleTaskOption>();
        if (allTasks is null || allTasks.Count == 0)
        {
            return results;
        }

        // Trimmed once, so " pump " and "pump" match the same tasks and the stored highlight
        // compares equal on the next pass.
        var search = (searchQuery ?? string.Empty).Trim();

        foreach (var task in allTasks)
        {
            // Milestones, inactive tasks, null entries and tasks without an Id never appear in the
            // picker, whatever the filter or search.
            if (task is null || task.IsMilestone || !task.IsActive || string.IsNullOrWhiteSpace(task.Id))
            {
                continue;
            }

            // Any filter kind not listed here lets every task through.
            var filterMatches = filter switch
            {
                ScheduleTaskFilterKind.Summary => task.IsSummary,
                ScheduleTaskFilterKind.Leaf => !task.IsSummary,
                ScheduleTaskFilterKind.Critical => task.IsCritical,
                ScheduleTaskFilterKind.Delayed => task.IsDelayed,
                ScheduleTaskFilterKind.InProgress => task.IsInProgress,
                _ => true
            };

            if (!filterMatches)
            {
                continue;
            }

            if (search.Length > 0)
            {
                // A case-insensitive ordinal substring match on any of the four identifying fields
                // is enough; RowTaskId is checked only when it is not blank.
                var searchMatches = task.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || task.Wbs.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || task.Id.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(task.RowTaskId) && task.RowTaskId.Contains(search, StringComparison.OrdinalIgnoreCase));
                if (!searchMatches)
                {
                    continue;
                }
            }

            // A thread may be keyed by either identifier, so a hit on Id or on a non-blank
            // RowTaskId marks the task; case sensitivity follows the set's own comparer.
            var hasExistingDiscussion = existingTaskIds is not null &&
                                        (existingTaskIds.Contains(task.Id) ||
                                         (!string.IsNullOrWhiteSpace(task.RowTaskId) && existingTaskIds.Contains(task.RowTaskId)));
            if (cloneForHighlight)
            {
                // Reusing an instance whose UI state already matches avoids one allocation per
                // task on each keystroke; otherwise a clone carries the new state and the caller's
                // shared instance is left as it was.
                if (task.HasExistingDiscussion == hasExistingDiscussion &&
                    string.Equals(task.HighlightQuery, search, StringComparison.Ordinal))
                {
                    results.Add(task);
                }
                else
                {
                    results.Add(task.CloneWithUiState(hasExistingDiscussion, search));
                }
            }
            else
            {
                // Without highlighting, a clone is made only when the discussion flag differs and
                // it gets an empty highlight; a reused instance keeps whatever HighlightQuery it
                // already had.
                results.Add(task.HasExistingDiscussion == hasExistingDiscussion
                    ? task
                    : task.CloneWithUiState(hasExistingDiscussion, string.Empty));
            }
        }

        return results;
    }

    /// <summary>
    /// Same inclusion criteria as <see cref="FilterTasks"/>, but stops after collecting
    /// <paramref name="maxResults"/> matches so callers that only render a bounded panel
    /// avoid allocating result entries for every task in a large project on each keystroke.
    /// </summary>
    public static List<ScheduleTaskOption> FilterTasksTopN(
        IReadOnlyList<ScheduleTaskOption> allTasks,
        ScheduleTaskFilterKind filter,
        string? searchQuery,
        IReadOnlySet<string>? existingTaskIds,
        int maxResults)
    {
        // Capacity is capped at 16 so large limits don't preallocate: maxResults 50 reserves 16
        // slots, 5 reserves 5, and 0 or less reserves 1.
        var results = new List<ScheduleTaskOption>(Math.Min(Math.Max(maxResults, 1), 16));
        // A non-positive limit returns the empty list before any task is examined.
        if (allTasks is null || allTasks.Count == 0 || maxResults <= 0)
        {
            return results;
        }

        var search = (searchQuery ?? string.Empty).Trim();

        foreach (var task in allTasks)
        {
            if (task is null || task.IsMilestone || !task.IsActive || string.IsNullOrWhiteSpace(task.Id))
            {
                continue;
            }

            var filterMatches = filter switch
            {
                ScheduleTaskFilterKind.Summary => task.IsSummary,
                ScheduleTaskFilterKind.Leaf => !task.IsSummary,
                ScheduleTaskFilterKind.Critical => task.IsCritical,
                ScheduleTaskFilterKind.Delayed => task.IsDelayed,
                ScheduleTaskFilterKind.InProgress => task.IsInProgress,
                _ => true
            };

            if (!filterMatches)
            {
                continue;
            }

            if (search.Length > 0)
            {
                var searchMatches = task.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || task.Wbs.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || task.Id.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(task.RowTaskId) && task.RowTaskId.Contains(search, StringComparison.OrdinalIgnoreCase));
                if (!searchMatches)
                {
                    continue;
                }
            }

            var hasExistingDiscussion = existingTaskIds is not null &&
                                        (existingTaskIds.Contains(task.Id) ||
                                         (!string.IsNullOrWhiteSpace(task.RowTaskId) && existingTaskIds.Contains(task.RowTaskId)));

            // Unlike FilterTasks, this path always records the trimmed search as highlight text.
            if (task.HasExistingDiscussion == hasExistingDiscussion &&
                string.Equals(task.HighlightQuery, search, StringComparison.Ordinal))
            {
                results.Add(task);
            }
            else
            {
                results.Add(task.CloneWithUiState(hasExistingDiscussion, search));
            }

            // Checked after adding, so exactly maxResults items come back when enough tasks match;
            // with maxResults 5 the scan stops at the fifth match and later tasks are never
            // visited.
            if (results.Count >= maxResults)
            {
                break;
            }
        }

        return results;
    }
    /// <summary>
    /// Tries, in order, an Id match, a RowTaskId match (preferring one whose WBS also matches), a
    /// WBS-only match and a unique name match, returning the first hit or null.
    /// </summary>
    public static ScheduleTaskOption? FindMatchingTaskForDialog(
        DiscussDialogItem? dialog,
        IReadOnlyList<ScheduleTaskOption> tasks)
    {
        if (dialog is null || tasks is null || tasks.Count == 0)
        {
            return null;
        }

        // Direct and saved-message threads have no task, so they never resolve to one.
        if (dialog.EffectiveIsDirectMessage || dialog.EffectiveIsSavedMessages)
        {
            return null;
        }

        string taskId = (dialog.TaskId ?? string.Empty).Trim();
        string wbs = (dialog.Wbs ?? string.Empty).Trim();

        // A blank task id or either general-discussion id means the thread isn't tied to a task.
        if (string.IsNullOrWhiteSpace(taskId) ||
            string.Equals(taskId, "GENERAL", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(taskId, "GENERAL_DISCUSSION", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Ids on both sides are trimmed and compared case-insensitively, and the first match in
        // list order wins.
        ScheduleTaskOption? directMatch = tasks.FirstOrDefault(t =>
            t != null &&
            !string.IsNullOrWhiteSpace(t.Id) &&
            string.Equals(t.Id.Trim(), taskId, StringComparison.OrdinalIgnoreCase));
        if (directMatch is not null)
        {
            return directMatch;
        }

        var rowMatches = tasks.Where(t =>
            t != null &&
            !string.IsNullOrWhiteSpace(t.RowTaskId) &&
            string.Equals(t.RowTaskId.Trim(), taskId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (rowMatches.Count > 0)
        {
            // A WBS of "ALL" is treated like a blank one and doesn't narrow the row matches.
            if (!string.IsNullOrWhiteSpace(wbs) && !string.Equals(wbs, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                var wbsRowMatch = rowMatches.FirstOrDefault(t =>
                    string.Equals((t.Wbs ?? string.Empty).Trim(), wbs, StringComparison.OrdinalIgnoreCase));
                if (wbsRowMatch is not null)
                {
                    return wbsRowMatch;
                }
            }
            // When no row match has the thread's WBS, the first row match in list order is
            // returned.
            return rowMatches[0];
        }

        // Reached only when neither identifier matched, so WBS alone decides, again ignoring
        // "ALL".
        if (!string.IsNullOrWhiteSpace(wbs) && !string.Equals(wbs, "ALL", StringComparison.OrdinalIgnoreCase))
        {
            var wbsMatch = tasks.FirstOrDefault(t =>
                t != null &&
                !string.IsNullOrWhiteSpace(t.Wbs) &&
                string.Equals(t.Wbs.Trim(), wbs, StringComparison.OrdinalIgnoreCase));
            if (wbsMatch is not null)
            {
                return wbsMatch;
            }
        }

        var taskName = (dialog.TaskName ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(taskName))
        {
            var nameMatches = tasks.Where(t =>
                t != null &&
                !string.IsNullOrWhiteSpace(t.Name) &&
                string.Equals(t.Name.Trim(), taskName, StringComparison.OrdinalIgnoreCase)).ToList();
            // A name shared by two or more tasks is ambiguous, so the method returns null rather
            // than pick one.
            if (nameMatches.Count == 1)
            {
                return nameMatches[0];
            }
        }

        return null;
    }
}
