/*
 * Plain property bags for one photo scan round trip: an attachment and task list go out, a result
 * with per-activity matches comes back, and approved changes are packaged for saving. None of them
 * hold logic or check values.
 */
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>Photo attachment forwarded from the UI to the AI endpoint.</summary>
    public sealed class SchedulerPhotoAttachmentDto
    {
        public string Name { get; set; }
        public string MimeType { get; set; }
        public string Base64Data { get; set; }
    }

    /// <summary>Task details the AI model needs to match against the picture.</summary>
    public sealed class SchedulerPhotoScanTaskDto
    {
        public string Id { get; set; }
        public string Wbs { get; set; }
        public string Name { get; set; }
        public double PercentComplete { get; set; }
        /// <summary>
        /// Defaults to true, so a task built without setting this counts as active.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool IsSummary { get; set; }
        public bool IsMilestone { get; set; }
    }

    /// <summary>One activity the photo appears related to, with a proposed new % complete.</summary>
    public sealed class SchedulerPhotoScanMatchDto
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        /// <summary>
        /// These are ints while the task's PercentComplete is a double, so values moved between
        /// them need conversion; nothing here limits them to 0–100.
        /// </summary>
        public int EstimatedProgressPct { get; set; }
        public int CurrentProgressPct { get; set; }
        public string Confidence { get; set; }
        public string VisualReason { get; set; }
    }

    /// <summary>Whole-photo scan result returned by the AI endpoint.</summary>
    public sealed class SchedulerPhotoScanResultDto
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string PhotoSummary { get; set; }
        /// <summary>
        /// Starts as an empty list, so it can be looped over without a null check unless a caller
        /// assigns null.
        /// </summary>
        public List<SchedulerPhotoScanMatchDto> Matches { get; set; } = new List<SchedulerPhotoScanMatchDto>();
    }

    /// <summary>
    /// An approved per-activity progress change ready to be written to the schedule.
    /// </summary>
    public sealed class SchedulerPhotoScanSaveUpdateDto
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        /// <summary>
        /// The old value is kept beside the new one, so each update records both.
        /// </summary>
        public int OldPct { get; set; }
        public int NewPct { get; set; }
        public string AiReason { get; set; }
    }
}
