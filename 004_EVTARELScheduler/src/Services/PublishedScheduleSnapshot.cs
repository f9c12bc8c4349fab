/*
 * Defines the data contracts for a published schedule snapshot: project folder, revision code,
 * status date and publish time, plus one item per task with its WBS, name, progress, dates, flags
 * and duration. SlippedMilestoneInfo holds the old and new finish of a milestone and the slip in
 * days.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Services
{
    [System.Runtime.Serialization.DataContract]
    public sealed class PublishedTaskSnapshotItem
    {
        /// <summary>
        /// The DataMember names fix the JSON keys, so a property can be renamed safely but changing
        /// a Name breaks snapshots that were already written.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "uid")]
        public int Uid { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "wbs")]
        public string Wbs { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "name")]
        public string Name { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "percent_complete")]
        public int PercentComplete { get; set; }

        /// <summary>
        /// Nullable ticks let a task with no start or finish date be written as null instead of as
        /// a fake date.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "start_utc_ticks")]
        public long? StartUtcTicks { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "finish_utc_ticks")]
        public long? FinishUtcTicks { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "is_milestone")]
        public bool IsMilestone { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "is_summary")]
        public bool IsSummary { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "is_critical")]
        public bool IsCritical { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "duration_minutes")]
        public double DurationMinutes { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public sealed class PublishedScheduleSnapshot
    {
        [System.Runtime.Serialization.DataMember(Name = "project_folder")]
        public string ProjectFolder { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "revision_code")]
        public string RevisionCode { get; set; }

        /// <summary>
        /// Dates at snapshot level are kept as strings, while task dates are kept as tick counts.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "status_date_iso")]
        public string StatusDateIso { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "published_at_utc_iso")]
        public string PublishedAtUtcIso { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "tasks")]
        public List<PublishedTaskSnapshotItem> Tasks { get; set; }
    }

    /// <summary>
    /// Carries no data-contract attributes, unlike the two snapshot classes above.
    /// </summary>
    public sealed class SlippedMilestoneInfo
    {
        public string Wbs { get; set; }

        public string Name { get; set; }

        public DateTime OldFinishUtc { get; set; }

        public DateTime NewFinishUtc { get; set; }

        public int SlipDays { get; set; }
    }
}
