/*
 * Data carried to and from the cloud sync backend by CloudSyncApiClient and shown by the dialogs.
 * The classes that JavaScriptSerializer fills straight from a response keep the server's key names
 * (matched without regard to case); the rest are filled key by key by the client.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>A cloud project the signed-in user can publish to or pull from (GET my-projects).</summary>
    public class CloudProjectDto
    {
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectCode { get; set; }
        public string FolderName { get; set; }
        public string ActiveSchedule { get; set; }
        public string ActiveRevCode { get; set; }
        public string ActiveFileHash { get; set; }
        public string suggestedFileName { get; set; }

        /// <summary>The same folder under the older name.</summary>
        [ScriptIgnore]
        public string Folder { get => FolderName; set => FolderName = value; }

        /// <summary>
        /// Shown name built only from fields already held: code "A1" with name "Tower" gives "A1 -
        /// Tower", a blank code gives "Tower" alone, and a blank or whitespace name falls back to
        /// FolderName, which may itself be null; ScriptIgnore keeps JavaScriptSerializer from
        /// reading or writing it.
        /// </summary>
        [ScriptIgnore]
        public string DisplayName => !string.IsNullOrWhiteSpace(ProjectName)
            ? (string.IsNullOrWhiteSpace(ProjectCode) ? ProjectName : ProjectCode + " - " + ProjectName)
            : FolderName;

        /// <summary>
        /// Coalesces to an empty string so a project with no name and a null folder still prints as
        /// "" rather than null.
        /// </summary>
        public override string ToString() => DisplayName ?? string.Empty;
    }

    /// <summary>Sync state of one cloud folder against the open file (GET check-status/{folder}).</summary>
    public class CloudProjectSyncStatusDto
    {
        /// <summary>
        /// Starts true, so a response that leaves out the is_authenticated key counts as signed in;
        /// only an explicit false makes IsOffline true through this term.
        /// </summary>
        public bool is_authenticated { get; set; } = true;
        public bool is_synced { get; set; }
        /// <summary>synced, outdated, newer_on_cloud, offline, no_token, auth_expired, http_error, network_error…</summary>
        public string status { get; set; }
        public string error { get; set; }
        public string ProjectFolder { get; set; }
        public string ProjectName { get; set; }
        public string ProjectCode { get; set; }
        public string ActiveSchedule { get; set; }
        public string ActiveRevCode { get; set; }
        public string LastPublishedBy { get; set; }
        public bool IsNewerOnCloud { get; set; }
        public int PendingSubmissionsCount { get; set; }

        /// <summary>
        /// Alias of status; ScriptIgnore leaves the status key as the only thing the serializer
        /// fills or writes for this value.
        /// </summary>
        [ScriptIgnore]
        public string SyncState { get => status; set => status = value; }

        [ScriptIgnore]
        public bool IsSynced => is_synced;

        /// <summary>
        /// True for any positive count, so 3 gives true while 0 gives false.
        /// </summary>
        [ScriptIgnore]
        public bool HasPendingUpdates => PendingSubmissionsCount > 0;

        /// <summary>No answer from the cloud: offline, signed out, expired or unreachable.</summary>
        [ScriptIgnore]
        public bool IsOffline => !is_authenticated
            || string.Equals(status, "offline", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "network_error", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The publish answer; also filled by the client when it fails before or during the upload.</summary>
    public class CloudPublishResultDto
    {
        /// <summary>
        /// Because keys match without regard to case, a "success" key could also reach the Success
        /// alias below; ScriptIgnore on the aliases leaves these lower-case fields as the only
        /// targets.
        /// </summary>
        public bool success { get; set; }
        public string error { get; set; }
        public string Message { get; set; }
        public string EventMessage { get; set; }
        public string ErrorCode { get; set; }
        public bool WasSkipped { get; set; }
        public bool IncompleteOrMissing { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectFolder { get; set; }
        public string ActiveSchedule { get; set; }
        public string RevisionCode { get; set; }
        /// <summary>
        /// Plain int, so an answer without this key leaves 0 rather than null.
        /// </summary>
        public int http_status { get; set; }

        /// <summary>
        /// Read-write alias over success, so code setting Success on a failure changes the same
        /// value the serializer fills.
        /// </summary>
        [ScriptIgnore]
        public bool Success { get => success; set => success = value; }

        /// <summary>
        /// Same aliasing for error as Success has for success.
        /// </summary>
        [ScriptIgnore]
        public string Error { get => error; set => error = value; }
    }

    public class UploadProgressReport
    {
        /// <summary>
        /// Progress values are all stored as set by whoever reports them; Percent is not derived
        /// here from BytesSent and TotalBytes.
        /// </summary>
        public long BytesSent { get; set; }
        public long TotalBytes { get; set; }
        public int Percent { get; set; }
        public string Stage { get; set; }
    }

    /// <summary>Field progress reports for a project: per-task entries (older form) and review items.</summary>
    public class FieldProgressResponseDto
    {
        public string ProjectFolder { get; set; }
        public string ProjectCode { get; set; }
        public string DisplayName { get; set; }
        public string StatusDate { get; set; }
        public int TotalSubmissions { get; set; }
        /// <summary>
        /// Lists start empty so a response that leaves a key out hands callers an empty list
        /// instead of null.
        /// </summary>
        public List<string> AvailableStatusDates { get; set; } = new List<string>();
        public List<FieldProgressItemDto> Items { get; set; } = new List<FieldProgressItemDto>();
        public List<FieldProgressTaskDto> Entries { get; set; } = new List<FieldProgressTaskDto>();
    }

    /// <summary>One site report as the older by-file route returns it.</summary>
    public class FieldProgressTaskDto
    {
        /// <summary>
        /// Int, unlike the string TaskId of the Pareto tasks, so task keys differ in type between
        /// these shapes.
        /// </summary>
        public int TaskUID { get; set; }
        public string WBS { get; set; }
        public string Name { get; set; }
        public double PercentComplete { get; set; }
        public double PercentPhysicalComplete { get; set; }
        public string SubmittedBy { get; set; }
        public string SubmittedId { get; set; }
        public string SubmittedByUserName { get; set; }
        public string SubmittedAt { get; set; }
        public string StatusDate { get; set; }
        /// <summary>
        /// Nullable so a report without coordinates stays null instead of reading as 0,0.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Location { get; set; }
        public string LocationEntryMethod { get; set; }
        public string Weather { get; set; }
        public string Area { get; set; }
        public string Contractor { get; set; }
        public string Trade { get; set; }
        public string WorkDescription { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// These four fields carry JSON text as received; nothing here parses them.
        /// </summary>
        public string BlockedJson { get; set; }
        public string DelayJson { get; set; }
        public string MaterialEquipJson { get; set; }
        public string ConfidentialJson { get; set; }
        public List<FieldProgressAttachmentDto> Attachments { get; set; } = new List<FieldProgressAttachmentDto>();
        /// <summary>
        /// Held apart from Attachments, so the count is whatever the server sent, not
        /// Attachments.Count.
        /// </summary>
        public int PhotoCount { get; set; }
        /// <summary>
        /// No initializer, so unlike Attachments this list is null when the key is absent.
        /// </summary>
        public List<object> WorkActions { get; set; }
    }

    public class FieldProgressAttachmentDto
    {
        public string FileName { get; set; }
        public string Url { get; set; }
        public string ContentType { get; set; }
        public long Size { get; set; }
    }

    /// <summary>One field submission to review and merge into a task.</summary>
    public class FieldProgressItemDto
    {
        public int Id { get; set; }
        public int TaskId { get; set; }
        public string TaskName { get; set; }
        public string Wbs { get; set; }
        /// <summary>
        /// The three percentages are kept as received; Variance is not computed here from
        /// FieldPercent and PreviousPercent.
        /// </summary>
        public double FieldPercent { get; set; }
        public double PreviousPercent { get; set; }
        public double Variance { get; set; }
        public string StatusDate { get; set; }
        public string SubmittedBy { get; set; }
        public string SubmitterRole { get; set; }
        public string SubmittedAt { get; set; }
        public string Notes { get; set; }
        public string Status { get; set; }
        public string DelayCategory { get; set; }
        public string DelayLabel { get; set; }
        public string DelayIcon { get; set; }
        public string DelayReason { get; set; }
        public int PhotosCount { get; set; }
        /// <summary>
        /// Nullable quantities let the display getters below tell an absent value from a real 0.
        /// </summary>
        public double? TotalQuantity { get; set; }
        public double? ActualQuantity { get; set; }
        public double? CompletedQuantity { get; set; }
        public double? ThisPeriodQty { get; set; }
        public string Unit { get; set; }
        public bool HasQuantityTracking { get; set; }
        /// <summary>
        /// Settable per item and, having no ScriptIgnore, read and written by the serializer like
        /// the server fields.
        /// </summary>
        public bool IsSelected { get; set; }
        public List<FieldProgressPhotoDto> Photos { get; set; } = new List<FieldProgressPhotoDto>();

        /// <summary>Quantity done to date: the actual quantity, else the completed one, else 0.</summary>
        public double ResolvedActualQuantity => ActualQuantity ?? CompletedQuantity ?? 0d;

        /// <summary>"done / total unit" when the task tracks quantities, else empty.</summary>
        public string DisplayQuantity
        {
            // Empty unless the task tracks quantities or has a positive total, then done over
            // total. Actual null, completed 12.5, total 40 and unit " m " give "12.5 / 40 m"; with
            // no total the result is "12.5 m", or "0" when both done quantities are null.
            get
            {
                // A null TotalQuantity makes the lifted comparison false, so with tracking off a
                // missing or zero total returns empty.
                if (!HasQuantityTracking && !(TotalQuantity > 0)) return string.Empty;
                // The unit is trimmed and given one leading space, and a blank unit adds nothing.
                string unit = string.IsNullOrWhiteSpace(Unit) ? string.Empty : " " + Unit.Trim();
                // Invariant culture keeps the dot as decimal separator on every machine; "0.##"
                // drops trailing zeros and rounds to two places, so 3.456 shows as "3.46" and 40.0
                // as "40".
                return TotalQuantity.HasValue
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##} / {1:0.##}{2}", ResolvedActualQuantity, TotalQuantity.Value, unit)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}{1}", ResolvedActualQuantity, unit);
            }
        }

        /// <summary>The delay as the grid shows it: icon and label, else the category; empty when none.</summary>
        public string DisplayDelay
        {
            get
            {
                // A blank or whitespace DelayLabel falls back to DelayCategory, and a null
                // category becomes empty so the Length check below cannot throw.
                string label = !string.IsNullOrWhiteSpace(DelayLabel) ? DelayLabel.Trim() : (DelayCategory ?? string.Empty).Trim();
                if (label.Length == 0) return string.Empty;
                // With icon "X" and label "Rain" the result is "X Rain"; a blank icon leaves the
                // label alone.
                return string.IsNullOrWhiteSpace(DelayIcon) ? label : DelayIcon.Trim() + " " + label;
            }
        }

        /// <summary>The delay text written into the task's Text6: "label: reason", or either part alone.</summary>
        public string FormattedDelayText6
        {
            get
            {
                // Same label fallback as DisplayDelay, but the icon is left out of the Text6 form.
                string label = !string.IsNullOrWhiteSpace(DelayLabel) ? DelayLabel.Trim() : (DelayCategory ?? string.Empty).Trim();
                string reason = (DelayReason ?? string.Empty).Trim();
                if (label.Length == 0) return reason;
                // Label "Weather" with reason "site flooded" gives "Weather: site flooded"; no
                // reason gives "Weather", no label gives just the reason, possibly empty.
                return reason.Length == 0 ? label : label + ": " + reason;
            }
        }
    }

    /// <summary>A site photo of a submission: a URL to fetch, or an inline thumbnail.</summary>
    public class FieldProgressPhotoDto
    {
        public int Id { get; set; }
        public string Source { get; set; }
        public string Url { get; set; }
        public string ThumbnailBase64 { get; set; }
        public string Caption { get; set; }
        public string Sender { get; set; }
        public string CapturedAt { get; set; }
        /// <summary>
        /// Kept as text exactly as received; nothing here parses it.
        /// </summary>
        public string updatedAt { get; set; }

        /// <summary>The same URL under the names the older photo routes use.</summary>
        public string url { get => Url; set => Url = value; }
        /// <summary>
        /// Writing url or photoUrl lands in Url, so if a response carries several of these keys the
        /// last one the serializer sets is the one kept.
        /// </summary>
        public string photoUrl { get => Url; set => Url = value; }

        /// <summary>The id under the older routes' name; null when the photo has none.</summary>
        public int? id
        {
            // An Id of 0 reads as null, so a missing id and an id of 0 look the same through this
            // property.
            get { return Id != 0 ? Id : (int?)null; }
            // Null writes 0, which is what the getter then turns back into null.
            set { Id = value ?? 0; }
        }
    }

    public class CloudCutoffsResponseDto
    {
        public string ProjectFolder { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int TotalCutoffs { get; set; }
        /// <summary>
        /// The percent points and the equipment rows arrive in separate lists; both start empty
        /// when their key is absent.
        /// </summary>
        public List<CloudCutoffPointDto> Cutoffs { get; set; } = new List<CloudCutoffPointDto>();
        public string schemaVersion { get; set; }
        public List<CloudCutoffItemDto> cutoffsItems { get; set; } = new List<CloudCutoffItemDto>();
    }

    /// <summary>One published cut-off of the S-curve: the planned and actual percent the site reported.</summary>
    public class CloudCutoffPointDto
    {
        /// <summary>
        /// The date is carried both as text and as a nullable DateTime; nothing here keeps the two
        /// in step.
        /// </summary>
        public string CutoffDate { get; set; }
        public DateTime? Date { get; set; }
        /// <summary>
        /// Either percent may be null, so a point can lack its actual or planned value.
        /// </summary>
        public double? ActualPercent { get; set; }
        public double? PlannedPercent { get; set; }
        public string VarianceText { get; set; }
        public string StatusText { get; set; }
        public string StatusColor { get; set; }
        public string Source { get; set; }
    }

    /// <summary>An equipment cut-off row of the item schedule (hidden cutoffs route).</summary>
    public class CloudCutoffItemDto
    {
        /// <summary>
        /// The three numeric fields are non-nullable decimals and read 0 when the key is missing;
        /// every other field is kept as text.
        /// </summary>
        public decimal fanCfm { get; set; }
        public decimal fanTsp { get; set; }
        public decimal shaftPower { get; set; }
        public string baseTemp { get; set; }
        public string centersWidthOfShuttersGrilles { get; set; }
        public string couplingConfiguration { get; set; }
        public string couplingCover { get; set; }
        public string cutoff { get; set; }
        public string cutoffCode { get; set; }
        public string cutoffDepth { get; set; }
        public string cutoffDiameter { get; set; }
        public string cutoffWidth { get; set; }
        public string distG { get; set; }
        public string distanceC { get; set; }
        public string eprProfile { get; set; }
        public string equipment { get; set; }
        public string fanDescription { get; set; }
        public string fanId { get; set; }
        public string fanLocation { get; set; }
        public string fanMainsKw { get; set; }
        public string fanModel { get; set; }
        public string fanOperatingFrom { get; set; }
        public string fanOperatingTo { get; set; }
        public string fanPhases { get; set; }
        public string fanShaftRpm { get; set; }
        public string frequency { get; set; }
        public string ha { get; set; }
        public string itemNo { get; set; }
        public string labelName { get; set; }
        public string level { get; set; }
        public string lineDrawingDepth { get; set; }
        public string manufacturer { get; set; }
        public string materialEmbellishment { get; set; }
        public string materialGage { get; set; }
        public string materialName { get; set; }
        public string materialThickness { get; set; }
        public string maximumWDepth { get; set; }
        public string noOfShuttersGrilles { get; set; }
        public string rcpCodes { get; set; }
        public string shape { get; set; }
        public string shapeCode { get; set; }
        public string shourtCode { get; set; }
        public string suiteZone { get; set; }
        public string temperatureStandard { get; set; }
        public string totalFansOfThisModel { get; set; }
        public string totalPayoffValue { get; set; }
        public string vehicleRefrigeration { get; set; }
        public string voltage { get; set; }
        public string wDepth { get; set; }
        public string wing { get; set; }
        public string workingCondition { get; set; }
    }

    public class DelayAnalyticsResponseDto
    {
        public string ProjectFolder { get; set; }
        public int TotalDelayedTasks { get; set; }
        public double TotalDelayVariance { get; set; }
        /// <summary>
        /// Labels of the vital-few categories, alongside the per-category IsVitalFew flag; nothing
        /// here checks that the two agree.
        /// </summary>
        public List<string> VitalFew { get; set; } = new List<string>();
        public List<DelayParetoCategoryDto> Categories { get; set; } = new List<DelayParetoCategoryDto>();
    }

    public class DelayParetoCategoryDto
    {
        public string Code { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public int Count { get; set; }
        public double Percentage { get; set; }
        /// <summary>
        /// Percentages and the running total come from the server as they are; nothing here sorts
        /// categories or sums them.
        /// </summary>
        public double CumulativePercentage { get; set; }
        public double VarianceSum { get; set; }
        public bool IsVitalFew { get; set; }
        public List<DelayParetoTaskDto> Tasks { get; set; } = new List<DelayParetoTaskDto>();
    }

    public class DelayParetoTaskDto
    {
        /// <summary>
        /// String here, while FieldProgressItemDto.TaskId is an int.
        /// </summary>
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string Wbs { get; set; }
        public double FieldPercent { get; set; }
        public double PlannedPercent { get; set; }
        public double Variance { get; set; }
        public string DelayReason { get; set; }
        public string SubmittedBy { get; set; }
        public string StatusDate { get; set; }
    }

    public class IceConfigResponseDto
    {
        /// <summary>
        /// The server's lifetime for the ICE servers below.
        /// </summary>
        public int TtlSeconds { get; set; }
        public List<IceServerDto> IceServers { get; set; } = new List<IceServerDto>();
    }

    public class IceServerDto
    {
        /// <summary>
        /// One server entry can list several URLs sharing the same Username and Credential.
        /// </summary>
        public List<string> Urls { get; set; } = new List<string>();
        public string Username { get; set; }
        public string Credential { get; set; }
    }

    /// <summary>Which cloud project a file hash belongs to, plus the raw HTTP outcome of the lookup.</summary>
    public class LookupHashResultDto
    {
        /// <summary>
        /// Success and Found are separate flags: a lookup can finish without finding a project.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool Found { get; set; }
        public string ProjectFolder { get; set; }
        public string ProjectName { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectCode { get; set; }
        public string RevCode { get; set; }
        public int? RevNumber { get; set; }
        public bool IsActive { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Raw status code and response text are kept with the parsed fields, so a caller can
        /// report a failed lookup without a second request.
        /// </summary>
        public int HttpStatus { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Rate-limit state travels with the result; CooldownSeconds is a plain int and stays 0
        /// when nothing sets it.
        /// </summary>
        public bool IsRateLimited { get; set; }
        public int CooldownSeconds { get; set; }
    }

    public class TaskDiscussionThreadDto
    {
        public string ThreadId { get; set; }
        public string ProjectFile { get; set; }
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string Wbs { get; set; }
        /// <summary>
        /// Kept as received on the thread.
        /// </summary>
        public int UnreadCount { get; set; }
        public string Status { get; set; }
        public List<TaskDiscussionMessageDto> Messages { get; set; } = new List<TaskDiscussionMessageDto>();
    }

    public class TaskDiscussionMessageDto
    {
        public int Id { get; set; }
        /// <summary>
        /// A temporary key held with the message next to the int Id.
        /// </summary>
        public string LocalTempId { get; set; }
        public string SenderUsername { get; set; }
        public string SenderRole { get; set; }
        public string MessageType { get; set; }
        public string Content { get; set; }
        public string MediaUrl { get; set; }
        public string FileName { get; set; }
        /// <summary>Unix milliseconds.</summary>
        public long CreatedAt { get; set; }
    }

    public class TeamMemberDto
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Role { get; set; }
        public string Permission { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string AvatarUrl { get; set; }
        /// <summary>
        /// Flags are plain bools, so any the server leaves out read as false.
        /// </summary>
        public bool Online { get; set; }
        public bool IsSelf { get; set; }
        public bool IsProjectMember { get; set; }
        public bool IsAdmin { get; set; }
    }

    /// <summary>The active group calls answer, as the server sends it.</summary>
    public class ActiveGroupCallResponseDto
    {
        /// <summary>
        /// Lower-case names match the keys of the active-calls answer.
        /// </summary>
        public bool success { get; set; }
        /// <summary>
        /// Starts empty so a missing calls key gives an empty list.
        /// </summary>
        public List<ActiveGroupCallEnvelopeDto> calls { get; set; } = new List<ActiveGroupCallEnvelopeDto>();
    }

    public class ActiveGroupCallEnvelopeDto
    {
        public string callId { get; set; }
        public string projectFile { get; set; }
        public string hostUsername { get; set; }
        public string taskName { get; set; }
        public bool isVideo { get; set; }
        /// <summary>
        /// Held apart from participants, so the count is not taken from that list.
        /// </summary>
        public int participantCount { get; set; }
        /// <summary>
        /// No initializer, so this list is null whenever the key is absent.
        /// </summary>
        public List<string> participants { get; set; }
    }

    /// <summary>How HttpClientProvider.MakeApiRequestAsync sends a request.</summary>
    public class ApiRequestOptions
    {
        /// <summary>
        /// A fresh options object asks for a GET with a JSON content type until the caller changes
        /// them.
        /// </summary>
        public string Method { get; set; } = "GET";
        /// <summary>
        /// Null unless the caller sets request text.
        /// </summary>
        public string Body { get; set; }
        public string ContentType { get; set; } = "application/json";
        /// <summary>
        /// Null when the caller sets no timeout for this request.
        /// </summary>
        public TimeSpan? Timeout { get; set; }
    }
}
