/*
 * Turns a schedule snapshot into S-curve results for the whole project or for groups of tasks
 * called work packages, and fills in per-package progress figures. Most entry points first move
 * the status date to the Thursday of its week, then hand the curve math to SCurveCalculator.
 * Packages are found by walking the task list in its stored outline order: a task's children are
 * the contiguous rows after it with a deeper outline level, so every descendant walk stops at the
 * first row at the same or a shallower level. GenerateMultiScopeSCurve computes the whole-project
 * curve first and reuses its point dates, so every package curve shares one timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTAREL.Scheduler.Calculations;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    public class SCurveService
    {
        /// <summary>
        /// One row of the trade table: a key stored on the resulting scope, the name shown when no
        /// task is found, an icon prefix, and lowercase substrings tried against task names.
        /// </summary>
        private sealed class TradeDefinition
        {
            public string Key { get; set; }
            public string DefaultName { get; set; }
            public string IconEmoji { get; set; }
            public string[] MatchPatterns { get; set; }
        }

        /// <summary>
        /// Treats Monday as day 1 and Sunday as day 7, so weeks run Monday to Sunday. Saturday (6)
        /// gives a diff of -2, which is the Thursday before. Monday (1) gives +3, which is the
        /// Thursday after. Sunday becomes 7, so its diff is -3 and it maps back to the Thursday of
        /// the week that is ending.
        /// </summary>
        public static DateTime GetThursdayOfWeek(DateTime date)
        {
            int dowVal = (int)date.DayOfWeek;
            if (dowVal == 0) dowVal = 7; // Adjust Sunday to be the 7th day of week
            int diff = 4 - dowVal; // Thursday = 4
            // Date drops the time of day, so the result is always midnight.
            return date.Date.AddDays(diff);
        }

        public static DateTime ResolveStatusDate(ProjectSnapshot snapshot)
        {
            // Order of preference: the snapshot's StatusDate, then CurrentDate unless it is
            // MinValue, then today. A null snapshot falls straight through to today.
            DateTime date = snapshot?.StatusDate ?? (snapshot != null && snapshot.CurrentDate != DateTime.MinValue ? snapshot.CurrentDate : DateTime.Today);
            // A date that is already a Thursday is returned with its time of day intact. Any other
            // day goes through GetThursdayOfWeek and ends up at midnight.
            return date.DayOfWeek == DayOfWeek.Thursday ? date : GetThursdayOfWeek(date);
        }

        public SCurveResult GenerateSCurve(ProjectSnapshot snapshot)
        {
            if (snapshot == null) return null;
            DateTime statusDate = ResolveStatusDate(snapshot);
            // The weekly anchor comes from the general settings. It falls back to Thursday when
            // there are no settings or no General section.
            var settings = SettingsService.Instance.Current ?? new AppSettings();
            DayOfWeek weeklyAnchorDay = (DayOfWeek)(settings.General != null ? (int)settings.General.DefaultWeekAnchor : (int)DayOfWeek.Thursday);
            // The monthly anchor is the day of the month of the project start. For example, a
            // start on 17 March gives 17. With no start date, the status date's day is used
            // instead.
            int monthlyAnchorDay = snapshot.StartDate.HasValue ? snapshot.StartDate.Value.Day : statusDate.Day;
            return GenerateSCurve(snapshot, statusDate, SCurveFrequency.Weekly, weeklyAnchorDay, monthlyAnchorDay);
        }

        /// <summary>
        /// Same as the parameterless overload, except that the caller chooses the frequency and the
        /// weekly anchor instead of taking them from settings.
        /// </summary>
        public SCurveResult GenerateSCurve(ProjectSnapshot snapshot, SCurveFrequency frequency, DayOfWeek weeklyAnchorDay)
        {
            if (snapshot == null) return null;
            DateTime statusDate = ResolveStatusDate(snapshot);
            int monthlyAnchorDay = snapshot.StartDate.HasValue ? snapshot.StartDate.Value.Day : statusDate.Day;
            return GenerateSCurve(snapshot, statusDate, frequency, weeklyAnchorDay, monthlyAnchorDay);
        }

        /// <summary>
        /// Generates the S-Curve result for the given snapshot with explicit options.
        /// </summary>
        public SCurveResult GenerateSCurve(ProjectSnapshot snapshot, DateTime statusDate, SCurveFrequency frequency, DayOfWeek weeklyAnchorDay, int monthlyAnchorDay)
        {
            if (snapshot == null) return null;

            // Align statusDate to Thursday for consistency across the calculation engine
            if (statusDate.DayOfWeek != DayOfWeek.Thursday)
            {
                statusDate = GetThursdayOfWeek(statusDate);
            }

            var calculator = new SCurveCalculator();
            return calculator.Calculate(snapshot, statusDate, frequency, weeklyAnchorDay, monthlyAnchorDay);
        }

        public SCurveResult GenerateSCurveForScope(
            ProjectSnapshot snapshot,
            WorkPackageScope scope,
            DateTime statusDate,
            SCurveFrequency frequency,
            DayOfWeek weeklyAnchorDay,
            int monthlyAnchorDay,
            List<DateTime> sharedBoundaries = null)
        {
            if (snapshot == null) return null;

            if (statusDate.DayOfWeek != DayOfWeek.Thursday)
            {
                statusDate = GetThursdayOfWeek(statusDate);
            }

            var calculator = new SCurveCalculator();
            // A null timeline lets the scope use its own dates; the export passes the overall
            // curve's dates here, as GenerateMultiScopeSCurve does.
            return calculator.Calculate(snapshot, scope, statusDate, frequency, weeklyAnchorDay, monthlyAnchorDay, sharedBoundaries);
        }

        // ─── Combined Multi-Scope Discovery & Generation ───────────────────────

        /// <summary>
        /// Discovers all available work package groups in the current schedule
        /// (the entire project, the main project summary, standard trades and other summary groups).
        /// </summary>
        public List<WorkPackageScope> DiscoverWorkPackages(ProjectSnapshot snapshot)
        {
            // The scopes come out in a fixed order: Entire Project, then the project summary if
            // one is found, then one entry per StandardTrades row in table order (found or not),
            // then custom groups. Callers rely on the first entry being the OVERALL scope.
            var scopes = new List<WorkPackageScope>();

            // 1. Always include "Overall Project"
            var allLeafIds = new List<int>();
            if (snapshot?.Tasks != null)
            {
                foreach (var t in snapshot.Tasks)
                {
                    // A usable leaf must be a non-summary, active task without Flag1, with both
                    // dates set and a finish that is not before its start. GetDescendantIds
                    // applies the same test, so the overall count and the package counts agree.
                    if (t != null && !t.IsSummary && t.IsActive && !t.Flag1 && t.Start.HasValue && t.Finish.HasValue && t.Finish.Value >= t.Start.Value)
                    {
                        allLeafIds.Add(t.Id);
                    }
                }
            }

            // The overall scope is always marked in scope, even when it has no leaves. This means
            // an empty schedule still yields one selectable entry.
            scopes.Add(new WorkPackageScope
            {
                SummaryTaskId = 0,
                DisplayName = "🌍 Entire Project",
                RawTaskName = snapshot?.Name ?? "Entire Project",
                CleanName = "Entire Project",
                TradeKey = "OVERALL",
                IconEmoji = "🌍",
                IsInScope = true,
                OutlineLevel = 0,
                DescendantTaskIds = allLeafIds
            });

            // With no tasks at all, every trade is listed as not found at outline level 3, and no
            // further discovery runs.
            if (snapshot?.Tasks == null || snapshot.Tasks.Count == 0)
            {
                // Return standard trades as not-in-scope if no tasks found
                foreach (var trade in StandardTrades)
                {
                    scopes.Add(new WorkPackageScope
                    {
                        SummaryTaskId = 0,
                        DisplayName = trade.IconEmoji + " " + trade.DefaultName + " (Not Found)",
                        RawTaskName = trade.DefaultName,
                        CleanName = trade.DefaultName,
                        TradeKey = trade.Key,
                        IconEmoji = trade.IconEmoji,
                        IsInScope = false,
                        OutlineLevel = 3,
                        DescendantTaskIds = new List<int>()
                    });
                }
                return scopes;
            }

            // 2. Find the main project summary task and add it as its own scope
            var projectSummary = FindMainProjectSummary(snapshot.Tasks);

            if (projectSummary != null)
            {
                // Its descendants are every usable leaf under the summary, so the scope covers all
                // trades below it together.
                var summaryDescendants = GetDescendantIds(snapshot.Tasks, projectSummary);
                string summaryName = TitleCaseClean(projectSummary.Name);
                // Cleaned names shorter than three characters are treated as meaningless and
                // replaced by a generic label.
                if (string.IsNullOrWhiteSpace(summaryName) || summaryName.Length < 3)
                {
                    summaryName = "Project Execution";
                }

                scopes.Add(new WorkPackageScope
                {
                    SummaryTaskId = projectSummary.Id,
                    DisplayName = "🚧 " + summaryName,
                    RawTaskName = projectSummary.Name,
                    CleanName = summaryName,
                    TradeKey = "EXEC",
                    IconEmoji = "🚧",
                    IsInScope = true,
                    OutlineLevel = projectSummary.OutlineLevel,
                    DescendantTaskIds = summaryDescendants
                });
            }

            // 3. Collect candidate summary tasks under the project summary
            List<TaskData> candidateWPs = new List<TaskData>();
            // Holds the ids already claimed by a trade. It ensures no task feeds two trade
            // packages and that claimed tasks are not re-added as custom groups in step 5.
            HashSet<int> matchedTaskIds = new HashSet<int>();

            if (projectSummary != null)
            {
                // Relies on the task list being in outline order. Rows belonging to the summary
                // are the ones directly after it.
                int projectSummaryIndex = snapshot.Tasks.IndexOf(projectSummary);
                if (projectSummaryIndex >= 0)
                {
                    for (int i = projectSummaryIndex + 1; i < snapshot.Tasks.Count; i++)
                    {
                        var t = snapshot.Tasks[i];
                        if (t == null) continue;

                        // The first row at or above the summary's level ends its outline block.
                        // For a summary at level 2, the loop stops at the next row at level 1 or
                        // 2.
                        if (t.OutlineLevel <= projectSummary.OutlineLevel)
                        {
                            break; // Reached the end of the project summary outline group
                        }

                        // Look up to 2 levels deeper
                        if (t.OutlineLevel <= projectSummary.OutlineLevel + 2)
                        {
                            if (t.IsSummary || IsStandardTrade(t.Name))
                            {
                                candidateWPs.Add(t);
                            }
                        }
                    }
                }
            }
            else
            {
                // If root not found, skip excluded groups with their descendants and collect candidates from the two top usable outline levels
                HashSet<int> summaryIds = new HashSet<int>();
                // Rows whose names mark them as excluded groups are collected together with their
                // contiguous deeper block. A null row inside the block neither adds an id nor ends
                // the block.
                for (int i = 0; i < snapshot.Tasks.Count; i++)
                {
                    var t = snapshot.Tasks[i];
                    if (t == null) continue;
                    if (IsExcludedSummaryTask(t.Name))
                    {
                        summaryIds.Add(t.Id);
                        // Add its descendants
                        for (int j = i + 1; j < snapshot.Tasks.Count; j++)
                        {
                            var desc = snapshot.Tasks[j];
                            if (desc != null && desc.OutlineLevel > t.OutlineLevel)
                            {
                                summaryIds.Add(desc.Id);
                            }
                            else if (desc != null && desc.OutlineLevel <= t.OutlineLevel)
                            {
                                break;
                            }
                        }
                    }
                }

                // If more than one level-1 summary exists, levels 1 and 2 are searched. Otherwise
                // the single level-1 row is taken as the root and levels 2 and 3 are searched.
                int minLevel = snapshot.Tasks.Count(t => t != null && t.IsSummary && t.OutlineLevel == 1) > 1 ? 1 : 2;
                foreach (var t in snapshot.Tasks)
                {
                    if (t == null || summaryIds.Contains(t.Id)) continue;
                    if (t.OutlineLevel >= minLevel && t.OutlineLevel <= minLevel + 1)
                    {
                        if (t.IsSummary || IsStandardTrade(t.Name))
                        {
                            candidateWPs.Add(t);
                        }
                    }
                }
            }

            // 4. Match standard trades first
            foreach (var trade in StandardTrades)
            {
                TaskData match = null;
                // Trades are preferred directly under the project summary. Without one, the
                // shallowest candidate level is used, or 2 when there are no candidates.
                int preferredLevel = projectSummary != null ? projectSummary.OutlineLevel + 1 :
                                     (candidateWPs.Count > 0 ? candidateWPs.Min(c => c.OutlineLevel) : 2);

                // Pass 1: Match at the preferred level (or lowest available candidate level)
                foreach (var cand in candidateWPs)
                {
                    // Candidates are scanned in schedule order, so the first matching row wins.
                    // Trades earlier in StandardTrades claim rows first, and a later trade cannot
                    // take a row that is already claimed.
                    if (!matchedTaskIds.Contains(cand.Id) && cand.OutlineLevel == preferredLevel && MatchesTradeExact(cand.Name, trade))
                    {
                        match = cand;
                        break;
                    }
                }

                // Pass 2: Otherwise match the first available candidate at any level
                if (match == null)
                {
                    // Falls back to any level, which lets a trade be found when the schedule nests
                    // it deeper or shallower than expected.
                    foreach (var cand in candidateWPs)
                    {
                        if (!matchedTaskIds.Contains(cand.Id) && MatchesTradeExact(cand.Name, trade))
                        {
                            match = cand;
                            break;
                        }
                    }
                }

                if (match != null)
                {
                    matchedTaskIds.Add(match.Id);
                    // A matched non-summary row yields itself as its only descendant, provided it
                    // is a usable leaf.
                    var descendants = GetDescendantIds(snapshot.Tasks, match);
                    string cleanName = TitleCaseClean(match.Name);
                    if (trade.Key == "PRE_ACT")
                    {
                        string name = (match.Name ?? string.Empty).Trim().ToUpperInvariant();
                        // Only a name that is exactly one of these spellings, after trimming and
                        // uppercasing, is replaced by the trade's default name. Longer names
                        // containing them keep their cleaned form.
                        if (name == "PREPARATION" || name == "PREP" || name == "PREPARE" || name == "PREPARATIONS" || name == "PREAPRE" || name == "PERPARATION" || name == "PREPERATİON")
                        {
                            cleanName = trade.DefaultName;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(cleanName))
                    {
                        cleanName = trade.DefaultName;
                    }

                    scopes.Add(new WorkPackageScope
                    {
                        SummaryTaskId = match.Id,
                        DisplayName = trade.IconEmoji + " " + cleanName,
                        RawTaskName = match.Name,
                        CleanName = cleanName,
                        TradeKey = trade.Key,
                        IconEmoji = trade.IconEmoji,
                        IsInScope = descendants.Count > 0,
                        OutlineLevel = match.OutlineLevel,
                        DescendantTaskIds = descendants
                    });
                }
                else
                {
                    // Dynamically add as unavailable/faded
                    scopes.Add(new WorkPackageScope
                    {
                        SummaryTaskId = 0,
                        DisplayName = trade.IconEmoji + " " + trade.DefaultName + " (Not Found)",
                        RawTaskName = trade.DefaultName,
                        CleanName = trade.DefaultName,
                        TradeKey = trade.Key,
                        IconEmoji = trade.IconEmoji,
                        IsInScope = false,
                        OutlineLevel = (projectSummary != null ? projectSummary.OutlineLevel + 1 : 3),
                        DescendantTaskIds = new List<int>()
                    });
                }
            }

            // 5. Dynamically add any other candidate summary WPs that didn't match standard trades
            int otherPreferredLevel = projectSummary != null ? projectSummary.OutlineLevel + 1 : (candidateWPs.Count > 0 ? candidateWPs.Min(c => c.OutlineLevel) : 2);
            foreach (var cand in candidateWPs)
            {
                if (!matchedTaskIds.Contains(cand.Id) && cand.OutlineLevel == otherPreferredLevel)
                {
                    // A non-summary row can only be a candidate because it matched a trade
                    // pattern. Such a row is skipped here when another row already claimed that
                    // trade.
                    if (!cand.IsSummary) continue; // Only add custom summary groups dynamically

                    var descendants = GetDescendantIds(snapshot.Tasks, cand);
                    if (descendants.Count > 0)
                    {
                        string cleanName = TitleCaseClean(cand.Name);
                        scopes.Add(new WorkPackageScope
                        {
                            SummaryTaskId = cand.Id,
                            DisplayName = "📦 " + cleanName,
                            RawTaskName = cand.Name,
                            CleanName = cleanName,
                            TradeKey = "CUSTOM",
                            IconEmoji = "📦",
                            IsInScope = true,
                            OutlineLevel = cand.OutlineLevel,
                            DescendantTaskIds = descendants
                        });
                    }
                }
            }

            return scopes;
        }

        /// <summary>
        /// Gets all summary outline levels available in the project schedule,
        /// together with how many active/in-progress packages and descendant tasks are inside each.
        /// </summary>
        public List<OutlineLevelSummary> GetAvailableOutlineLevels(ProjectSnapshot snapshot)
        {
            return OutlineScopeDiscoverer.GetAvailableOutlineLevels(snapshot);
        }

        /// <summary>
        /// Resolves the default outline level to use for Outline mode.
        /// Prefers the requested level if it exists with active packages, then inherits from
        /// parent, then smallest valid level with active packages.
        /// </summary>
        public int ResolveDefaultOutlineLevel(ProjectSnapshot snapshot, int preferredLevel = 0)
        {
            return OutlineScopeDiscoverer.ResolveDefaultOutlineLevel(snapshot, preferredLevel);
        }

        /// <summary>
        /// Discovers the work packages for the selected view mode: outline scopes at the selected level in Outline mode, trade packages otherwise.
        /// </summary>
        public List<WorkPackageScope> DiscoverWorkPackages(ProjectSnapshot snapshot, WorkPackageViewMode viewMode, int outlineLevel = 0)
        {
            if (viewMode == WorkPackageViewMode.Outline)
            {
                // In Outline mode the scopes come from OutlineScopeDiscoverer and outlineLevel
                // selects the level. In every other mode outlineLevel is ignored.
                return OutlineScopeDiscoverer.DiscoverOutlineScopes(snapshot, outlineLevel);
            }
            return DiscoverWorkPackages(snapshot);
        }

        /// <summary>
        /// Discovers and evaluates planned/actual percent completion for all scopes in the selected Outline view mode.
        /// </summary>
        public List<WorkPackageScope> CalculateOutlineWorkPackageProgress(ProjectSnapshot snapshot, int outlineLevel = 0)
        {
            var scopes = DiscoverWorkPackages(snapshot, WorkPackageViewMode.Outline, outlineLevel);
            // Discovery and progress run as two passes. The progress pass writes its figures onto
            // the same scope objects that discovery returned.
            return CalculateWorkPackageProgress(snapshot, scopes);
        }

        /// <summary>
        /// Discovers and evaluates planned/actual percent completion for all scopes in the Trades view mode.
        /// </summary>
        public List<WorkPackageScope> CalculateAllWorkPackageProgress(ProjectSnapshot snapshot)
        {
            var scopes = DiscoverWorkPackages(snapshot);
            return CalculateWorkPackageProgress(snapshot, scopes);
        }

        private List<WorkPackageScope> CalculateWorkPackageProgress(ProjectSnapshot snapshot, List<WorkPackageScope> scopes)
        {
            // With no tasks, the scopes are returned untouched. A null scope list becomes an empty
            // list, so callers never receive null here.
            if (scopes == null || snapshot == null || snapshot.Tasks == null || snapshot.Tasks.Count == 0)
            {
                return scopes ?? new List<WorkPackageScope>();
            }

            // Progress always uses the snapshot's own Thursday-aligned status date and a weekly
            // frequency, whatever the chart settings are.
            DateTime statusDate = ResolveStatusDate(snapshot);
            var settings = SettingsService.Instance.Current ?? new AppSettings();
            DayOfWeek weeklyAnchorDay = (DayOfWeek)(settings.General != null ? (int)settings.General.DefaultWeekAnchor : (int)DayOfWeek.Thursday);
            int monthlyAnchorDay = snapshot.StartDate.HasValue ? snapshot.StartDate.Value.Day : statusDate.Day;

            var calculator = new SCurveCalculator();

            foreach (var scope in scopes)
            {
                if (scope == null) continue;

                if (scope.IsInScope && scope.DescendantTaskIds != null && scope.DescendantTaskIds.Count > 0)
                {
                    try
                    {
                        // A null actual percent is reported as 0 below, so a package with no
                        // actual data reads as not started.
                        var res = calculator.CalculateInternal(snapshot, scope, statusDate, SCurveFrequency.Weekly, weeklyAnchorDay, monthlyAnchorDay, null, true);
                        scope.PlannedPercent = res.CurrentPlannedPercentAtStatus;
                        scope.ActualPercent = res.CurrentActualPercentAtStatus ?? 0;
                        scope.AheadDelayDays = res.CurrentAheadDelayDays;
                        scope.CalendarAheadDelayDays = res.CurrentCalendarAheadDelayDays;
                        scope.PlannedFinishDate = res.PlannedFinishDate;
                        scope.IsPastPlannedFinish = res.IsPastPlannedFinish;
                        scope.DaysPastPlannedFinish = res.DaysPastPlannedFinish;
                    }
                    catch
                    {
                        scope.PlannedPercent = 0;
                        scope.ActualPercent = 0;
                        scope.AheadDelayDays = null;
                        scope.CalendarAheadDelayDays = null;
                        scope.IsPastPlannedFinish = false;
                        scope.DaysPastPlannedFinish = 0;
                    }
                }
                else
                {
                    // Scopes that are out of scope or have no leaves get neutral figures. This
                    // prevents values from an earlier run from lingering on reused objects.
                    scope.PlannedPercent = 0;
                    scope.ActualPercent = 0;
                    scope.AheadDelayDays = null;
                    scope.CalendarAheadDelayDays = null;
                    scope.IsPastPlannedFinish = false;
                    scope.DaysPastPlannedFinish = 0;
                }
            }
            return scopes;
        }

        /// <summary>
        /// Generates the master S-curve along with individual fingerprints for all showable work packages.
        /// Uses default Trades view mode, default outline level 0, and max 12 outline scopes.
        /// </summary>
        public MultiScopeSCurveResult GenerateMultiScopeSCurve(
            ProjectSnapshot snapshot,
            DateTime statusDate,
            SCurveFrequency frequency,
            DayOfWeek weeklyAnchorDay,
            int monthlyAnchorDay)
        {
            // Because the mode here is Trades, the cap of 12 scopes never takes effect. The cap is
            // only enforced in Outline mode.
            return GenerateMultiScopeSCurve(snapshot, statusDate, frequency, weeklyAnchorDay, monthlyAnchorDay, WorkPackageViewMode.Trades, 0, 12);
        }

        /// <summary>
        /// Generates the master S-curve along with individual fingerprints for all showable work packages
        /// based on the user's chosen view mode.
        /// </summary>
        public MultiScopeSCurveResult GenerateMultiScopeSCurve(
            ProjectSnapshot snapshot,
            DateTime statusDate,
            SCurveFrequency frequency,
            DayOfWeek weeklyAnchorDay,
            int monthlyAnchorDay,
            WorkPackageViewMode viewMode,
            int outlineLevel = 0,
            int maxOutlineScopes = 12)
        {
            var result = new MultiScopeSCurveResult();

            // Returns an empty result rather than null, so callers can read its lists without a
            // null check.
            if (snapshot == null) return result;

            // 1. Discover all work packages based on selected view mode
            var scopes = DiscoverWorkPackages(snapshot, viewMode, outlineLevel);
            // The statusDate is passed to the calculator as given, without the Thursday alignment
            // that GenerateSCurve applies.
            if (scopes == null || scopes.Count == 0) return result;

            // 2. Identify the overall project scope (defaulting to the first scope)
            var overallScope = scopes.Find(s => s.TradeKey == "OVERALL") ?? scopes[0];

            // 3. Generate the base S-Curve of the overall project (which forms the master timeline)
            var calculator = new SCurveCalculator();
            // This call is not wrapped in try/catch. An error in the overall curve reaches the
            // caller, whereas errors in individual packages are swallowed further down.
            var overallResult = calculator.Calculate(
                snapshot,
                overallScope,
                statusDate,
                frequency,
                weeklyAnchorDay,
                monthlyAnchorDay,
                null);

            result.OverallResult = overallResult;

            // Without overall points there is no timeline to share, so no package curves are
            // produced.
            if (overallResult == null || overallResult.Points == null || overallResult.Points.Count == 0)
            {
                return result;
            }

            // 4. Extract exact timeline boundaries to enforce perfect horizontal alignment
            var sharedBoundaries = new List<DateTime>();
            // Every package curve below is computed on these exact dates. This is what lets the
            // curves be overlaid point for point on one axis.
            foreach (var pt in overallResult.Points)
            {
                sharedBoundaries.Add(pt.Date);
            }
            result.Boundaries = sharedBoundaries;

            // Calculate total pool of actually discoverable meaningful scopes across the project
            int totalMeaningfulScopes = 0;
            // Counts every in-scope package with leaves, regardless of the cap. For example, 15
            // such outline scopes with a cap of 12 gives a total of 15, while only 12 curves are
            // generated.
            foreach (var s in scopes)
            {
                if (s != null && s.IsInScope && s.TradeKey != "OVERALL" && s.DescendantTaskIds != null && s.DescendantTaskIds.Count > 0)
                {
                    totalMeaningfulScopes++;
                }
            }
            result.TotalAvailableScopeCount = totalMeaningfulScopes;

            // 5. Generate independent curves for all active fingerprints, enforcing the configured max limit
            int meaningfulScopesGenerated = 0;
            bool enforceLimit = (viewMode == WorkPackageViewMode.Outline && maxOutlineScopes > 0);

            foreach (var scope in scopes)
            {
                if (scope == null || !scope.IsInScope) continue;

                // Reuse overall result for the Overall Project fingerprint
                if (scope.TradeKey == "OVERALL")
                {
                    // The already computed overall curve is reused. It does not count toward the
                    // cap.
                    result.ScopeResults.Add(new KeyValuePair<WorkPackageScope, SCurveResult>(scope, overallResult));
                    continue;
                }

                // Skip unavailable/empty scopes
                if (scope.DescendantTaskIds == null || scope.DescendantTaskIds.Count == 0)
                    continue;

                // Cap meaningful scopes under aggregation to prevent chart clutter and lag
                if (enforceLimit && meaningfulScopesGenerated >= maxOutlineScopes)
                {
                    result.IsTruncated = true;
                    continue;
                }

                try
                {
                    var scopeRes = calculator.Calculate(
                        snapshot,
                        scope,
                        statusDate,
                        frequency,
                        weeklyAnchorDay,
                        monthlyAnchorDay,
                        sharedBoundaries);

                    result.ScopeResults.Add(new KeyValuePair<WorkPackageScope, SCurveResult>(scope, scopeRes));
                    // The counter grows only on success. A package whose calculation throws does
                    // not use up one of the capped slots.
                    meaningfulScopesGenerated++;
                }
                catch
                {
                    // Skip compute errors for individual scopes to ensure others succeed
                }
            }

            return result;
        }

        // ─── Matching & Cleanup Helpers ──────────────────────────

        private static readonly TradeDefinition[] StandardTrades = new[]
        {
            new TradeDefinition { Key = "PRE_ACT", DefaultName = "Preparation", IconEmoji = "🥢", MatchPatterns = new[] { "prep", "pre-act", "mobilization", "mobilizasyon", "preparation", "prepara̤on" } },
            new TradeDefinition { Key = "WATER", DefaultName = "Water Works", IconEmoji = "💧", MatchPatterns = new[] { "water", " su ", "plumbing", "tesisat", "waterproof", "yalıtım", "watertest", "su testi", "drainage", "drenaj", "sewer", "kanalizasyon", "gutter", "oluk", "avaklanma", "toprak altı", "sihhi tesisat", "waterworks", "water works" } },
            new TradeDefinition { Key = "EARTHWORK", DefaultName = "Earthworks", IconEmoji = "🚜", MatchPatterns = new[] { "earthwork", "earthworks", "topraksal", "excavation", "kazı", "soil", "zemin", "trench", "hafriyat", "toprak işleri", "jeotekstil", "geotextile", "hcktokazı", "hck to kazı", "backfill", "dolgu", "hck" } },
            new TradeDefinition { Key = "ELECTRICAL", DefaultName = "Electrical", IconEmoji = "⚡", MatchPatterns = new[] { "electrical", "electric", "elektrik", "elc", "lighting", "aydınlatma", "power", "high voltage", "orta gerilim", "low voltage", "alçak gerilim", "grounding", "topraklama", "panel", "kenar pano", "cable", "kablo", "channel", "jk", "kablo kapatma" } },
            new TradeDefinition { Key = "INFRASTRUCTURE", DefaultName = "Infrastructure", IconEmoji = "🏗️", MatchPatterns = new[] { "infra", "altyapı", "spool", "infrastructure", "road", "curb", "pedestrian", "yaya yolu", "bariyer kaldırım" } },
            new TradeDefinition { Key = "COMMISSIONING", DefaultName = "Commissioning", IconEmoji = "✅", MatchPatterns = new[] { "commission", "commissioning", "devreye alma", "pre-commissioning", "önhazırlık", "ptw", "izin sistemi" } }
        };

        private static bool MatchesTradeExact(string name, TradeDefinition trade)
        {
            if (string.IsNullOrWhiteSpace(name) || trade?.MatchPatterns == null) return false;
            // Matching is by substring, not by whole-name equality. The padding spaces let a
            // pattern that begins or ends with a space also match at the very start or end of the
            // name.
            string lower = " " + name.Trim().ToLowerInvariant() + " ";

            foreach (var pattern in trade.MatchPatterns)
            {
                // Patterns with edge spaces are compared as written. All other patterns are
                // lowercased first, and the name is already lowercase.
                if (pattern.StartsWith(" ") || pattern.EndsWith(" "))
                {
                    if (lower.Contains(pattern)) return true;
                }
                else
                {
                    if (lower.Contains(pattern.ToLowerInvariant())) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a non-summary row may still be a package candidate: true when any trade
        /// pattern appears in its name.
        /// </summary>
        private static bool IsStandardTrade(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            foreach (var trade in StandardTrades)
            {
                if (MatchesTradeExact(name, trade)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the ids of usable leaves under a work package. A leaf package returns at most
        /// its own id.
        /// </summary>
        private static List<int> GetDescendantIds(List<TaskData> allTasks, TaskData wp)
        {
            var ids = new List<int>();
            if (allTasks == null || wp == null) return ids;

            if (!wp.IsSummary)
            {
                if (wp.IsActive && !wp.Flag1 && wp.Start.HasValue && wp.Finish.HasValue && wp.Finish.Value >= wp.Start.Value)
                {
                    ids.Add(wp.Id);
                }
                return ids;
            }

            // IndexOf finds the package's position in the list. A package that is not in the list
            // yields no descendants.
            int startIdx = allTasks.IndexOf(wp);
            if (startIdx < 0) return ids;

            for (int i = startIdx + 1; i < allTasks.Count; i++)
            {
                var t = allTasks[i];
                if (t == null) continue;

                // The block ends at the first row at or above the package's level. This assumes
                // children follow their parent contiguously.
                if (t.OutlineLevel <= wp.OutlineLevel)
                {
                    break;
                }

                // Nested summary rows are passed over, but their leaves are still collected
                // because the walk continues through them.
                if (!t.IsSummary && t.IsActive && !t.Flag1 && t.Start.HasValue && t.Finish.HasValue && t.Finish.Value >= t.Start.Value)
                {
                    ids.Add(t.Id);
                }
            }

            return ids;
        }

        private static string TitleCaseClean(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // Splitting with RemoveEmptyEntries collapses runs of spaces. For example, "CIVIL
            // WORKS wbs" becomes "Civil Works WBS".
            string[] parts = name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                // Listed acronyms stay uppercase, and the listed words map to one fixed spelling.
                // For example, "FENDER'S" becomes "Fender".
                if (string.Equals(p, "WBS", StringComparison.OrdinalIgnoreCase)) parts[i] = "WBS";
                else if (string.Equals(p, "BOQ", StringComparison.OrdinalIgnoreCase)) parts[i] = "BOQ";
                else if (string.Equals(p, "SOW", StringComparison.OrdinalIgnoreCase)) parts[i] = "SOW";
                else if (string.Equals(p, "JETTY", StringComparison.OrdinalIgnoreCase) || string.Equals(p, "JETY", StringComparison.OrdinalIgnoreCase)) parts[i] = "Jetty";
                else if (string.Equals(p, "FENDER", StringComparison.OrdinalIgnoreCase) || string.Equals(p, "FENDER'S", StringComparison.OrdinalIgnoreCase)) parts[i] = "Fender";
                else if (p.Length > 1) parts[i] = char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant();
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Marks summary names that are not to be treated as work packages. These rows are skipped
        /// when choosing the project summary, and in the fallback search they are skipped together
        /// with everything under them.
        /// </summary>
        private static bool IsExcludedSummaryTask(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string up = name.Trim().ToUpperInvariant();
            // These are substring tests, so any name that merely contains one of the words is
            // excluded, wherever the word appears.
            if (up.Contains("PROJECT") || up.Contains("PROJE") || up.Contains("SOW") ||
                up.Contains("SCOPE") || up.Contains("WORK PLAN") || up.Contains("GENERAL") ||
                up.Contains("NORTH FIELD") || up.Contains("NORTH FİELD"))
            {
                return true;
            }

            if (up.Contains("TERMINAL") || up.Contains("REFINERY") || up.Contains("JETTY") ||
                up.Contains("CARGO") || up.Contains("SEAMEN") || up.Contains("PIER") || up.Contains("LIQUID"))
            {
                return true;
            }

            // Names that match exactly after optional leading WBS numbers (e.g. "1.0 ", "2.1.3 ")
            if (System.Text.RegularExpressions.Regex.IsMatch(up, @"^(?:\d+(?:\.\d+)*\s*)?(?:PROJECT EXECUTION|EXECUTION|EXECUTİON|CIVIL WORKS?|CIVIL|JETTY|PIPING(?: WORKS)?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return true;
            }

            return false;
        }

        private static TaskData FindMainProjectSummary(List<TaskData> tasks)
        {
            if (tasks == null || tasks.Count == 0) return null;

            // Pass 1: Strict exact match for standard project execution roots
            for (int level = 2; level <= 3; level++)
            {
                foreach (var t in tasks)
                {
                    if (t != null && t.IsSummary && t.OutlineLevel <= level)
                    {
                        if (IsExcludedSummaryTask(t.Name)) continue;

                        string up = (t.Name ?? string.Empty).Trim().ToUpperInvariant();
                        // Strips a leading numeric prefix such as "1.2.3 " so the name can be
                        // compared as a whole.
                        up = System.Text.RegularExpressions.Regex.Replace(up, @"^\d+(?:\.\d+)*\s*", string.Empty).Trim();
                        if (up == "PROJECT EXECUTION" || up == "EXECUTION" || up == "EXECUTİON" ||
                            up == "CIVIL WORK" || up == "CIVIL" || up == "CIVIL WORKS" ||
                            up == "JETTY" || up == "PIPING" || up == "PIPING WORKS" ||
                            up == "EXEC")
                        {
                            return t;
                        }
                    }
                }
            }

            // Pass 2: Contains "EXEC" together with WBS, PIPING, JETTY or CIVIL
            for (int level = 2; level <= 3; level++)
            {
                foreach (var t in tasks)
                {
                    if (t != null && t.IsSummary && t.OutlineLevel <= level)
                    {
                        if (IsExcludedSummaryTask(t.Name)) continue;

                        string up = (t.Name ?? string.Empty).ToUpperInvariant();
                        // Here "EXEC" may appear anywhere in the name, but it must come with one
                        // of the companion words.
                        if (up.Contains("EXEC"))
                        {
                            if (up.Contains("WBS") || up.Contains("PIPING") || up.Contains("JETTY") || up.Contains("CIVIL"))
                            {
                                return t;
                            }
                        }
                    }
                }
            }

            // Pass 3: Fallback to the summary task containing "EXEC" at the lowest outline level,
            // then by the number of descendant active leaf tasks.
            TaskData best = null;
            int bestDescendantCount = -1;

            // Among summaries at level 3 or shallower that contain "EXEC", the lowest outline
            // level wins. Ties go to the row with more usable leaves, and equal counts keep the
            // earlier row. For example, a level-2 row with 40 leaves loses to a level-2 row with
            // 55, but both lose to a level-1 row with 10.
            foreach (var t in tasks)
            {
                if (t != null && t.IsSummary && t.OutlineLevel <= 3)
                {
                    if (IsExcludedSummaryTask(t.Name)) continue;

                    string up = (t.Name ?? string.Empty).ToUpperInvariant();
                    if (up.Contains("EXEC"))
                    {
                        var descendants = GetDescendantIds(tasks, t);
                        if (best == null)
                        {
                            best = t;
                            bestDescendantCount = descendants.Count;
                        }
                        else
                        {
                            // Prefer lower outline level to ensure we select the main root and avoid sub-detail trap
                            if (t.OutlineLevel < best.OutlineLevel)
                            {
                                best = t;
                                bestDescendantCount = descendants.Count;
                            }
                            else if (t.OutlineLevel == best.OutlineLevel && descendants.Count > bestDescendantCount)
                            {
                                best = t;
                                bestDescendantCount = descendants.Count;
                            }
                        }
                    }
                }
            }

            // Returns null when no row qualifies. The caller then falls back to searching the top
            // outline levels.
            return best;
        }
    }
}
