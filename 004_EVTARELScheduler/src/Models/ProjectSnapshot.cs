/*
 * A read-only copy of an MS Project plan taken by ProjectDataService: project metadata, the
 * project calendar and the base calendars by name, and one TaskData per task. Calculations work on
 * this copy so they never touch COM.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Models
{
    public class ProjectSnapshot
    {
        public string Name { get; set; } = string.Empty;
        public DateTime CurrentDate { get; set; }
        public DateTime? StatusDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public CalendarData Calendar { get; set; }
        public Dictionary<string, CalendarData> Calendars { get; set; } = new Dictionary<string, CalendarData>(StringComparer.OrdinalIgnoreCase);
        public List<TaskData> Tasks { get; set; } = new List<TaskData>();

        /// <summary>
        /// Saved .mpp file and its last write time (UTC), set only when the project was saved;
        /// used to tell whether a cached snapshot still matches the file.
        /// </summary>
        public string SavedProjectPath { get; set; }
        public DateTime SavedProjectWriteTimeUtc { get; set; }

        /// <summary>The saved file the snapshot was taken from.</summary>
        public string FilePath => SavedProjectPath;
    }

    /// <summary>
    /// One task as read from MS Project. Durations, slack and work are in minutes or hours as named;
    /// dates are null when the field is NA.
    /// </summary>
    public class TaskData
    {
        public int Id { get; set; }
        public int Uid { get; set; }
        public string Wbs { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsSummary { get; set; }
        public bool IsMilestone { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime? Start { get; set; }
        public DateTime? Finish { get; set; }
        public DateTime? BaselineStart { get; set; }
        public DateTime? BaselineFinish { get; set; }
        public double DurationMinutes { get; set; }
        public double BaselineDurationMinutes { get; set; }
        public DateTime? ActualStart { get; set; }
        public DateTime? ActualFinish { get; set; }
        public double ActualDurationMinutes { get; set; }
        public int PercentComplete { get; set; }
        public string Predecessors { get; set; } = string.Empty;
        public string Successors { get; set; } = string.Empty;
        public string ConstraintType { get; set; } = string.Empty;
        public double TotalSlackMinutes { get; set; }
        public bool IsCritical { get; set; }
        public string OutlineNumber { get; set; } = string.Empty;
        public int OutlineLevel { get; set; } = 1;
        public bool Flag1 { get; set; }
        public double WorkHours { get; set; }
        public double ActualWorkHours { get; set; }
        public int PercentWorkComplete { get; set; }
        public double Number1 { get; set; }
        public double Number2 { get; set; }
        public double Number3 { get; set; }
        public double Number4 { get; set; }
        public double Number5 { get; set; }
        public double Number6 { get; set; }
        public double Number7 { get; set; }
        public string Text1 { get; set; } = string.Empty;
        public string Text2 { get; set; } = string.Empty;
        public string Text3 { get; set; } = string.Empty;
        public string Text4 { get; set; } = string.Empty;
        public string Text5 { get; set; } = string.Empty;
        public string Text6 { get; set; } = string.Empty;
        public string Text7 { get; set; } = string.Empty;
        public string Text8 { get; set; } = string.Empty;
        public string ResourceNames { get; set; } = string.Empty;
        public string CalendarName { get; set; } = string.Empty;
    }
}
