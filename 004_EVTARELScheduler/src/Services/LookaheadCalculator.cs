/*
 * The look-ahead of the S-curve exports: normalises the filter's window and asks LookaheadService
 * for the forecast of the tasks the filter keeps (a work package, the selected scopes, and the
 * activity type: all, critical, starting or finishing in the window).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    public static class LookaheadCalculator
    {
        /// <summary>The window start: the given day, else today (at midnight).</summary>
        public static DateTime NormalizeStartDate(DateTime? start) => (start ?? DateTime.Today).Date;

        /// <summary>The window end: the given day, else two weeks from today (at midnight).</summary>
        public static DateTime NormalizeEndDate(DateTime? end) => (end ?? DateTime.Today.AddDays(14)).Date;

        public static LookaheadCalculationResult Calculate(
            ProjectSnapshot snapshot,
            WorkPackageScope scope,
            DateTime startDate,
            DateTime endDate,
            string activityType,
            List<string> lookAheadTypes,
            WorkPackageScope filterAnchorScope,
            List<WorkPackageScope> workPackageScopes,
            double? efficiencyRate)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (endDate < startDate) endDate = startDate;

            IEnumerable<TaskData> tasks = snapshot.Tasks ?? new List<TaskData>();
            var keep = new List<WorkPackageScope>();
            if (filterAnchorScope != null) keep.Add(filterAnchorScope);
            else if (scope != null) keep.Add(scope);
            if (workPackageScopes != null) keep.AddRange(workPackageScopes.Where(s => s != null));
            var ids = new HashSet<int>(keep.Where(s => s.DescendantTaskIds != null && s.DescendantTaskIds.Count > 0 && s.SummaryTaskId != 0)
                .SelectMany(s => s.DescendantTaskIds));
            if (ids.Count > 0) tasks = tasks.Where(t => t != null && (t.IsSummary || ids.Contains(t.Id)));

            string type = (activityType ?? string.Empty).Trim().ToLowerInvariant();
            var types = new HashSet<string>((lookAheadTypes ?? new List<string>()).Select(x => (x ?? string.Empty).Trim().ToLowerInvariant()));
            if (!string.IsNullOrEmpty(type) && type != "all") types.Add(type);
            if (types.Count > 0 && !types.Contains("all"))
            {
                DateTime windowEnd = endDate.AddDays(1);
                tasks = tasks.Where(t => t != null && (t.IsSummary
                    || (types.Contains("critical") && t.IsCritical)
                    || (types.Contains("starting") && t.Start.HasValue && t.Start.Value >= startDate && t.Start.Value < windowEnd)
                    || (types.Contains("finishing") && t.Finish.HasValue && t.Finish.Value >= startDate && t.Finish.Value < windowEnd)
                    || (types.Contains("in progress") && t.PercentComplete > 0 && t.PercentComplete < 100)));
            }

            return new LookaheadService().CalculateLookahead(snapshot, startDate, endDate, tasks.ToList(), efficiencyRate ?? 1.0);
        }
    }
}
