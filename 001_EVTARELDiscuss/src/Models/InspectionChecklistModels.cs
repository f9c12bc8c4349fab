/*
 * Inspection checklists as the /api/v1/checklists endpoints send and take them (System.Text.Json,
 * snake_case keys like InspectionTemplateModels): the checklist with its items, NCRs, photos,
 * pour permit and concrete logs, the list rows, and the request bodies. InspectionChecklistLogic
 * holds the rules the checklist overlay, the task badge and the API client share: stats and status
 * from the item grades, the donut, the badge text, export format keys and the chat summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Models;

/// <summary>
/// One checkpoint of a checklist. InspectionChecklistLogic reads Result through its Grade helper,
/// which trims and lower-cases it, so " PASS " counts as pass; any other value, such as "pending"
/// or "skip", lands in the pending count.
/// </summary>
public sealed class InspectionChecklistItemDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// May be null or blank on the wire; code that groups items should read SectionName rather than
    /// this raw value.
    /// </summary>
    [JsonPropertyName("section")]
    public string? Section { get; set; }

    /// <summary>The section the overlay groups the item under: a blank section is "General Checks".</summary>
    [JsonIgnore]
    public string SectionName => string.IsNullOrWhiteSpace(Section) ? "General Checks" : Section;

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("criteria")]
    public string? Criteria { get; set; }

    [JsonPropertyName("standard_ref")]
    public string? StandardRef { get; set; }

    [JsonPropertyName("tolerance")]
    public string? Tolerance { get; set; }

    /// <summary>"H" hold point, "W" witness, or another verification code.</summary>
    [JsonPropertyName("verification_point")]
    public string? VerificationPoint { get; set; }

    /// <summary>
    /// ComputeStats counts a hold point twice: once in the normal pass/fail/na/pending counts and
    /// again in the hold-point counts. A hold point graded "na" adds to HoldPointsTotal but to
    /// neither HoldPointsPassed nor HoldPointsFailed.
    /// </summary>
    [JsonPropertyName("is_hold_point")]
    public bool IsHoldPoint { get; set; }

    /// <summary>
    /// The stats, status and chat summary in InspectionChecklistLogic go by Result only; this flag
    /// plays no part in them.
    /// </summary>
    [JsonPropertyName("is_complete")]
    public bool IsComplete { get; set; }

    /// <summary>"pass", "fail", "na" or "pending" (null counts as pending).</summary>
    [JsonPropertyName("result")]
    public string? Result { get; set; }

    /// <summary>
    /// Text, not a number, matching the measured_value field that PatchInspectionItemRequest sends.
    /// </summary>
    [JsonPropertyName("measured_value")]
    public string? MeasuredValue { get; set; }

    /// <summary>
    /// BuildChatSummaryMarkdown appends the trimmed remarks after the title of each failed
    /// checkpoint it lists.
    /// </summary>
    [JsonPropertyName("remarks")]
    public string? Remarks { get; set; }
}

/// <summary>
/// A nonconformance record attached to a checklist. BuildChatSummaryMarkdown lists only records
/// whose Status equals "open" (ignoring case), so "verified_closed" and "void" records stay out of
/// the chat text.
/// </summary>
public sealed class InspectionNcrDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Nullable, so a record can arrive with no item link at all.
    /// </summary>
    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("ncr_code")]
    public string NcrCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>"open", "verified_closed", "void", …</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "open";

    /// <summary>
    /// If the reply omits the key, System.Text.Json leaves this initializer in place, so the record
    /// reads as "major".
    /// </summary>
    [JsonPropertyName("severity")]
    public string Severity { get; set; } = "major";

    [JsonPropertyName("root_cause")]
    public string? RootCause { get; set; }

    [JsonPropertyName("corrective_action")]
    public string? CorrectiveAction { get; set; }
}

public sealed class InspectionPhotoDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Nullable in the same way as the item link on a nonconformance record.
    /// </summary>
    [JsonPropertyName("item_id")]
    public int? ItemId { get; set; }

    [JsonPropertyName("caption")]
    public string Caption { get; set; } = string.Empty;

    [JsonPropertyName("category_label")]
    public string CategoryLabel { get; set; } = string.Empty;

    [JsonPropertyName("uploaded_by")]
    public string UploadedBy { get; set; } = string.Empty;

    /// <summary>
    /// Kept exactly as the server's text; nothing in these types parses it into a date.
    /// </summary>
    [JsonPropertyName("captured_at_utc7")]
    public string CapturedAtUtc7 { get; set; } = string.Empty;
}

/// <summary>Server-side dossier completeness summary; the client only carries it from the patch replies onto the checklist and list row.</summary>
public sealed class InspectionDossierSummaryDto
{
}

/// <summary>
/// Labels for the permit tab that the server supplies. Each may be null, so readers need their own
/// fallback text.
/// </summary>
public sealed class InspectionPourPermitProfileDto
{
    [JsonPropertyName("permit_title")]
    public string? PermitTitle { get; set; }

    [JsonPropertyName("short_tab_label")]
    public string? ShortTabLabel { get; set; }

    [JsonPropertyName("completed_label")]
    public string? CompletedLabel { get; set; }
}

/// <summary>The statutory and spec fields of a permit; the same fields IssuePourPermitRequest sends.</summary>
public sealed class InspectionPourPermitMetaDto
{
    [JsonPropertyName("mlmupc_permit_ref")] public string? MlmupcPermitRef { get; set; }
    [JsonPropertyName("tio_license_ref")] public string? TioLicenseRef { get; set; }
    [JsonPropertyName("wir_rfi_ref")] public string? WirRfiRef { get; set; }
    [JsonPropertyName("concrete_grade")] public string? ConcreteGrade { get; set; }
    [JsonPropertyName("design_slump_mm")] public string? DesignSlumpMm { get; set; }
    /// <summary>
    /// Nullable, so a permit without a planned volume reads as null rather than 0.
    /// </summary>
    [JsonPropertyName("planned_volume_m3")] public double? PlannedVolumeM3 { get; set; }
    [JsonPropertyName("discipline_spec")] public string? DisciplineSpec { get; set; }
    [JsonPropertyName("instrument_calib_ref")] public string? InstrumentCalibRef { get; set; }
    [JsonPropertyName("building_use_type")] public string? BuildingUseType { get; set; }
    [JsonPropertyName("pour_method")] public string? PourMethod { get; set; }
    [JsonPropertyName("survey_clearance_by")] public string? SurveyClearanceBy { get; set; }
    [JsonPropertyName("mep_clearance_by")] public string? MepClearanceBy { get; set; }
    [JsonPropertyName("secondary_clearance_by")] public string? SecondaryClearanceBy { get; set; }
    [JsonPropertyName("weather_contingency")] public string? WeatherContingency { get; set; }
}

/// <summary>
/// The pour permit state that comes inside a checklist detail reply.
/// </summary>
public sealed class InspectionPourPermitDto
{
    /// <summary>"none", "active", "expired", "used" or "revoked".</summary>
    [JsonPropertyName("effective_status")]
    public string? EffectiveStatus { get; set; }

    [JsonPropertyName("permit_number")]
    public string? PermitNumber { get; set; }

    [JsonPropertyName("is_concrete")]
    public bool IsConcrete { get; set; }

    /// <summary>
    /// The issue and expiry times stay as server strings. RemainingLabel below is ready-made text,
    /// so no time arithmetic happens on the client side here.
    /// </summary>
    [JsonPropertyName("issued_at_utc7")]
    public string? IssuedAtUtc7 { get; set; }

    [JsonPropertyName("expires_at_utc7")]
    public string? ExpiresAtUtc7 { get; set; }

    [JsonPropertyName("remaining_label")]
    public string? RemainingLabel { get; set; }

    /// <summary>
    /// Null when the reply carries no meta object. Its keys match those of IssuePourPermitRequest,
    /// so the values can be copied field for field into a new request.
    /// </summary>
    [JsonPropertyName("meta")]
    public InspectionPourPermitMetaDto? Meta { get; set; }

    [JsonPropertyName("permit_profile")]
    public InspectionPourPermitProfileDto? PermitProfile { get; set; }
}

/// <summary>One ready-mix truck load.</summary>
public sealed class InspectionConcreteLogDto
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("load_no")] public int LoadNo { get; set; }
    [JsonPropertyName("ticket_no")] public string TicketNo { get; set; } = string.Empty;
    [JsonPropertyName("truck_plate")] public string TruckPlate { get; set; } = string.Empty;
    [JsonPropertyName("concrete_grade")] public string ConcreteGrade { get; set; } = string.Empty;
    [JsonPropertyName("volume_m3")] public double? VolumeM3 { get; set; }
    [JsonPropertyName("batch_time")] public string BatchTime { get; set; } = string.Empty;
    [JsonPropertyName("pour_start_time")] public string PourStartTime { get; set; } = string.Empty;
    [JsonPropertyName("pour_end_time")] public string PourEndTime { get; set; } = string.Empty;
    /// <summary>
    /// Slump and temperature are nullable, so "not measured" differs from 0.
    /// </summary>
    [JsonPropertyName("slump_mm")] public double? SlumpMm { get; set; }
    [JsonPropertyName("concrete_temp_c")] public double? ConcreteTempC { get; set; }
    /// <summary>
    /// Not nullable: a load with no water figure reads as 0 litres.
    /// </summary>
    [JsonPropertyName("water_added_l")] public double WaterAddedL { get; set; }
    [JsonPropertyName("cube_set_id")] public string CubeSetId { get; set; } = string.Empty;
    /// <summary>
    /// Starts true, so a reply that omits the key reads the load as compliant.
    /// </summary>
    [JsonPropertyName("is_compliant")] public bool IsCompliant { get; set; } = true;
    [JsonPropertyName("verdict")] public string Verdict { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a reply without the key still gives a list to iterate. An
    /// explicit JSON null would replace it with null.
    /// </summary>
    [JsonPropertyName("compliance_flags")] public List<string> ComplianceFlags { get; set; } = new();
}

/// <summary>
/// Totals over the checklist's truck loads, as the server computes them.
/// </summary>
public sealed class InspectionConcreteLogSummaryDto
{
    [JsonPropertyName("total_loads")] public int TotalLoads { get; set; }
    [JsonPropertyName("total_volume_m3")] public double TotalVolumeM3 { get; set; }
    /// <summary>
    /// Nullable, unlike the other totals in this summary.
    /// </summary>
    [JsonPropertyName("max_temp_c")] public double? MaxTempC { get; set; }
    [JsonPropertyName("flagged_loads")] public int FlaggedLoads { get; set; }
    [JsonPropertyName("cube_set_count")] public int CubeSetCount { get; set; }
}

/// <summary>A row of a task's checklist list.</summary>
public sealed class InspectionChecklistSummaryDto
{
    /// <summary>
    /// One row of a task's checklist list. Status and stats here come from the server as they are.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("ref_code")]
    public string RefCode { get; set; } = string.Empty;

    /// <summary>
    /// If both this and the stats are null, ComputeStatus keeps null here and falls back to
    /// "in_progress".
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Starts as a fresh object, so a row without the "stats" key gives zero counts instead of
    /// null.
    /// </summary>
    [JsonPropertyName("stats")]
    public InspectionChecklistStatsDto Stats { get; set; } = new();

    [JsonPropertyName("dossier_summary")]
    public InspectionDossierSummaryDto? DossierSummary { get; set; }
}

/// <summary>
/// The full checklist that the overlay edits. The batch-grade reply also returns one of these.
/// </summary>
public sealed class InspectionChecklistDetailDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("ref_code")]
    public string RefCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>"in_progress", "passed", "failed" or "signed_off" (read-only).</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("trade")]
    public string Trade { get; set; } = string.Empty;

    [JsonPropertyName("wms_ref")]
    public string? WmsRef { get; set; }

    [JsonPropertyName("drawing_ref")]
    public string? DrawingRef { get; set; }

    [JsonPropertyName("location_zone")]
    public string? LocationZone { get; set; }

    [JsonPropertyName("inspection_date")]
    public string? InspectionDate { get; set; }

    /// <summary>
    /// Starts empty. ComputeStats and BuildChatSummaryMarkdown also handle a null list.
    /// </summary>
    [JsonPropertyName("items")]
    public List<InspectionChecklistItemDto> Items { get; set; } = new();

    /// <summary>
    /// Null when the reply omits it. BuildChatSummaryMarkdown treats null as an empty list.
    /// </summary>
    [JsonPropertyName("ncrs")]
    public List<InspectionNcrDto>? Ncrs { get; set; }

    [JsonPropertyName("photos")]
    public List<InspectionPhotoDto>? Photos { get; set; }

    /// <summary>Null until the server sends it or the overlay computes it from the items.</summary>
    [JsonPropertyName("stats")]
    public InspectionChecklistStatsDto? Stats { get; set; }

    [JsonPropertyName("pour_permit")]
    public InspectionPourPermitDto? PourPermit { get; set; }

    /// <summary>
    /// Null when the reply omits it, like the nonconformance and photo lists.
    /// </summary>
    [JsonPropertyName("concrete_logs")]
    public List<InspectionConcreteLogDto>? ConcreteLogs { get; set; }

    [JsonPropertyName("concrete_log_summary")]
    public InspectionConcreteLogSummaryDto? ConcreteLogSummary { get; set; }

    [JsonPropertyName("dossier_summary")]
    public InspectionDossierSummaryDto? DossierSummary { get; set; }
}

/// <summary>An approved method statement or document a checklist can be generated from.</summary>
public sealed class WmsSourceItemDto
{
    /// <summary>
    /// This Id and SourceType are the values sent back as source_id and source_type in
    /// CreateChecklistFromWmsRequest.
    /// </summary>
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("source_type")] public string SourceType { get; set; } = string.Empty;
    [JsonPropertyName("display_code")] public string? DisplayCode { get; set; }
    [JsonPropertyName("display_title")] public string DisplayTitle { get; set; } = string.Empty;
    [JsonPropertyName("discipline")] public string Discipline { get; set; } = string.Empty;
}

/// <summary>
/// Reply to a batch grade: how many items changed, plus the checklist after the change. The
/// checklist may be null.
/// </summary>
public sealed class BatchGradeInspectionItemsResponse
{
    [JsonPropertyName("updated_count")] public int UpdatedCount { get; set; }
    [JsonPropertyName("checklist")] public InspectionChecklistDetailDto? Checklist { get; set; }
}

public sealed class PublishChecklistToChatResponse
{
    [JsonPropertyName("file_name")] public string? FileName { get; set; }
}

public sealed class CreateInspectionChecklistRequest
{
    /// <summary>
    /// Has no ignore condition, so an unset project id is written as "project_id": null rather than
    /// being left out.
    /// </summary>
    [JsonPropertyName("project_id")] public int? ProjectId { get; set; }
    [JsonPropertyName("project_file")] public string ProjectFile { get; set; } = string.Empty;
    [JsonPropertyName("project_name")] public string ProjectName { get; set; } = string.Empty;
    [JsonPropertyName("task_id")] public string TaskId { get; set; } = string.Empty;
    [JsonPropertyName("task_wbs")] public string TaskWbs { get; set; } = string.Empty;
    [JsonPropertyName("task_name")] public string TaskName { get; set; } = string.Empty;
    [JsonPropertyName("thread_id")] public string ThreadId { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, so an unfilled request sends "template_ids": [].
    /// </summary>
    [JsonPropertyName("template_ids")] public List<int> TemplateIds { get; set; } = new();
    [JsonPropertyName("location_zone")] public string LocationZone { get; set; } = string.Empty;
    [JsonPropertyName("drawing_ref")] public string DrawingRef { get; set; } = string.Empty;
    [JsonPropertyName("wms_ref")] public string WmsRef { get; set; } = string.Empty;
}

public sealed class UpdateInspectionChecklistRequest
{
    /// <summary>
    /// WhenWritingNull leaves the key out when this is null, so a request with nothing set
    /// serialises as {}.
    /// </summary>
    [JsonPropertyName("sign_off")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SignOff { get; set; }
}

public sealed class CreateChecklistFromWmsRequest
{
    [JsonPropertyName("source_type")] public string SourceType { get; set; } = string.Empty;
    /// <summary>
    /// Pairs with SourceType to identify one WmsSourceItemDto.
    /// </summary>
    [JsonPropertyName("source_id")] public int SourceId { get; set; }
    [JsonPropertyName("project_id")] public int? ProjectId { get; set; }
    [JsonPropertyName("project_file")] public string ProjectFile { get; set; } = string.Empty;
    [JsonPropertyName("project_name")] public string ProjectName { get; set; } = string.Empty;
    [JsonPropertyName("task_id")] public string TaskId { get; set; } = string.Empty;
    [JsonPropertyName("task_wbs")] public string TaskWbs { get; set; } = string.Empty;
    [JsonPropertyName("task_name")] public string TaskName { get; set; } = string.Empty;
    [JsonPropertyName("thread_id")] public string ThreadId { get; set; } = string.Empty;
    [JsonPropertyName("location_zone")] public string LocationZone { get; set; } = string.Empty;
    [JsonPropertyName("drawing_ref")] public string DrawingRef { get; set; } = string.Empty;
    [JsonPropertyName("wms_ref")] public string WmsRef { get; set; } = string.Empty;
}

public sealed class AddInspectionItemRequest
{
    /// <summary>
    /// Unlike PatchInspectionItemRequest, every field here is always sent: unset strings go out as
    /// "" and IsHoldPoint as false.
    /// </summary>
    [JsonPropertyName("section")] public string Section { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("tolerance")] public string Tolerance { get; set; } = string.Empty;
    [JsonPropertyName("is_hold_point")] public bool IsHoldPoint { get; set; }
    /// <summary>
    /// Defaults to "W", the witness code; set it to "H" for a hold point.
    /// </summary>
    [JsonPropertyName("verification_point")] public string VerificationPoint { get; set; } = "W";
}

/// <summary>Only the fields that are set are sent, so a grade does not clear the reading and the other way round.</summary>
public sealed class PatchInspectionItemRequest
{
    /// <summary>
    /// Each field is written only when it is non-null. For example, a request with only
    /// MeasuredValue = "12" serialises as {"measured_value":"12"}. An empty string is still sent,
    /// so "" clears a field and null leaves it as it is.
    /// </summary>
    [JsonPropertyName("result")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Result { get; set; }

    [JsonPropertyName("measured_value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MeasuredValue { get; set; }

    [JsonPropertyName("remarks")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Remarks { get; set; }
}

public sealed class BatchGradeInspectionItemsRequest
{
    [JsonPropertyName("section")] public string Section { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "pass". An empty Section is still sent as "".
    /// </summary>
    [JsonPropertyName("result")] public string Result { get; set; } = "pass";
    /// <summary>
    /// False by default, so a batch grade includes items that already have a grade.
    /// </summary>
    [JsonPropertyName("only_pending")] public bool OnlyPending { get; set; }
}

public sealed class SaveChecklistAsTemplateRequest
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("trade")] public string Trade { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "company" when the caller does not choose a scope.
    /// </summary>
    [JsonPropertyName("scope_type")] public string ScopeType { get; set; } = "company";
}

public sealed class PublishChecklistToChatRequest
{
    /// <summary>
    /// InspectionChecklistLogic.NormalizeExportFormat turns free text into one of the keys listed
    /// in ExportFormats; an unknown key becomes "pdf".
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; set; } = "pdf";
    [JsonPropertyName("include_itp")] public bool IncludeItp { get; set; }
    [JsonPropertyName("include_dossier")] public bool IncludeDossier { get; set; }
    /// <summary>
    /// These two have no ignore condition, so when unset they are written as JSON nulls.
    /// </summary>
    [JsonPropertyName("thread_id")] public string? ThreadId { get; set; }
    [JsonPropertyName("caption")] public string? Caption { get; set; }
}

/// <summary>Issues a permit, and (as the dossier-meta body) saves its spec fields.</summary>
public sealed class IssuePourPermitRequest
{
    /// <summary>
    /// Defaults to 24 hours unless the caller sets it. The nullable fields below are written as
    /// JSON nulls when unset.
    /// </summary>
    [JsonPropertyName("validity_hours")] public int ValidityHours { get; set; } = 24;
    [JsonPropertyName("mlmupc_permit_ref")] public string? MlmupcPermitRef { get; set; }
    [JsonPropertyName("tio_license_ref")] public string? TioLicenseRef { get; set; }
    [JsonPropertyName("wir_rfi_ref")] public string? WirRfiRef { get; set; }
    [JsonPropertyName("concrete_grade")] public string? ConcreteGrade { get; set; }
    [JsonPropertyName("design_slump_mm")] public string? DesignSlumpMm { get; set; }
    [JsonPropertyName("planned_volume_m3")] public double? PlannedVolumeM3 { get; set; }
    [JsonPropertyName("discipline_spec")] public string? DisciplineSpec { get; set; }
    [JsonPropertyName("instrument_calib_ref")] public string? InstrumentCalibRef { get; set; }
    [JsonPropertyName("building_use_type")] public string? BuildingUseType { get; set; }
    [JsonPropertyName("pour_method")] public string? PourMethod { get; set; }
    [JsonPropertyName("survey_clearance_by")] public string? SurveyClearanceBy { get; set; }
    [JsonPropertyName("mep_clearance_by")] public string? MepClearanceBy { get; set; }
    [JsonPropertyName("secondary_clearance_by")] public string? SecondaryClearanceBy { get; set; }
    [JsonPropertyName("weather_contingency")] public string? WeatherContingency { get; set; }
}

public sealed class RevalidatePourPermitRequest
{
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    /// <summary>
    /// Defaults to 24 hours, the same as the issue request.
    /// </summary>
    [JsonPropertyName("validity_hours")] public int ValidityHours { get; set; } = 24;
}

public sealed class UpdatePourPermitStatusRequest
{
    /// <summary>
    /// Empty by default, so the caller must set it for the request to carry a status.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("remarks")] public string? Remarks { get; set; }
}

public sealed class CreateConcreteLogRequest
{
    [JsonPropertyName("ticket_no")] public string TicketNo { get; set; } = string.Empty;
    [JsonPropertyName("truck_plate")] public string TruckPlate { get; set; } = string.Empty;
    [JsonPropertyName("concrete_grade")] public string ConcreteGrade { get; set; } = string.Empty;
    [JsonPropertyName("volume_m3")] public double? VolumeM3 { get; set; }
    [JsonPropertyName("batch_time")] public string BatchTime { get; set; } = string.Empty;
    [JsonPropertyName("pour_end_time")] public string PourEndTime { get; set; } = string.Empty;
    [JsonPropertyName("slump_mm")] public double? SlumpMm { get; set; }
    [JsonPropertyName("concrete_temp_c")] public double? ConcreteTempC { get; set; }
    /// <summary>
    /// Not nullable: an unset value is sent as 0.
    /// </summary>
    [JsonPropertyName("water_added_l")] public double WaterAddedL { get; set; }
    [JsonPropertyName("cube_set_id")] public string CubeSetId { get; set; } = string.Empty;
}

public sealed class CreateNcrRequest
{
    /// <summary>
    /// Defaults to "major", the same default as InspectionNcrDto.Severity.
    /// </summary>
    [JsonPropertyName("severity")] public string Severity { get; set; } = "major";
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("root_cause")] public string RootCause { get; set; } = string.Empty;
    [JsonPropertyName("corrective_action")] public string CorrectiveAction { get; set; } = string.Empty;
}

public sealed class UpdateNcrRequest
{
    /// <summary>
    /// Empty by default. InspectionNcrDto lists values such as "open", "verified_closed" and
    /// "void".
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
}

/// <summary>One coloured arc of the checklist donut, in degrees clockwise from twelve o'clock.</summary>
public readonly record struct ChecklistDonutArc(string Kind, double StartAngleDeg, double SweepAngleDeg);

/// <summary>
/// Pure functions over the DTOs above, with no shared state. ComputeStats produces the counts that
/// ComputeStatus, the donut methods and BuildChatSummaryMarkdown read.
/// </summary>
public static class InspectionChecklistLogic
{
    /// <summary>The export keys the server renders; anything else is sent as "pdf".</summary>
    private static readonly string[] ExportFormats = { "pdf", "docx", "dossier_pdf", "dossier_docx", "itp_pdf", "itp_docx" };

    /// <summary>
    /// Normalises a grade for comparison. For example, " Pass " becomes "pass"; null, "" and "  "
    /// become "pending"; "Skip" becomes "skip", which ComputeStats then counts as pending.
    /// </summary>
    private static string Grade(InspectionChecklistItemDto item)
    {
        var g = (item.Result ?? string.Empty).Trim().ToLowerInvariant();
        return g.Length == 0 ? "pending" : g;
    }

    /// <summary>
    /// Counts the grades: "pass", "fail", "na", and everything else (blank, "pending") as pending.
    /// Hold points are counted with their own pass/fail. CompletionPct is the graded share, one
    /// decimal.
    /// </summary>
    public static InspectionChecklistStatsDto ComputeStats(IEnumerable<InspectionChecklistItemDto>? items)
    {
        var stats = new InspectionChecklistStatsDto();
        // A null sequence acts as empty and gives all-zero stats with CompletionPct 0.
        foreach (var item in items ?? Enumerable.Empty<InspectionChecklistItemDto>())
        {
            // Null entries are skipped entirely, so they do not count toward Total.
            if (item == null) continue;
            stats.Total++;
            var g = Grade(item);
            switch (g)
            {
                case "pass": stats.Passed++; break;
                case "fail": stats.Failed++; break;
                case "na": stats.Na++; break;
                // Any grade other than pass, fail or na, including "pending" and unknown text,
                // counts as pending. This keeps Passed + Failed + Na + Pending equal to Total.
                default: stats.Pending++; break;
            }
            // Checked after the main switch, so a hold point is counted in both places.
            if (item.IsHoldPoint)
            {
                stats.HoldPointsTotal++;
                if (g == "pass") stats.HoldPointsPassed++;
                else if (g == "fail") stats.HoldPointsFailed++;
            }
        }
        // The zero check avoids a division by zero. For example, Total 7 with Pending 2 gives 100
        // × 5 / 7 = 71.43, which rounds to 71.4.
        stats.CompletionPct = stats.Total == 0 ? 0 : Math.Round(100.0 * (stats.Total - stats.Pending) / stats.Total, 1);
        return stats;
    }

    /// <summary>
    /// A signed-off checklist stays signed off. Otherwise any failed check makes it "failed", all
    /// checks graded (and at least one) makes it "passed", and anything else is "in_progress".
    /// </summary>
    public static string ComputeStatus(InspectionChecklistStatsDto? stats, string? currentStatus)
    {
        // The test ignores case, and the value returned keeps the caller's casing; for example,
        // "SIGNED_OFF" comes back unchanged.
        if (string.Equals(currentStatus, "signed_off", StringComparison.OrdinalIgnoreCase))
            return currentStatus!;
        // With no stats to go on, the current status is kept, or "in_progress" when that is null
        // too.
        if (stats == null) return currentStatus ?? "in_progress";
        // A failure wins over completeness. For example, Total 5, Failed 1, Pending 0 gives
        // "failed", not "passed".
        if (stats.Failed > 0) return "failed";
        // Total > 0 keeps an empty checklist at "in_progress". A list graded all N/A (Total 3, Na
        // 3, Pending 0) counts as "passed".
        if (stats.Total > 0 && stats.Pending == 0) return "passed";
        return "in_progress";
    }

    /// <summary>Share of graded checks (pass, fail and N/A), 0-100, which is how much of the donut is filled.</summary>
    public static int ComputeDonutPercent(InspectionChecklistStatsDto? stats)
    {
        if (stats == null || stats.Total <= 0) return 0;
        var graded = stats.Passed + stats.Failed + stats.Na;
        // Clamp holds the result within 0–100 even if server-sent counts exceed Total. Math.Round
        // rounds halves to even: Total 8 with 1 graded gives 12.5, which becomes 12, and Total 3
        // with 1 graded gives 33.3, which becomes 33.
        return (int)Math.Round(Math.Clamp(100.0 * graded / stats.Total, 0, 100));
    }

    /// <summary>
    /// Pass, fail and N/A arcs in that order, each sized by its share of all checks and starting
    /// where the previous one ended; pending checks stay unfilled. Empty kinds give no arc.
    /// </summary>
    public static IReadOnlyList<ChecklistDonutArc> ComputeDonutArcs(InspectionChecklistStatsDto? stats)
    {
        var arcs = new List<ChecklistDonutArc>(3);
        // Returns an empty list, not null, so a caller can always iterate the result.
        if (stats == null || stats.Total <= 0) return arcs;
        // Angle 0 is twelve o'clock; each arc starts where the previous one ended.
        double start = 0;
        foreach (var (kind, count) in new[] { ("pass", stats.Passed), ("fail", stats.Failed), ("na", stats.Na) })
        {
            // Skipping zero counts avoids zero-width arcs. For example, Total 8 with Passed 4,
            // Failed 0 and Na 2 gives pass (0°, 180°) and na (180°, 90°), leaving 90° unfilled for
            // the pending checks.
            if (count <= 0) continue;
            double sweep = 360.0 * count / stats.Total;
            arcs.Add(new ChecklistDonutArc(kind, start, sweep));
            start += sweep;
        }
        return arcs;
    }

    /// <summary>
    /// Text of the task's checklist button: passed/total checks, the failures when there are any,
    /// a tick when every list is passed or signed off, and the number of lists when there are
    /// several. With no checks it names the lists.
    /// </summary>
    public static string FormatBadgeText(int listCount, int passedChecks, int totalChecks, int failedChecks, bool allSatisfied)
    {
        // With no checks, only the list count is shown: 1 gives "1 Checklist", and 0 or 3 give "0
        // Checklists" or "3 Checklists".
        if (totalChecks <= 0)
            return listCount == 1 ? "1 Checklist" : $"{listCount} Checklists";
        var text = $"{passedChecks}/{totalChecks}";
        // Failures take the place of the tick. For example, two lists with passed 5, total 8 and
        // failed 1 give "5/8 · 1 Fail (2)"; with failed 0 and allSatisfied true they give "✓ 5/8
        // (2)".
        if (failedChecks > 0) text += $" · {failedChecks} Fail";
        else if (allSatisfied) text = "✓ " + text;
        if (listCount > 1) text += $" ({listCount})";
        return text;
    }

    /// <summary>
    /// Lower-cases and trims the key and accepts "-" or a space for "_"; "word"/"doc" mean "docx".
    /// Unknown keys fall back to "pdf".
    /// </summary>
    public static string NormalizeExportFormat(string? format)
    {
        // For example, " .Dossier-PDF " becomes "dossier_pdf" and ".docx" becomes "docx".
        // TrimStart removes a leading dot typed as a file extension.
        var f = (format ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        if (f is "word" or "doc") return "docx";
        // Anything not in the list, such as "xlsx" or an empty string, falls back to "pdf".
        return Array.IndexOf(ExportFormats, f) >= 0 ? f : "pdf";
    }

    /// <summary>
    /// Markdown posted to the task chat: the ref code and title, status and counts, location and
    /// drawing, then the failed checkpoints and the open NCRs (up to ten of each).
    /// </summary>
    public static string BuildChatSummaryMarkdown(InspectionChecklistDetailDto? chk)
    {
        if (chk == null) return string.Empty;
        // Uses the server's stats when present; otherwise counts from Items with the same rules as
        // the overlay.
        var stats = chk.Stats ?? ComputeStats(chk.Items);
        // Shows the stored status as it is and does not call ComputeStatus. For example,
        // "signed_off" becomes "SIGNED OFF" and null becomes "IN PROGRESS".
        var status = (chk.Status ?? "in_progress").ToUpperInvariant().Replace('_', ' ');
        var sb = new StringBuilder();
        sb.Append("**QA/QC Checklist ").Append(chk.RefCode).Append("** — ").Append(chk.Title).Append('\n');
        sb.Append("Status: ").Append(status)
          .Append(" · Pass ").Append(stats.Passed).Append('/').Append(stats.Total)
          .Append(" · Fail ").Append(stats.Failed)
          .Append(" · N/A ").Append(stats.Na)
          .Append(" · Pending ").Append(stats.Pending).Append('\n');
        // Written only when at least one of the two values is set; a missing side shows as "-".
        if (!string.IsNullOrWhiteSpace(chk.LocationZone) || !string.IsNullOrWhiteSpace(chk.DrawingRef))
            sb.Append("Location: ").Append(string.IsNullOrWhiteSpace(chk.LocationZone) ? "-" : chk.LocationZone)
              .Append(" · Drawing: ").Append(string.IsNullOrWhiteSpace(chk.DrawingRef) ? "-" : chk.DrawingRef).Append('\n');
        // Uses the same Grade helper, so " FAIL " also counts as a failed checkpoint.
        var failed = (chk.Items ?? new List<InspectionChecklistItemDto>()).Where(i => i != null && Grade(i) == "fail").ToList();
        if (failed.Count > 0)
        {
            sb.Append("\n**Failed checkpoints:**\n");
            foreach (var i in failed.Take(10))
            {
                sb.Append("- ").Append(i.Title);
                if (!string.IsNullOrWhiteSpace(i.Remarks)) sb.Append(" — ").Append(i.Remarks!.Trim());
                sb.Append('\n');
            }
            // Beyond ten failures the rest are summed up. For example, 13 failures list 10 titles
            // followed by "- … 3 more".
            if (failed.Count > 10) sb.Append("- … ").Append(failed.Count - 10).Append(" more\n");
        }
        // A null Status never equals "open", so such records are left out. Only the first ten open
        // records are listed.
        var openNcrs = (chk.Ncrs ?? new List<InspectionNcrDto>()).Where(n => string.Equals(n.Status, "open", StringComparison.OrdinalIgnoreCase)).ToList();
        if (openNcrs.Count > 0)
        {
            sb.Append("\n**Open NCRs:**\n");
            foreach (var n in openNcrs.Take(10))
                sb.Append("- ").Append(n.NcrCode).Append(" — ").Append(n.Title).Append('\n');
        }
        // Removes the trailing newline of the last line, so the posted message does not end with a
        // blank line.
        return sb.ToString().TrimEnd('\n');
    }
}
