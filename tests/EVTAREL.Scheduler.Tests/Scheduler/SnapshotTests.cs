/*
 * Checks that ProjectDataService.ExtractSnapshot reads the two-package test project into a
 * snapshot. It covers the status date, summary flags, progress and durations in minutes, and
 * baseline dates and outline levels. It also covers the calendar's day length, weekend rule and
 * holiday exception, and successor lists rebuilt from the predecessors text.
 */
using System;
using System.Linq;
using EVTAREL.Scheduler.Services;
using Xunit;

namespace EVTAREL.Scheduler.Tests.Scheduler
{
    public class SnapshotTests
    {
        [Fact]
        public void ExtractSnapshot_ReadsTasksCalendarsBaselinesAndSuccessors()
        {
            var project = TestProjects.TwoPackages();
            var snapshot = new ProjectDataService().ExtractSnapshot(project);

            // The status date comes from the default in TestProjects.Write.
            Assert.Equal(new DateTime(2025, 1, 23), snapshot.StatusDate.Value.Date);
            var excavate = snapshot.Tasks.Single(t => t.Name == "Excavate");
            var pour = snapshot.Tasks.Single(t => t.Name == "Pour footing");
            Assert.True(snapshot.Tasks.Single(t => t.Name == "Civil").IsSummary);
            Assert.Equal(100, excavate.PercentComplete);
            // 5 days at 8 hours each is 5 × 480 = 2400 minutes.
            Assert.Equal(2400, pour.DurationMinutes, 3);
            Assert.Equal(new DateTime(2025, 1, 13, 8, 0, 0), pour.BaselineStart);
            // Successors are rebuilt from the predecessors text.
            Assert.Contains(pour.Id.ToString(), excavate.Successors.Split(','));
            Assert.Equal(480, snapshot.Calendar.MinutesPerDay, 3);
            // The holiday is stored as a non-working exception that starts at midnight of its day.
            Assert.Contains(snapshot.Calendar.Exceptions, e => e.Start == new DateTime(2025, 1, 15) && !e.IsWorking);
            Assert.False(snapshot.Calendar.GetRuleForDay(DayOfWeek.Saturday).IsWorking);
            Assert.Equal(3, snapshot.Tasks.Single(t => t.Name == "Lay pipes").OutlineLevel);
        }
    }
}
