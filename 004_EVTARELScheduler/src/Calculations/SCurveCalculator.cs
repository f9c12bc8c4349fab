/*
 * Turns a project snapshot into cumulative planned and actual percent-complete points at weekly or
 * monthly boundaries. It also gives day offsets between actual progress and the date the plan
 * reached that level. Every Calculate overload funnels into CalculateInternal, which filters
 * eligible tasks, picks one weighting basis, derives the planned window and boundaries, and
 * evaluates each boundary for plan and actual. Working time is read through one
 * ScopedCalendarIndex per calendar per call, shared by all tasks on that calendar.
 * CalculateEarnedScheduleDays then reads the finished planned series, and the results are copied
 * onto the WorkPackageScope when one is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Calculations
{
    /// <summary>
    /// Holds no per-instance state; only the static compiled regex is shared, so every result is
    /// built from the arguments of that one call alone.
    /// </summary>
    public class SCurveCalculator
    {
        /// <summary>
        /// Matches the first signed number in a text, with either '.' or ',' as the decimal
        /// separator; GetScopeTaskDuration turns the comma into a dot before parsing with the
        /// invariant culture.
        /// </summary>
        private static readonly Regex DurationNumberPattern = new Regex(@"[-+]?\d+(?:[\.,]\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// Pairs a task with the weight chosen for it once per call, so the boundary loop never
        /// recomputes weights; the weights are also summed into the divisor used for every percent.
        /// </summary>
        private sealed class WeightedTask
        {
            public TaskData Task { get; set; }
            public double Weight { get; set; }
        }

        /// <summary>
        /// Calendar cache used by <see cref="CalculateInternal"/>.
        /// When the active date range is small (calendar-day count is at most
        /// <see cref="MaxIndexedDays"/>), every <see cref="GetWorkingMinutes"/>
        /// query against a calendar can be served from prefix sums instead of the
        /// per-day scan. Wider ranges fall back to the per-call scan.
        /// </summary>
        internal sealed class ScopedCalendarIndex
        {
            private const int MaxIndexedDays = 40_000;

            private readonly CalendarData _calendar;
            private readonly DateTime _baseDate;
            private readonly DateTime _endDate;
            private readonly int _dayCount;
            /// <summary>
            /// Entry i holds the working minutes of days 0 through i-1, so the whole days from
            /// index a to b-1 sum to _prefixMinutes[b] - _prefixMinutes[a].
            /// </summary>
            private readonly double[] _prefixMinutes;          // length _dayCount + 1
            /// <summary>
            /// Shift list used for partial-day slicing; it stays null on days that contribute
            /// nothing, which SliceDayMinutes treats as zero minutes.
            /// </summary>
            private readonly List<WorkingTimeSpan>[] _dayShifts; // length _dayCount

            public ScopedCalendarIndex(CalendarData calendar, DateTime minStart, DateTime maxFinish)
            {
                _calendar = calendar;
                _baseDate = minStart.Date;
                _endDate = maxFinish.Date;

                // A null calendar or an inverted range leaves _dayCount at zero and both arrays
                // null; Get then returns zero for the null calendar or sends every query to
                // GetWorkingMinutes.
                if (_calendar == null || _endDate < _baseDate)
                {
                    _dayCount = 0;
                    return;
                }

                // Counts calendar days inclusively: a range from a Monday to the following Sunday
                // gives 7 entries.
                long calendarDays = (long)(_endDate - _baseDate).TotalDays + 1;
                if (calendarDays <= 0 || calendarDays > MaxIndexedDays)
                {
                    // Too many days to pre-compute safely. Stay on the per-day canonical scan.
                    _dayCount = 0;
                    return;
                }

                _dayCount = (int)calendarDays;
                _prefixMinutes = new double[_dayCount + 1];
                _dayShifts = new List<WorkingTimeSpan>[_dayCount];

                List<CalendarExceptionRange> exceptions = _calendar.Exceptions;
                bool hasExceptions = exceptions != null && exceptions.Count > 0;

                // Pre-resolve the per-DayOfWeek rule once.
                double[] ruleMinutesByDow = new double[7];
                List<WorkingTimeSpan>[] ruleShiftsByDow = new List<WorkingTimeSpan>[7];
                // Weekday rules are resolved once into seven slots indexed by DayOfWeek, with
                // Sunday at 0. Shifts whose Finish is not after Start add nothing, which matches
                // the overlap test in SliceDayMinutes and GetWorkingMinutes.
                for (int d = 0; d < 7; d++)
                {
                    var rule = _calendar.GetRuleForDay((DayOfWeek)d);
                    if (rule != null && rule.IsWorking && rule.WorkingTimes != null && rule.WorkingTimes.Count > 0)
                    {
                        ruleShiftsByDow[d] = rule.WorkingTimes;
                        double sum = 0d;
                        for (int s = 0; s < rule.WorkingTimes.Count; s++)
                        {
                            var shift = rule.WorkingTimes[s];
                            if (shift.Finish > shift.Start)
                            {
                                sum += (shift.Finish - shift.Start).TotalMinutes;
                            }
                        }
                        ruleMinutesByDow[d] = sum;
                    }
                }

                double cumulative = 0d;
                for (int i = 0; i < _dayCount; i++)
                {
                    DateTime date = _baseDate.AddDays(i);
                    CalendarExceptionRange exc = null;
                    if (hasExceptions)
                    {
                        // The first exception whose date range contains the day wins, the same
                        // order GetWorkingMinutes uses, so overlapping exceptions resolve the same
                        // way on both paths.
                        for (int e = 0; e < exceptions.Count; e++)
                        {
                            var entry = exceptions[e];
                            if (date >= entry.Start.Date && date <= entry.Finish.Date) { exc = entry; break; }
                        }
                    }

                    if (exc != null)
                    {
                        // Mirrors GetWorkingMinutes: only an IsWorking exception with a populated
                        // time list contributes; otherwise we treat the day as zero (the canonical
                        // path also skips both branches in that case).
                        if (exc.IsWorking && exc.WorkingTimes != null && exc.WorkingTimes.Count > 0)
                        {
                            _dayShifts[i] = exc.WorkingTimes;
                            double sum = 0d;
                            for (int s = 0; s < exc.WorkingTimes.Count; s++)
                            {
                                var shift = exc.WorkingTimes[s];
                                if (shift.Finish > shift.Start)
                                {
                                    sum += (shift.Finish - shift.Start).TotalMinutes;
                                }
                            }
                            cumulative += sum;
                        }
                    }
                    else
                    {
                        // Days with no exception use the weekday rule; non-working weekdays keep
                        // null shifts and zero minutes, so the running total just carries forward.
                        int dow = (int)date.DayOfWeek;
                        _dayShifts[i] = ruleShiftsByDow[dow];
                        cumulative += ruleMinutesByDow[dow];
                    }

                    // Example with shifts 08:00-12:00 and 13:00-17:00 on weekdays only and a
                    // Monday base date: the entries run 0, 480, 960, 1440, 1920, 2400, 2400, 2400,
                    // because the weekend adds nothing.
                    _prefixMinutes[i + 1] = cumulative;
                }
            }

            /// <summary>
            /// Equivalent of <see cref="GetWorkingMinutes"/> when both <paramref name="start"/>
            /// and <paramref name="finish"/> fall inside the indexed range. Anything outside falls
            /// back to the canonical per-day implementation, so callers can use this method as a
            /// drop-in replacement across the whole timeline.
            /// </summary>
            public double Get(DateTime start, DateTime finish)
            {
                if (start >= finish || _calendar == null) { return 0d; }

                DateTime startDate = start.Date;
                DateTime finishDate = finish.Date;
                // Any query that touches a day outside the indexed window, or hits an index that
                // was never built, goes through the per-day scan, so the answer is the same either
                // way.
                if (_dayCount <= 0 || startDate < _baseDate || finishDate > _endDate)
                {
                    return GetWorkingMinutes(start, finish, _calendar);
                }

                // Indexes are whole-day offsets from _baseDate; both values are midnight dates, so
                // the TotalDays cast is exact.
                int startIdx = (int)(startDate - _baseDate).TotalDays;
                int finishIdx = (int)(finishDate - _baseDate).TotalDays;

                // A same-day query only needs the overlap of that day's shifts with start..finish.
                if (startIdx == finishIdx)
                {
                    return SliceDayMinutes(startDate, _dayShifts[startIdx], start, finish);
                }

                // Splits a multi-day query into the partial first day up to the next midnight, the
                // whole days between, and the last day from midnight to finish. Example on the
                // 08:00-12:00/13:00-17:00 weekday calendar: Monday 10:00 to Thursday 15:00 gives
                // 360 on Monday, 960 from the prefix sums for Tuesday and Wednesday, and 360 on
                // Thursday, 1680 minutes in all.
                double minutes = SliceDayMinutes(startDate, _dayShifts[startIdx], start, startDate.AddDays(1));

                // Days strictly between the partial first and last days are fully covered.
                if (finishIdx > startIdx + 1)
                {
                    minutes += _prefixMinutes[finishIdx] - _prefixMinutes[startIdx + 1];
                }

                minutes += SliceDayMinutes(finishDate, _dayShifts[finishIdx], finishDate, finish);
                return minutes;
            }

            /// <summary>
            /// Sums the overlap of each shift on the given date with start..finish; a shift whose
            /// Finish is not after its Start yields no overlap.
            /// </summary>
            private static double SliceDayMinutes(DateTime date, List<WorkingTimeSpan> shifts, DateTime start, DateTime finish)
            {
                if (shifts == null || shifts.Count == 0 || start >= finish) { return 0d; }

                double minutes = 0d;
                for (int s = 0; s < shifts.Count; s++)
                {
                    var shift = shifts[s];
                    DateTime shiftStart = date.Add(shift.Start);
                    DateTime shiftFinish = date.Add(shift.Finish);
                    DateTime overlapStart = shiftStart > start ? shiftStart : start;
                    DateTime overlapFinish = shiftFinish < finish ? shiftFinish : finish;
                    if (overlapFinish > overlapStart)
                    {
                        minutes += (overlapFinish - overlapStart).TotalMinutes;
                    }
                }
                return minutes;
            }
        }

        /// <summary>
        /// Weekly overload that takes its anchors from the project start's weekday and day of
        /// month, or from the status date when the snapshot or its start is missing.
        /// </summary>
        public SCurveResult Calculate(ProjectSnapshot snapshot, DateTime statusDate)
        {
            var anchorDay = snapshot != null && snapshot.StartDate.HasValue ? snapshot.StartDate.Value.DayOfWeek : statusDate.DayOfWeek;
            var anchorDate = snapshot != null && snapshot.StartDate.HasValue ? snapshot.StartDate.Value.Day : statusDate.Day;
            return Calculate(snapshot, null, statusDate, SCurveFrequency.Weekly, anchorDay, anchorDate, null);
        }

        /// <summary>
        /// The period boundaries of the whole-project curve for these settings, so several scopes
        /// can be calculated on the same dates (an empty list when the project has no curve).
        /// </summary>
        public List<DateTime> GetPeriodBoundaries(ProjectSnapshot snapshot, DateTime statusDate, SCurveFrequency frequency, DayOfWeek weeklyAnchorDay, int monthlyAnchorDay)
        {
            var overall = Calculate(snapshot, null, statusDate, frequency, weeklyAnchorDay, monthlyAnchorDay, null);
            var boundaries = new List<DateTime>(overall.Points.Count);
            foreach (var point in overall.Points)
            {
                boundaries.Add(point.Date);
            }
            return boundaries;
        }

        /// <summary>
        /// Whole-project overload with a caller-chosen frequency and anchors.
        /// </summary>
        public SCurveResult Calculate(ProjectSnapshot snapshot, DateTime statusDate, SCurveFrequency frequency, DayOfWeek weeklyAnchorDay, int monthlyAnchorDay)
        {
            return Calculate(snapshot, null, statusDate, frequency, weeklyAnchorDay, monthlyAnchorDay, null);
        }

        /// <summary>
        /// Passes false for stopWhenActualFinishReached, so actual values appear on every boundary
        /// up to the status date; a scoped curve still ends at its first complete boundary.
        /// </summary>
        public SCurveResult Calculate(
            ProjectSnapshot snapshot,
            WorkPackageScope scope,
            DateTime statusDate,
            SCurveFrequency frequency,
            DayOfWeek weeklyAnchorDay,
            int monthlyAnchorDay,
            List<DateTime> sharedBoundaries = null)
        {
            return CalculateInternal(snapshot, scope, statusDate, frequency, weeklyAnchorDay, monthlyAnchorDay, sharedBoundaries, false);
        }

        /// <summary>
        /// Builds one curve: filters and weights tasks, fixes the planned window, builds
        /// boundaries, computes planned and actual percents at each boundary, then derives the day
        /// offsets. With stopWhenActualFinishReached true, the actual series is hidden unless the
        /// view is scoped and already complete at the status date.
        /// </summary>
        internal SCurveResult CalculateInternal(
            ProjectSnapshot snapshot,
            WorkPackageScope scope,
            DateTime statusDate,
            SCurveFrequency frequency,
            DayOfWeek weeklyAnchorDay,
            int monthlyAnchorDay,
            List<DateTime> sharedBoundaries,
            bool stopWhenActualFinishReached)
        {
            // A scope narrows the task set only when it names a summary task or a trade key other
            // than "OtherWork". Any other scope, including one with the "OtherWork" key, is
            // treated as the whole project but still receives the results written back at the end.
            bool isScoped = scope != null && (
                scope.SummaryTaskId != 0 ||
                (!string.IsNullOrEmpty(scope.TradeKey) && !scope.TradeKey.Equals("OtherWork", StringComparison.OrdinalIgnoreCase)));
            string projectName = snapshot == null ? string.Empty : snapshot.Name;
            if (isScoped && !string.IsNullOrWhiteSpace(scope.CleanName))
            {
                projectName = projectName + " - " + scope.CleanName;
            }

            // Duration weighting is the starting label and is replaced below once the weighting
            // basis is known; the monthly anchor is kept within 1..31 before any boundary math
            // uses it.
            var result = new SCurveResult
            {
                ProjectName = projectName,
                StatusDate = statusDate,
                WeightingMethod = Strings.ScheduleDurationDays,
                Frequency = frequency,
                WeeklyAnchorDay = weeklyAnchorDay,
                MonthlyAnchorDay = Math.Max(1, Math.Min(31, monthlyAnchorDay)),
                Scope = scope
            };

            // Each early return leaves a result with labels and no points, so callers must cope
            // with an empty Points list.
            if (snapshot == null)
            {
                return result;
            }

            var allEligibleTasks = GetEligibleTasks(snapshot);
            List<TaskData> tasks;
            if (isScoped)
            {
                // Membership comes only from DescendantTaskIds, so eligible tasks outside that
                // list are dropped; a missing list gives an empty selection and the early return
                // below.
                var descendantSet = new HashSet<int>(scope.DescendantTaskIds ?? new List<int>());
                tasks = new List<TaskData>();
                foreach (var t in allEligibleTasks)
                {
                    if (descendantSet.Contains(t.Id))
                    {
                        tasks.Add(t);
                    }
                }
            }
            else
            {
                tasks = allEligibleTasks;
            }

            if (tasks.Count == 0)
            {
                return result;
            }

            var calendar = snapshot.Calendar ?? CalendarData.CreateDefaultStandard();
            var calendars = snapshot.Calendars ?? new Dictionary<string, CalendarData>(StringComparer.OrdinalIgnoreCase);
            // The weighting basis is chosen once for the whole task set: cost if any single task
            // carries cost data, otherwise labor hours if their sum is positive and finite,
            // otherwise scheduled duration. Under labor weighting, a task with zero WorkHours gets
            // zero weight and never moves either curve.
            bool useCostWeighting = ShouldUseCostWeighting(tasks);
            double totalWeight = 0d;
            foreach (var task in tasks)
            {
                totalWeight += task.WorkHours;
            }
            bool useLaborWeighting = !useCostWeighting && totalWeight > 0d && !double.IsNaN(totalWeight) && !double.IsInfinity(totalWeight);
            result.WeightingMethod = useCostWeighting
                ? Strings.TotalProjectCost
                : useLaborWeighting
                    ? Strings.LaborHours
                    : Strings.ScheduleDurationDays;

            var weightedTasks = new List<WeightedTask>(tasks.Count);
            double totalProjectWeight = 0d;
            foreach (var task in tasks)
            {
                // Example under labor weighting: tasks with 40 and 120 work hours give a total of
                // 160, so finishing only the first task moves the curve by 25 percent.
                double weight = useCostWeighting
                    ? GetTaskWeight(task)
                    : useLaborWeighting ? task.WorkHours : GetScheduleDurationWeight(task);
                // A non-finite weight is set to zero instead of rejected, so one bad value cannot
                // turn every percent into NaN.
                if (double.IsNaN(weight) || double.IsInfinity(weight))
                {
                    weight = 0d;
                }

                weightedTasks.Add(new WeightedTask
                {
                    Task = task,
                    Weight = weight
                });
                totalProjectWeight += weight;
            }

            // With no usable weight there is nothing to divide by, so the result is returned
            // without points.
            if (totalProjectWeight <= 0d || double.IsNaN(totalProjectWeight) || double.IsInfinity(totalProjectWeight))
            {
                return result;
            }

            // Start and Finish are present on every task here because GetEligibleTasks requires
            // both.
            var plannedMinStart = GetScopeTaskStart(tasks[0]);
            var plannedMaxFinish = GetScopeTaskFinish(tasks[0]);
            foreach (var task in tasks)
            {
                var taskStart = GetScopeTaskStart(task);
                var taskFinish = GetScopeTaskFinish(task);
                if (taskStart < plannedMinStart) plannedMinStart = taskStart;
                if (taskFinish > plannedMaxFinish) plannedMaxFinish = taskFinish;
            }

            if (!isScoped)
            {
                // For project-level S-curves, expand bounds with project schedule start/finish
                // so the curve always spans the full planning window, even if the task dates
                // do not cover it.
                if (snapshot.StartDate.HasValue && snapshot.StartDate.Value < plannedMinStart) plannedMinStart = snapshot.StartDate.Value;
                if (snapshot.FinishDate.HasValue && snapshot.FinishDate.Value > plannedMaxFinish) plannedMaxFinish = snapshot.FinishDate.Value;
            }

            // minStart and maxFinish are the reported window. plannedMaxFinish is stretched
            // separately below so the boundaries reach the status date without changing the
            // reported planned finish.
            var minStart = plannedMinStart;
            var maxFinish = plannedMaxFinish;

            // For scoped views, the reported planned finish also honours the parent summary
            // task's finish when that is later than the finish of its work tasks.
            if (isScoped && scope.SummaryTaskId != 0 && snapshot != null && snapshot.Tasks != null)
            {
                var summaryTask = snapshot.Tasks.Find(x => x != null && x.Id == scope.SummaryTaskId);
                if (summaryTask != null && summaryTask.Finish.HasValue && summaryTask.Finish.Value > maxFinish)
                {
                    maxFinish = summaryTask.Finish.Value;
                }
            }

            // Only the summary task's finish widens the reported finish; the boundaries still come
            // from the task-derived window.
            result.PlannedStartDate = minStart;
            result.PlannedFinishDate = maxFinish;

            // Extending to the status date ensures a boundary on or after it, so the actual series
            // can be evaluated through the status date even when work runs past plan.
            if (statusDate > plannedMaxFinish)
            {
                plannedMaxFinish = statusDate;
            }

            // Shared boundaries are used as given, without sorting or trimming to this window, and
            // buckets[0] is treated as the curve origin either way.
            var buckets = (sharedBoundaries != null && sharedBoundaries.Count > 0)
                ? sharedBoundaries
                : GetBucketBoundaries(minStart, plannedMaxFinish, frequency, weeklyAnchorDay, result.MonthlyAnchorDay);

            // Status is measured at the last second of the status day, so work scheduled on that
            // day counts as elapsed.
            var now = NormalizeEndOfDay(statusDate);
            // The first boundary can fall before minStart, because weekly and monthly anchors are
            // rounded back. It can also fall after minStart when the weekly anchor weekday comes
            // later in the start's week.
            var originalStart = buckets[0];
            var taskCalendars = new CalendarData[weightedTasks.Count];

            // The calendar indexes must cover every date queried below: the bucket range,
            // the status date, the planned window and all actual start/finish dates.
            DateTime scopedMinStart = originalStart.Date < minStart.Date ? originalStart.Date : minStart.Date;
            DateTime lastBoundary = buckets[buckets.Count - 1].Date;
            DateTime scopedMaxFinish = lastBoundary > now.Date ? lastBoundary : now.Date;
            if (plannedMaxFinish.Date > scopedMaxFinish)
            {
                scopedMaxFinish = plannedMaxFinish.Date;
            }

            // Resolves each task's calendar once and widens the index window to every actual start
            // and finish, because actual progress is measured from ActualStart.
            for (int wt = 0; wt < weightedTasks.Count; wt++)
            {
                var taskData = weightedTasks[wt].Task;
                taskCalendars[wt] = GetTaskCalendar(taskData, calendar, calendars);
                if (taskData != null)
                {
                    if (taskData.ActualStart.HasValue && taskData.ActualStart.Value.Date < scopedMinStart)
                    {
                        scopedMinStart = taskData.ActualStart.Value.Date;
                    }
                    if (taskData.ActualFinish.HasValue && taskData.ActualFinish.Value.Date > scopedMaxFinish)
                    {
                        scopedMaxFinish = taskData.ActualFinish.Value.Date;
                    }
                }
            }

            // Build one ScopedCalendarIndex per unique CalendarData instance and share it
            // across every task that resolves to that calendar.
            var scopeIndexByCalendar = new Dictionary<CalendarData, ScopedCalendarIndex>();
            var scopeIndexesByTask = new ScopedCalendarIndex[weightedTasks.Count];
            for (int wt = 0; wt < weightedTasks.Count; wt++)
            {
                CalendarData tcal = taskCalendars[wt];
                if (tcal == null)
                {
                    continue;
                }
                ScopedCalendarIndex idx;
                if (!scopeIndexByCalendar.TryGetValue(tcal, out idx))
                {
                    idx = new ScopedCalendarIndex(tcal, scopedMinStart, scopedMaxFinish);
                    scopeIndexByCalendar[tcal] = idx;
                }
                scopeIndexesByTask[wt] = idx;
            }

            // Planned percent at the status moment, using every task's planned dates.
            result.CurrentPlannedPercentAtStatus = CalculatePercentComplete(weightedTasks, totalProjectWeight, now, taskCalendars, scopeIndexesByTask);
            // Passing now as both the evaluation date and the end date gives every task with
            // positive weight its full weight times its progress fraction, so the at-status actual
            // is a weighted average of progress. Example: weights 10 and 30 with progress 0.5 and
            // 1.0 give (5 + 30) / 40 = 87.5 percent.
            result.CurrentActualPercentAtStatus = CalculatePercentCompleteWithAccel(weightedTasks, totalProjectWeight, now, minStart, now, useCostWeighting, taskCalendars, scopeIndexesByTask);

            bool showActual;
            // Reached only when a caller of CalculateInternal passes true; the actual series is
            // then drawn only for a scoped view that is already complete at the status date.
            if (stopWhenActualFinishReached)
            {
                showActual = isScoped && result.CurrentActualPercentAtStatus.GetValueOrDefault() >= 99.99;
            }
            else
            {
                showActual = true;
            }

            foreach (var bucket in buckets)
            {
                // The origin boundary is pinned to zero for both series and stays at midnight,
                // while every later boundary is measured at the end of its day.
                bool isFirstBucket = bucket == originalStart;
                DateTime bucketEnd = isFirstBucket ? bucket : NormalizeEndOfDay(bucket);
                double plannedPercent = isFirstBucket ? 0d : CalculatePercentComplete(weightedTasks, totalProjectWeight, bucketEnd, taskCalendars, scopeIndexesByTask);
                double? actualPercent;
                if (isFirstBucket)
                {
                    actualPercent = 0d;
                }
                else if (showActual && !(bucket > statusDate))
                {
                    // Between the origin and the status date, each task's credited progress ramps
                    // from its actual start toward its earned end; see
                    // CalculatePercentCompleteWithAccel.
                    actualPercent = CalculatePercentCompleteWithAccel(weightedTasks, totalProjectWeight, bucketEnd, originalStart, now, useCostWeighting, taskCalendars, scopeIndexesByTask);
                }
                else
                {
                    actualPercent = null;
                }

                result.Points.Add(new SCurvePoint
                {
                    Date = bucket,
                    PeriodLabel = GetPeriodLabel(bucket, buckets[0], frequency, weeklyAnchorDay, result.MonthlyAnchorDay),
                    PlannedCumulativePercent = plannedPercent,
                    ActualCumulativePercent = actualPercent
                });

                // A scoped curve stops adding points at the first boundary where actual reaches
                // 99.99 percent, so no later boundaries are emitted.
                if (isScoped && actualPercent.HasValue && actualPercent.Value >= 99.99)
                {
                    break;
                }
            }

            // The returned value is a count of days, taken from a summary task's duration or the
            // task date span. It is stored as TotalDurationDays and used as the cap for
            // AheadDelayDays.
            double totalProjectMinutes = GetTotalProjectMinutes(snapshot, scope, tasks, plannedMinStart, plannedMaxFinish);
            result.TotalDurationDays = totalProjectMinutes;

            // Copies the planned series into plain lists after every point exists, so each
            // earned-schedule lookup sees the whole curve, including boundaries after the point
            // being evaluated.
            var allPlannedAccum = new List<double>(result.Points.Count);
            var allPlannedDates = new List<DateTime>(result.Points.Count);
            for (int calendarIndex = 0; calendarIndex < result.Points.Count; calendarIndex++)
            {
                allPlannedAccum.Add(result.Points[calendarIndex].PlannedCumulativePercent);
                allPlannedDates.Add(result.Points[calendarIndex].Date.Date);
            }
            SCurvePoint statusPoint = null;
            DateTime statusDateDay = statusDate.Date;

            // Each point with an actual value gets two offsets. One is clamped at the planned
            // finish and capped at the total duration; the other is an uncapped calendar offset
            // that keeps growing after the planned finish.
            for (int calendarIndex = 0; calendarIndex < result.Points.Count; calendarIndex++)
            {
                SCurvePoint point = result.Points[calendarIndex];
                if (point.Date.Date == statusDateDay)
                {
                    statusPoint = point;
                }
                if (point.ActualCumulativePercent.HasValue)
                {
                    // Actual and planned within 0.05 percentage points count as on plan and get
                    // zero offsets without a search.
                    if (Math.Abs(point.ActualCumulativePercent.Value - point.PlannedCumulativePercent) < 0.05)
                    {
                        point.AheadDelayDays = 0;
                        point.CalendarAheadDelayDays = 0;
                    }
                    else
                    {
                        point.AheadDelayDays = CalculateEarnedScheduleDays(
                            point.ActualCumulativePercent.Value, allPlannedAccum, allPlannedDates, point.Date.Date,
                            totalProjectMinutes, capAtPlannedFinish: true);
                        point.CalendarAheadDelayDays = CalculateEarnedScheduleDays(
                            point.ActualCumulativePercent.Value, allPlannedAccum, allPlannedDates, point.Date.Date,
                            null, capAtPlannedFinish: false);
                    }
                }
            }

            // When no boundary lands on the status day, a completed final point is used as the
            // status point; this covers scoped curves that stopped early.
            if (statusPoint == null && result.Points.Count > 0)
            {
                SCurvePoint lastPoint = result.Points[result.Points.Count - 1];
                if (lastPoint.ActualCumulativePercent.HasValue && lastPoint.ActualCumulativePercent.Value >= 99.99)
                {
                    statusPoint = lastPoint;
                }
            }

            // The at-status offsets take the first that applies: zero when the at-status percents
            // agree, then the status point's values, then a fresh search at the status date with
            // the at-status actual.
            if (result.CurrentActualPercentAtStatus.HasValue && Math.Abs(result.CurrentActualPercentAtStatus.Value - result.CurrentPlannedPercentAtStatus) < 0.05)
            {
                result.CurrentAheadDelayDays = 0;
                result.CurrentCalendarAheadDelayDays = 0;
            }
            else if (statusPoint != null && statusPoint.AheadDelayDays.HasValue)
            {
                result.CurrentAheadDelayDays = statusPoint.AheadDelayDays;
                result.CurrentCalendarAheadDelayDays = statusPoint.CalendarAheadDelayDays.HasValue
                    ? statusPoint.CalendarAheadDelayDays
                    : statusPoint.AheadDelayDays;
            }
            else if (result.CurrentActualPercentAtStatus.HasValue)
            {
                result.CurrentAheadDelayDays = CalculateEarnedScheduleDays(
                    result.CurrentActualPercentAtStatus.Value, allPlannedAccum, allPlannedDates, statusDate.Date,
                    totalProjectMinutes, capAtPlannedFinish: true);
                result.CurrentCalendarAheadDelayDays = CalculateEarnedScheduleDays(
                    result.CurrentActualPercentAtStatus.Value, allPlannedAccum, allPlannedDates, statusDate.Date,
                    null, capAtPlannedFinish: false);
            }

            // Results are written onto the scope even when it did not narrow the task set, so a
            // caller listing work packages can read them without the SCurveResult.
            if (scope != null)
            {
                scope.PlannedPercent = result.CurrentPlannedPercentAtStatus;
                scope.ActualPercent = result.CurrentActualPercentAtStatus ?? 0;
                scope.AheadDelayDays = result.CurrentAheadDelayDays;
                scope.CalendarAheadDelayDays = result.CurrentCalendarAheadDelayDays;
                scope.DurationDays = totalProjectMinutes;
                scope.PlannedFinishDate = maxFinish;
                scope.IsPastPlannedFinish = result.IsPastPlannedFinish;
                scope.DaysPastPlannedFinish = result.DaysPastPlannedFinish;
            }

            return result;
        }

        /// <summary>
        /// Finds the date the planned series reached actualPct and returns its distance from
        /// asOfDate in days. The result is positive when that date is after asOfDate, negative when
        /// before, and zero inside a flat or tied span. plannedAccum and dates are parallel lists
        /// in ascending date order, and empty input returns null. Example: planned 0, 20, 50, 100
        /// at days 0, 7, 14, 21 with actual 35 on day 14 interpolates to day 10.5 and returns -3.5.
        /// </summary>
        public static double? CalculateEarnedScheduleDays(
            double actualPct,
            List<double> plannedAccum,
            List<DateTime> dates,
            DateTime asOfDate,
            double? maxDurationDays = null,
            bool capAtPlannedFinish = true)
        {
            if (plannedAccum == null || dates == null || plannedAccum.Count == 0 || dates.Count == 0)
            {
                return null;
            }

            // Lists of unequal length are read only up to the shorter one.
            var n = Math.Min(plannedAccum.Count, dates.Count);
            var asOf = asOfDate.Date;

            // While the actual is not complete, clamp the as-of date at the planned finish
            // so the delay stops growing past plan.
            if (capAtPlannedFinish && actualPct < 99.99)
            {
                // Example: if the plan first reaches 99.95 on day 21 and asOf is day 30 with
                // actual at 80, asOf becomes day 21, so the offset holds at its planned-finish
                // value.
                for (var j = 0; j < n; j++)
                {
                    if (plannedAccum[j] >= 99.95)
                    {
                        var plannedFinishDate = dates[j].Date;
                        if (asOf > plannedFinishDate)
                        {
                            asOf = plannedFinishDate;
                        }
                        break;
                    }
                }
            }

            double delayDays;

            if (n == 1)
            {
                // Only one bucket: treat actual as sitting at the planned finish date.
                var plannedFinish = dates[0].Date;
                // With one point, zero progress on or before that date gives zero; otherwise the
                // offset is that point's date minus asOf.
                delayDays = actualPct <= 0.0001
                    ? (asOf <= plannedFinish ? 0d : (plannedFinish - asOf).TotalDays)
                    : (plannedFinish - asOf).TotalDays;
            }
            else
            {
                var lo = false;
                DateTime plannedStart = asOf;
                DateTime plannedFinish = asOf;

                if (actualPct <= 0.0001 || actualPct <= plannedAccum[0] + 0.00001)
                {
                    // Behind the first planned bucket: use the closest planned span at or
                    // below actual + epsilon so a sitting tie stays at zero delay.
                    var relativeactualPctForSpan = Math.Max(actualPct, plannedAccum[0]) + 0.00001;
                    // Example: planned 0, 0, 0, 10 with actual 0 stretches the span over the first
                    // three dates, so any asOf up to the third date gives zero.
                    var containingSpanEnd = 0;
                    while (containingSpanEnd + 1 < n && plannedAccum[containingSpanEnd + 1] <= relativeactualPctForSpan)
                    {
                        containingSpanEnd++;
                    }
                    plannedStart = dates[0].Date;
                    plannedFinish = dates[containingSpanEnd].Date;
                    lo = true;
                }
                else if (actualPct >= plannedAccum[n - 1] - 0.00001)
                {
                    // Past the last planned bucket: use the closest planned span at or above
                    // actual - epsilon so a sitting tie stays at zero delay.
                    var relativeactualPctForSpan = plannedAccum[n - 1] - 0.00001;
                    // Example: a series ending 100, 100, 100 with actual 100 sets the span to
                    // those last three dates.
                    var spanStartIndex = n - 1;
                    while (spanStartIndex - 1 >= 0 && plannedAccum[spanStartIndex - 1] >= relativeactualPctForSpan)
                    {
                        spanStartIndex--;
                    }
                    plannedStart = dates[spanStartIndex].Date;
                    plannedFinish = dates[n - 1].Date;
                    lo = true;
                }
                else
                {
                    // Interior: first try to find a flat region where planned accum sits at
                    // actual. If present, use the full flat region as the span.
                    var flatStart = -1;
                    var flatEnd = -1;
                    // The scan covers the whole series, so the span runs from the first to the
                    // last point within 0.00001 of actual, even if other values lie between them.
                    for (var j = 0; j < n; j++)
                    {
                        if (Math.Abs(plannedAccum[j] - actualPct) <= 0.00001)
                        {
                            if (flatStart < 0)
                            {
                                flatStart = j;
                            }
                            flatEnd = j;
                        }
                    }
                    if (flatStart >= 0)
                    {
                        plannedStart = dates[flatStart].Date;
                        plannedFinish = dates[flatEnd].Date;
                        lo = true;
                    }
                    else
                    {
                        // Strict interior segment: linear interpolation.
                        for (var j = 0; j < n - 1; j++)
                        {
                            var lowerAccum = plannedAccum[j];
                            var higherAccum = plannedAccum[j + 1];
                            if (lowerAccum <= actualPct && actualPct <= higherAccum)
                            {
                                // If neighbors are already flat-tie (duplicate accum across range),
                                // use the full flat region directly to avoid degenerate fractions.
                                if (Math.Abs(higherAccum - lowerAccum) <= 0.00001)
                                {
                                    var flatLo = j;
                                    while (flatLo > 0 && Math.Abs(plannedAccum[flatLo - 1] - lowerAccum) <= 0.00001) flatLo--;
                                    var flatHi = j + 1;
                                    while (flatHi + 1 < n && Math.Abs(plannedAccum[flatHi + 1] - lowerAccum) <= 0.00001) flatHi++;
                                    plannedStart = dates[flatLo].Date;
                                    plannedFinish = dates[flatHi].Date;
                                    lo = true;
                                    break;
                                }

                                // If higherAccum itself sits inside a tied flat run that actual is
                                // not inside, extend to the full flat so asOf is not falsely placed
                                // as "before plannedStart".
                                var flatHi2 = j + 1;
                                while (flatHi2 + 1 < n && Math.Abs(plannedAccum[flatHi2 + 1] - higherAccum) <= 0.00001) flatHi2++;
                                if (flatHi2 > j + 1 && higherAccum - actualPct < 0.05 && asOf > dates[flatHi2].Date)
                                {
                                    plannedStart = dates[j + 1].Date;
                                    plannedFinish = dates[flatHi2].Date;
                                    lo = true;
                                    break;
                                }

                                var accumDelta = higherAccum - lowerAccum;
                                // t is the share of the way from lowerAccum to higherAccum,
                                // applied to the day gap between the two dates; a near-zero gap
                                // falls back to the lower date.
                                var t = Math.Abs(accumDelta) > 0.000000001 ? (actualPct - lowerAccum) / accumDelta : 0.0;
                                var daysBetween = (dates[j + 1].Date - dates[j].Date).TotalDays;
                                var interpolatedDate = dates[j].Date.AddDays(t * daysBetween);
                                plannedStart = interpolatedDate;
                                plannedFinish = interpolatedDate;
                                lo = true;
                                break;
                            }
                        }
                    }
                }

                if (!lo)
                {
                    // Edge case safety net
                    delayDays = 0;
                }
                else if (actualPct <= 0.0001 && asOf <= plannedFinish)
                {
                    // Truly nothing done and before the planned span: zero delay.
                    delayDays = 0;
                }
                else if (asOf < plannedStart)
                {
                    // Behind: as-of falls before the earliest planned date that earned this
                    // actual level. Delay = days between asOf and plannedStart.
                    delayDays = (plannedStart - asOf).TotalDays;
                }
                else if (asOf > plannedFinish)
                {
                    // As-of falls after the latest planned date that earned this actual
                    // level: the result is negative.
                    delayDays = (plannedFinish - asOf).TotalDays;
                }
                else
                {
                    delayDays = 0;
                }
            }

            // Offsets under 0.05 days return exactly zero before any capping.
            var isEffectivelyZero = Math.Abs(delayDays) < 0.05;
            if (isEffectivelyZero)
            {
                return 0;
            }

            // The cap applies in both directions: with maxDurationDays of 30, an offset of -45
            // becomes -30. A null or non-positive cap leaves the value unchanged.
            if (maxDurationDays.HasValue && maxDurationDays.Value > 0d)
            {
                var cap = maxDurationDays.Value;
                if (delayDays < -cap)
                {
                    delayDays = -cap;
                }
                else if (delayDays > cap)
                {
                    delayDays = cap;
                }
            }

            return delayDays;
        }

        /// <summary>
        /// Returns a day count, taking the first that applies: the scope's summary task duration;
        /// then, with no scope or a TradeKey equal to Strings.OtherWork, the project summary task's
        /// duration; then the inclusive span of task dates; then the exclusive planned window.
        /// </summary>
        private static double GetTotalProjectMinutes(ProjectSnapshot snapshot, WorkPackageScope scope, List<TaskData> tasks, DateTime plannedMinStart, DateTime plannedMaxFinish)
        {
            if (snapshot != null && snapshot.Tasks != null && scope != null && scope.SummaryTaskId != 0)
            {
                TaskData summaryTask = snapshot.Tasks.Find(t => t != null && t.Id == scope.SummaryTaskId);
                if (summaryTask != null)
                {
                    double summaryDays = GetScopeTaskDuration(summaryTask);
                    if (summaryDays > 0)
                    {
                        return summaryDays;
                    }
                }
            }

            // For the whole-project view, use the duration of the project's own summary task.
            if (snapshot != null && snapshot.Tasks != null && (scope == null || scope.TradeKey == Strings.OtherWork))
            {
                // Matches a task with Id 0 or a summary at outline level 1, whichever comes first
                // in list order.
                TaskData summaryTask = snapshot.Tasks.Find(t => t != null && (t.Id == 0 || (t.OutlineLevel == 1 && t.IsSummary)));
                if (summaryTask != null)
                {
                    double summaryDays = GetScopeTaskDuration(summaryTask);
                    if (summaryDays > 0)
                    {
                        return summaryDays;
                    }
                }
            }

            if (tasks != null && tasks.Count > 0)
            {
                DateTime? durationMinStart = null;
                DateTime? durationMaxFinish = null;
                foreach (var t in tasks)
                {
                    if (t.Start.HasValue)
                    {
                        if (!durationMinStart.HasValue || t.Start.Value < durationMinStart.Value)
                        {
                            durationMinStart = t.Start.Value;
                        }
                    }
                    if (t.Finish.HasValue)
                    {
                        if (!durationMaxFinish.HasValue || t.Finish.Value > durationMaxFinish.Value)
                        {
                            durationMaxFinish = t.Finish.Value;
                        }
                    }
                }

                if (durationMinStart.HasValue && durationMaxFinish.HasValue)
                {
                    // Inclusive count of calendar days, ignoring time of day: tasks running from
                    // day 0 through day 9 give 10.
                    var totalMinutes = (durationMaxFinish.Value.Date - durationMinStart.Value.Date).TotalDays + 1;
                    if (totalMinutes > 0)
                    {
                        return Math.Round(totalMinutes, 1);
                    }
                }
            }

            // The last resort is the exclusive span, so a window from day 0 to day 9 gives 9 here.
            var fallback = (plannedMaxFinish.Date - plannedMinStart.Date).TotalDays;
            return fallback > 0 ? Math.Round(fallback, 1) : 0;
        }

        /// <summary>
        /// Reads a day count from the task, taking the first usable value: the first number in
        /// Text1, DurationMinutes divided by 480, Number1 (divided by 480 when above 1000), then
        /// the inclusive Start-to-Finish day span with a floor of 1. The first three are rounded to
        /// one decimal.
        /// </summary>
        private static double GetScopeTaskDuration(TaskData task)
        {
            if (task == null) return 0;

            if (!string.IsNullOrWhiteSpace(task.Text1))
            {
                var raw = task.Text1.Trim();
                // Example: a Text1 of "12,5 d" matches "12,5", becomes "12.5" and returns 12.5; a
                // zero or negative match falls through to the next source.
                var match = DurationNumberPattern.Match(raw);
                double parsed;
                // Accept either decimal separator.
                if (match.Success && double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed > 0)
                {
                    return Math.Round(parsed, 1);
                }
            }

            if (task.DurationMinutes > 0)
            {
                return Math.Round(task.DurationMinutes / 480.0, 1);
            }

            if (task.Number1 > 0)
            {
                return Math.Round(task.Number1 > 1000 ? task.Number1 / 480.0 : task.Number1, 1);
            }

            if (task.Start.HasValue && task.Finish.HasValue)
            {
                return Math.Max(1, (task.Finish.Value.Date - task.Start.Value.Date).TotalDays + 1);
            }

            return 0;
        }

        /// <summary>
        /// Moves to 23:59:59 of the same day, one second before midnight, so the value keeps the
        /// same Date and stays inside that day for index lookups.
        /// </summary>
        private static DateTime NormalizeEndOfDay(DateTime date)
        {
            var value = date.Date;
            value = value.AddHours(23);
            value = value.AddMinutes(59);
            return value.AddSeconds(59);
        }

        /// <summary>
        /// Keeps only leaf tasks that are active, do not have Flag1 set, and have both dates with
        /// Finish not before Start; later code relies on both dates being present.
        /// </summary>
        private static List<TaskData> GetEligibleTasks(ProjectSnapshot snapshot)
        {
            var tasks = new List<TaskData>();

            if (snapshot.Tasks == null)
            {
                return tasks;
            }

            foreach (var task in snapshot.Tasks)
            {
                if (task == null || task.IsSummary || !task.IsActive || task.Flag1 || !task.Start.HasValue || !task.Finish.HasValue || task.Finish.Value < task.Start.Value)
                {
                    continue;
                }

                tasks.Add(task);
            }

            return tasks;
        }

        /// <summary>
        /// One task with cost data switches the whole set to cost weighting even if the others have
        /// none; those tasks then fall back through GetTaskWeight.
        /// </summary>
        private static bool ShouldUseCostWeighting(List<TaskData> tasks)
        {
            foreach (var task in tasks)
            {
                if (HasCostData(task))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any non-blank Text2 or Text3, or any non-zero Number1 to Number4, counts as cost data,
        /// while GetTaskWeight reads only Number1.
        /// </summary>
        private static bool HasCostData(TaskData task)
        {
            return task != null
                && (!string.IsNullOrWhiteSpace(task.Text2)
                    || !string.IsNullOrWhiteSpace(task.Text3)
                    || task.Number1 != 0
                    || task.Number2 != 0
                    || task.Number3 != 0
                    || task.Number4 != 0);
        }

        /// <summary>
        /// The weight is Number1 when it is positive and finite, else the task's duration minutes
        /// with a floor of 1, else 1. Every task therefore keeps a positive weight under cost
        /// weighting.
        /// </summary>
        private static double GetTaskWeight(TaskData task)
        {
            var cost = task.Number1;
            if (!IsFinite(cost) || cost <= 0)
            {
                cost = GetScheduleDurationWeight(task);
            }
            return IsFinite(cost) && cost > 0 ? cost : 1;
        }

        /// <summary>
        /// The floor of 1 keeps zero-length tasks in the weighting.
        /// </summary>
        private static double GetScheduleDurationWeight(TaskData task)
        {
            return Math.Max(task.DurationMinutes, 1);
        }

        /// <summary>
        /// Throws if Start is null; callers pass only tasks already filtered or checked for both
        /// dates.
        /// </summary>
        private static DateTime GetScopeTaskStart(TaskData task)
        {
            return task.Start.Value;
        }

        private static DateTime GetScopeTaskFinish(TaskData task)
        {
            return task.Finish.Value;
        }

        /// <summary>
        /// Builds ascending midnight boundaries from an anchor near firstStart up to the first
        /// anchor on or after lastFinish's date, so the last boundary is never before that date.
        /// When lastFinish is not after firstStart, the result is just firstStart's date.
        /// </summary>
        private static List<DateTime> GetBucketBoundaries(DateTime firstStart, DateTime lastFinish, SCurveFrequency frequency, DayOfWeek anchorDay, int monthlyAnchorDay)
        {
            var boundaries = new List<DateTime>();

            if (lastFinish <= firstStart)
            {
                boundaries.Add(firstStart.Date);
                return boundaries;
            }

            if (frequency == SCurveFrequency.Monthly)
            {
                // The first monthly boundary is this month's anchor when it is on or before the
                // start, otherwise the previous month's: with anchor 15 and a start on the 10th,
                // it is the 15th of the previous month.
                var firstAnchor = BuildMonthlyAnchor(new DateTime(firstStart.Year, firstStart.Month, 1), monthlyAnchorDay);
                if (firstAnchor > firstStart.Date)
                {
                    firstAnchor = BuildMonthlyAnchor(new DateTime(firstStart.Year, firstStart.Month, 1).AddMonths(-1), monthlyAnchorDay);
                }

                boundaries.Add(firstAnchor);
                var cursor = NextMonthlyAnchor(firstAnchor, monthlyAnchorDay);
                while (cursor < lastFinish.Date)
                {
                    boundaries.Add(cursor);
                    cursor = NextMonthlyAnchor(cursor, monthlyAnchorDay);
                }

                // The loop stops at the first anchor on or after lastFinish without adding it;
                // this adds it so the final boundary covers the finish.
                if (boundaries[boundaries.Count - 1] < lastFinish.Date)
                {
                    boundaries.Add(cursor);
                }
            }
            else
            {
                // Weekdays are renumbered Monday 1 through Sunday 7, so the first anchor is the
                // anchor weekday within the start's Monday-based week. A Wednesday start moves
                // back two days for a Monday anchor and forward two days for a Friday anchor.
                var firstDow = (int)firstStart.DayOfWeek == 0 ? 7 : (int)firstStart.DayOfWeek;
                var anchorDow = (int)anchorDay == 0 ? 7 : (int)anchorDay;

                var daysUntilAnchor = anchorDow - firstDow;
                var firstAnchor = firstStart.Date.AddDays(daysUntilAnchor);

                boundaries.Add(firstAnchor);
                var cursor = firstAnchor.AddDays(7);
                while (cursor < lastFinish.Date)
                {
                    boundaries.Add(cursor);
                    cursor = cursor.AddDays(7);
                }

                // Same closing step as the monthly branch: the first anchor on or after lastFinish
                // becomes the last boundary.
                if (boundaries[boundaries.Count - 1] < lastFinish.Date)
                {
                    boundaries.Add(cursor);
                }
            }

            return boundaries;
        }

        /// <summary>
        /// Returns the next anchor weekday strictly after date, so a date already on the anchor day
        /// moves a full week ahead.
        /// </summary>
        private static DateTime GetNextWeekAnchor(DateTime date, DayOfWeek anchorDay)
        {
            var diff = ((int)anchorDay - (int)date.DayOfWeek + 7) % 7;
            if (diff == 0)
            {
                diff = 7;
            }
            return date.Date.AddDays(diff);
        }

        /// <summary>
        /// Returns the next monthly anchor strictly after date, moving to the following month when
        /// this month's anchor is on or before it.
        /// </summary>
        private static DateTime GetMonthlyAnchor(DateTime date, int monthlyAnchorDay)
        {
            var monthStart = new DateTime(date.Year, date.Month, 1);
            var anchor = BuildMonthlyAnchor(monthStart, monthlyAnchorDay);
            if (anchor <= date.Date)
            {
                return BuildMonthlyAnchor(monthStart.AddMonths(1), monthlyAnchorDay);
            }

            return anchor;
        }

        /// <summary>
        /// Always steps to the next calendar month's anchor, whatever the day of date.
        /// </summary>
        private static DateTime NextMonthlyAnchor(DateTime date, int monthlyAnchorDay)
        {
            return BuildMonthlyAnchor(new DateTime(date.Year, date.Month, 1).AddMonths(1), monthlyAnchorDay);
        }

        /// <summary>
        /// Clamps the anchor day to the month length: an anchor of 31 falls on the 30th in a 30-day
        /// month and on the 28th or 29th in February.
        /// </summary>
        private static DateTime BuildMonthlyAnchor(DateTime monthStart, int monthlyAnchorDay)
        {
            var day = Math.Min(Math.Max(monthlyAnchorDay, 1), DateTime.DaysInMonth(monthStart.Year, monthStart.Month));
            return new DateTime(monthStart.Year, monthStart.Month, day);
        }

        /// <summary>
        /// Labels the origin with Strings.Start. A boundary a whole number of weeks from the first
        /// anchor after the origin gets Strings.WeekPrefix and a 1-based number. A monthly boundary
        /// on its month's anchor gets Strings.MonthPrefix and a number. Anything else gets
        /// month-and-day text in the current culture.
        /// </summary>
        private static string GetPeriodLabel(DateTime bucketDate, DateTime originalStart, SCurveFrequency frequency, DayOfWeek anchorDay, int monthlyAnchorDay)
        {
            if (bucketDate.Date == originalStart.Date)
            {
                return frequency == SCurveFrequency.Monthly ? Strings.Start : Strings.Start;
            }

            if (frequency == SCurveFrequency.Weekly)
            {
                // Weekly example: with the origin on a Monday and a Monday anchor, the first
                // anchor is a week later, so the boundary 7 days after the origin is week 1 and
                // the one 14 days after is week 2.
                var firstAnchor = GetNextWeekAnchor(originalStart, anchorDay);
                var daysSince = (bucketDate.Date - firstAnchor.Date).Days;
                if (daysSince >= 0 && daysSince % 7 == 0)
                {
                    var weekNumber = (daysSince / 7) + 1;
                    return Strings.WeekPrefix + weekNumber.ToString();
                }
            }
            else
            {
                var firstMonthAnchor = GetMonthlyAnchor(originalStart, monthlyAnchorDay);
                var bucketMonthAnchor = BuildMonthlyAnchor(new DateTime(bucketDate.Year, bucketDate.Month, 1), monthlyAnchorDay);
                if (bucketDate.Date == bucketMonthAnchor.Date && bucketDate >= firstMonthAnchor)
                {
                    // Months are counted from the first anchor strictly after the origin and start
                    // at 1, so the anchor one month after that is month 2.
                    var monthsSince = ((bucketDate.Year - firstMonthAnchor.Year) * 12) + (bucketDate.Month - firstMonthAnchor.Month);
                    if (monthsSince >= 0)
                    {
                        return Strings.MonthPrefix + (monthsSince + 1).ToString();
                    }
                }
            }

            return bucketDate.ToString("MMM d");
        }

        /// <summary>
        /// Resolve the calendar that owns a task. Per-task calendar override wins so that
        /// work packages can run on non-default calendars.
        /// </summary>
        internal static CalendarData GetTaskCalendar(TaskData task, CalendarData fallbackCalendar, Dictionary<string, CalendarData> calendars)
        {
            if (task != null && !string.IsNullOrWhiteSpace(task.CalendarName))
            {
                string key = task.CalendarName.Trim();
                // The name "Standard", in any letter case, always resolves to the fallback
                // calendar. Other names try the trimmed key first, then the name exactly as
                // stored, and an unknown name also ends at the fallback.
                if (!string.Equals(key, "Standard", StringComparison.OrdinalIgnoreCase) && calendars != null)
                {
                    CalendarData found;
                    if (calendars.TryGetValue(key, out found) && found != null)
                    {
                        return found;
                    }
                    if (calendars.TryGetValue(task.CalendarName, out found) && found != null)
                    {
                        return found;
                    }
                }
            }
            return fallbackCalendar;
        }

        /// <summary>
        /// Planned percent: each task's planned fraction at bucketDate times its weight, summed,
        /// divided by totalWeight and kept within 0..100. totalWeight is positive here because
        /// CalculateInternal returns earlier otherwise.
        /// </summary>
        private static double CalculatePercentComplete(List<WeightedTask> tasks, double totalWeight, DateTime bucketDate, CalendarData[] taskCalendars, ScopedCalendarIndex[] taskIndexes = null)
        {
            double earnedWeight = 0;
            for (int i = 0; i < tasks.Count; i++)
            {
                var taskData = tasks[i].Task;
                ScopedCalendarIndex idx = taskIndexes != null ? taskIndexes[i] : null;
                double fraction = CalculatePercentCompleteFraction(taskData, bucketDate, taskCalendars[i], idx);
                earnedWeight += tasks[i].Weight * fraction;
            }

            return ClampPercent(earnedWeight / totalWeight * 100);
        }

        /// <summary>
        /// Actual percent at bucketDate. Each task earns its weight times its progress fraction,
        /// scaled by how far bucketDate has moved from its actual start (or planned start) to its
        /// earned end. Complete tasks end at their actual or planned finish; in-progress tasks end
        /// at originalEnd, the status moment, so their progress reaches its reported level exactly
        /// at the status date.
        /// </summary>
        private static double CalculatePercentCompleteWithAccel(List<WeightedTask> tasks, double totalWeight, DateTime bucketDate, DateTime originalStart, DateTime originalEnd, bool includeFutureUpperBound, CalendarData[] taskCalendars, ScopedCalendarIndex[] taskIndexes = null)
        {
            if (bucketDate <= originalStart || totalWeight <= 0)
            {
                return 0;
            }

            double earnedMinutes = 0;
            for (int i = 0; i < tasks.Count; i++)
            {
                var taskData = tasks[i].Task;
                if (taskData == null || tasks[i].Weight <= 0) continue;

                // The value is a progress fraction between 0 and 1, so tasks with no recorded
                // progress are skipped and contribute nothing.
                var duration = GetTaskPlannedDurationMinutes(taskData);
                if (duration <= 0) continue;

                // At or past the status moment, every task is credited with its full reported
                // progress.
                if (bucketDate >= originalEnd)
                {
                    earnedMinutes += tasks[i].Weight * duration;
                    continue;
                }

                var taskPlannedStart = taskData.ActualStart ?? taskData.Start.Value;
                if (bucketDate <= taskPlannedStart) continue;

                DateTime taskEarnedEnd;
                // A fraction of 1 marks the task as complete, so its ramp ends at its actual
                // finish, or at its planned finish when there is none.
                if (taskData.PercentComplete == 100 || duration >= 1.0)
                {
                    taskEarnedEnd = taskData.ActualFinish ?? taskData.Finish.Value;
                }
                else
                {
                    taskEarnedEnd = originalEnd;
                }

                // Earned ends after the status moment are pulled back to it, so each task is fully
                // credited by the status date.
                if (taskEarnedEnd > originalEnd) taskEarnedEnd = originalEnd;
                if (bucketDate >= taskEarnedEnd)
                {
                    earnedMinutes += tasks[i].Weight * duration;
                    continue;
                }

                // Prefer the shared calendar index; otherwise use the task's resolved calendar.
                ScopedCalendarIndex idx = taskIndexes != null ? taskIndexes[i] : null;
                double workedMinutes;
                double plannedTaskMinutes;
                if (idx != null)
                {
                    // Example on the 08:00-12:00/13:00-17:00 weekday calendar: an in-progress task
                    // at 0.5 progress, actually started Monday 08:00 with status on Friday, has
                    // worked 1440 of 2400 minutes by Wednesday's end of day, so it earns weight
                    // times 0.5 times 0.6.
                    workedMinutes = idx.Get(taskPlannedStart, bucketDate);
                    plannedTaskMinutes = idx.Get(taskPlannedStart, taskEarnedEnd);
                }
                else
                {
                    CalendarData taskCalendar = taskCalendars[i];
                    workedMinutes = GetWorkingMinutes(taskPlannedStart, bucketDate, taskCalendar);
                    plannedTaskMinutes = GetWorkingMinutes(taskPlannedStart, taskEarnedEnd, taskCalendar);
                }
                double taskAccel;
                // When the calendar has no working time across the span, elapsed calendar days are
                // used instead; a zero-length span counts as fully elapsed.
                if (plannedTaskMinutes > 0)
                {
                    taskAccel = ClampFraction(workedMinutes / plannedTaskMinutes);
                }
                else
                {
                    var totalDays = (taskEarnedEnd - taskPlannedStart).TotalDays;
                    taskAccel = totalDays > 0 ? ClampFraction((bucketDate - taskPlannedStart).TotalDays / totalDays) : 1;
                }

                earnedMinutes += tasks[i].Weight * duration * taskAccel;
            }

            var percentComplete = earnedMinutes / totalWeight * 100;
            // Under cost weighting the percent is only kept non-negative, so it may exceed 100,
            // and non-finite values become 0; the other bases clamp to 0..100.
            return includeFutureUpperBound ? ClampPercentNonNegative(percentComplete) : ClampPercent(percentComplete);
        }

        private static double CalculatePercentComplete(List<WeightedTask> tasks, double totalWeight, DateTime bucketDate, CalendarData fallbackCalendar, Dictionary<string, CalendarData> calendars)
        {
            double earnedWeight = 0;
            for (int i = 0; i < tasks.Count; i++)
            {
                CalendarData taskCalendar = GetTaskCalendar(tasks[i].Task, fallbackCalendar, calendars);
                double fraction = CalculatePercentCompleteFraction(tasks[i].Task, bucketDate, taskCalendar, null);
                earnedWeight += tasks[i].Weight * fraction;
            }

            return ClampPercent(earnedWeight / totalWeight * 100);
        }

        private static double CalculatePercentCompleteWithAccel(List<WeightedTask> tasks, double totalWeight, DateTime bucketDate, DateTime originalStart, DateTime originalEnd, bool includeFutureUpperBound, CalendarData fallbackCalendar, Dictionary<string, CalendarData> calendars)
        {
            if (bucketDate <= originalStart || totalWeight <= 0)
            {
                return 0;
            }

            double earnedMinutes = 0;
            for (int i = 0; i < tasks.Count; i++)
            {
                var taskData = tasks[i].Task;
                if (taskData == null || tasks[i].Weight <= 0) continue;

                var duration = GetTaskPlannedDurationMinutes(taskData);
                if (duration <= 0) continue;

                if (bucketDate >= originalEnd)
                {
                    earnedMinutes += tasks[i].Weight * duration;
                    continue;
                }

                var taskPlannedStart = taskData.ActualStart ?? taskData.Start.Value;
                if (bucketDate <= taskPlannedStart) continue;

                DateTime taskEarnedEnd;
                if (taskData.PercentComplete == 100 || duration >= 1.0)
                {
                    taskEarnedEnd = taskData.ActualFinish ?? taskData.Finish.Value;
                }
                else
                {
                    taskEarnedEnd = originalEnd;
                }

                if (taskEarnedEnd > originalEnd) taskEarnedEnd = originalEnd;
                if (bucketDate >= taskEarnedEnd)
                {
                    earnedMinutes += tasks[i].Weight * duration;
                    continue;
                }

                CalendarData taskCalendar = GetTaskCalendar(taskData, fallbackCalendar, calendars);
                double workedMinutes = GetWorkingMinutes(taskPlannedStart, bucketDate, taskCalendar);
                double plannedTaskMinutes = GetWorkingMinutes(taskPlannedStart, taskEarnedEnd, taskCalendar);
                double taskAccel;
                if (plannedTaskMinutes > 0)
                {
                    taskAccel = ClampFraction(workedMinutes / plannedTaskMinutes);
                }
                else
                {
                    var totalDays = (taskEarnedEnd - taskPlannedStart).TotalDays;
                    taskAccel = totalDays > 0 ? ClampFraction((bucketDate - taskPlannedStart).TotalDays / totalDays) : 1;
                }

                earnedMinutes += tasks[i].Weight * duration * taskAccel;
            }

            var percentComplete = earnedMinutes / totalWeight * 100;
            return includeFutureUpperBound ? ClampPercentNonNegative(percentComplete) : ClampPercent(percentComplete);
        }

        /// <summary>
        /// Planned fraction of one task at bucketDate: zero up to planned start, one from planned
        /// finish, otherwise working minutes elapsed on the task calendar divided by
        /// DurationMinutes. If DurationMinutes is not positive and finite, the calendar minutes
        /// from start to finish are the divisor, and a task with no working time at all counts as
        /// done. Example: Monday 08:00 to Friday 17:00 with DurationMinutes 2400 on the weekday
        /// calendar reaches 0.6 at Wednesday's end of day.
        /// </summary>
        internal static double CalculatePercentCompleteFraction(TaskData task, DateTime bucketDate, CalendarData taskCalendar, ScopedCalendarIndex scopedIndex = null)
        {
            if (task == null || !task.Start.HasValue || !task.Finish.HasValue)
            {
                return 0;
            }

            DateTime plannedStart = GetScopeTaskStart(task);
            DateTime plannedFinish = GetScopeTaskFinish(task);

            if (plannedFinish < plannedStart)
            {
                return 0;
            }

            if (bucketDate <= plannedStart)
            {
                return 0;
            }

            if (bucketDate >= plannedFinish)
            {
                return 1;
            }

            var workedMinutes = scopedIndex != null
                ? scopedIndex.Get(plannedStart, bucketDate)
                : GetWorkingMinutes(plannedStart, bucketDate, taskCalendar);
            var totalTaskMinutes = task.DurationMinutes;

            if (totalTaskMinutes <= 0 || !IsFinite(totalTaskMinutes))
            {
                totalTaskMinutes = scopedIndex != null
                    ? scopedIndex.Get(plannedStart, plannedFinish)
                    : GetWorkingMinutes(plannedStart, plannedFinish, taskCalendar);
            }

            if (totalTaskMinutes <= 0)
            {
                return 1;
            }

            return ClampFraction(workedMinutes / totalTaskMinutes);
        }

        /// <summary>
        /// Returns progress as a fraction from 0 to 1, not a duration. It takes the first source
        /// that applies: PercentComplete of 100 or more; ActualDurationMinutes over DurationMinutes
        /// (or Number1 when DurationMinutes is unusable); Text2 read as a percent; then
        /// PercentComplete. Values from 0.9995 up count as 1.
        /// </summary>
        internal static double GetTaskPlannedDurationMinutes(TaskData task)
        {
            if (task == null)
            {
                return 0;
            }

            if (task.PercentComplete >= 100)
            {
                return 1;
            }

            var duration = task.DurationMinutes;
            if (!IsFinite(duration) || duration <= 0)
            {
                if (IsFinite(task.Number1))
                {
                    duration = task.Number1;
                }
            }

            // Any finite, non-negative ActualDurationMinutes settles the answer here, zero
            // included. Text2 and PercentComplete are read only when the divisor is not positive
            // or the actual duration is negative or non-finite. Example: 1200 actual minutes of
            // 2400 planned gives 0.5.
            if (duration > 0 && IsFinite(task.ActualDurationMinutes) && task.ActualDurationMinutes >= 0)
            {
                var fromMinutes = task.ActualDurationMinutes / duration;
                // Treat near-complete as complete when the actual duration is just shy
                // of the planned duration.
                if (fromMinutes >= 0.9995)
                {
                    return 1;
                }
                return ClampFraction(fromMinutes);
            }

            double t2Percent;
            if (TryParsePercentValue(task.Text2, out t2Percent))
            {
                if (t2Percent >= 0.9995)
                {
                    return 1;
                }
                return ClampFraction(t2Percent);
            }

            var fromProgress = task.PercentComplete / 100.0;
            if (fromProgress >= 0.9995)
            {
                return 1;
            }
            return ClampFraction(fromProgress);
        }

        /// <summary>
        /// Parses a number in the current culture, then in the invariant one. A trailing percent
        /// sign divides by 100; otherwise the number is taken as a fraction already. So "45%" gives
        /// 0.45, while "45" gives 45, which callers clamp to 1.
        /// </summary>
        internal static bool TryParsePercentValue(string text, out double fraction)
        {
            fraction = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            bool isPercent = trimmed.EndsWith("%", StringComparison.Ordinal);
            if (isPercent)
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1).Trim();
            }

            double parsed;
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)
                && !double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }

            fraction = isPercent ? parsed / 100.0 : parsed;
            return IsFinite(fraction);
        }

        /// <summary>
        /// Counts working minutes between start and finish by walking every calendar day in
        /// between. The first exception covering a day replaces the weekday rule, and one that is
        /// non-working or has no times makes the day zero. Each shift adds its overlap with
        /// start..finish. Cost grows with days times exceptions, which ScopedCalendarIndex avoids
        /// for repeated queries.
        /// </summary>
        public static double GetWorkingMinutes(DateTime start, DateTime finish, CalendarData calendar)
        {
            if (start >= finish || calendar == null)
            {
                return 0;
            }

            // Hoist per-call invariants out of the day loop.
            var exceptions = calendar.Exceptions;
            bool hasExceptions = exceptions != null && exceptions.Count > 0;
            double totalMinutes = 0d;

            var lastDate = finish.Date;

            for (var currentDate = start.Date; currentDate <= lastDate; currentDate = currentDate.AddDays(1))
            {
                CalendarExceptionRange exception = null;
                if (hasExceptions)
                {
                    for (int e = 0; e < exceptions.Count; e++)
                    {
                        var entry = exceptions[e];
                        if (currentDate >= entry.Start.Date && currentDate <= entry.Finish.Date)
                        {
                            exception = entry;
                            break;
                        }
                    }
                }

                List<WorkingTimeSpan> timesToProcess = null;
                if (exception != null)
                {
                    if (exception.IsWorking && exception.WorkingTimes != null && exception.WorkingTimes.Count > 0)
                    {
                        timesToProcess = exception.WorkingTimes;
                    }
                }
                else
                {
                    var rule = calendar.GetRuleForDay(currentDate.DayOfWeek);
                    if (rule != null && rule.IsWorking)
                    {
                        timesToProcess = rule.WorkingTimes;
                    }
                }

                if (timesToProcess != null && timesToProcess.Count > 0)
                {
                    for (int s = 0; s < timesToProcess.Count; s++)
                    {
                        var span = timesToProcess[s];
                        var shiftStart = currentDate.Add(span.Start);
                        var shiftFinish = currentDate.Add(span.Finish);

                        // Clipping to start and finish makes the first and last days count only
                        // the part of each shift inside the range.
                        var actualStart = shiftStart > start ? shiftStart : start;
                        var actualFinish = shiftFinish < finish ? shiftFinish : finish;

                        if (actualFinish > actualStart)
                        {
                            totalMinutes += (actualFinish - actualStart).TotalMinutes;
                        }
                    }
                }
            }

            return totalMinutes;
        }

        private static double ClampFraction(double value)
        {
            return Math.Max(0, Math.Min(1, value));
        }

        private static double ClampPercent(double value)
        {
            return Math.Max(0, Math.Min(100, value));
        }

        private static double ClampPercentNonNegative(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }
            return Math.Max(0, value);
        }

        private static bool IsFinite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }
    }
}
