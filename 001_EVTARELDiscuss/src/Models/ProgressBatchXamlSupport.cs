/*
 * Holds display models for a team chat view: a card summarizing a batch of task progress
 * submissions, an option for choosing a project, and a draft for a to-do item. On the card, the
 * plain properties carry the data and are serialized, while every [JsonIgnore] property is worked
 * out from them on each read for the view to bind to. Those derived values depend on the counts,
 * the id lists and the status text being set consistently, since the card never checks them
 * against one another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Models
{
    public sealed class ProgressBatchCardInfo
    {
        public string BatchId { get; set; } = string.Empty;
        public string ScheduleFile { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        public string StatusDate { get; set; } = string.Empty;
        public string SubmittedBy { get; set; } = string.Empty;
        public string Status { get; set; } = "pending";
        public string StatusLabel { get; set; } = "Pending PM Review";
        public int TotalCount { get; set; }
        public int PendingCount { get; set; }
        public int ApprovedCount { get; set; }
        public int AppliedCount { get; set; }
        public int RejectedCount { get; set; }
        public int PhotoCount { get; set; }
        public int DelayCount { get; set; }
        public double AvgDeltaPercent { get; set; }
        public string? ReviewedBy { get; set; }
        public List<int> SubmissionIds { get; set; } = new();
        public List<int> PendingSubmissionIds { get; set; } = new();
        public List<ProgressBatchPreviewItem> PreviewItems { get; set; } = new();
        public int MoreCount { get; set; }
        public long UpdatedAtMs { get; set; }

        /// <summary>
        /// Trims and lowercases Status, then maps synonyms to one key, so " Merged " gives
        /// "applied" and null or any unknown value gives "pending".
        /// </summary>
        [JsonIgnore]
        public string StatusKey =>
            (Status ?? "pending").Trim().ToLowerInvariant() switch
            {
                "applied" or "merged" => "applied",
                "approved" or "modified" => "approved",
                "rejected" => "rejected",
                "partial" => "partial",
                _ => "pending"
            };

        /// <summary>
        /// A non-blank StatusLabel always wins, and because it defaults to "Pending PM Review" the
        /// fallback runs only when the label is set blank. For "partial", 2 approved, 1 applied and
        /// 1 rejected out of 10 gives "(4/10)".
        /// </summary>
        [JsonIgnore]
        public string DisplayStatusLabel =>
            !string.IsNullOrWhiteSpace(StatusLabel)
                ? StatusLabel
                : StatusKey switch
                {
                    "applied" => "Merged in MS Project",
                    "approved" => "Approved by PM",
                    "rejected" => "Needs Revision",
                    "partial" => $"Partially Reviewed ({ApprovedCount + AppliedCount + RejectedCount}/{TotalCount})",
                    _ => "Pending PM Review"
                };

        [JsonIgnore] public string HeaderTitle => "Weekly Progress Batch";

        [JsonIgnore]
        public string CountSummaryText =>
            TotalCount == 1 ? "1 task" : $"{TotalCount} tasks";

        [JsonIgnore]
        public string AvgDeltaText
        {
            get
            {
                // Rounds to one decimal before the zero test, so -0.04 becomes -0.0 and returns
                // "0% Avg" instead of a signed zero. The "0.#" format drops a trailing zero, so
                // 3.0 gives "+3% Avg" and 2.34 gives "+2.3% Avg".
                var avg = Math.Round(AvgDeltaPercent, 1);
                if (Math.Abs(avg) < 0.05)
                    return "0% Avg";

                if (avg > 0)
                    return $"+{avg:0.#}% Avg";

                return $"{avg:0.#}% Avg";
            }
        }

        [JsonIgnore]
        public string MetaLine
        {
            get
            {
                // Blank parts are left out, so the result is "By A · Cutoff B", just one of them,
                // or an empty string.
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(SubmittedBy))
                    parts.Add("By " + SubmittedBy.Trim());

                if (!string.IsNullOrWhiteSpace(StatusDate))
                    parts.Add("Cutoff " + StatusDate.Trim());

                return string.Join(" · ", parts);
            }
        }

        [JsonIgnore] public bool HasPhotos => PhotoCount > 0;
        [JsonIgnore] public string PhotoBadgeText => PhotoCount == 1 ? "1 photo" : $"{PhotoCount} photos";
        [JsonIgnore] public bool HasDelays => DelayCount > 0;
        [JsonIgnore] public string DelayBadgeText => DelayCount == 1 ? "1 delay" : $"{DelayCount} delays";
        [JsonIgnore] public bool HasPreviewItems => PreviewItems is { Count: > 0 };
        [JsonIgnore] public bool HasMore => MoreCount > 0;
        [JsonIgnore] public string MoreText => MoreCount == 1 ? "+ 1 more task" : $"+ {MoreCount} more tasks";
        [JsonIgnore] public bool HasReviewer => !string.IsNullOrWhiteSpace(ReviewedBy);
        [JsonIgnore] public string ReviewerLine => HasReviewer ? "Reviewed by " + ReviewedBy : string.Empty;

        [JsonIgnore]
        public double ReviewedProgressBarWidth
        {
            get
            {
                // Guards the division below when the total is zero or negative.
                if (TotalCount <= 0)
                    return 0;

                // Rejected items do not count as reviewed here. The clamp keeps the width in range
                // if the counts exceed the total.
                var reviewed = Math.Clamp(
                    (double)(ApprovedCount + AppliedCount) / TotalCount,
                    0d,
                    1d);

                // With 3 of 8 approved or applied, 0.375 × 308 = 115.5.
                return Math.Round(308 * reviewed, 1);
            }
        }

        /// <summary>
        /// Needs both a positive count and at least one pending id, so an approve-all action has
        /// ids to act on.
        /// </summary>
        [JsonIgnore]
        public bool HasPending =>
            PendingCount > 0 && PendingSubmissionIds is { Count: > 0 };

        /// <summary>
        /// True only once nothing is pending and at least one item has been approved but not yet
        /// applied.
        /// </summary>
        [JsonIgnore]
        public bool HasApprovedToPull =>
            PendingCount == 0 && ApprovedCount > 0;

        [JsonIgnore]
        public string ApproveAllButtonText =>
            PendingCount > 0
                ? $"Approve All ({PendingCount})"
                : "Approve All";
    }

    /// <summary>
    /// ProjectId may be null. ToString returns Name, so a control that shows the object as text
    /// displays the project name.
    /// </summary>
    public sealed record DiscussTodoProjectOption(int? ProjectId, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Holds editable fields for a to-do item, with defaults of HIGH priority, the Site category
    /// and no recurrence.
    /// </summary>
    public sealed class DiscussTodoDraft
    {
        public int? EditingServerId { get; set; }
        public string EditingLocalId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Priority { get; set; } = "HIGH";
        public string Category { get; set; } = "Site";
        public string? DueDate { get; set; }
        public long? ReminderTimeUtcMs { get; set; }
        public string Recurrence { get; set; } = "NONE";
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; } = string.Empty;
        public string SourceMessagePreview { get; set; } = string.Empty;
        public string SourceMessageSender { get; set; } = string.Empty;
        public bool IsCompleted { get; set; }
    }
}
