/*
 * Holds the weekly progress models and turns the snapshot's weekly history into chart-ready
 * S-curve data when the server curve has fewer than two points. GetEffectiveSCurve reverses the
 * history into chronological points and extends the planned line straight to the planned finish.
 * It then picks the status and SAC week indices and, if no estimate was supplied, calls
 * BuildFallbackEstimatedCompletion. That method uses InterpolateFallbackEs to turn each week's
 * actual percent into earned schedule weeks. Dates travel as invariant "yyyy-MM-dd" strings, and
 * an unparsable date turns off the projection or the estimate instead of throwing.
 * BuildOverallScopeView wraps the effective curve and the Overall figures into one scope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EVTAREL.Discuss.Models
{
    /// <summary>
    /// S-curve payload for the chart: the week points plus the status and SAC indices into Points,
    /// and optional per-scope and per-outline-level curves.
    /// </summary>
    public sealed class WeeklyProgressSCurveData
    {
        public string StatusDate { get; init; } = string.Empty;

        public string StatusDateDisplay { get; init; } = string.Empty;

        public int StatusWeekIndex { get; init; }

        public int SacWeekIndex { get; init; }

        public string PlannedStartDate { get; init; } = string.Empty;

        public string PlannedStartDisplay { get; init; } = string.Empty;

        public string PlannedFinishDate { get; init; } = string.Empty;

        public string PlannedFinishDisplay { get; init; } = string.Empty;

        public bool IsCompleted { get; init; }

        public IReadOnlyList<WeeklyProgressSCurvePoint> Points { get; init; } = Array.Empty<WeeklyProgressSCurvePoint>();

        public IReadOnlyList<WeeklyProgressSCurveScope> Scopes { get; init; } = Array.Empty<WeeklyProgressSCurveScope>();

        public WeeklyProgressEstimatedCompletion? EstimatedCompletion { get; init; }

        public IReadOnlyDictionary<int, IReadOnlyList<WeeklyProgressSCurveScope>> OutlineScopes { get; init; } =
            new Dictionary<int, IReadOnlyList<WeeklyProgressSCurveScope>>();

        /// <summary>
        /// Returns an empty list rather than null when the level is missing or its list is null, so
        /// callers can enumerate it without checks.
        /// </summary>
        public IReadOnlyList<WeeklyProgressSCurveScope> GetOutlineScopes(int level)
        {
            if (OutlineScopes != null && OutlineScopes.TryGetValue(level, out var scopes) && scopes != null)
            {
                return scopes;
            }

            return Array.Empty<WeeklyProgressSCurveScope>();
        }

        /// <summary>
        /// Outline levels that have scopes with S-curve data.
        /// </summary>
        public IReadOnlyList<WeeklyProgressOutlineLevelOption> GetAvailableSCurveOutlineLevels()
        {
            if (OutlineScopes == null || OutlineScopes.Count == 0)
            {
                return Array.Empty<WeeklyProgressOutlineLevelOption>();
            }

            var result = new List<WeeklyProgressOutlineLevelOption>();
            // Levels are returned in ascending order, and levels of zero or below are skipped.
            // ScopeCount counts only scopes with at least two points, because one point cannot
            // draw a curve.
            foreach (var kv in OutlineScopes.OrderBy(k => k.Key))
            {
                if (kv.Key <= 0 || kv.Value == null)
                {
                    continue;
                }

                var scopeCount = kv.Value.Count(s => s != null && s.Points.Count >= 2);
                if (scopeCount > 0)
                {
                    result.Add(new WeeklyProgressOutlineLevelOption
                    {
                        Level = kv.Key,
                        ScopeCount = scopeCount
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same two-point test as GetAvailableSCurveOutlineLevels but does not skip keys
        /// of zero or below.
        /// </summary>
        public bool HasOutlineScopes =>
            OutlineScopes != null && OutlineScopes.Values.Any(list => list != null && list.Any(s => s != null && s.Points.Count >= 2));
    }

    /// <summary>
    /// Everything one weekly progress fetch returns for a project: headline figures, breakdowns,
    /// history, revisions and an optional server-built S-curve.
    /// </summary>
    public sealed class WeeklyProgressSnapshot
    {
        public int ProjectId { get; init; }

        public string ProjectName { get; init; } = string.Empty;

        public string TitleProjectName { get; init; } = string.Empty;

        public string ProjectFile { get; init; } = string.Empty;

        public string ThreadId { get; init; } = string.Empty;

        public string Revision { get; init; } = "REV 0";

        public int? ActiveRevisionId { get; init; }

        public int? SelectedRevisionId { get; init; }

        public bool IsHistoricalView { get; init; }

        public string StatusDate { get; init; } = string.Empty;

        public string StatusDateDisplay { get; init; } = string.Empty;

        public string LatestStatusDate { get; init; } = string.Empty;

        public string LatestStatusDateDisplay { get; init; } = string.Empty;

        public int ActiveTaskCount { get; init; }

        public string SelectedAsOfDate { get; init; } = string.Empty;

        public WeeklyProgressOverall Overall { get; init; } = new();

        public IReadOnlyList<WeeklyProgressScopeItem> WorkPackages { get; init; } = Array.Empty<WeeklyProgressScopeItem>();

        public IReadOnlyList<WeeklyProgressOutlineLevelOption> AvailableOutlineLevels { get; init; } = Array.Empty<WeeklyProgressOutlineLevelOption>();

        public IReadOnlyDictionary<int, IReadOnlyList<WeeklyProgressScopeItem>> OutlineLevels { get; init; } =
            new Dictionary<int, IReadOnlyList<WeeklyProgressScopeItem>>();

        public int DefaultOutlineLevel { get; init; }

        public IReadOnlyList<WeeklyProgressHistoryPoint> WeeklyHistory { get; init; } = Array.Empty<WeeklyProgressHistoryPoint>();

        public IReadOnlyList<WeeklyProgressRevisionItem> Revisions { get; init; } = Array.Empty<WeeklyProgressRevisionItem>();

        public WeeklyIncrementBasis IncrementBasis { get; init; } = new();

        public WeeklyProgressSCurveData? SCurve { get; init; }

        /// <summary>
        /// Falls back from TitleProjectName to ProjectName to the literal "Project" when a name is
        /// blank or whitespace.
        /// </summary>
        public string DisplayProjectTitle =>
            !string.IsNullOrWhiteSpace(TitleProjectName)
                ? TitleProjectName
                : (string.IsNullOrWhiteSpace(ProjectName) ? "Project" : ProjectName);

        public IReadOnlyList<WeeklyProgressScopeItem> GetOutlineItems(int level)
        {
            if (OutlineLevels != null && OutlineLevels.TryGetValue(level, out var items) && items != null)
            {
                return items;
            }

            return Array.Empty<WeeklyProgressScopeItem>();
        }

        /// <summary>
        /// A server curve with at least two points is used unchanged. Otherwise the curve is
        /// rebuilt from WeeklyHistory, which needs at least two rows; with fewer, the result is
        /// null.
        /// </summary>
        public WeeklyProgressSCurveData? GetEffectiveSCurve()
        {
            if (SCurve != null && SCurve.Points.Count >= 2)
            {
                return SCurve;
            }

            if (WeeklyHistory.Count < 2)
            {
                return null;
            }

            // WeeklyHistory is stored newest first, so it is reversed to give oldest-to-newest
            // points.
            var chronological = WeeklyHistory.Reverse().ToList();
            var points = new List<WeeklyProgressSCurvePoint>(chronological.Count + 16);

            for (var i = 0; i < chronological.Count; i++)
            {
                var series = chronological[i];
                // The planned increment is this week's planned percent minus last week's, floored
                // at zero, and the first week is compared with 0. Example: 12.5 then 18.3 gives
                // 5.8.
                var previousPlanned = i > 0 ? chronological[i - 1].PlannedPct : 0d;
                points.Add(new WeeklyProgressSCurvePoint
                {
                    WeekNumber = series.WeekNumber > 0 ? series.WeekNumber : i + 1,
                    Label = series.WeekLabel,
                    Date = series.Date,
                    DateDisplay = series.DateDisplay,
                    PlannedPct = series.PlannedPct,
                    ActualPct = series.ActualPct,
                    PlannedIncrementPct = Math.Round(Math.Max(0, series.PlannedPct - previousPlanned), 2),
                    ActualIncrementPct = series.WeeklyIncrementPct,
                    AheadDelayDays = series.AheadDelayDays,
                    Source = series.Source
                });
            }

            // The status index defaults to the last history point, and the first row marked
            // IsSelected overrides it.
            var statusIdx = Math.Max(0, points.Count - 1);
            for (var i = 0; i < chronological.Count; i++)
            {
                if (chronological[i].IsSelected)
                {
                    statusIdx = i;
                    break;
                }
            }

            var sacIdx = Math.Max(0, points.Count - 1);
            // The planned line is projected only if both dates parse, the planned finish is later
            // than the last real point and that point's planned percent is still below 99.95.
            if (DateTime.TryParseExact(Overall.PlannedFinishDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var planFinishDt)
                && DateTime.TryParseExact(points[^1].Date, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastRealDt)
                && planFinishDt > lastRealDt
                && points[^1].PlannedPct < 99.95d)
            {
                var lastPct = points[^1].PlannedPct;
                // The span is kept at one day or more, so the fraction t never divides by zero.
                var spanDays = Math.Max(1d, (planFinishDt - lastRealDt).TotalDays);
                var baseWeek = points[^1].WeekNumber > 0 ? points[^1].WeekNumber : points.Count;
                var prevPlannedPct = lastPct;
                // Adds weekly points along a straight line to 100%, capped at 156 steps; the step
                // that reaches the finish, or the last allowed step, is forced to exactly 100%.
                // Example: last point 60%, finish 21 days later gives 73.33, 86.67, then 100 on
                // the finish date.
                for (var step = 1; step <= 156; step++)
                {
                    var rawDate = lastRealDt.AddDays(7 * step);
                    var clampLast = rawDate >= planFinishDt || step == 156;
                    // A step past the finish is pulled back onto the finish date, so the last
                    // projected point falls on it even when it is not a whole week later.
                    var dt = rawDate > planFinishDt ? planFinishDt : rawDate;
                    var t = clampLast ? 1d : Math.Clamp((dt - lastRealDt).TotalDays / spanDays, 0d, 1d);
                    var planned = clampLast ? 100d : Math.Round(lastPct + (100d - lastPct) * t, 2);
                    var inc = Math.Round(Math.Max(0d, planned - prevPlannedPct), 2);
                    var weekNumber = baseWeek + step;
                    points.Add(new WeeklyProgressSCurvePoint
                    {
                        WeekNumber = weekNumber,
                        Label = $"W{weekNumber}",
                        Date = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        DateDisplay = dt.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
                        PlannedPct = planned,
                        ActualPct = null,
                        PlannedIncrementPct = inc,
                        ActualIncrementPct = null,
                        Source = "plan_projection"
                    });
                    prevPlannedPct = planned;
                    if (clampLast)
                    {
                        break;
                    }
                }

                // With a projection, SAC is the final projected point, the one at 100%.
                sacIdx = points.Count - 1;
            }
            else
            {
                // Without a projection, SAC is the first point within 0.01 of the last planned
                // value, so a flat tail is skipped. Example: planned 90, 95, 100, 100 gives index
                // 2.
                var maxPlanned = points[^1].PlannedPct;
                for (var i = 0; i < points.Count; i++)
                {
                    if (points[i].PlannedPct >= maxPlanned - 0.01d)
                    {
                        sacIdx = i;
                        break;
                    }
                }
            }

            // A server-supplied estimate always wins. The fallback needs work still open, four or
            // more points, a status index of at least 2 and a parsable planned finish.
            var estimatedCompletion = SCurve?.EstimatedCompletion;
            if (estimatedCompletion == null
                && Overall.ActualPct < 99.95d
                && points.Count >= 4
                && statusIdx >= 2
                && DateTime.TryParseExact(Overall.PlannedFinishDate, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var planFinishForFallback))
            {
                estimatedCompletion = BuildFallbackEstimatedCompletion(points, statusIdx, sacIdx, planFinishForFallback);
            }

            // Points may end with projected points whose ActualPct is null. PlannedStartDate comes
            // from the first real history point.
            return new WeeklyProgressSCurveData
            {
                StatusDate = StatusDate,
                StatusDateDisplay = StatusDateDisplay,
                StatusWeekIndex = statusIdx,
                SacWeekIndex = sacIdx,
                PlannedStartDate = points[0].Date,
                PlannedStartDisplay = points[0].DateDisplay,
                PlannedFinishDate = Overall.PlannedFinishDate,
                PlannedFinishDisplay = Overall.PlannedFinishDisplay,
                IsCompleted = Overall.ActualPct >= 99.95d,
                EstimatedCompletion = estimatedCompletion,
                Points = points
            };
        }

        /// <summary>
        /// Schedule trajectory when the server omitted estimated_completion: weekly EMA SPI-T model
        /// applied to the chart planned curve.
        /// </summary>
        private static WeeklyProgressEstimatedCompletion? BuildFallbackEstimatedCompletion(
            IReadOnlyList<WeeklyProgressSCurvePoint> pts,
            int statusIdx,
            int sacWeekIdx,
            DateTime planFinishDt)
        {
            // Week t of the series ends at t0 + 7t, where t0 is one week before the first point,
            // so index 0 stands for a zero baseline before the start.
            if (!DateTime.TryParseExact(pts[0].Date, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var planStartDt))
            {
                return null;
            }

            var t0 = planStartDt.AddDays(-7);
            // SAC and status are turned into 1-based week counts to match the planned and actual
            // lists, which have a leading 0 at index 0.
            var sac = Math.Clamp(sacWeekIdx + 1, 1, pts.Count);
            var statusWeeks = statusIdx + 1;
            if (statusWeeks < 3 || sac <= 0)
            {
                return null;
            }

            const double alpha = 0.3;
            // Ratios are clamped to 0..1. A week with no actual value stays null and is skipped in
            // the loop below.
            var planned = new List<double> { 0d };
            var actual = new List<double?> { 0d };
            foreach (var p in pts)
            {
                planned.Add(Math.Clamp(p.PlannedPct / 100d, 0d, 1d));
                actual.Add(p.ActualPct.HasValue ? Math.Clamp(p.ActualPct.Value / 100d, 0d, 1d) : (double?)null);
            }

            var instantRates = new List<double>(statusWeeks);
            double spiT = 0d;
            // For each week up to the status week that has a positive actual value, SPI-t is
            // earned schedule divided by elapsed weeks. The rates are smoothed with an exponential
            // average seeded by the first valid one. Example: 0.9 then 1.0 gives 0.3*1.0 + 0.7*0.9
            // = 0.93.
            for (var t = 1; t <= statusWeeks; t++)
            {
                var act = actual[t];
                if (act == null || act.Value <= 0d)
                {
                    continue;
                }

                var es = InterpolateFallbackEs(act.Value, planned, sac, t);
                var spi = es / t;
                if (spi <= 0d || !double.IsFinite(spi))
                {
                    continue;
                }

                spiT = instantRates.Count == 0
                    ? spi
                    : (alpha * spi) + ((1d - alpha) * spiT);
                instantRates.Add(spi);
            }

            // No usable weeks, or a smoothed rate of 0.05 or below, would give an unbounded
            // forecast, so no estimate is returned.
            if (instantRates.Count == 0 || spiT <= 0.05d)
            {
                return null;
            }

            // TEAC is elapsed weeks plus the remaining schedule divided by SPI-t. Example: 10
            // weeks elapsed, SAC 20, current ES 8, SPI-t 0.8 gives 10 + 12/0.8 = 25 weeks, so t0 +
            // 175 days.
            var cur = InterpolateFallbackEs(actual[statusWeeks] ?? 0d, planned, sac, statusWeeks);
            var teac = statusWeeks + Math.Max(0d, sac - cur) / spiT;
            // Forecasts of more than five times the planned duration are dropped as meaningless.
            if (!double.IsFinite(teac) || teac <= 0 || teac > sac * 5)
            {
                return null;
            }

            var forecastDt = t0.AddDays(Math.Round(teac * 7));
            var delayDays = (forecastDt - planFinishDt).Days;
            // Within three days either side of the planned finish counts as on track.
            var status = delayDays > 3 ? "delay" : delayDays < -3 ? "ahead" : "ontrack";
            var trend = "stable";
            // The trend compares the mean of the last two instantaneous SPI-t values with the mean
            // of the two before, using a 0.02 dead band.
            if (instantRates.Count >= 4)
            {
                var n = instantRates.Count;
                var recent = (instantRates[n - 2] + instantRates[n - 1]) / 2d;
                var older = (instantRates[n - 4] + instantRates[n - 3]) / 2d;
                if (recent - older > 0.02)
                {
                    trend = "improving";
                }
                else if (recent - older < -0.02)
                {
                    trend = "declining";
                }
            }

            var ymd = forecastDt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var dateDisplay = forecastDt.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            return new WeeklyProgressEstimatedCompletion
            {
                Date = ymd,
                DateDisplay = dateDisplay,
                ForecastFinishDate = ymd,
                PlannedFinishDate = planFinishDt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                PlannedFinishDisplay = planFinishDt.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
                DelayDays = delayDays,
                Status = status,
                Trend = trend,
                CompositeSpiT = Math.Round(spiT, 4),
                LatestSpiT = Math.Round(instantRates[^1], 4),
                AlphaUsed = alpha,
                TeacWeeks = Math.Round(teac, 2),
                WeeksAnalysed = instantRates.Count,
                IsProbabilistic = false
            };
        }

        /// <summary>
        /// Earned schedule in weeks: how far along the planned ratios the plan had to be to reach
        /// actualRatio. At or above the SAC value, atIdx is clamped into the flat tail. At or near
        /// zero, it returns the last index still at or below that level, capped at atIdx. In
        /// between, it interpolates linearly, so planned 0.30 at index 4, 0.40 at index 5 and
        /// actual 0.35 give 4.5. If no segment brackets the value, it returns atIdx capped at SAC.
        /// </summary>
        private static double InterpolateFallbackEs(double actualRatio, IReadOnlyList<double> planned, int sac, int atIdx)
        {
            if (sac <= 0 || planned.Count <= 1)
            {
                return 0d;
            }

            var plannedSac = planned[sac];
            if (actualRatio >= plannedSac - 1e-7d)
            {
                var hi = sac;
                while (hi - 1 >= 0 && planned[hi - 1] >= plannedSac - 1e-7d)
                {
                    hi--;
                }

                return Math.Clamp(atIdx, hi, sac);
            }
            if (actualRatio <= 1e-6d || actualRatio <= planned[0] + 1e-7d)
            {
                var lo = 0;
                var ceil = Math.Max(actualRatio, planned[0]) + 1e-7d;
                while (lo + 1 <= sac && planned[lo + 1] <= ceil)
                {
                    lo++;
                }

                return Math.Min(atIdx, lo);
            }

            for (var u = 0; u < sac; u++)
            {
                var p0 = planned[u];
                var p1 = planned[u + 1];
                if (actualRatio >= p0 && actualRatio <= p1)
                {
                    var span = p1 - p0;
                    var frac = Math.Abs(span) > 1e-9d ? (actualRatio - p0) / span : 0d;
                    return Math.Clamp(u + frac, 0d, sac);
                }
            }

            return Math.Min(atIdx, sac);
        }

        /// <summary>
        /// Adapts the Overall headline and the effective curve into the scope shape the chart uses
        /// for other scopes. With no curve, both indices are 0, Points is empty and completion
        /// falls back to the 99.95% actual test.
        /// </summary>
        public WeeklyProgressSCurveScope BuildOverallScopeView()
        {
            var effectiveCurve = GetEffectiveSCurve();

            return new WeeklyProgressSCurveScope
            {
                Key = "OVERALL",
                Name = "Overall Project",
                PlannedPct = Overall.PlannedPct,
                ActualPct = Overall.ActualPct,
                VariancePct = Overall.VariancePct,
                AheadDelayDays = Overall.AheadDelayDays,
                CalendarAheadDelayDays = Overall.CalendarAheadDelayDays,
                DaysPastPlannedFinish = Overall.DaysPastPlannedFinish,
                Status = Overall.Status,
                WeeklyIncrementPct = Overall.WeeklyIncrementPct,
                StatusWeekIndex = effectiveCurve?.StatusWeekIndex ?? 0,
                SacWeekIndex = effectiveCurve?.SacWeekIndex ?? Math.Max(0, (effectiveCurve?.Points.Count ?? 1) - 1),
                PlannedStartDate = effectiveCurve?.PlannedStartDate ?? string.Empty,
                PlannedStartDisplay = effectiveCurve?.PlannedStartDisplay ?? string.Empty,
                PlannedFinishDate = !string.IsNullOrWhiteSpace(effectiveCurve?.PlannedFinishDate)
                    ? effectiveCurve!.PlannedFinishDate
                    : Overall.PlannedFinishDate,
                PlannedFinishDisplay = !string.IsNullOrWhiteSpace(effectiveCurve?.PlannedFinishDisplay)
                    ? effectiveCurve!.PlannedFinishDisplay
                    : Overall.PlannedFinishDisplay,
                IsCompleted = effectiveCurve?.IsCompleted ?? Overall.ActualPct >= 99.95d,
                EstimatedCompletion = effectiveCurve?.EstimatedCompletion,
                Points = effectiveCurve?.Points ?? Array.Empty<WeeklyProgressSCurvePoint>()
            };
        }
    }

    /// <summary>
    /// Result of a weekly progress fetch. IsNotFound separates a missing project from other
    /// failures, which carry ErrorMessage.
    /// </summary>
    public sealed class WeeklyProgressFetchResult
    {
        public bool Success { get; init; }

        public bool IsNotFound { get; init; }

        public WeeklyProgressSnapshot? Snapshot { get; init; }

        public string ErrorMessage { get; init; } = string.Empty;
    }
}
